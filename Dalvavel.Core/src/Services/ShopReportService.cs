/*
 * Builds a one-screen report for one branch from the branch_event table: monthly install counts,
 * install share by vendor bucket, failure groups turned into a cause and a remedy, USB reader
 * placement advice, and 30-day install and failure totals. LoadAsync starts five independent
 * queries in parallel, each opening its own connection with a 25-second command timeout and a date
 * cutoff, then builds a headline from their results. Each loader catches its own exceptions and
 * returns an empty list or zero-valued result, so one slow or failing piece leaves a blank section
 * instead of failing the whole report.
 */
#nullable disable
using Microsoft.Data.SqlClient;

namespace Dalvavel.Core.Services;

/// <summary>
/// ★ 사장님 판 — 실적·고장
///
/// "지금 가게가 어떤지" 보여 주는 판.
///   · 설치보고서가 "며칠 흐름" 이라면 이건 "개월별 실적·제조사별 비중·자주 막히는 곳" — 한 화면 위 아래로 읽는다.
///   · 쿼리마다 25초 한도를 두고 날짜로 범위를 자른다.
///
/// Fail-soft — 한 조각이 늦거나 실패해도 빈 칸으로 그린다.
/// </summary>
public sealed class ShopReportService
{
    /// <summary>
    /// Every loader opens a fresh connection from this string, so the parallel queries share no
    /// connection state.
    /// </summary>
    private readonly string _conn;
    public ShopReportService(string connectionString) => _conn = connectionString;
    /// <summary>
    /// The 10-second connect timeout here is separate from the 25-second command timeout set on
    /// each query.
    /// </summary>
    public ShopReportService()
        => _conn = "Server=db.example;Database=dalvavel24_tory;User Id=<db-user>;Password=<db-password>;" +
                   "TrustServerCertificate=True;Encrypt=False;Connection Timeout=10;";

    // ---------------------------------------------------------------- 모델

    /// <summary>개월별 설치 건수. Label 은 'yyyy-MM'.</summary>
    public sealed record MonthRow(string Label, int Count);
    /// <summary>제조사별 설치 건수.</summary>
    public sealed record VendorRow(string Vendor, int Count);
    /// <summary>고장 묶음 한 줄 — What/Why/Fix 는 우리 말로.</summary>
    public sealed record TroubleRow(string What, int Count, string Why, string Fix);
    /// <summary>★ 리더기(USB 자리) 속도 — card_speed 표본. SlowPort = 3.0 리더기가 느린 자리에 꽂힘.</summary>
    public sealed record ReaderInfo(int Total, int SlowPort, int ViaHub, double AvgWriteMBs, string Advice);

    /// <summary>한 장 — 윗줄은 이 글의 요지, 가운데는 그림으로 보이는 곳(개월막대·제조사막대), 아래는 자주 막히는 곳.</summary>
    public sealed record Report(
        List<MonthRow> Months,
        List<VendorRow> Vendors,
        List<TroubleRow> Troubles,
        ReaderInfo Reader,
        int Days30Install,
        int Days30Fail,
        string Headline);

    /// <summary>머리 한 줄 — 이 판의 요지(그림으로 안 갈리는 쪽).</summary>
    private static string Headline(List<MonthRow> m, List<TroubleRow> t, ReaderInfo r, int inst30, int fail30)
    {
        // With no installs in 30 days this message wins even if failures were recorded.
        if (inst30 == 0) return "최근 30일 설치 기록이 없습니다.";
        // FirstOrDefault gives null on an empty trouble list; on equal counts the earlier row is
        // kept because the sort is stable.
        var top = t.OrderByDescending(x => x.Count).FirstOrDefault();
        // Priority is a trouble group with 3 or more rows, then 3 or more slow-port readings, then
        // the month trend, then bare counts. Example: inst30=12, fail30=5, top card_format with 4
        // gives "30일 설치 12건 · 막힌 것 5건 · 최다 '메모리 포맷' 4건".
        if (top != null && top.Count >= 3)
            return $"30일 설치 {inst30}건 · 막힌 것 {fail30}건 · 최다 '{top.What}' {top.Count}건";
        if (r.SlowPort >= 3)
            return $"30일 설치 {inst30}건 · 느린 자리에 꽂은 것 {r.SlowPort}번";
        if (m.Count >= 2)
        {
            // Months are sorted by yyyy-MM ascending, so these are the last two months that have
            // rows; a month with no installs has no row, and the current month is still partial.
            // Example: cur=8, prev=5 gives "지난달보다 3건 많습니다".
            var cur = m[^1].Count; var prev = m[^2].Count;
            var trend = cur > prev ? $"지난달보다 {cur - prev}건 많습니다"
                      : cur < prev ? $"지난달보다 {prev - cur}건 적습니다" : "지난달과 비슷합니다";
            return $"30일 설치 {inst30}건 · 막힌 것 {fail30}건 · 이달은 {trend}";
        }
        return $"30일 설치 {inst30}건 · 막힌 것 {fail30}건";
    }

    // ---------------------------------------------------------------- 불러오기

    private async Task<SqlConnection> OpenAsync()
    {
        // The caller owns the opened connection and disposes it with its using declaration.
        var c = new SqlConnection(_conn);
        await c.OpenAsync();
        return c;
    }

    /// <summary>개월별 설치 건수 — kind='install' 만.</summary>
    private async Task<List<MonthRow>> MonthsAsync(string branchId, int days)
    {
        var rows = new List<MonthRow>();
        try
        {
            using var conn = await OpenAsync();
            // The cutoff uses the database server's clock, and FORMAT groups by calendar month, so
            // the oldest month in the window is usually partial; sorting the yyyy-MM text also
            // sorts it by date.
            using var cmd = new SqlCommand(
                "SELECT FORMAT(at,'yyyy-MM') ym, COUNT(*) c " +
                "FROM branch_event " +
                " WHERE branch_id=@id AND kind='install' AND at >= DATEADD(day,-@d,GETDATE()) " +
                " GROUP BY FORMAT(at,'yyyy-MM') ORDER BY ym", conn);
            cmd.CommandTimeout = 25;
            cmd.Parameters.AddWithValue("@id", branchId);
            cmd.Parameters.AddWithValue("@d", days);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                rows.Add(new MonthRow(r.GetString(0), r.GetInt32(1)));
        }
        catch { /* fail-soft — 빈 그림으로 그린다 */ }
        // A failure part way through reading returns the rows read so far.
        return rows;
    }

    /// <summary>제조사별 설치 비중. target 의 앞머리로 제조사를 묶는다.</summary>
    private async Task<List<VendorRow>> VendorsAsync(string branchId, int days)
    {
        var rows = new List<VendorRow>();
        try
        {
            using var conn = await OpenAsync();
            // CASE branches are tried in order and the first match wins, which is why the longer
            // 3D prefix is tested before the shorter one. A target like "[ABC] x" matches the
            // bracket pattern and SUBSTRING takes the text up to the first ']', giving "ABC";
            // anything not matching a listed prefix lands in '그 밖'.
            using var cmd = new SqlCommand(
                "SELECT v, COUNT(*) c FROM (" +
                "  SELECT CASE" +
                "    WHEN target LIKE N'[[]%]%' THEN SUBSTRING(target, 2, CHARINDEX(']', target) - 2)" +
                "    WHEN target LIKE N'현대%' THEN N'현대자동차순정'" +
                "    WHEN target LIKE N'기아%' THEN N'기아자동차순정'" +
                "    WHEN target LIKE N'제네시스%' THEN N'제네시스순정'" +
                "    WHEN target LIKE N'아이나비3D%' THEN N'아이나비3D'" +
                "    WHEN target LIKE N'아이나비%' THEN N'아이나비2D'" +
                "    WHEN target LIKE N'%GiNi%' OR target LIKE N'%지니%' THEN N'지니'" +
                "    WHEN target LIKE N'쌍용%' THEN N'쌍용자동차(KGM)'" +
                "    ELSE N'그 밖' END v" +
                "    FROM branch_event" +
                "   WHERE branch_id=@id AND kind='install' AND at >= DATEADD(day,-@d,GETDATE())) x" +
                " GROUP BY v ORDER BY COUNT(*) DESC", conn);
            cmd.CommandTimeout = 25;
            cmd.Parameters.AddWithValue("@id", branchId);
            cmd.Parameters.AddWithValue("@d", days);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                rows.Add(new VendorRow(r.IsDBNull(0) ? "그 밖" : r.GetString(0), r.GetInt32(1)));
        }
        catch { }
        return rows;
    }

    /// <summary>고장 묶음 — kind 별 한 덩이를 우리 말 한 줄로.</summary>
    private async Task<List<TroubleRow>> TroublesAsync(string branchId, int days)
    {
        var list = new List<TroubleRow>();
        try
        {
            using var conn = await OpenAsync();
            // Only failed rows (ok=0) of the listed kinds are counted, and rows whose detail
            // matches a NOT LIKE phrase are dropped; a NULL detail makes NOT LIKE unknown, so
            // those rows are dropped too. Counts30Async repeats this kind list and phrase list, so
            // the headline failure total matches these groups only while both lists stay the same.
            // ro, io and sz are sub-counts per kind and one row may add to more than one of them.
            using var cmd = new SqlCommand(
                "SELECT kind, " +
                "  SUM(CASE WHEN detail LIKE N'%read only%' OR detail LIKE N'%읽기 전용%' THEN 1 ELSE 0 END) ro, " +
                "  SUM(CASE WHEN detail LIKE N'%-2147023779%' OR detail LIKE N'%I/O%' THEN 1 ELSE 0 END) io, " +
                "  SUM(CASE WHEN detail LIKE N'%Size Not Supported%' THEN 1 ELSE 0 END) sz, " +
                "  COUNT(*) c " +
                "  FROM branch_event" +
                " WHERE branch_id=@id AND ok=0 AND at >= DATEADD(day,-@d,GETDATE())" +
                "   AND kind IN ('card_format','card_detect','vendor_launch','vendor_login','install'," +
                "                'card_unknown','inavi_device','oem_result','pc_slot_gate','login')" +
                "   AND detail NOT LIKE N'%결과 같아%' AND detail NOT LIKE N'%사라짐%'" +
                "   AND detail NOT LIKE N'%안내를 닫음%' AND detail NOT LIKE N'%다시 고르기%'" +
                "   AND detail NOT LIKE N'%안 고르고 닫음%' AND detail NOT LIKE N'%느림 알림%'" +
                "   AND detail NOT LIKE N'%NPKI%' AND detail NOT LIKE N'%DCIM%'" +
                "   AND detail NOT LIKE N'%AviMaker%' AND detail NOT LIKE N'%AVIMuxer%'" +
                " GROUP BY kind", conn);
            cmd.CommandTimeout = 25;
            cmd.Parameters.AddWithValue("@id", branchId);
            cmd.Parameters.AddWithValue("@d", days);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var kind = r.GetString(0);
                // Each group has at least one row, so the SUMs are never NULL here.
                var ro = r.GetInt32(1); var io = r.GetInt32(2); var sz = r.GetInt32(3); var cnt = r.GetInt32(4);
                list.Add(Describe(kind, cnt, ro, io, sz));
            }
        }
        catch { }
        // Biggest group first, which is the order the screen and Headline read.
        return list.OrderByDescending(x => x.Count).ToList();
    }

    /// <summary>
    /// Maps a kind to a fixed title, cause and remedy; only card_format looks at the sub-counts to
    /// pick its dominant cause.
    /// </summary>
    private static TroubleRow Describe(string kind, int cnt, int ro, int io, int sz)
    {
        switch (kind)
        {
            case "card_format":
                // 메모리 포맷 — 원인이 섞여 있으니 묶음의 우세 원인으로 한 줄을 고른다.
                if (ro >= io && ro > 0) return new TroubleRow("메모리 포맷", cnt,
                    "카드가 읽기전용입니다", "카드 옆 잠금(LOCK) 스위치를 위로 올리고, 그래도 같으면 카드를 바꾸세요.");
                // Reached when read-only did not win: ro=2, io=5 fails the first test and lands
                // here, while ro=3, io=3 stays read-only because ties go to read-only.
                if (io > 0) return new TroubleRow("메모리 포맷", cnt,
                    "카드가 읽기·쓰기 오류를 냅니다", "다른 메모리로 바꿔 보세요. 다른 PC 에서도 같으면 카드 수명이 다한 것입니다.");
                if (sz > 0) return new TroubleRow("메모리 포맷", cnt,
                    "큰 카드를 FAT32 로 만들지 못했습니다", "지금 판은 큰 카드를 exFAT 로 돌립니다 - 맵토리를 최신으로 올리세요.");
                return new TroubleRow("메모리 포맷", cnt, "포맷이 끝나지 않았습니다", "카드를 뽑았다 다시 꽂고 한 번 더 해 보세요.");
            case "card_detect":
                return new TroubleRow("메모리를 못 알아봄", cnt,
                    "대장에서 그 카드의 모델을 못 찾았습니다", "모델명을 검색해 고르면 다음부터 저절로 잡힙니다.");
            case "card_unknown":
                return new TroubleRow("모르는 메모리", cnt,
                    "우리 대장에 없는 카드입니다", "블랙박스·자료용 USB 면 정상입니다. 내비 카드인데 이러면 알려 주세요.");
            case "vendor_launch":
                return new TroubleRow("업데이터 띄우기", cnt,
                    "제조사 프로그램을 못 찾았거나 권한에서 막혔습니다", "환경설정에서 그 프로그램을 설치하고, 권한 창이 뜨면 [예] 를 눌러 주세요.");
            case "vendor_login":
                return new TroubleRow("제조사 로그인", cnt,
                    "제조사 사이트 로그인이 안 됐습니다", "PC 시계가 맞는지 보고, 계속되면 본사로 알려 주세요.");
            case "inavi_device":
                return new TroubleRow("아이나비 기기 선택", cnt,
                    "'내 단말기' 창이 늦게 떴습니다", "계정에 기기가 많으면 느립니다 - 기다리면 됩니다.");
            case "install":
                return new TroubleRow("설치 시작", cnt,
                    "설치로 넘어가지 못했습니다", "카드를 다시 꽂고, 그래도 같으면 본사로 알려 주세요.");
            case "pc_slot_gate":
            // Both kinds share the title "로그인" but stay as separate rows, since the query groups
            // by kind.
            case "login":
                return new TroubleRow("로그인", cnt,
                    "등록되지 않은 PC 에서 로그인했습니다", "매장 PC 가 맞으면 본사에 그 PC 를 열어 달라고 알려 주세요.");
            case "oem_result":
                return new TroubleRow("순정 업데이트", cnt,
                    "순정 업데이터가 끝을 알리지 않았습니다", "받다가 창을 닫으면 이렇게 남습니다 - 다시 받으면 이어집니다.");
            default:
                return new TroubleRow(kind, cnt, "", "");   // fail-soft: 새 kind 는 있는 그대로, 못 밝히는 말로 말하지 않는다
        }
    }

    /// <summary>★ 리더기(USB 자리) 속도 — card_speed 중 느린 포트·허브를 센다.</summary>
    private async Task<ReaderInfo> ReaderAsync(string branchId, int days)
    {
        // An aggregate with no GROUP BY always returns one row; with no matching rows COUNT is 0
        // and the SUMs are NULL, hence the IsDBNull checks.
        try
        {
            using var conn = await OpenAsync();
            using var cmd = new SqlCommand(
                "SELECT COUNT(*) total, " +
                "  SUM(CASE WHEN detail LIKE N'%느린 포트%' THEN 1 ELSE 0 END) slow, " +
                "  SUM(CASE WHEN detail LIKE N'%허브%' THEN 1 ELSE 0 END) hub " +
                "  FROM branch_event" +
                " WHERE branch_id=@id AND kind='card_speed' AND at >= DATEADD(day,-@d,GETDATE())", conn);
            cmd.CommandTimeout = 25;
            cmd.Parameters.AddWithValue("@id", branchId);
            cmd.Parameters.AddWithValue("@d", days);
            using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
            {
                var tot = r.IsDBNull(0) ? 0 : r.GetInt32(0);
                var sl  = r.IsDBNull(1) ? 0 : r.GetInt32(1);
                var hb  = r.IsDBNull(2) ? 0 : r.GetInt32(2);
                // Hub advice wins over slow-port advice when both appear: sl=2, hb=1 gives the hub
                // message.
                var adv = sl == 0 && hb == 0 ? "자리는 괜찮습니다."
                        : hb > 0 ? "USB 허브를 거치고 있습니다 - 본체 뒤 파란 자리에 바로 꽂으면 빨라집니다."
                        : "3.0 리더기인데 느린 자리에 꽂혀 있습니다 - 파란 자리로 옮기면 보통 1.3~1.9배 빨라집니다.";
                // One reading can count toward both SlowPort and ViaHub if its detail matches both
                // phrases.
                return new ReaderInfo(tot, sl, hb, 0, adv);
            }
        }
        catch { }
        // Only reached after an exception; an empty window returns from the query above with zeros
        // and the "자리는 괜찮습니다." advice instead.
        return new ReaderInfo(0, 0, 0, 0, "잰 기록이 없습니다.");
    }

    /// <summary>최근 30일의 설치 건수·막힌 것 건수 — 머리 한 줄용.</summary>
    private async Task<(int Install, int Fail)> Counts30Async(string branchId)
    {
        try
        {
            using var conn = await OpenAsync();
            // The window is fixed at 30 days whatever days LoadAsync was given, and the install
            // sum counts install rows whether or not they succeeded.
            using var cmd = new SqlCommand(
                "SELECT SUM(CASE WHEN kind='install' THEN 1 ELSE 0 END), " +
                "       SUM(CASE WHEN ok=0 AND kind IN ('card_format','card_detect','vendor_launch'," +
                "           'vendor_login','install','card_unknown','inavi_device','oem_result'," +
                "           'pc_slot_gate','login') " +
                "            AND detail NOT LIKE N'%결과 같아%' AND detail NOT LIKE N'%사라짐%' " +
                "            AND detail NOT LIKE N'%안내를 닫음%' AND detail NOT LIKE N'%다시 고르기%' " +
                "            AND detail NOT LIKE N'%안 고르고 닫음%' AND detail NOT LIKE N'%느림 알림%' " +
                "            AND detail NOT LIKE N'%NPKI%' AND detail NOT LIKE N'%DCIM%' " +
                "            AND detail NOT LIKE N'%AviMaker%' AND detail NOT LIKE N'%AVIMuxer%' " +
                "       THEN 1 ELSE 0 END) " +
                "  FROM branch_event WHERE branch_id=@id AND at >= DATEADD(day,-30,GETDATE())", conn);
            cmd.CommandTimeout = 25;
            cmd.Parameters.AddWithValue("@id", branchId);
            using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
                return (r.IsDBNull(0) ? 0 : r.GetInt32(0), r.IsDBNull(1) ? 0 : r.GetInt32(1));
        }
        catch { }
        // On failure both counts are 0, so Headline reports that no installs were recorded.
        return (0, 0);
    }

    /// <summary>한 장에 쓸 것을 함께 불러온다.</summary>
    /// <param name="days">며칠치. 기본 90일.</param>
    public async Task<Report> LoadAsync(string branchId, int days = 90, IProgress<int> progress = null)
    {
        // Each finished query adds 18, giving 18, 36, 54, 72 and 90; the 95 cap keeps the bar
        // below full until the final report of 100.
        int done = 0; void Bump() => progress?.Report(Math.Min(95, ++done * 18));
        // ★ 쿼리 5개를 병렬로 — 각자 SqlConnection 을 따로 연다.
        var tMonths = Task.Run(async () => { var x = await MonthsAsync(branchId, days);     Bump(); return x; });
        var tVendor = Task.Run(async () => { var x = await VendorsAsync(branchId, days);    Bump(); return x; });
        // Troubles and reader readings always cover 30 days to match the headline counts; months
        // and vendors use the caller's days.
        var tTrouble= Task.Run(async () => { var x = await TroublesAsync(branchId, 30);     Bump(); return x; });
        var tReader = Task.Run(async () => { var x = await ReaderAsync(branchId, 30);       Bump(); return x; });
        var tCounts = Task.Run(async () => { var x = await Counts30Async(branchId);         Bump(); return x; });
        // The loaders catch their own exceptions, so WhenAll waits for all five pieces rather than
        // stopping at the first error.
        await Task.WhenAll(tMonths, tVendor, tTrouble, tReader, tCounts);
        progress?.Report(100);
        // All tasks have finished at this point, so Result returns at once without blocking.
        var months = tMonths.Result; var vendors = tVendor.Result;
        var trouble = tTrouble.Result; var reader = tReader.Result;
        var (inst30, fail30) = tCounts.Result;
        return new Report(months, vendors, trouble, reader, inst30, fail30,
            Headline(months, trouble, reader, inst30, fail30));
    }
}
