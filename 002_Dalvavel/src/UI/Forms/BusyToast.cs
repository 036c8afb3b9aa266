using System.Drawing.Drawing2D;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 몇 초 걸리는 일을 하는 동안 화면 오른쪽 아래에 떠 있는 알림 — 제목, 한두 줄 안내, 도는 표시.
/// 닫는 단추는 없다: 일을 시킨 쪽이 끝나면 Close 한다. 안내는 SetText 로 바꾼다.
/// </summary>
public sealed class BusyToast : Form
{
    private static readonly Color Navy = Color.FromArgb(26, 43, 76);
    private static readonly Color Ink = Color.FromArgb(60, 70, 85);
    private static readonly Color Edge = Color.FromArgb(205, 214, 228);
    private static readonly Color Track = Color.FromArgb(226, 235, 246);

    private readonly string _title;
    private string _text;
    private readonly Timer _spin = new() { Interval = 50 };
    private readonly DateTime _began = DateTime.Now;
    private Form? _owner;

    private int S(int v) => (int)(v * this.CurrentDpi / 96f);

    public BusyToast(string title, string text)
    {
        _title = title ?? "";
        _text = text ?? "";
        Text = _title;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = Color.White;
        AutoScaleMode = AutoScaleMode.None;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        _spin.Tick += (_, _) => { if (!IsDisposed) Invalidate(new Rectangle(0, 0, S(64), Height)); };
    }

    protected override bool ShowWithoutActivation => true;   // 하던 일을 빼앗지 않는다

    protected override CreateParams CreateParams
    {
        get { var cp = base.CreateParams; cp.ClassStyle |= 0x00020000; return cp; }   // CS_DROPSHADOW
    }

    /// <summary>owner 가 있는 화면의 오른쪽 아래에 띄운다.</summary>
    public void ShowAtCorner(Form? owner)
    {
        _owner = owner;
        Place();
        Show();
        _spin.Start();
    }

    /// <summary>안내 글을 바꾼다(줄 수가 바뀌면 높이도 맞춘다).</summary>
    public void SetText(string text)
    {
        _text = text ?? "";
        if (IsDisposed) return;
        if (Visible) Place();
        Invalidate();
    }

    // 글에 맞춰 높이를 정하고 화면 오른쪽 아래에 앉힌다.
    private void Place()
    {
        int w = S(420);
        int h = S(18) + S(28) + TextHeight(w) + S(18);
        Size = new Size(w, Math.Max(S(92), h));
        var area = _owner != null && !_owner.IsDisposed ? Screen.FromControl(_owner).WorkingArea
                 : Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1920, 1080);
        Location = new Point(area.Right - Width - S(16), area.Bottom - Height - S(16));
        using var p = UpdateProgressCard.Rounded(new RectangleF(0, 0, Width, Height), S(14));
        Region = new Region(p);
    }

    private int TextHeight(int w)
    {
        using var f = new Font("맑은 고딕", 9.5f);
        return TextRenderer.MeasureText(_text, f, new Size(w - S(90), 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height;
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _spin.Stop(); _spin.Dispose();
        base.OnFormClosed(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Color.White);
        using (var p = UpdateProgressCard.Rounded(new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f), S(14)))
        using (var pen = new Pen(Edge, 1.2f))
            g.DrawPath(pen, p);
        using (var band = new SolidBrush(UiStyle.Accent))
            g.FillRectangle(band, 0, 0, S(6), Height);

        // 도는 표시 — 옅은 고리 위에 강조색 호가 돈다(시간 기준이라 틱이 늦어도 속도는 같다).
        int d = S(30);
        var ring = new Rectangle(S(24), S(20), d, d);
        using (var track = new Pen(Track, S(4)))
            g.DrawEllipse(track, ring);
        float angle = (float)((DateTime.Now - _began).TotalMilliseconds / 1000.0 * 360.0 % 360.0);
        using (var arc = new Pen(UiStyle.Accent, S(4)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            g.DrawArc(arc, ring, angle, 100f);

        int x = S(70), w = Width - x - S(20);
        using (var tf = new Font("맑은 고딕", 11f, FontStyle.Bold))
            TextRenderer.DrawText(g, _title, tf, new Rectangle(x, S(16), w, S(26)), Navy, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        using var f = new Font("맑은 고딕", 9.5f);
        TextRenderer.DrawText(g, _text, f, new Rectangle(x, S(46), w, Height - S(46) - S(10)), Ink,
            TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
    }
}
