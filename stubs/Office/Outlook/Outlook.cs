// Stand-in for Microsoft.Office.Interop.Outlook off Windows, where there is no Outlook and no COM. Only the members
// BrateNex's OutlookTools calls, doing the work for real on a mail store that is a folder of .eml files read by
// MimeKit: one subfolder for each default folder (Inbox, Sent Items, ...), a message is read when its Status header
// holds R (the mbox convention). Items.Restrict understands the DASL conditions the tools build. The store is the
// folder named by OUTLOOK_STORE, else Outlook under the user's local application data.
using System.Text.RegularExpressions;
using MimeKit;

namespace Microsoft.Office.Interop.Outlook;

public enum OlDefaultFolders
{
    olFolderDeletedItems = 3, olFolderOutbox = 4, olFolderSentMail = 5, olFolderInbox = 6, olFolderDrafts = 16, olFolderJunk = 23
}

public enum OlImportance { olImportanceHigh = 2 }

public enum OlAttachmentType { olByValue = 1, olOLE = 6 }

public class Application
{
    public NameSpace GetNamespace(string Type) => Type == "MAPI"
        ? new NameSpace(Environment.GetEnvironmentVariable("OUTLOOK_STORE") is { Length: > 0 } store ? Path.GetFullPath(store)
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Outlook"))
        : throw new ArgumentException("Only the MAPI namespace exists.");
}

public class NameSpace
{
    private static readonly Dictionary<OlDefaultFolders, string> names = new()
    {
        [OlDefaultFolders.olFolderInbox] = "Inbox",
        [OlDefaultFolders.olFolderSentMail] = "Sent Items",
        [OlDefaultFolders.olFolderDrafts] = "Drafts",
        [OlDefaultFolders.olFolderDeletedItems] = "Deleted Items",
        [OlDefaultFolders.olFolderJunk] = "Junk Email",
        [OlDefaultFolders.olFolderOutbox] = "Outbox",
    };

    private readonly string store;

    internal NameSpace(string store) => this.store = store;

    public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType) => new(store, names[FolderType]);

    /// <summary>The message under the entry id (its path in the store), or null once it is gone.</summary>
    public object? GetItemFromID(string EntryIDItem, object? EntryIDStore = null)
    {
        var root = EntryIDStore as string ?? store;
        var path = Path.GetFullPath(Path.Combine(root, EntryIDItem));
        // A path outside the store or a missing file gives null here, where Outlook's
        // GetItemFromID raises an error.
        if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(path)) return null;
        return new MailItem(new MAPIFolder(root, Path.GetRelativePath(root, Path.GetDirectoryName(path)!)), path);
    }
}

public class MAPIFolder
{
    private readonly string name;

    internal MAPIFolder(string store, string name)
    {
        StoreID = store;
        this.name = name;
    }

    public string StoreID { get; }

    public Items Items
    {
        get
        {
            var folder = Path.Combine(StoreID, name);
            return new Items(Directory.Exists(folder)
                ? Directory.EnumerateFiles(folder, "*.eml").Order(StringComparer.Ordinal).Select(path => new MailItem(this, path)).ToList()
                : []);
        }
    }

    public int UnReadItemCount => Items.mails.Count(mail => mail.UnRead);
}

public class Items
{
    internal readonly List<MailItem> mails;

    internal Items(List<MailItem> mails) => this.mails = mails;

    public int Count => mails.Count;
    public object this[int index] => mails[index - 1];

    public Items Restrict(string Filter)
    {
        // Outlook's Restrict also takes Jet filters such as [UnRead] = True; only @SQL= DASL is
        // read here.
        if (!Filter.StartsWith("@SQL=", StringComparison.Ordinal)) throw new ArgumentException("The stand-in understands @SQL= filters only.");
        var test = new Dasl(Filter[5..]).Parse();
        return new Items(mails.Where(test).ToList());
    }

    public void Sort(string Property, bool Descending = false)
    {
        // Outlook sorts by any item property; here any other property throws.
        if (Property != "[ReceivedTime]") throw new ArgumentException("The stand-in sorts by [ReceivedTime] only.");
        mails.Sort((one, other) => Descending ? other.ReceivedTime.CompareTo(one.ReceivedTime) : one.ReceivedTime.CompareTo(other.ReceivedTime));
    }
}

public class MailItem
{
    private readonly MimeMessage message;
    private readonly MAPIFolder folder;

    internal MailItem(MAPIFolder folder, string path)
    {
        this.folder = folder;
        message = MimeMessage.Load(path);
        EntryID = Path.GetRelativePath(folder.StoreID, path);
        // Uses the Date header, the time the sender set, where Outlook's ReceivedTime is when the
        // message was delivered; the file time is used only when the header is absent.
        ReceivedTime = message.Headers.Contains(HeaderId.Date) ? message.Date.LocalDateTime : File.GetLastWriteTime(path);
    }

    public string EntryID { get; }
    public object Parent => folder;
    public DateTime ReceivedTime { get; }
    public string Subject => message.Subject ?? "";
    public string To => names(message.To);
    public string CC => names(message.Cc);
    public bool UnRead => !(message.Headers["Status"] ?? "").Contains('R');
    public OlImportance Importance => (OlImportance)(int)message.Importance;
    public string Body => message.TextBody ?? Regex.Replace(message.HtmlBody ?? "", "<[^>]*>", "");
    public string SenderName => sender?.Name is { Length: > 0 } name ? name : SenderEmailAddress;
    public string SenderEmailAddress => sender?.Address ?? "";
    /// <summary>
    /// Always SMTP here, where Outlook gives EX for a sender inside Exchange.
    /// </summary>
    public string SenderEmailType => "SMTP";
    public AddressEntry Sender => new();
    public Attachments Attachments => new(message.Attachments.OfType<MimePart>().ToList());

    private MailboxAddress? sender => message.From.Mailboxes.FirstOrDefault();

    private static string names(InternetAddressList list) =>
        string.Join("; ", list.Mailboxes.Select(mailbox => mailbox.Name is { Length: > 0 } name ? name : mailbox.Address));
}

public class Attachments
{
    private readonly List<MimePart> parts;

    internal Attachments(List<MimePart> parts) => this.parts = parts;

    public int Count => parts.Count;
    public Attachment this[int index] => new(parts[index - 1]);
}

public class Attachment
{
    private readonly MimePart part;

    internal Attachment(MimePart part) => this.part = part;

    /// <summary>
    /// Always olByValue here, where Outlook also reports embedded items and OLE objects with their
    /// own types.
    /// </summary>
    public OlAttachmentType Type => OlAttachmentType.olByValue;
    public string FileName => part.FileName ?? "";

    public int Size
    {
        get
        {
            using var bytes = new MemoryStream();
            part.Content?.DecodeTo(bytes);
            return (int)bytes.Length;
        }
    }
}

/// <summary>A sender outside Exchange: no Exchange user behind it.</summary>
public class AddressEntry
{
    public ExchangeUser? GetExchangeUser() => null;
}

public class ExchangeUser
{
    public string PrimarySmtpAddress => "";
}

/// <summary>
/// DASL conditions: "urn:schemas:httpmail:name" = number, = 'text' or LIKE 'pattern' with % wildcards, joined by AND,
/// OR and parentheses (AND binds first). Text compares without regard to case, as in Outlook.
/// </summary>
internal sealed class Dasl
{
    private readonly List<string> tokens;
    private int next;

    public Dasl(string filter)
    {
        var matches = Regex.Matches(filter, @"\s*(""[^""]*""|'(?:[^']|'')*'|<>|[()=]|[A-Za-z]+|-?\d+)\s*");
        // The tokens must cover the whole filter, or something in it was not understood.
        if (string.Concat(matches.Select(match => match.Value)) != filter) throw new ArgumentException("The filter is not valid DASL: " + filter);
        tokens = matches.Select(match => match.Groups[1].Value).ToList();
    }

    public Func<MailItem, bool> Parse()
    {
        var test = any();
        if (next != tokens.Count) throw new ArgumentException("Unexpected " + tokens[next] + " in the filter.");
        return test;
    }

    private string take() => next < tokens.Count ? tokens[next++] : throw new ArgumentException("The filter ends too early.");

    private bool skip(string word)
    {
        if (next >= tokens.Count || !tokens[next].Equals(word, StringComparison.OrdinalIgnoreCase)) return false;
        next++;
        return true;
    }

    private Func<MailItem, bool> any()
    {
        var test = all();
        while (skip("OR")) { var (one, other) = (test, all()); test = mail => one(mail) || other(mail); }
        return test;
    }

    private Func<MailItem, bool> all()
    {
        var test = single();
        while (skip("AND")) { var (one, other) = (test, single()); test = mail => one(mail) && other(mail); }
        return test;
    }

    private Func<MailItem, bool> single()
    {
        if (skip("NOT")) { var inner = single(); return mail => !inner(mail); }
        if (skip("("))
        {
            var inner = any();
            if (!skip(")")) throw new ArgumentException("A parenthesis is not closed in the filter.");
            return inner;
        }
        var property = take();
        Func<MailItem, string> field = property.Trim('"') switch
        {
            "urn:schemas:httpmail:read" => mail => mail.UnRead ? "0" : "1",
            "urn:schemas:httpmail:subject" => mail => mail.Subject,
            "urn:schemas:httpmail:textdescription" => mail => mail.Body,
            "urn:schemas:httpmail:fromname" => mail => mail.SenderName,
            "urn:schemas:httpmail:fromemail" => mail => mail.SenderEmailAddress,
            _ => throw new ArgumentException("The stand-in does not know the property " + property + ".")
        };
        var operation = take().ToUpperInvariant();
        var raw = take();
        var value = raw.StartsWith('\'') ? raw[1..^1].Replace("''", "'") : raw;
        return operation switch
        {
            "=" => mail => string.Equals(field(mail), value, StringComparison.OrdinalIgnoreCase),
            "<>" => mail => !string.Equals(field(mail), value, StringComparison.OrdinalIgnoreCase),
            "LIKE" => like(field, value),
            _ => throw new ArgumentException("The stand-in does not know the operator " + operation + ".")
        };
    }

    private static Func<MailItem, bool> like(Func<MailItem, string> field, string pattern)
    {
        var regex = new Regex("^" + string.Join(".*", pattern.Split('%').Select(Regex.Escape)) + "$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
        return mail => regex.IsMatch(field(mail));
    }
}
