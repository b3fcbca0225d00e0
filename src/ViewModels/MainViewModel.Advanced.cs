using System.Globalization;
using System.Text.Json;
using Microsoft.UI.Xaml;
using TorveNia.Models;
using TorveNia.Services;

namespace TorveNia.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Reads the Advanced operations from the catalog file advanced.json. Descriptions follow the
    /// current UI language, so the list is rebuilt after a language change.
    /// </summary>
    private IEnumerable<AdvancedOperationDefinition> LoadAdvancedOperations()
    {
        var json = File.ReadAllText(CatalogPathProvider.GetCatalogFilePath("advanced.json"));
        var entries = JsonSerializer.Deserialize<List<AdvancedCatalogEntry>>(json, AdvancedCatalogJsonOptions) ?? [];
        var language = UiLanguageService.Instance.CurrentLanguage.ToLowerInvariant();
        return entries.Select(entry => new AdvancedOperationDefinition
        {
            Name = entry.Name,
            LogLabel = entry.LogLabel ?? entry.Name,
            Pid = entry.Pid,
            SupportsGet = entry.Capabilities.Get,
            SupportsSet = entry.Capabilities.Set,
            InputCount = entry.InputCount,
            DisplayValueCount = entry.Display.ValueCount,
            // The description is an object of texts keyed by language ("en", "pl", "de"), with
            // English for a language it lacks.
            Description = entry.Description is { ValueKind: JsonValueKind.Object } description
                && (description.TryGetProperty(language, out var text) || description.TryGetProperty("en", out text))
                    ? text.GetString() ?? string.Empty
                    : string.Empty,
            InputHint = entry.InputHint ?? string.Empty,
            DisplayPrefix = entry.Display.Prefix,
            // Availability is keyed by family code, e.g. "6".
            MinimumFirmwareVersionsByFamily = entry.Availability?.ToDictionary(
                pair => int.Parse(pair.Key, CultureInfo.InvariantCulture),
                pair => pair.Value.MinFirmwareVer) ?? new Dictionary<int, uint>()
        }).ToList();
    }

    /// <summary>
    /// Extension modules are flashed through their own firmware PID, flag and repository package
    /// type; Get reads a module's version with the Advanced operation "{module} version" when the
    /// catalog has one.
    /// </summary>
    private IReadOnlyList<AdvancedOperationDefinition> CreateExtensionFirmwareOperations()
    {
        (string Name, int RepositoryFirmwareType, ushort FirmwarePid, byte FirmwareFlag)[] modules =
        [
            ("CAN module", 3, 12, 1)
        ];

        return modules.Select(module =>
        {
            var versionOperation = AdvancedOperations.FirstOrDefault(operation => operation.Name == $"{module.Name} version");
            return new AdvancedOperationDefinition
            {
                Name = module.Name,
                LogLabel = module.Name,
                Pid = versionOperation?.Pid,
                SupportsGet = versionOperation?.SupportsGet ?? false,
                DisplayPrefix = versionOperation?.DisplayPrefix ?? string.Empty,
                DisplayValueCount = versionOperation?.DisplayValueCount ?? 0,
                RepositoryFirmwareType = module.RepositoryFirmwareType,
                FirmwarePid = module.FirmwarePid,
                FirmwareFlag = module.FirmwareFlag
            };
        }).ToList();
    }

    public string FirmwareBackgroundUpgradeWarningTooltipText =>
        SelectedDevice is null ? string.Empty : GetFirmwareBackgroundUpgradeBlocker();

    public bool FirmwareBackgroundUpgradeWarningVisible => !string.IsNullOrWhiteSpace(FirmwareBackgroundUpgradeWarningTooltipText);

    public Visibility FirmwareBackgroundUpgradeWarningVisibility =>
        FirmwareBackgroundUpgradeWarningVisible ? Visibility.Visible : Visibility.Collapsed;

    public bool IsFirmwareBackgroundUpgradeAvailable() => GetFirmwareBackgroundUpgradeBlocker().Length == 0;

    public string GetFirmwareBackgroundUpgradeTooltipText()
    {
        var blocker = GetFirmwareBackgroundUpgradeBlocker();
        return blocker.Length == 0 ? UiLanguageService.Instance.Texts.FirmwareBackgroundUpgradeTooltip : blocker;
    }

    /// <summary>
    /// Why ExecuteFirmwareBackgroundUpgradeAsync would refuse the selected device (the same checks,
    /// busy aside), or empty when it can be requested.
    /// </summary>
    private string GetFirmwareBackgroundUpgradeBlocker()
    {
        if (SelectedDevice is null)
        {
            return UiLanguageService.Instance.Texts.SelectDeviceInExplorerFirst;
        }

        if (SelectedDevice.ConnectionKind != ConnectionKind.RemoteServer)
        {
            return UiLanguageService.Instance.Texts.AvailableOnlyInRemoteMode;
        }

        var operation = AdvancedOperations.FirstOrDefault(
            static item => string.Equals(item.Name, "Firmware background update", StringComparison.OrdinalIgnoreCase));
        if (operation is not { SupportsSet: true, Pid: not null })
        {
            return "Firmware background update operation is not available.";
        }

        return GetAdvancedAvailabilityWarning(operation, SelectedDevice);
    }

    private bool IsAdvancedOperationAvailableForDevice(AdvancedOperationDefinition operation, DeviceSummary device)
    {
        return GetAdvancedAvailabilityWarning(operation, device).Length == 0;
    }

    /// <summary>
    /// An operation without minimum versions works on every device; otherwise the device's family
    /// must be listed and its firmware at least that family's minimum. Empty means available.
    /// </summary>
    private static string GetAdvancedAvailabilityWarning(AdvancedOperationDefinition operation, DeviceSummary device)
    {
        if (operation.MinimumFirmwareVersionsByFamily.Count == 0)
        {
            return string.Empty;
        }

        if (!operation.MinimumFirmwareVersionsByFamily.TryGetValue(device.FamilyCode, out var minimumVersion))
        {
            return UiLanguageService.Instance.Texts.AdvancedOperationNotSupportedForFamily;
        }

        return device.VersionNumber < minimumVersion
            ? UiLanguageService.Instance.Texts.AdvancedOperationAvailableFromFirmware(DelphiCatalogService.FormatVersion(minimumVersion))
            : string.Empty;
    }

    /// <summary>
    /// Warning for one operation on the selected device; empty with no device selected.
    /// </summary>
    private string GetAdvancedAvailabilityWarningTooltip(AdvancedOperationDefinition operation)
    {
        return SelectedDevice is null ? string.Empty : GetAdvancedAvailabilityWarning(operation, SelectedDevice);
    }

    private string GetAdvancedAvailabilityWarningTooltipText()
    {
        return SelectedAdvancedOperation is null ? string.Empty : GetAdvancedAvailabilityWarningTooltip(SelectedAdvancedOperation);
    }

    /// <summary>
    /// Says why Set or Get can't run for the selection, or gives the default text when it can.
    /// </summary>
    private string GetAdvancedOperationTooltip(AdvancedOperationDefinition? operation, bool set, string defaultText)
    {
        var texts = UiLanguageService.Instance.Texts;
        if (operation is null)
        {
            return texts.SelectAdvancedOperationFirst;
        }

        if (set ? !operation.SupportsSet : !operation.SupportsGet || !operation.Pid.HasValue)
        {
            return set ? texts.CannotWriteThisParameter : texts.CannotReadThisParameter;
        }

        if (SelectedDevice is { ConnectionKind: not ConnectionKind.RemoteServer })
        {
            return texts.AdvancedRemoteOnlyInfo;
        }

        var warning = GetAdvancedAvailabilityWarningTooltip(operation);
        return warning.Length == 0 ? defaultText : warning;
    }

    /// <summary>
    /// The tab calls this for an operation without Set; the batch set refuses it.
    /// </summary>
    public Task ExecuteAdvancedSetAsync() => ExecuteAdvancedSetAsync(string.Empty);

    public Task ExecuteAdvancedSetAsync(string input)
    {
        return RunAdvancedOnSelectedDeviceAsync(
            UiLanguageService.Instance.Texts.AdvancedSet,
            (device, operation, token, progress) => ExecuteAdvancedBatchSetAsync(device, operation, input, token, progress));
    }

    public Task ExecuteAdvancedGetAsync()
    {
        return RunAdvancedOnSelectedDeviceAsync(
            UiLanguageService.Instance.Texts.AdvancedGet,
            (device, operation, token, progress) => ExecuteAdvancedBatchGetAsync(device, operation, token, progress));
    }

    public void ClearAdvancedLog()
    {
        AdvancedLog = string.Empty;
        StatusText = UiLanguageService.Instance.Texts.AdvancedExchangeLogCleared;
    }

    /// <summary>
    /// The single-device path runs the batch item's checks, exchange and log under RunBusyAsync.
    /// The remote check throws inside it, so a refusal is recorded as the busy failure the
    /// operation banner shows.
    /// </summary>
    private async Task RunAdvancedOnSelectedDeviceAsync(
        string actionLabel,
        Func<DeviceSummary, AdvancedOperationDefinition, CancellationToken, IProgress<double>, Task> action)
    {
        if (SelectedAdvancedOperation is not { } operation)
        {
            StatusText = UiLanguageService.Instance.Texts.SelectAdvancedOperationFirst;
            return;
        }

        if (SelectedDevice is not { } device)
        {
            StatusText = UiLanguageService.Instance.Texts.SelectDeviceInExplorerFirst;
            return;
        }

        var progress = new Progress<double>(value => Progress = value);
        await RunBusyAsync(
            $"{actionLabel} {operation.Name}",
            async token =>
            {
                if (device.ConnectionKind != ConnectionKind.RemoteServer)
                {
                    throw new InvalidOperationException(UiLanguageService.Instance.Texts.AvailableOnlyInRemoteMode);
                }

                await action(device, operation, token, progress);
            });
    }

    private static string BuildAdvancedReadMessage(AdvancedOperationDefinition operation, uint[] values)
    {
        // The catalog says how many of the returned values are meaningful; 0 shows them all.
        var shown = operation.DisplayValueCount > 0 ? values.Take(operation.DisplayValueCount) : values;
        var label = string.IsNullOrWhiteSpace(operation.DisplayPrefix) ? operation.LogLabel : operation.DisplayPrefix;
        return $"{label}: {FormatAdvancedValues(shown)}";
    }

    private static string BuildAdvancedWriteMessage(AdvancedOperationDefinition operation, uint[] values)
    {
        return $"{operation.LogLabel}: {UiLanguageService.Instance.Texts.AdvancedSet} {FormatAdvancedValues(values)}";
    }

    private static string FormatAdvancedValues(IEnumerable<uint> values)
    {
        return string.Join(", ", values.Select(static value => value.ToString(CultureInfo.InvariantCulture)));
    }

    private void AppendAdvancedLog(string line)
    {
        AdvancedLog += $"{DateTime.Now:HH:mm:ss}  {line}{Environment.NewLine}";
    }

    /// <summary>
    /// Input is the operation's values as unsigned decimal numbers separated by commas, exactly
    /// InputCount of them; anything else is refused before it reaches the device.
    /// </summary>
    private static uint[] ParseAdvancedInputValues(string input, int inputCount)
    {
        var parts = string.IsNullOrWhiteSpace(input) ? [] : input.Split(',', StringSplitOptions.TrimEntries);
        var expectedCount = Math.Max(inputCount, 0);
        var values = new uint[parts.Length];
        var valid = parts.Length == expectedCount;
        for (var index = 0; valid && index < parts.Length; index++)
        {
            valid = uint.TryParse(parts[index], NumberStyles.None, CultureInfo.InvariantCulture, out values[index]);
        }

        if (!valid)
        {
            throw new FormatException(UiLanguageService.Instance.Texts.AdvancedInputInvalid(input, expectedCount));
        }

        return values;
    }

    /// <summary>
    /// The device's description names it in the log, as the firmware paths do; its name (the
    /// IMEI) stands in when there is none.
    /// </summary>
    private static string GetAdvancedDeviceLabel(DeviceSummary device)
    {
        return string.IsNullOrWhiteSpace(device.Description) ? device.Name : device.Description;
    }
}
