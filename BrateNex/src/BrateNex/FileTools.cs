using System.Text;
using System.Text.Json.Nodes;

namespace BrateNex;

/// <summary>
/// The user's files for the model. Its paths start in the user's home folder, so documents/report.xlsx is the
/// report in the Documents folder there, and nothing outside that folder is reached.
/// </summary>
public static class FileTools
{
    private const int max_characters = 12000;
    private const int max_entries = 200;
    private const string path_hint = "Path in the user's files, for example documents/notes.txt; the user's home folder is the start.";

    public static void Register(IModel model)
    {
        model.Tools.Add(new GemmaTool("list_files", "Lists the folders and files in a folder of the user's files, with their sizes and dates. Use it to find a file before reading it.") { DisplayName = "Soubory" }
            .Parameter("path", "string", "Folder to list, for example documents. Default is the user's home folder.")
            .Handle(arguments => list(text(arguments, "path"))));

        model.Tools.Add(new GemmaTool("read_file", "Reads a text file from the user's files (txt, md, csv, json, xml, source code and the like) and returns its lines with line numbers.") { DisplayName = "Čtení souboru" }
            .Parameter("path", "string", path_hint, required: true)
            .Parameter("start_line", "integer", "Line number to start from when continuing a long file. Default 1.")
            .Handle(arguments => read(text(arguments, "path"), int.TryParse(text(arguments, "start_line"), out var start) ? Math.Max(1, start) : 1)));

        model.Tools.Add(new GemmaTool("write_file", "Creates a text file in the user's files or replaces its content. Folders on the way are created.") { DisplayName = "Zápis souboru", Confirm = confirm_write }
            .Parameter("path", "string", path_hint, required: true)
            .Parameter("content", "string", "The whole new content of the file.", required: true)
            .Handle(arguments => write(text(arguments, "path"), arguments["content"]?.ToString() ?? "")));
    }

    private static GemmaApproval confirm_write(JsonObject arguments)
    {
        var path = Resolve(text(arguments, "path"));
        var content = arguments["content"]?.ToString() ?? "";
        // The old text is shown next to the new one only for a text file that exists.
        var before = File.Exists(path) && text_file(path) ? File.ReadAllText(path) : null;
        return new GemmaApproval(File.Exists(path) ? "Přepsat soubor" : "Vytvořit soubor", path, before, content);
    }

    private static string list(string path)
    {
        var folder = Resolve(path);
        if (!Directory.Exists(folder)) return File.Exists(folder) ? $"{folder} is a file, not a folder." : $"The folder {folder} does not exist.";
        var entries = new DirectoryInfo(folder).EnumerateFileSystemInfos()
            .Where(entry => !entry.Name.StartsWith('.') && !entry.Attributes.HasFlag(FileAttributes.Hidden))
            .OrderBy(entry => entry is FileInfo).ThenBy(entry => entry.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        var result = new StringBuilder($"Folder {folder}: {entries.Count(entry => entry is DirectoryInfo)} folders, {entries.Count(entry => entry is FileInfo)} files.");
        foreach (var entry in entries.Take(max_entries))
            result.AppendLine().Append(entry is FileInfo file
                ? $"- {file.Name} ({size(file.Length)}, {file.LastWriteTime:yyyy-MM-dd HH:mm})"
                : $"- {entry.Name}/");
        if (entries.Count > max_entries) result.AppendLine().Append($"(Only the first {max_entries} are shown.)");
        return result.ToString();
    }

    private static string read(string path, int start)
    {
        var file = Resolve(path);
        if (!File.Exists(file)) return Directory.Exists(file) ? $"{file} is a folder, use list_files." : $"The file {file} does not exist.";
        if (!text_file(file)) return $"{Path.GetFileName(file)} is not a text file. Use read_excel or read_word for Office files.";
        var lines = File.ReadAllLines(file);
        var result = new StringBuilder($"File {file}, {lines.Length} lines.");
        if (start > lines.Length) return result.Append($" There is no line {start}.").ToString();
        for (var number = start; number <= lines.Length; number++)
        {
            result.AppendLine().Append($"{number,4} | {lines[number - 1]}");
            // The cut falls after the line that passes the limit, and the note says where to go on.
            if (result.Length <= max_characters || number == lines.Length) continue;
            result.AppendLine().Append($"(Cut off after line {number} of {lines.Length}, continue with start_line {number + 1}.)");
            break;
        }
        return result.ToString();
    }

    private static string write(string path, string content)
    {
        var file = Resolve(path);
        if (Directory.Exists(file)) return $"{file} is a folder.";
        var existed = File.Exists(file);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, content);
        return $"{(existed ? "Replaced" : "Created")} {file} ({size(new FileInfo(file).Length)}).";
    }

    // A file with a zero byte near its start is binary.
    private static bool text_file(string path)
    {
        using var stream = File.OpenRead(path);
        var start = new byte[8192];
        var count = stream.Read(start, 0, start.Length);
        return Array.IndexOf(start, (byte)0, 0, count) < 0;
    }

    private static string size(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1048576 => $"{bytes / 1024} kB",
        _ => $"{bytes / 1048576.0:0.#} MB",
    };

    private static string text(JsonObject arguments, string key) => arguments[key]?.ToString().Trim() ?? "";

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
