namespace PRIDENEX.Gemma;
/// <summary>
/// Positional record struct: equality compares all eight fields, so two samples differing only in
/// Uniform are unequal.
/// </summary>
public readonly record struct Sample(int Token,float LogProbability,float DraftProbability,int Residual,float Uniform,float Entropy,float Certainty,float Confidence);
