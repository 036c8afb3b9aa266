/*
 * Finds large files in the user's personal folders that look like cleanup candidates, and scores
 * each one. PersonalDirs supplies the folders, each with a label and a score bonus. AnalyzeAsync
 * walks each folder depth-first on a worker thread, skipping excluded paths, links and files below
 * minBytes, and hands each remaining file to Judge. Judge adds points for age, file kind and size,
 * and drops weak candidates. The survivors are sorted and capped, then summarized in a Result.
 */
using System.IO;

namespace Dalvavel.Core.Services;

/// <summary>
/// 내 PC 용량 정리 — 전체 스캔 대신 개인 폴더부터.
/// 내려받기·바탕화면·문서 폴더를 훑어 오래 안 연 큰 파일을 추린다.
/// </summary>
public sealed class DiskAdvisorService
{
    /// <summary>
    /// IsNever matches these as substrings anywhere in a path, so "\Windows" also excludes a file
    /// named "Windows10.iso".
    /// </summary>
    private static readonly string[] NeverDirs = { @"\Windows", @"\Program Files", @"\Program Files (x86)", @"\ProgramData",
                                                   @"\DALVAVEL", @"\dalvavel", @"\AppData\Local\Temp", @"\OneDrive", @"\Google Drive", @"\Dropbox",
                                                   @"\.git", @"\node_modules" };
    /// <summary>
    /// These names are compared against a subfolder's own name only, case-insensitively, so
    /// matching folders are pruned before they are ever pushed.
    /// </summary>
    private static readonly HashSet<string> SkipNames = new(StringComparer.OrdinalIgnoreCase)
        { "Windows", "Program Files", "Program Files (x86)", "ProgramData", "$Recycle.Bin", "System Volume Information",
          "DALVAVEL", "AppData", "OneDrive", ".git", "node_modules" };

    /// <summary>
    /// The four extension sets share no entries, so Judge puts each file in at most one kind.
    /// </summary>
    private static readonly HashSet<string> VideoExt = new(StringComparer.OrdinalIgnoreCase)
        { ".mp4", ".avi", ".mkv", ".mov", ".wmv", ".ts", ".m4v", ".mpg", ".mpeg", ".flv" };
    private static readonly HashSet<string> SetupExt = new(StringComparer.OrdinalIgnoreCase)
        { ".exe", ".msi", ".zip", ".rar", ".7z", ".cab" };
    private static readonly HashSet<string> ImageExt = new(StringComparer.OrdinalIgnoreCase)
        { ".iso", ".img", ".vhd", ".vhdx", ".bin" };
    private static readonly HashSet<string> WorkExt = new(StringComparer.OrdinalIgnoreCase)
        { ".xlsx", ".xls", ".docx", ".doc", ".pptx", ".hwp", ".hwpx", ".pdf", ".txt", ".csv" };

    /// <summary>
    /// Downloads is looked up under the user profile by its English name, then its Korean name, and
    /// the first one that exists is kept. Any folder that fails or is missing is simply left out.
    /// </summary>
    private static IEnumerable<(string Path, string Where, int Bonus)> PersonalDirs()
    {
        var list = new List<(string, string, int)>();
        try
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            foreach (var n in new[] { "Downloads", "다운로드" })
            { var p = Path.Combine(home, n); if (Directory.Exists(p)) { list.Add((p, "다운로드", 40)); break; } }
        }
        catch { }
        // An empty path from GetFolderPath means the folder is not defined, so it is skipped.
        void add(Environment.SpecialFolder f, string name, int bonus)
        { try { var p = Environment.GetFolderPath(f); if (p.Length > 0 && Directory.Exists(p)) list.Add((p, name, bonus)); } catch { } }
        add(Environment.SpecialFolder.DesktopDirectory, "바탕화면", 30);
        add(Environment.SpecialFolder.MyDocuments, "문서", 15);
        add(Environment.SpecialFolder.MyVideos, "영상", 25);
        add(Environment.SpecialFolder.MyPictures, "사진", 10);
        return list;
    }

    private static bool IsNever(string path)
    {
        foreach (var n in NeverDirs)
            if (path.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }

    public sealed record Candidate(string Path, long Size, DateTime LastUsed, int Score,
                                   string Why, bool Recommend, bool Unsure);

    public sealed record Result(List<Candidate> Items, int Scanned, long TotalBytes,
                                long RecommendBytes, int UnsureCount);

    /// <summary>
    /// The default minBytes is 100 MiB (104,857,600 bytes). onProgress gets the number of files
    /// seen and the current candidate count, every 500 files and once at the end.
    /// </summary>
    public async Task<Result> AnalyzeAsync(long minBytes = 100L * 1024 * 1024,
        Action<int, int>? onProgress = null, CancellationToken ct = default)
    {
        var items = new List<Candidate>();
        int scanned = 0;
        // Captured once so every file is aged against the same moment.
        var now = DateTime.Now;
        await Task.Run(() =>
        {
            foreach (var (baseDir, where, whereBonus) in PersonalDirs())
            {
                if (ct.IsCancellationRequested) break;
                // An explicit stack avoids recursion on deep trees. Subfolders are pushed before
                // this folder's files are read.
                var stack = new Stack<string>();
                stack.Push(baseDir);
                while (stack.Count > 0 && !ct.IsCancellationRequested)
                {
                    var d = stack.Pop();
                    if (IsNever(d)) continue;
                    try
                    {
                        foreach (var sub in Directory.EnumerateDirectories(d))
                        {
                            if (SkipNames.Contains(Path.GetFileName(sub))) continue;
                            // Reparse points such as junctions and symbolic links are not
                            // followed, which avoids loops and leaving the folder tree.
                            try { if ((File.GetAttributes(sub) & FileAttributes.ReparsePoint) != 0) continue; }
                            catch { continue; }
                            stack.Push(sub);
                        }
                    }
                    catch { }
                    string[] files;
                    // If listing this folder's files fails, only its files are lost; subfolders
                    // already pushed are still walked.
                    try { files = Directory.GetFiles(d); }
                    catch { continue; }
                    foreach (var f in files)
                    {
                        if (ct.IsCancellationRequested) break;
                        // Counts every file seen, including those later rejected for size.
                        scanned++;
                        if (scanned % 500 == 0) onProgress?.Invoke(scanned, items.Count);
                        FileInfo fi;
                        try { fi = new FileInfo(f); if (!fi.Exists || fi.Length < minBytes) continue; }
                        catch { continue; }
                        // The full file path is checked as well, so a file name starting with an
                        // excluded name is dropped. For example, "Dropbox setup.exe" contains
                        // "\Dropbox".
                        if (IsNever(f)) continue;
                        var c = Judge(fi, where, whereBonus, now);
                        if (c != null) items.Add(c);
                    }
                }
            }
        }, ct);

        // Counted before the 500 cap, so it can exceed the number of unsure items in Items.
        int unsure = items.Count(x => x.Unsure);
        // Equal scores are ordered by larger size. TotalBytes and RecommendBytes below cover only
        // the kept 500.
        items = items.OrderByDescending(x => x.Score).ThenByDescending(x => x.Size).Take(500).ToList();
        onProgress?.Invoke(scanned, items.Count);
        return new Result(items, scanned,
            TotalBytes: items.Sum(x => x.Size),
            RecommendBytes: items.Where(x => x.Recommend).Sum(x => x.Size),
            UnsureCount: unsure);
    }

    // ---- 판정: 오래됨 + 무엇인지 + 크기 ---------------------------------------
    private static Candidate? Judge(FileInfo fi, string where, int whereBonus, DateTime now)
    {
        var ext = fi.Extension;
        DateTime used;
        // Last use is the later of access and write time; if that read fails, write time alone is
        // used.
        try { used = fi.LastAccessTime > fi.LastWriteTime ? fi.LastAccessTime : fi.LastWriteTime; }
        catch { used = fi.LastWriteTime; }
        // A month is taken as 30 days. For example, 400 days gives 13 months, which earns +40 and
        // shows as 1 year.
        int staleMonths = (int)((now - used).TotalDays / 30);

        int score = whereBonus;
        var why = new List<string> { where };

        if (staleMonths >= 12) { score += 40; why.Add($"{staleMonths / 12}년 안 열어 봄"); }
        else if (staleMonths >= 6) { score += 25; why.Add($"{staleMonths}개월 안 열어 봄"); }
        else if (staleMonths >= 3) { score += 10; why.Add($"{staleMonths}개월 안 열어 봄"); }
        else why.Add(staleMonths <= 0 ? "최근에 씀" : $"{staleMonths}개월 전");

        bool video = VideoExt.Contains(ext), setup = SetupExt.Contains(ext),
             image = ImageExt.Contains(ext), work = WorkExt.Contains(ext);
        if (video) { score += 25; why.Add("동영상"); }
        else if (image) { score += 30; why.Add("디스크 이미지"); }
        else if (setup) { score += 20; why.Add("설치본·압축"); }
        else if (work) { score -= 30; why.Add("문서(일거리일 수 있음)"); }

        // For example, a 2 GiB .mp4 in Downloads unused for 7 months scores 40 + 25 + 25 + 15 =
        // 105.
        double gb = fi.Length / 1024.0 / 1024 / 1024;
        if (gb >= 4) score += 25; else if (gb >= 1) score += 15; else if (gb >= 0.5) score += 5;

        // A 600 MB .pdf on the Desktop used last month scores 30 + 0 − 30 + 5 = 5, so it is
        // dropped.
        if (score <= 20) return null;       // 애매한 건 후보에서 뺌

        // '권장'은 옛 동영상·설치본·디스크 이미지에만 — 문서는 아무리 낡아도 위험한 쪽
        bool recommend = !work && ((video || setup || image) && staleMonths >= 6 && gb >= 0.3);
        // '무엇인지 모름' = 알려진 종류 어디에도 속하지 않는 것
        bool unsure = !video && !setup && !image && !work;
        // Files with no extension land here too. Unsure files are never recommended, because
        // recommend needs a known kind.
        if (unsure) why.Add("무엇인지 모름");
        // Why joins the folder label, the age note, the kind and any unknown marker with " · ".
        // Size affects the score but adds no text.
        return new Candidate(fi.FullName, fi.Length, used, score, string.Join(" · ", why), recommend, unsure);
    }
}
