using System.Drawing.Drawing2D;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 정리 단추 아래 가는 막대 — 비울 수 있는 양을 모두가 같은 잣대(Max)로 보여 준다.
/// 재는 중(Busy)에는 빛이 흘러가는 막대가 된다. 부모 타이머가 Step 으로 움직인다.
/// </summary>
public sealed class SizeBar : Control
{
    private static readonly Color Track = Color.FromArgb(226, 232, 240);
    private static readonly Color Fill = Color.FromArgb(26, 111, 209);
    private static readonly Color Big = Color.FromArgb(230, 150, 20);

    private float _t;
    private float _shown;   // 그려진 비율(목표를 천천히 따라간다)
    private bool _busy = true;
    private long _max = 1L << 30;

    /// <summary>재는 중. 처음에는 아직 재지 않았으니 true.</summary>
    public bool Busy { get => _busy; set { _busy = value; Invalidate(); } }

    /// <summary>마지막으로 잰 양(바이트).</summary>
    public long Bytes { get; private set; }

    /// <summary>막대 끝에 해당하는 양 — 같은 화면의 막대들이 같은 값을 쓴다.</summary>
    public long Max { get => _max; set { _max = Math.Max(1, value); Invalidate(); } }

    public SizeBar()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
               | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
    }

    public void SetBytes(long bytes)
    {
        Bytes = Math.Max(0, bytes);
        Invalidate();
    }

    public void Step(float dt)
    {
        _t += dt;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var r = new RectangleF(0, 0, Width - 1, Height - 1);
        if (r.Width <= 1 || r.Height <= 0) return;
        float rad = r.Height / 2;
        using (var tp = UpdateProgressCard.Rounded(r, rad))
        using (var tb = new SolidBrush(Track))
            g.FillPath(tb, tp);

        if (_busy)
        {
            // 재는 중 — 막대 폭의 30% 빛이 왼쪽에서 오른쪽으로 흐른다
            float seg = r.Width * 0.3f;
            float x = (_t * 0.6f % 1f) * (r.Width + seg) - seg;
            var s = RectangleF.Intersect(r, new RectangleF(x, 0, seg, r.Height));
            if (s.Width > 1)
            {
                using var sp = UpdateProgressCard.Rounded(s, rad);
                using var sb = new LinearGradientBrush(new RectangleF(x - 1, 0, seg + 2, r.Height),
                    Color.FromArgb(0, Fill), Color.FromArgb(200, Fill), 0f);
                g.FillPath(sb, sp);
            }
            return;
        }

        float want = (float)Math.Min(1.0, (double)Bytes / _max);
        _shown += (want - _shown) * 0.2f;
        float w = r.Width * _shown;
        if (Bytes > 0) w = Math.Max(w, r.Height);   // 조금이라도 있으면 점은 보인다
        if (w < 1) return;
        using var fp = UpdateProgressCard.Rounded(new RectangleF(0, 0, w, r.Height), rad);
        using var fb = new SolidBrush(Bytes >= 1L << 30 ? Big : Fill);   // 1GB 넘으면 눈에 띄게
        g.FillPath(fb, fp);
    }
}
