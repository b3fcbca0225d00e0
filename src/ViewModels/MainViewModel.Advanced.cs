using System.Globalization;
using System.Text.Json;
using TorveNia.Models;
using TorveNia.Services;

namespace TorveNia.ViewModels;

public sealed partial class MainViewModel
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
            ("CAN module", 3, 12, 1),
            ("Modem", 4, 11, 2)
        ];

        return modules.Select(module =>
        {
            var status = AdvancedOperations.FirstOrDefault(operation => operation.Name == $"{module.Name} version");
            return new AdvancedOperationDefinition
            {
                Name = module.Name,
                LogLabel = module.Name,
                Pid = status?.Pid,
                SupportsGet = status?.SupportsGet ?? false,
                DisplayPrefix = status?.DisplayPrefix ?? string.Empty,
                DisplayValueCount = status?.DisplayValueCount ?? 0,
                RepositoryFirmwareType = module.RepositoryFirmwareType,
                FirmwarePid = module.FirmwarePid,
                FirmwareFlag = module.FirmwareFlag
            };
        }).ToList();
    }
}
