/*
 * Lays out and paints the board window's content area. LayoutShell places the list panel below the
 * header band, and that panel's SizeChanged runs FitGrid. FitGrid splits the panel into a list
 * card and, when wide enough, a detail card beside it, and records the result in _split, _wantBack
 * and the two card rectangles. UpdateDetailBar and PaintCards read that state, so FitGrid must run
 * before them after any resize. PaintRow draws each grid row by hand from the post held in the
 * row's Tag.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Dalvavel.Core.Services;

namespace Dalvavel.UI.Forms;

/// <summary>게시판 창 — 배치/페인팅.</summary>
public partial class NoticeBoardForm
{
    // ---- 배치 ----

    /// <summary>셸 클라이언트 영역 안쪽으로 목록 패널을 보드별 띠 높이만큼 내려 놓고 크기를 맞춘다.</summary>
    private void LayoutShell()
    {
        int w = ClientSize.Width, h = ClientSize.Height;
        // Does nothing while the client area has no size. The panel height is clamped to at least
        // 1, so a window shorter than the band still gets a valid panel.
        if (w <= 0 || h <= 0) return;
        // Moving or resizing the panel raises its SizeChanged, which is wired to FitGrid, so this
        // call also lays out the cards again.
        _listPanel.SetBounds(0, _bandH, w, Math.Max(1, h - _bandH));
    }
    /// <summary>그리드 둥근 클립 — 크기가 8px 이상일 때만 건다.</summary>
    private void ClipGridRound()
    {
        // Any exception while building the region is swallowed, so a resize is never aborted and
        // the grid keeps its previous clip.
        try
        {
            if (_grid.Width < 8 || _grid.Height < 8) return;
            // The rounded path is built in the grid's own coordinates (0,0 to its size), because
            // Region is relative to the control and not to its parent.
            using var p = UiStyle.RoundedRect(new Rectangle(0, 0, _grid.Width, _grid.Height), S(10));
            _grid.Region = new Region(p);
        }
        catch { }
    }
    /// <summary>목록 패널 크기에 맞춰 목록 카드(그리드)를 놓고, 넓은 화면이면
    /// 오른쪽에 같은 높이의 내용 카드를 나란히 둔다.</summary>
    private void FitGrid()
    {
        // Runs from the list panel's SizeChanged and from the show, list and load paths. It does
        // nothing until the panel has a height.
        if (_grid == null || _listPanel.ClientSize.Height <= 0) return;
        int barTop = _toolbar?.Height ?? 0;          // 검색/글쓰기 줄 높이
        int wClient = _listPanel.ClientSize.Width, hClient = _listPanel.ClientSize.Height;
        int margin = S(14), gap = S(12);
        int inset = S(14);                           // 카드 아래 여백
        int padBottom = S(6);                        // 카드 안쪽 여백
        // The card fills the panel below the toolbar minus the bottom inset, but is never shorter
        // than 60 scaled pixels.
        int visH = Math.Max(S(60), hClient - barTop - inset);

        _grid.RowTemplate.Height = RowH;
        // Existing rows are reset as well, because the template height only applies to rows added
        // after it changes.
        foreach (DataGridViewRow r in _grid.Rows) r.Height = RowH;
        // The threshold scales with DPI: 720px at 96 DPI, and S(720) = 1080px at 144 DPI.
        _split = wClient >= S(720);                                  // 넓은 화면 → 목록과 내용을 나란히
        if (_split)
        {
            // The list card takes 42% of the width left after margins and gap, with a minimum of
            // 340 scaled pixels. At 96 DPI and 1000px, (1000 - 28 - 12) * 0.42 = 403, and the
            // detail card gets 960 - 403 = 557.
            int leftW = Math.Max(S(340), (int)((wClient - margin * 2 - gap) * 0.42));
            _gridCard = new Rectangle(margin, barTop, leftW, visH);
            _detailCard = new Rectangle(margin + leftW + gap, barTop,
                                        wClient - margin * 2 - gap - leftW, visH);
            // The grid sits 1px inside the card horizontally and padBottom inside it vertically,
            // so the painted card edge stays visible around it.
            _grid.SetBounds(_gridCard.X + 1, _gridCard.Y + padBottom,
                            _gridCard.Width - 2, _gridCard.Height - padBottom * 2);
            _detailPanel.SetBounds(_detailCard.X + padBottom, _detailCard.Y + padBottom,
                                   _detailCard.Width - padBottom * 2, _detailCard.Height - padBottom * 2);
            // 목록이 옆에 보이므로 [목록] 버튼은 숨긴다.
            _wantBack = false;
            if (_btnBack != null) _btnBack.Visible = false;
        }
        else
        {
            _gridCard = new Rectangle(margin, barTop, wClient - margin * 2, visH);
            // An empty detail rectangle makes PaintCards skip the second card in narrow mode.
            _detailCard = Rectangle.Empty;
            _grid.SetBounds(_gridCard.X + 1, _gridCard.Y + padBottom,
                            _gridCard.Width - 2, _gridCard.Height - padBottom * 2);
            // In narrow mode an open detail panel covers the list card exactly, so list and detail
            // take turns in the same place.
            if (_detailPanel.Visible) _detailPanel.Bounds = _grid.Bounds;
            // Narrow mode needs the back button, because the list is hidden while a post is open.
            _wantBack = true;
            if (_btnBack != null) _btnBack.Visible = true;
        }
        // Must run after _wantBack is set, because UpdateDetailBar reads it.
        UpdateDetailBar();
        if (_previewHint != null)
        {
            // The hint shows only while split mode leaves the right card empty.
            _previewHint.Visible = _split && !_detailPanel.Visible;
            if (_previewHint.Visible)
            {
                // 내용 카드 중앙
                _previewHint.Location = new Point(_detailCard.X + (_detailCard.Width - _previewHint.Width) / 2,
                                                  _detailCard.Y + (_detailCard.Height - _previewHint.Height) / 2);
                // Raised above the other list-panel controls so the grid or toolbar never covers
                // it.
                _previewHint.BringToFront();
            }
        }
        // Repaints the card backgrounds, because their rectangles may have just changed.
        _listPanel.Invalidate();
    }

    /// <summary>내용 화면 위 버튼 줄 — [목록]이나 수정/삭제 중 하나라도 보일 때만 보인다.</summary>
    private void UpdateDetailBar()
    {
        // _detailBar is created in BuildDetailView; before that there is nothing to update.
        if (_detailBar == null) return;
        // The whole bar hides when there is neither a back nor an edit action. Otherwise each
        // button follows its own flag, and edit and delete always appear together.
        bool show = _wantBack || _wantEdit;
        _detailBar.Visible = show;
        if (show)
        {
            if (_btnBack != null) _btnBack.Visible = _wantBack;
            if (_btnEdit != null) _btnEdit.Visible = _wantEdit;
            if (_btnDel != null) _btnDel.Visible = _wantEdit;
        }
    }

    /// <summary>목록 배경에 표와 내용이 놓이는 둥근 흰 카드.</summary>
    private void PaintCards(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        DrawCard(g, _gridCard);
        // The detail card exists only in split mode.
        if (_split) DrawCard(g, _detailCard);

        void DrawCard(Graphics g2, Rectangle inner)
        {
            // Skips empty rectangles, such as the detail card in narrow mode.
            if (inner.Width <= 0 || inner.Height <= 0) return;
            // Inflating by one scaled pixel lets the white fill reach just past the grid, which
            // sits 1px inside the card.
            var o = Rectangle.Inflate(inner, S(1), S(1));
            using var path = UiStyle.RoundedRect(o, S(12));
            using (var fill = new SolidBrush(Color.White)) g2.FillPath(fill, path);
            // 테두리는 오른쪽 위 귀퉁이부터 오른쪽·아래를 지나 왼쪽 아래 귀퉁이까지만 긋는다
            int d2 = S(12) * 2;
            using var bottom = new GraphicsPath();
            // The arcs start at 270° (top-right), 0° (bottom-right) and 90° (bottom-left).
            // GraphicsPath joins them with straight segments, giving the right and bottom edges
            // and part of the left-bottom corner, with no top or left line.
            bottom.AddArc(o.Right - d2, o.Y, d2, d2, 270, 90);
            bottom.AddArc(o.Right - d2, o.Bottom - d2, d2, d2, 0, 90);
            bottom.AddArc(o.X, o.Bottom - d2, d2, d2, 90, 90);
            using var pen = new Pen(CardBorder);
            g2.DrawPath(pen, bottom);
        }
    }


    /// <summary>목록 한 행: 윗줄은 말머리 칩 + 제목, 아랫줄은 작성자·날짜·조회 메타.</summary>
    private void PaintRow(Graphics g, Rectangle r, NoticeService.NoticePost p, bool sel, bool hover)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        bool pinned = p.Pinned && !IsCommunity;     // 중요 공지 강조 — 나눔터에는 핀 개념이 없다
        // Background precedence is selected, then hover, then pinned, then white.
        var bg = sel ? Color.FromArgb(232, 241, 252) : (hover ? Color.FromArgb(246, 249, 253) : (pinned ? Color.FromArgb(255, 248, 245) : Color.White));
        if (sel && IsCommunity) bg = Color.FromArgb(228, 246, 243);   // 나눔터 선택 행 — 민트 틴트
        using (var bb = new SolidBrush(bg)) g.FillRectangle(bb, r);
        using (var line = new Pen(Color.FromArgb(236, 240, 246)))       // 행 구분선
            g.DrawLine(line, r.Left + S(14), r.Bottom - 1, r.Right - S(14), r.Bottom - 1);
        if (sel || pinned)      // 선택/중요 표시 — 왼쪽 색 띠
        {
            using var bar = new SolidBrush(sel ? ThemeAccent : PinRed);
            // The marker is 4 scaled pixels wide and inset 8 from the row's top and bottom.
            g.FillRectangle(bar, r.Left, r.Top + S(8), S(4), r.Height - S(16));
        }

        var (tag, title) = SplitTag(p.Title);       // 제목 앞 [태그]는 말머리(pill)로 뽑아 보여 준다
        // Posts without a date (MinValue) never get NEW. Other posts get it for three days after
        // registration.
        bool isNew = p.RegDate != DateTime.MinValue && (DateTime.Now - p.RegDate).TotalDays < 3;
        int x = r.Left + S(16), right = r.Right - S(14);
        // In a 60px row at 96 DPI, the title line starts at top + 10 and the meta line at top +
        // 33.
        int rowY1 = r.Top + S(10), rowY2 = r.Top + r.Height / 2 + S(3);   // 제목 한 줄 + 메타 한 줄
        // Fonts are created on every row paint and disposed when the method returns.
        using var titleFont = new Font("맑은 고딕", 10.5f, pinned ? FontStyle.Bold : FontStyle.Regular);
        using var tagFont = new Font("맑은 고딕", 8.8f);
        using var nmFont = new Font("맑은 고딕", 8f, FontStyle.Bold);

        // 나눔터: 왼쪽에 작성자 아바타.
        if (IsCommunity)
        {
            int av = S(38);
            // Vertically centered: a 62px row with a 38px avatar puts its top 12px below the row
            // top.
            var avr = new Rectangle(x, r.Top + (r.Height - av) / 2, av, av);
            // A blank writer gets "?" as its name, which also decides the avatar color.
            string who = string.IsNullOrWhiteSpace(p.Writer) ? "?" : p.Writer.Trim();
            using (var brush = new SolidBrush(AvatarColor(who))) g.FillEllipse(brush, avr);
            using (var f = new Font("맑은 고딕", 11f, FontStyle.Bold))
                TextRenderer.DrawText(g, Initial(who), f, avr, Color.White,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            // Shifts the start of both the title and the meta line past the avatar.
            x += av + S(12);
        }

        // 말머리(중요/태그/NEW/자료)를 칩으로 제목 줄 앞에 그린다
        int titleX = x;
        // Each Pill call returns the x for the next chip, so chips chain left to right: pin, tag,
        // NEW, then the archive clip.
        if (pinned) titleX = Pill(g, "중요", titleX, rowY1, PinRed, Color.White, nmFont);
        if (!string.IsNullOrEmpty(tag)) titleX = Pill(g, tag, titleX, rowY1,
                IsCommunity ? Color.FromArgb(224, 244, 240) : Color.FromArgb(228, 236, 250),
                IsCommunity ? Color.FromArgb(13, 110, 104) : Color.FromArgb(32, 70, 140), nmFont);
        if (isNew) titleX = Pill(g, "NEW", titleX, rowY1, NewOrange, Color.White, nmFont);
        // Archive rows get the clip chip unless they are pinned, which keeps pinned rows short.
        if (_archive && !pinned) titleX = Pill(g, "📎", titleX, rowY1, Color.FromArgb(232, 245, 236), Color.FromArgb(30, 100, 70), nmFont);
        // The comment count is appended to the title only on the community board and only when it
        // is above zero.
        string titleShown = title, cmt = (IsCommunity && p.Comments > 0) ? $"  [{p.Comments}]" : "";
        // The title box keeps a width of at least 10 scaled pixels even when the chips reach the
        // right edge; EndEllipsis trims the text.
        var titleRect = new Rectangle(titleX, rowY1 - S(2), Math.Max(S(10), right - titleX), S(22));
        TextRenderer.DrawText(g, titleShown + cmt, titleFont, titleRect, pinned ? Color.FromArgb(150, 30, 30) : TitleInk,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        // The community board shows relative time, other boards show yyyy.MM.dd, and undated posts
        // show nothing.
        string date = p.RegDate == DateTime.MinValue ? "" : (IsCommunity ? Relative(p.RegDate) : p.RegDate.ToString("yyyy.MM.dd"));
        string meta = IsCommunity
            ? $"{(string.IsNullOrWhiteSpace(p.Writer) ? "익명" : p.Writer)}  ·  {date}  ·  👁 {p.Views}" + (p.Comments > 0 ? $"  ·  💬 {p.Comments}" : "")
            : $"{date}  ·  조회 {p.Views}";
        // The meta line starts at x, so on the community board it aligns with the title after the
        // avatar and not after the chips.
        TextRenderer.DrawText(g, meta, tagFont, new Rectangle(x, rowY2, Math.Max(S(10), right - x), S(20)), MetaGray,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }
}
