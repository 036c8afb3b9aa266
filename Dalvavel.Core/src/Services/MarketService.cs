/*
 * Reads and writes a used-goods board kept in the SQL Server tables dalvavel_market and
 * dalvavel_market_photo, and reads branch contact data from branchplus2. ListAsync loads up to
 * 5000 non-deleted posts, newest first, and filters them in memory. It also sets the static
 * UsingSamples flag, and most other methods check that flag: while sample data is in use they
 * return empty results or false without touching the database. Writes that change a post and its
 * photos together run in one transaction. RegionOf and CleanRegion shorten Korean addresses to
 * region names, both for branch contact lookup and for stored region values.
 */
using Dalvavel.Core.Models;
using Microsoft.Data.SqlClient;

namespace Dalvavel.Core.Services;

/// <summary>중고매물 게시판: 목록·사진 조회, 등록·수정·상태변경·삭제.</summary>
public sealed class MarketService
{
    private readonly string _cs = "Server=db.example;Database=dalvavel24_tory;User Id=YOUR_DB_USER;Password=YOUR_DB_PASSWORD;TrustServerCertificate=True;Encrypt=False;Connection Timeout=10;";
    /// <summary>
    /// Only ListAsync sets this flag. It becomes true when ForceSamples is on or the post table is
    /// missing, and false after a successful read. Because it is static, its value is shared by
    /// every instance, and later calls see whatever the most recent ListAsync decided.
    /// </summary>
    public static bool UsingSamples { get; private set; }
    /// <summary>
    /// When true, ListAsync never opens a connection and LatestAtAsync returns a fixed time. The
    /// other methods feel its effect only through UsingSamples.
    /// </summary>
    public static bool ForceSamples { get; set; }

    /// <summary>
    /// A null or empty category, or "전체", means no category filter. All filtering runs after the
    /// query, so it only sees the newest 5000 rows.
    /// </summary>
    public async Task<List<MarketPost>> ListAsync(string? category = null, string? keyword = null, bool hideSold = false)
    {
        var list = new List<MarketPost>();
        if (ForceSamples) { UsingSamples = true; list = Samples(); }
        else try
        {
            using var conn = new SqlConnection(_cs);
            await conn.OpenAsync();
            // Only the columns wrapped in ISNULL get a default. The code expects the unwrapped
            // ones to be non-null, since they are read with typed getters. The subquery gives each
            // post its photo count without loading any image data.
            using var cmd = new SqlCommand(
                "SELECT TOP 5000 p.inx, p.category, p.title, ISNULL(p.price,0), p.price_type, ISNULL(p.cond,''), ISNULL(p.body,''), " +
                " p.branch_id, ISNULL(p.shop_name,''), ISNULL(p.region,''), ISNULL(p.phone,''), p.status, p.views, p.created_at, " +
                " (SELECT COUNT(*) FROM dalvavel_market_photo f WHERE f.post_inx=p.inx) " +
                "FROM dalvavel_market p WHERE p.deleted=0 ORDER BY p.created_at DESC", conn);
            cmd.CommandTimeout = 20;
            using var r = await cmd.ExecuteReaderAsync();
            // The ordinals below follow the SELECT list order, so reordering the query means
            // renumbering the getters. Region goes through CleanRegion so that stored full
            // addresses come out as short names.
            while (await r.ReadAsync())
                list.Add(new MarketPost
                {
                    Id = r.GetInt32(0), Category = r.GetString(1), Title = r.GetString(2), Price = r.GetInt32(3),
                    PriceType = r.GetByte(4), Condition = r.GetString(5), Body = r.GetString(6), BranchId = r.GetString(7),
                    ShopName = r.GetString(8), Region = CleanRegion(r.GetString(9)), Phone = r.GetString(10),
                    Status = r.GetByte(11), Views = r.GetInt32(12), CreatedAt = r.GetDateTime(13), PhotoCount = r.GetInt32(14)
                });
            // This line is reached only after a full read. SQL error 208 (invalid object name)
            // switches to samples, while other SqlExceptions and connection failures propagate to
            // the caller.
            UsingSamples = false;
        }
        catch (SqlException ex) when (ex.Number == 208) { UsingSamples = true; list = Samples(); }

        IEnumerable<MarketPost> q = list;
        if (!string.IsNullOrEmpty(category) && category != "전체") q = q.Where(p => p.Category == category);
        // Status 2 is the value treated as sold.
        if (hideSold) q = q.Where(p => p.Status != 2);
        if (!string.IsNullOrWhiteSpace(keyword))
        {
            // The keyword is trimmed so that stray spaces do not block matches. Matching is
            // case-insensitive across title, body, shop name and region.
            var k = keyword.Trim();
            q = q.Where(p => p.Title.Contains(k, StringComparison.OrdinalIgnoreCase) || p.Body.Contains(k, StringComparison.OrdinalIgnoreCase)
                          || p.ShopName.Contains(k, StringComparison.OrdinalIgnoreCase) || p.Region.Contains(k, StringComparison.OrdinalIgnoreCase));
        }
        // ToList runs the deferred Where chain once and returns a new list.
        return q.ToList();
    }

    /// <summary>썸네일 배치 조회: 대표사진(seq 최소)만, 글 ID → 썸네일.</summary>
    public async Task<Dictionary<int, byte[]>> ThumbsAsync(IReadOnlyCollection<int> ids)
    {
        var map = new Dictionary<int, byte[]>();
        // Sample mode or an empty id set returns an empty map without a query. Posts that have no
        // photos are simply absent from the result.
        if (UsingSamples || ids.Count == 0) return map;
        try
        {
            using var conn = new SqlConnection(_cs);
            await conn.OpenAsync();
            // The ids are ints, so the joined text contains only digits and commas. For example,
            // ids {3, 7} give "IN (3,7)".
            var csv = string.Join(",", ids.Select(i => i.ToString()));
            using var cmd = new SqlCommand(
                "SELECT f.post_inx, f.thumb FROM dalvavel_market_photo f WHERE f.post_inx IN (" + csv + ") " +
                "AND f.seq = (SELECT MIN(seq) FROM dalvavel_market_photo g WHERE g.post_inx=f.post_inx)", conn);
            cmd.CommandTimeout = 20;
            using var r = await cmd.ExecuteReaderAsync();
            // The subquery keeps only the photo with the smallest seq per post, which is seq 0 as
            // written by InsertAsync and UpdateAsync. Because of the indexer assignment, a tie on
            // seq leaves the last row read.
            while (await r.ReadAsync())
                map[r.GetInt32(0)] = (byte[])r[1];
        }
        catch { }   // 조회 실패 시 빈 결과
        // Any error is swallowed, so the map may be empty or hold only the rows read before the
        // failure.
        return map;
    }

    /// <summary>상세 모달: 한 글 전체 사진(원본만, 순서대로)</summary>
    public async Task<List<byte[]>> PhotosAsync(int postId)
    {
        var list = new List<byte[]>();
        // Sample mode and any failure both return an empty list.
        if (UsingSamples) return list;
        try
        {
            using var conn = new SqlConnection(_cs);
            await conn.OpenAsync();
            // Only the full-size img column is read, ordered by seq, so list positions match the
            // order in which photos were saved.
            using var cmd = new SqlCommand("SELECT img FROM dalvavel_market_photo WHERE post_inx=@i ORDER BY seq", conn);
            cmd.Parameters.AddWithValue("@i", postId);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add((byte[])r[0]);
        }
        catch { }
        return list;
    }

    /// <summary>글 저장 + 사진 (원본+썸네일)</summary>
    public async Task<int> InsertAsync(MarketPost p, IReadOnlyList<(byte[] Img, byte[] Thumb)> photos)
    {
        // This method does not check UsingSamples, and its exceptions reach the caller.
        using var conn = new SqlConnection(_cs);
        await conn.OpenAsync();
        using var tx = conn.BeginTransaction();
        // New posts start with status 0, zero views, server-side time and deleted 0. OUTPUT
        // INSERTED.inx returns the new identity value in the same round trip.
        using var cmd = new SqlCommand(
            "INSERT INTO dalvavel_market (category,title,price,price_type,cond,body,branch_id,shop_name,region,phone,status,views,created_at,deleted) " +
            "OUTPUT INSERTED.inx VALUES (@c,@t,@p,@pt,@cd,@b,@br,@sn,@rg,@ph,0,0,GETDATE(),0)", conn, tx);
        cmd.Parameters.AddWithValue("@c", p.Category); cmd.Parameters.AddWithValue("@t", p.Title);
        cmd.Parameters.AddWithValue("@p", p.Price); cmd.Parameters.AddWithValue("@pt", (byte)p.PriceType);
        cmd.Parameters.AddWithValue("@cd", p.Condition); cmd.Parameters.AddWithValue("@b", p.Body);
        cmd.Parameters.AddWithValue("@br", p.BranchId); cmd.Parameters.AddWithValue("@sn", p.ShopName);
        cmd.Parameters.AddWithValue("@rg", p.Region); cmd.Parameters.AddWithValue("@ph", p.Phone);
        // ExecuteScalar returns the OUTPUT value, which is cast to int here.
        var id = (int)(await cmd.ExecuteScalarAsync())!;
        for (int i = 0; i < photos.Count; i++)
        {
            using var pc = new SqlCommand(
                "INSERT INTO dalvavel_market_photo (post_inx,seq,img,thumb) VALUES (@i,@s,@img,@th)", conn, tx);
            // seq is the photo's index in the list: 0, 1, 2 and so on. Index 0 is the one
            // ThumbsAsync picks as the thumbnail.
            pc.Parameters.AddWithValue("@i", id); pc.Parameters.AddWithValue("@s", (byte)i);
            // A size of -1 declares varbinary(max), so large images are not truncated by an
            // inferred length.
            pc.Parameters.Add("@img", System.Data.SqlDbType.VarBinary, -1).Value = photos[i].Img;
            pc.Parameters.Add("@th", System.Data.SqlDbType.VarBinary, -1).Value = photos[i].Thumb;
            await pc.ExecuteNonQueryAsync();
        }
        // Commit runs only after every photo insert succeeds. An exception before this point
        // leaves the transaction uncommitted, and disposing it rolls back, so a post never appears
        // with only some of its photos.
        tx.Commit();
        return id;
    }

    /// <summary>내 글 상태 변경(예약/판매완료/판매중). 본인 지점 글만(branch_id 조건=본인확인, 관리자는 admin)</summary>
    public async Task<bool> SetStatusAsync(int id, string branchId, int status, bool admin = false)
    {
        // In sample mode nothing is written and the caller gets false.
        if (UsingSamples) return false;
        using var conn = new SqlConnection(_cs);
        await conn.OpenAsync();
        // The admin flag travels as @a, so one statement serves both cases: a non-admin matches
        // only rows whose branch_id equals theirs. A result of false means no row matched that id
        // and owner check.
        using var cmd = new SqlCommand("UPDATE dalvavel_market SET status=@s, updated_at=GETDATE() WHERE inx=@i AND (branch_id=@b OR @a=1)", conn);
        cmd.Parameters.AddWithValue("@s", (byte)status); cmd.Parameters.AddWithValue("@i", id); cmd.Parameters.AddWithValue("@b", branchId); cmd.Parameters.AddWithValue("@a", admin ? 1 : 0);
        return await cmd.ExecuteNonQueryAsync() > 0;
    }

    /// <summary>소프트삭제(deleted=1). 본인 지점 글만(관리자는 admin)</summary>
    public async Task<bool> DeleteAsync(int id, string branchId, bool admin = false)
    {
        if (UsingSamples) return false;
        using var conn = new SqlConnection(_cs);
        await conn.OpenAsync();
        // This is a soft delete. ListAsync, UpdateAsync and LatestAtAsync exclude deleted rows,
        // but the photo rows are kept.
        using var cmd = new SqlCommand("UPDATE dalvavel_market SET deleted=1, updated_at=GETDATE() WHERE inx=@i AND (branch_id=@b OR @a=1)", conn);
        cmd.Parameters.AddWithValue("@i", id); cmd.Parameters.AddWithValue("@b", branchId); cmd.Parameters.AddWithValue("@a", admin ? 1 : 0);
        return await cmd.ExecuteNonQueryAsync() > 0;
    }

    /// <summary>글 수정 + 사진 교체(photos=null이면 사진 유지). 본인 지점 글만(admin이면 타 지점 허용)</summary>
    public async Task<bool> UpdateAsync(MarketPost p, string branchId, bool admin, IReadOnlyList<(byte[] Img, byte[] Thumb)>? photos)
    {
        if (UsingSamples) return false;
        using var conn = new SqlConnection(_cs);
        await conn.OpenAsync();
        using var tx = conn.BeginTransaction();
        // branch_id, shop_name, status and views are not in the SET list, so editing never changes
        // a post's owner, state or counter.
        using var cmd = new SqlCommand(
            "UPDATE dalvavel_market SET category=@c, title=@t, price=@p, price_type=@pt, cond=@cd, body=@b, region=@rg, phone=@ph, updated_at=GETDATE() " +
            "WHERE inx=@i AND deleted=0 AND (branch_id=@br OR @a=1)", conn, tx);
        cmd.Parameters.AddWithValue("@c", p.Category); cmd.Parameters.AddWithValue("@t", p.Title);
        cmd.Parameters.AddWithValue("@p", p.Price); cmd.Parameters.AddWithValue("@pt", (byte)p.PriceType);
        cmd.Parameters.AddWithValue("@cd", p.Condition); cmd.Parameters.AddWithValue("@b", p.Body);
        cmd.Parameters.AddWithValue("@rg", p.Region); cmd.Parameters.AddWithValue("@ph", p.Phone);
        cmd.Parameters.AddWithValue("@i", p.Id); cmd.Parameters.AddWithValue("@br", branchId); cmd.Parameters.AddWithValue("@a", admin ? 1 : 0);
        // Zero rows means the post is missing, deleted, or belongs to another branch while admin
        // is false. Rolling back here leaves the photos untouched.
        if (await cmd.ExecuteNonQueryAsync() == 0) { tx.Rollback(); return false; }
        // A null photos argument keeps the existing photos. An empty list deletes them all and
        // inserts none.
        if (photos != null)
        {
            // The old photos are deleted before the new ones are inserted, so seq restarts at 0
            // and the first new photo becomes the thumbnail.
            using var del = new SqlCommand("DELETE FROM dalvavel_market_photo WHERE post_inx=@i", conn, tx);
            del.Parameters.AddWithValue("@i", p.Id); await del.ExecuteNonQueryAsync();
            for (int i = 0; i < photos.Count; i++)
            {
                using var pc = new SqlCommand("INSERT INTO dalvavel_market_photo (post_inx,seq,img,thumb) VALUES (@i,@s,@img,@th)", conn, tx);
                pc.Parameters.AddWithValue("@i", p.Id); pc.Parameters.AddWithValue("@s", (byte)i);
                pc.Parameters.Add("@img", System.Data.SqlDbType.VarBinary, -1).Value = photos[i].Img;
                pc.Parameters.Add("@th", System.Data.SqlDbType.VarBinary, -1).Value = photos[i].Thumb;
                await pc.ExecuteNonQueryAsync();
            }
        }
        // The post fields and the photo replacement become visible together.
        tx.Commit();
        return true;
    }

    public async Task AddViewAsync(int id)
    {
        // Both sample mode and errors are ignored silently. The counter is incremented without
        // checking the deleted flag.
        if (UsingSamples) return;
        try
        {
            using var conn = new SqlConnection(_cs);
            await conn.OpenAsync();
            using var cmd = new SqlCommand("UPDATE dalvavel_market SET views=views+1 WHERE inx=@i", conn);
            cmd.Parameters.AddWithValue("@i", id);
            await cmd.ExecuteNonQueryAsync();
        }
        catch { }
    }

    /// <summary>전화(매장 휴대폰 우선, 없으면 사무실번호) + 지역(주소에서 도출)을 branchplus2에서.</summary>
    public async Task<(string phone, string region)> ShopContactAsync(string branchId)
    {
        try
        {
            using var conn = new SqlConnection(_cs);
            await conn.OpenAsync();
            // Each field is null-defaulted and trimmed in SQL, so the checks below see only real
            // content.
            using var cmd = new SqlCommand("SELECT TOP 1 LTRIM(RTRIM(ISNULL(branch_cellphone,''))), LTRIM(RTRIM(ISNULL(branch_phone,''))), LTRIM(RTRIM(ISNULL(branch_addr,''))) FROM branchplus2 WHERE id=@i", conn);
            cmd.CommandTimeout = 10;
            cmd.Parameters.AddWithValue("@i", branchId);
            using var r = await cmd.ExecuteReaderAsync();
            // An unknown branch returns the same empty pair as a failed query.
            if (!await r.ReadAsync()) return ("", "");
            var cell = r.GetString(0); var tel = r.GetString(1); var addr = r.GetString(2);
            // The cellphone is preferred whenever it is non-empty after trimming; otherwise the
            // office number is used, which may itself be empty.
            var phone = cell.Length > 0 ? cell : tel;
            return (phone, RegionOf(addr));
        }
        catch { return ("", ""); }
    }

    /// <summary>주소 → 지역명. "경상남도 창원시 창원중앙로" → "창원". 도+시/군 구조는 둘째 단어에서 시/군을 뺌.
    /// 그 밖에는 첫 단어에서 광역 접미사(특별시·특별자치시·특별자치도·광역시)를 제거("부산광역시 해운대구" → "부산").</summary>
    public static string RegionOf(string? addr)
    {
        // Words starting with '[', '(' or a digit are dropped, such as bracketed prefixes and
        // street numbers. w[0] is safe because RemoveEmptyEntries leaves no empty words.
        var words = (addr ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(w => !w.StartsWith("[") && !w.StartsWith("(") && !char.IsDigit(w[0])).ToArray();
        if (words.Length == 0) return "";
        string name;
        // Trace for "경상남도 창원시 창원중앙로": words[1] is "창원시", which ends in 시 and has three characters,
        // so the result is "창원". The minimum length guarantees at least two characters remain
        // after the last one is cut.
        if (words.Length > 1 && (words[1].EndsWith("시") || words[1].EndsWith("군")) && words[1].Length >= 3)
            name = words[1][..^1];            // "경상남도 창원시" → "창원"
        else
        {
            // Trace for "부산광역시 해운대구": "해운대구" ends in 구, so this branch runs, and stripping "광역시"
            // from "부산광역시" leaves "부산".
            name = words[0];
            foreach (var suf in new[] { "특별자치시", "특별자치도", "특별시", "광역시" }) name = name.Replace(suf, "");
            // Only three-character province names are shortened. "경기도" becomes "경기", while "경상남도"
            // stays whole.
            if (name.Length == 3 && name.EndsWith("도")) name = name[..2];   // "경기도" → "경기"
        }
        // If stripping leaves fewer than two characters, the first word is returned instead; for
        // example, a lone "광역시" is returned unchanged.
        return name.Length < 2 ? words[0] : name;
    }

    /// <summary>'[' 또는 숫자로 시작하는 값만 주소로 보고 다시 지역명으로 자르고, 나머지는 그대로 둔다.</summary>
    public static string CleanRegion(string region) =>
        region.Length > 0 && (region[0] == '[' || char.IsDigit(region[0])) ? RegionOf(region) : region;

    /// <summary>지점의 글 등록 여부</summary>
    public async Task<bool> HasPostedAsync(string branchId)
    {
        // Sample mode, an empty branch id and any error all answer true, so callers treat an
        // unknown state as already posted.
        if (UsingSamples || string.IsNullOrEmpty(branchId)) return true;   // 샘플·오류 시 true
        try
        {
            using var conn = new SqlConnection(_cs);
            await conn.OpenAsync();
            using var cmd = new SqlCommand("SELECT TOP 1 1 FROM dalvavel_market WHERE branch_id=@b", conn);
            cmd.CommandTimeout = 10;
            cmd.Parameters.AddWithValue("@b", branchId);
            // SELECT TOP 1 1 yields 1 or no row at all. Deleted posts count too, since there is no
            // deleted filter.
            return await cmd.ExecuteScalarAsync() != null;
        }
        catch { return true; }
    }

    /// <summary>가장 최근 글 작성 시각. 샘플 강제 모드면 3분 전 시각.</summary>
    public async Task<DateTime?> LatestAtAsync()
    {
        // Three minutes back matches the CreatedAt of the newest sample post, Id 1.
        if (ForceSamples) return DateTime.Now.AddMinutes(-3);
        try
        {
            using var conn = new SqlConnection(_cs);
            await conn.OpenAsync();
            using var cmd = new SqlCommand("SELECT MAX(created_at) FROM dalvavel_market WHERE deleted=0", conn);
            cmd.CommandTimeout = 10;
            // MAX over no rows returns DBNull rather than a DateTime, so an empty board gives
            // null, the same as a failure.
            return await cmd.ExecuteScalarAsync() is DateTime d ? d : null;
        }
        catch { return null; }
    }

    /// <summary>테이블 미생성·DB 연결 실패 시 디자인 확인용 샘플</summary>
    public static List<MarketPost> Samples()
    {
        // Times are computed from the clock on each call, so sample ages stay constant relative to
        // now. Ids 5 and 6 carry statuses 1 and 2, which lets the hideSold filter be exercised.
        var now = DateTime.Now;
        return new List<MarketPost>
        {
            new() { Id = 1, Category = "블랙박스", Title = "아이나비 QXD7000 2채널 (32GB 포함)", Price = 120000, Condition = "거의 새것", Body = "장착 3개월 사용, 박스·설명서 다 있습니다.\n전후방 FHD, GPS 포함입니다.", ShopName = "대전봉산", Region = "대전", Phone = "042-000-0000", CreatedAt = now.AddMinutes(-3) },
            new() { Id = 2, Category = "네비게이션", Title = "파인드라이브 iQ 3D 7000 매립형 2대", Price = 80000, PriceType = 1, Condition = "사용감 있음", Body = "탈거품 2대 일괄입니다. 지도 최신으로 넣어 드립니다.", ShopName = "카매니저", Region = "서울", Phone = "010-0000-0000", CreatedAt = now.AddHours(-2) },
            new() { Id = 3, Category = "자동차용품", Title = "후방카메라 새 제품 10개 (박스 미개봉)", Price = 15000, Condition = "새것", Body = "개당 가격입니다. 일괄 시 할인해 드려요.", ShopName = "오토하우스", Region = "익산", Phone = "063-000-0000", CreatedAt = now.AddHours(-5) },
            new() { Id = 4, Category = "매장사고팔기", Title = "경기 남부 썬팅·블랙박스 매장 양도 (권리금 협의)", Price = 0, PriceType = 1, Condition = "", Body = "15평, 장비 일체 포함. 단골 고객 많습니다.\n자세한 것은 전화 주세요.", ShopName = "평택안성서비스", Region = "평택", Phone = "031-000-0000", CreatedAt = now.AddDays(-1) },
            new() { Id = 5, Category = "네비게이션", Title = "현대 순정 5W 내비 본체 (부품용)", Price = 0, PriceType = 2, Condition = "고장·부품용", Body = "화면은 나오는데 터치가 안 됩니다. 부품용으로 가져가세요.", ShopName = "천안네비센터", Region = "천안", Phone = "041-000-0000", CreatedAt = now.AddDays(-2), Status = 1 },
            new() { Id = 6, Category = "블랙박스", Title = "파인뷰 X3300 NEW 1채널 5대", Price = 45000, Condition = "거의 새것", Body = "개당입니다. 메모리 포함.", ShopName = "구로카오디오", Region = "구로", Phone = "02-000-0000", CreatedAt = now.AddDays(-3), Status = 2 },
            new() { Id = 7, Category = "기타", Title = "SD카드 리더기 USB 3.0 20개 일괄", Price = 60000, Condition = "새것", Body = "매장 정리합니다. 일괄만 팝니다.", ShopName = "부산카용품", Region = "부산", Phone = "051-000-0000", CreatedAt = now.AddDays(-4) },
        };
    }
}
