using System.Net.Http.Json;

namespace TorveNia.Services;

/// <summary>
/// Asks the vendor's web service which application version is available and where its installer
/// is, and reads the release notes shipped with this version.
/// </summary>
internal static class ApplicationUpdateService
{
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(30)
    };

    /// <summary>
    /// Used when a call names no base URL; settable like CatalogUpdateService.BaseUrl.
    /// </summary>
    public static string BaseUrl { get; set; } = "https://cdn.vendor.example/skautmanager/application";

    public static async Task<ApplicationManifest> FetchRemoteManifestAsync(
        Action<string>? log = null,
        string? baseUrl = null,
        CancellationToken cancellationToken = default)
    {
        var normalizedBase = (string.IsNullOrWhiteSpace(baseUrl) ? BaseUrl : baseUrl).Trim().TrimEnd('/');
        var uri = new Uri($"{normalizedBase}/manifest.json", UriKind.Absolute);
        log?.Invoke($"Application update HTTP GET: {uri}");
        using var response = await HttpClient.GetAsync(uri, cancellationToken).ConfigureAwait(false);
        log?.Invoke($"Application update HTTP response: {(int)response.StatusCode} {response.ReasonPhrase}");
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadFromJsonAsync<ApplicationManifest>(cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Remote application manifest is empty or invalid.");
    }

    /// <summary>
    /// The application version without its "+commit" or "-suffix", the form the update check
    /// compares with the remote version.
    /// </summary>
    public static string CurrentApplicationVersion() => CatalogPackageService.CurrentApplicationVersion.Split('+', '-')[0].Trim();

    /// <summary>
    /// Reads ReleaseNotes/&lt;version&gt;.&lt;language&gt;.md beside the program, one item per
    /// non-blank line, its list marker dropped. No file for the version and language means no notes.
    /// </summary>
    public static async Task<IReadOnlyList<string>> GetBundledReleaseNotesAsync(
        string version,
        string language,
        Action<string>? log,
        CancellationToken cancellationToken)
    {
        // The informational version can carry "+commit" or "-suffix"; notes are filed by the
        // plain version.
        var plainVersion = version.Split('+', '-')[0].Trim();
        var path = Path.Combine(AppContext.BaseDirectory, "ReleaseNotes", $"{plainVersion}.{language.ToLowerInvariant()}.md");
        if (!File.Exists(path))
        {
            log?.Invoke($"No release notes for version {plainVersion} ({language}): {path}");
            return [];
        }

        var lines = await File.ReadAllLinesAsync(path, cancellationToken).ConfigureAwait(false);
        return lines
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .Select(line => line.Trim().TrimStart('-', '*').Trim())
            .ToList();
    }

    internal sealed class ApplicationManifest
    {
        public string? Version { get; init; }

        public string? PackageUrl { get; init; }
    }
}
