/*
 * Defines what the workspace shows: devices grouped in a tree, and each device's configuration,
 * firmware and parameter records with their PID, length and raw bytes. Most types are init-only,
 * but DeviceTreeItem also has a settable match hint, a visible child count and an observable child
 * list. Hints and localized descriptions are computed on every read from
 * UiLanguageService.Instance, so they follow the UI language current at that moment.
 */
using System.Globalization;
using System.Collections.ObjectModel;
using TorveNia.Services;

namespace TorveNia.Models;

/// <summary>
/// Remote devices get a different tooltip and double-click hint from the two local kinds.
/// </summary>
public enum ConnectionKind
{
    LocalSerial,
    LocalUsb,
    RemoteServer
}

/// <summary>
/// Holds identity, firmware, vehicle and link details for one device; the optional fields stay
/// empty or zero unless they are set.
/// </summary>
public sealed class DeviceSummary
{
    public required string DeviceId { get; init; }
    public required string Name { get; init; }
    public required string Description { get; init; }
    public required string Identifier { get; init; }
    public required string FirmwareVersion { get; init; }
    public required string Endpoint { get; init; }
    public required string LastSeen { get; init; }
    public required string Notes { get; init; }
    public required ConnectionKind ConnectionKind { get; init; }
    public required int FamilyCode { get; init; }
    public string Ccid { get; init; } = string.Empty;
    public string SerialNumber { get; init; } = string.Empty;
    public string CompanyName { get; init; } = string.Empty;
    public string VehicleBrand { get; init; } = string.Empty;
    public string VehicleModel { get; init; } = string.Empty;
    public string VehicleRegistrationNumber { get; init; } = string.Empty;
    public string VehicleProductionYear { get; init; } = string.Empty;
    public string RemoteHost { get; init; } = string.Empty;
    public uint VersionNumber { get; init; }
    public uint DatabaseKey { get; init; }
    public uint RxData { get; init; }
    public uint TxData { get; init; }
    public ushort RemotePort { get; init; }
    public uint TimeoutSeconds { get; init; }
    public bool IsOnline { get; init; }

    /// <summary>
    /// A remote device gets five lines with its key, CCID, counters and timeout, formatted in the
    /// invariant culture; a local device shows Notes unchanged. For example, database key 42 gives
    /// the first line "Database key 42".
    /// </summary>
    public string TooltipDetails =>
        ConnectionKind == ConnectionKind.RemoteServer
            ? string.Join(
                Environment.NewLine,
                $"Database key {DatabaseKey.ToString(CultureInfo.InvariantCulture)}",
                $"CCID {Ccid}",
                $"Rx {RxData.ToString(CultureInfo.InvariantCulture)}",
                $"Tx {TxData.ToString(CultureInfo.InvariantCulture)}",
                $"Timeout {TimeoutSeconds.ToString(CultureInfo.InvariantCulture)}")
            : Notes;

    /// <summary>
    /// The text is looked up in the language service on each read, so it matches the UI language at
    /// the time of that read.
    /// </summary>
    public string DoubleClickHint =>
        ConnectionKind == ConnectionKind.RemoteServer
            ? UiLanguageService.Instance.Texts.DoubleClickHintRemote
            : UiLanguageService.Instance.Texts.DoubleClickHintLocal;
}

/// <summary>
/// A tree node: group nodes have no Device and show a visible-child count, and device nodes carry
/// their DeviceSummary.
/// </summary>
public sealed class DeviceTreeItem
{
    public required string Title { get; init; }
    public string Subtitle { get; init; } = string.Empty;
    public string Glyph { get; init; } = "\uE8B7";
    public DeviceSummary? Device { get; init; }
    /// <summary>
    /// Can be set after construction; HasMatchHint is false when this is empty or whitespace.
    /// </summary>
    public string MatchHint { get; set; } = string.Empty;
    public bool HasMatchHint => !string.IsNullOrWhiteSpace(MatchHint);
    /// <summary>
    /// Set from outside and not derived from Children; nothing here recomputes it when children are
    /// added or removed.
    /// </summary>
    public int VisibleChildCount { get; set; }
    /// <summary>
    /// Depends only on Device being null, so a group node shows its count even when that count is
    /// zero.
    /// </summary>
    public bool HasVisibleChildCount => Device is null;
    public string VisibleChildCountText => VisibleChildCount.ToString(CultureInfo.InvariantCulture);
    public ObservableCollection<DeviceTreeItem> Children { get; } = [];
}

/// <summary>
/// One configuration value for a device, with its display text, its codec and editor metadata,
/// optional validation, and raw bytes that are empty by default.
/// </summary>
public sealed class ConfigurationRecord
{
    public required string Name { get; init; }
    public required string Value { get; init; }
    public required string Category { get; init; }
    public required string Notes { get; init; }
    public string DocumentationUrl { get; init; } = string.Empty;
    public string DefaultValue { get; init; } = string.Empty;
    public ushort Pid { get; init; }
    public ushort Length { get; init; }
    public int Codec { get; init; }
    public int EditorId { get; init; }
    public int PidSortOrder { get; init; }
    public int CatalogOrder { get; init; }
    public bool CanEncode { get; init; }
    public bool IsImportant { get; init; }
    public bool IsHidden { get; init; }
    public bool IsPlainString { get; init; }
    public ConfigurationValidationDefinition? Validation { get; init; }
    public byte[] RawData { get; init; } = [];
}

/// <summary>
/// Catalog entry for a configuration PID: its encoding, editor, ordering, flags, defaults and
/// localized descriptions.
/// </summary>
public sealed class ConfigurationDefinition
{
    public string Name { get; init; } = string.Empty;
    public ushort Pid { get; init; }
    public ushort Length { get; init; }
    public int Codec { get; init; }
    public int EditorId { get; init; }
    public int PidSortOrder { get; init; }
    public int CatalogOrder { get; init; }
    public bool CanEncode { get; init; }
    public bool IsImportant { get; init; }
    public bool IsHidden { get; init; }
    public bool IsPlainString { get; init; }
    /// <summary>
    /// Resolution order: no translations gives DescriptionText; otherwise the current language,
    /// then English, then the first non-blank translation, and finally DescriptionText. For
    /// example, with language "DE" and only {en: "Speed"}, the lookup of "de" misses and "Speed" is
    /// returned.
    /// </summary>
    public string Description
    {
        get
        {
            if (DescriptionTranslations.Count == 0)
            {
                return DescriptionText;
            }

            // An unset language counts as "EN". The lowercasing lets lookups hit lowercase keys
            // even when a supplied dictionary is case-sensitive; the default dictionary ignores
            // case anyway.
            var currentLanguage = (UiLanguageService.Instance.CurrentLanguage ?? "EN").ToLowerInvariant();
            if (DescriptionTranslations.TryGetValue(currentLanguage, out var localized) &&
                !string.IsNullOrWhiteSpace(localized))
            {
                return localized;
            }

            // English is skipped here when it is already the current language, because that lookup
            // has just failed.
            if (!string.Equals(currentLanguage, "en", StringComparison.OrdinalIgnoreCase) &&
                DescriptionTranslations.TryGetValue("en", out var english) &&
                !string.IsNullOrWhiteSpace(english))
            {
                return english;
            }

            // Reached only when neither the current language nor English has non-blank text;
            // whitespace-only entries are passed over.
            foreach (var translation in DescriptionTranslations.Values)
            {
                if (!string.IsNullOrWhiteSpace(translation))
                {
                    return translation;
                }
            }

            return DescriptionText;
        }
    }
    public string DescriptionText { get; init; } = string.Empty;
    /// <summary>
    /// The default dictionary compares keys without regard to case, but a dictionary passed in
    /// through init keeps its own comparer.
    /// </summary>
    public IReadOnlyDictionary<string, string> DescriptionTranslations { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public string Notes { get; init; } = string.Empty;
    public string DocumentationUrl { get; init; } = string.Empty;
    public string DefaultValue { get; init; } = string.Empty;
    public ConfigurationValidationDefinition? Validation { get; init; }
}

/// <summary>
/// Limits attached to a configuration value; each bound is nullable and the forbidden set defaults
/// to empty.
/// </summary>
public sealed class ConfigurationValidationDefinition
{
    public int? MaxLength { get; init; }
    public double? Min { get; init; }
    public double? Max { get; init; }
    public string[] ForbidCharacters { get; init; } = [];
}

/// <summary>
/// One firmware entry for display; PID and length default to zero and the raw bytes to an empty
/// array.
/// </summary>
public sealed class FirmwareRecord
{
    public required string Name { get; init; }
    public required string Version { get; init; }
    public required string BuildDate { get; init; }
    public required string Description { get; init; }
    public required string Status { get; init; }
    public int CatalogOrder { get; init; }
    public ushort Pid { get; init; }
    public ushort Length { get; init; }
    public byte[] RawData { get; init; } = [];
}

/// <summary>
/// One measured parameter with its unit; PID, length and raw bytes have the same defaults as
/// FirmwareRecord.
/// </summary>
public sealed class ParameterRecord
{
    public required string Name { get; init; }
    public required string Value { get; init; }
    public required string Unit { get; init; }
    public ushort Pid { get; init; }
    public ushort Length { get; init; }
    public byte[] RawData { get; init; } = [];
}

/// <summary>
/// The whole workspace state at once; unlike DeviceSessionSnapshot, it holds the device tree
/// instead of a single device.
/// </summary>
public sealed class WorkspaceSnapshot
{
    public required IReadOnlyList<DeviceTreeItem> Devices { get; init; }
    public required IReadOnlyList<ConfigurationRecord> Configuration { get; init; }
    public required IReadOnlyList<FirmwareRecord> Firmware { get; init; }
    public required IReadOnlyList<ParameterRecord> Parameters { get; init; }
}
