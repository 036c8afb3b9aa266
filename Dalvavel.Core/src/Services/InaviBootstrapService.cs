using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Dalvavel.Core.Services
{
    /// <summary>
    /// 지도 내려받기(아이나비 매니저)가 찾는 INAVISelfUpgrader.exe 가 이 PC 에 없을 때 넣어 둔다 -
    /// 카드꽂기(CardDownloadService)와 같은 결의 '되살리기'.
    ///
    /// 왜 필요한가: 아이나비를 완전히 지우고 나면 제거 프로그램이 함께 있는
    /// 이 exe 까지 지운다. 그 상태에서 손님 PC 로 지도만 내려받으려 하면 매니저가 "INAVISelfUpgrader가
    /// 없습니다. 파일 이동/삭제 바랍니다." 로 멈춘다. 깔린 흔적이 있는 PC 라면 들머리를 받아 넣어 두면 되살아난다.
    ///
    /// 주의: 아이나비가 없는 PC(바로 설치가 갈리는 PC) 에는 넣지 않는다 - 아이나비가 새로 깔리면 그 exe 도
    /// 같이 들어오고, 엉뚱한 PC 에 파일을 떨구지 않기 위해서다.
    /// </summary>
    public static class InaviBootstrapService
    {
        /// <summary>들머리 정본 주소들. 우리서버(dl) 부터.</summary>
        private static readonly string[] Urls = new[]
        {
            "http://dl.mapfiles.example/inavi/INAVISelfUpgrader.exe",
            "https://r2.mapnet.example/inavi/INAVISelfUpgrader.exe",   // DNS 깨진 PC 때문에 뒤로
            "https://pub-bucket.r2cdn.example/inavi/INAVISelfUpgrader.exe",
            "http://mapfiles.example/DALVAVEL/newver/inavi/INAVISelfUpgrader.exe",   // 카페24
        };

        /// <summary>'한 벌'을 통째로 받아 놓는 주소 - 매니저가 파일 하나를 더 찾아 멈추는 일을 없앤다.</summary>
        private static readonly string[] SetUrls = new[]
        {
            "http://dl.mapfiles.example/inavi/inavi-set.zip",
            "https://r2.mapnet.example/inavi/inavi-set.zip",
            "https://pub-bucket.r2cdn.example/inavi/inavi-set.zip",
        };

        /// <summary>한 벌이 잘 되어 있다는 표 - 둘 중 하나라도 모자라면 한 벌을 미리 받아 넣는다.
        /// InaviAuthManager 가 핵심(로그인 뒤 준비 단계), INAVILAUNCHER 는 조각을 받아 맞추는 마감자.</summary>
        private static readonly string[] MustHave = new[] { "InaviAuthManager.exe", "INAVILAUNCHER.exe" };

        /// <summary>하루 한 번만 해 보는 표. 옛 판 덮어쓰기는 따로 된 표를 쓴다.</summary>
        private const string StampFile = "inavi-set.try";
        private const string OldStampFile = "inavi-set-old.try";

        /// <summary>옛 판으로 깔린 것이 알려진 값 - 이 값일 때만 '옛 판'으로 보고 덮어쓴다.
        /// 다른 버전이면 건드리지 않고 가만히 둔다.</summary>
        internal static readonly System.Version[] KnownOldVersions = new[] { new System.Version(1100, 6, 8, 24) };

        /// <summary>이 한 번의 실행 안에서 한 번만 한 벌을 채비하려 한다.</summary>
        private static bool _setCheckedThisRun;
        public const string DefaultDir = @"C:\Program Files (x86)\아이나비 매니저";
        public const string ExeName = "INAVISelfUpgrader.exe";
        private const char SlashCh = '\\';
        /// <summary>들머리 크기의 아래 한도(800KB) - 이보다 작으면 받은 것을 쓰지 않는다.</summary>
        private const long MinBytes = 800 * 1024;

        /// <summary>이번에 들머리를 받아 넣은 자리(없으면 null) - 준비 기다림(WaitUntilReadyAsync)이 이 자리를 본다.</summary>
        public static string LastPlacedPath { get; private set; }

        /// <summary>아이나비가 깔린 흔적이 있을 때 보는 곳들 - 제 폴더(아이나비 매니저) 부터,
        /// 그다음 정본(Thinkware) 폴더들.</summary>
        private static string[] LookDirs()
        {
            string local = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            string roam = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            return new[]
            {
                @"C:\Program Files (x86)\아이나비 매니저",
                @"C:\Program Files\아이나비 매니저",
                @"C:\Program Files (x86)\Thinkware\INAVISelfUpgrader",
                @"C:\Program Files\Thinkware\INAVISelfUpgrader",
                @"C:\Program Files (x86)\Thinkware",
                @"C:\Program Files\Thinkware",
                @"C:\Thinkware",
                @"D:\Thinkware",
                System.IO.Path.Combine(local, @"Programs\Thinkware"),
                System.IO.Path.Combine(roam, @"Thinkware"),
            };
        }

        /// <summary>이 PC 에 아이나비가 깔린 흔적이 있나(있으면 어디서).</summary>
        public static string InstalledBefore()
        {
            foreach (var dir in LookDirs())
            {
                try
                {
                    if (!Directory.Exists(dir)) continue;
                    // 대표 파일 몇 개로 '진짜로 쓰이던 곳' 판정(빈 폴더 하나로는 안 침).
                    foreach (var f in new[] { "INAVILAUNCHER.exe", "INAVIUpgradeManager.exe", "INAVIUsb.exe", "INAVIMANAGER.exe" })
                        if (File.Exists(Path.Combine(dir, f))) return dir + " (" + f + ")";
                    // Generic Thinkware folders need a marker file. A folder named for the manager
                    // or the self-upgrader counts even with none of them.
                    if (dir.Contains("아이나비") || dir.EndsWith("INAVISelfUpgrader", System.StringComparison.OrdinalIgnoreCase))
                        return dir + " (폴더만)";
                }
                catch { }
            }
            // 레지스트리에 남은 이름(완전 제거 때는 강제로 날아간다).
            foreach (var key in new[] { @"SOFTWARE\Thinkware", @"SOFTWARE\INAVISelfUpgrader_Login" })
                try
                {
                    using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(key);
                    // Only the key's existence is checked; its values are not read.
                    if (k != null) return @"HKCU\" + key;
                }
                catch { }
            return null;
        }

        /// <summary>이 PC 에 INAVISelfUpgrader.exe 가 이미 있나(있으면 경로).</summary>
        public static string FindSelfUpgrader()
        {
            foreach (var dir in LookDirs())
            {
                try
                {
                    string path = Path.Combine(dir, ExeName);
                    if (File.Exists(path)) return path;
                }
                catch { }
            }
            return null;
        }

        /// <summary>필요하면 받아 넣는다(지도 내려받기 시작 시 한 번). 조용한 곳에 두는 게 아님 -
        /// 깔린 흔적이 있는 PC 에만, 같은 표준 주소에 넣는다(그 자리가 정본의 표준 경로이다).</summary>
        /// <param name="log">점검 기록용 한 줄 통로(없으면 그냥 넘어감).</param>
        public static string EnsureNow(System.Action<string> log = null)
        {
            // Cleared first so WaitUntilReadyAsync waits only when this call actually placed the
            // file.
            LastPlacedPath = null;
            try
            {
                // An empty string means nothing to report. Every other result starts with " · " so
                // callers can append it to a status line.
                if (FindSelfUpgrader() != null) return "";                       // 이미 있음 - 건드리지 않음.
                string before = InstalledBefore();
                if (before == null)
                {
                    // 아이나비가 없는 PC - 들머리를 어디에도 넣지 않는다(아이나비가 깔리면 함께 들어옴).
                    log?.Invoke("[아이나비] 이 PC 엔 아이나비가 깔린 흔적이 없습니다 - 들머리를 넣지 않고 안내로 갑니다.");
                    Note("들머리 넣기", "안 넣음(깔린 흔적 없음) - 늘 가던 설치 안내로");
                    return " · 들머리 안 넣음(깔린 흔적 없음)";
                }
                log?.Invoke("[아이나비] 깔린 흔적이 있습니다(" + before + ") - 들머리만 넣어 되살려 봅니다.");
                log?.Invoke("[아이나비] " + ExeName + " 이 PC 에 없습니다 - 기본 자리에 넣어 봅니다(띄우기는 바로 뒤에서).");
                string dir = DefaultDir;
                // Creating the folder first means a permission failure is reported before any
                // download is attempted.
                try { Directory.CreateDirectory(dir); }
                catch (System.Exception cd)
                {
                    Note("들머리 넣기", "★폴더 못 만듦(" + Short(cd.Message) + ")");
                    return " · ★들머리 폴더 못 만듦(" + Short(cd.Message) + ")";
                }
                // 앞에서부터 처음 받아진 것 - 일부 PC 에서 주소 하나가 틀어지기도 한다.
                byte[] body = null;
                string from = "";
                foreach (var url in Urls)
                {
                    try
                    {
                        // Each address gets its own client with a 3-second timeout, and the call
                        // blocks the caller. Trying all four addresses therefore takes roughly 12
                        // seconds at most.
                        using var http = new System.Net.Http.HttpClient { Timeout = System.TimeSpan.FromSeconds(3) };
                        var got = http.GetByteArrayAsync(url).GetAwaiter().GetResult();
                        // A download counts only if it is at least 800 KB and starts with "MZ",
                        // the header every Windows executable carries. An error page or a cut-off
                        // file fails this, and the next address is tried.
                        if (got.Length >= MinBytes && got.Length > 1 && got[0] == 'M' && got[1] == 'Z')
                        {
                            body = got;
                            // The log label is picked by matching the host part of the address. An
                            // address matching none of the first three gets the last label.
                            from = url.Contains("dl.mapfiles") ? "우리서버" : url.Contains("r2.mapnet") ? "R2"
                                 : url.Contains("r2cdn.example") ? "R2dev" : "카페24";
                            break;
                        }
                        log?.Invoke($"[아이나비] {url} 에서 받은 것이 이상합니다({got.Length:N0} 바이트) - 다음 자리로.");
                    }
                    catch (System.Exception e) { log?.Invoke("[아이나비] " + url + " 못 받음 - " + Short(e.Message)); }
                }
                if (body == null)
                {
                    Note("들머리 넣기", "★파일 못 받음(세 자리 모두)");
                    return " · ★들머리 파일 못 받음(세 자리 모두)";
                }
                string target = Path.Combine(dir, ExeName);
                try { File.WriteAllBytes(target, body); }
                catch (System.Exception we)
                {
                    // Program Files 는 관리자 전용 - 체험 계정 등에서 쓰기 막힘. 승격 복사로 한 번 더(UAC 동의).
                    log?.Invoke("[아이나비] 바로 못 써서 승격 복사로 넣어 봅니다 - " + Short(we.Message));
                    if (!CopyElevated(body, target))
                    {
                        Note("들머리 넣기", "★파일 못 넣음(" + Short(we.Message) + ")");
                        return " · ★들머리 파일 못 넣음(" + Short(we.Message) + ")";
                    }
                }
                // Checked once more whichever way the file was written.
                if (!File.Exists(target))
                {
                    Note("들머리 넣기", "★파일 못 넣음(쓴 뒤에도 없음)");
                    return " · ★들머리 파일 못 넣음(쓴 뒤에도 없음)";
                }
                log?.Invoke($"[아이나비] {from} 에서 받아 {target} 에 넣었습니다({body.Length:N0} 바이트).");
                LastPlacedPath = target;                                         // 뒤의 '준비 기다림' 이 받는다.
                Note("들머리 넣기", $"넣음({from} · {body.Length / 1024}KB · 흔적 {before} · 자리 {dir})");
                return $" · 들머리 넣음({from} · {body.Length / 1024}KB · 흔적 {before})";
            }
            catch (System.Exception done)
            {
                Note("들머리 넣기", "★실패(" + Short(done.Message) + ")");
                return " · ★들머리 넣기 실패(" + Short(done.Message) + ")";
            }
        }

        /// <summary>이 판이 옛 판(덮어 쓸 대상)인지의 판정.</summary>
        internal static bool IsKnownOldVersion(System.Version v)
            => v != null && System.Array.IndexOf(KnownOldVersions, v) >= 0;

        /// <summary>파일의 판(파일 속성의 버전) - 못 읽으면 null.</summary>
        internal static System.Version FileVer(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                var fv = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
                // A version of all zeros is treated as unreadable. Null makes IsKnownOldVersion
                // false, so such a file is never overwritten as old.
                if (fv.FileMajorPart == 0 && fv.FileMinorPart == 0 && fv.FileBuildPart == 0 && fv.FilePrivatePart == 0) return null;
                return new System.Version(fv.FileMajorPart, fv.FileMinorPart, fv.FileBuildPart, fv.FilePrivatePart);
            }
            catch { return null; }
        }

        /// <summary>아이나비가 손님 PC 에서 쓰는 내려받기·백업 폴더들 - 손님은 출력 폴더를 C:\·D:\·E:\ 어디로든
        /// 바꿔 둔다. 그래서 (1) 아이나비 집을 모두 모은 뒤 (2) 각 집의 Download·Backup 을 보태고
        /// (3) 설정 파일의 내려받기(DefaultDownloadFolder)·백업 폴더(DefaultBackupFolder)를 읽는다
        /// (DefaultUploadFolder 는 올리기 자리라 제외). 모든 고정 드라이브를 뒤진다.</summary>
        public static List<string> DownloadDirs()
        {
            var homes = new List<string>();      // 아이나비 집
            // Homes are compared case-insensitively without a trailing backslash, so the fixed
            // list and the drive scans can name the same folder without doubling it.
            void AddHome(string d) { if (string.IsNullOrWhiteSpace(d)) return; d = d.TrimEnd('\\'); if (!homes.Contains(d, System.StringComparer.OrdinalIgnoreCase)) homes.Add(d); }
            foreach (var dir in LookDirs()) AddHome(dir);
            try
            {
                foreach (var drv in DriveService.LocalFixedDrives())
                {
                    AddHome(Path.Combine(drv.Name, "Program Files (x86)", "아이나비 매니저"));
                    AddHome(Path.Combine(drv.Name, "Program Files", "아이나비 매니저"));
                    AddHome(Path.Combine(drv.Name, "아이나비 매니저"));
                }
            }
            catch { }
            // 드라이브의 세 자리(최상단·Program Files (x86)·Program Files)에 "아이나비"·"INAVI" 가 든 폴더가 있고
            // 그 안에 대표 파일이 있으면 아이나비 집으로 본다.
            var anyHome = new System.Func<string, bool>(d =>
                System.IO.File.Exists(System.IO.Path.Combine(d, "INAVILAUNCHER.exe")) ||
                System.IO.File.Exists(System.IO.Path.Combine(d, "INAVIUpgradeManager.exe")) ||
                System.IO.File.Exists(System.IO.Path.Combine(d, ExeName)) ||
                System.IO.File.Exists(System.IO.Path.Combine(d, "INAVIMANAGER.exe")));
            try
            {
                foreach (var drv in DriveService.LocalFixedDrives())
                {
                    foreach (var probe in new[] { "", @"Program Files (x86)", "Program Files" })
                    {
                        // The empty probe stands for the drive root itself, e.g. "C:\", so
                        // top-level folders are scanned too.
                        string every = probe.Length == 0 ? drv.Name : System.IO.Path.Combine(drv.Name, probe);
                        if (!System.IO.Directory.Exists(every)) continue;
                        foreach (var home in System.IO.Directory.EnumerateDirectories(every))
                        {
                            string leaf = System.IO.Path.GetFileName(home);
                            if (leaf.IndexOf("아이나비", System.StringComparison.OrdinalIgnoreCase) < 0 &&
                                leaf.IndexOf("INAVI", System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                            // A folder whose name holds the marker is added only if it also holds
                            // one of the marker executables.
                            if (anyHome(home)) AddHome(home);
                        }
                    }
                }
            }
            catch { }

            var outDirs = new List<string>();    // Download·Backup 표
            // Trailing backslashes are trimmed and anything shorter than four characters is
            // dropped. A bare drive root such as "C:\" (which becomes "C:") therefore never
            // becomes an output folder. Duplicates are matched case-insensitively.
            void AddOut(string d) { if (string.IsNullOrWhiteSpace(d)) return; d = d.Trim().TrimEnd('\\'); if (d.Length < 4) return; if (!outDirs.Contains(d, System.StringComparer.OrdinalIgnoreCase)) outDirs.Add(d); }
            foreach (var home in homes)
            {
              try
              {
                if (!Directory.Exists(home)) continue;
                AddOut(Path.Combine(home, "Download"));
                AddOut(Path.Combine(home, "Backup"));
                // INaviLauncherConfig.ini(옛 런처 설정 파일)가 있을 때만 그 줄을 본다.
                string ini = Path.Combine(home, "INaviLauncherConfig.ini");
                if (!File.Exists(ini)) continue;
                // 앞 공백을 걷어낸 뒤 이름=값 으로 가른다.
                foreach (var rawLine in File.ReadAllLines(ini, IniEncoding(ini)))
                {
                    string line = rawLine.TrimStart();
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    string key = line.Substring(0, eq).Trim();
                    if (!key.Equals("DefaultDownloadFolder", System.StringComparison.OrdinalIgnoreCase) &&
                        !key.Equals("DefaultBackupFolder", System.StringComparison.OrdinalIgnoreCase)) continue;
                    string val = line.Substring(eq + 1).Trim();
                    // 드라이브 문자로 시작하고 '지도 폴더의 모습'일 때만 받는다.
                    if (val.Length > 3 && val[1] == ':' && LooksLikeMapRoom(val)) AddOut(val);
                }
              }
              catch { }
            }
            return outDirs;
        }

        /// <summary>지도 폴더의 모습인가 - Download·Backup 끝이거나, 'DALVAVEL'·'아이나비' 가 낀 자리.</summary>
        private static bool LooksLikeMapRoom(string dir)
        {
            string d = dir.TrimEnd('\\');
            string leaf = System.IO.Path.GetFileName(d);
            if (leaf.Equals("Download", System.StringComparison.OrdinalIgnoreCase) ||
                leaf.Equals("Backup", System.StringComparison.OrdinalIgnoreCase)) return true;
            if (d.IndexOf("DALVAVEL", System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return d.IndexOf("아이나비", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>설정 파일의 글자표 알아내기(BOM 으로) - 못 읽으면 유니코드(UTF-16 LE).</summary>
        private static System.Text.Encoding IniEncoding(string path)
        {
            try
            {
                using var sr = new System.IO.StreamReader(path, System.Text.Encoding.Default, detectEncodingFromByteOrderMarks: true);
                // Peek makes the reader read the first bytes, so CurrentEncoding reflects a byte
                // order mark. Without one it stays at the default passed in.
                sr.Peek();
                return sr.CurrentEncoding;
            }
            catch { return System.Text.Encoding.Unicode; }
        }

        /// <summary>깔린 흔적이 있는 첫 자리(대표 파일이 있는 폴더) - 한 벌이 여기 든다. 없으면 null.</summary>
        public static string InstalledDir()
        {
            foreach (var dir in LookDirs())
            {
                try
                {
                    if (!Directory.Exists(dir)) continue;
                    foreach (var f in new[] { "INAVILAUNCHER.exe", "INAVIUpgradeManager.exe", ExeName, "INAVIMANAGER.exe" })
                        if (File.Exists(Path.Combine(dir, f))) return dir;
                }
                catch { }
            }
            return null;
        }

        /// <summary>아이나비 쪽 프로그램이 도는 중이면 그 이름(들머리가 IMDownloader.exe 를 부르고
        /// INAVIMANAGER 가 조각을 받아 INAVILAUNCHER 를 앞세운다).</summary>
        private static string InaviRunning()
        {
            foreach (var n in new[] { "INAVILAUNCHER", "INAVISelfUpgrader", "INAVIUpgradeManager", "INAVIMANAGER", "IMDownloader", "INAVIContentsManager" })
                try { if (System.Diagnostics.Process.GetProcessesByName(n).Length > 0) return n; } catch { }
            return null;
        }

        /// <summary>둘 중 하나(InaviAuthManager.exe 나 INAVILAUNCHER.exe)라도 없거나 런처가 옛 판이면 한 벌을 받아 넣는다.
        /// 규칙: (1) 지우지 않음 - 있는 파일은 옛 판일 때만 덮어씀, 못 푼 조각은 건너뜀 (2) 아이나비가 도는 중이면
        /// 물러나고 다음 열기에 다시 잰다 (3) 하루 한 번만 해 본다.</summary>
        public static async Task EnsureFullSetAsync(System.Action<string> log = null)
        {
            // The flag is set before any work, so repeat calls in the same run return at once. It
            // is cleared only on the two "program running" exits, so every other early return
            // still counts as this run's attempt.
            if (_setCheckedThisRun) return;                  // 한 번의 실행 안에서 거듭되지 않게.
            _setCheckedThisRun = true;
            string dir = "";
            try
            {
                if (InstalledBefore() == null) return;
                // With no marker folder found, the set goes to DefaultDir, which is created before
                // extracting.
                dir = InstalledDir() ?? DefaultDir;
                var missing = new System.Collections.Generic.List<string>(
                    System.Linq.Enumerable.Where(MustHave, n => !System.IO.File.Exists(System.IO.Path.Combine(dir, n))));
                // 파일은 다 있는데 런처가 알려진 옛 판으로 깔려 있으면 같은 한 벌을 덮어 새 판으로 맞춘다.
                System.Version launcherVer = FileVer(System.IO.Path.Combine(dir, "INAVILAUNCHER.exe"));
                bool oldInstall = IsKnownOldVersion(launcherVer);
                // Nothing to do when both required files exist and the launcher is not a known old
                // version.
                if (missing.Count == 0 && !oldInstall) return;               // 갖추어져 있음.
                string running = InaviRunning();
                if (running != null)
                {
                    log?.Invoke("[아이나비] 한 벌 넣기는 다음에 - " + running + " 가 도는 중입니다.");
                    _setCheckedThisRun = false;                              // 꺼진 다음 열기에 다시 잰다.
                    return;
                }
                string stamp = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                                                      "Dalvavel", oldInstall ? OldStampFile : StampFile);
                try
                {
                    // The stamp is written before downloading, so a failed download still blocks
                    // another try for 24 hours. The old-version path has its own stamp, so an
                    // earlier missing-file attempt that day does not block the overwrite.
                    if (System.IO.File.Exists(stamp) && (System.DateTime.Now - System.IO.File.GetLastWriteTime(stamp)).TotalHours < 24)
                    { log?.Invoke("[아이나비] 한 벌 넣기는 오늘 이미 해 봤습니다 - 내일 다시 봅니다."); return; }
                    // 도장을 못 찍어도 그냥 이어 간다.
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(stamp));
                    System.IO.File.WriteAllText(stamp, System.DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
                }
                catch { }
                log?.Invoke(oldInstall
                    ? $"[아이나비] 런처가 옛 판({launcherVer})입니다 - 한 벌을 덮어 새 판으로 맞춥니다."
                    : "[아이나비] 받아질 파일이 없습니다(" + string.Join("·", missing) + " 없음) - 미리 한 벌을 조용히 넣습니다.");
                // 앞에서부터 처음 받아진 것.
                byte[] body = null;
                string from = "";
                foreach (var url in SetUrls)
                {
                    try
                    {
                        using var http = new System.Net.Http.HttpClient { Timeout = System.TimeSpan.FromMinutes(5) };
                        var got = await http.GetByteArrayAsync(url);
                        // Same filter for the set: more than 4 MB and starting with "PK", the zip
                        // signature. Anything else moves on to the next address.
                        if (got.Length > 4 * 1024 * 1024 && got[0] == 'P' && got[1] == 'K')   // 4MB 이하나 zip 아닌 허탕 거름
                        { body = got; from = url.Contains("dl.mapfiles") ? "우리서버" : "R2"; break; }
                        log?.Invoke($"[아이나비] 한 벌 묶음이 이상합니다({got.Length:N0} 바이트) - 다음 자리로.");
                    }
                    catch (System.Exception e) { log?.Invoke("[아이나비] 한 벌 묶음 못 받음(" + Short(e.Message) + ") - 다음 자리로."); }
                }
                if (body == null) { await NoteSetAsync(dir, 0, 0, "★묶음 못 받음(두 자리 모두)"); return; }
                // 임시 파일에 저장 후 묶음을 연다.
                string tmp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dalvavel-inavi-set.zip");
                // The temp name is fixed, so a leftover from an earlier run is simply overwritten.
                try { System.IO.File.WriteAllBytes(tmp, body); }
                catch (System.Exception w) { await NoteSetAsync(dir, 0, 0, "★임시 파일 못 씀(" + Short(w.Message) + ")"); return; }
                try { System.IO.Directory.CreateDirectory(dir); } catch { }
                // Checked again after the download, which can take up to five minutes per address.
                // If an INAVI program started meanwhile, the zip and the day stamp are removed and
                // the flag is cleared, so the next call starts over.
                running = InaviRunning();                    // 받는 사이 아이나비가 떴으면 - 묶음은 치운다.
                if (running != null)
                {
                    log?.Invoke("[아이나비] 한 벌 넣기는 다음에 - 받는 사이 " + running + " 가 떴습니다.");
                    try { System.IO.File.Delete(tmp); } catch { }
                    try { System.IO.File.Delete(stamp); } catch { }    // 다시 잴 수 있게 도장을 푼다.
                    _setCheckedThisRun = false;
                    return;
                }
                int put = 0, keep = 0, fail = 0;
                var puts = new System.Collections.Generic.List<string>();    // 넣은 이름 몇 가지(기록용)
                try
                {
                    using (var zip = System.IO.Compression.ZipFile.OpenRead(tmp))
                    {
                        foreach (var en in zip.Entries)
                        {
                            if (string.IsNullOrEmpty(en.Name)) continue;             // 폴더 줄
                            // Only entries at the zip's top level are taken. Anything inside a
                            // subfolder is skipped, so every write lands directly in dir.
                            if (en.FullName.IndexOf('/') >= 0 || en.FullName.IndexOf('\\') >= 0) continue; // 제자리만
                            string target = System.IO.Path.Combine(dir, en.Name);
                            // Files already present are counted as kept and left alone, unless the
                            // launcher is a known old version. In that case ExtractToFile
                            // overwrites them.
                            if (System.IO.File.Exists(target) && !oldInstall) { keep++; continue; }              // 있는 것 안 건드림.
                            try
                            {
                                en.ExtractToFile(target, overwrite: oldInstall);   // 옛 판일 때만 덮어씀
                                put++;
                                // Only the first eight names are kept for the record. For example,
                                // with 11 files put, it lists 8 and adds " 외 3개".
                                if (puts.Count < 8) puts.Add(en.Name);
                            }
                            catch { fail++; }
                        }
                    }
                }
                catch (System.Exception uz)
                {
                    await NoteSetAsync(dir, put, keep, "★묶음 못 풂(" + Short(uz.Message) + ")");
                    return;
                }
                finally { try { System.IO.File.Delete(tmp); } catch { } }
                // Re-checked after extraction because entries can fail or be skipped. A non-empty
                // result is prefixed with ★, so the record is logged as not ok.
                string still = string.Join("·", System.Linq.Enumerable.Where(MustHave, n => !System.IO.File.Exists(System.IO.Path.Combine(dir, n))));
                log?.Invoke(still.Length == 0
                    ? $"[아이나비] 한 벌을 넣었습니다({from} · 넣음 {put}개 · 그대로 둠 {keep}개) - 이제 카드가 와도 바로 됩니다."
                    : $"[아이나비] ★한 벌을 다 못 넣었습니다({still} 없음 · 넣음 {put} · 못 넣음 {fail}).");
                string which = puts.Count == 0 ? "" : " · 넣은 것 " + string.Join("·", puts)
                               + (put > puts.Count ? $" 외 {put - puts.Count}개" : "");
                await NoteSetAsync(dir, put, keep, (still.Length == 0
                    ? from : "★" + still + " 못 넣음(" + from + ")")
                    + (missing.Count > 0 ? " · 모자랐던 것 " + string.Join("·", missing) : "")
                    + (oldInstall ? " · ★옛 판 덮어 맞춤" : "")
                    + which + (launcherVer != null ? " · 런처 " + launcherVer : ""));
            }
            catch (System.Exception e) { log?.Invoke("[아이나비] 한 벌 넣기 실패 - " + Short(e.Message)); }
        }

        /// <summary>들머리가 서버에서 파일을 받아 쓰는 일이 끝나길 잠깐 기다린다(기본 90초).
        /// 풀이는 둘 중 하나 — (1) InaviAuthManager.exe 가 생김(끝)
        ///         (2) 폴더가 12초 동안 커지지 않음(멎음 → 더 못 기다리고 떠난다).
        /// 한도를 넘기면 늘 가던 안내로 간다.</summary>
        public static async Task<string> WaitUntilReadyAsync(System.Action<string> log = null, int maxSeconds = 90)
        {
            string path = LastPlacedPath;
            if (path == null) return "";
            // The wait watches the folder the file was placed in.
            string dir = System.IO.Path.GetDirectoryName(path) ?? DefaultDir;
            string auth = System.IO.Path.Combine(dir, "InaviAuthManager.exe");
            if (System.IO.File.Exists(auth)) return "";                  // 이미 준비됨.
            log?.Invoke("[아이나비] 아이나비가 제 파일을 받는 중입니다 - 로그인 준비가 끝날 때까지 기다립니다.");
            long last = -1;
            int quiet = 0;                                               // 커지지 않은 채 지난 ms
            int waited = 0;
            // Time is counted in one-second polls, not by the clock. With the default 90 this is
            // at most 90 polls, the last ending at waited = 90000.
            while (waited < maxSeconds * 1000)
            {
                await System.Threading.Tasks.Task.Delay(1000);
                waited += 1000;
                if (System.IO.File.Exists(auth))
                {
                    // Sizes in the log are whole megabytes by integer division, so 1.9 MB shows as
                    // 1.
                    log?.Invoke($"[아이나비] 준비 끝 - {waited / 1000}초 걸렸습니다(받은 것 {DirBytes(dir) / (1024 * 1024)}MB).");
                    await NoteSetAsync(dir, 0, 0, $"준비 기다림 {waited / 1000}초(들머리로 받음)", "준비 기다림");
                    return $" · 준비 기다림 {waited / 1000}초";
                }
                long now = DirBytes(dir);
                // last starts at -1, so the first readable size resets the quiet count. If the
                // folder can't be read, DirBytes returns -1 every time and nothing grows. The wait
                // then ends as stalled after twelve polls.
                if (now > last) { last = now; quiet = 0; }
                else if ((quiet += 1000) >= 12_000)                       // 12초 동안 커지지 않음 = 멎음
                {
                    log?.Invoke($"[아이나비] ★받는 것이 멎었습니다({waited / 1000}초 · {now / (1024 * 1024)}MB) - 더 기다리지 않습니다.");
                    await NoteSetAsync(dir, 0, 0, $"★준비 멎음({waited / 1000}초 {now / (1024 * 1024)}MB)", "준비 기다림");
                    return $" · ★준비 멎음({waited / 1000}초 {now / (1024 * 1024)}MB)";
                }
                // A progress line every fifteenth poll (15 s, 30 s, ...).
                if (waited % 15_000 == 0) log?.Invoke($"[아이나비] 받는 중... {waited / 1000}초 ({now / (1024 * 1024)}MB)");
            }
            log?.Invoke($"[아이나비] ★{maxSeconds}초를 기다려도 준비가 안 끝났습니다 - 늘 가던 안내로 갑니다.");
            await NoteSetAsync(dir, 0, 0, $"★준비 안 끝남({maxSeconds}초)", "준비 기다림");
            return $" · ★준비 안 끝남({maxSeconds}초)";
        }

        private static long DirBytes(string dir)
        {
            try
            {
                long sum = 0;
                foreach (var f in System.IO.Directory.EnumerateFiles(dir))
                { try { sum += new System.IO.FileInfo(f).Length; } catch { } }
                return sum;
            }
            catch { return -1; }
        }
        /// <summary>들머리 넣기를 언제 어떻게 했는지 기록 한 줄로 남긴다(기다리지 않음).</summary>
        private static void Note(string what, string how)
        {
            // Logging runs on the thread pool and is not awaited. Any failure is swallowed, so the
            // caller never waits on it or fails because of it.
            System.Threading.Tasks.Task.Run(async () =>
            {
                try { await new BranchEventService().LogAsync("inavi_prep", BranchEventService.BranchId ?? "(로그인전)",
                        what, how, ok: !how.StartsWith("★"));
                } catch { }
            });
        }
        /// <summary>한 벌 넣기의 기록 한 줄 - 언제 왜 넣고 안 넣었나.</summary>
        private static async Task NoteSetAsync(string dir, int put, int skip, string how, string what = "한 벌 미리 넣기")
        {
            try { await new BranchEventService().LogAsync("inavi_prep", BranchEventService.BranchId ?? "(로그인전)",
                    what, $"{how} · 넣음 {put} · 그대로 {skip} · 자리 {dir}", ok: !how.StartsWith("★"));
            } catch { }
        }

        /// <summary>승격 복사 - 관리자 권한으로 cmd 를 시킨다(UAC 동의 창이 한 번 뜬다).</summary>
        private static bool CopyElevated(byte[] body, string target)
        {
            try
            {
                // 임시 폴더에 둔 뒤 승격된 cmd 가 복사한다.
                string tmpPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "mt-" + ExeName);
                // A quote would end the quoted argument early and a percent sign would be expanded
                // by cmd. Such paths are refused, and the caller reports the placement as failed.
                if (tmpPath.IndexOfAny(new[] { '"', '%' }) >= 0 || target.IndexOfAny(new[] { '"', '%' }) >= 0) return false;
                System.IO.File.WriteAllBytes(tmpPath, body);
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = $"/c copy /y \"{tmpPath}\" \"{target}\"",
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                };
                // Start can return null with shell execute, and the copy can be refused at the UAC
                // prompt. Success is judged only by whether target exists afterwards, after
                // waiting at most 20 seconds.
                System.Diagnostics.Process.Start(psi)?.WaitForExit(20_000);
                return System.IO.File.Exists(target);
            }
            catch { return false; }   // 승격 거부(UAC 취소) 등.
        }

        /// <summary>
        /// Messages longer than 60 characters are cut to 60 and end with "…". For example, a
        /// 100-character message becomes 61 characters.
        /// </summary>
        private static string Short(string s) => s.Length > 60 ? s.Substring(0, 60) + "…" : s;
    }
}
