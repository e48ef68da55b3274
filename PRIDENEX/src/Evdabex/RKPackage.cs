/*
 * Opens a packaged model, checks the layout of its .rknn container, streams command and weight
 * bytes to cores, and turns token ids or positions into the byte buffers the model takes as
 * inputs. The constructor opens the sections and checks the header, and Upload depends only on it.
 * Bind must run before Feed, Fill, Embed and Head, because it sets Row, Vocabulary, the sources
 * and the per-shape offsets they read. Every section opened through Open is recorded in tables, so
 * Dispose releases all of them.
 */
using System.Buffers.Binary;
namespace PRIDENEX.Evdabex;

/// <summary>Vendor model files loaded through the package host.</summary>
internal sealed class RKPackage : IDisposable
{
    /// <summary>
    /// chunk (2 MiB) caps one weight message and any row width, and ceiling (128 MiB) caps the
    /// total input bytes of one shape in Bind.
    /// </summary>
    private const int chunk = 2_097_152, ceiling = 128 * 1024 * 1024;
    private const string unsupported = "RK1828 model layout is not supported", mismatch = "RK1828 model files do not match the model";
    public readonly long Payload;
    public readonly bool Hosted;
    /// <summary>
    /// Row, Batch and Vocabulary stay zero until Bind, and Context only shrinks from int.MaxValue
    /// to the shortest position axis of a table-backed input.
    /// </summary>
    public int Row, Batch, Vocabulary, Context = int.MaxValue;
    private const string words = "embed.weight", layers = "ple.embed.weight", layered = "per_layer_inputs";
    private readonly HModel card;
    private readonly string stem;
    /// <summary>
    /// model is the .rknn blob and weights its .weight sibling; the constructor sets either ready
    /// (prebuilt .embed.bin rows) or origin (source tensors), not both.
    /// </summary>
    private readonly RKTable model, weights, ready, origin;
    /// <summary>
    /// constants is the offset in the model blob where command bytes begin; commands is their
    /// length, matched against the cores in Upload.
    /// </summary>
    private readonly long constants, commands;
    private readonly List<RKTable> tables = [];
    private readonly IReadOnlyDictionary<string, SafeTensors.Entry> entries = new Dictionary<string, SafeTensors.Entry>();
    private RKRows? embedding;
    private Source[] sources = [];
    /// <summary>
    /// Indexed [shape][source]: the byte offset of each source in the fill buffer and the rows it
    /// may hold.
    /// </summary>
    private int[][] offsets = [], rows = [];
    private int[] sizes = [];
    public int[] Inputs = [], Counts = [];
    public RKPackage(string path, string? source = null)
    {
        card = HModel.Open(path);
        // The stem names the sibling sections, so "m.rknn" leads to "m.weight" and "m.embed.bin".
        HSection[] parts = [.. card.Sections.Where(section => section.Kind == HSectionKind.Blob && section.Name.EndsWith(".rknn", StringComparison.OrdinalIgnoreCase))];
        if (parts.Length != 1)
            throw new RKException("RK1828 model files must include exactly one .rknn file: " + path);
        string name = parts[0].Name;
        stem = name[..^".rknn".Length];
        try
        {
            model = Open(parts[0]);
            weights = Open(stem + ".weight");
            if (card.Contains(stem + ".embed.bin"))
                ready = Open(stem + ".embed.bin");
            else
            {
                // Without a prebuilt embedding, the weights come from the "model" tensors section
                // of this package or of the separate source file.
                HSection? part = (source == null ? card : HModel.Open(source))
                    .Find("model");
                if (part == null || part.Kind != HSectionKind.Tensors)
                    throw new RKException("RK1828 model file is missing: " + (source ?? path) + " has no weights");
                origin = Open(part);
                entries = part.Tensors;
            }
            ReadOnlySpan<byte> head = model.Read(0, 80);
            if (!head[..8].SequenceEqual("RKNX\0\0\0\0"u8))
                throw new RKException(unsupported);
            // Field rejects values above int.MaxValue, so these sums stay in range; the sub-header
            // follows the 80-byte header plus the lengths at offsets 56 and 72.
            long sync = 80 + Field(head, 56) + Field(head, 72),
                    offset = Field(head, 8), tail = offset == 0 ? 0 : Field(head, 16);
            ReadOnlySpan<byte> mark = model.Read(sync, 88);
            if (!mark[..8].SequenceEqual("RKNX_SUB"u8))
                throw new RKException(unsupported);
            // Command bytes start after the 88-byte sub-header and the two lengths read from it at
            // offsets 8 and 24.
            constants = sync + 88 + Field(mark, 8) + Field(mark, 24);
            commands = Field(mark, 16);
            Payload = commands + weights.Length;
            Hosted = offset != 0;
            // The blob must end exactly after constants, commands and tail, and a hosted tail must
            // start where the commands end.
            if (constants + commands + tail != model.Length || (Hosted && offset != constants + commands))
                throw new RKException(unsupported);
        }
        catch
        {
            // Each Open registers its table before any later step can throw, so this releases
            // everything opened so far.
            Dispose();
            throw;
        }
    }

    public ReadOnlySpan<byte> Description => model.Read(0, constants);

    public int Feed(int shape)
    {
        // The unsigned cast rejects negative and too-large indices in one compare; sizes is empty
        // before Bind, so every index fails then.
        if ((uint)shape >= (uint)sizes.Length) throw new RKException("RK1828 sent a malformed message");
        return sizes[shape];
    }

    public unsafe RKHead? Head(float cap)
    {
        // Reuses the int8 embedding and its per-row float scales as the output head, which needs
        // the source tensors, so a package with a prebuilt .embed.bin cannot supply it.
        if (origin == null || !entries.TryGetValue(words, out SafeTensors.Entry rows)
                || !entries.TryGetValue("embed.weight_scale", out SafeTensors.Entry scale))
            throw new RKException("RK1828 model needs the source model to compute its head");
        // Row counts two bytes per column, so an int8 matrix of 2048 columns matches a Row of
        // 4096.
        if (rows.Type != "I8" || rows.Shape.Length != 2 || rows.Shape[0] != Vocabulary
                || rows.Shape[1] * 2 != Row || scale.Type != "F32" || scale.Bytes != (long)Vocabulary * sizeof(float))
            throw new RKException(mismatch);
        return new((sbyte*)origin.Address(rows.Begin, rows.Bytes),
                (float*)origin.Address(scale.Begin, scale.Bytes), Vocabulary, rows.Shape[1], cap);
    }

    public void Upload(RKCore[] cores, Action<byte[], int> send)
    {
        // low starts at chunk so the shared buffer fits a full weight chunk, and grows to the
        // largest command block, since each command block is sent whole.
        long commands = 0, weights = 0, low = chunk;
        foreach (RKCore core in cores)
        {
            if (core.CommandSize < 0 || core.WeightSize < 0 || core.CommandSize > Payload || core.WeightSize > Payload)
                throw new RKException(mismatch);
            commands += core.CommandSize;
            weights += core.WeightSize;
            low = Math.Max(low, core.CommandSize);
        }
        // The per-core sums must equal the command length and the weight length exactly, so every
        // byte is sent once.
        if (commands != this.commands || weights != this.weights.Length)
            throw new RKException(mismatch);
        // The one buffer is reused for every message, so send has to be done with it before the
        // next Sync writes into it.
        byte[] messages = new byte[RKWire.Preface + low];
        // Cursors advance core by core, so cores get consecutive slices in array order; a 5 MiB
        // weight block goes out as 2, 2 and 1 MiB messages.
        long command = constants, weight = 0;
        foreach (RKCore core in cores)
        {
            if (core.CommandSize > 0)
                send(messages, RKWire.Sync(messages, core.Commands,
                        0, model.Read(command, core.CommandSize), false));
            for (long local = 0; local < core.WeightSize; local += chunk)
                send(messages, RKWire.Sync(messages, core.Weights,
                        local, this.weights.Read(weight + local,
                                Math.Min(chunk, core.WeightSize - local)), true));
            command += core.CommandSize;
            weight += core.WeightSize;
        }
    }

    public void Bind(RKShape[] shapes, string input)
    {
        // Every shape must list the same input names in the same order, and the token input must
        // exist.
        string[] names = shapes.Length == 0 ? [] : Names(shapes[0]);
        int token = Array.IndexOf(names, input);
        if (token < 0 || shapes[0].Outputs.Length == 0 || shapes.Any(shape => !names.SequenceEqual(Names(shape))))
            throw new RKException(unsupported);
        int[] counts = new int[shapes.Length];
        for (int i = 0; i < shapes.Length; i++)
        {
            RKTensor slot = shapes[i].Inputs[token];
            // The second-to-last dimension is the token count and width is bytes per token; Size
            // 16384 with 4 tokens gives 4096, and every shape must agree on it.
            int index = slot.Shape.Length >= 2 ? slot.Shape[^2] : 0;
            long width = index <= 0 || slot.Size % index != 0 ? 0 : slot.Size / index;
            if (width <= 0 || width > chunk || Row != 0 && Row != width)
                throw new RKException(unsupported);
            counts[i] = index;
            Row = (int)width;
            Batch = Math.Max(Batch, index);
        }
        Counts = counts;
        if (ready != null)
        {
            // Each prebuilt row is one token's embedding, so the row count becomes Vocabulary.
            if (ready.Length % Row != 0 || ready.Length / Row > int.MaxValue)
                throw new RKException(mismatch);
            embedding = new RKRows(ready, 0, (int)(ready.Length / Row),
                    Row / 2, RKForm.Ready);
        }
        else
            embedding = RKRows.Find(origin, 0, entries, words, Scale(Row / 2));
        if (embedding == null || embedding.Width != Row)
            throw new RKException(mismatch);
        Batch = Math.Clamp(Batch, 32, 256);
        Vocabulary = embedding.Count;
        var parts = new List<Source>();
        for (int i = 0; i < names.Length; i++)
        {
            // Other inputs get token-indexed rows only from a prebuilt stem_name.embed.bin or, for
            // per_layer_inputs, the source ple table scaled by the square root of the last
            // dimension.
            if (i != token && names[i].IndexOfAny(Path.GetInvalidFileNameChars()) < 0)
            {
                string extra = stem + "_" + names[i] + ".embed.bin";
                int[] shape = shapes[0].Inputs[i].Shape;
                RKRows? rows = null;
                if (card.Contains(extra))
                {
                    RKTable table = Open(extra);
                    // A 2,621,440-byte table with Vocabulary 1280 gives 2048 bytes per row, 1024
                    // columns.
                    if (table.Length % Vocabulary != 0 || table.Length / Vocabulary > chunk)
                        throw new RKException(mismatch);
                    rows = new(table, 0, Vocabulary, (int)(table.Length / Vocabulary / 2), RKForm.Ready);
                }
                else if (origin != null && names[i] == layered
                        && shape.Length != 0 && shape[^1] > 0)
                {
                    rows = RKRows.Find(origin, 0, entries, layers, MathF.Sqrt(shape[^1]));
                    if (rows == null || rows.Count != Vocabulary
                            || rows.Width > chunk || rows.Width / 2 % shape[^1] != 0)
                        throw new RKException(mismatch);
                }
                if (rows != null)
                    parts.Add(new(rows, null, 0, i, -1, rows.Width, 1, Vocabulary));
            }
        }
        // A tensors section named by the stem supplies position-indexed inputs, taken in stored
        // order.
        HSection? section = card.Find(stem);
        if (section != null && section.Kind == HSectionKind.Tensors)
        {
            RKTable table = Open(section);
            foreach ((string name, SafeTensors.Entry entry) in section.Tensors
                        .Where(pair => names.Contains(pair.Key)).OrderBy(pair => pair.Value.Begin))
            {
                int i = Array.IndexOf(names, name), axis = -1;
                int[] shape = shapes[0].Inputs[i].Shape;
                if (shape.Length != entry.Shape.Length || entry.Begin < 0 || entry.End > table.Length)
                    throw new RKException(mismatch);
                // Exactly one axis must differ from the model input; it is the position axis, and
                // none or several is unsupported.
                for (int j = 0; j < shape.Length; j++)
                    if (shape[j] != entry.Shape[j])
                        axis = axis < 0 ? j : int.MaxValue;
                if (axis < 0 || axis == int.MaxValue)
                    throw new RKException(unsupported);
                // For shape [2,4096,64] of 1,048,576 bytes on axis 1: outer 2, length 4096, size
                // 128 bytes per position.
                long outer = 1, length = entry.Shape[axis];
                for (int j = 0; j < axis; j++)
                    outer *= entry.Shape[j];
                long size = outer <= 0 || length <= 0 || entry.Bytes % (outer * length) != 0 ? 0 : entry.Bytes / (outer * length);
                if (size <= 0 || size > chunk || outer > chunk)
                    throw new RKException(unsupported);
                parts.Add(new(null, table, entry.Begin, i, axis, (int)size, (int)outer, (int)length));
                Context = (int)Math.Min(Context, length);
            }
        }
        sources = [.. parts];
        Inputs = [.. sources.Select(source => shapes[0].Inputs[source.Index].Index)];
        offsets = new int[shapes.Length][];
        rows = new int[shapes.Length][];
        sizes = new int[shapes.Length];
        for (int i = 0; i < shapes.Length; i++)
        {
            long total = 0;
            offsets[i] = new int[sources.Length];
            rows[i] = new int[sources.Length];
            for (int j = 0; j < sources.Length; j++)
            {
                Source source = sources[j];
                RKTensor slot = shapes[i].Inputs[source.Index];
                // Token sources take the shape's token count and table sources its axis length;
                // slots pack back to back below ceiling.
                int index = source.Axis < 0 ? counts[i] : source.Axis < slot.Shape.Length ? slot.Shape[source.Axis] : 0;
                if (index <= 0 || (long)index * source.Width * source.Outer > slot.Size || total + slot.Size > ceiling)
                    throw new RKException(unsupported);
                offsets[i][j] = (int)total;
                rows[i][j] = index;
                total += slot.Size;
            }
            sizes[i] = (int)total;
        }
    }

    public void Fill(int shape, int position, ReadOnlySpan<int> tokens, Span<byte> target)
    {
        // Clearing leaves unused rows zero.
        target.Clear();
        for (int i = 0; i < sources.Length; i++)
        {
            Source source = sources[i];
            Span<byte> buffer = target[offsets[shape][i]..];
            int width = source.Width, index = rows[shape][i];
            if (tokens.Length > index) throw new RKException("RK1828 requested more inputs than the model accepts");
            if (source.Rows != null)
                for (int j = 0; j < tokens.Length; j++)
                    source.Rows.Copy(tokens[j], buffer[(j * width)..]);
            else
            {
                // Table sources ignore token values and copy tokens.Length positions per outer
                // slice; width 128, Length 4096, position 10 and outer 1 read from Origin +
                // 525,568.
                if (position < 0 || position > source.Length - tokens.Length)
                    throw new RKException("RK1828 requested a position outside the model context");
                for (int outer = 0; outer < source.Outer; outer++)
                    source.Table!.Read(source.Origin + ((long)outer * source.Length + position) * width,
                            (long)tokens.Length * width).CopyTo(buffer[(outer * index * width)..]);
            }
        }
    }

    public void Embed(ReadOnlySpan<int> tokens, Span<byte> target)
    {
        for (int i = 0; i < tokens.Length; i++)
            embedding!.Copy(tokens[i], target[(i * Row)..]);
    }

    public void Dispose()
    {
        foreach (RKTable table in tables) table.Dispose();
    }

    private RKTable Open(string name) => Open(card.Find(name) ?? throw new RKException("RK1828 model file is missing: " + name));
    private RKTable Open(HSection section)
    {
        var table = new RKTable(section);
        tables.Add(table);
        return table;
    }
    private static string[] Names(RKShape shape) => [.. shape.Inputs.Select(tensor => tensor.Name)];
    // Square root of the width rounded to bfloat16.
    private static float Scale(int width)
    {
        // Adding 0x7FFF plus the lowest kept bit rounds to nearest with ties to even before the
        // low 16 bits are cleared; sqrt(1024) = 32 is unchanged.
        uint bits = BitConverter.SingleToUInt32Bits(MathF.Sqrt(width));
        bits += 0x7FFFu + ((bits >> 16) & 1);
        return BitConverter.UInt32BitsToSingle(bits & 0xFFFF0000u);
    }
    private static long Field(ReadOnlySpan<byte> data, int offset)
    {
        ulong value = RKWire.U64(data, offset);
        if (value > int.MaxValue) throw new RKException(unsupported);
        return (long)value;
    }
    /// <summary>
    /// Rows is set for token-indexed inputs and Table with Origin for position-indexed ones; Axis
    /// is -1 for token rows and Width is bytes per row.
    /// </summary>
    private sealed record Source(RKRows? Rows, RKTable? Table, long Origin, int Index, int Axis, int Width, int Outer, int Length);
}
