/*
 * Downloads a map file from a Drive share link or from a list of mirror servers and installs it
 * onto a removable card at driveRoot. InstallToDriveAsync takes a per-file semaphore that
 * StartPrefetch also uses, then the core method picks a source. The choices are a file already
 * kept on this PC, a zip unpacked while it streams in, resumable 64 MB ranged pieces, or a plain
 * whole-file response. Zips are unpacked entry by entry after room and conflict checks, and large
 * results are re-read from the card and CRC-compared; a non-zip file is copied as is. Outcomes are
 * exposed through the Last* properties, and errors become user messages.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace Dalvavel.Core.Services;

/// <summary>
/// 구글 드라이브 공유 링크나 우리 서버(미러)에서 지도를 받아 메모리(카드)에 설치한다.
/// 큰 파일은 조각(HTTP Range)으로 이어받고, 받은 zip은 카드에 풀어 넣은 뒤 CRC로 다시 확인한다.
/// </summary>
public partial class DriveFileInstallService
{
    /// <summary>
    /// Percent runs from 0 to 100, or is -1 when the amount is unknown and only the stage text
    /// means anything; Eta stays empty until FormatEta can give an estimate.
    /// </summary>
    public record Progress(string Stage, double Percent, string Eta = "");

    /// <summary>
    /// One item scraped from a folder page: its display name, its Drive id, and whether its link
    /// points at a folder.
    /// </summary>
    public record DriveEntry(string Name, string Id, bool IsFolder);

    /// <summary>
    /// One count-1 semaphore per file key (mirror name, file id or raw link), used by both
    /// StartPrefetch and InstallToDriveAsync so that a prefetch and an install of the same key do
    /// not append to the same kept file together. Because the field is static, the lock holds
    /// across service instances; keys compare ignoring case.
    /// </summary>
    private static readonly ConcurrentDictionary<string, System.Threading.SemaphoreSlim> _fileGates =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>미리 받는 중인 조각(파일 이름 → 받기 작업).</summary>
    private static readonly ConcurrentDictionary<string, Task> _prefetches =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>미리 받은 조각의 출처와 크기, 걸린 초.</summary>
    private static readonly ConcurrentDictionary<string, (string Source, long Bytes, double Seconds)>
        _prefetchStats = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// CRC-32 lookup table built once by MakeCrcTable and used by ZipEntryCorrupt and CrcRead,
    /// whose results are compared with the Crc32 values stored in the zip.
    /// </summary>
    private static readonly uint[] CrcTable = MakeCrcTable();

    /// <summary>카드에 한 번에 쓰는 크기.</summary>
    public const int CardWriteChunk = 4 * 1024 * 1024;

    /// <summary>zip이 이 크기 이상이면 받으면서 바로 메모리에 넣는다(StreamingZipSource).</summary>
    private const long StreamMinBytes = 300L * 1024 * 1024;
    /// <summary>풀린 크기가 이 이상이면 넣은 뒤 카드에서 다시 읽어 확인한다.</summary>
    private const long VerifyMinBytes = 200L * 1024 * 1024;

    /// <summary>
    /// Seconds a ranged piece may go without receiving a single byte. DownloadRangedAsync restarts
    /// this timer after every read, so a slow piece is not cancelled, only a silent one.
    /// </summary>
    private const int StallSec = 45;

    /// <summary>
    /// Download bases. MirrorUrlsOf lists them in the order they are tried, and SourceName maps a
    /// URL back to a short label by prefix, so the two stay in step.
    /// </summary>
    public const string MirrorBase = "http://dl.files-mirror.example/mirror/eol/";
    public const string OldServerBase = "http://www.files-mirror.example/eol/";
    public const string R2Base = "https://r2.object-store.example/eol/";
    private const string R2Root = "https://r2.object-store.example/";
    private const string R2DevRoot = "https://pub-bucket.r2-dev.example/";
    public const string R2DevBase = "https://pub-bucket.r2-dev.example/eol/";
    private const string MirrorRoot = "http://dl.files-mirror.example/mirror/";

    /// <summary>카드 쓰기 속도가 이보다 느리면(초당 MB) 느린 카드로 알린다.</summary>
    public const double SlowCardMBps = 5d;
    /// <summary>
    /// Write speed is judged only after this many bytes have reached the card, so small maps
    /// produce neither a slow-card warning nor a LastWriteMBps value.
    /// </summary>
    private const long SlowCardJudgeBytes = 300L * 1024 * 1024;

    /// <summary>
    /// Short label for where the last install got its data: a server label, a Drive label or the
    /// kept-file label. It is cleared at the start of each install and filled in as the source is
    /// chosen.
    /// </summary>
    public string? LastSource { get; private set; } = "";

    /// <summary>
    /// Summary of the after-write card check; it stays empty when no check ran, because the
    /// unpacked size was below VerifyMinBytes or the file was not a zip.
    /// </summary>
    public string LastVerify { get; private set; } = "";

    /// <summary>
    /// Bytes actually downloaded by the last install. A resumed stream counts only the bytes
    /// fetched in this run, and a reused prefetch reports the prefetch's own figures; LastSeconds
    /// pairs with it.
    /// </summary>
    public long LastBytes { get; private set; }

    public double LastSeconds { get; private set; }

    /// <summary>
    /// Card write speed in MB/s, measured only over time spent inside Write calls and rounded to
    /// one decimal. It stays 0 when fewer than SlowCardJudgeBytes were written.
    /// </summary>
    public double LastWriteMBps { get; private set; }

    /// <summary>
    /// True when the data came from a streaming download or from a finished prefetch, not from a
    /// download this install ran to completion itself.
    /// </summary>
    public bool LastStreamed { get; private set; }

    /// <summary>
    /// Called at most once per extraction with the measured MB/s when the card writes slower than
    /// SlowCardMBps. Any exception it throws is swallowed.
    /// </summary>
    public Action<double>? OnSlowCard { get; set; }

    /// <summary>
    /// Set when free space ran short but the card's total capacity exceeds the unpacked size by
    /// more than 2 percent, so formatting the card would let the map fit.
    /// </summary>
    public bool LastFormatWouldFit { get; private set; }

    /// <summary>
    /// Strips ReadOnly, Hidden and System so that FileMode.Create can overwrite an existing file.
    /// For example, ReadOnly|Archive becomes Archive, while ReadOnly alone becomes 0 and is
    /// replaced by Normal. A missing file and any error are both ignored.
    /// </summary>
    public static void ClearProtectedAttributes(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return;
            }
            var attrs = File.GetAttributes(path);
            var cleared = attrs & ~(FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System);
            if (cleared != attrs)
            {
                File.SetAttributes(path, cleared == 0 ? FileAttributes.Normal : cleared);
            }
        }
        catch { }
    }

    /// <summary>
    /// Returns the capacity of the volume that holds path, or -1 when the root cannot be resolved
    /// or the drive is not ready. Callers test cap &gt; 0 before trusting the value.
    /// </summary>
    private static long TotalBytes(string path)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            if (string.IsNullOrEmpty(root))
            {
                return -1;
            }
            var drive = new DriveInfo(root);
            return drive.IsReady ? drive.TotalSize : -1;
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// Same lookup as TotalBytes, but returns the space available to the current user. A result of
    /// -1 means unknown and makes the caller skip the free-space test.
    /// </summary>
    private static long FreeBytes(string path)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            if (string.IsNullOrEmpty(root))
            {
                return -1;
            }
            var drive = new DriveInfo(root);
            return drive.IsReady ? drive.AvailableFreeSpace : -1;
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// Formats bytes as binary gigabytes with one decimal; for example, 16106127360 bytes gives
    /// 15.0GB.
    /// </summary>
    private static string Gb(long bytes) => $"{bytes / 1024d / 1024d / 1024d:0.0}GB";

    /// <summary>
    /// Picks the smallest common card size that holds the data plus 10 percent, counting only 93
    /// percent of the nominal size as usable. For 20 GB the need is 22: 16 gives 14.88, which is
    /// too small, and 32 gives 29.76, so 32 is returned. Anything above 256 × 0.93 still returns
    /// 256.
    /// </summary>
    private static int SuggestCardGb(long bytes)
    {
        var needGb = bytes / 1024d / 1024d / 1024d * 1.1;
        foreach (var size in new[] { 8, 16, 32, 64, 128, 256 })
        {
            if (size * 0.93 >= needGb)
            {
                return size;
            }
        }
        return 256;
    }

    /// <summary>
    /// Overload that skips write timing.
    /// </summary>
    public static void WriteEntryToCard(ZipArchiveEntry entry, string dest, byte[] buf,
        CancellationToken ct, Action<long>? onWritten)
    {
        WriteEntryToCard(entry, dest, buf, ct, onWritten, null);
    }

    /// <summary>
    /// Copies one zip entry to dest in CardWriteChunk-sized writes. The inner loop keeps reading
    /// until the buffer is full or the entry ends, so the card receives a few large writes. A short
    /// fill means the entry is exhausted and ends the outer loop. onWritten receives the running
    /// byte count for this entry. writeTicks adds only the Stopwatch ticks spent inside Write,
    /// which keeps decompression time out of the speed figure.
    /// </summary>
    public static void WriteEntryToCard(ZipArchiveEntry entry, string dest, byte[] buf,
        CancellationToken ct, Action<long>? onWritten, StrongBox<long>? writeTicks)
    {
        using (var src = entry.Open())
        using (var dst = OpenCardFileForWrite(dest, ct))
        {
            long written = 0;
            int filled;
            do
            {
                ct.ThrowIfCancellationRequested();
                filled = 0;
                int n;
                while (filled < buf.Length && (n = src.Read(buf, filled, buf.Length - filled)) > 0)
                {
                    filled += n;
                }
                // An empty fill occurs for a zero-length entry, or when the previous fill was
                // exactly buffer-sized; nothing is written in either case.
                if (filled == 0)
                {
                    break;
                }
                var t0 = Stopwatch.GetTimestamp();
                dst.Write(buf, 0, filled);
                if (writeTicks != null)
                {
                    writeTicks.Value += Stopwatch.GetTimestamp() - t0;
                }
                written += filled;
                onWritten?.Invoke(written);
            } while (filled >= buf.Length);
        }
        // Runs after both streams are disposed, so the data is complete before the zip's timestamp
        // is applied. A failure to set the timestamp is ignored.
        try
        {
            File.SetLastWriteTime(dest, entry.LastWriteTime.DateTime);
        }
        catch { }
    }

    /// <summary>(더 들어가야 할 양, 남은 공간, 풀린 전체 크기). 알 수 없으면 (0, -1, 0).</summary>
    private static (long Need, long Free, long Total) RoomCheck(Func<Stream> openZip, string driveRoot)
    {
        // Entries are keyed by their resolved target path, so duplicate names collapse to the last
        // entry. Need counts only growth over existing files: a 500 MB entry replacing a 300 MB
        // file adds 200 MB, and one replacing a larger file adds nothing. Any failure, including a
        // zip that will not open, returns (0, -1, 0). The caller reads that as unknown and lets
        // extraction go ahead.
        try
        {
            // The code-page provider must be registered before GetEncoding can return this
            // encoding for the entry names.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            using var zip = new ZipArchive(openZip(), ZipArchiveMode.Read, false, Encoding.GetEncoding(949));
            var root = Path.GetFullPath(driveRoot);
            long total = 0;
            long need = 0;
            var sizes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in zip.Entries)
            {
                // Directory entries end with a separator and carry no data to count.
                if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\"))
                {
                    continue;
                }
                var target = Path.GetFullPath(Path.Combine(driveRoot, entry.FullName));
                // Entries that resolve outside driveRoot, for example through '..', are left out
                // of the sizes.
                if (target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    sizes[target] = entry.Length;
                }
            }
            foreach (var pair in sizes)
            {
                total += pair.Value;
                long existing = 0;
                try
                {
                    var info = new FileInfo(pair.Key);
                    if (info.Exists)
                    {
                        existing = info.Length;
                    }
                }
                catch { }
                need += Math.Max(0, pair.Value - existing);
            }
            return (need, FreeBytes(driveRoot), total);
        }
        catch
        {
            return (0, -1, 0);
        }
    }

    /// <summary>풀린 폴더가 "이름\이름"으로 겹쳐 있으면 한 겹으로 편다.</summary>
    private static string FlattenDoubledFolders(string driveRoot, IEnumerable<string> topNames, Action<string>? log)
    {
        // For each top-level name A, moves the contents of driveRoot\A\A up into driveRoot\A.
        // Subfolders are moved, or merged when A already has one of that name, and files replace
        // same-named files; for example, X:\A\A\data becomes X:\A\data. The emptied inner folder
        // is then deleted. A name whose move fails partway is skipped silently and left out of the
        // message. An empty return means nothing was flattened.
        var flattened = new List<string>();
        foreach (var name in topNames)
        {
            try
            {
                var outer = Path.Combine(driveRoot, name);
                var inner = Path.Combine(outer, name);
                if (!Directory.Exists(inner))
                {
                    continue;
                }
                foreach (var dir in Directory.GetDirectories(inner))
                {
                    var target = Path.Combine(outer, Path.GetFileName(dir));
                    if (Directory.Exists(target))
                    {
                        MergeDirectory(dir, target);
                    }
                    else
                    {
                        Directory.Move(dir, target);
                    }
                }
                foreach (var file in Directory.GetFiles(inner))
                {
                    var target = Path.Combine(outer, Path.GetFileName(file));
                    if (File.Exists(target))
                    {
                        File.Delete(target);
                    }
                    File.Move(file, target);
                }
                try
                {
                    Directory.Delete(inner, true);
                }
                catch { }
                flattened.Add(name);
            }
            catch { }
        }
        if (flattened.Count == 0)
        {
            return "";
        }
        var message = "겹친 폴더를 폈습니다: " + string.Join(", ", flattened.Select(t => t + "\\" + t));
        log?.Invoke("[드라이브 설치] " + message);
        return message;
    }

    /// <summary>
    /// Recursively moves every file from src into dst, replacing existing files and creating
    /// missing folders. The folders of src are left behind empty, which is why the caller deletes
    /// the inner folder afterwards.
    /// </summary>
    private static void MergeDirectory(string src, string dst)
    {
        Directory.CreateDirectory(dst);
        foreach (var dir in Directory.GetDirectories(src))
        {
            MergeDirectory(dir, Path.Combine(dst, Path.GetFileName(dir)));
        }
        foreach (var file in Directory.GetFiles(src))
        {
            var target = Path.Combine(dst, Path.GetFileName(file));
            if (File.Exists(target))
            {
                File.Delete(target);
            }
            File.Move(file, target);
        }
    }

    /// <summary>
    /// Estimates the remaining time by assuming the rate so far continues: remain = (total − done)
    /// × elapsed ÷ done. For example, 25 of 100 units after 10 s gives 75 × 10 ÷ 25 = 30 s. It
    /// returns empty before 2 s have passed, when nothing is done, when done has reached total, or
    /// when under 1 s remains. 3700 s prints as 1 hour 1 minute.
    /// </summary>
    private static string FormatEta(double doneUnits, double totalUnits, double elapsedSec)
    {
        if (doneUnits <= 0 || totalUnits <= doneUnits || elapsedSec < 2)
        {
            return "";
        }
        var remain = (totalUnits - doneUnits) * elapsedSec / doneUnits;
        if (remain < 1)
        {
            return "";
        }
        if (remain < 60)
        {
            return $"남은 시간 약 {remain:0}초";
        }
        if (remain < 3600)
        {
            return $"남은 시간 약 {(int)(remain / 60)}분 {(int)(remain % 60)}초";
        }
        return $"남은 시간 약 {(int)(remain / 3600)}시간 {(int)(remain % 3600 / 60)}분";
    }

    /// <summary>
    /// Tries three forms in order: a /file/d/ link, any link with an id= query parameter, and a
    /// bare id of at least 20 letters, digits, underscores or dashes. For example, a link ending in
    /// /file/d/AbCdEfGhIjKl/view gives AbCdEfGhIjKl. Blank or unmatched input gives null.
    /// </summary>
    public static string? ExtractFileId(string? linkOrId)
    {
        if (string.IsNullOrWhiteSpace(linkOrId))
        {
            return null;
        }
        var s = linkOrId.Trim();
        var m = Regex.Match(s, "/file/d/([\\w-]{10,})");
        if (m.Success)
        {
            return m.Groups[1].Value;
        }
        m = Regex.Match(s, "[?&]id=([\\w-]{10,})");
        if (m.Success)
        {
            return m.Groups[1].Value;
        }
        if (Regex.IsMatch(s, "^[\\w-]{20,}$"))
        {
            return s;
        }
        return null;
    }

    /// <summary>
    /// Uses the same three patterns as ExtractFileId, with /folders/ in place of /file/d/, so a
    /// link carrying id= is accepted here as well.
    /// </summary>
    public static string? ExtractFolderId(string? linkOrId)
    {
        if (string.IsNullOrWhiteSpace(linkOrId))
        {
            return null;
        }
        var s = linkOrId.Trim();
        var m = Regex.Match(s, "/folders/([\\w-]{10,})");
        if (m.Success)
        {
            return m.Groups[1].Value;
        }
        m = Regex.Match(s, "[?&]id=([\\w-]{10,})");
        if (m.Success)
        {
            return m.Groups[1].Value;
        }
        if (Regex.IsMatch(s, "^[\\w-]{20,}$"))
        {
            return s;
        }
        return null;
    }

    /// <summary>
    /// Fetches the public embedded folder-view page and scrapes each entry's id, link and title
    /// with a single regex. An entry counts as a folder when its link contains /folders/, and
    /// entries with blank titles are dropped. An unrecognised folder id gives an empty list, while
    /// HTTP failures throw to the caller.
    /// </summary>
    public async Task<List<DriveEntry>> ListFolderAsync(string folderLinkOrId, CancellationToken ct)
    {
        var entries = new List<DriveEntry>();
        var folderId = ExtractFolderId(folderLinkOrId);
        if (folderId == null)
        {
            return entries;
        }
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0");
        var html = await http.GetStringAsync("https://drive.google.com/embeddedfolderview?id=" + folderId + "#list", ct);
        foreach (Match m in Regex.Matches(html,
                     "id=\"entry-([\\w-]{10,})\"[\\s\\S]*?href=\"([^\"]+)\"[\\s\\S]*?flip-entry-title\">([^<]*)<"))
        {
            var name = WebUtility.HtmlDecode(m.Groups[3].Value).Trim();
            if (name.Length == 0)
            {
                continue;
            }
            var isFolder = m.Groups[2].Value.Contains("/folders/");
            entries.Add(new DriveEntry(name, m.Groups[1].Value, isFolder));
        }
        return entries;
    }

    /// <summary>
    /// Breadth-first search from the root folder that lists at most 30 folders; the 31st dequeue
    /// ends the search. Subfolders are queued only from folders whose depth is below 3, so depth 3
    /// is the deepest level listed. A folder whose listing throws is skipped but still counts
    /// toward the 30. Files match when their name contains term, ignoring case; an empty term
    /// returns every file found.
    /// </summary>
    public async Task<List<DriveEntry>> SearchFolderRecursiveAsync(string folderLinkOrId, string term,
        CancellationToken ct, Action<string>? status = null)
    {
        var found = new List<DriveEntry>();
        var queue = new Queue<(string Id, int Depth)>();
        var rootId = ExtractFolderId(folderLinkOrId);
        if (rootId == null)
        {
            return found;
        }
        queue.Enqueue((rootId, 0));
        var visited = 0;
        while (queue.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var (id, depth) = queue.Dequeue();
            if (++visited > 30)
            {
                break;
            }
            List<DriveEntry> items;
            try
            {
                items = await ListFolderAsync(id, ct);
            }
            catch
            {
                continue;
            }
            status?.Invoke($"폴더 검색 중... ({visited}번째 폴더, 찾은 파일 {found.Count}개)");
            foreach (var item in items)
            {
                if (item.IsFolder)
                {
                    if (depth < 3)
                    {
                        queue.Enqueue((item.Id, depth + 1));
                    }
                }
                else if (term.Length == 0 || item.Name.Contains(term, StringComparison.OrdinalIgnoreCase))
                {
                    found.Add(item);
                }
            }
        }
        return found;
    }

    /// <summary>조각 받기가 되는 자리면 전체 크기, 아니면 0.</summary>
    private static async Task<long> RangedTotalAsync(HttpClient http, string url, CancellationToken ct)
    {
        // Requests bytes 0–1 and reads the total from the Content-Range header. A server that
        // ignores Range replies without that header, so 0 here means ranged resume is not
        // possible. The probe gives up after 20 s. Any error or cancellation, including the
        // caller's own, also returns 0.
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Range = new RangeHeaderValue(0, 1);
            using var probe = CancellationTokenSource.CreateLinkedTokenSource(ct);
            probe.CancelAfter(TimeSpan.FromSeconds(20));
            using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, probe.Token);
            var range = resp.Content.Headers.ContentRange;
            return range != null && range.HasLength && range.Length > 0 ? range.Length.Value : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>64MB씩 조각으로 받아 destPath 뒤에 이어 붙인다.</summary>
    private static async Task<bool> DownloadRangedAsync(HttpClient http, string url, string destPath, long total,
        Action<string>? log, Action<long, long>? onProgress, CancellationToken ct)
    {
        // Resumes from whatever destPath already holds. A file longer than total cannot be a
        // prefix of this download, so it is deleted and the download restarts at 0.
        var from = File.Exists(destPath) ? new FileInfo(destPath).Length : 0L;
        if (from > total)
        {
            File.Delete(destPath);
            from = 0;
        }
        // fail counts consecutive errors and non-206 replies and resets after each good piece.
        // stalls counts silent periods across the whole call and is not reset, so the second stall
        // abandons this URL.
        var fail = 0;
        var stalls = 0;
        while (from < total)
        {
            // Pieces are inclusive 64 MB ranges capped at the last byte. For a 150 MB total, the
            // ranges are 0–67108863, then 67108864–134217727, then 134217728 to total−1.
            var to = Math.Min(from + 64L * 1024 * 1024 - 1, total - 1);
            using var stallCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // A fresh linked source is created for each piece. Its timer is pushed back after
            // every read, so it fires only after StallSec seconds with no data, while a cancel on
            // ct still flows through the link.
            stallCts.CancelAfter(TimeSpan.FromSeconds(StallSec));
            var sct = stallCts.Token;
            Exception? error = null;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.Range = new RangeHeaderValue(from, to);
                using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, sct);
                // Any reply other than 206 is either the whole file or an error, and appending it
                // would spoil the partial file. It is counted as a failure and retried after 3 s,
                // and the third such reply ends the attempt.
                if (resp.StatusCode != HttpStatusCode.PartialContent)
                {
                    if (++fail >= 3)
                    {
                        log?.Invoke($"[드라이브 설치] 조각을 못 받았습니다 (HTTP {(int)resp.StatusCode}).");
                        return false;
                    }
                    await Task.Delay(3000, ct);
                    continue;
                }
                // Append mode writes after the bytes already on disk. FileShare.Delete lets the
                // file be deleted while this stream is still open.
                using (var src = await resp.Content.ReadAsStreamAsync(sct))
                using (var dst = new FileStream(destPath, FileMode.Append, FileAccess.Write,
                                 FileShare.Read | FileShare.Delete, 65536, true))
                {
                    var buf = new byte[65536];
                    int n;
                    while ((n = await src.ReadAsync(buf, sct)) > 0)
                    {
                        // The write uses ct rather than the stall token, so a stall cancels only
                        // the network read, never a disk write in progress.
                        await dst.WriteAsync(buf.AsMemory(0, n), ct);
                        from += n;
                        onProgress?.Invoke(from, total);
                        stallCts.CancelAfter(TimeSpan.FromSeconds(StallSec));
                    }
                }
                fail = 0;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // A cancellation while ct itself is not cancelled is taken as the stall timer
                // firing. The piece is retried once, starting from the file's current length.
                if (++stalls >= 2)
                {
                    log?.Invoke($"[드라이브 설치] {StallSec}초 넘게 아무것도 안 들어와 이 자리를 포기합니다 - 다음 자리로 넘어갑니다.");
                    return false;
                }
                log?.Invoke($"[드라이브 설치] {StallSec}초 동안 아무것도 안 들어와 이 조각을 다시 받습니다.");
            }
            catch (OperationCanceledException)
            {
                // A cancellation requested by the caller propagates instead of counting as a
                // failure.
                throw;
            }
            catch (Exception ex)
            {
                error = ex;
            }
            if (error != null)
            {
                if (++fail >= 3)
                {
                    log?.Invoke("[드라이브 설치] 조각 받기 실패: " + error.Message);
                    return false;
                }
                await Task.Delay(3000, ct);
            }
            // The next piece starts from the file's real length, so bytes appended by a piece that
            // failed midway are kept and not fetched again.
            from = File.Exists(destPath) ? new FileInfo(destPath).Length : from;
        }
        // Success requires the file to be exactly total bytes long.
        return new FileInfo(destPath).Length == total;
    }

    /// <summary>
    /// Classifies an exception as a damaged or unsupported zip, by its type or by message text in
    /// either UI language. A true result makes the installer delete the kept file, so the next
    /// attempt downloads it afresh.
    /// </summary>
    private static bool IsBrokenArchive(Exception ex)
    {
        if (ex is InvalidDataException)
        {
            return true;
        }
        var m = ex.Message ?? "";
        if (ex is NotSupportedException
            && (m.Contains("compress", StringComparison.OrdinalIgnoreCase) || m.Contains("압축", StringComparison.Ordinal)))
        {
            return true;
        }
        if (m.Contains("Central Directory", StringComparison.OrdinalIgnoreCase)
            || m.Contains("중앙 디렉터리", StringComparison.Ordinal))
        {
            return true;
        }
        return m.Contains("compression method", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Recognises errors that come from the card or its reader rather than from the data. These are
    /// DriveNotFoundException, IOExceptions whose low 16 HResult bits are in the listed set, and
    /// messages containing the listed Korean or English texts. A match yields a message saying the
    /// downloaded map is fine and the card should be reseated or replaced.
    /// </summary>
    private static bool IsCardFault(Exception ex)
    {
        if (ex is DriveNotFoundException)
        {
            return true;
        }
        if (ex is IOException && (ex.HResult & 0xFFFF) is 15 or 20 or 21 or 55 or 433 or 1167)
        {
            return true;
        }
        var m = ex.Message ?? "";
        foreach (var text in new[]
                 {
                     "장치가 준비되지 않았습니다", "device is not ready",
                     "없는 장치를 지정했습니다",
                     "파일의 볼륨이 실제로 바뀌었으므로", "volume for a file has been externally altered",
                     "잘못된 디스크가 드라이브에 들어 있습니다", "wrong diskette is in the drive",
                     "I/O 장치 오류", "I/O device error",
                     "데이터 오류(CRC)", "Data error (cyclic redundancy check)",
                     "매개 변수가 틀립니다", "parameter is incorrect",
                     "지정된 경로를 찾을 수 없습니다", "Could not find a part of the path",
                 })
        {
            if (m.Contains(text, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Checks a wider code set than IsCardFault. VerifyCardCopy uses it only together with the card
    /// root having disappeared, so a read error on a card that is still present counts as a
    /// mismatched file instead.
    /// </summary>
    private static bool CardGoneCode(Exception ex)
    {
        return (ex.HResult & 0xFFFF) is 2 or 3 or 15 or 20 or 21 or 55 or 433 or 1167;
    }

    /// <summary>
    /// Detects write protection from the message text only, in Korean or English. It is checked
    /// before IsCardFault so that a locked card gets its own message.
    /// </summary>
    private static bool IsWriteProtected(Exception ex)
    {
        var m = ex.Message ?? "";
        return m.Contains("쓰기 방지", StringComparison.Ordinal)
            || m.Contains("write protect", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>구글 응답을 받는다. 대용량 확인 페이지면 확인 토큰으로 한 번 다시 받고,
    /// 그래도 안내 페이지면 (null, 안내 문구)를 돌려준다.</summary>
    private static async Task<(HttpResponseMessage? Response, string? HtmlFail)> GetFileResponseAsync(
        HttpClient http, string url, Action<string>? log, CancellationToken ct)
    {
        // Loops at most twice. A non-HTML reply, or one with a failing status, is returned
        // unchanged for the caller to use or report. An HTML reply is read and disposed. On the
        // first pass it is turned into a confirm URL built from its form. A second HTML page, or
        // one without a usable form, becomes a user message paired with a null response.
        var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        var attempt = 0;
        while (true)
        {
            var mediaType = resp.Content.Headers.ContentType?.MediaType ?? "";
            if (!resp.IsSuccessStatusCode || !mediaType.Contains("text/html", StringComparison.OrdinalIgnoreCase))
            {
                return (resp, null);
            }
            var html = await resp.Content.ReadAsStringAsync(ct);
            resp.Dispose();
            var confirmUrl = attempt == 0 ? BuildConfirmDownloadUrl(html) : null;
            if (confirmUrl == null)
            {
                return (null, DescribeHtmlPage(html));
            }
            log?.Invoke("[드라이브 설치] 대용량 확인 페이지 감지 - 확인 토큰으로 재시도합니다.");
            resp = await http.GetAsync(confirmUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            attempt++;
        }
    }

    /// <summary>
    /// Rebuilds the large-file warning form as a GET URL. It takes the form action, which must
    /// contain 'download', and appends each input as an escaped name=value pair. For example,
    /// action …/download with inputs id=abc and confirm=t gives …/download?id=abc&amp;confirm=t. An
    /// input is matched only when name comes before value. No form, no download action or no inputs
    /// gives null.
    /// </summary>
    private static string? BuildConfirmDownloadUrl(string html)
    {
        var form = Regex.Match(html, "<form[^>]*action=\"([^\"]+)\"[^>]*>([\\s\\S]*?)</form>", RegexOptions.IgnoreCase);
        if (!form.Success)
        {
            return null;
        }
        var action = WebUtility.HtmlDecode(form.Groups[1].Value);
        if (!action.Contains("download", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        var fields = new List<string>();
        foreach (Match input in Regex.Matches(form.Groups[2].Value,
                     "<input[^>]*name=\"([^\"]+)\"[^>]*value=\"([^\"]*)\"", RegexOptions.IgnoreCase))
        {
            fields.Add(Uri.EscapeDataString(input.Groups[1].Value) + "="
                       + Uri.EscapeDataString(WebUtility.HtmlDecode(input.Groups[2].Value)));
        }
        if (fields.Count == 0)
        {
            return null;
        }
        return action + (action.Contains('?') ? "&" : "?") + string.Join("&", fields);
    }

    /// <summary>
    /// Turns an HTML reply that is not the file into advice. Quota wording is checked first, then a
    /// sign-in page, and otherwise a generic sharing-settings hint is returned.
    /// </summary>
    private static string DescribeHtmlPage(string html)
    {
        if (Regex.IsMatch(html, "quota|too many users|초과", RegexOptions.IgnoreCase))
        {
            return "이 파일은 최근 다운로드가 많아 구글이 일시적으로 다운로드를 제한했습니다.\n(다운로드 할당량 초과 - 보통 24시간 뒤에 풀립니다)";
        }
        if (html.Contains("accounts.google.com", StringComparison.OrdinalIgnoreCase))
        {
            return "파일에 접근 권한이 없습니다.\n공유 설정이 '링크가 있는 모든 사용자'인지 확인하세요.";
        }
        return "파일 대신 안내 페이지가 왔습니다.\n공유 설정이 '링크가 있는 모든 사용자'인지 확인하세요.";
    }

    /// <summary>
    /// Maps a URL to the label stored in LastSource by its prefix. Anything that matches none of
    /// the first three prefixes, including both mirror roots, falls to the last label.
    /// </summary>
    private static string SourceName(string url)
    {
        if (url.StartsWith(R2Root, StringComparison.OrdinalIgnoreCase))
        {
            return "R2";
        }
        if (url.StartsWith(R2DevRoot, StringComparison.OrdinalIgnoreCase))
        {
            return "R2dev";
        }
        if (url.StartsWith(OldServerBase, StringComparison.OrdinalIgnoreCase))
        {
            return "구서버";
        }
        return "신서버";
    }

    /// <summary>받을 자리들을 고르는 순서대로.</summary>
    public static string[] MirrorUrlsOf(string fileName)
    {
        // A name containing '/' is treated as a bucket path: each segment is escaped separately so
        // the slashes survive, and three roots are returned. A plain name is escaped whole and
        // placed under four bases. The array order is the order in which the download loops try
        // the addresses.
        if (fileName.Contains('/'))
        {
            var parts = fileName.Split('/');
            for (var i = 0; i < parts.Length; i++)
            {
                parts[i] = Uri.EscapeDataString(parts[i]);
            }
            var path = string.Join("/", parts);
            return new[] { R2Root + path, R2DevRoot + path, MirrorRoot + path };
        }
        var escaped = Uri.EscapeDataString(fileName);
        return new[] { R2Base + escaped, R2DevBase + escaped, OldServerBase + escaped, MirrorBase + escaped };
    }

    /// <summary>
    /// Checks only the first-choice R2 address, using a HEAD request limited to 6 s. A true result
    /// needs a success status and a positive Content-Length. It makes the installer skip Drive and
    /// allows streaming.
    /// </summary>
    private static async Task<bool> IsOnR2Async(HttpClient http, string? fileName, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return false;
        }
        var url = fileName.Contains('/')
            ? R2Root + string.Join("/", fileName.Split('/').Select(Uri.EscapeDataString))
            : R2Base + Uri.EscapeDataString(fileName);
        try
        {
            using var probe = CancellationTokenSource.CreateLinkedTokenSource(ct);
            probe.CancelAfter(TimeSpan.FromSeconds(6));
            using var req = new HttpRequestMessage(HttpMethod.Head, url);
            using var resp = await http.SendAsync(req, probe.Token);
            return resp.IsSuccessStatusCode && resp.Content.Headers.ContentLength.GetValueOrDefault() > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Builds its own client with a 6 s timeout. It returns true when any mirror address reports a
    /// positive length.
    /// </summary>
    public static async Task<bool> IsOnOurServerAsync(string? fileName, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return false;
        }
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0");
        return await MirrorSizeAsync(http, fileName, ct) > 0;
    }

    /// <summary>
    /// Sends a HEAD to each address in MirrorUrlsOf order, allowing 6 s each, and returns the first
    /// positive Content-Length. Errors, non-success replies and missing lengths move on to the next
    /// address; 0 means no address gave a usable size.
    /// </summary>
    private static async Task<long> MirrorSizeAsync(HttpClient http, string fileName, CancellationToken ct)
    {
        foreach (var url in MirrorUrlsOf(fileName))
        {
            try
            {
                using var probe = CancellationTokenSource.CreateLinkedTokenSource(ct);
                probe.CancelAfter(TimeSpan.FromSeconds(6));
                using var req = new HttpRequestMessage(HttpMethod.Head, url);
                using var resp = await http.SendAsync(req, probe.Token);
                if (!resp.IsSuccessStatusCode)
                {
                    continue;
                }
                var length = resp.Content.Headers.ContentLength.GetValueOrDefault();
                if (length > 0)
                {
                    return length;
                }
            }
            catch { }
        }
        return 0;
    }

    /// <summary>
    /// Returns the first full GET response that TryOneMirrorAsync accepts and reports its label
    /// through gotFrom. The returned response belongs to the caller, who disposes it.
    /// </summary>
    private static async Task<HttpResponseMessage?> TryMirrorAsync(HttpClient http, string fileName,
        Action<string>? log, CancellationToken ct, Action<string>? gotFrom = null)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return null;
        }
        foreach (var url in MirrorUrlsOf(fileName))
        {
            var resp = await TryOneMirrorAsync(http, url, fileName, log, ct);
            if (resp != null)
            {
                gotFrom?.Invoke(SourceName(url));
                return resp;
            }
        }
        return null;
    }

    private static async Task<HttpResponseMessage?> TryOneMirrorAsync(HttpClient http, string url, string fileName,
        Action<string>? log, CancellationToken ct)
    {
        try
        {
            using var probe = CancellationTokenSource.CreateLinkedTokenSource(ct);
            probe.CancelAfter(TimeSpan.FromSeconds(10));
            var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, probe.Token);
            if (!resp.IsSuccessStatusCode)
            {
                resp.Dispose();
                return null;
            }
            var mediaType = resp.Content.Headers.ContentType?.MediaType;
            var length = resp.Content.Headers.ContentLength.GetValueOrDefault();
            if (mediaType != null && mediaType.StartsWith("text/", StringComparison.OrdinalIgnoreCase)
                || length > 0 && length < 65536)
            {
                resp.Dispose();
                return null;
            }
            log?.Invoke("[드라이브 설치] 맵토리 서버에서 받습니다: " + fileName);
            return resp;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>카드에서 다르게 읽힌 항목이 zip 안에서도 깨져 있는지(받은 파일 손상인지) 본다.</summary>
    private static bool ZipEntryCorrupt(string zipPath, List<string> names)
    {
        // Recomputes the CRC-32 and length of the named entries directly from the downloaded zip.
        // A mismatch or an InvalidDataException means the download itself is damaged. Any other
        // error returns false, so the card takes the blame instead. When an entry that the card
        // check flagged also fails here, the card-fault message becomes a damaged-file message and
        // the kept zip is deleted.
        try
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            using var zip = new ZipArchive(File.OpenRead(zipPath), ZipArchiveMode.Read, false, Encoding.GetEncoding(949));
            var wanted = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
            var buf = new byte[65536];
            foreach (var entry in zip.Entries)
            {
                if (!wanted.Contains(entry.FullName))
                {
                    continue;
                }
                // CRC-32 in the table-driven form: start from all ones, do one lookup per byte,
                // and invert the result before comparing.
                var crc = uint.MaxValue;
                long length = 0;
                using var src = entry.Open();
                int n;
                while ((n = src.Read(buf, 0, buf.Length)) > 0)
                {
                    for (var i = 0; i < n; i++)
                    {
                        crc = CrcTable[(crc ^ buf[i]) & 0xFF] ^ (crc >> 8);
                    }
                    length += n;
                }
                if (length != entry.Length || ~crc != entry.Crc32)
                {
                    return true;
                }
            }
            return false;
        }
        catch (InvalidDataException)
        {
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>카드에 넣은 파일을 다시 읽어 zip의 CRC와 견준다.</summary>
    private static (int Checked, int Bad, string FirstBad, bool Bypassed, double Seconds, List<string> BadNames)
        VerifyCardCopy(string zipPath, string driveRoot, CancellationToken ct, Action<int, int, string> report)
    {
        // Builds the same path-keyed, root-limited entry map as RoomCheck, then re-reads each file
        // from the card and compares its length and CRC with the zip entry. A read error marks the
        // file as different, except errors showing the card itself is gone; those propagate so the
        // install reports a card fault. Bypassed stays true only if every file was read uncached,
        // and an empty list leaves it true. report receives (done, total, name) after each file.
        var watch = Stopwatch.StartNew();
        var bad = 0;
        var checkedCount = 0;
        var firstBad = "";
        var bypassed = true;
        var badNames = new List<string>();
        // One 1 MB read window plus 4096 spare bytes, pinned so that its address stays fixed while
        // offset aligns the window.
        var raw = new byte[1024 * 1024 + 4096];
        var handle = GCHandle.Alloc(raw, GCHandleType.Pinned);
        try
        {
            var address = handle.AddrOfPinnedObject().ToInt64();
            // offset moves the window to the next 4096-byte boundary inside the pinned array. An
            // address with remainder 100 gives offset 3996, and remainder 0 gives 0. The spare
            // 4096 bytes keep the full 1 MB window inside the array even in the worst case.
            var offset = (int)((4096 - address % 4096) % 4096);
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            using var zip = new ZipArchive(File.OpenRead(zipPath), ZipArchiveMode.Read, false, Encoding.GetEncoding(949));
            var root = Path.GetFullPath(driveRoot);
            var files = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in zip.Entries)
            {
                if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\"))
                {
                    continue;
                }
                var target = Path.GetFullPath(Path.Combine(driveRoot, entry.FullName));
                if (target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    files[target] = entry;
                }
            }
            var list = files.ToList();
            for (var i = 0; i < list.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var (path, entry) = list[i];
                checkedCount++;
                bool same;
                try
                {
                    var (crc, length, direct) = CrcOfFile(path, raw, offset, 1024 * 1024);
                    if (!direct)
                    {
                        bypassed = false;
                    }
                    same = length == entry.Length && crc == entry.Crc32;
                }
                catch (Exception ex) when (ex is DriveNotFoundException || CardGoneCode(ex) && !Directory.Exists(root))
                {
                    // A card that has vanished aborts the whole check instead of marking every
                    // remaining file as different.
                    throw;
                }
                catch
                {
                    same = false;
                }
                if (!same)
                {
                    bad++;
                    badNames.Add(entry.FullName);
                    if (firstBad.Length == 0)
                    {
                        firstBad = entry.FullName;
                    }
                }
                report(i + 1, list.Count, entry.Name);
            }
        }
        finally
        {
            // The pin is released even when a card error propagates.
            handle.Free();
        }
        return (checkedCount, bad, firstBad, bypassed, watch.Elapsed.TotalSeconds, badNames);
    }

    /// <summary>
    /// Reads the file in chunk-sized pieces into the aligned window and folds each piece into a
    /// CRC-32. A read shorter than chunk ends the loop, so that read is taken as the end of the
    /// file. A FileStream buffer size of 1 turns off the stream's own buffering, so each Read goes
    /// to the handle with the aligned buffer.
    /// </summary>
    private static (uint Crc, long Length) CrcRead(string path, byte[] raw, int off, int chunk, FileOptions opt)
    {
        using var handle = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1, opt);
        var crc = uint.MaxValue;
        long pos = 0;
        var span = raw.AsSpan(off, chunk);
        int n;
        do
        {
            n = handle.Read(raw, off, chunk);
            if (n <= 0)
            {
                break;
            }
            for (var i = 0; i < n; i++)
            {
                crc = CrcTable[(crc ^ span[i]) & 0xFF] ^ (crc >> 8);
            }
            pos += n;
        } while (n >= chunk);
        return (~crc, pos);
    }

    /// <summary>
    /// 카드의 파일을 캐시를 거치지 않고(FILE_FLAG_NO_BUFFERING) 읽어 CRC를 낸다 — 윈도우 캐시가 아니라 카드에
    /// 실제로 적힌 것을 보려는 것. 그렇게 못 열면 보통 읽기로 읽고 direct=false.
    /// </summary>
    private static (uint Crc, long Length, bool Direct) CrcOfFile(string path, byte[] raw, int off, int chunk)
    {
        // Tries the unbuffered read first. Any failure other than a missing drive falls back to a
        // normal sequential read, and Direct reports which of the two produced the result.
        try
        {
            var (crc, length) = CrcRead(path, raw, off, chunk, (FileOptions)0x20000000);
            return (crc, length, true);
        }
        catch (Exception ex) when (ex is not DriveNotFoundException)
        {
            var (crc, length) = CrcRead(path, raw, off, chunk, FileOptions.SequentialScan);
            return (crc, length, false);
        }
    }

    /// <summary>카드에 쓸 파일을 연다 — 폴더가 없으면 만들고, 잠깐 잡혀 있으면(백신·탐색기) 몇 번 다시 연다.</summary>
    private static FileStream OpenCardFileForWrite(string dest, CancellationToken ct)
    {
        // FileMode.Create truncates any existing file, and WriteThrough asks the OS not to hold
        // the data in its write cache. An IOException is retried after 500 ms and again after 1000
        // ms. The third failure propagates, as does any failure once the target folder has
        // vanished.
        var dir = Path.GetDirectoryName(dest);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }
        for (var attempt = 1; ; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                return new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.WriteThrough);
            }
            catch (IOException) when (attempt < 3 && !(dir != null && !Directory.Exists(dir)))
            {
                Thread.Sleep(500 * attempt);
            }
        }
    }

    /// <summary>
    /// Builds the reflected CRC-32 table with polynomial 0xEDB88320, the form whose results match
    /// the Crc32 values that zip entries carry.
    /// </summary>
    private static uint[] MakeCrcTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            var c = i;
            for (var k = 0; k < 8; k++)
            {
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            }
            table[i] = c;
        }
        return table;
    }

    /// <summary>다음에 넣을 조각을 지금 넣는 동안 미리 받아 둔다.</summary>
    public void StartPrefetch(string? mirrorFileName, string downloadDir,
        Action<string>? log, CancellationToken ct)
    {
        // Does nothing for a blank name or folder, or when a prefetch of the same name is still
        // running.
        if (string.IsNullOrWhiteSpace(mirrorFileName) || string.IsNullOrWhiteSpace(downloadDir))
        {
            return;
        }

        if (_prefetches.TryGetValue(mirrorFileName, out var running) && !running.IsCompleted)
        {
            return;                                       // 이미 받는 중
        }

        // Tries the per-file semaphore without waiting. A prefetch that finds an install of the
        // same name in progress therefore quits at once instead of appending to the same file.
        var sem = _fileGates.GetOrAdd(mirrorFileName, _ => new SemaphoreSlim(1, 1));
        _prefetches[mirrorFileName] = Task.Run(async () =>
        {
            if (!await sem.WaitAsync(0))
            {
                return;
            }
            try
            {
                Directory.CreateDirectory(downloadDir);
                var name = mirrorFileName;
                var slash = name.LastIndexOf('/');
                if (slash >= 0) name = name[(slash + 1)..];
                // Keeps only the part after the last '/' and drops characters that are invalid in
                // file names, the same rule as KeepName in the installer. When both use the same
                // folder, the installer finds this file there.
                var safeName = string.Concat(name.Split(Path.GetInvalidFileNameChars()));
                var dst = Path.Combine(downloadDir, safeName);

                using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
                http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0");
                foreach (var url in MirrorUrlsOf(mirrorFileName!))
                {
                    var total = await RangedTotalAsync(http, url, ct);
                    // Addresses that cannot serve ranges, or that report 64 KB or less, are
                    // skipped.
                    if (total <= 64 * 1024)
                    {
                        continue;
                    }
                    // A complete file from an earlier run is left as it is and no stats are
                    // recorded, so the installer labels it as an already-kept file.
                    if (File.Exists(dst) && new FileInfo(dst).Length == total)
                    {
                        return;                                   // 이미 같은 크기로 받아져 있음
                    }

                    var from = File.Exists(dst) ? new FileInfo(dst).Length : 0L;
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    log?.Invoke($"[드라이브 설치] 넣는 동안 다음 조각을 미리 받습니다: {name} ({total / 1024 / 1024}MB)");
                    // The progress and log callbacks are null, so a background prefetch reports
                    // nothing per piece. On failure the next address is tried, appending to
                    // whatever bytes dst already holds.
                    if (await DownloadRangedAsync(http, url, dst, total, null, null, ct))
                    {
                        var src = SourceName(url);
                        // Records the source label, the bytes fetched in this run and the elapsed
                        // seconds. The installer takes and removes this entry when it reuses the
                        // file, and reports the figures as its own.
                        _prefetchStats[mirrorFileName!] = (src, total - from, sw.Elapsed.TotalSeconds);
                        log?.Invoke($"[드라이브 설치] 다음 조각 미리 받기 끝: {name} {sw.Elapsed.TotalSeconds:F0}초");
                        return;                             // 성공
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { log?.Invoke("[드라이브 설치] 다음 조각 미리 받기 실패(넣을 차례에 다시 받습니다): " + ex.Message); }
            finally { sem.Release(); }
        });
    }

    /// <summary>
    /// Serialises installs per file key. It first waits for any unfinished prefetch of the same key
    /// so the kept file is complete, then takes the per-file semaphore. Errors from the prefetch
    /// are ignored here, since the core install fetches again as needed.
    /// </summary>
    public async Task<(bool Ok, string Message)> InstallToDriveAsync(string linkOrId, string driveRoot,
        Action<string>? log, IProgress<Progress>? progress, CancellationToken ct, string? downloadDir = null,
        Func<string[], bool>? onExistingConflict = null, string? mirrorFileName = null)
    {
        // The key is the mirror name when one is given, otherwise the Drive id, otherwise the raw
        // link text. For example, with no mirror name and a link containing /file/d/AbCdEfGhIjKl,
        // the key is AbCdEfGhIjKl.
        var key = string.IsNullOrWhiteSpace(mirrorFileName) ? ExtractFileId(linkOrId) ?? linkOrId : mirrorFileName;
        if (_prefetches.TryGetValue(key, out var pending) && !pending.IsCompleted)
        {
            log?.Invoke("[드라이브 설치] 미리 받던 조각이 끝나기를 기다립니다: " + key);
            progress?.Report(new Progress("다음 조각을 받는 중...  ·  메모리를 뽑지 마세요", -1));
            try
            {
                await pending.WaitAsync(ct);
            }
            catch (OperationCanceledException)
            {
                return (false, "사용자가 설치를 취소했습니다.");
            }
            catch { }
        }

        var gate = _fileGates.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        // The zero-wait attempt ignores ct, so it cannot throw. Only a busy gate leads to the 60 s
        // wait, which ct can interrupt, and a timeout returns a try-again message. The gate is
        // released in finally, whatever the core method returns or throws.
        if (!await gate.WaitAsync(0, CancellationToken.None))
        {
            log?.Invoke("[드라이브 설치] 앞서 받던 같은 파일이 정리되기를 기다립니다: " + key);
            progress?.Report(new Progress("앞서 받던 것을 정리하는 중...", -1));
            bool entered;
            try
            {
                entered = await gate.WaitAsync(TimeSpan.FromSeconds(60), ct);
            }
            catch (OperationCanceledException)
            {
                return (false, "사용자가 설치를 취소했습니다.");
            }
            if (!entered)
            {
                return (false, "앞서 받던 같은 지도가 아직 정리 중입니다.\n잠시 뒤 다시 눌러 주세요.");
            }
        }
        try
        {
            return await InstallToDriveCoreAsync(linkOrId, driveRoot, log, progress, ct, downloadDir,
                onExistingConflict, mirrorFileName);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Runs the whole install in stages and reports failures as (false, message) instead of
    /// throwing. The stages are: reuse a file kept on this PC, probe the size and R2 presence,
    /// optionally start a streaming download, try ranged downloads, fall back to whole responses
    /// from mirrors or Drive, save to the temp folder, then unpack a zip or copy a single file.
    /// Once cachedPath is set, each later download stage skips itself. The finally block stops any
    /// streaming download and decides whether the downloaded file is deleted or kept.
    /// </summary>
    private async Task<(bool Ok, string Message)> InstallToDriveCoreAsync(string linkOrId, string driveRoot,
        Action<string>? log, IProgress<Progress>? progress, CancellationToken ct, string? downloadDir,
        Func<string[], bool>? onExistingConflict, string? mirrorFileName)
    {
        // Most Last* results are cleared before any early return can happen; LastVerify is cleared
        // just after the argument checks.
        LastSource = "";
        LastBytes = 0;
        LastSeconds = 0;
        LastFormatWouldFit = false;
        LastWriteMBps = 0;
        LastStreamed = false;
        var srcWatch = Stopwatch.StartNew();
        var fileId = ExtractFileId(linkOrId);
        if (fileId == null && string.IsNullOrWhiteSpace(mirrorFileName))
        {
            return (false, "구글 드라이브 공유 링크(또는 파일 ID)를 인식하지 못했습니다.");
        }
        if (!Directory.Exists(driveRoot))
        {
            return (false, "대상 드라이브(" + driveRoot + ")를 찾을 수 없습니다.");
        }
        // Without a download folder, files go to a fixed subfolder of the system temp path, so
        // partial pieces are still found there on the next run.
        var tempDir = string.IsNullOrWhiteSpace(downloadDir)
            ? Path.Combine(Path.GetTempPath(), "dalvavel_gdrive")
            : downloadDir;
        Directory.CreateDirectory(tempDir);
        string? tempFile = null;
        // installed, brokenArchive and downloadDone drive the cleanup in finally. A finished but
        // unused download is kept, while a damaged one is deleted.
        var installed = false;
        var brokenArchive = false;
        var downloadDone = false;
        LastVerify = "";
        string? cachedPath = null;
        var fromPrefetch = false;
        StreamingZipSource? stream = null;
        Task<bool>? streamDl = null;
        CancellationTokenSource? streamCts = null;
        double streamDlSec = 0;
        long streamFrom = 0;
        try
        {
            progress?.Report(new Progress("메모리에 넣을 준비 중...", -1));
            using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0");
            var gUrl = "";
            var googleRangedTried = false;
            long lastReport = 0;

            // Name of the kept file: the mirror name after its last '/', with invalid file-name
            // characters removed. It is called only when a mirror name exists.
            string KeepName()
            {
                var name = mirrorFileName!;
                var slash = name.LastIndexOf('/');
                if (slash >= 0)
                {
                    name = name[(slash + 1)..];
                }
                return string.Concat(name.Split(Path.GetInvalidFileNameChars()));
            }

            // Throttles progress to one report per 100 ms unless force is set. lastReport is
            // shared with the download loop and reset before the copy stage, so the first report
            // of that stage always goes out.
            void Report(string stage, double pct, bool force = false, string eta = "")
            {
                var now = Environment.TickCount64;
                if (!force && now - lastReport < 100)
                {
                    return;
                }
                lastReport = now;
                progress?.Report(new Progress(stage, pct, eta));
            }

            // Forces the last report when done equals all, so the final count gets past the
            // throttle.
            void ReportVerify(int done, int all, string name) =>
                Report($"넣은 것을 다시 읽어 확인하는 중... {done}/{all} ({name})", all > 0 ? done * 100d / all : -1, done == all);

            // Each call makes a fresh callback with its own throttle and stopwatch, so a ranged
            // download's ETA is timed from the start of that download.
            Action<long, long> DownloadProgress()
            {
                long tick = 0;
                var sw = Stopwatch.StartNew();
                return (done, tot) =>
                {
                    var now = Environment.TickCount64;
                    if (now - tick < 100)
                    {
                        return;
                    }
                    tick = now;
                    progress?.Report(new Progress(
                        $"지도를 받는 중... {done / 1048576}MB / {tot / 1048576}MB  ·  메모리를 뽑지 마세요",
                        done * 100d / tot, FormatEta(done, tot, sw.Elapsed.TotalSeconds)));
                };
            }

            // 구글에서 조각으로 받기
            async Task TryGoogleRangedAsync()
            {
                // Needs both a Drive id and a mirror name, the latter to name the kept file. It is
                // skipped once any earlier stage has produced a file.
                if (cachedPath != null || fileId == null || string.IsNullOrWhiteSpace(mirrorFileName))
                {
                    return;
                }
                // Marked as tried before probing, so a Drive address that refuses ranges is not
                // probed a second time later.
                googleRangedTried = true;
                var partPath = Path.Combine(tempDir, KeepName());
                var size = await RangedTotalAsync(http, gUrl, ct);
                // A Drive reply of 1 MB or less, or one without a Content-Range total, is not
                // ranged; later stages handle it.
                if (size <= 1024 * 1024)
                {
                    return;
                }
                log?.Invoke($"[드라이브 설치] 구글에서 조각으로 받습니다: {KeepName()} ({size / 1048576}MB)");
                if (await DownloadRangedAsync(http, gUrl, partPath, size, log, DownloadProgress(), ct))
                {
                    cachedPath = partPath;
                    LastSource = "구글";
                }
                else
                {
                    log?.Invoke("[드라이브 설치] 구글 조각받기가 안 돼 다른 자리로 넘어갑니다.");
                }
            }

            // 우리 서버의 자리들에서 차례로 이어받기
            async Task TryMirrorRangedAsync()
            {
                // Walks the mirror addresses in order, resuming into the same kept file. A failed
                // address leaves its bytes in place for the next one.
                if (cachedPath != null || string.IsNullOrWhiteSpace(mirrorFileName))
                {
                    return;
                }
                var partPath = Path.Combine(tempDir, KeepName());
                foreach (var url in MirrorUrlsOf(mirrorFileName))
                {
                    var size = await RangedTotalAsync(http, url, ct);
                    if (size <= 64 * 1024)
                    {
                        continue;
                    }
                    log?.Invoke($"[드라이브 설치] 맵토리 서버에서 이어받기로 받습니다: {KeepName()} ({size / 1048576}MB)");
                    if (await DownloadRangedAsync(http, url, partPath, size, log, DownloadProgress(), ct))
                    {
                        cachedPath = partPath;
                        LastSource = SourceName(url);
                        return;
                    }
                    log?.Invoke("[드라이브 설치] 이어받기가 안 돼 다음 자리로 넘어갑니다.");
                }
            }

            // 받으면서 넣기 - 받는 쪽
            async Task<bool> StreamDownloadAsync(StreamingZipSource source, string sUrl, CancellationToken sct, Stopwatch sw)
            {
                // Background half of streaming. It fills source.Path with ranged pieces and
                // publishes its progress through source.Available. The first address is the one
                // StreamingZipSource was created from. Other addresses are used only if they
                // report the same total, so bytes already appended stay valid. On success,
                // Available is set to Total and Done to true; on failure, Failed holds the reason,
                // which the installer raises later.
                try
                {
                    var ok = false;
                    foreach (var url in MirrorUrlsOf(mirrorFileName!))
                    {
                        if (!string.Equals(url, sUrl, StringComparison.OrdinalIgnoreCase))
                        {
                            if (await RangedTotalAsync(http, url, sct) != source.Total)
                            {
                                continue;
                            }
                            log?.Invoke("[드라이브 설치] 앞 자리가 안 돼 다음 자리에서 이어받습니다: " + url);
                        }
                        ok = await DownloadRangedAsync(http, url, source.Path, source.Total, log,
                            (done, _) => source.Available = done, sct);
                        if (ok)
                        {
                            LastSource = SourceName(url);
                            break;
                        }
                    }
                    if (ok)
                    {
                        source.Available = source.Total;
                        source.Done = true;
                        streamDlSec = sw.Elapsed.TotalSeconds;
                    }
                    else
                    {
                        source.Failed = "서버에서 조각을 못 받았습니다";
                    }
                    return ok;
                }
                catch (OperationCanceledException)
                {
                    source.Failed = "취소";
                    return false;
                }
                catch (Exception ex)
                {
                    source.Failed = ex.Message;
                    return false;
                }
            }

            // Reuses a kept file. If it is missing from tempDir but exists in tempDir's parent
            // folder, it is moved in, or used where it is when the move fails.
            if (!string.IsNullOrWhiteSpace(mirrorFileName))
            {
                var keepName = KeepName();
                var keep = Path.Combine(tempDir, keepName);
                if (!File.Exists(keep))
                {
                    var parent = Directory.GetParent(tempDir)?.FullName;
                    var old = parent == null ? "" : Path.Combine(parent, keepName);
                    if (old.Length > 0 && File.Exists(old))
                    {
                        try
                        {
                            File.Move(old, keep);
                            log?.Invoke("[드라이브 설치] 예전에 받아 둔 것을 옮겨 씁니다: " + keepName);
                        }
                        catch
                        {
                            keep = old;
                        }
                    }
                }
                if (File.Exists(keep))
                {
                    var have = new FileInfo(keep).Length;
                    // The expected size comes from the mirrors, or from Drive's ranged probe when
                    // no mirror knows the file. Only an exact size match counts as complete. A
                    // shorter file is left for the ranged stages to resume, and when no size is
                    // known nothing is decided here.
                    var size = await MirrorSizeAsync(http, mirrorFileName, ct);
                    if (size <= 0 && fileId != null)
                    {
                        size = await RangedTotalAsync(http,
                            "https://drive.usercontent.google.com/download?id=" + fileId + "&export=download&confirm=t", ct);
                    }
                    if (size > 0 && have == size)
                    {
                        cachedPath = keep;
                        LastSource = "받아둔것";
                        // A finished prefetch leaves stats behind. Taking them reports that
                        // download's source, bytes and time instead of this run's.
                        if (_prefetchStats.TryRemove(mirrorFileName, out var stat))
                        {
                            LastSource = stat.Source;
                            LastBytes = stat.Bytes;
                            LastSeconds = stat.Seconds;
                            fromPrefetch = true;
                            LastStreamed = true;
                        }
                        log?.Invoke("[드라이브 설치] 이 PC 에 이미 받아 둔 것이 있어 다시 받지 않습니다: " + keepName);
                    }
                    else if (size > 0)
                    {
                        log?.Invoke($"[드라이브 설치] 받아 둔 파일이 원본과 크기가 달라 이어받습니다: {keepName} "
                                    + $"({have / 1048576}MB / {size / 1048576}MB)");
                    }
                }
            }

            HttpResponseMessage? resp = null;
            string? htmlFail = null;
            var usedMirror = false;
            gUrl = fileId != null
                ? "https://drive.usercontent.google.com/download?id=" + fileId + "&export=download&confirm=t"
                : "";
            // Both probes run only while nothing is cached. googleFirst sends a file of 150 MB or
            // more that has a Drive id to Drive's ranged download before the mirrors, unless R2
            // holds the file.
            var sizeHint = cachedPath == null && !string.IsNullOrWhiteSpace(mirrorFileName)
                ? await MirrorSizeAsync(http, mirrorFileName, ct)
                : 0L;
            var onR2 = cachedPath == null && !string.IsNullOrWhiteSpace(mirrorFileName)
                       && await IsOnR2Async(http, mirrorFileName, ct);
            var googleFirst = fileId != null && sizeHint >= 150L * 1024 * 1024 && !onR2;
            // Compares the download size with the card's total capacity, not its free space: if
            // the file cannot fit even on an empty card, nothing is downloaded. Free space is
            // checked later, once the unpacked sizes are known.
            if (sizeHint > 0)
            {
                var cap = TotalBytes(driveRoot);
                if (cap > 0 && cap < sizeHint)
                {
                    return (false, $"메모리 용량이 모자랍니다 - 이 지도는 {Gb(sizeHint)} 인데 메모리는 {Gb(cap)} 입니다. {SuggestCardGb(sizeHint)}GB 이상 메모리를 꽂고 다시 해 주세요.");
                }
            }
            if (onR2)
            {
                log?.Invoke("[드라이브 설치] 맵토리 서버(R2)에 있습니다 - 구글을 부르지 않습니다.");
            }
            // Streaming is used only for a zip of at least StreamMinBytes that R2 serves.
            // Otherwise the file is downloaded in full before unpacking.
            if (cachedPath == null && onR2 && sizeHint >= StreamMinBytes
                && mirrorFileName!.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                var sUrl = MirrorUrlsOf(mirrorFileName)[0];
                var partPath = Path.Combine(tempDir, KeepName());
                // A null source means streaming could not start, and the ordinary stages take
                // over.
                stream = await StreamingZipSource.TryCreateAsync(http, sUrl, sizeHint, partPath, ct);
                if (stream != null)
                {
                    var source = stream;
                    streamCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    var sct = streamCts.Token;
                    // Available at creation is what the part file already held, so LastBytes later
                    // counts only what this run fetched.
                    streamFrom = source.Available;
                    var sw = Stopwatch.StartNew();
                    streamDl = Task.Run(() => StreamDownloadAsync(source, sUrl, sct, sw));
                    // Setting cachedPath makes every later download stage skip itself, and the
                    // unpack stage then reads through StreamingZipSource.
                    cachedPath = source.Path;
                    LastSource = "R2";
                    LastStreamed = true;
                    log?.Invoke(string.Concat(
                        $"[드라이브 설치] 받으면서 바로 넣습니다: {Path.GetFileName(source.Path)} ({source.Total / 1048576}MB",
                        streamFrom > 0 ? $", 받아 둔 {streamFrom / 1048576}MB 부터 이어받기" : "",
                        ")"));
                }
            }

            // Reset here so that, when Drive ranging was not tried first, the Drive stage further
            // down may still attempt it.
            googleRangedTried = false;
            if (googleFirst)
            {
                await TryGoogleRangedAsync();
                await TryMirrorRangedAsync();
            }
            else
            {
                await TryMirrorRangedAsync();
            }

            // Whole-file GET from the mirrors when ranged resume failed or was not possible. The
            // body is copied into the temp file further down.
            if (cachedPath == null && !string.IsNullOrWhiteSpace(mirrorFileName))
            {
                var mirrorResp = await TryMirrorAsync(http, mirrorFileName, log, ct, s => LastSource = s);
                if (mirrorResp != null)
                {
                    resp = mirrorResp;
                    usedMirror = true;
                }
            }
            // Drive is the last source: a ranged download first if it has not been tried, then a
            // normal response, which may pass through the large-file confirm page.
            if (cachedPath == null && resp == null && fileId != null)
            {
                if (!googleRangedTried)
                {
                    await TryGoogleRangedAsync();
                }
                if (cachedPath == null)
                {
                    (resp, htmlFail) = await GetFileResponseAsync(http, gUrl, log, ct);
                    if (resp != null && LastSource!.Length == 0)
                    {
                        LastSource = "구글";
                    }
                }
            }
            // When Drive gave a failed response or none at all, the mirrors get one more chance,
            // and the failed response is disposed when it is replaced.
            if (cachedPath == null && (resp == null || !resp.IsSuccessStatusCode))
            {
                var retry = await TryMirrorAsync(http, mirrorFileName ?? "", log, ct, s => LastSource = s);
                if (retry != null)
                {
                    resp?.Dispose();
                    resp = retry;
                    usedMirror = true;
                }
            }
            // When no source answered at all, the Drive page text is preferred as the message
            // because it explains why Drive refused.
            if (cachedPath == null && resp == null)
            {
                return (false, htmlFail ?? (fileId == null
                    ? "맵토리 서버에서 받지 못했습니다: " + mirrorFileName
                    : "다운로드 실패. 공유 설정을 확인하세요."));
            }

            // using on a null response does nothing, so the cached and streamed paths share this
            // block.
            using (resp)
            {
                if (resp != null && !resp.IsSuccessStatusCode)
                {
                    return (false, $"다운로드 실패 (HTTP {(int)resp.StatusCode}). 공유 설정을 확인하세요.");
                }
                // The name is taken in this order: the kept or streamed file, the mirror name when
                // a mirror served the data, the Content-Disposition names, then the id with .bin
                // appended. Path parts and invalid characters are stripped before it is used as a
                // file name.
                var fileName = cachedPath != null ? Path.GetFileName(cachedPath) : null;
                fileName ??= (usedMirror ? mirrorFileName : null)
                             ?? resp?.Content.Headers.ContentDisposition?.FileNameStar
                             ?? resp?.Content.Headers.ContentDisposition?.FileName?.Trim('"')
                             ?? fileId + ".bin";
                var slash = fileName.LastIndexOf('/');
                if (slash >= 0)
                {
                    fileName = fileName[(slash + 1)..];
                }
                fileName = string.Concat(fileName.Split(Path.GetInvalidFileNameChars()));
                var total = resp?.Content.Headers.ContentLength;
                tempFile = cachedPath ?? Path.Combine(tempDir, fileName);
                // Second capacity check, using the Content-Length of a response the earlier size
                // probe may not have covered, such as one from Drive.
                if (cachedPath == null && total > 0)
                {
                    var cap = TotalBytes(driveRoot);
                    if (cap > 0 && cap < total.Value)
                    {
                        return (false, $"메모리 용량이 모자랍니다 - 이 지도는 {Gb(total.Value)} 인데 메모리는 {Gb(cap)} 입니다. {SuggestCardGb(total.Value)}GB 이상 메모리를 꽂고 다시 해 주세요.");
                    }
                }
                if (stream == null)
                {
                    if (cachedPath != null)
                    {
                        log?.Invoke("[드라이브 설치] 이미 받아 둔 것을 씁니다 (서버에서 다시 받지 않음): " + fileName);
                    }
                    else
                    {
                        log?.Invoke("[드라이브 설치] 다운로드 시작: " + fileName
                                    + (total.HasValue ? $" ({total.Value / 1024d / 1024d:F1} MB)" : ""));
                    }
                }
                lastReport = 0;
                var watch = Stopwatch.StartNew();
                if (stream == null)
                {
                    if (cachedPath != null)
                    {
                        progress?.Report(new Progress("이미 받아 둔 지도를 씁니다...", 100));
                    }
                    else
                    {
                        // Plain download of the whole body. Unlike the ranged path, it starts the
                        // temp file from zero with FileMode.Create.
                        using var src = await resp!.Content.ReadAsStreamAsync(ct);
                        using var dst = new FileStream(tempFile, FileMode.Create, FileAccess.Write,
                            FileShare.None, 65536, true);
                        var buf = new byte[65536];
                        long have = 0;
                        int n;
                        while ((n = await src.ReadAsync(buf, ct)) > 0)
                        {
                            await dst.WriteAsync(buf.AsMemory(0, n), ct);
                            have += n;
                            if (total > 0)
                            {
                                Report($"지도를 받는 중... {have / 1024 / 1024}MB / {total.Value / 1024 / 1024}MB  ·  메모리를 뽑지 마세요",
                                    have * 100d / total.Value, false, FormatEta(have, total.Value, watch.Elapsed.TotalSeconds));
                            }
                            else
                            {
                                Report($"지도를 받는 중... {have / 1024 / 1024}MB  ·  메모리를 뽑지 마세요", -1);
                            }
                        }
                    }
                }
                if (stream == null)
                {
                    log?.Invoke("[드라이브 설치] 다운로드 완료.");
                }
                // For a stream the size is the announced total, because the part file may still be
                // growing.
                var got = stream != null ? stream.Total : new FileInfo(tempFile).Length;
                // Figures for a streamed or prefetched file are set elsewhere, so this run's
                // timing does not overwrite them.
                if (!fromPrefetch && stream == null)
                {
                    LastBytes = got;
                    LastSeconds = srcWatch.Elapsed.TotalSeconds;
                }
                if (LastSource!.Length == 0)
                {
                    LastSource = usedMirror ? "우리서버" : "구글";
                }
                if (got == 0)
                {
                    return (false, "받은 파일이 비어 있습니다: " + fileName);
                }
                // A body shorter than its declared length is treated as a broken connection. The
                // partial file is deleted in finally because downloadDone is still false at this
                // point.
                if (stream == null && total > 0 && got != total.Value)
                {
                    return (false, $"받다가 끊겼습니다 ({got / 1024 / 1024}MB / {total.Value / 1024 / 1024}MB). 다시 시도하세요.");
                }

                // A file whose name does not end in .zip is still handled as a zip when it starts
                // with the bytes 'P' 'K', the zip signature.
                var isZip = fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
                if (!isZip)
                {
                    using var head = File.OpenRead(tempFile);
                    isZip = head.ReadByte() == 'P' && head.ReadByte() == 'K';
                }
                // From here on the download counts as complete, so a later card failure keeps the
                // file for the next attempt.
                downloadDone = true;

                if (isZip)
                {
                    progress?.Report(new Progress("압축 해제 준비 중...", 0));
                    var capturedTemp = tempFile;
                    var streamSrc = stream;
                    // The stream is given a reporter that shows how many bytes have arrived while
                    // extraction is still running.
                    if (streamSrc != null)
                    {
                        streamSrc.OnWaiting = have =>
                            Report($"지도를 받는 중... {have / 1048576}MB / {streamSrc.Total / 1048576}MB · 받는 대로 메모리에 넣습니다  ·  메모리를 뽑지 마세요", -1);
                    }

                    // Each zip pass opens a fresh stream: either the file on disk or a new reader
                    // over the streaming source.
                    Stream OpenZip() => streamSrc == null ? File.OpenRead(capturedTemp) : streamSrc.Open();

                    // Collects the top-level names that already exist directly in driveRoot; names
                    // resolving anywhere else are skipped. The callback decides whether they are
                    // deleted before unpacking. Deletion errors are ignored, and a failure while
                    // reading the zip leaves the list as collected so far.
                    if (onExistingConflict != null)
                    {
                        var conflicts = new List<string>();
                        try
                        {
                            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                            using var zip = new ZipArchive(OpenZip(), ZipArchiveMode.Read, false, Encoding.GetEncoding(949));
                            foreach (var top in zip.Entries
                                         .Select(en => en.FullName.Split('/', '\\')[0].Trim())
                                         .Where(name => name.Length > 0)
                                         .Distinct(StringComparer.OrdinalIgnoreCase))
                            {
                                var existing = Path.GetFullPath(Path.Combine(driveRoot, top));
                                if (!string.Equals(Path.TrimEndingDirectorySeparator(Path.GetDirectoryName(existing) ?? ""),
                                        Path.TrimEndingDirectorySeparator(Path.GetFullPath(driveRoot)),
                                        StringComparison.OrdinalIgnoreCase))
                                {
                                    continue;
                                }
                                if (Directory.Exists(existing) || File.Exists(existing))
                                {
                                    conflicts.Add(top);
                                }
                            }
                        }
                        catch { }
                        if (conflicts.Count > 0 && onExistingConflict(conflicts.ToArray()))
                        {
                            progress?.Report(new Progress("기존 파일 삭제 중...", -1));
                            await Task.Run(() =>
                            {
                                foreach (var name in conflicts)
                                {
                                    ct.ThrowIfCancellationRequested();
                                    var target = Path.Combine(driveRoot, name);
                                    try
                                    {
                                        if (Directory.Exists(target))
                                        {
                                            Directory.Delete(target, true);
                                        }
                                        else if (File.Exists(target))
                                        {
                                            File.Delete(target);
                                        }
                                    }
                                    catch { }
                                }
                            }, ct);
                            log?.Invoke($"[드라이브 설치] 기존 항목 {conflicts.Count}개를 삭제하고 복사합니다. ({string.Join(", ", conflicts)})");
                        }
                    }

                    // Runs on a worker thread because opening the zip and checking every target
                    // path is blocking file work.
                    var room = await Task.Run(() => RoomCheck(OpenZip, driveRoot), ct);
                    // Fails only when both figures are known and the growth exceeds the free
                    // space. A 10 GB unpacked total needs a card over 10.2 GB (Total / 50 is the 2
                    // percent margin) to get the format hint; a smaller card gets the
                    // replace-the-card message.
                    if (room.Need > 0 && room.Free >= 0 && room.Need > room.Free)
                    {
                        var cap = TotalBytes(driveRoot);
                        LastFormatWouldFit = cap > 0 && room.Total > 0 && cap > room.Total + room.Total / 50;
                        if (cap > 0 && room.Total > 0 && !LastFormatWouldFit)
                        {
                            return (false, $"메모리 용량이 모자랍니다 - 이 지도는 풀면 {Gb(room.Total)} 인데 메모리는 {Gb(cap)} 입니다. "
                                           + $"포맷해도 들어가지 않습니다. {SuggestCardGb(room.Total)}GB 이상 메모리로 바꿔 꽂고 다시 해 주세요.");
                        }
                        return (false, $"메모리 공간이 모자랍니다 - 지도가 {Gb(room.Need)} 더 들어가야 하는데 남은 공간은 {Gb(room.Free)} 입니다. {SuggestCardGb(room.Total)}GB 이상 메모리를 꽂거나 포맷한 뒤 다시 해 주세요.");
                    }

                    var topNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    // Writes each entry under driveRoot on a worker thread and returns the number
                    // of zip entries, including directory entries and skipped ones. Entries
                    // resolving outside driveRoot are skipped. Progress is measured in
                    // uncompressed bytes, or in entries when the byte total is 0. One 4 MB buffer
                    // and one write-time counter are shared by all entries.
                    int ExtractAll()
                    {
                        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                        using var zip = new ZipArchive(OpenZip(), ZipArchiveMode.Read, false, Encoding.GetEncoding(949));
                        var entryCount = zip.Entries.Count;
                        var doneEntries = 0;
                        var totalBytes = zip.Entries.Sum(en => en.Length);
                        long doneBytes = 0;
                        var extractWatch = Stopwatch.StartNew();
                        var chunk = new byte[CardWriteChunk];
                        var wTicks = new StrongBox<long>(0);
                        long wBytes = 0;
                        var slowSaid = false;

                        // MB per second over write time only. For example, 300 MB written with 75
                        // s of write ticks gives 4.0, which is below SlowCardMBps, so the
                        // slow-card warning fires.
                        double WriteMBps() => wTicks.Value > 0
                            ? wBytes / 1048576d / ((double)wTicks.Value / Stopwatch.Frequency)
                            : 0;

                        foreach (var entry in zip.Entries)
                        {
                            ct.ThrowIfCancellationRequested();
                            var target = Path.GetFullPath(Path.Combine(driveRoot, entry.FullName));
                            if (!target.StartsWith(Path.GetFullPath(driveRoot), StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }
                            var top = entry.FullName.Split('/', '\\')[0].Trim();
                            if (top.Length > 0)
                            {
                                topNames.Add(top);
                            }
                            if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\"))
                            {
                                Directory.CreateDirectory(target);
                            }
                            else
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                                // Cleared before opening, so that FileMode.Create can replace a
                                // read-only or hidden file left by an earlier install.
                                ClearProtectedAttributes(target);
                                var before = doneBytes;
                                var wBefore = wBytes;
                                // The callback turns per-entry counts into whole-zip totals, using
                                // the values captured before this entry started.
                                WriteEntryToCard(entry, target, chunk, ct, written =>
                                {
                                    wBytes = wBefore + written;
                                    // Judged the first time at least SlowCardJudgeBytes have been
                                    // written. slowSaid stays false while the speed is acceptable,
                                    // so the check repeats on later writes.
                                    if (!slowSaid && wBytes >= SlowCardJudgeBytes)
                                    {
                                        var speed = WriteMBps();
                                        if (speed > 0 && speed < SlowCardMBps)
                                        {
                                            slowSaid = true;
                                            log?.Invoke($"[카드 느림] 카드에 쓰는 속도가 초당 {speed:F1}MB 입니다(보통 10MB 안팎) - 리더기·USB 단자·카드 탓일 수 있습니다.");
                                            try
                                            {
                                                OnSlowCard?.Invoke(speed);
                                            }
                                            catch { }
                                        }
                                    }
                                    var at = before + written;
                                    Report(streamSrc != null
                                            ? $"받으면서 메모리에 복사 중... 받기 {streamSrc.Available * 100 / Math.Max(1L, streamSrc.Total)}% · {doneEntries + 1}/{entryCount} ({entry.Name})"
                                            : $"메모리에 복사 중... {doneEntries + 1}/{entryCount} ({entry.Name})",
                                        totalBytes > 0 ? at * 100d / totalBytes : doneEntries * 100d / entryCount,
                                        false, FormatEta(at, totalBytes, extractWatch.Elapsed.TotalSeconds));
                                }, wTicks);
                            }
                            doneEntries++;
                            doneBytes += entry.Length;
                            Report($"메모리에 복사 중... {doneEntries}/{entryCount} ({entry.Name})",
                                totalBytes > 0 ? doneBytes * 100d / totalBytes : doneEntries * 100d / entryCount,
                                doneEntries == entryCount, FormatEta(doneBytes, totalBytes, extractWatch.Elapsed.TotalSeconds));
                        }
                        if (wBytes >= SlowCardJudgeBytes)
                        {
                            LastWriteMBps = Math.Round(WriteMBps(), 1);
                        }
                        return entryCount;
                    }

                    var extracted = await Task.Run(() => ExtractAll(), ct);
                    log?.Invoke(string.Concat($"[드라이브 설치] 압축 {extracted}개 항목을 {driveRoot}에 풀었습니다.",
                        LastWriteMBps > 0 ? $" (카드 쓰기 초당 {LastWriteMBps:F1}MB)" : ""));
                    // In streaming mode, the download task's result decides success. A false
                    // result raises StreamDownloadException with the reason the task recorded, and
                    // LastBytes counts only the bytes fetched in this run.
                    if (streamDl != null)
                    {
                        progress?.Report(new Progress("받기 마무리 중...", -1));
                        if (!await streamDl)
                        {
                            if (stream != null)
                            {
                                LastBytes = Math.Max(0, stream.Available - streamFrom);
                            }
                            throw new StreamDownloadException(stream?.Failed ?? "알 수 없음");
                        }
                        stream?.Dispose();
                        LastBytes = stream!.Total - streamFrom;
                        LastSeconds = streamDlSec;
                        log?.Invoke($"[드라이브 설치] 받으면서 넣기 - 받기 {streamDlSec:F0}초 ({LastBytes / 1048576}MB)");
                    }

                    // The full unpacked size is read from the finished zip on disk; in streaming
                    // mode capturedTemp is the stream's part file.
                    var unpacked = await Task.Run(() =>
                    {
                        using var zip = new ZipArchive(File.OpenRead(capturedTemp), ZipArchiveMode.Read, false, Encoding.GetEncoding(949));
                        return zip.Entries.Sum(en => en.Length);
                    }, ct);
                    // Maps below VerifyMinBytes unpacked skip the re-read check.
                    if (unpacked >= VerifyMinBytes)
                    {
                        var v = await Task.Run(() => VerifyCardCopy(capturedTemp, driveRoot, ct, ReportVerify), ct);
                        log?.Invoke(string.Concat($"[드라이브 설치] 넣은 뒤 확인: {v.Checked}개 중 다름 {v.Bad}개",
                            v.Bypassed ? "" : " (캐시 우회 못 함)", $" · {v.Seconds:F0}초"));
                        LastVerify = string.Concat($"확인 {v.Checked}개 · 다름 {v.Bad}", v.Bypassed ? "" : " · 캐시", $" · {v.Seconds:F0}초");
                        // A card mismatch is checked against the zip itself. If the zip entry is
                        // also bad, the download takes the blame and is deleted; otherwise the
                        // card takes the blame and the zip is kept.
                        var zipBroken = v.Bad > 0 && await Task.Run(() => ZipEntryCorrupt(capturedTemp, v.BadNames), ct);
                        if (zipBroken)
                        {
                            brokenArchive = true;
                            return (false, "받은 지도 파일이 손상됐습니다.\n그 파일을 지웠습니다 - 다시 누르면 처음부터 새로 받습니다.");
                        }
                        if (v.Bad > 0)
                        {
                            downloadDone = true;
                            return (false, string.Concat(
                                "메모리(카드)에 넣은 지도를 다시 읽어 보니 원본과 다릅니다 - 카드 불량입니다.\n받은 지도는 이상이 없습니다. 다른 카드(새것·정품)로 다시 넣어 주세요.\n",
                                $"(다른 파일 {v.Bad}개 / {v.Checked}개 · 첫 파일 {v.FirstBad})"));
                        }
                    }

                    // Flattening runs only after the check passes or is skipped, so a failed
                    // install leaves the folders exactly as unpacked.
                    var flattened = await Task.Run(() => FlattenDoubledFolders(driveRoot, topNames, log), ct);
                    installed = true;
                    return (true, string.Concat($"압축 파일 {extracted}개 항목을 메모리에 설치했습니다.\n({fileName})",
                        flattened.Length > 0 ? "\n" + flattened : ""));
                }

                // A non-zip file goes to the card root under its sanitised name. An existing file
                // is deleted only if the callback agrees, and File.Copy then overwrites it
                // regardless.
                var dest = Path.Combine(driveRoot, fileName);
                if (File.Exists(dest) && onExistingConflict != null && onExistingConflict(new[] { fileName }))
                {
                    try
                    {
                        File.Delete(dest);
                    }
                    catch { }
                }
                var copySource = tempFile;
                var copySize = new FileInfo(copySource).Length;
                var freeBefore = FreeBytes(driveRoot);
                var copyWatch = Stopwatch.StartNew();
                using var poll = new CancellationTokenSource();
                // File.Copy reports no progress, so a poller estimates it every 500 ms from the
                // drop in free space. With 10.0 GB free before and 9.5 GB now, it shows 512 MB
                // copied, capped at the file size; when free space is unknown it shows 0.
                var pollTask = Task.Run(async () =>
                {
                    while (!poll.IsCancellationRequested)
                    {
                        var free = FreeBytes(driveRoot);
                        var copied = freeBefore > 0 && free > 0 ? Math.Max(0, freeBefore - free) : 0;
                        if (copySize > 0 && copied > copySize)
                        {
                            copied = copySize;
                        }
                        Report($"메모리로 데이터가 들어가는 중... {copied / 1024 / 1024}MB / {copySize / 1024 / 1024}MB",
                            copySize > 0 ? copied * 100d / copySize : -1, true,
                            FormatEta(copied, copySize, copyWatch.Elapsed.TotalSeconds));
                        try
                        {
                            await Task.Delay(500, poll.Token);
                        }
                        catch
                        {
                            break;
                        }
                    }
                });
                try
                {
                    await Task.Run(() => File.Copy(copySource, dest, true), ct);
                }
                finally
                {
                    // The poller is stopped and awaited even if the copy throws, so it stops
                    // reporting before the method returns.
                    poll.Cancel();
                    try
                    {
                        await pollTask;
                    }
                    catch { }
                }
                Report($"메모리로 데이터가 들어가는 중... {copySize / 1024 / 1024}MB / {copySize / 1024 / 1024}MB", 100, true);
                log?.Invoke($"[드라이브 설치] {fileName}을(를) {driveRoot}에 복사했습니다.");
                installed = true;
                return (true, fileName + " 파일을 메모리에 복사했습니다.");
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation requested by the caller ends here with a short message.
            return (false, "설치가 중간에 끊겼습니다.");
        }
        catch (Exception ex)
        {
            // The order matters. A streaming failure, possibly wrapped by a task, is reported
            // first and keeps the part file for resume. After that come a damaged zip, write
            // protection and card faults, each with its own advice.
            if (ex is StreamDownloadException || ex.InnerException is StreamDownloadException)
            {
                return (false, "지도를 받다가 끊겼습니다 - 받은 데까지는 남아 있습니다.\n인터넷을 확인하고 다시 누르면 이어서 받습니다.\n"
                               + (ex.InnerException ?? ex).Message);
            }
            if (IsBrokenArchive(ex))
            {
                // Marks the kept file for deletion in finally, so the next attempt downloads it
                // afresh.
                brokenArchive = true;
                return (false, "받아 둔 지도 파일이 손상됐습니다.\n그 파일을 지웠습니다 - 다시 누르면 처음부터 새로 받습니다.");
            }
            if (IsWriteProtected(ex))
            {
                return (false, "메모리(카드)가 쓰기 금지로 잠겨 있습니다.\n카드 옆면의 잠금(Lock) 스위치를 위로 올린 뒤 다시 꽂아 주세요.\n(" + ex.Message + ")");
            }
            if (IsCardFault(ex))
            {
                return (false, "메모리(카드) 쪽에서 오류가 났습니다 - 받은 지도는 이상이 없습니다.\n카드를 뽑았다 다시 꽂고 한 번 더 해 보시고, 또 그러면 카드를 바꿔 주세요.\n(리더기를 바꿔 꽂아 보는 것도 도움이 됩니다)\n" + ex.Message);
            }
            if (ex is ObjectDisposedException)
            {
                return (false, "설치가 중간에 끊겼습니다.");
            }
            return (false, "처리 중 오류가 발생했습니다.\n" + ex.Message);
        }
        finally
        {
            // Stops the background download and gives it up to 15 s to finish before the stream
            // source is disposed.
            if (streamCts != null)
            {
                try
                {
                    streamCts.Cancel();
                }
                catch { }
                if (streamDl != null)
                {
                    try
                    {
                        await streamDl.WaitAsync(TimeSpan.FromSeconds(15)).ConfigureAwait(false);
                    }
                    catch { }
                }
                streamCts.Dispose();
            }
            stream?.Dispose();
            // Deletes the temp file when nothing was installed and either the zip was damaged or a
            // download run here never finished. A completed download, a kept file or a streamed
            // part file is left for the next attempt.
            if (!installed && (brokenArchive || cachedPath == null && !downloadDone))
            {
                try
                {
                    if (tempFile != null && File.Exists(tempFile))
                    {
                        File.Delete(tempFile);
                    }
                }
                catch { }
            }
            // tempFile equals cachedPath whenever it was taken from it. This step covers a damaged
            // cached file when tempFile was never assigned.
            if (brokenArchive && cachedPath != null && cachedPath != tempFile)
            {
                try
                {
                    if (File.Exists(cachedPath))
                    {
                        File.Delete(cachedPath);
                    }
                }
                catch { }
            }
        }
    }
}
