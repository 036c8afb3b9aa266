/*
 * Shows one second-hand market post in a dialog. On the left is a hand-painted photo panel; on the
 * right are labels, the post body, a seller card and a row of buttons. Viewers get copy-contact
 * and close buttons. The post's owner, or any admin, gets edit, reserve, sold and delete buttons,
 * which call MarketService and, on success, set Changed and close the form. Photos load only after
 * Shown. A 40 ms timer animates the category art while no image exists, and FormClosed disposes
 * the images.
 */
using Dalvavel.Core.Models;
using Dalvavel.Core.Services;

namespace Dalvavel.UI.Forms;

// 중고마켓 글 보기 — 큰 사진 넘겨 보기, 사고팔기 안내, 글쓴이라면 수정·판매상태·삭제
sealed class MarketDetailForm : Form
{
    readonly MarketPost _p;
    readonly MarketService _svc;
    readonly string _branch;
    readonly bool _admin;
    readonly Panel _photo = new();
    /// <summary>
    /// Decoded images owned by this form and disposed on close; _cur is the index of the one shown.
    /// </summary>
    List<Image> _imgs = new();
    int _cur;
    /// <summary>
    /// Animation phase in [0,1); each 40 ms tick adds 0.006, so one cycle takes about 167 ticks,
    /// roughly 6.7 seconds.
    /// </summary>
    float _t;
    readonly System.Windows.Forms.Timer _tick = new() { Interval = 40 };
    /// <summary>
    /// Converts 96-DPI design pixels to real pixels: at 144 DPI, S(400) = 600.
    /// </summary>
    int S(int v) => (int)(v * this.CurrentDpi / 96f);
    /// <summary>
    /// Set only after a successful delete, status change or edit, so the caller can refresh its
    /// list once the dialog closes.
    /// </summary>
    public bool Changed { get; private set; }
    public MarketDetailForm(MarketPost p, MarketService svc, bool mine, string branch, bool admin = false)
    {
        // Admins are treated as owners, so they get the owner buttons.
        _p = p; _svc = svc; _branch = branch; _admin = admin; mine |= admin;
        UiStyle.ApplyCardDialogStyle(this, new Size(S(820), S(560)));
        KeyPreview = true;
        // KeyPreview lets the form see these keys even when a child control has focus.
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); if (e.KeyCode == Keys.Right) Flip(1); if (e.KeyCode == Keys.Left) Flip(-1); };
        _photo.SetBounds(S(24), S(24), S(400), S(400));
        // DoubleBuffered is protected on Control, so it is set through reflection to stop flicker
        // from the timer-driven repaints.
        typeof(Control).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.SetValue(_photo, true);
        _photo.Paint += (_, e) => PaintPhoto(e.Graphics);
        // A click on the left half goes back one photo; a click on the right half goes forward.
        _photo.MouseClick += (_, e) => Flip(e.X < _photo.Width / 2 ? -1 : 1);
        Controls.Add(_photo);

        // Right-hand column layout: y grows downward as each block is added.
        int rx = S(448), rw = S(348);
        int y = S(26);
        Color cat = MarketArt.CategoryColor(p.Category);
        Add(new Label { Text = MarketArt.CategoryEmoji(p.Category) + " " + p.Category + (p.Condition.Length > 0 ? "  ·  " + p.Condition : ""), Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold), ForeColor = cat, AutoSize = true, Location = new Point(rx, y) });
        y += S(26);
        Add(new Label { Text = p.Title, Font = new Font("맑은 고딕", 15f, FontStyle.Bold), ForeColor = MarketArt.Ink, Location = new Point(rx, y), Size = new Size(rw, S(56)), UseMnemonic = false });
        y += S(60);
        // Price type 2 is drawn green; every other type is drawn dark navy.
        Add(new Label { Text = p.PriceText, Font = new Font("맑은 고딕", 20f, FontStyle.Bold), ForeColor = p.PriceType == 2 ? Color.FromArgb(0, 150, 90) : Color.FromArgb(14, 30, 58), AutoSize = true, Location = new Point(rx, y) });
        y += S(46);
        Add(new Label { Text = $"{p.StatusText}  ·  {MarketArt.Ago(p.CreatedAt)} 올림  ·  조회 {p.Views}", Font = new Font("맑은 고딕", 9f), ForeColor = MarketArt.Sub, AutoSize = true, Location = new Point(rx, y) });
        y += S(28);
        // A multiline TextBox breaks lines only on CRLF, so bare "\n" is converted. The box sits
        // 10 px inside a panel of the same colour, which makes it look padded.
        var body = new TextBox { Text = p.Body.Replace("\n", Environment.NewLine), Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Color.FromArgb(247, 248, 251), Font = new Font("맑은 고딕", 10f), ScrollBars = ScrollBars.Vertical, Location = new Point(rx + S(10), y + S(10)), Size = new Size(rw - S(20), S(118)), TabStop = false };
        var bodyBox = new Panel { Location = new Point(rx, y), Size = new Size(rw, S(138)), BackColor = Color.FromArgb(247, 248, 251) };
        // The panel is added after the text box, so BringToFront keeps the text on top.
        Controls.Add(body); Controls.Add(bodyBox); body.BringToFront();
        y += S(150);
        var seller = new Panel { Location = new Point(rx, y), Size = new Size(rw, S(64)), BackColor = Color.White };
        seller.Paint += (_, e) =>
        {
            var g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var border = UiStyle.RoundedRect(new Rectangle(0, 0, seller.Width - 1, seller.Height - 1), S(12));
            using var pen = new Pen(Color.FromArgb(226, 230, 238)); g.DrawPath(pen, border);
            using var avatar = new SolidBrush(MarketArt.Lighten(cat, .8f)); g.FillEllipse(avatar, S(12), S(12), S(40), S(40));
            using var av = new Font("맑은 고딕", 13f, FontStyle.Bold);
            // Draws the first character of the shop name in the avatar, or "?" when the name is
            // empty.
            TextRenderer.DrawText(g, p.ShopName.Length > 0 ? p.ShopName.Substring(0, 1) : "?", av, new Rectangle(S(12), S(12), S(40), S(40)), cat, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            using var nf = new Font("맑은 고딕", 10.5f, FontStyle.Bold); using var df = new Font("맑은 고딕", 9f);
            TextRenderer.DrawText(g, p.ShopName, nf, new Point(S(62), S(12)), MarketArt.Ink);
            TextRenderer.DrawText(g, "📍 " + p.Region + "   ☎ " + p.Phone, df, new Point(S(62), S(36)), MarketArt.Sub);
        };
        Controls.Add(seller);
        y += S(76);
        if (!mine)
        {
            var call = UiStyle.MakeCardButton("☎  연락처 복사", new Point(rx, y), new Size(S(168), S(44)), MarketArt.Gold);
            // A clipboard failure is ignored, and the notice is shown either way.
            call.Click += (_, _) => { try { Clipboard.SetText(p.Phone); } catch { } UiStyle.ShowNotice(this, "☎", "연락처를 복사했습니다", p.ShopName + "\n" + p.Phone + "\n\n전화로 직접 연락해 거래하세요.", UiStyle.Success); };
            Add(call);
            var close = UiStyle.MakeSoftButton("닫기", new Point(rx + S(180), y), new Size(S(168), S(44)));
            close.Click += (_, _) => Close(); Add(close);
        }
        else
        {
            // Four buttons share the column width with three gaps: at 96 DPI, (348 - 24) / 4 = 81
            // px each.
            int gap = S(8), bw = (rw - gap * 3) / 4;
            var edit = UiStyle.MakeCardButton("✏ 고치기", new Point(rx, y), new Size(bw, S(44)), MarketArt.Gold);
            edit.Click += async (_, _) => await EditAsync();
            // When the status is 1 the button sends 0; for any other status, including 2, it sends
            // 1.
            var sell = UiStyle.MakeSoftButton(p.Status == 1 ? "판매중으로" : "예약중", new Point(rx + bw + gap, y), new Size(bw, S(44)));
            sell.Click += async (_, _) => await SetStatus(p.Status == 1 ? 0 : 1);
            var done = UiStyle.MakeCardButton("판매완료", new Point(rx + (bw + gap) * 2, y), new Size(bw, S(44)), Color.FromArgb(0, 150, 90));
            done.Click += async (_, _) => await SetStatus(2);
            var del = UiStyle.MakeSoftButton("지우기", new Point(rx + (bw + gap) * 3, y), new Size(bw, S(44)));
            del.Click += async (_, _) =>
            {
                if (!UiStyle.ShowConfirm(this, "글 지우기", UiStyle.Danger, "이 글을 지울까요?", "지우기", UiStyle.Danger, "취  소")) return;
                // A false result and an exception lead to different notices; only success closes
                // the form.
                try { if (await _svc.DeleteAsync(_p.Id, _branch, _admin)) { Changed = true; Close(); } else UiStyle.ShowNotice(this, "❗", "지우지 못했습니다", "잠시 뒤 다시 해 주세요.", UiStyle.Warning); }
                catch { UiStyle.ShowNotice(this, "❗", "지우지 못했습니다", "인터넷 연결을 확인하고 다시 해 주세요.", UiStyle.Warning); }
            };
            Add(edit); Add(sell); Add(done); Add(del);
        }
        // Placed from ClientSize, so this must come after ApplyCardDialogStyle has sized the form.
        var xBtn = new Label { Text = "✕", Font = new Font("맑은 고딕", 13f, FontStyle.Bold), ForeColor = MarketArt.Sub, BackColor = Color.Transparent, Size = new Size(S(36), S(36)), Location = new Point(ClientSize.Width - S(44), S(6)), TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand };
        xBtn.MouseEnter += (_, _) => xBtn.ForeColor = UiStyle.Danger;
        xBtn.MouseLeave += (_, _) => xBtn.ForeColor = MarketArt.Sub;
        xBtn.Click += (_, _) => Close(); Add(xBtn); xBtn.BringToFront();
        // Repaints only while there are no images, because only the category art uses _t.
        _tick.Tick += (_, _) => { _t = (_t + 0.006f) % 1f; if (_imgs.Count == 0) _photo.Invalidate(); };
        // Starting the load after Shown lets the dialog appear before the fetch finishes.
        Shown += async (_, _) => { _tick.Start(); await LoadPhotosAsync(); };
        FormClosed += (_, _) => { _tick.Stop(); foreach (var im in _imgs) im.Dispose(); };
    }
    void Add(Control c) => Controls.Add(c);
    async Task LoadPhotosAsync()
    {
        // Images that fail to decode are skipped. The thumbnail is used only when no photo decoded
        // at all.
        // If the fetch fails, the thumbnail or the category art is shown instead.
        try
        {
            // Each stream stays open, because Image.FromStream needs its stream for the image's
            // whole lifetime.
            foreach (var raw in await _svc.PhotosAsync(_p.Id))
                try { _imgs.Add(Image.FromStream(new MemoryStream(raw))); } catch { }
        }
        catch { }
        if (_imgs.Count == 0 && _p.Thumb is { Length: > 0 } th) try { _imgs.Add(Image.FromStream(new MemoryStream(th))); } catch { }
        // Repaints whether or not anything loaded, which replaces the placeholder art.
        _photo.Invalidate();
    }
    /// <summary>
    /// Wraps in both directions: with 3 images and _cur 0, d = -1 gives (0 - 1 + 3) % 3 = 2. With
    /// fewer than 2 images it does nothing.
    /// </summary>
    void Flip(int d) { if (_imgs.Count < 2) return; _cur = (_cur + d + _imgs.Count) % _imgs.Count; _photo.Invalidate(); }
    void PaintPhoto(Graphics g)
    {
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var r = _photo.ClientRectangle;
        using var clip = UiStyle.RoundedRect(new Rectangle(0, 0, r.Width - 1, r.Height - 1), S(16));
        g.Clear(Color.White);
        // Clips drawing to the rounded rectangle; Restore then lifts the clip so the dots below
        // are drawn unclipped.
        var st = g.Save(); g.SetClip(clip);
        if (_imgs.Count > 0)
        {
            var im = _imgs[_cur];
            // ‘꽉 채우되 잘리지 않게’ — 비율 맞춤
            using (var bg = new SolidBrush(Color.FromArgb(20, 24, 32))) g.FillRectangle(bg, r);
            // Fit scale: an 800×400 image in a 400×400 panel gets f = min(0.5, 1) = 0.5, so it is
            // drawn 400×200 at y = 100.
            float f = Math.Min((float)r.Width / im.Width, (float)r.Height / im.Height);
            int w = (int)(im.Width * f), h = (int)(im.Height * f);
            g.DrawImage(im, (r.Width - w) / 2, (r.Height - h) / 2, w, h);
        }
        else MarketArt.DrawCategoryArt(g, r, _p.Category, _t, _p.Id);
        g.Restore(st);
        if (_imgs.Count > 1)
        {
            for (int i = 0; i < _imgs.Count; i++)
            {
                // With 3 images at 96 DPI, the dots start at 200 - 24 = 176 and step by 16: 176,
                // 192, 208.
                int cx = r.Width / 2 - (_imgs.Count * S(8)) + i * S(16);
                using var dot = new SolidBrush(i == _cur ? Color.White : Color.FromArgb(120, 255, 255, 255));
                g.FillEllipse(dot, cx, r.Height - S(22), S(9), S(9));
            }
        }
    }
    async Task EditAsync()
    {
        List<byte[]> photos;
        // Fetches the photos again for the editor; on failure it shows a notice and never opens
        // the form.
        try { photos = await _svc.PhotosAsync(_p.Id); }
        catch { UiStyle.ShowNotice(this, "❗", "사진을 불러오지 못했습니다", "인터넷 연결을 확인하고 다시 해 주세요.", UiStyle.Warning); return; }
        using var f = new MarketWriteForm(_svc, _branch, _p, photos, _admin);
        // Only an OK result from the editor marks Changed and closes this view.
        if (f.ShowDialog(this) == DialogResult.OK) { Changed = true; Close(); }
    }
    async Task SetStatus(int s)
    {
        // An exception counts as failure, so both cases end in the same notice.
        bool done = false; try { done = await _svc.SetStatusAsync(_p.Id, _branch, s, _admin); } catch { }
        if (done) { Changed = true; Close(); }
        else UiStyle.ShowNotice(this, "❗", "바꾸지 못했습니다", "잠시 뒤 다시 해 주세요.", UiStyle.Warning);
    }
}
