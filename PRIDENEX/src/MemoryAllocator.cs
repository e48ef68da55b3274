/*
 * Suballocates GPU memory by binding large Vulkan buffers (segments) to device memory and carving
 * them into blocks, which are linked in address order within each segment. Free blocks sit in one
 * of two sorted sets, one for small segments and one for the rest, ordered by size, so a request
 * takes the smallest free block that fits. TryAllocate rounds the request, takes a block or
 * creates a segment, and splits off the unused tail. Free merges a block with its free neighbours,
 * and Trim destroys segments that have merged back into one free block. ReservedBytes and
 * UsedBytes track segment bytes and handed-out block bytes.
 */
namespace PRIDENEX;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Silk.NET.Vulkan;
using Buffer = Silk.NET.Vulkan.Buffer;

/// <summary>A physical GPU memory segment which backs multiple buffer blocks.</summary>
internal sealed class MemorySegment
{
    /// <summary>
    /// Taken from next_segment, which starts at 0; it is the second sort key for free blocks.
    /// </summary>
    public int Id;
    public Buffer Buffer;
    public DeviceMemory Memory;
    public ulong Size;
    public ulong Address;
    /// <summary>
    /// Chosen by the request that created the segment; it picks which free set the segment's blocks
    /// go into.
    /// </summary>
    public bool Small;
    /// <summary>
    /// The block at offset 0; Trim treats the segment as empty only when this block is free and
    /// spans the whole segment.
    /// </summary>
    public MemoryBlock First;
}

/// <summary>A block of memory from within a <see cref="MemorySegment" />. Blocks belonging to the same segment are kept in an implicit address order chain.</summary>
internal sealed class MemoryBlock
{
    public MemorySegment Segment;
    public ulong Offset;
    public ulong Size;
    public bool Free;
    /// <summary>
    /// Reassigned from next_block, starting at 1, every time the block is handed out.
    /// </summary>
    public long Id;
    public MemoryBlock Prev;
    public MemoryBlock Next;

    /// <summary>
    /// For example, a block at offset 0x300 in a segment at address 0x10000 has address 0x10300.
    /// </summary>
    public ulong Address => Segment.Address + Offset;
}

/// <summary>A suballocator for a single <see cref="VulkanContext" />.</summary>
/// <remarks>
/// Allocations of up to 1 MiB are served from 8 MiB shared segments, those of up to 16 MiB from 64 MiB
/// shared segments, and larger ones from dedicated segments rounded up to a multiple of 2 MiB.
/// </remarks>
internal sealed class MemoryAllocator
{
    private const ulong alignment = 256;
    private const ulong small_limit = 1UL << 20;
    private const ulong small_segment = 8UL << 20;
    private const ulong medium_limit = 16UL << 20;
    private const ulong medium_segment = 64UL << 20;
    private const ulong large_granularity = 2UL << 20;

    private readonly VulkanContext context;
    private readonly uint memory_type;
    /// <summary>
    /// A block's Size, segment Id and Offset are its sort key, so a block must be removed from its
    /// set before any of them change.
    /// </summary>
    private readonly SortedSet<MemoryBlock> small_free = new(BlockOrder.Instance);
    private readonly SortedSet<MemoryBlock> large_free = new(BlockOrder.Instance);
    private readonly List<MemorySegment> segments = [];
    /// <summary>
    /// With the lowest segment Id and offset 0, this probe sorts before every real block of the
    /// same size, so the view starts at the first block large enough.
    /// </summary>
    private readonly MemoryBlock probe_low = new() { Segment = new() { Id = int.MinValue } };
    /// <summary>
    /// Sorts after every real block, so it serves as an open upper bound for the view.
    /// </summary>
    private readonly MemoryBlock probe_high = new() { Size = ulong.MaxValue, Segment = new() { Id = int.MaxValue }, Offset = ulong.MaxValue };
    private int next_segment;
    private long next_block;

    private sealed class BlockOrder: IComparer<MemoryBlock>
    {
        public static readonly BlockOrder Instance = new();

        /// <summary>
        /// Ties on size fall back to segment and offset, so two distinct blocks never compare
        /// equal; otherwise SortedSet would refuse to add one of them.
        /// </summary>
        public int Compare(MemoryBlock a, MemoryBlock b)
        {
            int compare = a.Size.CompareTo(b.Size);
            if (compare != 0)
            {
                return compare;
            }
            compare = a.Segment.Id.CompareTo(b.Segment.Id);
            return compare == 0 ? a.Offset.CompareTo(b.Offset) : compare;
        }
    } // BlockOrder

    public ulong ReservedBytes
    {
        get;
        private set;
    }

    public ulong UsedBytes
    {
        get;
        private set;
    }

    public unsafe MemoryAllocator(VulkanContext context)
    {
        this.context = context;
        memory_type = uint.MaxValue;

        Buffer probe = CreateBuffer(4096, out MemoryRequirements requirements);
        context.Api.DestroyBuffer(context.Device, probe, null);
        memory_type = context.MemoryType(requirements.MemoryTypeBits, MemoryPropertyFlags.DeviceLocalBit);
        if (memory_type == uint.MaxValue)
        {
            memory_type = context.MemoryType(requirements.MemoryTypeBits, 0);
        }
    } // MemoryAllocator

    /// <summary>
    /// For example, RoundUp(1000, 256) = 1255 / 256 * 256 = 1024.
    /// </summary>
    public static ulong RoundUp(ulong value, ulong multiple)
    {
        return (value + multiple - 1) / multiple * multiple;
    }

    /// <summary>The size of a new segment, created for an allocation of the given number of bytes.</summary>
    public ulong SegmentSizeFor(ulong bytes)
    {
        ulong rounded = RoundUp(Math.Max(bytes, alignment), alignment);
        if (rounded <= small_limit)
        {
            return small_segment;
        }
        // For example, 3 MiB gives a 64 MiB segment, and 20 MiB + 100 bytes rounds to 20 MiB +
        // 256, then to a dedicated 22 MiB segment.
        return rounded <= medium_limit ? medium_segment : RoundUp(rounded, large_granularity);
    }

    /// <summary>Returns a free block of memory, or <see langword="null" /> if no block is large enough and creating a new segment isn't allowed.</summary>
    public MemoryBlock TryAllocate(ulong bytes, bool allow_new_segment)
    {
        // A request for 0 bytes still takes 256.
        ulong rounded = RoundUp(Math.Max(bytes, alignment), alignment);
        bool small = rounded <= small_limit;
        // Small requests search only small segments, and larger requests search only medium and
        // dedicated segments.
        SortedSet<MemoryBlock> bucket = small ? small_free : large_free;
        probe_low.Size = rounded;
        MemoryBlock block = bucket.GetViewBetween(probe_low, probe_high).Min;
        if (block != null)
        {
            bucket.Remove(block);
        }
        else
        {
            if (!allow_new_segment)
            {
                return null;
            }
            // A new segment's first block is not in any free set, so it is used directly without
            // removal.
            MemorySegment segment = CreateSegment(SegmentSizeFor(rounded), small);
            if (segment == null)
            {
                return null;
            }
            block = segment.First;
        }

        ulong leftover = block.Size - rounded;
        // Large-segment tails under 1 MiB stay attached to the block, so its Size and UsedBytes
        // can exceed the request. For example, 20 MiB + 256 from a 22 MiB segment leaves 2 MiB -
        // 256, which is split off.
        if (leftover >= (small ? alignment : small_limit))
        {
            MemoryBlock rest = new()
            {
                Segment = block.Segment,
                Offset = block.Offset + rounded,
                Size = leftover,
                Free = true,
                Prev = block,
                Next = block.Next
            };
            if (block.Next != null)
            {
                block.Next.Prev = rest;
            }
            block.Next = rest;
            block.Size = rounded;
            // The tail is added only after it has its final size, which keeps the set's order
            // correct.
            bucket.Add(rest);
        }

        block.Free = false;
        block.Id = ++next_block;
        UsedBytes += block.Size;
        return block;
    } // TryAllocate

    /// <summary>Returns a block to the pool, merging it with the adjacent free blocks of the same segment.</summary>
    public void Free(MemoryBlock block)
    {
        // A second Free of the same block changes nothing.
        if (block.Free)
        {
            return;
        }
        UsedBytes -= block.Size;
        block.Free = true;

        SortedSet<MemoryBlock> bucket = block.Segment.Small ? small_free : large_free;
        // prev leaves the set before it grows because its size is its sort key; the block being
        // freed was never in the set.
        if (block.Prev is { Free: true } prev)
        {
            bucket.Remove(prev);
            prev.Size += block.Size;
            prev.Next = block.Next;
            if (block.Next != null)
            {
                block.Next.Prev = prev;
            }
            // The merged block continues as the survivor, so the next step can absorb the right
            // neighbour into it.
            block = prev;
        }
        if (block.Next is { Free: true } next)
        {
            bucket.Remove(next);
            block.Size += next.Size;
            block.Next = next.Next;
            if (next.Next != null)
            {
                next.Next.Prev = block;
            }
        }
        // The result of merging is inserted once, at its final size.
        bucket.Add(block);
    } // Free

    /// <summary>Destroys the segments which are completely free, and releases their memory.</summary>
    public void Trim()
    {
        // Walking backwards keeps RemoveAt from shifting entries that have not been visited yet.
        for (int i = segments.Count - 1; i >= 0; i--)
        {
            MemorySegment segment = segments[i];
            // After merging, a fully free segment is a single free block covering its whole size.
            if (segment.First.Free && segment.First.Size == segment.Size)
            {
                (segment.Small ? small_free : large_free).Remove(segment.First);
                DestroySegment(segment);
                segments.RemoveAt(i);
            }
        }
    } // Trim

    private unsafe Buffer CreateBuffer(ulong size, out MemoryRequirements requirements)
    {
        BufferCreateInfo info = new()
        {
            SType = StructureType.BufferCreateInfo,
            Size = size,
            Usage = BufferUsageFlags.StorageBufferBit
                | BufferUsageFlags.ShaderDeviceAddressBit
                | BufferUsageFlags.TransferSrcBit
                | BufferUsageFlags.TransferDstBit,
            SharingMode = SharingMode.Exclusive
        };
        Buffer buffer;
        VulkanContext.Check(context.Api.CreateBuffer(context.Device, &info, null, &buffer), "vkCreateBuffer");
        // requirements.Size is what gets allocated, but the segment records the requested size in
        // Size and ReservedBytes.
        context.Api.GetBufferMemoryRequirements(context.Device, buffer, out requirements);
        return buffer;
    } // CreateBuffer

    private unsafe MemorySegment CreateSegment(ulong size, bool small)
    {
        Vk api = context.Api;
        Buffer buffer = CreateBuffer(size, out MemoryRequirements requirements);
        // Vulkan requires the device-address flag on the memory before GetBufferDeviceAddress can
        // be used on the buffer bound to it.
        MemoryAllocateFlagsInfo flags_info = new()
        {
            SType = StructureType.MemoryAllocateFlagsInfo,
            Flags = MemoryAllocateFlags.DeviceAddressBit
        };
        MemoryAllocateInfo allocate = new()
        {
            SType = StructureType.MemoryAllocateInfo,
            PNext = &flags_info,
            AllocationSize = requirements.Size,
            MemoryTypeIndex = memory_type
        };
        // If allocation fails, the buffer is destroyed and null is returned, and TryAllocate
        // passes that null on.
        if (api.AllocateMemory(context.Device, &allocate, null, out DeviceMemory memory) != Result.Success)
        {
            api.DestroyBuffer(context.Device, buffer, null);
            return null;
        }
        api.BindBufferMemory(context.Device, buffer, memory, 0);
        BufferDeviceAddressInfo address_info = new()
        {
            SType = StructureType.BufferDeviceAddressInfo,
            Buffer = buffer
        };
        MemorySegment segment = new()
        {
            Id = next_segment++,
            Buffer = buffer,
            Memory = memory,
            Size = size,
            Address = api.GetBufferDeviceAddress(context.Device, &address_info),
            Small = small
        };
        segment.First = new() { Segment = segment, Offset = 0, Size = size, Free = true };
        segments.Add(segment);
        // ReservedBytes counts whole segments, whether or not their blocks are in use.
        ReservedBytes += size;
        return segment;
    } // CreateSegment

    private unsafe void DestroySegment(MemorySegment segment)
    {
        context.Api.DestroyBuffer(context.Device, segment.Buffer, null);
        context.Api.FreeMemory(context.Device, segment.Memory, null);
        ReservedBytes -= segment.Size;
    } // DestroySegment

    public void Dispose()
    {
        // Every segment is destroyed, including ones with blocks still handed out; DestroySegment
        // brings ReservedBytes down with each one.
        foreach (MemorySegment segment in segments)
        {
            DestroySegment(segment);
        }
        segments.Clear();
        small_free.Clear();
        large_free.Clear();
        UsedBytes = 0;
    } // Dispose
} // MemoryAllocator
