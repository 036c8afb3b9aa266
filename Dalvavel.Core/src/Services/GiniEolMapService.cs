using System.IO;
using System.Net.Http;

namespace Dalvavel.Core.Services;

/// <summary>
/// 지니 종료(EOL) 모델 — 본사가 보관 중인 마지막 지도 목록.
/// 목록(gini-eol.txt)은 지도 미러(R2 → R2dev → 구서버 → 신서버)에 함께 올려 두고, 한 번 받으면 캐시합니다.
/// 한 줄 = memoryver ⇥ 지도버전(카드 VersionInfo.ver 의 [8]|[2]) ⇥ 지도 날짜 ⇥ 안내 ⇥ 파일(여러 개면 ';').
/// </summary>
public static class GiniEolMapService
{
    /// <summary>미러에 올린 보관 목록 파일 이름.</summary>
    public const string ListFileName = "gini-eol.txt";

    /// <summary>보관본 한 종 — Ver 는 product_2012.memoryver(카드 모델 코드), Files 는 미러의 zip 이름들(넣는 순서).</summary>
    public sealed record Entry(string Ver, string MapVer, string MapDate, string Note, string[] Files);

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static Dictionary<string, Entry>? _cache;

    /// <summary>받아 둔 목록의 종 수(못 받았으면 0).</summary>
    public static int CachedCount => _cache?.Count ?? 0;

    /// <summary>목록을 뒤에서 받아 두고, 끝나면(성공이든 실패든) done 을 부릅니다.</summary>
    public static void WarmUp(Action done)
    {
        _ = Task.Run(async () =>
        {
            try { await LoadAsync(CancellationToken.None).ConfigureAwait(false); }
            catch { }
            try { done?.Invoke(); } catch { }
        });
    }

    /// <summary>memoryver 의 보관본. 목록을 아직 못 받았으면 이번에 받아 봅니다. 없으면 null.</summary>
    public static async Task<Entry?> FindAsync(string memoryVer, CancellationToken ct = default)
    {
        if (_cache == null)
        {
            try { await LoadAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch { }
        }
        return FindCached(memoryVer);
    }

    /// <summary>받아 둔 목록에서만 찾습니다(네트워크 없음). 대소문자·앞뒤 공백은 보지 않습니다.</summary>
    public static Entry? FindCached(string? model)
    {
        var cache = _cache;
        if (cache == null || string.IsNullOrWhiteSpace(model)) return null;
        return cache.TryGetValue(model.Trim(), out var e) ? e : null;
    }

    /// <summary>카드에 지도가 들어 있는가 — 지니 버전 파일이 읽히거나 SpeedNavi_GiNi 폴더에 무엇이든 있으면.</summary>
    public static bool CardHasMapData(string driveLetter)
    {
        try
        {
            string root = Root(driveLetter);
            if (root.Length == 0 || !Directory.Exists(root)) return false;
            if (CardBackupService.ReadGiniVersion(root).model.Length > 0) return true;
            string dir = Path.Combine(root, "SpeedNavi_GiNi");
            return Directory.Exists(dir) && Directory.EnumerateFileSystemEntries(dir).Any();
        }
        catch { return false; }
    }

    /// <summary>카드의 모델·지도버전이 보관본과 같은가(= 이미 마지막 지도가 들어 있다).</summary>
    public static bool CardAlreadyHas(string driveLetter, Entry? stored)
    {
        if (stored == null || string.IsNullOrWhiteSpace(stored.MapVer)) return false;
        var (model, mapVer) = CardBackupService.ReadGiniVersion(Root(driveLetter));
        return string.Equals(model.Trim(), stored.Ver.Trim(), StringComparison.OrdinalIgnoreCase)
            && string.Equals(mapVer.Trim(), stored.MapVer.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>카드에 다른 모델의 지도가 있으면 그 모델 코드, 없거나 같은 모델이면 null.</summary>
    public static string? OtherModelOnCard(string driveLetter, string ver)
    {
        var (model, _) = CardBackupService.ReadGiniVersion(Root(driveLetter));
        if (model.Length == 0) return null;
        return string.Equals(model.Trim(), (ver ?? "").Trim(), StringComparison.OrdinalIgnoreCase) ? null : model;
    }

    /// <summary>지도 날짜를 보기 좋게 — "20190315" → "2019.03.15", "201903" → "2019.03". 없으면 빈 문자열.</summary>
    public static string MapDateText(Entry? stored)
    {
        string d = (stored?.MapDate ?? "").Trim();
        if (d.Length == 8 && d.All(char.IsDigit)) return d[..4] + "." + d.Substring(4, 2) + "." + d[6..];
        if (d.Length == 6 && d.All(char.IsDigit)) return d[..4] + "." + d[4..];
        return d;
    }

    /// <summary>설치 창에 넘길 순서표 — (드라이브 ID, 미러 파일 이름). 보관본은 미러에서 받으니 ID 는 비웁니다.</summary>
    public static (string graph, string search)[] ToPlan(Entry stored)
        => stored.Files.Select(f => ("", f)).ToArray();

    // 목록 받기 — 미러를 차례로, 처음 받힌 것을 씁니다. 한 번 받으면 다시 받지 않습니다.
    private static async Task LoadAsync(CancellationToken ct)
    {
        await Gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_cache != null) return;
            foreach (var url in DriveFileInstallService.MirrorUrlsOf(ListFileName))
            {
                string text;
                try { text = await Http.GetStringAsync(url, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch { continue; }
                var map = Parse(text);
                if (map.Count == 0) continue;
                _cache = map;
                return;
            }
        }
        finally { Gate.Release(); }
    }

    private static Dictionary<string, Entry> Parse(string text)
    {
        var map = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
            var f = line.Split('\t');
            // 파일이 없는 줄은 넣을 것이 없으니 뺍니다.
            if (f.Length < 5 || f[0].Trim().Length == 0) continue;
            var files = f[4].Split(';').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
            if (files.Length == 0) continue;
            map[f[0].Trim()] = new Entry(f[0].Trim(), f[1].Trim(), f[2].Trim(), f[3].Trim(), files);
        }
        return map;
    }

    // "E:" · "E:\" · 폴더 경로 모두 받습니다.
    private static string Root(string driveLetter)
    {
        string s = (driveLetter ?? "").Trim();
        if (s.Length == 2 && s[1] == ':') s += "\\";
        return s;
    }
}
