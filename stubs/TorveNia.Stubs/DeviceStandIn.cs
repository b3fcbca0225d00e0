using System.Buffers.Binary;
using System.IO.Hashing;
using System.Text;

namespace TorveNia.Stubs;

/// <summary>
/// Stand-in for a Melmetra device on a serial line: one in-memory device behind a pseudo-terminal,
/// answering the frames the program's serial client sends (IMEI; configuration, parameter and
/// firmware lists; configuration write, delete and restart; clear black box and settings;
/// firmware and Dallas uploads with their checksums), and refusing what it can't do with a NAK.
/// </summary>
public sealed class DeviceStandIn : IDisposable
{
    /// <summary>NAK codes this device answers with.</summary>
    public const byte ErrorUnknownCommand = 1;
    public const byte ErrorChecksum = 3;
    public const byte ErrorWrongImei = 4;
    public const byte ErrorBlockSequence = 5;
    public const byte ErrorNoSuchItem = 6;

    internal const string DefaultImei = "356307042441013";
    private const byte Stx = 0x02;
    private const byte Etx = 0x03;

    private readonly Pty _pty;
    private readonly object _sync = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly Thread _thread;
    private readonly List<byte[]> _upload = [];

    private DeviceStandIn(Pty pty)
    {
        _pty = pty;
        Configuration = FactoryConfiguration();
        _thread = new Thread(Serve) { IsBackground = true, Name = "Melmetra device stand-in" };
    }

    public string PortPath => _pty.SlavePath;

    public string Imei { get; } = DefaultImei;

    /// <summary>Configuration records in the order the device lists them.</summary>
    public List<(ushort Pid, byte[] Payload)> Configuration { get; private set; }

    /// <summary>Firmware information: PID 1 the version number a*10^6+b*10^3+c, PID 2 the build date, PID 40 the IMEI.</summary>
    public List<(ushort Pid, byte[] Payload)> Firmware { get; } =
    [
        (1, LittleEndian(6002015u)),
        (2, Encoding.ASCII.GetBytes("2026-03-01")),
        (40, Encoding.ASCII.GetBytes(DefaultImei)),
    ];

    /// <summary>Live parameters: supply voltage (mV), GSM signal (0-31), temperature (0.1 C), odometer (m).</summary>
    public List<(ushort Pid, byte[] Payload)> Parameters { get; } =
    [
        (1, LittleEndian((ushort)12450)),
        (2, [21]),
        (3, LittleEndian((short)235)),
        (4, LittleEndian(1048576u)),
    ];

    public int BlackBoxRecords { get; set; } = 1500;

    /// <summary>The last firmware image accepted, padded to whole 256-byte records.</summary>
    public byte[]? InstalledFirmware { get; private set; }

    /// <summary>The last Dallas data accepted, its 0xFF padding removed.</summary>
    public byte[]? InstalledDallas { get; private set; }

    /// <summary>When false the device is silent, as if switched off.</summary>
    public bool Responding { get; set; } = true;

    public static DeviceStandIn Start()
    {
        var device = new DeviceStandIn(new Pty());
        device._thread.Start();
        return device;
    }

    public void Dispose()
    {
        _stop.Cancel();
        _thread.Join(TimeSpan.FromSeconds(2));
        _pty.Dispose();
    }

    internal static List<(ushort Pid, byte[] Payload)> FactoryConfiguration() =>
    [
        (0x0002, Encoding.ASCII.GetBytes("internet".PadRight(32, '\0'))),
        (0x0005, Encoding.ASCII.GetBytes("0000")),
        (0x0010, LittleEndian((ushort)6000)),
        (0x0012, [.. LittleEndian(0x00000005u), 0, 0, 0, 0]),
        (0x0020, LittleEndian((ushort)60)),
    ];

    private void Serve()
    {
        var buffer = new byte[1024];
        var frame = new List<byte>(600);
        while (!_stop.IsCancellationRequested)
        {
            var read = _pty.Read(buffer, 100);
            for (var i = 0; i < read; i++)
            {
                var value = buffer[i];
                if (frame.Count == 0 && value != Stx)
                {
                    continue;
                }

                frame.Add(value);
                if (frame.Count < 3)
                {
                    continue;
                }

                var total = frame[1] + (frame[2] << 8) + 5;
                if (total < 11 || total > 600)
                {
                    frame.Clear();
                    continue;
                }

                if (frame.Count == total)
                {
                    var request = frame.ToArray();
                    frame.Clear();
                    var reply = Responding ? Handle(request) : null;
                    if (reply is not null)
                    {
                        _pty.Write(reply);
                    }
                }
            }
        }
    }

    /// <summary>Answers one whole request frame; null for one whose checksum or trailer is wrong.</summary>
    private byte[]? Handle(byte[] request)
    {
        var checksum = (byte)0;
        for (var i = 3; i < request.Length - 1; i++)
        {
            checksum ^= request[i];
        }

        if (checksum != 0 || request[^1] != Etx || request[6] != 0x0A)
        {
            return null;
        }

        var id = request[7];
        var payloadType = request[8];
        var dataType = request[9];
        lock (_sync)
        {
            // Firmware blocks are told apart by byte 3 (and their length), not by the data type.
            if (request[3] == 0xF8 && request.Length == 268)
            {
                return FirmwareBlock(id, (dataType - 50) * 248 + request[4] - 1, request.AsSpan(10, 256));
            }

            try
            {
                return Answer(request, id, payloadType, dataType);
            }
            catch (ArgumentOutOfRangeException)
            {
                // A frame too short for the fields its command carries.
                return Nak(id, ErrorUnknownCommand, 0, 0);
            }
        }
    }

    private byte[] Answer(byte[] request, byte id, byte payloadType, byte dataType)
    {
        return (payloadType, dataType) switch
        {
            (40, 100) => Reply(id, 40, 100, Encoding.ASCII.GetBytes(Imei.PadRight(16, '\0')[..16] + "\0\0")),
            (40, 50) => ListItem(id, 50, Configuration, Index(request)),
            (40, 51) => ListItem(id, 51, Parameters, Index(request)),
            (40, 52) => ListItem(id, 52, Firmware, Index(request)),
            (60, 50) => WriteConfiguration(id, Word(request, 10), request.AsSpan(14, Word(request, 12))),
            (30, 50 or 51) => Format(id, dataType == 51, Encoding.ASCII.GetString(request, 10, 15).TrimEnd('\0')),
            (65, 54 or 58) => FirmwareChecksum(id, Word(request, 10), Word(request, 12), Word(request, 14)),
            (65, 55 or 59) => DallasChecksum(id, Word(request, 10), BinaryPrimitives.ReadUInt32LittleEndian(request.AsSpan(12))),
            _ => Nak(id, ErrorUnknownCommand, 0, 0),
        };
    }

    private static ushort Index(byte[] request) => Word(request, 10);

    private static byte[] ListItem(byte id, byte dataType, List<(ushort Pid, byte[] Payload)> list, ushort index)
    {
        if (index == 0)
        {
            return Data(id, dataType, 0, LittleEndian((ushort)list.Count));
        }

        return index <= list.Count
            ? Data(id, dataType, list[index - 1].Pid, list[index - 1].Payload)
            : Nak(id, ErrorNoSuchItem, index, 0);
    }

    private byte[] WriteConfiguration(byte id, ushort pid, ReadOnlySpan<byte> payload)
    {
        if (pid == 0xFFFF)
        {
            // A delete names the target PID and its length; one of a record not held is done too.
            var target = BinaryPrimitives.ReadUInt16LittleEndian(payload);
            var length = BinaryPrimitives.ReadUInt16LittleEndian(payload[2..]);
            Configuration.RemoveAll(record => record.Pid == target && record.Payload.Length == length);
            return Ack(id);
        }

        if (pid == 0xFFFE)
        {
            // A restart: nothing to keep.
            return Ack(id);
        }

        var index = Configuration.FindIndex(record => record.Pid == pid);
        if (index >= 0)
        {
            Configuration[index] = (pid, payload.ToArray());
        }
        else
        {
            Configuration.Add((pid, payload.ToArray()));
        }

        return Ack(id);
    }

    private byte[] Format(byte id, bool clearSettings, string imei)
    {
        if (imei != Imei)
        {
            return Nak(id, ErrorWrongImei, 0, 0);
        }

        if (clearSettings)
        {
            Configuration = FactoryConfiguration();
        }
        else
        {
            BlackBoxRecords = 0;
        }

        return Ack(id);
    }

    private byte[] FirmwareBlock(byte id, int index, ReadOnlySpan<byte> block)
    {
        // Block 0 starts a new upload; any other block must follow the one before.
        if (index == 0)
        {
            _upload.Clear();
        }

        if (index != _upload.Count)
        {
            _upload.Clear();
            return Nak(id, ErrorBlockSequence, (ushort)index, 256);
        }

        _upload.Add(block.ToArray());
        return Ack(id);
    }

    private byte[] FirmwareChecksum(byte id, ushort records, ushort crc1, ushort crc2)
    {
        var image = _upload.SelectMany(block => block).ToArray();
        var (sum1, sum2) = RunningSums(image);
        var accepted = records == _upload.Count && records > 0 && sum1 == crc1 && sum2 == crc2;
        if (accepted)
        {
            InstalledFirmware = image;
        }

        _upload.Clear();
        return accepted ? Ack(id) : Nak(id, ErrorChecksum, records, 0);
    }

    private byte[] DallasChecksum(byte id, ushort records, uint crc32)
    {
        var data = WithoutDallasPadding(_upload.SelectMany(block => block).ToArray());
        var accepted = records == _upload.Count && records > 0 && Crc32.HashToUInt32(data) == crc32;
        if (accepted)
        {
            InstalledDallas = data;
        }

        _upload.Clear();
        return accepted ? Ack(id) : Nak(id, ErrorChecksum, records, 0);
    }

    /// <summary>crc1 += b; crc2 += crc1, both wrapping at 16 bits.</summary>
    internal static (ushort Sum1, ushort Sum2) RunningSums(byte[] data)
    {
        ushort sum1 = 0;
        ushort sum2 = 0;
        foreach (var value in data)
        {
            sum1 = (ushort)(sum1 + value);
            sum2 = (ushort)(sum2 + sum1);
        }

        return (sum1, sum2);
    }

    /// <summary>A Dallas list is sent padded with 0xFF to whole records; its CRC32 covers the list alone.</summary>
    internal static byte[] WithoutDallasPadding(byte[] data)
    {
        var end = data.Length;
        while (end > 0 && data[end - 1] == 0xFF)
        {
            end--;
        }

        return data[..end];
    }

    private static byte[] Ack(byte id) => Reply(id, 11, null, []);

    private static byte[] Nak(byte id, byte code, ushort pid, ushort length)
        => Reply(id, 12, code, [.. LittleEndian(pid), .. LittleEndian(length)]);

    private static byte[] Data(byte id, byte dataType, ushort pid, byte[] payload)
        => Reply(id, 40, dataType, [.. LittleEndian(pid), .. LittleEndian((ushort)payload.Length), .. payload]);

    /// <summary>STX, body length, body (01 01 05 14, message id, payload type, data type, fields), XOR of the body, ETX.</summary>
    private static byte[] Reply(byte id, byte payloadType, byte? dataType, byte[] fields)
    {
        byte[] body = dataType is { } type
            ? [0x01, 0x01, 0x05, 0x14, id, payloadType, type, .. fields]
            : [0x01, 0x01, 0x05, 0x14, id, payloadType, .. fields];
        var checksum = (byte)0;
        foreach (var value in body)
        {
            checksum ^= value;
        }

        return [Stx, .. LittleEndian((ushort)body.Length), .. body, checksum, Etx];
    }

    private static ushort Word(byte[] frame, int offset) => BinaryPrimitives.ReadUInt16LittleEndian(frame.AsSpan(offset));

    private static byte[] LittleEndian(ushort value) => [(byte)value, (byte)(value >> 8)];

    private static byte[] LittleEndian(short value) => LittleEndian((ushort)value);

    private static byte[] LittleEndian(uint value)
    {
        var bytes = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, value);
        return bytes;
    }
}
