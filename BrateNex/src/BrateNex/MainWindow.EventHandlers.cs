/*
 * Routes the main window's UI and model events to the session, the model runtime and the layout.
 * Settings changes go to the loaded model and to storage, and MCP server list changes attach or
 * detach listeners and release each removed server's client. Two handlers keep the chat view
 * following new output: a resize handler pads the bottom with the Tail spacer and starts the glide
 * timer, and each tick scrolls part of the way down until the view settles at the bottom. The open
 * and close handlers start and stop the background work in a fixed order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using Microsoft.Win32;
using PRIDENEX.Evdabex;

namespace BrateNex;

public partial class MainWindow : Window
{
    static readonly string models_root = AppInfo.Models;
    static readonly string api_endpoint = AppInfo.ApiEndpoint;
    /// <summary>
    /// Only property names in this list cause property_changed to write settings to storage. Other
    /// session changes still run their own reactions but are not saved from here.
    /// </summary>
    static readonly string[] stored_settings = { nameof(Session.Workers), nameof(Session.Review), nameof(Session.Thinking), nameof(Session.PreciseMemory), nameof(Session.Survivors), nameof(Session.ActiveModel), nameof(Session.UserName), nameof(Session.Style), nameof(Session.ToolWeb), nameof(Session.ToolFiles), nameof(Session.ToolOutlook), nameof(Session.ToolBasic), nameof(Session.ToolExcel), nameof(Session.ToolWord), nameof(Session.AgentMode), nameof(Session.UseAccelerator), nameof(Session.AgentVerify), nameof(Session.ServerEnabled), nameof(Session.ServerAddress), nameof(Session.ServerToken), nameof(Session.ServerManual) };

    void history_changed(object sender, NotifyCollectionChangedEventArgs e) =>
        NoHistory.IsVisible = Session.History.Count == 0;

    bool card_visible() =>
        watch.State.Presence != RKPresence.Absent;
    string active_id() => Session.ActiveModel?.Id;

    void discover() => discover_models(Session.ActiveModel?.Id);

    void select_model(string id)
    {
        var model = Session.Models.FirstOrDefault(item => item.Id == id);
        if (model != null) choose(model);
    }

    void quit() => Close();

    void check(object sender, EventArgs e) => check_update();

    bool license_visible() => watch.State.Presence != RKPresence.Absent;

    void models_page(object sender, PointerPressedEventArgs e) =>
        open_page(ModelsPanel);

    void license_page(object sender, PointerPressedEventArgs e) =>
        open_page(LicensePanel);

    /// <summary>
    /// The card state can arrive from any thread, so card_changed is posted to the UI thread.
    /// </summary>
    void card_event(RKState state) =>
        Dispatcher.UIThread.Post(() => card_changed(state));

    void measure_event(object sender, EventArgs e) => measure();

    void restart_press(object sender, PointerPressedEventArgs e) => restart_card();

    void eject_press(object sender, PointerPressedEventArgs e) => eject_card();

    void server_out(object sender, FocusChangedEventArgs e) => find_server();

    void server_in(object sender, FocusChangedEventArgs e) => find_server();

    void server_refresh(object sender, PointerPressedEventArgs e) => find_server();

    void auto_press(object sender, PointerPressedEventArgs e) =>
        Session.ServerManual = false;

    void manual_press(object sender, PointerPressedEventArgs e) =>
        Session.ServerManual = true;

    void new_press(object sender, PointerPressedEventArgs e) => new_chat();

    void menu_press(object sender, PointerPressedEventArgs e) =>
        set_menu(!MenuPanel.Classes.Contains("open"));

    void page_close(object sender, PointerPressedEventArgs e) => close_page();

    void style_leave(object sender, FocusChangedEventArgs e) =>
        apply_prompt(false);

    void name_leave(object sender, FocusChangedEventArgs e) =>
        apply_prompt(false);

    void add_press(object sender, PointerPressedEventArgs e) =>
        Session.McpServers.Add(new McpServer());

    /// <summary>
    /// Removed servers are detached from server_changed, and their Version is increased. Their
    /// client is disposed and their tool list emptied, so stale tools cannot be offered. Tools are
    /// only resynced when at least one item was removed; added servers only get a listener and a
    /// settings save.
    /// </summary>
    void mcp_items(object sender, NotifyCollectionChangedEventArgs e)
    {
        foreach (McpServer server in e.NewItems ?? Array.Empty<McpServer>())
            server.PropertyChanged += server_changed;

        foreach (McpServer server in e.OldItems ?? Array.Empty<McpServer>())
        {
            server.PropertyChanged -= server_changed;
            server.Version++;
            server.Client?.Dispose();
            server.Client = null;
            server.Tools = new List<GemmaTool>();
        }

        Storage.SaveSettings(Session);
        if (e.OldItems is IList old && old.Count > 0)
            _ = sync_tools();
    }

    void page_key(object sender, KeyEventArgs e)
    {
        // Escape is only handled while the page panel is open, so the key passes through to other
        // handlers otherwise.
        if (e.Key != Key.Escape || !PagePanel.Classes.Contains("open")) return;
        e.Handled = true;
        close_page();
    }

    void history_select(object sender, SelectionChangedEventArgs e)
    {
        // Picking the chat that is already shown does not reload it.
        if (HistoryList.SelectedItem is HistoryItem item && item.Chat != Chat)
            show(item.Chat);
    }

    void scroll_resize(object sender, ScrollChangedEventArgs e)
    {
        // Target is the content height without the Tail padding. Changes under one unit are
        // ignored, so small layout jitter does not restart the glide.
        double target = Scroll.Extent.Height - Tail.Height;
        double delta = target - content_extent;
        if (Math.Abs(delta) < 1) return;
        content_extent = target;

        // Previous is the offset before this change. If no glide is running and that offset was
        // more than 40 units above the old bottom, the user has scrolled away and the view is left
        // alone.
        double previous = Scroll.Offset.Y - e.OffsetDelta.Y;
        if (!glide.IsEnabled && previous + Scroll.Viewport.Height <
            Scroll.Extent.Height - e.ExtentDelta.Y - 40) return;

        // When content shrinks, Tail grows by the same amount, so the extent stays put and the
        // view does not jump. If Tail was empty, the old offset is restored once layout has run,
        // and then the glide starts.
        if (delta < 0)
        {
            bool reset = Tail.Height == 0;
            Tail.Height += -delta;
            if (reset) Dispatcher.UIThread.Post(() =>
            {
                Scroll.Offset = new Vector(Scroll.Offset.X, previous);
                glide.Start();
            }, DispatcherPriority.Loaded);
            else glide.Start();
        }
        else glide.Start();
    }

    void glide_step_tick(object sender, EventArgs e)
    {
        // Pixel is one device pixel in layout units; at a scaling of 2 it is 0.5. Maximum is the
        // bottom offset with the Tail padding left out.
        double scale = RenderScaling;
        double pixel = 1 / scale;
        double maximum = Math.Max(0, Scroll.Extent.Height - Scroll.Viewport.Height -
            Tail.Height);
        double remaining = maximum - Scroll.Offset.Y;
        // Within 1.5 device pixels the glide stops, snaps to the bottom rounded to a whole device
        // pixel and drops the padding. At a scaling of 2, a remaining distance of 0.6 is under
        // 0.75, so it ends here.
        if (Math.Abs(remaining) < pixel * 1.5)
        {
            glide.Stop();
            Scroll.Offset = new Vector(Scroll.Offset.X,
                Math.Round(maximum * scale) / scale);
            Tail.Height = 0;
            return;
        }

        // Each tick covers the glide_step fraction of what remains, but at least one device pixel
        // in either direction, so the glide always reaches its stop condition.
        double movement = remaining > 0
            ? Math.Max(pixel, remaining * glide_step)
            : Math.Min(-pixel, remaining * glide_step);
        double old = Scroll.Offset.Y;
        double wanted = Math.Round((old + movement) * scale) / scale;
        Scroll.Offset = new Vector(Scroll.Offset.X, wanted);
        // When scrolling upward, wanted minus old is negative, so Tail shrinks by the distance
        // moved and the padding is used up as the view rises.
        if (remaining < 0) Tail.Height = Math.Max(0, Tail.Height + wanted -
            old);
    }

    void wheel_scroll(object sender, PointerWheelEventArgs e)
    {
        // A positive wheel delta stops the glide, so scrolling up is not pulled back to the
        // bottom.
        if (e.Delta.Y > 0) glide.Stop();
    }

    void input_key(object sender, KeyEventArgs e)
    {
        // Only a bare Enter sends and is marked handled; Enter with any modifier is left to the
        // input box.
        if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None)
        {
            e.Handled = true;
            send();
        }
    }

    void tune_press(object sender, PointerPressedEventArgs e) =>
        set_tune(!TunePanel.Classes.Contains("open"));

    void model_press(object sender, PointerPressedEventArgs e) =>
        set_models(!ModelPanel.Classes.Contains("open"));

    void outside(object sender, PointerPressedEventArgs e)
    {
        // A panel is closed only when the press falls outside both the panel and its own button.
        // The button's handler then toggles it without this one closing it first.
        if (e.Source is not Visual visual) return;
        if (!within(visual, TunePanel) && !within(visual, TuneButton)) set_tune(false);
        if (!within(visual, ModelPanel) && !within(visual, ModelButton)) set_models(false);
        if (PagePanel.Classes.Contains("open") && !within(visual, PagePanel) &&
            !within(visual, MenuPanel) && !within(visual, SettingsButton)) close_page();
    }

    void tune_key(object sender, KeyEventArgs e) => set_tune(false);

    void tune_leave(object sender, FocusChangedEventArgs e) => set_tune(false);

    void tune_opened(object sender, EventArgs e) => set_tune(false);

    void send_press(object sender, PointerPressedEventArgs e)
    {
        // The same button stops a running reply or sends a new one.
        if (busy) cancel?.Cancel(); else send();
    }

    void property_changed(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The native model is reloaded for the memory setting only while it has no Card.
        if (e.PropertyName == nameof(Session.PreciseMemory) &&
            gemma is Gemma native && native.Card == null) _ = reload();
        if (e.PropertyName == nameof(Session.ActiveModel)) Session.Library?.Mark();
        if (e.PropertyName == nameof(Session.UseAccelerator)) card_changed(watch.State);
        // Clearing server_seen makes find_server look for the server again with the new setting.
        if (e.PropertyName is nameof(Session.ServerEnabled) or nameof(Session.ServerManual))
        {
            server_seen = false;
            _ = find_server();
        }
        if (e.PropertyName == nameof(Session.AgentVerify) && gemma != null)
        {
            gemma.Verify = Session.AgentVerify;
            apply_prompt(true);
        }
        if (e.PropertyName == nameof(Session.Thinking) && gemma != null)
        {
            gemma.Thinking = Session.Thinking;
            warm(gemma);
        }
        if (e.PropertyName is nameof(Session.ToolWeb) or nameof(Session.ToolFiles) or
            nameof(Session.ToolBasic) or nameof(Session.ToolOutlook) or
            nameof(Session.ToolExcel) or nameof(Session.ToolWord)) _ = sync_tools();
        if (e.PropertyName == nameof(Session.AgentMode) && gemma != null)
        {
            gemma.MaxToolRounds = Session.AgentMode ? agent_tool_rounds : tool_rounds;
            gemma.Agent = Session.AgentMode;
            apply_prompt(true);
        }
        if (stored_settings.Contains(e.PropertyName))
            Storage.SaveSettings(Session);
    }

    /// <summary>
    /// The steps run in order. MCP servers connect first, then the server lookup is awaited when
    /// enabled, and the model loads last if it is neither loaded nor loading.
    /// </summary>
    async void opened(object sender, EventArgs e)
    {
        tint_title_bar(Colors.White, Color.Parse("#252525"));
        foreach (var server in Session.McpServers) connect_mcp(server, true);
        if (Session.ServerEnabled) await find_server();
        revalidate();
        check_update();
        if (gemma == null && !loading) await load();
    }

    void close_event(object sender, EventArgs e)
    {
        updates.Stop();
        cancel?.Cancel();
        Storage.SaveHistory(Session.History);
        foreach (var server in Session.McpServers) server.Client?.Dispose();
        warm_cancel.Cancel();
        pulse.Stop();
        watch.Dispose();
        // The model is disposed only when no reply, naming or warm-up still uses it.
        if (!busy && !naming && warming.IsCompleted) gemma?.Dispose();
    }
    void sync_page_visible() => PagePanel.IsVisible = PagePanel.Classes.Contains("open");
}
