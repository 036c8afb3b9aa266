/*
 * Reads and writes notice posts in dalvavel_notice and their comments in dalvavel_notice_comment
 * through parameterized SQL. Every method opens its own connection from the ConnectionString
 * constant and disposes it before returning, so no state is kept between calls. ListAsync returns
 * summary rows with a per-post comment count but no body, while GetAsync returns one post with its
 * body. IncrementViewsAsync is a separate call, so callers bump the view count themselves.
 * Comments are stored flat with an optional parent_inx, and both delete methods remove the
 * dependent comment rows in the same command.
 */
using Microsoft.Data.SqlClient;
namespace Dalvavel.Core.Services;

/// <summary>공지사항 — 직접 dalvavel_notice 테이블.</summary>
public class NoticeService
{
    const string ConnectionString = "Server=db.example;Database=appdb;User Id=app_user;Password=<password>;TrustServerCertificate=False;Encrypt=True;Connection Timeout=12;";

    // board: 게시판 구분(기본 "notice"), keyword: 제목/본문에 그 단어가 든 글만 (검색)
    public async Task<List<NoticePost>> ListAsync(string board, string? keyword = null)
    {
        var list = new List<NoticePost>();
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        // A null or whitespace-only keyword adds no filter; otherwise the same @kw pattern is
        // matched against both title and body.
        string where = " WHERE board=@board";
        if (!string.IsNullOrWhiteSpace(keyword)) where += " AND (title LIKE @kw OR content LIKE @kw)";
        // Pinned posts come first, then the newest by reg_date, with inx DESC ordering posts that
        // share a reg_date. The correlated subquery counts comments per post, so no join can
        // duplicate post rows.
        using var cmd = new SqlCommand(@"SELECT inx, title, writer, reg_date, views, is_pinned, (SELECT COUNT(*) FROM dalvavel_notice_comment c WHERE c.notice_inx = dalvavel_notice.inx) cmts FROM dalvavel_notice" + where + " ORDER BY is_pinned DESC, reg_date DESC, inx DESC", conn);
        // A null board falls back to "notice".
        cmd.Parameters.AddWithValue("@board", board ?? "notice");
        // The keyword is trimmed and wrapped for a contains match, e.g. " sale " becomes "%sale%".
        if (!string.IsNullOrWhiteSpace(keyword)) cmd.Parameters.AddWithValue("@kw", "%" + keyword.Trim() + "%");
        using var r = await cmd.ExecuteReaderAsync();
        // Content is passed as null because the list query never selects it; NULL columns map to
        // "", null, DateTime.MinValue, 0 or false.
        while (await r.ReadAsync())
            list.Add(new NoticePost(
                Convert.ToInt32(r.GetValue(0)),
                r.IsDBNull(1) ? "" : r.GetString(1),
                null,
                r.IsDBNull(2) ? null : r.GetString(2),
                r.IsDBNull(3) ? DateTime.MinValue : Convert.ToDateTime(r.GetValue(3)),
                r.IsDBNull(4) ? 0 : Convert.ToInt32(r.GetValue(4)),
                !r.IsDBNull(5) && Convert.ToBoolean(r.GetValue(5)),
                r.IsDBNull(6) ? 0 : Convert.ToInt32(r.GetValue(6))));
        return list;
    }

    public async Task<NoticePost?> GetAsync(int inx)
    {
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand(@"SELECT inx, title, content, writer, reg_date, views, is_pinned FROM dalvavel_notice WHERE inx=@inx", conn);
        cmd.Parameters.AddWithValue("@inx", inx);
        using var r = await cmd.ExecuteReaderAsync();
        // An unknown inx gives null; Comments keeps its default 0 here, since only ListAsync
        // counts comments.
        if (!await r.ReadAsync()) return null;
        return new NoticePost(
            Convert.ToInt32(r.GetValue(0)),
            r.IsDBNull(1) ? "" : r.GetString(1),
            r.IsDBNull(2) ? null : r.GetString(2),
            r.IsDBNull(3) ? null : r.GetString(3),
            r.IsDBNull(4) ? DateTime.MinValue : Convert.ToDateTime(r.GetValue(4)),
            r.IsDBNull(5) ? 0 : Convert.ToInt32(r.GetValue(5)),
            !r.IsDBNull(6) && Convert.ToBoolean(r.GetValue(6)));
    }

    public async Task IncrementViewsAsync(int inx)
    {
        // Any failure, including a connection error, is swallowed, so a view count that fails to
        // rise never breaks the caller; an unknown inx updates nothing.
        try
        {
            using var conn = new SqlConnection(ConnectionString);
            await conn.OpenAsync();
            using var cmd = new SqlCommand("UPDATE dalvavel_notice SET views = views + 1 WHERE inx=@inx", conn);
            cmd.Parameters.AddWithValue("@inx", inx);
            await cmd.ExecuteNonQueryAsync();
        }
        catch { }
    }

    public async Task<int> InsertAsync(string board, string title, string? content, string? writer, bool pinned)
    {
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        // reg_date comes from the database clock and views start at 0; SCOPE_IDENTITY in the same
        // batch returns the new post's inx, which is the method's result.
        using var cmd = new SqlCommand("INSERT INTO dalvavel_notice(board, title, content, writer, reg_date, views, is_pinned) VALUES(@board, @t, @c, @w, GETDATE(), 0, @p); SELECT CAST(SCOPE_IDENTITY() AS INT);", conn);
        cmd.Parameters.AddWithValue("@board", board ?? "notice");
        cmd.Parameters.AddWithValue("@t", title ?? "");
        cmd.Parameters.AddWithValue("@c", content ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@w", writer ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@p", pinned);
        var v = await cmd.ExecuteScalarAsync();
        return v == null ? 0 : Convert.ToInt32(v);
    }

    public async Task UpdateAsync(int inx, string title, string? content, bool pinned)
    {
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        // Board, writer, reg_date and views are left unchanged; an unknown inx updates no rows and
        // raises nothing.
        using var cmd = new SqlCommand("UPDATE dalvavel_notice SET title=@t, content=@c, is_pinned=@p WHERE inx=@inx", conn);
        cmd.Parameters.AddWithValue("@t", title ?? "");
        cmd.Parameters.AddWithValue("@c", content ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@p", pinned);
        cmd.Parameters.AddWithValue("@inx", inx);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task DeleteAsync(int inx)
    {
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        // Comments are deleted before the post in one batch, so no comment is left pointing at a
        // removed inx.
        using var cmd = new SqlCommand("DELETE FROM dalvavel_notice_comment WHERE notice_inx=@inx; DELETE FROM dalvavel_notice WHERE inx=@inx", conn);
        cmd.Parameters.AddWithValue("@inx", inx);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<List<Comment>> ListCommentsAsync(int noticeInx)
    {
        var list = new List<Comment>();
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        // Comments come back oldest first as a flat list; callers use ParentInx to tell replies
        // apart, and a NULL parent_inx stays null for top-level comments.
        using var cmd = new SqlCommand("SELECT inx, notice_inx, writer, content, reg_date, parent_inx FROM dalvavel_notice_comment WHERE notice_inx=@n ORDER BY reg_date, inx", conn);
        cmd.Parameters.AddWithValue("@n", noticeInx);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new Comment(
                Convert.ToInt32(r.GetValue(0)),
                Convert.ToInt32(r.GetValue(1)),
                r.IsDBNull(2) ? null : r.GetString(2),
                r.IsDBNull(3) ? "" : r.GetString(3),
                r.IsDBNull(4) ? DateTime.MinValue : Convert.ToDateTime(r.GetValue(4)),
                r.IsDBNull(5) ? null : Convert.ToInt32(r.GetValue(5))));
        return list;
    }

    public async Task<int> AddCommentAsync(int noticeInx, string? writer, string content, int? parentInx = null)
    {
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        using var cmd = new SqlCommand("INSERT INTO dalvavel_notice_comment(notice_inx, writer, content, reg_date, parent_inx) VALUES(@n, @w, @c, GETDATE(), @p); SELECT CAST(SCOPE_IDENTITY() AS INT);", conn);
        cmd.Parameters.AddWithValue("@n", noticeInx);
        cmd.Parameters.AddWithValue("@w", writer ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@c", content ?? "");
        // A null parentInx stores a top-level comment; a value makes this row a reply to that
        // comment.
        cmd.Parameters.AddWithValue("@p", parentInx ?? (object)DBNull.Value);
        var v = await cmd.ExecuteScalarAsync();
        return v == null ? 0 : Convert.ToInt32(v);
    }

    // 댓글(원본)과 그 하위 답글(parent_inx = 그 inx)을 함께 삭제
    public async Task DeleteCommentAsync(int commentInx)
    {
        using var conn = new SqlConnection(ConnectionString);
        await conn.OpenAsync();
        // Only one level is removed: a row whose parent_inx points at a deleted reply, rather than
        // at commentInx, is kept.
        using var cmd = new SqlCommand("DELETE FROM dalvavel_notice_comment WHERE inx=@i OR parent_inx=@i", conn);
        cmd.Parameters.AddWithValue("@i", commentInx);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Comments defaults to 0 and is set only by ListAsync; Content is null in list results.
    /// </summary>
    public record NoticePost(int Inx, string? Title, string? Content, string? Writer, DateTime RegDate, int Views, bool Pinned, int Comments = 0);
    public record Comment(int Inx, int NoticeInx, string? Writer, string Content, DateTime RegDate, int? ParentInx = null);
}
