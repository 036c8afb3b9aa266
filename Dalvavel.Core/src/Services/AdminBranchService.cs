using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
namespace Dalvavel.Core.Services;

/// <summary>
/// 지점 관리(어드민) — branchplus2 와 변경 이력·해지 보관함, 접속·설치 기록.
/// scopeAd 가 있으면(대리점 관리자) 그 대리점(branch_ad) 지점만 보고 바꾼다.
/// </summary>
public class AdminBranchService
{
    const string ConnectionString = "Server=db.example;Database=dalvavel24_tory;User Id=dalvavel24_tory;Password=<password>;TrustServerCertificate=True;Encrypt=False;Connection Timeout=10;";

    /// <summary>권한 변경 결과.</summary>
    public enum GrantResult { Ok, LastSuperadmin, NotAllowed, Failed }

    /// <summary>소속(branch_ad) — 저장값, 보이는 이름.</summary>
    public static readonly (string Id, string Name)[] Channels =
    {
        ("navi", "본사 직영"),
        ("naviro", "네비로"),
        ("speedup", "스피드업"),
        ("dain", "다인"),
    };

    /// <summary>결제 방식(cms).</summary>
    public static readonly string[] CmsMethods = { "cms정상", "현금", "미확정" };

    /// <summary>안내성 공지 표식 — 붙어 있으면 매장에 하루 한 번만 보여 준다.</summary>
    const string NoticeMark = "[안내]";

    /// <summary>개별 공지 자주 쓰는 문구.</summary>
    public static readonly (string Label, string Text)[] NoticePresets =
    {
        ("미납 안내", "이용료가 미납되었습니다. 확인 후 입금 부탁드립니다. 문의 010-1234-5678"),
        ("자동이체", "[안내] 자동이체 신청서가 아직 접수되지 않았습니다. 신청서를 보내 주세요."),
        ("정지 예정", "이용료 미납으로 곧 사용이 정지됩니다. 문의 010-1234-5678"),
        ("업데이트", "[안내] 새 버전이 나왔습니다. 프로그램을 껐다 켜 주세요."),
        ("연락 요청", "[안내] 본사로 연락 부탁드립니다. 010-1234-5678"),
    };

    readonly string _scopeAd;
    readonly string _myId;

    public AdminBranchService(string scopeAd = "", string myId = "")
    {
        _scopeAd = (scopeAd ?? "").Trim();
        _myId = (myId ?? "").Trim();
    }

    /// <summary>개별 대리점 계정인가 (본사가 아니다).</summary>
    public bool IsScoped => _scopeAd.Length > 0;

    // 범위(대리점)가 있으면 branch_ad 가 같은 지점만.
    string ScopeAnd(string col = "b.branch_ad") => IsScoped ? $" AND ISNULL({col},'') = @__ad" : "";
    string ScopeIds(string col) => IsScoped ? $" AND {col} IN (SELECT id FROM branchplus2 WHERE ISNULL(branch_ad,'') = @__ad)" : "";
    void BindScope(SqlCommand cmd) { if (IsScoped) cmd.Parameters.AddWithValue("@__ad", _scopeAd); }

    // ── 목록 ──────────────────────────────────────────

    /// <summary>목록 한 줄 (branchplus2).</summary>
    public sealed class BranchRow
    {
        public string Id { get; init; } = "";
        public string BranchName { get; init; } = "";
        public string RegDate { get; init; } = "";
        public string President { get; init; } = "";
        public string CellPhone { get; init; } = "";
        public string Phone { get; init; } = "";
        public string OnOff { get; init; } = "";
        public string Grant { get; init; } = "";
        public string RegisteredMac { get; init; } = "";
        public string RegisteredIp { get; init; } = "";
        public string Version { get; init; } = "";
        public string PayMethod { get; init; } = "";
        public string MonthlyFee { get; init; } = "";
        public int DueMonths { get; init; }
        public string DueNote { get; init; } = "";
        public string Info { get; init; } = "";
        public bool HasNotice { get; init; }
        public bool HasPasswordHash { get; init; }
        public bool IsPendingApproval { get; init; }
        public bool IsCmsPending { get; init; }
        public string Addr { get; init; } = "";
        public string BizNo { get; init; } = "";
        public string Email { get; init; } = "";
        /// <summary>명의변경 신청이 접수돼 서류 확인을 기다린다 (branch_change_request 'wait').</summary>
        public bool OwnershipPending { get; init; }
    }

    const string RowColumns =
        "b.id, b.branch_name, b.regdate, b.branch_president, b.branch_cellphone, b.branch_phone, b.onoff, " +
        "b.branch_grant, b.branch_mac, b.branch_ip2, b.branch_ver, b.cms, b.cms_info, b.due_months, b.due_note, " +
        "b.branch_info, b.pass_hash, b.signup_state, b.branch_addr, b.branch_bizno, b.branch_email, " +
        "(SELECT COUNT(*) FROM branch_change_request q WHERE q.branch_id = b.id AND q.state = 'wait')";

    static BranchRow ReadRow(SqlDataReader r)
    {
        string onoff = Str(r, 6), info = Str(r, 15), state = Str(r, 17);
        return new BranchRow
        {
            Id = Str(r, 0), BranchName = Str(r, 1), RegDate = DateText(r, 2), President = Str(r, 3),
            CellPhone = Str(r, 4), Phone = Str(r, 5), OnOff = onoff, Grant = Str(r, 7),
            RegisteredMac = Str(r, 8), RegisteredIp = Str(r, 9), Version = Str(r, 10),
            PayMethod = Str(r, 11), MonthlyFee = Str(r, 12),
            DueMonths = r.IsDBNull(13) ? 0 : Convert.ToInt32(r.GetValue(13)), DueNote = Str(r, 14),
            Info = info,
            // BranchAccount.HasNotice 와 같은 규칙: onoff 'info' + 비어 있지 않고 "0" 이 아닌 글
            HasNotice = onoff.Equals("info", StringComparison.OrdinalIgnoreCase) && info.Length > 0 && info != "0",
            HasPasswordHash = Str(r, 16).Length > 0,
            IsPendingApproval = state.Equals("wait", StringComparison.OrdinalIgnoreCase),
            IsCmsPending = state.Equals("cms", StringComparison.OrdinalIgnoreCase),
            Addr = Str(r, 18), BizNo = Str(r, 19), Email = Str(r, 20),
            OwnershipPending = !r.IsDBNull(21) && Convert.ToInt32(r.GetValue(21)) > 0,
        };
    }

    async Task<List<BranchRow>> ListWhereAsync(string where, Action<SqlCommand>? bind, int max, string order = " ORDER BY b.regdate DESC, b.id")
    {
        var list = new List<BranchRow>();
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand("SELECT " + RowColumns + " FROM branchplus2 b WHERE 1=1" + where + ScopeAnd() + order, conn);
        BindScope(cmd);
        bind?.Invoke(cmd);
        using var r = await cmd.ExecuteReaderAsync();
        // max 0 = 제한 없음
        while (await r.ReadAsync() && (max <= 0 || list.Count < max))
            list.Add(ReadRow(r));
        return list;
    }

    /// <summary>
    /// 검색. fieldKey 가 "" 면 아이디·지점명·대표자·연락처, 아니면 그 칸(또는 __로 시작하는 특수 칸).
    /// limit 0 = 전체. 검색어가 없으면 limit 만큼 최근 가입순(limit 0 이면 빈 목록).
    /// </summary>
    public async Task<List<BranchRow>> SearchAsync(string keyword, int limit, string fieldKey = "")
    {
        string kw = (keyword ?? "").Trim();
        string key = fieldKey ?? "";
        if (kw.Length == 0)
            return limit <= 0 ? new List<BranchRow>() : await ListWhereAsync("", null, limit);

        // 전화·MAC 은 구분 기호를 빼고 견준다
        string digits = new string(kw.Where(char.IsDigit).ToArray());
        string alnum = new string(kw.Where(char.IsLetterOrDigit).ToArray());
        string where;
        Func<BranchRow, bool>? keep = null;
        switch (key)
        {
            case "":
                where = " AND (b.id LIKE @kw OR b.branch_name LIKE @kw OR b.branch_president LIKE @kw" +
                        " OR REPLACE(ISNULL(b.branch_cellphone,''),'-','') LIKE @tel OR REPLACE(ISNULL(b.branch_phone,''),'-','') LIKE @tel)";
                break;
            case "__tel":
                where = " AND (REPLACE(ISNULL(b.branch_cellphone,''),'-','') LIKE @tel OR REPLACE(ISNULL(b.branch_phone,''),'-','') LIKE @tel)";
                break;
            case "__mac":
                where = " AND REPLACE(REPLACE(ISNULL(b.branch_mac,''),'-',''),':','') LIKE @mac";
                break;
            case "__grant":
                where = " AND b.branch_grant LIKE @kw";
                break;
            case "__state":
                if (kw.Contains("승인")) where = " AND b.signup_state = 'wait'";
                else if (kw.Contains("자동") || kw.Contains("미신청")) where = " AND b.signup_state = 'cms'";
                else if (kw.Contains("정지")) where = " AND b.onoff = 'off'";
                else where = " AND ISNULL(b.onoff,'') <> 'off' AND ISNULL(b.signup_state,'') NOT IN ('wait','cms')";
                break;
            case "__due":
                // 숫자면 그 개월수 이상, 아니면 미수 전체
                where = int.TryParse(kw, out var months) && months > 0 ? " AND b.due_months >= @due" : " AND b.due_months > 0";
                break;
            case "__hash":
                where = "";
                bool wantHash = !kw.Contains("평문");
                keep = b => b.HasPasswordHash == wantHash;
                break;
            default:
                // 칸 이름은 화면의 목록에서만 온다 — 모르는 칸이면 찾지 않는다
                if (!SearchColumns.Contains(key)) return new List<BranchRow>();
                where = $" AND b.{key} LIKE @kw";
                break;
        }
        var rows = await ListWhereAsync(where, cmd =>
        {
            cmd.Parameters.AddWithValue("@kw", "%" + kw + "%");
            cmd.Parameters.AddWithValue("@tel", "%" + (digits.Length > 0 ? digits : kw) + "%");
            cmd.Parameters.AddWithValue("@mac", "%" + alnum + "%");
            cmd.Parameters.AddWithValue("@due", int.TryParse(kw, out var m) ? m : 0);
        }, keep is null ? limit : 0);
        if (keep is not null) rows = rows.Where(keep).Take(limit <= 0 ? int.MaxValue : limit).ToList();
        return rows;
    }

    static readonly HashSet<string> SearchColumns = new(StringComparer.Ordinal)
    {
        "id", "branch_name", "branch_president", "branch_ip2", "branch_ver", "cms", "cms_info", "branch_info", "branch_addr", "branch_ad",
    };

    /// <summary>정지중 (가입 대기는 빼고).</summary>
    public Task<List<BranchRow>> GetStoppedAsync() =>
        ListWhereAsync(" AND b.onoff = 'off' AND ISNULL(b.signup_state,'') <> 'wait'", null, 0);

    /// <summary>개별 공지가 걸린 지점.</summary>
    public Task<List<BranchRow>> GetNoticedAsync() =>
        ListWhereAsync(" AND b.onoff = 'info'", null, 0);

    /// <summary>가입 승인 대기 (signup_state 'wait').</summary>
    public Task<List<BranchRow>> GetPendingApprovalAsync(int max = 0) =>
        ListWhereAsync(" AND b.signup_state = 'wait'", null, max);

    /// <summary>승인됐지만 자동이체 미신청 (signup_state 'cms').</summary>
    public Task<List<BranchRow>> GetCmsPendingAsync(int max = 0) =>
        ListWhereAsync(" AND b.signup_state = 'cms'", null, max);

    /// <summary>이번 달(monthsBack 0) 또는 n달 전 가입.</summary>
    public Task<List<BranchRow>> GetJoinedThisMonthAsync(int monthsBack)
    {
        var first = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-monthsBack);
        return ListWhereAsync(" AND b.regdate >= @from AND b.regdate < @to", cmd =>
        {
            cmd.Parameters.AddWithValue("@from", first);
            cmd.Parameters.AddWithValue("@to", first.AddMonths(1));
        }, 0);
    }

    // ── 접속·설치 현황 ───────────────────────────────────

    /// <summary>오늘 받아 간 지도 수(install 성공) — 지점 아이디로.</summary>
    public async Task<Dictionary<string, int>> TodayInstallCountsAsync()
    {
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var conn = new SqlConnection(ConnectionString);
            await conn.OpenAsync();
            using var cmd = new SqlCommand(
                "SELECT branch_id, COUNT(*) FROM branch_event WHERE kind = 'install' AND ok = 1 AND at >= @today" +
                ScopeIds("branch_id") + " GROUP BY branch_id", conn);
            cmd.Parameters.AddWithValue("@today", DateTime.Today);
            BindScope(cmd);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) map[Str(r, 0)] = Convert.ToInt32(r.GetValue(1));
        }
        catch (Exception) { /* 표시만 */ }
        return map;
    }

    /// <summary>최근 N일 PC 대수·사설망 섞임.</summary>
    public sealed class PcUsage
    {
        public int Count { get; init; }
        /// <summary>PC 들이 서로 다른 IP 로 들어왔다.</summary>
        public bool MixedNetwork { get; init; }
        public string Detail { get; init; } = "";
    }

    sealed record PcSeen(string BranchId, string Guid, string Host, string Ip, string Ver, DateTime LastSeen);

    async Task<List<PcSeen>> PcsSeenAsync(DateTime since)
    {
        var list = new List<PcSeen>();
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand(
            "SELECT branch_id, pc_guid, host_name, ip_addr, app_ver, last_seen FROM branch_presence_pc WHERE last_seen >= @since" +
            ScopeIds("branch_id") + " ORDER BY last_seen DESC", conn);
        cmd.Parameters.AddWithValue("@since", since);
        BindScope(cmd);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new PcSeen(Str(r, 0), Str(r, 1), Str(r, 2), Str(r, 3), Str(r, 4), Convert.ToDateTime(r.GetValue(5))));
        return list;
    }

    public async Task<Dictionary<string, PcUsage>> PcUsageAsync(int days)
    {
        var map = new Dictionary<string, PcUsage>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var g in (await PcsSeenAsync(DateTime.Now.AddDays(-days))).GroupBy(p => p.BranchId, StringComparer.OrdinalIgnoreCase))
            {
                var pcs = g.ToList();
                map[g.Key] = new PcUsage
                {
                    Count = pcs.Count,
                    MixedNetwork = pcs.Select(p => p.Ip).Where(ip => ip.Length > 0).Distinct().Count() > 1,
                    Detail = string.Join("\n", pcs.Select(p => $"{p.Host}  ·  {p.Ip}  ·  {p.LastSeen:MM-dd HH:mm}")),
                };
            }
        }
        catch (Exception) { }
        return map;
    }

    /// <summary>지금 켜진 PC 수(pcs)와 그 지점에 알려진 PC 전체(branches).</summary>
    public async Task<Dictionary<string, (int pcs, int branches)>> LivePcCountAsync()
    {
        var map = new Dictionary<string, (int pcs, int branches)>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var liveSince = DateTime.Now.AddMinutes(-PresenceService.OnlineMinutes);
            foreach (var g in (await PcsSeenAsync(new DateTime(2000, 1, 1))).GroupBy(p => p.BranchId, StringComparer.OrdinalIgnoreCase))
            {
                int live = g.Count(p => p.LastSeen >= liveSince);
                if (live > 0) map[g.Key] = (live, g.Count());
            }
        }
        catch (Exception) { }
        return map;
    }

    /// <summary>맵토리는 꺼져 있고 도우미(agent_check)만 최근 10분 안에 기록을 남긴 PC 수.</summary>
    public async Task<Dictionary<string, int>> AgentOnlyPcCountAsync()
    {
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var conn = new SqlConnection(ConnectionString);
            await conn.OpenAsync();
            using var cmd = new SqlCommand(
                "SELECT e.branch_id, COUNT(DISTINCT e.pc_guid) FROM branch_event e " +
                " WHERE e.kind = 'agent_check' AND e.at >= @since AND ISNULL(e.pc_guid,'') <> ''" +
                "   AND NOT EXISTS (SELECT 1 FROM branch_presence_pc p WHERE p.branch_id = e.branch_id AND p.pc_guid = e.pc_guid AND p.last_seen >= @live)" +
                ScopeIds("e.branch_id") + " GROUP BY e.branch_id", conn);
            cmd.Parameters.AddWithValue("@since", DateTime.Now.AddMinutes(-10));
            cmd.Parameters.AddWithValue("@live", DateTime.Now.AddMinutes(-PresenceService.OnlineMinutes));
            BindScope(cmd);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) map[Str(r, 0)] = Convert.ToInt32(r.GetValue(1));
        }
        catch (Exception) { }
        return map;
    }

    /// <summary>최근 N시간 업데이트를 못 받은 지점 — 마지막 실패 사유.</summary>
    public async Task<Dictionary<string, string>> UpdateBlockedReasonsAsync(int hours)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var conn = new SqlConnection(ConnectionString);
            await conn.OpenAsync();
            using var cmd = new SqlCommand(
                "SELECT branch_id, detail, target FROM branch_event WHERE kind = 'update' AND ok = 0 AND at >= @since" +
                ScopeIds("branch_id") + " ORDER BY at DESC", conn);
            cmd.Parameters.AddWithValue("@since", DateTime.Now.AddHours(-hours));
            BindScope(cmd);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                string id = Str(r, 0);
                // 최신 것 하나만 (최신순으로 읽는다)
                if (!map.ContainsKey(id)) map[id] = Str(r, 1).Length > 0 ? Str(r, 1) : Str(r, 2);
            }
        }
        catch (Exception) { }
        return map;
    }

    /// <summary>켜진 PC 중 옛 판을 쓰는 것.</summary>
    public sealed class BehindPcs
    {
        public string LowVer { get; init; } = "";
        public int Behind { get; init; }
        public int Live { get; init; }
        public string Why { get; init; } = "";
        public string Tip { get; init; } = "";
    }

    /// <summary>켜진 PC 를 가장 높은 판과 견줘, 낮은 판이 있는 지점. Why = 최근 N일 업데이트 실패 사유.</summary>
    public async Task<Dictionary<string, BehindPcs>> BehindPcsAsync(int days)
    {
        var map = new Dictionary<string, BehindPcs>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var live = (await PcsSeenAsync(DateTime.Now.AddMinutes(-PresenceService.OnlineMinutes)))
                       .Where(p => ParseVer(p.Ver) is not null).ToList();
            if (live.Count == 0) return map;
            var top = live.Max(p => ParseVer(p.Ver)!);
            var why = await UpdateBlockedReasonsAsync(days * 24);
            foreach (var g in live.GroupBy(p => p.BranchId, StringComparer.OrdinalIgnoreCase))
            {
                var behind = g.Where(p => ParseVer(p.Ver)! < top).ToList();
                if (behind.Count == 0) continue;
                map[g.Key] = new BehindPcs
                {
                    LowVer = behind.OrderBy(p => ParseVer(p.Ver)).First().Ver,
                    Behind = behind.Count,
                    Live = g.Count(),
                    Why = why.TryGetValue(g.Key, out var w) ? w : "업데이트 기록 없음",
                    Tip = $"v{top} 보다 낮은 PC\n" + string.Join("\n", behind.Select(p => $"{p.Host}  ·  v{p.Ver}")),
                };
            }
        }
        catch (Exception) { }
        return map;
    }

    static Version? ParseVer(string v) => Version.TryParse((v ?? "").Trim().TrimStart('v', 'V'), out var x) ? x : null;

    /// <summary>판별로 센 켜진 PC (많은 판 먼저).</summary>
    public sealed record LiveVersion(string Ver, int Pcs, int Branches);

    public async Task<List<LiveVersion>> LiveVersionsAsync()
    {
        var live = await PcsSeenAsync(DateTime.Now.AddMinutes(-PresenceService.OnlineMinutes));
        return live.Where(p => p.Ver.Length > 0)
                   .GroupBy(p => p.Ver)
                   .Select(g => new LiveVersion(g.Key, g.Count(), g.Select(p => p.BranchId).Distinct(StringComparer.OrdinalIgnoreCase).Count()))
                   .OrderByDescending(v => v.Pcs).ToList();
    }

    // ── 상세·수정 ────────────────────────────────────────

    /// <summary>정보 수정 창의 값 (모두 글).</summary>
    public sealed record BranchDetail
    {
        public string Id { get; init; } = "";
        public string BranchName { get; init; } = "";
        public string President { get; init; } = "";
        public string Phone { get; init; } = "";
        public string CellPhone { get; init; } = "";
        public string Email { get; init; } = "";
        public string Address { get; init; } = "";
        public string BusinessNumber { get; init; } = "";
        public string BusinessType { get; init; } = "";
        public string BirthDate { get; init; } = "";
        public string BankAccount { get; init; } = "";
        public string RegDate { get; init; } = "";
        public string Channel { get; init; } = "";
        public string Cms { get; init; } = "";
        public string MonthlyFee { get; init; } = "";
        public string DueMonths { get; init; } = "";
        public string DueNote { get; init; } = "";
    }

    public async Task<BranchDetail?> GetDetailAsync(string id)
    {
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand(
            "SELECT b.id, b.branch_name, b.branch_president, b.branch_phone, b.branch_cellphone, b.branch_email, b.branch_addr, " +
            "b.branch_bizno, b.branch_biztype, b.branch_birth, b.branch_account, b.regdate, b.branch_ad, b.cms, b.cms_info, " +
            "b.due_months, b.due_note FROM branchplus2 b WHERE b.id = @id" + ScopeAnd(), conn);
        cmd.Parameters.AddWithValue("@id", id ?? "");
        BindScope(cmd);
        using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return null;
        return new BranchDetail
        {
            Id = Str(r, 0), BranchName = Str(r, 1), President = Str(r, 2), Phone = Str(r, 3), CellPhone = Str(r, 4),
            Email = Str(r, 5), Address = Str(r, 6), BusinessNumber = Str(r, 7), BusinessType = Str(r, 8),
            BirthDate = Str(r, 9), BankAccount = Str(r, 10), RegDate = DateText(r, 11), Channel = Str(r, 12),
            Cms = Str(r, 13), MonthlyFee = Str(r, 14), DueMonths = Str(r, 15), DueNote = Str(r, 16),
        };
    }

    /// <summary>정보 저장 — 바뀌기 전 값은 branch_history 에 남긴다. 대리점 계정은 소속을 바꾸지 못한다.</summary>
    public async Task<bool> UpdateDetailAsync(BranchDetail d)
    {
        var old = await GetDetailAsync(d.Id);
        if (old is null) return false;
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand(
            "UPDATE branchplus2 SET branch_name=@name, branch_president=@pres, branch_phone=@phone, branch_cellphone=@cell, " +
            "branch_email=@email, branch_addr=@addr, branch_bizno=@biz, branch_biztype=@btype, branch_birth=@birth, " +
            "branch_account=@acct, regdate=@reg, cms=@cms, cms_info=@fee, due_months=@dm, due_note=@dn" +
            (IsScoped ? "" : ", branch_ad=@ad") + " WHERE id=@id" + ScopeAnd("branch_ad"), conn);
        cmd.Parameters.AddWithValue("@name", d.BranchName.Trim());
        cmd.Parameters.AddWithValue("@pres", d.President.Trim());
        cmd.Parameters.AddWithValue("@phone", d.Phone.Trim());
        cmd.Parameters.AddWithValue("@cell", d.CellPhone.Trim());
        cmd.Parameters.AddWithValue("@email", d.Email.Trim());
        cmd.Parameters.AddWithValue("@addr", d.Address.Trim());
        cmd.Parameters.AddWithValue("@biz", d.BusinessNumber.Trim());
        cmd.Parameters.AddWithValue("@btype", d.BusinessType.Trim());
        cmd.Parameters.AddWithValue("@birth", d.BirthDate.Trim());
        cmd.Parameters.AddWithValue("@acct", d.BankAccount.Trim());
        cmd.Parameters.AddWithValue("@reg", DateTime.TryParse(d.RegDate.Trim(), out var reg) ? reg : (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@cms", d.Cms.Trim());
        cmd.Parameters.AddWithValue("@fee", d.MonthlyFee.Trim());
        cmd.Parameters.AddWithValue("@dm", int.TryParse(d.DueMonths.Trim(), out var dm) ? dm : 0);
        cmd.Parameters.AddWithValue("@dn", d.DueNote.Trim());
        cmd.Parameters.AddWithValue("@ad", d.Channel.Trim());
        cmd.Parameters.AddWithValue("@id", d.Id);
        BindScope(cmd);
        if (await cmd.ExecuteNonQueryAsync() == 0) return false;

        // 이력 칸이 하나라도 바뀌었으면 옛 모습을 남긴다
        var changes = new List<string>();
        void diff(string label, string a, string b) { if (a.Trim() != b.Trim()) changes.Add(label); }
        diff("지점명", old.BranchName, d.BranchName); diff("대표자", old.President, d.President);
        diff("사업자번호", old.BusinessNumber, d.BusinessNumber); diff("휴대폰", old.CellPhone, d.CellPhone);
        diff("전화", old.Phone, d.Phone); diff("이메일", old.Email, d.Email); diff("주소", old.Address, d.Address);
        diff("계좌", old.BankAccount, d.BankAccount); diff("업태/종목", old.BusinessType, d.BusinessType);
        diff("생년월일", old.BirthDate, d.BirthDate);
        if (changes.Count > 0)
            await AddHistoryAsync(conn, d.Id, "정보수정", string.Join(", ", changes) + " 수정 (" + _myId + ")", old, d.BranchName, d.President, d.BusinessNumber);
        return true;
    }

    static async Task AddHistoryAsync(SqlConnection conn, string id, string kind, string memo, BranchDetail old,
        string newName, string newPres, string newBiz)
    {
        using var h = new SqlCommand(
            "INSERT INTO branch_history (branch_id, kind, at, memo, old_name, new_name, old_president, new_president, " +
            "old_bizno, new_bizno, old_cell, old_phone, old_email, old_addr, old_account, old_biztype, old_birth) " +
            "VALUES (@id, @kind, GETDATE(), @memo, @on, @nn, @op, @np, @ob, @nb, @oc, @oph, @oe, @oa, @oacc, @obt, @obi)", conn);
        h.Parameters.AddWithValue("@id", id);
        h.Parameters.AddWithValue("@kind", kind);
        h.Parameters.AddWithValue("@memo", memo);
        h.Parameters.AddWithValue("@on", old.BranchName);
        h.Parameters.AddWithValue("@nn", newName);
        h.Parameters.AddWithValue("@op", old.President);
        h.Parameters.AddWithValue("@np", newPres);
        h.Parameters.AddWithValue("@ob", old.BusinessNumber);
        h.Parameters.AddWithValue("@nb", newBiz);
        h.Parameters.AddWithValue("@oc", old.CellPhone);
        h.Parameters.AddWithValue("@oph", old.Phone);
        h.Parameters.AddWithValue("@oe", old.Email);
        h.Parameters.AddWithValue("@oa", old.Address);
        h.Parameters.AddWithValue("@oacc", old.BankAccount);
        h.Parameters.AddWithValue("@obt", old.BusinessType);
        h.Parameters.AddWithValue("@obi", old.BirthDate);
        await h.ExecuteNonQueryAsync();
    }

    /// <summary>최근 다운로드 한 줄 (branch_event kind 'install').</summary>
    public sealed class RecentInstall
    {
        public DateTime At { get; init; }
        public string Pc { get; init; } = "";
        public string Model { get; init; } = "";
        public string Detail { get; init; } = "";
        public string AppVer { get; init; } = "";
        public bool Ok { get; init; }
    }

    public sealed class InstallSummary
    {
        public int Today { get; init; }
        public int Last7Days { get; init; }
        public int Total { get; init; }
        public DateTime? Oldest { get; init; }
    }

    /// <summary>최근 N일 받아 간 기록(최신순)과 그 요약.</summary>
    public async Task<(List<RecentInstall> recent, InstallSummary summary)> GetRecentInstallsAsync(string id, int days)
    {
        var list = new List<RecentInstall>();
        try
        {
            using var conn = new SqlConnection(ConnectionString);
            await conn.OpenAsync();
            using var cmd = new SqlCommand(
                "SELECT e.at, ISNULL(p.host_name, e.pc_guid), e.target, e.detail, e.app_ver, e.ok FROM branch_event e " +
                "LEFT JOIN branch_pc p ON p.branch_id = e.branch_id AND p.pc_guid = e.pc_guid " +
                "WHERE e.branch_id = @id AND e.kind = 'install' AND e.at >= @since" + ScopeIds("e.branch_id") + " ORDER BY e.at DESC", conn);
            cmd.Parameters.AddWithValue("@id", id ?? "");
            cmd.Parameters.AddWithValue("@since", DateTime.Today.AddDays(-days));
            BindScope(cmd);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(new RecentInstall
                {
                    At = Convert.ToDateTime(r.GetValue(0)), Pc = Str(r, 1), Model = Str(r, 2), Detail = Str(r, 3),
                    AppVer = Str(r, 4), Ok = !r.IsDBNull(5) && Convert.ToBoolean(r.GetValue(5)),
                });
        }
        catch (Exception) { /* 기록 없음으로 보인다 */ }
        var sum = new InstallSummary
        {
            Today = list.Count(x => x.At.Date == DateTime.Today),
            Last7Days = list.Count(x => x.At >= DateTime.Today.AddDays(-6)),
            Total = list.Count,
            Oldest = list.Count > 0 ? list[list.Count - 1].At : null,
        };
        return (list, sum);
    }

    // ── 상태 바꾸기 ──────────────────────────────────────

    /// <summary>지울(보관할) 수 없는 까닭, 되면 null.</summary>
    public static string? WhyCannotDelete(BranchRow b, string myId)
    {
        if (b.Id.Equals((myId ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
            return "지금 로그인한 계정은 지울 수 없습니다.";
        if (b.Grant.Trim().Equals("superadmin", StringComparison.OrdinalIgnoreCase))
            return "관리자(superadmin) 계정은 지울 수 없습니다.\n먼저 권한을 내린 뒤에 지워 주세요.";
        return null;
    }

    public async Task<bool> DeleteBranchAsync(string id)
    {
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        // superadmin 은 화면(WhyCannotDelete)과 같게 여기서도 지우지 않는다
        using var cmd = new SqlCommand("DELETE FROM branchplus2 WHERE id=@id AND ISNULL(branch_grant,'') <> 'superadmin'" + ScopeAnd("branch_ad"), conn);
        cmd.Parameters.AddWithValue("@id", id ?? "");
        BindScope(cmd);
        return await cmd.ExecuteNonQueryAsync() > 0;
    }

    /// <summary>미수 개월·메모. 0 이하면 미수 표시를 지운다.</summary>
    public async Task<bool> SetDueAsync(string id, int months, string note)
    {
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand("UPDATE branchplus2 SET due_months=@m, due_note=@n WHERE id=@id" + ScopeAnd("branch_ad"), conn);
        cmd.Parameters.AddWithValue("@m", Math.Max(0, months));
        cmd.Parameters.AddWithValue("@n", months <= 0 ? "" : (note ?? "").Trim());
        cmd.Parameters.AddWithValue("@id", id ?? "");
        BindScope(cmd);
        return await cmd.ExecuteNonQueryAsync() > 0;
    }

    // 보관함과 본 목록이 같이 가진 칸 — 옮길 때 이 칸들을 그대로 옮긴다
    const string RetireColumns =
        "id, branch_pass, pass_hash, branch_name, branch_ad, branch_grant, branch_cellphone, branch_phone, branch_addr, branch_president, " +
        "branch_bizno, branch_email, branch_birth, branch_biztype, branch_account, pw_question, pw_answer, auth_code, onoff, signup_state, " +
        "branch_info, branch_mac, branch_mac2, branch_pcguid, branch_ip2, reset_lock, branch_ver, cms, cms_info, due_months, due_note, regdate";

    /// <summary>해지 보관 — 본 목록에서 보관함(branch_retired)으로 옮긴다.</summary>
    public async Task<bool> RetireBranchAsync(string id, string by, string reason)
    {
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand(
            "INSERT INTO branch_retired (" + RetireColumns + ", retired_at, retired_by, retire_reason) " +
            "SELECT " + RetireColumns + ", GETDATE(), @by, @reason FROM branchplus2 WHERE id=@id AND ISNULL(branch_grant,'') <> 'superadmin'" + ScopeAnd("branch_ad") + "; " +
            "DELETE FROM branchplus2 WHERE id=@id AND id IN (SELECT id FROM branch_retired WHERE id=@id)", conn);
        cmd.Parameters.AddWithValue("@id", id ?? "");
        cmd.Parameters.AddWithValue("@by", by ?? "");
        cmd.Parameters.AddWithValue("@reason", reason ?? "");
        BindScope(cmd);
        return await cmd.ExecuteNonQueryAsync() > 0;
    }

    public sealed class RetiredRow
    {
        public string Id { get; init; } = "";
        public string BranchName { get; init; } = "";
        public string President { get; init; } = "";
        public string CellPhone { get; init; } = "";
        public DateTime RetiredAt { get; init; }
        public string RetiredBy { get; init; } = "";
    }

    /// <summary>보관함 — q 가 있으면 아이디·지점명·대표자로 찾는다 (최근 보관순).</summary>
    public async Task<List<RetiredRow>> ListRetiredAsync(string q)
    {
        var list = new List<RetiredRow>();
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        string kw = (q ?? "").Trim();
        using var cmd = new SqlCommand(
            "SELECT id, branch_name, branch_president, branch_cellphone, retired_at, retired_by FROM branch_retired WHERE 1=1" +
            (kw.Length > 0 ? " AND (id LIKE @kw OR branch_name LIKE @kw OR branch_president LIKE @kw)" : "") +
            ScopeAnd("branch_ad") + " ORDER BY retired_at DESC", conn);
        cmd.Parameters.AddWithValue("@kw", "%" + kw + "%");
        BindScope(cmd);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new RetiredRow
            {
                Id = Str(r, 0), BranchName = Str(r, 1), President = Str(r, 2), CellPhone = Str(r, 3),
                RetiredAt = Convert.ToDateTime(r.GetValue(4)), RetiredBy = Str(r, 5),
            });
        return list;
    }

    /// <summary>보관함에서 본 목록으로 되돌린다. 같은 아이디가 이미 있으면 되돌리지 않는다.</summary>
    public async Task<(bool ok, string? err)> RestoreBranchAsync(string id)
    {
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using (var dup = new SqlCommand("SELECT COUNT(*) FROM branchplus2 WHERE id=@id", conn))
        {
            dup.Parameters.AddWithValue("@id", id ?? "");
            if (Convert.ToInt32(await dup.ExecuteScalarAsync()) > 0)
                return (false, "같은 아이디(" + id + ")가 이미 본 목록에 있습니다.");
        }
        using var cmd = new SqlCommand(
            "INSERT INTO branchplus2 (" + RetireColumns + ") SELECT " + RetireColumns + " FROM branch_retired WHERE id=@id" + ScopeAnd("branch_ad") + "; " +
            "DELETE FROM branch_retired WHERE id=@id AND id IN (SELECT id FROM branchplus2 WHERE id=@id)", conn);
        cmd.Parameters.AddWithValue("@id", id ?? "");
        BindScope(cmd);
        return await cmd.ExecuteNonQueryAsync() > 0 ? (true, null) : (false, "보관함에서 찾지 못했습니다.");
    }

    /// <summary>사용정지(off) / 사용가능(on). 바뀐 일은 이력에 남긴다(by 가 없으면 이 관리자).</summary>
    public async Task<bool> SetOnOffAsync(string id, bool enable, string? by = null)
    {
        var old = await GetDetailAsync(id);
        if (old is null) return false;
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand("UPDATE branchplus2 SET onoff=@v WHERE id=@id" + ScopeAnd("branch_ad"), conn);
        cmd.Parameters.AddWithValue("@v", enable ? "on" : "off");
        cmd.Parameters.AddWithValue("@id", id);
        BindScope(cmd);
        if (await cmd.ExecuteNonQueryAsync() == 0) return false;
        await AddHistoryAsync(conn, id, enable ? "사용재개" : "사용정지", by ?? _myId, old, old.BranchName, old.President, old.BusinessNumber);
        return true;
    }

    /// <summary>가입 승인 — 로그인되게 하고 '자동이체 미신청'(cms) 으로 둔다.</summary>
    public async Task<bool> ApproveSignupAsync(string id)
    {
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand("UPDATE branchplus2 SET onoff='on', signup_state='cms' WHERE id=@id AND signup_state='wait'" + ScopeAnd("branch_ad"), conn);
        cmd.Parameters.AddWithValue("@id", id ?? "");
        BindScope(cmd);
        return await cmd.ExecuteNonQueryAsync() > 0;
    }

    /// <summary>자동이체 처리 완료 — 평범한 '사용' 지점.</summary>
    public async Task<bool> CompleteCmsAsync(string id)
    {
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand("UPDATE branchplus2 SET signup_state='', cms=N'cms정상' WHERE id=@id AND signup_state='cms'" + ScopeAnd("branch_ad"), conn);
        cmd.Parameters.AddWithValue("@id", id ?? "");
        BindScope(cmd);
        return await cmd.ExecuteNonQueryAsync() > 0;
    }

    /// <summary>인증 PC 초기화 — 등록된 MAC·IP·PC 를 지워 다음 로그인 PC 가 새로 등록된다.</summary>
    public async Task<bool> ResetPcAsync(string id)
    {
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        // 초기화 기록(관리자가 한 것)에 옛 MAC·IP 를 남기고 지운다
        using var cmd = new SqlCommand(
            "INSERT INTO pc_reset_log (at, branch_id, by_admin, ip, old_mac, old_ip) " +
            "SELECT GETDATE(), id, 1, '', branch_mac, branch_ip2 FROM branchplus2 WHERE id=@id" + ScopeAnd("branch_ad") + "; " +
            "UPDATE branchplus2 SET branch_mac='', branch_mac2='', branch_pcguid='', branch_ip2='' WHERE id=@id" + ScopeAnd("branch_ad"), conn);
        cmd.Parameters.AddWithValue("@id", id ?? "");
        BindScope(cmd);
        return await cmd.ExecuteNonQueryAsync() > 0;
    }

    const string SuperadminWhere = "LOWER(LTRIM(RTRIM(ISNULL(branch_grant,'')))) = 'superadmin' AND ISNULL(onoff,'') <> 'off'";

    /// <summary>정지되지 않은 superadmin 수.</summary>
    public async Task<int> CountSuperadminsAsync()
    {
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand("SELECT COUNT(*) FROM branchplus2 WHERE " + SuperadminWhere, conn);
        return Convert.ToInt32(await cmd.ExecuteScalarAsync());
    }

    /// <summary>
    /// 권한 변경. 하나뿐인 superadmin 은 내리지 않는다(LastSuperadmin).
    /// 대리점 계정은 branch/office 사이만 바꾼다(NotAllowed).
    /// </summary>
    public async Task<GrantResult> SetGrantAsync(string id, string grant)
    {
        string want = (grant ?? "").Trim();
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        string cur;
        using (var get = new SqlCommand("SELECT branch_grant FROM branchplus2 b WHERE b.id=@id" + ScopeAnd(), conn))
        {
            get.Parameters.AddWithValue("@id", id ?? "");
            BindScope(get);
            var v = await get.ExecuteScalarAsync();
            if (v is null) return GrantResult.Failed;
            cur = (v == DBNull.Value ? "" : v.ToString() ?? "").Trim();
        }
        if (IsScoped && (!IsBranchGrade(cur) || !IsBranchGrade(want))) return GrantResult.NotAllowed;

        bool demote = cur.Equals("superadmin", StringComparison.OrdinalIgnoreCase) && !want.Equals("superadmin", StringComparison.OrdinalIgnoreCase);
        // 쓰고 있는 superadmin 을 내리는 것이면 다른 superadmin 이 남아 있을 때만 (한 문장으로 세고 바꾼다)
        using var cmd = new SqlCommand("UPDATE branchplus2 SET branch_grant=@g WHERE id=@id" +
            (demote ? " AND (ISNULL(onoff,'') = 'off' OR (SELECT COUNT(*) FROM branchplus2 WHERE " + SuperadminWhere + ") > 1)" : ""), conn);
        cmd.Parameters.AddWithValue("@g", want);
        cmd.Parameters.AddWithValue("@id", id ?? "");
        if (await cmd.ExecuteNonQueryAsync() > 0) return GrantResult.Ok;
        return demote ? GrantResult.LastSuperadmin : GrantResult.Failed;
    }

    static bool IsBranchGrade(string g) => g.Length == 0 || g.Equals("branch", StringComparison.OrdinalIgnoreCase) || g.Equals("office", StringComparison.OrdinalIgnoreCase);

    // ── 개별 공지 ────────────────────────────────────────

    /// <summary>"[안내]" 로 시작하는 공지 — 하루에 한 번만 보여 준다.</summary>
    public static bool IsOncePerDayNotice(string text) => (text ?? "").TrimStart().StartsWith(NoticeMark, StringComparison.Ordinal);

    /// <summary>앞의 "[안내]" 표식을 뗀 본문.</summary>
    public static string StripNoticeMark(string text)
    {
        string t = (text ?? "").Trim();
        while (t.StartsWith(NoticeMark, StringComparison.Ordinal)) t = t.Substring(NoticeMark.Length).TrimStart();
        return t;
    }

    static readonly Regex LinkRx = new(@"(https?://[^\s<>""']+|www\.[^\s<>""']+)", RegexOptions.IgnoreCase);

    /// <summary>본문 속 첫 링크 (http(s):// 또는 www.), 없으면 null.</summary>
    public static string? ExtractLink(string body)
    {
        var m = LinkRx.Match(body ?? "");
        return m.Success ? m.Value.TrimEnd('.', ',', ')', ']') : null;
    }

    /// <summary>공지 걸기(onoff 'info' + branch_info) / 내리기(빈 글 → 'on'). 정지 중이면 정지는 그대로 둔다.</summary>
    public async Task<bool> SetNoticeAsync(string id, string notice)
    {
        string text = (notice ?? "").Trim();
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand(
            "UPDATE branchplus2 SET branch_info=@t, onoff = CASE WHEN ISNULL(onoff,'') = 'off' THEN 'off' WHEN @t = '' THEN 'on' ELSE 'info' END " +
            "WHERE id=@id" + ScopeAnd("branch_ad"), conn);
        cmd.Parameters.AddWithValue("@t", text);
        cmd.Parameters.AddWithValue("@id", id ?? "");
        BindScope(cmd);
        return await cmd.ExecuteNonQueryAsync() > 0;
    }

    /// <summary>매장이 공지를 마지막으로 확인한 때(branch_event kind 'notice_ack').</summary>
    public async Task<(DateTime At, string By)?> GetLastNoticeAckAsync(string id)
    {
        try
        {
            using var conn = new SqlConnection(ConnectionString);
            await conn.OpenAsync();
            using var cmd = new SqlCommand("SELECT at, detail, target FROM branch_event WHERE branch_id=@id AND kind='notice_ack' ORDER BY at DESC", conn);
            cmd.Parameters.AddWithValue("@id", id ?? "");
            using var r = await cmd.ExecuteReaderAsync();
            if (!await r.ReadAsync()) return null;
            return (Convert.ToDateTime(r.GetValue(0)), Str(r, 1).Length > 0 ? Str(r, 1) : Str(r, 2));
        }
        catch (Exception) { return null; }
    }

    // ── 변경 이력·명의변경 ───────────────────────────────

    public sealed class HistoryRow
    {
        public string Kind { get; init; } = "";
        public string When { get; init; } = "";
        public string Memo { get; init; } = "";
        public string Summary { get; init; } = "";
        public string OldName { get; init; } = "";
        public string NewName { get; init; } = "";
        public string OldPresident { get; init; } = "";
        public string NewPresident { get; init; } = "";
        public string OldBizNo { get; init; } = "";
        public string NewBizNo { get; init; } = "";
        public string OldCell { get; init; } = "";
        public string OldPhone { get; init; } = "";
        public string OldEmail { get; init; } = "";
        public string OldAddr { get; init; } = "";
        public string OldAccount { get; init; } = "";
        public string OldBizType { get; init; } = "";
        public string OldBirth { get; init; } = "";
    }

    /// <summary>
    /// 최근 n건 (최신순) — 관리자 수정·정지 이력(branch_history)과 명의변경 신청(branch_change_request)을 합친다.
    /// </summary>
    public async Task<List<HistoryRow>> GetHistoryAsync(string id, int n)
    {
        var list = new List<(DateTime At, HistoryRow Row)>();
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using (var cmd = new SqlCommand(
            "SELECT kind, at, memo, old_name, new_name, old_president, new_president, old_bizno, new_bizno, old_cell, old_phone, " +
            "old_email, old_addr, old_account, old_biztype, old_birth FROM branch_history WHERE branch_id=@id" +
            ScopeIds("branch_id") + " ORDER BY at DESC, idx DESC", conn))
        {
            cmd.Parameters.AddWithValue("@id", id ?? "");
            BindScope(cmd);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync() && list.Count < n)
            {
                var at = Convert.ToDateTime(r.GetValue(1));
                list.Add((at, History(Str(r, 0), at, Str(r, 2), r, 3)));
            }
        }
        using (var cmd = new SqlCommand(
            "SELECT state, req_at, done_at, old_name, new_name, old_president, new_president, old_bizno, new_bizno, old_cell, old_phone, " +
            "old_email, old_addr, old_account, old_biztype, old_birth FROM branch_change_request WHERE branch_id=@id" +
            ScopeIds("branch_id") + " ORDER BY req_at DESC, idx DESC", conn))
        {
            cmd.Parameters.AddWithValue("@id", id ?? "");
            BindScope(cmd);
            using var r = await cmd.ExecuteReaderAsync();
            int taken = 0;
            while (await r.ReadAsync() && taken++ < n)
            {
                bool wait = Str(r, 0) == "wait";
                var at = r.IsDBNull(2) ? Convert.ToDateTime(r.GetValue(1)) : Convert.ToDateTime(r.GetValue(2));
                list.Add((at, History("명의변경", at, wait ? "서류 확인 대기" : "완료", r, 3)));
            }
        }
        return list.OrderByDescending(x => x.At).Take(n).Select(x => x.Row).ToList();
    }

    // from 부터 old_name, new_name, old_president, new_president, old_bizno, new_bizno, old_cell, old_phone,
    // old_email, old_addr, old_account, old_biztype, old_birth 순서
    static HistoryRow History(string kind, DateTime at, string memo, SqlDataReader r, int from)
    {
        string on = Str(r, from), nn = Str(r, from + 1), op = Str(r, from + 2), np = Str(r, from + 3);
        var parts = new List<string>();
        if (on != nn) parts.Add(on + " → " + nn);
        if (op != np) parts.Add(op + " → " + np);
        return new HistoryRow
        {
            Kind = kind, When = at.ToString("yyyy-MM-dd HH:mm"), Memo = memo,
            Summary = parts.Count > 0 ? string.Join(" · ", parts) : memo,
            OldName = on, NewName = nn, OldPresident = op, NewPresident = np,
            OldBizNo = Str(r, from + 4), NewBizNo = Str(r, from + 5), OldCell = Str(r, from + 6), OldPhone = Str(r, from + 7),
            OldEmail = Str(r, from + 8), OldAddr = Str(r, from + 9), OldAccount = Str(r, from + 10),
            OldBizType = Str(r, from + 11), OldBirth = Str(r, from + 12),
        };
    }

    // 예전 방식: 이름 뒤에 " [구:옛이름]" 을 붙여 두었다
    const string OldMark = "[구:";

    /// <summary>"새이름 [구:옛이름]" → "새이름".</summary>
    public static string NewNameOf(string branchName)
    {
        string s = branchName ?? "";
        int at = s.IndexOf(OldMark, StringComparison.Ordinal);
        return (at < 0 ? s : s.Substring(0, at)).Trim();
    }

    /// <summary>"새이름 [구:옛이름]" → "옛이름", 표시가 없으면 "".</summary>
    public static string OldNameOf(string branchName)
    {
        string s = branchName ?? "";
        int at = s.IndexOf(OldMark, StringComparison.Ordinal);
        if (at < 0) return "";
        int end = s.IndexOf(']', at);
        return (end < 0 ? s.Substring(at + OldMark.Length) : s.Substring(at + OldMark.Length, end - at - OldMark.Length)).Trim();
    }

    /// <summary>명의변경 서류 확인이 남았다 — 신청 접수('wait') 또는 이름의 [구:] 표시.</summary>
    public static bool NeedsOwnershipFinish(BranchRow b) =>
        b.OwnershipPending || OldNameOf(b.BranchName).Length > 0 || OldNameOf(b.President).Length > 0;

    /// <summary>명의변경 신청이 접수된 지점.</summary>
    public async Task<List<BranchRow>> GetPendingOwnershipChangesAsync()
    {
        var rows = await ListWhereAsync(
            " AND (EXISTS (SELECT 1 FROM branch_change_request q WHERE q.branch_id = b.id AND q.state = 'wait')" +
            " OR b.branch_name LIKE @mark OR b.branch_president LIKE @mark)",
            cmd => cmd.Parameters.AddWithValue("@mark", "%구:%"), 0);
        return rows.Where(NeedsOwnershipFinish).ToList();
    }

    /// <summary>접수된 신청에서 바뀌는 칸 — (칸, 옛 값, 새 값). 신청이 없으면 이름의 [구:] 표시로.</summary>
    public async Task<List<(string Label, string Old, string New)>> GetOwnershipDiffAsync(string id)
    {
        var diff = new List<(string Label, string Old, string New)>();
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using (var cmd = new SqlCommand(
            "SELECT old_name, new_name, old_president, new_president, old_bizno, new_bizno, old_cell, new_cell, old_phone, new_phone, " +
            "old_email, new_email, old_addr, new_addr, old_account, new_account, old_biztype, new_biztype, old_birth, new_birth " +
            "FROM branch_change_request WHERE branch_id=@id AND state='wait'" + ScopeIds("branch_id") + " ORDER BY req_at DESC", conn))
        {
            cmd.Parameters.AddWithValue("@id", id ?? "");
            BindScope(cmd);
            using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
            {
                string[] labels = { "지점명", "대표자", "사업자번호", "휴대폰", "전화", "이메일", "주소", "출금계좌", "업태/종목", "생년월일" };
                for (int i = 0; i < labels.Length; i++)
                    if (Str(r, i * 2) != Str(r, i * 2 + 1)) diff.Add((labels[i], Str(r, i * 2), Str(r, i * 2 + 1)));
                return diff;
            }
        }
        // 예전 방식 — 이름에만 남은 옛 정보
        var now = await GetDetailAsync(id ?? "");
        if (now is null) return diff;
        if (OldNameOf(now.BranchName).Length > 0) diff.Add(("지점명", OldNameOf(now.BranchName), NewNameOf(now.BranchName)));
        if (OldNameOf(now.President).Length > 0) diff.Add(("대표자", OldNameOf(now.President), NewNameOf(now.President)));
        return diff;
    }

    /// <summary>명의변경 완료 — 이름의 [구:] 표시를 떼고 신청을 완료('done')로 둔다.</summary>
    public async Task<bool> CompleteOwnershipChangeAsync(string id)
    {
        var d = await GetDetailAsync(id);
        if (d is null) return false;
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand(
            "UPDATE branchplus2 SET branch_name=@n, branch_president=@p WHERE id=@id; " +
            "UPDATE branch_change_request SET state='done', done_at=GETDATE() WHERE branch_id=@id AND state='wait'", conn);
        cmd.Parameters.AddWithValue("@n", NewNameOf(d.BranchName));
        cmd.Parameters.AddWithValue("@p", NewNameOf(d.President));
        cmd.Parameters.AddWithValue("@id", id);
        return await cmd.ExecuteNonQueryAsync() > 0;
    }

    // ── 판독 도우미 ──────────────────────────────────────

    internal static string Str(SqlDataReader r, int i) => r.IsDBNull(i) ? "" : (r.GetValue(i)?.ToString() ?? "").Trim();

    /// <summary>날짜 칸을 "yyyy-MM-dd" 글로 (글로 저장된 값은 그대로).</summary>
    internal static string DateText(SqlDataReader r, int i)
    {
        if (r.IsDBNull(i)) return "";
        var v = r.GetValue(i);
        return v is DateTime dt ? dt.ToString("yyyy-MM-dd") : (v?.ToString() ?? "").Trim();
    }
}
