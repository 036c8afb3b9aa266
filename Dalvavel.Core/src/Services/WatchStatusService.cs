/*
 * Reads every row of dbo.watch_status, ordered by name, into Row records, opening a new connection
 * on each call. Text columns are turned into empty strings in SQL, so LogAt is the only field of a
 * Row that can be null.
 */
using Microsoft.Data.SqlClient;

namespace Dalvavel.Core.Services;

/// <summary>
/// DB 감시 상태 조회 (dbo.watch_status).
/// </summary>
public sealed class WatchStatusService
{
    public sealed record Row(string Name, bool Alive, string LogName, DateTime? LogAt, string LastLine, string Problem, DateTime UpdatedAt);

    private readonly string _connectionString =
        "Server=db.mapdata.example;Database=watch_db;User Id=watch_user;Password=<DB_PASSWORD>;" +
        "TrustServerCertificate=True;Encrypt=False;Connection Timeout=10;";

    public async Task<List<Row>> ListAsync()
    {
        var rows = new List<Row>();
        using var cn = new SqlConnection(_connectionString);
        await cn.OpenAsync();
        // ISNULL keeps GetString from throwing on NULL text. log_at stays nullable and is checked
        // with IsDBNull instead.
        using var cmd = new SqlCommand(
            "SELECT name, alive, ISNULL(log_name,''), log_at, ISNULL(last_line,''), ISNULL(problem,''), updated_at FROM dbo.watch_status ORDER BY name", cn);
        using var r = await cmd.ExecuteReaderAsync();
        // Fields are read by ordinal, so the SELECT column order must match the Row constructor.
        // An empty table yields an empty list.
        while (await r.ReadAsync())
            rows.Add(new Row(r.GetString(0), r.GetBoolean(1), r.GetString(2), r.IsDBNull(3) ? null : r.GetDateTime(3),
                             r.GetString(4), r.GetString(5), r.GetDateTime(6)));
        return rows;
    }
}
