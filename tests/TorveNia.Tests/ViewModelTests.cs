/*
 * Drives MainViewModel without a window through settings files, app state, catalog and application
 * updates, local and remote device reads and writes, batch jobs, logging, language switching and
 * advanced operations. The constructor copies the shipped Catalog folder into a temp folder and
 * adds one device family. It serves that folder through WebServicesStandIn and points the static
 * base URLs of CatalogUpdateService and ApplicationUpdateService at it. Devices and servers are
 * started inside each test. Dispose removes the installed catalog and the app state file and sets
 * the language back to EN, so every test starts from the bundled catalog in English.
 */
using System.Text;
using System.Text.Json;
using TorveNia.Models;
using TorveNia.Services;
using TorveNia.Stubs;
using TorveNia.ViewModels;
using TorveNia.Views;

namespace TorveNia.Tests;

/// <summary>
/// The view model's jobs as the screens start them, with no window (App.CurrentWindow is null),
/// against the stand-ins. ConfigurationEntryViewModel builds its brushes, which need WinRT, only
/// when a brush property is first read, so the configuration list is filled here as long as none is.
/// </summary>
public sealed class ViewModelTests : IDisposable
{
    /// <summary>
    /// Computed once for the class, after the module initializer has redirected local app data, so
    /// the path lies inside the temp folder.
    /// </summary>
    private static readonly string AppStatePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelmetraManager", "appstate.json");

    private readonly DirectoryInfo _files = Directory.CreateTempSubdirectory("torvenia-viewmodel");
    private readonly WebServicesStandIn _web;

    /// <summary>The web stand-in serves the shipped catalog with one more device family.</summary>
    public ViewModelTests()
    {
        // Working on a copy leaves the shipped files in the output folder untouched.
        var catalog = _files.CreateSubdirectory("catalog").FullName;
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Catalog")))
        {
            File.Copy(file, Path.Combine(catalog, Path.GetFileName(file)));
        }

        // Inserts a family with code 12 before the closing bracket of device.json. An installed
        // update can then be told apart from the bundled catalog by whether "Melmetra 12" is
        // listed.
        File.WriteAllText(Path.Combine(catalog, "device.json"), File.ReadAllText(Path.Combine(catalog, "device.json")).Replace("]", """, { "label": "Melmetra 12", "code": 12, "image": "" }]"""));
        _web = WebServicesStandIn.Start(catalog, "1.0.0");
        CatalogUpdateService.BaseUrl = _web.CatalogUrl;
        ApplicationUpdateService.BaseUrl = _web.ApplicationUrl;
    }

    public void Dispose()
    {
        _web.Dispose();
        // Without this, a catalog installed by one test would still be in use in the next.
        CatalogPackageService.ClearInstalledCatalog();
        if (File.Exists(AppStatePath))
        {
            File.Delete(AppStatePath);
        }

        // Tests that switch to PL would otherwise leave the singleton in that language.
        UiLanguageService.Instance.SetLanguage("EN");
        _files.Delete(recursive: true);
    }

    [Fact]
    public async Task SavesSettingsToAFileAndLoadsThemBack()
    {
        var path = Path.Combine(_files.FullName, "settings.json");
        var viewModel = new MainViewModel { ServerAddress = "127.0.0.1", ServerPort = "7000", RepositoryUser = "fleet" };

        // Saving and then changing two fields means the load must bring back both.
        await viewModel.SaveSettingsAsync(path);
        viewModel.ServerAddress = "127.0.0.2";
        viewModel.RepositoryUser = "other";
        await viewModel.LoadSettingsAsync(path);

        Assert.Equal("127.0.0.1", viewModel.ServerAddress);
        Assert.Equal("7000", viewModel.ServerPort);
        Assert.Equal("fleet", viewModel.RepositoryUser);

        // A file of another shape is refused with its reason and changes nothing.
        File.WriteAllText(path, """{"ServerPort":6000}""");
        // The file's ServerPort is a bare number, not in the expected shape. The status names its
        // JSON path and no field changes.
        await viewModel.LoadSettingsAsync(path);
        Assert.Contains("$.ServerPort", viewModel.StatusText);
        Assert.Equal("7000", viewModel.ServerPort);
    }

    [Fact]
    public async Task KeepsTheAppStateForTheNextStart()
    {
        using var server = RemoteServerStandIn.Start(tls: false);
        var settingsPath = Path.Combine(_files.FullName, "settings.json");
        // Connected fills in the server address, port and credentials from the given server.
        var first = Connected(server);
        first.SelectedLanguage = "PL";
        // Remembering a file path keeps its folder, which the asserts on third compare with
        // _files.FullName.
        first.RememberConfigurationFilePath(Path.Combine(_files.FullName, "fleet.xml"));
        // The two saves above are not awaited; this one runs after them and is awaited.
        await first.SaveSettingsAsync(settingsPath);
        // A thumbprint the user trusted earlier, as the trust prompt stores it.
        var state = JsonSerializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(AppStatePath))!;
        state["TrustedServerThumbprints"] = new Dictionary<string, string> { ["127.0.0.1"] = "AB12" };
        File.WriteAllText(AppStatePath, JsonSerializer.Serialize(state));

        // A second start must see the stored language and path, then add its own Dallas path
        // without losing them.
        var next = new MainViewModel();
        await next.InitializeAsync();
        next.RememberDallasFilePath(Path.Combine(_files.FullName, "keys.xml"));
        await next.SaveSettingsAsync(settingsPath);
        var third = new MainViewModel();
        await third.InitializeAsync();

        Assert.Equal("PL", third.SelectedLanguage);
        Assert.Equal(_files.FullName, third.GetLastConfigurationFilePath());
        Assert.Equal(_files.FullName, third.GetLastDallasFilePath());
        Assert.Equal("AB12", third.ServerTrustedThumbprint);
        Assert.Equal(server.Devices.Count, third.DeviceTree[1].Children.Count);
    }

    [Fact]
    public async Task InstallsACatalogUpdateThenClearsIt()
    {
        var viewModel = new MainViewModel();

        var check = await viewModel.CheckForCatalogUpdateAsync(CancellationToken.None);
        Assert.True(check.UpdateAvailable);
        await viewModel.InstallCatalogUpdateAsync();
        // After the install, the version shown is the served one, no update is pending and the
        // added family is listed.
        Assert.Equal(_web.CatalogVersion, viewModel.CurrentCatalogVersionText);
        Assert.False(viewModel.IsCatalogUpdateAvailable);
        Assert.Contains("Melmetra 12", viewModel.DeviceFamilies);

        // An install with a listed file missing is not used, for any of its files.
        File.Delete(Path.Combine(CatalogPackageService.ContentRootPath, "editors.json"));
        // Reloading finds the install incomplete and falls back, so the added family disappears.
        viewModel.ReloadCatalogRuntime();
        Assert.DoesNotContain("Melmetra 12", viewModel.DeviceFamilies);

        await viewModel.ClearInstalledCatalogAsync();
        // Clearing the install brings back the version of the bundled manifest.
        Assert.Equal(CatalogPackageService.TryReadBundledManifest()!.Version, viewModel.CurrentCatalogVersionText);
        Assert.DoesNotContain("Melmetra 12", viewModel.DeviceFamilies);
    }

    [Fact]
    public async Task OffersAnApplicationUpdateOnlyForAnotherVersion()
    {
        var viewModel = new MainViewModel();
        // ToString(3) cuts the running version to major.minor.build, the form the server reports,
        // so an equal version offers no update.
        _web.ApplicationVersion = new Version(ApplicationUpdateService.CurrentApplicationVersion()).ToString(3);
        Assert.False((await viewModel.CheckForApplicationUpdateAsync(CancellationToken.None)).UpdateAvailable);

        // Any other version, here 9.1.0, is offered and reported as AvailableVersion.
        _web.ApplicationVersion = "9.1.0";
        var newer = await viewModel.CheckForApplicationUpdateAsync(CancellationToken.None);

        Assert.True(newer.UpdateAvailable);
        Assert.Equal("9.1.0", newer.AvailableVersion);
    }

    [Fact]
    public async Task ReadsTheThreeListsOfALocalDeviceAndClearsItsBlackBox()
    {
        using var device = DeviceStandIn.Start();
        var viewModel = new MainViewModel();
        // Local starts with family 0 and firmware "Unknown"; the refresh reads the device and sets
        // the family to 6.
        await viewModel.SelectDeviceAsync(Local(device));

        await viewModel.RefreshAllLocalDataAsync();

        // Entries keep the device's order, and Options reads as the list 0,2.
        Assert.Equal(["Apn", "Pin", "ServerPort", "Options", "ReportingInterval"], viewModel.ConfigurationEntries.Select(entry => entry.Name));
        Assert.Equal("0,2", viewModel.ConfigurationEntries[3].Value);
        Assert.Equal("6.2.15", viewModel.FirmwareEntries.Single(entry => entry.Pid == 1).Version);
        Assert.Equal(6, viewModel.SelectedDevice!.FamilyCode);
        Assert.Equal(["Supply voltage", "GSM signal", "Temperature", "Odometer"], viewModel.ParameterEntries.Select(entry => entry.DisplayName));
        // Values are formatted per the catalog, for example 12.450 with three decimals, with V as
        // the hint of the first.
        Assert.Equal(["12.450", "21", "23.5", "1048576"], viewModel.ParameterEntries.Select(entry => entry.Value));
        Assert.Equal("V", viewModel.ParameterEntries[0].InlineHint);
        // Preparing a firmware clear yields the IMEI read from the device.
        Assert.True(viewModel.TryPrepareLocalFirmwareClear(out var imei, out _));
        Assert.Equal(device.Imei, imei);

        await viewModel.ClearBlackBoxAsync();
        // After clearing, the device holds no black box records.
        Assert.Equal(0, device.BlackBoxRecords);
    }

    [Fact]
    public async Task RefreshesTheWorkspaceOnTheUiThreadWhileALocalDeviceListens()
    {
        using var device = DeviceStandIn.Start();
        // The whole job runs on one thread that plays the UI thread, so any tree update raised
        // from elsewhere is caught.
        using var uiThread = new SingleThreadContext();
        var threads = new List<Thread>();
        await uiThread.Run(async () =>
        {
            // Nothing answers on port 9, so discovery fails quickly, while DeviceDebugEnabled has
            // the selected local device listening through the refresh.
            var viewModel = new MainViewModel { ServerAddress = "127.0.0.1", ServerPort = "9", DeviceDebugEnabled = true };
            await viewModel.SelectDeviceAsync(Local(device));
            // Records the thread of every change made to the tree during the refresh.
            viewModel.DeviceTree.CollectionChanged += (_, _) => threads.Add(Thread.CurrentThread);

            await viewModel.RefreshWorkspaceAsync();
        });

        // At least one change happened, and every one of them ran on the UI thread.
        Assert.NotEmpty(threads);
        Assert.All(threads, thread => Assert.Same(uiThread.Thread, thread));
    }

    [Fact]
    public async Task EditsExportsAndMergesTheConfigurationAtTheCatalogsRecordLengths()
    {
        using var device = DeviceStandIn.Start();
        var viewModel = new MainViewModel();
        await viewModel.SelectDeviceAsync(Local(device));
        await viewModel.ReadConfigurationAsync();

        // Apn is on the device at the catalog's length, so it is not offered again.
        var options = viewModel.GetConfigurationAddOptions();
        var apn = options.Single(option => option.Definition.Name == "Apn");
        Assert.False(apn.IsAvailable);
        Assert.False(viewModel.AddConfiguration(apn, "fleet"));
        Assert.Equal(UiLanguageService.Instance.Texts.AlreadyPresentInConfiguration("Apn"), viewModel.StatusText);
        // DistanceThreshold is not on the device, so it is added with value 500.
        Assert.True(viewModel.AddConfiguration(options.Single(option => option.Definition.Name == "DistanceThreshold"), "500"));
        viewModel.ConfigurationEntries.Single(entry => entry.Name == "Apn").Value = "fleet";
        var file = Path.Combine(_files.FullName, "fleet.xml");
        // A bare file name is written to the current folder.
        var currentDirectory = Environment.CurrentDirectory;
        Environment.CurrentDirectory = _files.FullName;
        await viewModel.ExportConfigurationAsync(Path.GetFileName(file));
        Environment.CurrentDirectory = currentDirectory;

        // Reading again drops the unsaved edits; the merge then brings the exported values back
        // from the file.
        await viewModel.ReadConfigurationAsync();
        viewModel.SetConfigurationImportMode("Merge");
        await viewModel.ImportConfigurationAsync(file);
        // Marks Options so that the write deletes it from the device.
        viewModel.ConfigurationEntries.Single(entry => entry.Name == "Options").ToggleDeletionMark();
        await viewModel.WriteConfigurationAsync();

        Assert.Equal(UiLanguageService.Instance.Texts.ConfigurationWrittenFor(device.PortPath, "Merge"), viewModel.StatusText);
        // Apn reaches the device at the catalog length of 32 bytes, padded with NULs; pid 18 is
        // gone and pid 33 is present after the write.
        Assert.Equal("fleet".PadRight(32, '\0'), Encoding.ASCII.GetString(device.Configuration.Single(record => record.Pid == 2).Payload));
        Assert.DoesNotContain(device.Configuration, record => record.Pid == 18);
        Assert.Contains(device.Configuration, record => record.Pid == 33);
    }

    [Fact]
    public async Task WritesInReplaceModeSoTheDeviceKeepsOnlyTheListAndItsPin()
    {
        using var device = DeviceStandIn.Start();
        var viewModel = new MainViewModel();
        await viewModel.SelectDeviceAsync(Local(device));
        // Empties the list, so ReportingInterval becomes its only entry.
        await viewModel.ClearConfigurationAsync();
        viewModel.AddConfiguration(viewModel.GetConfigurationAddOptions().Single(option => option.Definition.Name == "ReportingInterval"), "30");
        // Replace deletes the device records that are missing from the list.
        viewModel.SetConfigurationWriteMode("Replace");

        await viewModel.WriteConfigurationAsync();

        // What the device holds beyond the list is deleted, but for the protected PIN.
        Assert.Equal([(ushort)5, (ushort)32], device.Configuration.Select(record => record.Pid).Order());
        // 30 is stored as two bytes, low byte first.
        Assert.Equal([30, 0], device.Configuration.Single(record => record.Pid == 32).Payload);
    }

    [Fact]
    public async Task WritesTheConfigurationToTwoRemoteDevicesAsABatch()
    {
        using var server = RemoteServerStandIn.Start(tls: false);
        var viewModel = Connected(server);
        await viewModel.RefreshWorkspaceAsync();
        // The first two remote devices of the tree. The configuration is read from the first and
        // edited before the batch writes it to both.
        var items = viewModel.DeviceTree[1].Children.Take(2).Select(item => new BatchJobPanel.BatchJobItem(item.Device!)).ToList();
        await viewModel.SelectDeviceAsync(items[0].Device);
        await viewModel.ReadConfigurationAsync();
        viewModel.ConfigurationEntries.Single(entry => entry.Name == "ReportingInterval").Value = "120";

        // The no-op callback ignores progress; each item ends with a status of its own.
        await BatchJobPanel.RunItemsAsync(items, 1, viewModel.WriteConfigurationBatchItemAsync, _ => { }, CancellationToken.None);

        Assert.All(items, item => Assert.Equal(BatchJobPanel.BatchJobItemStatus.Success, item.Status));
        // Both devices now hold 120 as [120, 0].
        Assert.All(server.Devices.Take(2), field => Assert.Equal([120, 0], field.Configuration.Single(record => record.Pid == 32).Payload));
    }

    [Fact]
    public async Task ShowsTheReleaseNotesOnceAVersion()
    {
        var viewModel = new MainViewModel();
        // The running version has release notes with items until that version is marked seen.
        var notes = await viewModel.GetCurrentApplicationReleaseNotesAsync();
        Assert.Equal(viewModel.ApplicationVersionText, notes!.Value.Version);
        Assert.NotEmpty(notes.Value.Items);

        // The seen mark is stored, so a later instance gets null.
        await viewModel.MarkCurrentApplicationVersionAsSeenAsync();
        // No server answers on port 9: the next start's device read fails at once.
        var next = new MainViewModel { ServerAddress = "127.0.0.1", ServerPort = "9" };
        await next.InitializeAsync();

        Assert.Null(await next.GetCurrentApplicationReleaseNotesAsync());
    }

    [Fact]
    public async Task LogsTheJobsAndAtLevelTwoTheRemoteTrafficWithoutThePassword()
    {
        using var server = RemoteServerStandIn.Start(tls: false);
        var viewModel = Connected(server);
        // Level two is off for the first refresh and on for the second, so the login line appears
        // once while the refresh line appears twice.
        viewModel.DebugEnabled = true;
        viewModel.LogLevel2Enabled = false;
        await viewModel.RefreshWorkspaceAsync();
        viewModel.LogLevel2Enabled = true;
        await viewModel.RefreshWorkspaceAsync();
        // The log text is rebuilt 250 ms after the last line.
        await Task.Delay(750);

        var lines = viewModel.DebugLogText.Split(Environment.NewLine);
        Assert.Equal(2, lines.Count(line => line.EndsWith("Explorer refreshed from real serial ports and remote server discovery.", StringComparison.Ordinal)));
        Assert.Single(lines, line => line.EndsWith("REMOTE > login operator", StringComparison.Ordinal));
        // The login is logged by user name only.
        Assert.DoesNotContain(server.Password, viewModel.DebugLogText);
    }

    [Fact]
    public async Task UploadsExtensionFirmwareFromTheRepositoryToARemoteDevice()
    {
        using var server = RemoteServerStandIn.Start(tls: false);
        using var repository = RepositoryStandIn.Start();
        var viewModel = Connected(server);
        viewModel.RepositoryAddress = "127.0.0.1";
        viewModel.RepositoryPort = repository.Port.ToString();
        viewModel.RepositoryUser = RepositoryStandIn.User;
        viewModel.RepositoryPassword = RepositoryStandIn.Password;
        await viewModel.RefreshWorkspaceAsync();
        await viewModel.SelectDeviceAsync(viewModel.DeviceTree[1].Children[0].Device);
        // The operations come from the catalog for the selected device; FirmwarePid of the CAN
        // module is the key checked below.
        var canModule = viewModel.GetExtensionFirmwareOperations().Single(operation => operation.Name == "CAN module");

        var packages = await viewModel.GetExtensionRepositoryFirmwareEntriesAsync(canModule);
        // Uploads the first repository package listed for the module.
        await viewModel.UploadExtensionFirmwareFromRepositoryAsync(canModule, packages[0].Name, CancellationToken.None, null!);

        Assert.True(server.Devices[0].InstalledExtensions.ContainsKey(canModule.FirmwarePid));
    }

    /// <summary>
    /// The window reads a remote device's open tab by its header, Ui.TabConfiguration, which follows
    /// the language (MainWindow.ReadSelectedRemoteTabAsync, checked by uicheck).
    /// </summary>
    [Fact]
    public async Task SwitchesLanguageAndReadsARemoteDevicesConfigurationInIt()
    {
        using var server = RemoteServerStandIn.Start(tls: false);
        var viewModel = Connected(server);
        // Kept so that a change of language can be seen in this text and in PropertyChanged.
        var english = viewModel.ConfigurationWriteButtonText;
        var changed = new List<string?>();
        viewModel.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        viewModel.SelectedLanguage = "PL";
        Assert.NotEqual(english, viewModel.ConfigurationWriteButtonText);
        Assert.Contains(nameof(MainViewModel.ConfigurationWriteButtonText), changed);
        Assert.Equal("Konfiguracja", UiLanguageService.Instance.Texts.TabConfiguration);
        // The language's save of the app state, started without awaiting, runs before this one.
        await viewModel.SaveSettingsAsync(Path.Combine(_files.FullName, "settings.json"));
        // Reading works after the switch, and the status uses the Polish text.
        await viewModel.RefreshWorkspaceAsync();
        await viewModel.SelectDeviceAsync(viewModel.DeviceTree[1].Children[0].Device);
        await viewModel.ReadConfigurationAsync();

        Assert.Equal(UiLanguageService.Instance.Texts.ConfigurationLoadedFor(server.Devices[0].Imei), viewModel.StatusText);
        // The configuration read from the remote device has five records.
        Assert.Equal(5, viewModel.ConfigurationEntries.Count);
    }

    /// <summary>The background update needs firmware 6.2.0 on family 6 (shipped advanced.json).</summary>
    [Theory]
    [InlineData(6, 6002000u, true)]
    [InlineData(6, 6001999u, false)]
    [InlineData(5, 5009000u, false)]
    public async Task OffersAnAdvancedOperationByFamilyAndFirmware(int familyCode, uint version, bool available)
    {
        // No server answers here: the selection's background read fails at once and is skipped.
        var viewModel = new MainViewModel { ServerAddress = "127.0.0.1", ServerPort = "9" };
        // The operation is chosen before the device, so its availability is worked out when the
        // device is selected.
        viewModel.SelectedAdvancedOperation = viewModel.AdvancedOperations.Single(operation => operation.Name == "Firmware background update");
        await viewModel.SelectDeviceAsync(Remote(familyCode, version));

        // The three checks must agree: the operation can be used, a background upgrade is offered
        // and no warning tooltip is shown, or else all the opposite.
        Assert.Equal(available, viewModel.CanUseAdvancedSet);
        Assert.Equal(available, viewModel.IsFirmwareBackgroundUpgradeAvailable());
        Assert.Equal(available, string.IsNullOrEmpty(viewModel.AdvancedAvailabilityWarningTooltipText));
    }

    [Theory]
    [InlineData("1")]
    [InlineData("-1,0")]
    public async Task RefusesBadAdvancedInputBeforeSending(string input)
    {
        var viewModel = new MainViewModel();
        var outputs = viewModel.AdvancedOperations.Single(operation => operation.Name == "Digital outputs");

        // Both inputs are refused with FormatException before anything is sent; Remote points at
        // port 9, where nothing answers.
        await Assert.ThrowsAsync<FormatException>(() => viewModel.ExecuteAdvancedBatchSetAsync(Remote(6, 6010160), outputs, input, CancellationToken.None, null!));
    }

    private static MainViewModel Connected(RemoteServerStandIn server)
        => new() { ServerAddress = "127.0.0.1", ServerPort = server.Port.ToString(), ServerUser = server.User, ServerPassword = server.Password };

    /// <summary>
    /// The family and firmware start unknown, as for a port found before probing.
    /// </summary>
    private static DeviceSummary Local(DeviceStandIn device) => new()
    {
        DeviceId = device.PortPath,
        Name = device.PortPath,
        Description = "Local serial device",
        Identifier = "Probe on selection",
        FirmwareVersion = "Unknown",
        Endpoint = device.PortPath,
        LastSeen = string.Empty,
        Notes = string.Empty,
        ConnectionKind = ConnectionKind.LocalSerial,
        FamilyCode = 0
    };

    /// <summary>
    /// The firmware text is derived from the version number, so both describe the same release.
    /// </summary>
    private static DeviceSummary Remote(int familyCode, uint version) => new()
    {
        DeviceId = "356307042441021",
        Name = "356307042441021",
        Description = "Truck 12",
        Identifier = "IMEI 356307042441021",
        FirmwareVersion = DelphiCatalogService.FormatVersion(version),
        Endpoint = "tcp://127.0.0.1:9",
        LastSeen = string.Empty,
        Notes = string.Empty,
        ConnectionKind = ConnectionKind.RemoteServer,
        FamilyCode = familyCode,
        VersionNumber = version
    };

    /// <summary>A UI thread's context: continuations posted to it run on its one thread.</summary>
    private sealed class SingleThreadContext : SynchronizationContext, IDisposable
    {
        /// <summary>
        /// Posted callbacks with their state, taken off in order by the one thread.
        /// </summary>
        private readonly System.Collections.Concurrent.BlockingCollection<(SendOrPostCallback Callback, object? State)> _queue = [];

        public SingleThreadContext()
        {
            // The thread is a background thread, so it cannot keep the process alive.
            Thread = new Thread(() =>
            {
                // Setting the context on its own thread makes awaits inside callbacks resume
                // through this queue.
                SetSynchronizationContext(this);
                foreach (var (callback, state) in _queue.GetConsumingEnumerable())
                {
                    // Callbacks run one at a time until Dispose completes the queue.
                    callback(state);
                }
            }) { IsBackground = true };
            Thread.Start();
        }

        public Thread Thread { get; }

        public override void Post(SendOrPostCallback d, object? state) => _queue.Add((d, state));

        /// <summary>
        /// Runs the async action on the context's thread. The returned task completes when the
        /// action finishes, or faults with the action's exception.
        /// </summary>
        public Task Run(Func<Task> action)
        {
            var completion = new TaskCompletionSource();
            // The lambda becomes an async void SendOrPostCallback, so its outcome can only reach
            // the caller through the TaskCompletionSource.
            Post(async _ =>
            {
                try
                {
                    await action();
                    completion.SetResult();
                }
                catch (Exception exception)
                {
                    completion.SetException(exception);
                }
            }, null);
            return completion.Task;
        }

        /// <summary>
        /// CompleteAdding ends the consuming loop once the queue is drained, letting the thread
        /// finish.
        /// </summary>
        public void Dispose() => _queue.CompleteAdding();
    }
}
