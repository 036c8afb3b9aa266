using System.Drawing.Drawing2D;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 디스크 정리 창 오른쪽의 원판 그림 — 드라이브 하나를 원판으로 그려
/// 쓴 곳·빈 곳과, 정리 단추마다 비울 수 있는 몫(Slices)을 제 색으로 보여 준다.
/// 부모 타이머가 Step 으로 돌린다.
/// </summary>
public sealed class DiskPlatterArt : Control
{
    int Dpi => UiStyle.DpiOr96(this);

    /// <summary>비울 수 있는 몫 하나 — 이름, 양, 단추 색.</summary>
    public sealed class Slice
    {
        public string Name { get; }
        public long Bytes { get; }
        public Color Color { get; }
        public Slice(string name, long bytes, Color color) { Name = name ?? ""; Bytes = bytes; Color = color; }
    }

    private static readonly Color Navy = Color.FromArgb(26, 43, 76);
    private static readonly Color Sub = Color.FromArgb(110, 120, 135);
    private static readonly Color Green = Color.FromArgb(46, 160, 90);
    private static readonly Color Used = Color.FromArgb(120, 136, 160);

    private float _t;

    public string Drive { get; set; } = "C:";
    public long Total { get; set; }
    public long Free { get; set; }
    public List<Slice> Slices { get; set; } = new();
    /// <summary>원판 아래 한 줄(디스크 종류 등).</summary>
    public string Info { get; set; } = "";

    public DiskPlatterArt()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
               | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
    }

    public void Step(float dt)
    {
        _t += dt;
        Invalidate();
    }

    private int S(float v) => (int)(v * Dpi / 96f);

    private static string Gb(long b)
        => b >= 1024L * 1024 * 1024 * 1024 ? $"{(double)b / (1024L * 1024 * 1024 * 1024):0.0}TB"
         : b >= 1024L * 1024 * 1024 ? $"{(double)b / (1024L * 1024 * 1024):0.#}GB"
         : $"{(double)b / (1024 * 1024):0}MB";

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        if (Width < S(60) || Height < S(80)) return;

        using (var tf = new Font("맑은 고딕", 10f, FontStyle.Bold))
            TextRenderer.DrawText(g, Drive + " 드라이브", tf, new Point(S(4), S(2)), Navy);

        var slices = Slices ?? new List<Slice>();
        long reclaim = slices.Sum(s => Math.Max(0, s.Bytes));
        int legendH = S(18) * Math.Min(slices.Count, 5) + S(40);
        int size = Math.Max(S(40), Math.Min(Width - S(16), Height - S(28) - legendH));
        var box = new RectangleF((Width - size) / 2f, S(28), size, size);

        // 원판 — 금속 바탕에 천천히 도는 빛줄기
        using (var disc = new LinearGradientBrush(box, Color.FromArgb(236, 240, 246), Color.FromArgb(196, 204, 216), 45f))
            g.FillEllipse(disc, box);
        using (var clip = new GraphicsPath())
        {
            clip.AddEllipse(box);
            var st = g.Save();
            g.SetClip(clip);
            float ang = _t * 40f % 360f;
            using (var sheen = new SolidBrush(Color.FromArgb(60, 255, 255, 255)))
                g.FillPie(sheen, box.X, box.Y, box.Width, box.Height, ang, 25);
            g.Restore(st);
        }

        // 바깥 고리: 쓴 곳(회색) · 그중 비울 수 있는 몫(단추 색) · 빈 곳(초록)
        float th = Math.Max(S(6), size / 9f);
        var ring = RectangleF.Inflate(box, -th / 2, -th / 2);
        double total = Math.Max(1, Total);
        float usedSweep = Total > 0 ? (float)(360 * Math.Min(1.0, (Total - Free) / total)) : 0f;
        using (var freePen = new Pen(Color.FromArgb(90, Green), th)) g.DrawEllipse(freePen, ring);
        if (usedSweep > 0)
            using (var usedPen = new Pen(Used, th)) g.DrawArc(usedPen, ring, -90, usedSweep);
        // 비울 몫은 쓴 곳의 끝에서 거꾸로 쌓는다 — 비우면 그만큼이 빈 곳이 된다는 뜻
        float at = -90 + usedSweep;
        foreach (var s in slices)
        {
            if (s.Bytes <= 0 || Total <= 0) continue;
            float sw = (float)(360 * Math.Min(1.0, s.Bytes / total));
            sw = Math.Max(sw, 2f);
            at -= sw;
            float pulse = 0.75f + 0.25f * (float)Math.Sin(_t * 3);
            using var sp = new Pen(Color.FromArgb((int)(255 * pulse), s.Color), th);
            g.DrawArc(sp, ring, at, sw);
        }

        // 가운데 축과 비울 수 있는 양
        float hub = size * 0.34f;
        var hubR = new RectangleF(box.X + (size - hub) / 2, box.Y + (size - hub) / 2, hub, hub);
        using (var hb = new SolidBrush(Color.White)) g.FillEllipse(hb, hubR);
        using (var hp = new Pen(Color.FromArgb(205, 214, 228), 1f)) g.DrawEllipse(hp, hubR);
        using (var hf = new Font("맑은 고딕", 8.5f, FontStyle.Bold))
            TextRenderer.DrawText(g, reclaim > 0 ? Gb(reclaim) : Total > 0 ? Gb(Free) : "…", hf, Rectangle.Round(hubR),
                reclaim > 0 ? Navy : Green, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

        // 아래: 여유 · 정보 · 몫 목록
        int y = (int)box.Bottom + S(6);
        using var f = new Font("맑은 고딕", 8.5f);
        using var fb = new Font("맑은 고딕", 8.5f, FontStyle.Bold);
        if (Total > 0)
        {
            TextRenderer.DrawText(g, $"{Gb(Total)} 중 {Gb(Free)} 여유", fb, new Rectangle(0, y, Width, S(18)), Navy,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis);
            y += S(18);
        }
        if (!string.IsNullOrEmpty(Info))
        {
            TextRenderer.DrawText(g, Info, f, new Rectangle(0, y, Width, S(18)), Sub,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis);
            y += S(20);
        }
        foreach (var s in slices.Take(5))
        {
            using (var db = new SolidBrush(s.Color)) g.FillEllipse(db, S(8), y + S(4), S(9), S(9));
            TextRenderer.DrawText(g, s.Name, f, new Rectangle(S(22), y, Width - S(90), S(18)), Navy, TextFormatFlags.EndEllipsis);
            TextRenderer.DrawText(g, Gb(s.Bytes), fb, new Rectangle(Width - S(70), y, S(66), S(18)), Navy, TextFormatFlags.Right);
            y += S(18);
        }
    }
}
