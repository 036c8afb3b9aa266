using System.Drawing.Drawing2D;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 꽂은 카드가 기기에 안 맞을 수 있을 때 화면 오른쪽 아래에 뜨는 주의 알림 —
/// 제목, 이름표 한 줄(예: "꽂은 메모리 · 64GB exFAT"), 그 아래 설명. 누르면 닫힌다.
/// </summary>
public sealed class SlowCardToast : Form
{
    private static readonly Color Amber = Color.FromArgb(230, 150, 20);
    private static readonly Color Navy = Color.FromArgb(26, 43, 76);
    private static readonly Color Sub = Color.FromArgb(110, 120, 135);
    private static readonly Color Ink = Color.FromArgb(60, 70, 85);
    private static readonly Color Edge = Color.FromArgb(205, 214, 228);

    private readonly string _title;
    private readonly string _chip;
    private readonly string _value;
    private readonly string _body;

    private int S(int v) => (int)(v * this.CurrentDpi / 96f);

    public SlowCardToast(string title, string chip, string value, string body)
    {
        _title = title ?? "";
        _chip = chip ?? "";
        _value = value ?? "";
        _body = body ?? "";
        Text = _title;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = Color.White;
        AutoScaleMode = AutoScaleMode.None;
        Cursor = Cursors.Hand;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        Click += (_, _) => Close();
    }

    protected override bool ShowWithoutActivation => true;   // 하던 일을 빼앗지 않는다

    protected override CreateParams CreateParams
    {
        get { var cp = base.CreateParams; cp.ClassStyle |= 0x00020000; return cp; }   // CS_DROPSHADOW
    }

    /// <summary>owner 가 있는 화면의 오른쪽 아래에 띄운다.</summary>
    public void ShowAtCorner(Form? owner)
    {
        int w = S(470);
        int h = S(16) + S(30) + S(30) + S(8) + BodyHeight(w) + S(34);
        Size = new Size(w, h);
        var area = owner != null && !owner.IsDisposed ? Screen.FromControl(owner).WorkingArea
                 : Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1920, 1080);
        Location = new Point(area.Right - Width - S(16), area.Bottom - Height - S(16));
        using (var p = UpdateProgressCard.Rounded(new RectangleF(0, 0, Width, Height), S(14)))
            Region = new Region(p);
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
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Color.White);
        using (var p = UpdateProgressCard.Rounded(new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f), S(14)))
        using (var pen = new Pen(Edge, 1.2f))
            g.DrawPath(pen, p);
        using (var band = new SolidBrush(Amber))
            g.FillRectangle(band, 0, 0, S(6), Height);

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
