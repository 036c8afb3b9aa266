/*
 * Builds and runs a borderless branch-change request form for the logged-in account. BuildUi
 * creates a terms card and a details card inside a scrolling panel, with fixed title and button
 * rows. LayoutAll rescales those cards whenever the window is shown or resized. On Shown,
 * LoadInfoAsync fills the fields from the database and only then enables the submit button. Typing
 * a new branch name starts a debounced duplicate check. SubmitAsync checks consent, the name, the
 * bank choice and email verification in that order, then copies the fields into the loaded
 * BranchInfo and saves it together with the original name and representative.
 */
using Dalvavel.Core.Models;
using Dalvavel.Core.Services;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 지점변경신청서 (계좌변경) — 약관 동의 → 기존 지점 정보를 DB에서 채우기 → 이메일 인증 → 변경 신청.
/// </summary>
public class OwnershipChangeForm : Form
{
    private readonly string        _loginId;   // 로그인 ID (아이디 칸에 읽기전용으로 보여준다)
    /// <summary>
    /// Stays null until LoadInfoAsync succeeds, and SubmitAsync returns at once while it is null.
    /// Otherwise SubmitAsync edits this same object and sends it as the new record.
    /// </summary>
    private BranchInfo?            _info;      // DB에서 읽어온 원본

    private VerifyBox? _verify;                 // 이메일 인증
    /// <summary>
    /// Base label width for the verify box; Relayout scales it by the same factor k as the other
    /// controls.
    /// </summary>
    private int        _verifyLabelW;
    private Label      _lblBranch = null!;        // 제목줄의 지점명
    private Label      _lblNameCheck = null!;     // 새 지점명 옆 중복 확인 결과 (실시간)
    private System.Windows.Forms.Timer _nameCheckTimer = null!;   // 타자 멈춘 450ms 뒤 DB 조회 (매 글자마다 치지 않는다)
    private int        _nameCheckSeq;             // 늦게 온 답이 새 입력 위에 덮지 못하게 — 이것이 지금 기다리는 답
    /// <summary>
    /// Height of the title band returned by ApplyCardChrome. It is used to find the band panel for
    /// the branch label and as the top offset of the scroll panel.
    /// </summary>
    private int        _bandH;
    private Panel?     _scrollHost;               // 스크롤 자리 — 두 카드를 담는다
    private const string NoLayoutTag = "nolayout"; // 레이아웃이 옮기지 않는 칸의 표식

    // ─── 약관 동의 ───
    private Button   _btnViewTerms = null!;       // 이용약관 전문 보기
    private Button   _btnViewPrivacy = null!;     // 개인정보 수집 및 이용 전문 보기
    private CheckBox _chkTerms = null!;           // 이용약관에 동의합니다
    private CheckBox _chkPrivacy = null!;         // 개인정보 수집 및 이용에 동의합니다
    private CheckBox _chkAutoPay = null!;         // 자동이체 출금에 동의합니다

    // ─── 입력 필드 ───
    private TextBox _txtId = null!;               // 아이디 (읽기전용)
    private TextBox _txtBranchName = null!;       // 새 지점명
    private TextBox _txtPresident = null!;         // 대표자
    private TextBox _txtCellPhone = null!;         // 휴대폰
    private TextBox _txtPhone = null!;             // 연락처
    private AddressInput _txtAddress = null!;     // 주소
    private TextBox _txtBizNumber = null!;         // 사업자번호
    private EmailInput _txtEmail = null!;           // 이메일
    private TextBox _txtBizType = null!;           // 업태/종목
    private ComboBox _cmbBank = null!;             // 은행명
    private TextBox _txtAccount = null!;           // 계좌번호
    private TextBox _txtBirth = null!;             // 예금주(대표자) 생년월일 (6자리 YYMMDD)

    private Button _btnSubmit = null!;             // 변경 신청

    private readonly DatabaseService _db = new();
    private readonly FormMailService _mail = new();

    /// <summary>
    /// Sets _embedded before BuildUi runs, because BuildUi reads it for the window shape and the
    /// chrome flags. LayoutAll is wired inside BuildUi, so its Shown handler is registered before
    /// this one and layout runs before the data load.
    /// </summary>
    public OwnershipChangeForm(string loginId, bool embedded = false)
    {
        _loginId = loginId;
        _embedded = embedded;

        BuildUi();
        Shown += async (_, _) => await LoadInfoAsync();
    }

    private readonly bool _embedded;          // 다른 창 안에 붙일 때 — 닫기 단추 없이 아래 모서리만 둥글린다

    /// <summary>
    /// Starts as "" rather than null, so before loading, any non-empty typed name counts as
    /// different and is checked. SubmitAsync later sends it as the name being replaced.
    /// </summary>
    private string? _oldBranchName = "";      // 원래 지점명
    private string? _oldPresident = "";       // 원래 대표자

    /// <summary>
    /// Uses the hosting form as owner when this form is embedded in another window.
    /// </summary>
    private void ShowTextDialog(string title, string? body) => UiStyle.ShowTextDialog(FindForm() ?? this, title, body);

    private void BuildUi()
    {
        Text = "지점변경신청서(계좌변경)";
        FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(1120, 852);
        BackColor = Color.White; ShowInTaskbar = false; Font = UiStyle.BaseFont; KeyPreview = true;
        // KeyPreview is on, so Escape closes the form even when an input has focus.
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };

        // 창 모양을 둥근 사각형으로 잘라 내고 테두리를 그린다. 붙여 넣을 때는 아래 모서리만 둥글린다.
        void ApplyShape() { using var path = _embedded ? UiStyle.RoundedRectBottomOnly(new(0, 0, Width, Height), 16) : UiStyle.RoundedRect(new(0, 0, Width, Height), 16); Region = new Region(path); }
        Load += (_, _) => ApplyShape();
        Resize += (_, _) => { ApplyShape(); Invalidate(); };
        // Draws the border one pixel inside the bounds so the pen stroke is not cut off by the
        // Region from ApplyShape.
        Paint += (_, e) => { e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias; using var path = _embedded ? UiStyle.RoundedRectBottomOnly(new(0, 0, Width - 1, Height - 1), 16) : UiStyle.RoundedRect(new(0, 0, Width - 1, Height - 1), 16); using var pen = new Pen(Color.FromArgb(205, 214, 228), 1.5f); e.Graphics.DrawPath(pen, path); };

        _bandH = UiStyle.ApplyCardChrome(this, "📝", "지점변경신청서 (계좌변경)", !_embedded, !_embedded, false, !_embedded);

        // 제목줄 — 지점명을 제목 옆에 건다
        _lblBranch = new Label { Text = "지점 정보를 불러오는 중...", Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold), ForeColor = Color.FromArgb(206, 226, 250), BackColor = Color.Transparent, AutoSize = true };
        (Controls.OfType<Panel>().FirstOrDefault(c => c.Dock == DockStyle.Top && c.Height == _bandH) ?? (Control)this).Controls.Add(_lblBranch);
        _lblBranch.BringToFront();
        // Centres the label vertically in the band and never above 0. For example, a band of 60
        // and a label of 20 give y = 20.
        void PlaceBranch() => _lblBranch.Location = new Point(280, Math.Max(0, (_bandH - _lblBranch.Height) / 2));
        PlaceBranch();
        _lblBranch.TextChanged += (_, _) => PlaceBranch(); // 읽어온 뒤 크기가 바뀌면 다시 앉힌다

        // ── 약관 동의 ──
        var terms = UiStyle.MakeSectionPanel("약관 동의", new Point(24, 124), new Size(1192, 78), "📋");
        // Both texts are read once here. A missing resource gives "", so the dialog opens empty
        // instead of failing.
        string termsText = ReadResourceText("Dalvavel.UI.Resources.terms.txt");
        string privacyText = ReadResourceText("Dalvavel.UI.Resources.privacy.txt");
        // 전문 보기 단추 — 약관 동의 카드의 제목줄에 둔다
        Button MakeDoc(string caption, Func<string> body, string title, int x)
        {
            var b = UiStyle.MakeSoftButton("📄  " + caption, new Point(x, 7), new Size(196, 30)); b.Font = new Font("맑은 고딕", 9f, FontStyle.Bold);
            // The tag, together with a Top of 7 (below 30), keeps CaptureLayout from recording
            // these buttons, so Relayout never moves them.
            b.Tag = NoLayoutTag; // 레이아웃이 옮기지 않게
            b.Click += (_, _) => ShowTextDialog(title, body());
            terms.Controls.Add(b);
            return b;
        }
        _btnViewTerms = MakeDoc("이용약관 전문", () => termsText, "맵토리 이용약관", 200);
        _btnViewPrivacy = MakeDoc("개인정보 안내 전문", () => privacyText, "개인정보 수집 및 이용에 대한 안내", 408);
        _chkTerms = new CheckBox { Text = "이용약관에 동의합니다", Location = new Point(22, 46), AutoSize = true, Font = UiStyle.BaseFont };
        _chkPrivacy = new CheckBox { Text = "개인정보 수집 및 이용에 동의합니다", Location = new Point(22, 46), AutoSize = true, Font = UiStyle.BaseFont };
        _chkAutoPay = new CheckBox { Text = "자동이체 출금에 동의합니다", Location = new Point(22, 46), AutoSize = true, Font = UiStyle.BaseFont };
        int termsX = 22;
        // Lays the checkboxes left to right with a gap of 34. If the first is 150 wide at x 22,
        // the second goes at 22 + 150 + 34 = 206.
        foreach (var chk in new[] { _chkTerms, _chkPrivacy, _chkAutoPay })
        {
            chk.Left = termsX;
            termsX += chk.PreferredSize.Width + 34;
        }
        terms.Controls.Add(_chkTerms); terms.Controls.Add(_chkPrivacy); terms.Controls.Add(_chkAutoPay);

        // 스크롤 자리 — 약관 동의·변경 신청 정보 두 카드만 담는다. 제목줄·단추줄은 고정.
        _scrollHost = new Panel { AutoScroll = true, BackColor = BackColor };
        Controls.Add(_scrollHost);
        _scrollHost.Controls.Add(terms);

        // ── 변경 신청 정보 ──
        var info = UiStyle.MakeSectionPanel("변경 신청 정보", new Point(24, 418), new Size(1192, 424), "📝");
        // Row cursor for the details card. Each single-line row adds 44, and the address adds 88
        // because it spans two lines.
        int iy = 54;
        // 왼쪽 열 입력칸
        TextBox Field(int y, int w = 380) => UiStyle.MakeField(new Point(180, y), w);
        // The ID box is only 180 wide, ending at x 360, so the note label at x 368 sits just to
        // its right.
        info.Controls.Add(UiStyle.MakeFieldLabel("아이디", new Point(22, iy + 4))); _txtId = Field(iy, 180); _txtId.ReadOnly = true; _txtId.TabStop = false; _txtId.BackColor = Color.FromArgb(235, 238, 243); _txtId.ForeColor = Color.FromArgb(110, 115, 125);
        info.Controls.Add(new Label { Text = "(아이디는 변경할 수 없습니다)", Location = new Point(368, iy + 4), AutoSize = true, Font = new Font("맑은 고딕", 8.5f), ForeColor = Color.FromArgb(160, 90, 90) });
        info.Controls.Add(UiStyle.MakeFieldLabel("새 지점명", new Point(620, iy + 4))); _txtBranchName = UiStyle.MakeField(new Point(760, iy), 282);
        _lblNameCheck = new Label { Text = "", Location = new Point(1050, iy + 6), Size = new Size(120, 20), AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("맑은 고딕", 8.5f, FontStyle.Bold) };
        info.Controls.Add(_lblNameCheck);
        // Every edit, including the programmatic fill in LoadInfoAsync, goes through the debounced
        // name check.
        _txtBranchName.TextChanged += (_, _) => QueueBranchNameCheck();
        iy += 44;
        info.Controls.Add(UiStyle.MakeFieldLabel("대표자", new Point(22, iy + 4))); _txtPresident = UiStyle.MakeField(new Point(180, iy), 400);
        info.Controls.Add(UiStyle.MakeFieldLabel("사업자번호", new Point(620, iy + 4))); _txtBizNumber = UiStyle.MakeField(new Point(760, iy), 410);
        iy += 44;
        info.Controls.Add(UiStyle.MakeFieldLabel("휴대폰", new Point(22, iy + 4))); _txtCellPhone = Field(iy, 400);
        int iyEmail = iy; // 이메일 인증 줄은 휴대폰과 한 줄에 둔다
        iy += 44;
        info.Controls.Add(UiStyle.MakeFieldLabel("연락처", new Point(22, iy + 4))); _txtPhone = Field(iy, 400);
        info.Controls.Add(UiStyle.MakeFieldLabel("예금주 생년월일", new Point(620, iy + 4))); _txtBirth = UiStyle.MakeField(new Point(760, iy), 180);
        info.Controls.Add(new Label { Text = "예) 730208", Location = new Point(950, iy + 5), AutoSize = true, ForeColor = Color.Gray, Font = new Font("맑은 고딕", 8.5f) });
        iy += 44;
        // 주소 — 두 줄을 차지한다
        info.Controls.Add(UiStyle.MakeFieldLabel("주소", new Point(22, iy + 4)));
        _txtAddress = new AddressInput(UiStyle.BaseFont) { Parent = info };
        // AddressInput and EmailInput take Parent and place themselves with PlaceRow. Relayout
        // later only moves and widens them and leaves their inner layout to them.
        _txtAddress.PlaceRow(180, iy, 990); iy += 88;
        info.Controls.Add(UiStyle.MakeFieldLabel("이메일", new Point(22, iy + 4)));
        _txtEmail = new EmailInput(UiStyle.BaseFont) { Parent = info };
        _txtEmail.PlaceRow(180, iy, 400);
        info.Controls.Add(UiStyle.MakeFieldLabel("업태/종목", new Point(620, iy + 4))); _txtBizType = UiStyle.MakeField(new Point(760, iy), 410);
        // 이메일 인증 묶음 — 카드 오른쪽, 휴대폰과 한 줄
        _verify = new VerifyBox(_mail, _db, FormMailService.CodePurpose.OwnershipChange, _loginId, true) { Parent = info };
        _verifyLabelW = 140; _verify.LabelWidth = _verifyLabelW;
        _verify.LinkTargets(_txtEmail.ValueBox, _txtCellPhone, "이메일 인증");
        _verify.PlaceRow(620, iyEmail, 550);
        iy += 44; info.Controls.Add(UiStyle.MakeFieldLabel("은행명", new Point(22, iy + 4)));
        _cmbBank = new ComboBox { Location = new Point(180, iy), Width = 220, DropDownStyle = ComboBoxStyle.DropDownList, Font = UiStyle.BaseFont }; _cmbBank.Items.AddRange(BankAccounts.Choices);
        info.Controls.Add(_cmbBank);
        info.Controls.Add(UiStyle.MakeFieldLabel("계좌번호", new Point(424, iy + 4))); _txtAccount = UiStyle.MakeField(new Point(510, iy), 660);
        iy += 44;
        var note = new Label { Text = "세금계산서는 매월 말일에 발행되며, 사업자정보는 발행에 꼭 필요한 정보입니다.  예금주는 기본 대표자명입니다.", Location = new Point(22, iy + 6), AutoSize = true, ForeColor = UiStyle.Accent, Font = UiStyle.BoldFont };
        info.Controls.Add(note);
        // Sizes the card to end 16 below the closing note. Relayout records this height once and
        // restores it on every pass.
        info.Height = note.Bottom + 16;

        // 입력칸을 카드에 붙인다
        info.Controls.Add(_txtId); info.Controls.Add(_txtBranchName); info.Controls.Add(_txtPresident);
        info.Controls.Add(_txtBizNumber); info.Controls.Add(_txtCellPhone); info.Controls.Add(_txtPhone);
        info.Controls.Add(_txtBizType); info.Controls.Add(_txtBirth); info.Controls.Add(_txtAccount);
        _scrollHost.Controls.Add(info);
        // 숫자로만 받는 칸
        UiStyle.DigitsOnly(_txtCellPhone, _txtPhone, _txtBizNumber, _txtBirth, _txtAccount);
        UiStyle.RoundifyFields(info);

        _btnSubmit = UiStyle.MakeCardButton("✔  변경 신청", new Point(446, 856), new Size(170, 54), UiStyle.Accent);
        _btnSubmit.Click += async (_, _) => await SubmitAsync();
        var btnCancel = UiStyle.MakeCardButton("↩  취 소", new Point(632, 856), new Size(162, 54), UiStyle.CancelGray);
        btnCancel.Click += (_, _) => Close();
        CancelButton = btnCancel;
        Controls.Add(_btnSubmit); Controls.Add(btnCancel);
        LayoutAll(terms, info, btnCancel);

        // Stays disabled until LoadInfoAsync gets a record, so a form that could not load data
        // cannot submit.
        _btnSubmit.Enabled = false; // 지점 정보를 DB에서 못 읽으면 저장하지 않도록 막는다
    }

    /// <summary>
    /// 크기가 바뀔 때 스크롤 자리·두 카드·단추줄을 다시 앉힌다.
    /// </summary>
    private void LayoutAll(Panel terms, Panel info, Button btnCancel)
    {
        // (칸, 원래 왼쪽, 원래 폭, 원래 위, 원래 키)
        (Control c, int L, int W, int T, int H)[]? snapTerms = null, snapInfo = null;
        int baseCardW = 0, basePad = 0, baseBtnH = 0, baseTermsH = 0, baseInfoH = 0;
        void Relayout()
        {
            int cw = ClientSize.Width, ch = ClientSize.Height;
            // Skips tiny client sizes (such as while minimized) and any call made before the
            // submit button exists.
            if (cw < 400 || ch < 400 || _btnSubmit is null) return;
            // The first usable pass records the base sizes. It runs after BuildUi, so all controls
            // are already in place.
            if (snapTerms is null)
            {
                snapTerms = CaptureLayout(terms); snapInfo = CaptureLayout(info);
                baseCardW = info.Width; basePad = info.Left; baseBtnH = _btnSubmit.Height;
                baseTermsH = terms.Height; baseInfoH = info.Height;
                // 단추줄 — 원래 자리의 순서(저장 → 취소, 가운데)는 그대로다
                _btnSubmit.BringToFront(); btnCancel.BringToFront();
            }

            // 영역: 제목줄 아래 ~ 단추줄 앞 (그 사이가 스크롤 시트)
            int btnY = ch - basePad - baseBtnH;
            int sY = _bandH + basePad;
            _scrollHost?.SetBounds(0, sY, cw, Math.Max(basePad * 4, btnY - basePad - sY));
            int cardW = (_scrollHost?.ClientSize.Width ?? cw) - basePad * 2; // 스크롤바를 뺀 폭에 맞춘다
            // Scale factor between the current and original inner card widths. With basePad 24 and
            // baseCardW 1192, a cardW of 1048 gives k = 1000/1144 ≈ 0.874.
            float k = (float)(cardW - basePad * 2) / Math.Max(1, baseCardW - basePad * 2);

            terms.Width = cardW; info.Width = cardW;
            void Paste((Control c, int L, int W, int T, int H)[] snap, int pad, float k)
            {
                foreach (var (c, oL, oW, _, _) in snap)
                {
                    // Scales the offset from the left padding. Using the example above, a control
                    // at 760 moves to 24 + round(736 × 0.874) = 667. Labels keep their width;
                    // other controls never shrink below 20.
                    c.Left = pad + (int)Math.Round((oL - pad) * k);
                    if (c is not Label) c.Width = Math.Max(20, (int)Math.Round(oW * k));
                    // 인증 묶음은 라벨 폭도 함께 늘린다
                    if (c is VerifyBox vb) { vb.LabelWidth = Math.Max(40, (int)Math.Round(_verifyLabelW * k)); continue; }
                    if (c is AddressInput or EmailInput) continue; // 주소·이메일 묶음은 자기 배치를 스스로 맡는다
                    // A panel that has children is treated as a rounded box around one inner
                    // control. The last non-panel child is stretched inside a margin of half the
                    // font height (at least 6), and the last child panel is pinned to its right
                    // end.
                    if (c is Panel box && box.Controls.Count > 0)
                    {
                        Control? inner = null; Panel? sw = null;
                        foreach (Control b in box.Controls) { if (b is Panel panel) sw = panel; else inner = b; }
                        if (inner is null) continue;
                        int m = Math.Max(6, inner.Font.Height / 2);
                        inner.Left = m; inner.Width = Math.Max(40, box.Width - m * 2);
                        if (sw is not null) sw.Location = new Point(inner.Right - sw.Width, inner.Top + 1);
                        box.Invalidate();
                    }
                }
            }
            Paste(snapTerms!, basePad, k);
            Paste(snapInfo!, basePad, k);
            terms.Location = new Point(basePad, 0);
            terms.Height = baseTermsH;
            info.Location = new Point(basePad, terms.Bottom + basePad);
            info.Height = baseInfoH;
            // 내용 키가 줄면 스크롤 범위도 줄여야 시트 끝에 빈 스크롤이 남지 않는다
            info.AutoScroll = false;
            if (_scrollHost is not null) _scrollHost.AutoScrollMinSize = new Size(0, info.Bottom + basePad);

            int bw = _btnSubmit.Width, bw2 = btnCancel.Width;
            // Centres the two buttons with a gap of basePad, never closer than basePad to the left
            // edge. With cw 1120, widths 170 and 162 and pad 24, x0 = (1120 − 356)/2 = 382.
            int x0 = Math.Max(basePad, (cw - (bw + basePad + bw2)) / 2);
            _btnSubmit.Location = new Point(x0, btnY);
            btnCancel.Location = new Point(x0 + bw + basePad, btnY);
        }
        Shown += (_, _) => Relayout();
        Resize += (_, _) => Relayout();
    }

    /// <summary>카드 안 칸들의 원래 자리를 적어 둔다 — 제목줄 칸·체크박스·고정 칸은 뺀다</summary>
    internal static (Control c, int L, int W, int T, int H)[] CaptureLayout(Panel p)
    {
        var list = new List<(Control c, int L, int W, int T, int H)>();
        foreach (Control c in p.Controls)
        {
            // Controls above y 30 (the card title row), checkboxes and anything tagged nolayout
            // are left out, so Relayout never moves them.
            if (c.Top >= 30 && c is not CheckBox && c.Tag as string != NoLayoutTag)
                list.Add((c, c.Left, c.Width, c.Top, c.Height));
        }
        return list.ToArray();
    }

    /// <summary>지점명이 바뀌었을 때마다 예약해 둔다 — 450ms 안에 다시 건드리면 새로 센다</summary>
    private void QueueBranchNameCheck()
    {
        // An empty name and the current name both skip the database call. The current-name case
        // shows a neutral label and does not start the timer.
        string name = _txtBranchName.Text.Trim();
        if (name.Length == 0) { ShowNameState("", Color.Gray); return; }
        if (string.Equals(name, _oldBranchName, StringComparison.Ordinal)) { ShowNameState("지금 지점명", Color.FromArgb(110, 115, 125)); return; }
        ShowNameState("확인 중…", Color.FromArgb(110, 115, 125));
        // The timer is created on first use. Stop then Start restarts the 450 ms countdown, so a
        // burst of keystrokes leads to one query. Removing the handler before adding it keeps
        // exactly one subscription.
        _nameCheckTimer ??= new System.Windows.Forms.Timer { Interval = 450 };
        _nameCheckTimer.Stop();
        _nameCheckTimer.Tick -= OnNameCheckTick;
        _nameCheckTimer.Tick += OnNameCheckTick;
        _nameCheckTimer.Start();
    }

    private async void OnNameCheckTick(object? sender, EventArgs e)
    {
        // A WinForms Timer keeps firing, so it is stopped at once to make each queued check run
        // only one time.
        _nameCheckTimer?.Stop();
        string name = _txtBranchName.Text.Trim();
        if (name.Length == 0) return;
        // Numbers this request. Any newer tick raises the counter, so an older reply that arrives
        // late is ignored when its seq no longer matches.
        int seq = ++_nameCheckSeq;
        try
        {
            bool taken = await _db.BranchNameTakenByOtherAsync(name, _loginId);
            if (IsDisposed || seq != _nameCheckSeq) return;
            // Also drops the reply if the text changed while the query ran, even when no new tick
            // has fired yet.
            if (!string.Equals(_txtBranchName.Text.Trim(), name, StringComparison.Ordinal)) return;
            ShowNameState(taken ? "이미 사용 중" : "사용 가능",
                taken ? Color.FromArgb(200, 60, 40) : UiStyle.Success);
        }
        catch
        {
            if (IsDisposed || seq != _nameCheckSeq) return;
            ShowNameState("확인 못 함", Color.FromArgb(235, 150, 30));
        }
    }

    private void ShowNameState(string text, Color ink)
    {
        // Guards against an async reply arriving after the form has been closed.
        if (_lblNameCheck.IsDisposed) return;
        _lblNameCheck.Text = text;
        _lblNameCheck.ForeColor = ink;
    }

    /// <summary>포함된 리소스 문서 읽기 — 없으면 "" 로 돌아간다(화면은 그대로 연다)</summary>
    private static string ReadResourceText(string resourceName)
    {
        try
        {
            using var stream = typeof(OwnershipChangeForm).Assembly.GetManifestResourceStream(resourceName);
            if (stream is null) return "";
            using var sr = new StreamReader(stream);
            return sr.ReadToEnd();
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// 기존 지점 자료 가져오기
    /// </summary>
    private async Task LoadInfoAsync()
    {
        _info = await _db.GetBranchInfoAsync(_loginId);
        if (_info is null)
        {
            _lblBranch.Text = "지점 정보를 불러오지 못했습니다";
            UiStyle.ShowNotice(this, "⚠️", "지점변경신청서", "지점 정보를 DB에서 불러오지 못했습니다.\n네트워크 연결을 확인해주세요.", Color.FromArgb(235, 150, 30));
            return;
        }

        // The old name must be set before the text box is filled. That fill raises TextChanged,
        // which then matches the old name and shows the current-name label instead of starting a
        // check.
        _oldBranchName = _info.BranchName;
        _oldPresident = _info.President;
        _lblBranch.Text = _info.BranchName;
        _txtId.Text = _info.Id;
        _txtBranchName.Text = _info.BranchName;
        _txtPresident.Text = _info.President;
        _txtBizNumber.Text = _info.BusinessNumber;
        _txtCellPhone.Text = _info.CellPhone;
        _txtPhone.Text = _info.Phone;
        _txtAddress.Address = _info.Address;
        _txtEmail.Address = _info.Email;
        _txtBizType.Text = _info.BusinessType;
        _txtBirth.Text = _info.BirthDate;   // 예금주 생년월일
        SetBankAccount(_info.BankAccount);   // 은행명·계좌번호

        // Submission is enabled only after every field has been filled from the record.
        _btnSubmit.Enabled = true;
    }

    /// <summary>한 칸에 합쳐 저장된 계좌 정보를 은행명과 계좌번호로 나눠 넣는다(BankAccounts)</summary>
    private void SetBankAccount(string? value)
    {
        var (bank, account) = BankAccounts.Split(value);
        // Clears the selection first, so an empty bank part never leaves an earlier choice
        // selected.
        _cmbBank.SelectedIndex = -1;
        if (bank.Length > 0) _cmbBank.SelectedItem = bank;
        _txtAccount.Text = account;
    }

    /// <summary>
    /// 변경 신청 — 약관 동의·지점명·은행명·이메일 인증을 확인한 뒤 저장한다.
    /// </summary>
    private async Task SubmitAsync()
    {
        // Nothing can be submitted before data has loaded, and the button is also disabled then.
        if (_info is null) return;

        // All three consents are required. Checking stops at the first failure and puts focus on
        // the field at fault where one applies.
        if (!_chkTerms.Checked || !_chkPrivacy.Checked || !_chkAutoPay.Checked)
        {
            UiStyle.ShowNotice(this, "⚠️", "지점변경신청서", "이용약관에 모두 동의하셔야 합니다.", Color.FromArgb(235, 150, 30));
            return;
        }

        // 새 지점명 — 비었거나 다른 지점이 쓰는 이름이면 막는다 (조회 실패는 통과)
        string newName = _txtBranchName.Text.Trim();
        if (string.IsNullOrWhiteSpace(newName))
        {
            UiStyle.ShowNotice(this, "⚠️", "지점변경신청서", "새 지점명을 입력해주세요.", Color.FromArgb(235, 150, 30));
            _txtBranchName.Focus();
            return;
        }
        // Only a changed name is checked again. If the lookup throws, the name counts as not
        // taken, so a database error does not block submission.
        if (!string.Equals(newName, _oldBranchName, StringComparison.Ordinal))
        {
            bool taken;
            try { taken = await _db.BranchNameTakenByOtherAsync(newName, _loginId); }
            catch { taken = false; }
            if (taken)
            {
                ShowNameState("이미 사용 중", Color.FromArgb(200, 60, 40));
                UiStyle.ShowNotice(this, "⚠️", "지점변경신청서", "이미 사용 중인 지점명입니다.\n다른 이름으로 적어주세요.", Color.FromArgb(235, 150, 30));
                _txtBranchName.Focus();
                return;
            }
        }

        string bankName = _cmbBank.SelectedItem?.ToString() ?? "";
        string bankAcct = _txtAccount.Text.Trim();
        // An account number needs a bank, but an empty account is allowed with or without a bank.
        if (bankAcct.Length > 0 && bankName.Length == 0)
        {
            UiStyle.ShowNotice(this, "⚠️", "지점변경신청서", "은행명을 선택해주세요.", Color.FromArgb(235, 150, 30));
            _cmbBank.Focus();
            return;
        }

        // Email verification comes last, after the cheaper local checks have passed.
        if (!_verify!.RequireVerified(this, "지점변경신청서")) return;

        // The new branch name is not written into _info. It goes to SubmitOwnershipChangeAsync as
        // a separate argument, next to the original name and representative saved at load time.
        _info.President = _txtPresident.Text.Trim();
        _info.BusinessNumber = _txtBizNumber.Text.Trim();
        _info.CellPhone = _txtCellPhone.Text.Trim();
        _info.Phone = _txtPhone.Text.Trim();
        _info.Address = _txtAddress.Address.Trim();
        _info.Email = _txtEmail.Address.Trim();
        _info.BusinessType = _txtBizType.Text.Trim();
        _info.BirthDate = _txtBirth.Text.Trim();
        // Joins the bank and account back into the single stored value, the reverse of Split in
        // SetBankAccount.
        _info.BankAccount = BankAccounts.Join(bankName, bankAcct);

        // Disabled during the save so a second click cannot send the request twice. It is enabled
        // again afterwards, which allows a retry after a failure.
        _btnSubmit.Enabled = false;
        bool ok = await _db.SubmitOwnershipChangeAsync(_oldBranchName ?? "", newName, _oldPresident ?? "", _info);
        _btnSubmit.Enabled = true;

        if (ok)
        {
            UiStyle.ShowNotice(this, "✅", "변경신청 완료", $"변경신청이 완료되었습니다.\n자동이체변경은 15일 정도 소요됩니다.\n기타 문의사항은 문자 [{ContactInfo.Tel}] 로 주시기 바랍니다.", UiStyle.Success);
            Close();
        }
        else
        {
            UiStyle.ShowNotice(this, "❗", "지점변경신청서", "변경신청에 실패했습니다.\n잠시 후 다시 시도해주세요.", Color.FromArgb(216, 67, 21));
        }
    }
}
