/*
 * Builds the list of navigation-map download groups that a user can pick from, starting from
 * built-in defaults and then updating their archive and guide URLs from the vendor's download page
 * when that page can be read. LoadAsync fetches the page, extracts key-to-URL entries with a
 * regex, and copies the first matching entry into each group. Guess ranks groups by the longest
 * hint found in a model name, and IsModel decides whether a model name belongs to this service at
 * all. Each group's file name comes from its current Url and also serves as the key for its Google
 * Drive fallback ID, so both change together when LoadAsync replaces a Url.
 */
using System.Net.Http;
using System.Text.RegularExpressions;

namespace Dalvavel.Core.Services;

/// <summary>
/// VW 순정내비 지도 다운로드 — VW 코리아 네비 지도 업데이트 페이지에서 차종별 경로·
/// 설명서를 읽어 항목을 만든다 (폴백: 하드코딩 기본값).
/// </summary>
public static class VolkswagenNaviService
{
    /// <summary>
    /// Page whose script text LoadAsync scans for entries of the form key: { pdf: "...", down:
    /// "..." }.
    /// </summary>
    public const string PageUrl = "https://www.volkswagen.co.kr/app/locals/information/download/navigation.jsp";

    /// <summary>구글드라이브 폴백 — 등록된 파일만.</summary>
    private static readonly Dictionary<string, string> GDrive = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Meta.7z"] = "GDRIVE_FILE_ID_1",
        ["MIB3_37w.7z"] = "GDRIVE_FILE_ID_2",
        ["mapdb_MIB_KOR_P214_REAL_navi_speech.zip"] = "GDRIVE_FILE_ID_3",
        ["Meta_260721.zip"] = "GDRIVE_FILE_ID_4",
    };

    /// <summary>
    /// One selectable download. Keys are matched against page entries, and Hints are matched
    /// against model names. Url and Pdf have setters so that LoadAsync can overwrite them after the
    /// list is built.
    /// </summary>
    public sealed class Group
    {
        public string Title { get; init; } = "";
        public string[] Keys { get; init; } = Array.Empty<string>();
        public string[] Hints { get; init; } = Array.Empty<string>();
        public string Url { get; set; } = "";
        public string Pdf { get; set; } = "";
        /// <summary>
        /// Empty when the current file name has no registered fallback ID. It is computed on each
        /// read, so it follows any Url replaced by LoadAsync.
        /// </summary>
        public string GDriveId => GDrive.TryGetValue(FileName, out var id) ? id : "";
        /// <summary>
        /// Takes the text after the last '/' and unescapes it. For example,
        /// ".../zip/Meta_260721.zip" gives "Meta_260721.zip", and %20 in the name becomes a space.
        /// If there is no '/', LastIndexOf returns -1 and the whole Url is used.
        /// </summary>
        public string FileName => Url.Length > 0 ? Uri.UnescapeDataString(Url[(Url.LastIndexOf('/') + 1)..]) : "";
    }

    /// <summary>하드코딩 기본값 (페이지 파싱 실패·오프라인 시 폴백).</summary>
    public static List<Group> Defaults() => new()
    {
        new Group
        {
            Title = "제타 · 티구안 · 티록 · 파사트 · 아테온 (MIB3)", Keys = new[] {"jetta","tiguan","troc","passat","arteon"},
            Hints = new[] {"제타","JETTA","티구안","TIGUAN","티록","T-ROC","TROC","파사트","PASSAT","아테온","ARTEON"},
            Url = "https://navi.vwkr.co.kr/Meta.7z", Pdf = "https://navi.vwkr.co.kr/210908_MIB3 Navigation Map update Guide.pdf",
        },
        new Group
        {
            Title = "골프 (MIB3) · 아틀라스 MY24", Keys = new[] {"golf","atlas_my24"}, Hints = new[] {"아틀라스","ATLAS","골프","GOLF"},
            Url = "https://navi.vwkr.co.kr/MIB3_37w.7z", Pdf = "https://navi.vwkr.co.kr/210908_MIB3 Navigation Map update Guide.pdf",
        },
        new Group
        {
            Title = "골프 25년형 (MIB4)", Keys = new[] {"golf25"}, Hints = new[] {"MIB4","골프25","GOLF25","골프8.5"},
            Url = "https://navi.vwkr.co.kr/mapdb_MIB_KOR_P214_REAL_navi_speech.zip", Pdf = "https://navi.vwkr.co.kr/250912_MIB4 Navigation Map update Guide.pdf",
        },
        new Group
        {
            Title = "투아렉 (구형)", Keys = new[] {"touareg"}, Hints = new[] {"투아렉","TOUAREG"},
            Url = "https://navi.vwkr.co.kr/zip/Meta_260721.zip", Pdf = "http://navi.vwkr.co.kr/Touareg Navigation Map update Guide_20210326.pdf",
        },
        new Group
        {
            Title = "투아렉 MY24 (MIB3)", Keys = new[] {"touareg_my24"}, Hints = new[] {"투아렉MY24","TOUAREGMY24","투아렉24"},
            Url = "https://navi.vwkr.co.kr/P0443.7z", Pdf = "https://navi.vwkr.co.kr/pdf/260128_MIB3_Touareg_Navigation Map update Guide.pdf",
        },
    };

    /// <summary>
    /// VW코리아 페이지에서 차종별 경로를 읽어 기본값을 갱신한다. 실패하면 하드코딩 기본값 그대로.
    /// </summary>
    public static async Task<List<Group>> LoadAsync(CancellationToken ct = default)
    {
        // Starting from the defaults means a failed fetch still returns a complete list.
        var list = Defaults();
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0");
            var page = await http.GetStringAsync(PageUrl, ct);
            var map = new Dictionary<string, (string pdf, string down)>(StringComparer.OrdinalIgnoreCase);
            // Keys compare case-insensitively. If the page lists the same key twice, the later
            // entry overwrites the earlier one.
            foreach (Match m in Regex.Matches(page, @"(\w+)\s*:\s*\{\s*pdf\s*:\s*""([^""]*)""\s*,\s*down\s*:\s*""([^""]*)""\s*\}"))
                map[m.Groups[1].Value] = (m.Groups[2].Value, m.Groups[3].Value);
            foreach (var g in list)
            {
                // The first key, in the order of g.Keys, that the page provides wins. If no key
                // matches, hit is the default tuple and hit.down is null.
                var hit = g.Keys.Where(map.ContainsKey).Select(k => map[k]).FirstOrDefault();
                // Both URLs are replaced only when a download URL exists. The pdf value is copied
                // along with it, even when it is empty.
                if (!string.IsNullOrEmpty(hit.down)) { g.Url = hit.down; g.Pdf = hit.pdf; }
            }
        }
        catch { }
        // Also reached after any exception, including cancellation or timeout, so callers always
        // receive a list.
        return list;
    }

    /// <summary>모델명으로 후보 그룹 인덱스 추정(못하면 -1 — 사용자가 고른다).</summary>
    public static int Guess(List<Group> groups, string modelName)
    {
        // Removing spaces and upper-casing lets "Golf 25" match the hint "GOLF25".
        var n = (modelName ?? "").Replace(" ", "").ToUpperInvariant();
        if (n.Length == 0) return -1;
        var best = -1;
        var bestLen = 0;
        for (var i = 0; i < groups.Count; i++)
            foreach (var h in groups[i].Hints)
            {
                var hh = h.Replace(" ", "").ToUpperInvariant();
                // The longest matching hint wins, and strict > keeps the earlier group on ties.
                // For example, "TOUAREGMY24" contains "TOUAREG" (7) and "TOUAREGMY24" (11), so the
                // MY24 group is chosen. Likewise, "GOLF25" (6) beats "GOLF" (4).
                if (hh.Length > bestLen && n.Contains(hh)) { best = i; bestLen = hh.Length; }
            }
        return best;
    }

    /// <summary>R2 지도 미러 URL (vw 디렉터리).</summary>
    public static string R2Url(string fileName) => "https://r2.mapmirror.example/vw/" + Uri.EscapeDataString(fileName);

    /// <summary>구글드라이브 직접 다운로드 URL 폴백.</summary>
    public static string GDriveUrl(string id) => "https://drive.usercontent.google.com/download?id=" + id + "&export=download&confirm=t";

    /// <summary>모델명 게이트: 접두가 [폭스바겐순정]/[폭스바겐] 인 모델만.</summary>
    public static bool IsModel(string modelName)
    {
        // Spaces are removed first, so a prefix written with inner spaces still passes.
        var n = (modelName ?? "").Replace(" ", "");
        return n.StartsWith("[폭스바겐순정]") || n.StartsWith("[폭스바겐]");
    }
}
