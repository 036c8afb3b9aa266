using Dalvavel.Core.Models;
using Dalvavel.Core.Services;

namespace Dalvavel.Tests;

/// <summary>Card detection, settings, download clean-up and the update version rule, on folders laid out like cards.</summary>
public class CardServicesTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "dv-card-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

    private string Card(string name, params string[] entries)
    {
        string root = Path.Combine(_dir, name);
        Directory.CreateDirectory(root);
        foreach (var e in entries)
        {
            string p = Path.Combine(root, e.Replace('\\', Path.DirectorySeparatorChar));
            if (e.EndsWith("\\")) Directory.CreateDirectory(p);
            else { Directory.CreateDirectory(Path.GetDirectoryName(p)!); File.WriteAllText(p, e == "Device.uid" ? "QXD5000_3D_ABCDEF\r\n" : "x"); }
        }
        return root;
    }

    [Fact]
    public void DetectsEachMakerFromTheCardRoot()
    {
        var inavi = MemoryCardAnalyzer.AnalyzeAll(Card("inavi", "iNavi3D\\", "Device.uid", "QXD5000.ver"));
        Assert.Equal(VendorCategory.Inavi, inavi[0].Category);
        Assert.True(inavi[0].IsInavi3dCard && inavi[0].AutoStart);
        Assert.Equal("QXD5000_3D_ABCDEF", inavi[0].InaviUidLine);
        Assert.Equal("QXD5000", inavi[0].MemoryVersion);
        Assert.True(MemoryCardAnalyzer.AnalyzeAll(Card("inavi-nouid", "iNavi\\map.dat"))[0].InaviUidMissing);

        var gini = MemoryCardAnalyzer.AnalyzeAll(Card("gini", "SpeedNavi_GiNi\\VersionInfo.ver", "GNX_HM500.ver"))[0];
        Assert.Equal(VendorCategory.GiniMappy, gini.Category);
        Assert.Equal(new[] { "GNX_HM500.ver" }, gini.MemoryVersions);
        Assert.True(MemoryCardAnalyzer.AnalyzeAll(Card("mappy-nover", "Mappy\\map.dat"))[0].GiniVerMissing);

        var atlan = MemoryCardAnalyzer.AnalyzeAll(Card("atlan", "AT500_INFO.txt"))[0];
        Assert.Equal(VendorCategory.Atlan, atlan.Category);

        var fine = MemoryCardAnalyzer.AnalyzeAll(Card("fine", "Finesn.bin", "Photo\\LXQ900.jpg", "AT500_INFO.txt"))[0];
        Assert.Equal(VendorCategory.FineDrive, fine.Category);
        Assert.Equal(new[] { "LXQ900.jpg", "AT500_INFO.txt" }, fine.MemoryVersions);
        Assert.True(MemoryCardAnalyzer.AnalyzeAll(Card("fine-nophoto", "Finesn.bin"))[0].FineNoPhoto);

        var oem = MemoryCardAnalyzer.AnalyzeAll(Card("oem", "data_2024.mcd"))[0];
        Assert.Equal(VendorCategory.Oem, oem.Category);
        Assert.True(MemoryCardAnalyzer.IsNaviRemovable(Path.Combine(_dir, "oem")));

        var bbTop = MemoryCardAnalyzer.ListCardTopEntries(Card("bb", "Normal\\", "Event\\"));
        Assert.True(MemoryCardAnalyzer.LooksLikeBlackboxCard(bbTop));
        Assert.Equal("블랙박스 메모리", MemoryCardAnalyzer.AnalyzeAll(Path.Combine(_dir, "bb"))[0].IgnoredReason);

        var unknown = MemoryCardAnalyzer.AnalyzeAll(Card("unknown", "readme.txt"));
        Assert.Single(unknown);
        Assert.Null(unknown[0].Category);
        Assert.Equal("", MemoryCardAnalyzer.SearchKeywordForCard(unknown));
    }

    [Fact]
    public void OemBrandIsReadFromTheVerNameButNotFromGiniPrefixes()
    {
        Assert.Equal(VendorCategory.OemHyundai, MemoryCardAnalyzer.DeduceOemBrandFromVerName("HM_NAVI24.ver"));
        Assert.Equal(VendorCategory.OemKiaGenesis, MemoryCardAnalyzer.DeduceOemBrandFromVerName("kia-std5"));
        Assert.Null(MemoryCardAnalyzer.DeduceOemBrandFromVerName("GNX_HM500.ver"));
        Assert.Equal("QXD5000", MemoryCardAnalyzer.CodeFromUidLine("QXD5000_3D_ABCDEF"));
    }

    [Fact]
    public void SettingsAreSavedAndReadBack()
    {
        var store = new AppSettingsService(Path.Combine(_dir, "settings.json"));
        Assert.True(store.Load().GreetingVoice);   // nothing saved yet: defaults
        var s = store.Load();
        string dl = Path.Combine(_dir, "maps");
        s.DownloadPath = dl;
        s.RemoteSupportHost = "remote.support.example";
        s.RemoteSupportPort = 7001;
        Assert.True(store.Save(s));
        store.SetPortHintOff("TryAnotherPort@Reader");

        var back = store.Load();
        Assert.Equal(dl, back.DownloadPath);
        Assert.Equal(7001, back.RemoteSupportPort);
        Assert.True(store.IsPortHintOff("tryanotherport@reader"));
        Assert.Equal(dl, back.GetEffectiveDownloadPath(VendorCategory.Inavi));
    }

    [Fact]
    public void DownloadPathProblemsAreNamed()
    {
        Assert.Null(AppSettingsService.DownloadPathProblem(""));
        Assert.Null(AppSettingsService.DownloadPathProblem(Path.Combine(_dir, "ok")));
        Assert.Equal(AppSettingsService.DownloadPathIssue.Network, AppSettingsService.DownloadPathProblem(@"\\nas\maps"));
        var blocked = Path.Combine(_dir, "file-in-the-way");
        Directory.CreateDirectory(_dir);
        File.WriteAllText(blocked, "x");
        Assert.Equal(AppSettingsService.DownloadPathIssue.NotWritable, AppSettingsService.DownloadPathProblem(Path.Combine(blocked, "sub")));
    }

    [Fact]
    public void CleanupEmptiesDownloadFoldersButKeepsThem()
    {
        string dl = Card("dl", "a.zip", "part\\b.bin");
        var s = new DalvavelSettings { DownloadPath = dl, InaviDataPath = Path.GetPathRoot(dl)! };
        Assert.Equal(1, DownloadCleanupService.DeleteDownloadedFiles(s));   // the drive root is never a target
        Assert.True(Directory.Exists(dl));
        Assert.Empty(Directory.GetFileSystemEntries(dl));
        Assert.Equal(0, DownloadCleanupService.DeleteDownloadedFiles(s));
    }

    [Fact]
    public void UpdateIsOfferedOnlyForAHigherVersion()
    {
        Assert.False(AppUpdateService.IsNewer(Version.Parse("2026.8.20"), Version.Parse("2026.8.20.0")));
        Assert.True(AppUpdateService.IsNewer(Version.Parse("2026.8.21"), Version.Parse("2026.8.20.5")));
        Assert.False(AppUpdateService.IsNewer(null, Version.Parse("1.0")));
    }
}
