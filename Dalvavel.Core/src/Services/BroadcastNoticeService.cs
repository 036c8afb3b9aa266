/*
 * Stores, lists and serves timed notices kept in the broadcast_notice table, plus a per-branch
 * read log in broadcast_read, opening a new SQL Server connection on each call. An optional scope
 * code given to the constructor narrows the admin-side list, image fetch, reader report, cancel
 * and delete to rows whose target_ad equals it, and forces new notices to carry it. ScopeAnd
 * writes that SQL condition and BindScope supplies its @__ad parameter, so both are used on the
 * same command. Clients call GetActiveForBranchAsync to get notices to show and MarkReadAsync
 * after showing one, which is what retires once-only notices. Every public method catches
 * exceptions and returns an empty list, null, zero, false or nothing instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace Dalvavel.Core.Services
{
    /// <summary>
    /// 전국 공지 — 한 번 쓰면 되는 안전 공지.
    /// </summary>
    public sealed class BroadcastNoticeService
    {
        /// 광고사 계정은 자기 광고사 지점의 공지'만' 본다.
        ///   ad="" → 기존 그대로(전 지점).
        ///   ad="navi" 등 → 자기 그룹 것만.
        private readonly string _scopeAd;
        /// <summary>
        /// Each method opens and disposes its own connection from this string; nothing is kept open
        /// between calls.
        /// </summary>
        private readonly string _connectionString = "Server=db.example;Database=<database>;User Id=<user>;Password=<password>;TrustServerCertificate=False;Encrypt=True;Connection Timeout=10;";

        /// <summary>
        /// Null becomes "" and surrounding spaces are trimmed, so "  x " scopes to "x" while a
        /// whitespace-only argument leaves the service unscoped.
        /// </summary>
        public BroadcastNoticeService(string scopeAd = "") { _scopeAd = (scopeAd ?? "").Trim(); }
        public bool IsScoped => _scopeAd.Length > 0;
        public string ScopeAd => _scopeAd;

        /// <summary>스코프 걸린 SELECT/DELETE용 조건([{n}.]target_ad — 전 지점 글은 제외).</summary>
        private string ScopeAnd(string alias = "") =>
            IsScoped ? " AND ISNULL(" + alias + "target_ad,'') = @__ad" : "";
        private void BindScope(SqlCommand cmd)
        {
            // The scope is never empty here, so ISNULL(target_ad,'') = @__ad cannot match
            // all-branch notices stored as NULL or '', which hides them from scoped accounts.
            if (IsScoped) cmd.Parameters.AddWithValue("@__ad", _scopeAd);
        }

        /// <summary>대상 코드 → 표시명.</summary>
        public static readonly (string Code, string Title)[] Targets =
        {
            ("", "전 지점"),
            ("navi", "navi (직영)"),
            ("naviro", "naviro"),
            ("speedup", "speedup"),
            ("dain", "dain"),
        };
        /// <summary>
        /// FirstOrDefault on a tuple array yields (null, null) on a miss, so the unknown code "abc"
        /// falls back to "abc", while null is turned into "" and finds the all-branch entry.
        /// </summary>
        public static string TargetTitle(string code) =>
            Targets.FirstOrDefault(t => t.Code == (code ?? "")).Title ?? code ?? "";

        /// <summary>
        /// Parameter order matches the column order read in ListAsync; ReadCount is the number of
        /// broadcast_read rows for the notice.
        /// </summary>
        public record Row(
            int Idx, string Title, string Body, long ImageSize, string ImageName,
            string Link, string TargetAd, DateTime StartAt, DateTime EndAt,
            bool OncePerDay, bool OnceOnly, string CreatedBy, DateTime CreatedAt,
            DateTime? CanceledAt, int ReadCount)
        {
            public bool IsImage => ImageSize > 0;
            /// <summary>
            /// Both bounds are inclusive like BETWEEN in GetActiveForBranchAsync, but this uses the
            /// local clock rather than the database's GETDATE().
            /// </summary>
            public bool IsLive => CanceledAt == null && DateTime.Now >= StartAt && DateTime.Now <= EndAt;
            /// <summary>
            /// OnceOnly wins over OncePerDay when both are set.
            /// </summary>
            public string HowOften => OnceOnly ? "한 번만" : (OncePerDay ? "하루 한 번" : "켤 때마다");
            /// <summary>
            /// Cancellation is checked first, so a canceled notice shows as taken down even inside
            /// its time window; at exactly StartAt or EndAt it counts as sending.
            /// </summary>
            public string State => CanceledAt != null ? "내림"
                 : (DateTime.Now < StartAt ? "예정" : (DateTime.Now > EndAt ? "끝남" : "보내는 중"));
        }

        /// <summary>
        /// Newest first, at most max rows; max is an int placed into TOP, so TOP (0) gives an empty
        /// list and a negative value makes the query fail, which also ends as an empty list.
        /// </summary>
        public async Task<List<Row>> ListAsync(int max = 300)
        {
            var list = new List<Row>();
            try
            {
                using var conn = new SqlConnection(_connectionString);
                await conn.OpenAsync();
                // DATALENGTH gives the image size without loading the blob, and ISNULL turns a
                // missing image into 0 so Row.IsImage is false; the correlated COUNT fills
                // ReadCount.
                using var cmd = new SqlCommand(
                    $@"SELECT TOP ({max}) n.idx, n.title, ISNULL(n.body,''), ISNULL(DATALENGTH(n.image),0),
                              ISNULL(n.img_name,''), ISNULL(n.link,''), ISNULL(n.target_ad,''),
                              n.start_at, n.end_at, n.once_per_day, n.once_only, ISNULL(n.created_by,''), n.created_at, n.canceled_at,
                              (SELECT COUNT(*) FROM broadcast_read r WHERE r.notice_idx = n.idx)
                         FROM broadcast_notice n WHERE 1=1{ScopeAnd("n.")}
                         ORDER BY n.idx DESC", conn);
                BindScope(cmd);
                using var r = await cmd.ExecuteReaderAsync();
                // Reader ordinals follow the SELECT list exactly; column 13 may be NULL for
                // notices never canceled.
                while (await r.ReadAsync())
                    list.Add(new Row(r.GetInt32(0), r.GetString(1), r.GetString(2), r.GetInt64(3),
                        r.GetString(4), r.GetString(5), r.GetString(6), r.GetDateTime(7), r.GetDateTime(8),
                        r.GetBoolean(9), r.GetBoolean(10), r.GetString(11), r.GetDateTime(12),
                        r.IsDBNull(13) ? (DateTime?)null : r.GetDateTime(13), r.GetInt32(14)));
            }
            catch (Exception) { /* 테이블이 없으면 빈 목록 — 화면이 안내 */ }
            // If reading fails partway, rows already added are still returned.
            return list;
        }

        /// <summary>테이블 있는지(처음 쓸 때 만든다는 안내용).</summary>
        public async Task<bool> TableExistsAsync()
        {
            try
            {
                using var conn = new SqlConnection(_connectionString);
                await conn.OpenAsync();
                // OBJECT_ID returns NULL when no such object exists, which arrives as DBNull.
                using var cmd = new SqlCommand("SELECT OBJECT_ID('broadcast_notice')", conn);
                var id = await cmd.ExecuteScalarAsync();
                return !(id == null || id is DBNull);
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns null when the row is missing, outside the scope, has no image (DBNull cast with
        /// as gives null), or on any error.
        /// </summary>
        public async Task<byte[]?> GetImageAsync(int idx)
        {
            try
            {
                using var conn = new SqlConnection(_connectionString);
                await conn.OpenAsync();
                // No table alias here, so ScopeAnd is called without a prefix.
                using var cmd = new SqlCommand("SELECT image FROM broadcast_notice WHERE idx=@i" + ScopeAnd(), conn);
                BindScope(cmd);
                cmd.Parameters.AddWithValue("@i", idx);
                return await cmd.ExecuteScalarAsync() as byte[];
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Returns the new idx from OUTPUT INSERTED.idx, or 0 on any failure, so callers can only
        /// tell success from failure.
        /// </summary>
        public async Task<int> CreateAsync(string title, string? body, byte[]? image, string? imageName,
            string? link, string? targetAd, DateTime startAt, DateTime endAt,
            bool oncePerDay, bool onceOnly, string createdBy)
        {
            try
            {
                using var conn = new SqlConnection(_connectionString);
                await conn.OpenAsync();
                using var cmd = new SqlCommand(
                    @"INSERT INTO broadcast_notice(title, body, image, img_name, link, target_ad,
                                                   start_at, end_at, once_per_day, once_only, created_by)
                      OUTPUT INSERTED.idx VALUES(@t, @b, @img, @n, @l, @ad, @s, @e, @once, @onceOnly, @who)", conn);
                // A null title throws here and the method returns 0.
                cmd.Parameters.AddWithValue("@t", title.Trim());
                // Blank body, image name and link are stored as NULL rather than empty text; the
                // image name is not trimmed.
                cmd.Parameters.AddWithValue("@b", string.IsNullOrWhiteSpace(body) ? (object)DBNull.Value : body!.Trim());
                cmd.Parameters.AddWithValue("@img", (object?)image ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@n", string.IsNullOrWhiteSpace(imageName) ? (object)DBNull.Value : imageName!);
                cmd.Parameters.AddWithValue("@l", string.IsNullOrWhiteSpace(link) ? (object)DBNull.Value : link!.Trim());
                // A scoped service ignores targetAd: with scope "x" and targetAd "" the row still
                // gets "x", so a scoped account cannot post to all branches; unscoped, a blank
                // target becomes NULL.
                var ad = IsScoped ? _scopeAd : (targetAd ?? "");
                cmd.Parameters.AddWithValue("@ad", string.IsNullOrWhiteSpace(ad) ? (object)DBNull.Value : ad);
                cmd.Parameters.AddWithValue("@s", startAt);
                cmd.Parameters.AddWithValue("@e", endAt);
                cmd.Parameters.AddWithValue("@once", oncePerDay);
                cmd.Parameters.AddWithValue("@onceOnly", onceOnly);
                cmd.Parameters.AddWithValue("@who", createdBy ?? "");
                var obj = await cmd.ExecuteScalarAsync();
                // A null scalar becomes 0, the same value as a failure.
                return Convert.ToInt32(obj ?? 0);
            }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// The canceled_at IS NULL filter makes a second cancel affect no rows and return false,
        /// keeping the first server timestamp.
        /// </summary>
        public async Task<bool> CancelAsync(int idx)
            => await ExecAsync("UPDATE broadcast_notice SET canceled_at=GETDATE() WHERE idx=@i AND canceled_at IS NULL" + ScopeAnd(), idx);
        public async Task<bool> DeleteAsync(int idx)
            => await ExecAsync("DELETE FROM broadcast_read WHERE notice_idx=@i AND EXISTS" +
                   "  (SELECT 1 FROM broadcast_notice n WHERE n.idx=@i" + ScopeAnd("n.") + ");" +
                   " DELETE FROM broadcast_notice WHERE idx=@i" + ScopeAnd(), idx);
        private async Task<bool> ExecAsync(string sql, int idx)
        {
            try
            {
                using var conn = new SqlConnection(_connectionString);
                await conn.OpenAsync();
                using var cmd = new SqlCommand(sql, conn);
                BindScope(cmd);
                cmd.Parameters.AddWithValue("@i", idx);
                return await cmd.ExecuteNonQueryAsync() > 0;
            }
            catch (Exception) { return false; }
        }

        /// <summary>누가 확인했는지(지점별).</summary>
        public async Task<List<(string BranchId, string BranchName, DateTime At)>> ReadersAsync(int idx, int max = 3000)
        {
            // Empty on any error, or when the notice is out of scope because of the EXISTS check.
            var list = new List<(string, string, DateTime)>();
            try
            {
                using var conn = new SqlConnection(_connectionString);
                await conn.OpenAsync();
                // LEFT JOIN keeps reads from branch ids missing in branchplus2, with an empty
                // name; newest reads first.
                using var cmd = new SqlCommand(
                    $@"SELECT TOP ({max}) r.branch_id, ISNULL(b.branch_name,''), r.at
                       FROM broadcast_read r LEFT JOIN branchplus2 b ON b.id = r.branch_id
                       WHERE r.notice_idx = @i AND EXISTS
                         (SELECT 1 FROM broadcast_notice n WHERE n.idx = @i{ScopeAnd("n.")})
                       ORDER BY r.at DESC", conn);
                BindScope(cmd);
                cmd.Parameters.AddWithValue("@i", idx);
                using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                    list.Add((r.GetString(0), r.GetString(1), r.GetDateTime(2)));
            }
            catch (Exception) { }
            return list;
        }

        // ───────── 클라이언트(프로그램)가 쓰는 것 ─────────
        public record Live(int Idx, string Title, string Body, bool HasImage, string Link, bool OncePerDay, bool Urgent = false);

        /// <summary>지금 보여줄 공지(진행 중·지점 대상·중복 제외 규칙 적용).</summary>
        public async Task<List<Live>> GetActiveForBranchAsync(string? branchId)
        {
            // Notices are live when not canceled and GETDATE() is between start_at and end_at; a
            // blank target reaches every branch, otherwise it must equal the branch's branch_ad in
            // branchplus2, and a once-only notice disappears once this branch has a read row.
            var list = new List<Live>();
            try
            {
                using var conn = new SqlConnection(_connectionString);
                await conn.OpenAsync();
                // urgent 컬럼이 없는 DB(구버전)면 '켤 때마다' 공지를 긴급으로 본다.
                using var cmd = new SqlCommand(
                    @"SELECT n.idx, n.title, ISNULL(n.body,''), CASE WHEN n.image IS NULL THEN 0 ELSE 1 END,
                             ISNULL(n.link,''), n.once_per_day,
                       CASE WHEN COL_LENGTH('broadcast_notice','urgent') IS NULL
                            THEN CASE WHEN n.once_per_day = 0 AND n.once_only = 0 THEN 1 ELSE 0 END
                            ELSE ISNULL(CONVERT(int,
                                 (SELECT CAST(urgent AS int) FROM broadcast_notice u WHERE u.idx = n.idx)),0)
                       END AS urgent
                  FROM broadcast_notice n
                 WHERE n.canceled_at IS NULL AND GETDATE() BETWEEN n.start_at AND n.end_at
                   AND (n.target_ad IS NULL OR n.target_ad = ''
                        OR n.target_ad = (SELECT TOP 1 branch_ad FROM branchplus2 WHERE id = @id))
                   AND (n.once_only = 0 OR @id = '' OR NOT EXISTS (
                        SELECT 1 FROM broadcast_read r WHERE r.notice_idx = n.idx AND r.branch_id = @id))
                 ORDER BY n.idx", conn);
                // Null becomes ""; with "" the once-only read check is skipped and the branch_ad
                // lookup matches only if a branch has id "", so mostly untargeted notices come
                // back, oldest first.
                cmd.Parameters.AddWithValue("@id", branchId ?? "");
                using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                    list.Add(new Live(r.GetInt32(0), r.GetString(1), r.GetString(2),
                        r.GetInt32(3) == 1, r.GetString(4), r.GetBoolean(5),
                        !r.IsDBNull(6) && Convert.ToInt32(r.GetValue(6)) == 1));
            }
            catch (Exception) { /* 테이블 없으면 끔 */ }
            return list;
        }

        /// <summary>
        /// Records one read per notice and branch; IF NOT EXISTS makes repeat calls add nothing, a
        /// null branch id is stored as "" and a null version as NULL, and no scope is applied.
        /// </summary>
        public async Task MarkReadAsync(int idx, string branchId, string appVer)
        {
            try
            {
                using var conn = new SqlConnection(_connectionString);
                await conn.OpenAsync();
                using var cmd = new SqlCommand(
                    @"IF NOT EXISTS (SELECT 1 FROM broadcast_read WHERE notice_idx=@i AND branch_id=@b)
                      INSERT INTO broadcast_read(notice_idx, branch_id, app_ver) VALUES(@i, @b, @v)", conn);
                cmd.Parameters.AddWithValue("@i", idx);
                cmd.Parameters.AddWithValue("@b", branchId ?? "");
                cmd.Parameters.AddWithValue("@v", (object?)appVer ?? DBNull.Value);
                await cmd.ExecuteNonQueryAsync();
            }
            catch (Exception) { }
        }
    }
}
