using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using TorveNia.Models;

namespace TorveNia.Services;

/// <summary>
/// Client of the configuration and firmware repository: HTTP with basic authentication on
/// RepositoryAddress:RepositoryPort, one resource per kind. Configurations are XML documents under
/// configurations/{device}/{name}, firmware packages firmware XML under
/// firmware/{device}/{type}/{name}, and history entries are searched under history?imei= (or id=,
/// serial=), each with its configuration as "pid,len,HEX" text under history/{id}. Lists come as
/// JSON in the shape of the models. An error status becomes an HttpRequestException carrying it.
/// </summary>
public sealed class MelmetraRepositoryClient
{
    /// <summary>
    /// Main firmware; other package types are extension firmware.
    /// </summary>
    private const int MainFirmwareType = 1;

    /// <summary>
    /// One client serves all instances and requests. The 30 s Timeout applies to each request on
    /// top of the caller's token, and running out shows as TaskCanceledException rather than as a
    /// status.
    /// </summary>
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(30)
    };

    /// <summary>
    /// The Web defaults give camelCase names, case-insensitive matching, and numbers also accepted
    /// as JSON strings.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private Action<string>? _applicationLog;
    /// <summary>
    /// This is read on every request, so turning level two on or off takes effect without calling
    /// ConfigureLogging again.
    /// </summary>
    private Func<bool>? _isLevelTwoEnabled;

    public void ConfigureLogging(Action<string>? applicationLog, Func<bool>? isLevelTwoEnabled)
    {
        _applicationLog = applicationLog;
        _isLevelTwoEnabled = isLevelTwoEnabled;
    }

    public Task<IReadOnlyList<RepositoryConfigurationInfo>> ListConfigurationsAsync(
        ConnectionSettings settings,
        int deviceCode,
        CancellationToken cancellationToken)
    {
        return GetListAsync<RepositoryConfigurationInfo>(settings, $"configurations/{deviceCode}", cancellationToken);
    }

    public async Task<XDocument> ReadConfigurationAsync(
        ConnectionSettings settings,
        int deviceCode,
        string fileName,
        CancellationToken cancellationToken)
    {
        return XDocument.Parse(await SendAsync(settings, HttpMethod.Get, ConfigurationPath(deviceCode, fileName), null, cancellationToken).ConfigureAwait(false));
    }

    public Task WriteConfigurationAsync(
        ConnectionSettings settings,
        int deviceCode,
        string fileName,
        XDocument document,
        CancellationToken cancellationToken)
    {
        // XDocument.ToString omits the XML declaration. The body is sent as UTF-8 with type
        // application/xml.
        var content = new StringContent(document.ToString(), Encoding.UTF8, "application/xml");
        return SendAsync(settings, HttpMethod.Put, ConfigurationPath(deviceCode, fileName), content, cancellationToken);
    }

    public Task DeleteConfigurationAsync(
        ConnectionSettings settings,
        int deviceCode,
        string fileName,
        CancellationToken cancellationToken)
    {
        return SendAsync(settings, HttpMethod.Delete, ConfigurationPath(deviceCode, fileName), null, cancellationToken);
    }

    public Task<IReadOnlyList<ConfigurationHistoryEntry>> ListConfigurationHistoryAsync(
        ConnectionSettings settings,
        ConfigurationHistorySearchKind searchKind,
        string identifier,
        CancellationToken cancellationToken)
    {
        var key = searchKind switch
        {
            ConfigurationHistorySearchKind.Id => "id",
            ConfigurationHistorySearchKind.SerialNumber => "serial",
            _ => "imei"
        };
        // Any kind other than Id and SerialNumber searches by IMEI. The identifier is trimmed and
        // escaped, so characters like & or = stay inside the value.
        return GetListAsync<ConfigurationHistoryEntry>(settings, $"history?{key}={Uri.EscapeDataString(identifier.Trim())}", cancellationToken);
    }

    public Task<string> ReadConfigurationHistoryConfigAsync(
        ConnectionSettings settings,
        int configId,
        CancellationToken cancellationToken)
    {
        return SendAsync(settings, HttpMethod.Get, $"history/{configId}", null, cancellationToken);
    }

    public Task<IReadOnlyList<RepositoryConfigurationInfo>> ListFirmwareAsync(
        ConnectionSettings settings,
        int? familyCode,
        string? firmwareVersion,
        int fallbackDeviceCode,
        bool skipOlderVersions,
        CancellationToken cancellationToken)
    {
        return ListFirmwareAsync(settings, familyCode, firmwareVersion, fallbackDeviceCode, skipOlderVersions, MainFirmwareType, cancellationToken);
    }

    public async Task<IReadOnlyList<RepositoryConfigurationInfo>> ListFirmwareAsync(
        ConnectionSettings settings,
        int? familyCode,
        string? firmwareVersion,
        int fallbackDeviceCode,
        bool skipOlderVersions,
        int packageType,
        CancellationToken cancellationToken)
    {
        // A null, zero or negative family falls back to fallbackDeviceCode.
        var deviceCode = familyCode is > 0 ? familyCode.Value : fallbackDeviceCode;
        var entries = await ListFirmwareForDeviceAsync(settings, deviceCode, packageType, cancellationToken).ConfigureAwait(false);
        // Older packages can only be told apart when the device's own version is known; entries
        // without a version are always kept.
        var currentVersion = ParseVersionNumber(firmwareVersion);
        // A device at 2.1.5 is 2001005, so an entry at 2001004 is dropped and one at 2001005 is
        // kept.
        return skipOlderVersions && currentVersion is not null
            ? entries.Where(entry => entry.VersionNumber is null || entry.VersionNumber >= currentVersion).ToList()
            : entries;
    }

    /// <summary>
    /// The main firmware packages of the version's family (its millions part) that are not older
    /// than the version; an unreadable version gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<RepositoryConfigurationInfo>> ListRecentFirmwareAsync(
        ConnectionSettings settings,
        string firmwareVersion,
        CancellationToken cancellationToken)
    {
        if (ParseVersionNumber(firmwareVersion) is not uint versionNumber)
        {
            return [];
        }

        // "3.10.2" is 3010002, family 3. A version starting with 0 gives family 0, so the fallback
        // code 0 is used.
        return await ListFirmwareAsync(settings, (int)(versionNumber / 1_000_000), firmwareVersion, 0, true, cancellationToken).ConfigureAwait(false);
    }

    public Task<IReadOnlyList<RepositoryConfigurationInfo>> ListFirmwareForDeviceAsync(
        ConnectionSettings settings,
        int deviceCode,
        int packageType,
        CancellationToken cancellationToken)
    {
        return GetListAsync<RepositoryConfigurationInfo>(settings, $"firmware/{deviceCode}/{packageType}", cancellationToken);
    }

    public Task<XDocument> ReadFirmwareAsync(
        ConnectionSettings settings,
        int deviceCode,
        string fileName,
        CancellationToken cancellationToken)
    {
        return ReadFirmwareAsync(settings, deviceCode, MainFirmwareType, fileName, cancellationToken);
    }

    public async Task<XDocument> ReadFirmwareAsync(
        ConnectionSettings settings,
        int deviceCode,
        int packageType,
        string fileName,
        CancellationToken cancellationToken)
    {
        // EscapeDataString also escapes '/', so a file name stays one path segment.
        var path = $"firmware/{deviceCode}/{packageType}/{Uri.EscapeDataString(fileName)}";
        return XDocument.Parse(await SendAsync(settings, HttpMethod.Get, path, null, cancellationToken).ConfigureAwait(false));
    }

    private static string ConfigurationPath(int deviceCode, string fileName) => $"configurations/{deviceCode}/{Uri.EscapeDataString(fileName)}";

    /// <summary>
    /// "a.b.c" packed as a*10^6+b*10^3+c, the form the repository lists versions in.
    /// </summary>
    private static uint? ParseVersionNumber(string? text)
    {
        var parts = (text ?? string.Empty).Split('.', StringSplitOptions.TrimEntries);
        var numbers = parts.Select(part => uint.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : (uint?)null).ToArray();
        return numbers.Length == 3 && numbers.All(value => value is not null)
            ? numbers[0] * 1_000_000 + numbers[1] * 1_000 + numbers[2]
            : null;
    }

    private async Task<IReadOnlyList<T>> GetListAsync<T>(ConnectionSettings settings, string path, CancellationToken cancellationToken)
    {
        var json = await SendAsync(settings, HttpMethod.Get, path, null, cancellationToken).ConfigureAwait(false);
        // A JSON null body gives an empty list, and malformed JSON throws JsonException.
        return JsonSerializer.Deserialize<List<T>>(json, JsonOptions) ?? [];
    }

    private async Task<string> SendAsync(
        ConnectionSettings settings,
        HttpMethod method,
        string path,
        HttpContent? content,
        CancellationToken cancellationToken)
    {
        // The base URI has the path "/", so path resolves from the root, for example to
        // /configurations/12/a.xml on the address and port.
        var uri = new Uri(new UriBuilder(Uri.UriSchemeHttp, settings.RepositoryAddress, settings.RepositoryPort).Uri, path);
        using var request = new HttpRequestMessage(method, uri) { Content = content };
        var credentials = Encoding.UTF8.GetBytes($"{settings.RepositoryUser}:{settings.RepositoryPassword}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(credentials));
        using var response = await HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check, so a refusal can carry the server's text.
        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // This is logged only when a log callback is set and the level-two check returns true.
        if (_applicationLog is not null && (_isLevelTwoEnabled?.Invoke() ?? false))
        {
            _applicationLog($"Repository {method} {uri}: {(int)response.StatusCode} {response.ReasonPhrase}");
        }

        if (!response.IsSuccessStatusCode)
        {
            // The status code travels in HttpRequestException.StatusCode. Trim drops the trailing
            // space when the body is empty.
            throw new HttpRequestException(
                $"Repository refused {method} {path}: {(int)response.StatusCode} {response.ReasonPhrase}. {text}".Trim(),
                null,
                response.StatusCode);
        }

        return text;
    }
}
