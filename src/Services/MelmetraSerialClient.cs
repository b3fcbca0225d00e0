/*
 * Exchanges request and response frames with a device over a serial port, building and parsing
 * them through MelmetraProtocolCodec. A background reader started in the constructor scans the
 * incoming bytes for frames that begin with 0x02, sizes each one from its length field, and passes
 * parsed frames to Deliver. Deliver sends debug text to the optional callback and hands any other
 * frame to the single waiting request whose predicate accepts it. Every device request goes
 * through SendAndWaitAsync, which a semaphore serializes, and the waiter slot is shared with the
 * reader under _sync. List reads fetch a count header and then items 1 to count, while firmware
 * uploads send 256-byte records and then a final checksum request.
 */
using System.IO.Ports;
using System.Text;
using TorveNia.Models;

namespace TorveNia.Services;

public sealed class MelmetraSerialClient : IAsyncDisposable
{
    /// <summary>
    /// Both timeout paths in SendAndWaitAsync use this text, whether the write or the wait for a
    /// reply ran out of time.
    /// </summary>
    internal const string DeviceNotRespondMessage = "Device not respond.";
    /// <summary>
    /// Upper bound on how long DisposeAsync waits for the reader loop before it disposes the port
    /// anyway.
    /// </summary>
    private static readonly TimeSpan ReaderShutdownTimeout = TimeSpan.FromSeconds(1);

    private readonly SerialPort _serialPort;
    private readonly CancellationTokenSource _disposeCts = new();
    /// <summary>
    /// Allows one request in flight, which matches the single waiter slot below.
    /// </summary>
    private readonly SemaphoreSlim _requestLock = new(1, 1);
    private readonly Action<string>? _debugLine;
    /// <summary>
    /// Guards _pendingFrame and _pendingPredicate, which request callers set and clear while the
    /// reader thread reads them in Deliver.
    /// </summary>
    private readonly object _sync = new();
    private readonly Task _readerTask;

    /// <summary>
    /// Null when no request is waiting, so a frame that arrives then is dropped unless it is debug
    /// text.
    /// </summary>
    private TaskCompletionSource<MelmetraFrame>? _pendingFrame;
    private Func<MelmetraFrame, bool>? _pendingPredicate;
    /// <summary>
    /// Wraps as a byte, so after 255 the next id is 0.
    /// </summary>
    private byte _messageId = 1;

    public MelmetraSerialClient(string portName, int baudRate, Action<string>? debugLine = null)
    {
        _debugLine = debugLine;
        _serialPort = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One)
        {
            Handshake = Handshake.None,
            ReadTimeout = 250,
            WriteTimeout = 1000
        };

        // Opening here means a port that cannot be opened throws from the constructor before the
        // reader task exists.
        _serialPort.Open();

        // The reader runs on the thread pool until _disposeCts is cancelled or the port fails.
        _readerTask = Task.Run(() => ReaderLoopAsync(_disposeCts.Token));
    }

    public static IReadOnlyList<string> GetPortNames()
    {
        // Sorted case-insensitively so callers get a stable order.
        return SerialPort.GetPortNames()
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public async Task<string> GetImeiAsync(CancellationToken cancellationToken)
    {
        // Only Nak or Imei frames end the wait, and any other frame is ignored until the 4-second
        // timeout.
        var response = await SendAndWaitAsync(
            MelmetraProtocolCodec.BuildGetImei(NextMessageId()),
            static parsed => parsed.Kind is MelmetraFrameKind.Nak or MelmetraFrameKind.Imei,
            TimeSpan.FromSeconds(4),
            cancellationToken);

        if (response.Kind == MelmetraFrameKind.Nak)
        {
            throw new InvalidOperationException($"Device rejected IMEI request with code {response.ErrorCode}.");
        }

        // The payload is read as ASCII with trailing NUL and space padding removed.
        return Encoding.ASCII.GetString(response.Payload).TrimEnd('\0', ' ');
    }

    public Task<IReadOnlyList<ProtocolDataBlock>> ReadConfigurationListAsync(
        CancellationToken cancellationToken,
        IProgress<double>? progress = null)
    {
        // Index 0 requests the header that carries the item count, and the items themselves use
        // indexes from 1.
        return ReadListAsync(
            messageId => MelmetraProtocolCodec.BuildReadConfig(messageId, 0),
            (messageId, index) => MelmetraProtocolCodec.BuildReadConfig(messageId, index),
            MelmetraFrameKind.Configuration,
            cancellationToken,
            progress);
    }

    public Task<IReadOnlyList<ProtocolDataBlock>> ReadParameterListAsync(
        CancellationToken cancellationToken,
        IProgress<double>? progress = null)
    {
        return ReadListAsync(
            messageId => MelmetraProtocolCodec.BuildReadParameter(messageId, 0),
            (messageId, index) => MelmetraProtocolCodec.BuildReadParameter(messageId, index),
            MelmetraFrameKind.Parameters,
            cancellationToken,
            progress);
    }

    public Task<IReadOnlyList<ProtocolDataBlock>> ReadFirmwareListAsync(
        CancellationToken cancellationToken,
        IProgress<double>? progress = null)
    {
        return ReadListAsync(
            messageId => MelmetraProtocolCodec.BuildReadFirmware(messageId, 0),
            (messageId, index) => MelmetraProtocolCodec.BuildReadFirmware(messageId, index),
            MelmetraFrameKind.Firmware,
            cancellationToken,
            progress);
    }

    public async Task WriteConfigurationAsync(
        ushort pid,
        byte[] payload,
        CancellationToken cancellationToken)
    {
        var response = await SendAndWaitAsync(
            MelmetraProtocolCodec.BuildWriteConfig(NextMessageId(), pid, payload),
            static parsed => parsed.Kind is MelmetraFrameKind.Ack or MelmetraFrameKind.Nak,
            TimeSpan.FromSeconds(4),
            cancellationToken);

        if (response.Kind == MelmetraFrameKind.Nak)
        {
            throw new InvalidOperationException($"Device rejected configuration write with code {response.ErrorCode}.");
        }
    }

    public async Task FormatDataAsync(string imei, bool clearSettings, CancellationToken cancellationToken)
    {
        var response = await SendAndWaitAsync(
            MelmetraProtocolCodec.BuildFormatData(NextMessageId(), imei, clearSettings),
            static parsed => parsed.Kind is MelmetraFrameKind.Ack or MelmetraFrameKind.Nak,
            TimeSpan.FromSeconds(4),
            cancellationToken);

        if (response.Kind == MelmetraFrameKind.Nak)
        {
            throw new InvalidOperationException(
                clearSettings
                    ? $"Device rejected settings clear with code {response.ErrorCode}."
                    : $"Device rejected blackbox clear with code {response.ErrorCode}.");
        }
    }

    public Task DeleteConfigurationAsync(ushort pid, ushort length, CancellationToken cancellationToken)
    {
        // Pid and then length, each little-endian, sent as a configuration write to pid 0xFFFF;
        // pid 0x1234 with length 8 gives 34 12 08 00.
        var deletePayload = new byte[4];
        deletePayload[0] = (byte)(pid & 0xFF);
        deletePayload[1] = (byte)(pid >> 8);
        deletePayload[2] = (byte)(length & 0xFF);
        deletePayload[3] = (byte)(length >> 8);
        return WriteConfigurationAsync(0xFFFF, deletePayload, cancellationToken);
    }

    public async Task WriteFirmwareAsync(
        byte[] firmware,
        int familyCode,
        CancellationToken cancellationToken,
        IProgress<double>? progress = null)
    {
        await WriteFirmwareCoreAsync(firmware, familyCode, null, cancellationToken, progress).ConfigureAwait(false);
    }

    public async Task WriteDallasAsync(
        byte[] firmware,
        uint crc32,
        int familyCode,
        CancellationToken cancellationToken,
        IProgress<double>? progress = null)
    {
        await WriteFirmwareCoreAsync(firmware, familyCode, crc32, cancellationToken, progress).ConfigureAwait(false);
    }

    private async Task WriteFirmwareCoreAsync(
        byte[] firmware,
        int familyCode,
        uint? dallasCrc32,
        CancellationToken cancellationToken,
        IProgress<double>? progress)
    {
        // Without this check a zero length would still yield one record, because (0 - 1) / 256
        // truncates to 0, and an all-0xFF block would be sent.
        if (firmware.Length == 0)
        {
            throw new InvalidOperationException("Firmware package is empty.");
        }

        progress?.Report(0);

        // Ceiling division by 256: 600 bytes gives 599 / 256 + 1 = 3 records, the last holding 88
        // bytes and 168 bytes of padding.
        var records = ((firmware.Length - 1) / 256) + 1;
        // Both sums run across every record in order and are sent only in the final checksum
        // request.
        ushort crc1 = 0;
        ushort crc2 = 0;
        var block = new byte[256];

        for (var index = 0; index < records; index++)
        {
            FillFirmwareRecord(firmware, index, block, ref crc1, ref crc2);
            var writeResponse = await SendAndWaitAsync(
                MelmetraProtocolCodec.BuildWriteFirmware(NextMessageId(), index, block),
                static parsed => parsed.Kind is MelmetraFrameKind.Ack or MelmetraFrameKind.Nak,
                TimeSpan.FromSeconds(4),
                cancellationToken).ConfigureAwait(false);

            if (writeResponse.Kind == MelmetraFrameKind.Nak)
            {
                throw new InvalidOperationException($"Device rejected firmware block {index + 1} with code {writeResponse.ErrorCode}.");
            }

            // Dividing by records + 1 keeps the loop below 100 and leaves a step for the final
            // request; 3 records report 25, 50 and 75, and then 100.
            progress?.Report(((index + 1) * 100.0) / (records + 1));
        }

        // Family codes 10 and 12 select the Melmetra10 layout of the final checksum request.
        var useMelmetra10Layout = familyCode is 10 or 12;

        // With a Dallas CRC the running sums are not sent, and the supplied CRC goes in their
        // place.
        if (dallasCrc32 is { } crc32)
        {
            // The record count is sent as 16 bits.
            var dallasRequest = MelmetraProtocolCodec.BuildWriteDallas(NextMessageId(), (ushort)records, crc32, useMelmetra10Layout);
            var dallasResponse = await SendAndWaitAsync(
                dallasRequest,
                static parsed => parsed.Kind is MelmetraFrameKind.Ack or MelmetraFrameKind.Nak,
                TimeSpan.FromSeconds(4),
                cancellationToken).ConfigureAwait(false);

            if (dallasResponse.Kind == MelmetraFrameKind.Nak)
            {
                throw new InvalidOperationException($"Device rejected Dallas checksum with code {dallasResponse.ErrorCode}.");
            }
        }
        else
        {
            var checksumRequest = MelmetraProtocolCodec.BuildWriteFirmwareChecksum(NextMessageId(), (ushort)records, crc1, crc2, useMelmetra10Layout);
            var checksumResponse = await SendAndWaitAsync(
                checksumRequest,
                static parsed => parsed.Kind is MelmetraFrameKind.Ack or MelmetraFrameKind.Nak,
                TimeSpan.FromSeconds(4),
                cancellationToken).ConfigureAwait(false);

            if (checksumResponse.Kind == MelmetraFrameKind.Nak)
            {
                throw new InvalidOperationException($"Device rejected firmware checksum with code {checksumResponse.ErrorCode}.");
            }
        }

        progress?.Report(100);
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first stops the reader loop and fails any request through its linked token.
        _disposeCts.Cancel();

        lock (_sync)
        {
            // Cancels the waiter directly so a request blocked on its reply ends without waiting
            // for the token callback.
            _pendingFrame?.TrySetCanceled();
            _pendingFrame = null;
            _pendingPredicate = null;
        }

        try
        {
            // Closing the port also ends a read the reader may be blocked in, and close errors are
            // ignored because the port is being torn down.
            if (_serialPort.IsOpen)
            {
                _serialPort.Close();
            }
        }
        catch (IOException)
        {
        }
        catch (InvalidOperationException)
        {
        }

        try
        {
            // The wait is capped at one second, and a reader still running after that is left
            // while the resources are disposed.
            var completedTask = await Task.WhenAny(_readerTask, Task.Delay(ReaderShutdownTimeout)).ConfigureAwait(false);
            if (ReferenceEquals(completedTask, _readerTask))
            {
                // Awaiting the finished reader surfaces its exception, and the three kinds caught
                // below are ignored.
                await _readerTask.ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (IOException)
        {
        }
        catch (ObjectDisposedException)
        {
        }

        _serialPort.Dispose();
        _requestLock.Dispose();
        _disposeCts.Dispose();
    }

    private async Task<IReadOnlyList<ProtocolDataBlock>> ReadListAsync(
        Func<byte, byte[]> headerRequestFactory,
        Func<byte, ushort, byte[]> itemRequestFactory,
        MelmetraFrameKind expectedKind,
        CancellationToken cancellationToken,
        IProgress<double>? progress)
    {
        progress?.Report(0);

        // The header reply's payload carries the number of items.
        var header = await SendAndWaitAsync(
            headerRequestFactory(NextMessageId()),
            parsed => parsed.Kind == MelmetraFrameKind.Nak || parsed.Kind == expectedKind,
            TimeSpan.FromSeconds(4),
            cancellationToken);

        if (header.Kind == MelmetraFrameKind.Nak)
        {
            throw new InvalidOperationException($"Device rejected list read with code {header.ErrorCode}.");
        }

        // A header payload under 2 bytes yields an empty list without reporting 100.
        if (header.Payload.Length < 2)
        {
            return [];
        }

        // Little-endian 16-bit count; bytes 0x2C 0x01 give 300.
        var count = header.Payload[0] | (header.Payload[1] << 8);
        if (count == 0)
        {
            progress?.Report(100);
            return [];
        }

        var items = new List<ProtocolDataBlock>(count);

        for (var index = 1; index <= count; index++)
        {
            var response = await SendAndWaitAsync(
                itemRequestFactory(NextMessageId(), (ushort)index),
                parsed => parsed.Kind == MelmetraFrameKind.Nak || parsed.Kind == expectedKind,
                TimeSpan.FromSeconds(4),
                cancellationToken);

            if (response.Kind == MelmetraFrameKind.Nak)
            {
                throw new InvalidOperationException($"Device rejected list item {index} with code {response.ErrorCode}.");
            }

            items.Add(new ProtocolDataBlock
            {
                Pid = response.Pid,
                Length = response.Length,
                Payload = response.Payload
            });

            // 4 items report 25, 50, 75 and 100.
            progress?.Report((index * 100.0) / count);
        }

        return items;
    }

    private byte NextMessageId()
    {
        // Returns the current id and then increments it.
        return _messageId++;
    }

    private async Task<MelmetraFrame> SendAndWaitAsync(
        byte[] request,
        Func<MelmetraFrame, bool> predicate,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        // Cancelling the caller's token while queued here throws before anything is sent.
        await _requestLock.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            // One token covers disposal, caller cancellation and the timeout, and that timeout
            // spans both the write and the wait for the reply.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(_disposeCts.Token, cancellationToken);
            timeoutCts.CancelAfter(timeout);

            // Asynchronous continuations keep the caller's code from running on the reader thread
            // while Deliver holds _sync.
            var tcs = new TaskCompletionSource<MelmetraFrame>(TaskCreationOptions.RunContinuationsAsynchronously);

            // The waiter is installed before writing so a fast reply cannot arrive while no
            // request is listening.
            lock (_sync)
            {
                _pendingFrame = tcs;
                _pendingPredicate = predicate;
            }

            try
            {
                await _serialPort.BaseStream.WriteAsync(request, timeoutCts.Token).ConfigureAwait(false);
                await _serialPort.BaseStream.FlushAsync(timeoutCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested && !_disposeCts.IsCancellationRequested)
            {
                // A cancellation from neither the caller nor disposal can only be the timeout, so
                // it is reported as a TimeoutException.
                throw new TimeoutException(DeviceNotRespondMessage, ex);
            }

            // If the token was cancelled during the write, Register runs the callback at once, so
            // the timeout is not lost.
            using var registration = timeoutCts.Token.Register(() =>
            {
                if (cancellationToken.IsCancellationRequested || _disposeCts.IsCancellationRequested)
                {
                    // Caller or dispose cancellation becomes a cancelled task, and anything else
                    // is treated as the timeout.
                    tcs.TrySetCanceled(cancellationToken);
                }
                else
                {
                    tcs.TrySetException(new TimeoutException(DeviceNotRespondMessage));
                }
            });

            return await tcs.Task.ConfigureAwait(false);
        }
        finally
        {
            // Cleared in finally so a late frame after a timeout or failure is not matched to a
            // finished request.
            lock (_sync)
            {
                _pendingFrame = null;
                _pendingPredicate = null;
            }

            _requestLock.Release();
        }
    }

    private async Task ReaderLoopAsync(CancellationToken cancellationToken)
    {
        // The 512-byte packet capacity matches the largest frame length the reader accepts.
        var incoming = new byte[256];
        var packet = new List<byte>(512);
        // Zero means the frame length is not yet known, because fewer than 3 bytes are buffered.
        var expectedLength = 0;

        while (!cancellationToken.IsCancellationRequested)
        {
            int read;
            try
            {
                read = await _serialPort.BaseStream.ReadAsync(incoming, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (IOException) when (cancellationToken.IsCancellationRequested || !_serialPort.IsOpen)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }

            // A zero-byte read just loops and reads again.
            if (read == 0)
            {
                continue;
            }

            for (var offset = 0; offset < read; offset++)
            {
                var value = incoming[offset];

                // Bytes are discarded until a 0x02 start byte opens a new packet.
                if (packet.Count == 0)
                {
                    if (value != 2)
                    {
                        continue;
                    }

                    packet.Add(value);
                    expectedLength = 0;
                    continue;
                }

                packet.Add(value);

                if (packet.Count == 3)
                {
                    // Bytes 1 and 2 hold a little-endian length, and 5 more bytes make up the
                    // whole frame; 0x10 0x00 gives 21. Totals outside 11 to 512 drop the packet,
                    // and scanning resumes with the next byte.
                    expectedLength = packet[1] + (packet[2] << 8) + 5;
                    if (expectedLength < 11 || expectedLength > 512)
                    {
                        packet.Clear();
                        expectedLength = 0;
                    }

                    continue;
                }

                // Keeps collecting until the packet reaches the announced length.
                if (expectedLength == 0 || packet.Count != expectedLength)
                {
                    continue;
                }

                // A frame that fails to parse is dropped silently, and the buffer resets either
                // way.
                if (MelmetraProtocolCodec.TryParseFrame(packet.ToArray(), out var frame))
                {
                    Deliver(frame);
                }

                packet.Clear();
                expectedLength = 0;
            }
        }
    }

    private void Deliver(MelmetraFrame frame)
    {
        // Debug text goes only to the callback and never completes a request.
        if (frame.Kind == MelmetraFrameKind.DebugText)
        {
            PublishDebug(frame.Payload);
            return;
        }

        lock (_sync)
        {
            // The predicate runs on the reader thread under the lock, and a frame it rejects is
            // dropped.
            if (_pendingFrame is not null && _pendingPredicate is not null && _pendingPredicate(frame))
            {
                _pendingFrame.TrySetResult(frame);
            }
        }
    }

    /// <summary>
    /// Copies 256-byte record <paramref name="index"/> of the image into <paramref name="block"/>
    /// and adds it to the two running sums; the USB HID client uploads with the same records.
    /// </summary>
    internal static void FillFirmwareRecord(byte[] firmware, int index, byte[] block, ref ushort crc1, ref ushort crc2)
    {
        // Pre-filling with 0xFF pads a short last record.
        Array.Fill<byte>(block, 0xFF);
        var offset = index * 256;
        var copyLength = Math.Min(256, firmware.Length - offset);
        Array.Copy(firmware, offset, block, 0, copyLength);

        // All 256 bytes, padding included, are summed: crc1 adds each byte and crc2 adds each new
        // crc1, both modulo 65536. Bytes 1 and 2 give crc1 of 1 then 3, and crc2 of 1 then 4.
        foreach (var value in block)
        {
            crc1 = (ushort)(crc1 + value);
            crc2 = (ushort)(crc2 + crc1);
        }
    }

    private void PublishDebug(byte[] payload)
    {
        // Nothing is published without a callback or for an empty payload.
        if (_debugLine is null || payload.Length == 0)
        {
            return;
        }

        foreach (var line in GetDebugLines(payload))
        {
            _debugLine(line);
        }
    }

    /// <summary>The lines of a debug text payload, as both device clients publish them.</summary>
    internal static string[] GetDebugLines(byte[] payload)
    {
        // Keep printable ASCII and line breaks.
        var builder = new StringBuilder(payload.Length);
        foreach (var value in payload)
        {
            // Carriage returns are dropped so that CRLF line endings split on LF alone.
            if (value == 13)
            {
                continue;
            }

            // Every other control byte and any byte above 126 is removed.
            if (value == 10 || value == 9 || (value >= 32 && value <= 126))
            {
                builder.Append((char)value);
            }
        }

        // Blank lines and surrounding spaces are removed, so "a\r\n\r\n b " gives the lines "a"
        // and "b".
        return builder.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }
}
