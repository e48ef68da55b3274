/*
 * Maps a whole file, or a section of one, read-only and keeps a raw pointer into the view. Read
 * and Address then hand out bounds-checked spans and addresses without copying. Dispose clears the
 * pointer first, so later reads throw ObjectDisposedException.
 */
using System.IO.MemoryMappedFiles;

namespace PRIDENEX.Evdabex;

/// A raw mapping of one file, used for the embedding table and the head weights all of which stay on the host.
internal sealed class RKTable : IDisposable {

    public readonly long Length;

    private readonly MemoryMappedFile? file;
    private readonly MemoryMappedViewAccessor? view;
    private unsafe byte* data;
    private bool acquired;

    /// <summary>
    /// A missing file gets length zero, which the constructor turns into the missing-file error.
    /// </summary>
    public RKTable(string path) : this(path, 0, File.Exists(path) ? new FileInfo(path).Length : 0) { }

    public RKTable(HSection section) : this(section.Location, section.Offset, section.Length) { }

    private unsafe RKTable(string path, long offset, long length) {
        Length = length;
        if (Length <= 0) throw new RKException("RK1828 model file is missing: " + path);
        file = MemoryMappedFile.CreateFromFile(path, FileMode.Open, null, 0, MemoryMappedFileAccess.Read);
        try {
            view = file.CreateViewAccessor(offset, length, MemoryMappedFileAccess.Read);
            byte* origin = null;
            view.SafeMemoryMappedViewHandle.AcquirePointer(ref origin);
            acquired = true;
            // The view can start before the requested offset, so PointerOffset moves the pointer
            // onto its first byte.
            data = origin + view.PointerOffset;
        }
        catch {
            Dispose();
            throw;
        }
    }

    public unsafe ReadOnlySpan<byte> Read(long offset, long size) {
        // Spans take an int length, so larger reads are refused.
        if (size > int.MaxValue) throw new RKException("RK1828 model files are damaged");
        return new(Address(offset, size), (int)size);
    }

    public unsafe byte* Address(long offset, long size) {
        ObjectDisposedException.ThrowIf(data is null, this);
        // Comparing offset with Length minus size avoids the overflow that offset plus size could
        // cause.
        if (offset < 0 || size < 0 || offset > Length - size) throw new RKException("RK1828 model files are damaged");
        return data + offset;
    }

    public unsafe void Dispose() {
        data = null;
        // The acquired flag makes the pointer release happen only once, also when a failed
        // constructor calls Dispose.
        if (acquired) {
            acquired = false;
            view!.SafeMemoryMappedViewHandle.ReleasePointer();
        }
        view?.Dispose();
        file!.Dispose();
    }
}
