using Microsoft.Data.SqlClient;

namespace Dalvavel.Core.Services;

/// <summary>PC 등록부 — 지사가 로그인한 PC 마다 한 줄(branch_pc), 마지막으로 본 때를 갱신한다.</summary>
public class BranchPcService
{
    const string ConnectionString = "Server=db.example;Database=dalvavel24_tory;User Id=app_user;Password=<password>;TrustServerCertificate=True;Encrypt=False;Connection Timeout=10;";

    /// <summary>로그인 직후 한 번. 기다리지 않는 호출용 — 실패는 삼킨다.</summary>
    public async Task TouchAsync(string branchId, string pcGuid, string machineName, string mac, string ver, string publicIp)
    {
        string guid = (pcGuid ?? "").Trim();
        if (string.IsNullOrWhiteSpace(branchId) || guid.Length == 0) return;
        if (guid.Length > 64) guid = guid.Substring(0, 64);
        try
        {
            using var conn = new SqlConnection(ConnectionString);
            await conn.OpenAsync();
            using var up = new SqlCommand(
                "UPDATE branch_pc SET host_name = @h, mac = @m, app_ver = @v, public_ip = @ip, last_seen = GETDATE() " +
                "WHERE branch_id = @b AND pc_guid = @g", conn);
            Bind(up, branchId.Trim(), guid, machineName, mac, ver, publicIp);
            if (await up.ExecuteNonQueryAsync() > 0) return;
            using var ins = new SqlCommand(
                "INSERT INTO branch_pc (branch_id, pc_guid, host_name, mac, app_ver, public_ip, first_seen, last_seen) " +
                "VALUES (@b, @g, @h, @m, @v, @ip, GETDATE(), GETDATE())", conn);
            Bind(ins, branchId.Trim(), guid, machineName, mac, ver, publicIp);
            await ins.ExecuteNonQueryAsync();
        }
        catch (Exception) { }
    }

    private static void Bind(SqlCommand cmd, string branchId, string guid, string host, string mac, string ver, string ip)
    {
        cmd.Parameters.AddWithValue("@b", branchId);
        cmd.Parameters.AddWithValue("@g", guid);
        cmd.Parameters.AddWithValue("@h", host ?? "");
        cmd.Parameters.AddWithValue("@m", mac ?? "");
        cmd.Parameters.AddWithValue("@v", ver ?? "");
        cmd.Parameters.AddWithValue("@ip", ip ?? "");
    }
}
