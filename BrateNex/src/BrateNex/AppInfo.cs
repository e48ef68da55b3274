/*
 * Collects application facts for display once, when the type initializes: assembly attributes and
 * metadata, engine, runtime and OS versions, the embedded license as plain text, and install
 * details from the registry. Registry entries become Installation records. The one whose install
 * folder matches the running base directory is Installed, and models() uses the same records to
 * choose a models folder.
 */
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace BrateNex;

public static class AppInfo
{
    const string registry = @"Software\MELSADEX\HELIBOT";
    static readonly Assembly app = typeof(AppInfo).Assembly;

    /// <summary>
    /// Prefers the informational version, then the three-part assembly version such as 1.4.2, then
    /// an empty string.
    /// </summary>
    public static string Version { get; } = app.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? app.GetName().Version?.ToString(3) ?? "";
    public static string VersionText { get; } = "Verze " + Version;
    public static string Company { get; } = app.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company ?? "";
    public static string Copyright { get; } = app.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "";
    public static string Description { get; } = app.GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description ?? "";
    /// <summary>
    /// Uses the metadata attribute with key ApiEndpoint when its value is non-empty, and otherwise
    /// falls back to a local default address.
    /// </summary>
    public static string ApiEndpoint { get; } =
        app.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(item => item.Key == "ApiEndpoint")?.Value is { Length: > 0 } value
            ? value : "http://localhost:5080/";
    public static string Engine { get; } = "PRIDENEX " + typeof(PRIDENEX.NeuralContext).Assembly.GetName().Version?.ToString(3);
    public static string Runtime { get; } = $".NET {Environment.Version}";
    public static string System { get; } = RuntimeInformation.OSDescription;
    public static string License { get; } = license();
    public static string Models { get; } = models();
    /// <summary>
    /// Null when no registered install folder equals the base directory, which is always the case
    /// on systems other than Windows.
    /// </summary>
    public static Installation? Installed { get; } = installed().FirstOrDefault(install => same(install.Folder, AppContext.BaseDirectory));
    public sealed record Installation(bool Machine, string Folder, string Models, bool Desktop);

    /// <summary>
    /// Trims each line, drops bold markers, strips heading hashes and prefixes "- " or "* " items
    /// with a bullet. For example, "## Setup" becomes "Setup" and "- **fast**" becomes "•  fast".
    /// Indentation is lost because every line is trimmed.
    /// </summary>
    public static string Plain(string markdown)
    {
        return string.Join("\n", markdown
            .Replace("\r\n", "\n")
            .Split('\n')
            .Select(line =>
            {
                string value = line.Trim().Replace("**", "");
                if (value.StartsWith('#')) return value.TrimStart('#').Trim();
                return value.StartsWith("- ") || value.StartsWith("* ") ? "•  " + value[2..] : value;
            }))
            .Trim();
    }

    /// <summary>
    /// Returns an empty string when the embedded resource is missing, so License is empty rather
    /// than failing.
    /// </summary>
    static string license()
    {
        using Stream? stream = app.GetManifestResourceStream("License.md");
        if (stream is null) return "";
        using StreamReader reader = new(stream);
        return Plain(reader.ReadToEnd());
    }

    /// <summary>
    /// Tries, in order, the models folder registered for this install, a Models folder beside the
    /// executable, a fixed folder on the C drive, and the first registered install with any models
    /// folder. When none applies it still returns the local path, which may not exist.
    /// </summary>
    static string models()
    {
        string local = Path.Combine(AppContext.BaseDirectory, "Models");
        string global = Path.Combine("C:\\", "HELIBOT", "Models");
        List<Installation> installs = installed();
        Installation? current = installs.FirstOrDefault(install => same(install.Folder, AppContext.BaseDirectory));
        if (current?.Models is { Length: > 0 } folder) return current.Models;
        if (Directory.Exists(local)) return local;
        if (Directory.Exists(global)) return global;
        return installs.FirstOrDefault(install => install.Models.Length > 0)?.Models ?? local;
    }

    static List<Installation> installed()
    {
        List<Installation> result = [];
        if (!OperatingSystem.IsWindows()) return result;
        // Current user comes first, so when both hives register the same folder, FirstOrDefault
        // picks the per-user entry.
        foreach (RegistryHive hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        {
            // Each hive is guarded on its own, so denied access to one still keeps the other's
            // entry.
            try
            {
                using RegistryKey scope = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
                using RegistryKey? info = scope.OpenSubKey(registry);
                // Missing values become empty strings, and Desktop is true whenever the value
                // exists, whatever it holds.
                if (info is not null)
                    result.Add(new(hive == RegistryHive.LocalMachine,
                        info.GetValue("InstallFolder") as string ?? "",
                        (info.GetValue("ModelsFolder") as string ?? "").Trim(),
                        info.GetValue("DesktopShortcut") is not null));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or global::System.Security.SecurityException) { }
        }
        return result;
    }

    /// <summary>
    /// Compares full paths ignoring case and a trailing separator, so "C:\App\" equals "C:\app". An
    /// empty first path, or one that cannot be resolved, never matches.
    /// </summary>
    static bool same(string first, string second)
    {
        if (first.Length == 0) return false;
        try
        {
            return string.Equals(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(first)),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(second)),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }
}
