using System.Runtime.InteropServices;

namespace Dalvavel.InputAgent;

/// <summary>
/// 보안 데스크톱(Winlogon)용 도우미. 이 스레드를 지금의 입력 데스크톱으로 옮긴 뒤 InputHelper 와 같은 고리를 돈다.
/// </summary>
/// <remarks>
/// It listens on its own pipe, AgentEntry.SvcName + "-secure", so it can run beside the user-session helper.
/// Opening the Winlogon desktop needs SYSTEM rights; when the switch fails the helper ends quietly.
/// </remarks>
internal static class SecureHelper
{
    private const uint GenericAll = 0x10000000;

    public static void Run(string[] args, Func<byte[]>? grabScreen)
    {
        try
        {
            IntPtr desk = OpenInputDesktop(0, false, GenericAll);
            // SetThreadDesktop fails once the thread owns windows or hooks, so this runs before anything else.
            if (desk == IntPtr.Zero || !SetThreadDesktop(desk)) return;
        }
        catch { return; /* user32 가 없는 곳(Mono/Linux) */ }
        InputHelper.Serve(AgentEntry.SvcName + "-secure", grabScreen);
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr OpenInputDesktop(uint dwFlags, bool fInherit, uint dwDesiredAccess);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetThreadDesktop(IntPtr hDesktop);
}
