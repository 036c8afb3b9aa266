/*
 * Keeps go-stop wallets, two-player rooms and move logs in SQL Server. Each database method opens
 * its own connection and swallows failures, returning null, -1, 0, false or an empty list where a
 * result is expected. A match moves a room through status codes: the host opens it (0), a guest
 * claims it and sets the seed (1), the host accepts (4), players exchange numbered moves through
 * ActAsync and PollAsync, and SettleAsync ends it (2) and moves money between wallets; cancelling
 * sets 3. Each side refreshes its own seen time while waiting or polling, and FindAsync and
 * PollAsync read those times to judge whether the other player is still there.
 */
using Microsoft.Data.SqlClient;

namespace Dalvavel.Core.Services;

/// <summary>고스톱. 공유 SQL Server 에 둔다 — dalvavel_* 명명(공유 DB라 dbo 금지).
/// 지갑은 지점(branch)마다 하루 한 번 5,000 점이 지급되는 재화.
/// 대전은 시드를 방에 두고 수 하나씩만 주고받는다.</summary>
public sealed class GoStopService
{
    /// <summary>매일 지급 포인트 (날짜가 바뀐 뒤 처음 지갑을 읽을 때 SQL 이 지급).</summary>
    public const int Daily = 5000;
    /// <summary>
    /// Besides the per-point rates, these are reused as cut lengths: ids are cut to 50 characters
    /// and names to 100, the widths of branch_id and branch_name, and move JSON to 50 * 8 = 400,
    /// the width of the json column.
    /// </summary>
    public const int PerPointPvp = 100, PerPointCpu = 50;
    /// <summary>한판 지불 상한. 진 쪽은 잔액과 이 상한 가운데 작은 쪽만 잃는다(마이너스 불가).</summary>
    public const int MaxAmount = 30000;
    /// <summary>
    /// Static, so shared by every instance. It is set when a query fails with SQL Server error 208
    /// (invalid object name) in WalletAsync, CpuResultAsync, FindAsync, HostAsync or RankAsync, and
    /// it is cleared again after a successful call to any of them.
    /// </summary>
    public static bool TableMissing { get; private set; }
    /// <summary>
    /// The index on (status, host_seen) matches the filter FindAsync uses to look for a waiting
    /// room whose host was seen recently.
    /// </summary>
    public const string CreateTableSql = @"CREATE TABLE dalvavel_gs_wallet (
  branch_id   VARCHAR(50)   NOT NULL PRIMARY KEY,
  branch_name NVARCHAR(100) NOT NULL DEFAULT '',
  money       INT           NOT NULL DEFAULT 0,
  last_grant  DATE          NULL,
  wins        INT NOT NULL DEFAULT 0, losses INT NOT NULL DEFAULT 0, draws INT NOT NULL DEFAULT 0,
  updated_at  DATETIME      NOT NULL DEFAULT GETDATE()
);
CREATE TABLE dalvavel_gs_room (
  room_id    INT IDENTITY(1,1) PRIMARY KEY,
  host_id    VARCHAR(50)   NOT NULL, host_name  NVARCHAR(100) NOT NULL DEFAULT '',
  guest_id   VARCHAR(50)   NULL,     guest_name NVARCHAR(100) NULL,
  seed       INT           NOT NULL DEFAULT 0,
  status     TINYINT       NOT NULL DEFAULT 0,
  per_point  INT           NOT NULL DEFAULT 100,
  created_at DATETIME NOT NULL DEFAULT GETDATE(), host_seen DATETIME NOT NULL DEFAULT GETDATE(), guest_seen DATETIME NULL,
  result     NVARCHAR(400) NULL
);
CREATE INDEX IX_gs_room_wait ON dalvavel_gs_room (status, host_seen);
CREATE TABLE dalvavel_gs_action (
  room_id INT NOT NULL, seq INT NOT NULL, by_seat TINYINT NOT NULL, json NVARCHAR(400) NOT NULL,
  at DATETIME NOT NULL DEFAULT GETDATE(),
  PRIMARY KEY (room_id, seq)
);";

    public sealed record Wallet(int Money, bool Granted, int Wins, int Losses, int Draws);
    /// <summary>
    /// Seat 0 is the host and seat 1 the guest. When Waiting is true a new room was opened, and
    /// Seed and the opponent fields are still 0 and empty until WaitAsync reports a guest.
    /// </summary>
    public sealed record Found(int Room, int Seat, int Seed, string OppId, string OppName, bool Waiting);
    public sealed record WaitResult(int Status, int Seed, string OppId, string OppName);
    public sealed record Act(int Seq, int Seat, string Json);
    /// <summary>
    /// OppSeenAgo is 9999 when the opponent has no seen time yet, for example a room without a
    /// guest.
    /// </summary>
    public sealed record Polled(List<Act> Actions, int Status, int OppSeenAgo, string? Result);
    public sealed record RankRow(string Id, string Name, int Money, int Wins, int Losses);
    /// <summary>
    /// Each method builds and disposes its own SqlConnection from this string, so no connection or
    /// transaction is shared between calls.
    /// </summary>
    private readonly string _cs = "Server=db.dalvavel.example;Database=dalvavel_gostop;User Id=dalvavel_app;Password=<password>;TrustServerCertificate=False;Encrypt=True;Connection Timeout=10;";

    /// <summary>
    /// Null or empty input becomes an empty string, so parameters are never null; longer strings
    /// keep only their first n characters.
    /// </summary>
    private static string Cut(string s, int n) => string.IsNullOrEmpty(s) ? "" : s.Length <= n ? s : s[..n];

    /// <summary>지갑이 없으면 만들고, 그 날짜에 지급이 안 됐으면 5,000 점을 더해 준다(날짜가 바뀌어 처음 접속한 지점).</summary>
    public async Task<Wallet?> WalletAsync(string id, string name)
    {
        try
        {
            using var conn = new SqlConnection(_cs);
            await conn.OpenAsync();
            // The grant is a single UPDATE whose WHERE clause only matches when last_grant is
            // before today, and it sets @g to 1 only when a row matched. A wallet created here
            // starts at 0 with a NULL last_grant, so it is paid at once. If a wallet at 1,200 was
            // last paid yesterday, the first call today returns 6,200 with Granted true, and a
            // second call returns 6,200 with Granted false.
            const string sql = @"IF NOT EXISTS (SELECT 1 FROM dalvavel_gs_wallet WHERE branch_id=@b) INSERT INTO dalvavel_gs_wallet (branch_id, branch_name) VALUES (@b, @n);
DECLARE @g INT = 0;
UPDATE dalvavel_gs_wallet SET money = money + @d, last_grant = CAST(GETDATE() AS date), branch_name=@n, updated_at=GETDATE(), @g = 1
 WHERE branch_id=@b AND (last_grant IS NULL OR last_grant < CAST(GETDATE() AS date));
SELECT money, @g, wins, losses, draws FROM dalvavel_gs_wallet WHERE branch_id=@b";
            using var cmd = new SqlCommand(sql, conn); cmd.CommandTimeout = 10;
            cmd.Parameters.AddWithValue("@b", Cut(id, PerPointCpu));
            cmd.Parameters.AddWithValue("@n", Cut(name, PerPointPvp));
            cmd.Parameters.AddWithValue("@d", Daily);
            using var r = await cmd.ExecuteReaderAsync();
            // No row means nothing was read back, and the caller gets null just as for a database
            // error.
            if (!await r.ReadAsync()) return null;
            TableMissing = false;
            return new Wallet(r.GetInt32(0), r.GetInt32(1) == 1, r.GetInt32(2), r.GetInt32(3), r.GetInt32(4));
        }
        catch (SqlException e) when (e.Number == 208) { TableMissing = true; return null; }
        catch { return null; }
    }

    /// <summary>CPU 대국 결과 반영. 이기면 금액을 더하고, 질 때는 가진 돈만큼만 잃는다(마이너스 불가). 새 잔액, 실패는 -1.</summary>
    public async Task<int> CpuResultAsync(string id, int outcome, int amount)
    {
        // Negative amounts become 0 and anything over 30,000 becomes 30,000 before the SQL runs.
        amount = Math.Clamp(amount, 0, MaxAmount);
        // Only the sign of @o matters: positive is a win, negative a loss, zero a draw. A loss
        // takes the smaller of the balance and the amount, so 8,000 money losing 12,000 ends at 0.
        // The UPDATE does not create a wallet, so an unknown id selects no row and the method
        // returns -1.
        const string sql = @"UPDATE dalvavel_gs_wallet SET money = CASE WHEN @o > 0 THEN money + @a WHEN @o < 0 THEN money - CASE WHEN money < @a THEN money ELSE @a END ELSE money END,
 wins = wins + CASE WHEN @o > 0 THEN 1 ELSE 0 END, losses = losses + CASE WHEN @o < 0 THEN 1 ELSE 0 END, draws = draws + CASE WHEN @o = 0 THEN 1 ELSE 0 END,
 updated_at = GETDATE() WHERE branch_id=@b;
SELECT money FROM dalvavel_gs_wallet WHERE branch_id=@b";
        try
        {
            using var conn = new SqlConnection(_cs);
            await conn.OpenAsync();
            using var cmd = new SqlCommand(sql, conn); cmd.CommandTimeout = 10;
            cmd.Parameters.AddWithValue("@b", Cut(id, PerPointCpu));
            cmd.Parameters.AddWithValue("@o", outcome);
            cmd.Parameters.AddWithValue("@a", amount);
            return await cmd.ExecuteScalarAsync() is int m ? m : -1;
        }
        catch (SqlException e) when (e.Number == 208) { TableMissing = true; return -1; }
        catch { return -1; }
    }

    /// <summary>대전 상대 찾기. 최근 15초 안에 살아 있던 대기 방이 있으면 그 방에 앉고, 없으면 방을 열고 기다린다.</summary>
    public async Task<Found?> FindAsync(string id, string name)
    {
        try
        {
            using var conn = new SqlConnection(_cs);
            await conn.OpenAsync();
            // Only the guest path uses this seed; it is written into the claimed room so both
            // players can start from the same value.
            int seed = Random.Shared.Next(1, int.MaxValue);
            // One statement both claims and reads back the room, so the guest learns the room id
            // and host only for the row this UPDATE changed. Rooms whose host has not refreshed
            // host_seen within 15 seconds, and the caller's own rooms, are skipped.
            const string take = @"UPDATE TOP (1) dalvavel_gs_room SET guest_id=@b, guest_name=@n, status=1, guest_seen=GETDATE(), seed=@s
 OUTPUT inserted.room_id, inserted.host_id, inserted.host_name
 WHERE status=0 AND host_id<>@b AND host_seen > DATEADD(second, -15, GETDATE())";
            using (var cmd = new SqlCommand(take, conn))
            {
                cmd.CommandTimeout = 10;
                cmd.Parameters.AddWithValue("@b", Cut(id, PerPointCpu));
                cmd.Parameters.AddWithValue("@n", Cut(name, PerPointPvp));
                cmd.Parameters.AddWithValue("@s", seed);
                using var r = await cmd.ExecuteReaderAsync();
                if (await r.ReadAsync())
                {
                    TableMissing = false;
                    return new Found(r.GetInt32(0), 1, seed, r.GetString(1), r.GetString(2), false);
                }
            }
            // Reached only when no room was claimed. The caller's older waiting rooms (status 0)
            // are cancelled first so that at most one of them stays open. ExecuteScalar returns
            // the room id from the INSERT's OUTPUT because the UPDATE produces no result set; 0
            // comes back if nothing was returned.
            const string host = @"UPDATE dalvavel_gs_room SET status=3 WHERE host_id=@b AND status=0;
INSERT INTO dalvavel_gs_room (host_id, host_name, per_point) OUTPUT inserted.room_id VALUES (@b, @n, @p)";
            using (var cmd = new SqlCommand(host, conn))
            {
                cmd.CommandTimeout = 10;
                cmd.Parameters.AddWithValue("@b", Cut(id, PerPointCpu));
                cmd.Parameters.AddWithValue("@n", Cut(name, PerPointPvp));
                cmd.Parameters.AddWithValue("@p", PerPointPvp);
                int room = (int)(await cmd.ExecuteScalarAsync() ?? 0);
                TableMissing = false;
                return new Found(room, 0, 0, "", "", true);
            }
        }
        catch (SqlException e) when (e.Number == 208) { TableMissing = true; return null; }
        catch { return null; }
    }

    /// <summary>방을 연다. 이 지점이 열어 둔 대기·신청 중인 방은 취소해 지난 초대가 남지 않게 한다.</summary>
    public async Task<int> HostAsync(string id, string name)
    {
        try
        {
            using var conn = new SqlConnection(_cs);
            await conn.OpenAsync();
            // Unlike FindAsync, this also cancels rooms where a guest has already sat down (status
            // 1) but the host has not yet accepted.
            const string sql = @"UPDATE dalvavel_gs_room SET status=3 WHERE host_id=@b AND status IN (0,1);
INSERT INTO dalvavel_gs_room (host_id, host_name, per_point) OUTPUT inserted.room_id VALUES (@b, @n, @p)";
            using var cmd = new SqlCommand(sql, conn); cmd.CommandTimeout = 10;
            cmd.Parameters.AddWithValue("@b", Cut(id, PerPointCpu));
            cmd.Parameters.AddWithValue("@n", Cut(name, PerPointPvp));
            cmd.Parameters.AddWithValue("@p", PerPointPvp);
            TableMissing = false;
            return (int)(await cmd.ExecuteScalarAsync() ?? 0);
        }
        catch (SqlException e) when (e.Number == 208) { TableMissing = true; return 0; }
        catch { return 0; }
    }

    /// <summary>기다림 상태 읽기 + 주인이 살아 있음을 서버에 알린다. 결과: 상태(1=상대 도착, 2=끝, 3=취소), 시드, 상대.</summary>
    public async Task<WaitResult?> WaitAsync(int room, string id)
    {
        try
        {
            using var conn = new SqlConnection(_cs);
            await conn.OpenAsync();
            // Only the host's id refreshes host_seen, and that refresh keeps the room inside
            // FindAsync's 15-second window. The SELECT runs for any caller, so a non-host can
            // still read the status. The seed is 0 and the guest fields are empty until a guest
            // claims the room.
            const string sql = @"UPDATE dalvavel_gs_room SET host_seen=GETDATE() WHERE room_id=@r AND host_id=@b;
SELECT status, seed, ISNULL(guest_id,''), ISNULL(guest_name,'') FROM dalvavel_gs_room WHERE room_id=@r";
            using var cmd = new SqlCommand(sql, conn); cmd.CommandTimeout = 10;
            cmd.Parameters.AddWithValue("@r", room);
            cmd.Parameters.AddWithValue("@b", Cut(id, PerPointCpu));
            using var r = await cmd.ExecuteReaderAsync();
            if (!await r.ReadAsync()) return null;
            return new WaitResult(r.GetByte(0), r.GetInt32(1), r.GetString(2), r.GetString(3));
        }
        catch { return null; }
    }

    public async Task CancelAsync(int room, string id)
    {
        // Either player may cancel, but only before the host accepts; a room already in play (4)
        // or finished (2) is left unchanged.
        const string sql = "UPDATE dalvavel_gs_room SET status=3 WHERE room_id=@r AND (host_id=@b OR guest_id=@b) AND status IN (0,1)";
        try
        {
            using var conn = new SqlConnection(_cs);
            await conn.OpenAsync();
            using var cmd = new SqlCommand(sql, conn); cmd.CommandTimeout = 10;
            cmd.Parameters.AddWithValue("@r", room);
            cmd.Parameters.AddWithValue("@b", Cut(id, PerPointCpu));
            await cmd.ExecuteNonQueryAsync();
        }
        catch { }
    }

    /// <summary>손님 쪽 상태 조회. 방장의 수락(상태 4)을 기다리는 동안 손님이 살아 있음을 알리고 (상태, 방장 이름)을 돌려준다. 읽기 실패는 null.</summary>
    public async Task<(int Status, string Opp)?> GuestStatusAsync(int room, string guestId)
    {
        try
        {
            using var conn = new SqlConnection(_cs);
            await conn.OpenAsync();
            // Only the guest's id refreshes guest_seen. The status is returned as stored, so the
            // caller must tell 1 (still waiting for the host), 3 (cancelled) and 4 (started)
            // apart.
            const string sql = @"UPDATE dalvavel_gs_room SET guest_seen=GETDATE() WHERE room_id=@r AND guest_id=@b;
SELECT status, host_name FROM dalvavel_gs_room WHERE room_id=@r";
            using var cmd = new SqlCommand(sql, conn); cmd.CommandTimeout = 10;
            cmd.Parameters.AddWithValue("@r", room);
            cmd.Parameters.AddWithValue("@b", Cut(guestId, PerPointCpu));
            using var r = await cmd.ExecuteReaderAsync();
            if (!await r.ReadAsync()) return null;
            return (r.GetByte(0), r.GetString(1));
        }
        catch { return null; }
    }

    /// <summary>신청을 수락하고 시작. 상대가 앉은 방(상태 1)만 받아들인다.</summary>
    public async Task<bool> AcceptAsync(int room, string hostId)
    {
        try
        {
            using var conn = new SqlConnection(_cs);
            await conn.OpenAsync();
            // True only when exactly one row changed, meaning the caller is the host and a guest
            // was seated. Repeating the call after success returns false because the status is no
            // longer 1.
            const string sql = "UPDATE dalvavel_gs_room SET status=4, host_seen=GETDATE() WHERE room_id=@r AND host_id=@b AND status=1";
            using var cmd = new SqlCommand(sql, conn); cmd.CommandTimeout = 10;
            cmd.Parameters.AddWithValue("@r", room);
            cmd.Parameters.AddWithValue("@b", Cut(hostId, PerPointCpu));
            return await cmd.ExecuteNonQueryAsync() == 1;
        }
        catch { return false; }
    }

    /// <summary>수 하나를 보낸다. (방, 수번호)가 PK 라 겹쳐 보내도 수가 두 번 들어가지 않는다.</summary>
    public async Task<bool?> ActAsync(int room, int seq, int seat, string json)
    {
        // The primary key on (room_id, seq) makes a resend of the same move number fail instead of
        // adding a second row.
        const string sql = @"INSERT INTO dalvavel_gs_action (room_id, seq, by_seat, json) VALUES (@r, @s, @by, @j)";
        try
        {
            using var conn = new SqlConnection(_cs);
            await conn.OpenAsync();
            using var cmd = new SqlCommand(sql, conn); cmd.CommandTimeout = 10;
            cmd.Parameters.AddWithValue("@r", room);
            cmd.Parameters.AddWithValue("@s", seq);
            cmd.Parameters.AddWithValue("@by", (byte)seat);
            cmd.Parameters.AddWithValue("@j", Cut(json, PerPointCpu * 8));
            await cmd.ExecuteNonQueryAsync();
            return true;
        }
        catch (SqlException e) when (e.Number == 2627 || e.Number == 2601) { return false; }   // 이미 들어간 수 — 정상
        catch { return null; }                                                            // 일시적 실패 — 호출자가 다시 보낸다
    }

    /// <summary>폴링 한 번으로 새 수·방 상태·상대가 마지막으로 보인 뒤 지난 초·결과를 함께 받는다.
    /// 호출한 쪽의 seen 시각도 갱신한다.</summary>
    public async Task<Polled?> PollAsync(int room, string id, int since)
    {
        // The batch returns two result sets: the new moves, then one room row. The opponent's seen
        // time is chosen by whether the caller is the host, so any non-host id is measured against
        // host_seen. A NULL seen time makes DATEDIFF NULL, which becomes 9999 below.
        const string sql = @"UPDATE dalvavel_gs_room SET host_seen = CASE WHEN host_id=@b THEN GETDATE() ELSE host_seen END,
                           guest_seen = CASE WHEN guest_id=@b THEN GETDATE() ELSE guest_seen END WHERE room_id=@r;
SELECT seq, by_seat, json FROM dalvavel_gs_action WHERE room_id=@r AND seq>@s ORDER BY seq;
SELECT status, DATEDIFF(second, CASE WHEN host_id=@b THEN guest_seen ELSE host_seen END, GETDATE()), result FROM dalvavel_gs_room WHERE room_id=@r";
        try
        {
            using var conn = new SqlConnection(_cs);
            await conn.OpenAsync();
            using var cmd = new SqlCommand(sql, conn); cmd.CommandTimeout = 10;
            cmd.Parameters.AddWithValue("@r", room);
            cmd.Parameters.AddWithValue("@b", Cut(id, PerPointCpu));
            // Callers pass the highest seq they already hold; only later moves come back, in
            // ascending order, so 0 returns the whole log.
            cmd.Parameters.AddWithValue("@s", since);
            using var r = await cmd.ExecuteReaderAsync();
            var acts = new List<Act>();
            while (await r.ReadAsync()) acts.Add(new Act(r.GetInt32(0), r.GetByte(1), r.GetString(2)));
            int status = 0, ago = 0; string? result = null;
            // If the room row is missing, status and ago stay 0 and result stays null, while any
            // moves are still returned.
            if (await r.NextResultAsync() && await r.ReadAsync())
            {
                status = r.GetByte(0);
                ago = r.IsDBNull(1) ? 9999 : r.GetInt32(1);
                result = r.IsDBNull(2) ? null : r.GetString(2);
            }
            return new Polled(acts, status, ago, result);
        }
        catch { return null; }
    }

    /// <summary>정산. 진행 중(상태 4)인 방만 끝냄(상태 2)으로 바꾸므로 같은 판을 두 번 정산하지 못한다.
    /// 이긴 쪽으로 돈을 옮기고 새 잔액을 함께 돌려준다. 실패면 (false, -1).</summary>
    public async Task<(bool Ok, int Money)> SettleAsync(int room, string id, int winnerSeat, int points, int amount, string reason)
    {
        amount = Math.Clamp(amount, 0, MaxAmount);
        try
        {
            using var conn = new SqlConnection(_cs);
            await conn.OpenAsync();
            using var tx = conn.BeginTransaction();
            // Builds the result text by hand as {"w":..,"p":..,"a":..,"r":".."}. The reason is cut
            // to 20 characters and stripped of double quotes so it cannot end the string early.
            string json = $"{{\"w\":{winnerSeat},\"p\":{points},\"a\":{amount},\"r\":\"{Cut(reason, 20).Replace("\"", "")}\"}}";
            // The status=4 condition lets only one settle succeed: a second call finds the room
            // already at 2 and changes nothing. Only the host or the guest can mark it. OUTPUT
            // hands back both ids, which decide whose wallets change.
            const string mark = @"UPDATE dalvavel_gs_room SET status=2, result=@j OUTPUT inserted.host_id, inserted.guest_id
 WHERE room_id=@r AND status=4 AND (host_id=@b OR guest_id=@b)";
            using var m = new SqlCommand(mark, conn, tx) { CommandTimeout = 10 };
            m.Parameters.AddWithValue("@r", room);
            m.Parameters.AddWithValue("@b", Cut(id, PerPointCpu));
            m.Parameters.AddWithValue("@j", json);
            string? host = null, guest = null;
            using (var r = await m.ExecuteReaderAsync())
                if (await r.ReadAsync()) { host = r.GetString(0); guest = r.IsDBNull(1) ? null : r.GetString(1); }
            // Nothing was marked, or there is no guest, so the transaction is undone and the
            // caller gets false with a fresh balance read on a separate connection.
            if (host == null || guest == null) { tx.Rollback(); return (false, await MoneyAsync(id)); }   // 이미 정산됐거나 진행 중인 방이 아님

            // Any winnerSeat other than 0 or 1 is settled as a draw.
            if (winnerSeat is 0 or 1)
            {
                string win = winnerSeat == 0 ? host : guest, loss = winnerSeat == 0 ? guest : host;
                // 진 사람은 가진 돈만큼만 잃는다(마이너스 불가). 이긴 사람은 그만큼만 받는다(돈이 사라지지도 생기지도 않는다).
                const string pay = @"DECLARE @paid INT = (SELECT CASE WHEN money < @a THEN money ELSE @a END FROM dalvavel_gs_wallet WHERE branch_id=@l);
IF @paid IS NULL SET @paid = 0;
UPDATE dalvavel_gs_wallet SET money = money - @paid, losses = losses + 1, updated_at=GETDATE() WHERE branch_id=@l;
IF NOT EXISTS (SELECT 1 FROM dalvavel_gs_wallet WHERE branch_id=@w) INSERT INTO dalvavel_gs_wallet (branch_id) VALUES (@w);
UPDATE dalvavel_gs_wallet SET money = money + @paid, wins = wins + 1, updated_at=GETDATE() WHERE branch_id=@w;";
                using var cmd = new SqlCommand(pay, conn, tx) { CommandTimeout = 10 };
                cmd.Parameters.AddWithValue("@a", amount); cmd.Parameters.AddWithValue("@l", loss); cmd.Parameters.AddWithValue("@w", win);
                await cmd.ExecuteNonQueryAsync();
            }
            else
            {
                // A draw moves no money; it only counts a draw for both players.
                const string d = "UPDATE dalvavel_gs_wallet SET draws = draws + 1, updated_at=GETDATE() WHERE branch_id IN (@h, @g)";
                using var cmd = new SqlCommand(d, conn, tx) { CommandTimeout = 10 };
                cmd.Parameters.AddWithValue("@h", host); cmd.Parameters.AddWithValue("@g", guest);
                await cmd.ExecuteNonQueryAsync();
            }
            // The room mark and the wallet changes are committed together. If anything throws
            // before this point, the catch returns (false, -1) and the undisposed transaction is
            // rolled back when it is disposed.
            tx.Commit();
            // The balance is read after the commit, so it includes this settlement.
            return (true, await MoneyAsync(id));
        }
        catch { return (false, -1); }
    }

    private async Task<int> MoneyAsync(string id)
    {
        try
        {
            using var conn = new SqlConnection(_cs);
            await conn.OpenAsync();
            using var cmd = new SqlCommand("SELECT money FROM dalvavel_gs_wallet WHERE branch_id=@b", conn); cmd.CommandTimeout = 10;
            cmd.Parameters.AddWithValue("@b", Cut(id, PerPointCpu));
            // -1 stands for both a missing wallet and a failed read.
            return await cmd.ExecuteScalarAsync() is int m ? m : -1;
        }
        catch { return -1; }
    }

    public async Task<List<RankRow>> RankAsync(int top = 50)
    {
        var list = new List<RankRow>();
        try
        {
            using var conn = new SqlConnection(_cs);
            await conn.OpenAsync();
            // Only wallets with at least one finished CPU or online game are listed, richest
            // first, with more wins breaking ties.
            using var cmd = new SqlCommand("SELECT TOP (@t) branch_id, branch_name, money, wins, losses FROM dalvavel_gs_wallet WHERE wins+losses+draws > 0 ORDER BY money DESC, wins DESC", conn);
            cmd.CommandTimeout = 10;
            cmd.Parameters.AddWithValue("@t", top);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(new RankRow(r.GetString(0), r.GetString(1), r.GetInt32(2), r.GetInt32(3), r.GetInt32(4)));
            TableMissing = false;
        }
        catch (SqlException e) when (e.Number == 208) { TableMissing = true; }
        catch { }
        // On failure the list is returned empty, or holding whatever rows were read before the
        // error.
        return list;
    }
}
