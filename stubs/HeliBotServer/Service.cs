// Stand-in for the HELIBOT web service, as the app's HeliBotApi calls it, on 127.0.0.1 only. Activation and
// deactivation always refuse: it issues no licence. The catalogue lists the .hmodel/.hamodel files of the models
// folder as the core's HModel reads them, the release feed the newest installer (.msi, version in its name) of the
// releases folder with its size and SHA-256; both folders are served with HTTP ranges.
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using PRIDENEX;

namespace HeliBotServer;

public static partial class Service
{
    public static WebApplication Build(string[] args)
    {
        string option(string name, string fallback) => Array.IndexOf(args, name) is var at && at >= 0 && at + 1 < args.Length ? args[at + 1] : fallback;
        string models = Path.GetFullPath(option("--models", "models")), releases = Path.GetFullPath(option("--releases", "releases"));
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, int.Parse(option("--port", "5080"))));
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();

        // Every code is refused as unknown: the stand-in holds no licences and signs nothing.
        app.MapPost("/license/activate", () => Results.Json(new { status = "unknown" }, statusCode: 403));
        app.MapPost("/license/deactivate", () => Results.Json(new { status = "unknown" }, statusCode: 403));

        app.MapGet("/models", () => Results.Json(files(models).Select(catalogued).OfType<object>()));
        app.MapGet("/releases/latest", () =>
        {
            var newest = files(releases).Where(path => path.EndsWith(".msi", StringComparison.OrdinalIgnoreCase) && version(path) is not null)
                .MaxBy(path => version(path));
            if (newest is null) return Results.NoContent();
            string name = Path.GetFileName(newest), notes = Path.ChangeExtension(newest, ".md");
            using var stream = File.OpenRead(newest);
            return Results.Json(new
            {
                version = version(newest)!.ToString(), date = File.GetLastWriteTimeUtc(newest).ToString("yyyy-MM-dd"), file = name,
                size = stream.Length, sha256 = Convert.ToHexStringLower(SHA256.HashData(stream)), mandatory = false,
                notes = File.Exists(notes) ? File.ReadAllText(notes) : "", url = "releases/" + Uri.EscapeDataString(name)
            });
        });
        app.MapGet("/models/{name}", (string name) => serve(models, name));
        app.MapGet("/releases/{name}", (string name) => serve(releases, name));
        return app;
    }

    private static IEnumerable<string> files(string folder) => Directory.Exists(folder) ? Directory.EnumerateFiles(folder) : [];

    private static object? catalogued(string path)
    {
        if (HModel.KindOf(path) is null) return null;
        try
        {
            HModel model = HModel.Open(path);
            HModelInfo info = model.Info;
            string name = Path.GetFileName(path);
            // An accelerator build names the Id of the model it was packed from as its source.
            return new
            {
                file = name, id = model.Id, accelerator = model.Kind == HModelKind.Accelerator, name = info.Name.Length > 0 ? info.Name : model.Id,
                quantization = info.Quantization, description = info.Description, version = info.Version, ramGb = info.RamGb,
                order = info.Order, source = info.Source, size = new FileInfo(path).Length, url = "models/" + Uri.EscapeDataString(name)
            };
        }
        catch (Exception error) when (error is PRIDENEXException or IOException) { return null; }
    }

    /// <summary>The installer's version is the first dotted number in its name, e.g. 1.4.0 in HeliBot-1.4.0-x64.msi.</summary>
    private static Version? version(string path) => Version.TryParse(Dotted().Match(Path.GetFileName(path)).Value, out var v) ? v : null;

    private static IResult serve(string folder, string name)
    {
        string path = Path.Combine(folder, Path.GetFileName(name));
        return File.Exists(path) ? Results.File(path, "application/octet-stream", enableRangeProcessing: true) : Results.NotFound();
    }

    [GeneratedRegex(@"\d+(\.\d+)+")]
    private static partial Regex Dotted();
}
