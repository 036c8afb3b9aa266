using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Dalvavel.Core.Models;
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;

namespace Dalvavel.Tests;

/// <summary>The session as a shop uses it through the main window (MainForm under Xvfb, against the stand-ins).</summary>
public class SessionTests
{
    [Fact]
    public async Task LogoutReturnsToTheLoginCardAndAnotherBranchLogsIn()
    {
        string first = await MainFormHost.NewApprovedBranchAsync(), second = await MainFormHost.NewApprovedBranchAsync();
        using var host = new MainFormHost();
        host.LogIn(first, "first-pw1");
        host.Ui(() => host.Get<Button>("btnLogout").PerformClick());
        Assert.False(host.LoggedIn);
        Assert.True(host.Get<Button>("btnLogin").Visible);
        host.LogIn(second, "first-pw1");
        Assert.Equal(second, host.Get<BranchAccount>("_loginAccount").Id);
    }

    /// <summary>Closes the notices that come up within the time and tells whether one had that title.</summary>
    static bool SawNotice(MainFormHost host, string title, int seconds = 30)
    {
        Form? f = null;
        while (host.WaitFor(() => (f = Application.OpenForms.Cast<Form>().FirstOrDefault(w => w != host.Form && w.Visible && w.Modal)) != null, seconds))
            if (host.Ui(() => { var t = f!.Text; f.Close(); return t; }) == title) return true;
        return false;
    }

    [Fact]
    public async Task AfterLogoutAnotherBranchIsShownABroadcastTheFirstHasRead()
    {
        string first = await MainFormHost.NewApprovedBranchAsync(), second = await MainFormHost.NewApprovedBranchAsync();
        string title = "지점 공지 " + first;
        var now = DateTime.Now;
        var svc = new BroadcastNoticeService("navi");
        // Live for minutes only: a run stopped midway leaves no notice in the way of later logins of the agency.
        int idx = await svc.CreateAsync(title, "본문", null, null, null, "navi", now.AddMinutes(-1), now.AddMinutes(3), false, false, "naviadmin");
        try
        {
            using var host = new MainFormHost();
            host.LogIn(first, "first-pw1");
            Assert.True(SawNotice(host, title), "the first branch was not shown the notice");
            // Closing the notice marks it read for the first branch (broadcast_read).
            var until = DateTime.Now.AddSeconds(30);
            while (!(await svc.ReadersAsync(idx)).Any(r => r.BranchId == first) && DateTime.Now < until)
                await Task.Delay(200);
            host.Ui(() => host.Get<Button>("btnLogout").PerformClick());
            Assert.Equal("", host.Ui(() => host.Get<TextBox>("txtLoginPw").Text));
            host.LogIn(second, "first-pw1");
            Assert.True(SawNotice(host, title), "the second branch was not shown the notice");
        }
        finally { await svc.DeleteAsync(idx); }
    }

    [Fact]
    public void TheWindowShownAgainAfterAWhileHiddenRepaints()
    {
        using var host = new MainFormHost();
        // Hidden as for an app update: no animated art is visible, while the pulse timer goes on.
        host.Ui(() => host.Form.Hide());
        Thread.Sleep(4000);
        host.Ui(() =>
        {
            host.Form.Show();
            var art = host.Get<Panel>("_preLoginArt");
            using var bmp = new Bitmap(art.Width, art.Height);
            art.DrawToBitmap(bmp, new Rectangle(Point.Empty, bmp.Size));
        });
    }

    [Fact]
    public async Task AHandledRestartCommandIsNotHandledAgain()
    {
        string id = await MainFormHost.NewApprovedBranchAsync();
        using var host = new MainFormHost();
        host.LogIn(id, "first-pw1");
        // The head office's command lands once the first heartbeat has made the branch's presence row.
        var until = DateTime.Now.AddSeconds(30);
        while (!await new PresenceService().SetCommandAsync(id, PresenceService.CmdRestart) && DateTime.Now < until)
            await Task.Delay(300);
        var beat = typeof(Dalvavel.UI.MainForm).GetMethod("PresenceBeatAsync", BindingFlags.Instance | BindingFlags.NonPublic)!;
        for (int i = 0; i < 2; i++)
            await host.Ui(() => (Task)beat.Invoke(host.Form, null)!);
        string log = host.Get<TextBoxBase>("txtLog").Text;
        Assert.Single(log.Split('\n'), l => l.Contains("[관리자] 재시작 요청을 받았지만"));
    }

    [Fact]
    public async Task TheIdleBoardsLatencyComesFromTheConfiguredAddress()
    {
        string id = await MainFormHost.NewApprovedBranchAsync();
        using var host = new MainFormHost();
        MainFormHost.SetPingHost("ping.invalid");   // answers nothing
        host.LogIn(id, "first-pw1");
        IdleBoard? board = null;
        Assert.True(host.WaitFor(() => (board = host.Get<IdleBoard>("_idleBoard")) is { Visible: true } && board.Pings.Count > 0));
        Assert.True(host.Ui(() => board!.Width > 100 && board.Height > 100 && board.Pings.Last() < 0));
        MainFormHost.SetPingHost("127.0.0.1");      // this machine answers
        Assert.True(host.WaitFor(() => board!.Pings.Last() >= 0));
    }
}
