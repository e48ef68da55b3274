/*
 * Exposes three model tools that list, search and read the user's Outlook mail through Outlook's
 * own COM objects. Each tool handler runs on its own STA background thread through run, which
 * turns any exception into a reply string. list and search open a default folder, turn the
 * arguments into DASL clauses for Items.Restrict, and read newest first in collect; describe then
 * formats the results. describe numbers each mail through remember, which keeps the shared known
 * list under gate, so read_email only finds ids that an earlier list or search handed out. body_of
 * keeps only the newest message of a thread and caps its length.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Outlook;
using Exception = System.Exception;
using Thread = System.Threading.Thread;

namespace BrateNex;

/// <summary>
/// Lets the model read the user's Outlook mail. Everything goes through the Outlook
/// process itself, a running profile or one that just logs in, so no password or token
/// is stored. Text is cut down before it reaches the model, never a whole mail thread
/// and no HTML.
///
/// Nothing is deleted, sent or moved.
/// </summary>
public static partial class OutlookTools
{
    private const int default_count = 10;
    private const int max_count = 20;
    /// <summary>
    /// A preview is cut to this many characters, then gets an ellipsis.
    /// </summary>
    private const int preview_length = 160;
    /// <summary>
    /// A read body longer than this is cut and gets a note saying so.
    /// </summary>
    private const int body_length = 4000;
    /// <summary>
    /// known is read by read and grown by remember, which may run on different tool threads at
    /// once, so both lock on this.
    /// </summary>
    private static readonly object gate = new();
    // Short ids handed to the model, each one maps to an Outlook entry id and store id.
    private static readonly List<(string entry, string store)> known = new();

    /// <summary>
    /// Keys are lower case because open lowercases the requested name before looking it up; any
    /// other name falls back to inbox.
    /// </summary>
    private static readonly Dictionary<string, OlDefaultFolders> folders = new()
    {
        ["inbox"] = OlDefaultFolders.olFolderInbox,
        ["sent"] = OlDefaultFolders.olFolderSentMail,
        ["drafts"] = OlDefaultFolders.olFolderDrafts,
        ["deleted"] = OlDefaultFolders.olFolderDeletedItems,
        ["junk"] = OlDefaultFolders.olFolderJunk,
        ["outbox"] = OlDefaultFolders.olFolderOutbox,
    };

    /// <summary>
    /// These divider lines end the body in body_of, but only after some text has been kept; they
    /// are matched at the start of the trimmed line, case sensitively.
    /// </summary>
    private static readonly string[] quote_markers =
    {
        "-----Original Message-----",
        "-----Původní zpráva-----",
        "________________________________",
    };

    public static void Register(IModel model)
    {
        model.Tools.Add(new GemmaTool("list_emails", "Lists the user's newest Outlook emails, newest first, with sender, subject, date, unread flag and a short preview. Use it for questions like 'what new emails do I have', 'any unread mail', 'emails from today' or 'emails from Petr'. Every email has an id that read_email accepts.") { DisplayName = "Pošta" }
            .Parameter("folder", "string", "Folder: inbox (default), sent, drafts, deleted, junk or outbox.", false)
            .Parameter("count", "integer", $"How many emails to return, 1 to {max_count}. Default {default_count}.", false)
            .Parameter("unread_only", "boolean", "true to return only unread emails.", false)
            .Parameter("sender", "string", "Only emails whose sender name or address contains this text.", false)
            .Parameter("days", "integer", "Only emails received in the last N days. 1 means today and yesterday.", false)
            .HandleAsync(arguments => run(() => list(arguments))));

        model.Tools.Add(new GemmaTool("search_emails", "Searches the user's Outlook emails for words in the subject, body or sender name, newest first. Use it when the user asks about a topic, project, invoice, order, company or person. Every result has an id that read_email accepts.") { DisplayName = "Hledání v poště" }
            .Parameter("query", "string", "One to three key words to look for, for example 'faktura listopad'. Every word must appear.", true)
            .Parameter("folder", "string", "Folder: inbox (default), sent, drafts, deleted, junk or outbox.", false)
            .Parameter("count", "integer", $"How many emails to return, 1 to {max_count}. Default {default_count}.", false)
            .HandleAsync(arguments => run(() => search(arguments))));

        model.Tools.Add(new GemmaTool("read_email", "Returns the full text of one email: sender, recipients, date, subject, attachments and body. Call it with an id from list_emails or search_emails when the user wants details, a summary or the content of an email.") { DisplayName = "Čtení e-mailu" }
            .Parameter("id", "integer", "The email id, for example 3.", true)
            .HandleAsync(arguments => run(() => read(arguments))));
    }

    /// <summary>
    /// Outlook is a COM object and wants to be created on an STA thread, outside the
    /// UI thread. The first call brings Outlook up, which may take a few seconds and
    /// can pop its sign in window.
    /// </summary>
    private static Task<object> run(Func<string> work)
    {
        // Both branches below call SetResult once, so the task always ends with a string; there is
        // no timeout, so it completes only when work returns or throws.
        var done = new TaskCompletionSource<object>();
        var thread = new Thread(() =>
        {
            try
            {
                done.SetResult(work());
            }
            catch (Exception error)
            {
                done.SetResult("Outlook is not available: " + error.Message);
            }
        });
        // The apartment state must be set before Start, and only Windows supports it.
        if (OperatingSystem.IsWindows()) thread.SetApartmentState(ApartmentState.STA);
        // A background thread does not keep the process alive if an Outlook call never returns.
        thread.IsBackground = true;
        thread.Start();
        return done.Task;
    }

    private static string list(JsonObject arguments)
    {
        var (session, folder, name) = open(text(arguments, "folder"));
        var unread = flag(arguments, "unread_only");
        var sender = text(arguments, "sender");
        // Clamped to 0 through 3650; a missing or unparsable value gives 0, which means no date
        // limit.
        var days = number(arguments, "days", 0, 0, 3650);
        // Clamped to 1 through 20, for example "50" gives 20, "0" gives 1, and "abc" gives the
        // default 10.
        var count = number(arguments, "count", default_count, 1, max_count);

        var filters = new List<string>();
        // The DASL read property is 0 for unread items.
        if (unread) filters.Add("\"urn:schemas:httpmail:read\" = 0");
        if (sender.Length > 0) filters.Add(any_field(sender, "fromname", "fromemail"));
        // The cutoff is midnight N days back, so days 1 keeps yesterday and today, as the tool
        // description promises.
        var cutoff = days > 0 ? DateTime.Today.AddDays(-days) : DateTime.MinValue;

        var mails = collect(folder, filters, count, cutoff);
        var header = new StringBuilder();
        // These counts are for the whole folder, not for the filtered result.
        header.Append($"Folder {name}: {folder.Items.Count} emails, {folder.UnReadItemCount} unread.");
        if (unread) header.Append(" Filter: unread only.");
        if (sender.Length > 0) header.Append($" Filter: sender contains '{sender}'.");
        if (days > 0) header.Append($" Filter: received since {cutoff:yyyy-MM-dd}.");
        return describe(session, header.ToString(), mails, name, "No emails match.");
    }

    private static string search(JsonObject arguments)
    {
        var query = text(arguments, "query");
        // An empty query returns before Outlook is touched.
        if (query.Length == 0) return "The query is empty. Ask the user what to look for.";

        var (session, folder, name) = open(text(arguments, "folder"));
        var count = number(arguments, "count", default_count, 1, max_count);
        // At most three words are used, each becoming its own OR group over four fields; collect
        // joins the groups with AND, so each word must appear in at least one field.
        var words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Take(3)
            .Select(word => any_field(word, "subject", "textdescription", "fromname", "fromemail"))
            .ToList();

        // MinValue means no date limit, so only count stops the walk.
        var mails = collect(folder, words, count, DateTime.MinValue);
        return describe(session, $"Search for '{query}' in {name}.", mails, name,
            "No emails contain these words. Try fewer or different words.");
    }

    [UnconditionalSuppressMessage("Trimming", "IL2072", Justification = "Outlook.Application is a COM class created by the COM runtime, no trimmed members are needed.")]
    private static string read(JsonObject arguments)
    {
        // A missing or unparsable id gives 0, which fails the range check below.
        var index = number(arguments, "id", 0, 0, int.MaxValue);
        (string entry, string store) id;
        lock (gate)
        {
            if (index < 1 || index > known.Count) return $"There is no email with id {index}. Call list_emails or search_emails first.";
            // Ids start at 1, so id 1 is known[0].
            id = known[index - 1];
        }

        var session = new Application().GetNamespace("MAPI");
        var found = session.GetItemFromID(id.entry, id.store);
        // The item may have been deleted, or may not be a mail item.
        if (found is not MailItem mail) return $"Email {index} no longer exists.";

        var builder = new StringBuilder();
        builder.AppendLine($"Email #{index}");
        builder.AppendLine($"From: {sender_of(mail)}");
        builder.AppendLine($"To: {clean_line(mail.To)}");
        if (!string.IsNullOrWhiteSpace(mail.CC)) builder.AppendLine($"Cc: {clean_line(mail.CC)}");
        builder.AppendLine($"Date: {when(mail.ReceivedTime)}");
        builder.AppendLine($"Subject: {subject_of(mail)}");
        builder.AppendLine($"Status: {(mail.UnRead ? "unread" : "read")}{(mail.Importance == OlImportance.olImportanceHigh ? ", high importance" : "")}");

        // The Attachments collection starts at 1, hence Range(1, Count); embedded OLE objects are
        // left out of the list.
        var attachments = Enumerable.Range(1, mail.Attachments.Count)
            .Select(position => mail.Attachments[position])
            .Where(attachment => attachment.Type != OlAttachmentType.olOLE)
            .Select(attachment => attachment.FileName + " (" + size(attachment.Size) + ")")
            .ToList();
        if (attachments.Count > 0) builder.AppendLine($"Attachments: {string.Join(", ", attachments)}");

        var (body, clipped) = body_of(mail.Body ?? "");
        builder.AppendLine();
        builder.AppendLine(body.Length == 0 ? "(empty body)" : body);
        // clipped is true only when a reply divider cut the body, not when the length cap did.
        if (clipped) builder.AppendLine().Append("(Older quoted messages below this email were left out.)");
        return builder.ToString().TrimEnd();
    }

    [UnconditionalSuppressMessage("Trimming", "IL2072", Justification = "Outlook.Application is a COM class created by the COM runtime, no trimmed members are needed.")]
    private static (NameSpace session, MAPIFolder folder, string name) open(string requested)
    {
        // For example "Sent" becomes "sent"; an unknown or empty name becomes inbox.
        var name = requested.ToLowerInvariant();
        if (!folders.ContainsKey(name)) name = "inbox";
        var session = new Application().GetNamespace("MAPI");
        return (session, session.GetDefaultFolder(folders[name]), name);
    }

    /// <summary>
    /// Outlook filters with Items.Restrict, then the items are sorted newest first and
    /// read until the count is reached or the cutoff date is passed.
    /// </summary>
    private static List<MailItem> collect(MAPIFolder folder, List<string> filters, int count, DateTime cutoff)
    {
        // Each clause is wrapped in parentheses because any_field returns OR lists, and the @SQL=
        // prefix marks the string as a DASL query; with no filters the folder is read
        // unrestricted.
        var items = filters.Count > 0
            ? folder.Items.Restrict("@SQL=" + string.Join(" AND ", filters.Select(filter => "(" + filter + ")")))
            : folder.Items;
        // Sorting newest first is what lets the cutoff check below stop the walk.
        items.Sort("[ReceivedTime]", Descending: true);

        var mails = new List<MailItem>();
        for (var index = 1; index <= items.Count && mails.Count < count; index++)
        {
            // Items that are not mail, such as meeting requests, are skipped and do not count
            // toward count.
            if (items[index] is not MailItem mail) continue;
            // Since items are newest first, the first one older than the cutoff means all the rest
            // are older too.
            if (mail.ReceivedTime < cutoff) break;
            mails.Add(mail);
        }
        return mails;
    }

    private static string describe(NameSpace session, string header, List<MailItem> mails, string folder, string empty)
    {
        var builder = new StringBuilder(header);
        // With no results the empty message follows the header after a space.
        if (mails.Count == 0) return builder.Append(' ').Append(empty).ToString();

        builder.Append($" Showing {mails.Count}, newest first.");
        // In these folders the user is the sender, so the recipient is shown instead.
        var sent = folder == "sent" || folder == "drafts" || folder == "outbox";
        foreach (var mail in mails)
        {
            var parts = new List<string>
            {
                when(mail.ReceivedTime),
                (sent ? "To: " + clean_line(mail.To) : "From: " + sender_of(mail)),
                "Subject: " + subject_of(mail),
            };
            if (mail.UnRead) parts.Add("UNREAD");
            if (mail.Importance == OlImportance.olImportanceHigh) parts.Add("IMPORTANT");
            if (mail.Attachments.Count > 0) parts.Add(mail.Attachments.Count == 1 ? "1 attachment" : $"{mail.Attachments.Count} attachments");

            builder.AppendLine().AppendLine();
            // remember gives the same number to a mail seen in an earlier call, so ids stay stable
            // across calls.
            builder.Append($"#{remember(mail)} | {string.Join(" | ", parts)}");

            var preview = preview_of(mail.Body ?? "");
            if (preview.Length > 0) builder.AppendLine().Append($"   {preview}");
        }
        builder.AppendLine().AppendLine().Append("Use read_email with an id to get the full text.");
        return builder.ToString();
    }

    private static int remember(MailItem mail)
    {
        // Outlook needs both the entry id and the store id of the item's folder to fetch the item
        // again in read.
        var id = (mail.EntryID!, ((MAPIFolder)mail.Parent).StoreID!);
        lock (gate)
        {
            // Tuples compare by value, so a mail already known gets its old position back.
            var position = known.IndexOf(id);
            if (position >= 0) return position + 1;
            known.Add(id);
            // A new entry's id is the new count, for example the third mail remembered gets 3.
            return known.Count;
        }
    }

    private static string sender_of(MailItem mail)
    {
        var address = mail.SenderEmailAddress ?? "";
        // An Exchange sender's address is an internal path, so its primary SMTP address is looked
        // up; if that fails, the original address is kept.
        if (mail.SenderEmailType == "EX") try { address = mail.Sender?.GetExchangeUser()?.PrimarySmtpAddress ?? address; } catch { }
        var name = clean_line(mail.SenderName);
        // Only the name is shown when there is no address, the address is still an internal path
        // starting with '/', or it just repeats the name.
        if (address.Length == 0 || address.StartsWith('/') || string.Equals(name, address, StringComparison.OrdinalIgnoreCase)) return name;
        return name.Length == 0 ? address : name + " <" + address + ">";
    }

    private static string subject_of(MailItem mail) => string.IsNullOrWhiteSpace(mail.Subject) ? "(no subject)" : clean_line(mail.Subject);

    private static string when(DateTime time)
    {
        // Whole calendar days between the dates pick the label: 0 is today, 1 is yesterday, and
        // anything else, a future date included, gives the invariant short weekday such as "Mon".
        var label = (DateTime.Today - time.Date).Days switch { 0 => "today", 1 => "yesterday", _ => time.ToString("ddd", CultureInfo.InvariantCulture) };
        return time.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " (" + label + ")";
    }

    private static string preview_of(string body)
    {
        // The preview uses the same trimmed body as read, with all whitespace runs turned into
        // single spaces.
        var value = space_pattern().Replace(body_of(body).body, " ").Trim();
        return value.Length > preview_length ? value[..preview_length].TrimEnd() + "…" : value;
    }

    /// <summary>
    /// Lines quoted with &gt; are dropped and the body is cut at the first reply divider
    /// that follows some text, so only the newest message of a thread is kept.
    /// </summary>
    private static (string body, bool clipped) body_of(string source)
    {
        var clipped = false;
        var kept = new List<string>();
        // CRLF is replaced first, so that it turns into one line break rather than two.
        foreach (var raw in source.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            var line = raw.TrimEnd();
            var trimmed = line.TrimStart();
            // A divider only cuts once a line has been kept, so a mail whose first line is "From:
            // ..." is not emptied; dropped quoted lines do not count as kept.
            if (kept.Count > 0 && (quote_markers.Any(marker => trimmed.StartsWith(marker, StringComparison.Ordinal)) || reply_pattern().IsMatch(trimmed)))
            {
                clipped = true;
                break;
            }
            // Quoted lines are skipped without ending the loop, so text after them is still kept.
            if (!trimmed.StartsWith('>')) kept.Add(line);
        }
        // Runs of three or more line breaks become a single blank line.
        var value = blank_pattern().Replace(string.Join("\n", kept), "\n\n").Trim();
        if (value.Length > body_length) value = value[..body_length].TrimEnd() + "\n(The rest of the email was cut off.)";
        return (value, clipped);
    }

    private static string any_field(string value, params string[] fields)
    {
        // Doubled quotes keep an apostrophe inside a word, a % would act as a wildcard
        // and is dropped.
        var escaped = value.Replace("'", "''").Replace("%", "");
        // For example any_field("Petr", "fromname", "fromemail") gives two LIKE clauses joined
        // with OR, each with % on both sides.
        return string.Join(" OR ", fields.Select(field => $"\"urn:schemas:httpmail:{field}\" LIKE '%{escaped}%'"));
    }

    /// <summary>
    /// For example 500 gives "500 B", 2048 gives "2 kB" by integer division, and 1572864 gives "1.5
    /// MB".
    /// </summary>
    private static string size(int bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1048576 => $"{bytes / 1024} kB",
        _ => $"{bytes / 1048576.0:0.#} MB",
    };

    // Collapses the whitespace of a header field, which may be absent.
    private static string clean_line(string? value) => space_pattern().Replace(value ?? "", " ").Trim();
    /// <summary>
    /// A missing key gives an empty string; a JSON number such as 5 gives "5".
    /// </summary>
    private static string text(JsonObject arguments, string key) => arguments[key]?.ToString().Trim() ?? "";

    /// <summary>
    /// Matching is case insensitive, so "True" and "YES" count; anything else is false.
    /// </summary>
    private static bool flag(JsonObject arguments, string key) =>
        text(arguments, key).ToLowerInvariant() is "true" or "1" or "yes";

    private static int number(JsonObject arguments, string key, int fallback, int minimum, int maximum) =>
        int.TryParse(text(arguments, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? Math.Clamp(value, minimum, maximum)
            : fallback;

    // English and Czech reply headers that start a quoted older message.
    [GeneratedRegex(@"^(On .{4,120} wrote:|Dne .{4,120} napsal\(a\):|Dne .{4,120} napsal:|From: .+|Od: .+)$")]
    private static partial Regex reply_pattern();

    /// <summary>
    /// Used by body_of to collapse runs of blank lines.
    /// </summary>
    [GeneratedRegex(@"\n{3,}")]
    private static partial Regex blank_pattern();

    /// <summary>
    /// Used to fold any run of whitespace, line breaks included, into one space.
    /// </summary>
    [GeneratedRegex(@"\s+")]
    private static partial Regex space_pattern();
}
