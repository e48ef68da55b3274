using Silk.NET.Core.Native;
using Silk.NET.Vulkan;

namespace PRIDENEX;

internal sealed partial class KernelCache
{
    /// <summary>Prelude and body to SPIR-V, then one compute pipeline in the shared layout and cache.</summary>
    private unsafe Kernel Compile(string name, string source, uint subgroup_size)
    {
        // The full text goes to the compiler, since its disk cache is keyed by the source alone and
        // the prelude differs between devices.
        string full = HoistExtensions(Prelude, source);
        byte[] spirv = ShaderCompiler.Compile(name, full, context.Vulkan13, disk_cache);
        Vk api = context.Api;
        ShaderModule module;
        fixed (byte* code = spirv)
        {
            var module_info = new ShaderModuleCreateInfo { SType = StructureType.ShaderModuleCreateInfo, CodeSize = (nuint)spirv.Length, PCode = (uint*)code };
            VulkanContext.Check(api.CreateShaderModule(context.Device, &module_info, null, out module), "vkCreateShaderModule");
        }
        // The entry name must match the GLSL main. It is freed in finally together with the
        // module.
        var entry = SilkMarshal.StringToPtr("main");
        try
        {
            DeviceCapabilities capabilities = context.Capabilities;
            // A size is only requested when one was asked for (0 means none), the device supports
            // size control, and the size is within its range. Otherwise the driver chooses.
            bool lock_size = subgroup_size != 0 && capabilities.SubgroupSizeLocked
                && subgroup_size >= capabilities.MinSubgroupSize && subgroup_size <= capabilities.MaxSubgroupSize;
            var required = new PipelineShaderStageRequiredSubgroupSizeCreateInfo { SType = StructureType.PipelineShaderStageRequiredSubgroupSizeCreateInfo, RequiredSubgroupSize = subgroup_size };
            // Full subgroups are only required along with a locked size, and only when the device
            // enabled that feature.
            var stage = new PipelineShaderStageCreateInfo {
                SType = StructureType.PipelineShaderStageCreateInfo,
                PNext = lock_size ? &required : null,
                Flags = lock_size && capabilities.FullSubgroups ? PipelineShaderStageCreateFlags.RequireFullSubgroupsBit : 0,
                Stage = ShaderStageFlags.ComputeBit,
                Module = module,
                PName = (byte*)entry,
            };
            var info = new ComputePipelineCreateInfo { SType = StructureType.ComputePipelineCreateInfo, Stage = stage, Layout = context.PipelineLayout };
            Pipeline pipeline;
            VulkanContext.Check(api.CreateComputePipelines(context.Device, context.PipelineCache, 1, &info, null, &pipeline), $"vkCreateComputePipelines ({name})");
            // The workgroup size is read from the source's layout, so launches know the threads
            // per group.
            var (x, y, z) = LocalSize(source);
            var kernel = new Kernel(device, name, pipeline, x, y, z);
            created.Add(kernel);
            return kernel;
        }
        finally
        {
            // The module is only needed while the pipeline is created. It is destroyed on success
            // and on failure alike.
            api.DestroyShaderModule(context.Device, module, null);
            SilkMarshal.Free(entry);
        }
    }
}
