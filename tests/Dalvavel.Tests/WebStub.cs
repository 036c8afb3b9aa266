using System.Diagnostics;
using System.Net.Http;

namespace Dalvavel.Tests;

/// <summary>
/// The web stand-in of stubs/web. If it does not answer, stubs/web/start.sh is run once; the host
/// names (/etc/hosts) and the certificate trust must already be set (stubs/web/setup-local.sh or CI).
/// </summary>
internal static class WebStub
{
    private static readonly object Gate = new();
    private static bool _up;

    internal static void EnsureRunning()
    {
        lock (Gate)
        {
            if (_up) return;
            if (!Ping())
            {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Dalvavel.sln"))) dir = dir.Parent;
                if (dir == null) throw new InvalidOperationException("repository root not found");
                using var p = Process.Start(new ProcessStartInfo("bash", "stubs/web/start.sh")
                    { WorkingDirectory = dir.FullName, UseShellExecute = false });
                p!.WaitForExit(30000);
            }
            if (!Ping()) throw new InvalidOperationException(
                "web stand-in not reachable at http://dalvavel.example/ - run stubs/web/setup-local.sh (hosts, CA) and stubs/web/start.sh");
            _up = true;
        }
    }

    private static bool Ping()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
            return http.GetStringAsync("http://dalvavel.example/_stub/ping").Result.StartsWith("ok");
        }
        catch { return false; }
    }

    /// <summary>A temporary folder standing in for a memory card.</summary>
    internal static string NewCard()
    {
        var d = Path.Combine(Path.GetTempPath(), "dalvavel-card-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }
}

/// <summary>IProgress that runs its callback at once, on the reporting thread.</summary>
internal sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
