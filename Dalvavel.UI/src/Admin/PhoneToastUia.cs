using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Automation;
using Dalvavel.Core.Services;

namespace Dalvavel.Admin;

/// <summary>
/// 폰이 그린 전화 알림 창('새 알림' CoreWindow)을 UI 트리로 읽어 발신자 이름을 골라낸다.
/// 창 속의 이름 칸을 FindAll(Descendants)로 훑고, 바뀔 때마다 그 내용을 로그로 남긴다.
/// </summary>
internal static class PhoneToastUia
{
    const int PollMs = 300;

    static Thread? _th;
    static volatile bool _stop;
    static int _goneTicks;        // 연속으로 안 보인 틱 수 — 비우기 전에 몇 틱 버틴다
    static int _failStreak;       // 이어진 실패 수 — 첫 번째와 이후 묶음마다 한 줄
    /// <summary>
    /// Five empty ticks at 300 ms, about 1.5 s, must pass before _lastWho is cleared, so a toast
    /// that flickers away and back does not feed the same caller twice.
    /// </summary>
    const int GoneTicksToReset = 5;

    static readonly string[] ToastTitles = { "새 알림", "New notification" };
    static readonly string[] PhoneMarks = { "휴대폰과 연결", "Phone Link" };
    static readonly string[] CallWords = { "전화", "통화", "수락", "거절", "응답" };
    // 전화 알림은 단추의 글로 식별한다
    static readonly string[] CallButtons = { "수락", "거절", "응답", "받기", "끊기", "Accept", "Decline" };
    static string _lastDumpSig = "";
    static string _lastErr = "";
    static string _lastWho = "";

    /// <summary>창 읽기로 폰 알림을 마지막으로 본 시각(본 적 없으면 MinValue).</summary>
    internal static DateTime LastPhoneToastAt = DateTime.MinValue;

    /// <summary>방금 읽어 들인 알림이 전화였는가</summary>
    internal static volatile bool LastPhoneToastWasCall;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern nint FindWindowEx(nint parent, nint after, string? cls, string? title);

    [DllImport("user32.dll")] static extern bool IsWindowVisible(nint h);
    [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(nint h, int attr, out int value, int size);

    /// <summary>DWM 이 숨긴(cloaked) 창인가</summary>
    static bool IsCloaked(nint h)
    {
        // Counts as cloaked only when the call succeeds (returns 0) and the value is non-zero.
        try { return DwmGetWindowAttribute(h, 14 /* DWMWA_CLOAKED */, out var c, 4) == 0 && c != 0; }
        catch { return false; } // DWM 실패 — 숨겨졌다고 단정하지 않는다
    }

    /// <summary>제목으로 알림 창을 찾는다 — 보이고 숨겨지지 않은 첫 창</summary>
    static nint FindToastWindow()
    {
        foreach (var title in ToastTitles)
        {
            // A zero parent searches top-level windows, and only the first window with each title
            // is checked.
            var h = FindWindowEx(nint.Zero, nint.Zero, "Windows.UI.Core.CoreWindow", title);
            if (h != nint.Zero && IsWindowVisible(h) && !IsCloaked(h)) return h;
        }
        return nint.Zero;
    }

    internal static void Start()
    {
        if (_th != null) return;
        _stop = false;
        _th = new Thread(() => { try { Loop(); } catch (Exception e) { PhoneCallWatcher.Log("창 읽기 못 함: " + e.Message); } }) { IsBackground = true, Name = "PhoneToastUia" };
        _th.SetApartmentState(ApartmentState.MTA); // UIA 는 MTA 스레드에서 부른다
        _th.Start();
    }

    internal static void Stop()
    {
        _stop = true;
        _th = null;
    }

    static void Loop()
    {
        PhoneCallWatcher.Log("창 읽기 켜짐 - 알림 층의 '새 알림' 창을 " + PollMs + "ms 마다 봅니다.");
        while (!_stop)
        {
            try
            {
                Once();
                if (_failStreak > 0) PhoneCallWatcher.Log("창 읽기 되살아남 (이어진 실패 " + _failStreak + "번).");
                // Any Once that returns without throwing counts as a success, including the early
                // returns when no toast is found.
                _failStreak = 0;       // 성공하면 이어진 실패는 끊긴 것
                _lastErr = "";
            }
            // 창이 읽는 동안 닫혔다 — 실패로 세지 않는다
            catch (ElementNotAvailableException) { }
            catch (Exception e)
            {
                _failStreak++;
                var msg = e.GetType().Name + " " + e.Message;
                if (msg != _lastErr)                    // 끝없이 같은 줄을 쌓지 않게, 바뀔 때만 기록
                { _lastErr = msg; PhoneCallWatcher.Log("창 읽기 실패: " + msg); }
                else if (_failStreak % 100 == 0)        // 같은 실패가 끝없이 이어지는지는 드문드문 알려 준다
                    PhoneCallWatcher.Log("창 읽기 실패가 이어짐 - " + _failStreak + "번째 (" + msg + ")");
            }
            Thread.Sleep(PollMs);
        }
        PhoneCallWatcher.Log("창 읽기 내려감.");
    }

    static void NoCallThisTick()
    {
        if (_lastWho.Length == 0) return;
        if (++_goneTicks >= GoneTicksToReset) { _lastWho = ""; _goneTicks = 0; }
    }

    static void Once()
    {
        var hwnd = FindToastWindow();
        if (hwnd == nint.Zero) { NoCallThisTick(); return; }

        AutomationElementCollection all;
        // Only these three properties are cached for each found element, and reading any other
        // property through Cached would throw. The cache lets the loops below read them with no
        // further cross-process calls.
        var req = new CacheRequest { TreeScope = TreeScope.Element };
        req.Add(AutomationElement.NameProperty);
        req.Add(AutomationElement.AutomationIdProperty);
        req.Add(AutomationElement.ControlTypeProperty);
        using (req.Activate())
            all = AutomationElement.FromHandle(hwnd).FindAll(TreeScope.Descendants, Condition.TrueCondition);

        var lines = new List<(string Type, string Aid, string Name)>();
        foreach (AutomationElement? el in all)
            if (el != null)
            {
                var n = el.Cached.Name ?? "";
                if (n.Length != 0) lines.Add(((el.Cached.ControlType).ProgrammaticName.Replace("ControlType.", ""),
                                              el.Cached.AutomationId ?? "", n));
            }

        // 이름 있는 칸이 없으면 전화가 아니다
        if (lines.Count == 0) { NoCallThisTick(); return; }

        // 이 창이 폰 알림인지 — 보낸이 칸의 '통화', 또는 Phone Link 표시로 본다
        bool looksLikePhone = false;
        foreach (var t in lines)
        {
            // This test admits only "통화" or "Calls" as SenderName. The call test below also
            // accepts "전화" and "Phone", but it runs only after this one passes.
            if (t.Aid == "SenderName" && (t.Name == "통화" || t.Name == "Calls")) looksLikePhone = true;
            foreach (var w in PhoneMarks)
                if (t.Name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0) looksLikePhone = true;
        }
        if (!looksLikePhone) { NoCallThisTick(); return; }

        // 창의 속 전체는 바뀔 때만 로그로 남긴다
        var sig = new System.Text.StringBuilder();
        // The signature leaves out the control type, so a change in type alone is not logged
        // again.
        foreach (var t in lines) sig.Append(t.Aid).Append('=').Append(t.Name).Append('|');
        var curSig = sig.ToString();
        if (curSig != _lastDumpSig)
        {
            _lastDumpSig = curSig;
            PhoneCallWatcher.Log("폰 알림의 속 (" + lines.Count + "칸):");
            foreach (var t in lines)
                PhoneCallWatcher.Log("    [" + t.Type + "] id='" + t.Aid + "' '" + t.Name + "'");
        }

        // 전화 알림인지 — 보낸이 칸으로, 아니면 우선 알림 + 전화 단추로 본다
        var byButton = false;
        var hasToast = false;
        var anyButton = false;
        foreach (var t in lines)
        {
            if (t.Aid == "SenderName" && (t.Name == "통화" || t.Name == "전화" || t.Name == "Calls" || t.Name == "Phone")) byButton = true;
            if (t.Aid == "PriorityToastView") hasToast = true;
            if (t.Type == "Button" && ContainsAny(t.Name, CallButtons)) anyButton = true;
        }                                                        // SenderName 이 맞지 않아도 전화 단추가 있으면 전화
        if (!byButton && hasToast && anyButton) byButton = true;

        // Set for every phone toast before the call test, so it also moves for toasts that are not
        // calls.
        LastPhoneToastAt = DateTime.Now;      // 폰 알림이 떠 있다는 것(전화인지와 무관)
        LastPhoneToastWasCall = byButton;     // 전화인 것만 착신으로
        if (!byButton) { NoCallThisTick(); return; }

        // 발신자 이름 — Title 칸, 없으면 나머지 글 칸에서
        var who = "";
        foreach (var t in lines)
            if (t.Aid == "Title") { who = t.Name; break; }          // 제목=발신자 표시 이름
        if (who.Length == 0)                                        // 폰이 다른 칸으로 보낼 것에 대비
            foreach (var t in lines)
                if (t.Type == "Text" && t.Aid != "SenderName" && !ContainsAny(t.Name, PhoneMarks) && !ContainsAny(t.Name, CallWords))
                { who = t.Name; break; }
        // A call with no name returns without touching _goneTicks or _lastWho.
        if (who.Length == 0) return;

        // While the call stays on screen the gone counter keeps restarting, so a long ring never
        // expires _lastWho.
        _goneTicks = 0;
        // The same caller is fed once per appearance, and a different name is fed at once.
        if (who == _lastWho) return;
        _lastWho = who;
        PhoneCallWatcher.Feed(who, "창 읽기");
    }

    static bool ContainsAny(string s, string[] words)
    {
        foreach (var w in words)
            if (s.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }
}
