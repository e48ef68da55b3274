using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using PRIDENEX.Remote;

namespace BrateNex.Tests.Remote;

static class Loopback
{
    // Every test in this assembly asks only this machine when it searches for servers.
    [ModuleInitializer]
    internal static void Keep() => PRIDENEXBeacon.Broadcast = IPAddress.Loopback;
}

public class RemoteTests
{
    [Fact]
    public async Task DiscoversAServerByItsBeacon()
    {
        using var beacon = new PRIDENEXBeacon("toy server", 47999, () => "toy-model");
        var found = await PRIDENEXBeacon.FindAsync(900);
        var server = Assert.Single(found, s => s.Name == "toy server");
        Assert.Equal(("127.0.0.1", 47999, "toy-model"), (server.Address, server.Port, server.Model));
    }

    [Fact]
    public async Task ConnectsWithTheTokenAndRefusesAnother()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        string token = PRIDENEXLink.Fresh();
        try
        {
            async Task<(PRIDENEXLink Client, PRIDENEXLink Server)> open(string key)
            {
                var tcp = new TcpClient();
                await tcp.ConnectAsync(IPAddress.Loopback, port);
                var accepted = await listener.AcceptTcpClientAsync();
                using var limit = new CancellationTokenSource(5000);
                var server = PRIDENEXLink.AcceptAsync(accepted.GetStream(), token, limit.Token);
                var client = await PRIDENEXLink.ConnectAsync(tcp.GetStream(), key, limit.Token);
                return (client, await server);
            }

            var (client, server) = await open(token);
            using (client) using (server)
            {
                await client.SendAsync(new JsonObject { ["type"] = "hello" });
                Assert.Equal("hello", (await server.ReceiveAsync())?["type"]?.ToString());
                await server.SendAsync(new JsonObject { ["type"] = "welcome", ["text"] = new string('x', 100_000) });
                Assert.Equal(100_000, (await client.ReceiveAsync())?["text"]?.ToString().Length);
            }

            var (stranger, guarded) = await open(PRIDENEXLink.Token("wrong secret"));
            using (stranger) using (guarded)
            {
                await stranger.SendAsync(new JsonObject { ["type"] = "hello" });
                var refused = await Assert.ThrowsAsync<PRIDENEXLinkException>(() => guarded.ReceiveAsync());
                Assert.Contains("token does not match", refused.Message);
            }

            // Something that does not speak the link gets no reply.
            using var other = new TcpClient();
            await other.ConnectAsync(IPAddress.Loopback, port);
            using var accepted = await listener.AcceptTcpClientAsync();
            await other.GetStream().WriteAsync(new byte[20]);
            await Assert.ThrowsAsync<PRIDENEXLinkException>(() => PRIDENEXLink.AcceptAsync(accepted.GetStream(), token));
        }
        finally { listener.Stop(); }
    }
}
