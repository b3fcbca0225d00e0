using System.Runtime.InteropServices.WindowsRuntime;
using TorveNia.Models;
using Windows.Devices.Enumeration;
using Windows.Devices.HumanInterfaceDevice;
using Windows.Storage;

namespace TorveNia.Services;

/// <summary>
/// The USB HID recovery device: the same request/response exchange as MelmetraSerialClient, with
/// each MelmetraProtocolCodec frame carried in HID reports. Report byte 0 is the report ID, byte 1
/// the number of frame bytes that follow in that report.
/// </summary>
public sealed class MelmetraUsbHidClient : IAsyncDisposable
{
    /// <summary>
    /// The device selector matches only HID collections with this vendor-defined usage page and
    /// usage ID.
    /// </summary>
    private const ushort VendorDefinedUsagePage = 0xFF00;
    private const ushort RecoveryUsageId = 0x0001;

    private readonly HidDevice _device;
    private readonly SemaphoreSlim _requestLock = new(1, 1);
    private readonly Action<string>? _debugLine;
    /// <summary>
    /// _sync guards _pendingFrame, _pendingPredicate and _packet, which the report event and the
    /// request path share.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// 512 is the largest frame the reader accepts.
    /// </summary>
    private readonly List<byte> _packet = new(512);

    private TaskCompletionSource<MelmetraFrame>? _pendingFrame;
    private Func<MelmetraFrame, bool>? _pendingPredicate;
    /// <summary>
    /// The ID grows by one per request and wraps from 255 to 0.
    /// </summary>
    private byte _messageId = 1;

    private MelmetraUsbHidClient(HidDevice device, Action<string>? debugLine)
    {
        _device = device;
        _debugLine = debugLine;
        _device.InputReportReceived += OnInputReportReceived;
    }

    public static async Task<MelmetraUsbHidClient> ConnectAsync(Action<string>? debugLine, CancellationToken cancellationToken)
    {
        foreach (var information in await FindDevicesAsync(cancellationToken).ConfigureAwait(false))
        {
            // FromIdAsync gives null when the device can't be opened, for example when it is held
            // elsewhere. The next match is then tried, and the first one that opens is used.
            var device = await HidDevice.FromIdAsync(information.Id, FileAccessMode.ReadWrite).AsTask(cancellationToken).ConfigureAwait(false);
            if (device is not null)
            {
                return new MelmetraUsbHidClient(device, debugLine);
            }
        }

        throw new InvalidOperationException("USB HID device not found.");
    }

    /// <summary>
    /// False also when HID devices can't be enumerated at all, so discovery goes on without USB.
    /// </summary>
    public static async Task<bool> IsDeviceAvailableAsync(CancellationToken cancellationToken)
    {
        try
        {
            return (await FindDevicesAsync(cancellationToken).ConfigureAwait(false)).Count > 0;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return false;
        }
    }

    private static Task<DeviceInformationCollection> FindDevicesAsync(CancellationToken cancellationToken)
        => DeviceInformation.FindAllAsync(HidDevice.GetDeviceSelector(VendorDefinedUsagePage, RecoveryUsageId)).AsTask(cancellationToken);

    public Task<IReadOnlyList<ProtocolDataBlock>> ReadConfigurationListAsync(CancellationToken cancellationToken, IProgress<double>? progress = null)
        => ReadListAsync(MelmetraProtocolCodec.BuildReadConfig, MelmetraFrameKind.Configuration, cancellationToken, progress);

    public Task<IReadOnlyList<ProtocolDataBlock>> ReadParameterListAsync(CancellationToken cancellationToken, IProgress<double>? progress = null)
        => ReadListAsync(MelmetraProtocolCodec.BuildReadParameter, MelmetraFrameKind.Parameters, cancellationToken, progress);

    public Task<IReadOnlyList<ProtocolDataBlock>> ReadFirmwareListAsync(CancellationToken cancellationToken, IProgress<double>? progress = null)
        => ReadListAsync(MelmetraProtocolCodec.BuildReadFirmware, MelmetraFrameKind.Firmware, cancellationToken, progress);

    public Task WriteConfigurationAsync(ushort pid, byte[] payload, CancellationToken cancellationToken)
        => SendExpectingAckAsync(MelmetraProtocolCodec.BuildWriteConfig(NextMessageId(), pid, payload), "configuration write", cancellationToken);

    /// <summary>
    /// Deletion is a write to PID 0xFFFF whose payload is the target PID and length, little-endian.
    /// PID 0x0102 with length 8 sends 02 01 08 00.
    /// </summary>
    public Task DeleteConfigurationAsync(ushort pid, ushort length, CancellationToken cancellationToken)
        => WriteConfigurationAsync(0xFFFF, [(byte)pid, (byte)(pid >> 8), (byte)length, (byte)(length >> 8)], cancellationToken);

    public async Task WriteFirmwareAsync(byte[] firmware, int familyCode, CancellationToken cancellationToken, IProgress<double>? progress = null)
    {
        if (firmware.Length == 0)
        {
            throw new InvalidOperationException("Firmware package is empty.");
        }

        progress?.Report(0);
        // This is the ceiling of length / 256: 256 bytes make one record, 257 make two.
        var records = ((firmware.Length - 1) / 256) + 1;
        ushort crc1 = 0;
        ushort crc2 = 0;
        var block = new byte[256];
        for (var index = 0; index < records; index++)
        {
            MelmetraSerialClient.FillFirmwareRecord(firmware, index, block, ref crc1, ref crc2);
            await SendExpectingAckAsync(MelmetraProtocolCodec.BuildWriteFirmware(NextMessageId(), index, block), $"firmware block {index + 1}", cancellationToken).ConfigureAwait(false);
            // records + 1 in the denominator leaves room for the checksum step. For example, 3
            // records report 25, 50 and 75, then 100.
            progress?.Report(((index + 1) * 100.0) / (records + 1));
        }

        await SendExpectingAckAsync(
            MelmetraProtocolCodec.BuildWriteFirmwareChecksum(NextMessageId(), (ushort)records, crc1, crc2, familyCode is 10 or 12),
            "firmware checksum",
            cancellationToken).ConfigureAwait(false);
        progress?.Report(100);
    }

    public ValueTask DisposeAsync()
    {
        _device.InputReportReceived -= OnInputReportReceived;
        lock (_sync)
        {
            // A request still waiting ends canceled instead of running into its timeout.
            _pendingFrame?.TrySetCanceled();
        }

        _device.Dispose();
        _requestLock.Dispose();
        return ValueTask.CompletedTask;
    }

    private async Task SendExpectingAckAsync(byte[] request, string operation, CancellationToken cancellationToken)
    {
        var response = await SendAndWaitAsync(request, static parsed => parsed.Kind is MelmetraFrameKind.Ack or MelmetraFrameKind.Nak, cancellationToken).ConfigureAwait(false);
        if (response.Kind == MelmetraFrameKind.Nak)
        {
            throw new InvalidOperationException($"Device rejected {operation} with code {response.ErrorCode}.");
        }
    }

    private async Task<IReadOnlyList<ProtocolDataBlock>> ReadListAsync(
        Func<byte, ushort, byte[]> requestFactory,
        MelmetraFrameKind expectedKind,
        CancellationToken cancellationToken,
        IProgress<double>? progress)
    {
        progress?.Report(0);
        var items = new List<ProtocolDataBlock>();
        var count = 0;
        // Index 0 is the header whose first two payload bytes give the item count.
        for (var index = 0; index <= count; index++)
        {
            var response = await SendAndWaitAsync(
                requestFactory(NextMessageId(), (ushort)index),
                parsed => parsed.Kind == MelmetraFrameKind.Nak || parsed.Kind == expectedKind,
                cancellationToken).ConfigureAwait(false);
            if (response.Kind == MelmetraFrameKind.Nak)
            {
                throw new InvalidOperationException($"Device rejected list item {index} with code {response.ErrorCode}.");
            }

            // A count of 0, or a header under two bytes, ends the loop after the header with an
            // empty list. A count of 3 takes four exchanges, indexes 0 to 3.
            if (index == 0)
            {
                count = response.Payload.Length < 2 ? 0 : response.Payload[0] | (response.Payload[1] << 8);
                continue;
            }

            items.Add(new ProtocolDataBlock { Pid = response.Pid, Length = response.Length, Payload = response.Payload });
            // Progress reaches 100 on the last item.
            progress?.Report((index * 100.0) / count);
        }

        return items;
    }

    private byte NextMessageId() => _messageId++;

    private async Task<MelmetraFrame> SendAndWaitAsync(byte[] request, Func<MelmetraFrame, bool> predicate, CancellationToken cancellationToken)
    {
        // Only one exchange runs at a time, because there is a single pending slot for the reply.
        await _requestLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // RunContinuationsAsynchronously keeps the awaiting code from running inside the
            // report handler while the handler holds _sync.
            var tcs = new TaskCompletionSource<MelmetraFrame>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_sync)
            {
                // The pending slot is set before the request is sent, so a reply arriving during
                // the send is not missed.
                _pendingFrame = tcs;
                _pendingPredicate = predicate;
            }

            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The 4 s cover sending all reports and receiving the reply.
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(4));
            using var registration = timeoutCts.Token.Register(() =>
            {
                // This tells the caller's cancellation apart from the timeout, which becomes a
                // TimeoutException.
                if (cancellationToken.IsCancellationRequested)
                {
                    tcs.TrySetCanceled(cancellationToken);
                }
                else
                {
                    tcs.TrySetException(new TimeoutException(MelmetraSerialClient.DeviceNotRespondMessage));
                }
            });

            // The frame is cut into output reports of the device's report size.
            var report = _device.CreateOutputReport();
            // Two bytes of each report are the ID and the count, so a 65-byte report carries up to
            // 63 frame bytes.
            var chunkSize = (int)report.Data.Length - 2;
            try
            {
                for (var offset = 0; offset < request.Length; offset += chunkSize)
                {
                    var data = new byte[report.Data.Length];
                    data[0] = (byte)report.Id;
                    data[1] = (byte)Math.Min(chunkSize, request.Length - offset);
                    Array.Copy(request, offset, data, 2, data[1]);
                    report.Data = data.AsBuffer();
                    await _device.SendOutputReportAsync(report).AsTask(timeoutCts.Token).ConfigureAwait(false);
                    report = _device.CreateOutputReport();
                }
            }
            catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
            {
                throw new TimeoutException(MelmetraSerialClient.DeviceNotRespondMessage, ex);
            }

            return await tcs.Task.ConfigureAwait(false);
        }
        finally
        {
            // The slot is cleared so frames arriving after the exchange are dropped.
            lock (_sync)
            {
                _pendingFrame = null;
                _pendingPredicate = null;
            }

            _requestLock.Release();
        }
    }

    private void OnInputReportReceived(HidDevice sender, HidInputReportReceivedEventArgs args)
    {
        var data = args.Report.Data.ToArray();
        // A report without the count byte carries no frame bytes.
        if (data.Length < 2)
        {
            return;
        }

        lock (_sync)
        {
            // Frame bytes are gathered across reports from STX to the declared length, as the
            // serial reader does.
            foreach (var value in data.Skip(2).Take(data[1]))
            {
                // Bytes before an STX (2) are skipped, so a frame can only start there.
                if (_packet.Count == 0 && value != 2)
                {
                    continue;
                }

                _packet.Add(value);
                // Bytes 1 and 2 give the declared length, little-endian, and 5 more bytes frame
                // it. A declared 6 gives 11 bytes, the least allowed. A length outside 11 to 512
                // drops the partial frame, and scanning resumes at the next STX.
                var expectedLength = _packet.Count >= 3 ? _packet[1] + (_packet[2] << 8) + 5 : 0;
                if (_packet.Count == 3 && (expectedLength < 11 || expectedLength > 512))
                {
                    _packet.Clear();
                }
                else if (expectedLength > 0 && _packet.Count == expectedLength)
                {
                    // A frame that fails to parse is dropped without a reply.
                    if (MelmetraProtocolCodec.TryParseFrame(_packet.ToArray(), out var frame) && frame is not null)
                    {
                        Deliver(frame);
                    }

                    _packet.Clear();
                }
            }
        }
    }

    private void Deliver(MelmetraFrame frame)
    {
        // Debug frames go only to the debug callback and never complete a request.
        if (frame.Kind == MelmetraFrameKind.DebugText)
        {
            foreach (var line in MelmetraSerialClient.GetDebugLines(frame.Payload))
            {
                _debugLine?.Invoke(line);
            }

            return;
        }

        // A frame with no pending request, or one the predicate rejects, is dropped.
        if (_pendingFrame is not null && _pendingPredicate is not null && _pendingPredicate(frame))
        {
            _pendingFrame.TrySetResult(frame);
        }
    }
}
