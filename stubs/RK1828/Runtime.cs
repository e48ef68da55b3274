// Stand-in for the RK1828 card's runtime (see SimulatedCard.cs): answers the RKWire messages of one connected client.
// The model's graphs come from the JSON description the .rknn file carries; its one computation is plain: the uploaded
// weights, read as a matrix of halves with the hidden width as columns, times the last input embedding. A model that
// computes its head on the host gets that product as its hidden state; otherwise the card picks the row with the highest
// value as the next token.
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;

namespace RK1828;

sealed class Runtime
{
    const uint magic = 0x05019d62, version = 20260525;
    const long memory = 4L << 30;                                     //one NPU node of 4 GiB
    const ulong commands_at = 0x1_0000_0000, weights_at = 0x2_0000_0000;
    const ulong context = 0x5A17_0001;
    const long scratch = 5000;                                        //one side buffer the graphs need
    // Message types, numbered as the client numbers them.
    const uint hello = 0, unload = 2, load = 6, setup = 8, finish = 10, query = 17, version_type = 21, failure = 23,
        assign = 26, allocate = 32, free = 34, sync = 36, store = 37, open = 4096, close = 4098, stop = 4100,
        listen = 4102, run = 4104, status = 4105, result = 4110, token = 4112, policy = 4120, state = 4122,
        choose = 4123, embed = 4134, tie = 4150;

    sealed record Tensor(string Name, int[] Shape);
    sealed record Graph(Tensor[] Inputs, Tensor[] Outputs);

    readonly Dictionary<ulong, byte[]> regions = [];
    readonly List<byte[]> replies = [];
    Graph[] graphs = [];
    ulong handles = 0x100, sessions = 0x5E55_0000, session;
    int[] stops = [];
    int batch, width;
    bool hosted;
    // The run in progress: its sequence, what it waits for, and what it has.
    ulong run_sequence;
    uint awaiting;
    int count, limit, produced;
    int[] tokens = [];
    List<float[]> rows = [];

    public List<byte[]> Handle(byte[] message)
    {
        replies.Clear();
        if (message.Length < 128 || U32(message, 0) != magic || U32(message, 4) != version || U32(message, 56) != message.Length)
            Fail(message, "malformed message");
        else Answer(message, U32(message, 52));
        return [.. replies];
    }

    void Answer(byte[] m, uint type)
    {
        switch (type)
        {
        case hello: case version_type: case setup: case policy: case listen:
            Reply(m, type + 1, 256);
            break;
        case load:
            Status(Reply(m, load + 1, 256), 128, Describe(m.AsSpan(196, (int)Math.Min(U32(m, 192), (uint)m.Length - 196))));
            break;
        case finish:
            Reply(m, finish + 1, 256);
            break;
        case unload:
            graphs = [];
            regions.Clear();
            Reply(m, unload + 1, 256);
            break;
        case query:
            Query(m, U32(m, 128));
            break;
        case sync:
            Status(Reply(m, store, 256), 240, Sync(m));
            break;
        case allocate: {
            byte[] reply = Reply(m, allocate + 1, 256);
            ulong size = U64(m, 128);
            if (size > int.MaxValue || Used() + (long)size > memory) { Status(reply, 128, 15); break; }
            regions[++handles] = new byte[size];
            Put(reply, 136, handles);
            break;
        }
        case assign: {
            uint n = U32(m, 128);
            bool known = true;
            for (int i = 0; i < n && 132 + i * 8 + 8 <= m.Length; i++) known &= regions.ContainsKey(U64(m, 132 + i * 8));
            Status(Reply(m, assign, 256), 144, known ? 0 : 1);
            break;
        }
        case free:
            Status(Reply(m, free + 1, 256), 128, regions.Remove(U64(m, 128)) ? 0 : 1);
            break;
        case open: {
            const int a = 132;
            stops = new int[Math.Min(I32(m, a + 612), 64)];
            for (int i = 0; i < stops.Length; i++) stops[i] = I32(m, a + 352 + i * 4);
            hosted = m[a + 686] != 0;
            batch = I32(m, a + 947);
            session = ++sessions;
            Put(Reply(m, open + 1, 256), 16, session);
            break;
        }
        case tie:
            Put(Reply(m, tie + 1, 256), 132, 1u);
            break;
        case close:
            session = 0;
            awaiting = 0;
            Reply(m, close + 1, 256);
            break;
        case run:
            Start(m);
            break;
        case stop:
            if (awaiting != 0) End(3);
            break;
        case token + 1: case embed + 1:
            if (awaiting == type) Supplied(m);
            break;
        case choose:
            if (awaiting == choose) Chosen(m);
            break;
        default:
            Fail(m, $"unknown message {type}");
            break;
        }
    }

    /// Reads the .rknn description: the RKNX header, the JSON of the graphs in its first region, the command length in
    /// the RKNX_SUB header. Returns the status.
    int Describe(ReadOnlySpan<byte> d)
    {
        if (d.Length < 88 || !d[..8].SequenceEqual("RKNX\0\0\0\0"u8)) return 1;
        long first = (long)U64(d, 56), sub = 80 + first + (long)U64(d, 72);
        if (first > d.Length - 80 || sub > d.Length - 88 || !d.Slice((int)sub, 8).SequenceEqual("RKNX_SUB"u8)) return 1;
        try
        {
            using JsonDocument json = JsonDocument.Parse(d.Slice(80, (int)first).ToArray());
            graphs = [.. json.RootElement.GetProperty("graphs").EnumerateArray().Select(graph => new Graph(
                Tensors(graph.GetProperty("inputs")), Tensors(graph.GetProperty("outputs"))))];
            regions[commands_at] = new byte[U64(d, (int)sub + 16)];
            regions[weights_at] = new byte[json.RootElement.GetProperty("weight").GetInt64()];
            return 0;
        }
        catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return 1;
        }
    }

    static Tensor[] Tensors(JsonElement list) =>
        [.. list.EnumerateArray().Select(item => new Tensor(item.GetProperty("name").GetString()!,
            [.. item.GetProperty("shape").EnumerateArray().Select(dim => dim.GetInt32())]))];

    void Query(byte[] m, uint kind)
    {
        byte[] reply;
        const int data = 144;
        switch (kind)
        {
        case 12: //memory: one node
            reply = Reply(m, query + 1, data + 20 + 64);
            Put(reply, data + 16, 1u);
            Put(reply, data + 20 + 4, (ulong)memory);
            Put(reply, data + 20 + 12, (ulong)(memory - Used()));
            break;
        case 9: //shapes
            reply = Reply(m, query + 1, 256);
            Put(reply, data, (uint)graphs.Length);
            break;
        case 10: { //one shape: inputs, then outputs after room for 256 inputs
            uint index = U32(m, 140);
            if (index >= graphs.Length) { Fail(m, "no such graph"); return; }
            Graph graph = graphs[index];
            reply = Reply(m, query + 1, data + 131084 + graph.Outputs.Length * 512);
            Put(reply, data + 4, (uint)graph.Inputs.Length);
            Records(reply, data + 8, graph.Inputs);
            Put(reply, data + 131080, (uint)graph.Outputs.Length);
            Records(reply, data + 131084, graph.Outputs);
            break;
        }
        case 4: //cores: one core runs all commands and weights
            reply = Reply(m, query + 1, data + 8 + 128);
            Put(reply, data, 1u);
            Put(reply, data + 8 + 4, commands_at);
            Put(reply, data + 8 + 12, (ulong)Region(commands_at).Length);
            Put(reply, data + 8 + 20, weights_at);
            Put(reply, data + 8 + 28, (ulong)Region(weights_at).Length);
            break;
        case 8: //side buffer sizes
            reply = Reply(m, query + 1, data + 4 + 64);
            Put(reply, data, 1u);
            Put(reply, data + 4 + 12, (ulong)scratch);
            break;
        default:
            reply = Reply(m, query + 1, 256);
            break;
        }
        Put(reply, 132, kind);
    }

    static void Records(byte[] reply, int offset, Tensor[] tensors)
    {
        for (int i = 0; i < tensors.Length; i++)
        {
            int at = offset + i * 512;
            Put(reply, at, (uint)i);
            Encoding.UTF8.GetBytes(tensors[i].Name, reply.AsSpan(at + 4, 255));
            reply[at + 260] = (byte)tensors[i].Shape.Length;
            for (int d = 0; d < tensors[i].Shape.Length; d++) Put(reply, at + 261 + d * 4, (uint)tensors[i].Shape[d]);
            // Halves: two bytes an element.
            Put(reply, at + 325, (ulong)tensors[i].Shape.Aggregate(2L, (size, dim) => size * dim));
        }
    }

    /// Writes a synced piece into its region; a checksum, when given, must match the byte sum. Returns the status.
    int Sync(byte[] m)
    {
        ulong handle = U64(m, 136), length = U64(m, 160), offset = U64(m, 168);
        uint checksum = U32(m, 180);
        if (!regions.TryGetValue(handle, out byte[]? region) || length > (ulong)(m.Length - 256)
            || offset > (ulong)region.Length || length > (ulong)region.Length - offset) return 1;
        ReadOnlySpan<byte> piece = m.AsSpan(256, (int)length);
        uint sum = 0;
        foreach (byte value in piece) sum += value;
        if (checksum != 0 && sum != checksum) return 2;
        piece.CopyTo(region.AsSpan((int)offset));
        return 0;
    }

    void Start(byte[] m)
    {
        string input = Name(m.AsSpan(128, 256));
        Tensor? tensor = graphs.Length == 0 ? null : graphs[0].Inputs.FirstOrDefault(tensor => tensor.Name == input);
        count = (int)Math.Min(U64(m, 4748), 65536);
        if (U64(m, 16) != session || tensor == null || count == 0 || !regions.TryGetValue(U64(m, 5303), out byte[]? first))
        {
            Status(Reply(m, status, 256), 128, 1);
            return;
        }
        run_sequence = U32(m, 36);
        width = tensor.Shape[^1];
        limit = I32(m, 4764);
        tokens = new int[count];
        for (int i = 0; i < count; i++) tokens[i] = I32(m, 5311 + i * 4);
        produced = 0;
        rows = [];
        Rows(first, Math.Min(count, batch));
        Emit(status, 256);
        Next();
    }

    /// Asks for the prompt rows still missing, or computes the next step.
    void Next()
    {
        if (rows.Count < count)
        {
            Put(Emit(embed, 256), 132, (ulong)rows.Count);
            awaiting = embed + 1;
            return;
        }
        float[] product = Multiply(rows[^1]);
        if (hosted)
        {
            byte[] message = Emit(state, 144 + width * 2);
            Put(message, 128, 1u);
            Put(message, 132, (ulong)(width * 2));
            Put(message, 140, 1u);
            for (int i = 0; i < width; i++) BinaryPrimitives.WriteHalfLittleEndian(message.AsSpan(144 + i * 2), (Half)product[i]);
            awaiting = choose;
            return;
        }
        int next = Array.IndexOf(product, product.Max());
        if (stops.Contains(next)) { End(2); return; }
        byte[] ask = Emit(token, 152);
        Put(ask, 128, 1UL);
        Put(ask, 140, (ulong)(width * 2));
        Put(ask, 148, (uint)next);
        awaiting = token + 1;
    }

    void Supplied(byte[] m)
    {
        int size = (int)Math.Min(U64(m, 128), (ulong)(m.Length - 136));
        if (awaiting == embed + 1)
        {
            Rows(m.AsSpan(136, size), Math.Min(size / (width * 2), count - rows.Count));
            Next();
            return;
        }
        rows = [];
        Rows(m.AsSpan(136, size), 1);
        Step();
    }

    void Chosen(byte[] m)
    {
        if (stops.Contains(I32(m, 136))) { End(2); return; }
        rows = [];
        Rows(m.AsSpan(144, Math.Min(I32(m, 132), m.Length - 144)), 1);
        Step();
    }

    /// One more position taken: the run ends at its limit, otherwise goes on from the new row.
    void Step()
    {
        count = 1;
        if (++produced >= limit) End(4);
        else Next();
    }

    void End(int code)
    {
        byte[] message = Emit(result, 256);
        Put(message, 132, (uint)code);
        awaiting = 0;
    }

    void Rows(ReadOnlySpan<byte> data, int n)
    {
        for (int r = 0; r < n && (r + 1) * width * 2 <= data.Length; r++)
        {
            var row = new float[width];
            for (int i = 0; i < width; i++) row[i] = (float)BinaryPrimitives.ReadHalfLittleEndian(data[((r * width + i) * 2)..]);
            rows.Add(row);
        }
    }

    /// The weights as rows of halves, width columns each, times the row; the row itself without weights.
    float[] Multiply(float[] row)
    {
        byte[] weights = Region(weights_at);
        int height = weights.Length / (width * 2);
        if (height == 0) return row;
        var product = new float[height];
        for (int r = 0; r < height; r++)
            for (int c = 0; c < width; c++)
                product[r] += (float)BinaryPrimitives.ReadHalfLittleEndian(weights.AsSpan((r * width + c) * 2)) * row[c];
        return product;
    }

    byte[] Region(ulong handle) => regions.GetValueOrDefault(handle) ?? [];

    long Used() => regions.Values.Sum(region => (long)region.Length);

    /// A reply to m: its sequence and tag, the runtime's context, and m's session.
    byte[] Reply(byte[] m, uint type, int size)
    {
        byte[] reply = Message(type, size, U64(m, 16), U32(m, 36));
        Put(reply, 24, U64(m, 24));
        replies.Add(reply);
        return reply;
    }

    /// A message of the run in progress.
    byte[] Emit(uint type, int size)
    {
        byte[] message = Message(type, size, session, (uint)run_sequence);
        replies.Add(message);
        return message;
    }

    void Fail(byte[] m, string text)
    {
        byte[] reply = Reply(m, failure, 256);
        Put(reply, 128, 1u);
        Encoding.UTF8.GetBytes(text, reply.AsSpan(132, 100));
    }

    static byte[] Message(uint type, int size, ulong session, uint sequence)
    {
        var message = new byte[size];
        Put(message, 0, magic);
        Put(message, 4, version);
        Put(message, 8, context);
        Put(message, 16, session);
        Put(message, 36, sequence);
        Put(message, 48, version);
        Put(message, 52, type);
        Put(message, 56, (uint)size);
        return message;
    }

    static void Status(byte[] reply, int offset, int value) => Put(reply, offset, (uint)value);
    static string Name(ReadOnlySpan<byte> field)
    {
        int end = field.IndexOf((byte)0);
        return Encoding.UTF8.GetString(end < 0 ? field : field[..end]);
    }
    static uint U32(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(data[offset..]);
    static ulong U64(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt64LittleEndian(data[offset..]);
    static int I32(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadInt32LittleEndian(data[offset..]);
    static void Put(byte[] data, int offset, uint value) => BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(offset), value);
    static void Put(byte[] data, int offset, ulong value) => BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(offset), value);
}
