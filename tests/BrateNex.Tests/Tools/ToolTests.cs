/*
 * Exercises the model's tool groups without a real model. ToolsOnly stands in for IModel and
 * answers only the Tools getter, so each group's Register method fills that list, and Call then
 * runs a tool the way the model loop does. Each test gets a fresh temporary folder as
 * FileTools.Root, so path resolution and file writes stay inside it, and the folder is removed on
 * Dispose. Changing tools go through ConfirmAsync, which stays pending until the call is approved
 * or declined, and only then is Execute run.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using BrateNex.Tests.Core;
using Excel = Microsoft.Office.Interop.Excel;
using Word = Microsoft.Office.Interop.Word;

namespace BrateNex.Tests.Tools;

/// <summary>A model that only holds tools: the groups' Register methods add to Tools and nothing else is asked.</summary>
public class ToolsOnly : DispatchProxy
{
    /// <summary>
    /// The same list is returned on every get_Tools call, so additions made by a Register method
    /// are seen by later reads.
    /// </summary>
    private readonly List<GemmaTool> tools = [];

    /// <summary>
    /// DispatchProxy.Create builds a runtime type implementing IModel whose every member call is
    /// routed to Invoke.
    /// </summary>
    public static IModel Create() => DispatchProxy.Create<IModel, ToolsOnly>();

    /// <summary>
    /// Property getters arrive as methods named get_X, and any other member throws
    /// NotSupportedException, so a group that needs more than Tools fails the test loudly.
    /// </summary>
    protected override object? Invoke(MethodInfo? method, object?[]? args) =>
        method!.Name == "get_Tools" ? tools : throw new NotSupportedException(method.Name);
}

/// <summary>The model's tool groups, called as the model calls them: approval first, then the handler.</summary>
public class ToolTests : IDisposable
{
    private readonly TempFolder folder = new();

    /// <summary>
    /// FileTools.Root is assigned here so that every path a tool resolves during this test lands
    /// under this test's own folder.
    /// </summary>
    public ToolTests() => FileTools.Root = folder.Path;

    public void Dispose() => folder.Dispose();

    /// <summary>
    /// Each action registers one group into the same proxy; for example, Model(FileTools.Register)
    /// holds just the file tools.
    /// </summary>
    internal static IModel Model(params Action<IModel>[] groups)
    {
        var model = ToolsOnly.Create();
        foreach (var register in groups) register(model);
        return model;
    }

    /// <summary>Runs one call the way the model's loop does: a changing tool waits for the answer and runs only
    /// when approved.</summary>
    internal static async Task<string> Call(IModel model, string name, JsonObject arguments, bool approve = true)
    {
        // Single throws if the name is missing or registered twice.
        var tool = model.Tools.Single(each => each.Name == name);
        var call = new GemmaToolCall(name, arguments);
        // ConfirmAsync is started before any decision, and for a tool with a Confirm hook the task
        // must still be pending while the call shows its Approval.
        var answer = tool.ConfirmAsync(call);
        if (tool.Confirm != null)
        {
            Assert.False(answer.IsCompleted);
            Assert.True(call.IsAwaitingApproval);
            Assert.NotNull(call.Approval);
            // Approve or Decline completes the pending task with true or false.
            if (approve) call.Approve();
            else call.Decline();
        }
        // A declined call is never executed, and "declined" is returned in place of a result;
        // tools without Confirm go straight on to Execute.
        return await answer ? tool.Execute(call) : "declined";
    }

    [Fact]
    public async Task CalculatorEvaluatesTheModelsExpression()
    {
        // The built-in tools as the window registers them; register_tools hands them back and leaves Tools empty.
        var model = Model(target => target.Tools.AddRange(((List<(GemmaTool tool, Func<Session, bool> enabled)>)typeof(MainWindow)
            .GetMethod("register_tools", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [target])!).Select(entry => entry.tool)));
        // 17 × 23 = 391, plus 4 gives 395.
        Assert.Equal("395", await Call(model, "calculate", new() { ["expression"] = "(17 * 23) + 4" }));
    }

    [Fact]
    public void CalculatorGrammarAndErrors()
    {
        // Here -2^2 is read as (-2)^2 = 4, while powers associate to the right: 2^3^2 = 2^9 = 512.
        Assert.Equal("4", Calculator.Evaluate("-2^2"));
        Assert.Equal("512", Calculator.Evaluate("2^3^2"));
        // A comma works as a decimal point, so 1,5 × 2 = 3.
        Assert.Equal("3", Calculator.Evaluate("1,5*2"));
        // 0.1 × 30 must print as 3, not with floating-point residue.
        Assert.Equal("3", Calculator.Evaluate("0.1*30"));
        // Subtraction associates to the left, (5 - 2) - 1 = 2, and exponent notation with trailing
        // spaces is accepted.
        Assert.Equal("2", Calculator.Evaluate("5-2-1"));
        Assert.Equal("1500", Calculator.Evaluate("1.5e3 "));
        // %, × and ÷ are operators: 7 % 3 = 1, then × 1 ÷ 1 keeps 1; a letter x is rejected below.
        Assert.Equal("1", Calculator.Evaluate("7 % 3 × 1 ÷ 1"));
        // Division by zero throws ArithmeticException, while a cut-off exponent, an unclosed
        // bracket, a dangling operator or an unknown symbol throws FormatException.
        Assert.Throws<ArithmeticException>(() => Calculator.Evaluate("1/0"));
        Assert.Throws<FormatException>(() => Calculator.Evaluate("2e"));
        Assert.Throws<FormatException>(() => Calculator.Evaluate("(1+2"));
        Assert.Throws<FormatException>(() => Calculator.Evaluate("2+"));
        Assert.Throws<FormatException>(() => Calculator.Evaluate("2 x 3"));
    }

    [Fact]
    public async Task PlanIsMadeCheckedOffAndReported()
    {
        List<GemmaPlanStep> seen = [];
        // The callback gets the steps after each change, and seen keeps a copy of the latest list.
        var plan = new GemmaPlan(steps => seen = [.. steps]);
        var model = Model(target => target.Tools.AddRange(plan.Tools));
        // The steps arrive as numbered lines in one string.
        Assert.Contains("Start with step 1", await Call(model, "make_plan", new() { ["steps"] = "1. Read the file\n2. Answer" }));
        // A step is completed with a proof, which is shown in the checklist and kept on the step;
        // the open step's Proof stays null.
        Assert.Contains("1. [x] Read the file (read 3 lines)", await Call(model, "complete_step", new() { ["number"] = "1", ["proof"] = "read 3 lines" }));
        Assert.Equal("read 3 lines", seen[0].Proof);
        Assert.Null(seen[1].Proof);
        Assert.Contains("Checklist 1/2 done, only the last step is open: Answer", plan.Report(null, 0));
        // An out-of-range step number comes back as error text rather than an exception.
        Assert.Contains("Error: the step number", await Call(model, "complete_step", new() { ["number"] = "3", ["proof"] = "done" }));
    }

    [Fact]
    public async Task FilesAreListedReadAndWrittenUnderTheUsersFolder()
    {
        // The folder on disk is "Documents" while the tools ask for "documents", so these calls
        // pass only if names match regardless of case.
        Directory.CreateDirectory(folder["Documents"]);
        File.WriteAllText(folder["Documents/notes.txt"], "first\nsecond\n");
        var model = Model(FileTools.Register);
        Assert.Contains("- notes.txt (", await Call(model, "list_files", new() { ["path"] = "documents" }));
        // The expected text shows line numbers right-aligned in a four-character column before " |
        // ".
        Assert.Contains("   2 | second", await Call(model, "read_file", new() { ["path"] = "documents/notes.txt" }));
        // The missing plan subfolder is created along with the file, and a new file is reported as
        // "Created".
        Assert.StartsWith("Created", await Call(model, "write_file", new() { ["path"] = "documents/plan/todo.md", ["content"] = "- buy milk" }));
        Assert.Equal("- buy milk", File.ReadAllText(folder["Documents/plan/todo.md"]));
        // A path climbing out of the root reaches the model as an error result.
        Assert.Contains("Error: ", await Call(model, "read_file", new() { ["path"] = "../outside.txt" }));
    }

    [Fact]
    public async Task ChangingToolWaitsForApprovalAndRunsOnlyAfterApprove()
    {
        File.WriteAllText(folder["a.txt"], "old");
        var tool = Model(FileTools.Register).Tools.Single(each => each.Name == "write_file");
        var declined = new GemmaToolCall("write_file", new() { ["path"] = "a.txt", ["content"] = "new" });
        var answer = tool.ConfirmAsync(declined);
        // The delay gives a task that completed wrongly time to do so, which makes the pending
        // check meaningful.
        await Task.Delay(50);
        Assert.False(answer.IsCompleted);
        // GemmaApproval is compared by value: the title, the resolved full path, the old content
        // and the new content.
        Assert.Equal(new GemmaApproval("Přepsat soubor", folder["a.txt"], "old", "new"), declined.Approval);
        declined.Decline();
        // Declining completes the task with false, clears the waiting flag and leaves the file
        // untouched.
        Assert.False(await answer);
        Assert.False(declined.IsAwaitingApproval);
        Assert.Equal("old", File.ReadAllText(folder["a.txt"]));

        var approved = new GemmaToolCall("write_file", new() { ["path"] = "a.txt", ["content"] = "new" });
        answer = tool.ConfirmAsync(approved);
        approved.Approve();
        Assert.True(await answer);
        tool.Execute(approved);
        Assert.Equal("new", File.ReadAllText(folder["a.txt"]));

        // A path outside the user's folder is refused without a question, as the result the model reads.
        var outside = new GemmaToolCall("write_file", new() { ["path"] = "../outside-home.txt", ["content"] = "new" });
        // No question is asked for this path: confirmation completes with true, Execute returns
        // the error text, and no file is created.
        Assert.True(await tool.ConfirmAsync(outside));
        Assert.StartsWith("Error: ../outside-home.txt is outside the user's folder", tool.Execute(outside));
        Assert.False(File.Exists(folder["../outside-home.txt"]));
    }

    [Fact]
    public void PathResolutionStaysInTheUsersFolder()
    {
        Directory.CreateDirectory(folder["Documents"]);
        // A relative path is placed under the root and matched to the existing Documents folder
        // regardless of case.
        Assert.Equal(folder["Documents/report.xlsx"], FileTools.Resolve("documents/report.xlsx"));
        // A leading ~ and backslashes are accepted; the existing folder takes its case on disk,
        // while the new parts are kept as typed.
        Assert.Equal(folder["Documents/new/x.txt"], FileTools.Resolve(@"~\DOCUMENTS\new\x.txt"));
        // An absolute path inside the root comes back unchanged, and an empty path means the root
        // itself.
        Assert.Equal(folder["Documents"], FileTools.Resolve(folder["Documents"]));
        Assert.Equal(folder.Path, FileTools.Resolve(""));
        // ".." segments are applied first: staying inside is allowed, and leaving by any route
        // throws UnauthorizedAccessException.
        Assert.Equal(folder["a.txt"], FileTools.Resolve("documents/../a.txt"));
        Assert.Throws<UnauthorizedAccessException>(() => FileTools.Resolve("../a.txt"));
        Assert.Throws<UnauthorizedAccessException>(() => FileTools.Resolve("documents/../../a.txt"));
        Assert.Throws<UnauthorizedAccessException>(() => FileTools.Resolve("/etc/passwd"));
        // A sibling folder whose path merely begins with the root's path is outside too, so a
        // plain string prefix test would not pass.
        Assert.Throws<UnauthorizedAccessException>(() => FileTools.Resolve(folder.Path + "-other/a.txt"));
    }

    [Fact]
    public async Task WebPageIsReadAsText()
    {
        // A TcpListener on port 0 finds a free port, which is released and given to HttpListener,
        // whose prefixes need an explicit port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var server = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        server.Start();
        // The server answers exactly one request and is not awaited; the tool call below is what
        // sends that request.
        _ = Task.Run(async () =>
        {
            var context = await server.GetContextAsync();
            // The page holds a title, a style block, a heading, a paragraph with an &nbsp; entity
            // and a script.
            var page = Encoding.UTF8.GetBytes("<html><head><title>Ceník</title><style>p{}</style></head><body><h1>Ovoce</h1><p>Jablko 12,5&nbsp;Kč</p><script>alert(1)</script></body></html>");
            context.Response.ContentType = "text/html; charset=utf-8";
            await context.Response.OutputStream.WriteAsync(page);
            context.Response.Close();
        });
        var text = await Call(Model(WebTools.Register), "read_web_page", new() { ["url"] = $"http://127.0.0.1:{port}/cenik" });
        Assert.Contains("title: Ceník", text);
        // The heading and paragraph come out on separate lines with the entity decoded, and the
        // script's content is dropped.
        Assert.Contains("Ovoce\nJablko 12,5 Kč", text);
        Assert.DoesNotContain("alert", text);
        // Only web addresses are fetched; a file URL gets an explanatory result instead.
        Assert.Contains("is not a web address", await Call(Model(WebTools.Register), "read_web_page", new() { ["url"] = "file:///etc/passwd" }));
    }

    [Fact]
    public async Task ExcelWorkbookIsCreatedWrittenSavedAndRead()
    {
        var model = Model(ExcelTools.Register);
        // Rows are separated by a backslash followed by n, and cells by " | "; a value starting
        // with = is a formula.
        var wrote = await Call(model, "write_excel", new() { ["path"] = "documents/report.xlsx", ["values"] = "Name | Price\\nApple | 12,5\\nPear | 7\\nTotal | =SUM(B2:B3)" });
        // With no sheet given, the new workbook's first sheet List1 takes the 4 × 2 block from A1
        // to B4.
        Assert.Equal("Wrote 4 rows and 2 columns into report.xlsx, sheet List1, cells A1:B4.", wrote);
        Assert.True(File.Exists(folder["documents/report.xlsx"]));
        // A file that does not exist is not reported as locked.
        Assert.False(OfficeApps.Locked(folder["documents/missing.xlsx"]));
        // The workbook now exists, so it is opened, changed and saved.
        await Call(model, "write_excel", new() { ["path"] = "documents/report.xlsx", ["values"] = "Stock\n3", ["cell"] = "c1", ["sheet"] = "Sklad" });
        var read = await Call(model, "read_excel", new() { ["path"] = "documents/report.xlsx" });
        Assert.Contains("Workbook report.xlsx, sheets: List1 (A1:B4), Sklad (C1:C2).", read);
        // The formula is read back as its value: 12,5 was stored as a number, and 12.5 + 7 = 19.5.
        Assert.Contains("  4 | Total | 19.5", read);
        // The sheet name is matched regardless of case.
        Assert.Contains("  2 | 3", await Call(model, "read_excel", new() { ["path"] = "documents/report.xlsx", ["sheet"] = "sklad", ["range"] = "C1:C2" }));

        // The user opens it in Excel, on Sklad, the sheet added last: a write without a sheet goes to that active sheet.
        var excel = new Excel.Application { Visible = true };
        try
        {
            excel.Workbooks.Open(FileTools.Resolve("documents/report.xlsx"));
            Assert.StartsWith("Wrote 1 rows and 1 columns into report.xlsx, sheet Sklad, cells C3:C3", await Call(model, "write_excel", new() { ["path"] = "documents/report.xlsx", ["values"] = "4", ["cell"] = "C3" }));
        }
        finally
        {
            // Quit runs even when an assertion fails, so the Excel instance started by the test is
            // closed.
            excel.Quit();
        }
    }

    [Fact]
    public async Task WordDocumentsAreListedOpenedReadWrittenAndSaved()
    {
        var model = Model(WordTools.Register);
        // Before Word is running, listing says so instead of failing.
        Assert.Contains("not running", await Call(model, "open_word_documents", []));
        // The user's Word, with a new document in it.
        var word = new Word.Application { Visible = true };
        try
        {
            word.Documents.Add();
            // A new, unsaved document is addressed by its window name.
            Assert.Contains("- Dokument1 (new document, not saved to a file yet), the active window", await Call(model, "open_word_documents", []));
            // The content uses Markdown-like marks: a heading, a paragraph, a bullet and numbered
            // items; read_word returns the same notation, one paragraph per line.
            Assert.Contains("in Dokument1, directly in the document", await Call(model, "write_word", new() { ["path"] = "Dokument1", ["content"] = "# Nabídka\\nCena je 100 Kč.\\n- rychle\\n1. první\\n2. druhý" }));
            Assert.Contains("# Nabídka\nCena je 100 Kč.\n- rychle\n1. první\n2. druhý", await Call(model, "read_word", new() { ["path"] = "active" }));

            // A file that does not exist yet is created, and the heading plus the sentence make 2
            // paragraphs.
            Assert.Equal("Created the document with 2 paragraphs in smlouva.docx.", await Call(model, "write_word", new() { ["path"] = "documents/smlouva.docx", ["content"] = "## Smlouva\nStrana Novák platí 100 Kč." }));
            // Append mode adds the text as a new last paragraph.
            await Call(model, "write_word", new() { ["path"] = "documents/smlouva.docx", ["content"] = "Podpis", ["mode"] = "append" });
            Assert.Equal("Replaced 1 occurrence of 'Novák' in smlouva.docx.", await Call(model, "replace_in_word", new() { ["path"] = "documents/smlouva.docx", ["find"] = "Novák", ["replace"] = "Dvořák" }));
            Assert.EndsWith("## Smlouva\nStrana Dvořák platí 100 Kč.\nPodpis", await Call(model, "read_word", new() { ["path"] = "documents/smlouva.docx" }));
        }
        finally
        {
            // Word is only hidden here, not quit.
            word.Visible = false;
        }
    }

    [Fact]
    public async Task OutlookMailIsListedSearchedAndRead()
    {
        // OUTLOOK_STORE points the Outlook tools at a folder of .eml files, with one subfolder per
        // mail folder.
        Environment.SetEnvironmentVariable("OUTLOOK_STORE", folder["mail"]);
        Directory.CreateDirectory(folder["mail/Inbox"]);
        // Mail delivered into the stand-in's inbox: an unread, important invoice with a PDF, and a read note.
        File.WriteAllText(folder["mail/Inbox/1.eml"], $"""
            From: Petr Novák <petr@firma.cz>
            To: Jana <jana@firma.cz>
            Subject: Faktura listopad
            Date: {DateTimeOffset.Now.AddDays(-3):r}
            Importance: high
            MIME-Version: 1.0
            Content-Type: multipart/mixed; boundary="b"

            --b
            Content-Type: text/plain; charset=utf-8

            Posílám fakturu za listopad.
            > citace
            -----Original Message-----
            starší zpráva
            --b
            Content-Type: application/pdf
            Content-Disposition: attachment; filename="faktura.pdf"
            Content-Transfer-Encoding: base64

            JVBERi0xLjQK
            --b--
            """);
        // Status RO marks this mail as read; the first mail has no status, so it counts as the
        // unread one, and Importance high makes it IMPORTANT.
        File.WriteAllText(folder["mail/Inbox/2.eml"], $"From: eva@firma.cz\nTo: jana@firma.cz\nSubject: Oběd\nDate: {DateTimeOffset.Now:r}\nStatus: RO\n\nV poledne?\n");
        var model = Model(OutlookTools.Register);

        var all = await Call(model, "list_emails", []);
        Assert.Contains("Folder inbox: 2 emails, 1 unread.", all);
        // Mail is listed newest first: this one is dated now, the other three days earlier.
        Assert.True(all.IndexOf("Subject: Oběd") < all.IndexOf("Subject: Faktura listopad"));
        // Both filters apply together: unread only, and a sender matched by part of the address.
        var unread = await Call(model, "list_emails", new() { ["unread_only"] = true, ["sender"] = "petr" });
        Assert.Contains("From: Petr Novák <petr@firma.cz> | Subject: Faktura listopad | UNREAD | IMPORTANT | 1 attachment", unread);
        Assert.DoesNotContain("Oběd", unread);
        // The word "fakturu" occurs only in the body, so search looks beyond the subject.
        var found = await Call(model, "search_emails", new() { ["query"] = "fakturu listopad" });
        Assert.Contains("Faktura listopad", found);
        Assert.Contains("No emails contain", await Call(model, "search_emails", new() { ["query"] = "dovolená" }));

        // The id is cut out between '#' and the first " |" of the result.
        var id = found[(found.IndexOf('#') + 1)..found.IndexOf(" |")];
        var mail = await Call(model, "read_email", new() { ["id"] = int.Parse(id) });
        // The size given is that of the decoded attachment, not of its base64 text.
        Assert.Contains("Attachments: faktura.pdf (9 B)", mail);
        // The quoted line and everything from the original-message marker onward are replaced by a
        // note.
        Assert.Contains("Posílám fakturu za listopad.\n\n(Older quoted messages", mail);
        // An unknown id is answered with text rather than an exception.
        Assert.Contains("There is no email with id 99", await Call(model, "read_email", new() { ["id"] = 99 }));
    }
}
