/*
 * A borderless dialog where a branch sends a one-to-one inquiry to head office and reviews its own
 * past inquiries with their answers. The constructor builds a gradient title band, an optional
 * illustration panel on the left and a rounded card on the right that holds the entry form; a
 * hidden list panel in the same card is shown over the form by ShowMine. On every resize LayoutArt
 * places the illustration and the card, then LayoutCard places each field in DPI-scaled pixels.
 * SubmitAsync validates and stores the inquiry, then mails the dealer, while LoadMineAsync and
 * ShowMineDetailAsync fill the list and mark answers read.
 */
using System.Drawing.Drawing2D; using System.Text; using Dalvavel.Core.Services;

namespace Dalvavel.UI.Forms;

/// <summary>
/// All sizes are written in 96-dpi logical pixels and passed through S, so the same layout code
/// serves every monitor scale.
/// </summary>
public class QnaForm : Form
{
    // 논리(96dpi) → 실제 DPI.
    int S(int v) => (int)(v * this.CurrentDpi / 96f);

    readonly DatabaseService _db; readonly FormMailService _mail;
    readonly Action<string>? _log;
    readonly TextBox _branch, _cell, _phone, _body; readonly EmailInput _email; readonly Button _btnSend;
    readonly ComboBox _kind = new();    // 문의 종류
    /// <summary>
    /// Both values are passed unchanged to GetMyQnaAsync whenever the list is reloaded.
    /// </summary>
    readonly string _branchId, _branchNameForLookup;   // 내 문의 목록 조회용
    /// <summary>
    /// Fixed at construction from startOnMine and never changed, so it decides read marking for the
    /// whole life of this instance, including later OpenMineAsync calls.
    /// </summary>
    readonly bool _previewNoRead;      // 목록 화면으로 바로 열었을 땐 읽음 처리를 하지 않는다

    // ── 내 문의 화면 — "보낸 것/답변이 붙은 것"을 우리 쪽에서도 확인하게 ──
    Panel? _myPanel, _gridCard, _viewCard;     // 그리드·내용을 둘러싼 카드
    DataGridView? _myGrid;
    TextBox? _myView;                          // 선택한 문의의 질문+답변
    Button? _btnWrite, _btnMine;               // 보내기 폼 ↔ 목록 전환
    /// <summary>
    /// Replaced as a whole on each LoadMineAsync; each grid row's Tag holds the matching record,
    /// and that Tag is what the detail view reads.
    /// </summary>
    List<DatabaseService.MyQaRow> _myRows = new();

    // 알림 창을 띄울 최상위 폼
    Form Host
    {
        // Walks up the parent chain so notices and confirms are owned by the real window even when
        // this form is hosted as a non-top-level child control.
        get
        {
            for (Control? c = this; c is not null; c = c.Parent)
                if (c is Form frm && frm.TopLevel) return frm;
            // No top-level ancestor was found, so the form falls back to itself.
            return this;
        }
    }

    /// <summary>
    /// Builds every control, wires the events, then widens the client area before the first layout
    /// pass; startOnMine opens on the inquiry list instead of the entry form.
    /// </summary>
    public QnaForm(DatabaseService db, FormMailService mail, string branchName, string cellphone, string phone, string email, Action<string>? log = null, string branchId = "", bool startOnMine = false)
    {
        _db = db; _mail = mail; _log = log; _branchId = branchId; _branchNameForLookup = branchName;
        _previewNoRead = startOnMine;
        Text = "💬 1:1 문의 (요청사항)";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.White;
        ShowInTaskbar = false; KeyPreview = true;
        // KeyPreview lets the form see Escape before the focused text box does, so Escape closes
        // the dialog from any field.
        KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        const int kickerPad = 52;
        // The height term divides by 144 rather than 96, so 740 shrinks to about 493 logical
        // pixels; at 96 dpi that gives 493 + 52 = 545, and at 144 dpi it gives 740 + 78 = 818. The
        // width set here is replaced further down.
        ClientSize = new Size(S(680), (int)(740f * this.CurrentDpi / 144f) + S(kickerPad));
        ButtonTelemetry.HookAll(this, "1대1문의");
        // The region is cut once the size is final at Load and again on each Resize, since a
        // Region does not follow size changes.
        Load += (s, e) => ApplyWindowRegion();
        // Runs after the window is visible: it switches to the list, loads it, then selects the
        // first row and fills the detail box so an answer shows at once.
        if (startOnMine) { Shown += async (s, e) => { ShowMine(true); await LoadMineAsync();
            // 첫 행을 선택해 답변을 바로 보여 준다
            if (_myGrid?.Rows != null && _myGrid.Rows.Count > 0)
            { _myGrid.CurrentCell = _myGrid.Rows[0].Cells[0]; await ShowMineDetailAsync(); } }; }

        // 창 모서리 곡선 — 창 전체를 둥근 지역으로 깎는다
        Resize += (s, e) => { ApplyWindowRegion(); Invalidate(); };

        // 창 테두리 곡선선
        Paint += (s, e) =>
        {
            // The outline is inset by one pixel so the stroke stays inside the clipped window
            // region; its radius of 16 is not DPI-scaled, which matches ApplyWindowRegion.
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var p = UiStyle.RoundedRectBottomOnly(
                new Rectangle(0, 0, Width - 1, Height - 1), 16);
            using var pen = new Pen(Color.FromArgb(205, 214, 228), 1.5f);
            e.Graphics.DrawPath(pen, p);
        };

        // 상단 배너 — 네이비→블루 그라데이션 + 하얀 제목
        var bandH = S(52);
        var band = new Panel { Dock = DockStyle.Top, Height = bandH, BackColor = UiStyle.TitleNavy, Parent = this };
        // An angle of 0 makes the gradient run left to right, and it is rebuilt from the band's
        // current rectangle on every paint.
        band.Paint += (s, e) => { using var grad = new LinearGradientBrush(band.ClientRectangle,
            Color.FromArgb(0, 38, 84), Color.FromArgb(0, 92, 168), 0f); e.Graphics.FillRectangle(grad, band.ClientRectangle); };
        var arrow = new Label { Text = "💬", Font = new Font("Segoe UI Emoji", 16f), ForeColor = Color.White,
                                BackColor = Color.Transparent, Location = new Point(S(18), S(11)), AutoSize = true, Parent = band };
        var titleLbl = new Label { Text = "1:1 문의 (요청사항)", Font = new Font("맑은 고딕", 12.5f, FontStyle.Bold), ForeColor = Color.White,
                                   BackColor = Color.Transparent, Location = new Point(S(56), S(15)), AutoSize = true, Parent = band };
        // The band and both of its labels act as drag handles, because clicks on the labels would
        // otherwise not reach the band.
        UiStyle.EnableDragMove(this, band, arrow, titleLbl);   // 창 드래그 이동
        // 히어로 일러스트 배너
        UiStyle.MakeHeroBand(band, "💬", "궁금한 것·요청을 남기면 본사가 답을 드립니다",
            UiStyle.HeroQna.A, UiStyle.HeroQna.B);

        // 카드
        int ruleY = S(92);
        // The card's rounded Region and its bounds are set later by LayoutArt.
        var card = new Panel { BackColor = Color.White };
        card.Paint += (s, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var p = UiStyle.RoundedRect(new Rectangle(0, 0, card.Width - 1, card.Height - 1), S(20));
            using var pen = new Pen(Color.FromArgb(205, 217, 233), 1.4f);
            e.Graphics.DrawPath(pen, p);                       // 가는 테두리
            using var rp = new Pen(Color.FromArgb(228, 234, 244));
            // ruleY is shared by closure with LayoutCard, which starts the form rows and the list
            // panel just below this line.
            e.Graphics.DrawLine(rp, S(28), ruleY, card.Width - S(28), ruleY);   // 제목 아래 구분선
        };
        Controls.Add(card);

        // 카드 머리(제목·설명)
        var lblHead = new Label { Text = "요청사항 보내기", AutoSize = true, BackColor = Color.Transparent,
            Font = new Font("맑은 고딕", 12f, FontStyle.Bold), ForeColor = UiStyle.TitleNavy, Parent = card };
        var lblHint = new Label { Text = "휴대폰 번호를 꼭 남겨주세요. 처리 결과를 문자로 알려드립니다.",
            AutoSize = true, BackColor = Color.Transparent,
            Font = new Font("맑은 고딕", 8.5f), ForeColor = Color.FromArgb(110, 120, 135), Parent = card };
        // 보내기 / 내 문의 — 카드 머리 우측
        _btnWrite = UiStyle.MakeCardButton("✍ 문의하기", Point.Empty, new Size(S(120), S(34)), UiStyle.Accent);
        _btnWrite.Font = new Font("맑은 고딕", 9f, FontStyle.Bold);
        _btnWrite.Click += (s, e) => ShowMine(false);
        _btnWrite.Parent = card;
        _btnMine = UiStyle.MakeCardButton("📬 내 문의", Point.Empty, new Size(S(120), S(34)), BtnGray);
        _btnMine.Font = new Font("맑은 고딕", 9f, FontStyle.Bold);
        // Each click reloads the list from the database, so replies that arrived after the form
        // opened also appear.
        _btnMine.Click += async (s, e) => { ShowMine(true); await LoadMineAsync(); };
        _btnMine.Parent = card;
        var lbKind   = Lbl("문의 종류");
        var lbBranch = Lbl("지점/이름");
        var lbCell   = Lbl("휴대폰");
        var lbPhone  = Lbl("사무실전화");
        var lbEmail  = Lbl("이메일");
        var lbBody   = Lbl("문의내용");
        var f = new Font("맑은 고딕", 9f);
        _branch = new TextBox { Text = branchName, Font = f };
        _cell   = new TextBox { Text = cellphone, Font = f };
        _phone  = new TextBox { Text = phone, Font = f };
        _email  = new EmailInput(f) { Address = email, Parent = card };
        _body   = new TextBox { Font = f, Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true };
        // 문의 종류 — 네이비 굵은 글씨 + 손모양 커서
        _kind.Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold);
        _kind.DropDownStyle = ComboBoxStyle.DropDownList;
        _kind.ForeColor = UiStyle.TitleNavy;
        // The categories come from AdminMiscService, and the default is chosen by matching its
        // text.
        _kind.Items.AddRange(AdminMiscService.QaCategories.Cast<object>().ToArray());
        _kind.SelectedItem = "프로그램문의";
        var fKind = UiStyle.RoundField(_kind, Point.Empty, new Size(S(220), S(32)), null,
            Color.FromArgb(238, 244, 253), 9);
        fKind.Parent = card;
        var lblKindHint = new Label { AutoSize = true, BackColor = Color.Transparent,
            Font = new Font("맑은 고딕", 8.5f), ForeColor = Color.FromArgb(120, 140, 170), Parent = card };
        // Both fonts are created once and swapped in UpdateKindHint, so a new font is not built
        // each time the selection changes.
        var hintFont     = new Font("맑은 고딕", 8.5f);
        var hintFontWarn = new Font("맑은 고딕", 8.5f, FontStyle.Bold);
        _kind.SelectedIndexChanged += (_, _) => UpdateKindHint();
        // Called after the handler is attached so the hint matches the starting selection before
        // the user changes anything.
        UpdateKindHint();                                       // 처음 선택값의 설명을 띄운다
        _kind.Cursor = Cursors.Hand;

        var fBranch = WrapField(_branch); var fCell = WrapField(_cell);
        var fPhone = WrapField(_phone);
        var fBody  = WrapField(_body);

        // 요청사항 보내기(파란) · 취소(회색)
        _btnSend = UiStyle.MakeCardButton("📨 요청사항 보내기", Point.Empty, new Size(S(180), S(42)), UiStyle.Accent);
        _btnSend.Font = new Font("맑은 고딕", 9f, FontStyle.Bold);
        _btnSend.Click += async (s, e) => await SubmitAsync(); _btnSend.Parent = card;
        var btnCancel = UiStyle.MakeCardButton("↩ 취  소", Point.Empty, new Size(S(110), S(42)), BtnGray);
        btnCancel.Font = new Font("맑은 고딕", 9f, FontStyle.Bold);
        btnCancel.Click += (s, e) => Close(); btnCancel.Parent = card;
        // Enter sends and Escape cancels; ShowMine clears AcceptButton while the list is showing.
        AcceptButton = _btnSend; CancelButton = btnCancel;

        // 안내 카드 — 보낸 뒤 일어나는 일
        var tips = new[] {
            "어떤 화면에서 생긴 문제인지 같이 적어주시면 더 빨리 처리됩니다.",
            "접수되면 담당자가 확인한 뒤 남겨주신 휴대폰으로 결과를 문자로 알려드립니다.",
            "급한 건은 위 메뉴의 원격지원으로 바로 연결하실 수 있습니다.",
        };
        // Stays hidden until LayoutCard finds enough vertical room for it.
        var tip = new Panel { BackColor = Color.White, Visible = false, Parent = card };
        tip.Paint += (s, e) =>
        {
            var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            using var p = UiStyle.RoundedRect(new Rectangle(0, 0, tip.Width - 1, tip.Height - 1), S(12));
            using var b = new SolidBrush(Color.FromArgb(243, 248, 254));
            using var pen = new Pen(Color.FromArgb(214, 230, 246));
            g.FillPath(b, p); g.DrawPath(pen, p);
            using var ft1 = new Font("맑은 고딕", 9f, FontStyle.Bold);
            using var ft2 = new Font("맑은 고딕", 8.5f);
            using var fe = new Font("Segoe UI Emoji", 9f);
            TextRenderer.DrawText(g, "💡", fe, new Point(S(15), S(11)), Color.FromArgb(30, 86, 160));
            // The emoji font height serves as an approximate glyph width, which pushes the heading
            // just right of the icon.
            TextRenderer.DrawText(g, "알려드립니다", ft1, new Point(S(15) + fe.Height + S(4), S(11)), Color.FromArgb(30, 86, 160));
            int by = S(36);
            // Each tip line moves down by the font height plus 4 logical pixels.
            foreach (var t in tips) { TextRenderer.DrawText(g, "·  " + t, ft2, new Point(S(18), by), Color.FromArgb(88, 100, 118)); by += ft2.Height + S(4); }
        };

        // 일러스트 자리 — 카드 왼쪽. 폭이 모자라면 숨긴다.
        _art = new Panel { BackColor = Color.White };
        // With no ArtPainter set, the panel stays plain white.
        _art.Paint += (s, e) => ArtPainter?.Invoke(e.Graphics, _art.ClientSize);
        Controls.Add(_art);

        // ── 보낸 문의 화면(그리드 + 본문) ──
        ClientSize = new Size(S(1140), ClientSize.Height);
        // Must run before the first LayoutArt so that LayoutCard can size the list panel and its
        // two cards.
        BuildMinePanel(card);
        // Added after the region handler, so on each resize the window is clipped first and the
        // contents are laid out second.
        Resize += (s2, e2) => LayoutArt();
        LayoutArt();

        // Every label is parented to the card and auto-sized; LayoutCard uses each label's height
        // to center it against its 32-pixel field.
        Label Lbl(string text) => new()
        {
            Text = text,
            AutoSize = true,
            BackColor = Color.Transparent,
            Font = new Font("맑은 고딕", 9f),
            ForeColor = Color.FromArgb(58, 64, 74),
            Parent = card,
        };

        // 둥근 채움 박스에 안쪽 여백. 박스 크기가 변하면 안의 입력칸을 다시 맞춘다.
        Panel WrapField(TextBox box)
        {
            // The host starts at a placeholder size; its Resize handler below refits the text box
            // each time LayoutCard sets new bounds.
            var host = UiStyle.RoundField(box, Point.Empty, new Size(S(200), S(32)), null, Color.White, 9);
            host.Parent = card;
            host.Resize += (s, e) =>
            {
                var c = host.Controls.Count > 0 ? host.Controls[0] : null;
                if (c is null) return;
                // The inner padding is half the font height, with a minimum of 6; a font 16 pixels
                // high on a 200-pixel host gives a pad of 8 and an inner width of 184.
                int pad = Math.Max(6, c.Font.Height / 2);
                c.Left = pad;
                c.Width = Math.Max(20, host.Width - pad * 2);
                // A multi-line box fills the host height less 12 logical pixels, never below 40,
                // while a single-line box is only centered vertically.
                if (c is TextBox tb && tb.Multiline)
                {
                    c.Top = S(6);
                    c.Height = Math.Max(S(40), host.Height - S(12));
                    return;
                }
                c.Top = Math.Max(2, (host.Height - c.Height) / 2);
            };
            return host;
        }

        // 어느 문의 종류를 골랐는지에 따라 설명을 갈아 끼운다.
        // 해지·정지요청은 빨간색으로 띄운다.
        static (string Text, bool Warn) KindHint(string kind)
        {
            // Only the two stop-type kinds return Warn true; any other value, empty included, gets
            // the default hint.
            switch (kind)
            {
                case "해지요청":   return ("◀ 아주 그만 쓰시겠다는 뜻입니다", true);
                case "정지요청":   return ("◀ 잠시 쉬었다 다시 켜실 때", true);
                case "지도추가요청": return ("◀ 없는 모델·지도를 알려주세요", false);
                case "프로그램문의": return ("◀ 누리지도 쓰다 생긴 문제", false);
                default:          return ("◀ 위에 없는 것은 여기로", false);
            }
        }

        void UpdateKindHint()
        {
            // A null selection becomes an empty string, which falls through to the default hint.
            var (text, warn) = KindHint(_kind.SelectedItem as string ?? "");
            lblKindHint.Text = text;
            lblKindHint.ForeColor = warn ? Color.FromArgb(196, 62, 62) : Color.FromArgb(120, 140, 170);
            lblKindHint.Font = warn ? hintFontWarn : hintFont;
        }

        // 카드 폭과 DPI에 비례해 카드 안의 라벨·필드·버튼 자리를 다시 잰다.
        void LayoutCard()
        {
            int Pw = card.ClientSize.Width, Ph = card.ClientSize.Height;
            // A zero size means the card has not been laid out yet, so placing controls now would
            // use bad numbers.
            if (Pw <= 0 || Ph <= 0) return;                                // 핸들 준비 전

            // In logical pixels: a 28 side margin, a 30 gap between the two columns, an 84-wide
            // label column, 32-tall fields and a 48 step between rows.
            int leftPad = S(28), contentGap = S(30), textW = S(84), fh = S(32);
            int textStep = S(48);

            lblHead.Location = new Point(leftPad, S(24));
            lblHint.Location = new Point(leftPad, S(58));

            // 보내기·내 문의 버튼은 오른쪽에 두고, 제목과 겹치지 않게 제목 폭을 줄인다.
            if (_btnMine is not null && _btnWrite is not null)
            {
                // The two toggle buttons are right-aligned from the card edge; the heading and
                // hint are then capped to the space left of them, minimum 120, and the hint is cut
                // with an ellipsis.
                _btnMine.Location = new Point(Pw - leftPad - _btnMine.Width, S(26));
                _btnWrite.Location = new Point(_btnMine.Left - _btnWrite.Width - S(8), S(26));
                int headW = Math.Max(S(120), _btnWrite.Left - leftPad - S(16));
                lblHint.AutoSize = false; lblHint.AutoEllipsis = true; lblHint.Size = new Size(headW, S(20));
                lblHead.MaximumSize = new Size(headW, 0);
            }
            if (_myPanel is not null)
            {
                int py = ruleY + S(16);
                // The list panel fills the card from just under the rule to 24 above the bottom,
                // at least 200 tall; it overlays the form when visible.
                _myPanel.SetBounds(leftPad, py, Pw - leftPad * 2, Math.Max(S(200), Ph - py - S(24)));
                // 카드 두 장: 목록(위·약 46%) + 선택한 문의 본문(아래)
                if (_gridCard is not null && _viewCard is not null && _myGrid is not null && _myView is not null)
                {
                    int pw = _myPanel.ClientSize.Width, ph = _myPanel.ClientSize.Height;
                    // The grid card takes 46% of the height, minimum 140; with ph 500 it is 230
                    // tall, and the detail card gets 500 − 230 − 12 = 258.
                    int gh = Math.Max(S(140), (int)(ph * 0.46f));
                    _gridCard.SetBounds(0, 0, pw, gh);
                    _viewCard.SetBounds(0, gh + S(12), pw, Math.Max(S(110), ph - gh - S(12)));
                    int m = S(10);
                    _myGrid.SetBounds(m, m, _gridCard.Width - m * 2, _gridCard.Height - m * 2);
                    _myView.SetBounds(m + S(4), m, _viewCard.Width - m * 2 - S(4), _viewCard.Height - m * 2);
                }
            }

            // The two columns split the width left after the margins and the gap; a 700-wide card
            // gives (700 − 56 − 30) / 2 = 307 at 96 dpi.
            int colW = (Pw - leftPad * 2 - contentGap) / 2;

            var y = ruleY + S(24);
            // 문의 종류 + 설명
            lbKind.Location = new Point(leftPad, y + (fh - lbKind.Height) / 2);
            // The kind field is clamped between 180 and 240; with colW 307 it gets 307 − 84 = 223.
            int kindW = Math.Min(Math.Max(S(180), colW - textW), S(240));
            fKind.SetBounds(leftPad + textW, y, kindW, fh);
            lblKindHint.Location = new Point(leftPad + textW + kindW + S(10),
                                             y + (fh - lblKindHint.Height) / 2);
            y += textStep;

            // 지점/이름 · 휴대폰
            setRow(lbBranch, fBranch, lbCell, fCell);
            // 사무실전화 · 이메일
            lbPhone.Location = new Point(leftPad, y + (fh - lbPhone.Height) / 2);
            // The same layout as setRow, written out because the email input is a custom control
            // and needs a wider minimum of 120.
            fPhone.SetBounds(leftPad + textW, y, Math.Max(S(80), colW - textW), fh);
            var x2 = leftPad + colW + contentGap;
            lbEmail.Location = new Point(x2, y + (fh - lbEmail.Height) / 2);
            _email.SetBounds(x2 + textW, y, Math.Max(S(120), colW - textW), fh);
            y += textStep;

            // 문의내용(여러 줄)
            lbBody.Location = new Point(leftPad, y + S(4));

            // The button bar sits 30 above the card bottom, and the body area stops 30 above the
            // bar.
            int barH = S(42);
            int barY = Ph - S(30) - barH;
            int bodyTop = y + S(28);
            int bottom = barY - S(30);

            // 안내 카드 — 본문 칸이 충분히 남을 때만 본문 아래에 둔다.
            int tipH = S(96);
            // The tip card appears only if the body keeps at least 200 logical pixels after giving
            // up the tip's 96 plus a 16 gap.
            bool tipFit = (bottom - S(16) - tipH - bodyTop) >= S(200);
            tip.Visible = tipFit;
            if (tipFit)
            {
                tip.SetBounds(leftPad, bottom - tipH, Pw - leftPad * 2, tipH);
                bottom -= tipH + S(16);
            }
            // The body never drops below 28 tall, even when the window is very short.
            fBody.SetBounds(leftPad, bodyTop, Pw - leftPad * 2, Math.Max(S(28), bottom - bodyTop));

            int wSend = _btnSend.Width; int wCancel = btnCancel.Width;
            int gap = S(14);
            int totalW = wSend + gap + wCancel;
            // The two buttons are centered as a group but never start left of the side margin.
            int startX = Math.Max(leftPad, (Pw - totalW) / 2);
            _btnSend.Location = new Point(startX, barY);
            btnCancel.Location = new Point(startX + wSend + gap, barY);

            // Lays out one two-column row and moves the shared y down by one row step, so the
            // order of calls sets the vertical order.
            void setRow(Label l1, Panel f1, Label l2, Panel f2)
            {
                l1.Location = new Point(leftPad, y + (fh - l1.Height) / 2);
                f1.SetBounds(leftPad + textW, y, Math.Max(S(80), colW - textW), fh);
                int rx = leftPad + colW + contentGap;
                l2.Location = new Point(rx, y + (fh - l2.Height) / 2);
                f2.SetBounds(rx + textW, y, Math.Max(S(80), colW - textW), fh);
                y += textStep;
            }
        }

        // 일러스트(왼쪽)와 카드(오른쪽) 배치. 카드 자리가 모자라면 일러스트를 숨긴다.
        void LayoutArt()
        {
            // Percent-based bounds: with cw 1140 at 96 dpi, artX is 31, artW is 418 and right is
            // 1111, so 1111 − (31 + 418 + 24) = 638 ≥ 430 and the art shows, with the card at x
            // 473 and width 638.
            int cw = ClientSize.Width, ch = ClientSize.Height;
            if (cw <= 0 || ch <= 0) return;
            int margin = S(14);
            int top = bandH + margin;
            int h = Math.Max(1, ch - top - margin);
            int artX = (int)(cw * 0.0273f);
            int artW = (int)(cw * 0.3672f);
            int artGap = S(24);
            int right = (int)(cw * 0.975f);
            bool showArt = right - (artX + artW + artGap) >= S(430);
            _art.Visible = showArt;
            if (showArt)
            {
                _art.SetBounds(artX, top, artW, h);
                using var ap = UiStyle.RoundedRect(new Rectangle(0, 0, artW, h), S(20));
                _art.Region = new Region(ap);
            }
            // Without art, the card starts at the art's left edge and stretches to right, but
            // stays at least 560 wide.
            int cardX = showArt ? artX + artW + artGap : artX;
            card.SetBounds(cardX, top, Math.Max(S(560), right - cardX), h);
            using var cp = UiStyle.RoundedRect(new Rectangle(0, 0, card.Width, card.Height), S(20));
            // The card's Region is rebuilt for its new size; LayoutCard must run after SetBounds
            // because it reads the card's client size.
            card.Region = new Region(cp);
            LayoutCard();
            card.Invalidate();
        }
    }

    /// <summary>
    /// Builds the hidden list panel with a grid card on top and a detail card below; their bounds
    /// are set only in LayoutCard.
    /// </summary>
    void BuildMinePanel(Panel card)
    {
        _myPanel = new Panel { BackColor = Color.White, Visible = false, Parent = card };
        // Read-only with single full-row selection, so CurrentRow always names exactly one inquiry
        // for the detail view.
        _myGrid = new DataGridView
        {
            Parent = _myPanel, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            ReadOnly = true, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
            AllowUserToResizeColumns = false, Font = new Font("맑은 고딕", 9.5f),
        };
        // 그리드 스타일 + 줄 높이
        UiStyle.StyleGrid(_myGrid, S(30));
        // The column names are keys: ShowMineDetailAsync updates the cell named "state" after
        // marking an inquiry read.
        _myGrid.Columns.Add("date", "보낸 날짜");
        _myGrid.Columns.Add("kind", "종류");
        _myGrid.Columns.Add("state", "상태");
        _myGrid.Columns.Add("memo", "문의 내용");
        _myGrid.Columns["date"].Width = S(140);
        _myGrid.Columns["kind"].Width = S(100);
        _myGrid.Columns["state"].Width = S(110);
        _myGrid.Columns["memo"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        _myGrid.ColumnHeadersDefaultCellStyle.Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold);
        // Also fires while LoadMineAsync adds rows; ShowMineDetailAsync reads the row's Tag.
        _myGrid.SelectionChanged += async (s, e) => await ShowMineDetailAsync();

        // 목록을 담는 카드
        _gridCard = new Panel { Parent = _myPanel, BackColor = Color.White };
        _gridCard.Paint += (s, e) => PaintSoftCard(e.Graphics, _gridCard);
        // The grid is first made under the panel, then moved into its card so PaintSoftCard's
        // border frames it.
        _myGrid.Parent = _gridCard;

        _myView = new TextBox { Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None,
            ScrollBars = ScrollBars.Vertical, BackColor = Color.White,
            Font = new Font("맑은 고딕", 9.5f), ForeColor = Color.FromArgb(48, 56, 70) };

        // 선택한 문의의 질문+답변을 담는 두 번째 카드
        _viewCard = new Panel { Parent = _myPanel, BackColor = Color.White };
        _viewCard.Paint += (s, e) => PaintSoftCard(e.Graphics, _viewCard);
        _myView.Parent = _viewCard;
    }

    // 목록·본문 카드 테두리
    void PaintSoftCard(Graphics g, Control host)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var p = UiStyle.RoundedRect(new Rectangle(0, 0, host.Width - 1, host.Height - 1), S(14));
        using var pen = new Pen(Color.FromArgb(214, 224, 238), 1.4f);
        g.DrawPath(pen, p);
    }

    /// <summary>
    /// Shows or hides the list over the entry form without destroying either, and swaps the two
    /// toggle button colors to show which view is active.
    /// </summary>
    void ShowMine(bool mine)
    {
        if (_myPanel is null) return;
        _myPanel.Visible = mine;
        if (mine) _myPanel.BringToFront();
        UiStyle.SetCardButtonColor(_btnWrite, mine ? BtnGray : UiStyle.Accent);
        UiStyle.SetCardButtonColor(_btnMine, mine ? UiStyle.Accent : BtnGray);
        // With the list showing, Enter must not submit the hidden entry form.
        AcceptButton = mine ? null : _btnSend;
    }

    /// <summary>
    /// Loads the branch's inquiries and rebuilds the grid; any failure is reported inside the
    /// detail box and not thrown to the caller.
    /// </summary>
    async Task LoadMineAsync()
    {
        if (_myGrid is null) return;
        try
        {
            _myRows = await _db.GetMyQnaAsync(_branchId, _branchNameForLookup, 50);
            _myGrid.Rows.Clear();
            foreach (var q in _myRows)
            {
                // A non-empty answer counts as answered, split into arrived or done by the unread
                // flag; with no answer the row shows as received.
                var state = q.Answer.Length > 0 ? (q.Unread ? "🔔 답변 도착" : "✅ 답변 완료") : "접수됨";
                // Line breaks are flattened to spaces so each inquiry fits on a single grid line.
                var memo = q.Memo.Replace("\r", " ").Replace("\n", " ");
                int idx = _myGrid.Rows.Add(q.Date, q.Category.Length > 0 ? q.Category : "기타문의", state, memo);
                _myGrid.Rows[idx].Tag = q;
                // Unread answers are drawn red and bold until ShowMineDetailAsync marks them read.
                if (q.Unread)
                {
                    _myGrid.Rows[idx].DefaultCellStyle.ForeColor = Color.FromArgb(200, 40, 40);
                    _myGrid.Rows[idx].DefaultCellStyle.Font = new Font("맑은 고딕", 9f, FontStyle.Bold);
                }
            }
            // An empty list puts a guide message in the detail box; otherwise the selection is
            // cleared so no row looks opened before the user picks one.
            if (_myGrid.Rows.Count == 0 && _myView is not null) _myView.Text = "아직 보내신 문의가 없습니다.\r\n\r\n[✍ 문의하기] 에서 남겨 주시면 확인 후 답변을 여기에 올려 드립니다.";
            else _myGrid.ClearSelection();
        }
        catch (Exception ex) { if (_myView is not null) _myView.Text = "문의 내역을 불러오지 못했습니다.\r\n" + ex.Message; }
    }

    /// <summary>
    /// Shows the question, a 60-character rule, then the answer or a pending note for the current
    /// row, and marks an unread answer as read unless the form was opened in preview mode.
    /// </summary>
    async Task ShowMineDetailAsync()
    {
        if (_myGrid is null || _myView is null) return;
        // Each row holds its inquiry in Tag, so a grid sorted by a column still shows the right
        // one.
        var row = _myGrid.CurrentRow;
        // No current row, or a Tag that is not an inquiry record, leaves the detail box unchanged.
        if (row?.Tag is not DatabaseService.MyQaRow q) return;
        var sb = new StringBuilder();
        sb.AppendLine($"[보낸 문의]  {q.Date}").AppendLine();
        sb.AppendLine(q.Memo).AppendLine().AppendLine(new string('─', 60)).AppendLine();
        if (q.Answer.Length > 0)
        {
            sb.AppendLine($"[답변]  {q.AnswerAt}").AppendLine();
            sb.AppendLine(q.Answer);
        }
        else sb.AppendLine("아직 답변이 등록되지 않았습니다. 확인 후 이곳에 올려 드립니다.");
        _myView.Text = sb.ToString();
        // Moves the caret to the start so the box shows the top of the text, not the end.
        _myView.SelectionStart = 0;
        if (q.Unread && !_previewNoRead)
        {
            await _db.MarkQnaReadAsync(q.Inx);
            // The record is copied with Unread set to false, so the row does not call
            // MarkQnaReadAsync again; _myRows still holds the older copy.
            row.Tag = q with { Unread = false };
            row.Cells["state"].Value = "✅ 답변 완료";
            row.DefaultCellStyle.ForeColor = Color.Black;
            row.DefaultCellStyle.Font = new Font("맑은 고딕", 9f);
        }
    }

    // 바로 목록 화면으로 열어 준다.
    public async Task OpenMineAsync()
    {
        // Unlike the startOnMine path, this does not fill the detail itself; it relies on the
        // grid's SelectionChanged handler when the first cell becomes current.
        ShowMine(true);
        await LoadMineAsync();
        if (_myGrid is not null && _myGrid.Rows.Count > 0) _myGrid.CurrentCell = _myGrid.Rows[0].Cells[0];
    }

    /// <summary>
    /// Optional drawer for the left illustration, called on each paint with the panel's client
    /// size.
    /// </summary>
    public Action<Graphics, Size>? ArtPainter { get; set; }
    /// <summary>
    /// Assigned in the constructor before the first LayoutArt, which reads it.
    /// </summary>
    Panel _artField = null!;
    Panel _art { get => _artField; set => _artField = value; }
    public Control ArtSurface => _artField;

    /// <summary>
    /// Validates the required fields, confirms stop-type requests, then stores the inquiry and
    /// mails the branch's dealer; the form closes only after a successful insert.
    /// </summary>
    async Task SubmitAsync()
    {
        // Blank or whitespace-only phone or body input shows a warning and moves focus to that
        // field.
        if (_cell.Text.Trim() == "") { UiStyle.ShowNotice(Host, "⚠️", "1:1 문의", "휴대폰 번호는 필수 입력입니다.", Color.FromArgb(235, 150, 30)); _cell.Focus(); return; }
        if (_body.Text.Trim() == "") { UiStyle.ShowNotice(Host, "⚠️", "1:1 문의", "문의 내용을 자세히 입력해 주셔야 처리가 됩니다.", Color.FromArgb(235, 150, 30)); _body.Focus(); return; }

        // 해지요청/정지요청은 실수로 골랐을 수 있으니 한 번 더 묻는다.
        string kind = _kind.SelectedItem?.ToString() ?? "";
        if (AdminMiscService.IsStopRequest(kind))
        {
            // Only the two stop-type kinds reach here; the exact kind picks between the close and
            // the pause wording.
            bool close = kind == "해지요청";
            if (!UiStyle.ShowConfirm(Host,
                    close ? "⚠️  해지요청" : "⚠️  정지요청",
                    UiStyle.Warning,
                    (close ? "누리지도를 아주 그만 쓰시는 것으로 접수됩니다." : "잠시 쉬었다가 다시 쓰시는 것으로 접수됩니다.")
                    + "\n\n본사가 확인할 때까지는 프로그램을 그대로 쓰실 수 있습니다.\n잘못 고르셨다면 종류를 바꿔 주세요.",
                    close ? "해지요청 보내기" : "정지요청 보내기", UiStyle.Warning,
                    cancelText: "취  소"))
                return;
        }

        // Disabled for the whole send, so a second click or Enter cannot insert the same inquiry
        // twice.
        _btnSend.Enabled = false;
        try
        {
            // Here a missing selection falls back to a default category, not to the empty string
            // used for the check above.
            string category = _kind.SelectedItem?.ToString() ?? "기타문의";
            // 제목은 빈 문자열로 저장한다(종류가 제목 역할).
            await _db.InsertQnaAsync(_branch.Text, _cell.Text, _phone.Text, _email.Address, _body.Text, _branchId, category, "");
            // 지점 담당 대리점에게 메일
            string toEmail = await _db.GetDealerEmailForBranchAsync(_branchId);
            // Mail fields are trimmed, while the insert above stored the raw text; a failed mail
            // shows only in the log message, and the user still sees success.
            bool mailed = await _mail.SendQnaMailAsync(_branch.Text.Trim(), _cell.Text.Trim(), _phone.Text.Trim(), _email.Address.Trim(), _body.Text, toEmail);
            UiStyle.ShowNotice(Host, "✅", "접수 완료", "관리자에게 요청사항을 보냈습니다.\n최대한 빠르게 처리하겠습니다.", UiStyle.Success);
            _log?.Invoke(mailed ? "[1:1 문의] 요청사항이 접수되고 관리자 메일로 전송되었습니다." : "[1:1 문의] 요청사항이 접수되었습니다. (메일 알림은 실패 - DB 접수는 완료)");
            Close();
        }
        catch (Exception ex) { UiStyle.ShowNotice(Host, "❗", "오류", "전송 중 오류가 발생했습니다.\n" + ex.Message, Color.FromArgb(216, 67, 21)); }
        finally { _btnSend.Enabled = true; }
    }

    static readonly Color BtnBlue = Color.FromArgb(30, 86, 160);
    /// <summary>
    /// Gray marks the inactive toggle button and the cancel button.
    /// </summary>
    static readonly Color BtnGray = UiStyle.CancelGray;

    // 창 모서리를 둥글게
    void ApplyWindowRegion()
    {
        // Uses the full size without the one-pixel inset used by the border painter, so that
        // outline lands just inside this clip.
        using var p = UiStyle.RoundedRectBottomOnly(new Rectangle(0, 0, Width, Height), 16);
        Region = new Region(p);
    }
}
