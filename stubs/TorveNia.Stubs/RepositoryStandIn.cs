using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace TorveNia.Stubs;

/// <summary>
/// Stand-in for the Melmetra repository server, the peer of the program's MelmetraRepositoryClient:
/// HTTP on 127.0.0.1 with basic authentication. It serves configurations (XML documents per device
/// code: list, read, write, delete), firmware packages (firmware XML per device code and package
/// type: list, read) and configuration history (entries found by IMEI, device id or serial number,
/// each with its configuration as "pid,len,HEX" lines). Everything is kept in memory, seeded with a
/// few entries per device code.
/// </summary>
public sealed class RepositoryStandIn : IDisposable
{
    public const string User = "melmetra";
    public const string Password = "repository";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpListener _listener = new() { AuthenticationSchemes = AuthenticationSchemes.Basic };
    private readonly object _sync = new();

    private RepositoryStandIn(int port)
    {
        Port = port;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public int Port { get; }

    /// <summary>Configuration and firmware XML by resource path, e.g. "configurations/6/Bus.xml".</summary>
    private Dictionary<string, string> Documents { get; } = new(StringComparer.OrdinalIgnoreCase);

    private List<HistoryEntry> History { get; } = [];

    /// <summary>One configuration read from (action 0) or written to (action 1) a device.</summary>
    private sealed record HistoryEntry(int Id, string Imei, int DeviceId, string SerialNumber, int ActionCode, DateTimeOffset TimestampUtc, string Configuration);

    /// <summary>Port 0 picks a free port.</summary>
    public static RepositoryStandIn Start(int port = 0)
    {
        var repository = new RepositoryStandIn(port == 0 ? FreePort() : port);
        repository.Seed();
        repository._listener.Start();
        _ = ServeAsync(repository._listener, repository.Handle);
        return repository;
    }

    /// <summary>A free port on 127.0.0.1, for this and the web-services stand-in.</summary>
    internal static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>Hands each request to handle, one at a time, until the listener is closed.</summary>
    internal static async Task ServeAsync(HttpListener listener, Action<HttpListenerContext> handle)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (!listener.IsListening)
            {
                return;
            }

            handle(context);
        }
    }

    public void Dispose() => _listener.Close();

    private void Seed()
    {
        // The configuration of the device stand-in's factory state, and the same with another
        // report interval, as the device's read and the later write.
        const string imei = DeviceStandIn.DefaultImei;
        var factory = string.Concat(DeviceStandIn.FactoryConfiguration().Where(record => record.Pid != 32)
            .Select(record => $"{record.Pid},{record.Payload.Length},{Convert.ToHexString(record.Payload)}\n"));
        History.Add(new(1, imei, 1001, "MM6-000123", 0, new DateTimeOffset(2026, 3, 2, 8, 15, 0, TimeSpan.Zero), factory + "32,2,3C00\n"));
        History.Add(new(2, imei, 1001, "MM6-000123", 1, new DateTimeOffset(2026, 3, 5, 14, 40, 0, TimeSpan.Zero), factory + "32,2,1E00\n"));
        History.Add(new(3, "356307042441021", 1002, "MM10-000045", 0, new DateTimeOffset(2026, 3, 6, 9, 0, 0, TimeSpan.Zero), factory + "32,2,3C00\n"));

        foreach (var device in new[] { 6, 10 })
        {
            Documents[$"configurations/{device}/Fleet default.xml"] = new XDocument(
                new XElement("melmetra",
                    new XAttribute("ver", "1"),
                    new XElement("config",
                        new XAttribute("device", device),
                        new XAttribute("type", "1"),
                        new XElement("record", new XAttribute("key", "Apn"), new XAttribute("value", "internet")),
                        new XElement("record", new XAttribute("key", "ServerPort"), new XAttribute("value", "6000")),
                        new XElement("record", new XAttribute("key", "ReportingInterval"), new XAttribute("value", "60")),
                        new XElement("description", "Fleet defaults: APN internet, port 6000, report every 60 s")))).ToString();
            foreach (var (minor, date) in new[] { (2, "2026-01-20"), (3, "2026-03-01") })
            {
                var version = $"{device}.{minor}.15";
                Documents[$"firmware/{device}/1/Melmetra {device} {version}.xml"] = FirmwarePackage(device, 1, version, date);
            }
        }

        // Extension firmware is kept under device code 0.
        Documents["firmware/0/3/CAN module 1.0.4.xml"] = FirmwarePackage(0, 3, "1.0.4", "2026-02-10");
    }

    /// <summary>A package of 600 bytes in 256-byte records; its version and date head the document.</summary>
    private static string FirmwarePackage(int device, int type, string version, string date)
    {
        var parts = version.Split('.').Select(part => uint.Parse(part, CultureInfo.InvariantCulture)).ToArray();
        var image = Enumerable.Range(0, 600).Select(index => (byte)(index * 31 + parts[1])).ToArray();
        return new XDocument(
            new XElement("fw",
                new XAttribute("version", parts[0] * 1_000_000 + parts[1] * 1_000 + parts[2]),
                new XAttribute("date", date),
                new XElement("description", $"Firmware {version} for device code {device}"),
                new XElement("firmware",
                    new XAttribute("device", device),
                    new XAttribute("type", type),
                    image.Chunk(256).Select(record => new XElement("record", Convert.ToHexString(record)))))).ToString();
    }

    private void Handle(HttpListenerContext context)
    {
        var (status, body) = (HttpStatusCode.Unauthorized, "Wrong user or password.");
        if (context.User?.Identity is HttpListenerBasicIdentity { Name: User, Password: Password })
        {
            try
            {
                lock (_sync)
                {
                    (status, body) = Answer(context.Request);
                }
            }
            catch (Exception exception)
            {
                (status, body) = (exception is System.Xml.XmlException ? HttpStatusCode.BadRequest : HttpStatusCode.InternalServerError, exception.Message);
            }
        }

        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = (int)status;
        context.Response.ContentType = (body.StartsWith('<') ? "application/xml" : body.StartsWith('[') ? "application/json" : "text/plain") + "; charset=utf-8";
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    private (HttpStatusCode Status, string Body) Answer(HttpListenerRequest request)
    {
        var parts = request.Url!.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        var key = string.Join('/', parts);
        switch (request.HttpMethod, parts)
        {
            case ("GET", ["history"]):
                var query = request.QueryString;
                return (HttpStatusCode.OK, JsonSerializer.Serialize(
                    History.Where(entry => entry.Imei == query["imei"] || entry.SerialNumber == query["serial"] || entry.DeviceId.ToString(CultureInfo.InvariantCulture) == query["id"])
                        .OrderByDescending(entry => entry.TimestampUtc)
                        .Select(entry => new { entry.Id, entry.Imei, entry.ActionCode, entry.TimestampUtc }),
                    JsonOptions));
            case ("GET", ["history", var id]):
                var found = History.FirstOrDefault(entry => entry.Id.ToString(CultureInfo.InvariantCulture) == id);
                return found is null ? (HttpStatusCode.NotFound, $"No history entry {id}.") : (HttpStatusCode.OK, found.Configuration);
            case ("GET", ["configurations", _] or ["firmware", _, _]):
                return (HttpStatusCode.OK, JsonSerializer.Serialize(
                    Documents.Where(pair => pair.Key.StartsWith(key + "/", StringComparison.OrdinalIgnoreCase) && pair.Key.Count(c => c == '/') == parts.Length)
                        .Select(pair => Entry(pair.Key[(key.Length + 1)..], XDocument.Parse(pair.Value)))
                        .OrderBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase),
                    JsonOptions));
            case ("GET", ["configurations", _, _] or ["firmware", _, _, _]):
                return Documents.TryGetValue(key, out var document) ? (HttpStatusCode.OK, document) : (HttpStatusCode.NotFound, $"No entry {key}.");
            case ("PUT", ["configurations", _, _]):
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    // Parsed first, so only a well-formed document is kept.
                    Documents[key] = XDocument.Parse(reader.ReadToEnd()).ToString();
                    return (HttpStatusCode.OK, $"Stored {key}.");
                }
            case ("DELETE", ["configurations", _, _]):
                return Documents.Remove(key) ? (HttpStatusCode.OK, $"Deleted {key}.") : (HttpStatusCode.NotFound, $"No entry {key}.");
            default:
                return (HttpStatusCode.NotFound, $"No resource {request.HttpMethod} {request.Url.AbsolutePath}.");
        }
    }

    /// <summary>A listing entry in the shape of the program's RepositoryConfigurationInfo.</summary>
    private static RepositoryEntry Entry(string name, XDocument document) => new(
        name,
        (string?)document.Descendants("description").FirstOrDefault() ?? string.Empty,
        Path.GetFileNameWithoutExtension(name),
        (string?)document.Root?.Attribute("date") ?? string.Empty,
        (uint?)document.Root?.Attribute("version"));

    private sealed record RepositoryEntry(string Name, string Description, string DisplayName, string ReleaseDate, uint? VersionNumber);
}
