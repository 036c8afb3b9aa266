/*
 * Builds and drives a board window that shows a post list and an HTML detail view in one panel
 * under a themed header band. The constructor builds the list and detail controls, applies the
 * shell chrome, sizes the window and starts LoadListAsync on Load. LoadListAsync fills the grid
 * and hero statistics. A row click goes through OpenRowAsync to ShowDetailAsync, which fetches the
 * post and its comments, rebuilds the page HTML and decides whether edit and delete show. Comment,
 * reply, new, edit and delete actions call NoticeService and then reload the detail or the list,
 * sharing _current, _replyTo, _comments and _detailSeq.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalvavel.Core.Services;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 게시판 창.
///  - 목록(제목·등록일·조회) + 내용(HTML). 넓은 화면에서는 나란히, 좁으면 번갈아 보인다
///  - 작성 권한이면 새 글, 수정 권한이면 글 수정/삭제 (나눔터는 자기 글도 수정/삭제 가능)
///  - 댓글 보드는 댓글과 한 단계 답글을 단다
/// </summary>
public partial class NoticeBoardForm : Form
{
    private readonly NoticeService _svc;
    private readonly Action<string>? _log;
    private readonly string _writer;      // 작성자 이름
    private readonly string _board;       // 게시판 구분 (notice, navistory …)
    private readonly string _boardTitle;  // 창 제목으로 쓸 게시판 이름
    private readonly string _icon;        // 게시판 글 앞 이모지
    private readonly bool _canCreate;     // 글 작성 버튼
    private readonly bool _canModify;     // 남의 글 수정/삭제
    private readonly bool _allowComment;  // 댓글 보드 여부
    /// <summary>
    /// Adds the search box and button to the toolbar.
    /// </summary>
    private readonly bool _showSearch;
    private readonly bool _archive;       // 아카이브(자료실) 계열 말투/아이콘

    /// <summary>
    /// Centered hint for an empty detail card in split mode. Its visibility is decided in FitGrid
    /// and ShowDetailView.
    /// </summary>
    private Label? _previewHint;
    /// <summary>
    /// Set once the first post has been opened automatically, so later reloads do not reopen row 0.
    /// </summary>
    private bool _openedFirstOnce;
    private Panel _listPanel = null!;              // 띠 아래 목록/내용 영역
    private int _bandH;                           // 상단 보드별 그라데이션 띠 높이 (S())
    private Panel _detailPanel = null!;
    private Panel _detailBar = null!;                   // [목록] [✎수정][🗑삭제] 버튼 줄
    private bool _wantBack;                             // 목록 복귀 버튼(비좁을 때만)
    private bool _wantEdit;                             // 수정/삭제 버튼
    private Button? _btnBack;
    private Panel? _toolbar;
    private Panel? _heroBand;
    /// <summary>
    /// Scales a 96-DPI pixel value to the current DPI, truncating the fraction: at 144 DPI, S(10) =
    /// 15 and S(7) = 10.
    /// </summary>
    private int S(int v) => (int)(v * this.CurrentDpi / 96f);

    private DataGridView _grid = null!;
    private WebBrowser _view = null!;
    private TextBox? _search;
    /// <summary>
    /// OwnerEditable and IsCommunity test the same board key. OwnerEditable controls edit rights
    /// and IsCommunity controls look and wording.
    /// </summary>
    private bool OwnerEditable => _board == "navistory";   // 나눔터는 자기 글을 수정/삭제할 수 있다
    private bool IsNotice => _board == "notice";
    private bool IsCommunity => _board == "navistory";
    /// <summary>
    /// Each theme color is chosen community first, then archive, then the default.
    /// </summary>
    private Color Theme1 => IsCommunity ? Color.FromArgb(13, 110, 104)
        : _archive ? Color.FromArgb(30, 100, 70) : Color.FromArgb(23, 46, 96);
    private Color Theme2 => IsCommunity ? Color.FromArgb(22, 163, 148)
        : _archive ? Color.FromArgb(60, 150, 100) : Color.FromArgb(44, 92, 170);
    private Color ThemeAccent => IsCommunity ? Color.FromArgb(14, 135, 124)
        : _archive ? Color.FromArgb(40, 130, 85) : Color.FromArgb(32, 84, 168);
    private static readonly Color PinRed = Color.FromArgb(214, 52, 52);
    private static readonly Color NewOrange = Color.FromArgb(240, 120, 20);
    private static readonly Color CardBorder = Color.FromArgb(214, 222, 234);
    private static readonly Color BodyBack = Color.FromArgb(240, 244, 250);

    /// <summary>미리보기 모드 — 글을 열어도 조회수를 올리지 않는다.</summary>
    public bool PreviewOnly { get; set; }
    public Action<Graphics, Size>? ArtPainter { get; set; }
    public Control? ArtSurface => null;
    private static readonly Color MetaGray = Color.FromArgb(128, 138, 154);
    private static readonly Color TitleInk = Color.FromArgb(24, 34, 52);
    private static readonly Color[] AvatarPalette = {
        Color.FromArgb(14, 135, 124), Color.FromArgb(37, 99, 235), Color.FromArgb(217, 119, 6),
        Color.FromArgb(190, 24, 93), Color.FromArgb(124, 58, 237), Color.FromArgb(5, 150, 105),
        Color.FromArgb(220, 38, 38), Color.FromArgb(8, 145, 178), Color.FromArgb(101, 84, 192) };
    /// <summary>
    /// Community rows are 62 scaled pixels tall because they also hold the avatar; other rows are
    /// 60.
    /// </summary>
    private int RowH => S(IsCommunity ? 62 : 60);
    /// <summary>
    /// -1 means no row is under the mouse.
    /// </summary>
    private int _hoverRow = -1;
    /// <summary>
    /// Inx of the post shown in the detail view. At 0, comment, edit and delete return early.
    /// </summary>
    private int _current;
    private int _replyTo;                                     // 답글 대상(댓글 inx) — 0 이면 일반 댓글
    /// <summary>
    /// Comments of the shown post, replaced on every detail load. StartReply looks up reply targets
    /// here.
    /// </summary>
    private List<NoticeService.Comment> _comments = new();
    private Panel? _cmtBar;
    private Label? _replyHint;

    // ---- 히어로 칩 통계 ----
    private int _statTotal, _statPinned, _statToday;
    private DateTime _statLatest = DateTime.MinValue;
    /// <summary>
    /// Computed by FitGrid. PaintCards, ShowListView and ShowDetailView read them.
    /// </summary>
    private Rectangle _gridCard, _detailCard;
    private bool _split;
    public NoticeBoardForm(NoticeService svc, Action<string>? log, string writer,
                           string board, string boardTitle, string icon,
                           bool canCreate, bool canModify, bool allowComment, bool showSearch,
                           bool archiveStyle)
    {
        _svc = svc;
        _log = log;
        // Blank arguments fall back to notice-board defaults for writer, board key, title and
        // icon.
        _writer = string.IsNullOrWhiteSpace(writer) ? "관리자" : writer;
        _board = string.IsNullOrWhiteSpace(board) ? "notice" : board;
        _boardTitle = string.IsNullOrWhiteSpace(boardTitle) ? "공지사항" : boardTitle;
        _icon = string.IsNullOrWhiteSpace(icon) ? "📢" : icon;
        _canCreate = canCreate;
        _canModify = canModify;
        _allowComment = allowComment;
        _showSearch = showSearch;
        _archive = archiveStyle;
        Text = _boardTitle;
        FormBorderStyle = FormBorderStyle.None;   // 셸 창틀(UiStyle.ApplyCardChrome) 안에 내용
        StartPosition = FormStartPosition.Manual;
        BackColor = BodyBack;
        ShowInTaskbar = false;
        DoubleBuffered = true;   // 그리드 셀 그림의 깜빡임 방지
        // The detail panel is placed inside the list panel so both share the card area. It starts
        // hidden until a post is opened.
        BuildListView();
        BuildDetailView();
        _listPanel.Controls.Add(_detailPanel);
        _detailPanel.Visible = false;
        _previewHint = new Label
        {
            Text = _archive ? "왼쪽 목록에서 자료를 고르면 여기에 내용이 나옵니다" : "왼쪽 목록에서 글을 고르면 여기에 내용이 나옵니다",
            Font = new Font("맑은 고딕", 10f), ForeColor = Color.FromArgb(150, 162, 180),
            BackColor = Color.White, AutoSize = true, Visible = false
        };
        _listPanel.Controls.Add(_previewHint);
        Controls.Add(_listPanel);

        // 창틀에 제목을 두고, 그 아래 색띠(히어로)에 이 게시판에 대한 소개와 통계 칩을 놓는다.
        _bandH = UiStyle.ApplyCardChrome(this, _icon, _boardTitle, topBand: false,
            roundAll: false, singleLine: false, roundBottom: false);
        // When no band is found, the hero text and chips are skipped.
        _heroBand = UiStyle.FindCardBand(this);
        if (_heroBand != null)
        {
            string sub = IsCommunity ? "대리점끼리 묻고 답하는 곳 · 아는 것을 나눠 주세요"
                       : _archive ? "펌웨어·프로그램 자료"
                       : "누리지도 본사가 전하는 소식";
            // HeroChips is passed itself, not its result. LoadListAsync invalidates the band after
            // updating the statistics it reads.
            UiStyle.MakeHeroBand(_heroBand, _icon, sub, Theme1, Theme2, HeroChips);
        }
        // 창 크기는 띠 높이를 확정한 뒤 계산한다.
        float zoom = this.CurrentDpi / 144f;
        // Base size is given at 144 DPI: at 96 DPI the client area is 653×453 plus the band
        // height.
        ClientSize = new Size((int)(980 * zoom), (int)(680 * zoom) + _bandH);
        // 안쪽 패널은 도킹이 아니라 자리를 직접 잡는다 — 도킹하면 클라이언트 전체를 차지해
        // 띠에 그려 둔 배경을 가려 버리므로, 셸 안쪽 영역으로만 옮긴다.
        _listPanel.Dock = DockStyle.None;
        Resize += (_, __) => LayoutShell();
        Shown += (_, __) => LayoutShell();
        // Called now and again on Resize and Shown, because the client size can still change once
        // the window appears.
        LayoutShell();
        // The list loads once the form is loading. Errors are caught and reported inside
        // LoadListAsync.
        Load += async (_, __) => await LoadListAsync();
    }

    /// <summary>새 글 버튼 이름 — 게시판 성격마다 다르다(공지/자료실/나눔터).</summary>
    private string CreateLabel { get {
        // Notice first, then archive, then the generic write label.
        if (IsNotice) return "＋ 새 공지";
        return _archive ? "＋ 자료 등록" : "✏  글쓰기";
    } }

    #region 목록 화면

    private void BuildListView()
    {
        // 띠 아래 영역 전체를 한 장의 패널로 덮는다(표·내용 카드는 그 위에 그린다).
        _listPanel = new Panel { Dock = DockStyle.Fill, BackColor = BodyBack };
        _listPanel.Paint += PaintCards;   // 표(흰 카드) 테두리 — 없으면 표가 흰 사각형처럼 떠 보인다
        // DoubleBuffered is protected on Control, so it is set through reflection. If that fails
        // the panel just paints without buffering.
        try { typeof(Control).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.SetValue(_listPanel, true); } catch { }
        _grid = new DataGridView
        {
            Dock = DockStyle.None,                        // 카드 모양 바운드는 FitGrid 가 맞춘다
            AllowUserToAddRows = false, AllowUserToDeleteRows = false, ReadOnly = true,
            MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            RowHeadersVisible = false, ColumnHeadersVisible = false,
            AllowUserToResizeRows = false, AllowUserToResizeColumns = false,
            ScrollBars = ScrollBars.Vertical,
            BackgroundColor = Color.White, BorderStyle = BorderStyle.None,
            GridColor = Color.White,
            Font = new Font("맑은 고딕", 10f), Cursor = Cursors.Hand,
            // 셀 테두리를 없앤다 — 셀마다 회색 선이 카드 안에 보이지 않도록.
            CellBorderStyle = DataGridViewCellBorderStyle.None
        };
        // 둥근 클립은 핸들이 생길 때와 크기가 바뀔 때 다시 건다.
        _grid.Resize += (_, __) => ClipGridRound();
        _grid.HandleCreated += (_, __) => ClipGridRound();
        // A single fill column. Every visible part of a row is drawn in CellPainting, so the cell
        // value stays empty.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "row", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        _grid.RowTemplate.Height = RowH;
        _grid.CellPainting += (_, e) =>
        {
            // Header cells (RowIndex below 0) get default painting. Every body cell is fully
            // owner-drawn and marked Handled.
            if (e.RowIndex < 0 || e.Graphics == null) return;
            e.Handled = true;
            var row = _grid.Rows[e.RowIndex];
            // Rows without a post in their Tag are filled plain white.
            if (row.Tag is NoticeService.NoticePost post)
                PaintRow(e.Graphics, e.CellBounds, post, row.Selected, e.RowIndex == _hoverRow);
            else
                using (var bg = new SolidBrush(Color.White)) e.Graphics!.FillRectangle(bg, e.CellBounds);
        };
        // 그리드 가장자리(위·왼쪽·오른쪽) 선을 흰색으로 덮어 카드 안에 테두리가 비치지 않게 한다.
        _grid.Paint += (_, e) =>
        {
            using var bg = new Pen(Color.White);
            e.Graphics.DrawLine(bg, 0, 0, _grid.Width, 0);
            e.Graphics.DrawLine(bg, 0, 0, 0, _grid.Height);
            // The right edge uses Width - 1 because that is the last visible pixel column.
            e.Graphics.DrawLine(bg, _grid.Width - 1, 0, _grid.Width - 1, _grid.Height);
        };
        _grid.CellMouseEnter += (_, e) => { if (e.RowIndex == _hoverRow) return;
            // Only the previous and the new hover rows are invalidated. The previous index is
            // range-checked because the rows may have been cleared since.
            int prev = _hoverRow; _hoverRow = e.RowIndex; if (prev >= 0 && prev < _grid.Rows.Count) _grid.InvalidateRow(prev); if (_hoverRow >= 0) _grid.InvalidateRow(_hoverRow); };
        _grid.MouseLeave += (_, __) => { int prev = _hoverRow; _hoverRow = -1; if (prev >= 0 && prev < _grid.Rows.Count) _grid.InvalidateRow(prev); };
        _grid.SelectionChanged += (_, __) => _grid.Invalidate();   // 선택 표시(강조 띠) 갱신
        // Header clicks (index -1) are ignored. A click opens the row and counts a view.
        _grid.CellClick += async (_, e) => { if (e.RowIndex >= 0) await OpenRowAsync(e.RowIndex); };
        try { typeof(Control).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.SetValue(_grid, true); } catch { }
        _listPanel.Controls.Add(_grid);

        // The toolbar exists only if there is a search box or a create button. Its height is what
        // FitGrid uses as the card top.
        if (_showSearch || _canCreate)
        {
            _toolbar = new Panel { Dock = DockStyle.Top, Height = S(54), BackColor = BodyBack };
            if (_showSearch)
            {
                _search = new TextBox { Font = new Font("맑은 고딕", 10.5f), PlaceholderText = IsCommunity ? "제목·내용 검색" : "제목 검색" };
                // Enter reloads the list with the current search text. SuppressKeyPress keeps the
                // key from reaching the text box.
                _search.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await LoadListAsync(); } };
                _toolbar.Controls.Add(UiStyle.RoundField(_search, new Point(S(14), S(12)), new Size(S(250), S(34)), "🔍"));
                var btnFind = MakeButton("검색", new Point(S(272), S(12)), S(70), ThemeAccent, Color.White);
                btnFind.Click += async (_, __) => await LoadListAsync();
                _toolbar.Controls.Add(btnFind);
            }
            if (_canCreate)
            {
                // The community button is filled with the accent color. Other boards get a white
                // button, which MakeButton turns into a soft button.
                var btnNew = IsCommunity
                    ? MakeButton(CreateLabel, new Point(0, S(12)), S(120), ThemeAccent, Color.White)
                    : MakeButton(CreateLabel, new Point(0, S(12)), S(112), Color.White, Color.FromArgb(30, 90, 60), true);
                btnNew.Click += (_, __) => OpenNew();
                _toolbar.Controls.Add(btnNew);
                void PlaceNew()
                {
                    // 둥근 그림자/테두리가 툴바 배경에 남지 않게 두 자리 다 덮어 지운다.
                    var old = btnNew.Bounds;
                    // Right-aligns the button 14 scaled pixels from the toolbar edge. The old and
                    // new spots are invalidated with a 6px margin so the rounded edges repaint
                    // cleanly.
                    btnNew.Location = new Point(_toolbar.ClientSize.Width - btnNew.Width - S(14), S(12));
                    _toolbar.Invalidate(System.Drawing.Rectangle.Inflate(old, S(6), S(6)));
                    _toolbar.Invalidate(System.Drawing.Rectangle.Inflate(btnNew.Bounds, S(6), S(6)));
                }
                _toolbar.Resize += (_, __) => PlaceNew();
                PlaceNew();
            }
            _listPanel.Controls.Add(_toolbar);
        }
        // 창 크기가 바뀌면 표와 내용 카드를 다시 맞춘다.
        _listPanel.SizeChanged += (_, __) => FitGrid();
    }

    /// <summary>히어로 띠에 보이는 통계 칩(전체/중요/오늘 새 글/최근).</summary>
    private IList<string> HeroChips()
    {
        // Total always shows. Pinned shows only on the notice board when above zero, today's count
        // only on the community board, and latest only when some post has a date.
        var chips = new List<string> { $"전체 {_statTotal}" };
        if (IsNotice && _statPinned > 0) chips.Add($"중요 {_statPinned}");
        if (IsCommunity) chips.Add($"오늘 새 글 {_statToday}");
        if (_statLatest != DateTime.MinValue) chips.Add("최근 " + Relative(_statLatest));
        return chips;
    }

    /// <summary>둥근 말머리 칩을 그리고 다음 칩을 그릴 x 위치를 돌려준다.</summary>
    private int Pill(Graphics g, string text, int x, int y, Color back, Color fore, Font f)
    {
        int h = S(18);
        // The chip is the text width plus 8 scaled pixels. At 96 DPI a 30px text gives w = 38, and
        // the next chip starts at x + 44.
        int w = TextRenderer.MeasureText(text, f).Width + S(8);
        var r = new Rectangle(x, y + S(1), w, h);
        // A radius of half the height makes the chip ends fully round.
        using (var p = UiStyle.RoundedRect(r, h / 2))
        using (var br = new SolidBrush(back)) g.FillPath(br, p);
        TextRenderer.DrawText(g, text, f, r, fore, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        return x + w + S(6);
    }

    /// <summary>[태그] 제목 → (태그, 제목). 대괄호가 없으면 빈 태그.</summary>
    private static (string tag, string rest) SplitTag(string t)
    {
        t = (t ?? "").Trim();
        // Only a closing bracket at index 2 to 14 counts, so the tag is 1 to 13 characters before
        // trimming.
        if (t.StartsWith("["))
        {
            int i = t.IndexOf(']');
            if (i > 1 && i <= 14)
            {
                var tag = t.Substring(1, i - 1).Trim();
                var rest = t.Substring(i + 1).Trim();
                // "[안내] 점검" gives ("안내", "점검"). A title that is only a tag, or an empty tag, is
                // returned whole with no tag.
                if (tag.Length > 0 && rest.Length > 0) return (tag, rest);
            }
        }
        return ("", t);
    }

    /// <summary>사람이 읽는 시간 (방금 / 3시간 전 / 어제) — 나눔터 목록·상세에 쓴다.</summary>
    private static string Relative(DateTime t)
    {
        var d = DateTime.Now - t;
        // A future time gives a negative span and also shows as "방금".
        if (d.TotalMinutes < 1) return "방금";
        // Values are truncated: 90 minutes shows 1 hour, 36 hours shows 1 day, and 7 days or more
        // shows the date.
        if (d.TotalMinutes < 60) return $"{(int)d.TotalMinutes}분 전";
        if (d.TotalHours < 24) return $"{(int)d.TotalHours}시간 전";
        if (d.TotalDays < 7) return $"{(int)d.TotalDays}일 전";
        return t.ToString("yyyy.MM.dd");
    }

    /// <summary>작성자 아바타 글자 — 이름의 첫 글자(없으면 "?").</summary>
    private static string Initial(string who)
    {
        // Takes the first letter or digit, uppercased: "(lee)" gives "L". A name with neither
        // gives "?".
        foreach (char ch in who) if (char.IsLetterOrDigit(ch)) return ch.ToString().ToUpperInvariant();
        return "?";
    }

    /// <summary>작성자별로 같은 색을 쓴다(이름 해시). 작성자 칩·댓글 아바타 공용.</summary>
    private static Color AvatarColor(string who)
    {
        int h = 0;
        // A base-31 rolling hash over the characters, so the same name always gets the same color.
        foreach (char c in who) h = h * 31 + c;
        // The uint cast makes a negative wrapped hash still land on one of the 9 palette entries.
        return AvatarPalette[(int)((uint)h % (uint)AvatarPalette.Length)];
    }

    /// <summary>
    /// Lowercase #rrggbb for CSS. Alpha is dropped.
    /// </summary>
    private static string Hex(Color c) => $"#{c.R:x2}{c.G:x2}{c.B:x2}";

    /// <summary>
    /// HTML-encodes text before it is inserted into the generated page, both in element text and in
    /// attribute values.
    /// </summary>
    internal static string H(string s) => System.Net.WebUtility.HtmlEncode(s);

    #endregion

    #region 내용 화면

    private void BuildDetailView()
    {
        _detailPanel = new Panel { BackColor = Color.White };
        // Context menu, drag-drop and browser shortcuts are turned off, and script error dialogs
        // are suppressed.
        _view = new WebBrowser
        {
            Dock = DockStyle.Fill,
            IsWebBrowserContextMenuEnabled = false,
            AllowWebBrowserDrop = false,
            WebBrowserShortcutsEnabled = false,
            ScriptErrorsSuppressed = true
        };
        _view.Navigating += (_, e) =>
        {
            var url = e.Url?.ToString() ?? "";
            // 댓글의 "답글" 링크는 WebBrowser 안에서 열지 않는다 — 폼으로 되돌려, 입력창에 답글로 걸어 둔다.
            if (url.StartsWith("about:reply-", StringComparison.OrdinalIgnoreCase))
            {
                e.Cancel = true;
                if (int.TryParse(url.Substring("about:reply-".Length), out int id)) StartReply(id);
                return;
            }
            // http 링크는 기본 브라우저로
            if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                e.Cancel = true;
                try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
            }
        };
        _detailPanel.Controls.Add(_view);

        if (_allowComment)
        {
            // 48 scaled pixels normally. StartReply grows the bar to 70 to make room for the reply
            // hint.
            _cmtBar = new Panel { Dock = DockStyle.Bottom, Height = S(48), BackColor = Color.FromArgb(244, 250, 249) };
            _cmtBar.Paint += (_, e) =>
            {
                using var line = new Pen(CardBorder);
                e.Graphics.DrawLine(line, 0, 0, _cmtBar.Width, 0);
            };
            var btnSend = MakeButton("등록", new Point(0, S(8)), S(64), ThemeAccent, Color.White);
            // 답글 다는 중일 때 입력창 위에 띄우는 표시줄(누르면 취소)
            _replyHint = new Label
            {
                AutoSize = true, Font = new Font("맑은 고딕", 8.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(13, 110, 104), Location = new Point(S(14), S(6)),
                Cursor = Cursors.Hand, Visible = false
            };
            _replyHint.Click += (_, __) => CancelReply();
            _cmtInput = new TextBox { Location = new Point(S(14), S(9)), Font = new Font("맑은 고딕", 10f) };
            _cmtInput.BorderStyle = BorderStyle.FixedSingle;
            _cmtInput.PlaceholderText = "댓글을 남겨 주세요 (Enter 로 등록)";
            _cmtInput.KeyDown += async (_, e) =>
            {
                // Enter submits. Escape only cancels a pending reply and otherwise reaches the box
                // as usual.
                if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await AddCommentAsync(); }
                else if (e.KeyCode == Keys.Escape && _replyTo > 0) { e.SuppressKeyPress = true; CancelReply(); }
            };
            btnSend.Click += async (_, __) => await AddCommentAsync();
            _cmtBar.Controls.Add(_replyHint);
            _cmtBar.Controls.Add(_cmtInput);
            _cmtBar.Controls.Add(btnSend);
            void PlaceCmt()
            {
                // Anchored to the bottom: y = height - 40, so at 48 the row sits at 8, and at 70
                // it drops to 30, leaving the hint at y = 6 above it.
                int y = _cmtBar.ClientSize.Height - S(40);
                btnSend.Location = new Point(_cmtBar.ClientSize.Width - btnSend.Width - S(12), y);
                _cmtInput.Location = new Point(S(14), y + S(3));
                // The input stretches up to 8 scaled pixels left of the send button.
                _cmtInput.Width = btnSend.Left - S(14) - S(8);
            }
            _cmtBar.Resize += (_, __) => PlaceCmt();
            PlaceCmt();
            _detailPanel.Controls.Add(_cmtBar);
        }

        var bar = new Panel { Dock = DockStyle.Top, Height = S(48), BackColor = Color.White };
        _detailBar = bar;
        bar.Paint += (_, e) => { using var p = new Pen(Color.FromArgb(236, 240, 246)); e.Graphics.DrawLine(p, 0, bar.Height - 1, bar.Width, bar.Height - 1); };
        // The back button always exists. FitGrid and UpdateDetailBar decide when it shows.
        _btnBack = MakeButton("◀  목록", new Point(S(10), S(7)), S(96), Color.White, Color.FromArgb(40, 60, 110), border: true);
        _btnBack.Click += (_, __) => ShowListView();
        bar.Controls.Add(_btnBack);
        // Edit and delete exist only with modify rights or on the board where writers edit their
        // own posts. They stay hidden until ShowDetailAsync decides for the open post.
        if (_canModify || OwnerEditable)
        {
            _btnEdit = MakeButton("✎ 수정", new Point(0, S(7)), S(78), Color.White, Color.FromArgb(40, 60, 110), border: true);
            _btnDel = MakeButton("🗑 삭제", new Point(0, S(7)), S(78), Color.White, Color.FromArgb(150, 55, 55), border: true);
            _btnEdit.Visible = _btnDel.Visible = false;
            _btnEdit.Click += (_, __) => OpenEdit();
            _btnDel.Click += async (_, __) => await DeleteCurrentAsync();
            bar.Controls.Add(_btnEdit); bar.Controls.Add(_btnDel);
            void PlaceBtns()
            {
                int x = bar.ClientSize.Width - S(10);
                // Delete sits 10 scaled pixels from the right edge, and edit sits 8 pixels left of
                // it.
                x -= _btnDel.Width; _btnDel.Location = new Point(x, S(7));
                x -= S(8); x -= _btnEdit.Width; _btnEdit.Location = new Point(x, S(7));
            }
            bar.Resize += (_, __) => PlaceBtns();
            PlaceBtns();
        }
        _detailPanel.Controls.Add(bar);
    }

    /// <summary>흰 바탕이거나 테두리를 원하면 부드러운 버튼, 아니면 색을 칠한 카드 버튼.</summary>
    private Button MakeButton(string text, Point loc, int w, Color back, Color fore, bool border = false)
    {
        var sz = new Size(w, S(34));
        // For a white background or a border request, back and fore are ignored and the default
        // soft-button look is used.
        if (border || back == Color.White) return Soft(text, loc, sz);
        var b = UiStyle.MakeCardButton(text, loc, sz, back);
        b.Font = new Font("맑은 고딕", 9f, FontStyle.Bold); b.ForeColor = fore;
        return b;
    }

    private Button Soft(string text, Point loc, Size size)
    {
        var b = UiStyle.MakeSoftButton(text, loc, size);
        b.Font = new Font("맑은 고딕", 9f, FontStyle.Bold);
        return b;
    }

    private Button? _btnEdit;
    private Button? _btnDel;
    private TextBox? _cmtInput;

    private void ShowListView()
    {
        // 비좁은 화면에서는 내용을 닫고 목록만 보인다.
        if (!_split)
        {
            // Narrow mode hides the detail view and its edit buttons. In split mode the open post
            // stays in the right card and only the layout is refreshed.
            _detailPanel.Visible = false;
            _wantEdit = false;
            if (_btnEdit != null) _btnEdit.Visible = false;
            if (_btnDel != null) _btnDel.Visible = false;
        }
        FitGrid();
    }

    private void ShowDetailView()
    {
        // 넓은 화면에서는 왼쪽 목록 카드가 그대로 보이므로 내용은 오른쪽 카드에 나온다.
        if (!_split) _detailPanel.Bounds = _grid.Bounds;
        if (_previewHint != null) _previewHint.Visible = false;
        _detailPanel.Visible = true;
        _detailPanel.BringToFront();
        FitGrid();
    }

    /// <summary>
    /// Public entry so outside code can refresh the list.
    /// </summary>
    public Task ReloadListAsync() => LoadListAsync();

    private async Task LoadListAsync()
    {
        try
        {
            // Without a search box _search is null, so the query text passed is null.
            var list = await _svc.ListAsync(_board, _search?.Text);
            _grid.Rows.Clear();
            foreach (var p in list)
            {
                int i = _grid.Rows.Add("");
                _grid.Rows[i].Tag = p;
                _grid.Rows[i].Height = RowH;
            }
            // Clears any selection left from filling the grid, so no row looks selected after a
            // reload.
            _grid.ClearSelection();
            // 히어로 칩 통계
            _statTotal = list.Count;
            // Counts every pinned post, although HeroChips shows the count only on the notice
            // board.
            _statPinned = list.FindAll(n => n.Pinned).Count;
            // Counts posts whose date falls on today's local date.
            _statToday = list.FindAll(n => n.RegDate.Date == DateTime.Today).Count;
            _statLatest = DateTime.MinValue;
            foreach (var p in list) if (p.RegDate > _statLatest) _statLatest = p.RegDate;
            // Repaints the band so the chips show the new statistics.
            _heroBand?.Invalidate();
            // Runs before the auto-open check so _split reflects the current width.
            FitGrid();
            // 넓은 화면에서는 처음 한 번 첫 글을 자동으로 연다(조회수는 올리지 않는다)
            if (_split && _grid.Rows.Count > 0 && !_openedFirstOnce)
            {
                _openedFirstOnce = true;
                _grid.Rows[0].Selected = true;
                // Opened with countView false, so the server view count is not raised.
                await OpenRowAsync(0, false);
            }
        }
        catch (Exception ex)
        {
            _log?.Invoke($"[게시판 오류] {ex.Message}");
            // On failure the error is logged and shown. The grid keeps its earlier rows only if
            // the fetch itself failed.
            UiStyle.ShowNotice(this, "❗", _boardTitle, $"목록을 불러오지 못했습니다.\n{ex.Message}", Color.FromArgb(216, 67, 21));
        }
    }

    private async Task OpenRowAsync(int rowIndex, bool countView = true)
    {
        if (rowIndex < 0 || rowIndex >= _grid.Rows.Count) return;
        if (_grid.Rows[rowIndex].Tag is not NoticeService.NoticePost post) return;
        // Returns false when the post is missing, the request was overtaken by a later click, or
        // loading failed. The detail view is not shown then.
        if (!await ShowDetailAsync(post.Inx, countView)) return;
        ShowDetailView();
        // 조회수 +1 표시 — 서버 카운트와 별개로 이 그리드 행만 갱신(미리보기에선 증가 안 함)
        if (countView && !PreviewOnly && rowIndex < _grid.Rows.Count)
        {
            var p2 = _grid.Rows[rowIndex].Tag as NoticeService.NoticePost;
            if (p2 != null && p2.Inx == post.Inx)
            {
                // The with expression puts a copy with one more view into the Tag, so the row
                // shows the new count without a reload.
                _grid.Rows[rowIndex].Tag = p2 with { Views = p2.Views + 1 };
                _grid.InvalidateRow(rowIndex);
            }
        }
    }

    /// <summary>
    /// Raised on every detail request. A response is applied only if its number is still the
    /// latest.
    /// </summary>
    private int _detailSeq;
    private async Task<bool> ShowDetailAsync(int inx, bool countView = true)
    {
        // 그리드 빠르게 넘기면 응답이 섞이지 않도록, 마지막 클릭의 응답만 화면에 쓴다.
        int seq = ++_detailSeq;
        try
        {
            var post = await _svc.GetAsync(inx);
            // A missing post, or a newer request started during the fetch, leaves the current page
            // unchanged.
            if (post == null || seq != _detailSeq) return false;
            List<NoticeService.Comment>? comments = null;
            if (_allowComment)
            {
                comments = await _svc.ListCommentsAsync(inx);
                if (seq != _detailSeq) return false;   // 댓글을 가져오는 사이 다른 글을 골랐다면 버림
            }
            // _current changes only after all fetches for this post have succeeded.
            _current = inx;
            if (countView && !PreviewOnly) _svc.IncrementViewsAsync(inx);   // 본 글만 조회수 +1
            // Editable with modify rights, or on the owner-edit board when the post's writer
            // equals this user exactly (ordinal). A blank writer never matches.
            bool editable = _canModify ||
                (OwnerEditable && !string.IsNullOrWhiteSpace(post.Writer) &&
                 string.Equals(post.Writer, _writer, StringComparison.Ordinal));
            _wantEdit = editable;
            if (_btnEdit != null) _btnEdit.Visible = editable;
            if (_btnDel != null) _btnDel.Visible = editable;
            UpdateDetailBar();
            // HTML 로 저장된 글이 아니면(평문 저장 글) 평문을 HTML 로 바꿔 보여 준다
            string rawBody = post.Content ?? "";
            // HTML-looking bodies go through SanitizeHtml. Everything else goes through
            // PlainToHtml, which decodes entities, encodes once and turns newlines into <br>.
            string body = LooksLikeHtml(rawBody) ? SanitizeHtml(rawBody) : PlainToHtml(rawBody.Trim());
            string cmtHtml = "";
            if (_allowComment && comments != null)
            {
                var clist = comments;
                _comments = clist;
                // The comment list was just replaced, so any pending reply target is dropped.
                CancelReply();
                // 답글은 원댓글 아래에 보이도록 묶어서 정렬(부모 → 답글 순)
                var ids = new HashSet<int>();
                foreach (var cx in clist) ids.Add(cx.Inx);
                var sb = new StringBuilder();
                sb.Append($"<div class='cmt-h'>💬 댓글 <b>{clist.Count}</b></div>");
                if (clist.Count == 0) sb.Append("<div class='cmt-empty'>아직 댓글이 없습니다. 첫 댓글을 남겨 주세요.</div>");
                foreach (var c in clist)
                {
                    if (IsReply(c, ids)) continue;
                    EmitComment(c, false, sb);
                    foreach (var re in clist) if (IsReply(re, ids) && re.ParentInx == c.Inx) EmitComment(re, true, sb);
                }
                cmtHtml = sb.ToString();
            }
            // 제목 앞 [태그] 를 말머리(pill)로 뽑아 목록과 같은 모양으로 보여 준다.
            var (tag, pstTitle) = SplitTag(post.Title);
            // The accent color for the comment heading and reply links in the page CSS.
            string ink = Hex(ThemeAccent);
            // Base CSS shared by all boards. Each branch below appends its own rules.
            string css = "body{font-family:'맑은 고딕',sans-serif;font-size:14px;color:#1e2330;margin:0;line-height:1.7;word-break:break-all;background:#fff;}" +
                "img{max-width:100%;height:auto;border-radius:6px;}.wrap{padding:18px 26px 24px 26px;}" +
                ".pill{display:inline-block;font-size:11px;font-weight:bold;padding:2px 9px;border-radius:10px;margin-right:6px;vertical-align:middle;}" +
                ".title{font-size:21px;font-weight:bold;color:#14213d;margin:10px 0 6px 0;line-height:1.4;}" +
                ".meta{font-size:12px;color:#8090a4;padding-bottom:12px;border-bottom:1px solid #e3e9f2;margin-bottom:16px;}" +
                ".content{font-size:14.5px;}";
            // The sign stays empty except on plain notice boards.
            string sign = "", meta;
            if (IsCommunity)
            {
                // 나눔터: 편지지 띠 대신 작성자 줄 + 말풍선 댓글.
                string who = string.IsNullOrWhiteSpace(post.Writer) ? "익명" : post.Writer.Trim();
                css += ".author{display:flex;align-items:center;margin-bottom:4px;}" +
                    ".author .av{width:40px;height:40px;border-radius:20px;color:#fff;font-weight:bold;font-size:16px;text-align:center;line-height:40px;margin-right:10px;}" +
                    ".author .nm{font-weight:bold;color:#1e2a3c;font-size:14px;}.author .tm{font-size:12px;color:#8a96a8;}" +
                    ".cmt-h{color:" + ink + ";font-weight:bold;margin-top:26px;padding-bottom:8px;border-bottom:2px solid #e2f1ef;}" +
                    ".cmt-empty{color:#9aa6b6;font-size:13px;padding:14px 4px;}" +
                    ".cmt{display:flex;align-items:flex-start;margin-top:12px;}" +
                    ".cmt .av{flex:none;width:30px;height:30px;border-radius:15px;color:#fff;font-weight:bold;font-size:12px;text-align:center;line-height:30px;margin-right:9px;}" +
                    ".bub{background:#f3f7fb;border-radius:4px 14px 14px 14px;padding:8px 13px;max-width:88%;}" +
                    ".cmt.reply{margin-left:38px;}.cmt.reply .bub{background:#eef8f6;}" +
                    ".cmt-w{color:#25405f;font-weight:bold;font-size:12.5px;margin-right:8px;}" +
                    ".cmt-d{color:#9aa3af;font-size:11px;}.cmt-r{font-size:11px;color:" + ink + ";text-decoration:none;margin-left:8px;}" +
                    ".cmt-c{color:#262b33;font-size:13.5px;margin-top:2px;}";
                string av = Hex(AvatarColor(who));
                meta = "<div class='author'>" +
                       $"<div class='av' style='background:{av}'>{H(Initial(who))}</div>" +
                       $"<div><div class='nm'>{H(who)}</div><div class='tm'>{post.RegDate:yyyy.MM.dd HH:mm}" +
                       ((DateTime.Now - post.RegDate).TotalDays < 7 ? " · " + Relative(post.RegDate) : "") +
                       $" · 조회 {post.Views + 1}</div></div></div>" +
                       (tag.Length > 0 ? $"<div style='margin-top:10px'>" +
                           $"<span class='pill' style='background:#e0f4f0;color:#0d6e68'>{H(tag)}</span></div>" : "") +
                       $"<div class='title' style='margin-top:{(tag.Length > 0 ? 6 : 12)}px'>{H(pstTitle)}</div>" +
                       "<div class='meta' style='padding-bottom:4px'></div>";
            }
            else
            {
                css += ".letterhead{background:linear-gradient(90deg," + Hex(Theme1) + "," + Hex(Theme2) + ");" +
                    "color:#fff;padding:9px 26px;font-size:12px;letter-spacing:2px;font-weight:bold;}" +
                    ".letterhead span{float:right;letter-spacing:0;font-weight:normal;opacity:.85;}" +
                    ".content{background:#fbfcfe;border:1px solid #e6ecf4;border-radius:8px;padding:16px 18px;}" +
                    ".sign{text-align:right;color:#55627a;font-size:13px;margin-top:18px;font-weight:bold;}.sign small{display:block;color:#98a3b4;font-weight:normal;font-size:11px;margin-top:2px;}";
                string src = _archive ? "DALVAVEL 자료실" : "DALVAVEL 공지";
                // The date appears in the letterhead and again with the time in the meta line.
                meta = $"<div class='letterhead'>{src}<span>{post.RegDate:yyyy년 M월 d일}</span></div>" +
                       $"<div class='wrap' style='padding-top:14px'>" +
                       (post.Pinned ? "<span class='pill' style='background:#d63434;color:#fff'>중요</span>" : "") +
                       (tag.Length > 0 ? $"<span class='pill' style='background:#e4ecfa;color:#20468c'>{H(tag)}</span>" : "") +
                       ((DateTime.Now - post.RegDate).TotalDays < 3 ? "<span class='pill' style='background:#f07814;color:#fff'>NEW</span>" : "") +
                       $"<div class='title'>{H(pstTitle)}</div>" +
                       $"<div class='meta'>{post.RegDate:yyyy.MM.dd HH:mm}  ·  조회 {post.Views + 1}</div>";
                if (!_archive)
                    sign = "<div class='sign'>누리지도 본사 드림<small>문의는 1:1 문의 또는 본사 전화로 주세요</small></div>";
            }
            // On the community board .wrap is opened here. The other branch opens it inside meta.
            // The single closing div at the end closes it in both cases.
            string html = "<html><head><meta charset='utf-8'>" +
                 "<meta http-equiv='X-UA-Compatible' content='IE=edge'>" +
                 $"<style>{css}</style></head><body>" +
                 (IsCommunity ? "<div class='wrap'>" : "") +
                 meta +
                 $"<div class='content'>{body}</div>" +
                 sign + cmtHtml + "</div></body></html>";
            // Setting DocumentText causes a navigation that the Navigating handler lets through,
            // because it matches neither the reply prefix nor http.
            _view.DocumentText = html;
            return true;
        }
        catch (Exception ex)
        {
            _log?.Invoke($"[게시판 오류] {ex.Message}");
            // Errors are only logged. The previous page stays and the caller gets false.
            return false;
        }
    }

    /// <summary>
    /// Decoding first stops entity text from being encoded twice: stored "a &amp;lt;b&amp;gt;"
    /// shows as "a &lt;b&gt;" and not as the entity text.
    /// </summary>
    private static string PlainToHtml(string s) =>
        System.Net.WebUtility.HtmlEncode(DecodeEntities(s ?? "")).Replace("\n", "<br>");

    /// <summary>
    /// Matches hex references of up to 6 digits and decimal references of up to 7 digits.
    /// </summary>
    private static readonly Regex NumericEntity = new(@"&#(x[0-9a-fA-F]{1,6}|[0-9]{1,7});", RegexOptions.Compiled);

    /// <summary>이중 인코딩(&amp;lt;div&amp;gt; 처럼 두 번 인코딩된 HTML) 본문을 한 번 풀어 준다.
    /// 숫자 참조를 먼저 풀고, 이름 참조(&amp;nbsp; 등)는 WebUtility.HtmlDecode 로 푼다.</summary>
    private static string DecodeEntities(string s)
    {
        // Text without '&' cannot contain entities and is returned unchanged.
        if (s.IndexOf('&') < 0) return s;

        // 1) 숫자 참조(&#NNNN;·&#xHHHH;)를 푼다
        s = NumericEntity.Replace(s, m =>
        {
            var body = m.Groups[1].Value;
            bool hex = body[0] == 'x' || body[0] == 'X';
            if (!int.TryParse(hex ? body.Substring(1) : body,
                    hex ? System.Globalization.NumberStyles.HexNumber : System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var code)) return m.Value;
            // "&#65;" and "&#x41;" become "A". Zero, values above 0x10FFFF and surrogate code
            // points stay as written.
            if (code <= 0 || code > 0x10FFFF || (code >= 0xD800 && code <= 0xDFFF)) return m.Value;   // 잘못된 코드포인트(&#0; 등)는 건드리지 않는다
            return char.ConvertFromUtf32(code);
        });
        // 2) 이름 참조까지 푼다(&amp;→&, &lt;→<, &nbsp;→NBSP)
        return System.Net.WebUtility.HtmlDecode(s);
    }

    /// <summary>평문 저장 글과 HTML 저장 글이 섞여 있어도 올바르게 보이도록 생김새로 판단한다.</summary>
    private static bool LooksLikeHtml(string s)
    {
        if (string.IsNullOrEmpty(s)) return false;
        // A listed opening tag name followed by a word boundary, or "</" plus a letter, marks
        // HTML. "3 < 5" stays plain, while "<br>" or "</x" counts as HTML.
        return System.Text.RegularExpressions.Regex.IsMatch(s,
            @"<(br|p|div|img|a|table|tr|td|span|b|i|u|font|h[1-6]|ul|ol|li|strong|em|hr|blockquote|center|pre)\b|</[a-z]",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// The closing '&gt;' is optional, so an unclosed "&lt;abc" is matched too. It then fails
    /// TagParts and is encoded as text.
    /// </summary>
    private static readonly Regex AnyTag = new(@"<[^<>]*>?", RegexOptions.Compiled);
    /// <summary>
    /// Optional slash, a name starting with a letter, and the rest up to a final '&gt;'.
    /// </summary>
    private static readonly Regex TagParts = new(@"^<(/?)([a-zA-Z][a-zA-Z0-9]*)\b([^>]*)>$", RegexOptions.Compiled);
    /// <summary>
    /// Matches name=value pairs with double-quoted, single-quoted or unquoted values. Attributes
    /// without a value are not matched and are therefore dropped.
    /// </summary>
    private static readonly Regex AttrPart = new(@"([a-zA-Z-]+)\s*=\s*(""[^""]*""|'[^']*'|[^\s""'>]+)", RegexOptions.Compiled);
    private static readonly HashSet<string> SafeTags = new(StringComparer.OrdinalIgnoreCase) {
        "br","p","div","img","a","table","thead","tbody","tr","th","td","span","b","i","u","font",
        "h1","h2","h3","h4","h5","h6","ul","ol","li","strong","em","hr","blockquote","center","pre" };
    private static readonly HashSet<string> SafeAttrs = new(StringComparer.OrdinalIgnoreCase) {
        "href","src","alt","title","width","height","align","color","size","face","colspan","rowspan","border","style" };

    /// <summary>HTML 저장 글은 허용한 서식 태그·속성만 남기고 나머지는 글자로 보여 준다.</summary>
    private static string SanitizeHtml(string s) => AnyTag.Replace(s, m =>
    {
        var t = TagParts.Match(m.Value);
        // Tags that do not parse, or are not in SafeTags, are HTML-encoded, so "<script>" appears
        // as its characters.
        if (!t.Success || !SafeTags.Contains(t.Groups[2].Value)) return H(m.Value);
        // Tags are rebuilt from scratch with a lowercase name, so "<BR/>" becomes "<br>" and any
        // text outside matched attributes is dropped.
        var sb = new StringBuilder("<").Append(t.Groups[1].Value).Append(t.Groups[2].Value.ToLowerInvariant());
        // Closing tags are rebuilt with no attributes.
        if (t.Groups[1].Value.Length == 0)
            foreach (Match a in AttrPart.Matches(t.Groups[3].Value))
            {
                string name = a.Groups[1].Value.ToLowerInvariant();
                // Quotes are stripped and entities decoded, so the value check sees the plain
                // text. The value is encoded again when written out.
                string val = System.Net.WebUtility.HtmlDecode(a.Groups[2].Value.Trim('"', '\''));
                // Attributes that are not in SafeAttrs, or whose value fails SafeAttrValue, are
                // left out.
                if (!SafeAttrs.Contains(name) || !SafeAttrValue(name, val)) continue;
                sb.Append(' ').Append(name).Append("=\"").Append(H(val)).Append('"');
            }
        return sb.Append('>').ToString();
    });

    private static bool SafeAttrValue(string name, string val)
    {
        // Whitespace and control characters are removed before the lowercase comparison, so a
        // value split by tabs or newlines is checked as joined text.
        string v = Regex.Replace(val, @"[\s\x00-\x1f]", "").ToLowerInvariant();
        if (name == "href" || name == "src")
            return v.StartsWith("http://") || v.StartsWith("https://") || (name == "src" && v.StartsWith("data:image/"));
        if (name == "style")
            return !(v.Contains("expression") || v.Contains("javascript") || v.Contains("behavior") || v.Contains("url(")
                     || v.Contains("@import") || v.Contains("binding") || v.Contains("/*") || v.Contains("\\"));
        // Other listed attributes accept any value, since it is encoded on output.
        return true;
    }

    // ===== 댓글 =====

    private async Task AddCommentAsync()
    {
        // A comment needs the input box and an open post.
        if (_cmtInput == null || _current <= 0) return;
        var txt = _cmtInput.Text.Trim();
        if (txt == "") return;
        try
        {
            // A pending reply target is sent as the parent. Otherwise the parent is null.
            await _svc.AddCommentAsync(_current, _writer, txt, _replyTo > 0 ? _replyTo : (int?)null);
            _cmtInput.Clear();
            // 현재 글 화면을 다시 그려 새 댓글을 보여 준다.
            await ShowDetailAsync(_current, countView: false);
            // 목록 행의 댓글 수도 바로 +1
            foreach (DataGridViewRow r in _grid.Rows)
            {
                // Only the first row holding the post gets its comment count raised.
                if (r.Tag is NoticeService.NoticePost p2 && p2.Inx == _current)
                { r.Tag = p2 with { Comments = p2.Comments + 1 }; _grid.InvalidateRow(r.Index); break; }
            }
        }
        catch (Exception ex) { UiStyle.ShowNotice(this, "❗", "댓글", $"등록 실패\n{ex.Message}", Color.FromArgb(216, 67, 21)); }
    }

    /// <summary>답글 달 댓글을 고른다 — 답글은 한 단계만(답글에 답하면 원댓글에 단다).</summary>
    private void StartReply(int commentInx)
    {
        if (_cmtInput == null) return;
        var c = _comments.Find(x => x.Inx == commentInx);
        if (c == null) return;
        // A reply to a reply attaches to the original comment: replying to comment 5 with parent 2
        // sets _replyTo to 2. A comment whose parent is itself counts as top level.
        int parent = (c.ParentInx.HasValue && c.ParentInx.Value != c.Inx) ? c.ParentInx.Value : c.Inx;
        var p = _comments.Find(x => x.Inx == parent) ?? c;   // 원댓글을 못 찾으면 이름은 고른 댓글에서 가져온다
        _replyTo = parent;
        // Shows the parent comment's writer, or "익명" when it has none.
        if (_replyHint != null) { _replyHint.Text = $"↳ {p.Writer ?? "익명"} 님 댓글에 답글 다는 중 — 누르면 취소 (Esc)"; _replyHint.Visible = true; }
        // 답글 중일 때만 입력창 위에 표시줄을 띄운다
        if (_cmtBar != null) _cmtBar.Height = S(70);
        // Focus goes to the input so the reply can be typed at once.
        _cmtInput.Focus();
    }

    /// <summary>답글 대기 해제.</summary>
    private void CancelReply()
    {
        _replyTo = 0;
        if (_replyHint != null) _replyHint.Visible = false;
        // Restores the 48-pixel bar, which moves the input back up.
        if (_cmtBar != null) _cmtBar.Height = S(48);
    }

    /// <summary>댓글/답글 블록 — 작성자 아바타 + 말풍선(이름·시간·답글 링크·내용). 답글은 들여쓴다.</summary>
    private static void EmitComment(NoticeService.Comment c, bool reply, StringBuilder sb)
    {
        string who = string.IsNullOrWhiteSpace(c.Writer) ? "익명" : c.Writer.Trim();
        // Replies get the extra reply class, which the community CSS indents and tints.
        sb.Append(reply ? "<div class='cmt reply'>" : "<div class='cmt'>");
        sb.Append($"<div class='av' style='background:{Hex(AvatarColor(who))}'>{System.Net.WebUtility.HtmlEncode(Initial(who))}</div>");
        sb.Append("<div class='bub'>");
        sb.Append($"<span class='cmt-w'>{System.Net.WebUtility.HtmlEncode(who)}</span>");
        sb.Append($"<span class='cmt-d'>{Relative(c.RegDate)}</span>");
        // The reply link uses the about:reply- prefix that the Navigating handler intercepts.
        sb.Append($"<a class='cmt-r' href='about:reply-{c.Inx}'>답글</a>");
        // Comment bodies always go through PlainToHtml, so markup in a comment shows as text.
        sb.Append($"<div class='cmt-c'>{PlainToHtml(c.Content)}</div>");
        sb.Append("</div></div>");
    }

    /// <summary>답글(자식)인지 — 대상 댓글이 이미 지워져 고아가 된 답글은 원댓글 자리로 올린다.</summary>
    private static bool IsReply(NoticeService.Comment c, HashSet<int> ids) =>
        c.ParentInx.HasValue && c.ParentInx.Value != c.Inx && ids.Contains(c.ParentInx.Value);

    // ===== 작성/수정 =====

    private void OpenNew()
    {
        // An empty editor for a new post.
        using var ed = new NoticeEditForm(null, "", "", false);
        if (ed.ShowDialog(this) != DialogResult.OK) return;
        // Runs only after the dialog closes with OK.
        SaveNewAsync(ed.NoticeTitle, ed.NoticeContent, ed.Pinned);
    }

    private async Task SaveNewAsync(string title, string content, bool pinned)
    {
        try
        {
            // The pin is kept only for users with modify rights.
            int inx = await _svc.InsertAsync(_board, title, content, _writer, pinned && _canModify);
            _log?.Invoke($"[{_boardTitle}] 새 글 등록 (#{inx})");
            // The list is reloaded so the new post appears, then the list view is shown.
            await LoadListAsync();
            ShowListView();
        }
        catch (Exception ex)
        {
            UiStyle.ShowNotice(this, "❗", "등록", $"등록 실패\n{ex.Message}", Color.FromArgb(216, 67, 21));
        }
    }

    private void OpenEdit()
    {
        if (_current <= 0) return;
        // Needs an open post.
        OpenEditAsync();
    }

    private async Task OpenEditAsync()
    {
        // The post is fetched again so the editor starts from the current server state.
        var post = await _svc.GetAsync(_current);
        if (post == null) return;
        using var ed = new NoticeEditForm(post.Inx, post.Title, post.Content ?? "", post.Pinned);
        if (ed.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            await _svc.UpdateAsync(_current, ed.NoticeTitle, ed.NoticeContent, ed.Pinned);
            _log?.Invoke($"[{_boardTitle}] 수정 (#{_current})");
            // 현재 글 화면과 목록을 다시 그려 수정한 제목·본문을 바로 보여 준다.
            await ShowDetailAsync(_current, countView: false);
            await LoadListAsync();
        }
        catch (Exception ex) { UiStyle.ShowNotice(this, "❗", "수정", $"수정 실패\n{ex.Message}", Color.FromArgb(216, 67, 21)); }
    }

    private async Task DeleteCurrentAsync()
    {
        if (_current <= 0) return;
        // 기본 MessageBox 대신 공용 확인창을 쓴다.
        if (!UiStyle.ShowConfirm(this, "삭제", Color.FromArgb(150, 55, 55),
            "이 글을 삭제할까요?\n삭제 후에는 되돌릴 수 없습니다.", "삭제", Color.FromArgb(200, 60, 50), "취  소")) return;
        try
        {
            await _svc.DeleteAsync(_current);
            _log?.Invoke($"[{_boardTitle}] 삭제 (#{_current})");
            // Cleared so comment, edit and delete return early until another post is opened.
            _current = 0;
            if (_split) _detailPanel.Visible = false;   // 넓은 화면에서는 내용 카드를 비운다(안내 문구가 다시 보인다)
            await LoadListAsync();
            // After the reload, narrow mode returns to the list and split mode refreshes the
            // layout.
            ShowListView();
        }
        catch (Exception ex) { UiStyle.ShowNotice(this, "❗", "삭제", $"삭제 실패\n{ex.Message}", Color.FromArgb(216, 67, 21)); }
    }

    #endregion
}
