namespace Dalvavel.UI.Forms;

/// <summary>
/// 꽂은 카드가 기기에 안 맞을 수 있을 때 화면 오른쪽 아래에 뜨는 주의 알림 —
/// 제목, 이름표 한 줄(예: "꽂은 메모리 · 64GB exFAT"), 그 아래 설명. 누르면 닫힌다.
/// </summary>
public sealed class SlowCardToast : CornerToast
{
    private static readonly Color Amber = Color.FromArgb(230, 150, 20);

    private readonly string _title;
    private readonly string _chip;
    private readonly string _value;
    private readonly string _body;

    public SlowCardToast(string title, string chip, string value, string body) : base(title ?? "")
    {
        _title = title ?? "";
        _chip = chip ?? "";
        _value = value ?? "";
        _body = body ?? "";
        Cursor = Cursors.Hand;
        Click += (_, _) => Close();
    }

    /// <summary>owner 가 있는 화면의 오른쪽 아래에 띄운다.</summary>
    public void ShowAtCorner(Form? owner)
    {
        int w = S(470);
        int h = S(16) + S(30) + S(30) + S(8) + BodyHeight(w) + S(34);
        PlaceAtCorner(owner, new Size(w, h));
        Show();
    }

    private int BodyHeight(int w)
    {
        using var f = new Font("맑은 고딕", 9.5f);
        return TextRenderer.MeasureText(_body, f, new Size(w - S(40), 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        PaintFrame(g, Amber);

        int x = S(22), y = S(16), w = Width - x - S(18);
        using (var tf = new Font("맑은 고딕", 11.5f, FontStyle.Bold))
            TextRenderer.DrawText(g, _title, tf, new Rectangle(x, y, w, S(28)), Navy, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        y += S(30);

        // 이름표: 옅은 주황 알약 안에 "이름  값".
        using var fb = new Font("맑은 고딕", 9.5f, FontStyle.Bold);
        using var f = new Font("맑은 고딕", 9.5f);
        int kw = TextRenderer.MeasureText(_chip, fb).Width;
        int vw = TextRenderer.MeasureText(_value, fb).Width;
        var pill = new Rectangle(x - S(2), y, Math.Min(w, kw + vw + S(28)), S(26));
        using (var pp = UpdateProgressCard.Rounded(pill, S(13)))
        {
            using (var pb = new SolidBrush(Color.FromArgb(30, Amber))) g.FillPath(pb, pp);
            using (var pl = new Pen(Color.FromArgb(120, Amber), 1f)) g.DrawPath(pl, pp);
        }
        TextRenderer.DrawText(g, _chip, f, new Rectangle(pill.X + S(10), pill.Y, kw, pill.Height), Sub,
            TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        TextRenderer.DrawText(g, _value, fb, new Rectangle(pill.X + S(14) + kw, pill.Y, pill.Width - kw - S(18), pill.Height), Navy,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        y += S(38);

        TextRenderer.DrawText(g, _body, f, new Rectangle(x, y, w, Height - y - S(28)), Ink, TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);

        using var nf = new Font("맑은 고딕", 8f);
        TextRenderer.DrawText(g, "눌러서 닫기", nf, new Rectangle(x, Height - S(24), w, S(18)), Sub, TextFormatFlags.Right);
    }
}
