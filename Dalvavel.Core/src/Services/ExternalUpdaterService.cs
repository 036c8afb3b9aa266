using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;
using Dalvavel.Core.Models;

namespace Dalvavel.Core.Services;

/// <summary>
/// 제조사 업데이터 프로그램 다루기 — 떠 있는지 보고, 닫고, 띄우기 전에 카드·설정 파일을 준비한다.
/// </summary>
public class ExternalUpdaterService
{
    /// <summary>조용한 재시작 때의 기록 줄(MainForm 이 넣는다).</summary>
    public static Action<string>? LogLine;

    /// <summary>마지막 정돈 결과 한 줄(이력에 붙인다).</summary>
    public static string LastKillSummary = "";

    // 갈래별 업데이터 프로세스 이름
    internal static readonly string[] UpdaterProcesses =
    {
        "UpdateCenter",                                                   // 지니·맵피
        "INAVILAUNCHER", "INAVIMANAGER", "INAVIUpgradeManager", "INAVISelfUpgrader", "INAVIUsb", "IMDownloader", // 아이나비
        "AtlanUpdateManager",                                             // 아틀란
        "FineEzDownloader",                                               // 파인드라이브
        "Navigation Updater", "NavigationUpdater", "NaU",                 // 현대·기아·제네시스
        "SmartUpdatePartner", "SmartUpdatePartnerTDCV",                   // 상용
    };

    // 업데이터가 끝나도 남는 상주(트레이) 프로세스
    static readonly string[] ResidentTrays = { "InaviAuthManager", "LiveUpdater", "AumLiveUpdate" };

    static readonly string[] Browsers = { "msedge", "chrome", "whale", "firefox" };

    static readonly string[] GiniMapDirs = { "SpeedNavi_GiNi", "GNA", "GNX", "Mappy" };

    static void Log(string s) { try { LogLine?.Invoke(s); } catch { } }

    public static bool AnyUpdaterRunning()
    {
        foreach (var n in UpdaterProcesses)
        {
            var ps = Process.GetProcessesByName(n);
            bool any = ps.Length > 0;
            foreach (var p in ps) p.Dispose();
            if (any) return true;
        }
        return false;
    }

    /// <summary>떠 있던 업데이터를 모두 닫는다(andBrowser 면 브라우저도, leaveIe 면 IE 는 둔다).</summary>
    public static void KillAllExistingUpdaters(bool leaveIe = false, bool andBrowser = false, Action<string>? log = null) =>
        KillAllExistingUpdaters(out _, out _, out _, leaveIe, andBrowser, log);

    /// <summary>닫은 수, 닫은 이름, 못 닫은 이름(관리자 권한으로 떠 있는 것 등)을 돌려준다.</summary>
    public static void KillAllExistingUpdaters(out int killed, out List<string> closedNames, out List<string> stuckNames,
        bool leaveIe = false, bool andBrowser = false, Action<string>? log = null)
    {
        killed = 0;
        closedNames = new List<string>();
        stuckNames = new List<string>();
        var names = UpdaterProcesses.Concat(ResidentTrays).ToList();
        if (andBrowser)
        {
            names.AddRange(Browsers);
            if (!leaveIe) names.Add("iexplore");
        }
        foreach (var n in names)
        {
            foreach (var p in Process.GetProcessesByName(n))
            {
                try
                {
                    p.Kill();
                    p.WaitForExit(3000);
                    killed++;
                    if (!closedNames.Contains(n)) closedNames.Add(n);
                }
                catch
                {
                    if (!stuckNames.Contains(n)) stuckNames.Add(n);
                }
                finally { p.Dispose(); }
            }
        }
        if (closedNames.Count > 0) log?.Invoke("[정돈] 닫음: " + string.Join(", ", closedNames));
    }

    /// <summary>업데이터가 남긴 상주 프로세스를 닫고 닫은 수를 돌려준다.</summary>
    public static int KillResidentUpdaterTrays()
    {
        int n = 0;
        foreach (var name in ResidentTrays)
            foreach (var p in Process.GetProcessesByName(name))
            {
                try { p.Kill(); n++; } catch { }
                finally { p.Dispose(); }
            }
        if (n > 0) Log($"[업데이터] 상주 프로세스 {n}개를 닫았습니다.");
        return n;
    }

    /// <summary>아이나비 매니저가 놓인 자리들(고정 드라이브의 Program Files·맨 위).</summary>
    static List<string> InaviHomes()
    {
        var homes = new List<string>();
        foreach (var drv in DriveService.LocalFixedDrives())
            foreach (var probe in new[] { @"Program Files (x86)\아이나비 매니저", @"Program Files\아이나비 매니저", "아이나비 매니저", @"Program Files (x86)\INAVI", @"Program Files\INAVI" })
            {
                string d = Path.Combine(drv.Name, probe);
                if (Directory.Exists(d)) homes.Add(d);
            }
        return homes;
    }

    /// <summary>InaviAuthManager.exe 의 자리. 없으면 "".</summary>
    public static string FindInaviAuthManagerPath()
    {
        foreach (var home in InaviHomes())
        {
            string p = Path.Combine(home, "InaviAuthManager.exe");
            if (File.Exists(p)) return p;
        }
        return "";
    }

    /// <summary>아이나비 런처 설정(INaviLauncherConfig.ini)의 내려받기 자리를 바꾼다 — 파일이 있는 곳만.</summary>
    public static void ApplyInaviDownloadFolder(string path)
    {
        foreach (var home in InaviHomes())
        {
            try
            {
                string ini = Path.Combine(home, "INaviLauncherConfig.ini");
                if (!File.Exists(ini)) continue;
                var enc = Encoding.Unicode;
                var lines = File.ReadAllLines(ini, enc).ToList();
                int at = lines.FindIndex(l => l.TrimStart().StartsWith("DefaultDownloadFolder=", StringComparison.OrdinalIgnoreCase));
                if (at >= 0) lines[at] = "DefaultDownloadFolder=" + path;
                else lines.Add("DefaultDownloadFolder=" + path);
                File.WriteAllLines(ini, lines, enc);
            }
            catch { }
        }
    }

    /// <summary>옛 런처 설정을 지우고 이번 계정·카드로 새로 쓴다.</summary>
    public static void PreLaunchInaviConfig(string driveLetter, string loginId, string loginPass, string a3)
    {
        foreach (var home in InaviHomes())
        {
            try
            {
                string ini = Path.Combine(home, "INaviLauncherConfig.ini");
                string keepDownload = "";
                if (File.Exists(ini))
                {
                    keepDownload = File.ReadAllLines(ini, Encoding.Unicode)
                        .FirstOrDefault(l => l.TrimStart().StartsWith("DefaultDownloadFolder=", StringComparison.OrdinalIgnoreCase)) ?? "";
                    File.Delete(ini);
                }
                var sb = new StringBuilder();
                sb.AppendLine("[Login]");
                sb.AppendLine("ID=" + loginId);
                sb.AppendLine("PW=" + loginPass);
                sb.AppendLine("AutoLogin=1");
                sb.AppendLine("[Device]");
                sb.AppendLine("Drive=" + driveLetter.TrimEnd('\\', ':') + ":\\");
                if (a3.Length > 0) sb.AppendLine("Model=" + a3);
                if (keepDownload.Length > 0) { sb.AppendLine("[Folder]"); sb.AppendLine(keepDownload.Trim()); }
                File.WriteAllText(ini, sb.ToString(), Encoding.Unicode);
            }
            catch (Exception ex) { Log("[아이나비] 설정 파일을 새로 쓰지 못했습니다: " + ex.Message); }
        }
    }

    /// <summary>카드에 지니 지도 폴더가 있고 그 안에 파일이 있는가.</summary>
    public static bool GiniCardHasMapData(string driveLetter)
    {
        string root = driveLetter.TrimEnd('\\', ':') + ":\\";
        if (driveLetter.Length > 3) root = driveLetter;
        try
        {
            return GiniMapDirs.Select(d => Path.Combine(root, d))
                .Any(d => Directory.Exists(d) && Directory.EnumerateFiles(d, "*", SearchOption.AllDirectories).Any());
        }
        catch { return false; }
    }

    /// <summary>카드 맨 위에 모델 버전 파일(메모리 칸 + ".ver")을 둔다 — 없을 때만, force 면 다시 쓴다.</summary>
    public static void PrepareGiniCardVersionFile(string driveLetter, string memorySize, string company, Action<string>? appendLog, bool force)
    {
        string root = driveLetter.Length > 3 ? driveLetter : driveLetter.TrimEnd('\\', ':') + ":\\";
        WriteModelVer(root, memorySize, company, appendLog, force);
    }

    /// <summary>순정형 지니 — 고른 번호(gna·gnx)에 맞는 모델 버전 파일을 카드 맨 위에 둔다.</summary>
    public static void PrepareGiniCardVersionFileAtRoot(string cardRoot, string fixedModelCell, string? numberSel, Action<string>? appendLog, bool force) =>
        WriteModelVer(cardRoot, fixedModelCell, numberSel ?? "", appendLog, force);

    static void WriteModelVer(string root, string model, string company, Action<string>? log, bool force)
    {
        string name = (model ?? "").Trim();
        if (name.Length == 0) { log?.Invoke("[지니] 메모리 칸이 비어 버전 파일을 만들지 않습니다."); return; }
        if (!name.EndsWith(".ver", StringComparison.OrdinalIgnoreCase)) name += ".ver";
        string path = Path.Combine(root, name);
        try
        {
            if (File.Exists(path) && !force) return;
            File.WriteAllText(path, $"{company}|{name[..^4]}|{DateTime.Now:yyyyMMdd}" + Environment.NewLine, Encoding.ASCII);
            log?.Invoke("[지니] 카드에 버전 파일을 만들었습니다: " + name);
        }
        catch (Exception ex) { log?.Invoke("[지니] 버전 파일을 만들지 못했습니다: " + ex.Message); }
    }

    /// <summary>옛 맵토리 설치 자리(지금 실행 중인 자리는 뺀다). allDrives 면 모든 고정 드라이브를 본다.</summary>
    public static List<string> FindLegacyInstallDirs(bool allDrives)
    {
        var list = new List<string>();
        string mine = (Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName ?? "") ?? "").TrimEnd('\\');
        var drives = allDrives ? DriveService.LocalFixedDrives().Select(d => d.Name) : new[] { Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\" };
        foreach (var drv in drives)
            foreach (var probe in new[] { @"Program Files (x86)\Dalvavel", @"Program Files\Dalvavel", "Dalvavel" })
            {
                string d = Path.Combine(drv, probe);
                if (!File.Exists(Path.Combine(d, "Dalvavel.UI.exe"))) continue;
                if (string.Equals(d.TrimEnd('\\'), mine, StringComparison.OrdinalIgnoreCase)) continue;
                list.Add(d);
            }
        return list;
    }

    /// <summary>옛 설치 파일을 지우고, 옛 자리를 가리키던 바탕화면 바로가기를 exe 로 돌린다.</summary>
    public static (int deleted, int fixedLinks) CleanUpLegacyInstall(string exe, Action<string>? a1)
    {
        int deleted = 0, fixedLinks = 0;
        var dirs = FindLegacyInstallDirs(true);
        foreach (var d in dirs)
        {
            foreach (var f in Directory.EnumerateFiles(d, "*", SearchOption.AllDirectories).ToList())
            {
                try { File.Delete(f); deleted++; } catch { }
            }
            try { Directory.Delete(d, true); } catch { }
            a1?.Invoke("[구버전 정리] " + d + " 를 비웠습니다.");
        }
        if (dirs.Count == 0) return (0, 0);
        try
        {
            // 바로가기는 WScript.Shell 로 읽고 고친다(윈도우 전용)
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null) return (deleted, 0);
            object shell = Activator.CreateInstance(shellType)!;
            object Call(object o, string m, params object[] a) => o.GetType().InvokeMember(m, System.Reflection.BindingFlags.InvokeMethod, null, o, a)!;
            object Get(object o, string p) => o.GetType().InvokeMember(p, System.Reflection.BindingFlags.GetProperty, null, o, null)!;
            void Set(object o, string p, object v) => o.GetType().InvokeMember(p, System.Reflection.BindingFlags.SetProperty, null, o, new[] { v });
            foreach (var folder in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.CommonDesktopDirectory })
            {
                string desk = Environment.GetFolderPath(folder);
                if (desk.Length == 0 || !Directory.Exists(desk)) continue;
                foreach (var lnk in Directory.GetFiles(desk, "*.lnk"))
                {
                    try
                    {
                        object sc = Call(shell, "CreateShortcut", lnk);
                        string target = Convert.ToString(Get(sc, "TargetPath")) ?? "";
                        if (!dirs.Any(d => target.StartsWith(d, StringComparison.OrdinalIgnoreCase))) continue;
                        Set(sc, "TargetPath", exe);
                        Set(sc, "WorkingDirectory", Path.GetDirectoryName(exe) ?? "");
                        Call(sc, "Save");
                        fixedLinks++;
                    }
                    catch { }
                }
            }
        }
        catch { }
        return (deleted, fixedLinks);
    }

    /// <summary>마지막으로 띄우려던 업데이터 실행 파일. 자리를 못 찾았으면 "".</summary>
    public string LastLaunchTargetPath { get; private set; } = "";

    /// <summary>마지막 띄우기의 윈도 오류 번호(0 = 없음. 2·3 파일·경로 없음, 193·216 깨짐, 225 백신, 1223 권한 창 취소).</summary>
    public int LastLaunchWin32Error { get; private set; }

    static readonly string[] OemProcesses = { "Navigation Updater", "NavigationUpdater", "NaU" };

    static List<string> UnderFixedDrives(params string[] subDirs) =>
        DriveService.LocalFixedDrives().SelectMany(d => subDirs.Select(s => Path.Combine(d.Name, s))).ToList();

    /// <summary>갈래의 업데이터 — 실행 파일 이름, 찾을 자리, 프로세스 이름, 설치 목록(제거 표)에서 찾을 이름. 업데이터가 없는 갈래는 null.</summary>
    public ExternalUpdaterInfo? GetUpdaterInfo(VendorCategory category)
    {
        switch (category)
        {
            case VendorCategory.GiniMappy:
                return new ExternalUpdaterInfo
                {
                    Category = category,
                    ExecutableName = "UpdateCenter.exe",
                    PreferNewestVersion = true,
                    SearchDirectories = UnderFixedDrives(@"Program Files (x86)\HYUNDAI MNSOFT\Update Center", @"Program Files\HYUNDAI MNSOFT\Update Center",
                        @"Program Files (x86)\Update Center", @"Program Files\Update Center"),
                    ProcessNames = new List<string> { "UpdateCenter" },
                    RegistryNames = new List<string> { "Update Center", "UpdateCenter" },
                };
            case VendorCategory.Inavi:
            case VendorCategory.Inavi3d:
            case VendorCategory.InaviLg:
                // 런처는 띄우기 전에 새로 쓴 INaviLauncherConfig.ini(계정·카드)를 읽는다
                return new ExternalUpdaterInfo
                {
                    Category = category,
                    ExecutableName = "INAVILAUNCHER.exe",
                    SearchDirectories = InaviHomes(),
                    ProcessNames = new List<string> { "INAVILAUNCHER", "INAVIMANAGER", "INAVIUpgradeManager", "INAVISelfUpgrader", "INAVIUsb", "IMDownloader" },
                    RegistryNames = new List<string> { "아이나비 매니저" },
                };
            case VendorCategory.Atlan:
                return new ExternalUpdaterInfo
                {
                    Category = category,
                    ExecutableName = "AtlanUpdateManager.exe",
                    ProcessNames = new List<string> { "AtlanUpdateManager" },
                    RegistryNames = new List<string> { "AtlanUpdateManager", "아틀란", "Atlan" },
                };
            case VendorCategory.FineDrive:
                return new ExternalUpdaterInfo
                {
                    Category = category,
                    ExecutableName = "FineEzDownloader.exe",
                    ProcessNames = new List<string> { "FineEzDownloader" },
                    RegistryNames = new List<string> { "FineEzDownloader" },
                };
            case VendorCategory.Hyundai:
            case VendorCategory.Kia:
            case VendorCategory.Genesis:
            case VendorCategory.HyundaiKia:
            case VendorCategory.Oem:
            case VendorCategory.HyundaiOem:
            case VendorCategory.KiaOem:
            case VendorCategory.OemHyundai:
            case VendorCategory.OemGenesis:
            case VendorCategory.OemKiaGenesis:
            case VendorCategory.Agidriver:
            case VendorCategory.GenuineHyundai:
            case VendorCategory.GenuineKia:
            case VendorCategory.GenuineGenesis:
            case VendorCategory.GenuineMulti:
                return new ExternalUpdaterInfo
                {
                    Category = category,
                    ExecutableName = "Navigation Updater.exe",
                    ProcessNames = OemProcesses.ToList(),
                    RegistryNames = new List<string> { "Navigation Updater" },
                };
            case VendorCategory.Commercial:
                return new ExternalUpdaterInfo
                {
                    Category = category,
                    ExecutableName = "SmartUpdatePartner.exe",
                    FixedPathsOnly = true,
                    SearchDirectories = UnderFixedDrives(@"Program Files (x86)\Smart Update Partner\Updater", @"Program Files\Smart Update Partner\Updater"),
                    ProcessNames = new List<string> { "SmartUpdatePartner" },
                };
            default:
                return null;
        }
    }

    /// <summary>
    /// 업데이터 실행 파일의 자리. 찾을 자리 → (FixedPathsOnly 가 아니면) App Paths·설치 목록의 설치 자리 순으로 모아,
    /// PreferNewestVersion 이면 파일 버전이 가장 높은 것, 아니면 처음 것. 없으면 "".
    /// </summary>
    string FindUpdaterExe(ExternalUpdaterInfo info)
    {
        var found = new List<string>();
        void Add(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                if (File.Exists(path) && !found.Contains(path!, StringComparer.OrdinalIgnoreCase)) found.Add(path!);
            }
            catch { }
        }
        foreach (var d in info.SearchDirectories) Add(Path.Combine(d, info.ExecutableName));
        if (!info.FixedPathsOnly)
        {
            foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
                foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
                {
                    try
                    {
                        using var root = RegistryKey.OpenBaseKey(hive, view);
                        using (var app = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + info.ExecutableName))
                            Add(ExeOfCommand(app?.GetValue("") as string ?? ""));
                        if (info.RegistryNames.Count == 0) continue;
                        using var uninstall = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                        if (uninstall == null) continue;
                        foreach (var sub in uninstall.GetSubKeyNames())
                        {
                            using var k = uninstall.OpenSubKey(sub);
                            string name = k?.GetValue("DisplayName") as string ?? "";
                            if (!info.RegistryNames.Any(n => name.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                            string loc = (k?.GetValue("InstallLocation") as string ?? "").Trim().Trim('"');
                            if (loc.Length > 0) Add(Path.Combine(loc, info.ExecutableName));
                            string icon = ExeOfCommand(k?.GetValue("DisplayIcon") as string ?? "");
                            if (string.Equals(Path.GetFileName(icon), info.ExecutableName, StringComparison.OrdinalIgnoreCase)) Add(icon);
                        }
                    }
                    catch { }
                }
        }
        if (found.Count == 0) return "";
        if (!info.PreferNewestVersion) return found[0];
        return found.OrderByDescending(FileVersionOf).First();
    }

    static Version FileVersionOf(string path)
    {
        try
        {
            var fv = FileVersionInfo.GetVersionInfo(path);
            return new Version(fv.FileMajorPart, fv.FileMinorPart, fv.FileBuildPart, fv.FilePrivatePart);
        }
        catch { return new Version(0, 0); }
    }

    /// <summary>명령줄·아이콘 값에서 실행 파일 경로만 뗀다 — "C:\a b\x.exe" "%1" → C:\a b\x.exe, C:\x.exe,0 → C:\x.exe. 못 떼면 "".</summary>
    internal static string ExeOfCommand(string command)
    {
        string s = (command ?? "").Trim();
        if (s.StartsWith("\""))
        {
            int end = s.IndexOf('"', 1);
            return end > 1 ? s.Substring(1, end - 1) : "";
        }
        int exe = s.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return exe > 0 ? s.Substring(0, exe + 4) : "";
    }

    /// <summary>딥링크(com.….update.nau://…)를 받는 프로그램 — 그 주소 이름에 등록된 열기 명령의 실행 파일. 없으면 "".</summary>
    static string DeepLinkHandlerExe(string deepLink)
    {
        int at = deepLink.IndexOf("://", StringComparison.Ordinal);
        if (at <= 0) return "";
        try
        {
            using var k = Registry.ClassesRoot.OpenSubKey(deepLink.Substring(0, at) + @"\shell\open\command");
            return ExeOfCommand(k?.GetValue("") as string ?? "");
        }
        catch { return ""; }
    }

    /// <summary>업데이터 실행 파일의 파일 버전(예: 3.2.1.0). 못 찾거나 못 읽으면 "".</summary>
    public string GetUpdaterFileVersion(VendorCategory category)
    {
        var info = GetUpdaterInfo(category);
        if (info == null) return "";
        string exe = FindUpdaterExe(info);
        if (exe.Length == 0) return "";
        try { return (FileVersionInfo.GetVersionInfo(exe).FileVersion ?? "").Trim(); }
        catch { return ""; }
    }

    /// <summary>그 갈래의 업데이터 프로세스를 모두 닫고 닫은 수를 돌려준다.</summary>
    public int KillUpdater(VendorCategory category)
    {
        var info = GetUpdaterInfo(category);
        if (info == null) return 0;
        int n = 0;
        foreach (var name in info.ProcessNames)
            foreach (var p in Process.GetProcessesByName(name))
            {
                try { p.Kill(); p.WaitForExit(3000); n++; } catch { }
                finally { p.Dispose(); }
            }
        if (n > 0) Log($"[업데이터] {category} 업데이터 {n}개를 닫았습니다.");
        return n;
    }

    /// <summary>
    /// 그 갈래의 업데이터를 띄운다. 계정·대상 드라이브는 호출 쪽이 미리 레지스트리·INI 에 써 두므로
    /// 프로그램에는 인자를 넘기지 않는다(어느 업데이터도 명령줄 인자를 코드에 남기지 않았다).
    /// 딥링크가 있으면 그 주소를 열어(윈도가 등록된 업데이터를 부른다) 차종을 프로그램이 고르게 한다.
    /// 띄우려던 자리는 LastLaunchTargetPath, 실패한 윈도 오류 번호는 LastLaunchWin32Error 에 남는다.
    /// </summary>
    public bool LaunchUpdaterProcess(VendorCategory category, string driveLetter, out string message,
        string categoryName, string modelName, string company, string loginId, string loginPass, string deepLink)
    {
        LastLaunchTargetPath = "";
        LastLaunchWin32Error = 0;
        string who = string.IsNullOrWhiteSpace(categoryName) ? category.ToString() : categoryName;
        var info = GetUpdaterInfo(category);
        if (info == null)
        {
            message = who + " - 띄울 업데이터가 없는 갈래입니다.";
            return false;
        }
        deepLink = (deepLink ?? "").Trim();
        string exe = deepLink.Length > 0 ? DeepLinkHandlerExe(deepLink) : "";
        if (exe.Length == 0) exe = FindUpdaterExe(info);
        if (exe.Length == 0)
        {
            message = $"{who} 업데이터({info.ExecutableName})를 이 PC 에서 찾지 못했습니다.";
            return false;
        }
        LastLaunchTargetPath = exe;
        try
        {
            var psi = deepLink.Length > 0
                ? new ProcessStartInfo(deepLink) { UseShellExecute = true }
                : new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) ?? "" };
            using (Process.Start(psi)) { }
        }
        catch (Win32Exception w)
        {
            LastLaunchWin32Error = w.NativeErrorCode;
            message = $"{who} 업데이터를 띄우지 못했습니다: {exe} (오류 {w.NativeErrorCode} {w.Message})";
            return false;
        }
        catch (Exception ex)
        {
            message = $"{who} 업데이터를 띄우지 못했습니다: {exe} ({ex.Message})";
            return false;
        }
        message = $"{who} 업데이터를 띄웠습니다" + (deepLink.Length > 0 ? "(딥링크)" : "") + $": {exe}"
                  + (string.IsNullOrWhiteSpace(modelName) ? "" : " · " + modelName);
        return true;
    }
}
