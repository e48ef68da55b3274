/*
 * Caller settings for the Inkling engine; context length defaults to 4096.
 */
namespace PRIDENEX.Inkling;

public sealed record InklingOptions
{
    public int MaxContext { get; init; } = 4096;

    public int ExpertSlots { get; init; }

    public InklingWeights Weights { get; init; }

    public bool Profile { get; init; }
}
