using System.Buffers.Binary;
using System.Globalization;
using System.IO.Hashing;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace TorveNia.Stubs;

/// <summary>
/// Stand-in for the Melmetra remote server that relays text commands to devices in the field, the
/// peer of the program's MelmetraRemoteClient: a listener on 127.0.0.1, plain TCP or TLS with a
/// self-signed certificate made at start. A request is "login user,password", one command with its
/// item lines, and "end"; the reply is its lines and "end". It answers list, readcfg, readstat,
/// data, writecfg, getparam, setparam, disconnect, setmode, writefirm and bindata from a few
/// in-memory devices, which the commands change.
/// </summary>
public sealed class RemoteServerStandIn : IDisposable
{
    private readonly TcpListener _listener;
    private readonly X509Certificate2? _certificate;
    private readonly CancellationTokenSource _stop = new();
    private readonly object _sync = new();

    private RemoteServerStandIn(TcpListener listener, X509Certificate2? certificate)
    {
        _listener = listener;
        _certificate = certificate;
    }

    public string User { get; } = "operator";

    public string Password { get; } = "melmetra";

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>SHA-256 hex of the certificate, the thumbprint the program pins; null without TLS.</summary>
    public string? Thumbprint => _certificate?.GetCertHashString(HashAlgorithmName.SHA256);

    public List<RemoteDevice> Devices { get; } =
    [
        new("356307042441021", "Truck 12", 1012, 6010160, "MM6-000412", "Volvo", "FH16", "WA 12345", "2019"),
        new("356307042441039", "Service van 3", 1013, 6002015, "MM6-000139", "Ford", "Transit", "KR 7F220", "2021"),
        new("356307042441047", "Trailer 40", 1014, 6021150, "MM6-000247", "Schmitz", "S.KO", "PO 40T11", "2017"),
    ];

    /// <summary>Listens on 127.0.0.1 at the port given (0 picks a free one).</summary>
    public static RemoteServerStandIn Start(bool tls, int port = 0)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        var server = new RemoteServerStandIn(listener, tls ? CreateCertificate() : null);
        _ = server.AcceptAsync();
        return server;
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
        _certificate?.Dispose();
    }

    private static X509Certificate2 CreateCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=TorveNia remote server stand-in", key, HashAlgorithmName.SHA256);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        // Re-imported from PFX because SslStream on Windows can't serve with an ephemeral key (on
        // Linux it can, either way works).
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(_stop.Token);
            }
            catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException)
            {
                return;
            }

            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                Stream stream = client.GetStream();
                if (_certificate is not null)
                {
                    var sslStream = new SslStream(stream);
                    await sslStream.AuthenticateAsServerAsync(_certificate);
                    stream = sslStream;
                }

                using var reader = new StreamReader(stream, Encoding.UTF8);
                var request = new List<string>();
                for (var line = await reader.ReadLineAsync(_stop.Token); line != "end"; line = await reader.ReadLineAsync(_stop.Token))
                {
                    if (line is null)
                    {
                        return;
                    }

                    request.Add(line);
                }

                List<string> reply;
                lock (_sync)
                {
                    reply = Answer(request);
                }

                reply.Add("end");
                await stream.WriteAsync(Encoding.UTF8.GetBytes(string.Concat(reply.Select(line => line + "\n"))), _stop.Token);
            }
            catch (Exception e) when (e is IOException or AuthenticationException or OperationCanceledException)
            {
                // The client went away or refused the certificate.
            }
        }
    }

    private List<string> Answer(List<string> request)
    {
        if (request.Count < 2 || request[0] != $"login {User},{Password}")
        {
            return ["error: Login refused."];
        }

        var command = request[1].Split(' ', 2);
        var args = command.Length > 1 ? command[1].Split(',') : [];
        if (command[0] == "list")
        {
            return [$"list: {Devices.Count}", .. Devices.Select(device => device.ListItem())];
        }

        var device = Devices.FirstOrDefault(candidate => candidate.Imei == args.FirstOrDefault());
        if (device is null)
        {
            return [$"error: Unknown device {args.FirstOrDefault()}."];
        }

        try
        {
            var items = request.Skip(2).Select(ParseItem).ToList();
            return command[0] switch
            {
                "readcfg" => Blocks("configuration", device.Configuration),
                "readstat" => Blocks("status", device.Status()),
                "data" => Blocks("data", device.Parameters),
                "writecfg" => WriteConfiguration(device, Number(args[1]), items),
                "getparam" => GetParameter(device, Number(args[1])),
                "setparam" => SetParameter(device, Number(args[1]), args[2..6].Select(Number).ToArray()),
                "disconnect" => device.Reconnect(),
                "setmode" => SetMode(device, Number(args[1])),
                "writefirm" => WriteFirmware(device, Number(args[1]), items),
                "bindata" => BinaryData(device, args[1..].Select(Number).ToArray(), items),
                _ => [$"error: Unknown command {command[0]}."],
            };
        }
        catch (Exception e) when (e is FormatException or OverflowException or IndexOutOfRangeException or ArgumentException)
        {
            return [$"error: Malformed command {command[0]}."];
        }
    }

    /// <summary>"item: id,length,HEX", the length checked against the data.</summary>
    private static (uint Id, byte[] Payload) ParseItem(string line)
    {
        var parts = line.StartsWith("item: ", StringComparison.Ordinal) ? line[6..].Split(',') : throw new FormatException();
        var payload = Convert.FromHexString(parts[2]);
        return Number(parts[1]) == payload.Length ? (Number(parts[0]), payload) : throw new FormatException();
    }

    private static uint Number(string text) => uint.Parse(text, NumberStyles.None, CultureInfo.InvariantCulture);

    private static List<string> Blocks(string name, List<(ushort Pid, byte[] Payload)> blocks)
        => [$"{name}: {blocks.Count}", .. blocks.Select(block => $"item: {block.Pid},{block.Payload.Length},{Convert.ToHexString(block.Payload)}")];

    private static List<string> WriteConfiguration(RemoteDevice device, uint count, List<(uint Id, byte[] Payload)> items)
    {
        if (count != items.Count)
        {
            return [$"error: writecfg announced {count} items but {items.Count} came."];
        }

        foreach (var (pid, payload) in items)
        {
            if (pid == 0xFFFF)
            {
                // Deletes: pairs of target PID and length; one of a record not held is done too.
                for (var offset = 0; offset + 4 <= payload.Length; offset += 4)
                {
                    var target = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(offset));
                    var length = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(offset + 2));
                    device.Configuration.RemoveAll(record => record.Pid == target && record.Payload.Length == length);
                }
            }
            else if (pid != 0xFFFE) // 0xFFFE is a restart: nothing to keep.
            {
                var index = device.Configuration.FindIndex(record => record.Pid == pid);
                if (index >= 0)
                {
                    device.Configuration[index] = ((ushort)pid, payload);
                }
                else
                {
                    device.Configuration.Add(((ushort)pid, payload));
                }
            }
        }

        return ["done"];
    }

    /// <summary>A parameter never set reads as four zeros.</summary>
    private static List<string> GetParameter(RemoteDevice device, uint pid)
    {
        var values = device.RemoteParameters.GetValueOrDefault(pid, new uint[4]);
        return ["getparam: 1", $"item: {pid},{string.Join(',', values)}"];
    }

    private static List<string> SetParameter(RemoteDevice device, uint pid, uint[] values)
    {
        device.RemoteParameters[pid] = values;
        return ["done"];
    }

    /// <summary>0 TCP, 1 UDP, 2 no sleep.</summary>
    private static List<string> SetMode(RemoteDevice device, uint mode)
    {
        if (mode > 2)
        {
            return [$"error: Unknown transmission mode {mode}."];
        }

        device.Mode = (int)mode;
        return ["done"];
    }

    /// <summary>
    /// Records numbered from 1 (record 1 starts an upload, a record may be sent again after an
    /// interrupted batch), closed by item 65535 with the record count and the two running sums,
    /// or 65534 (Dallas) with the record count and the CRC32 of the data without its 0xFF padding.
    /// </summary>
    private static List<string> WriteFirmware(RemoteDevice device, uint count, List<(uint Id, byte[] Payload)> items)
    {
        if (count != items.Count)
        {
            return [$"error: writefirm announced {count} items but {items.Count} came."];
        }

        var upload = device.Upload;
        foreach (var (id, payload) in items)
        {
            if (id is 0xFFFF or 0xFFFE)
            {
                var data = upload.SelectMany(block => block).ToArray();
                var records = BinaryPrimitives.ReadUInt16LittleEndian(payload);
                upload.Clear();
                if (records != data.Length / 256 || records == 0 || !(id == 0xFFFF ? SumsMatch(data, payload) : DallasMatches(data, payload)))
                {
                    return ["error: Firmware checksum mismatch."];
                }

                if (id == 0xFFFF)
                {
                    device.InstalledFirmware = data;
                }
                else
                {
                    device.InstalledDallas = DeviceStandIn.WithoutDallasPadding(data);
                }
            }
            else if (id < 1 || id > upload.Count + 1 || payload.Length != 256)
            {
                upload.Clear();
                return [$"error: Firmware record {id} out of sequence."];
            }
            else
            {
                upload.RemoveRange((int)id - 1, upload.Count - ((int)id - 1));
                upload.Add(payload);
            }
        }

        return ["done"];
    }

    private static bool SumsMatch(byte[] data, byte[] payload)
    {
        var (sum1, sum2) = DeviceStandIn.RunningSums(data);
        return sum1 == BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(2)) &&
               sum2 == BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(4));
    }

    private static bool DallasMatches(byte[] data, byte[] payload)
        => Crc32.HashToUInt32(DeviceStandIn.WithoutDallasPadding(data)) == BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(2));

    /// <summary>
    /// An extension firmware upload: "bindata imei,n,index,crc,total,flag" with n blocks of 256
    /// bytes. With n = 8 the index counts blocks and crc is the byte sum of the blocks before; with
    /// n = 1 the index counts records and crc is the two running sums of the whole image (sum2 high,
    /// sum1 low). Index 0 starts an upload. The reply's item is the number of blocks taken.
    /// </summary>
    private static List<string> BinaryData(RemoteDevice device, uint[] header, List<(uint Id, byte[] Payload)> items)
    {
        var (count, index, crc, total) = (header[0], header[1], header[2], header[3]);
        var upload = device.ExtensionUpload;
        if (index == 0)
        {
            upload.Clear();
        }

        var taken = count == items.Count && index == upload.Count && items.All(item => item.Payload.Length == 256) &&
                    (count != 8 || crc == (uint)upload.Sum(block => block.Sum(value => (long)value)));
        if (taken)
        {
            upload.AddRange(items.Select(item => item.Payload));
            if (upload.Count == total)
            {
                var image = upload.SelectMany(block => block).ToArray();
                var (sum1, sum2) = DeviceStandIn.RunningSums(image);
                taken = count != 1 || crc == (((uint)sum2 << 16) | sum1);
                if (taken)
                {
                    device.InstalledExtensions[(ushort)items[0].Id] = image;
                }

                upload.Clear();
            }
        }

        return ["bindata: 1", $"item: {(taken ? count : 0)}"];
    }
}

/// <summary>One device in the field as the remote server knows it.</summary>
public sealed class RemoteDevice(
    string imei, string description, uint databaseKey, uint version, string serialNumber,
    string vehicleBrand, string vehicleModel, string registrationNumber, string productionYear)
{
    public string Imei => imei;

    /// <summary>Family a, version a*1_000_000+b*1_000+c.</summary>
    public uint Version => version;

    public DateTime LastConnection { get; private set; } = new(2026, 3, 1, 8, 15, 0);

    public uint RxData { get; private set; } = databaseKey * 37 % 50_000;

    public uint TxData { get; private set; } = databaseKey * 11 % 20_000;

    public List<(ushort Pid, byte[] Payload)> Configuration { get; } = DeviceStandIn.FactoryConfiguration();

    /// <summary>Supply voltage (mV), GSM signal (0-31), temperature (0.1 C), odometer (m).</summary>
    public List<(ushort Pid, byte[] Payload)> Parameters { get; } =
    [
        (1, BitConverter.GetBytes((ushort)12450)),
        (2, [21]),
        (3, BitConverter.GetBytes((short)235)),
        (4, BitConverter.GetBytes(databaseKey * 1000u)),
    ];

    /// <summary>The four values of each remote parameter set with setparam.</summary>
    public Dictionary<uint, uint[]> RemoteParameters { get; } = [];

    public int Mode { get; set; }

    /// <summary>The last firmware image accepted, whole 256-byte records.</summary>
    public byte[]? InstalledFirmware { get; set; }

    /// <summary>The last Dallas data accepted, its 0xFF padding removed.</summary>
    public byte[]? InstalledDallas { get; set; }

    /// <summary>Extension firmware images accepted through bindata, by PID.</summary>
    public Dictionary<ushort, byte[]> InstalledExtensions { get; } = [];

    internal List<byte[]> Upload { get; } = [];

    internal List<byte[]> ExtensionUpload { get; } = [];

    /// <summary>Status blocks: PID 1 the version number, 2 the build date, 40 the IMEI.</summary>
    internal List<(ushort Pid, byte[] Payload)> Status() =>
    [
        (1, BitConverter.GetBytes(Version)),
        (2, Encoding.ASCII.GetBytes("2026-02-10")),
        (40, Encoding.ASCII.GetBytes(imei)),
    ];

    /// <summary>imei,desc,key,ccid,version,rx,tx,host,port,lastConn,timeout,serial,brand,model,vrn,year,company</summary>
    internal string ListItem()
        => $"item: {imei},{description},{databaseKey},89480112{imei[^11..]},{Version},{RxData},{TxData}," +
           $"10.64.{databaseKey % 256}.7,{50000 + databaseKey},{LastConnection:yyyy-MM-dd HH:mm:ss},600," +
           $"{serialNumber},{vehicleBrand},{vehicleModel},{registrationNumber},{productionYear},Nordtrans";

    /// <summary>A disconnected device logs in again at once, with a new session's counters.</summary>
    internal List<string> Reconnect()
    {
        LastConnection = DateTime.Now;
        RxData = 0;
        TxData = 0;
        return ["done"];
    }
}
