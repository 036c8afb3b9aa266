/*
 * Serves an admin view over the download log rows in branch_monitor_2012. It can search them,
 * delete them by idx, and count them grouped by branch or by model. Each public method opens its
 * own SqlConnection. The search, group and summary queries build their WHERE clause from the same
 * pieces: ScopeAnd for the optional branch_ad scope, DateWhere for the period, and a LIKE on the
 * column that ColumnOf maps from a dropdown label, or TestAccounts.NotIn when there is no keyword.
 * SearchAsync can merge in failed install attempts from branch_event, which get non-positive Idx
 * values so that DeleteAsync skips them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace Dalvavel.Core.Services;

/// <summary>
/// 관리자 전용 — 전체 지점 다운로드(갱신) 로그 조회·삭제·집계.
/// </summary>
public class AdminDownloadService
{
    /// <summary>
    /// 기간 드롭다운 — (표시명, 일수). 0 = 전체.
    /// </summary>
    public static readonly (string Name, int Days)[] Periods =
    {
        ("오늘", 1),
        ("최근 7일", 7),
        ("최근 30일", 30),
        ("최근 90일", 90),
        ("전체", 0),
    };

    /// <summary>
    /// 검색 항목 드롭다운 — (표시명, 컬럼명).
    /// </summary>
    public static readonly (string Name, string Column)[] SearchFields =
    {
        ("지점명", "branch_name"),
        ("아이디", "branch_id"),
        ("모델", "model"),
        ("프로그램 버전", "branch_ver"),
        ("IP", "branch_ip2"),
        ("MAC", "branch_mac"),
        ("컴퓨터 이름", "branch_host"),
        ("소속", "branch_ad"),
    };

    /// <summary>조회 건수 드롭다운.</summary>
    public static readonly int[] RowLimits = { 300, 1000, 3000, 10000 };

    private readonly string _connectionString = "Server=db.example;Database=appdb;User Id=appuser;Password=<password>;TrustServerCertificate=False;Encrypt=True;Connection Timeout=10;";

    /// <summary>
    /// 검색 범위 — "" 면 전 지점, 값이 있으면 해당 branch_ad 로 한정한다.
    /// </summary>
    private readonly string _scopeAd;

    /// <summary>
    /// A null, empty or whitespace-only scopeAd trims to "", which turns off every scope condition
    /// and searches all branches.
    /// </summary>
    public AdminDownloadService(string scopeAd = "")
    {
        _scopeAd = (scopeAd ?? "").Trim();
    }

    /// <summary>
    /// 검색 범위 조건절 조각.
    /// </summary>
    private string ScopeAnd()
    {
        // ISNULL turns a NULL branch_ad into '', so rows with no branch_ad never match a non-empty
        // scope.
        return _scopeAd.Length > 0 ? " AND ISNULL(branch_ad,'') = @__ad" : "";
    }

    private void BindScope(SqlCommand cmd)
    {
        if (_scopeAd.Length > 0)
        {
            cmd.Parameters.AddWithValue("@__ad", _scopeAd);
        }
    }

    /// <summary>
    /// 시도 쪽(branch_event e) 용 검색 범위 조건 — branch_event 에는 branch_ad 컬럼이 없으니
    /// branch_monitor_2012 를 거쳐 판단한다.
    /// </summary>
    private string ScopeAndEvent()
    {
        // The subquery refers to e.branch_id, so this fragment only works inside a query that
        // gives branch_event the alias e.
        return _scopeAd.Length > 0
            ? " AND EXISTS (SELECT 1 FROM branch_monitor_2012 m WHERE m.branch_id = e.branch_id AND ISNULL(m.branch_ad,'') = @__ad)"
            : "";
    }

    /// <summary>
    /// 시도 — branch_event(kind='install') 중 그 시각 근방(-2~+40분)에 성공 행이 없는 것만
    /// 시도로 모은다.
    /// </summary>
    private async Task<List<DownRow>> SearchTriesAsync(int days, string fieldLabel, string keyword, int max)
    {
        var list = new List<DownRow>();
        var hasKey = !string.IsNullOrWhiteSpace(keyword);
        // ColumnOf falls back to branch_name for an unknown label, so col is always one of the
        // SearchFields columns.
        var col = ColumnOf(fieldLabel);

        // 검색 컬럼을 branch_event 쪽 식으로 옮긴다. 지점명·소속은 branchplus2 를 거친다.
        var colExpr = col switch
        {
            "branch_id" => "e.branch_id",
            "model" => "CAST(e.target AS nvarchar(300))",
            "branch_ver" => "e.app_ver",
            "branch_name" => "__join_name",
            "branch_ad" => "__join_ad",
            _ => "__none",
        };
        // IP, MAC and computer name map to __none because branch_event has no matching column, so
        // a keyword search on them returns no attempts; without a keyword colExpr is not used.
        if (hasKey && colExpr == "__none")
        {
            return list;
        }

        using var conn = new SqlConnection(_connectionString);
        // The period logic follows DateWhere but applies to e.at; the TestAccounts.NotIn filter is
        // added only when there is no keyword.
        var where = "WHERE e.kind = 'install'" + ScopeAndEvent()
            + (hasKey ? "" : TestAccounts.NotIn("e.branch_id"))
            + (days <= 0 ? "" : days == 1 ? " AND e.at >= CAST(GETDATE() AS date)" : $" AND e.at >= DATEADD(day, -{days}, GETDATE())")
            + (hasKey
                ? colExpr == "__join_name" ? " AND EXISTS (SELECT 1 FROM branchplus2 b WHERE b.id = e.branch_id AND b.branch_name LIKE @k)"
                : colExpr == "__join_ad" ? " AND EXISTS (SELECT 1 FROM branchplus2 b WHERE b.id = e.branch_id AND b.branch_ad LIKE @k)"
                : " AND " + colExpr + " LIKE @k"
                : "");

        await conn.OpenAsync();
        // An install event at 10:00 counts as an attempt only if the same branch has no
        // branch_monitor_2012 row between 09:58 and 10:40; a success logged at 10:30 hides it, and
        // one at 10:45 does not.
        using var cmd = new SqlCommand(
            $"SELECT TOP (@max) e.id, CONVERT(varchar(19), e.at, 120) t, e.branch_id, " +
            $"       CAST(ISNULL(e.target,'') AS nvarchar(300)) model, ISNULL(e.app_ver,'') ver, " +
            $"       ISNULL(b.branch_name, '') nm " +
            $"FROM branch_event e " +
            $"OUTER APPLY (SELECT TOP 1 branch_name FROM branchplus2 WHERE id = e.branch_id) b {where} " +
            $"AND NOT EXISTS (SELECT 1 FROM branch_monitor_2012 m " +
            $"   WHERE m.branch_id = e.branch_id " +
            $"     AND m.[date] BETWEEN DATEADD(minute,-2,e.at) AND DATEADD(minute,40,e.at)) " +
            $"ORDER BY e.at DESC", conn);
        cmd.Parameters.AddWithValue("@max", max);
        BindScope(cmd);
        if (hasKey)
        {
            cmd.Parameters.AddWithValue("@k", "%" + keyword.Trim() + "%");
        }
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // 시도 행은 음수 Idx 로 두어 삭제 대상에서 빠지게 한다.
            var id = r.GetInt64(0);
            // Event id 57 becomes Idx -57, and ids above int.MaxValue become 0; both are
            // non-positive, so DeleteAsync's x > 0 filter never deletes from these rows.
            list.Add(new DownRow(
                Idx: id > int.MaxValue ? 0 : -(int)id,
                Date: r.GetString(1),
                BranchName: r.GetString(5),
                BranchId: r.GetString(2),
                Model: r.GetString(3),
                MemoryVer: "",
                Version: r.GetString(4),
                Channel: "",
                Ip: "", Mac: "", Host: "",
                IsTry: true));
        }
        return list;
    }

    /// <summary>검색 필드 표시명(콤보박스) → branch_monitor_2012 컬럼명.</summary>
    private static string ColumnOf(string label)
    {
        // FirstOrDefault on a value-tuple array returns a default tuple whose Column is null when
        // no label matches, so for example an empty label searches branch_name.
        return SearchFields.FirstOrDefault(f => f.Name == label).Column ?? "branch_name";
    }

    /// <summary>
    /// 기간 조건 — days 가 1 이면 오늘 0시부터, 2 이상이면 최근 N일, 0 이하면 조건 없음(전체).
    /// </summary>
    private static string DateWhere(int days)
    {
        // days = 7 gives " AND [date] >= DATEADD(day, -7, GETDATE())", a rolling 168 hours ending
        // now, while days = 1 starts at today's midnight.
        return days >= 1 ? (days == 1 ? " AND [date] >= CAST(GETDATE() AS date)" : $" AND [date] >= DATEADD(day, -{days}, GETDATE())") : "";
    }

    /// <summary>
    /// 검색 — 기간(일수)·필드명·키워드로 필터하고 최대 max 건을 돌려준다.
    /// </summary>
    public async Task<List<DownRow>> SearchAsync(int days, string fieldLabel, string keyword, int max, bool withTries = false)
    {
        var list = new List<DownRow>();
        var col = ColumnOf(fieldLabel);
        var hasKey = !string.IsNullOrWhiteSpace(keyword);
        using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync();

        // model 이 받은 파일 이름(.ver)이면 product_2012 를 거쳐 실제 모델명으로 풀어 보여주고 검색한다.
        var modelExpr = "ISNULL(NULLIF(p.model, ''), m.model)";
        // A model keyword matches either the raw stored model or the product name it resolves to,
        // so the search can find both file names and real model names.
        var where = "WHERE 1=1" + ScopeAnd() + DateWhere(days)
            + (hasKey
                ? col == "model" ? " AND (m.model LIKE @k OR p.model LIKE @k)" : $" AND m.{col} LIKE @k"
                : TestAccounts.NotIn("branch_id"));
        // When m.model equals a product_2012 memoryver, the model column shows that product's
        // model instead; the memoryver column falls back to m.model when its own value is blank
        // and the model ends in .ver.
        using var cmd = new SqlCommand($"SELECT TOP {max} m.idx, CONVERT(varchar(19), m.[date], 120) AS d, " +
            $"       m.branch_name, m.branch_id, {modelExpr} AS model, " +
            $"       CASE WHEN ISNULL(m.memoryver,'') <> '' THEN m.memoryver " +
            $"            WHEN m.model LIKE '%.ver' THEN m.model ELSE '' END AS memoryver, " +
            $"       m.branch_ver, m.branch_ad, m.branch_ip2, m.branch_mac, m.branch_host " +
            $"FROM branch_monitor_2012 m " +
            $"OUTER APPLY (SELECT TOP 1 model FROM product_2012 WHERE memoryver = m.model) p {where} " +
            $"ORDER BY m.[date] DESC", conn) { CommandTimeout = 120 };
        BindScope(cmd);
        if (hasKey)
        {
            cmd.Parameters.AddWithValue("@k", "%" + keyword.Trim() + "%");
        }

        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // Every column except idx goes through Str, so NULL values arrive as empty strings
            // rather than throwing.
            list.Add(new DownRow(
                Idx: r.GetInt32(0),
                Date: Str(r, "d"),
                BranchName: Str(r, "branch_name"),
                BranchId: Str(r, "branch_id"),
                Model: Str(r, "model"),
                MemoryVer: Str(r, "memoryver"),
                Version: Str(r, "branch_ver"),
                Channel: Str(r, "branch_ad"),
                Ip: Str(r, "branch_ip2"), Mac: Str(r, "branch_mac"), Host: Str(r, "branch_host")));
        }

        // 시도도 보여줄 때는 성공분에 합쳐 일시 내림차순으로 다시 정렬한다.
        if (withTries)
        {
            var tries = await SearchTriesAsync(days, fieldLabel, keyword, max);
            list.AddRange(tries);
            // Style 120 dates are fixed-width "yyyy-mm-dd hh:mi:ss", so an ordinal string compare
            // orders them by time, and "2024-05-02 ..." sorts ahead of "2024-05-01 ...". Each
            // source can return up to max rows, so the merged list is cut back to max.
            list.Sort((a, b) => string.Compare(b.Date, a.Date, StringComparison.Ordinal));
            if (list.Count > max)
            {
                list = list.GetRange(0, max);
            }
        }

        return list;
    }

    /// <summary>
    /// 지정한 idx 들을 지운다 — IN 으로 묶어 한 트랜잭션에서 처리한다.
    /// </summary>
    public async Task<int> DeleteAsync(IReadOnlyList<int> idxList)
    {
        // Removes attempt rows (Idx ≤ 0); if nothing is left it returns 0 without opening a
        // connection.
        idxList = idxList.Where(x => x > 0).ToList();
        if (idxList.Count == 0)
        {
            return 0;
        }

        using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync();
        using var tx = (SqlTransaction)await conn.BeginTransactionAsync();
        try
        {
            int done = 0;
            // 한 문장의 파라미터 개수가 너무 많아지지 않도록 500개씩 나눠 처리합니다.
            const int chunk = 500;
            // With 1200 ids the loop runs chunks of 500, 500 and 200. Parameter names restart at
            // @p0 in each command, because each chunk is a separate SqlCommand.
            for (var at = 0; at < idxList.Count; at += chunk)
            {
                var part = idxList.Skip(at).Take(chunk).ToList();
                var ps = string.Join(",", part.Select((_, i) => "@p" + i));
                using var cmd = new SqlCommand(
                    "DELETE FROM branch_monitor_2012 WHERE idx IN (" + ps + ")" + ScopeAnd(), conn, tx);
                cmd.CommandTimeout = 120;
                BindScope(cmd);
                for (var i = 0; i < part.Count; i++)
                {
                    cmd.Parameters.AddWithValue("@p" + i, part[i]);
                }
                done += await cmd.ExecuteNonQueryAsync();
            }
            await tx.CommitAsync();
            return done;
        }
        catch
        {
            // Rolling back also undoes chunks that already ran, so a failure partway through
            // deletes nothing.
            await tx.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// 지점별·모델별 집계. byBranch = true 면 지점명, false 면 모델 기준. 최대 max 건.
    /// </summary>
    public async Task<List<CountRow>> GroupAsync(bool byBranch, int days, string fieldLabel, string keyword, int max)
    {
        var list = new List<CountRow>();
        var col = ColumnOf(fieldLabel);
        var hasKey = !string.IsNullOrWhiteSpace(keyword);
        var key = byBranch ? "branch_name" : "model";
        // Sub is the MAX of branch_id when grouping by branch and the MAX of branch_ad when
        // grouping by model, so it shows one sample value per group.
        var sub = byBranch ? "branch_id" : "branch_ad";

        using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync();
        string sql;
        if (byBranch)
        {
            sql =
                $"SELECT TOP {max} {key} AS k, MAX({sub}) AS s, COUNT(*) AS n, " +
                $"       CONVERT(varchar(19), MAX([date]), 120) AS last " +
                $"FROM branch_monitor_2012 WHERE 1=1" + ScopeAnd() + DateWhere(days)
                + (hasKey ? " AND " + col + " LIKE @k" : TestAccounts.NotIn("branch_id")) +
                $" GROUP BY {key} ORDER BY COUNT(*) DESC";
        }
        else
        {
            // model 로 묶어 건수순 상위 max 건을 뽑은 뒤, product_2012 를 거쳐 실제 모델명으로 풀어 보여준다.
            var modelWhere2 = "WHERE 1=1" + ScopeAnd() + DateWhere(days)
                + (hasKey
                    ? col == "model" ? " AND model LIKE @k" : " AND " + col + " LIKE @k"
                    : TestAccounts.NotIn("branch_id"));
            // TOP and the count order are applied to the raw model values before they are resolved
            // through product_2012, so two raw values that resolve to the same name appear as
            // separate rows.
            sql =
                $";WITH g AS (SELECT TOP {max} model AS k, MAX({sub}) AS s, COUNT(*) AS n, MAX([date]) AS last " +
                $"            FROM branch_monitor_2012 {modelWhere2} GROUP BY model ORDER BY COUNT(*) DESC) " +
                $"SELECT ISNULL(NULLIF(p.model, ''), g.k) AS k, g.s AS s, g.n AS n, " +
                $"       CONVERT(varchar(19), g.last, 120) AS last " +
                $"FROM g OUTER APPLY (SELECT TOP 1 model FROM product_2012 WHERE memoryver = g.k) p " +
                $"ORDER BY g.n DESC";
        }

        using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 120 };
        BindScope(cmd);
        if (hasKey)
        {
            cmd.Parameters.AddWithValue("@k", "%" + keyword.Trim() + "%");
        }
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // COUNT(*) is read by position as an int, and the other columns go through Str.
            list.Add(new CountRow(Str(r, "k"), Str(r, "s"), r.GetInt32(2), Str(r, "last")));
        }
        return list;
    }

    /// <summary>전체 건수·지점수.</summary>
    public async Task<(int Total, int Branches)> SummaryAsync(int days, string fieldLabel, string keyword)
    {
        var col = ColumnOf(fieldLabel);
        var hasKey = !string.IsNullOrWhiteSpace(keyword);
        using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync();
        // Here a model keyword matches only the raw model column, and Branches counts distinct
        // branch_id values under the same filters.
        using var cmd = new SqlCommand(
            "SELECT COUNT(*) AS n, COUNT(DISTINCT branch_id) AS b " +
            "FROM branch_monitor_2012 WHERE 1=1" + ScopeAnd() + DateWhere(days)
            + (hasKey ? " AND " + col + " LIKE @k" : TestAccounts.NotIn("branch_id")), conn) { CommandTimeout = 120 };
        BindScope(cmd);
        if (hasKey)
        {
            cmd.Parameters.AddWithValue("@k", "%" + keyword.Trim() + "%");
        }
        using var r = await cmd.ExecuteReaderAsync();
        // An aggregate query returns one row; the (0, 0) fallback covers the case where the reader
        // yields none.
        return await r.ReadAsync() ? (r.GetInt32(0), r.GetInt32(1)) : (0, 0);
    }

    /// <summary>
    /// Returns "" for a NULL value, for a column that is not in the result, or for any read error,
    /// and trims everything else.
    /// </summary>
    private static string Str(SqlDataReader r, string col)
    {
        try
        {
            var ord = r.GetOrdinal(col);
            return r.IsDBNull(ord) ? string.Empty : (r.GetValue(ord)?.ToString()?.Trim() ?? string.Empty);
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// IsTry is true only for rows built by SearchTriesAsync; those rows leave MemoryVer, Channel,
    /// Ip, Mac and Host empty.
    /// </summary>
    public record DownRow(int Idx, string Date, string BranchName, string BranchId, string Model,
        string MemoryVer, string Version, string Channel, string Ip, string Mac, string Host,
        bool IsTry = false);

    /// <summary>
    /// Name holds the branch name or the resolved model, and Last holds the latest date in style
    /// 120 text.
    /// </summary>
    public record CountRow(string Name, string Sub, int Count, string Last);
}
