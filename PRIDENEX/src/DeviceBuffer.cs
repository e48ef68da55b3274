namespace PRIDENEX;
using System;

/// <summary>A block of memory on the GPU.</summary>
public sealed class DeviceBuffer: IDisposable
{
    private readonly CommandStream stream;
    private bool disposed;

    internal MemoryBlock Block
    {
        get;
    }

    /// <summary>The number of bytes.</summary>
    public long Bytes
    {
        get;
    }

    /// <summary>The Vulkan device address of this buffer.</summary>
    public ulong Address => Block.Address;

    internal long Id => Block.Id;

    internal DeviceBuffer(CommandStream stream, long bytes)
    {
        this.stream = stream;
        Bytes = bytes;
        // The block is at least 4 bytes so that a zero-length buffer still gets a real block and a
        // valid device address.
        Block = stream.Allocate((ulong)Math.Max(bytes, 4));
        GC.AddMemoryPressure((long)Block.Size);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        disposed = true;
        stream.Release(Block);
        GC.RemoveMemoryPressure((long)Block.Size);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Releases through the finalizer-specific path when Dispose was never called. A constructor
    /// whose allocation threw left no block, and there is nothing to release.
    /// </summary>
    ~DeviceBuffer()
    {
        if (disposed || Block is null)
        {
            return;
        }
        stream.ReleaseFromFinalizer(Block);
        GC.RemoveMemoryPressure((long)Block.Size);
    }
} // DeviceBuffer
