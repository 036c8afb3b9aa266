using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Windows.Forms;
using Dalvavel.Core.Services;
using Dalvavel.UI.Forms;
using Dalvavel.UI.RemoteSupport;
using Microsoft.Data.SqlClient;

namespace Dalvavel.Tests;

/// <summary>A store agent (Host) and a staff channel (Viewer) meeting through the relay stand-in.</summary>
public class RemoteSupportTests
{
    private const int Port = 5900;   // DalvavelSettings.RemoteSupportPort's default

    private static void EnsureRelay()
    {
        bool Up()
        {
            try { using var c = new TcpClient(); c.Connect("127.0.0.1", Port); return true; } catch { return false; }
        }
        if (Up()) return;
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs", "relay"))) dir = Path.GetDirectoryName(dir)!;
        Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(dir, "stubs", "relay", "relay_stub.py")}\" --port {Port}")
            { UseShellExecute = false });
        for (int i = 0; i < 50 && !Up(); i++) Thread.Sleep(100);
    }

    private static async Task<(RemoteMsg type, byte[] payload)> Next(RemoteChannel ch, RemoteMsg want)
    {
        while (true)
        {
            var t = ch.ReceiveAsync();
            Assert.Same(t, await Task.WhenAny(t, Task.Delay(20000)));
            var m = await t;
            Assert.NotNull(m);
            if (m!.Value.type == want) return m.Value;
        }
    }

    [Fact]
    public async Task ViewerWithTheCodeGetsAFullFrameAndAWrongCodeCannotReadTheHost()
    {
        EnsureRelay();
        var code = RemoteSupportAgent.RequestSession("127.0.0.1", Port);
        using (var ch = new RemoteChannel(await RemoteSupportAgent.ConnectRelayAsync("127.0.0.1", Port, RelayRole.Viewer, code), code))
        {
            await Next(ch, RemoteMsg.Hello);
            await ch.SendAsync(RemoteMsg.Hello, RemoteChannel.BuildHello(0, 0, "test"));
            await Next(ch, RemoteMsg.Accepted);
            Assert.True(RemoteSupportAgent.IsSharing);
            await ch.SendAsync(RemoteMsg.WantFull, Array.Empty<byte>());
            var tiles = await Next(ch, RemoteMsg.Tiles);
            // x, y, then a PNG
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, tiles.payload.Skip(8).Take(4).ToArray());
            await RemoteSupportAgent.EndSessionAsync();
        }

        // 같은 세션(중계 id)에 붙어도 다른 코드로는 Host 의 첫 프레임을 열지 못한다.
        var code2 = RemoteSupportAgent.RequestSession("127.0.0.1", Port);
        var client = await RemoteSupportAgent.ConnectRelayAsync("127.0.0.1", Port, RelayRole.Viewer, code2);
        using var wrong = new RemoteChannel(client, code2 == "123456" ? "654321" : "123456");
        await Assert.ThrowsAnyAsync<CryptographicException>(() => wrong.ReceiveAsync());
    }

    [Fact]
    public async Task StaffViewerGivenAWrongCodeSaysSoWithinTheTimeout()
    {
        EnsureRelay();
        var settings = new AppSettingsService();
        var saved = settings.Load();
        var s = settings.Load();
        s.RemoteSupportHost = "127.0.0.1";   // the relay stand-in
        settings.Save(s);
        try
        {
            var id = await MainFormHost.NewApprovedBranchAsync();
            using (var conn = new SqlConnection(TestDb.Connection))
            {
                await conn.OpenAsync();
                using var cmd = new SqlCommand("UPDATE branchplus2 SET branch_grant = 'superadmin' WHERE id = @id", conn);
                cmd.Parameters.AddWithValue("@id", id);
                await cmd.ExecuteNonQueryAsync();
            }
            using var host = new MainFormHost();
            host.LogIn(id, "first-pw1");
            host.Ui(() => host.Get<Button>("btnNavInavi2D").PerformClick());
            var viewer = host.WaitForForm<RemoteViewerForm>();
            Assert.NotNull(viewer);
            T Field<T>(string name) => (T)typeof(RemoteViewerForm).GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(viewer)!;
            // 000000 is never a session code (NewSessionCode gives 100000-999999), so no store waits on it.
            host.Ui(() => { Field<TextBox>("_txtCode").Text = "000000"; Field<Button>("_btnConnect").PerformClick(); });
            Assert.True(host.WaitFor(() => Field<Label>("_lblStatus").Text == "번호가 맞지 않습니다.", 25));
            host.Ui(() => viewer!.Close());
        }
        finally { settings.Save(saved); }
    }
}
