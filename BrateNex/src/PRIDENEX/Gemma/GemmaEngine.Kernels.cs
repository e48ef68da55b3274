/*
 * Generates the GLSL compute kernels for the decoder's per-step work: norms, head norm with rotary
 * and cache write, gated GELU, four-pass attention, and the tail copy and beam permute. Each
 * kernel is then launched with its buffers and push constants. Normalize, Head, Gelu and Attend
 * record into `building`, the graph that Prepare or Unembed has open. Settle and Permute launch
 * their kernels directly, outside any plan. `racing` picks the position formula and whether key
 * and value rows live in the shared cache or in per-beam tails. The `control` buffer carries the
 * position in word 0 and the fork in word 1.
 */
using System.Runtime.InteropServices;
using static System.Math;

namespace PRIDENEX.Gemma;

/// <summary>The GLSL kernels of the engine and the calls that record them into a plan.</summary>
public sealed partial class GemmaEngine
{
    /// <summary>
    /// Workgroup size of the element-wise kernels, and the group size their Groups calls divide by.
    /// </summary>
    private const int tile = 64;
    /// <summary>
    /// Workgroup size of the kernels that reduce a whole row: Normalize, and the softmax in Attend.
    /// </summary>
    private const int wide = 256;
    /// <summary>
    /// Permute's push constants have eight source slots, s0 to s7, so at most eight beams can be
    /// remapped at once.
    /// </summary>
    private const int max_sources = 8;

    /// <summary>
    /// A workgroup reduction in two stages. The subgroup operation combines lanes, lane 0 of each
    /// subgroup stores its partial, and every invocation then folds all partials, so all of them
    /// return the same value. The barrier before the store keeps a second call, as in block_max
    /// followed by block_sum, from overwriting partials that other invocations are still reading.
    /// </summary>
    private const string reduce = """
        shared float reduction[64];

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

    /// <summary>
    /// Ceiling division. For example, Groups(130, 64) = 3, which covers 192 invocations for 130
    /// items.
    /// </summary>
    private static int Groups(int count, int size = 64) => (count + size - 1) / size;
    /// <summary>
    /// One split of the attention value sum per 128 positions, clamped to 1..32. A limit of 4096
    /// gives 32 splits, 1024 gives 8, and 100 gives 0, which is raised to 1.
    /// </summary>
    private static int Splits(int limit) => Clamp(limit / 128, 1, 32);

    private Kernel Compile(string key, string name, Func<string> source) => context.Kernel(key, name, source, (uint)subgroup);

    /// <summary>
    /// Records into `building`, so it works only while Prepare or Unembed has a graph open;
    /// otherwise `building` is null.
    /// </summary>
    private void Launch(Kernel kernel, int x, int y, int z, params ReadOnlySpan<KernelArg> args) => building.Launch(kernel, (uint)x, (uint)y, (uint)z, args);

    /// <summary>The row position of a kernel: race rows are beams at one position, other rows follow each other.</summary>
    private string Here => racing ? "uint(p.control.v[0])" : "uint(p.control.v[0]) + m";

    /// <summary>Bfloat16 rows to int8 rows of columns + 16 bytes, the first four of the extra bytes holding the row's scale.</summary>
    private Tensor Squeeze(Tensor source) => FusedLinear.Squeeze("Gemma", context, reduce, Compile, source);

    /// <summary>Up to four matrices over the same input rows in one launch (<see cref="FusedLinear"/>).</summary>
    private void Project(int rows, int columns, float cap, params ReadOnlySpan<Part> parts)
        => FusedLinear.Project("Gemma", subgroup, Compile, (kernel, groups, args) => Launch(kernel, groups, 1, 1, args), rows, columns, cap,
            [.. parts.ToArray().Select(part => new FusedLinear.Part(part.Weight, part.Input, part.Output, part.Rows, part.Act.ToString(),
                part.Act == Act.Softcap ? "total = p.cap * tanh(clamp(total / p.cap, -15.0, 15.0));" : ""))]);

    /// <summary>
    /// RMS norm over slices of <paramref name="width"/>: y = (a + norm(x · pre) · w) · post, where the weight and the
    /// addend are optional. The residual adds pass the state as both a and y.
    /// </summary>
    private void Normalize(Tensor source, Tensor? weight, Tensor? addend, Tensor target, int width, int slices, int rows, float pre = 1f, float post = 1f)
    {
        // One 256-wide workgroup per slice. Grid y selects the slice and grid z the row, so the
        // slice's start is (row · slices + slice) · width. The weight is indexed by column only
        // and is shared by every slice. Example: width 4, x = (2, 2, 2, 2), pre = 1 gives mean
        // square 4 and inverse ≈ 0.5.
        var kernel = Compile("gemma|normalize", "gemma_normalize", () => $$"""
            layout(local_size_x = {{wide}}) in;
            layout(push_constant) uniform Args { Floats x; Floats w; Floats a; Floats y; uint width; uint weighted; uint added; float eps; float pre; float post; } p;
            {{reduce}}
            void main()
            {
                uint base = (gl_WorkGroupID.z * gl_NumWorkGroups.y + gl_WorkGroupID.y) * p.width;
                float energy = 0.0;
                for (uint i = gl_LocalInvocationID.x; i < p.width; i += {{wide}}u)
                {
                    float value = p.x.v[base + i] * p.pre;
                    energy += value * value;
                }
                float inverse = inversesqrt(block_sum(energy) / float(p.width) + p.eps);
                for (uint i = gl_LocalInvocationID.x; i < p.width; i += {{wide}}u)
                {
                    float value = p.x.v[base + i] * p.pre * inverse * (p.weighted != 0u ? p.w.v[i] : 1.0);
                    if (p.added != 0u) value += p.a.v[base + i];
                    p.y.v[base + i] = value * p.post;
                }
            }
            """);
        // A missing weight or addend is replaced by the source buffer, and a zero flag tells the
        // kernel to ignore it, which keeps the argument list fixed. When addend and target are the
        // same tensor, each element is read before the same invocation writes it.
        Launch(kernel, 1, slices, rows, KernelArg.Read(source), KernelArg.Read(weight ?? source), KernelArg.Read(addend ?? source), target,
            (KernelArg)width, (KernelArg)(weight is not null), (KernelArg)(addend is not null), (KernelArg)Config.Epsilon, (KernelArg)pre, (KernelArg)post);
    }

    /// <summary>
    /// Per head: RMS norm with an optional weight, then the rotary turn when frequencies are given, written to plain rows
    /// or, for keys and values, to the cache row of the position (the beam's tail row in a race), packed to 16 bits when half.
    /// </summary>
    private void Head(Tensor source, Tensor? weight, Tensor? frequencies, Tensor target, int heads, int width, int rows, bool cached, bool half)
    {
        // The shared line is sized for the wider head kind, so one source serves both sliding and
        // full layers.
        var line = Max(Config.HeadDim, Config.GlobalHeadDim);
        // Without caching, a head returns to its input slot. Cached rows go to the cache row of
        // their position, laid out position, then head, then width. In a race, beam m uses tail
        // row m · TailLength + position % TailLength; for example, beam 2 at position 300 writes
        // row 556.
        var place = !cached ? "base" : racing ? $"((m * {TailLength}u + position % {TailLength}u) * p.heads + head) * p.width" : "(position * p.heads + head) * p.width";
        // The half store puts two neighbouring values in one word, so the float offset is halved
        // and each head fills width / 2 words.
        var store = half
            ? "for (uint i = gl_LocalInvocationID.x; i < half_width; i += 64u) p.y.v[target / 2u + i] = packHalf2x16(vec2(line[2u * i], line[2u * i + 1u]));"
            : "for (uint i = gl_LocalInvocationID.x; i < p.width; i += 64u) p.y.v[target + i] = line[i];";
        // Cached, racing, half and the line width all change the generated source, so each
        // combination needs its own key.
        var kernel = Compile($"gemma|head|{cached}|{racing}|{half}|{line}", "gemma_head", () => $$"""
            layout(local_size_x = 64) in;
            layout(push_constant) uniform Args { Floats x; Floats w; Floats freq; {{(half ? "Uints" : "Floats")}} y; Ints control; uint heads; uint width; float eps; uint weighted; uint rotate; } p;
            {{reduce}}
            shared float line[{{line}}];

            void main()
            {
                uint head = gl_WorkGroupID.y, m = gl_WorkGroupID.z, position = {{Here}}, base = (m * p.heads + head) * p.width, half_width = p.width / 2u;
                float energy = 0.0;
                for (uint i = gl_LocalInvocationID.x; i < p.width; i += 64u)
                {
                    float value = p.x.v[base + i];
                    energy += value * value;
                }
                float inverse = inversesqrt(block_sum(energy) / float(p.width) + p.eps);
                for (uint i = gl_LocalInvocationID.x; i < p.width; i += 64u) line[i] = p.x.v[base + i] * inverse * (p.weighted != 0u ? p.w.v[i] : 1.0);
                barrier();
                if (p.rotate != 0u)
                {
                    // Rotate-half layout: element i turns with element i + width / 2.
                    for (uint i = gl_LocalInvocationID.x; i < half_width; i += 64u)
                    {
                        float angle = float(position) * p.freq.v[i], c = cos(angle), s = sin(angle), a = line[i], b = line[i + half_width];
                        line[i] = a * c - b * s;
                        line[i + half_width] = b * c + a * s;
                    }
                    barrier();
                }
                uint target = {{place}};
                {{store}}
            }
            """);
        // One 64-wide group per head per row. For keys and values, `heads` is the layer's group
        // count. A rotated pair whose frequency is zero has angle zero and keeps its values.
        Launch(kernel, 1, heads, rows, KernelArg.Read(source), KernelArg.Read(weight ?? source), KernelArg.Read(frequencies ?? source), target, KernelArg.Read(control),
            (KernelArg)heads, (KernelArg)width, (KernelArg)Config.Epsilon, (KernelArg)(weight is not null), (KernelArg)(frequencies is not null));
    }

    /// <summary>y = gelu_tanh(a) · b, where b's rows are <paramref name="stride"/> wide and read from <paramref name="offset"/>.</summary>
    private void Gelu(Tensor gates, Tensor other, Tensor target, int width, int stride, int offset, int rows)
    {
        // Clamping the tanh argument to ±15 leaves the result unchanged in practice, since tanh is
        // already ±1 there. `gates` may also be the target: each invocation reads element i before
        // writing it.
        var kernel = Compile("gemma|gelu", "gemma_gelu", () => $$"""
            layout(local_size_x = {{tile}}) in;
            layout(push_constant) uniform Args { Floats a; Floats b; Floats y; uint width; uint stride; uint offset; uint count; } p;

            void main()
            {
                GRID_LOOP(i, p.count)
                {
                    float g = p.a.v[i], inner = clamp(0.7978845608 * (g + 0.044715 * g * g * g), -15.0, 15.0);
                    p.y.v[i] = 0.5 * g * (1.0 + tanh(inner)) * p.b.v[(i / p.width) * p.stride + p.offset + i % p.width];
                }
            }
            """);
        // With stride equal to width and offset 0, b has a's layout. For the per-layer inputs, the
        // stride of Layers · per_layer and an offset of Index · per_layer select that layer's
        // slice of each row.
        Launch(kernel, Groups(rows * width, tile), 1, 1, KernelArg.Read(gates), KernelArg.Read(other), target, (KernelArg)width, (KernelArg)stride, (KernelArg)offset, (KernelArg)(rows * width));
    }

    /// <summary>
    /// Attention at scale 1 over the layer's cache: scores, softmax, split sums of the values and their merge. Sliding
    /// layers see the last SlidingWindow positions; race rows read their own tail from the fork on.
    /// </summary>
    private void Attend(Layer layer, int rows)
    {
        var config = Config;
        // Scores are stored with `limit` as their row stride. That fits the scores buffer of
        // max_context columns only because limit never exceeds max_context.
        var limit = layer.Full ? max_context : Min(max_context, config.SlidingWindow);
        var heads = config.Heads;
        // Heads are read as vec4 quads, so a head width is taken to be a multiple of 4.
        var quads = layer.Width / 4;
        var splits = Splits(limit);
        // Ceiling of limit / splits. For example, limit 1024 gives 8 splits of 128 positions;
        // split s covers t from s · 128 up to min(count, (s + 1) · 128).
        var span = (limit + splits - 1) / splits;
        // Keys may be packed to 16 bits, values are always floats.
        var half = Options.HalfCache;
        var cache = half ? "Uints" : "Floats4";
        var load = half
            ? "vec4 load(Uints b, uint q) { return vec4(unpackHalf2x16(b.v[q * 2u]), unpackHalf2x16(b.v[q * 2u + 1u])); }"
            : "vec4 load(Floats4 b, uint q) { return b.v[q]; }";
        // In a race, positions from the fork on hold different rows in each beam, so they are read
        // from the beam's tail; earlier positions come from the shared cache.
        var apart = racing ? "at >= uint(p.control.v[1])" : "false";
        // The quad offset of position `at` for kv group `group`: either the beam's tail row or the
        // cache row at, then group, then quads. Since at = position − t, score t = 0 is the newest
        // position.
        var source = $"({apart} ? ((m * {TailLength}u + at % {TailLength}u) * p.groups + group) * p.quads : (at * p.groups + group) * p.quads)";
        // One invocation per visible position, t < min(limit, position + 1). No scale is applied
        // to the dot product. Query heads share kv groups in blocks: with 8 heads and 2 groups,
        // heads 0 to 3 read group 0.
        var scorer = Compile($"gemma|scores|{racing}|{half}", "gemma_scores", () => $$"""
            layout(local_size_x = {{tile}}) in;
            layout(push_constant) uniform Args { Floats4 query; {{cache}} keys; {{cache}} tail; Floats scores; Ints control; uint heads; uint quads; uint groups; uint limit; } p;
            {{load}}

            void main()
            {
                uint head = gl_WorkGroupID.y, m = gl_WorkGroupID.z, position = {{Here}}, group = head / (p.heads / p.groups), own = (m * p.heads + head) * p.quads;
                GRID_LOOP(t, min(p.limit, position + 1u))
                {
                    uint at = position - t, source = {{source}};
                    {{cache}} held = {{apart}} ? p.tail : p.keys;
                    float sum = 0.0;
                    for (uint d = 0u; d < p.quads; d++) sum += dot(p.query.v[own + d], load(held, source + d));
                    p.scores.v[(m * p.heads + head) * p.limit + t] = sum;
                }
            }
            """);
        // Softmax in place over the first `count` scores, with the peak subtracted before exp.
        // Invocations that have no score start from −1e30, so they never raise the peak.
        var weigher = Compile($"gemma|attend_weights|{racing}", "gemma_attend_weights", () => $$"""
            layout(local_size_x = {{wide}}) in;
            layout(push_constant) uniform Args { Floats scores; Ints control; uint heads; uint limit; } p;
            {{reduce}}
            void main()
            {
                uint head = gl_WorkGroupID.y, m = gl_WorkGroupID.z, count = min(p.limit, {{Here}} + 1u), base = (m * p.heads + head) * p.limit;
                float peak = -1e30;
                for (uint t = gl_LocalInvocationID.x; t < count; t += {{wide}}u) peak = max(peak, p.scores.v[base + t]);
                peak = block_max(peak);
                float total = 0.0;
                for (uint t = gl_LocalInvocationID.x; t < count; t += {{wide}}u) total += exp(p.scores.v[base + t] - peak);
                total = block_sum(total);
                for (uint t = gl_LocalInvocationID.x; t < count; t += {{wide}}u) p.scores.v[base + t] = exp(p.scores.v[base + t] - peak) / total;
            }
            """);
        // Grid x covers every head and quad, y the splits, and z the rows. A split that starts
        // past `count` runs no iterations and stores zeros, which keeps the merge correct for
        // short contexts.
        var mixer = Compile($"gemma|attend_values|{racing}", "gemma_attend_values", () => $$"""
            layout(local_size_x = {{tile}}) in;
            layout(push_constant) uniform Args { Floats scores; Floats4 values; Floats4 tail; Floats4 partial; Ints control; uint heads; uint quads; uint groups; uint limit; uint span; uint splits; } p;

            void main()
            {
                uint split = gl_WorkGroupID.y, m = gl_WorkGroupID.z, position = {{Here}}, count = min(p.limit, position + 1u);
                GRID_LOOP(i, p.heads * p.quads)
                {
                    uint head = i / p.quads, quad = i % p.quads, group = head / (p.heads / p.groups), last = min(count, (split + 1u) * p.span);
                    vec4 sum = vec4(0.0);
                    for (uint t = split * p.span; t < last; t++)
                    {
                        uint at = position - t, source = {{source}};
                        Floats4 held = {{apart}} ? p.tail : p.values;
                        sum += p.scores.v[(m * p.heads + head) * p.limit + t] * held.v[source + quad];
                    }
                    p.partial.v[((m * p.heads + head) * p.splits + split) * p.quads + quad] = sum;
                }
            }
            """);
        // i / quads is the row · heads + head index, so the loop adds the same quad across every
        // split. The partial buffer holds Splits(max_context) splits, which is never fewer than
        // Splits(limit).
        var merge = Compile("gemma|attend_merge", "gemma_attend_merge", () => $$"""
            layout(local_size_x = {{tile}}) in;
            layout(push_constant) uniform Args { Floats4 partial; Floats4 y; uint count; uint quads; uint splits; } p;

            void main()
            {
                GRID_LOOP(i, p.count)
                {
                    vec4 sum = vec4(0.0);
                    for (uint split = 0u; split < p.splits; split++) sum += p.partial.v[(i / p.quads * p.splits + split) * p.quads + i % p.quads];
                    p.y.v[i] = sum;
                }
            }
            """);
        // A sharing layer reads the cache and tails of the layer in its Slot, not its own.
        var slot = layer.Slot;
        // The scorer, weigher, mixer and merge run in this order, each reading the buffer the
        // previous one wrote.
        Launch(scorer, Groups(limit, tile), heads, rows, KernelArg.Read(query), KernelArg.Read(keys[slot]!), KernelArg.Read(key_tails[slot]!), scores, KernelArg.Read(control),
            (KernelArg)heads, (KernelArg)quads, (KernelArg)layer.Groups, (KernelArg)limit);
        Launch(weigher, 1, heads, rows, scores, KernelArg.Read(control), (KernelArg)heads, (KernelArg)limit);
        Launch(mixer, Groups(heads * quads, tile), splits, rows, KernelArg.Read(scores), KernelArg.Read(values[slot]!), KernelArg.Read(value_tails[slot]!), partial, KernelArg.Read(control),
            (KernelArg)heads, (KernelArg)quads, (KernelArg)layer.Groups, (KernelArg)limit, (KernelArg)span, (KernelArg)splits);
        Launch(merge, Groups(rows * heads * quads, tile), 1, 1, KernelArg.Read(partial), attended, (KernelArg)(rows * heads * quads), (KernelArg)quads, (KernelArg)splits);
    }

    /// <summary>Copies beam 0's tail rows of positions first .. first + count - 1 into the shared cache.</summary>
    private void Settle(Tensor tail, Tensor cache, int first, int count)
    {
        // 32-bit words per cache row. The copy moves raw words, so the same kernel serves float
        // caches and half-packed keys: 512 floats are 512 words, 512 halves are 256 words.
        var words = (int)(cache.Bytes / cache.Shape[0] / 4);
        // The tail index has no beam term, so rows always come from beam 0's block.
        var kernel = Compile("gemma|settle", "gemma_settle", () => $$"""
            layout(local_size_x = {{tile}}) in;
            layout(push_constant) uniform Args { Uints tail; Uints cache; uint first; uint count; uint width; } p;

            void main()
            {
                GRID_LOOP(i, p.count * p.width)
                {
                    uint j = p.first + i / p.width;
                    p.cache.v[j * p.width + i % p.width] = p.tail.v[(j % {{TailLength}}u) * p.width + i % p.width];
                }
            }
            """);
        kernel.Launch((uint)Groups(count * words, tile), 1, 1, KernelArg.Read(tail), cache, (KernelArg)first, (KernelArg)count, (KernelArg)words);
    }

    /// <summary>Overwrites beam i's tail rows since the fork with those of beam sources[i], through the spare.</summary>
    private void Permute(IReadOnlyList<int> sources)
    {
        var beams = sources.Count;
        // Tail rows exist only for positions from the fork up to the current position.
        var count = Position - fork;
        if (count == 0)
        {
            return;
        }

        var kernel = Compile("gemma|permute", "gemma_permute", () => $$"""
            layout(local_size_x = {{tile}}) in;
            layout(push_constant) uniform Args { Uints x; Uints y; uint row; uint first; uint count; uint width; uint s0; uint s1; uint s2; uint s3; uint s4; uint s5; uint s6; uint s7; } p;

            void main()
            {
                uint beam = gl_WorkGroupID.y;
                uint from = beam == 0u ? p.s0 : beam == 1u ? p.s1 : beam == 2u ? p.s2 : beam == 3u ? p.s3 : beam == 4u ? p.s4 : beam == 5u ? p.s5 : beam == 6u ? p.s6 : p.s7;
                GRID_LOOP(i, p.count * p.width)
                {
                    uint at = ((p.first + i / p.width) % {{TailLength}}u) * p.width + i % p.width;
                    p.y.v[beam * p.row + at] = p.x.v[from * p.row + at];
                }
            }
            """);
        // Copies go out to the spare and then back. When beams swap, as with sources [1, 0], a
        // direct copy would read rows that the same pass had already overwritten.
        void Move(Tensor live)
        {
            var words = (int)(live.Bytes / live.Shape[0] / 4);
            // One beam's whole tail in words. The spare uses this same stride, and its cache_words
            // columns cover the widest kv row, so every tail fits.
            var row = TailLength * words;
            var out_args = new List<KernelArg> { KernelArg.Read(live), spare, (KernelArg)row, (KernelArg)fork, (KernelArg)count, (KernelArg)words };
            var back_args = new List<KernelArg> { KernelArg.Read(spare), live, (KernelArg)row, (KernelArg)fork, (KernelArg)count, (KernelArg)words };
            for (var i = 0; i < max_sources; i++)
            {
                // The outward pass reads beam sources[i]. Slots past the beam count get their own
                // index, but no group runs for them.
                out_args.Add((KernelArg)(i < beams ? sources[i] : i));
                // The return pass is the identity, copying spare beam i back to live beam i.
                back_args.Add((KernelArg)i);
            }

            // Grid y equals the new beam count, so only beams 0 to count − 1 are written.
            kernel.Launch((uint)Groups(count * words, tile), (uint)beams, 1u, CollectionsMarshal.AsSpan(out_args));
            kernel.Launch((uint)Groups(count * words, tile), (uint)beams, 1u, CollectionsMarshal.AsSpan(back_args));
        }

        for (var l = 0; l < keys.Length; l++)
        {
            // Only layers that own their keys and values have tails; sharing layers read the
            // owner's.
            if (key_tails[l] is not null)
            {
                Move(key_tails[l]!);
                Move(value_tails[l]!);
            }
        }
    }
}
