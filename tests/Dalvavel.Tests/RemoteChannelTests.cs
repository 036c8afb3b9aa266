using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Dalvavel.UI.RemoteSupport;

namespace Dalvavel.Tests;

/// <summary>RemoteChannel's sealed frames over a loopback socket whose far end echoes them back.</summary>
public class RemoteChannelTests
{
    [Fact]
    public async Task SealedFrameOpensAgainAndATamperedOneIsRefused()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        using var echo = await listener.AcceptTcpClientAsync();
        listener.Stop();
        using var ch = new RemoteChannel(client, "123456");
        var far = echo.GetStream();

        // 보낸 프레임을 그대로(또는 암호문 한 바이트를 바꿔) 돌려보낸다.
        async Task Echo(bool tamper)
        {
            var frame = new byte[4 + 12 + 1 + 5 + 16];
            for (int got = 0; got < frame.Length; ) got += await far.ReadAsync(frame, got, frame.Length - got);
            if (tamper) frame[4 + 12 + 2] ^= 1;
            await far.WriteAsync(frame, 0, frame.Length);
        }

        await ch.SendAsync(RemoteMsg.Hello, new byte[] { 1, 2, 3, 4, 5 });
        await Echo(false);
        var back = await ch.ReceiveAsync();
        Assert.Equal(RemoteMsg.Hello, back!.Value.type);
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, back.Value.payload);

        await ch.SendAsync(RemoteMsg.Hello, new byte[] { 1, 2, 3, 4, 5 });
        await Echo(true);
        await Assert.ThrowsAnyAsync<CryptographicException>(() => ch.ReceiveAsync());
    }
}
