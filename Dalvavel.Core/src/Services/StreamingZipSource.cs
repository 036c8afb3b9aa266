using System.Net;
using System.Net.Http.Headers;

namespace Dalvavel.Core.Services;

/// <summary>
/// 받으면서 바로 메모리에 넣을 zip — 조각 받기(DownloadRangedAsync)가 Path 뒤에 이어 붙이는 동안,
/// Open()으로 연 스트림은 받아진 곳까지만 읽고 그 뒤는 기다린다. zip의 목차(중앙 디렉터리)는 파일 끝에
/// 있어서, 만들 때 끝부분을 먼저 받아 메모리에 둔다.
/// </summary>
public sealed class StreamingZipSource : IDisposable
{
    private readonly byte[] _tail;
    private readonly long _tailStart;
    private volatile bool _done;

    public string Path { get; }
    public long Total { get; }
    /// <summary>Path에 받아진 바이트 수(앞에서부터).</summary>
    public long Available { get => Interlocked.Read(ref _available); set => Interlocked.Exchange(ref _available, value); }
    private long _available;
    public bool Done { get => _done; set => _done = value; }
    /// <summary>받기가 실패한 까닭. 있으면 읽기가 StreamDownloadException으로 끝난다.</summary>
    public string? Failed { get; set; }
    /// <summary>읽기가 받기를 기다릴 때 받아진 양과 함께 불린다.</summary>
    public Action<long>? OnWaiting { get; set; }

    private StreamingZipSource(string path, long total, long available, byte[] tail)
    {
        Path = path;
        Total = total;
        _available = available;
        _tail = tail;
        _tailStart = total - tail.Length;
    }

    /// <summary>
    /// 서버가 조각 받기를 하면 zip 끝(목차)을 먼저 받아 만든다. 조각 받기가 안 되거나 zip 목차를 못 찾으면 null.
    /// partPath에 받다 만 것이 있으면 그 뒤부터 이어받는다.
    /// </summary>
    public static async Task<StreamingZipSource?> TryCreateAsync(HttpClient http, string url, long sizeHint, string partPath, CancellationToken ct)
    {
        try
        {
            var (total, tail) = await GetRangeAsync(http, url, null, 64 * 1024, ct);
            if (total <= 0 || tail == null || sizeHint > 0 && total != sizeHint) return null;
            var cdStart = CentralDirectoryStart(tail, total);
            if (cdStart < 0) return null;
            if (cdStart < total - tail.Length)
            {
                // 목차가 받은 끝부분보다 길면 목차 처음부터 다시 받는다.
                var (_, whole) = await GetRangeAsync(http, url, cdStart, total - cdStart, ct);
                if (whole == null || whole.Length != total - cdStart) return null;
                tail = whole;
            }
            long have = File.Exists(partPath) ? new FileInfo(partPath).Length : 0;
            if (have > total)
            {
                File.Delete(partPath);
                have = 0;
            }
            return new StreamingZipSource(partPath, total, have, tail);
        }
        catch (OperationCanceledException) { throw; }
        catch { return null; }
    }

    private static async Task<(long Total, byte[]? Data)> GetRangeAsync(HttpClient http, string url, long? from, long length, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Range = from == null ? new RangeHeaderValue(null, length) : new RangeHeaderValue(from, from + length - 1);
        using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        var range = resp.Content.Headers.ContentRange;
        if (resp.StatusCode != HttpStatusCode.PartialContent || range == null || !range.HasLength) return (0, null);
        return (range.Length!.Value, await resp.Content.ReadAsByteArrayAsync());
    }

    /// <summary>끝부분에서 zip 끝 레코드(EOCD, zip64면 그 레코드)를 찾아 목차의 시작 위치를 돌려준다. 못 찾으면 -1.</summary>
    private static long CentralDirectoryStart(byte[] tail, long total)
    {
        long tailStart = total - tail.Length;
        for (int i = tail.Length - 22; i >= 0; i--)
        {
            if (BitConverter.ToUInt32(tail, i) != 0x06054b50) continue;
            long cd = BitConverter.ToUInt32(tail, i + 16);
            if (cd == 0xFFFFFFFF && i >= 20 && BitConverter.ToUInt32(tail, i - 20) == 0x07064b50)
            {
                long z64 = (long)BitConverter.ToUInt64(tail, i - 20 + 8) - tailStart;
                if (z64 < 0 || z64 + 56 > tail.Length || BitConverter.ToUInt32(tail, (int)z64) != 0x06064b50) return -1;
                cd = (long)BitConverter.ToUInt64(tail, (int)z64 + 48);
            }
            return cd >= 0 && cd <= total ? cd : -1;
        }
        return -1;
    }

    public Stream Open() => new Reader(this);

    public void Dispose() { }

    /// <summary>Path를 읽되, 받아지지 않은 곳은 기다리고, 끝부분은 메모리에서 준다.</summary>
    private sealed class Reader : Stream
    {
        private readonly StreamingZipSource _src;
        private readonly FileStream _file;
        private long _pos;

        public Reader(StreamingZipSource src)
        {
            _src = src;
            _file = new FileStream(src.Path, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }

        public override bool CanRead => true;
        public override bool CanSeek => true;
        public override bool CanWrite => false;
        public override long Length => _src.Total;
        public override long Position { get => _pos; set => _pos = value; }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (_pos >= _src.Total || count == 0) return 0;
            count = (int)Math.Min(count, _src.Total - _pos);
            if (_pos >= _src._tailStart)
            {
                Array.Copy(_src._tail, _pos - _src._tailStart, buffer, offset, count);
                _pos += count;
                return count;
            }
            count = (int)Math.Min(count, _src._tailStart - _pos);
            while (_src.Available <= _pos)
            {
                if (_src.Failed != null) throw new StreamDownloadException(_src.Failed);
                _src.OnWaiting?.Invoke(_src.Available);
                Thread.Sleep(200);
            }
            _file.Position = _pos;
            int n = _file.Read(buffer, offset, (int)Math.Min(count, _src.Available - _pos));
            _pos += n;
            return n;
        }

        public override long Seek(long offset, SeekOrigin origin) =>
            _pos = origin switch { SeekOrigin.Begin => offset, SeekOrigin.Current => _pos + offset, _ => _src.Total + offset };

        public override void Flush() { }
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing) _file.Dispose();
            base.Dispose(disposing);
        }
    }
}

/// <summary>받으면서 넣는 중에 받기 쪽이 실패했을 때 — 압축 풀기를 멈추게 한다.</summary>
public sealed class StreamDownloadException : Exception
{
    public StreamDownloadException(string message) : base(message) { }
}
