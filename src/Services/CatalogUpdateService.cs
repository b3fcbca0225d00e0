/*
 * Checks a remote server for a changed catalog and installs it through CatalogPackageService.
 * FetchRemoteManifestAsync downloads and parses the remote manifest, and IsCatalogUpdateRequired
 * compares its content hash with the current manifest's. InstallRemoteCatalogAsync downloads the
 * manifest and package into a private temporary folder, then hands both to InstallAsync. Every URL
 * is built from an explicit base URL or, failing that, BaseUrl, and all requests share one client
 * with a 30-second timeout.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TorveNia.Services;

internal static class CatalogUpdateService
{
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(30)
    };

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public const string DefaultBaseUrl = "https://cdn.vendor.example/skautmanager/catalog";

    /// <summary>
    /// Used when a call names no base URL. Settable so that another server, such as a test's
    /// stand-in, can take the vendor's place.
    /// </summary>
    public static string BaseUrl { get; set; } = DefaultBaseUrl;

    /// <summary>
    /// The version of the catalog in use, as the settings page shows it; null when it has none.
    /// </summary>
    public static string? GetCurrentCatalogVersion()
    {
        // Blank version text gives null, including the default manifest returned when nothing is
        // readable.
        var version = GetCurrentCatalogManifest().Version;
        return string.IsNullOrWhiteSpace(version) ? null : version.Trim();
    }

    /// <summary>
    /// The installed manifest when that catalog is usable, otherwise the bundled one, the same
    /// choice CatalogPathProvider makes. With neither readable an empty manifest stands in, so any
    /// remote catalog counts as an update.
    /// </summary>
    public static CatalogPackageService.CatalogManifest GetCurrentCatalogManifest()
    {
        var manifest = CatalogPackageService.HasUsableInstalledCatalog()
            ? CatalogPackageService.TryReadInstalledManifest()
            : CatalogPackageService.TryReadBundledManifest();
        return manifest ?? new CatalogPackageService.CatalogManifest();
    }

    /// <summary>
    /// Compares content, not version text: an update is needed when the remote files differ from
    /// the current ones and this application can install them.
    /// </summary>
    public static bool IsCatalogUpdateRequired(CatalogPackageService.CatalogManifest current, CatalogPackageService.CatalogManifest? remote)
    {
        // A null remote, or one with no files, has a null CombinedHash and never triggers an
        // update. A current manifest with no files has a null hash, so any compatible remote with
        // files does. Equal hashes mean no update, whatever Version says.
        return remote?.CombinedHash is { } remoteHash
            && !string.Equals(current.CombinedHash, remoteHash, StringComparison.OrdinalIgnoreCase)
            && CatalogPackageService.GetCompatibilityIssue(remote) is null;
    }

    public static async Task<CatalogPackageService.CatalogManifest?> FetchRemoteManifestAsync(
        Action<string>? log = null,
        string? baseUrl = null,
        CancellationToken cancellationToken = default)
    {
        var uri = BuildUri(baseUrl, "manifest.json");
        log?.Invoke($"Catalog HTTP GET: {uri}");
        using var response = await HttpClient.GetAsync(uri, cancellationToken).ConfigureAwait(false);
        log?.Invoke($"Catalog HTTP response: {(int)response.StatusCode} {response.ReasonPhrase}");
        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        var manifest = await JsonSerializer.DeserializeAsync<CatalogPackageService.CatalogManifest>(stream, JsonOptions, cancellationToken).ConfigureAwait(false);
        // A JSON null or an empty file list throws, so a returned manifest always lists at least
        // one file. Compatibility is not checked here.
        if (manifest?.Files is not { Count: > 0 })
            throw new InvalidOperationException("Remote catalog manifest is empty or invalid.");

        log?.Invoke($"Catalog manifest parsed: version={manifest.Version}, files={manifest.Files.Count}");
        return manifest;
    }

    public static async Task<CatalogPackageService.CatalogManifest?> InstallRemoteCatalogAsync(
        Action<string>? log = null,
        string? baseUrl = null,
        CancellationToken cancellationToken = default)
    {
        var manifest = await FetchRemoteManifestAsync(log, baseUrl, cancellationToken).ConfigureAwait(false);
        if (manifest?.Package == null || string.IsNullOrWhiteSpace(manifest.Package.FileName))
            throw new InvalidOperationException("Remote catalog manifest does not define a package.");

        // Full paths make the prefix check fair: a package name such as "../x.zip" or an absolute
        // path resolves outside tempRoot and is refused before anything is written.
        var tempRoot = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "MelmetraManager", "CatalogUpdate", Guid.NewGuid().ToString("N")));
        var packagePath = Path.GetFullPath(Path.Combine(tempRoot, manifest.Package.FileName));
        if (!packagePath.StartsWith(tempRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Remote catalog manifest defines an invalid package file name.");

        Directory.CreateDirectory(tempRoot);
        var manifestPath = Path.Combine(tempRoot, "manifest.json");

        try
        {
            // InstallAsync reads the manifest from a file, so it is fetched again here. That
            // downloaded copy, not the one parsed above, is what InstallAsync validates and
            // caches.
            await DownloadFileAsync(BuildUri(baseUrl, "manifest.json"), manifestPath, log, cancellationToken).ConfigureAwait(false);
            await DownloadFileAsync(BuildUri(baseUrl, manifest.Package.FileName), packagePath, log, cancellationToken).ConfigureAwait(false);
            await CatalogPackageService.InstallAsync(packagePath, manifestPath, cancellationToken).ConfigureAwait(false);
            return manifest;
        }
        finally
        {
            // This runs after success too; InstallAsync has already copied what it keeps into the
            // cache.
            if (Directory.Exists(tempRoot))
                Directory.Delete(tempRoot, recursive: true);
        }
    }

    private static async Task DownloadFileAsync(Uri uri, string filePath, Action<string>? log, CancellationToken cancellationToken)
    {
        log?.Invoke($"Catalog download start: {uri}");
        // ResponseHeadersRead returns once headers arrive, so the body is streamed to disk rather
        // than buffered in memory.
        using var response = await HttpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        log?.Invoke($"Catalog download response: {(int)response.StatusCode} {response.ReasonPhrase}");
        response.EnsureSuccessStatusCode();
        await using var sourceStream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using var targetStream = File.Create(filePath);
        await sourceStream.CopyToAsync(targetStream, cancellationToken).ConfigureAwait(false);
        log?.Invoke($"Catalog download saved: {filePath}");
    }

    private static Uri BuildUri(string? baseUrl, string relativePath)
    {
        // The trailing slash matters for relative resolution: a base ending ".../catalog" would
        // have "catalog" replaced by the relative path, while ".../catalog/" keeps it. A base that
        // is not absolute throws UriFormatException below.
        var normalizedBase = string.IsNullOrWhiteSpace(baseUrl) ? BaseUrl : baseUrl.Trim();
        if (!normalizedBase.EndsWith("/", StringComparison.Ordinal))
            normalizedBase += "/";

        return new Uri(new Uri(normalizedBase, UriKind.Absolute), relativePath);
    }
}
