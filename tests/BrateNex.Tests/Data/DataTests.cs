/*
 * Prepares the per-user data of the test run and tests the program's command line and sealed
 * storage. A module initializer points the XDG config and data folders at a temporary home before
 * any test starts, and a collection with parallelisation off holds the tests that delete that
 * data. Checkpoint writes a tiny two-layer Gemma checkpoint in the maker's file layout with seeded
 * random bfloat16 weights and returns the bytes it wrote; CommandLineTests run it through convert,
 * info, unpack, pack and verify by calling Program.Main in process with the console captured, and
 * compare those bytes with what comes out. VaultTests check that sealed files refuse changed or
 * shortened data and that appended pieces read back as one text.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using BrateNex.Tests.Core;
using PRIDENEX;
using PRIDENEX.Gemma;

namespace BrateNex.Tests.Data;

/// <summary>
/// Points the per-user folders (settings, vault key, licence, updates, caches) at a temporary home for the whole
/// test run, before any test starts, so no test reads or writes the machine's real user data.
/// </summary>
static class UserFolders
{
    /// <summary>
    /// Created once, when Redirect first touches the class, under the system temp path.
    /// </summary>
    public static string Home { get; } = Directory.CreateTempSubdirectory("bratenex-home-").FullName;

    /// <summary>
    /// A module initializer runs when the test assembly loads, before any test, so the variables
    /// are set before anything resolves the user folders.
    /// </summary>
    [ModuleInitializer]
    internal static void Redirect()
    {
        // On Linux, .NET resolves ApplicationData from XDG_CONFIG_HOME and LocalApplicationData
        // from XDG_DATA_HOME, so both land under Home.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Home, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Home, "data")).FullName);
        // The whole home is removed when the process exits; an IOException there is ignored.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Home, true); } catch (IOException) { } };
    }
}

/// <summary>Tests that delete the per-user data run alone, so no other test loses its files midway.</summary>
[CollectionDefinition(nameof(UserData), DisableParallelization = true)]
public sealed class UserData;

/// <summary>Writes a tiny Gemma checkpoint as the model's maker ships one: config, tokenizer, HF-named safetensors.</summary>
static class Checkpoint
{
    /// <summary>
    /// The sizes match the config.json written below: 64 tokens, width 32, two heads of 16, a
    /// global head of 32, MLP 64, 16 per-layer inputs per layer, two layers.
    /// </summary>
    const int vocab = 64, hidden = 32, heads = 2, head = 16, wide = 32, mlp = 64, per_layer = 16, layers = 2;

    public static Dictionary<string, int[]> Shapes()
    {
        var shapes = new Dictionary<string, int[]>
        {
            ["embed.weight"] = [vocab, hidden], ["norm.weight"] = [hidden],
            ["ple.embed.weight"] = [vocab, layers * per_layer], ["ple.projection.weight"] = [layers * per_layer, hidden],
            ["ple.norm.weight"] = [per_layer],
        };
        for (int l = 0; l < layers; l++)
        {
            // Layer 1 is the full_attention layer and uses global_head_dim 32; layer 0,
            // sliding_attention, uses head_dim 16.
            int d = l == 1 ? wide : head;
            string at = $"layers.{l}.";
            shapes[at + "attn.q.weight"] = [heads * d, hidden];
            // With one key/value head, k and v have d rows while q has heads × d.
            shapes[at + "attn.k.weight"] = [d, hidden];
            shapes[at + "attn.v.weight"] = [d, hidden];
            shapes[at + "attn.o.weight"] = [hidden, heads * d];
            shapes[at + "attn.q_norm.weight"] = [d];
            shapes[at + "attn.k_norm.weight"] = [d];
            foreach (var norm in new[] { "input_norm", "post_attn_norm", "pre_mlp_norm", "post_mlp_norm", "ple_norm" })
                shapes[at + norm + ".weight"] = [hidden];
            shapes[at + "mlp.gate.weight"] = [mlp, hidden];
            shapes[at + "mlp.up.weight"] = [mlp, hidden];
            shapes[at + "mlp.down.weight"] = [hidden, mlp];
            shapes[at + "ple.gate.weight"] = [per_layer, hidden];
            shapes[at + "ple.projection.weight"] = [hidden, per_layer];
            shapes[at + "scalar.weight"] = [1];
        }
        return shapes;
    }

    /// <summary>Random bfloat16 values; the second layer goes into a second shard, as large checkpoints come.</summary>
    public static Dictionary<string, byte[]> Write(string folder, string? leave_out = null)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "config.json"), """
            {"text_config": {"hidden_activation": "gelu_pytorch_tanh", "vocab_size": 64, "hidden_size": 32,
             "intermediate_size": 64, "num_attention_heads": 2, "num_key_value_heads": 1, "head_dim": 16,
             "global_head_dim": 32, "layer_types": ["sliding_attention", "full_attention"], "sliding_window": 8,
             "hidden_size_per_layer_input": 16, "rms_norm_eps": 1e-6, "final_logit_softcapping": 30.0,
             "rope_parameters": {"sliding_attention": {"rope_theta": 10000.0},
                                 "full_attention": {"rope_theta": 1000000.0, "partial_rotary_factor": 0.25}}}}
            """);
        // Ids 1 and 8 are <eos> and <end_of_turn> in the tokenizer below; the convert test expects
        // both as stop tokens.
        File.WriteAllText(Path.Combine(folder, "generation_config.json"), """{"eos_token_id": [1, 8]}""");
        // The single merge of "▁" and "a" yields id 6, which the convert test looks up.
        File.WriteAllText(Path.Combine(folder, "tokenizer.json"), """
            {"model": {"type": "BPE", "vocab": {"<pad>": 0, "<eos>": 1, "<bos>": 2, "<unk>": 3, "▁": 4, "a": 5,
              "▁a": 6, "<start_of_turn>": 7, "<end_of_turn>": 8}, "merges": ["▁ a"]},
             "added_tokens": [{"id": 0, "content": "<pad>"}, {"id": 1, "content": "<eos>"}, {"id": 2, "content": "<bos>"},
              {"id": 7, "content": "<start_of_turn>"}, {"id": 8, "content": "<end_of_turn>"}]}
            """);
        // A fixed seed makes every run write the same weights.
        var random = new Random(8);
        var written = new Dictionary<string, byte[]>();
        // leave_out drops one weight entirely, so a conversion can be shown to miss it.
        foreach (var (name, shape) in Shapes().Where(pair => pair.Key != leave_out))
        {
            var bytes = new byte[DTypes.Numel(shape) * 2];
            // The top 16 bits of the float32 are its bfloat16 by truncation, stored little-endian,
            // two bytes per value.
            for (int i = 0; i < bytes.Length; i += 2)
                BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(i),
                    (ushort)(BitConverter.SingleToUInt32Bits((float)(random.NextDouble() * 2 - 1)) >> 16));
            written[name] = bytes;
        }
        // Weights of layer 1 go into the second shard and all others into the first; sorting by
        // ordinal name fixes each file's layout, and tensors are saved under their Hugging Face
        // names.
        foreach (var shard in written.GroupBy(pair => pair.Key.StartsWith("layers.1.") ? "model-00002-of-00002" : "model-00001-of-00002"))
            SafeTensors.Save(shard.OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair =>
                new HTensor(PRIDENEX.Gemma.Gemma.HuggingFaceName(pair.Key), "BF16", Shapes()[pair.Key], pair.Value.Length,
                    stream => stream.Write(pair.Value))), Path.Combine(folder, shard.Key + SafeTensors.Extension));
        return written;
    }

    /// <summary>
    /// Shifting the 16 bits back to the top of a float32 recovers the written value exactly, since
    /// it was truncated from one.
    /// </summary>
    public static float BF16(ReadOnlySpan<byte> bytes, int index) =>
        BitConverter.UInt32BitsToSingle((uint)BinaryPrimitives.ReadUInt16LittleEndian(bytes[(index * 2)..]) << 16);
}

[Collection(nameof(UserData))]
public class CommandLineTests
{
    /// <summary>The program's own start with these arguments, and what it wrote.</summary>
    static (int Code, string Out, string Error) Main(params string[] args)
    {
        // Console.SetOut is process-wide, so the originals are kept and restored in finally even
        // when Main throws; the UserData collection keeps other tests from writing meanwhile.
        TextWriter output = Console.Out, error = Console.Error;
        var (o, e) = (new StringWriter(), new StringWriter());
        Console.SetOut(o);
        Console.SetError(e);
        try
        {
            int code = Program.Main(args);
            return (code, o.ToString(), e.ToString());
        }
        finally
        {
            Console.SetOut(output);
            Console.SetError(error);
        }
    }

    [Fact]
    public void ConvertsPacksUnpacksVerifiesAndDescribesModels()
    {
        using var folder = new TempFolder();
        var source = Checkpoint.Write(folder["checkpoint"]);

        // Exit code 0 is success, 1 a failed command and 2 a misused command line, as the checks
        // below show.
        Assert.Equal(0, Main("convert", folder["checkpoint"], folder["tiny.hmodel"], "name=Malý").Code);
        var model = HModel.Open(folder["tiny.hmodel"]);
        Assert.True(model.Verify());
        Assert.Equal(("Malý", "BF16"), (model.Info.Name, model.Info.Quantization));
        Assert.Equal(2, GemmaConfig.Load(model).Layers);
        Assert.Equal([1, 8], GemmaConfig.Load(model).StopTokens);
        Assert.Equal(6, GemmaTokenizer.FromBytes(model.Read("tokenizer.json")).TokenToId("▁a"));
        using (var tensors = model.Tensors())
        {
            // Every weight under its short name; matrices stay bfloat16 bit for bit, norms become float32.
            Assert.Equal(Checkpoint.Shapes().Keys.Order(), tensors.Names.Order());
            Assert.Equal("BF16", tensors["layers.1.attn.q.weight"].Type);
            Assert.Equal(source["layers.1.attn.q.weight"], tensors.Bytes("layers.1.attn.q.weight").ToArray());
            Assert.Equal("F32", tensors["norm.weight"].Type);
            // Norms are widened to F32: element 5 sits at byte offset 5 × 4 = 20 and equals the
            // bfloat16 element 5.
            Assert.Equal(Checkpoint.BF16(source["norm.weight"], 5), BitConverter.ToSingle(tensors.Bytes("norm.weight")[20..]));
        }

        Assert.Equal(0, Main("convert", folder["checkpoint"], folder["tiny-i8.hmodel"], "i8").Code);
        using (var tensors = HModel.Open(folder["tiny-i8.hmodel"]).Tensors())
        {
            // Int8 rows times their scale give the checkpoint's values back within half a step.
            var rows = tensors.Bytes("layers.0.mlp.down.weight");
            var scales = tensors.Bytes("layers.0.mlp.down.weight_scale");
            // One F32 scale per row of the 32 × 64 matrix.
            Assert.Equal(("I8", "F32", 32), (tensors["layers.0.mlp.down.weight"].Type, tensors["layers.0.mlp.down.weight_scale"].Type, tensors["layers.0.mlp.down.weight_scale"].Shape[0]));
            // Every 97th element is checked, 22 in all; i / 64 is the row, times 4 bytes to reach
            // its scale, and rounding to the nearest step keeps the error within half a scale plus
            // float slack.
            for (int i = 0; i < 32 * 64; i += 97)
            {
                float scale = BitConverter.ToSingle(scales[(i / 64 * 4)..]);
                Assert.InRange((sbyte)rows[i] * scale - Checkpoint.BF16(source["layers.0.mlp.down.weight"], i), -scale / 2 - 1e-6f, scale / 2 + 1e-6f);
            }
        }

        // A key=value argument changes the description and is saved, as the later reopen shows.
        var info = Main("info", folder["tiny.hmodel"], "version=2");
        Assert.Equal(0, info.Code);
        Assert.Contains("\"version\": \"2\"", info.Out);
        Assert.Contains("\"name\": \"Malý\"", info.Out);
        // A key the description doesn't have fails the command (exit 1), as the README says.
        Assert.Equal(1, Main("info", folder["tiny.hmodel"], "colour=red").Code);
        Assert.Equal("2", HModel.Open(folder["tiny.hmodel"]).Info.Version);
        // Without options the listing reports the tensor count.
        Assert.Contains($"model: {Checkpoint.Shapes().Count} tenzorů", Main("info", folder["tiny.hmodel"]).Out);

        Assert.Equal(0, Main("unpack", folder["tiny.hmodel"], folder["unpacked"]).Code);
        Assert.True(File.Exists(Path.Combine(folder["unpacked"], "model.safetensors")));
        // Packing keeps the version from the unpacked description and takes the new name.
        Assert.Equal(0, Main("pack", folder["unpacked"], folder["again.hmodel"], "name=Again").Code);
        var again = HModel.Open(folder["again.hmodel"]);
        Assert.Equal(("Again", "2"), (again.Info.Name, again.Info.Version));
        using (var tensors = again.Tensors())
            Assert.Equal(source["embed.weight"], tensors.Bytes("embed.weight").ToArray());

        Assert.Equal(0, Main("verify", folder["again.hmodel"]).Code);
        byte[] bytes = File.ReadAllBytes(folder["again.hmodel"]);
        // One flipped bit in the last byte makes verify fail with exit code 1.
        bytes[^1] ^= 0x40;
        File.WriteAllBytes(folder["again.hmodel"], bytes);
        Assert.Equal(1, Main("verify", folder["again.hmodel"]).Code);

        // A checkpoint without one of the engine's weights is refused by name, and no model file is left.
        Checkpoint.Write(folder["broken"], leave_out: "layers.1.mlp.up.weight");
        var refused = Main("convert", folder["broken"], folder["broken.hmodel"]);
        Assert.Equal(1, refused.Code);
        Assert.Contains(PRIDENEX.Gemma.Gemma.HuggingFaceName("layers.1.mlp.up.weight"), refused.Error);
        // No output file is left, either under its final name or with the ".part" suffix.
        Assert.False(File.Exists(folder["broken.hmodel"]) || File.Exists(folder["broken.hmodel.part"]));

        // A missing output path, unknown quantization options and verify without a file all exit
        // with 2 and print the usage text.
        foreach (var wrong in new[] { new[] { "convert", folder["checkpoint"] }, ["convert", folder["checkpoint"], folder["x.hmodel"], "FP4"],
                     ["convert", folder["checkpoint"], folder["x.hmodel"], "7"], ["verify"] })
        {
            var run = Main(wrong);
            Assert.Equal(2, run.Code);
            Assert.Contains("Použití:", run.Error);
        }
    }

    [Fact]
    public void CleanupRemovesTheUsersDataAndLeavesTheRest()
    {
        // Writing through the vault in the storage folder leaves its vault.key there, as checked
        // below.
        Vault.WriteText(Path.Combine(Storage.Folder, "history.json"), "[]");
        File.WriteAllText(Path.Combine(Storage.Folder, "settings.json"), "{}");
        // The parent of the storage folder holds a sibling folder that cleanup must keep.
        string config = Path.GetDirectoryName(Storage.Folder)!;
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // A downloaded update under LocalApplicationData, whose whole product folder cleanup must
        // delete.
        string update = Path.Combine(local, "HELIBOT", "Updates", "9.0.0", "HeliBot-9.0.0-x64.msi");
        Directory.CreateDirectory(Path.GetDirectoryName(update)!);
        File.WriteAllText(update, "msi");
        string other = Path.Combine(config, "other", "keep.json"), cache = Path.Combine(local, "PRIDENEX", "keep.spv");
        foreach (var path in new[] { other, cache })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, "keep");
        }
        // Proves the redirect took effect before --cleanup deletes anything.
        Assert.StartsWith(UserFolders.Home, Storage.Folder);
        Assert.True(File.Exists(Path.Combine(Storage.Folder, "vault.key")));

        Assert.Equal(0, Main("--cleanup").Code);
        Assert.False(Directory.Exists(Storage.Folder));
        Assert.False(Directory.Exists(Path.Combine(local, "HELIBOT")));
        Assert.True(File.Exists(other) && File.Exists(cache));
    }
}

public class VaultTests
{
    [Fact]
    public void RefusesSealedDataThatWasTamperedOrCut()
    {
        using var folder = new TempFolder();
        string path = folder["notes.txt"];
        Vault.WriteText(path, "Schůzka v pondělí");
        byte[] stored = File.ReadAllBytes(path);
        Assert.True(Vault.IsSealed(stored));
        Assert.Equal("Schůzka v pondělí", Vault.ReadText(path));
        // Any changed byte after the magic fails authentication; data cut short, even inside the header, is
        // refused the same way.
        for (int at = 8; at < stored.Length; at += 5)
        {
            var changed = (byte[])stored.Clone();
            changed[at] ^= 1;
            Assert.ThrowsAny<CryptographicException>(() => Vault.Open(changed));
        }
        // Cut to one byte short, to 30 and 20 bytes, and to the bare 8 bytes of magic.
        foreach (int length in new[] { stored.Length - 1, 30, 20, 8 })
            Assert.ThrowsAny<CryptographicException>(() => Vault.Open(stored[..length]));
    }

    [Fact]
    public void LogReadsAndKeepsTextSealedBeforeIt()
    {
        using var folder = new TempFolder();
        string path = folder["meeting.txt"];
        Vault.WriteText(path, "Úvod. ");
        Assert.Equal("Úvod. ", Vault.ReadLog(path));
        // Append adds a sealed piece after the text already written; ReadLog joins the pieces in
        // order.
        Vault.Append(path, "Závěr.");
        Assert.Equal("Úvod. Závěr.", Vault.ReadLog(path));
    }
}
