using System.Buffers;
using System.Buffers.Binary;
using System.IO.MemoryMappedFiles;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PRIDENEX;

/// <summary>
/// Reads and writes the safetensors format with nothing but the file system:
/// an eight byte little-endian header length, a JSON object naming every
/// tensor with its dtype, shape and data_offsets, and the packed data.
/// </summary>
public sealed class SafeTensors : IDisposable
{
    /// <summary>The file extension; an unpacked model names each tensors section by it.</summary>
    public const string Extension = ".safetensors";

    public string Path { get; }

    /// <summary>Opens the whole file; the header supplies the start of the
    /// data, and any bytes after the last tensor are tolerated.</summary>
    public SafeTensors(string path) : this(path, Header(path)) { }

    /// <summary>
    /// Opens only the slice a section describes, so a safetensors block embedded inside a larger
    /// file maps with its own offset and length.
    /// </summary>
    internal SafeTensors(HSection section)
        : this(section.Location, section.Offset, section.Length, section.Tensors) { }

    /// <summary>
    /// The data length runs to the end of the file, which is why trailing bytes after the last
    /// tensor are accepted rather than rejected.
    /// </summary>
    private SafeTensors(string path, (long Data, Dictionary<string, Entry> Tensors) header)
        : this(path, header.Data, new FileInfo(path).Length - header.Data, header.Tensors) { }

    private readonly Dictionary<string, Entry> entries = new(StringComparer.Ordinal);
    private readonly MemoryMappedFile file;
    private readonly MemoryMappedViewAccessor view;
    private unsafe byte* data;
    private bool acquired;

    private unsafe SafeTensors(string path, long offset, long length,
        IReadOnlyDictionary<string, Entry> table)
    {
        Path = path;
        foreach (var (name, info) in table)
        {
            // Offsets are relative to the data block; every entry is checked against the mapped
            // length here, so later pointer arithmetic never leaves the view.
            if (info.Begin < 0 || info.End < info.Begin || info.End > length)
                throw new PRIDENEXException($"safetensors: tensor '{name}' lies outside the data of {path}");
            entries[name] = info;
        }

        file = MemoryMappedFile.CreateFromFile(path, FileMode.Open, null, 0,
            MemoryMappedFileAccess.Read);
        try
        {
            view = file.CreateViewAccessor(offset, length, MemoryMappedFileAccess.Read);
            byte* base_ptr = null;
            // The pointer stays acquired for the object's lifetime; acquired records that it must
            // be released exactly once in Dispose.
            view.SafeMemoryMappedViewHandle.AcquirePointer(ref base_ptr);
            acquired = true;
            data = base_ptr + view.PointerOffset;
        }
        catch
        {
            // A failed map or acquire still releases whatever was opened, since the constructor
            // leaves no object for the caller to dispose.
            Dispose();
            throw;
        }
    }

    /// <summary>Reads the header, returns the file offset of the data block and
    /// the entries in file order.</summary>
    public static (long Data, Dictionary<string, Entry> Tensors) Header(string path)
    {
        // A one byte buffer keeps the stream from reading ahead, as only the length and the header
        // are wanted.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read, 1);
        using var reader = new BinaryReader(stream);
        // A file shorter than eight bytes gets ulong.MaxValue, so the range check below rejects it
        // like any other damaged length.
        ulong length = stream.Length >= 8 ? reader.ReadUInt64() : ulong.MaxValue;
        // The header must fit in an int for ReadBytes and must not run past the end of the file.
        if (length > int.MaxValue || (long)length > stream.Length - 8)
            throw new PRIDENEXException($"safetensors: {path} has a damaged header");

        using var json = JsonDocument.Parse(reader.ReadBytes((int)length));
        var tensors = new Dictionary<string, Entry>(StringComparer.Ordinal);
        foreach (var member in json.RootElement.EnumerateObject())
        {
            if (member.Name == "__metadata__") continue;
            var offsets = member.Value.GetProperty("data_offsets")
                .EnumerateArray().Select(e => e.GetInt64()).ToArray();
            tensors[member.Name] = new Entry(
                member.Value.GetProperty("dtype").GetString()!,
                member.Value.GetProperty("shape").EnumerateArray()
                    .Select(e => e.GetInt32()).ToArray(),
                offsets[0], offsets[1]);
        }
        // The data block begins right after the eight byte length and the header, e.g. a 120 byte
        // header puts the data at offset 128.
        return (8 + (long)length, tensors);
    }

    /// <summary>The tensor layout of a file, read from its header alone.</summary>
    public static IReadOnlyDictionary<string, Entry> Inspect(string path) => Header(path).Tensors;

    /// <summary>Names of the tensors in the file, in file order.</summary>
    public IEnumerable<string> Names => entries.Keys;
    public bool Contains(string name) => entries.ContainsKey(name);

    public Entry this[string name] => entries.TryGetValue(name, out Entry e)
        ? e : throw new PRIDENEXException($"safetensors: tensor '{name}' not found in {Path}");

    /// <summary>Raw address behind a tensor.</summary>
    internal unsafe byte* Pointer(string name) => data + this[name].Begin;

    /// <summary>Raw bytes of one tensor, no copy.</summary>
    public unsafe ReadOnlySpan<byte> Bytes(string name)
    {
        Entry e = this[name];
        // Spans hold at most int.MaxValue bytes, so a larger tensor throws here instead of
        // wrapping; Load reaches those through chunks.
        return new(data + e.Begin, checked((int)e.Bytes));
    }

    private const int chunk_bytes = 16 << 20;

    /// <summary>Uploads one tensor to the device in chunks of at most 16 MiB.</summary>
    public unsafe Tensor Load(string name, NeuralContext device)
    {
        Entry e = this[name];
        if (e.DType is not { } dtype)
            throw new PRIDENEXException($"safetensors: unsupported dtype {e.Type} ({name})");
        // A tensor whose byte range disagrees with its shape and dtype is refused before any
        // device memory is allocated.
        if (e.Bytes != DTypes.Numel(e.Shape) * DTypes.Size(dtype))
            throw new PRIDENEXException(
                $"safetensors: {e.Bytes} B does not match shape {DTypes.Text(e.Shape)} {e.Type} ({name})");

        var tensor = Tensor.Empty(e.Shape, dtype, device);
        try
        {
            for (long at = 0; at < e.Bytes; at += chunk_bytes)
                tensor.Upload(new ReadOnlySpan<byte>(data + e.Begin + at,
                    (int)long.Min(chunk_bytes, e.Bytes - at)), at);
            return tensor;
        }
        catch
        {
            // A failed upload frees the half-written device tensor before the error propagates.
            tensor.Dispose();
            throw;
        }
    }

    public readonly record struct Entry(string Type, int[] Shape, long Begin, long End)
    {
        public long Bytes => End - Begin;
        public DType? DType => Type switch
        {
            "F32" => PRIDENEX.DType.Float32,
            "F16" => PRIDENEX.DType.Float16,
            "BF16" => PRIDENEX.DType.BFloat16,
            "I32" => PRIDENEX.DType.Int32,
            "I8" => PRIDENEX.DType.Int8,
            "F8_E4M3" => PRIDENEX.DType.Float8E4M3,
            "U8" => PRIDENEX.DType.UInt8,
            _ => null,
        };
    }

    // SAVING

    /// <summary>Tensors and host tables in one stream, ready to save, host
    /// tables carrying a ".weight" suffix.</summary>
    public static List<HTensor> Describe(IReadOnlyDictionary<string, Tensor> tensors,
        IEnumerable<HostEmbedding>? tables = null)
    {
        var result = tensors.Select(e => new HTensor(e.Key, TypeName(e.Value.DType),
            e.Value.Shape, e.Value.Bytes, stream => stream.Write(e.Value.ToBytes())))
            .ToList();
        foreach (var table in tables ?? [])
            if (table.IsLoaded)
                result.Add(new HTensor(table.Name + ".weight", TypeName(table.DType),
                    [table.VocabSize, table.EmbedDim], table.Bytes, table.Write));
        // Ordinal name order fixes both the header order and the data layout, so the same tensors
        // always save to the same bytes.
        return result.OrderBy(e => e.Name, StringComparer.Ordinal).ToList();
    }

    /// <summary>Writes a safetensors file from described tensors, metadata
    /// becomes the "__metadata__" member of the header.</summary>
    public static void Save(IEnumerable<HTensor> tensors, string path,
        IReadOnlyDictionary<string, string>? metadata = null)
    {
        var list = tensors.ToList();
        var json = new JsonObject();
        if (metadata is not null)
        {
            var members = new JsonObject();
            foreach (var (key, value) in metadata) members[key] = value;
            json["__metadata__"] = members;
        }

        long offset = 0;
        foreach (HTensor t in list)
        {
            json[t.Name] = new JsonObject
            {
                ["dtype"] = t.Type,
                ["shape"] = new JsonArray(t.Shape.Select(size => (JsonNode)size).ToArray()),
                ["data_offsets"] = new JsonArray((JsonNode)offset, offset + t.Bytes),
            };
            offset += t.Bytes;
        }

        // Offsets are recorded while building the header, so the data that follows must be written
        // in exactly the same list order.
        byte[] header = System.Text.Encoding.UTF8.GetBytes(json.ToJsonString());
        // The header is padded with spaces to a multiple of eight bytes.
        int padded = (header.Length + 7) / 8 * 8;

        using var stream = new BufferedStream(File.Create(path), 1 << 20);
        stream.Write(BitConverter.GetBytes((ulong)padded));
        stream.Write(header);
        for (int i = header.Length; i < padded; i++) stream.WriteByte((byte)' ');

        foreach (HTensor t in list)
        {
            long begin = stream.Position;
            t.Write(stream);
            // Each writer must produce exactly the declared byte count, otherwise every later
            // offset in the header would be wrong.
            if (stream.Position - begin != t.Bytes)
                throw new PRIDENEXException(
                    $"safetensors: '{t.Name}' wrote {stream.Position - begin} B, expected {t.Bytes}");
        }
    }

    /// <summary>
    /// Every dtype not listed, Float8E4M3 included, is written as F8_E4M3.
    /// </summary>
    private static string TypeName(DType type) => type switch
    {
        DType.Float32 => "F32",
        DType.Float16 => "F16",
        DType.BFloat16 => "BF16",
        DType.Int32 => "I32",
        DType.Int8 => "I8",
        DType.UInt8 => "U8",
        _ => "F8_E4M3",
    };

    public unsafe void Dispose()
    {
        data = null;
        // The pointer is released before the view is disposed; view may be null when the
        // constructor failed early.
        if (acquired) { acquired = false; view.SafeMemoryMappedViewHandle.ReleasePointer(); }
        view?.Dispose();
        file.Dispose();
    }
}
