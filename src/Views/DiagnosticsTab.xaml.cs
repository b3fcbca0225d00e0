/*
 * Code-behind for a control that shows the MainViewModel's device debug log and lets the user
 * toggle logging, clear it, or save it to a text file. Compiled bindings are refreshed on load and
 * whenever the UI language changes, so the Ui texts are re-read from the catalog. Each handler
 * does nothing without an assigned view model, and the log view follows its text to the bottom as
 * it grows.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using TorveNia.Services;
using TorveNia.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace TorveNia.Views;

public sealed partial class DiagnosticsTab : UserControl
{
    /// <summary>
    /// Gives this save picker its own remembered state, separate from other pickers.
    /// </summary>
    private const string DeviceDebugPickerSettingsId = "DeviceDebugPicker";

    public static readonly DependencyProperty ViewModelProperty =
        DependencyProperty.Register(nameof(ViewModel), typeof(MainViewModel), typeof(DiagnosticsTab), new PropertyMetadata(null));

    public MainViewModel? ViewModel
    {
        get => (MainViewModel?)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    public UiTextCatalog Ui => UiLanguageService.Instance.Texts;

    public DiagnosticsTab()
    {
        InitializeComponent();
        Loaded += DiagnosticsTab_Loaded;
        UiLanguageService.Instance.LanguageChanged += UiLanguageService_LanguageChanged;
    }

    private void DiagnosticsTab_Loaded(object sender, RoutedEventArgs e)
    {
        Bindings.Update();
    }

    private void UiLanguageService_LanguageChanged(object? sender, EventArgs e)
    {
        // Queues Bindings.Update onto this control's dispatcher so it runs on the UI thread,
        // whichever thread raised the event.
        _ = DispatcherQueue.TryEnqueue(Bindings.Update);
    }

    private void ToggleDebugButton_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is not null)
        {
            ViewModel.DeviceDebugEnabled = !ViewModel.DeviceDebugEnabled;
        }
    }

    private void ClearButton_Click(object sender, RoutedEventArgs e)
    {
        ViewModel?.ClearDeviceDebug();
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null)
        {
            return;
        }

        var picker = new FileSavePicker
        {
            SettingsIdentifier = DeviceDebugPickerSettingsId
        };
        picker.FileTypeChoices.Add("Text log", new List<string> { ".txt" });
        picker.SuggestedFileName = "melmetra-device-debug";
        picker.DefaultFileExtension = ".txt";

        // A desktop WinUI picker must be tied to a window handle before it is shown.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.CurrentWindow));
        var file = await picker.PickSaveFileAsync();
        // A null file means the user cancelled the dialog.
        if (file is null)
        {
            return;
        }

        try
        {
            // The path is stored before writing, so it is kept even if the write throws.
            ViewModel.RememberDeviceDebugFilePath(file.Path);
            // A null log writes an empty file.
            await File.WriteAllTextAsync(file.Path, ViewModel.DeviceDebugText ?? string.Empty);
            ViewModel.StatusText = "Device debug log saved.";
        }
        catch (Exception ex)
        {
            ViewModel.StatusText = ex.Message;
        }
    }

    private void DeviceDebugTextBlock_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // ScrollableHeight is zero when the text fits, so the view only jumps to the end without
        // animation when the content overflows.
        if (DeviceDebugScrollViewer.ScrollableHeight > 0)
        {
            DeviceDebugScrollViewer.ChangeView(null, DeviceDebugScrollViewer.ScrollableHeight, null, disableAnimation: true);
        }
    }
}
