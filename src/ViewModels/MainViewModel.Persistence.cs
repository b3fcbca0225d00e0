/*
 * Keeps the main view model's remembered state on disk and builds its configuration warnings.
 * Remembered folders, the batch thread count, trusted server thumbprints and the chosen advanced
 * operation live in private fields. Each Remember method normalizes the new value, returns early
 * when it equals the stored one, and otherwise starts SaveAppStateAsync without awaiting it. That
 * save passes through a static lock and writes every field to a JSON state file under the user's
 * local application data. LoadStartupSettingsAsync reads that file back into the same fields at
 * startup and may then apply a separate settings JSON file. Warnings are kept errors-first by
 * AddConfigurationWarning, and ApplyConfigurationWarningIndicators marks the entries they target.
 */
using System.Globalization;
using System.Text.Json;
using System.Net.Http;
using System.Buffers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using TorveNia.Models;
using TorveNia.Services;

namespace TorveNia.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private static readonly TimeSpan DebugLogFlushDelay = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Static, so every instance shares one lock around the single state file; a count of 1 lets
    /// only one save write at a time.
    /// </summary>
    private static readonly SemaphoreSlim AppStateSaveLock = new(1, 1);

    /// <summary>
    /// Matches JSON property names regardless of letter case when advanced catalog data is
    /// deserialized with these options.
    /// </summary>
    private static readonly JsonSerializerOptions AdvancedCatalogJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Keeps the list ordered by priority: the new warning goes after every leading warning whose
    /// priority is at or below its own, so errors stay ahead and equal priorities keep arrival
    /// order.
    /// </summary>
    private void AddConfigurationWarning(ConfigurationWarningViewModel warning)
    {
        var warningPriority = GetConfigurationWarningPriority(warning);
        // Example: with [Error, Warning] and a new Error, TakeWhile counts the first item (0 <= 0)
        // and stops at the Warning (1 > 0), so the insert index is 1. Because TakeWhile stops at
        // the first higher item, the list must already be sorted for this to hold.
        var insertIndex = ConfigurationWarnings
            .TakeWhile(existingWarning => GetConfigurationWarningPriority(existingWarning) <= warningPriority)
            .Count();

        ConfigurationWarnings.Insert(insertIndex, warning);
    }

    /// <summary>
    /// Error maps to 0 and every other severity to 1; the lower number sorts first.
    /// </summary>
    private static int GetConfigurationWarningPriority(ConfigurationWarningViewModel warning)
        => warning.Severity == InfoBarSeverity.Error ? 0 : 1;

    /// <summary>
    /// Rebuilds every entry's indicator from the current warning list, so an entry whose warning
    /// has gone loses its mark.
    /// </summary>
    private void ApplyConfigurationWarningIndicators()
    {
        foreach (var entry in ConfigurationEntries)
        {
            entry.SetConfigurationWarning(null);
        }

        foreach (var warning in ConfigurationWarnings)
        {
            foreach (var target in warning.Targets)
            {
                // A target matches an entry by Pid together with Length; a target with no loaded
                // entry is skipped.
                var entry = ConfigurationEntries.FirstOrDefault(entry =>
                    entry.Pid == target.Pid &&
                    entry.Length == target.Length);
                // A non-blank ConfigurationWarningTooltip counts as already marked, so the entry
                // keeps the first warning applied; with errors first in the list, an error wins
                // over a later warning for the same entry.
                if (entry is null || !string.IsNullOrWhiteSpace(entry.ConfigurationWarningTooltip))
                {
                    continue;
                }

                entry.SetConfigurationWarning(warning);
            }
        }
    }

    /// <summary>
    /// Folds three data-access checks into a single aggregate warning, or returns null when none of
    /// them applies. Each check uses a loaded entry matching one of its candidate options; only
    /// when no entry is loaded does it read the first candidate from the device.
    /// </summary>
    private async Task<ConfigurationWarningViewModel?> BuildDataAccessConfigurationWarningAsync(
        CancellationToken cancellationToken)
    {
        // No data-access warning is built while an advanced operation is selected in the advanced
        // workspace.
        if (ViewMode == DetailViewMode.AdvancedWorkspace
            && SelectedAdvancedOperation is not null)
        {
            return null;
        }

        // Each spec pairs its candidate (Pid, Length) options with a message template and two
        // flags. RequireRemote changes the expected final byte to 1, and RequireNotDefault skips
        // values still at their default.
        var accessSpecs = new[]
        {
            new
            {
                Options = GetConfigurationOptionCandidates(ConfigurationWarningOptionName.DataAccess),
                Warning = TextCatalog.WarningDataAccess,
                RequireRemote = false,
                RequireNotDefault = false,
            },
            new
            {
                Options = GetConfigurationOptionCandidates(ConfigurationWarningOptionName.DataAccessRemote),
                Warning = TextCatalog.WarningDataAccessRemote,
                RequireRemote = true,
                RequireNotDefault = false,
            },
            new
            {
                Options = GetConfigurationOptionCandidates(
                    ConfigurationWarningOptionName.DataAccessCellularDefault),
                Warning = TextCatalog.WarningDataAccessCellular,
                RequireRemote = false,
                RequireNotDefault = true,
            },
        };

        var details = new List<string>();
        var targets = new List<ConfigurationWarningTarget>();
        foreach (var spec in accessSpecs)
        {
            var options = spec.Options;
            // A check with no candidates defined contributes nothing.
            if (options.Length == 0)
            {
                continue;
            }

            // Any candidate can be the loaded one, since the (Pid, Length) tuple of each entry is
            // looked up in the whole option set.
            var loadedEntry = ConfigurationEntries.FirstOrDefault(entry =>
                options.Contains(
                    (entry.Pid, entry.Length)));
            if (loadedEntry is not null)
            {
                if (!spec.RequireNotDefault || !loadedEntry.IsDefaultValue)
                {
                    // The expected final byte is 1 for the remote check; otherwise it is 0xFF for
                    // an entry of Length 2 and 0x44 for any other length.
                    var expectedUpperFlag = spec.RequireRemote
                        ? (byte)1
                        : loadedEntry.Length == 2
                            ? (byte)0xFF
                            : (byte)0x44;
                    // Only raw values of 52 or 2 bytes are compared, so any other size never
                    // raises this check. Example: a local entry of Length 2 with raw bytes 01 00
                    // ends in 0x00, not the expected 0xFF, so it is reported.
                    if ((loadedEntry.RawData.Length == 52
                            || loadedEntry.RawData.Length == 2)
                        && loadedEntry.RawData[^1] != expectedUpperFlag)
                    {
                        // The {Value} and {Name} placeholders are filled with ordinal replacement
                        // from the entry's displayed value and name.
                        details.Add(spec.Warning
                            .Replace("{Value}", loadedEntry.Value, StringComparison.Ordinal)
                            .Replace("{Name}", loadedEntry.Name, StringComparison.Ordinal));
                        targets.Add(new ConfigurationWarningTarget(loadedEntry.Pid, loadedEntry.Length));
                    }
                }

                // A loaded entry settles its check whether or not it was reported, so the device
                // is not read for it.
                continue;
            }

            byte[] rawValue;
            try
            {
                // Only the first candidate is read from the selected source.
                rawValue = await _workspaceService.ReadConfigurationEntryValueAsync(
                    SelectedDeviceSource,
                    options[0].Pid,
                    options[0].Length,
                    cancellationToken);
            }
            catch
            {
                // Any read failure, a cancelled read included, drops just this check instead of
                // failing the whole warning.
                continue;
            }

            var name = _workspaceService.GetConfigurationParameterName(options[0].Pid, options[0].Length);
            // For the not-default check, a value whose bytes other than the last are all 0xFF
            // counts as default. Example: FF FF 07 is skipped while FF 00 07 is reported. A
            // one-byte value leaves an empty range, which counts as default.
            if (spec.RequireNotDefault
                && rawValue.Length > 0
                && rawValue[..^1].All(value => value == 0xFF))
            {
                continue;
            }

            // Here the final byte is not compared, so every device value that reaches this point
            // is reported.
            details.Add(spec.Warning
                .Replace("{Value}", GetRawValueDisplayText(rawValue), StringComparison.Ordinal)
                .Replace("{Name}", name, StringComparison.Ordinal));
            targets.Add(new ConfigurationWarningTarget(options[0].Pid, options[0].Length));
        }

        if (details.Count == 0)
        {
            return null;
        }

        const string separator = "\n- ";
        // One detail starts after a blank line with no bullet; several get a "- " bullet each.
        // Example: details A and B give "\n\n- A\n- B", and the file-scope text receives "2" for
        // {Count}.
        var aggregatePrefix = details.Count == 1 ? "\n\n" : "\n\n- ";
        return new ConfigurationWarningViewModel(
            InfoBarSeverity.Warning,
            aggregatePrefix + string.Join(separator, details),
            targets,
            fileScopeMessage: TextCatalog.WarningDetailFileAggregate.Replace(
                "{Count}",
                details.Count.ToString(CultureInfo.InvariantCulture),
                StringComparison.Ordinal));
    }

    /// <summary>
    /// True when any comma-separated token parses to optionNumber; spaces are trimmed and empty
    /// tokens dropped. Example: "3, 0x10" with 16 matches on the second token.
    /// </summary>
    private static bool ContainsConfigurationOption(string value, uint optionNumber)
    {
        foreach (var token in value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            try
            {
                if (ParseFlexibleUInt(token) == optionNumber)
                {
                    return true;
                }
            }
            catch
            {
                // Ignore malformed option tokens and let the next candidate or fallback handle them.
            }
        }

        return false;
    }

    /// <summary>
    /// Reads only the first two comma-separated tokens; any further tokens are ignored. Returns
    /// false for fewer than two tokens, a malformed or empty token, or a number above int.MaxValue,
    /// which makes the checked cast throw. Example: "$1A,2,x" yields 26 and 2.
    /// </summary>
    private static bool TryParseLeadingConfigurationPair(
        string value,
        out int parameterId,
        out int parameterIndex)
    {
        parameterId = 0;
        parameterIndex = 0;
        var tokens = value.Split(',', StringSplitOptions.TrimEntries);
        if (tokens.Length < 2)
        {
            return false;
        }

        try
        {
            parameterId = checked((int)ParseFlexibleUInt(tokens[0]));
            parameterIndex = checked((int)ParseFlexibleUInt(tokens[1]));
            return true;
        }
        catch
        {
            return false;
        }
    }
    /// <summary>
    /// Devices with a non-default ConnectionKind are keyed by their normalized identifier; others
    /// are keyed by name.
    /// </summary>
    private static string GetConfigurationSourceIdentifier(DeviceSummary device)
        => device.ConnectionKind != default
            ? NormalizeConfigurationSourceIdentifier(device.Identifier)
            : device.Name;

    private static string GetConfigurationSourceName(DeviceSummary device)
        => device.ConnectionKind == ConnectionKind.RemoteServer
            ? device.Description
            : device.Name;

    /// <summary>
    /// Strips a leading "IMEI " in any letter case, then trims. Example: "imei 123 " gives "123".
    /// </summary>
    private static string NormalizeConfigurationSourceIdentifier(string value)
        => value.StartsWith("IMEI ", StringComparison.OrdinalIgnoreCase)
            ? value[5..].Trim()
            : value.Trim();

    /// <summary>
    /// Null for non-positive codes and for codes the service has no image URI for.
    /// </summary>
    public BitmapImage? CreateFamilyImageSource(int familyCode)
    {
        if (familyCode <= 0)
        {
            return null;
        }

        if (_workspaceService.TryGetFamilyImageUri(familyCode) is { } imageUri)
        {
            return new BitmapImage(imageUri);
        }

        return null;
    }

    /// <summary>
    /// Falls back to "Unknown" both for non-positive codes and for codes the service has no label
    /// for.
    /// </summary>
    public string GetFamilyLabel(int familyCode)
        => familyCode <= 0
            ? "Unknown"
            : _workspaceService.TryGetFamilyLabel(familyCode) ?? "Unknown";

    /// <summary>
    /// Copies each repository entry and adds a resume hint when the service reports pending
    /// firmware progress for the selected device under the key "repo:" plus the entry name. An
    /// empty list is returned as it is, not copied.
    /// </summary>
    private IReadOnlyList<RepositoryConfigurationInfo> DecorateRepositoryFirmwareEntries(
        IReadOnlyList<RepositoryConfigurationInfo> entries)
    {
        if (entries.Count == 0)
        {
            return entries;
        }

        return entries
            .Select(entry =>
            {
                var resumeInfo = _workspaceService.GetPendingFirmwareResumeInfo(
                    SelectedDevice,
                    $"repo:{entry.Name}");
                return new RepositoryConfigurationInfo
                {
                    Name = entry.Name,
                    Description = entry.Description,
                    DisplayName = entry.DisplayName,
                    ReleaseDate = entry.ReleaseDate,
                    VersionNumber = entry.VersionNumber,
                    HasResumeHint = resumeInfo is not null,
                    ResumeHintText = resumeInfo is null
                        ? string.Empty
                        : $"Upload will continue from {resumeInfo.Percent}%",
                };
            })
            .ToList();
    }

    /// <summary>
    /// Starts the local debug session when device debugging is on and the selected device is serial
    /// or USB, and stops it in every other case. After ConfigureAwait(false) the code may continue
    /// on a thread pool thread.
    /// </summary>
    private async Task RefreshLocalDebugSessionAsync()
    {
        try
        {
            if (DeviceDebugEnabled
                && SelectedDevice?.ConnectionKind is ConnectionKind.LocalSerial or ConnectionKind.LocalUsb)
            {
                await _workspaceService.StartLocalDebugSessionAsync(
                    SelectedDevice,
                    GetConnectionSettings(),
                    CancellationToken.None).ConfigureAwait(false);
                return;
            }

            await _workspaceService.StopLocalDebugSessionAsync(CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Errors are not rethrown; they go to the device debug log, using the exception's type
            // name when its message is blank.
            var message = string.IsNullOrWhiteSpace(exception.Message)
                ? exception.GetType().Name
                : exception.Message;
            EnqueueDeviceDebug($"Debug listener error: {message}");
        }
    }

    /// <summary>
    /// Accepts hex after a "$" or a "0x"/"0X" prefix, and otherwise invariant-culture decimal.
    /// Malformed or out-of-range text throws, and the callers here catch it. Example: "$FF", "0xff"
    /// and "255" all give 255.
    /// </summary>
    private static uint ParseFlexibleUInt(string value)
    {
        if (value.StartsWith('$'))
        {
            return Convert.ToUInt32(value[1..], 16);
        }

        if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            return Convert.ToUInt32(value[2..], 16);
        }

        return uint.Parse(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Adds ".xml" only when the name has no extension at all; "a.txt" is kept as it is.
    /// </summary>
    private static string EnsureXmlExtension(string fileName)
        => Path.GetExtension(fileName).Length > 0 ? fileName : $"{fileName}.xml";

    public string? GetLastSettingsDialogPath()
        => _lastSettingsDialogPath;

    public string? GetLastConfigurationFilePath()
        => _lastConfigurationFilePath;

    public string? GetLastDallasFilePath()
        => _lastDallasFilePath;
    public string? GetLastLocalFirmwareFilePath()
        => _lastLocalFirmwareFilePath;

    public string? GetLastApplicationLogFilePath()
        => _lastApplicationLogFilePath;

    public string? GetLastDeviceDebugFilePath()
        => _lastDeviceDebugFilePath;
    public string? GetLastBatchReportFilePath()
        => _lastBatchReportFilePath;

    public int GetBatchJobThreads()
        => _batchJobThreads;

    /// <summary>
    /// Clamps to 1..15 before comparing, so 0 becomes 1 and 40 becomes 15; an unchanged clamped
    /// value starts no save.
    /// </summary>
    public void RememberBatchJobThreads(int threads)
    {
        var normalized = Math.Clamp(threads, 1, 15);
        if (_batchJobThreads == normalized)
        {
            return;
        }

        _batchJobThreads = normalized;
        _ = SaveAppStateAsync();
    }

    /// <summary>
    /// Stores the folder, not the file, and compares ignoring case, so a path differing only in
    /// case starts no save. The save runs without being awaited; the lock in SaveAppStateAsync lets
    /// overlapping saves write one at a time.
    /// </summary>
    public void RememberSettingsDialogPath(string? path)
    {
        var normalized = NormalizeRememberedPath(path);
        if (string.Equals(_lastSettingsDialogPath, normalized, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _lastSettingsDialogPath = normalized;
        _ = SaveAppStateAsync();
    }

    /// <summary>
    /// A blank path normalizes to null, which clears a stored folder and saves if one was set.
    /// </summary>
    public void RememberDallasFilePath(string? path)
    {
        var normalized = NormalizeRememberedPath(path);
        if (string.Equals(_lastDallasFilePath, normalized, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _lastDallasFilePath = normalized;
        _ = SaveAppStateAsync();
    }

    public void RememberConfigurationFilePath(string? path)
    {
        var normalized = NormalizeRememberedPath(path);
        if (string.Equals(_lastConfigurationFilePath, normalized, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _lastConfigurationFilePath = normalized;
        _ = SaveAppStateAsync();
    }

    public void RememberLocalFirmwareFilePath(string? path)
    {
        var normalized = NormalizeRememberedPath(path);
        if (string.Equals(_lastLocalFirmwareFilePath, normalized, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _lastLocalFirmwareFilePath = normalized;
        _ = SaveAppStateAsync();
    }

    public void RememberApplicationLogFilePath(string? path)
    {
        var normalized = NormalizeRememberedPath(path);
        if (string.Equals(_lastApplicationLogFilePath, normalized, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _lastApplicationLogFilePath = normalized;
        _ = SaveAppStateAsync();
    }

    public void RememberDeviceDebugFilePath(string? path)
    {
        var normalized = NormalizeRememberedPath(path);
        if (string.Equals(_lastDeviceDebugFilePath, normalized, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _lastDeviceDebugFilePath = normalized;
        _ = SaveAppStateAsync();
    }
    public void RememberBatchReportFilePath(string? path)
    {
        var normalized = NormalizeRememberedPath(path);
        if (string.Equals(_lastBatchReportFilePath, normalized, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _lastBatchReportFilePath = normalized;
        _ = SaveAppStateAsync();
    }

    /// <summary>
    /// Does nothing for null or until startup loading has finished, so a selection changed while
    /// the stored state is still being applied is not saved. Names are trimmed and compared
    /// ordinally, so a change of case alone is saved.
    /// </summary>
    private void RememberSelectedAdvancedOperation(AdvancedOperationDefinition? operation)
    {
        if (!_canPersistAdvancedSelection || operation is null)
        {
            return;
        }

        var normalized = operation.Name.Trim();
        if (string.Equals(
                _lastSelectedAdvancedOperationName,
                normalized,
                StringComparison.Ordinal))
        {
            return;
        }

        _lastSelectedAdvancedOperationName = normalized;
        _ = SaveAppStateAsync();
    }

    /// <summary>
    /// Replaces each invalid file-name character with '_' and trims; falls back to "configuration"
    /// when nothing is left. Example: "a/b " gives "a_b".
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        var invalidChars = Path.GetInvalidFileNameChars();
        var sanitized = new string(value.Select(ch => invalidChars.Contains(ch) ? '_' : ch).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(sanitized) ? "configuration" : sanitized;
    }

    /// <summary>
    /// An existing directory is kept; any other path is reduced to its parent folder, whether or
    /// not that folder exists. Example: a file path "C:\logs\run.txt" gives "C:\logs", while a bare
    /// "run.txt" has no directory part and gives null.
    /// </summary>
    private static string? NormalizeRememberedPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        if (Directory.Exists(path))
        {
            return path;
        }

        var directory = Path.GetDirectoryName(path);
        return string.IsNullOrWhiteSpace(directory) ? null : directory;
    }

    /// <summary>
    /// Only trims; case-insensitive matching comes from the thumbprint dictionary's comparer.
    /// </summary>
    private static string NormalizeServerTrustKey(string? serverAddress)
        => string.IsNullOrWhiteSpace(serverAddress)
            ? string.Empty
            : serverAddress.Trim();

    /// <summary>
    /// Empty string when the address is blank or has no stored thumbprint.
    /// </summary>
    private string GetTrustedServerThumbprint(string? serverAddress)
    {
        var normalized = NormalizeServerTrustKey(serverAddress);
        return string.IsNullOrWhiteSpace(normalized)
            || !_trustedServerThumbprints.TryGetValue(normalized, out var thumbprint)
            ? string.Empty
            : thumbprint;
    }

    /// <summary>
    /// A blank thumbprint removes the address's entry; otherwise it is stored unless the same
    /// thumbprint, ignoring case, is already there. ServerTrustedThumbprint is raised only when the
    /// changed address is the current ServerAddress. This method changes only the in-memory map and
    /// starts no save.
    /// </summary>
    private void RememberTrustedServerThumbprint(string? serverAddress, string? thumbprint)
    {
        var normalized = NormalizeServerTrustKey(serverAddress);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(thumbprint))
        {
            if (_trustedServerThumbprints.Remove(normalized)
                && string.Equals(normalized, NormalizeServerTrustKey(ServerAddress), StringComparison.OrdinalIgnoreCase))
            {
                OnPropertyChanged(nameof(ServerTrustedThumbprint));
            }

            return;
        }

        if (_trustedServerThumbprints.TryGetValue(normalized, out var existing)
            && string.Equals(existing, thumbprint, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _trustedServerThumbprints[normalized] = thumbprint;
        if (string.Equals(normalized, NormalizeServerTrustKey(ServerAddress), StringComparison.OrdinalIgnoreCase))
        {
            OnPropertyChanged(nameof(ServerTrustedThumbprint));
        }
    }

    /// <summary>
    /// When no state file exists the state is null and every field takes its default: no remembered
    /// folders, 8 threads and an empty thumbprint map.
    /// </summary>
    private async Task LoadStartupSettingsAsync()
    {
        var appState = await TryReadAppStateAsync();
        _lastSettingsDialogPath = NormalizeRememberedPath(appState?.LastSettingsDialogPath);
        _lastConfigurationFilePath = NormalizeRememberedPath(appState?.LastConfigurationFilePath);
        _lastDallasFilePath = NormalizeRememberedPath(appState?.LastDallasFilePath);
        _lastLocalFirmwareFilePath = NormalizeRememberedPath(appState?.LastLocalFirmwareFilePath);
        _lastApplicationLogFilePath = NormalizeRememberedPath(appState?.LastApplicationLogFilePath);
        _lastDeviceDebugFilePath = NormalizeRememberedPath(appState?.LastDeviceDebugFilePath);
        _lastBatchReportFilePath = NormalizeRememberedPath(appState?.LastBatchReportFilePath);
        _lastSelectedAdvancedOperationName = string.IsNullOrWhiteSpace(appState?.SelectedAdvancedOperationName)
            ? null
            : appState.SelectedAdvancedOperationName.Trim();
        ApplyLastSelectedAdvancedOperation();
        _lastSeenApplicationVersion = string.IsNullOrWhiteSpace(appState?.LastSeenApplicationVersion)
            ? null
            : appState.LastSeenApplicationVersion.Trim();
        _batchJobThreads = Math.Clamp(appState?.BatchJobThreads ?? 8, 1, 15);
        // Pairs with a blank key or value are dropped and keys trimmed; two keys that become equal
        // after trimming, or that differ only in case, make the copy throw.
        _trustedServerThumbprints = appState?.TrustedServerThumbprints is { Count: > 0 } storedThumbprints
            ? new Dictionary<string, string>(
                storedThumbprints
                    .Where(pair => !string.IsNullOrWhiteSpace(pair.Key) && !string.IsNullOrWhiteSpace(pair.Value))
                    .ToDictionary(
                        pair => NormalizeServerTrustKey(pair.Key),
                        pair => pair.Value),
                StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Set once the state above is loaded: the setter saves the app state.
        EnableApplicationLogOnStartup = appState?.EnableApplicationLogOnStartup ?? false;
        // Turning the startup option on also switches debug logging on for this session.
        if (EnableApplicationLogOnStartup)
        {
            DebugEnabled = true;
        }

        // The stored language replaces the current one only when it is not blank.
        if (!string.IsNullOrWhiteSpace(appState?.SelectedLanguage))
        {
            SelectedLanguage = appState.SelectedLanguage;
        }

        // Every exit path sets _canPersistAdvancedSelection only after the stored selection and
        // any settings file have been applied.
        if (string.IsNullOrWhiteSpace(appState?.LastSettingsFilePath))
        {
            AppendDebug("No previously loaded settings file found. Using built-in defaults.");
            _canPersistAdvancedSelection = true;
            return;
        }

        if (!File.Exists(appState.LastSettingsFilePath))
        {
            AppendDebug($"Previous settings file is missing: {appState.LastSettingsFilePath}");
            _canPersistAdvancedSelection = true;
            return;
        }

        // Applying with persistAsCurrent saves the state again, now pointing at this file.
        await ApplySettingsFileAsync(appState.LastSettingsFilePath, persistAsCurrent: true);
        _canPersistAdvancedSelection = true;
        StatusText = UiLanguageService.Instance.Texts.RestoredLastSettingsFrom(Path.GetFileName(appState.LastSettingsFilePath));
    }

    /// <summary>
    /// Each property present in the file overwrites the current value; a null or missing property
    /// keeps it. A file containing the JSON literal null throws the InvalidOperationException
    /// below, and malformed JSON throws from the deserializer.
    /// </summary>
    private async Task ApplySettingsFileAsync(string filePath, bool persistAsCurrent)
    {
        var json = await File.ReadAllTextAsync(filePath);
        var settings = JsonSerializer.Deserialize<AppSettingsFile>(json)
                       ?? throw new InvalidOperationException("The selected file does not contain valid settings.");

        SelectedSourceMode = settings.SelectedSourceMode ?? SelectedSourceMode;
        SelectedDeviceFamily = settings.SelectedDeviceFamily ?? SelectedDeviceFamily;
        SelectedBaudRate = settings.SelectedBaudRate ?? SelectedBaudRate;
        SelectedUdpMode = settings.SelectedUdpMode ?? SelectedUdpMode;
        SelectedAppTheme = settings.SelectedAppTheme ?? SelectedAppTheme;
        ServerAddress = settings.ServerAddress ?? ServerAddress;
        ServerPort = settings.ServerPort ?? ServerPort;
        ServerConnectionType = settings.ServerConnectionType ?? ServerConnectionType;
        ServerUser = settings.ServerUser ?? ServerUser;
        ServerPassword = settings.ServerPassword ?? ServerPassword;
        RepositoryAddress = settings.RepositoryAddress ?? RepositoryAddress;
        RepositoryPort = settings.RepositoryPort ?? RepositoryPort;
        RepositoryUser = settings.RepositoryUser ?? RepositoryUser;
        RepositoryPassword = settings.RepositoryPassword ?? RepositoryPassword;
        PreferredLocalDevice = settings.PreferredLocalDevice ?? PreferredLocalDevice;
        // Recorded before the save so the written state refers to this settings file.
        _currentSettingsFilePath = filePath;
        if (persistAsCurrent)
        {
            await SaveAppStateAsync();
        }
        AppendDebug($"Settings imported from {filePath}");
    }

    private async Task SaveAppStateAsync()
    {
        // Saves started without awaiting would overlap and interleave their writes; one at a time.
        await AppStateSaveLock.WaitAsync();
        try
        {
            await WriteAppStateAsync();
        }
        finally
        {
            AppStateSaveLock.Release();
        }
    }

    /// <summary>
    /// Writes a snapshot of every remembered field as indented JSON, replacing the previous file;
    /// the directory is created first if it is missing.
    /// </summary>
    private async Task WriteAppStateAsync()
    {
        Directory.CreateDirectory(AppStateDirectoryPath);
        var state = new AppStateFile
        {
            LastSettingsFilePath = _currentSettingsFilePath,
            LastSettingsDialogPath = _lastSettingsDialogPath,
            LastConfigurationFilePath = _lastConfigurationFilePath,
            LastDallasFilePath = _lastDallasFilePath,
            LastLocalFirmwareFilePath = _lastLocalFirmwareFilePath,
            LastApplicationLogFilePath = _lastApplicationLogFilePath,
            LastDeviceDebugFilePath = _lastDeviceDebugFilePath,
            LastBatchReportFilePath = _lastBatchReportFilePath,
            LastSeenApplicationVersion = _lastSeenApplicationVersion,
            BatchJobThreads = _batchJobThreads,
            TrustedServerThumbprints = new Dictionary<string, string>(
                _trustedServerThumbprints,
                StringComparer.OrdinalIgnoreCase),
            SelectedLanguage = SelectedLanguage,
            SelectedAdvancedOperationName = _lastSelectedAdvancedOperationName,
            EnableApplicationLogOnStartup = EnableApplicationLogOnStartup,
        };
        var json = JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(AppStateFilePath, json);
    }

    /// <summary>
    /// Null when no state file exists; malformed JSON throws from the deserializer.
    /// </summary>
    private static async Task<AppStateFile?> TryReadAppStateAsync()
    {
        if (!File.Exists(AppStateFilePath))
        {
            return null;
        }

        var json = await File.ReadAllTextAsync(AppStateFilePath);
        return JsonSerializer.Deserialize<AppStateFile>(json);
    }

    /// <summary>
    /// Folder inside the current user's local application data.
    /// </summary>
    private static string AppStateDirectoryPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MelmetraManager");

    private static string AppStateFilePath => Path.Combine(AppStateDirectoryPath, "appstate.json");

    /// <summary>
    /// Pairs a configuration entry with the two numbers parsed from its value; the remaining
    /// properties expose the same data under other names, for example Pgn returns ParameterId and
    /// Mask returns ParameterIndex.
    /// </summary>
    private sealed record DuplicateFilterEntry(
        ConfigurationEntryViewModel Entry,
        int ParameterId,
        int ParameterIndex,
        string ResolvedName)
    {
        public int Pgn => ParameterId;
        public int Mask => ParameterIndex;
        public int SortOrder => Entry.PidSortOrder;
        public string? Family => ResolvedName;
        public string EntryName => Entry.Name;
        public ushort Pid => Entry.Pid;
        public ushort Length => Entry.Length;
    }

    /// <summary>
    /// A filter value starts "ParameterId,ParameterIndex,..."; a value that does not, or an unset
    /// filter (ParameterId 0), defines nothing.
    /// </summary>
    private static DuplicateFilterEntry? ParseDuplicateFilterEntry(ConfigurationEntryViewModel entry)
        => TryParseLeadingConfigurationPair(entry.Value, out var parameterId, out var parameterIndex) && parameterId > 0
            ? new DuplicateFilterEntry(entry, parameterId, parameterIndex, entry.InlineHint)
            : null;

    private sealed class AppSettingsFile
    {
        public string? SelectedSourceMode { get; init; }
        public string? SelectedDeviceFamily { get; init; }
        public string? SelectedBaudRate { get; init; }
        public string? SelectedUdpMode { get; init; }
        public string? SelectedAppTheme { get; init; }
        public string? ServerAddress { get; init; }
        public string? ServerPort { get; init; }
        public string? ServerConnectionType { get; init; }
        public string? ServerUser { get; init; }
        public string? ServerPassword { get; init; }
        public string? RepositoryAddress { get; init; }
        public string? RepositoryPort { get; init; }
        public string? RepositoryUser { get; init; }
        public string? RepositoryPassword { get; init; }
        public string? PreferredLocalDevice { get; init; }
    }

    private sealed class AppStateFile
    {
        public string? LastSettingsFilePath { get; init; }
        public string? LastSettingsDialogPath { get; init; }
        public string? LastConfigurationFilePath { get; init; }
        public string? LastDallasFilePath { get; init; }
        public string? LastLocalFirmwareFilePath { get; init; }
        public string? LastApplicationLogFilePath { get; init; }
        public string? LastDeviceDebugFilePath { get; init; }
        public string? LastBatchReportFilePath { get; init; }
        public string? LastSeenApplicationVersion { get; init; }
        public int? BatchJobThreads { get; init; }
        public Dictionary<string, string>? TrustedServerThumbprints { get; init; }
        public string? SelectedLanguage { get; init; }
        public string? SelectedAdvancedOperationName { get; init; }
        public bool EnableApplicationLogOnStartup { get; init; }
    }

    /// <summary>
    /// The result's other names; the values are the ones declared in MainViewModel.Types.cs.
    /// </summary>
    public readonly partial record struct ApplicationUpdateCheckResult
    {
        public bool IsSuccess => Success;
        public bool IsUpdateAvailable => UpdateAvailable;
        public string LatestVersion => AvailableVersion ?? string.Empty;
        /// <summary>
        /// Empty on failure; on success it is the localized update-available text with the version,
        /// or the check-finished text.
        /// </summary>
        public string StatusMessage => !Success
            ? string.Empty
            : UpdateAvailable
                ? UiLanguageService.Instance.Texts.ApplicationUpdateAvailableHeaderWithVersion(LatestVersion)
                : UiLanguageService.Instance.Texts.ApplicationUpdateCheckFinished;
    }

    /// <summary>
    /// Marks the check as running and sets the availability state to Checking; the text property is
    /// raised by hand because that state is a plain field.
    /// </summary>
    private void BeginApplicationVersionCheck()
    {
        IsApplicationVersionCheckRunning = true;
        _applicationVersionAvailabilityState = ApplicationVersionAvailabilityState.Checking;
        OnPropertyChanged(nameof(AvailableApplicationVersionText));
    }

    /// <summary>
    /// Forwards the line unchanged to the shared debug log, as the other Append…Debug methods here
    /// do.
    /// </summary>
    private void AppendApplicationVersionCheckDebug(string line)
    {
        AppendDebug(line);
    }

    /// <summary>
    /// Only clears the running flag; the availability state is left unchanged here.
    /// </summary>
    private void EndApplicationVersionCheck()
    {
        IsApplicationVersionCheckRunning = false;
    }

    /// <summary>
    /// Same pattern as the application version check, for the catalog state and its text.
    /// </summary>
    private void BeginCatalogVersionCheck()
    {
        IsCatalogVersionCheckRunning = true;
        _catalogVersionAvailabilityState = CatalogVersionAvailabilityState.Checking;
        OnPropertyChanged(nameof(AvailableCatalogVersionText));
    }

    private void AppendCatalogVersionCheckDebug(string line)
    {
        AppendDebug(line);
    }

    private void EndCatalogVersionCheck()
    {
        IsCatalogVersionCheckRunning = false;
    }

    /// <summary>
    /// Sets the running flag and localized status text and logs the start; EndCatalogUpdate only
    /// clears the flag.
    /// </summary>
    private void BeginCatalogUpdate()
    {
        IsCatalogUpdateRunning = true;
        StatusText = UiLanguageService.Instance.Texts.CatalogUpdating;
        AppendDebug("Starting catalog update from https://cdn.catalog.example/skautmanager/catalog");
    }

    private void AppendCatalogUpdateDebug(string line)
    {
        AppendDebug(line);
    }

    private void EndCatalogUpdate()
    {
        IsCatalogUpdateRunning = false;
    }

    private void AppendBackgroundDebug(string line)
    {
        AppendDebug(line);
    }
}
