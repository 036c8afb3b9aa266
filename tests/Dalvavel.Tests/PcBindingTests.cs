using Dalvavel.Core.Services;
using Microsoft.Data.SqlClient;

namespace Dalvavel.Tests;

/// <summary>The login's PC binding: a new PC is bound only where no PC is bound yet.</summary>
public class PcBindingTests
{
    const string Db = "Server=db.example;Database=dalvavel24_tory;User Id=app_user;Password=<password>;TrustServerCertificate=True;Encrypt=False;Connection Timeout=10;";

    static async Task Sql(string sql, string id)
    {
        using var conn = new SqlConnection(Db);
        await conn.OpenAsync();
        using var cmd = new SqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    [Fact]
    public async Task RegisterMachine_binds_an_unbound_branch_once_and_never_over_another_pc()
    {
        var id = "t" + Guid.NewGuid().ToString("N").Substring(0, 12);
        await Sql("INSERT INTO branchplus2 (id, branch_pass, branch_name, onoff, login_fails, regdate) VALUES (@id, 'pw-1234', 'PC묶기', 'on', 0, GETDATE())", id);
        var db = new DatabaseService();

        Assert.True(await db.RegisterMachineAsync(id, "AA-BB-CC-00-11-22", "guid-1", "203.0.113.5"));
        var acc = await db.AuthenticateBranchAsync(id, "pw-1234");
        Assert.Equal("AA-BB-CC-00-11-22", acc!.RegisteredMac);
        Assert.Equal("guid-1", acc.RegisteredPcGuid);

        // A second PC is refused while the first stays bound.
        Assert.False(await db.RegisterMachineAsync(id, "11-22-33-44-55-66", "guid-2", "203.0.113.9"));
        Assert.Equal("AA-BB-CC-00-11-22", (await db.AuthenticateBranchAsync(id, "pw-1234"))!.RegisteredMac);

        // A restricted branch (branch_mac '1') is never bound.
        await Sql("UPDATE branchplus2 SET branch_mac = '1', branch_pcguid = '' WHERE id = @id", id);
        Assert.False(await db.RegisterMachineAsync(id, "11-22-33-44-55-66", "guid-2", ""));
    }
}
