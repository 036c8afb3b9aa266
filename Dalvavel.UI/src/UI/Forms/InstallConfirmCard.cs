/*
 * Shows a borderless, always-on-top modal card that asks whether to install a model under a
 * category, and starts the install by itself when a countdown runs out. Ask builds the card, shows
 * it as a dialog and returns Go and AutoStarted once it closes. A 30 ms timer repaints the card on
 * each tick and ends it with go set to true after the stopwatch passes the given seconds. OnLoad
 * sizes the card from the DPI and the measured model text. OnPaint draws everything by hand and
 * recomputes the button rectangles that the mouse handlers hit-test, while Enter, Escape and
 * button clicks all end the card through Finish.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;

namespace Dalvavel.UI.Forms;

public sealed class InstallConfirmCard : Form
{
    private static readonly Color Cyan = Color.FromArgb(34, 211, 238);
    private static readonly Color Blue = Color.FromArgb(59, 130, 246);
    private static readonly Color Violet = Color.FromArgb(167, 139, 250);
    /// <summary>
    /// Card width at 96 DPI; OnLoad scales it, so at 120 DPI the card is 700 pixels wide.
    /// </summary>
    private const int BaseW = 560;

    private readonly string _category;
    private readonly string _model;
    /// <summary>
    /// The constructor keeps this at 1 or more, so the ring and bar fractions in OnPaint never
    /// divide by zero.
    /// </summary>
    private readonly int _seconds;
    /// <summary>
    /// Started at construction but restarted in OnShown, so the countdown is measured from when the
    /// card first appears.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly System.Windows.Forms.Timer _tick = new() { Interval = 30 };
    /// <summary>
    /// Both button rectangles are set only in OnPaint; until the first paint they are empty, so a
    /// press hits neither button and starts a drag instead.
    /// </summary>
    private RectangleF _btnGo;
    private RectangleF _btnNo;
    /// <summary>
    /// 0 means no button is hovered, 1 means the install button and 2 means cancel; OnPaint reads
    /// it on the next timer repaint to pick highlight colours.
    /// </summary>
    private int _hover;
    /// <summary>
    /// Client point where a left press began outside both buttons; it is non-null only while a drag
    /// is in progress.
    /// </summary>
    private Point? _dragFrom;
    /// <summary>
    /// Height of the wrapped model text, measured once in OnLoad and reused by OnPaint for layout.
    /// </summary>
    private float _modelH;

    /// <summary>
    /// Stays false unless Finish is called with true, so closing the card any other way reports no
    /// install.
    /// </summary>
    public bool Go { get; private set; }
    /// <summary>
    /// Set only by the timer tick when the countdown expires, never by Enter or a click.
    /// </summary>
    public bool AutoStarted { get; private set; }

    /// <summary>modal 로 묻고, (설치할지, 카운트다운이 만료됐는지) 를 돌려준다.</summary>
    public static (bool go, bool auto) Ask(IWin32Window? owner, string category, string model, int seconds = 7)
    {
        // The tuple is read inside the using scope, before the card is disposed.
        using var card = new InstallConfirmCard(category, model, seconds);
        card.ShowDialog(owner);
        return (card.Go, card.AutoStarted);
    }

    private InstallConfirmCard(string category, string model, int seconds)
    {
        _category = (category ?? "").Trim();
        _model = (model ?? "").Trim();
        // A zero or negative count becomes 1 second.
        _seconds = Math.Max(1, seconds);

        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        TopMost = true;
        KeyPreview = true;
        DoubleBuffered = true;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.UserPaint, true);
        BackColor = Color.FromArgb(8, 15, 36);
        // Automatic scaling is off because every size here is multiplied by this.CurrentDpi / 96 by
        // hand. At 144 DPI the card is 840 pixels wide.
        AutoScaleMode = AutoScaleMode.None;
        Text = "설치 확인";

        _tick.Tick += (_, _) =>
        {
            // Expiry sets AutoStarted before Finish, so the caller sees both flags as true; any
            // other tick just schedules a repaint.
            if (_clock.Elapsed.TotalSeconds >= _seconds && !Go)
            {
                AutoStarted = true;
                Finish(true);
            }
            else
            {
                Invalidate();
            }
        };
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) Finish(true);
            else if (e.KeyCode == Keys.Escape) Finish(false);
        };
        MouseMove += (_, e) =>
        {
            // The window moves by the offset of the cursor from the press point. Pressing at
            // (10,10) and moving to (15,12) shifts the card by (5,2), after which the cursor is
            // again at (10,10) in client terms.
            if (_dragFrom is { } d) { Location = new Point(Left + e.X - d.X, Top + e.Y - d.Y); return; }
            var hover = _btnGo.Contains(e.Location) ? 1 : _btnNo.Contains(e.Location) ? 2 : 0;
            if (hover != _hover)
            {
                _hover = hover;
                Cursor = hover > 0 ? Cursors.Hand : Cursors.Default;
            }
        };
        // Clears the hover index so the highlight drops at the next repaint.
        MouseLeave += (_, _) => { _hover = 0; };
        MouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            if (_btnGo.Contains(e.Location)) { Finish(true); return; }
            if (_btnNo.Contains(e.Location)) { Finish(false); return; }
            // A left press outside the buttons starts a drag that MouseUp ends.
            _dragFrom = e.Location;
        };
        MouseUp += (_, _) => { _dragFrom = null; };
    }

    private void Finish(bool go)
    {
        // Guards against a second Finish after the form is already gone.
        if (IsDisposed) return;
        Go = go;
        _tick.Stop();
        Close();
    }

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            cp.ClassStyle |= 0x0002_0000;   // CS_DROPSHADOW
            return cp;
        }
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        var dpi = this.CurrentDpi / 96f;
        int w = (int)(BaseW * dpi);
        // The model text is measured at the same wrap width OnPaint uses, the card width less 36
        // DPI-scaled pixels on each side, and is never taken as shorter than 26 scaled pixels. At
        // 96 DPI that wrap width is 488.
        using (var probe = CreateGraphics())
        using (var f = new Font("맑은 고딕", 13f, FontStyle.Bold))
            _modelH = Math.Max(26f * dpi, probe.MeasureString(_model, f, (int)(w - 72 * dpi)).Height);
        // A single 26-pixel model line at 96 DPI gives a height of 276.
        int h = (int)(250 * dpi + _modelH);
        Size = new Size(w, h);
        // Clips the window itself to a rounded rectangle with a radius of 20 scaled pixels.
        using (var path = UpdateProgressCard.Rounded(new RectangleF(0, 0, w, h), 20 * dpi))
            Region = new Region(path);
        // Uses the working area of the owner's screen, or the primary screen, or 1920x1080 if
        // neither is available.
        var area = (Owner != null ? Screen.FromControl(Owner) : Screen.PrimaryScreen)?.WorkingArea
                   ?? new Rectangle(0, 0, 1920, 1080);
        // Placement is switched to manual so the centring below wins. Math.Max pins the card to
        // the top-left of the area when the card is larger than it.
        StartPosition = FormStartPosition.Manual;
        Location = new Point(area.Left + Math.Max(0, (area.Width - w) / 2),
                             area.Top + Math.Max(0, (area.Height - h) / 2));
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Restarting here keeps the time spent loading out of the countdown.
        _clock.Restart();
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
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        var dpi = this.CurrentDpi / 96f;
        var t = (float)_clock.Elapsed.TotalSeconds;
        int w = Width, h = Height;
        // remaining is clamped at zero and rounded up for display. With 7 seconds and t = 2.3,
        // remaining is 4.7 and the label shows 5.
        float remaining = Math.Max(0f, _seconds - t);
        int secLeft = (int)Math.Ceiling(remaining);

        using (var bg = new LinearGradientBrush(new Rectangle(0, 0, w, h),
                   Color.FromArgb(14, 26, 58), Color.FromArgb(8, 15, 36), 90f))
            g.FillRectangle(bg, 0, 0, w, h);
        // Both glows drift slowly on sine and cosine paths driven by elapsed time.
        UpdateProgressCard.Glow(g, w * (0.2f + 0.05f * MathF.Sin(t * 0.5f)), h * (0.30f + 0.08f * MathF.Cos(t * 0.4f)), 220f * dpi, Color.FromArgb(70, Blue));
        UpdateProgressCard.Glow(g, w * (0.85f + 0.04f * MathF.Cos(t * 0.45f)), h * (0.75f + 0.06f * MathF.Sin(t * 0.35f)), 190f * dpi, Color.FromArgb(55, Violet));

        using (var border = UpdateProgressCard.Rounded(new RectangleF(0.5f, 0.5f, w - 1.5f, h - 1.5f), 20 * dpi))
        using (var pen = new Pen(Color.FromArgb(34, 255, 255, 255), 1f))
            g.DrawPath(pen, border);

        // 비우는 링 타이머 + 중앙 아이콘
        float cx = 50 * dpi, cy = 50 * dpi, r = 20 * dpi;
        using (var track = new Pen(Color.FromArgb(40, 255, 255, 255), 3.5f * dpi))
            g.DrawEllipse(track, cx - r, cy - r, r * 2, r * 2);
        // The ring empties clockwise from the top. With 3.5 of 7 seconds left the sweep is 180
        // degrees, and under half a degree the arc is skipped.
        float sweep = 360f * remaining / _seconds;
        if (sweep > 0.5f)
        using (var br = new LinearGradientBrush(new RectangleF(cx - r, cy - r, r * 2, r * 2), Cyan, Violet, 45f))
        using (var pen = new Pen(br, 3.5f * dpi) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            g.DrawArc(pen, cx - r, cy - r, r * 2, r * 2, -90f, sweep);
        DrawCardIcon(g, cx, cy, dpi, t);

        // 제목
        using (var fTitle = new Font("맑은 고딕", 15f, FontStyle.Bold))
            g.DrawString("설치 확인", fTitle, Brushes.White, 84f * dpi, 22f * dpi);
        // 카테고리 알약 배지
        if (_category.Length > 0)
        {
            using var badgeFont = new Font("맑은 고딕", 8.5f, FontStyle.Bold);
            var badgeSize = g.MeasureString(_category, badgeFont);
            // The badge is the category text width plus 8 scaled pixels of padding on each side,
            // with a radius of half its height.
            var badge = new RectangleF(86f * dpi, 54f * dpi, badgeSize.Width + 16f * dpi, 21f * dpi);
            using (var path = UpdateProgressCard.Rounded(badge, badge.Height / 2f))
            using (var bg = new SolidBrush(Color.FromArgb(40, Cyan)))
                g.FillPath(bg, path);
            using var txt = new SolidBrush(Color.FromArgb(165, 243, 252));
            g.DrawString(_category, badgeFont, txt, badge.X + 8f * dpi, badge.Y + (badge.Height - badgeSize.Height) / 2f + 0.5f * dpi);
        }

        // 모델 (크게)
        float y = 98f * dpi;
        // Drawn into a box of the measured width and height so it wraps as it did in OnLoad.
        using (var fModel = new Font("맑은 고딕", 13f, FontStyle.Bold))
            g.DrawString(_model, fModel, Brushes.White, new RectangleF(36f * dpi, y, w - 72 * dpi, _modelH + 4 * dpi));
        y += _modelH + 8 * dpi;
        using (var fQ = new Font("맑은 고딕", 10.5f))
        using (var qb = new SolidBrush(Color.FromArgb(199, 212, 240)))
            g.DrawString("이 모델로 설치할까요?", fQ, qb, 36f * dpi, y);

        // 카운트다운 바 (남은 시간만큼 차오른다)
        y += 34 * dpi;
        var barRect = new RectangleF(36f * dpi, y, w - 72 * dpi, 6 * dpi);
        using (var path = UpdateProgressCard.Rounded(barRect, barRect.Height / 2))
        using (var bg = new SolidBrush(Color.FromArgb(26, 255, 255, 255)))
            g.FillPath(bg, path);
        // The fill is drawn only while it is wider than the bar is tall, so its pill shape with a
        // radius of half the height stays well formed.
        float barW = barRect.Width * remaining / _seconds;
        if (barW > barRect.Height)
        using (var path = UpdateProgressCard.Rounded(new RectangleF(barRect.X, barRect.Y, barW, barRect.Height), barRect.Height / 2))
        {
            // The gradient spans the whole bar rather than the fill, so colours stay fixed in
            // place while the fill shrinks toward cyan.
            using var fill = new LinearGradientBrush(new RectangleF(barRect.X - 1f, barRect.Y, barRect.Width + 2f, barRect.Height),
                Cyan, Violet, 0f)
            {
                InterpolationColors = new ColorBlend { Colors = new[] { Cyan, Blue, Violet }, Positions = new[] { 0f, 0.5f, 1f } }
            };
            g.FillPath(fill, path);
            // A glow sits on the leading end of the remaining fill.
            UpdateProgressCard.Glow(g, barRect.X + barW - barRect.Height / 2, barRect.Y + barRect.Height / 2, 12f * dpi, Color.FromArgb(140, Violet));
        }
        using (var fHint = new Font("맑은 고딕", 8.8f))
        using (var hb = new SolidBrush(Color.FromArgb(126, 146, 186)))
            g.DrawString($"{secLeft}초 뒤 저절로 설치를 시작합니다", fHint, hb, barRect.X - 2 * dpi, barRect.Bottom + 6 * dpi);

        // 버튼
        float bh = 46 * dpi;
        // Buttons are anchored to the bottom right: cancel sits 36 scaled pixels from the right
        // edge, and install sits 12 scaled pixels to its left.
        float by = h - bh - 22 * dpi;
        _btnNo = new RectangleF(w - 36 * dpi - 120 * dpi, by, 120 * dpi, bh);
        _btnGo = new RectangleF(_btnNo.Left - 12 * dpi - 210 * dpi, by, 210 * dpi, bh);
        // pulse swings between 0 and 1 and sets the size of the install button's breathing glow.
        float pulse = 0.5f + 0.5f * MathF.Sin(t * 4f);
        UpdateProgressCard.Glow(g, _btnGo.X + _btnGo.Width / 2, _btnGo.Y + _btnGo.Height / 2, _btnGo.Width / 2 * (1.05f + 0.08f * pulse), Color.FromArgb(_hover == 1 ? 90 : 55, Blue));
        using (var path = UpdateProgressCard.Rounded(_btnGo, bh / 2))
        using (var goBrush = new LinearGradientBrush(_btnGo,
                   _hover == 1 ? Color.FromArgb(60, 225, 245) : Cyan,
                   _hover == 1 ? Color.FromArgb(120, 160, 255) : Blue, 0f))
        {
            g.FillPath(goBrush, path);
            using (var shine = new LinearGradientBrush(new RectangleF(_btnGo.X, _btnGo.Y, _btnGo.Width, bh / 2f + 1),
                       Color.FromArgb(60, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 90f))
            {
                // The current clip is saved and the button path becomes the clip, so the top-half
                // shine follows the rounded corners; the old clip is then restored.
                using var clip = g.Clip;
                g.SetClip(path);
                g.FillRectangle(shine, _btnGo.X, _btnGo.Y, _btnGo.Width, bh / 2f);
                g.Clip = clip;
            }
        }

        using (var fGo = new Font("맑은 고딕", 11f, FontStyle.Bold))
        using (var fSym = new Font("Segoe UI", 11f, FontStyle.Bold))
        {
            const string label = "설치 시작";
            var labelSize = g.MeasureString(label, fGo);
            float circle = 26 * dpi;
            // Label, an 8-pixel gap and the seconds circle are centred as one group inside the
            // install button.
            float groupW = labelSize.Width + 8 * dpi + circle;
            float gx = _btnGo.X + (_btnGo.Width - groupW) / 2f;
            g.DrawString(label, fGo, Brushes.White, gx, _btnGo.Y + (bh - labelSize.Height) / 2f);
            // 남은 초 카운트다운 원
            var ring = new RectangleF(gx + labelSize.Width + 8 * dpi, _btnGo.Y + (bh - circle) / 2f, circle, circle);
            using (var ringBg = new SolidBrush(Color.FromArgb(70, 8, 15, 36))) g.FillEllipse(ringBg, ring);
            string secText = secLeft.ToString();
            var ss = g.MeasureString(secText, fSym);
            // The seconds-left number is centred in the circle, nudged half a scaled pixel.
            g.DrawString(secText, fSym, Brushes.White, ring.X + (circle - ss.Width) / 2f + 0.5f * dpi, ring.Y + (circle - ss.Height) / 2f + 0.5f * dpi);
        }
        using (var path = UpdateProgressCard.Rounded(_btnNo, bh / 2))
        {
            // Cancel gets a faint fill and a brighter outline only while hovered.
            if (_hover == 2) using (var b = new SolidBrush(Color.FromArgb(24, 255, 255, 255))) g.FillPath(b, path);
            using (var pen = new Pen(Color.FromArgb(_hover == 2 ? 150 : 90, 255, 255, 255), 1.2f * dpi)) g.DrawPath(pen, path);
        }
        using var fNo = new Font("맑은 고딕", 11f, FontStyle.Bold);
        var ns = g.MeasureString("취  소", fNo);
        using var nsb = new SolidBrush(Color.FromArgb(220, 228, 245));
        g.DrawString("취  소", fNo, nsb, _btnNo.X + (_btnNo.Width - ns.Width) / 2f, _btnNo.Y + (bh - ns.Height) / 2f);
    }

    private static void DrawCardIcon(Graphics g, float cx, float cy, float s, float t)
    {
        // The icon bobs up and down by up to 1.5 scaled pixels.
        float float_ = 1.5f * s * MathF.Sin(t * 3f);
        float w = 14f * s, hh = 18f * s;
        float x0 = cx - w / 2, y0 = cy - hh / 2 + float_;
        float fold = 5f * s;
        using var path = new GraphicsPath();
        // Five points outline a page whose top-left corner is cut off by the fold size.
        path.AddLines(new[]
        {
            new PointF(x0 + fold, y0), new PointF(x0 + w, y0), new PointF(x0 + w, y0 + hh),
            new PointF(x0, y0 + hh), new PointF(x0, y0 + fold)
        });
        path.CloseFigure();
        using var pen = new Pen(Color.White, 2f * s) { LineJoin = LineJoin.Round };
        g.DrawPath(pen, path);
        using var line = new Pen(Color.FromArgb(200, 255, 255, 255), 1.6f * s) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        for (int i = 0; i < 3; i++)
        {
            // ly is used as the x coordinate of three short vertical strokes spaced 3.2 scaled
            // pixels apart near the top of the page.
            float ly = x0 + 5f * s + i * 3.2f * s;
            g.DrawLine(line, ly, y0 + 2.5f * s, ly, y0 + 6f * s);
        }
    }
}
