/*
 * Creates a hidden product_2012 row for a new version name by copying the first visible row that
 * shares the given deep link (apppath), and returns the new row's id or 0.
 */
using Microsoft.Data.SqlClient;

namespace Dalvavel.Core.Services;

/// <summary>product_2012: 같은 딥링크(apppath)의 기존 행을 복사해 새 버전 행을 숨김 상태로 등록한다.</summary>
public static class OemCardRowService
{
    const string ConnectionString = "Server=db.example;Database=appdb;User Id=app_user;Password=<password>;TrustServerCertificate=True;Encrypt=False;Connection Timeout=10;";

    public static async Task<int> InsertFromDeepLinkAsync(string verName, string stem, string deepLink)
    {
        // A blank version or deep link returns 0 without touching the database.
        if (string.IsNullOrWhiteSpace(verName) || string.IsNullOrWhiteSpace(deepLink)) return 0;
        // XACT_ABORT rolls back on any error, and UPDLOCK, HOLDLOCK keep the memoryver check
        // locked until COMMIT, so concurrent calls for one version cannot both insert. The copy
        // takes the lowest-idx non-hidden row; e.g. model_gubun A and stem X2 give model "[A] X2".
        const string sql = @"
SET XACT_ABORT ON;
BEGIN TRAN;
IF NOT EXISTS (SELECT 1 FROM product_2012 WITH (UPDLOCK, HOLDLOCK) WHERE memoryver = @ver)
BEGIN
    INSERT INTO product_2012 (model_gubun,model_index,model_system,model,capacity,path,site,company,memory,memoryver,apppath,etc,f_name,m_image,system,reg_id,reg_info,reg_info2013,f_namec,date,down01,down02,down03,down04)
    SELECT TOP 1 model_gubun, model_index, 'hide', N'[' + model_gubun + N'] ' + @stem, capacity, path, site, company, @stem, @ver,
           apppath, etc, f_name, m_image, system, reg_id, reg_info, reg_info2013, f_namec, GETDATE(), '', '', '', ''
    FROM product_2012 WHERE apppath = @dl AND ISNULL(model_system,'') <> 'hide' ORDER BY idx;
    SELECT CAST(SCOPE_IDENTITY() AS int);
END
ELSE SELECT 0;
COMMIT;";
        try
        {
            using var conn = new SqlConnection(ConnectionString);
            await conn.OpenAsync();
            using var cmd = new SqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@ver", verName.Trim());
            cmd.Parameters.AddWithValue("@stem", stem.Trim());
            cmd.Parameters.AddWithValue("@dl", deepLink.Trim());
            var v = await cmd.ExecuteScalarAsync();
            // DBNull arises when no source row matched, so 0 means blank input, an existing
            // version, no source row, or any exception caught below.
            return v == null || v is DBNull ? 0 : Convert.ToInt32(v);
        }
        catch (Exception) { return 0; }
    }
}
