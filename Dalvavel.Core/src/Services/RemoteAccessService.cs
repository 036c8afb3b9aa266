using Microsoft.Data.SqlClient;
namespace Dalvavel.Core.Services;

/// <summary>상시 접속(원격지원)을 켠 지점 목록 — remote_unattended.</summary>
public class RemoteAccessService
{
    const string DefaultConnectionString = "Server=db.example;Database=dalvavel24_tory;User Id=dalvavel24_tory;Password=<password>;TrustServerCertificate=True;Encrypt=False;Connection Timeout=10;";

    readonly string _connectionString;

    /// <summary>connectionString 이 비면 기본 서버.</summary>
    public RemoteAccessService(string? connectionString = null)
    {
        _connectionString = string.IsNullOrWhiteSpace(connectionString) ? DefaultConnectionString : connectionString!;
    }

    /// <summary>등록된 지점 (최근 신호순). scopeAd 가 있으면 그 대리점 지점만.</summary>
    public async Task<List<UnattendedBranch>> ListAsync(string scopeAd)
    {
        var list = new List<UnattendedBranch>();
        string ad = (scopeAd ?? "").Trim();
        using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand(
            "SELECT u.branch_id, ISNULL(b.branch_name, u.branch_name), u.access_code, u.last_seen FROM remote_unattended u " +
            "LEFT JOIN branchplus2 b ON b.id = u.branch_id" +
            (ad.Length > 0 ? " WHERE ISNULL(b.branch_ad,'') = @ad" : "") + " ORDER BY u.last_seen DESC", conn);
        cmd.Parameters.AddWithValue("@ad", ad);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new UnattendedBranch
            {
                BranchId = r.IsDBNull(0) ? "" : r.GetValue(0).ToString()!.Trim(),
                BranchName = r.IsDBNull(1) ? "" : r.GetValue(1).ToString()!.Trim(),
                AccessCode = r.IsDBNull(2) ? "" : r.GetValue(2).ToString()!.Trim(),
                LastSeen = r.IsDBNull(3) ? default : Convert.ToDateTime(r.GetValue(3)),
            });
        return list;
    }
    /// <summary>상시 접속을 켠다 — 지점의 접속코드를 등록(있으면 바꿈)하고 지금을 신호 시각으로 남긴다.</summary>
    public async Task<bool> EnableAsync(string branchId, string branchName, string accessCode)
    {
        using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync();
        using var up = new SqlCommand(
            "UPDATE remote_unattended SET branch_name = @name, access_code = @code, last_seen = GETDATE() WHERE branch_id = @id", conn);
        up.Parameters.AddWithValue("@id", branchId);
        up.Parameters.AddWithValue("@name", branchName ?? "");
        up.Parameters.AddWithValue("@code", accessCode);
        if (await up.ExecuteNonQueryAsync() > 0) return true;
        using var ins = new SqlCommand(
            "INSERT INTO remote_unattended (branch_id, branch_name, access_code, last_seen) VALUES (@id, @name, @code, GETDATE())", conn);
        ins.Parameters.AddWithValue("@id", branchId);
        ins.Parameters.AddWithValue("@name", branchName ?? "");
        ins.Parameters.AddWithValue("@code", accessCode);
        return await ins.ExecuteNonQueryAsync() > 0;
    }

    /// <summary>상시 접속을 끈다.</summary>
    public async Task DisableAsync(string branchId)
    {
        using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand("DELETE FROM remote_unattended WHERE branch_id = @id", conn);
        cmd.Parameters.AddWithValue("@id", branchId);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>등록된 접속코드 (상시 접속이 꺼져 있으면 null).</summary>
    public async Task<string?> CodeOfAsync(string branchId)
    {
        using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand("SELECT access_code FROM remote_unattended WHERE branch_id = @id", conn);
        cmd.Parameters.AddWithValue("@id", branchId);
        var v = await cmd.ExecuteScalarAsync();
        return v == null || v is DBNull ? null : v.ToString()!.Trim();
    }

    /// <summary>대기 중 신호 — last_seen 을 지금으로 (3분 안이면 대기 중으로 보인다).</summary>
    public async Task TouchAsync(string branchId)
    {
        using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand("UPDATE remote_unattended SET last_seen = GETDATE() WHERE branch_id = @id", conn);
        cmd.Parameters.AddWithValue("@id", branchId);
        await cmd.ExecuteNonQueryAsync();
    }
}
