/*
 * Builds a modal dialog that takes the owner's email in an EmailInput, requires it to be verified
 * through a VerifyBox and then saves it as the branch email through DatabaseService. The
 * constructor stacks the controls top to bottom with a running y offset scaled by S, and sets the
 * final window height from that offset. Ask shows the dialog and returns true only when SaveAsync
 * stored the address and set DialogResult.OK.
 */
using Dalvavel.Core.Services;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 이메일이 없는 지점에 이메일 등록을 권하는 창. 인증번호로 주소를 확인한 뒤 지점 이메일로 저장합니다.
/// 「나중에」를 누르면 그냥 닫힙니다.
/// </summary>
internal sealed class EmailSetupDialog : Form
{
    int S(int v) => (int)(v * this.CurrentDpi / 96f);   // 원고를 장치 px로

    readonly EmailInput _mail;
    readonly VerifyBox _verify;
    readonly DatabaseService _db;
    readonly string _branchId;

    EmailSetupDialog(FormMailService mail, DatabaseService db, string branchId, string branchName)
    {
        _db = db;
        _branchId = branchId;

        Text = "이메일 등록";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = false;
        BackColor = Color.White;
        ClientSize = new Size(S(560), S(400));

        // AddCardBand's return value becomes the y from which the rest of the layout continues.
        int y = UiStyle.AddCardBand(this, "📧", "이메일을 등록해 주세요", UiStyle.Accent) + S(16);

        Controls.Add(new Label
        {
            Text = $"{branchName} 사장님", Location = new(S(26), y), AutoSize = true,
            Font = new Font("맑은 고딕", 11f, FontStyle.Bold), ForeColor = UiStyle.TitleNavy, BackColor = Color.White,
        });
        y += S(30);

        Controls.Add(new Label
        {
            Text = "이 지점에는 아직 사장님 이메일이 등록돼 있지 않습니다.\n\n"
                 + "등록해 두시면 비밀번호를 잊으셨을 때나 컴퓨터를 바꾸셨을 때\n"
                 + "전화하지 않고 **직접** 해결하실 수 있습니다.",
            Location = new(S(26), y), AutoSize = true, MaximumSize = new(S(500), 0),
            Font = new Font("맑은 고딕", 10f), ForeColor = Color.FromArgb(60, 70, 85), BackColor = Color.White,
        });
        y += S(76);

        Controls.Add(new Label
        {
            Text = "이 메 일", Location = new(S(26), y + S(7)), AutoSize = true,
            Font = new Font("맑은 고딕", 10f), ForeColor = Color.FromArgb(50, 55, 65), BackColor = Color.White,
        });
        _mail = new EmailInput { Parent = this };
        _mail.SetBounds(S(110), y, S(424), _mail.PreferredHeight);
        y += S(44);

        // Linked to the hidden ValueBox, so the verification works on the complete address, which
        // stays empty until both the id and the domain are filled.
        _verify = new VerifyBox(mail, db, Dalvavel.Core.Services.FormMailService.CodePurpose.EmailRegister, required: true)
                  { Parent = this };
        _verify.LinkTarget(_mail.ValueBox, Dalvavel.Core.Services.FormMailService.CodeChannel.Email, hint: "위 주소로 인증번호를 받아 확인합니다");
        _verify.SetBounds(S(26), y, S(508), _verify.PreferredHeight);
        y += _verify.Height + S(18);

        var save = UiStyle.MakeCardButton("등록하기", new Point(S(210), y), new Size(S(160), S(44)), UiStyle.Accent);
        save.Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold);
        save.Click += async (_, _) => await SaveAsync();
        Controls.Add(save);

        var skip = UiStyle.MakeCardButton("나중에", new Point(S(382), y), new Size(S(152), S(44)), UiStyle.CancelGray);
        skip.Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold);
        // Closing without setting DialogResult makes Ask return false.
        skip.Click += (_, _) => Close();
        Controls.Add(skip);

        // The height is set only now, because the VerifyBox's own height decides where the buttons
        // end up.
        ClientSize = new Size(S(560), y + S(62));
        UiStyle.RoundifyFields(this, UiStyle.FieldFill);   // 컨트롤을 모두 넣은 뒤 둥글림
    }

    async Task SaveAsync()
    {
        // Saving is blocked until the VerifyBox reports that the address has been verified.
        if (!_verify.RequireVerified(this, "이메일 등록")) return;

        string addr = _mail.Address.Trim();
        // On false the dialog stays open with an error notice, so the user can try again without
        // entering the code again.
        if (await _db.UpdateBranchEmailAsync(_branchId, addr))
        {
            UiStyle.ShowNotice(this, "✅", "등록했습니다", $"{addr}\n\n앞으로 비밀번호 찾기·인증 초기화를 직접 하실 수 있습니다.", UiStyle.Success);
            // Ask returns true only through this path.
            DialogResult = DialogResult.OK;
            Close();
        }
        else
        {
            UiStyle.ShowNotice(this, "❗", "이메일 등록", "저장하지 못했습니다. 잠시 후 다시 해보세요.", UiStyle.Danger);
        }
    }

    /// <summary>등록 창을 띄우고, 등록을 마쳤으면 true를 돌려줍니다.</summary>
    public static bool Ask(Form owner, FormMailService mail, DatabaseService db, string branchId, string branchName)
    {
        using var dlg = new EmailSetupDialog(mail, db, branchId, branchName);
        return dlg.ShowDialog(owner) == DialogResult.OK;
    }
}
