using Microsoft.Data.SqlClient;
namespace Dalvavel.Core.Services;

/// <summary>
/// 업데이트 대상 — update_rollout 한 행(id 1). only_list 가 비면 전체가 새 버전을 받는다.
/// only_list 는 채널(branch_ad) 과 지점 아이디를 쉼표로 섞어 적는다. below_ver 가 있으면 그보다 낮은 곳만.
/// </summary>
public class UpdateRolloutService
{
    const string ConnectionString = "Server=db.example;Database=dalvavel24_tory;User Id=dalvavel24_tory;Password=<password>;TrustServerCertificate=True;Encrypt=False;Connection Timeout=10;";

    /// <summary>지금 대상 · 버전 조건 · 바꾼 때 · 바꾼 사람. 행이 없으면 모두 "".</summary>
    public async Task<(string only, string below, string updatedAt, string changedBy)> GetDetailAsync()
    {
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand("SELECT only_list, below_ver, updated_at, changed_by FROM update_rollout WHERE id = 1", conn);
        using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return ("", "", "", "");
        return (S(r, 0), S(r, 1),
                r.IsDBNull(2) ? "" : Convert.ToDateTime(r.GetValue(2)).ToString("yyyy-MM-dd HH:mm"),
                S(r, 3));
    }

    public async Task<string> GetOnlyListAsync() => (await GetDetailAsync()).only;

    /// <summary>채널(branch_ad)별 쓰는 지점 수 (정지 지점 빼고).</summary>
    public async Task<Dictionary<string, int>> CountByChannelAsync()
    {
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand(
            "SELECT LOWER(LTRIM(RTRIM(ISNULL(branch_ad,'')))), COUNT(*) FROM branchplus2 WHERE ISNULL(onoff,'') <> 'off' " +
            "GROUP BY LOWER(LTRIM(RTRIM(ISNULL(branch_ad,''))))", conn);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) map[S(r, 0)] = Convert.ToInt32(r.GetValue(1));
        return map;
    }

    /// <summary>대상 저장 (빈 only·below = 전체).</summary>
    public async Task<bool> SetOnlyListAsync(string only, string reason, string myId, string below)
    {
        try
        {
            using var conn = new SqlConnection(ConnectionString);
            await conn.OpenAsync();
            using var cmd = new SqlCommand(
                "UPDATE update_rollout SET only_list=@only, below_ver=@below, reason=@reason, changed_by=@by, updated_at=GETDATE() WHERE id = 1; " +
                "IF NOT EXISTS (SELECT 1 FROM update_rollout WHERE id = 1) " +
                "INSERT INTO update_rollout (id, only_list, below_ver, reason, changed_by, updated_at) VALUES (1, @only, @below, @reason, @by, GETDATE())", conn);
            cmd.Parameters.AddWithValue("@only", (only ?? "").Trim());
            cmd.Parameters.AddWithValue("@below", (below ?? "").Trim());
            cmd.Parameters.AddWithValue("@reason", reason ?? "");
            cmd.Parameters.AddWithValue("@by", myId ?? "");
            return await cmd.ExecuteNonQueryAsync() > 0;
        }
        catch (Exception) { return false; }
    }

    static string S(SqlDataReader r, int i) => r.IsDBNull(i) ? "" : (r.GetValue(i)?.ToString() ?? "").Trim();
}
