/*
 * A borderless Windows Forms card where a branch user edits their contact details and changes
 * their password. The constructor builds every control at fixed coordinates with the two action
 * buttons disabled. When the form is first shown, it loads the branch record by login id, fills
 * the fields and enables the buttons. LayoutAll records margins from that first layout once, then
 * on Shown and every Resize it splits the width between the two cards and places the fields,
 * buttons, tip panel and art area. Saving and changing the password both need a loaded record,
 * disable the buttons around each database call and close the form on success.
 */
using System.Drawing.Drawing2D;
using Dalvavel.Core.Models;
using Dalvavel.Core.Services;

namespace Dalvavel.UI.Forms;

public class UserInfoForm : Form
{
    /// <summary>
    /// Each form instance creates its own DatabaseService and uses it for the load, save, verify
    /// and password update calls.
    /// </summary>
    private readonly DatabaseService _db = new();
    /// <summary>
    /// Used to look up the branch record and passed to every open MainForm after a successful
    /// password change.
    /// </summary>
    private readonly string _loginId;
    /// <summary>
    /// When true, only the bottom corners are rounded and ApplyCardChrome gets false for its close,
    /// full-surface and frame flags.
    /// </summary>
    private readonly bool _embedded;
    /// <summary>
    /// Stays null until LoadInfoAsync succeeds, and both SaveInfoAsync and ChangePasswordAsync
    /// return at once while it is null. SaveInfoAsync writes the edited values into this object
    /// before the database call, so a failed save still leaves them here.
    /// </summary>
    private BranchInfo? _info;

    /// <summary>
    /// All controls are assigned in BuildUi, which the constructor calls, so null! only silences
    /// the nullable warning.
    /// </summary>
    private Label _lblBranch = null!;
    private TextBox _txtPresident = null!, _txtBizNumber = null!, _txtCellPhone = null!, _txtPhone = null!;
    private EmailInput _txtEmail = null!;
    private AddressInput _txtAddress = null!;
    private TextBox _txtOldPass = null!, _txtNewPass = null!, _txtNewPass2 = null!;
    // 새 비밀번호 확인 표시(일치/불일치)
    private Label _lblPassMatch = null!;
    private Button _btnSave = null!, _btnChangePass = null!;
    private Panel _art = null!;
    private Panel _passTip = null!;

    // 처음 배치에서 읽어 둔 여백·간격 — 창 크기가 바뀌어도 같은 비율로 다시 배치한다
    private bool _metricsRead;
    /// <summary>
    /// Filled by the first Relayout pass from the fixed BuildUi coordinates and never re-read after
    /// that.
    /// </summary>
    private int _mPad, _mTop, _mCardH, _mGap;
    private int _mInfoFx, _mInfoRight, _mPassFx, _mPassRight;
    /// <summary>
    /// _mTipX is the tip panel's original left offset, and Relayout also uses it as the gap above,
    /// below and beside the tip panel.
    /// </summary>
    private int _mBtnH, _mTipX;

    /// <summary>
    /// The database load waits for Shown so the window appears first, and until then
    /// SetInputsEnabled(false) keeps save and change unavailable.
    /// </summary>
    public UserInfoForm(string loginId, bool embedded = false)
    {
        _loginId = loginId;
        _embedded = embedded;
        BuildUi();
        Shown += async (_, _) => await LoadInfoAsync();
    }

    /// <summary>
    /// Invoked on each paint of the art panel with that panel's client size; when null, the panel
    /// shows only its white background.
    /// </summary>
    public Action<Graphics, Size>? ArtPainter { get; set; }

    /// <summary>
    /// Gives callers the art panel itself, for example to invalidate it after changing ArtPainter.
    /// </summary>
    public Control ArtSurface => _art;

    /// <summary>
    /// The absolute positions below fit the 1120×852 client size, and the first Relayout reads them
    /// as the pattern for every later layout, so moving them changes the resized proportions too.
    /// </summary>
    private void BuildUi()
    {
        Text = "맵토리 사용자정보수정";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1120, 852);
        BackColor = Color.White;
        ShowInTaskbar = false;
        Font = UiStyle.BaseFont;
        // KeyPreview lets the form's KeyDown see Escape even while a text box has focus.
        KeyPreview = true;
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };

        // 삽입형일 때는 아래 모서리만 둥글게
        GraphicsPath ShapePath(int w, int h) => _embedded
            ? UiStyle.RoundedRectBottomOnly(new Rectangle(0, 0, w, h), 16)
            : UiStyle.RoundedRect(new Rectangle(0, 0, w, h), 16);

        // A Region does not follow size changes, so Load and Resize both rebuild it from the
        // current Width and Height.
        void ApplyShape()
        {
            using var path = ShapePath(Width, Height);
            Region = new Region(path);
        }

        // 둥근 모서리 + 테두리
        Load += (_, _) => ApplyShape();
        Resize += (_, _) => { ApplyShape(); Invalidate(); };
        Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The path is one pixel smaller than the form so the 1.5-pixel border stays inside the
            // clipped region.
            using var p = ShapePath(Width - 1, Height - 1);
            using var pen = new Pen(Color.FromArgb(205, 214, 228), 1.5f);
            e.Graphics.DrawPath(pen, p);
        };

        // The returned contentTop is the first free y below the card header and positions the
        // branch label.
        int contentTop = UiStyle.ApplyCardChrome(this, "👤", "사용자정보수정",
                                                 showClose: !_embedded, fullSurface: !_embedded,
                                                 showArt: false, showFrame: !_embedded);

        _lblBranch = new Label { Text = "지점 정보를 불러오는 중...", Font = new Font("맑은 고딕", 15f, FontStyle.Bold), ForeColor = Color.FromArgb(0, 64, 128), Location = new Point(28, contentTop + 10), AutoSize = true };
        // Overrides the Location in the initializer, so the label ends up 16 pixels below
        // contentTop.
        _lblBranch.Location = new Point(28, contentTop + 16);
        Controls.Add(_lblBranch);

        // Rows start at y 56 and step by 48, so the sixth row (address) sits at 296, which is why
        // the panel gains 48 pixels at the end.
        var panelInfo = UiStyle.MakeSectionPanel("회원정보", new Point(24, 124), new Size(560, 356), "👤");
        int yInfo = 56;
        panelInfo.Controls.Add(UiStyle.MakeFieldLabel("대표자명", new Point(22, yInfo + 4)));
        _txtPresident = UiStyle.MakeField(new Point(150, yInfo), 388);
        yInfo += 48;
        panelInfo.Controls.Add(UiStyle.MakeFieldLabel("사업자번호", new Point(22, yInfo + 4)));
        _txtBizNumber = UiStyle.MakeField(new Point(150, yInfo), 388);
        yInfo += 48;
        panelInfo.Controls.Add(UiStyle.MakeFieldLabel("휴대폰", new Point(22, yInfo + 4)));
        _txtCellPhone = UiStyle.MakeField(new Point(150, yInfo), 388);
        yInfo += 48;
        panelInfo.Controls.Add(UiStyle.MakeFieldLabel("전화번호", new Point(22, yInfo + 4)));
        _txtPhone = UiStyle.MakeField(new Point(150, yInfo), 388);
        yInfo += 48;
        panelInfo.Controls.Add(UiStyle.MakeFieldLabel("이메일", new Point(22, yInfo + 4)));
        // The email and address inputs are placed with PlaceRow, and Relayout later resizes them
        // with SetBounds, not StretchField.
        _txtEmail = new EmailInput(UiStyle.BaseFont) { Parent = panelInfo };
        _txtEmail.PlaceRow(150, yInfo, 388);
        yInfo += 48;
        panelInfo.Controls.Add(UiStyle.MakeFieldLabel("주소", new Point(22, yInfo + 4)));
        _txtAddress = new AddressInput(UiStyle.BaseFont) { Parent = panelInfo };
        _txtAddress.PlaceRow(150, yInfo, 388);
        // Grows the info card from 356 to 404, and Relayout takes this height as the minimum card
        // height.
        panelInfo.Height += 48;
        panelInfo.Controls.Add(_txtPresident);
        panelInfo.Controls.Add(_txtBizNumber);
        panelInfo.Controls.Add(_txtCellPhone);
        panelInfo.Controls.Add(_txtPhone);
        Controls.Add(panelInfo);

        var panelPass = UiStyle.MakeSectionPanel("비밀번호 변경", new Point(600, 124), new Size(496, 356), "🔒");
        int yPass = 56;
        panelPass.Controls.Add(UiStyle.MakeFieldLabel("이전 비밀번호", new Point(22, yPass + 4)));
        _txtOldPass = UiStyle.MakeField(new Point(160, yPass), 316);
        _txtOldPass.UseSystemPasswordChar = true;
        yPass += 48;
        panelPass.Controls.Add(UiStyle.MakeFieldLabel("새 비밀번호", new Point(22, yPass + 4)));
        _txtNewPass = UiStyle.MakeField(new Point(160, yPass), 316);
        _txtNewPass.UseSystemPasswordChar = true;
        yPass += 48;
        panelPass.Controls.Add(UiStyle.MakeFieldLabel("비밀번호 확인", new Point(22, yPass + 4)));
        _txtNewPass2 = UiStyle.MakeField(new Point(160, yPass), 316);
        _txtNewPass2.UseSystemPasswordChar = true;
        // 새 비밀번호 두 칸의 일치 여부를 바로 표시
        _lblPassMatch = new Label { Text = "", AutoSize = true, BackColor = Color.Transparent,
            Font = new Font("맑은 고딕", 9f, FontStyle.Bold),
            Location = new Point(486, yPass + 4) };
        // The starting x of 486 is past the confirm field's right edge (160 + 316 = 476), and
        // Relayout later moves the label beside the field's host.
        panelPass.Controls.Add(_lblPassMatch);
        // Both boxes trigger the check, so editing either the new password or its confirmation
        // refreshes the label.
        _txtNewPass.TextChanged += (_, _) => UpdatePassMatch();
        _txtNewPass2.TextChanged += (_, _) => UpdatePassMatch();
        // Placed one row below the confirm field plus 6 pixels: y = 56 + 96 + 54 = 206.
        _btnChangePass = UiStyle.MakeCardButton("비밀번호 변경", new Point(160, yPass + 48 + 6), new Size(200, 46), Color.FromArgb(52, 108, 178));
        _btnChangePass.Click += async (_, _) => await ChangePasswordAsync();
        panelPass.Controls.Add(_btnChangePass);
        panelPass.Controls.Add(_txtOldPass);
        panelPass.Controls.Add(_txtNewPass);
        panelPass.Controls.Add(_txtNewPass2);

        // 빈 자리는 비밀번호 변경 안내
        string[] passTips =
        {
            "새 비밀번호 두 칸을 똑같이 입력해 주세요.",
            "이전과 같은 비밀번호로는 바꿀 수 없습니다.",
            "이 버튼만 누르면 바로 바뀝니다."
        };
        // These bounds are only a starting point, because Relayout places the tip panel below the
        // change button and sizes it to the card.
        _passTip = new Panel { Location = new Point(22, 250), Size = new Size(452, 96), BackColor = Color.White };
        // Draws a rounded box with a title and one line per tip, creating and disposing the fonts
        // on every paint. Each tip moves down by the tip font's height plus 4 pixels.
        _passTip.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var path = UiStyle.RoundedRect(new Rectangle(0, 0, _passTip.Width - 1, _passTip.Height - 1), 10);
            using var fill = new SolidBrush(Color.FromArgb(243, 248, 254));
            using var border = new Pen(Color.FromArgb(214, 230, 246));
            g.FillPath(fill, path);
            g.DrawPath(border, path);
            using var titleFont = new Font("맑은 고딕", 9f, FontStyle.Bold);
            using var tipFont = new Font("맑은 고딕", 8.5f);
            using var emojiFont = new Font("Segoe UI Emoji", 9f);
            int x = 14;
            int y = 10;
            var titleColor = Color.FromArgb(30, 86, 160);
            TextRenderer.DrawText(g, "🔒", emojiFont, new Point(x, y), titleColor);
            // The emoji font's height plus 4 is used as the emoji's width, so the title starts
            // just after the lock glyph.
            TextRenderer.DrawText(g, "비밀번호를 바꾸실 때", titleFont, new Point(x + emojiFont.Height + 4, y), titleColor);
            y += titleFont.Height + 8;
            foreach (var tip in passTips)
            {
                TextRenderer.DrawText(g, "·  " + tip, tipFont, new Point(x + 3, y), Color.FromArgb(88, 100, 118));
                y += tipFont.Height + 4;
            }
        };
        panelPass.Controls.Add(_passTip);
        Controls.Add(panelPass);

        // Runs after every text box is already inside its section panel; Relayout then finds each
        // field's container through FieldHost.
        UiStyle.RoundifyFields(panelInfo);
        UiStyle.RoundifyFields(panelPass);
        UiStyle.AttachPasswordEye(_txtOldPass);
        UiStyle.AttachPasswordEye(_txtNewPass);
        UiStyle.AttachPasswordEye(_txtNewPass2);

        // Relayout recomputes both button positions from the window size and keeps only the button
        // sizes.
        int yButtons = 504;
        int btnSaveX = 386;
        int btnCloseX = 572;
        _btnSave = UiStyle.MakeCardButton("✔  정보 수정", new Point(btnSaveX, yButtons), new Size(170, 54), UiStyle.Accent);
        _btnSave.Click += async (_, _) => await SaveInfoAsync();
        var btnClose = UiStyle.MakeCardButton("↩  닫 기", new Point(btnCloseX, yButtons), new Size(162, 54), UiStyle.CancelGray);
        btnClose.Click += (_, _) => Close();
        // Escape already closes the form through KeyDown, and CancelButton also maps Escape to
        // this button's Click.
        CancelButton = btnClose;
        Controls.Add(_btnSave);
        Controls.Add(btnClose);

        // 카드 아래 빈 자리 — 그림은 ArtPainter 가 그린다
        _art = new Panel { BackColor = Color.White, Visible = false };
        // The panel stays hidden until Relayout finds at least 100 pixels between the cards and
        // the buttons.
        _art.Paint += (_, e) => ArtPainter?.Invoke(e.Graphics, _art.ClientSize);
        Controls.Add(_art);

        // Only hooks Shown and Resize, so no relayout happens until the form is shown.
        LayoutAll(panelInfo, panelPass, btnClose);

        // Re-enabled only by a successful LoadInfoAsync.
        SetInputsEnabled(false);
    }

    /// <summary>
    /// Relayout runs on Shown and on every Resize, and it reads the metric fields once, on its
    /// first complete pass.
    /// </summary>
    private void LayoutAll(Panel info, Panel pass, Button btnClose)
    {
        void Relayout()
        {
            int width = ClientSize.Width;
            int height = ClientSize.Height;
            // Skips windows smaller than 300 in either direction and any call made before the save
            // button exists.
            if (width < 300 || height < 300 || _btnSave == null) return;

            // At the BuildUi coordinates this gives a pad of 24, a top of 124, a card height of
            // 404 and a gap of max(12, 600 − 584) = 16. The field offsets come from each field's
            // host panel, and the literals are used only when FieldHost returns null.
            if (!_metricsRead)
            {
                _mPad = info.Left;
                _mTop = info.Top;
                _mCardH = info.Height;
                _mGap = Math.Max(12, pass.Left - info.Right);
                _mInfoFx = FieldHost(_txtPresident)?.Left ?? 150;
                _mInfoRight = info.Width - (FieldHost(_txtPresident)?.Right ?? 538);
                _mPassFx = FieldHost(_txtOldPass)?.Left ?? 160;
                _mPassRight = pass.Width - (FieldHost(_txtOldPass)?.Right ?? 476);
                _mBtnH = _btnSave.Height;
                _mTipX = _passTip?.Left ?? 22;
                _metricsRead = true;
            }

            // 두 카드가 가로를 58:42 로 나눈다
            int available = width - _mPad * 2 - _mGap;
            // For a width of 1120: available = 1120 − 48 − 16 = 1056, infoWidth = round(612.48) =
            // 612, and passWidth = 444.
            int infoWidth = (int)Math.Round(available * 0.58);
            int passWidth = available - infoWidth;
            // The tip panel starts one _mTipX gap below the change button, and it needs at least
            // six lines of the form font.
            int tipTop = (_btnChangePass?.Bottom ?? 0) + _mTipX;
            int tipMinHeight = Font.Height * 6;
            // Cards never get shorter than the first-layout height, and they grow when the tip
            // panel would not fit below the change button.
            int cardHeight = Math.Max(_mCardH, tipTop + tipMinHeight + _mTipX);
            info.SetBounds(_mPad, _mTop, infoWidth, cardHeight);
            pass.SetBounds(_mPad + infoWidth + _mGap, _mTop, passWidth, cardHeight);

            // With a host left of 150 and a right margin of 22, a 612-wide card gives 440-pixel
            // fields.
            int infoField = infoWidth - _mInfoFx - _mInfoRight;
            StretchField(_txtPresident, infoField);
            StretchField(_txtBizNumber, infoField);
            StretchField(_txtCellPhone, infoField);
            StretchField(_txtPhone, infoField);
            _txtEmail.SetBounds(_mInfoFx, _txtEmail.Top, infoField, _txtEmail.Height);
            _txtAddress.SetBounds(_mInfoFx, _txtAddress.Top, infoField, _txtAddress.Height);

            // 비밀번호 칸 오른쪽에는 일치 표시 자리를 남긴다
            int passField = passWidth - _mPassFx - _mPassRight - Font.Height * 4;
            StretchField(_txtOldPass, passField);
            StretchField(_txtNewPass, passField);
            StretchField(_txtNewPass2, passField);
            var confirmHost = FieldHost(_txtNewPass2);
            if (confirmHost != null && _lblPassMatch != null)
            {
                // Half a font height right of the confirm field's host, and vertically centered on
                // that host.
                _lblPassMatch.Location = new Point(confirmHost.Right + Font.Height / 2,
                                                   confirmHost.Top + (confirmHost.Height - _lblPassMatch.Height) / 2);
            }
            if (_btnChangePass != null)
            {
                _btnChangePass.Left = _mPassFx;
                // Never narrower than six font heights, even when passField is smaller.
                _btnChangePass.Width = Math.Max(Font.Height * 6, passField);
            }

            if (_passTip != null && _btnChangePass != null)
            {
                // The space left in the card below tipTop, minus the bottom gap.
                int tipHeight = cardHeight - tipTop - _mTipX;
                _passTip.Visible = tipHeight >= tipMinHeight - Font.Height;
                if (_passTip.Visible)
                {
                    _passTip.SetBounds(_mTipX, tipTop, Math.Max(120, passWidth - _mTipX * 2), tipHeight);
                    _passTip.Invalidate();
                }
            }

            // Buttons sit one pad above the bottom edge, centered as a pair with _mGap between
            // them and never left of the pad. At width 1120 with widths 170 and 162, this gives
            // (1120 − 348) / 2 = 386 and a close button at 572, which matches BuildUi.
            int buttonTop = height - _mPad - _mBtnH;
            int saveWidth = _btnSave.Width;
            int closeWidth = btnClose.Width;
            int buttonLeft = Math.Max(_mPad, (width - (saveWidth + _mGap + closeWidth)) / 2);
            _btnSave.Location = new Point(buttonLeft, buttonTop);
            btnClose.Location = new Point(buttonLeft + saveWidth + _mGap, buttonTop);

            // The art area fills the full inner width between the cards and the buttons, with one
            // gap on each side.
            int artTop = _mTop + cardHeight + _mGap;
            int artHeight = buttonTop - _mGap - artTop;
            bool showArt = _art != null && artHeight >= 100;
            if (_art != null) _art.Visible = showArt;
            if (showArt)
            {
                _art!.SetBounds(_mPad, artTop, width - _mPad * 2, artHeight);
                // The clip region is rebuilt at each size so the corners stay rounded at 16
                // pixels.
                using var path = UiStyle.RoundedRect(new Rectangle(0, 0, _art.Width, _art.Height), 16);
                _art.Region = new Region(path);
                _art.Invalidate();
            }
        }

        Shown += (_, _) => Relayout();
        Resize += (_, _) => Relayout();
    }

    /// <summary>
    /// An empty confirm box clears the label. Otherwise exact, case-sensitive string equality picks
    /// a green match or a red mismatch.
    /// </summary>
    private void UpdatePassMatch()
    {
        if (_lblPassMatch == null) return;
        string newPass = _txtNewPass.Text;
        string confirm = _txtNewPass2.Text;
        if (confirm.Length == 0)
        {
            _lblPassMatch.Text = "";
            return;
        }
        bool same = newPass == confirm;
        _lblPassMatch.Text = same ? "✔ 일치" : "✖ 불일치";
        _lblPassMatch.ForeColor = same ? Color.FromArgb(22, 130, 70) : Color.FromArgb(200, 50, 45);
    }

    // 둥근 입력칸을 감싼 패널 — 없으면 null
    private static Panel? FieldHost(Control? field)
    {
        // Returns the parent only when it is a Panel that still lists the field among its
        // controls. Otherwise it returns null, and callers fall back to literals or skip the
        // field.
        if (field?.Parent is not Panel host || !host.Controls.Contains(field)) return null;
        return host;
    }

    private static void StretchField(Control? field, int width)
    {
        var host = FieldHost(field);
        // Widths under 60 are ignored, leaving the host and field at their current size.
        if (host == null || field == null || width < 60) return;
        host.Width = width;
        // For a width of 440 and a font height of 16, the inset is max(6, 8) = 8 and the field
        // becomes 424 wide inside its host.
        int inset = Math.Max(6, field.Font.Height / 2);
        field.Left = inset;
        field.Width = Math.Max(40, width - inset * 2);
        host.Invalidate();
    }

    /// <summary>
    /// Only the two action buttons change, so the text boxes stay editable while a database call is
    /// running.
    /// </summary>
    private void SetInputsEnabled(bool enabled)
    {
        _btnSave.Enabled = enabled;
        _btnChangePass.Enabled = enabled;
    }

    private async Task LoadInfoAsync()
    {
        // A null result leaves both buttons disabled, so nothing can be saved or changed on this
        // form.
        _info = await _db.GetBranchInfoAsync(_loginId);
        if (_info == null)
        {
            _lblBranch.Text = "지점 정보를 불러오지 못했습니다";
            UiStyle.ShowNotice(this, "⚠️", "사용자정보수정",
                "지점 정보를 DB에서 불러오지 못했습니다.\n네트워크 연결을 확인해주세요.",
                Color.FromArgb(235, 150, 30));
            return;
        }

        _lblBranch.Text = _info.BranchName;
        Text = _info.BranchName + " 사용자정보수정";
        _txtPresident.Text = _info.President;
        _txtBizNumber.Text = _info.BusinessNumber;
        _txtCellPhone.Text = _info.CellPhone;
        _txtPhone.Text = _info.Phone;
        // Email and address go through their Address properties rather than Text.
        _txtEmail.Address = _info.Email;
        _txtAddress.Address = _info.Address;
        SetInputsEnabled(true);
    }

    /// <summary>
    /// All six values are required, and whitespace-only input counts as empty. Values are trimmed
    /// only when copied into _info, not in the text boxes.
    /// </summary>
    private async Task SaveInfoAsync()
    {
        if (_info == null) return;

        if (string.IsNullOrWhiteSpace(_txtPresident.Text) ||
            string.IsNullOrWhiteSpace(_txtBizNumber.Text) ||
            string.IsNullOrWhiteSpace(_txtCellPhone.Text) ||
            string.IsNullOrWhiteSpace(_txtPhone.Text) ||
            string.IsNullOrWhiteSpace(_txtEmail.Address) ||
            string.IsNullOrWhiteSpace(_txtAddress.Address))
        {
            UiStyle.ShowNotice(this, "⚠️", "사용자정보수정", "모든 정보를 입력해주세요.",
                Color.FromArgb(235, 150, 30));
            return;
        }

        _info.President = _txtPresident.Text.Trim();
        _info.BusinessNumber = _txtBizNumber.Text.Trim();
        _info.CellPhone = _txtCellPhone.Text.Trim();
        _info.Phone = _txtPhone.Text.Trim();
        _info.Email = _txtEmail.Address.Trim();
        _info.Address = _txtAddress.Address.Trim();

        // Disabling around the await keeps a second click from starting another update while this
        // one runs.
        SetInputsEnabled(false);
        bool saved = await _db.UpdateBranchUserInfoAsync(_info);
        SetInputsEnabled(true);

        if (saved)
        {
            UiStyle.ShowNotice(this, "✅", "수정 완료", "모든 정보가 성공적으로 수정되었습니다.", UiStyle.Success);
            Close();
        }
        else
        {
            UiStyle.ShowNotice(this, "❗", "사용자정보수정",
                "정보 수정에 실패했습니다.\n잠시 후 다시 시도해주세요.",
                Color.FromArgb(216, 67, 21));
        }
    }

    /// <summary>
    /// Checks run in this order: new password and confirmation not empty, the two match, the old
    /// password verifies against the database, the new one differs from the old, and only then the
    /// update. The old password box may be empty; it is passed to verification as is.
    /// </summary>
    private async Task ChangePasswordAsync()
    {
        if (_info == null) return;

        string oldPass = _txtOldPass.Text;
        string newPass = _txtNewPass.Text;
        string confirm = _txtNewPass2.Text;

        if (string.IsNullOrEmpty(newPass) || string.IsNullOrEmpty(confirm))
        {
            UiStyle.ShowNotice(this, "⚠️", "비밀번호 변경", "변경할 패스워드를 입력해주세요.",
                Color.FromArgb(235, 150, 30));
            _txtNewPass.Focus();
            return;
        }
        if (newPass != confirm)
        {
            UiStyle.ShowNotice(this, "⚠️", "비밀번호 변경",
                "새 비밀번호 두 칸이 서로 다릅니다.\n정확히 입력하세요.",
                Color.FromArgb(235, 150, 30));
            // Only the confirmation is cleared, so the user retypes it against the kept new
            // password.
            _txtNewPass2.Clear();
            _txtNewPass2.Focus();
            return;
        }

        SetInputsEnabled(false);
        bool verified = await _db.VerifyBranchPasswordAsync(_info.Id, oldPass);
        // Only computed as true after verification, so the same-as-old message is never shown for
        // a wrong old password.
        bool sameAsOld = verified && oldPass == newPass;
        SetInputsEnabled(true);

        if (!verified)
        {
            UiStyle.ShowNotice(this, "⚠️", "비밀번호 변경",
                "이전 패스워드가 틀립니다.\n확인하시고 다시 입력하세요.",
                Color.FromArgb(235, 150, 30));
            _txtOldPass.Clear();
            _txtOldPass.Focus();
            return;
        }
        if (sameAsOld)
        {
            UiStyle.ShowNotice(this, "⚠️", "비밀번호 변경",
                "변경할 패스워드가 이전 패스워드와 동일합니다.",
                Color.FromArgb(235, 150, 30));
            _txtNewPass.Focus();
            return;
        }

        SetInputsEnabled(false);
        bool changed = await _db.UpdateBranchPasswordAsync(_info.Id, newPass);
        SetInputsEnabled(true);

        if (changed)
        {
            // Keeps the loaded record in step with the database, and each open MainForm is then
            // told about the change for this login id.
            _info.Password = newPass;
            // 저장된 로그인 정보를 쓰는 메인 창에 알린다
            foreach (var main in Application.OpenForms.OfType<MainForm>())
                main.ApplyPasswordChanged(_loginId);
            // All three password boxes are cleared before the success notice and Close.
            _txtOldPass.Clear();
            _txtNewPass.Clear();
            _txtNewPass2.Clear();
            UiStyle.ShowNotice(this, "✅", "비밀번호 변경 완료",
                "비밀번호가 변경되었습니다.\n\n저장해 두었던 비밀번호는 지웠습니다.\n다음 로그인 때 새 비밀번호를 넣어 주세요.",
                UiStyle.Success);
            Close();
        }
        else
        {
            UiStyle.ShowNotice(this, "❗", "비밀번호 변경",
                "비밀번호 변경에 실패했습니다.\n잠시 후 다시 시도해주세요.",
                Color.FromArgb(216, 67, 21));
        }
    }
}
