/*
 * Keeps the view model's configuration list, device tree lookups, busy operations, debug logs and
 * configuration warnings in step. Configuration entries are kept sorted by catalog order and name.
 * Each entry is subscribed to, so changes to its value or deletion mark re-run the warnings. The
 * application log and the device log each hold timestamped lines in a pending queue. A single
 * delayed flush per log moves them onto the UI dispatcher, appends them to a bounded line queue
 * and rebuilds the bound text. RefreshConfigurationWarnings builds the local warnings at once,
 * then starts a remote check whose late results are dropped once a newer refresh has begun, using
 * a version counter and a cancellation source.
 */
using Microsoft.UI.Xaml.Controls;
using TorveNia.Models;
using TorveNia.Services;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;

namespace TorveNia.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Copies the entry's fields one to one into a new record, except Category, which is always set
    /// to an empty string whatever the entry holds.
    /// </summary>
    private ConfigurationRecord ToConfigurationRecord(ConfigurationEntryViewModel entry)
    {
        return new ConfigurationRecord
        {
            Name = entry.Name,
            Value = entry.Value,
            Category = string.Empty,
            Notes = entry.Notes,
            DocumentationUrl = entry.DocumentationUrl,
            DefaultValue = entry.DefaultValue,
            Pid = entry.Pid,
            Length = entry.Length,
            Codec = entry.Codec,
            EditorId = entry.EditorId,
            PidSortOrder = entry.PidSortOrder,
            CatalogOrder = entry.CatalogOrder,
            RawData = entry.RawData,
            CanEncode = entry.CanEncode,
            IsImportant = entry.IsImportant,
            IsHidden = entry.IsHidden,
            IsPlainString = entry.IsPlainString,
            Validation = entry.Validation
        };
    }

    /// <summary>
    /// Returns true only for PIDs 0x0005 and 0x00B9; these are the same two PIDs that the warning
    /// code below looks up for its pin check and its access-key check.
    /// </summary>
    private static bool IsProtectedConfigurationPid(ushort pid)
    {
        return pid is 0x0005 or 0x00B9;
    }

    /// <summary>
    /// Empties the whole set of excluded write keys; InsertConfigurationEntry removes just one key
    /// from it when an entry is added.
    /// </summary>
    private void ResetExcludedConfigurationWriteEntries()
    {
        _excludedConfigurationWriteKeys.Clear();
    }

    /// <summary>
    /// The key is the decimal PID and the Length joined by a colon, so PID 0x0012 with length 4
    /// gives "18:4". Name plays no part, so two entries with equal PID and Length share a key.
    /// </summary>
    private static string BuildConfigurationEntryKey(ConfigurationEntryViewModel entry)
    {
        return $"{entry.Pid}:{entry.Length}";
    }

    /// <summary>
    /// Uses the same "Pid:Length" format as BuildConfigurationEntryKey, so a record and an entry
    /// can be matched by key.
    /// </summary>
    private static string BuildConfigurationRecordKey(ConfigurationRecord record)
    {
        return $"{record.Pid}:{record.Length}";
    }

    /// <summary>
    /// Each numeric text is parsed with the invariant culture, and text that is empty or not a
    /// number falls back to 6000, 8080 or 230400. The connection type stays "Tls" only on an exact,
    /// case-sensitive match, so "tls" or an empty value becomes "PlainText".
    /// </summary>
    private ConnectionSettings GetConnectionSettings()
    {
        return new ConnectionSettings
        {
            ServerAddress = ServerAddress,
            ServerPort = int.TryParse(ServerPort, NumberStyles.Integer, CultureInfo.InvariantCulture, out var serverPort) ? serverPort : 6000,
            ServerConnectionType = string.Equals(ServerConnectionType, "Tls", StringComparison.Ordinal) ? "Tls" : "PlainText",
            ServerTrustedThumbprint = GetTrustedServerThumbprint(ServerAddress),
            ServerUser = ServerUser,
            ServerPassword = ServerPassword,
            RepositoryAddress = RepositoryAddress,
            RepositoryPort = int.TryParse(RepositoryPort, NumberStyles.Integer, CultureInfo.InvariantCulture, out var repositoryPort) ? repositoryPort : 8080,
            RepositoryUser = RepositoryUser,
            RepositoryPassword = RepositoryPassword,
            BaudRate = int.TryParse(SelectedBaudRate, NumberStyles.Integer, CultureInfo.InvariantCulture, out var baudRate) ? baudRate : 230400
        };
    }

    /// <summary>
    /// Clears entries, selections and the configuration source together. ClearConfigurationEntries
    /// runs first so the entries lose their change handlers before the list is emptied. The
    /// revision counters are bumped so anything watching them sees a change even though the
    /// collections are now empty.
    /// </summary>
    private void ClearEntries()
    {
        ClearConfigurationEntries();
        ResetExcludedConfigurationWriteEntries();
        FirmwareEntries.Clear();
        ParameterEntries.Clear();
        SelectedConfiguration = null;
        SelectedFirmware = null;
        SelectedParameter = null;
        ResetConfigurationSource();
        FirmwareEntriesRevision++;
        ParameterEntriesRevision++;
    }

    /// <summary>
    /// Unlike ClearEntries, this leaves the configuration entries, the selected configuration and
    /// the configuration source untouched.
    /// </summary>
    private void ClearNonConfigurationEntries()
    {
        FirmwareEntries.Clear();
        ParameterEntries.Clear();
        SelectedFirmware = null;
        SelectedParameter = null;
        FirmwareEntriesRevision++;
        ParameterEntriesRevision++;
    }

    /// <summary>
    /// Searches depth-first, checking each item before its children, and returns the first device
    /// whose DeviceId matches exactly (case-sensitive) and whose ConnectionKind also matches.
    /// Returns null when nothing in the tree matches, including when the tree is empty.
    /// </summary>
    private static DeviceSummary? FindDeviceSummary(IEnumerable<DeviceTreeItem> items, string deviceId, ConnectionKind connectionKind)
    {
        foreach (var item in items)
        {
            var device = item.Device;
            if (device is not null &&
                string.Equals(device.DeviceId, deviceId, StringComparison.Ordinal) &&
                device.ConnectionKind == connectionKind)
            {
                return device;
            }

            var childDevice = FindDeviceSummary(item.Children, deviceId, connectionKind);
            if (childDevice is not null)
            {
                return childDevice;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the index of the first top-level item whose title equals rootTitle exactly, or whose
    /// subtree holds a device of any given kind; returns -1 otherwise. With no kinds given, only
    /// the title can match.
    /// </summary>
    private int FindDeviceTreeRootIndex(string rootTitle, params ConnectionKind[] connectionKinds)
    {
        var acceptedKinds = connectionKinds.ToHashSet();
        for (var i = 0; i < DeviceTree.Count; i++)
        {
            var item = DeviceTree[i];
            if (string.Equals(item.Title, rootTitle, StringComparison.Ordinal) ||
                ContainsDeviceKind(item, acceptedKinds))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Recurses through all descendants, and Any stops at the first child subtree that contains a
    /// device of an accepted kind.
    /// </summary>
    private static bool ContainsDeviceKind(DeviceTreeItem item, ISet<ConnectionKind> connectionKinds)
    {
        if (item.Device is not null && connectionKinds.Contains(item.Device.ConnectionKind))
        {
            return true;
        }

        return item.Children.Any(child => ContainsDeviceKind(child, connectionKinds));
    }

    /// <summary>
    /// Removes the entry's key from the excluded write set, so inserting an entry makes its PID and
    /// length eligible again. Detaching before attaching leaves exactly one handler even if the
    /// entry was already subscribed.
    /// </summary>
    private void InsertConfigurationEntry(ConfigurationEntryViewModel entry)
    {
        _excludedConfigurationWriteKeys.Remove(BuildConfigurationEntryKey(entry));
        DetachConfigurationEntry(entry);
        AttachConfigurationEntry(entry);
        // Finds the first position whose entry sorts after the new one, by CatalogOrder and then
        // by Name ignoring case, so equal keys keep their order of arrival. For example, with
        // orders 1, 2 "A", 2 "C", 5 and a new entry 2 "B", the loop stops at "C" and inserts at
        // index 2.
        var insertIndex = 0;
        while (insertIndex < ConfigurationEntries.Count)
        {
            var current = ConfigurationEntries[insertIndex];
            var catalogComparison = current.CatalogOrder.CompareTo(entry.CatalogOrder);
            if (catalogComparison > 0 ||
                (catalogComparison == 0 && string.Compare(current.Name, entry.Name, StringComparison.OrdinalIgnoreCase) > 0))
            {
                break;
            }

            insertIndex++;
        }

        ConfigurationEntries.Insert(insertIndex, entry);
        RefreshConfigurationWarnings();
    }

    /// <summary>
    /// Returns at once, without running the action, if another busy operation is running. Errors
    /// are reported through StatusText, the debug log and the last-failure fields; they are never
    /// rethrown to the caller.
    /// </summary>
    private async Task RunBusyAsync(string status, Func<CancellationToken, Task> action, CancellationToken cancellationToken = default, string? canceledStatus = null)
    {
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        _lastBusyOperationTimedOut = false;
        _lastBusyFailureMessage = null;
        StatusText = status;
        try
        {
            // A server certificate trust request is shown to the user through
            // EnsureServerCertificateTrustedAsync. If trust is granted, the whole action runs
            // again from the start with the same token; if it is refused, the run is treated as
            // canceled.
            while (true)
            {
                try
                {
                    await action(cancellationToken);
                    break;
                }
                catch (ServerCertificateTrustRequiredException ex)
                {
                    if (!await EnsureServerCertificateTrustedAsync(ex))
                    {
                        throw new OperationCanceledException(cancellationToken);
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Uses the caller's canceled text when it is not blank, and otherwise the localized
            // default.
            var message = string.IsNullOrWhiteSpace(canceledStatus)
                ? UiLanguageService.Instance.Texts.OperationCanceled
                : canceledStatus;
            StatusText = message;
            AppendDebug(message);
        }
        catch (Exception ex)
        {
            // Uses the exception's type name when its message is blank, and flags timeouts so
            // callers can tell them apart from other failures.
            var message = string.IsNullOrWhiteSpace(ex.Message) ? ex.GetType().Name : ex.Message;
            _lastBusyOperationTimedOut = ex is TimeoutException;
            _lastBusyFailureMessage = message;
            StatusText = message;
            AppendDebug($"ERROR: {message}");
        }
        finally
        {
            // Runs on success, cancellation and failure alike, so the busy flag is always released
            // and progress is always reset.
            Progress = 0;
            IsBusy = false;
        }
    }

    /// <summary>
    /// Lines are dropped while DebugEnabled is off unless force is set, and blank lines are always
    /// dropped. Accepted lines get a seconds-resolution timestamp and are queued for a batched
    /// flush, not written to the text at once.
    /// </summary>
    private void AppendDebug(string line, bool force = false)
    {
        if (!force && !DebugEnabled)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(line))
        {
            return;
        }

        _pendingDebugLines.Enqueue($"{DateTime.Now:HH:mm:ss}  {line}");
        ScheduleDebugFlush();
    }

    /// <summary>
    /// Mirrors AppendDebug for the device log, gated by DeviceDebugEnabled and stamped to the
    /// millisecond.
    /// </summary>
    private void AppendDeviceDebug(string line, bool force = false)
    {
        if (!force && !DeviceDebugEnabled)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(line))
        {
            return;
        }

        _pendingDeviceDebugLines.Enqueue($"{DateTime.Now:HH:mm:ss.fff}  {line}");
        ScheduleDeviceDebugFlush();
    }

    /// <summary>
    /// Same as AppendDebug without the force option, feeding the same pending queue and flush.
    /// </summary>
    private void EnqueueApplicationLog(string line)
    {
        if (!DebugEnabled || string.IsNullOrWhiteSpace(line))
        {
            return;
        }

        _pendingDebugLines.Enqueue($"{DateTime.Now:HH:mm:ss}  {line}");
        ScheduleDebugFlush();
    }

    /// <summary>
    /// Called off the UI thread, this posts the append to the window's dispatcher; the
    /// DeviceDebugEnabled check then runs when that callback runs. With no window, or already on
    /// the UI thread, it appends directly.
    /// </summary>
    private void EnqueueDeviceDebug(string line)
    {
        var dispatcher = App.CurrentWindow?.DispatcherQueue;
        if (dispatcher is not null && !dispatcher.HasThreadAccess)
        {
            dispatcher.TryEnqueue(() => AppendDeviceDebug(line));
            return;
        }

        AppendDeviceDebug(line);
    }

    /// <summary>
    /// Also drains the pending queue, so a flush already scheduled finds nothing to move and
    /// returns without rebuilding the text it would otherwise refill.
    /// </summary>
    private void ClearDeviceDebugBuffer()
    {
        _deviceDebugLogBuffer.Clear();
        _deviceDebugLogLines.Clear();
        while (_pendingDeviceDebugLines.TryDequeue(out _))
        {
        }

        DeviceDebugText = string.Empty;
    }

    /// <summary>
    /// Skips the pending queue and rebuilds the text at once, trimming the oldest lines so at most
    /// MaxDebugLogLines remain.
    /// </summary>
    private void AppendDebugLine(string line)
    {
        _debugLogLines.Enqueue(line);
        while (_debugLogLines.Count > MaxDebugLogLines)
        {
            _debugLogLines.Dequeue();
        }

        RebuildDebugLogText();
    }

    private void AppendDeviceDebugLine(string line)
    {
        _deviceDebugLogLines.Enqueue(line);
        while (_deviceDebugLogLines.Count > MaxDebugLogLines)
        {
            _deviceDebugLogLines.Dequeue();
        }

        RebuildDeviceDebugText();
    }

    /// <summary>
    /// Moves every pending line across and trims only once after the batch. For example, with a
    /// limit of 500, 480 kept lines and 40 pending, the queue reaches 520 and the 20 oldest are
    /// dropped. An empty batch returns early and skips the rebuild.
    /// </summary>
    private void FlushPendingDebugLines()
    {
        var appended = false;
        while (_pendingDebugLines.TryDequeue(out var line))
        {
            _debugLogLines.Enqueue(line);
            appended = true;
        }

        if (!appended)
        {
            return;
        }

        while (_debugLogLines.Count > MaxDebugLogLines)
        {
            _debugLogLines.Dequeue();
        }

        RebuildDebugLogText();
    }

    /// <summary>
    /// Rebuilds the whole text from every kept line, so each flush costs in proportion to the
    /// number of kept lines, not the number of new ones.
    /// </summary>
    private void RebuildDebugLogText()
    {
        _debugLogBuffer.Clear();
        foreach (var line in _debugLogLines)
        {
            _debugLogBuffer.AppendLine(line);
        }

        DebugLogText = _debugLogBuffer.ToString();
    }

    private void FlushPendingDeviceDebugLines()
    {
        var appended = false;
        while (_pendingDeviceDebugLines.TryDequeue(out var line))
        {
            _deviceDebugLogLines.Enqueue(line);
            appended = true;
        }

        if (!appended)
        {
            return;
        }

        while (_deviceDebugLogLines.Count > MaxDebugLogLines)
        {
            _deviceDebugLogLines.Dequeue();
        }

        RebuildDeviceDebugText();
    }

    private void RebuildDeviceDebugText()
    {
        _deviceDebugLogBuffer.Clear();
        foreach (var line in _deviceDebugLogLines)
        {
            _deviceDebugLogBuffer.AppendLine(line);
        }

        DeviceDebugText = _deviceDebugLogBuffer.ToString();
    }

    /// <summary>
    /// Exchange sets the flag to 1 and returns its old value, so only the caller that saw 0 starts
    /// a flush. Later callers rely on that pending flush to pick up their lines.
    /// </summary>
    private void ScheduleDebugFlush()
    {
        if (Interlocked.Exchange(ref _debugFlushScheduled, 1) != 0)
        {
            return;
        }

        _ = FlushPendingDebugLinesAsync();
    }

    private void ScheduleDeviceDebugFlush()
    {
        if (Interlocked.Exchange(ref _deviceDebugFlushScheduled, 1) != 0)
        {
            return;
        }

        _ = FlushPendingDeviceDebugLinesAsync();
    }

    /// <summary>
    /// The delay lets lines that arrive close together share one rebuild. Because of
    /// ConfigureAwait(false), the code may resume off the UI thread, so the flush is posted to the
    /// dispatcher. If posting fails, it flushes on the current thread instead.
    /// </summary>
    private async Task FlushPendingDebugLinesAsync()
    {
        try
        {
            await Task.Delay(DebugLogFlushDelay).ConfigureAwait(false);

            var dispatcher = App.CurrentWindow?.DispatcherQueue;
            if (dispatcher is not null && !dispatcher.HasThreadAccess)
            {
                // The flush is awaited before the finally block clears the flag, so a second flush
                // cannot start while this one is still queued on the dispatcher.
                // RunContinuationsAsynchronously keeps the awaiting code from running inline
                // inside the dispatcher callback.
                var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                if (!dispatcher.TryEnqueue(() =>
                {
                    try
                    {
                        FlushPendingDebugLines();
                        completion.SetResult();
                    }
                    catch (Exception ex)
                    {
                        completion.SetException(ex);
                    }
                }))
                {
                    FlushPendingDebugLines();
                    return;
                }

                await completion.Task.ConfigureAwait(false);
                return;
            }

            FlushPendingDebugLines();
        }
        finally
        {
            // The flag is cleared before the queue is checked again. A line queued after the drain
            // but while the flag was still 1 scheduled nothing, and this check starts a new flush
            // for it instead of leaving it stranded.
            Interlocked.Exchange(ref _debugFlushScheduled, 0);
            if (!_pendingDebugLines.IsEmpty)
            {
                ScheduleDebugFlush();
            }
        }
    }

    /// <summary>
    /// Same delayed, dispatcher-bound batching as FlushPendingDebugLinesAsync, applied to the
    /// device log queue and its own scheduling flag.
    /// </summary>
    private async Task FlushPendingDeviceDebugLinesAsync()
    {
        try
        {
            await Task.Delay(DebugLogFlushDelay).ConfigureAwait(false);

            var dispatcher = App.CurrentWindow?.DispatcherQueue;
            if (dispatcher is not null && !dispatcher.HasThreadAccess)
            {
                var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                if (!dispatcher.TryEnqueue(() =>
                {
                    try
                    {
                        FlushPendingDeviceDebugLines();
                        completion.SetResult();
                    }
                    catch (Exception ex)
                    {
                        completion.SetException(ex);
                    }
                }))
                {
                    FlushPendingDeviceDebugLines();
                    return;
                }

                await completion.Task.ConfigureAwait(false);
                return;
            }

            FlushPendingDeviceDebugLines();
        }
        finally
        {
            // Clears the flag and checks the queue again, as in the application log flush, so
            // device lines queued during the flush still get flushed.
            Interlocked.Exchange(ref _deviceDebugFlushScheduled, 0);
            if (!_pendingDeviceDebugLines.IsEmpty)
            {
                ScheduleDeviceDebugFlush();
            }
        }
    }

    /// <summary>
    /// Starts the refresh without awaiting it, so any error is handled inside
    /// RefreshLocalDebugSessionAsync or not at all.
    /// </summary>
    private void RefreshLocalDebugSession()
    {
        _ = RefreshLocalDebugSessionAsync();
    }

    private void RefreshSelectedDeviceFamilyImage()
    {
        // A family code of 0 is used when no device is selected.
        SelectedDeviceFamilyImageSource = CreateFamilyImageSource(SelectedDevice?.FamilyCode ?? 0);
    }

    /// <summary>
    /// IsConfigurationFromSelectedDevice compares this kind and identifier with the selected
    /// device, so the warnings are rebuilt after they change.
    /// </summary>
    private void RememberConfigurationSource(DeviceSummary device)
    {
        ConfigurationSourceKind = "Device";
        ConfigurationSourceIdentifier = GetConfigurationSourceIdentifier(device);
        ConfigurationSourceName = GetConfigurationSourceName(device);
        RefreshConfigurationWarnings();
    }

    /// <summary>
    /// An empty identifier means IsConfigurationFromSelectedDevice returns false, so any pin entry
    /// in an imported configuration counts as a change.
    /// </summary>
    private void RememberImportedConfigurationSource(string sourceName)
    {
        ConfigurationSourceKind = "Imported";
        ConfigurationSourceIdentifier = string.Empty;
        ConfigurationSourceName = sourceName;
        RefreshConfigurationWarnings();
    }

    private void RememberNewConfigurationSource()
    {
        // Like an imported configuration, a new one has no identifier, so it is never treated as
        // coming from the selected device.
        ConfigurationSourceKind = "New";
        ConfigurationSourceIdentifier = string.Empty;
        ConfigurationSourceName = string.Empty;
        RefreshConfigurationWarnings();
    }

    private void ResetConfigurationSource()
    {
        ConfigurationSourceKind = string.Empty;
        ConfigurationSourceIdentifier = string.Empty;
        ConfigurationSourceName = string.Empty;
        RefreshConfigurationWarnings();
    }

    /// <summary>
    /// Warnings are rebuilt here too, as after every configuration state change in this file.
    /// </summary>
    private void ResetConfigurationMetadata()
    {
        ConfigurationMetadataDescription = string.Empty;
        RefreshConfigurationWarnings();
    }

    private void AttachConfigurationEntry(ConfigurationEntryViewModel entry)
    {
        // Unsubscribing first makes this idempotent: attaching twice still leaves a single
        // handler, and removing a handler that was never added does nothing.
        entry.PropertyChanged -= ConfigurationEntry_PropertyChanged;
        entry.PropertyChanged += ConfigurationEntry_PropertyChanged;
    }

    private void DetachConfigurationEntry(ConfigurationEntryViewModel entry)
    {
        entry.PropertyChanged -= ConfigurationEntry_PropertyChanged;
    }

    private void ConfigurationEntry_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only Value and IsMarkedForDeletion changes trigger a rebuild; changes to other
        // properties leave the warnings as they are.
        if (e.PropertyName is nameof(ConfigurationEntryViewModel.Value) or nameof(ConfigurationEntryViewModel.IsMarkedForDeletion))
        {
            RefreshConfigurationWarnings();
        }
    }

    private void ClearConfigurationEntries()
    {
        // Handlers are removed before the list is cleared, so removed entries no longer trigger
        // warning rebuilds.
        foreach (var entry in ConfigurationEntries)
        {
            DetachConfigurationEntry(entry);
        }

        ConfigurationEntries.Clear();
        RefreshConfigurationWarnings();
    }

    private void RefreshConfigurationWarnings()
    {
        // The version is bumped and the cancellation source replaced before anything else. The
        // earlier remote check is canceled, and even if it finishes anyway, its version no longer
        // matches, so its results are discarded.
        var refreshVersion = Interlocked.Increment(ref _configurationWarningsRefreshVersion);
        var previousCts = Interlocked.Exchange(ref _configurationWarningsRefreshCts, new CancellationTokenSource());
        previousCts?.Cancel();
        previousCts?.Dispose();

        var warnings = BuildConfigurationWarnings();
        // Local warnings replace the whole list; the remote check started below can only append to
        // it later.
        ConfigurationWarnings.Clear();
        foreach (var warning in warnings)
        {
            AddConfigurationWarning(warning);
        }

        ApplyConfigurationWarningIndicators();
        _ = RefreshRemoteConfigurationWarningsAsync(refreshVersion, _configurationWarningsRefreshCts!.Token);
    }

    private IReadOnlyList<ConfigurationWarningViewModel> BuildConfigurationWarnings()
    {
        // Entries marked for deletion are left out of the option and duplicate-filter checks, but
        // the pin check reads all entries, marked ones included.
        var activeEntries = ConfigurationEntries
            .Where(entry => !entry.IsMarkedForDeletion)
            .ToList();
        var warnings = new List<ConfigurationWarningViewModel>();

        var sourceTooltip = ConfigurationSourceWarningTooltip;
        if (!string.IsNullOrWhiteSpace(sourceTooltip))
        {
            warnings.Add(new ConfigurationWarningViewModel
            {
                Message = sourceTooltip,
                Severity = InfoBarSeverity.Error
            });
        }

        // The pin warning applies only in "Merge" write mode (exact match) with a device selected.
        // It is checked before the empty-list return, so it can appear even when every entry is
        // marked for deletion.
        if (SelectedDevice is not null &&
            string.Equals(SelectedConfigurationWriteMode, "Merge", StringComparison.Ordinal) &&
            IsPinConfigurationChanging())
        {
            var pinTarget = GetPinConfigurationWarningTarget();
            warnings.Add(new ConfigurationWarningViewModel
            {
                Message = UiLanguageService.Instance.Texts.ConfigurationWarningPinAffectsNetworkConnection,
                Severity = InfoBarSeverity.Error,
                Targets = pinTarget is null
                    ? Array.Empty<ConfigurationWarningTarget>()
                    : [new ConfigurationWarningTarget(pinTarget.Pid, pinTarget.Length)]
            });
        }

        if (activeEntries.Count == 0)
        {
            return warnings;
        }

        // Only the first 0x0012 entry is inspected. The warning appears when its value contains
        // option 37 and no active 0x00B9 entry exists; an 0x00B9 entry marked for deletion does
        // not count.
        var optionsEntry = activeEntries.FirstOrDefault(entry => entry.Pid == 0x0012);
        var hasAccessKeyEntry = activeEntries.Any(entry => entry.Pid == 0x00B9);
        if (optionsEntry is not null &&
            !hasAccessKeyEntry &&
            ContainsConfigurationOption(optionsEntry.Value, 37))
        {
            warnings.Add(new ConfigurationWarningViewModel
            {
                Message = UiLanguageService.Instance.Texts.ConfigurationWarningOption37RequiresAccessKey,
                Severity = InfoBarSeverity.Warning,
                Targets =
                [
                    new ConfigurationWarningTarget(optionsEntry.Pid, optionsEntry.Length)
                ]
            });
        }
        // Each call pairs a base filter name with its Ex variant, so duplicates are found across
        // the two within a family but never across different families.
        warnings.AddRange(BuildDuplicateFilterWarnings(activeEntries, ["Can1Filter", "Can1FilterEx"]));
        warnings.AddRange(BuildDuplicateFilterWarnings(activeEntries, ["Can2Filter", "Can2FilterEx"]));
        warnings.AddRange(BuildDuplicateFilterWarnings(activeEntries, ["Can3Filter", "Can3FilterEx"]));
        warnings.AddRange(BuildDuplicateFilterWarnings(activeEntries, ["D8Filter", "D8FilterEx"]));
        warnings.AddRange(BuildDuplicateFilterWarnings(activeEntries, ["JbusFilter", "JbusFilterEx"]));
        return warnings;
    }

    /// <summary>
    /// No pin entry means no change. A configuration that did not come from the selected device
    /// counts as a change as soon as it holds any pin entry. Otherwise a pin entry must be marked
    /// for deletion, missing on the device, or dirty.
    /// </summary>
    private bool IsPinConfigurationChanging()
    {
        var pinEntries = ConfigurationEntries
            .Where(entry => entry.Pid == 0x0005)
            .ToList();
        if (pinEntries.Count == 0)
        {
            return false;
        }

        if (!IsConfigurationFromSelectedDevice())
        {
            return true;
        }

        return pinEntries.Any(entry => entry.IsMarkedForDeletion || !entry.ExistsOnDevice || entry.IsDirty);
    }

    /// <summary>
    /// Uses the same rules as IsPinConfigurationChanging, so the target is the first pin entry that
    /// would trigger the warning; it returns null when none qualifies.
    /// </summary>
    private ConfigurationEntryViewModel? GetPinConfigurationWarningTarget()
    {
        var pinEntries = ConfigurationEntries
            .Where(entry => entry.Pid == 0x0005)
            .ToList();
        if (!IsConfigurationFromSelectedDevice())
        {
            return pinEntries.FirstOrDefault();
        }

        return pinEntries.FirstOrDefault(entry => entry.IsMarkedForDeletion || !entry.ExistsOnDevice || entry.IsDirty);
    }

    /// <summary>
    /// The configuration counts as the device's only when the source kind is exactly "Device", the
    /// identifier is not blank, and it matches the selected device's identifier ignoring case. A
    /// configuration read from another device therefore counts as foreign after the selection
    /// changes.
    /// </summary>
    private bool IsConfigurationFromSelectedDevice()
    {
        return SelectedDevice is not null &&
               string.Equals(ConfigurationSourceKind, "Device", StringComparison.Ordinal) &&
               !string.IsNullOrWhiteSpace(ConfigurationSourceIdentifier) &&
               string.Equals(
                   ConfigurationSourceIdentifier,
                   GetConfigurationSourceIdentifier(SelectedDevice),
                   StringComparison.OrdinalIgnoreCase);
    }

    private static IReadOnlyList<ConfigurationWarningViewModel> BuildDuplicateFilterWarnings(
        IReadOnlyList<ConfigurationEntryViewModel> activeEntries,
        IReadOnlyList<string> familyPrefixes)
    {
        // An entry is kept only if its editor is found, the editor name contains "Filter"
        // (case-sensitive) and its own name starts with one of the prefixes, ignoring case.
        // Entries that ParseDuplicateFilterEntry cannot parse come back null and are dropped by
        // OfType.
        var activeFilterEntries = activeEntries
            .Where(entry => ConfigurationDialogService.TryGetEditor(entry.EditorId, out var editor) && editor.Name.Contains("Filter", StringComparison.Ordinal) &&
                            familyPrefixes.Any(prefix => entry.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
            .Select(entry => ParseDuplicateFilterEntry(entry))
            .OfType<DuplicateFilterEntry>()
            .ToList();

        // Entries sharing the same PGN and mask form a group, and each group of two or more
        // produces one warning. Groups are ordered by their smallest SortOrder, then by PGN.
        return activeFilterEntries
            .GroupBy(entry => (entry.Pgn, entry.Mask))
            .Where(group => group.Count() > 1)
            .OrderBy(group => group.Min(entry => entry.SortOrder))
            .ThenBy(group => group.Key.Pgn)
            .Select(group =>
            {
                // The label is the first non-blank Family in the group. Otherwise it is "pgn,mask"
                // in invariant digits, for example "65262,255".
                var family = group.Select(entry => entry.Family).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))
                    ?? $"{group.Key.Pgn.ToString(CultureInfo.InvariantCulture)},{group.Key.Mask.ToString(CultureInfo.InvariantCulture)}";
                var locations = string.Join(", ", group.Select(entry => entry.EntryName));
                return new ConfigurationWarningViewModel
                {
                    Message = UiLanguageService.Instance.Texts.ConfigurationWarningDuplicateDefinition(family, locations),
                    Severity = InfoBarSeverity.Warning,
                    Targets = group.Select(entry => new ConfigurationWarningTarget(entry.Pid, entry.Length)).ToList()
                };
            })
            .ToList();
    }

    /// <summary>
    /// ConfigureAwait(true) resumes on the captured context before the warning list is touched.
    /// Results are discarded when both checks return nothing, when the token was canceled, or when
    /// a newer refresh has changed the version.
    /// </summary>
    private async Task RefreshRemoteConfigurationWarningsAsync(int refreshVersion, CancellationToken cancellationToken)
    {
        try
        {
            var dataAccessWarning = await BuildDataAccessConfigurationWarningAsync(cancellationToken).ConfigureAwait(true);
            // The AccessKey is then checked with the server; either check may add its warning.
            var accessKeyWarning = await BuildCurrentDataAccessWarningAsync(cancellationToken).ConfigureAwait(true);
            if (dataAccessWarning is null && accessKeyWarning is null || cancellationToken.IsCancellationRequested || refreshVersion != _configurationWarningsRefreshVersion)
            {
                return;
            }

            // OfType removes whichever result is null, so only real warnings are appended after
            // the local ones.
            foreach (var warning in new[] { dataAccessWarning, accessKeyWarning }.OfType<ConfigurationWarningViewModel>())
            {
                AddConfigurationWarning(warning);
            }

            ApplyConfigurationWarningIndicators();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Failures are only written to the debug log, so they are lost while DebugEnabled is
            // off, and the local warnings stay as they were.
            AppendDebug($"Configuration warning refresh failed: {ex.Message}");
        }
    }
}
