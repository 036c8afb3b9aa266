using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Dalvavel.Core.Services;

/// <summary>
/// 설치 자리(AppInstallScanner.RegisteredDir) 말고 다른 폴더(딴 자리)에 남은 Dalvavel.UI 복제본을 설치 자리 판으로 맞춘다.
///
/// 딴 자리가 떠 있으면 그 자리를 기억해 두고, 바로가기를 설치 자리로 돌리고 파일을 덮는다.
/// 못 덮은 파일(잠김)이 있거나 덮을 파일이 없으면 그 앱이 꺼지기를 조용히 기다렸다가 다시 맞춘다.
/// 떠 있지 않으면 기억된 자리와 바로가기가 가리키는 자리 중 설치 판보다 옛 판인 곳을 바로 맞춘다.
/// </summary>
public static class StrayAppRescue
{
    private const string StateKey = @"SOFTWARE\Dalvavel\Agent";
    private const string StrayValue = "StrayAppDir";   // 새 판으로 못 맞춘 딴 자리(다음 실행 때 마저 맞춤)
    static int _waiting;
    private const int JustLaunchedSeconds = 20;
    /// <summary>
    /// Reads the registry on every access.
    /// </summary>
    public static bool HasPending => Remembered().Length > 0;

    private static readonly System.Collections.Generic.HashSet<string> _caught =
        new System.Collections.Generic.HashSet<string>();
    public static string Outcome { get; private set; } = "";

    /// <summary>
    /// 지금 도는 자리가 설치 자리가 아니고(개발 빌드 제외) 설치 판이 지금 판보다 옛 판이 아니면 설치 자리 exe 경로, 아니면 "".
    /// </summary>
    public static string HandOffTarget()
    {
        try
        {
            string here = AppContext.BaseDirectory.TrimEnd('\\');
            string installDir = AppInstallScanner.RegisteredDir();
            if (installDir.Length == 0 || Same(installDir, here)) return "";
            if (IsDevBuildDir(here)) return "";
            string installExe = Path.Combine(installDir, "Dalvavel.UI.exe");
            if (!File.Exists(installExe)) return "";
            string hereExe = Path.Combine(here, "Dalvavel.UI.exe");
            if (!TryVer(installExe, out Version installVer)) return "";
            // Equal versions still hand off. If the local version cannot be read, it hands off
            // too.
            if (TryVer(hereExe, out Version hereVer) && installVer < hereVer) return "";   // 지금 판이 더 새것
            return installExe;
        }
        catch { return ""; }
    }

    /// <summary>
    /// 뜨자마자 잡기.
    /// 설치 판보다 옛 판인 딴 자리 Dalvavel.UI가 막 떴으면(JustLaunchedSeconds 안) 닫고,
    /// 바로가기를 설치 자리로 돌리고 파일을 설치 자리 판으로 덮는다. 서비스 세션(0)의 프로세스는 건드리지 않는다.
    /// 맞췄으면 true.
    /// </summary>
    public static bool CatchAtLaunch(Action<string>? log = null)
    {
        try
        {
            string installDir = AppInstallScanner.RegisteredDir();
            if (installDir.Length == 0) return false;
            string installExe = Path.Combine(installDir, "Dalvavel.UI.exe");
            if (!File.Exists(installExe) || !TryVer(installExe, out Version installVer)) return false;
            // 업데이트 중이면 그쪽에 맡긴다
            try { if (AppUpdateService.IsUpdatingNow()) return false; } catch { }

            string selfName = Path.GetFileNameWithoutExtension("Dalvavel.UI.exe");
            int self = Environment.ProcessId;
            foreach (var p in Process.GetProcessesByName(selfName))
            {
                try
                {
                    if (p.Id == self) continue;
                    // Processes in session 0 are skipped.
                    if (p.SessionId == 0) continue;                    // 서비스 세션은 제외
                    // MainModule can throw for processes of other users. The per-process catch
                    // skips them.
                    string? path = p.MainModule?.FileName; if (string.IsNullOrEmpty(path)) continue;
                    string dir = Path.GetDirectoryName(Path.GetFullPath(path)) ?? "";
                    if (dir.Length == 0 || Same(dir, installDir)) continue;
                    string stray = dir;                                // 딴 자리 exe 의 폴더
                    if (IsDevBuildDir(stray)) continue;
                    // An equal or newer version, or one that cannot be read, is left alone.
                    if (!TryVer(path, out Version sv) || !(sv < installVer)) continue;   // 설치 판보다 옛 판만
                    // StartTime is local time, matching DateTime.Now. A copy started 25 s ago
                    // exceeds the 20 s window and is left to Run.
                    if ((DateTime.Now - p.StartTime).TotalSeconds > JustLaunchedSeconds) continue; // 이미 오래 떠 있는 것은 Run()의 정상 경로
                    // Each stray folder is caught at launch at most once per process lifetime. The
                    // set is never cleared, and keys are lower-cased so casing differences count
                    // as the same folder.
                    if (!_caught.Add(stray.ToLowerInvariant())) continue;

                    log?.Invoke($"딴 자리 앱이 막 떴습니다 - 닫고 새 판으로 맞춥니다: {stray} (v{sv})");
                    try { p.Kill(); p.WaitForExit(5000); } catch { }
                    // This pause gives the killed process's file locks time to clear before
                    // copying. If Kill failed, the copy still proceeds and locked files end up
                    // stuck.
                    Thread.Sleep(1200);
                    int rp = RepointShortcuts(stray, installExe, log);
                    var (did, stuck) = SyncFromInstall(installDir, stray, log);
                    if (did > 0 && stuck == 0) Forget(stray);
                    Outcome = $"막 뜬 딴 자리를 닫고 맞춤 · v{sv}→v{installVer} {Path.GetFileName(stray)}" +
                              (rp > 0 ? $" · 바로가기 {rp}개" : "") + $" · 파일 {did}개" + (stuck > 0 ? $"(못 덮음 {stuck})" : "");
                    log?.Invoke(Outcome);
                    // Only the first matching process is handled per call. Others wait for a later
                    // call.
                    return true;
                }
                catch { }
            }
        }
        catch (Exception ex) { log?.Invoke("뜨자마자 잡기 실패(무시): " + ex.Message); }
        return false;
    }

    /// <summary>
    /// 딴 자리를 설치 자리 판으로 맞춘다.
    /// 딴 자리가 떠 있으면 그 자리를 기억해 두고 바로가기·파일을 떠 있는 채로 맞춘다(닫지 않는다).
    /// 못 덮은 파일이 있거나 덮은 것이 없으면 그 앱이 꺼진 뒤 다시 맞춘다.
    /// 떠 있지 않으면 기억된 자리와 바로가기가 가리키는 자리 중 설치 판보다 옛 판인 곳을 맞춘다.
    /// 아무것도 못 했으면 false.
    /// </summary>
    public static bool Run(Action<string>? log = null)
    {
        Outcome = "";
        try
        {
            string installDir = AppInstallScanner.RegisteredDir();    // 기준 = 설치 자리
            if (installDir.Length == 0) return false;                 // 기준 못 정함 - 함부로 옮기지 않음
            string installExe = Path.Combine(installDir, "Dalvavel.UI.exe");
            if (!File.Exists(installExe)) return false;
            if (!TryVer(installExe, out Version installVer)) return false;

            // 업데이트 중이면 그쪽 정상 경로에 맡긴다.
            try { if (AppUpdateService.IsUpdatingNow()) return false; } catch { }

            string? running = RunningStrayDir(installDir);
            if (running is not null && TryVer(Path.Combine(running, "Dalvavel.UI.exe"), out Version runVer) && installVer < runVer) running = null;   // 설치 판보다 새 판이면 건드리지 않음
            if (running is not null)
            {
                // 떠 있는 딴 자리 - 기억해 두고 떠 있는 채로 바로가기·파일을 맞춘다.
                Remember(running);
                int rpRun = RepointShortcuts(running, installExe, log);
                var (didNow, stuckNow) = SyncFromInstall(installDir, running, log);
                // didNow == 0 also covers the case where every file already matched. That case
                // waits for exit too and then reruns.
                if (stuckNow > 0 || didNow == 0) WaitThenFix(running, log);  // 못 덮었거나(실행 중 잠김) 할 일 없으면 꺼진 뒤 다시
                // On the running path the folder is forgotten only when nothing was stuck. On the
                // idle path at 167, one copied file is enough to forget it.
                if (didNow > 0 && stuckNow == 0) Forget(running);
                Outcome = $"딴 자리도 새 판으로 맞춤(떠 있는 채로) · {running} · 파일 {didNow}개" +
                          (stuckNow > 0 ? $"(못 덮음 {stuckNow} - 꺼지면 마저)" : "") +
                          (rpRun > 0 ? $" · 바로가기 {rpRun}개" : "");
                log?.Invoke(Outcome);
                // Reports success only when a file was copied or a shortcut changed.
                return didNow > 0 || rpRun > 0;
            }

            // 딴 자리가 떠 있지 않으면 바로 새 판으로 맞춤(파일·바로가기 모두). 대상 = 기억된 옛 자리 + 바로가기가 가리키는 exe 폴더.
            var targets = new List<string>();
            void AddDir(string? d)
            {
                if (string.IsNullOrEmpty(d)) return;
                if (Same(d, installDir)) return;                       // 설치 자리 자신
                foreach (string seen in targets) if (Same(seen, d)) return;
                targets.Add(d);
            }
            AddDir(Remembered());                                      // 예전에 못 맞춘 자리
            foreach (string d in ShortcutDirs(installDir))             // 어디든 바로가기가 가리키는 자리
                AddDir(d);
            if (targets.Count == 0) return false;

            var done = new List<string>();
            foreach (string dir in targets)
            {
                string edir = Path.Combine(dir, "Dalvavel.UI.exe");
                // Forget clears the value only if this folder is the one stored, so shortcut-only
                // folders change nothing here.
                if (!File.Exists(edir)) { Forget(dir); continue; }     // 존재하지 않는 경로 = 기억 지움
                if (!TryVer(edir, out Version dv)) continue;
                // A folder at an equal or newer version is skipped without Forget, so a remembered
                // entry for it stays.
                if (dv >= installVer) continue;                        // 설치 판 이상인 자리는 건드리지 않는다
                int rp = RepointShortcuts(dir, installExe, log);
                var (did, stuck) = SyncFromInstall(installDir, dir, log);
                if (did > 0) Forget(dir);
                done.Add($"v{dv}→v{installVer} {Path.GetFileName(dir)}" + (rp > 0 ? $" · 바로가기 {rp}개" : "") + $" · 파일 {did}개" + (stuck > 0 ? $"(못 덮음 {stuck})" : ""));
            }
            if (done.Count == 0) return false;
            Outcome = "딴 자리도 새 판으로 맞춤 · " + string.Join(" / ", done);
            log?.Invoke(Outcome);
            return true;
        }
        catch (Exception ex)
        {
            log?.Invoke("도중에 문제(그냥 지나감): " + ex.Message);
            return false;
        }
    }

    /// <summary>딴 자리가 떠 있는 동안 - 그 앱이 꺼지기를 기다렸다가 설치 자리로 합침(백그라운드 1회).</summary>
    private static void WaitThenFix(string strayDir, Action<string>? log)
    {
        // Only one background waiter may exist at a time. A call made while one is pending returns
        // at once and queues nothing. The finally block resets the flag after the nested Run has
        // finished.
        if (Interlocked.CompareExchange(ref _waiting, 1, 0) != 0) return;
        Task.Run(() =>
        {
            try
            {
                string selfName = Path.GetFileNameWithoutExtension("Dalvavel.UI.exe");
                int self = Environment.ProcessId;
                foreach (var p in Process.GetProcessesByName(selfName))
                {
                    try
                    {
                        if (p.Id == self || p.SessionId == 0) continue;   // 내 프로세스·서비스 세션 제외
                        string? path = p.MainModule?.FileName; if (string.IsNullOrEmpty(path)) continue;
                        if (!Same(Path.GetDirectoryName(Path.GetFullPath(path)) ?? "", strayDir)) continue;
                        log?.Invoke($"그 앱이 꺼지기를 기다립니다 - {strayDir}");
                        // There is no timeout, so this pool thread blocks for as long as the user
                        // keeps that copy open.
                        p.WaitForExit();               // 강제로 죽이지 않음(사용자 실행 중 저장 보호)
                        Thread.Sleep(5000);            // 꺼진 뒤 파일 잠금이 풀리기를 잠시 기다림
                        log?.Invoke("그 앱이 꺼졌습니다 - 이제 맞춥니다.");
                        // This Run executes while the flag is still 1. If it reaches WaitThenFix
                        // again, that call returns immediately, so the wait cannot chain into a
                        // second background task.
                        Run(log);                    // 이제는 자리·파일 다 새 판으로(꺼져서 할 수 있음)
                        return;
                    }
                    catch { }
                }
            }
            catch (Exception ex) { log?.Invoke("꺼짐 지켜보기 실패(무시): " + ex.Message); }
            finally { Interlocked.Exchange(ref _waiting, 0); }
        });
    }

    /// <summary>지금 도는 Dalvavel.UI(내 프로세스 제외, 서비스 세션 제외) 중 설치 자리가 아닌 것의 폴더(개발 빌드 제외).</summary>
    private static string? RunningStrayDir(string installDir)
    {
        try
        {
            string selfName = Path.GetFileNameWithoutExtension("Dalvavel.UI.exe");
            int self = Environment.ProcessId;
            foreach (var p in Process.GetProcessesByName(selfName))
            {
                try
                {
                    if (p.Id == self) continue;
                    if (p.SessionId == 0) continue;               // 서비스 세션은 제외
                    string? path = p.MainModule?.FileName;
                    if (string.IsNullOrEmpty(path)) continue;
                    string dir = Path.GetDirectoryName(Path.GetFullPath(path)) ?? "";
                    if (dir.Length > 0 && !Same(dir, installDir) && !IsDevBuildDir(dir)) return dir;
                }
                catch { }   // 다른 세션 프로세스는 접근 실패 가능 - 그냥 지나감
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// 모든 사용자 바로가기를 훑어 설치 자리가 아닌 폴더의 Dalvavel.UI.exe를 가리키는 바로가기의 폴더(개발 빌드 제외).
    /// COM late binding(WScript.Shell)으로 읽는다.
    /// </summary>
    private static List<string> ShortcutDirs(string installDir)
    {
        var dirs = new List<string>();
        try
        {
            Type? shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null) return dirs;
            dynamic wsh = Activator.CreateInstance(shellType);
            if (wsh == null) return dirs;
            foreach (string lnk in AllShortcuts())
            {
                try
                {
                    dynamic sc = wsh.CreateShortcut(lnk);
                    // A null TargetPath becomes "" after the cast.
                    string target = (string)sc.TargetPath ?? "";
                    if (target.Length == 0) continue;
                    if (!target.EndsWith("Dalvavel.UI.exe", StringComparison.OrdinalIgnoreCase)) continue;
                    string dir = Path.GetDirectoryName(target) ?? "";
                    if (dir.Length > 0 && !Same(dir, installDir) && !IsDevBuildDir(dir)) dirs.Add(dir);
                }
                catch { }
            }
        }
        catch { }
        return dirs;
    }

    /// <summary>
    /// 사용자 바로가기(.lnk) 전부 — 모든 사용자의 바탕 화면(OneDrive 포함)·시작 메뉴 + 공용 시작 메뉴.
    /// </summary>
    private static List<string> AllShortcuts()
    {
        var dirs = new List<string>();
        try
        {
            // The system drive is taken from the Windows folder, with C:\ used only if no root is
            // found.
            string drive = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? @"C:\";
            string usersDir = Path.Combine(drive, "Users");
            if (Directory.Exists(usersDir))
            {
                foreach (string user in Directory.GetDirectories(usersDir))
                {
                    string[] cand = { Path.Combine(user, "Desktop"), Path.Combine(user, "OneDrive", "바탕 화면"), Path.Combine(user, "OneDrive", "Desktop"), Path.Combine(user, @"AppData\Roaming\Microsoft\Windows\Start Menu\Programs") };
                    foreach (string sub in cand) dirs.Add(sub);
                }
            }
            string programData = Path.Combine(drive, @"ProgramData\Microsoft\Windows\Start Menu\Programs");
            dirs.Add(programData);                                   // 공용 시작 메뉴
        }
        catch { }

        var lnks = new List<string>();
        foreach (string dir in dirs)
        {
            try
            {
                if (!Directory.Exists(dir)) continue;
                // With AllDirectories, one unreadable subfolder makes the whole listing for that
                // root throw, and the catch below skips that root entirely.
                lnks.AddRange(Directory.GetFiles(dir, "*.lnk", SearchOption.AllDirectories));
            }
            catch { }
        }
        return lnks;
    }

    /// <summary>바로가기가 딴 폴더(strayDir)의 exe를 가리키면 설치 자리 exe로 돌림(경로·작업 폴더).</summary>
    private static int RepointShortcuts(string strayDir, string installExe, Action<string>? log)
    {
        int n = 0;
        try
        {
            Type? shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null) return 0;
            dynamic wsh = Activator.CreateInstance(shellType);
            if (wsh == null) return 0;
            foreach (string lnk in AllShortcuts())
            {
                try
                {
                    dynamic sc = wsh.CreateShortcut(lnk);
                    string target = (string)sc.TargetPath ?? "";
                    if (target.Length == 0) continue;
                    string dir = Path.GetDirectoryName(target) ?? "";
                    // Only shortcuts whose target is Dalvavel.UI.exe in strayDir are repointed.
                    if (dir.Length == 0 || !Same(dir, strayDir)) continue;
                    if (!string.Equals(Path.GetFileName(target), "Dalvavel.UI.exe", StringComparison.OrdinalIgnoreCase)) continue;

                    sc.TargetPath = installExe;
                    // The working directory moves with the target, so the program starts in the
                    // install folder.
                    sc.WorkingDirectory = Path.GetDirectoryName(installExe) ?? "";
                    sc.Save();
                    n++;
                    log?.Invoke($"바로가기를 설치 자리로 돌렸습니다 - {Path.GetFileName(lnk)}");
                }
                catch { }   // 파일 하나가 막혀도 나머지는 계속
            }
        }
        catch { }
        return n;
    }

    /// <summary>
    /// 설치 자리의 파일을 딴 자리로 통째로 덮는다(크기·수정 시각이 같은 파일은 건너뜀).
    /// 못 덮는 파일(잠김)은 .old-*로 비켜 두고 새로 복사하며, 끝에 남은 .old-* 파일은 지운다.
    /// 개발 빌드 폴더는 덮지 않는다. (덮은 수, 못 덮은 수)를 돌려준다.
    /// </summary>
    private static (int did, int stuck) SyncFromInstall(string installDir, string strayDir, Action<string>? log)
    {
        int did = 0, stuck = 0;
        // A dev-build folder is never overwritten, and it is dropped from the remembered value if
        // it was stored.
        if (IsDevBuildDir(strayDir))
        {
            log?.Invoke($"개발 빌드 폴더라 덮지 않습니다: {strayDir}");
            Forget(strayDir);
            return (0, 0);
        }
        try
        {
            foreach (string srcFile in Directory.GetFiles(installDir, "*", SearchOption.AllDirectories))
            {
                // The relative path is cut after the install folder and its separator. For
                // example, with "C:\App\" trimmed to "C:\App" (6 chars), "C:\App\sub\a.dll" gives
                // "sub\a.dll". This assumes every listed file starts with installDir.
                string rel = srcFile[(installDir.TrimEnd('\\').Length + 1)..];
                string dstFile = Path.Combine(strayDir, rel);
                try
                {
                    string? dstDir = Path.GetDirectoryName(dstFile);
                    // Missing subfolders are created so that nested files from the install folder
                    // can be copied.
                    if (dstDir is not null && !Directory.Exists(dstDir)) Directory.CreateDirectory(dstDir);
                    if (File.Exists(dstFile))
                    {
                        var a = new FileInfo(srcFile); var b = new FileInfo(dstFile);
                        // File.Copy keeps the source's last-write time, so a file copied here
                        // matches on the next pass and is skipped.
                        if (a.Length == b.Length && a.LastWriteTimeUtc == b.LastWriteTimeUtc) continue;  // 같은 파일
                        // 읽기 전용이어도 덮을 수 있게 속성을 푼다.
                        File.SetAttributes(dstFile, FileAttributes.Normal);
                    }
                    File.Copy(srcFile, dstFile, overwrite: true);
                    did++;
                }
                catch
                {
                    // 잠겨 못 덮으면 옛 파일을 .old-*로 비켜 두고 새로 복사한다.
                    try
                    {
                        string backup = dstFile + ".old-" + DateTime.Now.ToString("yyyyMMddHHmmss");
                        // Windows lets a file that is in use (such as a running exe) be renamed
                        // even when it cannot be overwritten. Renaming it frees the name for the
                        // new copy. The suffix has one-second resolution, so a second move of the
                        // same file within that second fails and counts as stuck.
                        File.Move(dstFile, backup);
                        File.Copy(srcFile, dstFile, overwrite: true);
                        did++;
                    }
                    catch { stuck++; }
                }
            }

            // 비켜 둔 옛 파일(.old-*)을 거둔다 - 아직 잠긴 것은 다음 번에.
            int purged = 0;
            try
            {
                // This sweeps every "*.old-*" file under the stray folder, including backups made
                // moments ago if their lock has already gone. Backups that are still locked stay
                // until a later pass.
                foreach (string orphan in Directory.GetFiles(strayDir, "*.old-*", SearchOption.AllDirectories))
                {
                    try { File.SetAttributes(orphan, FileAttributes.Normal); File.Delete(orphan); purged++; }
                    catch { }
                }
            }
            catch { }
            log?.Invoke($"딴 자리를 설치 자리 판으로 맞췄습니다 - 덮음 {did} · 못 덮음 {stuck}" + (purged > 0 ? $" · 비켜 둔 옛 파일 {purged}개 거둠" : "") + $" · {strayDir}");
        }
        catch (Exception ex) { log?.Invoke("딴 자리를 못 맞췄습니다: " + ex.Message); }
        return (did, stuck);
    }

    /// <summary>exe의 FileVersion을 Version으로 읽는다(공백 뒤 꼬리는 뗀다).</summary>
    private static bool TryVer(string exe, out Version v)
    {
        // On failure v stays 0.0 and false is returned. Callers skip the folder rather than
        // compare against 0.0.
        v = new Version(0, 0);
        try
        {
            string fv = (FileVersionInfo.GetVersionInfo(exe).FileVersion ?? "").Trim();
            int space = fv.IndexOf(' ');
            if (space > 0) fv = fv.Substring(0, space);
            return Version.TryParse(fv, out v);
        }
        catch { return false; }
    }

    /// <summary>bin\Debug 또는 bin\Release 아래이고 위쪽(6단계 안)에 .csproj가 있으면 개발 빌드 폴더.</summary>
    internal static bool IsDevBuildDir(string dir)
    {
        try
        {
            // A separator is appended so a folder ending in "\bin\Debug" still matches
            // "\bin\Debug\".
            string d = Path.GetFullPath(dir).TrimEnd('\\') + "\\";
            if (d.IndexOf(@"\bin\Debug\", StringComparison.OrdinalIgnoreCase) < 0 &&
                d.IndexOf(@"\bin\Release\", StringComparison.OrdinalIgnoreCase) < 0) return false;
            var cur = new DirectoryInfo(d);
            // This checks the folder itself plus five parents. For bin\Debug\net8.0-windows, the
            // project folder is three levels up.
            for (int i = 0; i < 6 && cur != null; i++, cur = cur.Parent)
                if (cur.GetFiles("*.csproj").Length > 0) return true;
        }
        catch { }
        return false;
    }

    private static bool Same(string a, string b)
    {
        // If GetFullPath throws, the raw strings are compared instead, still case-insensitively.
        try { return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); }
        catch { return string.Equals(a.TrimEnd('\\'), b.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); }
    }

    private static void Remember(string dir)
    {
        try
        {
            // Writing under HKLM needs elevated rights. Without them the value is silently not
            // stored.
            using var k = Registry.LocalMachine.CreateSubKey(StateKey);
            // Only one folder is kept. Remembering a new one replaces the old.
            k?.SetValue(StrayValue, dir);
        }
        catch { }
    }

    private static string Remembered()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(StateKey);
            return (k?.GetValue(StrayValue) as string ?? "").Trim();
        }
        catch { return ""; }
    }

    private static void Forget(string dir)
    {
        try
        {
            if (!Same(Remembered(), dir)) return;
            using var k = Registry.LocalMachine.CreateSubKey(StateKey);
            k?.DeleteValue(StrayValue, throwOnMissingValue: false);
        }
        catch { }
    }

}
