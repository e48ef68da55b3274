using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace PRIDENEX.Evdabex;

public sealed class RKModel : IDisposable {

    private const int patience = 60_000;   //RK1828 compiling a graph or loading weights
    private const int stall = 30_000;      //longest silence while a generation runs
    private const int slice = 250;         //host wake interval, keeps polling and stop responsive
    private const int overhead = 10;       //fixed cost of one graph run, counted in rows
    private const ulong arena = 43_218_108_416;   //where the side buffers are placed on the card
    private const int prologue = 256;      //header in front of uploaded and synced data
    private const int ending = 192;        //room behind the data of a supply packet
    private const int going = 0;           //run codes the card reports
    private const int complete = 2;
    private const int stopped = 3;
    private const int ended = 4;
    private const int interrupted = 5;

    public readonly RKInfo Info;       //what the runtime reports about itself
    public readonly RKMemory? Memory;  //CPU and RKNPU memory at the moment the model is ready
    public readonly int Context;
    public readonly int Vocabulary;
    /// True when the model was converted to compute the head on the host.
    public readonly bool Hosted;

    private readonly Lock sync = new();
    private readonly RKOptions options;
    private readonly RKPackage package;
    private readonly RKClient client;
    private readonly List<ulong> scratch = [];
    private readonly RKPace[] paces = [];
    private readonly long[] runs = [];
    private readonly byte[][] feeds;
    private readonly byte[] prefix;        //sync packet carrying the first chunk of embeddings
    private readonly byte[] choice;        //one static prologue answer, works for every graph
    private readonly byte[] supply;
    private readonly float[] state = [];   //last hidden row when the model computes its head on the host
    private RKHead head;
    private float[] logits = [];
    private ulong session;
    private ulong memory;
    private long spent, since, steps, sampled, sampled_at;   //in Stopwatch timestamp units
    private double latency, turnaround;                   //exponential averages in milliseconds
    private int peak;                                    //furthest position generated since the last rewind
    private bool loaded, opened, tied, running, waiting, rewound, disposed;
    private volatile bool halt, closing;

    public int Position {
        get;
        private set;
    }

    /// How far a model falls behind the furthest position before a long rewind starts it over, -1 disables restarts.
    public int Slack {
        get {
            return options.Slack;
        }
    }

    /// False after the card was reinitialized or the runtime process was replaced.
    public bool Alive {
        get {
            return !disposed && !client.Lost;
        }
    }

    public RKModel(string path, RKOptions? options = null, Action<double>? progress = null) {
        options ??= new();
        this.options = options;
        package = new(path, options.Source);
        lock (sync) {
            AppDomain.CurrentDomain.ProcessExit += Leave;
            try {
                client = new();
                Info = client.Info;
                // A card reporting zero free memory skips the size check rather than failing it.
                long free = RKWire.Nodes(client.Request(RKWire.Query(RKQuery.Memory))).Sum(node => node.Free);
                if (free > 0 && package.Payload > free)
                    throw new RKException($"RK1828 has too little free memory for the model: it needs {package.Payload >> 20} MiB and {free >> 20} MiB is free");
                client.Request(RKWire.Load(package.Description), patience);
                loaded = true;
                client.Request(RKWire.Setup(), patience);
                client.Request(RKWire.Query(RKQuery.Model));
                RKShape[] shapes = new RKShape[RKWire.Shapes(client.Request(RKWire.Query(RKQuery.Shapes)))];
                for (int i = 0; i < shapes.Length; i++)
                    shapes[i] = RKWire.Shape(client.Request(RKWire.Query(RKQuery.Shape, (uint)i)));
                package.Bind(shapes, options.Input);
                Hosted = package.Hosted;
                Vocabulary = package.Vocabulary;
                if (Hosted) state = new float[package.Row / 2];
                // Progress counts only payload bytes, so each packet's prologue is subtracted
                // before dividing by the total.
                long total = package.Payload, done = 0;
                package.Upload(RKWire.Cores(client.Request(RKWire.Query(RKQuery.Cores))), (buffer, size) => {
                    client.Request(buffer.AsSpan(0, size), patience);
                    done += size - prologue;
                    progress?.Invoke((double)done / total);
                });
                client.Request(RKWire.Finish(), patience);
                //side channel buffers go in at fixed arena offsets, one page aligned after the other
                ulong origin = arena;
                foreach (RKScratch size in RKWire.Sizes(client.Request(RKWire.Query(RKQuery.Sizes)))) {
                    scratch.Add(RKWire.Handle(client.Request(RKWire.Allocate((ulong)size.Size, origin, size.Core))));
                    // Each buffer advances the offset by its size rounded up to 4096, e.g. 5000
                    // bytes moves it by 8192.
                    origin += (ulong)((size.Size + 4095L) & ~4095L);
                }
                client.Request(RKWire.Assign(CollectionsMarshal.AsSpan(scratch)));
                // A requested context is capped at the package's own context; zero or less keeps
                // the package value.
                Context = options.Context > 0 ? Math.Min(options.Context, package.Context) : package.Context;
                session = RKWire.Session(client.Request(RKWire.Open(options, shapes[0].Outputs[0].Name, Context, Vocabulary, package.Batch, Hosted), patience));
                opened = true;
                tied = RKWire.Tied(client.Request(RKWire.Tie(session)));
                client.Request(RKWire.Listen(session, package.Inputs));
                client.Request(RKWire.Policy(session, 1));
                //RKNPU working memory for the embeddings of one batch
                memory = RKWire.Handle(client.Request(RKWire.Allocate((ulong)(package.Batch * package.Row), origin)));
                feeds = new byte[shapes.Length][];
                for (int i = 0; i < feeds.Length; i++)
                    feeds[i] = RKWire.Feed(session, package.Feed(i));
                //one pace watch per graph
                paces = [.. shapes.Select(_ => new RKPace())];
                runs = new long[shapes.Length];
                prefix = new byte[prologue + package.Batch * package.Row];
                supply = new byte[package.Batch * package.Row + ending];
                choice = RKWire.Choose(session, package.Row);
                Memory = Measure();
            }
            catch {
                // Dispose frees whatever was set up before the failure; the loaded and opened
                // flags tell Close what to undo.
                Dispose();
                throw;
            }
        }
    }

    /// Generates until a stop token, the limit or an error, accepts receive tokens, returning false stops.
    public RKEnd Generate(ReadOnlySpan<int> prompt, int limit, Func<int, bool> accept, Func<int, bool>? reading = null) {
        using (sync.EnterScope()) {
            ObjectDisposedException.ThrowIf(disposed, this);
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limit);
            if (Hosted) throw new RKException("RK1828 model computes its head on the host, use Step");
            if (running) throw new RKException("RK1828 model must be reloaded after a failed run");
            if (prompt.IsEmpty || prompt.Length >= Context) throw new RKException($"RK1828 prompt must have 1 to {Context - 1} tokens");
            Check(prompt);
            // Only the first batch of the prompt is sent up front; the card asks for the rest
            // through Embed messages.
            int end = Pump(prompt, accept, reading, Launch(prompt, limit, position: 0));
            // Cleared only on a normal return, so a throw leaves running set and later calls
            // refuse until a reload.
            running = false;
            return end switch {
                complete => RKEnd.Complete,
                stopped => RKEnd.Stopped,
                ended => RKEnd.Limit,
                _ => throw new RKException("RK1828 failed to run the model"),
            };
        }
    }

    /// Pushes tokens through the model one sequence at a time, Position must match earlier tokens. Null when stopped.
    public float[]? Step(ReadOnlySpan<int> tokens, Func<int, bool>? reading = null) {
        using (sync.EnterScope()) {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (!Hosted) throw new RKException("RK1828 model computes its head on the card, use Generate");
            if (running && !waiting) throw new RKException("RK1828 model must be reloaded after a failed run");
            // At least one position must stay free after the tokens, so a full context is rejected
            // before anything is sent.
            if (tokens.IsEmpty || tokens.Length >= Context - Position) throw new RKException($"RK1828 context of {Context} tokens is full");
            Check(tokens);
            // A single token can answer a graph that is waiting, so it skips the split into
            // shapes.
            if (tokens.Length == 1)
                return Advance(tokens, reading) ? state : null;
            int offset = 0;
            foreach (int count in Plan(package.Counts, tokens.Length)) {
                int begin = offset;
                // Reading indices are shifted by the slice offset so the callback sees positions
                // within the whole call.
                if (!Advance(tokens.Slice(begin, count), reading is null ? null : relative => reading(begin + relative)))
                    return null;
                offset += count;
            }
            return state;
        }
    }

    //one sequence, a single token continues a graph that waits with its state
    private bool Advance(ReadOnlySpan<int> tokens, Func<int, bool>? reading) {
        // Reply returning false means the graph ended, so a new run is launched for the token
        // instead.
        if (waiting && tokens.Length == 1 && Reply(tokens[0])) return true;
        if (waiting) Finish();   //a longer sequence needs a new run, the waiting graph has to close first
        // After a rewind keep is false, so the card does not keep the states past the new
        // position.
        byte[] opening = Launch(tokens, Context - Position - tokens.Length, Position, keep: !rewound);
        rewound = false;
        int end = Pump(tokens, null, reading, opening);
        if (end == going) {
            Position += tokens.Length;
            return true;
        }
        running = false;
        // Any stopped or failed run drops the whole context, the next call starts from zero.
        Position = 0;
        if (end != stopped) throw new RKException("RK1828 failed to run the model");
        return false;
    }

    //dynamic shapes run dearer at the head and tail, number of graph runs weighted by rows size^2
    //plus the measured ~10 row cost of each run, DP over remainders how many of each shape
    private static List<int> Plan(int[] shapes, int count) {
        int max = shapes.Max();
        // All but one multiple of the largest shape is set aside, so the DP only covers at most
        // about two largest shapes.
        int head = Math.Max(0, count / max - 1) * max;   //leave the remainder to everything cheaper than the biggest
        int left = count - head;
        int[] time = new int[left + 1], best = new int[left + 1], first = new int[left + 1];
        for (int need = 1; need <= left; need++) {
            int tail = need % max;
            // Example with shapes 16 and 64, need 70: one 64 run costs 74, the tail of 6 uses
            // shape 16 for 26, total 100.
            time[need] = need / max * (overhead + max)
                + (tail == 0 ? 0 : overhead + shapes.Where(shape => shape >= tail).Min());
        }
        for (int need = 1; need <= left; need++) {
            best[need] = int.MaxValue;
            // Every split of need into a first run plus an optimal rest is tried, quadratic in
            // left.
            for (int size = need; size > 0; size--) {
                if (time[size] + best[need - size] < best[need]) {
                    best[need] = time[size] + best[need - size];
                    first[need] = size;
                }
            }
        }
        List<int> plan = [];
        for (int need = left; need > 0; need -= first[need]) plan.Add(first[need]);
        plan.Sort((a, b) => b.CompareTo(a));
        // The set-aside rows join the largest run, which is first after the descending sort.
        plan[0] += head;
        return plan;
    }

    /// Keeps the states of positions up to the given one, next Generate or Step continues there, returns it.
    public int Rewind(int position, int end = 0) {
        using (sync.EnterScope()) {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (position < 0 || position > Position) throw new RKException($"RK1828 cannot rewind from {Position} to {position}");
            if (position == Position) return position;
            if (waiting) Finish();
            peak = Math.Max(peak, Position);
            //rewinds land on an aligned position
            position -= position % (options.Align > 0 ? Math.Min(options.Align, package.Batch) : package.Batch);
            //far behind the furthest position the generation starts over
            int limit = Math.Max(options.Slack, Math.Min(package.Batch, end - position));
            // With Slack 0, Window 100, peak 300, a rewind to 64 with end 0 has limit 0 and starts
            // over at 0.
            if (options.Slack >= 0 && peak > options.Window + options.Slack && peak - position > limit) position = 0;
            Position = position;
            // A rewind to 0 is a fresh start, so keep stays true on the next launch.
            rewound = position > 0;
            return position;
        }
    }

    /// The logits of the state Generate or Step left, valid until the next call. Hosted models only.
    public float[] Logits() {
        using (sync.EnterScope()) {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (!waiting) throw new RKException("RK1828 has no state to compute the logits from");
            if (head is null) {
                // The head is built on first use and then reused with the same logits buffer for
                // every later call.
                head = package.Head(options.Softcap);
                logits = new float[Vocabulary];
            }
            head.Logits(state, logits);
            return logits;
        }
    }

    public void Reset() {
        using (sync.EnterScope()) {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (waiting) Finish();
            Position = 0;
        }
    }

    public RKStatus Status() {
        long now = Stopwatch.GetTimestamp();
        long total = Interlocked.Read(in spent);
        long started = Volatile.Read(in since);
        // A run in progress counts up to now, so busy time rises while Pump is still working.
        if (started != 0) total += now - started;
        double load = sampled_at == 0
            ? 0.0
            : Math.Clamp((total - sampled) / (double)Math.Max(1, now - sampled_at), 0.0, 1.0);
        sampled = total;
        sampled_at = now;
        return new(Position, Context, Memory, load, latency, turnaround, Interlocked.Read(in steps), Alive);
    }

    /// Makes the running generation stop, can be called from another thread.
    public void Stop() {
        halt = true;
    }

    public void Dispose() {
        // Set before taking the lock so a Pump running on another thread sees the stop and returns
        // the lock.
        closing = true;
        halt = true;
        using (sync.EnterScope()) {
            if (disposed) return;
            disposed = true;
            AppDomain.CurrentDomain.ProcessExit -= Leave;
            Close();
        }
    }

    private void Leave(object? sender, EventArgs e) {
        Dispose();
    }

    private void Check(ReadOnlySpan<int> tokens) {
        foreach (int value in tokens)
            if ((uint)value >= (uint)Vocabulary)
                throw new RKException($"RK1828 token {value} is outside the vocabulary");
    }

    private byte[] Launch(ReadOnlySpan<int> tokens, int limit, int position, bool keep = true) {
        int shape = Math.Min(tokens.Length, package.Batch);   //the card asks for the rest of longer prompts
        Span<byte> packet = new(prefix, 0, prologue + shape * package.Row);
        package.Embed(tokens[..shape], packet[prologue..]);
        RKWire.Sync(packet, memory);
        client.Request(packet, patience);
        // A Stop from before this run is dropped, but one set by Dispose stays.
        halt = closing;
        running = true;
        // A run from position zero resets the furthest position the rewind slack is measured
        // against.
        if (position == 0) peak = 0;
        return RKWire.Run(session, options.Input, options.Type, tokens, limit, memory, tied, position, keep);
    }

    //answers a waiting graph with the next token, which it runs as one more step
    private bool Reply(int token) {
        long start = Stopwatch.GetTimestamp();
        Choose(token);
        waiting = false;
        halt = closing;
        int end = Pump(default, null, null, choice);
        if (end == going) {
            double time = Stopwatch.GetElapsedTime(start).TotalMilliseconds;
            // Exponential average, each new step weighs 10 percent; the first sample seeds it.
            latency = latency == 0 ? time : latency * 0.9 + time * 0.1;
            Interlocked.Increment(ref steps);
            Position++;
            return true;
        }
        running = false;
        // A graph that completes or reaches the limit ends the run without a failure, Advance then
        // launches anew.
        if (end == complete || end == ended) return false;
        Position = 0;
        throw new RKException("RK1828 failed to run the model");
    }

    //closes a waiting graph by answering with the stop token
    private void Finish() {
        int position = Position;
        if (!Reply(options.Stop[0])) return;
        // Finish runs for its side effect, so the position it had is restored when the stop token
        // did not end the graph.
        Position = position;
        throw new RKException("RK1828 did not stop at the stop token");
    }

    private void Choose(int token) {
        RKWire.Pick(choice, token);
        package.Embed([token], choice.AsSpan(RKWire.Chosen));
    }

    private int Pump(ReadOnlySpan<int> prompt, Func<int, bool>? accept, Func<int, bool>? reading, Span<byte> opening) {
        Exception? failure = null;
        RKPace? pace = null;
        bool closed = false;
        int end = going;
        long start = Stopwatch.GetTimestamp();
        Volatile.Write(ref since, start);
        try {
            client.Send(opening);
            while (end == going) {
                //the stall limit measures the model computing, not the wake interval the polling uses
                long asked = Stopwatch.GetTimestamp();
                ReadOnlySpan<byte> message;
                // A poll timing out clears pace, the pace watch applies only right after a feed.
                while (!client.Poll(slice, pace, out message)) {
                    pace = null;
                    if (Stopwatch.GetElapsedTime(asked).TotalMilliseconds > stall) {
                        //a silent card is taken as a hung NPU
                        RKSwitch.Trip(RKFault.Silent);
                        throw new RKException("RK1828 does not respond");
                    }
                    if (halt && !closed) {
                        client.Send(RKWire.Stop(session));
                        closed = true;
                    }
                }
                pace = null;
                RKType type = RKWire.Type(message);
                switch (type) {
                case RKType.Status:
                    if (RKWire.Status(message) != 0) throw new RKException($"RK1828 refused to run the model with status {RKWire.Status(message)}");
                    break;
                case RKType.Input: {
                    ReadOnlySpan<int> tokens = RKWire.Input(message, out int index, out int position);
                    int size = package.Feed(index);
                    runs[index]++;
                    package.Fill(index, position, tokens, feeds[index].AsSpan(RKWire.Inputs, size));
                    client.Send(feeds[index]);
                    pace = paces[index];
                    //without a prompt this is the time to the first request of the run
                    if (prompt.IsEmpty) {
                        double time = Stopwatch.GetElapsedTime(start).TotalMilliseconds;
                        turnaround = turnaround == 0 ? time : turnaround * 0.9 + time * 0.1;
                    }
                    break;
                }
                case RKType.Token: {
                    int[] values = RKWire.Token(message, out int sample, out long bytes).ToArray();
                    // The reply buffer holds at most one batch of rows; a larger or mismatched
                    // size would overrun it.
                    if (bytes != values.Length * package.Row || bytes > supply.Length - ending)
                        throw new RKException("RK1828 sent a malformed message");
                    Span<byte> reply = RKWire.Supply(supply, RKType.Token, session, (int)bytes);
                    package.Embed(values, reply[RKWire.Vectors..]);
                    client.Send(reply);
                    // Only sample 0 carries generated tokens to the caller, the others are
                    // embedded without being delivered.
                    if (sample == 0) Deliver(values, accept, ref failure);
                    break;
                }
                case RKType.Embed: {   //prompt positions the card asks for, embedded on the host
                    long offset = RKWire.Embed(message);
                    if (offset < 0 || offset > prompt.Length)
                        throw new RKException("RK1828 sent a malformed message");
                    int count = prompt.Length - (int)offset;
                    int shape = Math.Min(package.Batch, count);
                    ReadOnlySpan<int> tokens = prompt.Slice((int)offset, shape);
                    Span<byte> reply = RKWire.Supply(supply, RKType.Embed, session, tokens.Length * package.Row);
                    package.Embed(tokens, reply[RKWire.Vectors..]);
                    client.Send(reply);
                    // Reading receives the prompt offset the card asked for, so a caller sees
                    // prompt progress.
                    Deliver([(int)offset], reading, ref failure);
                    break;
                }
                case RKType.State: {
                    ReadOnlySpan<Half> states = MemoryMarshal.Cast<byte, Half>(RKWire.State(message, out int columns, out int rows));
                    if (columns != 1 || states.Length != state.Length || state.Length == 0)
                        throw new RKException("RK1828 sent a malformed message");
                    for (int index = 0; index < state.Length; index++) {
                        state[index] = (float)states[index];
                        if (!float.IsFinite(state[index])) throw new RKException("RK1828 returned an invalid state");
                    }
                    // After a stop or a callback error the graph is closed here and the loop waits
                    // for its result.
                    if (closed || failure is not null) {
                        //nothing is owed beyond the state, close the graph with a stop input
                        Choose(options.Stop[0]);
                        client.Send(choice);
                    }
                    else {
                        waiting = true;
                        // The graph stays open with its state, a later Reply continues it without
                        // relaunching.
                        return going;
                    }
                    break;
                }
                case RKType.Result: {
                    int[] values = RKWire.Result(message, out int code).ToArray();
                    if (code == going) Deliver(values, accept, ref failure);
                    else if (code is >= complete and <= interrupted) end = code;
                    break;
                }
                default:
                    // Unknown messages with the low bit set are skipped; those with it clear fail
                    // the run.
                    if (((uint)type & 1) == 0) throw new RKException($"RK1828 sent an unexpected message 0x{(uint)type:X}");
                    break;
                }
                //a stop asked for while handling the message
                if (halt && !closed && end == going) {
                    client.Send(RKWire.Stop(session));
                    closed = true;
                }
            }
        }
        catch (RKException) {
            //the card may hold the session, a second Open collides, never resent
            client.Lost = true;
            throw;
        }
        finally {
            Interlocked.Add(ref spent, Stopwatch.GetTimestamp() - start);
            Volatile.Write(ref since, 0);
        }
        if (failure is not null) {
            running = false;
            Position = 0;
            // A callback exception is rethrown with its own stack only after the card finished the
            // run.
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
        return end;
    }

    //null when the card cannot report its memory
    private RKMemory? Measure() {
        try {
            RKNode[] nodes = RKWire.Nodes(client.Request(RKWire.Query(RKQuery.Memory)));
            return nodes.Length == 0 ? null : new(nodes.Sum(node => node.Total), nodes.Sum(node => node.Free), nodes.Min(node => node.Free));
        }
        catch (RKException) {
            return null;
        }
    }

    private void Deliver(ReadOnlySpan<int> values, Func<int, bool>? accept, ref Exception? failure) {
        if (accept is null) return;
        foreach (int value in values) {
            // Once halted, remaining values are not passed to the callback, so a false return or
            // exception ends delivery.
            if (halt) return;
            try {
                if (!accept(value)) halt = true;
            }
            catch (Exception error) {
                failure = error;
                halt = true;
            }
        }
    }

    //closes a waiting graph and frees what the card holds, nothing is freed after a failed run
    private void Close() {
        if (client is not null) {
            try {
                if (waiting) Finish();
                // After a failed run the card may still hold the session, so nothing is freed or
                // unloaded.
                if (!running) {
                    bool released = memory == 0 || client.Release(RKWire.Free(memory), 3000);
                    if (released && opened) released = client.Release(RKWire.Close(session), 3000);
                    // Each release runs only while every earlier one succeeded, and unload needs
                    // all of them.
                    foreach (ulong handle in scratch) released = released && client.Release(RKWire.Free(handle), 3000);
                    if (released && loaded) client.Release(RKWire.Unload(), patience);
                }
            }
            catch (RKException) {
                //transport already failed, no more notifications can come
            }
            client.Dispose();
        }
        package.Dispose();
    }
}
