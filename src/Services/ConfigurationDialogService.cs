using System.Text.Json;
using Microsoft.UI.Xaml;
using TorveNia.ViewModels;

namespace TorveNia.Services;

/// <summary>
/// Opens the value editor a configuration entry's EditorId names, with the editor definitions and
/// choice lists from the catalog file editors.json.
/// </summary>
public sealed class ConfigurationDialogService : IConfigurationValueEditor
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Shared by every instance; reset after a catalog install so the next use reads the file again.
    /// </summary>
    private static Lazy<EditorCatalog> _catalog = CreateLoader();

    public static void ResetCatalogCache() => _catalog = CreateLoader();

    public bool CanEdit(ConfigurationEntryViewModel entry) => TryGetEditor(entry.EditorId, out _);

    /// <summary>
    /// Null when the entry has no editor, no main window is open or the editor was cancelled;
    /// otherwise the edited value text.
    /// </summary>
    public Task<string?> EditAsync(XamlRoot? xamlRoot, ConfigurationEntryViewModel entry)
    {
        if (!TryGetEditor(entry.EditorId, out var editor) || App.CurrentWindow is not MainWindow mainWindow)
        {
            return Task.FromResult<string?>(null);
        }

        return mainWindow.ShowConfigurationEditorAsync(entry.Name, entry.DocumentationUrl, editor, _catalog.Value.Sources, entry.Value);
    }

    internal static bool TryGetEditor(int editorId, out ConfigurationEditorDefinition editor)
        => _catalog.Value.Editors.TryGetValue(editorId, out editor!);

    private static Lazy<EditorCatalog> CreateLoader() => new(() =>
        JsonSerializer.Deserialize<EditorCatalog>(File.ReadAllText(CatalogPathProvider.GetCatalogFilePath("editors.json")), JsonOptions)
            ?? throw new InvalidDataException("Catalog editors.json is empty."));

    private sealed class EditorCatalog
    {
        public Dictionary<int, ConfigurationEditorDefinition> Editors { get; init; } = [];
        public Dictionary<string, IReadOnlyList<ConfigurationEditorChoice>> Sources { get; init; } = [];
    }

    /// <summary>
    /// Kind "flag-list" offers one check box per choice of Source; any other kind is a form with
    /// one row per field, whose values are joined with commas in field order.
    /// </summary>
    public sealed class ConfigurationEditorDefinition
    {
        public string Name { get; init; } = string.Empty;
        public string Kind { get; init; } = string.Empty;
        public string Source { get; init; } = string.Empty;
        public IReadOnlyList<ConfigurationEditorFieldDefinition>? Fields { get; init; }
        public double Width { get; init; }
    }

    /// <summary>
    /// A field with a Source is a drop-down of that choice list; RawChoice keeps the whole chosen
    /// text instead of only its value.
    /// </summary>
    public sealed class ConfigurationEditorFieldDefinition
    {
        public string Label { get; init; } = string.Empty;
        public string? Source { get; init; }
        public bool RawChoice { get; init; }
    }

    public sealed record ConfigurationEditorChoice(int Id, string Label);
}
