/*
 * Holds one chat history entry: its Chat plus a title that a Typewriter drives. The typewriter
 * reports each new value through Set, so Title raises change notifications, while Name reads the
 * typewriter's target rather than the displayed title.
 */
namespace BrateNex;

public sealed class HistoryItem : Observable
{
    const int preview_length = 48;

    readonly Typewriter typewriter;
    string title = "";

    public Chat Chat { get; init; } = new();

    public string Title
    {
        get => title;
        init => typewriter.Jump(value);
    }

    public string Name => typewriter.Target;

    public HistoryItem()
    {
        typewriter = new Typewriter(value => Set(ref title, value, nameof(Title)), TimeSpan.FromMilliseconds(26));
    }

    public void Rename(string value) => typewriter.Retarget(value);

    // First non-empty line of the message, whitespace collapsed, truncated.
    public static string Preview(string message)
    {
        var line = message.Split('\n')
                          .Select(part => string.Join(' ', part.Split((char[])[], StringSplitOptions.RemoveEmptyEntries)))
                          .FirstOrDefault(part => part.Length > 0) ?? "";

        if (line.Length <= preview_length)
            return line;

        var cut = line.LastIndexOf(' ', preview_length);
        // A space after the midpoint (index 25 or later) becomes the cut. With an earlier space,
        // or none (-1), the cut is a hard 48. For example, a 60-char line whose last space before
        // index 48 is at 40 keeps 40 chars, drops trailing punctuation, then gains "…".
        return line[..(cut > preview_length / 2 ? cut : preview_length)].TrimEnd(',', '.', ';', ':') + "…";
    }
}
