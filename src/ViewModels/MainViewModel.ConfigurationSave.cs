/*
 * Saves staged configuration edits to the selected device, checks the access-key entry against a
 * remote validation service, opens an application update download, and refreshes the parameter
 * catalog. Saving builds a deletion list, either by diffing the device's current records (Replace
 * mode) or from entries marked for deletion. It then deduplicates that list and sends deletions
 * and writes in one service call before updating progress, logs and local state. Access-key
 * results are cached per credential, IMEI and key combination. Catalog refreshes are serialized by
 * `_catalogUpdateLock`, and their UI-bound state changes go through `RunOnUiThreadAsync`.
 */
using Microsoft.UI.Xaml.Controls;
using TorveNia.Models;
using TorveNia.Services;

namespace TorveNia.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private async Task SaveConfigurationChangesAsync(
        List<ConfigurationEntryViewModel> targetEntries,
        List<ConfigurationEntryViewModel> stagedOnlyRemovals,
        CancellationToken cancellationToken)
    {
        Progress = 0;
        var recordsToDelete = new List<ConfigurationRecord>();
        // In Replace mode, the records to delete are those on the device whose (Pid, Length) is
        // not in the target set, minus excluded keys and protected PIDs. The same Pid with a
        // different Length therefore counts as a separate record.
        if (SelectedConfigurationWriteMode == "Replace")
        {
            var existingRecords = await _workspaceService.LoadConfigurationAsync(SelectedDevice, GetConnectionSettings(), cancellationToken).ConfigureAwait(true);
            var targetKeys = targetEntries.Select(entry => (entry.Pid, entry.Length)).ToHashSet();
            recordsToDelete.AddRange(existingRecords.Where(record =>
                !targetKeys.Contains((record.Pid, record.Length))
                && !_excludedConfigurationWriteKeys.Contains(BuildConfigurationRecordKey(record))
                && !IsProtectedConfigurationPid(record.Pid)));
        }
        else
        {
            // In any other write mode, only entries the user explicitly marked for deletion are
            // removed.
            recordsToDelete.AddRange(ConfigurationEntries
                .Where(entry => entry.IsMarkedForDeletion)
                .Select(ToConfigurationRecord));
        }

        // Keeps one record per (Pid, Length), choosing the lowest CatalogOrder. For example,
        // records (10, 4) with orders 7 and 3 collapse to the one with order 3.
        recordsToDelete = recordsToDelete
            .GroupBy(record => (record.Pid, record.Length))
            .Select(group => group.OrderBy(record => record.CatalogOrder).First())
            .ToList();

        // Entries that cannot be encoded are skipped here and therefore also never reach
        // `CommitWrittenConfigurationEntries`.
        var entriesToWrite = targetEntries.Where(entry => entry.CanEncode).ToList();

        var total = recordsToDelete.Count + entriesToWrite.Count;
        var completed = 0;

        // Deletions and writes go out in a single call, and the loops below run only after it
        // returns. If this call throws, nothing is logged or committed and Progress stays at 0.
        await _workspaceService.WriteConfigurationListAsync(SelectedDevice, recordsToDelete, entriesToWrite.Select(entry => (ToConfigurationRecord(entry), entry.Value)).ToList(), GetConnectionSettings(), cancellationToken).ConfigureAwait(true);

        foreach (var record in recordsToDelete)
        {
            completed++;
            // Each item advances Progress by an equal share. With 2 deletions and 3 writes, total
            // is 5 and Progress steps 20, 40, 60, 80, 100. The zero check guards the division.
            Progress = total == 0 ? 0 : completed * 100d / total;
            AppendDebug($"Deleted configuration {record.Name}.");
        }

        foreach (var entry in entriesToWrite)
        {
            completed++;
            Progress = total == 0 ? 0 : completed * 100d / total;
            AppendDebug($"Wrote configuration {entry.Name} = {entry.Value}");
        }

        // These entries existed only locally, so they are logged but never sent to the device.
        foreach (var removedEntry in stagedOnlyRemovals)
        {
            AppendDebug($"Discarded local-only staged parameter {removedEntry.Name}.");
        }

        // Only the entries actually sent are committed, and only after the write call succeeded.
        CommitWrittenConfigurationEntries(entriesToWrite);
        StatusText = UiLanguageService.Instance.Texts.ConfigurationWrittenFor(SelectedDevice.Name, UiLanguageService.Instance.Texts.GetWriteModeDisplayText(SelectedConfigurationWriteMode));
    }

    private async Task<ConfigurationWarningViewModel?> BuildCurrentDataAccessWarningAsync(CancellationToken cancellationToken)
    {
        // Returns null whenever there is nothing to check or validity cannot be determined. A
        // warning is produced only for a definite invalid result.
        var activeEntries = ConfigurationEntries
            .Where(static entry => !entry.IsMarkedForDeletion)
            .ToList();

        if (activeEntries.Count == 0)
        {
            return null;
        }

        // Only the first active entry with Pid 185 is checked.
        var accessKeyEntry = activeEntries.FirstOrDefault(static item => item.Pid == 185);
        if (accessKeyEntry is null || string.IsNullOrWhiteSpace(accessKeyEntry.Value))
        {
            return null;
        }

        if (!TryGetSelectedDeviceImei(out var imei) || string.IsNullOrWhiteSpace(ServerUser) || string.IsNullOrWhiteSpace(ServerPassword))
        {
            return null;
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Cancellation during this wait surfaces as `OperationCanceledException` to the caller.
        await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken).ConfigureAwait(true);

        var accessKey = accessKeyEntry.Value.Trim();
        // The cache key joins trimmed user, password, IMEI and access key with "|". A change to
        // any of them forces a fresh check.
        var cacheKey = string.Join("|", ServerUser.Trim(), ServerPassword.Trim(), imei.Trim(), accessKey);
        if (!_dataAccessValidationCache.TryGetValue(cacheKey, out var isValid))
        {
            try
            {
                var valid = await DataAccessValidationService.VerifyAsync(
                    ServerUser.Trim(),
                    ServerPassword.Trim(),
                    imei.Trim(),
                    accessKey,
                    line => AppendDebug(line),
                    cancellationToken).ConfigureAwait(true);

                // An undetermined (null) result is not cached, so the next call queries the
                // service again.
                if (valid is null)
                {
                    return null;
                }

                isValid = valid.Value;
                _dataAccessValidationCache[cacheKey] = isValid;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so callers can stop. Any other failure is logged and
                // treated as "no warning".
                throw;
            }
            catch (Exception validationException)
            {
                AppendDebug($"AccessKey validation skipped: {validationException.Message}");
                return null;
            }
        }

        if (isValid)
        {
            return null;
        }

        // The warning points at the access-key entry by its (Pid, Length) so the UI can highlight
        // it.
        return new ConfigurationWarningViewModel
        {
            Message = UiLanguageService.Instance.Texts.ConfigurationWarningInvalidAccessKeyValue,
            Severity = InfoBarSeverity.Error,
            Targets = new[] { new ConfigurationWarningTarget(accessKeyEntry.Pid, accessKeyEntry.Length) },
        };
    }

    private async Task<bool> TryDownloadAvailableApplicationUpdateAsync(CancellationToken cancellationToken)
    {
        // Requires an absolute URI. Otherwise the status reports that no download is available and
        // no launch is attempted.
        if (string.IsNullOrWhiteSpace(_availableApplicationDownloadUrl) ||
            !Uri.TryCreate(_availableApplicationDownloadUrl, UriKind.Absolute, out var uri))
        {
            StatusText = UiLanguageService.Instance.Texts.ApplicationUpdateDownloadUnavailable;
            return false;
        }

        var opened = await Windows.System.Launcher.LaunchUriAsync(uri);
        if (opened)
        {
            // Falls back to "n/a" when no version string is known.
            StatusText = UiLanguageService.Instance.Texts.ApplicationUpdateDownloadStarted(string.IsNullOrWhiteSpace(_availableApplicationVersion) ? "n/a" : _availableApplicationVersion);
        }
        else
        {
            StatusText = UiLanguageService.Instance.Texts.ApplicationUpdateDownloadUnavailable;
        }

        return opened;
    }

    private async Task<bool> TryRefreshCatalogAsync(CancellationToken cancellationToken)
    {
        // Fast exit if a refresh is already flagged as running. The semaphore below still
        // serializes callers that pass this check concurrently.
        if (IsCatalogUpdateRunning)
        {
            return false;
        }

        // A cancelled wait throws before the try block, so the lock is only released when it was
        // acquired.
        await _catalogUpdateLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Continuations use ConfigureAwait(false), so every UI-bound property change is
            // marshalled through `RunOnUiThreadAsync`.
            await RunOnUiThreadAsync(() =>
            {
                IsCatalogUpdateRunning = true;
                StatusText = UiLanguageService.Instance.Texts.CatalogUpdating;
                AppendDebug($"Starting catalog update from {CatalogUpdateService.BaseUrl.TrimEnd('/')}");
            }).ConfigureAwait(false);

            var manifest = await CatalogUpdateService.InstallRemoteCatalogAsync(
                line => AppendDebug(line),
                cancellationToken: cancellationToken).ConfigureAwait(false);

            await RunOnUiThreadAsync(() =>
            {
                // Counts supported architectures per package kind purely for the log line.
                int cfgArchitectureCount = CatalogPackageService.GetSupportedArchitectures(manifest, CatalogPackageService.PackageKindCfg).Length;
                int v2ArchitectureCount = CatalogPackageService.GetSupportedArchitectures(manifest, CatalogPackageService.PackageKindV2).Length;
                AppendDebug($"Installed catalog {manifest.Version} with {cfgArchitectureCount} cfg architectures, {v2ArchitectureCount} v2 architectures and {manifest.Files.Count} files.");
            }).ConfigureAwait(false);
            return true;
        }
        catch (Exception exception)
        {
            // Any failure, including cancellation, is reported in the status text and returns
            // false instead of propagating.
            var exMessage = GetExceptionMessage(exception);
            await RunOnUiThreadAsync(() =>
            {
                StatusText = exMessage;
                AppendDebug($"ERROR: Catalog update failed. {exMessage}");
            }).ConfigureAwait(false);
            return false;
        }
        finally
        {
            // Clears the running flag before releasing the lock, on both success and failure
            // paths.
            await RunOnUiThreadAsync(() => IsCatalogUpdateRunning = false).ConfigureAwait(false);
            _catalogUpdateLock.Release();
        }
    }
}
