using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 새 버전 받기·설치 진행 카드. 짙은 네이비 배경 + 은은한 그로우, 판 번호(이전 → 새),
/// 진행 막대와 상태 한 줄, 단계(받기 · 설치 · 다시 시작), 아래 안내 한 줄.
/// 다른 카드들이 쓰는 둥근 사각형(Rounded)·그로우(Glow) 그리기도 여기 있다.
/// </summary>
public sealed class UpdateProgressCard : Form
{
    int Dpi => UiStyle.DpiOr96(this);

    private static readonly Color Cyan = Color.FromArgb(34, 211, 238);
    private static readonly Color Blue = Color.FromArgb(59, 130, 246);
    private static readonly Color Violet = Color.FromArgb(167, 139, 250);
    private const int BaseW = 560;
    private static readonly string[] Steps = { "받기", "설치", "다시 시작" };

    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly Timer _tick = new() { Interval = 33 };
    private Point? _dragFrom;
    private float _shown;   // 막대가 따라가는 값(부드럽게)

    private string _title = "", _from = "", _to = "", _status = "", _foot = "", _left = "", _right = "";
    private int _phase, _percent;
    private bool _showSteps = true;

    public string Title { get => _title; set { _title = value ?? ""; Invalidate(); } }
    public string FromVer { get => _from; set { _from = value ?? ""; Invalidate(); } }
    public string ToVer { get => _to; set { _to = value ?? ""; Invalidate(); } }
    /// <summary>0=받기 1=설치 2=다시 시작.</summary>
    public int Phase { get => _phase; set { _phase = Math.Max(0, Math.Min(Steps.Length - 1, value)); Invalidate(); } }
    public int Percent { get => _percent; set { _percent = Math.Max(0, Math.Min(100, value)); Invalidate(); } }
    public string Status { get => _status; set { _status = value ?? ""; Invalidate(); } }
    public bool ShowSteps { get => _showSteps; set { _showSteps = value; Invalidate(); } }
    public string FootNote { get => _foot; set { _foot = value ?? ""; Invalidate(); } }
    /// <summary>막대 아래 왼쪽(예: 받은 양).</summary>
    public string DetailLeft { get => _left; set { _left = value ?? ""; Invalidate(); } }
    /// <summary>막대 아래 오른쪽(예: 남은 시간·MB).</summary>
    public string DetailRight { get => _right; set { _right = value ?? ""; Invalidate(); } }
    /// <summary>소유 창 없이 띄울 때 가운데를 맞출 창(숨겨져 있어도 그 자리).</summary>
    public Form? CenterHost { get; set; }

    public UpdateProgressCard()
    {
        Text = "맵토리 업데이트";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        DoubleBuffered = true;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        BackColor = Color.FromArgb(8, 15, 36);
        AutoScaleMode = AutoScaleMode.None;

        _tick.Tick += (_, _) => Invalidate();
        // 끌어서 옮긴다 — 닫기 단추는 없다(끝나면 부른 쪽이 닫는다)
        MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) _dragFrom = e.Location; };
        MouseMove += (_, e) => { if (_dragFrom is Point o) Location = new Point(Left + e.X - o.X, Top + e.Y - o.Y); };
        MouseUp += (_, _) => _dragFrom = null;
    }

    protected override CreateParams CreateParams
    {
        get { var cp = base.CreateParams; cp.ClassStyle |= 0x00020000; return cp; }   // CS_DROPSHADOW
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        float dpi = Dpi / 96f;
        int w = (int)(BaseW * dpi), h = (int)(300 * dpi);
        Size = new Size(w, h);
        using (var path = Rounded(new RectangleF(0, 0, w, h), 20 * dpi))
            Region = new Region(path);
        // 소유 창(또는 CenterHost) 가운데, 없으면 화면 가운데
        var host = Owner ?? CenterHost;
        Rectangle area = host is not null && host.Width > 0
            ? host.Bounds
            : (Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1920, 1080));
        Location = new Point(area.Left + Math.Max(0, (area.Width - w) / 2), area.Top + Math.Max(0, (area.Height - h) / 2));
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        _tick.Start();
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
        float dpi = Dpi / 96f;
        float t = (float)_clock.Elapsed.TotalSeconds;

        using (var bg = new LinearGradientBrush(new Rectangle(0, 0, Width, Height),
            Color.FromArgb(14, 26, 58), Color.FromArgb(8, 15, 36), 90f))
            g.FillRectangle(bg, 0, 0, Width, Height);
        Glow(g, Width * (0.18f + 0.05f * (float)Math.Sin(t * 0.5f)), Height * 0.3f, 200 * dpi, Color.FromArgb(70, Blue));
        Glow(g, Width * (0.86f + 0.04f * (float)Math.Cos(t * 0.45f)), Height * 0.8f, 170 * dpi, Color.FromArgb(55, Violet));
        using (var p = Rounded(new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f), 20 * dpi))
        using (var pen = new Pen(Color.FromArgb(34, 255, 255, 255), 1f))
            g.DrawPath(pen, p);

        // ── 도는 링 + 제목 ──
        float cx = 48 * dpi, cy = 46 * dpi, ringR = 18 * dpi;
        using (var soft = new Pen(Color.FromArgb(40, 255, 255, 255), 3.5f * dpi))
            g.DrawEllipse(soft, cx - ringR, cy - ringR, ringR * 2, ringR * 2);
        float sweep = (t * 120) % 360f;
        using (var rb = new LinearGradientBrush(new RectangleF(cx - ringR, cy - ringR, ringR * 2, ringR * 2), Cyan, Violet, sweep))
        using (var spin = new Pen(rb, 3.5f * dpi) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            g.DrawArc(spin, cx - ringR, cy - ringR, ringR * 2, ringR * 2, sweep, 130);
        using (var f = new Font("맑은 고딕", 14f, FontStyle.Bold))
            g.DrawString(_title, f, Brushes.White, 80 * dpi, 22 * dpi);

        // 판 번호 칩: 이전 → 새 (이전이 비면 새 판만)
        float x = 82 * dpi;
        using (var cf = new Font("맑은 고딕", 8.5f, FontStyle.Bold))
        {
            if (_from.Length > 0)
            {
                x = Chip(g, cf, "v" + _from, x, 52 * dpi, Color.FromArgb(40, 255, 255, 255), Color.FromArgb(190, 200, 225), dpi);
                using var ab = new SolidBrush(Color.FromArgb(126, 146, 186));
                g.DrawString("→", cf, ab, x + 4 * dpi, 54 * dpi);
                x += 20 * dpi;
            }
            if (_to.Length > 0)
                Chip(g, cf, "v" + _to, x, 52 * dpi, Color.FromArgb(50, Cyan), Color.FromArgb(165, 243, 252), dpi);
        }

        // ── 상태 + 퍼센트 ──
        float y = 100 * dpi;
        using (var f = new Font("맑은 고딕", 10.5f, FontStyle.Bold))
        using (var sb = new SolidBrush(Color.FromArgb(222, 230, 248)))
            g.DrawString(_status, f, sb, 34 * dpi, y);
        using (var f = new Font("Segoe UI", 12f, FontStyle.Bold))
        {
            string pc = _percent + "%";
            var sz = g.MeasureString(pc, f);
            g.DrawString(pc, f, Brushes.White, Width - 34 * dpi - sz.Width, y - 3 * dpi);
        }

        // ── 진행 막대 ──
        _shown += (_percent - _shown) * 0.15f;
        var bar = new RectangleF(36 * dpi, y + 30 * dpi, Width - 72 * dpi, 10 * dpi);
        using (var bp = Rounded(bar, bar.Height / 2))
        using (var bb = new SolidBrush(Color.FromArgb(26, 255, 255, 255)))
            g.FillPath(bb, bp);
        float bw = bar.Width * _shown / 100f;
        if (bw > bar.Height)
        {
            using var fp = Rounded(new RectangleF(bar.X, bar.Y, bw, bar.Height), bar.Height / 2);
            using var fb = new LinearGradientBrush(new RectangleF(bar.X - 1, bar.Y, bar.Width + 2, bar.Height), Cyan, Violet, 0f)
            { InterpolationColors = new ColorBlend { Colors = new[] { Cyan, Blue, Violet }, Positions = new[] { 0f, 0.5f, 1f } } };
            g.FillPath(fb, fp);
            Glow(g, bar.X + bw - bar.Height / 2, bar.Y + bar.Height / 2, 14 * dpi, Color.FromArgb(140, Violet));
        }
        using (var f = new Font("맑은 고딕", 8.8f))
        using (var db = new SolidBrush(Color.FromArgb(126, 146, 186)))
        {
            g.DrawString(_left, f, db, bar.X - 2 * dpi, bar.Bottom + 6 * dpi);
            var rs = g.MeasureString(_right, f);
            g.DrawString(_right, f, db, bar.Right - rs.Width + 2 * dpi, bar.Bottom + 6 * dpi);
        }

        // ── 단계 ──
        if (_showSteps)
        {
            float sy = bar.Bottom + 40 * dpi, sx = bar.X, stepW = bar.Width / Steps.Length;
            using var f = new Font("맑은 고딕", 9f, FontStyle.Bold);
            for (int i = 0; i < Steps.Length; i++)
            {
                bool done = i < _phase, now = i == _phase;
                var dot = new RectangleF(sx + i * stepW, sy, 18 * dpi, 18 * dpi);
                using (var db = new SolidBrush(done ? Color.FromArgb(46, 160, 90) : now ? Blue : Color.FromArgb(40, 255, 255, 255)))
                    g.FillEllipse(db, dot);
                if (now) Glow(g, dot.X + dot.Width / 2, dot.Y + dot.Height / 2, 16 * dpi, Color.FromArgb(90, Cyan));
                using var tb = new SolidBrush(done || now ? Color.White : Color.FromArgb(126, 146, 186));
                g.DrawString(done ? "✓" : (i + 1).ToString(), f, Brushes.White, dot.X + 4 * dpi, dot.Y + 1 * dpi);
                g.DrawString(Steps[i], f, tb, dot.Right + 6 * dpi, dot.Y + 1 * dpi);
            }
        }

        // ── 안내 ──
        using (var f = new Font("맑은 고딕", 8.5f))
        using (var nb = new SolidBrush(Color.FromArgb(126, 146, 186)))
            g.DrawString(_foot, f, nb, new RectangleF(34 * dpi, Height - 46 * dpi, Width - 68 * dpi, 36 * dpi));
    }

    private static float Chip(Graphics g, Font f, string text, float x, float y, Color fill, Color ink, float dpi)
    {
        var sz = g.MeasureString(text, f);
        var r = new RectangleF(x, y, sz.Width + 14 * dpi, 20 * dpi);
        using (var p = Rounded(r, r.Height / 2))
        using (var b = new SolidBrush(fill))
            g.FillPath(b, p);
        using (var tb = new SolidBrush(ink))
            g.DrawString(text, f, tb, r.X + 7 * dpi, r.Y + (r.Height - sz.Height) / 2);
        return r.Right;
    }

    /// <summary>모서리가 둥근 사각형 경로. 반지름은 짧은 변의 절반을 넘지 않는다.</summary>
    public static GraphicsPath Rounded(RectangleF r, float radius)
    {
        var path = new GraphicsPath();
        float d = Math.Min(radius * 2, Math.Min(r.Width, r.Height));
        if (d <= 0.5f) { path.AddRectangle(r); return path; }
        path.AddArc(r.X, r.Y, d, d, 180, 90);
        path.AddArc(r.Right - d, r.Y, d, d, 270, 90);
        path.AddArc(r.Right - d, r.Bottom - d, d, d, 0, 90);
        path.AddArc(r.X, r.Bottom - d, d, d, 90, 90);
        path.CloseFigure();
        return path;
    }

    /// <summary>(cx, cy) 둘레 반지름 r 의 은은한 빛 — 가운데 color 에서 바깥은 투명으로.</summary>
    public static void Glow(Graphics g, float cx, float cy, float r, Color color)
    {
        if (r < 1f) return;
        using var path = new GraphicsPath();
        path.AddEllipse(cx - r, cy - r, r * 2, r * 2);
        using var brush = new PathGradientBrush(path)
        {
            CenterPoint = new PointF(cx, cy),
            CenterColor = color,
            SurroundColors = new[] { Color.FromArgb(0, color) },
        };
        g.FillPath(brush, path);
    }
}
