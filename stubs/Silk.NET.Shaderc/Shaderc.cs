// Stand-in for the Silk.NET.Shaderc package (not served on NuGet): only the members PRIDENEX.ShaderCompiler calls,
// each bound to the C function of the same name in shaderc's library through Silk's native context.
using Silk.NET.Core.Contexts;
using Silk.NET.Core.Native;

namespace Silk.NET.Shaderc;

public struct Compiler;
public struct CompileOptions;
public struct CompilationResult;

/// <summary>
/// Only Vulkan is declared here; shaderc's target environments also include OpenGL.
/// </summary>
public enum TargetEnv { Vulkan = 0 }

/// <summary>
/// Each version puts the major number at bit 22 and the minor at bit 12, so Vulkan12 is 4194304 +
/// 8192 = 4202496; shaderc also defines Vulkan 1.0 and 1.1, which this stub lacks.
/// </summary>
public enum EnvVersion : uint { Vulkan12 = 1u << 22 | 2u << 12, Vulkan13 = 1u << 22 | 3u << 12 }

/// <summary>
/// Shaderc's size level, value 1, is missing from this stub.
/// </summary>
public enum OptimizationLevel { Zero = 0, Performance = 2 }

/// <summary>
/// Compute is the only shader kind here; shaderc also has vertex, fragment and other stages.
/// </summary>
public enum ShaderKind { ComputeShader = 2 }

public enum CompilationStatus { Success = 0 }

public sealed unsafe class Shaderc
{
    private readonly delegate* unmanaged[Cdecl]<Compiler*> compiler_initialize;
    private readonly delegate* unmanaged[Cdecl]<CompileOptions*> compile_options_initialize;
    private readonly delegate* unmanaged[Cdecl]<CompileOptions*, TargetEnv, uint, void> set_target_env;
    private readonly delegate* unmanaged[Cdecl]<CompileOptions*, OptimizationLevel, void> set_optimization_level;
    private readonly delegate* unmanaged[Cdecl]<Compiler*, byte*, nuint, ShaderKind, byte*, byte*, CompileOptions*, CompilationResult*> compile_into_spv;
    private readonly delegate* unmanaged[Cdecl]<CompilationResult*, CompilationStatus> get_status;
    private readonly delegate* unmanaged[Cdecl]<CompilationResult*, byte*> get_error_message;
    private readonly delegate* unmanaged[Cdecl]<CompilationResult*, byte*> get_bytes;
    private readonly delegate* unmanaged[Cdecl]<CompilationResult*, nuint> get_length;
    private readonly delegate* unmanaged[Cdecl]<CompilationResult*, void> result_release;
    private readonly delegate* unmanaged[Cdecl]<CompileOptions*, void> options_release;

    public Shaderc(INativeContext context)
    {
        nint Get(string name) => context.GetProcAddress(name) is var address and not 0 ? address
            : throw new EntryPointNotFoundException($"shaderc has no {name}");
        compiler_initialize = (delegate* unmanaged[Cdecl]<Compiler*>)Get("shaderc_compiler_initialize");
        compile_options_initialize = (delegate* unmanaged[Cdecl]<CompileOptions*>)Get("shaderc_compile_options_initialize");
        set_target_env = (delegate* unmanaged[Cdecl]<CompileOptions*, TargetEnv, uint, void>)Get("shaderc_compile_options_set_target_env");
        set_optimization_level = (delegate* unmanaged[Cdecl]<CompileOptions*, OptimizationLevel, void>)Get("shaderc_compile_options_set_optimization_level");
        compile_into_spv = (delegate* unmanaged[Cdecl]<Compiler*, byte*, nuint, ShaderKind, byte*, byte*, CompileOptions*, CompilationResult*>)Get("shaderc_compile_into_spv");
        get_status = (delegate* unmanaged[Cdecl]<CompilationResult*, CompilationStatus>)Get("shaderc_result_get_compilation_status");
        get_error_message = (delegate* unmanaged[Cdecl]<CompilationResult*, byte*>)Get("shaderc_result_get_error_message");
        get_bytes = (delegate* unmanaged[Cdecl]<CompilationResult*, byte*>)Get("shaderc_result_get_bytes");
        get_length = (delegate* unmanaged[Cdecl]<CompilationResult*, nuint>)Get("shaderc_result_get_length");
        result_release = (delegate* unmanaged[Cdecl]<CompilationResult*, void>)Get("shaderc_result_release");
        options_release = (delegate* unmanaged[Cdecl]<CompileOptions*, void>)Get("shaderc_compile_options_release");
    }

    /// <summary>The library's usual names, for when no file was found beside the program.</summary>
    public static Shaderc GetApi() => new(CreateDefaultContext(["libshaderc_shared.so", "libshaderc_shared.dylib", "shaderc_shared.dll", "libshaderc.so.1"]));

    public static INativeContext CreateDefaultContext(string[] names) => new DefaultNativeContext(names);

    public Compiler* CompilerInitialize() => compiler_initialize();
    public CompileOptions* CompileOptionsInitialize() => compile_options_initialize();
    public void CompileOptionsSetTargetEnv(CompileOptions* options, TargetEnv target, uint version) => set_target_env(options, target, version);
    public void CompileOptionsSetOptimizationLevel(CompileOptions* options, OptimizationLevel level) => set_optimization_level(options, level);
    public CompilationResult* CompileIntoSpv(Compiler* compiler, byte* source, nuint size, ShaderKind kind, byte* file, byte* entry, CompileOptions* options)
        => compile_into_spv(compiler, source, size, kind, file, entry, options);
    public CompilationStatus ResultGetCompilationStatus(CompilationResult* result) => get_status(result);
    public string? ResultGetErrorMessageS(CompilationResult* result) => SilkMarshal.PtrToString((nint)get_error_message(result));
    public byte* ResultGetBytes(CompilationResult* result) => get_bytes(result);
    public nuint ResultGetLength(CompilationResult* result) => get_length(result);
    public void ResultRelease(CompilationResult* result) => result_release(result);
    public void CompileOptionsRelease(CompileOptions* options) => options_release(options);
}
