using System.Text;

namespace Dalvavel.InputAgent;

/// <summary>
/// 에이전트의 주기 점검. 다른 곳에서 부르지 않는 PcProbe 진단을 한 보고로 모은다. 서비스에서는 회차마다
/// %ProgramData%\Dalvavel\input-agent.log 에 남긴다(remote-input.log 와 같은 자리, 1MB 넘으면 새로 시작).
/// </summary>
internal static class VersionWatch
{
    private static readonly TimeSpan FirstDelay = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan Every = TimeSpan.FromHours(6);
    private const long MaxLog = 1_000_000;

    private static readonly object Gate = new();
    private static Timer? _timer;
    private static int _busy;
    // 충돌 기록은 지난 회차 뒤의 것만 알린다. 첫 회차는 NewCrash 의 14일 한도만 따른다.
    private static DateTime _since = DateTime.MinValue;

    /// <summary>한 회차를 돌려 콘솔에 찍는다(check 모드).</summary>
    internal static void RunOnceForTest()
    {
        foreach (string line in Report(DateTime.MinValue)) Console.WriteLine(line);
    }

    internal static void Start()
    {
        lock (Gate) _timer ??= new Timer(_ => Pass(), null, FirstDelay, Every);
    }

    internal static void Stop()
    {
        lock (Gate)
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    private static void Pass()
    {
        // A pass slower than the period is not overlapped by the next tick.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            var started = DateTime.Now;
            var lines = Report(_since);
            _since = started;
            Write(lines);
        }
        catch { /* 점검 한 번을 버린다 */ }
        finally { Interlocked.Exchange(ref _busy, 0); }
    }

    private static List<string> Report(DateTime since)
    {
        var lines = new List<string>();
        // Each probe already swallows its own failures; Line guards the rest, so one line never stops the others.
        void Line(string label, Func<string> probe)
        {
            string v;
            try { v = probe(); if (v.Length == 0) v = "(없음)"; }
            catch (Exception ex) { v = "(못 읽음: " + ex.GetType().Name + ")"; }
            lines.Add(label + v);
        }
        Line("윈도   : ", PcProbe.WindowsVer);
        Line("업데이트: ", PcProbe.WindowsUpdateAge);
        Line("백신   : ", PcProbe.Antivirus);
        Line("여유   : ", () =>
        {
            var (text, low) = PcProbe.Disk(AppContext.BaseDirectory);
            return text + (low ? "   ← 부족" : "");
        });
        Line("재부팅  : ", PcProbe.PendingReboot);
        Line("설치   : ", PcProbe.SetupTrace);
        Line("앱실행  : ", PcProbe.LastAppRun);
        Line("충돌   : ", () => PcProbe.NewCrash(since) is { } c ? $"{c.When} {c.Trace}" : "");
        return lines;
    }

    private static void Write(List<string> lines)
    {
        try
        {
            string dir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "Dalvavel");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "input-agent.log");
            if (File.Exists(path) && new FileInfo(path).Length > MaxLog) File.Delete(path);
            var sb = new StringBuilder();
            sb.AppendLine($"── {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            foreach (string l in lines) sb.AppendLine(l);
            // UTF8 writes its BOM only when the file is new or empty.
            File.AppendAllText(path, sb.ToString(), Encoding.UTF8);
        }
        catch { /* 못 남겨도 다음 회차에 다시 쓴다 */ }
    }
}
