/*
 * Builds the screen where a signed-in account turns on or off a second login check with six-digit
 * time-based codes, and clears the PCs it has remembered. The constructor lays out the controls
 * top to bottom using a running y offset, and loads state once a window handle exists. A secret,
 * either newly made or pasted in, waits in _pendingSecret and is shown as grouped text and a QR
 * code. It is saved only after a code from the phone checks out against the server's clock.
 * Turning on, turning off and forgetting PCs each clear the remembered PCs or write a log entry,
 * then redraw the state.
 */
using QRCoder;
using System;
using System.Linq;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;

namespace Dalvavel.Admin;

/// <summary>
/// 관리자 프로그램 → 내 정보 → 여기서 다루는 묶음.
/// 로그인 2차 확인(6자리 OTP) 을 켜고 끈다.
///
/// - "열쇠" 는 Google OTP 앱에 넣는 글자(base32).
///   구글/네이버 문자 인증을 대행하지 않는다 — 수신 경로·요금·KISA52 와 무관하고,
///   나중에 가비아 웹 패널을 붙여도 같은 계정으로 그대로 이어진다.
/// - 만들 때 보여주는 비상 코드는 그 자리에서만 보인다. 저장하지 않고 해시만 둔다.
/// </summary>
public sealed class OtpSetupPanel : UserControl
{
    private readonly string _myId;
    /// <summary>
    /// Used with _myId for the remembered-PC count, for clearing remembered PCs, and for the log
    /// entries. The value "app" also picks the wording of the log note.
    /// </summary>
    private readonly string _place;   // 보기 이력·"기억" 표를 어느 쪽 것으로 할지 ("admin"/"app")

    // ① 단위 픽셀로 두면 125% 비율에서 열쇠 두 줄·안내 줄이 겹쳤다(카드 불가침률 #3).
    private int S(int v) => (int)(v * this.CurrentDpi / 96f);
    private readonly OtpAccountService _otp = new();
    private readonly DatabaseService _db = new();

    private readonly Label _lblState = new();
    private readonly Label _lblKey   = new();
    private readonly Label _lblHelp  = new();
    private readonly TextBox _txtCode   = new();
    private readonly TextBox _txtBackup = new();
    private readonly Label _lblMsg  = new();
    private readonly PictureBox _qr = new();
    private readonly Label _lblQrCap = new();

    private readonly Button _btnMake;
    private readonly Button _btnConfirm;
    private readonly Button _btnOff;
    private readonly Button _btnForget;
    private readonly Button _btnPaste;     // 쓰던 열쇠(웹·가비아 등) 넣기
    private readonly Button _btnUseKey;
    private readonly TextBox _txtKeyIn = new();
    /// <summary>
    /// The wrapper that RoundField puts around _txtKeyIn. It is stored from Parent so that showing
    /// or hiding the paste box toggles the border along with the text box.
    /// </summary>
    private Control _keyInHost;            // UiStyle.RoundField 의 테두리 판

    /// <summary>
    /// An empty string means no setup is in progress. ConfirmAsync refuses to run while it is
    /// empty, and RefreshStateAsync clears the key, QR and code box only while it is empty.
    /// </summary>
    private string _pendingSecret = "";    // 만든 열쇠 — 확인하기 전까지는 계정에 들어가지 않는다

    public OtpSetupPanel(string myId, string place = "admin")
    {
        _myId = myId ?? "";
        _place = place;
        BackColor = Color.White;
        // A layout cursor. Each row adds its height plus a gap, so moving or resizing one row
        // shifts every row below it.
        int y = S(12);

        Controls.Add(new Label { Text = "휴대폰 구글 OTP(Authenticator)", Location = new Point(S(16), y), AutoSize = true,
            Font = new Font("맑은 고딕", 12f, FontStyle.Bold), ForeColor = Color.FromArgb(30, 45, 80) });
        y += S(30);

        _lblState.Location = new Point(S(16), y); _lblState.Size = new Size(S(330), S(52));
        _lblState.Font = new Font("맑은 고딕", 10f);
        _lblState.ForeColor = Color.FromArgb(70, 80, 95);
        Controls.Add(_lblState);
        y += S(58);

        // 만들기 / 끄기
        _btnMake = UiStyle.MakeCardButton("열쇠 만들기", new Point(S(16), y), new Size(S(150), S(40)), UiStyle.Accent);
        _btnMake.Click += async (_, _) => await MakeAsync();
        Controls.Add(_btnMake);

        _btnOff = UiStyle.MakeCardButton("끄기", new Point(S(176), y), new Size(S(170), S(40)), UiStyle.Danger);
        _btnOff.Click += async (_, _) => await TurnOffAsync();
        Controls.Add(_btnOff);
        y += S(46);

        // 쓰던 열쇠 넣기 — 매장에서 웹(가비아) 등으로 이미 OTP 를 쓰던 경우.
        // 새로 만들며 기존 열쇠를 날리지 않게 하려면 여기서 이어 받아야 한다.
        _btnPaste = UiStyle.MakeCardButton("쓰던 열쇠 넣기", new Point(S(16), y), new Size(S(160), S(36)), Color.FromArgb(110, 120, 135));
        _btnPaste.Click += (_, _) => ShowKeyInput();
        Controls.Add(_btnPaste);

        _btnForget = UiStyle.MakeCardButton("기억한 PC 지우기", new Point(S(186), y), new Size(S(160), S(36)), Color.FromArgb(110, 120, 135));
        _btnForget.Click += async (_, _) => await ForgetAsync();
        Controls.Add(_btnForget);
        y += S(44);

        _txtKeyIn.Font = new Font("Consolas", 11f);
        _txtKeyIn.CharacterCasing = CharacterCasing.Upper;
        _txtKeyIn.Visible = false;
        Controls.Add(UiStyle.RoundField(_txtKeyIn, new Point(S(16), y), new Size(S(210), S(36)),
            background: Color.White, radius: 9));
        // RoundField adds the wrapper rather than the text box, so the wrapper has to be hidden
        // too, or an empty border would show.
        _txtKeyIn.Parent!.Visible = false;
        _keyInHost = _txtKeyIn.Parent!;

        _btnUseKey = UiStyle.MakeCardButton("이 열쇠 쓰기", new Point(S(234), y), new Size(S(112), S(36)), UiStyle.Accent);
        _btnUseKey.Click += (_, _) => UsePastedKey();
        _btnUseKey.Visible = false;
        Controls.Add(_btnUseKey);

        // Sits at the same y as the pasted-key row. The two never show together, because
        // ShowKeyInput hides this label and HideKeyInput brings it back.
        _lblHelp.Location = new Point(S(16), y); _lblHelp.Size = new Size(S(330), S(104));
        _lblHelp.Font = new Font("맑은 고딕", 9.5f);
        _lblHelp.ForeColor = Color.FromArgb(110, 120, 135);
        Controls.Add(_lblHelp);
        y += S(110);

        _lblKey.Location = new Point(S(16), y); _lblKey.Size = new Size(S(330), S(52));
        _lblKey.Font = new Font("Consolas", 13f, FontStyle.Bold);
        _lblKey.ForeColor = Color.FromArgb(30, 45, 80);
        _lblKey.TextAlign = ContentAlignment.MiddleCenter;
        Controls.Add(_lblKey);
        y += S(58);

        Controls.Add(new Label { Text = "앱에 뜬 6자리", Location = new Point(S(16), y + S(9)), AutoSize = true,
            Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold), ForeColor = Color.FromArgb(60, 70, 85) });
        _txtCode.Font = new Font("맑은 고딕", 13f);
        _txtCode.TextAlign = HorizontalAlignment.Center;
        _txtCode.MaxLength = 14;   // 기억 안 하기를 켜면 코드와 한 칸 띄어 붙인다(NNNNNN S)
        Controls.Add(UiStyle.RoundField(_txtCode, new Point(S(112), y), new Size(S(110), S(38)), background: Color.White, radius: 9));

        _btnConfirm = UiStyle.MakeCardButton("확인하고 켜기", new Point(S(230), y), new Size(S(116), S(38)), UiStyle.Accent);
        _btnConfirm.Click += async (_, _) => await ConfirmAsync();
        Controls.Add(_btnConfirm);
        y += S(46);

        _lblMsg.Location = new Point(S(16), y); _lblMsg.Size = new Size(S(330), S(40));
        _lblMsg.Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold);
        Controls.Add(_lblMsg);
        y += S(46);

        Controls.Add(new Label { Text = "비상 코드 (한 번 쓰면 사라진다)", Location = new Point(S(16), y), AutoSize = true,
            Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold), ForeColor = Color.FromArgb(60, 70, 85) });
        y += S(24);
        _txtBackup.Location = new Point(S(16), y); _txtBackup.Size = new Size(S(330), S(250));
        _txtBackup.Multiline = true; _txtBackup.ReadOnly = true; _txtBackup.WordWrap = false; _txtBackup.ScrollBars = ScrollBars.Vertical;
        _txtBackup.Font = new Font("Consolas", 12f); _txtBackup.BackColor = Color.FromArgb(255, 251, 230);
        _txtBackup.BorderStyle = BorderStyle.FixedSingle;
        Controls.Add(_txtBackup);

        // ⑥ 열쇠를 QR 로 — 폰으로 박스를 오가며 글자를 옮기다 틀리던 일을 줄인다(실패 흡수).
        _lblQrCap.Location = new Point(S(370), S(150)); _lblQrCap.Size = new Size(S(290), S(24));
        _lblQrCap.Text = "폰으로 이 그림을 찍으세요";
        _lblQrCap.Font = new Font("맑은 고딕", 10f, FontStyle.Bold);
        _lblQrCap.ForeColor = Color.FromArgb(30, 45, 80);
        _lblQrCap.Visible = false;
        Controls.Add(_lblQrCap);
        _qr.Location = new Point(S(370), S(178)); _qr.Size = new Size(S(290), S(290));
        _qr.SizeMode = PictureBoxSizeMode.Zoom;
        _qr.BackColor = Color.White;
        _qr.BorderStyle = BorderStyle.FixedSingle;
        _qr.Visible = false;
        Controls.Add(_qr);
        AutoScroll = true;

        // State is loaded after the handle exists, so the awaited updates land on a live control.
        // The constructor itself makes no database calls.
        HandleCreated += async (_, _) => await RefreshStateAsync();
    }

    private async Task RefreshStateAsync()
    {
        if (string.IsNullOrWhiteSpace(_myId))
        {
            _lblState.Text = "로그인 계정을 알 수 없어 이 화면을 쓸 수 없습니다.\n프로그램을 다시 켜 보세요.";
            // Without an account id, none of the account actions can be started.
            _btnMake.Enabled = _btnOff.Enabled = _btnForget.Enabled = _btnPaste.Enabled = false;
            _lblHelp.Text = "";
            return;
        }
        // Reads whether OTP is on, plus the backup-code count, and the number of remembered PCs
        // for this place.
        var st = await _otp.GetAsync(_myId);
        int devices = await _otp.CountDevicesAsync(_place, _myId);
        _lblState.Text = st.Enabled
            ? $"계정 {_myId} · 지금 켜져 있습니다.\n남은 비상 코드 {st.BackupCount}개 · 30일 기억 중인 PC {devices}대"
            : $"계정 {_myId} · 지금 꺼져 있습니다.\n켜면 로그인할 때 6자리를 한 번 더 넣습니다.";
        _btnMake.Text = st.Enabled ? "열쇠 새로 만들기" : "열쇠 만들기";
        _btnOff.Visible = st.Enabled;
        // The forget button only makes sense when OTP is on and at least one PC is remembered.
        _btnForget.Visible = st.Enabled && devices > 0;
        _btnPaste.Visible = true;        // 이미 켜 둔 오늘도 바꿀 수 있어야 이어 받는다
        // If a secret is still waiting for confirmation, its key, QR and code box are left on
        // screen, so a refresh does not throw away setup in progress.
        if (_pendingSecret.Length == 0)
        {
            _lblKey.Text = "";
            _qr.Visible = _lblQrCap.Visible = false;
            _lblHelp.Text = st.Enabled
                ? "폰을 바꾸셨다면 [열쇠 새로 만들기] 로 다시 등록하세요.\n예전 열쇠와 비상 코드는 그 순간 못 쓰게 됩니다."
                : "[열쇠 만들기] 를 누르면 아래에 글자가 나옵니다.\n폰에서 Google OTP 앱 → + → '설정 키 입력' → 그 글자를 그대로 넣으세요.\n계정 이름은 아무거나(예: ralderex), 종류는 '시간 기반' 그대로 둡니다.";
            _txtCode.Visible = _btnConfirm.Visible = false;
            HideKeyInput();
        }
    }

    // ---- 만들기 ----------------------------------------------------

    private async Task MakeAsync()
    {
        HideKeyInput();
        // Replaces any earlier pending secret. Nothing is written to the account until
        // ConfirmAsync succeeds.
        _pendingSecret = TotpService.NewSecret(20);
        _lblKey.Text = Group4(_pendingSecret);
        _lblHelp.Text = "① 폰에서 Google OTP 앱을 엽니다.\n② + → 'QR 코드 스캔' 으로 오른쪽 그림을 찍으세요.\n③ 앱에 뜬 6자리를 아래에 넣고 [확인하고 켜기].\n   (찍기 어려우면 '설정 키 입력' 으로 위 글자를 그대로 넣어도 됩니다)";
        // The otpauth URI carries the account id, the "DALVAVEL" issuer and the secret. It becomes
        // the QR image that the authenticator app scans.
        ShowQr(TotpService.OtpAuthUri(_myId, "DALVAVEL", _pendingSecret));
        _txtCode.Visible = _btnConfirm.Visible = true;
        _txtCode.Clear(); _txtCode.Focus();
        _lblMsg.Text = "";
        _txtBackup.Clear();
        await Task.CompletedTask;
    }

    // ---- 쓰던 열쇠 넣기 ----

    private void ShowKeyInput()
    {
        _keyInHost.Visible = true; _txtKeyIn.Visible = true; _btnUseKey.Visible = true;
        _lblHelp.Visible = false;
        _txtKeyIn.Clear(); _txtKeyIn.Focus();
        Msg("가비아 웹 [OTP 설정] 에 나오던 그 글자를 붙여 넣으세요(띄어쓰기는 있어도 됩니다).", true);
    }

    private void HideKeyInput()
    {
        _keyInHost.Visible = false; _txtKeyIn.Visible = false; _btnUseKey.Visible = false;
        _lblHelp.Visible = true;
    }

    private void UsePastedKey()
    {
        // 붙여 넣은 글자에서 모양만 A~Z 2~7 인 열쇠를 뽑는다. 띄어쓰기·줄바꿈은 떼고 본다.
        var secret = new string(_txtKeyIn.Text.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        const string b32 = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        // Needs at least 16 characters, all from the base32 alphabet. "ABCDEFGHIJKLMNOP" passes.
        // Any 0, 1, 8 or 9, or a non-Latin letter that survived the filter, is rejected.
        if (secret.Length < 16 || secret.Any(ch => !b32.Contains(ch)))
        {
            Msg("열쇠 모양이 아닙니다. A~Z 와 2~7 만 들어간 16글자 이상이어야 합니다.", false);
            _txtKeyIn.SelectAll(); _txtKeyIn.Focus();
            return;
        }

        // A pasted key goes through the same confirm step as a new one. It is not saved until a
        // code generated from it checks out.
        _pendingSecret = secret;
        HideKeyInput();
        Msg("", true);
        _lblKey.Text = Group4(secret);
        _lblHelp.Text = "웹에서 쓰던 열쇠를 받았습니다.\n폰 Google OTP 앱의 그 DALVAVEL 항목에 뜬 6자리를 아래에 넣고\n[확인하고 켜기] 를 누르면, 그 항목 하나로 웹과 프로그램을 같이 씁니다.\n(폰에 아직 없으면 오른쪽 QR 을 찍어도 됩니다)";
        ShowQr(TotpService.OtpAuthUri(_myId, "DALVAVEL", secret));
        _txtCode.Visible = _btnConfirm.Visible = true;
        _txtCode.Clear(); _txtCode.Focus();
        _txtBackup.Clear();
    }

    /// <summary>⑥ 열쇠를 QR 그림으로 보인다. 실패해도 글자(base32) 는 그대로 두므로 흐름은 막히지 않는다.</summary>
    private void ShowQr(string uri)
    {
        try
        {
            using var gen = new QRCodeGenerator();
            // ECC level M lets a QR code be read with about 15% of it damaged. The quiet zone
            // keeps a blank border that scanners expect.
            using var data = gen.CreateQrCode(uri, QRCodeGenerator.ECCLevel.M);
            using var png = new PngByteQRCode(data);
            byte[] bytes = png.GetGraphic(8, drawQuietZones: true);   // 그림 주변 여백 — 인식률

            // Frees the previous image before replacing it, so making a key again does not pile up
            // undisposed bitmaps.
            _qr.Image?.Dispose();
            using var ms = new MemoryStream(bytes);
            _qr.Image = UiImage.Load(ms);
            _qr.Visible = true; _lblQrCap.Visible = true;
        }
        catch (Exception)
        {
            // QR 이 안 떠도 글자(base32) 로 등록할 수 있다 — 그림은 덧붙임.
            _qr.Visible = false; _lblQrCap.Visible = false;
        }
    }

    private async Task ConfirmAsync()
    {
        if (_pendingSecret.Length == 0) { Msg("먼저 [열쇠 만들기] 를 누르세요.", false); return; }

        // 서버 시계로 검증한다 — PC 시계가 틀어져 있어도 본다(TotpService.Check 머리말 참조).
        DateTime utc = await _db.GetServerUtcAsync();
        // Checks the typed code against the pending secret at the server's time, passing -1 where
        // TurnOffAsync passes the account's stored st.Last. A negative result means no match. A
        // match is handed to EnableAsync as hit.
        long hit = TotpService.Check(_pendingSecret, _txtCode.Text, -1, utc);
        if (hit < 0) { Msg("코드가 맞지 않습니다. 폰에 뜬 6자리를 다시 확인해 주세요.", false); _txtCode.SelectAll(); _txtCode.Focus(); return; }

        var codes = await _otp.EnableAsync(_myId, _pendingSecret, hit);
        // An empty code list is read as a failed save, and nothing further runs.
        if (codes.Length == 0) { Msg("저장하지 못했습니다. 계정('" + _myId + "')을 찾을 수 없습니다.", false); return; }

        await _otp.ForgetDevicesAsync(_place, _myId);   // 켜는 순간 예전에 둔 표식은 의미가 없다
        await _otp.LogAsync(_place, _myId, "otp_on", "", _place == "app" ? "매장 앱에서 켬" : "관리자 프로그램에서 켬");

        // Cleared before RefreshStateAsync so the refresh hides the key, QR and code box.
        // _txtBackup is not touched by the refresh, so the backup codes stay visible.
        _pendingSecret = "";
        _lblKey.Text = "";
        _qr.Visible = _lblQrCap.Visible = false;
        _txtCode.Visible = _btnConfirm.Visible = false;
        _txtBackup.Text = string.Join(Environment.NewLine, codes);
        Msg("켰습니다. 옆의 비상 코드를 지금 적어 두세요 — 다시는 보여드리지 않습니다.", true);
        await RefreshStateAsync();
    }

    // ---- 끄기 ------------------------------------------------------

    private async Task TurnOffAsync()
    {
        var st = await _otp.GetAsync(_myId);
        if (!st.Enabled) return;

        // Turning off takes two clicks. The first click shows an empty code box and returns. The
        // second click reads what was typed. Text only counts while the box is visible.
        string entered = _txtCode.Visible ? _txtCode.Text : "";
        if (entered.Trim().Length == 0)
        {
            // The confirm button is hidden so that the code entered here is submitted with [끄기],
            // not checked as a new key.
            _txtCode.Visible = true; _btnConfirm.Visible = false; _txtCode.Clear(); _txtCode.Focus();
            Msg("끄려면 지금 앱에 뜬 6자리를 넣고 [끄기] 를 다시 누르세요.", false);
            return;
        }

        DateTime utc = await _db.GetServerUtcAsync();
        // Tries the live code first. Only if that fails is the same input tried as a one-time
        // backup code.
        bool ok = TotpService.Check(st.Secret, entered, st.Last, utc) >= 0;
        if (!ok) ok = await _otp.UseBackupAsync(_myId, entered);
        if (!ok) { Msg("코드가 맞지 않습니다.", false); return; }

        // Disabling is followed by clearing remembered PCs and writing a log entry, the same order
        // ConfirmAsync uses.
        await _otp.DisableAsync(_myId);
        await _otp.ForgetDevicesAsync(_place, _myId);
        await _otp.LogAsync(_place, _myId, "otp_off", "", _place == "app" ? "매장 앱에서 끔" : "관리자 프로그램에서 끔");
        _txtCode.Visible = false; _txtBackup.Clear();
        Msg("껐습니다. 이제 비밀번호만으로 들어옵니다.", true);
        await RefreshStateAsync();
    }

    private async Task ForgetAsync()
    {
        // Nothing is deleted unless the dialog returns true.
        if (!UiStyle.ShowConfirm(FindForm(), "🖥  기억한 PC 지우기", UiStyle.Warning,
            "30일 동안 묻지 않기로 해 둔 PC 를 모두 지웁니다.\n다음 로그인부터 다시 6자리를 물어봅니다.",
            "지우기", UiStyle.Danger, "그만두기")) return;
        await _otp.ForgetDevicesAsync(_place, _myId);
        await _otp.LogAsync(_place, _myId, "otp_forget", "", "기억한 PC 모두 지움");
        Msg("지웠습니다.", true);
        await RefreshStateAsync();
    }

    private void Msg(string text, bool good)
    {
        _lblMsg.Text = text;
        // true gives green text for success, and false gives UiStyle.Danger for errors.
        _lblMsg.ForeColor = good ? Color.FromArgb(28, 122, 60) : UiStyle.Danger;
    }

    /// <summary>열쇠를 4글자씩 끊어 보여준다 — 불러 적을 때 덜 틀린다.</summary>
    private static string Group4(string s)
    {
        var parts = new System.Collections.Generic.List<string>();
        // Splits into chunks of four, with a shorter last chunk if the length is not a multiple of
        // 4.
        for (int i = 0; i < s.Length; i += 4) parts.Add(s.Substring(i, Math.Min(4, s.Length - i)));
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < parts.Count; i++)
        {
            // Chunks are joined with spaces, and every fourth chunk starts a new line. A
            // 32-character key gives two lines of four chunks. An 18-character key gives chunks of
            // 4,4,4,4,2, and the 2 opens the second line.
            if (i > 0) sb.Append(i % 4 == 0 ? Environment.NewLine : " ");
            sb.Append(parts[i]);
        }
        return sb.ToString();
    }
}
