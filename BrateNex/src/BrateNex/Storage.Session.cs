using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrateNex;

/// <summary>The window's settings and its chat history, read at start and written as they change.</summary>
public static partial class Storage
{
    static string settings_path => Path.Combine(Folder, "settings.json");

    /// <summary>The conversations are the user's own record, sealed by the vault like the meeting notes.</summary>
    static string history_path => Path.Combine(Folder, "history.json");

    /// <summary>
    /// What the window saves when one of its stored_settings changes: the same values, with the active model kept
    /// as its id, which the window looks up again among the models it finds.
    /// </summary>
    static readonly string[] settings =
    [
        nameof(Session.Workers), nameof(Session.Review), nameof(Session.Thinking), nameof(Session.PreciseMemory),
        nameof(Session.Survivors), nameof(Session.ModelId), nameof(Session.UserName), nameof(Session.Style),
        nameof(Session.ToolWeb), nameof(Session.ToolFiles), nameof(Session.ToolOutlook), nameof(Session.ToolBasic),
        nameof(Session.ToolExcel), nameof(Session.ToolWord), nameof(Session.AgentMode), nameof(Session.UseAccelerator),
        nameof(Session.AgentVerify), nameof(Session.ServerEnabled), nameof(Session.ServerAddress),
        nameof(Session.ServerToken), nameof(Session.ServerManual),
    ];

    /// <summary>Settings that cannot be read leave the defaults; the next change writes them anew.</summary>
    public static void LoadSettings(Session session)
    {
        try
        {
            if (!File.Exists(settings_path) || JsonNode.Parse(File.ReadAllText(settings_path)) is not JsonObject stored)
                return;
            foreach (var name in settings)
                if (stored[name] is JsonNode value && typeof(Session).GetProperty(name) is { } property)
                    property.SetValue(session, value.Deserialize(property.PropertyType));
            foreach (var server in (stored[nameof(Session.McpServers)] as JsonArray)?.OfType<JsonObject>() ?? [])
                session.McpServers.Add(new McpServer
                {
                    Name = (string?)server["Name"] ?? "",
                    Url = (string?)server["Url"] ?? "",
                    User = (string?)server["User"] ?? "",
                    Password = (string?)server["Password"] ?? "",
                    Enabled = (bool?)server["Enabled"] ?? false,
                });
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException
            or InvalidOperationException or FormatException)
        {
        }
    }

    public static void SaveSettings(Session session)
    {
        var stored = new JsonObject();
        foreach (var name in settings)
        {
            var property = typeof(Session).GetProperty(name)!;
            stored[name] = JsonSerializer.SerializeToNode(property.GetValue(session), property.PropertyType);
        }
        // The servers' state (Status, Connected) comes from connecting, so only what the user entered is kept.
        stored[nameof(Session.McpServers)] = new JsonArray([.. session.McpServers.Select(server => (JsonNode)new JsonObject
        {
            ["Name"] = server.Name,
            ["Url"] = server.Url,
            ["User"] = server.User,
            ["Password"] = server.Password,
            ["Enabled"] = server.Enabled,
        })]);
        Directory.CreateDirectory(Folder);
        // Written beside and renamed, so a failed write never leaves half a settings file.
        File.WriteAllText(settings_path + ".tmp", stored.ToJsonString(new JsonSerializerOptions
        {
            WriteIndented = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        }));
        File.Move(settings_path + ".tmp", settings_path, overwrite: true);
    }

    /// <summary>A history that cannot be opened (altered, or sealed under another key) reads as none.</summary>
    public static List<HistoryItem> LoadHistory()
    {
        try
        {
            if (Vault.ReadText(history_path) is not string text || JsonNode.Parse(text) is not JsonArray items)
                return [];
            return [.. items.OfType<JsonObject>().Select(item =>
            {
                var chat = new Chat { Tokens = (int?)item["tokens"] ?? 0 };
                foreach (var turn in (item["turns"] as JsonArray)?.OfType<JsonObject>() ?? [])
                    chat.Add(turn["user"] is JsonNode user
                        ? new UserTurn { Text = (string?)user ?? "" }
                        : BotTurn.Restored((string?)turn["bot"] ?? "",
                            ((turn["steps"] as JsonArray)?.OfType<JsonObject>() ?? []).Select(restore).OfType<object>(),
                            (string?)turn["speed"]));
                return new HistoryItem { Title = (string?)item["title"] ?? "", Chat = chat };
            })];
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException
            or CryptographicException or InvalidOperationException or FormatException)
        {
            return [];
        }
    }

    public static void SaveHistory(IEnumerable<HistoryItem> history) =>
        Vault.WriteText(history_path, new JsonArray([.. history.Select(item => (JsonNode)new JsonObject
        {
            ["title"] = item.Name,
            ["tokens"] = item.Chat.Tokens,
            ["turns"] = new JsonArray([.. item.Chat.Select(turn => (JsonNode)(turn is BotTurn bot
                ? new JsonObject
                {
                    ["bot"] = bot.Text,
                    ["speed"] = bot.Speed,
                    ["steps"] = new JsonArray([.. bot.Steps.Select(step).OfType<JsonNode>()]),
                }
                : new JsonObject { ["user"] = turn.Text }))]),
        })]).ToJsonString());

    /// <summary>
    /// The steps a finished turn is rebuilt from (BotTurn.Restored): its reasoning, answer and checklist. Tool cards
    /// and the writing indicator belong to the live reply only.
    /// </summary>
    static JsonNode? step(object step) => step switch
    {
        ThoughtStep thought => new JsonObject { ["thought"] = thought.Content },
        AnswerStep answer => new JsonObject { ["answer"] = answer.Content },
        ChecklistStep list => new JsonObject
        {
            ["plan"] = new JsonArray([.. list.Items.Select(item => (JsonNode)new JsonObject
            {
                ["text"] = item.Text,
                ["proof"] = item.IsDone ? item.Proof : null,
            })]),
        },
        _ => null,
    };

    static object? restore(JsonObject step) =>
        step["thought"] is JsonNode thought ? ThoughtStep.Restored((string?)thought ?? "")
        : step["answer"] is JsonNode answer ? AnswerStep.Restored((string?)answer ?? "")
        : step["plan"] is JsonArray plan ? ChecklistStep.Restored(plan.OfType<JsonObject>()
            .Select(item => new GemmaPlanStep((string?)item["text"] ?? "", (string?)item["proof"])))
        : null;
}
