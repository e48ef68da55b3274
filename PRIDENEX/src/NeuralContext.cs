namespace PRIDENEX;
using System;
using System.Linq;
using System.Collections.Generic;
using Silk.NET.Vulkan;

/// <summary>A compatible Vulkan compute device, together with the rest of Vulkan required to use it.</summary>
public sealed class NeuralContext: IDisposable
{
    private readonly VulkanContext context;
    private bool disposed;

    internal CommandStream Stream
    {
        get;
    }

    internal VulkanContext Vulkan => context;

    internal KernelCache Kernels
    {
        get;
    }

    public DeviceInfo Info => context.Info;

    public DeviceCapabilities Capabilities => context.Capabilities;


    /// <summary>Initializes Vulkan with the default setup.</summary>
    /// <exception cref="PRIDENEXException">no suitable Vulkan compute device was found</exception>
    public NeuralContext()
        : this(new PRIDENEXSetup())
    {
    }

    /// <summary>Initializes Vulkan with the given setup.</summary>
    /// <exception cref="PRIDENEXException">no suitable Vulkan compute device was found</exception>
    public NeuralContext(PRIDENEXSetup setup)
    {
        context = new VulkanContext(setup);
        try
        {
            // With no budget set, 80% of the device memory is used. The division comes first, so
            // 10 GB gives 8 GB.
            ulong budget = setup.MemoryBudget > 0 ? setup.MemoryBudget : context.Info.MemoryBytes / 10 * 8;
            // The budget is never below 256 MiB.
            Stream = new CommandStream(context, Math.Max(budget, 256UL << 20));
            Kernels = new KernelCache(this, context, setup.KernelCache);
        }
        catch
        {
            Stream?.Dispose();
            context.Dispose();
            throw;
        }
    } // NeuralContext

    /// <summary>Enumerates the compatible Vulkan compute devices.</summary>
    public static IReadOnlyList<DeviceInfo> Devices()
    {
        return VulkanContext.ListDevices();
    }

    /// <summary>Waits for all commands queued to the device by this context to finish, and reclaims the memory they used.</summary>
    public void Synchronize()
    {
        Stream.Synchronize();
    }

    /// <summary>The device memory in use by buffers, in bytes.</summary>
    public ulong UsedBytes => Stream.Allocator.UsedBytes;

    /// <summary>The device memory limit, in bytes.</summary>
    public ulong MemoryLimit => Stream.Limit();

    /// <summary>Synchronizes with the device, reclaims all cached memory, and releases unused memory segments.</summary>
    public void ClearCache()
    {
        // Collecting and running pending finalizers first returns the blocks of buffers nobody
        // disposed, so the trim can also free their segments.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        Stream.TrimCache();
    }

    /// <summary>The compiled and cached kernel.</summary>
    public Kernel Kernel(string key, string name, Func<string> source, uint subgroup_size = 0)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        return Kernels.Get(key, name, source, subgroup_size);
    } // Kernel

    /// <summary>Allocates a buffer of memory on the GPU.</summary>
    public DeviceBuffer AllocateBuffer(long bytes)
    {
        return new DeviceBuffer(Stream, bytes);
    }

    /// <summary>Dispatches a cached pipeline, recording every buffer accessed, so that at some point the memory can be reused.</summary>
    internal void Dispatch(Kernel kernel, uint groups_x, uint groups_y, uint groups_z, ArgPack pack)
    {
        // All arguments go in push constants, so a pack larger than the device limit is refused
        // before anything is recorded.
        if (pack.Size > context.PushBytes)
        {
            throw new PRIDENEXException($"Kernel '{kernel.Name}': arguments ({pack.Size} B) exceed the push constant limit ({context.PushBytes} B)");
        }
        Stream.Dispatch(kernel, groups_x, groups_y, groups_z, pack.Data, pack.Accesses);
    } // Dispatch

    /// <summary>Converts a tensor which references device memory, writing dense row-major elements.</summary>
    internal void Convert(Tensor source, Tensor target, Tensor row_scale)
    {
        if (target.DType is not DType.Float32 and not DType.Float16 and not DType.BFloat16)
        {
            throw new PRIDENEXException($"Conversion to {target.DType} is not supported, quantized formats need their own kernels");
        }
        if (DTypes.Size(target.DType) == 2 && !Capabilities.Storage16Bit)
        {
            throw new PRIDENEXException($"{Info.Name}: 16-bit tensors are not supported (missing storageBuffer16BitAccess / shaderInt16)");
        }
        // The scale needs one float per row: its length times the last dimension must equal the
        // source length.
        if (row_scale != null &&
            (row_scale.DType != DType.Float32 ||
             !(source.Rank >= 1 && row_scale.Length * source.Shape[^1] == source.Length)))
        {
            throw new PRIDENEXException($"Row scale {DTypes.Text(row_scale.Shape)} {row_scale.DType} does not match {DTypes.Text(source.Shape)}");
        }

        bool scaled = row_scale != null;
        string load = source.DType switch
        {
            DType.Float32  => "Floats(p.x).v[i]",
            DType.Float16  => "pridenex_load_f16(Halfs(p.x), i)",
            DType.BFloat16 => "pridenex_load_bf16(Bf16s(p.x), i)",
            DType.Int32    => "float(Ints(p.x).v[i])",
            DType.Int8     => "float(pridenex_load_i8(Int8s(p.x), i))",
            DType.UInt8    => "float(pridenex_load_u8(Uint8s(p.x), i))",
            _              => "pridenex_from_e4m3(pridenex_load_u8(Uint8s(p.x), i))",
        };
        string store = target.DType switch
        {
            DType.Float32 => "Floats(p.y).v[i] = value;",
            DType.Float16 => Capabilities.Float16
                ? "Halfs(p.y).v[i] = float16_t(value);"
                : "Bf16s(p.y).v[i] = uint16_t(packHalf2x16(vec2(value, 0.0)) & 0xffffu);",
            _             => "Bf16s(p.y).v[i] = pridenex_to_bf16(value);",
        };

        // The cache key holds both types and whether scaling is used, because each of these
        // changes the generated shader source.
        Kernel kernel = Kernel($"convert|{source.DType}|{target.DType}|{scaled}", "pridenex_convert", () => $$"""
layout(local_size_x = 256) in;
layout(push_constant) uniform Args { uvec2 x; uvec2 y; Floats s; uint n; uint row; } p;

void main()
{
    GRID_LOOP(i, p.n)
    {
        float value = {{load}}{{(scaled ? " * p.s.v[i / p.row]" : "")}};
        {{store}}
    }
}

""");
        uint count = checked((uint)source.Length);
        // One group covers 256 elements, and the count is clamped to 1..65535 groups. GRID_LOOP
        // has to step over any elements past the clamp.
        uint gx = Math.Clamp((count + 255) / 256, 1u, 65535u);
        kernel.Launch(gx, 1, 1, [
            KernelArg.Read(source), KernelArg.Write(target), KernelArg.Read(row_scale ?? source),
            count, (uint)Math.Max(1, source.Rank > 0 ? source.Shape[^1] : 1)]);
    } // Convert

    /// <inheritdoc />
    public override string ToString()
    {
        return $"NeuralContext ({Info})";
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        // Waits for queued work first, so no kernels, buffers or device objects are destroyed
        // while the device is still using them.
        Stream.Synchronize();
        disposed = true;
        Kernels.Dispose();
        Stream.Dispose();
        context.Dispose();
    }
} // NeuralContext
