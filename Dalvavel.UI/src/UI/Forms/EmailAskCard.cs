/*
 * Shows a borderless, always-on-top modal card that asks the user to register an email, paints
 * everything itself and reports the choice through Go. Ask builds the card, shows it modally and
 * reads Go once it closes. A 33 ms timer keeps invalidating the form, so OnPaint can animate the
 * glows, the spinner and the button pulse from the stopwatch's elapsed seconds. OnPaint also
 * recomputes both button rectangles on every frame, and the mouse handlers hit-test against those
 * stored rectangles for hover, clicks and dragging. Enter, Escape and both buttons all end in
 * Finish, which records the choice and closes the card.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 이메일이 없는 지점에 로그인할 때 등록을 권하는 카드.
/// [확인 · 이메일 등록하기]를 누르거나 Enter면 <see cref="Go"/>가 true, [나중에]나 Esc면 false입니다.
/// </summary>
public sealed class EmailAskCard : Form
{
    /// <summary>
    /// Design width at 96 DPI; OnLoad scales it together with the fixed design height of 366.
    /// </summary>
    const int BaseW = 560;
    static readonly Color Cyan   = Color.FromArgb(34, 211, 238);
    static readonly Color Blue   = Color.FromArgb(59, 130, 246);
    static readonly Color Violet = Color.FromArgb(167, 139, 250);

    /// <summary>
    /// Painted in order as body rows 24 design units apart, starting at y = 102.
    /// </summary>
    static readonly string[] Lines =
    {
        "이 지점에는 아직 사장님 이메일이 등록돼 있지 않습니다.",
        "등록해 두시면 비밀번호를 잊으셨을 때나 컴퓨터를 바꾸셨을 때",
        "전화하지 않고 직접 해결하실 수 있습니다.",
    };

    readonly string _branch;
    public bool Go { get; private set; }

    /// <summary>
    /// Go starts false and only Finish(true) sets it, so closing the card any other way, such as
    /// Alt+F4, returns false.
    /// </summary>
    public static bool Ask(IWin32Window owner, string branchName)
    {
        using var card = new EmailAskCard(branchName);
        card.ShowDialog(owner);
        return card.Go;
    }

    /// <summary>
    /// Filled in by OnPaint, so before the first paint both are empty and every hit test misses.
    /// </summary>
    RectangleF _btnGo, _btnNo;
    /// <summary>
    /// 0 = no button, 1 = the register button, 2 = the later button; it drives the cursor and the
    /// hover colours in OnPaint.
    /// </summary>
    int _hover;
    /// <summary>
    /// Client point where the left button went down outside both buttons; it is non-null only while
    /// a drag is in progress.
    /// </summary>
    Point? _dragFrom;
    readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// Roughly 30 repaints per second; OnPaint reads the stopwatch instead of counting ticks, so a
    /// late tick only drops a frame.
    /// </summary>
    readonly System.Windows.Forms.Timer _tick = new() { Interval = 33 };

    private EmailAskCard(string branchName)
    {
        _branch = (branchName ?? "").Trim();

        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        TopMost = true;
        KeyPreview = true;
        DoubleBuffered = true;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.FromArgb(8, 15, 36);
        AutoScaleMode = AutoScaleMode.None;
        Text = "이메일 등록";

        _tick.Tick += (_, _) => Invalidate();

        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) Finish(true);
            else if (e.KeyCode == Keys.Escape) Finish(false);
        };

        MouseMove += (_, e) =>
        {
            // Moves the window by the offset from the grab point. Pressing at (100,40) and moving
            // to (110,45) shifts the window by (10,5), which puts the grab point back under the
            // cursor because client coordinates move with the window.
            if (_dragFrom is { } p)
            {
                Location = new Point(Left + e.X - p.X, Top + e.Y - p.Y);
                return;
            }
            // Checks the register button first; the two rectangles do not overlap, so the order
            // only fixes which value wins.
            int h = _btnGo.Contains(e.Location) ? 1 : _btnNo.Contains(e.Location) ? 2 : 0;
            // The cursor is reassigned only when the hovered button changes, not on every move.
            if (h != _hover)
            {
                _hover = h;
                Cursor = h > 0 ? Cursors.Hand : Cursors.Default;
            }
        };
        MouseLeave += (_, _) => _hover = 0;
        MouseDown += (_, e) =>
        {
            // A press on a button closes the card immediately; a press anywhere else starts a
            // drag.
            if (e.Button != MouseButtons.Left) return;
            if (_btnGo.Contains(e.Location)) Finish(true);
            else if (_btnNo.Contains(e.Location)) Finish(false);
            else _dragFrom = e.Location;
        };
        MouseUp += (_, _) => _dragFrom = null;
    }

    void Finish(bool go)
    {
        // Guards against a late key or mouse event arriving after Close has already disposed the
        // card.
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
            cp.ClassStyle |= 0x00020000; // 그림자
            return cp;
        }
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // At 144 DPI, d = 1.5 gives a 840 × 549 card, with corners of radius 30.
        float d = this.CurrentDpi / 96f;
        int w = (int)(BaseW * d), h = (int)(366 * d);
        Size = new Size(w, h);
        // The path is disposed right away; the Region holds its own copy of the rounded shape,
        // which clips the window's corners.
        using (var path = UpdateProgressCard.Rounded(new RectangleF(0, 0, w, h), 20 * d))
            Region = new Region(path);

        Screen? screen = Owner != null ? Screen.FromControl(Owner)
                        : Screen.PrimaryScreen;
        // Falls back to a 1920 × 1080 area when no screen can be found.
        Rectangle area = screen?.WorkingArea ?? new Rectangle(0, 0, 1920, 1080);
        StartPosition = FormStartPosition.Manual;
        // Math.Max keeps the top-left corner inside the working area when the card is larger than
        // the screen.
        Location = new Point(area.Left + Math.Max(0, (area.Width - w) / 2),
                             area.Top + Math.Max(0, (area.Height - h) / 2));
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Animation starts only after the card is visible and stops in Finish or when the form
        // closes.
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
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        float sc = this.CurrentDpi / 96f;
        // Every animated value below is a function of elapsed seconds, so motion speed does not
        // depend on the tick rate.
        float t = (float)_clock.Elapsed.TotalSeconds;
        int w = Width, h = Height;

        using (var bg = new LinearGradientBrush(new Rectangle(0, 0, w, h),
            Color.FromArgb(14, 26, 58), Color.FromArgb(8, 15, 36), 90f))
            g.FillRectangle(bg, 0, 0, w, h);
        // Both glows drift on slow sine and cosine paths around fixed fractions of the card size.
        UpdateProgressCard.Glow(g, w * (0.2f + 0.05f * MathF.Sin(t * .5f)),
                                   h * (0.28f + 0.08f * MathF.Cos(t * .4f)),
                                   220 * sc, Color.FromArgb(70, Blue));
        UpdateProgressCard.Glow(g, w * (0.85f + 0.04f * MathF.Cos(t * .45f)),
                                   h * (0.78f + 0.06f * MathF.Sin(t * .35f)),
                                   190 * sc, Color.FromArgb(55, Violet));
        using (var border = UpdateProgressCard.Rounded(new RectangleF(.5f, .5f, w - 1.5f, h - 1.5f), 20 * sc))
        using (var pen = new Pen(Color.FromArgb(34, 255, 255, 255), 1))
            g.DrawPath(pen, border);

        // ===== 스피너 =====
        float spX = 50 * sc, spY = 50 * sc, sor = 20 * sc;
        using (var track = new Pen(Color.FromArgb(40, 255, 255, 255), 3.5f * sc))
            g.DrawEllipse(track, spX - sor, spY - sor, sor * 2, sor * 2);
        // The arc turns 120° per second, one full turn every 3 s; at t = 4.5 s the start angle is
        // 540 % 360 = 180°, and the arc spans 120° from there.
        float start = (t * 120) % 360;
        using (var arcBrush = new LinearGradientBrush(new RectangleF(spX - sor, spY - sor, sor * 2, sor * 2),
                                                      Cyan, Violet, start))
        using (var arc = new Pen(arcBrush, 3.5f * sc) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            g.DrawArc(arc, spX - sor, spY - sor, sor * 2, sor * 2, start, 120f);
        DrawEnvelope(g, spX, spY + 1.5f * sc * MathF.Sin(t * 2.5f), sc);

        // ===== 제목 =====
        using (var f = new Font("맑은 고딕", 15f, FontStyle.Bold))
            g.DrawString("이메일을 등록해 주세요", f, Brushes.White, 84 * sc, 22 * sc);

        // The name chip is drawn only when the trimmed branch name is not empty.
        if (_branch.Length > 0)
        {
            string chip = _branch + " 사장님";
            using var cf = new Font("맑은 고딕", 8.5f, FontStyle.Bold);
            SizeF cs = g.MeasureString(chip, cf);
            // Measured text width plus 8 units of padding on each side; a corner radius of half
            // the height makes a pill shape.
            var chipR = new RectangleF(86 * sc, 54 * sc, cs.Width + 16 * sc, 21 * sc);
            using (var cb = new SolidBrush(Color.FromArgb(40, Cyan)))
            using (var path = UpdateProgressCard.Rounded(chipR, chipR.Height / 2))
                g.FillPath(cb, path);
            using var ct = new SolidBrush(Color.FromArgb(165, 243, 252));
            g.DrawString(chip, cf, ct, chipR.X + 8 * sc, chipR.Y + (chipR.Height - cs.Height) / 2f + .5f * sc);
        }

        // ===== 본문 =====
        float lineY = 102 * sc;
        using (var f = new Font("맑은 고딕", 10.5f))
        using (var b = new SolidBrush(Color.FromArgb(222, 230, 248)))
        {
            foreach (string ln in Lines)
            {
                g.DrawString(ln, f, b, 36 * sc, lineY);
                lineY += 24 * sc;
            }
        }

        // 작은 안내 칩
        lineY += 10 * sc;
        // At scale 1, three rows end at y = 174, plus a 10-unit gap puts this box at 184–276, just
        // above the buttons at 298.
        var hintR = new RectangleF(36 * sc, lineY, w - 72 * sc, 92 * sc);
        using (var path = UpdateProgressCard.Rounded(hintR, 12 * sc))
        {
            using (var bg = new SolidBrush(Color.FromArgb(20, 255, 255, 255)))
                g.FillPath(bg, path);
            using var bd = new Pen(Color.FromArgb(60, Cyan), 1 * sc);
            g.DrawPath(bd, path);
        }
        using (var boldF = new Font("맑은 고딕", 9.5f, FontStyle.Bold))
        using (var reg = new Font("맑은 고딕", 9.5f))
        using (var txt = new SolidBrush(Color.FromArgb(199, 212, 240)))
        using (var ac = new SolidBrush(Cyan))
        {
            string[] ls = { "[확인] 을 누르면 사용자정보수정 화면이 열립니다",
                            "이메일 칸에 사장님 이메일을 넣거나 바꿔 주세요",
                            "아래 [정보 수정] 을 누르면 끝납니다" };
            float ly = hintR.Y + 12 * sc;
            for (int i = 0; i < ls.Length; i++)
            {
                var dot = new RectangleF(hintR.X + 14 * sc, ly + 1 * sc, 18 * sc, 18 * sc);
                g.FillEllipse(ac, dot);
                string num = (i + 1).ToString();
                SizeF ns = g.MeasureString(num, boldF);
                using var on = new SolidBrush(Color.FromArgb(8, 15, 36));
                g.DrawString(num, boldF, on, dot.X + (dot.Width - ns.Width) / 2f + 0.5f * sc,
                                           dot.Y + (dot.Height - ns.Height) / 2f + 0.5f * sc);
                g.DrawString(ls[i], reg, txt, hintR.X + 40 * sc, ly);
                ly += 25 * sc;
            }
        }

        // ===== 버튼 =====
        float btnH = 46 * sc;
        // At scale 1 with w = 560 and h = 366, the buttons sit at y = 298; the later button spans
        // x 394–524 and the register button spans 162–382.
        float btnY = h - btnH - 22 * sc;
        _btnNo = new RectangleF(w - 36 * sc - 130 * sc, btnY, 130 * sc, btnH);
        _btnGo = new RectangleF(_btnNo.Left - 12 * sc - 220 * sc, btnY, 220 * sc, btnH);

        // Pulse swings between 0 and 1, so the glow radius ranges from 1.05 to 1.13 times half the
        // button width.
        float pulse = 0.5f + 0.5f * MathF.Sin(t * 3f);
        UpdateProgressCard.Glow(g, _btnGo.X + _btnGo.Width / 2, _btnGo.Y + _btnGo.Height / 2,
            _btnGo.Width / 2 * (1.05f + 0.08f * pulse), Color.FromArgb(_hover == 1 ? 90 : 55, Blue));

        using (var path = UpdateProgressCard.Rounded(_btnGo, btnH / 2))
        {
            var c1 = _hover == 1 ? Color.FromArgb(60, 225, 245) : Cyan;
            var c2 = _hover == 1 ? Color.FromArgb(120, 160, 255) : Blue;
            using (var lg = new LinearGradientBrush(_btnGo, c1, c2, 0f))
                g.FillPath(lg, path);
            using (var sh = new LinearGradientBrush(new RectangleF(_btnGo.X, _btnGo.Y, _btnGo.Width, btnH / 2 + 1),
                Color.FromArgb(60, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 90f))
            {
                // The top-half sheen is clipped to the rounded button. The old clip has to be
                // restored, or the button labels painted afterwards would be cut to this shape.
                using var oldClip = g.Clip;
                g.SetClip(path);
                g.FillRectangle(sh, _btnGo.X, _btnGo.Y, _btnGo.Width, btnH / 2);
                g.Clip = oldClip;
            }
        }
        using (var f = new Font("맑은 고딕", 11f, FontStyle.Bold))
        {
            SizeF ts = g.MeasureString("확인 · 이메일 등록하기", f);
            g.DrawString("확인 · 이메일 등록하기", f, Brushes.White,
                _btnGo.X + (_btnGo.Width - ts.Width) / 2, _btnGo.Y + (btnH - ts.Height) / 2);

            using var path = UpdateProgressCard.Rounded(_btnNo, btnH / 2);
            // The later button is filled only on hover; otherwise it shows just its outline.
            if (_hover == 2)
                using (var h2 = new SolidBrush(Color.FromArgb(24, 255, 255, 255)))
                    g.FillPath(h2, path);
            using (var bd = new Pen(Color.FromArgb(_hover == 2 ? 150 : 90, 255, 255, 255), 1.2f * sc))
                g.DrawPath(bd, path);
            SizeF ts2 = g.MeasureString("나중에", f);
            using var nb = new SolidBrush(Color.FromArgb(220, 228, 245));
            g.DrawString("나중에", f, nb, _btnNo.X + (_btnNo.Width - ts2.Width) / 2, _btnNo.Y + (btnH - ts2.Height) / 2);
        }
    }

    /// <summary>
    /// Outline of an envelope, 18 × 13 units, centred on (cx, cy), with the flap drawn as a V from
    /// the top corners to just below the centre.
    /// </summary>
    static void DrawEnvelope(Graphics g, float cx, float cy, float s)
    {
        var rect = new RectangleF(cx - 9 * s, cy - 6.5f * s, 18 * s, 13 * s);
        using var pen = new Pen(Color.White, 2 * s) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round };
        using (var path = UpdateProgressCard.Rounded(rect, 2.5f * s))
            g.DrawPath(pen, path);
        g.DrawLines(pen, new[]
        {
            new PointF(rect.Left + 1.5f * s, rect.Top + 1.5f * s),
            new PointF(cx, cy + 1 * s),
            new PointF(rect.Right - 1.5f * s, rect.Top + 1.5f * s),
        });
    }
}
