using Dalvavel.Core.Models;
using Dalvavel.Core.Services;

namespace Dalvavel.Tests;

/// <summary>mt.ini on a card root. Under Mono the "drive" E is a folder named "E:\" in a temp dir,
/// so WriteHistory's "E" → "E:\" rule lands in it as it does on Windows.</summary>
public class CardHistoryTests : IDisposable
{
    private readonly string _tmp = Path.Combine(Path.GetTempPath(), "dv-hist-" + Guid.NewGuid().ToString("N"));
    private readonly string _letter, _root;

    public CardHistoryTests()
    {
        _letter = Path.Combine(_tmp, "E");
        _root = _letter + ":\\";
        Directory.CreateDirectory(_root);
    }

    public void Dispose()
    {
        CardHistoryService.UpdaterRunning = false;
        Directory.Delete(_tmp, true);
    }

    private string IniPath => Path.Combine(_root, CardHistoryService.FileName);

    [Fact]
    public void WriteThenReadThenClearTheCardRecord()
    {
        var model = new NaviModelItem { ModelName = "GX-700", Company = "파인", ModelGubun = "3D", Inavi3dDonorCode = " D-17 " };
        Assert.True(CardHistoryService.WriteHistory(_letter, model, "", pending: true, picked: true));

        var bytes = File.ReadAllBytes(IniPath);
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3).ToArray());
        var h = CardHistoryService.ReadHistory(_root);
        Assert.NotNull(h);
        Assert.Equal(("GX-700", "파인", "3D", "D-17", ""), (h!.ModelName, h.Company, h.Gubun, h.Inavi3dCode, h.Direct));
        Assert.True(h.Pending && h.Picked);
        Assert.True(DateTime.TryParse(h.Date, out var at) && Math.Abs((DateTime.Now - at).TotalMinutes) < 2);

        var log = new List<string>();
        Assert.True(CardHistoryService.ClearHistory(_letter + ":", log.Add));
        Assert.False(File.Exists(IniPath));
        Assert.Null(CardHistoryService.ReadHistory(_root));
        Assert.Single(log);
        Assert.False(CardHistoryService.ClearHistory(_root)); // nothing left to clear
    }

    [Fact]
    public void WriteIsRefusedOnSkipPathsAndWhileTheUpdaterRuns()
    {
        var plain = new NaviModelItem { ModelName = "M1" };
        Assert.False(CardHistoryService.WriteHistory(_letter, plain, "OEM:hdall"));
        Assert.False(CardHistoryService.WriteHistory(_letter, new NaviModelItem { ModelName = "M2", ModelIndex = "아이나비3D" }));
        Assert.False(CardHistoryService.WriteHistory(_letter, new NaviModelItem { ModelName = "M3", Category = VendorCategory.KiaAll3D }));
        Assert.False(CardHistoryService.WriteHistory(_letter, null!));
        Assert.False(CardHistoryService.WriteHistory(Path.Combine(_tmp, "Z"), plain)); // no such card
        Assert.False(File.Exists(IniPath));

        CardHistoryService.UpdaterRunning = true;
        Assert.False(CardHistoryService.WriteHistory(_letter, plain));
        Assert.True(CardHistoryService.WriteHistory(_letter, plain, beforeLaunch: true));
        var log = new List<string>();
        Assert.False(CardHistoryService.ClearHistory(_root, log.Add));
        Assert.True(File.Exists(IniPath));
        Assert.Contains("업데이터", Assert.Single(log));
    }

    [Fact]
    public void ReadParsesKeysLooselyAndTreatsNoModelAsUnknown()
    {
        File.WriteAllLines(IniPath, new[]
        {
            "[DALVAVEL]", "MODEL = A-1", "model=B-2", "Direct=commercial:tdcv", "no equals here", "=x",
            "Other=1", "Pending=yes", "picked=1",
        });
        var h = CardHistoryService.ReadHistory(_root)!;
        Assert.Equal(("B-2", "commercial:tdcv"), (h.ModelName, h.Direct));
        Assert.False(h.Pending);
        Assert.True(h.Picked);

        File.WriteAllLines(IniPath, new[] { "[DALVAVEL]", "Company=현대", "Model=" });
        Assert.Null(CardHistoryService.ReadHistory(_root));
        Assert.Null(CardHistoryService.ReadHistory(Path.Combine(_tmp, "none")));
    }
}
