using System.Reflection;
using Microsoft.Data.SqlClient;

namespace Dalvavel.Core.Services;

/// <summary>통합 로그 — branch_event 한 줄씩 쓰고, 관리 화면이 지사별로 읽는다.</summary>
public class BranchEventService
{
    const string ConnectionString = "Server=db.example;Database=dalvavel24_tory;User Id=app_user;Password=<password>;TrustServerCertificate=True;Encrypt=False;Connection Timeout=10;";

    /// <summary>로그인 전 기록의 지사 자리.</summary>
    const string BeforeLogin = "(로그인전)";

    /// <summary>로그인한 지사 아이디(로그인 전에는 null).</summary>
    public static string? BranchId { get; set; }

    /// <summary>실행 중인 프로그램 판(예: 1.2.3.4).</summary>
    public static string? AppVersion { get; } =
        (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version?.ToString();

    private static readonly Lazy<string> _pcGuid = new(LoadPcGuid);

    /// <summary>이 PC 의 고유 번호. %ProgramData%\Dalvavel\pc-guid.txt 에 한 번 만들어 두고 계속 쓴다.</summary>
    public static string PcGuid => _pcGuid.Value;

    private static string LoadPcGuid()
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dalvavel");
            var file = Path.Combine(dir, "pc-guid.txt");
            if (File.Exists(file))
            {
                var s = File.ReadAllText(file).Trim();
                if (Guid.TryParse(s, out _)) return s;
            }
            var g = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(dir);
            File.WriteAllText(file, g);
            return g;
        }
        // 파일을 못 쓰면 이번 실행에서만 쓰는 번호 — 로그는 그래도 남는다.
        catch (Exception) { return Guid.NewGuid().ToString("N"); }
    }

    /// <summary>
    /// 한 줄 남긴다. kind: 갈래(login, install, card_detect …), target: 대상, detail: 내용.
    /// 기록 실패는 삼킨다 — 로그 때문에 작업이 멈추지 않게. pcGuid 를 비우면 이 PC 의 번호.
    /// </summary>
    public async Task LogAsync(string kind, string? branchId, string? target, string? detail = null, bool ok = true, string? pcGuid = null)
    {
        try
        {
            using var conn = new SqlConnection(ConnectionString);
            await conn.OpenAsync();
            using var cmd = new SqlCommand(
                "INSERT INTO branch_event (at, branch_id, kind, target, detail, ok, app_ver, pc_guid) " +
                "VALUES (SYSDATETIME(), @b, @k, @t, @d, @ok, @v, @g)", conn);
            string b = string.IsNullOrWhiteSpace(branchId) ? BeforeLogin : branchId!.Trim();
            cmd.Parameters.AddWithValue("@b", Cut(b, 50));
            cmd.Parameters.AddWithValue("@k", Cut(kind ?? "", 40));
            cmd.Parameters.AddWithValue("@t", target == null ? DBNull.Value : Cut(target, 300));
            cmd.Parameters.AddWithValue("@d", detail ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@ok", ok);
            cmd.Parameters.AddWithValue("@v", AppVersion ?? "");
            cmd.Parameters.AddWithValue("@g", string.IsNullOrWhiteSpace(pcGuid) ? PcGuid : Cut(pcGuid!.Trim(), 64));
            await cmd.ExecuteNonQueryAsync();
        }
        catch (Exception) { }
    }

    /// <summary>
    /// 한 지사의 최근 days 일 기록(최신순, 최대 max 줄). kind 가 null 이면 모든 갈래.
    /// 그 지사가 쓴 PC 에서 로그인 전에 남은 줄도 함께 읽어 Inferred 로 표시한다.
    /// </summary>
    public async Task<List<EventRow>> RecentAsync(string? kind, string branchId, int days, int max)
    {
        var list = new List<EventRow>();
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        string kindAnd = string.IsNullOrEmpty(kind) ? "" : " AND kind = @k";
        using var cmd = new SqlCommand(
            "SELECT TOP (@max) at, kind, ISNULL(target,''), ISNULL(detail,''), ok, ISNULL(app_ver,''), ISNULL(pc_guid,''), " +
            "       CASE WHEN branch_id = @b THEN 0 ELSE 1 END " +
            "FROM branch_event " +
            "WHERE at >= DATEADD(day, -@d, SYSDATETIME())" + kindAnd +
            "  AND (branch_id = @b OR (branch_id = @before AND pc_guid IN " +
            "       (SELECT pc_guid FROM branch_event WHERE branch_id = @b AND pc_guid IS NOT NULL AND pc_guid <> ''))) " +
            "ORDER BY at DESC, id DESC", conn);
        cmd.Parameters.AddWithValue("@max", max);
        cmd.Parameters.AddWithValue("@b", branchId ?? "");
        cmd.Parameters.AddWithValue("@d", days);
        cmd.Parameters.AddWithValue("@before", BeforeLogin);
        if (kindAnd.Length > 0) cmd.Parameters.AddWithValue("@k", kind);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new EventRow
            {
                At = Convert.ToDateTime(r.GetValue(0)),
                Kind = r.GetString(1),
                Target = r.GetString(2),
                Detail = r.GetString(3),
                Ok = Convert.ToBoolean(r.GetValue(4)),
                AppVer = r.GetString(5),
                PcGuid = r.GetString(6),
                Inferred = Convert.ToInt32(r.GetValue(7)) == 1,
            });
        return list;
    }

    private static string Cut(string s, int n) => s.Length > n ? s.Substring(0, n) : s;

    public class EventRow
    {
        public DateTime At { get; set; }
        public string Kind { get; set; } = "";
        public string Target { get; set; } = "";
        public string Detail { get; set; } = "";
        public bool Ok { get; set; }
        public string AppVer { get; set; } = "";
        public string PcGuid { get; set; } = "";
        /// <summary>로그인 전에 남은 줄을 PC 로 이 지사 것으로 본 줄.</summary>
        public bool Inferred { get; set; }
    }
}
