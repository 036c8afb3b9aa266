using System.Drawing.Drawing2D;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 화면 오른쪽 아래에 뜨는 알림창의 공용 틀 — 창틀 없는 흰 창, 그림자, 둥근 모서리와 가는 테두리, 왼쪽 색 띠.
/// 포커스를 빼앗지 않고 맨 위에 뜬다.
/// </summary>
public abstract class CornerToast : Form
{
    protected static readonly Color Navy = Color.FromArgb(26, 43, 76);
    protected static readonly Color Sub = Color.FromArgb(110, 120, 135);
    protected static readonly Color Ink = Color.FromArgb(60, 70, 85);
    protected static readonly Color Edge = Color.FromArgb(205, 214, 228);

    protected virtual int S(int v) => (int)(v * this.CurrentDpi / 96f);

    protected CornerToast(string text)
    {
        Text = text;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = Color.White;
        AutoScaleMode = AutoScaleMode.None;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
    }

    protected override bool ShowWithoutActivation => true;   // 하던 일을 빼앗지 않는다

    protected override CreateParams CreateParams
    {
        get { var cp = base.CreateParams; cp.ClassStyle |= 0x00020000; return cp; }   // CS_DROPSHADOW
    }

    /// <summary>size 로 맞춰 owner 가 있는 화면의 오른쪽 아래에 앉히고 모서리를 둥글게 깎는다.</summary>
    protected void PlaceAtCorner(Form? owner, Size size)
    {
        Size = size;
        var area = owner != null && !owner.IsDisposed ? Screen.FromControl(owner).WorkingArea
                 : Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1920, 1080);
        Location = new Point(area.Right - Width - S(16), area.Bottom - Height - S(16));
        using var p = UpdateProgressCard.Rounded(new RectangleF(0, 0, Width, Height), S(14));
        Region = new Region(p);
    }

    /// <summary>흰 바탕, 둥근 테두리, 왼쪽 band 색 띠.</summary>
    protected void PaintFrame(Graphics g, Color band)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Color.White);
        using (var p = UpdateProgressCard.Rounded(new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f), S(14)))
        using (var pen = new Pen(Edge, 1.2f))
            g.DrawPath(pen, p);
        using (var b = new SolidBrush(band))
            g.FillRectangle(b, 0, 0, S(6), Height);
    }
}
