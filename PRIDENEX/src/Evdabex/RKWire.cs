/*
 * Builds and parses the fixed-layout, little-endian binary messages exchanged with an RK1828
 * device. Every outgoing message starts with a 128-byte header written by Write, which holds
 * magic, version, session, tag, message type and total length. Each builder then places its own
 * fields at fixed byte offsets after that header. Sync and Supply write into a caller-owned buffer
 * rather than allocating one, and Stamp adds the context and sequence fields that Write leaves
 * zero. Readers pull fields through Part, Count and Tokens, which throw RKException when a slice
 * would run past the message or a count exceeds its cap.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;

namespace PRIDENEX.Evdabex;

internal static class RKWire
{
    /// <summary>
    /// Header is both the size of the common header and the offset where every payload begins.
    /// Inputs, Vectors and Chosen are payload offsets just past it. Preface serves as a 256-byte
    /// size and as the 256-entry cap in Listen and Count.
    /// </summary>
    public const int Header = 128;
    public const int Preface = 256;
    public const int Inputs = 132;
    public const int Vectors = 136;
    public const int Chosen = 144;
    const uint magic = 0x05019d62U;
    const uint version = 20260525U;
    const ulong idle = 0xa_0000_0000UL;
    const ulong plain = 33UL;
    const ulong owner = 0xa_001a_5cf0UL;
    const string fingerprint = "04AE1E1990AA02FC5F20DDB80CDD42BF";
    const string client = "librknn3_api version: 1.1.0 (23d3e2b6 build@2026-08-18T17:59:44";

    /// <summary>
    /// The buffer is zero-filled, and its length becomes the header's length field. The size must
    /// be at least Header, or Write's slice throws.
    /// </summary>
    public static byte[] Create(RKType type, int size, ulong session = idle, ulong tag = plain)
    {
        byte[] message = new byte[size];
        Write(message, type, session, tag);
        return message;
    }
    /// <summary>
    /// Only bytes 0..127 are cleared, so a reused buffer keeps whatever payload it already held.
    /// The length field at 56 is taken from the span itself, and Valid checks it on replies.
    /// </summary>
    public static void Write(Span<byte> message, RKType type, ulong session = idle, ulong tag = plain)
    {
        message.Slice(0, Header).Clear();
        Put(message, 0, magic); Put(message, 4, version); Put(message, 16, session); Put(message, 24, tag);
        Put(message, 48, version); Put(message, 52, (uint)type); Put(message, 56, (uint)message.Length);
        Put(message, 64, 0x46UL); Put(message, 72, 0x46UL); Put(message, 80, -1);
    }
    /// <summary>
    /// Write leaves these two fields zero, so this is applied to an already built message.
    /// </summary>
    public static void Stamp(Span<byte> message, ulong context, uint sequence)
    {
        Put(message, 8, context); Put(message, 36, sequence);
    }
    /// <summary>
    /// The 32 hex digits become 16 bytes at 128..143, and the ASCII client text starts at 144. That
    /// text fits within the remaining 112 bytes of the 256-byte message.
    /// </summary>
    public static byte[] Hello()
    {
        byte[] message = Create(RKType.Hello, Preface, idle, plain);
        Convert.FromHexString(fingerprint).CopyTo(message, Header);
        Encoding.ASCII.GetBytes(client.AsSpan(), message.AsSpan(Chosen));
        return message;
    }
    public static byte[] Version() => Create(RKType.Version, Header, idle, plain);
    /// <summary>
    /// The length goes at 192 and the bytes at 196. For example, a 1000-byte description gives a
    /// 1255-byte message with data at 196..1195, followed by 59 zero bytes.
    /// </summary>
    public static byte[] Load(ReadOnlySpan<byte> description)
    {
        byte[] message = Create(RKType.Load, description.Length + Header + 127, idle, plain);
        Put(message, 192, (uint)description.Length);
        description.CopyTo(message.AsSpan(196));
        return message;
    }
    public static byte[] Setup()
    {
        byte[] message = Create(RKType.Setup, 192, idle, plain);
        // The uint at 136..139 is set to 0xff, then single bytes 141 and 143 are set to 1.
        Put(message, Vectors, 0xffU); message[141] = 1; message[143] = 1;
        return message;
    }
    public static byte[] Query(RKQuery query)
    {
        byte[] message = Create(RKType.Query, 192, idle, plain);
        Put(message, Header, (uint)query);
        return message;
    }
    public static byte[] Query(RKQuery query, uint argument)
    {
        // The query code goes at 128, the 64-bit value 4 at 132..139, and the 4-byte argument at
        // 140..143.
        byte[] message = Create(RKType.Query, 195, idle, plain);
        Put(message, Header, (uint)query); Put(message, 132, 4UL); Put(message, 140, argument);
        return message;
    }
    public static byte[] Finish() => Create(RKType.Finish, Header, idle, plain);
    public static byte[] Unload() => Create(RKType.Unload, Header, idle, plain);
    public static byte[] Allocate(ulong size, ulong address, uint core = 0)
    {
        byte[] message = Create(RKType.Allocate, 192, idle, plain);
        // The fields are a 64-bit size at 128, a 64-bit address at 136, the constant 1 at 144 and
        // the core index at 148.
        Put(message, Header, size); Put(message, 136, address); Put(message, 144, 1U); Put(message, 148, core);
        return message;
    }
    public static byte[] Free(ulong handle)
    {
        byte[] message = Create(RKType.Free, Preface, idle, plain);
        Put(message, Header, handle);
        return message;
    }
    public static byte[] Assign(ReadOnlySpan<ulong> handles)
    {
        // The count is a uint at 128..131, and the handles follow at 132 with 8 bytes each. For
        // example, three handles give a 216-byte message with handles at 132..155.
        byte[] message = Create(RKType.Assign, 192 + handles.Length * 8, idle, plain);
        Put(message, Header, (uint)handles.Length);
        MemoryMarshal.AsBytes(handles).CopyTo(message.AsSpan(Inputs));
        return message;
    }
    /// <summary>
    /// Write clears 0..127 and this clears 128..255, so the span must be at least 256 bytes. The
    /// length field at 160 is the payload after byte 256, for example 4096 for a 4352-byte span.
    /// </summary>
    public static void Sync(Span<byte> message, ulong handle, long offset = 0, uint checksum = 0)
    {
        Write(message, RKType.Sync, idle, plain);
        message.Slice(Header, Header).Clear();
        Put(message, Vectors, handle); Put(message, 160, (ulong)(message.Length - Preface));
        Put(message, 168, (ulong)offset); Put(message, 176, 1U); Put(message, 180, checksum);
    }
    public static int Sync(byte[] buffer, ulong handle, long offset, ReadOnlySpan<byte> data, bool verify)
    {
        // The data is copied in before the header is written. That order is safe because Write and
        // the clear touch only bytes 0..255. The buffer must hold 256 + data.Length bytes, and the
        // returned length is the part to send.
        Span<byte> message = buffer.AsSpan(0, Preface + data.Length);
        data.CopyTo(message.Slice(Preface));
        Sync(message, handle, offset, verify ? Sum(data) : 0U);
        return message.Length;
    }
    public static byte[] Open(RKOptions options, string output, int context, int vocabulary, int batch, bool hosted)
    {
        // Each token list gets a 256-byte window (64 ints): start at 96..351 and stop at 352..607.
        // This check keeps the copies inside those windows.
        if (options.Start.Length > 64 || options.Stop.Length > 64)
        {
            throw new RKException("RK1828 accepts at most 64 start and stop tokens");
        }
        byte[] message = Create(RKType.Open, 1344, idle, plain);
        // Argument offsets below are relative to byte 132, so context at 64 lands at absolute 196.
        Span<byte> arguments = message.AsSpan(Inputs, 1152);
        Put(message, Header, 1);
        Name(arguments.Slice(0, 64), output);
        Put(arguments, 64, context); Put(arguments, 68, options.TopK); Put(arguments, 72, options.TopP);
        Put(arguments, 76, options.Temperature); Put(arguments, 80, options.Repeat); Put(arguments, 84, options.Frequency);
        Put(arguments, 88, options.Presence); Put(arguments, 92, vocabulary);
        MemoryMarshal.AsBytes(options.Start.AsSpan()).CopyTo(arguments.Slice(96));
        MemoryMarshal.AsBytes(options.Stop.AsSpan()).CopyTo(arguments.Slice(352));
        Put(arguments, 608, options.Start.Length); Put(arguments, 612, options.Stop.Length);
        Put(arguments, 616, options.Linefeed);
        arguments[686] = hosted ? (byte)1 : (byte)0;
        // This 256-byte window spans 687..942, and Name keeps at least one zero byte at its end.
        // Batch follows at 947.
        Name(arguments.Slice(687, Preface), options.Type);
        Put(arguments, 947, batch); Put(arguments, 951, 0x80000); Put(arguments, 955, 1);
        return message;
    }
    public static byte[] Tie(ulong session) => Create(RKType.Tie, Header, session, plain);
    public static byte[] Listen(ulong session, ReadOnlySpan<int> inputs)
    {
        // 256 ints take 1024 bytes from 1171, ending at 2195, which is within the 2240-byte
        // message.
        if (inputs.Length > Preface)
        {
            throw new RKException("RK1828 accepts at most 256 host inputs");
        }
        byte[] message = Create(RKType.Listen, 2240, session, owner);
        // The flag byte at 1166 is 1 only when there is at least one input. The count follows at
        // 1167.
        message[1166] = inputs.Length > 0 ? (byte)1 : (byte)0; Put(message, 1167, inputs.Length);
        MemoryMarshal.AsBytes(inputs).CopyTo(message.AsSpan(1171));
        return message;
    }
    public static byte[] Policy(ulong session, int policy)
    {
        byte[] message = Create(RKType.Policy, 192, session, owner);
        Put(message, Header, policy);
        return message;
    }
    public static byte[] Run(ulong session, string input, string type, ReadOnlySpan<int> tokens, int limit, ulong memory, bool tie, int position = 0, bool keep = true)
    {
        // Tokens start at 5311, so 9 bytes remain after them whatever the count. For example, 10
        // tokens give 5360 bytes with tokens at 5311..5350.
        byte[] message = Create(RKType.Run, 5320 + tokens.Length * 4, session, plain);
        Name(message.AsSpan(Header, Preface), input);
        Name(message.AsSpan(4480, Preface), type);
        // The field at 4744 is 1 only when keep is set and position is positive. Position 0 writes
        // 0 even when keep is true.
        Put(message, 4736, 1); Put(message, 4740, 3); Put(message, 4744, keep && position > 0 ? 1 : 0);
        Put(message, 4748, (ulong)tokens.Length); Put(message, 4764, limit); Put(message, 4776, position);
        Put(message, 4780, -1); message[4784] = tie ? (byte)1 : (byte)0;
        // The 64-bit memory value fills 5303..5310, just before the tokens.
        Put(message, 5303, memory);
        MemoryMarshal.AsBytes(tokens).CopyTo(message.AsSpan(5311));
        return message;
    }
    public static byte[] Stop(ulong session) => Create(RKType.Stop, Header, session, owner);
    public static byte[] Close(ulong session) => Create(RKType.Close, Header, session, plain);
    public static byte[] Feed(ulong session, int size) => Create(RKType.Feed, size + 191, session, plain);
    public static Span<byte> Supply(byte[] buffer, RKType request, ulong session, int size)
    {
        // The buffer must hold size + 192 bytes. The type written is the enum value after the
        // request. The payload region 136..135+size is left untouched, and only the tail after it
        // is cleared. For example, size 100 gives 292 bytes with 236..291 zeroed.
        Span<byte> message = buffer.AsSpan(0, size + 192);
        Write(message, request + 1, session, plain);
        Put(message, Header, (ulong)size); message.Slice(Vectors + size).Clear();
        return message;
    }
    public static byte[] Choose(ulong session, int width)
    {
        byte[] message = Create(RKType.Choose, width + 196, session, plain);
        // The constant 1 goes at 128 and the width at 132. Pick later writes its token to 136, the
        // first bytes after width.
        Put(message, Header, 1); Put(message, 132, width);
        return message;
    }
    public static void Pick(Span<byte> message, int token) => Put(message, 136, token);
    /// <summary>
    /// The cast to int turns a length field above int.MaxValue negative, so such a message never
    /// matches.
    /// </summary>
    public static bool Valid(ReadOnlySpan<byte> message) => message.Length >= Header && (int)U32(message, 56) == message.Length;
    public static RKType Type(ReadOnlySpan<byte> message) => (RKType)U32(message, 52);
    public static uint Sequence(ReadOnlySpan<byte> message) => U32(message, 36);
    public static string Failure(ReadOnlySpan<byte> message)
    {
        // The code is read from 128, and text is read from 132 up to the first zero byte, or to
        // the end if there is none.
        var code = I32(Part(message, Header, 4), 0);
        ReadOnlySpan<byte> text = message[Inputs..];
        int end = text.IndexOf((byte)0);
        // Lines are trimmed and empty ones dropped. For example, "a\n  b\n\n" becomes "a; b". The
        // result is capped at 600 characters.
        string detail = string.Join("; ", Encoding.UTF8.GetString(end < 0 ? text : text[..end])
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        if (detail.Length > 600)
        {
            detail = detail[..600];
        }
        return code switch
        {
            0 => "RK1828 firmware crashed: " + detail,
            15 => "RK1828 ran out of memory: " + detail,
            _ => $"RK1828 firmware failed with code {code}: {detail}",
        };
    }
    public static ulong Context(ReadOnlySpan<byte> message) => U64(message, 8);
    public static ulong Session(ReadOnlySpan<byte> message) => U64(message, 16);
    /// <summary>
    /// Result acks always count as status 0. Assign and Store carry their status at 144 and 240,
    /// and every other type carries it at 128.
    /// </summary>
    public static int Status(ReadOnlySpan<byte> ack) => Type(ack) switch
    {
        RKType.Result => 0,
        RKType.Assign => I32(Part(ack, 144, 4), 0),
        RKType.Store => I32(Part(ack, 240, 4), 0),
        _ => I32(Part(ack, Header, 4), 0),
    };
    public static ulong Handle(ReadOnlySpan<byte> ack) => U64(Part(ack, Vectors, 8), 0);
    /// <summary>
    /// Any nonzero uint at 132 counts as tied.
    /// </summary>
    public static bool Tied(ReadOnlySpan<byte> ack) => U32(Part(ack, 132, 4), 0) != 0;
    public static int Shapes(ReadOnlySpan<byte> reply) => Count(Data(reply, RKQuery.Shapes));
    public static RKShape Shape(ReadOnlySpan<byte> reply)
    {
        ReadOnlySpan<byte> data = Data(reply, RKQuery.Shape);
        // Offsets are relative to byte 144 of the reply. The second count sits at 131080, which is
        // 8 plus room for 256 records of 512 bytes, so the second list follows that full first
        // block.
        return new(Tensors(data, 8, Count(Part(data, 4, 4))),
            Tensors(data, 131084, Count(Part(data, 131080, 4))));
    }
    public static RKCore[] Cores(ReadOnlySpan<byte> reply)
    {
        ReadOnlySpan<byte> data = Data(reply, RKQuery.Cores);
        RKCore[] cores = new RKCore[Count(data)];
        for (int index = 0; index < cores.Length; index++)
        {
            // Records are 128 bytes apart from data offset 8. Four 64-bit fields are read at 4,
            // 12, 20 and 28.
            ReadOnlySpan<byte> item = Part(data, 8 + index * Header, Header);
            cores[index] = new(U64(item, 4), (long)U64(item, 12), U64(item, 20), (long)U64(item, 28));
        }
        return cores;
    }
    public static RKScratch[] Sizes(ReadOnlySpan<byte> reply)
    {
        ReadOnlySpan<byte> data = Data(reply, RKQuery.Sizes);
        RKScratch[] scratch = new RKScratch[Count(data)];
        for (int index = 0; index < scratch.Length; index++)
        {
            // Header / 2 is 64, so records start at data offsets 4, 68, 132 and so on.
            ReadOnlySpan<byte> item = Part(data, 4 + index * Header / 2, Header / 2);
            scratch[index] = new(U32(item, 0), (long)U64(item, 12));
        }
        return scratch;
    }
    public static RKNode[] Nodes(ReadOnlySpan<byte> reply)
    {
        ReadOnlySpan<byte> data = Data(reply, RKQuery.Memory);
        // Here the count sits at data offset 16, not 0. Records are 64 bytes apart from 20, and
        // only their first 20 bytes are read.
        RKNode[] nodes = new RKNode[Count(Part(data, 16, 4))];
        for (int index = 0; index < nodes.Length; index++)
        {
            ReadOnlySpan<byte> item = Part(data, 20 + index * 64, 20);
            nodes[index] = new((long)U64(item, 4), (long)U64(item, 12));
        }
        return nodes;
    }
    public static ReadOnlySpan<int> Input(ReadOnlySpan<byte> message, out int shape, out int position)
    {
        // Bytes 136..147 hold the token count, the shape and the position, and the tokens start at
        // 296.
        ReadOnlySpan<byte> slice = Part(message, Vectors, 12);
        shape = I32(slice, 4);
        position = I32(slice, 8);
        return Tokens(message, Preface + 40, U32(slice, 0));
    }
    public static ReadOnlySpan<int> Token(ReadOnlySpan<byte> message, out int state, out long size)
    {
        // The count is 64-bit at 128, state is at 136 and size at 140, and tokens follow at 148.
        ReadOnlySpan<byte> slice = Part(message, Header, 20);
        state = I32(slice, 8);
        size = (long)U64(slice, 12);
        return Tokens(message, Header + 20, U64(slice, 0));
    }
    public static ReadOnlySpan<int> Result(ReadOnlySpan<byte> message, out int state)
    {
        // The count is at 128 and state at 132, and tokens follow at 136.
        ReadOnlySpan<byte> slice = Part(message, Header, 8);
        state = I32(slice, 4);
        return Tokens(message, Vectors, U32(slice, 0));
    }
    public static long Embed(ReadOnlySpan<byte> message) => (long)U64(Part(message, Inputs, 8), 0);
    public static ReadOnlySpan<byte> State(ReadOnlySpan<byte> message, out int count, out int state)
    {
        ReadOnlySpan<byte> slice = Part(message, Header, 16);
        ulong length = U64(slice, 4);
        // The length is checked before the int cast, so an oversized value cannot wrap into a
        // small or negative slice.
        if (length > 1048576)
        {
            throw new RKException("RK1828 sent a malformed message");
        }
        count = I32(slice, 0);
        state = I32(slice, 12);
        return Part(message, Chosen, (int)length);
    }
    /// <summary>
    /// Returns the sum of all bytes modulo 2^32. For example, {1, 2, 255} gives 258.
    /// </summary>
    public static uint Sum(ReadOnlySpan<byte> data)
    {
        uint result = 0;
        int index = 0;
        if (Vector.IsHardwareAccelerated)
        {
            Vector<uint> totals = Vector<uint>.Zero;
            for (; index <= data.Length - Vector<byte>.Count; index += Vector<byte>.Count)
            {
                // Adding low and high gives at most 510 per lane, which fits in ushort. Lane
                // totals wrap modulo 2^32 just like the scalar loop, so both paths agree.
                Vector.Widen(new Vector<byte>(data[index..]), out Vector<ushort> low, out Vector<ushort> high);
                Vector.Widen(low + high, out Vector<uint> first, out Vector<uint> second);
                totals += first + second;
            }
            result = Vector.Sum(totals);
        }
        // This finishes the bytes left over after the last full vector, or all bytes when vectors
        // are not accelerated.
        for (; index < data.Length; index++)
        {
            result += data[index];
        }
        return result;
    }
    public static uint U32(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(data[offset..]);
    public static ulong U64(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt64LittleEndian(data[offset..]);
    static int I32(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadInt32LittleEndian(data[offset..]);
    static ReadOnlySpan<byte> Part(ReadOnlySpan<byte> data, int offset, int size)
    {
        // Comparing offset against Length - size avoids overflow in offset + size. A short or
        // corrupt reply becomes RKException instead of a slicing error.
        if (offset > data.Length - size)
        {
            throw new RKException("RK1828 sent a malformed message");
        }
        return data.Slice(offset, size);
    }
    static ReadOnlySpan<byte> Data(ReadOnlySpan<byte> reply, RKQuery query)
    {
        // Reading 12 bytes at 132 also proves the reply reaches byte 144, so the slice below
        // cannot throw.
        if (U32(Part(reply, Inputs, 12), 0) != (uint)query)
        {
            throw new RKException("RK1828 sent a malformed message");
        }
        return reply[Chosen..];
    }
    static int Count(ReadOnlySpan<byte> data)
    {
        uint count = U32(Part(data, 0, 4), 0);
        // The limit of 256 bounds every array allocated from a device-sent count.
        if (count > Preface)
        {
            throw new RKException("RK1828 sent a malformed message");
        }
        return (int)count;
    }
    static RKTensor[] Tensors(ReadOnlySpan<byte> data, int offset, int count)
    {
        RKTensor[] tensors = new RKTensor[count];
        for (int index = 0; index < count; index++)
        {
            // Each 512-byte record has the type at 0, the name at 4..259 and the dimension count
            // at 260, clamped to 16. Sixteen dims fill 261..324, just before the 64-bit value at
            // 325.
            ReadOnlySpan<byte> item = Part(data, offset + index * 512, 512);
            int[] shape = new int[Math.Min(item[260], (byte)16)];
            for (int dim = 0; dim < shape.Length; dim++)
            {
                shape[dim] = I32(item, 261 + dim * 4);
            }
            ReadOnlySpan<byte> term = item.Slice(4, Preface);
            int end = term.IndexOf((byte)0);
            tensors[index] = new(I32(item, 0), Encoding.UTF8.GetString(end < 0 ? term : term[..end]), shape, (long)U64(item, 325));
        }
        return tensors;
    }
    static ReadOnlySpan<int> Tokens(ReadOnlySpan<byte> message, int offset, ulong count)
    {
        // The cap keeps count * 4 at or below 262144, so the int cast cannot overflow. Values are
        // reinterpreted in place in the host's byte order.
        if (count > 65536)
        {
            throw new RKException("RK1828 sent a malformed message");
        }
        return MemoryMarshal.Cast<byte, int>(Part(message, offset, (int)count * 4));
    }
    static void Name(Span<byte> destination, string text)
    {
        // At least one byte must stay free, so a 64-byte window accepts at most 63 encoded bytes.
        // In the zeroed buffers from Create, that leaves a zero terminator.
        if (Encoding.UTF8.GetByteCount(text) >= destination.Length)
        {
            throw new RKException("RK1828 does not accept the name " + text);
        }
        Encoding.UTF8.GetBytes(text.AsSpan(), destination);
    }
    /// <summary>
    /// Each Put overload writes little-endian at the given offset, and the argument's type decides
    /// whether 4 or 8 bytes are written.
    /// </summary>
    static void Put(Span<byte> data, int offset, int value) => BinaryPrimitives.WriteInt32LittleEndian(data[offset..], value);
    static void Put(Span<byte> data, int offset, uint value) => BinaryPrimitives.WriteUInt32LittleEndian(data[offset..], value);
    static void Put(Span<byte> data, int offset, ulong value) => BinaryPrimitives.WriteUInt64LittleEndian(data[offset..], value);
    static void Put(Span<byte> data, int offset, float value) => BinaryPrimitives.WriteSingleLittleEndian(data[offset..], value);
}
