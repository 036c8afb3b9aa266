/*
 * Tracks whether each branch's co_tory agent is alive and relays remote commands to it through SQL
 * Server. An agent calls TouchAsync on every heartbeat. That one batch updates or inserts the
 * branch row in branch_presence, reads branch status from branchplus2 and upserts a per-PC row in
 * branch_presence_pc. It returns any unexpired command along with the suspension and notice state.
 * The admin-side methods write, list, expire and clear commands, and list online or busy branches,
 * narrowed by the optional company scope through ScopeAnd and BindScope. Each method opens its own
 * connection, and most swallow database errors, returning empty, zero or false results.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace Dalvavel.Core.Services
{
    /// <summary>
    /// 지사 co_tory 생존 신호(프리젠스).
    /// </summary>
    public class PresenceService
    {
        // ── 원격 명령 ──────────────────────────────────────
        // 관리툴이 cmd 컬럼에 명령을 쓰면, 그 지사 하트비트 응답으로 내려간다.
        /// <summary>설치 도우미 업데이트.</summary>
        public const string CmdUpdate = "update";
        /// <summary>최신 테스트판 업데이트.</summary>
        public const string CmdUpdateTest = "update-test";
        /// <summary>co_tory 에이전트만 재기동.</summary>
        public const string CmdRestart = "restart";

        /// <summary>
        /// With HeartbeatSeconds at 60, a 3-minute window keeps a branch online for up to three
        /// heartbeat periods after its last signal, so one or two lost beats do not mark it
        /// offline.
        /// </summary>
        public const int OnlineMinutes = 3;       // 이 시간 안에 신호가 있으면 온라인
        public const int HeartbeatSeconds = 60;   // 하트비트 주기(1분)

        /// <summary>원격 명령 유효 기간(3일 = 72시간).</summary>
        public const double CommandTtlDays = 3d;

        /// <summary>PC별 행(branch_presence_pc) 갱신/삽입 — 테이블이 없어도 본문이 끊기지 않게 TRY 로 격리.</summary>
        private const string PcRowSql =
            "\r\nBEGIN TRY\r\n" +
            "  IF @g <> ''\r\n" +
            "  BEGIN\r\n" +
            "    UPDATE branch_presence_pc\r\n" +
            "       SET host_name=@h, ip_addr=@ip, app_ver=@v, busy=@busy, last_seen=GETDATE(),\r\n" +
            "           cmd=NULL, cmd_at=NULL\r\n" +
            "    OUTPUT deleted.cmd, deleted.cmd_at\r\n" +
            "     WHERE branch_id=@id AND pc_guid=@g;\r\n" +
            "    IF @@ROWCOUNT = 0\r\n" +
            "      INSERT INTO branch_presence_pc (branch_id, pc_guid, host_name, ip_addr, app_ver, busy, last_seen)\r\n" +
            "      VALUES (@id, @g, @h, @ip, @v, @busy, GETDATE());\r\n" +
            "  END\r\n" +
            "END TRY\r\n" +
            "BEGIN CATCH\r\n" +
            "END CATCH;";

        /// <summary>
        /// Company scope. An empty value makes ScopeAnd emit nothing and BindScope bind nothing, so
        /// queries run unfiltered.
        /// </summary>
        private readonly string _scopeAd;
        private readonly string _connectionString = "Server=db.example;Database=presence_db;User Id=presence_user;Password=YOUR_PASSWORD;TrustServerCertificate=True;Encrypt=False;Connection Timeout=10;";

        public PresenceService(string scopeAd = "")
        {
            // Null and whitespace-only input both end up empty, which disables scope filtering.
            _scopeAd = (scopeAd ?? "").Trim();
        }

        /// <summary>지금 돌리는 중(busy, 신호 OnlineMinutes 이내)인 지사별로 최근 N시간 통합로그(kind=install·card_detect)
        /// 최신 항목 + 몇 분째. 지사당 1건.</summary>
        public async Task<Dictionary<string, BusyWork>> BusyWorkAsync(int hours = 6)
        {
            // Keys are the trimmed branch ids, compared case-insensitively, so a later row whose
            // id differs only in case overwrites an earlier one.
            var map = new Dictionary<string, BusyWork>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using var conn = new SqlConnection(_connectionString);
                await conn.OpenAsync();
                // OUTER APPLY keeps busy, online branches even when they have no install or
                // card_detect event in the window; those rows get an empty target and a NULL
                // minute count. With hours = 6, only events from the last six hours are
                // considered, newest first.
                using var cmd = new SqlCommand(
                    "SELECT p.branch_id, ISNULL(e.target,''), DATEDIFF(minute, e.at, GETDATE()) " +
                    "FROM branch_presence p " +
                    "OUTER APPLY (SELECT TOP 1 target, at FROM branch_event x " +
                    "             WHERE x.branch_id = p.branch_id AND x.kind IN ('install','card_detect') " +
                    $"               AND x.at >= DATEADD(hour, -{hours}, SYSDATETIME()) " +
                    "             ORDER BY x.at DESC) e " +
                    $"WHERE p.busy = 1 AND p.last_seen >= DATEADD(minute, -{OnlineMinutes}, GETDATE())" +
                    ScopeAnd(), conn);
                // The fragment appended by ScopeAnd references @__ad, so BindScope must be called
                // on every command built with it.
                BindScope(cmd);
                using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    var id = r.GetString(0).Trim();
                    var what = r.IsDBNull(1) ? "" : r.GetString(1).Trim();
                    // A value of -1 marks a busy branch with no matching recent event.
                    int min = r.IsDBNull(2) ? -1 : r.GetInt32(2);
                    map[id] = new BusyWork(id, what, min);
                }
            }
            catch (Exception) { /* 표시만 — 실패해도 목록은 정상 */ }
            // Any failure leaves the map empty or partly filled rather than throwing, so callers
            // treat busy work as display-only.
            return map;
        }

        // 범위(회사)가 지정되면 branchplus2.branch_ad 가 일치하는 지사로만 좁힌다.
        private string ScopeAnd() => _scopeAd.Length == 0 ? "" :
            " AND branch_id IN (SELECT id FROM branchplus2 WHERE ISNULL(branch_ad,'') = @__ad)";

        private void BindScope(SqlCommand cmd)
        {
            if (_scopeAd.Length > 0) cmd.Parameters.AddWithValue("@__ad", _scopeAd);
        }

        /// <summary>지사에 속한 PC별 행 목록(last_seen 내림차순).</summary>
        public async Task<List<PcOfBranch>> PcsOfBranchAsync(string branchId)
        {
            var list = new List<PcOfBranch>();
            try
            {
                using var conn = new SqlConnection(_connectionString);
                await conn.OpenAsync();
                using var cmd = new SqlCommand(
                    "SELECT pc_guid, ISNULL(host_name,''), ISNULL(app_ver,''), ISNULL(busy,0), last_seen " +
                    "  FROM branch_presence_pc WHERE branch_id=@id ORDER BY last_seen DESC", conn) { CommandTimeout = 20 };
                // This query is not scope-filtered; it selects only by branch id.
                cmd.Parameters.AddWithValue("@id", branchId);
                using var r = await cmd.ExecuteReaderAsync();
                // A read error ends the loop inside the try, and the rows read so far are
                // returned.
                while (await r.ReadAsync())
                    list.Add(new PcOfBranch(r.GetString(0), r.GetString(1), r.GetString(2), r.GetBoolean(3), r.GetDateTime(4)));
            }
            catch (Exception) { }
            return list;
        }

        /// <summary>co_tory 생존 신호 — 지사행(및 PC행)을 갱신하고 대기 명령을 돌려준다.</summary>
        public async Task<PendingCommand> TouchAsync(string branchId, string branchName, string host, string ip, string ver, bool busy = false, string pcGuid = "")
        {
            // A blank branch id returns no command without touching the database.
            if (string.IsNullOrWhiteSpace(branchId)) return PendingCommand.None;
            try
            {
                // PC별 행(branch_presence_pc)은 지사행 갱신과 독립 — 새 스키마 적용 전(테이블
                // 없음)이면 예외 → 기존 하트비트 전체가 멈춘다. 격리.
                string guid = (pcGuid ?? "").Trim(); if (guid.Length > 64) guid = guid.Substring(0, 64);
                // 지사행 갱신 + 지사 상태(branchplus2.onoff) 판독을 한 커넥션·한 배치로 합친다.
                //  - Suspended(onoff='off'): 지사 중지.
                //  - Notice(onoff='info'): 공지 본문(branch_info).
                using (var conn = new SqlConnection(_connectionString))
                {
                    await conn.OpenAsync();
                    // Runs as one batch producing up to three result sets, in this order: the old
                    // cmd/cmd_at of the branch row (empty if no row matched), the branchplus2
                    // status row, and, only when a PC guid was given, the old cmd/cmd_at of the PC
                    // row. The branch row's cmd is not cleared here, so a branch-level command is
                    // returned on each heartbeat until it is cleared or expires.
                    using var up = new SqlCommand(
                        "UPDATE branch_presence SET branch_name=@n, host_name=@h, ip_addr=@ip, " +
                        "  app_ver=@v, busy=@busy, last_seen=GETDATE() " +
                        "OUTPUT deleted.cmd, deleted.cmd_at WHERE branch_id=@id; " +
                        "SELECT LTRIM(RTRIM(ISNULL(onoff,''))), " +
                        "  CASE WHEN LTRIM(RTRIM(ISNULL(onoff,''))) = 'info' " +
                        "       THEN CAST(ISNULL(branch_info,'') AS nvarchar(2000)) ELSE N'' END " +
                        "FROM branchplus2 WHERE id=@id;" + PcRowSql, conn);
                    // The guid is trimmed and capped at 64 characters. It is bound because the
                    // appended PcRowSql uses @g; an empty guid makes that block do nothing.
                    up.Parameters.AddWithValue("@g", guid);
                    up.Parameters.AddWithValue("@id", Trunc10(branchId));
                    up.Parameters.AddWithValue("@n", Trunc10(branchName));
                    up.Parameters.AddWithValue("@h", Trunc10(host));
                    up.Parameters.AddWithValue("@ip", Trunc10(ip));
                    up.Parameters.AddWithValue("@v", Trunc10(ver));
                    up.Parameters.AddWithValue("@busy", busy);
                    bool updated = false;
                    PendingCommand pending = PendingCommand.None;
                    bool suspended = false; string notice = "";
                    using (var rd = await up.ExecuteReaderAsync())
                    {
                        if (await rd.ReadAsync())
                        {
                            // OUTPUT yields one row per updated row, so reaching here means the
                            // branch row already existed.
                            updated = true;
                            string cmd = rd.IsDBNull(0) ? "" : (rd.GetValue(0)?.ToString() ?? "").Trim();   // 값으로 읽어 trim
                            DateTime at = rd.IsDBNull(1) ? default : rd.GetDateTime(1);
                            // Commands are accepted only within the TTL. For example, one issued
                            // 2.5 days ago gives TotalDays 2.5 ≤ 3 and is returned, while one
                            // issued 3.2 days ago is dropped.
                            if (cmd.Length > 0 && at != default && (DateTime.Now - at).TotalDays <= CommandTtlDays)
                                pending = new PendingCommand(cmd, at);
                        }
                        // NextResultAsync skips any remaining rows of the first set. If there is
                        // no branchplus2 row, the branch stays not suspended with no notice.
                        if (await rd.NextResultAsync() && await rd.ReadAsync())
                        {
                            // The SQL already trims onoff; "off" is matched case-insensitively
                            // here. The notice is non-empty only when onoff is 'info', because of
                            // the SQL CASE.
                            suspended = !rd.IsDBNull(0) && string.Equals(rd.GetString(0), "off", StringComparison.OrdinalIgnoreCase);
                            notice = rd.IsDBNull(1) ? "" : rd.GetString(1).Trim();
                        }
                        // PC행 명령(OUTPUT deleted.cmd) 반환 — 실패해도 본문은 계속
                        try
                        {
                            // PcRowSql clears the PC row's cmd in the same UPDATE, so a PC-level
                            // command is delivered once. When both levels hold a valid command,
                            // the PC one replaces the branch one.
                            if (await rd.NextResultAsync() && await rd.ReadAsync())
                            {
                                string cmd = rd.IsDBNull(0) ? "" : (rd.GetValue(0)?.ToString() ?? "").Trim();
                                DateTime at = rd.IsDBNull(1) ? default : rd.GetDateTime(1);
                                if (cmd.Length > 0 && at != default && (DateTime.Now - at).TotalDays <= CommandTtlDays)
                                    pending = new PendingCommand(cmd, at);
                            }
                        }
                        catch { } // 컬럼 없으면 무시
                    }
                    // Status fields are copied onto whichever command was chosen, including None.
                    if (updated)
                        return pending with { Suspended = suspended, Notice = notice };   // 같은 커넥션 SELECT라 추가 왕복 없음

                    // 지사가 프리젠스에 없으면 새로 넣는다(busy 포함)
                    using var ins = new SqlCommand(
                        "INSERT INTO branch_presence (branch_id, branch_name, host_name, ip_addr, app_ver, busy, last_seen) " +
                        "VALUES (@id, @n, @h, @ip, @v, @busy, GETDATE());" + PcRowSql, conn);
                    // For a branch seen for the first time, the same parameters are bound and
                    // PcRowSql runs again so the PC row is written in the same batch.
                    ins.Parameters.AddWithValue("@g", guid);
                    ins.Parameters.AddWithValue("@id", Trunc10(branchId));
                    ins.Parameters.AddWithValue("@n", Trunc10(branchName));
                    ins.Parameters.AddWithValue("@h", Trunc10(host));
                    ins.Parameters.AddWithValue("@ip", Trunc10(ip));
                    ins.Parameters.AddWithValue("@v", Trunc10(ver));
                    ins.Parameters.AddWithValue("@busy", busy);
                    await ins.ExecuteNonQueryAsync();
                }
            }
            catch (Exception) { /* 생존 신호 실패가 작업을 막으면 안 됨 */ }
            // Reached after the insert path or after any error. Suspension and notice are then not
            // reported for that heartbeat.
            return PendingCommand.None;
        }

        /// <summary>대기 명령이 있는 지사 목록(발행 최신순).</summary>
        public async Task<List<CommandRow>> ListCommandsAsync()
        {
            var list = new List<CommandRow>();
            try
            {
                using var conn = new SqlConnection(_connectionString);
                await conn.OpenAsync();
                // The Replace qualifies the scope column as p.branch_id for the joined query;
                // branch_ad in the fragment is left untouched because it does not contain
                // "branch_id". The branch name prefers branchplus2 and falls back to the presence
                // row.
                using var cmd = new SqlCommand(
                    "SELECT p.branch_id, ISNULL(b.branch_name, p.branch_name), p.cmd, p.cmd_at, " +
                    "       ISNULL(p.app_ver,''), p.last_seen " +
                    "  FROM branch_presence p LEFT JOIN branchplus2 b ON b.id = p.branch_id" +
                    " WHERE ISNULL(p.cmd,'') <> ''" + ScopeAnd().Replace("branch_id", "p.branch_id") +
                    " ORDER BY p.cmd_at DESC", conn);
                BindScope(cmd);
                using var r = await cmd.ExecuteReaderAsync();
                // A NULL cmd_at becomes default(DateTime), and a NULL last_seen becomes null.
                while (await r.ReadAsync())
                    list.Add(new CommandRow(r.GetString(0),
                                            r.IsDBNull(1) ? "" : r.GetString(1),
                                            r.GetString(2),
                                            r.IsDBNull(3) ? default : r.GetDateTime(3),
                                            r.GetString(4),
                                            r.IsDBNull(5) ? null : r.GetDateTime(5)));
            }
            catch (Exception) { }
            return list;
        }

        /// <summary>72시간(3일) 지난 명령 청소.</summary>
        public async Task<int> ClearExpiredCommandsAsync()
        {
            try
            {
                using var conn = new SqlConnection(_connectionString);
                await conn.OpenAsync();
                // Expired commands are set to '' rather than NULL. The ISNULL(cmd,'') <> ''
                // filters used here and in ListCommandsAsync treat both values as "no command".
                using var cmd = new SqlCommand(
                    "UPDATE branch_presence SET cmd='' " +
                    " WHERE ISNULL(cmd,'') <> '' AND cmd_at < DATEADD(hour, @h, GETDATE())" + ScopeAnd(), conn);
                BindScope(cmd);
                // (int)(3 * 24) = 72, so @h = -72 and the query matches commands issued more than
                // 72 hours before the server's current time.
                cmd.Parameters.AddWithValue("@h", -((int)(CommandTtlDays * 24)));
                // Returns the number of branch rows cleared.
                return await cmd.ExecuteNonQueryAsync();
            }
            catch (Exception) { return 0; }
        }

        /// <summary>명령 쓰기. pcGuid 있으면 그 PC 행(branch_presence_pc), 비우면 지사행.</summary>
        public async Task<bool> SetCommandAsync(string branchId, string command, string pcGuid = "")
        {
            try
            {
                using var conn = new SqlConnection(_connectionString);
                await conn.OpenAsync();
                string g = (pcGuid ?? "").Trim();
                // A non-empty guid targets only that PC's row; the branch-level command is left
                // unchanged.
                if (g.Length > 0)
                {
                    using var one = new SqlCommand("UPDATE branch_presence_pc SET cmd=@c, cmd_at=GETDATE() " +
                        " WHERE branch_id=@id AND pc_guid=@g" + ScopeAnd(), conn);
                    BindScope(one);
                    // A null command is written as DB NULL, which heartbeats treat as no command.
                    one.Parameters.AddWithValue("@c", (object?)command ?? DBNull.Value);
                    one.Parameters.AddWithValue("@id", branchId);
                    one.Parameters.AddWithValue("@g", g);
                    // Returns false when no row matched: an unknown branch or PC, or a branch
                    // outside the scope.
                    return await one.ExecuteNonQueryAsync() > 0;
                }
                using var cmd = new SqlCommand("UPDATE branch_presence SET cmd=@c, cmd_at=GETDATE() WHERE branch_id=@id" + ScopeAnd(), conn);
                BindScope(cmd);
                cmd.Parameters.AddWithValue("@c", (object?)command ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@id", branchId);
                return await cmd.ExecuteNonQueryAsync() > 0;
            }
            catch (Exception) { throw; }
        }

        /// <summary>
        /// Clears both the PC-level and the branch-level commands of one branch.
        /// </summary>
        public async Task<bool> ClearCommandAsync(string branchId)
        {
            try
            {
                using var conn = new SqlConnection(_connectionString);
                await conn.OpenAsync();
                // PC별 명령도 청소(PC 테이블이 없어도 무시되게 격리)
                try { using var one = new SqlCommand("UPDATE branch_presence_pc SET cmd=NULL, cmd_at=NULL WHERE branch_id=@id", conn);
                      // The PC-level clear is not scope-filtered, and its errors are ignored so
                      // that the branch-level clear still runs.
                      one.Parameters.AddWithValue("@id", branchId); await one.ExecuteNonQueryAsync(); } catch { }
                using var cmd = new SqlCommand("UPDATE branch_presence SET cmd=NULL, cmd_at=NULL WHERE branch_id=@id" + ScopeAnd(), conn);
                BindScope(cmd);
                cmd.Parameters.AddWithValue("@id", branchId);
                // The result reflects only the branch row; the PC clear does not affect it.
                return await cmd.ExecuteNonQueryAsync() > 0;
            }
            catch (Exception) { return false; }
        }

        // ── 프리젠스 조회 ──────────────────────────────────
        /// <summary>최근 N분(기본 3분 = OnlineMinutes) 이내 하트비트 보낸 지사 목록(last_seen 내림차순).</summary>
        // busy: 이 지사 PC 에서 설치 작업 중.
        public async Task<List<PresenceRow>> ListOnlineAsync(int minutes = OnlineMinutes, int max = 3000)
        {
            var list = new List<PresenceRow>();
            try
            {
                using var conn = new SqlConnection(_connectionString);
                await conn.OpenAsync();
                // At most max rows are returned. Style 120 renders last_seen as a "yyyy-mm-dd
                // hh:mi:ss" string, and busy defaults to false when NULL.
                using var cmd = new SqlCommand(
                    $"SELECT TOP {max} branch_id, branch_name, host_name, ip_addr, app_ver, " +
                    "       CONVERT(varchar(19), last_seen, 120) AS ls, ISNULL(cmd,'') AS cmd, " +
                    "       ISNULL(busy, 0) AS busy " +
                    $"FROM branch_presence WHERE last_seen >= DATEADD(minute, -{minutes}, GETDATE())" + ScopeAnd() +
                    " ORDER BY last_seen DESC", conn);
                BindScope(cmd);
                using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                    list.Add(new PresenceRow(
                        SafeStr(r, 0), SafeStr(r, 1), SafeStr(r, 2), SafeStr(r, 3),
                        SafeStr(r, 4), SafeStr(r, 5), SafeStr(r, 6),
                        !r.IsDBNull(7) && r.GetBoolean(7)));
            }
            catch (Exception) { }
            return list;
        }

        /// <summary>최근 N분 이내 온라인 지사 ID 집합 (대소문자 무시).</summary>
        public async Task<HashSet<string>> OnlineIdsAsync(int minutes = OnlineMinutes)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Uses ListOnlineAsync's default cap of 3000 rows, and inherits its scope and error
            // handling.
            foreach (var row in await ListOnlineAsync(minutes))
                set.Add(row.BranchId);
            return set;
        }

        /// <summary>
        /// 하트비트 응답으로 받은 대기 명령(유효 3일) + 지사 중지·공지 상태.
        /// </summary>
        public record PendingCommand(string Command, DateTime At, bool Suspended = false, string Notice = "")
        {
            /// <summary>
            /// An empty command, as in None, means nothing to run.
            /// </summary>
            public bool HasValue => Command.Length > 0;
            /// <summary>명령+발행시각 — 1회성 마커에 씀.</summary>
            public string Stamp => $"{Command}@{At:yyyyMMddHHmmss}";
            /// <summary>
            /// The shared empty result: no command, default time, not suspended, no notice.
            /// </summary>
            public static readonly PendingCommand None = new("", default);
        }

        /// <summary>관리툴 목록용 프리젠스 행 (읽기 전용). Cmd = 대기 명령.</summary>
        public record PresenceRow(string BranchId, string BranchName, string Host, string Ip, string Ver, string LastSeen, string Cmd, bool Busy = false);
        /// <summary>지사에 속한 PC별 행(branch_presence_pc).</summary>
        public record PcOfBranch(string Guid, string Host, string Ver, bool Busy, DateTime LastSeen)
        {
            /// <summary>
            /// Compares LastSeen with the local clock and counts the PC live for up to
            /// OnlineMinutes (3) minutes after its last signal.
            /// </summary>
            public bool Live => (DateTime.Now - LastSeen).TotalMinutes <= OnlineMinutes;
        }

        /// <summary>명령 이력 화면용(발행순). LastSeen = 지사 마지막 신호 시각.</summary>
        public record CommandRow(string BranchId, string BranchName, string Command, DateTime At, string AppVer, DateTime? LastSeen)
        {
            /// <summary>
            /// Mirrors the TTL check in TouchAsync: a command older than 3 days is reported as
            /// expired.
            /// </summary>
            public bool Expired => (DateTime.Now - At).TotalDays > CommandTtlDays;
            public string Left
            {
                get
                {
                    if (Expired) return "만료";
                    // For example, a command issued 30 hours ago leaves 72 − 30 = 42 hours, shown
                    // as "1.8일 남음". One issued 60 hours ago leaves 12 hours, shown as "12시간 남음".
                    double hours = CommandTtlDays * 24 - (DateTime.Now - At).TotalHours;   // 남은 시간
                    return hours < 24 ? $"{hours:0}시간 남음" : $"{hours / 24:0.#}일 남음";
                }
            }
        }

        /// <summary>이 지사에서 돌리는 중(busy) 작업 + 몇 분째.</summary>
        public record BusyWork(string BranchId, string What, int Minutes);
        internal static string Trunc10(string s)
        {
            var t = (s ?? "").Trim();    // 공통 정규화
            // For example, a 60-character input is cut to its first 50 characters; null becomes an
            // empty string.
            return t.Length <= 50 ? t : t.Substring(0, 50);   // 컬럼 50자 상한 트렁케이트
        }

        /// <summary>NULL 안전 문자열 판독(trim).</summary>
        internal static string SafeStr(SqlDataReader r, int i)
            => r.IsDBNull(i) ? "" : (r.GetValue(i)?.ToString() ?? "").Trim();
    }
}
