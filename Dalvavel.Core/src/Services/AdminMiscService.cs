using Microsoft.Data.SqlClient;
namespace Dalvavel.Core.Services;

/// <summary>
/// 어드민 기타 — 기록(로그인 실패·초기화·명의변경 신청) 보기/지우기, 1:1 문의 답변, MAC 차단 명단.
/// scopeAd 가 있으면(대리점 관리자) 그 대리점 지점 것만 본다.
/// </summary>
public class AdminMiscService
{
    const string ConnectionString = "Server=db.example;Database=dalvavel24_tory;User Id=dalvavel24_tory;Password=<password>;TrustServerCertificate=True;Encrypt=False;Connection Timeout=10;";

    readonly string _scopeAd;

    public AdminMiscService(string scopeAd = "")
    {
        _scopeAd = (scopeAd ?? "").Trim();
    }

    public bool IsScoped => _scopeAd.Length > 0;

    string ScopeIds(string col) => IsScoped ? $" AND {col} IN (SELECT id FROM branchplus2 WHERE ISNULL(branch_ad,'') = @__ad)" : "";
    void BindScope(SqlCommand cmd) { if (IsScoped) cmd.Parameters.AddWithValue("@__ad", _scopeAd); }

    // ── 기록 목록 ────────────────────────────────────────

    /// <summary>
    /// 기록 한 종류. Columns 의 첫 칸은 행 번호(idx) — 지울 때 이것으로 고른다.
    /// GroupColumn 이 있으면 "많은 순으로 묶어 보기" 를 쓴다 (묶는 칸은 Columns 의 마지막 칸).
    /// </summary>
    public readonly record struct LogSpec(string Key, string Title, string Icon, string Note,
        (string Header, int Width)[] Columns, string? GroupColumn)
    {
        internal string Table { get; init; }
        internal string DateColumn { get; init; }
        /// <summary>Columns 와 같은 순서의 SELECT 칸.</summary>
        internal string[] Select { get; init; }
        /// <summary>검색어를 찾는 칸.</summary>
        internal string[] SearchIn { get; init; }
        /// <summary>대리점 범위를 거는 지점 아이디 칸.</summary>
        internal string BranchColumn { get; init; }
    }

    public static readonly List<LogSpec> Logs = new()
    {
        new LogSpec("loginfail", "로그인 실패", "🚫", "비밀번호를 틀리거나 막힌 PC 로 들어오려 한 기록입니다. 같은 아이디가 연속 5번 틀리면 잠깁니다.",
            new[] { ("번호", 70), ("일시", 150), ("사유", 200), ("공인 IP", 130), ("내부 IP", 130), ("MAC", 150), ("아이디", 130) }, "login_id")
        {
            Table = "login_fail_log", DateColumn = "at", BranchColumn = "login_id",
            Select = new[] { "idx", "at", "reason", "public_ip", "local_ip", "mac", "login_id" },
            SearchIn = new[] { "reason", "public_ip", "local_ip", "mac", "login_id" },
        },
        new LogSpec("reset", "인증 PC 초기화", "♻️", "인증 PC·IP 를 초기화한 기록입니다 (매장이 스스로 하는 것은 하루 2번까지).",
            new[] { ("번호", 70), ("일시", 150), ("누가", 80), ("IP", 130), ("옛 MAC", 150), ("옛 IP", 130), ("아이디", 130) }, "branch_id")
        {
            Table = "pc_reset_log", DateColumn = "at", BranchColumn = "branch_id",
            Select = new[] { "idx", "at", "CASE WHEN by_admin = 1 THEN N'관리자' ELSE N'매장' END", "ip", "old_mac", "old_ip", "branch_id" },
            SearchIn = new[] { "ip", "old_mac", "old_ip", "branch_id" },
        },
        new LogSpec("request", "명의변경 신청", "📝", "매장이 보낸 명의변경 신청입니다 (wait = 서류 확인 대기).",
            new[] { ("번호", 70), ("일시", 150), ("옛 지점명", 180), ("새 지점명", 180), ("상태", 80), ("아이디", 130) }, null)
        {
            Table = "branch_change_request", DateColumn = "req_at", BranchColumn = "branch_id",
            Select = new[] { "idx", "req_at", "old_name", "new_name", "state", "branch_id" },
            SearchIn = new[] { "old_name", "new_name", "branch_id" },
        },
    };

    /// <summary>기간 고르기 (Days 0 = 전체).</summary>
    public static readonly List<(string Label, int Days)> Periods = new()
    {
        ("최근 7일", 7), ("최근 30일", 30), ("최근 90일", 90), ("전체", 0),
    };

    /// <summary>대리점 계정은 자기 지점 기록(로그인 실패·초기화)만 본다 — 신청함은 본사만.</summary>
    public bool CanSee(LogSpec spec) => !IsScoped || spec.Key != "request";

    /// <summary>MAC 차단 명단은 본사만.</summary>
    public bool CanSeeCut => !IsScoped;

    string LogWhere(LogSpec spec, int days, string key, SqlCommand cmd)
    {
        string w = " WHERE 1=1";
        if (days > 0)
        {
            w += $" AND {spec.DateColumn} >= @since";
            cmd.Parameters.AddWithValue("@since", DateTime.Today.AddDays(-(days - 1)));
        }
        string kw = (key ?? "").Trim();
        if (kw.Length > 0)
        {
            w += " AND (" + string.Join(" OR ", spec.SearchIn.Select(c => c + " LIKE @kw")) + ")";
            cmd.Parameters.AddWithValue("@kw", "%" + kw + "%");
        }
        BindScope(cmd);
        return w + ScopeIds(spec.BranchColumn);
    }

    static string Cell(SqlDataReader r, int i)
    {
        if (r.IsDBNull(i)) return "";
        var v = r.GetValue(i);
        return v is DateTime dt ? dt.ToString("yyyy-MM-dd HH:mm:ss") : (v?.ToString() ?? "").Trim();
    }

    /// <summary>기록 목록 (최신순, max 건까지).</summary>
    public async Task<List<string[]>> ListAsync(LogSpec spec, int days, string key, int max)
    {
        var list = new List<string[]>();
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand { Connection = conn };
        cmd.CommandText = "SELECT " + string.Join(", ", spec.Select) + " FROM " + spec.Table + LogWhere(spec, days, key, cmd) +
                          " ORDER BY " + spec.DateColumn + " DESC, idx DESC";
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync() && list.Count < max)
        {
            var row = new string[spec.Select.Length];
            for (int i = 0; i < row.Length; i++) row[i] = Cell(r, i);
            list.Add(row);
        }
        return list;
    }

    /// <summary>GroupColumn 으로 묶은 (값, 건수, 마지막) — 많은 순.</summary>
    public async Task<List<string[]>> GroupAsync(LogSpec spec, int days, string key, int max)
    {
        var list = new List<string[]>();
        if (spec.GroupColumn is null) return list;
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand { Connection = conn };
        cmd.CommandText = "SELECT " + spec.GroupColumn + ", COUNT(*), MAX(" + spec.DateColumn + ") FROM " + spec.Table +
                          LogWhere(spec, days, key, cmd) + " GROUP BY " + spec.GroupColumn + " ORDER BY COUNT(*) DESC";
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync() && list.Count < max)
        {
            var last = r.IsDBNull(2) ? "" : Convert.ToDateTime(r.GetValue(2)).ToString("yyyy-MM-dd HH:mm:ss");
            list.Add(new[] { Cell(r, 0), Convert.ToInt32(r.GetValue(1)).ToString("N0"), last });
        }
        return list;
    }

    public async Task<int> CountAsync(LogSpec spec, int days, string key)
    {
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand { Connection = conn };
        cmd.CommandText = "SELECT COUNT(*) FROM " + spec.Table + LogWhere(spec, days, key, cmd);
        return Convert.ToInt32(await cmd.ExecuteScalarAsync());
    }

    /// <summary>고른 기록을 지운다 (각 행의 첫 칸 = idx).</summary>
    public async Task<int> DeleteAsync(LogSpec spec, List<string[]> picked)
    {
        var ids = picked.Select(p => p.Length > 0 && int.TryParse(p[0], out var n) ? n : -1).Where(n => n >= 0).Distinct().ToList();
        return await DeleteIdxAsync(spec.Table, "idx", ids, spec.BranchColumn);
    }

    async Task<int> DeleteIdxAsync(string table, string idxColumn, List<int> ids, string branchColumn)
    {
        if (ids.Count == 0) return 0;
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand { Connection = conn };
        var names = new List<string>();
        for (int i = 0; i < ids.Count; i++)
        {
            names.Add("@i" + i);
            cmd.Parameters.AddWithValue("@i" + i, ids[i]);
        }
        BindScope(cmd);
        cmd.CommandText = "DELETE FROM " + table + " WHERE " + idxColumn + " IN (" + string.Join(",", names) + ")" +
                          ScopeIds(branchColumn);
        return await cmd.ExecuteNonQueryAsync();
    }

    // ── 1:1 문의 ────────────────────────────────────────

    public static readonly string[] QaCategories = { "신규신청문의", "프로그램문의", "지도추가요청", "정지요청", "해지요청", "기타문의" };
    public static readonly string[] QaStates = { "접수", "처리중", "완료" };

    /// <summary>사용정지·해지 요청인가.</summary>
    public static bool IsStopRequest(string category) => category == "정지요청" || category == "해지요청";

    /// <summary>접수하면 바로 매장에 보이는 자동 안내 (없으면 null).</summary>
    public static string? AutoAnswerFor(string kind) => kind switch
    {
        "해지요청" => "해지요청이 접수되었습니다. 본사가 확인할 때까지는 그대로 쓰실 수 있습니다.",
        "정지요청" => "정지요청이 접수되었습니다. 본사가 확인할 때까지는 그대로 쓰실 수 있습니다.",
        _ => null,
    };

    public sealed class QaRow
    {
        public int Inx { get; init; }
        public string Date { get; init; } = "";
        public string BranchId { get; init; } = "";
        /// <summary>화면의 아이디 칸 (BranchId 와 같다).</summary>
        public string Id { get; init; } = "";
        public string BranchName { get; init; } = "";
        public string Agency { get; init; } = "";
        public string Category { get; init; } = "";
        public string CellPhone { get; init; } = "";
        public string Phone { get; init; } = "";
        public string Email { get; init; } = "";
        public string Memo { get; init; } = "";
        public string Answer { get; init; } = "";
        public string AnswerAt { get; init; } = "";
        public string AnswerBy { get; init; } = "";
        public string ReadAt { get; init; } = "";
        public string State { get; init; } = "";
    }

    // 2018~2019 옛 웹 폼 기록 — 감추기 기준
    static readonly DateTime OldFormsEnd = new(2020, 1, 1);

    /// <summary>문의 목록 (최신순). hideOld 면 2020년 전 옛 기록을 뺀다. max 0 = 전체.</summary>
    public async Task<List<QaRow>> ListQaAsync(string text, bool hideOld, int max)
    {
        var list = new List<QaRow>();
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        string kw = (text ?? "").Trim();
        using var cmd = new SqlCommand(
            "SELECT q.inx, q.reg_date, q.branch_id, q.branch_name, b.branch_ad, q.category, q.cellphone, q.phone, q.email, q.memo, " +
            "q.answer, q.answer_at, q.answer_by, q.read_at, q.state FROM branch_qna q LEFT JOIN branchplus2 b ON b.id = q.branch_id WHERE 1=1" +
            (hideOld ? " AND q.reg_date >= @old" : "") +
            (kw.Length > 0 ? " AND (q.branch_name LIKE @kw OR q.branch_id LIKE @kw OR q.memo LIKE @kw OR q.cellphone LIKE @kw OR q.phone LIKE @kw OR q.email LIKE @kw OR q.answer LIKE @kw)" : "") +
            (IsScoped ? " AND ISNULL(b.branch_ad,'') = @__ad" : "") +
            " ORDER BY q.reg_date DESC, q.inx DESC", conn);
        cmd.Parameters.AddWithValue("@old", OldFormsEnd);
        cmd.Parameters.AddWithValue("@kw", "%" + kw + "%");
        BindScope(cmd);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync() && (max <= 0 || list.Count < max))
        {
            string id = S(r, 2);
            list.Add(new QaRow
            {
                Inx = Convert.ToInt32(r.GetValue(0)), Date = When(r, 1), BranchId = id, Id = id, BranchName = S(r, 3),
                Agency = S(r, 4), Category = S(r, 5), CellPhone = S(r, 6), Phone = S(r, 7), Email = S(r, 8),
                Memo = S(r, 9), Answer = S(r, 10), AnswerAt = When(r, 11), AnswerBy = S(r, 12), ReadAt = When(r, 13),
                State = S(r, 14).Length > 0 ? S(r, 14) : QaStates[0],
            });
        }
        return list;
    }

    /// <summary>답변 저장 — 완료로 바꾸고 읽음 표시를 지운다.</summary>
    public async Task<bool> SaveQaAnswerAsync(int inx, string text, string myId)
    {
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand(
            "UPDATE branch_qna SET answer=@a, answer_at=GETDATE(), answer_by=@by, read_at=NULL, state=N'완료' WHERE inx=@inx" + ScopeIds("branch_id"), conn);
        cmd.Parameters.AddWithValue("@a", text ?? "");
        cmd.Parameters.AddWithValue("@by", myId ?? "");
        cmd.Parameters.AddWithValue("@inx", inx);
        BindScope(cmd);
        return await cmd.ExecuteNonQueryAsync() > 0;
    }

    public async Task<bool> SetQaStateAsync(int inx, string state)
    {
        if (Array.IndexOf(QaStates, state) < 0) return false;
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand("UPDATE branch_qna SET state=@s WHERE inx=@inx" + ScopeIds("branch_id"), conn);
        // 접수는 빈 값으로 둔다
        cmd.Parameters.AddWithValue("@s", state == QaStates[0] ? "" : state);
        cmd.Parameters.AddWithValue("@inx", inx);
        BindScope(cmd);
        return await cmd.ExecuteNonQueryAsync() > 0;
    }

    public Task<int> DeleteQaAsync(List<int> inxs) => DeleteIdxAsync("branch_qna", "inx", inxs, "branch_id");

    /// <summary>아직 끝나지 않은 해지·정지 요청 — 지점 아이디(없으면 지점명) → "해지" / "정지".</summary>
    public async Task<Dictionary<string, string>> GetCancelRequestKeysAsync()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var conn = new SqlConnection(ConnectionString);
            await conn.OpenAsync();
            using var cmd = new SqlCommand(
                "SELECT q.branch_id, q.branch_name, q.category FROM branch_qna q LEFT JOIN branchplus2 b ON b.id = q.branch_id " +
                "WHERE q.category IN (N'해지요청', N'정지요청') AND ISNULL(q.state,'') <> N'완료'" +
                (IsScoped ? " AND ISNULL(b.branch_ad,'') = @__ad" : "") + " ORDER BY q.reg_date", conn);
            BindScope(cmd);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                string key = S(r, 0).Length > 0 ? S(r, 0) : S(r, 1);
                if (key.Length > 0) map[key] = S(r, 2) == "해지요청" ? "해지" : "정지";
            }
        }
        catch (Exception) { }
        return map;
    }

    // ── MAC 차단 명단 ────────────────────────────────────

    public sealed class CutRow
    {
        public int Idx { get; init; }
        public string Date { get; init; } = "";
        public string Name { get; init; } = "";
        public string Id { get; init; } = "";
        public string Mac { get; init; } = "";
        public string Ip { get; init; } = "";
        public string Etc { get; init; } = "";
    }

    /// <summary>차단 명단 (최신순).</summary>
    public async Task<List<CutRow>> ListCutAsync(string text, int max)
    {
        var list = new List<CutRow>();
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        string kw = (text ?? "").Trim();
        using var cmd = new SqlCommand(
            "SELECT idx, [date], name, id, mac, ip, etc FROM branch_cut" +
            (kw.Length > 0 ? " WHERE name LIKE @kw OR id LIKE @kw OR mac LIKE @kw OR ip LIKE @kw OR etc LIKE @kw" : "") +
            " ORDER BY [date] DESC, idx DESC", conn);
        cmd.Parameters.AddWithValue("@kw", "%" + kw + "%");
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync() && list.Count < max)
            list.Add(new CutRow
            {
                Idx = Convert.ToInt32(r.GetValue(0)), Date = When(r, 1), Name = S(r, 2), Id = S(r, 3),
                Mac = S(r, 4), Ip = S(r, 5), Etc = S(r, 6),
            });
        return list;
    }

    /// <summary>
    /// 차단 추가 — MAC 마다 한 줄(이미 있는 MAC 은 건너뛴다). MAC 없이 아이디만이면 그 한 줄.
    /// 넣은 줄 수를 돌려준다.
    /// </summary>
    public async Task<int> AddCutManyAsync(string name, string id, List<string> macs, string ip, string etc)
    {
        string uid = (id ?? "").Trim();
        var list = macs.Select(m => NormalizeMac(m).Length > 0 ? NormalizeMac(m) : (m ?? "").Trim())
                       .Where(m => m.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (list.Count == 0)
        {
            if (uid.Length == 0) return 0;
            list.Add("");
        }
        int n = 0;
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        foreach (var mac in list)
        {
            using var cmd = new SqlCommand(
                "IF NOT EXISTS (SELECT 1 FROM branch_cut WHERE mac=@mac AND (@mac <> '' OR id=@id)) " +
                "INSERT INTO branch_cut ([date], name, id, mac, ip, etc) VALUES (GETDATE(), @name, @id, @mac, @ip, @etc)", conn);
            cmd.Parameters.AddWithValue("@name", (name ?? "").Trim());
            cmd.Parameters.AddWithValue("@id", uid);
            cmd.Parameters.AddWithValue("@mac", mac);
            cmd.Parameters.AddWithValue("@ip", (ip ?? "").Trim());
            cmd.Parameters.AddWithValue("@etc", (etc ?? "").Trim());
            if (await cmd.ExecuteNonQueryAsync() > 0) n++;
        }
        return n;
    }

    public Task<int> DeleteCutAsync(List<int> idxs) => DeleteIdxAsync("branch_cut", "idx", idxs, "id");

    /// <summary>지점이 쓰는 MAC 하나 — 어디서 찾았나, 몇 지점이 쓰나, 이미 막혔나.</summary>
    public sealed record BranchMac(string Mac, string Source, int SharedWith, bool AlreadyBlocked);

    /// <summary>지점 아이디로 그 지점이 쓴 MAC 을 모은다 (인증 MAC·추가 MAC·PC 등록부·다운 기록).</summary>
    public async Task<(string branchName, List<BranchMac> list)> LookupBranchMacsAsync(string uid)
    {
        var found = new List<(string Mac, string Source)>();
        string name = "";
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using (var cmd = new SqlCommand("SELECT branch_name, branch_mac, branch_mac2 FROM branchplus2 WHERE id=@id", conn))
        {
            cmd.Parameters.AddWithValue("@id", (uid ?? "").Trim());
            using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
            {
                name = S(r, 0);
                found.Add((S(r, 1), "인증 MAC"));
                foreach (var m in S(r, 2).Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)) found.Add((m, "추가 MAC"));
            }
        }
        using (var cmd = new SqlCommand("SELECT DISTINCT mac FROM branch_pc WHERE branch_id=@id AND ISNULL(mac,'') <> ''", conn))
        {
            cmd.Parameters.AddWithValue("@id", (uid ?? "").Trim());
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                foreach (var m in S(r, 0).Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)) found.Add((m, "PC 등록부"));
        }
        using (var cmd = new SqlCommand("SELECT DISTINCT branch_mac FROM branch_monitor_2012 WHERE branch_id=@id AND ISNULL(branch_mac,'') <> ''", conn))
        {
            cmd.Parameters.AddWithValue("@id", (uid ?? "").Trim());
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                foreach (var m in S(r, 0).Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)) found.Add((m, "다운 기록"));
        }

        var list = new List<BranchMac>();
        foreach (var g in found.Select(f => (Mac: NormalizeMac(f.Mac), f.Source)).Where(f => f.Mac.Length > 0).GroupBy(f => f.Mac))
        {
            string mac = g.Key;
            // 같은 MAC 을 쓰는 지점 수 (인증 MAC·다운 기록 어느 쪽이든)
            using var shared = new SqlCommand(
                "SELECT COUNT(*) FROM (SELECT id AS b FROM branchplus2 WHERE branch_mac=@m UNION SELECT branch_id FROM branch_pc WHERE mac=@m " +
                "UNION SELECT branch_id FROM branch_monitor_2012 WHERE branch_mac=@m) x", conn);
            shared.Parameters.AddWithValue("@m", mac);
            int sharedWith = Convert.ToInt32(await shared.ExecuteScalarAsync());
            using var cut = new SqlCommand("SELECT COUNT(*) FROM branch_cut WHERE mac=@m", conn);
            cut.Parameters.AddWithValue("@m", mac);
            bool blocked = Convert.ToInt32(await cut.ExecuteScalarAsync()) > 0;
            list.Add(new BranchMac(mac, string.Join(" · ", g.Select(x => x.Source).Distinct()), Math.Max(1, sharedWith), blocked));
        }
        return (name, list);
    }

    /// <summary>MAC 을 "48-21-0B-33-72-6E" 꼴로. 16진 12자리가 아니면 "".</summary>
    public static string NormalizeMac(string raw)
    {
        var hex = new string((raw ?? "").Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
        string rest = new string((raw ?? "").Where(c => !Uri.IsHexDigit(c) && c != '-' && c != ':' && c != '.' && !char.IsWhiteSpace(c)).ToArray());
        if (hex.Length != 12 || rest.Length > 0) return "";
        return string.Join("-", Enumerable.Range(0, 6).Select(i => hex.Substring(i * 2, 2)));
    }

    // ── 판독 도우미 ──────────────────────────────────────

    static string S(SqlDataReader r, int i) => r.IsDBNull(i) ? "" : (r.GetValue(i)?.ToString() ?? "").Trim();

    static string When(SqlDataReader r, int i)
    {
        if (r.IsDBNull(i)) return "";
        var v = r.GetValue(i);
        return v is DateTime dt ? dt.ToString("yyyy-MM-dd HH:mm") : (v?.ToString() ?? "").Trim();
    }
}
