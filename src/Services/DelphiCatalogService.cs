/*
 * Maps the PID-tagged blocks a device reports onto the definitions in definitions.json, which is
 * read once on first use. Each Create method finds a definition by PID and a fitting length, and
 * Decode then turns the payload into text by that definition's codec; a block that no definition
 * fits shows as hex. TryEncodeConfiguration works the other way: it checks the record's validation
 * limits first, then runs the codec's encoder, and for bad input it returns false with an error
 * text instead of throwing. Integers are little-endian throughout, and IntegerLayout, which gives
 * an integer codec's size and sign, decides both matching and encoding.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using TorveNia.Models;

namespace TorveNia.Services;

/// <summary>
/// Turns the PID-tagged blocks a device holds into named records with text values, and the text of
/// a configuration value back into the bytes the device stores, using the definitions in the
/// catalog file definitions.json.
/// </summary>
public sealed class DelphiCatalogService
{
    // Codec numbers as the catalog and ConfigurationRecord.Codec carry them.
    private const int CodecHex = 0;
    private const int CodecText = 1;
    private const int CodecUInt8 = 2;
    private const int CodecUInt16 = 3;
    private const int CodecUInt32 = 4;
    private const int CodecFlags = 5;
    private const int CodecUInt16List = 6;
    private const int CodecInt16 = 7;
    private const int CodecVersion = 8;

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Loaded on first use; replaced on reload so the next access reads the file again.
    /// </summary>
    private Lazy<CatalogFile> _catalog = CreateLoader();

    /// <summary>
    /// The first call reads the file, and a missing or empty file throws here; Lazy then rethrows
    /// that same exception on each access until ReloadCatalog replaces it.
    /// </summary>
    public IReadOnlyList<ConfigurationDefinition> GetConfigurationDefinitions() => _catalog.Value.Configuration;

    public void ReloadCatalog() => _catalog = CreateLoader();

    public IReadOnlyList<ConfigurationRecord> CreateConfigurationRecords(IReadOnlyList<ProtocolDataBlock> blocks)
    {
        var definitions = _catalog.Value.Configuration;
        // For example, take a 4-byte block of a PID defined with length 2 and codec UInt16: the
        // first lookup misses, and the second rejects the fixed-size codec, so the block shows as
        // hex.
        return blocks.Select(block =>
        {
            // The exact PID and length first; a definition of another length fits only when its
            // codec has no fixed size. A block no definition fits shows as hex and is not written.
            var definition = definitions.FirstOrDefault(item => item.Pid == block.Pid && item.Length == block.Length)
                ?? definitions.FirstOrDefault(item => item.Pid == block.Pid && IntegerLayout(item.Codec) is null);
            // An unknown block gets CanEncode false, so TryEncodeConfiguration refuses it, and it
            // gets CatalogOrder int.MaxValue, which is above every catalog position.
            return new ConfigurationRecord
            {
                Name = definition?.Name ?? $"PID 0x{block.Pid:X4}",
                Value = Decode(definition?.Codec ?? CodecHex, block.Payload),
                Category = string.Empty,
                Notes = definition?.Notes ?? "Not in the catalog.",
                DocumentationUrl = definition?.DocumentationUrl ?? string.Empty,
                DefaultValue = definition?.DefaultValue ?? string.Empty,
                Pid = block.Pid,
                Length = block.Length,
                Codec = definition?.Codec ?? CodecHex,
                EditorId = definition?.EditorId ?? 0,
                PidSortOrder = definition?.PidSortOrder ?? 0,
                CatalogOrder = definition?.CatalogOrder ?? int.MaxValue,
                CanEncode = definition?.CanEncode ?? false,
                IsImportant = definition?.IsImportant ?? false,
                IsHidden = definition?.IsHidden ?? false,
                IsPlainString = definition?.IsPlainString ?? false,
                Validation = definition?.Validation,
                RawData = block.Payload
            };
        }).ToList();
    }

    public FirmwareRecord CreateFirmwareRecord(ProtocolDataBlock block)
    {
        // Fits lets an integer codec match only a payload of its exact size; CatalogOrder is the
        // definition's position in the firmware list.
        var definition = _catalog.Value.Firmware.FirstOrDefault(item => item.Pid == block.Pid && Fits(item.Codec, block.Payload));
        return new FirmwareRecord
        {
            Name = definition?.Name ?? $"PID {block.Pid}",
            // Every PID's value is shown as its Version; PID 1 gives "a.b.c".
            Version = Decode(definition?.Codec ?? CodecHex, block.Payload),
            BuildDate = string.Empty,
            Description = definition?.Description ?? string.Empty,
            Status = "Reported",
            CatalogOrder = definition is null ? int.MaxValue : _catalog.Value.Firmware.IndexOf(definition),
            Pid = block.Pid,
            Length = block.Length,
            RawData = block.Payload
        };
    }

    public ParameterRecord CreateParameterRecord(ProtocolDataBlock block)
    {
        var definition = _catalog.Value.Parameters.FirstOrDefault(item => item.Pid == block.Pid && Fits(item.Codec, block.Payload));
        var value = Decode(definition?.Codec ?? CodecHex, block.Payload);
        // Scaled values are stored as whole numbers of 10^-Decimals units, e.g. 235 with one
        // decimal is 23.5.
        if (definition is { Decimals: > 0 })
        {
            // For example, an Int16 payload FF FF decodes to -1, and with one decimal that is
            // -1/10 formatted as F1, giving -0.1.
            value = (decimal.Parse(value, CultureInfo.InvariantCulture) / (decimal)Math.Pow(10, definition.Decimals))
                .ToString("F" + definition.Decimals, CultureInfo.InvariantCulture);
        }

        return new ParameterRecord
        {
            Name = definition?.Name ?? $"PID {block.Pid}",
            Value = value,
            Unit = definition?.Unit ?? string.Empty,
            Pid = block.Pid,
            Length = block.Length,
            RawData = block.Payload
        };
    }

    /// <summary>
    /// Encodes by the record's codec and length and checks the record's validation limits, so a
    /// value is refused here even when no view checked it first.
    /// </summary>
    public bool TryEncodeConfiguration(ConfigurationRecord record, string value, out byte[] payload, out string error)
    {
        payload = [];
        error = string.Empty;
        // The length and character checks read the untrimmed value, and so does the text codec;
        // the number checks and the other encoders use the trimmed text.
        var text = value.Trim();
        if (!record.CanEncode)
        {
            error = $"{record.Name} cannot be written.";
            return false;
        }

        if (record.Validation is { } validation)
        {
            var forbidden = validation.ForbidCharacters.FirstOrDefault(item => !string.IsNullOrEmpty(item) && value.Contains(item, StringComparison.Ordinal));
            // Text that is not a number leaves number null, and a comparison with null is false,
            // so Min and Max let it pass and the codec decides.
            var number = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : (double?)null;
            // The first check that fails gives the only error, in the order length, forbidden
            // characters, minimum, maximum; for example, Min 1 with "0" gives "minimum value is
            // 1."
            error = validation.MaxLength is int maxLength && value.Length > maxLength ? $"{record.Name}: maximum length is {maxLength} characters."
                : forbidden is not null ? $"{record.Name}: character {forbidden} is not allowed."
                : validation.Min is double min && number < min ? $"{record.Name}: minimum value is {min.ToString(CultureInfo.InvariantCulture)}."
                : validation.Max is double max && number > max ? $"{record.Name}: maximum value is {max.ToString(CultureInfo.InvariantCulture)}."
                : string.Empty;
            if (error.Length > 0)
            {
                return false;
            }
        }

        try
        {
            // Convert.FromHexString and EncodeInteger throw FormatException, which is caught
            // below; the text codec pads with NUL bytes up to the record's length.
            payload = record.Codec switch
            {
                CodecHex => Convert.FromHexString(text.Replace(" ", string.Empty, StringComparison.Ordinal)),
                CodecText when value.All(character => character is >= (char)0x20 and <= (char)0x7E) => Encoding.ASCII.GetBytes(value.PadRight(record.Length, '\0')),
                CodecText => throw new FormatException("only printable ASCII characters are allowed"),
                CodecFlags => EncodeFlags(text, record.Length),
                CodecUInt16List => Tokens(text).SelectMany(token => EncodeInteger(token, CodecUInt16)).ToArray(),
                _ when IntegerLayout(record.Codec) is not null => EncodeInteger(text, record.Codec),
                _ => throw new FormatException($"codec {record.Codec} cannot be written")
            };
            return true;
        }
        catch (FormatException ex)
        {
            error = $"{record.Name}: invalid value '{value}', {ex.Message}.";
            return false;
        }
    }

    /// <summary>
    /// For example, 1002003 gives 1002003/1000000 = 1, 1002 % 1000 = 2 and 1002003 % 1000 = 3, so
    /// "1.2.3".
    /// </summary>
    public static string FormatVersion(uint versionNumber)
    {
        // a*1 000 000 + b*1 000 + c is shown as "a.b.c"; 0 means the device reported none.
        return versionNumber == 0
            ? "Unknown"
            : $"{versionNumber / 1000000}.{versionNumber / 1000 % 1000}.{versionNumber % 1000}";
    }

    private static string Decode(int codec, byte[] payload)
    {
        switch (codec)
        {
            case CodecText:
                // Written text is NUL-padded, so the trailing NULs are dropped here.
                return Encoding.ASCII.GetString(payload).TrimEnd('\0');
            case CodecFlags:
                // Bit n of the little-endian mask is option n.
                return string.Join(",", Enumerable.Range(0, payload.Length * 8).Where(bit => (payload[bit / 8] & (1 << (bit % 8))) != 0));
            case CodecUInt16List:
                // An odd last byte forms a one-byte chunk and decodes as that byte's value.
                return string.Join(",", payload.Chunk(2).Select(pair => DecodeInteger(CodecUInt16, pair)));
            case CodecVersion:
                return FormatVersion((uint)DecodeInteger(CodecUInt32, payload));
            default:
                // Hex and any codec number without an integer layout fall back to hex digits.
                return IntegerLayout(codec) is not null
                    ? DecodeInteger(codec, payload).ToString(CultureInfo.InvariantCulture)
                    : Convert.ToHexString(payload);
        }
    }

    /// <summary>
    /// Only these codecs have a fixed size, and Version shares the 4-byte unsigned layout.
    /// </summary>
    private static (int Size, bool Signed)? IntegerLayout(int codec) => codec switch
    {
        CodecUInt8 => (1, false),
        CodecUInt16 => (2, false),
        CodecUInt32 or CodecVersion => (4, false),
        CodecInt16 => (2, true),
        _ => null
    };

    private static bool Fits(int codec, byte[] payload) => IntegerLayout(codec) is not { } layout || layout.Size == payload.Length;

    /// <summary>
    /// Byte 0 is the lowest; a payload shorter than the size reads only the bytes it has, and a
    /// longer one ignores the rest.
    /// </summary>
    private static long DecodeInteger(int codec, byte[] payload)
    {
        var (size, signed) = IntegerLayout(codec)!.Value;
        long value = 0;
        for (var index = 0; index < size && index < payload.Length; index++)
        {
            value |= (long)payload[index] << (8 * index);
        }

        // Signed values at or above half the range are two's complement: Int16 bytes 00 80 are
        // 32768, and subtracting 65536 gives -32768.
        return signed && value >= 1L << (8 * size - 1) ? value - (1L << (8 * size)) : value;
    }

    private static byte[] EncodeInteger(string text, int codec)
    {
        var (size, signed) = IntegerLayout(codec)!.Value;
        var minimum = signed ? -(1L << (8 * size - 1)) : 0;
        // UInt16 allows 0 to 65535 and Int16 allows -32768 to 32767; only a leading sign is
        // accepted, with no spaces or group separators.
        var maximum = (signed ? 1L << (8 * size - 1) : 1L << (8 * size)) - 1;
        if (!long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value) || value < minimum || value > maximum)
        {
            throw new FormatException($"expected a whole number from {minimum} to {maximum}");
        }

        // A negative value keeps its two's complement bytes, so -2 as Int16 gives FE FF.
        return Enumerable.Range(0, size).Select(index => (byte)(value >> (8 * index))).ToArray();
    }

    private static byte[] EncodeFlags(string text, int length)
    {
        var mask = new byte[length];
        foreach (var token in Tokens(text))
        {
            // NumberStyles.None refuses a sign, so negative options fail. A repeated option sets
            // the same bit again, and empty text gives a mask with no bits set.
            if (!int.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out var bit) || bit >= length * 8)
            {
                throw new FormatException($"options are numbers from 0 to {length * 8 - 1}");
            }

            // For example, with length 2, "0,9" sets bit 0 of byte 0 and bit 1 of byte 1, giving
            // 01 02.
            mask[bit / 8] |= (byte)(1 << (bit % 8));
        }

        return mask;
    }

    /// <summary>
    /// Empty pieces are dropped, so "1,,2" and "1, 2" both give two tokens.
    /// </summary>
    private static string[] Tokens(string text) => text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// ExecutionAndPublication lets one thread read the file while the others wait for its result.
    /// </summary>
    private static Lazy<CatalogFile> CreateLoader() => new(() =>
        JsonSerializer.Deserialize<CatalogFile>(File.ReadAllText(CatalogPathProvider.GetCatalogFilePath("definitions.json")), JsonOptions)
            ?? throw new InvalidDataException("Catalog definitions.json is empty."),
        LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// A list missing from the file stays empty instead of null.
    /// </summary>
    private sealed class CatalogFile
    {
        public List<ConfigurationDefinition> Configuration { get; init; } = [];
        public List<ValueDefinition> Firmware { get; init; } = [];
        public List<ValueDefinition> Parameters { get; init; } = [];
    }

    /// <summary>
    /// A firmware-information or parameter PID: read-only values, shown with a unit and decimals.
    /// </summary>
    private sealed class ValueDefinition
    {
        public ushort Pid { get; init; }
        public string Name { get; init; } = string.Empty;
        public int Codec { get; init; }
        public string Unit { get; init; } = string.Empty;
        /// <summary>
        /// Decimals and Unit are read only for parameters, and Description only for firmware.
        /// </summary>
        public int Decimals { get; init; }
        public string Description { get; init; } = string.Empty;
    }
}
