namespace Dalvavel.UI.Forms;

/// <summary>
/// 설치·업데이트를 마친 뒤 화면 오른쪽 아래에 뜨는 알림 — 제목, 모델, 한 줄씩의 결과(아이콘·이름·값),
/// 있으면 아래에 도움말(Tip) 한 칸. 누르면 닫히고(ClosedByClick), 메모리를 빼면 부른 쪽이 CloseSoftly 로 치운다.
/// 한 번에 하나만 — 새로 띄우면 먼젓것은 닫힌다.
/// </summary>
public sealed class InstallDoneToast : CornerToast
{
    int Dpi => UiStyle.DpiOr96(this);

    /// <summary>알림 아래 도움말 한 칸. Action 이면 손님이 할 일이 있다는 뜻(주황), 아니면 참고(파랑).</summary>
    public sealed class Tip
    {
        public string Icon { get; set; } = "💡";
        public bool Action { get; set; }
        public string Title { get; set; } = "";
        public string[] Lines { get; set; } = Array.Empty<string>();
    }

    private static readonly Color Green = Color.FromArgb(46, 160, 90);
    private static readonly Color Amber = Color.FromArgb(230, 150, 20);
    private static readonly Color Blue = Color.FromArgb(26, 111, 209);

    /// <summary>지금 떠 있는 알림(없으면 null).</summary>
    public static InstallDoneToast? Current { get; private set; }

    /// <summary>알림을 눌러서 닫았다.</summary>
    public bool ClosedByClick { get; private set; }

    private readonly string _title;
    private readonly string _model;
    private readonly List<(string Icon, string Key, string Val)> _rows;
    private readonly Tip? _tip;
    private readonly Timer _fade = new() { Interval = 30 };
    private bool _closing;

    protected override int S(int v) => (int)(v * Dpi / 96f);

    public InstallDoneToast(string title, string? model, List<(string Icon, string Key, string Val)> rows, Tip? tip) : base(title ?? "")
    {
        _title = title ?? "";
        _model = (model ?? "").Trim();
        _rows = rows ?? new();
        _tip = tip;

        DoubleBuffered = true;
        Cursor = Cursors.Hand;

        Click += (_, _) => { ClosedByClick = true; Close(); };
        _fade.Tick += (_, _) => FadeStep();
    }

    /// <summary>owner 가 있는 화면의 오른쪽 아래에 띄운다.</summary>
    public void ShowAtCorner(Form? owner)
    {
        if (Current != null && !ReferenceEquals(Current, this) && !Current.IsDisposed)
            try { Current.Close(); } catch { }
        Current = this;

        int w = S(400);
        PlaceAtCorner(owner, new Size(w, MeasureHeight(w)));
        Opacity = 0;
        Show();
        _fade.Start();
    }

    /// <summary>눌러서가 아니라 조용히 스르르 닫는다(메모리를 뺐을 때 등).</summary>
    public void CloseSoftly()
    {
        if (IsDisposed || _closing) return;
        _closing = true;
        _fade.Start();
    }

    private void FadeStep()
    {
        if (IsDisposed) return;
        if (_closing)
        {
            double o = Opacity - 0.12;
            if (o <= 0.05) { _fade.Stop(); Close(); return; }
            Opacity = o;
            return;
        }
        Opacity = Math.Min(1.0, Opacity + 0.15);
        if (Opacity >= 1.0) _fade.Stop();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _fade.Stop(); _fade.Dispose();
        if (ReferenceEquals(Current, this)) Current = null;
        base.OnFormClosed(e);
    }

    private int MeasureHeight(int w)
    {
        int h = S(18) + S(30) + (_model.Length > 0 ? S(22) : 0) + S(8);
        h += _rows.Count * S(24);
        if (_tip != null) h += S(16) + S(26) + _tip.Lines.Length * S(20) + S(10);
        h += S(30);
        return h;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        PaintFrame(g, Green);

        int x = S(22), y = S(16), w = Width - x - S(18);
        using (var tf = new Font("맑은 고딕", 12f, FontStyle.Bold))
            TextRenderer.DrawText(g, "✅ " + _title, tf, new Rectangle(x, y, w, S(28)), Navy, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        y += S(30);
        using var f = new Font("맑은 고딕", 9f);
        using var fb = new Font("맑은 고딕", 9f, FontStyle.Bold);
        if (_model.Length > 0)
        {
            TextRenderer.DrawText(g, _model, f, new Rectangle(x, y, w, S(20)), Sub, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            y += S(22);
        }
        y += S(8);
        foreach (var (icon, key, val) in _rows)
        {
            TextRenderer.DrawText(g, icon, f, new Rectangle(x, y, S(24), S(22)), Navy, TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(g, key, fb, new Rectangle(x + S(26), y, S(96), S(22)), Navy, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(g, val, f, new Rectangle(x + S(124), y, w - S(124), S(22)), Ink,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            y += S(24);
        }

        if (_tip != null)
        {
            y += S(8);
            var c = _tip.Action ? Amber : Blue;
            var box = new Rectangle(x - S(4), y, w + S(4), S(26) + _tip.Lines.Length * S(20) + S(6));
            using (var bp = UpdateProgressCard.Rounded(box, S(10)))
            {
                using (var bb = new SolidBrush(Color.FromArgb(24, c))) g.FillPath(bb, bp);
                using (var bpen = new Pen(Color.FromArgb(120, c), 1f)) g.DrawPath(bpen, bp);
            }
            TextRenderer.DrawText(g, _tip.Icon + " " + _tip.Title, fb, new Rectangle(box.X + S(10), box.Y + S(6), box.Width - S(20), S(20)), c,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            int ly = box.Y + S(28);
            foreach (var line in _tip.Lines)
            {
                TextRenderer.DrawText(g, line ?? "", f, new Rectangle(box.X + S(14), ly, box.Width - S(24), S(20)), Ink,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                ly += S(20);
            }
            y = box.Bottom;
        }

        using var nf = new Font("맑은 고딕", 8f);
        TextRenderer.DrawText(g, "눌러서 닫기", nf, new Rectangle(x, Height - S(24), w, S(18)), Sub, TextFormatFlags.Right);
    }
}
