// Stand-in for Microsoft.Office.Interop.Excel off Windows, where there is no Excel and no COM. Only the members
// BrateNex's ExcelTools calls, doing the work for real: a workbook is a ClosedXML workbook in memory (formulas are
// evaluated by ClosedXML), read from and saved to .xlsx/.xlsm files, and .csv files by hand. An application made
// Visible plays the Excel the user has open (BrateNex's OfficeApps finds it through Application.Running).
using System.Globalization;
using System.Text;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel;

public enum XlReferenceStyle { xlA1 = 1 }

public enum XlFileFormat { xlOpenXMLWorkbook = 51, xlOpenXMLWorkbookMacroEnabled = 52, xlExcel8 = 56, xlCSVUTF8 = 62 }

public class Application
{
    private bool visible;
    internal int created;

    public Application() => Workbooks = new Workbooks(this);

    /// <summary>The Excel the user works in: the last instance made visible and not quit.</summary>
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

    public Workbooks Workbooks { get; }
    public Workbook? ActiveWorkbook => Workbooks.Active;
    /// <summary>
    /// Stored but read by nothing here, so no prompt is ever raised; in Excel, False is what
    /// suppresses the prompts of Close and Quit.
    /// </summary>
    public bool DisplayAlerts { get; set; } = true;
    public bool AskToUpdateLinks { get; set; } = true;

    /// <summary>Nobody moves a cursor in the stand-in, so the selection is the active cell of a fresh sheet.</summary>
    public object? Selection => ActiveWorkbook?.ActiveSheet is Worksheet sheet ? sheet.Range["A1"] : null;

    /// <summary>
    /// Open workbooks are closed without saving here, whatever DisplayAlerts holds, where Excel
    /// asks about unsaved changes while alerts are on.
    /// </summary>
    public void Quit()
    {
        while (Workbooks.Count > 0) Workbooks[1].Close(false);
        Visible = false;
    }
}

public class Workbooks
{
    private readonly Application application;
    internal readonly List<Workbook> books = new();
    internal Workbook? Active;

    internal Workbooks(Application application) => this.application = application;

    public int Count => books.Count;
    public Workbook this[int index] => books[index - 1];

    public Workbook Add()
    {
        var workbook = new XLWorkbook();
        workbook.AddWorksheet("List1");
        return open(new Workbook(this, workbook, "Sešit" + ++application.created, "", false));
    }

    public Workbook Open(string Filename, bool ReadOnly = false, bool AddToMru = true)
    {
        var path = System.IO.Path.GetFullPath(Filename);
        // Only .xlsx, .xlsm and .csv open here; Excel also opens formats such as .xls and .txt.
        // AddToMru is ignored, and ReadOnly only makes Save throw.
        var workbook = System.IO.Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".xlsx" or ".xlsm" => new XLWorkbook(path),
            ".csv" => Csv.Read(path),
            _ => throw new NotSupportedException("The Office stand-in reads .xlsx, .xlsm and .csv workbooks only.")
        };
        return open(new Workbook(this, workbook, System.IO.Path.GetFileName(path), path, ReadOnly));
    }

    private Workbook open(Workbook book)
    {
        books.Add(book);
        return Active = book;
    }
}

public class Workbook
{
    private readonly Workbooks owner;
    internal readonly XLWorkbook book;
    private string full;

    internal Workbook(Workbooks owner, XLWorkbook book, string name, string full, bool read_only)
    {
        this.owner = owner;
        this.book = book;
        this.full = full;
        Name = name;
        ReadOnly = read_only;
        Saved = true;
    }

    public string Name { get; private set; }
    /// <summary>The folder of the file, empty for a workbook never saved.</summary>
    public string Path => full.Length == 0 ? "" : System.IO.Path.GetDirectoryName(full)!;
    public string FullName => full.Length == 0 ? Name : full;
    public bool Saved { get; internal set; }
    public bool ReadOnly { get; }
    public object ActiveSheet => new Worksheet(this, book.Worksheets.FirstOrDefault(sheet => sheet.TabActive) ?? book.Worksheet(1));
    public Sheets Worksheets => new(this);

    public void SaveAs(string Filename, XlFileFormat FileFormat = XlFileFormat.xlOpenXMLWorkbook)
    {
        var path = System.IO.Path.GetFullPath(Filename);
        // CSV gets the first sheet here, where Excel writes the active sheet; xlExcel8 throws,
        // where Excel writes an .xls file.
        if (FileFormat == XlFileFormat.xlCSVUTF8) Csv.Write(book.Worksheet(1), path);
        else if (FileFormat is XlFileFormat.xlOpenXMLWorkbook or XlFileFormat.xlOpenXMLWorkbookMacroEnabled) book.SaveAs(path);
        else throw new NotSupportedException("The Office stand-in saves .xlsx, .xlsm and .csv workbooks only.");
        full = path;
        Name = System.IO.Path.GetFileName(path);
        Saved = true;
    }

    public void Save()
    {
        if (ReadOnly) throw new IOException(Name + " is read-only.");
        // Excel saves a workbook that has never been saved under its name in the default folder;
        // here it throws.
        if (full.Length == 0) throw new InvalidOperationException(Name + " has no file yet, use SaveAs.");
        SaveAs(full, System.IO.Path.GetExtension(full).Equals(".csv", StringComparison.OrdinalIgnoreCase) ? XlFileFormat.xlCSVUTF8 : XlFileFormat.xlOpenXMLWorkbook);
    }

    public void Close(bool SaveChanges = false)
    {
        if (SaveChanges) Save();
        owner.books.Remove(this);
        if (owner.Active == this) owner.Active = owner.books.LastOrDefault();
        book.Dispose();
    }
}

public class Sheets
{
    private readonly Workbook workbook;

    internal Sheets(Workbook workbook) => this.workbook = workbook;

    public int Count => workbook.book.Worksheets.Count;
    public object this[int index] => new Worksheet(workbook, workbook.book.Worksheet(index));

    public object Add(object? Before = null, object? After = null)
    {
        var sheets = workbook.book.Worksheets;
        var name = "List" + (sheets.Count + 1);
        // With neither Before nor After, the sheet goes first here, where Excel puts it before the
        // active sheet.
        var position = After is Worksheet after ? after.sheet.Position + 1 : Before is Worksheet before ? before.sheet.Position : 1;
        workbook.Saved = false;
        // As in Excel, the added sheet becomes the active one.
        var added = sheets.Add(name, position);
        added.SetTabActive();
        return new Worksheet(workbook, added);
    }
}

public class Worksheet
{
    internal readonly Workbook workbook;
    internal readonly IXLWorksheet sheet;

    internal Worksheet(Workbook workbook, IXLWorksheet sheet)
    {
        this.workbook = workbook;
        this.sheet = sheet;
    }

    public string Name
    {
        get => sheet.Name;
        set
        {
            sheet.Name = value;
            workbook.Saved = false;
        }
    }

    /// <summary>From the first to the last cell holding anything; A1 alone on an empty sheet, as in Excel.</summary>
    public Range UsedRange => sheet.RangeUsed() is { } used
        ? new Range(this, used.FirstCell().Address.RowNumber, used.FirstCell().Address.ColumnNumber, used.LastCell().Address.RowNumber, used.LastCell().Address.ColumnNumber)
        : new Range(this, 1, 1, 1, 1);

    /// <summary>Range["B2"], Range["A1:C3"] or Range[first, last] with addresses or ranges.</summary>
    public Ranges Range => new(this);
    public Range Cells => new(this, 1, 1, XLHelper.MaxRowNumber, XLHelper.MaxColumnNumber);
}

public class Ranges
{
    private readonly Worksheet sheet;

    internal Ranges(Worksheet sheet) => this.sheet = sheet;

    public Range this[object Cell1] => Cell1 is Range range ? range : parse((string)Cell1);

    public Range this[object Cell1, object Cell2]
    {
        get
        {
            Range first = this[Cell1], last = this[Cell2];
            return new Range(sheet, Math.Min(first.Row, last.Row), Math.Min(first.Column, last.Column),
                Math.Max(first.last_row, last.last_row), Math.Max(first.last_column, last.last_column));
        }
    }

    private Range parse(string address)
    {
        var parts = address.Replace("$", "").Split(':');
        if (parts.Length > 2 || !XLHelper.IsValidA1Address(parts[0]) || !XLHelper.IsValidA1Address(parts[^1]))
            throw new ArgumentException($"'{address}' is not a cell or a range of cells.");
        var (first, last) = (sheet.sheet.Cell(parts[0]).Address, sheet.sheet.Cell(parts[^1]).Address);
        return new Range(sheet, Math.Min(first.RowNumber, last.RowNumber), Math.Min(first.ColumnNumber, last.ColumnNumber),
            Math.Max(first.RowNumber, last.RowNumber), Math.Max(first.ColumnNumber, last.ColumnNumber));
    }
}

public class Lines
{
    internal Lines(int count) => Count = count;
    public int Count { get; }
}

public class Addresses
{
    private readonly Range range;

    internal Addresses(Range range) => this.range = range;

    public string this[bool RowAbsolute, bool ColumnAbsolute, XlReferenceStyle ReferenceStyle]
    {
        get
        {
            string cell(int row, int column) => (ColumnAbsolute ? "$" : "") + XLHelper.GetColumnLetterFromNumber(column) + (RowAbsolute ? "$" : "") + row;
            var first = cell(range.Row, range.Column);
            // Whole rows or columns still come out cell by cell, e.g. $A$1:$XFD$1048576 for Cells,
            // where Excel gives $1:$1048576.
            return range.Row == range.last_row && range.Column == range.last_column ? first : first + ":" + cell(range.last_row, range.last_column);
        }
    }
}

public class Range
{
    private readonly Worksheet sheet;
    internal readonly int last_row, last_column;

    internal Range(Worksheet sheet, int row, int column, int last_row, int last_column)
    {
        this.sheet = sheet;
        Row = row;
        Column = column;
        this.last_row = last_row;
        this.last_column = last_column;
    }

    public int Row { get; }
    public int Column { get; }
    public Lines Rows => new(last_row - Row + 1);
    public Lines Columns => new(last_column - Column + 1);
    public Addresses Address => new(this);

    /// <summary>Cells[row, column], counted from this range's first cell.</summary>
    public Range this[int RowIndex, int ColumnIndex] => new(sheet, Row + RowIndex - 1, Column + ColumnIndex - 1, Row + RowIndex - 1, Column + ColumnIndex - 1);

    /// <summary>Dates as DateTime.</summary>
    public object? Value => values(true);

    /// <summary>Dates as serial numbers. Setting takes one value for every cell or a block of the range's size.</summary>
    public object? Value2
    {
        get => values(false);
        set
        {
            var block = value as Array;
            // Cells beyond a smaller block are cleared here, where Excel fills them with #N/A.
            for (var row = 0; row <= last_row - Row; row++)
                for (var column = 0; column <= last_column - Column; column++)
                    store(sheet.sheet.Cell(Row + row, Column + column),
                        block == null ? value : row < block.GetLength(0) && column < block.GetLength(1)
                            ? block.GetValue(block.GetLowerBound(0) + row, block.GetLowerBound(1) + column) : null);
            sheet.workbook.Saved = false;
        }
    }

    /// <summary>One cell gives its value; more give a block indexed from 1, as Excel hands it over COM.</summary>
    private object? values(bool dates)
    {
        if (Row == last_row && Column == last_column) return plain(sheet.sheet.Cell(Row, Column).Value, dates);
        var block = (object?[,])Array.CreateInstance(typeof(object), [last_row - Row + 1, last_column - Column + 1], [1, 1]);
        for (var row = Row; row <= last_row; row++)
            for (var column = Column; column <= last_column; column++)
                block[row - Row + 1, column - Column + 1] = plain(sheet.sheet.Cell(row, column).Value, dates);
        return block;
    }

    private static object? plain(XLCellValue value, bool dates) => value.Type switch
    {
        XLDataType.Blank => null,
        XLDataType.Boolean => value.GetBoolean(),
        XLDataType.Number => value.GetNumber(),
        XLDataType.Text => value.GetText(),
        XLDataType.DateTime => dates ? value.GetDateTime() : value.GetDateTime().ToOADate(),
        XLDataType.TimeSpan => value.GetTimeSpan().TotalDays,
        // Excel hands an error over as its CVErr code.
        _ => unchecked((int)0x800A0000) + value.GetError() switch
        {
            XLError.NullValue => 2000,
            XLError.DivisionByZero => 2007,
            XLError.IncompatibleValue => 2015,
            XLError.CellReference => 2023,
            XLError.NameNotRecognized => 2029,
            XLError.NumberInvalid => 2036,
            _ => 2042
        }
    };

    // A text starting with = is a formula and one starting with an apostrophe is kept as text, as when typed.
    private static void store(IXLCell cell, object? value)
    {
        switch (value)
        {
            case null or "":
                cell.Clear(XLClearOptions.Contents);
                break;
            case string text when text.StartsWith('='):
                cell.FormulaA1 = text[1..];
                break;
            // Text that looks like a number stays text here, where Excel converts it, e.g. "12" is
            // stored as the number 12.
            case string text:
                cell.Value = text.StartsWith('\'') ? text[1..] : text;
                break;
            case bool flag:
                cell.Value = flag;
                break;
            case DateTime date:
                cell.Value = date;
                break;
            default:
                cell.Value = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                break;
        }
    }
}

/// <summary>Comma separated values with double quotes, numbers in the invariant culture.</summary>
internal static class Csv
{
    public static XLWorkbook Read(string path)
    {
        var workbook = new XLWorkbook();
        var sheet = workbook.AddWorksheet(Path.GetFileNameWithoutExtension(path) is { Length: > 0 and <= 31 } name ? name : "List1");
        var text = File.ReadAllText(path);
        int row = 1, column = 1;
        var field = new StringBuilder();
        bool quoted = false, text_field = false, any = false;
        void put()
        {
            var value = field.ToString();
            if (!text_field && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)) sheet.Cell(row, column).Value = number;
            else if (value.Length > 0) sheet.Cell(row, column).Value = value;
            field.Clear();
            quoted = text_field = false;
        }
        for (var index = 0; index < text.Length; index++)
        {
            var letter = text[index];
            any = true;
            if (letter == '"' && field.Length == 0 && !quoted) quoted = text_field = true;
            else if (quoted && letter == '"')
            {
                if (index + 1 < text.Length && text[index + 1] == '"') field.Append(text[++index]);
                else quoted = false;
            }
            else if (quoted) field.Append(letter);
            else if (letter == ',') { put(); column++; }
            else if (letter == '\n') { put(); row++; column = 1; any = false; }
            else if (letter != '\r') field.Append(letter);
        }
        if (any) put();
        return workbook;
    }

    public static void Write(IXLWorksheet sheet, string path)
    {
        var lines = new StringBuilder();
        if (sheet.RangeUsed() is { } used)
            foreach (var row in used.Rows())
                lines.AppendLine(string.Join(",", row.Cells().Select(cell =>
                {
                    var value = cell.Value.IsNumber ? cell.Value.GetNumber().ToString(CultureInfo.InvariantCulture) : cell.Value.ToString(CultureInfo.InvariantCulture);
                    return value.IndexOfAny([',', '"', '\n', '\r']) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
                })));
        File.WriteAllText(path, lines.ToString(), new UTF8Encoding(true));
    }
}
