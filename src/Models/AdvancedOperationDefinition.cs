/*
 * Describes one advanced device operation: whether it can be read or written, how many inputs and
 * displayed values it uses, and where its data sits in firmware.
 */
using Microsoft.UI.Xaml;

namespace TorveNia.Models;

public sealed class AdvancedOperationDefinition
{
    public required string Name { get; init; }
    public required string LogLabel { get; init; }
    public uint? Pid { get; init; }
    public bool SupportsGet { get; init; }
    public bool SupportsSet { get; init; }
    public int InputCount { get; init; }
    public int DisplayValueCount { get; init; }

    public string Description { get; init; } = string.Empty;
    public string InputHint { get; init; } = string.Empty;
    public string DisplayPrefix { get; init; } = string.Empty;
    /// <summary>
    /// Keyed by device family; empty by default, so no family has a minimum firmware version unless
    /// one is supplied.
    /// </summary>
    public IReadOnlyDictionary<int, uint> MinimumFirmwareVersionsByFamily { get; init; } = new Dictionary<int, uint>();
    /// <summary>
    /// Unlike the other members, this can be set after construction; the visibility below shows the
    /// warning only while this holds non-whitespace text.
    /// </summary>
    public string AvailabilityWarningTooltip { get; set; } = string.Empty;
    public Visibility AvailabilityWarningVisibility =>
        string.IsNullOrWhiteSpace(AvailabilityWarningTooltip) ? Visibility.Collapsed : Visibility.Visible;
    public int RepositoryFirmwareType { get; init; }
    public ushort FirmwarePid { get; init; }
    public int FirmwareOffset { get; init; }
    public int FirmwareLength { get; init; }
    public byte FirmwareFlag { get; init; }

    public string AdvancedDisplayName => Name;
}
