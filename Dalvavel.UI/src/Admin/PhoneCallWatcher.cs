/*
 * Watches the notification area of the phone-companion app's window through UI Automation on a
 * background polling thread and passes the caller name of each new call row to a callback. Names
 * can also come in through Feed from other sources, and these pass a precedence and timing filter
 * first. Trusted sources deliver at once, while screen-text reads are delayed and dropped if a
 * trusted source spoke recently or reported a non-call notification. A shared per-name timestamp
 * table keeps the same name from being delivered twice within 90 seconds, whichever path delivered
 * it. Start launches the thread and two helper watchers, and Stop raises a flag that the loop
 * checks once per turn.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Automation;
using System.Windows.Forms;

namespace Dalvavel.Admin;
// ───────────────────────── 전화 받음 감시 ─────────────────────────
// 휴대폰과 연결 창의 「알림」 칸을 읽어서, 전화가 오면 지점명을 검색칸에 넣는다.
//
// 로그(%AppData%\Dalvavel\logs\phonewatch-YYYYMMDD.log)는 항상 남긴다:
//   창 못 찾음 / 칸 못 찾음 / 넘기거나 버린 것.
static class PhoneCallWatcher
{
    /// <summary>
    /// Each turn waits this long after a scan, so a new call row appears in the callback no later
    /// than about 1.2 seconds plus scan time.
    /// </summary>
    private const int PollMs = 1200;
    // 같은 이름을 다시 넣지 않는 시간
    private const int SameNameQuietSec = 90;

    /// <summary>
    /// _stop is volatile because Stop writes it from the UI thread while the polling thread reads
    /// it.
    /// </summary>
    private static Thread? _th;
    private static volatile bool _stop;
    /// <summary>
    /// Stays false until a full pass over a panel has memorised the rows already there, so old
    /// calls never fire on startup.
    /// </summary>
    private static bool _primed;
    private static Action<string>? _onRing;

    /// <summary>
    /// Win32 values for ShowWindow and SetWindowPos, used only by BringToFront.
    /// </summary>
    private const int SW_RESTORE = 9;
    private const uint SWP_NOMOVE = 2u;
    private const uint SWP_NOSIZE = 1u;
    private const uint SWP_SHOWWINDOW = 64u;

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint h);
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint h, int cmd);
    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint h, nint pid);
    [DllImport("user32.dll")]
    private static extern bool AttachThreadInput(uint a, uint b, bool attach);
    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint h, nint after, int x, int y, int cx, int cy, uint flags);

    /// <summary>
    /// Substrings that mark an incoming-call notification.
    /// </summary>
    private static readonly string[] RingWords = { "수신 전화", "수신전화", "걸려 오는" };
    // 이름이 아닌 화면 문구
    private static readonly string[] NotName =
    {
        "전화","수신 전화","수신전화","부재중 전화","부재중전화","발신 전화","발신전화",
        "통화 중","통화중","거부","메시지","전화걸기","리마인더 추가",
        "모바일 장치 사용","고정된 알림","알림","모든 알림 지우기","새 알림 없음",
        "세로","가로","알림 지우기","닫기","자세히"
    };

    /// <summary>
    /// A row counts as a call notification if it contains any of these; missed and outgoing calls
    /// match as well as incoming ones.
    /// </summary>
    private static readonly string[] CallWords =
        { "수신 전화", "부재중 전화", "발신 전화", "통화 중", "수신전화", "부재중전화", "발신전화" };

    /// <summary>
    /// Last delivery time per name, case-insensitive, shared by the polling thread and Feed's
    /// background tasks, so every access takes its lock.
    /// </summary>
    private static readonly Dictionary<string, DateTime> _said = new(StringComparer.OrdinalIgnoreCase);
    // 이미 본 통화 줄
    private static readonly HashSet<string> _rows = new(StringComparer.Ordinal);
    /// <summary>
    /// Time of the most recent delivery from a trusted source; MinValue means none yet, so every
    /// age check against it passes.
    /// </summary>
    private static DateTime _uiaFedAt = DateTime.MinValue;
    private static string _trustedVia = "";
    /// <summary>
    /// Last name whose screen-text drop was logged, so a repeatedly re-read name is logged once.
    /// </summary>
    private static string _ocrDropSaid = "";
    private static string _lastNote = "";
    private static readonly nint HWND_TOPMOST = -1;
    private static readonly nint HWND_NOTOPMOST = -2;

    private static bool IsCallRow(string s)
    {
        // Ordinal substring search, so spacing must match one of the listed forms exactly.
        foreach (var c in CallWords)
            if (s.IndexOf(c, StringComparison.Ordinal) >= 0) return true;
        return false;
    }

    internal static void Start(Action<string> onRing)
    {
        // The callback is replaced even when the thread already runs, which affects Feed
        // deliveries; the loop keeps the callback it was started with.
        _onRing = onRing;
        if (_th != null) return;
        _stop = false;
        _th = new Thread(() => Loop(onRing)) { IsBackground = true, Name = "PhoneCallWatcher" };
        // The apartment state has to be set before Start, because a started thread cannot change
        // it.
        _th.SetApartmentState(ApartmentState.STA);
        _th.Start();
        PhoneToastUia.Start();
        PhoneRingClient.Start();
    }

    internal static void Stop()
    {
        // The loop exits after its current scan and sleep, so shutdown can take up to one poll
        // interval.
        _stop = true;
        _th = null;
        // Once cleared, Feed deliveries are logged as having no receiver instead of being passed
        // on.
        _onRing = null;
        PhoneToastUia.Stop();
    }

    private static void DeliverNow(string s, string via)
    {
        // Copied to a local so a concurrent Stop cannot null it between the check and the call.
        var onRing = _onRing;
        if (onRing == null)
        {
            Log($"읽었는데 받을 화면이 없습니다 - '{s}'");
            return;
        }
        Log($"★전화 - '{s}' 를 검색칸에 넣습니다({via}).");
        onRing(s);
    }

    // 창 읽기가 10초 안에 통화가 아닌 알림을 읽었으면 true
    private static bool UiaSaysNotCall() =>
        (DateTime.Now - PhoneToastUia.LastPhoneToastAt).TotalSeconds < 10 && !PhoneToastUia.LastPhoneToastWasCall;

    /// <summary>
    /// Sources named "폰 직통" and "창 읽기" are trusted; any other via, including the default, is
    /// treated as screen-text reading and filtered.
    /// </summary>
    internal static void Feed(string name, string via = "화면 읽기")
    {
        try
        {
            var s = Clean(name);
            if (s.Length == 0) return;

            // 폰 직통·창 읽기는 믿고 바로 넣는다. 다른 쪽이 15초 안에 넣었으면 버린다.
            if (via == "폰 직통" || via == "창 읽기")
            {
                // If the other trusted source delivered within 15 seconds, this one is dropped;
                // for example, "창 읽기" at 10:00:00 followed by "폰 직통" at 10:00:08 drops the second.
                if (_trustedVia.Length > 0 && _trustedVia != via
                    && (DateTime.Now - _uiaFedAt).TotalSeconds < 15)
                {
                    Log($"'{s}' ({via}) - {_trustedVia} 이(가) 방금 넣어서 버림.");
                    return;
                }
                _trustedVia = via;
                _uiaFedAt = DateTime.Now;
                // Trusted deliveries skip the 90-second check but still stamp the name, so the
                // loop and screen-text path stay quiet for it afterwards.
                lock (_said) _said[s] = DateTime.Now;
                DeliverNow(s, via);
                return;
            }

            // 글자인식: 창 읽기가 있으면 그쪽을 따른다.
            if ((DateTime.Now - _uiaFedAt).TotalSeconds < 90)
            {
                if (s != _ocrDropSaid)
                {
                    _ocrDropSaid = s;
                    Log($"글자인식 '{s}' - 창 읽기가 이미 넣어서 버림.");
                }
                return;
            }
            if (UiaSaysNotCall())
            {
                if (s != _ocrDropSaid)
                {
                    _ocrDropSaid = s;
                    Log($"글자인식 '{s}' - 창 읽기가 통화 아님으로 읽어서 버림.");
                }
                return;
            }

            var seenAt = DateTime.Now;
            // The wait runs on a pool task so Feed returns at once and the caller is never blocked
            // for 1.5 seconds.
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(1500);
                    // Drops the read if a trusted source delivered at any point from two seconds
                    // before it was seen through the end of the wait.
                    if (_uiaFedAt >= seenAt.AddSeconds(-2))
                    {
                        Log($"글자인식 '{s}' - 기다리는 사이 창 읽기가 넣어서 버림.");
                        return;
                    }
                    if (UiaSaysNotCall())
                    {
                        Log($"글자인식 '{s}' - 기다리는 사이 창 읽기가 통화 아님으로 읽어서 버림.");
                        return;
                    }
                    if (!NotSaidLately(s))
                    {
                        Log($"전화 '{s}' - 90초 안에 이미 넣어서 건너뜀.");
                        return;
                    }
                    DeliverNow(s, via);
                }
                catch (Exception ex)
                {
                    Log("넘기다 실패: " + ex.Message);
                }
            });
        }
        catch (Exception e)
        {
            Log("넘기다 실패: " + e.Message);
        }
    }

    internal static void Log(string msg)
    {
        try
        {
            // Writes under the roaming application-data folder, one file per day, and each line
            // starts with the time.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dalvavel", "logs");
            Directory.CreateDirectory(dir);
            File.AppendAllText(
                Path.Combine(dir, $"phonewatch-{DateTime.Now:yyyyMMdd}.log"),
                $"{DateTime.Now:HH:mm:ss}  {msg}{Environment.NewLine}",
                new UTF8Encoding(true));
        }
        catch { }
    }

    /// <summary>
    /// The callback passed in is the one captured at Start, not the current _onRing.
    /// </summary>
    private static void Loop(Action<string> onRing)
    {
        Log($"감시 켜짐 - 휴대폰과 연결 창의 「알림」 칸을 {PollMs}ms 마다 봅니다.");
        int turns = 0;
        while (!_stop)
        {
            try
            {
                var name = FindRingingName();
                if (name.Length > 0)
                {
                    if (NotSaidLately(name))
                    {
                        Log($"★전화 - '{name}' 를 검색칸에 넣습니다.");
                        onRing(name);
                    }
                    else
                    {
                        Log($"전화 '{name}' - 90초 안에 이미 넣어서 건너뜀.");
                    }
                }
            }
            catch (Exception e)
            {
                // A failed turn is logged and the loop goes on, so one bad automation read cannot
                // end watching.
                Log($"한 바퀴 실패(무시): {e.GetType().Name} {e.Message}");
            }
            // A heartbeat every 500 turns, roughly every ten minutes at 1.2 seconds per turn.
            if (++turns % 500 == 0)
                Log($"도는 중 (본 통화 줄 {_rows.Count}개)");
            Thread.Sleep(PollMs);
        }
        Log("감시 내려감.");
    }

    private static bool NotSaidLately(string name)
    {
        lock (_said)
        {
            // Reports false while the name's last stamp is under 90 seconds old; otherwise it
            // stamps now and reports true, so checking also records.
            if (_said.TryGetValue(name, out var at) && (DateTime.Now - at).TotalSeconds < SameNameQuietSec)
                return false;
            _said[name] = DateTime.Now;
            // Past 200 entries it removes only those older than 60 minutes, so a table full of
            // recent names can stay above 200.
            if (_said.Count > 200)
            {
                var old = new List<string>();
                foreach (var kv in _said)
                    if ((DateTime.Now - kv.Value).TotalMinutes > 60) old.Add(kv.Key);
                foreach (var k in old) _said.Remove(k);
            }
            return true;
        }
    }

    private static string FindRingingName()
    {
        var root = AutomationElement.RootElement;
        if (root == null)
        {
            Note("바탕 자동화 뿌리를 못 읽음");
            return "";
        }

        bool sawWindow = false, sawPanel = false;
        // Only direct children of the desktop are checked, and any window whose process id cannot
        // be read is skipped.
        foreach (AutomationElement win in root.FindAll(TreeScope.Children, Condition.TrueCondition))
        {
            int pid;
            try { pid = win.Current.ProcessId; }
            catch { continue; }
            if (!IsPhoneLink(pid)) continue;
            sawWindow = true;

            AutomationElementCollection items;
            try
            {
                // The panel is found as a Group element named "알림" anywhere under the window.
                var panel = win.FindFirst(TreeScope.Descendants, new AndCondition(
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Group),
                    new PropertyCondition(AutomationElement.NameProperty, "알림")));
                if (panel == null) continue;
                sawPanel = true;
                items = panel.FindAll(TreeScope.Descendants, Condition.TrueCondition);
            }
            catch (Exception e)
            {
                Note("알림 칸을 못 읽음: " + e.Message);
                continue;
            }
            if (items == null) continue;

            foreach (AutomationElement item in items)
            {
                string row;
                try { row = Clean(item.Current.Name); }
                catch { continue; }
                // A row must start with "전화" and contain a call word; other notifications are
                // ignored before they reach the seen set.
                if (row.Length == 0 || !row.StartsWith("전화", StringComparison.Ordinal) || !IsCallRow(row)) continue;

                // 새 줄만 본다. 처음 한 바퀴는 이미 있던 줄을 외워 두기만 한다.
                lock (_rows)
                {
                    // Add returns false for a row already seen, so each distinct row text is acted
                    // on once.
                    if (!_rows.Add(row)) continue;
                    if (!_primed) continue;
                    // 비운 뒤에는 다음 바퀴가 알림 칸에 남은 줄을 다시 외운다(옛 전화를 새로 알리지 않게).
                    if (_rows.Count > 400) { _rows.Clear(); _primed = false; }
                }
                var name = NameOf(item, row);
                if (name.Length > 0) return name;
            }
            // Marked primed only after a whole panel is walked with no name returned, so rows
            // present at startup are memorised without firing.
            lock (_rows) _primed = true;
        }

        // When a panel was found the note is the empty string, which is not logged but resets
        // _lastNote so the next failure gets logged again.
        Note(!sawWindow ? "휴대폰과 연결 창을 못 찾음(앱이 닫혔거나 폰이 안 붙음)"
            : sawPanel ? "" : "휴대폰과 연결 창은 찾았는데 「알림」 칸이 없음");
        return "";
    }

    // 같은 내용은 한 번만 로그에 남긴다.
    private static void Note(string msg)
    {
        // A message equal to the previous one is suppressed, so a problem that lasts hundreds of
        // turns writes one line.
        if (msg == _lastNote) return;
        _lastNote = msg;
        if (msg.Length > 0) Log(msg);
    }

    private static bool IsPhoneLink(int pid)
    {
        try
        {
            using var proc = Process.GetProcessById(pid);
            // A window counts only when its process name equals or starts with one of the two
            // names the companion app runs under.
            return proc.ProcessName.Equals("PhoneExperienceHost", StringComparison.OrdinalIgnoreCase)
                || proc.ProcessName.StartsWith("YourPhone", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static bool Ringing(string s)
    {
        foreach (var c in RingWords)
            if (s.IndexOf(c, StringComparison.Ordinal) >= 0) return true;
        return false;
    }

    // 알림 줄에서 이름을 찾고, 없으면 처음 본 번호를 돌려준다.
    private static string NameOf(AutomationElement item, string head)
    {
        // Keeps the first number-like text as a fallback, so a call from an unsaved contact still
        // gives something to search for.
        string number = "";
        try
        {
            // Child text elements are tried first, since the row's own name runs several fields
            // together.
            foreach (AutomationElement t in item.FindAll(TreeScope.Descendants,
                         new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Text)))
            {
                string text;
                try { text = Clean(t.Current.Name); }
                catch { continue; }
                if (LooksLikeName(text)) return text;
                if (number.Length == 0 && LooksLikeNumber(text)) number = text;
            }
        }
        catch { }

        // Fallback: the row name is split on double spaces, the separator assumed between its
        // fields.
        foreach (var part in head.Split(new[] { "  " }, StringSplitOptions.RemoveEmptyEntries))
        {
            var text = Clean(part);
            if (LooksLikeName(text)) return text;
            if (number.Length == 0 && LooksLikeNumber(text)) number = text;
        }
        return number;
    }

    private static bool LooksLikeNumber(string s)
    {
        // For example, "010-1234-5678" is 13 characters, starts with 0 and has 11 digits, so it
        // passes; letters anywhere reject it.
        if (s.Length < 9 || s.Length > 20) return false;
        if (s[0] != '0' && s[0] != '+') return false;
        int digits = 0;
        foreach (var ch in s)
        {
            if (char.IsDigit(ch)) digits++;
            else if (ch != '-' && ch != ' ' && ch != '+' && ch != '(' && ch != ')') return false;
        }
        return digits >= 9 && digits <= 13;
    }

    internal static bool IsNumber(string s) => LooksLikeNumber(Clean(s));

    private static bool LooksLikeName(string s)
    {
        // Rejects fixed screen labels, call-status words, morning and afternoon markers, and texts
        // with both '-' and ':' as dates or times, then requires at least one letter, so
        // digit-only numbers never count as names.
        if (s.Length < 2 || s.Length > 40) return false;
        foreach (var w in NotName)
            if (s.Equals(w, StringComparison.Ordinal)) return false;
        if (s.StartsWith("전화", StringComparison.Ordinal)) return false;
        foreach (var w in new[] { "수신", "부재중", "발신", "통화", "오전", "오후" })
            if (s.IndexOf(w, StringComparison.Ordinal) >= 0) return false;
        // 날짜·시각
        if (s.IndexOf('-') >= 0 && s.IndexOf(':') >= 0) return false;
        // char.IsLetter is true for Hangul, so Korean names pass this check.
        return s.Any(char.IsLetter);
    }

    // 방향 표시 글자를 지우고 줄바꿈은 빈칸으로 바꾼다.
    private static string Clean(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder(s.Length);
        foreach (var ch in s)
        {
            // Removes the Unicode bidirectional marks, embeddings, overrides and isolates that the
            // app wraps around names and numbers, which would otherwise make equality and prefix
            // checks fail.
            if (ch == '\u200E' || ch == '\u200F') continue;
            if (ch >= '\u202A' && ch <= '\u202E') continue;
            if (ch >= '\u2066' && ch <= '\u2069') continue;
            sb.Append(ch == '\r' || ch == '\n' ? ' ' : ch);
        }
        return sb.ToString().Trim();
    }

    internal static void BringToFront(Form f)
    {
        try
        {
            if (f == null || f.IsDisposed) return;
            // Reading Handle creates the window handle if it does not exist yet.
            var h = f.Handle;
            if (f.WindowState == FormWindowState.Minimized) ShowWindow(h, SW_RESTORE);

            var fg = GetForegroundWindow();
            uint me = GetCurrentThreadId();
            uint other = GetWindowThreadProcessId(fg, IntPtr.Zero);
            // Windows lets a thread take the foreground only under certain conditions, and
            // attaching to the current foreground thread's input satisfies them; attaching is
            // skipped when that thread is our own.
            bool attached = other != 0 && other != me && AttachThreadInput(other, me, true);
            try
            {
                SetForegroundWindow(h);
                f.Activate();
            }
            finally
            {
                // Detached in finally, so input queues never stay joined after an exception.
                if (attached) AttachThreadInput(other, me, false);
            }
            // Briefly making the window topmost and then not topmost raises it above other windows
            // without leaving it pinned on top.
            SetWindowPos(h, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_SHOWWINDOW);
            SetWindowPos(h, HWND_NOTOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_SHOWWINDOW);
        }
        catch { }
    }
}
