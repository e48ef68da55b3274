namespace PRIDENEX.Inkling;

/// <summary>How the engine keeps its dense matrices on the device; expert packs keep the checkpoint's own format.</summary>
public enum InklingWeights
{
    /// <summary>Bfloat16, as the checkpoint ships them.</summary>
    BF16,
    /// <summary>Int8 rows, each followed by its float scale (see Squeeze).</summary>
    INT8,
}
