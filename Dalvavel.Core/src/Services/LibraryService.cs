/*
 * Stores and reads library entries and their categories in a SQL Server database, opening a new
 * connection in each method call. Categories are read from the category table into a static cache
 * that CategoryLabel and CategoryIcon use. Upserting or deleting a category clears that cache, so
 * reads fall back to DefaultCategories until LoadCategoriesAsync runs again. Entry methods list,
 * fetch, insert, update, toggle and delete rows keyed by inx, and turn NULL columns into fixed
 * defaults when building LibraryItem records.
 */
using Microsoft.Data.SqlClient;

namespace Dalvavel.Core.Services;

/// <summary>라이브러리 관리 — DB dalvavel_library.
/// 카테고리는 dalvavel_library_category 에서 조회(없거나 비었으면 기본값 폴백).</summary>
public class LibraryService
{
    /// <summary>
    /// Every method opens its own connection with this string, and Connection Timeout=12 limits how
    /// long OpenAsync waits.
    /// </summary>
    private const string ConnectionString =
        "Server=db.example;Database=library_db;User Id=app_user;Password=<password>;TrustServerCertificate=False;Encrypt=False;Connection Timeout=12;";

    /// <summary>
    /// Fallback set of key, display label and icon. Categories returns it whenever the cache is
    /// null, and LoadCategoriesAsync copies it into an empty cache when the table gives no rows.
    /// </summary>
    public static readonly (string Key, string Label, string Icon)[] DefaultCategories = new[]
    {
        ("oem", "순정 재설치", "🚗"),
        ("mapprog", "지도프로그램 재설치", "🗺"),
        ("firmware", "펌웨어", "🔧"),
        ("format", "초기화·포맷", "💾"),
        ("blackbox", "블랙박스 뷰어", "🎥"),
        ("manual", "매뉴얼·호환표", "📖"),
        ("etc", "기타", "📎"),
    };

    // 캐시된 카테고리 목록(LoadCategoriesAsync 후 갱신). 초기엔 기본값.
    private static List<(string Key, string Label, string Icon)>? _cats;
    /// <summary>
    /// The cast lets the list and the array meet in one ?? expression. Because _cats is static,
    /// every instance shares the same cache.
    /// </summary>
    public static IReadOnlyList<(string Key, string Label, string Icon)> Categories => (IReadOnlyList<(string Key, string Label, string Icon)>?)_cats ?? DefaultCategories;

    /// <summary>DB에서 카테고리 로드 → 캐시. 비면 기존 캐시 또는 기본값 유지.</summary>
    public async Task<IReadOnlyList<(string Key, string Label, string Icon)>> LoadCategoriesAsync()
    {
        var list = new List<(string, string, string)>();
        // Any failure while connecting, querying or reading is swallowed. Rows already read before
        // a failure still count, so a partly read list can replace the cache.
        try
        {
            using var conn = new SqlConnection(ConnectionString);
            await conn.OpenAsync();
            // Only active rows are read, ordered by sort_order with cat_key as tiebreak. ISNULL
            // turns a NULL icon into an empty string, and the IsDBNull checks also cover label.
            using var cmd = new SqlCommand("SELECT cat_key, label, ISNULL(icon,'') FROM dalvavel_library_category WHERE is_active=1 ORDER BY sort_order, cat_key", conn);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add((r.GetString(0), r.IsDBNull(1) ? "" : r.GetString(1), r.IsDBNull(2) ? "" : r.GetString(2)));
        }
        catch { }
        // A non-empty result replaces the cache. An empty one keeps any existing cache, or seeds a
        // null cache with a copy of the seven defaults.
        if (list.Count > 0) _cats = list;
        else _cats ??= new List<(string, string, string)>(DefaultCategories);
        // Returns the shared cached list itself, not a copy.
        return _cats;
    }

    public static string CategoryLabel(string key)
    {
        // Linear scan for an exact, case-sensitive key match. For example, "firmware" gives "펌웨어"
        // and an unknown "xyz" gives "xyz" back; only a null key gives 기타.
        foreach (var (k, label, _) in Categories) if (k == key) return label;
        return key ?? "기타";
    }

    public static string CategoryIcon(string key)
    {
        // A known key whose icon is empty returns the empty string. Only unmatched keys get this
        // fallback, which is the same icon as the etc default.
        foreach (var (k, _, icon) in Categories) if (k == key) return icon;
        return "📎";
    }

    /// <summary>관리자용: 전체 목록(비활성 포함).</summary>
    public async Task<List<CategoryRow>> ListCategoriesAsync()
    {
        // Unlike LoadCategoriesAsync, errors here reach the caller, and the cache is neither read
        // nor changed.
        var list = new List<CategoryRow>();
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand("SELECT cat_key, label, ISNULL(icon,''), sort_order, is_active FROM dalvavel_library_category ORDER BY sort_order, cat_key", conn);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new CategoryRow(r.GetString(0),
                r.IsDBNull(1) ? "" : r.GetString(1), r.IsDBNull(2) ? "" : r.GetString(2),
                Convert.ToInt32(r.GetValue(3)), !r.IsDBNull(4) && Convert.ToBoolean(r.GetValue(4))));
        return list;
    }

    /// <summary>추가(새 키) 또는 수정(기존 키) — MERGE.</summary>
    public async Task UpsertCategoryAsync(string key, string label, string? icon, int sortOrder, bool active)
    {
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        // MERGE on cat_key overwrites all four other columns for an existing key and inserts a new
        // key otherwise. A null icon is stored as NULL, which the readers above show as an empty
        // string.
        const string sql = @"MERGE dalvavel_library_category AS t USING (SELECT @k AS cat_key) AS s ON t.cat_key=s.cat_key
WHEN MATCHED THEN UPDATE SET label=@l, icon=@i, sort_order=@o, is_active=@a
WHEN NOT MATCHED THEN INSERT (cat_key,label,icon,sort_order,is_active) VALUES (@k,@l,@i,@o,@a);";
        using var cmd = new SqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@k", key);
        cmd.Parameters.AddWithValue("@l", label ?? "");
        cmd.Parameters.AddWithValue("@i", (object?)icon ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@o", sortOrder);
        cmd.Parameters.AddWithValue("@a", active);
        await cmd.ExecuteNonQueryAsync();
        // After this, a new or changed category is not visible through Categories until
        // LoadCategoriesAsync runs again.
        _cats = null; // 캐시 리셋
    }

    /// <summary>사용중인 항목이 있으면 그 개수 반환(>0) — 미사용이면 삭제 후 0 반환.</summary>
    public async Task<int> DeleteCategoryAsync(string key)
    {
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        // Counts entries of any active state whose category equals the key. The count and the
        // delete run as two separate statements on one connection.
        using var chk = new SqlCommand("SELECT COUNT(*) FROM dalvavel_library WHERE category=@k", conn);
        chk.Parameters.AddWithValue("@k", key);
        var n = Convert.ToInt32(await chk.ExecuteScalarAsync());
        // For example, three entries still using "firmware" return 3 and nothing is deleted. A key
        // that does not exist still returns 0.
        if (n > 0) return n;
        using var del = new SqlCommand("DELETE FROM dalvavel_library_category WHERE cat_key=@k", conn);
        del.Parameters.AddWithValue("@k", key);
        await del.ExecuteNonQueryAsync();
        _cats = null;
        return 0;
    }

    public static string HumanSize(long? bytes)
    {
        // Null, zero and negative sizes all show as empty text.
        if (bytes is null or <= 0) return "";
        double v = bytes.Value; string[] u = {"B", "KB", "MB", "GB"}; int i = 0;
        // Divides by 1024 until the value is under 1024 or the unit reaches GB. Bytes show with no
        // decimals and larger units with at most one, so 1536 gives "1.5 KB" and 2 TB gives "2048
        // GB".
        while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
        return (i == 0 ? $"{v:0}" : $"{v:0.#}") + " " + u[i];
    }

    public async Task<List<LibraryItem>> ListAsync(bool activeOnly, string? category = null, string? keyword = null)
    {
        var list = new List<LibraryItem>();
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        // "1=1" lets each optional filter be added with AND. Only fixed SQL text is concatenated,
        // and caller values go through @cat and @kw.
        var where = " WHERE 1=1";
        if (activeOnly) where += " AND is_active=1";
        if (!string.IsNullOrWhiteSpace(category)) where += " AND category=@cat";
        // A whitespace-only category or keyword adds no filter. The keyword is matched as a
        // substring of title, content or vendor.
        if (!string.IsNullOrWhiteSpace(keyword)) where += " AND (title LIKE @kw OR content LIKE @kw OR vendor LIKE @kw)";
        using var cmd = new SqlCommand(
            "SELECT inx, category, title, vendor, file_url, file_name, file_size," +
            "        is_active, is_pinned, views, writer, reg_date FROM dalvavel_library" + where +
            " ORDER BY is_pinned DESC, sort_order DESC, reg_date DESC, inx DESC", conn);
        if (!string.IsNullOrWhiteSpace(category)) cmd.Parameters.AddWithValue("@cat", category);
        // The keyword is trimmed and wrapped in %. Any % or _ it contains keeps its LIKE wildcard
        // meaning.
        if (!string.IsNullOrWhiteSpace(keyword)) cmd.Parameters.AddWithValue("@kw", "%" + keyword.Trim() + "%");

        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // content is not selected, so Content is always null here. A NULL category becomes
            // "etc", a NULL title becomes "", and a NULL reg_date becomes DateTime.MinValue.
            list.Add(new LibraryItem(
                Convert.ToInt32(r.GetValue(0)),
                r.IsDBNull(1) ? "etc" : r.GetString(1),
                r.IsDBNull(2) ? "" : r.GetString(2),
                null,
                r.IsDBNull(3) ? null : r.GetString(3),
                r.IsDBNull(4) ? null : r.GetString(4),
                r.IsDBNull(5) ? null : r.GetString(5),
                r.IsDBNull(6) ? null : Convert.ToInt64(r.GetValue(6)),
                !r.IsDBNull(7) && Convert.ToBoolean(r.GetValue(7)),
                !r.IsDBNull(8) && Convert.ToBoolean(r.GetValue(8)),
                r.IsDBNull(9) ? 0 : Convert.ToInt32(r.GetValue(9)),
                r.IsDBNull(10) ? null : r.GetString(10),
                r.IsDBNull(11) ? DateTime.MinValue : Convert.ToDateTime(r.GetValue(11))));
        }
        return list;
    }

    /// <summary>
    /// Returns null when no row has this inx. It uses the same defaults as ListAsync, but content
    /// is selected, so column indexes from 3 on are shifted by one.
    /// </summary>
    public async Task<LibraryItem?> GetAsync(int inx)
    {
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand(
            "SELECT inx, category, title, content, vendor, file_url, file_name, file_size," +
            "        is_active, is_pinned, views, writer, reg_date FROM dalvavel_library WHERE inx=@inx", conn);
        cmd.Parameters.AddWithValue("@inx", inx);
        using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return null;
        return new LibraryItem(
            Convert.ToInt32(r.GetValue(0)),
            r.IsDBNull(1) ? "etc" : r.GetString(1),
            r.IsDBNull(2) ? "" : r.GetString(2),
            r.IsDBNull(3) ? null : r.GetString(3),
            r.IsDBNull(4) ? null : r.GetString(4),
            r.IsDBNull(5) ? null : r.GetString(5),
            r.IsDBNull(6) ? null : r.GetString(6),
            r.IsDBNull(7) ? null : Convert.ToInt64(r.GetValue(7)),
            !r.IsDBNull(8) && Convert.ToBoolean(r.GetValue(8)),
            !r.IsDBNull(9) && Convert.ToBoolean(r.GetValue(9)),
            r.IsDBNull(10) ? 0 : Convert.ToInt32(r.GetValue(10)),
            r.IsDBNull(11) ? null : r.GetString(11),
            r.IsDBNull(12) ? DateTime.MinValue : Convert.ToDateTime(r.GetValue(12)));
    }

    /// <summary>
    /// Best-effort: errors are swallowed so a failed count never stops the caller. The increment
    /// happens in SQL, and a NULL views value stays NULL because NULL+1 is NULL.
    /// </summary>
    public async Task IncrementViewsAsync(int inx)
    {
        try
        {
            using var conn = new SqlConnection(ConnectionString);
            await conn.OpenAsync();
            using var cmd = new SqlCommand("UPDATE dalvavel_library SET views=views+1 WHERE inx=@inx", conn);
            cmd.Parameters.AddWithValue("@inx", inx);
            await cmd.ExecuteNonQueryAsync();
        }
        catch { }
    }

    /// <summary>새 항목 등록 → 신규 inx 반환.</summary>
    public async Task<int> InsertAsync(string category, string title, string? content, string? vendor,
        string? fileUrl, string? fileName, long? fileSize, bool active, bool pinned, string? writer)
    {
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        // OUTPUT INSERTED.inx returns the generated key as the scalar that ExecuteScalarAsync
        // reads. reg_date comes from the database server's clock.
        using var cmd = new SqlCommand(
            @"INSERT INTO dalvavel_library (category, title, content, vendor, file_url, file_name, file_size,
 is_active, is_pinned, writer, reg_date) OUTPUT INSERTED.inx VALUES
(@cat, @title, @content, @vendor, @url, @fname, @fsize, @active, @pin, @writer, SYSDATETIME())", conn);
        cmd.Parameters.AddWithValue("@cat", category ?? "etc");
        cmd.Parameters.AddWithValue("@title", title ?? "");
        cmd.Parameters.AddWithValue("@content", (object?)content ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@vendor", (object?)vendor ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@url", (object?)fileUrl ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@fname", (object?)fileName ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@fsize", (object?)fileSize ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@active", active);
        cmd.Parameters.AddWithValue("@pin", pinned);
        // A null writer is stored as 관리자, a null category as etc and a null title as an empty
        // string.
        cmd.Parameters.AddWithValue("@writer", writer ?? "관리자");
        return Convert.ToInt32(await cmd.ExecuteScalarAsync());
    }

    /// <summary>
    /// Overwrites every editable column, so passing null for the file fields clears them. writer,
    /// views, sort_order and reg_date are left unchanged, and an unknown inx updates nothing
    /// without error.
    /// </summary>
    public async Task UpdateAsync(int inx, string category, string title, string? content, string? vendor,
        string? fileUrl, string? fileName, long? fileSize, bool active, bool pinned)
    {
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand(
            @"UPDATE dalvavel_library SET category=@cat, title=@title, content=@content, vendor=@vendor,
 file_url=@url, file_name=@fname, file_size=@fsize, is_active=@active, is_pinned=@pin WHERE inx=@inx", conn);
        cmd.Parameters.AddWithValue("@cat", category ?? "etc");
        cmd.Parameters.AddWithValue("@title", title ?? "");
        cmd.Parameters.AddWithValue("@content", (object?)content ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@vendor", (object?)vendor ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@url", (object?)fileUrl ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@fname", (object?)fileName ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@fsize", (object?)fileSize ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@active", active);
        cmd.Parameters.AddWithValue("@pin", pinned);
        cmd.Parameters.AddWithValue("@inx", inx);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Changes only is_active. An inactive entry is dropped from ListAsync results when activeOnly
    /// is true.
    /// </summary>
    public async Task SetActiveAsync(int inx, bool active)
    {
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand("UPDATE dalvavel_library SET is_active=@a WHERE inx=@inx", conn);
        cmd.Parameters.AddWithValue("@a", active);
        cmd.Parameters.AddWithValue("@inx", inx);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Removes only the database row, leaving whatever file_url points to untouched.
    /// </summary>
    public async Task DeleteAsync(int inx)
    {
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand("DELETE FROM dalvavel_library WHERE inx=@inx", conn);
        cmd.Parameters.AddWithValue("@inx", inx);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Shared by ListAsync and GetAsync, and only GetAsync fills Content.
    /// </summary>
    public record LibraryItem(int Inx, string Category, string Title, string? Content, string? Vendor,
        string? FileUrl, string? FileName, long? FileSize, bool Active, bool Pinned, int Views,
        string? Writer, DateTime RegDate);

    /// <summary>
    /// Row shape returned by ListCategoriesAsync, which includes inactive categories along with
    /// their sort order.
    /// </summary>
    public record CategoryRow(string Key, string Label, string Icon, int SortOrder, bool Active);
}
