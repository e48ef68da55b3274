namespace BrateNex;

/// <summary>
/// The user's files for the model. Its paths start in the user's home folder, so documents/report.xlsx is the
/// report in the Documents folder there, and nothing outside that folder is reached.
/// </summary>
public static class FileTools
{
    /// <summary>The folder every path the model gives starts in.</summary>
    public static string Root { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>
    /// The full path for a path the model gave, relative to Root or absolute inside it. A path that leads out of
    /// Root is refused with UnauthorizedAccessException. Folder names match the ones on disk in any case, as they do
    /// on Windows, so documents finds Documents elsewhere too.
    /// </summary>
    public static string Resolve(string path)
    {
        var root = Path.GetFullPath(Root);
        var text = path.Trim().Replace('\\', '/');
        // "~" is the home folder the model may know from elsewhere; it is Root here.
        if (text == "~" || text.StartsWith("~/")) text = text[1..].TrimStart('/');
        var full = Path.GetFullPath(Path.Combine(root, text));
        var inside = Path.GetRelativePath(root, full);
        var parts = inside.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);
        // Another drive gives a rooted path back, a way out of Root begins with "..".
        if (parts.FirstOrDefault() == ".." || Path.IsPathRooted(inside))
            throw new UnauthorizedAccessException($"{path} is outside the user's folder {root}, only files there can be used.");

        var result = root;
        foreach (var part in parts.Where(part => part != "."))
        {
            var next = Path.Combine(result, part);
            if (!Path.Exists(next) && Directory.Exists(result))
                next = Directory.EnumerateFileSystemEntries(result)
                    .FirstOrDefault(entry => string.Equals(Path.GetFileName(entry), part, StringComparison.OrdinalIgnoreCase)) ?? next;
            result = next;
        }
        return result;
    }
}
