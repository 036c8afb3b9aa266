using Dalvavel.Core.Services;

namespace Dalvavel.Tests;

/// <summary>End-of-service maps, T map Auto lists and safe-driving data against the web stand-in.</summary>
public class MapServicesTests
{
    public MapServicesTests() => WebStub.EnsureRunning();

    private static Task<(bool Ok, string Message)> Install(GiniEolMapService.Entry e, string card)
    {
        var step = GiniEolMapService.ToPlan(e)[0];
        return new DriveFileInstallService().InstallToDriveAsync(step.graph, card, null, null, CancellationToken.None,
            Path.Combine(card + "-dl"), null, step.search);
    }

    [Fact]
    public async Task EolMapIsFoundAndUnpackedOntoTheCard()
    {
        var entry = await GiniEolMapService.FindAsync("gnt-eol-try ");
        Assert.NotNull(entry);
        var card = WebStub.NewCard();
        Assert.False(GiniEolMapService.CardHasMapData(card));

        var (ok, message) = await Install(entry!, card);

        Assert.True(ok, message);
        Assert.True(GiniEolMapService.CardHasMapData(card));
        Assert.True(GiniEolMapService.CardAlreadyHas(card, entry));
        Assert.Equal("2019.03.15", GiniEolMapService.MapDateText(entry));
        Assert.Equal("GNT-EOL-TRY", GiniEolMapService.OtherModelOnCard(card, "GNT-OTHER"));
        Assert.Null(GiniEolMapService.OtherModelOnCard(card, "GNT-EOL-TRY"));
    }

    [Fact]
    public async Task EolEntryWhoseZipIsOnNoMirrorFailsAndLeavesTheCardEmpty()
    {
        var entry = await GiniEolMapService.FindAsync("GNT-EOL-GONE");
        var card = WebStub.NewCard();

        var (ok, _) = await Install(entry!, card);

        Assert.False(ok);
        Assert.Empty(Directory.EnumerateFileSystemEntries(card));
        Assert.Null(await GiniEolMapService.FindAsync("NO-SUCH-MODEL"));
    }

    [Fact]
    public async Task TmapAutoPageListsItsFilesNewestFirstAndNarrowsToTheModel()
    {
        const string page = "https://www.tmapmobility.com/support/auto/renault/s-link/update";
        Assert.True(TmapAutoInstallService.IsPageUrl(page));
        Assert.False(TmapAutoInstallService.IsPageUrl("https://r2.mapfiles.example/tmap/SLink_QM6_Map_20240115.zip"));

        var files = await new TmapAutoInstallService().ListFilesAsync(page);

        Assert.Equal(new[] { "QM6 지도 (2024.01.15)", "QM6 펌웨어 (2024.01.10)", "XM3 지도 (2023.11.20)" }, files.Select(f => f.Title));
        Assert.Equal(new[] { "지도", "펌웨어", "지도" }, files.Select(f => f.Kind));
        Assert.Equal("S-Link QM6", files[1].Product);
        Assert.Equal("2024.01.15", files[0].Version);
        Assert.Equal(2, TmapAutoInstallService.OnlyFor(files, "[르노] QM6 순정 T-MAP").Count);
        Assert.Equal(3, TmapAutoInstallService.OnlyFor(files, "[르노] SM6 순정 T-MAP").Count);
    }

    [Fact]
    public async Task SafeRoadReleaseReplacesOnlyTheStaleFilesOnTheCard()
    {
        var svc = new SafeRoadService();
        var rel = await svc.GetCurrentAsync();
        Assert.NotNull(rel);
        Assert.Equal(new DateTime(2026, 3, 1), rel!.DataAt);

        var card = WebStub.NewCard();
        Directory.CreateDirectory(Path.Combine(card, "Data"));
        foreach (var n in new[] { "SafeCam.dat", "SafeZone.dat" })
        {
            var p = Path.Combine(card, "Data", n);
            File.WriteAllText(p, "old");
            File.SetLastWriteTime(p, new DateTime(2025, 12, 1));
        }
        File.WriteAllText(Path.Combine(card, "Other.dat"), "not ours");
        Assert.Equal(2, svc.FindTargets(card).Count(t => svc.IsStale(t, rel)));

        var zip = await svc.EnsureZipAsync(rel, null);
        var res = svc.Apply(card, rel, zip!, null);

        Assert.Equal((1, 0), (res.Done, res.Failed));    // SafeZone.dat is not in this release: left as it is
        Assert.StartsWith("SAFECAM 2026-03", File.ReadAllText(Path.Combine(card, "Data", "SafeCam.dat")));
        Assert.Equal(new[] { "어린이보호구역" }, svc.FindTargets(card).Where(t => svc.IsStale(t, rel)).Select(t => t.Kind));
    }
}
