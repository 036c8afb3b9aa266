namespace Dalvavel.Core.Services;

/// <summary>엠피온 — 서비스가 끝난 엠피온 내비를 본사 보관 지도로 넣는 갈래. 모델 행이 엠피온인지 가립니다.</summary>
public static class MpeonInstallService
{
    /// <summary>제조사 칸이 "mpeon" 이거나 분류·모델 이름에 엠피온(MPEON)이 들면 엠피온 모델입니다.</summary>
    public static bool IsMpeon(string company, string modelName, string categoryName)
    {
        if (string.Equals((company ?? "").Trim(), "mpeon", StringComparison.OrdinalIgnoreCase)) return true;
        foreach (var s in new[] { modelName, categoryName })
        {
            string v = (s ?? "").Replace(" ", "");
            if (v.Contains("엠피온") || v.Contains("mpeon", StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }
}
