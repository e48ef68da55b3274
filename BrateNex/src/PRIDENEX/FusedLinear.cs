/*
 * Multiplies the same input rows by up to four weight matrices in one compute launch, and packs
 * bfloat16 matrices into the INT8 rows that launch can read. Project sizes the work, generates
 * GLSL with the shapes baked in as defines, gets the kernel from the engine's cache under a key
 * naming those values, and passes push constants in the order the Args block declares. All parts'
 * output rows form one numbered range; each subgroup takes R consecutive rows, finds its part from
 * prefix sums and writes row-major output, input rows by that part's rows. Squeeze makes the INT8
 * rows, each with its float scale.
 */
using static System.Math;

namespace PRIDENEX;

/// <summary>
/// The fused linear kernel of the Gemma and Inkling engines: up to four matrices over the same input rows in one
/// launch, each subgroup summing whole output rows; and the packing of bfloat16 matrices into the INT8 rows it reads.
/// </summary>
internal static class FusedLinear
{
    /// <summary>One matrix of a projection; <paramref name="Apply"/> is the GLSL that changes its finished sum
    /// <c>total</c> (an activation named <paramref name="Act"/>), or empty.</summary>
    internal readonly record struct Part(Tensor Weight, Tensor Input, Tensor Output, int Rows, string Act, string Apply);

    private const int wide = 256;
    private const int accumulators = 16;

    /// <summary>
    /// GLSL for the number of rows before part index: 0 gives "0u", 2 gives "p.n0 + p.n1".
    /// </summary>
    private static string PartialSum(int index) => index == 0 ? "0u" : string.Join(" + ", Enumerable.Range(0, index).Select(i => $"p.n{i}"));

    /// <param name="engine">The engine's name, which its kernels' keys and its errors carry.</param>
    /// <param name="compile">The engine's kernel cache: key, name and the source made on a miss.</param>
    /// <param name="launch">Records the kernel into the engine's plan with this many groups and these arguments.</param>
    /// <param name="profile">Profiled runs keep a kernel apart for each fused output size.</param>
    internal static void Project(string engine, int subgroup, Func<string, string, Func<string>, Kernel> compile,
        Action<Kernel, int, KernelArg[]> launch, int rows, int columns, float cap, Part[] list, bool profile = false)
    {
        var count = list.Length;
        var summed = list.Sum(part => part.Rows);
        // R, the output rows one subgroup sums. It is larger for bigger fusions: 6144 rows give 2,
        // 1536 give 1. When every part's row count is a multiple of R, all prefix sums are too, so
        // a subgroup's R rows never straddle two parts. One indivisible part drops R to 1.
        var per = summed >= 8192 ? 4 : summed >= 2048 ? 2 : 1;
        if (list.Any(part => part.Rows % per != 0))
        {
            per = 1;
        }

        // MC, the input rows summed per pass. It must divide rows, because the pass loop steps by
        // MC with no bounds check, and MC times R stays within 16 accumulators. Example: rows 12,
        // R 2 gives 8, then 7, then 6.
        var chunk = Min(rows, accumulators / per);
        while (rows % chunk != 0)
        {
            chunk--;
        }

        // One kernel reads one weight layout, so the parts cannot mix INT8 and bfloat16.
        var compact = list[0].Weight.DType == DType.Int8;
        if (list.Any(part => (part.Weight.DType == DType.Int8) != compact))
        {
            throw new PRIDENEXException($"{engine} engine: fused matrices must share their format");
        }

        // Builds a chain of ternaries on segment that picks the part's value: with three parts,
        // segment == 0u ? v0 : segment == 1u ? v1 : v2.
        string GlobalAt(Func<int, string> value) => string.Concat(Enumerable.Range(0, count - 1).Select(i => $"segment == {i}u ? {value(i)} : ")) + value(count - 1);

        // INT8 rows hold K/16 uvec4 words of 16 signed bytes each, plus one uvec4 whose x is the
        // scale. The shifts sign-extend each byte, lowest first. Bfloat16 rows hold eight values
        // per uvec4, and shifting or masking the halves makes each one a float32.
        var inner = compact
        ? """
                for (uint c = lane; c < K / 16u; c += S)
                    [[unroll]] for (uint r = 0u; r < R; r++)
                    {
                        uvec4 word = base + r < limit ? W.v[(base + r) * (K / 16u + 1u) + c] : uvec4(0u);
                        [[unroll]] for (uint q = 0u; q < 4u; q++)
                        {
                            vec4 w = vec4((ivec4(word[q]) << ivec4(24, 16, 8, 0)) >> 24);
                            [[unroll]] for (uint mm = 0u; mm < MC; mm++) acc[mm][r] += dot(w, X.v[(m0 + mm) * (K / 4u) + c * 4u + q]);
                        }
                    }
                """
        : """
                for (uint c = lane; c < K / 8u; c += S)
                    [[unroll]] for (uint r = 0u; r < R; r++)
                    {
                        uvec4 word = base + r < limit ? W.v[(base + r) * (K / 8u) + c] : uvec4(0u);
                        vec4 a = uintBitsToFloat(uvec4(word.x << 16, word.x & 0xffff0000u, word.y << 16, word.y & 0xffff0000u));
                        vec4 b = uintBitsToFloat(uvec4(word.z << 16, word.z & 0xffff0000u, word.w << 16, word.w & 0xffff0000u));
                        [[unroll]] for (uint mm = 0u; mm < MC; mm++)
                        {
                            uint xi = (m0 + mm) * (K / 4u) + c * 2u;
                            acc[mm][r] += dot(a, X.v[xi]) + dot(b, X.v[xi + 1u]);
                        }
                    }
                """;
        // The key names every value baked into the source, so one shape never reuses another's
        // kernel.
        var variant = $"|{rows}|{columns}|{per}|{chunk}|{compact}|{string.Join(',', list.Select(part => part.Act))}" + (profile ? $"|{summed}" : "");
        var kernel = compile($"{engine.ToLowerInvariant()}|linear{variant}", $"{engine.ToLowerInvariant()}_linear", () => $$"""
            layout(local_size_x = {{wide}}) in;
            layout(push_constant) uniform Args { {{string.Concat(Enumerable.Range(0, count).Select(i => $"Floats4 x{i}; Uints4 w{i}; Floats o{i}; "))}}uint n0; uint n1; uint n2; uint n3; float cap; } p;
            #define M {{rows}}u
            #define MC {{chunk}}u
            #define K {{columns}}u
            #define R {{per}}u
            #define S {{subgroup}}u

            void main()
            {
                uint lane = gl_SubgroupInvocationID;
                uint global = (gl_WorkGroupID.x * gl_NumSubgroups + gl_SubgroupID) * R;
                uint segment = {{string.Concat(Enumerable.Range(0, count - 1).Select(i => $"global < {PartialSum(i + 1)} ? {i}u : "))}}{{count - 1}}u;
                uint base = global - ({{GlobalAt(PartialSum)}}), limit = {{GlobalAt(i => $"p.n{i}")}};
                Floats4 X = {{GlobalAt(i => $"p.x{i}")}};
                Uints4 W = {{GlobalAt(i => $"p.w{i}")}};
                Floats OUT = {{GlobalAt(i => $"p.o{i}")}};

                for (uint m0 = 0u; m0 < M; m0 += MC)
                {
                    float acc[MC][R];
                    [[unroll]] for (uint mm = 0u; mm < MC; mm++)
                        [[unroll]] for (uint r = 0u; r < R; r++) acc[mm][r] = 0.0;

            {{inner}}

                    [[unroll]] for (uint mm = 0u; mm < MC; mm++)
                        [[unroll]] for (uint r = 0u; r < R; r++)
                        {
                            float total = subgroupAdd(acc[mm][r]);
                            if (lane == (mm * R + r) % S && base + r < limit)
                            {
                                {{(compact ? "total *= uintBitsToFloat(W.v[(base + r) * (K / 16u + 1u) + K / 16u].x);" : "")}}
                                {{string.Concat(list.Select((part, i) => part.Apply.Length > 0 ? $"if (segment == {i}u) {part.Apply} " : ""))}}
                                OUT.v[(m0 + mm) * limit + base + r] = total;
                            }
                        }
                }
            }
            """);
        // Each part adds its input, weight and output in the x, w, o order of the Args block.
        var tensors = new List<KernelArg>();
        foreach (var part in list)
        {
            tensors.AddRange((KernelArg[])[KernelArg.Read(part.Input), KernelArg.Read(part.Weight), part.Output]);
        }

        // The block always declares four row counts; the missing parts get zero.
        for (var i = 0; i < 4; i++)
        {
            tensors.Add((KernelArg)(i < count ? list[i].Rows : 0));
        }

        // cap fills the last field, p.cap, which the Apply text can read.
        tensors.Add((KernelArg)cap);
        // Output rows per workgroup: with subgroups of 32, eight subgroups times R 2 give 16.
        var group = per * (wide / subgroup);
        // Rounded up, so the last group can run past the final part. Those rows land in the last
        // segment with base at or past limit, and the guard skips their writes.
        launch(kernel, (summed + group - 1) / group, [.. tensors]);
    }

    /// <summary>Bfloat16 rows to the INT8 rows that <see cref="Project"/> reads.</summary>
    /// <param name="reduce">The engine's GLSL reductions, block_max among them.</param>
    internal static Tensor Squeeze(string engine, NeuralContext context, string reduce, Func<string, string, Func<string>, Kernel> compile,
        Tensor source)
    {
        var rows = source.Shape[0];
        var columns = source.Shape[1];
        // At most 1024 rows go along y, and z counts the blocks of them: 2500 rows give a 1 by
        // 1024 by 3 grid, and the live test idles the 572 spare groups.
        var per = Min(rows, 1024);
        if (source.DType != DType.BFloat16 || columns % 16 != 0)
        {
            // Sixteen columns fill one uvec4 word of the INT8 row, the unit Project reads.
            throw new PRIDENEXException($"{engine} engine: a {source.DType} matrix with {columns} columns cannot be packed to INT8");
        }

        // The 16 extra bytes per row are the uvec4 whose first word holds the row's scale, at word
        // columns/4, after the packed bytes.
        var target = Tensor.Empty([rows, columns + 16], DType.Int8, context);
        var kernel = compile($"{engine.ToLowerInvariant()}|squeeze", $"{engine.ToLowerInvariant()}_squeeze", () => $$"""
            layout(local_size_x = {{wide}}) in;
            layout(push_constant) uniform Args { Uints source; Uints target; uint rows; uint columns; uint span; } p;
            {{reduce}}
            void main()
            {
                uint row = gl_WorkGroupID.z * p.span + gl_WorkGroupID.y, pairs = p.columns / 2u, words = p.columns / 4u;
                bool live = row < p.rows;
                float peak = 0.0;
                if (live)
                    for (uint i = gl_LocalInvocationID.x; i < pairs; i += {{wide}}u)
                    {
                        uint pair = p.source.v[row * pairs + i];
                        peak = max(peak, max(abs(uintBitsToFloat(pair << 16)), abs(uintBitsToFloat(pair & 0xffff0000u))));
                    }
                peak = block_max(peak);
                float scale = peak > 0.0 ? peak / 127.0 : 1.0;
                if (live)
                {
                    for (uint i = gl_LocalInvocationID.x; i < words; i += {{wide}}u)
                    {
                        uint low = p.source.v[row * pairs + i * 2u], high = p.source.v[row * pairs + i * 2u + 1u];
                        ivec4 q = ivec4(clamp(round(uintBitsToFloat(uvec4(low << 16, low & 0xffff0000u, high << 16, high & 0xffff0000u)) / scale), -127.0, 127.0));
                        p.target.v[row * (words + 4u) + i] = uint(q.x & 255) | (uint(q.y & 255) << 8) | (uint(q.z & 255) << 16) | (uint(q.w & 255) << 24);
                    }
                    if (gl_LocalInvocationID.x == 0u) p.target.v[row * (words + 4u) + words] = floatBitsToUint(scale);
                }
            }
            """);
        // Each workgroup of 256 invocations handles one row. Every invocation reaches block_max,
        // with peak 0 on a spare row. The scale is the absolute peak over 127, or 1 for an
        // all-zero row. Values are rounded to steps of it, clamped to ±127 and packed four to a
        // word, lowest byte first.
        kernel.Launch(1, (uint)per, (uint)((rows + per - 1) / per), KernelArg.Read(source), target, (KernelArg)rows, (KernelArg)columns, (KernelArg)per);
        return target;
    }
}
