using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Reflection;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 공용 카드 스타일 — 색·글꼴, 둥근 모양, 단추·입력칸·카드 창의 틀, 알림·확인 창.
/// 크기는 부르는 쪽이 이미 DPI 로 키워서 넘긴다. 여기서 새로 잡는 여백·모서리만 창의 DPI 를 따른다.
/// </summary>
public static class UiStyle
{
    // ── 색 ──
    public static readonly Color Accent = Color.FromArgb(21, 101, 192);       // 주 단추·강조
    public static readonly Color Danger = Color.FromArgb(200, 35, 51);        // 지움·정지
    public static readonly Color Warning = Color.FromArgb(235, 150, 30);      // 주의
    public static readonly Color Success = Color.FromArgb(46, 160, 90);       // 완료
    public static readonly Color TitleNavy = Color.FromArgb(26, 43, 76);      // 제목 글자·제목줄
    public static readonly Color CancelGray = Color.FromArgb(120, 130, 145);  // 취소·보조 단추
    public static readonly Color FieldFill = Color.FromArgb(243, 247, 253);   // 입력칸 바탕
    public static readonly Color SoftFill = Color.FromArgb(232, 238, 247);    // 옅은 단추 바탕
    public static readonly Color SoftText = Color.FromArgb(110, 120, 135);    // 옅은 글자
    public static readonly Color SelectTint = Color.FromArgb(225, 236, 252);  // 고른 줄
    public static readonly Color Page = Color.FromArgb(244, 247, 251);        // 창 바탕
    public static readonly Color Surface = Color.White;                       // 카드 바탕
    public static readonly Color TextBlack = Color.FromArgb(30, 40, 55);
    public static readonly Color TextGray = Color.FromArgb(110, 120, 135);
    private static readonly Color Line = Color.FromArgb(205, 214, 228);       // 카드 테두리
    private static readonly Color FieldLine = Color.FromArgb(214, 224, 236);  // 입력칸 테두리

    /// <summary>히어로 띠 그라데이션(왼쪽 → 오른쪽) — 앱 화면, 1:1 문의, 원격지원.</summary>
    public static readonly (Color A, Color B) HeroApp = (Color.FromArgb(0, 62, 128), Color.FromArgb(0, 132, 196));
    public static readonly (Color A, Color B) HeroQna = (Color.FromArgb(0, 38, 84), Color.FromArgb(0, 92, 168));
    public static readonly (Color A, Color B) HeroRemote = (Color.FromArgb(20, 50, 110), Color.FromArgb(64, 96, 200));

    // ── 글꼴 (부르는 쪽이 Dispose 해도 되게 매번 새로 만든다) ──
    private const string Face = "맑은 고딕";
    public static Font BaseFont => new(Face, 9.5f);
    public static Font Body => new(Face, 10f);
    public static Font BoldFont => new(Face, 9.5f, FontStyle.Bold);
    public static Font Sub => new(Face, 9f);
    public static Font SubSmall => new(Face, 8.5f);
    public static Font Small => new(Face, 8.5f);
    public static Font ListItem => new(Face, 10f);
    public static Font ListItemBold => new(Face, 10f, FontStyle.Bold);

    /// <summary>주 창이 떠 있는 화면의 작업 영역(작업 표시줄을 뺀 곳). 주 창이 없으면 주 모니터.</summary>
    public static Rectangle AppWorkArea
    {
        get
        {
            try
            {
                var main = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
                if (main != null && !main.IsDisposed && main.WindowState != FormWindowState.Minimized)
                    return Screen.FromControl(main).WorkingArea;
            }
            catch (Exception) { }
            return Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1920, 1080);
        }
    }

    // 96 DPI 기준 값을 컨트롤의 DPI 로.
    private static int Sc(Control c, int v) => (int)(v * DpiOf(c) / 96f);

    private static bool _noDeviceDpi;

    /// <summary>컨트롤의 DPI(Control.DeviceDpi). 그 속성이 없는 WinForms(Mono)에서는 화면 DPI.</summary>
    internal static int DpiOf(Control c)
    {
        if (!_noDeviceDpi)
        {
            try { return DeviceDpiOf(c); }
            catch (MissingMethodException) { _noDeviceDpi = true; }
        }
        try { using var g = Graphics.FromHwnd(IntPtr.Zero); return (int)g.DpiX; }
        catch (Exception) { return 96; }
    }

    /// <summary>컨트롤의 DPI(Control.DeviceDpi). 그 속성이 없는 WinForms(Mono 6.8)에서는 96으로 본다.</summary>
    internal static int DpiOr96(Control c)
    {
        try { return DeviceDpiOf(c); } catch (MissingMethodException) { return 96; }
    }

    // 따로 둔 메서드 — 속성이 없으면 이 메서드를 부를 때 MissingMethodException 이 난다.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static int DeviceDpiOf(Control c) => c.DeviceDpi;

    // ── 모양 ──

    /// <summary>둥근 사각형 경로. 반지름이 0 이하면 각진 사각형.</summary>
    public static GraphicsPath RoundedRect(Rectangle r, int radius) => UpdateProgressCard.Rounded(r, radius);

    /// <summary>아래 두 모서리만 둥근 경로(위는 제목줄에 붙는다).</summary>
    public static GraphicsPath RoundedRectBottomOnly(Rectangle r, int radius)
    {
        var p = new GraphicsPath();
        int d = Math.Min(radius * 2, Math.Min(r.Width, r.Height));
        if (d <= 0) { p.AddRectangle(r); return p; }
        p.AddLine(r.X, r.Y, r.Right, r.Y);
        p.AddArc(r.Right - d, r.Bottom - d, d, d, 0, 90);
        p.AddArc(r.X, r.Bottom - d, d, d, 90, 90);
        p.CloseFigure();
        return p;
    }

    /// <summary>제목 앞의 그림 글자(이모지)와 나머지 글. "⚠  이 카드는" → ("⚠", "이 카드는").</summary>
    public static (string Icon, string Text) SplitTitleIcon(string title)
    {
        title ??= "";
        int i = 0;
        while (i < title.Length)
        {
            char c = title[i];
            var cat = char.GetUnicodeCategory(c);
            if (char.IsSurrogate(c) || cat == UnicodeCategory.OtherSymbol || cat == UnicodeCategory.MathSymbol
                || cat == UnicodeCategory.NonSpacingMark || c == '\uFE0F' || c == '\u200D') i++;
            else break;
        }
        return (title.Substring(0, i).Trim(), title.Substring(i).Trim());
    }

    // 밝은 색이면 글자는 남색, 짙은 색이면 흰색.
    private static bool IsLight(Color c) => c.R * 0.299 + c.G * 0.587 + c.B * 0.114 > 170;

    private static Color Mix(Color a, Color b, float t) => Color.FromArgb(
        (int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));

    // 투명한 부모를 건너 실제 바탕색을 찾는다.
    private static Color BackOf(Control? c)
    {
        while (c != null && c.BackColor.A < 255) c = c.Parent;
        return c?.BackColor ?? Color.White;
    }

    // ── 단추 ──

    /// <summary>둥근 카드 단추 — 색을 꽉 채우고 글자는 굵게. 색은 BackColor 로 바꿀 수 있다.</summary>
    public static Button MakeCardButton(string text, Point location, Size size, Color color)
    {
        var b = new CardButton
        {
            Text = text, Location = location, Size = size, BackColor = color,
            ForeColor = IsLight(color) ? TitleNavy : Color.White,
            Font = new Font(Face, 10f, FontStyle.Bold),
        };
        return b;
    }

    /// <summary>옅은 바탕의 둥근 보조 단추(취소·닫기 등).</summary>
    public static Button MakeSoftButton(string text, Point location, Size size)
    {
        return new CardButton
        {
            Text = text, Location = location, Size = size, BackColor = SoftFill, ForeColor = TitleNavy,
            Font = new Font(Face, 10f, FontStyle.Bold), Outline = FieldLine,
        };
    }

    /// <summary>카드 단추의 바탕색을 바꾼다(켜짐·꺼짐 표시). 글자색은 바탕에 맞춘다.</summary>
    public static void SetCardButtonColor(Button? button, Color color)
    {
        if (button == null) return;
        button.BackColor = color;
        button.ForeColor = IsLight(color) ? TitleNavy : Color.White;
        button.Invalidate();
    }

    /// <summary>남색 단추. width 는 96 DPI 기준 폭.</summary>
    public static Button MakeNavyButton(string text, int width)
    {
        var b = MakeCardButton(text, Point.Empty, Size.Empty, TitleNavy);
        b.Size = new Size(Sc(b, width), Sc(b, 38));
        return b;
    }

    /// <summary>
    /// 둥근 모서리를 그리는 단추. 모서리 밖은 부모 바탕색으로 칠하고, 글자는 TextAlign·Padding 을 따른다.
    /// </summary>
    private sealed class CardButton : Button
    {
        private bool _hot, _down;
        internal Color Outline = Color.Empty;

        public CardButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                     | ControlStyles.ResizeRedraw, true);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            UseVisualStyleBackColor = false;
            Cursor = Cursors.Hand;
        }

        protected override void OnMouseEnter(EventArgs e) { _hot = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hot = false; _down = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { _down = true; Invalidate(); } base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { _down = false; Invalidate(); base.OnMouseUp(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackOf(Parent));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var fill = !Enabled ? Mix(BackColor, Color.White, 0.5f)
                : _down ? Mix(BackColor, Color.Black, 0.12f)
                : _hot ? Mix(BackColor, Color.White, 0.12f) : BackColor;
            int r = Math.Max(3, Math.Min(Height / 2, Sc(this, 9)));
            using (var path = RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), r))
            {
                using (var br = new SolidBrush(fill)) g.FillPath(br, path);
                if (!Outline.IsEmpty) using (var pen = new Pen(Outline)) g.DrawPath(pen, path);
            }
            var rc = new Rectangle(Padding.Left + 2, Padding.Top, Width - Padding.Horizontal - 4, Height - Padding.Vertical);
            if (Image != null)
            {
                int iy = (Height - Image.Height) / 2;
                g.DrawImage(Image, rc.X + 4, iy, Image.Width, Image.Height);
                rc.X += Image.Width + 8; rc.Width -= Image.Width + 8;
            }
            var fore = Enabled ? ForeColor : Mix(ForeColor, fill, 0.45f);
            TextRenderer.DrawText(g, Text, Font, rc, fore, AlignFlags(TextAlign) | TextFormatFlags.WordBreak
                | (UseMnemonic ? 0 : TextFormatFlags.NoPrefix));
            if (Focused && ShowFocusCues)
                using (var pen = new Pen(Color.FromArgb(120, ForeColor)) { DashStyle = DashStyle.Dot })
                    g.DrawRectangle(pen, r / 2, r / 2, Width - r - 1, Height - r - 1);
        }
    }

    private static TextFormatFlags AlignFlags(ContentAlignment a)
    {
        var f = TextFormatFlags.Default;
        if (a is ContentAlignment.TopCenter or ContentAlignment.MiddleCenter or ContentAlignment.BottomCenter) f |= TextFormatFlags.HorizontalCenter;
        else if (a is ContentAlignment.TopRight or ContentAlignment.MiddleRight or ContentAlignment.BottomRight) f |= TextFormatFlags.Right;
        if (a is ContentAlignment.MiddleLeft or ContentAlignment.MiddleCenter or ContentAlignment.MiddleRight) f |= TextFormatFlags.VerticalCenter;
        else if (a is ContentAlignment.BottomLeft or ContentAlignment.BottomCenter or ContentAlignment.BottomRight) f |= TextFormatFlags.Bottom;
        return f;
    }

    /// <summary>작은 동그라미 닫기 단추(창틀 없는 창의 오른쪽 위).</summary>
    public static Control MakeCircleCloseButton(Form form) => new ChromeButton(form, ChromeButton.Kind.Close, true);

    /// <summary>작은 동그라미 내리기(최소화) 단추.</summary>
    public static Control MakeCircleMinimizeButton(Form form) => new ChromeButton(form, ChromeButton.Kind.Min, true);

    /// <summary>제목줄의 창 단추 — 닫기 ✕ · 내리기 – · 키우기 □. circle 이면 옅은 동그라미 바탕.</summary>
    private sealed class ChromeButton : Control
    {
        internal enum Kind { Close, Min, Max }
        private readonly Form _form;
        private readonly Kind _kind;
        private readonly bool _circle;
        private bool _hot;

        public ChromeButton(Form form, Kind kind, bool circle)
        {
            _form = form; _kind = kind; _circle = circle;
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                     | ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
            ForeColor = circle ? TitleNavy : Color.White;
            Cursor = Cursors.Hand;
            Size = new Size(Sc(this, circle ? 28 : 34), Sc(this, 28));
        }

        protected override void OnMouseEnter(EventArgs e) { _hot = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hot = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            switch (_kind)
            {
                case Kind.Close: _form.Close(); break;
                case Kind.Min: _form.WindowState = FormWindowState.Minimized; break;
                case Kind.Max:
                    _form.WindowState = _form.WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
                    break;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var rc = new Rectangle(0, 0, Width - 1, Height - 1);
            int d = Math.Min(rc.Width, rc.Height);
            var circle = new Rectangle((Width - d) / 2, (Height - d) / 2, d - 1, d - 1);
            if (_circle)
                using (var br = new SolidBrush(_hot ? (_kind == Kind.Close ? Danger : SoftFill) : Color.FromArgb(236, 240, 246)))
                    g.FillEllipse(br, circle);
            else if (_hot)
                using (var br = new SolidBrush(_kind == Kind.Close ? Color.FromArgb(200, Danger) : Color.FromArgb(50, 255, 255, 255)))
                    g.FillEllipse(br, circle);
            var fore = _circle && _hot && _kind == Kind.Close ? Color.White : ForeColor;
            using var pen = new Pen(fore, Math.Max(1.4f, DpiOf(this) / 64f)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            float cx = Width / 2f, cy = Height / 2f, k = d * 0.18f;
            switch (_kind)
            {
                case Kind.Close: g.DrawLine(pen, cx - k, cy - k, cx + k, cy + k); g.DrawLine(pen, cx - k, cy + k, cx + k, cy - k); break;
                case Kind.Min: g.DrawLine(pen, cx - k, cy + k * 0.6f, cx + k, cy + k * 0.6f); break;
                case Kind.Max: g.DrawRectangle(pen, cx - k, cy - k, k * 2, k * 2); break;
            }
        }
    }

    // ── 창 다루기 ──

    /// <summary>handle(과 extra)을 끌면 창이 따라 움직인다 — 창틀 없는 창의 제목줄.</summary>
    public static void EnableDragMove(Form form, Control handle, params Control[] extra)
    {
        Point? from = null; Point start = Point.Empty;
        void Down(object? s, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left || form.WindowState == FormWindowState.Maximized) return;
            from = Cursor.Position; start = form.Location;
        }
        void Move(object? s, MouseEventArgs e)
        {
            if (from is not { } f) return;
            var p = Cursor.Position;
            form.Location = new Point(start.X + p.X - f.X, start.Y + p.Y - f.Y);
        }
        void Up(object? s, MouseEventArgs e) => from = null;
        foreach (var c in new[] { handle }.Concat(extra ?? Array.Empty<Control>()))
        {
            if (c == null) continue;
            c.MouseDown += Down; c.MouseMove += Move; c.MouseUp += Up;
        }
    }

    /// <summary>
    /// 창틀 없는 창의 가장자리를 끌어 크기를 바꾸게 한다(Windows 의 WM_NCHITTEST). grip 은 가장자리 두께(px).
    /// resizable 이 false 면 아무 것도 하지 않는다. topEdge 가 false 면 위쪽 가장자리는 뺀다(제목줄 끌기와 겹치지 않게).
    /// </summary>
    public static void EnableWindowSizing(Form form, bool resizable, bool topEdge, int grip)
    {
        if (!resizable || Environment.OSVersion.Platform != PlatformID.Win32NT) return;
        var hook = new SizingHook(form, topEdge, Math.Max(2, grip));
        if (form.IsHandleCreated) hook.AssignHandle(form.Handle);
        form.HandleCreated += (_, _) => hook.AssignHandle(form.Handle);
        form.HandleDestroyed += (_, _) => hook.ReleaseHandle();
    }

    private sealed class SizingHook : NativeWindow
    {
        private const int WM_NCHITTEST = 0x84;
        private const int HTLEFT = 10, HTRIGHT = 11, HTTOP = 12, HTTOPLEFT = 13, HTTOPRIGHT = 14, HTBOTTOM = 15, HTBOTTOMLEFT = 16, HTBOTTOMRIGHT = 17;
        private readonly Form _form; private readonly bool _top; private readonly int _grip;
        public SizingHook(Form form, bool top, int grip) { _form = form; _top = top; _grip = grip; }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg != WM_NCHITTEST || _form.WindowState != FormWindowState.Normal) return;
            long lp = m.LParam.ToInt64();
            var p = _form.PointToClient(new Point((short)(lp & 0xFFFF), (short)((lp >> 16) & 0xFFFF)));
            bool l = p.X <= _grip, r = p.X >= _form.ClientSize.Width - _grip;
            bool t = _top && p.Y <= _grip, b = p.Y >= _form.ClientSize.Height - _grip;
            int hit = t && l ? HTTOPLEFT : t && r ? HTTOPRIGHT : b && l ? HTBOTTOMLEFT : b && r ? HTBOTTOMRIGHT
                : l ? HTLEFT : r ? HTRIGHT : t ? HTTOP : b ? HTBOTTOM : 0;
            if (hit != 0) m.Result = (IntPtr)hit;
        }
    }

    /// <summary>창이 화면 밖으로 나가 있으면 작업 영역 안으로 들인다(margin 만큼 띄워서).</summary>
    public static void KeepOnScreen(Form form, int margin = 0)
    {
        if (form == null || form.IsDisposed || form.WindowState != FormWindowState.Normal) return;
        var wa = Screen.FromRectangle(form.Bounds).WorkingArea;
        wa.Inflate(-Math.Max(0, margin), -Math.Max(0, margin));
        int x = Math.Max(wa.Left, Math.Min(form.Left, wa.Right - form.Width));
        int y = Math.Max(wa.Top, Math.Min(form.Top, wa.Bottom - form.Height));
        if (x != form.Left || y != form.Top) form.Location = new Point(x, y);
    }

    /// <summary>띄운 창(owner)이 이미 닫혔거나 없는지.</summary>
    public static bool OwnerGone(IWin32Window? owner)
        => owner == null || owner is Control c && (c.IsDisposed || c.Disposing);

    /// <summary>창을 포커스는 빼앗지 않고 맨 위로 올린다.</summary>
    public static void RaiseTop(Form form)
    {
        if (form == null || form.IsDisposed) return;
        form.TopMost = true;
        form.BringToFront();
    }

    /// <summary>창을 주 창 본문 한가운데에 앉힌다(주 창이 움직이면 따라간다).</summary>
    public static void PinToMainBody(Form form)
    {
        form.StartPosition = FormStartPosition.Manual;
        Form? main = null;
        void Place()
        {
            if (form.IsDisposed || main == null || main.IsDisposed || main.WindowState == FormWindowState.Minimized) return;
            var body = main.RectangleToScreen(main.ClientRectangle);
            form.Location = new Point(body.Left + Math.Max(0, (body.Width - form.Width) / 2),
                                      body.Top + Math.Max(0, (body.Height - form.Height) / 2));
        }
        form.Load += (_, _) =>
        {
            main = form.Owner ?? Application.OpenForms.Cast<Form>().FirstOrDefault(f => !ReferenceEquals(f, form));
            if (main == null) return;
            Place();
            main.LocationChanged += Moved;
            main.SizeChanged += Moved;
        };
        void Moved(object? s, EventArgs e) => Place();
        form.FormClosed += (_, _) => { if (main != null) { main.LocationChanged -= Moved; main.SizeChanged -= Moved; } };
    }

    /// <summary>Control.DoubleBuffered(보호 속성)를 켠다 — 다시 그릴 때 깜빡임 방지.</summary>
    public static void SetDoubleBuffered(Control control, bool on)
        => typeof(Control).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(control, on);

    /// <summary>이 프로그램에 심은 글 자원(UTF-8)을 읽는다. 없으면 null.</summary>
    public static string? ReadResourceText(string resource)
    {
        try
        {
            using var s = typeof(UiStyle).Assembly.GetManifestResourceStream(resource);
            if (s == null) return null;
            using var r = new StreamReader(s, System.Text.Encoding.UTF8);
            return r.ReadToEnd();
        }
        catch (Exception) { return null; }
    }

    // ── 글 쓰기 창 ──

    /// <summary>글 쓰기 창 — 흰 고정 대화상자, 위에 강조색 띠와 흰 굵은 band 글. s 는 창의 96 DPI 배율.</summary>
    public static void ApplyEditDialog(Form f, string band, Size clientSize, Func<int, int> s)
    {
        f.FormBorderStyle = FormBorderStyle.FixedDialog;
        f.StartPosition = FormStartPosition.CenterParent;
        f.MaximizeBox = f.MinimizeBox = false;
        f.ShowInTaskbar = false;
        f.BackColor = Color.White;
        f.Font = new Font("맑은 고딕", 9.5f);
        f.ClientSize = clientSize;
        var accent = Color.FromArgb(0, 112, 192);
        var p = new Panel { Dock = DockStyle.Top, Height = s(52), BackColor = accent };
        p.Controls.Add(new Label
        {
            Text = band, Font = new Font("맑은 고딕", 12f, FontStyle.Bold), ForeColor = Color.White, BackColor = accent,
            AutoSize = true, Location = new Point(s(20), s(14)),
        });
        f.Controls.Add(p);
    }

    /// <summary>글 쓰기 창 아래의 평평한 단추(테두리 없음, 굵은 글자).</summary>
    public static Button MakeFlatButton(string text, Point location, Size size, Color back, Color fore)
    {
        var b = new Button { Text = text, Location = location, Size = size, FlatStyle = FlatStyle.Flat, BackColor = back, ForeColor = fore, Font = new Font("맑은 고딕", 10f, FontStyle.Bold) };
        b.FlatAppearance.BorderSize = 0;
        return b;
    }

    // ── 카드 창 ──

    /// <summary>창틀 없는 흰 카드 창으로 꾸민다 — 둥근 모서리, 가는 테두리, 바탕을 끌어 옮김.</summary>
    public static void ApplyCardDialogStyle(Form form, Size clientSize)
    {
        form.FormBorderStyle = FormBorderStyle.None;
        form.StartPosition = FormStartPosition.CenterParent;
        form.ShowInTaskbar = false;
        form.BackColor = Color.White;
        form.AutoScaleMode = AutoScaleMode.None;
        form.ClientSize = clientSize;
        RoundWindow(form, true, true, true);
        EnableDragMove(form, form);
    }

    /// <summary>카드 창 하나 — 부르는 쪽이 AddCardBand 로 제목을 얹고 단추를 넣는다. Esc 로 닫힌다.</summary>
    public static Form MakeCardDialog(Size clientSize)
    {
        var dlg = new Form { Font = BaseFont, KeyPreview = true };
        ApplyCardDialogStyle(dlg, clientSize);
        dlg.KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape && dlg.CancelButton == null) dlg.Close(); };
        return dlg;
    }

    // 창을 둥글게 깎고 테두리를 긋는다. 크기가 바뀌면 다시 깎는다.
    private static void RoundWindow(Form form, bool frame, bool roundAll, bool roundBottom)
    {
        int R() => Sc(form, 16);
        void Shape()
        {
            if (form.WindowState == FormWindowState.Maximized || !(roundAll || roundBottom)) { form.Region = null; return; }
            var rc = new Rectangle(0, 0, form.Width, form.Height);
            using var p = roundAll ? RoundedRect(rc, R()) : RoundedRectBottomOnly(rc, R());
            form.Region = new Region(p);
        }
        form.Resize += (_, _) => { Shape(); form.Invalidate(); };
        form.HandleCreated += (_, _) => Shape();
        if (!frame) return;
        form.Paint += (_, e) =>
        {
            if (form.WindowState == FormWindowState.Maximized) return;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            var rc = new Rectangle(0, 0, form.Width - 1, form.Height - 1);
            using var p = roundAll ? RoundedRect(rc, R()) : roundBottom ? RoundedRectBottomOnly(rc, R()) : RoundedRect(rc, 0);
            using var pen = new Pen(Line, 1.5f);
            e.Graphics.DrawPath(pen, p);
        };
    }

    /// <summary>
    /// 카드 창 위에 색 띠(그림 글자 + 제목)를 얹고, 띠 아래 첫 y 를 돌려준다.
    /// 창틀 없는 창이면 오른쪽에 닫기 ✕ 를 두고, 띠를 끌어 창을 옮긴다.
    /// </summary>
    public static int AddCardBand(Form dlg, string icon, string title, Color accent)
    {
        var band = new CardBand(dlg, icon, title)
        {
            Height = Sc(dlg, 56), Fill = accent, FillB = Mix(accent, Color.White, 0.28f), Dock = DockStyle.Top,
        };
        dlg.Controls.Add(band);
        if (dlg.FormBorderStyle == FormBorderStyle.None) band.AddButton(ChromeButton.Kind.Close);
        EnableDragMove(dlg, band);
        if (string.IsNullOrEmpty(dlg.Text)) dlg.Text = title;
        return band.Height;
    }

    /// <summary>
    /// 창틀 없는 창에 카드식 제목줄(띠)을 단다 — 그림 글자·제목·창 단추, 띠 끌기로 옮기기, 둥근 모서리와 테두리.
    /// 띠는 창의 Dock=Top 패널이고 그 높이를 돌려준다(그 아래부터 내용). 내용은 옮기지 않는다.
    /// showMin/includeMinimize: 내리기, showClose/closable: 닫기, showMax/maximizable: 키우기(가장자리 크기 조절 포함),
    /// closeOnly: 닫기만, center: 제목을 띠 가운데, hero: 띠를 그라데이션으로, showArt: 띠 오른쪽에 큰 그림 글자,
    /// topBand: 짙은 띠(false 면 흰 띠에 남색 글자), singleLine: 제목 한 줄, windowTitle: 창 Text 도 제목으로,
    /// showFrame/box: 테두리, fullSurface: 창 전체가 카드(false 면 다른 창에 박힌 것이라 깎지 않는다),
    /// roundAll/roundBottom: 네 모서리/아래 모서리를 둥글게.
    /// includeRestart·appBadge·articleCenter 는 이 띠에 따로 그리는 것이 없어 받기만 한다.
    /// </summary>
    public static int ApplyCardChrome(Form form, string icon, string title,
        bool showMin = false, bool showClose = true, bool showMax = false, bool center = false,
        bool includeRestart = false, bool includeMinimize = false, bool hero = true, bool box = false,
        bool closable = true, bool closeOnly = false, bool windowTitle = true, bool appBadge = true,
        bool maximizable = false, bool topBand = true, bool roundAll = true, bool singleLine = true,
        bool roundBottom = true, bool fullSurface = true, bool showArt = true, bool showFrame = true,
        bool articleCenter = true)
    {
        form.FormBorderStyle = FormBorderStyle.None;
        if (windowTitle) form.Text = title;
        bool max = (showMax || maximizable) && !closeOnly;
        bool min = (showMin || includeMinimize) && !closeOnly;
        bool close = showClose && closable;

        var band = new CardBand(form, icon, title)
        {
            Height = Sc(form, 52), Dock = DockStyle.Top, CenterTitle = center, SingleLine = singleLine,
            Fill = topBand ? (hero ? HeroApp.A : TitleNavy) : Color.White,
            FillB = topBand ? (hero ? HeroApp.B : TitleNavy) : Color.White,
            TitleColor = topBand ? Color.White : TitleNavy, Art = showArt,
        };
        form.Controls.Add(band);
        if (close) band.AddButton(ChromeButton.Kind.Close);
        if (max) band.AddButton(ChromeButton.Kind.Max);
        if (min) band.AddButton(ChromeButton.Kind.Min);

        EnableDragMove(form, band);
        if (max)
        {
            band.DoubleClick += (_, _) => form.WindowState = form.WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
            EnableWindowSizing(form, true, true, Sc(form, 6));
        }
        if (fullSurface) RoundWindow(form, showFrame || box, roundAll, roundBottom);
        return band.Height;
    }

    /// <summary>ApplyCardChrome·AddCardBand 가 단 띠. 없으면 null.</summary>
    public static Panel? FindCardBand(Form form) => form.Controls.OfType<CardBand>().FirstOrDefault();

    /// <summary>띠의 닫기 단추를 띠 오른쪽 끝 세로 가운데로 다시 앉히고 맨 앞으로.</summary>
    public static void PlaceHeroClose(Form form)
    {
        if (FindCardBand(form) is CardBand band) band.LayoutButtons();
    }

    /// <summary>
    /// 띠를 히어로로 — a→b 그라데이션 바탕, 오른쪽에 큰 그림 글자, 제목 옆에 한 줄 소개(sub)와 통계 칩.
    /// 띠에 이미 있는 제목 글자(라벨)는 그대로 위에 보인다.
    /// </summary>
    public static void MakeHeroBand(Panel band, string icon, string sub, Color a, Color b, Func<IList<string>>? chips = null)
    {
        if (band is CardBand cb)
        {
            cb.Fill = a; cb.FillB = b; cb.HeroIcon = icon; cb.HeroSub = sub; cb.Chips = chips; cb.TitleColor = Color.White; cb.Art = true;
            cb.Invalidate();
            return;
        }
        SetDoubleBuffered(band, true);
        band.Paint += (_, e) =>
        {
            var g = e.Graphics;
            using (var br = new LinearGradientBrush(band.ClientRectangle, a, b, 0f)) g.FillRectangle(br, band.ClientRectangle);
            PaintBandArt(g, band, icon);
            int left = 0;
            foreach (Control c in band.Controls) if (c is Label && c.Visible) left = Math.Max(left, c.Right);
            PaintSubAndChips(g, band, left + Sc(band, 18), band.Width - Sc(band, 16), sub, chips?.Invoke());
        };
        foreach (Control c in band.Controls) if (c is Label) c.BackColor = Color.Transparent;
        band.Invalidate();
    }

    /// <summary>
    /// 히어로 띠를 통째로 그린다(띠의 Paint 에서) — 그라데이션, 그림 글자, 제목(굵게)과 그 아래 소개,
    /// 칩. 오른쪽 rightReserve 픽셀은 비워 둔다(검색칸 자리).
    /// </summary>
    public static void PaintHero(Graphics g, Panel band, string heroIcon, string heroTitle, string heroSub,
        Color a, Color b, IList<string>? chips, int rightReserve)
    {
        var rc = band.ClientRectangle;
        if (rc.Width <= 0 || rc.Height <= 0) return;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var br = new LinearGradientBrush(rc, a, b, 0f)) g.FillRectangle(br, rc);
        PaintBandArt(g, band, heroIcon, rightReserve);
        int x = Sc(band, 22), right = rc.Width - Math.Max(0, rightReserve) - Sc(band, 12);
        using var fi = new Font("Segoe UI Emoji", 20f);
        using var ft = new Font(Face, 15f, FontStyle.Bold);
        using var fs = new Font(Face, 9.5f);
        int th = ft.Height + Sc(band, 4) + fs.Height;
        int y = Math.Max(0, (rc.Height - th) / 2);
        var isz = TextRenderer.MeasureText(heroIcon, fi);
        TextRenderer.DrawText(g, heroIcon, fi, new Point(x, (rc.Height - isz.Height) / 2), Color.White, TextFormatFlags.NoPadding);
        x += isz.Width + Sc(band, 10);
        TextRenderer.DrawText(g, heroTitle, ft, new Rectangle(x, y, Math.Max(0, right - x), ft.Height), Color.White,
            TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        int tw = TextRenderer.MeasureText(heroTitle, ft).Width;
        TextRenderer.DrawText(g, heroSub, fs, new Rectangle(x, y + ft.Height + Sc(band, 4), Math.Max(0, right - x), fs.Height),
            Color.FromArgb(215, 230, 250), TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        if (chips != null) PaintChips(g, band, x + tw + Sc(band, 12), y + Sc(band, 4), right, chips);
    }

    // 띠 오른쪽에 옅은 큰 그림 글자(일러스트 대신).
    private static void PaintBandArt(Graphics g, Control band, string icon, int rightReserve = 0)
    {
        if (string.IsNullOrEmpty(icon) || band.Height < 24) return;
        using var f = new Font("Segoe UI Emoji", Math.Max(12f, band.Height * 0.55f * 72f / DpiOf(band)));
        var sz = TextRenderer.MeasureText(icon, f);
        int x = band.Width - rightReserve - sz.Width - Sc(band, 90);
        TextRenderer.DrawText(g, icon, f, new Point(Math.Max(0, x), (band.Height - sz.Height) / 2), Color.FromArgb(70, 255, 255, 255), TextFormatFlags.NoPadding);
    }

    // 제목 옆 소개 한 줄과 칩 — x 에서 right 까지.
    private static void PaintSubAndChips(Graphics g, Control band, int x, int right, string? sub, IList<string>? chips)
    {
        if (right - x < Sc(band, 40)) return;
        using var fs = new Font(Face, 9.5f);
        if (chips != null && chips.Count > 0) x = PaintChips(g, band, x, (band.Height - Sc(band, 20)) / 2, right, chips) + Sc(band, 6);
        if (string.IsNullOrEmpty(sub) || right - x < Sc(band, 40)) return;
        TextRenderer.DrawText(g, sub, fs, new Rectangle(x, 0, right - x, band.Height), Color.FromArgb(215, 230, 250),
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }

    // 둥근 칩들을 그리고 다음 x 를 돌려준다.
    private static int PaintChips(Graphics g, Control band, int x, int y, int right, IList<string> chips)
    {
        using var f = new Font(Face, 8.5f, FontStyle.Bold);
        int h = Sc(band, 20);
        foreach (var chip in chips)
        {
            int w = TextRenderer.MeasureText(chip, f).Width + Sc(band, 12);
            if (x + w > right) break;
            var r = new Rectangle(x, y, w, h);
            using (var p = RoundedRect(r, h / 2))
            using (var br = new SolidBrush(Color.FromArgb(60, 255, 255, 255))) g.FillPath(br, p);
            TextRenderer.DrawText(g, chip, f, r, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            x += w + Sc(band, 6);
        }
        return x;
    }

    /// <summary>카드 창의 제목 띠 — 그림 글자와 제목을 그리고 오른쪽에 창 단추를 둔다.</summary>
    private sealed class CardBand : Panel
    {
        private readonly Form _form;
        private readonly string _icon, _title;
        private readonly List<Control> _buttons = new();
        internal Color Fill = TitleNavy, FillB = TitleNavy, TitleColor = Color.White;
        internal bool CenterTitle, SingleLine = true, Art;
        internal string? HeroIcon, HeroSub;
        internal Func<IList<string>>? Chips;

        public CardBand(Form form, string icon, string title)
        {
            _form = form; _icon = icon ?? ""; _title = title ?? "";
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            Resize += (_, _) => LayoutButtons();
        }

        internal void AddButton(ChromeButton.Kind kind)
        {
            var b = new ChromeButton(_form, kind, false);
            _buttons.Add(b);
            Controls.Add(b);
            LayoutButtons();
        }

        internal void LayoutButtons()
        {
            int x = Width - Sc(this, 10);
            foreach (var b in _buttons)
            {
                x -= b.Width;
                b.Location = new Point(x, (Height - b.Height) / 2);
                b.BringToFront();
                x -= Sc(this, 2);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var rc = ClientRectangle;
            if (rc.Width <= 0 || rc.Height <= 0) return;
            using (var br = new LinearGradientBrush(rc, Fill, FillB, 0f)) g.FillRectangle(br, rc);
            if (Fill == Color.White) using (var pen = new Pen(Color.FromArgb(228, 234, 244))) g.DrawLine(pen, 0, rc.Bottom - 1, rc.Right, rc.Bottom - 1);
            int right = (_buttons.Count > 0 ? _buttons.Min(b => b.Left) : Width) - Sc(this, 12);
            if (Art) PaintBandArt(g, this, HeroIcon ?? _icon, Width - right);

            using var fi = new Font("Segoe UI Emoji", 13f);
            using var ft = new Font(Face, 12.5f, FontStyle.Bold);
            var isz = _icon.Length > 0 ? TextRenderer.MeasureText(_icon, fi) : Size.Empty;
            var tsz = TextRenderer.MeasureText(_title, ft);
            int x = Sc(this, 18);
            if (CenterTitle) x = Math.Max(x, (Width - isz.Width - Sc(this, 8) - tsz.Width) / 2);
            if (_icon.Length > 0)
            {
                TextRenderer.DrawText(g, _icon, fi, new Point(x, (Height - isz.Height) / 2), TitleColor, TextFormatFlags.NoPadding);
                x += isz.Width + Sc(this, 8);
            }
            var flags = TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                        | (SingleLine ? TextFormatFlags.SingleLine : TextFormatFlags.WordBreak);
            TextRenderer.DrawText(g, _title, ft, new Rectangle(x, 0, Math.Max(0, right - x), Height), TitleColor, flags);
            if (HeroSub != null || Chips != null)
                PaintSubAndChips(g, this, x + Math.Min(tsz.Width, Math.Max(0, right - x)) + Sc(this, 18), right, HeroSub, Chips?.Invoke());
        }
    }

    // ── 입력칸 ──

    /// <summary>둥근 입력칸을 감싸는 패널. 안의 칸 색으로 채우고 가는 테두리를 긋는다.</summary>
    private sealed class FieldHolder : Panel
    {
        internal Control Field = null!;
        internal int Radius = 8, IconW, PadY, CardPad = -1;
        internal string? Icon;
        internal Color Fill = FieldFill;

        public FieldHolder()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            Resize += (_, _) => Place();
        }

        internal int Margin0 => Math.Max(6, Field.Font.Height / 2);

        internal void Place()
        {
            if (Field == null) return;
            if (CardPad >= 0)
            {
                Field.Bounds = new Rectangle(CardPad, CardPad, Math.Max(1, Width - CardPad * 2), Math.Max(1, Height - CardPad * 2));
                return;
            }
            int m = Margin0;
            Field.Left = m + IconW;
            Field.Width = Math.Max(10, Width - m * 2 - IconW);
            bool tall = Field is TextBox { Multiline: true } || Field is ListBox || Field is ListView || Field is DataGridView;
            if (tall) { Field.Top = Math.Max(PadY, m / 2 + 2); Field.Height = Math.Max(10, Height - Field.Top * 2); }
            else Field.Top = PadY > 0 ? PadY : Math.Max(0, (Height - Field.Height) / 2);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackOf(Parent));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var p = RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), Radius);
            using (var br = new SolidBrush(Enabled ? Fill : Color.FromArgb(238, 241, 245))) g.FillPath(br, p);
            using (var pen = new Pen(Field != null && Field.ContainsFocus ? Mix(Accent, Color.White, 0.35f) : FieldLine)) g.DrawPath(pen, p);
            if (!string.IsNullOrEmpty(Icon))
                using (var f = new Font("Segoe UI Emoji", 10f))
                    TextRenderer.DrawText(g, Icon, f, new Rectangle(Margin0 - 2, 0, IconW, Height), SoftText,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    // 컨트롤 자신의 Visible 값 — Control.Visible 은 부모가 아직 안 보이면 false 라 감쌀 때 쓸 수 없다.
    private static bool OwnVisible(Control c)
    {
        try
        {
            var net = typeof(Control).GetMethod("GetState", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(int) }, null);
            if (net != null) return (bool)net.Invoke(c, new object[] { 0x2 });          // .NET Framework: STATE_VISIBLE
            var mono = typeof(Control).GetField("is_visible", BindingFlags.Instance | BindingFlags.NonPublic);
            if (mono != null) return (bool)mono.GetValue(c);                            // Mono
        }
        catch (Exception) { }
        return c.Parent == null ? c.Visible : true;
    }

    // 칸 하나를 둥근 바탕에 넣는다.
    private static FieldHolder Wrap(Control field, Rectangle bounds, Color fill, int radius, string? icon, int padY)
    {
        var holder = new FieldHolder
        {
            Bounds = bounds, Radius = radius, Icon = icon, PadY = padY, Fill = fill,
            Anchor = field.Anchor, TabIndex = field.TabIndex, Visible = OwnVisible(field),
        };
        field.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        field.Dock = DockStyle.None;
        switch (field)
        {
            case TextBox tb: tb.BorderStyle = BorderStyle.None; tb.BackColor = fill; break;
            case ComboBox cb: cb.FlatStyle = FlatStyle.Flat; cb.BackColor = fill; break;
            case ListBox lb: lb.BorderStyle = BorderStyle.None; lb.BackColor = fill; break;
            case ListView lv: lv.BorderStyle = BorderStyle.None; lv.BackColor = fill; break;
            case DataGridView gv: gv.BorderStyle = BorderStyle.None; break;
            case NumericUpDown nu: nu.BorderStyle = BorderStyle.None; nu.BackColor = fill; break;
        }
        holder.Field = field;
        if (!string.IsNullOrEmpty(icon)) holder.IconW = field.Font.Height + 6;
        holder.Controls.Add(field);
        holder.Place();
        field.GotFocus += (_, _) => holder.Invalidate();
        field.LostFocus += (_, _) => holder.Invalidate();
        field.EnabledChanged += (_, _) => holder.Invalidate();
        holder.Click += (_, _) => field.Focus();
        return holder;
    }

    /// <summary>
    /// 입력칸(TextBox·ComboBox …)을 둥근 바탕에 넣어 location·size 에 앉힌 패널을 돌려준다(부르는 쪽이 Controls 에 넣는다).
    /// icon 은 칸 왼쪽의 그림 글자, background 는 바탕(기본 FieldFill), radius/corner/cornerR 은 모서리,
    /// fontSize 는 칸 글자 크기(pt), padY 는 칸의 위 여백.
    /// </summary>
    public static Panel RoundField(Control field, Point location, Size size, string? icon = null, Color? background = null,
        int radius = 0, int fontSize = 0, int cornerR = 0, int corner = 0, int padY = 0)
    {
        if (fontSize > 0) field.Font = new Font(field.Font.FontFamily, fontSize, field.Font.Style);
        int r = radius > 0 ? radius : corner > 0 ? corner : cornerR > 0 ? cornerR : 8;
        return Wrap(field, new Rectangle(location, size), background ?? FieldFill, r, icon, padY);
    }

    /// <summary>
    /// container 안(안쪽 패널까지)의 TextBox·ComboBox 를 제자리에서 둥근 입력칸으로 바꾼다. 이미 감싼 칸과
    /// 따로 만든 입력 묶음(EmailInput 등 사용자 컨트롤)은 건드리지 않는다. fieldFill 이 없으면 칸 색을 그대로 쓴다.
    /// </summary>
    public static void RoundifyFields(Control container, Color? fieldFill = null)
    {
        foreach (Control c in container.Controls.Cast<Control>().ToList())
        {
            if (c is FieldHolder) continue;
            if (c is TextBox or ComboBox)
            {
                var parent = c.Parent!;
                int idx = parent.Controls.GetChildIndex(c);
                var fill = fieldFill ?? (c.BackColor == SystemColors.Window ? Color.White : c.BackColor);
                int grow = Math.Max(4, c.Font.Height / 4);
                var holder = Wrap(c, new Rectangle(c.Left, c.Top - grow, c.Width, c.Height + grow * 2), fill, 8, null, 0);
                parent.Controls.Add(holder);
                parent.Controls.SetChildIndex(holder, idx);
            }
            else if (c.GetType() == typeof(Panel) || c is GroupBox or TabControl or TabPage or TableLayoutPanel or FlowLayoutPanel
                     or SplitContainer or SplitterPanel || c is Form)
                RoundifyFields(c, fieldFill);
        }
    }

    /// <summary>칸을 감싼 둥근 바탕(없으면 칸 자신) — 자리를 옮길 때는 이것을 옮긴다.</summary>
    public static Control LayoutOf(Control field) => field.Parent is FieldHolder h ? h : field;

    /// <summary>
    /// 목록·표 같은 큰 칸을 둥근 카드에 넣는다. 카드는 칸이 있던 자리를 그대로 차지하고 칸은 pad 만큼 안쪽으로.
    /// </summary>
    public static Control RoundCard(Control inner, int radius = 10, int pad = 4, Color? fieldFill = null)
    {
        var bounds = inner.Bounds;
        var fill = fieldFill ?? Color.White;
        var card = new FieldHolder { Bounds = bounds, Radius = radius, Fill = fill, Anchor = inner.Anchor, Visible = OwnVisible(inner), CardPad = Math.Max(0, pad) };
        inner.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        inner.Dock = DockStyle.None;
        switch (inner)
        {
            case ListBox lb: lb.BorderStyle = BorderStyle.None; break;
            case ListView lv: lv.BorderStyle = BorderStyle.None; break;
            case TextBox tb: tb.BorderStyle = BorderStyle.None; break;
            case DataGridView gv: gv.BorderStyle = BorderStyle.None; break;
            case Panel p: p.BorderStyle = BorderStyle.None; break;
        }
        if (fieldFill != null && inner is not Panel) inner.BackColor = fill;
        card.Field = inner;
        card.Controls.Add(inner);
        card.Place();
        return card;
    }

    /// <summary>폼 입력칸 하나(기본 글꼴). 부르는 쪽이 넣는다.</summary>
    public static TextBox MakeField(Point location, int width) => new() { Location = location, Width = width, Font = BaseFont };

    /// <summary>입력칸 앞의 굵은 이름표.</summary>
    public static Label MakeFieldLabel(string text, Point location) => new()
    {
        Text = text, Location = location, AutoSize = true, Font = new Font(Face, 9.5f, FontStyle.Bold),
        ForeColor = Color.FromArgb(70, 80, 95), BackColor = Color.Transparent,
    };

    /// <summary>글자 라벨(자동 크기, 투명 바탕).</summary>
    public static Label MakeLabel(string text, Font font, Color color) => new()
    {
        Text = text, Font = font, ForeColor = color, AutoSize = true, BackColor = Color.Transparent,
    };

    /// <summary>진행·결과를 적는 한두 줄 라벨.</summary>
    public static Label MakeStatusLabel() => new()
    {
        Text = "", Font = Sub, ForeColor = TextGray, AutoSize = false, BackColor = Color.Transparent,
        TextAlign = ContentAlignment.MiddleLeft,
    };

    /// <summary>
    /// 제목이 있는 흰 카드(둥근 테두리). 제목줄(그림 글자 + 굵은 제목, 아래 가는 줄)은 위 40px 안에 그린다.
    /// </summary>
    public static Panel MakeSectionPanel(string title, Point location, Size size, string icon)
    {
        var p = new Panel { Location = location, Size = size, BackColor = Color.White };
        SetDoubleBuffered(p, true);
        p.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(BackOf(p.Parent));
            using (var path = RoundedRect(new Rectangle(0, 0, p.Width - 1, p.Height - 1), 14))
            {
                g.FillPath(Brushes.White, path);
                using var pen = new Pen(Line, 1.2f);
                g.DrawPath(pen, path);
            }
            using var fi = new Font("Segoe UI Emoji", 11f);
            using var ft = new Font(Face, 11f, FontStyle.Bold);
            var isz = TextRenderer.MeasureText(icon, fi);
            TextRenderer.DrawText(g, icon, fi, new Point(18, 10), TitleNavy, TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, title, ft, new Point(18 + isz.Width + 6, 11), TitleNavy, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
            using var rule = new Pen(Color.FromArgb(228, 234, 244));
            g.DrawLine(rule, 16, 42, p.Width - 16, 42);
        };
        return p;
    }

    /// <summary>창을 꽉 채우는 흰 카드(둥근 테두리, 안쪽 여백).</summary>
    public static Panel MakeBodyCard()
    {
        var p = new Panel { Dock = DockStyle.Fill, BackColor = Surface };
        p.Padding = new Padding(Sc(p, 12));
        SetDoubleBuffered(p, true);
        p.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var path = RoundedRect(new Rectangle(Sc(p, 6), Sc(p, 6), p.Width - Sc(p, 12) - 1, p.Height - Sc(p, 12) - 1), Sc(p, 14));
            using var pen = new Pen(Line);
            e.Graphics.DrawPath(pen, path);
        };
        return p;
    }

    /// <summary>카드 제목(굵은 남색) — 뒤에 작은 꼬리표(tag)를 붙인다.</summary>
    public static Label MakeCardTitle(string title, string tag)
    {
        var l = new Label
        {
            Text = string.IsNullOrEmpty(tag) ? title : title + "   " + tag,
            Font = new Font(Face, 13f, FontStyle.Bold), ForeColor = TitleNavy, AutoSize = true, BackColor = Color.Transparent,
        };
        l.Location = new Point(Sc(l, 20), Sc(l, 18));
        return l;
    }

    /// <summary>숫자만 받는 칸(글쇠로 숫자·지우기만 들어간다).</summary>
    public static void DigitsOnly(params Control[] boxes)
    {
        foreach (var b in boxes)
            if (b != null) b.KeyPress += (_, e) => { if (!char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar)) e.Handled = true; };
    }

    /// <summary>비밀번호 칸 오른쪽 끝에 눈 단추 — 누르면 글자를 보였다 가렸다 한다.</summary>
    public static void AttachPasswordEye(TextBox box)
    {
        if (box == null) return;
        var host = box.Parent;
        bool system = box.UseSystemPasswordChar;
        char mask = box.PasswordChar;
        bool shown = false;
        int d = Math.Max(16, box.Height - 2);
        var eye = new Panel { Size = new Size(d, d), BackColor = box.BackColor, Cursor = Cursors.Hand };
        SetDoubleBuffered(eye, true);
        eye.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float w = eye.Width, h = eye.Height;
            using var pen = new Pen(shown ? Accent : SoftText, Math.Max(1.3f, DpiOf(eye) / 72f));
            g.DrawEllipse(pen, w * 0.15f, h * 0.3f, w * 0.7f, h * 0.4f);
            using (var br = new SolidBrush(pen.Color)) g.FillEllipse(br, w * 0.4f, h * 0.4f, w * 0.2f, h * 0.2f);
            if (!shown) g.DrawLine(pen, w * 0.2f, h * 0.8f, w * 0.8f, h * 0.2f);
        };
        eye.Click += (_, _) =>
        {
            shown = !shown;
            if (system) box.UseSystemPasswordChar = !shown;
            else box.PasswordChar = shown ? '\0' : (mask == '\0' ? '●' : mask);
            eye.Invalidate();
        };
        void Place()
        {
            eye.Location = new Point(box.Right - eye.Width, box.Top + 1);
            eye.BackColor = box.BackColor;
        }
        if (host != null) { host.Controls.Add(eye); eye.BringToFront(); }
        box.LocationChanged += (_, _) => Place();
        box.SizeChanged += (_, _) => Place();
        Place();
    }

    /// <summary>card 안의 비밀번호 칸마다 눈 단추를 단다.</summary>
    public static void AttachPasswordEyes(Control card)
    {
        foreach (Control c in card.Controls.Cast<Control>().ToList())
        {
            if (c is TextBox tb && (tb.UseSystemPasswordChar || tb.PasswordChar != '\0')) AttachPasswordEye(tb);
            else if (c.HasChildren && c is not TextBox) AttachPasswordEyes(c);
        }
    }

    /// <summary>표를 카드 모양으로 — 가는 가로줄, 남색 머리글, 옅은 파랑 고른 줄. rowHeight 는 줄 높이(px).</summary>
    public static void StyleGrid(DataGridView grid, int rowHeight = 0)
    {
        grid.BorderStyle = BorderStyle.None;
        grid.BackgroundColor = Color.White;
        grid.GridColor = Color.FromArgb(230, 235, 243);
        grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        grid.RowHeadersVisible = false;
        grid.EnableHeadersVisualStyles = false;
        grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(238, 243, 250);
        grid.ColumnHeadersDefaultCellStyle.ForeColor = TitleNavy;
        grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.FromArgb(238, 243, 250);
        grid.ColumnHeadersDefaultCellStyle.Font = new Font(Face, 9.5f, FontStyle.Bold);
        grid.ColumnHeadersDefaultCellStyle.Padding = new Padding(4, 0, 4, 0);
        grid.DefaultCellStyle.Font = new Font(Face, 9.5f);
        grid.DefaultCellStyle.ForeColor = TextBlack;
        grid.DefaultCellStyle.SelectionBackColor = SelectTint;
        grid.DefaultCellStyle.SelectionForeColor = TitleNavy;
        grid.DefaultCellStyle.Padding = new Padding(4, 0, 4, 0);
        grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(250, 251, 253);
        if (rowHeight > 0)
        {
            grid.RowTemplate.Height = rowHeight;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            grid.ColumnHeadersHeight = rowHeight + rowHeight / 6;
            foreach (DataGridViewRow r in grid.Rows) r.Height = rowHeight;
        }
    }

    // ── 알림·확인 창 ──

    /// <summary>확인 창 아래의 체크 칸 하나. DisabledWhy 가 있으면 끈 채로 그 까닭을 보인다. 고른 값은 Checked 에 남는다.</summary>
    public sealed class ConfirmOption
    {
        public string Text { get; set; } = "";
        public bool Checked { get; set; }
        public string? DisabledWhy { get; set; }
    }

    // 창 너비에 맞춰 본문 라벨을 만들고 그 아래 y 를 돌려준다.
    private static int AddMessage(Form dlg, string message, int y, int pad)
    {
        var lbl = new Label
        {
            Text = (message ?? "").Replace("\r\n", "\n"), Font = new Font(Face, 10f), ForeColor = TextBlack,
            BackColor = Color.White, Location = new Point(pad, y), AutoSize = false, UseMnemonic = false,
        };
        var sz = TextRenderer.MeasureText(lbl.Text, lbl.Font, new Size(dlg.ClientSize.Width - pad * 2, 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        lbl.Size = new Size(dlg.ClientSize.Width - pad * 2, sz.Height + Sc(dlg, 4));
        dlg.Controls.Add(lbl);
        return lbl.Bottom;
    }

    // 본문 길이에 맞는 창 너비(96 DPI 440~680).
    private static int DialogWidth(Control probe, string message)
    {
        int widest = 0;
        using var f = new Font(Face, 10f);
        foreach (var line in (message ?? "").Replace("\r\n", "\n").Split('\n'))
            widest = Math.Max(widest, TextRenderer.MeasureText(line, f).Width);
        return Math.Max(Sc(probe, 440), Math.Min(Sc(probe, 680), widest + Sc(probe, 64)));
    }

    private static void RunModal(Form dlg, IWin32Window? owner, bool topMost)
    {
        if (owner == null || OwnerGone(owner)) { dlg.StartPosition = FormStartPosition.CenterScreen; dlg.TopMost = true; owner = null; }
        if (topMost) dlg.TopMost = true;
        if (owner != null) dlg.ShowDialog(owner); else dlg.ShowDialog();
    }

    /// <summary>
    /// 알림 카드(모달). icon·title 띠 아래에 message, accent 는 띠 색.
    /// copyText: 복사 칸과 [복사] 단추, link/linkLabel: 누르면 여는 링크, actionText: 그 일을 하는 단추(누르면 true),
    /// topMost: 다른 창 위에, durationMs: 그 시간이 지나면 저절로 닫힘. 단추를 누르지 않고 닫으면 false.
    /// keepReaderButton 은 이 창에 따로 두는 단추가 없어 받기만 한다.
    /// </summary>
    public static bool ShowNotice(IWin32Window? owner, string icon, string title, string message, Color accent,
        string? copyText = null, string? link = null, string? linkLabel = null, string? actionText = null,
        bool topMost = false, bool keepReaderButton = true, int durationMs = 0)
    {
        bool acted = false;
        using var dlg = MakeCardDialog(new Size(100, 100));
        dlg.ClientSize = new Size(DialogWidth(dlg, message), Sc(dlg, 200));
        int pad = Sc(dlg, 28);
        int y = AddCardBand(dlg, icon, title, accent) + Sc(dlg, 20);
        y = AddMessage(dlg, message, y, pad) + Sc(dlg, 10);

        if (!string.IsNullOrEmpty(copyText))
        {
            var box = new TextBox
            {
                Text = copyText, ReadOnly = true, Font = new Font(Face, 12f, FontStyle.Bold), ForeColor = TitleNavy,
                BackColor = FieldFill, Width = dlg.ClientSize.Width - pad * 2 - Sc(dlg, 108),
            };
            var holder = RoundField(box, new Point(pad, y), new Size(box.Width, box.Height + Sc(dlg, 12)), null, FieldFill);
            dlg.Controls.Add(holder);
            var copy = MakeSoftButton("복 사", new Point(holder.Right + Sc(dlg, 8), y), new Size(Sc(dlg, 100), holder.Height));
            copy.Click += (_, _) =>
            {
                try { Clipboard.SetText(copyText); copy.Text = "복사됨"; }
                catch (Exception) { copy.Text = "복사 못 함"; }
            };
            dlg.Controls.Add(copy);
            y = holder.Bottom + Sc(dlg, 12);
        }
        if (!string.IsNullOrEmpty(link))
        {
            var ll = new LinkLabel
            {
                Text = string.IsNullOrEmpty(linkLabel) ? link : linkLabel, AutoSize = true, Location = new Point(pad, y),
                Font = new Font(Face, 10f, FontStyle.Bold), BackColor = Color.White, LinkColor = Accent,
            };
            ll.LinkClicked += (_, _) =>
            {
                try { Process.Start(new ProcessStartInfo(link) { UseShellExecute = true }); }
                catch (Exception) { }
            };
            dlg.Controls.Add(ll);
            y = ll.Bottom + Sc(dlg, 12);
        }

        int bh = Sc(dlg, 44), bw = Sc(dlg, 150);
        y += Sc(dlg, 8);
        int right = dlg.ClientSize.Width - pad;
        Button ok;
        if (!string.IsNullOrEmpty(actionText))
        {
            ok = MakeCardButton(actionText!, new Point(right - bw - Sc(dlg, 8) - bw, y), new Size(bw, bh), accent);
            ok.Click += (_, _) => { acted = true; dlg.Close(); };
            var later = MakeSoftButton("나중에 하기", new Point(right - bw, y), new Size(bw, bh));
            later.Click += (_, _) => dlg.Close();
            dlg.Controls.Add(later);
            dlg.CancelButton = later;
        }
        else
        {
            ok = MakeCardButton("확  인", new Point((dlg.ClientSize.Width - bw) / 2, y), new Size(bw, bh), accent);
            ok.Click += (_, _) => dlg.Close();
            dlg.CancelButton = ok;
        }
        dlg.Controls.Add(ok);
        dlg.AcceptButton = ok;
        dlg.ClientSize = new Size(dlg.ClientSize.Width, y + bh + Sc(dlg, 24));
        dlg.Shown += (_, _) => ok.Focus();

        System.Windows.Forms.Timer? auto = null;
        if (durationMs > 0)
        {
            auto = new System.Windows.Forms.Timer { Interval = durationMs };
            auto.Tick += (_, _) => { auto.Stop(); dlg.Close(); };
            dlg.Shown += (_, _) => auto.Start();
        }
        RunModal(dlg, owner, topMost);
        auto?.Dispose();
        return acted;
    }

    /// <summary>
    /// 확인 카드(모달) — title(앞의 그림 글자 포함)·titleColor 띠, message, [yesText](yesColor) 와 [cancelText].
    /// yes 를 누르면 true. option 이 있으면 체크 칸을 보이고 고른 값을 option.Checked 에 남긴다.
    /// defaultNo 면 Enter 가 두 번째 단추(되돌리기 어려운 일을 yes 에 둘 때).
    /// </summary>
    public static bool ShowConfirm(IWin32Window? owner, string title, Color titleColor, string message,
        string yesText, Color yesColor, string cancelText = "취  소", ConfirmOption? option = null, bool defaultNo = false)
    {
        bool yes = false;
        var (icon, text) = SplitTitleIcon(title);
        if (text.Length == 0) text = title;
        using var dlg = MakeCardDialog(new Size(100, 100));
        dlg.ClientSize = new Size(DialogWidth(dlg, message), Sc(dlg, 200));
        int pad = Sc(dlg, 28);
        int y = AddCardBand(dlg, icon, text, titleColor) + Sc(dlg, 20);
        y = AddMessage(dlg, message, y, pad) + Sc(dlg, 10);

        CheckBox? chk = null;
        if (option != null)
        {
            chk = new CheckBox
            {
                Text = option.Text, Checked = option.Checked && option.DisabledWhy == null, Enabled = option.DisabledWhy == null,
                AutoSize = true, Location = new Point(pad, y), Font = new Font(Face, 9.5f), ForeColor = TextBlack, BackColor = Color.White,
            };
            dlg.Controls.Add(chk);
            y = chk.Bottom + Sc(dlg, 4);
            if (option.DisabledWhy != null)
            {
                var why = new Label
                {
                    Text = option.DisabledWhy, AutoSize = true, Location = new Point(pad + Sc(dlg, 20), y),
                    Font = new Font(Face, 9f), ForeColor = SoftText, BackColor = Color.White,
                };
                dlg.Controls.Add(why);
                y = why.Bottom + Sc(dlg, 4);
            }
            y += Sc(dlg, 8);
        }

        int bh = Sc(dlg, 44), bw = Sc(dlg, 160);
        y += Sc(dlg, 8);
        int right = dlg.ClientSize.Width - pad;
        var ok = MakeCardButton(yesText, new Point(right - bw - Sc(dlg, 8) - bw, y), new Size(bw, bh), yesColor);
        ok.Click += (_, _) => { yes = true; dlg.Close(); };
        var no = MakeSoftButton(string.IsNullOrEmpty(cancelText) ? "취  소" : cancelText, new Point(right - bw, y), new Size(bw, bh));
        no.Click += (_, _) => dlg.Close();
        dlg.Controls.Add(ok);
        dlg.Controls.Add(no);
        dlg.AcceptButton = defaultNo ? no : ok;
        dlg.CancelButton = no;
        dlg.ClientSize = new Size(dlg.ClientSize.Width, y + bh + Sc(dlg, 24));
        dlg.Shown += (_, _) => (defaultNo ? no : ok).Focus();

        RunModal(dlg, owner, false);
        if (option != null && chk != null) option.Checked = yes && chk.Enabled && chk.Checked;
        return yes;
    }

    /// <summary>
    /// 목록에서 하나 고르는 카드(모달). 고른 글을 돌려주고, 닫거나 altText 단추를 누르면 "".
    /// altText 단추는 창을 닫은 뒤 onAlt 를 부른다.
    /// </summary>
    public static string ShowPickList(IWin32Window? owner, string icon, string title, string message, List<string> items,
        string okText, string? altText, Action? onAlt)
    {
        string picked = "";
        bool alt = false;
        using var dlg = MakeCardDialog(new Size(100, 100));
        dlg.ClientSize = new Size(Math.Max(DialogWidth(dlg, message), Sc(dlg, 560)), Sc(dlg, 200));
        int pad = Sc(dlg, 28);
        int y = AddCardBand(dlg, icon, title, Accent) + Sc(dlg, 18);
        y = AddMessage(dlg, message, y, pad) + Sc(dlg, 10);

        var list = new ListBox
        {
            Font = new Font(Face, 10.5f), IntegralHeight = false, Location = new Point(pad, y),
            Size = new Size(dlg.ClientSize.Width - pad * 2, Sc(dlg, 28) * Math.Min(8, Math.Max(3, items?.Count ?? 0)) + Sc(dlg, 8)),
        };
        foreach (var s in items ?? new List<string>()) list.Items.Add(s);
        if (list.Items.Count > 0) list.SelectedIndex = 0;
        dlg.Controls.Add(RoundCard(list, 10, 4));
        y = list.Parent!.Bottom + Sc(dlg, 18);

        int bh = Sc(dlg, 44), bw = Sc(dlg, 150);
        int right = dlg.ClientSize.Width - pad;
        var ok = MakeCardButton(okText, new Point(right - bw - Sc(dlg, 8) - bw, y), new Size(bw, bh), Accent);
        void Pick() { if (list.SelectedItem is string s) { picked = s; dlg.Close(); } }
        ok.Click += (_, _) => Pick();
        list.DoubleClick += (_, _) => Pick();
        var cancel = MakeSoftButton("닫  기", new Point(right - bw, y), new Size(bw, bh));
        cancel.Click += (_, _) => dlg.Close();
        dlg.Controls.Add(ok);
        dlg.Controls.Add(cancel);
        if (!string.IsNullOrEmpty(altText))
        {
            var a = MakeSoftButton(altText!, new Point(pad, y), new Size(bw, bh));
            a.Click += (_, _) => { alt = true; dlg.Close(); };
            dlg.Controls.Add(a);
        }
        dlg.AcceptButton = ok;
        dlg.CancelButton = cancel;
        dlg.ClientSize = new Size(dlg.ClientSize.Width, y + bh + Sc(dlg, 24));

        RunModal(dlg, owner, false);
        if (alt) { onAlt?.Invoke(); return ""; }
        return picked;
    }

    /// <summary>긴 글(약관 등)을 읽기 전용으로 보여 주는 카드(모달).</summary>
    public static void ShowTextDialog(IWin32Window? owner, string title, string? body)
    {
        using var dlg = MakeCardDialog(new Size(100, 100));
        dlg.ClientSize = new Size(Sc(dlg, 680), Sc(dlg, 620));
        int pad = Sc(dlg, 24);
        int y = AddCardBand(dlg, "📄", title, TitleNavy) + Sc(dlg, 16);
        int bh = Sc(dlg, 44);
        var box = new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = true,
            Text = (body ?? "(내용을 불러오지 못했습니다)").Replace("\r\n", "\n").Replace("\n", "\r\n"),
            Font = new Font(Face, 9.5f), BackColor = Color.White, ForeColor = TextBlack,
            Location = new Point(pad, y), Size = new Size(dlg.ClientSize.Width - pad * 2, dlg.ClientSize.Height - y - bh - Sc(dlg, 36)),
        };
        dlg.Controls.Add(RoundCard(box, 10, 8));
        var close = MakeCardButton("닫  기", new Point((dlg.ClientSize.Width - Sc(dlg, 150)) / 2, dlg.ClientSize.Height - bh - Sc(dlg, 18)),
            new Size(Sc(dlg, 150), bh), Accent);
        close.Click += (_, _) => dlg.Close();
        dlg.Controls.Add(close);
        dlg.AcceptButton = close;
        dlg.CancelButton = close;
        dlg.Shown += (_, _) => { box.SelectionLength = 0; close.Focus(); };
        RunModal(dlg, owner, false);
    }

    /// <summary>
    /// 카드 창을 띄우고(모달) 닫힌 뒤 result() 값을 돌려준다. 창은 지금 처리 중인 일이 끝난 다음 메시지에서 뜨고,
    /// 닫히면 버린다.
    /// </summary>
    public static Task<T> ShowAsync<T>(Form dlg, Func<T> result, IWin32Window? owner)
    {
        var tcs = new TaskCompletionSource<T>();
        void Run()
        {
            try
            {
                if (owner != null && !OwnerGone(owner)) dlg.ShowDialog(owner); else dlg.ShowDialog();
                tcs.TrySetResult(result());
            }
            catch (Exception ex) { tcs.TrySetException(ex); }
            finally { dlg.Dispose(); }
        }
        if (owner is Control c && c.IsHandleCreated && !c.IsDisposed) c.BeginInvoke((Action)Run);
        else Run();
        return tcs.Task;
    }
}
