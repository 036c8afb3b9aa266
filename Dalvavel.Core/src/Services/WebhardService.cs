/*
 * Keeps webhard file records in a SQL Server table and uploads files to an HTTP handler in
 * fixed-size chunks, so an interrupted upload can resume. The list, get, insert, visibility,
 * delete and download-count methods each open their own connection and run one parameterized
 * statement. An upload starts at UploadFileAsync, which applies RejectReason. UploadFileToAsync
 * then builds an upload id, asks the server how many bytes it already holds through ProbeAsync,
 * and posts chunks from that offset until the last chunk returns the file URL, size and name. The
 * server replies in tab-separated text beginning with "ok" or "err", and GetSpaceAsync reads
 * storage figures from a second endpoint the same way.
 */
using System.Net.Http;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Management;
using System.Net.NetworkInformation;
using Microsoft.Data.SqlClient;

namespace Dalvavel.Core.Services
{
    /// <summary>
    /// 웹하드 — 파일 목록(dalvavel_webhard 테이블)을 다루고, 파일을 조각 단위로 이어올린다.
    /// file_url 은 서버가 올리기를 마친 뒤 돌려주는 값을 그대로 쓴다.
    /// </summary>
    public class WebhardService
    {
        /// <summary>
        /// Every database method opens a fresh connection with this string; the 12-second connect
        /// timeout bounds how long an unreachable server blocks each call.
        /// </summary>
        private const string ConnectionString =
            "Server=db.example;Database=dalvavel24_tory;User Id=dalvavel24_tory;" +
            "Password=YOUR_DB_PASSWORD;TrustServerCertificate=True;Encrypt=False;Connection Timeout=12;";

        /// <summary>올리는 곳 — webhard-upload.ashx 가 조각을 받는다.</summary>
        public const string UploadUrl = "http://dl.example/upload/webhard-upload.ashx";

        /// <summary>
        /// Sent as the "token" form field on every probe and chunk request made through
        /// UploadFileAsync; UploadFileToAsync instead takes the token as a parameter.
        /// </summary>
        private const string UploadToken = "YOUR_UPLOAD_TOKEN";

        /// <summary>파일 한 개 최대 크기.</summary>
        public const long MaxUploadBytes = 10L * 1024 * 1024 * 1024;   // 10GB

        /// <summary>한 번에 보내는 조각 — 끊겨도 이 조각만 다시 보낸다(이어올리기 단위).</summary>
        private const int ChunkBytes = 8 * 1024 * 1024;                // 8MB

        /// <summary>서버의 남은 저장공간 조회 — webhard-stat.ashx.</summary>
        private const string StatUrl = "http://dl.example/upload/webhard-stat.ashx";

        /// <summary>크기를 사람이 읽는 단위로 — LibraryService 와 같은 형식.</summary>
        public static string HumanSize(long? bytes) => LibraryService.HumanSize(bytes);

        /// <summary>왜 못 올리는지 — null 이면 올려도 된다. 막는 이유는 문구로 드러낸다.</summary>
        public static string? RejectReason(string path)
        {
            // Checks run in order: existence, then emptiness, then size, then extension, and the
            // first failure's message is returned.
            if (!File.Exists(path)) return "그 파일을 찾지 못했습니다.";
            var fi = new FileInfo(path);
            // Zero-byte files are turned away here, before any request is made.
            if (fi.Length <= 0) return "빈 파일입니다.";
            // The comparison is strict, so a file of exactly 10 GiB (10,737,418,240 bytes) passes.
            if (fi.Length > MaxUploadBytes)
                return "파일이 너무 큽니다. (" + HumanSize(fi.Length) + " — " + HumanSize(MaxUploadBytes) + " 까지만 올릴 수 있습니다)";
            // GetExtension keeps the dot and only the last extension: "Setup.EXE" becomes ".exe"
            // and is blocked, while "notes.exe.txt" becomes ".txt" and passes.
            var ext = Path.GetExtension(path).ToLowerInvariant();
            foreach (var b in BlockedExtensions)
                if (ext == b) return ext + " 파일은 올릴 수 없습니다. 압축(zip)해서 올려 주세요.";
            return null;
        }

        /// <summary>올릴 수 없는 형식 — 실행·스크립트 파일은 받지 않는다.</summary>
        public static readonly string[] BlockedExtensions =
        {
            ".exe", ".bat", ".cmd", ".com", ".scr", ".pif", ".msi", ".vbs", ".js", ".jse",
            ".ps1", ".psm1", ".reg", ".dll", ".cpl", ".hta", ".jar", ".lnk",
        };

        /// <summary>웹하드 목록(branch_id 필터 또는 전체). 최근순. keyword: 제목·내용·파일명·매장명
        /// 부분 검색. branchId 는 정확히 일치하는 것만.</summary>
        public async Task<List<WebhardItem>> ListAsync(bool activeOnly, string? keyword = null,
            string? branchId = null, int max = 300)
        {
            var list = new List<WebhardItem>();
            using var conn = new SqlConnection(ConnectionString);
            await conn.OpenAsync();
            // "1=1" lets each optional filter append " AND ..." without checking whether it is the
            // first condition.
            var where = " WHERE 1=1";
            if (activeOnly) where += " AND is_active=1";
            // Each clause here is paired with a parameter added below under the same condition; if
            // the two drift apart, the query fails on an undeclared variable.
            if (!string.IsNullOrWhiteSpace(branchId)) where += " AND branch_id=@bid";
            if (!string.IsNullOrWhiteSpace(keyword)) where += " AND (title LIKE @kw OR content LIKE @kw OR file_name LIKE @kw OR branch_name LIKE @kw)";
            // Newest first by reg_date, with inx DESC ordering rows that share the same date.
            using var cmd = new SqlCommand(
                "SELECT TOP " + max + " inx, branch_id, branch_name, title, file_url, file_name, " +
                "       file_size, downloads, is_active, reg_date FROM dalvavel_webhard" + where +
                " ORDER BY reg_date DESC, inx DESC", conn);
            if (!string.IsNullOrWhiteSpace(branchId)) cmd.Parameters.AddWithValue("@bid", branchId.Trim());
            // The keyword is wrapped in % so it matches anywhere in the four columns.
            if (!string.IsNullOrWhiteSpace(keyword)) cmd.Parameters.AddWithValue("@kw", "%" + keyword.Trim() + "%");
            using var r = await cmd.ExecuteReaderAsync();
            // Ordinals follow the SELECT column order. NULL branch id and title become "",
            // downloads become 0, active becomes false and reg_date becomes DateTime.MinValue.
            while (await r.ReadAsync())
                list.Add(new WebhardItem(
                    Convert.ToInt32(r.GetValue(0)),
                    r.IsDBNull(1) ? "" : r.GetString(1),
                    r.IsDBNull(2) ? null : r.GetString(2),
                    r.IsDBNull(3) ? "" : r.GetString(3),
                    null, // content — 목록에선 안 씀.
                    r.IsDBNull(4) ? null : r.GetString(4),
                    r.IsDBNull(5) ? null : r.GetString(5),
                    r.IsDBNull(6) ? null : Convert.ToInt64(r.GetValue(6)),
                    r.IsDBNull(7) ? 0 : Convert.ToInt32(r.GetValue(7)),
                    !r.IsDBNull(8) && Convert.ToBoolean(r.GetValue(8)),
                    r.IsDBNull(9) ? DateTime.MinValue : Convert.ToDateTime(r.GetValue(9))));
            return list;
        }

        /// <summary>웹하드 한 건 상세(설명 content 포함) — 목록(ListAsync)은 content 를 안 내려줘요.</summary>
        public async Task<WebhardItem?> GetAsync(int inx)
        {
            using var conn = new SqlConnection(ConnectionString);
            await conn.OpenAsync();
            using var cmd = new SqlCommand(
                "SELECT inx, branch_id, branch_name, title, content, file_url, file_name," +
                "        file_size, downloads, is_active, reg_date FROM dalvavel_webhard WHERE inx=@inx", conn);
            cmd.Parameters.AddWithValue("@inx", inx);
            using var r = await cmd.ExecuteReaderAsync();
            // An unknown inx gives null rather than an exception.
            if (!await r.ReadAsync()) return null;
            // Ordinals sit one higher than in ListAsync from branch_name onward, because content
            // is selected here as column 4.
            return new WebhardItem(
                Convert.ToInt32(r.GetValue(0)),
                r.IsDBNull(1) ? "" : r.GetString(1),
                r.IsDBNull(2) ? null : r.GetString(2),
                r.IsDBNull(3) ? "" : r.GetString(3),
                r.IsDBNull(4) ? null : r.GetString(4),
                r.IsDBNull(5) ? null : r.GetString(5),
                r.IsDBNull(6) ? null : r.GetString(6),
                r.IsDBNull(7) ? null : Convert.ToInt64(r.GetValue(7)),
                r.IsDBNull(8) ? 0 : Convert.ToInt32(r.GetValue(8)),
                !r.IsDBNull(9) && Convert.ToBoolean(r.GetValue(9)),
                r.IsDBNull(10) ? DateTime.MinValue : Convert.ToDateTime(r.GetValue(10)));
        }

        /// <summary>다운로드 횟수 +1. 실패해도 조용히 넘어간다.</summary>
        public async Task IncrementDownloadsAsync(int inx)
        {
            // Every failure, from connecting to updating, is swallowed, so the caller cannot tell
            // whether the count changed; an unknown inx simply updates no rows.
            try
            {
                using var conn = new SqlConnection(ConnectionString);
                await conn.OpenAsync();
                using var cmd = new SqlCommand(
                    "UPDATE dalvavel_webhard SET downloads = downloads + 1 WHERE inx=@inx", conn);
                cmd.Parameters.AddWithValue("@inx", inx);
                await cmd.ExecuteNonQueryAsync();
            }
            catch (Exception) { }
        }

        /// <summary>파일을 올림 — 형식·크기를 먼저 확인하고, 조각으로 나눠 보낸다(끊긴 뒤에도 이어받음).
        /// 서버가 마지막 조각을 받으면 (file_url, 크기, 이름)을 돌려준다.</summary>
        public static Task<(string fileUrl, long size, string name)> UploadFileAsync(
            string path, string branchId,
            IProgress<UploadProgress>? progress = null, string? uploadId = null,
            CancellationToken ct = default)
        {
            // The format and size checks happen only on this path; calling UploadFileToAsync
            // directly skips them.
            var bad = RejectReason(path);
            if (bad != null) throw new InvalidOperationException(bad);
            return UploadFileToAsync(UploadUrl, UploadToken, path, branchId, progress, uploadId, ct);
        }

        /// <summary>올릴 곳(url)·인증(token)을 지정해 올리는 본체.</summary>
        public static async Task<(string fileUrl, long size, string name)> UploadFileToAsync(
            string url, string token, string path, string branchId,
            IProgress<UploadProgress>? progress = null, string? uploadId = null,
            CancellationToken ct = default)
        {
            var fi = new FileInfo(path);
            long total = fi.Length;
            // The id is the MD5 of path, length and write time, so an unchanged file resumes under
            // the same id, while editing it produces a new id and a fresh upload.
            string uid = uploadId ?? MakeUploadId(path, fi);   // 같은 파일·같은 상태 = 같은 표식(다시 눌러도 이어받음)
            string original = fi.Name;

            // The timeout applies to each request, including each 8 MB chunk post; the client
            // lives only for this one upload.
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(20) };   // 조각 하나가 20분 안에

            // 서버가 받아 둔 만큼에서 이어간다.
            long offset = await ProbeAsync(http, url, token, uid, branchId, ct).ConfigureAwait(false);
            // An offset past the end of the file cannot be resumed from, so the upload restarts at
            // zero.
            if (offset > total) offset = 0;

            // Speed is measured only over bytes sent in this run, so bytes the server already held
            // from earlier runs do not inflate it.
            var started = DateTime.UtcNow;
            long sentThisRun = 0;

            // Opened for asynchronous reads; FileShare.Read lets other processes read the file
            // meanwhile.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, true);
            fs.Seek(offset, SeekOrigin.Begin);

            var buf = new byte[ChunkBytes];
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                // Example: with total 20 MiB and offset 16 MiB, want is 4 MiB and last is true. If
                // the server already holds the whole file, want is 0 and an empty final chunk is
                // sent only to obtain the URL.
                int want = (int)Math.Min(ChunkBytes, total - offset);
                bool last = offset + want >= total;
                int got = want <= 0 ? 0 : await fs.ReadAsync(buf.AsMemory(0, want), ct).ConfigureAwait(false);
                // Reading nothing before the last chunk means the file ended earlier than its
                // recorded length.
                if (got <= 0 && !last) throw new IOException("파일을 읽다 끊겼습니다.");

                using var form = new MultipartFormDataContent();
                form.Add(new StringContent(token), "token");
                form.Add(new StringContent(branchId), "branch");
                form.Add(new StringContent(uid), "uid");
                form.Add(new StringContent("chunk"), "op");
                form.Add(new StringContent(offset.ToString()), "offset");
                form.Add(new StringContent(last ? "1" : "0"), "last");
                // The name is encoded as UTF-8 so non-ASCII file names reach the server intact.
                form.Add(new StringContent(original, Encoding.UTF8), "name");
                // Only the first got bytes of the reused buffer are sent.
                form.Add(new ByteArrayContent(buf, 0, got), "file", "chunk.bin");

                using var res = await http.PostAsync(url, form, ct).ConfigureAwait(false);
                string body = (await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false)).Trim();
                var parts = body.Split('\t');

                // A reply of "err", "offset", N means the server expects a different position, so
                // the stream moves to N (capped at total) and the chunk loop repeats without
                // counting progress; any other error is translated by Explain and thrown.
                if (parts.Length >= 1 && parts[0] == "err")
                {
                    // 이 자리(또는 시작)는 받을 수 없다 — 서버가 받아 둔 만큼으로 맞춰 다시 보낸다.
                    if (parts.Length >= 3 && parts[1] == "offset" && long.TryParse(parts[2], out var real))
                    {
                        offset = Math.Min(real, total);
                        fs.Seek(offset, SeekOrigin.Begin);
                        continue;
                    }
                    throw new InvalidOperationException("서버가 받지 못했습니다: " + Explain(parts.Length >= 2 ? parts[1] : body));
                }
                // Any reply other than "ok" with at least one more field is treated as unknown.
                if (parts.Length < 2 || parts[0] != "ok")
                    throw new InvalidOperationException("서버 응답을 알 수 없습니다: " + body);

                if (last)
                {
                    // The final reply must carry URL, size and name; a size that fails to parse
                    // falls back to the local file length.
                    if (parts.Length < 4) throw new InvalidOperationException("서버 응답이 모자랍니다: " + body);
                    // The final report shows 100% with zero speed and no time left.
                    progress?.Report(new UploadProgress(total, total, 0, TimeSpan.Zero));
                    return (parts[1], long.TryParse(parts[2], out var ms) ? ms : total, parts[3]);
                }
                // The server's next offset wins over the local count, so sentThisRun grows by what
                // the server acknowledged, not by what was read; an unparsable value falls back to
                // offset + got.
                long next = long.TryParse(parts[1], out var o) ? o : offset + got;
                sentThisRun += next - offset;
                offset = next;
                fs.Seek(offset, SeekOrigin.Begin);   // 서버가 마지막으로 받은 곳에서 다시

                if (progress != null)
                {
                    double sec = (DateTime.UtcNow - started).TotalSeconds;
                    // Speed is in MiB/s and stays 0 for the first half second. Example: 40 MiB
                    // sent in 10 s gives 4 MiB/s, and with 200 MiB left the estimate is 50 s.
                    double mbps = sec > 0.5 ? (sentThisRun / 1048576.0) / sec : 0;
                    TimeSpan left = mbps > 0.01
                        ? TimeSpan.FromSeconds((total - offset) / 1048576.0 / mbps)
                        : TimeSpan.Zero;
                    progress.Report(new UploadProgress(offset, total, mbps, left));
                }
            }
        }

        /// <summary>서버의 남은 공간 — 답이 없으면 null(조용히 넘어감).</summary>
        public static async Task<SpaceInfo?> GetSpaceAsync(CancellationToken ct = default)
        {
            try
            {
                // Any failure, including a non-numeric field that makes Parse throw, ends in null.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
                var body = (await http.GetStringAsync(StatUrl, ct).ConfigureAwait(false)).Trim();
                var p = body.Split('\t');
                if (p.Length < 6 || p[0] != "ok") return null;
                // Fields follow the reply order: free bytes, total bytes, webhard bytes, file
                // count, part bytes.
                return new SpaceInfo(long.Parse(p[1]), long.Parse(p[2]), long.Parse(p[3]), int.Parse(p[4]), long.Parse(p[5]));
            }
            catch { return null; }
        }

        /// <summary>서버가 받아 둔 만큼 — 실패하면 0(처음부터).</summary>
        private static async Task<long> ProbeAsync(HttpClient http, string url, string token,
            string uid, string branchId, CancellationToken ct)
        {
            try
            {
                using var form = new MultipartFormDataContent();
                form.Add(new StringContent(token), "token");
                form.Add(new StringContent(branchId), "branch");
                form.Add(new StringContent(uid), "uid");
                form.Add(new StringContent("probe"), "op");
                using var res = await http.PostAsync(url, form, ct).ConfigureAwait(false);
                var body = (await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false)).Trim();
                var p = body.Split('\t');
                // Anything except "ok" followed by a number yields 0, so the upload starts from
                // the beginning.
                return p.Length >= 2 && p[0] == "ok" && long.TryParse(p[1], out var o) ? o : 0;
            }
            catch { return 0; }
        }

        /// <summary>같은 파일·같은 상태면 같은 표식 — 같은 파일을 다시 고르면 이어받으려고.</summary>
        private static string MakeUploadId(string path, FileInfo fi)
        {
            // The path is lowercased, so different casings of one path produce the same id.
            var key = path.ToLowerInvariant() + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
            using var md5 = System.Security.Cryptography.MD5.Create();
            var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(key));
            var sb = new StringBuilder(32);
            // Two lowercase hex digits per byte give a 32-character id.
            foreach (var b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// Maps the server's reason codes to user messages; an unknown code is shown exactly as
        /// received.
        /// </summary>
        private static string Explain(string reason) => reason switch
        {
            "too big" => "파일이 너무 큽니다",
            "blocked type" => "올릴 수 없는 파일 형식입니다",
            "bad token" => "인증이 맞지 않습니다 (프로그램을 최신으로 올려 주세요)",
            "no branch" => "매장 정보가 없습니다 (로그인 후 다시 시도해 주세요)",
            "name taken" => "같은 이름이 방금 올라갔습니다. 잠시 뒤 다시 시도해 주세요",
            "no file" => "파일이 비어 있습니다",
            "no chunk" => "보낸 조각이 비어 있습니다",
            "bad offset" => "이어받을 자리가 어긋났습니다. 다시 시도해 주세요",
            "no uid" => "올리기 표식이 없습니다 (프로그램을 최신으로 올려 주세요)",
            _ => reason,
        };

        /// <summary>웹하드 행 INSERT — 새 행의 inx 를 돌려준다. downloads 0, is_active 1 로 시작.</summary>
        public async Task<int> InsertAsync(string branchId, string? branchName, string title,
            string? content, string? fileUrl, string? fileName, long? fileSize)
        {
            // OUTPUT INSERTED.inx returns the new row's key from the same statement, and
            // ExecuteScalarAsync reads it.
            using var conn = new SqlConnection(ConnectionString);
            await conn.OpenAsync();
            using var cmd = new SqlCommand(
                "INSERT INTO dalvavel_webhard (branch_id, branch_name, title, content, " +
                "        file_url, file_name, file_size, downloads, is_active, reg_date) " +
                "OUTPUT INSERTED.inx VALUES (@bid, @bname, @title, @content, @url, @fname, @fsize, 0, 1, GETDATE())", conn);
            // A null branch id or title is stored as an empty string, while the other optional
            // values are stored as SQL NULL.
            cmd.Parameters.AddWithValue("@bid", branchId ?? "");
            cmd.Parameters.AddWithValue("@bname", (object?)branchName ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@title", title ?? "");
            cmd.Parameters.AddWithValue("@content", (object?)content ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@url", (object?)fileUrl ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@fname", (object?)fileName ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@fsize", (object?)fileSize ?? DBNull.Value);
            return Convert.ToInt32(await cmd.ExecuteScalarAsync());
        }

        /// <summary>공개 여부(is_active) 설정.</summary>
        public async Task SetActiveAsync(int inx, bool active)
        {
            using var conn = new SqlConnection(ConnectionString);
            await conn.OpenAsync();
            // An unknown inx changes no rows and raises no error.
            using var cmd = new SqlCommand("UPDATE dalvavel_webhard SET is_active=@a WHERE inx=@inx", conn);
            cmd.Parameters.AddWithValue("@a", active);
            cmd.Parameters.AddWithValue("@inx", inx);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Removes the row with this inx; an unknown inx deletes nothing and raises no error.
        /// </summary>
        public async Task DeleteAsync(int inx)
        {
            // 실제 파일은 안 지운다 — DB 행만 삭제.
            using var conn = new SqlConnection(ConnectionString);
            await conn.OpenAsync();
            using var cmd = new SqlCommand("DELETE FROM dalvavel_webhard WHERE inx=@inx", conn);
            cmd.Parameters.AddWithValue("@inx", inx);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>웹하드 행(dalvavel_webhard).</summary>
        public record WebhardItem(int Inx, string BranchId, string? BranchName, string Title, string? Content,
            string? FileUrl, string? FileName, long? FileSize, int Downloads, bool Active, DateTime RegDate);

        /// <summary>올리기 진행 — Done/Total 은 바이트(누적, 이어올림으로 이미 받은 만큼 포함).</summary>
        public record UploadProgress(long Done, long Total, double MbPerSec, TimeSpan Left)
        {
            /// <summary>
            /// Integer division truncates, so 999 of 1000 bytes reads 99%; a zero total reads 0.
            /// </summary>
            public int Percent => Total > 0 ? (int)(Done * 100 / Total) : 0;
        }

        /// <summary>서버의 남은 공간 — 바이트로 답한다.</summary>
        public record SpaceInfo(long FreeBytes, long TotalBytes, long WebhardBytes, int Files, long PartBytes)
        {
            /// <summary>
            /// Counts the whole 4 GiB blocks that fit in free space, so 10 GiB free gives 2.
            /// </summary>
            public int MapsLeft => (int)(FreeBytes / (4L * 1024 * 1024 * 1024));
            /// <summary>
            /// The free share is truncated before subtracting, so 30 GiB free of 120 GiB gives 25
            /// free and 75 used, and any fraction rounds the used figure up.
            /// </summary>
            public int UsedPercent => TotalBytes > 0 ? (int)(100 - FreeBytes * 100 / TotalBytes) : 0;
            /// <summary>
            /// The threshold is a fixed 100 GiB of free space, regardless of total disk size.
            /// </summary>
            public bool Low => FreeBytes < 100L * 1024 * 1024 * 1024;   // 100G 미만
        }
    }
}
