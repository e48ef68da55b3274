using PRIDENEX.Evdabex;

namespace BrateNex;

/// <summary>
/// A chat model the window talks to: the local <see cref="Gemma"/> or a server's model
/// (<see cref="RemoteModel"/>). The parameter names of GenerateAsync are the ones the window
/// passes by name.
/// </summary>
public interface IModel : IDisposable
{
    /// <summary>False once the model or its link died; the window then loads it again.</summary>
    bool Alive { get; }
    string Device { get; }
    /// <summary>The card the model runs on, null on a graphics card or a server.</summary>
    RKInfo? Card { get; }
    int ContextLength { get; }
    double LastTokensPerSecond { get; }

    bool Thinking { get; set; }
    string? SystemPrompt { get; set; }
    bool Agent { get; set; }
    bool Verify { get; set; }
    int MaxToolRounds { get; set; }
    List<GemmaTool> Tools { get; }

    /// <summary>Prefill progress: tokens read so far and tokens to read.</summary>
    event Action<int, int>? Reading;

    RKStatus? Status();
    Task SetToolsAsync(IEnumerable<GemmaTool> tools);
    Task WarmAsync(Action<double>? progress = null, CancellationToken cancel = default);
    Task<string?> TitleAsync();

    /// <summary>Streams one reply to the conversation and returns the tokens the context then holds.</summary>
    Task<int> GenerateAsync(IReadOnlyList<GemmaMessage> messages,
                            Action<string>? think, Action<string> write,
                            Action<GemmaToolCall>? use = null,
                            CancellationToken cancel = default,
                            int? workers = null, int? review = null, int? survivors = null, float? length_penalty = null,
                            bool? speculative = null, int? draft_tokens = null,
                            float? temperature = null, int? top_k = null, float? top_p = null, float? min_p = null, float? repetition_penalty = null,
                            int? max_tokens = null,
                            Action<string>? bot = null, Action<string>? final = null,
                            Action<IReadOnlyList<GemmaPlanStep>>? plan = null,
                            Action<int, int>? progress = null);
}

/// <summary>One turn of the conversation.</summary>
public sealed record GemmaMessage(GemmaRole Role, string Text);

/// <summary>The window says Assistant and the server link says Model; both are the model's turn.</summary>
public enum GemmaRole { User, Model, Assistant = Model }

/// <summary>How the local model is loaded and how it answers.</summary>
public sealed record GemmaOptions
{
    public bool Thinking { get; init; }
    public float Temperature { get; init; } = 1.0f;
    /// <summary>The most beam rows the engine keeps, so the widest worker setting fits.</summary>
    public int MaxBeams { get; init; } = 4;
    /// <summary>The key cache in sixteen bits.</summary>
    public bool HalfCache { get; init; } = true;
    public string? SystemPrompt { get; init; }
    public int MaxToolRounds { get; init; } = 8;
    public bool Agent { get; init; }
    public bool Verify { get; init; }
}
