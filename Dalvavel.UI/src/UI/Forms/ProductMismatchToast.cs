namespace Dalvavel.UI.Forms;

/// <summary>
/// 업데이터에 골라진 제품이 우리 모델과 다를 때 화면 오른쪽 아래에 뜨는 알림 —
/// 맞는 제품(want)과 업데이터에 골라진 제품(actual)을 나란히 보이고, 업데이터에서 다시 고르게 한다. 누르면 닫힌다.
/// </summary>
public sealed class ProductMismatchToast : CornerToast
{
    private static readonly Color Red = Color.FromArgb(216, 67, 21);

    private readonly string _want;
    private readonly string _actual;

    public ProductMismatchToast(string? want, string actual) : base("업데이터의 제품이 다릅니다")
    {
        _want = (want ?? "").Trim();
        _actual = (actual ?? "").Trim();
        Cursor = Cursors.Hand;
        Click += (_, _) => Close();
    }

    /// <summary>owner 가 있는 화면의 오른쪽 아래에 띄운다.</summary>
    public void ShowAtCorner(Form? owner)
    {
        PlaceAtCorner(owner, new Size(S(420), S(172)));
        Show();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        PaintFrame(g, Red);

        int x = S(22), y = S(16), w = Width - x - S(18);
        using (var tf = new Font("맑은 고딕", 11.5f, FontStyle.Bold))
            TextRenderer.DrawText(g, "⚠  업데이터에 다른 제품이 골라졌습니다", tf, new Rectangle(x, y, w, S(28)), Navy,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        y += S(36);

        using var f = new Font("맑은 고딕", 9.5f);
        using var fb = new Font("맑은 고딕", 9.5f, FontStyle.Bold);
        void Row(string icon, string key, string val, Color c)
        {
            TextRenderer.DrawText(g, icon, f, new Rectangle(x, y, S(24), S(22)), c, TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(g, key, fb, new Rectangle(x + S(26), y, S(110), S(22)), Navy, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(g, val.Length > 0 ? val : "(모름)", fb, new Rectangle(x + S(138), y, w - S(138), S(22)), c,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            y += S(26);
        }
        Row("✔", "맞는 제품", _want, UiStyle.Success);
        Row("✖", "골라진 제품", _actual, Red);
        y += S(6);
        TextRenderer.DrawText(g, "업데이터 화면에서 맞는 제품을 다시 골라 주세요.", f, new Rectangle(x, y, w, S(22)), Ink,
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

        using var nf = new Font("맑은 고딕", 8f);
        TextRenderer.DrawText(g, "눌러서 닫기", nf, new Rectangle(x, Height - S(24), w, S(18)), Sub, TextFormatFlags.Right);
    }
}
