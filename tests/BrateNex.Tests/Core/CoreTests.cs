/*
 * Runs the PRIDENEX core against a real Vulkan device: listing devices and opening contexts,
 * moving tensors to and from the device and converting their types, compiling, launching and
 * replaying kernels, writing and reading the hmodel container and safetensors, and the sampling
 * and drafting helpers. DeviceFixture gives one NeuralContext that xUnit shares across all tests
 * of a class through IClassFixture and disposes after the last of them. TempFolder gives a test
 * its own directory, removed on dispose. Most checks push known values through the library, read
 * the bytes back and reinterpret them as floats with MemoryMarshal before comparing.
 */
using System.Runtime.InteropServices;
using PRIDENEX;

namespace BrateNex.Tests.Core;

/// <summary>One context on the machine's Vulkan device (lavapipe here) for the tests of a class.</summary>
public sealed class DeviceFixture : IDisposable
{
    /// <summary>
    /// The context lives as long as the fixture, so every test of a class works on the same device
    /// and must dispose the tensors it makes itself.
    /// </summary>
    public NeuralContext Device { get; } = new(new PRIDENEXSetup { KernelCache = false });
    public void Dispose() => Device.Dispose();
}

public sealed class TempFolder : IDisposable
{
    /// <summary>
    /// A fresh directory with a fixed prefix under the system temp path, so tests running in
    /// parallel never share files.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("bratenex-test-").FullName;
    /// <summary>
    /// Only joins the name onto the folder path; nothing is created until a caller writes there.
    /// </summary>
    public string this[string name] => System.IO.Path.Combine(Path, name);
    /// <summary>
    /// Deletion is recursive; an IOException is swallowed so leftover files never fail a test that
    /// passed, while other exceptions still propagate.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
}

/// <summary>
/// The shared context arrives through the primary constructor, and the output helper writes into
/// this test's log.
/// </summary>
public class DeviceTests(DeviceFixture fixture, Xunit.Abstractions.ITestOutputHelper output) : IClassFixture<DeviceFixture>
{
    private NeuralContext Device => fixture.Device;

    [Fact]
    public void ListsDevicesAndOpensAContext()
    {
        var devices = NeuralContext.Devices();
        Assert.NotEmpty(devices);
        // A second context beside the fixture's, chosen by the listed Index, whose reported name
        // must match the listing.
        using var context = new NeuralContext(new PRIDENEXSetup { DeviceIndex = devices[0].Index, KernelCache = false });
        Assert.Equal(devices[0].Name, context.Info.Name);
        // The run's log names the device the kernels ran on (llvmpipe, Mesa's lavapipe, on a machine with no GPU).
        output.WriteLine($"Vulkan device: {context.Info}, subgroup {context.Capabilities.SubgroupSize}");
        Assert.True(context.Capabilities.SubgroupSize > 0);
        // An index past the listed devices is refused when the context is built.
        Assert.Throws<PRIDENEXException>(() => new NeuralContext(new PRIDENEXSetup { DeviceIndex = 99 }));
    }

    [Fact]
    public void UploadsDownloadsAndConverts()
    {
        // Every value has at most three significant bits and a small exponent, so both float16 and
        // bfloat16 hold it exactly and the round trip below can be compared for equality.
        float[] values = [1.5f, -2.25f, 3.0f, 0.125f, -0.5f, 1024f];
        using var source = Tensor.Empty([2, 3], DType.Float32, Device);
        source.Upload(MemoryMarshal.AsBytes(values.AsSpan()));
        Assert.Equal(values, MemoryMarshal.Cast<byte, float>(source.ToBytes()).ToArray());
        foreach (var narrow in (DType[])[DType.Float16, DType.BFloat16])
        {
            using var half = source.To(narrow);
            using var back = half.To(DType.Float32);
            Assert.Equal(values, MemoryMarshal.Cast<byte, float>(back.ToBytes()).ToArray());
        }
        // Int8 rows with a per-row scale, as quantized weights are stored.
        using var bytes = Tensor.Empty([2, 3], DType.Int8, Device);
        // Read as signed int8, 255 is -1 and 128 is -128, so with scales 0.5 and 2 the rows give
        // [1, 2, -1] × 0.5 = [0.5, 1, -0.5] and [4, -128, 6] × 2 = [8, -256, 12].
        bytes.Upload([1, 2, 255, 4, 128, 6]);
        using var scale = Tensor.Empty([2], DType.Float32, Device);
        scale.Upload(MemoryMarshal.AsBytes(new float[] { 0.5f, 2f }.AsSpan()));
        using var scaled = bytes.To(DType.Float32, scale);
        Assert.Equal([0.5f, 1f, -0.5f, 8f, -256f, 12f], MemoryMarshal.Cast<byte, float>(scaled.ToBytes()).ToArray());
        using var zeros = Tensor.Zeros([1, 5], DType.Float32, Device);
        Assert.All(MemoryMarshal.Cast<byte, float>(zeros.ToBytes()).ToArray(), v => Assert.Equal(0f, v));
        // Taking one row from index 1 along dimension 0 leaves the last three values [0.125, -0.5,
        // 1024].
        using var view = source.Narrow(0, 1, 1);
        Assert.Equal(values[3..], MemoryMarshal.Cast<byte, float>(view.ToBytes()).ToArray());
        // A buffer larger than the device refuses with an error, and the buffer it left half built finalizes quietly.
        Assert.Throws<PRIDENEXException>(() => Device.AllocateBuffer(1L << 50));
        // Forcing a collection and waiting for finalizers runs the half-built buffer's finalizer
        // inside this test, so any failure there shows up here and not in a later test.
        GC.Collect();
        GC.WaitForPendingFinalizers();
    }

    /// <summary>
    /// One workgroup of 64 invocations per row: each invocation sums a strided slice of its row,
    /// subgroupAdd reduces within a subgroup, lane 0 of each subgroup stores its sum in shared
    /// memory, and after the barrier invocation 0 adds the subgroup sums and writes y at the row
    /// index.
    /// </summary>
    private const string sum_rows = """
layout(local_size_x = 64) in;
layout(push_constant) uniform Args { Floats x; Floats y; uint n; } p;
shared float partial[64];
void main()
{
    float value = 0;
    for (uint i = gl_LocalInvocationID.x; i < p.n; i += 64) value += p.x.v[gl_WorkGroupID.x * p.n + i];
    value = subgroupAdd(value);
    if (gl_SubgroupInvocationID == 0) partial[gl_SubgroupID] = value;
    barrier();
    if (gl_LocalInvocationID.x == 0)
    {
        float total = 0;
        for (uint s = 0; s < gl_NumSubgroups; s++) total += partial[s];
        p.y.v[gl_WorkGroupID.x] = total;
    }
}
""";

    [Fact]
    public void CompilesLaunchesAndReplaysKernels()
    {
        // Since 300 = 4 × 64 + 44, invocations 0 to 43 read five elements and 44 to 63 read four,
        // so the strided loop's uneven last pass is exercised.
        const int rows = 4, n = 300;
        // Values 0 to 6 keep every row sum a small integer that float32 adds exactly, so the
        // results can be compared with equality.
        float[] input = [.. Enumerable.Range(0, rows * n).Select(i => (float)(i % 7))];
        float[] expected = [.. Enumerable.Range(0, rows).Select(r => input.Skip(r * n).Take(n).Sum())];
        // LocalSizeX is taken from the layout line of the source, giving 64.
        var kernel = Device.Kernel("test|sum_rows", "test_sum_rows", () => sum_rows);
        Assert.Equal(64u, kernel.LocalSizeX);
        using var x = Tensor.Empty([rows, n], DType.Float32, Device);
        using var y = Tensor.Zeros([rows], DType.Float32, Device);
        x.Upload(MemoryMarshal.AsBytes(input.AsSpan()));
        // A grid of rows × 1 × 1 workgroups is one per row; the arguments follow the push-constant
        // block's order: x, y, then n as uint.
        kernel.Launch(rows, 1, 1, KernelArg.Read(x), KernelArg.Write(y), (uint)n);
        Assert.Equal(expected, MemoryMarshal.Cast<byte, float>(y.ToBytes()).ToArray());

        // The launch is recorded once into the graph; Input and Output give spans on the host that
        // Run reads from and writes to.
        using var graph = new KernelGraph(Device) { Profile = true };
        var feed = graph.Input(x);
        var result = graph.Output(y);
        graph.Launch(kernel, rows, 1, 1, KernelArg.Read(x), KernelArg.Write(y), (uint)n);
        // Clearing first leaves only this graph's timings in the results checked below.
        Profiler.Clear();
        for (int round = 1; round <= 2; round++)
        {
            float[] next = [.. input.Select(v => v * round)];
            // Writing into the input span changes what the recorded launch reads without recording
            // again; round 2 doubles every input, so every row sum doubles.
            next.AsSpan().CopyTo(feed.As<float>());
            graph.Run();
            Assert.Equal(expected.Select(v => v * round), result.As<float>().ToArray());
        }
        // Profiling times the dispatches of the first run with GPU timestamps.
        Assert.True(Profiler.Results().TryGetValue("test_sum_rows", out var figures));
        Assert.True(figures.Count >= 1 && figures.Milliseconds >= 0);
        // Two runs of one recorded launch still count a single dispatch.
        Assert.Equal(1, graph.DispatchCount);
    }

    [Fact]
    public void RefusesABrokenKernelWithItsSource()
    {
        // The error must name the kernel and carry its source after a marker.
        var error = Assert.Throws<PRIDENEXException>(() => Device.Kernel("test|broken", "test_broken", () => "void main() { undefined_call(); }"));
        Assert.Contains("test_broken", error.Message);
        Assert.Contains("--- source ---", error.Message);
    }
}

public class ModelFileTests(DeviceFixture fixture) : IClassFixture<DeviceFixture>
{
    /// <summary>
    /// A tensor description of type F32 that is 4 bytes per float long and writes its raw bytes to
    /// the stream it is given.
    /// </summary>
    private static HTensor Floats(string name, int[] shape, float[] values) =>
        new(name, "F32", shape, values.Length * 4L, stream => stream.Write(MemoryMarshal.AsBytes(values.AsSpan())));

    /// <summary>
    /// Twelve values 0, 0.5, …, 5.5 form a 4 × 3 table whose row r holds 1.5r, 1.5r + 0.5 and 1.5r
    /// + 1.
    /// </summary>
    private static readonly float[] table = [.. Enumerable.Range(0, 12).Select(i => i * 0.5f)];

    private static string WriteModel(TempFolder folder, string name = "tiny.hmodel")
    {
        // A packed container of kind Model with one blob and two tensors in the weights section.
        var writer = new HModelWriter(HModelKind.Model, new HModelInfo { Name = "Tiny", Version = "1" });
        writer.Blob("config.json", "{\"layers\":1}"u8.ToArray());
        writer.Tensors(HModel.Weights, [Floats("embed.weight", [4, 3], table), Floats("norm", [3], [1, 2, 3])]);
        string path = folder[name];
        writer.Save(path);
        return path;
    }

    [Fact]
    public void WritesOpensVerifiesAndUnpacksAModel()
    {
        using var folder = new TempFolder();
        string path = WriteModel(folder);
        var model = HModel.Open(path);
        Assert.True(model.Packed);
        Assert.Equal(HModelKind.Model, model.Kind);
        Assert.Equal("Tiny", model.Info.Name);
        Assert.True(model.Verify());
        Assert.Equal("{\"layers\":1}", System.Text.Encoding.UTF8.GetString(model.Read("config.json")));
        using (var tensors = model.Tensors())
        {
            Assert.Equal([4, 3], tensors["embed.weight"].Shape);
            Assert.Equal(table, MemoryMarshal.Cast<byte, float>(tensors.Bytes("embed.weight")).ToArray());
            using var loaded = tensors.Load("norm", fixture.Device);
            Assert.Equal([1f, 2f, 3f], MemoryMarshal.Cast<byte, float>(loaded.ToBytes()).ToArray());
        }
        // Unpacking gives a folder that opens with Packed false and still has the same description
        // and tensor bytes.
        model.Unpack(folder["unpacked"]);
        var opened = HModel.Open(folder["unpacked"]);
        Assert.False(opened.Packed);
        Assert.Equal("Tiny", opened.Info.Name);
        using var again = opened.Tensors();
        Assert.Equal(table, MemoryMarshal.Cast<byte, float>(again.Bytes("embed.weight")).ToArray());
    }

    [Fact]
    public void SavesAndLoadsSafetensorsAndReadsEmbeddingRows()
    {
        using var folder = new TempFolder();
        using var weights = Tensor.Empty([4, 3], DType.Float32, fixture.Device);
        weights.Upload(MemoryMarshal.AsBytes(table.AsSpan()));
        string path = folder["weights" + SafeTensors.Extension];
        // Metadata entries are saved alongside the tensors; the file's name takes the library's
        // extension.
        SafeTensors.Save(SafeTensors.Describe(new Dictionary<string, Tensor> { ["embed.weight"] = weights }), path, new Dictionary<string, string> { ["format"] = "pt" });
        using (var file = new SafeTensors(path))
        using (var loaded = file.Load("embed.weight", fixture.Device))
            Assert.Equal(table, MemoryMarshal.Cast<byte, float>(loaded.ToBytes()).ToArray());

        // Three floats per row and four rows, matching the saved 4 × 3 table; the swapped sizes
        // below are refused on load.
        using var embedding = new HostEmbedding("embed", 3, 4);
        embedding.Load(path);
        byte[] rows = new byte[2 * 3 * 4];
        // Rows 3 and 1 fill 2 × 3 × 4 = 24 bytes: [4.5, 5, 5.5] then [1.5, 2, 2.5].
        embedding.ReadRows([3, 1], rows);
        Assert.Equal([4.5f, 5f, 5.5f, 1.5f, 2f, 2.5f], MemoryMarshal.Cast<byte, float>(rows).ToArray());
        // Index 4 lies past the last row, 3.
        Assert.Throws<PRIDENEXException>(() => embedding.ReadRows([4], rows));
        using var wrong = new HostEmbedding("embed", 4, 3);
        Assert.Throws<PRIDENEXException>(() => wrong.Load(path));
    }

    [Fact]
    public void RefusesCorruptAndMisnamedModels()
    {
        using var folder = new TempFolder();
        string path = WriteModel(folder);
        // A flipped byte in a section's data fails its hash.
        byte[] bytes = File.ReadAllBytes(path);
        int at = Array.LastIndexOf(bytes, (byte)'l');
        string corrupt = folder["corrupt.hmodel"];
        // XOR with 0x20 switches the ASCII case of the found letter, so one data byte changes
        // while the file keeps its length and structure.
        bytes[at] ^= 0x20;
        File.WriteAllBytes(corrupt, bytes);
        Assert.False(HModel.Open(corrupt).Verify());
        // A damaged header or index is refused at once.
        bytes = File.ReadAllBytes(path);
        bytes[70] ^= 0xff;
        File.WriteAllBytes(corrupt, bytes);
        Assert.Throws<PRIDENEXException>(() => HModel.Open(corrupt));
        // Only the first 40 bytes remain.
        File.WriteAllBytes(corrupt, bytes[..40]);
        Assert.Throws<PRIDENEXException>(() => HModel.Open(corrupt));
        Assert.Throws<PRIDENEXException>(() => HModel.Open(folder["missing.hmodel"]));
        // The extension must match the kind being written.
        var writer = new HModelWriter(HModelKind.Model, new HModelInfo());
        writer.Blob("a", [1]);
        // A writer of kind Model refuses a name with the Accelerator kind's extension.
        Assert.Throws<PRIDENEXException>(() => writer.Save(folder["model.hamodel"]));
        Assert.Null(HModel.KindOf("model.safetensors"));
        // Kind is told from the extension regardless of case; an unknown extension gives null.
        Assert.Equal(HModelKind.Accelerator, HModel.KindOf("card.HAMODEL"));
        // Repeated tensor names are refused.
        Assert.Throws<PRIDENEXException>(() => writer.Tensors("t", [Floats("x", [1], [1]), Floats("x", [1], [2])]));
    }
}

public class SamplingTests
{
    [Fact]
    public void SamplesDraftsAndChoosesDraftSizes()
    {
        float[] logits = [0.1f, 2.0f, 0.3f, 1.9f];
        // Greedy choice takes the highest logit, 2.0 at index 1.
        Assert.Equal(1, new Sampling(4, new SamplingConfig { Temperature = 0 }).SampleToken(logits));
        // The repetition penalty turns the greedy pick to the runner-up.
        Assert.Equal(3, new Sampling(4, new SamplingConfig { Temperature = 0, RepetitionPenalty = 2 }).SampleToken(logits, [1]));
        // Top-2 keeps only 2.0 and 1.9; 200 seeded draws must hit both and nothing else.
        var top2 = new Sampling(4, new SamplingConfig { TopK = 2, Seed = 7 });
        var drawn = Enumerable.Range(0, 200).Select(_ => top2.SampleToken(logits)).ToHashSet();
        Assert.Equal([1, 3], drawn.Order());
        // The same seed draws the same sequence.
        int[] Draw() { var s = new Sampling(4, new SamplingConfig { Seed = 3 }); return [.. Enumerable.Range(0, 20).Select(_ => s.SampleToken(logits))]; }
        Assert.Equal(Draw(), Draw());

        var ngram = new NGramDraft();
        // The context ends with 5, 6, seen earlier followed by 7, 8, which are proposed up to the
        // requested count of 2; in a context with no repeat nothing is proposed.
        Assert.Equal([7, 8], ngram.Propose([5, 6, 7, 8, 1, 5, 6], 2));
        Assert.Empty(ngram.Propose([1, 2, 3, 4], 2));

        var policy = new DraftPolicy([2, 4]);
        // Drafts that are always taken and cost no more than a plain pass make the longest draft pay.
        for (int i = 0; i < 20; i++) policy.Observe(4, 4, 1.0);
        Assert.Equal(4, policy.Choose(8));
        // The limit caps the choice: with 3 allowed, the size 4 is cut to 3.
        Assert.Equal(3, policy.Choose(3));
        // Drafts that are never taken, and make a pass slower, make drafting stop.
        for (int i = 0; i < 40; i++) { policy.Observe(0, 0, 1.0); policy.Observe(2, 0, 2.0); policy.Observe(4, 0, 3.0); }
        // A choice of 0 means no draft at all.
        Assert.Equal(0, policy.Choose(8));
    }
}
