/*
 * Shows marketplace posts from the market service as a paged card grid that can be narrowed by
 * category chips, search text, a hide-sold toggle and a "mine only" button. ReloadAsync fills
 * _all, and Apply filters it into _filtered and goes back to page 0. ShowPage then hands one
 * 16-card slice to the grid and starts thumbnail downloads for that slice only. The first load
 * runs once, from either Shown or Load. It then starts a 40 ms timer that animates the hero, the
 * ticker and the grid, and it may show a one-time welcome prompt. Later reloads happen when the
 * form becomes visible again or when the detail or write dialog reports a change.
 */
using Dalvavel.Core.Models;
using Dalvavel.Core.Services;

namespace Dalvavel.UI.Forms;

/// <summary>가맹점끼리 쓰는 중고장터 - 썸네일이 채워지는 카드 그리드.
/// 배경은 밝은 종이색, 포인트는 남색·금색.</summary>
public sealed class MarketForm : Form
{
    /// <summary>
    /// One service instance is shared by listing, thumbnails, view counts and the detail and write
    /// dialogs.
    /// </summary>
    private readonly MarketService _svc = new();
    private readonly string _branchId, _shopName, _region, _phone;
    /// <summary>
    /// Holds the full unfiltered list, so chip counts and the hero ticker read from it and do not
    /// change with search or toggles.
    /// </summary>
    private List<MarketPost> _all = new();
    /// <summary>
    /// "전체" is the value meaning no category filter, and both Apply and PaintChips compare against
    /// it.
    /// </summary>
    private string _cat = "전체";
    private readonly TextBox _search = new() { BorderStyle = BorderStyle.None, Font = new Font("맑은 고딕", 10.5F) };
    private Button _btnMine;
    public bool IsAdmin { get; set; }

    /// <summary>
    /// This scales design pixels by this.CurrentDpi / 96. At 144 DPI, S(20) is 30.
    /// </summary>
    int S(int v) => (int)(v * this.CurrentDpi / 96f);   // 125%·150% DPI에서 도구 란이 잘리지 않게

    public MarketForm(string branchId, string shopName, string region, string phone, bool embedded = false)
    {
        _branchId = branchId; _shopName = shopName; _region = region; _phone = phone;
        BackColor = Color.FromArgb(246, 247, 250);   // 밝은 종이색
        ShowInTaskbar = false;
        ClientSize = new Size(S(1060), S(720));
        // When embedded is true, no chrome is applied and content starts at 0; otherwise every row
        // below is stacked from the height that ApplyCardChrome returns.
        int top = embedded ? 0 : UiStyle.ApplyCardChrome(this, "🛍", "맵토리 중고장터", false, maximizable: true);
        StartPosition = FormStartPosition.CenterScreen;

        // 히어로 - 남색 바탕의 타이틀 + 글 올리기
        _hero.SetBounds(0, top, ClientSize.Width, S(HeroH));
        _hero.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        Dbl(_hero);
        _hero.Paint += (s, e) => PaintHero(e.Graphics, e.ClipRectangle);
        Controls.Add(_hero);
        var btnWrite = _btnWrite = UiStyle.MakeCardButton("＋  내 물건 올리기",
            new Point(_hero.Width - S(214), S(30)), new Size(S(186), S(46)), MarketArt.Gold);
        btnWrite.Font = new Font("맑은 고딕", 11F, FontStyle.Bold);
        btnWrite.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnWrite.Click += async (s, e) => await WriteAsync();
        _hero.Controls.Add(btnWrite);

        // 분류
        int top2 = top + S(HeroH) + S(12);
        // These are design pixels and go through S where they are used.
        const int leftBox = 20, rightBox = 232;
        const int fieldW = 420;                                     // 검색칸
        _chips.SetBounds(S(20), top2, ClientSize.Width - S(40), S(44));
        _chips.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        Dbl(_chips);
        _chips.Paint += (s, e) => PaintChips(e.Graphics);
        _chips.MouseMove += (s, e) =>
        {
            // FirstOrDefault on a list of value tuples yields a default tuple whose Cat is null,
            // so ?? "" maps "no chip under cursor" to empty. The chip strip repaints only when the
            // hovered chip changes, not on every mouse move.
            var h = _chipRects.FirstOrDefault(c => c.Rect.Contains(e.Location)).Cat ?? "";
            if (h != _chipHover) { _chipHover = h; _chips.Cursor = h.Length > 0 ? Cursors.Hand : Cursors.Default; _chips.Invalidate(); }
        };
        _chips.MouseLeave += (s, e) => { _chipHover = ""; _chips.Invalidate(); };
        _chips.MouseClick += (s, e) =>
        {
            // A null Cat here means the click landed outside every chip.
            var c = _chipRects.FirstOrDefault(x => x.Rect.Contains(e.Location));
            if (c.Cat != null) { _cat = c.Cat; Apply(); }
        };
        Controls.Add(_chips);
        // t tracks the y position of the next row of controls.
        int t = top2 + S(52);

        _search.TextChanged += (s, e) => Apply();
        Controls.Add(UiStyle.RoundField(_search, new Point(S(leftBox), t), new Size(S(fieldW), S(38)), "🔍"));
        _hideSold.Location = new Point(S(leftBox + fieldW + 20), t + S(9));
        _hideSold.CheckedChanged += (s, e) => Apply();
        Controls.Add(_hideSold);
        _search.PlaceholderText = "물건 이름 · 매장 · 지역으로 찾기";
        // X is computed from the width at construction time, and the right anchor keeps the button
        // at that distance from the right edge after resizing.
        _btnMine = UiStyle.MakeCardButton("📦 내가 올린 제품", new Point(ClientSize.Width - S(rightBox), t), new Size(S(212), S(38)), Color.FromArgb(236, 239, 245));
        _btnMine.ForeColor = MarketArt.Ink;
        _btnMine.Font = new Font("맑은 고딕", 10F, FontStyle.Bold);
        _btnMine.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // Only flips the flag; Apply rewrites this button's label and colour to match.
        _btnMine.Click += (s, e) => { _mineOnly = !_mineOnly; Apply(); };
        Controls.Add(_btnMine);
        t += S(50);

        // 카드 바둑판 - 16개씩 페이지로 넘기며 본다
        _grid.SetBounds(S(12), t, ClientSize.Width - S(24), ClientSize.Height - t - S(12));
        _grid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        _grid.MyBranch = _branchId;
        _grid.Open += async p => await OpenAsync(p);
        _grid.Write += async () => await WriteAsync();
        _grid.PageClick += pg => ShowPage(pg);
        Controls.Add(_grid);

        // 애니메이션(히어로 물결 · 티커 · 그리드) - 폼이 보일 때만 돈다
        _tick.Tick += (s, e) =>
        {
            // 창이 눈에 보일 때만 애니메이션한다(ActiveForm으로 확인한다)
            if (ActiveForm == null || !Visible) return;
            // _t wraps in [0,1) after about 167 ticks, roughly 6.7 s at 40 ms. _tickerT reaches 1
            // after about 100 ticks, roughly 4 s, and then the ticker moves on to the next post.
            _t = (_t + 0.006f) % 1f;
            _tickerT += 0.01f;
            // _tickerIdx keeps growing; PaintHero reduces it modulo the feed count.
            if (_tickerT >= 1f) { _tickerT = 0f; _tickerIdx++; }     // 티커가 다음 글로 넘어간다
            _hero.Invalidate();
            _grid.Anim(_t);
        };
        // The local function captures started, so whichever of Shown or Load gets here first does
        // the load and the other returns.
        bool started = false;   // 처음 보일 때 한 번만 불러온다
        async void KickFirst()
        {
            if (started || !Visible) return;
            started = true;
            await ReloadAsync();                 // 폼을 띄운 뒤 불러와서 창이 멈춰 보이지 않는다
            _tick.Start();
            _search.Focus();
            await WelcomeOnceAsync();            // 첫 순간만 - 물건을 올리게 한다
        }
        Shown += (s, e) => KickFirst();
        // BeginInvoke defers the call until the Load handler has returned.
        Load += (s, e) => BeginInvoke(KickFirst);                  // 모달로 뜰 때도 처음에 불러온다
        // Guarded by started, so this reloads only for later show/hide cycles and not before the
        // first load has begun.
        VisibleChanged += async (s, e) => { if (started && Visible) await ReloadAsync(); };
        FormClosed += (s, e) => _tick.Stop();
        KeyPreview = true;
        KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };
    }

    private readonly Panel _hero = new();
    private readonly Panel _chips = new();
    private readonly MarketGrid _grid = new();
    private readonly System.Windows.Forms.Timer _tick = new() { Interval = 40 };
    private readonly ToggleCheck _hideSold = new() { Text = "판매완료 숨기기", AutoSize = true, Font = new Font("맑은 고딕", 9.5F) };
    private float _t;                                 // 히어로 물결
    private int _tickerIdx;                           // 히어로 티커가 가리키는 장터 글
    private float _tickerT;
    private List<MarketPost> _filtered = new();
    private int _page;
    private readonly List<(Rectangle Rect, string Cat)> _chipRects = new();
    private string _chipHover = "";
    private Button? _btnWrite;                       // 버튼 영역만 다시 칠할 때 히어로 그림을 건너뛰려고 둔다
    private bool _mineOnly;                          // '내가 올린 제품' 필터
    private const int PageSize = 16;                 // 한 페이지에 보이는 카드 수
    private string _loadError = "";
    private const int HeroH = 104;

    /// <summary>GDI 표면의 깜빡임을 없앤다 - 보호된 DoubleBuffered를 리플렉션으로 켠다.</summary>
    private static void Dbl(Control c)
    {
        // DoubleBuffered is protected, so it is set through reflection; if the property is not
        // found, p is null and nothing happens.
        var p = typeof(Control).GetProperty("DoubleBuffered",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        p?.SetValue(c, true);
    }

    private async Task ReloadAsync()
    {
        // Cleared before each attempt so that an earlier failure message does not outlive a
        // successful reload.
        _loadError = "";
        // On failure the list becomes empty and the message is kept, and Apply then shows that
        // message as the grid's empty text.
        try { _all = await _svc.ListAsync(null, null); }
        catch (Exception ex) { _all = new(); _loadError = "목록을 불러오지 못했습니다 - 잠시 뒤 다시 열어 주세요 (" + ex.Message + ")"; }
        if (MarketService.UsingSamples)
        {   // 견본은 사진 파일이 없으니 여기서 그림을 만들어 끼운다
            // Only sample posts with an odd Id and no thumbnail get drawn art. Each gets a 960×720
            // render that is reduced to a 520 thumbnail and then disposed. Because Thumb is now
            // set, LoadThumbsAsync will not request it.
            foreach (var p in _all.Where(p => p.Thumb == null && p.Id % 2 == 1))
            {   // 분류에 맞는 제품 그림을 그려 썸네일로 줄인다
                using var photo = MarketArt.RenderProductPhoto(p.Category, 960, 720);
                p.Thumb = MarketArt.MakeThumb(photo, 520);
                p.PhotoCount = 1;
            }
        }
        Apply();
    }

    /// <summary>분류 + 검색으로 골라 카드 그리드에 채운다.</summary>
    private void Apply()
    {
        // Filters are applied lazily in this order: category, sold (status 2 is treated as sold),
        // mine-only, then search.
        IEnumerable<MarketPost> src = _all;
        if (_cat != "전체") src = src.Where(p => p.Category == _cat);
        if (_hideSold.Checked) src = src.Where(p => p.Status != 2);
        // The count comes from _all rather than src, so the button shows all of this branch's
        // posts regardless of the other filters. It is 0 when there is no branch id.
        int mineCount = _branchId.Length > 0 ? _all.Count(p => p.BranchId == _branchId) : 0;
        if (_mineOnly) src = src.Where(p => p.BranchId == _branchId);
        _btnMine.Text = _mineOnly ? $"✕ 내 글 보기 끝 ({mineCount})" : $"📦 내가 올린 제품 ({mineCount})";
        UiStyle.SetCardButtonColor(_btnMine, _mineOnly ? MarketArt.Gold : Color.FromArgb(236, 239, 245));
        // The text colour is reset only when the filter is off; while it is on, the colour is left
        // as SetCardButtonColor set it.
        if (!_mineOnly) _btnMine.ForeColor = MarketArt.Ink;
        // Trimmed text matches as a case-insensitive substring of the title, body, shop name or
        // region.
        var q = _search.Text.Trim();
        if (q.Length > 0)
            src = src.Where(p => p.Title.Contains(q, StringComparison.OrdinalIgnoreCase)
                              || p.Body.Contains(q, StringComparison.OrdinalIgnoreCase)
                              || p.ShopName.Contains(q, StringComparison.OrdinalIgnoreCase)
                              || p.Region.Contains(q, StringComparison.OrdinalIgnoreCase));
        _filtered = src.ToList();
        // Any change to a filter returns the view to the first page.
        _page = 0;                                   // 다시 고르면 첫 페이지부터
        ShowPage(0);
        // Sets empty-grid text only when the grid has no items and no text yet. The priority is
        // load error, then no posts at all, then mine-only with none, then no match.
        if (_grid.Count == 0 && _grid.Empty.Length == 0)
            _grid.Empty = _loadError.Length > 0 ? _loadError
                : _all.Count == 0 ? "아직 올라온 물건이 없습니다 - 첫 물건을 올려 보세요"
                : _mineOnly ? "아직 올린 물건이 없습니다 - [내 물건 올리기] 로 올려 보세요"
                : "찾는 물건이 없습니다";
        _chips.Invalidate();
    }

    /// <summary>
    /// Ceiling division with a floor of 1: 0 posts give 1 page, 16 give 1 and 17 give 2.
    /// </summary>
    private int PageCount => System.Math.Max(1, (_filtered.Count + PageSize - 1) / PageSize);

    /// <summary>한 페이지(16개)만 채운다 - 썸네일은 그 페이지 것만 내려받는다.</summary>
    private void ShowPage(int page)
    {
        // Clamping keeps grid page clicks in range: with 33 posts there are 3 pages, so
        // ShowPage(5) shows page 2, which holds only the 33rd post.
        _page = System.Math.Clamp(page, 0, PageCount - 1);
        var pageItems = _filtered.Skip(_page * PageSize).Take(PageSize).ToList();
        _grid.Pages = PageCount;
        _grid.Page = _page;
        _grid.SetItems(pageItems);
        // Not awaited, so the grid shows at once and thumbnails fill in later.
        _ = LoadThumbsAsync(pageItems);
    }

    /// <summary>보이는 카드의 대표 사진을 받아 채운다(목록에는 사진이 없어 첫 사진부터).</summary>
    private async Task LoadThumbsAsync(List<MarketPost> items)
    {
        // Only posts that have photos but no thumbnail are requested. Thumbnails are stored on the
        // post objects themselves, so returning to a page does not fetch them again.
        var need = items.Where(p => p.PhotoCount > 0 && p.Thumb == null).Select(p => p.Id).ToList();
        if (need.Count == 0) return;
        var thumbs = await _svc.ThumbsAsync(need);
        foreach (var p in items)
            if (thumbs.TryGetValue(p.Id, out var t)) p.Thumb = t;
        // The form may have closed while the download was awaited.
        if (!IsDisposed) _grid.Invalidate();
    }

    private void PaintHero(Graphics g, Rectangle clip)
    {
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var r = _hero.ClientRectangle;
        using (var br = new System.Drawing.Drawing2D.LinearGradientBrush(r, Color.FromArgb(14, 30, 58), Color.FromArgb(30, 62, 110), 0f))
            g.FillRectangle(br, r);
        using (var wave = new SolidBrush(Color.FromArgb(18, 255, 255, 255)))
        {
            // a swings between about -S(8) and +S(8) over one _t cycle, and the two ellipses move
            // in opposite directions.
            float a = (float)System.Math.Sin(_t * System.Math.PI * 2) * S(8);
            g.FillEllipse(wave, r.Width * 0.62f + a, -r.Height * 0.9f, r.Height * 2.2f, r.Height * 2.2f);
            g.FillEllipse(wave, r.Width * 0.30f - a, r.Height * 0.35f, r.Height * 1.2f, r.Height * 1.2f);
        }
        using (var gold = new System.Drawing.Drawing2D.LinearGradientBrush(
            new Rectangle(0, r.Bottom - S(3), r.Width, S(3)), Color.FromArgb(0, MarketArt.Gold), MarketArt.Gold, 0f))
            g.FillRectangle(gold, 0, r.Bottom - S(3), r.Width, S(3));

        // When the clip rectangle is exactly the write button's bounds, only the background is
        // redrawn and the text and ticker are skipped.
        if (_btnWrite != null && clip == _btnWrite.Bounds) return;   // 버튼 영역만 다시 칠할 때는 글자를 그리지 않는다
        using var tf = new Font("맑은 고딕", 20F, FontStyle.Bold);
        using var sf = new Font("맑은 고딕", 9.5F);
        using var meta = new Font("맑은 고딕", 9.5F, FontStyle.Bold);
        TextRenderer.DrawText(g, "중고장터", tf, new Point(S(28), S(16)), Color.White);
        int tw = TextRenderer.MeasureText(g, "중고장터", tf).Width;
        TextRenderer.DrawText(g, "매장끼리 믿고 사고파는 곳", sf, new Point(S(30) + tw, S(30)), Color.FromArgb(200, 214, 236));

        // 실시간 티커 - '방금 올라온 글' 한 줄이 밀려 올라가며 흐른다(새로고침 없이도 살아 있음)
        var feed = _all.Where(p => p.Status != 2).OrderByDescending(p => p.CreatedAt).Take(8).ToList();
        var strip = new Rectangle(S(28), S(60), r.Width - S(300), S(26));
        using (var pill = UiStyle.RoundedRect(strip, S(13)))
        using (var pb = new SolidBrush(Color.FromArgb(40, 255, 255, 255)))
            g.FillPath(pb, pill);
        if (feed.Count > 0)
        {
            var p = feed[_tickerIdx % feed.Count];
            float a = _tickerT;                          // 0..1: 들어와 → 머물고 → 빠진다
            // Fades in over the first 12% and out over the last 12%. At 96 DPI, a=0.06 gives alpha
            // 0.5 and dy +5 (rising from below), the middle stays opaque at dy 0, and a=0.94 gives
            // alpha 0.5 and dy -5 (leaving upward).
            float alpha = a < 0.12f ? a / 0.12f : a > 0.88f ? (1 - a) / 0.12f : 1f;
            int dy = (int)((a < 0.12f ? 1 - a / 0.12f : a > 0.88f ? -(a - 0.88f) / 0.12f : 0f) * S(10));
            var gs = g.Save();
            // Clipping to the pill keeps the sliding line from drawing outside it; Restore removes
            // the clip before the sample notice.
            g.SetClip(strip);
            // The pulse runs four times per wave cycle and varies the dot's red channel between 90
            // and 170.
            float pulse = 0.5f + 0.5f * (float)System.Math.Sin(_t * System.Math.PI * 8);
            using (var dot = new SolidBrush(Color.FromArgb((int)(255 * alpha), 90 + (int)(80 * pulse), 220, 140)))
                g.FillEllipse(dot, strip.X + S(12), strip.Y + S(9) + dy, S(8), S(8));
            string line = $"{MarketArt.Ago(p.CreatedAt)}  ·  {p.Region} {p.ShopName}  ·  {p.Title}  ·  {p.PriceText}";
            TextRenderer.DrawText(g, line, meta,
                new Rectangle(strip.X + S(28), strip.Y + dy, strip.Width - S(36), strip.Height),
                Color.FromArgb((int)(255 * alpha), 255, 255, 255),
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
            g.Restore(gs);
        }
        if (MarketService.UsingSamples)
            TextRenderer.DrawText(g, "미리보기 - 견본 글입니다", sf, new Point(r.Width - S(380), S(20)), Color.FromArgb(255, 210, 120));
    }

    private void PaintChips(Graphics g)
    {
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // Rebuilt on every paint, so hover and click hit-testing always use the last painted
        // layout and find nothing before the first paint.
        _chipRects.Clear();
        using var f = new Font("맑은 고딕", 10F, FontStyle.Bold);
        using var fc = new Font("맑은 고딕", 8.5F, FontStyle.Bold);
        int x = 0, y = S(4), h = S(36);
        foreach (var cat in new[] { "전체" }.Concat(MarketPost.Categories))
        {
            // Counts come from the full list, so a chip's badge ignores search, the sold toggle
            // and mine-only.
            int cnt = cat == "전체" ? _all.Count : _all.Count(p => p.Category == cat);
            string txt = MarketArt.CategoryEmoji(cat) + " " + cat;
            // Chip width is the label width plus the count width plus S(34) of padding around the
            // badge.
            int w = TextRenderer.MeasureText(g, txt, f).Width + TextRenderer.MeasureText(g, cnt.ToString(), fc).Width + S(34);
            var rect = new Rectangle(x, y, w, h);
            bool sel = cat == _cat, hover = cat == _chipHover;
            Color bg = cat == "전체" ? Color.FromArgb(14, 30, 58) : MarketArt.CategoryColor(cat);
            using (var path = UiStyle.RoundedRect(rect, S(18)))
            using (var b = new SolidBrush(sel ? bg : hover ? MarketArt.Lighten(bg, 0.86f) : Color.White))
            {
                g.FillPath(b, path);
                using var pen = new Pen(sel ? bg : MarketArt.Lighten(bg, 0.60f), 1.2f);
                g.DrawPath(pen, path);
            }
            TextRenderer.DrawText(g, txt, f, new Point(rect.X + S(14), rect.Y + S(8)), sel ? Color.White : MarketArt.Ink);
            int tw = TextRenderer.MeasureText(g, txt, f).Width;
            var badgeR = new Rectangle(rect.X + S(14) + tw + S(2), rect.Y + S(9), TextRenderer.MeasureText(g, cnt.ToString(), fc).Width + S(10), S(18));
            using (var path = UiStyle.RoundedRect(badgeR, S(9)))
            using (var b = new SolidBrush(sel ? Color.FromArgb(60, 255, 255, 255) : MarketArt.Lighten(bg, 0.85f)))
            {
                g.FillPath(b, path);
                TextRenderer.DrawText(g, cnt.ToString(), fc, badgeR, sel ? Color.White : bg, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            _chipRects.Add((rect, cat));
            // Chips are laid out in a single row with an S(8) gap and do not wrap.
            x += w + S(8);
        }
    }

    private async Task OpenAsync(MarketPost p)
    {
        // Not awaited, so the dialog opens without waiting for the view to be recorded.
        _svc.AddViewAsync(p.Id);
        // The owner flag is true only when the post belongs to this branch and the branch id is
        // not empty.
        using var dlg = new MarketDetailForm(p, _svc, p.BranchId == _branchId && _branchId.Length > 0, _branchId, IsAdmin);
        dlg.ShowDialog(this);
        // Reloads only when the dialog reports a change.
        if (dlg.Changed) await ReloadAsync();
    }

    /// <summary>폼을 처음 연 날, 이 매장에 올라온 글이 아직 없으면 올리러 가자는 팝업을 띄운다.
    /// 한 번 보이면 그만 - 마음이 있으면 버튼을 누를 때 다시 올린다.</summary>
    private async Task WelcomeOnceAsync()
    {
        // No prompt without a branch id or while showing samples.
        if (_branchId.Length == 0 || MarketService.UsingSamples) return;
        string key = "Welcome_" + _branchId;
        try
        {
            // 기록은 Market 전용 키(HKCU\Software\Dalvavel\Market)에 둔다
            using var mk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Dalvavel\Market");
            // Any stored value means the prompt was already handled, and any registry error
            // silently skips the prompt.
            if (mk?.GetValue(key) != null) return;
        }
        catch { return; }
        // A branch that has already posted is marked so that this server check is not repeated.
        if (await _svc.HasPostedAsync(_branchId)) { MarkWelcome(key); return; }
        // The form may have been closed or hidden while the check was awaited.
        if (IsDisposed || !Visible) return;
        MarkWelcome(key);                            // 띄우기 전에 기록한다(거절해도 다시는 자동으로 안 띄운다)
        using var w = new MarketWelcomeForm(_shopName);
        if (w.ShowDialog(this) == DialogResult.Yes) await WriteAsync();
    }

    private static void MarkWelcome(string key)
    {
        try
        {
            using var mk = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Dalvavel\Market");
            // Stores the current time in round-trip format, though only the value's presence is
            // checked.
            mk?.SetValue(key, DateTime.Now.ToString("o"));
        }
        catch { }
    }

    private async Task WriteAsync()
    {
        // 견본 미리보기 중에는 글을 올리지 못하게 한다(견본을 강제로 켠 경우는 그대로 진행)
        if (MarketService.UsingSamples && !MarketService.ForceSamples) { UiStyle.ShowNotice(this, "🛍", "중고장터 준비 중", "장터 표가 아직 없어 올릴 수 없습니다.\n본사에 알려 주세요.", UiStyle.Warning); return; }
        using var w = new MarketWriteForm(_svc, _branchId, _shopName, _region, _phone);
        // Only an OK result triggers a reload, so a cancelled write leaves the list as it is.
        if (w.ShowDialog(this) == DialogResult.OK) await ReloadAsync();
    }
}
