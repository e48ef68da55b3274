/*
 * Converts checkpoint tensor names to HuggingFace-style names and computes the embedding scale as
 * sqrt(hidden size) rounded to bf16 precision. Names run through an ordered table of regex
 * rewrites, and the fixed prefix is then prepended. Everything is stateless and the table is
 * read-only.
 */
using System.Text.RegularExpressions;

namespace PRIDENEX.Gemma;

public static class Gemma
{
  private const string hf_prefix = "model.language_model.";

  /// <summary>
  /// Maps the checkpoint's short tensor names to HuggingFace-style names.
  /// </summary>
  public static string HuggingFaceName( string name )
  {
    foreach( var (pattern, replacement) in names )
    {
      // Each rewrite runs on the previous result, e.g. "layers.0.attn.q.weight" becomes
      // "layers.0.self_attn.q_proj.weight" before the prefix is added.
      name = pattern.Replace( name, replacement );
    }

    return hf_prefix + name;
  }

  /// <summary>
  /// <c>sqrt(hidden)</c> rounded to bf16.
  /// </summary>
  public static float EmbeddingScale( int hidden_size )
  {
    var bits = BitConverter.SingleToUInt32Bits( MathF.Sqrt( hidden_size ) ); // RNE to 8 bits in BF16 representation
    // Adding 0x7fff plus the lowest kept bit gives round-half-to-even: low half 0x8000 carries
    // only when the kept bit is 1.
    bits += 0x7fffu + ((bits >> 16) & 1u);

    // Clearing the low 16 bits leaves a float exactly representable in bf16.
    return BitConverter.UInt32BitsToSingle( bits & 0xffff_0000u );
  }

  private static readonly (Regex Pattern, string Replacement)[] names =
  [
    (new Regex( @"^embed\.weight$" ), "embed_tokens.weight"),
    (new Regex( @"^ple\.embed\.weight$" ), "embed_tokens_per_layer.weight"),
    (new Regex( @"^ple\.projection\.weight$" ), "per_layer_model_projection.weight"),
    (new Regex( @"^ple\.norm\.weight$" ), "per_layer_projection_norm.weight"),
    (new Regex( @"\.attn\.([qkvo])\.weight$" ), ".self_attn.$1_proj.weight"),
    (new Regex( @"\.attn\.([qk]_norm)\.weight$" ), ".self_attn.$1.weight"),
    (new Regex( @"\.input_norm\." ), ".input_layernorm."),
    (new Regex( @"\.post_attn_norm\." ), ".post_attention_layernorm."),
    (new Regex( @"\.pre_mlp_norm\." ), ".pre_feedforward_layernorm."),
    (new Regex( @"\.post_mlp_norm\." ), ".post_feedforward_layernorm."),
    (new Regex( @"\.mlp\.(gate|up|down)\.weight$" ), ".mlp.$1_proj.weight"),
    (new Regex( @"\.ple\.gate\." ), ".per_layer_input_gate."),
    (new Regex( @"\.ple\.projection\." ), ".per_layer_projection."),
    (new Regex( @"\.ple_norm\." ), ".post_per_layer_input_norm."),
    (new Regex( @"\.scalar\.weight$" ), ".layer_scalar"),
  ];
}
