/*
 * Editor for configuration entries: CanEdit decides whether it applies, and EditAsync returns the
 * edited text or null.
 */
using Microsoft.UI.Xaml;
using TorveNia.ViewModels;

namespace TorveNia.Services;

public interface IConfigurationValueEditor
{
    bool CanEdit(ConfigurationEntryViewModel entry);
    Task<string?> EditAsync(XamlRoot xamlRoot, ConfigurationEntryViewModel entry);
}
