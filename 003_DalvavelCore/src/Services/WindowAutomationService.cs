using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Automation;

namespace Dalvavel.Core.Services;

/// <summary>
/// 제조사 업데이터 창 다루기(UI Automation·user32, 윈도우 전용) — 아이나비 창 찾기·막기, 제품 이름 맞추기.
/// </summary>
public class WindowAutomationService
{
    /// <summary>업데이터 로그인 결과.</summary>
    public enum VendorLoginVerdict { Unknown, Success, Failed }

    /// <summary>사람 입력 막기/풀기(UI 가 넣는다 — true = 막기).</summary>
    public static Action<bool>? BlockUserInput;

    /// <summary>아이나비 화면을 가린 안내창을 치운 누적 횟수.</summary>
    public static int InaviCoverNoticeCleared;

    static readonly string[] InaviProcesses = { "INAVILAUNCHER", "INAVIMANAGER", "INAVIUpgradeManager" };

    [DllImport("user32.dll")] static extern bool EnableWindow(IntPtr hWnd, bool enable);
    [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hWnd, out RECT r);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hWnd);

    [StructLayout(LayoutKind.Sequential)]
    struct RECT { public int Left, Top, Right, Bottom; }

    static IEnumerable<IntPtr> InaviMainWindows()
    {
        foreach (var n in InaviProcesses)
            foreach (var p in Process.GetProcessesByName(n))
            {
                IntPtr h = IntPtr.Zero;
                try { h = p.MainWindowHandle; } catch { }
                p.Dispose();
                if (h != IntPtr.Zero) yield return h;
            }
    }

    /// <summary>아이나비 런처 창을 누를 수 있게(true)/못 누르게(false) 한다. 창을 바꿨으면 true.</summary>
    public static bool SetInaviLauncherClickable(bool a0)
    {
        bool any = false;
        foreach (var h in InaviMainWindows())
        {
            EnableWindow(h, a0);
            any = true;
        }
        return any;
    }

    /// <summary>아이나비 기기 창(매니저 본창)의 화면 자리. 못 찾으면 빈 사각형.</summary>
    public static Rectangle InaviDeviceWindowRect()
    {
        foreach (var h in InaviMainWindows())
            if (IsWindowVisible(h) && GetWindowRect(h, out var r) && r.Right > r.Left)
                return Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
        return Rectangle.Empty;
    }

    /// <summary>아이나비의 '이용권을 다 썼다' 안내창 — 그 글이 든 최상위 창의 손잡이, 없으면 0.</summary>
    public static IntPtr FindInaviVoucherUsedUpPopup()
    {
        try
        {
            var pids = InaviProcesses.SelectMany(n => Process.GetProcessesByName(n)).Select(p => { int id = p.Id; p.Dispose(); return id; }).ToHashSet();
            if (pids.Count == 0) return IntPtr.Zero;
            foreach (AutomationElement w in AutomationElement.RootElement.FindAll(TreeScope.Children, Condition.TrueCondition))
            {
                if (!pids.Contains(w.Current.ProcessId)) continue;
                var texts = w.FindAll(TreeScope.Descendants, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Text));
                foreach (AutomationElement t in texts)
                {
                    string s = t.Current.Name ?? "";
                    if (s.Contains("이용권") && (s.Contains("모두 사용") || s.Contains("소진") || s.Contains("남아 있지"))) return new IntPtr(w.Current.NativeWindowHandle);
                }
            }
        }
        catch { }
        return IntPtr.Zero;
    }

    /// <summary>일련번호만으로 등록하는 아이나비3D 기종인가 — 구분이나 모델명에 3D 가 들고 '시리얼'·'serial' 표식이 있다.</summary>
    public static bool IsSerialOnlyInavi3d(string modelGubun, string modelName)
    {
        string t = (modelGubun ?? "") + " " + (modelName ?? "");
        return t.IndexOf("3D", StringComparison.OrdinalIgnoreCase) >= 0
               && (t.IndexOf("시리얼", StringComparison.Ordinal) >= 0 || t.IndexOf("serial", StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>
    /// 업데이터가 고른 제품(actual)이 우리 모델인가 — 띄어쓰기·대소문자·'-'·'_' 를 빼고 보아,
    /// 메모리 칸(prod)이나 모델명(sessionModel)이 actual 에 들어 있거나 actual 이 모델명에 들어 있으면 같다.
    /// </summary>
    public static bool ProductMatches(string actual, string prod, string? sessionModel)
    {
        static string N(string? s) => new string((s ?? "").Where(c => !char.IsWhiteSpace(c) && c != '-' && c != '_').ToArray()).ToUpperInvariant();
        string a = N(actual);
        if (a.Length == 0) return false;
        string p = N(prod), m = N(sessionModel);
        if (p.Length > 0 && (a.Contains(p) || p.Contains(a))) return true;
        return m.Length > 0 && (a.Contains(m) || m.Contains(a));
    }

    /// <summary>
    /// '@' 없는 옛 아이나비 계정 확인. 옛 통로가 답을 주지 않으면 null(호출 쪽이 그대로 진행한다).
    /// </summary>
    public static Task<bool?> VerifyInaviLegacyIdAsync(string id, string pw) =>
        Task.FromResult<bool?>(null);
}
