using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace Dalvavel.Core.Services
{
    /// <summary>
    /// 원격 로그 제어 (비상시 추적).
    ///  - 관리자가 dbo.telemetry_rule 에 '추적 규칙'(패턴·만료·건수캡)을 넣으면
    ///    30분마다 받아와 매칭된 로그 라인만 kind=log_rule 이벤트로 업로드.
    ///  - Offer() 는 라인당 1회 호출(원자 스냅샷 배열, 규칙이 없으면 즉시 리턴).
    ///    건수캡은 규칙별 당일 카운터(자정 리셋).
    /// </summary>
    public static class LogRuleService
    {
        public const string Kind = "log_rule";

        private const string ConnStr =
            "Server=db.example;Database=app_telemetry;User Id=app_user;Password=<password>;Encrypt=True;Connection Timeout=10;";

        private sealed class Rule
        {
            public int Id;
            public string Name = "";
            public string Pattern = ""; // 원본(* = 전체)
            public bool All;            // 패턴='*'
            public Regex Re;            // re:-prefix 정규식
            public int Cap;             // 일일 상한
        }

        // Offer 에서 읽히는 스냅샷 — 로딩 스레드가 통째로 교체. 읽기 무잠금.
        private static Rule[] _rules = Array.Empty<Rule>();
        // 업로드 대기 버퍼 — Offer 는 여기만 밀어 넣고 즉시 리턴, 플러시 타이머가 전송.
        private static readonly ConcurrentQueue<(string Name, string Line, DateTime At)> _queue = new();
        // 건수캡 카운터 (당일) — Offer 는 TakeQuota 1곳만, 짧은 잠금.
        private static readonly Dictionary<int, int> _usedToday = new();
        private static DateTime _usedDay = DateTime.Today;
        private static readonly object _gate = new();

        private static Timer _refreshTimer, _flushTimer;
        private static int _started, _loading, _flushing;

        /// <summary>기동 시 1회. 30분마다 규칙 새로고침 + 10초마다 큐 플러시.</summary>
        public static void Start()
        {
            if (Interlocked.Exchange(ref _started, 1) == 1) return;
            _refreshTimer = new Timer(_ => _ = RefreshAsync(), null, TimeSpan.FromSeconds(20), TimeSpan.FromMinutes(30));
            _flushTimer = new Timer(_ => _ = FlushAsync(), null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
        }

        /// <summary>
        /// 첫 20초(기본 타이머)를 안 기다리고 3초 뒤 규칙을 받아옴.
        /// </summary>
        public static void RefreshSoon()
        {
            // Ignored until Start has run.
            if (_started == 0) return;
            _ = Task.Run(async () => { await Task.Delay(3000); await RefreshAsync(); });
        }

        /// <summary>
        /// 로그 라인 1건 제공 — 규칙 매칭 시 큐에 태우고 즉시 리턴.
        /// </summary>
        public static void Offer(string line)
        {
            // Read once so the loop sees a single snapshot even if a refresh swaps the array
            // mid-loop.
            var rules = _rules;
            if (rules.Length == 0 || string.IsNullOrEmpty(line)) return;
            try
            {
                foreach (var r in rules)
                {
                    if (!(r.All || (r.Re != null ? SafeMatch(r.Re, line) : line.IndexOf(r.Pattern, StringComparison.OrdinalIgnoreCase) >= 0)))
                        continue;
                    // Quota is taken only after a match, so non-matching lines never use it up; a
                    // line matching several rules is queued once per rule.
                    if (!TakeQuota(r)) continue;
                    _queue.Enqueue((r.Name, line, DateTime.Now));
                }
            }
            catch { }
        }

        private static bool SafeMatch(Regex re, string line)
        {
            try { return re.IsMatch(line); } // 50ms 타임아웃 — 악성 패턴이 핫패스를 멈추지 못하게
            catch (RegexMatchTimeoutException) { return false; }
        }

        /// <summary>규칙별 당일 건수캡.</summary>
        private static bool TakeQuota(Rule r)
        {
            lock (_gate)
            {
                // The first call after midnight clears every rule's count before checking the cap.
                if (_usedDay != DateTime.Today) { _usedDay = DateTime.Today; _usedToday.Clear(); }
                _usedToday.TryGetValue(r.Id, out var c);
                if (c >= r.Cap) return false;
                _usedToday[r.Id] = c + 1;
                return true;
            }
        }

        /// <summary>dbo.telemetry_rule 새로고침 — IF OBJECT_ID 가드.</summary>
        private static async Task RefreshAsync()
        {
            // A refresh already running makes this call return at once, not wait.
            if (Interlocked.Exchange(ref _loading, 1) == 1) return; // 중복 진입 방지
            try
            {
                var branch = BranchEventService.BranchId ?? "";
                var pc = BranchEventService.PcGuid ?? "";
                var list = new List<Rule>();
                using var conn = new SqlConnection(ConnStr);
                await conn.OpenAsync();
                using var cmd = new SqlCommand(
                    "IF OBJECT_ID('dbo.telemetry_rule') IS NOT NULL SELECT id, name, pattern, daily_cap FROM dbo.telemetry_rule WHERE enabled = 1 AND (until_at IS NULL OR until_at > GETDATE())" +
                    "   AND (branch_id IS NULL OR branch_id = '' OR branch_id = @b)" +
                    "   AND (pc_guid IS NULL OR pc_guid = '' OR @g LIKE pc_guid + '%')", conn)
                { CommandTimeout = 15 };
                cmd.Parameters.AddWithValue("@b", branch);
                cmd.Parameters.AddWithValue("@g", pc);
                using var rd = await cmd.ExecuteReaderAsync();
                while (await rd.ReadAsync())
                {
                    var pat = rd.IsDBNull(2) ? "" : rd.GetString(2).Trim();
                    if (pat.Length == 0) continue;
                    var r = new Rule
                    {
                        Id = rd.GetInt32(0),
                        Name = rd.IsDBNull(1) ? "" : rd.GetString(1).Trim(),
                        Pattern = pat,
                        Cap = Math.Clamp(rd.IsDBNull(3) ? 30 : rd.GetInt32(3), 1, 5000),
                        All = pat == "*",
                    };
                    // The "re:" prefix is case-insensitive and stripped before compiling; a regex
                    // that fails to compile drops only that rule.
                    if (pat.StartsWith("re:", StringComparison.OrdinalIgnoreCase))
                    {
                        try { r.Re = new Regex(pat.Substring(3), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50)); }
                        catch { continue; } // 컴파일 실패한 정규식은 버림
                    }
                    list.Add(r);
                }
                // Reached only if the whole read succeeds; a connection or query failure skips
                // this, and the previous snapshot stays in force.
                _rules = list.ToArray(); // 통째로 교체 — Offer 는 무잠금 스냅샷
            }
            catch { }
            finally
            {
                Interlocked.Exchange(ref _loading, 0);
            }
        }

        /// <summary>큐 플러시 — 한 번에 최대 200건 전송.</summary>
        private static async Task FlushAsync()
        {
            if (_queue.IsEmpty || Interlocked.Exchange(ref _flushing, 1) == 1) return;
            try
            {
                var branch = BranchEventService.BranchId;
                branch = string.IsNullOrEmpty(branch) ? "(로그인전)" : branch;
                var ev = new BranchEventService();
                int n = 0;
                // n is checked before dequeuing so the 201st item stays queued; at 200 per
                // 10-second tick, any excess waits for later ticks.
                while (n < 200 && _queue.TryDequeue(out var it))
                {
                    n++;
                    // The time shown is when the line was offered, not when it is sent.
                    await ev.LogAsync(Kind, branch, it.Name, $"{it.At:HH:mm:ss} {it.Line}", true, null);
                }
            }
            catch { }
            finally
            {
                Interlocked.Exchange(ref _flushing, 0);
            }
        }
    }
}
