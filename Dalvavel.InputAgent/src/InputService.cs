using System.Diagnostics;
using System.ServiceProcess;

namespace Dalvavel.InputAgent;

/// <summary>
/// `Dalvavel.UI.exe --input-agent` 로 도는 윈도 서비스(DrateTor). 주기 점검(VersionWatch)을 돌리고,
/// 입력 도우미(--input-agent-helper)가 떠 있지 않으면 다시 띄운다.
/// </summary>
/// <remarks>
/// The helper is started with a plain Process.Start, so it runs in the service's own session, not the
/// user's. Launching into the user's session needs WTSQueryUserToken/CreateProcessAsUser and is left out.
/// </remarks>
internal sealed class InputService : ServiceBase
{
    private static readonly TimeSpan CheckEvery = TimeSpan.FromSeconds(30);

    private readonly object _gate = new();
    private Timer? _keeper;
    private Process? _helper;
    private bool _stopping;

    public InputService()
    {
        ServiceName = AgentEntry.SvcName;
        CanStop = true;
    }

    protected override void OnStart(string[] args)
    {
        lock (_gate) _stopping = false;
        VersionWatch.Start();
        // 바로 한 번 띄우고, 그 뒤로는 30초마다 살아 있는지 본다.
        _keeper = new Timer(_ => KeepHelper(), null, TimeSpan.Zero, CheckEvery);
    }

    protected override void OnStop()
    {
        lock (_gate)
        {
            // Set under the lock, so a timer callback already queued returns without starting a new helper.
            _stopping = true;
            _keeper?.Dispose();
            _keeper = null;
            VersionWatch.Stop();
            try { if (_helper != null && !_helper.HasExited) _helper.Kill(); } catch { /* 이미 끝남 */ }
            try { _helper?.Dispose(); } catch { }
            _helper = null;
        }
    }

    private void KeepHelper()
    {
        lock (_gate)
        {
            if (_stopping) return;
            try
            {
                if (_helper != null && !_helper.HasExited) return;
                _helper?.Dispose();
                _helper = null;
                _helper = Process.Start(new ProcessStartInfo(SelfExe(), "--input-agent-helper") { UseShellExecute = false, CreateNoWindow = true });
            }
            catch { _helper = null; /* 다음 점검 때 다시 해 본다 */ }
        }
    }

    /// <summary>지금 도는 exe(Dalvavel.UI.exe). argv[0] 이 파일이 아니면 진입 어셈블리 자리로 간다.</summary>
    private static string SelfExe()
    {
        try
        {
            string a = System.Environment.GetCommandLineArgs()[0];
            if (File.Exists(a)) return a;
        }
        catch { }
        return System.Reflection.Assembly.GetEntryAssembly()?.Location ?? "Dalvavel.UI.exe";
    }
}
