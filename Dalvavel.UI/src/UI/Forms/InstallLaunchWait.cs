namespace Dalvavel.UI.Forms;

using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>
/// 제조사 설치파일을 띄운 "다음 순간"에 그 결과 창이 어디 있든 그리로 옮기기 위한 도구.
///
/// user32 P/Invoke로 보이는 창을 훑는다.
///
/// 비교는 "보이는 창 목록의 바뀜(더해짐)". 클릭 전 기준선에 없던 보이는 창을 찾아 앞으로 올린다.
/// </summary>
internal static class InstallLaunchWait
{
    /// <summary>
    /// Returning true keeps EnumWindows going; returning false stops it early.
    /// </summary>
    private delegate bool EnumProc(nint hwnd, nint lParam);

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc cb, nint lParam);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hwnd, out RECT r);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern bool BringWindowToTop(nint hwnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hwnd, int cmd);
    [DllImport("user32.dll")] private static extern bool AttachThreadInput(uint from, uint to, bool attach);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    /// <summary>
    /// The same export is bound again with a pointer parameter, so zero can be passed and only the
    /// returned thread id is used.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    private static extern uint GetWindowThreadIdRaw(nint hwnd, nint zero);
    private struct RECT { public int Left, Top, Right, Bottom; }

    /// <summary>자기 프로세스를 제외한 보이는 창 핸들(클릭 전 기준선).</summary>
    internal static HashSet<nint> SnapshotOtherWindows()
    {
        var set = new HashSet<nint>();
        var me = (uint)Environment.ProcessId;
        try
        {
            EnumWindows((h, _) =>
            {
                // The size test runs before the process lookup, so tooltips and shadows never
                // reach it.
                if (IsWindowVisible(h) && IsBigEnough(h))
                {
                    GetWindowThreadProcessId(h, out var pid);
                    // Excluding our own process keeps the app's own dialogs from ever counting as
                    // new.
                    if (pid != me) set.Add(h);
                }
                return true;
            }, nint.Zero);
        }
        catch { }
        // If enumeration throws, the set holds whatever was collected so far. An empty baseline
        // makes every other visible window look new.
        return set;
    }

    private static bool IsBigEnough(nint h)
    {
        if (!GetWindowRect(h, out var r)) return false;
        // 짧은 툴팁/그림자성 창 제외
        return r.Right - r.Left >= 200 && r.Bottom - r.Top >= 120;
    }

    /// <summary>기준선에 없던 새 보이는 창이 하나라도 있으면 true.</summary>
    internal static bool NewWindowAppeared(HashSet<nint> before)
        => NewWindowAppeared(before, out _);

    internal static bool NewWindowAppeared(HashSet<nint> before, out nint hwnd)
    {
        nint hit = nint.Zero;
        var me = (uint)Environment.ProcessId;
        try
        {
            EnumWindows((h, _) =>
            {
                // Only the first qualifying window is returned; enumeration stops there.
                if (hit != nint.Zero) return false; // 찾았으면 멈춤
                if (!IsWindowVisible(h) || before.Contains(h) || !IsBigEnough(h)) return true;
                GetWindowThreadProcessId(h, out var pid);
                if (pid == me) return true; // 우리 창은 제외
                hit = h;
                return false;
            }, nint.Zero);
        }
        catch { }
        hwnd = hit;
        return hit != nint.Zero;
    }

    /// <summary>
    /// 새 창이 "목록에 들어온" 사건에만 묶지 않고, 지정한 PID들의 보이는 창이 있는지
    /// 따로 본다. 창이 hide/show로 재사용돼 목록 바뀜이 없을 때를 잡기 위한 보조 신호.
    /// </summary>
    internal static bool AnyVisibleWindowOf(HashSet<uint> pids)
    {
        // An empty PID set is answered without enumerating.
        if (pids.Count == 0) return false;
        bool found = false;
        try
        {
            EnumWindows((h, _) =>
            {
                if (found) return false;
                if (!IsWindowVisible(h) || !IsBigEnough(h)) return true;
                GetWindowThreadProcessId(h, out var pid);
                if (pids.Contains(pid)) { found = true; return false; }
                return true;
            }, nint.Zero);
        }
        catch { }
        return found;
    }

    /// <summary>창을 확실히 앞으로. 스레드 입력 연결로 포커스 가로채기 차단을 우회.</summary>
    internal static void Raise(nint hwnd)
    {
        if (hwnd == nint.Zero) return;
        try
        {
            GetWindowThreadProcessId(hwnd, out var _);
            uint target = 0;
            try { target = GetWindowThreadId(hwnd); } catch { }
            uint cur = GetCurrentThreadId();
            // Attach only when the target thread is known and is not our own. Joined input queues
            // let SetForegroundWindow succeed where it would otherwise be refused.
            bool attached = target != 0 && target != cur && AttachThreadInput(cur, target, true);
            try
            {
                // Show first, so a hidden window can then be raised and focused.
                ShowWindow(hwnd, 5); // SW_SHOW
                BringWindowToTop(hwnd);
                SetForegroundWindow(hwnd);
            }
            finally
            {
                // Detach only if the attach succeeded. Doing it in finally keeps the queues from
                // staying joined when a call throws.
                if (attached) AttachThreadInput(cur, target, false);
            }
        }
        catch { }
    }

    private static uint GetWindowThreadId(nint hwnd)
        => GetWindowThreadIdRaw(hwnd, nint.Zero);

    /// <summary>호출부 점검용 진단 문자열.</summary>
    internal static string Why = "";
}
