/*
 * Shows a borderless, always-on-top modal card saying a card's map contents were not recognized.
 * It lists up to eight content tokens as chips and gives guidance text and one confirm button.
 * Everything is painted by hand in OnPaint, and a 33 ms timer repaints the form so the
 * stopwatch-driven glows, ring and button pulse move. OnLoad sizes the window from the DPI scale
 * and the chip layout, which LayoutChips computes the same way for sizing and for painting.
 * OnPaint stores the confirm button's rectangle, and the mouse handlers read it back for hover,
 * click-to-close and window dragging.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;

namespace Dalvavel.UI.Forms;

/// <summary>알아보지 못한 카드 — 부드럽게 뛰는 오렌지 링이 도는 안내 다이얼로그.</summary>
public sealed class UnknownCardCard : Form
{
    private const int BaseW = 580;
    private static readonly Color Amber = Color.FromArgb(251, 146, 60);
    private static readonly Color Cyan = Color.FromArgb(34, 211, 238);
    private static readonly Color Blue = Color.FromArgb(59, 130, 246);
    private static readonly Color Violet = Color.FromArgb(167, 139, 250);

    /// <summary>
    /// Elapsed seconds from this stopwatch drive every animation, so motion speed follows real time
    /// rather than the number of ticks that actually arrive.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// Each tick only invalidates the form; 33 ms gives roughly 30 repaints a second. It is started
    /// in OnShown and stopped and disposed in OnFormClosed.
    /// </summary>
    private readonly System.Windows.Forms.Timer _tick = new() { Interval = 33 };
    private readonly string _drive;
    private readonly string _oemHint;
    private readonly bool _oemStyle; // 설치(다운로드)가 아닌 OEM 설정 안내 문구 톤
    private readonly List<string> _items;
    /// <summary>
    /// Number of tokens beyond the eight shown; when it is positive, LayoutChips appends one extra
    /// summary chip.
    /// </summary>
    private readonly int _more;
    /// <summary>
    /// Set in OnPaint and read by the mouse handlers; until the first paint it is empty, so no
    /// point hits it and a left press starts a drag instead.
    /// </summary>
    private RectangleF _btnOk;
    private bool _hover;
    /// <summary>
    /// Client point where a left-button drag began; it is non-null only between a MouseDown off the
    /// button and the next MouseUp.
    /// </summary>
    private Point? _dragFrom;
    /// <summary>
    /// Total height of the chip rows, measured once in OnLoad and reused by OnPaint to push the
    /// guidance box down.
    /// </summary>
    private float _chipsH;

    /// <summary>modal 로 표시. contents: DB 에 없는 지도 카드의 [번호] 토큰들.</summary>
    public static void Show(IWin32Window? owner, string drive, IEnumerable<string> contents, string oemHint = "", bool oemStyle = true)
    {
        // The using block disposes the dialog after ShowDialog returns, because closing a modal
        // form does not dispose it.
        using var dialog = new UnknownCardCard(drive, contents, oemHint, oemStyle);
        dialog.ShowDialog(owner);
    }

    private UnknownCardCard(string drive, IEnumerable<string> contents, string oemHint = "", bool oemStyle = true)
    {
        _drive = (drive ?? "").Trim();
        _oemHint = (oemHint ?? "").Trim();
        _oemStyle = oemStyle;
        // Blank tokens are dropped and the rest trimmed before counting; 11 non-blank tokens give
        // _items of 8 and _more of 3.
        var all = (contents ?? Enumerable.Empty<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).ToList();
        _items = all.Take(8).ToList();
        _more = Math.Max(0, all.Count - _items.Count);


        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = false;
        TopMost = true;
        KeyPreview = true;
        DoubleBuffered = true;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        BackColor = Color.FromArgb(8, 15, 36);
        // Turned off because every size is scaled by hand from this.CurrentDpi. Auto scaling would scale
        // it twice.
        AutoScaleMode = AutoScaleMode.None;
        Text = "알아보지 못한 카드";

        _tick.Tick += (_, _) => Invalidate();
        // KeyPreview lets Enter or Escape close the dialog whichever control has focus.
        KeyDown += (_, e) => { if (e.KeyCode is Keys.Enter or Keys.Escape) Close(); };
        MouseMove += (_, e) =>
        {
            // While dragging, the window moves by the cursor's offset from the press point, so the
            // grabbed spot stays under the pointer.
            if (_dragFrom is { } d) { Location = new Point(Left + e.X - d.X, Top + e.Y - d.Y); return; }
            var hover = _btnOk.Contains(e.Location);
            // Only the flag and cursor change here; the highlighted button appears on the next
            // timer repaint.
            if (hover != _hover) { _hover = hover; Cursor = hover ? Cursors.Hand : Cursors.Default; }
        };
        MouseLeave += (_, _) => _hover = false;
        MouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            if (_btnOk.Contains(e.Location)) Close();
            else _dragFrom = e.Location;
        };
        MouseUp += (_, _) => _dragFrom = null;
    }

    protected override CreateParams CreateParams
    {
        get { var cp = base.CreateParams; cp.ClassStyle |= 0x20000; return cp; }
    }

    /// <summary>칩 배치 (rect, 라벨) 목록 — Layout 과 Paint 가 같은 계산을 쓴다.</summary>
    private List<(RectangleF rect, string label)> LayoutChips(Graphics g, Font f, float s, float x0, float maxW)
    {
        var res = new List<(RectangleF, string)>();
        var x = x0;
        var y = 0f;
        var h = 22f * s;
        var gap = 6f * s;
        // Copied so the summary chip can be appended without changing _items.
        var items = _items.ToList();
        if (_more > 0) items.Add($"외 {_more}개");
        foreach (var raw in items)
        {
            // Tokens longer than 28 characters keep 27 plus an ellipsis, so a 30-character token
            // becomes 28 characters.
            var t = raw.Length > 28 ? raw[..27] + "…" : raw;
            var w = g.MeasureString(t, f).Width + 14f * s;
            // The x > x0 test keeps at least one chip per row, so a chip wider than maxW sits
            // alone on its row instead of leaving an empty row above it.
            if (x > x0 && x + w > x0 + maxW)
            {
                x = x0;
                // Rows step by chip height plus gap; at scale 1 the second row starts at y 28.
                y += h + gap;
            }
            // Rectangles are relative to (x0, 0) and the caller adds the vertical offset. The wrap
            // test only compares positions relative to x0, so x0 of 0 in OnLoad and 36*scale in
            // OnPaint give the same rows for the same maxW.
            res.Add((new RectangleF(x, y, w, h), t));
            x += w + gap;
        }
        return res;
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Every size below is written for 96 DPI and multiplied by this; at 144 DPI the scale is
        // 1.5 and the width is 870.
        var scale = this.CurrentDpi / 96f;
        var width = (int)(BaseW * scale);
        int height;
        using (var g = CreateGraphics())
        using (var f = new Font("맑은 고딕", 8.8f))
        {
            // The chip block's height is the bottom of the lowest chip, or 0 with no chips. The
            // font and maxW match OnPaint's chip pass, so both wrap the same way.
            _chipsH = LayoutChips(g, f, scale, 0, width - 72 * scale).Count is 0 ? 0 : LayoutChips(g, f, scale, 0, width - 72 * scale).Max(c => c.rect.Bottom);
        }
        // The extra 21 units in the OEM layout match the taller guidance box. At scale 1 with two
        // chip rows, chipsH is 28 + 22 = 50, so height is 330 + 50 = 380.
        height = (int)((_oemHint.Length > 0 && _oemStyle ? 351 : 330) * scale + _chipsH);
        Size = new Size(width, height);
        // The window region is cut to the rounded path, so pixels outside the corners are not part
        // of the window.
        using (var path = UpdateProgressCard.Rounded(new RectangleF(0, 0, width, height), 20 * scale))
            Region = new Region(path);

        // 화면 중앙 — 소유 창 중앙이 아니라 이 카드가 뜬 화면 기준
        var area = (Owner != null ? Screen.FromControl(Owner) : Screen.PrimaryScreen)?.WorkingArea
                   ?? new Rectangle(0, 0, 1920, 1080);
        // Switched to Manual so the Location computed below is kept.
        StartPosition = FormStartPosition.Manual;
        // Math.Max pins the card to the work area's left or top edge when it is larger than the
        // area; a 580-wide card on a 1920-wide area gets left 670.
        Location = new Point(area.Left + Math.Max(0, (area.Width - width) / 2),
                             area.Top + Math.Max(0, (area.Height - height) / 2));
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Animation starts only once the form is visible, after OnLoad has set the size and
        // region.
        _tick.Start();
        Activate();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _tick.Stop();
        // Disposed here because the timer is a plain field that no container owns.
        _tick.Dispose();
        base.OnFormClosed(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        var scale = this.CurrentDpi / 96f;
        var t = (float)_clock.Elapsed.TotalSeconds;
        var w = Width;
        var h = Height;

        // 바탕 + 부드럽게 숨 쉬는 빛
        using (var bg = new LinearGradientBrush(new Rectangle(0, 0, w, h), Color.FromArgb(14, 26, 58), Color.FromArgb(8, 15, 36), 90f))
            g.FillRectangle(bg, 0, 0, w, h);
        // Glow centres drift on slow sine and cosine paths around fixed fractions of the size; the
        // amber one circles about 20% across and 28% down.
        UpdateProgressCard.Glow(g, w * (0.2f + 0.05f * MathF.Sin(t * 0.5f)), h * (0.28f + 0.08f * MathF.Cos(t * 0.4f)), 220f * scale, Color.FromArgb(55, Amber));
        UpdateProgressCard.Glow(g, w * (0.85f + 0.04f * MathF.Cos(t * 0.45f)), h * (0.78f + 0.06f * MathF.Sin(t * 0.35f)), 190f * scale, Color.FromArgb(55, Violet));

        using (var border = UpdateProgressCard.Rounded(new RectangleF(0.5f, 0.5f, w - 1.5f, h - 1.5f), 20 * scale))
        using (var pen = new Pen(Color.FromArgb(34, 255, 255, 255), 1f))
            g.DrawPath(pen, border);

        // 부드럽게 뛰는 링 물음표 뱃지
        var cx = 50 * scale;
        var cy = 50 * scale;
        var r = 20 * scale;
        using (var track = new Pen(Color.FromArgb(40, 255, 255, 255), 3.5f * scale))
            g.DrawEllipse(track, cx - r, cy - r, r * 2, r * 2);
        // 120 degrees per second gives one full turn every 3 seconds; the 130-degree arc and its
        // gradient angle both follow sweep.
        var sweep = (t * 120f) % 360f;
        using (var arcBrush = new LinearGradientBrush(new RectangleF(cx - r, cy - r, r * 2, r * 2), Amber, Violet, sweep))
        using (var arc = new Pen(arcBrush, 3.5f * scale) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            g.DrawArc(arc, cx - r, cy - r, r * 2, r * 2, sweep, 130f);
        // The saved state limits the translate and rotate to the question mark; Restore returns
        // later drawing to plain coordinates.
        var qs = g.Save();
        g.TranslateTransform(cx, cy);
        // Wobble of at most ±8 degrees around the ring centre.
        g.RotateTransform(8f * MathF.Sin(t * 2.4f));
        using (var qFont = new Font("Segoe UI", 15f, FontStyle.Bold))
        {
            var qs2 = g.MeasureString("?", qFont);
            g.DrawString("?", qFont, Brushes.White, -qs2.Width / 2 + 0.5f * scale, -qs2.Height / 2 + 0.5f * scale);
        }
        g.Restore(qs);

        // 제목
        using (var title = new Font("맑은 고딕", 15f, FontStyle.Bold))
            g.DrawString(_oemHint.Length > 0 && _oemStyle ? "순정 차량인데 메모리에 정보가 없습니다" : "알아보지 못한 카드입니다", title, Brushes.White, 84 * scale, 22 * scale);

        // 드라이브 칩
        var sub = (_drive.Length > 0 ? _drive + " · " : "") + "아는 지도 구성이 아닙니다";
        using (var chipFont = new Font("맑은 고딕", 8.5f, FontStyle.Bold))
        {
            var size = g.MeasureString(sub, chipFont);
            // Chip width is the measured text plus 8 units of padding on each side; using half the
            // height as the radius makes both ends fully round.
            var chip = new RectangleF(86 * scale, 54 * scale, size.Width + 16 * scale, 21 * scale);
            using (var path = UpdateProgressCard.Rounded(chip, chip.Height / 2))
            using (var fill = new SolidBrush(Color.FromArgb(46, Amber)))
                g.FillPath(fill, path);
            using (var tx = new SolidBrush(Color.FromArgb(254, 215, 170)))
                g.DrawString(sub, chipFont, tx, chip.X + 8 * scale, chip.Y + (chip.Height - size.Height) / 2 + 0.5f * scale);
        }

        // 본문
        var y = 98 * scale;
        // Title and body switch to the OEM wording only when the hint is non-empty and _oemStyle
        // is true; otherwise the generic unknown-card text is shown.
        using (var body = new Font("맑은 고딕", 10.5f))
        using (var bodyBrush = new SolidBrush(Color.FromArgb(222, 230, 248)))
            g.DrawString(_oemHint.Length > 0 && _oemStyle ? _oemHint : "카드에 내용은 있는데 아는 내비게이션 지도 구성이 아닙니다.", body, bodyBrush, 36 * scale, y);
        y += 30 * scale;

        // 카드에 든 것
        using (var labelFont = new Font("맑은 고딕", 8.8f, FontStyle.Bold))
        using (var labelBrush = new SolidBrush(Color.FromArgb(126, 146, 186)))
            g.DrawString("카드에 든 것", labelFont, labelBrush, 36 * scale, y);
        // Chips start 148 units (98 + 30 + 20) from the top.
        y += 20 * scale;

        // 칩 = [번호] 토큰들
        using (var chipFont = new Font("맑은 고딕", 8.8f))
        using (var chipFill = new SolidBrush(Color.FromArgb(24, 255, 255, 255)))
        using (var chipBorder = new Pen(Color.FromArgb(50, 255, 255, 255), 1f * scale))
        using (var chipText = new SolidBrush(Color.FromArgb(214, 223, 243)))
        {
            foreach (var (chipRect, item) in LayoutChips(g, chipFont, scale, 36 * scale, w - 72 * scale))
            {
                // Each chip from LayoutChips is shifted down by the current y; only the vertical
                // offset is added here.
                var rect = new RectangleF(chipRect.X, y + chipRect.Y, chipRect.Width, chipRect.Height);
                using (var chip = UpdateProgressCard.Rounded(rect, rect.Height / 2))
                {
                    g.FillPath(chipFill, chip);
                    g.DrawPath(chipBorder, chip);
                    var sz = g.MeasureString(item, chipFont);
                    g.DrawString(item, chipFont, chipText, rect.X + 7 * scale, rect.Y + (rect.Height - sz.Height) / 2 + 0.5f * scale);
                }
            }
        }

        // 구성 칩 윗줄(라벨+칩행 높이) + 4줄 박스 + 안내 문구가 텍스트 높이에 맞춰 들어간 만큼 내린 y
        y += _chipsH + 14 * scale;
        // The OEM layout needs 99 units for four text lines at offsets 12, 33, 54 and 75;
        // otherwise three lines fit in 78.
        var box = new RectangleF(36 * scale, y, w - 72 * scale, (_oemHint.Length > 0 && _oemStyle ? 99 : 78) * scale);
        using (var path = UpdateProgressCard.Rounded(box, 12 * scale))
        {
            using (var boxFill = new SolidBrush(Color.FromArgb(20, 255, 255, 255)))
                g.FillPath(boxFill, path);
            using (var boxLine = new Pen(Color.FromArgb(60, Cyan), 1f * scale))
                g.DrawPath(boxLine, path);
        }
        using (var boxFont = new Font("맑은 고딕", 9.5f))
        using (var boxBold = new Font("맑은 고딕", 9.5f, FontStyle.Bold))
        using (var boxText = new SolidBrush(Color.FromArgb(199, 212, 240)))
        using (var boxEm = new SolidBrush(Color.FromArgb(165, 243, 252)))
        {
            // The first two lines depend only on whether a hint exists. A hint with _oemStyle
            // false still shows the OEM instructions, but in the shorter box and without the
            // example line.
            g.DrawString(_oemHint.Length > 0 ? "차에서 내비게이션 → 설정 → 시스템 정보의 SW 버전을 보고 오세요." : "모델명을 아시면 검색창에서 직접 검색해 설치를 진행해 주세요.", boxFont, boxText, box.X + 16 * scale, box.Y + 12 * scale);
            g.DrawString(_oemHint.Length > 0 ? "그 번호나 차종을 위 검색칸에 넣으면 됩니다(브랜드 전모델도 됩니다)." : "새로 나온 기기라면 본사로 알려 주시면 등록해 드립니다.", boxFont, boxText, box.X + 16 * scale, box.Y + 33 * scale);
            if (_oemHint.Length > 0 && _oemStyle)
                g.DrawString("예)  SW 가 UM_PE.KOR.SOP.STD_H 면  앞부분 UM_PE  만 치세요.", boxBold, boxEm, box.X + 16 * scale, box.Y + 54 * scale);
            // The contact line moves up to offset 54 when the example line is absent.
            g.DrawString("문의: " + ContactInfo.Who + " 고객센터 " + ContactInfo.Tel, boxBold, boxEm, box.X + 16 * scale, box.Y + (_oemHint.Length > 0 && _oemStyle ? 75 : 54) * scale);
        }

        var btnH = 46 * scale;
        var btnW = 200 * scale;
        // The button is anchored 22 units above the bottom edge, so it stays put whatever height
        // OnLoad chose.
        var btnY = h - btnH - 22 * scale;
        _btnOk = new RectangleF((w - btnW) / 2, btnY, btnW, btnH);
        // pulse swings between 0 and 1, a full cycle about every 2.1 seconds, so the glow radius
        // moves between 105% and 113% of half the button width.
        var pulse = 0.5f + 0.5f * MathF.Sin(t * 3f);
        UpdateProgressCard.Glow(g, _btnOk.X + btnW / 2, _btnOk.Y + btnH / 2, btnW / 2 * (1.05f + 0.08f * pulse), Color.FromArgb(_hover ? 90 : 55, Blue));
        using (var btn = UpdateProgressCard.Rounded(_btnOk, btnH / 2))
        using (var btnFill = new LinearGradientBrush(_btnOk, _hover ? Color.FromArgb(60, 225, 245) : Cyan, _hover ? Color.FromArgb(120, 160, 255) : Blue, 0f))
        {
            g.FillPath(btnFill, btn);
            using (var gloss = new LinearGradientBrush(new RectangleF(_btnOk.X, _btnOk.Y, btnW, btnH / 2 + 1), Color.FromArgb(60, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 90f))
            {
                using var saved = g.Clip;
                // Clipping to the button path keeps the rectangular gloss inside the rounded ends;
                // the previous clip is put back right after.
                g.SetClip(btn);
                g.FillRectangle(gloss, _btnOk.X, _btnOk.Y, btnW, btnH / 2);
                g.Clip = saved;
            }
        }
        using (var btnFont = new Font("맑은 고딕", 11f, FontStyle.Bold))
        {
            var sz = g.MeasureString("확  인", btnFont);
            g.DrawString("확  인", btnFont, Brushes.White, _btnOk.X + (btnW - sz.Width) / 2, _btnOk.Y + (btnH - sz.Height) / 2);
        }
    }
}
