using Silk.NET.Vulkan;
namespace PRIDENEX;
/// <summary>
/// A compiled compute kernel. <see cref="Launch(uint, uint, uint, ReadOnlySpan{KernelArg})"/> packs its arguments in
/// the order given and hands them to the device for dispatch.
/// </summary>
/// <remarks>
/// Set PRIDENEX_SPIRV_OPT=1 to run shaderc's optimizer over the compiled output.
/// </remarks>
public sealed class Kernel {
    private readonly NeuralContext device;

    /// <summary>The name of the shader resource this kernel was compiled from.</summary>
    public string Name { get; }
    /// <summary>Workgroup size along the X dimension, taken from the shader's local_size declaration.</summary>
    public uint LocalSizeX { get; }
    /// <summary>Workgroup size along the Y dimension.</summary>
    public uint LocalSizeY { get; }
    /// <summary>Workgroup size along the Z dimension.</summary>
    public uint LocalSizeZ { get; }

    internal Pipeline Pipeline { get; }

    internal Kernel(NeuralContext device, string name, Pipeline pipeline, uint local_x, uint local_y, uint local_z) {
        this.device = device;
        Name = name;
        Pipeline = pipeline;
        LocalSizeX = local_x;
        LocalSizeY = local_y;
        LocalSizeZ = local_z;
    }

    /// <summary>
    /// Dispatches the kernel, packing the arguments into its push constants in the order given.
    /// </summary>
    /// <param name="groups_x">Number of workgroups to dispatch along X.</param>
    /// <param name="groups_y">Number of workgroups to dispatch along Y.</param>
    /// <param name="groups_z">Number of workgroups to dispatch along Z.</param>
    public void Launch(uint groups_x, uint groups_y, uint groups_z, params ReadOnlySpan<KernelArg> args) {
        ArgPack pack = new();
        // Arguments are packed strictly in call order, so their order must match the push constant
        // block declared in the shader.
        foreach (KernelArg argument in args) argument.WriteTo(pack);
        // The pack carries the access list along with the bytes, so the device can see which
        // buffers this dispatch reads or writes.
        device.Dispatch(this, groups_x, groups_y, groups_z, pack);
    }

    public override string ToString() => $"Kernel '{Name}' ({LocalSizeX}x{LocalSizeY}x{LocalSizeZ})";
}
