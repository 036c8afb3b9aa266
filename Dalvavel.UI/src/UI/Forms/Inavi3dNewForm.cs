namespace Dalvavel.UI.Forms;

/// <summary>
/// 내 3D 목록의 [새 제품 등록] — 카드 열쇠·제품 코드·인증번호와 아이나비 계정을 받는다.
/// 기억해 둔 계정이 있으면 채워 보이고, '계정 기억하기'를 고를 수 있다. 취소하면 null.
/// </summary>
public static class Inavi3dNewForm
{
    public sealed class Result
    {
        /// <summary>카드 열쇠(.ver 이름).</summary>
        public string UidLine { get; init; } = "";
        /// <summary>제품 코드(모델).</summary>
        public string Code { get; init; } = "";
        /// <summary>제품 인증번호(없으면 빈 값).</summary>
        public string Serial { get; init; } = "";
        public string Id { get; init; } = "";
        public string Pw { get; init; } = "";
        public bool Remember { get; init; }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static int DpiOf(Control c) => c.DeviceDpi;

    private static readonly Color Accent = Color.FromArgb(0, 112, 192);
    private static readonly Color Navy = Color.FromArgb(28, 40, 58);
    private static readonly Color Soft = Color.FromArgb(120, 130, 145);

    public static Result? ShowFor(IWin32Window owner, string shopName, string cardUid, string savedId, string savedPw)
    {
        int dpi = 96;
        try { if (owner is Control oc) dpi = DpiOf(oc); } catch (MissingMethodException) { }   // DeviceDpi 가 없는 WinForms(Mono 6.8)
        int Sc(int v) => (int)(v * dpi / 96f);

        using var dlg = new Form
        {
            Text = "새 제품 등록", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, BackColor = Color.White,
            ClientSize = new Size(Sc(560), Sc(600)), Font = new Font("맑은 고딕", 9.5f),
        };
        var band = new Panel { Dock = DockStyle.Top, Height = Sc(52), BackColor = Accent };
        band.Controls.Add(new Label
        {
            Text = "➕  새 제품 등록", Font = new Font("맑은 고딕", 12f, FontStyle.Bold), ForeColor = Color.White,
            BackColor = Accent, AutoSize = true, Location = new Point(Sc(20), Sc(14)),
        });
        dlg.Controls.Add(band);

        int x = Sc(30), w = dlg.ClientSize.Width - x * 2, y = Sc(66);
        dlg.Controls.Add(new Label { Text = shopName ?? "", Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold), ForeColor = Navy, Location = new Point(x, y), AutoSize = true });
        y += Sc(32);

        TextBox Field(string label, string value, string note, bool password = false)
        {
            dlg.Controls.Add(new Label { Text = label, Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold), ForeColor = Navy, Location = new Point(x, y), AutoSize = true });
            var tb = new TextBox { Text = value ?? "", Font = new Font("맑은 고딕", 10.5f), UseSystemPasswordChar = password, Location = new Point(x, y + Sc(22)), Width = w };
            dlg.Controls.Add(tb);
            y += Sc(58);
            if (note.Length > 0)
            {
                dlg.Controls.Add(new Label { Text = note, Font = new Font("맑은 고딕", 8.5f), ForeColor = Soft, Location = new Point(x, y - Sc(4)), AutoSize = true });
                y += Sc(16);
            }
            return tb;
        }

        var tbUid = Field("카드 열쇠", cardUid ?? "", "꽂힌 메모리에서 읽은 값입니다. 메모리가 없으면 직접 넣으세요.");
        var tbCode = Field("제품 코드", "", "예) 모델명 또는 제품 코드");
        var tbSerial = Field("제품 인증번호", "", "아이나비 '내 단말기'에서 이 기기를 고르는 열쇠입니다(없으면 비워 두세요).");
        var tbId = Field("아이나비 아이디", savedId ?? "", "");
        var tbPw = Field("아이나비 비밀번호", savedPw ?? "", "", password: true);
        var chk = new CheckBox
        {
            Text = "계정 기억하기 (다음 등록 때 채워 둡니다)", Checked = (savedId ?? "").Length > 0,
            Location = new Point(x, y), AutoSize = true, ForeColor = Navy,
        };
        dlg.Controls.Add(chk);
        var err = new Label { Location = new Point(x, y + Sc(28)), AutoSize = true, ForeColor = Color.FromArgb(214, 60, 50) };
        dlg.Controls.Add(err);

        Result? result = null;
        int bw = Sc(140), bh = Sc(40), by = dlg.ClientSize.Height - bh - Sc(20);
        var ok = new Button
        {
            Text = "등  록", Location = new Point(dlg.ClientSize.Width - bw * 2 - x - Sc(10), by), Size = new Size(bw, bh),
            FlatStyle = FlatStyle.Flat, BackColor = Accent, ForeColor = Color.White, Font = new Font("맑은 고딕", 10f, FontStyle.Bold),
        };
        ok.FlatAppearance.BorderSize = 0;
        var cancel = new Button
        {
            Text = "취  소", Location = new Point(dlg.ClientSize.Width - bw - x, by), Size = new Size(bw, bh),
            FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(236, 239, 245), ForeColor = Navy, Font = new Font("맑은 고딕", 10f, FontStyle.Bold),
        };
        cancel.FlatAppearance.BorderSize = 0;
        ok.Click += (_, _) =>
        {
            // 열쇠·코드·아이디는 있어야 한다
            if (tbUid.Text.Trim().Length == 0) { err.Text = "카드 열쇠를 넣어 주세요."; tbUid.Focus(); return; }
            if (tbCode.Text.Trim().Length == 0) { err.Text = "제품 코드를 넣어 주세요."; tbCode.Focus(); return; }
            if (tbId.Text.Trim().Length == 0) { err.Text = "아이나비 아이디를 넣어 주세요."; tbId.Focus(); return; }
            result = new Result
            {
                UidLine = tbUid.Text.Trim(), Code = tbCode.Text.Trim(), Serial = tbSerial.Text.Trim(),
                Id = tbId.Text.Trim(), Pw = tbPw.Text, Remember = chk.Checked,
            };
            dlg.Close();
        };
        cancel.Click += (_, _) => dlg.Close();
        dlg.Controls.Add(ok);
        dlg.Controls.Add(cancel);
        dlg.AcceptButton = ok;
        dlg.CancelButton = cancel;
        dlg.ShowDialog(owner);
        return result;
    }
}
