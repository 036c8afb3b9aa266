namespace Dalvavel.Admin;

/// <summary>
/// 가맹점 목록 위 표시줄 — 명의변경 신청이 들어온 지점을 고르면 옛 정보 → 새 정보의 차이를 줄마다 보여 준다.
/// 차이가 없거나 null 이면 숨는다. 폭은 부모가 정하고, 높이는 줄 수에 맞춘다.
/// </summary>
public sealed class OwnershipDiffBar : Control
{
    int Dpi => Dalvavel.UI.Forms.UiStyle.DpiOr96(this);

    private static readonly Color Fill = Color.FromArgb(255, 248, 232);
    private static readonly Color Edge = Color.FromArgb(240, 200, 120);
    private static readonly Color Ink = Color.FromArgb(26, 43, 76);
    private static readonly Color Old = Color.FromArgb(140, 140, 150);
    private static readonly Color New = Color.FromArgb(200, 100, 0);

    private List<(string Label, string Old, string New)> _rows = new();

    private int S(int v) => (int)(v * Dpi / 96f);

    public OwnershipDiffBar()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Visible = false;
        Height = S(34);
    }

    /// <summary>차이를 보인다. null 이나 빈 목록이면 숨긴다.</summary>
    public void Show(List<(string Label, string Old, string New)>? diff)
    {
        _rows = diff ?? new();
        Height = S(34) + S(22) * _rows.Count;
        Visible = _rows.Count > 0;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Fill);
        using (var pen = new Pen(Edge)) g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        using var fb = new Font("맑은 고딕", 9.5f, FontStyle.Bold);
        using var f = new Font("맑은 고딕", 9f);
        TextRenderer.DrawText(g, $"📝 명의변경 신청 — 바뀌는 곳 {_rows.Count}개 (옛 → 새)", fb, new Point(S(10), S(8)), Ink);
        int y = S(32), labW = S(90), half = Math.Max(S(120), (Width - S(20) - labW) / 2);
        foreach (var (label, oldV, newV) in _rows)
        {
            TextRenderer.DrawText(g, label, fb, new Rectangle(S(14), y, labW, S(20)), Ink, TextFormatFlags.EndEllipsis);
            TextRenderer.DrawText(g, oldV.Length > 0 ? oldV : "(없음)", f, new Rectangle(S(14) + labW, y, half - S(24), S(20)), Old,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(g, "→", fb, new Rectangle(S(14) + labW + half - S(22), y, S(20), S(20)), New, TextFormatFlags.HorizontalCenter);
            TextRenderer.DrawText(g, newV.Length > 0 ? newV : "(없음)", fb, new Rectangle(S(14) + labW + half, y, half - S(10), S(20)), New,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            y += S(22);
        }
    }
}
