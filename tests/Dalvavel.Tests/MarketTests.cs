using System.Reflection;
using System.Windows.Forms;
using Dalvavel.UI;
using Dalvavel.UI.Forms;

namespace Dalvavel.Tests;

/// <summary>The market opened from the main window's banner, as a new branch sees it the first time.</summary>
public class MarketTests
{
    [Fact]
    public async Task WelcomesMainButtonOpensTheWriteFormFilledWithTheShopsContact()
    {
        var id = await MainFormHost.NewApprovedBranchAsync();
        using var host = new MainFormHost();
        host.LogIn(id, "first-pw1");
        host.Ui(() => typeof(MainForm).GetMethod("ShowMarket", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(host.Form, null));

        var welcome = host.WaitForForm<MarketWelcomeForm>();
        Assert.NotNull(welcome);
        host.Ui(() => welcome!.Controls.OfType<Button>().First(b => b.Text.Contains("지금 올려 보기")).PerformClick());

        var write = host.WaitForForm<MarketWriteForm>();
        Assert.NotNull(write);
        string Field(string name) => host.Ui(() => ((TextBox)typeof(MarketWriteForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(write)!).Text);
        // branchplus2 of NewApprovedBranchAsync: cellphone 01055500101, address 서울
        Assert.Equal("서울", Field("_region"));
        Assert.Equal("01055500101", Field("_phone"));
        host.Ui(() => write!.Close());
    }
}
