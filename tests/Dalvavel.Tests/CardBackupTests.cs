using System.Text;
using Dalvavel.Core.Services;

namespace Dalvavel.Tests;

/// <summary>Backup of a card to the PC and its restore. A card is a temp folder; a card "with a map"
/// gets a sparse 300 MB file, which only its size counts for.</summary>
public class CardBackupTests : IDisposable
{
    private readonly string _tmp = Path.Combine(Path.GetTempPath(), "dv-bak-" + Guid.NewGuid().ToString("N"));
    private string Card => Path.Combine(_tmp, "card");
    private string BackupRoot => CardBackupService.BackupRootFor(Path.Combine(_tmp, "maps"));

    public CardBackupTests() => Directory.CreateDirectory(Card);
    public void Dispose() => Directory.Delete(_tmp, true);

    private string Put(string rel, string text)
    {
        var p = Path.Combine(Card, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllText(p, text);
        return p;
    }

    private void PutVersion(string rel, string line)
    {
        var p = Path.Combine(Card, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllBytes(p, Encoding.GetEncoding(949).GetBytes(line + "\r\n"));
    }

    private string PutMap(long size = 300L * 1024 * 1024)
    {
        var p = Path.Combine(Card, "Map", "map.dat");
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        using (var fs = File.Create(p)) fs.SetLength(size);
        return p;
    }

    [Fact]
    public void BackupThenFindThenRestoreTheCard()
    {
        PutVersion("SpeedNavi_GiNi/VersionInfo.ver", "GINI|x|24.05|지니 G9|a|b|c|d|2024.05");
        var map = PutMap();
        Put("Config/setting.ini", "vol=3");
        Put("System Volume Information/IndexerVolumeGuid", "guid");

        var plan = CardBackupService.Decide(Card, BackupRoot, (m, v) => false);
        Assert.True(plan.Needed, plan.Reason);
        Assert.Equal(("지니 G9", "2024.05|24.05", 3), (plan.Model, plan.MapVer, plan.Files));
        Assert.StartsWith(Path.Combine(BackupRoot, "지니 G9_"), plan.DestDir);
        using (var fs = File.OpenWrite(map)) fs.SetLength(1000); // keep the copy small

        var (ok, msg) = CardBackupService.BackupAsync(Card, plan, null, CancellationToken.None).GetAwaiter().GetResult();
        Assert.True(ok, msg);
        Assert.Equal("vol=3", File.ReadAllText(Path.Combine(plan.DestDir, "Config", "setting.ini")));
        Assert.Equal(1000, new FileInfo(Path.Combine(plan.DestDir, "Map", "map.dat")).Length);
        Assert.False(Directory.Exists(Path.Combine(plan.DestDir, "System Volume Information")));
        Assert.Contains("모델    : 지니 G9", File.ReadAllText(Path.Combine(plan.DestDir, "_백업정보.txt")));
        Assert.Equal(new[] { plan.DestDir }, Directory.GetDirectories(BackupRoot));

        var found = CardBackupService.FindFor(BackupRoot, Card);
        Assert.NotNull(found);
        Assert.Equal((plan.DestDir, "지니 G9", "2024.05|24.05", 4), (found!.Dir, found.Model, found.MapVer, found.Files));

        File.WriteAllText(Path.Combine(Card, "Config", "setting.ini"), "broken");
        File.Delete(map);
        Put("extra.txt", "left alone");
        var (rok, rmsg) = CardBackupService.RestoreAsync(found.Dir, Card, null, CancellationToken.None).GetAwaiter().GetResult();
        Assert.True(rok, rmsg);
        Assert.Equal("vol=3", File.ReadAllText(Path.Combine(Card, "Config", "setting.ini")));
        Assert.Equal(1000, new FileInfo(map).Length);
        Assert.True(File.Exists(Path.Combine(Card, "extra.txt")));
        Assert.False(File.Exists(Path.Combine(Card, "_백업정보.txt")));
    }

    [Fact]
    public void DecideSkipsUnreadableSmallAndAlreadyHeldCardsButBacksUpUnknownOnes()
    {
        var missing = CardBackupService.Decide(Path.Combine(_tmp, "nocard"), BackupRoot, null);
        Assert.Equal((false, "카드를 읽을 수 없습니다"), (missing.Needed, missing.Reason));

        PutMap(300L * 1024 * 1024 - 1);
        Assert.False(CardBackupService.Decide(Card, BackupRoot, null).Needed);

        PutMap();
        // A short line under SpeedNavi_GiNi is passed over for the root VersionInfo.ver.
        PutVersion("SpeedNavi_GiNi/VersionInfo.ver", "GINI|x|24.05");
        PutVersion("VersionInfo.ver", "A|B|11.2|맵피 M7|c|d|e|f|2023.11");
        string? asked = null;
        var held = CardBackupService.Decide(Card, BackupRoot, (m, v) => { asked = m + "/" + v; return true; });
        Assert.False(held.Needed);
        Assert.Equal(("맵피 M7/2023.11|11.2", ""), (asked, held.DestDir));

        File.Delete(Path.Combine(Card, "VersionInfo.ver"));
        var unknown = CardBackupService.Decide(Card, BackupRoot, (m, v) => true);
        Assert.True(unknown.Needed);
        Assert.Contains("알 수 없습니다", unknown.Reason);
        Assert.StartsWith(Path.Combine(BackupRoot, "카드_"), unknown.DestDir);
    }

    [Fact]
    public void ListSkipsUnfinishedCopiesAndFindForTakesTheNewestOfTheModel()
    {
        void Backup(string name, string info)
        {
            Directory.CreateDirectory(Path.Combine(BackupRoot, name));
            File.WriteAllText(Path.Combine(BackupRoot, name, "_백업정보.txt"), info);
        }
        Backup("old", "뜬 때   : 2024-01-02 10:00\r\n모델    : 지니 G9\r\n지도버전: 2023.01|1\r\n");
        Backup("new", "뜬 때   : 2024-06-02 10:00\r\n모델    : 지니 G9\r\n지도버전: 2024.05|2\r\n");
        Backup("other", "뜬 때   : 2024-09-02 10:00\r\n모델    : 맵피 M7\r\n");
        Backup("new.받는중", "뜬 때   : 2025-01-01 10:00\r\n모델    : 지니 G9\r\n");

        var list = CardBackupService.List(BackupRoot);
        Assert.Equal(new[] { "other", "new", "old" }, list.Select(b => Path.GetFileName(b.Dir)));
        Assert.Equal(new DateTime(2024, 6, 2, 10, 0, 0), list[1].At);

        PutVersion("VersionInfo.ver", "A|B|2|지니 G9|c|d|e|f|2024.05");
        Assert.Equal("new", Path.GetFileName(CardBackupService.FindFor(BackupRoot, Card)!.Dir));
        PutVersion("VersionInfo.ver", "A|B|2|아틀란 A1|c|d|e|f|2024.05");
        Assert.Null(CardBackupService.FindFor(BackupRoot, Card));
    }

    [Fact]
    public void NothingToBackUpCancelAndMissingFoldersFailCleanly()
    {
        Put("a.txt", "a");
        var dest = Path.Combine(BackupRoot, "x");
        var idle = new CardBackupService.Plan(false, "", "", "", 0, 0, dest);
        Assert.False(CardBackupService.BackupAsync(Card, idle, null, CancellationToken.None).GetAwaiter().GetResult().ok);

        var plan = idle with { Needed = true };
        var (ok, msg) = CardBackupService.BackupAsync(Card, plan, null, new CancellationToken(true)).GetAwaiter().GetResult();
        Assert.Equal((false, "백업을 멈췄습니다."), (ok, msg));
        Assert.False(Directory.Exists(dest) || Directory.Exists(dest + ".받는중"));

        Assert.False(CardBackupService.RestoreAsync(dest, Card, null, CancellationToken.None).GetAwaiter().GetResult().ok);
        var (room, why) = CardBackupService.CheckRoom(dest, long.MaxValue / 4);
        Assert.False(room);
        Assert.Contains("남은 공간이 모자랍니다", why);
    }
}
