using Dalvavel.Core.Services;

namespace Dalvavel.Tests;

/// <summary>The pure rules under the updater launch and the product check (no windows, no registry).</summary>
public class UpdaterTests
{
    [Fact]
    public void TheExecutableIsCutFromACommandOrIconValue()
    {
        Assert.Equal(@"C:\Program Files\Navigation Updater\bin\Navigation Updater.exe",
            ExternalUpdaterService.ExeOfCommand("\"C:\\Program Files\\Navigation Updater\\bin\\Navigation Updater.exe\" \"%1\""));
        Assert.Equal(@"C:\FineEz\FineEzDownloader.exe", ExternalUpdaterService.ExeOfCommand(@"C:\FineEz\FineEzDownloader.exe,0"));
        Assert.Equal("", ExternalUpdaterService.ExeOfCommand("\"unclosed"));
        Assert.Equal("", ExternalUpdaterService.ExeOfCommand("rundll32"));
    }

    [Fact]
    public void AProductIsReadOnlyWhenTheComboBoxesAgreeOnOneValue()
    {
        Assert.Equal("QXD5000 16GB", WindowAutomationService.PickProductChoice(new[] { "", " QXD5000 16GB ", "qxd5000 16gb" }));
        Assert.Equal("", WindowAutomationService.PickProductChoice(new[] { "QXD5000 16GB", "32GB" }));
        Assert.Equal("", WindowAutomationService.PickProductChoice(new[] { "", "  " }));
    }
}
