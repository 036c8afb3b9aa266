/*
 * Gathers short, human-readable diagnostics about the PC: free disk space, a pending-reboot entry,
 * the latest installer log, app run and crash logs, the Windows build, antivirus state, the last
 * Windows update and space that could be reclaimed. Each probe reads the file system, registry,
 * process list or WMI on its own and catches every failure, returning an empty string (null for
 * NewCrash) instead of throwing. Cleanable is the costly one: it walks folder groups through
 * DirSize and Deep, which share one Stopwatch so the whole scan stops after ScanSeconds, and it
 * reports only categories of at least WorthBytes.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace Dalvavel.InputAgent;

internal static class PcProbe
{
    /// <summary>
    /// 3 GiB; a checked root with less free space than this gets the "(부족)" marker.
    /// </summary>
    private const long LowBytes = 3L * 1024 * 1024 * 1024;
    private const long WorthBytes = 200 * 1024 * 1024;
    /// <summary>
    /// Time budget for one whole Cleanable call, shared by every folder it measures.
    /// </summary>
    private const int ScanSeconds = 20;

    /// <summary>
    /// Example: with the app on D:\ and Windows on C:\ with 2.5 GB free, D: comes first, then C:
    /// with the marker, then any other ready fixed drive, such as E:, after "다른하드".
    /// </summary>
    internal static (string Text, bool Low) Disk(string appDir)
    {
        var roots = new List<string>();
        var parts = new List<string>();
        // Under Mono the Windows folder is "", and GetPathRoot("") throws, so both roots are read in a try.
        string winRoot = @"C:\", appRoot = "";
        try { winRoot = Path.GetPathRoot(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows)) ?? @"C:\"; } catch { }
        try { appRoot = Path.GetPathRoot(appDir) ?? ""; } catch { }
        foreach (string root in new[] { appRoot, winRoot })
        {
            // Skips an empty root and one already seen, so a shared app and Windows drive is
            // listed once.
            if (string.IsNullOrWhiteSpace(root) || roots.Any(r => string.Equals(r, root, System.StringComparison.OrdinalIgnoreCase))) continue;
            roots.Add(root);
            try
            {
                var d = new DriveInfo(root);
                // A drive that is not ready stays recorded in roots, so it is not listed again
                // among the other drives.
                if (!d.IsReady) continue;
                double gb = d.AvailableFreeSpace / 1024.0 / 1024 / 1024;
                parts.Add($"{root.TrimEnd('\\')} 여유 {gb:0.0}GB" + (d.AvailableFreeSpace < LowBytes ? "(부족)" : ""));
            }
            catch { }
        }

        var other = new List<string>();
        try
        {
            foreach (var d in DriveInfo.GetDrives())
            {
                try
                {
                    if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                    if (roots.Any(r => string.Equals(r, d.Name, System.StringComparison.OrdinalIgnoreCase))) continue;
                    double gb = d.AvailableFreeSpace / 1024.0 / 1024 / 1024;
                    other.Add($"{d.Name.TrimEnd('\\')} {gb:0.0}GB");
                }
                catch { }
            }
        }
        catch { }

        string text = parts.Count > 0 ? string.Join(" · ", parts) : "여유를 못 잼";
        if (other.Count > 0) text += " · 다른하드 " + string.Join(" ", other);
        // Low is read from the finished text, and only the two checked roots can carry the marker,
        // so other drives never make it true.
        return (text, text.Contains("(부족)"));
    }

    internal static string PendingReboot()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager");
            // Reports only when at least one pending rename entry mentions Dalvavel; the count
            // shown covers all entries, ours or not.
            if (key?.GetValue("PendingFileRenameOperations") is string[] pending && pending.Length > 0)
            {
                bool ours = pending.Any(s => (s ?? "").Contains("Dalvavel", System.StringComparison.OrdinalIgnoreCase));
                return ours ? $"재부팅 대기에 ralderex 파일이 걸려 있음(전체 {pending.Length}건)" : "";
            }
        }
        catch { }
        return "";
    }

    /// <summary>
    /// Picks the newest "Setup Log*.txt" written in the last 7 days across every user's Temp folder
    /// and Windows\Temp, and summarises it unless it shows a clean success.
    /// </summary>
    internal static string SetupTrace()
    {
        try
        {
            var roots = new List<string>();
            string drive = System.Environment.GetEnvironmentVariable("SystemDrive") ?? "C:";
            try { foreach (string u in Directory.GetDirectories(drive + @"\Users")) roots.Add(Path.Combine(u, "AppData", "Local", "Temp")); } catch { }
            roots.Add(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows), "Temp"));

            FileInfo? best = null;
            foreach (string root in roots)
            {
                try
                {
                    if (!Directory.Exists(root)) continue;
                    foreach (string f in Directory.GetFiles(root, "Setup Log*.txt"))
                    {
                        var fi = new FileInfo(f);
                        if (fi.LastWriteTime < DateTime.Now.AddDays(-7)) continue;
                        if (best == null || fi.LastWriteTime > best.LastWriteTime) best = fi;
                    }
                }
                catch { }
            }
            if (best == null) return "";

            var lines = new List<string>();
            // The share flags let the log be read while an installer still holds it open for
            // writing.
            using (var fs = new FileStream(best.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var sr = new StreamReader(fs))
            { string? ln; while ((ln = sr.ReadLine()) != null) lines.Add(ln); }

            string done = lines.LastOrDefault(l => l.Contains("Installation process")) ?? "";
            string fail = lines.LastOrDefault(l => l.Contains("Got EAbort") || l.Contains("Exception") || l.Contains("cancel", System.StringComparison.OrdinalIgnoreCase)) ?? "";
            // A clean run has its last "Installation process" line containing "succeeded" and no
            // abort, exception or cancel line anywhere, and returns empty; otherwise both lines
            // are shown, each cut to 160 characters.
            if (done.Length > 0 && done.Contains("succeeded") && fail.Length == 0) return "";

            string when = best.LastWriteTime.ToString("MM-dd HH:mm");
            return $"설치기록 {when}: {Trim(done, 160)}" + (fail.Length > 0 ? " / " + Trim(fail, 160) : "");
        }
        catch { return ""; }
    }

    /// <summary>
    /// The newest app log across all users sets the last run time. Running means a Dalvavel.UI
    /// process exists in a user session.
    /// </summary>
    internal static string LastAppRun()
    {
        try
        {
            string drive = System.Environment.GetEnvironmentVariable("SystemDrive") ?? "C:";
            DateTime newest = DateTime.MinValue;
            foreach (string user in Directory.GetDirectories(drive + @"\Users"))
            {
                string logs = Path.Combine(user, "AppData", "Roaming", "Dalvavel", "logs");
                if (!Directory.Exists(logs)) continue;
                foreach (string f in Directory.GetFiles(logs, "app-*.log"))
                {
                    var fi = new FileInfo(f);
                    if (fi.LastWriteTime > newest) newest = fi.LastWriteTime;
                }
            }
            bool up = AppIsUp();
            // With no app log at all, only the running state is reported.
            if (newest == DateTime.MinValue) return up ? "앱 떠 있음" : "앱 실행 기록 없음";

            // This value counts hours: 24 or more gets a star and is shown in days, so 36 hours
            // reads as 1.5.
            double daysAgo = (DateTime.Now - newest).TotalHours;
            string when = newest.ToString("MM-dd HH:mm");
            if (up) return $"앱 떠 있음(마지막 기록 {when})";
            if (daysAgo >= 24) return $"★앱 안 떠 있음 - 마지막 실행 {when} ({daysAgo / 24.0:0.0}일 전)";
            return $"앱 안 떠 있음(마지막 실행 {when})";
        }
        catch { return ""; }
    }

    private static bool AppIsUp()
    {
        try
        {
            // The agent's own process is excluded by id even if it has the same name; each Process
            // object is disposed whether or not it matched.
            int me = Process.GetCurrentProcess().Id;
            foreach (var p in Process.GetProcessesByName("Dalvavel.UI"))
            {
                try { if (p.Id != me && p.SessionId != 0) return true; }
                catch { }
                finally { try { p.Dispose(); } catch { } }
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Returns the newest crash log written after since and within the last 14 days, with its time
    /// and a short trace, or null when there is none or reading fails.
    /// </summary>
    internal static (string When, string Trace)? NewCrash(DateTime since)
    {
        try
        {
            string drive = System.Environment.GetEnvironmentVariable("SystemDrive") ?? "C:";
            FileInfo? best = null;
            foreach (string user in Directory.GetDirectories(drive + @"\Users"))
            {
                string logs = Path.Combine(user, "AppData", "Roaming", "Dalvavel", "logs");
                if (!Directory.Exists(logs)) continue;
                foreach (string f in Directory.GetFiles(logs, "crash-*.log"))
                {
                    var fi = new FileInfo(f);
                    if (fi.LastWriteTime <= since || fi.LastWriteTime < DateTime.Now.AddDays(-14)) continue;
                    if (best == null || fi.LastWriteTime > best.LastWriteTime) best = fi;
                }
            }
            if (best == null) return null;

            var head = new List<string>();
            var mine = new List<string>();
            using (var fs = new FileStream(best.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var sr = new StreamReader(fs))
            {
                string? line;
                int n = 0;
                // Reads at most 80 lines: the first three non-blank lines become the head, then up
                // to three later lines mentioning Dalvavel are collected, stopping as soon as
                // three are found.
                while (n < 80 && (line = sr.ReadLine()) != null)
                {
                    n++;
                    string t = line.Trim();
                    if (t.Length == 0) continue;
                    if (head.Count < 3) head.Add(t);
                    else if (mine.Count < 3 && t.IndexOf("Dalvavel", System.StringComparison.OrdinalIgnoreCase) >= 0) mine.Add(t);
                    if (mine.Count >= 3) break;
                }
            }

            var lines = new List<string>(head);
            // The ellipsis marks the gap between the head and the matched lines; the joined result
            // is capped at 400 characters.
            if (mine.Count > 0) { lines.Add("…"); lines.AddRange(mine); }
            return (best.LastWriteTime.ToString("MM-dd HH:mm"), Trim(string.Join(" / ", lines), 400));
        }
        catch { return null; }
    }

    internal static string WindowsVer()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            if (key == null) return "";
            int build = 0;
            // A missing or unparsable registry build falls back to the runtime OS build. Example:
            // 22631 is at least 22000, so it is labelled 윈도 11; 19045 falls in the 10240 band.
            int.TryParse(key.GetValue("CurrentBuildNumber")?.ToString() ?? "", out build);
            if (build <= 0) build = System.Environment.OSVersion.Version.Build;
            string fam = build >= 22000 ? "윈도 11" : build >= 10240 ? "윈도 10" : "윈도 옛판";
            string disp = (key.GetValue("DisplayVersion")?.ToString() ?? "").Trim();
            return disp.Length > 0 ? $"{fam} {build} {disp}" : $"{fam} {build}";
        }
        catch { return ""; }
    }

    internal static string Antivirus()
    {
        try
        {
            var names = new List<string>();
            using (var q = new System.Management.ManagementObjectSearcher(
                new System.Management.ManagementScope(@"\\.\root\SecurityCenter2"),
                new System.Management.ObjectQuery("SELECT displayName, productState FROM AntiVirusProduct")))
            {
                foreach (System.Management.ManagementObject o in q.Get())
                {
                    string nm = (o["displayName"]?.ToString() ?? "").Trim();
                    if (nm.Length == 0) continue;
                    // Both characters become '/'; '·' is also the separator that Disk and
                    // Cleanable put between items.
                    nm = nm.Replace('·', '/').Replace('|', '/');
                    // The suffix from State is empty when the product state cannot be read,
                    // leaving the bare name.
                    names.Add(nm + State(o["productState"]));
                }
                return names.Count == 0 ? "" : "백신 " + Trim(string.Join("+", names), 200);
            }
        }
        catch { return ""; }
    }

    internal static string WindowsUpdateAge()
    {
        try
        {
            DateTime newest = DateTime.MinValue;
            using (var q = new System.Management.ManagementObjectSearcher("SELECT InstalledOn FROM Win32_QuickFixEngineering"))
            {
                foreach (System.Management.ManagementObject o in q.Get())
                {
                    string raw = o["InstalledOn"]?.ToString() ?? "";
                    // InstalledOn is parsed as month/day/year with the invariant culture. Entries
                    // that cannot be parsed are skipped.
                    if (DateTime.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime d) && d > newest) newest = d;
                }
                if (newest == DateTime.MinValue) return "";
                // Whole calendar days between today and the newest install date; a future date is
                // clamped to 0.
                int days = (int)(DateTime.Now.Date - newest.Date).TotalDays;
                if (days < 0) days = 0;
                return $"윈도우업데이트 {newest:yyyy-MM-dd}({days}일 전)";
            }
        }
        catch { return ""; }
    }

    /// <summary>
    /// Formats productState as six hex digits and reads the middle and last pairs. Example: 397568
    /// is 061100, the middle pair 11 counts as on and the last pair 00 as current, giving (켜짐); a
    /// middle pair other than 00, 10 or 11 gives empty.
    /// </summary>
    private static string State(object? productState)
    {
        try
        {
            if (productState == null) return "";
            int v = System.Convert.ToInt32(productState);
            string b = v.ToString("X6");
            string responding = b.Substring(2, 2);
            string definitions = b.Substring(4, 2);
            string onOff = responding == "10" || responding == "11" ? "켜짐" : responding == "00" ? "꺼짐" : "";
            if (onOff.Length == 0) return "";
            return definitions == "00" ? "(" + onOff + ")" : "(" + onOff + "/정의파일 낡음)";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Example: with max 160, a 200-character string keeps its first 160 characters plus '…'; null
    /// becomes empty.
    /// </summary>
    private static string Trim(string s, int max = 160)
    {
        s = (s ?? "").Trim();
        return s.Length > max ? s[..max] + "…" : s;
    }

    internal static string Cleanable()
    {
        try
        {
            // This one Stopwatch goes to every DirSize call, so folders measured earlier get the
            // fullest counts and later ones may be partial or zero once 20 seconds have passed.
            var sw = Stopwatch.StartNew();
            List<string> dirs = DownloadDirs();
            // A path belongs to us if it equals a download root or sits under one. The trailing
            // "\" stops C:\DALVAVEL2 from matching C:\DALVAVEL.
            bool ours(string f) => dirs.Any(d => string.Equals(f.TrimEnd('\\'), d.TrimEnd('\\'), System.StringComparison.OrdinalIgnoreCase)
                || f.StartsWith(d.TrimEnd('\\') + "\\", System.StringComparison.OrdinalIgnoreCase));

            var parts = new List<string>();
            void Put(string name, long b)
            {
                // Categories under 200 MiB are left out; 3,221,225,472 bytes prints as 3.0GB.
                if (b >= WorthBytes) parts.Add($"{name} {b / 1024.0 / 1024 / 1024:0.0}GB");
            }

            long ours_stale = 0, ours_keep = 0, ours_junk = 0;
            foreach (string d in dirs)
            {
                // Each download root is split three ways: _백업 as junk, _보관 kept apart for the
                // parenthesised note, and everything else as stale.
                ours_junk += DirSize(Path.Combine(d, "_백업"), sw);
                ours_keep += DirSize(Path.Combine(d, "_보관"), sw);   // 쌓인 채로 못 지움
                ours_stale += DirSize(d, sw, skip: new[] { "_백업", "_보관" });
            }
            // Only Temp entries whose names start with "dalvavel" count as ours. They are counted
            // again in the full Temp total below.
            foreach (string t in TempDirs()) ours_stale += DirSize(t, sw, only: "dalvavel");

            var (inaviVol, inaviBak) = InaviDirs();
            var others = inaviVol.Concat(inaviBak).ToList();

            long inavi = 0, inaviB = 0, vendor = 0;
            // Inavi folders lying inside one of our download roots are skipped, as they are
            // already counted as ours.
            foreach (string d in inaviVol) if (!ours(d)) inavi += DirSize(d, sw);
            foreach (string d in inaviBak) if (!ours(d)) inaviB += DirSize(d, sw);
            // A vendor folder that is also an Inavi folder is skipped so it is not counted twice.
            foreach (string d in VendorDirs()) if (!others.Any(o => string.Equals(o, d, System.StringComparison.OrdinalIgnoreCase))) vendor += DirSize(d, sw);

            // 부팅 디스크 하나만 센다.
            long wind = 0;
            string winRoot = Path.GetPathRoot(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows)) ?? @"C:\";
            wind += DirSize(Path.Combine(winRoot, "$Recycle.Bin"), sw);      // 휴지통
            wind += DirSize(Path.Combine(winRoot, "Windows.old"), sw);       // 옛 윈도우
            wind += DirSize(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows),
                            "SoftwareDistribution", "Download"), sw);                                         // 임시 업데이트 파일
            foreach (string t in TempDirs()) wind += DirSize(t, sw);

            Put("우리", ours_stale); Put("카드백업", ours_junk);
            Put("아이나비", inavi); Put("아이나비백업", inaviB); Put("제조사", vendor); Put("윈도우", wind);
            // Empty when no category reaches the threshold, even if _보관 alone is large.
            if (parts.Count == 0) return "";

            string text = "정리거리 " + string.Join(" ", parts);
            if (ours_keep >= WorthBytes) text += $" (못지움 보관 {ours_keep / 1024.0 / 1024 / 1024:0.0}GB)";
            // Marks the result as incomplete when the time budget ran out during any category.
            if (sw.Elapsed.TotalSeconds >= ScanSeconds) text += " · 다 못 셈";
            return text;
        }
        catch { return ""; }
    }

    // 우리가 다운로드할 위치가 실제로 있는 곳. 데이터 보관소는 드라이브마다 있을 수 있다.
    private static List<string> DownloadDirs()
    {
        // C:\DALVAVEL is always a candidate; each user's dalvavelinstall.cfg can add the first
        // comma-separated field as another root.
        var dirs = new List<string> { @"C:\DALVAVEL" };
        try
        {
            string winRoot = Path.GetPathRoot(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows)) ?? @"C:\";
            foreach (string user in Directory.EnumerateDirectories(Path.Combine(winRoot, "Users")))
            {
                string cfg = Path.Combine(user, "AppData", "Roaming", "dalvavel", "dalvavelinstall.cfg");
                if (!File.Exists(cfg)) continue;
                try
                {
                    string[] f = File.ReadAllText(cfg, System.Text.Encoding.GetEncoding(949)).Split(',');
                    string root = f[0].Trim();
                    // A length over 3 rejects a bare drive root such as "D:\", and duplicates are
                    // ignored case-insensitively.
                    if (root.Length > 3 && Directory.Exists(root)
                        && !dirs.Any(d => string.Equals(d, root, System.StringComparison.OrdinalIgnoreCase)))
                        dirs.Add(root);
                }
                catch { }
            }
        }
        catch { }
        // Only folders that exist are returned, so C:\DALVAVEL drops out when absent.
        return dirs.Where(Directory.Exists).ToList();
    }

    // 아이나비의 다운로드 폴더와 지나간 지적도 백업 폴더. ini 에 적힌 곳과 기본값 두 자리를 다 본다.
    private static (List<string> Volumes, List<string> Backups) InaviDirs()
    {
        var backups = new List<string>();
        // The two default download folders are added unchecked and filtered by existence on
        // return, while ini paths are checked before being added.
        var volumes = new List<string>
        {
            @"C:\Program Files (x86)\아이나비 매니저\Download",
            @"C:\Program Files\아이나비 매니저\Download"
        };
        foreach (string ini in new[] {
            @"C:\Program Files (x86)\아이나비 매니저\INaviLauncherConfig.ini",
            @"C:\Program Files\아이나비 매니저\INaviLauncherConfig.ini",
            @"C:\Program Files (x86)\Thinkware\INAVISelfUpgrader\INaviLauncherConfig.ini",
            @"C:\Program Files\Thinkware\INAVISelfUpgrader\INaviLauncherConfig.ini" })
        {
            if (!File.Exists(ini)) continue;
            try
            {
                foreach (string raw in File.ReadLines(ini, System.Text.Encoding.Default))
                {
                    string t = raw.TrimStart();
                    foreach (string key in new[] { "DefaultDownloadFolder=", "DefaultBackupFolder=" })
                    {
                        if (!t.StartsWith(key, System.StringComparison.OrdinalIgnoreCase)) continue;
                        string v = t.Substring(key.Length).Trim();
                        // DefaultBackupFolder goes to backups and DefaultDownloadFolder to
                        // volumes; a path already in either list is not added again.
                        var into = key == "DefaultBackupFolder=" ? backups : volumes;
                        if (v.Length > 3 && Directory.Exists(v)
                            && !volumes.Concat(backups).Any(d => string.Equals(d, v, System.StringComparison.OrdinalIgnoreCase)))
                            into.Add(v);
                    }
                }
            }
            catch { }
        }
        return (volumes.Where(Directory.Exists).ToList(), backups);
    }

    private static string[] VendorDirs() => new[] { @"C:\mpeon", @"C:\N-MAP", @"C:\DALVAVELDOWNLOAD" };

    private static List<string> TempDirs()
    {
        var dirs = new List<string>();
        try
        {
            string winRoot = Path.GetPathRoot(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows)) ?? @"C:\";
            foreach (string user in Directory.EnumerateDirectories(Path.Combine(winRoot, "Users")))
            {
                string d = Path.Combine(user, "AppData", "Local", "Temp");
                if (Directory.Exists(d)) dirs.Add(d);
            }
        }
        catch { }
        return dirs;
    }

    /// <summary>
    /// Sums sizes under dir until the shared time budget runs out. only filters top-level files and
    /// folders by name prefix, while skip excludes named top-level folders only, since files are
    /// counted before it is checked. A missing folder gives 0 and unreadable entries are skipped.
    /// </summary>
    private static long DirSize(string dir, Stopwatch sw, string[]? skip = null, string? only = null)
    {
        long total = 0;
        try
        {
            if (!Directory.Exists(dir)) return 0;
            foreach (var e in new DirectoryInfo(dir).EnumerateFileSystemInfos())
            {
                if (sw.Elapsed.TotalSeconds >= ScanSeconds) break;
                try
                {
                    if (only != null && !e.Name.StartsWith(only, System.StringComparison.OrdinalIgnoreCase)) continue;
                    if (e is FileInfo fi) { total += fi.Length; continue; }
                    if (skip != null && skip.Any(s => string.Equals(s, e.Name, System.StringComparison.OrdinalIgnoreCase))) continue;
                    total += Deep((DirectoryInfo)e, sw);
                }
                catch { }
            }
        }
        catch { }
        return total;
    }

    /// <summary>
    /// Recursively sums every file below d with no filters, leaving each level once the budget has
    /// elapsed.
    /// </summary>
    private static long Deep(DirectoryInfo d, Stopwatch sw)
    {
        long total = 0;
        try
        {
            foreach (var e in d.EnumerateFileSystemInfos())
            {
                if (sw.Elapsed.TotalSeconds >= ScanSeconds) break;
                try
                {
                    if (e is FileInfo f) total += f.Length;
                    else total += Deep((DirectoryInfo)e, sw);
                }
                catch { }
            }
        }
        catch { }
        return total;
    }
}
