using System.Reflection;
using System.Windows.Forms;
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;
using Microsoft.Data.SqlClient;

namespace Dalvavel.Tests;

/// <summary>
/// A shop's self-service through MainForm's own panels and windows under Xvfb, against the stand-ins:
/// the sign-up panel, the find panel's temporary password, and the settings window. Codes mailed by
/// the program are read from its mail service as the shop would read them from the mail.
/// </summary>
public class AccountSelfServiceTests
{
    static async Task UseMailStandIn()
    {
        using var conn = new SqlConnection(TestDb.Connection);
        await conn.OpenAsync();
        foreach (var (n, v) in new[] { ("mail_host", "127.0.0.1"), ("mail_port", "2525") })
        {
            using var cmd = new SqlCommand("DELETE FROM app_settings WHERE name = @n; INSERT INTO app_settings (name, value) VALUES (@n, @v)", conn);
            cmd.Parameters.AddWithValue("@n", n);
            cmd.Parameters.AddWithValue("@v", v);
            await cmd.ExecuteNonQueryAsync();
        }
    }

    static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.GetValue(o)!;

    static T Find<T>(Control root, Func<T, bool> match) where T : Control =>
        root.Controls.Cast<Control>().Select(c => c is T t && match(t) ? t : Find(c, match)).FirstOrDefault(c => c != null)!;

    /// <summary>Clicks later on the UI thread, so a notice the click opens does not hold the test.</summary>
    static void Click(MainFormHost host, Button b) => host.Ui(() => { host.Form.BeginInvoke(new Action(b.PerformClick)); });

    /// <summary>Waits for a notice card (a window other than MainForm) and closes it, handing back its copy box text.</summary>
    static string CloseNotice(MainFormHost host)
    {
        Form? f = null;
        Assert.True(host.WaitFor(() => (f = Application.OpenForms.Cast<Form>().FirstOrDefault(w => w != host.Form && w.Visible && w.Modal)) != null), "no notice");
        return host.Ui(() => { var text = Find<TextBox>(f!, t => t.ReadOnly)?.Text ?? ""; f!.Close(); return text; });
    }

    /// <summary>[인증 요청] of a verify box, then the code the program mailed.</summary>
    static void Verify(MainFormHost host, Control box, Func<TextBox> code)
    {
        var mail = host.Get<FormMailService>("_formMailService");
        host.Ui(() => mail.InvalidateSession());
        Click(host, host.Ui(() => Find<Button>(box, b => b.Text == "인증 요청")));
        CloseNotice(host);
        host.Ui(() => code().Text = mail.LastIssuedCode!);
    }

    [Fact]
    public async Task SignupWithAnApprovalCodeReachesThatAgencyWithTheAddressOnce()
    {
        await UseMailStandIn();
        using var host = new MainFormHost();
        string id = "t" + Guid.NewGuid().ToString("N").Substring(0, 12);
        host.Ui(() =>
        {
            host.Get<Button>("btnSvcApply").PerformClick();
            foreach (var (f, v) in new[] { ("_suId", id), ("_suPw", "first-pw1"), ("_suBranch", "지점" + id), ("_suPresident", "홍길동"),
                         ("_suCell", "01055500101"), ("_suPhone", "025550101"), ("_suAuth", "naviro"), ("_suBizNo", "1234567890"),
                         ("_suBirth", "800101"), ("_suAccount", "000123") })
                host.Get<TextBox>(f).Text = v;
            var addr = host.Get<AddressInput>("_suAddr");
            addr.Address = "서울 강남구 테헤란로 12";
            Field<TextBox>(addr, "_detail").Text = "2층 201호";
            host.Get<EmailInput>("_suEmail").Address = id + "@shop.example";
            host.Get<ComboBox>("_suBank").SelectedIndex = 0;
            foreach (var c in new[] { "_suAgreeTerms", "_suAgreePrivacy", "_suAgreeCms" }) host.Get<CheckBox>(c).Checked = true;
        });
        var mailBox = host.Get<VerifyBox>("_suVerifyMail");
        Verify(host, mailBox, () => Field<TextBox>(mailBox, "_code"));
        var smsBox = host.Get<VerifyBox>("_suVerifySms");
        if (host.Ui(() => smsBox.Visible)) Verify(host, smsBox, () => Field<TextBox>(smsBox, "_code"));
        Click(host, host.Ui(() => Find<Button>(host.Get<Panel>("_pnlSignup"), b => b.Text == "입  력")));
        CloseNotice(host);

        // The agency admin of 'naviro' sees it waiting for approval, with the address as typed.
        var pending = await new AdminBranchService("naviro", "naviro_try").GetPendingApprovalAsync();
        var row = Assert.Single(pending, r => r.Id == id);
        using var conn = new SqlConnection(TestDb.Connection);
        await conn.OpenAsync();
        using var cmd = new SqlCommand("SELECT branch_addr FROM branchplus2 WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@id", id);
        Assert.Equal("서울 강남구 테헤란로 12 2층 201호", await cmd.ExecuteScalarAsync());
    }

    [Fact]
    public async Task TheFindPanelsTemporaryPasswordLogsIn()
    {
        await UseMailStandIn();
        string other = await MainFormHost.NewApprovedBranchAsync();
        string id = await MainFormHost.NewApprovedBranchAsync();
        using var host = new MainFormHost();
        host.Ui(() =>
        {
            host.Get<Button>("btnSvcFindIdPw").PerformClick();
            host.Get<TextBox>("_fpId").Text = id;
            Field<EmailInput>(host.Get<object>("_fpVerify"), "MailInput").Address = id + "@shop.example";
        });
        var blk = host.Get<object>("_fpVerify");
        Verify(host, host.Ui(() => Field<TextBox>(blk, "Code").Parent!.Parent!), () => Field<TextBox>(blk, "Code"));
        var issue = host.Ui(() => Find<Button>(host.Get<Panel>("_pnlFind"), b => b.Text.Contains("임시 비밀번호")));
        // Verified for id, then the ID box changed to another branch: no password for that branch.
        host.Ui(() => host.Get<TextBox>("_fpId").Text = other);
        Click(host, issue);
        Assert.Equal("", CloseNotice(host));
        host.Ui(() => host.Get<TextBox>("_fpId").Text = id);
        Click(host, issue);
        string temp = CloseNotice(host);
        Assert.NotEqual("", temp);
        host.LogIn(id, temp);
    }

    [Fact]
    public async Task TheFindPanelsIdSearchNamesOnlyTheIdOfTheVerifiedAddress()
    {
        await UseMailStandIn();
        await MainFormHost.NewApprovedBranchAsync();   // another branch with the same phone and president
        string id = await MainFormHost.NewApprovedBranchAsync();
        using var host = new MainFormHost();
        host.Ui(() =>
        {
            host.Get<Button>("btnSvcFindIdPw").PerformClick();
            host.Get<TextBox>("_fiPhone").Text = "01055500101";
            host.Get<TextBox>("_fiPresident").Text = "홍길동";
            Field<EmailInput>(host.Get<object>("_fiVerify"), "MailInput").Address = id + "@shop.example";
        });
        var blk = host.Get<object>("_fiVerify");
        Verify(host, host.Ui(() => Field<TextBox>(blk, "Code").Parent!.Parent!), () => Field<TextBox>(blk, "Code"));
        Click(host, host.Ui(() => Find<Button>(host.Get<Panel>("_pnlFind"), b => b.Text.Contains("아이디 찾기"))));
        CloseNotice(host);
        // The one ID found is handed to the password card.
        Assert.True(host.WaitFor(() => host.Ui(() => host.Get<TextBox>("_fpId").Text) == id), "the verified branch's ID was not the one found");
    }

    [Fact]
    public async Task ASettingSavedInTheSettingsWindowIsReadBackByTheProgram()
    {
        string id = await MainFormHost.NewApprovedBranchAsync();
        using var host = new MainFormHost();
        host.LogIn(id, "first-pw1");
        host.Ui(() => host.Get<Button>("btnNavInavi3D").PerformClick());
        var settings = host.WaitForForm<SettingsForm>()!;
        bool want = !host.Get<bool>("_recentOn");
        host.Ui(() => Find<CheckBox>(settings, c => c.Text == "최근 작업 표시").Checked = want);
        Click(host, host.Ui(() => Find<Button>(settings, b => b.Text == "저  장")));
        Assert.True(host.WaitFor(() => host.Get<bool>("_recentOn") == want), "the side art did not take the saved setting");
    }

    [Fact]
    public async Task TheSideArtBesideTheModelListShowsTheBranchsRecentWork()
    {
        string id = await MainFormHost.NewApprovedBranchAsync();
        // a model of the list, and one that has left it since
        await AccountServiceTests.Sql("INSERT INTO branch_event (branch_id, kind, target, ok) VALUES (@id, 'install', N'[르노] QM6 순정 T-MAP', 1), (@id, 'install', N'[단종] 옛 모델', 1)", ("@id", id));
        var store = new AppSettingsService();
        var settings = store.Load();
        settings.RecentWork = true;
        store.Save(settings);
        using var host = new MainFormHost();
        host.LogIn(id, "first-pw1");
        Assert.True(host.WaitFor(() => host.Get<List<DatabaseService.RecentModel>>("_recent").Count > 0), "the recent work was not loaded");
        var art = host.Get<Panel>("_sideArt");
        var rows = host.Get<List<(System.Drawing.Rectangle, int)>>("_recentRects");
        // Each row that has slid in leaves its click area.
        Assert.True(host.WaitFor(() => host.Ui(() =>
        {
            using var bmp = new System.Drawing.Bitmap(art.Width, art.Height);
            art.DrawToBitmap(bmp, art.ClientRectangle);
            return rows.Count == 2;
        })), "the recent work was not drawn");
    }

    [Fact]
    public void TheTermsAndPrivacyTextsTheConsentButtonsShowAreInTheProgram()
    {
        foreach (var name in new[] { "Dalvavel.UI.Resources.terms.txt", "Dalvavel.UI.Resources.privacy.txt" })
            Assert.False(string.IsNullOrWhiteSpace(UiStyle.ReadResourceText(name)), name + " is missing");
    }
}
