using System.IO;
using System.IO.Compression;
using System.Net.Http;
using Microsoft.Data.SqlClient;

namespace Dalvavel.Core.Services;

/// <summary>
/// 아이나비 안전운행(단속구간) 자료 — 본사가 올린 최신 자료(zip)를 받아, 메모리 팩에 이미 있는
/// 같은 이름의 구간 파일을 갈아끼웁니다. 없는 파일은 새로 만들지 않습니다.
/// 최신 자료는 current.txt(key=value 줄: title, posted, file, data)로 알립니다.
/// </summary>
public sealed class SafeRoadService
{
    /// <summary>최신 자료 안내와 zip 이 놓인 곳.</summary>
    public const string BaseUrl = "http://dalvavel.example/DALVAVEL/newver/saferoad/";

    private const string ConnectionString =
        "Server=db.example;Database=dalvavel24_tory;User Id=<db-user>;Password=<db-password>;" +
        "TrustServerCertificate=True;Encrypt=False;Connection Timeout=10;";

    /// <summary>카드에서 갈아끼울 파일 이름 → 종류. 자료 zip 도 같은 이름으로 담겨 옵니다.</summary>
    private static readonly (string Name, string Kind)[] Known =
    {
        ("SafeCam.dat", "단속카메라"),
        ("SectionCam.dat", "구간단속"),
        ("SafeZone.dat", "어린이보호구역"),
    };

    /// <summary>FAT 카드는 파일 시각을 2초 단위로만 적습니다.</summary>
    private static readonly TimeSpan TimeSlack = TimeSpan.FromSeconds(2);

    /// <summary>본사가 올린 자료 한 판. DataAt 이 없으면 아직 준비되지 않은 것입니다.</summary>
    public sealed record Release(string Title, DateTime? PostedOn, string FileName, DateTime? DataAt);

    /// <summary>카드에서 찾은 갈아끼울 파일.</summary>
    public sealed record Target(string Kind, string Path, DateTime Modified);

    /// <summary>넣은 결과 — 바꾼 수, 못 바꾼 수, 기록 줄.</summary>
    public sealed record ApplyResult(int Done, int Failed, List<string> Notes);

    /// <summary>지금 올라 있는 자료. 못 읽으면 null.</summary>
    public async Task<Release?> GetCurrentAsync()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            string text = await http.GetStringAsync(BaseUrl + "current.txt").ConfigureAwait(false);
            var kv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
            {
                int eq = raw.IndexOf('=');
                if (eq <= 0 || raw.TrimStart().StartsWith("#", StringComparison.Ordinal)) continue;
                kv[raw[..eq].Trim()] = raw[(eq + 1)..].Trim();
            }
            string file = kv.TryGetValue("file", out var f) ? f : "";
            if (file.Length == 0) return null;
            return new Release(kv.TryGetValue("title", out var t) ? t : file, Date(kv, "posted"), file, Date(kv, "data"));
        }
        catch { return null; }
    }

    /// <summary>이 매장이 마지막으로 넣은 자료의 파일 이름(branch_event kind='saferoad' 의 "넣음" 줄). 없으면 빈 문자열.</summary>
    public async Task<string> GetLastAppliedAsync(string id)
    {
        try
        {
            using var conn = new SqlConnection(ConnectionString);
            await conn.OpenAsync();
            using var cmd = new SqlCommand(
                "SELECT TOP 1 ISNULL(target,'') FROM branch_event " +
                "WHERE branch_id = @id AND kind = @k AND ok = 1 AND detail LIKE @d ORDER BY id DESC", conn);
            cmd.Parameters.AddWithValue("@id", id ?? "");
            cmd.Parameters.AddWithValue("@k", "saferoad");
            cmd.Parameters.AddWithValue("@d", "넣음%");
            return Convert.ToString(await cmd.ExecuteScalarAsync()) ?? "";
        }
        catch { return ""; }
    }

    /// <summary>카드에서 갈아끼울 자리 — 알려진 이름의 파일만(폴더 깊이 4까지). 시스템 폴더는 건너뜁니다.</summary>
    public List<Target> FindTargets(string root)
    {
        var found = new List<Target>();
        var queue = new Queue<(string Dir, int Depth)>();
        queue.Enqueue((root, 0));
        while (queue.Count > 0)
        {
            var (dir, depth) = queue.Dequeue();
            try
            {
                foreach (var file in Directory.EnumerateFiles(dir))
                {
                    string name = Path.GetFileName(file);
                    foreach (var k in Known)
                        if (string.Equals(name, k.Name, StringComparison.OrdinalIgnoreCase))
                            found.Add(new Target(k.Kind, file, File.GetLastWriteTime(file)));
                }
                if (depth >= 4) continue;
                foreach (var sub in Directory.EnumerateDirectories(dir))
                {
                    string n = Path.GetFileName(sub);
                    if (n.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase)
                        || n.Equals("$RECYCLE.BIN", StringComparison.OrdinalIgnoreCase)) continue;
                    queue.Enqueue((sub, depth + 1));
                }
            }
            catch { }
        }
        return found;
    }

    /// <summary>카드 파일이 이 판의 자료 시각보다 오래됐는가.</summary>
    public bool IsStale(Target t, Release rel)
        => rel.DataAt != null && t.Modified + TimeSlack < rel.DataAt.Value;

    /// <summary>자료 zip 을 이 PC 에 받아 둡니다(받아 둔 것이 멀쩡하면 다시 받지 않음). 못 받으면 null.</summary>
    public async Task<string?> EnsureZipAsync(Release rel, IProgress<string>? step)
    {
        try
        {
            string dir = Path.Combine(Path.GetTempPath(), "dalvavel_saferoad");
            Directory.CreateDirectory(dir);
            string dest = Path.Combine(dir, string.Concat(rel.FileName.Split(Path.GetInvalidFileNameChars())));
            if (IsZip(dest)) return dest;

            step?.Report("최신 자료를 받는 중…");
            string part = dest + ".받는중";
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) })
            using (var resp = await http.GetAsync(BaseUrl + Uri.EscapeDataString(rel.FileName), HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                if (!resp.IsSuccessStatusCode) return null;
                using var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
                using var dst = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None);
                await src.CopyToAsync(dst).ConfigureAwait(false);
            }
            step?.Report("받은 자료를 확인하는 중…");
            if (!IsZip(part)) { File.Delete(part); return null; }
            if (File.Exists(dest)) File.Delete(dest);
            File.Move(part, dest);
            return dest;
        }
        catch { return null; }
    }

    /// <summary>
    /// 낡은 자리마다 zip 안의 같은 이름 파일로 바꿉니다. 바꾼 파일의 시각은 자료 시각으로 맞춰,
    /// 다음 확인에서 최신으로 보이게 합니다.
    /// </summary>
    public ApplyResult Apply(string root, Release rel, string zip, Action<string>? log)
    {
        int done = 0, failed = 0;
        var notes = new List<string>();
        using var archive = ZipFile.OpenRead(zip);
        foreach (var t in FindTargets(root).Where(x => IsStale(x, rel)))
        {
            var entry = archive.Entries.FirstOrDefault(e => e.Name.Length > 0
                && string.Equals(e.Name, Path.GetFileName(t.Path), StringComparison.OrdinalIgnoreCase));
            if (entry == null)
            {
                notes.Add(t.Kind + " - 이번 자료에 없어 그대로 둡니다 (" + t.Path + ")");
                continue;
            }
            string temp = t.Path + ".new";
            try
            {
                log?.Invoke(t.Kind + " 넣는 중 - " + t.Path);
                entry.ExtractToFile(temp, true);
                File.SetAttributes(t.Path, FileAttributes.Normal);
                File.Copy(temp, t.Path, true);
                File.SetLastWriteTime(t.Path, rel.DataAt ?? entry.LastWriteTime.LocalDateTime);
                done++;
                notes.Add(t.Kind + " 바꿈 - " + t.Path);
            }
            catch (Exception ex)
            {
                failed++;
                notes.Add(t.Kind + " 실패 - " + t.Path + " : " + ex.Message);
            }
            finally
            {
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            }
        }
        return new ApplyResult(done, failed, notes);
    }

    private static DateTime? Date(Dictionary<string, string> kv, string key)
        => kv.TryGetValue(key, out var s) && DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d) ? d : null;

    private static bool IsZip(string path)
    {
        try
        {
            if (!File.Exists(path)) return false;
            using var z = ZipFile.OpenRead(path);
            return z.Entries.Count > 0;
        }
        catch { return false; }
    }
}
