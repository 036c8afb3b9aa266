using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Dalvavel;

/// <summary>
/// .NET 8 members the UI code uses that .NET Framework 4.8 lacks, as C# 14 extension members so the
/// callers stay as written.
/// </summary>
internal static class Net48Shims
{
    private const int EM_SETCUEBANNER = 0x1501;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

    /// <summary>칸마다 걸어 둔 안내 글(핸들이 다시 만들어질 때 다시 보낸다).</summary>
    private static readonly ConditionalWeakTable<TextBox, string> Cues = new();

    private static bool OnWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

    extension(TextBox box)
    {
        /// <summary>빈 칸에 흐리게 보이는 안내 글 — Windows 의 EM_SETCUEBANNER. 다른 곳에서는 보이지 않는다.</summary>
        public string PlaceholderText
        {
            get => Cues.TryGetValue(box, out var s) ? s : "";
            set
            {
                bool first = !Cues.TryGetValue(box, out _);
                Cues.Remove(box);
                Cues.Add(box, value ?? "");
                if (!OnWindows) return;
                if (first) box.HandleCreated += (_, _) => SendCue(box);
                if (box.IsHandleCreated) SendCue(box);
            }
        }
    }

    private static void SendCue(TextBox box)
    {
        // wParam 1: 칸에 커서가 있어도 안내 글을 보인다.
        try { if (Cues.TryGetValue(box, out var s)) SendMessage(box.Handle, EM_SETCUEBANNER, (IntPtr)1, s); }
        catch (Exception) { }
    }

    extension(Control control)
    {
        /// <summary>Control.DeviceDpi, which Mono's WinForms lacks: there the screen's DPI (UiStyle.DpiOf).</summary>
        public int CurrentDpi => Dalvavel.UI.Forms.UiStyle.DpiOf(control);
    }

    extension(nint)
    {
        /// <summary>nint.Zero (net48 의 IntPtr 에는 숫자형 nint 의 정적 멤버가 없다).</summary>
        public static nint Zero => 0;
    }

    extension(Environment)
    {
        /// <summary>Milliseconds of a monotonic clock, as Environment.TickCount64.</summary>
        public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
    }

    extension(Task task)
    {
        /// <summary>Task.IsCompletedSuccessfully of .NET Core: finished without fault or cancel.</summary>
        public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
    }
}
