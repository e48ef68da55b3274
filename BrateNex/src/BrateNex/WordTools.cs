/*
 * Exposes four Word automation tools to the model: listing the documents open in Word, reading a
 * document as Markdown-like text, writing simple Markdown into it, and replacing text in it. Each
 * handler first resolves the path argument. If no file exists there, it looks for a matching
 * document in the running Word and works on that live, without saving. Files that do exist go
 * through with_document, which reuses a live copy or opens one in a Word instance from with_word
 * and closes it without saving. Changes to files are saved inside the work callback, before that
 * close.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Microsoft.Office.Interop.Word;
using PRIDENEX;

namespace BrateNex;

/// <summary>
/// Word through automation: the work goes into the document the user has open,
/// live. A document that is not open is handled the same way in a hidden Word.
/// Reading parses the Word model directly into Markdown headings and lists,
/// editing keeps the formatting and a document the user has open is not saved,
/// the user saves it or undoes it with ctrl+Z.
/// </summary>
public static partial class WordTools
{
    /// <summary>Document formats Word automation can save to.</summary>
    private static readonly HashSet<string> extensions = new(StringComparer.OrdinalIgnoreCase)
        { ".docx", ".docm", ".doc", ".rtf", ".odt" };
    /// <summary>
    /// Soft limit for read output: paragraphs are added until the text passes it, so the result can
    /// exceed it by one paragraph plus the continuation note.
    /// </summary>
    private const int max_characters = 12000;
    /// <summary>
    /// Length cap checked on both the find and the replace text before any Word call is made.
    /// </summary>
    private const int max_find = 255;
    /// <summary>
    /// Shared description of the path parameter for all three document tools.
    /// </summary>
    private const string path_hint = "Path to the document, for example documents/contract.docx, or the name of a document open in Word such as Dokument1, or active for the document the user is working in.";
    /// <summary>
    /// Appended after a comma to every result that changed a live document, which is left unsaved.
    /// </summary>
    private const string live_note = "directly in the document the user has open in Word. It is not saved yet, the user can review it, save it or undo it with Ctrl+Z.";

    /// <summary>
    /// Adds the four tools to the model. The write and replace tools carry a Confirm callback that
    /// builds the approval shown to the user before the handler runs.
    /// </summary>
    public static void Register(IModel model)
    {
        // Takes no arguments; its output names the documents that the other tools accept as path.
        model.Tools.Add(new GemmaTool("open_word_documents", "Lists the documents open in Word right now, including new documents that were never saved, marks the one the user is working in and shows the selected text. Use it when the user talks about the open document, this document, the current window or a new unsaved document, then pass its name as path to the other Word tools.") { DisplayName = "Otevřené dokumenty" }
            .HandleAsync(_ => run(list)));

        model.Tools.Add(new GemmaTool("read_word", "Reads a Word document (.docx, .doc, .rtf, .odt) or a document open in Word and returns its text with headings marked by #, list items by - and table cells separated by |. Use it whenever the user asks about the content of a Word document.") { DisplayName = "Čtení Wordu" }
            .Parameter("path", "string", path_hint, true)
            .Parameter("start_paragraph", "integer", "Paragraph number to start from when continuing a long document. Default 1.", false)
            .HandleAsync(arguments => run(() => read(arguments))));

        // Its Confirm is confirm_write, which labels the approval by whether the target is live,
        // new or existing.
        model.Tools.Add(new GemmaTool("write_word", "Creates or overwrites a Word document, or appends to it, from simple Markdown: # Heading 1, ## Heading 2, ### Heading 3, - bullet item, 1. numbered item, other lines are normal paragraphs. It can also write into a document open in Word, including a new unsaved one.") { DisplayName = "Zápis do Wordu", Confirm = confirm_write }
            .Parameter("path", "string", path_hint, true)
            .Parameter("content", "string", "The text in simple Markdown, one paragraph per line.", true)
            .Parameter("mode", "string", "create (default) makes a new document or replaces the existing content, append adds to the end.", false)
            .HandleAsync(arguments => run(() => write(arguments))));

        // The approval shows the target and the untrimmed find and replace texts.
        model.Tools.Add(new GemmaTool("replace_in_word", "Replaces every occurrence of a text in a Word document and keeps the formatting. Use it for corrections, names, dates or numbers inside an existing or open document.") { DisplayName = "Úprava Wordu", Confirm = arguments => new GemmaApproval("Nahradit v dokumentu", target(text(arguments, "path")), text_raw(arguments, "find"), text_raw(arguments, "replace")) }
            .Parameter("path", "string", path_hint, true)
            .Parameter("find", "string", $"The exact text to find, at most {max_find} characters.", true)
            .Parameter("replace", "string", $"The new text, at most {max_find} characters.", true)
            .HandleAsync(arguments => run(() => replace(arguments))));
    }

    /// <summary>Describes the file path or the open document the action targets.</summary>
    private static string target(string raw)
    {
        // An existing file takes precedence over an open document with the same name.
        var path = FileTools.Resolve(raw);
        if (File.Exists(path)) return path;
        // Runs the open-document lookup through OfficeApps.Run and blocks on its result; a missing
        // document yields an empty name.
        var name = OfficeApps.Run("Word", () => open_document(raw)?.Name ?? "").GetAwaiter().GetResult() as string;
        // The suffix marks an open document, so the result then differs from the resolved path,
        // which confirm_write relies on.
        return name is { Length: > 0 } ? $"{name} (otevřený ve Wordu)" : path;
    }

    private static GemmaApproval confirm_write(JsonObject arguments)
    {
        var path = text(arguments, "path");
        // Either the resolved path or an open document's name with its suffix.
        var live = target(path);
        var append = text(arguments, "mode").Equals("append", StringComparison.OrdinalIgnoreCase);
        // Chooses the title: a differing target means an open document; otherwise a missing file
        // is a creation, and an existing one is appended to or overwritten.
        var title = live != FileTools.Resolve(path)
            ? append ? "Doplnit do otevřeného dokumentu" : "Přepsat otevřený dokument"
            : !File.Exists(live) ? "Vytvořit dokument"
            : append ? "Doplnit do dokumentu" : "Přepsat dokument";
        // Literal backslash-n sequences become real line breaks, as parse does, so the preview
        // matches what is written.
        var content = text_raw(arguments, "content").Replace("\\n", "\n");
        // Only the first 1500 characters are previewed, with an ellipsis line added after them.
        return new GemmaApproval(title, live, null, content.Length > 1500 ? content[..1500] + "\n…" : content);
    }

    private static string read(JsonObject arguments)
    {
        var path = text(arguments, "path");
        var actual = FileTools.Resolve(path);
        int start_number;
        // The start is clamped to at least 1. For example "0", "-3" or "abc" all give 1, while
        // "40" gives 40.
        var start = Math.Max(1, int.TryParse(text(arguments, "start_paragraph"), out start_number) ? start_number : 1);
        // With no file at the path, the name may still match an open document, including an
        // unsaved one.
        if (!File.Exists(actual))
        {
            // Read straight from the document the user has open, unsaved ones read from memory.
            var open_document = WordTools.open_document(path);
            return open_document == null
                ? $"The file {actual} does not exist and no document named {path} is open in Word."
                : read_document(open_document, open_document.Name, start);
        }
        // Checked only for files on disk; open documents are read whatever their format.
        if (!extensions.Contains(Path.GetExtension(actual))) return $"{Path.GetFileName(actual)} is not a Word document.";

        // Opened read-only. A copy the user has open is read live instead.
        return with_document(actual, true, false, (document, _) => read_document(document, Path.GetFileName(actual), start));
    }

    private static string read_document(Document document, string name, int start)
    {
        var paragraphs = document.Paragraphs;
        int count = paragraphs.Count;
        // The header gives the total paragraph and word counts, even when reading starts later.
        var text = new System.Text.StringBuilder($"Document {name}: {count} paragraphs, {document.ComputeStatistics(WdStatistic.wdStatisticWords)} words.");
        // A start past the end returns only the header and this note.
        if (start > count) return text.Append($" There is no paragraph {start}.").ToString();
        text.AppendLine().AppendLine();
        for (var number = start; number <= count; number++)
        {
            // Word paragraphs are numbered from 1, matching start_paragraph.
            var paragraph = paragraphs[number];
            var raw = paragraph.Range.Text ?? "";
            // Table cell text ends with the cell marker, which clean later strips, so it is
            // checked on the raw text.
            var is_table = raw.EndsWith('\a');
            var content = clean(raw);
            if (content.Length == 0) continue;
            // Outline levels 1 to 9 mark headings, and body text has a higher value. Only levels 1
            // to 6 become # prefixes, as Markdown has six.
            var level = (int)paragraph.OutlineLevel;
            var list = paragraph.Range.ListFormat.ListString ?? "";
            // The prefix is chosen in order: a heading, then a list whose string starts with a
            // digit and is kept (as in "3."), another list marker as "- ", then a table cell as "|
            // ".
            var prefix = level is >= 1 and <= 6 ? new string('#', level) + " "
                : list.Length > 0 ? (char.IsDigit(list[0]) ? list + " " : "- ")
                : is_table ? "| " : "";
            text.Append(prefix).AppendLine(content);
            // The limit is tested after the paragraph is added. Stopping is skipped on the last
            // paragraph, as nothing is left to continue.
            if (text.Length <= max_characters || number >= count) continue;
            // For example, passing the limit at paragraph 40 of 90 tells the caller to continue
            // from 41.
            text.AppendLine().Append($"(Cut off after paragraph {number} of {count}, continue with start_paragraph {number + 1}.)");
            break;
        }
        return text.ToString().TrimEnd();
    }

    private static string write(JsonObject arguments)
    {
        var path = text(arguments, "path");
        var actual = FileTools.Resolve(path);
        // Parsed before any Word call, so empty content returns without touching Word.
        var blocks = WordTools.parse(text_raw(arguments, "content"));
        if (blocks.Count == 0) return "The content is empty.";
        var append = text(arguments, "mode").Equals("append", StringComparison.OrdinalIgnoreCase);

        // As in read, an open document is used only when no file exists at the path.
        if (!File.Exists(actual))
        {
            // Work straight on the document the user has open, including a new unsaved one.
            var open_document = WordTools.open_document(path);
            if (open_document != null)
            {
                // Live documents are filled without saving; the user saves or undoes the change.
                fill(open_document, blocks, append);
                return $"{(append ? "Appended" : "Replaced the content with")} {blocks.Count} paragraphs in {open_document.Name}, {live_note}";
            }
        }

        // Reached for existing files and for new paths that no open document matched.
        if (!extensions.Contains(Path.GetExtension(actual)))
            return "Use a file name ending with .docx, .doc, .rtf or .odt, or the name of a document open in Word.";

        var exists = File.Exists(actual);
        // Append keeps the existing content only when the file exists; appending to a missing file
        // creates it.
        var keep = exists && append;
        // Creates the missing folders so that SaveAs2 can write the new file.
        if (!exists) Directory.CreateDirectory(Path.GetDirectoryName(actual)!);

        // With create set, a new blank document is filled and saved over the path, so the file's
        // old content is replaced rather than edited.
        return with_document(actual, false, !keep, (document, live) =>
        {
            // Word opened the file read-only, so saving to it would not succeed.
            if (!live && document.ReadOnly)
                return $"{Path.GetFileName(actual)} is open in another program, ask the user to close it first.";
            fill(document, blocks, keep);
            var changed = $"{(keep ? "Appended" : exists ? "Replaced the content with" : "Created the document with")} {blocks.Count} paragraphs in {Path.GetFileName(actual)}";
            if (live) return changed + $", {live_note}";
            // An appended file is saved in place, while a new or replaced one is saved as the path
            // with the format matching its extension.
            if (keep) document.Save();
            else document.SaveAs2(actual, file_format(actual));
            return changed + ".";
        });
    }

    /// <summary>Puts the blocks into the document, continuing it when asked.</summary>
    private static void fill(Document document, List<(string Text, WdBuiltinStyle Style)> blocks, bool append)
    {
        // Word paragraphs are 1-based, so the count is the index of the last paragraph; 0 is never
        // used as an index because the next line checks append first.
        int start = append ? document.Paragraphs.Count : 0;
        // An empty last paragraph is reused instead of stranding a blank paragraph.
        var reuse = append && clean(document.Paragraphs[start].Range.Text ?? "").Length == 0;
        // Word separates paragraphs with a carriage return, so each block becomes one paragraph.
        var text = string.Join("\r", blocks.Select(block => block.Text));
        if (!append) document.Content.Text = text;
        else if (reuse) document.Paragraphs[start].Range.InsertBefore(text);
        else document.Content.InsertAfter("\r" + text);

        // Index of the first new paragraph. For example, with 5 paragraphs and an empty last one
        // the text goes into 5 and styling starts at 5; with a non-empty last one it starts at 6;
        // replacing starts at 1.
        var first = append ? reuse ? start : start + 1 : 1;
        // Styles are applied by position, and the bound keeps indexing within the document's
        // paragraph count.
        for (var i = 0; i < blocks.Count && first + i <= document.Paragraphs.Count; i++)
            document.Paragraphs[first + i].Style = blocks[i].Style;
    }

    private static string replace(JsonObject arguments)
    {
        var path = text(arguments, "path");
        var actual = FileTools.Resolve(path);
        var find = text_raw(arguments, "find");
        var replacement = text_raw(arguments, "replace");
        // An empty search is rejected here, which occurrences also requires.
        if (find.Length == 0) return "The text to find is empty.";
        if (find.Length > max_find || replacement.Length > max_find)
            return $"Word can find and replace at most {max_find} characters at once, split it into smaller parts.";

        if (!File.Exists(actual))
        {
            // Edit straight in the document the user has open.
            var open_document = WordTools.open_document(path);
            return open_document == null
                ? $"The file {actual} does not exist and no document named {path} is open in Word."
                : substitute(open_document, open_document.Name, find, replacement, true);
        }

        // A live copy is always edited. A closed file that Word could only open read-only is
        // refused.
        return with_document(actual, false, false, (document, live) => live || !document.ReadOnly
            ? substitute(document, Path.GetFileName(actual), find, replacement, live)
            : $"{Path.GetFileName(actual)} is open in another program, ask the user to close it first.");
    }

    /// <summary>Replaces the text, saving it unless the user has the document open.</summary>
    private static string substitute(Document document, string name, string find, string replacement, bool live)
    {
        // Counts matches beforehand with an ordinal, case-sensitive search, in line with MatchCase
        // below, so the result can report a number.
        var hits = occurrences(document.Content.Text ?? "", find);
        // With no match nothing is executed and nothing is saved.
        if (hits == 0) return $"The text '{find}' was not found in {name}, nothing was changed.";
        var content = document.Content;
        content.Find.ClearFormatting();
        content.Find.Replacement.ClearFormatting();
        var find_object = content.Find;
        // Replaces every match across the whole content in one call, plain text without wildcards,
        // keeping the surrounding formatting.
        find_object.Execute(FindText: find, MatchCase: true, MatchWildcards: false, Forward: true, Wrap: WdFindWrap.wdFindContinue, ReplaceWith: replacement, Replace: WdReplace.wdReplaceAll);
        var changed = $"Replaced {hits} occurrence{(hits == 1 ? "" : "s")} of '{find}' in {name}";
        if (live) return changed + $", {live_note}";
        // Closed documents from with_document are discarded unsaved on close, so the save has to
        // happen here.
        document.Save();
        return changed + ".";
    }

    private static Application? running() => OfficeApps.Running("Word.Application") as Application;

    private static string list()
    {
        var application = running();
        // Only an already running Word is listed; none is started.
        if (application == null || application.Documents.Count == 0) return "Word is not running or has no document open.";

        var active = application.ActiveDocument;
        var result = new System.Text.StringBuilder("Documents open in Word:");
        for (var index = 1; index <= application.Documents.Count; index++)
        {
            var document = application.Documents[index];
            // A document never saved to a file has an empty Path.
            var saved = document.Path.Length > 0;
            result.AppendLine().Append($"- {document.Name}").Append(saved ? $" ({document.FullName}{(document.Saved ? "" : ", unsaved changes")})" : " (new document, not saved to a file yet)");
            // The active document is recognised by comparing full names.
            if (document.FullName != active.FullName) continue;
            result.Append(", the active window");
            // An insertion point selects nothing, only a stretch of text is shown.
            var selection = application.Selection;
            var selected = selection != null && selection.End > selection.Start ? clean(selection.Text ?? "") : "";
            // Long selections are cut to 500 characters with an ellipsis.
            if (selected.Length > 0) result.Append($", selected text: {(selected.Length > 500 ? selected[..500] + "…" : selected)}");
        }
        return result.AppendLine().Append("Pass the document name as path to read_word, write_word or replace_in_word.").ToString();
    }

    /// <summary>A document the user has open in Word, or null. The name active means the active one.</summary>
    private static Document? open_document(string name)
    {
        // An empty name never matches, so an empty path falls through to the file handling.
        if (name.Length == 0) return null;
        var application = running();
        if (application == null || application.Documents.Count == 0) return null;
        // The keyword active wins over a document that might be named the same.
        if (name.Equals("active", StringComparison.OrdinalIgnoreCase)) return application.ActiveDocument;

        // Resolved once, outside the loop, for the full-path comparison.
        var absolute = FileTools.Resolve(name);
        for (var index = 1; index <= application.Documents.Count; index++)
        {
            var document = application.Documents[index];
            // A document matches by its name, its name without the extension or its resolved full path, so
            // "Dokument1", "contract" and "documents/contract.docx" can all find it.
            if (string.Equals(document.Name, name, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(Path.GetFileNameWithoutExtension(document.Name), name, StringComparison.OrdinalIgnoreCase) ||
                OfficeApps.SamePath(document.FullName, absolute))
                return document;
        }
        // The first matching document wins; with no match the callers fall back to the file path.
        return null;
    }

    /// <summary>The document at this path if it is open right now.</summary>
    private static Document? live_document(string path) => OfficeApps.Opened(path) as Document;

    /// <summary>Opens the file in Word, or creates one, runs the work and closes it again.</summary>
    private static string with_document(string path, bool read_only, bool create, Func<Document, bool, string> work)
    {
        // A copy the user already has open is edited in place, never a second one.
        if (File.Exists(path) && live_document(path) is { } open_document) return work(open_document, true);
        // A lock is checked only before opening an existing file for editing. Reads open read-only
        // and creations write a new document, so neither needs it.
        if (!create && !read_only && OfficeApps.Locked(path))
            return $"{Path.GetFileName(path)} is open in another program, ask the user to close it or open it in Word, then try again.";
        return with_word(application =>
        {
            // A new document is created blank and saved later by the work itself; an existing one
            // opens hidden and is left out of recent files.
            Document document = create
                ? application.Documents.Add()
                : application.Documents.Open(path, ReadOnly: read_only, AddToRecentFiles: false, Visible: false);
            // The document is closed without saving, even when the work throws.
            try { return work(document, false); }
            finally { ((_Document)document).Close(WdSaveOptions.wdDoNotSaveChanges); }
        });
    }

    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2072", Justification = "Word.Application is a COM class created by the COM runtime, no trimmed members are needed.")]
    private static string with_word(Func<Application, string> work)
    {
        Application? application = null;
        try
        {
            // Word's registered application class (CLSID 000209FF-0000-0000-C000-000000000046) is created over COM
            // on Windows, the Office stand-in's elsewhere; COM may attach to a Word that is already running, so
            // documents the user has open can be in this instance.
            application = new Application();
            // Alerts are switched off only when the instance holds no documents, so a Word the
            // user is working in keeps its alerts.
            if (application.Documents.Count == 0) application.DisplayAlerts = WdAlertLevel.wdAlertsNone;
            return work(application);
        }
        finally
        {
            if (application != null)
            {
                // Quit only when no documents are left, so a Word that still holds the user's
                // documents stays open.
                if (application.Documents.Count == 0) ((_Application)application).Quit(WdSaveOptions.wdDoNotSaveChanges);
                // Releases the COM wrapper of the application so that Word can exit.
                if (OperatingSystem.IsWindows()) Marshal.FinalReleaseComObject(application);
            }
            // Two collect and finalize passes free the remaining COM wrappers, such as those for
            // documents and ranges.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }

    /// <summary>
    /// Every tool handler runs its work through OfficeApps.Run under the name Word, as target does.
    /// </summary>
    private static Task<object?> run(Func<string> work) => OfficeApps.Run("Word", work);

    /// <summary>Turns simple Markdown into paragraphs with Word styles.</summary>
    private static List<(string Text, WdBuiltinStyle Style)> parse(string content)
    {
        var blocks = new List<(string Text, WdBuiltinStyle Style)>();
        // Literal backslash-n sequences and CRLF line ends are normalised to single line breaks
        // before splitting; blank lines are dropped.
        foreach (var raw in content.Replace("\\n", "\n").Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            // Matches one to three digits, then a period or parenthesis, then whitespace: "2)
            // Item" gives "Item", while "2024. Item" stays a normal paragraph.
            var numbered = numbered_pattern().Match(line);
            (string Text, WdBuiltinStyle Style) block = line.StartsWith("### ") ? (line[4..].Trim(), WdBuiltinStyle.wdStyleHeading3)
                : line.StartsWith("## ") ? (line[3..].Trim(), WdBuiltinStyle.wdStyleHeading2)
                : line.StartsWith("# ") ? (line[2..].Trim(), WdBuiltinStyle.wdStyleHeading1)
                : line.StartsWith("- ") || line.StartsWith("* ") ? (line[2..].Trim(), WdBuiltinStyle.wdStyleListBullet)
                : numbered.Success ? (line[numbered.Length..].Trim(), WdBuiltinStyle.wdStyleListNumber)
                : (line, WdBuiltinStyle.wdStyleNormal);
            // The heading prefixes are tested from the longest down, so "### " is never taken for
            // "# ".
            blocks.Add(block);
        }
        // Bold markers are removed, Word has no Markdown bold.
        return blocks.Select(block => (block.Text.Replace("**", ""), block.Style)).ToList();
    }

    /// <summary>
    /// Unlisted extensions, .docx included, save as the default XML document format.
    /// </summary>
    private static WdSaveFormat file_format(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".doc" => WdSaveFormat.wdFormatDocument,
        ".rtf" => WdSaveFormat.wdFormatRTF,
        ".odt" => WdSaveFormat.wdFormatOpenDocumentText,
        ".docm" => WdSaveFormat.wdFormatXMLDocumentMacroEnabled,
        _ => WdSaveFormat.wdFormatXMLDocument,
    };

    /// <summary>
    /// Drops table cell markers and turns Word's manual line break and page break characters into
    /// spaces before trimming.
    /// </summary>
    private static string clean(string raw) => raw
        .Replace("\a", "").Replace((char)11, ' ').Replace((char)12, ' ')
        .Trim('\r', '\n', ' ');

    [System.Text.RegularExpressions.GeneratedRegex(@"^\d{1,3}[.)]\s+")]
    private static partial System.Text.RegularExpressions.Regex numbered_pattern();

    /// <summary>
    /// Counts non-overlapping matches: "aaaa" holds two of "aa". The part must not be empty.
    /// </summary>
    private static int occurrences(string content, string part)
    {
        var count = 0;
        for (var index = content.IndexOf(part, StringComparison.Ordinal);
             index >= 0;
             index = content.IndexOf(part, index + part.Length, StringComparison.Ordinal)) count++;
        return count;
    }

    /// <summary>
    /// Trimmed, for paths and modes.
    /// </summary>
    private static string text(JsonObject arguments, string key) => arguments[key]?.ToString().Trim() ?? "";

    /// <summary>
    /// Untrimmed, so content and find or replace texts keep their spaces.
    /// </summary>
    private static string text_raw(JsonObject arguments, string key) => arguments[key]?.ToString() ?? "";
}
