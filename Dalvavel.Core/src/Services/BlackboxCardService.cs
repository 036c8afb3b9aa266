/*
 * Reads a dashcam SD card so a caller can choose a viewer and play its front and rear footage.
 * Brand detection and the shortcut and installer lookups work on a list of top-level entry names
 * in which directories end in a backslash. Installed viewers and VLC are found through Windows
 * registry keys, and VLC or ffmpeg is downloaded when missing. ScanVideos walks the drive and
 * fills each BlackboxVideoItem using ParseTimeFromName, ClassifyKind and ReadChannel; LinkPairs
 * must then run on the collected list to join front and rear files. CountVideoTracks and HasAudio
 * read RIFF stream headers or the MP4 box tree to tell one-channel files from two-channel ones and
 * silent files from ones with sound.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace Dalvavel.Core.Services;

/// <summary>
/// 블랙박스 SD카드 보기의 판정·집계 로직.
/// 카드 내용으로 브랜드를 판정하고, 뷰어·VLC·ffmpeg 를 찾거나 받고, 영상 파일을 탐색하고,
/// 전방/후방 짝을 묶는다(이름 패턴 F/R, 숫자 채널 0/1/2).
/// </summary>
public static class BlackboxCardService
{
    /// <summary>
    /// EnsureVlcAsync downloads this fixed installer and runs it with /S, so it must point to an
    /// installer that accepts that switch.
    /// </summary>
    public const string VlcDownloadUrl = "https://downloads.example/tools/vlc-3.0.23-win64.exe";


    /// <summary>
    /// 최상위 항목들로 브랜드를 판정한다 — 아이로드=.driving_text·rec2_/mot2_/imp2_*.avi, 팅크웨어=.twsys,
    /// 넥시안=backBBinfo.cfg, 그 밖에는 파일명의 브랜드명, 마지막으로 폴더 구성.
    /// </summary>
    public static string? IdentifyBrand(List<string> topEntries)
    {
        // Entries are checked in list order and the first match wins, so a brand word in an early
        // file name can decide the brand before a later marker folder is reached.
        foreach (var item in topEntries)
        {
            // A trailing backslash is the only sign of a directory; any entry without one is
            // treated as a file.
            var isDir = item.EndsWith('\\');
            // The range drops the backslash, so ".TWSYS\" becomes ".twsys" before the comparisons
            // below.
            var lower = (isDir ? item[..^1] : item).ToLowerInvariant();
            if (isDir && lower == ".driving_text") return "아이로드";
            if (isDir && lower == ".twsys") return "팅크웨어(아이나비)";
            if (!isDir)
            {
                // Brand words in the name are tested before the fixed config name and the avi
                // prefixes, so a file whose name holds a brand word and also ends like the config
                // file gets its label from BrandFromFileName.
                var byName = BrandFromFileName(lower);
                if (byName != null) return byName;
                if (lower == "backbbinfo.cfg") return "넥시안";
                // Both the prefix and the ".avi" ending must be present, e.g. "rec2_0001.avi".
                if ((lower.StartsWith("rec2_") || lower.StartsWith("mot2_") || lower.StartsWith("imp2_")) && lower.EndsWith(".avi"))
                    return "아이로드";
            }
        }
        // Reached only when no single entry matched; the folder-set test is the last resort and
        // gives null if it fails.
        return BrandFromFolderSet(topEntries);
    }

    /// <summary>아이로드 보조 지문 — 폴더트리 Data/Locker/Manual/Config/Update + Viewer.exe.</summary>
    private static string? BrandFromFolderSet(List<string> topEntries)
    {
        // Case-insensitive, so "DATA\" and "Data\" count as the same folder.
        var dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool viewer = false;
        foreach (var item in topEntries)
        {
            // Directory names are stored without the backslash; files other than viewer.exe are
            // ignored.
            if (item.EndsWith('\\')) dirs.Add(item[..^1]);
            else if (string.Equals(item, "viewer.exe", StringComparison.OrdinalIgnoreCase)) viewer = true;
        }
        // All five folders and viewer.exe must be present together; if any one is missing the
        // result is null.
        return viewer && dirs.Contains("Data") && dirs.Contains("Locker") && dirs.Contains("Manual") &&
               dirs.Contains("Config") && dirs.Contains("Update")
            ? "아이로드" : null;
    }

    /// <summary>
    /// Expects a name that is already lower-case; the first keyword found decides, so the order of
    /// checks settles names that hold two brand words.
    /// </summary>
    private static string? BrandFromFileName(string lowerName)
    {
        if (lowerName.Contains("iroad")) return "아이로드";
        if (lowerName.Contains("nexian")) return "넥시안";
        if (lowerName.Contains("thinkware")) return "팅크웨어(아이나비)";
        if (lowerName.Contains("finevu")) return "파인뷰";
        if (lowerName.Contains("blackvue")) return "블랙뷰";
        if (lowerName.Contains("urive")) return "유라이브";
        if (lowerName.Contains("gnet")) return "지넷";
        return null;
    }

    /// <summary>카드에 든 뷰어 바로가기(.url) 파일명. 없으면 null.</summary>
    public static string? FindViewerShortcut(List<string> topEntries)
    {
        // Any .url entry containing "view" qualifies, which also covers "viewer"; the first such
        // entry in list order is returned.
        return topEntries.FirstOrDefault(e => !e.EndsWith('\\') &&
            e.EndsWith(".url", StringComparison.OrdinalIgnoreCase) &&
            (e.Contains("viewer", StringComparison.OrdinalIgnoreCase) ||
             e.Contains("view", StringComparison.OrdinalIgnoreCase) ||
             BrandFromFileName(e.ToLowerInvariant()) != null));
    }

    /// <summary>브랜드의 공식 뷰어 받기 페이지. 모르면 null.</summary>
    public static string? ViewerDownloadPage(string? brand)
    {
        // Keys are the exact labels IdentifyBrand returns; any other label or null gives null.
        return brand switch
        {
            "아이로드" => "https://iroad.kr/support/download/",
            "팅크웨어(아이나비)" => "https://www.inavi.com/upgrades/blackboxinfo/",
            "파인뷰" => "https://www.fine-drive.com/custcenter/player.do?method=sboard&return_name=player_download&board_code=0080",
            _ => null,
        };
    }

    /// <summary>브랜드 뷰어가 PC 에 깔려 있으면 (표시명, EXE 경로), 없으면 null.</summary>
    public static (string Name, string Exe)? FindInstalledViewer(string? brand)
    {
        // Keywords a DisplayName must contain; an unknown or null brand gives an empty array and
        // an immediate null.
        string[] kw = brand switch
        {
            "아이로드" => ["iroad", "xview"],
            "넥시안" => ["nexian"],
            "팅크웨어(아이나비)" => ["thinkware"],
            "파인뷰" => ["finevu"],
            "블랙뷰" => ["blackvue"],
            "유라이브" => ["urive"],
            "지넷" => ["gnet"],
            _ => [],
        };
        if (kw.Length == 0) return null;
        // Roots are searched in the order 64-bit machine, 32-bit machine, current user, and the
        // first entry that resolves to an existing exe wins.
        foreach (var root in EnumUninstallRoots())
        {
            try
            {
                // Each root is disposed after its scan, including when a match returns from inside
                // the loop.
                using (root)
                    foreach (var name in root.GetSubKeyNames())
                    {
                        // A subkey that throws is skipped, so one unreadable entry does not stop
                        // the search.
                        try
                        {
                            using var sub = root.OpenSubKey(name);
                            var display = sub?.GetValue("DisplayName") as string ?? "";
                            var l = display.ToLowerInvariant();
                            // An entry needs a brand keyword plus one viewer-like word ("view",
                            // "player", "dash" or "뷰어"); a DisplayName with the keyword but none
                            // of these words is skipped.
                            if (l.Length == 0 || !kw.Any(l.Contains) || (!l.Contains("view") && !l.Contains("player") && !l.Contains("dash") && !display.Contains("뷰어")))
                                continue;
                            // A matching entry that yields no exe is passed over and the search
                            // goes on.
                            var exe = ResolveViewerExe(sub);
                            if (exe != null) return (display, exe);
                        }
                        catch { }
                    }
            }
            catch { }
        }
        return null;
    }

    /// <summary>제어판 "프로그램 추가/삭제" 의 Uninstall 키들을 연다(64 비트 우선). 호출자가 닫는다.</summary>
    private static IEnumerable<RegistryKey> EnumUninstallRoots()
    {
        // Keys that are absent or fail to open are left out, so the list holds between zero and
        // three keys.
        var list = new List<RegistryKey>();
        // Runs one open delegate and adds its key only when it is non-null; any exception is
        // swallowed.
        void adk(Func<RegistryKey?> open) { try { if (open() is { } k) list.Add(k); } catch { } }
        adk(() => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"));
        adk(() => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"));
        adk(() => Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"));
        return list;
    }

    /// <summary>뷰어 EXE 경로를 레지스트리에서 푼다 — DisplayIcon 우선, 없으면 InstallLocation 의 실행 파일 추정.</summary>
    private static string? ResolveViewerExe(RegistryKey? sub)
    {
        // DisplayIcon often has the form "path",index; splitting at the comma and trimming quotes
        // leaves the bare path, e.g. "\"C:\V\v.exe\",0" becomes C:\V\v.exe.
        var icon = (sub?.GetValue("DisplayIcon") as string ?? "").Split(',')[0].Trim().Trim('"');
        // Icons whose file name contains "unins" are rejected, so an uninstaller is never returned
        // as the viewer.
        if (icon.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(icon) &&
            !Path.GetFileName(icon).Contains("unins", StringComparison.OrdinalIgnoreCase))
            return icon;
        // Fallback when the icon gives no usable exe; an empty or missing install folder gives
        // null.
        var loc = (sub?.GetValue("InstallLocation") as string ?? "").Trim().Trim('"');
        if (loc.Length == 0 || !Directory.Exists(loc)) return null;
        try
        {
            // Searches the install folder recursively and returns the first exe with "view" or
            // "player" in its name and no "unins"; enumeration errors give null.
            return Directory.EnumerateFiles(loc, "*.exe", SearchOption.AllDirectories)
                .Where(f => f.Length - loc.Length < 80)
                .FirstOrDefault(f =>
                {
                    var n = Path.GetFileNameWithoutExtension(f).ToLowerInvariant();
                    return (n.Contains("view") || n.Contains("player")) && !n.Contains("unins");
                });
        }
        catch { return null; }
    }

    /// <summary>
    /// VLC 가 있는 자리를 찾는다 — 레지스트리(VideoLAN\VLC 의 InstallDir, 64/32 비트 뷰 둘 다)가
    /// 1순위, 없으면 기본 자리(Program Files\VideoLAN\VLC). 없으면 null.
    /// </summary>
    public static string? FindVlc()
    {
        // The 64-bit view is read first; if its InstallDir holds no vlc.exe, the 32-bit view is
        // tried.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view)
                    .OpenSubKey(@"SOFTWARE\VideoLAN\VLC");
                if (k?.GetValue("InstallDir") is string d)
                {
                    var exe = Path.Combine(d, "vlc.exe");
                    if (File.Exists(exe)) return exe;
                }
            }
            catch { }
        }
        // Fallback to the standard install folders when the registry gives nothing usable.
        foreach (var p in new[] { @"C:\Program Files\VideoLAN\VLC\vlc.exe", @"C:\Program Files (x86)\VideoLAN\VLC\vlc.exe" })
            if (File.Exists(p)) return p;
        return null;
    }

    /// <summary>
    /// VLC 가 없으면 설치 파일을 받아 조용히 설치한다(64비트 윈도우만).
    /// 실패하면 null.
    /// </summary>
    public static async Task<string?> EnsureVlcAsync(Action<string>? log = null)
    {
        // An existing install is returned at once, with no download.
        var vlc = FindVlc();
        if (vlc != null) return vlc;
        // The installer is 64-bit, so on 32-bit Windows the install is skipped and null is
        // returned.
        if (!Environment.Is64BitOperatingSystem)
        {
            log?.Invoke("[블랙박스 영상] 32비트 윈도우라 VLC 자동 설치를 건너뜁니다.");
            return null;
        }
        // Fixed temp name; the finally block deletes it whether the install succeeds or fails.
        var tmp = Path.Combine(Path.GetTempPath(), "dalvavel-vlc-setup.exe");
        try
        {
            log?.Invoke("[블랙박스 영상] 전후방이 한 파일에 든 영상입니다 - VLC 를 받는 중입니다 (43MB).");
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            // ResponseHeadersRead lets the body stream to disk rather than being buffered whole in
            // memory.
            using var res = await http.GetAsync(VlcDownloadUrl, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            res.EnsureSuccessStatusCode();
            using (var src = await res.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var dst = File.Create(tmp))
                await src.CopyToAsync(dst).ConfigureAwait(false);
            log?.Invoke("[블랙박스 영상] VLC 를 설치하는 중입니다. 잠시 기다려 주세요.");
            // /S runs the installer silently, and no console window is shown.
            var psi = new ProcessStartInfo(tmp) { Arguments = "/S", UseShellExecute = false, CreateNoWindow = true };
            // Waits for the installer to exit so the lookup below sees the finished install; if
            // Process.Start returns null there is nothing to wait for.
            using (var p = Process.Start(psi)) { if (p != null) await p.WaitForExitAsync().ConfigureAwait(false); }
            // The result comes from a fresh lookup, not from the installer's exit code, so null
            // means vlc.exe was still not found.
            vlc = FindVlc();
            log?.Invoke(vlc != null ? "[블랙박스 영상] VLC 설치를 마쳤습니다." : "[블랙박스 영상] VLC 를 깔았는데 실행 파일을 못 찾습니다.");
            return vlc;
        }
        catch (Exception ex)
        {
            // Any download or install failure is logged and reported as null rather than thrown.
            log?.Invoke("[블랙박스 영상] VLC 자동 설치 실패: " + ex.Message);
            return null;
        }
        finally
        {
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
        }
    }

    /// <summary>
    /// 전후방이 한 파일에 든 영상을 채널별로 나눌 ffmpeg 를 준비한다.
    /// 한 번 받아 %AppData%\Dalvavel\tools 에 둔다 — 미러(tools/ffmpeg.exe)를 차례로 시도한다.
    /// 실패하면 null.
    /// </summary>
    public static async Task<string?> EnsureFfmpegAsync(Action<string>? log = null)
    {
        // Kept under roaming AppData so later calls reuse the same copy.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dalvavel", "tools");
        var exe = Path.Combine(dir, "ffmpeg.exe");
        try
        {
            // A file over 50 MB counts as ready; a smaller or missing one is downloaded again.
            if (File.Exists(exe) && new FileInfo(exe).Length > 50L * 1024 * 1024) return exe;
            log?.Invoke("[블랙박스 영상] 전후방을 가르는 도구를 받는 중입니다 (98MB, 한 번만).");
            System.IO.Directory.CreateDirectory(dir);
            // The download is written to ".part" and moved into place only after a full copy, so a
            // half-written file never sits under the final name.
            var tmp = exe + ".part";
            bool got = false;
            Exception? lastError = null;
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) })
            {
                // Mirrors are tried in the order MirrorUrlsOf returns them, and the first complete
                // download ends the loop.
                foreach (var url in DriveFileInstallService.MirrorUrlsOf("tools/ffmpeg.exe"))
                {
                    try
                    {
                        using var res = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
                        res.EnsureSuccessStatusCode();
                        // An HTML body means the mirror sent a page instead of the file; throwing
                        // moves on to the next mirror.
                        if ((res.Content.Headers.ContentType?.MediaType ?? "").Contains("text/html", StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("파일 자리에 HTML 이 왔다 (없는 파일) : " + url);
                        using (var src = await res.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var dst = File.Create(tmp))
                            await src.CopyToAsync(dst).ConfigureAwait(false);
                        got = true;
                        // Clears errors from earlier mirrors once one succeeds.
                        lastError = null;
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Only the latest mirror's error is kept, for the log message if every
                        // mirror fails.
                        lastError = ex;
                    }
                }
            }
            // Passes the last mirror's error, or a generic one when the mirror list was empty, to
            // the outer catch.
            if (!got) throw lastError ?? new Exception("도구를 어디에서도 받지 못했습니다.");
            // overwrite replaces any short or broken ffmpeg.exe left from an earlier attempt.
            File.Move(tmp, exe, overwrite: true);
            log?.Invoke("[블랙박스 영상] 도구 준비 끝.");
            return exe;
        }
        catch (Exception ex)
        {
            // Every failure, including the move, ends here as a log line and null.
            log?.Invoke("[블랙박스 영상] 도구 받기 실패: " + ex.Message);
            return null;
        }
    }

    /// <summary>카드에 든 뷰어 설치 파일(*.exe) — viewer/player/setup/install 또는 브랜드명이 이름에 든 것. 없으면 null.</summary>
    public static string? FindViewerInstaller(List<string> topEntries)
    {
        // Works like FindViewerShortcut but for .exe entries; the first match in list order wins,
        // and a name that only contains "setup" or "install" qualifies even with no brand word.
        return topEntries.FirstOrDefault(e => !e.EndsWith('\\') &&
            e.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) &&
            (e.Contains("viewer", StringComparison.OrdinalIgnoreCase) ||
             e.Contains("player", StringComparison.OrdinalIgnoreCase) ||
             e.Contains("setup", StringComparison.OrdinalIgnoreCase) ||
             e.Contains("install", StringComparison.OrdinalIgnoreCase) ||
             BrandFromFileName(e.ToLowerInvariant()) != null));
    }

    // ───── 영상 파일 탐색 ─────

    // 블랙박스 영상으로 보는 확장자.
    private static readonly string[] VideoExts = { ".avi", ".mp4", ".mov", ".mkv", ".ts", ".rim" };

    /// <summary>
    /// 드라이브를 얕게(깊이4) 뒤져 블랙박스 영상 후보를 모은다 — 영상 확장자이고 크기가 0 이 아닌 파일.
    /// index.rim(모션인덱스 바이너리)은 제외한다. 찾은 것은 onFound로 흘려 보낸다. 3000개에서 멈춘다.
    /// 반환 = 찾은 파일 수.
    /// </summary>
    public static int ScanVideos(string driveRoot, Action<BlackboxVideoItem> onFound, CancellationToken ct)
    {
        // Counts items passed to onFound; this count is also what the 3000 cap checks.
        int found = 0;
        // An explicit stack gives a depth-first walk without recursion; each entry carries its
        // depth below driveRoot.
        var stack = new Stack<(string dir, int depth)>();
        stack.Push((driveRoot, 0));
        // Stops on an empty stack, on cancellation, or at 3000 items, whichever comes first; an
        // early stop returns a partial count.
        while (stack.Count > 0 && !ct.IsCancellationRequested && found < 3000)
        {
            var (dir, depth) = stack.Pop();
            // Subfolders are pushed only from depths 0 to 3, so the deepest folders read are at
            // depth 4, and their files are still scanned.
            if (depth < 4)
            {
                try
                {
                    // 시스템 폴더(System Volume Information 등 접근 거부 폴더)는 내려가지 않는다.
                    foreach (var sub in Directory.EnumerateDirectories(dir))
                    {
                        // These three names are skipped in any letter case; all other subfolders
                        // are queued.
                        var name = Path.GetFileName(sub);
                        if (name.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase) ||
                            name.Equals("$RECYCLE.BIN", StringComparison.OrdinalIgnoreCase) ||
                            name.Equals("LOST.DIR", StringComparison.OrdinalIgnoreCase)) continue;
                        // Pushed in enumeration order, so they are popped in reverse, and onFound
                        // calls follow that order.
                        stack.Push((sub, depth + 1));
                    }
                }
                catch { /* 접근 거부 폴더는 건넌다 */ }
            }

            IEnumerable<string> files;
            // ToArray forces the listing here, so an access error lands in this catch and the
            // folder's files are skipped.
            try { files = Directory.EnumerateFiles(dir).ToArray(); }
            catch { continue; }

            foreach (var path in files)
            {
                // Checked for each file, so cancellation and the cap take effect partway through a
                // folder.
                if (ct.IsCancellationRequested || found >= 3000) break;
                // 확장자·이름 검사부터 — FileInfo 는 그 뒤에 만든다.
                if (!VideoExts.Contains(Path.GetExtension(path).ToLowerInvariant())) continue;
                // index.rim is excluded by name even though .rim counts as a video extension.
                if (Path.GetFileName(path).Equals("index.rim", StringComparison.OrdinalIgnoreCase)) continue;
                // If anything in the try below throws, the file is skipped and not counted.
                var item = new BlackboxVideoItem { FullPath = path };
                try
                {
                    var fi = new FileInfo(path);
                    if (fi.Length == 0) continue; // 크기 없는 자리표시 파일 제외
                    item.SizeBytes = fi.Length;
                    // Path relative to the drive root with leading backslashes removed, e.g. root
                    // "E:\" and "E:\Event\a.avi" give "Event\a.avi"; ClassifyKind reads this
                    // value.
                    item.RelPath = path.Length > driveRoot.Length ? path[driveRoot.Length..].TrimStart('\\') : path;
                    // 촬영 시각: 파일명에서(D20240817222415·20240817_222415 등) — 복사가 수정일을 바꾸므로 파일명이 우선
                    item.Time = ParseTimeFromName(Path.GetFileNameWithoutExtension(path)) ?? fi.LastWriteTime;
                    // Kind must be set before ReadChannel, because the PairKey starts with it.
                    item.Kind = ClassifyKind(item.RelPath);
                    (item.Channel, item.PairKey) = ReadChannel(Path.GetFileNameWithoutExtension(path), item.Kind);
                }
                catch { continue; }
                // Counted only after every field is filled.
                found++;
                onFound(item);
            }
        }
        return found;
    }

    /// <summary>경로에서 종류 추정 — 이벤트 > 주차 > 주행 키워드, 없으면 기타.</summary>
    private static string ClassifyKind(string relPath)
    {
        // The whole relative path is searched, so folder names count as well as the file name; the
        // "imp", "mot", "rec" and "inf" prefixes are tested on the file name only.
        var l = relPath.ToLowerInvariant();
        var name = Path.GetFileName(l);
        // Event keywords are checked first, so "event\park_01.mp4" becomes 이벤트 rather than 주차.
        if (l.Contains("event") || l.Contains("evt") || l.Contains("shock") || l.Contains("impact") ||
            name.StartsWith("imp") || l.Contains("이벤트") || l.Contains("충격") || l.Contains("emergency"))
            return "이벤트";
        if (l.Contains("parking") || l.Contains("park") || l.Contains("motion") || name.StartsWith("mot") || l.Contains("주차"))
            return "주차";
        // For example "Normal\0001.avi" gives 주행; a path matching none of the three groups gives
        // 기타.
        if (l.Contains("driving") || l.Contains("normal") || l.Contains("cont") || name.StartsWith("rec") ||
            name.StartsWith("inf") || l.Contains("상시") || l.Contains("일반") || l.Contains("주행"))
            return "주행";
        return "기타";
    }

    /// <summary>파일명(확장자 제외)에서 전후방 채널과 PairKey 를 뽑는다. 못 뽑으면 빈 값.</summary>
    public static (string channel, string pairKey) ReadChannel(string fileNameNoExt, string kind)
    {
        // An empty name gives an empty channel and key, which LinkPairs ignores.
        if (string.IsNullOrEmpty(fileNameNoExt)) return ("", "");
        var tok = fileNameNoExt.Split('_');
        // ① '_' 로 나뉜 단독 F/R 토큰 — 예: 20240817_222415_F.
        for (int i = 1; i < tok.Length; i++)
        {
            // Scanning starts at index 1, so a single letter in the first token is never read as a
            // channel; only a one-character F or R token, in either case, counts.
            if (tok[i].Length != 1) continue;
            var k = char.ToUpperInvariant(tok[i][0]);
            if (k != 'F' && k != 'R') continue;
            // The key is the name with the channel token removed, so 20240817_222415_F and
            // 20240817_222415_R both give kind|20240817_222415.
            var rest = new List<string>(tok);
            rest.RemoveAt(i);
            // PairKey 는 갈래(종류)마다 — 이벤트·주차·주행을 한 짝으로 묶으면 안 된다.
            return (k == 'F' ? "전방" : "후방", kind + "|" + string.Join("_", rest).ToLowerInvariant());
        }
        // ② 파일명 맨 앞 영문 3자 + 채널 숫자 0/1/2, 그 뒤에 날짜가 붙는 것.
        if (fileNameNoExt.Length >= 4 && char.IsLetter(fileNameNoExt[0]) && char.IsLetter(fileNameNoExt[1]) &&
            char.IsLetter(fileNameNoExt[2]) && char.IsDigit(fileNameNoExt[3]))
        {
            // Needs a date in the name; e.g. "REC120240817222415" parses to 2024-08-17 22:24:15
            // and gives 숫자1 with key kind|rec|20240817222415. A name with three letters and a
            // digit always ends in this branch, so rules ③ and ④ are not tried for it.
            var dig = ParseTimeFromName(fileNameNoExt);
            if (dig == null) return ("", "");
            var d = fileNameNoExt[3];
            // Digits other than 0, 1 or 2 give empty values.
            if (d != '0' && d != '1' && d != '2') return ("", "");
            var pre = fileNameNoExt[..3].ToLowerInvariant();
            // The key is built from the prefix and the parsed time, with the channel digit left
            // out, so REC1… and REC2… files with the same time share a key.
            return ($"숫자{d}", kind + "|" + pre + "|" + dig.Value.ToString("yyyyMMddHHmmss"));
        }
        // ③ 숫자 바로 뒤 파일명 맨 끝 F/R — 예: A_20250624101129F.
        var last = char.ToUpperInvariant(fileNameNoExt[^1]);
        // A final F or R right after a digit; "A_20250624101129F" gives 전방 with key
        // kind|a_20250624101129.
        if ((last == 'F' || last == 'R') && fileNameNoExt.Length >= 2 && char.IsDigit(fileNameNoExt[^2]))
            return (last == 'F' ? "전방" : "후방", kind + "|" + fileNameNoExt[..^1].ToLowerInvariant());
        // ④ 마지막 '_' 뒤 영문 + 채널 숫자 0/1/2.
        var us = fileNameNoExt.LastIndexOf('_');
        // Needs an underscore that is not the last character.
        if (us >= 0 && us + 1 < fileNameNoExt.Length)
        {
            var tailOrig = fileNameNoExt[(us + 1)..];
            // The tail after it must be 2 to 5 characters long and end in 0, 1 or 2.
            if (tailOrig.Length >= 2 && tailOrig.Length <= 5 && tailOrig[^1] >= '0' && tailOrig[^1] <= '2')
            {
                var tail = tailOrig;
                // Every character before the digit must be a letter; "20240817_222415_CH1" gives
                // 숫자1 with key kind|20240817_222415_ch.
                if (tail[..^1].All(char.IsLetter))
                    return ($"숫자{tailOrig[^1]}", kind + "|" + fileNameNoExt[..^1].ToLowerInvariant());
            }
        }
        // No rule matched, so the file takes no part in pairing.
        return ("", "");
    }

    /// <summary>MP4/MOV 최상위 박스에서 moov 를 찾아 핸들러가 handler 인 trak 수를 센다. 못 찾으면 -1.</summary>
    private static int CountTraksMp4(FileStream fs, string handler)
    {
        // Walks the top-level boxes from the start of the file.
        long fileLen = fs.Length, pos = 0;
        var hdr = new byte[16];
        // At most 256 top-level boxes are visited, and each needs a full 8-byte header inside the
        // file.
        for (int i = 0; i < 256 && pos + 8 <= fileLen; i++)
        {
            fs.Position = pos;
            if (!ReadFull(fs, hdr, 0, 8)) return -1;
            // Big-endian 32-bit size that includes the header.
            long sz = ReadU32(hdr, 0);
            long data = pos + 8;
            // Size 1 means a 64-bit size follows the type, giving a 16-byte header; size 0 means
            // the box runs to the end of the file.
            if (sz == 1) { if (!ReadFull(fs, hdr, 8, 8)) return -1; sz = ReadU64(hdr, 8); data = pos + 16; }
            else if (sz == 0) { sz = fileLen - pos; }
            // A size smaller than its own header, or one running past the file end, gives -1; this
            // also keeps pos moving forward.
            if (sz < data - pos || pos + sz > fileLen) return -1;
            if (IsType(hdr, 4, "moov"))
            {
                long bodyLen = pos + sz - data;
                // moov bodies over 16 MB are refused, so the body can be read into one buffer.
                if (bodyLen <= 0 || bodyLen > 16L * 1024 * 1024) return -1;
                var body = new byte[bodyLen];
                fs.Position = data;
                if (!ReadFull(fs, body, 0, (int)bodyLen)) return -1;
                return CountTraks(body, 0, (int)bodyLen, handler);
            }
            // Advance to the next sibling box.
            pos += sz;
        }
        // No moov within the limits gives -1, which callers treat as unknown.
        return -1;
    }

    /// <summary>moov/trak/mdia/hdlr 를 따라 들어가 핸들러 4cc 가 handler 인 trak 수를 센다.</summary>
    private static int CountTraks(byte[] b, int start, int end, string handler)
    {
        // Only direct children of moov named trak are counted.
        int n = 0;
        foreach (var (type, dataPos, dataEnd) in Boxes(b, start, end))
        {
            if (type != "trak") continue;
            if (TrakHandlerIs(b, dataPos, dataEnd, handler)) n++;
        }
        return n;
    }

    /// <summary>
    /// Each mdia child is searched for its first hdlr, and that box alone decides the track.
    /// </summary>
    private static bool TrakHandlerIs(byte[] b, int start, int end, string handler)
    {
        foreach (var (type, dataPos, dataEnd) in Boxes(b, start, end))
        {
            if (type != "mdia") continue;
            foreach (var (t2, d2, e2) in Boxes(b, dataPos, dataEnd))
            {
                // The handler type sits 8 bytes into the hdlr body, after version/flags and
                // pre_defined, so at least 12 body bytes are needed.
                if (t2 != "hdlr" || d2 + 12 > e2) continue;
                // Returns at the first hdlr found; no further mdia boxes are read.
                return IsType(b, d2 + 8, handler);
            }
        }
        return false;
    }

    /// <summary>
    /// Yields each box between start and end as its type and body range, using the same size rules
    /// as the file walk; a malformed box ends the sequence without an error.
    /// </summary>
    private static IEnumerable<(string type, int dataPos, int dataEnd)> Boxes(byte[] b, int start, int end)
    {
        int pos = start;
        while (pos + 8 <= end)
        {
            long size = ReadU32(b, pos);
            int data = pos + 8;
            if (size == 1)
            {
                // A 64-bit size needs all 16 header bytes inside the range.
                if (pos + 16 > end) yield break;
                size = ReadU64(b, pos + 8);
                data = pos + 16;
            }
            else if (size == 0) size = end - pos;
            // Since size is at least the header length and ends within range, each step moves
            // forward and never leaves the buffer.
            if (size < data - pos || pos + size > end) yield break;
            yield return (Ascii4(b, pos + 4), data, (int)(pos + size));
            pos = (int)(pos + size);
        }
    }

    /// <summary>
    /// Big-endian unsigned read into a long, so sizes above int.MaxValue stay positive.
    /// </summary>
    private static long ReadU32(byte[] b, int i) => ((long)b[i] << 24) | ((long)b[i + 1] << 16) | ((long)b[i + 2] << 8) | b[i + 3];
    /// <summary>
    /// Big-endian 64-bit read; a value with the top bit set is clamped to long.MaxValue so the size
    /// checks reject it instead of seeing a negative size.
    /// </summary>
    private static long ReadU64(byte[] b, int i) { long v = 0; for (int k = 0; k < 8; k++) v = (v << 8) | b[i + k]; return v < 0 ? long.MaxValue : v; }
    private static string Ascii4(byte[] b, int i) => new string(new[] { (char)b[i], (char)b[i + 1], (char)b[i + 2], (char)b[i + 3] });
    /// <summary>
    /// Compares four bytes at i with the first four characters of t, which must be at least four
    /// long.
    /// </summary>
    private static bool IsType(byte[] b, int i, string t) => b[i] == t[0] && b[i + 1] == t[1] && b[i + 2] == t[2] && b[i + 3] == t[3];

    /// <summary>
    /// Loops because Stream.Read may return fewer bytes than asked; false means the stream ended
    /// before count bytes arrived.
    /// </summary>
    private static bool ReadFull(Stream s, byte[] buf, int off, int count)
    {
        while (count > 0)
        {
            int n = s.Read(buf, off, count);
            if (n <= 0) return false;
            off += n; count -= n;
        }
        return true;
    }

    /// <summary>비디오 트랙 수 — 1=단채널, 2=양채널.
    /// AVI(RIFF)는 앞 256KB 의 'strh'+"vids" 스트림헤더를 세고 채널 탐침으로 보정한다.
    /// MP4(ISOBMFF)는 moov 의 hdlr "vide" trak 을 세고, moov 를 못 찾으면 앞 256KB·뒤 1MB 에서 패턴을 센다.
    /// 읽기 실패면 0.</summary>
    public static int CountVideoTracks(string path)
    {
        try
        {
            // FileShare.ReadWrite lets a file that is still open elsewhere be read.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Only the first 256 KB is read for the signature scans.
            int got = (int)Math.Min(256 * 1024, fs.Length);
            var buf = new byte[got];
            got = fs.Read(buf, 0, got);
            // Fewer than 16 bytes gives 0, the unreadable result.
            if (got < 16) return 0;
            // A RIFF signature marks an AVI file.
            if (buf[0] == 'R' && buf[1] == 'I' && buf[2] == 'F' && buf[3] == 'F')
            {
                int n = 0;
                // Byte-by-byte scan for 'strh' whose stream type, 8 bytes later after the chunk
                // size, is "vids".
                for (int i = 0; i + 12 <= got; i++)
                    if (buf[i] == 's' && buf[i + 1] == 't' && buf[i + 2] == 'r' && buf[i + 3] == 'h' &&
                        buf[i + 8] == 'v' && buf[i + 9] == 'i' && buf[i + 10] == 'd' && buf[i + 11] == 's') n++;
                // With zero or one header the channel probe can raise the count, e.g. one header
                // and a probe result of 2 gives 2.
                if (n <= 1)
                {
                    // 스트림헤더가 하나뿐이어도 채널 탐침이 더 많이 찾으면 그 수를 쓴다
                    var two = BlackboxAviSplitter.ProbeVideoChannels(path);
                    if (two > n) n = two;
                }
                else if (n == 2 && BlackboxAviSplitter.ProbeVideoChannels(path) == 1)
                {
                    // 헤더는 둘이어도 채널 탐침이 하나만 찾으면 단채널로 본다
                    n = 1;
                }
                // With exactly two headers and a probe result of 1 the answer is 1; three or more
                // headers are returned as counted.
                return n;
            }
            // Other files are tried as an MP4/MOV box tree first; this moves the stream position,
            // which is why the tail read below sets Position itself.
            var r = CountTraksMp4(fs, "vide");
            if (r >= 0) return r;
            // Fallback pattern scan of the head buffer already read.
            int fromBox = CountVide(buf, got);
            if (fromBox > 0) return fromBox;
            // Then the last 1 MB, or the whole file if it is smaller, is scanned the same way.
            long tail = Math.Min(1024 * 1024, fs.Length);
            fs.Position = fs.Length - tail;
            // The buffer grows when the tail is larger than the head buffer, e.g. a 600 KB file
            // has a 256 KB head buffer and needs 600 KB for the tail.
            if (buf.Length < tail) buf = new byte[tail];
            got = fs.Read(buf, 0, (int)tail);
            return CountVide(buf, got);
        }
        catch { return 0; }
    }

    /// <summary>
    /// 영상이 소리를 담고 있는지 — AVI 는 'strh'+"auds" 스트림헤더가 하나라도 있으면 소리 있음,
    /// MP4/MOV 는 소리 트랙이 0개로 확인될 때만 소리 없음. 읽기 실패(파일 잠김 등)는 소리 있음으로 본다.
    /// </summary>
    public static bool HasAudio(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            int got = (int)Math.Min(256 * 1024, fs.Length);
            var buf = new byte[got];
            got = fs.Read(buf, 0, got);
            // Too short to judge, so it is treated as having sound.
            if (got < 16) return true;
            if (buf[0] == 'R' && buf[1] == 'I' && buf[2] == 'F' && buf[3] == 'F')
            {
                // Any 'strh' with "auds" in the first 256 KB means sound; an AVI with none there
                // returns false.
                for (int i = 0; i + 12 <= got; i++)
                    if (buf[i] == 's' && buf[i + 1] == 't' && buf[i + 2] == 'r' && buf[i + 3] == 'h' &&
                        buf[i + 8] == 'a' && buf[i + 9] == 'u' && buf[i + 10] == 'd' && buf[i + 11] == 's') return true;
                return false;
            }
            // -1 (unknown) and any positive count both give true.
            return CountTraksMp4(fs, "soun") != 0; // mp4/mov: 소리 트랙 0개로 확인될 때만 무음, 못 세면 있음으로
        }
        catch { return true; }
    }

    /// <summary>버퍼에서 'hdlr' 뒤 핸들러 "vide" 패턴 수를 센다 — moov 를 따라가지 못했을 때의 대체 지문.</summary>
    private static int CountVide(byte[] buf, int got)
    {
        // Counts every 'hdlr' with "vide" 12 bytes after it, the same offset TrakHandlerIs reads,
        // without regard to box nesting.
        int n = 0;
        for (int i = 0; i + 20 <= got; i++)
            if (buf[i] == 'h' && buf[i + 1] == 'd' && buf[i + 2] == 'l' && buf[i + 3] == 'r' &&
                buf[i + 12] == 'v' && buf[i + 13] == 'i' && buf[i + 14] == 'd' && buf[i + 15] == 'e') n++;
        return n;
    }

    /// <summary>
    /// 전방/후방 짝을 묶는다 — 같은 PairKey 가 꼭 둘인 것만 짝짓고,
    /// 전방/후방이 명시되지 않았으면 숫자 채널 둘을 순서대로 전방/후방으로 본다.
    /// </summary>
    public static void LinkPairs(List<BlackboxVideoItem> items)
    {
        // Items without a PairKey are left alone; the key carries the kind, so files of different
        // kinds never share a group.
        foreach (var grp in items.Where(v => v.PairKey.Length > 0).GroupBy(v => v.PairKey))
        {
            var list = grp.ToList();
            // Groups of one, or of three or more, are not paired.
            if (list.Count != 2) continue;
            // Channels already named 전방 and 후방 are used first.
            var a = list.FirstOrDefault(v => v.Channel == "전방");
            var b = list.FirstOrDefault(v => v.Channel == "후방");
            // If either side is not named, both must be numeric channels instead.
            if (a == null || b == null)
            {
                // 숫자x 짝: 둘 다 숫자 채널일 때만 짝짓는다.
                var seq = list.Where(v => v.Channel.StartsWith("숫자", StringComparison.Ordinal)).OrderBy(v => v.Channel).ToList();
                // Ordered by ordinal string, so 숫자0 comes before 숫자1 and 숫자1 before 숫자2.
                if (seq.Count != 2) continue;
                a = seq[0]; b = seq[1];
                // Paired numeric channels are renamed, e.g. 숫자1 and 숫자2 become 전방 and 후방.
                a.Channel = "전방"; b.Channel = "후방"; // 작은 숫자 = 전방, 큰 숫자 = 후방
            }
            // The link is set both ways, so each item can reach its partner.
            a.Pair = b; b.Pair = a;
        }
        // Runs after all groups; named 전방/후방 items without a partner keep their label.
        foreach (var v in items)
            if (v.Pair == null && v.Channel.StartsWith("숫자", StringComparison.Ordinal))
                v.Channel = ""; // 짝이 안 된 숫자x는 채널로 굳히지 않는다
    }

    /// <summary>
    /// 파일명에서 촬영 시각을 캔다 — 19/20YYMMDD(_HHMMSS) 또는 세기가 빠진 YYMMDD-HHMMSS / YYMMDD_HHMMSS.
    /// 없으면 null.
    /// </summary>
    public static DateTime? ParseTimeFromName(string name)
    {
        // First pass looks for an 8-digit date starting with 19 or 20.
        for (int i = 0; i + 8 <= name.Length; i++)
        {
            if (!((name[i] == '1' && i + 1 < name.Length && name[i + 1] == '9') || (name[i] == '2' && i + 1 < name.Length && name[i + 1] == '0')))
                continue;
            var day = name.Substring(i, 8);
            if (!day.All(char.IsDigit)) continue;
            int mo = int.Parse(day[4..6]), dd = int.Parse(day[6..8]);
            // Only month 1–12 and day 1–31 are checked here; an impossible date such as 20240231
            // makes the constructor below throw, which returns null without trying later
            // positions.
            if (mo is < 1 or > 12 || dd is < 1 or > 31) continue;
            int hh = 0, mm = 0, ss = 0;
            int j = i + 8;
            // One '_' or '-' is allowed between date and time.
            if (j < name.Length && (name[j] == '_' || name[j] == '-')) j++;
            // The time is optional; "D20240817222415" gives 2024-08-17 22:24:15.
            if (j + 6 <= name.Length && name.Substring(j, 6).All(char.IsDigit))
            {
                hh = int.Parse(name.Substring(j, 2));
                mm = int.Parse(name.Substring(j + 2, 2));
                ss = int.Parse(name.Substring(j + 4, 2));
                // An out-of-range time keeps the date at midnight, e.g. "20240817_256000" gives
                // 2024-08-17 00:00:00.
                if (hh > 23 || mm > 59 || ss > 59) { hh = mm = ss = 0; }
            }
            // The first position that passes the checks decides the result.
            try { return new DateTime(int.Parse(day[..4]), mo, dd, hh, mm, ss); }
            catch { return null; }
        }
        // 세기가 빠진 YYMMDD_HHMMSS / YYMMDD-HHMMSS
        for (int i = 0; i + 13 <= name.Length; i++)
        {
            // Reached only when the first pass found no date; the match must not start in the
            // middle of a longer digit run.
            if (i > 0 && char.IsDigit(name[i - 1])) continue; // 긴 숫자열의 중간을 짚지 않는다
            if (!name.Substring(i, 6).All(char.IsDigit)) continue;
            if (name[i + 6] != '-' && name[i + 6] != '_') continue;
            if (!name.Substring(i + 7, 6).All(char.IsDigit)) continue;
            // Only exactly 6+6 digits qualify; "240817-222415" gives 2024-08-17 22:24:15.
            if (i + 13 < name.Length && char.IsDigit(name[i + 13])) continue; // 길이가 딱 맞는 것만(14자리 이상은 건너뛴다)
            var yy = int.Parse(name.Substring(i, 2));
            var mo = int.Parse(name.Substring(i + 2, 2));
            var dd = int.Parse(name.Substring(i + 4, 2));
            var hh = int.Parse(name.Substring(i + 7, 2));
            var mi = int.Parse(name.Substring(i + 9, 2));
            var se = int.Parse(name.Substring(i + 11, 2));
            // A field out of range moves on to the next position.
            if (mo is < 1 or > 12 || dd is < 1 or > 31 || hh > 23 || mi > 59 || se > 59) continue;
            // Two-digit years always land in 2000–2099.
            try { return new DateTime(2000 + yy, mo, dd, hh, mi, se); }
            catch { return null; }
        }
        // No date found; callers fall back to the file's write time.
        return null;
    }
}
