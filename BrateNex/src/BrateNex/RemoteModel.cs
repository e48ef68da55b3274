/*
 * Implements IModel over a TCP connection to a remote server that exchanges JSON messages through
 * a PRIDENEXLink. ConnectAsync opens the socket and link and completes a hello/welcome handshake;
 * the constructor then reads the server's description and starts a background receive loop. Every
 * public operation holds gate, so at most one Request is in flight: exchange stores it in active,
 * sends the configuration only when it changed, then sends the tagged message and awaits Done. The
 * receive loop routes streamed messages by id to that request's callbacks and runs tool calls
 * locally. Once the connection fails or is disposed, Alive stays false and later exchanges fail
 * with the lost-connection message.
 */
using System.IO;
using System.Net.Sockets;
using System.Text.Json.Nodes;

using PRIDENEX;
using PRIDENEX.Remote;
using PRIDENEX.Evdabex;

namespace BrateNex;

public sealed class RemoteModel : IModel
{
    const string lost = "Spojení se serverem bylo přerušeno.";
    const int default_port = 47810;

    readonly TcpClient client;
    readonly PRIDENEXLink link;
    readonly SemaphoreSlim gate = new(1, 1);
    readonly CancellationTokenSource closing = new();
    /// <summary>
    /// Written by exchange on the caller's side and read by the receive loop and by tool calls,
    /// hence volatile; null means incoming messages are ignored.
    /// </summary>
    volatile Request? active;
    /// <summary>
    /// Pre-incremented while gate is held, so ids start at 1 and never repeat; a message without an
    /// id reads as 0 and matches nothing.
    /// </summary>
    int serial;
    /// <summary>
    /// JSON text of the last configure message sent; starting empty forces the first exchange to
    /// send one.
    /// </summary>
    string sent = "";

    public bool Alive { get; private set; } = true;

    public string Address { get; }
    public string Server { get; }
    public string Model { get; }
    public string Quantization { get; }
    public string Device { get; }
    public long Memory { get; }
    public RKInfo? Card => null;
    public int ContextLength { get; private set; }
    public double LastTokensPerSecond { get; private set; }

    public bool Thinking { get; set; }
    public string? SystemPrompt { get; set; }
    public bool Agent { get; set; }
    public bool Verify { get; set; }
    public int MaxToolRounds { get; set; } = 8;
    public List<GemmaTool> Tools { get; } = [];

    /// <summary>
    /// Fed by "reading" messages of the active request; unlike Writing it is a model-wide event,
    /// not a per-request callback.
    /// </summary>
    public event Action<int, int>? Reading;

    RemoteModel(TcpClient client, PRIDENEXLink link, JsonObject welcome, string address)
    {
        this.client = client;
        this.link = link;

        Address = address;
        Server = welcome["name"]?.ToString() ?? address;
        Model = welcome["model"]?.ToString() ?? "";
        Quantization = welcome["quantization"]?.ToString() ?? "";
        Device = welcome["device"]?.ToString() ?? "";
        // Memory and context fall back to 0 when the welcome lacks them or holds a non-numeric
        // value.
        Memory = welcome["memory"] is JsonValue value && value.TryGetValue<long>(out var memory) ? memory : 0;
        ContextLength = number(welcome, "context");

        // Not awaited: the loop runs for the connection's lifetime and ends by marking the model
        // dead.
        _ = listen();
    }

    public static async Task<RemoteModel> ConnectAsync(string address, string token, CancellationToken cancel = default)
    {
        var (host, port) = split(address);
        var client = new TcpClient { NoDelay = true };

        try
        {
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            // One six-second budget covers the TCP connect, link setup and handshake together, and
            // the caller's token can still abort earlier.
            limit.CancelAfter(TimeSpan.FromSeconds(6));

            await client.ConnectAsync(host, port, limit.Token);
            var link = await PRIDENEXLink.ConnectAsync(client.GetStream(), token, limit.Token);

            await link.SendAsync(new JsonObject { ["type"] = "hello", ["client"] = "HELIBOT " + AppInfo.Version }, limit.Token);
            // A closed stream (null) is reported the same way as a reply that is not "welcome".
            var welcome = await link.ReceiveAsync(limit.Token) ?? throw new PRIDENEXLinkException("PRIDENEX link token does not match");

            if (welcome["type"]?.ToString() != "welcome")
                throw new PRIDENEXLinkException("PRIDENEX link token does not match");

            return new RemoteModel(client, link, welcome, $"{host}:{port}");
        }
        catch
        {
            // No RemoteModel owns the socket yet, so it is disposed here before the error
            // propagates.
            client.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Example: " box " becomes "box:47810", and "box:8080" stays "box:8080".
    /// </summary>
    public static string Normalize(string address)
    {
        var (host, port) = split(address);
        return $"{host}:{port}";
    }

    public RKStatus? Status() => null;

    public Task SetToolsAsync(IEnumerable<GemmaTool> tools)
    {
        // Copied before Clear so that passing Tools itself, or a lazy query over it, still yields
        // the old entries.
        var list = tools.ToList();
        Tools.Clear();
        Tools.AddRange(list);
        return Task.CompletedTask;
    }

    public async Task WarmAsync(Action<double>? progress = null, CancellationToken cancel = default)
    {
        await gate.WaitAsync(cancel);
        try
        {
            await exchange(new JsonObject { ["type"] = "warm" }, new Request(++serial, cancel));
        }
        finally { gate.Release(); }
    }

    public async Task<string?> TitleAsync()
    {
        // Waits without a token and uses the default token, so a title request cannot be
        // cancelled.
        await gate.WaitAsync();
        try
        {
            var answer = await exchange(new JsonObject { ["type"] = "title" }, new Request(++serial, default));
            return answer["title"]?.ToString();
        }
        finally { gate.Release(); }
    }

    public async Task<int> GenerateAsync(IReadOnlyList<GemmaMessage> messages,
                                         Action<string>? think, Action<string> write,
                                         Action<GemmaToolCall>? use = null,
                                         CancellationToken cancel = default,
                                         int? workers = null, int? review = null, int? survivors = null, float? length_penalty = null,
                                         bool? speculative = null, int? draft_tokens = null,
                                         float? temperature = null, int? top_k = null, float? top_p = null, float? min_p = null, float? repetition_penalty = null,
                                         int? max_tokens = null,
                                         Action<string>? bot = null, Action<string>? final = null,
                                         Action<IReadOnlyList<GemmaPlanStep>>? plan = null,
                                         Action<int, int>? progress = null)
    {
        // The gate is held through the whole streamed reply, so a second call waits until this one
        // finishes.
        await gate.WaitAsync(cancel);
        try
        {
            var request = new Request(++serial, cancel)
            {
                Think = think,
                Write = write,
                SetThink = bot,
                SetWrite = final,
                Use = use,
                Plan = plan,
                Writing = progress
            };

            var work = new JsonObject
            {
                ["type"] = "generate",
                ["messages"] = new JsonArray([..messages.Select(entry => (JsonNode)new JsonObject
                {
                    // Every role other than Model is sent as "user"; workers, review and survivors
                    // default to 1 and max_tokens to 4096.
                    ["role"] = entry.Role == GemmaRole.Model ? "model" : "user",
                    ["text"] = entry.Text
                })]),
                ["workers"] = workers ?? 1,
                ["review"] = review ?? 1,
                ["survivors"] = survivors ?? 1,
                ["max_tokens"] = max_tokens ?? 4096
            };

            // Sampling values are included only when given and omitted otherwise.
            if (temperature is { } temp) work["temperature"] = temp;
            if (top_k is { } k) work["top_k"] = k;
            if (top_p is { } p) work["top_p"] = p;
            if (min_p is { } p2) work["min_p"] = p2;
            // repetition_penalty, length_penalty, speculative and draft_tokens
            // aren't sent to the server.

            var answer = await exchange(work, request);

            // A missing speed reads as 0, and a reply without a positive context keeps the
            // previous ContextLength.
            LastTokensPerSecond = answer["speed"] is JsonValue speed && speed.TryGetValue<double>(out var value) ? value : 0;

            var context = number(answer, "context");
            if (context > 0)
                ContextLength = context;

            return number(answer, "tokens");
        }
        finally { gate.Release(); }
    }

    async Task<JsonObject> exchange(JsonObject message, Request request)
    {
        // Only one request is in flight at a time, guarded by gate, so dispatch matches incoming
        // messages against this single slot. Alive is read after the request is stored, so a receive
        // loop that ends in between still fails it.
        active = request;

        try
        {
            if (!Alive)
                throw new PRIDENEXException(lost);

            var configuration = describe();
            var text = configuration.ToJsonString();

            // Comparing the serialized text resends the configuration only after a prompt, flag or
            // tool change.
            if (text != sent)
            {
                await link.SendAsync(configuration, closing.Token);
                sent = text;
            }

            // The id is added to the caller's object, which dispatch later matches against.
            message["id"] = request.Id;
            await link.SendAsync(message, closing.Token);

            // Cancelling only asks the server to stop; Done still completes from the server's
            // reply or from the loop ending. The registration is disposed once the reply arrives.
            using var abort = request.Cancel.Register(() => _ = cancel(request.Id));
            return await request.Done.Task;
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or PRIDENEXLinkException or SocketException)
        {
            Alive = false;
            throw new PRIDENEXException(lost);
        }
        finally
        {
            // Cleared on every exit, so late messages carrying this id are dropped by dispatch.
            active = null;
        }
    }

    /// <summary>
    /// Sending is best effort: the listed failures are swallowed, and callers discard the returned
    /// task.
    /// </summary>
    async Task cancel(int id)
    {
        try
        {
            await link.SendAsync(new JsonObject { ["type"] = "cancel", ["id"] = id }, closing.Token);
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or PRIDENEXLinkException or OperationCanceledException) { }
    }

    /// <summary>
    /// Each tool definition must contain function.parameters with properties and required. The
    /// nodes are deep-cloned because a JsonNode can belong to only one parent. "changes" is true
    /// when the tool has a Confirm handler or sets Changes.
    /// </summary>
    JsonObject describe() => new()
    {
        ["type"] = "configure",
        ["system"] = SystemPrompt,
        ["thinking"] = Thinking,
        ["agent"] = Agent,
        ["verify"] = Verify,
        ["rounds"] = MaxToolRounds,
        ["tools"] = new JsonArray([..Tools.Select(tool =>
        {
            var function = tool.Definition["function"]!;
            var parameters = function["parameters"]!;

            return (JsonNode)new JsonObject
            {
                ["name"] = tool.Name,
                ["description"] = tool.Description,
                ["display"] = tool.DisplayName,
                ["changes"] = tool.Confirm is not null || tool.Changes,
                ["parameters"] = parameters["properties"]!.DeepClone(),
                ["required"] = parameters["required"]!.DeepClone()
            };
        })])
    };

    async Task listen()
    {
        try
        {
            // Ends when the link returns null or throws one of the listed exceptions.
            while (await link.ReceiveAsync(closing.Token) is { } message)
                dispatch(message);
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or PRIDENEXLinkException or OperationCanceledException or SocketException) { }

        Alive = false;
        // TrySetException because the request may already have completed.
        active?.Done.TrySetException(new PRIDENEXException(lost));
    }

    void dispatch(JsonObject message)
    {
        var request = active;
        // Output for any other id, such as a cancelled earlier request, is ignored.
        if (request is null || number(message, "id") != request.Id)
            return;

        var text = message["text"]?.ToString() ?? "";

        switch (message["type"]?.ToString())
        {
            case "think":
                request.Think?.Invoke(text);
                break;

            case "write":
                request.Write?.Invoke(text);
                break;

            case "set_think":
                request.SetThink?.Invoke(text);
                break;

            case "set_write":
                request.SetWrite?.Invoke(text);
                break;

            case "reading":
                Reading?.Invoke(number(message, "done"), number(message, "total"));
                break;

            case "writing":
                request.Writing?.Invoke(number(message, "done"), number(message, "total"));
                break;

            case "plan":
                var plan = new List<GemmaPlanStep>();
                // A missing steps array yields an empty plan, and a step without text gets "".
                plan.AddRange(((message["steps"] as JsonArray) ?? []).Select(step => new GemmaPlanStep(
                    step?["text"]?.ToString() ?? "",
                    step?["proof"]?.ToString())));
                request.Plan?.Invoke(plan);
                break;

            case "call":
                // Fire-and-forget so the receive loop keeps reading while the user is asked for
                // approval. A call that throws sends no result, so the request fails with its error
                // and the server, which would wait for that result, is told to stop.
                _ = call(request, message).ContinueWith(failed =>
                {
                    request.Done.TrySetException(new PRIDENEXException(failed.Exception!.InnerException!.Message));
                    _ = cancel(request.Id);
                }, TaskContinuationOptions.OnlyOnFaulted);
                break;

            case "error":
                request.Done.TrySetException(new PRIDENEXException(message["message"]?.ToString() ?? "Server ohlásil chybu."));
                break;

            case "done":
            case "warmed":
            case "titled":
                // The whole terminal message becomes exchange's result; TrySetResult lets only the
                // first terminal message or error take effect.
                request.Done.TrySetResult(message);
                break;
        }
    }

    async Task call(Request request, JsonObject message)
    {
        var call = new GemmaToolCall(
            message["name"]?.ToString() ?? "",
            message["arguments"] as JsonObject ?? new JsonObject());

        // An unknown tool gets an error result without showing a card. A known one is shown
        // through Use, confirmed, and then executed only if approved.
        var tool = Tools.FirstOrDefault(entry => entry.Name == call.Name);
        // The call's card carries the approval, so it is shown before the user is asked.
        if (tool is not null)
            request.Use?.Invoke(call);
        var denied = tool is null ? "The requested tool is not available."
                                  : await tool.ConfirmAsync(call)
                                  ? null
                                  : "The user denied this change.";

        var answer = new JsonObject
        {
            ["type"] = "result",
            ["id"] = request.Id,
            ["call"] = message["call"]?.GetValue<int>() ?? 0,
            ["result"] = denied ?? tool!.Execute(call)
        };

        if (denied is not null)
            answer["error"] = denied;

        // The result is dropped if the request ended or the connection died while the user was
        // deciding.
        if (!ReferenceEquals(active, request) || !Alive)
            return;

        try
        {
            await link.SendAsync(answer, closing.Token);
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or PRIDENEXLinkException or OperationCanceledException) { }
    }

    static (string Host, int Port) split(string address)
    {
        address = address.Trim();
        // The last colon is used, and it must not be the first character. "box:8080" gives ("box",
        // 8080), while "box:0" or ":80" keep the whole text as host with port 47810.
        var colon = address.LastIndexOf(':');

        if (colon > 0 && int.TryParse(address[(colon + 1)..], out var port) && port is > 0 and < 65536)
            return (address[..colon], port);

        return (address, default_port);
    }

    /// <summary>
    /// Missing, non-numeric or non-int values read as 0.
    /// </summary>
    static int number(JsonObject data, string key) => data[key] is JsonValue value && value.TryGetValue<int>(out var number) ? number : 0;

    public void Dispose()
    {
        Alive = false;
        // Cancelling closing stops the receive loop and pending sends; the loop then fails any
        // in-flight request.
        closing.Cancel();
        link.Dispose();
        client.Dispose();
    }

    sealed class Request(int id, CancellationToken cancel)
    {
        public readonly int Id = id;
        public readonly CancellationToken Cancel = cancel;
        /// <summary>
        /// Continuations run asynchronously, so code after await Done does not run inline on the
        /// receive loop inside dispatch.
        /// </summary>
        public readonly TaskCompletionSource<JsonObject> Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public Action<string>? Think, Write;
        public Action<string>? SetThink, SetWrite;
        public Action<GemmaToolCall>? Use;
        public Action<IReadOnlyList<GemmaPlanStep>>? Plan;
        public Action<int, int>? Writing;
    }
}
