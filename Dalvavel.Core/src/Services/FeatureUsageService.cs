/*
 * Builds head-office usage tables from `branch_event` rows within a rolling window of the last
 * `days` days, leaving out the branch IDs in `OurIds`. Each public method opens its own connection
 * and runs its queries on it one after another. `MenuAsync` and `KindsAsync` divide shop counts by
 * the number of shops that logged in during the window. `BlackboxAsync` divides by the shops that
 * reached step 1, and `InaviChoiceAsync` divides by the total number of clicks. Labels come from
 * `PrettyMenu` or `KindLabel`, and any unmapped value is shown as it is.
 */
using Microsoft.Data.SqlClient;

namespace Dalvavel.Core.Services;

/// <summary>본사 기능 사용 통계. branch_event 기록을 로그인한 매장 수에 대비해 "누가 뭘 눌렀나"로 보여준다.
/// 우리 관리자 ID와 테스트 매장은 뺀다.</summary>
public sealed class FeatureUsageService
{
    /// <summary>
    /// Every public method creates a new `SqlConnection` from this string and disposes it when the
    /// method returns. Nothing enables MARS, so each connection can have only one open reader at a
    /// time.
    /// </summary>
    private readonly string _connectionString =
        "Server=sql-server.example;Database=dalvavel24_tory;User Id=YOUR_DB_USER;Password=YOUR_DB_PASSWORD;"
        + "TrustServerCertificate=False;Encrypt=False;Connection Timeout=10;";

    /// <summary>한 줄 = (항목, 매장 수, 횟수, 비율).</summary>
    public sealed record Row(string Name, int Shops, int Hits, double Pct, bool Auto = false);

    /// <summary>로그인한 매장 수, 메뉴를 연 매장 수, 메인메뉴 밖의 메뉴를 연 매장 수.</summary>
    public sealed record Totals(int LoginShops, int UsedShops, int HomeOnlyShops);

    /// <summary>매장이 누르지 않아도 저절로 남는 항목.</summary>
    private static readonly HashSet<string> AutoKinds = new()
    {
        "login", "agent_check", "upgrade_voice", "update",
        "notice_ticker", "update_skip", "update_wait", "update_blocked",
        "app_paths", "admin_cmd", "multi_login", "legacy_sweep",
        "vendor_login", "vendor_login_wait", "learn_skip",
    };

    public async Task<(List<Row> Rows, Totals Totals)> MenuAsync(int days)
    {
        var rows = new List<Row>();
        using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync();

        // Counted first on the same open connection. This value is the denominator for every row's
        // `Pct`. When it is 0, each `Pct` becomes 0 and there is no division.
        int login = await LoginShopsAsync(conn, days);

        // A null `target` is folded into '' so that it forms a single group, which `PrettyMenu`
        // then labels as nameless. The rows arrive sorted by distinct shop count, most first.
        using (var cmd = new SqlCommand(
            "SELECT ISNULL(target, '') AS t, COUNT(DISTINCT branch_id) AS shops, COUNT(*) AS hits "
            + "FROM branch_event "
            + "WHERE kind = 'menu_open' AND at >= DATEADD(day, -@d, SYSDATETIME()) "
            + "  AND branch_id NOT IN (" + OurIds + ") "
            + "GROUP BY ISNULL(target, '') ORDER BY COUNT(DISTINCT branch_id) DESC", conn))
        {
            cmd.Parameters.AddWithValue("@d", days);
            // The reader is disposed at the end of this block, before the next command runs. A
            // second command on this connection would fail while the reader was still open.
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // Example: 12 shops out of 48 logged-in shops gives 12 * 100.0 / 48 = 25.0. This
                // query does not require a login event, so nothing keeps `Pct` at or below 100.
                int shops = r.GetInt32(1);
                rows.Add(new Row(
                    PrettyMenu(r.GetString(0)), shops, r.GetInt32(2),
                    login > 0 ? shops * 100.0 / login : 0));
            }
        }

        int used = 0;
        using (var cmd = new SqlCommand(
            "SELECT COUNT(DISTINCT branch_id) FROM branch_event "
            + "WHERE kind = 'menu_open' AND at >= DATEADD(day, -@d, SYSDATETIME()) "
            + "  AND branch_id NOT IN (" + OurIds + ")", conn))
        {
            cmd.Parameters.AddWithValue("@d", days);
            // `COUNT` always returns a row, and the `is int` pattern turns any other result into
            // 0.
            used = (await cmd.ExecuteScalarAsync()) is int n ? n : 0;
        }

        int homeOnly = 0;
        // A null `target` becomes '', which differs from the main-menu label, so those events
        // count here too.
        using (var cmd = new SqlCommand(
            "SELECT COUNT(DISTINCT branch_id) FROM branch_event "
            + "WHERE kind = 'menu_open' AND ISNULL(target, '') <> N'메인메뉴' "
            + "  AND at >= DATEADD(day, -@d, SYSDATETIME()) "
            + "  AND branch_id NOT IN (" + OurIds + ")", conn))
        {
            cmd.Parameters.AddWithValue("@d", days);
            homeOnly = (await cmd.ExecuteScalarAsync()) is int n ? n : 0;
        }

        return (rows, new Totals(login, used, homeOnly));
    }

    /// <summary>메모리 카드 블랙박스 카드를 알아보고 고치는 데까지 어디서 그만두는지.</summary>
    public async Task<List<Row>> BlackboxAsync(int days)
    {
        var rows = new List<Row>();
        using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync();

        // SQL Server checks the `WHEN` branches in order and uses the first match. A detail that
        // starts with the step-1 prefix but also contains the step-4 text is therefore counted as
        // step 4. The `CASE` is written out again in `GROUP BY` because that clause cannot use the
        // `step` alias, so both copies must be changed together. `ORDER BY 1` sorts on the label
        // text, which is why each label begins with its step number.
        const string sql =
            "SELECT CASE "
            + "  WHEN detail LIKE N'블랙박스 영상 목록 열림%'  THEN N'2) 영상 목록을 열어 봄' "
            + "  WHEN detail LIKE N'블랙박스 팝업에서 포맷%'   THEN N'3) 포맷을 고름' "
            + "  WHEN detail LIKE N'%용량복구%'                THEN N'4) 용량 복구 안내' "
            + "  WHEN detail LIKE N'%안내 꺼짐%'               THEN N'5) 안내를 꺼 둠' "
            + "  WHEN detail LIKE N'블랙박스로 보임%'          THEN N'1) 카드를 알아봄(안내 뜸)' "
            + "  ELSE N'그 밖' END AS step, "
            + "COUNT(DISTINCT branch_id) AS shops, COUNT(*) AS hits "
            + "FROM branch_event "
            + "WHERE kind = 'card_unknown' AND detail LIKE N'블랙박스%'  "
            + "  AND at >= DATEADD(day, -@d, SYSDATETIME()) "
            + "  AND branch_id NOT IN (" + OurIds + ") "
            + "GROUP BY CASE "
            + "  WHEN detail LIKE N'블랙박스 영상 목록 열림%'  THEN N'2) 영상 목록을 열어 봄' "
            + "  WHEN detail LIKE N'블랙박스 팝업에서 포맷%'   THEN N'3) 포맷을 고름' "
            + "  WHEN detail LIKE N'%용량복구%'                THEN N'4) 용량 복구 안내' "
            + "  WHEN detail LIKE N'%안내 꺼짐%'               THEN N'5) 안내를 꺼 둠' "
            + "  WHEN detail LIKE N'블랙박스로 보임%'          THEN N'1) 카드를 알아봄(안내 뜸)' "
            + "  ELSE N'그 밖' END ORDER BY 1";

        using var cmd = new SqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@d", days);
        var raw = new List<(string Step, int Shops, int Hits)>();
        using (var r = await cmd.ExecuteReaderAsync())
        {
            while (await r.ReadAsync())
            {
                raw.Add((r.GetString(0), r.GetInt32(1), r.GetInt32(2)));
            }
        }
        // The base is the shop count of the group whose label starts with "1)". Grouping by label
        // gives at most one such row. If there is none, `top` stays 0 and every `Pct` is 0.
        int top = 0;
        foreach (var t in raw)
        {
            if (t.Step.StartsWith("1)"))
            {
                top = t.Shops;
            }
        }
        foreach (var t in raw)
        {
            // Example: 40 shops at step 1 and 10 at step 3 give 10 * 100.0 / 40 = 25.0 for step 3.
            rows.Add(new Row(t.Step, t.Shops, t.Hits, top > 0 ? t.Shops * 100.0 / top : 0));
        }

        return rows;
    }

    /// <summary>아이나비 인식표 없는 카드에서 선택창이 뜨고, 매장이 무엇을 누르나.</summary>
    public async Task<(List<Row> Rows, int LoginShops)> InaviChoiceAsync(int days)
    {
        var raw = new List<(string Name, int Shops, int Hits)>();
        using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync();

        // Returned to the caller alongside the rows but not used in any percentage here.
        int login = await LoginShopsAsync(conn, days);

        // Rows are grouped by the raw `detail` text, with null folded into '', and sorted by click
        // count, most first. No label mapping is applied.
        using (var cmd = new SqlCommand(
            "SELECT ISNULL(detail, '') AS d, COUNT(DISTINCT branch_id) AS shops, COUNT(*) AS hits "
            + "FROM branch_event WHERE kind = 'eol_choice' AND at >= DATEADD(day, -@d, SYSDATETIME()) "
            + "  AND branch_id NOT IN (" + OurIds + ") "
            + "GROUP BY ISNULL(detail, '') ORDER BY COUNT(*) DESC", conn))
        {
            cmd.Parameters.AddWithValue("@d", days);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                raw.Add((r.GetString(0), r.GetInt32(1), r.GetInt32(2)));
            }
        }

        // The base is the sum of clicks over all choices. Example: 30 of 120 clicks gives 25.0, so
        // the `Pct` values add up to about 100.
        int total = 0;
        foreach (var t in raw)
        {
            total += t.Hits;
        }
        var rows = new List<Row>();
        foreach (var t in raw)
        {
            rows.Add(new Row(t.Name, t.Shops, t.Hits, total > 0 ? t.Hits * 100.0 / total : 0));
        }

        return (rows, login);
    }

    /// <summary>기록 종류별 매장 수와 횟수.</summary>
    public async Task<List<Row>> KindsAsync(int days)
    {
        var rows = new List<Row>();
        using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync();

        int login = await LoginShopsAsync(conn, days);

        // Every kind is included, automatic ones too. The login row itself comes out at 100,
        // because its shop count is exactly `login`.
        using var cmd = new SqlCommand(
            "SELECT kind, COUNT(DISTINCT branch_id) AS shops, COUNT(*) AS hits "
            + "FROM branch_event "
            + "WHERE at >= DATEADD(day, -@d, SYSDATETIME()) "
            + "  AND branch_id NOT IN (" + OurIds + ") "
            + "GROUP BY kind ORDER BY COUNT(DISTINCT branch_id) DESC", conn);
        cmd.Parameters.AddWithValue("@d", days);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // Kept raw so that it can be checked against `AutoKinds` after `KindLabel` has
            // produced the display name.
            string kind = r.GetString(0);
            int shops = r.GetInt32(1);
            rows.Add(new Row(
                KindLabel(kind), shops, r.GetInt32(2),
                login > 0 ? shops * 100.0 / login : 0,
                AutoKinds.Contains(kind)));
        }
        return rows;
    }

    /// <summary>우리 관리자 ID와 테스트 매장. 매장을 집계하는 표에서 뺀다.</summary>
    private const string OurIds = "'master','master1','master2','master3','dalvavel01','dalvavel02','dalvavel03','staff99'";

    /// <summary>
    /// Uses the caller's already open connection and leaves it open. It must run while no reader is
    /// open on that connection, so each caller runs it before its first reader. Returns 0 if the
    /// count is not an `int`.
    /// </summary>
    private static async Task<int> LoginShopsAsync(SqlConnection conn, int days)
    {
        using var cmd = new SqlCommand(
            "SELECT COUNT(DISTINCT branch_id) FROM branch_event "
            + "WHERE kind = 'login' AND at >= DATEADD(day, -@d, SYSDATETIME()) "
            + "  AND branch_id NOT IN (" + OurIds + ")", conn);
        cmd.Parameters.AddWithValue("@d", days);
        return (await cmd.ExecuteScalarAsync()) is int n ? n : 0;
    }

    /// <summary>menu_open의 target을 보기 좋은 이름으로 바꾼다.</summary>
    private static string PrettyMenu(string raw) => raw switch
    {
        "btnNavReport" => "다운로드 통계",
        "11문의" => "1:1 문의",
        "" => "(이름 없음)",
        _ => raw,
    };

    /// <summary>
    /// Maps stored kind codes to display labels. Any code not listed is returned unchanged, so a
    /// new kind still shows up, under its raw name.
    /// </summary>
    private static string KindLabel(string kind) => kind switch
    {
        "login" => "로그인",
        "install" => "지도 설치",
        "search_fail" => "모델 검색 0건",
        "card_detect" => "메모리 카드 인식",
        "update" => "앱 자동 업데이트",
        "remote" => "원격지원",
        "legacy_sweep" => "구버전 흔적 정리",
        "admin_cmd" => "본사 명령 받음",
        "vendor_login" => "제조사 로그인",
        "vendor_login_wait" => "제조사 로그인 - 매장이 누를 차례",
        "tmap_auto" => "T맵 오토",
        "learn_skip" => "카드 학습 건너뜀",
        "inavi3d_reg" => "아이나비3D 기기 등록",
        "inavi3d_hint" => "아이나비3D 안내 말풍선",
        "update_skip" => "업데이트 미룸",
        "agent_check" => "상주 도우미 판 점검",
        "inavi_device" => "아이나비 기기 선택",
        "inavi_photos" => "아이나비 제품사진 채움",
        "eol_choice" => "아이나비 선택창",
        "inavi_no_uid" => "아이나비 인식표 없는 카드",
        "card_unknown" => "모르는 카드 안내",
        "gini_no_ver" => "지니 버전파일 없는 카드",
        "fine_no_photo" => "파인 사진파일 없는 카드",
        "eol_map" => "종료모델 지도 넣기",
        "updater_missing" => "제조사 업데이터 없음",
        "download_room" => "받는 자리 바꾸기",
        "app_paths" => "설치 경로 알림",
        "upgrade_voice" => "업그레이드 음성 안내",
        "saferoad" => "안전운행 구간 넣기",
        "telenav_prefetch" => "텔레나브 미리 받기",
        "gini_bin" => "지니 빈파일 넣기",
        "notice_ack" => "공지 확인 누름",
        "notice_ticker" => "공지 띠",
        "signup_form" => "신규 신청서",
        "menu_open" => "상단 메뉴",
        "blackbox_play" => "블랙박스 영상 보기",
        "bb_tracks" => "블랙박스 2채널 가르기",
        "bb_report" => "블랙박스 제보",
        "email_setup" => "이메일 설정",
        "multi_login" => "여러 곳 동시 로그인",
        "update_blocked" => "업데이트 막힘",
        "update_wait" => "업데이트 기다림",
        _ => kind,
    };
}
