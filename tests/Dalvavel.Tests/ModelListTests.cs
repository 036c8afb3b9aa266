using System.Windows.Forms;

namespace Dalvavel.Tests;

/// <summary>The main window's model list as a logged-in branch uses it (MainForm under Xvfb).</summary>
public class ModelListTests
{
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
    }
}
