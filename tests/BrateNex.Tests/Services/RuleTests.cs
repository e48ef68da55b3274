/*
 * Checks rules that need no server: how activation codes are normalized, refused and masked, and
 * how hardware figures decide the usable model memory, what fits and which catalog model is
 * recommended. It also checks version parsing and SHA-256 verification in Updater, and that an
 * unreachable service turns into offline replies and a local-only model library rather than
 * crashes.
 */
using System.Security.Cryptography;
using BrateNex.Tests.Core;
using PRIDENEX;

namespace BrateNex.Tests.Services;

public class ServiceRuleTests
{
    [Fact]
    public void ActivationCodesAreCheckedAndNormalized()
    {
        // Created codes are already in normal form, so normalizing one changes nothing.
        string code = ActivationCode.Create();
        Assert.Equal(code, ActivationCode.Normalize(code));
        // Case, spaces, dashes and the prefix are how people copy it; the check symbol is what makes it a code.
        Assert.Equal("HELI-0000-0000-001Y", ActivationCode.Normalize(" heli 0000-0000 001y "));
        Assert.Equal("HELI-0000-0000-0000", ActivationCode.Normalize("000000000000"));
        // The refused inputs are a wrong last symbol, two swapped symbols, a letter O in place of
        // a zero, a group too short, an extra group, and empty text.
        string[] wrong = ["HELI-0000-0000-001Z", "HELI-0000-0000-00Y1", "HELI-0000-0000-00O0", "HELI-0000-0000-000", "HELI-0000-0000-0000-0", ""];
        Assert.All(wrong, text => Assert.Null(ActivationCode.Normalize(text)));
        // Starting past "HELI-", each non-dash symbol is replaced by A, or by B when it already
        // was A, so every text tested differs in exactly one symbol. Each of these single changes
        // must be refused.
        for (int i = 5; i < code.Length; i++)
            if (code[i] != '-') Assert.Null(ActivationCode.Normalize(code[..i] + (code[i] == 'A' ? 'B' : 'A') + code[(i + 1)..]));
        // The mask keeps the prefix and the last group and hides the two middle groups.
        Assert.Equal("HELI-••••-••••-" + code[^4..], ActivationCode.Mask(code));
    }

    [Fact]
    public void HardwareDecidesWhatFitsAndWhatIsRecommended()
    {
        // The helper builds catalog models whose file gets .hamodel when accelerator is set and
        // .hmodel otherwise. ram is the memory the model needs and order is its catalog position.
        CatalogModel model(string id, double ram, int order, bool accelerator = false, string source = "") =>
            new(id + (accelerator ? ".hamodel" : ".hmodel"), id, accelerator, id, "", "", "", ram, order, source, 1L << 30, "");
        HardwareInfo discrete = new("GPU", DeviceType.DiscreteGPU, 12, 8, "", 8, 100, "", false);
        HardwareInfo shared = discrete with { GpuType = DeviceType.IntegratedGPU, RamGb = 16 };
        // Only a discrete GPU's own memory counts whole; others share the system's.
        Assert.Equal(12, discrete.ModelMemoryGb);
        // For a shared GPU the figures show the smaller of the two memories: 12 GB with 16 GB of
        // RAM, and 8 GB when RAM drops to 8. An empty Gpu name gives 0.
        Assert.Equal(12, shared.ModelMemoryGb);
        Assert.Equal(8, (shared with { GpuMemoryGb = 20, RamGb = 8 }).ModelMemoryGb);
        Assert.Equal(0, (discrete with { Gpu = "" }).ModelMemoryGb);
        // A model needs a quarter to spare in both memories: 6 GB fits 8 GB of RAM, 7 GB doesn't.
        Assert.True(Hardware.Fits(model("a", 6, 0), discrete));
        Assert.False(Hardware.Fits(model("a", 7, 0), discrete));
        // With no GPU, even a 1 GB model does not fit.
        Assert.False(Hardware.Fits(model("a", 1, 0), discrete with { Gpu = "" }));

        CatalogModel small = model("small", 2, 1), better = model("better", 5, 3), huge = model("huge", 40, 9), card = model("better", 2, 5, true, "BETTER");
        List<CatalogModel> catalog = [small, better, huge, card];
        // Of the models that fit, better is the expected pick over small. huge does not fit, and
        // the accelerator card is never recommended on its own, as the next lines show.
        Assert.Equal(better, Hardware.Recommend(catalog, discrete, []));
        // Without room on the disk only an installed model is still recommended; with nothing that fits, the smallest.
        HardwareInfo full = discrete with { FreeDiskGb = 2.5 };
        Assert.Equal(small, Hardware.Recommend(catalog, full, ["small.hmodel"]));
        Assert.Equal(small, Hardware.Recommend(catalog, discrete with { Gpu = "" }, []));
        Assert.Null(Hardware.Recommend([card], discrete, []));
        // better has a companion card that carries the same id; small has none.
        Assert.Equal(card, Hardware.Companion(catalog, better));
        Assert.Null(Hardware.Companion(catalog, small));
    }

    [Fact]
    public async Task UpdaterReadsVersionsAndChecksHashes()
    {
        Assert.Equal(new Version(1, 3, 0), Updater.Parse("1.3.0 (beta 2)"));
        // Parse reads the leading version and ignores text after a space or a plus sign; text with
        // no version gives null.
        Assert.Equal(new Version(1, 4, 0), Updater.Parse("1.4.0+b0b9107"));
        Assert.Null(Updater.Parse("beta"));
        Assert.True(Updater.IsNewer("99.0"));
        // IsNewer compares against AppInfo.Version, so the app's own version and older ones are
        // not newer, and unparsable text is never newer.
        Assert.False(Updater.IsNewer(AppInfo.Version));
        Assert.False(Updater.IsNewer("0.1"));
        Assert.False(Updater.IsNewer("nová"));
        using var folder = new TempFolder();
        byte[] bytes = RandomNumberGenerator.GetBytes(1000);
        File.WriteAllBytes(folder["setup.msi"], bytes);
        string hash = Convert.ToHexString(SHA256.HashData(bytes));
        Assert.True(await Updater.VerifyAsync(folder["setup.msi"], hash, default));
        // The hash comparison ignores letter case. An empty hash, or one of the same length with
        // different digits, fails.
        Assert.True(await Updater.VerifyAsync(folder["setup.msi"], hash.ToLowerInvariant(), default));
        Assert.False(await Updater.VerifyAsync(folder["setup.msi"], "", default));
        Assert.False(await Updater.VerifyAsync(folder["setup.msi"], hash[1..] + "0", default));
    }

    [Fact]
    public async Task AnUnreachableServiceReadsAsOfflineEverywhere()
    {
        // ClosedPort gives a loopback port with no listener, so every request fails to connect.
        var away = new HeliBotApi($"http://127.0.0.1:{Stand.ClosedPort()}");
        Assert.Equal("Server HELIBOT teď není dostupný.", (await Assert.ThrowsAsync<ApiException>(away.ModelsAsync)).Message);
        await Assert.ThrowsAsync<ApiException>(away.LatestAsync);
        // Deactivation reports null and activation reports Offline, rather than throwing.
        Assert.Null(await away.DeactivateAsync("HELI-0000-0000-0000", Licensing.MachineId));
        Assert.Equal(new ActivationReply(ActivationStatus.Offline, null), await away.ActivateAsync("HELI-0000-0000-0000", Licensing.MachineId, "pc"));
        using var local = new TempFolder();
        Stand.Model(local["own.hmodel"], new() { Name = "Vlastní" });
        // The library's active-model callback returns "own", so the local model is the one marked
        // active.
        var library = new ModelLibrary(away, local.Path, () => false, () => "own", _ => false);
        await library.RefreshAsync();
        Assert.True(library.Offline);
        Assert.EndsWith("Zobrazuji jen modely v tomto počítači.", library.Message);
        Assert.True(Assert.Single(library.Installed).IsActive);

        // A service that publishes no release answers with nothing, which is no failure.
        await using var stand = new Stand();
        Assert.Null(await new HeliBotApi(stand.Endpoint).LatestAsync());
        Assert.Null(Licensing.Accept("e30.e30"));
    }
}
