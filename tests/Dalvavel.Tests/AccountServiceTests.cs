using Dalvavel.Core.Models;
using Dalvavel.Core.Services;
using Microsoft.Data.SqlClient;

namespace Dalvavel.Tests;

/// <summary>
/// The branch account jobs (sign-up, login gates, PC reset, find ID, temporary password, 1:1 inquiry)
/// through DatabaseService and its neighbours against the SQL Server stand-in, and mail through the
/// SMTP stand-in (stubs/smtp, 127.0.0.1:2525). Then the rules they rest on.
/// </summary>
public class AccountServiceTests
{
    // The services' own database (their connection strings are constants of the same form).
    const string Db = "Server=db.example;Database=dalvavel24_tory;User Id=app_user;Password=<password>;TrustServerCertificate=True;Encrypt=False;Connection Timeout=10;";

    internal static async Task<int> Sql(string sql, params (string Name, object Value)[] ps)
    {
        using var conn = new SqlConnection(Db);
        await conn.OpenAsync();
        using var cmd = new SqlCommand(sql, conn);
        foreach (var (n, v) in ps) cmd.Parameters.AddWithValue(n, v);
        return await cmd.ExecuteNonQueryAsync();
    }

    static async Task<object?> Scalar(string sql, params (string Name, object Value)[] ps)
    {
        using var conn = new SqlConnection(Db);
        await conn.OpenAsync();
        using var cmd = new SqlCommand(sql, conn);
        foreach (var (n, v) in ps) cmd.Parameters.AddWithValue(n, v);
        return await cmd.ExecuteScalarAsync();
    }

    static string NewId() => "t" + Guid.NewGuid().ToString("N").Substring(0, 12);

    static async Task SetSetting(string name, string value)
    {
        await Sql("DELETE FROM app_settings WHERE name = @n", ("@n", name));
        await Sql("INSERT INTO app_settings (name, value) VALUES (@n, @v)", ("@n", name), ("@v", value));
    }

    static BranchSignup Signup(string id, string cell) => new()
    {
        Id = id, Pass = "first-pw1", BranchName = "지점" + id, Cellphone = cell, Phone = "02-555-0101",
        President = "홍길동", Addr = "서울", BranchAd = "navi", BizNo = "1234567890", OnOff = "off",
        Email = id + "@shop.example", BirthDate = "800101", BizType = "서비스", Account = "국민은행 000",
    };

    [Fact]
    public async Task BranchAccountJobsRunEndToEnd()
    {
        var db = new DatabaseService();
        string id = NewId(), cell = "010" + new Random().Next(10000000, 99999999);

        // Sign up: pending, so the login gate refuses it (suspended and waiting for approval).
        await db.InsertBranchSignupAsync(Signup(id, cell));
        Assert.True(await db.BranchIdExistsAsync(id));
        var pending = await db.AuthenticateBranchAsync(id, "first-pw1");
        Assert.NotNull(pending);
        Assert.True(pending!.IsSuspended && pending.IsPendingApproval);

        // Approved by head office, then a normal login.
        await Sql("UPDATE branchplus2 SET onoff = 'on', signup_state = '' WHERE id = @id", ("@id", id));
        var acc = await db.AuthenticateBranchAsync(id, "first-pw1");
        Assert.False(acc!.IsSuspended || acc.IsPendingApproval);
        await new BranchEventService().LogAsync("login", id, acc.DisplayName, null, true, null);
        var log = await new BranchEventService().RecentAsync("login", id, 1, 10);
        Assert.Contains(log, e => e.Ok && e.Target == acc.DisplayName);

        // The login registered this PC (MainForm's job); the shop then moves to a new PC and resets
        // the binding with a code mailed to its registered address.
        await Sql("UPDATE branchplus2 SET branch_mac = 'AA-BB-CC-00-11-22', branch_ip2 = '203.0.113.5' WHERE id = @id", ("@id", id));
        await SetSetting("mail_host", "127.0.0.1");
        await SetSetting("mail_port", "2525");
        var mail = new FormMailService();
        Assert.Equal(DatabaseService.ResetVerify.Ok,
            await db.VerifyPcResetInfoAsync(id, "홍길동", "first-pw1", "123-45-67890", id + "@shop.example", false, "198.51.100.7"));
        Assert.True(await mail.SendVerifyCodeMailAsync(id + "@shop.example", "493817", FormMailService.CodePurpose.PcReset));
        var reset = await db.RequestPcIpResetAsync(id, "홍길동", "first-pw1", mail.LastIssuedCode!, "1234567890");
        Assert.True(reset.Ok, reset.Message);
        Assert.Equal("", (await db.AuthenticateBranchAsync(id, "first-pw1"))!.RegisteredMac);
        Assert.Equal(1, await db.GetPcResetRemainingTodayAsync(id));
        // The code was spent.
        Assert.False((await db.RequestPcIpResetAsync(id, "홍길동", "first-pw1", "493817", "1234567890")).Ok);

        // Five wrong passwords lock the id; finding the id and a temporary password unlock it.
        for (int i = 0; i < 5; i++) Assert.Null(await db.AuthenticateBranchAsync(id, "wrong"));
        Assert.True(await db.IsBranchLockedAsync(id));
        Assert.Contains(id, await db.FindBranchIdsAsync(cell, "홍길동"));
        Assert.True(await db.BranchEmailMatchesAsync(id, id.ToUpperInvariant() + "@SHOP.EXAMPLE"));
        var temp = await db.IssueTempPasswordAsync(id);
        await DatabaseService.UnlockBranchLoginAsync(id, "임시 비밀번호 발급");
        Assert.Null(await db.AuthenticateBranchAsync(id, "first-pw1"));
        Assert.NotNull(await db.AuthenticateBranchAsync(id, temp!));

        // A 1:1 inquiry, answered by head office, shows as an unread answer until opened.
        await db.InsertQnaAsync("지점" + id, cell, "", "", "지도 추가 부탁합니다", id, "지도추가요청", "");
        var mine = await db.GetMyQnaAsync(id, "지점" + id, 50);
        Assert.Single(mine);
        Assert.False(mine[0].Unread);
        await Sql("UPDATE branch_qna SET answer = @a, answer_at = GETDATE() WHERE inx = @i", ("@a", "올렸습니다"), ("@i", mine[0].Inx));
        mine = await db.GetMyQnaAsync(id, "", 50);
        Assert.Equal("올렸습니다", mine[0].Answer);
        Assert.True(mine[0].Unread);
        Assert.Equal(1, await db.CountUnreadAnswersAsync(id, ""));
        await db.MarkQnaReadAsync(mine[0].Inx);
        Assert.Equal(0, await db.CountUnreadAnswersAsync(id, ""));
    }

    [Fact]
    public async Task PcResetStopsAfterTwoADayAndNeedsTheRightIdentity()
    {
        var db = new DatabaseService();
        string id = NewId();
        await db.InsertBranchSignupAsync(Signup(id, "01012345678"));
        Assert.Equal(DatabaseService.ResetVerify.WrongBizNo, await db.RequestPcResetAsync(id, "홍길동", "first-pw1", "999", false));
        // Claiming admin does not help an account without the admin grant.
        Assert.Equal(DatabaseService.ResetVerify.WrongPresident, await db.RequestPcResetAsync(id, "", "", "", true));
        Assert.Equal(DatabaseService.ResetVerify.Ok, await db.RequestPcResetAsync(id, "홍길동", "first-pw1", "1234567890", false));
        Assert.Equal(DatabaseService.ResetVerify.Ok, await db.RequestPcResetAsync(id, "홍길동", "first-pw1", "1234567890", false));
        Assert.Equal(0, await db.GetPcResetRemainingTodayAsync(id));
        Assert.Equal(DatabaseService.ResetVerify.Limit, await db.RequestPcResetAsync(id, "홍길동", "first-pw1", "1234567890", false));
        // A restricted branch (branch_mac '1') stays restricted through a reset.
        string other = NewId();
        await db.InsertBranchSignupAsync(Signup(other, "01012345678"));
        await Sql("UPDATE branchplus2 SET branch_mac = '1' WHERE id = @id", ("@id", other));
        await db.RequestPcResetAsync(other, "홍길동", "first-pw1", "1234567890", false);
        Assert.Equal("1", await Scalar("SELECT branch_mac FROM branchplus2 WHERE id = @id", ("@id", other)));
    }

    [Fact]
    public async Task LockCountsWrongPasswordsSinceTheLastLogin()
    {
        var db = new DatabaseService();
        string id = NewId();
        // An account made before hashing: plain password in branch_pass.
        await Sql("INSERT INTO branchplus2 (id, branch_pass, branch_name, onoff, login_fails, regdate) VALUES (@id, 'old-pw', @n, 'on', 0, GETDATE())",
            ("@id", id), ("@n", "지점" + id));
        for (int i = 0; i < 4; i++) await db.AuthenticateBranchAsync(id, "nope");
        Assert.Equal(4, await db.ConsecutiveLoginFailsAsync(id));
        Assert.NotNull(await db.AuthenticateBranchAsync(id, "old-pw"));
        Assert.Equal(0, await db.ConsecutiveLoginFailsAsync(id));
        for (int i = 0; i < DatabaseService.LockAfterFails; i++) await db.AuthenticateBranchAsync(id, "nope");
        Assert.True(await db.IsBranchLockedAsync(id));
        // Locked: even the right password is refused, and a sixth try does not change the count.
        Assert.Null(await db.AuthenticateBranchAsync(id, "old-pw"));
        Assert.Equal(5, await db.ConsecutiveLoginFailsAsync(id));
        await DatabaseService.UnlockBranchLoginAsync(id, "어드민 test");
        Assert.NotNull(await db.AuthenticateBranchAsync(id, "old-pw"));
    }

    // RFC 6238 appendix B, SHA-1, secret "12345678901234567890"; the six-digit code is the last six
    // digits of the published eight.
    [Theory]
    [InlineData(59L, "287082")]
    [InlineData(1111111109L, "081804")]
    [InlineData(1111111111L, "050471")]
    [InlineData(1234567890L, "005924")]
    [InlineData(2000000000L, "279037")]
    [InlineData(20000000000L, "353130")]
    public void TotpAcceptsTheRfc6238VectorsOncePerStep(long unixTime, string code)
    {
        string secret = TotpService.ToBase32(System.Text.Encoding.ASCII.GetBytes("12345678901234567890"));
        var at = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(unixTime);
        long step = unixTime / 30;
        Assert.Equal(step, TotpService.Check(secret, code, -1, at));
        // 30 seconds later the code is still taken (one step of clock drift), not after.
        Assert.Equal(step, TotpService.Check(secret, code, -1, at.AddSeconds(30)));
        Assert.Equal(-1, TotpService.Check(secret, code, -1, at.AddSeconds(90)));
        // A step already used is not taken again.
        Assert.Equal(-1, TotpService.Check(secret, code, step, at));
    }
}
