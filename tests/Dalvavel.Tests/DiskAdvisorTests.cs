using Dalvavel.Core.Services;

namespace Dalvavel.Tests;

/// <summary>The personal-folder cleanup advice. Under Mono the desktop folder is the one named by
/// XDG_DESKTOP_DIR, so the test points it at a temp folder of sparse files. The scan then goes on
/// into the home folder; it is stopped at the first progress report (500 files), which comes after
/// the desktop (scanned before the documents) is done.</summary>
[Collection("Console")]
public class DiskAdvisorTests
{
    [Fact]
    public void OldVideosAreRecommendedDocumentsKeptUnknownFilesFlagged()
    {
        const long Gb = 1024L * 1024 * 1024;
        var desk = Path.Combine(Path.GetTempPath(), "dv-desk-" + Guid.NewGuid().ToString("N"));
        var old = DateTime.Now.AddDays(-400);
        string Put(string rel, long size, bool stale)
        {
            var p = Path.Combine(desk, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            using (var fs = File.Create(p)) fs.SetLength(size);
            if (stale) { File.SetLastWriteTime(p, old); File.SetLastAccessTime(p, old); }
            return p;
        }
        var video = Put("old.mp4", Gb * 3 / 2, true);
        var pdf = Put("report.pdf", Gb * 3 / 2, true);
        var blob = Put("blob.dat", Gb * 3 / 2, false);
        Put("notes.docx", Gb * 3 / 2, false);            // recent document: dropped
        Put("node_modules/dep.mp4", Gb * 3 / 2, true);   // skipped folder
        Put("small.mp4", 100, true);                     // under the minimum size

        var saved = Environment.GetEnvironmentVariable("XDG_DESKTOP_DIR");
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", desk);
        try
        {
            using var cts = new CancellationTokenSource();
            var res = new DiskAdvisorService().AnalyzeAsync(Gb, (n, _) => cts.Cancel(), cts.Token).GetAwaiter().GetResult();

            var mine = res.Items.Where(c => c.Path.StartsWith(desk + Path.DirectorySeparatorChar)).ToList();
            Assert.Equal(new[] { video, pdf, blob }, mine.Select(c => c.Path));
            Assert.Equal((110, true, false, "바탕화면 · 1년 안 열어 봄 · 동영상"),
                (mine[0].Score, mine[0].Recommend, mine[0].Unsure, mine[0].Why));
            Assert.Equal((55, false, false), (mine[1].Score, mine[1].Recommend, mine[1].Unsure));
            Assert.Equal((45, false, true), (mine[2].Score, mine[2].Recommend, mine[2].Unsure));
            Assert.EndsWith("무엇인지 모름", mine[2].Why);
            Assert.True(res.Scanned >= 5 && res.UnsureCount >= 1);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", saved);
            Directory.Delete(desk, true);
        }
    }
}
