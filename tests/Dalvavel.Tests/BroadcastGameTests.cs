using Dalvavel.Core.Services;

namespace Dalvavel.Tests;

/// <summary>Broadcast notices, the game score board (Encrypt=True, so over the stand-in's TLS) and GoStop's
/// duplicate-move rule, through their Core services against the SQL stand-in.</summary>
public class BroadcastGameTests
{
    static string NewKey(int n = 10) => BoardServiceTests.NewKey(n);

    [Fact]
    public async Task BroadcastNoticeReachesItsGroupOnceAndStopsWhenTakenDown()
    {
        string mine = Seed.Branch(ad: "naviro"), other = Seed.Branch(ad: "dain");
        var hq = new BroadcastNoticeService();
        var agency = new BroadcastNoticeService("naviro");
        var now = DateTime.Now;
        int all = await hq.CreateAsync("전 지점 " + mine, "본문", new byte[] { 1, 2, 3 }, "a.png", null, "", now.AddMinutes(-1), now.AddHours(1), true, false, "본사");
        // An agency admin always posts to its own group, whatever target it names.
        int once = await agency.CreateAsync("한 번만 " + mine, null, null, null, null, "dain", now.AddMinutes(-1), now.AddHours(1), false, true, "naviroadmin");
        Assert.True(all > 0 && once > 0);

        async Task<int[]> Live(string id) => (await hq.GetActiveForBranchAsync(id)).Where(l => l.Idx == all || l.Idx == once).Select(l => l.Idx).ToArray();
        Assert.Equal(new[] { all, once }, await Live(mine));
        Assert.Equal(new[] { all }, await Live(other));
        Assert.True((await hq.GetActiveForBranchAsync(mine)).Single(l => l.Idx == all).HasImage);

        var row = (await hq.ListAsync()).Single(r => r.Idx == all);
        Assert.Equal((3L, true, ""), (row.ImageSize, row.IsLive, row.TargetAd));
        Assert.Equal(new[] { once }, (await agency.ListAsync()).Where(r => r.Idx == all || r.Idx == once).Select(r => r.Idx));
        Assert.Null(await agency.GetImageAsync(all));
        Assert.Equal(new byte[] { 1, 2, 3 }, await hq.GetImageAsync(all));

        // Read twice: one reader row, and a once-only notice is not shown to that branch again.
        await hq.MarkReadAsync(once, mine, "1.0");
        await hq.MarkReadAsync(once, mine, "1.1");
        Assert.Equal(mine, (await agency.ReadersAsync(once)).Single().BranchId);
        Assert.Equal(new[] { all }, await Live(mine));

        Assert.True(await hq.CancelAsync(all));
        Assert.False(await hq.CancelAsync(all));
        Assert.Empty(await Live(mine));
        Assert.False(await agency.DeleteAsync(all));
        Assert.True(await hq.DeleteAsync(all));
        Assert.True(await agency.DeleteAsync(once));
        Assert.Empty(await hq.ReadersAsync(once));
    }

    [Fact]
    public async Task GameScoresRankEachBranchByItsBestOverTls()
    {
        var svc = new GameScoreService();
        string game = NewKey(12), a = NewKey(), b = NewKey(), old = NewKey(), monday = NewKey();
        Assert.True(await svc.SaveAsync(game, a, "A점", 300, 3));
        Assert.True(await svc.SaveAsync(game, a, "A점", 900, 7));
        Assert.True(await svc.SaveAsync(game, b, "B점", 500, 5));
        Assert.False(await svc.SaveAsync(game, b, "B점", 0, 1));
        // Played before this week, and this Monday just after midnight.
        var today = DateTime.Today;
        foreach (var (id, score, at) in new[] { (old, 2000, today.AddDays(-8)), (monday, 100, today.AddDays(-(((int)today.DayOfWeek + 6) % 7)).AddSeconds(30)) })
            Seed.Exec("INSERT INTO dalvavel_game_score (game, branch_id, branch_name, score, wave, played_at) VALUES (@g, @b, N'', @s, 1, @t)",
                ("@g", game), ("@b", id), ("@s", score), ("@t", at));

        var rank = await svc.RankingAsync(game, b);
        Assert.False(GameScoreService.TableMissing);
        Assert.Equal(new[] { (old, 2000), (a, 900), (b, 500), (monday, 100) }, rank.All.Select(r => (r.Id, r.Score)));
        Assert.Equal(7, rank.All[1].Wave);
        Assert.Equal(new[] { a, b, monday }, rank.Week.Select(r => r.Id));
        Assert.Equal(new[] { a, b }, rank.Today.Select(r => r.Id).Where(id => id != monday));
        Assert.Equal(new GameScoreService.Mine(500, 5, 3, 1), rank.Me);
        Assert.Null((await svc.RankingAsync(game, NewKey())).Me);
    }

    [Fact]
    public async Task GoStopMoveSentTwiceCountsOnceAndAGameSettlesOnce()
    {
        var gs = new GoStopService();
        string host = NewKey(), guest = NewKey();
        var first = (await gs.WalletAsync(host, "주인"))!;
        Assert.Equal((GoStopService.Daily, true), (first.Money, first.Granted));
        Assert.False((await gs.WalletAsync(host, "주인"))!.Granted);   // once a day
        await gs.WalletAsync(guest, "손님");

        int room = await gs.HostAsync(host, "주인");
        var found = (await gs.FindAsync(guest, "손님"))!;
        Assert.Equal((room, 1, host), (found.Room, found.Seat, found.OppId));
        var seated = (await gs.WaitAsync(room, host))!;
        Assert.Equal((1, guest), (seated.Status, seated.OppId));
        Assert.True(await gs.AcceptAsync(room, host));
        Assert.Equal((4, found.Seed), (await gs.GuestStatusAsync(room, guest))!.Value);   // the guest learns the room's seed

        Assert.True(await gs.ActAsync(room, 1, 0, "{\"c\":12}"));
        Assert.False(await gs.ActAsync(room, 1, 0, "{\"c\":12}"));   // 2627: already in
        var polled = (await gs.PollAsync(room, guest, 0))!;
        Assert.Equal((1, 4), (polled.Actions.Count, polled.Status));

        // The loser pays what it has, not the whole stake; a second settle changes nothing.
        Assert.Equal((true, 2 * GoStopService.Daily), await gs.SettleAsync(room, host, 0, 10, GoStopService.MaxAmount, "고"));
        Assert.Equal((false, 0), await gs.SettleAsync(room, guest, 1, 10, GoStopService.MaxAmount, "고"));
        var lost = (await gs.WalletAsync(guest, "손님"))!;
        Assert.Equal((0, 1), (lost.Money, lost.Losses));
    }
}
