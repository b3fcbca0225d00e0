using System.Net.Http.Json;

namespace TorveNia.Services;

/// <summary>
/// Asks the vendor's web service to generate a device's AccessKey (configuration PID 0x00B9) for
/// its IMEI or serial number, under the remote-server account and its company.
/// </summary>
internal static class AccessKeyGenerationService
{
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(30)
    };

    /// <summary>
    /// Settable like CatalogUpdateService.BaseUrl.
    /// </summary>
    public static string BaseUrl { get; set; } = "https://cdn.vendor.example/skautmanager/accesskey";

    /// <summary>
    /// Returns the key. A refused request throws with its HTTP status in the message, as the
    /// generator panel shows it. Verbosity above 0 logs the request and the response status; the
    /// outcome (first or repeated generation for the device) is always logged.
    /// </summary>
    public static async Task<string> GenerateAsync(
        string user,
        string password,
        string company,
        string imei,
        string serialNumber,
        int verbosity = 0,
        Action<string>? log = null,
        CancellationToken cancellationToken = default)
    {
        var texts = UiLanguageService.Instance.Texts;
        var uri = new Uri($"{BaseUrl.Trim().TrimEnd('/')}/generate", UriKind.Absolute);
        if (verbosity > 0)
        {
            log?.Invoke($"AccessKey HTTP POST: {uri} (IMEI {imei}, serial number {serialNumber})");
        }

        using var response = await HttpClient.PostAsJsonAsync(uri, new { user, password, company, imei, serialNumber }, cancellationToken).ConfigureAwait(false);
        if (verbosity > 0)
        {
            log?.Invoke($"AccessKey HTTP response: {(int)response.StatusCode} {response.ReasonPhrase}");
        }

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(texts.AccessKeyGeneratorErrorWithCode((int)response.StatusCode));
        }

        var reply = await response.Content.ReadFromJsonAsync<GenerateReply>(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(reply?.AccessKey))
        {
            throw new InvalidOperationException("The AccessKey service replied without a key.");
        }

        // The service tells whether it had generated a key for this device before.
        log?.Invoke(reply.Repeated ? texts.AccessKeyGeneratorSuccessRepeated : texts.AccessKeyGeneratorSuccessFirstTime);
        return reply.AccessKey;
    }

    private sealed record GenerateReply(string? AccessKey, bool Repeated);
}
