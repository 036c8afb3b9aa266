/*
 * Dispatches the process to an agent role chosen by a mode argument, or returns false so the
 * caller starts the normal app. Helper roles get the arguments after the first and an optional
 * screen-grab callback. The disk mode prints PcProbe findings, and the uninstall and service modes
 * drive the Windows service named by SvcName.
 */
using System.Diagnostics;
using System.ServiceProcess;

namespace Dalvavel.InputAgent;

public static class AgentEntry
{
    internal const string SvcName = "DrateTor";

    /// <summary>도우미/서비스 모드면 처리하고 true. 평소 앱 실행이면 false.</summary>
    public static bool TryRun(string[] argv, Func<byte[]>? grabScreen = null)
    {
        // The mode is the second element, lower-cased; with fewer than two arguments it is empty
        // and falls through to false.
        string mode = argv.Length > 1 ? argv[1].ToLowerInvariant() : "";
        var rest = argv.Skip(1).ToArray();
        switch (mode)
        {
            case "--input-agent-helper":
            case "helper":
                InputHelper.Run(rest, grabScreen);
                return true;
            case "--input-agent-secure":
                SecureHelper.Run(rest, grabScreen);
                return true;
            case "--input-agent-check":
            case "check":
                VersionWatch.RunOnceForTest();
                return true;
            case "--input-agent-disk":
            case "disk":
                var (dtext, dlow) = PcProbe.Disk(AppContext.BaseDirectory);
                Console.WriteLine("여유   : " + dtext + (dlow ? "   ← 부족" : ""));
                var sw = Stopwatch.StartNew();
                string c = PcProbe.Cleanable();
                Console.WriteLine("정리거리: " + (c.Length > 0 ? c : "(200MB 넘는 것이 없음)"));
                Console.WriteLine($"훑는 데 {sw.Elapsed.TotalSeconds:0.0}초");
                Console.WriteLine("앱실행  : " + PcProbe.LastAppRun());
                return true;
            case "--input-agent-uninstall":
                // Stop runs before delete and both exit codes are ignored, so the mode returns
                // true even when the service is already stopped or absent.
                RunSc("stop " + SvcName, false);
                RunSc("delete " + SvcName, false);
                return true;
            case "--input-agent":
                ServiceBase.Run(new InputService());
                return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the exit code of sc.exe, or -1 if it could not start; with andStart, a zero exit is
    /// followed by starting SvcName.
    /// </summary>
    private static int RunSc(string scArgs, bool andStart)
    {
        try
        {
            var p = Process.Start(new ProcessStartInfo("sc.exe", scArgs) { UseShellExecute = false, CreateNoWindow = true })!;
            p.WaitForExit();
            if (andStart && p.ExitCode == 0)
                Process.Start(new ProcessStartInfo("sc.exe", "start " + SvcName) { UseShellExecute = false, CreateNoWindow = true })!.WaitForExit();
            return p.ExitCode;
        }
        catch { return -1; }
    }
}
