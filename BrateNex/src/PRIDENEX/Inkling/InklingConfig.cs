/*
 * Reads a model directory's config.json into an immutable record of engine sizes, loop range and
 * scalar constants. Load takes most values from the text_config object, the loop range from its
 * loop_config child and the stop token from the root. It rejects unsupported layouts before
 * building the record.
 */
using System.Text.Json;

namespace PRIDENEX.Inkling;

public sealed record InklingConfig(
    int HiddenSize,
    int Layers,
    int Heads,
    int KVHeads,
    int HeadDim,
    int RelativeDim,
    int RelativeExtent,
    int SlidingWindow,
    int Experts,
    int ExpertsPerToken,
    int ExpertSize,
    int VocabSize,
    int PaddedVocabSize,
    int BlockLayers,
    int LoopStart,
    int LoopEnd,
    int LoopPasses,
    float ClipThreshold,
    float RelativeClipThreshold,
    float GateSoftcap,
    float UpSoftcap,
    float LogitSoftcap,
    float RouteScale,
    float LogScale,
    float LogFloor,
    int StopToken)
{
    // Layers plus the extra runs of the looped middle blocks.
    public int Slots => Layers + (LoopPasses - 1) * (LoopEnd - LoopStart);

    public static InklingConfig Load(string directory)
    {
        using JsonDocument document = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(directory, "config.json")));
        JsonElement text = document.RootElement.GetProperty("text_config");

        // A missing key or an out-of-range value throws here rather than being given a default.
        int Whole(string name) => text.GetProperty(name).GetInt32();
        float Real(string name) => text.GetProperty(name).GetSingle();

        JsonElement loop = text.GetProperty("loop_config");
        // Refuses shared experts, an sconv_kernel_size other than 4, more than 256 routed experts,
        // sliding-window head settings that differ from the full ones, and a head_dim or
        // hidden_size that is not a multiple of 4 or 32 respectively.
        if (Whole("sconv_kernel_size") != 4
            || Whole("n_shared_experts") != 0
            || Whole("swa_head_dim") != Whole("head_dim")
            || Whole("swa_num_attention_heads") != Whole("num_attention_heads")
            || Whole("swa_num_key_value_heads") != Whole("num_key_value_heads")
            || Whole("n_routed_experts") > 256
            || Whole("head_dim") % 4 != 0
            || Whole("hidden_size") % 32 != 0)
        {
            throw new PRIDENEXException("Inkling engine: this checkpoint layout is not supported");
        }
        // Arguments must follow the positional parameter order. For example, Layers 24, LoopStart
        // 8, LoopEnd 16 and LoopPasses 3 give Slots = 24 + 2 × 8 = 40.
        return new InklingConfig(
            Whole("hidden_size"),
            Whole("num_hidden_layers"),
            Whole("num_attention_heads"),
            Whole("num_key_value_heads"),
            Whole("head_dim"),
            Whole("d_rel"),
            Whole("rel_extent"),
            Whole("sliding_window_size"),
            Whole("n_routed_experts"),
            Whole("num_experts_per_tok"),
            Whole("intermediate_size"),
            Whole("unpadded_vocab_size"),
            Whole("vocab_size"),
            Whole("n_layers_per_attn_res_block"),
            loop.GetProperty("core_start").GetInt32(),
            loop.GetProperty("core_end").GetInt32(),
            loop.GetProperty("num_passes").GetInt32(),
            Real("qk_l2_clip_threshold"),
            Real("rel_l2_clip_threshold"),
            Real("mlp_gate_softcap"),
            Real("mlp_up_softcap"),
            Real("final_logit_softcapping"),
            Real("route_scale"),
            Real("log_scaling_alpha"),
            Real("log_scaling_n_floor"),
            document.RootElement.GetProperty("eos_token_id").GetInt32());
    }
}
