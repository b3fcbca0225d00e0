/*
 * Shows one side panel at a time in a shared overlay, slides it in and out, and gives the caller a
 * Task that completes when that panel is dismissed. Each Show method subscribes to the panel's
 * events, creates a TaskCompletionSource, sizes the panel, places it in the host, makes the
 * overlay visible and starts the slide-in. Panel events, or a press outside the panel, lead to a
 * Close method that unsubscribes at once and starts the slide-out. When the slide-out finishes, it
 * clears the host, collapses the overlay, forgets the panel and completes the task. The non-null
 * task-source fields act as the busy flag, so a new panel can open only after the previous
 * slide-out has finished.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using TorveNia.Models;
using TorveNia.Views;

namespace TorveNia;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Resolves with the panel's ResultText on apply and with null on cancel or an outside press.
    /// It also resolves with null at once, without showing anything, when another panel is open or
    /// closing or the overlay elements are absent, so null cannot tell a refusal from a cancel.
    /// </summary>
    public Task<string?> ShowAccessKeyGenerationAsync(AccessKeyGenerationPanel panel)
    {
        if (IsOverlayBusy() || ConfigurationEditorOverlay is null || ConfigurationEditorHost is null)
        {
            return Task.FromResult<string?>(null);
        }

        // Assigning the task source below makes IsOverlayBusy true, so a second Show call made
        // before this panel closes is refused.
        _activeAccessKeyGenerationPanel = panel;
        _activeAccessKeyGenerationPanel.ApplyRequested += AccessKeyGenerationPanel_ApplyRequested;
        _activeAccessKeyGenerationPanel.CancelRequested += AccessKeyGenerationPanel_CancelRequested;
        _accessKeyGenerationTaskSource = new TaskCompletionSource<string?>();
        SetConfigurationOverlayWidth(DefaultConfigurationOverlayWidth);
        ConfigurationEditorHost.Content = _activeAccessKeyGenerationPanel;
        ConfigurationEditorOverlay.Visibility = Visibility.Visible;
        PlayConfigurationEditorAnimation(isOpening: true);
        return _accessKeyGenerationTaskSource.Task;
    }

    /// <summary>
    /// The returned Task carries no result; it completes when the dialog closes, or at once when
    /// the call is refused.
    /// </summary>
    public Task ShowConfigurationAddAsync(ConfigurationAddDialog dialog)
    {
        if (IsOverlayBusy() || ConfigurationEditorOverlay is null || ConfigurationEditorHost is null)
        {
            return Task.CompletedTask;
        }

        _activeConfigurationAddDialog = dialog;
        _activeConfigurationAddDialog.CloseRequested += ConfigurationAddDialog_CloseRequested;
        _configurationAddTaskSource = new TaskCompletionSource<bool>();
        SetConfigurationOverlayWidth(DefaultConfigurationOverlayWidth);
        ConfigurationEditorHost.Content = _activeConfigurationAddDialog;
        ConfigurationEditorOverlay.Visibility = Visibility.Visible;
        PlayConfigurationEditorAnimation(isOpening: true);
        return _configurationAddTaskSource.Task;
    }

    /// <summary>
    /// Resolves with the panel's SelectedName on apply or the secondary action, and with null on
    /// close, an outside press or a refused call.
    /// </summary>
    public Task<string?> ShowRepositoryConfigurationAsync(RepositoryConfigurationPanel panel)
    {
        if (IsOverlayBusy() || ConfigurationEditorOverlay is null || ConfigurationEditorHost is null)
        {
            return Task.FromResult<string?>(null);
        }

        _activeRepositoryConfigurationPanel = panel;
        _activeRepositoryConfigurationPanel.CloseRequested += RepositoryConfigurationPanel_CloseRequested;
        _activeRepositoryConfigurationPanel.ApplyRequested += RepositoryConfigurationPanel_ApplyRequested;
        _activeRepositoryConfigurationPanel.SecondaryActionRequested += RepositoryConfigurationPanel_SecondaryActionRequested;
        _repositoryConfigurationTaskSource = new TaskCompletionSource<string?>();
        // Repository, history and firmware panels use this wider width, while the access key and
        // add panels use the default width.
        SetConfigurationOverlayWidth(RepositoryConfigurationOverlayWidth);
        ConfigurationEditorHost.Content = _activeRepositoryConfigurationPanel;
        ConfigurationEditorOverlay.Visibility = Visibility.Visible;
        PlayConfigurationEditorAnimation(isOpening: true);
        return _repositoryConfigurationTaskSource.Task;
    }

    /// <summary>
    /// Resolves with the SelectedEntry at the moment of a download request, which may itself be
    /// null, so callers must handle null even after a download.
    /// </summary>
    public Task<ConfigurationHistoryEntry?> ShowConfigurationHistoryAsync(ConfigurationHistoryPanel panel)
    {
        if (IsOverlayBusy() || ConfigurationEditorOverlay is null || ConfigurationEditorHost is null)
        {
            return Task.FromResult<ConfigurationHistoryEntry?>(null);
        }

        _activeConfigurationHistoryPanel = panel;
        _activeConfigurationHistoryPanel.CloseRequested += ConfigurationHistoryPanel_CloseRequested;
        _activeConfigurationHistoryPanel.DownloadRequested += ConfigurationHistoryPanel_DownloadRequested;
        _configurationHistoryTaskSource = new TaskCompletionSource<ConfigurationHistoryEntry?>();
        SetConfigurationOverlayWidth(RepositoryConfigurationOverlayWidth);
        ConfigurationEditorHost.Content = _activeConfigurationHistoryPanel;
        ConfigurationEditorOverlay.Visibility = Visibility.Visible;
        PlayConfigurationEditorAnimation(isOpening: true);
        return _configurationHistoryTaskSource.Task;
    }

    /// <summary>
    /// Resolves with the operation and entry name only when both are chosen; otherwise apply is
    /// ignored, as traced in the apply handler below.
    /// </summary>
    public Task<(AdvancedOperationDefinition Operation, string EntryName)?> ShowExtensionFirmwareUpgradeAsync(ExtensionFirmwareUpgradePanel panel)
    {
        if (IsOverlayBusy() || ConfigurationEditorOverlay is null || ConfigurationEditorHost is null)
        {
            return Task.FromResult<(AdvancedOperationDefinition Operation, string EntryName)?>(null);
        }

        _activeExtensionFirmwareUpgradePanel = panel;
        _activeExtensionFirmwareUpgradePanel.CloseRequested += ExtensionFirmwareUpgradePanel_CloseRequested;
        _activeExtensionFirmwareUpgradePanel.ApplyRequested += ExtensionFirmwareUpgradePanel_ApplyRequested;
        _extensionFirmwareUpgradeTaskSource = new TaskCompletionSource<(AdvancedOperationDefinition Operation, string EntryName)?>();
        SetConfigurationOverlayWidth(RepositoryConfigurationOverlayWidth);
        ConfigurationEditorHost.Content = _activeExtensionFirmwareUpgradePanel;
        ConfigurationEditorOverlay.Visibility = Visibility.Visible;
        PlayConfigurationEditorAnimation(isOpening: true);
        return _extensionFirmwareUpgradeTaskSource.Task;
    }

    /// <summary>
    /// Completes when the batch job panel raises CloseRequested; it uses its own overlay width
    /// constant.
    /// </summary>
    public Task ShowBatchJobAsync(BatchJobPanel panel)
    {
        if (IsOverlayBusy() || ConfigurationEditorOverlay is null || ConfigurationEditorHost is null)
        {
            return Task.CompletedTask;
        }

        _activeBatchJobPanel = panel;
        _activeBatchJobPanel.CloseRequested += BatchJobPanel_CloseRequested;
        _batchJobTaskSource = new TaskCompletionSource<bool>();
        SetConfigurationOverlayWidth(BatchJobOverlayWidth);
        ConfigurationEditorHost.Content = _activeBatchJobPanel;
        ConfigurationEditorOverlay.Visibility = Visibility.Visible;
        PlayConfigurationEditorAnimation(isOpening: true);
        return _batchJobTaskSource.Task;
    }

    /// <summary>
    /// ResultText is read now and captured by the close method's callback, so later edits during
    /// the 180 ms slide-out do not change the result.
    /// </summary>
    private void ConfigurationEditor_ApplyRequested(object? sender, EventArgs e)
    {
        if (_activeConfigurationEditor is null)
        {
            return;
        }

        CloseConfigurationEditor(_activeConfigurationEditor.ResultText);
    }

    private void ConfigurationEditor_CancelRequested(object? sender, EventArgs e)
    {
        CloseConfigurationEditor(null);
    }

    private void AccessKeyGenerationPanel_ApplyRequested(object? sender, EventArgs e)
    {
        if (_activeAccessKeyGenerationPanel is null)
        {
            return;
        }

        CloseAccessKeyGeneration(_activeAccessKeyGenerationPanel.ResultText);
    }

    private void AccessKeyGenerationPanel_CancelRequested(object? sender, EventArgs e)
    {
        CloseAccessKeyGeneration(null);
    }

    private void ConfigurationAddDialog_CloseRequested(object? sender, EventArgs e)
    {
        CloseConfigurationAdd();
    }

    private void RepositoryConfigurationPanel_CloseRequested(object? sender, EventArgs e)
    {
        CloseRepositoryConfiguration(null);
    }

    private void ConfigurationHistoryPanel_CloseRequested(object? sender, EventArgs e)
    {
        CloseConfigurationHistory(null);
    }

    private void ExtensionFirmwareUpgradePanel_CloseRequested(object? sender, EventArgs e)
    {
        CloseExtensionFirmwareUpgrade(null);
    }

    private void BatchJobPanel_CloseRequested(object? sender, EventArgs e)
    {
        CloseBatchJob();
    }

    /// <summary>
    /// Apply and the secondary action both deliver SelectedName, so the awaiting caller cannot tell
    /// which one closed the panel.
    /// </summary>
    private void RepositoryConfigurationPanel_ApplyRequested(object? sender, EventArgs e)
    {
        if (_activeRepositoryConfigurationPanel is null)
        {
            return;
        }

        CloseRepositoryConfiguration(_activeRepositoryConfigurationPanel.SelectedName);
    }

    private void RepositoryConfigurationPanel_SecondaryActionRequested(object? sender, EventArgs e)
    {
        if (_activeRepositoryConfigurationPanel is null)
        {
            return;
        }

        CloseRepositoryConfiguration(_activeRepositoryConfigurationPanel.SelectedName);
    }

    /// <summary>
    /// The null-conditional read means a download request with no selection resolves the task with
    /// null, the same result as closing.
    /// </summary>
    private void ConfigurationHistoryPanel_DownloadRequested(object? sender, EventArgs e)
    {
        CloseConfigurationHistory(_activeConfigurationHistoryPanel?.SelectedEntry);
    }

    private void ExtensionFirmwareUpgradePanel_ApplyRequested(object? sender, EventArgs e)
    {
        // With no operation selected the handler returns and the panel stays open and subscribed,
        // so the user can still choose or close.
        var selectedOperation = _activeExtensionFirmwareUpgradePanel?.SelectedOperation;
        if (selectedOperation is null)
        {
            return;
        }

        // The null-forgiving operator relies on the check above: a non-null operation could only
        // come from a non-null panel field.
        var selectedName = _activeExtensionFirmwareUpgradePanel!.SelectedEntryName;
        // A null, empty or whitespace-only entry name also keeps the panel open; for example, an
        // operation chosen with a blank name does nothing.
        if (string.IsNullOrWhiteSpace(selectedName))
        {
            return;
        }

        // The value tuple converts implicitly to the nullable tuple that
        // CloseExtensionFirmwareUpgrade accepts.
        CloseExtensionFirmwareUpgrade((selectedOperation, selectedName));
    }

    /// <summary>
    /// Unsubscribing happens before the animation, so clicks on the panel during the slide-out no
    /// longer reach these handlers, while teardown waits for the callback.
    /// </summary>
    private void CloseConfigurationEditor(string? result = null)
    {
        if (_activeConfigurationEditor is not null)
        {
            _activeConfigurationEditor.ApplyRequested -= ConfigurationEditor_ApplyRequested;
            _activeConfigurationEditor.CancelRequested -= ConfigurationEditor_CancelRequested;
        }

        PlayConfigurationEditorAnimation(isOpening: false, onCompleted: () =>
        {
            if (ConfigurationEditorHost is not null)
            {
                ConfigurationEditorHost.Content = null;
            }

            if (ConfigurationEditorOverlay is not null)
            {
                ConfigurationEditorOverlay.Visibility = Visibility.Collapsed;
            }

            // The panel and task-source fields are cleared only here, after the slide-out, so
            // IsOverlayBusy stays true for the whole animation.
            _activeConfigurationEditor = null;
            // If the animation helper runs this callback more than once, the second run finds the
            // source already null and does nothing.
            _configurationEditorTaskSource?.TrySetResult(result);
            _configurationEditorTaskSource = null;
        });
    }

    private void CloseAccessKeyGeneration(string? result)
    {
        if (_activeAccessKeyGenerationPanel is not null)
        {
            _activeAccessKeyGenerationPanel.ApplyRequested -= AccessKeyGenerationPanel_ApplyRequested;
            _activeAccessKeyGenerationPanel.CancelRequested -= AccessKeyGenerationPanel_CancelRequested;
        }

        PlayConfigurationEditorAnimation(isOpening: false, onCompleted: () =>
        {
            if (ConfigurationEditorHost is not null)
            {
                ConfigurationEditorHost.Content = null;
            }

            if (ConfigurationEditorOverlay is not null)
            {
                ConfigurationEditorOverlay.Visibility = Visibility.Collapsed;
            }

            _activeAccessKeyGenerationPanel = null;
            // The caller's await resumes only now, after the overlay is collapsed, so it can open
            // another panel without being refused.
            _accessKeyGenerationTaskSource?.TrySetResult(result);
            _accessKeyGenerationTaskSource = null;
        });
    }

    private void CloseConfigurationAdd()
    {
        if (_activeConfigurationAddDialog is not null)
        {
            _activeConfigurationAddDialog.CloseRequested -= ConfigurationAddDialog_CloseRequested;
        }

        PlayConfigurationEditorAnimation(isOpening: false, onCompleted: () =>
        {
            if (ConfigurationEditorHost is not null)
            {
                ConfigurationEditorHost.Content = null;
            }

            if (ConfigurationEditorOverlay is not null)
            {
                ConfigurationEditorOverlay.Visibility = Visibility.Collapsed;
            }

            _activeConfigurationAddDialog = null;
            // The dialog has no result to deliver; true only satisfies the TaskCompletionSource
            // type and is not seen through the non-generic Task.
            _configurationAddTaskSource?.TrySetResult(true);
            _configurationAddTaskSource = null;
        });
    }

    private void CloseRepositoryConfiguration(string? result = null)
    {
        if (_activeRepositoryConfigurationPanel is not null)
        {
            _activeRepositoryConfigurationPanel.CloseRequested -= RepositoryConfigurationPanel_CloseRequested;
            _activeRepositoryConfigurationPanel.ApplyRequested -= RepositoryConfigurationPanel_ApplyRequested;
            _activeRepositoryConfigurationPanel.SecondaryActionRequested -= RepositoryConfigurationPanel_SecondaryActionRequested;
        }

        PlayConfigurationEditorAnimation(isOpening: false, onCompleted: () =>
        {
            if (ConfigurationEditorHost is not null)
            {
                ConfigurationEditorHost.Content = null;
            }

            if (ConfigurationEditorOverlay is not null)
            {
                ConfigurationEditorOverlay.Visibility = Visibility.Collapsed;
            }

            _activeRepositoryConfigurationPanel = null;
            // result was captured when the close began, so it is the name read at apply time, or
            // null for close and outside presses.
            _repositoryConfigurationTaskSource?.TrySetResult(result);
            _repositoryConfigurationTaskSource = null;
        });
    }

    private void CloseConfigurationHistory(ConfigurationHistoryEntry? result)
    {
        if (_activeConfigurationHistoryPanel is not null)
        {
            _activeConfigurationHistoryPanel.CloseRequested -= ConfigurationHistoryPanel_CloseRequested;
            _activeConfigurationHistoryPanel.DownloadRequested -= ConfigurationHistoryPanel_DownloadRequested;
        }

        PlayConfigurationEditorAnimation(isOpening: false, onCompleted: () =>
        {
            if (ConfigurationEditorHost is not null)
            {
                ConfigurationEditorHost.Content = null;
            }

            if (ConfigurationEditorOverlay is not null)
            {
                ConfigurationEditorOverlay.Visibility = Visibility.Collapsed;
            }

            _activeConfigurationHistoryPanel = null;
            // An entry selected in the panel after the download request is not reflected here,
            // because the value was captured when closing began.
            _configurationHistoryTaskSource?.TrySetResult(result);
            _configurationHistoryTaskSource = null;
        });
    }

    private void CloseExtensionFirmwareUpgrade((AdvancedOperationDefinition Operation, string EntryName)? result = null)
    {
        if (_activeExtensionFirmwareUpgradePanel is not null)
        {
            _activeExtensionFirmwareUpgradePanel.CloseRequested -= ExtensionFirmwareUpgradePanel_CloseRequested;
            _activeExtensionFirmwareUpgradePanel.ApplyRequested -= ExtensionFirmwareUpgradePanel_ApplyRequested;
        }

        PlayConfigurationEditorAnimation(isOpening: false, onCompleted: () =>
        {
            if (ConfigurationEditorHost is not null)
            {
                ConfigurationEditorHost.Content = null;
            }

            if (ConfigurationEditorOverlay is not null)
            {
                ConfigurationEditorOverlay.Visibility = Visibility.Collapsed;
            }

            _activeExtensionFirmwareUpgradePanel = null;
            // A null result here means the panel was closed or pressed outside of, never a partial
            // selection.
            _extensionFirmwareUpgradeTaskSource?.TrySetResult(result);
            _extensionFirmwareUpgradeTaskSource = null;
        });
    }

    private void CloseBatchJob()
    {
        if (_activeBatchJobPanel is not null)
        {
            _activeBatchJobPanel.CloseRequested -= BatchJobPanel_CloseRequested;
        }

        PlayConfigurationEditorAnimation(isOpening: false, onCompleted: () =>
        {
            if (ConfigurationEditorHost is not null)
            {
                ConfigurationEditorHost.Content = null;
            }

            if (ConfigurationEditorOverlay is not null)
            {
                ConfigurationEditorOverlay.Visibility = Visibility.Collapsed;
            }

            _activeBatchJobPanel = null;
            // Like the add dialog, the batch job task carries no payload, so true is only a
            // placeholder for the bool source.
            _batchJobTaskSource?.TrySetResult(true);
            _batchJobTaskSource = null;
        });
    }

    /// <summary>
    /// Slides the panel along its TranslateTransform X axis between its own width and 0; opening
    /// moves X from the width to 0 and closing reverses it, so the panel travels exactly one panel
    /// width.
    /// </summary>
    private void PlayConfigurationEditorAnimation(bool isOpening, Action? onCompleted = null)
    {
        // Without a transform there is nothing to animate, so the callback runs synchronously and
        // the close teardown happens immediately.
        if (ConfigurationEditorPanelTransform is null)
        {
            onCompleted?.Invoke();
            return;
        }

        // A Width of NaN, the Auto value, fails the > 0 test, as does a null panel, so the default
        // width is used; a 400-wide panel instead animates X from 400 to 0 when opening.
        var panelWidth = ConfigurationEditorPanel?.Width > 0
            ? ConfigurationEditorPanel.Width
            : DefaultConfigurationOverlayWidth;

        // Cubic ease-out makes the 180 ms slide start fast and slow down as it reaches its end
        // position.
        var animation = new DoubleAnimation
        {
            Duration = TimeSpan.FromMilliseconds(180),
            From = isOpening ? panelWidth : 0,
            To = isOpening ? 0 : panelWidth,
            EnableDependentAnimation = true,
            EasingFunction = new CubicEase
            {
                EasingMode = EasingMode.EaseOut
            }
        };

        Storyboard.SetTarget(animation, ConfigurationEditorPanelTransform);
        // The property is given by its name string, X, which is resolved against the transform set
        // as the target above.
        Storyboard.SetTargetProperty(animation, nameof(TranslateTransform.X));

        var storyboard = new Storyboard();
        storyboard.Children.Add(animation);

        // Show methods pass no callback, so only closing attaches a Completed handler; each call
        // builds a new Storyboard, so handlers never pile up on one instance.
        if (onCompleted is not null)
        {
            storyboard.Completed += (_, _) => onCompleted();
        }

        storyboard.Begin();
    }

    /// <summary>
    /// One overlay host is shared, so any outstanding task source, including one whose slide-out is
    /// still running, blocks every Show method.
    /// </summary>
    private bool IsOverlayBusy()
    {
        return _configurationEditorTaskSource is not null
            || _accessKeyGenerationTaskSource is not null
            || _configurationAddTaskSource is not null
            || _repositoryConfigurationTaskSource is not null
            || _configurationHistoryTaskSource is not null
            || _extensionFirmwareUpgradeTaskSource is not null
            || _batchJobTaskSource is not null;
    }

    /// <summary>
    /// A press on the dimmed area outside the panel dismisses the open panel with a null or empty
    /// result.
    /// </summary>
    private void ConfigurationEditorOverlay_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // With nothing open, or no panel element, the press is left unhandled so it continues
        // routing normally.
        if (ConfigurationEditorPanel is null || !IsOverlayBusy())
        {
            return;
        }

        // An OriginalSource that is not a DependencyObject becomes null and counts as outside, so
        // it closes the panel.
        if (IsPointerInsideElement(e.OriginalSource as DependencyObject, ConfigurationEditorPanel))
        {
            return;
        }

        // The chain checks the active-panel fields in a fixed order and closes only the first one
        // set; while a panel is sliding out, its field is still set, so another press starts its
        // close again.
        if (_activeConfigurationEditor is not null)
        {
            CloseConfigurationEditor(null);
        }
        else if (_activeAccessKeyGenerationPanel is not null)
        {
            CloseAccessKeyGeneration(null);
        }
        else if (_activeConfigurationAddDialog is not null)
        {
            CloseConfigurationAdd();
        }
        else if (_activeRepositoryConfigurationPanel is not null)
        {
            CloseRepositoryConfiguration(null);
        }
        else if (_activeConfigurationHistoryPanel is not null)
        {
            CloseConfigurationHistory(null);
        }
        else if (_activeExtensionFirmwareUpgradePanel is not null)
        {
            CloseExtensionFirmwareUpgrade(null);
        }

        // The press is marked handled even when none of the checked panels was active, so it does
        // not route further.
        e.Handled = true;
    }

    /// <summary>
    /// Walks up the visual tree from the pressed element; the press counts as inside when the
    /// target is the source itself or one of its ancestors.
    /// </summary>
    private static bool IsPointerInsideElement(DependencyObject? source, DependencyObject target)
    {
        var current = source;
        while (current is not null)
        {
            if (ReferenceEquals(current, target))
            {
                return true;
            }

            // GetParent returns null at the root, which ends the loop with false.
            current = VisualTreeHelper.GetParent(current);
        }

        return false;
    }

    /// <summary>
    /// Setting both Width and MaxWidth fixes the panel at exactly this size, and the slide
    /// animation reads this same Width as its travel distance.
    /// </summary>
    private void SetConfigurationOverlayWidth(double width)
    {
        if (ConfigurationEditorPanel is null)
        {
            return;
        }

        ConfigurationEditorPanel.Width = width;
        ConfigurationEditorPanel.MaxWidth = width;
    }
}
