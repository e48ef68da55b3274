/*
 * Exposes three model tools that list, read and write Excel workbooks, and prefers a workbook
 * already open in the user's Excel so that changes show up live and stay unsaved. Register
 * attaches each tool's handler through run, which passes the work to OfficeApps.Run under the
 * "Excel" key. read and write resolve the path as a file first. When no file exists there, they
 * look for an open workbook with that name; otherwise with_workbook uses a live workbook that
 * OfficeApps reports, or opens a hidden copy through with_excel and closes it afterwards. Cell
 * text goes through parse and value on the way in and through format on the way out.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using Excel = Microsoft.Office.Interop.Excel;

namespace BrateNex
{
    // Tools for working with Excel workbooks (xlsx, xlsm, xls, csv). They prefer a workbook the user already
    // has open in the Excel application itself, so the user can see the table, and change or save it, directly.
    //
    // Excel is driven over COM.
    public static class ExcelTools
    {
        /// <summary>
        /// Compared case-insensitively, so ".XLSX" is accepted. It is checked only for paths on
        /// disk, so open workbooks matched by name skip it.
        /// </summary>
        private static readonly HashSet<string> extensions = new(StringComparer.OrdinalIgnoreCase)
            { ".xlsx", ".xlsm", ".xls", ".csv" };

        /// <summary>
        /// max_rows and max_columns cap the block read_book fetches. max_characters cuts the text
        /// output after whole rows. max_written caps rows times the widest row in one write.
        /// cell_characters truncates single text cells in format.
        /// </summary>
        private const int max_rows = 200;
        private const int max_columns = 30;
        private const int max_characters = 12000;
        private const int max_written = 5000;
        private const int cell_characters = 200;

        /// <summary>
        /// Shared description of the path parameter of read_excel and write_excel.
        /// </summary>
        private const string path_hint = "Path to the workbook, for example documents/report.xlsx, " +
            "or the name of a workbook open in Excel such as Sešit1, or active for the workbook the user is working in.";
        /// <summary>
        /// Appended after the fill report whenever the write went into a live workbook, which write
        /// never saves.
        /// </summary>
        private const string live_note = "directly in the workbook the user has open in Excel. It is not saved yet, " +
            "the user can review it, save it or undo it with Ctrl+Z.";

        /// <summary>
        /// Every handler runs through run. write_excel also sets Confirm, so confirm builds the
        /// approval text from the same arguments before write runs.
        /// </summary>
        public static void Register(IModel model)
        {
            model.Tools.Add(new GemmaTool("open_excel_workbooks",
                "Lists the workbooks open in Excel right now, including new workbooks that were never saved, " +
                "marks the one the user is working in with its active sheet and selected cells. " +
                "Use it when the user talks about the open workbook, this table, the current window or a new unsaved workbook, " +
                "then pass its name as path to read_excel or write_excel.")
            { DisplayName = "Otevřené sešity" }
                .HandleAsync(_ => run(list)));

            model.Tools.Add(new GemmaTool("read_excel",
                "Reads an Excel workbook (.xlsx, .xlsm, .xls, .csv) or a workbook open in Excel: lists its sheets and returns the cells of one sheet as a table with row numbers and column letters. " +
                "Use it whenever the user asks about the content of a spreadsheet.")
            { DisplayName = "Čtení Excelu" }
                .Parameter("path", "string", path_hint, required: true)
                .Parameter("sheet", "string", "Sheet name. Default is the first sheet, for an open workbook the active sheet.")
                .Parameter("range", "string", "Cell range to read, for example A1:F50. Default is the whole used area.")
                .HandleAsync(arguments => run(() => read(arguments))));

            model.Tools.Add(new GemmaTool("write_excel",
                "Writes values into an Excel workbook starting at a cell, the workbook and sheet are created when missing. " +
                "It can also write into a workbook open in Excel, including a new unsaved one. " +
                "Rows are separated by new lines and cells by |. A cell starting with = is a formula, for example =SUM(B2:B10).")
            { DisplayName = "Zápis do Excelu", Confirm = confirm }
                .Parameter("path", "string", path_hint, required: true)
                .Parameter("values", "string",
                    "Cells to write, rows on separate lines and cells separated by |, for example: Name | Price\\nApple | 12.5", required: true)
                .Parameter("cell", "string", "Top left cell where writing starts. Default A1.")
                .Parameter("sheet", "string", "Sheet name. Default is the first sheet, for an open workbook the active sheet, a missing sheet is created.")
                .HandleAsync(arguments => run(() => write(arguments))));
        }

        /// <summary>
        /// Builds the approval shown before write_excel runs. It asks Excel for a matching open
        /// workbook only when no file exists at the resolved path, and it waits for that lookup
        /// synchronously. For example, path "Sešit1" with no such file but an open workbook of that
        /// name shows the workbook name with the open-in-Excel note; otherwise the absolute path is
        /// shown and the title says whether a workbook is created.
        /// </summary>
        private static GemmaApproval confirm(JsonObject arguments)
        {
            string path = text(arguments, "path");
            string absolute = FileTools.Resolve(path);
            string book = File.Exists(absolute) ? "" : OfficeApps.Run("Excel", () => open_workbook(path)?.Name ?? "").GetAwaiter().GetResult() as string ?? "";
            string sheet = text(arguments, "sheet");
            string detail = $"{(book.Length > 0 ? book + " (otevřený v Excelu)" : absolute)}\n" +
                $"{(sheet.Length > 0 ? "list " + sheet + ", " : "")}od buňky {cell_of(arguments)}";
            // The last argument is a preview of the values, limited to 12 lines.
            return new GemmaApproval(book.Length > 0 || File.Exists(absolute) ? "Zapsat do sešitu" : "Vytvořit sešit", detail, null, preview(text(arguments, "values")));
        }

        // MARK: - Excel

        private static string list()
        {
            // running yields null when no Excel instance is available, and that case returns the
            // same message as an Excel with no workbooks.
            Excel.Application? application = running();
            if (application == null || application.Workbooks.Count == 0)
            {
                return "Excel is not running or has no workbook open.";
            }

            Excel.Workbook? active = application.ActiveWorkbook;
            StringBuilder result = new("Workbooks open in Excel:");
            // Excel collections are 1-based, so the index runs from 1 to Count inclusive.
            for (int index = 1; index <= application.Workbooks.Count; index++)
            {
                Excel.Workbook book = application.Workbooks[index];
                // A workbook never saved to a file has an empty Path, which separates new
                // workbooks from file-backed ones.
                bool saved = book.Path.Length > 0;
                result.AppendLine().Append($"- {book.Name}").Append(saved ? $" ({book.FullName}{(book.Saved ? "" : ", unsaved changes")})" : " (new workbook, not saved to a file yet)");
                // Only the active workbook, matched by FullName, reports its active sheet and
                // selection. A selection that is not a Range is skipped by the type test.
                if (active != null && book.FullName == active.FullName)
                {
                    result.Append(", the active window");
                    if (book.ActiveSheet is Excel.Worksheet sheet)
                    {
                        result.Append($", active sheet {sheet.Name}");
                    }
                    if (application.Selection is Excel.Range selection)
                    {
                        result.Append($", selected cells {selection.Address[false, false, Excel.XlReferenceStyle.xlA1]}");
                    }
                }
                result.Append($", sheets: {string.Join(", ", Enumerable.Range(1, book.Worksheets.Count).Select(each => ((Excel.Worksheet)book.Worksheets[each]).Name))}");
            }
            return result.AppendLine().Append("Pass the workbook name as path to read_excel or write_excel.").ToString();
        }

        /// <summary>
        /// The path decides the route. A missing file falls back to a matching open workbook read
        /// with its active sheet as the default, and an existing file is read read-only.
        /// </summary>
        private static string read(JsonObject arguments)
        {
            string path = text(arguments, "path");
            string absolute = FileTools.Resolve(path);
            if (!File.Exists(absolute))
            {
                Excel.Workbook? open = open_workbook(path);
                return open == null
                    ? $"The file {absolute} does not exist and no workbook named {path} is open in Excel."
                    : read_book(open, open.Name, arguments, active_sheet: true);
            }

            // The extension is checked only for files that exist on disk.
            if (!extensions.Contains(Path.GetExtension(absolute)))
            {
                return Path.GetFileName(absolute) + " is not an Excel workbook.";
            }

            // live is true when with_workbook found the file open in the user's Excel, so only
            // then does the active sheet become the default.
            return with_workbook(absolute, read_only: true, create: false, (book, live) => read_book(book, Path.GetFileName(absolute), arguments, active_sheet: live));
        }

        /// <summary>
        /// Picks the sheet by case-insensitive name. Without a name it takes the active worksheet
        /// when allowed, otherwise the first worksheet. An unknown requested name returns an error
        /// that lists the available sheets.
        /// </summary>
        private static string read_book(Excel.Workbook book, string name, JsonObject arguments, bool active_sheet)
        {
            List<Excel.Worksheet> sheets = Enumerable.Range(1, book.Worksheets.Count)
                .Select(index => (Excel.Worksheet)book.Worksheets[index]).ToList();
            string requested = text(arguments, "sheet");
            Excel.Worksheet? sheet = requested.Length > 0
                ? sheets.FirstOrDefault(each => string.Equals(each.Name, requested, StringComparison.OrdinalIgnoreCase))
                : (active_sheet && book.ActiveSheet is Excel.Worksheet active ? active : null) ?? sheets[0];
            if (sheet == null)
            {
                return $"There is no sheet '{requested}'. Sheets: {string.Join(", ", sheets.Select(each => each.Name))}.";
            }

            // The header lists every worksheet with its used area, using area.
            StringBuilder result = new($"Workbook {name}, sheets: {string.Join(", ", sheets.Select(each => each.Name + " (" + area(each.UsedRange) + ")"))}.");
            string cell_range = text(arguments, "range");
            Excel.Range range = cell_range.Length > 0 ? sheet.Range[cell_range] : sheet.UsedRange;
            int rows = range.Rows.Count, columns = range.Columns.Count, first_row = range.Row, first_column = range.Column;
            // A blank sheet's UsedRange is a single empty cell. That case is reported as empty
            // only when no explicit range was asked for.
            if (rows == 1 && columns == 1 && cell_range.Length == 0 && format(range.Value2) == "")
            {
                return result.Append($" Sheet {sheet.Name} is empty.").ToString();
            }

            // Example: a used range of A1:AH500 (500 rows, 34 columns) shows 200 rows and 30
            // columns, fetched from A1:AD200.
            int shown_rows = Math.Min(rows, max_rows), shown_columns = Math.Min(columns, max_columns);
            Excel.Range cells = (shown_rows == rows && shown_columns == columns) ? range :
                sheet.Range[address(first_row, first_column), address(first_row + shown_rows - 1, first_column + shown_columns - 1)];
            // Value, rather than Value2, returns dates as DateTime for format. A multi-cell range
            // yields a 1-based object[,], while a single cell yields a scalar, so grid is then
            // null and values is used for the only cell.
            object? values = cells.Value;
            object[,]? grid = values as object[,];

            result.AppendLine().AppendLine();
            result.Append($"Sheet {sheet.Name}, cells {address(first_row, first_column)}:{address(first_row + shown_rows - 1, first_column + shown_columns - 1)}:");
            // Column header row of letters, starting at the range's first column rather than at A.
            result.AppendLine().Append("    | ").Append(string.Join(" | ", Enumerable.Range(first_column, shown_columns).Select(letters)));
            int written = 0;
            for (int row = 1; row <= shown_rows; row++)
            {
                List<string> cells_in_row = Enumerable.Range(1, shown_columns)
                    .Select(column => format(grid == null ? values : grid[row, column])).ToList();
                // Rows whose cells are all empty are left out and are not counted in written, but
                // the printed row numbers stay the real sheet rows.
                if (cells_in_row.All(cell => cell.Length == 0))
                {
                    continue;
                }
                // The sheet row number is right-aligned to width 3 so short tables line up.
                result.AppendLine().Append($"{first_row + row - 1,3} | ").Append(string.Join(" | ", cells_in_row));
                written++;
                // The check runs after each added row, so the output can exceed max_characters by
                // one row. Example: cut after row 87, the note suggests starting at row 88.
                if (result.Length > max_characters)
                {
                    result.AppendLine().Append($"(Cut off after row {first_row + row - 1}, read the rest with range starting at row {first_row + row}.)");
                    return result.ToString();
                }
            }

            if (written == 0)
            {
                result.AppendLine().Append("(All cells in this range are empty.)");
            }
            // These notes describe truncation by max_rows and max_columns, separate from the
            // character cut, which returns earlier.
            if (shown_rows < rows)
            {
                result.AppendLine().Append($"(The sheet has {rows} rows, only the first {shown_rows} are shown. Use range to read more.)");
            }
            if (shown_columns < columns)
            {
                result.AppendLine().Append($"(The sheet has {columns} columns, only the first {shown_columns} are shown.)");
            }
            return result.ToString();
        }

        /// <summary>
        /// values is read with text_raw so that a leading tab, the empty first cell of a pasted
        /// row, is not trimmed away before parse.
        /// </summary>
        private static string write(JsonObject arguments)
        {
            string path = text(arguments, "path");
            string absolute = FileTools.Resolve(path);
            List<List<string>> rows = parse(text_raw(arguments, "values"));
            if (rows.Count == 0)
            {
                return "There are no values to write.";
            }

            // The widest row sets the block width and fill pads shorter rows. Example: rows of 2,
            // 3 and 1 cells give 3 columns and 9 cells checked against max_written.
            int columns = rows.Max(row => row.Count);
            if (rows.Count * columns > max_written)
            {
                return $"Too many cells at once ({rows.Count * columns}), write at most {max_written} per call.";
            }

            string start = cell_of(arguments);
            // An open workbook is used only when no file exists at the path. It is written in
            // place with its active sheet as the default and is never saved here.
            if (!File.Exists(absolute))
            {
                Excel.Workbook? open = open_workbook(path);
                if (open != null)
                {
                    return fill(open, open.Name, arguments, rows, columns, start, created: false, active_sheet: true) + ", " + live_note;
                }
            }

            // The extension rule applies both to existing files and to files about to be created.
            if (!extensions.Contains(Path.GetExtension(absolute)))
            {
                return "Use a file name ending with .xlsx, .xlsm, .xls or .csv, or the name of a workbook open in Excel.";
            }

            // The directory is created up front so SaveAs has a folder to write into.
            bool created = !File.Exists(absolute);
            if (created)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(absolute)!);
            }

            return with_workbook(
                absolute,
                read_only: false,
                create: created,
                (book, live) =>
                {
                    // A hidden copy that came up read-only is refused before fill changes
                    // anything.
                    if (!live && book.ReadOnly)
                    {
                        return Path.GetFileName(absolute) + " is open in another program, ask the user to close it first.";
                    }
                    string report = fill(book, Path.GetFileName(absolute), arguments, rows, columns, start, created, active_sheet: live);
                    // Live books stay unsaved for the user. Hidden copies must be saved inside
                    // this callback, because with_workbook closes them without saving: a new book
                    // through SaveAs with the format from the extension, an existing one through
                    // Save.
                    if (live)
                    {
                        return report + ", " + live_note;
                    }
                    if (created)
                    {
                        book.SaveAs(absolute, FileFormat: file_format(absolute));
                    }
                    else
                    {
                        book.Save();
                    }
                    return report + ".";
                });
        }

        /// <summary>
        /// Chooses the sheet the same way as read_book. A missing named sheet renames the single
        /// default sheet of a newly created book, or else is appended after the last sheet.
        /// </summary>
        private static string fill(Excel.Workbook book, string file, JsonObject arguments, List<List<string>> rows, int columns, string start, bool created, bool active_sheet = false)
        {
            string name = text(arguments, "sheet");
            List<Excel.Worksheet> sheets = Enumerable.Range(1, book.Worksheets.Count)
                .Select(index => (Excel.Worksheet)book.Worksheets[index]).ToList();
            Excel.Worksheet? target = name.Length > 0 ? sheets.FirstOrDefault(each => string.Equals(each.Name, name, StringComparison.OrdinalIgnoreCase)) :
                (active_sheet && book.ActiveSheet is Excel.Worksheet active ? active : null) ?? sheets[0];
            if (target == null && created && sheets.Count == 1)
            {
                target = sheets[0];
                target.Name = name;
            }
            else if (target == null)
            {
                target = (Excel.Worksheet)book.Worksheets.Add(After: sheets[sheets.Count - 1]);
                target.Name = name;
            }

            // A 0-based array sized exactly like the target range. Missing cells in short rows
            // become "", and each text goes through value.
            object?[,] block = new object?[rows.Count, columns];
            for (int row = 0; row < rows.Count; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    block[row, column] = column < rows[row].Count ? value(rows[row][column]) : "";
                }
            }

            Excel.Range first = target.Range[start];
            // The whole block is assigned in one Value2 call, from the start cell to start plus
            // rows-1 and columns-1. Example: start B3 with 2 rows and 3 columns fills B3:D4.
            target.Range[first, target.Cells[first.Row + rows.Count - 1, first.Column + columns - 1]].Value2 = block;
            return $"Wrote {rows.Count} rows and {columns} columns into {file}, sheet {target.Name}, cells {address(first.Row, first.Column)}:{address(first.Row + rows.Count - 1, first.Column + columns - 1)}";
        }

        // A running Excel, or null.
        private static Excel.Application? running() => OfficeApps.Running("Excel.Application") as Excel.Application;

        // A workbook the user has open in Excel, or null. The name active means the active one.
        private static Excel.Workbook? open_workbook(string name)
        {
            // An empty name never matches, so callers fall through to the file route.
            if (name.Length == 0)
            {
                return null;
            }
            Excel.Application? application = running();
            if (application == null || application.Workbooks.Count == 0)
            {
                return null;
            }
            if (name.Equals("active", StringComparison.OrdinalIgnoreCase))
            {
                return application.ActiveWorkbook;
            }

            // Matches by full workbook name, by name without extension (Report matches
            // Report.xlsx), or by resolved path through OfficeApps.SamePath. The first match in
            // Workbooks order wins.
            string absolute = FileTools.Resolve(name);
            for (int index = 1; index <= application.Workbooks.Count; index++)
            {
                Excel.Workbook book = application.Workbooks[index];
                if (string.Equals(book.Name, name, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(Path.GetFileNameWithoutExtension(book.Name), name, StringComparison.OrdinalIgnoreCase) ||
                    OfficeApps.SamePath(book.FullName, absolute))
                {
                    return book;
                }
            }
            return null;
        }

        // Uses the workbook if the user already has it open so they watch the change happen.
        // If they do not have it open, Excel opens it, works on it and closes it, their own windows stay untouched.
        private static string with_workbook(string path, bool read_only, bool create, Func<Excel.Workbook, bool, string> work)
        {
            // A workbook being created cannot already be open, so the live lookup is skipped.
            if (!create)
            {
                Excel.Workbook? open = live_workbook(path);
                if (open != null)
                {
                    return work(open, true);
                }
            }

            // Do not touch a file another program has open, Excel would complain along the way anyway.
            if (!create && !read_only && OfficeApps.Locked(path))
            {
                return Path.GetFileName(path) + " is open in another program, ask the user to close it or open it in Excel, then try again.";
            }

            return with_excel(application =>
            {
                // With create, a blank workbook is added and later saved by the callback;
                // otherwise the file is opened without adding it to the recent-files list.
                Excel.Workbook book = create ? application.Workbooks.Add() :
                    application.Workbooks.Open(path, ReadOnly: read_only, AddToMru: false);
                try
                {
                    return work(book, false);
                }
                finally
                {
                    // Close(false) runs even when work throws and discards anything the callback
                    // did not save.
                    book.Close(false);
                }
            });
        }

        // The workbook the user has open in Excel itself, if any.
        private static Excel.Workbook? live_workbook(string path)
        {
            return OfficeApps.Opened(path) as Excel.Workbook;
        }

        [UnconditionalSuppressMessage("Trimming", "IL2072", Justification = "Excel.Application is a COM class created by the COM runtime, no trimmed members are needed.")]
        private static string with_excel(Func<Excel.Application, string> work)
        {
            Excel.Application? application = null;
            try
            {
                // Excel's application class (CLSID 00024500-0000-0000-C000-000000000046) is created over COM on
                // Windows; elsewhere the Office stand-in makes it.
                application = new Excel.Application();
                // Alerts and link prompts are switched off only when the instance holds no
                // workbooks, so settings of an instance already holding workbooks are left alone.
                if (application.Workbooks.Count == 0)
                {
                    application.DisplayAlerts = false;           // never ask a system dialog when saving
                    application.AskToUpdateLinks = false;
                }
                return work(application);
            }
            finally
            {
                if (application != null)
                {
                    // Excel is quit only when no workbooks remain, so an instance still holding
                    // other workbooks keeps running.
                    if (application.Workbooks.Count == 0)
                    {
                        application.Quit();
                    }
                    if (OperatingSystem.IsWindows())
                    {
                        Marshal.FinalReleaseComObject(application);
                    }
                }
                // Two collect-and-finalize passes finalize runtime wrappers of sheets and ranges
                // taken during work and release their COM references.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        /// <summary>
        /// Every tool body goes through OfficeApps.Run with the "Excel" key and returns its string
        /// result as an object.
        /// </summary>
        private static Task<object> run(Func<string> work) => OfficeApps.Run("Excel", work);

        // A table of lines into rows of cells, separators | or tab, a markdown separator row is skipped.
        private static List<List<string>> parse(string values)
        {
            List<List<string>> rows = new();
            // A literal backslash-n, as it may arrive from escaped tool arguments, is treated as a
            // real line break.
            foreach (string raw in values.Replace("\\n", "\n").Replace("\r\n", "\n").Split('\n'))
            {
                // Only spaces are trimmed: a leading tab is the empty first cell of a row pasted
                // from a spreadsheet, and keeps the row's cells in their columns.
                string line = raw.Trim(' ');
                // Blank lines are skipped, and so are markdown separator rows made only of |, -, :,
                // spaces and tabs.
                if (line.Length == 0 || line.Trim('|', '-', ':', ' ', '\t').Length == 0)
                {
                    continue;
                }
                // Outer bars of a markdown row are removed: "| Name | Price |" becomes ["Name",
                // "Price"] after the split and trim.
                if (line.Length > 1 && line.StartsWith('|') && line.EndsWith('|'))
                {
                    line = line[1..^1];
                }
                // A line containing any | is split on |, otherwise on tabs. "\tB\tC" gives ["",
                // "B", "C"].
                rows.Add(line.Split(line.Contains('|') ? '|' : '\t').Select(cell => cell.Trim()).ToList());
            }
            return rows;
        }

        // Numbers go in as numbers so Excel can sum and sort them.
        private static object value(string cell)
        {
            // Empty cells and formulas pass through as text, and Excel evaluates the formula on
            // assignment.
            if (cell.Length == 0 || cell.StartsWith('='))
            {
                return cell;
            }
            // A leading apostrophe is passed on unchanged, which Excel reads as a text marker.
            if (cell.StartsWith('\''))
            {
                return cell;
            }
            // Example: "1 234,5" loses the space, has no dot, becomes "1234.5" and parses to
            // 1234.5. "1,234.5" keeps its comma, fails the invariant parse and stays text.
            string number = cell.Replace(" ", "").Replace("\u00a0", "");
            if (!number.Contains('.'))
            {
                number = number.Replace(',', '.');      // a decimal comma for people used to it
            }
            // "0123" stays text, while "0.5" still parses because its second character is not a
            // digit.
            return double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out double result) &&
                !(cell.Length > 1 && cell[0] == '0' && char.IsDigit(cell[1]))   // a ZIP code or code starting with zero stays text
                ? result : cell;
        }

        /// <summary>
        /// Turns a cell value back into one line of table text.
        /// </summary>
        private static string format(object? value) => value switch
        {
            null => "",
            double number => number.ToString("0.##########", CultureInfo.InvariantCulture),
            decimal number => number.ToString("0.##########", CultureInfo.InvariantCulture),
            DateTime date => date.ToString(date.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
            string text => text.Length > cell_characters ? text[..cell_characters].Replace('\n', ' ').Replace('|', '/') + "…" : text.Replace('\n', ' ').Replace('|', '/'),
            bool flag => flag ? "TRUE" : "FALSE",
            int code => code switch
            {
                unchecked((int)0x800A07D7) => "#DIV/0!",     // XlCVError codes
                unchecked((int)0x800A07FA) => "#N/A",
                unchecked((int)0x800A07ED) => "#NAME?",
                unchecked((int)0x800A07FB) => "#GETTING_DATA",
                unchecked((int)0x800A07E7) => "#REF!",
                unchecked((int)0x800A07DF) => "#VALUE!",
                _ => "#ERROR"
            },
            _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""
        };

        // The format SaveAs writes, picked from the extension.
        private static Excel.XlFileFormat file_format(string path) => Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".xls" => Excel.XlFileFormat.xlExcel8,               // 56
            ".xlsm" => Excel.XlFileFormat.xlOpenXMLWorkbookMacroEnabled,
            ".csv" => (Excel.XlFileFormat)62,                   // CSV UTF-8
            _ => Excel.XlFileFormat.xlOpenXMLWorkbook
        };

        /// <summary>
        /// Same emptiness rule as read_book: a single blank cell reads as "empty"; otherwise the
        /// range is printed as first:last address.
        /// </summary>
        private static string area(Excel.Range range) => range.Rows.Count == 1 && range.Columns.Count == 1 && format(range.Value2) == ""
            ? "empty" : address(range.Row, range.Column) + ":" + address(range.Row + range.Rows.Count - 1, range.Column + range.Columns.Count - 1);

        private static string address(int row, int column) => $"{letters(column)}{row}";

        /// <summary>
        /// Converts a 1-based column number to letters. Example: 28 gives (27 % 26) = B, then 27 /
        /// 26 = 1 gives A, so "AB". 26 gives "Z". Zero or less gives "".
        /// </summary>
        private static string letters(int column)
        {
            string result = "";
            for (; column > 0; column = (column - 1) / 26)
            {
                char letter = (char)('A' + (column - 1) % 26);
                result = letter + result;
            }
            return result;
        }

        private static string cell_of(JsonObject arguments)
        {
            // Uppercased so "b3" addresses B3, defaulting to A1. The address is not validated
            // here, and Excel resolves it in fill.
            string cell = text(arguments, "cell").ToUpperInvariant();
            return cell.Length > 0 ? cell : "A1";
        }

        /// <summary>
        /// Shows the first 12 raw lines and counts the rest, including blank lines that parse would
        /// skip.
        /// </summary>
        private static string preview(string values)
        {
            string[] lines = values.Replace("\\n", "\n").Replace("\r\n", "\n").Split('\n');
            string text = string.Join("\n", lines.Take(12));
            return lines.Length > 12 ? text + $"\n… a dalších {lines.Length - 12} řádků" : text;
        }

        /// <summary>
        /// text trims surrounding whitespace, while text_raw keeps it for values. A missing key
        /// gives "" in both.
        /// </summary>
        private static string text(JsonObject arguments, string key) => arguments[key]?.ToString()?.Trim() ?? "";
        private static string text_raw(JsonObject arguments, string key) => arguments[key]?.ToString() ?? "";
    }
}
