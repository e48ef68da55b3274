using Silk.NET.Core.Native;
using Silk.NET.Shaderc;
using System.Security.Cryptography;
using System.Text;

namespace PRIDENEX;

/// <summary>
/// GLSL to SPIR-V via shaderc's C API. The shaderc library is looked up in the runtime's native search directories and
/// the application directory; when it is not found there, the default loader is used.
/// </summary>
internal static class ShaderCompiler {
    /// <summary>Where the SPIR-V cache is kept.</summary>
    public static readonly string CacheDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PRIDENEX", "spirv");

    private static readonly Lazy<Shaderc> shaderc = new(Load);
    private static readonly Lock sync = new();
    private static readonly bool optimize = Environment.GetEnvironmentVariable("PRIDENEX_SPIRV_OPT") == "1";
    private static unsafe Compiler* compiler;

    private static Shaderc Load() {
        string library = OperatingSystem.IsWindows() ? "shaderc_shared.dll"
            : OperatingSystem.IsMacOS() ? "libshaderc_shared.dylib"
            : "libshaderc_shared.so";
        string[] directories = (AppContext.GetData("NATIVE_DLL_SEARCH_DIRECTORIES") as string ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
        // The application directory is tried last, after the runtime's native search directories.
        string found = directories.Append(AppContext.BaseDirectory)
            .Select(directory => Path.Combine(directory, library))
            .FirstOrDefault(File.Exists);
        // When no file is found, Shaderc.GetApi falls back to the default native library
        // resolution.
        return found == null ? Shaderc.GetApi() : new(Shaderc.CreateDefaultContext([found]));
    }

    /// <summary>
    /// Compiles GLSL compute-stage source to SPIR-V, serving from and filling the cache. Cache files are named by a
    /// content hash, so a changed shader, target or optimizer setting all compile under a fresh name and the stale one
    /// is simply never read again. A missing or unwritable cache is not an error - compilation still succeeds.
    /// </summary>
    public static byte[] Compile(string name, string source, bool vulkan13, bool use_cache) {
        // The key covers the target version, the optimizer flag and the source but not the name,
        // so two kernels with identical source share one cache file. It is 24 hex characters, the
        // first 96 bits of the digest.
        string key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{vulkan13}|{optimize}|{source}"))).Substring(0, 24);
        string path = Path.Combine(CacheDirectory, key + ".spv");
        if (use_cache && File.Exists(path))
            try { return File.ReadAllBytes(path); } catch (IOException) { }
        byte[] spirv = CompileGlsl(name, source, vulkan13);
        if (use_cache)
            try { Directory.CreateDirectory(CacheDirectory); File.WriteAllBytes(path, spirv); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        return spirv;
    }

    /// <summary>Compiles one GLSL source to SPIR-V, naming shaderc after the kernel and emitting the numbered source on failure.</summary>
    /// <param name="vulkan13">Target Vulkan 1.3 instead of Vulkan 1.2.</param>
    private static unsafe byte[] CompileGlsl(string name, string source, bool vulkan13) {
        // The lock serializes every use of the shared native compiler, including its one-time
        // creation.
        using var _ = sync.EnterScope();

        Shaderc shaderc = PRIDENEX.ShaderCompiler.shaderc.Value;
        // The compiler is created once and kept for the life of the process; options and results
        // are released on each call.
        if (compiler == null) compiler = shaderc.CompilerInitialize();
        CompileOptions* options = shaderc.CompileOptionsInitialize();
        shaderc.CompileOptionsSetTargetEnv(options, TargetEnv.Vulkan, vulkan13 ? (uint) EnvVersion.Vulkan13 : (uint) EnvVersion.Vulkan12);
        shaderc.CompileOptionsSetOptimizationLevel(options, optimize ? OptimizationLevel.Performance : OptimizationLevel.Zero);
        byte[] text = Encoding.UTF8.GetBytes(source);
        IntPtr pname = SilkMarshal.StringToPtr(name + ".comp");
        IntPtr pentry = SilkMarshal.StringToPtr("main");
        CompilationResult* result;
        // The source length is passed explicitly, so the UTF-8 bytes need no null terminator.
        fixed (byte* pointer = text) result = shaderc.CompileIntoSpv(compiler, pointer, (nuint) text.Length, ShaderKind.ComputeShader, (byte*) pname, (byte*) pentry, options);
        // The try covers the status check as well, so the result, the options and both native
        // strings are freed even when compilation fails.
        try {
            if (shaderc.ResultGetCompilationStatus(result) != CompilationStatus.Success)
                throw new PRIDENEXException($"Kernel '{name}' failed to compile:\n{shaderc.ResultGetErrorMessageS(result)}\n--- source ---\n{Numbered(source)}");
            ReadOnlySpan<byte> bytes = new((void*) shaderc.ResultGetBytes(result), (int) shaderc.ResultGetLength(result));
            return bytes.ToArray();
        } finally {
            shaderc.ResultRelease(result);
            shaderc.CompileOptionsRelease(options);
            SilkMarshal.Free(pname);
            SilkMarshal.Free(pentry);
        }
    }

    /// <summary>
    /// Lines are numbered from 1 so they match the line numbers in shaderc's error messages.
    /// </summary>
    private static string Numbered(string source) => string.Join('\n',
        source.Split('\n').Select((line, i) => $"{i + 1,4}: {line}"));
}
