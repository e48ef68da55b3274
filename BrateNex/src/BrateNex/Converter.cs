using System.Buffers.Binary;
using System.Text.Json;
using PRIDENEX;
using PRIDENEX.Gemma;

namespace BrateNex;

/// <summary>
/// The model-file commands, run from the command line without the window: a Gemma checkpoint made into a model
/// file, and a model file packed, unpacked, checked, or its description shown or changed.
/// </summary>
public static class Converter
{
    public static readonly IReadOnlySet<string> Commands = new HashSet<string>(StringComparer.Ordinal)
        { "convert", "pack", "unpack", "verify", "info" };

    const string usage = """
        Použití:
          BrateNex convert <složka s checkpointem> <model.hmodel> [BF16|I8] [klíč=hodnota ...]
          BrateNex pack <složka nebo model> <model.hmodel|model.hamodel> [klíč=hodnota ...]
          BrateNex unpack <model> <složka>
          BrateNex verify <model>
          BrateNex info <model> [klíč=hodnota ...]
          BrateNex --cleanup
        convert převede checkpoint (config.json, tokenizer.json, *.safetensors) na model ve zvoleném formátu vah.
        klíč=hodnota zapíše údaj do popisu modelu, například name=... nebo version=...
        """;

    /// <summary>0 when the command did its work, 1 when it failed or the model is damaged, 2 for wrong arguments.</summary>
    public static int Run(string[] args)
    {
        try
        {
            return args switch
            {
                ["convert", var folder, var target, .. var options] => convert(folder, target, options),
                ["pack", var source, var target, .. var assignments] => pack(source, target, assignments),
                ["unpack", var model, var folder] => unpack(model, folder),
                ["verify", var model] => verify(model),
                ["info", var model, .. var assignments] => info(model, assignments),
                _ => wrong(),
            };
        }
        // GemmaConfig reads required keys with GetProperty, so a config without one fails with KeyNotFoundException
        // and one of the wrong kind with InvalidOperationException.
        catch (Exception error) when (error is PRIDENEXException or IOException or UnauthorizedAccessException
            or JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            Console.Error.WriteLine("Chyba: " + error.Message);
            return 1;
        }
    }

    static int wrong()
    {
        Console.Error.Write(usage);
        return 2;
    }

    static int convert(string folder, string target, string[] options)
    {
        string[] formats = [.. options.Where(option => !option.Contains('='))];
        var format = WeightFormat.BF16;
        // Only a format's name counts: Enum.TryParse alone would take a number for one too.
        if (formats.Length > 1 || formats.Length == 1 && !(Enum.GetNames<WeightFormat>().Contains(formats[0], StringComparer.OrdinalIgnoreCase)
            && Enum.TryParse(formats[0], true, out format))) return wrong();
        if (!Directory.Exists(folder)) throw new PRIDENEXException($"{folder} není složka s checkpointem");
        var source = HModel.Open(folder);
        // The config and tokenizer are read as the engine reads them, so a checkpoint it could not load is refused here.
        var config = GemmaConfig.Load(source);
        GemmaTokenizer.FromBytes(source.Read("tokenizer.json"));
        var files = source.Sections.Where(section => section.Kind == HSectionKind.Tensors)
            .Select(section => source.Tensors(section.Name)).ToList();
        try
        {
            // A sharded checkpoint spreads its tensors over several files.
            var found = new Dictionary<string, SafeTensors>(StringComparer.Ordinal);
            foreach (var file in files)
                foreach (var name in file.Names) found.TryAdd(name, file);
            var tensors = new List<HTensor>();
            var missing = new List<string>();
            foreach (var (name, required) in weights(config))
            {
                var original = PRIDENEX.Gemma.Gemma.HuggingFaceName(name);
                if (found.TryGetValue(original, out var file)) tensors.AddRange(weight(file, original, name, format));
                else if (required) missing.Add(original);
            }
            if (missing.Count > 0)
                throw new PRIDENEXException($"v checkpointu chybí {missing.Count} tenzorů: {string.Join(", ", missing.Take(8))}");
            var writer = new HModelWriter(HModelKind.Model,
                new HModelInfo { Quantization = format.ToString() }.With(options.Where(option => option.Contains('='))));
            foreach (var blob in new[] { "config.json", "generation_config.json", "tokenizer.json" })
                if (source.Contains(blob)) writer.Blob(blob, source.Read(blob));
            writer.Tensors(HModel.Weights, tensors);
            work(progress => writer.Save(target, progress));
        }
        finally
        {
            foreach (var file in files) file.Dispose();
        }
        Console.WriteLine($"Model {target} je hotový ({format}).");
        return 0;
    }

    static int pack(string source, string target, string[] assignments)
    {
        var model = HModel.Open(source);
        work(progress => model.Save(target, model.Info.With(assignments), progress));
        Console.WriteLine($"Model {target} je hotový.");
        return 0;
    }

    static int unpack(string source, string folder)
    {
        var model = HModel.Open(source);
        work(progress => model.Unpack(folder, progress));
        Console.WriteLine($"Model je rozbalený ve složce {folder}.");
        return 0;
    }

    static int verify(string source)
    {
        var model = HModel.Open(source);
        bool whole = false;
        work(progress => whole = model.Verify(progress));
        Console.WriteLine(whole ? $"{model.Path}: v pořádku" : $"{model.Path}: poškozený");
        return whole ? 0 : 1;
    }

    static int info(string source, string[] assignments)
    {
        var model = HModel.Open(source);
        if (assignments.Length > 0)
        {
            // A folder's description is its own file, so only a packed model is written anew with the changed one.
            if (!model.Packed) throw new PRIDENEXException("popis se zapisuje jen do zabaleného modelu, rozbalený zabalte příkazem pack");
            var changed = model.Info.With(assignments);
            work(progress => model.Save(model.Path, changed, progress));
            model = HModel.Open(source);
        }
        Console.WriteLine($"{model.Path} ({(model.Kind == HModelKind.Accelerator ? "pro akcelerátor" : "pro grafiku")}, {(model.Packed ? "zabalený" : "rozbalený")})");
        Console.WriteLine(model.Info.ToJson().ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        foreach (var section in model.Sections)
            Console.WriteLine(section.Kind == HSectionKind.Tensors
                ? $"  {section.Name}: {section.Tensors.Count} tenzorů, {section.Length} B"
                : $"  {section.Name}: {section.Length} B");
        return 0;
    }

    /// <summary>Runs one long operation with its progress in percent on the error output, which stays free for it.</summary>
    static void work(Action<Action<double>> operation)
    {
        int shown = -1;
        operation(fraction =>
        {
            int percent = (int)(fraction * 100);
            if (percent == shown) return;
            shown = percent;
            Console.Error.Write($"\r{percent} %");
        });
        if (shown >= 0) Console.Error.WriteLine();
    }

    /// <summary>
    /// The weights the engine reads, under the short names <see cref="Gemma.HuggingFaceName"/> maps. Shared layers
    /// read an earlier layer's keys and values, a full layer with k_eq_v reads its keys as values, and a layer
    /// without a scalar scales by 1, so those are taken only when the checkpoint has them.
    /// </summary>
    static IEnumerable<(string Name, bool Required)> weights(GemmaConfig config)
    {
        bool ple = config.LayerInputSize > 0;
        yield return ("embed.weight", true);
        yield return ("norm.weight", true);
        if (ple)
            foreach (var name in new[] { "ple.embed.weight", "ple.projection.weight", "ple.norm.weight" })
                yield return (name, true);
        for (int layer = 0; layer < config.Layers; layer++)
        {
            string at = $"layers.{layer}.";
            bool shared = config.SharedLayers > 0 && layer >= config.Layers - config.SharedLayers;
            yield return (at + "attn.q.weight", true);
            yield return (at + "attn.k.weight", !shared);
            yield return (at + "attn.v.weight", !shared && !(config.KeyIsValue && config.Full[layer]));
            yield return (at + "attn.o.weight", true);
            yield return (at + "attn.q_norm.weight", true);
            yield return (at + "attn.k_norm.weight", !shared);
            foreach (var name in new[] { "input_norm", "post_attn_norm", "pre_mlp_norm", "post_mlp_norm",
                         "mlp.gate", "mlp.up", "mlp.down" })
                yield return (at + name + ".weight", true);
            if (ple)
                foreach (var name in new[] { "ple.gate", "ple.projection", "ple_norm" })
                    yield return (at + name + ".weight", true);
            yield return (at + "scalar.weight", false);
        }
    }

    /// <summary>
    /// One checkpoint tensor in the chosen format: a matrix in bfloat16, or in int8 rows with a float scale per row
    /// under "name_scale"; norms and scalars, which no format changes, in float32. Rows are converted as they are
    /// written, so a large table is never held in memory.
    /// </summary>
    static unsafe List<HTensor> weight(SafeTensors file, string original, string name, WeightFormat format)
    {
        var entry = file[original];
        int[] shape = entry.Shape;
        if (entry.DType is not (DType.Float32 or DType.Float16 or DType.BFloat16) || shape.Any(size => size <= 0)
            || entry.Bytes != DTypes.Numel(shape) * DTypes.Size(entry.DType.Value))
            throw new PRIDENEXException($"tenzor {original} ({entry.Type} {DTypes.Text(shape)}) nemá vhodný tvar ani typ");
        var type = entry.DType.Value;
        int size = DTypes.Size(type);
        bool matrix = shape.Length == 2;
        int rows = matrix ? shape[0] : 1;
        int columns = (int)(DTypes.Numel(shape) / rows);
        // Each row is read from the mapped file as floats.
        float[] row(int index)
        {
            var bytes = new ReadOnlySpan<byte>(file.Pointer(original) + (long)index * columns * size, columns * size);
            var values = new float[columns];
            for (int i = 0; i < columns; i++)
                values[i] = type switch
                {
                    DType.Float32 => BinaryPrimitives.ReadSingleLittleEndian(bytes[(i * 4)..]),
                    DType.Float16 => (float)BinaryPrimitives.ReadHalfLittleEndian(bytes[(i * 2)..]),
                    _ => BitConverter.UInt32BitsToSingle((uint)BinaryPrimitives.ReadUInt16LittleEndian(bytes[(i * 2)..]) << 16),
                };
            return values;
        }
        if (!matrix)
        {
            return [new HTensor(name, "F32", shape, (long)columns * 4, stream =>
            {
                var bytes = new byte[columns * 4];
                var values = row(0);
                for (int i = 0; i < columns; i++) BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(i * 4), values[i]);
                stream.Write(bytes);
            })];
        }
        if (format == WeightFormat.BF16)
        {
            return [new HTensor(name, "BF16", shape, (long)rows * columns * 2, stream =>
            {
                var bytes = new byte[columns * 2];
                for (int r = 0; r < rows; r++)
                {
                    var values = row(r);
                    for (int i = 0; i < columns; i++)
                    {
                        // Round to nearest even, as the checkpoint's own bfloat16 was made.
                        uint bits = BitConverter.SingleToUInt32Bits(values[i]);
                        bits += 0x7fffu + ((bits >> 16) & 1u);
                        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(i * 2), (ushort)(bits >> 16));
                    }
                    stream.Write(bytes);
                }
            })];
        }
        // Symmetric per-row scale: the row's largest magnitude maps to 127.
        var scales = new Lazy<float[]>(() => Enumerable.Range(0, rows)
            .Select(r => row(r).Select(MathF.Abs).Max() / 127f).ToArray());
        return [new HTensor(name, "I8", shape, (long)rows * columns, stream =>
        {
            var bytes = new byte[columns];
            for (int r = 0; r < rows; r++)
            {
                var values = row(r);
                float scale = scales.Value[r];
                for (int i = 0; i < columns; i++)
                    bytes[i] = (byte)(sbyte)(scale > 0 ? Math.Clamp(MathF.Round(values[i] / scale), -127f, 127f) : 0f);
                stream.Write(bytes);
            }
        }), new HTensor(name + "_scale", "F32", [rows], (long)rows * 4, stream =>
        {
            var bytes = new byte[rows * 4];
            for (int r = 0; r < rows; r++) BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(r * 4), scales.Value[r]);
            stream.Write(bytes);
        })];
    }
}
