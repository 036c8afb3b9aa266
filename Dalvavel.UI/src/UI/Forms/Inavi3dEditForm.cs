
/*
 * Asks the user to edit a registration's serial, account id and password in a modal card dialog.
 * The memory version is shown as read-only text. The method returns true with the trimmed field
 * values only when Save is pressed with a non-blank id. Otherwise it returns false, and the out
 * values stay at the original serial and id with an empty password.
 */
namespace Dalvavel.UI.Forms;

internal static class Inavi3dEditForm
{
    internal static bool ShowFor(IWin32Window owner, string title, string memoryVer, string serial, string regId,
        out string newSerial, out string newId, out string newPw)
    {
        // Defaults are set first so every path that returns false leaves the callers' original
        // values.
        newSerial = serial; newId = regId; newPw = "";
        // Uses the owner's DPI when it is a Control, otherwise 96, so Sc(30) becomes 45 at 144
        // dpi.
        int dpi = (owner as Control)?.CurrentDpi ?? 96;
        int Sc(int v) => (int)(v * dpi / 96f);

        var dlg = UiStyle.MakeCardDialog(new(Sc(560), Sc(450)));
        int y = UiStyle.AddCardBand(dlg, "✏", "등록 정보 고치기", UiStyle.Accent);

        int x = Sc(30);
        y += Sc(16);
        dlg.Controls.Add(new Label { Text = title, Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold), ForeColor = UiStyle.TitleNavy, Location = new Point(x, y), AutoSize = true, BackColor = Color.White });
        y += Sc(24);
        dlg.Controls.Add(new Label { Text = "카드 열쇠  " + memoryVer + "   (이 값은 카드가 정하므로 고칠 수 없습니다)",
            Font = new Font("맑은 고딕", 9f), ForeColor = UiStyle.SoftText, Location = new Point(x, y), AutoSize = true, BackColor = Color.White });
        y += Sc(34);

        // Each field adds a bold label, a rounded text box 22 pixels below it and an optional
        // note, advancing the shared y by 62 (plus 18 with a note); calls therefore stack in
        // order.
        TextBox field(string label, string value, string note, bool password)
        {
            dlg.Controls.Add(new Label { Text = label, Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold), ForeColor = Color.FromArgb(28, 40, 58), Location = new Point(x, y), AutoSize = true, BackColor = Color.White });
            var tb = new TextBox { Text = value, Font = new Font("맑은 고딕", 10.5f), BorderStyle = System.Windows.Forms.BorderStyle.None, UseSystemPasswordChar = password };
            dlg.Controls.Add(UiStyle.RoundField(tb, new Point(x, y + Sc(22)), new Size(dlg.ClientSize.Width - x * 2, Sc(36)), radius: 9));
            y += Sc(62);
            if (note.Length > 0)
            {
                dlg.Controls.Add(new Label { Text = note, Font = new Font("맑은 고딕", 8.5f), ForeColor = UiStyle.SoftText, Location = new Point(x, y - Sc(2)), AutoSize = true, BackColor = Color.White });
                y += Sc(18);
            }
            return tb;
        }

        var tbS = field("제품 인증번호", serial, "아이나비 '내 단말기' 에서 이 기기를 고르는 열쇠입니다.", false);
        var tbId = field("아이나비 아이디", regId, "", false);
        var tbPw = field("아이나비 비밀번호", "", "비워 두면 지금 값을 그대로 씁니다.", true);

        bool ok = false;
        int bw = Sc(140), bh = Sc(40);
        int by = dlg.ClientSize.Height - bh - Sc(20);
        var btnCancel = UiStyle.MakeSoftButton("취  소", new Point(dlg.ClientSize.Width - bw * 2 - x - Sc(10), by), new(bw, bh));
        var btnOk = UiStyle.MakeCardButton("저  장", new Point(dlg.ClientSize.Width - bw - x, by), new(bw, bh), UiStyle.Accent);
        btnCancel.Click += (_, _) => dlg.Close();
        btnOk.Click += (_, _) =>
        {
            // A blank id keeps the dialog open and moves focus to the id box.
            if (tbId.Text.Trim().Length == 0) { tbId.Focus(); return; }
            ok = true;
            dlg.Close();
        };
        dlg.Controls.Add(btnCancel);
        dlg.Controls.Add(btnOk);
        dlg.AcceptButton = btnOk;
        dlg.CancelButton = btnCancel;

        // ok becomes true only in the Save handler; Cancel, Escape or the window closing otherwise
        // leave it false.
        using (dlg) dlg.ShowDialog(owner);
        if (!ok) return false;
        // The password is trimmed too, so a whitespace-only entry comes back empty, which the
        // field's note treats as keeping the current value.
        newSerial = tbS.Text.Trim(); newId = tbId.Text.Trim(); newPw = tbPw.Text.Trim();
        return true;
    }
}
