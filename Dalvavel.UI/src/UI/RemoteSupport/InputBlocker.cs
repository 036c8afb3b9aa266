using System;
using System.Runtime.InteropServices;

namespace Dalvavel.UI.RemoteSupport;

// 원격지원 중 매장 쪽 키보드·마우스 막기 (user32 BlockInput). 관리자 권한이 없거나 Windows 가 아니면 막히지 않는다.
// 안전장치: 켠 뒤 60초가 지나면 스스로 푼다 (MainForm 의 InputBlockGuardTick 도 같은 일을 한다).
public static class InputBlocker
{
    private const int SafetyMs = 60_000;
    private static System.Threading.Timer? _release;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool BlockInput(bool fBlockIt);

    /// <summary>지금 입력을 막고 있는지.</summary>
    public static bool IsBlocked { get; private set; }

    /// <summary>막기를 켜거나 끈 뒤 (다른 스레드에서 올 수 있다).</summary>
    public static event Action<bool>? Changed;

    public static void Set(bool on)
    {
        try
        {
            if (!BlockInput(on)) return;
            IsBlocked = on;
            _release?.Dispose();
            _release = on ? new System.Threading.Timer(_ => Set(false), null, SafetyMs, System.Threading.Timeout.Infinite) : null;
            RemoteInputLog.Note(on ? "입력 막기 켬" : "입력 막기 끔");
            Changed?.Invoke(on);
        }
        catch
        {
            // Windows 밖(user32 없음): 막지 않는다.
        }
    }
}
