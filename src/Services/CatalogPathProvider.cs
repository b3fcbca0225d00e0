/*
 * Decides where catalog files are read from. The installed content folder is used when
 * CatalogPackageService accepts the installed catalog; otherwise the bundled catalog folder is
 * found by walking up from the application's base directory.
 */
namespace TorveNia.Services;

internal static class CatalogPathProvider
{
    /// <summary>
    /// An installed file is used only when HasUsableInstalledCatalog accepts the installed catalog,
    /// as in GetCatalogRootPath.
    /// </summary>
    public static string GetCatalogFilePath(string fileName)
    {
        var installedPath = Path.Combine(CatalogPackageService.ContentRootPath, fileName);
        if (CatalogPackageService.HasUsableInstalledCatalog() && File.Exists(installedPath))
            return installedPath;

        // The bundled copy is used when the installed catalog is unusable or lacks this one file.
        var bundledPath = Path.Combine(GetBundledCatalogRootPath(), fileName);
        if (File.Exists(bundledPath))
            return bundledPath;

        throw new FileNotFoundException($"Could not locate catalog file '{fileName}'.");
    }

    public static string GetCatalogRootPath()
    {
        return CatalogPackageService.HasUsableInstalledCatalog()
            ? CatalogPackageService.ContentRootPath
            : GetBundledCatalogRootPath();
    }

    /// <summary>
    /// Returns the installed location whether or not anything is installed there.
    /// </summary>
    public static string GetLocalCatalogRootPath()
    {
        return CatalogPackageService.ContentRootPath;
    }

    public static string GetBundledCatalogRootPath()
    {
        // Each level from the base directory up to the file system root tries a Catalog folder
        // first, then the fixed nested path, so the nearest match wins.
        var current = new DirectoryInfo(AppContext.BaseDirectory);
        while (current != null)
        {
            var candidate = Path.Combine(current.FullName, "Catalog");
            if (Directory.Exists(candidate))
                return candidate;

            var workspaceCandidate = Path.Combine(current.FullName, "Melmetra-5N", "WinUI", "TorveNia", "Catalog");
            if (Directory.Exists(workspaceCandidate))
                return workspaceCandidate;

            current = current.Parent;
        }

        throw new DirectoryNotFoundException("Could not locate catalog directory.");
    }
}
