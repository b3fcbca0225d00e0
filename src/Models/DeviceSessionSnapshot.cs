/*
 * Bundles one device with the configuration, firmware and parameter records held for it.
 */
namespace TorveNia.Models;

public sealed class DeviceSessionSnapshot
{
    public required DeviceSummary Device { get; init; }
    public required IReadOnlyList<ConfigurationRecord> Configuration { get; init; }
    public required IReadOnlyList<FirmwareRecord> Firmware { get; init; }
    public required IReadOnlyList<ParameterRecord> Parameters { get; init; }
}
