using Microsoft.Data.SqlClient;

namespace Dalvavel.Core.Services;

/// <summary>
/// 정지·해지 예약(branch_schedule). Due 날까지는 그대로 쓰고, 다음 날 로그인할 때
/// ApplyDueForBranchAsync 가 branchplus2.onoff 를 'off' 로 바꾼다.
/// </summary>
public class BranchScheduleService
{
    const string ConnectionString = "Server=db.example;Database=dalvavel24_tory;User Id=app_user;Password=<password>;TrustServerCertificate=True;Encrypt=False;Connection Timeout=10;";

    /// <summary>Action: "정지" | "해지".</summary>
    public record Row(string Action, DateTime Due, string Note);

    /// <summary>
    /// 낸 돈으로 쓰는 마지막 날 — 가입일의 달마다 돌아오는 날 중 오늘 뒤 첫 날의 전날.
    /// 가입일을 모르면(없거나 2005년 전) 이번 달 말일.
    /// </summary>
    public static DateTime PaidUntil(DateTime? signup)
    {
        var today = DateTime.Today;
        if (signup == null || signup.Value.Year < 2005)
            return new DateTime(today.Year, today.Month, DateTime.DaysInMonth(today.Year, today.Month));
        var start = signup.Value.Date;
        int k = (today.Year - start.Year) * 12 + today.Month - start.Month;
        if (k < 1) k = 1;
        // 가입일 뒤 달마다 돌아오는 날이 오늘보다 뒤가 될 때까지 (31일 가입 → 짧은 달은 말일).
        while (start.AddMonths(k) <= today) k++;
        while (k > 1 && start.AddMonths(k - 1) > today) k--;
        return start.AddMonths(k).AddDays(-1);
    }

    /// <summary>아직 적용되지 않은 예약 전부(지사 아이디 → 예약).</summary>
    public async Task<Dictionary<string, Row>> ListPendingAsync()
    {
        var map = new Dictionary<string, Row>(StringComparer.OrdinalIgnoreCase);
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand("SELECT branch_id, action, due, ISNULL(note,'') FROM branch_schedule WHERE applied_at IS NULL", conn);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            map[r.GetString(0).Trim()] = new Row(r.GetString(1), Convert.ToDateTime(r.GetValue(2)), r.GetString(3));
        return map;
    }

    public async Task<Row?> GetPendingAsync(string id)
    {
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand("SELECT action, due, ISNULL(note,'') FROM branch_schedule WHERE branch_id = @id AND applied_at IS NULL", conn);
        cmd.Parameters.AddWithValue("@id", id ?? "");
        using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return null;
        return new Row(r.GetString(0), Convert.ToDateTime(r.GetValue(1)), r.GetString(2));
    }

    /// <summary>가입일(branchplus2.regdate). 없으면 null.</summary>
    public async Task<DateTime?> GetSignupDateAsync(string id)
    {
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand("SELECT regdate FROM branchplus2 WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@id", id ?? "");
        var v = await cmd.ExecuteScalarAsync();
        return v == null || v is DBNull ? null : Convert.ToDateTime(v);
    }

    /// <summary>예약을 건다(있으면 바꾼다).</summary>
    public async Task<bool> SetAsync(string id, string action, DateTime due, string note, string by)
    {
        if (string.IsNullOrWhiteSpace(id) || (action != "정지" && action != "해지")) return false;
        try
        {
            using var conn = new SqlConnection(ConnectionString);
            await conn.OpenAsync();
            using var del = new SqlCommand("DELETE FROM branch_schedule WHERE branch_id = @id", conn);
            del.Parameters.AddWithValue("@id", id.Trim());
            await del.ExecuteNonQueryAsync();
            using var ins = new SqlCommand(
                "INSERT INTO branch_schedule (branch_id, action, due, note, set_by, set_at) VALUES (@id, @a, @d, @n, @by, GETDATE())", conn);
            ins.Parameters.AddWithValue("@id", id.Trim());
            ins.Parameters.AddWithValue("@a", action);
            ins.Parameters.AddWithValue("@d", due.Date);
            ins.Parameters.AddWithValue("@n", note ?? "");
            ins.Parameters.AddWithValue("@by", by ?? "");
            return await ins.ExecuteNonQueryAsync() > 0;
        }
        catch (Exception) { return false; }
    }

    /// <summary>걸린 예약을 거둔다.</summary>
    public async Task<bool> CancelAsync(string id)
    {
        try
        {
            using var conn = new SqlConnection(ConnectionString);
            await conn.OpenAsync();
            using var cmd = new SqlCommand("DELETE FROM branch_schedule WHERE branch_id = @id AND applied_at IS NULL", conn);
            cmd.Parameters.AddWithValue("@id", id ?? "");
            return await cmd.ExecuteNonQueryAsync() > 0;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// 그 지사의 예약 날이 지났으면(오늘 > Due) 지사를 막고(onoff='off') 예약을 적용됨으로 둔다.
    /// 막은 지사 수(0 또는 1).
    /// </summary>
    public async Task<int> ApplyDueForBranchAsync(string id)
    {
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand(
            "SELECT COUNT(*) FROM branch_schedule WHERE branch_id = @id AND applied_at IS NULL AND due < @today", conn);
        cmd.Parameters.AddWithValue("@id", id ?? "");
        cmd.Parameters.AddWithValue("@today", DateTime.Today);
        if (Convert.ToInt32(await cmd.ExecuteScalarAsync()) == 0) return 0;
        using var off = new SqlCommand("UPDATE branchplus2 SET onoff = 'off' WHERE id = @id", conn);
        off.Parameters.AddWithValue("@id", id);
        int n = await off.ExecuteNonQueryAsync();
        using var done = new SqlCommand("UPDATE branch_schedule SET applied_at = GETDATE() WHERE branch_id = @id AND applied_at IS NULL", conn);
        done.Parameters.AddWithValue("@id", id);
        await done.ExecuteNonQueryAsync();
        return n;
    }
}
