/*
 * Appends timestamped diagnostic lines to remote-input.log under the common application data
 * folder, swallowing every I/O error so logging never disturbs the caller. Note writes each
 * message; Throttled checks a shared timestamp and drops messages arriving within two seconds of
 * the last one it accepted.
 */
using System;
using System.IO;
using System.Text;

namespace Dalvavel.UI.RemoteSupport;

// 독립 원격지원 조작 진단 로그. ProgramData 아래 remote-input.log에 쓰고, 1MB를 넘으면 새로 시작한다.
internal static class RemoteInputLog
{
    private static readonly object Gate = new();
    private static DateTime _last = DateTime.MinValue;
    private static readonly TimeSpan Every = TimeSpan.FromSeconds(2);

    internal static void Note(string msg) => Write(msg);

    // 자주 불리는 곳(마우스 이동 등)에서 쓴다 (2초마다 1건).
    internal static void Throttled(string msg)
    {
        lock (Gate)
        {
            // Only Throttled reads or updates _last, so calls to Note do not delay the next
            // throttled line.
            if (DateTime.UtcNow - _last < Every) return;
            _last = DateTime.UtcNow;
        }

        Write(msg);
    }

    private static void Write(string msg)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dalvavel");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "remote-input.log");
            lock (Gate)
            {
                try
                {
                    // Past 1,000,000 bytes the file is deleted and the append below starts a new
                    // one.
                    if (File.Exists(path) && new FileInfo(path).Length > 1_000_000) File.Delete(path);
                }
                catch
                {
                }

                // A byte-order mark is written only when the file is new or empty, so it appears
                // once at the start.
                var writeBom = !File.Exists(path) || new FileInfo(path).Length == 0;
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {msg}{Environment.NewLine}", new UTF8Encoding(writeBom));
            }
        }
        catch
        {
        }
    }
}
