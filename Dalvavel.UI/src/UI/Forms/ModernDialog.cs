/*
 * Shows a borderless, always-on-top card with an animated icon ring, a title, a message, optional
 * caller widgets and pill-shaped buttons, and reports through Result which way it was closed.
 * Callers construct it, call AddButton and AddExtra, and then show it. OnLoad measures text at the
 * current DPI to fix the width, stacks the message, extras and buttons vertically, then sizes and
 * centres the window and stores each button's rectangle. The mouse handlers use those rectangles
 * for hover and click hit-testing, and OnPaint uses them for drawing. A 40 ms timer started in
 * OnShown keeps repainting so the glows and arc animate from a stopwatch.
 */
using Dalvavel.Core.Models;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 모던 알림창 공통 셸 — 글래스 카드 + 링 아이콘 + 글로우 버튼.
/// 사용: new ModernDialog(...) + AddButton 으로 버튼을 지정, 선택된 버튼의 값은 Result 로 반환.
/// AddExtra 로 커스텀 본문(예: 라디오)을 버튼 위에 끼워 넣을 수 있다.
/// </summary>
public sealed class ModernDialog : Form
{
    // 팔레트
    internal static readonly Color BgTop = Color.FromArgb(14, 26, 58), BgBottom = Color.FromArgb(8, 15, 36);
    /// <summary>
    /// Accent colours picked by MapState. Cyan is also the fallback accent, and OnPaint compares
    /// _accent against it to choose the background glow.
    /// </summary>
    static readonly Color Cyan = Color.FromArgb(34, 211, 238), Blue = Color.FromArgb(59, 130, 246), Violet = Color.FromArgb(167, 139, 250);
    static readonly Color Amber = Color.FromArgb(251, 146, 60), Red = Color.FromArgb(239, 68, 68), Green = Color.FromArgb(52, 211, 153);
    internal static readonly Color Soft = Color.FromArgb(222, 230, 248), FieldDark = Color.FromArgb(24, 36, 70);
    // 버튼 종류. Primary=시안→파랑 그라데이션 글로우, Danger=앰버→빨강, Ghost=테두리 스크림(보조).
    public enum Kind { Primary, Danger, Ghost }
    /// <summary>
    /// Rc stays empty until OnLoad assigns it, so before layout no click or hover can hit a button
    /// and OnPaint skips it.
    /// </summary>
    public sealed class Btn { public string Text = ""; public Kind Kind; public int Result; internal RectangleF Rc; }

    readonly string _title, _message;
    readonly Color _accent;
    /// <summary>
    /// Set by MapState; DrawMark uses it to pick which shape to stroke.
    /// </summary>
    readonly char _mark;            // 작은 흰색 글리프('!'·'?'·'✓'·'i')
    readonly List<Btn> _buttons = new();
    readonly bool _centerText;      // 본문(_message) 중앙 정렬 — 기본 false(좌측)
    readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// Only triggers Invalidate. Animation timing comes from _clock, so a late tick changes
    /// smoothness but not speed.
    /// </summary>
    readonly System.Windows.Forms.Timer _tick = new() { Interval = 40 };
    Btn? _hover;
    Point? _dragFrom;
    /// <summary>
    /// Vertical offsets in device pixels, computed in OnLoad and read by OnPaint.
    /// </summary>
    float _msgTop, _msgH, _extraTop, _btnTop;
    /// <summary>Enter 가 주는 결과. int.MinValue = 미사용(기본, 첫 버튼 결과).</summary>
    public int EnterResult { get; set; } = int.MinValue;

    /// <summary>
    /// Only the key and click handlers set it, so a close by any other path leaves the default 0.
    /// </summary>
    public int Result { get; private set; }

    public ModernDialog(string title, string message, Color stateColor, bool centerText = false)
    {
        _title = (title ?? "").Trim();
        // Converting CRLF lets OnLoad split on '\n' to find the widest line. Trimming outer
        // newlines keeps blank lines from adding height.
        _message = (message ?? "").Replace("\r\n", "\n").Trim('\n');
        _centerText = centerText;
        // 외부가 넘기는 상태색 + 제목 선행 기호 → 모던 색 + 글리프.
        (_accent, _mark) = MapState(stateColor, _title);

        FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterParent;
        // KeyPreview lets the form see Escape and Enter even while a control added through
        // AddExtra has focus.
        ShowInTaskbar = false; TopMost = true; KeyPreview = true;
        DoubleBuffered = true; SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        // Autoscaling is off because sizes are scaled by this.CurrentDpi by hand.
        BackColor = BgBottom; AutoScaleMode = AutoScaleMode.None; Font = UiStyle.BaseFont;
        Text = _title;
        _tick.Tick += (_, _) => Invalidate();

        KeyDown += (_, e) =>
        {
            // Escape always yields 0, whatever buttons exist.
            if (e.KeyCode == Keys.Escape) { Result = 0; Close(); }
            // 입력창 포커스(줄바꿈) 제외. EnterResult 가 지정돼 있으면 그 값, 아니면 첫 버튼(없으면 0).
            else if (e.KeyCode == Keys.Enter && ActiveControl is not TextBox)
            { e.SuppressKeyPress = true; Result = EnterResult != int.MinValue ? EnterResult : _buttons.Count > 0 ? _buttons[0].Result : 0; Close(); }
        };
        MouseMove += (_, e) =>
        {
            // e and d are both client coordinates, so shifting the form by their difference keeps
            // the grabbed point under the cursor.
            if (_dragFrom is { } d) { Location = new Point(Left + e.X - d.X, Top + e.Y - d.Y); return; }
            Btn? over = null; foreach (var b in _buttons) if (b.Rc.Contains(e.Location)) { over = b; break; }
            // Repaints only when the hovered button changes, not on every move.
            if (!ReferenceEquals(over, _hover)) { _hover = over; Cursor = over != null ? Cursors.Hand : Cursors.Default; Invalidate(); }
        };
        MouseLeave += (_, _) => { _hover = null; Invalidate(); };
        MouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Left)
            {
                return;
            }

            foreach (var b in _buttons)
            {
                // The first button whose rectangle contains the press wins. A left press anywhere
                // else starts a window drag, which MouseUp ends.
                if (b.Rc.Contains(e.Location))
                {
                    Result = b.Result;
                    Close();
                    return;
                }
            }

            _dragFrom = e.Location;
        };
        MouseUp += (_, _) => _dragFrom = null;
    }

    /// <summary>버튼 추가 — 순서대로 왼쪽→오른쪽 배치, 첫 버튼은 Enter 기본값.</summary>
    public void AddButton(string text, Kind kind, int result) => _buttons.Add(new Btn { Text = (text ?? "").Trim(), Kind = kind, Result = result });

    /// <summary>본문 아래·버튼 위에 호출부 정의 위젯(라디오 등) 삽입. place(부모, 할당된 사각형) 은 OnLoad 에서 호출.</summary>
    readonly List<(int H96, Action<ModernDialog, Rectangle> Place)> _extras = new();
    /// <summary>
    /// h96 is the slot height at 96 DPI. OnLoad scales it and calls each place callback once, in
    /// the order added.
    /// </summary>
    public void AddExtra(int h96, Action<ModernDialog, Rectangle> place) => _extras.Add((h96, place));

    /// <summary>stateColor 인자와 제목의 선행 기호를 _accent+_mark 로 환산한다.
    /// 성공/위험/경고 색에 가까우면 해당 모던 색으로 승격하고, 나머지는 Cyan 으로 그린다.</summary>
    static (Color, char) MapState(Color c, string title)
    {
        // Sum of per-channel RGB differences. For example, (200,50,50) against (210,40,60) gives
        // 30, which counts as near.
        bool Near(Color a, Color b) => Math.Abs(a.R - b.R) + Math.Abs(a.G - b.G) + Math.Abs(a.B - b.B) < 60;
        // Checks run in order, so a success title or colour wins over a later danger match.
        if (title.StartsWith("✅") || Near(c, UiStyle.Success)) return (Green, '✓');   // 성공
        if (title.StartsWith("⛔") || title.StartsWith("❗") || Near(c, UiStyle.Danger)) return (Red, '!');   // 위험
        if (title.StartsWith("⚠") || Near(c, UiStyle.Warning)                                               // 경고
            || Near(c, Color.FromArgb(216, 67, 21))) return (Amber, '!');                                   // #D84315
        if (title.StartsWith("❔") || title.StartsWith("❓")) return (Cyan, '?');
        return (Cyan, 'i');
    }

    // CS_DROPSHADOW
    protected override CreateParams CreateParams { get { var cp = base.CreateParams; cp.ClassStyle |= 0x00020000; return cp; } }

    /// <summary>
    /// OnLoad measures with the same font that OnPaint draws with, so measured heights match what
    /// is drawn. Each call returns a new instance that the caller disposes.
    /// </summary>
    static Font MsgFont() => new("맑은 고딕", 10.5f);   // 본문 측정·그리기 공통 폰트
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // s is the DPI scale; at 144 DPI, s = 1.5 and vpad = 54.
        float s = this.CurrentDpi / 96f; int vpad = (int)(36 * s);
        int w; float msgW;
        using (var g = CreateGraphics())
        using (var fMsg = MsgFont())
        using (var fTitle = new Font("맑은 고딕", 15f, FontStyle.Bold))
        {
            // Width of the longest single line, before any wrapping.
            msgW = 0f; foreach (var line in _message.Split('\n')) msgW = Math.Max(msgW, g.MeasureString(line, fMsg).Width);
            // Includes the 84*s offset where the title starts to the right of the icon.
            float titleW = g.MeasureString(_title, fTitle).Width + 84 * s + vpad;
            float buttonsW = 0f;
            // Each button is at least 120*s wide, or its text plus 48*s. A 12*s gap is added after
            // every button, including the last.
            foreach (var b in _buttons) { var bw = Math.Max(120 * s, g.MeasureString(b.Text, fMsg).Width + 48 * s); buttonsW += bw + 12 * s; }
            // Width is clamped to between 520*s and 760*s. At s = 1, a 300 px line needs 376 and
            // two minimum buttons need 336, so w = 520.
            w = (int)Math.Min(760 * s, Math.Max(520 * s, Math.Max(Math.Max(msgW + vpad * 2 + 4 * s, titleW), buttonsW + vpad * 2)));
            // Height is measured at the wrap width w - 2*vpad, the same width OnPaint uses, so
            // wrapped lines are counted.
            _msgTop = 92 * s; _msgH = _message.Length > 0 ? g.MeasureString(_message, fMsg, w - vpad * 2).Height : 0;
        }
        // At s = 1, with _msgH 40 and one extra of 30: _extraTop 148, extraH 40, _btnTop 196,
        // height 266.
        _extraTop = _msgTop + _msgH + 16 * s;
        float extraH = 0; foreach (var x in _extras) extraH += x.H96 * s + 10 * s;
        _btnTop = _extraTop + extraH + 8 * s;
        int height = (int)(_btnTop + 46 * s + 24 * s);
        // 배치 기준은 소유자 모니터(없으면 PrimaryScreen)의 작업 영역 중앙.
        var wa = Owner != null ? Screen.FromControl(Owner).WorkingArea
            : (Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1920, 1080));
        // Buttons are positioned from the bottom edge, so they stay inside the window after this
        // clamp.
        height = Math.Min(height, wa.Height - 20);         // 화면 밖으로 넘치지 않게
        Size = new Size(w, height);
        // Clips the window to a card with 20*s rounded corners.
        using (var path = UpdateProgressCard.Rounded(new RectangleF(0, 0, w, height), 20 * s)) Region = new Region(path);
        // Overrides CenterParent; the card is centred on the chosen working area instead.
        // Math.Max(0, …) keeps the top-left inside when the card is larger than that area.
        StartPosition = FormStartPosition.Manual;
        Location = new Point(wa.Left + Math.Max(0, (wa.Width - w) / 2), wa.Top + Math.Max(0, (wa.Height - height) / 2));
        // 커스텀 위젯(라디오 등) 배치 — 카드 본문 폭에 맞춰 호출부가 Place 로 그림
        float ey = _extraTop;
        // Exceptions from a callback are swallowed, and the slot still advances so later extras
        // keep their positions.
        foreach (var x in _extras) { var rc = new Rectangle(vpad, (int)ey, w - vpad * 2, (int)(x.H96 * s)); try { x.Place(this, rc); } catch { } ey += x.H96 * s + 10 * s; }
        // 버튼 위치(가로 배치, 정가운데 기준 또는 우측 끝)
        using (var g = CreateGraphics()) using (var f = new Font("맑은 고딕", 11f, FontStyle.Bold))
        {
            float bh = 46 * s, totalW = 0; List<float> widths = new();
            // Re-measured with the 11pt bold caption font that OnPaint uses. The width estimate
            // above used MsgFont.
            foreach (var b in _buttons) { var bw = Math.Max(120 * s, g.MeasureString(b.Text, f).Width + 48 * s); widths.Add(bw); totalW += bw; }
            totalW += 12 * s * Math.Max(0, _buttons.Count - 1);
            // At w = 520 and s = 1, two 120 px buttons give totalW 252, so bx = 520 - 36 - 252 =
            // 232.
            float bx = _buttons.Count == 1 ? (w - totalW) / 2f : w - vpad - totalW;   // 1개면 정가운데, 2개+ 는 우측 끝
            for (int i = 0; i < _buttons.Count; i++) { _buttons[i].Rc = new RectangleF(bx, height - bh - 22 * s, widths[i], bh); bx += widths[i] + 12 * s; }
        }
    }

    /// <summary>
    /// The timer starts only once the form is shown, after OnLoad has laid it out.
    /// </summary>
    protected override void OnShown(EventArgs e) { base.OnShown(e); _tick.Start(); }
    protected override void OnFormClosed(FormClosedEventArgs e) { _tick.Stop(); _tick.Dispose(); base.OnFormClosed(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        // t, in seconds since construction, drives every animated value below.
        float s = this.CurrentDpi / 96f; float t = (float)_clock.Elapsed.TotalSeconds;
        int w = Width, h = Height; float pad = 36 * s;

        using (var bg = new LinearGradientBrush(new Rectangle(0, 0, w, h), BgTop, BgBottom, 90f)) g.FillRectangle(bg, 0, 0, w, h);
        // A cyan accent glows blue at alpha 70; other accents glow in their own colour at alpha
        // 50.
        UpdateProgressCard.Glow(g, w * (0.20f + 0.05f * MathF.Sin(t * 0.5f)), h * (0.28f + 0.08f * MathF.Cos(t * 0.4f)), 210 * s, Color.FromArgb(_accent == Cyan ? 70 : 50, _accent == Cyan ? Blue : _accent));
        UpdateProgressCard.Glow(g, w * (0.85f + 0.04f * MathF.Cos(t * 0.45f)), h * (0.80f + 0.06f * MathF.Sin(t * 0.35f)), 180 * s, Color.FromArgb(50, Violet));
        using (var edge = UpdateProgressCard.Rounded(new RectangleF(0.5f, 0.5f, w - 1.5f, h - 1.5f), 20 * s)) using (var pen = new Pen(Color.FromArgb(34, 255, 255, 255))) g.DrawPath(pen, edge);

        // 상단 링 아이콘 + 글리프
        float cx = 50 * s, cy = 46 * s, r = 19 * s;
        UpdateProgressCard.Glow(g, cx, cy, r * (1.5f + 0.2f * (0.5f + 0.5f * MathF.Sin(t * 2.4f))), Color.FromArgb(55, _accent));
        using (var ring = new Pen(Color.FromArgb(40, 255, 255, 255), 3.2f * s)) g.DrawEllipse(ring, cx - r, cy - r, r * 2, r * 2);
        // The arc turns 110° per second with a 140° sweep, and its gradient direction follows the
        // same angle.
        float ang = (t * 110) % 360;
        using (var br = new LinearGradientBrush(new RectangleF(cx - r, cy - r, r * 2, r * 2), _accent, Violet, ang))
        using (var pen = new Pen(br, 3.2f * s) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
            g.DrawArc(pen, cx - r, cy - r, r * 2, r * 2, ang, 140);
        DrawMark(g, cx, cy, s);

        // 제목(선행 글리프 스트립 후) + 본문
        string titleText = UiStyle.SplitTitleIcon(_title).Item2;
        // Falls back to the whole title when stripping its icon leaves nothing.
        if (titleText.Length == 0) titleText = _title;
        using (var fTitle = new Font("맑은 고딕", 15f, FontStyle.Bold))
        using (var sfTitle = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
            g.DrawString(titleText, fTitle, Brushes.White, new RectangleF(84 * s, 30 * s, w - 84 * s - pad / 2, 36 * s), sfTitle);

        if (_message.Length > 0)
            using (var f = MsgFont()) using (var br = new SolidBrush(Soft))
            using (var sfMsg = new StringFormat { Alignment = _centerText ? StringAlignment.Center : StringAlignment.Near })
                g.DrawString(_message, f, br, new RectangleF(pad, _msgTop, w - pad * 2, _msgH + 4 * s), sfMsg);

        // 버튼(마지막) — 캡션 폰트 1회 생성(각 버튼마다 새로 만들지 않음)
        using var fb = new Font("맑은 고딕", 11f, FontStyle.Bold);
        // Swings between 0 and 1, with a period of about 2.1 s.
        float pulse = 0.5f + 0.5f * MathF.Sin(t * 3f);
        foreach (var b in _buttons)
        {
            var rc = b.Rc; if (rc.Width <= 0) continue;
            float bh = rc.Height; bool hot = ReferenceEquals(_hover, b);
            // A radius of half the height makes the ends fully round.
            using var bp = UpdateProgressCard.Rounded(rc, bh / 2);
            if (b.Kind == Kind.Ghost)
            {
                // 보조 버튼 — 테두리만, 호버 시 반투명 스크림 + 테두리 강화로 클릭 가능 표시.
                if (hot) using (var sb = new SolidBrush(Color.FromArgb(24, 255, 255, 255))) g.FillPath(sb, bp);
                using (var bp1 = new Pen(Color.FromArgb(hot ? 150 : 90, 255, 255, 255), 1.2f * s)) g.DrawPath(bp1, bp);
                var gs = g.MeasureString(b.Text, fb);
                using (var tb = new SolidBrush(Color.FromArgb(220, 228, 245))) g.DrawString(b.Text, fb, tb, rc.X + (rc.Width - gs.Width) / 2, rc.Y + (bh - gs.Height) / 2);
                continue;
            }
            bool danger = b.Kind == Kind.Danger;
            Color c1 = danger ? (hot ? Color.FromArgb(253, 170, 90) : Amber) : (hot ? Color.FromArgb(60, 225, 245) : Cyan);
            Color c2 = danger ? (hot ? Color.FromArgb(248, 100, 100) : Red) : (hot ? Color.FromArgb(120, 160, 255) : Blue);
            // Only the first Primary button gets the pulsing glow, marking it as the main action.
            if (!danger && ReferenceEquals(b, FirstPrimary())) UpdateProgressCard.Glow(g, rc.X + rc.Width / 2, rc.Y + bh / 2, rc.Width / 2 * (1.05f + 0.08f * pulse), Color.FromArgb(hot ? 90 : 50, Blue));
            using (var bg = new LinearGradientBrush(rc, c1, c2, 0f)) g.FillPath(bg, bp);
            using (var gloss = new LinearGradientBrush(new RectangleF(rc.X, rc.Y, rc.Width, bh / 2 + 1), Color.FromArgb(55, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 90f))
            using (var old = g.Clip)
            { g.SetClip(bp); g.FillRectangle(gloss, rc.X, rc.Y, rc.Width, bh / 2); g.Clip = old; }
            var cs = g.MeasureString(b.Text, fb);
            g.DrawString(b.Text, fb, Brushes.White, rc.X + (rc.Width - cs.Width) / 2, rc.Y + (bh - cs.Height) / 2);
        }
    }

    /// <summary>
    /// Returns null when there is no Primary button, so no button glows.
    /// </summary>
    Btn? FirstPrimary() { foreach (var b in _buttons) if (b.Kind == Kind.Primary) return b; return null; }

    /// <summary>'!'·'?'·✓·'i' 글리프를 캔버스 도형으로 직접 그림 — 흰색 고정.</summary>
    void DrawMark(Graphics g, float cx, float cy, float s)
    {
        using var mp = new Pen(Color.White, 2.6f * s) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round, LineJoin = System.Drawing.Drawing2D.LineJoin.Round };
        // Danger and warning both use '!'; only the accent colour tells them apart.
        switch (_mark)
        {
            case '!': g.DrawLine(mp, cx, cy - 8 * s, cx, cy + 2 * s); using (var bd = new SolidBrush(Color.White)) g.FillEllipse(bd, cx - 1.8f * s, cy + 5.5f * s, 3.6f * s, 3.6f * s); break;
            case '?': g.DrawArc(mp, cx - 5 * s, cy - 9 * s, 10 * s, 9 * s, 180f, 250f); g.DrawLine(mp, cx + 0.5f * s, cy, cx, cy + 2.5f * s); using (var bd = new SolidBrush(Color.White)) g.FillEllipse(bd, cx - 1.8f * s, cy + 5.5f * s, 3.6f * s, 3.6f * s); break;
            case '✓': g.DrawLines(mp, new[] { new PointF(cx - 7 * s, cy), new PointF(cx - 2 * s, cy + 5 * s), new PointF(cx + 8 * s, cy - 6 * s) }); break;
            // The 'i' glyph: a dot on top and a stem below.
            default: using (var bd = new SolidBrush(Color.White)) g.FillEllipse(bd, cx - 1.8f * s, cy - 9 * s, 3.6f * s, 3.6f * s); g.DrawLine(mp, cx, cy - 2 * s, cx, cy + 8 * s); break;
        }
    }
}
