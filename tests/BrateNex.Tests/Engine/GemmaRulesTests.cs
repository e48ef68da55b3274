/*
 * Tests GemmaConfig and GemmaTokenizer against the tiny model's JSON. The config test covers three
 * things: values read from a full config, fallbacks when keys are removed, and which inputs raise
 * PRIDENEXException or KeyNotFoundException. The tokenizer test covers encoding and decoding of
 * specials, the one merge and byte fallback, and the rejection of malformed tokenizer files.
 */
using System.Text;
using System.Text.Json.Nodes;
using BrateNex.Tests.Core;
using PRIDENEX;
using PRIDENEX.Gemma;

namespace BrateNex.Tests.Engine;

public class GemmaRulesTests
{
    /// <summary>
    /// Packs config.json, plus generation_config.json when given, into a new .hmodel in the temp
    /// folder and reopens it, so each case reads its own file.
    /// </summary>
    private static HModel Model(TempFolder folder, string config, string? generation = null)
    {
        var writer = new HModelWriter(HModelKind.Model, new HModelInfo());
        writer.Blob("config.json", Encoding.UTF8.GetBytes(config));
        if (generation is not null)
        {
            writer.Blob("generation_config.json", Encoding.UTF8.GetBytes(generation));
        }

        // The "N" format gives 32 hex digits without dashes, so repeated calls within one test
        // never overwrite an earlier file.
        var path = folder[$"{Guid.NewGuid():N}.hmodel"];
        writer.Save(path);
        return HModel.Open(path);
    }

    [Fact]
    public void ConfigReadsGemma4AndRefusesWhatTheEngineCannotRun()
    {
        using var folder = new TempFolder();
        var config = GemmaConfig.Load(Model(folder, TinyGemma.Config(), TinyGemma.Generation));
        // The expected values trace to TinyGemma's constants: 4 layers, global head width 64, 1
        // global KV head and 2 shared layers, with attention_k_eq_v read as KeyIsValue.
        Assert.Equal((4, 64, 1, 2, true), (config.Layers, config.GlobalHeadDim, config.GlobalKVHeads, config.SharedLayers, config.KeyIsValue));
        Assert.Equal([false, true, false, true], config.Full);
        // Shared layers widen their MLP when the checkpoint asks for double-wide MLPs.
        Assert.Equal((64, 128, 128), (config.MlpSize(1), config.MlpSize(2), config.WidestMlp));
        Assert.Equal((0.25f, 30f, 1e6f), (config.FullRotaryFraction, config.Softcap, config.FullTheta));
        // The stop list comes from eos_token_id in the generation file, and suppress_tokens passes
        // through unchanged.
        Assert.Equal([1, TinyGemma.EndOfTurn], config.StopTokens);
        Assert.Equal([0], config.SuppressTokens);

        // Keys at the root and no generation file: global shapes fall back, stops default, no softcap, full rotary.
        var root = JsonNode.Parse(TinyGemma.Config())!["text_config"]!.AsObject();
        foreach (var key in new[] { "global_head_dim", "num_global_key_value_heads", "final_logit_softcapping" })
        {
            root.Remove(key);
        }

        root["rope_parameters"]!["full_attention"]!.AsObject().Remove("partial_rotary_factor");
        var plain = GemmaConfig.Load(Model(folder, root.ToJsonString()));
        // Without the global keys, the head width and KV heads fall back to head_dim 32 and
        // num_key_value_heads 2. A missing softcap reads as 0 and a missing partial factor as 1.
        Assert.Equal((32, 2, 0f, 1f), (plain.GlobalHeadDim, plain.GlobalKVHeads, plain.Softcap, plain.FullRotaryFraction));
        // With no generation file, this stop list comes from the loader's own default, not from
        // eos_token_id.
        Assert.Equal([1, 106], plain.StopTokens);

        // Config(extra) inserts its text just before the closing braces of text_config, so this
        // adds enable_moe_block. That flag and a silu activation are refused outright. A missing
        // vocab_size, or a generation file without eos_token_id, surfaces as KeyNotFoundException.
        Assert.Throws<PRIDENEXException>(() => GemmaConfig.Load(Model(folder, TinyGemma.Config(",\"enable_moe_block\":true"))));
        Assert.Throws<PRIDENEXException>(() => GemmaConfig.Load(Model(folder, TinyGemma.Config().Replace("gelu_pytorch_tanh", "silu"))));
        Assert.Throws<KeyNotFoundException>(() => GemmaConfig.Load(Model(folder, TinyGemma.Config().Replace("\"vocab_size\":384,", ""))));
        Assert.Throws<KeyNotFoundException>(() => GemmaConfig.Load(Model(folder, TinyGemma.Config(), "{\"suppress_tokens\":[0]}")));
    }

    [Fact]
    public void TokenizerRoundTripsTextSpecialsAndBytes()
    {
        var tokenizer = GemmaTokenizer.FromBytes(Encoding.UTF8.GetBytes(TinyGemma.Tokenizer()));
        Assert.Equal(TinyGemma.Vocabulary, tokenizer.VocabSize);
        var text = "<start_of_turn>a a, čau!<end_of_turn>";
        var ids = tokenizer.Encode(text);
        // Specials come whole, " a" merges to "▁a", and "č" falls back to its two UTF-8 bytes.
        int Char(char c) => 261 + c - '!';
        // 'č' is C4 8D in UTF-8, and byte token b has id 4 + b, so it becomes ids 200 and 145.
        Assert.Equal([TinyGemma.StartOfTurn, Char('a'), TinyGemma.SpaceA, Char(','), TinyGemma.Space, 4 + 0xC4, 4 + 0x8D, Char('a'), Char('u'), Char('!'), TinyGemma.EndOfTurn], ids);
        Assert.Equal(text, tokenizer.Decode(ids, skip_special: false));
        // By default Decode drops special tokens, so only the text between the turn markers
        // remains.
        Assert.Equal("a a, čau!", tokenizer.Decode(ids));
        Assert.True(tokenizer.IsSpecial(TinyGemma.EndOfTurn));
        Assert.Equal(TinyGemma.StartOfTurn, tokenizer.TokenToId("<start_of_turn>"));

        var outside = JsonNode.Parse(TinyGemma.Tokenizer())!;
        // Id 999 lies beyond the 384-token vocabulary, and the loader refuses it, just as it
        // refuses a model type other than BPE.
        outside["added_tokens"]!.AsArray().Add(new JsonObject { ["id"] = 999, ["content"] = "<far>" });
        Assert.Throws<PRIDENEXException>(() => GemmaTokenizer.FromBytes(Encoding.UTF8.GetBytes(outside.ToJsonString())));
        Assert.Throws<PRIDENEXException>(() => GemmaTokenizer.FromBytes(Encoding.UTF8.GetBytes(TinyGemma.Tokenizer().Replace("\"BPE\"", "\"Unigram\""))));
        Assert.Throws<PRIDENEXException>(() => tokenizer.TokenToId("<nothing>"));
    }
}
