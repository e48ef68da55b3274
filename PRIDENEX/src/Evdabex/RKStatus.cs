namespace PRIDENEX.Evdabex;
/// <summary>
/// Memory metadata
/// </summary>
/// <param name="Total">Bytes allocated for context</param>
/// <param name="Free">Bytes available on device</param>
/// <param name="Spare">Fewest bytes free on any one memory node</param>
public sealed record RKMemory(long Total, long Free, long Spare)
{
	/// <summary>
	/// Bytes used for context
	/// </summary>
	public long Used => Total - Free;
};

/// <summary>
/// Inference status values
/// </summary>
/// <param name="Position">Absolute token position in the session</param>
/// <param name="Context">Context window size in tokens</param>
/// <param name="Memory">Context window metadata</param>
/// <param name="Load">Share of the time since the last status the card spent running, 0 to 1</param>
/// <param name="Latency">Average time of one step in milliseconds</param>
/// <param name="Turnaround">Average time from a run's start to the card's first input request in milliseconds</param>
/// <param name="Steps">Total number of inference steps since session initialization</param>
/// <param name="Alive">True if the runtime context is healthy</param>
public sealed record RKStatus(int Position, int Context, RKMemory Memory, double Load, double Latency, double Turnaround, long Steps, bool Alive);

/// <summary>
/// Options for initializing the model
/// </summary>
/// <param name="Type">Model type</param>
/// <param name="Input">Model input name</param>
/// <param name="Source">Path of the model whose weights give the embeddings and head; null takes them from this model file</param>
/// <param name="Start">Start tokens</param>
/// <param name="Stop">Stop tokens</param>
/// <param name="Linefeed">Newline token ID</param>
/// <param name="Context">Context window size</param>
/// <param name="Window">Recurrent memory size</param>
/// <param name="Slack">Output bursting capacity</param>
/// <param name="Align">Attention alignment</param>
public sealed record RKOptions
{
	/// <summary>
	/// The defaults are the Gemma model's, so new() with no initializer describes it.
	/// </summary>
	public string Type { get; init; } = "gemma4";
	public string Input { get; init; } = "input_embeds";
	public string? Source { get; init; } = null;
	/// <summary>
	/// Record equality compares arrays by reference, so two options with equal token lists still
	/// compare unequal unless they share one array.
	/// </summary>
	public int[] Start { get; init; } = [2];
	public int[] Stop { get; init; } = [1, 50, 106];
	public int Linefeed { get; init; } = 107;
	/// <summary>
	/// Context, Window and Align stay at zero unless set by the caller.
	/// </summary>
	public int Context { get; init; }
	public int Window { get; init; }
	/// <summary>
	/// Minus one sits outside the range of real capacities, so it stays distinct from any count the
	/// caller sets.
	/// </summary>
	public int Slack { get; init; } = -1;
	public int Align { get; init; }
	public int TopK { get; init; } = 1;
	public float TopP { get; init; } = 0.9f;
	public float Temperature { get; init; } = 0.8f;
	public float Repeat { get; init; } = 1.0f;
	public float Frequency { get; init; } = 0.0f;
	public float Presence { get; init; } = 0.0f;
	public float Softcap { get; init; } = 0.0f;
}
