namespace BrateNex;

// Reason a model failed to load: code, user-facing message and technical detail.
public sealed record LoadError(string Code, string Message, string Detail)
{
    /// <summary>
    /// Tooltip shows code and message first, then the full flattened exception chain after a blank
    /// line.
    /// </summary>
    public string Tooltip => $"{Code}: {Message}\n\n{Detail}";
}
