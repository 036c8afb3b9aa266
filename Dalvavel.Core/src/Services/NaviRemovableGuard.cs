using System.IO;

namespace Dalvavel.Core.Services;

/// <summary>
/// 내비 카드에 쓰기 전 확인 — 카드가 아직 꽂혀 있고 실제로 쓸 수 있는지 세 번까지 본다.
/// 잠금 스위치·읽기 전용이면 쓰기를 막는다(false).
/// </summary>
public class NaviRemovableGuard
{
    public static async Task<bool> TryConfirmAsync(string a0, CardMakerId a1, Func<bool>? aborted = null, Action<string>? writeLink = null)
    {
        for (int i = 1; i <= 3; i++)
        {
            if (aborted?.Invoke() == true) return false;
            string probe = Path.Combine(a0, "~dalvavel_guard.tmp");
            try
            {
                if (!Directory.Exists(a0)) { writeLink?.Invoke($"  카드가 보이지 않습니다({a0}) - {i}/3"); }
                else
                {
                    File.WriteAllText(probe, a1.Label);
                    File.Delete(probe);
                    writeLink?.Invoke($"  쓰기 확인 {a0} ({a1.Label}) - 됨");
                    return true;
                }
            }
            catch (Exception ex) { writeLink?.Invoke($"  쓰기 확인 {a0} - 안 됨({ex.Message}) {i}/3"); }
            await Task.Delay(1000);
        }
        return false;
    }
}
