using Microsoft.UI.Xaml;
using Microsoft.Windows.AppNotifications;
using TorveNia.Services;

namespace TorveNia;

/// <summary>
/// Starts the main window and sends every unhandled exception to the crash log.
/// </summary>
public partial class App : Application
{
    public App()
    {
        InitializeComponent();
        UnhandledException += (_, e) => CrashLogService.LogUnhandledException("Application.UnhandledException", e.Exception, !e.Handled);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception exception)
            {
                CrashLogService.LogUnhandledException("AppDomain.UnhandledException", exception, e.IsTerminating);
            }
            else
            {
                CrashLogService.LogUnhandledObject("AppDomain.UnhandledException", e.ExceptionObject, e.IsTerminating);
            }
        };
        TaskScheduler.UnobservedTaskException += (_, e) => CrashLogService.LogUnhandledException("TaskScheduler.UnobservedTaskException", e.Exception, false);
    }

    /// <summary>
    /// The main window, once launched; the views host their pickers and dialogs on it.
    /// </summary>
    public static Window? CurrentWindow { get; private set; }

    /// <summary>
    /// Gives an element created in code (a dialog) the theme the window shows.
    /// </summary>
    public static void ApplyCurrentTheme(FrameworkElement element)
    {
        element.RequestedTheme = GetCurrentElementTheme();
    }

    /// <summary>
    /// Light or Dark as the window shows it; the application's theme before a window exists.
    /// </summary>
    public static ElementTheme GetCurrentElementTheme()
    {
        var theme = GetCurrentRequestedOrActualTheme();
        return theme != ElementTheme.Default
            ? theme
            : Current.RequestedTheme == ApplicationTheme.Dark ? ElementTheme.Dark : ElementTheme.Light;
    }

    /// <summary>
    /// The theme the user chose for the window, or the one it shows when it follows the system;
    /// Default with no window.
    /// </summary>
    public static ElementTheme GetCurrentRequestedOrActualTheme()
    {
        if (CurrentWindow?.Content is not FrameworkElement root)
        {
            return ElementTheme.Default;
        }

        return root.RequestedTheme != ElementTheme.Default ? root.RequestedTheme : root.ActualTheme;
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // An unpackaged app registers before it shows notifications (the update checks do).
        AppNotificationManager.Default.Register();
        CurrentWindow = new MainWindow();
        CurrentWindow.Activate();
    }
}
