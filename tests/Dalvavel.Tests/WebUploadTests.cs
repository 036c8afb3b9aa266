using System.Net.Http;
using System.Text;
using Dalvavel.Core.Services;

namespace Dalvavel.Tests;

/// <summary>Webhard and blackbox-report chunked uploads against the web stand-in.</summary>
public class WebUploadTests
{
    private const int Chunk = 8 * 1024 * 1024;

    public WebUploadTests() => WebStub.EnsureRunning();

    private static string NewFile(string ext, int bytes)
    {
        var path = Path.Combine(Path.GetTempPath(), "up-" + Guid.NewGuid().ToString("N") + ext);
        var data = new byte[bytes];
        new Random(bytes).NextBytes(data);
        File.WriteAllBytes(path, data);
        return path;
    }

    private static async Task<byte[]> Fetch(string url)
    {
        using var http = new HttpClient();
        return await http.GetByteArrayAsync(url);
    }

    [Fact]
    public async Task WebhardUploadStoppedAfterOneChunkResumesFromTheServersOffset()
    {
        var path = NewFile(".bin", 2 * Chunk + 4096);
        using var stop = new CancellationTokenSource();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => WebhardService.UploadFileAsync(path, "T-" + Guid.NewGuid().ToString("N"),
            new SyncProgress<WebhardService.UploadProgress>(_ => stop.Cancel()), null, stop.Token));

        var seen = new List<long>();
        var (url, size, stored) = await WebhardService.UploadFileAsync(path, "T-branch",
            new SyncProgress<WebhardService.UploadProgress>(p => seen.Add(p.Done)));

        Assert.Equal(2L * Chunk, seen[0]);               // the first chunk was not sent again
        Assert.Equal(new FileInfo(path).Length, size);
        Assert.EndsWith(Path.GetFileName(path), stored);
        Assert.True(Enumerable.SequenceEqual(File.ReadAllBytes(path), await Fetch(url)));
        Assert.True((await WebhardService.GetSpaceAsync())!.Files >= 1);
    }

    [Fact]
    public async Task WebhardUploadFollowsTheServerWhenItIsAheadOfTheSentOffset()
    {
        var path = NewFile(".bin", 2 * Chunk + 100);
        var bytes = File.ReadAllBytes(path);
        string uid = Guid.NewGuid().ToString("N");
        bool pushed = false;
        // After the first chunk another sender of the same upload gets the second chunk in first.
        var (url, _, _) = await WebhardService.UploadFileAsync(path, "T-branch", new SyncProgress<WebhardService.UploadProgress>(p =>
        {
            if (pushed) return;
            pushed = true;
            using var http = new HttpClient();
            using var form = new MultipartFormDataContent();
            foreach (var (k, v) in new[] { ("token", "YOUR_UPLOAD_TOKEN"), ("branch", "T-branch"), ("uid", uid), ("op", "chunk"),
                         ("offset", Chunk.ToString()), ("last", "0"), ("name", Path.GetFileName(path)) })
                form.Add(new StringContent(v, Encoding.UTF8), k);
            form.Add(new ByteArrayContent(bytes, Chunk, Chunk), "file", "chunk.bin");
            Assert.StartsWith("ok\t", http.PostAsync(WebhardService.UploadUrl, form).Result.Content.ReadAsStringAsync().Result);
        }), uid);

        Assert.True(pushed);
        Assert.True(Enumerable.SequenceEqual(bytes, await Fetch(url)));
    }

    [Fact]
    public async Task BlackboxReportUploadReturnsTheStoredName()
    {
        var path = NewFile(".avi", 300 * 1024);
        string stored = await BlackboxReportService.SendAsync(path, "T-branch");
        Assert.EndsWith(Path.GetFileName(path), stored);
        Assert.Equal(File.ReadAllBytes(path), await Fetch("http://upload.example/upload/reports/" + Uri.EscapeDataString(stored)));
    }

    [Fact]
    public async Task ServerErrAnswerBecomesTheReasonInTheException()
    {
        // The report path has no client-side type check, so the server's "err\tblocked type" decides.
        var path = NewFile(".exe", 1000);
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => BlackboxReportService.SendAsync(path, "T-branch"));
        Assert.Contains("올릴 수 없는 파일 형식", ex.Message);
    }
}
