using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Frozen;
using System.Runtime.CompilerServices;

namespace PRIDENEX.Evdabex;

/// A tensor as the image declares it, with the bytes its shape occupies on the device.
internal sealed record RKTensor(Int32 Index, String Name, Int32[] Shape, Int64 Size);

/// The tensors of a bundle, in the order the container lists them.
internal sealed record RKShape(RKTensor[] Inputs, RKTensor[] Outputs);

/// Where one net's buffers lie in the address space the daemon asked for, with each region on its own
/// and its length.
internal readonly record struct RKCore(UInt64 Commands, Int64 CommandSize, UInt64 Weights, Int64 WeightSize);

/// The scratch core half a job lands in, with how much of the reservation was taken.
internal readonly record struct RKScratch(UInt32 Core, Int64 Size);

/// One NPU's allocator nodes, in bytes.
internal readonly record struct RKNode(Int64 Total, Int64 Free);
