using Microsoft.Data.SqlClient;

namespace Dalvavel.Core.Services;

/// <summary>
/// T맵 자동 설치 관제탑. 매장이 T맵 사이트에서 파일을 직접 받아 씁니다 — 우리 서버를 안 거웁니다.
/// 어디서 헤매는지만 봅니다.
///
/// 세 가지를 비교합니다.
///  ① 우리에게 적혀 있는 주소   — 매장이 프로그램으로 받으려 들 곳
///  ② T맵 사이트의 공개 페이지  — 지금 진짜 파일이 올라 있는 곳
///  ③ 적혀 있는 것이 그 페이지와 맞는지
///</summary>
public sealed class TmapAutoService
{
    /// R2 공개 주소.
    public const string R2Base = "https://r2.mapfiles.example/tmap/";

    private readonly string _connectionString =
        "Server=db.mapfiles.example;Database=mapstore;User Id=mapstore_user;Password=<db-password>;TrustServerCertificate=True;Encrypt=False;Connection Timeout=10;";

    /// <summary>R2 가져오기 서버 — 목록·가져오기·기록을 맡습니다.</summary>
    private const string FetchApi = "http://dl.mapfiles.example/upload/r2-fetch.ashx";

    private const string FetchToken = "<fetch-token>";

    /// <summary>
    /// 주소의 파일 이름에서 제품 묶음 이름을 만듭니다. .zip 과 버전·연식 꼬리를 떼고 소문자로 돌려줍니다.
    /// </summary>
    public static string FamilyOf(string url)
    {
        // Split always returns at least one element, so the fallback is never used; a URL ending
        // in "/" yields an empty name.
        string name = url.Split('/').LastOrDefault() ?? url;   // 파일 이름만
        if (name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) name = name[..^4];

        // Example: "Foo_Bar_V12_2023.zip" loses ".zip", then "2023" and "V12" from the tail, and
        // becomes "foo_bar". The first piece always stays, so "2023.zip" gives "2023".
        var parts = name.Split('_').ToList();

        // 꼬리에서부터 숫자로 시작하거나 "V/v + 숫자" 로 시작하는 조각(버전·연식)을 지웁니다. 첫 조각은 남깁니다.
        while (parts.Count > 1)
        {
            string tail = parts[^1];
            bool looksLikeApp = tail.Length > 0
                && (char.IsDigit(tail[0]) || (tail.Length > 1 && (tail[0] == 'V' || tail[0] == 'v') && char.IsDigit(tail[1])));
            if (!looksLikeApp) break;
            parts.RemoveAt(parts.Count - 1);
        }
        return string.Join("_", parts).ToLowerInvariant();
    }

    /// <returns>보기 줄들 + (페이지 목록에 있지만 우리에게 안 적혀 있는 것)</returns>
    public async Task<List<Row>> CheckAsync(Action<string>? log = null)
    {
        // ① 우리에게 적혀 있는 것
        var ours = new List<(int Idx, string Model, string Url)>();
        using (var conn = new SqlConnection(_connectionString))
        {
            await conn.OpenAsync();
            using var cmd = new SqlCommand(
                "SELECT idx, model, apppath FROM product_2012 WHERE apppath LIKE 'http%tmapmobility%' OR apppath LIKE 'http%tmapnavicdn%' ORDER BY idx", conn);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                ours.Add((r.GetInt32(0), r.IsDBNull(1) ? "" : r.GetString(1), r.GetString(2).Trim()));
            // apppath 앞뒤 공백은 떼어 냅니다.
        }
        log?.Invoke($"우리가 적어 둔 모델 {ours.Count}개");

        // ② 공개 페이지 전부 — 정해진 목록에 더해, 우리에게 적혀 있지만 목록에 없는 페이지도 봅니다.
        var pages = new List<(string Title, string Url)>(Pages);
        // Every page URL of ours is added here if it is missing, so the First lookup in the
        // matching loop always finds a title. Matching ignores case, as the files dictionary does.
        foreach (var o in ours) if (TmapAutoInstallService.IsPageUrl(o.Url)
            && !pages.Any(p => string.Equals(p.Url, o.Url, StringComparison.OrdinalIgnoreCase)))
            pages.Add(("(목록에 없는 페이지)", o.Url));
        var install = new TmapAutoInstallService();
        var files = new Dictionary<string, List<TmapAutoInstallService.MapFile>>(StringComparer.OrdinalIgnoreCase);
        // Each page is fetched once, however many models point to it. An empty list is logged as
        // unreadable.
        foreach (var (title, url) in pages)
        {
            var list = await install.ListFilesAsync(url);
            files[url] = list;
            log?.Invoke(list.Count > 0 ? $"{title}: 파일 {list.Count}개" : $"{title}: 파일을 못 읽었습니다");
        }

        // ③ 대조 — 우리 주소마다 그 페이지의 파일을 보고 붙어 있는지 적습니다. 페이지가 아닌 주소는 옛 zip 주소입니다.
        var rows = new List<Row>();
        foreach (var (idx, model, ourUrl) in ours)
        {
            // Any recorded URL that is not a page URL is reported as an old zip address and
            // labelled by its file family rather than a page title.
            if (!TmapAutoInstallService.IsPageUrl(ourUrl))
            {
                rows.Add(new Row("옛 zip 주소", FamilyOf(ourUrl), "", ourUrl, idx, model, ""));
                continue;
            }
            string pageTitle = pages.First(p => string.Equals(p.Url, ourUrl, StringComparison.OrdinalIgnoreCase)).Title;
            string detail = DescribeInstall(ourUrl, files);
            // An empty description means no files were read for that page, so the row is marked as
            // unreadable.
            rows.Add(detail.Length > 0
                ? new Row("붙어 있음", pageTitle, detail, ourUrl, idx, model, ourUrl)
                : new Row("사이트를 못 읽음", pageTitle, "", ourUrl, idx, model, ourUrl));
        }

        // 우리에게는 안 적혀 있는 페이지(= 매장이 못 받는 곳)
        foreach (var (title, url) in Pages)
            if (!ours.Any(o => string.Equals(o.Url, url, StringComparison.OrdinalIgnoreCase)))
                rows.Add(new Row("아직 안 붙임", title, DescribeInstall(url, files), "", 0, "", url));

        // Rows in any state other than attached sort first, then by family or page title, then by
        // idx. Unattached pages have idx 0.
        return rows.OrderBy(r => r.State == "붙어 있음" ? 1 : 0).ThenBy(r => r.Family).ThenBy(r => r.Idx).ToList();
    }

    // ── 보기 줄 ──────────────────────────────
    // State:   "붙어 있음" / "사이트를 못 읽음" / "옛 zip 주소" / "아직 안 붙임"
    // SiteUrl: 이 페이지의 파일 요약(파일 수·최신 버전, 있는 경우)
    public sealed record Row(string State, string Family, string SiteUrl, string OurUrl, int Idx, string Model, string Page)
    {
        /// <summary>고쳐 봐야 할 행 — 사이트를 못 읽었거나 옛 zip 주소인 것.</summary>
        public bool NeedsFix => State is "사이트를 못 읽음" or "옛 zip 주소";
    }

    /// <summary>페이지의 파일 수와 가장 높은 버전을 한 줄로 적습니다. 파일이 없으면 빈 문자열.</summary>
    static string DescribeInstall(string pageUrl, Dictionary<string, List<TmapAutoInstallService.MapFile>> files)
    {
        var list = files.TryGetValue(pageUrl, out var l) ? l : new List<TmapAutoInstallService.MapFile>();
        if (list.Count == 0) return "";
        // Versions compare as strings, not numbers. Blank versions are skipped, so a page whose
        // files all lack a version shows only the count.
        string latest = list.Select(f => f.Version).Where(s => s.Length > 0).OrderByDescending(s => s).FirstOrDefault() ?? "";
        return $"파일 {list.Count}개" + (latest.Length > 0 ? $" · 최신 {latest} 자" : "");
    }

    // ── 사용 기록 ────────
    // 데몬이 남기는 branch_event(kind='tmap_auto')를 그대로 보여 줍니다.
    // 사용 기록 한 줄 — 시간·매장·모델·내용·결과.
    public sealed record UsageRow(DateTime At, string Branch, string Model, string Detail, bool Ok);

    // 요약 숫자 — 시도·완료·다른 매장.
    public sealed record UsageSummary(int Tries, int Done, int Shops);

    /// <summary>최근 days일, 최대 top줄.
    /// 요약(시도·완료·다른 매장)은 테스트 계정을 뺍니다.
    /// 매장 이름은 LEFT JOIN — 없으면 코드만 적습니다.</summary>
    public async Task<(List<UsageRow> Rows, UsageSummary Sum)> ListUsageAsync(int days, int top = 300)
    {
        var rows = new List<UsageRow>();
        var sum = new UsageSummary(0, 0, 0);
        using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync();
        // This list does not exclude test accounts; only the summary query below does, so the
        // totals can differ from the rows shown.
        using (var cmd = new SqlCommand(
            $"SELECT TOP {top} e.at, e.branch_id, ISNULL(b.branch_name,'') AS bname, " +
            $"       ISNULL(e.target,'') AS target, ISNULL(e.detail,'') AS detail, e.ok " +
            $"FROM branch_event e LEFT JOIN branchplus2 b ON b.id = e.branch_id " +
            $"WHERE e.kind = @k AND e.at >= DATEADD(day, -@d, SYSDATETIME()) " +
            $"ORDER BY e.id DESC", conn))
        {
            cmd.Parameters.AddWithValue("@k", "tmap_auto");
            cmd.Parameters.AddWithValue("@d", days);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // 매장은 "이름 (코드)" — 테스트 같은 이름이 되돌아와도 코드로 구분되게.
                string branch = r.GetString(2).Length > 0 ? r.GetString(2) + " (" + r.GetString(1) + ")" : r.GetString(1);
                rows.Add(new UsageRow(r.GetDateTime(0), branch, r.GetString(3), r.GetString(4), r.GetBoolean(5)));
            }
        }
        using (var cmd = new SqlCommand(
            "SELECT COUNT(*), ISNULL(SUM(CASE WHEN ok=1 THEN 1 ELSE 0 END),0), COUNT(DISTINCT branch_id) " +
            "FROM branch_event WHERE kind = @k AND at >= DATEADD(day, -@d, SYSDATETIME())" + TestAccounts.NotIn("branch_id"), conn))
        {
            cmd.Parameters.AddWithValue("@k", "tmap_auto");
            cmd.Parameters.AddWithValue("@d", days);
            using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
                sum = new UsageSummary(r.GetInt32(0), r.GetInt32(1), r.GetInt32(2));
        }
        return (rows, sum);
    }

    /// <summary>모델 하나의 받는 주소(apppath)를 고쳐 적습니다. idx 가 없거나 주소가 비면 아무것도 안 합니다.</summary>
    public async Task ApplyAsync(int idx, string url)
    {
        // Invalid input returns silently, and the caller gets no signal that nothing was written.
        if (idx <= 0 || string.IsNullOrWhiteSpace(url)) return;
        using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand("UPDATE product_2012 SET apppath = @u WHERE idx = @i", conn);
        // The URL is trimmed on write, just as CheckAsync trims apppath on read.
        cmd.Parameters.AddWithValue("@u", url.Trim());
        cmd.Parameters.AddWithValue("@i", idx);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>리디렉션을 따르고 60초에 끊는 HttpClient.</summary>
    static HttpClient MakeHttp() => new(new HttpClientHandler { AllowAutoRedirect = true }) { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>지금 R2에 올라 있는 파일 — 이름과 바이트 수(바이트 수가 맞아야 붙일 수 있습니다). 실패하면 빈 것.</summary>
    public static async Task<Dictionary<string, long>> R2ListAsync()
    {
        var map = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var http = MakeHttp();
            string txt = await http.GetStringAsync(FetchApi + "?do=list&token=" + FetchToken);
            // Only lines of exactly "name<TAB>bytes" with a numeric size are kept. A repeated name
            // keeps the last size. On failure the map is empty, which looks the same as an empty
            // bucket.
            foreach (var line in txt.Replace("\r\n", "\n").Split('\n'))
            {
                var t = line.Split('\t');
                if (t.Length == 2 && long.TryParse(t[1].Trim(), out var n)) map[t[0].Trim()] = n;
            }
        }
        catch { }
        return map;
    }

    /// <summary>파일 주소를 가져오기 서버에 넘겨 R2로 옮기게 합니다. 결과 한 줄을 돌려줍니다.</summary>
    public static async Task<string> R2FetchAsync(string fileUrl)
    {
        using var http = MakeHttp();
        // Escaping keeps the file URL's own "?" and "&" from merging into the fetch server's
        // query.
        string u = Uri.EscapeDataString(fileUrl);
        // Unlike the list and log calls, this does not catch, so network or HTTP errors reach the
        // caller.
        return (await http.GetStringAsync(FetchApi + "?do=fetch&token=" + FetchToken + "&url=" + u)).Trim();
    }

    /// <summary>R2 이사 기록을 읽어 옵니다. 실패하면 그 까닭을 적은 한 줄.</summary>
    public static async Task<string> R2LogAsync()
    {
        try { using var http = MakeHttp(); return await http.GetStringAsync(FetchApi + "?do=log&token=" + FetchToken); }
        catch (Exception ex) { return "기록을 못 읽었습니다: " + ex.Message; }
    }

    /// <summary>페이지의 파일 목록. 실패하면 빈 목록.</summary>
    public static async Task<List<TmapAutoInstallService.MapFile>> FilesOfAsync(string pageUrl)
    {
        // Any exception from the page read becomes an empty list here.
        try { return await new TmapAutoInstallService().ListFilesAsync(pageUrl); }
        catch { return new(); }
    }

    public static readonly (string Title, string Url)[] Pages =
    {
        ("르노 S-Link",                       "https://www.tmapmobility.com/support/auto/renault/s-link/update"),
        ("르노 openR link 9.3\"",             "https://www.tmapmobility.com/support/auto/renault/easyconnect/update"),
        ("르노 Easy Life 9.3\"",             "https://www.tmapmobility.com/support/auto/renault/easylife/update"),
        ("르노 Smart Navigation",             "https://www.tmapmobility.com/support/auto/renault/smartnavi/update"),
        ("르노 SMart CONNECT Ⅱ",              "https://www.tmapmobility.com/support/auto/renault/smartconnect2/update"),
        ("재규어 랜드로버",                   "https://www.tmapmobility.com/support/auto/jaguar/landrover/update"),
    };
}
