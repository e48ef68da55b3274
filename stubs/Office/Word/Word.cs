// Stand-in for Microsoft.Office.Interop.Word off Windows, where there is no Word and no COM. Only the members
// BrateNex's WordTools calls, doing the work for real: a document is a list of styled paragraphs in memory, edited
// through ranges as Word edits its text (paragraphs end with \r, the last mark always stays), read from and saved to
// .docx/.docm files by DocumentFormat.OpenXml. An application made Visible plays the Word the user has open
// (BrateNex's OfficeApps finds it through Application.Running).
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Microsoft.Office.Interop.Word;

public enum WdAlertLevel { wdAlertsNone = 0, wdAlertsAll = -1 }
public enum WdSaveOptions { wdDoNotSaveChanges = 0, wdSaveChanges = -1 }
public enum WdStatistic { wdStatisticWords = 0 }
public enum WdFindWrap { wdFindStop = 0, wdFindContinue = 1 }
public enum WdReplace { wdReplaceNone = 0, wdReplaceOne = 1, wdReplaceAll = 2 }
public enum WdOutlineLevel { wdOutlineLevel1 = 1, wdOutlineLevel2 = 2, wdOutlineLevel3 = 3, wdOutlineLevelBodyText = 10 }

public enum WdBuiltinStyle
{
    wdStyleNormal = -1, wdStyleHeading1 = -2, wdStyleHeading2 = -3, wdStyleHeading3 = -4,
    wdStyleListBullet = -49, wdStyleListNumber = -50
}

public enum WdSaveFormat
{
    wdFormatDocument = 0, wdFormatRTF = 6, wdFormatXMLDocument = 12, wdFormatXMLDocumentMacroEnabled = 13,
    wdFormatOpenDocumentText = 23
}

public interface _Application
{
    void Quit(WdSaveOptions SaveChanges = WdSaveOptions.wdSaveChanges);
}

public interface _Document
{
    void Close(WdSaveOptions SaveChanges = WdSaveOptions.wdSaveChanges);
}

public class Application : _Application
{
    private bool visible;
    internal int created;

    public Application() => Documents = new Documents(this);

    /// <summary>The Word the user works in: the last instance made visible and not quit.</summary>
    public static Application? Running { get; private set; }

    public bool Visible
    {
        get => visible;
        set
        {
            visible = value;
            if (value) Running = this;
            else if (Running == this) Running = null;
        }
    }

    public Documents Documents { get; }
    public Document ActiveDocument => Documents.Active ?? throw new InvalidOperationException("No document is open.");
    public WdAlertLevel DisplayAlerts { get; set; } = WdAlertLevel.wdAlertsAll;

    /// <summary>Nobody moves a cursor in the stand-in: the selection is the insertion point at the start.</summary>
    public Selection? Selection => Documents.Active is { } document ? new Selection(document) : null;

    public void Quit(WdSaveOptions SaveChanges = WdSaveOptions.wdSaveChanges)
    {
        while (Documents.Count > 0) ((_Document)Documents[1]).Close(SaveChanges);
        Visible = false;
    }
}

public class Documents
{
    private readonly Application application;
    internal readonly List<Document> documents = new();
    internal Document? Active;

    internal Documents(Application application) => this.application = application;

    public int Count => documents.Count;
    public Document this[int index] => documents[index - 1];

    public Document Add() => open(new Document(this, "Dokument" + ++application.created, "", false, [("", WdBuiltinStyle.wdStyleNormal)]));

    /// <summary>
    /// Only .docx and .docm files open here; any other extension throws NotSupportedException,
    /// whereas Word also opens .doc, .rtf and OpenDocument files. AddToRecentFiles and Visible are
    /// ignored here, though Word honours both.
    /// </summary>
    public Document Open(string FileName, bool ReadOnly = false, bool AddToRecentFiles = true, bool Visible = true)
    {
        var path = System.IO.Path.GetFullPath(FileName);
        return open(new Document(this, System.IO.Path.GetFileName(path), path, ReadOnly, Docx.Read(path)));
    }

    private Document open(Document document)
    {
        documents.Add(document);
        return Active = document;
    }
}

public class Document : _Document
{
    private readonly Documents owner;
    internal readonly List<(string Text, WdBuiltinStyle Style)> paragraphs;
    private string full;

    internal Document(Documents owner, string name, string full, bool read_only, List<(string, WdBuiltinStyle)> paragraphs)
    {
        this.owner = owner;
        this.full = full;
        this.paragraphs = paragraphs;
        Name = name;
        ReadOnly = read_only;
        Saved = true;
    }

    public string Name { get; private set; }
    /// <summary>The folder of the file, empty for a document never saved.</summary>
    public string Path => full.Length == 0 ? "" : System.IO.Path.GetDirectoryName(full)!;
    public string FullName => full.Length == 0 ? Name : full;
    public bool Saved { get; internal set; }
    public bool ReadOnly { get; }
    public Paragraphs Paragraphs => new(this);
    public Range Content => new(this, 0, Flat.Length);

    /// <summary>The text as Word holds it: every paragraph ends with \r.</summary>
    internal string Flat => string.Concat(paragraphs.Select(paragraph => paragraph.Text + "\r"));

    /// <summary>
    /// The Statistic argument is ignored, and the count is always of whitespace-separated words;
    /// Word returns pages, lines, characters and other counts depending on the argument.
    /// </summary>
    public int ComputeStatistics(WdStatistic Statistic) =>
        Flat.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;

    public void Save()
    {
        if (ReadOnly) throw new IOException(Name + " is read-only.");
        if (full.Length == 0) throw new InvalidOperationException(Name + " has no file yet, use SaveAs2.");
        SaveAs2(full, System.IO.Path.GetExtension(full).Equals(".docm", StringComparison.OrdinalIgnoreCase)
            ? WdSaveFormat.wdFormatXMLDocumentMacroEnabled : WdSaveFormat.wdFormatXMLDocument);
    }

    public void SaveAs2(string FileName, WdSaveFormat FileFormat = WdSaveFormat.wdFormatXMLDocument)
    {
        // Only the two OpenXML formats are written here, and the others throw
        // NotSupportedException; Word also saves as .doc, RTF and OpenDocument text.
        if (FileFormat is not (WdSaveFormat.wdFormatXMLDocument or WdSaveFormat.wdFormatXMLDocumentMacroEnabled))
            throw new NotSupportedException("The Office stand-in saves .docx and .docm documents only.");
        var path = System.IO.Path.GetFullPath(FileName);
        // Only paragraph text and the heading and list styles reach the file, so saving drops any
        // other formatting, tables and pictures the file had. A .docm is written without any macro
        // project, whereas Word keeps both formatting and macros.
        Docx.Write(path, paragraphs, FileFormat == WdSaveFormat.wdFormatXMLDocumentMacroEnabled);
        full = path;
        Name = System.IO.Path.GetFileName(path);
        Saved = true;
    }

    public void Close(WdSaveOptions SaveChanges = WdSaveOptions.wdSaveChanges)
    {
        if (SaveChanges == WdSaveOptions.wdSaveChanges && !Saved) Save();
        owner.documents.Remove(this);
        if (owner.Active == this) owner.Active = owner.documents.LastOrDefault();
    }

    /// <summary>
    /// Puts text in place of the characters start to end of Flat. The final paragraph mark stays, paragraphs before
    /// and after the change keep their styles, and new paragraphs take the style of the one the change began in.
    /// </summary>
    internal void Splice(int start, int end, string text)
    {
        var flat = Flat;
        end = Math.Min(end, flat.Length - 1);
        start = Math.Min(start, end);
        int first = flat[..start].Count(letter => letter == '\r'), last = flat[..end].Count(letter => letter == '\r');
        var pieces = (flat[..start] + text.Replace("\r\n", "\r").Replace('\n', '\r') + flat[end..]).Split('\r')[..^1];
        var kept_after = paragraphs.Count - last - 1;
        var styles = paragraphs.Select(paragraph => paragraph.Style).ToList();
        paragraphs.Clear();
        for (var index = 0; index < pieces.Length; index++)
            paragraphs.Add((pieces[index], index < first ? styles[index]
                : index >= pieces.Length - kept_after ? styles[index - pieces.Length + styles.Count]
                : styles[first]));
        Saved = false;
    }
}

public class Paragraphs
{
    private readonly Document document;

    internal Paragraphs(Document document) => this.document = document;

    public int Count => document.paragraphs.Count;
    public Paragraph this[int index] => new(document, index - 1);
}

public class Paragraph
{
    private readonly Document document;
    private readonly int index;

    internal Paragraph(Document document, int index)
    {
        this.document = document;
        this.index = index;
    }

    public Range Range
    {
        get
        {
            var start = document.paragraphs.Take(index).Sum(paragraph => paragraph.Text.Length + 1);
            return new Range(document, start, start + document.paragraphs[index].Text.Length + 1, index);
        }
    }

    /// <summary>
    /// The outline level here comes only from a heading style and cannot be set. In Word, a
    /// paragraph can carry its own outline level, and the property is writable.
    /// </summary>
    public WdOutlineLevel OutlineLevel => document.paragraphs[index].Style switch
    {
        WdBuiltinStyle.wdStyleHeading1 => WdOutlineLevel.wdOutlineLevel1,
        WdBuiltinStyle.wdStyleHeading2 => WdOutlineLevel.wdOutlineLevel2,
        WdBuiltinStyle.wdStyleHeading3 => WdOutlineLevel.wdOutlineLevel3,
        _ => WdOutlineLevel.wdOutlineLevelBodyText
    };

    /// <summary>
    /// The getter yields a WdBuiltinStyle and the setter casts to one, so assigning a style name or
    /// a Style object throws InvalidCastException. Word returns a Style object and also accepts
    /// names.
    /// </summary>
    public object Style
    {
        get => document.paragraphs[index].Style;
        set
        {
            document.paragraphs[index] = (document.paragraphs[index].Text, (WdBuiltinStyle)value);
            document.Saved = false;
        }
    }
}

public class Range
{
    private readonly Document document;
    private readonly int start, end, paragraph;

    internal Range(Document document, int start, int end, int paragraph = -1)
    {
        this.document = document;
        this.start = start;
        this.end = end;
        this.paragraph = paragraph;
    }

    public string Text
    {
        get => document.Flat[start..end];
        set => document.Splice(start, end, value);
    }

    public ListFormat ListFormat => new(document, paragraph);
    public Find Find => new(document, start, end);

    /// <summary>
    /// The range keeps its old offsets after the insert. In Word, InsertBefore and InsertAfter
    /// extend the range to cover the inserted text.
    /// </summary>
    public void InsertBefore(string Text) => document.Splice(start, start, Text);
    public void InsertAfter(string Text) => document.Splice(end, end, Text);
}

public class Selection
{
    private readonly Document document;

    internal Selection(Document document) => this.document = document;

    public int Start => 0;
    public int End => 0;
    public string Text => document.Flat[..1];
}

public class ListFormat
{
    private readonly Document document;
    private readonly int paragraph;

    internal ListFormat(Document document, int paragraph)
    {
        this.document = document;
        this.paragraph = paragraph;
    }

    /// <summary>A bullet for a bulleted item; numbered items count on from the first of their run.</summary>
    public string ListString
    {
        get
        {
            if (paragraph < 0) return "";
            var style = document.paragraphs[paragraph].Style;
            if (style == WdBuiltinStyle.wdStyleListBullet) return "•";
            if (style != WdBuiltinStyle.wdStyleListNumber) return "";
            var number = 1;
            while (paragraph - number >= 0 && document.paragraphs[paragraph - number].Style == style) number++;
            return number + ".";
        }
    }
}

public class Find
{
    private readonly Document document;
    private readonly int start, end;

    internal Find(Document document, int start, int end)
    {
        this.document = document;
        this.start = start;
        this.end = end;
    }

    public Replacement Replacement => new();

    /// <summary>
    /// Word clears the formatting criteria of the search here; this stub has no such criteria, so
    /// the body is empty.
    /// </summary>
    public void ClearFormatting()
    {
    }

    /// <summary>Replaces plain text (no wildcards) within the range, once or everywhere; true when anything was found.</summary>
    public bool Execute(string FindText, bool MatchCase = false, bool MatchWildcards = false, bool Forward = true,
        WdFindWrap Wrap = WdFindWrap.wdFindStop, string ReplaceWith = "", WdReplace Replace = WdReplace.wdReplaceNone)
    {
        // Forward and Wrap are ignored here, and the search always runs from the range start and
        // stops at its end. When text is found without replacing, Word moves the range onto the
        // match, but this range stays where it was.
        var comparison = MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        int limit = end, found = 0;
        for (var at = document.Flat.IndexOf(FindText, start, comparison);
             at >= 0 && at + FindText.Length <= limit;
             at = document.Flat.IndexOf(FindText, at + ReplaceWith.Length, comparison))
        {
            found++;
            if (Replace == WdReplace.wdReplaceNone) break;
            document.Splice(at, at + FindText.Length, ReplaceWith);
            limit += ReplaceWith.Length - FindText.Length;
            if (Replace == WdReplace.wdReplaceOne) break;
        }
        return found > 0;
    }
}

public class Replacement
{
    /// <summary>
    /// Word clears the replacement's formatting here; the stub replaces plain text only, so the
    /// body is empty.
    /// </summary>
    public void ClearFormatting()
    {
    }
}

/// <summary>Paragraph text and the five styles the tools use, in and out of a WordprocessingML package.</summary>
internal static class Docx
{
    private static readonly Dictionary<WdBuiltinStyle, string> names = new()
    {
        [WdBuiltinStyle.wdStyleHeading1] = "heading 1",
        [WdBuiltinStyle.wdStyleHeading2] = "heading 2",
        [WdBuiltinStyle.wdStyleHeading3] = "heading 3",
        [WdBuiltinStyle.wdStyleListBullet] = "List Bullet",
        [WdBuiltinStyle.wdStyleListNumber] = "List Number",
    };

    // Word's own ids: heading 1 is Heading1.
    private static string id(string name) => char.ToUpperInvariant(name[0]) + name[1..].Replace(" ", "");

    public static List<(string, WdBuiltinStyle)> Read(string path)
    {
        if (Path.GetExtension(path).ToLowerInvariant() is not (".docx" or ".docm"))
            throw new NotSupportedException("The Office stand-in reads .docx and .docm documents only.");
        using var package = WordprocessingDocument.Open(path, false);
        var main = package.MainDocumentPart ?? throw new InvalidDataException(path + " has no document part.");
        // A style is known by its name; its id is what Word wrote in the user's language.
        var ids = main.StyleDefinitionsPart?.Styles?.Elements<W.Style>()
            .Where(style => style.StyleId?.Value != null && style.StyleName?.Val?.Value != null)
            .ToDictionary(style => style.StyleId!.Value!, style => style.StyleName!.Val!.Value!) ?? new();
        var paragraphs = new List<(string, WdBuiltinStyle)>();
        foreach (var paragraph in main.Document?.Body?.Descendants<W.Paragraph>() ?? [])
        {
            var style_id = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value ?? "";
            var name = ids.GetValueOrDefault(style_id, style_id);
            var style = names.FirstOrDefault(entry => string.Equals(entry.Value, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(id(entry.Value), name, StringComparison.OrdinalIgnoreCase)).Key;
            var text = string.Concat(paragraph.Descendants().Select(part => part switch
            {
                W.Text run => run.Text,
                W.TabChar => "\t",
                W.Break => "\v",
                _ => ""
            }));
            paragraphs.Add((text, style == 0 ? WdBuiltinStyle.wdStyleNormal : style));
        }
        if (paragraphs.Count == 0) paragraphs.Add(("", WdBuiltinStyle.wdStyleNormal));
        return paragraphs;
    }

    public static void Write(string path, List<(string Text, WdBuiltinStyle Style)> paragraphs, bool macros)
    {
        using var package = WordprocessingDocument.Create(path, macros
            ? DocumentFormat.OpenXml.WordprocessingDocumentType.MacroEnabledDocument
            : DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        var main = package.AddMainDocumentPart();
        main.AddNewPart<StyleDefinitionsPart>().Styles = new W.Styles(names.Select(entry => new W.Style(
            new W.StyleName { Val = entry.Value }, new W.BasedOn { Val = "Normal" })
        { Type = W.StyleValues.Paragraph, StyleId = id(entry.Value) }));
        main.Document = new W.Document(new W.Body(paragraphs.Select(paragraph =>
        {
            var element = new W.Paragraph(new W.Run(new W.Text(paragraph.Text) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve }));
            if (names.TryGetValue(paragraph.Style, out var name))
                element.PrependChild(new W.ParagraphProperties(new W.ParagraphStyleId { Val = id(name) }));
            return element;
        })));
    }
}
