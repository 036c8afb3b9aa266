using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.SqlClient;

namespace Dalvavel.Core.Services;

/// <summary>휴대폰 OTP 계정(열쇠·비상 코드·기억한 PC)과 관리 동작 기록(admin_log).</summary>
public class OtpAccountService
{
    const string ConnectionString = "Server=db.example;Database=dalvavel24_tory;User Id=app_user;Password=<password>;TrustServerCertificate=True;Encrypt=False;Connection Timeout=10;";

    /// <summary>켤 때 새로 주는 비상 코드 개수.</summary>
    const int BackupCodes = 10;

    private readonly string _scopeAd;

    /// <summary>scopeAd: 대리점 관리자면 그 소속(branch_ad) 지사에만 손댄다. 비우면 본사(전체).</summary>
    public OtpAccountService(string? scopeAd = null)
    {
        _scopeAd = (scopeAd ?? "").Trim();
    }

    private string ScopeAnd() => _scopeAd.Length == 0 ? "" :
        " AND id IN (SELECT id FROM branchplus2 WHERE ISNULL(branch_ad,'') = @__ad)";

    private void BindScope(SqlCommand cmd)
    {
        if (_scopeAd.Length > 0) cmd.Parameters.AddWithValue("@__ad", _scopeAd);
    }

    /// <summary>OTP 상태. 없는 계정은 꺼진 상태(Secret "", Last -1).</summary>
    public async Task<State> GetAsync(string id)
    {
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand(
            "SELECT enabled, ISNULL(secret,''), last_step, " +
            "       (SELECT COUNT(*) FROM otp_backup b WHERE b.id = otp_account.id AND b.used_at IS NULL) " +
            "FROM otp_account WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@id", id ?? "");
        using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return new State(false, "", -1, 0);
        bool on = Convert.ToBoolean(r.GetValue(0));
        return new State(on, on ? r.GetString(1) : "", Convert.ToInt64(r.GetValue(2)), on ? Convert.ToInt32(r.GetValue(3)) : 0);
    }

    /// <summary>
    /// 열쇠를 켠다(확인된 칸 step 까지는 다시 못 쓴다). 예전 비상 코드는 버리고 새로 만들어 돌려준다 —
    /// 서버에는 해시만 남는다. 계정이 없으면 빈 배열.
    /// </summary>
    public async Task<string[]> EnableAsync(string id, string secret, long step)
    {
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using (var chk = new SqlCommand("SELECT COUNT(*) FROM branchplus2 WHERE id = @id" + ScopeAnd(), conn))
        {
            chk.Parameters.AddWithValue("@id", id ?? "");
            BindScope(chk);
            if (Convert.ToInt32(await chk.ExecuteScalarAsync()) == 0) return Array.Empty<string>();
        }
        using (var up = new SqlCommand("UPDATE otp_account SET secret = @s, enabled = 1, last_step = @l, updated_at = GETDATE() WHERE id = @id", conn))
        {
            up.Parameters.AddWithValue("@s", secret);
            up.Parameters.AddWithValue("@l", step);
            up.Parameters.AddWithValue("@id", id);
            if (await up.ExecuteNonQueryAsync() == 0)
            {
                using var ins = new SqlCommand("INSERT INTO otp_account (id, secret, enabled, last_step, updated_at) VALUES (@id, @s, 1, @l, GETDATE())", conn);
                ins.Parameters.AddWithValue("@id", id);
                ins.Parameters.AddWithValue("@s", secret);
                ins.Parameters.AddWithValue("@l", step);
                await ins.ExecuteNonQueryAsync();
            }
        }
        using (var del = new SqlCommand("DELETE FROM otp_backup WHERE id = @id", conn))
        {
            del.Parameters.AddWithValue("@id", id);
            await del.ExecuteNonQueryAsync();
        }
        var codes = new string[BackupCodes];
        using var rng = RandomNumberGenerator.Create();
        for (int i = 0; i < codes.Length; i++)
        {
            var b = new byte[4];
            rng.GetBytes(b);
            string digits = (BitConverter.ToUInt32(b, 0) % 100_000_000).ToString("D8");
            codes[i] = digits.Substring(0, 4) + "-" + digits.Substring(4);
            using var ins = new SqlCommand("INSERT INTO otp_backup (id, code_hash) VALUES (@id, @h)", conn);
            ins.Parameters.AddWithValue("@id", id);
            ins.Parameters.AddWithValue("@h", HashCode(id!, digits));
            await ins.ExecuteNonQueryAsync();
        }
        return codes;
    }

    /// <summary>끈다 — 열쇠와 비상 코드를 지운다.</summary>
    public async Task DisableAsync(string id)
    {
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand(
            "UPDATE otp_account SET enabled = 0, secret = NULL, updated_at = GETDATE() WHERE id = @id" + ScopeAnd() + "; " +
            "DELETE FROM otp_backup WHERE id = @id" + ScopeAnd(), conn);
        cmd.Parameters.AddWithValue("@id", id ?? "");
        BindScope(cmd);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>비상 코드 한 개를 쓴다(한 번만 통한다). 하이픈·띄어쓰기는 떼고 본다.</summary>
    public async Task<bool> UseBackupAsync(string id, string code)
    {
        var digits = new string((code ?? "").Where(char.IsDigit).ToArray());
        if (digits.Length != 8) return false;
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand(
            "UPDATE otp_backup SET used_at = GETDATE() WHERE id = @id AND code_hash = @h AND used_at IS NULL " +
            "AND EXISTS (SELECT 1 FROM otp_account a WHERE a.id = @id AND a.enabled = 1)", conn);
        cmd.Parameters.AddWithValue("@id", id ?? "");
        cmd.Parameters.AddWithValue("@h", HashCode(id ?? "", digits));
        return await cmd.ExecuteNonQueryAsync() > 0;
    }

    /// <summary>"30일 묻지 않기" 로 기억 중인 PC 수. place: "app" | "admin".</summary>
    public async Task<int> CountDevicesAsync(string place, string id)
    {
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand("SELECT COUNT(*) FROM otp_device WHERE place = @p AND id = @id AND until_at > GETDATE()", conn);
        cmd.Parameters.AddWithValue("@p", place ?? "");
        cmd.Parameters.AddWithValue("@id", id ?? "");
        return Convert.ToInt32(await cmd.ExecuteScalarAsync());
    }

    /// <summary>"30일 묻지 않기" — 이 PC(pcGuid)를 30일 동안 기억한다.</summary>
    public async Task RememberDeviceAsync(string place, string id, string pcGuid)
    {
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand("INSERT INTO otp_device (place, id, pc_guid, until_at) VALUES (@p, @id, @g, DATEADD(day, 30, GETDATE()))", conn);
        cmd.Parameters.AddWithValue("@p", place ?? "");
        cmd.Parameters.AddWithValue("@id", id ?? "");
        cmd.Parameters.AddWithValue("@g", pcGuid ?? "");
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>이 PC(pcGuid)를 "30일 묻지 않기" 로 기억 중인가.</summary>
    public async Task<bool> IsDeviceRememberedAsync(string place, string id, string pcGuid)
    {
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand("SELECT COUNT(*) FROM otp_device WHERE place = @p AND id = @id AND pc_guid = @g AND until_at > GETDATE()", conn);
        cmd.Parameters.AddWithValue("@p", place ?? "");
        cmd.Parameters.AddWithValue("@id", id ?? "");
        cmd.Parameters.AddWithValue("@g", pcGuid ?? "");
        return Convert.ToInt32(await cmd.ExecuteScalarAsync()) > 0;
    }

    /// <summary>기억한 PC 를 모두 지운다 — 다음 로그인부터 다시 6자리를 묻는다.</summary>
    public async Task ForgetDevicesAsync(string place, string id)
    {
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand("DELETE FROM otp_device WHERE place = @p AND id = @id" + ScopeAnd(), conn);
        cmd.Parameters.AddWithValue("@p", place ?? "");
        cmd.Parameters.AddWithValue("@id", id ?? "");
        BindScope(cmd);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>관리 동작 한 줄(otp_on, otp_off, login_unlock, pw_reset, qa_notify …).</summary>
    public async Task LogAsync(string place, string actor, string action, string target, string detail)
    {
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand("INSERT INTO admin_log (at, place, actor, action, target, detail) VALUES (GETDATE(), @p, @a, @act, @t, @d)", conn);
        cmd.Parameters.AddWithValue("@p", place ?? "");
        cmd.Parameters.AddWithValue("@a", actor ?? "");
        cmd.Parameters.AddWithValue("@act", action ?? "");
        cmd.Parameters.AddWithValue("@t", Cut(target ?? "", 100));
        cmd.Parameters.AddWithValue("@d", Cut(detail ?? "", 400));
        await cmd.ExecuteNonQueryAsync();
    }

    // 비상 코드는 계정 아이디를 섞어 SHA-256 으로만 남긴다.
    private static string HashCode(string id, string digits)
    {
        using var sha = SHA256.Create();
        var h = sha.ComputeHash(Encoding.UTF8.GetBytes(id.Trim().ToLowerInvariant() + ":" + digits));
        return string.Concat(h.Select(b => b.ToString("x2")));
    }

    private static string Cut(string s, int n) => s.Length > n ? s.Substring(0, n) : s;

    /// <summary>Last = 마지막으로 받은 30초 칸(없으면 -1), BackupCount = 남은 비상 코드.</summary>
    public record State(bool Enabled, string Secret, long Last, int BackupCount);
}
