using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dalvavel.Core.Services;

/// <summary>
/// 제조사 업데이트 사이트의 소프트웨어 버전 페이지에서 암호화된 자료를 받아 풀고,
/// 차종 목록과 저장명 토큰별 platform 을 모은다.
/// 복호는 AES-256-CBC, 키·IV 는 OpenSSL "Salted__" 형식(MD5 로 유도)이다.
/// </summary>
public static class OemSiteCatalog
{
    /// <summary>
    /// Mcd is 0 when the entry has none, and DeepLink may be empty.
    /// </summary>
    public record Car(string Brand, string Name, string DeepLink, string SwVer, int Mcd);

    // 브랜드 표시명 · 소프트웨어 버전 안내 페이지
    static readonly (string Label, string Url)[] Sites =
    [
        ("현대", "https://update.hyundai.com/KR/KO/updateNoticeView/software-version"),
        ("기아", "https://update.kia.com/KR/KO/updateNoticeView/software-version"),
        ("제네시스", "https://update.genesis.com/KR/KO/updateNoticeView/software-version"),
    ];

    const string Key = "YOUR_CATALOG_PASSPHRASE";

    static List<Car>? _cache;
    static DateTime _cachedAt;
    static DateTime _failedAt = DateTime.MinValue;
    // 6시간 동안은 캐시를 쓰고, 캐시가 없을 때 실패한 뒤 10분은 다시 받지 않는다
    public static async Task<List<Car>> LoadAsync()
    {
        // A reload replaces the cache only when it yields at least one car. A cache older than 6
        // hours is refetched on every call.
        if (_cache != null && (DateTime.Now - _cachedAt).TotalHours < 6) return _cache;
        if (_cache == null && (DateTime.Now - _failedAt).TotalMinutes < 10)
            return new();
        var all = new List<Car>();
        var storage = new Dictionary<string, string>();
        // The 15-second timeout applies to each page request.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        var jobs = Sites.Select(async s =>
        {
            // A failed download or decrypt becomes an empty string, which both parsers treat as
            // nothing found.
            try { return Decrypt(await http.GetStringAsync(s.Url)); }
            catch { return ""; }
        }).ToList();
        // 받기는 함께 시작하고 결과는 사이트 순서대로 모은다
        for (int i = 0; i < jobs.Count; i++)
        {
            var json = await jobs[i];
            // Parse throws on missing or out-of-range fields, and then only that site's cars are
            // lost.
            try { all.AddRange(Parse(Sites[i].Label, json)); }
            catch { }
            ParseStorage(json, storage);
        }
        // 차종을 하나라도 읽었을 때만 캐시하고, 토큰을 하나도 못 읽으면 실패 시각을 남긴다
        if (all.Count > 0) { _cache = all; _cachedAt = DateTime.Now; }
        // A pass that finds no tokens leaves the previous token map in place.
        if (storage.Count > 0) _storage = storage;
        else _failedAt = DateTime.Now;
        return all;
    }

    public static async Task<Car?> FindByMcdAsync(int mcd, string brandKo)
    {
        if (mcd <= 0) return null;
        // Rows sharing a deep link count once. Two distinct links are enough to refuse, so the
        // scan stops there.
        var hits = (await LoadAsync())
            .Where(c => c.Mcd == mcd && c.Brand == brandKo && c.DeepLink.Length > 0)
            .GroupBy(c => c.DeepLink).Select(g => g.First()).Take(2).ToList();
        // 딥링크가 하나로 모일 때만 그 차를 돌려준다
        return hits.Count == 1 ? hits[0] : null;
    }

    // 이름에 표준형 표식이 있거나, 이름 속 '[토큰' 의 platform 이 USB 면 USB 기기
    public static async Task<bool> IsUsbCarAsync(params string[] names)
    {
        // Whitespace is removed so spaced-out names still match markers and tokens.
        var low = names.Select(n => Regex.Replace(n ?? "", @"\s", ""))
            .ToList();
        if (low.Any(n => n.Contains("[표준형1세대") || n.Contains("[표준형2세대") || n.Contains("[표준형1,2세대")))
            return true;
        // This is called for its side effect of filling _storage.
        await LoadAsync();
        // The reference is taken once because a concurrent load may replace the map.
        var st = _storage;
        if (st.Count == 0) return false;
        foreach (var name in low)
        {
            if (name.Length == 0) continue;
            // 가장 긴 토큰부터 맞춰 본다
            foreach (var kv in st.OrderByDescending(k => k.Key.Length))
                if (name.Contains("[" + kv.Key, StringComparison.OrdinalIgnoreCase))
                    return kv.Value == "USB";
        }
        return false;
    }

    // 저장명 토큰 → platform
    static Dictionary<string, string> _storage = new();

    // 카드 버전 파일 첫 줄의 여섯 번째 칸 = 기종 코드.
    // ASCII 로 읽되 BOM 은 StreamReader 가 자동 검출한다
    public static int ReadCardMcd(string driveRoot, string verName)
    {
        try
        {
            var f = Path.Combine(driveRoot, verName);
            if (!File.Exists(f)) return 0;
            // The true argument enables byte order mark detection.
            using var sr = new StreamReader(f, Encoding.ASCII, true);
            // A 0 result means no file, too few pipe-separated fields, or a non-numeric field.
            var fields = (sr.ReadLine() ?? "").Split('|');
            if (fields.Length >= 6 && int.TryParse(fields[5].Trim(), out var c)) return c;
        }
        catch { }
        return 0;
    }

    // 카드 버전 파일 첫 줄의 네 번째 칸이 HM·KM·GN 중 하나면 그 브랜드 코드
    public static string ReadCardBrandCode(string driveRoot, string verName)
    {
        try
        {
            var f = Path.Combine(driveRoot, verName);
            if (!File.Exists(f)) return "";
            using var sr = new StreamReader(f, Encoding.ASCII, true);
            var fields = (sr.ReadLine() ?? "").Split('|');
            if (fields.Length >= 4)
            {
                var bc = fields[3].Trim().ToUpperInvariant();
                if (bc is "HM" or "KM" or "GN") return bc;
            }
        }
        catch { }
        return "";
    }

    // 페이지의 vike_pageContext 스크립트에서 data.raw 를 꺼내 푼다. Salt="Salted__" 뒤 8바이트
    static string Decrypt(string html)
    {
        // The lazy match with Singleline spans line breaks and stops at the first closing script
        // tag.
        var m = Regex.Match(html, @"<script id=""vike_pageContext""[^>]*>(.*?)</script>",
            RegexOptions.Singleline);
        if (!m.Success) return "";
        using var doc = JsonDocument.Parse(m.Groups[1].Value);
        var raw = doc.RootElement.GetProperty("data").GetProperty("raw").GetString() ?? "";
        // 역슬래시와 공백을 지운 뒤 base64 로 읽는다
        var bytes = Convert.FromBase64String(Regex.Replace(raw, @"[\\\s]", ""));
        // Bytes 0–7 are the marker, 8–15 the salt, and the ciphertext starts at 16.
        if (Encoding.ASCII.GetString(bytes, 0, 8) != "Salted__") return "";
        var salt = bytes.AsSpan(8, 8).ToArray();
        var pass = Encoding.UTF8.GetBytes(Key);
        var derived = new List<byte>();
        byte[] prev = [];
        // One MD5 round per block: D1 = MD5(pass‖salt), Dn = MD5(Dn-1‖pass‖salt). Three rounds
        // give 48 bytes: a 32-byte key followed by a 16-byte IV.
        using (var md5 = MD5.Create())
            while (derived.Count < 48)
            {
                prev = md5.ComputeHash([.. prev, .. pass, .. salt]);
                derived.AddRange(prev);
            }
        using var aes = Aes.Create();
        aes.KeySize = 256;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        aes.Key = derived.Take(32).ToArray();
        aes.IV = derived.Skip(32).Take(16).ToArray();
        // A wrong key or corrupt data fails the padding check and throws. The caller turns that
        // into an empty result.
        var plain = aes.CreateDecryptor().TransformFinalBlock(bytes, 16, bytes.Length - 16);
        return Encoding.UTF8.GetString(plain);
    }

    // opt.pfm 과 code.platForm 을 같은 필드명으로 짝지어 (저장명 토큰 → platform) 을 모은다.
    // 이미 USB 로 잡힌 토큰은 덮어쓰지 않는다
    static void ParseStorage(string json, Dictionary<string, string> into)
    {
        if (json.Length == 0) return;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var opt = doc.RootElement;
            // opt.pfm maps a field name to a platform, and code.platForm maps the same field name
            // to a storage token.
            if (!opt.TryGetProperty("opt", out var o) || !o.TryGetProperty("pfm", out var pfm)
                || !opt.TryGetProperty("code", out var c) || !c.TryGetProperty("platForm", out var plat))
                return;
            foreach (var p in pfm.EnumerateObject())
            {
                if (p.Value.ValueKind != JsonValueKind.String) continue;
                if (!plat.TryGetProperty(p.Name, out var v) || v.ValueKind != JsonValueKind.String) continue;
                var key = Regex.Replace(v.GetString() ?? "", @"\s", "");
                var pf = p.Value.GetString() ?? "";
                if (key.Length == 0 || pf.Length == 0) continue;
                // Sites are merged into one map in order, so once a token is USB a later site
                // cannot change it.
                if (!into.TryGetValue(key, out var prev) || prev != "USB") into[key] = pf;
            }
        }
        catch { }
    }

    static List<Car> Parse(string brand, string json)
    {
        var list = new List<Car>();
        if (json.Length == 0) return list;
        using var doc = JsonDocument.Parse(json);
        foreach (var data in doc.RootElement.GetProperty("infotainment").GetProperty("data").EnumerateArray())
        {
            if (!data.TryGetProperty("carSwInfo", out var infos) || infos.ValueKind != JsonValueKind.Array)
                continue;
            foreach (var ci in infos.EnumerateArray())
            {
                var raw = ci.TryGetProperty("nauCarNm", out var nm) ? nm.GetString() ?? "" : "";
                var cut = raw.LastIndexOf('|');    // 마지막 '|' 뒤쪽만 차종명
                if (cut >= 0) raw = raw[(cut + 1)..].Trim();
                var link = ci.TryGetProperty("deeplink", out var dl) ? dl.GetString() ?? "" : "";
                // GetInt32 throws on a non-integer or an out-of-range number.
                var mcd = ci.TryGetProperty("mcd", out var mc) && mc.ValueKind == JsonValueKind.Number
                    ? mc.GetInt32() : 0;
                var sw = "";
                // The version is taken from the last verList entry.
                if (ci.TryGetProperty("verList", out var vl) && vl.ValueKind == JsonValueKind.Array
                    && vl.GetArrayLength() > 0
                    && vl[vl.GetArrayLength() - 1].TryGetProperty("swVer", out var sv)) sw = sv.GetString() ?? "";
                if (raw.Length > 0) list.Add(new Car(brand, raw, link, sw, mcd));
            }
        }
        return list;
    }
}
