using System.Diagnostics;
using System.Linq;
using System.IO;
using Microsoft.Win32;

namespace Dalvavel.Core.Services;

/// <summary>
/// ③ 진단 — 우리 프로그램이 설치된 자리를 찾는다. “옛 줄기(Dalvavel.UI)가 문서·보고설정 폴더를
/// 붙잡아 새 설치가 못 돌던” 사건(v0.1.3~v0.1.5) 때 자리를 바로 보려고.
///
/// 왜 추정이 아니라 되묻나 (AppPaths의 EXE 폴더와 같은 원칙): 이 프로그램은 64비트로 바뀌며
/// Program Files(기본 자리) / Program Files (x86) 두 벌이 존재할 수 있고, 설치 자리를 바꾼
/// 사람이 있을 수 있다. 찍기(하드코드)는 “바로 이 사건”을 놓친다.
/// 찾는 근거: 잘 알려진 두 기본자리 → 설치자가 적은 레지스트리(InstallLocation) → 지금 돌고 있는
/// exe의 실제 경로. 진단이라 실패해도 멈추지 않는다(못 찾은 자리는 빠진다).
/// </summary>
public static class AppInstallScanner
{
    public sealed record Spot(string Label, string Path, bool Exists, string Version, bool IsRunning);

    /// <summary>찾을 수 있는 설치 자리 — 기본 자리 둘 + 설치자리 + 지금 도는 곳(중복 제거).</summary>
    public static List<Spot> Scan()
    {
        var running = "";
        // BaseDirectory ends with a separator. It is trimmed so the comparison in Add matches.
        try { running = Path.GetFullPath(AppContext.BaseDirectory.TrimEnd('\\')); } catch { }

        var list = new List<Spot>();
        string pf64 = "", pf86 = "";
        try { pf64 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "DalvaVel SmartManager"); } catch { }
        try { pf86 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "DalvaVel SmartManager"); } catch { }
        Add("PF64", pf64, ref list, ref running);
        // In a 32-bit process both special folders can resolve to the same path. This check stops
        // one folder from being listed twice and counted as two installs.
        if (!SameDir(pf86, pf64)) Add("PF86", pf86, ref list, ref running);

        // 설치자리: 설치 때 Setup가 적어 둔 값. 루아(Updater.lua)도 읽는 곳과 같은 값.
        var reg = RegisteredDir();
        // A registered folder that matches a default folder is skipped for the same reason.
        if (!SameDir(reg, pf64) && !SameDir(reg, pf86)) Add("설치자리", reg, ref list, ref running);

        // 지금 도는 곳이 위 셋 어디에도 없으면(다른 곳에 깔았던 때) 따로 보여 준다.
        bool hit = false;
        foreach (var x in list) if (x.IsRunning) hit = true;
        // The running folder is added only when no earlier spot matched it, so it is never listed
        // twice. If the running path could not be read, it is left out.
        if (!hit && running.Length > 0) Add("실행자리", running, ref list, ref running);
        return list;
    }

    /// <summary>설치자리 레지스트리(HKLM, AppId 고정) — 설치자가 적어 둔 값이 있으면.</summary>
    public static string RegisteredDir()
    {
        const string appIdGuid = "{B7E3A9D4-5C21-4F6E-9A8B-3F2D8C41A7E6}";
        // 64비트 자리 먼저(이 프로그램은 win-x64), 그 다음 32비트 자리를 본다.
        foreach (var path in new[]
                 {
                     "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + appIdGuid + "_is1",
                     "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + appIdGuid + "_is1",
                 })
        {
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path, false);
                var v = key?.GetValue("InstallLocation") as string;
                // The first non-blank value wins, so the 64-bit key takes precedence over the
                // WOW6432Node one.
                if (!string.IsNullOrWhiteSpace(v)) return v.Trim().TrimEnd('\\');
            }
            catch { /* 권한 등 — 진단이라 조용히 넘긴다 */ }
        }
        return "";
    }

    /// <summary>창 아래 한 줄 글로 — "PF64 v0.1.5(실행중) · PF86 v0.1.4 · 두벌"처럼.</summary>
    public static string Describe(List<Spot> spots, string runningVersion)
    {
        var parts = new List<string>();
        bool running = false;
        int many = 0;
        // 잡은 자리에 실행 중 표시가 없으면 "실행자리 모름"을 머리에 한 줄 — 묵시 없음.
        foreach (var s in spots) if (s.IsRunning) running = true;
        if (!running) parts.Add("실행자리 모름 v" + runningVersion);
        foreach (var s in spots)
        {
            // A running spot is shown even when its exe is missing. Spots that neither exist nor
            // run are dropped.
            if (!s.Exists && !s.IsRunning) continue;
            if (s.Exists) many++;
            var v = s.IsRunning ? runningVersion : s.Version;
            parts.Add(s.Label + " v" + (v.Length > 0 ? v : "?") + (s.IsRunning ? "(실행중)" : ""));
        }
        // "두벌" follows the same rule as HasTwoInstalls: two or more spots where the exe exists.
        return string.Join(" · ", parts) + (many >= 2 ? " · 두벌" : "");
    }

    /// <summary>
    /// 안내 ②(진행중 업데이팅) — 지난 설치가 무슨 결과로 끝났는지 설치로그에서 읽는다.
    /// 왜: 설치가 실패(Setup 오류)하면 기존 설치가 그대로라 ''업데이팅하는 중'' 화면이
    /// 그대로 남는다. 사람: “업데이팅이 중단 되지만… 방법이 나오지 않……기 때문에 해결법을 찾지 못하리라 생각해요.”
    /// 설치로그(dalvavel_update.log)에서 맨 뒤의 errorlevel= 과 tries= 값을 읽어, 왜 이런지를
    /// 화면 맨 위 글로 보여 준다 — "가만히 참으라"가 아니라 이유와 행동.
    /// 반환 한 줄. 로그가 없거나 오류 흔적이 없으면 "". 진단이라 실패해도 멈추지 않는다.
    /// </summary>
    public static string ReadLastInstallOutcome(int withinHours = 24)
    {
        try
        {
            var path = Path.Combine(Path.GetTempPath(), "dalvavel_update.log");
            if (!File.Exists(path)) return "";
            var stamp = File.GetLastWriteTime(path);
            // 오래된 지난 줄기 기록이면 새 화면에 안 보여 준다 — 이번 진입과 무관한 옛일.
            if ((DateTime.Now - stamp).TotalHours > withinHours) return "";
            var err = "";
            var tries = "";
            // 맨 뒤에서부터 — 가장 뒤의 줄이 설치가 마지막으로 일어난 모습.
            var lines = File.ReadAllLines(path);
            for (int i = lines.Length - 1; i >= 0; i--)
            {
                var l = lines[i];
                if (err.Length == 0)
                {
                    int k = l.IndexOf("errorlevel=", StringComparison.OrdinalIgnoreCase);
                    // 11 is the length of "errorlevel=". For example, "exit errorlevel=2" gives
                    // "2".
                    if (k >= 0) err = l[(k + 11)..].Trim();
                }
                if (tries.Length == 0)
                {
                    // "tries=" — 설치를 몇 번 다시 돌렸는지.
                    int k = l.IndexOf("tries=", StringComparison.OrdinalIgnoreCase);
                    // 6 is the length of "tries=".
                    if (k >= 0) tries = l[(k + 6)..].Trim();
                }
                // Each value comes from the last line that holds it, so the two may come from
                // different lines.
                if (err.Length > 0 && tries.Length > 0) break;
            }
            if (err.Length == 0 && tries.Length == 0) return "";
            // 글을 한 줄에 담으려 자른다(아주 긴 Setup 오류번호 방지).
            var s = "설치로그 " + stamp.ToString("MM-dd HH:mm");
            if (err.Length > 0) s += " 오류번호=" + Cut(err, 12);
            if (tries.Length > 0) s += " 재실행=" + Cut(tries, 6);
            // 오류로 끝났으면, 그 설치의 Setup 자기 로그(dalvavel_setup.log)에서 ''무엇 때문에'' 1줄을
            // 붙인다 — 설치된 프로그램이 실행 중이어서 새 파일로 못 바꿨나 등.
            if (err.Length > 0 && err != "0")
            {
                var cause = ReadSetupLogCulprit(stamp);
                if (cause.Length > 0) s += " 걸린것=" + cause;
            }
            return s;
        }
        catch { return ""; }
    }

    /// <summary>Setup Log 파일 경로 — 임시 폴더의 dalvavel_setup.log.</summary>
    public static string SetupLogPath => Path.Combine(Path.GetTempPath(), "dalvavel_setup.log");
    /// <summary>
    /// 설치지기의 로그(SetupLogPath)에서 ''무엇이 설치를 막았나'' 1줄을 만든다.
    /// 1) ''RestartManager found an application using one of our files:'' 줄의 프로그램들(겹침 없이).
    /// 2) 처음 나온 failed / in use / Abort 줄 + 그 앞의 Dest filename(어느 파일).
    /// 3) 로그에 적힌 Windows 버전(64비트 여부)도 덧붙인다.
    ///
    /// 실패·형식 다름 → "". 진단이라 실패해도 멈추지 않는다. 설치로그와 30분 넘게 떨어진 로그면 "" — 이번 시도의 일이 아니니라.
    /// </summary>
    public static string ReadSetupLogCulprit(DateTime installLogTime)
    {
        try
        {
            var setupLog = SetupLogPath;
            if (!File.Exists(setupLog)) return "";
            // 가까운 때(30분)만 — 옛 설치지기 로그로 새 사건을 들쑥날쑥 만들지 않도록.
            if (Math.Abs((File.GetLastWriteTime(setupLog) - installLogTime).TotalMinutes) > 30) return "";
            string cause = "", destFile = "", blk = "", osVer = "", arch64 = "";
            foreach (var raw in File.ReadLines(setupLog))
            {
                // 줄 앞의 "2026-08-14 18:24:35.9264214 " 표기만 떼어 본문으로 삼는다.
                var line = System.Text.RegularExpressions.Regex.Replace(raw, @"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d+\s+", "").Trim();
                if (osVer.Length == 0 && line.StartsWith("Windows version:", StringComparison.OrdinalIgnoreCase))
                    osVer = Cut(line["Windows version:".Length..].Trim(), 40);
                else if (arch64.Length == 0 && line.StartsWith("64-bit Windows:", StringComparison.OrdinalIgnoreCase))
                    arch64 = Cut(line["64-bit Windows:".Length..].Trim(), 6);
                else if (line.StartsWith("Dest filename:", StringComparison.OrdinalIgnoreCase))
                    destFile = Path.GetFileName(line["Dest filename:".Length..].Trim());
                else if (line.IndexOf("RestartManager found an application using one of our files:", StringComparison.OrdinalIgnoreCase) is int rm && rm >= 0)
                {
                    var proc = line[(rm + "RestartManager found an application using one of our files:".Length)..].Trim();
                    if (proc.Length > 0 && !blk.Contains(proc)) blk += (blk.Length > 0 ? "," : "") + proc;
                }
                else if (cause.Length == 0 &&
                         (line.Contains("failed", StringComparison.OrdinalIgnoreCase) ||
                          line.Contains("in use", StringComparison.OrdinalIgnoreCase) ||
                          line.Contains("Abort", StringComparison.OrdinalIgnoreCase)))
                    cause = (destFile.Length > 0 ? destFile + " · " : "") + line;
            }
            var outp = cause;
            if (blk.Length > 0) outp += (outp.Length > 0 ? " · " : "") + "잡은프로그램 " + blk;
            // The 160-character cut happens before the Windows version is added, so a long cause
            // or program list never pushes that part out.
            outp = Cut(outp, 160);
            // 설치본이 본 Windows 버전도 함께 남긴다.
            if (osVer.Length > 0) outp += (outp.Length > 0 ? " · " : "") + "설치본이 본 윈도 " + osVer + (arch64.Length > 0 ? "(64비트 " + arch64 + ")" : "");
            return outp;
        }
        catch { return ""; }
    }
    /// <summary>
    /// For example, Cut("abcdef", 4) gives "abcd". Shorter strings are returned unchanged.
    /// </summary>
    private static string Cut(string s, int n) => s.Length > n ? s[..n] : s;

    /// <summary>두벌 — exe가 실제로 있는 자리가 2개 이상.</summary>
    public static bool HasTwoInstalls(List<Spot> spots)
    {
        int n = 0;
        foreach (var s in spots) if (s.Exists) n++;
        return n >= 2;
    }

    private static bool SameDir(string a, string b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
        // If GetFullPath throws, the raw strings are compared with trailing backslashes removed.
        try { return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); }
        catch { return string.Equals(a.TrimEnd('\\'), b.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); }
    }

    private static void Add(string label, string dir, ref List<Spot> list, ref string running)
    {
        if (string.IsNullOrWhiteSpace(dir)) return;
        var exe = Path.Combine(dir, "Dalvavel.UI.exe");
        bool exists = false;
        string ver = "";
        try
        {
            exists = File.Exists(exe);
            // A null FileVersion becomes "", which Describe shows as "?".
            if (exists) ver = FileVersionInfo.GetVersionInfo(exe).FileVersion ?? "";
        }
        catch { }
        bool isRun = false;
        try { isRun = running.Length > 0 && string.Equals(Path.GetFullPath(dir.TrimEnd('\\')), running, StringComparison.OrdinalIgnoreCase); }
        catch { }
        list.Add(new Spot(label, exe, exists, ver, isRun));
    }
}
