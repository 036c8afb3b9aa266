using System.IO;
using System.Threading;
using SharpCompress.Archives;

namespace Dalvavel.UI.Forms;

/// <summary>
/// 받은 폭스바겐 지도 묶음(zip·7z)을 메모리(USB)에 푼다. 메모리의 Data·Meta 폴더는 새것으로 바꾸고 다른 파일은 그대로 둔다.
/// 묶음 안에 Data·Meta 대신 또 묶음이 들었으면 PC(stage)에 한 번 푼 뒤 안의 묶음을 메모리에 푼다.
/// </summary>
public static class VolkswagenMapInstaller
{
    /// <summary>진행 알림 — (끝난 바이트, 전체 바이트, 하는 일). 일하는 스레드에서 부른다.</summary>
    public sealed class Progress
    {
        private readonly Action<long, long, string> _report;

        public Progress(Action<long, long, string> report) => _report = report;

        internal void Report(long done, long total, string what)
        {
            try { _report(done, total, what); } catch { }
        }
    }

    /// <summary>풀기 전에 본 묶음 — 풀린 전체 크기, 가장 큰 파일, PC 에 한 번 더 풀어야 하는지.</summary>
    public sealed record Plan(long TotalBytes, long Biggest, bool NeedsStage);

    private static readonly string[] CardDirs = { "Data", "Meta" };

    private static bool IsArchive(string name) =>
        name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".7z", StringComparison.OrdinalIgnoreCase);

    /// <summary>Data·Meta 가 든 자리부터의 경로(그 위의 감싼 폴더는 뺀다). 없으면 null.</summary>
    private static string? CardPath(string key)
    {
        var parts = key.Split('/', '\\').Where(p => p.Length > 0).ToArray();
        int i = Array.FindIndex(parts, p => CardDirs.Contains(p, StringComparer.OrdinalIgnoreCase));
        return i < 0 ? null : string.Join(Path.DirectorySeparatorChar.ToString(), parts.Skip(i));
    }

    public static Plan Inspect(string file)
    {
        using var archive = ArchiveFactory.Open(file);
        var files = archive.Entries.Where(e => !e.IsDirectory).ToList();
        bool nested = !files.Any(e => CardPath(e.Key) != null) && files.Any(e => IsArchive(e.Key));
        return new Plan(files.Sum(e => e.Size), files.Count == 0 ? 0 : files.Max(e => e.Size), nested);
    }

    /// <summary>메모리(root)에 넣고 넣은 파일 수를 돌려준다. 취소는 OperationCanceledException.</summary>
    public static int Install(string file, string root, string stage, Progress prog, CancellationToken token)
    {
        var sources = new List<string> { file };
        bool staged = Inspect(file).NeedsStage;
        try
        {
            if (staged)
            {
                // 지난번에 남은 것은 지우고 PC 에 한 번 푼다
                if (Directory.Exists(stage)) Directory.Delete(stage, true);
                Directory.CreateDirectory(stage);
                Extract(file, stage, mapToCard: false, "PC 에 푸는 중", prog, token);
                sources = Directory.GetFiles(stage, "*", SearchOption.AllDirectories).Where(IsArchive).OrderBy(p => p).ToList();
            }

            foreach (var d in CardDirs)
            {
                string old = Path.Combine(root, d);
                if (Directory.Exists(old)) Directory.Delete(old, true);
            }
            int n = 0;
            foreach (var src in sources)
                n += Extract(src, root, mapToCard: true, "메모리에 넣는 중", prog, token);
            return n;
        }
        finally
        {
            // PC 에 푼 것은 다 넣었거나 멈췄으면 지운다
            if (staged) try { if (Directory.Exists(stage)) Directory.Delete(stage, true); } catch { }
        }
    }

    // 묶음을 앞에서부터 차례로 푼다(7z 통짜 묶음도 한 번만 읽는다). 푼 파일 수.
    private static int Extract(string file, string dest, bool mapToCard, string what, Progress prog, CancellationToken token)
    {
        using var archive = ArchiveFactory.Open(file);
        long total = archive.Entries.Where(e => !e.IsDirectory).Sum(e => e.Size);
        long done = 0;
        int n = 0;
        var buf = new byte[1 << 20];
        prog.Report(0, total, what);
        using var reader = archive.ExtractAllEntries();
        while (reader.MoveToNextEntry())
        {
            token.ThrowIfCancellationRequested();
            var entry = reader.Entry;
            if (entry.IsDirectory) continue;
            string rel = (mapToCard ? CardPath(entry.Key) : null) ?? entry.Key.Replace('/', Path.DirectorySeparatorChar);
            string path = Path.Combine(dest, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using (var input = reader.OpenEntryStream())
            using (var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
            {
                int k;
                while ((k = input.Read(buf, 0, buf.Length)) > 0)
                {
                    token.ThrowIfCancellationRequested();
                    output.Write(buf, 0, k);
                    done += k;
                    prog.Report(done, total, what);
                }
            }
            n++;
        }
        return n;
    }
}
