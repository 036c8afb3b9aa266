/*
 * Builds a numbered, step-by-step dialog for writing a second-hand market post, or for editing an
 * existing one, and sends it through MarketService. The first constructor lays out the controls
 * from top to bottom by advancing a running y offset. Each tile panel's Paint handler records hit
 * rectangles that its MouseClick handler later searches. The editing constructor runs that layout
 * first and then overwrites the fields from an existing post. One photo list is shared by
 * drag-drop, paste, the file picker and the thumbnail strip, and index 0 is the lead photo;
 * SubmitAsync validates in step order and then either inserts or updates.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalvavel.Core.Models;
using Dalvavel.Core.Services;

namespace Dalvavel.UI.Forms;

/// <summary>중고장터 글쓰기 — 순서대로만 따라가면 되게 번호를 붙이고, 항목은 고르는 방식.</summary>
internal sealed class MarketWriteForm : Form
{
    private readonly MarketService _svc;
    private readonly string _branch, _shop;
    /// <summary>
    /// Hold the text of the chosen tile and stay empty until the user picks one; SubmitAsync
    /// rejects an empty category but accepts an empty condition.
    /// </summary>
    private string _cat = "", _cond = "";
    /// <summary>
    /// 0 is a fixed price, 1 is negotiable and 2 is free, matching the order of the three price
    /// tiles; that order is also used to index the highlighted tile.
    /// </summary>
    private int _priceType;
    /// <summary>
    /// Images owned by the form, at most six when added through AddImage; order matters because
    /// index 0 gets the lead badge and is sent first.
    /// </summary>
    private readonly List<Image> _photos = new();

    private readonly Panel _cats = new(), _drop = new(), _conds = new(), _ptype = new();
    private readonly TextBox _title = new(), _price = new(), _body = new(),
        _region = new(), _phone = new();
    private readonly Label _err = new();
    /// <summary>
    /// Each hit rectangle is paired with its tile text and rebuilt on every paint by PaintTiles, so
    /// clicks are tested against what was last drawn; before the first paint the lists are empty
    /// and clicks do nothing.
    /// </summary>
    private readonly List<(Rectangle r, string v)> _catRects = new(), _condRects = new(), _ptRects = new();
    /// <summary>
    /// _photoX holds each photo's delete circle and _photoR its whole square; PaintDrop fills both
    /// in _photos order, so a hit index is also a photo index.
    /// </summary>
    private readonly List<Rectangle> _photoX = new(), _photoR = new();

    /// <summary>null 이 아니면 "고치기" 모드 — 기존 글을 채워 넣고, 저장할 때 그 글을 바꾼다.</summary>
    private MarketPost? _edit;
    private bool _admin;
    /// <summary>
    /// Records whether the photo list changed after loading; in edit mode it decides between
    /// sending the current photos and passing null so the stored ones stay.
    /// </summary>
    private bool _photosTouched;
    /// <summary>
    /// Kept so the edit constructor can relabel the heading and submit button after the shared
    /// layout has created them.
    /// </summary>
    private Label? _headLabel;
    private Button? _okBtn;

    /// <summary>
    /// Scales a size designed at 96 DPI to the current DPI and truncates the result; at 144 DPI,
    /// S(30) gives 45.
    /// </summary>
    private int S(int v) => (int)(v * this.CurrentDpi / 96f);

    public MarketWriteForm(MarketService svc, string branch, string shop, string region, string phone)
    {
        _svc = svc; _branch = branch; _shop = shop;
        UiStyle.ApplyCardDialogStyle(this, new Size(S(700), S(800)));
        // KeyPreview lets the form see Escape and Ctrl+V before the focused control does.
        KeyPreview = true;
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape) Close();
            // Image paste is skipped while a TextBox has focus, so that Ctrl+V still pastes text
            // there.
            if (e.Control && e.KeyCode == Keys.V && Clipboard.ContainsImage() && ActiveControl is not TextBox)
            { AddImage(Clipboard.GetImage()); e.Handled = true; }
        };

        // x is the left margin, W the content width and y the running top edge; each section adds
        // its height plus a gap to y, so resizing one section shifts every section below it.
        int x = S(30), W = S(640), y = S(22);
        Controls.Add(_headLabel = new Label
        {
            Text = "🛍  내 물건 올리기",
            Font = new Font("맑은 고딕", 15f, FontStyle.Bold), ForeColor = MarketArt.Ink,
            AutoSize = true, Location = new Point(x, y),
        });
        Controls.Add(new Label
        {
            Text = shop + " 이름으로 올라갑니다", Font = new Font("맑은 고딕", 9f),
            ForeColor = MarketArt.Sub, AutoSize = true, Location = new Point(x + S(200), y + S(10)),
        });
        y += S(44);

        Head(x, y, "1  무엇을 파시나요?");
        y += S(24);
        _cats.SetBounds(x, y, W, S(84)); Dbl(_cats);
        _cats.Paint += (_, e) => PaintTiles(e.Graphics, _cats, MarketPost.Categories, _cat, _catRects, big: true);
        _cats.MouseClick += (_, e) =>
        {
            // FirstOrDefault on a list of value tuples returns a default tuple with a null v when
            // nothing is hit, which is why v is checked rather than the tuple.
            var c = _catRects.FirstOrDefault(r => r.r.Contains(e.Location));
            // Placeholder runs again because the title hint depends on the chosen category.
            if (c.v is not null) { _cat = c.v; _cats.Invalidate(); Placeholder(); }
        };
        _cats.MouseMove += (_, e) =>
            _cats.Cursor = _catRects.Any(r => r.r.Contains(e.Location)) ? Cursors.Hand : Cursors.Default;
        Controls.Add(_cats);
        y += S(94);

        Head(x, y, "2  사진 (최대 6장 · 끌어다 놓기 · Ctrl+V · 사진을 누르면 대표)");
        y += S(24);
        _drop.SetBounds(x, y, W, S(96)); Dbl(_drop);
        _drop.AllowDrop = true;
        // Only file drops show the copy cursor; other drag data is refused.
        _drop.DragEnter += (_, e) => e.Effect = (e.Data?.GetDataPresent(DataFormats.FileDrop) == true)
            ? DragDropEffects.Copy : DragDropEffects.None;
        _drop.DragDrop += (_, e) =>
        {
            if (e.Data?.GetData(DataFormats.FileDrop) is not string[] fs) return;
            // Each file is read through a stream that closes right after decoding; AddImage keeps
            // a Bitmap copy, and files past the sixth are ignored there.
            foreach (var p in fs)
                try { using var fsm = File.OpenRead(p); AddImage(Image.FromStream(fsm)); }
                catch { /* 그림이 아닌 파일은 조용히 넘김 */ }
        };
        _drop.Paint += (_, e) => PaintDrop(e.Graphics);
        // The tests run in order: delete circle, then photo square, then empty space. The circle
        // sits inside the square, so checking it first makes a click on ✕ delete rather than
        // promote.
        _drop.MouseClick += (_, e) =>
        {
            // ✕ (X 표시) 를 누르면 그 사진을 지움.
            for (int i = 0; i < _photoX.Count; i++)
                if (_photoX[i].Contains(e.Location))
                {
                    // Removing by the hit index works because _photoX was built in _photos order;
                    // Invalidate repaints the strip and rebuilds both rectangle lists.
                    _photos[i].Dispose(); _photos.RemoveAt(i); _photosTouched = true;
                    _drop.Invalidate(); return;
                }
            // 사진 위를 누르면 그 사진을 맨 앞(대표)으로.
            for (int i = 0; i < _photoR.Count; i++)
                if (_photoR[i].Contains(e.Location))
                {
                    // Moving the clicked photo to the front keeps the others in order: with [A, B,
                    // C], clicking C gives [C, A, B]. Clicking the photo already in front only
                    // returns, so the file picker does not open.
                    if (i > 0)
                    {
                        var p = _photos[i];
                        _photos.RemoveAt(i); _photos.Insert(0, p);
                        _photosTouched = true;
                        _drop.Invalidate();
                    }
                    return;
                }
            // 아무 데나 — 비어 있는 곳을 누르면 파일을 고름.
            if (_photos.Count >= 6) return;
            // The picker opens only when there is room; selected files go through AddImage one by
            // one, so the six-photo cap still applies.
            using var dlg = new OpenFileDialog
            {
                Filter = "사진|*.jpg;*.jpeg;*.png;*.bmp;*.gif",
                Multiselect = true,
            };
            if (dlg.ShowDialog(this) == DialogResult.OK)
                foreach (var p in dlg.FileNames)
                    try { using var fsm = File.OpenRead(p); AddImage(Image.FromStream(fsm)); }
                    catch { /* 그림이 아닌 파일은 조용히 넘김 */ }
        };
        _drop.Cursor = Cursors.Hand;
        Controls.Add(_drop);
        y += S(106);

        Head(x, y, "3  제목");
        y += S(24);
        _title.Font = new Font("맑은 고딕", 11f); _title.BorderStyle = BorderStyle.None; _title.MaxLength = 60;
        Controls.Add(UiStyle.RoundField(_title, new Point(x, y), new Size(W, S(40)), "✏"));
        y += S(50);

        Head(x, y, "4  가격");
        y += S(24);
        _price.Font = new Font("맑은 고딕", 12f, FontStyle.Bold);
        _price.BorderStyle = BorderStyle.None; _price.TextAlign = HorizontalAlignment.Right;
        // 숫자만 받고, 타이핑할 때마다 천 단위(,)를 붙여 보여 준다.
        _price.KeyPress += (_, e) =>
        {
            // Control characters such as Backspace pass through so editing still works; pasted
            // text is not filtered here, but TextChanged strips every non-digit.
            if (!char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar)) e.Handled = true;
        };
        _price.TextChanged += (_, _) =>
        {
            // Rebuilds the display from the digits alone, so typing 12345 shows 12,345.
            var digits = new string(_price.Text.Where(char.IsDigit).ToArray());
            // Nine digits at most is 999,999,999, which still fits the int.TryParse in
            // SubmitAsync.
            if (digits.Length > 9) digits = digits[..9];              // 999,999,999 원까지
            var shown = digits.Length == 0 ? "" : long.Parse(digits).ToString("N0");
            // Setting Text raises TextChanged again, but that second pass finds shown equal to
            // Text and stops; the caret goes to the end so typing continues there.
            if (shown != _price.Text) { _price.Text = shown; _price.SelectionStart = shown.Length; }
        };
        Controls.Add(UiStyle.RoundField(_price, new Point(x, y), new Size(S(240), S(40)), "₩"));
        Controls.Add(new Label
        {
            Text = "원", Font = new Font("맑은 고딕", 11f, FontStyle.Bold),
            ForeColor = MarketArt.Ink, AutoSize = true, Location = new Point(x + S(248), y + S(10)),
        });
        // 가격 칸 바로 옆에 두어, 가격을 적을 수 없을 때 "합의·나눔"이 함께 떠오르게 한다.
        _ptype.SetBounds(x + S(290), y, S(350), S(40)); Dbl(_ptype);
        // The highlighted tile is found by indexing the same three labels with _priceType, so the
        // label order must match the numbers 0, 1 and 2.
        _ptype.Paint += (_, e) => PaintTiles(e.Graphics, _ptype, new[] { "가격 그대로", "가격 협의", "무료 나눔" }, new[] { "가격 그대로", "가격 협의", "무료 나눔" }[_priceType], _ptRects, big: false);
        _ptype.MouseClick += (_, e) =>
        {
            var c = _ptRects.FirstOrDefault(r => r.r.Contains(e.Location));
            if (c.v is null) return;
            // Maps the clicked label back to its number; any other label falls back to 0.
            _priceType = c.v == "무료 나눔" ? 2 : c.v == "가격 협의" ? 1 : 0;
            _price.Enabled = _priceType != 2;                 // 무료면 가격은 필요 없음
            if (_priceType == 2) _price.Text = "";
            _ptype.Invalidate();
        };
        _ptype.Cursor = Cursors.Hand;
        Controls.Add(_ptype);
        y += S(50);

        Head(x, y, "5  상태");
        y += S(24);
        _conds.SetBounds(x, y, W, S(40)); Dbl(_conds);
        _conds.Paint += (_, e) => PaintTiles(e.Graphics, _conds, MarketPost.Conditions, _cond, _condRects, big: false);
        _conds.MouseClick += (_, e) =>
        {
            var c = _condRects.FirstOrDefault(r => r.r.Contains(e.Location));
            if (c.v is not null) { _cond = c.v; _conds.Invalidate(); }
        };
        _conds.Cursor = Cursors.Hand;
        Controls.Add(_conds);
        y += S(50);

        Head(x, y, "6  설명");
        y += S(24);
        _body.Multiline = true;
        _body.Font = new Font("맑은 고딕", 10f); _body.BorderStyle = BorderStyle.None;
        _body.ScrollBars = ScrollBars.Vertical; _body.MaxLength = 2000;
        // The multiline box sits inside a filled panel with a 10-pixel inner margin, so it looks
        // like the rounded single-line fields.
        var bodyBox = new Panel { Location = new Point(x, y), Size = new Size(W, S(78)), BackColor = UiStyle.FieldFill };
        _body.SetBounds(S(10), S(8), W - S(20), S(62)); _body.BackColor = UiStyle.FieldFill;
        bodyBox.Controls.Add(_body);
        Controls.Add(bodyBox);
        y += S(88);

        // 장소·연락처 — 등록할 때 넣은 매장 정보로 미리 채운다(바꿀 수 있음).
        _region.Text = region; _phone.Text = phone;
        foreach (var t in new[] { _region, _phone })
        { t.Font = new Font("맑은 고딕", 10f); t.BorderStyle = BorderStyle.None; }
        _region.MaxLength = 40; _phone.MaxLength = 30;
        Controls.Add(UiStyle.RoundField(_region, new Point(x, y), new Size(S(200), S(36)), "📍"));
        Controls.Add(UiStyle.RoundField(_phone, new Point(x + S(212), y), new Size(S(220), S(36)), "☎"));
        Controls.Add(new Label
        {
            Text = "매장 정보로 채웠습니다", Font = new Font("맑은 고딕", 8.5f),
            ForeColor = MarketArt.Sub, AutoSize = true, Location = new Point(x + S(444), y + S(10)),
        });
        y += S(46);

        _err.SetBounds(x, y, S(380), S(40)); _err.ForeColor = UiStyle.Danger;
        _err.Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold);
        Controls.Add(_err);

        var ok = UiStyle.MakeCardButton("올리기", new Point(x + W - S(250), y), new Size(S(130), S(46)),
            MarketArt.Gold);
        ok.Font = new Font("맑은 고딕", 11.5f, FontStyle.Bold);
        // The async handler awaits SubmitAsync, which shows send failures in _err itself.
        ok.Click += async (_, _) => await SubmitAsync(ok);
        _okBtn = ok;
        var no = UiStyle.MakeSoftButton("닫기", new Point(x + W - S(110), y), new Size(S(110), S(46)));
        no.Click += (_, _) => Close();
        Controls.Add(ok); Controls.Add(no);

        // 창 모서리 ✕는 카드/타일 표면에 숨어 잘 안 보이므로 눈에 띄게 한다.
        var xBtn = new Label
        {
            Text = "✕", Font = new Font("맑은 고딕", 13f, FontStyle.Bold),
            ForeColor = MarketArt.Sub, BackColor = Color.Transparent,
            Size = new Size(S(40), S(40)),
            Location = new Point(ClientSize.Width - S(52), S(14)),
            TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand,
        };
        xBtn.MouseEnter += (_, _) => xBtn.ForeColor = UiStyle.Danger;
        xBtn.MouseLeave += (_, _) => xBtn.ForeColor = MarketArt.Sub;
        xBtn.Click += (_, _) => Close();
        Controls.Add(xBtn);
        // BringToFront keeps the close mark above the controls that were added before it.
        xBtn.BringToFront();

        // Sets the first hints while no category is chosen yet.
        Placeholder();

        // 넘치면 화면 안에 들어오도록 창 크기/스크롤을 맞춘다.
        var wa = System.Windows.Forms.Screen.FromPoint(Cursor.Position).WorkingArea;
        // If the designed height does not fit the working area of the screen under the cursor, the
        // form shrinks to fit and scrolls; the width grows by one scrollbar width so the scrollbar
        // does not cover content.
        if (Height > wa.Height - S(10))
        {
            AutoScroll = true;
            ClientSize = new Size(ClientSize.Width + SystemInformation.VerticalScrollBarWidth,
                                  wa.Height - S(10));
        }
        // Load 에서 한 번 더 — 스크롤바가 생기면 그때 화면 오른쪽으로 밀려나가므로.
        Load += (_, _) =>
        {
            var b = Screen.FromControl(this).WorkingArea;
            // Clamps the window inside the screen; Math.Max handles a window larger than the area
            // by pinning it to the left or top edge.
            Location = new Point(Math.Clamp(Left, b.Left, Math.Max(b.Left, b.Right - Width)),
                                 Math.Clamp(Top, b.Top, Math.Max(b.Top, b.Bottom - Height)));
        };
    }

    /// <summary>고치기 모드 — 기존 글을 입력칸·분류·사진에 미리 채운다.</summary>
    public MarketWriteForm(MarketService svc, string branch, MarketPost post,
        IEnumerable<byte[]> photos, bool admin)
        : this(svc, branch, post.ShopName, post.Region, post.Phone)
    {
        // The chained constructor has already built every control, so only values and labels are
        // changed here.
        _edit = post; _admin = admin;
        if (_headLabel is not null) _headLabel.Text = "✏  글 고치기";
        if (_okBtn is not null) _okBtn.Text = "고치기";

        _cat = post.Category;
        _cond = post.Condition;
        _priceType = post.PriceType;
        _title.Text = post.Title;
        // A free post, or a price of zero or less, leaves the price box empty.
        _price.Text = (post.PriceType == 2 || post.Price <= 0) ? "" : post.Price.ToString("N0");
        _price.Enabled = _priceType != 2;
        // CRLF is first collapsed to LF, so existing CRLF pairs are not doubled when every LF
        // becomes Environment.NewLine, which the multiline box needs to show line breaks.
        _body.Text = post.Body.Replace("\r\n", "\n").Replace("\n", Environment.NewLine);

        // 기존 사진은 '원본' 기준(최대 해상도) — 고치면 다시 본 화질로 올라간다.
        foreach (var bytes in photos)
            try
            {
                using var ms = new MemoryStream(bytes);
                // Photos are loaded directly rather than through AddImage, so no rotation is
                // applied; the Bitmap copy stays usable after the MemoryStream is disposed.
                _photos.Add(new Bitmap(Image.FromStream(ms)));
            }
            catch { /* 못 읽는 사진은 건너뜀 */ }
        _photosTouched = false;            // 사진을 안 건드리면 기존 사진을 그대로 둔다
        // Runs again because _cat now holds the post's category.
        Placeholder();
    }

    private static void Dbl(Control c)
    {
        // DoubleBuffered is not public on Control, so it is set by reflection to stop the
        // custom-painted panels from flickering; if the property is not found, nothing is set.
        var p = typeof(Control).GetProperty("DoubleBuffered",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        p?.SetValue(c, true);
    }

    private void Head(int x, int y, string t) => Controls.Add(new Label
    {
        Text = t, Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold), ForeColor = MarketArt.Ink,
        AutoSize = true, Location = new Point(x, y),
    });

    private void Placeholder()
    {
        // The title hint follows the chosen category; an empty or unlisted category gets the
        // generic hint.
        _title.PlaceholderText = _cat switch
        {
            "네비게이션" => "예) 파인드라이브 iQ 3D 7000 매립형",
            "블랙박스" => "예) 아이나비 QXD7000 2채널 32GB",
            "자동차용품" => "예) 후방카메라 새 제품 10개",
            "매장사고팔기" => "예) 경기 남부 썬팅 매장 양도",
            _ => "무엇을 파시는지 한 줄로",
        };
        _body.PlaceholderText = "사용 기간 · 구성품 · 하자 · 거래 방법(택배/직거래)을 적어 주세요";
    }

    private void AddImage(Image? img)
    {
        // Nothing is added for a null image, which the clipboard paste can pass, or when six
        // photos are already held.
        if (img is null || _photos.Count >= 6) return;
        try                                     // 휴대폰 사진(EXIF 회전값) 바로잡기
        {
            if (img.PropertyIdList.Contains(0x0112))
            {
                var v = img.GetPropertyItem(0x0112)?.Value;
                // Only the first byte of the tag value is read, with 1 (no change) when it is
                // empty; only 3, 6 and 8 rotate, and every other value leaves the image as it is.
                int o = (v?.Length > 0) ? v[0] : 1;
                var fl = o switch { 3 => RotateFlipType.Rotate180FlipNone,
                                    6 => RotateFlipType.Rotate90FlipNone,
                                    8 => RotateFlipType.Rotate270FlipNone, _ => RotateFlipType.RotateNoneFlipNone };
                if (fl != RotateFlipType.RotateNoneFlipNone) img.RotateFlip(fl);
            }
        }
        catch { /* EXIF 없는 그림은 그대로 */ }
        // The image is copied into a new Bitmap before the source is disposed, so the stored photo
        // no longer depends on the file stream or clipboard object it came from.
        var copy = new Bitmap(img);
        img.Dispose();
        _photos.Add(copy);
        _photosTouched = true;
        _drop.Invalidate();
    }

    /// <summary>
    /// Splits the host width into equal tiles with gaps between them. At 96 DPI the 350-wide price
    /// panel with 3 items and a gap of 10 gives w = (350 − 20) / 3 = 110, with tiles at x 0, 120
    /// and 240.
    /// </summary>
    private void PaintTiles(Graphics g, Panel host, string[] items, string sel,
        List<(Rectangle r, string v)> rects, bool big)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Color.White);
        // Rectangles are cleared first so a click can never match a tile from an earlier layout.
        rects.Clear();
        int n = items.Length, gap = S(10);
        int w = (host.Width - gap * (n - 1)) / n;
        using var f = new Font("맑은 고딕", big ? 10f : 9.5f, FontStyle.Bold);

        for (int i = 0; i < n; i++)
        {
            var r = new Rectangle(i * (w + gap), 0, w, host.Height - 1);
            // Selection is plain string equality, so an empty sel highlights no tile.
            bool on = items[i] == sel;
            var col = big ? MarketArt.CategoryColor(items[i]) : Color.FromArgb(14, 30, 58);
            using var rp = UiStyle.RoundedRect(r, S(big ? 14 : 18));
            using (var fill = new SolidBrush(on ? col : Color.FromArgb(247, 248, 251)))
                g.FillPath(fill, rp);
            using (var p = new Pen(on ? col : Color.FromArgb(222, 226, 234), on ? 2f : 1f))
                g.DrawPath(p, rp);

            if (big)
            {
                // 분류마다 지니고 있는 그림 — 자동차·내비·블랙박스·용품이 한눈에 들어온다.
                var ar = new Rectangle(r.X + (r.Width - S(44)) / 2, r.Y + S(8),
                                       S(44), S(40));
                using (var clip = MarketArt.RR(ar, S(10)))
                {
                    // Saving and restoring the graphics state removes the clip before the label
                    // and the next tile are drawn.
                    var st = g.Save();
                    g.SetClip(clip);
                    MarketArt.DrawCategoryArt(g, ar, items[i], 0.30f, i);
                    g.Restore(st);
                }
                TextRenderer.DrawText(g, items[i], f,
                    new Rectangle(r.X, r.Y + S(52), r.Width, S(24)),
                    on ? Color.White : MarketArt.Ink,
                    TextFormatFlags.HorizontalCenter);
            }
            else
                TextRenderer.DrawText(g, items[i], f, r,
                    on ? Color.White : MarketArt.Ink,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            rects.Add((r, items[i]));
        }
    }

    private void PaintDrop(Graphics g)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Color.White);
        _photoX.Clear(); _photoR.Clear();
        using (var rall = UiStyle.RoundedRect(new Rectangle(0, 0,
            _drop.Width - 1, _drop.Height - 1), S(14)))
        {
            using (var bg = new SolidBrush(Color.FromArgb(250, 248, 242)))
                g.FillPath(bg, rall);
            using (var dp = new Pen(MarketArt.Lighten(MarketArt.Gold, 0.30f), 1.4f)
                   { DashStyle = DashStyle.Dash })
                g.DrawPath(dp, rall);
        }
        // Each photo square is the panel height minus 20, which is 76 at 96 DPI, placed 10 apart
        // from left to right; after the loop, x is the left edge of the free space where the
        // prompt goes.
        int x = S(10), sq = _drop.Height - S(20);
        for (int i = 0; i < _photos.Count; i++, x += sq + S(10))
        {
            var r = new Rectangle(x, S(10), sq, sq);
            using (var gp = UiStyle.RoundedRect(r, S(10)))
            {
                var st = g.Save();
                g.SetClip(gp);
                var im = _photos[i];
                // Cover scaling takes the larger ratio so the square is filled and the overflow is
                // clipped. A 200×100 photo in a 76 square gets k = 0.76 and is drawn 152×76,
                // offset −38 horizontally.
                float k = Math.Max((float)sq / im.Width, (float)sq / im.Height);
                g.DrawImage(im, r.X + (sq - im.Width * k) / 2f, r.Y + (sq - im.Height * k) / 2f,
                    im.Width * k, im.Height * k);
                g.Restore(st);
            }
            // 지우기 ✕
            var xr = new Rectangle(r.Right - S(22), r.Y + S(4), S(18), S(18));
            using (var bg = new SolidBrush(Color.FromArgb(190, 0, 0, 0))) g.FillEllipse(bg, xr);
            using (var xf = new Font("맑은 고딕", 7.5f, FontStyle.Bold))
                TextRenderer.DrawText(g, "✕", xf, xr, Color.White,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            _photoX.Add(xr);
            // Added in the same index order as _photos, which the click handler relies on.
            _photoR.Add(r);
            if (i == 0)
            {
                var badge = new Rectangle(r.X + S(4), r.Bottom - S(20), S(34), S(16));
                using (var gp2 = UiStyle.RoundedRect(badge, S(8)))
                using (var b = new SolidBrush(MarketArt.Gold))
                {
                    g.FillPath(b, gp2);
                    using var bf = new Font("맑은 고딕", 7.5f, FontStyle.Bold);
                    TextRenderer.DrawText(g, "대표", bf, badge, Color.White,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
            }
        }
        // The prompt is drawn only while a seventh photo can't be reached yet, that is with fewer
        // than six.
        if (_photos.Count < 6)
        {
            using var f = new Font("맑은 고딕", 10f, FontStyle.Bold);
            using var f2 = new Font("맑은 고딕", 8.5f);
            var msg = new Rectangle(x, 0, _drop.Width - x, _drop.Height);
            TextRenderer.DrawText(g, "📷  여기를 눌러 사진 고르기", f,
                new Rectangle(msg.X, msg.Y + S(26), msg.Width, S(22)),
                Color.FromArgb(0xA0, 0x6E, 0x1E), TextFormatFlags.HorizontalCenter);
            TextRenderer.DrawText(g, "사진을 끌어다 놓거나 Ctrl+V 로 붙여넣어도 됩니다", f2,
                new Rectangle(msg.X, msg.Y + S(50), msg.Width, S(20)),
                MarketArt.Sub, TextFormatFlags.HorizontalCenter);
        }
    }

    private async Task SubmitAsync(Button ok)
    {
        // Checks follow the step numbers and the first failure wins; condition, description and
        // region are optional, and a phone must be at least 7 characters after trimming.
        string err =
            _cat.Length == 0 ? "1번 - 무엇을 파시는지 골라 주세요." :
            _title.Text.Trim().Length < 2 ? "3번 - 제목을 적어 주세요." :
            (_priceType == 0 && _price.Text.Trim().Length == 0)
                ? "4번 - 가격을 적거나 [가격 협의]·[무료 나눔]을 골라 주세요." :
            _phone.Text.Trim().Length < 7 ? "연락처를 적어 주세요." : "";
        if (err.Length > 0) { _err.Text = "⚠ " + err; return; }
        _err.Text = "";
        // The button is disabled during the send so repeated clicks cannot submit twice; finally
        // restores it unless the form was already disposed.
        ok.Enabled = false; ok.Text = _edit is not null ? "고치는 중..." : "올리는 중...";
        try
        {
            var post = new MarketPost
            {
                Category = _cat, Title = _title.Text.Trim(),
                Price = int.TryParse(_price.Text.Replace(",", ""), out var pv) ? pv : 0,
                PriceType = _priceType, Condition = _cond, Body = _body.Text.Trim(),
                BranchId = _branch, ShopName = _shop,
                Region = _region.Text.Trim(), Phone = _phone.Text.Trim(),
            };
            // When MarketService.ForceSamples is set, the form reports OK and closes without
            // calling the service.
            if (MarketService.ForceSamples) { DialogResult = DialogResult.OK; Close(); return; }

            if (_edit is not null)
            {
                // Keeping the original Id tells UpdateAsync which post to change.
                post.Id = _edit.Id;
                // 사진은 손대지 않았으면 서버 쪽을 건드리지 않는다(null).
                var phBest = _photosTouched
                    ? _photos.Select(p => ( MarketArt.MakeFull(p),     // 본 화질 — 크게 볼 때
                                            MarketArt.MakeThumb(p, 360) /* 보기용 */)).ToList()
                    : null;
                var okEdit = await _svc.UpdateAsync(post, _branch, _admin, phBest);
                if (okEdit) { DialogResult = DialogResult.OK; Close(); }
                else _err.Text = "⚠ 고치지 못했습니다. 잠시 뒤 다시 해 주세요.";
                return;
            }

            // 사진도 본 화질과 보기용(360px)으로 나눠 보낸다("원본 보기" 선택).
            var ph = _photos.Select(p => ( MarketArt.MakeFull(p),
                                           MarketArt.MakeThumb(p, 360) /* 보기용 */)).ToList();
            // Only a positive id counts as success; anything else shows the retry message and
            // leaves the form open with its input.
            var id = await _svc.InsertAsync(post, ph);
            if (id > 0) { DialogResult = DialogResult.OK; Close(); }
            else _err.Text = "⚠ 올리지 못했습니다. 잠시 뒤 다시 해 주세요.";
        }
        catch (Exception ex) { _err.Text = "⚠ 올리지 못했습니다: " + ex.Message; }
        finally { if (!IsDisposed) { ok.Enabled = true; ok.Text = _edit is not null ? "고치기" : "올리기"; } }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Disposes the images still held in the list; images already removed were disposed when
        // deleted.
        foreach (var p in _photos) p.Dispose();
        base.OnFormClosed(e);
    }
}
