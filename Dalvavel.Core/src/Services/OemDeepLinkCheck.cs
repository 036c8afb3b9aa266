/*
 * Polls the updater's log for up to five minutes after launch and reports whether the device
 * chosen by deep link, or the device finally selected, matches the expected name. Every three
 * seconds, WatchAsync rereads the tails of the newest logs through RecentLines. It keeps only
 * lines stamped no earlier than launch (via TryTime). It then builds one message for the log
 * callback, using Same for whitespace- and case-insensitive name matching.
 */
using System.Text;

namespace Dalvavel.Core.Services;

/// <summary>
/// 업데이터 실행 뒤 그 옆 log 폴더의 로그를 최대 5분간 살펴
/// 딥링크로 고른 기기명(nDeeplinkDevicename)과 마지막으로 선택된 기기명
/// (SceneController::setSelectedDeviceName)을 읽고, 기대한 이름과 맞는지 기록한다.
/// 로그를 읽기만 하고 기기에는 아무것도 하지 않는다.
/// </summary>
public static class OemDeepLinkCheck
{
    public static async Task WatchAsync(
        string updaterExe, DateTime launchedUtc,
        string ourModel, string expect, string from,
        Func<string, string, bool, Task> log)
    {
        // Any exception ends the watch silently, without calling log.
        try
        {
            var logDir = Path.Combine(Path.GetDirectoryName(
                Path.GetDirectoryName(updaterExe)!)!, "log");
            if (!Directory.Exists(logDir)) return;

            // 로그는 EUC-KR (코드 페이지 949)
            var enc = Encoding.GetEncoding(949);
            // Log stamps are local times; the 3-second margin keeps lines written just before
            // launchUtc.
            var since = launchedUtc.ToLocalTime().AddSeconds(-3);
            var until = DateTime.Now.AddMinutes(5);
            string deep = "", last = "";
            bool reg = false;
            DateTime deepAt = DateTime.MinValue;

            while (DateTime.Now < until)
            {
                // Each pass rereads the whole tail. deep keeps its first hit, while last is
                // overwritten, so the newest selection wins.
                await Task.Delay(3000);
                foreach (var line in RecentLines(logDir, enc))
                {
                    if (!TryTime(line, out var t) || t < since) continue;
                    int i;
                    // 22 and 39 below are the lengths of the matched prefixes, so the slice starts
                    // right after them.
                    if ((i = line.IndexOf("nDeeplinkDevicename = ",
                         StringComparison.Ordinal)) >= 0 && deep.Length == 0)
                    { deep = line[(i + 22)..].Trim(); deepAt = DateTime.Now; }
                    else if ((i = line.IndexOf("SceneController::setSelectedDeviceName ",
                         StringComparison.Ordinal)) >= 0)
                    { last = line[(i + 39)..].Trim(); }
                    else if (line.Contains(
                         "sceneid [ SCENE_REGISTRATION ]", StringComparison.Ordinal))
                        reg = true;
                }
                // deepAt is wall-clock time when deep was read, so the watch stops 90 s after
                // that; otherwise it runs the full five minutes.
                if (deep.Length > 0 && (DateTime.Now - deepAt).TotalSeconds > 90) break;
            }

            var shown = deep.Length > 0 ? deep : last;
            bool hitD = expect.Length > 0 && deep.Length > 0 && Same(deep, expect);
            bool hitL = expect.Length > 0 && last.Length > 0 && Same(last, expect);
            // With no expected name, any read name counts as ok; with none read, ok is false.
            var ok = shown.Length > 0 && (expect.Length == 0 || hitD || hitL);
            var msg = $"딥링크 고름 '{(deep.Length > 0 ? deep : "못 읽음")}'"
                    + (last.Length > 0 && !Same(last, deep) ? $" · 결국 '{last}'" : "")
                    + (expect.Length > 0 && shown.Length > 0
                        ? $" · 기대 '{expect}'" + (hitD ? " · 맞음"
                            : hitL ? (deep.Length > 0 ? " · 결국 바로잡힘" : " · 맞음(결국 기준)")
                            : " · ★어긋남")
                        : (expect.Length > 0 ? $" · 기대 '{expect}' · 못 읽음" : ""))
                    + $" · 출처 {from}" + (reg ? " · 회원가입 안내 뜸" : "");
            await log($"딥링크 확인 · {ourModel}", msg, ok);
        }
        catch { }
    }

    /// <summary>
    /// Example: "Ab C" and "abc" match once whitespace is removed and case is ignored.
    /// </summary>
    static bool Same(string a, string b)
        => string.Equals(new string(a.Where(c => !char.IsWhiteSpace(c)).ToArray()),
                         new string(b.Where(c => !char.IsWhiteSpace(c)).ToArray()),
                         StringComparison.OrdinalIgnoreCase);

    // 줄 앞머리 '2026/07/16 06:03:56.439' 의 초까지 읽는다
    static bool TryTime(string line, out DateTime t) =>
        DateTime.TryParseExact(line.Length >= 19 ? line[..19] : line,
            "yyyy/MM/dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out t);

    // 가장 최근 로그 두 개의 끝 400,000 바이트씩을 오래된 것부터 줄로 나눈다
    static string[] RecentLines(string dir, Encoding enc)
    {
        try
        {
            // The two newest logs are taken and reversed, so the older one comes first and later
            // lines overwrite earlier ones.
            var files = new DirectoryInfo(dir).GetFiles("*.log")
                .OrderByDescending(f => f.LastWriteTime).Take(2).Reverse();
            var sb = new StringBuilder();
            foreach (var f in files)
            {
                // Sharing flags let the file be read while the updater still writes it.
                using var fs = new FileStream(f.FullName, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                // A file under 400,000 bytes is read whole from offset 0.
                long take = Math.Min(fs.Length, 400_000);
                fs.Seek(fs.Length - take, SeekOrigin.Begin);
                var buf = new byte[take];
                int n = fs.Read(buf, 0, buf.Length);
                sb.Append(enc.GetString(buf, 0, n)).Append('\n');
            }
            return sb.ToString().Split('\n');
        }
        catch { return []; }
    }
}
