using System.Net.Http.Json;

namespace TorveNia.Services;

/// <summary>
/// Asks the vendor's web service whether a device's AccessKey (configuration PID 0x00B9) is valid
/// for its IMEI, under the remote-server account. The service is the one at
/// AccessKeyGenerationService.BaseUrl.
/// </summary>
internal static class DataAccessValidationService
{
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(30)
    };

    /// <summary>
    /// True or false is the server's verdict. Null means no verdict: the server refused the request
    /// (for example the credentials) or its reply had no answer.
    /// </summary>
    public static async Task<bool?> VerifyAsync(
        string user,
        string password,
        string imei,
        string accessKey,
        Action<string>? log,
        CancellationToken cancellationToken)
    {
        var uri = new Uri($"{AccessKeyGenerationService.BaseUrl.Trim().TrimEnd('/')}/verify", UriKind.Absolute);
        log?.Invoke($"AccessKey validation HTTP POST: {uri}");
        using var response = await HttpClient.PostAsJsonAsync(uri, new { user, password, imei, accessKey }, cancellationToken).ConfigureAwait(false);
        log?.Invoke($"AccessKey validation HTTP response: {(int)response.StatusCode} {response.ReasonPhrase}");
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        var reply = await response.Content.ReadFromJsonAsync<VerifyReply>(cancellationToken).ConfigureAwait(false);
        return reply?.Valid;
    }

    private sealed record VerifyReply(bool? Valid);
}
