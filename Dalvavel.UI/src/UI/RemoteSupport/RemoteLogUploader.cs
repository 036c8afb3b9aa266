/*
 * Uploads selected lines from remote-input.log to the branch event log in the background, at most
 * once per process. UploadLater starts UploadAsync without awaiting it. UploadAsync resumes from
 * the offset saved in the .pos file, collects up to 40 matching lines, sends each through
 * BranchEventService and then saves the new offset.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Dalvavel.Core.Services;

namespace Dalvavel.UI.RemoteSupport;

// 원격 조작 진단 로그(remote-input.log)에서 클릭진단·세션 시작 줄을 골라 지점 이벤트 로그로 올린다.
// 읽은 위치는 .pos 파일에 남겨 다음 번에는 그 뒤부터 읽는다.
internal static class RemoteLogUploader
{
    private const int MaxLines = 40;
    private static bool _done;

    private static string LogPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dalvavel", "remote-input.log");
    private static string PosPath => LogPath + ".pos";

    internal static void UploadLater(string branchId)
    {
        // A blank branchId returns without setting the flag, so a later call with a real id can
        // still upload.
        if (_done || string.IsNullOrWhiteSpace(branchId)) return;
        _done = true;          // 한 번 실행하는 동안 한 번만 올린다.
        _ = Task.Run(() => UploadAsync(branchId));
    }

    private static async Task UploadAsync(string branchId)
    {
        try
        {
            if (!File.Exists(LogPath)) return;
            var from = ReadPos();
            var size = new FileInfo(LogPath).Length;
            // A file smaller than the saved offset has been restarted by RemoteInputLog, so
            // reading begins again at 0.
            if (size < from) from = 0; // 1MB를 넘으면 파일이 처음부터 다시 쌓인다.
            if (size == from) return;

            var lines = new System.Collections.Generic.List<string>();
            long end;
            // The share flags let RemoteInputLog keep appending to or deleting the file while it
            // is being read.
            using (var fs = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                fs.Seek(from, SeekOrigin.Begin);
                using var sr = new StreamReader(fs, Encoding.UTF8);
                string? line;
                while ((line = await sr.ReadLineAsync().ConfigureAwait(false)) != null)
                {
                    if (line.Length == 0) continue;
                    if (line.Contains("클릭진단") || line.Contains("세션 시작"))
                        lines.Add(line.Trim());
                    if (lines.Count >= MaxLines) break;
                }
                // The saved offset comes from the underlying stream after reading, not from a
                // count of the lines returned.
                end = fs.Position;
            }

            var svc = new BranchEventService();
            foreach (var l in lines)
                await svc.LogAsync("remote", branchId, "독립원격 기록", l, true).ConfigureAwait(false);

            // Reached only if every upload succeeded; an exception skips it, so the next run reads
            // the same range again.
            WritePos(end);
        }
        catch (Exception)
        {
        }
    }

    private static long ReadPos()
    {
        try
        {
            if (!File.Exists(PosPath)) return 0;
            // A missing, unparsable or negative value resumes from the start of the file.
            return long.TryParse(File.ReadAllText(PosPath).Trim(), out var v) && v >= 0 ? v : 0;
        }
        catch { return 0; }
    }

    private static void WritePos(long pos)
    {
        try { File.WriteAllText(PosPath, pos.ToString()); } catch { }
    }
}
