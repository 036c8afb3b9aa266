/*
 * Draws a rounded speech bubble whose first text line is a bold title and whose remaining lines
 * are body text. An optional tail points up from the top edge toward TailCenterX. Callers get a
 * fitting size from Measure, or a height estimate from PreferredHeight, then set Text. OnPaint
 * lays out lines with the same fonts and spacing that Measure uses, so changing one without the
 * other breaks the fit. Optional action and dismiss buttons are real child controls created by
 * SetAction and SetDismiss. LayoutAction positions them along the bottom edge and runs again on
 * every resize.
 */
using Dalvavel.Core;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 윗변에 꼬리가 달린 둥근 말풍선. 첫 줄은 굵은 제목, 나머지 줄은 본문으로 그린다.
/// 본문은 직접 그리고, 버튼은 자식 컨트롤로 붙인다. 크기는 <see cref="Measure"/>로 본문에 맞춘다.
/// </summary>
public class HintBubble : Panel
{
    /// <summary>
    /// A value of -1 means unset, and OnPaint then puts the tail at 22% of the body width.
    /// </summary>
    private int _tailCenterX = -1;
    private Button _action;
    private Button _dismiss;

    public override string Text
    {
        get => base.Text;
        // Null is stored as an empty string, and the bubble repaints at once.
        set { base.Text = value ?? ""; Invalidate(); }
    }

    /// <summary>true이면 풍선 윗변에 박스를 가리키는 꼬리를 그린다.</summary>
    public bool ShowTail { get; set; } = true;

    /// <summary>꼬리가 가리킬 박스 중심의 클라이언트 X 좌표.</summary>
    public int TailCenterX { get => _tailCenterX; set { _tailCenterX = value; Invalidate(); } }

    /// <summary>실행 버튼을 붙인다(null·빈 문자열이면 버튼 없이 텍스트만).</summary>
    public void SetAction(string text, EventHandler onClick)
    {
        // Any earlier button is removed and disposed first, so repeated calls replace the button
        // rather than stacking new ones.
        if (_action != null) { Controls.Remove(_action); _action.Dispose(); _action = null; }
        if (string.IsNullOrEmpty(text)) return;
        _action = UiStyle.MakeCardButton(text, System.Drawing.Point.Empty, new System.Drawing.Size(S(170), S(34)),
            System.Drawing.Color.FromArgb(47, 111, 235));
        _action.Font = new System.Drawing.Font("맑은 고딕", 10f, System.Drawing.FontStyle.Bold);
        // With a null handler the button is still shown but does nothing on click.
        if (onClick != null) _action.Click += onClick;
        Controls.Add(_action);
        LayoutAction();
    }

    /// <summary>닫기 버튼을 붙인다(null·빈 문자열이면 없음).</summary>
    public void SetDismiss(string text, EventHandler onClick)
    {
        if (_dismiss != null) { Controls.Remove(_dismiss); _dismiss.Dispose(); _dismiss = null; }
        if (string.IsNullOrEmpty(text)) return;
        _dismiss = UiStyle.MakeCardButton(text, System.Drawing.Point.Empty, new System.Drawing.Size(S(110), S(34)),
            System.Drawing.Color.FromArgb(226, 232, 240));
        _dismiss.Font = new System.Drawing.Font("맑은 고딕", 9.5f);
        _dismiss.ForeColor = System.Drawing.Color.FromArgb(70, 84, 104);
        if (onClick != null) _dismiss.Click += onClick;
        Controls.Add(_dismiss);
        LayoutAction();
    }

    private void LayoutAction()
    {
        // Buttons sit 12 px above the bottom edge; at 96 DPI in a 146-high bubble, y = 146 - 34 -
        // 12 = 100.
        int y = ClientSize.Height - S(34) - S(12);
        if (_action != null && _dismiss != null)
        {
            // 닫기 + 실행 버튼을 중앙 정렬(닫기 버튼을 왼쪽에 둔다)
            int gap = S(8);
            // With a 110-wide dismiss button, an 8 gap and a 170-wide action button, the pair
            // spans 288 and is centred as a unit.
            int totalW = _dismiss.Width + gap + _action.Width;
            int x = (ClientSize.Width - totalW) / 2;
            _dismiss.Location = new System.Drawing.Point(x, y);
            _action.Location = new System.Drawing.Point(x + _dismiss.Width + gap, y);
        }
        else if (_action != null)
        {
            _action.Location = new System.Drawing.Point((ClientSize.Width - _action.Width) / 2, y);
        }
        else if (_dismiss != null)
        {
            _dismiss.Location = new System.Drawing.Point((ClientSize.Width - _dismiss.Width) / 2, y);
        }
        _dismiss?.BringToFront();
        // Called last, so the action button ends up at the top of the child z-order.
        _action?.BringToFront();
    }

    protected override void OnResize(System.EventArgs e)
    {
        base.OnResize(e);
        LayoutAction();
    }

    public HintBubble()
    {
        // The panel paints itself entirely in OnPaint with double buffering and repaints whenever
        // it is resized.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw, true);
        BackColor = System.Drawing.Color.White;
    }

    /// <summary>
    /// Converts 96-DPI units to the current DPI; at 120 DPI, S(14) = 17.
    /// </summary>
    private int S(int v) => (int)(v * this.CurrentDpi / 96f);

    /// <summary>본문 줄 수와 버튼 유무로 풍선의 높이를 계산한다(위치 계산용).</summary>
    public int PreferredHeight(int lineCount, bool withAction = false)
    {
        // At 96 DPI, three lines with an action button give 12 + 22 + 10 + 2 * 19 + 16 + 34 + 14 =
        // 146.
        return S(12) + S(22) + S(10) + Math.Max(0, lineCount - 1) * S(19) + S(16)
             + (withAction ? S(34) + S(14) : 0);
    }

    /// <summary>본문에 맞는 풍선 크기를 계산한다. 첫 줄(제목)은 굵은 10.5pt,
    /// 그 아래 줄(본문)은 9.5pt로 측정한다.</summary>
    public System.Drawing.Size Measure(string text, int maxWidth, bool withAction)
    {
        using (var boldF = new System.Drawing.Font("맑은 고딕", 10.5f, System.Drawing.FontStyle.Bold))
        using (var normF = new System.Drawing.Font("맑은 고딕", 9.5f))
        using (var bmp = new System.Drawing.Bitmap(1, 1))
        using (var g = System.Drawing.Graphics.FromImage(bmp))
        {
            var lines = (text ?? "").Split('\n');
            int pad = S(14);
            // Wrapping width is never below S(200), even for a very small maxWidth.
            int textWidth = Math.Max(S(200), maxWidth - pad * 2);
            int maxW = 0, contentH = 0;
            for (int i = 0; i < lines.Length; i++)
            {
                var f = i == 0 ? boldF : normF;
                var sz = System.Windows.Forms.TextRenderer.MeasureText(g, lines[i], f,
                    new System.Drawing.Size(textWidth, S(400)),
                    System.Windows.Forms.TextFormatFlags.NoPadding | System.Windows.Forms.TextFormatFlags.WordBreak);
                maxW = Math.Max(maxW, Math.Min(textWidth, sz.Width));
                // The per-line gaps of 8 after the title and 2 after body lines must match the
                // advance in OnPaint.
                contentH += Math.Max(f.Height, sz.Height) + (i == 0 ? S(8) : S(2));
            }
            // Matches the tail height OnPaint reserves, so the body fits below the tail.
            int tailTop = ShowTail ? S(12) : S(4);
            // Width is capped at maxWidth, while height adds top padding, text, bottom padding
            // and, when requested, button space.
            return new System.Drawing.Size(Math.Min(maxWidth, maxW + pad * 2),
                tailTop + S(12) + contentH + S(16) + (withAction ? S(34) + S(14) : 0));
        }
    }

    protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        // Without a tail, a 4 px strip is still reserved above the body.
        int tail = ShowTail ? S(12) : S(4);
        int pad = S(14);
        // 풍선 본체: 윗변에서 꼬리(박스를 가리킴)로 이어지는 둥근 사각형. 테두리 1px은 잘림
        // 방지를 위해 컨트롤 경계에서 안쪽에 그린다.
        var body = new System.Drawing.Rectangle(0, tail, ClientSize.Width - 1, ClientSize.Height - tail - 1);
        // Draws nothing when the body is too small for the rounded corners and padding.
        if (body.Width < pad * 3 || body.Height < pad * 2) return;

        using (var path = new System.Drawing.Drawing2D.GraphicsPath())
        {
            // The arcs use a diameter of twice the padding, so corners have a radius equal to pad.
            int r = pad * 2;
            path.AddArc(body.X, body.Y, r, r, 180, 90);                      // top-left
            if (ShowTail)
            {
                // 꼬리: 윗변에서 위쪽으로 좁게 솟아 박스를 가리킨다
                int tx = _tailCenterX >= 0 ? _tailCenterX : body.X + (int)(body.Width * 0.22);
                // The tail is clamped clear of the corners: for a 299-wide body the default tx of
                // 65 lies inside 24..275 and is kept.
                tx = Math.Max(body.X + pad + S(10), Math.Min(body.Right - pad - S(10), tx));
                // The top edge runs to 9 px left of the tail, rises to the tip at the top of the
                // control, and drops back 9 px to the right.
                path.AddLine(body.X + pad, body.Y, tx - S(9), body.Y);       // 윗변(왼쪽)
                path.AddLine(tx - S(9), body.Y, tx, body.Y - tail);          // 꼬리 ↗
                path.AddLine(tx, body.Y - tail, tx + S(9), body.Y);          // 꼬리 ↘
            }
            path.AddArc(body.Right - r, body.Y, r, r, 270, 90);              // top-right
            path.AddArc(body.Right - r, body.Bottom - r, r, r, 0, 90);       // bottom-right
            path.AddArc(body.X, body.Bottom - r, r, r, 90, 90);              // bottom-left
            // Closing the figure joins the bottom-left arc back to the starting top-left arc.
            path.CloseFigure();

            using (var fill = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(238, 244, 253)))
                g.FillPath(fill, path);
            using (var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(150, 178, 220), 1.6f))
                g.DrawPath(pen, path);
        }

        var lines = (Text ?? "").Split('\n');
        using (var boldF = new System.Drawing.Font("맑은 고딕", 10.5f, System.Drawing.FontStyle.Bold))
        using (var normF = new System.Drawing.Font("맑은 고딕", 9.5f))
        {
            int x = pad;
            // Text starts 12 px below the top of the body, which matches the S(12) Measure adds
            // after the tail.
            int y = body.Y + S(12);
            for (int i = 0; i < lines.Length; i++)
            {
                var f = i == 0 ? boldF : normF;
                var color = i == 0 ? UiStyle.TitleNavy : System.Drawing.Color.FromArgb(78, 96, 122);
                // A floor of S(60) keeps wrapping possible when the bubble is narrow.
                int textWidth = Math.Max(S(60), body.Width - pad * 2);
                var sz = System.Windows.Forms.TextRenderer.MeasureText(g, lines[i], f,
                    new System.Drawing.Size(textWidth, S(400)),
                    System.Windows.Forms.TextFormatFlags.NoPadding | System.Windows.Forms.TextFormatFlags.WordBreak);
                int rowH = Math.Max(f.Height, sz.Height);
                // Each line is drawn centred within a box 3 px taller than its measured height, so
                // descenders are not cut off.
                System.Windows.Forms.TextRenderer.DrawText(g, lines[i], f,
                    new System.Drawing.Rectangle(body.X + x, y, textWidth, rowH + S(3)), color,
                    System.Windows.Forms.TextFormatFlags.HorizontalCenter | System.Windows.Forms.TextFormatFlags.WordBreak
                    | System.Windows.Forms.TextFormatFlags.NoPadding);
                y += rowH + (i == 0 ? S(8) : S(2));
            }
        }
    }
}
