using Microsoft.Data.SqlClient;

namespace Dalvavel.Core.Services;

/// <summary>
/// 공통 기억장치. 손님 PC가 확인 성공 때 공유 SQL의 card_learn에 기록 →
/// 2지점 이상 관측 시 후보로 추림.
/// 관리자 승인(사람)만 card_map의 실제 연결에 반영.
/// </summary>
public sealed class CardLearnService
{
    // ★ 공유 SQL (서버와 동일한 DB)
    private readonly string _connectionString =
        "Server=sql.example;Database=card_db;User Id=card_user;" +
        "Password=<password>;TrustServerCertificate=False;" +
        "Encrypt=True;Connection Timeout=10;";

    /// <summary>
    /// Null becomes "". Trimming and invariant lowercasing let keys from different PCs match
    /// regardless of case or spacing.
    /// </summary>
    public static string NormalizeKey(string s) => (s ?? "").Trim().ToLowerInvariant();

    // 공용(='_info.txt') 키 판정 — 전 PC 공용이라 모델 연결 자체가 위험(hard guard)
    public static bool IsGenericKey(string key) =>
        NormalizeKey(key).EndsWith("_info.txt", StringComparison.Ordinal);

    // ---- 로컬 학습 제외 ---------------------
    // scr_<숫자>.* = 화면캡처 백업 파일. 세션마다 새로 쌓여 모델에 붙이면
    // `_info.txt` 공용 키와 마찬가지로 오인식을 일으키므로 학습·연결하지 않는다.

    public static bool IsVolatileKey(string key)
    {
        var k = NormalizeKey(key);
        if (!k.StartsWith("scr_", StringComparison.Ordinal)) return false;
        var last = k.LastIndexOf('.');
        if (last < 0) return false;                    // 확장자 없는 프리픽스는 판단 근거 없음
        // The digits are what lies between "scr_" and the last dot. For example, "scr_123456.png"
        // gives "123456" and is volatile, while "scr_.png" gives an empty string and is not.
        var mid = k.Substring(4, last - 4);
        // "scr_12345.png" has only five digits, so it is still learned.
        if (mid.Length < 6) return false;              // 숫자 6자리 미만은 화면캡처로 보지 않음
        foreach (var c in mid)
            if (c < '0' || c > '9') return false;
        return true;
    }

    // 기록 (확인 성공 때 호출) — 실패는 조용히 무시(진료 흐름 방해 금지)
    public async Task RecordAsync(string? branchId, string cardKey, string? cardRaw,
                                  string modelName, string? appVer)
    {
        var key = NormalizeKey(cardKey);
        // An empty key or a blank model name records nothing.
        if (key.Length == 0 || string.IsNullOrWhiteSpace(modelName)) return;
        if (IsVolatileKey(key)) return;                // scr_* 화면캡처 파일은 학습하지 않음(모델 연결 금지)
        try
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            const string sql = @"
INSERT INTO card_learn (at, branch_id, card_key, card_raw, model_name, app_ver)
VALUES (SYSDATETIME(), @b, @k, @r, @m, @v)";
            using var cmd = new SqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@b", Cut(branchId, 50));
            cmd.Parameters.AddWithValue("@k", Cut(key, 300));
            cmd.Parameters.AddWithValue("@r", Cut(cardRaw, 300));
            cmd.Parameters.AddWithValue("@m", Cut(modelName, 300));
            cmd.Parameters.AddWithValue("@v", Cut(appVer, 40));
            await cmd.ExecuteNonQueryAsync();
        }
        catch (Exception)
        {
            // 공통 기억 서버 문제가 손님 업무를 막지 않게
        }
    }

    // 관리자가 승인한 모델(쉴드) — 카드 키 → 모델명
    public async Task<string?> FindApprovedModelAsync(string cardKey)
    {
        var key = NormalizeKey(cardKey);
        if (key.Length == 0) return null;
        // Generic keys never reach the database, so they never resolve to a model.
        if (IsGenericKey(key)) return null;   // 공용(='_info.txt') 키는 조회 자체 차단(쉴드)
        try
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            const string sql = "SELECT TOP 1 model_name FROM card_map WHERE card_key = @k AND state = 'a'";
            using var cmd = new SqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@k", key);
            // Both "no row" and a NULL model name come back as null.
            return await cmd.ExecuteScalarAsync() as string;
        }
        catch (Exception)
        {
            return null; // 서버 문제면 연결 없음으로 처리
        }
    }

    public sealed record Candidate(
        string CardKey, string CardRaw, string ModelName,
        int Cnt, int Branches, DateTime Last, string State, string KeyState,
        string KeyModel, int ModelsForKey)
    {
        public bool Enough => Branches >= 2;              // 2지점 이상 관측 = 확실한 후보
        public bool Generic => IsGenericKey(CardKey) || IsVolatileKey(CardKey);
                                                          // 공용(='_info.txt') / 화면캡처(scr_*) - 모델 연결 불가
        public bool KeyTakenByOther => KeyModel.Length > 0 && KeyModel != ModelName;
    }

    // 후보 목록 (카드키+모델 단위, 학습 기록 없는 수동 연결 포함)
    public async Task<List<Candidate>> ListCandidatesAsync()
    {
        // The second branch adds card_map rows that have no learning records, with cnt and
        // branches set to 0 and card_raw set to the key. Keys ending in _info.txt always sort
        // last.
        const string sql = @"
SELECT card_key, card_raw, model_name, cnt, branches, last_at, state, key_state, key_model, models_for_key FROM (
    SELECT l.card_key,
           MAX(l.card_raw) AS card_raw,
           l.model_name,
           COUNT(*) AS cnt,
           COUNT(DISTINCT l.branch_id) AS branches,
           MAX(l.at) AS last_at,
           ISNULL((SELECT TOP 1 m.state FROM card_map m
                   WHERE m.card_key = l.card_key AND m.model_name = l.model_name), '') AS state,
           ISNULL((SELECT TOP 1 m2.state FROM card_map m2
                   WHERE m2.card_key = l.card_key), '') AS key_state,
           ISNULL((SELECT TOP 1 m2.model_name FROM card_map m2
                   WHERE m2.card_key = l.card_key), '') AS key_model,
           (SELECT COUNT(DISTINCT l2.model_name) FROM card_learn l2
            WHERE l2.card_key = l.card_key) AS models_for_key
    FROM card_learn l
    GROUP BY l.card_key, l.model_name
    UNION ALL
    SELECT m.card_key, m.card_key, m.model_name, 0, 0, m.at, m.state, m.state, m.model_name, 1
    FROM card_map m
    WHERE NOT EXISTS (SELECT 1 FROM card_learn x WHERE x.card_key = m.card_key)
) q
ORDER BY CASE WHEN card_key LIKE '%\_info.txt' ESCAPE '\' THEN 1 ELSE 0 END,
         branches DESC, cnt DESC, last_at DESC";
        // Unlike the other calls, errors here are not caught and reach the caller.
        var list = new List<Candidate>();
        using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand(sql, conn);
        using var r = await cmd.ExecuteReaderAsync();
        // ISNULL in the query makes state, key_state and key_model non-null. Only the two state
        // columns are trimmed before use.
        while (await r.ReadAsync())
            list.Add(new Candidate(r.GetString(0), r.IsDBNull(1) ? "" : r.GetString(1), r.GetString(2),
                                   r.GetInt32(3), r.GetInt32(4), r.GetDateTime(5), r.GetString(6).Trim(),
                                   r.GetString(7).Trim(), r.GetString(8), r.GetInt32(9)));
        return list;
    }

    // 관리자 판정(사람이 함) — 승인/보류/반려
    public async Task SetStateAsync(string cardKey, string modelName, char state, string byId, string? note = "")
    {
        var key = NormalizeKey(cardKey);
        if (key.Length == 0) return;
        // 공용(='_info.txt') 키 승인 연결 차단 — 여러 모델에 똑같이 들어 있어 매칭에
        // 쓰면 오인식의 원인. DB와 무관한 앱 사이드 가드. 반려 등 다른 판정은 허용.
        if (state == 'a' && IsGenericKey(key))
            throw new InvalidOperationException("공용 파일(지도 조각)이라 도장을 찍을 수 없습니다 - 여러 모델 카드에 똑같이 들어 있는 파일입니다.");
        // The generic-key guard throws before any connection is opened.
        using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync();
        // A reject or hold for one model must not remove another model's approval. If the key is
        // approved for a different model, the method returns without writing anything.
        if (state != 'a')
        {
            // 쉴드: 반려가 다른 모델의 승인 연결을 끊지 않게
            const string chk = "SELECT TOP 1 model_name FROM card_map WHERE card_key = @k AND state = 'a'";
            using (var c2 = new SqlCommand(chk, conn))
            {
                c2.Parameters.AddWithValue("@k", key);
                // The stored model name went through Cut, which trimmed it, so the incoming name
                // is trimmed here to compare on equal terms.
                if (await c2.ExecuteScalarAsync() is string curM &&
                    !string.Equals(curM, (modelName ?? "").Trim(), StringComparison.Ordinal))
                    return; // 승인된 연결은 같은 모델만 내림(다른 모델 끊기 차단)
            }
        }
        // The MERGE matches on card_key alone, so each key holds at most one card_map row. Setting
        // any state for a different model overwrites that row's model name, which is why the
        // reject check above runs first.
        const string sql = @"
MERGE card_map AS t
USING (SELECT @k AS card_key) AS s
ON t.card_key = s.card_key
WHEN MATCHED THEN UPDATE SET model_name=@m, state=@st, by_id=@by, at=SYSDATETIME(), note=@note
WHEN NOT MATCHED THEN INSERT (card_key, model_name, state, by_id, at, note)
     VALUES (@k, @m, @st, @by, SYSDATETIME(), @note);";
        using var cmd = new SqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@k", Cut(key, 300));
        cmd.Parameters.AddWithValue("@m", Cut(modelName, 300));
        cmd.Parameters.AddWithValue("@st", state.ToString());
        cmd.Parameters.AddWithValue("@by", Cut(byId, 50));
        cmd.Parameters.AddWithValue("@note", Cut(note, 300));
        await cmd.ExecuteNonQueryAsync();
    }

    // 승인된 연결 전부 끄기(reject) — 오학습으로 오염됐을 때 초기화
    // 끈 뒤에는 다시 승인돼야 연결됨
    public async Task<int> DisableAllAsync(string byId)
    {
        using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync();
        // Only rows in state 'a' change, and the return value is how many. The note suffix is
        // appended and then cut to 300 characters.
        const string sql = @"UPDATE card_map SET state='r', by_id=@by, at=SYSDATETIME(),
       note=LEFT(ISNULL(note,'') + N' [전부 끄기]', 300) WHERE state='a'";
        using var cmd = new SqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@by", Cut(byId, 50));
        return await cmd.ExecuteNonQueryAsync();
    }

    // 대기 키 수 = 아직 연결(card_map)이 없는 학습 키 수 (공용(_info.txt)·화면캡처(scr_*) 제외).
    public async Task<int> CountPendingAsync()
    {
        try
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            // In SQL, any key that starts with scr_ followed by a digit is excluded, whatever the
            // digit count or extension.
            const string sql = @"SELECT COUNT(*) FROM (SELECT l.card_key FROM card_learn l
                       WHERE l.card_key NOT LIKE '%\_info.txt' ESCAPE '\'
                         AND l.card_key NOT LIKE 'scr[_][0-9]%'
                       GROUP BY l.card_key) p WHERE NOT EXISTS (SELECT 1 FROM card_map m WHERE m.card_key = p.card_key)";
            using var cmd = new SqlCommand(sql, conn);
            return (int)(await cmd.ExecuteScalarAsync() ?? 0);
        }
        catch { return 0; }
    }

    // 승인된 연결 수
    public async Task<int> CountActiveAsync()
    {
        try
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            using var cmd = new SqlCommand("SELECT COUNT(*) FROM card_map WHERE state='a'", conn);
            return (int)(await cmd.ExecuteScalarAsync() ?? 0);
        }
        catch { return 0; }
    }

    /// <summary>
    /// Null becomes "", then the value is trimmed and truncated, so Cut(" abcd ", 3) gives "abc". A
    /// null branch or version is stored as "", not NULL.
    /// </summary>
    private static string Cut(string? s, int max)
    {
        s = (s ?? "").Trim();
        return s.Length > max ? s[..max] : s;
    }
}
