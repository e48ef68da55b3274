namespace PRIDENEX.Gemma;
/// <summary> How the engine counts, what it keeps where, and which weight format it runs. </summary>
public sealed record EngineOptions
{
	/// <summary> The weight format the engine runs. </summary>
	public WeightFormat Weights { get; init; } = WeightFormat.I8;
	/// <summary> How many tokens every replica must fit. </summary>
	public int MaxContext { get; init; } = 8192;
	/// <summary> The largest beam width asked of the engine. </summary>
	public int MaxBeams { get; init; } = 4;
	/// <summary> The key cache in sixteen bits where the card allows it. </summary>
	public bool HalfCache { get; init; } = true;
	/// <summary> The logit projection in int8 dot product instructions. </summary>
	public bool Dot8 { get; init; } = true;
	/// <summary> Answer the single token questions by running the last half of the network alone over the last context row. </summary>
	public bool Head { get; init; } = false;
	/// <summary> The head reads every fourth key, keeping each group's last key and the current key sharp. </summary>
	public bool Coarse { get; init; } = false;
}
