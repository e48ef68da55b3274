using System.Diagnostics;
using System.Runtime.InteropServices;
using static System.BitConverter;
using static System.Math;

namespace PRIDENEX.Gemma;

/// <summary>
/// The Gemma 4 text decoder that <see cref="GemmaConfig"/> describes, run by the core's kernels. Every attention
/// layer that owns keys and values keeps them in a cache of <see cref="MaxContext"/> positions; the last
/// SharedLayers layers read the cache of the last owner of their kind; keys in 16 bits with HalfCache. Beams share the cache up to the fork and keep
/// their own rows since then in tails of <see cref="TailLength"/> positions.
/// </summary>
public sealed partial class GemmaEngine : IDisposable
{
    /// <summary>The rows one step reads at most: a prefill chunk or the beams.</summary>
    public const int MaxRows = 8;
    public const int TailLength = 256;

    /// <summary>Seed step between beams, the same as the card's rows use.</summary>
    private const int beam_stride = 7919;

    private enum Act
    {
        None,
        Softcap
    }

    private readonly record struct Part(Tensor Weight, Tensor Input, Tensor Output, int Rows, Act Act = Act.None);

    private sealed class Layer
    {
        public required int Index { get; init; }
        public required bool Full { get; init; }
        /// <summary>The layer whose cache this layer reads; its own index unless it shares.</summary>
        public required int Slot { get; init; }
        public required int Width { get; init; }
        public required int Groups { get; init; }
        public required int Mlp { get; init; }
        public required float Scalar { get; init; }
        public required Tensor Query { get; init; }
        public Tensor? Key { get; init; }
        public Tensor? Value { get; init; }
        public required Tensor Output { get; init; }
        public required Tensor QueryNorm { get; init; }
        public Tensor? KeyNorm { get; init; }
        public required Tensor Frequencies { get; init; }
        public required Tensor InputNorm { get; init; }
        public required Tensor PostAttentionNorm { get; init; }
        public required Tensor PreMlpNorm { get; init; }
        public required Tensor PostMlpNorm { get; init; }
        public required Tensor Gate { get; init; }
        public required Tensor Up { get; init; }
        public required Tensor Down { get; init; }
        public Tensor? PleGate { get; init; }
        public Tensor? PleProjection { get; init; }
        public Tensor? PleNorm { get; init; }
    }

    private sealed class Plan(KernelGraph graph)
    {
        public KernelGraph Graph { get; } = graph;
        public KernelGraph.Region Control { get; set; } = null!;
        public KernelGraph.Region State { get; set; } = null!;
        public KernelGraph.Region? Tokens { get; set; }
        public KernelGraph.Region? Logits { get; set; }
    }

    private readonly NeuralContext context;
    private readonly SafeTensors file;
    private readonly List<Tensor> owned = [];
    private readonly List<Layer> layers = [];
    private readonly Dictionary<(int Rows, int Outputs, bool Race), Plan> plans = [];

    private readonly Tensor?[] keys, values, key_tails, value_tails;
    private readonly Tensor unembed, final_norm;
    private readonly Tensor? ple_projection, ple_norm;
    private readonly Tensor control, state, hidden, flow, query_raw, query, key_raw, value_raw, attended;
    private readonly Tensor gate, up, ple_tokens, ple_inputs, ple_gate, scores, partial, logits, spare;
    private readonly string embed_name;
    private readonly string? ple_name;
    private readonly float embed_scale, ple_scale;
    private readonly int subgroup, max_context, max_beams, cache_words;

    private KernelGraph building = null!;
    private Plan? unembedding;
    private bool racing;
    private int fork;

    public GemmaConfig Config { get; }
    public EngineOptions Options { get; }
    public int MaxContext => max_context;

    public int Position { get; private set; }

    public int Beams { get; private set; } = 1;

    /// <summary>Rows read since the beams last agreed; zero with a single beam.</summary>
    public int Divergence => Beams <= 1 ? 0 : Position - fork;

    public static GemmaEngine Open(NeuralContext context, string path, EngineOptions? options = null, Action<double>? progress = null) => Open(context, HModel.Open(path), options, progress);

    public static GemmaEngine Open(NeuralContext context, HModel model, EngineOptions? options = null, Action<double>? progress = null)
    {
        var started = Stopwatch.StartNew();
        var engine = new GemmaEngine(context, model, options ?? new EngineOptions(), progress);
        context.ClearCache();
        Console.WriteLine($"Gemma engine ready in {started.Elapsed.TotalSeconds:F1} s: {engine.Config.Layers} layers, {engine.Options.Weights} weights, {context.UsedBytes / 1048576.0:F0} MB used, " +
            $"context {engine.MaxContext}, up to {engine.max_beams} beams, subgroup {engine.subgroup}");
        return engine;
    }

    private GemmaEngine(NeuralContext context, HModel model, EngineOptions options, Action<double>? progress)
    {
        this.context = context;
        Options = options;
        Config = GemmaConfig.Load(model);
        file = model.Tensors();
        try
        {
            var config = Config;
            var width = config.HiddenSize;
            var count = config.Layers;
            var per_layer = config.LayerInputSize;
            subgroup = (int)context.Capabilities.SubgroupSize;
            max_context = options.MaxContext;
            max_beams = Clamp(options.MaxBeams, 1, MaxRows);
            var key_type = options.HalfCache ? DType.Float16 : DType.Float32;
            // The last SharedLayers layers own no keys or values; each reads the last owner of its kind.
            var first_shared = count - config.SharedLayers;
            var loads = count * 14 + 4;
            var loaded = 0;
            Tensor Load(Tensor tensor)
            {
                progress?.Invoke(Min(1.0, ++loaded / (double)loads));
                return Own(tensor);
            }

            embed_name = Name("embed.weight");
            embed_scale = Gemma.EmbeddingScale(width);
            unembed = Load(Matrix("embed.weight"));
            final_norm = Load(Vector("norm.weight"));
            if (per_layer > 0)
            {
                ple_name = Name("ple.embed.weight");
                ple_scale = Gemma.EmbeddingScale(per_layer);
                ple_projection = Load(Matrix("ple.projection.weight"));
                ple_norm = Load(Vector("ple.norm.weight"));
            }

            var frequencies = new Dictionary<bool, Tensor>
            {
                [false] = Own(Rotary(config.HeadDim, config.HeadDim / 2, config.SlidingTheta)),
                [true] = Own(Rotary(config.GlobalHeadDim, (int)(config.FullRotaryFraction * config.GlobalHeadDim / 2), config.FullTheta)),
            };
            keys = new Tensor?[count];
            values = new Tensor?[count];
            key_tails = new Tensor?[count];
            value_tails = new Tensor?[count];
            for (var l = 0; l < count; l++)
            {
                var full = config.Full[l];
                var owner = l < first_shared;
                var slot = owner ? l : first_shared > 0 ? Array.LastIndexOf(config.Full, full, first_shared - 1) : -1;
                if (slot < 0)
                {
                    throw new PRIDENEXException($"Gemma engine: shared layer {l} has no earlier layer of its kind to read");
                }

                var prefix = $"layers.{l}.";
                var d = full ? config.GlobalHeadDim : config.HeadDim;
                var groups = full ? config.GlobalKVHeads : config.KVHeads;
                var layer = new Layer
                {
                    Index = l,
                    Full = full,
                    Slot = slot,
                    Width = d,
                    Groups = groups,
                    Mlp = config.MlpSize(l),
                    Scalar = Has(prefix + "scalar.weight") ? Floats(Name(prefix + "scalar.weight"))[0] : 1f,
                    Query = Load(Matrix(prefix + "attn.q.weight")),
                    Key = owner ? Load(Matrix(prefix + "attn.k.weight")) : null,
                    // Full layers with keys equal to values take the raw keys as values.
                    Value = owner && !(full && config.KeyIsValue) ? Load(Matrix(prefix + "attn.v.weight")) : null,
                    Output = Load(Matrix(prefix + "attn.o.weight")),
                    QueryNorm = Load(Vector(prefix + "attn.q_norm.weight")),
                    KeyNorm = owner ? Load(Vector(prefix + "attn.k_norm.weight")) : null,
                    Frequencies = frequencies[full],
                    InputNorm = Load(Vector(prefix + "input_norm.weight")),
                    PostAttentionNorm = Load(Vector(prefix + "post_attn_norm.weight")),
                    PreMlpNorm = Load(Vector(prefix + "pre_mlp_norm.weight")),
                    PostMlpNorm = Load(Vector(prefix + "post_mlp_norm.weight")),
                    Gate = Load(Matrix(prefix + "mlp.gate.weight")),
                    Up = Load(Matrix(prefix + "mlp.up.weight")),
                    Down = Load(Matrix(prefix + "mlp.down.weight")),
                    PleGate = per_layer > 0 ? Load(Matrix(prefix + "ple.gate.weight")) : null,
                    PleProjection = per_layer > 0 ? Load(Matrix(prefix + "ple.projection.weight")) : null,
                    PleNorm = per_layer > 0 ? Load(Vector(prefix + "ple_norm.weight")) : null,
                };
                layers.Add(layer);
                if (owner)
                {
                    var kv = groups * d;
                    keys[l] = Own(Tensor.Zeros([max_context, kv], key_type, context));
                    values[l] = Own(Tensor.Zeros([max_context, kv], DType.Float32, context));
                    key_tails[l] = Own(Tensor.Zeros([max_beams * TailLength, kv], key_type, context));
                    value_tails[l] = Own(Tensor.Zeros([max_beams * TailLength, kv], DType.Float32, context));
                    cache_words = Max(cache_words, kv);
                }
            }

            var heads = config.Heads;
            var widest = Max(config.HeadDim, config.GlobalHeadDim);
            var kv_widest = layers.Max(layer => layer.Groups * layer.Width);
            Tensor Rows(int columns) => Own(Tensor.Empty([MaxRows, columns], DType.Float32, context));
            control = Own(Tensor.Zeros([4], DType.Int32, context));
            state = Rows(width);
            hidden = Rows(width);
            flow = Rows(width);
            query_raw = Rows(heads * widest);
            query = Rows(heads * widest);
            attended = Rows(heads * widest);
            key_raw = Rows(kv_widest);
            value_raw = Rows(kv_widest);
            gate = Rows(config.WidestMlp);
            up = Rows(config.WidestMlp);
            ple_tokens = Rows(count * per_layer);
            ple_inputs = Rows(count * per_layer);
            ple_gate = Rows(per_layer);
            logits = Rows(config.VocabSize);
            scores = Own(Tensor.Empty([MaxRows * heads, max_context], DType.Float32, context));
            partial = Own(Tensor.Empty([MaxRows * heads * Splits(max_context), widest], DType.Float32, context));
            spare = Own(Tensor.Empty([max_beams * TailLength, cache_words], DType.Int32, context));
            progress?.Invoke(1.0);
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    private Tensor Own(Tensor tensor)
    {
        owned.Add(tensor);
        return tensor;
    }

    /// <summary>The stored name of a weight: the short name, else the name <see cref="Gemma.HuggingFaceName"/> maps it to.</summary>
    private string Name(string name) => file.Contains(name) ? name : Gemma.HuggingFaceName(name);

    private bool Has(string name) => file.Contains(Name(name));

    private float[] Floats(string name)
    {
        var entry = file[name];
        var bytes = file.Bytes(name);
        var result = new float[DTypes.Numel(entry.Shape)];
        switch (entry.Type)
        {
            case "F32":
                MemoryMarshal.Cast<byte, float>(bytes).CopyTo(result);
                break;
            case "BF16":
                var numbers = MemoryMarshal.Cast<byte, ushort>(bytes);
                for (var i = 0; i < result.Length; i++)
                {
                    result[i] = Int32BitsToSingle(numbers[i] << 16);
                }
                break;
            case "F16":
                var halves = MemoryMarshal.Cast<byte, Half>(bytes);
                for (var i = 0; i < result.Length; i++)
                {
                    result[i] = (float)halves[i];
                }
                break;
            default:
                throw new PRIDENEXException($"Gemma engine: {name} is {entry.Type}, a float tensor was expected");
        }

        return result;
    }

    private Tensor Vector(string name)
    {
        var values = Floats(Name(name));
        var tensor = Tensor.Empty([values.Length], DType.Float32, context);
        tensor.Upload(MemoryMarshal.AsBytes(values.AsSpan()));
        return tensor;
    }

    /// <summary>
    /// A weight matrix in the format the options ask for. Int8 files carry a float scale per row under
    /// <c>name_scale</c>; bfloat16 matrices are squeezed to int8 rows on the device.
    /// </summary>
    private Tensor Matrix(string name)
    {
        name = Name(name);
        var entry = file[name];
        if (entry.Type == "I8")
        {
            var factors = Floats(name + "_scale");
            if (Options.Weights == WeightFormat.I8)
            {
                return Pack(name, factors);
            }

            using var codes = file.Load(name, context);
            using var scale = Tensor.Empty([factors.Length], DType.Float32, context);
            scale.Upload(MemoryMarshal.AsBytes(factors.AsSpan()));
            return codes.To(DType.BFloat16, scale);
        }

        var source = file.Load(name, context);
        if (source.DType != DType.BFloat16)
        {
            using var wide = source;
            source = wide.To(DType.BFloat16);
        }

        if (Options.Weights == WeightFormat.BF16)
        {
            return source;
        }

        using (source)
        {
            return Squeeze(source);
        }
    }

    /// <summary>Int8 rows from the file, each followed by 16 bytes whose first four hold its scale, as <see cref="Squeeze"/> writes them.</summary>
    private Tensor Pack(string name, float[] factors)
    {
        var entry = file[name];
        int rows = entry.Shape[0], columns = entry.Shape[1];
        if (columns % 16 != 0 || factors.Length != rows)
        {
            throw new PRIDENEXException($"Gemma engine: {name} {DTypes.Text(entry.Shape)} with {factors.Length} scales cannot be packed");
        }

        var codes = file.Bytes(name);
        var packed = new byte[(long)rows * (columns + 16)];
        for (var r = 0; r < rows; r++)
        {
            codes.Slice(r * columns, columns).CopyTo(packed.AsSpan(r * (columns + 16)));
            MemoryMarshal.Write(packed.AsSpan(r * (columns + 16) + columns), factors[r]);
        }

        var tensor = Tensor.Empty([rows, columns + 16], DType.Int8, context);
        tensor.Upload(packed);
        return tensor;
    }

    /// <summary>
    /// Inverse frequencies of the rotate-half layout: the first <paramref name="rotated"/> pairs turn at
    /// theta^(-2i/width), the rest stay still (the proportional rotary of the full layers).
    /// </summary>
    private Tensor Rotary(int width, int rotated, float theta)
    {
        var frequencies = new float[width / 2];
        for (var i = 0; i < rotated; i++)
        {
            frequencies[i] = (float)(1.0 / Pow(theta, 2.0 * i / width));
        }

        var tensor = Tensor.Empty([frequencies.Length], DType.Float32, context);
        tensor.Upload(MemoryMarshal.AsBytes(frequencies.AsSpan()));
        return tensor;
    }

    /// <summary>One embedding row, read from the mapped file and scaled; int8 tables carry a scale per row.</summary>
    private unsafe void Embed(string name, int token, Span<float> target, float scale)
    {
        var entry = file[name];
        if ((uint)token >= (uint)entry.Shape[0] || entry.Shape[1] != target.Length)
        {
            throw new PRIDENEXException($"Gemma engine: token {token} is outside {name} {DTypes.Text(entry.Shape)}");
        }

        var width = target.Length;
        var row = file.Pointer(name) + (long)token * width * (entry.Type == "F32" ? 4 : entry.Type == "I8" ? 1 : 2);
        switch (entry.Type)
        {
            case "BF16":
                for (var i = 0; i < width; i++) target[i] = Int32BitsToSingle(((ushort*)row)[i] << 16) * scale;
                break;
            case "F16":
                for (var i = 0; i < width; i++) target[i] = (float)((Half*)row)[i] * scale;
                break;
            case "F32":
                for (var i = 0; i < width; i++) target[i] = ((float*)row)[i] * scale;
                break;
            case "I8":
                var factor = ((float*)file.Pointer(name + "_scale"))[token] * scale;
                for (var i = 0; i < width; i++) target[i] = ((sbyte*)row)[i] * factor;
                break;
            default:
                throw new PRIDENEXException($"Gemma engine: the embedding table {name} is {entry.Type}");
        }
    }

    /// <summary>Records the whole network for a row count once: embedded rows in, the last rows' logits out.</summary>
    private Plan Prepare(int rows, int outputs, bool race)
    {
        if (plans.TryGetValue((rows, outputs, race), out var cached))
        {
            return cached;
        }

        var config = Config;
        var width = config.HiddenSize;
        var per_layer = config.LayerInputSize;
        var plan = new Plan(building = new KernelGraph(context));
        racing = race;
        plan.Control = building.Input(control);
        plan.State = building.Input(state.Narrow(0, 0, rows));
        if (per_layer > 0)
        {
            // Per-layer inputs: the token's own rows plus the normed projection of its embedding.
            plan.Tokens = building.Input(ple_tokens.Narrow(0, 0, rows));
            Project(rows, width, 0f, new Part(ple_projection!, state, ple_inputs, config.Layers * per_layer));
            Normalize(ple_inputs, ple_norm, ple_tokens, ple_inputs, per_layer, config.Layers, rows, 1f / MathF.Sqrt(width), 1f / MathF.Sqrt(2f));
        }

        foreach (var layer in layers)
        {
            Apply(layer, rows);
        }

        if (outputs > 0)
        {
            Normalize(state, final_norm, null, hidden, width, 1, rows);
            // Only the last rows are unembedded, so a prefill chunk gets the scores of its final token alone.
            var act = config.Softcap > 0 ? Act.Softcap : Act.None;
            Project(outputs, width, config.Softcap, new Part(unembed, hidden.Narrow(0, rows - outputs, outputs), logits, config.VocabSize, act));
            plan.Logits = building.Output(logits.Narrow(0, 0, outputs));
        }

        building = null!;
        racing = false;
        return plans[(rows, outputs, race)] = plan;
    }

    private void Apply(Layer layer, int rows)
    {
        var config = Config;
        var width = config.HiddenSize;
        var per_layer = config.LayerInputSize;
        var heads = config.Heads;
        var d = layer.Width;
        var kv = layer.Groups * d;
        Normalize(state, layer.InputNorm, null, hidden, width, 1, rows);
        var parts = new List<Part> { new(layer.Query, hidden, query_raw, heads * d) };
        if (layer.Key is not null)
        {
            parts.Add(new Part(layer.Key, hidden, key_raw, kv));
        }

        if (layer.Value is not null)
        {
            parts.Add(new Part(layer.Value, hidden, value_raw, kv));
        }

        Project(rows, width, 0f, [.. parts]);
        Head(query_raw, layer.QueryNorm, layer.Frequencies, query, heads, d, rows, false, false);
        if (layer.Key is not null)
        {
            // Races write the new rows into the beam tails, so the shared cache stays as it is until Share.
            var slot = layer.Index;
            Head(key_raw, layer.KeyNorm, layer.Frequencies, racing ? key_tails[slot]! : keys[slot]!, layer.Groups, d, rows, true, Options.HalfCache);
            Head(layer.Value is null ? key_raw : value_raw, null, null, racing ? value_tails[slot]! : values[slot]!, layer.Groups, d, rows, true, false);
        }

        Attend(layer, rows);
        Project(rows, heads * d, 0f, new Part(layer.Output, attended, flow, width));
        Normalize(flow, layer.PostAttentionNorm, state, state, width, 1, rows);
        Normalize(state, layer.PreMlpNorm, null, hidden, width, 1, rows);
        Project(rows, width, 0f, new Part(layer.Gate, hidden, gate, layer.Mlp), new Part(layer.Up, hidden, up, layer.Mlp));
        Gelu(gate, up, gate, layer.Mlp, layer.Mlp, 0, rows);
        Project(rows, layer.Mlp, 0f, new Part(layer.Down, gate, flow, width));
        // The layer scalar scales the residual after the layer's last addition.
        Normalize(flow, layer.PostMlpNorm, state, state, width, 1, rows, post: per_layer > 0 ? 1f : layer.Scalar);
        if (per_layer > 0)
        {
            Project(rows, width, 0f, new Part(layer.PleGate!, state, ple_gate, per_layer));
            Gelu(ple_gate, ple_inputs, ple_gate, per_layer, config.Layers * per_layer, layer.Index * per_layer, rows);
            Project(rows, per_layer, 0f, new Part(layer.PleProjection!, ple_gate, flow, width));
            Normalize(flow, layer.PleNorm, state, state, width, 1, rows, post: layer.Scalar);
        }
    }

    /// <summary>Embeds the tokens on the host and runs the recorded plan; a race moves the position by one for all beams.</summary>
    private Plan Run(ReadOnlySpan<int> tokens, int outputs, bool race)
    {
        var movement = race ? 1 : tokens.Length;
        if (Position + movement > max_context)
        {
            throw new PRIDENEXException($"Gemma engine: the context of {max_context} tokens is full");
        }

        var plan = Prepare(tokens.Length, outputs, race);
        var positions = plan.Control.As<int>();
        positions[0] = Position;
        positions[1] = fork;
        var width = Config.HiddenSize;
        var per_layer = Config.Layers * Config.LayerInputSize;
        var states = plan.State.As<float>();
        for (var i = 0; i < tokens.Length; i++)
        {
            Embed(embed_name, tokens[i], states.Slice(i * width, width), embed_scale);
            if (plan.Tokens is not null)
            {
                Embed(ple_name!, tokens[i], plan.Tokens.As<float>().Slice(i * per_layer, per_layer), ple_scale);
            }
        }

        plan.Graph.Run();
        // The position moves only once the graph has run; a throw above leaves it unchanged.
        Position += movement;
        return plan;
    }

    /// <summary>
    /// Reads a prompt in steps of the largest power-of-two row count that fits and returns the scores after its last
    /// token. <paramref name="reading"/> hears the tokens read so far and the total after each step.
    /// </summary>
    public float[] Feed(ReadOnlySpan<int> tokens, Action<int, int>? reading = null)
    {
        if (tokens.IsEmpty)
        {
            throw new PRIDENEXException("Gemma engine: there are no tokens to read");
        }

        if (Beams > 1)
        {
            throw new PRIDENEXException("Gemma engine: select a single beam before reading");
        }

        var total = tokens.Length;
        Plan last = null!;
        while (!tokens.IsEmpty)
        {
            var rows = MaxRows;
            while (rows > tokens.Length)
            {
                rows /= 2;
            }

            last = Run(tokens[..rows], rows == tokens.Length ? 1 : 0, false);
            tokens = tokens[rows..];
            reading?.Invoke(total - tokens.Length, total);
        }

        return last.Logits!.As<float>()[..Config.VocabSize].ToArray();
    }

    /// <summary>Reads one token per beam in one step and draws the next token of each beam, beam b with the seed stepped b times.</summary>
    public Sample[] Step(ReadOnlySpan<int> tokens, SampleSettings settings)
    {
        if (tokens.Length != Beams)
        {
            throw new PRIDENEXException($"Gemma engine: {tokens.Length} tokens do not match {Beams} beams");
        }

        var race = Beams > 1;
        // A tail holds TailLength positions per beam; Share moves the agreed rows out of it.
        if (race && Position - fork >= TailLength)
        {
            throw new PRIDENEXException($"Gemma engine: the beams diverged for more than {TailLength} tokens");
        }

        var plan = Run(tokens, tokens.Length, race);
        var vocabulary = Config.VocabSize;
        var rows = plan.Logits!.As<float>();
        var drawn = new Sample[tokens.Length];
        for (var b = 0; b < drawn.Length; b++)
        {
            drawn[b] = Choose(rows.Slice(b * vocabulary, vocabulary), settings with { Seed = settings.Seed + b * beam_stride });
        }

        return drawn;
    }

    /// <summary>
    /// Draws a token from a row of scores on the host. Suppressed tokens and the banned token never come; the figures
    /// describe the model's own distribution: log-probability and probability of the draw, entropy, and the
    /// probability of the likeliest token.
    /// </summary>
    public Sample Choose(ReadOnlySpan<float> scores, SampleSettings settings)
    {
        // A card that leaves the head to the host hands over its last hidden row (CardRows); the head scores it first.
        if (scores.Length == Config.HiddenSize && scores.Length != Config.VocabSize)
        {
            scores = Unembed(scores);
        }

        var row = scores[..Min(scores.Length, Config.VocabSize)].ToArray();
        foreach (var banned in Config.SuppressTokens.Append(settings.Ban))
        {
            if ((uint)banned < (uint)row.Length)
            {
                row[banned] = float.NegativeInfinity;
            }
        }

        var sampling = new Sampling(row.Length, new SamplingConfig { Temperature = settings.Temperature, TopK = settings.TopK, TopP = settings.TopP, MinP = settings.MinP, Seed = settings.Seed });
        var token = sampling.SampleToken(row);
        var peak = row.Max();
        double total = 0, weighted = 0;
        foreach (var score in row)
        {
            if (score > float.NegativeInfinity)
            {
                var weight = Exp(score - peak);
                total += weight;
                weighted += weight * (score - peak);
            }
        }

        var log_total = Log(total);
        var log_probability = row[token] - peak - log_total;
        // Sampling draws its one uniform first from a generator seeded the same way.
        var uniform = settings.Temperature > 0 ? new Random(settings.Seed).NextSingle() : 0f;
        // Without a draft the residual draw is the draw itself.
        return new Sample(token, (float)log_probability, 0f, token, uniform, (float)(log_total - weighted / total), (float)Exp(log_probability), (float)(1 / total));
    }

    /// <summary>The scores of a final hidden row computed elsewhere: the unembedding alone, recorded once.</summary>
    private ReadOnlySpan<float> Unembed(ReadOnlySpan<float> row)
    {
        if (unembedding is null)
        {
            var plan = new Plan(building = new KernelGraph(context));
            plan.State = building.Input(hidden.Narrow(0, 0, 1));
            Project(1, Config.HiddenSize, Config.Softcap, new Part(unembed, hidden.Narrow(0, 0, 1), logits, Config.VocabSize, Config.Softcap > 0 ? Act.Softcap : Act.None));
            plan.Logits = building.Output(logits.Narrow(0, 0, 1));
            building = null!;
            unembedding = plan;
        }

        row.CopyTo(unembedding.State.As<float>());
        unembedding.Graph.Run();
        return unembedding.Logits!.As<float>()[..Config.VocabSize];
    }

    /// <summary>
    /// Makes beam i a copy of beam sources[i]; the count may differ from <see cref="Beams"/>. More than one source
    /// from a single sequence forks it here; a single source keeps that beam and moves its rows into the shared cache.
    /// </summary>
    public void Select(IReadOnlyList<int> sources)
    {
        var count = sources.Count;
        if (count < 1 || count > max_beams || sources.Any(source => (uint)source >= (uint)Beams))
        {
            throw new PRIDENEXException($"Gemma engine: cannot select [{string.Join(", ", sources)}] from {Beams} beams");
        }

        var identity = Enumerable.Range(0, count).All(i => sources[i] == i);
        if (count == 1)
        {
            if (Beams > 1)
            {
                if (!identity)
                {
                    Permute(sources);
                }

                Share(Position);
                Beams = 1;
            }

            return;
        }

        if (Beams == 1)
        {
            fork = Position;
        }
        else if (!identity)
        {
            Permute(sources);
        }

        Beams = count;
    }

    /// <summary>Moves beam 0's rows from the fork up to <paramref name="position"/> into the shared cache; the beams agree on them.</summary>
    public void Share(int position)
    {
        if (position < 0 || position > Position)
        {
            throw new PRIDENEXException($"Gemma engine: cannot share up to {position} at position {Position}");
        }

        // A single sequence writes the shared cache itself, and rows before the fork are shared already.
        if (Beams == 1 || position <= fork)
        {
            return;
        }

        for (var l = 0; l < keys.Length; l++)
        {
            if (keys[l] is not null)
            {
                Settle(key_tails[l]!, keys[l]!, fork, position - fork);
                Settle(value_tails[l]!, values[l]!, fork, position - fork);
            }
        }

        fork = position;
    }

    /// <summary>Forgets every row read since <paramref name="position"/>, in all beams; the cache keeps the rows before it.</summary>
    public void Rewind(int position)
    {
        if (position < 0 || position > Position)
        {
            throw new PRIDENEXException($"Gemma engine: cannot rewind from {Position} to {position}");
        }

        Position = position;
        fork = Min(fork, position);
    }

    public void Dispose()
    {
        // Graphs go first because they reference the owned tensors.
        foreach (var plan in plans.Values)
        {
            plan.Graph.Dispose();
        }

        plans.Clear();
        unembedding?.Graph.Dispose();
        foreach (var tensor in owned)
        {
            tensor.Dispose();
        }

        owned.Clear();
        file?.Dispose();
    }
}
