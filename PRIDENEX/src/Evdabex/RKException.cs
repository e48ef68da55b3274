namespace PRIDENEX.Evdabex;

/// <summary>
/// A failure of the RK1828 card, its driver or its runtime. The message always starts with "RK1828", the wording
/// the app's load errors match to tell the card's failures apart.
/// </summary>
public sealed class RKException(string message) : Exception(message);
