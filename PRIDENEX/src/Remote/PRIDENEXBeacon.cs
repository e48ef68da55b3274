using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace PRIDENEX.Remote;

/// <summary>
/// Finds servers with a datagram on the local network.  A client broadcasts its question.  Every
/// server answers with its own runtime name, model, and TCP port, so the client can connect
/// without naming an address first.
/// </summary>
public sealed class PRIDENEXBeacon : IDisposable {
    /// <summary>The UDP port a network searches.</summary>
    public const int Port = 47811;
    static readonly byte[] question = "PRIDENEX?"u8.ToArray();
    /// <summary>
    /// Where the question is broadcast, from PRIDENEX_BEACON when set.  A loopback address keeps
    /// the question on this machine: no adapter's broadcast is asked then.
    /// </summary>
    public static IPAddress Broadcast { get; set; } =
        IPAddress.TryParse(Environment.GetEnvironmentVariable("PRIDENEX_BEACON"), out IPAddress? address) ? address : IPAddress.Broadcast;
    readonly UdpClient socket;
    readonly CancellationTokenSource stop = new();

    /// <summary>Answers that network's questions with the name and the port TCP listens on.</summary>
    public PRIDENEXBeacon(string name, int port, Func<string> model) {
        // Reuse is set on the socket before it binds.  This lets several servers on a single
        // machine share the port.
        this.socket = new(AddressFamily.InterNetwork);
        // Reuse has to be set before Bind, which would otherwise reject a second server on this
        // port.
        this.socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        this.socket.Client.Bind(new IPEndPoint(IPAddress.Any, PRIDENEXBeacon.Port));
        // The listening loop runs on its own and ends when Dispose cancels it or closes the
        // socket.
        _ = Answer(name, port, model);
    }

    public void Dispose() {
        // Cancelling first makes the loop end quietly instead of reporting a closed socket.
        this.stop.Cancel();
        this.socket.Dispose();
    }

    /// <summary>
    /// Asks every reachable network and gathers every answer received within the time limit, one
    /// entry per connection point, ordered by name.
    /// </summary>
    public static async Task<List<PRIDENEXServerInfo>> FindAsync(int milliseconds = 900, CancellationToken cancel = default) {
        Dictionary<string, PRIDENEXServerInfo> answers = [];
        // Every adapter gets the question, so a server on any reachable network answers.
        using UdpClient socket = new(AddressFamily.InterNetwork) { EnableBroadcast = true };
        // Port zero lets the system pick a free port, and servers reply to that port.
        socket.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
        foreach (IPAddress target in Targets()) {
            try { await socket.SendAsync(PRIDENEXBeacon.question, new IPEndPoint(target, PRIDENEXBeacon.Port), cancel); }
            catch (SocketException) { }  // A network that cannot carry broadcasts simply goes unheard.
        }
        using CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // The time limit covers only the listening phase, because every question has already gone
        // out.
        limit.CancelAfter(milliseconds);
        try {
            while (true) {
                UdpReceiveResult message;
                try { message = await socket.ReceiveAsync(limit.Token); }
                catch (SocketException error) when (error.SocketErrorCode == SocketError.ConnectionReset) {
                    // A question sent where nothing listens, such as the local host, can come back
                    // as a reset.  That is not a fault.
                    continue;
                }
                JsonObject? answer = PRIDENEXBeacon.Parse(message.Buffer);
                // Datagrams that are not JSON objects or lack "pridenex": 1 are ignored.
                if (answer is null || answer["pridenex"]?.GetValue<int>() != 1) continue;
                PRIDENEXServerInfo server = new(
                    message.RemoteEndPoint.Address.ToString(),
                    answer["port"]?.GetValue<int>() ?? PRIDENEXLink.Port,
                    answer["name"]?.ToString() ?? "", answer["model"]?.ToString() ?? "");
                answers[server.Endpoint] = server;  // repeated answers update one entry rather than multiplying
            }
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested) { }
        // Names are compared ignoring case, so ordering does not depend on capitalisation.
        return [.. answers.Values.OrderBy(server => server.Name, StringComparer.OrdinalIgnoreCase)];
    }

    async Task Answer(string name, int port, Func<string> model) {
        try {
            while (true) {
                UdpReceiveResult message;
                try { message = await this.socket.ReceiveAsync(this.stop.Token); }
                catch (SocketException error) when (error.SocketErrorCode == SocketError.ConnectionReset) {
                    // An answer that could not be delivered comes back as a reset; keep listening.
                    continue;
                }
                // Only the exact question gets an answer, and anything else is dropped.
                if (!message.Buffer.AsSpan().SequenceEqual(PRIDENEXBeacon.question)) continue;
                JsonObject answer = new() {
                    ["pridenex"] = 1, ["name"] = name, ["port"] = port, ["model"] = model()
                };
                // The answer goes back to the asker's own address and port, not to a broadcast.
                await this.socket.SendAsync(Encoding.UTF8.GetBytes(answer.ToJsonString()), message.RemoteEndPoint, this.stop.Token);
            }
        }
        catch (Exception error) when (error is OperationCanceledException or ObjectDisposedException or SocketException) { }
    }

    static JsonObject? Parse(byte[] data) {
        try { return JsonNode.Parse(data) as JsonObject; }
        catch (JsonException) { return null; }
    }

    /// <summary>The question's destinations: every network this machine belongs to, and itself.</summary>
    static List<IPAddress> Targets() {
        // Besides the general broadcast, each adapter's own broadcast reaches the network it is
        // attached to.
        if (IPAddress.IsLoopback(PRIDENEXBeacon.Broadcast)) return [PRIDENEXBeacon.Broadcast];
        List<IPAddress> targets = [PRIDENEXBeacon.Broadcast, IPAddress.Loopback];
        foreach (System.Net.NetworkInformation.NetworkInterface adapter in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()) {
            if (adapter.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up
                || adapter.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
            foreach (System.Net.NetworkInformation.UnicastIPAddressInformation address in adapter.GetIPProperties().UnicastAddresses) {
                if (address.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                byte[] bytes = address.Address.GetAddressBytes(), mask = address.IPv4Mask.GetAddressBytes();
                for (int i = 0; i < 4; i++) bytes[i] |= (byte)~mask[i];
                IPAddress broadcast = new(bytes);
                // Adapters on one network share a broadcast address, so it is sent to only once.
                if (!targets.Contains(broadcast)) targets.Add(broadcast);
            }
        }
        return targets;
    }
}
