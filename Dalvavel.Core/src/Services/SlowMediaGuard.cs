using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Dalvavel.Core.Services;

/// <summary>
/// 느린 매체 보호 -- 이동식 메모리에 시험 폴더를 만들어 상태를 가리고,
///   제한 시간 안에 끝나지 않은 매체 작업은 그 드라이브를 의심 목록에 올린다.
/// </summary>
public static class SlowMediaGuard
{
    /// <summary>쓰기 방지 -- 읽기는 된다.</summary>
    public const string WriteLocked = "쓰기 방지된 메모리 - 읽기는 됩니다";
    /// <summary>빠짐/준비 안 됨 -- 둘 다 못 쓴다.</summary>
    public const string Gone = "메모리가 빠졌거나 준비되지 않았습니다";
    /// <summary>파일 시스템이 없는 메모리 -- 포맷하면 쓸 수 있다.</summary>
    public const string NoFileSystem = "파일 시스템이 없는 메모리 - 포맷하면 쓸 수 있습니다";
    /// <summary>공간 부족(112) -- 읽기는 된다.</summary>
    public const string DiskFull = "메모리에 빈 공간이 없습니다 - 읽기는 됩니다";

    /// <summary>매개 변수 틀림(87) -- 손상된 매체일 수 있다.</summary>
    public const string ParamWrong = "매개 변수가 틀립니다.";

    static readonly object _lock = new();
    /// <summary>
    /// Keys are upper-case letters; the value keeps the first timing and place.
    /// </summary>
    static readonly Dictionary<char, (double Seconds, string Where, DateTime At)> _suspects = new();
    static readonly HashSet<char> _told = new();

    /// <summary>
    /// 폴더 시험 확인 -- 파일 시스템 없음이나 매개 변수 틀림으로 나왔을 때만 2초 뒤 한 번 더 잰다.
    /// </summary>
    public static (bool Ok, string Detail, double Seconds) FolderPingChecked(char letter)
    {
        var r = FolderPing(letter);
        // Every other outcome, passing or failing, is returned without a retry.
        if (r.Detail != NoFileSystem && r.Detail != ParamWrong)
            return r;
        // This blocks the calling thread for two seconds, only on the retry path.
        Thread.Sleep(2000);  // 일시적으로 바빴나를 본다
        var r2 = FolderPing(letter);
        if (r2.Detail != NoFileSystem && r2.Detail != ParamWrong)
        {
            // Handler exceptions are swallowed so a subscriber cannot turn a passing retry into a
            // failure.
            try { Recheck?.Invoke(letter, r2.Seconds); } catch { }
            return r2;      // 첫 판이 우연히 바빠 실패였던 것
        }
        // 두 번 다 실패 -> 둘째 시도의 결과와 두 시도의 초를 합쳐 돌려준다
        return (false, r2.Detail, r.Seconds + r2.Seconds);
    }

    /// <summary>다시 잰 시험이 통과했을 때 -- 글자와 둘째 시도의 초.</summary>
    public static event Action<char, double>? Recheck;

    /// <summary>드라이브가 의심으로 표시됐을 때 -- 글자, 초, 어디서.</summary>
    public static event Action<char, double, string>? Marked;

    /// <summary>드라이브가 아직 준비돼 있는가 -- 알 수 없는 오류는 있는 것으로 본다.</summary>
    public static bool StillThere(char letter)
    {
        try
        {
            var d = new DriveInfo(char.ToUpperInvariant(letter) + ":\\");
            if (!d.IsReady) return false;
        }
        catch (IOException) { return false; }
        catch (ArgumentException) { return false; }
        catch { return true; }
        return true;
    }

    /// <summary>
    /// 드라이브 루트에 시험 폴더를 만들었다 지워 매체 상태를 가린다.
    /// </summary>
    public static (bool Ok, string Detail, double Seconds) FolderPing(char letter)
    {
        var sw = Stopwatch.StartNew();
        string marker = char.ToUpperInvariant(letter) + ":\\.mtchk";
        try
        {
            // CreateDirectory succeeds silently on an existing folder, so a leftover marker would
            // hide a write-protected card; it is removed first so the create really writes.
            if (Directory.Exists(marker)) { try { Directory.Delete(marker, true); } catch { } }
            Directory.CreateDirectory(marker);
            // A failed delete is ignored here; the finally block tries again.
            try { Directory.Delete(marker); } catch { }
            return (true, "", sw.Elapsed.TotalSeconds);
        }
        catch (UnauthorizedAccessException)
        {
            return (true, WriteLocked, sw.Elapsed.TotalSeconds);
        }
        catch (Exception ex)
        {
            // The low 16 bits of HResult hold the Win32 code, e.g. 0x80070070 & 0xFFFF = 0x70 =
            // 112.
            int hr = ex.HResult & 0xFFFF;
            if (hr == 19 || hr == 5)
                return (true, WriteLocked, sw.Elapsed.TotalSeconds);  // 쓰기 방지 / 액세스 거부
            if (ex is DirectoryNotFoundException || hr == 2 || hr == 3 || hr == 15 || hr == 20 || hr == 21 || hr == 55 || hr == 433 || hr == 1167)
                return (true, Gone, sw.Elapsed.TotalSeconds);         // 빠짐 / 준비 안 됨 / 장치 없음
            // 1005 -- 파일 시스템을 인식할 수 없음
            if (hr == 1005)
                return (false, NoFileSystem, sw.Elapsed.TotalSeconds);
            // 87(매개 변수 틀림)과 112(디스크 끝/공간 부족)
            if (hr == 87)
                return (false, ParamWrong, sw.Elapsed.TotalSeconds);
            if (hr == 112)
                return (true, DiskFull, sw.Elapsed.TotalSeconds);
            // Errors without a known code are classified by message text in Korean or English.
            string det = ex.Message ?? "";
            // 문자열로 한 번 더 분류한다
            if (det.Contains("쓰기 방지", StringComparison.OrdinalIgnoreCase)
                || det.Contains("쓰기 금지", StringComparison.OrdinalIgnoreCase)
                || det.Contains("읽기 전용", StringComparison.OrdinalIgnoreCase)
                || det.Contains("write-protect", StringComparison.OrdinalIgnoreCase)
                || det.Contains("write protected", StringComparison.OrdinalIgnoreCase)
                || det.Contains("read-only", StringComparison.OrdinalIgnoreCase))
                return (true, WriteLocked, sw.Elapsed.TotalSeconds);
            return (false, Short(det), sw.Elapsed.TotalSeconds);
        }
        finally
        {
            // 시험 폴더 흔적을 남기지 않는다
            try { if (Directory.Exists(marker)) Directory.Delete(marker, true); } catch { }
        }
    }

    static string Short(string s)
    {
        s = (s ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
        // Long messages are cut to 70 characters plus an ellipsis, so 100 characters become 71.
        return s.Length > 70 ? s[..70] + "…" : s;
    }

    /// <summary>이 드라이브가 의심 목록에 있는가.</summary>
    public static bool IsSuspect(char letter)
    {
        lock (_lock) return _suspects.ContainsKey(char.ToUpperInvariant(letter));
    }

    /// <summary>의심 드라이브 글자 목록.</summary>
    public static IReadOnlyCollection<char> Suspects
    {
        // A copy is taken under the lock so callers can enumerate it without holding the lock.
        get { lock (_lock) return new List<char>(_suspects.Keys); }
    }

    /// <summary>
    /// 드라이브를 의심 목록에 넣는다(block=false면 알림만 한 번).
    /// </summary>
    public static void Mark(char letter, double seconds, string where, bool block = true)
    {
        letter = char.ToUpperInvariant(letter);
        if (block)
        {
            lock (_lock)
            {
                // The first mark wins: its seconds and place are kept, and Marked fires once per
                // letter until Clear.
                if (_suspects.ContainsKey(letter)) return;
                _suspects[letter] = (seconds, where, DateTime.Now);
            }
        }
        else
        {
            lock (_lock)
            {
                // Non-blocking marks only notify once; the drive never becomes a suspect this way.
                if (_told.Contains(letter)) return;
                _told.Add(letter);
            }
        }
        try { Marked?.Invoke(letter, seconds, where); } catch { }
    }

    /// <summary>이 글자의 의심을 푼다. 있었으면 true.</summary>
    public static bool Clear(char letter)
    {
        char c = char.ToUpperInvariant(letter);
        // Both sets are cleared so a later Mark of either kind notifies again.
        lock (_lock) { _told.Remove(c); return _suspects.Remove(c); }
    }

    /// <summary>
    /// 매체 작업을 제한 시간 안에서 돌린다 -- 시간 안에 끝나지 않으면 그 드라이브를 표시하고 실패로 돌려준다.
    /// </summary>
    public static async Task<(bool Ok, T? Value, double Seconds, string Detail)> RunAsync<T>(char letter, string where,
        Func<T> work, int timeoutMs, bool block = true)
    {
        var sw = Stopwatch.StartNew();
        // Work runs on a pool thread so a stalled drive call cannot block the caller past the
        // timeout.
        var task = Task.Run(work);
        // On timeout the work is not cancelled; it keeps running in the background.
        if (await Task.WhenAny(task, Task.Delay(timeoutMs)).ConfigureAwait(false) != task)
        {
            Mark(letter, sw.Elapsed.TotalSeconds, where, block);
            // Observing the fault keeps a late failure of the abandoned task from going
            // unobserved.
            _ = task.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
            // Integer division, so 2500 ms shows as "2초".
            return (false, default, sw.Elapsed.TotalSeconds, $"{timeoutMs / 1000}초 안에 안 끝남");
        }
        try
        {
            var value = await task.ConfigureAwait(false);
            return (true, value, sw.Elapsed.TotalSeconds, "");
        }
        catch (Exception ex)
        {
            // A fault that arrives within the time limit fails without marking the drive.
            return (false, default, sw.Elapsed.TotalSeconds, ex.Message);
        }
    }

    /// <summary>이동식 드라이브 살피기 결과.</summary>
    public sealed class ProbeResult
    {
        /// <summary>읽기가 준비된 글자.</summary>
        public HashSet<char> Ready { get; } = new();
        public List<(char Letter, double Seconds)> Slow { get; } = new();
        public List<(char Letter, int LeftoverCount)> Phantom { get; } = new();
    }

    /// <summary>
    /// 이동식 드라이브의 글자를 살펴 준비 여부를 거른다(읽기 전용). 의심 드라이브와 이동식이 아닌 드라이브는 건드리지 않는다.
    /// </summary>
    public static ProbeResult ProbeRemovableLetters(int perDriveMs, Action<string>? log = null,
        bool checkPhantom = true)
    {
        var result = new ProbeResult();
        DriveInfo[] drives;
        try { drives = DriveInfo.GetDrives(); }
        catch (Exception ex)
        {
            log?.Invoke("[드라이브 살피기] 목록 실패: " + ex.Message); return result;
        }
        foreach (var d in drives)
        {
            char letter;
            try { letter = char.ToUpperInvariant(d.Name[0]); } catch { continue; }
            // Suspects are skipped before any DriveInfo property is read, since reading them may
            // stall again.
            if (IsSuspect(letter)) continue;
            try
            {
                if (d.DriveType != DriveType.Removable) continue;  // HDD·SSD·네트워크는 건드리지 않는다
                var sw = Stopwatch.StartNew();
                bool ready = d.IsReady;
                // A slow drive is only recorded; it can still end up in Ready.
                if (sw.ElapsedMilliseconds > perDriveMs)
                    result.Slow.Add((letter, sw.Elapsed.TotalSeconds));
                if (ready && checkPhantom && DriveService.MediaAbsentSure(letter))
                {
                    result.Phantom.Add((letter, DriveService.DismountEmptyVolume(letter)));
                    continue;
                }
                if (ready && DriveService.IsTooSmallForCard(d))
                    continue;   // 너무 작은 매체는 건드리지 않는다
                if (ready) result.Ready.Add(letter);
            }
            catch { }
        }
        return result;
    }
}
