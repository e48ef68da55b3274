using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrateNex;

/// <summary>The one failure HeliBotApi's callers catch; its Message is shown to the user as it is.</summary>
public sealed class ApiException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>
/// The server's answer to an activation. Offline means the server could not be reached, Failed that it answered
/// something the client can't read.
/// </summary>
public enum ActivationStatus { Granted, Unknown, Revoked, Expired, Seats, Offline, Failed }

/// <summary>Token is the signed licence the server issues with Granted; only Licensing reads it.</summary>
public sealed record ActivationReply(ActivationStatus Status, string? Token);

/// <summary>Client of the HELIBOT web service: licences, the model catalogue, the release feed and downloads.</summary>
public sealed class HeliBotApi
{
    private const string unreachable = "Server HELIBOT teď není dostupný.";
    private static readonly JsonSerializerOptions json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: false) }
    };
    private readonly HttpClient http;
    private readonly Uri root;

    public HeliBotApi(string endpoint)
    {
        root = new Uri(endpoint.EndsWith('/') ? endpoint : endpoint + "/");
        // The timeout covers a request up to its headers; a download's body then runs as long as it needs.
        http = new HttpClient { BaseAddress = root, Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>Never throws: an unreachable server answers Offline, because none of the callers catches.</summary>
    public async Task<ActivationReply> ActivateAsync(string code, string machineId, string machineName)
        => await post("license/activate", new { code, machine = machineId, name = machineName }) ?? new(ActivationStatus.Offline, null);

    /// <summary>Null only when the server can't be reached, so the caller keeps the licence it can't release.</summary>
    public async Task<ActivationStatus?> DeactivateAsync(string code, string machineId)
        => (await post("license/deactivate", new { code, machine = machineId }))?.Status;

    public async Task<IReadOnlyList<CatalogModel>> ModelsAsync() => await get<List<CatalogModel>>("models") ?? [];

    /// <summary>Null when no release is published.</summary>
    public Task<ReleaseInfo?> LatestAsync() => get<ReleaseInfo>("releases/latest");

    /// <summary>
    /// Downloads `url` (absolute, or relative to the endpoint) to `target` through `target.part`, which a cancelled or
    /// broken download leaves behind so the next call resumes it. `progress` gets the bytes on disk, first where the
    /// download starts, last the whole file.
    /// </summary>
    public async Task DownloadAsync(string url, string target, long size, Action<long> progress, CancellationToken cancel = default)
    {
        string part = target + ".part";
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target))!);
        try
        {
            await using (FileStream file = new(part, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, 1 << 16, FileOptions.Asynchronous))
            {
                long have = file.Length;
                // A part that already holds the whole file only needs the rename below.
                if (size <= 0 || have < size)
                {
                    using HttpRequestMessage request = new(HttpMethod.Get, new Uri(root, url));
                    if (have > 0) request.Headers.Range = new RangeHeaderValue(have, null);
                    using HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel);
                    response.EnsureSuccessStatusCode();
                    // A server that ignores the range sends the whole file, so the part starts over.
                    if (response.StatusCode != HttpStatusCode.PartialContent) have = 0;
                    file.SetLength(have);
                    file.Position = have;
                    progress(have);
                    await using Stream body = await response.Content.ReadAsStreamAsync(cancel);
                    byte[] buffer = new byte[1 << 16];
                    for (int read; (read = await body.ReadAsync(buffer, cancel)) > 0;)
                    {
                        await file.WriteAsync(buffer.AsMemory(0, read), cancel);
                        progress(have += read);
                    }
                }
                else progress(have);
            }
            File.Move(part, target, overwrite: true);
        }
        // A cancel by the caller stays an OperationCanceledException; a timeout or a broken connection is the server's.
        catch (Exception error) when (!cancel.IsCancellationRequested && error is HttpRequestException or HttpIOException or TaskCanceledException)
        {
            throw new ApiException(error is HttpRequestException { StatusCode: { } status }
                ? $"Soubor se ze serveru HELIBOT nepodařilo stáhnout (chyba {(int)status})."
                : "Spojení se serverem HELIBOT se přerušilo, stahování příště naváže.", error);
        }
    }

    private async Task<T?> get<T>(string path)
    {
        try
        {
            using HttpResponseMessage response = await http.GetAsync(path);
            if (response.StatusCode == HttpStatusCode.NoContent) return default;
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<T>(json);
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException) { throw new ApiException(unreachable, error); }
        catch (Exception error) when (error is JsonException or NotSupportedException)
        { throw new ApiException("Server HELIBOT odpověděl nesrozumitelně. Zkuste to prosím později.", error); }
    }

    /// <summary>Null when the server can't be reached; an answer the client can't read is Failed.</summary>
    private async Task<ActivationReply?> post(string path, object body)
    {
        try
        {
            // A refusal comes with an error status and the reason in the body, so the body is read either way.
            using HttpResponseMessage response = await http.PostAsJsonAsync(path, body, json);
            return await response.Content.ReadFromJsonAsync<ActivationReply>(json) ?? new(ActivationStatus.Failed, null);
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException) { return null; }
        catch (Exception error) when (error is JsonException or NotSupportedException) { return new(ActivationStatus.Failed, null); }
    }
}
