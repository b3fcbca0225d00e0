using Microsoft.UI.Xaml;
using TorveNia.Services;

namespace TorveNia;

/// <summary>
/// What the view models and services call of App and MainWindow, for the tests build: both need
/// the XAML compiler. No window exists here, so App.CurrentWindow is null.
/// </summary>
internal static class App
{
    public static Window? CurrentWindow => null;

    public static void ApplyCurrentTheme(FrameworkElement element)
    {
    }

    public static ElementTheme GetCurrentRequestedOrActualTheme() => ElementTheme.Light;
}

internal sealed class MainWindow : Window
{
    public Task<string?> ShowConfigurationEditorAsync(
        string name,
        string documentationUrl,
        ConfigurationDialogService.ConfigurationEditorDefinition editor,
        IReadOnlyDictionary<string, IReadOnlyList<ConfigurationDialogService.ConfigurationEditorChoice>> sources,
        string value)
        => throw new InvalidOperationException("No window in tests.");
}
