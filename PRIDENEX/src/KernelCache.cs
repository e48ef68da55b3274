/*
 * Builds one GLSL prelude string from the device capabilities when constructed, then hands out
 * compiled kernels cached by key. The prelude declares the same buffer-reference block names and
 * load helpers whatever the device supports, so shader bodies can call them without knowing
 * whether narrow types are stored natively or packed into 32-bit words. Get compiles a kernel only
 * on a cache miss, and Dispose destroys the pipelines of the kernels held in created and clears
 * both collections.
 */
using System.Text.RegularExpressions;

namespace PRIDENEX;

/// <summary>Compiles, caches and owns the GLSL kernels and their pipelines.
/// The device prelude provides buffer-reference block types and bf16/f16 conversion helpers.</summary>
internal sealed partial class KernelCache : IDisposable
{
    /// <summary>
    /// Cache of compiled kernels by caller key, compared ordinally, so keys differing only in case
    /// are distinct entries.
    /// </summary>
    private readonly Dictionary<string, Kernel> kernels = new(StringComparer.Ordinal);
    /// <summary>
    /// Kernels whose pipelines Dispose destroys; the lookup dictionary is only cleared, not walked.
    /// </summary>
    private readonly List<Kernel> created = [];
    private readonly NeuralContext device;
    private readonly VulkanContext context;
    private readonly bool disk_cache;

    /// <summary>GLSL header for every shader: extensions, feature toggles such as
    /// "#define PRIDENEX_DOT8 1", buffer-reference types and load helpers.</summary>
    public string Prelude { get; }

    public KernelCache(NeuralContext device, VulkanContext context, bool disk_cache)
    {
        this.device = device;
        this.context = context;
        this.disk_cache = disk_cache;
        // Built once here, so the prelude reflects the capabilities as they are at construction.
        Prelude = BuildPrelude(context.Capabilities);
    }

    /// <summary>Extensions and feature toggles. Without 8- or 16-bit storage the
    /// narrow types are declared as 32-bit words and unpacked on load.</summary>
    private static string BuildPrelude(DeviceCapabilities capabilities)
    {
        System.Text.StringBuilder prelude = new("#version 460\r\n" +
            "#extension GL_EXT_buffer_reference : require\r\n" +
            "#extension GL_EXT_buffer_reference2 : require\r\n" +
            "#extension GL_EXT_buffer_reference_uvec2 : require\r\n" +
            "#extension GL_EXT_control_flow_attributes : enable\r\n" +
            "#extension GL_KHR_shader_subgroup_basic : enable\r\n");
        if (capabilities.SubgroupArithmetic)
        {
            prelude.Append("#extension GL_KHR_shader_subgroup_arithmetic : enable\r\n" +
                "#extension GL_KHR_shader_subgroup_shuffle : enable\r\n");
        }

        if (capabilities.Storage16Bit)
        {
            prelude.Append("#extension GL_EXT_shader_16bit_storage : require\r\n" +
                "#extension GL_EXT_shader_explicit_arithmetic_types_int16 : require\r\n");
        }

        if (capabilities.Float16)
        {
            prelude.Append("#extension GL_EXT_shader_explicit_arithmetic_types_float16 : require\r\n");
        }

        if (capabilities.IntegerDotProduct)
        {
            // PRIDENEX_DOT8 is defined only here, so pridenex_dot8 exists only when the device reports
            // integer dot product support. Shaders must guard any use of it with #ifdef.
            prelude.Append("#extension GL_EXT_spirv_intrinsics : require\r\n" +
                "#define PRIDENEX_DOT8 1\r\n");
        }

        if (capabilities.Storage8Bit)
        {
            prelude.Append("#extension GL_EXT_shader_8bit_storage : require\r\n" +
                "#extension GL_EXT_shader_explicit_arithmetic_types_int8 : require\r\n");
        }

        // These blocks and GRID_LOOP are emitted unconditionally; GRID_LOOP strides by the total
        // invocation count, e.g. 4 groups of 64 make each invocation visit i, i+256, i+512 and so
        // on.
        prelude.Append("layout(buffer_reference, std430, buffer_reference_align = 4) buffer Floats { float v[]; };\r\n" +
            "layout(buffer_reference, std430, buffer_reference_align = 16) buffer Floats4 { vec4 v[]; };\r\n" +
            "layout(buffer_reference, std430, buffer_reference_align = 4) buffer Ints { int v[]; };\r\n" +
            "layout(buffer_reference, std430, buffer_reference_align = 4) buffer Uints { uint v[]; };\r\n" +
            "layout(buffer_reference, std430, buffer_reference_align = 16) buffer Uints4 { uvec4 v[]; };\r\n" +
            "\r\n" +
            "#define GRID_LOOP(i, n) for (uint i = gl_GlobalInvocationID.x; i < (n); i += gl_NumWorkGroups.x * gl_WorkGroupSize.x)\r\n" +
            "#ifdef PRIDENEX_DOT8\r\n" +
            "spirv_instruction(extensions = [\"SPV_KHR_integer_dot_product\"], capabilities = [6019, 6018], id = 4450) " +
            "int pridenex_sdot(uint a, uint b, spirv_literal int format);\r\n" +
            "int pridenex_dot8(uint a, uint b) { return pridenex_sdot(a, b, 0); }\r\n" +
            "#endif\r\n");
        if (capabilities.Storage16Bit)
        {
            // bf16 is the upper 16 bits of a float32, so loading shifts left by 16; storing adds
            // 0x7fff plus the lowest kept bit before truncating, which rounds to nearest with ties
            // to even, and NaN is handled separately first.
            prelude.Append("layout(buffer_reference, std430, buffer_reference_align = 2) buffer Bf16s { uint16_t v[]; };\r\n" +
                "float pridenex_from_bf16(uint16_t v) { return uintBitsToFloat(uint(v) << 16); }\r\n" +
                "uint16_t pridenex_to_bf16(float f)\r\n{\r\n    uint b = floatBitsToUint(f);\r\n    " +
                "if (isnan(f)) return uint16_t(0x7fc0);\r\n    b += 0x7fffu + ((b >> 16) & 1u);\r\n    return uint16_t(b >> 16);\r\n}\r\n" +
                "float pridenex_load_bf16(Bf16s b, uint i) { return pridenex_from_bf16(b.v[i]); }\r\n");
        }
        else
        {
            // Packed fallback with two values per word: element i lives in word i>>1, an odd i
            // keeps the high half in place and an even i shifts the low half up, e.g. i=3 reads
            // the high half of word 1.
            prelude.Append("layout(buffer_reference, std430, buffer_reference_align = 4) buffer Bf16s { uint v[]; };\r\n" +
                "float pridenex_load_bf16(Bf16s b, uint i) { uint w = b.v[i >> 1u]; return uintBitsToFloat((i & 1u) != 0u ? w & 0xffff0000u : w << 16); }\r\n");
        }

        if (capabilities.Float16 && capabilities.Storage16Bit)
        {
            prelude.Append("layout(buffer_reference, std430, buffer_reference_align = 2) buffer Halfs { float16_t v[]; };\r\n" +
                "float pridenex_load_f16(Halfs b, uint i) { return float(b.v[i]); }\r\n");
        }
        else
        {
            // unpackHalf2x16 yields both halves of word i>>1 and i&1 selects the one wanted; this
            // path is taken unless both Float16 and Storage16Bit hold.
            prelude.Append("layout(buffer_reference, std430, buffer_reference_align = 4) buffer Halfs { uint v[]; };\r\n" +
                "float pridenex_load_f16(Halfs b, uint i) { return unpackHalf2x16(b.v[i >> 1u])[i & 1u]; }\r\n");
        }

        if (capabilities.Storage8Bit)
        {
            prelude.Append("layout(buffer_reference, std430, buffer_reference_align = 1) buffer Int8s { int8_t v[]; };\r\n" +
                "layout(buffer_reference, std430, buffer_reference_align = 1) buffer Uint8s { uint8_t v[]; };\r\n" +
                "int pridenex_load_i8(Int8s b, uint i) { return int(b.v[i]); }\r\n" +
                "uint pridenex_load_u8(Uint8s b, uint i) { return uint(b.v[i]); }\r\n");
        }
        else
        {
            // Four bytes per word: element i is in word i>>2 at bit offset (i&3)*8, e.g. i=5 reads
            // bits 8..15 of word 1; the signed variant extracts from an int so the byte is
            // sign-extended.
            prelude.Append("layout(buffer_reference, std430, buffer_reference_align = 4) buffer Int8s { uint v[]; };\r\n" +
                "layout(buffer_reference, std430, buffer_reference_align = 4) buffer Uint8s { uint v[]; };\r\n" +
                "int pridenex_load_i8(Int8s b, uint i) { return bitfieldExtract(int(b.v[i >> 2u]), int((i & 3u) * 8u), 8); }\r\n" +
                "uint pridenex_load_u8(Uint8s b, uint i) { return bitfieldExtract(b.v[i >> 2u], int((i & 3u) * 8u), 8); }\r\n");
        }

        // E4M3 (OCP "fp8"/Float8_e4m3fn): subnormals, no infinity, NaN is S.1111.111.
        prelude.Append("float pridenex_from_e4m3(uint b)\r\n" +
            "{\r\n    uint e = (b >> 3u) & 15u, m = b & 7u;\r\n" +
            "    float v = e == 0u ? float(m) * 0.001953125 : uintBitsToFloat(((e + 120u) << 23) | (m << 20));\r\n" +
            "    if (e == 15u && m == 7u) v = uintBitsToFloat(0x7fc00000u);\r\n" +
            "    return (b & 128u) != 0u ? -v : v;\r\n}\r\n\r\n" +
            "uint pridenex_to_e4m3(float f)\r\n" +
            "{\r\n    uint bits = floatBitsToUint(f), sign = (bits >> 24) & 128u, r;\r\n" +
            "    bits &= 0x7fffffffu;\r\n" +
            "    if (bits >= (1087u << 20)) r = 0x7fu;\r\n" +
            "    else if (bits < (121u << 23)) r = floatBitsToUint(uintBitsToFloat(bits) + uintBitsToFloat(141u << 23)) - (141u << 23);\r\n" +
            "    else r = (bits + 0xc407ffffu + ((bits >> 20) & 1u)) >> 20;\r\n" +
            "    return (r & 0xffu) | sign;\r\n}\r\n");
        return prelude.ToString();
    }

    public Kernel Get(string key, string name, Func<string> source, uint subgroup_size)
    {
        // The source delegate runs only on a miss, so callers pay for generating GLSL once per
        // key; a later call with the same key returns the cached kernel even if name or subgroup
        // size differ.
        return kernels.TryGetValue(key, out Kernel? existing) ? existing : kernels[key] = Compile(name, source(), subgroup_size);
    }

    /// <summary>GLSL requires #extension directives before any statement, so the ones
    /// found in the body are hoisted up to just below the prelude's #version line.</summary>
    private static string HoistExtensions(string prelude, string body)
    {
        // Splitting on '\n' leaves any trailing '\r' on each line, and rejoining with '\n'
        // restores the CRLF text as it was.
        string[] lines = body.Split('\n');
        // TrimStart lets indented directives match; a line starting with a comment marker does
        // not.
        string[] extensions = [.. lines.Where(l => l.TrimStart().StartsWith("#extension"))];
        if (extensions.Length == 0)
        {
            // With nothing to hoist the body is appended untouched.
            return prelude + body;
        }

        // Index just past the first newline, which is the end of the "#version 460" line that
        // BuildPrelude always writes first.
        int after_version = prelude.IndexOf('\n') + 1;
        string rest = string.Join('\n', lines.Where(l => !l.TrimStart().StartsWith("#extension")));
        // Hoisted directives land between #version and the prelude's own extensions; the body
        // follows with those lines removed.
        return prelude[..after_version] + string.Join('\n', extensions) + "\n" + prelude[after_version..] + rest;
    }

    /// <summary>The <c>local_size_*</c> the shader hardcodes, so callers can dispatch
    /// in groups rather than one invocation per grid-stride step.</summary>
    private static (uint X, uint Y, uint Z) LocalSize(string source)
    {
        uint Read(string axis)
        {
            // Only the first match per axis is used.
            Match match = Regex.Match(source, $@"local_size_{axis}\s*=\s*(\d+)");
            // An axis the shader does not name counts as 1, e.g. "local_size_x = 256" gives (256,
            // 1, 1); digits too large for uint make uint.Parse throw.
            return match.Success ? uint.Parse(match.Groups[1].Value) : 1;
        }

        return (Read("x"), Read("y"), Read("z"));
    }

    public unsafe void Dispose()
    {
        foreach (Kernel kernel in created)
        {
            // Pipelines must be destroyed on the device that made them, so this uses the stored
            // context.
            context.Api.DestroyPipeline(context.Device, kernel.Pipeline, null);
        }

        // Clearing both collections means a second Dispose destroys nothing again, and any later
        // Get recompiles rather than returning a destroyed pipeline.
        created.Clear();
        kernels.Clear();
    }
}
