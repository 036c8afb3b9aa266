using Dalvavel.Core.Models;
using Microsoft.Data.SqlClient;
namespace Dalvavel.Core.Services;

/// <summary>
/// 고객관리(CRM) 서버 — 고객(crm_customer), 지운 고객 보관(crm_customer_deleted), 관리 등급(crm_admin).
/// 등급: 100 미만 권한 없음, 100~199 자기 대리점(agency)만, 200 이상 전체, 255 이상 게시판·자료실 관리.
/// scope(대리점) 가 null 이면 전체를 본다.
/// </summary>
public class CustomerCrmService
{
    const string ConnectionString = "Server=db.example;Database=crm_db;User Id=crm_user;Password=<password>;TrustServerCertificate=True;Encrypt=False;Connection Timeout=10;";

    /// <summary>새로 자동 등록되는 지점의 등급 — 자기 고객만.</summary>
    const int BranchGrade = 100;

    /// <summary>이 로그인 아이디의 고객관리 등급. Failed = 서버 응답 없음(Error 에 까닭).</summary>
    public sealed record AdminInfo(bool Found, int Idx, int Grade, string Agency, bool Failed, string? Error);

    public async Task<AdminInfo> GetAdminAsync(string id)
    {
        try
        {
            using var conn = new SqlConnection(ConnectionString);
            await conn.OpenAsync();
            using var cmd = new SqlCommand("SELECT idx, grade, agency FROM crm_admin WHERE admin_id=@id ORDER BY grade DESC", conn);
            cmd.Parameters.AddWithValue("@id", (id ?? "").Trim());
            using var r = await cmd.ExecuteReaderAsync();
            if (!await r.ReadAsync()) return new AdminInfo(false, 0, 0, "", false, null);
            return new AdminInfo(true, Convert.ToInt32(r.GetValue(0)), Convert.ToInt32(r.GetValue(1)), S(r, 2), false, null);
        }
        catch (Exception ex) { return new AdminInfo(false, 0, 0, "", true, ex.Message); }
    }

    /// <summary>처음 쓰는 지점 — 지점명을 대리점(agency)으로, 자기 고객만 보는 등급으로 등록한다.</summary>
    public async Task<AdminInfo> EnsureAdminAsync(string id, string branchName)
    {
        string uid = (id ?? "").Trim(), agency = (branchName ?? "").Trim();
        if (uid.Length == 0 || agency.Length == 0) return new AdminInfo(false, 0, 0, "", false, "아이디나 지점명이 비어 있습니다.");
        try
        {
            using var conn = new SqlConnection(ConnectionString);
            await conn.OpenAsync();
            using var cmd = new SqlCommand(
                "IF NOT EXISTS (SELECT 1 FROM crm_admin WHERE admin_id=@id) " +
                "INSERT INTO crm_admin (admin_id, agency, grade, reg_date) VALUES (@id, @agency, @grade, GETDATE())", conn);
            cmd.Parameters.AddWithValue("@id", uid);
            cmd.Parameters.AddWithValue("@agency", agency);
            cmd.Parameters.AddWithValue("@grade", BranchGrade);
            await cmd.ExecuteNonQueryAsync();
        }
        catch (Exception ex) { return new AdminInfo(false, 0, 0, "", true, ex.Message); }
        return await GetAdminAsync(uid);
    }

    public async Task<bool> HasCustomersAsync(string agency)
    {
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand("SELECT COUNT(*) FROM crm_customer WHERE agency=@a", conn);
        cmd.Parameters.AddWithValue("@a", agency ?? "");
        return Convert.ToInt32(await cmd.ExecuteScalarAsync()) > 0;
    }

    const string CustomerColumns =
        "idx, order_type, cu_mng, cu_mng_name, cu_name, cu_phone, cu_email, cu_zip, cu_addr1, cu_addr2, cu_birth, cu_birth_type, " +
        "cu_car_kind, cu_navi_com, cu_navi_model, cu_navi_map, cu_cost, cu_price, cash_type, credit_type, cst_type, cu_memo, cu_date";

    // 되살릴 때 옮기는 칸 (idx 는 새로 받는다)
    const string CopyColumns =
        "agency, order_type, cu_mng, cu_mng_name, cu_name, cu_phone, cu_email, cu_zip, cu_addr1, cu_addr2, cu_birth, cu_birth_type, " +
        "cu_car_kind, cu_navi_com, cu_navi_model, cu_navi_map, cu_cost, cu_price, cash_type, credit_type, cst_type, cu_memo, cu_date";

    static CrmCustomer ReadCustomer(SqlDataReader r) => new()
    {
        Idx = I(r, 0), OrderType = I(r, 1), CuMng = I(r, 2), CuMngName = S(r, 3), CuName = S(r, 4), CuPhone = S(r, 5),
        CuEmail = S(r, 6), CuZip = S(r, 7), CuAddr1 = S(r, 8), CuAddr2 = S(r, 9), CuBirth = S(r, 10), CuBirthType = I(r, 11),
        CuCarKind = S(r, 12), CuNaviCom = S(r, 13), CuNaviModel = S(r, 14), CuNaviMap = I(r, 15), CuCost = I(r, 16),
        CuPrice = I(r, 17), CashType = I(r, 18), CreditType = I(r, 19), CstType = I(r, 20), CuMemo = S(r, 21), CuDate = S(r, 22),
    };

    async Task<List<CrmCustomer>> CustomersAsync(string where, Action<SqlCommand> bind)
    {
        var list = new List<CrmCustomer>();
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand("SELECT " + CustomerColumns + " FROM crm_customer WHERE 1=1" + where + " ORDER BY cu_date, idx", conn);
        bind(cmd);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) list.Add(ReadCustomer(r));
        return list;
    }

    /// <summary>엑셀로 받을 고객 — 등록일(cu_date) from~to(그날 포함). null 이면 그쪽 끝 없음.</summary>
    public Task<List<CrmCustomer>> ExportCustomersAsync(string? scope, DateTime? from, DateTime? to) =>
        CustomersAsync(
            (scope is null ? "" : " AND agency=@a") + (from is null ? "" : " AND cu_date >= @from") + (to is null ? "" : " AND cu_date < @to"),
            cmd =>
            {
                cmd.Parameters.AddWithValue("@a", scope ?? "");
                cmd.Parameters.AddWithValue("@from", from?.ToString("yyyy-MM-dd") ?? "");
                cmd.Parameters.AddWithValue("@to", to?.AddDays(1).ToString("yyyy-MM-dd") ?? "");
            });

    /// <summary>
    /// 마지막 방문이 months 달 넘게 지난 손님 (오래된 순, max 명까지). 같은 전화번호는 한 분으로 세고,
    /// OrderType 에 방문 횟수를 담는다. phoneOnly 면 전화번호(10자 이상) 있는 분만.
    /// </summary>
    public async Task<List<CrmCustomer>> GetComeBackCustomersAsync(string? scopeAgency, int months, bool phoneOnly, int max)
    {
        var all = await CustomersAsync(scopeAgency is null ? "" : " AND agency=@a",
            cmd => cmd.Parameters.AddWithValue("@a", scopeAgency ?? ""));
        var cutoff = DateTime.Today.AddMonths(-months);
        var people = new List<(DateTime last, CrmCustomer row)>();
        foreach (var g in all.GroupBy(c => Digits(c.CuPhone).Length >= 10 ? Digits(c.CuPhone) : "#" + c.Idx))
        {
            var visits = g.Select(c => (ok: DateTime.TryParse(c.CuDate, out var d), d, c)).Where(v => v.ok).ToList();
            if (visits.Count == 0) continue;
            var last = visits.OrderByDescending(v => v.d).First();
            if (last.d >= cutoff) continue;
            if (phoneOnly && (last.c.CuPhone ?? "").Length < 10) continue;
            last.c.OrderType = g.Count();
            people.Add((last.d, last.c));
        }
        return people.OrderBy(p => p.last).Take(max <= 0 ? int.MaxValue : max).Select(p => p.row).ToList();
    }

    static string Digits(string s) => new string((s ?? "").Where(char.IsDigit).ToArray());

    /// <summary>지운 고객 하나 (보관함).</summary>
    public sealed class DeletedCustomer
    {
        public int DelIdx { get; init; }
        public DateTime DelAt { get; init; }
        public string CuName { get; init; } = "";
        public string CuPhone { get; init; } = "";
        public string CarKind { get; init; } = "";
        public string Memo { get; init; } = "";
        public int Price { get; init; }
        public string DelBy { get; init; } = "";
        public bool IsRestored { get; init; }
    }

    /// <summary>최근 days 일 안에 지운 고객 (최신순). all 이면 되살린 것도.</summary>
    public async Task<List<DeletedCustomer>> ListDeletedAsync(string? scopeAgency, int days, bool all)
    {
        var list = new List<DeletedCustomer>();
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand(
            "SELECT del_idx, del_at, cu_name, cu_phone, cu_car_kind, cu_memo, cu_price, del_by, restored_at FROM crm_customer_deleted " +
            "WHERE del_at >= @since" + (scopeAgency is null ? "" : " AND agency=@a") + (all ? "" : " AND restored_at IS NULL") +
            " ORDER BY del_at DESC, del_idx DESC", conn);
        cmd.Parameters.AddWithValue("@since", DateTime.Now.AddDays(-days));
        cmd.Parameters.AddWithValue("@a", scopeAgency ?? "");
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new DeletedCustomer
            {
                DelIdx = I(r, 0), DelAt = Convert.ToDateTime(r.GetValue(1)), CuName = S(r, 2), CuPhone = S(r, 3),
                CarKind = S(r, 4), Memo = S(r, 5), Price = I(r, 6), DelBy = S(r, 7), IsRestored = !r.IsDBNull(8),
            });
        return list;
    }

    /// <summary>지운 고객을 고객 목록으로 되돌린다. scope 가 있으면 그 대리점 고객만.</summary>
    public async Task<(bool ok, string msg)> RestoreDeletedAsync(int delIdx, string actor, string? scopeAgency)
    {
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using (var get = new SqlCommand("SELECT agency, restored_at FROM crm_customer_deleted WHERE del_idx=@d", conn))
        {
            get.Parameters.AddWithValue("@d", delIdx);
            using var r = await get.ExecuteReaderAsync();
            if (!await r.ReadAsync()) return (false, "지운 고객을 찾지 못했습니다.");
            if (scopeAgency is not null && S(r, 0) != scopeAgency) return (false, "다른 지점의 고객은 되살릴 수 없습니다.");
            if (!r.IsDBNull(1)) return (false, "이미 되살린 고객입니다.");
        }
        using var cmd = new SqlCommand(
            "INSERT INTO crm_customer (" + CopyColumns + ") SELECT " + CopyColumns + " FROM crm_customer_deleted WHERE del_idx=@d AND restored_at IS NULL; " +
            "UPDATE crm_customer_deleted SET restored_at=GETDATE(), restored_by=@by WHERE del_idx=@d AND restored_at IS NULL", conn);
        cmd.Parameters.AddWithValue("@d", delIdx);
        cmd.Parameters.AddWithValue("@by", actor ?? "");
        return await cmd.ExecuteNonQueryAsync() > 0
            ? (true, "고객 목록으로 되돌렸습니다.")
            : (false, "되살리지 못했습니다.");
    }

    /// <summary>고객 찾기 — 이름·전화·차종·메모에 text 가 든 고객 (최근 등록 순, max 명까지). text 가 비면 모두.</summary>
    public async Task<List<CrmCustomer>> SearchCustomersAsync(string? scopeAgency, string text, int max)
    {
        string t = (text ?? "").Trim();
        var list = await CustomersAsync(
            (scopeAgency is null ? "" : " AND agency=@a") +
            (t.Length == 0 ? "" : " AND (cu_name LIKE @t OR cu_phone LIKE @t OR cu_car_kind LIKE @t OR cu_memo LIKE @t)"),
            cmd =>
            {
                cmd.Parameters.AddWithValue("@a", scopeAgency ?? "");
                cmd.Parameters.AddWithValue("@t", "%" + t + "%");
            });
        list.Reverse();
        return list.Take(max <= 0 ? int.MaxValue : max).ToList();
    }

    /// <summary>고객 저장 — Idx 가 0 이면 agency 고객으로 새로 넣고, 아니면 고친다 (scope 가 있으면 그 대리점 고객만).</summary>
    public async Task<bool> SaveCustomerAsync(CrmCustomer c, string agency, string? scopeAgency)
    {
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand(c.Idx == 0
            ? "INSERT INTO crm_customer (agency, order_type, cu_mng, cu_mng_name, cu_name, cu_phone, cu_email, cu_zip, cu_addr1, cu_addr2, cu_birth, cu_birth_type, " +
              "cu_car_kind, cu_navi_com, cu_navi_model, cu_navi_map, cu_cost, cu_price, cash_type, credit_type, cst_type, cu_memo, cu_date) VALUES " +
              "(@agency, @ot, @mng, @mngn, @name, @phone, @email, @zip, @a1, @a2, @birth, @bt, @car, @ncom, @nmodel, @map, @cost, @price, @cash, @credit, @cst, @memo, @date)"
            : "UPDATE crm_customer SET order_type=@ot, cu_mng=@mng, cu_mng_name=@mngn, cu_name=@name, cu_phone=@phone, cu_email=@email, cu_zip=@zip, " +
              "cu_addr1=@a1, cu_addr2=@a2, cu_birth=@birth, cu_birth_type=@bt, cu_car_kind=@car, cu_navi_com=@ncom, cu_navi_model=@nmodel, cu_navi_map=@map, " +
              "cu_cost=@cost, cu_price=@price, cash_type=@cash, credit_type=@credit, cst_type=@cst, cu_memo=@memo, cu_date=@date WHERE idx=@i" +
              (scopeAgency is null ? "" : " AND agency=@scope"), conn);
        cmd.Parameters.AddWithValue("@agency", agency ?? "");
        cmd.Parameters.AddWithValue("@scope", scopeAgency ?? "");
        cmd.Parameters.AddWithValue("@i", c.Idx);
        cmd.Parameters.AddWithValue("@ot", c.OrderType);
        cmd.Parameters.AddWithValue("@mng", c.CuMng);
        cmd.Parameters.AddWithValue("@mngn", c.CuMngName ?? "");
        cmd.Parameters.AddWithValue("@name", c.CuName ?? "");
        cmd.Parameters.AddWithValue("@phone", c.CuPhone ?? "");
        cmd.Parameters.AddWithValue("@email", c.CuEmail ?? "");
        cmd.Parameters.AddWithValue("@zip", c.CuZip ?? "");
        cmd.Parameters.AddWithValue("@a1", c.CuAddr1 ?? "");
        cmd.Parameters.AddWithValue("@a2", c.CuAddr2 ?? "");
        cmd.Parameters.AddWithValue("@birth", c.CuBirth ?? "");
        cmd.Parameters.AddWithValue("@bt", c.CuBirthType);
        cmd.Parameters.AddWithValue("@car", c.CuCarKind ?? "");
        cmd.Parameters.AddWithValue("@ncom", c.CuNaviCom ?? "");
        cmd.Parameters.AddWithValue("@nmodel", c.CuNaviModel ?? "");
        cmd.Parameters.AddWithValue("@map", c.CuNaviMap);
        cmd.Parameters.AddWithValue("@cost", c.CuCost);
        cmd.Parameters.AddWithValue("@price", c.CuPrice);
        cmd.Parameters.AddWithValue("@cash", c.CashType);
        cmd.Parameters.AddWithValue("@credit", c.CreditType);
        cmd.Parameters.AddWithValue("@cst", c.CstType);
        cmd.Parameters.AddWithValue("@memo", c.CuMemo ?? "");
        cmd.Parameters.AddWithValue("@date", c.CuDate ?? "");
        return await cmd.ExecuteNonQueryAsync() > 0;
    }

    /// <summary>고객을 지운다 — 보관함(crm_customer_deleted)에 옮겨 두고 목록에서 뺀다. scope 가 있으면 그 대리점 고객만.</summary>
    public async Task<bool> DeleteCustomerAsync(int idx, string actor, string? scopeAgency)
    {
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        string own = scopeAgency is null ? "" : " AND agency=@a";
        using var cmd = new SqlCommand(
            "INSERT INTO crm_customer_deleted (del_at, del_by, idx, " + CopyColumns + ") SELECT GETDATE(), @by, idx, " + CopyColumns +
            " FROM crm_customer WHERE idx=@i" + own + "; DELETE FROM crm_customer WHERE idx=@i" + own, conn);
        cmd.Parameters.AddWithValue("@i", idx);
        cmd.Parameters.AddWithValue("@by", actor ?? "");
        cmd.Parameters.AddWithValue("@a", scopeAgency ?? "");
        return await cmd.ExecuteNonQueryAsync() > 0;
    }

    /// <summary>관리 등급 한 줄 (crm_admin).</summary>
    public sealed record AdminRow(int Idx, string AdminId, string Agency, int Grade, DateTime RegDate);

    /// <summary>관리 등급 목록 (등급 높은 순).</summary>
    public async Task<List<AdminRow>> ListAdminsAsync()
    {
        var list = new List<AdminRow>();
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand("SELECT idx, admin_id, agency, grade, reg_date FROM crm_admin ORDER BY grade DESC, agency, admin_id", conn);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new AdminRow(I(r, 0), S(r, 1), S(r, 2), I(r, 3), r.IsDBNull(4) ? DateTime.MinValue : Convert.ToDateTime(r.GetValue(4))));
        return list;
    }

    /// <summary>관리 등급·대리점을 고친다.</summary>
    public async Task<bool> SetAdminAsync(int idx, int grade, string agency)
    {
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand("UPDATE crm_admin SET grade=@g, agency=@a WHERE idx=@i", conn);
        cmd.Parameters.AddWithValue("@g", grade);
        cmd.Parameters.AddWithValue("@a", agency ?? "");
        cmd.Parameters.AddWithValue("@i", idx);
        return await cmd.ExecuteNonQueryAsync() > 0;
    }

    static readonly (int Code, string Label)[] Maps = { (0, ""), (1, "최신"), (2, "구버전") };

    /// <summary>지도(cu_navi_map) 코드 → 글.</summary>
    public static string MapLabel(int cuNaviMap)
    {
        foreach (var (code, label) in Maps) if (code == cuNaviMap) return label;
        return cuNaviMap.ToString();
    }

    static string S(SqlDataReader r, int i) => r.IsDBNull(i) ? "" : (r.GetValue(i)?.ToString() ?? "").Trim();
    static int I(SqlDataReader r, int i) => r.IsDBNull(i) ? 0 : Convert.ToInt32(r.GetValue(i));
}
