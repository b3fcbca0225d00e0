using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorveNia.Stubs;

/// <summary>
/// Stand-in for the vendor's web services that the program calls over HTTP, on 127.0.0.1:
/// <list type="bullet">
/// <item>catalog/manifest.json and catalog/catalog.zip (CatalogUpdateService): a package zipped at
/// start from a catalog folder, with the SHA-256 of the zip and of every file, in the manifest
/// format CatalogPackageService checks;</item>
/// <item>app/manifest.json (ApplicationUpdateService): the application version on offer and its
/// package URL;</item>
/// <item>accesskey/generate and accesskey/verify (AccessKeyGenerationService,
/// DataAccessValidationService): for the account's user and password, a key per device, found by
/// IMEI or serial number; a key it handed out is valid for its device, any other is not.</item>
/// </list>
/// </summary>
public sealed class WebServicesStandIn : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, string> _keys = new(StringComparer.OrdinalIgnoreCase);

    private WebServicesStandIn(int port, string catalogFolder, string applicationVersion)
    {
        Url = $"http://127.0.0.1:{port}/";
        ApplicationVersion = applicationVersion;
        CatalogVersion = DateTime.UtcNow.ToString("yyyy.MM.dd.HHmmss");
        (CatalogPackage, CatalogManifestJson) = BuildCatalog(catalogFolder, CatalogVersion);
        _listener.Prefixes.Add(Url);
    }

    public string Url { get; }

    public string CatalogUrl => Url + "catalog";

    public string ApplicationUrl => Url + "app";

    public string AccessKeyUrl => Url + "accesskey";

    public string CatalogVersion { get; }

    /// <summary>The zip as served; a test may spoil a byte of it.</summary>
    public byte[] CatalogPackage { get; }

    private string CatalogManifestJson { get; }

    /// <summary>The application version app/manifest.json offers.</summary>
    public string ApplicationVersion { get; set; }

    public string User { get; } = "operator";

    public string Password { get; } = "melmetra";

    /// <summary>Port 0 takes a free one.</summary>
    public static WebServicesStandIn Start(string catalogFolder, string applicationVersion, int port = 0)
    {
        var standIn = new WebServicesStandIn(port == 0 ? RepositoryStandIn.FreePort() : port, catalogFolder, applicationVersion);
        standIn._listener.Start();
        _ = RepositoryStandIn.ServeAsync(standIn._listener, standIn.Handle);
        return standIn;
    }

    public void Dispose() => _listener.Close();

    private void Handle(HttpListenerContext context)
    {
        using var response = context.Response;
        var request = context.Request.HttpMethod == "POST" ? JsonNode.Parse(context.Request.InputStream) : null;
        var (status, body) = context.Request.Url!.AbsolutePath switch
        {
            "/catalog/manifest.json" => (200, Encoding.UTF8.GetBytes(CatalogManifestJson)),
            "/catalog/catalog.zip" => (200, CatalogPackage),
            "/app/manifest.json" => (200, Json(new { version = ApplicationVersion, packageUrl = $"{Url}app/TorveNia-{ApplicationVersion}-win-x64.zip" })),
            "/accesskey/generate" when request is not null => Generate(request),
            "/accesskey/verify" when request is not null => Verify(request),
            _ => (404, Encoding.UTF8.GetBytes("not found")),
        };
        response.StatusCode = status;
        response.OutputStream.Write(body);
    }

    private (int, byte[]) Generate(JsonNode request)
    {
        if (!HasAccount(request))
        {
            return (401, []);
        }

        var identifiers = new[] { Text(request, "imei"), Text(request, "serialNumber") }.Where(id => id.Length > 0).ToList();
        if (identifiers.Count == 0)
        {
            return (400, []);
        }

        lock (_keys)
        {
            // A device that has a key already, under either identifier, gets that key again.
            var known = identifiers.Select(id => _keys.GetValueOrDefault(id)).FirstOrDefault(key => key is not null);
            var key = known ?? RandomNumberGenerator.GetHexString(16);
            identifiers.ForEach(id => _keys[id] = key);
            return (200, Json(new { accessKey = key, repeated = known is not null }));
        }
    }

    private (int, byte[]) Verify(JsonNode request)
    {
        if (!HasAccount(request))
        {
            return (401, []);
        }

        lock (_keys)
        {
            var valid = _keys.TryGetValue(Text(request, "imei"), out var key) && key == Text(request, "accessKey");
            return (200, Json(new { valid }));
        }
    }

    private bool HasAccount(JsonNode request) => Text(request, "user") == User && Text(request, "password") == Password;

    private static string Text(JsonNode request, string name) => request[name]?.GetValue<string>().Trim() ?? string.Empty;

    private static byte[] Json(object value) => JsonSerializer.SerializeToUtf8Bytes(value);

    /// <summary>
    /// Zips every file of the folder but its own manifest.json (the bundled catalog has one), and
    /// writes the manifest that describes the zip.
    /// </summary>
    private static (byte[] Package, string Manifest) BuildCatalog(string folder, string version)
    {
        var files = new SortedDictionary<string, object>(StringComparer.Ordinal);
        using var zipStream = new MemoryStream();
        using (var zip = new ZipArchive(zipStream, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var path in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
            {
                var name = Path.GetRelativePath(folder, path).Replace('\\', '/');
                if (name == "manifest.json")
                {
                    continue;
                }

                var data = File.ReadAllBytes(path);
                using (var entry = zip.CreateEntry(name).Open())
                {
                    entry.Write(data);
                }

                files[name] = new { size = data.LongLength, sha256 = Convert.ToHexStringLower(SHA256.HashData(data)) };
            }
        }

        var package = zipStream.ToArray();
        var manifest = JsonSerializer.Serialize(new
        {
            version,
            schemaVersion = 1,
            minAppVersion = "1.0.0",
            generatedAtUtc = DateTime.UtcNow.ToString("O"),
            package = new { fileName = "catalog.zip", size = package.LongLength, sha256 = Convert.ToHexStringLower(SHA256.HashData(package)) },
            files,
        });
        return (package, manifest);
    }
}
