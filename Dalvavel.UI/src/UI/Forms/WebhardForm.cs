/*
 * Shows a shared board where branches upload files and open their download links. ReloadAsync
 * fetches items from WebhardService into _all, and Render rebuilds the stats strip, section title
 * and one card per item from that list. A search (debounced typing, Enter, the button or the clear
 * button) sets _kw and reloads. An upload from the file dialog or a drag-drop goes through
 * UploadOneAsync, which checks the file, asks for a title, uploads with progress, inserts the
 * record and reloads. The branch id read from the account decides whether uploading is allowed and
 * which cards are marked as the user's own.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalvavel.Core.Services;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 웹하드 — 매장끼리 파일을 주고받는 자리.
/// 한 가지 일만 합니다: 올리기와 내려받기.
/// </summary>
public class WebhardForm : Form
{
    /// <summary>
    /// May be null; every use goes through ?.Invoke, so the form works without a logger.
    /// </summary>
    private readonly Action<string>     _log;
    /// <summary>
    /// An empty id means no one is logged in. It switches off uploads, drag effects and the pick
    /// button, and stops any card from being marked as the user's own.
    /// </summary>
    private readonly string             _branchId;
    private readonly string             _branchName;
    /// <summary>
    /// One instance serves listing, inserting and counting downloads; uploading, size formatting
    /// and file checks are static calls on the type.
    /// </summary>
    private readonly WebhardService     _svc = new();

    /// <summary>
    /// Top strip that paints the hero art and hosts the search box and its two buttons; it is also
    /// exposed as ArtSurface.
    /// </summary>
    private Panel _band;
    private const string HeroIcon  = "☁️";
    private const string HeroTitle = "웹하드";
    private const string HeroSub   = "매장끼리 파일을 주고받는 곳";
    private static (Color, Color) HeroColors => UiStyle.HeroApp;

    public Action<Graphics, Size> ArtPainter { get; set; }
    public Control ArtSurface => _band;

    /// <summary>
    /// Scales a size given for 96 DPI to the current DPI, truncating; at 144 DPI, S(52) = 78.
    /// </summary>
    private int S(int v) => (int)(v * this.CurrentDpi / 96f);
    private Panel _body, _hero, _drop;
    private Label _dropText, _sectionTitle;
    private FlowLayoutPanel _cards;
    private TextBox _search;
    private Button _searchBtn, _searchClear;
    /// <summary>
    /// Debounces typing. Each keystroke restarts the 350 ms timer, so only one reload runs once the
    /// user pauses.
    /// </summary>
    private Timer _searchDelay;
    /// <summary>
    /// True while a file drag is over the drop zone; the drop zone's paint handler uses it for the
    /// tinted fill and thicker accent pen.
    /// </summary>
    private bool _dragHot;
    /// <summary>
    /// The keyword of the last applied search; empty means no filter. The timer tick compares
    /// against it to skip reloads when nothing changed.
    /// </summary>
    private string _kw = "";
    /// <summary>
    /// The last fetched list, replaced whole on each reload (an empty list on failure); FillStats
    /// and Render read only this.
    /// </summary>
    private List<WebhardService.WebhardItem> _all = new();

    /// <summary>
    /// The first fetch waits for the Load event, after BuildUI has created every control that
    /// Render touches.
    /// </summary>
    public WebhardForm(object? account, Action<string>? log = null)
    {
        _log = log;
        (_branchId, _branchName) = ReadAccount(account);

        Text = "웹하드";
        BackColor = BodyBack;
        DoubleBuffered = true;
        BuildUI();
        ButtonTelemetry.HookAll(this, HeroTitle);
        Load += async (_, _) => await ReloadAsync();
    }

    /// <summary>
    /// Reads the account by reflection, so any object with matching string properties works. The id
    /// comes from Id, and the name falls back from BranchName to DisplayName to Name; a missing or
    /// non-string property yields null and moves on. Any exception returns an empty pair, which the
    /// form treats as logged out. Example: { Id = " B01 ", Name = "Seoul" } gives ("B01", "Seoul").
    /// </summary>
    private static (string Id, string Name) ReadAccount(object? a)
    {
        if (a is null) return ("", "");
        try
        {
            var t = a.GetType();
            var id   = t.GetProperty("Id")?.GetValue(a)             as string ?? "";
            var name = t.GetProperty("BranchName")?.GetValue(a)     as string
                    ?? t.GetProperty("DisplayName")?.GetValue(a)    as string
                    ?? t.GetProperty("Name")?.GetValue(a)           as string ?? "";
            return (id.Trim(), name.Trim());
        }
        catch { return ("", ""); }
    }

    private void BuildUI()
    {
        _band = new Panel
        {
            Dock = DockStyle.Top,
            Height = S(52),
            BackColor = BodyBack,
        };
        _band.Paint += (_, e) =>
        {
            PaintBandHero(e.Graphics);
        };
        // DoubleBuffered is protected on Control, so it is set on the panel through reflection to
        // cut flicker when the band repaints; if that fails, the panel simply stays unbuffered.
        try
        {
            typeof(Control).GetProperty("DoubleBuffered",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                ?.SetValue(_band, true, null);
        }
        catch { }
        Controls.Add(_band);

        _search = new TextBox { Font = new Font("맑은 고딕", 10.5f), BorderStyle = BorderStyle.None, Width = S(240) };
        // While the hint shows, the box's Tag is "ph"; every reader below checks that tag so the
        // hint text is never taken as a keyword.
        SetPlaceholder(_search, "🔎  자료 검색");
        _searchDelay = new Timer { Interval = 350 };
        // Stops itself so it fires once per pause. The trimmed text is compared with _kw, so
        // focusing the box (which clears the hint and raises TextChanged) ends here without a
        // reload.
        _searchDelay.Tick += async (_, _) =>
        {
            _searchDelay.Stop();
            var k = _search.Tag as string == "ph" ? "" : _search.Text.Trim();
            if (k == _kw) return;
            _kw = k;
            await ReloadAsync();
        };
        // SetPlaceholder sets the tag before writing the hint text, so restoring the hint does not
        // start a search.
        _search.TextChanged += (_, _) =>
        {
            if (_search.Tag as string == "ph") return;
            _searchDelay.Stop();
            _searchDelay.Start();
        };
        // Enter applies the search at once and cancels any pending debounce; SuppressKeyPress
        // keeps the key from reaching the box.
        _search.KeyDown += async (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            _searchDelay.Stop();
            _kw = _search.Tag as string == "ph" ? "" : _search.Text.Trim();
            await ReloadAsync();
        };
        _band.Controls.Add(_search);

        _searchBtn = new Button
        {
            Text = "검색", Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold),
            FlatStyle = FlatStyle.Flat, Size = new Size(S(62), S(28)),
            BackColor = Color.White, ForeColor = Accent, Cursor = Cursors.Hand
        };
        _searchBtn.FlatAppearance.BorderSize = 0;
        // Same path as Enter: cancel the debounce, read the box unless it shows the hint, reload.
        _searchBtn.Click += async (_, _) =>
        {
            _searchDelay.Stop();
            _kw = _search.Tag as string == "ph" ? "" : _search.Text.Trim();
            await ReloadAsync();
        };
        _band.Controls.Add(_searchBtn);

        _searchClear = new Button
        {
            Text = "✕", Font = new Font("맑은 고딕", 9f),
            FlatStyle = FlatStyle.Flat, Size = new Size(S(28), S(28)),
            BackColor = Color.White, ForeColor = Sub, Cursor = Cursors.Hand, Visible = false
        };
        _searchClear.FlatAppearance.BorderSize = 0;
        // Clearing resets _kw and restores the hint; Render hides this button again because the
        // keyword is now empty.
        _searchClear.Click += async (_, _) =>
        {
            _searchDelay.Stop();
            _kw = "";
            SetPlaceholder(_search, "🔎  자료 검색");
            await ReloadAsync();
        };
        _band.Controls.Add(_searchClear);
        // The search controls are placed by hand from the right edge, so they must be re-placed
        // whenever the band's width changes.
        _band.Resize += (_, _) => LayoutBand();
        LayoutBand();

        // ── 본문 ──
        _body = new Panel
        {
            Dock = DockStyle.Fill, BackColor = BodyBack, AutoScroll = true,
            Padding = new Padding(S(18), S(6), S(18), S(18))
        };
        Controls.Add(_body);
        // Index 0 is the front of the z-order and is docked last, so the Top band takes its strip
        // first and the Fill body gets the space below it.
        Controls.SetChildIndex(_body, 0);

        // 맨 위: 웹하드가 어떤 곳인지 한 줄 + 지금 몇 건 있는지.
        _hero = BuildHero();
        _body.Controls.Add(_hero);

        // 올리기 자리.
        _drop = BuildDropZone();
        _body.Controls.Add(_drop);

        _sectionTitle = new Label
        {
            Font = new Font("맑은 고딕", 11f, FontStyle.Bold), ForeColor = Ink,
            AutoSize = true
        };
        _body.Controls.Add(_sectionTitle);

        _cards = new FlowLayoutPanel
        {
            BackColor = BodyBack, FlowDirection = FlowDirection.TopDown,
            WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0)
        };
        _body.Controls.Add(_cards);

        // The hero, drop zone and cards have fixed widths set by Relayout, so they must be resized
        // with the body.
        _body.Resize += (_, _) => Relayout();
        Relayout();
    }

    /// <summary>
    /// The last argument is the width from S(24) left of the search box to the band's right edge,
    /// never below 0. Example: band 1000, search at x 600, 96 DPI gives 1000 - 576 = 424. A white
    /// pill is then filled behind the borderless text box, 10 px wider on each side and 5 px
    /// taller, with a radius of half its height so the ends are round.
    /// </summary>
    private void PaintBandHero(Graphics g)
    {
        UiStyle.PaintHero(g, _band, HeroIcon, HeroTitle, HeroSub,
            HeroColors.Item1, HeroColors.Item2, null,
            Math.Max(0, _band.Width - (_search.Left - S(24))));

        g.SmoothingMode = SmoothingMode.AntiAlias;
        var box = new Rectangle(_search.Left - S(10), _search.Top - S(5), _search.Width + S(20),
                                _search.Height + S(10));
        using var rr = UiStyle.RoundedRect(box, box.Height / 2);
        using var fill = new SolidBrush(Color.White);
        g.FillPath(fill, rr);
    }

    /// <summary>
    /// Works right to left from 30 px inside the edge: the clear button (only while visible), then
    /// the search button 6 px further left, then the text box 16 px further left. Each control is
    /// centred on mid; at 96 DPI a 52 px band gives mid = 8 + 21 = 29, so a 28 px button starts at
    /// y 15. The band is invalidated so the painted pill follows the moved box.
    /// </summary>
    private void LayoutBand()
    {
        int right = _band.Width - S(30);
        int mid = S(8) + (_band.Height - S(10)) / 2;
        int y(int hgt) => mid - hgt / 2;
        if (_searchClear.Visible)
        {
            _searchClear.Location = new Point(right - _searchClear.Width, y(_searchClear.Height));
            right -= _searchClear.Width + S(6);
        }
        _searchBtn.Location = new Point(right - _searchBtn.Width, y(_searchBtn.Height));
        right -= _searchBtn.Width + S(16);
        _search.Location = new Point(right - _search.Width, y(_search.Height));
        _band.Invalidate();
    }

    /// <summary>
    /// Returns early until the body exists. The content width is the body width minus its padding
    /// and a scroll bar width, never below S(320). Example at 96 DPI: 900 - 18 - 18 - 17 = 847.
    /// Hero, drop zone, title and cards are stacked with gaps of 14, 18 and 8, and each card gets
    /// the same width because the top-down flow panel does not stretch them.
    /// </summary>
    private void Relayout()
    {
        if (_body == null) return;
        int w = _body.ClientSize.Width - _body.Padding.Left - _body.Padding.Right
                - SystemInformation.VerticalScrollBarWidth;
        if (w < S(320)) w = S(320);
        int left = _body.Padding.Left, top = _body.Padding.Top;

        _hero.SetBounds(left, top, w, _hero.Height);
        top += _hero.Height + S(14);

        _drop.SetBounds(left, top, w, _drop.Height);
        top += _drop.Height + S(18);

        _sectionTitle.Location = new Point(left + S(2), top);
        top += _sectionTitle.Height + S(8);

        _cards.Location = new Point(left, top);
        _cards.Width = w;
        foreach (Control c in _cards.Controls) c.Width = w;
    }

    // ── 맨 위 설명 줄 ─────────────────────────────────────────────
    private Panel BuildHero()
    {
        var p = new Panel { Height = S(84), BackColor = Accent };
        p.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var br = new LinearGradientBrush(p.ClientRectangle,
                Color.FromArgb(30, 70, 150), Color.FromArgb(0, 122, 204), 0f);
            g.FillRectangle(br, p.ClientRectangle);
        };
        p.Controls.Add(new Label
        {
            Text = "🤝", Font = new Font("Segoe UI Emoji", 22f), ForeColor = Color.White,
            BackColor = Color.Transparent, AutoSize = false,
            Size = new Size(S(64), S(84)), TextAlign = ContentAlignment.MiddleCenter,
            Location = new Point(S(8), 0)
        });
        p.Controls.Add(new Label
        {
            Text = "매장 공유방", Font = new Font("맑은 고딕", 15f, FontStyle.Bold), ForeColor = Color.White,
            BackColor = Color.Transparent, AutoSize = true,
            Location = new Point(S(72), S(16))
        });
        p.Controls.Add(new Label
        {
            Name = "sub", Text = "매장끼리 자료를 주고받는 곳입니다.",
            Font = new Font("맑은 고딕", 9.5f), ForeColor = Color.FromArgb(205, 225, 250),
            BackColor = Color.Transparent, AutoSize = true,
            Location = new Point(S(74), S(48))
        });

        var stats = new FlowLayoutPanel
        {
            Name = "stats", BackColor = Color.Transparent,
            FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
            AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        p.Controls.Add(stats);
        // Keeps the stats right-aligned with an 18 px margin, never left of S(300) so they do not
        // cover the title, and vertically centred.
        p.Resize += (_, _) =>
        {
            stats.Location = new Point(Math.Max(S(300), p.Width - stats.Width - S(18)),
                                        (p.Height - stats.Height) / 2);
        };
        return p;
    }

    /// <summary>
    /// Rebuilds three boxes on every call: total items, distinct branch ids compared without case,
    /// and items registered in the last seven days. Example: ids "b1", "B1" and "b2" count as 2
    /// branches.
    /// </summary>
    private void FillStats()
    {
        if (_hero.Controls.Find("stats", false).FirstOrDefault() is not FlowLayoutPanel stats) return;
        stats.SuspendLayout();
        stats.Controls.Clear();
        var weekAgo = DateTime.Now.AddDays(-7);
        int branches = _all.Select(x => x.BranchId).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        int recent = _all.Count(x => x.RegDate >= weekAgo);
        // One 84 px box with the number in large type on top and its label in a 18 px line below.
        void add(string n, string label)
        {
            var box = new Panel { Size = new Size(S(84), S(50)), BackColor = Color.Transparent,
                                   Margin = new Padding(0, 0, S(6), 0) };
            box.Controls.Add(new Label
            {
                Text = n, Font = new Font("맑은 고딕", 15f, FontStyle.Bold), ForeColor = Color.White,
                BackColor = Color.Transparent, AutoSize = false, Size = new Size(S(84), S(28)),
                TextAlign = ContentAlignment.MiddleCenter, Location = new Point(0, 0)
            });
            box.Controls.Add(new Label
            {
                Text = label, Font = new Font("맑은 고딕", 8.5f), ForeColor = Color.FromArgb(190, 215, 245),
                BackColor = Color.Transparent, AutoSize = false, Size = new Size(S(84), S(18)),
                TextAlign = ContentAlignment.MiddleCenter, Location = new Point(0, S(28))
            });
            stats.Controls.Add(box);
        }
        add(_all.Count.ToString(), "");
        add(branches.ToString(), "");
        add(recent.ToString(), "");
        stats.ResumeLayout();
        // Adding boxes changes the stats panel's own size, which does not raise the hero's Resize,
        // so the position is recomputed here with the same rule.
        stats.Location = new Point(Math.Max(S(300), _hero.Width - stats.Width - S(18)),
                                    (_hero.Height - stats.Height) / 2);
    }

    // ── 올리기 자리 ───────────────────────────────────────────────
    private Panel BuildDropZone()
    {
        var p = new Panel { Height = S(132), BackColor = Color.White, AllowDrop = true };
        p.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var r = new Rectangle(1, 1, p.Width - 3, p.Height - 3);
            using var fill = new SolidBrush(_dragHot ? AccentSoft : Color.White);
            g.FillRectangle(fill, r);
            using var pen = new Pen(_dragHot ? Accent : Color.FromArgb(178, 196, 220),
                                     _dragHot ? 2.4f : 1.6f) { DashStyle = DashStyle.Dash, DashPattern = new float[] { 5, 4 } };
            g.DrawRectangle(pen, r);
        };
        _dropText = new Label
        {
            Font = new Font("맑은 고딕", 11.5f, FontStyle.Bold), ForeColor = Ink,
            BackColor = Color.Transparent, AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter, Dock = DockStyle.Top, Height = S(30)
        };
        var sub = new Label
        {
            Name = "dropsub", Font = new Font("맑은 고딕", 9f), ForeColor = Sub,
            BackColor = Color.Transparent, AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter, Dock = DockStyle.Top, Height = S(22)
        };
        var btn = new Button
        {
            Name = "pick", Text = "파일 고르기", Font = new Font("맑은 고딕", 10f, FontStyle.Bold),
            FlatStyle = FlatStyle.Flat, Size = new Size(S(140), S(36)),
            BackColor = Accent, ForeColor = Color.White, Cursor = Cursors.Hand
        };
        btn.FlatAppearance.BorderSize = 0;
        btn.Click += async (_, _) => await PickAndUploadAsync();
        // Docking runs from the last added control back to the first, so adding sub before
        // _dropText puts the title line above the sub line.
        p.Controls.Add(sub);
        p.Controls.Add(_dropText);
        p.Controls.Add(btn);
        // Keeps the button horizontally centred; its y of S(78) sits below the two docked labels
        // (30 + 22 high).
        p.Resize += (_, _) => btn.Location = new Point((p.Width - btn.Width) / 2, S(78));

        // 끌어다 놓기 — 파일 탐색기에서 파일을 끌어오면 바로 이름 붙이는 창이 뜹니다.
        void enter(object? s, DragEventArgs e)
        {
            // Shared by DragEnter and DragOver. Logged out refuses any drop; otherwise only file
            // lists get the Copy effect, and the panel repaints only when the hot state actually
            // flips.
            if (_branchId.Length == 0) { e.Effect = DragDropEffects.None; return; }
            bool has = e.Data?.GetDataPresent(DataFormats.FileDrop) == true;
            e.Effect = has ? DragDropEffects.Copy : DragDropEffects.None;
            if (has && !_dragHot) { _dragHot = true; p.Invalidate(); }
        }
        // Clears the highlight once the drag leaves.
        void leave(object? s, EventArgs e)
        {
            if (_dragHot) { _dragHot = false; p.Invalidate(); }
        }
        // Handlers must return void, hence async void. Each file is awaited before the next
        // starts, so IsUploading is already false again and later files are not refused as busy.
        async void drop(object? s, DragEventArgs e)
        {
            _dragHot = false;
            p.Invalidate();
            if (e.Data?.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
                foreach (var f in files) await UploadOneAsync(f);
        }
        p.DragEnter += enter; p.DragOver += enter; p.DragLeave += leave; p.DragDrop += drop;
        // Labels and the button would otherwise swallow the drag, so they get the same enter, over
        // and drop handlers.
        foreach (Control c in p.Controls)
        {
            c.AllowDrop = true;
            c.DragEnter += enter; c.DragOver += enter; c.DragDrop += drop;
        }
        // The form itself accepts drops too, so files let go anywhere on it are uploaded.
        AllowDrop = true;
        DragEnter += enter; DragOver += enter; DragLeave += leave; DragDrop += drop;
        return p;
    }

    // ── 목록 ─────────────────────────────────────────────────────

    /// <summary>목록을 다시 불러옵니다.</summary>
    public Task ReloadListAsync() => ReloadAsync();

    /// <summary>
    /// Passes null instead of an empty keyword. A failed fetch is logged and leaves an empty list,
    /// so Render still runs and shows the empty card instead of stale items.
    /// </summary>
    private async Task ReloadAsync()
    {
        try
        {
            _all = await _svc.ListAsync(true,
                        string.IsNullOrEmpty(_kw) ? null : _kw,
                        null, 300);
        }
        catch (Exception ex)
        {
            _log?.Invoke("[웹하드] 목록 조회 실패: " + ex.Message);
            _all = new List<WebhardService.WebhardItem>();
        }
        Render();
    }

    private void Render()
    {
        // Render recomputes every login-dependent text and state, so it stays right after any
        // reload.
        bool loggedIn = _branchId.Length > 0;
        // 못 누르는 자리는 흐리게 — 안 보이면 눌러도 안 된다는 걸 알 수가 없습니다.
        if (_drop.Controls.Find("pick", false).FirstOrDefault() is Control pk) pk.Enabled = loggedIn;
        _dropText.Text = loggedIn ? "여기로 파일을 끌어다 놓으세요"
                                   : "로그인하시면 자료를 올릴 수 있습니다";
        // Upload limits and hints are shown only to logged-in users; others learn that downloads
        // need no login. The size is formatted with HumanSize.
        if (_drop.Controls.Find("dropsub", false).FirstOrDefault() is Control sb)
            sb.Text = loggedIn
                ? "한 개 " + WebhardService.HumanSize(10737418240L) + " 까지 · 실행파일(exe)은 압축해서 올려 주세요 · 올린 자료를 지울 때는 본사에 요청해 주세요"
                : "올라온 자료는 로그인 없이도 받을 수 있습니다.";

        FillStats();
        // Toggles the clear button only when its state must change, relaying out the band so the
        // search button and box shift to make room.
        if (_searchClear.Visible != (_kw.Length > 0))
        {
            _searchClear.Visible = _kw.Length > 0;
            LayoutBand();
        }
        _sectionTitle.Text = _kw.Length > 0
            ? $"'{_kw}' 검색 결과  {_all.Count}건"
            : $"올라온 자료  {_all.Count}건";

        // The old cards are copied out before Clear empties the collection, so they can still be
        // disposed afterwards and release their handles.
        _cards.SuspendLayout();
        var old = _cards.Controls.Cast<Control>().ToList();
        _cards.Controls.Clear();
        foreach (var c in old) c.Dispose();
        // Same width rule as Relayout, so new cards match the width it will set.
        int w = _body.ClientSize.Width - _body.Padding.Left - _body.Padding.Right
                - SystemInformation.VerticalScrollBarWidth;
        if (w < S(320)) w = S(320);
        if (_all.Count == 0)
        {
            _cards.Controls.Add(BuildEmptyCard(w));
        }
        else
        {
            foreach (var it in _all) _cards.Controls.Add(BuildCard(it, w));
        }
        _cards.ResumeLayout();
        // The title text and card count may have changed their heights, so the stack is relaid
        // out.
        Relayout();
    }

    /// <summary>
    /// Placeholder card for an empty result, with suggestions of what to share; it is sized to the
    /// current content width like a normal card.
    /// </summary>
    private Panel BuildEmptyCard(int w)
    {
        var p = new Panel { Width = w, Height = S(126), BackColor = CardBack, Margin = new Padding(0) };
        p.Paint += (_, e) =>
        {
            using var pen = new Pen(CardBorder);
            e.Graphics.DrawRectangle(pen, new Rectangle(0, 0, p.Width - 1, p.Height - 1));
        };
        p.Controls.Add(new Label
        {
            Text = "아직 올라온 자료가 없습니다.  첫 자료를 올려 주세요.",
            Font = new Font("맑은 고딕", 11f, FontStyle.Bold), ForeColor = Ink,
            AutoSize = true, Location = new Point(S(18), S(20))
        });
        p.Controls.Add(new Label
        {
            Text = "이런 것을 주고받으면 좋습니다\n   ·  단종된 기기의 마지막 펌웨어·지도\n   ·  제조사 사이트에서 사라진 설치 방법·매뉴얼\n   ·  현장에서 정리한 배선도·작업 요령",
            Font = new Font("맑은 고딕", 9.5f), ForeColor = Sub,
            AutoSize = true, Location = new Point(S(18), S(50))
        });
        return p;
    }

    /// <summary>
    /// A card is the user's own only when logged in and the branch ids match without case; such
    /// cards get a 4 px green bar and a "mine" second line. The title and meta labels leave 180 px
    /// for the button, with a floor of 80. Example: w 847 gives 847 - 56 - 180 = 611.
    /// </summary>
    private Panel BuildCard(WebhardService.WebhardItem it, int w)
    {
        bool isMine = _branchId.Length > 0
                      && string.Equals(it.BranchId, _branchId, StringComparison.OrdinalIgnoreCase);

        var card = new Panel { Width = w, Height = S(70), Margin = new Padding(0, 0, 0, S(10)), BackColor = CardBack };
        card.Paint += (_, e) =>
        {
            using var pen = new Pen(CardBorder);
            e.Graphics.DrawRectangle(pen, new Rectangle(0, 0, card.Width - 1, card.Height - 1));
            if (isMine)
            {
                using var bar = new SolidBrush(Mine);
                e.Graphics.FillRectangle(bar, new Rectangle(0, 0, S(4), card.Height));
            }
        };

        card.Controls.Add(new Label
        {
            Text = FileIcon(it.FileName), Font = new Font("Segoe UI Emoji", 15f),
            AutoSize = false, Size = new Size(S(46), card.Height),
            TextAlign = ContentAlignment.MiddleCenter, Location = new Point(S(6), 0)
        });
        card.Controls.Add(new Label
        {
            Text = it.Title, Font = new Font("맑은 고딕", 11f, FontStyle.Bold), ForeColor = Ink,
            AutoEllipsis = true, AutoSize = false,
            Location = new Point(S(56), S(12)),
            Size = new Size(Math.Max(S(80), w - S(56) - S(180)), S(24))
        });
        // Uses the branch id when the name is blank. The date is added only when it is set past
        // MinValue and the count only when above zero, e.g. "Seoul · 3시간 전 · 받음 5".
        string meta = string.IsNullOrWhiteSpace(it.BranchName) ? it.BranchId : it.BranchName;
        string line2 = isMine ? "내가 올림" : meta;
        if (it.RegDate > DateTime.MinValue) line2 += "  ·  " + Ago(it.RegDate);
        if (it.Downloads > 0) line2 += "  ·  받음 " + it.Downloads;
        card.Controls.Add(new Label
        {
            Text = line2, Font = new Font("맑은 고딕", 8.5f),
            ForeColor = isMine ? Mine : Sub, AutoSize = false,
            Location = new Point(S(56), S(38)),
            Size = new Size(Math.Max(S(80), w - S(56) - S(180)), S(20)),
            AutoEllipsis = true
        });

        // The size is appended only when HumanSize returns text. The button is disabled without a
        // URL and anchored right so it stays at the card edge.
        var dl = new Button
        {
            Text = "⬇  다운로드" + (WebhardService.HumanSize(it.FileSize) is var sz && sz.Length > 0 ? "  " + sz : ""),
            Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold),
            FlatStyle = FlatStyle.Flat, Size = new Size(S(160), S(38)),
            Location = new Point(w - S(172), (card.Height - S(38)) / 2),
            Anchor = AnchorStyles.Top | AnchorStyles.Right, Cursor = Cursors.Hand,
            BackColor = Accent, ForeColor = Color.White,
            Enabled = !string.IsNullOrWhiteSpace(it.FileUrl)
        };
        dl.FlatAppearance.BorderSize = 0;
        // A download is counted only after the URL actually opened; the reload then refreshes the
        // count, rebuilding every card including this one.
        dl.Click += async (_, _) =>
        {
            if (!TryOpenUrl(it.FileUrl)) return;
            await _svc.IncrementDownloadsAsync(it.Inx);
            await ReloadAsync();
        };
        card.Controls.Add(dl);
        return card;
    }

    /// <summary>
    /// Matches on the lowercased extension; a null or extensionless name falls to the default box
    /// icon.
    /// </summary>
    private static string FileIcon(string name) => (Path.GetExtension(name ?? "").ToLowerInvariant()) switch
    {
        ".zip" or ".rar" or ".alz" or ".7z" => "🗜",
        ".pdf" => "📕",
        ".hwp" or ".doc" or ".docx" or ".txt" => "📄",
        ".xls" or ".xlsx" or ".csv" => "📊",
        ".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp" => "🖼",
        ".mp4" or ".avi" or ".mkv" or ".mov" => "🎞",
        _ => "📦"
    };

    /// <summary>
    /// Buckets: under an hour is "just now", then whole hours, then whole days up to 29, then the
    /// date. Example: 26 hours ago is 1.08 days, giving "1일 전"; a time in the future gives a
    /// negative span and also "just now".
    /// </summary>
    private static string Ago(DateTime t)
    {
        var d = DateTime.Now - t;
        if (d.TotalMinutes < 60) return "방금";
        if (d.TotalHours < 24) return ((int)d.TotalHours) + "시간 전";
        if (d.TotalDays < 30) return ((int)d.TotalDays) + "일 전";
        return t.ToString("yyyy-MM-dd");
    }

    // ── 올리기 ───────────────────────────────────────────────────
    private async Task PickAndUploadAsync()
    {
        if (_branchId.Length == 0)
        {
            MessageBox.Show(this, "로그인하신 뒤에 올릴 수 있습니다.", "웹하드",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var ofd = new OpenFileDialog
        {
            Title = "올릴 자료를 고르세요",
            Filter = "모든 파일 (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = true
        };
        if (ofd.ShowDialog(this) != DialogResult.OK) return;
        foreach (var f in ofd.FileNames) await UploadOneAsync(f);
    }

    /// <summary>
    /// Set just before the upload starts and cleared in finally; UploadOneAsync refuses a second
    /// file while it is true.
    /// </summary>
    public bool IsUploading { get; private set; }

    /// <summary>
    /// Checks run in this order: login, busy, folder, service rejection, title prompt. Only after
    /// all of them pass does anything change on screen.
    /// </summary>
    private async Task UploadOneAsync(string path)
    {
        if (_branchId.Length == 0) return;
        // 두 번 눌러지면 서버로 두 번 올라갑니다 — 한 번에 하나만 보냅니다.
        if (IsUploading)
        {
            MessageBox.Show(this, "지금 다른 파일을 올리는 중입니다.\n끝나면 다시 올려 주세요.", "잠시만요",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (Directory.Exists(path))
        {
            MessageBox.Show(this, "폴더는 올릴 수 없습니다. 압축(zip)해서 올려 주세요.", "웹하드",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // 여기서 한 번 더 걸러 둡니다 — 파일 고르기 창을 거치지 않고 끌어다 놓으면 거치지 않으니까.
        string? bad = WebhardService.RejectReason(path);
        if (bad is not null)
        {
            MessageBox.Show(this, bad, "올릴 수 없습니다", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The prompt starts with the name without extension; cancelling returns null and aborts. A
        // blank answer falls back to the full file name, e.g. clearing "map" for map.zip stores
        // "map.zip".
        string? title = Prompt(Path.GetFileName(path), Path.GetFileNameWithoutExtension(path));
        if (title is null) return;
        title = title.Trim();
        if (title.Length == 0) title = Path.GetFileName(path);

        // The drop labels' texts are saved here so finally can put them back whatever happens.
        IsUploading = true;
        string wasText = _dropText.Text;
        var pick = _drop.Controls.Find("pick", false).FirstOrDefault();
        var dsub = _drop.Controls.Find("dropsub", false).FirstOrDefault();
        string wasSub = dsub?.Text ?? "";
        if (pick != null) pick.Enabled = false;

        // 퍼센트 글자에서 ‘몇 메가 / 몇 메가, 초당 몇 메가, 남은 시간’으로 바꿉니다.
        var prog = new Progress<WebhardService.UploadProgress>(p =>
        {
            _dropText.Text = $"올리는 중  {p.Percent}%   {Path.GetFileName(path)}";
            if (dsub != null) dsub.Text = WebhardService.HumanSize(p.Done) + " / " + WebhardService.HumanSize(p.Total)
                + (p.MbPerSec > 0.01 ? $"   ·   {p.MbPerSec:0.0} MB/초" : "")
                + (p.Left > TimeSpan.Zero ? "   ·   남은 시간 " + Human(p.Left) : "");
        });

        try
        {
            _dropText.Text = "올리는 중...  " + Path.GetFileName(path);
            // The upload returns the stored name and the size, which go into the record together
            // with the original file name; the third value is not used.
            var (storedName, size, _) = await WebhardService.UploadFileAsync(path, _branchId, prog);

            await _svc.InsertAsync(_branchId, _branchName,
                                     title, null,
                                     storedName,
                                     Path.GetFileName(path),
                                     size);
            _log?.Invoke($"[웹하드] '{title}' 올렸습니다 ({WebhardService.HumanSize(size)}).");
            // The search is reset so the new item shows in the unfiltered list.
            _kw = ""; SetPlaceholder(_search, "🔎  자료 검색");
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            _log?.Invoke("[웹하드] 올리기 실패: " + ex.Message);
            MessageBox.Show(this, ex.Message, "올리지 못했습니다",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            IsUploading = false;
            // The button's state follows login again, matching what Render would set.
            if (pick != null) pick.Enabled = _branchId.Length > 0;
            _dropText.Text = wasText;
            if (dsub != null) dsub.Text = wasSub;
        }
    }

    /// <summary>
    /// Example: 3725 s gives "1시간 2분", 75 s gives "1분 15초", and 0.4 s is raised to "1초".
    /// </summary>
    private static string Human(TimeSpan t)
    {
        if (t.TotalHours >= 1)   return $"{(int)t.TotalHours}시간 {t.Minutes}분";
        if (t.TotalMinutes >= 1) return $"{(int)t.TotalMinutes}분 {t.Seconds}초";
        return $"{Math.Max(1, (int)t.TotalSeconds)}초";
    }

    // 올리는 파일 이름이 그대로 이름이 되면 매번 gw5230_archive_.fpk 로 나옵니다 —
    // 누가 봐도 무슨 파일인지 모릅니다. 입력칸 하나를 띄워서 바꿀 수 있게 합니다.
    private string? Prompt(string fileName, string initial)
    {
        // Modal dialog with a fixed border; AcceptButton and CancelButton make Enter and Esc work,
        // and SelectAll lets typing replace the suggested title. The text is read before the using
        // block disposes the dialog.
        using var dlg = new Form
        {
            Text = "웹하드에 올리기",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false, MaximizeBox = false,
            ClientSize = new Size(S(460), S(168)),
            BackColor = Color.White
        };
        dlg.Controls.Add(new Label
        {
            Text = "📦  " + fileName, Font = new Font("맑은 고딕", 10f, FontStyle.Bold), ForeColor = Ink,
            AutoSize = true, Location = new Point(S(18), S(16))
        });
        dlg.Controls.Add(new Label
        {
            Text = "다른 매장이 알아볼 수 있게 한 줄로 적어 주세요.",
            Font = new Font("맑은 고딕", 9f), ForeColor = Sub, AutoSize = true,
            Location = new Point(S(18), S(42))
        });
        var box = new TextBox
        {
            Text = initial, Font = new Font("맑은 고딕", 10.5f), BorderStyle = BorderStyle.FixedSingle,
            Location = new Point(S(18), S(70)), Size = new Size(S(424), S(30))
        };
        dlg.Controls.Add(box);
        var ok = new Button
        {
            Text = "올리기", DialogResult = DialogResult.OK,
            Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold),
            FlatStyle = FlatStyle.Flat, BackColor = Accent, ForeColor = Color.White,
            Size = new Size(S(100), S(34)), Location = new Point(S(236), S(118))
        };
        ok.FlatAppearance.BorderSize = 0;
        var cancel = new Button
        {
            Text = "취소", DialogResult = DialogResult.Cancel,
            Font = new Font("맑은 고딕", 9.5f), FlatStyle = FlatStyle.Flat,
            Size = new Size(S(100), S(34)), Location = new Point(S(342), S(118))
        };
        dlg.Controls.AddRange(new Control[] { ok, cancel });
        dlg.AcceptButton = ok; dlg.CancelButton = cancel;
        box.SelectAll();
        return dlg.ShowDialog(this) == DialogResult.OK ? box.Text : null;
    }

    private void OpenUrl(string url) => TryOpenUrl(url);

    /// <summary>
    /// Accepts only absolute http or https addresses; anything else is logged and reported, and
    /// false is returned. UseShellExecute hands the URL to the system's default handler, and a
    /// start failure is also reported as false.
    /// </summary>
    private bool TryOpenUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            _log?.Invoke("[웹하드] 열기 실패: 웹 주소가 아닙니다 — " + url);
            MessageBox.Show(this, "파일을 열지 못했습니다.\n자료의 주소가 웹 주소(http, https)가 아닙니다.",
                "웹하드", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            _log?.Invoke("[웹하드] 열기 실패: " + ex.Message);
            MessageBox.Show(this, "파일을 열지 못했습니다.\n" + ex.Message
                + "\n\n기본 브라우저가 없거나 백신이 막았을 수 있습니다.",
                "웹하드", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }

    // ── 글씨가 없을 때 보여 주는 흐린 글 ──────────────────────────
    private static void SetPlaceholder(TextBox box, string text)
    {
        void show()
        {
            box.Tag = "ph";
            box.Text = text;
            box.ForeColor = Color.FromArgb(150, 158, 170);
        }
        show();
        box.GotFocus += (_, _) =>
        {
            if (box.Tag as string != "ph") return;
            box.Tag = null;
            box.Text = "";
            box.ForeColor = Color.FromArgb(30, 40, 55);
        };
        box.LostFocus += (_, _) =>
        {
            if (box.Text.Trim().Length == 0) show();
        };
    }

    /// <summary>
    /// Shared palette: Accent for buttons and the hot drop border, Mine for the user's own cards,
    /// Ink and Sub for main and secondary text.
    /// </summary>
    private static readonly Color Accent     = Color.FromArgb(0, 112, 192);
    private static readonly Color AccentSoft = Color.FromArgb(232, 241, 252);
    private static readonly Color Mine       = Color.FromArgb(0, 140, 80);
    private static readonly Color CardBack   = Color.White;
    private static readonly Color CardBorder = Color.FromArgb(205, 214, 228);
    private static readonly Color BodyBack   = Color.FromArgb(243, 247, 253);
    private static readonly Color Ink        = Color.FromArgb(30, 40, 55);
    private static readonly Color Sub        = Color.FromArgb(120, 130, 145);
}
