/*
 * Builds the chat window and wires everything in its constructor: stored settings and history are
 * loaded, the card watcher, model library, licence, update and setup views are created, and then
 * UI events and Session property changes are hooked up. Card state arrives through the watcher's
 * Changed event and is posted to the UI thread, while a one-second pulse and a six-hour update
 * timer run alongside. A separate frame-rate timer smooths the chat scroll toward the bottom,
 * using the Tail spacer to absorb shrinking content. When the window opens it connects MCP
 * servers, finds the server, and loads a model; when it closes it cancels work and saves history.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using PRIDENEX.Evdabex;

namespace BrateNex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Windows desktop window manager call; the value is passed by reference together with its byte
    /// size.
    /// </summary>
    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    /// <summary>
    /// Client for the product service, used by the licence, library, update and setup views.
    /// </summary>
    readonly HeliBotApi api = new(api_endpoint);

    public static string Endpoint => api_endpoint;

    public Chat Chat { get; private set; } = new Chat();
    public Session Session { get; } = new Session();
    /// <summary>
    /// Tool-call round limits: 8 normally, 32 when AgentMode is switched on.
    /// </summary>
    const int tool_rounds = 8;
    const int agent_tool_rounds = 32;
    /// <summary>
    /// The loaded model; on close it is disposed only if no send, naming or warm-up is still using
    /// it.
    /// </summary>
    IModel gemma;
    /// <summary>
    /// Cancels the running reply; the send button triggers it while busy, and so does closing the
    /// window.
    /// </summary>
    CancellationTokenSource cancel;
    CancellationTokenSource load_cancel;
    bool busy;
    bool loading, naming, reload_pending;
    bool card_blocked, ejecting, ejected;
    RKPresence shown_presence;
    readonly RKWatch watch;
    // The card and server figures are measured every second; updates are looked for every six hours.
    readonly DispatcherTimer pulse = new() { Interval = TimeSpan.FromSeconds(1) };
    readonly DispatcherTimer updates = new() { Interval = TimeSpan.FromHours(6) };
    LoadError card_failure;
    IDisposable notice;
    const string server_backend = "server";
    string local_model, server_pick;
    bool server_seen;
    int server_round, server_tick;
    /// <summary>
    /// Built-in tools, each paired with a predicate over Session that decides whether it is
    /// offered.
    /// </summary>
    List<(GemmaTool tool, Func<Session, bool> enabled)> builtin_tools;
    /// <summary>
    /// Fraction of the remaining distance to the bottom that the scroll moves each frame, never
    /// less than one device pixel.
    /// </summary>
    const double glide_step = 0.16;
    /// <summary>
    /// Last seen content height excluding the Tail spacer, so scroll changes can be measured
    /// against real content growth.
    /// </summary>
    double content_extent;
    // One glide step a frame.
    readonly DispatcherTimer glide = new() { Interval = TimeSpan.FromMilliseconds(16) };
    /// <summary>
    /// Cancelled on close; warming must be complete before the model may be disposed.
    /// </summary>
    CancellationTokenSource warm_cancel = new();
    Task warming = Task.CompletedTask;

    public MainWindow()
    {
        InitializeComponent();
        join_templates();
        // Session is the binding source for the whole window.
        DataContext = Session;
        show(Chat);
        Session.History.CollectionChanged += (_, __) => NoHistory.IsVisible = Session.History.Count == 0;
        // Settings load before discovery so the stored ModelId can be reselected.
        Storage.LoadSettings(Session);
        foreach (HistoryItem item in Storage.LoadHistory())
            Session.History.Add(item);
        // The card's firmware loader ships beside the program; without it a dormant card waits for its firmware.
        string loader = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "pcie_upgrade_tool.exe" : "pcie_upgrade_tool");
        watch = new RKWatch(File.Exists(loader) ? loader : null);
        discover_models(Session.ModelId);
        Licensing.Load();
        Session.License = new LicenseView(api);
        Session.License.Lost += license_lost;
        Session.Library = new ModelLibrary(api, models_root, () => watch.State.Presence != RKPresence.Absent,
            () => Session.ActiveModel?.Id, in_use);
        Session.Library.Changed += () => discover_models(Session.ActiveModel?.Id);
        // Ids that match no discovered model are ignored.
        Session.Library.Use += id => {
            HeliModel pick = Session.Models.FirstOrDefault(model => model.Id == id);
            if (pick != null)
                choose(pick);
        };
        Session.Update = new UpdateView(api);
        Session.Update.Install += Close;
        updates.Tick += (_, __) => check_update();
        updates.Start();
        Setup.Configure(api, models_root, () => watch.State.Presence != RKPresence.Absent);
        Setup.Finished += setup_finished;
        ModelManagerButton.PointerPressed += (_, __) => open_page(ModelsPanel);
        LicenseButton.PointerPressed += (_, __) => open_page(LicensePanel);
        // Setup opens when there is no licence or no model is installed.
        if (Licensing.Current == null || Session.Models.Count == 0)
            Setup.Open();

        // The watcher can fire off the UI thread, so each state change is posted to the
        // dispatcher.
        watch.Changed += state => Dispatcher.UIThread.Post(
            () => card_changed(state));
        pulse.Tick += (_, __) => measure();
        pulse.Start();
        show_card(watch.State);
        mark_models();

        RestartCardButton.PointerPressed += (_, __) => restart_card();
        EjectCardButton.PointerPressed += (_, __) => eject_card();

        ServerAddressBox.LostFocus += (_, __) => find_server();
        ServerTokenBox.LostFocus += (_, __) => find_server();
        ServerRefresh.PointerPressed += (_, __) => find_server();
        ServerAutoTab.PointerPressed += (_, __) => Session.ServerManual = false;
        ServerManualTab.PointerPressed += (_, __) => Session.ServerManual = true;

        NewChatButton.PointerPressed += (_, __) => new_chat();
        SettingsButton.PointerPressed += (_, __) => set_menu(!MenuPanel.Classes.Contains("open"));
        (Control item, Control page)[] items = [
            (SettingsItem, SettingsPage),
            (AcceleratorItem, AcceleratorPage),
            (AboutItem, AboutPage),
        ];
        foreach (var (item, page) in items)
            item.PointerPressed += (_, __) => {
                set_menu(false);
                open_page(page);
            };
        PageClose.PointerPressed += (_, __) => close_page();
        NameBox.LostFocus += (_, __) => apply_prompt(false);
        StyleBox.LostFocus += (_, __) => apply_prompt(false);
        AddMcpButton.PointerPressed += (_, __) => Session.McpServers.Add(new McpServer());
        foreach (McpServer entry in Session.McpServers)
            entry.PropertyChanged += server_changed;
        // A removed server is detached, its Version bumped, its client disposed and its tools
        // cleared; tools are resynced only when something was removed.
        Session.McpServers.CollectionChanged += (_, change) => {
            foreach (McpServer incoming in change.NewItems ?? Array.Empty<McpServer>())
                incoming.PropertyChanged += server_changed;
            foreach (McpServer removed in change.OldItems ?? Array.Empty<McpServer>()) {
                removed.PropertyChanged -= server_changed;
                removed.Version++;
                removed.Client?.Dispose();
                removed.Client = null;
                removed.Tools = new List<GemmaTool>();
            }
            Storage.SaveSettings(Session);
            if (change.OldItems?.Count > 0)
                _ = sync_tools();
        };
        // Tunnel routing lets Escape close the page before a focused child can handle the key.
        AddHandler(KeyDownEvent, (_, e) => {
            if (e.Key == Key.Escape && PagePanel.Classes.Contains("open")) {
                e.Handled = true;
                close_page();
            }
        }, RoutingStrategies.Tunnel);

        HistoryList.SelectionChanged += (_, __) => {
            if (HistoryList.SelectedItem is HistoryItem pick && pick.Chat != Chat)
                show(pick.Chat);
        };
        // Keeps the chat pinned to the bottom while content changes, but only if a glide is
        // already running or the view was within 40 units of the old bottom. When content shrinks,
        // Tail grows by the same amount so the offset does not jump; for example, a 30-unit shrink
        // adds 30 to Tail. On the first shrink the old offset is restored after layout, and only
        // then does the glide start.
        Scroll.ScrollChanged += (_, e) => {
            double extent = Scroll.Extent.Height - Tail.Height;
            double drift = extent - content_extent;
            if (Math.Abs(drift) < 1d)
                return;
            content_extent = extent;
            double before = Scroll.Offset.Y - e.OffsetDelta.Y;
            if (!glide.IsEnabled && before + Scroll.Viewport.Height
                < Scroll.Extent.Height - e.ExtentDelta.Y - 40d)
                return;
            if (drift < 0d) {
                bool first = Tail.Height == 0;
                Tail.Height += -drift;
                if (first) {
                    Dispatcher.UIThread.Post(() => {
                        Scroll.Offset = new Vector(Scroll.Offset.X, before);
                        glide.Start();
                    }, DispatcherPriority.Loaded);
                } else
                    glide.Start();
            } else
                glide.Start();
        };
        // Each frame moves the offset 16% of the way to the bottom, which excludes Tail, snapped
        // to device pixels. At scale 1.5 a pixel is about 0.667, so a remaining distance of 10
        // gives a step of 1.6. When the remaining distance is under 1.5 pixels the glide stops,
        // snaps exactly to the bottom and clears Tail.
        glide.Tick += (_, __) => {
            double scale = RenderScaling;
            double pixel = 1d / scale;
            double bottom = Math.Max(0d, Scroll.Extent.Height - Scroll.Viewport.Height - Tail.Height);
            double remaining = bottom - Scroll.Offset.Y;
            if (Math.Abs(remaining) < pixel * 1.5) {
                glide.Stop();
                Scroll.Offset = new Vector(
                    Scroll.Offset.X, Math.Round(bottom * scale) / scale);
                Tail.Height = 0;
                return;
            }
            double step = remaining > 0
                ? Math.Max(pixel, remaining * glide_step)
                : Math.Min(-pixel, remaining * glide_step);
            double current = Scroll.Offset.Y;
            double target = Math.Round((current + step) * scale) / scale;
            Scroll.Offset = new Vector(Scroll.Offset.X, target);
            // When moving upward the spacer is consumed by the amount moved, shrinking the extent
            // along with the offset.
            if (remaining < 0)
                Tail.Height = Math.Max(0, Tail.Height + target - current);
        };
        // Scrolling the wheel upward stops the glide; handledEventsToo means the event is still
        // seen after the scroll viewer has handled it.
        Scroll.AddHandler(InputElement.PointerWheelChangedEvent,
            (_, e) => {
                if (e.Delta.Y > 0)
                    glide.Stop();
            }, RoutingStrategies.Tunnel, handledEventsToo: true);
        Input.AddHandler(InputElement.KeyDownEvent, (_, e) => {
            // Plain Enter sends; Enter with any modifier passes through to the text box.
            if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None) {
                e.Handled = true;
                send();
            }
        }, RoutingStrategies.Tunnel);
        TuneButton.PointerPressed += (_, __) => set_tune(!TunePanel.Classes.Contains("open"));
        ModelButton.PointerPressed += (_, __) => set_models(!ModelPanel.Classes.Contains("open"));
        // A press outside a popup and its button closes that popup; the page closes only when the
        // press lands outside the page, the menu and the settings button.
        AddHandler(InputElement.PointerPressedEvent, (_, e) => {
            if (e.Source is not Visual source)
                return;
            if (!within(source, TunePanel) && !within(source, TuneButton))
                set_tune(false);
            if (!within(source, ModelPanel) && !within(source, ModelButton))
                set_models(false);
            if (PagePanel.Classes.Contains("open") && !within(source, PagePanel)
                && !within(source, MenuPanel) && !within(source, SettingsButton))
                close_page();
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
        // Any key typed in the input closes the tuning panel.
        Input.AddHandler(InputElement.KeyDownEvent,
            (_, __) => set_tune(false), RoutingStrategies.Tunnel, handledEventsToo: true);
        Input.GotFocus += (_, __) => set_tune(false);
        Deactivated += (_, __) => set_tune(false);
        SendButton.PointerPressed += (_, __) => {
            if (busy)
                cancel?.Cancel();
            else
                send();
        };
        Session.PropertyChanged += (_, change) => {
            // A precision change reloads only a model that is not running on the card.
            if (change.PropertyName == nameof(Session.PreciseMemory)
                && gemma is Gemma preloaded && preloaded.Card == null)
                _ = reload();
            if (change.PropertyName == nameof(Session.ActiveModel))
                Session.Library?.Mark();
            if (change.PropertyName == nameof(Session.UseAccelerator))
                card_changed(watch.State);
            if (change.PropertyName is nameof(Session.ServerEnabled) or nameof(Session.ServerManual)) {
                server_seen = false;
                _ = find_server();
            }
            if (change.PropertyName == nameof(Session.AgentVerify) && gemma is not null) {
                gemma.Verify = Session.AgentVerify;
                apply_prompt(true);
            }
            if (change.PropertyName == nameof(Session.Thinking) && gemma is not null) {
                gemma.Thinking = Session.Thinking;
                warm(gemma);
            }
            if (change.PropertyName is nameof(Session.ToolWeb) or nameof(Session.ToolFiles)
                or nameof(Session.ToolBasic) or nameof(Session.ToolOutlook)
                or nameof(Session.ToolExcel) or nameof(Session.ToolWord))
                _ = sync_tools();
            if (change.PropertyName == nameof(Session.AgentMode) && gemma is not null) {
                // Agent mode raises the round limit and rebuilds the prompt.
                gemma.MaxToolRounds = Session.AgentMode ? agent_tool_rounds : tool_rounds;
                gemma.Agent = Session.AgentMode;
                apply_prompt(true);
            }
            // Only the settings listed in stored_settings are persisted on change.
            if (stored_settings.Contains(change.PropertyName))
                Storage.SaveSettings(Session);
        };
        // MCP servers are connected and the server search is awaited before the first load, which
        // is skipped if a model exists or a load is in progress.
        Opened += async (_, __) => {
            tint_title_bar(Colors.White, Avalonia.Media.Color.Parse("#252525"));
            foreach (McpServer entry in Session.McpServers)
                connect_mcp(entry, force: true);
            if (Session.ServerEnabled)
                await find_server();
            revalidate();
            check_update();
            if (gemma == null && !loading)
                await load();
        };
        // History is saved and clients are released; the model is kept alive while any task could
        // still touch it.
        Closed += (_, __) => {
            updates.Stop();
            cancel?.Cancel();
            Storage.SaveHistory(Session.History);
            foreach (McpServer entry in Session.McpServers)
                entry.Client?.Dispose();
            warm_cancel.Cancel();
            pulse.Stop();
            watch.Dispose();
            if (!busy && !naming && warming.IsCompleted)
                gemma?.Dispose();
        };
    }

    /// <summary>
    /// A model is boosted only if it has a card build, the accelerator is enabled and not blocked,
    /// and the card reports Ready.
    /// </summary>
    bool boost(HeliModel model)
        => model?.Card != null && Session.UseAccelerator && !card_blocked
        && watch.State.Presence == RKPresence.Ready;

    /// <summary>
    /// Refreshes each model's boost flag from the current card state.
    /// </summary>
    void mark_models()
    {
        foreach (HeliModel model in Session.Models)
            model.IsBoosted = boost(model);
    }
}
