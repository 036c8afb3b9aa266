using System.Diagnostics;

namespace Dalvavel.UI;

/// <summary>
/// 윈도우 로그온 때 프로그램을 띄우는 작업(작업 스케줄러, schtasks.exe). 이름이 하나라 한 벌만 심긴다.
/// </summary>
public static class AutoStartTask
{
    const string TaskName = "Dalvavel 자동 시작";

    /// <summary>
    /// 켜져 있으면 지금 실행 파일로 작업을 심고(이미 같은 파일로 심겨 있으면 그대로) 그 경로를 돌려준다.
    /// 꺼져 있으면 작업을 지우고 null. 심기에 실패해도 null.
    /// </summary>
    public static string? Sync(bool on, string savedExe, Action<string> log)
    {
        if (!on)
        {
            if (Run("/Query /TN \"" + TaskName + "\"", out _) == 0 && Run("/Delete /TN \"" + TaskName + "\" /F", out _) == 0)
                log?.Invoke("[자동 시작] 로그온 때 띄우기를 껐습니다 - 작업을 지웠습니다.");
            return null;
        }
        string exe = Application.ExecutablePath;
        // 같은 파일로 이미 심겨 있으면 손대지 않는다
        if (string.Equals(savedExe, exe, StringComparison.OrdinalIgnoreCase) && Run("/Query /TN \"" + TaskName + "\"", out _) == 0)
            return exe;
        int rc = Run("/Create /TN \"" + TaskName + "\" /TR \"\\\"" + exe + "\\\"\" /SC ONLOGON /F", out string output);
        if (rc != 0)
        {
            log?.Invoke($"[자동 시작] 로그온 작업을 심지 못했습니다 ({rc}): {output.Trim()}");
            return null;
        }
        log?.Invoke("[자동 시작] 로그온 때 띄우도록 작업을 심었습니다: " + exe);
        return exe;
    }

    // schtasks.exe 를 창 없이 돌리고 끝 코드를 돌려준다(20초 넘으면 -1).
    static int Run(string args, out string output)
    {
        var psi = new ProcessStartInfo("schtasks.exe", args)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        output = p.StandardOutput.ReadToEnd();
        if (!p.WaitForExit(20000)) { try { p.Kill(); } catch { } return -1; }
        output += err.Result;
        return p.ExitCode;
    }
}
