using System.IO.MemoryMappedFiles;
using System.Security.Cryptography;
using System.Text;

namespace PRIDENEX;
/// <summary>
/// Builds an <c>.hmodel</c> or <c>.hamodel</c> model. Every section carries a SHA-256 computed while its bytes stream to disk;
/// the index itself is protected by a SHA-256 stored in the header. The file is written to a sibling part file and renamed
/// only on success, so a crash or a disk-full error never replaces a good model.
/// </summary>
/// <remarks>
/// Each tensor is laid out independently with padding to a 64-byte boundary so an individual tensor can later be memory
/// mapped for a direct GPU copy; the checksum and progress both run through a stream wrapper, so large tensors are hashed
/// as they stream instead of being buffered and re-read.
/// </remarks>
public sealed class HModelWriter {
    private readonly HModelKind kind;
    private readonly HModelInfo info;
    private readonly List<Pending> sections;

    public HModelWriter(HModelKind kind, HModelInfo info) {
        this.kind = kind;
        this.info = info;
        this.sections = [];
    }

    /// <summary>Adds a section holding the supplied bytes.</summary>
    /// <param name="name">Unique identifier used to locate the section later.</param>
    /// <param name="bytes">Source bytes used both to populate the section and to compute its checksum.</param>
    public void Blob(string name, byte[] bytes) => Blob(name, bytes.Length, stream => stream.Write(bytes));

    /// <summary>Adds a section to a model.</summary>
    /// <param name="name">Unique identifier used to locate the section later.</param>
    /// <param name="length">Exact number of bytes the section will occupy. Writers are expected to produce exactly this many bytes.</param>
    /// <param name="write">Callback responsible for streaming the section's content into the supplied stream.</param>
    public void Blob(string name, long length, Action<Stream> write) {
        @add(new Pending(name, HSectionKind.Blob, length, write, []));
    }

    /// <summary>
    /// Adds a section containing multiple tensors. Each tensor is laid out with padding to a 64-byte boundary so
    /// individual tensors can later be memory mapped for direct GPU copy.
    /// </summary>
    /// <param name="name">Unique identifier used to locate the section later.</param>
    /// <param name="tensors">Tensors to include. Names must be unique, byte counts must be non negative and each shape must fit in 255 entries.</param>
    public void Tensors(string name, IEnumerable<HTensor> tensors) {
        List<(HTensor Tensor, long Offset)> list = [];
        HashSet<string> names = new(StringComparer.Ordinal);
        long offset = 0;
        foreach (HTensor tensor in tensors) {
            if (!names.Add(tensor.Name) || tensor.Bytes < 0 || tensor.Shape.Length > byte.MaxValue)
                throw new PRIDENEXException($"HModel: tensor '{tensor.Name}' in '{name}' is invalid or repeated");
            offset = Align(offset, HModel.TensorAlignment);
            list.Add((tensor, offset));
            offset += tensor.Bytes;
        }
        @add(new Pending(name, HSectionKind.Tensors, offset, null, list));
    }

    /// <summary>
    /// Writes the model to disk. The payload is streamed to a sibling part file first so that a crash or a full disk never
    /// replaces a good model, then renamed onto the destination only on success. The path's extension must match the
    /// writer's <see cref="HModelKind"/>.
    /// </summary>
    /// <param name="path">Destination path, conventionally with a .hmodel or .hamodel extension matching the model's kind.</param>
    /// <param name="progress">Optional callback receiving completion as a fraction in [0, 1].</param>
    /// <exception cref="PRIDENEXException">Thrown when the path extension does not match the model's kind, or when a section's
    /// or tensor's actual written length does not match its declared length.</exception>
    public void Save(string path, Action<double> progress = null) {
        if (HModel.KindOf(path) != kind)
            throw new PRIDENEXException($"HModel: {(kind == HModelKind.Accelerator ? "an accelerator" : "a graphics")} model must be saved with the {HModel.ExtensionOf(kind)} extension");
        long[] offsets = new long[sections.Count];
        byte[][] hashes = [.. sections.Select(_ => new byte[HModel.HashSize])];
        // The index is built once with zeroed offsets and hashes only to learn its size; every
        // entry is fixed-width, so the real index has the same length. Example: a 1,000-byte index
        // gives 64 + 1000 = 1064, aligned up to 4096.
        long cursor = Align(HModel.HeaderSize + index(offsets, hashes).Length, HModel.Alignment);
        long end = cursor;
        // Each section starts on a 4096-byte boundary. End is the last section's unpadded end, so
        // the file carries no trailing padding after it.
        for (int i = 0; i < sections.Count; i++) {
            offsets[i] = cursor;
            end = cursor + sections[i].Length;
            cursor = Align(end, HModel.Alignment);
        }
        string destination = path + ".part";
        // Max(1, ...) keeps the progress fraction defined when every section is empty, which
        // avoids dividing by zero.
        double total = Math.Max(1, sections.Sum(section => (double) section.Length)), done = 0;
        void advance(int count) {
            done += count;
            progress?.Invoke(done / total);
        }
        try {
            using (FileStream file = new(destination, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 1 << 20)) {
                // Presizing makes the gaps between sections read as zeros without explicit
                // padding, and positioning past them never extends the file piecemeal.
                file.SetLength(end);
                for (int i = 0; i < sections.Count; i++) {
                    Pending section = sections[i];
                    file.Position = offsets[i];
                    using HashingStream hashed = new(file, advance);
                    if (section.Write != null) {
                        section.Write(hashed);
                    } else foreach ((HTensor tensor, long offset) in section.Tensors) {
                            // Tensor offsets were aligned to 64 in Tensors, so this zero fill
                            // reproduces that layout and the padding is included in the section
                            // hash.
                            hashed.Pad(offset - hashed.Written);
                            long before = hashed.Written;
                            tensor.Write(hashed);
                            // A tensor that writes more or fewer bytes than declared would shift
                            // every later offset, so the mismatch is rejected here rather than
                            // only at the section total.
                            if (hashed.Written - before != tensor.Bytes)
                                throw new PRIDENEXException($"HModel: tensor '{tensor.Name}' wrote {hashed.Written - before} B, expected {tensor.Bytes}");
                        }
                    if (hashed.Written != section.Length)
                        throw new PRIDENEXException($"HModel: '{section.Name}' wrote {hashed.Written} B, expected {section.Length}");
                    hashes[i] = hashed.Hash();
                }
                // The index is rebuilt now that the real offsets and hashes are known; its length
                // matches the placeholder used to place the first section.
                byte[] index = this.index(offsets, hashes);
                // The header is written last so that a file failing midway never looks complete.
                // The fixed fields before the hash take 8 + 2 + 2 + 4 + 8 + 8 = 32 bytes if the
                // magic is 8 bytes.
                file.Position = 0;
                using BinaryWriter header = new(file, Encoding.UTF8, leaveOpen: true);
                header.Write(HModel.Magic(kind));
                header.Write(HModel.Major);
                header.Write(HModel.Minor);
                header.Write(HModel.Alignment);
                header.Write((long) index.Length);
                header.Write(end);
                header.Write(SHA256.HashData(index));
                header.Write(index);
                header.Flush();
                // Flushing to disk before the rename keeps the move from exposing a file whose
                // data is still only in the cache.
                file.Flush(true);
            }
            File.Move(destination, path, overwrite: true);
        } catch {
            try { File.Delete(destination); } catch (IOException) { }
            throw;
        }
    }

    private void add(Pending section) {
        // Names are compared ordinally, and a duplicate name would make lookup by name ambiguous.
        if (!HModel.Valid(section.Name) || sections.Any(other => other.Name == section.Name))
            throw new PRIDENEXException($"HModel: section name '{section.Name}' is invalid or repeated");
        if (section.Length < 0)
            throw new PRIDENEXException($"HModel: section '{section.Name}' has a negative length");
        sections.Add(section);
    }

    /// <summary>
    /// With all-zero placeholders, every field is fixed-width or depends only on names and shapes,
    /// which is why the size computed before writing stays valid.
    /// </summary>
    private byte[] index(long[] offsets, byte[][] hashes) {
        using MemoryStream memory = new();
        using BinaryWriter writer = new(memory, Encoding.UTF8);
        info.Write(writer);
        writer.Write(sections.Count);
        for (int i = 0; i < sections.Count; i++) {
            Pending section = sections[i];
            writer.Write(section.Name);
            writer.Write((byte) section.Kind);
            writer.Write(offsets[i]);
            writer.Write(section.Length);
            writer.Write(hashes[i]);
            if (section.Kind != HSectionKind.Tensors) continue;
            writer.Write(section.Tensors.Count);
            foreach ((HTensor tensor, long offset) in section.Tensors) {
                writer.Write(tensor.Name);
                writer.Write(tensor.Type);
                writer.Write((byte) tensor.Shape.Length);
                foreach (int dim in tensor.Shape) writer.Write(dim);
                writer.Write(offset);
                writer.Write(tensor.Bytes);
            }
        }
        writer.Flush();
        return memory.ToArray();
    }

    /// <summary>
    /// Rounds value up to a multiple of step. Example: Align(65, 64) = 128 and Align(64, 64) = 64.
    /// Step must be positive.
    /// </summary>
    private static long Align(long value, long step) => (value + step - 1) / step * step;

    private sealed record Pending(string Name, HSectionKind Kind, long Length, Action<Stream> Write, List<(HTensor Tensor, long Offset)> Tensors);

    /// <summary>Counts and hashes bytes as they pass through to the inner stream.</summary>
    private sealed class HashingStream : Stream {
        private static readonly byte[] zeros = new byte[64];

        private readonly Stream inner;
        private readonly Action<int> advance;
        private readonly IncrementalHash hash;

        public HashingStream(Stream inner, Action<int> advance) {
            this.inner = inner;
            this.advance = advance;
            hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        }

        public long Written { get; private set; }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => Written;
        public override long Position { get => Written; set => throw new NotSupportedException(); }

        public byte[] Hash() => hash.GetHashAndReset();

        /// <summary>
        /// Writes zeros in chunks of at most 64 bytes; a zero or negative count writes nothing.
        /// </summary>
        public void Pad(long count) {
            for (; count > 0; count -= zeros.Length)
                Write(zeros.AsSpan(0, (int) Math.Min(zeros.Length, count)));
        }

        public override void Write(ReadOnlySpan<byte> buffer) {
            inner.Write(buffer);
            hash.AppendData(buffer);
            Written += buffer.Length;
            // Progress is reported per buffer, so the callback can fire many times for one large
            // tensor.
            advance(buffer.Length);
        }

        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));
        public override void WriteByte(byte value) => Write([value]);
        public override void Flush() => inner.Flush();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        /// <summary>
        /// Only the hash is disposed; the inner file stream belongs to Save and must stay open for
        /// the next section and the header.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) hash.Dispose(); base.Dispose(disposing); }
    }
}
