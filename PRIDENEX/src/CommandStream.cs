namespace PRIDENEX;

using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Silk.NET.Vulkan;
using static PRIDENEX.VulkanContext;

/// <summary>
/// The device's compute command stream. Everything that touches the GPU is recorded into command buffers:
/// kernel dispatches, memory fills and copies, host transfers. Submissions are asynchronous, so the encoder
/// and the GPU work on different batches in parallel.
///
/// Recorded commands declare the memory they read and write (<see cref="Access"/>). When an access conflicts
/// with one recorded since the last barrier - a use of memory written since then, a write of memory read
/// since then, or any use of a block handed out again since then - the stream inserts a memory barrier.
/// </summary>
sealed unsafe class CommandStream : IDisposable
{
    /// <summary>Commands recorded per submission before a new one is started.</summary>
    const int commands_per_batch = 512;
    /// <summary>Submissions kept in flight; recording blocks once this many are waiting on the GPU.</summary>
    const int max_batches_in_flight = 3;
    /// <summary>Size of a pooled staging buffer; large transfers get one of their own.</summary>
    const ulong staging_chunk_bytes = 16UL * 1024 * 1024; // 16 MB
    /// <summary>Staged host-to-device bytes per submission, before it is cut short.</summary>
    const ulong staged_bytes_per_batch = 256UL * 1024 * 1024; // 256 MB
    /// <summary>Host-to-device writes up to this size go through vkCmdUpdateBuffer instead of a staging copy.</summary>
    const int inline_update_limit = 64 * 1024;
    /// <summary>Memory kept free on the device heap when computing <see cref="Limit"/>.</summary>
    const ulong headroom = 12UL * 32 * 1024 * 1024; // 12 * 32 MiB
    /// <summary>Allocated bytes after which a collection is forced (<see cref="Collect"/>).</summary>
    const ulong collect_interval = 6UL * 32 * 1024 * 1024; // 192 MiB of allocator blocks

    readonly VulkanContext context;
    readonly Vk vk;
    readonly MemoryAllocator allocator;
    readonly ConcurrentQueue<MemoryBlock> finalized = new();

    /// <summary>Host-visible staging buffers, host-mapped until they are destroyed.</summary>
    sealed class StagingChunk
    {
        public Silk.NET.Vulkan.Buffer Buffer;
        public DeviceMemory Memory;
        public ulong Size;
        public byte* Mapped;
        /// <summary>Next free offset within the chunk; staging copies are sub-allocated by bump allocation.</summary>
        public ulong Offset;
    }

    readonly List<StagingChunk> all_staging = [];
    readonly Stack<StagingChunk> free_staging = [];

    /// <summary>One submission: a command buffer, a fence that is signaled when the GPU has executed it, and the staging chunks the commands read.</summary>
    sealed class Batch
    {
        public CommandBuffer Commands;
        public Fence Fence;
        public int CommandCount;
        public ulong StagedBytes;
        public Pipeline Bound;
        public readonly List<StagingChunk> Staging = [];
    }

    readonly List<Batch> all_batches = [];
    readonly Stack<Batch> free_batches = [];
    /// <summary>In submission order - command buffers on one queue finish in the order they were submitted.</summary>
    readonly Queue<Batch> in_flight = new();
    readonly CommandPool command_pool;
    readonly ulong budget;
    volatile bool disposed;

    public MemoryAllocator Allocator => allocator;

    public CommandStream(VulkanContext context, ulong budget)
    {
        this.context = context;
        vk = context.Api;
        allocator = new(context);
        this.budget = budget;

        CommandPoolCreateInfo pool_info = new()
        {
            SType = StructureType.CommandPoolCreateInfo,
            Flags = CommandPoolCreateFlags.ResetCommandBufferBit,
            QueueFamilyIndex = context.QueueFamily
        };
        Check(vk.CreateCommandPool(context.Device, &pool_info, null, out command_pool), "vkCreateCommandPool");

        // Staging chunks are host-visible; HOST_CACHED makes device-to-host readback fast and is not required.
        BufferCreateInfo probe = new()
        {
            SType = StructureType.BufferCreateInfo,
            Size = 4096,
            Usage = BufferUsageFlags.TransferSrcBit | BufferUsageFlags.TransferDstBit
        };
        Silk.NET.Vulkan.Buffer probe_buffer;
        Check(vk.CreateBuffer(context.Device, &probe, null, &probe_buffer), "vkCreateBuffer");
        MemoryRequirements reqs;
        vk.GetBufferMemoryRequirements(context.Device, probe_buffer, out reqs);
        vk.DestroyBuffer(context.Device, probe_buffer, null);

        staging_type = context.MemoryType(
            reqs.MemoryTypeBits,
            MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit | MemoryPropertyFlags.HostCachedBit);
        // MemoryType returns uint.MaxValue when no type has all the requested flags, so the search
        // is repeated without HOST_CACHED.
        if (staging_type == uint.MaxValue)
        {
            staging_type = context.MemoryType(reqs.MemoryTypeBits,
                MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit);
        }
    }

    readonly uint staging_type;

    /// <summary>Hands out tensor storage. A block handed out while released blocks await a barrier is marked, so its first use waits for earlier commands.</summary>
    public MemoryBlock Allocate(ulong bytes)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // Blocks queued by finalizers are returned first, so they can satisfy this request before
        // the allocator grows.
        DrainFinalized();
        RecycleCompleted(false);
        // The second argument lets the allocator reserve new memory; it is passed true only when
        // Fits says the reservation stays within Limit, otherwise AllocateSlow reclaims memory
        // before anything is reserved.
        MemoryBlock? block = allocator.TryAllocate(bytes, false)
            ?? (Fits(bytes) ? allocator.TryAllocate(bytes, true) : null)
            ?? AllocateSlow(bytes);
        if (block is null)
        {
            throw new PRIDENEXException(FormattableString.Invariant($"Out of GPU memory allocating {bytes / (1024.0 * 1024):F1} MB (used {allocator.UsedBytes / (1024.0 * 1024):F1} MB, reserved {allocator.ReservedBytes / (1024.0 * 1024):F1} MB, limit {Limit() / (1024.0 * 1024):F1} MB)"));
        }
        // A released block that is handed out again has to wait for any recorded commands that might still
        // touch it.
        if (freed_since_barrier)
        {
            reused_since_barrier.Add(block.Id);
        }
        allocated_since_collect += block.Size;
        if (allocated_since_collect > collect_interval)
        {
            Collect();
        }
        return block;
    }

    /// <summary>
    /// The memory this process may occupy: the explicit budget, reduced to what the device heap has left after
    /// other usage and the headroom. Without reported device usage, the budget alone applies.
    /// </summary>
    public ulong Limit()
    {
        (ulong usage, ulong heap_budget) = context.DeviceMemoryUsage();
        if (usage == 0)
        {
            return budget;
        }

        // Worked example: the device reports 6 GiB in use and this allocator holds 2 GiB, so other
        // processes hold 4 GiB. With a 16 GiB heap budget and 384 MiB of headroom, cap is 16
        // - 4 - 0.375 = 11.625 GiB. The result is then the smaller of that and budget.
        ulong other = usage > allocator.ReservedBytes ? usage - allocator.ReservedBytes : 0;
        // Subtracting only when the result stays positive keeps the unsigned arithmetic from
        // wrapping; a heap already past other usage plus headroom yields a cap of 0.
        ulong cap = heap_budget > other + headroom ? heap_budget - other - headroom : 0;
        return Math.Min(budget, cap);
    }

    /// <summary>True when an allocation of this size would keep the process within its limit.</summary>
    bool Fits(ulong bytes) => allocator.ReservedBytes + allocator.SegmentSizeFor(bytes) <= Limit();

    ulong allocated_since_collect;

    /// <summary>
    /// Collects garbage so dead tensors release their blocks. When the reserved memory still exceeds the limit,
    /// waits for finalizers, drains the stream and trims the block cache.
    /// </summary>
    void Collect()
    {
        allocated_since_collect = 0;
        // A generation-1 collection is the cheap first step. The finalizer wait, drain and trim
        // follow only when reserved memory still exceeds the limit.
        GC.Collect(1, GCCollectionMode.Forced, blocking: true);
        if (allocator.ReservedBytes <= Limit())
        {
            return;
        }

        GC.WaitForPendingFinalizers();
        DrainFinalized();
        Synchronize();
        allocator.Trim();
    }

    /// <summary>
    /// Reclaims dead tensors and cached blocks until the request fits, in up to two rounds. Falls back to an
    /// allocation beyond the limit - the driver may move it to shared system RAM - and reports that once per
    /// process.
    /// </summary>
    MemoryBlock? AllocateSlow(ulong bytes)
    {
        // A second round catches objects that become unreachable only after the first round's
        // finalizers have run.
        for (int round = 0; round < 2; round++)
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            DrainFinalized();

            MemoryBlock? block = allocator.TryAllocate(bytes, false);
            if (block is not null)
            {
                return block;
            }

            // The stream is drained before trimming because released blocks may still be in use by
            // recorded commands.
            Synchronize();
            allocator.Trim();

            // Memory is reserved only if the request now fits the limit; otherwise the next round
            // runs.
            block = allocator.TryAllocate(bytes, Fits(bytes));
            if (block is not null)
            {
                return block;
            }
        }

        // Once both rounds fail, the allocator may reserve memory beyond the limit; null here
        // makes Allocate throw.
        MemoryBlock? over = allocator.TryAllocate(bytes, true);
        if (over is not null && !over_budget_reported)
        {
            // Reported once per process.
            over_budget_reported = true;
            Console.Error.WriteLine(FormattableString.Invariant($"PRIDENEX: GPU memory limit {Limit() / (1024.0 * 1024):F0} MB exceeded (live tensors {allocator.UsedBytes / (1024.0 * 1024):F0} MB), the driver may move memory to shared system RAM"));
        }

        return over;
    }

    bool over_budget_reported;

    /// <summary>
    /// Releases tensor storage back to the allocator. Until the next barrier, a block handed out again is
    /// treated as a hazard.
    /// </summary>
    public void Release(MemoryBlock block)
    {
        if (disposed)
        {
            return;
        }
        allocator.Free(block);
        freed_since_barrier = true;
    }

    bool freed_since_barrier;

    /// <summary>
    /// Releases storage from a tensor finalizer thread. The block is queued and returned to the allocator
    /// on the encoding thread.
    /// </summary>
    public void ReleaseFromFinalizer(MemoryBlock block)
    {
        // The finalizer thread only enqueues; the allocator and the hazard state are touched only
        // on the encoding thread, in DrainFinalized.
        if (!disposed)
        {
            finalized.Enqueue(block);
        }
    }

    /// <summary>Releases cached memory. Blocks released since the last barrier may still be read by recorded commands, so the stream is drained first.</summary>
    public void TrimCache()
    {
        // Trimming without draining first could free memory that submitted or recorded commands
        // still use.
        Synchronize();
        allocator.Trim();
    }

    void DrainFinalized()
    {
        while (finalized.TryDequeue(out MemoryBlock? block))
        {
            Release(block);
        }
    }

    Batch CreateBatch()
    {
        Batch batch = new();

        CommandBufferAllocateInfo allocate_commands = new()
        {
            SType = StructureType.CommandBufferAllocateInfo, CommandPool = command_pool,
            Level = CommandBufferLevel.Primary, CommandBufferCount = 1
        };
        Check(vk.AllocateCommandBuffers(context.Device, &allocate_commands, out batch.Commands),
            "vkAllocateCommandBuffers");

        FenceCreateInfo create_fence = new() { SType = StructureType.FenceCreateInfo };
        Check(vk.CreateFence(context.Device, &create_fence, null, out batch.Fence), "vkCreateFence");

        all_batches.Add(batch);
        return batch;
    }

    /// <summary>The batch being recorded, starting a new one - and blocking on the GPU when too many are already in flight.</summary>
    Batch Recording()
    {
        if (recording != null)
        {
            return recording;
        }
        DrainFinalized();
        RecycleCompleted(false);
        // Blocking here keeps at most three submissions waiting on the GPU, which bounds the
        // command buffers and staging chunks held by unfinished work.
        while (in_flight.Count >= max_batches_in_flight)
        {
            CompleteOldest();
        }

        Batch batch = free_batches.Count > 0 ? free_batches.Pop() : CreateBatch();

        CommandBufferBeginInfo begin = new()
        {
            SType = StructureType.CommandBufferBeginInfo, Flags = CommandBufferUsageFlags.OneTimeSubmitBit
        };
        Check(vk.BeginCommandBuffer(batch.Commands, &begin), "vkBeginCommandBuffer");
        // Pipeline bindings do not carry over between command buffers, so the cached binding is
        // cleared whenever recording begins.
        batch.Bound = default;
        recording = batch;
        return batch;
    }

    Batch? recording;

    void Commit(Batch batch)
    {
        batch.CommandCount++;
        // A batch keeps its staging chunks until its fence signals, so a cut based on staged bytes
        // also limits how much staging memory stays tied up.
        if (batch.CommandCount >= commands_per_batch || batch.StagedBytes >= staged_bytes_per_batch)
        {
            Submit();
        }
    }

    // Memory the stream has written (and not acknowledged with a barrier) or read.
    readonly HashSet<long> pending_writes = [];
    readonly HashSet<long> pending_reads = [];
    /// <summary>Blocks reused since the last barrier; a use of such a block must wait for the commands recorded before the reuse.</summary>
    readonly HashSet<long> reused_since_barrier = [];

    /// <summary>Inserts a barrier whenever these accesses conflict with the stream's recorded ones.</summary>
    void Hazard(Batch batch, ReadOnlySpan<Access> accesses)
    {
        bool conflict = false;
        foreach (Access access in accesses)
        {
            // A conflict is any access to memory written since the last barrier, a write to memory
            // read since then, or any access to a block reused since then. Two reads of the same
            // block never conflict.
            if (pending_writes.Contains(access.Id) || (access.Write && pending_reads.Contains(access.Id))
                || reused_since_barrier.Contains(access.Id))
            {
                conflict = true;
                break;
            }
        }
        if (conflict)
        {
            Barrier(batch);
        }
        // These accesses are recorded after any barrier, so they remain pending against the
        // commands that follow.
        foreach (Access access in accesses)
        {
            if (access.Write)
            {
                pending_writes.Add(access.Id);
            }
            else
            {
                pending_reads.Add(access.Id);
            }
        }
    }

    void Barrier(Batch batch)
    {
        MemoryBarrier barrier = new()
        {
            SType = StructureType.MemoryBarrier,
            SrcAccessMask = AccessFlags.ShaderWriteBit | AccessFlags.TransferWriteBit,
            DstAccessMask = AccessFlags.ShaderReadBit | AccessFlags.ShaderWriteBit
                | AccessFlags.TransferReadBit | AccessFlags.TransferWriteBit
        };
        PipelineStageFlags stage = PipelineStageFlags.ComputeShaderBit | PipelineStageFlags.TransferBit;
        vk.CmdPipelineBarrier(batch.Commands, stage, stage, DependencyFlags.None,
            1, &barrier, 0, null, 0, null);
        // After a barrier all earlier commands are ordered before later ones, so no recorded
        // access can conflict any more.
        pending_writes.Clear();
        pending_reads.Clear();
        reused_since_barrier.Clear();
        freed_since_barrier = false;
    }

    /// <summary>
    /// Ends the recorded batch and hands it to the queue. The host is not waited on; the batch's staging
    /// chunks stay live until its fence signals.
    /// </summary>
    public void Submit()
    {
        if (recording is null)
        {
            return;
        }
        Batch batch = recording;
        recording = null;

        Check(vk.EndCommandBuffer(batch.Commands), "vkEndCommandBuffer");
        CommandBuffer command_buffer = batch.Commands;
        SubmitInfo submit_info = new()
        {
            SType = StructureType.SubmitInfo, CommandBufferCount = 1, PCommandBuffers = &command_buffer
        };
        Check(vk.QueueSubmit(context.Queue, 1, &submit_info, batch.Fence), "vkQueueSubmit");
        in_flight.Enqueue(batch);
    }

    /// <summary>Submits everything recorded and waits for the GPU to finish it.</summary>
    public void Synchronize()
    {
        if (disposed)
        {
            return; // releases reaching the stream at finalization time find nothing in flight
        }
        DrainFinalized();
        Submit();
        RecycleCompleted(wait_all: true);
        // Every submitted batch has finished, so nothing recorded is pending and the hazard state
        // can be reset just as a barrier resets it.
        pending_writes.Clear();
        pending_reads.Clear();
        reused_since_barrier.Clear();
        freed_since_barrier = false;
    }

    /// <summary>Retires finished batches in submission order; with <paramref name="wait_all"/>, waits for every batch in flight.</summary>
    void RecycleCompleted(bool wait_all)
    {
        while (in_flight.Count > 0)
        {
            Batch batch = in_flight.Peek();
            // Batches on one queue finish in submission order, so the first unsignaled fence means
            // every later batch is still running as well.
            if (!wait_all && vk.GetFenceStatus(context.Device, batch.Fence) != Result.Success)
            {
                break;
            }
            CompleteOldest();
        }
    }

    void CompleteOldest()
    {
        Batch batch = in_flight.Dequeue();
        Fence fence = batch.Fence;
        // Waiting also covers a batch whose fence has already signaled. The fence is reset here
        // because QueueSubmit needs an unsignaled fence when the batch is reused.
        Check(vk.WaitForFences(context.Device, 1, &fence, true, ulong.MaxValue), "vkWaitForFences");
        Check(vk.ResetFences(context.Device, 1, &fence), "vkResetFences");
        // Resetting individual command buffers is allowed only because the pool was created with
        // ResetCommandBufferBit.
        vk.ResetCommandBuffer(batch.Commands, 0);

        foreach (StagingChunk chunk in batch.Staging)
        {
            ReturnStaging(chunk);
        }
        batch.Staging.Clear();
        batch.CommandCount = 0;
        batch.StagedBytes = 0;
        free_batches.Push(batch);
    }

    /// <summary>Binds and dispatches a kernel. Push constants carry its arguments; accesses order it against recorded commands on the same memory.</summary>
    public void Dispatch(Kernel kernel, uint groups_x, uint groups_y, uint groups_z,
        ReadOnlySpan<byte> push, ReadOnlySpan<Access> accesses)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (groups_x == 0 || groups_y == 0 || groups_z == 0)
        {
            return; // an empty tensor: nothing to dispatch
        }
        Batch batch = Recording();
        Hazard(batch, accesses);

        CommandBuffer commands = batch.Commands;
        // The bind is skipped only when this command buffer already has the same pipeline bound.
        if (batch.Bound.Handle != kernel.Pipeline.Handle)
        {
            vk.CmdBindPipeline(commands, PipelineBindPoint.Compute, kernel.Pipeline);
            batch.Bound = kernel.Pipeline;
        }
        if (!push.IsEmpty)
        {
            fixed (byte* p = &push.GetPinnableReference())
            {
                vk.CmdPushConstants(commands, context.PipelineLayout, ShaderStageFlags.ComputeBit, 0,
                    (uint)push.Length, p);
            }
        }
        vk.CmdDispatch(commands, groups_x, groups_y, groups_z);
        Commit(batch);
    }

    /// <summary>Clears a region of a tensor.</summary>
    public void Fill(MemoryBlock block, ulong offset, ulong bytes, uint pattern)
    {
        if (bytes == 0)
        {
            return;
        }
        Batch batch = Recording();
        Hazard(batch, stackalloc Access[] { new(block.Id, true) });
        vk.CmdFillBuffer(batch.Commands, block.Segment.Buffer, block.Offset + offset, bytes, pattern);
        Commit(batch);
    }

    /// <summary>Copies a region between tensors. Runs on the device as a buffer copy command.</summary>
    public void Copy(MemoryBlock source, ulong source_offset, MemoryBlock destination, ulong destination_offset,
        ulong bytes)
    {
        if (bytes == 0)
        {
            return;
        }
        Batch batch = Recording();
        Hazard(batch, [new(source.Id, false), new(destination.Id, true)]);
        BufferCopy region = new(source.Offset + source_offset, destination.Offset + destination_offset, bytes);
        vk.CmdCopyBuffer(batch.Commands, source.Segment.Buffer, destination.Segment.Buffer, 1, &region);
        Commit(batch);
    }

    /// <summary>Alignment of sub-allocations within a staging chunk.</summary>
    const ulong staging_alignment = 16;

    /// <summary>
    /// Copies host data into tensor storage. Small transfers ride along in the command buffer (vkCmdUpdateBuffer);
    /// large ones go through a staging chunk that becomes available again once the batch has executed.
    /// </summary>
    public void Upload(MemoryBlock destination, ulong offset, ReadOnlySpan<byte> data)
    {
        if (data.IsEmpty)
        {
            return;
        }

        ulong bytes = (ulong)data.Length;
        Batch batch = Recording();
        Hazard(batch, stackalloc Access[] { new(destination.Id, true) });

        // vkCmdUpdateBuffer accepts at most 65536 bytes, with a size and offset that are multiples
        // of 4; every other upload goes through staging.
        if (data.Length <= inline_update_limit && data.Length % 4 == 0 && offset % 4 == 0)
        {
            fixed (byte* p = &data.GetPinnableReference())
            {
                vk.CmdUpdateBuffer(batch.Commands, destination.Segment.Buffer,
                    destination.Offset + offset, bytes, p);
            }
            Commit(batch);
            return;
        }

        // Staging copies are sub-allocated by bump allocation within the batch's last chunk, so many
        // transfers in one batch share a chunk.
        StagingChunk? chunk = batch.Staging.Count > 0 ? batch.Staging[^1] : null;
        // A new chunk is rented when the batch has none or the transfer does not fit after the
        // last chunk's current offset. A request larger than the pooled chunk size gets a chunk of
        // its own size.
        if (chunk is null || chunk.Offset + bytes > chunk.Size)
        {
            chunk = RentStaging(bytes);
            batch.Staging.Add(chunk);
        }

        ulong staging_offset = chunk.Offset;
        // Example: with the offset at 0 and 10 bytes staged, the next transfer starts at 16.
        chunk.Offset = MemoryAllocator.RoundUp(chunk.Offset + bytes, staging_alignment);

        // The batch's staged bytes drive the 256 MB cut in Commit, which limits how many staging
        // chunks one unfinished batch can hold.
        batch.StagedBytes += bytes;
        // Staging chunks stay mapped until they are destroyed, so the written data stays valid until the
        // recorded copy has executed.
        fixed (byte* source = &data.GetPinnableReference())
        {
            System.Buffer.MemoryCopy(source, chunk.Mapped + staging_offset, bytes, bytes);
        }

        BufferCopy region = new(staging_offset, destination.Offset + offset, bytes);
        vk.CmdCopyBuffer(batch.Commands, chunk.Buffer, destination.Segment.Buffer, 1, &region);
        Commit(batch);
    }

    /// <summary>
    /// Copies tensor storage to the host. Recorded as a copy into a staging chunk plus a host-read barrier; the
    /// stream is then synchronized and the staged data copied out.
    /// </summary>
    public void Download(MemoryBlock source, ulong offset, Span<byte> data)
    {
        if (data.IsEmpty)
        {
            return;
        }

        ulong bytes = (ulong)data.Length;
        // This chunk is not attached to the batch; the finally block returns it only after
        // Synchronize has waited, or when recording throws.
        StagingChunk chunk = RentStaging(bytes);
        try
        {
            Batch batch = Recording();
            Hazard(batch, stackalloc Access[] { new(source.Id, false) });

            // The data is copied to offset 0 of a chunk rented just for this download, so the host
            // reads start at Mapped.
            BufferCopy region = new(source.Offset + offset, 0, bytes);
            vk.CmdCopyBuffer(batch.Commands, source.Segment.Buffer, chunk.Buffer, 1, &region);

            MemoryBarrier barrier = new()
            {
                SType = StructureType.MemoryBarrier,
                SrcAccessMask = AccessFlags.TransferWriteBit,
                DstAccessMask = AccessFlags.HostReadBit
            };
            vk.CmdPipelineBarrier(batch.Commands, PipelineStageFlags.TransferBit,
                PipelineStageFlags.HostBit, DependencyFlags.None, 1, &barrier, 0, null, 0, null);
            Commit(batch);
            // The host copy below may read the chunk only after the GPU has executed the copy and
            // the host-read barrier.
            Synchronize();

            fixed (byte* destination = &data.GetPinnableReference())
            {
                System.Buffer.MemoryCopy(chunk.Mapped, destination, bytes, bytes);
            }
        }
        finally
        {
            ReturnStaging(chunk);
        }
    }

    StagingChunk RentStaging(ulong bytes)
    {
        // Only requests that fit a pooled chunk may reuse one; a larger request always gets a
        // fresh chunk of exactly its size.
        if (bytes <= staging_chunk_bytes && free_staging.Count > 0)
        {
            return free_staging.Pop();
        }

        ulong size = Math.Max(bytes, staging_chunk_bytes);
        BufferCreateInfo create_buffer = new()
        {
            SType = StructureType.BufferCreateInfo, Size = size,
            Usage = BufferUsageFlags.TransferSrcBit | BufferUsageFlags.TransferDstBit,
            SharingMode = SharingMode.Exclusive
        };
        StagingChunk chunk = new() { Size = size };
        Check(vk.CreateBuffer(context.Device, &create_buffer, null, out chunk.Buffer), "vkCreateBuffer (staging)");

        MemoryRequirements reqs;
        vk.GetBufferMemoryRequirements(context.Device, chunk.Buffer, out reqs);
        MemoryAllocateInfo allocate = new()
        {
            SType = StructureType.MemoryAllocateInfo, AllocationSize = reqs.Size, MemoryTypeIndex = staging_type
        };
        Check(vk.AllocateMemory(context.Device, &allocate, null, out chunk.Memory), "vkAllocateMemory (staging)");
        vk.BindBufferMemory(context.Device, chunk.Buffer, chunk.Memory, 0);

        void* mapped;
        Check(vk.MapMemory(context.Device, chunk.Memory, 0, size, 0, &mapped), "vkMapMemory");
        chunk.Mapped = (byte*)mapped;
        all_staging.Add(chunk);
        return chunk;
    }

    void ReturnStaging(StagingChunk chunk)
    {
        chunk.Offset = 0;
        // Oversized chunks are unmapped and freed here - pooled ones stay mapped rather than
        // paying a map/unmap round trip for every transfer.
        if (chunk.Size <= staging_chunk_bytes)
        {
            free_staging.Push(chunk);
            return;
        }
        all_staging.Remove(chunk);
        DestroyStaging(chunk);
    }

    void DestroyStaging(StagingChunk chunk)
    {
        vk.UnmapMemory(context.Device, chunk.Memory);
        vk.DestroyBuffer(context.Device, chunk.Buffer, null);
        vk.FreeMemory(context.Device, chunk.Memory, null);
    }

    /// <summary>
    /// Synchronizes, waits for the device to go idle and releases the stream's Vulkan resources.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        Synchronize();
        // The device must be idle before fences, staging memory and the pool are destroyed.
        vk.DeviceWaitIdle(context.Device);
        // The flag is set only after Synchronize, because Synchronize returns at once when the
        // stream is disposed.
        disposed = true;

        foreach (StagingChunk chunk in all_staging)
        {
            DestroyStaging(chunk);
        }
        foreach (Batch batch in all_batches)
        {
            vk.DestroyFence(context.Device, batch.Fence, null);
        }
        vk.DestroyCommandPool(context.Device, command_pool, null);
        allocator.Dispose();
    }
}
