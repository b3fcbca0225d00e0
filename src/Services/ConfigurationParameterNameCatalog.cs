using System.Globalization;
using System.Text.Json;

namespace TorveNia.Services;

/// <summary>
/// Names of the parameters a filter value refers to by "ParameterId,ParameterIndex,...", from the
/// catalog file can-configs.json (entries Pid, Index and Label).
/// </summary>
public static class ConfigurationParameterNameCatalog
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Reset after a catalog install so the next use reads the file again.
    /// </summary>
    private static Lazy<IReadOnlyList<ParameterName>> _names = CreateLoader();

    public static void Reset() => _names = CreateLoader();

    /// <summary>
    /// The indexes known for a parameter id, as "index (label)"; none for an id that is not a
    /// number.
    /// </summary>
    public static IEnumerable<string> BuildChoices(string parameterId)
    {
        return int.TryParse(parameterId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var pid)
            ? _names.Value.Where(name => name.Pid == pid).Select(name => $"{name.Index} ({name.Label})").ToList()
            : [];
    }

    /// <summary>
    /// The label of the parameter a value's first two fields name, for editors whose first two
    /// fields are ParameterId and ParameterIndex; empty otherwise.
    /// </summary>
    public static string ResolveInlineHint(int editorId, string value)
    {
        if (!ConfigurationDialogService.TryGetEditor(editorId, out var editor)
            || editor.Fields is not [{ Label: "ParameterId" }, { Label: "ParameterIndex" }, ..])
        {
            return string.Empty;
        }

        var tokens = value.Split(',', StringSplitOptions.TrimEntries);
        return tokens.Length >= 2
            && int.TryParse(tokens[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var pid)
            && int.TryParse(tokens[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var index)
            ? _names.Value.FirstOrDefault(name => name.Pid == pid && name.Index == index)?.Label ?? string.Empty
            : string.Empty;
    }

    private static Lazy<IReadOnlyList<ParameterName>> CreateLoader() => new(() =>
        JsonSerializer.Deserialize<List<ParameterName>>(File.ReadAllText(CatalogPathProvider.GetCatalogFilePath("can-configs.json")), JsonOptions)
            ?? []);

    private sealed record ParameterName(int Pid, int Index, string Label);
}
