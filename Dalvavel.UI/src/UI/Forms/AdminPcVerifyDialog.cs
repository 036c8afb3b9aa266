using Dalvavel.Core.Models;
using Dalvavel.Core.Services;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 관리자 계정이 등록되지 않은 PC 에서 로그인할 때의 본인 확인 — 그 계정에 등록된 이메일로 인증번호를 받아 넣어야 한다.
/// 받을 곳은 등록된 이메일로 정해져 있어 바꿀 수 없다. 등록된 이메일이 없거나 확인하지 않고 닫으면 false.
/// </summary>
public static class AdminPcVerifyDialog
{
    public static async Task<bool> AskAsync(IWin32Window owner, BranchAccount account, FormMailService formMailService,
        DatabaseService dbService, string publicIp, Action<string> log)
    {
        string email;
        try { email = (await dbService.GetBranchContactAsync(account.Id)).Email; }
        catch (Exception ex)
        {
            log("[관리자 PC] 등록 이메일을 읽지 못했습니다 - " + ex.Message);
            UiStyle.ShowNotice(owner, "⚠", "관리자 PC 확인", "등록된 이메일을 읽지 못해 이 PC 를 확인할 수 없습니다.\n잠시 뒤 다시 로그인해 주세요.", UiStyle.Warning);
            return false;
        }
        if (!email.Contains('@'))
        {
            log("[관리자 PC] " + account.DisplayName + " - 등록된 이메일이 없어 PC 확인을 할 수 없습니다.");
            UiStyle.ShowNotice(owner, "⚠", "관리자 PC 확인", "이 관리자 계정에 등록된 이메일이 없어 이 PC 를 확인할 수 없습니다.", UiStyle.Warning);
            return false;
        }

        int dpi = (owner as Control)?.CurrentDpi ?? 96;
        int Sc(int v) => (int)(v * dpi / 96f);
        bool ok = false;
        var dlg = UiStyle.MakeCardDialog(new Size(Sc(560), Sc(300)));
        int x = Sc(28), w = dlg.ClientSize.Width - x * 2;
        int y = UiStyle.AddCardBand(dlg, "🖥", "관리자 PC 확인", UiStyle.Accent) + Sc(18);

        var lead = Fit(new Label
        {
            Text = account.DisplayName + " 관리자 계정으로 등록되지 않은 PC 에서 로그인합니다.\n"
                 + "등록된 이메일(" + Mask(email) + ")로 인증번호를 받아 넣으면 이 PC 를 등록합니다.",
            Font = new Font("맑은 고딕", 10f), ForeColor = UiStyle.TextBlack, BackColor = Color.White,
            Location = new Point(x, y), AutoSize = false, Size = new Size(w, 0),
        });
        dlg.Controls.Add(lead);
        y = lead.Bottom + Sc(6);
        var ip = new Label
        {
            Text = "이 PC 공인 IP: " + (string.IsNullOrWhiteSpace(publicIp) ? "(모름)" : publicIp.Trim()),
            Font = new Font("맑은 고딕", 9f), ForeColor = UiStyle.SoftText, BackColor = Color.White, Location = new Point(x, y), AutoSize = true,
        };
        dlg.Controls.Add(ip);
        y = ip.Bottom + Sc(16);

        // 보낼 곳은 등록된 이메일 — 보이지 않는 칸에 담아 인증 묶음에 잇는다(고칠 수 없다).
        var target = new TextBox { Text = email, Visible = false };
        dlg.Controls.Add(target);
        var verify = new VerifyBox(formMailService, dbService, FormMailService.CodePurpose.PcReset, account.Id, true);
        verify.LinkTarget(target, FormMailService.CodeChannel.Email, "이메일 인증");
        verify.LabelWidth = Sc(96);
        dlg.Controls.Add(verify);
        verify.PlaceRow(x, y, w);
        y = verify.Bottom + Sc(20);

        int bw = Sc(140), bh = Sc(44);
        var cancel = UiStyle.MakeSoftButton("취  소", new Point(dlg.ClientSize.Width - x - bw, y), new Size(bw, bh));
        var confirm = UiStyle.MakeCardButton("확  인", new Point(cancel.Left - Sc(8) - bw, y), new Size(bw, bh), UiStyle.Accent);
        cancel.Click += (_, _) => dlg.Close();
        confirm.Click += (_, _) =>
        {
            if (!verify.RequireVerified(dlg, "관리자 PC 확인")) return;
            ok = true;
            dlg.Close();
        };
        dlg.Controls.Add(confirm);
        dlg.Controls.Add(cancel);
        dlg.AcceptButton = confirm;
        dlg.CancelButton = cancel;
        dlg.ClientSize = new Size(dlg.ClientSize.Width, y + bh + Sc(22));

        bool verified = await UiStyle.ShowAsync(dlg, () => ok && verify.IsVerified, owner);
        log("[관리자 PC] " + account.DisplayName + (verified ? " - 이메일 인증으로 이 PC 를 확인했습니다." : " - PC 확인을 하지 않고 닫았습니다."));
        return verified;
    }

    // 주소 가운데를 가린다 — "abcdef@x.com" → "ab****@x.com".
    private static string Mask(string email)
    {
        int at = email.IndexOf('@');
        string local = email.Substring(0, at);
        return (local.Length <= 2 ? local.Substring(0, Math.Min(1, local.Length)) : local.Substring(0, 2))
             + new string('*', Math.Max(1, local.Length - 2)) + email.Substring(at);
    }

    // 글 높이에 맞춘다 — 줄바꿈한 높이를 재서 정한다(AutoSize 로는 Mono 에서 줄바꿈한 줄이 잘린다).
    private static Label Fit(Label l)
    {
        l.Height = TextRenderer.MeasureText(l.Text, l.Font, new Size(l.Width, 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height + 4;
        return l;
    }
}
