namespace Dalvavel.UI.Forms;

/// <summary>
/// 아이나비 3D 기기 (재)등록 — 고객님 아이나비 계정(아이디·비밀번호)과 제품 인증번호를 받는다.
/// [등록] 이면 DialogResult.OK 이고 값은 InaviId · InaviPassword · InaviSerial 에(앞뒤 공백 뺌, 비밀번호는 그대로).
/// </summary>
public sealed class Inavi3dRegisterForm : Form
{
    /// <summary>아이나비 아이디.</summary>
    public string InaviId { get; private set; } = "";
    /// <summary>아이나비 비밀번호.</summary>
    public string InaviPassword { get; private set; } = "";
    /// <summary>제품 인증번호(없으면 빈 값).</summary>
    public string InaviSerial { get; private set; } = "";

    private int Px(int v) => (int)(v * this.CurrentDpi / 96f);

    /// <summary>owner 는 띄운 창(가운데에 뜬다). code 는 기기의 제품 코드, prefillId · prefillSerial 은 미리 채울 값.</summary>
    public Inavi3dRegisterForm(Form owner, string code, string prefillId, string prefillSerial)
    {
        UiStyle.ApplyCardDialogStyle(this, new Size(Px(520), Px(470)));
        if (owner == null) StartPosition = FormStartPosition.CenterScreen;
        KeyPreview = true;
        int y = UiStyle.AddCardBand(this, "📝", "아이나비 3D 기기 등록", UiStyle.Accent) + Px(16);
        int x = Px(28), w = ClientSize.Width - x * 2;

        Controls.Add(new Label
        {
            Text = "제품 코드  " + (code ?? "").Trim(), Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold), ForeColor = UiStyle.TitleNavy,
            BackColor = Color.White, Location = new Point(x, y), AutoSize = true,
        });
        y += Px(26);
        Controls.Add(new Label
        {
            Text = "고객님 아이나비 홈페이지 계정입니다 (맵토리 계정이 아닙니다).", Font = new Font("맑은 고딕", 9f),
            ForeColor = UiStyle.SoftText, BackColor = Color.White, Location = new Point(x, y), AutoSize = true,
        });
        y += Px(30);

        TextBox Field(string label, string value, string note, bool password)
        {
            Controls.Add(new Label
            {
                Text = label, Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold), ForeColor = Color.FromArgb(28, 40, 58),
                Location = new Point(x, y), AutoSize = true, BackColor = Color.White,
            });
            var tb = new TextBox { Text = value ?? "", Font = new Font("맑은 고딕", 10.5f), BorderStyle = BorderStyle.None, UseSystemPasswordChar = password };
            Controls.Add(UiStyle.RoundField(tb, new Point(x, y + Px(22)), new Size(w, Px(36)), radius: 9));
            y += Px(62);
            if (note.Length > 0)
            {
                Controls.Add(new Label { Text = note, Font = new Font("맑은 고딕", 8.5f), ForeColor = UiStyle.SoftText, Location = new Point(x, y - Px(2)), AutoSize = true, BackColor = Color.White });
                y += Px(18);
            }
            return tb;
        }

        var tbId = Field("아이나비 아이디", (prefillId ?? "").Trim(), "", false);
        var tbPw = Field("아이나비 비밀번호", "", "", true);
        var tbSerial = Field("제품 인증번호", (prefillSerial ?? "").Trim(), "아이나비 '내 단말기' 에서 이 기기를 고르는 열쇠입니다(없으면 비워 두세요).", false);

        var err = new Label { Location = new Point(x, y), AutoSize = true, ForeColor = UiStyle.Danger, BackColor = Color.White, Font = new Font("맑은 고딕", 9f) };
        Controls.Add(err);

        int bw = Px(140), bh = Px(42), by = y + Px(30);
        ClientSize = new Size(ClientSize.Width, by + bh + Px(22));
        var later = UiStyle.MakeSoftButton("나중에", new Point(ClientSize.Width - bw * 2 - x - Px(10), by), new Size(bw, bh));
        var ok = UiStyle.MakeCardButton("등  록", new Point(ClientSize.Width - bw - x, by), new Size(bw, bh), UiStyle.Accent);
        later.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        ok.Click += (_, _) =>
        {
            // 아이디와 비밀번호는 있어야 한다 — 비면 창을 닫지 않고 그 칸으로.
            if (tbId.Text.Trim().Length == 0) { err.Text = "아이나비 아이디를 넣어 주세요."; tbId.Focus(); return; }
            if (tbPw.Text.Length == 0) { err.Text = "아이나비 비밀번호를 넣어 주세요."; tbPw.Focus(); return; }
            InaviId = tbId.Text.Trim();
            InaviPassword = tbPw.Text;
            InaviSerial = tbSerial.Text.Trim();
            DialogResult = DialogResult.OK;
            Close();
        };
        Controls.Add(later);
        Controls.Add(ok);
        AcceptButton = ok;
        CancelButton = later;
        Shown += (_, _) => (tbId.Text.Length > 0 ? tbPw : tbId).Focus();
    }
}
