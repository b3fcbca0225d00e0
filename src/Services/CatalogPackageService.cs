/*
 * Installs and inspects a local cached copy of the catalog, which is a zip package plus a JSON
 * manifest mapping each relative file path to a SHA-256 hash. InstallAsync accepts the manifest
 * first, then checks the package hash if one is given, extracts into a temporary folder and checks
 * every listed file. Only after that does it replace the content folder and copy the manifest and
 * package into the cache. HasUsableInstalledCatalog and TryReadInstalledManifest read only that
 * cached manifest and the files on disk. GetCompatibilityIssue decides, for both install and use,
 * whether a manifest's schema and minimum application version fit this build.
 */
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorveNia.Services;

internal static class CatalogPackageService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private static readonly string CurrentApplicationVersionValue = ResolveApplicationVersion();

    public const int SupportedSchemaVersion = 1;

    public const string PackageKindCfg = "cfg";

    public const string PackageKindV2 = "v2";

    /// <summary>
    /// Every cached path below sits under this root, so ClearInstalledCatalog removing it wipes
    /// content, manifest and package together.
    /// </summary>
    public static string CacheRootPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MelmetraManager",
        "Catalog");

    public static string ContentRootPath => Path.Combine(CacheRootPath, "content");

    public static string ManifestPath => Path.Combine(CacheRootPath, "manifest.json");

    public static string PackagePath => Path.Combine(CacheRootPath, "catalog.zip");

    public static string CurrentApplicationVersion => CurrentApplicationVersionValue;

    /// <summary>
    /// Missing files, read errors, malformed JSON and a JSON null all give null, so callers cannot
    /// tell these cases apart.
    /// </summary>
    public static CatalogManifest? TryReadInstalledManifest()
    {
        try
        {
            if (!File.Exists(ManifestPath))
                return null;

            var json = File.ReadAllText(ManifestPath);
            return JsonSerializer.Deserialize<CatalogManifest>(json, JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// GetBundledCatalogRootPath throws when no catalog folder exists, and the catch turns that
    /// into null as well.
    /// </summary>
    public static CatalogManifest? TryReadBundledManifest()
    {
        try
        {
            var manifestPath = Path.Combine(CatalogPathProvider.GetBundledCatalogRootPath(), "manifest.json");
            if (!File.Exists(manifestPath))
                return null;

            var json = File.ReadAllText(manifestPath);
            return JsonSerializer.Deserialize<CatalogManifest>(json, JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// This checks presence only. The manifest must list at least one file and pass
    /// GetCompatibilityIssue, and each listed file must exist under the content folder. Hashes are
    /// not read here; they were checked when InstallAsync ran.
    /// </summary>
    public static bool HasUsableInstalledCatalog()
    {
        var manifest = TryReadInstalledManifest();
        if (manifest?.Files is not { Count: > 0 })
            return false;

        if (GetCompatibilityIssue(manifest) != null)
            return false;

        if (!Directory.Exists(ContentRootPath))
            return false;

        foreach (var entry in manifest.Files.Keys)
        {
            var path = Path.Combine(ContentRootPath, NormalizeRelativePath(entry));
            if (!File.Exists(path))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Nothing already installed changes until three checks pass: the manifest is accepted, the
    /// package hash (if any) matches, and every extracted file matches its listed hash. A bad
    /// download therefore throws and leaves the previous content in place.
    /// </summary>
    public static async Task InstallAsync(string packageFilePath, string manifestFilePath, CancellationToken cancellationToken = default)
    {
        var manifest = await ReadManifestAsync(manifestFilePath, cancellationToken).ConfigureAwait(false);

        // A missing package entry or an empty hash skips only this check; the per-file hashes are
        // still enforced below.
        var expectedPackageHash = manifest.Package?.Sha256;
        if (!string.IsNullOrEmpty(expectedPackageHash))
        {
            var actualPackageHash = await ComputeSha256Async(packageFilePath, cancellationToken).ConfigureAwait(false);
            if (!string.Equals(actualPackageHash, expectedPackageHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Catalog package checksum does not match manifest.");
        }

        Directory.CreateDirectory(CacheRootPath);

        // A unique name keeps separate attempts apart and places the extraction inside the cache
        // root beside the content folder it is moved to.
        var tempRoot = Path.Combine(CacheRootPath, $"content.tmp.{Guid.NewGuid():N}");
        Directory.CreateDirectory(tempRoot);

        try
        {
            ZipFile.ExtractToDirectory(packageFilePath, tempRoot);
            await ValidateExtractedFilesAsync(tempRoot, manifest, cancellationToken).ConfigureAwait(false);

            // Directory.Move fails when the destination exists, so the old content folder is
            // removed first.
            var contentRoot = ContentRootPath;
            if (Directory.Exists(contentRoot))
                Directory.Delete(contentRoot, recursive: true);

            Directory.Move(tempRoot, contentRoot);

            // The manifest is copied only after the new content is in place, so a cached manifest
            // describes content that passed validation.
            File.Copy(manifestFilePath, ManifestPath, overwrite: true);
            File.Copy(packageFilePath, PackagePath, overwrite: true);
        }
        finally
        {
            // After a successful move this folder no longer exists, so this removes it only when a
            // step above threw.
            if (Directory.Exists(tempRoot))
                Directory.Delete(tempRoot, recursive: true);
        }
    }

    public static void ClearInstalledCatalog()
    {
        if (Directory.Exists(CacheRootPath))
            Directory.Delete(CacheRootPath, recursive: true);
    }

    /// <summary>
    /// Unlike the TryRead methods, this throws: an unreadable, empty or incompatible manifest stops
    /// the install before any extraction.
    /// </summary>
    private static async Task<CatalogManifest> ReadManifestAsync(string manifestFilePath, CancellationToken cancellationToken)
    {
        var json = await File.ReadAllTextAsync(manifestFilePath, cancellationToken).ConfigureAwait(false);
        var manifest = JsonSerializer.Deserialize<CatalogManifest>(json, JsonOptions);
        if (manifest?.Files is not { Count: > 0 })
            throw new InvalidOperationException("Catalog manifest is empty or invalid.");

        var compatibilityIssue = GetCompatibilityIssue(manifest);
        if (compatibilityIssue != null)
            throw new InvalidOperationException(compatibilityIssue);

        return manifest;
    }

    /// <summary>
    /// Files in the zip that the manifest does not list are neither checked nor removed. The first
    /// missing or mismatched listed file throws.
    /// </summary>
    private static async Task ValidateExtractedFilesAsync(string rootPath, CatalogManifest manifest, CancellationToken cancellationToken)
    {
        foreach (var entry in manifest.Files)
        {
            var relativePath = NormalizeRelativePath(entry.Key);

            var filePath = Path.Combine(rootPath, relativePath);
            if (!File.Exists(filePath))
                throw new InvalidOperationException($"Catalog package is missing file '{entry.Key}'.");

            var actualHash = await ComputeSha256Async(filePath, cancellationToken).ConfigureAwait(false);
            if (!string.Equals(actualHash, entry.Value.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Catalog file '{entry.Key}' checksum does not match manifest.");
        }
    }

    /// <summary>
    /// Returns 64 lowercase hex characters; comparisons with manifest hashes ignore case.
    /// </summary>
    private static async Task<string> ComputeSha256Async(string filePath, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(filePath);
        using var sha256 = SHA256.Create();
        var hash = await sha256.ComputeHashAsync(stream, cancellationToken).ConfigureAwait(false);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public static string? GetCompatibilityIssue(CatalogManifest manifest)
    {
        if (manifest.SchemaVersion <= 0)
            return "Catalog manifest schema version is invalid.";

        if (manifest.SchemaVersion > SupportedSchemaVersion)
            return $"Catalog schema version {manifest.SchemaVersion} is newer than this application supports ({SupportedSchemaVersion}).";

        if (string.IsNullOrWhiteSpace(manifest.MinAppVersion))
            return null;

        if (!TryParseComparableVersion(manifest.MinAppVersion, out var requiredVersion))
            return $"Catalog manifest minAppVersion '{manifest.MinAppVersion}' is invalid.";

        if (!TryParseComparableVersion(CurrentApplicationVersion, out var installedVersion))
            return $"Application version '{CurrentApplicationVersion}' is invalid.";

        if (installedVersion < requiredVersion)
            return $"Catalog requires application version {manifest.MinAppVersion} or newer.";

        return null;
    }

    private static bool TryParseComparableVersion(string value, out Version version)
    {
        version = new Version(0, 0);
        if (string.IsNullOrWhiteSpace(value))
            return false;

        var normalized = value.Trim();
        var metadataSeparatorIndex = normalized.IndexOf('+');
        if (metadataSeparatorIndex >= 0)
            normalized = normalized[..metadataSeparatorIndex];

        var prereleaseSeparatorIndex = normalized.IndexOf('-');
        if (prereleaseSeparatorIndex >= 0)
            normalized = normalized[..prereleaseSeparatorIndex];

        if (Version.TryParse(normalized, out var parsed))
        {
            // Missing components count as 0, so "1.2.0" and "1.2.0.0" compare equal.
            version = new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0), Math.Max(parsed.Revision, 0));
            return true;
        }

        return false;
    }

    /// <summary>
    /// Informational versions may carry suffixes that TryParseComparableVersion strips; the
    /// fallbacks are the assembly version, then "1.0.0".
    /// </summary>
    private static string ResolveApplicationVersion()
    {
        var informationalVersion = typeof(CatalogPackageService).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informationalVersion))
            return informationalVersion.Trim();

        var assemblyVersion = typeof(CatalogPackageService).Assembly.GetName().Version;
        return assemblyVersion?.ToString() ?? "1.0.0";
    }

    /// <summary>
    /// The architectures a package kind covers are the folders right below the kind's folder among
    /// the listed files; for example "cfg/arm7/device.json" gives "arm7" for PackageKindCfg.
    /// </summary>
    public static string[] GetSupportedArchitectures(CatalogManifest manifest, string kind) =>
        manifest.Files.Keys
            .Select(key => key.Split('/', '\\'))
            .Where(parts => parts.Length > 2 && string.Equals(parts[0], kind, StringComparison.OrdinalIgnoreCase))
            .Select(parts => parts[1])
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    private static string NormalizeRelativePath(string path) =>
        path.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);

    /// <summary>
    /// A property absent from the JSON keeps its default: empty text, schema version 1, no package,
    /// or an empty file list.
    /// </summary>
    internal sealed class CatalogManifest
    {
        public string Version { get; init; } = string.Empty;

        public int SchemaVersion { get; init; } = 1;

        public string MinAppVersion { get; init; } = string.Empty;

        public string GeneratedAtUtc { get; init; } = string.Empty;

        /// <summary>
        /// InstallRemoteCatalogAsync requires a FileName here to know what to download.
        /// </summary>
        public CatalogManifestPackage? Package { get; init; }

        public Dictionary<string, CatalogManifestFile> Files { get; init; } = new(StringComparer.Ordinal);

        /// <summary>
        /// One hash over every listed path and its file hash, so two manifests describing the same
        /// content compare equal whatever their version text. Null when no file is listed.
        /// </summary>
        public string? CombinedHash => Files.Count == 0
            ? null
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', Files
                .OrderBy(entry => entry.Key, StringComparer.Ordinal)
                .Select(entry => $"{entry.Key}:{entry.Value.Sha256.ToLowerInvariant()}"))))).ToLowerInvariant();
    }

    internal sealed class CatalogManifestPackage
    {
        public string FileName { get; init; } = string.Empty;

        public long Size { get; init; }

        public string Sha256 { get; init; } = string.Empty;
    }

    internal sealed class CatalogManifestFile
    {
        public long Size { get; init; }

        public string Sha256 { get; init; } = string.Empty;
    }
}
