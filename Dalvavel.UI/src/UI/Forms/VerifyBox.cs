using System.Security.Cryptography;
using Dalvavel.Core.Services;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 인증번호 묶음 — [인증 요청]으로 6자리 번호를 메일·문자로 보내고, 받은 번호를 넣으면 바로 맞는지 보여 준다.
/// 보낼 곳은 LinkTarget(s) 로 이어 준 입력칸에서 읽고, 이어 준 칸이 없으면 제 칸(주소·번호)을 갖는다.
/// 번호는 10분 동안, 보낸 뒤 보낼 곳이 바뀌지 않았을 때만 통한다.
/// </summary>
public sealed class VerifyBox : Panel
{
    int Dpi => UiStyle.DpiOr96(this);

    const int ValidMinutes = 10;
    static readonly Color Ink = Color.FromArgb(50, 55, 65);
    static readonly Color Sub = Color.FromArgb(120, 130, 145);
    static readonly Color Accent = Color.FromArgb(0, 112, 192);
    static readonly Color Ok = Color.FromArgb(46, 160, 90);
    static readonly Color Bad = Color.FromArgb(216, 67, 21);
    static readonly Color Warn = Color.FromArgb(235, 150, 30);

    readonly FormMailService _mail;
    readonly DatabaseService _db;
    readonly FormMailService.CodePurpose _purpose;
    readonly string? _loginId;
    readonly bool _required;

    readonly Label _label = new() { AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, Visible = false };
    readonly Label _hint = new() { AutoSize = false, Visible = false };
    readonly Button _pick = new() { Visible = false, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };   // ✉/📱 바꾸기
    readonly Button _send = new() { Text = "인증 요청", FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
    readonly TextBox _code = new() { MaxLength = 6, BorderStyle = BorderStyle.FixedSingle };
    readonly Label _state = new() { AutoSize = false, TextAlign = ContentAlignment.MiddleCenter };
    TextBox? _own;                 // 이어 준 칸이 없을 때 쓰는 제 입력칸
    Control? _mailBox, _phoneBox;  // 이어 준 칸
    int _labelW;
    bool _hasLabel, _hasHint, _hasPick;   // Visible 은 부모가 보이기 전엔 false 라 따로 든다

    string? _sentCode, _sentTarget;
    DateTime _expire;
    bool _loggedVerified;

    /// <summary>발송 전에 부르는 확인(보낼 곳을 받는다). false 면 보내지 않는다.</summary>
    public Func<string, Task<bool>>? PreCheckAsync { get; set; }

    /// <summary>지금 번호를 보낼 수단.</summary>
    public FormMailService.CodeChannel Channel { get; private set; } = FormMailService.CodeChannel.Email;

    /// <summary>왼쪽 이름칸 폭(줄 모양일 때).</summary>
    public int LabelWidth
    {
        get => _labelW;
        set { _labelW = Math.Max(0, value); LayoutParts(); }
    }

    bool Linked => _mailBox != null || _phoneBox != null;
    bool Sms => Channel != FormMailService.CodeChannel.Email;

    /// <summary>줄 모양이면 한 줄(+안내 한 줄), 제 칸을 가지면 세 줄.</summary>
    public int PreferredHeight => Linked ? S(30) + (_hasHint ? S(24) : 0) : S(112);

    /// <summary>번호를 받아 맞게 넣었고 아직 유효하다.</summary>
    public bool IsVerified => _sentCode != null && DateTime.Now <= _expire
        && _code.Text.Trim() == _sentCode
        && string.Equals(Norm(TargetText()), Norm(_sentTarget), StringComparison.OrdinalIgnoreCase);

    public bool Verified => IsVerified;

    int S(int v) => (int)(v * Dpi / 96f);

    public VerifyBox(FormMailService mail, DatabaseService db, FormMailService.CodePurpose purpose, string? loginId = null, bool required = false)
    {
        _mail = mail;
        _db = db;
        _purpose = purpose;
        _loginId = loginId;
        _required = required;

        var f = new Font("맑은 고딕", 9f);
        _label.Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold);
        _label.ForeColor = Ink;
        _hint.Font = new Font("맑은 고딕", 8.5f);
        _hint.ForeColor = Sub;
        _code.Font = new Font("맑은 고딕", 10f);
        _send.Font = _pick.Font = new Font("맑은 고딕", 8.5f, FontStyle.Bold);
        _send.BackColor = Accent;
        _send.ForeColor = Color.White;
        _send.FlatAppearance.BorderSize = 0;
        _pick.BackColor = Color.FromArgb(246, 249, 253);
        _pick.ForeColor = Accent;
        _pick.FlatAppearance.BorderColor = Color.FromArgb(205, 214, 228);
        _state.Font = new Font("맑은 고딕", 9f, FontStyle.Bold);
        Font = f;

        Controls.AddRange(new Control[] { _label, _pick, _send, _code, _state, _hint });
        _code.KeyPress += (_, e) => { if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)) e.Handled = true; };
        _code.TextChanged += (_, _) => UpdateState();
        _send.Click += async (_, _) => await SendAsync();
        _pick.Click += (_, _) => SetChannel(Sms ? FormMailService.CodeChannel.Email : FormMailService.CodeChannel.Sms);
        HandleCreated += async (_, _) => await OfferSmsAsync();
        LayoutParts();
    }

    /// <summary>보낼 곳 칸 하나를 잇는다(이메일이면 주소, 휴대폰이면 번호). label 은 왼쪽 이름, hint 는 아래 안내.</summary>
    public void LinkTarget(Control valueBox, FormMailService.CodeChannel channel, string? label = null, string? hint = null)
    {
        if (channel == FormMailService.CodeChannel.Email) _mailBox = valueBox; else _phoneBox = valueBox;
        Channel = channel;
        Watch(valueBox);
        SetTexts(label, hint);
    }

    /// <summary>이메일·휴대폰 칸을 함께 잇는다 — 문자 발송을 쓸 수 있으면 수단을 고를 수 있다.</summary>
    public void LinkTargets(TextBox mailBox, TextBox phoneBox, string label)
    {
        _mailBox = mailBox;
        _phoneBox = phoneBox;
        Channel = FormMailService.CodeChannel.Email;
        Watch(mailBox);
        Watch(phoneBox);
        SetTexts(label, null);
    }

    /// <summary>행 위치에 맞춰 놓고 높이는 <see cref="PreferredHeight"/>로.</summary>
    public void PlaceRow(int x, int y, int w) => SetBounds(x, y - S(2), w, PreferredHeight);

    /// <summary>저장 전 검사: 인증이 안 됐거나 유효시간이 지났으면 안내하고 false.</summary>
    public bool RequireVerified(Control owner, string title)
    {
        if (IsVerified) return true;
        // 꼭 해야 하는 인증이 아니면, 보낼 곳을 비워 둔 경우는 그냥 넘어간다
        if (!_required && TargetText().Trim().Length == 0) return true;
        string msg = _sentCode == null
            ? (Sms ? "휴대폰 인증을 먼저 진행하세요.\n번호를 넣고 [인증 요청]을 눌러 문자로 받은 6자리를 입력하면 됩니다."
                   : "이메일 인증을 먼저 진행하세요.\n주소를 넣고 [인증 요청]을 눌러 메일로 받은 6자리를 입력하면 됩니다.")
            : "인증번호가 맞지 않거나 유효시간(10분)이 지났습니다.\n[인증 요청]을 눌러 다시 받아 주세요.";
        Notice(owner, title, msg, MessageBoxIcon.Warning);
        return false;
    }

    /// <summary>보낸 번호·넣은 번호·표시를 지운다(제 입력칸도). 다음 인증은 새 번호를 받아야 한다.</summary>
    public void Reset()
    {
        _sentCode = null;
        _sentTarget = null;
        _loggedVerified = false;
        _code.Clear();
        _own?.Clear();
        _state.Text = "";
    }

    // ---- 내부 ----

    void SetTexts(string? label, string? hint)
    {
        _label.Text = label ?? "";
        _label.ForeColor = Ink;
        _label.Visible = _hasLabel = _label.Text.Length > 0;
        _hint.Text = hint ?? "";
        _hint.Visible = _hasHint = _hint.Text.Length > 0;
        if (_own != null) { Controls.Remove(_own); _own.Dispose(); _own = null; }
        LayoutParts();
    }

    void Watch(Control box) => box.TextChanged += (_, _) => UpdateState();

    Control? TargetBox => Linked
        ? (Sms ? _phoneBox ?? _mailBox : _mailBox ?? _phoneBox)
        : _own;

    string TargetText() => TargetBox?.Text ?? "";

    // 이메일은 앞뒤 공백만, 문자는 숫자만 본다.
    string Norm(string? v) => Sms ? new string((v ?? "").Where(char.IsDigit).ToArray()) : (v ?? "").Trim();

    void SetChannel(FormMailService.CodeChannel ch)
    {
        Channel = ch;
        Reset();
        _pick.Text = Sms ? "📱 휴대폰" : "✉ 이메일";
        if (_own != null) _own.MaxLength = Sms ? 20 : 100;
        LayoutParts();
    }

    // 문자 발송을 쓸 수 있고 두 수단을 다 받을 수 있을 때만 바꾸기 단추를 보인다.
    async Task OfferSmsAsync()
    {
        bool both = !Linked || (_mailBox != null && _phoneBox != null);
        if (!both) return;
        bool sms;
        try { sms = await _mail.IsSmsAvailableAsync(); } catch { sms = false; }
        if (IsDisposed || !sms) return;
        _pick.Text = Sms ? "📱 휴대폰" : "✉ 이메일";
        _pick.Visible = _hasPick = true;
        LayoutParts();
    }

    async Task SendAsync()
    {
        string icon = Sms ? "휴대폰 인증" : "이메일 인증";
        string target = TargetText().Trim();
        if (Sms)
        {
            string digits = Norm(target);
            if (!digits.StartsWith("01") || digits.Length < 10 || digits.Length > 11)
            {
                Notice(this, icon, "올바른 휴대폰 번호를 입력하세요. (예: 010-1234-5678)", MessageBoxIcon.Warning);
                return;
            }
        }
        else if (target.Length < 5 || !target.Contains('@') || !target.Contains('.'))
        {
            Notice(this, icon, "올바른 이메일 주소를 입력하세요.", MessageBoxIcon.Warning);
            return;
        }

        string old = _send.Text;
        _send.Enabled = false;
        _send.Text = "확인 중...";
        try
        {
            if (PreCheckAsync != null && !await PreCheckAsync(target)) return;
            _send.Text = "발송 중...";
            string code = NewCode();
            bool sent = Sms
                ? await _mail.SendVerifyCodeSmsAsync(target, code, _purpose)
                : await _mail.SendVerifyCodeMailAsync(target, code, _purpose);
            // 발송 기록 — 기다리지 않는다
            _ = _db.LogVerifyAsync(_loginId, target, Sms ? "sms" : "email", _purpose.ToString().ToLowerInvariant(), sent ? "sent" : "failed");
            if (IsDisposed) return;
            if (sent)
            {
                _sentCode = code;
                _sentTarget = target;
                _expire = DateTime.Now.AddMinutes(ValidMinutes);
                _loggedVerified = false;
                _code.Clear();
                _code.Focus();
                Notice(this, icon, Sms
                    ? "인증번호를 문자로 보냈습니다.\n받은 6자리 번호를 입력하세요.\n(유효시간 10분)"
                    : "인증번호를 보냈습니다.\n메일함(스팸함 포함)에서 6자리 번호를 확인해 입력하세요.\n(유효시간 10분)", MessageBoxIcon.Information);
            }
            else
            {
                Notice(this, icon, "인증번호 발송에 실패했습니다.\n잠시 후 다시 시도하거나 관리자에게 문의하세요.", MessageBoxIcon.Error);
            }
        }
        finally
        {
            if (!IsDisposed) { _send.Enabled = true; _send.Text = old; }
        }
        UpdateState();
    }

    static string NewCode()
    {
        var b = new byte[4];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
        return (100_000 + BitConverter.ToUInt32(b, 0) % 900_000).ToString();
    }

    // 넣은 번호가 맞는지 바로 보여 준다. 처음 맞았을 때 한 번 기록한다.
    void UpdateState()
    {
        if (IsDisposed) return;
        if (_sentCode == null || _code.Text.Trim().Length == 0) { _state.Text = ""; return; }
        bool ok = IsVerified;
        _state.Text = ok ? "✔ 확인됨" : "✖ 불일치";
        _state.ForeColor = ok ? Ok : Bad;
        if (ok && !_loggedVerified)
        {
            _loggedVerified = true;
            _ = _db.LogVerifyAsync(_loginId, _sentTarget ?? "", Sms ? "sms" : "email", _purpose.ToString().ToLowerInvariant(), "verified");
        }
    }

    static void Notice(Control near, string title, string text, MessageBoxIcon icon)
    {
        var owner = near.FindForm() ?? near;
        MessageBox.Show(owner, text, title, MessageBoxButtons.OK, icon);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        LayoutParts();
    }

    void LayoutParts()
    {
        int w = ClientSize.Width;
        if (w <= 0) return;
        int rowH = S(30), ctlH = S(28), gap = S(6), sendW = S(88), stateW = S(76), pickW = S(76);
        if (Linked || (_own == null && _hasLabel))
        {
            // 한 줄: [이름][수단][인증 요청][번호][표시]
            int x = 0;
            if (_hasLabel) { _label.SetBounds(0, 0, _labelW, rowH); x = _labelW; }
            if (_hasPick) { _pick.SetBounds(x, (rowH - ctlH) / 2, pickW, ctlH); x += pickW + gap; }
            _send.SetBounds(x, (rowH - ctlH) / 2, sendW, ctlH);
            x += sendW + gap;
            int codeW = Math.Max(S(60), w - x - stateW - gap);
            _code.SetBounds(x, (rowH - _code.Height) / 2, codeW, _code.Height);
            _state.SetBounds(x + codeW + gap, 0, stateW, rowH);
            if (_hasHint) _hint.SetBounds(x, rowH + S(2), Math.Max(S(60), w - x), S(20));
            return;
        }

        // 제 칸을 갖는 모양: 머리말 / [주소·번호][인증 요청] / [번호][표시]
        if (_own == null)
        {
            _own = new TextBox { BorderStyle = BorderStyle.FixedSingle, Font = new Font("맑은 고딕", 10f), MaxLength = 100 };
            _own.TextChanged += (_, _) => UpdateState();
            Controls.Add(_own);
            _label.ForeColor = Color.FromArgb(30, 86, 160);
            _label.Visible = _hasLabel = true;
        }
        _label.Text = (Sms ? "📱 휴대폰 인증" : "📧 이메일 인증") + "  -  인증번호를 받은 뒤 입력해야 진행됩니다";
        int pad = S(10);
        _label.SetBounds(pad, S(6), w - pad * 2 - (_hasPick ? pickW + gap : 0), S(24));
        if (_hasPick) _pick.SetBounds(w - pad - pickW, S(4), pickW, ctlH);
        int row1 = S(38), row2 = S(74);
        int boxW = Math.Max(S(80), w - pad * 2 - sendW - gap);
        _own.SetBounds(pad, row1 + (rowH - _own.Height) / 2, boxW, _own.Height);
        _send.SetBounds(pad + boxW + gap, row1 + (rowH - ctlH) / 2, sendW, ctlH);
        _code.SetBounds(pad, row2 + (rowH - _code.Height) / 2, boxW, _code.Height);
        _state.SetBounds(pad + boxW + gap, row2, sendW, rowH);
        _hint.Visible = _hasHint = false;
    }
}
