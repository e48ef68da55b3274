using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using BrateNex.Tests.Core;
using BrateNex.Tests.Engine;
using PRIDENEX;
using PRIDENEX.Gemma;
using PRIDENEX.Remote;
using RemoteServer;

namespace BrateNex.Tests.Remote;

static class Loopback
{
    // Every test in this assembly asks only this machine when it searches for servers.
    [ModuleInitializer]
    internal static void Keep() => PRIDENEXBeacon.Broadcast = IPAddress.Loopback;
}

/// <summary>The server stand-in on a free loopback port, answering with the local Gemma on a tiny written model.</summary>
public sealed class ServerFixture : IDisposable
{
    public static readonly string[] Specials = ["<|turn>", "<turn|>", "<|tool>", "<tool|>", "<|tool_call>", "<tool_call|>", "<|tool_response>", "<tool_response|>", "<|\"|>", "<|think|>", "<|channel>", "<channel|>"];
    public readonly TempFolder Folder = new();
    public readonly string Token = PRIDENEXLink.Fresh();
    public readonly Server Server;
    public string Address => $"127.0.0.1:{Server.Port}";

    public ServerFixture()
    {
        var path = new TinyGemma(false).Write(Folder["tiny.hmodel"], false, Specials);
        Server = Start(path, "Tiny server");
    }

    public Server Start(string path, string name) => Server.StartAsync(path, Token, new IPEndPoint(IPAddress.Loopback, 0), name).GetAwaiter().GetResult();

    public void Dispose()
    {
        Server.Dispose();
        Folder.Dispose();
    }
}

/// The stop test counts the chunks that arrive before the server ends, so the server runs apart from the busy
/// engine tests, which would slow its reading of the stop while its model goes on writing.
[CollectionDefinition("remote", DisableParallelization = true)]
public class RemoteCollection;

/// <summary>The app's RemoteModel against the server stand-in, as the window joins them. The tests begin behind the licence check.</summary>
[Collection("remote")]
public class RemoteTests(ServerFixture fixture) : IClassFixture<ServerFixture>
{
    static readonly GemmaMessage[] chat = [new(GemmaRole.User, "Ahoj"), new(GemmaRole.Assistant, "Dobrý den"), new(GemmaRole.User, "Kolik je 2+3?")];
    static readonly TimeSpan patience = TimeSpan.FromSeconds(60);

    [Fact]
    public async Task DiscoversAServerByItsBeacon()
    {
        var found = await PRIDENEXBeacon.FindAsync(900);
        var server = Assert.Single(found, s => s.Name == "Tiny server");
        Assert.Equal(("127.0.0.1", fixture.Server.Port, "Tiny Gemma"), (server.Address, server.Port, server.Model));
    }

    [Fact]
    public async Task ConnectsWithTheTokenAndRefusesAnother()
    {
        using (var remote = await RemoteModel.ConnectAsync(fixture.Address, fixture.Token))
        {
            Assert.Equal(("Tiny server", "Tiny Gemma", "TEST", fixture.Address), (remote.Server, remote.Model, remote.Quantization, remote.Address));
            Assert.False(string.IsNullOrEmpty(remote.Device));
            Assert.True(remote.ContextLength > 0 && remote.Memory > 0);
        }
        var refused = await Assert.ThrowsAsync<PRIDENEXLinkException>(() => RemoteModel.ConnectAsync(fixture.Address, PRIDENEXLink.Token("wrong secret")));
        Assert.Contains("token does not match", refused.Message);

        // Something that does not open with the link's marker gets no reply: the server just closes.
        using var stranger = new TcpClient();
        await stranger.ConnectAsync(IPAddress.Loopback, fixture.Server.Port);
        await stranger.GetStream().WriteAsync(Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\n\r\n\0\0"));
        Assert.Equal(0, await stranger.GetStream().ReadAsync(new byte[64]).AsTask().WaitAsync(patience));
    }

    [Fact]
    public async Task WarmsGeneratesTitlesAndCancels()
    {
        using var remote = await RemoteModel.ConnectAsync(fixture.Address, fixture.Token);
        remote.SystemPrompt = "Jsi asistent.";
        await remote.WarmAsync().WaitAsync(patience);

        var text = new StringBuilder();
        var reads = new List<(int Done, int Total)>();
        remote.Reading += (done, total) => reads.Add((done, total));
        var tokens = await remote.GenerateAsync(chat, null, chunk => text.Append(chunk), temperature: 0, max_tokens: 12).WaitAsync(patience);
        Assert.NotEmpty(text.ToString());
        Assert.True(tokens > 0 && remote.LastTokensPerSecond > 0);
        Assert.Equal(reads[^1].Done, reads[^1].Total);
        Assert.False(string.IsNullOrWhiteSpace(await remote.TitleAsync().WaitAsync(patience)));

        // A stop asks the server to end; the reply still ends with done and the link stays usable.
        using var stop = new CancellationTokenSource();
        var chunks = 0;
        await remote.GenerateAsync(chat, null, _ => { if (++chunks == 2) stop.Cancel(); }, null, stop.Token, temperature: 0, max_tokens: 300).WaitAsync(patience);
        Assert.InRange(chunks, 2, 100);
        Assert.True(remote.Alive);
        Assert.True(await remote.GenerateAsync(chat, null, _ => { }, temperature: 0, max_tokens: 4).WaitAsync(patience) > 0);
    }

    [Fact]
    public async Task RunsTheLocalToolTheServersModelCalls()
    {
        // An unpacked copy whose generation config lets the model draw only the call marker (and padding once no
        // call is allowed), so the server's model calls the tool.
        var folder = fixture.Folder["calls"];
        HModel.Open(fixture.Folder["tiny.hmodel"]).Unpack(folder);
        var marker = GemmaTokenizer.FromBytes(Encoding.UTF8.GetBytes(TinyGemma.Tokenizer(ServerFixture.Specials))).TokenToId("<|tool_call>");
        var suppressed = Enumerable.Range(1, TinyGemma.Vocabulary - 1).Where(id => id != marker);
        File.WriteAllText(Path.Combine(folder, "generation_config.json"), $"{{\"eos_token_id\":[1],\"suppress_tokens\":[{string.Join(",", suppressed)}]}}");
        using var server = fixture.Start(folder, "Calling server");
        using var remote = await RemoteModel.ConnectAsync($"127.0.0.1:{server.Port}", fixture.Token);
        remote.MaxToolRounds = 2;
        var runs = 0;
        await remote.SetToolsAsync([new GemmaTool("ping", "Answers pong.") { DisplayName = "Ping", Confirm = _ => new GemmaApproval("Ping", "server", null, null) }
            .Handle(_ => $"pong {++runs}")]);
        var cards = new List<GemmaToolCall>();
        // The first call is approved on its card and runs here; the second is declined. Each result goes back
        // to the server, whose model reads it and goes on, so the reply ends.
        await remote.GenerateAsync(chat, null, _ => { }, card =>
        {
            cards.Add(card);
            if (cards.Count == 1) card.Approve(); else card.Decline();
        }, temperature: 0, max_tokens: 8).WaitAsync(patience);
        Assert.Equal(1, runs);
        Assert.Equal(["ping", "ping"], cards.Select(card => card.Name));
        Assert.Equal(("Ping", "pong 1"), (cards[0].Title, cards[0].Summary));

        // An approval that cannot be made fails the reply with its error, and the server, no longer waiting, answers on.
        await remote.SetToolsAsync([new GemmaTool("ping", "Answers pong.") { Confirm = _ => throw new IOException("Disk není dostupný.") }.Handle(_ => "pong")]);
        var failed = await Assert.ThrowsAsync<PRIDENEXException>(() => remote.GenerateAsync(chat, null, _ => { }, temperature: 0, max_tokens: 8).WaitAsync(patience));
        Assert.Equal("Disk není dostupný.", failed.Message);
        await remote.WarmAsync().WaitAsync(patience);
    }
}
