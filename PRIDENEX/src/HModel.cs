/*
 * Opens a HELIBOT model either from a packed file or from a folder in which each file is one
 * section. Either way, each section becomes an HSection that records a file, a byte offset and a
 * length. No section bytes are read when the model opens. Read, Save, Unpack and Verify later
 * stream those byte ranges in pooled chunks through read. A packed file holds a fixed 64-byte
 * header, then a SHA-256-checked manifest with the info and section table, then the section bytes.
 * Save repacks through HModelWriter, while Unpack writes one file per section plus a JSON
 * manifest.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

using static PRIDENEX.Helpers;

namespace PRIDENEX
{
    // A HELIBOT model, packed in a single file or unpacked in a folder.
    public sealed class HModel
    {

        /// <summary>
        /// packed and KindOf compare a lowercased extension against this, so ".HMODEL" also counts
        /// as a graphics model.
        /// </summary>
        public const string Extension = ".hmodel";

        public const string AcceleratorExtension = ".hamodel";

        /// <summary>
        /// Default section name for Tensors, and the name of the tensors section that Origin
        /// requires in a graphics model.
        /// </summary>
        public const string Weights = "model";

        /// <summary>
        /// packed refuses any file whose header version differs from this. The two bytes after the
        /// version are read past unchecked.
        /// </summary>
        public const ushort Major = 1;

        public const ushort Minor = 0;

        public const int Alignment = 1024 * 4;

        public const int TensorAlignment = 64;

        /// <summary>
        /// Both magics are exactly 8 bytes, matching the 8 bytes packed reads first.
        /// </summary>
        internal static ReadOnlySpan<byte> Magic(HModelKind kind) => kind == HModelKind.Accelerator
            ? "HAMODEL\0"u8
            : "HMODEL\0\0"u8;

        /// <summary>
        /// The header fields add up to this: 8 magic, 2 version, 2 minor, 4 alignment, 8 manifest
        /// length, 8 total size and 32 manifest hash.
        /// </summary>
        internal const int HeaderSize = 64;

        internal const int HashSize = 32;

        /// <summary>
        /// Upper bound on the pooled buffer read rents, so streaming a huge section holds only this
        /// much at a time.
        /// </summary>
        private const int chunk = 4 * 1024 * 1024;

        /// <summary>
        /// Caps the section count read from the manifest before a list of that capacity is
        /// allocated.
        /// </summary>
        private const int most_sections = 65536;

        private const int most_tensors = 1024 * 1024;

        private const string manifest = "helimodel.json";

        public string Path { get; }

        public string Id { get; }

        public HModelKind Kind { get; }

        public HModelInfo Info { get; }

        public bool Packed { get; }

        public IReadOnlyList<HSection> Sections { get; }

        /// <summary>
        /// Ordinal keys, so section names are case-sensitive in Contains, Find and Section.
        /// </summary>
        private readonly Dictionary<string, HSection> lookup;

        private HModel(string path, HModelKind kind, HModelInfo info, bool packed, List<HSection> sections)
        {
            Path = path;
            Kind = kind;
            Info = info;
            Packed = packed;
            Sections = sections;
            // Open trims the trailing separator from folders so GetFileName yields the folder
            // name: "/m/x/" gives "x", while "/m/x.hmodel" gives "x".
            Id = packed ? System.IO.Path.GetFileNameWithoutExtension(path) : System.IO.Path.GetFileName(path);
            // Section names are unique in both packed and unpacked models (both readers refuse a
            // repeated name), so ToDictionary cannot meet a duplicate key.
            lookup = sections.ToDictionary(section => section.Name, StringComparer.Ordinal);
        }

        public static string ExtensionOf(HModelKind kind)
                => kind == HModelKind.Accelerator ? AcceleratorExtension : Extension;

        // .hmodel is a graphics model, .hamodel an accelerator model, any other extension gives null
        public static HModelKind? KindOf(string path) => System.IO.Path.GetExtension(path)
            .ToLowerInvariant() switch
        {
            Extension => HModelKind.Model,
            AcceleratorExtension => HModelKind.Accelerator,
            _ => null
        };

        // a file is a packed model, a directory the hmodel folder
        public static HModel Open(string path)
        {
            // A directory is tried first, so a folder named like a model file opens as an unpacked
            // model.
            if (Directory.Exists(path))
                return unpacked(System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(path)));
            if (!File.Exists(path))
                throw new PRIDENEXException($"HModel: the model file is missing: {path}");
            return packed(System.IO.Path.GetFullPath(path));
        }

        // Whether the model holds a section under this name
        public bool Contains(string name) => lookup.ContainsKey(name);

        // The section under this name, null if there is none
        public HSection Find(string name) => lookup.GetValueOrDefault(name);

        // The section under this name
        public HSection Section(string name)
                => Find(name) ?? throw new PRIDENEXException($"HModel: {Id} has no '{name}'");

        // The whole section
        public byte[] Read(string name)
        {
            var section = Section(name);
            // A single array cannot hold more than Array.MaxLength bytes, so larger sections must
            // be streamed through Save or Unpack instead.
            if (section.Length > Array.MaxLength)
                throw new PRIDENEXException($"HModel: '{name}' in {Id} is too large to read at once");
            var bytes = new byte[section.Length];
            // A buffer size of 1 turns off FileStream's own buffering, which would only add a copy
            // since ReadExactly fills the whole array.
            using var file = new FileStream(section.Location, FileMode.Open, FileAccess.Read,
                FileShare.Read, bufferSize: 1);
            // Offset is absolute within Location: past header and manifest in a packed file, past
            // the safetensors header in an unpacked one.
            file.Position = section.Offset;
            file.ReadExactly(bytes);
            return bytes;
        }

        // The tensors section as tensors, nothing of them is read
        public SafeTensors Tensors(string name = Weights)
        {
            var section = Section(name);
            return section.Kind == HSectionKind.Tensors
                ? new SafeTensors(section)
                : throw new PRIDENEXException($"HModel: '{name}' in {Id} holds no tensors");
        }

        // The graphics model whose weights this accelerator model is built from
        public HModel Origin()
        {
            var source = Info.Source;
            // Only a bare name is accepted, so the lookup never leaves the folder that holds this
            // model.
            if (source.Length == 0 || source.IndexOfAny(['/', '\\']) >= 0) return null;
            var folder = System.IO.Path.GetDirectoryName(Path) ?? "";
            // "x.hmodel" is tried before plain "x", which may be a folder or a file carrying its
            // own extension.
            string[] candidates = [
                System.IO.Path.Combine(folder, source + Extension),
                System.IO.Path.Combine(folder, source)
            ];
            foreach (var candidate in candidates)
                if (Exists(candidate))
                {
                    HModel model;
                    // Only PRIDENEXException is skipped; any other error from opening a candidate
                    // propagates. A rejected model needs no disposal because HModel keeps no file
                    // open.
                    try { model = Open(candidate); }
                    catch (PRIDENEXException) { continue; }
                    // Only a graphics model with a tensors section named model counts as an
                    // origin; anything else, a damaged file too, is skipped and the next
                    // candidate tried.
                    if (model is not null
                        && model.Kind == HModelKind.Model
                        && model.Find(Weights) is { Kind: HSectionKind.Tensors })
                        return model;
                }
            return null;
        }

        // Writes the model as a new packed model, every byte of the source is read
        // once and the bytes are never modified
        public void Save(string path, HModelInfo info = null, Action<double> progress = null)
        {
            // The caller's info replaces the stored one when given; sections are always taken from
            // this model.
            var writer = new HModelWriter(Kind, info ?? Info);
            foreach (var section in Sections)
                if (section.Kind == HSectionKind.Blob)
                    writer.Blob(section.Name, section.Length,
                        stream => copy(section, 0, section.Length, stream));
                else
                    writer.Tensors(section.Name, section.Tensors
                        .OrderBy(pair => pair.Value.Begin).ThenBy(pair => pair.Key, StringComparer.Ordinal)
                        .Select(pair => new HTensor(pair.Key, pair.Value.Type, pair.Value.Shape,
                            pair.Value.Bytes, stream => copy(section, pair.Value.Begin, pair.Value.Bytes,
                                stream))));
            writer.Save(path, progress);
        }

        // Writes the model as a manifest and one file per section
        public void Unpack(string folder, Action<double> progress = null)
        {
            Directory.CreateDirectory(folder);
            // Max with 1 keeps the fraction finite when there are no sections or all are empty, in
            // which case progress ends at 0.
            double total = Math.Max(1, Sections.Sum(section => (double)section.Length));
            double done = 0;
            foreach (var section in Sections)
            {
                // Tensors sections get the safetensors extension back, which unpacked strips again
                // on reopening, so a round trip keeps section names.
                string target = System.IO.Path.Combine(folder,
                    section.Kind == HSectionKind.Tensors ? section.Name + SafeTensors.Extension : section.Name);
                if (section.Kind == HSectionKind.Blob)
                    using (var stream = new FileStream(target, FileMode.Create, FileAccess.Write,
                        FileShare.None, 1024 * 1024))
                        copy(section, 0, section.Length, stream);
                else
                    SafeTensors.Save(section.Tensors
                        .OrderBy(pair => pair.Value.Begin).ThenBy(pair => pair.Key, StringComparer.Ordinal)
                        .Select(pair => new HTensor(pair.Key, pair.Value.Type, pair.Value.Shape,
                            pair.Value.Bytes, stream => copy(section, pair.Value.Begin, pair.Value.Bytes,
                                stream))), target);
                // Progress advances once per finished section, not within one.
                done += section.Length;
                progress?.Invoke(done / total);
            }
            File.WriteAllText(System.IO.Path.Combine(folder, manifest),
                Info.ToJson().ToJsonString(new JsonSerializerOptions
                {
                    WriteIndented = true,
                    Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                }));
        }

        // A packed model is checked against its hashes, an unpacked one has none and passes
        public bool Verify(Action<double> progress = null)
        {
            if (!Packed) return true;
            double total = Math.Max(1, Sections.Sum(section => (double)section.Length));
            double done = 0;
            // One hasher serves all sections. GetHashAndReset below clears it, so each digest
            // covers exactly one section.
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

            // Captures done and hash, so progress is reported per chunk across all sections.
            void append(byte[] buffer, int count)
            {
                hash.AppendData(buffer, 0, count);
                done += count;
                progress?.Invoke(done / total);
            }

            foreach (var section in Sections)
            {
                read(section, 0, section.Length, append);
                // Stops at the first mismatching section, so later sections are not read.
                if (!hash.GetHashAndReset().AsSpan().SequenceEqual(section.Hash)) return false;
            }
            return true;
        }

        // A safe single path component, used for section names
        internal static bool Valid(string name)
        {
            // The rules keep a name a single file name, so Unpack's Path.Combine cannot leave the
            // target folder: no separators or reserved characters, no control characters, not "."
            // or "..", and at most 255 characters.
            int length = name.Length;
            return length > 0 && length <= 255
                && name != "." && name != ".." && name.IndexOfAny(['/', '\\', ':', '*', '?', '"', '<', '>', '|']) < 0
                && !name.Any(char.IsControl);
        }

        // Copies a slice of the file a section points into to a stream
        private static void copy(HSection section, long begin, long length, Stream target)
            => read(section, begin, length, (buffer, count) => target.Write(buffer, 0, count));

        // Hands a slice of the file a section points into over in buffer-sized pieces
        private static void read(HSection section, long begin, long length, Action<byte[], int> consume)
        {
            // A zero length still rents one byte, and the loop below then does nothing. Rent may
            // hand back a larger array, which is why count is bounded by buffer.Length.
            byte[] buffer = ArrayPool<byte>.Shared.Rent((int)Math.Min(chunk, Math.Max(1, length)));
            try
            {
                // Each call opens its own stream, so concurrent reads share no file position.
                using var file = new FileStream(section.Location, FileMode.Open, FileAccess.Read,
                    FileShare.Read, bufferSize: 1, FileOptions.SequentialScan);
                // begin is relative to the section, so the absolute position is the section offset
                // plus begin.
                file.Position = section.Offset + begin;
                for (long done = 0; done < length;)
                {
                    // For a 10 MiB slice with a 4 MiB buffer, the pieces are 4, 4 and 2 MiB.
                    int count = (int)Math.Min(buffer.Length, length - done);
                    file.ReadExactly(buffer, 0, count);
                    // The same buffer is refilled each round and goes back to the pool afterwards,
                    // so consume must finish with the bytes before returning.
                    consume(buffer, count);
                    done += count;
                }
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }

        // Reads the 64-byte header, the manifest and the section table, never touches the bytes
        private static HModel packed(string path)
        {
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, HeaderSize);
            using var reader = new BinaryReader(file, Encoding.UTF8);
            try
            {
                // A file shorter than the fixed header cannot be a model.
                if (file.Length < HeaderSize) throw damaged(path);
                byte[] magic = reader.ReadBytes(8);
                var kind = magic.AsSpan().SequenceEqual(Magic(HModelKind.Model)) ? HModelKind.Model
                    : magic.AsSpan().SequenceEqual(Magic(HModelKind.Accelerator)) ? HModelKind.Accelerator
                    : throw new PRIDENEXException($"HModel: {path} is not a HELIBOT model");
                // a graphics model must not be taken as an accelerator one and the reverse
                if (KindOf(path) is { } ext && ext != kind)
                    throw new PRIDENEXException($"HModel: {path} holds " +
                        $"{(kind == HModelKind.Accelerator ? "an accelerator" : "a graphics")} model, " +
                        $"use the {ExtensionOf(kind)} extension");
                ushort version = reader.ReadUInt16();
                reader.ReadUInt16();
                if (version != Major)
                    throw new PRIDENEXException($"HModel: {path} uses format {version}, this HELIBOT " +
                        $"reads format {Major}, a newer HELIBOT is needed");
                int alignment = reader.ReadInt32();
                long manifestLength = reader.ReadInt64();
                long size = reader.ReadInt64();
                byte[] manifestHash = reader.ReadBytes(HashSize);
                // The recorded total size must equal the real length, so both truncated and
                // extended files are refused.
                if (size != file.Length)
                    throw new PRIDENEXException($"HModel: {path} is incomplete ({file.Length} of {size} B)");
                // Bounding manifestLength by Array.MaxLength makes the int cast below lossless.
                // Bounding it by size minus the header keeps the manifest inside the file.
                if (alignment <= 0 || manifestLength <= 0
                    || manifestLength > Math.Min(Array.MaxLength, size - HeaderSize))
                    throw damaged(path);
                byte[] manifestBytes = reader.ReadBytes((int)manifestLength);
                // The hash is checked before any manifest field is parsed, so parsing sees only
                // bytes that match the stored digest.
                if (!SHA256.HashData(manifestBytes).AsSpan().SequenceEqual(manifestHash)) throw damaged(path);
                // A manifest that ends early raises EndOfStreamException, which the catch below
                // turns into "damaged".
                using var manifest = new BinaryReader(new MemoryStream(manifestBytes), Encoding.UTF8);
                var info = HModelInfo.Read(manifest);
                int count = manifest.ReadInt32();
                if (count < 0 || count > most_sections) throw damaged(path);
                var sections = new List<HSection>(count);
                var names = new HashSet<string>(StringComparer.Ordinal);
                for (int index = 0; index < count; index++)
                {
                    string name = manifest.ReadString();
                    // The raw byte may be any value; the check below accepts only Blob and
                    // Tensors.
                    var type = (HSectionKind)manifest.ReadByte();
                    long offset = manifest.ReadInt64();
                    long length = manifest.ReadInt64();
                    byte[] hash = manifest.ReadBytes(HashSize);
                    // offset > size - length is the overflow-free form of offset + length > size.
                    // With size 1000 and length 200, offsets from the end of the manifest up to
                    // 800 pass.
                    if (!Valid(name) || !names.Add(name) || type is not (HSectionKind.Blob or HSectionKind.Tensors)
                        || hash.Length != HashSize || offset < HeaderSize + manifestLength || length < 0
                        || offset > size - length)
                        throw damaged(path);
                    var tensors = new Dictionary<string, SafeTensors.Entry>(StringComparer.Ordinal);
                    if (type == HSectionKind.Tensors)
                    {
                        int tensorCount = manifest.ReadInt32();
                        if (tensorCount < 0 || tensorCount > most_tensors) throw damaged(path);
                        for (int item = 0; item < tensorCount; item++)
                        {
                            string tensorName = manifest.ReadString();
                            string dtype = manifest.ReadString();
                            // The rank comes from a single byte, so a shape has at most 255
                            // dimensions.
                            int[] shape = new int[manifest.ReadByte()];
                            for (int dim = 0; dim < shape.Length; dim++) shape[dim] = manifest.ReadInt32();
                            long tensorBegin = manifest.ReadInt64();
                            long tensorBytes = manifest.ReadInt64();
                            // Tensor offsets are relative to the section start. With a section of
                            // 100 bytes and a 40-byte tensor, begin may be 0 to 60. TryAdd refuses
                            // a repeated tensor name.
                            if (tensorBegin < 0 || tensorBytes < 0 || tensorBegin > length - tensorBytes
                                || shape.Any(size => size < 0) || !tensors.TryAdd(tensorName,
                                    new SafeTensors.Entry(dtype, shape, tensorBegin,
                                        tensorBegin + tensorBytes)))
                                throw damaged(path);
                        }
                    }
                    // Blob sections carry an empty tensor dictionary rather than null.
                    sections.Add(new HSection
                    {
                        Name = name,
                        Kind = type,
                        Location = path,
                        Offset = offset,
                        Length = length,
                        Hash = hash,
                        Tensors = tensors
                    });
                }
                return new HModel(path, kind, info, true, sections);
            }
            catch (Exception error) when (error is EndOfStreamException
                || error is InvalidDataException || error is DecoderFallbackException)
            {
                throw damaged(path);
            }
        }

        // Every file of a folder is a section by its name, an .safetensors one as its tensors.
        private static HModel unpacked(string folder)
        {
            // Without a manifest, or with one that is not valid JSON or not an object, the model
            // keeps default info.
            var info = new HModelInfo();
            var sections = new List<HSection>();
            // Only files directly in the folder count, and ordinal sorting fixes section order
            // whatever order the file system lists them in.
            foreach (var name in Directory.EnumerateFiles(folder).Order(StringComparer.Ordinal))
            {
                string part = System.IO.Path.GetFileName(name);
                if (part.Equals(manifest, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        if (System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(name))
                            is JsonObject node) info = HModelInfo.Parse(node);
                    }
                    catch (JsonException)
                    {
                    }
                    continue;
                }
                long length = new FileInfo(name).Length;
                if (part.EndsWith(SafeTensors.Extension, StringComparison.OrdinalIgnoreCase))
                {
                    (long begin, var tensors) = SafeTensors.Header(name);
                    sections.Add(new HSection
                    {
                        Name = part[..^SafeTensors.Extension.Length],
                        Kind = HSectionKind.Tensors,
                        Location = name,
                        Offset = begin,
                        Length = length - begin,
                        Tensors = tensors
                    });
                }
                else
                    sections.Add(new HSection
                    {
                        Name = part, Kind = HSectionKind.Blob, Location = name,
                        Offset = 0,
                        Length = length
                    });
            }
            // A plain file and a safetensors file of the same base name would be one section twice.
            if (sections.GroupBy(section => section.Name, StringComparer.Ordinal).FirstOrDefault(same => same.Count() > 1) is { } twice)
                throw new PRIDENEXException($"HModel: {folder} holds two sections named '{twice.Key}'");
            // An unpacked folder has no magic, so any blob whose name ends in ".rknn" marks it as
            // an accelerator model.
            var kind = sections.Any(section => section.Kind == HSectionKind.Blob
                && section.Name.EndsWith(".rknn", StringComparison.OrdinalIgnoreCase))
                ? HModelKind.Accelerator : HModelKind.Model;
            return new HModel(folder, kind, info, false, sections);
        }

        /// <summary>
        /// The same message covers every structural failure of a packed file.
        /// </summary>
        private static PRIDENEXException damaged(string path)
                => new($"HModel: {path} is damaged");

    }

}
