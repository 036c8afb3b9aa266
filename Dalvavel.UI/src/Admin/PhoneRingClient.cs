using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dalvavel.Core.Services;

namespace Dalvavel.Admin;

/// <summary>
/// 폰 직통 — 본사 서버에 걸어 둔 긴 요청(PC 에게 온 신호)을 받아, 알림 층으로 보낸다.
///
/// 다른 출처는 Phone Link 폰 창을 읽는데, 이 출처는 폰이 본사 서버로 직접 건다 — 이 PC 는 본사에
/// 나가는 인터넷만 쓰고, 실패해도 다른 출처는 그대로 돈다.
///
/// 연 시각 비교는 서버 한쪽에서만 한다(서버가 "얼마 전"이라고 보내 주면 PC 는 그대로 쓴다) — 폰과
/// PC 의 시계가 틀려도 옛 전화를 새로 보지 않는다.
/// </summary>
internal static class PhoneRingClient
{
    static Thread? _th;
    static volatile bool _stop;

    /// <summary>열쇠 파일이 없으면 그냥 끝난다 — 이 출처는 이 옵션이 있는 PC 에서만 돈다.</summary>
    internal static void Start()
    {
        if (_th != null) return;
        _stop = false;
        // An exception escaping LoopAsync ends the thread quietly, and _th stays set, so Start
        // does nothing more until Stop is called.
        _th = new Thread(() => { try { LoopAsync().GetAwaiter().GetResult(); } catch { } })
        { IsBackground = true, Name = "PhoneRingClient" };
        _th.Start();
    }

    internal static void Stop()
    {
        _stop = true;
        // Clearing _th lets Start make a new thread at once; the old loop sees _stop only after
        // its pending request or delay returns.
        _th = null;
    }

    // 열쇠 파일에서 (주소, 열쇠) 를 읽는다 — 없거나 읽을 수 없으면 빈 값
    static (string Url, string Key) ReadConfig()
    {
        try
        {
            var p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dalvavel", "ring.json");
            if (!File.Exists(p)) return ("", "");
            using var doc = JsonDocument.Parse(File.ReadAllText(p));
            var url = doc.RootElement.TryGetProperty("url", out var u) ? u.GetString() ?? "" : "";
            var key = doc.RootElement.TryGetProperty("readKey", out var k) ? k.GetString() ?? "" : "";
            // The trailing slash is dropped so that appending "/ring/wait" never gives a double
            // slash.
            return (url.Trim().TrimEnd('/'), key.Trim());
        }
        catch { return ("", ""); }
    }

    static async Task LoopAsync()
    {
        var (url, key) = ReadConfig();
        if (url.Length == 0 || key.Length == 0)
        {
            PhoneCallWatcher.Log("폰 직통 - 열쇠 파일(ring.json)이 없어 쓰지 않습니다.");
            return;
        }
        // 서버가 붙잡고 있는 동안 요청이 잘리지 않게 넉넉한 시간 제한
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(40) };
        http.DefaultRequestHeaders.Add("X-Ring-Key", key);
        PhoneCallWatcher.Log("폰 직통 켜짐 - " + url + " 에 걸어 두고 기다립니다.");

        long after = -1;                 // 처음에는 서버가 "지금"을 번호로 알려 준다(밀린 전화 금지)
        int failStreak = 0;              // 실패 묶음 하나에 로그 한 줄(도는 기록을 밀리지 않게)
        while (!_stop)
        {
            try
            {
                // With after = -1 no query is sent and the server picks the starting id; after
                // that, each reply's id is sent back, e.g. id 41 gives "?after=41".
                var q = url + "/ring/wait" + (after >= 0 ? "?after=" + after : "");
                using var res = await http.GetAsync(q);
                // 서버가 엔드포인트를 모른다 — 가만히 되풀이해 봐야 소용없으니 길게 쉰다
                if (res.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    if (failStreak++ == 0) PhoneCallWatcher.Log("폰 직통 - 서버가 404 를 줍니다(열쇠가 다르거나 서버가 옛 판).");
                    await Task.Delay(60000); continue;
                }
                res.EnsureSuccessStatusCode();
                using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
                var j = doc.RootElement;
                if (failStreak > 0)
                { PhoneCallWatcher.Log("폰 직통 되살아남 (이어진 실패 " + failStreak + "번)."); failStreak = 0; }
                // The id is read before the fresh check, so stale replies still move the cursor
                // and are not returned again.
                after = j.GetProperty("id").GetInt64();
                if (!j.TryGetProperty("fresh", out var freshEl) || !freshEl.GetBoolean())
                    continue;                               // 새 전화가 아니다 — 넘긴다
                var name = j.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                var num = j.TryGetProperty("num", out var m) ? m.GetString() ?? "" : "";
                var age = j.TryGetProperty("ageSec", out var a) ? a.GetInt32() : 0;
                var who = name.Trim().Length > 0 ? name.Trim() : num.Trim();
                PhoneCallWatcher.Log("★폰 직통 - 이름 '" + name + "' · 번호 '" + num + "' · " + age + "초 전");
                if (who.Length > 0) PhoneCallWatcher.Feed(who, "폰 직통");
            }
            catch (Exception e)
            {
                // 404s and exceptions share one failStreak, so a line is logged on the 1st, 50th,
                // 100th… failure of a streak.
                if (failStreak++ == 0 || failStreak % 50 == 0)
                    PhoneCallWatcher.Log("폰 직통 실패 " + failStreak + "번째: " + e.GetType().Name + " " + e.Message);
                // Failures 1 to 4 wait 3 s; from the 5th on, each waits 15 s.
                await Task.Delay(failStreak < 5 ? 3000 : 15000);   // 잠깐 되풀이하고, 계속 실패하면 길게 쉰다
            }
        }
    }
}
