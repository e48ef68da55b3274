using System.Numerics;
using System.Runtime.InteropServices;
using static System.Math;

namespace PRIDENEX.Inkling;

public sealed partial class InklingEngine
{
    /// <summary>The checkpoint's weights, one safetensors file beside config.json.</summary>
    private const string weights_file = "model.safetensors";

    /// <summary>
    /// Reads the config and the weights under <see cref="root"/>: dense matrices and small vectors go to
    /// the device, the token table stays on the host, and expert pages fill as many slots per layer as
    /// the memory left after the reserve holds.
    /// </summary>
    private InklingEngine(NeuralContext context, string directory, InklingOptions options, Action<double>? progress)
    {
        this.context = context;
        Config = InklingConfig.Load(directory);
        var config = Config;
        var path = Path.Combine(directory, weights_file);
        file = new SafeTensors(path);
        table = new HostEmbedding(root + "embed_tokens", config.HiddenSize, config.PaddedVocabSize);
        table.Load(path);
        owned = [];
        layers = [];
        plans = [];
        profile = options.Profile;
        subgroup = (int)context.Capabilities.SubgroupSize;
        max_context = options.MaxContext;

        // A matrix is read by Project as BF16 words or, packed by Squeeze, as INT8 rows with their scale.
        // The gates stay BF16, because Blend takes their rank from the shape, which packing widens.
        Tensor Matrix(string name, bool packable = true)
        {
            var loaded = file.Load(root + name, context);
            if (options.Weights != InklingWeights.INT8 || !packable)
            {
                return Own(loaded);
            }

            var packed = Squeeze(loaded);
            loaded.Dispose();
            return Own(packed);
        }

        // Norms, scales, taps and queries are read as F32 by the kernels, whatever the checkpoint stores.
        Tensor Vector(string name)
        {
            var numbers = Floats(root + name);
            var tensor = Own(Tensor.Empty(file[root + name].Shape, DType.Float32, context));
            tensor.Upload(MemoryMarshal.AsBytes(numbers.AsSpan()));
            return tensor;
        }

        Tensor Space(params int[] shape) => Own(Tensor.Empty(shape, DType.Float32, context));

        var width = config.HiddenSize;
        var attention = config.Heads * config.HeadDim;
        var kv = config.KVHeads * config.HeadDim;
        var picked = MaxRows * config.ExpertsPerToken;
        var looped = config.LoopPasses > 1;
        var body = config.LoopEnd - config.LoopStart;
        var rank = looped ? file[$"{root}layers.{config.LoopStart}.gates.0.forget"].Shape[1] : 1;

        embed_norm = Floats(root + "embed_norm");
        final_norm = Vector("final_norm");
        final_query = Vector("final_query");
        unembed = Matrix("unembed");
        message_queries = looped ? [.. Enumerable.Range(config.LoopStart, body).Select(l => Vector($"layers.{l}.message_queries"))] : [];

        control = Own(Tensor.Zeros([2], DType.Int32, context));
        state = Space(MaxRows, width);
        entry = Space(MaxRows, width);
        blocks = Space((config.Layers + config.BlockLayers - 1) / config.BlockLayers, MaxRows * width);
        carry = Space(2, MaxRows * width);
        message = Space(4, MaxRows * width);
        mixed = Space(3, MaxRows * width);
        gated = Space(3, MaxRows * width);
        inputs = Space(3, MaxRows * width);
        stats = Space(MaxRows * stat_width * stat_width);
        joined = Space(3, MaxRows * width * 2);
        core = Space(3, MaxRows * rank);
        closing = Space(3, MaxRows * width);
        opening = Space(3, MaxRows * width);
        query_raw = Space(MaxRows, attention);
        query = Space(MaxRows, attention);
        key_raw = Space(MaxRows, kv);
        key_made = Space(MaxRows, kv);
        value_raw = Space(MaxRows, kv);
        value_made = Space(MaxRows, kv);
        moving = Space(2, MaxRows * config.KVHeads * 4);
        offsets_raw = Space(MaxRows, config.Heads * config.RelativeDim);
        offsets = Space(MaxRows, config.Heads * config.RelativeDim);
        sinks = Space(MaxRows, config.Heads);
        gates = Space(MaxRows, attention);
        attended = Space(MaxRows, attention);
        flow_raw = Space(MaxRows, width);
        carried = Space(MaxRows, width);
        feed = Space(MaxRows, width);
        fed = Space(MaxRows, width);
        mlp_in = Space(MaxRows, width);
        router_logits = Space(MaxRows, config.Experts);
        picks = Own(Tensor.Zeros([picked], DType.Int32, context));
        places = Own(Tensor.Zeros([picked], DType.Int32, context));
        weights = Space(picked);
        active = Space(picked, config.ExpertSize);
        parts = Space(picked, width);
        routed_raw = Space(MaxRows, width);
        logits = Space(MaxRows, config.PaddedVocabSize);
        scores = Own(Tensor.Zeros([MaxRows * config.Heads, max_context], DType.Float32, context));
        partial = Own(Tensor.Zeros([MaxRows * config.Heads * Splits(max_context), config.HeadDim], DType.Float32, context));

        // Each beam's ring block holds the key, value, attention and MLP histories that Apply narrows.
        ring_stride = (kv * 2 + width * 2) * ring;
        keys = new Tensor[config.Slots];
        values = new Tensor[config.Slots];
        rings = new Tensor[config.Slots];
        key_tails = new Tensor[config.Slots];
        value_tails = new Tensor[config.Slots];
        for (var slot = 0; slot < config.Slots; slot++)
        {
            keys[slot] = Space(max_context, kv);
            values[slot] = Space(max_context, kv);
            rings[slot] = Own(Tensor.Zeros([MaxRows * ring_stride], DType.Float32, context));
            key_tails[slot] = Space(MaxRows * TailLength, kv);
            value_tails[slot] = Space(MaxRows * TailLength, kv);
        }

        spare = Space(MaxRows * Max(ring_stride, TailLength * kv));

        // The dense weights still to load are counted as the file holds them; the reserve keeps room
        // for context growth and the driver, and the expert slots take what is left.
        var paged = file.Names.Where(name => name.EndsWith(".codes") || name.EndsWith(".scales")).Sum(name => file[name].Bytes);
        var dense = file.Names.Sum(name => file[name].Bytes) - paged - file[table.Name + ".weight"].Bytes;
        var free = (long)context.MemoryLimit - (long)context.UsedBytes - dense - resident_reserve;
        var slots = options.ExpertSlots > 0 ? options.ExpertSlots : free / Max(paged / config.Experts, 1);
        ExpertSlots = (int)Clamp(slots, config.ExpertsPerToken, config.Experts);
        // Every expert a step picks must sit in a slot at once, so paging narrows the rows to a power of
        // two whose picks fit in the slots.
        Rows = Resident ? MaxRows : Min(MaxRows, 1 << BitOperations.Log2((uint)(ExpertSlots / config.ExpertsPerToken)));

        // Packed pages hold FP4 nibbles, the others FP8 bytes; the page size tells which.
        Pack Experts(string at, int rows, int columns)
        {
            var name = root + at;
            var code_bytes = file[name + ".codes"].Bytes / config.Experts;
            var scale_bytes = file[name + ".scales"].Bytes / config.Experts;
            return new Pack
            {
                Name = name,
                Rows = rows,
                Columns = columns,
                Packed = code_bytes * 2 == (long)rows * columns,
                Factors = Vector(at + ".factors"),
                Codes = Own(Resident ? file.Load(name + ".codes", context) : Tensor.Empty([ExpertSlots, (int)code_bytes], DType.UInt8, context)),
                Scales = Own(Resident ? file.Load(name + ".scales", context) : Tensor.Empty([ExpertSlots, (int)scale_bytes], DType.UInt8, context)),
            };
        }

        for (var l = 0; l < config.Layers; l++)
        {
            var at = $"layers.{l}.";
            // Full attention layers carry the moving taps of their dynamic convolution.
            var full = file.Contains($"{root}{at}key_moving");
            var loop = looped && l >= config.LoopStart && l < config.LoopEnd;
            layers.Add(new Layer
            {
                Index = l,
                Full = full,
                Boundary = l % config.BlockLayers == 0,
                Query = Matrix(at + "query"),
                Key = Matrix(at + "key"),
                Value = Matrix(at + "value"),
                Output = Matrix(at + "output"),
                OutputGate = Matrix(at + "output_gate"),
                Relative = Matrix(at + "relative"),
                Sink = Matrix(at + "sink"),
                QueryScale = Vector(at + "query_scale"),
                RelativeScale = Vector(at + "relative_scale"),
                Profiles = Own(file.Load($"{root}{at}profiles", context)),
                KeyTaps = Vector(at + "key_taps"),
                ValueTaps = Vector(at + "value_taps"),
                KeyMoving = full ? Matrix(at + "key_moving") : null,
                ValueMoving = full ? Matrix(at + "value_moving") : null,
                AttentionTaps = Vector(at + "attention_taps"),
                MlpTaps = Vector(at + "mlp_taps"),
                Norms = Vector(at + "norms"),
                MlpNorm = Vector(at + "mlp_norm"),
                // The first layer has no stored block to mix, so Apply copies its state instead.
                Queries = l == 0 ? null : Vector(at + "queries"),
                MlpQuery = Vector(at + "mlp_query"),
                Router = Matrix(at + "router"),
                RouterBias = Vector(at + "router_bias"),
                // Three gates blend the message into the query, key and value inputs, the fourth into
                // the MLP input.
                Gates = loop ? [.. Enumerable.Range(0, 4).Select(k => new Gate(Matrix($"{at}gates.{k}.down", false), Matrix($"{at}gates.{k}.forget", false), Matrix($"{at}gates.{k}.gain", false)))] : null,
                // Up holds the gate and up rows of each expert interleaved, which the paired kernel reads two at a time.
                Up = Experts(at + "up", config.ExpertSize * 2, width),
                Down = Experts(at + "down", width, config.ExpertSize),
                Owners = Enumerable.Repeat(-1, ExpertSlots).ToArray(),
                Stamps = new long[ExpertSlots],
            });
            progress?.Invoke((l + 1) / (double)config.Layers);
        }
    }

    /// <summary>
    /// Puts the experts a layer picked into its slots before the expert kernels run: an expert already
    /// there only has its stamp renewed, a missing one takes the least recently used slot, and the slot
    /// of every pick goes to the places the kernels read.
    /// </summary>
    private unsafe void Page(Cut cut)
    {
        var layer = cut.Layer;
        var chosen = cut.Picks.As<int>();
        var slots = new int[chosen.Length];
        clock++;
        // Experts already resident are stamped first, so a later pick of this step cannot evict one
        // that an earlier row reads.
        foreach (var expert in chosen)
        {
            if (layer.Places.TryGetValue(expert, out var slot))
            {
                layer.Stamps[slot] = clock;
            }
        }

        for (var i = 0; i < chosen.Length; i++)
        {
            var expert = chosen[i];
            if (!layer.Places.TryGetValue(expert, out var slot))
            {
                slot = Array.IndexOf(layer.Stamps, layer.Stamps.Min());
                if (layer.Owners[slot] >= 0)
                {
                    layer.Places.Remove(layer.Owners[slot]);
                }

                foreach (var pack in (Pack[])[layer.Up, layer.Down])
                {
                    pack.Codes.Upload(new ReadOnlySpan<byte>(file.Pointer(pack.Name + ".codes") + (long)expert * pack.CodeBytes, pack.CodeBytes), (long)slot * pack.CodeBytes);
                    pack.Scales.Upload(new ReadOnlySpan<byte>(file.Pointer(pack.Name + ".scales") + (long)expert * pack.ScaleBytes, pack.ScaleBytes), (long)slot * pack.ScaleBytes);
                }

                layer.Owners[slot] = expert;
                layer.Places[expert] = slot;
                Loads++;
            }

            layer.Stamps[slot] = clock;
            slots[i] = slot;
        }

        places.Upload(MemoryMarshal.AsBytes(slots.AsSpan()));
    }
}
