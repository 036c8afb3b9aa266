/*
 * Shows a customer download library: a header band with a search box, category buttons on the left
 * and item cards on the right. ReloadAsync fetches the list for the current keyword into _all.
 * From _all, BuildCategoryButtons builds the category counts, and RenderCards filters by the
 * selected category and draws cards a page at a time through AppendCards. Search, category and
 * resize events all end in one of these rebuilds. Clicking a card opens a detail dialog, and a
 * card with a file link opens the link directly. Admins also see hidden items, while other users
 * see view counts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalvavel.Core.Services;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 고객 자료실.
/// 상단 띠: 히어로 + 검색창/검색/✕.
/// 본문: 좌 카테고리 + 우 카드 목록(페이지 단위로 "더 보기").
/// 관리자는 숨김 자료까지 보고, 일반 사용자는 조회수를 본다.
/// </summary>
public class LibraryForm : Form
{
    /// <summary>
    /// Data source for categories, lists, single items and view counts. Every reload and detail
    /// open goes through it.
    /// </summary>
    private readonly LibraryService _svc;
    /// <summary>
    /// Optional sink for failure messages. The form logs through it and carries on instead of
    /// throwing.
    /// </summary>
    private readonly Action<string>? _log;
    private readonly bool _isAdmin;

    // ── 상단 띠: 섹션 컬러 히어로 + 글 위치에 검색창 ──
    private Panel _band = null!;
    private const string HeroIcon = "📂";
    private const string HeroTitle = "자료실";
    private const string HeroSub = "제조사 프로그램·펌웨어·지도 자료를 받는 곳";
    private Panel _catPanel = null!;
    private FlowLayoutPanel _cards = null!;
    private TextBox _search = null!;
    private Button _searchBtn = null!, _searchClear = null!;
    private System.Windows.Forms.Timer _searchDelay = null!;  // 타이핑마다 목록 새로고침 방지
    private Label _empty = null!;
    /// <summary>배너에 덧그릴 그림 훅. null이면 없음.</summary>
    public Action<Graphics, Size>? ArtPainter { get; set; }
    /// <summary>그림 적용 시 무효화할 컨트롤(=띠).</summary>
    public Control ArtSurface => _band;

    /// <summary>
    /// Selected category key. Null means "전체" (all), and only _all entries with this category are
    /// drawn.
    /// </summary>
    private string? _cat;
    /// <summary>카드는 한 번에 이만큼만 그린다 — 아래 "더 보기"로 이어 그림(개수 늘면 한 번에 만들며 멎는다).</summary>
    private const int PageSize = 30;
    /// <summary>
    /// Number of cards from the current filtered list already added to _cards. RenderCards resets
    /// it to 0, and AppendCards advances it by up to PageSize.
    /// </summary>
    private int _drawn;
    private Button? _moreBtn;
    /// <summary>
    /// Keyword last applied to a reload. The debounce timer compares the box text against it to
    /// skip reloads when nothing changed.
    /// </summary>
    private string _kw = "";
    /// <summary>
    /// Full result of the last ListAsync call for the current keyword. Category narrowing happens
    /// locally, so switching categories needs no new query.
    /// </summary>
    private List<LibraryService.LibraryItem> _all = [];
    public LibraryForm(LibraryService svc, Action<string>? log, bool isAdmin)
    {
        _svc = svc;
        _log = log;
        _isAdmin = isAdmin;
        Text = HeroTitle;
        BackColor = BodyBack;
        DoubleBuffered = true;
        BuildUI();
        ButtonTelemetry.HookAll(this, HeroTitle);   // 버튼 클릭 측정
        // The first data load runs on Load, after BuildUI has created every control the reload
        // touches.
        Load += async (_, _) => await ReloadAsync();
    }

    /// <summary>
    /// Scales a 96-DPI logical size to the current DPI, e.g. S(52) at 144 DPI gives 78.
    /// </summary>
    private int S(int v) => (int)(v * this.CurrentDpi / 96f);   // 96DPI 기준 논리값 → 현재 DPI

    /// <summary>자료실 히어로 색(공용 스타일).</summary>
    private static (Color a, Color b) HeroColors => UiStyle.HeroApp;

    private void BuildUI()
    {
        // ── 상단 페이지 띠: 히어로 + 글 위치에 검색창 ──
        _band = new Panel { Dock = DockStyle.Top, Height = S(52), BackColor = BodyBack };
        _band.Paint += (s, e) => PaintBandHero(e.Graphics);
        // Panel does not expose DoubleBuffered publicly, so it is set through reflection to reduce
        // flicker when the gradient band repaints. Any failure is ignored and the band just paints
        // without double buffering.
        try { typeof(Control).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.SetValue(_band, true, null); } catch { }
        Controls.Add(_band);

        // 검색창(+검색 버튼) — 히어로 글 오른쪽(배경은 Paint에서 흰 알약으로 그림).
        _search = new TextBox { Font = new Font("맑은 고딕", 10.5f), Anchor = AnchorStyles.Top | AnchorStyles.Right };
        _search.BorderStyle = BorderStyle.None;
        _search.Width = S(220);
        SetPlaceholder(_search, "🔎  자료 검색");
        _searchDelay = new System.Windows.Forms.Timer { Interval = 350 };
        // Fires 350 ms after the last keystroke. Placeholder text counts as an empty keyword, and
        // an unchanged keyword returns without reloading.
        _searchDelay.Tick += async (s, e) => { _searchDelay.Stop(); var t = _search.Tag as string == "ph" ? "" : _search.Text.Trim(); if (t == _kw) return; _kw = t; await ReloadAsync(); };
        // Setting the placeholder text also raises TextChanged, so the "ph" tag check keeps the
        // hint from starting a search.
        _search.TextChanged += (s, e) => { if (_search.Tag as string == "ph") return; _searchDelay.Stop(); _searchDelay.Start(); };
        // Enter searches at once. A non-empty keyword also drops the category filter, so results
        // from every category are shown.
        _search.KeyDown += async (s, e) => { if (e.KeyCode != Keys.Enter) return; e.SuppressKeyPress = true; _searchDelay.Stop(); _kw = _search.Tag as string == "ph" ? "" : _search.Text.Trim(); if (_kw.Length > 0) _cat = null; await ReloadAsync(); };
        _band.Controls.Add(_search);

        _searchBtn = new Button { Text = "검색", Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold), FlatStyle = FlatStyle.Flat, Size = new Size(S(62), S(28)), BackColor = Color.White, ForeColor = Accent, Cursor = Cursors.Hand };
        _searchBtn.FlatAppearance.BorderSize = 0;
        // Same immediate search as Enter: the pending debounce is stopped so it cannot fire a
        // second reload.
        _searchBtn.Click += async (s, e) => { _searchDelay.Stop(); _kw = _search.Tag as string == "ph" ? "" : _search.Text.Trim(); if (_kw.Length > 0) _cat = null; await ReloadAsync(); };
        _band.Controls.Add(_searchBtn);

        _searchClear = new Button { Text = "✕", Font = new Font("맑은 고딕", 9f), FlatStyle = FlatStyle.Flat, Size = new Size(S(28), S(28)), BackColor = Color.White, ForeColor = Sub, Cursor = Cursors.Hand, Visible = false };
        _searchClear.FlatAppearance.BorderSize = 0;
        // Restores the hint with the "ph" tag, so the resulting TextChanged is ignored and only
        // this reload runs.
        _searchClear.Click += async (s, e) => { _searchDelay.Stop(); _kw = ""; SetPlaceholder(_search, "🔎  자료 검색"); await ReloadAsync(); };
        _band.Controls.Add(_searchClear);

        _band.Resize += (s, e) => LayoutBand();
        LayoutBand();

        // ── 좌측 카테고리 ──
        _catPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Left,
            Width = S(216),
            BackColor = CatBack,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(S(10), S(12), S(10), S(12)),
            AutoScroll = true,
        };
        Controls.Add(_catPanel);
        // WinForms docks controls from the highest child index down. Moving the category panel,
        // and then the card list, to index 0 docks the band first across the top, the categories
        // next on the left, and lets the card list fill what remains.
        Controls.SetChildIndex(_catPanel, 0);

        // ── 우측 카드 목록 (Fill) ──
        _cards = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = BodyBack,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(S(16), S(12), S(16), S(16)),
        };
        Controls.Add(_cards);
        Controls.SetChildIndex(_cards, 0);

        // A single reusable label. RenderCards keeps it out of disposal and adds it back only when
        // the filtered list is empty.
        _empty = new Label
        {
            Text = "자료가 없습니다.",
            Font = new Font("맑은 고딕", 11f),
            ForeColor = Sub,
            AutoSize = true,
            Visible = false,
        };
        _cards.Controls.Add(_empty);
    }

    /// <summary>상단 띠 배경 = 히어로 그라디언트 + 검색창 뒤 흰 알약.</summary>
    private void PaintBandHero(Graphics g)
    {
        // The last argument is the width from S(24) left of the search box to the band's right
        // edge.
        UiStyle.PaintHero(g, _band, HeroIcon, HeroTitle, HeroSub, HeroColors.a, HeroColors.b, null, Math.Max(0, _band.Width - (_search.Left - S(24))));
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The white capsule extends S(10) beyond the search box on each side and S(5) above and
        // below. A corner radius of half its height rounds the ends fully.
        var r = new Rectangle(_search.Left - S(10), _search.Top - S(5), _search.Width + S(20), _search.Height + S(10));
        using var path = UiStyle.RoundedRect(r, r.Height / 2);
        using var fill = new SolidBrush(Color.White);
        g.FillPath(fill, path);
    }

    /// <summary>띠 컨트롤 배치 — 오른쪽에서부터: (✕) → 검색버튼 → 검색창. 한 줄 세로가운데.</summary>
    private void LayoutBand()
    {
        // Controls are placed right to left from a fixed right margin. The clear button, when
        // visible, takes the outermost slot and pushes the others left.
        int right = _band.Width - S(PageSize);
        // Vertical centre line for every control. At 96 DPI with a 52 px band: 8 + (52 − 10) / 2 =
        // 29, so a 28 px button gets y = 29 − 14 = 15.
        int mid = S(8) + (_band.Height - S(10)) / 2;
        int y(int hgt) => mid - hgt / 2;
        if (_searchClear.Visible) { _searchClear.Location = new Point(right - _searchClear.Width, y(_searchClear.Height)); right -= _searchClear.Width + S(6); }
        _searchBtn.Location = new Point(right - _searchBtn.Width, y(_searchBtn.Height));
        right -= _searchBtn.Width + S(16);
        _search.Location = new Point(right - _search.Width, y(_search.Height));
        _band.Invalidate();
    }

    /// <summary>목록 새로고침.</summary>
    public Task ReloadListAsync() => ReloadAsync();

    /// <summary>카테고리 선택을 다시 적용한다.</summary>
    public void SelectCategory(string? catKey)
    {
        // Blank keys mean "all". With no data loaded yet, the key is only stored and takes effect
        // on the next reload.
        _cat = string.IsNullOrWhiteSpace(catKey) ? null : catKey;
        if (_all.Count > 0) { BuildCategoryButtons(); RenderCards(); }
    }


    // ─────────────── 데이터 로드 ───────────────

    private async Task ReloadAsync()
    {
        try
        {
            await _svc.LoadCategoriesAsync();
            // Only the keyword is sent to the service, and the first argument is the inverse of
            // the admin flag.
            _all = await _svc.ListAsync(!_isAdmin, null, string.IsNullOrEmpty(_kw) ? null : _kw);
        }
        catch (Exception ex)
        {
            _log?.Invoke($"[자료실] 목록 조회 실패: {ex.Message}");
            // On failure the list is emptied but the UI is still rebuilt, so the user sees the "no
            // items" label rather than stale cards.
            _all = [];
        }

        // 검색어 있으면 ✕ 표시(왼쪽으로 1칸) / 없으면 숨김 — 상태 바뀔 때만 레이아웃 재계산
        bool wantClear = _kw.Length > 0;
        // The band is relaid out only when the clear button's visibility actually changes.
        if (_searchClear.Visible != wantClear) { _searchClear.Visible = wantClear; LayoutBand(); }
        BuildCategoryButtons();
        RenderCards();
    }

    // ─────────────── 좌측 카테고리 버튼 ───────────────

    private void BuildCategoryButtons()
    {
        _catPanel.SuspendLayout();
        _catPanel.Controls.Clear();

        // Only categories that occur in the current results get a button. Items whose category is
        // not in LibraryService.Categories count toward "전체" only.
        var present = _all.Select(i => i.Category).Distinct().ToHashSet();

        // "전체" always comes first with the total. For items in categories A, A, B the buttons read
        // 전체 (3), A (2), B (1), in the order of LibraryService.Categories.
        var order = new List<(string? key, string label, string icon, int count)>
        {
            (null, "전체", "🗂", _all.Count),
        };
        foreach (var (key, label, icon) in LibraryService.Categories)
        {
            if (!present.Contains(key)) continue;
            order.Add((key, label, icon, _all.Count(i => i.Category == key)));
        }

        foreach (var (key, label, icon, count) in order)
        {
            // A selected key that no longer appears in the results leaves no button highlighted,
            // and RenderCards then shows the empty label.
            bool sel = _cat == key;
            var b = new Button
            {
                Text = $"{icon}  {label}  ({count})",
                Font = new Font("맑은 고딕", 9.5f, sel ? FontStyle.Bold : FontStyle.Regular),
                TextAlign = ContentAlignment.MiddleLeft,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(S(194), S(38)),
                Margin = new Padding(0, 0, 0, S(4)),
                BackColor = sel ? Accent : CatBack,
                ForeColor = sel ? Color.White : Color.FromArgb(45, 55, 70),
                Cursor = Cursors.Hand,
                Tag = key,
            };
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = sel ? Accent : Color.FromArgb(230, 238, 248);
            b.Click += async (s, e) =>
            {
                // The Tag holds the category key, which is null for the "전체" button. The whole
                // panel is rebuilt so the bold/accent highlight moves to the clicked button.
                _cat = (string?)((Button)s!).Tag;
                BuildCategoryButtons();
                RenderCards();
                await Task.CompletedTask;
            };
            _catPanel.Controls.Add(b);
        }

        _catPanel.ResumeLayout();
    }

    // ─────────────── 카드 목록 ───────────────

    private void RenderCards()
    {
        // Any redraw starts again from the first page, so cards added with "더 보기" collapse back to
        // one page.
        _drawn = 0;
        _cards.SuspendLayout();
        // The old cards and the "more" button leave the panel here and are disposed with their
        // fonts; the reusable empty label is kept.
        var old = _cards.Controls.Cast<Control>().Where(c => c != _empty).ToList();
        var oldFonts = new List<Font>();
        // Fonts must be collected before Clear, because CollectOwnFonts compares each control's
        // font with its parent's and the parent link is gone once the control is removed.
        foreach (var c in old) CollectOwnFonts(c, oldFonts);
        _cards.Controls.Clear();
        foreach (var c in old) c.Dispose();
        foreach (var f in oldFonts) f.Dispose();
        _moreBtn = null;

        // Filtering is done here against _all, so category switches cost no service call.
        var shown = _cat is null ? _all : _all.Where(i => i.Category == _cat).ToList();
        if (shown.Count == 0)
        {
            _empty.Visible = true;
            _cards.Controls.Add(_empty);
            _cards.ResumeLayout();
            return;
        }
        AppendCards(shown);
        _cards.ResumeLayout();
    }

    private static void CollectOwnFonts(Control c, List<Font> fonts)
    {
        // A font that differs by reference from the parent's was assigned to this control rather
        // than inherited, so it is gathered for disposal.
        if (c.Parent is not null && !ReferenceEquals(c.Font, c.Parent.Font)) fonts.Add(c.Font);
        foreach (Control child in c.Controls) CollectOwnFonts(child, fonts);
    }

    /// <summary>다음 페이지만 그려 붙인다 — "더 보기" 버튼은 맨 뒤로 옮겨 붙인다.</summary>
    private void AppendCards(List<LibraryService.LibraryItem> shown)
    {
        // The old "더 보기" button is removed so the new page lands above it and a fresh button, with
        // an updated count, is added at the end.
        if (_moreBtn is not null) { _cards.Controls.Remove(_moreBtn); _moreBtn.Dispose(); _moreBtn = null; }
        // Card width is the client width minus the left and right padding and the vertical scroll
        // bar. For example, 800 − 32 − 17 = 751 at 96 DPI with a 17 px scroll bar.
        int cardW = _cards.ClientSize.Width - S(16) * 2 - SystemInformation.VerticalScrollBarWidth;
        // With 75 items, the first call draws 0–29 and leaves 45. The next draws 30–59 and leaves
        // 15. The last draws 60–74 and adds no button.
        int end = Math.Min(_drawn + PageSize, shown.Count);
        for (int i = _drawn; i < end; i++)
            _cards.Controls.Add(BuildCard(shown[i], cardW));
        _drawn = end;
        int remain = shown.Count - _drawn;
        if (remain <= 0) return;
        _moreBtn = new Button
        {
            Text = $"▼  더 보기   (남은 {remain}개)",
            Font = new Font("맑은 고딕", 10f, FontStyle.Bold),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(238, 244, 252),
            ForeColor = UiStyle.TitleNavy,
            Size = new Size(cardW, S(40)),
            Margin = new Padding(S(16), S(6), S(16), S(10)),
            Cursor = Cursors.Hand,
        };
        _moreBtn.FlatAppearance.BorderColor = Color.FromArgb(200, 214, 234);
        // The handler captures the same filtered list, so each click continues from _drawn within
        // it. Layout is suspended around the additions.
        _moreBtn.Click += (s, e) => { _cards.SuspendLayout(); AppendCards(shown); _cards.ResumeLayout(); };
        _cards.Controls.Add(_moreBtn);
    }

    private Panel BuildCard(LibraryService.LibraryItem it, int w)
    {
        // Logical pixel sizes, scaled through S. Text starts at leftPad + iconW + 4 = 56, and the
        // text width leaves pillW + 20 free on the right for the button.
        const int cardH = 70, iconW = 46, leftPad = 6, pillW = 160;
        var card = new Panel
        {
            Width = w,
            Height = S(cardH),
            Margin = new Padding(0, 0, 0, S(10)),
            BackColor = CardBack,
        };
        // 1px 테두리 + 고정 카드는 왼쪽 강조 띠
        card.Paint += (s, e) =>
        {
            using var pen = new Pen(CardBorder);
            var r = new Rectangle(0, 0, card.Width - 1, card.Height - 1);
            e.Graphics.DrawRectangle(pen, r);
            // Pinned items get a 4 px accent stripe on the left edge in addition to the 1 px
            // border.
            if (it.Pinned)
            {
                using var br = new SolidBrush(Accent);
                e.Graphics.FillRectangle(br, new Rectangle(0, 0, S(4), card.Height));
            }
        };

        // 카테고리 아이콘
        var icon = new Label
        {
            Text = LibraryService.CategoryIcon(it.Category),
            Font = new Font("Segoe UI Emoji", 16f),
            AutoSize = false,
            Size = new Size(S(iconW), S(cardH)),
            TextAlign = ContentAlignment.MiddleCenter,
            Location = new Point(S(leftPad), 0),
        };
        card.Controls.Add(icon);

        var title = new Label
        {
            Text = (it.Pinned ? "📌 " : "") + it.Title,
            Font = new Font("맑은 고딕", 11f, FontStyle.Bold),
            ForeColor = Color.FromArgb(30, 40, 55),
            AutoEllipsis = true,
            AutoSize = false,
            Location = new Point(S(leftPad + iconW + 4), S(12)),
            Size = new Size(w - S(leftPad + iconW + 4) - S(pillW + 20), S(24)),
        };
        card.Controls.Add(title);

        // Meta line parts: category label, then vendor if present and date if set, then view count
        // for non-admins when above zero. Admins see a "숨김" prefix on inactive items.
        string meta = LibraryService.CategoryLabel(it.Category);
        if (!string.IsNullOrWhiteSpace(it.Vendor)) meta += " · " + it.Vendor;
        if (it.RegDate > DateTime.MinValue) meta += " · " + it.RegDate.ToString("yyyy-MM-dd");
        if (!_isAdmin && it.Views > 0) meta += " · 조회 " + it.Views;
        if (_isAdmin && !it.Active) meta = "🚫 숨김 · " + meta;
        var metaLbl = new Label
        {
            Text = meta,
            Font = new Font("맑은 고딕", 8.5f),
            ForeColor = Sub,
            AutoSize = false,
            Location = new Point(S(leftPad + iconW + 4), S(38)),
            Size = new Size(w - S(leftPad + iconW + 4) - S(pillW + 20), S(20)),
            AutoEllipsis = true,
        };
        card.Controls.Add(metaLbl);

        bool hasLink = !string.IsNullOrWhiteSpace(it.FileUrl);
        var pill = new Button
        {
            Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold),
            FlatStyle = FlatStyle.Flat,
            Size = new Size(S(pillW), S(38)),
            Location = new Point(w - S(pillW + 12), (card.Height - S(38)) / 2),
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            Cursor = Cursors.Hand,
        };
        if (hasLink)
        {
            // The size text is appended only when HumanSize returns a non-empty string.
            pill.Text = "⬇  다운로드" + (LibraryService.HumanSize(it.FileSize) is { Length: > 0 } sz ? "  " + sz : "");
            pill.BackColor = Accent;
            pill.ForeColor = Color.White;
            pill.FlatAppearance.BorderSize = 0;
            // Items with a file link open it directly. Other items open the detail dialog instead.
            pill.Click += (s, e) => OpenUrl(it.FileUrl!);
        }
        else
        {
            pill.Text = "열기  ›";
            pill.BackColor = Color.FromArgb(238, 243, 250);
            pill.ForeColor = Accent;
            pill.FlatAppearance.BorderColor = CardBorder;
            pill.Click += async (s, e) => await OpenDetailAsync(it.Inx);
        }
        card.Controls.Add(pill);

        // 카드 전체 클릭 → 상세 (라벨/아이콘도 같이 받는다)
        EventHandler open = async (s, e) => await OpenDetailAsync(it.Inx);
        card.Click += open;
        icon.Click += open;
        title.Click += open;
        metaLbl.Click += open;
        foreach (Control c in new Control[] { card, icon, title, metaLbl })
            c.Cursor = Cursors.Hand;

        return card;
    }

    // ─────────────── 상세 다이얼로그 ───────────────

    private async Task OpenDetailAsync(int inx)
    {
        LibraryService.LibraryItem? item;
        // A load failure is logged and nothing opens. A null result also returns silently.
        try { item = await _svc.GetAsync(inx); }
        catch (Exception ex) { _log?.Invoke($"[자료실] 열기 실패: {ex.Message}"); return; }
        if (item is null) return;

        // 조회수는 본문을 실제로 열어볼 때만 올린다
        _ = _svc.IncrementViewsAsync(inx);

        // The dialog receives the scaling function and a callback, so its links go through the
        // same OpenUrl error handling.
        using var dlg = new LibraryDetailDialog(item, S, url => OpenUrl(url));
        dlg.ShowDialog(this);
    }

    // ─────────────── 링크/첨부 열기 ───────────────

    private void OpenUrl(string url)
    {
        try
        {
            // Shell execution hands the URL to the system's default handler, such as the browser.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _log?.Invoke($"[자료실] 링크 열기 실패: {ex.Message}");
            // On failure the user sees the error text and a phone contact, in addition to the log
            // entry.
            MessageBox.Show(this,
                $"링크를 열지 못했습니다.\n{ex.Message}\n\n기본 브라우저가 없거나 백신이 막았을 수 있습니다.\n안 되면 본사로 전화 주세요. {ContactInfo.Tel}",
                HeroTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // 창 크기가 바뀌면 카드 폭을 다시 맞춘다
    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Resize events can arrive before BuildUI assigns _cards, hence the null check. Cards take
        // their width at creation, so they are rebuilt to fit the new width.
        if (_cards is not null && _cards.Controls.Count > 0)
            RenderCards();
    }

    // placeholder TextBox — 자료실 안에서만 쓰는 최소 구현
    private static void SetPlaceholder(TextBox t, string hint)
    {
        // The "ph" tag marks hint text. Search code treats tagged text as an empty keyword.
        t.Tag = "ph";
        t.ForeColor = Color.Gray;
        t.Text = hint;
        t.GotFocus += (s, e) =>
        {
            // On focus the hint is cleared and normal text colour restored, so typing starts in an
            // empty box.
            if ((string?)t.Tag == "ph") { t.Text = ""; t.ForeColor = Color.Black; t.Tag = null; }
        };
        t.LostFocus += (s, e) =>
        {
            // Leaving an empty box puts the grey hint back and re-tags it.
            if (string.IsNullOrEmpty(t.Text)) { t.Tag = "ph"; t.ForeColor = Color.Gray; t.Text = hint; }
        };
    }

    // ─────────────── 색 ───────────────
    private static readonly Color Accent = Color.FromArgb(0, 112, 192);     // 헤더 블루
    private static readonly Color CardBack = Color.White;
    private static readonly Color CardBorder = Color.FromArgb(205, 214, 228);
    private static readonly Color BodyBack = Color.FromArgb(243, 247, 253);
    private static readonly Color CatBack = Color.FromArgb(248, 250, 253);
    private static readonly Color Sub = Color.FromArgb(120, 130, 145);
}
