/*
 * Checks that settings and history written through Storage come back intact in a new Session,
 * including MCP servers and each kind of bot-turn step. It then reads history.json raw to check
 * that Vault reports it sealed and that the user turn's text is not stored in plain form. After
 * one bit is altered, LoadHistory must return nothing. The UserData collection keeps this test
 * from running in parallel with other tests in that collection.
 */
namespace BrateNex.Tests.Data;

[Collection(nameof(UserData))]
public class StorageTests
{
    [Fact]
    public void SettingsAndHistoryComeBackAndTheHistoryIsSealed()
    {
        var session = new Session { Workers = 3, Review = 6, UserName = "Jana", Style = "stručně", ToolWord = true, AgentMode = true, ServerAddress = "127.0.0.1:5090", ModelId = "tiny" };
        session.McpServers.Add(new McpServer { Name = "Soubory", Url = "http://127.0.0.1:5070/mcp", User = "jana", Password = "heslo", Enabled = true });
        Storage.SaveSettings(session);
        var chat = new BrateNex.Chat { Tokens = 42 };
        chat.Add(new UserTurn { Text = "Ahoj" });
        chat.Add(BotTurn.Restored("Dobrý den", [ThoughtStep.Restored("pozdravit"), AnswerStep.Restored("Dobrý den"),
            ChecklistStep.Restored([new GemmaPlanStep("Pozdravit", "hotovo"), new GemmaPlanStep("Zeptat se", null)])], "12,5 tok/s"));
        Storage.SaveHistory([new HistoryItem { Title = "Pozdrav", Chat = chat }]);

        // What the window does at start: a fresh session, filled from the disk.
        var fresh = new Session();
        Storage.LoadSettings(fresh);
        Assert.Equal((3, 6, "Jana", "stručně", true, true, "127.0.0.1:5090", "tiny"),
            (fresh.Workers, fresh.Review, fresh.UserName, fresh.Style, fresh.ToolWord, fresh.AgentMode, fresh.ServerAddress, fresh.ModelId));
        var server = Assert.Single(fresh.McpServers);
        Assert.Equal(("Soubory", "http://127.0.0.1:5070/mcp", "jana", "heslo", true), (server.Name, server.Url, server.User, server.Password, server.Enabled));
        var item = Assert.Single(Storage.LoadHistory());
        // The saved Title comes back as Name, and the token count and first turn's text survive
        // the round trip.
        Assert.Equal(("Pozdrav", 42, "Ahoj"), (item.Name, item.Chat.Tokens, item.Chat[0].Text));
        var bot = Assert.IsType<BotTurn>(item.Chat[1]);
        Assert.Equal(("Dobrý den", "12,5 tok/s", "pozdravit", "Dobrý den"),
            (bot.Text, bot.Speed, Assert.IsType<ThoughtStep>(bot.Steps[0]).Content, Assert.IsType<AnswerStep>(bot.Steps[1]).Content));
        // Each checklist entry is flattened to "text:done". The entry saved with a status string
        // reads back as done, and the one saved with null reads back as not done.
        Assert.Equal(["Pozdravit:True", "Zeptat se:False"], Assert.IsType<ChecklistStep>(bot.Steps[2]).Items.Select(step => step.Text + ":" + step.IsDone));

        string path = Path.Combine(Storage.Folder, "history.json");
        byte[] disk = File.ReadAllBytes(path);
        Assert.True(Vault.IsSealed(disk));
        Assert.True(disk.AsSpan().IndexOf("Ahoj"u8) < 0);
        // An altered history is not read as conversations.
        disk[^1] ^= 1;
        File.WriteAllBytes(path, disk);
        Assert.Empty(Storage.LoadHistory());
    }
}
