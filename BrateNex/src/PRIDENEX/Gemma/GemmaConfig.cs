using System.Text.Json;

namespace PRIDENEX.Gemma;

/// <summary>
/// Parsed Gemma hyperparameters.
/// </summary>
public sealed record GemmaConfig
{
  // --- required ----------------------------------------------------------------------

  public int VocabSize { get; init; }
  /// <summary>
  /// Required keys are read with GetProperty, so a missing one throws instead of leaving zero.
  /// </summary>
  public int HiddenSize { get; init; }
  public int IntermediateSize { get; init; }

  /// <summary>
  /// Query heads.
  /// </summary>
  public int Heads { get; init; }

  /// <summary>
  /// KV heads for sliding layers.
  /// </summary>
  public int KVHeads { get; init; }

  /// <summary>
  /// Per-head dim for sliding layers.
  /// </summary>
  public int HeadDim { get; init; }

  /// <summary>
  /// Per-head dim for global layers.
  /// </summary>
  public int GlobalHeadDim { get; init; }

  /// <summary>
  /// KV heads for global layers.
  /// </summary>
  public int GlobalKVHeads { get; init; }

  /// <summary>
  /// 0 when the checkpoint has no per-layer input.
  /// </summary>
  public int LayerInputSize { get; init; }

  /// <summary>
  /// 0 when the checkpoint shares no KV layers.
  /// </summary>
  public int SharedLayers { get; init; }

  /// <summary>
  /// K_eq_V global attention.
  /// </summary>
  public bool KeyIsValue { get; init; }

  /// <summary>
  /// Later shared layers double their MLP width.
  /// </summary>
  public bool DoubleWide { get; init; }

  /// <summary>
  /// Per-layer MLP width. Shared layers widen when the checkpoint promises double-wide MLPs.
  /// </summary>
  public int MlpSize( int layer ) => (DoubleWide && SharedLayers > 0 && layer >= Layers - SharedLayers) ? IntermediateSize * 2 : IntermediateSize;

  /// <summary>
  /// Widest MLP layer in the network, for safe scratch reuse.
  /// </summary>
  public int WidestMlp => Enumerable.Range(0, Layers).Select(this.MlpSize).DefaultIfEmpty(IntermediateSize).Max();

  /// <summary>
  /// A missing partial_rotary_factor means the full head dim is rotated (1); a missing or null
  /// softcap gives 0.
  /// </summary>
  public int SlidingWindow { get; init; }
  public float SlidingTheta { get; init; }
  public float FullTheta { get; init; }
  public float FullRotaryFraction { get; init; }
  public float Epsilon { get; init; }
  public float Softcap { get; init; }

  /// <summary>
  /// Body layer is global attention.
  /// </summary>
  public bool[] Full { get; init; } = [];

  /// <summary>
  /// Decode stops at any of these.
  /// </summary>
  public int[] StopTokens { get; init; } = [ 1, 106 ];

  /// <summary>
  /// Never emit these ids.
  /// </summary>
  public int[] SuppressTokens { get; init; } = [];

  /// <summary>
  /// The layer count comes only from the layer_types array, so an empty array yields zero layers
  /// and WidestMlp falls back to IntermediateSize.
  /// </summary>
  public int Layers => Full.Length;

  public static GemmaConfig Load( string path ) => Load( HModel.Open( path ) );

  public static GemmaConfig Load( HModel model )
  {
    using var doc = JsonDocument.Parse( model.Read( "config.json" ) );
    var root = doc.RootElement;

    // Multimodal checkpoints nest the text model under text_config; plain checkpoints keep the
    // same keys at the root.
    var text = root.TryGetProperty( "text_config", out var inner ) ? inner : root;

    // Reject enabled configurations instead of loading a near-valid model.
    foreach( var flag in new[] { "enable_moe_block" } )
    {
      // Only an explicit true rejects the file; a missing flag, false or any non-boolean value is
      // accepted.
      if( text.TryGetProperty( flag, out var value ) && value.ValueKind == JsonValueKind.True )
      {
        throw new PRIDENEXException( $"Gemma: '{flag}' is not supported" );
      }
    }

    // GetProperty throws when hidden_activation is absent, so a config without it fails here
    // rather than defaulting.
    if( text.GetProperty( "hidden_activation" ).GetString() != "gelu_pytorch_tanh" )
    {
      throw new PRIDENEXException( "Gemma: only gelu_pytorch_tanh is supported" );
    }

    // Non-numeric values such as null fall back the same as a missing key, and GetInt32 throws
    // when a number does not fit in an int.
    static int number( JsonElement element, string name, int fallback )
    {
      return element.TryGetProperty( name, out var node ) && node.ValueKind == JsonValueKind.Number ? node.GetInt32() : fallback;
    }

    // Any layer type other than full_attention, including a null entry, counts as sliding.
    bool[] full = [.. text.GetProperty( "layer_types" ).EnumerateArray().Select( t => t.GetString() == "full_attention" )];
    // Zero marks the value as unset, so GlobalHeadDim and GlobalKVHeads later fall back to the
    // sliding-layer values.
    var globalDim = number( text, "global_head_dim", 0 );
    var globalKV = number( text, "num_global_key_value_heads", 0 );

    // Per-layer overrides of global layers set the global head shapes.
    if( text.TryGetProperty( "per_layer_config", out var perLayer ) && perLayer.ValueKind == JsonValueKind.Object )
    {
      // Keys must parse as layer indices inside layer_types; a non-numeric or out-of-range key
      // throws. Overrides on sliding layers are ignored, and when several global layers differ the
      // last one enumerated wins.
      foreach( var layer in perLayer.EnumerateObject().Where( l => full[int.Parse( l.Name )] ) )
      {
        var overrides = layer.Value;

        if( overrides.TryGetProperty( "head_dim", out var dim ) && dim.ValueKind == JsonValueKind.Number )
        {
          globalDim = dim.GetInt32();
        }

        if( overrides.TryGetProperty( "num_key_value_heads", out var kv ) && kv.ValueKind == JsonValueKind.Number )
        {
          globalKV = kv.GetInt32();
        }
      }
    }

    // Both the sliding_attention and full_attention rope entries are required; a missing one
    // throws.
    var rope = text.GetProperty( "rope_parameters" );
    var fullRope = rope.GetProperty( "full_attention" );

    var stops = new List<int>();
    var suppress = new List<int>();

    // The generation file is optional, but when present it must carry eos_token_id as a number or
    // an array of numbers.
    if( model.Contains( "generation_config.json" ) )
    {
      using var gen = JsonDocument.Parse( model.Read( "generation_config.json" ) );
      var genRoot = gen.RootElement;
      var eos = genRoot.GetProperty( "eos_token_id" );

      stops.AddRange( eos.ValueKind == JsonValueKind.Array
        ? eos.EnumerateArray().Select( e => e.GetInt32() )
        : [eos.GetInt32()] );

      if( genRoot.TryGetProperty( "suppress_tokens", out var ban ) && ban.ValueKind == JsonValueKind.Array )
      {
        suppress.AddRange( ban.EnumerateArray().Select( e => e.GetInt32() ) );
      }
    }

    // StopTokens falls back to 1 and 106, the same as the property default, when no generation
    // file or an empty eos list is found.
    return new GemmaConfig
    {
      VocabSize = text.GetProperty( "vocab_size" ).GetInt32(),
      HiddenSize = text.GetProperty( "hidden_size" ).GetInt32(),
      IntermediateSize = text.GetProperty( "intermediate_size" ).GetInt32(),
      Heads = text.GetProperty( "num_attention_heads" ).GetInt32(),
      KVHeads = text.GetProperty( "num_key_value_heads" ).GetInt32(),
      HeadDim = text.GetProperty( "head_dim" ).GetInt32(),
      GlobalHeadDim = globalDim > 0 ? globalDim : text.GetProperty( "head_dim" ).GetInt32(),
      GlobalKVHeads = globalKV > 0 ? globalKV : text.GetProperty( "num_key_value_heads" ).GetInt32(),
      LayerInputSize = number( text, "hidden_size_per_layer_input", 0 ),
      SharedLayers = number( text, "num_kv_shared_layers", 0 ),
      KeyIsValue = text.TryGetProperty( "attention_k_eq_v", out var keq ) && keq.ValueKind == JsonValueKind.True,
      DoubleWide = text.TryGetProperty( "use_double_wide_mlp", out var dw ) && dw.ValueKind == JsonValueKind.True,
      SlidingWindow = text.GetProperty( "sliding_window" ).GetInt32(),
      SlidingTheta = rope.GetProperty( "sliding_attention" ).GetProperty( "rope_theta" ).GetSingle(),
      FullTheta = fullRope.GetProperty( "rope_theta" ).GetSingle(),
      FullRotaryFraction = fullRope.TryGetProperty( "partial_rotary_factor", out var prf ) ? prf.GetSingle() : 1f,
      Epsilon = text.GetProperty( "rms_norm_eps" ).GetSingle(),
      Softcap = text.TryGetProperty( "final_logit_softcapping", out var cap ) && cap.ValueKind == JsonValueKind.Number ? cap.GetSingle() : 0f,
      Full = full,
      StopTokens = stops.Count > 0 ? [.. stops] : [1, 106],
      SuppressTokens = [.. suppress],
    };
  }
}
