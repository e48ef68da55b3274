/*
 * Provides shaped, typed tensors over buffers that a NeuralContext allocates, with fills, copies,
 * uploads, downloads and dtype conversions issued on that context's Stream. A tensor either owns
 * its buffer (Empty, Zeros, To) or is a non-owning view that shares another tensor's buffer at a
 * byte offset (Narrow). Only owners release storage on Dispose. CopyTo sends same-dtype, unscaled
 * copies to a raw stream copy and everything else to the device conversion. The records hold
 * device descriptions, capability flags and setup options.
 */
using Silk.NET.Vulkan;
using Silk.NET.Shaderc;
using System.Buffers.Binary;
using System.IO.MemoryMappedFiles;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics.X86;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Directory = System.IO.Directory;
using File = System.IO.File;
using Console = System.Console;
using VkBuffer = Silk.NET.Vulkan.Buffer;
using VkFormat = Silk.NET.Vulkan.Format;
using VkShaderKind = Silk.NET.Shaderc.ShaderKind;
using VkResult = Silk.NET.Vulkan.Result;

namespace PRIDENEX;

public static class DTypes
{
    /// <summary>
    /// Float32 and Int32 take four bytes, Float16 and BFloat16 two, and every other dtype one byte.
    /// </summary>
    public static int Size(DType type) => type switch
    {
        DType.Float32 or DType.Int32 => sizeof(float),
        DType.Float16 or DType.BFloat16 => 2,
        _ => 1
    };

    /// <summary>
    /// The product of all dimensions: an empty shape gives 1 and any zero dimension gives 0.
    /// </summary>
    public static long Numel(ReadOnlySpan<int> shape)
    {
        long n = 1;
        foreach (int d in shape) n *= d;
        return n;
    }

    public static string Text(ReadOnlySpan<int> shape) => $"[{string.Join(", ", shape.ToArray())}]";
}

public sealed class Tensor : IDisposable
{
    private readonly DeviceBuffer buffer;
    /// <summary>
    /// When false, the buffer belongs to another tensor and Dispose leaves it alone.
    /// </summary>
    private readonly bool owner;
    private bool disposed;

    public int[] Shape { get; }
    public long Length { get; }
    public int Rank => Shape.Length;
    public DType DType { get; }
    public NeuralContext Device { get; }
    public long Bytes => Length * DTypes.Size(DType);

    internal DeviceBuffer Buffer
    {
        get
        {
            // Every internal use of the buffer goes through here, so a disposed tensor throws
            // instead of touching storage.
            ObjectDisposedException.ThrowIf(disposed, this);
            return buffer;
        }
    }

    /// <summary>
    /// The start of this tensor's data within the buffer; only Narrow produces a nonzero value.
    /// </summary>
    internal long ByteOffset { get; }

    private Tensor(NeuralContext device, DeviceBuffer buffer, bool owner, int[] shape, DType dtype, long byteOffset)
    {
        Device = device; this.buffer = buffer; this.owner = owner;
        Shape = shape; Length = DTypes.Numel(shape); DType = dtype; ByteOffset = byteOffset;
    }

    public static Tensor Empty(int[] shape, DType dtype, NeuralContext device)
    {
        int[] s = (int[])shape.Clone();
        if (s.Any(d => d < 0)) throw new PRIDENEXException($"Invalid tensor shape {DTypes.Text(s)}");
        long stride = DTypes.Size(dtype);
        // At least one element is allocated, so a shape such as [0, 3] Float16 still gets a 2-byte
        // buffer.
        DeviceBuffer storage = device.AllocateBuffer(Math.Max(DTypes.Numel(s), 1) * stride);
        return new Tensor(device, storage, true, s, dtype, 0);
    }

    public static Tensor Zeros(int[] shape, DType dtype, NeuralContext device)
    {
        Tensor tensor = Empty(shape, dtype, device);
        // The fill length is rounded up to a whole number of 4-byte words with a minimum of 4; for
        // example, three Float16 elements (6 bytes) fill 8 bytes.
        device.Stream.Fill(tensor.buffer.Block, 0, MemoryAllocator.RoundUp((ulong)Math.Max(tensor.Bytes, 4), 4), 0);
        return tensor;
    }

    /// <summary>A zero-copy window along one axis. All leading axes must be exactly one, which gives a
    /// single contiguous range.</summary>
    public Tensor Narrow(int dim, int start, int length)
    {
        // A negative dim counts from the end, so -1 on a rank-3 tensor selects axis 2.
        int d = dim < 0 ? dim + Rank : dim;
        if (d < 0 || d >= Rank) throw new PRIDENEXException($"Dimension {dim} out of range for tensor {DTypes.Text(Shape)}");
        if (start < 0 || length < 0 || start + length > Shape[d])
            throw new PRIDENEXException($"Narrow out of range: dim {d}, {start}+{length} > {Shape[d]}");
        for (int i = 0; i < d; i++)
            if (Shape[i] != 1) throw new PRIDENEXException($"Narrow of dim {d} on {DTypes.Text(Shape)} is not contiguous");
        int[] shape = (int[])Shape.Clone();
        shape[d] = length;
        // For example, Narrow(1, 2, 3) on [1, 10, 4] Float32 gives rowElements 4 and adds 2 * 4 *
        // 4 = 32 bytes, giving shape [1, 3, 4].
        long rowElements = DTypes.Numel(Shape.AsSpan(d + 1));
        return new Tensor(Device, Buffer, false, shape, DType, ByteOffset + start * rowElements * DTypes.Size(DType));
    }

    /// <summary>Convert to another dtype, optionally using a per-row scale tensor. The conversion runs
    /// on the device.</summary>
    public Tensor To(DType dtype, Tensor? rowScale = null)
    {
        Tensor result = Empty(Shape, dtype, Device);
        // If the copy throws, the new tensor is disposed before the exception is rethrown, so its
        // buffer is not left allocated.
        try { CopyTo(result, rowScale); return result; }
        catch { result.Dispose(); throw; }
    }

    /// <summary>
    /// With the same dtype and no scale, CopyTo takes the raw-copy path into a fresh owned tensor.
    /// </summary>
    public Tensor Clone() => To(DType);

    /// <summary>Copy (and convert) into an existing tensor of the same element count.</summary>
    public void CopyTo(Tensor target, Tensor? rowScale = null)
    {
        // Only element counts must match, so the shapes may differ.
        if (target.Length != Length) throw new PRIDENEXException($"CopyTo: {Length} elements into a tensor with {target.Length} elements");
        if (target.DType == DType && rowScale == null)
        {
            // The same dtype and length mean Bytes is equal on both sides.
            Device.Stream.Copy(Buffer.Block, (ulong)ByteOffset, target.Buffer.Block, (ulong)target.ByteOffset, (ulong)Bytes);
        }
        else Device.Convert(this, target, rowScale);
    }

    public void Upload(ReadOnlySpan<byte> data, long byteOffset = 0)
    {
        // Bounds are checked against this tensor's own Bytes, and the offset is added to
        // ByteOffset, so a view writes only inside its window.
        if (byteOffset < 0 || byteOffset + data.Length > Bytes)
            throw new PRIDENEXException($"Upload of {data.Length} B at {byteOffset} does not fit tensor {DTypes.Text(Shape)} {DType}");
        Device.Stream.Upload(Buffer.Block, (ulong)(ByteOffset + byteOffset), data);
    }

    public byte[] ToBytes()
    {
        byte[] result = new byte[Bytes];
        // A zero-byte tensor skips the download.
        if (result.Length != 0) Device.Stream.Download(Buffer.Block, (ulong)ByteOffset, result);
        return result;
    }

    public override string ToString() => $"Tensor {DTypes.Text(Shape)} {DType}{(owner ? "" : " view")}";

    public void Dispose()
    {
        // Repeated calls do nothing after the first.
        if (disposed) return;
        disposed = true;
        if (owner) buffer.Dispose();
    }
}

public sealed class PRIDENEXException(string message) : Exception(message);

public sealed record DeviceInfo(int Index, string Name, DeviceType Type, ulong MemoryBytes, string ApiVersion)
{
    /// <summary>
    /// Memory is divided by 2^30 and shown with one decimal in invariant culture; for example,
    /// 8589934592 bytes shows as 8.0 GB.
    /// </summary>
    public override string ToString() =>
        FormattableString.Invariant($"[{Index}] {Name} ({Type}, {MemoryBytes / 1073741824.0:F1} GB, Vulkan {ApiVersion})");
}

public sealed record DeviceCapabilities
{
    public bool Storage16Bit { get; init; }
    public bool Storage8Bit { get; init; }
    public bool Float16 { get; init; }
    public bool IntegerDotProduct { get; init; }
    public bool SubgroupArithmetic { get; init; }
    public uint SubgroupSize { get; init; }
    public uint MinSubgroupSize { get; init; }
    public uint MaxSubgroupSize { get; init; }
    public bool SubgroupSizeLocked { get; init; }
    public bool FullSubgroups { get; init; }
    public uint MaxSharedMemory { get; init; }
}

public sealed record PRIDENEXSetup
{
    public int DeviceIndex { get; init; } = -1;
    public DeviceType? PreferredType { get; init; }
    public bool Validation { get; init; }
    public bool KernelCache { get; init; } = true;
    public ulong MemoryBudget { get; init; }
}
