/*
 * Shows a borderless, always-on-top dialog listing several memory cards so the user can safely
 * eject the unneeded ones until exactly one remains. ShowAndPick builds the form and runs it
 * modally. Each row's eject button calls OnEjectClicked, which runs DriveEjectService.TryEject off
 * the UI thread, logs the outcome and updates the per-row _state array. OnPaint redraws everything
 * on a timer, and while drawing it records the button rectangles that HitTest uses for hover and
 * clicks, so hit areas exist only after the first paint. When a successful eject leaves one row
 * not removed, its letter goes into Remaining and the dialog closes with OK.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using Dalvavel.Core.Services;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 메모리 마법사 — 메모리가 여러 개 꽂혀 있을 때 내비리스 업데이트를 도와주는
/// 카드 선택 화면.
/// 필요 없는 드라이브마다 [안전하게 제거] 버튼이 붙어 있어, 버튼만 누르면 등록 해제와
/// 배출을 한 번에 처리하고 방금 꽂은 드라이브를 "방금 꽂음"으로 표시한다.
/// 하나만 남으면 남은 드라이브 문자를 Remaining에 담아 OK로 닫고 이어서 인식한다.
/// </summary>
public sealed class MultiCardForm : Form
{
    /// <summary>
    /// One row of the list: drive letter, display texts for size and kind, the kind used for
    /// colouring, and whether the card was just inserted. A just-inserted row gets a brighter fill
    /// and a badge until it is removed.
    /// </summary>
    public sealed record CardItem(
        char Letter,
        string SizeText,
        CardKind Kind,
        string KindText,
        bool JustInserted);

    public enum CardKind { Navi, Blackbox, Empty, Other }

    // ----- 모양: 폭은 세로 글자 제한에 걸리지 않도록 넉넉하게 -----
    private const int BaseW = 600;
    private const int RowH = 74;   // 카드에 알약 버튼이 들어가도록 넓힌다
    private const int RowGap = 10;
    private const int Top0 = 146;

    private static readonly Color Amber = Color.FromArgb(251, 146, 60);
    private static readonly Color Cyan = Color.FromArgb(34, 211, 238);
    private static readonly Color Blue = Color.FromArgb(59, 130, 246);
    private static readonly Color Violet = Color.FromArgb(167, 139, 250);
    private static readonly Color Mint = Color.FromArgb(52, 211, 153);
    private static readonly Color Coral = Color.FromArgb(248, 113, 113);

    /// <summary>
    /// _state and _btnRow are sized from items.Count once in the constructor, so each index refers
    /// to the same card in all three collections.
    /// </summary>
    private readonly List<CardItem> _items;
    private readonly string _account;
    private readonly int[] _state;            // 0=대기 1=제거 중 2=제거됨(빼도 됨) 3=실패
    /// <summary>
    /// OnPaint writes these button rectangles on every paint and HitTest reads them. They stay
    /// empty until the first paint, so no row is clickable before that.
    /// </summary>
    private readonly RectangleF[] _btnRow;

    /// <summary>하나만 남았을 때 그 드라이브 문자.</summary>
    public char Remaining { get; private set; }

    private int _hover = -1;                  // >=0: 행, -2: 닫기
    private string _status = "뺄 메모리를 모르겠으면 크기와 '방금 꽂음' 표시를 보세요.";
    private Color _statusColor = Color.FromArgb(126, 146, 186);
    private RectangleF _btnClose;
    /// <summary>
    /// Holds the mouse position of the press that started a window drag. It is null when no drag is
    /// in progress.
    /// </summary>
    private Point? _dragFrom;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// Fires about every 33 ms and only invalidates the form, which drives the animated glows, ring
    /// and card wiggle in OnPaint.
    /// </summary>
    private readonly System.Windows.Forms.Timer _tick = new() { Interval = 33 };

    private MultiCardForm(List<CardItem> items, string account)
    {
        _items = items;
        _account = account;
        _state = new int[items.Count];
        _btnRow = new RectangleF[items.Count];
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        TopMost = true;
        KeyPreview = true;
        DoubleBuffered = true;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        BackColor = Color.FromArgb(8, 15, 36);
        // Scaling is done by hand with this.CurrentDpi / 96 in OnLoad and OnPaint, so automatic scaling
        // is turned off to avoid scaling twice.
        AutoScaleMode = AutoScaleMode.None;
        Text = "메모리가 여러 개 꽂혀 있습니다";

        _tick.Tick += (_, _) => Invalidate();
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        MouseMove += (_, e) =>
        {
            // While dragging, the window moves by the cursor's offset from the press point.
            // Because e.X is relative to the client area, the grabbed point stays under the
            // cursor.
            if (_dragFrom is { } d) { Location = new Point(Left + e.X - d.X, Top + e.Y - d.Y); return; }
            var h = HitTest(e.Location);
            // Hover state and cursor change only when the hit target changes. Any hit, whether a
            // row button or the close button, shows a hand cursor.
            if (h != _hover) { _hover = h; Cursor = h != -1 ? Cursors.Hand : Cursors.Default; }
        };
        MouseLeave += (_, _) => { _hover = -1; };
        MouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            var h = HitTest(e.Location);
            if (h == -2) { Close(); return; }
            if (h >= 0) { OnEjectClicked(h); return; }
            // A left press outside every button starts a drag of the borderless window.
            _dragFrom = e.Location;
        };
        MouseUp += (_, _) => { _dragFrom = null; };
    }

    /// <summary>
    /// Returns -2 for the close button and a row index for an eject button whose row is waiting (0)
    /// or failed (3). Otherwise it returns -1, so rows that are ejecting or already removed ignore
    /// hover and clicks.
    /// </summary>
    private int HitTest(Point pt)
    {
        if (_btnClose.Contains(pt)) return -2;
        for (var i = 0; i < _btnRow.Length; i++)
            if (_btnRow[i].Contains(pt) && (_state[i] == 0 || _state[i] == 3)) return i;
        return -1;
    }

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            cp.ClassStyle |= 0x00020000; // CS_DROPSHADOW
            return cp;
        }
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        var dpi = this.CurrentDpi / 96f;
        var w = (int)(BaseW * dpi);
        // Height mirrors the OnPaint layout: header up to Top0, 84 per row (RowH + RowGap), then
        // status, close button and margins. For three cards at 96 DPI that is 146 + 252 + 34 + 46
        // + 24 = 502 pixels; at 144 DPI everything grows by 1.5, giving 900 by 753.
        var h = (int)((Top0 + _items.Count * 84 + 34 + 46 + 24) * dpi);
        Size = new Size(w, h);
        // Clipping the window to a rounded rectangle gives the borderless form its rounded
        // corners.
        using (var gp = UpdateProgressCard.Rounded(new RectangleF(0, 0, w, h), 20 * dpi))
            Region = new Region(gp);
        // Centers the form on the owner's screen, or on the primary one. The offset is clamped at
        // the working area's top-left when the form is larger, and the fixed 1920 by 1080 area is
        // used only if no screen is found.
        var wa = (Owner != null ? Screen.FromControl(Owner) : Screen.PrimaryScreen)?.WorkingArea
                 ?? new Rectangle(0, 0, 1920, 1080);
        StartPosition = FormStartPosition.Manual;
        Location = new Point(wa.Left + Math.Max(0, (wa.Width - w) / 2), wa.Top + Math.Max(0, (wa.Height - h) / 2));
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        _tick.Start();
        Activate();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Stopping and disposing the timer here ensures no further Invalidate calls reach the
        // closed form.
        _tick.Stop();
        _tick.Dispose();
        base.OnFormClosed(e);
    }

    /// <summary>
    /// [안전하게 제거] — 확인창 없이 바로 드라이브를 내린다.
    /// </summary>
    private async void OnEjectClicked(int i)
    {
        var it = _items[i];
        // Marking the row as ejecting first makes HitTest ignore it, so a second click cannot
        // start another eject of the same drive.
        _state[i] = 1;
        _hover = -1;
        Cursor = Cursors.Default;
        SetStatus($"{it.Letter}: 를 내리는 중입니다…", Color.FromArgb(126, 146, 186));

        var why = "";
        // TryEject runs on a thread-pool thread and reports its failure reason through why. The
        // continuation resumes on the UI thread that raised the mouse event.
        var ok = await Task.Run(() => DriveEjectService.TryEject(it.Letter, ref why));
        // The form may have been closed while the eject was running; in that case nothing else
        // touches it.
        if (IsDisposed) return;
        // The logging task is discarded, so the dialog neither waits for it nor checks its result.
        _ = new Dalvavel.Core.Services.BranchEventService().LogAsync(
            "card_detect", _account, $"{it.Letter}:",
            "여러 개 창 · 안전하게 제거 " + (ok ? "됨" : "실패 · " + why) + " · " + it.SizeText + " " + it.KindText,
            true, null);
        if (!ok)
        {
            // A failed row becomes clickable again with a retry label, and its failure reason
            // becomes the status line.
            _state[i] = 3;
            SetStatus(why, Coral);
            return;
        }

        _state[i] = 2;
        // 남은 드라이브가 하나뿐이면 이어서 인식한다. (2개 이상 남으면 빼 달라는 말이 틀려진다)
        var left = Enumerable.Range(0, _items.Count).Where(k => _state[k] != 2).ToList();
        if (left.Count == 1)
        {
            Remaining = _items[left[0]].Letter;
            SetStatus($"이제 {Remaining}: 하나만 남았습니다 - 이어서 인식합니다.", Mint);
            // The pause keeps the success message visible before closing. The second disposed
            // check covers a manual close during the wait.
            await Task.Delay(1500);
            if (IsDisposed) return;
            DialogResult = DialogResult.OK;
            Close();
        }
        else
        {
            SetStatus($"{it.Letter}: 를 이제 빼셔도 됩니다.", Mint);
        }
    }

    /// <summary>
    /// The status line is drawn only in OnPaint, so every change must request a repaint.
    /// </summary>
    private void SetStatus(string text, Color c)
    {
        _status = text;
        _statusColor = c;
        Invalidate();
    }

    /// <summary>창을 띄우고 하나만 남은 드라이브 문자를 반환한다. 취소나 오류면 '\0'.</summary>
    public static char ShowAndPick(IWin32Window? owner, List<CardItem> items, string account)
    {
        try
        {
            // Remaining stays '\0' unless OnEjectClicked set it, so Escape, the close button and
            // any exception all yield '\0'.
            using var f = new MultiCardForm(items, account);
            f.ShowDialog(owner);
            return f.Remaining; // 하나만 남아 닫힌 경우만 값이 있다
        }
        catch { return '\0'; }
    }

    /// <summary>
    /// Other kinds, and any value not listed, fall through to Amber.
    /// </summary>
    private static Color KindColor(CardKind k) => k switch
    {
        CardKind.Navi => Cyan,
        CardKind.Blackbox => Color.FromArgb(148, 163, 184),
        CardKind.Empty => Mint,
        _ => Amber,
    };

    /// <summary>SD카드 아이콘 — 모서리 한쪽을 접은 모양. 면/골드 단자.</summary>
    private static void DrawSd(Graphics g, float x, float y, float w, float h, Color c)
    {
        // The top-left corner is cut by 30% of the width, e.g. 3.3 px on an 11 px icon. The shape
        // is then filled with a vertical gradient from a lighter to a darker shade of c.
        var fold = w * 0.3f;
        using (var path = new GraphicsPath())
        {
            path.AddLine(x + fold, y, x + w, y);
            path.AddLine(x + w, y, x + w, y + h);
            path.AddLine(x + w, y + h, x, y + h);
            path.AddLine(x, y + h, x, y + fold);
            path.CloseFigure();
            using var grad = new LinearGradientBrush(
                new RectangleF(x, y, w, h + 1),
                Color.FromArgb(230, ControlPaint.Light(c, .4f)), Color.FromArgb(230, ControlPaint.Dark(c, .15f)), 90f);
            g.FillPath(grad, path);
        }
        // The four contacts start at 36% of the width and step by 15%, so the last ends at 36 + 45
        // + 9 = 90%.
        using var gold = new SolidBrush(Color.FromArgb(240, 200, 100));
        for (var i = 0; i < 4; i++)
            g.FillRectangle(gold, x + w * .36f + i * w * .15f, y + h * .08f, w * .09f, h * .16f);
    }

    private static void Pill(Graphics g, RectangleF rc, string text, Font f, Color fill, Color fore)
    {
        // A corner radius of half the height turns the rectangle into a capsule. The text is
        // centered by its measured size, plus a half-pixel downward nudge.
        using (var path = UpdateProgressCard.Rounded(rc, rc.Height / 2))
        using (var fb = new SolidBrush(fill))
            g.FillPath(fb, path);
        var sz = g.MeasureString(text, f);
        using var fc = new SolidBrush(fore);
        g.DrawString(text, f, fc, rc.X + (rc.Width - sz.Width) / 2, rc.Y + (rc.Height - sz.Height) / 2 + .5f);
    }

    /// <summary>빛나는 알약 버튼.</summary>
    private static void GlowButton(Graphics g, RectangleF rc, string text, Font f, Color a, Color b, bool hover, float s)
    {
        // On hover, a soft glow slightly wider than the button is drawn first, and both gradient
        // ends are lightened.
        if (hover) UpdateProgressCard.Glow(g, rc.X + rc.Width / 2, rc.Y + rc.Height / 2, rc.Width / 2 * 1.1f, Color.FromArgb(80, b));
        using (var path = UpdateProgressCard.Rounded(rc, rc.Height / 2))
        using (var gb = new LinearGradientBrush(rc, hover ? ControlPaint.Light(a, .3f) : a, hover ? ControlPaint.Light(b, .3f) : b, 0f))
        {
            g.FillPath(gb, path);
            using var sh = new LinearGradientBrush(new RectangleF(rc.X, rc.Y, rc.Width, rc.Height / 2 + 1),
                Color.FromArgb(60, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 90f);
            // The current clip is saved and restored so the top-half sheen stays inside the
            // rounded path without affecting later drawing.
            using var reg = g.Clip;
            g.SetClip(path);
            g.FillRectangle(sh, rc.X, rc.Y, rc.Width, rc.Height / 2);
            g.Clip = reg;
        }
        var sz = g.MeasureString(text, f);
        g.DrawString(text, f, Brushes.White, rc.X + (rc.Width - sz.Width) / 2, rc.Y + (rc.Height - sz.Height) / 2);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        var s = this.CurrentDpi / 96f;
        // Every animation is driven by elapsed seconds, so motion speed does not depend on how
        // often the timer actually fires.
        var t = (float)_clock.Elapsed.TotalSeconds;
        var w = Width;
        var h = Height;

        using (var bg = new LinearGradientBrush(new Rectangle(0, 0, w, h), Color.FromArgb(14, 26, 58), Color.FromArgb(8, 15, 36), 90f))
            g.FillRectangle(bg, 0, 0, w, h);
        // The two background glows drift on slow sine and cosine paths around fixed fractions of
        // the window size.
        UpdateProgressCard.Glow(g, w * (.2f + .05f * MathF.Sin(t * .5f)), h * (.22f + .06f * MathF.Cos(t * .4f)), 220 * s, Color.FromArgb(55, Amber));
        UpdateProgressCard.Glow(g, w * (.85f + .04f * MathF.Cos(t * .45f)), h * (.8f + .05f * MathF.Sin(t * .35f)), 200 * s, Color.FromArgb(55, Violet));
        using (var path = UpdateProgressCard.Rounded(new RectangleF(.5f, .5f, w - 1.5f, h - 1.5f), 20 * s))
        using (var pen = new Pen(Color.FromArgb(34, 255, 255, 255), 1f))
            g.DrawPath(pen, path);

        // 회전하는 궤도 링 + 겹친 SD 카드 두 장
        var r = (ox: 50f * s, oy: 50f * s, sr: 20f * s);
        using (var ring = new Pen(Color.FromArgb(40, 255, 255, 255), 3.5f * s))
            g.DrawEllipse(ring, r.ox - r.sr, r.oy - r.sr, r.sr * 2, r.sr * 2);
        // The arc advances 120 degrees per second; at t = 4 s the sweep is 480 mod 360 = 120
        // degrees.
        var sweep = (float)(t * 120 % 360);
        using (var sb = new LinearGradientBrush(new RectangleF(r.ox - r.sr, r.oy - r.sr, r.sr * 2, r.sr * 2), Amber, Violet, sweep))
        using (var arc = new Pen(sb, 3.5f * s) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            g.DrawArc(arc, r.ox - r.sr, r.oy - r.sr, r.sr * 2, r.sr * 2, sweep, 130f);
        {
            // The two card icons shift in opposite horizontal directions by up to 1.5 scaled
            // pixels.
            var dx = 1.5f * s * MathF.Sin(t * 2.2f);
            DrawSd(g, r.ox - 10 * s - dx, r.oy - 9 * s, 11 * s, 15 * s, Color.FromArgb(148, 163, 184));
            DrawSd(g, r.ox - 1 * s + dx, r.oy - 6 * s, 11 * s, 15 * s, Amber);

            using var f15 = new Font("맑은 고딕", 15f, FontStyle.Bold);
            g.DrawString("메모리가 여러 개 꽂혀 있습니다", f15, Brushes.White, 84 * s, 22 * s);
            var sub = $"{_items.Count}개 꽂힘 · 업데이트할 메모리 하나만 남겨 주세요";
            using (var f85 = new Font("맑은 고딕", 8.5f, FontStyle.Bold))
            {
                // The subtitle pill is sized to the measured text plus 16 scaled pixels of
                // padding, so its width follows the card-count text.
                var szSub = g.MeasureString(sub, f85);
                Pill(g, new RectangleF(86 * s, 54 * s, szSub.Width + 16 * s, 21 * s), sub, f85,
                    Color.FromArgb(46, Amber), Color.FromArgb(254, 215, 170));
            }
            using (var fBody = new Font("맑은 고딕", 10f))
            using (var whiteish = new SolidBrush(Color.FromArgb(222, 230, 248)))
            {
                g.DrawString("필요 없는 메모리의 [안전하게 제거] 를 누른 뒤 빼 주세요.", fBody, whiteish, 36 * s, 94 * s);
                g.DrawString("하나만 남으면 바로 이어서 인식합니다.", fBody, whiteish, 36 * s, 115 * s);
            }

            // 카드 행 — 몇 GB인지 + 알약 버튼으로 무슨 카드인지 안내
            using var fLetter = new Font("맑은 고딕", 15f, FontStyle.Bold);
            using var fSize = new Font("맑은 고딕", 10.5f, FontStyle.Bold);
            using var fKind = new Font("맑은 고딕", 9.5f);
            using var fTag = new Font("맑은 고딕", 8.3f, FontStyle.Bold);
            using var fBtn = new Font("맑은 고딕", 10f, FontStyle.Bold);
            // Rows start at Top0 and step by RowH + RowGap, the same 84 units OnLoad uses to size
            // the window.
            var rowY = Top0 * s;
            for (var i = 0; i < _items.Count; i++)
            {
                var it = _items[i];
                var state = _state[i];
                var rc = new RectangleF(36 * s, rowY, w - 72 * s, RowH * s);
                using (var path = UpdateProgressCard.Rounded(rc, 12 * s))
                {
                    // The border colour follows a priority: failed, then removed, then just
                    // inserted, then the default.
                    using var fb = new SolidBrush(Color.FromArgb(it.JustInserted && state != 2 ? 30 : 18, 255, 255, 255));
                    g.FillPath(fb, path);
                    using var pen = new Pen(state == 3 ? Color.FromArgb(110, Coral) : state == 2 ? Color.FromArgb(110, Mint)
                        : it.JustInserted ? Color.FromArgb(110, Cyan) : Color.FromArgb(46, 255, 255, 255), 1.2f * s);
                    g.DrawPath(pen, path);
                }
                // Removed rows show a grey icon and a dimmed letter whatever their kind.
                var iconColor = state == 2 ? Color.FromArgb(100, 116, 139) : KindColor(it.Kind);
                DrawSd(g, rc.X + 18 * s, rc.Y + (rc.Height - 46 * s) / 2, 36 * s, 46 * s, iconColor);
                var tx = rc.X + 70 * s;
                using (var fc = new SolidBrush(state == 2 ? Color.FromArgb(140, 255, 255, 255) : Color.White))
                    g.DrawString($"{it.Letter}:", fLetter, fc, tx, rc.Y + 9 * s);
                var szLetter = g.MeasureString($"{it.Letter}:", fLetter);
                var sizeX = tx + szLetter.Width + 2 * s;
                using (var fc = new SolidBrush(Color.FromArgb(214, 223, 243)))
                    g.DrawString(it.SizeText, fSize, fc, sizeX, rc.Y + 15 * s);
                if (it.JustInserted && state != 2)
                {
                    var sz2 = g.MeasureString(it.SizeText, fSize);
                    // The badge is placed after the measured size text so the two never overlap.
                    var badge = new RectangleF(sizeX + sz2.Width + 6 * s, rc.Y + 15 * s, 62 * s, 20 * s);
                    Pill(g, badge, "방금 꽂음", fTag, Color.FromArgb(60, Cyan), Color.FromArgb(165, 243, 252));
                }
                // Removed and failed rows replace the kind text with a status caption. The caption
                // box leaves room for the icon and the 160-unit button area and trims long text to
                // one line with an ellipsis.
                var kind = state == 2 ? "제거됨 - 이제 빼셔도 됩니다"
                    : state == 3 ? "제거하지 못했습니다 - 아래 안내를 보세요" : it.KindText;
                using (var fc = new SolidBrush(state == 2 ? Mint : state == 3 ? Coral : ControlPaint.Light(KindColor(it.Kind), .35f)))
                    g.DrawString(kind, fKind, fc, new RectangleF(tx, rc.Y + 44 * s, rc.Width - 70 * s - 160 * s, 22 * s),
                        new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap });

                // 오른쪽 버튼 — 안전하게 제거 / 내리는 중 / 빼셔도 됨
                var btn = new RectangleF(rc.Right - 14 * s - 136 * s, rc.Y + (rc.Height - 38 * s) / 2, 136 * s, 38 * s);
                // This rectangle is stored on every paint for HitTest, so clicks always follow the
                // layout last drawn.
                _btnRow[i] = btn;
                if (state == 1)
                {
                    Pill(g, btn, "내리는 중…", fBtn, Color.FromArgb(40, 255, 255, 255), Color.FromArgb(180, 255, 255, 255));
                }
                else if (state == 2)
                {
                    Pill(g, btn, "빼셔도 됩니다", fBtn, Color.FromArgb(70, Mint), Color.White);
                }
                else
                {
                    // Only waiting and failed rows get the glowing button, which matches what
                    // HitTest accepts. Failed rows use warmer colours and a retry label.
                    GlowButton(g, btn, state == 3 ? "다시 제거" : "안전하게 제거", fBtn,
                        state == 3 ? Amber : Cyan, state == 3 ? Coral : Blue, _hover == i, s);
                }
                rowY += (RowH + RowGap) * s;
            }

            using var fst = new Font("맑은 고딕", 9.5f);
            using var fstc = new SolidBrush(_statusColor);
            // The status line sits just below the last row and is trimmed to a single line.
            g.DrawString(_status, fst, fstc, new RectangleF(36 * s, rowY + 2 * s, w - 72 * s, 24 * s),
                new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap });

            var btnH2 = 46 * s;
            var btnW2 = 200 * s;
            var y = h - btnH2 - 22 * s;
            // The close button is anchored to the bottom edge. Its rectangle is saved for HitTest,
            // which checks it before any row.
            _btnClose = new RectangleF((w - btnW2) / 2, y, btnW2, btnH2);
            using (var path = UpdateProgressCard.Rounded(_btnClose, btnH2 / 2))
            {
                using var fb = new SolidBrush(Color.FromArgb(_hover == -2 ? 46 : 28, 255, 255, 255));
                g.FillPath(fb, path);
                using var pen = new Pen(Color.FromArgb(70, 255, 255, 255), 1f * s);
                g.DrawPath(pen, path);
            }
            using var fL = new Font("맑은 고딕", 11f, FontStyle.Bold);
            var sz = g.MeasureString("닫  기", fL);
            g.DrawString("닫  기", fL, Brushes.White, _btnClose.X + (btnW2 - sz.Width) / 2, _btnClose.Y + (btnH2 - sz.Height) / 2);
        }
    }
}
