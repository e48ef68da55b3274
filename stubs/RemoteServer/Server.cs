// Stand-in for the PRIDENEX LAN inference server, which is not part of this repository. It is built on the core's own
// server side (PRIDENEXLink.AcceptAsync, PRIDENEXBeacon) and answers the messages BrateNex's RemoteModel sends by
// running the project's local Gemma model on the .hmodel file it is given.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using BrateNex;
using PRIDENEX;
using PRIDENEX.Remote;

namespace RemoteServer;

/// <summary>What a client's welcome says about this server and its model.</summary>
sealed record ServerInfo(string Name, string Model, string Quantization, long Memory);

public sealed class Server : IDisposable
{
    readonly IModel model;
    readonly ServerInfo info;
    readonly string token;
    readonly TcpListener listener;
    readonly PRIDENEXBeacon beacon;
    readonly SemaphoreSlim busy = new(1, 1);   // one model answers one request at a time, whichever client asked
    readonly CancellationTokenSource stop = new();

    /// <summary>The TCP port the server listens on (the beacon announces it).</summary>
    public int Port { get; }

    /// <summary>
    /// Loads the project's local Gemma model from <paramref name="path"/> and starts answering on
    /// <paramref name="endpoint"/> (port 0 takes a free one) for clients holding <paramref name="token"/>.
    /// </summary>
    public static async Task<Server> StartAsync(string path, string token, IPEndPoint endpoint, string? name = null, CancellationToken cancel = default)
    {
        var file = HModel.Open(path).Info;
        // The window's own settings for a local model.
        var model = await Gemma.LoadAsync(path, new GemmaOptions { Temperature = 0.6f, MaxBeams = 8 }, null, cancel);
        try
        {
            return new Server(model, new ServerInfo(name ?? Environment.MachineName, file.Name, file.Quantization, (long)model.DeviceInfo.MemoryBytes), token, endpoint);
        }
        catch
        {
            model.Dispose();
            throw;
        }
    }

    Server(IModel model, ServerInfo info, string token, IPEndPoint endpoint)
    {
        this.model = model;
        this.info = info;
        this.token = token;
        listener = new TcpListener(endpoint);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        beacon = new PRIDENEXBeacon(info.Name, Port, () => info.Model);
        _ = accept();
    }

    public void Dispose()
    {
        stop.Cancel();
        beacon.Dispose();
        listener.Stop();
        model.Dispose();
    }

    async Task accept()
    {
        try
        {
            while (true)
                _ = serve(await listener.AcceptTcpClientAsync(stop.Token));
        }
        catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException) { }
    }

    async Task serve(TcpClient tcp)
    {
        using var _ = tcp;
        PRIDENEXLink link;
        try
        {
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
            limit.CancelAfter(TimeSpan.FromSeconds(6));
            link = await PRIDENEXLink.AcceptAsync(tcp.GetStream(), token, limit.Token);
        }
        catch (Exception e) when (e is PRIDENEXLinkException or IOException or OperationCanceledException) { return; }
        using (link)
            await new Session(this, link).RunAsync();
    }

    /// <summary>One client's connection: its settings and tools, the request in flight, and its outgoing messages in order.</summary>
    sealed class Session(Server server, PRIDENEXLink link)
    {
        readonly Channel<JsonObject> outgoing = Channel.CreateUnbounded<JsonObject>(new() { SingleReader = true });
        JsonObject settings = new();
        List<GemmaTool> tools = [];
        volatile Request? active;
        int calls;

        IModel model => server.model;

        public async Task RunAsync()
        {
            var writer = write();
            try
            {
                // A client with another token fails to decrypt here, and the link closes without a word.
                if ((await link.ReceiveAsync(server.stop.Token))?["type"]?.ToString() != "hello")
                    return;
                post(new JsonObject
                {
                    ["type"] = "welcome", ["name"] = server.info.Name, ["model"] = server.info.Model,
                    ["quantization"] = server.info.Quantization, ["device"] = model.Device,
                    ["memory"] = server.info.Memory, ["context"] = model.ContextLength
                });
                while (await link.ReceiveAsync(server.stop.Token) is { } message)
                    receive(message);
            }
            catch (Exception e) when (e is PRIDENEXLinkException or IOException or OperationCanceledException or ObjectDisposedException) { }
            finally
            {
                active?.Cancel.Cancel();
                outgoing.Writer.TryComplete();
                await writer;
            }
        }

        void receive(JsonObject message)
        {
            var id = number(message, "id");
            switch (message["type"]?.ToString())
            {
                case "configure":
                    settings = message;
                    tools = [.. ((message["tools"] as JsonArray) ?? []).OfType<JsonObject>().Select(proxy)];
                    break;
                case "warm":
                    start(id, async request =>
                    {
                        await model.WarmAsync(null, request.Cancel.Token);
                        return new JsonObject { ["type"] = "warmed" };
                    });
                    break;
                case "title":
                    start(id, async _ => new JsonObject { ["type"] = "titled", ["title"] = await model.TitleAsync() });
                    break;
                case "generate":
                    start(id, request => generate(message, request));
                    break;
                case "cancel":
                    if (active is { } cancelled && cancelled.Id == id) cancelled.Cancel.Cancel();
                    break;
                case "result":
                    if (active is { } asking && asking.Id == id && asking.Calls.TryRemove(number(message, "call"), out var answer))
                        answer.TrySetResult(message);
                    break;
            }
        }

        /// <summary>Runs a request on the model once it is free and answers with its id; a failure answers with error.</summary>
        void start(int id, Func<Request, Task<JsonObject>> work)
        {
            var request = active = new Request(id);
            _ = Task.Run(async () =>
            {
                JsonObject reply;
                await server.busy.WaitAsync();
                try
                {
                    // The model is shared, so this client's settings and tools are put on it for each request.
                    model.SystemPrompt = settings["system"]?.ToString();
                    model.Thinking = flag("thinking");
                    model.Agent = flag("agent");
                    model.Verify = flag("verify");
                    model.MaxToolRounds = settings["rounds"] is null ? 8 : number(settings, "rounds");
                    await model.SetToolsAsync(tools);
                    reply = await work(request);
                }
                catch (OperationCanceledException) when (request.Cancel.IsCancellationRequested)
                {
                    // A stopped request still ends with done, which the client waits for; the tokens
                    // the model then holds are not known here.
                    reply = new JsonObject { ["type"] = "done", ["speed"] = model.LastTokensPerSecond, ["context"] = model.ContextLength };
                }
                catch (Exception e)
                {
                    reply = new JsonObject { ["type"] = "error", ["message"] = e.Message };
                }
                finally { server.busy.Release(); }
                reply["id"] = id;
                post(reply);
            });
        }

        async Task<JsonObject> generate(JsonObject message, Request request)
        {
            var messages = ((message["messages"] as JsonArray) ?? []).OfType<JsonObject>()
                .Select(entry => new GemmaMessage(entry["role"]?.ToString() == "model" ? GemmaRole.Model : GemmaRole.User, entry["text"]?.ToString() ?? ""))
                .ToList();
            Action<int, int> reading = (done, total) => post(new() { ["type"] = "reading", ["id"] = request.Id, ["done"] = done, ["total"] = total });
            model.Reading += reading;
            try
            {
                var tokens = await model.GenerateAsync(messages,
                    text => post(new() { ["type"] = "think", ["id"] = request.Id, ["text"] = text }),
                    text => post(new() { ["type"] = "write", ["id"] = request.Id, ["text"] = text }),
                    null, request.Cancel.Token,
                    workers: optional<int>(message, "workers"), review: optional<int>(message, "review"),
                    survivors: optional<int>(message, "survivors"),
                    temperature: optional<float>(message, "temperature"), top_k: optional<int>(message, "top_k"),
                    top_p: optional<float>(message, "top_p"), min_p: optional<float>(message, "min_p"),
                    max_tokens: optional<int>(message, "max_tokens"),
                    bot: text => post(new() { ["type"] = "set_think", ["id"] = request.Id, ["text"] = text }),
                    final: text => post(new() { ["type"] = "set_write", ["id"] = request.Id, ["text"] = text }),
                    plan: steps => post(new()
                    {
                        ["type"] = "plan", ["id"] = request.Id,
                        ["steps"] = new JsonArray([.. steps.Select(step => (JsonNode)new JsonObject { ["text"] = step.Text, ["proof"] = step.Proof })])
                    }),
                    progress: (done, total) => post(new() { ["type"] = "writing", ["id"] = request.Id, ["done"] = done, ["total"] = total }));
                return new JsonObject { ["type"] = "done", ["tokens"] = tokens, ["speed"] = model.LastTokensPerSecond, ["context"] = model.ContextLength };
            }
            finally { model.Reading -= reading; }
        }

        /// <summary>A client's tool as the model sees it: calling it asks the client to run it and waits for the result.</summary>
        GemmaTool proxy(JsonObject description)
        {
            var name = description["name"]?.ToString() ?? "";
            var tool = new GemmaTool(name, description["description"]?.ToString() ?? "")
            {
                DisplayName = description["display"]?.ToString() ?? name,
                Changes = description["changes"] is JsonValue changes && changes.TryGetValue<bool>(out var value) && value
            };
            var required = ((description["required"] as JsonArray) ?? []).Select(entry => entry?.ToString()).ToHashSet();
            foreach (var (key, schema) in (description["parameters"] as JsonObject) ?? [])
                tool.Parameter(key, schema?["type"]?.ToString() ?? "string", schema?["description"]?.ToString() ?? "", required.Contains(key));
            return tool.HandleAsync(async arguments =>
            {
                var request = active ?? throw new InvalidOperationException("No request is running.");
                var call = Interlocked.Increment(ref calls);
                var answer = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
                request.Calls[call] = answer;
                post(new() { ["type"] = "call", ["id"] = request.Id, ["call"] = call, ["name"] = name, ["arguments"] = arguments.DeepClone() });
                var result = await answer.Task.WaitAsync(request.Cancel.Token);
                return result["result"]?.ToString();
            });
        }

        void post(JsonObject message) => outgoing.Writer.TryWrite(message);

        /// <summary>Writes the messages in the order they were posted, so a reply's text never overtakes its start or its end.</summary>
        async Task write()
        {
            try
            {
                await foreach (var message in outgoing.Reader.ReadAllAsync())
                    await link.SendAsync(message, server.stop.Token);
            }
            catch (Exception e) when (e is PRIDENEXLinkException or IOException or OperationCanceledException or ObjectDisposedException) { }
        }

        bool flag(string key) => settings[key] is JsonValue value && value.TryGetValue<bool>(out var set) && set;
    }

    sealed class Request(int id)
    {
        public readonly int Id = id;
        public readonly CancellationTokenSource Cancel = new();
        public readonly ConcurrentDictionary<int, TaskCompletionSource<JsonObject>> Calls = new();
    }

    static int number(JsonObject data, string key) => data[key] is JsonValue value && value.TryGetValue<int>(out var number) ? number : 0;

    static T? optional<T>(JsonObject data, string key) where T : struct
        => data[key] is JsonValue value && value.TryGetValue<T>(out var number) ? number : null;
}
