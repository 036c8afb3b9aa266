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
}
