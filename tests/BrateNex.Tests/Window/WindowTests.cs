using System.Reflection;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BrateNex.Tests.Core;
using BrateNex.Tests.Engine;
using BrateNex.Tests.Services;
using PRIDENEX;
using PRIDENEX.Gemma;

namespace BrateNex.Tests.Window;

/// <summary>
/// One headless Avalonia session for the window tests: the app's own App and look, the window shown on a headless
/// screen, input sent as mouse and keys at the controls' places. Each test runs on the session's UI thread.
/// </summary>
public static class Ui
{
    static readonly HeadlessUnitTestSession session = HeadlessUnitTestSession.StartNew(typeof(Ui));

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false }).WithInterFont();

    /// <summary>Runs a test on the UI thread with its own settings folder, so no test reads another's.</summary>
    public static void Run(Func<Task> test)
    {
        using var profile = new TempFolder();
        // The folder is given back afterwards, so the other tests' user data stays where they put it.
        string? before = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", profile.Path);
        try { session.Dispatch(async () => { await test(); return true; }, CancellationToken.None).GetAwaiter().GetResult(); }
        finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", before); }
    }

    /// <summary>Lets the dispatcher and the work it waits on run until the condition holds.</summary>
    public static async Task Until(Func<bool> condition, double seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end)
                throw new TimeoutException("The window never got there.");
            await Task.Delay(15);
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Dispatcher.UIThread.RunJobs();
        }
    }

    public static async Task Click(Control control)
    {
        var top = TopLevel.GetTopLevel(control)!;
        control.BringIntoView();
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        Dispatcher.UIThread.RunJobs();
        Point at = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), top)!.Value;
        top.MouseDown(at, MouseButton.Left);
        top.MouseUp(at, MouseButton.Left);
        await Task.Delay(1);
        Dispatcher.UIThread.RunJobs();
    }

    public static T Find<T>(Control root, Func<T, bool> match) where T : Control
        => root.GetVisualDescendants().OfType<T>().First(match);

    /// <summary>Calls a private member of the window or the wizard: the code behind the licence check.</summary>
    public static object? Call(object target, string name, params object?[] arguments)
        => target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(target, arguments);

    public static MainWindow Open()
    {
        var window = new MainWindow();
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }
}

[CollectionDefinition("window", DisableParallelization = true)]
public class WindowCollection;

[Collection("window")]
public class WindowJobTests
{
    [Fact]
    public void StartsOnTheActivationPageAndTheStandInRefusesTheCode() => Ui.Run(async () =>
    {
        await using var stand = new Stand();
        var window = Ui.Open();
        SetupPanel setup = window.Setup;
        Assert.True(setup.IsVisible);
        Assert.True(setup.State.IsActivation);
        setup.Configure(new HeliBotApi(stand.Endpoint), AppInfo.Models, () => false);

        var code = Ui.Find<TextBox>(setup, box => box.Name == "CodeBox");
        var primary = Ui.Find<Border>(setup, border => border.Name == "PrimaryButton");
        code.Text = "HELI-1234-ABCD";
        await Ui.Click(primary);
        Assert.True(setup.State.ActivationFailed);
        Assert.Contains("není platný", setup.State.ActivationMessage);

        code.Text = ActivationCode.Create().ToLowerInvariant();
        await Ui.Click(primary);
        await Ui.Until(() => !setup.State.Busy);
        Assert.True(setup.State.ActivationFailed);
        Assert.Contains("neznáme", setup.State.ActivationMessage);
        Assert.Null(Licensing.Current);
        Assert.True(setup.State.IsActivation);
        window.Close();
    });

    [Fact]
    public void WizardShowsTheComputerChoosesDownloadsAndGoesBack() => Ui.Run(async () =>
    {
        await using var stand = new Stand();
        Stand.Model(Path.Combine(stand.Models, "wizard-small.hmodel"), new() { Name = "Malý", RamGb = 0.5, Order = 1 });
        Stand.Model(Path.Combine(stand.Models, "wizard-huge.hmodel"), new() { Name = "Obří", RamGb = 4096, Order = 2 });
        string target = Path.Combine(Directory.CreateDirectory(AppInfo.Models).FullName, "wizard-small.hmodel");
        File.Delete(target);
        try
        {
            var window = Ui.Open();
            SetupPanel setup = window.Setup;
            SetupState state = setup.State;
            setup.Configure(new HeliBotApi(stand.Endpoint), AppInfo.Models, () => false);
            // Activation can't succeed here (the stand-in grants nothing), so the wizard is entered where a
            // granted licence takes it.
            await (Task)Ui.Call(setup, "enter", SetupPage.Hardware)!;
            Assert.True(state.IsHardware);
            Assert.NotEqual("", state.GpuText);
            Assert.Equal(["Malý", "Obří"], state.Choices.Select(choice => choice.Name));
            Assert.True(state.Choices[0].IsSelected);
            Assert.Contains("příliš velký", state.Choices[1].Detail);

            var primary = Ui.Find<Border>(setup, border => border.Name == "PrimaryButton");
            var back = Ui.Find<Border>(setup, border => border.Name == "BackButton");
            Assert.False(back.IsVisible);
            await Ui.Click(primary);
            Assert.True(state.IsModel);
            Assert.True(back.IsVisible);
            Assert.Equal("Stáhnout", state.PrimaryText);
            await Ui.Click(back);
            await Ui.Until(() => state.IsHardware && state.PrimaryEnabled);
            await Ui.Click(primary);

            var card = Ui.Find<Border>(setup, border => border.Classes.Contains("choice") && border.DataContext == state.Choices[0]);
            await Ui.Click(card);
            Assert.True(state.Choices[0].IsSelected);
            await Ui.Click(primary);
            await Ui.Until(() => state.IsDone, 60);
            Assert.Equal(1, state.DownloadProgress);
            Assert.Equal("100 %", state.DownloadPercent);
            Assert.Equal(File.ReadAllBytes(Path.Combine(stand.Models, "wizard-small.hmodel")), File.ReadAllBytes(target));

            // Finishing without a licence hands the model to the window, which opens the wizard again.
            await Ui.Click(primary);
            Assert.Contains(window.Session.Models, model => model.Name == "Malý");
            Assert.True(setup.IsVisible);
            await Ui.Until(() => state.IsActivation);
            window.Close();
        }
        finally
        {
            File.Delete(target);
        }
    });

    [Fact]
    public void WizardOffersAModelOnDiskOnceAndWithoutTheServiceOnlyThoseOnDisk() => Ui.Run(async () =>
    {
        await using var stand = new Stand();
        byte[] bytes = Stand.Model(Path.Combine(stand.Models, "wizard-own.hmodel"), new() { Name = "Vlastní", RamGb = 0.5 });
        string local = Path.Combine(Directory.CreateDirectory(AppInfo.Models).FullName, "wizard-own.hmodel");
        File.WriteAllBytes(local, bytes);
        try
        {
            var window = Ui.Open();
            SetupState state = window.Setup.State;
            window.Setup.Configure(new HeliBotApi(stand.Endpoint), AppInfo.Models, () => false);
            await (Task)Ui.Call(window.Setup, "enter", SetupPage.Hardware)!;
            // The catalogue's model is the one on disk: offered once, already downloaded, so no download follows.
            ModelChoice own = Assert.Single(state.Choices, choice => choice.Name == "Vlastní");
            Assert.Equal("staženo", own.Size);
            await (Task)Ui.Call(window.Setup, "enter", SetupPage.Model)!;
            Assert.True(own.IsSelected);
            Assert.Equal("Pokračovat", state.PrimaryText);

            window.Setup.Configure(new HeliBotApi($"http://127.0.0.1:{Stand.ClosedPort()}/"), AppInfo.Models, () => false);
            await (Task)Ui.Call(window.Setup, "enter", SetupPage.Hardware)!;
            Assert.True(state.HasCatalogMessage);
            Assert.Contains("Zobrazuji jen modely, které už máte v počítači.", state.CatalogMessage);
            Assert.Equal("Vlastní", Assert.Single(state.Choices).Name);
            window.Close();
        }
        finally
        {
            File.Delete(local);
        }
    });

    [Fact]
    public void MenuOpensThePagesWhichCloseAndSettingsAreKept() => Ui.Run(async () =>
    {
        // A model beside its card build opens as one row.
        string models = Directory.CreateDirectory(AppInfo.Models).FullName;
        Stand.Model(Path.Combine(models, "window-x.hmodel"), new() { Name = "Okno" });
        Stand.Model(Path.Combine(models, "window-x.hamodel"), new() { Source = "window-x" });
        MainWindow window;
        try { window = Ui.Open(); }
        finally { File.Delete(Path.Combine(models, "window-x.hmodel")); File.Delete(Path.Combine(models, "window-x.hamodel")); }
        Assert.NotNull(Assert.Single(window.Session.Models, model => model.Name == "Okno").Card);
        Assert.DoesNotContain("+", AppInfo.Version);
        // The wizard covers the window until a licence is there.
        window.Setup.IsVisible = false;
        await Ui.Click(Ui.Find<Button>(window.SettingsButton, _ => true));
        Assert.True(window.MenuPanel.Classes.Contains("open"));
        (Control item, Control page, string title)[] pages =
        [
            (window.AcceleratorItem, window.AcceleratorPage, "Accelerator"), (window.AboutItem, window.AboutPage, "O aplikaci"),
            (window.ModelManagerButton, window.ModelsPanel, "Modely"), (window.LicenseButton, window.LicensePanel, "Licence"),
            (window.SettingsItem, window.SettingsPage, "Nastavení"),
        ];
        for (int at = 0; at < pages.Length; at++)
        {
            // The model manager and the licence have buttons of their own, outside the menu.
            bool item = window.MenuPanel.IsVisualAncestorOf(pages[at].item);
            if (item && !window.MenuPanel.Classes.Contains("open"))
                await Ui.Click(window.SettingsButton);
            await Ui.Click(pages[at].item);
            Assert.False(window.MenuPanel.Classes.Contains("open"));
            Assert.True(window.PagePanel.IsVisible && pages[at].page.IsVisible);
            Assert.Equal(pages[at].title, window.PageTitle.Text);
            Assert.Single(new Control[] { window.SettingsPage, window.ModelsPanel, window.LicensePanel, window.AcceleratorPage, window.AboutPage },
                page => page.IsVisible);
            if (at == pages.Length - 1)
                break;
            if (at % 2 == 0)
                window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
            else
                await Ui.Click(window.PageClose);
            await Ui.Until(() => !window.PagePanel.IsVisible);
        }

        // The settings page is open: the profile, a tool switch, two MCP servers of which one is removed, and the
        // LAN server switched on with its address typed by hand.
        window.NameBox.Text = "Jana Nováková";
        window.StyleBox.Text = "Tykej mi.";
        await Ui.Click(Switch(window.SettingsPage, "Web"));
        for (int added = 0; added < 2; added++)
        {
            await Ui.Click(window.AddMcpButton);
            await Ui.Until(() => window.SettingsPage.GetVisualDescendants().OfType<TextBox>().Count(box => box.PlaceholderText == "Například Fluo") == added + 1);
        }
        TextBox[] names = [.. window.SettingsPage.GetVisualDescendants().OfType<TextBox>().Where(box => box.PlaceholderText == "Například Fluo")];
        names[0].Text = "První";
        names[1].Text = "Druhý";
        await Ui.Click(Ui.Find<TextBlock>(window.SettingsPage, text => text.Text == "Odebrat" && text.DataContext == window.Session.McpServers[0]));
        Assert.Equal("Druhý", Assert.Single(window.Session.McpServers).Name);
        // A long status, such as an error the server sent, trims on the card, clear of the remove link.
        window.Session.McpServers[0].Status = "Nepřipojeno · The JSON value could not be converted to System.String. Path: $.result.tools[0].name | LineNumber: 0 | BytePositionInLine: 52.";
        window.UpdateLayout();
        TextBlock status = Ui.Find<TextBlock>(window.SettingsPage, text => text.Text == window.Session.McpServers[0].Status);
        TextBlock link = Ui.Find<TextBlock>(window.SettingsPage, text => text.Text == "Odebrat");
        Assert.True(status.TranslatePoint(new Point(status.Bounds.Width, 0), link)!.Value.X <= 0);
        await Ui.Click(window.ServerManualTab);
        await Ui.Click(Switch(window.SettingsPage, "PRIDENEX Server"));
        Assert.True(window.Session.ServerManualOn);
        Assert.Equal("Zadejte adresu serveru.", window.Session.ServerStatus);

        var kept = new Session();
        Storage.LoadSettings(kept);
        Assert.Equal(("Jana Nováková", "Tykej mi.", false, true, true, true), (kept.UserName, kept.Style, kept.ToolWeb, kept.ToolFiles, kept.ServerEnabled, kept.ServerManual));
        Assert.Equal("Druhý", Assert.Single(kept.McpServers).Name);
        window.Close();
    });

    /// <summary>The switch on the settings row that the title names.</summary>
    static PillSwitch Switch(Control page, string title)
        => Ui.Find<PillSwitch>(page, pill => pill.Parent is Grid row && row.GetVisualDescendants().OfType<TextBlock>().Any(text => text.Text == title));

    [Fact]
    public void ChatShowsTheMessageAndTheStreamedReplyStopsAndSwitchesChats() => Ui.Run(async () =>
    {
        using var folder = new TempFolder();
        string[] specials = ["<|turn>", "<turn|>", "<|tool>", "<tool|>", "<|tool_call>", "<tool_call|>", "<|tool_response>", "<tool_response|>", "<|\"|>", "<|think|>", "<|channel>", "<channel|>"];
        var tokenizer = GemmaTokenizer.FromBytes(Encoding.UTF8.GetBytes(TinyGemma.Tokenizer(specials)));
        // The tiny random model may draw only the thought channel's marks, a line break and "▁a", and never the
        // end of its turn: the reply runs until Stop, and soon holds both a thought and answer text.
        int[] allowed = [tokenizer.TokenToId("<|channel>"), tokenizer.TokenToId("<channel|>"), 4 + '\n', TinyGemma.SpaceA];
        string path = new TinyGemma(false).Write(folder["tiny.hmodel"], false, specials);
        HModel.Open(path).Unpack(path = folder["unpacked"]);
        File.WriteAllText(Path.Combine(path, "generation_config.json"),
            $"{{\"eos_token_id\":[1],\"suppress_tokens\":[{string.Join(",", Enumerable.Range(1, TinyGemma.Vocabulary - 1).Except(allowed))}]}}");

        var window = Ui.Open();
        window.Setup.IsVisible = false;
        window.Session.Workers = 1;
        // The window loads a model only with a licence; the test loads it and hands it over as load does.
        var model = await Gemma.LoadAsync(path, new GemmaOptions { Thinking = true, Temperature = 8, SystemPrompt = "Jsi asistent." });
        typeof(MainWindow).GetField("gemma", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(window, model);
        typeof(MainWindow).GetField("builtin_tools", BindingFlags.Instance | BindingFlags.NonPublic)!
            .SetValue(window, typeof(MainWindow).GetMethod("register_tools", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [model]));

        BrateNex.Chat first = window.Chat;
        window.Input.Text = "Ahoj, jak se máš?";
        await Ui.Click(window.SendIcon);
        Assert.Equal("Ahoj, jak se máš?", first[0].Text);
        Assert.False(window.Welcome.IsVisible);
        HistoryItem entry = Assert.Single(window.Session.History);
        Assert.Equal("Ahoj, jak se máš?", entry.Title);
        var bot = Assert.IsType<BotTurn>(first[1]);
        await Ui.Until(() => bot.Steps.OfType<ThoughtStep>().Any(step => step.Content.Length > 0) && bot.Text.Trim().Length > 0, 60);
        await Ui.Until(() => window.Messages.GetVisualDescendants().OfType<ToggleButton>().Any(toggle => toggle.Classes.Contains("think"))
            && window.Messages.GetVisualDescendants().OfType<MarkdownView>().Any(view => view.Text?.Length > 0));
        Assert.True(window.StopIcon.IsVisible);
        await Ui.Click(window.StopIcon);
        await Ui.Until(() => window.SendIcon.IsVisible);
        // Stopped: the thought is settled, and what was streamed so far stays in the chat and its history.
        Assert.DoesNotContain(bot.Steps.OfType<ThoughtStep>(), step => step.IsThinking);
        Assert.True(File.Exists(Path.Combine(Storage.Folder, "history.json")));
        Assert.Equal(2, first.Count);

        await Ui.Click(window.NewChatButton);
        Assert.Empty(window.Chat);
        Assert.True(window.Welcome.IsVisible);
        await Ui.Click(Ui.Find<Border>(window.HistoryList, border => border.Classes.Contains("entry")));
        Assert.Same(first, window.Chat);
        await Ui.Until(() => window.Messages.GetVisualDescendants().OfType<SelectableTextBlock>().Any(text => text.Text == "Ahoj, jak se máš?"));
        window.Close();
        Assert.False(model.Alive);
    });

    [Fact]
    public void ReplyTypesOutWholeAndTextAfterThePlanGoesBelowIt() => Ui.Run(async () =>
    {
        // The model streams on its own thread, so the window runs these steps only after all three calls.
        var bot = new BotTurn();
        var model = new Thread(() => bot.Write("Ahoj 😀").Plan([new("Spočítat", null)]).Write("Hotovo"));
        model.Start();
        model.Join();
        Dispatcher.UIThread.RunJobs();
        Assert.IsType<ChecklistStep>(bot.Steps[1]);
        Assert.Equal(["Ahoj 😀", "Hotovo"], bot.Steps.OfType<AnswerStep>().Select(step => step.Content));
        // An emoji right after the typed text is typed whole, and the typing ends.
        await Ui.Until(() => ((AnswerStep)bot.Steps[0]).Shown == "Ahoj 😀", 5);
    });

    [Fact]
    public void UpdatePanelOpensForANewerRelease() => Ui.Run(async () =>
    {
        await using var stand = new Stand();
        File.WriteAllBytes(Path.Combine(stand.Releases, "HeliBot-99.1.0-x64.msi"), new byte[4096]);
        File.WriteAllText(Path.Combine(stand.Releases, "HeliBot-99.1.0-x64.md"), "## Novinky\n- **Rychlejší** odpovědi");
        var window = Ui.Open();
        var panel = Ui.Find<UpdatePanel>(window, _ => true);
        Assert.False(panel.IsVisible);
        // Updates are looked for once the wizard is done, which takes a licence.
        window.Setup.IsVisible = false;
        window.Session.Update = new UpdateView(new HeliBotApi(stand.Endpoint));
        await (Task)Ui.Call(window, "check_update")!;
        await Ui.Until(() => panel.IsVisible);
        Assert.Equal("HELIBOT 99.1.0", window.Session.Update.Title);
        await Ui.Until(() => panel.GetVisualDescendants().OfType<TextBlock>().Any(text => text.Text == "HELIBOT 99.1.0"));
        Assert.Contains("Rychlejší odpovědi", window.Session.Update.Notes);
        window.Close();
    });
}
