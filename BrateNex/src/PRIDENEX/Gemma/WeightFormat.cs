namespace PRIDENEX.Gemma;
/// <summary> How the engine keeps its weight matrices on the device. </summary>
public enum WeightFormat
{
	/// <summary> Bfloat16, as the checkpoint ships them. </summary>
	BF16,
	/// <summary> Int8 rows, each with its own float scale (a matrix "x" and its "x_scale" per row). </summary>
	I8,
}
