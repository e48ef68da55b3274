using System.Buffers.Binary;
using System.Collections.Concurrent;

namespace PRIDENEX;

/// <summary>
/// One argument to a Kernel: a tensor, a device buffer or a 32-bit scalar. Tensors and buffers are passed as device
/// addresses together with whether the kernel reads or writes them; scalars are passed by value.
/// </summary>
public readonly struct KernelArg {
    public static KernelArg Read(Tensor tensor) => new(Kind.Tensor, tensor, null, 0, write: false);
    public static KernelArg Write(Tensor tensor) => new(Kind.Tensor, tensor, null, 0, write: true);

    /// <summary>
    /// An implicitly converted tensor is marked as written. Use Read for inputs so the access is
    /// not recorded as a write.
    /// </summary>
    public static implicit operator KernelArg(Tensor tensor) => new(Kind.Tensor, tensor, null, 0, write: true);
    /// <summary>
    /// Buffers are always recorded as written, and they are addressed from offset 0.
    /// </summary>
    public static implicit operator KernelArg(DeviceBuffer buffer) => new(Kind.Buffer, null, buffer, 0, write: true);
    public static implicit operator KernelArg(uint value) => new(Kind.Bits, null, null, value, write: false);
    /// <summary>
    /// Negative ints keep their two's-complement bits, so -1 is passed as 0xFFFFFFFF.
    /// </summary>
    public static implicit operator KernelArg(int value) => new(Kind.Bits, null, null, unchecked((uint) value), write: false);
    /// <summary>
    /// The float's IEEE bits are passed unchanged, so the shader must declare the field as float.
    /// </summary>
    public static implicit operator KernelArg(float value) => new(Kind.Bits, null, null, BitConverter.SingleToUInt32Bits(value), write: false);
    public static implicit operator KernelArg(bool value) => new(Kind.Bits, null, null, value ? 1u : 0u, write: false);

    /// <summary>
    /// Adds the tensor or buffer this argument refers to, so it stays referenced while the dispatch runs.
    /// </summary>
    internal void KeepAlive(List<object> keep) {
        if (tensor != null) { keep.Add(tensor); }
        if (buffer != null) { keep.Add(buffer); }
    }

    /// <summary>
    /// Appends this argument to the pack: an address for tensors and buffers, the raw bits for scalars.
    /// </summary>
    internal void WriteTo(ArgPack pack) {
        switch (kind) {
            case Kind.Tensor: pack.Pointer(tensor.Buffer, tensor.ByteOffset, write); break;
            case Kind.Buffer: pack.Pointer(buffer, 0, write); break;
            default: pack.Scalar(bits); break;
        }
    }

    private enum Kind : byte { Tensor, Buffer, Bits }

    private readonly Kind kind;
    private readonly Tensor tensor;
    private readonly DeviceBuffer buffer;
    private readonly uint bits;
    private readonly bool write;

    private KernelArg(Kind kind, Tensor tensor, DeviceBuffer buffer, uint bits, bool write) {
        this.kind = kind;
        this.tensor = tensor;
        this.buffer = buffer;
        this.bits = bits;
        this.write = write;
    }
}

/// <summary>
/// A CPU image of the push constant block being filled, limited to 256 bytes, together with the list of buffers the
/// kernel reads or writes.
/// </summary>
internal sealed class ArgPack {
    private readonly byte[] data = new byte[256];
    private readonly List<Access> accesses = [];
    private int size;

    public int Size => size;
    public ReadOnlySpan<byte> Data => data.AsSpan(0, size);
    public ReadOnlySpan<Access> Accesses => System.Runtime.InteropServices.CollectionsMarshal.AsSpan(accesses);

    public void Pointer(DeviceBuffer buffer, long byte_offset, bool write) {
        accesses.Add(new(buffer.Id, write));
        // Pointers are 8-byte aligned, as a 64-bit member of a push constant block requires.
        // Example: after one scalar, size 4 rounds up to 8 before the address is written.
        size = (size + 7) & ~7;
        Ensure(8);
        // The tensor's byte offset is added to the buffer's base address, so the kernel receives a
        // pointer straight to the tensor's first element.
        BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(size), buffer.Address + unchecked((ulong) byte_offset));
        size += 8;
    }

    public void Scalar(uint bits) {
        Ensure(4);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(size), bits);
        size += 4;
    }

    private void Ensure(int bytes) {
        // The check runs after alignment, so alignment padding also counts toward the 256-byte
        // limit.
        if (size + bytes > data.Length)
            throw new PRIDENEXException("Kernel arguments exceed 256 bytes of push constants");
    }
}
