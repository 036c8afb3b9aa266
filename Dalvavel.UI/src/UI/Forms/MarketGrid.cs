/*
 * Paints a scrollable grid of listing cards for MarketPost items, a centred pager under the last
 * row when there is more than one page, and an empty-state panel with a posting button when there
 * are no items. OnPaint computes the layout and rebuilds the hit-test lists _rects and _pgRects.
 * The mouse handlers read those lists to raise Open, PageClick or Write, so clicks always match
 * the last painted frame. The hover lift works only while Anim is called from outside with a time
 * value: Anim eases each card's lift toward its hover target and repaints, and OnPaint reads the
 * lift values.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using Dalvavel.Core.Models;

namespace Dalvavel.UI.Forms;

/// <summary>중고나라 카드 그리드 — 부드러운 호버/애니메이션</summary>
internal sealed class MarketGrid : Control
{
    /// <summary>DPI 스케일 — 96dpi 기준</summary>
    private int S(int v) => (int)(v * this.CurrentDpi / 96f);

    /// <summary>
    /// SetItems stores the caller's list reference here.
    /// </summary>
    private List<MarketPost> _items = new();
    /// <summary>
    /// Filled by OnPaint with every card's rectangle, off-screen ones included; used for hit
    /// testing and by Anim to know which post ids to ease.
    /// </summary>
    private readonly List<(Rectangle r, MarketPost it)> _rects = new();
    /// <summary>
    /// _scroll is a pixel offset from the top. _contentH is set at the end of OnPaint, so wheel
    /// clamping uses the height from the previous paint.
    /// </summary>
    private int _scroll, _contentH;
    public int Count => _items.Count;
    public event Action<MarketPost>? Open;
    public event Action? Write;
    public int Page { get; set; }
    public event Action<int>? PageClick;          // 페이지 버튼 클릭
    /// <summary>
    /// Holds only enabled, non-current pager buttons, so clicking the current page or a greyed
    /// arrow does nothing.
    /// </summary>
    private readonly List<(Rectangle r, int page)> _pgRects = new();
    private int _pgHover = -1;
    /// <summary>
    /// SetItems resets this to empty, so a custom empty message must be set after calling SetItems.
    /// </summary>
    public string Empty { get; set; } = "";
    public string MyBranch { get; set; } = "";
    public int Pages { get; set; } = 1;

    /// <summary>페이지 하단 페이저 — &lt; 숫자 &gt; (컬러 고정)</summary>
    private void DrawPager(Graphics g, int top)
    {
        using var fontBtn = new Font("맑은 고딕", 10f, FontStyle.Bold);

        int totalPages = Pages;
        // Shows a window of at most 9 page numbers around Page. For example, with Pages=20 and
        // Page=10, start=clamp(6,0,11)=6 and end=min(19,14)=14, so buttons 7 to 15 are shown. With
        // Pages=3, start=0 and end=2.
        int start = Math.Clamp(Page - 4, 0, Math.Max(0, totalPages - 9));
        int end = Math.Min(totalPages - 1, start + 8);

        var items = new List<(string text, int page, bool active, bool enabled)>();
        // The arrows carry Page-1 and Page+1 as targets. They are disabled at either end, drawn
        // grey and left out of _pgRects.
        items.Add(("‹", Page - 1, false, Page > 0));
        for (int p = start; p <= end; p++) items.Add(((p + 1).ToString(), p, p == Page, true));
        items.Add(("›", Page + 1, false, Page < totalPages - 1));

        int btnW = S(36), gap = S(6);
        // At 96 dpi, 11 buttons take 11*36+10*6=456 px; in an 800 px control the row starts at
        // x=172.
        int totalW = items.Count * btnW + (items.Count - 1) * gap;
        int x = (Width - totalW) / 2;
        int y = top + S(8);

        foreach (var (text, page, active, enabled) in items)
        {
            var r = new Rectangle(x, y, btnW, btnW);
            bool hot = enabled && _pgHover == page && !active;
            // A radius of half the button width makes each button a circle.
            using (var p = UiStyle.RoundedRect(r, btnW / 2))
            {
                using var b = new SolidBrush(active ? Color.FromArgb(14, 30, 58)
                                            : hot ? Color.FromArgb(232, 236, 244)
                                            : Color.White);
                g.FillPath(b, p);
                if (!active)
                {
                    using var pen = new Pen(Color.FromArgb(222, 226, 234));
                    g.DrawPath(pen, p);
                }
            }
            TextRenderer.DrawText(g, text, fontBtn, r,
                active ? Color.White : enabled ? MarketArt.Ink : Color.FromArgb(200, 204, 212),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            if (enabled && !active) _pgRects.Add((r, page));
            x += btnW + gap;
        }
    }

    // 호버 리프트 애니메이션
    private readonly Dictionary<int, float> _lift = new();
    private int _hover = -1;
    /// <summary>
    /// Animation time handed to the category art, the photo art and the NEW pulse.
    /// </summary>
    private float _t;

    public MarketGrid()
    {
        // Double buffering avoids flicker from per-tick repaints. ResizeRedraw makes the column
        // count follow the width. Selectable lets Focus() in OnMouseClick take effect.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw |
                 ControlStyles.Selectable, true);
        BackColor = Color.FromArgb(246, 247, 250);
    }

    /// <summary>
    /// Scroll returns to the top. Lift values in _lift are kept by post id.
    /// </summary>
    public void SetItems(List<MarketPost> items)
    { _items = items; _scroll = 0; Empty = ""; Invalidate(); }

    /// <summary>
    /// Set only when the empty state is painted; clicks also check that the list is empty, so an
    /// older rectangle cannot fire Write.
    /// </summary>
    private Rectangle _emptyBtn;

    public void Anim(float t)
    {
        _t = t;
        foreach (var (r, it) in _rects)
        {
            float target = _hover == it.Id ? 1f : 0f;
            float cur = _lift.TryGetValue(it.Id, out var v) ? v : 0f;
            // Exponential easing: each call covers 25% of the remaining distance, so from 0 toward
            // 1 the lift goes 0.25, 0.4375, 0.578, and reaches about 0.94 after 10 calls.
            cur += (target - cur) * 0.25f;
            _lift[it.Id] = cur;
        }
        if (Visible) Invalidate();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        int max = Math.Max(0, _contentH - Height);
        // Integer division counts whole notches, so one notch up (Delta 120) scrolls up by S(80)
        // px, and a Delta below 120 moves nothing.
        _scroll = Math.Clamp(_scroll - e.Delta / 120 * S(80), 0, max); Invalidate();
    }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        int h = -1;
        foreach (var (r, it) in _rects) if (r.Contains(e.Location)) { h = it.Id; break; }
        bool overEmpty = _items.Count == 0 && _emptyBtn.Contains(e.Location);
        int pg = -1;
        foreach (var (r, page) in _pgRects) if (r.Contains(e.Location)) { pg = page; break; }
        _pgHover = pg;
        // Nothing is invalidated here; hover changes for cards and the pager appear on the next
        // repaint, normally the next Anim tick.
        Cursor = (h >= 0 || overEmpty || pg >= 0) ? Cursors.Hand : Cursors.Default;
        _hover = h;
    }
    /// <summary>
    /// Only the card hover is cleared; the pager hover stays until the next mouse move.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) => _hover = -1;
    protected override void OnMouseClick(MouseEventArgs e)
    {
        Focus();
        // Checks run in order: the empty-state button, then the cards, then the pager, with the
        // first hit winning.
        if (_items.Count == 0 && _emptyBtn.Contains(e.Location)) { Write?.Invoke(); return; }
        foreach (var (r, it) in _rects) if (r.Contains(e.Location)) { Open?.Invoke(it); return; }
        foreach (var (r, page) in _pgRects) if (r.Contains(e.Location)) { PageClick?.Invoke(page); return; }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(BackColor);
        _rects.Clear();

        if (_items.Count == 0)
        {
            _pgRects.Clear();
            using var f = new Font("맑은 고딕", 12, FontStyle.Bold);
            var iconArea = new Rectangle(Width / 2 - S(80), S(40), S(160), S(110));
            using (var path = MarketArt.RR(iconArea, S(18)))
            {
                var st = g.Save();
                g.SetClip(path);
                // Clipped to the rounded rectangle so the art keeps its corners; the art is drawn
                // at a fixed category and variant.
                MarketArt.DrawCategoryArt(g, iconArea, "기타", _t, 7);   // 빈 상태는 박스 아이콘
                g.Restore(st);
            }
            // Shows Empty if it has been set, otherwise the default text.
            TextRenderer.DrawText(g, _items.Count == 0 && Empty.Length > 0 ? Empty : "물건이 없습니다", f,
                new Rectangle(0, S(166), Width, S(30)),
                MarketArt.Sub, TextFormatFlags.HorizontalCenter);

            _emptyBtn = new Rectangle(Width / 2 - S(90), S(206), S(180), S(40));
            using (var p = UiStyle.RoundedRect(_emptyBtn, S(20)))
            using (var br = new SolidBrush(MarketArt.Gold)) g.FillPath(br, p);
            using var f2 = new Font("맑은 고딕", 10.5f, FontStyle.Bold);
            TextRenderer.DrawText(g, "＋ 내 물건 올리기", f2, _emptyBtn, Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            return;
        }

        // One column per S(230) px, clamped to 1–4. At 96 dpi and Width 800 this gives 3 columns,
        // cardW=(792-24)/3-4=252, photoH=141 and cardH=259.
        int cols = Math.Clamp((Width - S(8)) / S(230), 1, 4);
        int gap = S(12);
        int cardW = (Width - S(8) - gap * (cols - 1)) / cols - S(4);
        int photoH = (int)(cardW * 0.56f);
        int cardH = photoH + S(118);
        using var fTitle = new Font("맑은 고딕", 10f, FontStyle.Bold);
        using var fPrice = new Font("맑은 고딕", 13f, FontStyle.Bold);
        using var fSmall = new Font("맑은 고딕", 8.8f);
        using var fTag = new Font("맑은 고딕", 8.5f, FontStyle.Bold);

        for (int i = 0; i < _items.Count; i++)
        {
            var it = _items[i];
            int col = i % cols, row = i / cols;
            float lift = _lift.TryGetValue(it.Id, out var lv) ? lv : 0f;
            // A full lift raises the card by S(4) px.
            int liftPx = (int)(lift * S(4));

            var r = new Rectangle(S(6) + col * (cardW + gap), S(6) + row * (cardH + gap) - _scroll - liftPx, cardW, cardH);
            // Off-screen cards are not drawn but are still recorded, so Anim keeps easing their
            // lift.
            if (r.Bottom < -S(20) || r.Top > Height + S(20)) { _rects.Add((r, it)); continue; }

            // ── 그림자 (호버 시 강화) ──
            for (int s = 3; s >= 1; s--)
            {
                // Three shadow layers offset downward by 2, 4 and 6 scaled px, plus half the lift.
                using var p = UiStyle.RoundedRect(new Rectangle(r.X, r.Y + s * S(2) + liftPx / 2, r.Width, r.Height), S(14));
                // Alpha is (8+10*lift)/s, giving 8, 4 and 2 at rest and 18, 9 and 6 when fully
                // lifted.
                using var b = new SolidBrush(Color.FromArgb((int)((8 + lift * 10) / s), 20, 30, 60));
                g.FillPath(b, p);
            }
            // 카드
            using (var p = UiStyle.RoundedRect(r, S(14)))
            {
                using var b = new SolidBrush(Color.White);
                g.FillPath(b, p);
                // The border turns gold once the lift passes 0.2, partway into the hover
                // animation.
                using var pen = new Pen(lift > 0.2f ? MarketArt.Lighten(MarketArt.Gold, 0.3f) : Color.FromArgb(228, 232, 240), lift > 0.2f ? 1.6f : 1f);
                g.DrawPath(pen, p);
            }

            // ── 사진 영역 (예쁘게 그려지는 대표 이미지) ──
            var photo = new Rectangle(r.X, r.Y, r.Width, photoH);
            using (var p = MarketArt.TopRounded(photo, S(14)))
            {
                // Clipping to the top-rounded shape keeps the photo art inside the card's upper
                // corners.
                var st = g.Save(); g.SetClip(p);
                MarketArt.DrawPhotoArea(g, photo, it, _t);
                // Status 2 washes the photo with translucent white; the same status also greys the
                // title and price below.
                if (it.Status == 2) using (var b = new SolidBrush(Color.FromArgb(130, 255, 255, 255))) g.FillRectangle(b, photo);
                g.Restore(st);
            }

            // 상태 태그 (pill)
            string st2 = it.StatusText;
            // Pill colour: status 0 is green, 1 is amber, and any other value is grey.
            var stc = it.Status == 0 ? Color.FromArgb(0, 150, 90) : it.Status == 1 ? Color.FromArgb(220, 140, 20) : Color.FromArgb(120, 128, 140);
            // The pill width follows the measured status text plus S(14) padding.
            var pillR = new Rectangle(photo.X + S(10), photo.Y + S(10),
                TextRenderer.MeasureText(st2, fTag).Width + S(14), S(22));
            using (var p = UiStyle.RoundedRect(pillR, S(11)))
            using (var b = new SolidBrush(Color.FromArgb(230, stc))) g.FillPath(b, p);
            TextRenderer.DrawText(g, st2, fTag, pillR, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

            // 'NEW' 배지 — 24시간 이내 등록된 글에 펄스
            if ((DateTime.Now - it.CreatedAt).TotalHours < 24 && it.Status != 2)
            {
                // Shown only for posts under 24 hours old that are not status 2. The pulse stays
                // in [0,1] and repeats every 1/6 of _t; the Id term shifts each card's phase.
                float pulse = 0.5f + 0.5f * (float)Math.Sin((_t * 6 + it.Id * 0.3f) * Math.PI * 2);
                var newR = new Rectangle(photo.Right - S(56), photo.Y + S(10), S(46), S(22));
                // 글로우 (외곽 펄스) — GDI+에서 SolidBrush accent 알파 적용
                using (var glow = new SolidBrush(Color.FromArgb((int)(60 * pulse), MarketArt.Gold)))
                    g.FillEllipse(glow, newR.X - S(6), newR.Y - S(6), newR.Width + S(12), newR.Height + S(12));
                using (var p = UiStyle.RoundedRect(newR, S(11)))
                using (var b = new SolidBrush(MarketArt.Gold)) g.FillPath(b, p);
                TextRenderer.DrawText(g, "NEW", fTag, newR, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }

            // '내 글' 배지 — 본인이 올린 글
            if (MyBranch.Length > 0 && it.BranchId == MyBranch)
            {
                // The check for an empty MyBranch keeps posts with an empty BranchId from
                // matching.
                var myR = new Rectangle(photo.X + S(10), photo.Bottom - S(30), S(56), S(20));
                using (var p = UiStyle.RoundedRect(myR, S(10)))
                using (var b = new SolidBrush(Color.FromArgb(200, 14, 30, 58))) g.FillPath(b, p);
                TextRenderer.DrawText(g, "내 글", fTag, myR, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }

            // 사진 개수
            if (it.PhotoCount > 1)
            {
                var picR = new Rectangle(photo.Right - S(46), photo.Bottom - S(28), S(36), S(18));
                using (var p = UiStyle.RoundedRect(picR, S(9)))
                using (var b = new SolidBrush(Color.FromArgb(150, 0, 0, 0))) g.FillPath(b, p);
                TextRenderer.DrawText(g, "📷" + it.PhotoCount, fTag, picR, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }

            // ── 텍스트 ──
            int tx = r.X + S(14), tw = r.Width - S(28);
            var catC = MarketArt.CategoryColor(it.Category);     // 카테고리별 컬러
            // Condition is appended after a separator only when it is non-empty.
            TextRenderer.DrawText(g, it.Category + (it.Condition.Length > 0 ? " · " + it.Condition : ""), fSmall,
                new Rectangle(tx, photo.Bottom + S(8), tw, S(18)), catC, TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
            TextRenderer.DrawText(g, it.Title, fTitle,
                new Rectangle(tx, photo.Bottom + S(26), tw, S(24)),
                it.Status == 2 ? MarketArt.Sub : MarketArt.Ink, TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
            // 가격 — 나눔은 초록, 판매완료는 톤 다운 컬러
            Color priceC = it.PriceType == 2 ? Color.FromArgb(0, 150, 90)     // 나눔
                : it.Status == 2 ? MarketArt.Sub                                // 판매완료
                : Color.FromArgb(14, 30, 58);                                   // 네이비 (금빛 X)
            TextRenderer.DrawText(g, it.PriceText, fPrice,
                new Rectangle(tx, photo.Bottom + S(52), tw, S(30)), priceC, TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            // 구분선
            using (var pen = new Pen(Color.FromArgb(238, 240, 245)))
                g.DrawLine(pen, tx, photo.Bottom + S(86), tx + tw, photo.Bottom + S(86));
            // Narrowed by S(70) to leave room for the right-aligned relative time.
            TextRenderer.DrawText(g, "📍 " + it.Region + "  " + it.ShopName, fSmall,
                new Rectangle(tx, photo.Bottom + S(92), tw - S(70), S(18)), MarketArt.Sub,
                TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
            TextRenderer.DrawText(g, MarketArt.Ago(it.CreatedAt), fSmall,
                new Rectangle(tx + tw - S(70), photo.Bottom + S(92), S(70), S(18)), MarketArt.Sub,
                TextFormatFlags.Right | TextFormatFlags.SingleLine);

            _rects.Add((r, it));
        }

        // Ceiling division, so 7 items in 3 columns take 3 rows.
        int rows = (_items.Count + cols - 1) / cols;
        _contentH = S(12) + rows * (cardH + gap);
        _pgRects.Clear();
        // 페이저 (페이지가 2개 이상일 때)
        if (Pages > 1)
        {
            // The pager top sits just below the last row and scrolls with the content.
            DrawPager(g, S(6) + rows * (cardH + gap) - _scroll);
            // Reserves room for the pager row: the S(8) offset, the S(36) button and a margin.
            _contentH += S(56);
        }
        if (_contentH > Height)
        {
            float ratio = (float)Height / _contentH;
            int barH = Math.Max(S(40), (int)(Height * ratio));
            // Thumb position scales with _scroll. For example, with Height 600, _contentH 1200 and
            // _scroll 300, barH is 300 and barY is 300*0.5=150.
            int barY = (int)((Height - barH) * ((float)_scroll / Math.Max(1, _contentH - Height)));
            using var p = UiStyle.RoundedRect(new Rectangle(Width - S(6), barY, S(4), barH), S(2));
            using var b = new SolidBrush(Color.FromArgb(70, 20, 30, 60));
            g.FillPath(b, p);
        }
    }
}
