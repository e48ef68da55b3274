/*
 * Turns a Gemma call written as "call:name{...}" into a GemmaToolCall holding the name and a JSON
 * object of arguments. Parse checks the prefix and extracts the name, then hands the opening brace
 * to value, a recursive reader that advances one shared index through the text. Strings wrapped in
 * the quote marker are taken verbatim, while objects, arrays and bare scalars are read leniently
 * and stop at the end of the text instead of failing. If the arguments do not read as an object,
 * the call gets empty arguments.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrateNex;

/// <summary>Parses one standalone Gemma function-call block into a tool call.</summary>
internal static class GemmaCallParser
{
  private const string quote = "<|\"|>";

  /// <summary>Lightly normalizes one Gemma call into JSON arguments.</summary>
  public static GemmaToolCall? Parse(string source)
  {
    var text = source.Trim();
    if (!text.StartsWith("call:", StringComparison.Ordinal)) return null;
    var separator = text.IndexOf('{');
    // The slice from 5 drops "call:"; for "call:tools:search{q:1}" this gives "tools:search", and
    // the next line keeps "search".
    var qualifiedName = separator < 0 ? text[5..] : text[5..separator];
    var name = qualifiedName.Split(':').Last().Trim();
    if (name.Length == 0) return null;
    if (separator < 0) return new GemmaToolCall(name, []);
    var index = separator;
    return value(text, ref index) is JsonObject call ? new GemmaToolCall(name, call) : new GemmaToolCall(name, []);
  }

  /// <summary>Converts one value to JSON without promoting identifier-like scalars into trusted punctuation.</summary>
  private static JsonNode? value(string text, ref int index)
  {
    skip(text, ref index);
    if (index >= text.Length) return null;
    if (String.CompareOrdinal(text, index, quote, 0, quote.Length) == 0)
    {
      var first = index + quote.Length;
      var end = text.IndexOf(quote, first, StringComparison.Ordinal);
      // An unclosed quote runs to the end of the text, and Min keeps the index from passing its
      // length.
      if (end < 0) end = text.Length;
      index = Math.Min(text.Length, end + quote.Length);
      return JsonValue.Create(text[first..end]);
    }
    if (text[index] == '{')
    {
      index++;
      var result = new JsonObject();
      while (index < text.Length)
      {
        skip(text, ref index);
        if (index >= text.Length) break;
        if (text[index] == '}')
        {
          index++;
          break;
        }
        if (text[index] == ',')
        {
          index++;
          continue;
        }
        // The key is everything up to the next colon, with quote markers and plain quotes
        // stripped.
        var colon = text.IndexOf(':', index);
        if (colon < 0)
        {
          index = text.Length;
          break;
        }
        var key = text[index..colon].Replace(quote, "").Trim().Trim('"');
        index = colon + 1;
        // A repeated key overwrites the earlier value.
        result[key] = value(text, ref index);
      }
      return result;
    }
    if (text[index] == '[')
    {
      index++;
      var result = new JsonArray();
      while (index < text.Length)
      {
        skip(text, ref index);
        if (index >= text.Length) break;
        if (text[index] == ']')
        {
          index++;
          break;
        }
        // A brace also ends the list, as in output cut off with mismatched marks; a scalar would
        // stop at it without moving on. It is left to close the object around the list.
        if (text[index] == '}') break;
        if (text[index] == ',')
        {
          index++;
          continue;
        }
        result.Add(value(text, ref index));
      }
      return result;
    }
    var start = index;
    while (index < text.Length && text[index] != ',' && text[index] != ']' && text[index] != '}') index++;
    var raw = text[start..index].Trim();
    if (raw == "true") return JsonValue.Create(true);
    if (raw == "false") return JsonValue.Create(false);
    if (raw == "null") return null;
    // Integers are tried before doubles, so "3" becomes a long and "3.5" a double.
    if (long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer)) return JsonValue.Create(integer);
    if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)) return JsonValue.Create(number);
    // Any other text, such as a bare word, stays a string with surrounding quotes trimmed.
    return JsonValue.Create(raw.Trim('"'));
  }

  private static void skip(string text, ref int index)
  {
    while (index < text.Length && Char.IsWhiteSpace(text[index])) index++;
  }
}
