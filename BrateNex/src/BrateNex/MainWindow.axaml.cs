/*
 * Runs the window's accelerator card panel, its network model server, model discovery, licence
 * checks and model loading. card_changed turns card state changes into panel text through
 * show_card and into short banners through announce. It calls reload when the model should move
 * onto or off the card, and measure refreshes live figures and reloads a model that stopped
 * answering. find_server adds a reachable server as a model entry, and the card, server, setup,
 * licence and choose paths all end in reload, which disposes the current model and calls load. The
 * busy, loading and naming flags, reload_pending and load_cancel make a reload requested mid-load
 * cancel that load and run again when it ends.
 */
using Avalonia;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using PRIDENEX.Remote;
using PRIDENEX.Evdabex;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;

namespace BrateNex;

public partial class MainWindow : Window
{
    // ---- Karta vs GPU ---------------------------------------------------

    private void card_changed(RKState state)
    {
        // Presence other than Absent counts as attached, including Stopped, Occupied and Dormant.
        // Comparing this with Session.Card.IsPresent, which show_card has not yet refreshed, is
        // what detects a plug or unplug edge.
        bool attached = state.Presence != RKPresence.Absent;
        // Still the previous presence here, because show_card below has not rewritten it yet.
        bool known = Session.Card.IsPresent;
        // True while the loaded model runs on the card variant; read before anything below can
        // change gemma.
        bool boosted = gemma?.Card != null;
        // Only the transition into Stopped counts, so repeated Stopped reports do not repeat the
        // announcement.
        bool lost = state.Presence == RKPresence.Stopped && shown_presence != RKPresence.Stopped;
        shown_presence = state.Presence;
        // A recorded card load failure and the block are dropped whenever the card leaves Ready or
        // reappears, so the next Ready state gets a fresh attempt.
        if (state.Presence != RKPresence.Ready || !known)
        {
            card_blocked = false;
            card_failure = null;
        }

        show_card(state);
        mark_models();

        // At most one banner per change: a plug or unplug edge wins over a lost connection, which
        // wins over the ready message.
        if (attached != known)
        {
            // The ejected flag picks the "safe to remove" wording when the unplug follows a
            // successful eject_card.
            announce(attached
                ? "Akcelerátor připojen"
                : (ejected ? "Akcelerátor můžete bezpečně vytáhnout" : "Akcelerátor odpojen"));
        }
        else if (lost && (state.Reason == RKFault.Vanished || state.Reason == RKFault.Silent))
        {
            // Vanished and Silent are the only faults that get a banner here; other Stopped
            // reasons only change the panel text.
            announce(state.Reason == RKFault.Silent
                ? "Akcelerátor přestal odpovídat"
                : "Spojení s akcelerátorem se přerušilo");
        }
        else if (state.Presence == RKPresence.Ready && !boosted && boost(Session.ActiveModel))
        {
            // Announced only when the card is Ready, no card model is loaded yet, and boost
            // accepts the active model.
            announce("Akcelerátor připraven");
        }

        // Reset after the announcement above has read it, so a later unplug without an eject uses
        // the plain wording.
        if (!attached) { ejected = false; }

        // With a card model loaded, reload when the card is no longer Ready, or when the switch is
        // off while the active model has a card variant. The && binds tighter than ||. Without a
        // card model, reload when boost now accepts the active model.
        if (boosted
            ? state.Presence != RKPresence.Ready || !Session.UseAccelerator && Session.ActiveModel?.Card != null
            : boost(Session.ActiveModel))
        {
            _ = reload();
        }
    }

    private void show_card(RKState state)
    {
        CardView view = Session.Card;
        // Prefers the info of the card the loaded model runs on, falling back to what the watcher
        // last reported.
        RKInfo? running = gemma?.Card ?? state.Info;
        bool boosted = gemma?.Card != null;

        view.IsPresent = state.Presence != RKPresence.Absent;
        // Eject is offered only while a card is present and no eject is running; eject_card
        // redraws before and after to flip this.
        view.CanEject = view.IsPresent && !ejecting;
        view.IsActive = boosted;

        view.IsKnown = running != null;
        // For example LinkGeneration 4 and LinkLanes 8 give "PCIe Gen4 x8".
        view.Link = running == null ? "—" : $"PCIe Gen{running.LinkGeneration} x{running.LinkLanes}";
        // The driver version is always appended; the firmware version only when the card reports
        // Ready, otherwise a not-running marker takes its place.
        view.Firmware = running == null
            ? "—"
            : (running.Ready ? running.Firmware + " · ovladač " : "neběží · ovladač ") + running.Driver;

        (string title, string detail) = boosted
            ? ("Aktivní", "Model běží na akcelerátoru.")
            : state.Presence switch
            {
                RKPresence.Absent => ("Odpojen", "Připojte akcelerátor a HELIBOT na něj model přesune sám."),
                RKPresence.Stopped => stopped(state.Reason),
                RKPresence.Dormant => state.Holder.Length > 0
                    ? ("Spouští se", "Do akcelerátoru se nahrává firmware.")
                    : state.Fault.Length > 0
                        ? ("Firmware se nespustil", "Nahrání firmwaru selhalo. Zkuste Restartovat, případně akcelerátor odpojte a znovu připojte. (" + state.Fault + ")")
                        : ("Čeká na firmware", "Akcelerátor je připojený, ale neběží na něm firmware. Jakmile naběhne, HELIBOT ho použije sám."),
                RKPresence.Occupied => ("Obsazen", "Akcelerátor používá jiná aplikace (" + state.Holder + "). Po jejím ukončení ho HELIBOT převezme sám."),
                _ => card_failure != null
                    ? ("Nepodařilo se spustit", card_failure.Message)
                    : !Session.UseAccelerator
                        ? ("Vypnut", "Akcelerátor je připravený, ale je vypnutý přepínačem níže.")
                        : Session.ActiveModel?.Card == null
                            ? ("Připraven", "Zvolený model nemá verzi pro akcelerátor, běží na grafice.")
                            : loading
                                ? ("Načítá model", "Model se nahrává do akcelerátoru.")
                                : ("Připraven", "Akcelerátor je připravený."),
            };
        // The default arm covers Ready and any other presence. There, a recorded card_failure
        // outranks the off switch, which outranks a model without a card variant, which outranks
        // an ongoing load.
        view.Title = title;
        view.Detail = detail;

        // While a card model runs, Load, Pace and Memory stay as measure last set them.
        if (boosted)
        {
            return;
        }
        // Without a card model the live figures are blanked, so stale numbers from an earlier card
        // session do not linger.
        view.Load = view.Pace = view.Memory = "—";
        view.MemoryShare = view.LoadShare = 0;
    }

    private void measure()
    {
        // server_tick advances only while the server option is on, so the search runs on every
        // 20th call in that state. It runs only when idle and no server entry is already listed.
        if (Session.ServerEnabled && ++server_tick % 20 == 0 && !busy && !loading
            && Session.Models.All(model => model.Backend != server_backend))
        {
            _ = find_server();
        }
        // A remote model whose connection died is reloaded, which drops it and loads it again or
        // falls back.
        if (gemma is RemoteModel remote && !remote.Alive && !busy && !loading && !naming)
        {
            _ = reload();
        }
        // Null when no model is loaded or the model offers no status; the card figures are then
        // left as they are.
        RKStatus? stats = gemma?.Status();
        if (stats == null) { return; }

        CardView view = Session.Card;
        CultureInfo culture = CultureInfo.GetCultureInfo("cs-CZ");

        RKMemory? memory = stats.Memory;
        if (memory != null)
        {
            // Bytes are divided by 2^30 and shown with one decimal in Czech format: Used
            // 2147483648 and Total 8589934592 give "2,0 z 8,0 GB".
            view.Memory = (memory.Used / 1_073_741_824.0).ToString("0.0", culture) + " z "
                          + (memory.Total / 1_073_741_824.0).ToString("0.0", culture) + " GB";
            // Math.Max keeps a zero Total from dividing by zero; the example above gives a share
            // of 25.
            view.MemoryShare = 100.0 * memory.Used / Math.Max(1L, memory.Total);
        }

        // Load is a fraction: 0.456 is shown as "46 %", and the bar gets 45.6.
        view.Load = $"{Math.Round(stats.Load * 100)} %";
        view.LoadShare = stats.Load * 100;
        // A latency of zero or less means no measurement yet and shows a dash.
        view.Pace = stats.Latency > 0
            ? stats.Latency.ToString("0.0", culture) + " ms na token"
            : "—";

        // A card model that reports itself dead is reloaded, but not in the middle of a reply, a
        // load or naming.
        if (!stats.Alive && !busy && !loading && !naming)
        {
            _ = reload();
        }
    }

    private void announce(string text)
    {
        // Every banner goes through this method, so only one notice is visible at a time.
        Session.Card.Notice = text;
        CardBanner.Classes.Set("open", true);

        // Disposing the pending timer cancels whichever step of an earlier notice is still
        // scheduled, so a new notice restarts the sequence.
        notice?.Dispose();
        // The sequence opens the banner, shows the note 140 ms later, hides it after 5 s and
        // closes the banner 380 ms after that. Each step stores its timer in notice so the
        // disposal above can reach it.
        notice = DispatcherTimer.RunOnce(() =>
        {
            CardNote.Classes.Set("shown", true);
            notice = DispatcherTimer.RunOnce(() =>
            {
                CardNote.Classes.Set("shown", false);
                notice = DispatcherTimer.RunOnce(() => CardBanner.Classes.Set("open", false),
                    TimeSpan.FromMilliseconds(380));
            }, TimeSpan.FromSeconds(5));
        }, TimeSpan.FromMilliseconds(140));
    }

    /// <summary>
    /// Any reason other than Silent or Released, Vanished included, falls to the disconnected text.
    /// </summary>
    private static (string Title, string Detail) stopped(RKFault reason) => reason switch
    {
        RKFault.Silent => ("Neodpovídá", "Akcelerátor přestal odpovídat. HELIBOT ho kvůli bezpečnosti přestal používat a pokračuje na grafice. Zkuste Restartovat, případně akcelerátor odpojte a znovu připojte."),
        RKFault.Released => ("Uvolněn", "HELIBOT akcelerátor uvolnil, můžete ho bezpečně vytáhnout. Pokud ho chcete dál používat, klikněte na Restartovat."),
        _ => ("Odpojen", "Spojení s akcelerátorem se přerušilo. HELIBOT na něj kvůli bezpečnosti nesahá a pokračuje na grafice. Odpojte ho a znovu připojte."),
    };

    /// <summary>
    /// Reads the fault straight from RKSwitch rather than from a watcher state; only the last arm
    /// promises that the model is reloaded.
    /// </summary>
    private static string card_lost() => RKSwitch.Fault switch
    {
        RKFault.Vanished or RKFault.Removed => "Akcelerátor se odpojil, odpověď se nedokončila. HELIBOT pokračuje na grafice.",
        RKFault.Released => "Akcelerátor byl uvolněn k odpojení, odpověď se nedokončila. HELIBOT pokračuje na grafice.",
        _ => "Akcelerátor přestal odpovídat, odpověď se nedokončila. Model se načte znovu.",
    };

    private void restart_card()
    {
        // When rearming is refused, the card is left untouched and the user is told to unplug and
        // replug it.
        if (!RKSwitch.Rearm())
        {
            announce("Akcelerátor nejdřív odpojte a znovu připojte");
            return;
        }
        // Clearing the block and the stored failure lets the next load try the card again; the
        // refresh then pushes a fresh state before the reload.
        card_blocked = false;
        card_failure = null;
        watch.Refresh();
        _ = reload();
    }

    // ---- Uvolnění akcelerátoru -------------------------------------------

    private async Task eject_card()
    {
        // Repeated clicks and clicks with no card present are ignored.
        if (ejecting || !Session.Card.IsPresent)
        {
            return;
        }

        ejecting = true;
        // Redraws at once so CanEject turns false while the eject runs.
        show_card(watch.State);

        RKRelease release;
        try
        {
            // Stops a running reply and any running load, then waits up to 40 × 50 ms = 2 s for
            // the busy, naming and loading flags to clear.
            cancel?.Cancel();
            if (loading) { load_cancel?.Cancel(); }
            for (int wait = 0; (busy || naming || loading) && wait < 40; wait++)
            {
                await Task.Delay(50);
            }

            // The card model is disposed only once everything is idle. gemma is nulled first so
            // measure, in_use and other callers stop touching it during disposal, which runs off
            // the UI thread.
            if (gemma?.Card != null && !busy && !naming && !loading)
            {
                IModel previous = gemma;
                gemma = null!;
                Session.IsConnected = false;

                await stop_warming();
                await Task.Run(previous.Dispose);
            }

            // Set before the eject call so that a card_changed fired by the release already picks
            // the "safe to remove" wording.
            ejected = true;
            release = await Task.Run(RKSwitch.Eject);
        }
        finally
        {
            // Runs even if the eject throws, so the eject button does not stay disabled.
            ejecting = false;
            show_card(watch.State);
        }

        // Any result other than Done takes back the "safe to remove" wording. Held names the
        // process that holds the card.
        if (release.Result != RKEjection.Done)
        {
            // Reset so that the next unplug does not claim the card had been released.
            ejected = false;
            string text = release.Result == RKEjection.Held
                ? "Akcelerátor drží " + release.Holder
                : "Windows ho neuvolnil, ale HELIBOT ano, můžete ho vytáhnout";
            announce(text);
        }

        // After the card model was disposed, reload loads the active model again, normally away
        // from the card.
        if (gemma == null)
        {
            _ = reload();
        }
    }

    // ---- Vzdálený server ------------------------------------------------

    private string server_token() => Session.ServerToken.Trim().ToUpperInvariant();

    /// <summary>
    /// An PRIDENEXLinkException means the server answered but the handshake failed. Any other error is
    /// treated as no answer.
    /// </summary>
    private static string server_failure(Exception error, string address)
        => error is PRIDENEXLinkException
            ? "Token nesouhlasí nebo na adrese neběží PRIDENEX Server."
            : "Server na adrese " + address + " neodpovídá.";

    /// <summary>
    /// Clearing server_seen makes the next successful find_server switch to the server entry again.
    /// </summary>
    private void drop_server()
    {
        server_seen = false;
        HeliModel? remote = Session.Models
            .FirstOrDefault(m => m.Backend == server_backend);
        if (remote == null)
        {
            return;
        }
        // When the removed entry was active, selection falls back to the local model remembered
        // before switching to the server, or else to the first entry.
        bool wasActive = Session.ActiveModel == remote;
        Session.Models.Remove(remote);
        if (wasActive)
        {
            Session.ActiveModel = Session.Models.FirstOrDefault(m => m.Id == local_model)
                ?? Session.Models.FirstOrDefault();
        }
    }

    /// <summary>
    /// Each call takes a new round number. Any await that returns after a newer call has started
    /// sees the mismatch and returns, so only the latest search writes status or models.
    /// </summary>
    private async Task find_server()
    {
        int round = ++server_round;
        // Turning the option off clears the list and releases the server, which reloads if the
        // server model was active.
        if (!Session.ServerEnabled)
        {
            Session.ServerStatus = "Model ze serveru v síti, například DGX Spark";
            Session.Servers.Clear();
            release_server();
            return;
        }
        string address = Session.ServerAddress.Trim();

        try
        {
            if (!Session.ServerManual)
            {
                // While a server is already in use, background searches keep the current status
                // text instead of flashing search messages.
                if (!server_seen)
                {
                    Session.ServerStatus = "Hledám servery v okolí…";
                }
                Session.ServerSearching = true;
                List<PRIDENEXServerInfo> found;
                try
                {
                    found = await PRIDENEXBeacon.FindAsync(900);
                }
                finally
                {
                    // Only the latest round may clear the searching flag; an older round finishing
                    // late must not hide a newer search.
                    if (round == server_round)
                    {
                        Session.ServerSearching = false;
                    }
                }
                if (round != server_round)
                {
                    return;
                }

                list_servers(found);
                Session.ServerSearching = false;
                if (Session.Servers.Count == 0)
                {
                    Session.ServerStatus = "V okolí nebyl nalezen žádný server.";
                    release_server();
                    return;
                }
                // The server the user clicked is kept while it is still listed; otherwise the
                // first found server is used.
                address = (Session.Servers.FirstOrDefault(s => s.Address == server_pick)
                           ?? Session.Servers[0]).Address;
            }
            else if (address.Length == 0)
            {
                Session.ServerStatus = "Zadejte adresu serveru.";
                release_server();
                return;
            }
            // The token is checked before any connection attempt; an invalid one releases the
            // server like a failed search does.
            if (!PRIDENEXLink.Valid(server_token()))
            {
                Session.ServerStatus = "Zadejte token serveru: 64 znaků, které server vypíše při spuštění.";
                release_server();
                return;
            }

            // Already connected to this address: only the active markers are refreshed and no new
            // connection is made.
            if (gemma is RemoteModel current && current.Alive
                && current.Address == RemoteModel.Normalize(address))
            {
                mark_servers();
                return;
            }

            if (!server_seen)
            {
                Session.ServerStatus = "Připojuji se k " + address + "…";
            }
            using RemoteModel connected = await RemoteModel.ConnectAsync(address, server_token());
            if (round != server_round)
            {
                return;
            }
            Session.ServerStatus = "Připojeno · " + connected.Server + " · " + connected.Model;

            HeliModel? remote = Session.Models
                .FirstOrDefault(m => m.Backend == server_backend);
            // The entry is rebuilt only when the address or model name changed. Order -1 and index
            // 0 put it ahead of local models.
            if (remote == null || remote.Path != connected.Address || remote.Name != connected.Model)
            {
                bool selected = remote != null && Session.ActiveModel == remote;
                if (remote != null)
                {
                    Session.Models.Remove(remote);
                }
                remote = new HeliModel
                {
                    Id = server_backend,
                    Path = connected.Address,
                    Name = connected.Model,
                    Quantization = "SERVER",
                    Description = connected.Server,
                    Backend = server_backend,
                    Order = -1,
                };
                Session.Models.Insert(0, remote);
                // When the replaced entry was the selected one, clearing server_seen lets choose
                // below switch to the new entry.
                if (selected)
                {
                    server_seen = false;
                }
            }

            // Once the server was seen, later periodic searches stop here and do not reselect it
            // over the user's choice.
            if (server_seen)
            {
                return;
            }
            server_seen = true;

            // Remembers the local selection so drop_server can return to it when the server goes
            // away.
            if (Session.ActiveModel?.Backend != server_backend)
            {
                local_model = Session.ActiveModel?.Id;
            }
            // The switch happens only on the first success after server_seen was cleared.
            choose(remote);
        }
        catch (Exception error) when (error is PRIDENEXLinkException or System.Net.Sockets.SocketException
                                          or IOException or OperationCanceledException)
        {
            // A failure from a superseded round is ignored so it cannot undo a newer success.
            if (round != server_round)
            {
                return;
            }
            Session.ServerStatus = server_failure(error, address);
            release_server();
        }
    }

    private void release_server()
    {
        // Read before drop_server changes the active model, so a reload only happens when the
        // server model was actually in use.
        bool was = Session.ActiveModel?.Backend == server_backend;
        drop_server();
        mark_servers();
        if (was)
        {
            _ = reload();
        }
    }

    private void list_servers(List<PRIDENEXServerInfo> found)
    {
        // A server that answers several times with the same name, port and model is listed once,
        // preferring an answer from a non-loopback address over 127.0.0.1.
        List<PRIDENEXServerInfo> list = found
            .GroupBy(server => (server.Name, server.Port, server.Model))
            .Select(group => group.FirstOrDefault(server => server.Address != "127.0.0.1") ?? group.First())
            .ToList();

        // When the endpoints match the current list in order, the items are kept unchanged, so
        // their IsActive flags and the UI do not flicker on every search.
        if (list.Select(server => server.Endpoint).SequenceEqual(Session.Servers.Select(item => item.Address)))
        {
            return;
        }
        Session.Servers.Clear();
        foreach (PRIDENEXServerInfo server in list)
        {
            Session.Servers.Add(new ServerItem
            {
                Name = server.Name,
                Model = server.Model,
                Address = server.Endpoint,
            });
        }
        mark_servers();
    }

    private void mark_servers()
    {
        // Only a live remote connection marks an item; both sides are compared in normalized form.
        string? active = gemma is RemoteModel current && current.Alive ? current.Address : null;
        foreach (ServerItem item in Session.Servers)
        {
            item.IsActive = active != null && RemoteModel.Normalize(item.Address) == active;
        }
    }

    private void server_pressed(object? sender, PointerPressedEventArgs e)
    {
        // Marked handled so the press does not also reach parent controls.
        e.Handled = true;
        // Pressing the server already in use does nothing; another server becomes the pick and a
        // search switches to it.
        if (sender is Control { DataContext: ServerItem item } && !item.IsActive)
        {
            server_pick = item.Address;
            server_seen = false;
            _ = find_server();
        }
    }

    // ---- Model ----------------------------------------------------------

    private void discover_models(string? preferred)
    {
        // The server entry comes from find_server, not from the folder scan, so it is carried over
        // and kept first.
        HeliModel? remote = Session.Models
            .FirstOrDefault(m => m.Backend == server_backend);
        Session.Models.Clear();
        if (remote != null)
        {
            Session.Models.Add(remote);
        }
        foreach (HeliModel model in HeliModel.Discover(models_root))
        {
            Session.Models.Add(model);
        }

        // The preferred id may name either a model or its card variant. Without a match, the first
        // local model is chosen, then the server entry, then none.
        Session.ActiveModel = Session.Models.FirstOrDefault(m => m.Id == preferred || m.Card?.Id == preferred)
                              ?? Session.Models.FirstOrDefault(m => m.Backend != server_backend)
                              ?? Session.Models.FirstOrDefault();
        Session.ModelName = Session.ActiveModel?.Name ?? "Žádný model";

        mark_models();

        Session.Library?.Mark();
    }

    private bool in_use(string file)
    {
        // Nothing is in use while no model is loaded.
        if (gemma == null || Session.ActiveModel is not { } model)
        {
            return false;
        }

        // Only file names are compared, case-insensitively, so a file of the same name in another
        // folder also counts as in use.
        if (string.Equals(Path.GetFileName(model.Path), file, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The card variant's file counts only while the loaded model actually runs on the card.
        if (gemma.Card is not null && model.Card is { } variant)
        {
            return string.Equals(Path.GetFileName(variant.Path), file, StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    private void setup_finished(string? chosen)
    {
        // The licence view is refreshed first so the check below sees the state that setup just
        // left.
        Session.License?.Load();
        string? previous = Session.ActiveModel?.Id;
        discover_models(chosen ?? previous);
        // Without a licence, setup opens again and no model is loaded.
        if (Licensing.Current == null)
        {
            Setup.Open();
            return;
        }
        // Reloads only when nothing is loaded or setup changed the active model, so a running
        // model is not restarted needlessly.
        if (gemma == null || Session.ActiveModel?.Id != previous)
        {
            _ = reload();
        }
        _ = check_update();
    }

    private async Task check_update()
    {
        // Update checks wait while setup is on screen.
        if (!Setup.IsVisible && Session.Update is { } update)
        {
            await update.CheckAsync();
        }
    }

    private void license_lost()
    {
        // Stops any reply, closes the open page and returns to setup. reload then disposes the
        // loaded model, and load continues only if Licensing.Current is non-null.
        cancel?.Cancel();
        close_page();
        Setup.Open();
        _ = reload();
    }

    private async Task revalidate()
    {
        if (Licensing.Current is not { } info)
        {
            return;
        }

        ActivationReply reply = await api.ActivateAsync(info.Code, Licensing.MachineId, Environment.MachineName);

        // A granted reply with a new token replaces the stored one; Revoked or Expired removes the
        // licence. Any other reply keeps the current licence.
        if (reply.Status == ActivationStatus.Granted && reply.Token is { } refreshed)
        {
            Licensing.Accept(refreshed);
        }
        else if (reply.Status is ActivationStatus.Revoked or ActivationStatus.Expired)
        {
            Licensing.Forget();
            Session.License?.Load();
            license_lost();
            return;
        }

        Session.License?.Load();
    }

    private async Task reload()
    {
        // While a reply, a load or naming runs, the request is only recorded. A running load is
        // cancelled, and its finally block calls reload again.
        if (busy || loading || naming)
        {
            reload_pending = true;
            if (loading)
            {
                load_cancel?.Cancel();
            }
            return;
        }
        // Cleared before the work, so a request made during this reload is recorded anew.
        reload_pending = false;

        // The old model is detached before disposal so nothing reaches it meanwhile; disposal runs
        // on the thread pool.
        if (gemma != null)
        {
            IModel previous = gemma;
            gemma = null!;
            Session.IsConnected = false;

            await stop_warming();
            await Task.Run(previous.Dispose);
        }

        await load();
    }

    private async Task load()
    {
        // With no model selected or no licence, nothing is loaded and the UI state is left as it
        // is.
        if (Session.ActiveModel is not { } model || Licensing.Current == null)
        {
            return;
        }
        loading = true;

        Session.IsConnected = false;
        Session.ModelName = model.Name;
        Session.Memory = "Načítám…";
        Session.AcceleratorName = "Načítám model";
        Session.LoadProgress = 0;
        Session.Accelerator = AcceleratorInfo.Empty;
        Session.IsLoading = true;
        Input.PlaceholderText = "Načítám model";

        // real is the loader's reported progress; shown rises at most 0.02 per 100 ms tick and
        // never past real or 1. When real jumps to 0.5, the bar needs 25 ticks, about 2.5 s, to
        // catch up.
        double real = 0;
        double shown = 0;
        DispatcherTimer creep = new() { Interval = TimeSpan.FromMilliseconds(100) };
        creep.Tick += (_, _) =>
        {
            shown = Math.Min(real, Math.Min(1.0, shown + 0.02));
            Session.LoadProgress = shown;
        };
        creep.Start();

        CancellationTokenSource stop = new();
        // Stored so reload and eject_card can cancel this load.
        load_cancel = stop;
        bool ready = false;
        // boost decides whether the card variant is loaded; the panel is redrawn at once so it
        // shows the load.
        bool on_card = boost(model);
        show_card(watch.State);

        try
        {
            GemmaOptions options = new()
            {
                Thinking = Session.Thinking,
                Temperature = 0.6f,
                MaxBeams = 8,
                HalfCache = !Session.PreciseMemory,
                SystemPrompt = system_prompt(),
                MaxToolRounds = Session.AgentMode ? agent_tool_rounds : tool_rounds,
                Agent = Session.AgentMode,
                Verify = Session.AgentVerify,
            };
            // Remote settings are copied after connecting, because options only reaches the local
            // loader.
            if (model.Backend == server_backend)
            {
                try
                {
                    gemma = await RemoteModel.ConnectAsync(model.Path, server_token(), stop.Token);
                }
                catch (Exception error) when (error is not OperationCanceledException || !stop.IsCancellationRequested)
                {
                    Session.ServerStatus = server_failure(error, model.Path);
                    drop_server();
                    reload_pending = true;
                    return;
                }
                gemma.Thinking = options.Thinking;
                gemma.SystemPrompt = options.SystemPrompt;
                gemma.MaxToolRounds = options.MaxToolRounds;
                gemma.Agent = options.Agent;
                gemma.Verify = options.Verify;
            }
            else
            {
                try
                {
                gemma = await Gemma.LoadAsync(on_card ? model.Card!.Path : model.Path, options,
                    p => Dispatcher.UIThread.Post(() => real = p),
                    stop.Token);
                }
                catch (Exception error) when (on_card && error is not OperationCanceledException)
                {
                    // A failed card load blocks the card and keeps the failure for the panel text,
                    // then restarts progress and loads the regular model file. A failure of that
                    // second load reaches the general handler.
                    card_blocked = true;
                    card_failure = LoadErrors.Describe(error, "");
                    real = shown = 0;
                    gemma = await Gemma.LoadAsync(model.Path, options,
                    p => Dispatcher.UIThread.Post(() => real = p),
                    stop.Token);
                }
            }
            builtin_tools = register_tools(gemma);
            creep.Stop();
            Session.LoadProgress = 1;
            Session.AcceleratorName = gemma.Device;
            Session.Accelerator = describe(gemma);
            // Local non-card models show quantization and cache width: "Q4 · KV16". An empty
            // quantization gives " · KV16", which TrimStart reduces to "KV16".
            Session.Memory = gemma is RemoteModel remote
                ? remote.Quantization
                : gemma.Card != null
                    ? (model.Card ?? model).Quantization
                    : $"{model.Quantization} · KV{(Session.PreciseMemory ? 32 : 16)}".TrimStart(' ', '·');

            Session.IsConnected = true;
            Session.ContextLength = gemma.ContextLength;
            Input.PlaceholderText = "Napište zprávu";
            ready = true;
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            // Cancelled after a model was already assigned: it is disposed off the UI thread so a
            // half-finished load leaves nothing behind.
            if (gemma != null)
            {
                IModel abandoned = gemma;
                gemma = null!;
                await Task.Run(abandoned.Dispose);
            }
        }
        catch (Exception error)
        {
            // The error text includes the installed graphics adapter names for the tooltip.
            LoadError failure = LoadErrors.Describe(error, graphics_names());
            Session.Memory = "Chyba " + failure.Code;
            Session.AcceleratorName = failure.Tooltip;

            Input.PlaceholderText = "Model není dostupný (" + failure.Code + ") – podrobnosti po najetí na kartu modelu";
        }
        finally
        {
            // Runs on every exit, including the early return after a failed server connection.
            creep.Stop();
            load_cancel = null;
            stop.Dispose();
            loading = false;
            Session.IsLoading = false;
            show_card(watch.State);
            mark_models();
            mark_servers();

            // A pending reload takes priority and replaces the model just loaded; tools are synced
            // only when this load succeeded and no reload follows.
            if (reload_pending && !busy)
            {
                _ = reload();
            }
            else if (ready)
            {
                sync_tools();
            }
        }
    }

    private void tint_title_bar(Color background, Color text)
    {
        // Older Windows builds and windows without a native handle keep the default title bar.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000, 0)
            || TryGetPlatformHandle() is not { } handle)
        {
            return;
        }
        // Packs the colours into the Windows 0x00BBGGRR form: R=0x20, G=0x30, B=0x40 give
        // 0x403020.
        int bg = background.R | (background.G << 8) | (background.B << 16);
        int fg = text.R | (text.G << 8) | (text.B << 16);
        // The first call receives the background value and the second the text value; their
        // results are ignored.
        _ = DwmSetWindowAttribute(handle.Handle, 35, ref bg, sizeof(int));
        _ = DwmSetWindowAttribute(handle.Handle, 36, ref fg, sizeof(int));
    }

    private static string graphics_names()
    {
        // Returns an empty list off Windows; the name list only adds detail to load errors.
        if (!OperatingSystem.IsWindows())
        {
            return "";
        }
        try
        {
            using Microsoft.Win32.RegistryKey? adapters =
                Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            if (adapters == null)
            {
                return "";
            }
            List<string> names = [];
            foreach (string key in adapters.GetSubKeyNames())
            {
                // Only subkeys whose names are all digits are read; their DriverDesc values are
                // collected once each.
                if (!key.All(char.IsAsciiDigit))
                {
                    continue;
                }
                using Microsoft.Win32.RegistryKey? adapter = adapters.OpenSubKey(key);
                if (adapter?.GetValue("DriverDesc") is string name && !names.Contains(name))
                {
                    names.Add(name);
                }
            }
            return string.Join(", ", names);
        }
        catch
        {
            return "";
        }
    }

    private void choose(HeliModel model)
    {
        set_models(false);
        // Choosing the model that is already loaded or loading does nothing, so repeated clicks do
        // not restart a load.
        if (model == Session.ActiveModel && (gemma != null || loading))
        {
            return;
        }

        Session.ActiveModel = model;
        _ = reload();
    }
}
