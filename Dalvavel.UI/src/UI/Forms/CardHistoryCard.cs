/*
 * Shows a borderless, always-on-top modal card with a countdown that asks whether to go ahead with
 * a previously used model. Ask builds the form, blocks in ShowDialog, and reads back two flags.
 * OnLoad sizes and centres the card. OnShown restarts the clock and starts a timer that repaints
 * about thirty times a second and closes the card once the countdown runs out. OnPaint redraws
 * everything from the elapsed time and also recomputes the two button rectangles, which the mouse
 * handlers then use for hovering and clicking.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace Dalvavel.UI.Forms;

public sealed class CardHistoryCard : Form
{
    private static readonly Color Cyan = Color.FromArgb(34, 211, 238);
    private static readonly Color Blue = Color.FromArgb(59, 130, 246);
    private static readonly Color Violet = Color.FromArgb(167, 139, 250);

    private const int BaseW = 580;

    private readonly bool _tried;
    private readonly int _seconds;
    private readonly string _model;
    private readonly string _date;
    private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
    /// <summary>
    /// 33 ms gives about 30 repaints per second; each tick also checks whether the countdown has
    /// expired.
    /// </summary>
    private readonly Timer _tick = new() { Interval = 33 };

    /// <summary>
    /// Both rectangles are empty until the first OnPaint sets them, so clicks and hovering hit
    /// nothing before then.
    /// </summary>
    private RectangleF _btnGo, _btnNo;
    /// <summary>
    /// 0 means no button, 1 the Go button, and 2 the cancel button; OnPaint uses this value to pick
    /// the highlight colours.
    /// </summary>
    private int _hover;
    /// <summary>
    /// This is the client point where a left-button drag started outside both buttons; it is null
    /// when no drag is under way.
    /// </summary>
    private Point? _dragFrom;
    /// <summary>
    /// This is the wrapped height of the model text, measured once in OnLoad and reused by OnPaint
    /// so the layout and the window height agree.
    /// </summary>
    private float _modelH;

    public bool Go { get; private set; }
    public bool AutoStarted { get; private set; }

    /// <summary>
    /// Enter or the Go button returns (true, false), and expiry of the countdown returns (true,
    /// true). Escape, the cancel button or any other close returns (false, false).
    /// </summary>
    public static (bool go, bool auto) Ask(IWin32Window owner, bool tried, string model, string date, int seconds = 12)
    {
        using var f = new CardHistoryCard(tried, model, date, seconds);
        f.ShowDialog(owner);
        return (f.Go, f.AutoStarted);
    }

    private CardHistoryCard(bool tried, string model, string date, int seconds)
    {
        // The value is clamped to at least 1 because OnPaint divides the remaining time by it to
        // get the bar width.
        _seconds = Math.Max(1, seconds);
        _tried = tried;
        _model = (model ?? "").Trim();
        _date = (date ?? "").Trim();
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        TopMost = true;
        KeyPreview = true;
        DoubleBuffered = true;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        BackColor = Color.FromArgb(8, 15, 36);
        AutoScaleMode = AutoScaleMode.None;
        Text = tried ? "업그레이드를 시도했던 메모리" : "업그레이드 이력이 있는 메모리";

        _tick.Tick += (_, _) =>
        {
            // Checking !Go stops a second automatic close if the form has already chosen to go.
            if (_clock.Elapsed.TotalSeconds >= _seconds && !Go)
            {
                Go = true;
                AutoStarted = true;
                Close();
                return;
            }
            Invalidate();
        };

        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { Go = true; Close(); }
            else if (e.KeyCode == Keys.Escape) Close();
        };
        MouseMove += (_, e) =>
        {
            if (_dragFrom.HasValue)
            {
                var o = _dragFrom.Value;
                // Mouse coordinates are relative to the form, so shifting the form by the
                // pointer's offset from the grab point keeps that point under the cursor while
                // dragging.
                Location = new Point(Left + e.X - o.X, Top + e.Y - o.Y);
                return;
            }
            var h = _btnGo.Contains(e.Location) ? 1 : _btnNo.Contains(e.Location) ? 2 : 0;
            if (h != _hover) { _hover = h; Cursor = h > 0 ? Cursors.Hand : Cursors.Default; }
        };
        // Only the hover index is reset here; the cursor is left as it was until the next
        // MouseMove.
        MouseLeave += (_, _) => _hover = 0;
        MouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            if (_btnGo.Contains(e.Location)) { Go = true; Close(); return; }
            if (_btnNo.Contains(e.Location)) { Close(); return; }
            _dragFrom = e.Location;
        };
        MouseUp += (_, _) => _dragFrom = null;
    }

    protected override CreateParams CreateParams
    {
        get { var cp = base.CreateParams; cp.ClassStyle |= 0x00020000; return cp; }
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // The scale factor is 1 at 96 DPI, so at 144 DPI it is 1.5 and the width becomes 870.
        var dpi = this.CurrentDpi / 96f;
        var w = (int)(BaseW * dpi);
        using (var g = CreateGraphics())
        using (var f = new Font("맑은 고딕", 13f, FontStyle.Bold))
            _modelH = Math.Max(26 * dpi, g.MeasureString(_model, f, (int)(w - 72 * dpi)).Height);
        var h = (int)(296 * dpi + _modelH);
        Size = new Size(w, h);

        // Clipping the window to the rounded path hides the square corners of the borderless form.
        using (var path = UpdateProgressCard.Rounded(new RectangleF(0, 0, w, h), 20 * dpi))
            Region = new Region(path);
        var screen = Owner is not null ? Screen.FromControl(Owner) : Screen.PrimaryScreen;
        // If no screen is found, a 1920×1080 area is assumed.
        var rect = screen is null ? new Rectangle(0, 0, 1920, 1080) : screen.WorkingArea;
        // Placement switches to Manual, so the card is centred on the owner's screen working area
        // rather than over the parent. Math.Max keeps the top-left corner inside that area when
        // the card is larger than it.
        StartPosition = FormStartPosition.Manual;
        Location = new Point(rect.Left + Math.Max(0, (rect.Width - w) / 2),
            rect.Top + Math.Max(0, (rect.Height - h) / 2));
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // The stopwatch starts in the constructor but restarts here, so the countdown runs from
        // the moment the card is visible.
        _clock.Restart();
        _tick.Start();
        Activate();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _tick.Stop(); _tick.Dispose();
        base.OnFormClosed(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        var dpi = this.CurrentDpi / 96f;
        var t = (float)_clock.Elapsed.TotalSeconds;

        using (var bg = new LinearGradientBrush(new Rectangle(0, 0, Width, Height),
            Color.FromArgb(14, 26, 58), Color.FromArgb(8, 15, 36), 90f))
            g.FillRectangle(bg, 0, 0, Width, Height);

        // Each glow drifts around a fixed fraction of the card size, using slow sine and cosine
        // terms of the elapsed time.
        UpdateProgressCard.Glow(g,
            Width * (0.2f + 0.05f * MathF.Sin(t * 0.5f)), Height * (0.28f + 0.08f * MathF.Cos(t * 0.4f)),
            220 * dpi, Color.FromArgb(70, Blue));
        UpdateProgressCard.Glow(g,
            Width * (0.85f + 0.04f * MathF.Cos(t * 0.45f)), Height * (0.78f + 0.06f * MathF.Sin(t * 0.35f)),
            190 * dpi, Color.FromArgb(55, Violet));

        using (var p = UpdateProgressCard.Rounded(new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f), 20 * dpi))
        using (var pen = new Pen(Color.FromArgb(34, 255, 255, 255), 1f))
            g.DrawPath(pen, p);

        // ── 상단: 링 회전 + 미니 시계 + 제목 ──
        var cx = 50 * dpi;
        var cy = 50 * dpi;
        var ringR = 20 * dpi;
        using (var soft = new Pen(Color.FromArgb(40, 255, 255, 255), 3.5f * dpi))
            g.DrawEllipse(soft, cx - ringR, cy - ringR, ringR * 2, ringR * 2);
        // At 120 degrees per second the 130-degree arc makes one full turn every 3 seconds, and
        // its gradient angle turns with it.
        var sweep = (t * 120) % 360f;
        using (var ringBrush = new LinearGradientBrush(new RectangleF(cx - ringR, cy - ringR, ringR * 2, ringR * 2), Cyan, Violet, sweep))
        using (var spin = new Pen(ringBrush, 3.5f * dpi) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            g.DrawArc(spin, cx - ringR, cy - ringR, ringR * 2, ringR * 2, sweep, 130);

        DrawCardClock(g, cx, cy, dpi, t);

        using (var f = new Font("맑은 고딕", 15f, FontStyle.Bold))
            g.DrawString(_tried ? "업그레이드를 시도했던 메모리" : "업그레이드 이력이 있는 메모리",
                f, Brushes.White, 84 * dpi, 22 * dpi);

        {
            // 날짜 칩
            var date = $"{(_tried ? "시도한 날 " : "설치한 날 ")}{_date}";
            using var df = new Font("맑은 고딕", 8.5f, FontStyle.Bold);
            var sz = g.MeasureString(date, df);
            var chip = new RectangleF(86 * dpi, 54 * dpi, sz.Width + 16 * dpi, 21 * dpi);
            using (var cb = UpdateProgressCard.Rounded(chip, chip.Height / 2))
            using (var fill = new SolidBrush(Color.FromArgb(40, Cyan)))
            {
                g.FillPath(fill, cb);
            }
            using (var tc = new SolidBrush(Color.FromArgb(165, 243, 252)))
                g.DrawString(date, df, tc, chip.X + 8 * dpi, chip.Y + (chip.Height - sz.Height) / 2 + 0.5f * dpi);
        }

        // ── 본문 ──
        var y = 98f * dpi;
        using (var f = new Font("맑은 고딕", 10f))
        using (var body = new SolidBrush(Color.FromArgb(199, 212, 240)))
        {
            g.DrawString(_tried ? "지난번 이 모델로 업그레이드를 시도하셨습니다." : "이 메모리는 아래 모델로 업그레이드했던 카드입니다.",
                f, body, 36 * dpi, y);
        }
        // The vertical layout runs as follows: body text at 98, the model 26 below it, the
        // question box 12 below the model, the bar 12 below the box, and the hint 6 below the bar.
        y += 26 * dpi;
        // The model is drawn into a rectangle of the same width measured in OnLoad, so long names
        // wrap inside the height reserved for them.
        using (var f = new Font("맑은 고딕", 13f, FontStyle.Bold))
            g.DrawString(_model, f, Brushes.White, new RectangleF(36 * dpi, y, Width - 72 * dpi, _modelH + 4 * dpi));
        y += _modelH + 12 * dpi;

        // 질문 상자
        var box = new RectangleF(36 * dpi, y, Width - 72 * dpi, 44 * dpi);
        using (var bp = UpdateProgressCard.Rounded(box, 12 * dpi))
        {
            using (var bf = new SolidBrush(Color.FromArgb(20, 255, 255, 255))) g.FillPath(bf, bp);
            using (var bpen = new Pen(Color.FromArgb(60, Cyan), 1f * dpi)) g.DrawPath(bpen, bp);
        }
        using (var f = new Font("맑은 고딕", 10f, FontStyle.Bold))
        using (var tb = new SolidBrush(Color.FromArgb(222, 230, 248)))
        {
            var q = "같은 모델을 오늘 날짜 최신으로 진행할까요?";
            var qs = g.MeasureString(q, f);
            g.DrawString(q, f, tb, box.X + 16 * dpi, box.Y + (box.Height - qs.Height) / 2);
        }

        // ── 카운트다운 바 ──
        var remain = Math.Max(0f, _seconds - t);
        var secLeft = (int)Math.Ceiling(remain);
        var bar = new RectangleF(box.X, box.Bottom + 12 * dpi, box.Width, 6 * dpi);
        using (var bgp = UpdateProgressCard.Rounded(bar, bar.Height / 2))
        using (var bgf = new SolidBrush(Color.FromArgb(26, 255, 255, 255)))
            g.FillPath(bgf, bgp);
        var w = bar.Width * remain / _seconds;
        // The fill is skipped once it is no narrower than its own height, so the rounded fill
        // never becomes narrower than its end-cap diameter.
        if (w > bar.Height)
        {
            using var barp = UpdateProgressCard.Rounded(new RectangleF(bar.X, bar.Y, w, bar.Height), bar.Height / 2);
            using var barb = new LinearGradientBrush(new RectangleF(bar.X - 1, bar.Y, bar.Width + 2, bar.Height),
                Cyan, Violet, 0f) { InterpolationColors = new ColorBlend { Colors = new[] { Cyan, Blue, Violet }, Positions = new[] { 0f, 0.5f, 1f } } };
            g.FillPath(barb, barp);
            // The glow sits at the leading end of the fill.
            UpdateProgressCard.Glow(g, bar.X + w - bar.Height / 2, bar.Y + bar.Height / 2, 12 * dpi, Color.FromArgb(140, Violet));
        }
        using (var f = new Font("맑은 고딕", 8.8f))
        using (var fb = new SolidBrush(Color.FromArgb(126, 146, 186)))
            g.DrawString($"{secLeft}초 뒤 저절로 이 모델로 진행합니다 · 취소하면 메모리를 다시 인식합니다",
                f, fb, bar.X - 2 * dpi, bar.Bottom + 6 * dpi);

        // ── 버튼 ──
        var bw = 46 * dpi;
        var by = Height - bw - 22 * dpi;
        // The buttons are right-aligned: cancel is 160 wide with a 36 margin, and Go is 210 wide,
        // 12 to its left. Both are 46 tall and 22 above the bottom edge.
        _btnNo = new RectangleF(Width - 36 * dpi - 160 * dpi, by, 160 * dpi, bw);
        _btnGo = new RectangleF(_btnNo.Left - 12 * dpi - 210 * dpi, by, 210 * dpi, bw);

        // The pulse swings between 0 and 1 about every 2.1 seconds and slightly enlarges the glow
        // behind Go.
        var pulse = 0.5f + 0.5f * MathF.Sin(t * 3f);
        UpdateProgressCard.Glow(g, _btnGo.X + _btnGo.Width / 2, _btnGo.Y + bw / 2,
            _btnGo.Width / 2 * (1.05f + 0.08f * pulse),
            Color.FromArgb(_hover == 1 ? 90 : 55, Blue));
        using (var fp = UpdateProgressCard.Rounded(_btnGo, bw / 2))
        using (var gradB = new LinearGradientBrush(_btnGo,
            _hover == 1 ? Color.FromArgb(60, 225, 245) : Cyan,
            _hover == 1 ? Color.FromArgb(120, 160, 255) : Blue, 0f))
        {
            g.FillPath(gradB, fp);
            using (var shine = new LinearGradientBrush(new RectangleF(_btnGo.X, _btnGo.Y, _btnGo.Width, bw / 2 + 1),
                Color.FromArgb(60, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 90f))
            { using var clip = g.Clip; g.SetClip(fp); g.FillRectangle(shine, _btnGo.X, _btnGo.Y, _btnGo.Width, bw / 2); g.Clip = clip; }
        }
        using (var bf = new Font("맑은 고딕", 11f, FontStyle.Bold))
        {
            var s = g.MeasureString("이 모델로 진행", bf);
            const float cd = 26f;
            // The label, an 8-pixel gap and the 26-pixel countdown dot are centred together as one
            // unit inside the Go button.
            var pairW = s.Width + 8 * dpi + cd * dpi;
            var bsx = _btnGo.X + (_btnGo.Width - pairW) / 2;
            g.DrawString("이 모델로 진행", bf, Brushes.White, bsx, _btnGo.Y + (bw - s.Height) / 2);
            var dot = new RectangleF(bsx + s.Width + 8 * dpi, _btnGo.Y + (bw - cd * dpi) / 2, cd * dpi, cd * dpi);
            using (var dsh = new SolidBrush(Color.FromArgb(70, 8, 15, 36)))
                g.FillEllipse(dsh, dot);
            using (var bf2 = new Font("Segoe UI", 11f, FontStyle.Bold))
            {
                var ns = secLeft.ToString();
                var nz = g.MeasureString(ns, bf2);
                g.DrawString(ns, bf2, Brushes.White, dot.X + (cd * dpi - nz.Width) / 2 + 0.5f * dpi,
                    dot.Y + (cd * dpi - nz.Height) / 2 + 0.5f * dpi);
            }
        }

        using (var bt = UpdateProgressCard.Rounded(_btnNo, bw / 2))
        {
            // The cancel button gets a fill only while hovered; otherwise it is drawn as an
            // outline.
            if (_hover == 2) using (var f = new SolidBrush(Color.FromArgb(24, 255, 255, 255))) g.FillPath(f, bt);
            using (var pen = new Pen(Color.FromArgb(_hover == 2 ? 150 : 90, 255, 255, 255), 1.2f * dpi))
                g.DrawPath(pen, bt);
        }
        using (var f = new Font("맑은 고딕", 11f, FontStyle.Bold))
        using (var b = new SolidBrush(Color.FromArgb(220, 228, 245)))
        {
            var s = g.MeasureString("취소 (다시 인식)", f);
            g.DrawString("취소 (다시 인식)", f, b, _btnNo.X + (_btnNo.Width - s.Width) / 2,
                _btnNo.Y + (bw - s.Height) / 2);
        }
    }

    /// <summary>미니 시계.</summary>
    private static void DrawCardClock(Graphics g, float cx, float cy, float s, float t)
    {
        // s is the DPI scale. The icon is a 13×17 outline with its top-left corner cut off
        // diagonally by crop, shifted 2 units left of the ring centre.
        var w = 13 * s;
        var h = 17 * s;
        var left = cx - w / 2 - 2f * s;
        var top = cy - h / 2;
        var crop = 4.5f * s;

        using var pen = new Pen(Color.White, 2f * s) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round };
        using (var path = new GraphicsPath())
        {
            path.AddLines(new[]
            {
                new PointF(left + crop, top), new PointF(left + w, top), new PointF(left + w, top + h),
                new PointF(left, top + h), new PointF(left, top + crop)
            });
            path.CloseFigure();
            g.DrawPath(pen, path);
        }

        var ax = cx + 5.5f * s;
        var ay = cy + 5.5f * s;
        var ar = 5.5f * s;
        // A disc in a dark background colour is painted over the outline's lower-right corner so
        // the small clock face sits on a clean background.
        using (var cover = new SolidBrush(Color.FromArgb(10, 18, 42)))
            g.FillEllipse(cover, ax - ar - 1.5f * s, ay - ar - 1.5f * s, (ar + 1.5f * s) * 2, (ar + 1.5f * s) * 2);
        using (var ap = new Pen(Color.FromArgb(165, 243, 252), 1.6f * s) { StartCap = LineCap.Round, EndCap = LineCap.Round })
        {
            g.DrawEllipse(ap, ax - ar, ay - ar, ar * 2, ar * 2);
            // The moving hand turns at 2 radians per second, about one revolution every 3.1
            // seconds, while the second line stays pointing straight up.
            var angle = t * 2f;
            g.DrawLine(ap, ax, ay, ax + MathF.Sin(angle) * ar * 0.7f, ay - MathF.Cos(angle) * ar * 0.7f);
            g.DrawLine(ap, ax, ay, ax, ay - ar * 0.45f);
        }
    }
}
