/*
 * Runs a layered model on a compute device by recording kernel launches into cached plans, one
 * plan per row count, logit count and race mode. Prepare records a plan by calling Apply for each
 * layer, and Apply chains mixing, normalisation, attention, routing and expert stages through
 * shared scratch tensors. Run embeds the tokens on the host, writes the position and fork into the
 * control input, then executes the plan's graphs in order. When experts are not all resident, Run
 * calls Page between graphs at each cut. Position, fork and Beams tie the public methods together:
 * Fork, Race, Select, Share and Join move keys and values between per-beam tails and the shared
 * caches, and Grow replaces the caches and drops every plan.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using static System.BitConverter;
using static System.Math;

namespace PRIDENEX.Inkling;

public sealed partial class InklingEngine : IDisposable
{
    /// <summary>
    /// Row capacity of the scratch buffers: Normalize, Mix and Blend step between kinds by MaxRows
    /// * HiddenSize floats, and scores and partial are sized for MaxRows * Heads rows.
    /// </summary>
    public const int MaxRows = 8;
    /// <summary>
    /// Each beam's key and value tail holds this many positions, indexed by position % TailLength.
    /// Race refuses to run once the beams have diverged this far, so a tail row is never
    /// overwritten before Share has copied it.
    /// </summary>
    public const int TailLength = 16 * 16;

    /// <summary>
    /// Activation appended to a fused projection's total. Apply uses Sigmoid for the attention
    /// output gate, and Prepare uses Softcap for the logits with the cap set to LogitSoftcap.
    /// </summary>
    private enum Act
    {
        None,
        Sigmoid,
        Softcap
    }

    /// <summary>
    /// One weight applied to one input to fill Rows outputs. Parts passed to a single Project call
    /// share the same column count.
    /// </summary>
    private readonly record struct Part(Tensor Weight, Tensor Input, Tensor Output, int Rows, Act Act = Act.None);

    /// <summary>
    /// Low-rank blend weights: Down maps the joined 2 * width vector to the rank, and Forget and
    /// Gain map it back to width. Blend reads the rank from the first Forget's second dimension.
    /// </summary>
    private sealed record Gate(Tensor Down, Tensor Forget, Tensor Gain);

    /// <summary>
    /// Quantised expert weights. When Packed, two 4-bit codes share a byte and one scale byte
    /// covers 16 columns. Otherwise each column has one code byte and one exponent byte covers 32
    /// columns. Example: 1024 rows by 2048 packed columns gives CodeBytes 1,048,576 and ScaleBytes
    /// 131,072.
    /// </summary>
    private sealed class Pack
    {
        public required string Name { get; init; }
        public required int Rows { get; init; }
        public required int Columns { get; init; }
        public required bool Packed { get; init; }
        public required Tensor Factors { get; init; }
        public required Tensor Codes { get; init; }
        public required Tensor Scales { get; init; }

        public int CodeBytes => Rows * (Packed ? Columns / 2 : Columns);

        public int ScaleBytes => Rows * (Packed ? Columns / 16 : Columns / 32);
    }

    /// <summary>
    /// Weights of one layer. Full layers attend across the whole context and must carry KeyMoving
    /// and ValueMoving, because Apply dereferences them with !. Other layers attend within
    /// SlidingWindow. Boundary layers store their input state as a new block for later mixing.
    /// </summary>
    private sealed class Layer
    {
        public required int Index { get; init; }
        public required bool Full { get; init; }
        public required bool Boundary { get; init; }
        public required Tensor Query { get; init; }
        public required Tensor Key { get; init; }
        public required Tensor Value { get; init; }
        public required Tensor Output { get; init; }
        public required Tensor OutputGate { get; init; }
        public required Tensor Relative { get; init; }
        public required Tensor Sink { get; init; }
        public required Tensor QueryScale { get; init; }
        public required Tensor RelativeScale { get; init; }
        public required Tensor Profiles { get; init; }
        public required Tensor KeyTaps { get; init; }
        public required Tensor ValueTaps { get; init; }
        public Tensor? KeyMoving { get; init; }
        public Tensor? ValueMoving { get; init; }
        public required Tensor AttentionTaps { get; init; }
        public required Tensor MlpTaps { get; init; }
        public required Tensor Norms { get; init; }
        public required Tensor MlpNorm { get; init; }
        /// <summary>
        /// When null, Apply copies the state into all three attention input kinds instead of mixing
        /// the stored blocks.
        /// </summary>
        public Tensor? Queries { get; init; }
        public required Tensor MlpQuery { get; init; }
        public required Tensor Router { get; init; }
        public required Tensor RouterBias { get; init; }
        /// <summary>
        /// Read only during repeated loop passes. The first three gates blend the attention inputs
        /// and the remainder blend the MLP input. Blend reads the first entry, so a slice must not
        /// be empty.
        /// </summary>
        public Gate[]? Gates { get; init; }
        public required Pack Up { get; init; }
        public required Pack Down { get; init; }
        public Dictionary<int, int> Places { get; } = [];
        public int[] Owners { get; init; } = [];
        public long[] Stamps { get; init; } = [];
    }

    /// <summary>
    /// Layer whose expert picks are read back at the end of a graph. Run passes cut g to Page after
    /// running graph g.
    /// </summary>
    private readonly record struct Cut(Layer Layer, KernelGraph.Region Picks);

    /// <summary>
    /// Graphs recorded for one plan key. Control is the integer input holding the position and the
    /// fork, State holds one embedded row per token, and Logits is the output region; Cuts line up
    /// with the first graphs.
    /// </summary>
    private sealed class Plan(int rows)
    {
        public int Rows
        {
            get;
        } = rows;
        public List<KernelGraph> Graphs
        {
            get;
        } = [];

        public List<Cut> Cuts
        {
            get;
        } = [];

        public KernelGraph.Region Control { get; set; }
        public KernelGraph.Region State { get; set; }
        public KernelGraph.Region Logits { get; set; }
    }

    /// <summary>The derived state of the sequence: the rolling values and the position.</summary>
    public sealed class Snapshot : IDisposable
    {
        /// <summary>
        /// Takes ownership of the cloned ring tensors and disposes them in Dispose. Key and value
        /// caches are not part of a snapshot, which is why Restore only moves backwards.
        /// </summary>
        public Snapshot(List<Tensor> rings, int position)
        {
            Rings = rings;
            Position = position;
        }

        internal List<Tensor> Rings
        {
            get;
        }

        public int Position
        {
            get;
        }

        public void Dispose()
        {
            foreach (var ring in Rings)
            {
                ring.Dispose();
            }
        }
    }

    /// <summary>
    /// Device context used for every tensor, kernel and graph the engine creates.
    /// </summary>
    private readonly NeuralContext context;
    private readonly SafeTensors file;
    private readonly HostEmbedding table;
    private readonly List<Tensor> owned;
    private readonly List<Layer> layers;
    /// <summary>
    /// Plans are keyed by rows, logit rows and race mode. Graphs bind particular tensors, so Grow
    /// and Dispose dispose and clear every plan.
    /// </summary>
    private readonly Dictionary<(int Rows, int Outputs, bool Race), Plan> plans;

    /// <summary>
    /// Host-side per-column weight that Embed multiplies in after RMS scaling.
    /// </summary>
    private readonly float[] embed_norm;
    /// <summary>
    /// keys and values hold one cache per slot, with a row of KVHeads * HeadDim floats per
    /// position; Prepare gives repeated loop passes slots beyond Layers. rings hold each slot's
    /// rolling convolution history. The tails hold TailLength rows per beam while racing.
    /// </summary>
    private readonly Tensor[] keys, values, rings, key_tails, value_tails, message_queries;
    private readonly Tensor final_norm, final_query, unembed;
    /// <summary>
    /// Not readonly because Grow reallocates both arrays for the larger context.
    /// </summary>
    private Tensor scores, partial;
    /// <summary>
    /// Staging buffer for Permute, so every source beam is read before any beam is overwritten.
    /// </summary>
    private readonly Tensor spare;

    private readonly Tensor control, state, entry, blocks, carry, message, mixed, gated, inputs, stats;
    private readonly Tensor joined, core, closing, opening;
    private readonly Tensor query_raw, query, key_raw, key_made, value_raw, value_made, moving;
    private readonly Tensor offsets_raw, offsets, sinks, gates, attended, flow_raw, carried;
    private readonly Tensor feed, fed, mlp_in, router_logits, picks, places, weights, active, parts, routed_raw, logits;
    private readonly int subgroup;
    /// <summary>
    /// Floats per beam in a ring while racing, added as m * stride in the race variant of Convolve
    /// and used as the row size in Permute.
    /// </summary>
    private readonly int ring_stride;
    private int max_context;

    private readonly bool profile;
    /// <summary>
    /// Plan currently being recorded. Launch appends to its last graph, and Prepare resets it to
    /// null once recording ends.
    /// </summary>
    private Plan building = null!;
    /// <summary>
    /// Selects the race variants of the shape, convolution and attention kernels during Prepare
    /// only.
    /// </summary>
    private bool racing;
    /// <summary>
    /// Position where the beams split. Key positions below it live in the shared caches, and
    /// positions from it onward live in each beam's tail.
    /// </summary>
    private int fork;
    private long clock;

    private const int tile = 64;
    private const int wide = 256;
    /// <summary>
    /// Mix stores up to stat_width values per source and up to stat_width sources per row, so count
    /// + 1 must not exceed 8 and a call may produce at most four outputs.
    /// </summary>
    private const int stat_width = 8;
    /// <summary>
    /// Depth of the rolling convolution history, in positions. Convolve reads back at most three
    /// positions, which Rewind relies on.
    /// </summary>
    private const int ring = 16;
    /// <summary>
    /// Permute's kernel receives exactly eight source indices (s0 to s7), so beams beyond eight
    /// have no source.
    /// </summary>
    private const int max_sources = 8;

    private const long resident_reserve = 1L << 30;
    /// <summary>
    /// Bytes Grow leaves unallocated when deciding how far it may extend the context.
    /// </summary>
    private const long grow_reserve = 512L << 20;

    private const string root = "model.llm.";

    /// <summary>
    /// Workgroup reductions: subgroup results are combined through shared arrays of 64 entries, so
    /// a workgroup may contain at most 64 subgroups. Every invocation must call these helpers
    /// because they contain barriers, and each invocation receives the same total.
    /// </summary>
    private const string reduce = """
        shared float reduction[64];
        shared vec4 reduction4[64];

        float block_sum(float value)
        {
            value = subgroupAdd(value);
            barrier();
            if (gl_SubgroupInvocationID == 0u) reduction[gl_SubgroupID] = value;
            barrier();
            float total = 0.0;
            for (uint i = 0u; i < gl_NumSubgroups; i++) total += reduction[i];
            return total;
        }

        vec4 block_sum(vec4 value)
        {
            value = subgroupAdd(value);
            barrier();
            if (gl_SubgroupInvocationID == 0u) reduction4[gl_SubgroupID] = value;
            barrier();
            vec4 total = vec4(0.0);
            for (uint i = 0u; i < gl_NumSubgroups; i++) total += reduction4[i];
            return total;
        }

        float block_max(float value)
        {
            value = subgroupMax(value);
            barrier();
            if (gl_SubgroupInvocationID == 0u) reduction[gl_SubgroupID] = value;
            barrier();
            float peak = reduction[0];
            for (uint i = 1u; i < gl_NumSubgroups; i++) peak = max(peak, reduction[i]);
            return peak;
        }

        """;

    public InklingConfig Config
    {
        get;
    }

    public int Position
    {
        get;
        private set;
    }
    public int MaxContext => max_context;
    public int ExpertSlots
    {
        get;
    }

    /// <summary>The parallel rows, which also bound the number of alternatives a <see cref="Race">race</see> reads at once.</summary>
    public int Rows
    {
        get;
    }

    public int Beams
    {
        get;
        private set;
    }

    /// <summary>
    /// Tokens read since the fork, or zero when there is a single beam.
    /// </summary>
    public int Divergence => Beams <= 1 ? 0 : Position - fork;
    /// <summary>
    /// True when every expert fits on the device. In that case Expert indexes experts by their pick
    /// and Apply records no cuts.
    /// </summary>
    public bool Resident => ExpertSlots == Config.Experts;

    public long Loads
    {
        get;
        private set;
    }

    public double LastRunMilliseconds
    {
        get;
        private set;
    }

    /// <summary>
    /// Constructs the engine, clears the context's cache, and records the one-row, one-logit plan
    /// up front, so the first Step does not pay for recording. The printed dispatch count comes
    /// from that plan.
    /// </summary>
    public static InklingEngine Open(NeuralContext context, string directory, InklingOptions? options = null, Action<double>? progress = null)
    {
        var started = Stopwatch.StartNew();
        var engine = new InklingEngine(context, directory, options ?? new InklingOptions(), progress);
        context.ClearCache();
        var plan = engine.Prepare(1, 1, false);
        Console.WriteLine($"Inkling engine ready in {started.Elapsed.TotalSeconds:F1} s: {(engine.Resident ? "all experts on the device" : $"{engine.ExpertSlots} of {engine.Config.Experts} experts per layer on the device")}, {context.UsedBytes / 1048576.0:F0} MB used, " +
            $"context {engine.MaxContext}, up to {engine.Rows} tokens per step, subgroup {engine.subgroup}, {plan.Graphs.Count} graphs, {plan.Graphs.Sum(graph => graph.DispatchCount)} dispatches per step");
        return engine;
    }

    /// <summary>
    /// Registers a tensor for disposal in Dispose and returns it unchanged, so allocations can be
    /// wrapped inline.
    /// </summary>
    private Tensor Own(Tensor tensor)
    {
        owned.Add(tensor);
        return tensor;
    }

    /// <summary>
    /// Reads a named tensor as floats. BF16 values are widened by placing their 16 bits in the high
    /// half of a float, so 0x3F80 becomes 0x3F800000, which is 1.0. Any other type throws.
    /// </summary>
    private float[] Floats(string name)
    {
        var entry = file[name];
        var bytes = file.Bytes(name);
        var result = new float[DTypes.Numel(entry.Shape)];
        if (entry.Type == "F32")
        {
            MemoryMarshal.Cast<byte, float>(bytes).CopyTo(result);
        }
        else if (entry.Type == "BF16")
        {
            var numbers = MemoryMarshal.Cast<byte, ushort>(bytes);
            for (var i = 0; i < result.Length; i++)
            {
                result[i] = Int32BitsToSingle(numbers[i] << 16);
            }
        }
        else
        {
            throw new PRIDENEXException($"Inkling engine: {name} is {entry.Type}, a float tensor was expected");
        }
        return result;
    }

    private Tensor Squeeze(Tensor source) => FusedLinear.Squeeze("Inkling", context, reduce, Compile, source);

    /// <summary>
    /// Ceiling division: 130 items with a group size of 64 need 3 groups.
    /// </summary>
    private static int Groups(int count, int size = 64) => (count + size - 1) / size;
    /// <summary>
    /// Attention split count: one split per 128 positions, clamped to between 1 and 32. A limit of
    /// 4096 gives 32 splits, 1000 gives 7 and 100 gives 1.
    /// </summary>
    private static int Splits(int limit) => Clamp(limit / 128, 1, 32);

    /// <summary>
    /// Kinds are stacked along dimension 0, so this selects slice kind of a stacked tensor.
    /// </summary>
    private static Tensor Kind(Tensor tensor, int kind) => tensor.Narrow(0, kind, 1);

    /// <summary>
    /// The key must name each variant, so race variants and expert shapes get distinct keys. When
    /// profiling, the key itself becomes the kernel name, with '|' replaced.
    /// </summary>
    private Kernel Compile(string key, string name, Func<string> source) => context.Kernel(key, profile ? key.Replace('|', '_') : name, source, (uint)subgroup);

    /// <summary>
    /// Records into the last graph of the plan being built, so it only works inside Prepare. Share
    /// and Permute launch their kernels directly instead.
    /// </summary>
    private void Launch(Kernel kernel, int x, int y, int z, params ReadOnlySpan<KernelArg> args)
    {
        building.Graphs[^1].Launch(kernel, (uint)x, (uint)y, (uint)z, args);
    }

    /// <summary>
    /// Converts Parts into FusedLinear parts and adds a GLSL line for the activation. The Softcap
    /// line reads p.cap, which receives the cap argument.
    /// </summary>
    private void Project(int rows, int columns, float cap, params ReadOnlySpan<Part> parts)
        => FusedLinear.Project("Inkling", subgroup, Compile, (kernel, groups, args) => Launch(kernel, groups, 1, 1, args), rows, columns, cap,
            [.. parts.ToArray().Select(part => new FusedLinear.Part(part.Weight, part.Input, part.Output, part.Rows, part.Act.ToString(), part.Act switch
            {
                Act.Sigmoid => "total = 1.0 / (1.0 + exp(-total));",
                Act.Softcap => "total = p.cap * tanh(total / p.cap);",
                _ => ""
            }))], profile);

    /// <summary>
    /// Copies count floats between device tensors, used to duplicate the state into kinds, blocks,
    /// carry and entry.
    /// </summary>
    private void Copy(Tensor source, Tensor target, int count)
    {
        var kernel = Compile("inkling|copy", "inkling_copy", () => $$"""
            layout(local_size_x = {{tile}}) in;
            layout(push_constant) uniform Args { Floats x; Floats y; uint count; } p;

            void main()
            {
                GRID_LOOP(i, p.count) p.y.v[i] = p.x.v[i];
            }
            """);
        Launch(kernel, Groups(count, tile), 1, 1, KernelArg.Read(source), target, (KernelArg)count);
    }
    /// <summary>
    /// RMS-normalises each row of each kind with an epsilon of 1e-6, then multiplies by that kind's
    /// weight row. The y dimension selects the kind at offset kind * MaxRows * width, and the z
    /// dimension selects the row within it.
    /// </summary>
    private void Normalize(Tensor source, Tensor weight, Tensor target, int kinds, int rows)
    {
        var width = Config.HiddenSize;
        var kernel = Compile("inkling|normalize", "inkling_normalize", () => $$"""
            layout(local_size_x = {{wide}}) in;
            layout(push_constant) uniform Args { Floats x; Floats w; Floats y; uint width; uint stride; } p;
            {{reduce}}
            void main()
            {
                uint kind = gl_WorkGroupID.y, base = kind * p.stride + gl_WorkGroupID.z * p.width;
                float energy = 0.0;
                for (uint i = gl_LocalInvocationID.x; i < p.width; i += {{wide}}u)
                {
                    float value = p.x.v[base + i];
                    energy += value * value;
                }
                float inverse = inversesqrt(block_sum(energy) / float(p.width) + 1e-6);
                for (uint i = gl_LocalInvocationID.x; i < p.width; i += {{wide}}u) p.y.v[base + i] = p.x.v[base + i] * inverse * p.w.v[kind * p.width + i];
            }
            """);
        Launch(kernel, 1, kinds, rows, KernelArg.Read(source), KernelArg.Read(weight), target, (KernelArg)width, (KernelArg)(MaxRows * width));
    }

    /// <summary>
    /// Attention over depth. For each row it combines count stored blocks plus the current tensor
    /// (source index count) into up to four outputs. Measure records each source's inverse RMS and
    /// its dot product with each query, scaled by that inverse and by 1/sqrt(width). Apply takes a
    /// softmax over sources per query and sums the RMS-normalised values. Example: count 2 gives
    /// three sources and three softmax weights per output.
    /// </summary>
    private void Mix(Tensor sources, int count, Tensor current, Tensor queries, int outputs, Tensor target, int rows)
    {
        var width = Config.HiddenSize;
        var measure = Compile("inkling|mix_measure", "inkling_mix_measure", () => $$"""
            layout(local_size_x = {{wide}}) in;
            layout(push_constant) uniform Args { Floats blocks; Floats current; Floats queries; Floats stats; uint count; uint width; uint outputs; uint stride; } p;
            {{reduce}}
            void main()
            {
                uint s = gl_WorkGroupID.y, m = gl_WorkGroupID.z;
                float energy = 0.0;
                vec4 dots = vec4(0.0);
                for (uint i = gl_LocalInvocationID.x; i < p.width; i += {{wide}}u)
                {
                    float value = s < p.count ? p.blocks.v[s * p.stride + m * p.width + i] : p.current.v[m * p.width + i];
                    energy += value * value;
                    [[unroll]] for (uint q = 0u; q < 4u; q++)
                        if (q < p.outputs) dots[q] += p.queries.v[q * p.width + i] * value;
                }
                energy = block_sum(energy);
                dots = block_sum(dots);
                if (gl_LocalInvocationID.x == 0u)
                {
                    uint base = (m * {{stat_width}}u + s) * {{stat_width}}u;
                    float inverse = inversesqrt(energy / float(p.width) + 1e-6);
                    p.stats.v[base] = inverse;
                    [[unroll]] for (uint q = 0u; q < 4u; q++) p.stats.v[base + 1u + q] = dots[q] * inverse * inversesqrt(float(p.width));
                }
            }
            """);
        var apply = Compile("inkling|mix_apply", "inkling_mix_apply", () => $$"""
            layout(local_size_x = {{tile}}) in;
            layout(push_constant) uniform Args { Floats blocks; Floats current; Floats stats; Floats y; uint count; uint width; uint stride; uint rows; } p;

            void main()
            {
                uint q = gl_WorkGroupID.y;
                GRID_LOOP(i, p.rows * p.width)
                {
                    uint m = i / p.width, column = i % p.width, base = m * {{stat_width}}u * {{stat_width}}u;
                    float peak = -1e30;
                    for (uint s = 0u; s <= p.count; s++) peak = max(peak, p.stats.v[base + s * {{stat_width}}u + 1u + q]);
                    float total = 0.0, sum = 0.0;
                    for (uint s = 0u; s <= p.count; s++)
                    {
                        float weight = exp(p.stats.v[base + s * {{stat_width}}u + 1u + q] - peak);
                        float value = s < p.count ? p.blocks.v[s * p.stride + i] : p.current.v[i];
                        total += weight;
                        sum += weight * value * p.stats.v[base + s * {{stat_width}}u];
                    }
                    p.y.v[q * p.stride + i] = sum / total;
                }
            }
            """);
        var stride = MaxRows * width;
        // One workgroup per (source, row) pair, including the current tensor, so y spans count +
        // 1.
        Launch(measure, 1, count + 1, rows, KernelArg.Read(sources), KernelArg.Read(current), KernelArg.Read(queries), stats, (KernelArg)count, (KernelArg)width, (KernelArg)outputs, (KernelArg)stride);
        // The y dimension selects the output query, and output q is written at q * MaxRows *
        // width, so outputs form stacked kinds.
        Launch(apply, Groups(rows * width, tile), outputs, 1, KernelArg.Read(sources), KernelArg.Read(current), KernelArg.Read(stats), target, (KernelArg)count, (KernelArg)width, (KernelArg)stride, (KernelArg)rows);
    }

    /// <summary>
    /// Gated merge of a source with a note, one set per kind. Join writes both inputs
    /// RMS-normalised and side by side. Down reduces that to the rank, and Forget and Gain expand
    /// it to closing and opening. Weave then computes (1 - tanh(closing)) * source + tanh(opening)
    /// * note. Example: closing and opening both 0 return the source unchanged.
    /// </summary>
    private void Blend(Gate[] set, Tensor source, Tensor note, Tensor target, int rows)
    {
        var width = Config.HiddenSize;
        var count = set.Length;
        var rank = set[0].Forget.Shape[1];
        var join = Compile("inkling|join", "inkling_join", () => $$"""
            layout(local_size_x = {{wide}}) in;
            layout(push_constant) uniform Args { Floats h; Floats m; Floats y; uint width; uint stride; } p;
            {{reduce}}
            void main()
            {
                uint kind = gl_WorkGroupID.y / 2u, side = gl_WorkGroupID.y % 2u, base = kind * p.stride + gl_WorkGroupID.z * p.width;
                float energy = 0.0;
                for (uint i = gl_LocalInvocationID.x; i < p.width; i += {{wide}}u)
                {
                    float value = side == 0u ? p.h.v[base + i] : p.m.v[base + i];
                    energy += value * value;
                }
                float inverse = inversesqrt(block_sum(energy) / float(p.width) + 1e-6);
                uint target = kind * p.stride * 2u + gl_WorkGroupID.z * p.width * 2u + side * p.width;
                for (uint i = gl_LocalInvocationID.x; i < p.width; i += {{wide}}u) p.y.v[target + i] = (side == 0u ? p.h.v[base + i] : p.m.v[base + i]) * inverse;
            }
            """);
        var weave = Compile("inkling|blend", "inkling_blend", () => $$"""
            layout(local_size_x = {{tile}}) in;
            layout(push_constant) uniform Args { Floats closing; Floats opening; Floats h; Floats m; Floats y; uint count; uint stride; } p;

            void main()
            {
                uint base = gl_WorkGroupID.y * p.stride;
                GRID_LOOP(i, p.count) p.y.v[base + i] = (1.0 - tanh(p.closing.v[base + i])) * p.h.v[base + i] + tanh(p.opening.v[base + i]) * p.m.v[base + i];
            }
            """);
        var stride = MaxRows * width;
        // y runs over kind * 2 + side, so each kind's source and note are normalised separately
        // into adjacent halves of joined.
        Launch(join, 1, count * 2, rows, KernelArg.Read(source), KernelArg.Read(note), joined, (KernelArg)width, (KernelArg)stride);
        Project(rows, width * 2, 0f, set.Select((gate, kind) => new Part(gate.Down, Kind(joined, kind), Kind(core, kind), rank)).ToArray());
        Project(rows, rank, 0f, set.Select((gate, kind) => new Part(gate.Forget, Kind(core, kind), Kind(closing, kind), width)).ToArray());
        Project(rows, rank, 0f, set.Select((gate, kind) => new Part(gate.Gain, Kind(core, kind), Kind(opening, kind), width)).ToArray());
        Launch(weave, Groups(rows * width, tile), count, 1, KernelArg.Read(closing), KernelArg.Read(opening), KernelArg.Read(source), KernelArg.Read(note), target, (KernelArg)(rows * width), (KernelArg)stride);
    }

    /// <summary>
    /// Per head vector, optionally multiplies by a learned scale, then either sets unit RMS (unit)
    /// or scales the norm down to the threshold. With threshold 5, a norm of 10 gives factor 0.5
    /// and a norm of 3 gives 1. Stretch multiplies by 1 + LogScale * ln(max((position + 1) /
    /// LogFloor, 1)). Cached output goes to the position's cache row, or the beam's tail row when
    /// racing. Otherwise it goes back to the row's own place.
    /// </summary>
    private void Shape(Tensor source, Tensor? scale, Tensor target, int count, int width, float threshold, bool unit, bool stretch, bool cached, int rows)
    {
        // Race builds use a different cache index, one tail of TailLength rows per beam, and a shared
        // position instead of one advanced by row.
        var shape = Compile(racing ? "inkling|shape|race" : "inkling|shape", "inkling_shape", () => $$"""
            layout(local_size_x = 1) in;
            layout(push_constant) uniform Args { Floats4 x; Floats4 scale; Floats4 y; Ints control; uint count; uint quads; float threshold; uint unit; uint scaled; float growth; float origin; uint cached; } p;

            void main()
            {
                uint vector = gl_GlobalInvocationID.x, m = gl_GlobalInvocationID.y, position = uint(p.control.v[0]){{(racing ? "" : " + m")}}, base = (m * p.count + vector) * p.quads;
                float energy = 0.0;
                for (uint i = 0u; i < p.quads; i++)
                {
                    vec4 value = p.scaled != 0u ? p.x.v[base + i] * p.scale.v[vector * p.quads + i] : p.x.v[base + i];
                    energy += dot(value, value);
                }
                float factor = p.unit != 0u ? inversesqrt(energy / float(p.quads * 4u) + 1e-6) : min(p.threshold / (sqrt(energy) + 1e-6), 1.0);
                if (p.growth > 0.0) factor *= 1.0 + p.growth * log(max(float(position + 1u) / p.origin, 1.0));
                uint target = p.cached != 0u ? ({{(racing ? $"(m * {TailLength}u + position % {TailLength}u)" : "position")}} * p.count + vector) * p.quads : base;
                for (uint i = 0u; i < p.quads; i++) p.y.v[target + i] = (p.scaled != 0u ? p.x.v[base + i] * p.scale.v[vector * p.quads + i] : p.x.v[base + i]) * factor;
            }
            """);
        // One invocation per (vector, row). When no scale is given, the source is bound in its
        // place and the scaled flag stays off, so the kernel never reads it.
        Launch(shape, count, rows, 1, KernelArg.Read(source), KernelArg.Read(scale ?? source), target, KernelArg.Read(control), (KernelArg)count, (KernelArg)(width / 4), (KernelArg)threshold, (KernelArg)unit, (KernelArg)(scale is not null), (KernelArg)(stretch ? Config.LogScale : 0f), (KernelArg)Config.LogFloor, (KernelArg)cached);
    }

    /// <summary>
    /// Causal four-tap convolution per channel with a residual: the result is value + sum of tap *
    /// past for lags 0 to 3, where lag 0 is the value itself. Without racing, rows hold consecutive
    /// positions, so recent lags come from earlier rows of the same batch. Older lags come from the
    /// ring, and positions before 0 read as zero. Each row then stores its value at ring slot
    /// position % 16. Dynamic taps add per-row moving offsets per head group and divide by 3
    /// instead of the fixed factor.
    /// </summary>
    private void Convolve(Tensor source, Tensor taps, Tensor? shifts, Tensor history, Tensor target, int channels, int rows, Tensor? addend = null)
    {
        var kernel = Compile(racing ? "inkling|conv|race" : "inkling|conv", "inkling_conv", () => $$"""
            layout(local_size_x = {{tile}}) in;
            layout(push_constant) uniform Args { Floats x; Floats taps; Floats moving; Floats ring; Floats extra; Floats y; Ints control; uint channels; uint group; uint dynamic; uint rows; uint added;{{(racing ? " uint stride;" : "")}} } p;

            void main()
            {
                GRID_LOOP(i, p.rows * p.channels)
                {
                    uint m = i / p.channels, c = i % p.channels, position = uint(p.control.v[0]){{(racing ? "" : " + m")}};
                    float value = p.x.v[i], sum = value;
                    for (uint lag = 0u; lag < 4u; lag++)
                    {
                        float tap = p.dynamic != 0u ? p.taps.v[lag * p.channels + c] + p.moving.v[(m * (p.channels / p.group) + c / p.group) * 4u + lag] : p.taps.v[c * 4u + 3u - lag];
                        float past = lag == 0u ? value : {{(racing ? "" : "lag <= m ? p.x.v[i - lag * p.channels] : ")}}position >= lag ? p.ring.v[{{(racing ? "m * p.stride + " : "")}}((position - lag) % {{ring}}u) * p.channels + c] : 0.0;
                        sum += tap * past;
                    }
                    p.ring.v[{{(racing ? "m * p.stride + " : "")}}(position % {{ring}}u) * p.channels + c] = value;
                    p.y.v[i] = sum * (p.dynamic != 0u ? 1.0 / 3.0 : 0.4472135955) + (p.added != 0u ? p.extra.v[i] : 0.0);
                }
            }
            """);
        // Absent shifts and addend are bound to taps so every binding is valid, and the dynamic
        // and added flags tell the kernel to ignore them. The order must match the push-constant
        // block.
        var all = new List<KernelArg> { KernelArg.Read(source), KernelArg.Read(taps), KernelArg.Read(shifts ?? taps), history, KernelArg.Read(addend ?? taps), target, KernelArg.Read(control), (KernelArg)channels, (KernelArg)Config.HeadDim, (KernelArg)(shifts is not null), (KernelArg)rows, (KernelArg)(addend is not null) };
        if (racing)
        {
            // The race layout adds the per-beam ring stride as its last field, and Convolve
            // appends it only in that case.
            all.Add((KernelArg)ring_stride);
        }

        Launch(kernel, Groups(rows * channels, tile), 1, 1, CollectionsMarshal.AsSpan(all));
    }

    /// <summary>
    /// Attention for one slot. Scores are the query and key dot product times 1/sqrt(HeadDim), plus
    /// a relative bias for the first RelativeExtent distances; t counts distance back from the
    /// row's position. Softmax includes a per-head sink logit in the denominator only. Values are
    /// summed in splits of span positions, then merged and multiplied by the sigmoid output gate.
    /// Example: a limit of 4096 gives 32 splits of 128 positions.
    /// </summary>
    private void Attend(Layer layer, int slot, int rows)
    {
        var config = Config;
        // Full layers see the whole allocated context, and others see at most SlidingWindow
        // positions.
        var limit = layer.Full ? max_context : Min(max_context, config.SlidingWindow);
        var heads = config.Heads;
        var width = config.HeadDim;
        var splits = Splits(limit);
        var span = (limit + splits - 1) / splits;
        var scorer = Compile(racing ? "inkling|scores|race" : "inkling|scores", "inkling_scores", () => $$"""
            layout(local_size_x = {{tile}}) in;
            layout(push_constant) uniform Args { Floats4 query; Floats4 keys; Floats offsets; Bf16s profiles; Floats scores; Ints control;{{(racing ? " Floats4 tail;" : "")}} uint heads; uint width; uint groups; uint relative; uint extent; uint limit; float sharpness; } p;

            void main()
            {
                uint head = gl_WorkGroupID.y, m = gl_WorkGroupID.z, position = uint(p.control.v[0]){{(racing ? "" : " + m")}}, group = head / (p.heads / p.groups), quads = p.width / 4u;
                GRID_LOOP(t, min(p.limit, position + 1u))
                {
                    {{(racing ? $"bool apart = position - t >= uint(p.control.v[1]); Floats4 held = apart ? p.tail : p.keys; uint source = ((apart ? m * {TailLength}u + (position - t) % {TailLength}u : position - t) * p.groups + group) * quads, own = (m * p.heads + head) * quads;" : "uint source = ((position - t) * p.groups + group) * quads, own = (m * p.heads + head) * quads;")}}
                    float sum = 0.0;
                    for (uint d = 0u; d < quads; d++) sum += dot(p.query.v[own + d], {{(racing ? "held" : "p.keys")}}.v[source + d]);
                    sum *= p.sharpness;
                    if (t < p.extent)
                        for (uint d = 0u; d < p.relative; d++) sum += p.offsets.v[(m * p.heads + head) * p.relative + d] * pridenex_load_bf16(p.profiles, d * p.extent + t);
                    p.scores.v[(m * p.heads + head) * p.limit + t] = sum;
                }
            }
            """);
        var weigher = Compile(racing ? "inkling|attend_weights|race" : "inkling|attend_weights", "inkling_attend_weights", () => $$"""
            layout(local_size_x = {{wide}}) in;
            layout(push_constant) uniform Args { Floats scores; Floats sinks; Ints control; uint heads; uint limit; } p;
            {{reduce}}
            void main()
            {
                uint head = gl_WorkGroupID.y, m = gl_WorkGroupID.z, count = min(p.limit, uint(p.control.v[0]){{(racing ? "" : " + m")}} + 1u), base = (m * p.heads + head) * p.limit;
                float sink = p.sinks.v[m * p.heads + head], peak = sink;
                for (uint t = gl_LocalInvocationID.x; t < count; t += {{wide}}u) peak = max(peak, p.scores.v[base + t]);
                peak = block_max(peak);
                float total = 0.0;
                for (uint t = gl_LocalInvocationID.x; t < count; t += {{wide}}u) total += exp(p.scores.v[base + t] - peak);
                total = block_sum(total) + exp(sink - peak);
                for (uint t = gl_LocalInvocationID.x; t < count; t += {{wide}}u) p.scores.v[base + t] = exp(p.scores.v[base + t] - peak) / total;
            }
            """);
        var mixer = Compile(racing ? "inkling|attend_values|race" : "inkling|attend_values", "inkling_attend_values", () => $$"""
            layout(local_size_x = {{tile}}) in;
            layout(push_constant) uniform Args { Floats scores; Floats4 values; Floats4 partial; Ints control;{{(racing ? " Floats4 tail;" : "")}} uint heads; uint width; uint groups; uint limit; uint span; uint splits; } p;

            void main()
            {
                uint split = gl_WorkGroupID.y, m = gl_WorkGroupID.z, position = uint(p.control.v[0]){{(racing ? "" : " + m")}}, count = min(p.limit, position + 1u), quads = p.width / 4u;
                GRID_LOOP(i, p.heads * quads)
                {
                    uint head = i / quads, quad = i % quads, group = head / (p.heads / p.groups), last = min(count, (split + 1u) * p.span);
                    vec4 sum = vec4(0.0);
                    for (uint t = split * p.span; t < last; t++) sum += p.scores.v[(m * p.heads + head) * p.limit + t] * {{(racing ? $"(position - t >= uint(p.control.v[1]) ? p.tail.v[((m * {TailLength}u + (position - t) % {TailLength}u) * p.groups + group) * quads + quad] : p.values.v[((position - t) * p.groups + group) * quads + quad])" : "p.values.v[((position - t) * p.groups + group) * quads + quad]")}};
                    p.partial.v[((m * p.heads + head) * p.splits + split) * quads + quad] = sum;
                }
            }
            """);
        var merge = Compile("inkling|attend_merge", "inkling_attend_merge", () => $$"""
            layout(local_size_x = {{tile}}) in;
            layout(push_constant) uniform Args { Floats4 partial; Floats4 gate; Floats4 y; uint count; uint quads; uint splits; } p;

            void main()
            {
                GRID_LOOP(i, p.count)
                {
                    vec4 sum = vec4(0.0);
                    for (uint split = 0u; split < p.splits; split++) sum += p.partial.v[(i / p.quads * p.splits + split) * p.quads + i % p.quads];
                    p.y.v[i] = sum * p.gate.v[i];
                }
            }
            """);
        var quads = width / 4;
        // A tail binding is inserted only when racing, because the race shader declares an extra
        // field at that point in its arguments.
        var all = new List<KernelArg> { KernelArg.Read(query), KernelArg.Read(keys[slot]), KernelArg.Read(offsets), KernelArg.Read(layer.Profiles), scores, KernelArg.Read(control) };
        if (racing)
        {
            all.Add(KernelArg.Read(key_tails[slot]));
        }

        all.AddRange((KernelArg[])[(KernelArg)heads, (KernelArg)width, (KernelArg)config.KVHeads, (KernelArg)config.RelativeDim, (KernelArg)config.RelativeExtent, (KernelArg)limit, (KernelArg)(1f / MathF.Sqrt(width))]);
        // The z dimension is the row, and each row scores min(limit, position + 1) positions
        // starting at its own position. Heads map onto KV heads by head / (Heads / KVHeads).
        Launch(scorer, Groups(limit, tile), heads, rows, CollectionsMarshal.AsSpan(all));
        var softmax = new List<KernelArg> { scores, KernelArg.Read(sinks), KernelArg.Read(control), (KernelArg)heads, (KernelArg)limit };
        // Softmax runs in place over scores, one workgroup per (head, row). Because the sink only
        // adds to the total, weights can sum to less than one.
        Launch(weigher, 1, heads, rows, CollectionsMarshal.AsSpan(softmax));
        var mix = new List<KernelArg> { KernelArg.Read(scores), KernelArg.Read(values[slot]), partial, KernelArg.Read(control) };
        if (racing)
        {
            mix.Add(KernelArg.Read(value_tails[slot]));
        }

        mix.AddRange((KernelArg[])[(KernelArg)heads, (KernelArg)width, (KernelArg)config.KVHeads, (KernelArg)limit, (KernelArg)span, (KernelArg)splits]);
        // The y dimension selects a split, and each split sums its span of weighted values into
        // partial for merge to add up.
        Launch(mixer, Groups(heads * quads, tile), splits, rows, CollectionsMarshal.AsSpan(mix));
        Launch(merge, Groups(rows * heads * quads, tile), 1, 1, KernelArg.Read(partial), KernelArg.Read(gates), attended, (KernelArg)(rows * heads * quads), (KernelArg)quads, (KernelArg)splits);
    }

    /// <summary>
    /// Router. Projects the MLP input to one logit per expert and applies a sigmoid. Bias is added
    /// only for ranking: rank counts strictly larger keys, and equal keys go to the lower index.
    /// The top ExpertsPerToken experts get weights equal to their unbiased scores normalised over
    /// the chosen set, times RouteScale. Example: scores 0.9 and 0.8 chosen with scale 1 give 0.529
    /// and 0.471. One invocation per expert, so Experts must not exceed 256.
    /// </summary>
    private void Route(Layer layer, int rows)
    {
        var kernel = Compile("inkling|route", "inkling_route", () => $$"""
            layout(local_size_x = {{wide}}) in;
            layout(push_constant) uniform Args { Floats logits; Floats bias; Ints picks; Floats weights; uint experts; uint picked; float scale; } p;
            {{reduce}}
            shared float keyed[{{wide}}];

            void main()
            {
                uint e = gl_LocalInvocationID.x, m = gl_WorkGroupID.y;
                bool live = e < p.experts;
                float score = live ? 1.0 / (1.0 + exp(-p.logits.v[m * p.experts + e])) : 0.0;
                keyed[e] = live ? score + p.bias.v[e] : -1e30;
                barrier();
                uint rank = 0u;
                for (uint j = 0u; j < p.experts; j++) rank += keyed[j] > keyed[e] || (keyed[j] == keyed[e] && j < e) ? 1u : 0u;
                bool chosen = live && rank < p.picked;
                float total = block_sum(chosen ? score : 0.0);
                if (chosen)
                {
                    p.picks.v[m * p.picked + rank] = int(e);
                    p.weights.v[m * p.picked + rank] = score / (total + 1e-20) * p.scale;
                }
            }
            """);
        Project(rows, Config.HiddenSize, 0f, new Part(layer.Router, mlp_in, router_logits, Config.Experts));
        Launch(kernel, 1, rows, 1, KernelArg.Read(router_logits), KernelArg.Read(layer.RouterBias), picks, weights, (KernelArg)Config.Experts, (KernelArg)Config.ExpertsPerToken, (KernelArg)Config.RouteScale);
    }

    /// <summary>
    /// Quantised matrix-vector product for each (row, pick) pair in y. Each subgroup produces two
    /// output rows, with lanes striding over 32-column chunks. The weight block is found through
    /// places, or through picks when resident, at slot * Rows, then multiplied by the expert's
    /// factor. Shared input makes every pick of a row read that row's input. Paired output combines
    /// adjacent rows as a softcapped first times its sigmoid times a softcapped second, halving the
    /// outputs.
    /// </summary>
    private void Expert(Pack pack, Tensor input, bool shared_input, bool paired, Tensor target, int rows)
    {
        // Packed: one uvec4 holds 32 four-bit codes, with one scale per 16 of them. Unpacked: two
        // uvec4 hold 32 one-byte codes, scaled by 2 raised to the scale byte minus 127.
        var body = pack.Packed
            ? """
                uvec4 word = p.codes.v[row * (K / 32u) + c];
                float first = pridenex_from_e4m3(pridenex_load_u8(p.scales, row * (K / 16u) + c * 2u)), second = pridenex_from_e4m3(pridenex_load_u8(p.scales, row * (K / 16u) + c * 2u + 1u));
                acc[r] += (nibbles(word.x, p.x.v[xi], p.x.v[xi + 1u]) + nibbles(word.y, p.x.v[xi + 2u], p.x.v[xi + 3u])) * first
                    + (nibbles(word.z, p.x.v[xi + 4u], p.x.v[xi + 5u]) + nibbles(word.w, p.x.v[xi + 6u], p.x.v[xi + 7u])) * second;
                """
            : """
                uvec4 low = p.codes.v[row * (K / 16u) + c * 2u], high = p.codes.v[row * (K / 16u) + c * 2u + 1u];
                acc[r] += (bytes(low.x, p.x.v[xi]) + bytes(low.y, p.x.v[xi + 1u]) + bytes(low.z, p.x.v[xi + 2u]) + bytes(low.w, p.x.v[xi + 3u])
                    + bytes(high.x, p.x.v[xi + 4u]) + bytes(high.y, p.x.v[xi + 5u]) + bytes(high.z, p.x.v[xi + 6u]) + bytes(high.w, p.x.v[xi + 7u]))
                    * exp2(float(pridenex_load_u8(p.scales, row * (K / 32u) + c)) - 127.0);
                """;
        var kernel = Compile($"inkling|expert|{pack.Packed}|{pack.Columns}|{shared_input}|{paired}", "inkling_expert", () => $$"""
            layout(local_size_x = {{wide}}) in;
            layout(push_constant) uniform Args { Uints4 codes; Uint8s scales; Floats factors; Ints picks; Ints places; Floats4 x; Floats y; uint rows; uint picked; float gate_cap; float up_cap; } p;
            #define K {{pack.Columns}}u
            #define S {{subgroup}}u
            vec4 float4(uvec4 n)
            {
                uvec4 m = n & 7u;
                vec4 v = vec4(mix(m, (2u | (m & 1u)) << (max(m >> 1u, uvec4(1u)) - 1u), greaterThanEqual(m, uvec4(2u)))) * 0.5;
                return mix(v, -v, notEqual(n & 8u, uvec4(0u)));
            }

            vec4 float8(uvec4 b)
            {
                uvec4 e = (b >> 3u) & 15u, m = b & 7u;
                vec4 v = mix(uintBitsToFloat(((e + 120u) << 23) | (m << 20)), vec4(m) * 0.001953125, equal(e, uvec4(0u)));
                return mix(v, -v, notEqual(b & 128u, uvec4(0u)));
            }

            float nibbles(uint word, vec4 a, vec4 b)
            {
                return dot(float4((uvec4(word) >> uvec4(0u, 4u, 8u, 12u)) & 15u), a) + dot(float4((uvec4(word) >> uvec4(16u, 20u, 24u, 28u)) & 15u), b);
            }

            float bytes(uint word, vec4 a)
            {
                return dot(float8((uvec4(word) >> uvec4(0u, 8u, 16u, 24u)) & 255u), a);
            }

            void main()
            {
                uint lane = gl_SubgroupInvocationID, pair = gl_WorkGroupID.y, expert = uint(p.picks.v[pair]), slot = uint(p.places.v[pair]);
                uint base = (gl_WorkGroupID.x * gl_NumSubgroups + gl_SubgroupID) * 2u, source = {{(shared_input ? "pair / p.picked" : "pair")}} * (K / 4u);
                float acc[2] = float[2](0.0, 0.0);

                if (base < p.rows)
                    for (uint c = lane; c < K / 32u; c += S)
                        [[unroll]] for (uint r = 0u; r < 2u; r++)
                        {
                            uint row = slot * p.rows + base + r, xi = source + c * 8u;
            {{body}}
                        }

                float first = subgroupAdd(acc[0]) * p.factors.v[expert], second = subgroupAdd(acc[1]) * p.factors.v[expert];
                if (lane == 0u && base < p.rows)
                {
                    {{(paired
                        ? "p.y.v[pair * (p.rows / 2u) + base / 2u] = tanh(first / p.gate_cap) * p.gate_cap / (1.0 + exp(-first)) * tanh(second / p.up_cap) * p.up_cap;"
                        : "p.y.v[pair * p.rows + base] = first; p.y.v[pair * p.rows + base + 1u] = second;")}}
                }
            }
            """);
        // Each workgroup covers 2 * (256 / subgroup) output rows. The y dimension spans rows *
        // ExpertsPerToken pairs, matching the picks and weights that Route writes.
        Launch(kernel, Groups(pack.Rows, 2 * (wide / subgroup)), rows * Config.ExpertsPerToken, 1, KernelArg.Read(pack.Codes), KernelArg.Read(pack.Scales), KernelArg.Read(pack.Factors), KernelArg.Read(picks), KernelArg.Read(Resident ? picks : places), KernelArg.Read(input), target, (KernelArg)pack.Rows, (KernelArg)Config.ExpertsPerToken, (KernelArg)Config.GateSoftcap, (KernelArg)Config.UpSoftcap);
    }

    /// <summary>
    /// Routed MLP. The up pack turns each row's normalised input into one activation per pick, and
    /// the down pack maps each activation back to width. Gather then sums the picks per row with
    /// their router weights into routed_raw.
    /// </summary>
    private void Deliver(Layer layer, int rows)
    {
        var width = Config.HiddenSize;
        var picked = Config.ExpertsPerToken;
        var kernel = Compile("inkling|gather", "inkling_gather", () => $$"""
            layout(local_size_x = {{tile}}) in;
            layout(push_constant) uniform Args { Floats parts; Floats weights; Floats y; uint width; uint picked; uint count; } p;

            void main()
            {
                GRID_LOOP(i, p.count)
                {
                    uint m = i / p.width, column = i % p.width;
                    float sum = 0.0;
                    for (uint k = 0u; k < p.picked; k++) sum += p.weights.v[m * p.picked + k] * p.parts.v[(m * p.picked + k) * p.width + column];
                    p.y.v[i] = sum;
                }
            }
            """);
        Expert(layer.Up, mlp_in, true, true, active, rows);
        Expert(layer.Down, active, false, false, parts, rows);
        Launch(kernel, Groups(rows * width, tile), 1, 1, KernelArg.Read(parts), KernelArg.Read(weights), routed_raw, (KernelArg)width, (KernelArg)picked, (KernelArg)(rows * width));
    }

    /// <summary>
    /// Runs one layer for rows tokens on cache slot slot, with before blocks already stored. Order
    /// matters: keys and values are written into the cache before Attend, so each row also attends
    /// to itself. A boundary layer copies its input state into blocks, and every layer leaves its
    /// output in state. The ring is split into four histories: key, value, attention output and MLP
    /// output.
    /// </summary>
    private void Apply(Layer layer, int slot, int before, bool noted, int rows)
    {
        // Slice of channels * 16 floats starting at offset * 16, so the offsets kv, 2 * kv and 2 *
        // kv + width place the four histories back to back.
        Tensor History(int offset, int channels) => rings[slot].Narrow(0, offset * ring, channels * ring);
        var config = Config;
        var width = config.HiddenSize;
        var attention = config.Heads * config.HeadDim;
        var kv = config.KVHeads * config.HeadDim;
        if (layer.Queries is null)
        {
            for (var kind = 0; kind < 3; kind++)
            {
                Copy(state, Kind(mixed, kind), rows * width);
            }
        }
        else
        {
            // Three outputs become the query, key and value input kinds of mixed.
            Mix(blocks, before, state, layer.Queries, 3, mixed, rows);
        }

        var source = mixed;
        // Only repeated loop passes carry a message, which is blended into each input kind.
        if (noted)
        {
            Blend(layer.Gates![..3], mixed, message, gated, rows);
            source = gated;
        }

        Normalize(source, layer.Norms, inputs, 3, rows);
        var query_in = Kind(inputs, 0);
        var key = Kind(inputs, 1);
        var value = Kind(inputs, 2);
        // Query, relative offsets, sink logits and the sigmoid output gate all read the query kind
        // in one fused projection.
        Project(rows, width, 0, new Part(layer.Query, query_in, query_raw, attention), new Part(layer.Relative, query_in, offsets_raw, config.Heads * config.RelativeDim), new Part(layer.Sink, query_in, sinks, config.Heads), new Part(layer.OutputGate, query_in, gates, attention, Act.Sigmoid));
        if (layer.Full)
        {
            Project(rows, width, 0, new Part(layer.Key, key, key_raw, kv), new Part(layer.KeyMoving!, key, Kind(moving, 0), config.KVHeads * 4), new Part(layer.Value, value, value_raw, kv), new Part(layer.ValueMoving!, value, Kind(moving, 1), config.KVHeads * 4));
        }
        else
        {
            Project(rows, width, 0, new Part(layer.Key, key, key_raw, kv), new Part(layer.Value, value, value_raw, kv));
        }

        Shape(query_raw, layer.QueryScale, query, config.Heads, config.HeadDim, config.ClipThreshold, false, layer.Full, false, rows);
        Shape(offsets_raw, layer.RelativeScale, offsets, config.Heads, config.RelativeDim, config.RelativeClipThreshold, false, layer.Full, false, rows);
        Convolve(key_raw, layer.KeyTaps, layer.Full ? Kind(moving, 0) : null, History(0, kv), key_made, kv, rows);
        // Shape writes the key into the cache row for the position, or into the beam tail when
        // racing.
        Shape(key_made, null, racing ? key_tails[slot] : keys[slot], config.KVHeads, config.HeadDim, config.ClipThreshold, false, false, true, rows);
        Convolve(value_raw, layer.ValueTaps, layer.Full ? Kind(moving, 1) : null, History(kv, kv), value_made, kv, rows);
        // Values are scaled to unit RMS, so the threshold argument is unused here.
        Shape(value_made, null, racing ? value_tails[slot] : values[slot], config.KVHeads, config.HeadDim, 0, true, false, true, rows);
        Attend(layer, slot, rows);

        Project(rows, attention, 0, new Part(layer.Output, attended, flow_raw, width));
        // A non-boundary layer adds the incoming state as a residual. A boundary layer does not,
        // because the state is stored as a block and reaches the MLP through Mix.
        Convolve(flow_raw, layer.AttentionTaps, null, History(kv * 2, width), carried, width, rows, layer.Boundary ? null : state);
        var received = before;
        if (layer.Boundary)
        {
            Copy(state, Kind(blocks, before), rows * width);
            received += 1;
        }
        // The MLP input mixes every stored block with the attention result, through a single
        // query.
        Mix(blocks, received, carried, layer.MlpQuery, 1, feed, rows);
        var before_mlp = feed;
        if (noted)
        {
            Blend(layer.Gates![3..], feed, Kind(message, 3), fed, rows);
            before_mlp = fed;
        }

        Normalize(before_mlp, layer.MlpNorm, mlp_in, 1, rows);
        Route(layer, rows);
        if (!Resident)
        {
            // Splits the recording so the picks can be read back and Page can run between graphs
            // before the experts are applied.
            building.Cuts.Add(new Cut(layer, building.Graphs[^1].Output(picks.Narrow(0, 0, rows * config.ExpertsPerToken))));
            building.Graphs.Add(new KernelGraph(context) { Profile = profile });
        }

        Deliver(layer, rows);
        // Adds the attention result as the residual and writes the layer's output into state for
        // the next layer.
        Convolve(routed_raw, layer.MlpTaps, null, History(kv * 2 + width, width), state, width, rows, carried);
    }

    /// <summary>
    /// Records, or returns from the cache, the plan for a key. Layers before LoopStart run once,
    /// and the loop layers run LoopPasses times. Each repeat restarts from the state saved at the
    /// loop entrance and gets a message mixed from the previous pass's last block and output.
    /// Layers after LoopEnd run once, and the final mix, norm and unembedding apply only to the
    /// last outputs rows.
    /// </summary>
    private Plan Prepare(int rows, int outputs, bool race)
    {
        if (plans.TryGetValue((rows, outputs, race), out var cached))
        {
            return cached;
        }

        var config = Config;
        var plan = building = new Plan(rows);
        racing = race;
        plan.Graphs.Add(new KernelGraph(context) { Profile = profile });
        plan.Control = plan.Graphs[0].Input(control);
        // The first rows of state form the graph input, so Run writes embeddings there before the
        // graphs execute.
        plan.State = plan.Graphs[0].Input(state.Narrow(0, 0, rows));
        var width = config.HiddenSize;
        var count = 0;

        void Run(int index, int slot, bool noted)
        {
            // count is read at call time, so each layer sees the number of blocks stored before
            // it.
            Apply(layers[index], slot, count, noted, rows);
            if (layers[index].Boundary)
            {
                count++;
            }
        }

        var body = config.LoopEnd - config.LoopStart;
        for (var l = 0; l < config.LoopStart; l++)
        {
            Run(l, l, false);
        }

        var entrance = count;
        // Keeps the loop's input state and block count, so every repeated pass can start from the
        // same point.
        Copy(state, entry, rows * width);
        for (var l = config.LoopStart; l < config.LoopEnd; l++)
        {
            Run(l, l, false);
        }

        for (var pass = 1; pass < config.LoopPasses; pass++)
        {
            // carry holds the previous pass's last block in kind 0 and its final state in kind 1.
            Copy(Kind(blocks, count - 1), Kind(carry, 0), rows * width);
            Copy(state, Kind(carry, 1), rows * width);
            // Restores the loop entrance state and block count, so blocks written by the earlier
            // pass are overwritten.
            Copy(entry, state, rows * width);
            count = entrance;
            for (var l = config.LoopStart; l < config.LoopEnd; l++)
            {
                // Mixes the two carry kinds into four message kinds: three for the attention
                // inputs and one for the MLP input.
                Mix(carry, 1, Kind(carry, 1), message_queries[l - config.LoopStart], 4, message, rows);
                // Repeated passes use their own cache slots. Example: with Layers 24, LoopStart 8,
                // LoopEnd 16 and pass 2, layer 10 uses slot 24 + 8 + 2 = 34.
                Run(l, config.Layers + (pass - 1) * body + l - config.LoopStart, true);
            }
        }

        for (var l = config.LoopEnd; l < config.Layers; l++)
        {
            Run(l, l, false);
        }

        if (outputs > 0)
        {
            Mix(blocks, count, state, final_query, 1, feed, rows);
            Normalize(feed, final_norm, mlp_in, 1, rows);
            // Only the last outputs rows are unembedded, so Feed can request just the final
            // token's logits.
            Project(outputs, width, config.LogitSoftcap, new Part(unembed, mlp_in.Narrow(0, rows - outputs, outputs), logits, config.PaddedVocabSize, Act.Softcap));
            plan.Logits = plan.Graphs[^1].Output(logits.Narrow(0, 0, outputs));
        }

        building = null!;
        racing = false;
        // Stores the plan after the flags are cleared, so a later call with the same key returns
        // it.
        return plans[(rows, outputs, race)] = plan;
    }

    /// <summary>
    /// Builds one input row on the host: reads the table row, widens BF16 if needed, and applies
    /// RMS normalisation computed in double with an epsilon of 1e-6. Finally it multiplies by
    /// embed_norm.
    /// </summary>
    private void Embed(int token, Span<float> target)
    {
        // The unsigned comparison rejects negative tokens together with those past the padded
        // vocabulary.
        if ((uint)token >= (uint)Config.PaddedVocabSize)
        {
            throw new PRIDENEXException($"Inkling engine: token {token} is outside the vocabulary");
        }

        var width = Config.HiddenSize;
        Span<byte> bytes = stackalloc byte[width * DTypes.Size(table.DType)];
        table.ReadRows([token], bytes);
        if (table.DType == DType.BFloat16)
        {
            var numbers = MemoryMarshal.Cast<byte, ushort>(bytes);
            for (var i = 0; i < width; i++)
            {
                target[i] = Int32BitsToSingle(numbers[i] << 16);
            }
        }
        else if (table.DType == DType.Float32)
        {
            MemoryMarshal.Cast<byte, float>(bytes).CopyTo(target);
        }
        else
        {
            throw new PRIDENEXException($"Inkling engine: the embedding table is {table.DType}");
        }

        var energy = 0.0;
        for (var i = 0; i < width; i++)
        {
            energy += target[i] * (double)target[i];
        }

        var inverse = (float)(1 / Sqrt(energy / width + 1e-6));
        for (var i = 0; i < width; i++)
        {
            target[i] = target[i] * (inverse * embed_norm[i]);
        }
    }

    /// <summary>
    /// Executes one plan for up to Rows tokens. Racing moves the position by one, because every
    /// beam reads the same position. Non-race reads are refused while beams are open, since they
    /// would write to the shared caches.
    /// </summary>
    private Plan Run(ReadOnlySpan<int> tokens, int outputs, bool race = false)
    {
        var movement = race ? 1 : tokens.Length;
        if (Position + movement > max_context)
        {
            throw new PRIDENEXException($"Inkling engine: the context of {max_context} tokens is full");
        }

        if (!race && Beams > 1)
        {
            throw new PRIDENEXException("Inkling engine: join the beams before reading");
        }

        var plan = Prepare(tokens.Length, outputs, race);
        var positions = plan.Control.As<int>();
        // Control slot 0 is the first row's position, and slot 1 is the fork that the race kernels
        // compare against.
        positions[0] = Position;
        positions[1] = fork;
        var states = plan.State.As<float>();
        for (var i = 0; i < tokens.Length; i++)
        {
            Embed(tokens[i], states.Slice(i * Config.HiddenSize, Config.HiddenSize));
        }

        for (var g = 0; g < plan.Graphs.Count; g++)
        {
            plan.Graphs[g].Run();
            if (g < plan.Cuts.Count)
            {
                // Cut g was recorded at the end of graph g, so paging happens before the next
                // graph uses those experts.
                Page(plan.Cuts[g]);
            }
        }

        Position += movement;
        return plan;
    }

    public float[] Step(int token) => Feed([token]);

    /// <summary>
    /// Reads tokens in chunks of the largest halving of Rows that fits the remainder, and returns
    /// the last token's logits. Example: Rows 8 and 13 tokens give chunks of 8, 4 and 1. Only the
    /// final chunk produces logits.
    /// </summary>
    public float[] Feed(ReadOnlySpan<int> tokens)
    {
        if (tokens.IsEmpty)
        {
            throw new PRIDENEXException("Inkling engine: there are no tokens to read");
        }

        var timer = Stopwatch.StartNew();
        Plan last = null!;
        while (!tokens.IsEmpty)
        {
            var rows = Rows;
            while (rows > tokens.Length)
            {
                rows /= 2;
            }

            last = Run(tokens[..rows], rows == tokens.Length ? 1 : 0);
            tokens = tokens[rows..];
        }

        LastRunMilliseconds = timer.Elapsed.TotalMilliseconds;
        var logits = last.Logits.As<float>();
        return logits[..Config.VocabSize].ToArray();
    }

    public float[][] Verify(ReadOnlySpan<int> tokens)
    {
        // The length must be a power of two no greater than Rows. For example, 3 & 2 is nonzero,
        // so 3 tokens are refused; the empty case is rejected separately.
        if (tokens.Length > Rows || (tokens.Length & tokens.Length - 1) != 0 || tokens.IsEmpty)
        {
            throw new PRIDENEXException($"Inkling engine: {tokens.Length} tokens cannot be verified in one step");
        }

        var timer = Stopwatch.StartNew();
        var plan = Run(tokens, tokens.Length);
        var logits = plan.Logits.As<float>();
        var result = new float[tokens.Length][];
        for (var t = 0; t < result.Length; t++)
        {
            // Logit rows are laid out PaddedVocabSize apart, and each is truncated to VocabSize.
            result[t] = logits.Slice(t * Config.PaddedVocabSize, Config.VocabSize).ToArray();
        }

        LastRunMilliseconds = timer.Elapsed.TotalMilliseconds;
        return result;
    }

    /// <summary>Extends the context to at least <paramref name="length"/> tokens, doubling within the remaining memory. Kernels compiled before recompile at the next step.</summary>
    public bool Grow(int length)
    {
        if (length <= max_context)
        {
            return true;
        }

        var config = Config;
        var kv = config.KVHeads * config.HeadDim;
        // Bytes per added position: one float key and value row for each of Slots slots, plus the
        // score floats for MaxRows rows of heads.
        var per_step = (long)config.Slots * kv * 8 + 8L * config.Heads * 4;
        var room = (long)context.MemoryLimit - (long)context.UsedBytes - grow_reserve;
        var target = Math.Max(length, max_context * 2L);
        while (target > length && (target - max_context) * per_step + target * kv * 8L > room)
        {
            target = Math.Max(length, (target + max_context) / 2);
        }

        // Also refuses any size whose element count target * kv would exceed int.MaxValue.
        if ((target - max_context) * per_step + target * kv * 8L > room || target > int.MaxValue / kv)
        {
            return false;
        }

        foreach (var plan in plans.Values)
        {
            foreach (var graph in plan.Graphs)
            {
                graph.Dispose();
            }
        }

        plans.Clear();
        // Copies only positions below Position into the larger cache, then replaces the old tensor
        // in owned.
        Tensor Widen(Tensor cache)
        {
            var grown = Tensor.Empty([(int)target, kv], DType.Float32, context);
            if (Position > 0)
            {
                cache.Narrow(0, 0, Position).CopyTo(grown.Narrow(0, 0, Position));
            }

            // Waits for the device before the old cache is disposed.
            context.Synchronize();
            owned.Remove(cache);
            cache.Dispose();
            return Own(grown);
        }

        for (var l = 0; l < keys.Length; l++)
        {
            keys[l] = Widen(keys[l]);
            values[l] = Widen(values[l]);
        }

        owned.Remove(scores);
        owned.Remove(partial);
        scores.Dispose();
        partial.Dispose();
        // Scores and partial depend on the limit, so they are reallocated for the new context.
        scores = Own(Tensor.Zeros([MaxRows * config.Heads, (int)target], DType.Float32, context));
        partial = Own(Tensor.Zeros([MaxRows * config.Heads * Splits((int)target), config.HeadDim], DType.Float32, context));
        Console.WriteLine($"Inkling engine: context grown from {max_context} to {target} tokens, {context.UsedBytes / 1048576.0:F0} MB used");
        max_context = (int)target;
        context.ClearCache();
        return true;
    }

    /// <summary>Opens beams alongside the sequence. Every step afterwards reads one token per beam, and <see cref="Join"/> keeps the beam that was handed to it.</summary>
    public void Fork(int beams)
    {
        if (Beams != 1 || beams < 2 || beams > Rows)
        {
            throw new PRIDENEXException($"Inkling engine: cannot fork into {beams} beams");
        }

        fork = Position;
        Beams = beams;
        Permute(new int[beams]);
    }

    /// <summary>Reads one token per beam as a single parallel step. Returns the logits for each beam.</summary>
    public float[][] Race(ReadOnlySpan<int> tokens)
    {
        if (Beams < 2 || tokens.Length != Beams)
        {
            throw new PRIDENEXException($"Inkling engine: {tokens.Length} tokens do not match {Beams} beams");
        }

        // At this divergence the next write would land on the tail row still holding the fork
        // position.
        if (Position - fork >= TailLength)
        {
            throw new PRIDENEXException($"Inkling engine: the beams diverged for more than {TailLength} tokens");
        }

        var timer = Stopwatch.StartNew();
        var plan = Run(tokens, tokens.Length, true);
        var logits = plan.Logits.As<float>();
        var result = new float[tokens.Length][];
        for (var t = 0; t < result.Length; t++)
        {
            result[t] = logits.Slice(t * Config.PaddedVocabSize, Config.VocabSize).ToArray();
        }

        LastRunMilliseconds = timer.Elapsed.TotalMilliseconds;
        return result;
    }

    /// <summary>Overwrites each beam with the beam given at its index, unless every beam keeps its own.</summary>
    public void Select(ReadOnlySpan<int> sources)
    {
        if (Beams < 2 || sources.Length != Beams)
        {
            throw new PRIDENEXException($"Inkling engine: {sources.Length} sources do not match {Beams} beams");
        }
        for (var i = 0; i < sources.Length; i++)
        {
            if (sources[i] != i)
            {
                Permute(sources);
                return;
            }
        }
    }

    /// <summary>Moves the keys and values read since the fork, up to <paramref name="position"/>, from the beam tails into the shared caches.</summary>
    public void Share(int position)
    {
        if (Beams < 2 || position < fork || position > Position)
        {
            throw new PRIDENEXException($"Inkling engine: cannot share up to {position}");
        }

        if (position == fork)
        {
            return;
        }

        var kv = Config.KVHeads * Config.HeadDim;
        var count = position - fork;
        var settle = Compile("inkling|settle", "inkling_settle", () => $$"""
            layout(local_size_x = {{tile}}) in;
            layout(push_constant) uniform Args { Floats tail; Floats cache; uint first; uint count; uint wrap; uint width; } p;

            void main()
            {
                GRID_LOOP(i, p.count * p.width)
                {
                    uint j = p.first + i / p.width;
                    p.cache.v[j * p.width + i % p.width] = p.tail.v[(j % p.wrap) * p.width + i % p.width];
                }
            }
            """);
        for (var l = 0; l < keys.Length; l++)
        {
            settle.Launch((uint)Groups(count * kv, tile), 1, 1, KernelArg.Read(key_tails[l]), keys[l], (KernelArg)fork, (KernelArg)count, (KernelArg)TailLength, (KernelArg)kv);
            settle.Launch((uint)Groups(count * kv, tile), 1, 1, KernelArg.Read(value_tails[l]), values[l], (KernelArg)fork, (KernelArg)count, (KernelArg)TailLength, (KernelArg)kv);
        }

        fork = position;
    }

    /// <summary>Keeps one beam, making it the engine proper.</summary>
    public void Join(int winner)
    {
        if (Beams < 2 || winner < 0 || winner >= Beams)
        {
            throw new PRIDENEXException($"Inkling engine: beam {winner} cannot be joined");
        }

        Select(Enumerable.Repeat(winner, Beams).ToArray());
        Share(Position);
        Beams = 1;
    }

    /// <summary>Overwrites every beam with another through the spare, which is wide enough to hold all of them.</summary>
    private void Permute(ReadOnlySpan<int> sources)
    {
        var beams = sources.Length;
        var kv = Config.KVHeads * Config.HeadDim;
        var count = Position - fork;
        var kernel = Compile("inkling|permute", "inkling_permute", () => $$"""
            layout(local_size_x = {{tile}}) in;
            layout(push_constant) uniform Args { Floats x; Floats y; uint row; uint first; uint count; uint wrap; uint width; uint s0; uint s1; uint s2; uint s3; uint s4; uint s5; uint s6; uint s7; } p;

            void main()
            {
                uint beam = gl_WorkGroupID.y;
                uint from = beam == 0u ? p.s0 : beam == 1u ? p.s1 : beam == 2u ? p.s2 : beam == 3u ? p.s3 : beam == 4u ? p.s4 : beam == 5u ? p.s5 : beam == 6u ? p.s6 : p.s7;
                GRID_LOOP(i, p.count * p.width)
                {
                    uint at = ((p.first + i / p.width) % p.wrap) * p.width + i % p.width;
                    p.y.v[beam * p.row + at] = p.x.v[from * p.row + at];
                }
            }
            """);
        var chosen = new int[max_sources];
        void Move(Tensor live, int row, int first, int length, int wrap, int size)
        {
            if (length == 0)
            {
                return;
            }

            var out_args = new List<KernelArg> { KernelArg.Read(live), spare, (KernelArg)row, (KernelArg)first, (KernelArg)length, (KernelArg)wrap, (KernelArg)size };
            var back_args = new List<KernelArg> { KernelArg.Read(spare), live, (KernelArg)row, (KernelArg)first, (KernelArg)length, (KernelArg)wrap, (KernelArg)size };
            for (var i = 0; i < max_sources; i++)
            {
                out_args.Add((KernelArg)chosen[i]);
                back_args.Add((KernelArg)i);
            }

            kernel.Launch((uint)Groups(length * size, tile), (uint)beams, 1u, CollectionsMarshal.AsSpan(out_args));
            kernel.Launch((uint)Groups(length * size, tile), (uint)beams, 1u, CollectionsMarshal.AsSpan(back_args));
        }

        // Unused source slots map to themselves, so every push constant holds a valid index.
        for (var i = 0; i < max_sources; i++)
        {
            chosen[i] = i < beams ? sources[i] : i;
        }

        for (var l = 0; l < keys.Length; l++)
        {
            // A range of one row with wrap 1 and size ring_stride copies each beam's whole ring.
            Move(rings[l], ring_stride, 0, 1, 1, ring_stride);
            // Copies only the circular range of tail rows written since the fork, starting at fork
            // % TailLength.
            Move(key_tails[l], TailLength * kv, fork % TailLength, count, TailLength, kv);
            Move(value_tails[l], TailLength * kv, fork % TailLength, count, TailLength, kv);
        }
    }

    /// <summary>Rejects tokens that were read since <paramref name="position"/>. Only the position moves.</summary>
    public void Rewind(int position)
    {
        if (Beams > 1 || position > Position || Position - position > ring - 3)
        {
            throw new PRIDENEXException($"Inkling engine: cannot rewind from {Position} to {position}");
        }

        Position = position;
    }

    /// <summary>
    /// Snapshots clone only the rolling rings. Cache rows up to the saved position stay untouched
    /// as long as the engine does not rewrite them.
    /// </summary>
    public Snapshot Save() => new([.. rings.Select(tensor => tensor.Clone())], Position);

    /// <summary>
    /// Only positions at or below the current one can be restored, because caches are not saved.
    /// Restoring also returns to a single beam.
    /// </summary>
    public void Restore(Snapshot snapshot)
    {
        if (snapshot.Position > Position)
        {
            throw new PRIDENEXException($"Inkling engine: cannot restore position {snapshot.Position}, the engine is at {Position}");
        }

        for (var l = 0; l < rings.Length; l++)
        {
            snapshot.Rings[l].CopyTo(rings[l]);
        }

        Position = snapshot.Position;
        Beams = 1;
    }

    /// <summary>
    /// Only the counters change. Attention reads only up to the position, and ring reads before
    /// position 0 count as zero, so stale data is not used.
    /// </summary>
    public void Reset()
    {
        Position = 0;
        Beams = 1;
    }

    /// <summary>
    /// Disposes the recorded graphs first, then the owned tensors, the embedding table and the
    /// weight file.
    /// </summary>
    public void Dispose()
    {
        foreach (var plan in plans.Values)
        {
            foreach (var graph in plan.Graphs)
            {
                graph.Dispose();
            }
        }

        plans.Clear();
        foreach (var tensor in owned)
        {
            tensor.Dispose();
        }

        owned.Clear();
        table?.Dispose();
        file?.Dispose();
    }
}
