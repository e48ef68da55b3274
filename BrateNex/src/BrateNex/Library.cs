/*
 * Keeps a local folder of model files in step with a server catalog and shows each model as a
 * bindable row in an installed or an available list. RefreshAsync merges the catalog, the files
 * found on disk and the detected hardware into LibraryModel rows. Downloads, deletes and
 * accelerator toggles each end either in a refresh or in an in-place update of one row, followed
 * by the Changed event. Only one download runs at a time: fetch blocks every other row, and Cancel
 * signals through the shared download token source. Progress reports and the delete-confirmation
 * timeout are posted back to the Avalonia UI thread, and Message carries the latest outcome across
 * the refresh that follows it.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;

namespace BrateNex;

/// <summary>
/// One row of the library. The Can* and AcceleratorEnabled flags are computed from the private
/// state fields, so every state setter raises them again through refresh.
/// </summary>
public sealed class LibraryModel : Observable
{
    /// <summary>
    /// These fields are written through their properties so that the derived flags are raised. The
    /// exceptions are SetAccelerated, which still raises SizeText, and the Mark/refresh paths.
    /// </summary>
    private bool installed, active, accelerated, accelerator_installed;
    private bool downloading, confirming, blocked, recommended;
    private double progress;
    private string detail = "", progress_text = "";

    public required string Id { get; init; }
    public required string File { get; init; }
    public required string Name { get; init; }
    public string Quantization { get; init; } = "";
    public string Description { get; init; } = "";
    public string Url { get; init; } = "";
    public double RamGb { get; init; }
    public long Size { get; init; }
    public string? AcceleratorFile { get; init; }
    public long AcceleratorSize { get; init; }
    public string AcceleratorUrl { get; init; } = "";
    public bool Fits { get; init; } = true;
    public int Order { get; init; }
    /// <summary>
    /// refresh runs after Set because CanUse, CanDownload and the other derived flags read the
    /// fields directly and would not notify bindings on their own.
    /// </summary>
    public bool IsInstalled { get => installed; set { Set(ref installed, value); refresh(); } }
    public bool IsActive { get => active; set { Set(ref active, value); refresh(); } }
    public bool IsDownloading { get => downloading; set { Set(ref downloading, value); refresh(); } }
    public bool IsConfirming { get => confirming; set { Set(ref confirming, value); refresh(); } }
    public bool IsBlocked { get => blocked; set { Set(ref blocked, value); refresh(); } }
    public bool AcceleratorInstalled
    {
        get => accelerator_installed;
        set { Set(ref accelerator_installed, value); Raise(nameof(AcceleratorText)); }
    }

    public bool Accelerated
    {
        get => accelerated;
        set
        {
            // Returning early on an unchanged value keeps AcceleratedChanged from firing again,
            // which matters because its handler may start a download or delete a file.
            if (accelerated == value) return;
            // SizeText is raised here too, since a model not yet installed changes no state that
            // would raise it.
            Set(ref accelerated, value);
            Raise(nameof(SizeText));
            // Raised only by this user-facing setter. ModelLibrary wires it to
            // accelerated_changed, while its own writes go through SetAccelerated so they do not
            // re-enter that handler.
            AcceleratedChanged?.Invoke(this);
        }
    }

    public bool IsRecommended { get => recommended; set => Set(ref recommended, value); }
    public bool HasDescription => Description.Length > 0;
    public bool CanAccelerate => AcceleratorFile is not null;
    /// <summary>
    /// For example, an installed row that is not active but is confirming a delete reports false
    /// until the confirmation is cleared.
    /// </summary>
    public bool CanUse => installed && !active && !downloading && !blocked && !confirming;
    /// <summary>
    /// Sideloaded rows are built with an empty Url, so they can never be downloaded. A row whose
    /// Fits is false cannot be downloaded either.
    /// </summary>
    public bool CanDownload => !installed && !downloading && !blocked && Url.Length > 0 && Fits;
    public bool CanDelete => installed && !active && !downloading && !confirming;
    public bool AcceleratorEnabled => !downloading && !blocked;
    public string Detail { get => detail; set => Set(ref detail, value); }
    public double Progress { get => progress; set => Set(ref progress, value); }
    public string ProgressText { get => progress_text; set => Set(ref progress_text, value); }
    /// <summary>
    /// Bytes are divided by 2^30. With a Size of 4,294,967,296 and an AcceleratorSize of
    /// 1,073,741,824 while Accelerated, this gives 5.0, which Gigabytes renders as "5 GB".
    /// </summary>
    public string SizeText => ModelLibrary.Gigabytes((Size + (Accelerated ? AcceleratorSize : 0)) / 1_073_741_824.0);

    public string AcceleratorText => AcceleratorInstalled
        ? "Staženo, poběží na kartě RK1828, když bude připojená"
        : "Verze pro kartu RK1828 · " + ModelLibrary.Gigabytes(AcceleratorSize / 1_073_741_824.0) + " ke stažení";

    internal Action<LibraryModel>? AcceleratedChanged;
    /// <summary>
    /// Changes the tick without invoking AcceleratedChanged. RefreshAsync uses it for the initial
    /// state, and accelerated_changed uses it to roll back after a failed fetch or delete.
    /// </summary>
    internal void SetAccelerated(bool value)
    {
        Set(ref accelerated, value); Raise(nameof(SizeText));
    }

    /// <summary>
    /// Notifies every property that bindings may need after a state flag flips, including SizeText.
    /// </summary>
    private void refresh()
    {
        Raise(nameof(CanUse)); Raise(nameof(CanDownload)); Raise(nameof(CanDelete));
        Raise(nameof(AcceleratorEnabled)); Raise(nameof(SizeText));
    }
}

/// <summary>
/// card reports whether the accelerator is connected, active returns the id of the current model,
/// and loaded says whether a given file name is in use. All three are delegates supplied by the
/// owner.
/// </summary>
public sealed class ModelLibrary : Observable
{
    private static readonly System.Globalization.CultureInfo czech = System.Globalization.CultureInfo.GetCultureInfo("cs-CZ");
    private readonly HeliBotApi api;
    private readonly Func<bool> card;
    private readonly Func<string> active;
    private readonly Func<string, bool> loaded;
    private HardwareInfo? hardware;
    /// <summary>
    /// download is replaced by each fetch and is what Cancel signals. confirm is replaced by each
    /// AskDelete, which cancels the previous pending timeout.
    /// </summary>
    private CancellationTokenSource? download, confirm;
    private bool loading, offline, has_active;
    /// <summary>
    /// The initial active_name matches the fallback that summarize writes when no row is active.
    /// </summary>
    private string message = "", active_name = "Modely HELIBOT", active_detail = "", summary = "", disk_text = "", usage_text = "";
    private double disk_used;
    public string Folder { get; }
    public ObservableCollection<LibraryModel> Installed { get; } = [];
    public ObservableCollection<LibraryModel> Available { get; } = [];
    public string ActiveName { get => active_name; private set => Set(ref active_name, value); }
    public string ActiveDetail { get => active_detail; private set => Set(ref active_detail, value); }
    public bool HasActive { get => has_active; private set => Set(ref has_active, value); }
    public string Summary { get => summary; private set => Set(ref summary, value); }
    public string DiskText { get => disk_text; private set => Set(ref disk_text, value); }
    public double DiskUsed { get => disk_used; private set => Set(ref disk_used, value); }
    public string UsageText { get => usage_text; private set => Set(ref usage_text, value); }
    public string Message { get => message; private set { Set(ref message, value); Raise(nameof(HasMessage)); } }
    public bool HasMessage => message.Length > 0;
    public bool Loading { get => loading; private set => Set(ref loading, value); }
    public bool Offline { get => offline; private set { Set(ref offline, value); Raise(nameof(EmptyText)); } }
    public string EmptyText => offline ? "Nabídka modelů se načítá ze serveru HELIBOT, který teď není dostupný." : "Všechny modely z nabídky už máte v počítači.";
    public bool HasInstalled => Installed.Count > 0;
    public bool HasAvailable => Available.Count > 0;
    public event Action? Changed;
    public event Action<string>? Use;

    public ModelLibrary(HeliBotApi api, string folder, Func<bool> card, Func<string> active, Func<string, bool> loaded)
    {
        this.api = api; this.card = card; this.active = active; this.loaded = loaded; Folder = folder;
    }

    /// <summary>
    /// Values under 0.1 are shown in MB with a floor of 1, values under 10 get one decimal, and
    /// larger ones are rounded to whole numbers, all in Czech formatting. So 0.05 becomes 51.2,
    /// shown as "51 MB"; 3.46 becomes "3,5 GB"; 12.4 becomes "12 GB"; and 0 becomes "1 MB".
    /// </summary>
    public static string Gigabytes(double value)
    {
        return value < 0.1
            ? Math.Max(1, value * 1024).ToString("0", czech) + " MB"
            : value.ToString(value < 10 ? "0.#" : "0", czech) + " GB";
    }

    /// <param name="message">What a download or delete just said; it stays shown across the refresh that follows.</param>
    public async Task RefreshAsync(string message = "")
    {
        // Skipped during a download because rebuilding the lists would swap out the rows that
        // fetch is updating and later unblocks through Installed and Available.
        if (Loading || Installed.Concat(Available).Any(model => model.IsDownloading)) return;
        Loading = true; Message = message;
        try
        {
            bool connected = card();
            // Hardware is detected once on the thread pool. Later refreshes only copy the record
            // with the current accelerator state.
            hardware ??= await Task.Run(() => Hardware.Detect(Folder, connected));
            hardware = hardware with { Accelerator = connected };
            IReadOnlyList<CatalogModel> catalog;
            // An unreachable server degrades to the models already here, which still work offline.
            try { catalog = await api.ModelsAsync(); Offline = false; }
            catch (ApiException error) { catalog = []; Offline = true; Message = error.Message + " Zobrazuji jen modely v tomto počítači."; }
            List<string> existing = files();
            List<HeliModel> found = HeliModel.Discover(Folder);
            // Catalog entries flagged Accelerator are companions to base models, not rows of their
            // own. Hardware.Companion still looks them up in the full catalog.
            var offered = catalog.Where(model => !model.Accelerator).ToList();
            // A sideloaded model that the catalog doesn't know is offered too, not hidden.
            foreach (HeliModel model in found.Where(model => offered.All(item => item.Id != model.Id)))
                offered.Add(new(Path.GetFileName(model.Path), model.Id, false, model.Name, model.Quantization,
                    model.Description, "", model.RamGb, model.Order, "", length(model.Path), ""));
            CatalogModel? recommended = Hardware.Recommend(offered, hardware, existing);
            var rows = new List<LibraryModel>();
            // Rows are sorted by Order, with ties broken by the smaller RamGb first.
            foreach (CatalogModel model in offered.OrderBy(model => model.Order).ThenBy(model => model.RamGb))
            {
                CatalogModel? companion = Hardware.Companion(catalog, model);
                // A file from the discovered model's Card takes precedence over the file name of
                // the catalog companion.
                HeliModel? local = found.FirstOrDefault(item => item.Id == model.Id)?.Card;
                string? accelerator_file = local is not null ? Path.GetFileName(local.Path) : companion?.File;
                // Presence is judged by file name without regard to case, matching the list that
                // files() returns.
                bool installed = existing.Contains(model.File, StringComparer.OrdinalIgnoreCase);
                bool has_accelerator = accelerator_file is not null && existing.Contains(accelerator_file, StringComparer.OrdinalIgnoreCase);
                // Installed rows report the real length on disk; rows not yet downloaded report
                // the catalog size.
                LibraryModel row = new()
                {
                    Id = model.Id,
                    File = model.File,
                    Name = model.Name.Length > 0 ? model.Name : model.Id,
                    Quantization = model.Quantization,
                    Description = model.Description,
                    RamGb = model.RamGb,
                    Size = installed ? length(Path.Combine(Folder, model.File)) : model.Size,
                    Url = model.Url,
                    AcceleratorFile = accelerator_file,
                    AcceleratorUrl = companion?.Url ?? "",
                    AcceleratorSize = has_accelerator ? length(Path.Combine(Folder, accelerator_file!)) : companion?.Size ?? 0,
                    Fits = Hardware.Fits(model, hardware),
                    Order = model.Order
                };
                row.IsInstalled = installed;
                row.AcceleratorInstalled = has_accelerator;
                // An installed row is ticked exactly when its accelerator file is present. A row
                // not yet downloaded starts ticked when a variant exists and the card is
                // connected, so the variant is downloaded along with it.
                row.SetAccelerated(installed ? has_accelerator : accelerator_file is not null && connected);
                // The recommendation only marks rows that are not yet installed.
                row.IsRecommended = model == recommended && !installed;
                row.Detail = detail(row);
                // The handler is attached after the initial state is set, so building the row
                // triggers no download or delete.
                row.AcceleratedChanged = accelerated_changed;
                rows.Add(row);
            }
            // Both lists are cleared only once every row is built, so bindings see a single swap.
            Installed.Clear(); Available.Clear();
            foreach (LibraryModel row in rows)
                (row.IsInstalled ? Installed : Available).Add(row);
            Mark();
            Raise(nameof(HasInstalled)); Raise(nameof(HasAvailable));
        }
        finally { Loading = false; }
    }

    /// <summary>
    /// Marks as active the installed row whose Id equals the owner's current model id, then
    /// refreshes the header and disk figures. Available rows are never marked.
    /// </summary>
    public void Mark()
    {
        string current = active.Invoke();
        foreach (LibraryModel model in Installed) model.IsActive = model.Id == current;
        summarize();
    }

    /// <summary>
    /// The folder is created first so opening it still works before any model has been downloaded;
    /// failures are reported through Message.
    /// </summary>
    public void OpenFolder()
    {
        try
        {
            Directory.CreateDirectory(Folder);
            Process.Start(new ProcessStartInfo(Folder) { UseShellExecute = true });
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        { Message = "Složku s modely se nepodařilo otevřít: " + error.Message; }
    }

    public void Choose(LibraryModel model)
    {
        if (model.CanUse) Use?.Invoke(model.Id);
    }

    public async Task DownloadAsync(LibraryModel model)
    {
        // The same guard as in RefreshAsync: a second download cannot start while one is running.
        if (!model.CanDownload || Installed.Concat(Available).Any(item => item.IsDownloading)) return;
        var files = new List<(string, string, long)> { (model.File, model.Url, model.Size) };
        // A ticked accelerator makes the accelerated file part of what gets downloaded.
        if (model.Accelerated && model.AcceleratorFile is { } accelerated && model.AcceleratorUrl.Length > 0)
            files.Add((accelerated, model.AcceleratorUrl, model.AcceleratorSize));
        // On success the refresh keeps fetch's message. On failure there is no refresh, so fetch's
        // explanation stays on screen.
        if (await fetch(model, files)) { await RefreshAsync(Message); Changed?.Invoke(); }
    }

    /// <summary>
    /// The token source is shared, so the row check keeps a click on an idle row from cancelling
    /// another row's download.
    /// </summary>
    public void Cancel(LibraryModel model) { if (model.IsDownloading) download?.Cancel(); }

    public void AskDelete(LibraryModel model)
    {
        if (!model.CanDelete) return;
        // Only one row confirms at a time: choosing another row clears the previous one.
        foreach (LibraryModel item in Installed) item.IsConfirming = item == model;
        confirm?.Cancel();
        confirm = new CancellationTokenSource();
        CancellationToken token = confirm.Token;
        // After 8 seconds the confirmation lapses. A cancelled delay skips the continuation
        // (OnlyOnRanToCompletion), and the reset is posted to the UI thread because the
        // continuation runs on the default scheduler.
        Task.Delay(TimeSpan.FromSeconds(8), token).ContinueWith(_ =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() => model.IsConfirming = false),
            token, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
    }

    public void KeepModel(LibraryModel model) => model.IsConfirming = false;

    public async Task DeleteAsync(LibraryModel model)
    {
        model.IsConfirming = false;
        // Checked again here because the row may have become active since CanDelete was evaluated.
        if (!model.IsInstalled || model.IsActive) return;
        // The accelerated file is deleted together with the base one, or not at all.
        List<string> targets = [model.File];
        if (model.AcceleratorInstalled && model.AcceleratorFile is { } accelerated) targets.Add(accelerated);
        // If either file is in use, neither is deleted.
        if (targets.Any(loaded))
        {
            Message = model.Name + " se právě používá. Přepněte nejdřív na jiný model.";
            return;
        }
        try
        {
            foreach (string name in targets) File.Delete(Path.Combine(Folder, name));
            // SizeText is read here, before the refresh replaces the row.
            Message = model.Name + " je smazaný, uvolnilo se " + model.SizeText + ".";
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        { Message = model.Name + " se nepodařilo smazat: " + error.Message; }
        // The refresh runs whether or not the delete succeeded, so the lists reflect what is
        // actually on disk.
        await RefreshAsync(Message); Changed?.Invoke();
    }

    /// <summary>
    /// Runs as a fire-and-forget handler from the Accelerated setter. For a row not yet downloaded,
    /// only the Detail text changes, because the size to download now includes or excludes the
    /// variant.
    /// </summary>
    private async void accelerated_changed(LibraryModel model)
    {
        model.Detail = detail(model);
        // An installed model's files travel with it: ticking or unticking fetches or deletes just that pair.
        if (!model.IsInstalled || model.AcceleratorFile is not { } file) return;
        if (model.Accelerated && !model.AcceleratorInstalled)
        {
            // A rollback through SetAccelerated puts the tick back without calling this handler
            // again.
            if (model.AcceleratorUrl.Length == 0 || Offline)
            {
                Message = "Verze pro akcelerátor se stahuje ze serveru HELIBOT, který teď není dostupný.";
                model.SetAccelerated(false);
                return;
            }
            if (await fetch(model, [(file, model.AcceleratorUrl, model.AcceleratorSize)])) { model.AcceleratorInstalled = true; Changed?.Invoke(); }
            else model.SetAccelerated(false); // fetch already explains why it stopped
        }
        else if (!model.Accelerated && model.AcceleratorInstalled)
        {
            // A variant file still in use cannot be removed, so the tick is restored.
            if (loaded(file))
            {
                Message = "Verze pro akcelerátor se právě používá. Přepněte HELIBOT na grafiku nebo jiný model a zkuste to znovu.";
                model.SetAccelerated(true); return;
            }
            try
            {
                File.Delete(Path.Combine(Folder, file));
                model.AcceleratorInstalled = false;
                Message = "Verze " + model.Name + " pro akcelerátor je smazaná.";
                Changed?.Invoke();
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            { Message = "Verzi pro akcelerátor se nepodařilo smazat: " + error.Message; model.SetAccelerated(true); }
        }
        // Detail and the disk summary are recomputed because AcceleratorInstalled may have changed
        // the space in use.
        model.Detail = detail(model);
        summarize();
    }

    /// <summary>
    /// Downloads the files in order, verifies each one and reports combined progress. It returns
    /// true only if every file arrived and passed verification, and puts its outcome in Message in
    /// every case.
    /// </summary>
    private async Task<bool> fetch(LibraryModel model, List<(string File, string Url, long Size)> files)
    {
        download = new CancellationTokenSource();
        CancellationToken cancel = download.Token;
        // A floor of 1 keeps the progress fraction finite when every size is 0.
        long total = Math.Max(1, files.Sum(file => file.Size));
        long finished = 0;
        model.IsDownloading = true; model.Progress = 0; model.ProgressText = "Připravuji stahování…"; Message = "";
        // Every other row is blocked for the duration; the finally block unblocks all of them.
        foreach (LibraryModel row in Installed.Concat(Available)) row.IsBlocked = row != model;
        try
        {
            foreach ((string name, string url, long size) in files)
            {
                string target = Path.Combine(Folder, name);
                // Report at most every 200 ms so the window isn't refreshed for every chunk.
                var watch = Stopwatch.StartNew();
                // start holds the first byte count reported. Speed therefore counts only bytes
                // fetched in this session, not bytes that were already on disk.
                long start = -1, shown = 0;
                await api.DownloadAsync(url, target, size, have =>
                {
                    if (start < 0) start = have;
                    // The final callback (have >= size) always passes, so the bar ends on the full
                    // figure.
                    if (watch.ElapsedMilliseconds - shown < 200 && have < size) return;
                    shown = watch.ElapsedMilliseconds;
                    // For example, 52,428,800 new bytes in 2 s give 26,214,400 B/s, which divided
                    // by 1,048,576 is shown as "25 MB/s".
                    double speed = (have - start) / Math.Max(0.001, watch.Elapsed.TotalSeconds);
                    // For files of 3 GiB and 1 GiB, total is 4 GiB. Halfway through the second
                    // file, finished is 3 GiB, so (3 + 0.5) / 4 = 0.875, shown as "88 %".
                    double done = (finished + have) / (double)total;
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        model.Progress = done;
                        model.ProgressText = done.ToString("P0", czech) + " · " + Gigabytes((finished + have) / 1_073_741_824.0)
                            + " z " + Gigabytes(total / 1_073_741_824.0) + " · " + (speed / 1_048_576).ToString("0", czech) + " MB/s";
                    });
                }, cancel);
                model.ProgressText = "Ověřuji, že je model v pořádku…";
                // Any PRIDENEXException while opening or verifying the file counts as an invalid
                // file.
                bool valid = await Task.Run(() =>
                {
                    try { return PRIDENEX.HModel.Open(target).Verify(); }
                    catch (PRIDENEX.PRIDENEXException) { return false; }
                }, cancel);
                if (!valid)
                {
                    // The bad file is removed so that files() will not count the model as
                    // installed, and the throw is handled below like any other API error.
                    File.Delete(target);
                    throw new ApiException("Stažený model je poškozený, stáhněte ho prosím znovu.");
                }
                // A file's size is added to finished only after it has verified, which is what
                // advances the base for the next file's progress.
                finished += size;
            }
            Message = model.Name + " je stažený a připravený."; return true;
        }
        catch (OperationCanceledException) { Message = "Stahování " + model.Name + " je přerušené, příště naváže tam, kde skončilo."; return false; }
        catch (ApiException error) { Message = error.Message; return false; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        { Message = "Model se nepodařilo uložit do " + Folder + ": " + error.Message; return false; }
        finally
        {
            // Runs on every exit path, including cancellation, so no row stays blocked.
            model.IsDownloading = false;
            foreach (LibraryModel row in Installed.Concat(Available)) row.IsBlocked = false;
        }
    }

    private void summarize()
    {
        LibraryModel? active = Installed.FirstOrDefault(entry => entry.IsActive);
        HasActive = active is not null;
        ActiveName = active?.Name ?? "Modely HELIBOT";
        ActiveDetail = active is null ? "Vyberte model, se kterým bude HELIBOT pracovat"
            : active.Quantization.Length > 0 ? "Aktivní model · " + active.Quantization : "Aktivní model";
        // Space in use counts each installed base file plus its variant when present. DiskUsed is
        // the used fraction of the drive, so 100 GB free of 500 GB gives 0.8.
        double used = Installed.Sum(entry => entry.Size + (entry.AcceleratorInstalled ? entry.AcceleratorSize : 0)) / 1_073_741_824.0;
        Summary = Installed.Count == 0 ? "Zatím žádný model v počítači" : count(Installed.Count) + " v počítači · " + Gigabytes(used);
        UsageText = used > 0 ? "Modely HELIBOT z toho zabírají " + Gigabytes(used) + "." : "Modely HELIBOT zatím nezabírají žádné místo.";
        (double free, double total) = disk();
        DiskText = total > 0 ? Gigabytes(free) + " volných z " + Gigabytes(total) : "nelze zjistit";
        DiskUsed = total > 0 ? 1 - free / total : 0;
    }

    private string detail(LibraryModel model)
    {
        // Installed rows show only the base file on disk. Rows not yet downloaded show SizeText,
        // which includes the variant when it is ticked.
        List<string> parts = [model.IsInstalled ? Gigabytes(model.Size / 1_073_741_824.0) + " na disku" : model.SizeText + " ke stažení",
            "potřebuje " + Gigabytes(model.RamGb) + " paměti"];
        if (!model.Fits) parts.Add("na tento počítač je příliš velký");
        return string.Join(" · ", parts);
    }

    private List<string> files()
    {
        try
        {
            // Only model files the engine opens (.hmodel, .hamodel) count as present, compared without regard to case.
            return Directory.Exists(Folder)
                ? Directory.EnumerateFiles(Folder).Select(Path.GetFileName).OfType<string>().Where(name => PRIDENEX.HModel.KindOf(name) is not null).ToList()
                : [];
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return []; }
    }

    private (double Free, double Total) disk()
    {
        try
        {
            // The drive is resolved from the root of the folder's full path. Any failure yields
            // (0, 0), which summarize shows as unknown.
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(Folder)) ?? Folder);
            return (drive.AvailableFreeSpace / 1_073_741_824.0, drive.TotalSize / 1_073_741_824.0);
        }
        catch (Exception error) when (error is IOException or ArgumentException or UnauthorizedAccessException) { return (0, 0); }
    }

    /// <summary>
    /// Chooses the Czech plural form: 1 gives "1 model", 3 gives "3 modely", 5 gives "5 modelů".
    /// </summary>
    private static string count(int models) => models == 1 ? "1 model" : models is >= 2 and <= 4 ? models + " modely" : models + " modelů";
    /// <summary>
    /// An unreadable or missing file counts as 0 bytes.
    /// </summary>
    private static long length(string path) { try { return new FileInfo(path).Length; } catch (IOException) { return 0; } }
}
