/*
 * Plays one dashcam clip's front, rear and optional third and fourth camera videos side by side in
 * one window, with a bottom toolbar for previous/next, play/pause, per-camera zoom, backup and
 * seeking. TryCreate builds the form and hooks Start to Shown, and TryOpen also stores the
 * navigation callback and the prev/next flags before showing it as an owned window. Start reads
 * the four players only after the window is shown, loads the current clip and starts a 250 ms
 * timer that drives FollowPosition. AdoptStrayRenderers reparents top-level video windows from
 * this process into the camera cells, in the order front, rear, third, fourth. State shared across
 * calls includes the clip index _at, the _adopted handle list and the seek-bar flags.
 */
using System.Runtime.InteropServices;
using Dalvavel.Core.Services;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 전방 + 후방 영상을 하나의 자체 창에 나란히 재생합니다.
/// </summary>
public sealed partial class BlackboxPlayerForm : Form
{
    /// <summary>
    /// Cur reads _clips[_at], so this list must be non-empty; TryCreate returns null for an empty
    /// or null list before the constructor runs.
    /// </summary>
    private readonly List<Clip> _clips;
    /// <summary>
    /// Clamped by the constructor into the list's range: with 3 clips, at = 7 becomes 2 and at = -1
    /// becomes 0.
    /// </summary>
    private int _at;
    /// <summary>
    /// One host per camera cell; Start reads each host's Player only after the form is shown.
    /// </summary>
    private readonly WmpHost _hFront = new WmpHost();

    private readonly WmpHost _hRear = new WmpHost();
    private readonly WmpHost _hC3 = new WmpHost();
    private readonly WmpHost _hC4 = new WmpHost();
    private readonly Func<List<BlackboxVideoItem>, Task>? _backup;
    /// <summary>
    /// Set only by TryOpen, after construction and before Show; the prev/next buttons call Go with
    /// -1 and 1.
    /// </summary>
    private Func<int, Task<(Clip Next, bool More, bool HasNewest)?>>? _navigate;
    /// <summary>
    /// _navPrev and _navNext come from TryOpen's hasPrev and hasNext and stay false when the form
    /// comes from TryCreate alone.
    /// </summary>
    private bool _navPrev, _navNext, _navBusy;
    /// <summary>
    /// Each tick calls FollowPosition; the timer is started in Start, so ticks begin only after the
    /// form is shown.
    /// </summary>
    private readonly System.Windows.Forms.Timer _tick = new System.Windows.Forms.Timer { Interval = 250 };
    /// <summary>
    /// Entry i is the renderer placed in host i (front, rear, third, fourth), so its count picks
    /// the next host and caps adoption at four.
    /// </summary>
    private readonly List<IntPtr> _adopted = new List<IntPtr>();

    private readonly Label _lblFront, _lblRear, _lblC3, _lblC4, _lblTime, _lblNow;
    private readonly Button _btnPrev, _btnNext, _btnBackup, _btnF, _btnB, _btnBoth, _btn3, _btn4;
    private readonly Panel _bar;
    private readonly TableLayoutPanel _body;
    private readonly TrackBar _seek;
    private readonly Button _btnPlay;
    /// <summary>
    /// The seek bar's ValueChanged seeks only while _dragging is set and _syncing is clear.
    /// </summary>
    private bool _dragging, _syncing;
    /// <summary>
    /// Static, so it is shared by every instance; Diag writes nothing while it is null.
    /// </summary>
    public static string? DiagPath;
    private bool _remuxTried;

    private BlackboxPlayerForm(List<Clip> clips, int at, Func<List<BlackboxVideoItem>, Task>? backup)
    {
        _clips = clips;
        // If at is 5 and there are 3 clips, Min gives 2 and Max keeps 2.
        _at = Math.Max(0, Math.Min(at, clips.Count - 1));
        _backup = backup;

        BackColor = Color.FromArgb(244, 247, 251);
        ShowInTaskbar = false; // 보호자·블랙박스·CheckService 창과 겹쳐 떠 작업표시줄 항목이 늘어나는 문제(PrintForm 참조)
        var wa = UiStyle.AppWorkArea;
        // Each side is the smaller of a DPI-scaled base and 72% of the work area: at 96 DPI with a
        // 1280-wide work area, width = min(1000, 921) = 921.
        ClientSize = new Size(Math.Min(S(1000), (int)(wa.Width * 0.72)), Math.Min(S(520), (int)(wa.Height * 0.72)));
        MinimumSize = new Size(S(520), S(300));
        StartPosition = FormStartPosition.CenterParent; // 부모 창 중앙(우리 창은 부모 없이 떠 화면 중앙으로 꽂히던 것 수정)
        var font = new Font("맑은 고딕", 9f);
        Padding = new Padding(0);
        _tagF = new Font("맑은 고딕", 9.5f, FontStyle.Bold);

        var toolbar = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = S(92),
            BackColor = Color.Transparent,
            Padding = new Padding(S(20), 0, S(20), S(12)),
        };
        Controls.Add(toolbar);

        // The grid has two equal columns; row 0 holds the labels and row 1 holds the front and
        // rear videos.
        var cam = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 2,
            BackColor = Color.Transparent,
            Padding = new Padding(S(20), 0, S(20), 0),
        };
        cam.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        cam.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        cam.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // 라벨
        cam.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); // 영상
        // Rows 2 and 3 hold the third and fourth cameras; row 3 starts at 0 percent, so those
        // videos get no height under these styles.
        cam.RowCount = 4;
        cam.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        cam.RowStyles.Add(new RowStyle(SizeType.Percent, 0));
        Controls.Add(cam);
        cam.BringToFront();
        _body = cam;

        // Each host's BeginInit is matched by the EndInit after all four are placed in the grid.
        _hFront.BeginInit(); _hRear.BeginInit(); _hC3.BeginInit(); _hC4.BeginInit();
        _lblFront = Lab("전방", 1);
        cam.Controls.Add(_lblFront, 0, 0);
        _hFront.Dock = DockStyle.Fill; cam.Controls.Add(_hFront, 0, 1);
        _lblRear = Lab("후방", 2);
        cam.Controls.Add(_lblRear, 1, 0);
        _hRear.Dock = DockStyle.Fill; cam.Controls.Add(_hRear, 1, 1);
        _lblC3 = Lab("우측", 3); cam.Controls.Add(_lblC3, 0, 2);
        _hC3.Dock = DockStyle.Fill; cam.Controls.Add(_hC3, 0, 3);
        _lblC4 = Lab("좌측", 4); cam.Controls.Add(_lblC4, 1, 2);
        _hC4.Dock = DockStyle.Fill; cam.Controls.Add(_hC4, 1, 3);
        // The third and fourth camera cells start hidden, like their zoom buttons further down.
        _lblC3.Visible = _lblC4.Visible = _hC3.Visible = _hC4.Visible = false;
        _hFront.EndInit(); _hRear.EndInit(); _hC3.EndInit(); _hC4.EndInit();

        _bar = toolbar;
        _lblNow = new Label
        {
            AutoSize = false, Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold), AutoEllipsis = true,
            TextAlign = ContentAlignment.MiddleLeft, ForeColor = UiStyle.TitleNavy, BackColor = Color.Transparent, Height = S(24),
        };
        toolbar.Controls.Add(_lblNow);
        // Small builds a card button of S(w) by S(36), wires its click and adds it to _bar, so
        // _bar must be assigned before the first call.
        Button Small(string text, int w, Color k, Action click)
        {
            var b = UiStyle.MakeCardButton(text, new Point(0, 0), new Size(S(w), S(36)), k);
            b.Font = new Font("맑은 고딕", 9f, FontStyle.Bold); b.Click += (_, _) => click();
            _bar.Controls.Add(b); return b;
        }
        _btnPrev = Small("◀  이전", 86, UiStyle.CancelGray, () => Go(-1));
        _btnPlay = Small("⏸  멈춤", 96, UiStyle.Accent, TogglePlay);
        _btnNext = Small("다음  ▶", 86, UiStyle.CancelGray, () => Go(1));
        _btnF = Small("전방", 58, UiStyle.CancelGray, () => SetZoom(1));
        _btnBoth = Small("둘 다", 58, UiStyle.CancelGray, () => SetZoom(0));
        _btnB = Small("후방", 58, UiStyle.CancelGray, () => SetZoom(2));
        _btn3 = Small("우측", 52, UiStyle.CancelGray, () => SetZoom(3));
        _btn4 = Small("좌측", 52, UiStyle.CancelGray, () => SetZoom(4));
        _btn3.Visible = _btn4.Visible = false;
        _btnBackup = Small("💾  백업", 96, UiStyle.CancelGray, () => BackupCurrentAsync());

        // The bar's value runs from 0 to 1000; the seek itself happens in SeekToBar.
        _seek = new TrackBar { Minimum = 0, Maximum = 1000, TickStyle = TickStyle.None };
        _seek.MouseDown += (_, _) => _dragging = true;
        // Releasing the mouse always seeks once more, so the final drag position is applied even
        // if ValueChanged skipped it.
        _seek.MouseUp += (_, _) => { _dragging = false; SeekToBar(); };
        _seek.ValueChanged += (_, _) => { if (_dragging && !_syncing) SeekToBar(); };
        toolbar.Controls.Add(_seek);

        _lblTime = new Label
        {
            Size = new Size(S(110), S(26)), Font = font, TextAlign = ContentAlignment.MiddleRight,
            ForeColor = Color.FromArgb(90, 100, 115), BackColor = Color.Transparent, Text = "00:00 / 00:00",
        };
        toolbar.Controls.Add(_lblTime);
        // The toolbar is laid out again on every resize and once more when the form is first
        // shown.
        toolbar.Resize += (_, _) => LayoutBar();
        Shown += (_, _) => LayoutBar();

        UiStyle.ApplyCardChrome(this, "🎬", "블랙박스 전방·후방 함께 보기", true, true, true, true);

        KeyPreview = true;
        KeyDown += (_, e) =>
        {
            // Space toggles playback and marks the key handled; 1 and 2 switch between that
            // camera's zoom and both views; 3 and 4 respond only when the clip has that camera; 0
            // resets the zoom; Escape closes the form.
            if (e.KeyCode == Keys.Space) { TogglePlay(); e.Handled = true; return; }
            if (e.KeyCode == Keys.D1) { SetZoom(_zoom == 1 ? 0 : 1); return; }
            if (e.KeyCode == Keys.D2) { SetZoom(_zoom == 2 ? 0 : 2); return; }
            if (e.KeyCode == Keys.D3 && HasC3) { SetZoom(_zoom == 3 ? 0 : 3); return; }
            if (e.KeyCode == Keys.D4 && HasC4) { SetZoom(_zoom == 4 ? 0 : 4); return; }
            if (e.KeyCode == Keys.D0) { SetZoom(0); return; }
            if (e.KeyCode == Keys.Escape) { Close(); }
        };
        _tick.Tick += (_, _) => FollowPosition();
        FormClosed += (_, _) => Cleanup();
    }

    /// <summary>
    /// 나란히 재생 창을 만듭니다. 만들지 못하면 null.
    /// </summary>
    public static BlackboxPlayerForm? TryCreate(List<Clip> clips, int at,
        Func<List<BlackboxVideoItem>, Task>? backup = null, Action<string>? log = null)
    {
        // A null or empty list returns null without building a form.
        if (clips == null || clips.Count == 0) return null;
        BlackboxPlayerForm? f = null;
        try
        {
            f = new BlackboxPlayerForm(clips, at, backup);
            // Start is deferred to Shown because the players are read from the hosts only after
            // the window exists.
            f.Shown += (_, _) => f.Start();
            return f;
        }
        catch (Exception ex)
        {
            log?.Invoke($"[블랙박스 영상] 나란히 보기를 못 띄웁니다({ex.Message}) - 각각 띄웁니다.");
            // A partly built form is disposed, and any error from that is swallowed so the caller
            // still gets null.
            try { f?.Dispose(); } catch { }
            return null;
        }
    }

    /// <summary>부모 창을 소유자로 하여 창을 띄웁니다. 만들지 못하면 false.</summary>
    public static bool TryOpen(Form owner, List<Clip> clips, int at, Func<List<BlackboxVideoItem>, Task>? backup = null, Action<string>? log = null, Func<int, Task<(Clip Next, bool More, bool HasNewest)?>>? navigate = null, bool hasPrev = false, bool hasNext = false)
    {
        var f = TryCreate(clips, at, backup, log);
        if (f == null) return false;
        // The callback and flags are stored before Show, so they are in place when Shown runs
        // Start.
        f._navigate = navigate;
        f._navPrev = hasPrev; f._navNext = hasNext;
        f.Show(owner);
        return true;
    }

    /// <summary>
    /// Write errors are swallowed, so logging never throws into the player code.
    /// </summary>
    private static void Diag(string s) { if (DiagPath != null) { try { File.AppendAllText(DiagPath, s + Environment.NewLine); } catch { } } }

    /// <summary>
    /// 창이 보인 뒤(호스트 핸들이 생긴 뒤) 플레이어를 꺼내 현재 클립을 재생하고 위치 따라가기를 켭니다.
    /// ActiveX 를 만들지 못하면 플레이어는 null 로 남고, 재생 코드는 null 이면 아무것도 하지 않습니다.
    /// </summary>
    private void Start()
    {
        try
        {
            // If one Player read throws, the reads after it are skipped and those players stay
            // null, while earlier ones are kept.
            _pFront = _hFront.Player; _pRear = _hRear.Player; _pC3 = _hC3.Player; _pC4 = _hC4.Player;
        }
        catch (Exception ex) { Diag("플레이어 못 만듦: " + ex.Message); }
        // WMP 자체 조작 막대는 숨긴다(재생·탐색은 아래 도구 막대가 한다).
        foreach (var p in new[] { _pFront, _pRear, _pC3, _pC4 })
            try { if (p != null) p.uiMode = "none"; } catch { }
        if (_pFront == null) Diag("플레이어 없음 - 재생하지 않습니다");
        // The clip is loaded and the timer started even when no player was obtained.
        LoadCurrent();
        _tick.Start();
    }

    /// <summary>카메라 이름표: 누르면 그 카메라를 크게 띄운다(which = 보기 번호).</summary>
    private Label Lab(string text, int which) => ZoomToggleLabel(text, which, _tagF!);

    private const int GWL_STYLE = -16;
    private const int WS_CHILD = 0x40000000, WS_POPUP = unchecked((int)0x80000000), WS_CAPTION = 0x00C00000, WS_THICKFRAME = 0x00040000;

    /// <summary>
    /// 플레이어가 창 밖에 따로 띄운 영상 창(우리 프로세스의 최상위 "ActiveMovie Window"/"UserData" 창)을
    /// 전방·후방·3·4 칸 순서로 자식창으로 들여 칸에 맞춥니다. 이미 들인 창은 칸 크기만 다시 맞춥니다.
    /// </summary>
    private void AdoptStrayRenderers()
    {
        try
        {
            var hosts = new[] { _hFront, _hRear, _hC3, _hC4 };
            uint me = (uint)System.Diagnostics.Process.GetCurrentProcess().Id;
            var stray = new List<IntPtr>();
            // The callback returns true for every window, so enumeration always covers all
            // top-level windows.
            EnumWindows((h, _) =>
            {
                GetWindowThreadProcessId(h, out uint pid);
                // Windows owned by other processes, and ones already adopted, are passed over.
                if (pid != me || _adopted.Contains(h)) return true;
                var sb = new System.Text.StringBuilder(64);
                GetWindowText(h, sb, sb.Capacity);
                string t = sb.ToString();
                // A title matches if it starts with "ActiveMovie" under an ordinal comparison or
                // equals "UserData" exactly.
                if (t.StartsWith("ActiveMovie", StringComparison.Ordinal) || t == "UserData") stray.Add(h);
                return true;
            }, IntPtr.Zero);
            foreach (var h in stray)
            {
                // At most four windows are adopted; once all hosts are filled, later matches stay
                // where they are.
                if (_adopted.Count >= hosts.Length) break;
                var host = hosts[_adopted.Count];
                // The style is changed to a borderless child (WS_CHILD set; popup, caption and
                // sizing frame cleared) before reparenting into the host.
                SetWindowLong(h, GWL_STYLE, (GetWindowLong(h, GWL_STYLE) | WS_CHILD) & ~(WS_POPUP | WS_CAPTION | WS_THICKFRAME));
                SetParent(h, host.Handle);
                _adopted.Add(h);
                Diag($"입양 [{_adopted.Count - 1}] {h}");
            }
            // Every adopted window, old or new, is resized to fill its host's client area, so
            // repeat calls keep them fitted after layout changes.
            for (int i = 0; i < _adopted.Count; i++)
                MoveWindow(_adopted[i], 0, 0, hosts[i].ClientSize.Width, hosts[i].ClientSize.Height, true);
        }
        catch (Exception ex) { Diag("입양 실패: " + ex.Message); }
    }


    // ---------- 전방·후방을 한 컨트롤 로직으로 묶는 보조 ----------
    private Clip Cur => _clips[_at];
    private string _front => Cur.Front.FullPath;
    /// <summary>
    /// A missing camera yields an empty string, which HasC3 and HasC4 read as absent.
    /// </summary>
    private string _rear => Cur.Rear?.FullPath ?? "";
    private string _cam3 => Cur.Cam3?.FullPath ?? "";
    private string _cam4 => Cur.Cam4?.FullPath ?? "";
    private bool HasC3 => _cam3.Length > 0;
    private bool HasC4 => _cam4.Length > 0;
    /// <summary>
    /// The value is scaled from 96 DPI: at 144 DPI, S(20) = 30.
    /// </summary>
    private int S(int v) => (int)(v * this.CurrentDpi / 96f); // DPI 보정
    private Font? _tagF;
    // ---------- Win32 ----------
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc cb, IntPtr lp);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr hWnd, System.Text.StringBuilder sb, int max);
    [DllImport("user32.dll")] private static extern IntPtr SetParent(IntPtr child, IntPtr parent);
    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hWnd, int idx);
    [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hWnd, int idx, int val);
    [DllImport("user32.dll")] private static extern bool MoveWindow(IntPtr hWnd, int x, int y, int w, int h, bool repaint);
}
