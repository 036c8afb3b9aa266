/*
 * Shows a borderless, always-on-top, custom-painted dialog for a newly detected memory card, and
 * reports the user's choice as OK or Cancel through DialogResult. The constructor picks one of
 * three modes from the detection flags, and that mode sets the badge, the hint text, the button
 * layout and what Enter or the primary button returns. A 30 ms timer repaints the form from a
 * shared stopwatch, which drives every animation and, in Auto mode, a five-second countdown that
 * closes the form with OK. OnPaint rebuilds the button rectangles on every frame and the mouse
 * handlers hit-test against them, so clicks and hover only register after the first paint.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;

using Dalvavel.Core.Services;
namespace Dalvavel.UI.Forms;

/// <summary>
/// 메모리 카드가 새로 꽂히면 뜨는 안내창. 짙은 네이비 배경+은은한 인디고/시안 그로우+글래스.
/// 자동실행 대상은 5초 카운트다운(자동 설치 시작), 보관 지도 대상은 설치 확인, 그 외는 사용자 확인(직접 검색).
/// </summary>
public class CardDetectForm : Form
{
    /// <summary>
    /// AutoStart takes priority over the three map flags. For example, AutoStart false with IsMpeon
    /// true gives Ours, and all four false gives Manual. A null notice or model name becomes an
    /// empty string, so the painting code needs no null checks.
    /// </summary>
    public CardDetectForm(CardDetection det)
    {
        _notice = (det.Notice ?? "").Trim();
        _model = (det.ModelDescription ?? "").Trim();
        _mode = det.AutoStart ? Mode.Auto : (det.IsEnNavi || det.IsMpeon || det.IsJyMap ? Mode.Ours : Mode.Manual);

        Text = "메모리 인식 - DALVAVEL";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.FromArgb(8, 15, 36);
        ShowInTaskbar = false;
        TopMost = true;
        KeyPreview = true;
        DoubleBuffered = true;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        AutoScaleMode = AutoScaleMode.None;

        // Enter does the same as clicking the primary button. In Manual mode that button is only
        // an acknowledgement and returns Cancel, so the caller goes on to the manual search path.
        // In the other modes it returns OK.
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape) Finish(DialogResult.Cancel);
            else if (e.KeyCode == Keys.Enter) Finish(_mode == Mode.Manual ? DialogResult.Cancel : DialogResult.OK);
        };
        // Time comes from the stopwatch rather than from a count of ticks, so late or missed ticks
        // cannot stretch the five seconds. On every tick that does not finish the countdown, the
        // form just repaints.
        _tick.Tick += (_, _) =>
        {
            if (_mode == Mode.Auto && _clock.Elapsed.TotalSeconds >= CountdownSeconds) Finish(DialogResult.OK);
            else Invalidate();
        };
        MouseMove += (_, e) =>
        {
            // The press point is in client coordinates and the client area moves together with the
            // window, so this offset stays constant throughout the drag.
            if (_dragFrom is Point o) { Location = new Point(Left + e.X - o.X, Top + e.Y - o.Y); return; }
            // Hover code 0 means no button, 1 the primary button and 2 the cancel button. The
            // cancel button is tested only when it exists, which is outside Manual mode.
            int h = _btnGo.Contains(e.Location) ? 1 : (_mode != Mode.Manual && _btnNo.Contains(e.Location) ? 2 : 0);
            if (h != _hover) { _hover = h; Cursor = h > 0 ? Cursors.Hand : Cursors.Default; }
        };
        MouseLeave += (_, _) => _hover = 0;
        MouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            if (_btnGo.Contains(e.Location)) { Finish(_mode == Mode.Manual ? DialogResult.Cancel : DialogResult.OK); return; }
            if (_mode != Mode.Manual && _btnNo.Contains(e.Location)) { Finish(DialogResult.Cancel); return; }
            // A left press that misses both buttons starts a window drag. MouseUp clears it.
            _dragFrom = e.Location;
        };
        MouseUp += (_, _) => _dragFrom = null;
    }

    /// <summary>
    /// Stopping the timer first means a later tick cannot call Finish again. Setting DialogResult
    /// is what closes the modal form.
    /// </summary>
    private void Finish(DialogResult r) { if (IsDisposed) return; _tick.Stop(); DialogResult = r; }

    /// <summary>
    /// ORs an extra window class style bit into the base creation parameters before the handle is
    /// created.
    /// </summary>
    protected override CreateParams CreateParams { get { var cp = base.CreateParams; cp.ClassStyle |= 0x00020000; return cp; } }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // The scale is the current DPI over 96. At 144 DPI it is 1.5, so the 600-pixel base width
        // becomes 900.
        float dpi = this.CurrentDpi / 96f;
        int w = (int)(BaseW * dpi);
        // Measures the model name wrapped to the content width, which is the window width minus
        // 36-unit margins on each side, with a floor of one 26-unit line. OnPaint reuses this
        // height, so the font here must match the one used there.
        using (var g = CreateGraphics()) using (var f = new Font("맑은 고딕", 13f, FontStyle.Bold))
            _modelH = MathF.Max(26f * dpi, g.MeasureString(_model, f, (int)(w - 72f * dpi)).Height);
        // A fixed 236 units plus the model height. At scale 1 with a one-line name of 26 pixels,
        // the window is 262 pixels tall.
        int h = (int)(236f * dpi + _modelH);
        Size = new Size(w, h);
        // The window region is clipped to a rounded rectangle with a radius of 20 scaled units. It
        // is set only once, here.
        using (var p = UpdateProgressCard.Rounded(new RectangleF(0, 0, w, h), 20f * dpi)) Region = new Region(p);

        // 소유창이 있는 화면(없으면 기본 화면)의 작업 영역 가운데로.
        var scr = Owner != null ? Screen.FromControl(Owner) : Screen.PrimaryScreen;
        // If no screen can be found, centering assumes a 1920x1080 area at the origin.
        var wa = scr?.WorkingArea ?? new Rectangle(0, 0, 1920, 1080);
        StartPosition = FormStartPosition.Manual;
        // Math.Max keeps the top-left corner inside the working area when the window is larger
        // than the area.
        Location = new Point(wa.Left + Math.Max(0, (wa.Width - w) / 2), wa.Top + Math.Max(0, (wa.Height - h) / 2));
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // The stopwatch has already been running since construction. Restarting it here makes the
        // countdown begin when the form becomes visible.
        _clock.Restart();
        _tick.Start();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _tick.Stop(); _tick.Dispose(); }
        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        float s = this.CurrentDpi / 96f, t = (float)_clock.Elapsed.TotalSeconds;
        int w = Width, h = Height;
        // The remaining time is clamped at zero. The whole-second count rounds up, so 1.2 seconds
        // elapsed leaves 3.8 and shows 4.
        float countdown = _mode == Mode.Auto ? MathF.Max(0f, CountdownSeconds - t) : 0f;
        int count = (int)MathF.Ceiling(countdown);

        using (var bg = new LinearGradientBrush(new Rectangle(0, 0, w, h), Color.FromArgb(14, 26, 58), Color.FromArgb(8, 15, 36), 90f))
            g.FillRectangle(bg, 0, 0, w, h);
        // The centers of both glows drift slowly on sine and cosine curves of elapsed time, each
        // with its own frequency.
        UpdateProgressCard.Glow(g, w * (0.20f + 0.05f * MathF.Sin(t * 0.5f)), h * (0.30f + 0.08f * MathF.Cos(t * 0.4f)), 220f * s, Color.FromArgb(70, Blue));
        UpdateProgressCard.Glow(g, w * (0.85f + 0.04f * MathF.Cos(t * 0.45f)), h * (0.78f + 0.06f * MathF.Sin(t * 0.35f)), 190f * s, Color.FromArgb(55, Violet));
        using (var gp2 = UpdateProgressCard.Rounded(new RectangleF(0.5f, 0.5f, w - 1.5f, h - 1.5f), 20f * s))
        using (var p = new Pen(Color.FromArgb(34, 255, 255, 255), 1f)) g.DrawPath(p, gp2);

        // 좌측 링 — 자동 실행은 5초 동안 360° 닳아 내리고, 사용자 확인은 시안→보라 회전
        float rcx = 50f * s, rcy = 50f * s, rr = 20f * s;
        using (var ring = new Pen(Color.FromArgb(40, 255, 255, 255), 3.5f * s)) g.DrawEllipse(ring, rcx - rr, rcy - rr, rr * 2f, rr * 2f);
        // In Auto mode the arc starts at the top and its sweep shrinks with the remaining time, so
        // 2.5 seconds left gives 180°. Otherwise a fixed 130° arc turns at 120° per second. Sweeps
        // under half a degree are skipped.
        float start = _mode == Mode.Auto ? -90f : (t * 120f) % 360f;
        float sweep = _mode == Mode.Auto ? (360f * countdown / CountdownSeconds) : 130f;
        if (sweep > 0.5f)
            using (var arc = new LinearGradientBrush(new RectangleF(rcx - rr, rcy - rr, rr * 2f, rr * 2f), Cyan, Violet, 45f))
            using (var pen = new Pen(arc, 3.5f * s) { StartCap = LineCap.Round, EndCap = LineCap.Round }) g.DrawArc(pen, rcx - rr, rcy - rr, rr * 2f, rr * 2f, start, sweep);
        DrawCard(g, rcx, rcy, s, t);

        using (var tf = new Font("맑은 고딕", 15f, FontStyle.Bold)) g.DrawString("메모리 인식", tf, Brushes.White, 84f * s, 22f * s);

        // 결과 메시지 띠
        string badge = _mode == Mode.Auto ? "자동으로 찾았습니다" : (_mode == Mode.Ours ? "맵토리 보관 지도" : "직접 검색이 필요합니다");
        using var bf = new Font("맑은 고딕", 8.5f, FontStyle.Bold);
        var bsz = g.MeasureString(badge, bf);
        // The pill is as wide as the measured badge text plus 8 units of padding on each side.
        var pill = new RectangleF(86f * s, 54f * s, bsz.Width + 16f * s, 21f * s);
        using (var pp = UpdateProgressCard.Rounded(pill, pill.Height / 2f))
        using (var pb = new SolidBrush(_mode == Mode.Manual ? Color.FromArgb(46, 251, 146, 60) : Color.FromArgb(40, Cyan)))
            g.FillPath(pb, pp);
        using (var pt = new SolidBrush(_mode == Mode.Manual ? Color.FromArgb(254, 215, 170) : Color.FromArgb(165, 243, 252)))
            g.DrawString(badge, bf, pt, pill.X + 8f * s, pill.Y + (pill.Height - bsz.Height) / 2f + 0.5f * s);

        float ly = 98f * s;
        if (_notice.Length > 0) { using var nf = new Font("맑은 고딕", 9.5f); using var nb = new SolidBrush(Color.FromArgb(199, 212, 240)); g.DrawString(_notice, nf, nb, new RectangleF(36f * s, ly, w - 72f * s, 22f * s)); }
        // The line advances even when there is no notice, so the model name always sits at the
        // same place.
        ly += 24f * s;
        // 모델명이 핵심이므로 길이에 따라 줄바꿈시키고 카드 높이도 맞춤(Region 갱신)
        using (var mf = new Font("맑은 고딕", 13f, FontStyle.Bold)) g.DrawString(_model, mf, Brushes.White, new RectangleF(36f * s, ly, w - 72f * s, _modelH + 4f * s));
        ly += _modelH + 12f * s;
        using (var hf = new Font("맑은 고딕", 8.8f)) using (var hb = new SolidBrush(Color.FromArgb(126, 146, 186)))
        {
            if (_mode == Mode.Auto)
            {
                var bar = new RectangleF(36f * s, ly, w - 72f * s, 6f * s);
                using (var bp = UpdateProgressCard.Rounded(bar, bar.Height / 2f)) using (var br = new SolidBrush(Color.FromArgb(26, 255, 255, 255))) g.FillPath(br, bp);
                float filled = bar.Width * countdown / CountdownSeconds;
                // The fill is drawn only when it is wider than the bar's height, since the rounded
                // ends use a radius of half that height. A glow marks the fill's leading edge.
                if (filled > bar.Height) using (var fp = UpdateProgressCard.Rounded(new RectangleF(bar.X, bar.Y, filled, bar.Height), bar.Height / 2f))
                using (var fb = new LinearGradientBrush(new RectangleF(bar.X - 1f, bar.Y, bar.Width + 2f, bar.Height), Cyan, Violet, 0f)
                { InterpolationColors = new ColorBlend { Colors = new[] { Cyan, Blue, Violet }, Positions = new[] { 0f, .5f, 1f } } })
                { g.FillPath(fb, fp); UpdateProgressCard.Glow(g, bar.X + filled - bar.Height / 2f, bar.Y + bar.Height / 2f, 12f * s, Color.FromArgb(140, Violet)); }
                // 카운트다운 근거를 눈에 보이게(2026-10-04) — 숨은 타이머라 실행을 막는다는 신뢰 문제를 줄임
                g.DrawString($"{count}초 뒤 이 모델로 자동으로 설치를 시작합니다", hf, hb, bar.X - 2f * s, bar.Bottom + 6f * s);
            }
            else
            {
                string hint = _mode == Mode.Ours ? "맵토리가 보관 중인 최종 지도를 메모리에 넣습니다." : "자동 실행 대상이 아닙니다. 검색창에서 모델을 검색해 진행해 주세요.";
                g.DrawString(hint, hf, hb, 36f * s, ly);
            }
        }

        // The buttons sit 22 units above the bottom edge, so they follow the height that OnLoad
        // computed.
        float btnH = 46f * s, by = h - btnH - 22f * s;
        using var bnf = new Font("맑은 고딕", 11f, FontStyle.Bold);
        if (_mode == Mode.Manual)
        {
            // Manual mode has one centered button 200 units wide. _btnNo is emptied so that the
            // hit tests never match a stale cancel rectangle.
            _btnGo = new RectangleF((w - 200f * s) / 2f, by, 200f * s, btnH);
            _btnNo = RectangleF.Empty;
            DrawPrimary(g, _btnGo, btnH, "확  인", -1, bnf, _hover == 1, s, t);
            return;
        }
        // The cancel button is 130 units wide with a 36-unit right margin, and the primary button
        // sits 12 units to its left.
        _btnNo = new RectangleF(w - 36f * s - 130f * s, by, 130f * s, btnH);
        _btnGo = new RectangleF(_btnNo.Left - 12f * s - 200f * s, by, 200f * s, btnH);
        DrawPrimary(g, _btnGo, btnH, _mode == Mode.Auto ? "바로 설치" : "설치 시작", _mode == Mode.Auto ? count : -1, bnf, _hover == 1, s, t);
        using (var np = UpdateProgressCard.Rounded(_btnNo, btnH / 2f))
        {
            if (_hover == 2) using (var nb = new SolidBrush(Color.FromArgb(24, 255, 255, 255))) g.FillPath(nb, np);
            using (var pen = new Pen(Color.FromArgb(_hover == 2 ? 150 : 90, 255, 255, 255), 1.2f * s)) g.DrawPath(pen, np);
            var nsz = g.MeasureString("취  소", bnf);
            using (var nt = new SolidBrush(Color.FromArgb(220, 228, 245))) g.DrawString("취  소", bnf, nt, _btnNo.X + (_btnNo.Width - nsz.Width) / 2f, _btnNo.Y + (btnH - nsz.Height) / 2f);
        }
    }

    private static void DrawPrimary(Graphics g, RectangleF rc, float bh, string text, int count, Font f, bool hover, float s, float t)
    {
        // A pulse value between 0 and 1 that drives the glow radius.
        float beat = 0.5f + 0.5f * MathF.Sin(t * 3f);
        UpdateProgressCard.Glow(g, rc.X + rc.Width / 2f, rc.Y + bh / 2f, rc.Width / 2f * (1.05f + 0.08f * beat), Color.FromArgb(hover ? 90 : 55, Blue));
        using var pp = UpdateProgressCard.Rounded(rc, bh / 2f);
        using (var br = new LinearGradientBrush(rc, hover ? Color.FromArgb(60, 225, 245) : Cyan, hover ? Color.FromArgb(120, 160, 255) : Blue, 0f)) g.FillPath(br, pp);
        using (var gl = new LinearGradientBrush(new RectangleF(rc.X, rc.Y, rc.Width, bh / 2f + 1f), Color.FromArgb(60, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 90f))
        { using var sT = g.Clip; g.SetClip(pp); g.FillRectangle(gl, rc.X, rc.Y, rc.Width, bh / 2f); g.Clip = sT; }
        var tsz = g.MeasureString(text, f);
        // Centers the text together with the optional chip, which adds an 8-unit gap and a 26-unit
        // circle. At scale 1, a 200-wide button with 80-wide text starts the text at (200-114)/2 =
        // 43.
        float ccs = count >= 0 ? 26f * s : 0f, gap = rc.X + (rc.Width - (tsz.Width + (count >= 0 ? 8f * s + ccs : 0f))) / 2f;
        g.DrawString(text, f, Brushes.White, gap, rc.Y + (bh - tsz.Height) / 2f);
        if (count >= 0)
        {
            var chip = new RectangleF(gap + tsz.Width + 8f * s, rc.Y + (bh - ccs) / 2f, ccs, ccs);
            using (var cb = new SolidBrush(Color.FromArgb(70, 8, 15, 36))) g.FillEllipse(cb, chip);
            using var cnf = new Font("Segoe UI", 11f, FontStyle.Bold);
            var cn = count.ToString(); var nsz = g.MeasureString(cn, cnf);
            g.DrawString(cn, cnf, Brushes.White, chip.X + (ccs - nsz.Width) / 2f + .5f * s, chip.Y + (ccs - nsz.Height) / 2f + .5f * s);
        }
    }

    /// <summary>좌측 상단이 잘린 SD카드 실루엣 + 맥동.</summary>
    private static void DrawCard(Graphics g, float cx, float cy, float s, float t)
    {
        // The card bobs up and down by up to 1.5 units. c is the size of the cut corner.
        float beat = 1.5f * s * MathF.Sin(t * 3f), w = 14f * s, h = 18f * s, l = cx - w / 2f, tp = cy - h / 2f + beat, c = 5f * s;
        using var p = new GraphicsPath();
        // Five points trace the outline, and the edge from (l+c, tp) to (l, tp+c) forms the cut
        // top-left corner.
        p.AddLines([new PointF(l + c, tp), new PointF(l + w, tp), new PointF(l + w, tp + h), new PointF(l, tp + h), new PointF(l, tp + c)]);
        p.CloseFigure();
        using (var pen = new Pen(Color.White, 2f * s) { LineJoin = LineJoin.Round }) g.DrawPath(pen, p);
        using var notch = new Pen(Color.FromArgb(200, 255, 255, 255), 1.6f * s) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        // Three short contact strokes, spaced 3.2 units apart.
        for (int i = 0; i < 3; i++) { float x = l + 5f * s + i * 3.2f * s; g.DrawLine(notch, x, tp + 2.5f * s, x, tp + 6f * s); }
    }

    private static readonly Color Cyan = Color.FromArgb(34, 211, 238), Blue = Color.FromArgb(59, 130, 246), Violet = Color.FromArgb(167, 139, 250);
    private readonly Mode _mode;
    private readonly string _notice, _model;
    /// <summary>
    /// These rectangles are written by OnPaint and read by the mouse handlers.
    /// </summary>
    private RectangleF _btnGo, _btnNo;
    private int _hover;
    /// <summary>
    /// Null when no drag is in progress. Otherwise it holds the press point in client coordinates.
    /// </summary>
    private Point? _dragFrom;
    /// <summary>
    /// Set by OnLoad and used by OnPaint to size the model-name area.
    /// </summary>
    private float _modelH;
    private readonly System.Windows.Forms.Timer _tick = new() { Interval = 30 };
    private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();

    private enum Mode { Auto, Ours, Manual }
    private const int CountdownSeconds = 5, BaseW = 600;
}
