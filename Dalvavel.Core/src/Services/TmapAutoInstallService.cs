using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace Dalvavel.Core.Services;

/// <summary>
/// T맵 오토(르노·재규어 랜드로버) — 제조사 지원 페이지에 올라 있는 파일(지도·펌웨어·앱)을 읽고,
/// 모델에 적힌 받는 주소(product_2012.apppath)를 찾습니다. 받아 넣기는 화면 쪽이 합니다.
/// </summary>
public sealed class TmapAutoInstallService
{
    private readonly string _connectionString =
        "Server=db.mapfiles.example;Database=mapstore;User Id=mapstore_user;Password=<db-password>;TrustServerCertificate=True;Encrypt=False;Connection Timeout=10;";

    /// <summary>
    /// 페이지의 파일 한 개. Product = 페이지에서 묶인 제품(제목줄), Kind = "지도" / "펌웨어" / "앱",
    /// Title 에는 나온 날짜가 괄호로 붙습니다.
    /// </summary>
    public sealed record MapFile(string Product, string Title, string Url, string Version, string Kind);

    private static readonly Regex LinkRe = new(@"<a\b[^>]*href\s*=\s*[""']([^""']+\.(?:zip|bin|apk))[""'][^>]*>([\s\S]*?)</a>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex HeadRe = new(@"<h[1-4]\b[^>]*>([\s\S]*?)</h[1-4]>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex DateRe = new(@"(20\d{2})[.\-/](\d{1,2})[.\-/](\d{1,2})", RegexOptions.Compiled);

    /// <summary>T맵 모빌리티 지원 페이지 주소인가(파일 주소가 아니라).</summary>
    public static bool IsPageUrl(string url)
    {
        if (!Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out var u)) return false;
        return u.Host.EndsWith("tmapmobility.com", StringComparison.OrdinalIgnoreCase)
            && !u.AbsolutePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>페이지의 파일 목록 — 새 것이 위. 페이지를 못 읽으면 빈 목록.</summary>
    public async Task<List<MapFile>> ListFilesAsync(string url)
    {
        var list = new List<(MapFile File, string Date)>();
        string html;
        try
        {
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true }) { Timeout = TimeSpan.FromSeconds(20) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0");
            html = await http.GetStringAsync(url).ConfigureAwait(false);
        }
        catch { return new List<MapFile>(); }

        var heads = HeadRe.Matches(html).Cast<Match>().ToList();
        var links = LinkRe.Matches(html).Cast<Match>().ToList();
        for (int i = 0; i < links.Count; i++)
        {
            var m = links[i];
            string href = WebUtility.HtmlDecode(m.Groups[1].Value.Trim());
            if (!Uri.TryCreate(new Uri(url), href, out var abs)) continue;
            string fileName = Uri.UnescapeDataString(abs.AbsolutePath.Split('/').Last());
            string bare = Regex.Replace(fileName, @"\.(zip|bin|apk)$", "", RegexOptions.IgnoreCase);
            string text = Text(m.Groups[2].Value);
            string title = text.Length > 0 ? text : bare;

            // 제품 = 이 링크 앞의 가장 가까운 제목줄.
            string product = heads.LastOrDefault(h => h.Index < m.Index) is { } head ? Text(head.Groups[1].Value) : "";

            // 날짜 = 링크 글자, 없으면 이 링크와 다음 링크 사이에서 처음 나오는 날짜.
            int end = i + 1 < links.Count ? links[i + 1].Index : html.Length;
            var dm = DateRe.Match(text);
            if (!dm.Success) dm = DateRe.Match(html.Substring(m.Index, end - m.Index));
            string date = dm.Success ? $"{dm.Groups[1].Value}.{int.Parse(dm.Groups[2].Value):00}.{int.Parse(dm.Groups[3].Value):00}" : "";
            if (date.Length > 0 && !title.Contains(date)) title += " (" + date + ")";

            string version = VersionFromName(bare);
            if (version.Length == 0) version = date;
            if (list.Any(x => string.Equals(x.File.Url, abs.AbsoluteUri, StringComparison.OrdinalIgnoreCase))) continue;
            list.Add((new MapFile(product, title, abs.AbsoluteUri, version, KindOf(fileName + " " + text)), date));
        }
        // 새 것이 위 — 날짜가 없는 것은 아래로, 같은 날짜는 페이지 순서대로.
        return list.Select((x, n) => (x.File, x.Date, n))
            .OrderByDescending(x => x.Date).ThenBy(x => x.n).Select(x => x.File).ToList();
    }

    /// <summary>
    /// 이 모델 것만 — 모델 이름의 차종 낱말(괄호 태그·순정·T-MAP 같은 말은 뺍니다)이 제목이나 제품에 든 파일.
    /// 하나도 안 맞으면 가릴 수 없으니 모두 돌려줍니다.
    /// </summary>
    public static List<MapFile> OnlyFor(List<MapFile> files, string modelName)
    {
        string name = Regex.Replace(modelName ?? "", @"[\[\(][^\]\)]*[\]\)]", " ");
        var words = Regex.Split(name, @"[\s/·,_]+")
            .Select(Squash)
            .Where(w => w.Length >= 2 && !Generic.Contains(w))
            .ToList();
        if (words.Count == 0) return files;
        var hit = files.Where(f => words.Any(w => Squash(f.Title + " " + f.Product).Contains(w))).ToList();
        return hit.Count > 0 ? hit : files;
    }

    /// <summary>파일 이름의 버전 — 날짜(20230512 · 2023.05.12 · 202305)를 먼저, 없으면 "V12" 꼴. 없으면 빈 문자열.</summary>
    public static string VersionFromName(string fileName)
    {
        string s = fileName ?? "";
        var d = DateRe.Match(s);
        if (d.Success) return $"{d.Groups[1].Value}.{int.Parse(d.Groups[2].Value):00}.{int.Parse(d.Groups[3].Value):00}";
        var d8 = Regex.Match(s, @"(?<!\d)(20\d{2})(0[1-9]|1[0-2])([0-2]\d|3[01])(?!\d)");
        if (d8.Success) return $"{d8.Groups[1].Value}.{d8.Groups[2].Value}.{d8.Groups[3].Value}";
        var d6 = Regex.Match(s, @"(?<!\d)(20\d{2})(0[1-9]|1[0-2])(?!\d)");
        if (d6.Success) return $"{d6.Groups[1].Value}.{d6.Groups[2].Value}";
        var v = Regex.Match(s, @"(?<![A-Za-z0-9])[Vv](\d+(?:\.\d+)*)");
        return v.Success ? "V" + v.Groups[1].Value : "";
    }

    /// <summary>이 모델에 적힌 T맵 받는 주소(페이지 또는 파일). 없거나 못 읽으면 null.</summary>
    public async Task<string?> FindMapUrlAsync(string modelName)
    {
        if (string.IsNullOrWhiteSpace(modelName)) return null;
        try
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            using var cmd = new SqlCommand(
                "SELECT TOP 1 apppath FROM product_2012 WHERE model = @m " +
                "AND (apppath LIKE @p1 OR apppath LIKE @p2) ORDER BY idx", conn);
            cmd.Parameters.AddWithValue("@m", modelName.Trim());
            cmd.Parameters.AddWithValue("@p1", "http%tmapmobility%");
            cmd.Parameters.AddWithValue("@p2", "http%tmapnavicdn%");
            var v = await cmd.ExecuteScalarAsync();
            string url = v == null || v is DBNull ? "" : Convert.ToString(v)!.Trim();
            return url.Length > 0 ? url : null;
        }
        catch { return null; }
    }

    // 차종을 가리지 못하는 낱말.
    private static readonly HashSet<string> Generic = new(StringComparer.Ordinal)
    {
        "순정", "tmap", "티맵", "르노", "르노삼성", "삼성", "재규어", "랜드로버", "내비", "네비", "지도", "업데이트", "오토", "auto",
    };

    private static string Squash(string s) => Regex.Replace((s ?? "").ToLowerInvariant(), @"[\s\-_]+", "").Replace("t맵", "tmap");

    private static string KindOf(string s)
    {
        string l = s.ToLowerInvariant();
        if (l.Contains("firmware") || l.Contains("펌웨어") || Regex.IsMatch(l, @"(?<![a-z])fw(?![a-z])")) return "펌웨어";
        if (l.Contains(".apk") || l.Contains("앱") || Regex.IsMatch(l, @"(?<![a-z])app(?![a-z])")) return "앱";
        return "지도";
    }

    private static string Text(string html)
        => Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]+>", " ")), @"\s+", " ").Trim();
}
