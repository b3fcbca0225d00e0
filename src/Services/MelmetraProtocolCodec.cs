/*
 * Builds and parses the byte frames of a framed binary protocol. Every built frame starts with Stx
 * and a little-endian body length equal to the frame length minus five. It then has the caller's
 * message id at offset 7, a payload-type byte at 8 and a data-type byte at 9. It ends with an XOR
 * checksum of the body from offset 3 and then Etx. The builders fill these positions directly or
 * through the two private helpers, all sharing ComputeChecksum. TryParseFrame checks the same
 * envelope on incoming bytes and maps the type bytes to a MelmetraFrame.
 */
namespace TorveNia.Services;

/// <summary>
/// Decoded result of TryParseFrame. Pid and Length are set only for Nak and indexed read replies,
/// ErrorCode only for Nak, and Payload stays empty for Ack and Nak.
/// </summary>
internal sealed class MelmetraFrame
{
    public required MelmetraFrameKind Kind { get; init; }
    public ushort Pid { get; init; }
    public ushort Length { get; init; }
    public byte ErrorCode { get; init; }
    public byte[] Payload { get; init; } = Array.Empty<byte>();
}

internal static class MelmetraProtocolCodec
{
    private const byte Stx = 0x02;
    private const byte Etx = 0x03;

    /// <summary>
    /// The three indexed reads differ only in data type 50, 51 or 52, the same codes TryParseFrame
    /// maps back to Configuration, Parameters and Firmware.
    /// </summary>
    public static byte[] BuildReadConfig(byte messageId, ushort index)
        => BuildIndexedFrame(messageId, payloadType: 40, dataType: 50, index);

    public static byte[] BuildReadParameter(byte messageId, ushort index)
        => BuildIndexedFrame(messageId, payloadType: 40, dataType: 51, index);

    public static byte[] BuildReadFirmware(byte messageId, ushort index)
        => BuildIndexedFrame(messageId, payloadType: 40, dataType: 52, index);

    public static byte[] BuildGetImei(byte messageId)
        => BuildShortFrame(messageId, payloadType: 40, dataType: 100);

    /// <summary>
    /// The frame is a fixed 28 bytes, so its length field is 23. clearSettings picks data type 51
    /// over 50.
    /// </summary>
    public static byte[] BuildFormatData(byte messageId, string imei, bool clearSettings)
    {
        var frame = new byte[28];
        frame[0] = Stx;
        frame[1] = 0x17;
        frame[2] = 0x00;
        frame[3] = 0x01;
        frame[4] = 0x01;
        frame[5] = 0x05;
        frame[6] = 0x0A;
        frame[7] = messageId;
        frame[8] = 30;
        frame[9] = clearSettings ? (byte)51 : (byte)50;
        // Each of the first 15 characters is written as one byte (its low byte); a shorter imei is
        // zero-padded and a longer one is cut off.
        for (var i = 0; i < 15; i++)
            frame[10 + i] = i < imei.Length ? (byte)imei[i] : (byte)0;

        frame[25] = 0x00;
        // XOR of offsets 3 to 25, the same range ComputeChecksum covers in the other builders.
        var checksum = (byte)0;
        for (var index = 3; index <= 25; index++)
            checksum = (byte)(checksum ^ frame[index]);

        frame[26] = checksum;
        frame[27] = Etx;
        return frame;
    }

    public static byte[] BuildWriteConfig(byte messageId, ushort pid, ReadOnlySpan<byte> payload)
    {
        // Example: a 3-byte payload gives size 14 and a 19-byte frame, so bytes 1 and 2 hold 0x0E
        // and 0x00 and the checksum covers offsets 3 through 16.
        var size = payload.Length + 11;
        var frame = new byte[payload.Length + 16];
        frame[0] = Stx;
        frame[1] = (byte)(size & 0xFF);
        frame[2] = (byte)((size >> 8) & 0xFF);
        frame[3] = 0x01;
        frame[4] = 0x01;
        frame[5] = 0x05;
        frame[6] = 0x0A;
        frame[7] = messageId;
        frame[8] = 60;
        frame[9] = 50;
        frame[10] = (byte)(pid & 0xFF);
        frame[11] = (byte)((pid >> 8) & 0xFF);
        // The payload length is sent again, low byte first, right after the pid and before the
        // payload at offset 14.
        frame[12] = (byte)(payload.Length & 0xFF);
        frame[13] = (byte)((payload.Length >> 8) & 0xFF);
        payload.CopyTo(frame.AsSpan(14));
        // A span of Length - 5 bytes from offset 3 ends just before the checksum slot, so Stx, the
        // length field, the checksum itself and Etx stay out of it.
        frame[^2] = ComputeChecksum(frame.AsSpan(3, frame.Length - 5));
        frame[^1] = Etx;
        return frame;
    }

    public static byte[] BuildWriteFirmware(byte messageId, int index, ReadOnlySpan<byte> payload)
    {
        // The fixed 268-byte frame below relies on exactly 256 payload bytes; any other size
        // throws before anything is built.
        if (payload.Length != 256)
            throw new ArgumentOutOfRangeException(nameof(payload), "Firmware blocks must contain exactly 256 bytes.");

        var frame = new byte[268];
        frame[0] = Stx;
        // 268 - 5 = 263 = 0x0107, written little-endian as 0x07 then 0x01.
        frame[1] = 0x07;
        frame[2] = 0x01;
        // Unlike the other builders, offsets 3 and 4 hold 0xF8 and a counter instead of 0x01,
        // 0x01.
        frame[3] = 0xF8;
        // index is split into blocks of 248. Index 250 gives 250 % 248 + 1 = 3 here and 50 + 1 =
        // 51 at offset 9, while index 0 gives 1 and 50.
        frame[4] = (byte)((index % 248) + 1);
        frame[5] = 0x05;
        frame[6] = 0x0A;
        frame[7] = messageId;
        frame[8] = 65;
        frame[9] = (byte)(50 + (index / 248));
        payload.CopyTo(frame.AsSpan(10));
        frame[^2] = ComputeChecksum(frame.AsSpan(3, frame.Length - 5));
        frame[^1] = Etx;
        return frame;
    }

    public static byte[] BuildWriteFirmwareChecksum(byte messageId, ushort records, ushort crc1, ushort crc2, bool useMelmetra10Layout)
    {
        var frame = new byte[18];
        frame[0] = Stx;
        frame[1] = 0x0D;
        frame[2] = 0x00;
        frame[3] = 0x01;
        frame[4] = 0x01;
        frame[5] = 0x05;
        frame[6] = 0x0A;
        frame[7] = messageId;
        frame[8] = 65;
        // The data-type code depends on the device layout: 58 for the Melmetra10 layout, otherwise
        // 54.
        frame[9] = useMelmetra10Layout ? (byte)58 : (byte)54;
        // records, crc1 and crc2 are each written low byte first.
        frame[10] = (byte)(records & 0xFF);
        frame[11] = (byte)((records >> 8) & 0xFF);
        frame[12] = (byte)(crc1 & 0xFF);
        frame[13] = (byte)((crc1 >> 8) & 0xFF);
        frame[14] = (byte)(crc2 & 0xFF);
        frame[15] = (byte)((crc2 >> 8) & 0xFF);
        frame[^2] = ComputeChecksum(frame.AsSpan(3, frame.Length - 5));
        frame[^1] = Etx;
        return frame;
    }

    public static byte[] BuildWriteDallas(byte messageId, ushort records, uint crc32, bool useMelmetra10Layout)
    {
        var frame = new byte[18];
        frame[0] = Stx;
        frame[1] = 0x0D;
        frame[2] = 0x00;
        frame[3] = 0x01;
        frame[4] = 0x01;
        frame[5] = 0x05;
        frame[6] = 0x0A;
        frame[7] = messageId;
        frame[8] = 65;
        // Same 18-byte layout as BuildWriteFirmwareChecksum, but with data type 59 or 55 and one
        // 32-bit crc spread over offsets 12 to 15, least significant byte first.
        frame[9] = useMelmetra10Layout ? (byte)59 : (byte)55;
        frame[10] = (byte)(records & 0xFF);
        frame[11] = (byte)((records >> 8) & 0xFF);
        frame[12] = (byte)(crc32 & 0xFF);
        frame[13] = (byte)((crc32 >> 8) & 0xFF);
        frame[14] = (byte)((crc32 >> 16) & 0xFF);
        frame[15] = (byte)((crc32 >> 24) & 0xFF);
        frame[^2] = ComputeChecksum(frame.AsSpan(3, frame.Length - 5));
        frame[^1] = Etx;
        return frame;
    }

    public static bool TryParseFrame(ReadOnlySpan<byte> frame, out MelmetraFrame? parsed)
    {
        parsed = null;
        // Eleven bytes is the smallest accepted frame. Shorter input, or input not bounded by Stx
        // and Etx, yields false with parsed left null.
        if (frame.Length < 11 || frame[0] != Stx || frame[^1] != Etx)
            return false;

        var declaredBodyLength = frame[1] + (frame[2] << 8);
        // The declared body length plus the five envelope bytes must match the buffer exactly, so
        // truncated or concatenated frames are rejected.
        if (declaredBodyLength + 5 != frame.Length)
            return false;

        var checksum = (byte)0;
        // XORing the body together with the stored checksum gives zero only when that checksum
        // equals the XOR of the body.
        for (var i = 3; i < frame.Length - 1; i++)
            checksum ^= frame[i];

        if (checksum != 0)
            return false;

        // Replies carry 0x14 at offset 6 where built frames carry 0x0A; the message id at offset 7
        // is not checked.
        if (frame[3] != 0x01 || frame[4] != 0x01 || frame[5] != 0x05 || frame[6] != 0x14)
            return false;

        if (frame[8] == 50)
        {
            // Text runs from offset 9 to just before the checksum. A 20-byte frame has body length
            // 15, giving 9 text bytes at offsets 9 to 17.
            var textLength = Math.Max(0, declaredBodyLength - 6);
            parsed = new MelmetraFrame
            {
                Kind = MelmetraFrameKind.DebugText,
                Payload = frame.Slice(9, textLength).ToArray()
            };
            return true;
        }

        if (frame[8] == 11)
        {
            parsed = new MelmetraFrame { Kind = MelmetraFrameKind.Ack };
            return true;
        }

        // A type-12 frame shorter than 15 bytes matches none of the later branches and ends as
        // Unknown.
        if (frame[8] == 12 && frame.Length >= 15)
        {
            parsed = new MelmetraFrame
            {
                Kind = MelmetraFrameKind.Nak,
                ErrorCode = frame[9],
                Pid = (ushort)(frame[10] + (frame[11] << 8)),
                Length = (ushort)(frame[12] + (frame[13] << 8))
            };
            return true;
        }

        if (frame[8] == 40 && frame[9] is 50 or 51 or 52)
        {
            if (frame.Length < 14)
                return false;

            // Pid sits at offsets 10 and 11 and the payload length at 12 and 13, both
            // little-endian; the payload itself starts at 14.
            var length = (ushort)(frame[12] + (frame[13] << 8));
            // Returns false when the declared payload length would run past the end of the buffer.
            if (14 + length > frame.Length)
                return false;

            var payload = frame.Slice(14, length).ToArray();
            parsed = new MelmetraFrame
            {
                Kind = frame[9] switch
                {
                    50 => MelmetraFrameKind.Configuration,
                    51 => MelmetraFrameKind.Parameters,
                    52 => MelmetraFrameKind.Firmware,
                    _ => MelmetraFrameKind.Unknown
                },
                Pid = (ushort)(frame[10] + (frame[11] << 8)),
                Length = length,
                Payload = payload
            };
            return true;
        }

        if (frame[8] == 40 && frame[9] == 100)
        {
            // Twenty-six bytes are needed so that the 16 bytes copied from offset 10 are in range.
            if (frame.Length < 26)
                return false;

            parsed = new MelmetraFrame { Kind = MelmetraFrameKind.Imei, Payload = frame.Slice(10, 16).ToArray() };
            return true;
        }

        // Any other well-formed frame still returns true, with the whole frame, envelope included,
        // kept as the payload.
        parsed = new MelmetraFrame { Kind = MelmetraFrameKind.Unknown, Payload = frame.ToArray() };
        return true;
    }

    /// <summary>
    /// Produces the 14-byte read request: body length 9, the index little-endian at offsets 10 and
    /// 11, and a checksum over the 9 body bytes from offset 3.
    /// </summary>
    private static byte[] BuildIndexedFrame(byte messageId, byte payloadType, byte dataType, ushort index)
    {
        var frame = new byte[14];
        frame[0] = Stx;
        frame[1] = 0x09;
        frame[2] = 0x00;
        frame[3] = 0x01;
        frame[4] = 0x01;
        frame[5] = 0x05;
        frame[6] = 0x0A;
        frame[7] = messageId;
        frame[8] = payloadType;
        frame[9] = dataType;
        frame[10] = (byte)(index & 0xFF);
        frame[11] = (byte)((index >> 8) & 0xFF);
        frame[12] = ComputeChecksum(frame.AsSpan(3, 9));
        frame[13] = Etx;
        return frame;
    }

    /// <summary>
    /// Produces a 12-byte request with no index: body length 7 and a checksum over offsets 3 to 9.
    /// </summary>
    private static byte[] BuildShortFrame(byte messageId, byte payloadType, byte dataType)
    {
        var frame = new byte[12];
        frame[0] = Stx;
        frame[1] = 0x07;
        frame[2] = 0x00;
        frame[3] = 0x01;
        frame[4] = 0x01;
        frame[5] = 0x05;
        frame[6] = 0x0A;
        frame[7] = messageId;
        frame[8] = payloadType;
        frame[9] = dataType;
        frame[10] = ComputeChecksum(frame.AsSpan(3, 7));
        frame[11] = Etx;
        return frame;
    }

    /// <summary>
    /// XOR of every byte in span; an empty span gives 0.
    /// </summary>
    private static byte ComputeChecksum(ReadOnlySpan<byte> span)
    {
        var checksum = (byte)0;
        foreach (var value in span)
            checksum ^= value;

        return checksum;
    }
}
