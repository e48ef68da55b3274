namespace PRIDENEX;

using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

using StringComparison = System.StringComparison;

/// <summary>
/// The identifying information recorded in an HModel's manifest — what the model is called, what quantizes it, what
/// it was built from, and its deployment preferences — as plain data, with no file or device involved.
/// </summary>
/// <remarks>
/// Every value defaults to unset, and a value that fails to parse leaves its default rather than failing the whole
/// manifest — an annotation never makes a model unreadable.
/// </remarks>
public sealed record HModelInfo
{
    /// <summary>
    /// These tag values are stored in the binary section and matched again by Read, so changing one
    /// makes existing sections unreadable.
    /// </summary>
    private const byte textTag = 1;
    private const byte wholeTag = 2;
    private const byte realTag = 3;

    private static readonly string[] keys =
        ["name", "version", "quantization", "description", "backend", "source", "ram_gb", "order", "slack", "align"];

    public string Name { get; init; } = "";
    public string Version { get; init; } = "";
    public string Quantization { get; init; } = "";
    public string Description { get; init; } = "";
    public string Backend { get; init; } = "";
    public string Source { get; init; } = "";
    public double RamGb { get; init; }
    public int Order { get; init; }
    public int Slack { get; init; } = -1;
    public int Align { get; init; }

    /// <summary>Parses info from its manifest section: the <see cref="JsonValue"/> members of a JSON
    /// object, every other member dropped.</summary>
    public static HModelInfo Parse(JsonObject data)
    {
        Dictionary<string, object> values = new(StringComparer.Ordinal);
        foreach (KeyValuePair<string, JsonNode?> field in data)
        {
            string key = field.Key;
            // Null, array and object members are skipped, so they leave their field at its
            // default.
            if (field.Value is not JsonValue value)
                continue;
            // A bool value is neither string nor double and is dropped. JSON numbers always arrive
            // as double, which build accepts for integer fields.
            if (value.TryGetValue(out string? text))
                values[key] = text;
            else if (value.TryGetValue(out double number))
                values[key] = number;
        }
        return build(values);
    }

    /// <summary>This info with the given <c>name=value</c> assignments applied — each overriding a field the info
    /// already has — for recording at build time.</summary>
    /// <exception cref="PRIDENEXException">An assignment names no known field.</exception>
    public HModelInfo With(IEnumerable<string> assignments)
    {
        // Seeding from fields() keeps every set value that no assignment overrides. Unset fields
        // are absent and fall back to their defaults in build.
        Dictionary<string, object> values = fields().ToDictionary(field => field.Name, field => field.Value, StringComparer.Ordinal);
        foreach (string assignment in assignments)
        {
            int split = assignment.IndexOf('=');
            // Without an '=' or with nothing before it the key becomes empty, which is never in
            // keys, so the assignment is refused. Names match case-insensitively, so "RAM_GB=8"
            // sets ram_gb.
            string key = split > 0 ? assignment[..split].Trim().ToLowerInvariant() : "";
            if (!keys.Contains(key))
                throw new PRIDENEXException("HModel: '" + assignment + "' is not one of " +
                    string.Join(", ", keys.Select(name => name + "=...")));
            // The value is stored as a string even for numeric fields, and build parses it.
            // "ram_gb=12.5" gives 12.5, while "slack=" fails to parse and returns slack to unset
            // (-1).
            values[key] = assignment[(split + 1)..].Trim();
        }
        return build(values);
    }

    /// <summary>The info as the manifest section it is recorded under — only the fields that are set, ordered.</summary>
    public JsonObject ToJson()
    {
        JsonObject node = [];
        foreach ((string key, object value) in fields())
            node[key] = value switch
            {
                string text => JsonValue.Create(text),
                long whole => JsonValue.Create(whole),
                _ => JsonValue.Create((double)value),
            };
        return node;
    }

    /// <summary>Writes the info as a binary section: the set fields, tag-prefixed in present order.</summary>
    internal void Write(BinaryWriter writer)
    {
        List<(string Name, object Value)> present = fields().ToList();
        // The count comes first because Read needs it to know how many tagged entries follow.
        writer.Write(present.Count);
        foreach ((string key, object value) in present)
        {
            writer.Write(key);
            switch (value)
            {
                case string text:
                    writer.Write(textTag);
                    writer.Write(text);
                    break;
                case long number:
                    writer.Write(wholeTag);
                    writer.Write(number);
                    break;
                default:
                    writer.Write(realTag);
                    writer.Write((double)value);
                    break;
            }
        }
    }

    /// <summary>Reads info back from its binary section; an unknown value tag or an implausible count is refused.</summary>
    internal static HModelInfo Read(BinaryReader reader)
    {
        int count = reader.ReadInt32();
        // The cap refuses a corrupt count before it drives the loop. fields() yields at most ten
        // entries, so real sections stay far below it.
        if (count < 0 || count > 4096)
            throw new InvalidDataException();
        Dictionary<string, object> values = new(StringComparer.Ordinal);
        for (int i = 0; i < count; i++)
        {
            string key = reader.ReadString();
            // A repeated key keeps its last value. Keys build does not know are read and then
            // ignored.
            values[key] = reader.ReadByte() switch
            {
                textTag => reader.ReadString(),
                wholeTag => reader.ReadInt64(),
                realTag => reader.ReadDouble(),
                _ => throw new InvalidDataException(),
            };
        }
        return build(values);
    }

    /// <summary>The set fields only, in manifest key order — an empty string, zero number, or default slack leaves
    /// its field out rather than recording it.</summary>
    private IEnumerable<(string Name, object Value)> fields()
    {
        if (Name.Length > 0)
            yield return ("name", Name);
        if (Version.Length > 0)
            yield return ("version", Version);
        if (Quantization.Length > 0)
            yield return ("quantization", Quantization);
        if (Description.Length > 0)
            yield return ("description", Description);
        if (Backend.Length > 0)
            yield return ("backend", Backend);
        if (Source.Length > 0)
            yield return ("source", Source);
        if (RamGb != 0)
            yield return ("ram_gb", RamGb);
        // Integer fields are boxed as long so ToJson and Write emit them as whole numbers. RamGb
        // stays a double and takes the real tag.
        if (Order != 0)
            yield return ("order", (long)Order);
        // Slack uses -1 as unset, so a slack of 0 is still recorded.
        if (Slack >= 0)
            yield return ("slack", (long)Slack);
        if (Align != 0)
            yield return ("align", (long)Align);
    }

    /// <summary>An info from every known field's value — a missing, mistyped, or empty value reads as unset.</summary>
    private static HModelInfo build(IReadOnlyDictionary<string, object> values)
    {
        // A number supplied for a text field is not a string, so the field reads as empty.
        string text(string key) => values.TryGetValue(key, out object? value) && value is string text ? text.Trim() : "";
        double number(string key, double fallback) => values.TryGetValue(key, out object? value) switch
        {
            true when value is long whole => whole,
            true when value is double real => real,
            true when value is string text && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) => parsed,
            _ => fallback,
        };
        return new HModelInfo
        {
            Name = text("name"),
            Version = text("version"),
            Quantization = text("quantization").ToUpperInvariant(),
            Description = text("description"),
            Backend = text("backend"),
            Source = text("source"),
            RamGb = number("ram_gb", 0),
            Order = (int)number("order", 0),
            Slack = (int)number("slack", -1),
            Align = (int)number("align", 0),
        };
    }
}
