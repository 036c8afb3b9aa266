using Dalvavel.InputAgent;

namespace Dalvavel.Tests;

/// <summary>The agent's command-line modes, through AgentEntry.TryRun as Program.Main calls it.</summary>
[Collection("Console")]
public class AgentTests
{
    private static (bool Handled, string Output) Run(params string[] argv)
    {
        var old = Console.Out;
        var sw = new StringWriter();
        Console.SetOut(sw);
        try { return (AgentEntry.TryRun(argv), sw.ToString()); }
        finally { Console.SetOut(old); }
    }

    [Fact]
    public void DiskModePrintsFreeSpaceCleanupAndLastRun()
    {
        var (handled, output) = Run("Dalvavel.UI.exe", "disk");
        Assert.True(handled);
        Assert.Contains("여유", output);
        Assert.Contains("정리거리", output);
        Assert.Contains("앱실행", output);
    }

    [Fact]
    public void CheckModePrintsOnePassOfTheWatch()
    {
        var (handled, output) = Run("Dalvavel.UI.exe", "--input-agent-check");
        Assert.True(handled);
        Assert.Contains("재부팅", output);
        Assert.Contains("백신", output);
    }

    [Fact]
    public void NoModeOrUnknownModeIsLeftToTheProgram()
    {
        Assert.False(Run("Dalvavel.UI.exe").Handled);
        Assert.False(Run("Dalvavel.UI.exe", "--stucktest").Handled);
    }
}
