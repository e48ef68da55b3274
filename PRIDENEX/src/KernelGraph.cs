/*
 * Records a sequence of compute dispatches into one Vulkan command buffer and replays that buffer
 * on every Run. Input and Output create host-mapped staging buffers. These are copied into or out
 * of tensor memory around the dispatches. Launch stores each dispatch's packed push-constant bytes
 * and buffer accesses as a Step. The first Run calls Record, which turns inputs, steps and outputs
 * into commands and places barriers only where accesses conflict; after that, Input, Output and
 * Launch throw. Run submits and blocks on a fence, then optionally passes per-dispatch GPU times
 * to Profiler.
 */
using Silk.NET.Vulkan;

namespace PRIDENEX;

/// <summary>Ein aufgezeichnetes GPU-Programm, das beliebig oft wiederholt werden kann.
/// Datenfluss (Eingaben, Ausgaben, Reihenfolge) wird aus den Zugriffen der Kernel abgeleitet:
/// unabhängige Kernel laufen ohne Barriere hintereinander, Abhängigkeiten erhalten eine
/// Speicherbarriere.</summary>
public sealed unsafe class KernelGraph : IDisposable
{
    /// <summary>
    /// Holds the tensors and whatever each KernelArg.KeepAlive adds, so the recorded commands'
    /// buffers stay referenced until Dispose clears the list.
    /// </summary>
    readonly List<object> keep = new();

    /// <summary>Ein eigener Eingabe- oder Ausgabebereich: host-sichtbar gemappt, eigener Puffer.
    /// Eingaben bleiben gemappt, damit sich der naechste Eintrag ohne Neuaufzeichnung
    /// schreiben laesst.</summary>
    public sealed class Region
    {
        internal byte* Mapped;
        internal Silk.NET.Vulkan.Buffer Buffer;
        internal DeviceMemory Memory;
        public long Bytes { get; internal init; }
        /// <summary>
        /// The checked cast throws OverflowException for regions of 2 GiB or more, because a Span
        /// length is an int.
        /// </summary>
        public Span<byte> Data => new(Mapped, checked((int)Bytes));
        public Span<T> As<T>() where T : unmanaged => System.Runtime.InteropServices.MemoryMarshal.Cast<byte, T>(Data);
    }

    /// <summary>
    /// Push is a copy of the ArgPack bytes, and Accesses feeds the hazard check in Record.
    /// </summary>
    readonly record struct Step(Kernel Kernel, uint X, uint Y, uint Z, byte[] Push, Access[] Accesses);

    /// <summary>
    /// Offset is the tensor's ByteOffset, which is added to the block's own Offset when the copy is
    /// recorded.
    /// </summary>
    readonly List<(Region Source, MemoryBlock Target, ulong Offset)> inputs = new();
    readonly List<(Region Target, MemoryBlock Source, ulong Offset)> outputs = new();
    readonly List<Step> steps = new();
    readonly NeuralContext device;
    readonly VulkanContext context;
    readonly CommandPool pool;
    readonly CommandBuffer commands;
    readonly Fence fence;
    QueryPool timestamps;
    /// <summary>
    /// profiled is decided once, inside Record, so changing Profile after the first Run has no
    /// effect on later runs.
    /// </summary>
    bool recorded, disposed, profiled;

    /// <summary>Anzahl der aufgezeichneten Dispatches.</summary>
    public int DispatchCount => steps.Count;

    /// <summary>Misst jeden Dispatch der nächsten Ausführung mit einer GPU-Zeitmarke (profiliert in den Profiler).</summary>
    public bool Profile { get; set; }

    /// <summary>Anzahl der bei der Aufzeichnung gesetzten Speicherbarrieren.</summary>
    public int BarrierCount { get; private set; }

    public KernelGraph(NeuralContext device)
    {
        this.device = device;
        context = device.Vulkan;
        Vk api = context.Api;
        CommandPoolCreateInfo pool_create = new() { SType = StructureType.CommandPoolCreateInfo, QueueFamilyIndex = context.QueueFamily };
        VulkanContext.Check(api.CreateCommandPool(context.Device, &pool_create, null, out pool), "vkCreateCommandPool (graph)");
        CommandBufferAllocateInfo allocate = new()
        {
            SType = StructureType.CommandBufferAllocateInfo, CommandPool = pool,
            Level = CommandBufferLevel.Primary, CommandBufferCount = 1
        };
        CommandBuffer buffer;
        VulkanContext.Check(api.AllocateCommandBuffers(context.Device, &allocate, &buffer), "vkAllocateCommandBuffers (graph)");
        commands = buffer;
        // No flags are set, so the fence starts unsignaled and the first wait in Run blocks until
        // the GPU finishes.
        FenceCreateInfo fence_create = new() { SType = StructureType.FenceCreateInfo };
        VulkanContext.Check(api.CreateFence(context.Device, &fence_create, null, out fence), "vkCreateFence (graph)");
    }

    /// <summary>
    /// The buffer size is raised to at least 4 bytes, since Vulkan rejects zero-sized buffers.
    /// Bytes keeps the requested size, so Data spans exactly the tensor. The memory is mapped once
    /// here and stays mapped until Dispose.
    /// </summary>
    Region Host(long bytes)
    {
        Vk api = context.Api;
        BufferCreateInfo create = new()
        {
            SType = StructureType.BufferCreateInfo, Size = (ulong)Math.Max(bytes, 4L),
            Usage = BufferUsageFlags.TransferSrcBit | BufferUsageFlags.TransferDstBit, SharingMode = SharingMode.Exclusive
        };
        Silk.NET.Vulkan.Buffer buffer;
        VulkanContext.Check(api.CreateBuffer(context.Device, &create, null, &buffer), "vkCreateBuffer (graph host)");
        api.GetBufferMemoryRequirements(context.Device, buffer, out MemoryRequirements requirements);
        // Cached host memory is preferred, which speeds host reads of outputs; uint.MaxValue means
        // no such type, so the next line retries without the cached bit.
        uint type = context.MemoryType(requirements.MemoryTypeBits,
            MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit | MemoryPropertyFlags.HostCachedBit);
        if (type == uint.MaxValue)
            type = context.MemoryType(requirements.MemoryTypeBits, MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit);
        MemoryAllocateInfo allocate = new()
        {
            SType = StructureType.MemoryAllocateInfo, AllocationSize = requirements.Size, MemoryTypeIndex = type
        };
        DeviceMemory memory;
        VulkanContext.Check(api.AllocateMemory(context.Device, &allocate, null, &memory), "vkAllocateMemory (graph host)");
        api.BindBufferMemory(context.Device, buffer, memory, 0);
        void* mapped;
        VulkanContext.Check(api.MapMemory(context.Device, memory, 0, Vk.WholeSize, 0, &mapped), "vkMapMemory (graph host)");
        return new Region { Mapped = (byte*)mapped, Buffer = buffer, Memory = memory, Bytes = bytes };
    }

    void Mutable()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (recorded)
            throw new PRIDENEXException("KernelGraph: the graph has already run, it can no longer be changed");
    }

    /// <summary>Eingabe: die Daten werden vor jeder Ausführung mit vkCmdCopyBuffer in den Tensor
    /// kopiert. Der Bereich bleibt bis Dispose gültig.</summary>
    public Region Input(Tensor target)
    {
        Mutable();
        keep.Add(target);
        Region region = Host(target.Bytes);
        inputs.Add((region, target.Buffer.Block, (ulong)target.ByteOffset));
        return region;
    }

    /// <summary>Ausgabe: einmal pro Ausführung zurückgeschrieben, nach Abschluss der Ausführung lesbar.</summary>
    public Region Output(Tensor source)
    {
        Mutable();
        keep.Add(source);
        Region region = Host(source.Bytes);
        outputs.Add((region, source.Buffer.Block, (ulong)source.ByteOffset));
        return region;
    }

    /// <summary>Zeichnet den Dispatch eines kompilierten Kernels auf (gleiche Argumente wie Kernel.Launch).</summary>
    public void Launch(Kernel kernel, uint groups_x, uint groups_y, uint groups_z, params ReadOnlySpan<KernelArg> args)
    {
        Mutable();
        ArgPack pack = new();
        // Each argument appends its bytes and access entries to the pack and registers the objects
        // it needs kept in keep.
        foreach (KernelArg argument in args)
        {
            argument.WriteTo(pack);
            argument.KeepAlive(keep);
        }
        // The size is checked here, at Launch time, so an oversized argument list fails before
        // anything is recorded.
        if (pack.Size > context.PushBytes)
            throw new PRIDENEXException($"Kernel '{kernel.Name}': arguments ({pack.Size} B) exceed the push constant limit ({context.PushBytes} B)");
        steps.Add(new Step(kernel, groups_x, groups_y, groups_z, pack.Data.ToArray(), pack.Accesses.ToArray()));
    }

    void Record()
    {
        Vk api = context.Api;

        // Issues a global memory barrier (no buffer or image ranges) between two stages and counts
        // it in BarrierCount.
        void Barrier(PipelineStageFlags source_stage, AccessFlags source, PipelineStageFlags target_stage, AccessFlags target)
        {
            MemoryBarrier barrier = new()
            {
                SType = StructureType.MemoryBarrier, SrcAccessMask = source, DstAccessMask = target
            };
            api.CmdPipelineBarrier(commands, source_stage, target_stage, DependencyFlags.None, 1, &barrier, 0, null, 0, null);
            BarrierCount++;
        }

        CommandBufferBeginInfo begin = new() { SType = StructureType.CommandBufferBeginInfo };
        VulkanContext.Check(api.BeginCommandBuffer(commands, &begin), "vkBeginCommandBuffer (graph)");

        // Two queries are used per step: slot index*2 takes the start and index*2+1 the end. For
        // example, 3 steps make 6 queries, and step 2 uses slots 4 and 5.
        profiled = Profile && context.TimestampsSupported && steps.Count > 0;
        if (profiled)
        {
            QueryPoolCreateInfo create = new()
            {
                SType = StructureType.QueryPoolCreateInfo, QueryType = QueryType.Timestamp, QueryCount = (uint)(steps.Count * 2)
            };
            VulkanContext.Check(api.CreateQueryPool(context.Device, &create, null, out timestamps), "vkCreateQueryPool (graph)");
            // The reset is recorded in the command buffer, so it runs again on every replay before
            // the slots are rewritten.
            api.CmdResetQueryPool(commands, timestamps, 0, (uint)(steps.Count * 2));
        }

        foreach ((Region source, MemoryBlock target, ulong offset) in inputs)
        {
            // For example, block offset 1024 and tensor offset 256 make the copy start at byte
            // 1280 of the segment buffer, reading from byte 0 of the region.
            BufferCopy copy = new(0, target.Offset + offset, (ulong)source.Bytes);
            api.CmdCopyBuffer(commands, source.Buffer, target.Segment.Buffer, 1, &copy);
        }
        // A single barrier after all copies makes every transfer write visible to the first
        // dispatch's shader reads and writes.
        if (inputs.Count > 0)
            Barrier(PipelineStageFlags.TransferBit, AccessFlags.TransferWriteBit, PipelineStageFlags.ComputeShaderBit,
                AccessFlags.ShaderReadBit | AccessFlags.ShaderWriteBit);

        // These sets hold the ids accessed since the last barrier. A step conflicts if it touches
        // an id already written (read-after-write or write-after-write) or writes an id already
        // read (write-after-read). Read-after-read needs no barrier. Example: A writes 5 and B
        // reads 7, so no barrier; then C reads 5, so a barrier is placed and both sets are
        // cleared.
        HashSet<long> pending_writes = new();
        HashSet<long> pending_reads = new();
        Pipeline current = default;
        for (int index = 0; index < steps.Count; index++)
        {
            Step step = steps[index];
            bool hazard = false;
            foreach (Access access in step.Accesses)
                if (pending_writes.Contains(access.Id) || (access.Write && pending_reads.Contains(access.Id)))
                    hazard = true;
            if (hazard)
            {
                Barrier(PipelineStageFlags.ComputeShaderBit, AccessFlags.ShaderWriteBit,
                    PipelineStageFlags.ComputeShaderBit, AccessFlags.ShaderReadBit | AccessFlags.ShaderWriteBit);
                pending_writes.Clear();
                pending_reads.Clear();
            }
            // The step's accesses are added only after the decision, so a step never conflicts
            // with itself, and after a barrier the sets hold just this step.
            foreach (Access access in step.Accesses)
                (access.Write ? pending_writes : pending_reads).Add(access.Id);

            // current starts with a zero handle, so the first step always binds; consecutive steps
            // on the same pipeline skip rebinding.
            if (step.Kernel.Pipeline.Handle != current.Handle)
            {
                api.CmdBindPipeline(commands, PipelineBindPoint.Compute, step.Kernel.Pipeline);
                current = step.Kernel.Pipeline;
            }
            // All kernels share context.PipelineLayout and write push constants from offset 0; a
            // step without arguments pushes nothing.
            if (step.Push.Length > 0)
                fixed (byte* push = step.Push)
                    api.CmdPushConstants(commands, context.PipelineLayout, ShaderStageFlags.ComputeBit, 0,
                        (uint)step.Push.Length, push);
            // TopOfPipe before and BottomOfPipe after the dispatch bracket its execution for the
            // timing in ReadTimestamps.
            if (profiled)
                api.CmdWriteTimestamp(commands, PipelineStageFlags.TopOfPipeBit, timestamps, (uint)(index * 2));
            api.CmdDispatch(commands, step.X, step.Y, step.Z);
            if (profiled)
                api.CmdWriteTimestamp(commands, PipelineStageFlags.BottomOfPipeBit, timestamps, (uint)(index * 2 + 1));
        }

        // With outputs, compute writes are made visible to the copies, and the copied data is then
        // made visible to host reads of the mapped regions. Without outputs, a final
        // compute-to-compute barrier orders this graph's writes before later compute work on the
        // queue.
        if (outputs.Count > 0)
        {
            Barrier(PipelineStageFlags.ComputeShaderBit, AccessFlags.ShaderWriteBit,
                PipelineStageFlags.TransferBit, AccessFlags.TransferReadBit);
            foreach ((Region target, MemoryBlock source, ulong offset) in outputs)
            {
                // This copy runs the reverse way from the input copies: from block offset plus
                // tensor offset into byte 0 of the region.
                BufferCopy copy = new(source.Offset + offset, 0, (ulong)target.Bytes);
                api.CmdCopyBuffer(commands, source.Segment.Buffer, target.Buffer, 1, &copy);
            }
            Barrier(PipelineStageFlags.TransferBit, AccessFlags.TransferWriteBit,
                PipelineStageFlags.HostBit, AccessFlags.HostReadBit);
        }
        else
            Barrier(PipelineStageFlags.ComputeShaderBit, AccessFlags.ShaderWriteBit,
                PipelineStageFlags.ComputeShaderBit, AccessFlags.ShaderReadBit | AccessFlags.ShaderWriteBit);

        VulkanContext.Check(api.EndCommandBuffer(commands), "vkEndCommandBuffer (graph)");
        // Setting recorded freezes the graph; later Runs only resubmit the same command buffer.
        recorded = true;
    }

    /// <summary>Führt den Graphen aus - beliebig oft; die Aufzeichnung erfolgt genau einmal.</summary>
    public void Run()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        device.Synchronize();
        if (!recorded)
            Record();

        Vk api = context.Api;
        CommandBuffer buffer = commands;
        SubmitInfo submit = new()
        {
            SType = StructureType.SubmitInfo, CommandBufferCount = 1, PCommandBuffers = &buffer
        };
        // Run blocks: it waits with no timeout and resets the fence for the next submit, so output
        // regions are readable as soon as it returns.
        VulkanContext.Check(api.QueueSubmit(context.Queue, 1, &submit, fence), "vkQueueSubmit (graph)");
        Fence handle = fence;
        VulkanContext.Check(api.WaitForFences(context.Device, 1, &handle, true, ulong.MaxValue), "vkWaitForFences (graph)");
        VulkanContext.Check(api.ResetFences(context.Device, 1, &handle), "vkResetFences (graph)");
        if (profiled)
            ReadTimestamps();
    }

    void ReadTimestamps()
    {
        Vk api = context.Api;
        // Each value is a raw 64-bit tick count, with a stride of 8 bytes. Elapsed ticks times
        // TimestampPeriod (ns per tick) divided by 1e6 gives milliseconds; for example, 2,000,000
        // ticks at a period of 1.0 give 2 ms.
        ulong[] values = new ulong[steps.Count * 2];
        fixed (ulong* target = values)
            api.GetQueryPoolResults(context.Device, timestamps, 0, (uint)values.Length, (nuint)(values.Length * 8),
                target, 8, QueryResultFlags.Result64Bit | QueryResultFlags.ResultWaitBit);
        for (int index = 0; index < steps.Count; index++)
            Profiler.Record(steps[index].Kernel.Name, (double)(values[index * 2 + 1] - values[index * 2]) * context.TimestampPeriod / 1.0e6);
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        // A second Dispose returns at once, which makes the method idempotent.
        if (disposed)
            return;
        disposed = true;
        Vk api = context.Api;
        // Waiting for the device first ensures no submitted replay still uses the buffers, fence
        // or pool when they are destroyed.
        api.DeviceWaitIdle(context.Device);
        // Every Region created by Input or Output is unmapped, destroyed and freed here; the
        // command buffer goes away with its pool.
        foreach (Region region in inputs.Select(i => i.Source).Concat(outputs.Select(o => o.Target)))
        {
            api.UnmapMemory(context.Device, region.Memory);
            api.DestroyBuffer(context.Device, region.Buffer, null);
            api.FreeMemory(context.Device, region.Memory, null);
        }
        if (profiled)
            api.DestroyQueryPool(context.Device, timestamps, null);
        api.DestroyFence(context.Device, fence, null);
        api.DestroyCommandPool(context.Device, pool, null);
        keep.Clear();
    }

    /// <inheritdoc/>
    public override string ToString() =>
        $"KernelGraph({steps.Count} dispatches, {BarrierCount} barriers, {inputs.Count} inputs, {outputs.Count} outputs)";
}
