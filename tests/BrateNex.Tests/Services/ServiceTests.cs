/*
 * Hosts the HeliBot web service on a free loopback port, with temporary models and releases
 * folders, and drives the app's service-backed views against it. Stand owns the running app and
 * its folder. Model writes packed test models into those folders, and ClosedPort supplies an
 * address that refuses connections. The tests walk ModelLibrary through refresh, cancelled,
 * corrupted and good downloads and a delete. They also take UpdateView through a refused and then
 * an accepted installer download, check that LicenseView refuses bad or unknown codes, and check
 * the hardware detection of this machine.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using BrateNex.Tests.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using PRIDENEX;

namespace BrateNex.Tests.Services;

/// <summary>The web service stand-in on a free loopback port, serving a models and a releases folder of its own.</summary>
public sealed class Stand : IAsyncDisposable
{
    private readonly TempFolder folder = new();
    private readonly WebApplication app;
    public string Endpoint { get; }
    /// <summary>
    /// Directory.CreateDirectory does nothing if the folder exists, so each read of Models or
    /// Releases makes sure the folder is there before returning its path.
    /// </summary>
    public string Models => Directory.CreateDirectory(folder["models"]).FullName;
    public string Releases => Directory.CreateDirectory(folder["releases"]).FullName;

    public Stand()
    {
        // Port 0 lets the system pick a free port. The real address can only be read after
        // StartAsync has bound it, and a trailing slash is added to it.
        app = HeliBotServer.Service.Build(["--models", Models, "--releases", Releases, "--port", "0"]);
        app.StartAsync().GetAwaiter().GetResult();
        Endpoint = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First() + "/";
    }

    public async ValueTask DisposeAsync() { await app.DisposeAsync(); folder.Dispose(); }

    /// <summary>A tiny packed model of random bytes; the extension says which kind.</summary>
    public static byte[] Model(string path, HModelInfo info, int bytes = 200_000)
    {
        // The kind comes from the file extension, and .Value throws if the extension is not a
        // model kind.
        var writer = new HModelWriter(HModel.KindOf(path)!.Value, info);
        writer.Blob(HModel.Weights, RandomNumberGenerator.GetBytes(bytes));
        writer.Save(path);
        // The tests compare downloaded copies against the bytes returned here.
        return File.ReadAllBytes(path);
    }

    /// <summary>A loopback port nothing listens on.</summary>
    public static int ClosedPort()
    {
        // Port 0 gets a free port from the system, and stopping the listener frees it again, so
        // nothing listens there afterwards.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

public class ServiceJobTests
{
    [Fact]
    public async Task ModelManagerRefreshesDownloadsCancelsResumesVerifiesAndDeletes()
    {
        await using var stand = new Stand();
        byte[] small = Stand.Model(Path.Combine(stand.Models, "small.hmodel"), new() { Name = "Malý", RamGb = 0.5, Order = 1 });
        byte[] card = Stand.Model(Path.Combine(stand.Models, "small.hamodel"), new() { Source = "small" });
        Stand.Model(Path.Combine(stand.Models, "big.hmodel"), new() { Name = "Velký", RamGb = 64, Order = 2 });
        using var local = new TempFolder();
        Stand.Model(local["own.hmodel"], new() { Name = "Vlastní", RamGb = 1 });
        // The first callback returns true; the test's comment below reads this as the card being
        // connected, which is why the companion file is ticked.
        var library = new ModelLibrary(new HeliBotApi(stand.Endpoint), local.Path, () => true, () => "", _ => false);

        await library.RefreshAsync();
        Assert.False(library.Offline);
        Assert.Equal("own", Assert.Single(library.Installed).Id);
        // Available lists only the server's main models in order, without the locally installed
        // model or the .hamodel card.
        Assert.Equal(["small", "big"], library.Available.Select(row => row.Id));
        LibraryModel row = library.Available[0];
        // The card is connected, so the companion is ticked; the big model doesn't fit this machine.
        Assert.Equal("small.hamodel", row.AcceleratorFile);
        Assert.True(row.Accelerated);
        Assert.True(row.IsRecommended);
        Assert.False(library.Available[1].CanDownload);

        // Cancelling right after starting ends the download as interrupted, and no finished file
        // is left.
        Task started = library.DownloadAsync(row);
        library.Cancel(row);
        await started;
        Assert.Contains("přerušené", library.Message);
        Assert.False(File.Exists(local["small.hmodel"]));

        // A part of other bytes is resumed, not fetched again, so the whole fails verification and is removed.
        File.WriteAllBytes(local["small.hmodel.part"], new byte[small.Length / 2]);
        await library.DownloadAsync(row);
        Assert.Contains("poškozený", library.Message);
        Assert.False(File.Exists(local["small.hmodel"]));

        // With no part left, the third download fetches the whole model and its companion card.
        await library.DownloadAsync(row);
        Assert.Equal("Malý je stažený a připravený.", library.Message);
        LibraryModel installed = library.Installed.Single(item => item.Id == "small");
        Assert.True(installed.AcceleratorInstalled);
        Assert.Equal(small, File.ReadAllBytes(local["small.hmodel"]));
        Assert.Equal(card, File.ReadAllBytes(local["small.hamodel"]));

        // Deleting removes both the model and its companion card and drops the row from Installed.
        await library.DeleteAsync(installed);
        Assert.StartsWith("Malý je smazaný, uvolnilo se", library.Message);
        Assert.False(File.Exists(local["small.hmodel"]) || File.Exists(local["small.hamodel"]));
        Assert.DoesNotContain(library.Installed, item => item.Id == "small");
    }

    [Fact]
    public async Task UpdatePanelFindsDownloadsAndChecksTheNewestRelease()
    {
        await using var stand = new Stand();
        byte[] installer = RandomNumberGenerator.GetBytes(300_000);
        File.WriteAllBytes(Path.Combine(stand.Releases, "HeliBot-99.1.0-x64.msi"), installer);
        File.WriteAllText(Path.Combine(stand.Releases, "HeliBot-99.1.0-x64.md"), "## Novinky\n- **rychlejší** start");
        // Two releases are present, and the view picks the newest one, 99.1.0.
        File.WriteAllBytes(Path.Combine(stand.Releases, "HeliBot-0.9.0-x64.msi"), [1, 2, 3]);
        var view = new UpdateView(new HeliBotApi(stand.Endpoint));

        await view.CheckAsync();
        Assert.True(view.IsOpen);
        Assert.Equal("HELIBOT 99.1.0", view.Title);
        // The notes lose the "## " heading marker and the bold markers, and the "- " list marker
        // becomes a bullet.
        Assert.Equal("Novinky\n•  rychlejší start", view.Notes);
        // Target needs only the file name of the release record to know where the installer is
        // written.
        string target = Updater.Target(new("99.1.0", "", "HeliBot-99.1.0-x64.msi", 0, "", false, "", ""));
        try
        {
            // A leftover part of other bytes is resumed, so the download fails the published hash and is refused.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.WriteAllBytes(target + ".part", new byte[1000]);
            await view.StartAsync();
            Assert.True(view.Alert);
            Assert.Contains("poškozený", view.Message);
            Assert.False(File.Exists(target));

            // After the refused download, the next start fetches the whole installer, which
            // matches the published hash.
            await view.StartAsync();
            Assert.Equal(installer, File.ReadAllBytes(target));
            Assert.Equal("Instalátor je stažený a ověřený.", view.ProgressText);
            // Installing hands the file to msiexec, which only Windows has.
            if (!OperatingSystem.IsWindows()) Assert.StartsWith("Aktualizaci se nepodařilo spustit", view.Message);
        }
        finally { Directory.Delete(Path.GetDirectoryName(target)!, true); }
    }

    [Fact]
    public async Task LicensePageSendsOnlyWellFormedCodesAndNoLicenceResults()
    {
        await using var stand = new Stand();
        // Load reads the licence state, which starts empty in this test run.
        Licensing.Load();
        Assert.Null(Licensing.Current);
        var view = new LicenseView(new HeliBotApi(stand.Endpoint));
        Assert.False(view.IsActive);

        view.StartEdit();
        // A code with too few groups is refused locally.
        view.NewCode = "HELI-1234-5678";
        await view.ChangeAsync();
        Assert.StartsWith("Tento kód není platný", view.Message);

        // The stand-in refuses every code it is sent as unknown.
        view.NewCode = ActivationCode.Create().ToLowerInvariant().Replace('-', ' ');
        await view.ChangeAsync();
        Assert.StartsWith("Tento kód neznáme", view.Message);
        Assert.True(view.Editing);

        // The same code sent to a closed port yields the offline message, and no licence is active
        // afterwards.
        var away = new LicenseView(new HeliBotApi($"http://127.0.0.1:{Stand.ClosedPort()}/")) { NewCode = view.NewCode };
        await away.ChangeAsync();
        Assert.StartsWith("Server HELIBOT teď není dostupný", away.Message);
        Assert.Null(Licensing.Current);
        Assert.False(view.IsActive || away.IsActive);
    }

    [Fact]
    public void DetectsThisMachinesHardware()
    {
        using var folder = new TempFolder();
        // Detect is given the temporary folder, and the free disk figure it returns must be
        // positive.
        HardwareInfo info = Hardware.Detect(folder.Path, accelerator: false);
        var devices = NeuralContext.Devices();
        // lavapipe is a Vulkan device of the CPU type: counted, behind any real GPU, its memory capped by RAM.
        Assert.Contains(devices, device => device.Type == DeviceType.CPU);
        Assert.True(info.HasGpu);
        Assert.Equal(devices.Any(device => device.Type != DeviceType.CPU), info.GpuType != DeviceType.CPU);
        // The memory for models must be positive and no larger than the bigger of GPU memory and
        // RAM.
        Assert.True(info.ModelMemoryGb > 0 && info.ModelMemoryGb <= Math.Max(info.GpuMemoryGb, info.RamGb));
        Assert.True(info.RamGb > 0 && info.FreeDiskGb > 0);
        // Threads reports the logical processor count.
        Assert.Equal(Environment.ProcessorCount, info.Threads);
    }
}
