namespace PRIDENEX.Gemma;
/// <summary> How the engine samples its next token. </summary>
public readonly record struct SampleSettings(
float Temperature = 1.0f,
int TopK = 64,
float TopP = 0.95f,
float MinP = 0.0f,
int Seed = 0,
int Ban = 0)
{
	/// <summary> Whether sampling can run on the card: greedy, or a top-k of at most 64. </summary>
	public bool OnGpu => Temperature is <= 0.0f || TopK is > 0 and <= 64;
}
