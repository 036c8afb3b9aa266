/*
 * Animated, custom-painted WinForms controls for the cleanup screen, built on one base class that
 * holds a running clock, DPI scaling and rising number labels. An owner timer calls Step(dt),
 * which advances T and invalidates the control. Each OnPaint then works out its pulses, dot cycles
 * and sheens from T, and eases a little stored state (_shown, _lift) forward by one step per
 * paint. DiskGaugeStrip receives drive snapshots through SetDrives, queues a floating label when
 * free space has grown, and gives that label a position the next time its cell is painted.
 * AdviseGuideArt draws a fixed six-item explanation, and CleanButton follows mouse events to paint
 * a raised, pressed or busy button.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Dalvavel.UI.Forms;

// 정리 화면의 손맛 - 돌아가는 눈금판, 뛰는 숫자, 일렁이는 버튼.
// Primitive 하나짜리 WinForms 컨트롤.

internal abstract class ArtControl : Control
{
    /// <summary>
    /// Only Step ever increases this. Every periodic effect reads it, so nothing moves unless the
    /// owner keeps calling Step.
    /// </summary>
    protected float T;   // 누적 시간(초) - 돌림/루프 동력
    /// <summary>
    /// Subclasses add entries here, and DrawFloaters removes each one once it is older than 2.2
    /// seconds.
    /// </summary>
    protected readonly List<Floater> Floaters = new();   // 뛰는 숫자 표시

    protected sealed class Floater
    {
        public string Text = "";
        public Color Color;
        public float Born;     // T 기준 시각
        /// <summary>
        /// In DiskGaugeStrip, an X below zero marks a label that has no position yet, and its Y
        /// then holds the drive index.
        /// </summary>
        public PointF At;
    }

    protected ArtControl()
    {
        // Double-buffered user painting keeps the repaint on every tick from flickering.
        // ResizeRedraw repaints the whole surface because the layout formulas depend on the size.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.UserPaint | ControlStyles.ResizeRedraw
               | ControlStyles.SupportsTransparentBackColor, true);
        // WinForms accepts a transparent BackColor only when SupportsTransparentBackColor is set,
        // so the SetStyle call above must come first.
        BackColor = Color.Transparent;
    }

    // 96dpi 기준 값을 현재 화면 배율로. WinForms는 컨트롤 좌표계가 배율을 따라가지만
    // 우리가 직접 그리는 선·호·간격은 따라가지 않아요(PerMonitorV2 + AutoScaleMode.Dpi 조합에서
    // 특히) — 이걸 안 곱하면 125%/150%/200% 화면에서 그림만 실제 좌표의 1배로 그대로 그려져
    // 컨트롤 영역보다 작게 보여요(눈금판이 한쪽으로 쏠리거나 아예 일부만 그려져 보이는 이유).
    protected int S(float v) => (int)(v * this.CurrentDpi / 96f);

    // 동력 전달 - 부모 타이머가 부른다
    public void Step(float dt)
    {
        // dt is in seconds. The eased values in subclasses move once per paint, not once per
        // second, so their speed follows the repaint rate.
        T += dt;
        Invalidate();
    }

    #region 도우미

    /// <summary>
    /// Uses binary units: 1,610,612,736 bytes gives "1.5GB", 2 TiB gives "2.0TB", and anything
    /// under 1 GiB is rounded to whole MB, such as "512MB".
    /// </summary>
    public static string Gb(long b)
        => b >= 1024L * 1024 * 1024 * 1024 ? $"{(double)b / (1024L * 1024 * 1024 * 1024):0.0}TB"
         : b >= 1024L * 1024 * 1024 ? $"{(double)b / (1024L * 1024 * 1024):0.#}GB"
         : $"{(double)b / (1024 * 1024):0}MB";

    protected void DrawFloaters(Graphics g)
    {
        using var f = new Font("맑은 고딕", 9f, FontStyle.Bold);
        // The loop runs backwards so that RemoveAt does not shift entries that have not been
        // visited yet.
        for (int i = Floaters.Count - 1; i >= 0; i--)
        {
            var fl = Floaters[i];
            float age = T - fl.Born;
            if (age > 2.2f) { Floaters.RemoveAt(i); continue; }
            // The factor 1.4 - age/1.6 stays above 1 until age 0.64 s, so the label is fully
            // opaque until then. After that it fades and would reach zero near 2.24 s, just after
            // the removal at 2.2 s.
            float a = Math.Clamp(255f * (1.4f - age / 1.6f), 0, 255);
            using var br = new SolidBrush(Color.FromArgb((int)a, fl.Color));
            // Each label climbs S(12) pixels per second of age from the point where it was placed.
            g.DrawString(fl.Text, f, br, fl.At.X, fl.At.Y - age * S(12));
        }
    }

    #endregion

    protected static readonly Color Navy = Color.FromArgb(26, 43, 76);
    protected static readonly Color Accent = Color.FromArgb(26, 111, 209);
    protected static readonly Color Sub = Color.FromArgb(110, 120, 135);
    protected static readonly Color Green = Color.FromArgb(46, 160, 90);
    protected static readonly Color Amber = Color.FromArgb(230, 150, 20);
    protected static readonly Color Red = Color.FromArgb(214, 60, 50);
    protected static readonly Color Track = Color.FromArgb(226, 232, 240);
}

// 드라이브 가로 배치 - 호는 사용 비율을 바로 보여 주고, 뛰는 숫자가 늘어난 여유만큼 그 자리에서 솟아요.
internal sealed class DiskGaugeStrip : ArtControl
{
    /// <summary>
    /// Total and Free are byte counts, and Name is the key for all per-drive state.
    /// </summary>
    public sealed record Drive(string Name, long Total, long Free);

    private List<Drive> _drives = new();
    /// <summary>
    /// Eased used fraction per drive name, carried between paints so the arc grows smoothly.
    /// </summary>
    private readonly Dictionary<string, float> _shown = new();
    /// <summary>
    /// Free bytes seen in the previous snapshot. The first snapshot for a name only records a value
    /// and never raises a label.
    /// </summary>
    private readonly Dictionary<string, long> _lastFree = new();

    public void SetDrives(List<Drive> drives)
    {
        foreach (var d in drives)
        {
            // A label appears only when free space grows by more than 50 MiB. For example, going
            // from 1,000 MiB to 1,300 MiB free adds "+300MB".
            if (_lastFree.TryGetValue(d.Name, out var was) && d.Free - was > 50L * 1024 * 1024)
            {
                Floaters.Add(new Floater
                {
                    Text = "+" + Gb(d.Free - was),
                    Color = Green,
                    Born = T,
                    // 위치는 그릴 때 잡는다(칸 너비를 그때 알게 돼요) - 지금은 표시만 등록
                    At = PointF.Empty,
                });
            }
            _lastFree[d.Name] = d.Free;
            // Only a label added in this pass still has the Empty position. Stamping it with (-1,
            // index) keeps the next drive in the loop from claiming it.
            if (Floaters.Count > 0 && Floaters[^1].At == PointF.Empty)
                Floaters[^1].At = new PointF(-1, drives.IndexOf(d));   // 인덱스를 잡아 두고 그릴 때 풀어요
        }
        _drives = drives;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // Until the first SetDrives call, a single placeholder line fills the control.
        if (_drives.Count == 0)
        {
            using var f = new Font("맑은 고딕", 9f);
            TextRenderer.DrawText(g, "드라이브 재는 중…", f, ClientRectangle, Sub,
                TextFormatFlags.VerticalCenter);
            return;
        }

        // 칸 너비 - 창 너비에 맞춰 나누되 너무 좁지 않게
        int cell = Math.Max(S(130), Width / 4);
        // At 96 dpi with Width 600, cell = max(130, 150) = 150 and four cells fit. Six drives
        // therefore overflow, and the fourth cell shows "+3개 더" in place of a drive.
        int visible = Math.Min(_drives.Count, Math.Max(1, Width / cell));
        bool overflow = _drives.Count > visible;

        for (int i = 0; i < visible; i++)
        {
            var rect = new Rectangle(i * cell, 0, cell, Height);
            // The last visible cell becomes the overflow note, so it counts itself among the
            // hidden drives (hence the +1).
            if (overflow && i == visible - 1)
            {
                using var f = new Font("맑은 고딕", 9f, FontStyle.Bold);
                TextRenderer.DrawText(g, $"+{_drives.Count - visible + 1}개 더", f, rect, Sub,
                    TextFormatFlags.VerticalCenter);
                break;
            }
            var d = _drives[i];
            double free = d.Total > 0 ? (double)d.Free / d.Total : 0;
            // Low means under 10 GiB or under 10% free. For example, a 500 GB disk with 40 GB free
            // is at 8%, so it turns red even though it is above the byte limit. Tight (amber)
            // applies only when the drive is not low.
            bool low = d.Free < 10L * 1024 * 1024 * 1024 || free < 0.10;
            bool tight = !low && (d.Free < 30L * 1024 * 1024 * 1024 || free < 0.20);
            Color c = low ? Red : tight ? Amber : Green;

            float want = d.Total > 0 ? 1f - (float)d.Free / d.Total : 0f;
            _shown.TryGetValue(d.Name, out float shown);
            // Each paint closes 8% of the remaining gap, so going from 0 toward 0.6 gives 0.048
            // after the first paint.
            shown += (want - shown) * 0.08f;            // 천천히 부풀어요
            _shown[d.Name] = shown;

            // 눈금판 - 칸 높이에 맞춰 키우되 왼쪽에 글자 자릴 남겨요
            int sz = Math.Min(Height - S(4), S(36));
            // The dial is a square at the left edge of the cell, centred vertically, and the
            // remaining width holds the text.
            var box = new Rectangle(rect.X, (Height - sz) / 2, sz, sz);
            // The stroke is inset by half its thickness so the whole ring stays inside the box.
            int th = Math.Max(S(4), sz / 7);
            var ring = Rectangle.Inflate(box, -th / 2, -th / 2);
            using (var p0 = new Pen(Track, th)) g.DrawEllipse(p0, ring);
            // The 0.005 floor keeps at least a 1.8° arc, so an almost empty drive still shows a
            // dot.
            float sweep = 360f * Math.Clamp(shown, 0.005f, 1f);
            using (var p1 = new Pen(c, th) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawArc(p1, ring, -90, sweep);
            // A start of -90° is the top of the ring, and GDI+ angles turn clockwise. This finds
            // the point where the arc ends.
            double ea = (-90 + sweep) * Math.PI / 180;
            float ex = ring.X + ring.Width / 2f + (float)Math.Cos(ea) * ring.Width / 2f;
            float ey = ring.Y + ring.Height / 2f + (float)Math.Sin(ea) * ring.Height / 2f;
            // Adding the cell index offsets the phase, so neighbouring end dots pulse out of step.
            float live = (float)(0.5 + 0.5 * Math.Sin(T * 4 + i));
            using (var gl = new SolidBrush(Color.FromArgb((int)(60 + 90 * live), c)))
                g.FillEllipse(gl, ex - th, ey - th, th * 2, th * 2);
            using var fl = new Font("맑은 고딕", 7.5f, FontStyle.Bold);
            // "C:" is shown as "C" inside the ring.
            TextRenderer.DrawText(g, d.Name.TrimEnd(':'), fl, box, Navy,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            // 글자 - 여유(크게) / 사용 비율, 상태는 색으로 말해요
            var txt = Rectangle.FromLTRB(box.Right + S(6), 0, rect.Right - S(6), Height);
            using var f1 = new Font("맑은 고딕", 9.5f, FontStyle.Bold);
            TextRenderer.DrawText(g, Gb(d.Free) + " 여유", f1,
                new Rectangle(txt.X, txt.Y + S(2), txt.Width, txt.Height / 2), c,
                TextFormatFlags.Left | TextFormatFlags.Bottom | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
            using var f2 = new Font("맑은 고딕", 7.5f);
            // A low drive swaps the usage line for a plea to free space, shown in red.
            string sub = low ? "좁아요 - 아래에서 비워 주세요"
                : $"{Gb(d.Total)} 중 {shown * 100:0}% 사용";
            TextRenderer.DrawText(g, sub, f2,
                new Rectangle(txt.X, txt.Y + txt.Height / 2, txt.Width, txt.Height / 2), low ? Red : Sub,
                TextFormatFlags.Left | TextFormatFlags.Top | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);

            // 이 칸의 솟는 숫자
            foreach (var fl2 in Floaters)
                if (fl2.At.X < 0 && (int)fl2.At.Y == i)
                    fl2.At = new PointF(txt.X + S(70), S(2));
        }
        // Floating labels are drawn after every cell so they sit above the gauges.
        DrawFloaters(g);
    }
}

// 자문 대기 안내 이미지 - 분석이 파일을 어떻게 보는지 그림으로
internal sealed class AdviseGuideArt : ArtControl
{
    // ("번호", "하는 일", "왜 그렇게", 색)
    private static readonly (string, string, string, Color)[] Lines =
    {
        ("1", "개인 자리만 봅니다", "다운로드 · 바탕화면 · 영상 · 문서 · 사진", Color.FromArgb(96, 64, 180)),
        ("2", "오래 안 쓴 것을 찾습니다", "안 쓴 기간 + 덩치 + 종류로 점수", Color.FromArgb(96, 64, 180)),
        ("3", "까닭을 한 줄로 적습니다", "\"14개월째 그대로 · 동영상\" 처럼", Accent),
        ("4", "확실한 것만 미리 체크", "빨간 줄이 권고 · 문서는 권고 안 함", Red),
        ("5", "지우기는 휴지통으로", "잘못 지워도 되돌릴 수 있습니다", Green),
        ("🔒", "이 PC 안에서만 봅니다", "파일도 이름도 밖으로 안 갑니다", Color.FromArgb(70, 120, 70)),
    };

    /// <summary>
    /// Starts as true, which means the animated heading and pulsing badges show until the owner
    /// sets it to false.
    /// </summary>
    public bool Working { get; set; } = true;

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        using var fT = new Font("맑은 고딕", 10.5f, FontStyle.Bold);
        using var fN = new Font("맑은 고딕", 9.5f, FontStyle.Bold);
        using var fS = new Font("맑은 고딕", 9f);
        using var fL = new Font("맑은 고딕", 8f, FontStyle.Bold);
        var flags = TextFormatFlags.SingleLine | TextFormatFlags.NoPadding
                  | TextFormatFlags.EndEllipsis;

        // 머리
        string head = Working ? "🧠 분석하는 중입니다" + new string('.', 1 + (int)(T * 2.5) % 3)
                              : "🧠 분석이 하는 일";
        // While working, the dot count goes 1, 2, 3 and repeats, changing 2.5 times per second.
        TextRenderer.DrawText(g, head, fT, new Point(0, 0), Navy, flags);

        // 2열로 배치
        int colW = (Width - S(14)) / 2;
        int rowH = S(34);
        int top = S(24);

        for (int i = 0; i < Lines.Length; i++)
        {
            var (num, bold, sub, col) = Lines[i];
            // Items 0–2 fill the left column and items 3–5 the right, in three rows.
            bool right = i >= 3;
            int row = i % 3;
            int x = (right ? 1 : 0) * (colW + S(14));
            int y = top + row * rowH;

            // 분석 중이면 살아 있는 깜빡임(줄마다 박자가 달라요)
            float live = Working ? (float)(0.45 + 0.55 * Math.Sin(T * 2.4 - i * 0.7)) : 1f;

            int r = S(9);
            var badge = new Rectangle(x, y + S(2), r * 2, r * 2);
            // live ranges from -0.1 to 1, so the alpha stays between about 81 and 230. When not
            // working, live is 1 and the alpha holds at 230.
            using (var bg = new SolidBrush(Color.FromArgb((int)(95 + 135 * live), col)))
                g.FillEllipse(bg, badge);
            TextRenderer.DrawText(g, num, fL, badge, Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            // The text starts S(25) in, clear of the badge, which is S(18) wide at 96 dpi.
            TextRenderer.DrawText(g, bold, fN,
                new Rectangle(x + S(25), y, colW - S(27), S(16)), Navy, flags);
            TextRenderer.DrawText(g, sub, fS,
                new Rectangle(x + S(25), y + S(15), colW - S(27), S(15)), Sub, flags);
        }
    }
}

// 정리 + 휴지통 비우기 버튼
internal sealed class CleanButton : ArtControl
{
    /// <summary>
    /// Set only by the mouse handlers below and read in OnPaint.
    /// </summary>
    private bool _hover, _down;
    /// <summary>
    /// Eased hover lift from 0 to 1, carried between paints.
    /// </summary>
    private float _lift;

    public Color Fill { get; set; } = Accent;
    public bool Hot { get; set; }       // 주목광 - 테두리가 숨 쉬어요
    public bool Working { get; set; }   // 진행 중 - 비활성 톤 + "일하는 중"
    public string SubText { get; set; } = "";

    public CleanButton()
    {
        Cursor = Cursors.Hand;
        MouseEnter += (_, _) => { _hover = true; Invalidate(); };
        // Leaving the button also clears the pressed state, so a drag out of the button does not
        // leave it drawn pressed.
        MouseLeave += (_, _) => { _hover = false; _down = false; Invalidate(); };
        MouseDown += (_, _) => { _down = true; Invalidate(); };
        MouseUp += (_, _) => { _down = false; Invalidate(); };
        // The hand cursor is kept only while the button is enabled.
        EnabledChanged += (_, _) => { Cursor = Enabled ? Cursors.Hand : Cursors.Default; Invalidate(); };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Working counts as inactive for hover, lift, gloss and sheen, even while the control is
        // enabled.
        bool act = Enabled && !Working;

        float target = act && _hover && !_down ? 1f : 0f;
        // Each paint moves 30% of the remaining way toward the target, so the lift settles within
        // a few ticks.
        _lift += (target - _lift) * 0.3f;
        int lift = (int)Math.Round(_lift * S(2));

        // Hovering raises the face by up to S(2), and pressing lowers it by S(1). The smaller
        // width and height leave room for the shadow and glow.
        var rect = new Rectangle(S(3), S(3) - lift + (_down ? S(1) : 0), Width - S(7), Height - S(8));
        int R = S(10);

        // 그림자 - 뜬 만큼 번져요
        using (var p = UiStyle.RoundedRect(new Rectangle(rect.X + S(1), rect.Y + S(3) + lift, rect.Width, rect.Height), R))
        using (var sh = new SolidBrush(Color.FromArgb(act ? (int)(40 + 25 * _lift) : 14, 20, 40, 80)))
            g.FillPath(sh, p);

        // 주목광 - 한 줄이 부드럽게 숨 쉬는 테두리(번쩍이지 않아요)
        if (Hot && act)
        {
            // The outline breathes once every 2π/3.2 ≈ 2 seconds.
            float glow = (float)(0.5 + 0.5 * Math.Sin(T * 3.2));
            for (int k = 3; k >= 1; k--)
            {
                using var p = UiStyle.RoundedRect(Rectangle.Inflate(rect, S(k), S(k)), R + S(k));
                // The alpha is divided by k, so the outermost of the three nested outlines is the
                // faintest.
                using var pn = new Pen(Color.FromArgb((int)((30 + 50 * glow) / k), Amber), S(2));
                g.DrawPath(pn, p);
            }
        }

        // When active the face uses Fill, when working a lighter Fill, and when disabled a fixed
        // grey.
        Color baseC = act ? Fill : Working ? ControlPaint.Light(Fill, 0.30f) : Color.FromArgb(232, 236, 242);
        Color top = act ? ControlPaint.Light(baseC, _hover ? 0.55f : 0.35f) : baseC;
        // Only a press darkens the bottom of the gradient, which makes the button look pushed in.
        Color bot = act && _down ? ControlPaint.Dark(baseC, 0.12f) : baseC;

        using (var p = UiStyle.RoundedRect(rect, R))
        {
            using (var br = new LinearGradientBrush(rect, top, bot, 90f))
                g.FillPath(br, p);
            if (act)   // 위쪽 유리 광택
            {
                var half = new Rectangle(rect.X, rect.Y, rect.Width, rect.Height / 2);
                // The current clip is saved and restored after each clipped fill, so later drawing
                // is not limited to the button shape.
                var clip = g.Clip;
                g.SetClip(p);
                using (var br = new LinearGradientBrush(half,
                    Color.FromArgb(70, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 90f))
                    g.FillRectangle(br, half);
                g.Clip = clip;
            }
            if (act)
            {
                // The sheen crosses the button once every 3 seconds.
                float prog = T % 3f / 3f;
                // The sweep starts S(60) to the left of the face and ends S(60) past its right
                // edge, so it enters and leaves out of sight.
                float x = rect.X - S(60) + prog * (rect.Width + S(120));
                var clip = g.Clip;
                g.SetClip(p);
                using (var br = new LinearGradientBrush(new RectangleF(x - S(30), rect.Y, S(60), rect.Height),
                    Color.FromArgb(0, 255, 255, 255), Color.FromArgb(90, 255, 255, 255), 0f)
                { Blend = new Blend { Factors = new[] { 0f, 1f, 0f }, Positions = new[] { 0f, .5f, 1f } } })
                    g.FillPolygon(br, new[] { new PointF(x - S(20), rect.Bottom), new PointF(x + S(5), rect.Y),
                                              new PointF(x + S(30), rect.Y), new PointF(x + S(5), rect.Bottom) });
                g.Clip = clip;
            }
            using var pn = new Pen(act ? ControlPaint.Dark(baseC, 0.08f) : Color.FromArgb(214, 220, 228), 1f);
            g.DrawPath(pn, p);
        }

        // 글자 - 제목 + 한 줄 설명
        var fg = act ? Color.White : Working ? Color.White : Color.FromArgb(150, 160, 175);
        // While working, the subtitle is replaced by "일하는 중" with one to three dots cycling three
        // times per second.
        string sub = Working ? "일하는 중" + new string('.', 1 + (int)(T * 3) % 3) : SubText;
        var flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine
                  | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;
        // With no subtitle, the title alone is centred on the face.
        if (sub.Length == 0)
        {
            using var f = new Font("맑은 고딕", 10f, FontStyle.Bold);
            TextRenderer.DrawText(g, Text, f, rect, fg, flags | TextFormatFlags.VerticalCenter);
        }
        else
        {
            // Otherwise the title sits at the bottom of the upper half and the subtitle at the top
            // of the lower half.
            int h1 = rect.Height / 2;
            using var f1 = new Font("맑은 고딕", 9.5f, FontStyle.Bold);
            TextRenderer.DrawText(g, Text, f1,
                new Rectangle(rect.X, rect.Y + S(3), rect.Width, h1), fg, flags | TextFormatFlags.Bottom);
            // Subtitle text is bold and nearly opaque white only when the button is active.
            using var f2 = new Font("맑은 고딕", 8.5f, act ? FontStyle.Bold : FontStyle.Regular);
            TextRenderer.DrawText(g, sub, f2,
                new Rectangle(rect.X, rect.Y + h1 + S(1), rect.Width, h1 - S(3)),
                act ? Color.FromArgb(235, 255, 255, 255) : fg, flags | TextFormatFlags.Top);
        }
    }
}
