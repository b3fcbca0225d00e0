/*
 * Checks for newer application and catalog releases by fetching remote manifests, records the
 * outcome in fields the UI reads, and posts a notification when an update is found. It also asks
 * the user whether to pin an unknown server certificate, and loads remote lists once a remote
 * device is selected. Each check has its own semaphore and running flag. Every state change goes
 * through RunOnUiThreadAsync and is followed by property-change notifications for the displayed
 * version text.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using TorveNia.Models;
using TorveNia.Services;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TorveNia.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Progress of the application manifest check. Only Unavailable makes the result of a skipped
    /// check report the check as failed.
    /// </summary>
    private enum ApplicationVersionAvailabilityState
    {
        NotChecked,
        Checking,
        Available,
        Unavailable
    }

    /// <summary>
    /// Same states for the catalog manifest check, kept in a separate field so the two checks do
    /// not overwrite each other's status.
    /// </summary>
    private enum CatalogVersionAvailabilityState
    {
        NotChecked,
        Checking,
        Available,
        Unavailable
    }

    /// <summary>
    /// Shows the host, subject and thumbprint from the exception in a modal dialog. Returns true
    /// only when the user picks the primary button; the thumbprint is then pinned for that host and
    /// app state is saved before returning.
    /// </summary>
    private async Task<bool> EnsureServerCertificateTrustedAsync(ServerCertificateTrustRequiredException ex)
    {
        var root = App.CurrentWindow?.Content as FrameworkElement;

        // Without window content there is no XamlRoot to host the dialog, so the certificate is
        // treated as not trusted.
        if (root is null)
        {
            return false;
        }

        var dialog = new ContentDialog
        {
            Title = UiLanguageService.Instance.Texts.TrustServerCertificateTitle,
            PrimaryButtonText = UiLanguageService.Instance.Texts.TrustServerCertificateAccept,
            CloseButtonText = UiLanguageService.Instance.Texts.Cancel,
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = root.XamlRoot,
            Content = new TextBlock
            {
                Text = UiLanguageService.Instance.Texts.TrustServerCertificateMessage(ex.Host, ex.Subject, ex.Thumbprint),
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 520
            }
        };

        App.ApplyCurrentTheme(dialog);

        var result = await dialog.ShowAsync();

        // Closing or cancelling the dialog leaves nothing pinned or saved.
        if (result != ContentDialogResult.Primary)
        {
            return false;
        }

        // The thumbprint is pinned first and then persisted, and true is returned only after both
        // have finished.
        RememberTrustedServerThumbprint(ex.Host, ex.Thumbprint);
        await SaveAppStateAsync();
        AppendDebug($"REMOTE TLS: trusted server certificate pinned locally: {ex.Thumbprint}");
        return true;
    }

    private async Task LoadRemoteDataAfterConnectionDetectionAsync()
    {
        // Remote lists are only fetched for a remote device; other connection kinds return without
        // loading.
        if (SelectedDevice is null || SelectedDevice.ConnectionKind != ConnectionKind.RemoteServer)
        {
            return;
        }

        // Lists load one after another, and each await finishes before the next request starts.
        await LoadConfigurationEntriesAsync();
        await LoadFirmwareEntriesAsync();
        await LoadParameterEntriesAsync();
    }

    /// <summary>
    /// Returns whether the manifest could be read, whether its version differs from the running
    /// one, and the version and package URL. Failures after the lock is taken, including the
    /// 15-second timeout, come back as a result of false, false, null and null rather than as an
    /// exception.
    /// </summary>
    public async Task<ApplicationUpdateCheckResult> CheckForApplicationUpdateAsync(CancellationToken cancellationToken)
    {
        // A call made while a check is running returns the cached state instead of waiting.
        // NotChecked and Checking both count as available in that result.
        if (IsApplicationVersionCheckRunning)
        {
            AppendDebug("Application update check skipped: another application update check is already in progress.");
            return new ApplicationUpdateCheckResult(
                _applicationVersionAvailabilityState != ApplicationVersionAvailabilityState.Unavailable,
                IsApplicationUpdateAvailable,
                _availableApplicationVersion,
                _availableApplicationDownloadUrl);
        }

        // Cancellation while waiting here throws to the caller before any state changes. The try
        // has not been entered, so no release happens.
        await _applicationUpdateLock.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            // The inner finally clears the running flag before the outer finally releases the
            // lock, so the flag is already false when the next waiter enters.
            try
            {
                AppendDebug($"Checking application update at {ApplicationUpdateService.BaseUrl.TrimEnd('/')}/manifest.json");
                await RunOnUiThreadAsync(() =>
                {
                    IsApplicationVersionCheckRunning = true;
                    _applicationVersionAvailabilityState = ApplicationVersionAvailabilityState.Checking;
                    OnPropertyChanged(nameof(AvailableApplicationVersionText));
                }).ConfigureAwait(false);

                // The linked source ends the fetch after 15 seconds or when the caller cancels,
                // whichever comes first. Either way the resulting exception lands in the catch
                // below.
                using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeoutSource.CancelAfter(TimeSpan.FromSeconds(15));

                var remoteManifest = await ApplicationUpdateService.FetchRemoteManifestAsync(line => AppendDebug(line), null, timeoutSource.Token).ConfigureAwait(false);
                // Filled inside the UI-thread callback and returned once that callback has been
                // awaited.
                ApplicationUpdateCheckResult result = default;

                await RunOnUiThreadAsync(() =>
                {
                    // A blank manifest version shows as "-" in the log and notification but is
                    // stored as null.
                    var remoteVersion = string.IsNullOrWhiteSpace(remoteManifest.Version) ? "-" : remoteManifest.Version;
                    _availableApplicationVersion = string.IsNullOrWhiteSpace(remoteManifest.Version) ? null : remoteManifest.Version;
                    _availableApplicationDownloadUrl = string.IsNullOrWhiteSpace(remoteManifest.PackageUrl) ? null : remoteManifest.PackageUrl;
                    _applicationVersionAvailabilityState = ApplicationVersionAvailabilityState.Available;
                    IsApplicationUpdateAvailable = !string.Equals(remoteVersion, new Version(ApplicationUpdateService.CurrentApplicationVersion()).ToString(3), StringComparison.OrdinalIgnoreCase);
                    OnPropertyChanged(nameof(AvailableApplicationVersionText));
                    OnPropertyChanged(nameof(AvailableApplicationDownloadUrl));

                    AppendDebug($"Application update manifest: available={IsApplicationUpdateAvailable}, version={remoteVersion}, packageUrl={remoteManifest.PackageUrl ?? "-"}");

                    if (IsApplicationUpdateAvailable)
                    {
                        // Posted only when an update is found; an up-to-date result adds no
                        // notification.
                        AddNotification(
                            PopupSeverity.Success,
                            UiLanguageService.Instance.Texts.ApplicationUpdateAvailableHeaderWithVersion(remoteVersion),
                            UiLanguageService.Instance.Texts.ApplicationUpdateCheckFinished,
                            id: "application-update",
                            source: "application",
                            autoDismissSeconds: AutomaticPopupDismissSeconds);
                    }

                    result = new ApplicationUpdateCheckResult(
                        true,
                        IsApplicationUpdateAvailable,
                        _availableApplicationVersion,
                        _availableApplicationDownloadUrl);
                }).ConfigureAwait(false);

                return result;
            }
            catch (Exception ex)
            {
                // On any failure the cached version and URL are cleared and the state becomes
                // Unavailable, so the UI and later skipped calls report the check as failed.
                await RunOnUiThreadAsync(() =>
                {
                    _availableApplicationVersion = null;
                    _availableApplicationDownloadUrl = null;
                    _applicationVersionAvailabilityState = ApplicationVersionAvailabilityState.Unavailable;
                    IsApplicationUpdateAvailable = false;
                    OnPropertyChanged(nameof(AvailableApplicationVersionText));
                    OnPropertyChanged(nameof(AvailableApplicationDownloadUrl));
                    AppendDebug($"Application update check failed: {GetExceptionMessage(ex)}");
                }).ConfigureAwait(false);

                return new ApplicationUpdateCheckResult(false, false, null, null);
            }
            finally
            {
                await RunOnUiThreadAsync(() => IsApplicationVersionCheckRunning = false).ConfigureAwait(false);
            }
        }
        finally
        {
            _applicationUpdateLock.Release();
        }
    }

    /// <summary>
    /// Follows the same steps as the application check with its own lock and flags, but decides
    /// availability from the two catalog manifests rather than a version string.
    /// </summary>
    public async Task<CatalogUpdateCheckResult> CheckForCatalogUpdateAsync(CancellationToken cancellationToken)
    {
        // Also skips while a catalog update is being applied, returning the cached availability
        // and version.
        if (IsCatalogVersionCheckRunning || IsCatalogUpdateRunning)
        {
            AppendDebug("Catalog update check skipped: another catalog operation is already in progress.");
            return new CatalogUpdateCheckResult(
                _catalogVersionAvailabilityState != CatalogVersionAvailabilityState.Unavailable,
                IsCatalogUpdateAvailable,
                _availableCatalogVersion);
        }

        await _catalogUpdateLock.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            try
            {
                AppendDebug($"Checking catalog update at {CatalogUpdateService.BaseUrl.TrimEnd('/')}/manifest.json");
                await RunOnUiThreadAsync(() =>
                {
                    IsCatalogVersionCheckRunning = true;
                    _catalogVersionAvailabilityState = CatalogVersionAvailabilityState.Checking;
                    OnPropertyChanged(nameof(AvailableCatalogVersionText));
                }).ConfigureAwait(false);

                using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeoutSource.CancelAfter(TimeSpan.FromSeconds(15));

                var remoteManifest = await CatalogUpdateService.FetchRemoteManifestAsync(line => AppendDebug(line), null, timeoutSource.Token).ConfigureAwait(false);
                CatalogUpdateCheckResult result = default;

                await RunOnUiThreadAsync(() =>
                {
                    // IsCatalogUpdateRequired compares the local and remote manifests to decide
                    // availability. The combined hashes of both manifests are written to the debug
                    // log next to the versions.
                    var currentVersion = CatalogUpdateService.GetCurrentCatalogVersion();
                    var currentManifest = CatalogUpdateService.GetCurrentCatalogManifest();
                    IsCatalogUpdateAvailable = CatalogUpdateService.IsCatalogUpdateRequired(currentManifest, remoteManifest);
                    // The remote version and generation time are stored whether or not an update
                    // is required.
                    _availableCatalogVersion = remoteManifest.Version;
                    _availableCatalogGeneratedAtUtc = remoteManifest.GeneratedAtUtc;
                    _catalogVersionAvailabilityState = CatalogVersionAvailabilityState.Available;
                    OnPropertyChanged(nameof(AvailableCatalogVersionText));

                    AppendDebug($"Catalog update manifest: available={IsCatalogUpdateAvailable}, version={currentVersion ?? "-"} -> {remoteManifest.Version}, localHash={currentManifest.CombinedHash ?? "-"}, remoteHash={remoteManifest.CombinedHash ?? "-"}");

                    if (IsCatalogUpdateAvailable)
                    {
                        AddNotification(
                            PopupSeverity.Success,
                            UiLanguageService.Instance.Texts.CatalogUpdateAvailableHeaderWithVersion(remoteManifest.Version),
                            UiLanguageService.Instance.Texts.CatalogUpdateCheckFinished,
                            id: "catalog-update",
                            source: "catalog",
                            autoDismissSeconds: AutomaticPopupDismissSeconds);
                    }

                    result = new CatalogUpdateCheckResult(true, IsCatalogUpdateAvailable, remoteManifest.Version);
                }).ConfigureAwait(false);

                return result;
            }
            catch (Exception ex)
            {
                // Failure clears the remote version and time and marks the state Unavailable, as
                // the application check does.
                await RunOnUiThreadAsync(() =>
                {
                    _availableCatalogVersion = null;
                    _availableCatalogGeneratedAtUtc = null;
                    _catalogVersionAvailabilityState = CatalogVersionAvailabilityState.Unavailable;
                    IsCatalogUpdateAvailable = false;
                    OnPropertyChanged(nameof(AvailableCatalogVersionText));
                    AppendDebug($"Catalog update check failed: {GetExceptionMessage(ex)}");
                }).ConfigureAwait(false);

                return new CatalogUpdateCheckResult(false, false, null);
            }
            finally
            {
                // Cleared before the outer finally releases the lock.
                await RunOnUiThreadAsync(() => IsCatalogVersionCheckRunning = false).ConfigureAwait(false);
            }
        }
        finally
        {
            _catalogUpdateLock.Release();
        }
    }
}
