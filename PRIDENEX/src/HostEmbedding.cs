namespace PRIDENEX;

/// <summary>
/// A float weight table laid out row major [vocab, dim] that stays on the host
/// instead of the device. The table is read straight from a memory-mapped
/// safetensors file, so no copy of it is held; rows are copied out by token id
/// and the whole table can be streamed out when saving.
/// </summary>
public sealed class HostEmbedding : IDisposable
{
    private SafeTensors? file;
    private unsafe byte* rows;

    public string Name { get; }
    public int EmbedDim { get; }
    public int VocabSize { get; }
    public DType DType { get; private set; }

    public unsafe bool IsLoaded => rows is not null;

    /// <summary>Bytes the table occupies, also its saved size.</summary>
    internal long Bytes => (long)VocabSize * EmbedDim * DTypes.Size(DType);

    public HostEmbedding(string name, int embed_dim, int vocab_size)
    {
        Name = name;
        EmbedDim = embed_dim;
        VocabSize = vocab_size;
    }

    public void Load(string path, string? tensor_name = null) => Load(new SafeTensors(path), tensor_name);

    /// <summary>Takes ownership of an opened file; it is disposed with this
    /// table, or at once when the tensor does not fit.</summary>
    public unsafe void Load(SafeTensors opened, string? tensor_name = null)
    {
        tensor_name ??= Name + ".weight";
        try
        {
            SafeTensors.Entry entry = opened[tensor_name];
            // Only dtypes ordered at or below BFloat16 are accepted as float tables, and the shape
            // must be exactly [VocabSize, EmbedDim].
            if (entry.DType is not DType dtype || dtype > DType.BFloat16 || entry.Shape.Length != 2 ||
                entry.Shape[0] != VocabSize || entry.Shape[1] != EmbedDim)
                throw new PRIDENEXException(
                    $"{Name}: '{tensor_name}' {DTypes.Text(entry.Shape)} {entry.Type} does not match a float table [{VocabSize}, {EmbedDim}]");
            // The previous file is released only once the new tensor has passed every check, so a
            // rejected load leaves the old table in use.
            Dispose();
            file = opened;
            // rows points into the mapping owned by file; it stays valid only while file is open,
            // which is why both are cleared together.
            rows = opened.Pointer(tensor_name);
            DType = entry.DType.Value;
        }
        catch
        {
            opened.Dispose();
            throw;
        }
    }

    /// <summary>Copies the listed rows into destination, one row per token.</summary>
    public unsafe void ReadRows(ReadOnlySpan<int> token_ids, Span<byte> destination)
    {
        if (!IsLoaded) throw new PRIDENEXException($"{Name}: the table is not loaded, call Load first");
        int row = EmbedDim * DTypes.Size(DType);
        // The check takes the row count from token_ids, so a longer destination is allowed and
        // only the leading bytes are written.
        if (destination.Length < token_ids.Length * row)
            throw new PRIDENEXException(
                $"{Name}: destination has {destination.Length} B, {token_ids.Length * row} B needed");
        fixed (byte* dst = destination)
            for (int token = 0; token < token_ids.Length; token++)
            {
                int id = token_ids[token];
                // The unsigned compare rejects negative ids and ids at or beyond VocabSize in one
                // test.
                if ((uint)id >= (uint)VocabSize)
                    throw new PRIDENEXException($"{Name}: token id {id} is out of range [0, {VocabSize})");
                // Offsets are computed as long so that large tables do not overflow int
                // arithmetic.
                Buffer.MemoryCopy(rows + (long)id * row, dst + (long)token * row, row, row);
            }
    }

    /// <summary>Streams the table's weights to a stream, the export path.</summary>
    internal unsafe void Write(System.IO.Stream stream)
    {
        if (!IsLoaded) throw new PRIDENEXException($"{Name}: the table is not loaded, nothing to save");
        for (long at = 0; at < Bytes; at += 16 << 20)
            stream.Write(new ReadOnlySpan<byte>(rows + at, (int)long.Min(16 << 20, Bytes - at)));
    }

    public unsafe void Dispose()
    {
        file?.Dispose();
        file = null;
        rows = null;
    }
}
