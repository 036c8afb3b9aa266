using Microsoft.Data.SqlClient;
namespace Dalvavel.Core.Services;

/// <summary>결제 현황 — branchplus2 의 결제 방식(cms)·월 이용료(cms_info) + 관리자 메모(branch_payment_memo).</summary>
public static class AdminPaymentService
{
    const string ConnectionString = "Server=db.example;Database=dalvavel24_tory;User Id=dalvavel24_tory;Password=<password>;TrustServerCertificate=True;Encrypt=False;Connection Timeout=10;";

    /// <summary>결제 방식 고르기.</summary>
    public static readonly List<string> CmsOptions = new() { "cms정상", "현금", "미확정" };

    public sealed class PaymentRow
    {
        public string Id { get; init; } = "";
        public string BranchName { get; init; } = "";
        public bool IsStopped { get; init; }
        public string Cms { get; init; } = "";
        public string Fee { get; init; } = "";
        public string Memo { get; init; } = "";
        public bool HasMemo => Memo.Trim().Length > 0;
    }

    /// <summary>결제 현황 (지점명순). scopeAd 가 있으면 그 대리점 지점만, keyword 는 아이디·지점명.</summary>
    public static async Task<List<PaymentRow>> ListAsync(string scopeAd, string keyword)
    {
        var list = new List<PaymentRow>();
        string ad = (scopeAd ?? "").Trim(), kw = (keyword ?? "").Trim();
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand(
            "SELECT b.id, b.branch_name, b.onoff, b.cms, b.cms_info, m.memo FROM branchplus2 b " +
            "LEFT JOIN branch_payment_memo m ON m.branch_id = b.id WHERE 1=1" +
            (ad.Length > 0 ? " AND ISNULL(b.branch_ad,'') = @ad" : "") +
            (kw.Length > 0 ? " AND (b.id LIKE @kw OR b.branch_name LIKE @kw)" : "") +
            " ORDER BY b.branch_name", conn);
        cmd.Parameters.AddWithValue("@ad", ad);
        cmd.Parameters.AddWithValue("@kw", "%" + kw + "%");
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new PaymentRow
            {
                Id = S(r, 0), BranchName = S(r, 1), IsStopped = S(r, 2).Equals("off", StringComparison.OrdinalIgnoreCase),
                Cms = S(r, 3), Fee = S(r, 4), Memo = S(r, 5),
            });
        return list;
    }

    /// <summary>결제 정보 저장 — 결제 방식·월 이용료는 지점 행에, 메모는 메모 표에.</summary>
    public static async Task<bool> SaveAsync(string id, string cms, string fee, string memo, string by)
    {
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using (var up = new SqlCommand("UPDATE branchplus2 SET cms=@cms, cms_info=@fee WHERE id=@id", conn))
        {
            up.Parameters.AddWithValue("@id", id ?? "");
            up.Parameters.AddWithValue("@cms", (cms ?? "").Trim());
            up.Parameters.AddWithValue("@fee", (fee ?? "").Replace(",", "").Trim());
            if (await up.ExecuteNonQueryAsync() == 0) return false;
        }
        using var cmd = new SqlCommand(
            "UPDATE branch_payment_memo SET memo=@memo, updated_at=GETDATE(), updated_by=@by WHERE branch_id=@id; " +
            "IF NOT EXISTS (SELECT 1 FROM branch_payment_memo WHERE branch_id=@id) " +
            "INSERT INTO branch_payment_memo (branch_id, memo, updated_at, updated_by) VALUES (@id, @memo, GETDATE(), @by)", conn);
        cmd.Parameters.AddWithValue("@id", id ?? "");
        cmd.Parameters.AddWithValue("@memo", (memo ?? "").Trim());
        cmd.Parameters.AddWithValue("@by", by ?? "");
        await cmd.ExecuteNonQueryAsync();
        return true;
    }

    static string S(SqlDataReader r, int i) => r.IsDBNull(i) ? "" : (r.GetValue(i)?.ToString() ?? "").Trim();
}
