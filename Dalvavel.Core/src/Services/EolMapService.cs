/*
 * Reads the eol_map events that the mapping runner logs in branch_event and summarizes them as
 * recent rows, step totals, legacy installs and models missing from the archive. It also counts
 * distinct memory values in product_2012 for company 'google'. ListUsageAsync runs four queries
 * one after another on a single connection, and every one filters on the same days-back window.
 */
using Microsoft.Data.SqlClient;

namespace Dalvavel.Core.Services;

/// <summary>
/// 중고모델 매핑 툴(맵핑.ahk) 설치 실적/누락 모델을 집계.
/// 러너가 서버에 ACK 치며 남긴 branch_event(kind='eol_map')를 읽는다 —
/// 1)시도 2)설치창 열림 3)취소 4)자료실에 파일 없음(=누락 모델).
/// AHK 쪽에 집계 백엔드가 없어 여기서 직접 DB 조회.
/// </summary>
public sealed class EolMapService
{
    private readonly string _connectionString =
        "Server=db.example;Database=app_db;User Id=app_user;Password=YOUR_PASSWORD;" +
        "Encrypt=False;Connection Timeout=10;";

    public sealed record UsageRow(DateTime At, string Branch, string Model, string Step, bool Ok);
    public sealed record UsageSummary(int Tries, int Started, int Canceled, int Missing, int Shops, int LegacyInstalls);
    public sealed record MissingRow(string Model, int Tries, int Shops, DateTime LastAt);

    /// <summary>
    /// Each reader is disposed when its using block ends, before the next command runs on the same
    /// connection. The returned summary starts as all zeros and is replaced only when a query
    /// returns a row.
    /// </summary>
    public async Task<(List<UsageRow> Rows, UsageSummary Summary, List<MissingRow> Missing)> ListUsageAsync(int days, int top = 300)
    {
        var rows = new List<UsageRow>();
        var missing = new List<MissingRow>();
        var sum = new UsageSummary(0, 0, 0, 0, 0, 0);

        using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync();

        // The newest `top` events are returned, ordered by id descending. With days=7, an event
        // counts if it is at or after the server's current time minus seven days.
        using (var cmd = new SqlCommand(
            $"SELECT TOP {top} e.at, e.branch_id, ISNULL(b.branch_name,'') AS bname, " +
            "       ISNULL(e.target,'') AS target, ISNULL(e.detail,'') AS detail, e.ok " +
            "FROM branch_event e LEFT JOIN branchplus2 b ON b.id = e.branch_id " +
            "WHERE e.kind = @k AND e.at >= DATEADD(day, -@d, SYSDATETIME()) " +
            "ORDER BY e.id DESC", conn))
        {
            cmd.Parameters.AddWithValue("@k", "eol_map");
            cmd.Parameters.AddWithValue("@d", days);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var bname = r.GetString(2);
                var bid = r.GetString(1);
                // The branch label joins the name and the id, so name "Main" with id "B01" becomes
                // "Main (B01)". An empty name (NULL becomes '' through ISNULL) leaves just "B01".
                rows.Add(new UsageRow(
                    r.GetDateTime(0),
                    bname.Length > 0 ? $"{bname} ({bid})" : bid,
                    r.GetString(3), r.GetString(4), r.GetBoolean(5)));
            }
        }

        // The ISNULL around each SUM makes an empty window produce 0 rather than NULL, which
        // GetInt32 could not read. Canceled matches the word anywhere in detail, while the other
        // two steps match only at the start.
        using (var cmd = new SqlCommand(
            "SELECT COUNT(*), " +
            "       ISNULL(SUM(CASE WHEN detail LIKE N'설치 창%' THEN 1 ELSE 0 END),0), " +
            "       ISNULL(SUM(CASE WHEN detail LIKE N'%취소%'   THEN 1 ELSE 0 END),0), " +
            "       ISNULL(SUM(CASE WHEN detail LIKE N'자료실에 파일 없음%' THEN 1 ELSE 0 END),0), " +
            "       COUNT(DISTINCT branch_id) " +
            "FROM branch_event WHERE kind = @k AND at >= DATEADD(day, -@d, SYSDATETIME())" + TestAccounts.NotIn("branch_id"), conn))
        {
            cmd.Parameters.AddWithValue("@k", "eol_map");
            cmd.Parameters.AddWithValue("@d", days);
            using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
            {
                // LegacyInstalls is set to 0 here and filled in by the next query.
                sum = new UsageSummary(r.GetInt32(0), r.GetInt32(1), r.GetInt32(2), r.GetInt32(3), r.GetInt32(4), 0);
            }
        }

        // 구모델(구글) 설치 = 맵핑 첨부 제거 대상. AHK와 같은 판정:
        // product_2012.company='google' 모델과 일치하면 구모델 — 새모델(HiP3)은 이 경로를 타지 않는다(파일명 분기).
        using (var cmd = new SqlCommand(
            "SELECT COUNT(*) FROM branch_event e " +
            "JOIN (SELECT DISTINCT model FROM product_2012 WHERE company='google') g ON g.model = e.target " +
            "WHERE e.kind = 'install' AND e.at >= DATEADD(day, -@d, SYSDATETIME())" + TestAccounts.NotIn("e.branch_id"), conn))
        {
            cmd.Parameters.AddWithValue("@d", days);
            using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
            {
                sum = sum with { LegacyInstalls = r.GetInt32(0) };
            }
        }

        // DB 제품정보에 없는 모델(맵핑 자료실/파일명 기준) — 제품정보 등록 대상 목록
        using (var cmd = new SqlCommand(
            "SELECT ISNULL(target,''), COUNT(*), COUNT(DISTINCT branch_id), MAX(at) " +
            "FROM branch_event WHERE kind = @k AND detail LIKE N'자료실에 파일 없음%' " +
            "  AND at >= DATEADD(day, -@d, SYSDATETIME()) " + TestAccounts.NotIn("branch_id") + " GROUP BY ISNULL(target,'') " +
            "ORDER BY COUNT(*) DESC", conn))
        {
            cmd.Parameters.AddWithValue("@k", "eol_map");
            cmd.Parameters.AddWithValue("@d", days);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                missing.Add(new MissingRow(r.GetString(0), r.GetInt32(1), r.GetInt32(2), r.GetDateTime(3)));
            }
        }

        return (rows, sum, missing);
    }

    /// <summary>product_2012의 google 저작권 보유 모델 총수 (설치 가능 대상).</summary>
    public async Task<int> CountModelsAsync()
    {
        try
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            // Counts distinct trimmed memory values, leaving out blanks and '0'.
            using var cmd = new SqlCommand(
                "SELECT COUNT(DISTINCT LTRIM(RTRIM(memory))) FROM product_2012 WHERE company='google' " +
                "AND ISNULL(LTRIM(RTRIM(memory)),'') NOT IN ('','0')", conn);
            return (int)(await cmd.ExecuteScalarAsync() ?? 0);
        }
        catch
        {
            // Any failure returns 0, so callers cannot tell an error from an empty result.
            return 0;
        }
    }
}
