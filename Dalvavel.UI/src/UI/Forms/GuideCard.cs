/*
 * Shows a borderless, always-on-top modal card over the owner window. The card has a title, an
 * optional chip label, a lead paragraph, an optional memory-card picture, numbered steps, and
 * either one confirm button or an action button plus a confirm button. Callers go through Show or
 * ShowWithAction, which build the form and block in ShowDialog. OnLoad measures the text at the
 * current DPI and sizes and centres the form. OnPaint then redraws everything about 30 times a
 * second from a stopwatch, so the glows, badge arc and art keep animating. The button hit
 * rectangles are recomputed during each paint and read by the mouse handlers, so clicks only
 * register after the first paint.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 메모리 카드 보호 안내용 인라인 카드.
/// 메인 창 위에 띄우는 컴팩트 오버레이 — 가로 580 기준, DPI 적용.
/// 왼쪽 상단 경고 마크, 자연어 설명, 해결 단계. OK 또는 Enter/Esc로 닫는다.
/// </summary>
public sealed class GuideCard : Form
{
    /// <summary>
    /// 카드 안을 그리는 이미지 종류 — 사용자가 곤란한 상황을 만화처럼 그려준다.
    /// </summary>
    public enum CardArt
    {
        /// <summary>
        /// None adds no picture height in OnLoad and skips DrawMemoryCard in OnPaint.
        /// </summary>
        None,
        /// <summary>잠긴 SD 카드 + 빨간 금지 표시 — 감지 실패(STATUS_MEDIA_WRITE_PROTECTED).</summary>
        WriteBlocked,
        /// <summary>카드 리더기의 잠금 스위치(LK) 위치 확인(v2026.9.24.51).</summary>
        LockSwitch
    }

    /// <summary>
    /// Warning accent: used for the badge arc, chip fill and the first glow when _warn is true.
    /// </summary>
    private static readonly Color Amber = Color.FromArgb(251, 146, 60);
    /// <summary>
    /// Non-warning accent and confirm-button gradient start. It also tints the steps box border in
    /// both modes.
    /// </summary>
    private static readonly Color Cyan = Color.FromArgb(34, 211, 238);
    private static readonly Color Blue = Color.FromArgb(59, 130, 246);
    private static readonly Color Violet = Color.FromArgb(167, 139, 250);
    /// <summary>UI 폭(드로잉 기준)</summary>
    private const int BaseW = 580;
    /// <summary>
    /// Vertical space reserved for the picture, in 96-DPI units. The picture itself is drawn 86
    /// units tall, so 10 units remain as a gap below it.
    /// </summary>
    private const int ArtH = 96;

    private readonly string _title;
    private readonly string _chip;
    private readonly string _lead;
    private readonly string[] _steps;
    private readonly bool _warn;
    private readonly CardArt _cardArt;
    /// <summary>
    /// Animation time source. OnPaint derives every sine-based motion from its elapsed seconds
    /// rather than from tick counts.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// Only forces repaints, about every 33 ms. It runs from OnShown until OnFormClosed.
    /// </summary>
    private readonly System.Windows.Forms.Timer _tick = new() { Interval = 33 };
    /// <summary>
    /// Per-step heights filled in by OnLoad. OnPaint falls back to 25 units per step if this array
    /// is shorter than _steps.
    /// </summary>
    private float[] _stepH = Array.Empty<float>();
    private float _stepsH;
    /// <summary>
    /// Set by OnPaint and read by the mouse handlers. Before the first paint it is empty, so
    /// nothing hits it.
    /// </summary>
    private RectangleF _btnOk;
    private bool _hover;

    private GuideCard(string title, string chip, string lead, string[] steps, bool warn, CardArt cardArt = CardArt.None)
    {
        // Null text arguments become empty strings or an empty array, so later code can test
        // Length without null checks.
        _cardArt = cardArt;
        _title = title ?? "";
        _chip = chip ?? "";
        _lead = lead ?? "";
        _steps = steps ?? Array.Empty<string>();
        _warn = warn;

        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        TopMost = true;
        // KeyPreview lets the form's KeyDown handler see Enter and Esc before any child control,
        // closing the card either way.
        KeyPreview = true;
        DoubleBuffered = true;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        BackColor = Color.FromArgb(8, 15, 36);
        // Scaling is done by hand with k = this.CurrentDpi / 96, so WinForms auto-scaling is turned off
        // to avoid scaling twice.
        AutoScaleMode = AutoScaleMode.None;
        Text = _title;

        _tick.Tick += (_, _) => Invalidate();
        KeyDown += (_, e) => { if (e.KeyCode is Keys.Enter or Keys.Escape) Close(); };
        // While a left-button drag is active, the form moves by the cursor's offset from the grab
        // point. Because the form moves under the cursor, e.Location stays close to that point.
        // Otherwise only a change in hover state repaints the cursor choice.
        MouseMove += (_, e) =>
        {
            if (_dragFrom is { } p)
            {
                Location = new Point(Left + e.X - p.X, Top + e.Y - p.Y);
                return;
            }
            var h = _btnOk.Contains(e.Location);
            var ha = _action.Length > 0 && _btnAct.Contains(e.Location);
            if (h != _hover || ha != _hoverAct) { _hover = h; _hoverAct = ha; Cursor = h || ha ? Cursors.Hand : Cursors.Default; }
        };
        MouseLeave += (_, _) => { _hover = false; _hoverAct = false; };
        // A left press on the confirm button closes the card. A press on the action button also
        // records the choice. Anywhere else starts a drag that MouseUp ends.
        MouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            if (_btnOk.Contains(e.Location)) { Close(); return; }
            // The action test requires a non-empty action text, since _btnAct keeps its last value
            // only when two buttons are laid out.
            if (_action.Length > 0 && _btnAct.Contains(e.Location)) { _actionPicked = true; Close(); return; }
            _dragFrom = e.Location;
        };
        MouseUp += (_, _) => _dragFrom = null;
    }

    protected override CreateParams CreateParams
    {
        get { var cp = base.CreateParams; cp.ClassStyle |= 0x00020000; return cp; }
    }

    private Point? _dragFrom;

    /// <summary>안내 카드를 모달로 띄운다.</summary>
    public static void Show(IWin32Window? owner, string title, string chip, string lead, string[] steps, bool warn = true, CardArt cardArt = CardArt.None)
    {
        // The form is disposed when Show returns. No result is reported.
        using var c = new GuideCard(title, chip, lead, steps, warn, cardArt);
        c.ShowDialog(owner);
    }

    /// <summary>조치 버튼을 함께 띄우고 선택 여부를 반환한다. true=조치 선택.</summary>
    public static bool ShowWithAction(IWin32Window? owner, string title, string chip, string lead, string[] steps, string actionText, bool warn = true, CardArt cardArt = CardArt.None)
    {
        // _action is assigned by the object initializer after the constructor and before
        // ShowDialog, so the first paint already lays out two buttons.
        using var c = new GuideCard(title, chip, lead, steps, warn, cardArt) { _action = actionText ?? "" };
        c.ShowDialog(owner);
        // Read after the dialog has closed. It is true only if the action button was clicked;
        // Enter, Esc, the confirm button and any other close return false.
        return c._actionPicked;
    }

    private string _action = "";
    private bool _actionPicked;
    private RectangleF _btnAct;
    private bool _hoverAct;

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Scale factor from the window's DPI. For example, at 144 DPI k is 1.5, so the form is 870
        // px wide and steps wrap at 681 px.
        float k = this.CurrentDpi / 96f;
        // 단계 문구 — 화면 DPI로 래핑 높이를 미리 구한다
        int w = (int)(BaseW * k);
        float wrapW = 454f * k;
        using (var lg = CreateGraphics())
        using (var lf = new Font("맑은 고딕", 10.5f))
            _leadH = _lead.Length == 0 ? 0 : lg.MeasureString(_lead, lf, (int)(w - 72 * k)).Height;
        _stepH = new float[_steps.Length];
        _stepsH = 0;
        if (_steps.Length > 0)
        {
            using var g = CreateGraphics();
            using var f = new Font("맑은 고딕", 9.5f);
            for (int i = 0; i < _steps.Length; i++)
            {
                float mh = g.MeasureString(_steps[i], f, (int)wrapW).Height;
                // Each step takes its wrapped height plus 5 units, but at least 22 units. For
                // example, a one-line step measuring 18 px at k 1 gets 23.
                _stepH[i] = Math.Max(22f * k, mh + 5 * k);
                _stepsH += _stepH[i];
            }
            // Adds 9 units of padding above and 9 below the steps, matching the 9-unit offset
            // OnPaint uses for the first step.
            _stepsH += 18 * k;
        }
        // 176 units cover the header, the space before the lead and the button area. Lead, steps
        // and picture heights are added on top. At k 1 with no lead, steps or picture, the card is
        // 580 by 176.
        int h = (int)(176 * k + _leadH + _stepsH + (_cardArt != CardArt.None ? ArtH * k : 0));
        Size = new Size(w, h);

        // The window region is clipped to the same 20-unit rounded rectangle that OnPaint
        // outlines, so the corners are truly transparent.
        using var path = UpdateProgressCard.Rounded(new RectangleF(0, 0, w, h), 20f * k);
        Region = new Region(path);

        var scr = Owner != null ? Screen.FromControl(Owner) : Screen.PrimaryScreen;
        // If no screen is found, a fixed 1920x1080 area is assumed.
        var wa = scr?.WorkingArea ?? new Rectangle(0, 0, 1920, 1080);
        StartPosition = FormStartPosition.Manual;
        // Centres the card in the working area of the owner's screen, replacing CenterParent.
        // Math.Max keeps the top-left corner inside the area when the card is larger than it.
        Location = new Point(wa.Left + Math.Max(0, (wa.Width - w) / 2), wa.Top + Math.Max(0, (wa.Height - h) / 2));
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Animation starts only once the form is visible. Activate brings the top-most card to the
        // foreground.
        _tick.Start();
        Activate();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _tick.Stop();
        _tick.Dispose();
        base.OnFormClosed(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

        float k = this.CurrentDpi / 96f;
        float t = (float)_clock.Elapsed.TotalSeconds;
        int W = Width, H = Height;
        Color accent = _warn ? Amber : Cyan;

        using (var bg = new LinearGradientBrush(new Rectangle(0, 0, W, H),
                                                Color.FromArgb(14, 26, 58), Color.FromArgb(8, 15, 36), 90f))
            g.FillRectangle(bg, 0, 0, W, H);
        // Two soft glows drift slowly along sine and cosine paths with different periods, so the
        // background never visibly repeats in step.
        UpdateProgressCard.Glow(g, W * (0.20f + 0.05f * MathF.Sin(t * 0.5f)), H * (0.28f + 0.08f * MathF.Cos(t * 0.4f)), 220 * k,
                                Color.FromArgb(55, _warn ? Amber : Blue));
        UpdateProgressCard.Glow(g, W * (0.85f + 0.04f * MathF.Cos(t * 0.45f)), H * (0.78f + 0.06f * MathF.Sin(t * 0.35f)), 190 * k,
                                Color.FromArgb(55, Violet));
        using (var border = UpdateProgressCard.Rounded(new RectangleF(0.5f, 0.5f, W - 1.5f, H - 1.5f), 20f * k))
        using (var pen = new Pen(Color.FromArgb(34, 255, 255, 255), 1f))
            g.DrawPath(pen, border);

        // 배지
        var bc = new PointF(50 * k, 50 * k);
        float r = 20 * k;
        using (var track = new Pen(Color.FromArgb(40, 255, 255, 255), 3.5f * k))
            g.DrawEllipse(track, bc.X - r, bc.Y - r, r * 2, r * 2);
        // The badge arc sweeps 130 degrees and turns 120 degrees per second, completing one turn
        // every 3 seconds. Its gradient angle turns with it.
        float ang = t * 120f % 360f;
        using (var arcBrush = new LinearGradientBrush(new RectangleF(bc.X - r, bc.Y - r, r * 2, r * 2), accent, Violet, ang))
        using (var arcPen = new Pen(arcBrush, 3.5f * k) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            g.DrawArc(arcPen, bc.X - r, bc.Y - r, r * 2, r * 2, ang, 130f);
        // The badge mark's font size pulses by ±6% with a period of about 2.1 seconds.
        float pulse = 1f + 0.06f * MathF.Sin(t * 3f);
        using (var f = new Font("Segoe UI", 15f * pulse, FontStyle.Bold))
        {
            string mark = _warn ? "!" : "i";
            var ms = g.MeasureString(mark, f);
            g.DrawString(mark, f, Brushes.White, bc.X - ms.Width / 2 + 0.5f * k, bc.Y - ms.Height / 2 + 0.5f * k);
        }

        // 제목 + 칩
        using (var titleFont = new Font("맑은 고딕", 15f, FontStyle.Bold))
            g.DrawString(_title, titleFont, Brushes.White, 84 * k, 22 * k);
        if (_chip.Length > 0)
        {
            using var chipFont = new Font("맑은 고딕", 8.5f, FontStyle.Bold);
            var cs = g.MeasureString(_chip, chipFont);
            // The pill is 16 units wider than the chip text (8 units each side) and 21 units tall.
            // Its radius is half its height, so the ends are semicircles.
            var rp = new RectangleF(86 * k, 54 * k, cs.Width + 16 * k, 21 * k);
            using (var pill = UpdateProgressCard.Rounded(rp, rp.Height / 2f))
            using (var fill = new SolidBrush(Color.FromArgb(46, accent)))
                g.FillPath(fill, pill);
            using var text = new SolidBrush(_warn ? Color.FromArgb(254, 215, 170) : Color.FromArgb(165, 243, 252));
            g.DrawString(_chip, chipFont, text, rp.X + 8 * k, rp.Y + (rp.Height - cs.Height) / 2f + 0.5f * k);
        }

        // 도입 한 줄
        float y = 98 * k;
        if (_lead.Length > 0)
        {
            using var leadFont = new Font("맑은 고딕", 10.5f);
            using var leadBrush = new SolidBrush(Color.FromArgb(222, 230, 248));
            g.DrawString(_lead, leadFont, leadBrush, new RectangleF(36 * k, y, W - 72 * k, _leadH + 4 * k));
            y += _leadH + 12 * k;
        }

        // 카드 그림(있으면) — 메모리카드 잠금 장면
        if (_cardArt != CardArt.None)
        {
            DrawMemoryCard(g, new RectangleF(36 * k, y, W - 72 * k, 86 * k), k, t, accent, _cardArt);
            y += ArtH * k;
        }

        // 단계 박스
        if (_steps.Length > 0)
        {
            // The box height is the precomputed _stepsH, so the step text measured in OnLoad fits
            // with its padding.
            var sr = new RectangleF(36 * k, y, W - 72 * k, _stepsH);
            using (var box = UpdateProgressCard.Rounded(sr, 12 * k))
            {
                using (var fill = new SolidBrush(Color.FromArgb(20, 255, 255, 255)))
                    g.FillPath(fill, box);
                using var edge = new Pen(Color.FromArgb(60, Cyan), 1f * k);
                g.DrawPath(edge, box);
            }
            using var numFont = new Font("맑은 고딕", 9.5f);
            using var stepFont = new Font("맑은 고딕", 9.5f, FontStyle.Bold);
            using var numBrush = new SolidBrush(Color.FromArgb(199, 212, 240));
            using var dotBrush = new SolidBrush(Cyan);
            using var dotText = new SolidBrush(Color.FromArgb(8, 15, 36));
            float ty = sr.Y + 9 * k;
            for (int i = 0; i < _steps.Length; i++)
            {
                // 단계 번호는 원(● 1) — 긴 텍스트가 둥근 박스 오른쪽 끝까지 닿아도 가리지 않게
                var dot = new RectangleF(sr.X + 14 * k, ty + 1 * k, 18 * k, 18 * k);
                g.FillEllipse(dotBrush, dot);
                string num = (i + 1).ToString();
                var ds = g.MeasureString(num, stepFont);
                g.DrawString(num, stepFont, dotText, dot.X + (dot.Width - ds.Width) / 2f + 0.5f * k,
                             dot.Y + (dot.Height - ds.Height) / 2f + 0.5f * k);
                float sh = i < _stepH.Length ? _stepH[i] : 25 * k;
                // Step text starts 40 units into the box, after the number dot, and gets the box
                // width minus 54 units.
                g.DrawString(_steps[i], numFont, numBrush, new RectangleF(sr.X + 40 * k, ty, sr.Width - 54 * k, sh));
                ty += sh;
            }
        }

        // OK 버튼 — 그림자(글로우) + 본체 + 상단 하이라이트
        float bw = 200 * k, bh = 46 * k, by = H - bh - 22 * k;
        if (_action.Length > 0)
        {
            // 조치 버튼은 왼쪽, 확인 버튼은 오른쪽(v2026.9.24.56)
            float g4 = 16 * k, total = bw * 2 + g4, bx = (W - total) / 2f;
            _btnAct = new RectangleF(bx, by, bw, bh);
            _btnOk = new RectangleF(bx + bw + g4, by, bw, bh);
            using var ca = UpdateProgressCard.Rounded(_btnAct, bh / 2f);
            using var brA = new LinearGradientBrush(_btnAct, _hoverAct ? Color.FromArgb(253, 186, 116) : Amber, _hoverAct ? Color.FromArgb(249, 115, 22) : Color.FromArgb(234, 88, 12), 0f);
            g.FillPath(brA, ca);
            using var fa = new Font("맑은 고딕", 11f, FontStyle.Bold);
            var sa = g.MeasureString(_action, fa);
            g.DrawString(_action, fa, Brushes.White, _btnAct.X + (bw - sa.Width) / 2f, _btnAct.Y + (bh - sa.Height) / 2f);
        }
        else
        {
            _btnOk = new RectangleF((W - bw) / 2f, by, bw, bh);
        }
        // The glow radius pulses between 1.05 and 1.13 times half the button width. Hover raises
        // its alpha from 55 to 90.
        float pulse2 = 0.5f + 0.5f * MathF.Sin(t * 3f);
        float gr = bw / 2f * (1.05f + 0.08f * pulse2);
        UpdateProgressCard.Glow(g, _btnOk.X + bw / 2f, _btnOk.Y + bh / 2f, gr, Color.FromArgb(_hover ? 90 : 55, Blue));
        using (var btn = UpdateProgressCard.Rounded(_btnOk, bh / 2f))
        {
            using var br = new LinearGradientBrush(_btnOk, _hover ? Color.FromArgb(60, 225, 245) : Cyan,
                                                   _hover ? Color.FromArgb(120, 160, 255) : Blue, 0f);
            g.FillPath(br, btn);
            using var hl = new LinearGradientBrush(new RectangleF(_btnOk.X, _btnOk.Y, bw, bh / 2f + 1), Color.FromArgb(60, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 90f);
            // The top-half highlight is clipped to the rounded button so its square corners don't
            // show. The previous clip is restored afterwards.
            using var oldClip = g.Clip;
            g.SetClip(btn);
            g.FillRectangle(hl, _btnOk.X, _btnOk.Y, bw, bh / 2f);
            g.Clip = oldClip;
        }
        using var okFont = new Font("맑은 고딕", 11f, FontStyle.Bold);
        var os = g.MeasureString("확  인", okFont);
        g.DrawString("확  인", okFont, Brushes.White, _btnOk.X + (bw - os.Width) / 2f, _btnOk.Y + (bh - os.Height) / 2f);
    }

    private float _leadH;

    /// <summary>카드 그림 — 잠긴 SD 카드와 금지 표시를 그리고, LockSwitch면 잠금 스위치를 위로 미는 안내를 그린다.</summary>
    private static void DrawMemoryCard(Graphics g, RectangleF area, float s, float t, Color accent, CardArt face)
    {
        // 그림 영역 배경
        using (var bg = UpdateProgressCard.Rounded(area, 12f * s))
        using (var brush = new SolidBrush(Color.FromArgb(16, 255, 255, 255)))
            g.FillPath(brush, bg);

        // The card is 70% of the area height and 0.78 times as wide as it is tall. It sits so its
        // right edge ends a tenth of its width past the area's centre line, leaving room on the
        // right for the sign and label.
        float h = area.Height * 0.7f;   // 카드 높이(안쪽 여백 확보)
        float w = h * 0.78f;
        float x = area.X + area.Width * 0.5f - w * 0.9f, y = area.Y + (area.Height - h) / 2f;
        // The path cuts this much off the top-left corner, giving the card its clipped-corner
        // outline.
        float c = w * 0.28f;          // 왼쪽 위 비스듬한 모서리

        using (var gp = new GraphicsPath())
        {
            gp.AddLine(x + c, y, x + w, y);
            gp.AddLine(x + w, y, x + w, y + h);
            gp.AddLine(x + w, y + h, x, y + h);
            gp.AddLine(x, y + h, x, y + c);
            gp.CloseFigure();

            using (var body = new LinearGradientBrush(new RectangleF(x, y, w, h + 1),
                                                      Color.FromArgb(118, 142, 184), Color.FromArgb(54, 74, 116), LinearGradientMode.Vertical))
                g.FillPath(body, gp);          // 청회색 본체
            using var edge = new Pen(Color.FromArgb(120, 255, 255, 255), 1.2f * s);
            g.DrawPath(edge, gp);
        }

        // 금색 단자
        float tw = w * 0.6f;
        float tx = x + (w - tw) / 2f, ty = y + h * 0.16f;
        using (var contact = new SolidBrush(Color.FromArgb(214, 196, 122)))
        {
            // Six contacts, each a ninth of the contact strip wide, are spaced a sixth apart, so a
            // gap is left between them.
            for (int i = 0; i < 6; i++)
            {
                float cw = tw / 9f;
                g.FillRectangle(contact, tx + i * (tw / 6f), ty, cw, h * 0.22f);
            }
        }

        bool lockSw = face == CardArt.LockSwitch;
        // 왼쪽 가장자리 잠금 스위치 — LockSwitch면 빨갛게 크게 강조
        float mw = (lockSw ? 6.5f : 3.5f) * s;
        float mh = h * (lockSw ? 0.22f : 0.16f);
        float my = y + h * (lockSw ? 0.56f : 0.46f);
        using (var mark = new SolidBrush(lockSw ? Color.FromArgb(239, 68, 68) : Color.FromArgb(150, 20, 28, 48)))
            g.FillRectangle(mark, x - mw / 2f, my, mw, mh);
        if (lockSw)
        {
            // The arrow bobs 3 units up and down. Its x resolves to the card's left edge, the
            // centre of the switch mark.
            float hy = my - 8f * s + 3f * s * MathF.Sin(t * 2.6f);                 // 화살표 시작점
            float ax = x - mw / 2f + mw / 2f;
            using var hand = new Pen(Color.FromArgb(240, 134, 239, 172), 3f * s) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            g.DrawLine(hand, ax, hy, ax, hy - 18f * s);                            // 위로 밂
            g.DrawLine(hand, ax, hy - 18f * s, ax - 6f * s, hy - 11f * s);         // 화살표 촉
            g.DrawLine(hand, ax, hy - 18f * s, ax + 6f * s, hy - 11f * s);
            using var ok1 = new Font("맑은 고딕", 9.5f, FontStyle.Bold);
            using var ok2 = new SolidBrush(Color.FromArgb(226, 232, 248));
            g.DrawString("스위치를 위로", ok1, ok2, x + w + 16f * s, y + h * 0.38f);
            using var lockFont = new Font("맑은 고딕", 8.5f, FontStyle.Bold);
            using var lockBrush = new SolidBrush(Color.FromArgb(252, 165, 165));
            g.DrawString("LOCK", lockFont, lockBrush, x - 24f * s, my - 1f * s);    // 스위치 옆에 적힌 글자
            // The lock scene ends here, so the prohibition sign and its label are drawn only for
            // WriteBlocked.
            return;
        }

        // 금지 표시(빨간 원 + 사선) — 읽기 전용
        float pulse = 1f + 0.05f * MathF.Sin(t * 2.4f);
        float pr = h * 0.3f * pulse;
        // The ring's centre is 0.9 radius past the card's right edge, so the ring overlaps the
        // card slightly. Its radius pulses by ±5%.
        float px = x + w + pr * 0.9f, py = y + h * 0.62f;
        using (var ring = new Pen(Color.FromArgb(226, 239, 68, 68), 3.2f * s) { StartCap = LineCap.Round, EndCap = LineCap.Round })
        {
            g.DrawEllipse(ring, px - pr, py - pr, pr * 2, pr * 2);
            float qr = pr * 0.62f;
            // The slash runs from upper left to lower right at 62% of the radius, staying inside
            // the ring.
            g.DrawLine(ring, px - qr, py - qr, px + qr, py + qr);
        }

        using (var ok1 = new Font("맑은 고딕", 9.5f, FontStyle.Bold))
        using (var ok2 = new SolidBrush(Color.FromArgb(226, 232, 248)))
            g.DrawString("쓰기가 막혔습니다", ok1, ok2, px + pr + 10f * s, py - 10f * s);
    }
}
