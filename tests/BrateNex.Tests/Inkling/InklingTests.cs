/*
 * Builds a small random Inkling checkpoint on disk and runs the engine, tokenizer and config
 * loader against it. TinyInkling.Write lays out config.json, a byte-level BPE tokenizer.json and
 * model.safetensors. All weights come from one seeded Random, so every run gets the same weights,
 * and a tweak hook lets a test overwrite chosen tensors. The engine tests compare logits between
 * two ways of reaching the same state, using Near with a tolerance. The pairs are resident versus
 * paged experts, BF16 versus INT8 rows, whole-prompt Feed versus token-by-token Step, rewinds,
 * snapshots and forked beams. The last tests check which configs are refused and how paged expert
 * slots are reused.
 */
using System.Text.Json.Nodes;
using BrateNex.Tests.Core;
using PRIDENEX;
using PRIDENEX.Inkling;

namespace BrateNex.Tests.Inkling;

/// <summary>
/// A tiny random Inkling checkpoint folder: config.json, tokenizer.json and model.safetensors with the
/// names the engine reads. Four layers, blocks of two, layers 1-2 looped twice, layers 1 and 3 full
/// attention, eight experts (up pages FP4, down pages FP8), two picked per token.
/// </summary>
internal static class TinyInkling
{
    /// <summary>
    /// Vocab is the real token count and Padded is the row count of the embedding and unembedding.
    /// Kv equals one key-value head of HeadDim, matching num_key_value_heads 1 in Config. Changing
    /// a constant here changes both the config values and every tensor shape built from it in
    /// Write.
    /// </summary>
    public const int Hidden = 32, Layers = 4, Heads = 2, HeadDim = 8, Kv = 8, Relative = 4, Experts = 8, ExpertSize = 32, Vocab = 260, Padded = 272, Rank = 16;

    /// <summary>
    /// Each call returns a new JsonObject, so the config test can edit its copy without affecting
    /// the next call. The eos id 259 is the id that Write gives the &lt;|end|&gt; added token.
    /// </summary>
    public static JsonObject Config() => new()
    {
        ["eos_token_id"] = 259,
        ["text_config"] = new JsonObject
        {
            ["hidden_size"] = Hidden, ["num_hidden_layers"] = Layers, ["num_attention_heads"] = Heads, ["num_key_value_heads"] = 1,
            ["head_dim"] = HeadDim, ["swa_head_dim"] = HeadDim, ["swa_num_attention_heads"] = Heads, ["swa_num_key_value_heads"] = 1,
            ["d_rel"] = Relative, ["rel_extent"] = 8, ["sliding_window_size"] = 8, ["sconv_kernel_size"] = 4, ["n_shared_experts"] = 0,
            ["n_routed_experts"] = Experts, ["num_experts_per_tok"] = 2, ["intermediate_size"] = ExpertSize,
            ["unpadded_vocab_size"] = Vocab, ["vocab_size"] = Padded, ["n_layers_per_attn_res_block"] = 2,
            ["loop_config"] = new JsonObject { ["core_start"] = 1, ["core_end"] = 3, ["num_passes"] = 2 },
            ["qk_l2_clip_threshold"] = 4.0, ["rel_l2_clip_threshold"] = 4.0, ["mlp_gate_softcap"] = 10.0, ["mlp_up_softcap"] = 10.0,
            ["final_logit_softcapping"] = 30.0, ["route_scale"] = 1.0, ["log_scaling_alpha"] = 0.1, ["log_scaling_n_floor"] = 4.0,
        },
    };

    /// <summary>Byte-level spelling: printable bytes stand for themselves, the rest map to chars from 256 up.</summary>
    public static char ByteChar(int value)
    {
        // Non-printable bytes are numbered in order, so the n-th non-printable byte becomes char
        // 256+n. Example: ' ' (0x20) is not printable, and neither are any of the 32 bytes
        // 0x00-0x1F before it, so extra is 32 and it maps to char 288. 'h' is printable and stays
        // 'h'.
        var extra = Enumerable.Range(0, value).Count(b => !Printable(b));
        return Printable(value) ? (char)value : (char)(256 + extra);
        static bool Printable(int b) => b is >= 0x21 and <= 0x7E or >= 0xA1 and <= 0xAC or >= 0xAE and <= 0xFF;
    }

    /// <summary>Writes the folder; <paramref name="tweak"/> may change any float tensor before it is written.</summary>
    public static void Write(string folder, Action<string, float[]>? tweak = null)
    {
        File.WriteAllText(Path.Combine(folder, "config.json"), Config().ToJsonString());
        // 256 byte tokens, three merges and one special.
        var vocab = new JsonObject();
        // Every byte's char maps to the byte's own value, so ids 0-255 are the raw bytes. This is
        // why the tokenizer test expects é as the two ids 0xC3 and 0xA9.
        for (var b = 0; b < 256; b++) vocab[ByteChar(b).ToString()] = b;
        // The space becomes char 288, so the third merge joins that char with 'w'; the Split
        // pattern keeps the leading space on " world", so the merge applies there.
        var space = ByteChar(' ');
        var merges = new JsonArray("h e", "l l", $"{space} w");
        // The merged ids 256-258 follow the byte ids, and the special token takes 259, which gives
        // the 260 tokens of Vocab.
        vocab["he"] = 256; vocab["ll"] = 257; vocab[$"{space}w"] = 258;
        var tokenizer = new JsonObject
        {
            ["model"] = new JsonObject { ["type"] = "BPE", ["vocab"] = vocab, ["merges"] = merges },
            ["pre_tokenizer"] = new JsonObject
            {
                ["type"] = "Sequence",
                ["pretokenizers"] = new JsonArray(
                    new JsonObject { ["type"] = "Split", ["pattern"] = new JsonObject { ["Regex"] = @" ?\p{L}+| ?\p{N}+| ?[^\s\p{L}\p{N}]+|\s+" } },
                    new JsonObject { ["type"] = "ByteLevel" }),
            },
            ["added_tokens"] = new JsonArray(new JsonObject { ["id"] = 259, ["content"] = "<|end|>" }),
        };
        File.WriteAllText(Path.Combine(folder, "tokenizer.json"), tokenizer.ToJsonString());

        // Seed 7 makes the weights repeatable. All tensors draw from this one Random in call
        // order, so adding or moving a Floats or Bytes call changes the values of every tensor
        // written after it.
        var random = new Random(7);
        var tensors = new List<HTensor>();
        // Each tensor name gets the "model.llm." prefix. The size passed is the byte count, and
        // the callback writes the bytes when SafeTensors.Save streams the file.
        void Add(string name, string type, int[] shape, byte[] bytes) => tensors.Add(new HTensor("model.llm." + name, type, shape, bytes.Length, s => s.Write(bytes)));
        void Floats(string name, int[] shape, float spread, float center = 0, bool bf16 = false)
        {
            // The element count is the product of the shape; for example, [Heads, HeadDim] gives 2
            // × 8 = 16 values.
            var values = new float[shape.Aggregate(1, (a, b) => a * b)];
            // Values are uniform in center ± spread. Norm and scale tensors pass center 1, so
            // their weights sit near 1.
            for (var i = 0; i < values.Length; i++) values[i] = center + (random.NextSingle() * 2 - 1) * spread;
            // The tweak runs before encoding, so whatever it writes ends up in the file. BF16
            // tensors are then cut down as described below.
            tweak?.Invoke(name, values);
            // BF16 keeps the top 16 bits of each float, truncating rather than rounding. Values
            // such as 0 and 1 written by a tweak survive exactly, while other values lose their
            // low mantissa bits.
            Add(name, bf16 ? "BF16" : "F32", shape, bf16
                ? values.SelectMany(v => BitConverter.GetBytes((ushort)(BitConverter.SingleToUInt32Bits(v) >> 16))).ToArray()
                : values.SelectMany(BitConverter.GetBytes).ToArray());
        }
        void Matrix(string name, int rows, int columns) => Floats(name, [rows, columns], 0.3f, bf16: true);
        // Random.Next excludes high, so each byte lies in [low, high).
        void Bytes(string name, int[] shape, int low, int high) => Add(name, "U8", shape, Enumerable.Range(0, shape.Aggregate(1, (a, b) => a * b)).Select(_ => (byte)random.Next(low, high)).ToArray());

        // The embedding has Padded rows, so ids 260-271 also have rows even though the logits
        // returned by Feed have only Vocab entries.
        Floats("embed_tokens.weight", [Padded, Hidden], 1f, bf16: true);
        Floats("embed_norm", [Hidden], 0.1f, 1);
        Floats("final_norm", [Hidden], 0.1f, 1);
        Floats("final_query", [1, Hidden], 0.5f);
        Matrix("unembed", Padded, Hidden);
        for (var l = 0; l < Layers; l++)
        {
            var at = $"layers.{l}.";
            // Odd layers 1 and 3 are full attention. Only these layers get the key_moving and
            // value_moving matrices and the lag-by-channel tap layout.
            var full = l % 2 == 1;
            Matrix(at + "query", Heads * HeadDim, Hidden);
            Matrix(at + "key", Kv, Hidden);
            Matrix(at + "value", Kv, Hidden);
            Matrix(at + "output", Hidden, Heads * HeadDim);
            Matrix(at + "output_gate", Heads * HeadDim, Hidden);
            Matrix(at + "relative", Heads * Relative, Hidden);
            Matrix(at + "sink", Heads, Hidden);
            if (full)
            {
                Matrix(at + "key_moving", 4, Hidden);
                Matrix(at + "value_moving", 4, Hidden);
            }
            Floats(at + "query_scale", [Heads, HeadDim], 0.1f, 1);
            Floats(at + "relative_scale", [Heads, Relative], 0.1f, 1);
            Floats(at + "profiles", [Relative, 8], 0.5f, bf16: true);
            // Dynamic (full) taps are read lag by channel, static ones channel by lag.
            Floats(at + "key_taps", full ? [4, Kv] : [Kv, 4], 0.5f);
            Floats(at + "value_taps", full ? [4, Kv] : [Kv, 4], 0.5f);
            Floats(at + "attention_taps", [Hidden, 4], 0.5f);
            Floats(at + "mlp_taps", [Hidden, 4], 0.5f);
            Floats(at + "norms", [3, Hidden], 0.1f, 1);
            Floats(at + "mlp_norm", [Hidden], 0.1f, 1);
            // Layer 0 gets no queries tensor.
            if (l > 0) Floats(at + "queries", [3, Hidden], 0.5f);
            Floats(at + "mlp_query", [1, Hidden], 0.5f);
            Matrix(at + "router", Experts, Hidden);
            Floats(at + "router_bias", [Experts], 0.05f);
            // Layers 1 and 2 are the core that loop_config repeats: core_start 1, core_end 3, two
            // passes. Only these layers get message_queries and four gate sets. Each gate set has
            // a down matrix taking Hidden*2 inputs to Rank 16, plus forget and gain matrices
            // taking Rank back to Hidden.
            if (l is 1 or 2)
            {
                Floats(at + "message_queries", [4, Hidden], 0.5f);
                for (var k = 0; k < 4; k++)
                {
                    Matrix($"{at}gates.{k}.down", Rank, Hidden * 2);
                    Matrix($"{at}gates.{k}.forget", Hidden, Rank);
                    Matrix($"{at}gates.{k}.gain", Hidden, Rank);
                }
            }
            // Up: FP4 nibbles with an E4M3 scale per 16 (0.25 to 1); down: FP8 with an exponent per 32 (2^-7 to 2^-5).
            Bytes(at + "up.codes", [Experts, ExpertSize * 2, Hidden / 2], 0, 256);
            Bytes(at + "up.scales", [Experts, ExpertSize * 2, Hidden / 16], 0x28, 0x39);
            Floats(at + "up.factors", [Experts], 0.05f, 0.2f);
            Bytes(at + "down.codes", [Experts, Hidden, ExpertSize], 0, 256);
            Bytes(at + "down.scales", [Experts, Hidden, ExpertSize / 32], 120, 123);
            Floats(at + "down.factors", [Experts], 0.05f, 0.2f);
        }
        SafeTensors.Save(tensors, Path.Combine(folder, "model.safetensors"));
    }
}

/// <summary>
/// Every test opens its engines on the one device held by the shared DeviceFixture.
/// </summary>
public class InklingTests(DeviceFixture fixture) : IClassFixture<DeviceFixture>
{
    private NeuralContext Device => fixture.Device;
    private static readonly int[] prompt = [5, 17, 42, 99, 7];

    /// <summary>
    /// Passes only if the lengths match, every actual value is finite, and the largest absolute
    /// difference is within tolerance. The default 1e-3 is for paths that should compute the same
    /// scores; the INT8 comparison uses 0.1.
    /// </summary>
    private static void Near(float[] expected, float[] actual, float tolerance = 1e-3f)
    {
        Assert.Equal(expected.Length, actual.Length);
        Assert.All(actual, value => Assert.True(float.IsFinite(value)));
        var worst = expected.Zip(actual, (a, b) => MathF.Abs(a - b)).Max();
        Assert.True(worst <= tolerance, $"logits differ by {worst}");
    }

    /// <summary>
    /// Array.IndexOf returns the first match, so when logits tie the lower token id wins.
    /// </summary>
    private static int Greedy(float[] logits) => Array.IndexOf(logits, logits.Max());

    [Fact]
    public void OpensWithAllExpertsResidentAndWithPaging()
    {
        using var folder = new TempFolder();
        TinyInkling.Write(folder.Path);
        using var resident = InklingEngine.Open(Device, folder.Path, new InklingOptions { MaxContext = 64 });
        Assert.True(resident.Resident);
        // A resident engine uses all MaxRows rows and never uploads expert pages, so Loads stays
        // 0.
        Assert.Equal(InklingEngine.MaxRows, resident.Rows);
        var expected = resident.Feed(prompt);
        Assert.Equal(TinyInkling.Vocab, expected.Length);
        Assert.Equal(0, resident.Loads);

        // Four slots hold the picks of two rows; the pages uploaded into them give the same scores.
        using var paged = InklingEngine.Open(Device, folder.Path, new InklingOptions { MaxContext = 64, ExpertSlots = 4 });
        Assert.False(paged.Resident);
        Assert.Equal(2, paged.Rows);
        Near(expected, paged.Feed(prompt));
        // Loads counts the page uploads into slots, which the resident engine never needed.
        Assert.True(paged.Loads > 0);

        // INT8 rows keep the scores close to the BF16 ones.
        using var squeezed = InklingEngine.Open(Device, folder.Path, new InklingOptions { MaxContext = 64, Weights = InklingWeights.INT8 });
        Near(expected, squeezed.Feed(prompt), 0.1f);
    }

    [Fact]
    public void GeneratesForksJoinsRewindsAndRestores()
    {
        using var folder = new TempFolder();
        TinyInkling.Write(folder.Path);
        using var engine = InklingEngine.Open(Device, folder.Path, new InklingOptions { MaxContext = 64 });

        // Greedy generation; reading the prompt one token at a time gives the scores of reading it at once.
        var read = engine.Feed(prompt);
        // The prompt's scores seed the loop. Each step picks the greedy token and feeds it back,
        // and steps keeps the scores after each generated token.
        var logits = read;
        var generated = new List<int>();
        var steps = new List<float[]>();
        for (var i = 0; i < 4; i++)
        {
            generated.Add(Greedy(logits));
            steps.Add(logits = engine.Step(generated[^1]));
        }
        // Position counts every token read: 5 prompt tokens plus 4 generated gives 9.
        Assert.Equal(prompt.Length + 4, engine.Position);
        // Reset starts again from position 0, so the prompt can be read a second time, one token
        // per Step.
        engine.Reset();
        float[] stepped = [];
        foreach (var token in prompt) stepped = engine.Step(token);
        Near(read, stepped);
        // Replaying the generated tokens brings the state back to the end of the generation loop
        // before the rewind.
        foreach (var token in generated) engine.Step(token);

        // Rewind two tokens and read them again.
        engine.Rewind(engine.Position - 2);
        engine.Step(generated[2]);
        Near(steps[3], engine.Step(generated[3]));

        // A snapshot brings back the rolling state.
        var at = engine.Position;
        using var snapshot = engine.Save();
        // alone holds the scores after reading 11 from the snapshot's position; it is the
        // reference for both the restore and beam 0 of the race.
        var alone = engine.Step(11);
        engine.Step(12);
        engine.Restore(snapshot);
        Assert.Equal(at, engine.Position);
        Near(alone, engine.Step(11));

        // The sequence 13, 14, 15 read alone, then raced as beam 1 beside beam 0 and joined.
        engine.Restore(snapshot);
        engine.Step(13);
        engine.Step(14);
        var joined = engine.Step(15);
        engine.Restore(snapshot);
        // Fork(2) makes two beams from the restored state. Race takes one token per beam and
        // returns each beam's scores, so beam 0 reading 11 must match alone while beam 1 reads 13.
        engine.Fork(2);
        var first = engine.Race([11, 13]);
        Near(alone, first[0]);
        engine.Race([12, 14]);
        // Join(1) keeps beam 1, which has read 13 and 14, so stepping 15 must match joined. The
        // position has grown by the three tokens of the race and the step.
        engine.Join(1);
        Assert.Equal(1, engine.Beams);
        Near(joined, engine.Step(15));
        Assert.Equal(at + 3, engine.Position);
    }

    [Fact]
    public void TokenizerRoundTrips()
    {
        using var folder = new TempFolder();
        TinyInkling.Write(folder.Path);
        var tokenizer = InklingTokenizer.FromFile(folder["tokenizer.json"]);
        var ids = tokenizer.Encode("hello world<|end|>é");
        // "hello" becomes he, ll and o. " world" becomes the " w" merge followed by o, r, l and d
        // as single bytes; these letters are printable, so their ids equal their ASCII codes.
        // <|end|> is matched whole as 259, and é becomes its two UTF-8 bytes.
        Assert.Equal([256, 257, (int)'o', 258, (int)'o', (int)'r', (int)'l', (int)'d', 259, 0xC3, 0xA9], ids);
        Assert.Equal("hello worldé", tokenizer.Decode(ids));
        // skip_special: false keeps <|end|> in the text, while the default decode leaves it out.
        Assert.Equal("hello world<|end|>é", tokenizer.Decode(ids, skip_special: false));
    }

    [Fact]
    public void ConfigRefusesLayoutsTheEngineCannotRun()
    {
        using var folder = new TempFolder();
        // Each call starts from a fresh base config, so each refused change is tested alone
        // against an otherwise valid layout.
        void Write(params (string Key, int Value)[] changes)
        {
            var config = TinyInkling.Config();
            foreach (var (key, value) in changes) config["text_config"]![key] = value;
            File.WriteAllText(folder["config.json"], config.ToJsonString());
        }

        Write();
        // The unchanged tiny config loads, and the loader reports 6 slots for it.
        Assert.Equal(6, InklingConfig.Load(folder.Path).Slots);
        (string, int)[][] refused =
        [
            [("sconv_kernel_size", 3)], [("n_shared_experts", 1)], [("swa_head_dim", 16)], [("swa_num_attention_heads", 4)],
            [("swa_num_key_value_heads", 2)], [("n_routed_experts", 257)], [("head_dim", 6), ("swa_head_dim", 6)], [("hidden_size", 48)],
        ];
        foreach (var changes in refused)
        {
            Write(changes);
            Assert.Throws<PRIDENEXException>(() => InklingConfig.Load(folder.Path));
        }
    }

    [Fact]
    public void PagingEvictsTheLeastRecentlyUsedExpert()
    {
        // Token t reaches layer 0's router alone (one-hot embedding, no attention output), which picks
        // experts 2t and 2t+1; the other routers are zero, so their picks never change.
        using var folder = new TempFolder();
        TinyInkling.Write(folder.Path, (name, values) =>
        {
            if (name == "embed_tokens.weight")
            {
                Array.Clear(values);
                // Embedding row t gets a single 1 at column t for t below Hidden, so tokens 0-31
                // are one-hot and every other row is zero.
                for (var t = 0; t < TinyInkling.Hidden; t++) values[t * TinyInkling.Hidden + t] = 1;
            }
            else if (name == "layers.0.output" || name.EndsWith(".router"))
            {
                // Zeroing layers.0.output keeps attention from adding to the residual, and every
                // router is zeroed before layer 0's router gets its pattern.
                Array.Clear(values);
                // Router row e has a 1 at column e/2, so one-hot token t scores 1 on experts 2t
                // and 2t+1 and 0 on all the others. For example, token 1 scores experts 2 and 3.
                if (name == "layers.0.router")
                    for (var e = 0; e < TinyInkling.Experts; e++) values[e * TinyInkling.Hidden + e / 2] = 1;
            }
        });
        using var engine = InklingEngine.Open(Device, folder.Path, new InklingOptions { MaxContext = 64, ExpertSlots = 4 });
        // The first step loads token 0's experts; loads are counted only from the next step on.
        engine.Step(0);
        var loads = new List<long>();
        // Four slots hold two tokens' pairs. Token 1 loads 2; token 0 loads none; token 2 loads 2
        // in place of token 1's pair; token 0 loads none; token 1 loads 2 again.
        foreach (var token in (int[])[1, 0, 2, 0, 1])
        {
            var before = engine.Loads;
            engine.Step(token);
            loads.Add(engine.Loads - before);
        }
        // Token 2 evicts token 1's experts, used before token 0's, so token 0 stays and token 1 returns
        // in place of token 2's.
        Assert.Equal([2L, 0, 2, 0, 2], loads);
    }
}
