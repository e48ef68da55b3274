/*
 * Gives the model one tool, read_web_page, that fetches an http or https address and returns the
 * page as plain text. Register adds the tool to the model's list. Its handler trims the url
 * argument and passes it to read, which checks the scheme, downloads the page, refuses non-text
 * content, strips HTML through plain's chain of regular expressions and caps the length. A bad
 * scheme, status or content type comes back as a message the model reads.
 */
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace BrateNex;

/// <summary>
/// The web for the model: it reads a page at an address, as plain text.
/// </summary>
public static partial class WebTools
{
    /// <summary>
    /// Cap on the whole result, heading line included; anything longer is cut here and a note is
    /// appended.
    /// </summary>
    private const int max_characters = 12000;
    /// <summary>
    /// One client serves every call, and the client cancels any request that runs past 30 seconds.
    /// </summary>
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static void Register(IModel model)
    {
        model.Tools.Add(new GemmaTool("read_web_page", "Downloads a web page and returns its title and text without the markup. Use it when the user gives an address or asks about the content of a page.") { DisplayName = "Čtení webu" }
            .Parameter("url", "string", "The address of the page, starting with http:// or https://.", required: true)
            .HandleAsync(async arguments => (object?)await read(arguments["url"]?.ToString()?.Trim() ?? "")));
    }

    private static async Task<string> read(string url)
    {
        // Only web addresses are fetched, never a file or another scheme.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var address) || address.Scheme is not ("http" or "https"))
            return $"'{url}' is not a web address, it must start with http:// or https://.";
        using var response = await http.GetAsync(address);
        if (!response.IsSuccessStatusCode) return $"The page {address} answered {(int)response.StatusCode} {response.ReasonPhrase}.";
        var type = response.Content.Headers.ContentType?.MediaType ?? "";
        // JSON and XML types such as application/json also pass. Anything else is refused,
        // including a missing content type, which reads as an empty string.
        if (!type.StartsWith("text/") && !type.Contains("json") && !type.Contains("xml"))
            return $"{address} is not a text page but {type}.";

        var body = await response.Content.ReadAsStringAsync();
        // Only HTML is stripped of markup; plain text, JSON and XML are returned as sent, trimmed.
        var text = type.Contains("html") ? plain(body) : body.Trim();
        // The address named is the one the request finally went to, which after redirects can
        // differ from the one asked for; the title is taken from the raw body.
        var result = $"Page {response.RequestMessage?.RequestUri ?? address}" +
            (type.Contains("html") && title_pattern().Match(body) is { Success: true } title ? $", title: {WebUtility.HtmlDecode(title.Groups[1].Value).Trim()}" : "") +
            "\n\n" + text;
        return result.Length > max_characters ? result[..max_characters] + "\n(The rest of the page was cut off.)" : result;
    }

    /// <summary>Text of an HTML page: scripts, styles and the head are dropped, blocks end lines, entities decoded.</summary>
    private static string plain(string html)
    {
        var text = hidden_pattern().Replace(html, " ");
        // Block ends become line breaks before the other tags are blanked, so paragraphs, list
        // items and table rows stay on separate lines.
        text = block_pattern().Replace(text, "\n");
        text = WebUtility.HtmlDecode(tag_pattern().Replace(text, " "));
        text = space_pattern().Replace(text, " ");
        // Each line is trimmed, then runs of three or more newlines collapse to a single blank
        // line.
        return blank_pattern().Replace(string.Join("\n", text.Split('\n').Select(line => line.Trim())), "\n\n").Trim();
    }

    [GeneratedRegex(@"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex title_pattern();

    /// <summary>
    /// The backreference \1 makes each hidden element end at its own closing tag, and the lazy
    /// match stops at the first one.
    /// </summary>
    [GeneratedRegex(@"<(script|style|head|noscript|template)\b.*?</\1\s*>|<!--.*?-->", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex hidden_pattern();

    [GeneratedRegex(@"<(br|/p|/div|/li|/h[1-6]|/tr|/table|/section|/article|hr)\b[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex block_pattern();

    [GeneratedRegex(@"<[^>]*>")]
    private static partial Regex tag_pattern();

    [GeneratedRegex(@"[ \t\r\f\v\u00a0]+")]
    private static partial Regex space_pattern();

    [GeneratedRegex(@"\n{3,}")]
    private static partial Regex blank_pattern();
}
