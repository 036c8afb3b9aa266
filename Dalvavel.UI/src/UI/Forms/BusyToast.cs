using System.Drawing.Drawing2D;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 몇 초 걸리는 일을 하는 동안 화면 오른쪽 아래에 떠 있는 알림 — 제목, 한두 줄 안내, 도는 표시.
/// 닫는 단추는 없다: 일을 시킨 쪽이 끝나면 Close 한다. 안내는 SetText 로 바꾼다.
/// </summary>
public sealed class BusyToast : CornerToast
{
    private static readonly Color Track = Color.FromArgb(226, 235, 246);

    private readonly string _title;
    private string _text;
    private readonly Timer _spin = new() { Interval = 50 };
    private readonly DateTime _began = DateTime.Now;
    private Form? _owner;

    public BusyToast(string title, string text) : base(title ?? "")
    {
        _title = title ?? "";
        _text = text ?? "";
        _spin.Tick += (_, _) => { if (!IsDisposed) Invalidate(new Rectangle(0, 0, S(64), Height)); };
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
        PlaceAtCorner(_owner, new Size(w, Math.Max(S(92), h)));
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
        PaintFrame(g, UiStyle.Accent);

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
