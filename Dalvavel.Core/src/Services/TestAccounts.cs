namespace Dalvavel.Core.Services;

/// <summary>본사 관리자·테스트 매장 아이디 — 매장 통계에서 뺀다.</summary>
public static class TestAccounts
{
    /// <summary>FeatureUsageService.OurIds 와 같은 목록.</summary>
    private static readonly string[] Ids = { "master", "master1", "master2", "master3", "dalvavel01", "dalvavel02", "dalvavel03", "staff99" };

    /// <summary>" AND {column} NOT IN ('master', …)" — WHERE 뒤에 그대로 붙인다. 목록은 고정 상수뿐이다.</summary>
    public static string NotIn(string column) =>
        " AND " + column + " NOT IN (" + string.Join(",", Ids.Select(i => "'" + i + "'")) + ")";
}
