using System.Text.Json.Nodes;

namespace BrateNex;

/// <summary>A tool an MCP server lists: its name, title, description, JSON schema of the arguments, and whether
/// the server marks it as only reading (readOnlyHint).</summary>
public sealed record McpTool(string Name, string Title, string Description, JsonObject Schema, bool ReadOnly);
