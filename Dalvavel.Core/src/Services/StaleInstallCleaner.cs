using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Dalvavel.Core.Services;

/// <summary>
/// 옛 벌(예전 자리에 남은 설치본)을 **뽑는** 청소기 — 이쪽은 **들어내고 서비스·바로가기를 새
/// 자리로 옮긴다**.
/// </summary>
public static class StaleInstallCleaner
{
    /// <summary>
    /// "" unless the last call actually cleaned something. It is reset at the start of each call.
    /// </summary>
    public static string Outcome { get; private set; } = "";

    private const string ServiceName = "DalvavelInputAgent";
    // Inno 제품 코드.
    private const string UninstallKey32 = "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{B7E3A9D4-5C21-4F6E-9A8B-3F2D8C41A7E6}_is1";
    private const string DoneKey = "Software\\Dalvavel";
    private const string DoneValue = "StaleInstallCleaned";

    /// <summary>
    /// Returns true only when a stale folder was acted on. It never throws; errors go to log and
    /// return false.
    /// </summary>
    public static bool TryCleanOnce(System.Action<string>? log = null)
    {
        Outcome = "";
        try
        {
            var stale = FindStaleDir(out var staleVer, out var why);
            if (stale.Length == 0)
            {
                // 못 치운 이유(실행 중·설치 자리·버전)를 여는 말에 적는다 —
                // 적지 않으면 "왜 안 치웠나" 가 진단기록에서만 나온다
                if (why.Length > 0 && log != null) log($"[옛 벌] {why}");
                return false;
            }
            // The cleaned mark alone is not enough. While locked files keep the folder present,
            // cleanup runs again on every startup.
            if (AlreadyCleaned(stale) && !Directory.Exists(stale)) return false; // 치워 본 적이 있고 이미 없음 — 끝

            var mine = GoodExe(); // 치운 뒤 서비스·바로가기가 향할 자리(지금 도는 이것)
            if (log != null)
                log($"[옛 벌] 옛 설치본이 남아 있습니다 - {stale} (v{staleVer}). 치웁니다.");

            var done = new System.Collections.Generic.List<string>();
            if (RepointService(stale, mine, log)) done.Add("서비스");
            var scut = RepointShortcuts(stale, mine, log);
            if (scut > 0) done.Add($"바로가기 {scut}개");
            var gone = DeleteDir(stale, log); // 잠긴 파일이 있으면 남는다 — 그건 다음에 다시 본다
            // The uninstall record is dropped only when nothing is left. While files remain, the
            // Programs entry still points at them.
            if (gone == 0)
            {
                done.Add("폴더 지움");
                if (RemoveUninstallRecord(log)) done.Add("설치기록 지움");
            }
            else done.Add($"파일 {gone}개 남음(잠김)");

            MarkCleaned(stale);
            Outcome = $"옛 벌 치움 v{staleVer} · {string.Join(" · ", done)}";
            if (log != null) log($"[옛 벌] {Outcome}");
            return true;
        }
        catch (System.Exception ex)
        {
            if (log != null) log($"[옛 벌] 치우는 중 문제가 생겼습니다(그냥 지나갑니다): {ex.Message}");
            return false;
        }
    }

    // ── 내가 돌고 있는 쪽 ──────────────────────────────────
    private static string GoodExe()
    {
        try
        {
            var dir = AppInstallScanner.RegisteredDir();
            if (dir.Length > 0)
            {
                var p = Path.Combine(dir, "Dalvavel.UI.exe");
                if (File.Exists(p)) return p; // 레지스트리에 적힌 진짜 설치 자리
            }
        }
        catch { /* 실행 폴더로 간다 */ }
        // This falls back to the running folder when no registered install exe is found.
        return Path.Combine(AppContext.BaseDirectory.TrimEnd('\\'), "Dalvavel.UI.exe");
    }

    /// <summary>들어내도 되는 옛 벌(없으면 ""). 보수적으로 — 뽑기는 되돌리기 어려우니 틀리지 않을 때만.</summary>
    private static string FindStaleDir(out string staleVer, out string why)
    {
        staleVer = "";
        why = "";
        // PF86 자리에 있는 설치본만 본다.
        var spot = AppInstallScanner.Scan().FirstOrDefault(s => s.Label == "PF86" && s.Exists);
        if (spot == null) return "";
        if (spot.IsRunning) { why = "우리가 그 자리에서 돌고 있어 손대지 않습니다."; return ""; }
        var dir = Path.GetDirectoryName(spot.Path) ?? "";
        if (dir.Length == 0) return "";

        var registered = AppInstallScanner.RegisteredDir(); // 레지스트리에 적힌 우리의 설치 자리(있으면)
        // Full paths are compared without a trailing backslash and case-insensitively, so "C:\X\"
        // and "c:\x" count as the same place.
        if (registered.Length > 0 && string.Equals(Path.GetFullPath(registered).TrimEnd('\\'), Path.GetFullPath(dir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
        { why = "그 자리가 설치본이 적어 둔 '설치 자리' 라 손대지 않습니다."; return ""; }

        // "옛 것" 은 확실해야 한다 — 그 벌의 버전이 우리보다 낮을 때만
        var mine = "";
        // Our version comes from the running folder, not from GoodExe. If it can't be read it
        // stays "", and the check below refuses to clean.
        try { mine = System.Diagnostics.FileVersionInfo.GetVersionInfo(Path.Combine(AppContext.BaseDirectory, "Dalvavel.UI.exe")).FileVersion ?? ""; } catch { /* 모름 */ }
        // Both versions must parse and the old one must be strictly lower. An unreadable or empty
        // version on either side leaves the folder alone. With System.Version, a three-part value
        // sorts below the same four-part one: 2.0.0 < 2.0.0.0.
        if (!System.Version.TryParse(Trim4(spot.Version), out var sv) || !System.Version.TryParse(Trim4(mine), out var mv) || !(sv < mv))
        { why = $"그 벌(v{spot.Version})이 우리(v{mine})보다 낮지 않아 손대지 않습니다."; return ""; }
        if (RunningIn(dir)) { why = "그 자리의 프로그램이 지금 돌고 있어 손대지 않습니다."; return ""; }

        staleVer = spot.Version;
        return dir;
    }

    /// <summary>"2.0.0.28" 꼴은 그대로, 빈 꼬리·접미는 잘라낸다(비교용).</summary>
    private static string Trim4(string v)
    {
        var s = (v ?? "").Trim();
        var sp = s.IndexOf(' ');        // "2.0.0.28 (…, built …, target win-x64)"
        if (sp > 0) s = s[..sp];
        var parts = s.Split('.');
        if (parts.Length < 4) return s;
        return string.Join('.', parts[0], parts[1], parts[2], parts[3]);
    }

    private static bool RunningIn(string dir)
    {
        try
        {
            var norm = Path.GetFullPath(dir).TrimEnd('\\');
            // GetProcessesByName takes the name without ".exe".
            foreach (var p in System.Diagnostics.Process.GetProcessesByName(Path.GetFileNameWithoutExtension("Dalvavel.UI.exe")))
            {
                try
                {
                    // MainModule throws for processes of other sessions or higher rights. Such a
                    // process is skipped, not counted as running.
                    var f = p.MainModule?.FileName;
                    if (string.IsNullOrEmpty(f)) continue;
                    if (string.Equals(Path.GetDirectoryName(Path.GetFullPath(f))?.TrimEnd('\\') ?? "", norm, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                catch { /* 다른 계정 것은 못 본다 — 닿는 것만으로 판단 */ }
            }
        }
        catch { /* 판단 못하면 돌지 않는 것으로 친다 */ }
        return false;
    }

    // ── 서비스: 서비스가 옛 벌의 자리를 물고 있으면 우리 것으로 ──
    private static bool RepointService(string staleDir, string mineExe, System.Action<string>? log)
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey($"SYSTEM\\CurrentControlSet\\Services\\{ServiceName}");
            if (k?.GetValue("ImagePath") is not string ip || ip.Trim().Length == 0) return false;

            if (ip.IndexOf(staleDir, StringComparison.OrdinalIgnoreCase) < 0) return false; // 옛 자리를 물고 있지 않다 — 손대지 않는다
            if (log != null) log("[옛 벌] 도우미 서비스가 옛 자리를 물고 있어 돌려놓습니다.");
            // sc.exe needs the space after "binPath=". The inner escaped quotes keep a path with
            // spaces together and leave --input-agent outside it, giving binPath=
            // "\"...\Dalvavel.UI.exe\" --input-agent".
            Run("sc.exe", $"config {ServiceName} binPath= \"\\\"{mineExe}\\\" --input-agent\"");
            return true;
        }
        catch (System.Exception ex)
        {
            if (log != null) log($"[옛 벌] 서비스 자리를 못 고쳤습니다: {ex.Message}");
            return false;
        }
    }

    // ── 바로가기(.lnk): 타깃이 옛 벌을 가리키면 우리 것으로 ──
    //
    // 바탕화면·시작 메뉴·시작프로그램의 .lnk 를 훑어, WScript.Shell COM 으로 대상과 작업 폴더만
    // 고쳐 적는다. 인수·설명은 그대로 둔다.
    private static int RepointShortcuts(string staleDir, string mineExe, System.Action<string>? log)
    {
        int fixed_ = 0;
        try
        {
            var dirs = new System.Collections.Generic.List<string>();
            // GetFolderPath returns "" for a folder that doesn't exist on this machine, and those
            // are skipped.
            void AddDir(Environment.SpecialFolder r) { try { var d = Environment.GetFolderPath(r); if (d.Length > 0) dirs.Add(d); } catch { /* 빠진 자리 */ } }
            AddDir(Environment.SpecialFolder.DesktopDirectory);
            AddDir(Environment.SpecialFolder.CommonDesktopDirectory);
            AddDir(Environment.SpecialFolder.Programs);
            AddDir(Environment.SpecialFolder.CommonPrograms);
            AddDir(Environment.SpecialFolder.Startup);
            AddDir(Environment.SpecialFolder.CommonStartup);

            var links = new System.Collections.Generic.List<string>();
            foreach (var d in dirs)
            {
                try
                {
                    if (!Directory.Exists(d)) continue;
                    links.AddRange(Directory.GetFiles(d, "*.lnk", SearchOption.AllDirectories));
                }
                catch { /* 못 훑은 갈래 */ }
            }
            if (links.Count == 0) return 0;

            var t = Type.GetTypeFromProgID("WScript.Shell");
            if (t == null) return 0; // COM 없는 환경 — 고치지 않고 지나간다
            dynamic shell = Activator.CreateInstance(t)!;
            if (shell == null) return 0;

            foreach (var lnk in links)
            {
                try
                {
                    dynamic sc = shell.CreateShortcut(lnk);
                    string target; try { target = (string)(sc.TargetPath ?? ""); } catch { target = ""; }
                    // Only links whose target contains the old folder are rewritten. Others are
                    // left exactly as they were.
                    if (target.Length == 0 || target.IndexOf(staleDir, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    sc.TargetPath = mineExe;
                    // The working directory follows the new exe so relative paths resolve there.
                    sc.WorkingDirectory = Path.GetDirectoryName(mineExe) ?? "";
                    sc.Save();
                    fixed_++;
                    if (log != null) log($"[옛 벌] 바로가기를 돌려놓았습니다 - {Path.GetFileName(lnk)}");
                }
                catch { /* 이 .lnk 하나는 건드리지 않는다 */ }
            }
        }
        catch (System.Exception ex)
        {
            if (log != null) log($"[옛 벌] 바로가기를 못 봤습니다: {ex.Message}");
        }
        return fixed_;
    }

    // ── 폴더: 들어내고, 설치 기록도 지운다 ──
    private static int DeleteDir(string dir, System.Action<string>? log)
    {
        try
        {
            if (!Directory.Exists(dir)) return 0;
            // 가장 깔끔한 길 — 통째로 지운다.
            try { Directory.Delete(dir, true); } catch { /* 아래에서 하나씩 본다 */ }
            if (!Directory.Exists(dir)) return 0;

            int left = 0;
            foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
            {
                // File.Delete fails on read-only files, so attributes are reset first.
                try { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); } // 읽기 전용을 벗기고 지운다
                catch { left++; } // 지금 돌고 있는 중인 것 등 — 남겨 두고 다음에 다시 본다
            }
            // The count returned is the number of undeletable files. 0 means the tree is gone, or
            // at most empty folders failed to go.
            if (left == 0) try { Directory.Delete(dir, true); } catch { /* 빈 폴더 껍데기쯤은 남겨 둔다 */ }
            else if (log != null) log($"[옛 벌] 파일 {left}개가 잠겨 있어 남겼습니다 - 다음에 다시 봅니다.");
            return left;
        }
        catch (System.Exception ex)
        {
            if (log != null) log($"[옛 벌] 폴더를 못 지웠습니다: {ex.Message}");
            // A failure counts as files left, so the uninstall record is kept.
            return 1; // 못 치웠으니 남은 것으로 친다
        }
    }

    /// <summary>옛 벌의 "프로그램 추가/제거" 기록(`{B7E…}_is1`) — 폴더를 치우면 가리키는 곳이 없어 제어판에 좀비로 남는다.</summary>
    private static bool RemoveUninstallRecord(System.Action<string>? log)
    {
        try
        {
            // The key is opened only to see whether it exists, so a missing record returns false.
            using var k = Registry.LocalMachine.OpenSubKey(UninstallKey32, writable: false);
            if (k == null) return false;
            // The false argument makes a missing key a no-op. Writing under HKLM needs admin
            // rights; otherwise this throws, and the failure is logged.
            Registry.LocalMachine.DeleteSubKeyTree(UninstallKey32, false);
            return true;
        }
        catch (System.Exception ex)
        {
            if (log != null) log($"[옛 벌] 설치기록을 못 지웠습니다: {ex.Message}");
            return false;
        }
    }

    private static void Run(string exe, string args)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true };
            using var p = System.Diagnostics.Process.Start(psi);
            // The wait is capped at 15 s so startup can't hang. A slower sc.exe keeps running
            // unobserved.
            p?.WaitForExit(15000);
        }
        catch { /* 이어서 할 일이 없어도 지나간다 */ }
    }

    // ── 한 번만 — 치운 뒤의 시동에서는 다시 보지 않는다(치워지질 않으면 매번 실행된다) ──
    private static bool AlreadyCleaned(string dir)
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(DoneKey);
            return k?.GetValue(DoneValue) is string s && string.Equals(s.Trim(), dir.Trim(), StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    private static void MarkCleaned(string dir)
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(DoneKey);
            k?.SetValue(DoneValue, dir);
        }
        catch { /* 기록 못해도 다음에 다시 보면 그만이다 */ }
    }
}
