using System.Reflection;
using System.Windows.Forms;
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;

namespace Dalvavel.Tests;

/// <summary>The main window's model list and its 순정차량 바로실행 tiles as a logged-in branch uses them (MainForm under Xvfb).</summary>
public class ModelListTests
{
    /// <summary>🚗 순정차량 바로실행, then the tile at that row and column of HdkiaForm.</summary>
    static void ClickTile(MainFormHost host, int row, int col)
    {
        host.Ui(() => host.Form.BeginInvoke(new Action(host.Get<Button>("btnHdkia").PerformClick)));
        var page = host.WaitForForm<HdkiaForm>();
        Assert.NotNull(page);
        host.Ui(() =>
        {
            var tiles = (List<(Panel tile, int row, int col)>)typeof(HdkiaForm).GetField("_tiles", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(page)!;
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(tiles.Single(t => t.row == row && t.col == col).tile, new object[] { EventArgs.Empty });
        });
    }

    [Fact]
    public async Task AGiniRowTileRunsTheOemGiniRouteAndSaysWhyItCantStartHere()
    {
        var id = await MainFormHost.NewApprovedBranchAsync();
        using var host = new MainFormHost();
        host.LogIn(id, "first-pw1");
        ClickTile(host, 1, 0);   // 포터2(19년9월이후버전)
        Assert.True(host.WaitFor(() => host.Get<TextBoxBase>("txtLog").Text.Contains("[순정형지니] 포터2(19년9월이후버전) - UpdateCenter 실행 준비")));
        // No UpdateCenter on this PC: the user is told so.
        Form? notice = null;
        Assert.True(host.WaitFor(() => (notice = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != host.Form && f.Visible && f.Modal)) != null), "no notice");
        Assert.Contains("지니", host.Ui(() => notice!.Text));
        host.Ui(() => notice!.Close());
    }

    [Fact]
    public async Task TheVolkswagenTileDownloadsThePickedGroupsArchiveFromTheMakersPage()
    {
        var id = await MainFormHost.NewApprovedBranchAsync();
        string dl = Path.Combine(Path.GetTempPath(), "vw-" + id);
        var store = new AppSettingsService();
        var settings = store.Load();
        string before = settings.DownloadPath;
        settings.DownloadPath = dl;
        store.Save(settings);
        try
        {
            using var host = new MainFormHost();
            host.LogIn(id, "first-pw1");
            ClickTile(host, 0, 3);   // 폭스바겐 순정
            var vw = host.WaitForForm<VolkswagenUpdateForm>();
            Assert.NotNull(vw);
            var radios = host.Ui(() => vw!.Controls.OfType<RadioButton>().ToList());
            Assert.True(host.WaitFor(() => !radios[0].Text.Contains("크기 확인 중")), "the groups were not sized");
            var go = host.Ui(() => vw!.Controls.OfType<Button>().Single(b => b.Text.Contains("받기 시작")));
            host.Ui(() => { radios[0].Checked = true; vw!.BeginInvoke(new Action(go.PerformClick)); });
            Assert.True(host.WaitFor(() => vw!.Controls.OfType<Label>().Any(l => l.Text.Contains("다 받았습니다"))), "the download did not finish");
            // The page names the archive; it comes whole from the maker's host.
            Assert.True(new FileInfo(Path.Combine(dl, "Volkswagen", "MIB3_Meta_try.zip")).Length > 64 * 1024);
            host.Ui(() => vw!.Close());
        }
        finally
        {
            settings.DownloadPath = before;
            store.Save(settings);
            try { Directory.Delete(dl, true); } catch { }
        }
    }

    [Fact]
    public async Task SelectedRowEnablesStartAndStartReachesTheRowsRoute()
    {
        var id = await MainFormHost.NewApprovedBranchAsync();
        using var host = new MainFormHost();
        host.LogIn(id, "first-pw1");
        var start = host.Get<Button>("btnStartUpdate");
        Assert.False(host.Ui(() => start.Enabled));

        // The search selects its first row: the seed's T map Auto model.
        host.Ui(() => { host.Get<TextBox>("txtSearchModel").Text = "QM6 순정 T-MAP"; host.Get<Button>("btnSearchModel").PerformClick(); });
        Assert.True(host.WaitFor(() => start.Enabled), "the selected row did not enable the start button");

        host.Form.BeginInvoke(new Action(() => start.PerformClick()));
        Form? tmap = null;
        Assert.True(host.WaitFor(() => (tmap = Application.OpenForms.Cast<Form>()
            .FirstOrDefault(f => f != host.Form && f.Visible && f.Text.Contains("USB"))) != null), "the T map Auto route did not show its form");
        host.Ui(() => tmap!.Close());

        Assert.True(host.WaitFor(() => !host.Get<bool>("_installFlowBusy")), "the first start did not end");
        // An updater has just exited, so a press waits 2.5 s for its clean-up; a second press meanwhile is held.
        host.Ui(() =>
        {
            typeof(Dalvavel.UI.MainForm).GetField("_updaterExitedAt", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(host.Form, DateTime.Now);
            host.Form.BeginInvoke(new Action(start.PerformClick));
            host.Form.BeginInvoke(new Action(start.PerformClick));
        });
        Form? wait = null;
        Assert.True(host.WaitFor(() => (wait = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Text.Contains("잠시만요"))) != null), "the second press was not held");
        host.Ui(() => wait!.Close());
        Assert.True(host.WaitFor(() => (tmap = Application.OpenForms.Cast<Form>()
            .FirstOrDefault(f => f != host.Form && f.Visible && f.Text.Contains("USB"))) != null), "the first press did not go on");
        host.Ui(() => tmap!.Close());
    }
}
