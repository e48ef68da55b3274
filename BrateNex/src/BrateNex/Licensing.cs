using System.Buffers.Text;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BrateNex;

/// <summary>What a licence token says, read only from a token whose signature checked out.</summary>
public sealed record LicenseInfo(string Code, string Customer, int Seats, DateTimeOffset? Expires, DateTimeOffset Issued)
{
    private static readonly CultureInfo czech = CultureInfo.GetCultureInfo("cs-CZ");

    public string Summary => Expires is { } end ? "Platí do " + end.ToLocalTime().ToString("d. M. yyyy", czech) : "Platí bez omezení";
}

/// <summary>
/// The licence of this computer: the token the HELIBOT server issued at activation, kept in the user's data folder
/// and checked again at every start, offline. A token is the payload and its ECDSA P-256 signature, both base64url,
/// joined by a dot; the server signs it with the maker's private key, and the program holds only the public key,
/// which a release build records as the assembly metadata `LicenseKey`. Without that key no token passes.
/// </summary>
public static class Licensing
{
    private static readonly string file = Path.Combine(Storage.Folder, "license.token");
    private static readonly string key = typeof(Licensing).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(item => item.Key == "LicenseKey")?.Value ?? "";

    /// <summary>The licence in force, or null: then no model loads.</summary>
    public static LicenseInfo? Current { get; private set; }

    /// <summary>This computer, as the server counts its seats: a hash of the operating system's machine id.</summary>
    public static string MachineId { get; } = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(machine())));

    /// <summary>Reads the stored token; one that no longer checks out (another computer, expired, altered) counts as none.</summary>
    public static void Load()
    {
        try { Current = File.Exists(file) ? verify(File.ReadAllText(file).Trim()) : null; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { Current = null; }
    }

    /// <summary>Keeps the token when it checks out and returns what it says; null leaves the licence as it was.</summary>
    public static LicenseInfo? Accept(string? token)
    {
        if (token is null || verify(token) is not { } info) return null;
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, token);
        return Current = info;
    }

    public static void Forget()
    {
        Current = null;
        try { File.Delete(file); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    private static LicenseInfo? verify(string token)
    {
        try
        {
            string[] parts = token.Split('.');
            if (parts.Length != 2 || key.Length == 0) return null;
            byte[] payload = Base64Url.DecodeFromChars(parts[0]);
            using ECDsa issuer = ECDsa.Create();
            issuer.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key), out _);
            if (!issuer.VerifyData(payload, Base64Url.DecodeFromChars(parts[1]), HashAlgorithmName.SHA256)) return null;
            JsonElement data = JsonDocument.Parse(payload).RootElement;
            DateTimeOffset? expires = data.TryGetProperty("expires", out JsonElement end) && end.ValueKind == JsonValueKind.String ? end.GetDateTimeOffset() : null;
            // A token is issued for one computer and one period; outside them it is no licence.
            if (data.GetProperty("machine").GetString() != MachineId || expires <= DateTimeOffset.UtcNow) return null;
            return new(data.GetProperty("code").GetString() ?? "", data.GetProperty("customer").GetString() ?? "",
                data.GetProperty("seats").GetInt32(), expires, data.GetProperty("issued").GetDateTimeOffset());
        }
        catch (Exception error) when (error is FormatException or JsonException or CryptographicException or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }

    private static string machine()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var Base = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                if (Base.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")?.GetValue("MachineGuid") is string guid) return guid;
            }
            else if (File.Exists("/etc/machine-id")) return File.ReadAllText("/etc/machine-id").Trim();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
        return Environment.MachineName;
    }
}
