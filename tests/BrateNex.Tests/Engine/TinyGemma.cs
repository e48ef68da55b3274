/*
 * Builds a small random Gemma-style text model and computes its logits on the host, so engine
 * tests can compare device results against them. The constructor draws every weight from one
 * fixed-seed Random and keeps two views of it. Weights holds floats for the host pass, and stored
 * holds HTensors for the file: either bfloat16 bits, or int8 codes with a per-row F32 scale. Write
 * packs the config, generation config, tokenizer and stored tensors into an .hmodel, optionally
 * renamed through HuggingFaceName. Squeeze changes only the host Weights, so it is called after
 * writing. Two instances built with the same int8 flag draw identical weights.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using PRIDENEX;
using static PRIDENEX.Gemma.Gemma;

namespace BrateNex.Tests.Engine;

/// <summary>
/// A tiny random Gemma 4 text model written with the project's HModelWriter (config.json, generation_config.json,
/// tokenizer.json and the weights under their short names), and a plain host forward pass of the same network.
/// Four layers [sliding, full, sliding, full], the last two sharing the caches of the first two; keys are values on
/// the full layers, per-layer inputs, double-wide shared MLPs, partial rotary and a final softcap.
/// </summary>
public sealed class TinyGemma
{
    /// <summary>
    /// Sliding layers use KV = 2 heads of width Dim = 32, and full layers use GlobalKV = 1 head of
    /// width GlobalDim = 64. Sliding attention sees the last Window = 4 positions, and the last
    /// Shared = 2 layers reuse earlier caches.
    /// </summary>
    public const int Vocabulary = 384, Hidden = 64, Heads = 4, KV = 2, Dim = 32, GlobalKV = 1, GlobalDim = 64, Mlp = 64, PerLayer = 16, Window = 4, Layers = 4, Shared = 2;
    public static readonly bool[] Full = [false, true, false, true];
    /// <summary>Token ids: 0-3 pad, eos, bos, unk; 4-259 the bytes; 260 '▁'; 261-354 printable ASCII; 355 '▁a'; then the added tokens.</summary>
    public const int Space = 260, SpaceA = 355, StartOfTurn = 356, EndOfTurn = 357;

    /// <summary>
    /// With $$$, interpolation takes triple braces, so the JSON's own braces stay literal. The
    /// extra text lands right after final_logit_softcapping inside text_config, so it must start
    /// with a comma.
    /// </summary>
    public static string Config(string? extra = null) => $$$"""
        {"text_config":{"hidden_activation":"gelu_pytorch_tanh","vocab_size":{{{Vocabulary}}},"hidden_size":{{{Hidden}}},"intermediate_size":{{{Mlp}}},
        "num_attention_heads":{{{Heads}}},"num_key_value_heads":{{{KV}}},"head_dim":{{{Dim}}},"global_head_dim":{{{GlobalDim}}},"num_global_key_value_heads":{{{GlobalKV}}},
        "layer_types":["sliding_attention","full_attention","sliding_attention","full_attention"],"sliding_window":{{{Window}}},
        "rope_parameters":{"sliding_attention":{"rope_type":"default","rope_theta":10000.0},"full_attention":{"rope_type":"proportional","partial_rotary_factor":0.25,"rope_theta":1000000.0}},
        "rms_norm_eps":1e-6,"hidden_size_per_layer_input":{{{PerLayer}}},"num_kv_shared_layers":{{{Shared}}},"attention_k_eq_v":true,"use_double_wide_mlp":true,
        "final_logit_softcapping":30.0{{{extra}}}}}
        """;

    /// <summary>
    /// With $$, double braces interpolate, which puts EndOfTurn (357) beside eos id 1.
    /// </summary>
    public static string Generation => $$"""{"eos_token_id":[1,{{EndOfTurn}}],"suppress_tokens":[0]}""";

    /// <summary>A BPE tokenizer.json over the layout above, padded with unused tokens up to the vocabulary size.</summary>
    public static string Tokenizer(params string[] added)
    {
        string[] specials = ["<start_of_turn>", "<end_of_turn>", .. added];
        var vocab = new List<string> { "<pad>", "<eos>", "<bos>", "<unk>" };
        // Byte tokens "<0x00>" through "<0xFF>" take ids 4–259 in byte order.
        vocab.AddRange(Enumerable.Range(0, 256).Select(b => $"<0x{b:X2}>"));
        vocab.Add("▁");
        // The 94 characters from '!' (33) through '~' (126) take ids 261–354.
        vocab.AddRange(Enumerable.Range(33, 94).Select(c => ((char)c).ToString()));
        vocab.Add("▁a");
        vocab.AddRange(specials);
        // Pads with unused tokens until the vocabulary holds exactly Vocabulary entries. With no
        // extra added tokens, 358 entries exist here, so 26 are added.
        vocab.AddRange(Enumerable.Range(0, Vocabulary - vocab.Count).Select(i => $"<unused{i}>"));
        var document = new
        {
            model = new { type = "BPE", vocab = vocab.Select((token, id) => (token, id)).ToDictionary(pair => pair.token, pair => pair.id), merges = new[] { "▁ a" } },
            added_tokens = new[] { 0, 1, 2, 3 }.Concat(Enumerable.Range(SpaceA + 1, specials.Length)).Select(id => new { id, content = vocab[id] }),
        };
        return JsonSerializer.Serialize(document);
    }

    /// <summary>The weights the host pass reads, by short name: bfloat16-rounded, or int8 codes times their row scale.</summary>
    public Dictionary<string, float[]> Weights { get; } = [];
    /// <summary>
    /// The tensors to write, by name: one for a bfloat16 matrix or F32 vector, and two for an int8
    /// matrix (the codes and name_scale).
    /// </summary>
    private readonly Dictionary<string, HTensor[]> stored = [];
    /// <summary>
    /// Holds each matrix's width so Squeeze can cut it into rows. Vectors are not recorded, so
    /// Squeeze leaves them alone.
    /// </summary>
    private readonly Dictionary<string, int> columns_of = [];
    private readonly Random random = new(1234);

    public TinyGemma(bool int8)
    {
        var widths = new[] { Heads * Dim, Heads * GlobalDim };
        void Matrix(string name, int rows, int columns, float bound = 0f)
        {
            // The default bound √(3/columns) gives uniform values of variance 1/columns; for
            // example, 64 columns give a bound of about 0.2165.
            bound = bound > 0 ? bound : MathF.Sqrt(3f / columns);
            var values = new float[rows * columns];
            if (int8)
            {
                var codes = new sbyte[values.Length];
                var scales = new float[rows];
                for (var r = 0; r < rows; r++)
                {
                    // Each row's scale is bound / 127 times a factor from 0.5 to 1.5, so row
                    // magnitudes differ and per-row scaling is exercised.
                    scales[r] = bound * (0.5f + random.NextSingle()) / 127f;
                    // Next(-127, 128) excludes its upper bound, so codes range over −127..127. The
                    // host value is the code times the row's scale.
                    for (var c = 0; c < columns; c++) values[r * columns + c] = (codes[r * columns + c] = (sbyte)random.Next(-127, 128)) * scales[r];
                }
                // The I8 tensor's byte length equals its code count, and its scale travels as a
                // separate F32 tensor.
                stored[name] = [new(name, "I8", [rows, columns], codes.Length, s => s.Write(MemoryMarshal.AsBytes(codes.AsSpan()))), Floats(name + "_scale", scales)];
            }
            else
            {
                var bits = new ushort[values.Length];
                // Shifting the float's bits right by 16 keeps the top half, which is bfloat16
                // truncated toward zero. Shifting back gives the host exactly the value the file
                // holds.
                for (var i = 0; i < values.Length; i++) values[i] = BitConverter.Int32BitsToSingle((bits[i] = (ushort)(BitConverter.SingleToInt32Bits((random.NextSingle() * 2 - 1) * bound) >> 16)) << 16);
                stored[name] = [new(name, "BF16", [rows, columns], bits.Length * 2L, s => s.Write(MemoryMarshal.AsBytes(bits.AsSpan())))];
            }
            Weights[name] = values;
            columns_of[name] = columns;
        }
        void Vector(string name, int length, float spread = 0.2f)
        {
            // Norm weights are 1 ± spread, so the default spread gives 0.8–1.2.
            var values = Enumerable.Range(0, length).Select(_ => 1 + spread * (random.NextSingle() * 2 - 1)).ToArray();
            stored[name] = [Floats(name, values)];
            Weights[name] = values;
        }

        // The embedding tables use the fixed bound 0.5 instead of the column-derived bound.
        Matrix("embed.weight", Vocabulary, Hidden, 0.5f);
        Vector("norm.weight", Hidden);
        // Each token's per-layer embedding row holds PerLayer values for every layer, 4 × 16 = 64
        // in all.
        Matrix("ple.embed.weight", Vocabulary, Layers * PerLayer, 0.5f);
        Matrix("ple.projection.weight", Layers * PerLayer, Hidden);
        Vector("ple.norm.weight", PerLayer);
        for (var l = 0; l < Layers; l++)
        {
            // Layer 3, for example, is full and shared, giving head width 64, one KV head and an
            // MLP width of 128.
            var (p, d, kv, m) = ($"layers.{l}.", Full[l] ? GlobalDim : Dim, Full[l] ? GlobalKV : KV, l >= Layers - Shared ? 2 * Mlp : Mlp);
            Matrix(p + "attn.q.weight", Heads * d, Hidden);
            Matrix(p + "attn.o.weight", Hidden, Heads * d);
            Vector(p + "attn.q_norm.weight", d);
            // Shared layers get no key or value weights, since they read an earlier layer's cache.
            if (l < Layers - Shared)
            {
                Matrix(p + "attn.k.weight", kv * d, Hidden);
                Vector(p + "attn.k_norm.weight", d);
                // Full layers have no v weight, because their values come from the key projection.
                if (!Full[l]) Matrix(p + "attn.v.weight", kv * d, Hidden);
            }
            foreach (var norm in new[] { "input_norm", "post_attn_norm", "pre_mlp_norm", "post_mlp_norm", "ple_norm" }) Vector($"{p}{norm}.weight", Hidden);
            Matrix(p + "mlp.gate.weight", m, Hidden);
            Matrix(p + "mlp.up.weight", m, Hidden);
            Matrix(p + "mlp.down.weight", Hidden, m);
            Matrix(p + "ple.gate.weight", PerLayer, Hidden);
            Matrix(p + "ple.projection.weight", Hidden, PerLayer);
            // The single scalar, 1 ± 0.5, scales the whole residual at the end of the layer.
            Vector(p + "scalar.weight", 1, 0.5f);
        }
    }

    /// <summary>Rounds every matrix to int8 rows with the scale max |w| / 127, as the engine squeezes bfloat16 matrices.</summary>
    /// The embedding rows are still read from the file; only the logits see the squeezed table, kept as "unembed".
    public void Squeeze()
    {
        // The copy is taken before rounding, so "embed.weight" keeps the unrounded rows that input
        // lookups read.
        Weights["unembed"] = [.. Weights["embed.weight"]];
        // The EndsWith test skips both "embed.weight" and "ple.embed.weight". Every other matrix
        // is squeezed, plus "unembed" cut into Hidden-wide rows.
        foreach (var (name, columns) in columns_of.Where(pair => !pair.Key.EndsWith("embed.weight")).Append(new("unembed", Hidden)))
            foreach (var (values, r) in Weights[name].Chunk(columns).Select((values, r) => (values, r)))
            {
                // For example, a row whose largest magnitude is 0.2 gets scale ≈ 0.0015748. Then
                // 0.1 becomes round(63.5) = 64 (MathF.Round rounds halves to even), which is ≈
                // 0.1008.
                var scale = values.Max(Math.Abs) / 127f;
                for (var c = 0; c < columns; c++) Weights[name][r * columns + c] = Math.Clamp(MathF.Round(values[c] / scale), -127, 127) * scale;
            }
    }

    /// <summary>
    /// Writes the floats' raw bytes in the machine's byte order, 4 bytes each.
    /// </summary>
    private static HTensor Floats(string name, float[] values) => new(name, "F32", [values.Length], values.Length * 4L, s => s.Write(MemoryMarshal.AsBytes(values.AsSpan())));

    /// <summary>Writes the model; with <paramref name="huggingface"/> the weights carry the names <c>Gemma.HuggingFaceName</c> gives.</summary>
    public string Write(string path, bool huggingface = false, params string[] added)
    {
        var writer = new HModelWriter(HModelKind.Model, new HModelInfo { Name = "Tiny Gemma", Quantization = "test" });
        writer.Blob("config.json", Encoding.UTF8.GetBytes(Config()));
        writer.Blob("generation_config.json", Encoding.UTF8.GetBytes(Generation));
        writer.Blob("tokenizer.json", Encoding.UTF8.GetBytes(Tokenizer(added)));
        // A scale tensor's name loses its six-character "_scale" suffix, the base name is mapped,
        // and the suffix is appended again.
        writer.Tensors(HModel.Weights, stored.Values.SelectMany(set => set).Select(t => huggingface ? t with { Name = t.Name.EndsWith("_scale") ? HuggingFaceName(t.Name[..^6]) + "_scale" : HuggingFaceName(t.Name) } : t));
        writer.Save(path);
        return path;
    }

    /// <summary>The logits after every token, computed row by row on the host; <paramref name="half"/> rounds the keys to 16 bits.</summary>
    public float[][] Logits(int[] tokens, bool half = false)
    {
        float[] W(string name) => Weights[name];
        // Treats matrix as row-major with x.Length columns. Sums run in double, and scale is
        // applied after the sum.
        static float[] Times(float[] matrix, float[] x, float scale = 1)
        {
            var result = new float[matrix.Length / x.Length];
            for (var r = 0; r < result.Length; r++)
            {
                double sum = 0;
                for (var c = 0; c < x.Length; c++) sum += matrix[r * x.Length + c] * (double)x[c];
                result[r] = (float)sum * scale;
            }
            return result;
        }
        // RMS norm of each slice of width w, with weight (or none), in place.
        static float[] Norm(float[] x, float[]? weight, int w)
        {
            for (var s = 0; s < x.Length; s += w)
            {
                // For example, the slice [3, 4] with width 2 has a mean square of 12.5, giving an
                // inverse of about 0.2828.
                var inverse = 1 / Math.Sqrt(x.Skip(s).Take(w).Sum(v => (double)v * v) / w + 1e-6);
                for (var i = 0; i < w; i++) x[s + i] = (float)(x[s + i] * inverse * (weight?[i] ?? 1));
            }
            return x;
        }
        // Rotates the pairs (i, i + d/2) for the first `rotated` indices of each d-wide head. The
        // angle is position × theta^(−2i/d), so the frequencies always use the full width d.
        static void Rope(float[] x, int d, int rotated, double theta, int position)
        {
            for (var s = 0; s < x.Length; s += d)
                for (var i = 0; i < rotated; i++)
                {
                    var angle = position * (float)(1 / Math.Pow(theta, 2.0 * i / d));
                    var (a, b, cos, sin) = (x[s + i], x[s + i + d / 2], Math.Cos(angle), Math.Sin(angle));
                    (x[s + i], x[s + i + d / 2]) = ((float)(a * cos - b * sin), (float)(b * cos + a * sin));
                }
        }
        // The tanh form of GELU, where 0.7978845608 is √(2/π).
        static float Gelu(float g) => (float)(0.5 * g * (1 + Math.Tanh(0.7978845608 * (g + 0.044715 * g * g * g))));
        // Passes through System.Half to mimic a 16-bit cache, and it is applied only to keys.
        static float Round(float v, bool half) => half ? (float)(Half)v : v;
        float[] Row(string name, int token, int width, float scale) => [.. W(name).Skip(token * width).Take(width).Select(v => v * scale)];

        var count = tokens.Length;
        // Embedding rows are scaled by Gemma.EmbeddingScale of the hidden width.
        var x = tokens.Select(t => Row("embed.weight", t, Hidden, EmbeddingScale(Hidden))).ToArray();
        var ple = new float[count][];
        for (var t = 0; t < count; t++)
        {
            // Projects the embedding to Layers × PerLayer values scaled by 1/√64 = 1/8, then norms
            // each 16-wide slice. It adds the token's own per-layer row and divides by √2.
            var projected = Norm(Times(W("ple.projection.weight"), x[t], 1 / MathF.Sqrt(Hidden)), W("ple.norm.weight"), PerLayer);
            var own = Row("ple.embed.weight", tokens[t], Layers * PerLayer, EmbeddingScale(PerLayer));
            ple[t] = [.. projected.Zip(own, (a, b) => (a + b) / MathF.Sqrt(2))];
        }
        var keys = new float[Layers][][];
        var values = new float[Layers][][];
        for (var l = 0; l < Layers; l++)
        {
            var (p, d, kv) = ($"layers.{l}.", Full[l] ? GlobalDim : Dim, Full[l] ? GlobalKV : KV);
            // Full layers rotate (int)(0.25 × 64 / 2) = 8 pairs at theta 1e6, while sliding layers
            // rotate all 16 pairs at 1e4.
            var (rotated, theta) = Full[l] ? ((int)(0.25 * d / 2), 1e6) : (d / 2, 1e4);
            // LastIndexOf searches backward from index 1 for the same layer type, so layer 2
            // (sliding) reads slot 0 and layer 3 (full) reads slot 1.
            var slot = l < Layers - Shared ? l : Array.LastIndexOf(Full, Full[l], Layers - Shared - 1);
            // Only owning layers fill a cache. Every position's keys and values are built from x
            // before this layer updates it.
            if (slot == l)
            {
                keys[l] = new float[count][];
                values[l] = new float[count][];
                for (var t = 0; t < count; t++)
                {
                    // Norm works in place, so it runs on a copy to leave x[t] intact.
                    var h = Norm([.. x[t]], W(p + "input_norm.weight"), Hidden);
                    var raw = Times(W(p + "attn.k.weight"), h);
                    var k = Norm([.. raw], W(p + "attn.k_norm.weight"), d);
                    Rope(k, d, rotated, theta, t);
                    keys[l][t] = [.. k.Select(v => Round(v, half))];
                    // On full layers the value is the raw key projection, taken before k_norm and
                    // rotation. Values get a weightless norm per head and are never rounded to 16
                    // bits.
                    values[l][t] = Norm(Full[l] ? raw : Times(W(p + "attn.v.weight"), h), null, d);
                }
            }
            var mlp = l >= Layers - Shared ? 2 * Mlp : Mlp;
            for (var t = 0; t < count; t++)
            {
                var q = Norm(Times(W(p + "attn.q.weight"), Norm([.. x[t]], W(p + "input_norm.weight"), Hidden)), W(p + "attn.q_norm.weight"), d);
                Rope(q, d, rotated, theta, t);
                var attended = new float[Heads * d];
                for (var head = 0; head < Heads; head++)
                {
                    // Grouped heads: on sliding layers, heads 0–1 use KV group 0 and heads 2–3 use
                    // group 1. On full layers, every head uses group 0.
                    var group = head / (Heads / kv);
                    // The window includes t itself, so at t = 5 a sliding layer sees positions
                    // 2–5.
                    var first = Full[l] ? 0 : Math.Max(0, t - Window + 1);
                    // Scores are plain dot products of the normed query and key, with no 1/√d
                    // factor.
                    var scores = Enumerable.Range(first, t - first + 1).Select(s => Enumerable.Range(0, d).Sum(i => (double)q[head * d + i] * keys[slot][s][group * d + i])).ToArray();
                    // Subtracting the peak before Exp keeps the exponentials at most 1. Dividing
                    // by their sum then gives softmax weights.
                    var peak = scores.Max();
                    var weights = scores.Select(v => Math.Exp(v - peak)).ToArray();
                    for (var i = 0; i < d; i++) attended[head * d + i] = (float)(Enumerable.Range(0, weights.Length).Sum(j => weights[j] * values[slot][first + j][group * d + i]) / weights.Sum());
                }
                // The attention output is normed before the residual add, and so is the MLP
                // output.
                var added = Norm(Times(W(p + "attn.o.weight"), attended), W(p + "post_attn_norm.weight"), Hidden);
                x[t] = [.. x[t].Zip(added, (a, b) => a + b)];
                var h = Norm([.. x[t]], W(p + "pre_mlp_norm.weight"), Hidden);
                var gated = Times(W(p + "mlp.gate.weight"), h).Zip(Times(W(p + "mlp.up.weight"), h), (g, u) => Gelu(g) * u).ToArray();
                added = Norm(Times(W(p + "mlp.down.weight"), gated), W(p + "post_mlp_norm.weight"), Hidden);
                x[t] = [.. x[t].Zip(added, (a, b) => a + b)];
                // Each gate output, after GELU, multiplies this layer's 16-wide slice of ple[t],
                // starting at offset l × PerLayer.
                var small = Times(W(p + "ple.gate.weight"), x[t]).Select((g, i) => Gelu(g) * ple[t][l * PerLayer + i]).ToArray();
                added = Norm(Times(W(p + "ple.projection.weight"), small), W(p + "ple_norm.weight"), Hidden);
                // The layer scalar multiplies the whole residual sum, not just the added part.
                x[t] = [.. x[t].Zip(added, (a, b) => (a + b) * W(p + "scalar.weight")[0])];
            }
        }
        // Each row gets the final norm, then the squeezed "unembed" table if present, otherwise
        // the tied embedding. Softcap 30·tanh(v/30) keeps logits within ±30; for example, 30
        // becomes about 22.85.
        return [.. x.Select(row => Times(Weights.GetValueOrDefault("unembed") ?? W("embed.weight"), Norm([.. row], W("norm.weight"), Hidden)).Select(v => 30 * MathF.Tanh(v / 30)).ToArray())];
    }
}
