/*
 * Filters and tracks the main window's device tree, and sets up the window itself.
 * ParseDeviceFilterCriteria splits a filter string into free text plus optional @fw/@firmware and
 * @family/@type conditions. BuildNode then uses MatchesFilter and GetFilterMatchHint to build a
 * sorted, pruned TreeViewNode tree, writing MatchHint and VisibleChildCount onto each item.
 * Selection is read from the multi-select or the single-select tree, chosen by
 * _isDeviceTreeMultiSelectEnabled, and UpdateSelectedDeviceSelectionState pushes the counts to the
 * view model and rebuilds the title. The remaining methods size, center, decorate and constrain
 * the native window, load probed asset files, react to view-model changes and open the
 * configuration editor overlay as an awaitable task.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using TorveNia.Models;
using TorveNia.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using WinRT.Interop;
namespace TorveNia
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Returns the selected devices from whichever tree is active. Group nodes, whose Device is
        /// null, are never returned, so selecting only groups gives an empty list.
        /// </summary>
        public IReadOnlyList<DeviceSummary> GetSelectedDevices()
        {
            // In multi-select mode, devices are identified by the pair (DeviceId, ConnectionKind).
            // The same id reached over two connection kinds therefore counts as two devices.
            if (_isDeviceTreeMultiSelectEnabled)
            {
                var selectedDeviceKeys = DeviceTreeViewMulti.SelectedNodes
                    .Select(node => node.Content)
                    .OfType<DeviceTreeItem>()
                    .Where(item => item.Device != null)
                    .Select(item => (item.Device!.DeviceId, item.Device.ConnectionKind))
                    .ToHashSet();

                // The tree is walked again rather than using SelectedNodes directly, so the result
                // follows tree order and not the order in which nodes were selected.
                var selectedDevices = new List<DeviceSummary>();
                CollectSelectedDevicesInTreeOrder(DeviceTreeViewMulti.RootNodes, selectedDeviceKeys, selectedDevices);
                return selectedDevices;
            }

            // SelectedItem can be the DeviceTreeItem itself or a TreeViewNode wrapping it, so both
            // shapes are matched. Anything else, including a null selection, yields an empty
            // array.
            return DeviceTreeViewSingle.SelectedItem switch
            {
                DeviceTreeItem treeItem when treeItem.Device != null => new[] { treeItem.Device },
                TreeViewNode node when node.Content is DeviceTreeItem treeItem && treeItem.Device != null => new[] { treeItem.Device },
                _ => Array.Empty<DeviceSummary>()
            };
        }

        public bool IsDeviceTreeMultiSelectEnabled => _isDeviceTreeMultiSelectEnabled;

        /// <summary>
        /// Depth-first pre-order walk that appends each node whose device key is in selectedKeys.
        /// If one device key appears under several nodes, it is added once per node, because the
        /// set only deduplicates the keys.
        /// </summary>
        private static void CollectSelectedDevicesInTreeOrder(
            IList<TreeViewNode> nodes,
            ISet<(string DeviceId, ConnectionKind ConnectionKind)> selectedKeys,
            ICollection<DeviceSummary> result)
        {
            foreach (var node in nodes)
            {
                if (node.Content is DeviceTreeItem { Device: { } device } &&
                    selectedKeys.Contains((device.DeviceId, device.ConnectionKind)))
                {
                    result.Add(device);
                }

                if (node.Children.Count > 0)
                {
                    CollectSelectedDevicesInTreeOrder(node.Children, selectedKeys, result);
                }
            }
        }

        /// <summary>
        /// Removes the given devices from the current selection, matching on (DeviceId,
        /// ConnectionKind), then refreshes the selection counts and the title.
        /// </summary>
        public void DeselectDevices(IEnumerable<DeviceSummary> devices)
        {
            var targets = devices.Select(d => (d.DeviceId, d.ConnectionKind)).ToHashSet();
            // With no targets, nothing changes, so the count and title refresh is skipped as well.
            if (targets.Count == 0) return;

            if (_isDeviceTreeMultiSelectEnabled)
            {
                // The matching nodes are copied with ToList before removal, because removing from
                // SelectedNodes while enumerating it would modify the collection during iteration.
                foreach (var node in DeviceTreeViewMulti.SelectedNodes.Where(n =>
                    n.Content is DeviceTreeItem { Device: { } d } && targets.Contains((d.DeviceId, d.ConnectionKind))).ToList())
                {
                    DeviceTreeViewMulti.SelectedNodes.Remove(node);
                }
            }
            else if (GetSelectedDevices().FirstOrDefault() is { } d && targets.Contains((d.DeviceId, d.ConnectionKind)))
            {
                // Single-select mode can hold at most one device, so the selection is cleared only
                // when that one device is among the targets.
                DeviceTreeViewSingle.SelectedNode = null;
            }

            UpdateSelectedDeviceSelectionState();
        }

        /// <summary>
        /// Recomputes the selection from the tree and reports two figures to the view model: the
        /// total selected, and how many of those use ConnectionKind.RemoteServer.
        /// </summary>
        private void UpdateSelectedDeviceSelectionState()
        {
            var selectedDevices = GetSelectedDevices();
            ViewModel.UpdateSelectedDeviceSelectionCounts(
                selectedDevices.Count,
                selectedDevices.Count(device => device.ConnectionKind == ConnectionKind.RemoteServer));
            UpdateWindowTitle();
        }

        /// <summary>
        /// An empty or whitespace device title falls back to BaseWindowTitle. Otherwise the device
        /// title is prefixed to a fixed suffix.
        /// </summary>
        private void UpdateWindowTitle()
        {
            var deviceTitle = GetSelectedDeviceTreeTitle();
            Title = string.IsNullOrWhiteSpace(deviceTitle) ? BaseWindowTitle : $"{deviceTitle} - MelmetraManager";
        }

        /// <summary>
        /// Builds the device part of the title. In multi-select mode it is the first selected
        /// item's Title, plus a count of the others; for three selected devices titled A, B, C it
        /// gives "A (+2)".
        /// </summary>
        private string? GetSelectedDeviceTreeTitle()
        {
            if (_isDeviceTreeMultiSelectEnabled)
            {
                var selectedItems = DeviceTreeViewMulti.SelectedNodes
                    .Select(node => node.Content)
                    .OfType<DeviceTreeItem>()
                    .Where(item => item.Device != null)
                    .ToList();
                if (selectedItems.Count == 0)
                {
                    return null;
                }

                var firstTitle = selectedItems[0].Title;
                return selectedItems.Count == 1 ? firstTitle : $"{firstTitle} (+{selectedItems.Count - 1})";
            }

            // Single-select mode starts from ViewModel.SelectedDevice rather than the tree
            // selection and looks up its node to get the display Title. If the device has no node
            // in the current tree, for example because it was filtered out, no title is returned.
            var selected = ViewModel.SelectedDevice;
            if (selected == null)
            {
                return null;
            }

            var selectedItem = FindNodeByDevice(DeviceTreeViewSingle.RootNodes, selected.DeviceId, selected.ConnectionKind)?.Content as DeviceTreeItem;
            return selectedItem?.Device == null ? null : selectedItem.Title;
        }
        /// <summary>
        /// Recursively converts a DeviceTreeItem into an expanded TreeViewNode. Returns null for a
        /// device item that fails an active filter and has no surviving children. As a side effect
        /// it writes MatchHint and VisibleChildCount onto the item.
        /// </summary>
        private static TreeViewNode? BuildNode(DeviceTreeItem item, DeviceFilterCriteria filter)
        {
            var hasFilter = filter.HasFilter;
            var isGroup = item.Device == null;
            // Group items get no hint and always count as matching. A group is therefore kept even
            // when all of its children were removed.
            var matchHint = isGroup ? string.Empty : GetFilterMatchHint(item, filter);
            // A non-empty hint already implies a match, so MatchesFilter is only reached when no
            // hint was found, such as a text match on Subtitle alone.
            var matches = isGroup || !string.IsNullOrWhiteSpace(matchHint) || MatchesFilter(item, filter);
            item.MatchHint = matchHint;
            var node = new TreeViewNode
            {
                Content = item,
                IsExpanded = true
            };

            // Children are ordered case-insensitively by device Description, or by Title when
            // there is no device, with Title as the tiebreaker.
            foreach (var child in item.Children.OrderBy(child => child.Device?.Description ?? child.Title, StringComparer.OrdinalIgnoreCase).ThenBy(child => child.Title, StringComparer.OrdinalIgnoreCase))
            {
                var childNode = BuildNode(child, filter);
                if (childNode != null)
                {
                    node.Children.Add(childNode);
                }
            }

            // Only groups report a visible child count. It counts direct child nodes that survived
            // filtering, not their descendants.
            item.VisibleChildCount = isGroup ? node.Children.Count : 0;
            // A device item that fails the filter is still kept when one of its children matched,
            // so the path to that match stays visible.
            if (hasFilter && !isGroup && !matches && node.Children.Count == 0)
            {
                return null;
            }

            return node;
        }

        /// <summary>
        /// Device attribute conditions must hold before the text is considered. The text must then
        /// appear, ignoring case, in at least one of the listed fields. The whole joined text is
        /// searched as one substring, so "red van" matches only where those words sit side by side.
        /// </summary>
        private static bool MatchesFilter(DeviceTreeItem item, DeviceFilterCriteria filter)
        {
            if (!filter.HasFilter)
            {
                return true;
            }

            if (item.Device != null && !MatchesDeviceAttributes(item.Device, filter))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(filter.Text))
            {
                return true;
            }

            return new[]
            {
                item.Title,
                item.Subtitle,
                item.Device?.Description,
                item.Device?.DeviceId,
                item.Device?.Identifier,
                item.Device?.Name,
                item.Device?.SerialNumber,
                item.Device?.CompanyName,
                item.Device?.VehicleBrand,
                item.Device?.VehicleModel,
                item.Device?.VehicleRegistrationNumber
            }.Any(value => !string.IsNullOrWhiteSpace(value) && value.Contains(filter.Text, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns a short label naming which kind of field matched, or an empty string when
        /// nothing matched. Only the first category that matches is reported, in the order below.
        /// </summary>
        private static string GetFilterMatchHint(DeviceTreeItem item, DeviceFilterCriteria filter)
        {
            if (!filter.HasFilter || item.Device == null)
            {
                return string.Empty;
            }

            if (!MatchesDeviceAttributes(item.Device, filter))
            {
                return string.Empty;
            }

            // When there is no free text, the attribute condition itself is the reason for the
            // match. Firmware is checked first, so a filter with both conditions yields "FW".
            if (filter.Firmware != null && string.IsNullOrWhiteSpace(filter.Text))
            {
                return "FW";
            }

            if (filter.FamilyCode.HasValue && string.IsNullOrWhiteSpace(filter.Text))
            {
                return "Family";
            }

            // An attribute-free filter with no text is impossible when HasFilter is true only for
            // text or attributes. This branch simply returns no hint in that case.
            if (string.IsNullOrWhiteSpace(filter.Text))
            {
                return string.Empty;
            }

            // From here on, the text is looked up per field group in a fixed priority order.
            // Subtitle is not checked here, unlike in MatchesFilter.
            if (MatchesAny(filter.Text, item.Title, item.Device.Description, item.Device.Name))
            {
                return "Name";
            }

            if (MatchesAny(filter.Text, item.Device.DeviceId, item.Device.Identifier))
            {
                return "IMEI";
            }

            if (MatchesAny(filter.Text, item.Device.SerialNumber))
            {
                return "SN";
            }

            if (MatchesAny(filter.Text, item.Device.CompanyName))
            {
                return "Company";
            }

            if (MatchesAny(filter.Text, item.Device.VehicleBrand))
            {
                return "Brand";
            }

            if (MatchesAny(filter.Text, item.Device.VehicleModel))
            {
                return "Model";
            }

            if (MatchesAny(filter.Text, item.Device.VehicleRegistrationNumber))
            {
                return "VRN";
            }

            return string.Empty;
        }

        /// <summary>
        /// True when any non-blank value contains filterText, ignoring case. With no values, or
        /// only blank ones, it returns false.
        /// </summary>
        private static bool MatchesAny(string filterText, params string?[] values)
        {
            return values.Any(value => !string.IsNullOrWhiteSpace(value) && value.Contains(filterText, StringComparison.OrdinalIgnoreCase));
        }

        private static DeviceFilterCriteria ParseDeviceFilterCriteria(string filterText)
        {
            if (string.IsNullOrWhiteSpace(filterText))
            {
                return DeviceFilterCriteria.Empty;
            }

            var textTokens = new List<string>();
            FirmwareFilterCondition? firmware = null;
            int? familyCode = null;
            foreach (var token in filterText.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (!token.StartsWith('@'))
                {
                    textTokens.Add(token);
                    continue;
                }

                if (TryParseDeviceFilterAttribute(token, out var parsedFirmware, out var parsedFamilyCode, out var isKnownAttribute))
                {
                    // A later token of the same kind overrides an earlier one. A token that sets
                    // only the family code leaves any firmware condition already parsed unchanged.
                    firmware = parsedFirmware ?? firmware;
                    familyCode = parsedFamilyCode ?? familyCode;
                }
                else if (!isKnownAttribute)
                {
                    textTokens.Add(token);
                }
            }

            return new DeviceFilterCriteria(
                string.Join(' ', textTokens),
                firmware,
                familyCode);
        }

        /// <summary>
        /// Parses one '@' token. isKnownAttribute tells the caller whether to drop the token when
        /// it yields no condition. Both a bare "@" and a known attribute with a missing or invalid
        /// value count as known but return false.
        /// </summary>
        private static bool TryParseDeviceFilterAttribute(string token, out FirmwareFilterCondition? firmware, out int? familyCode, out bool isKnownAttribute)
        {
            firmware = null;
            familyCode = null;
            isKnownAttribute = false;
            var expression = token[1..];
            if (string.IsNullOrWhiteSpace(expression))
            {
                isKnownAttribute = true;
                return false;
            }

            // The attribute name ends at the first '<', '>' or '='. For "@FW>=12", attribute is
            // "fw" after lowercasing and conditionText is ">=12".
            var operatorIndex = expression.IndexOfAny(new[] { '<', '>', '=' });
            var attribute = (operatorIndex >= 0 ? expression[..operatorIndex] : expression).ToLowerInvariant();
            if (!IsKnownDeviceFilterAttribute(attribute))
            {
                // An unknown name is still treated as known when it is a prefix of an attribute
                // name, so "@fi" is swallowed while the user is typing.
                isKnownAttribute = IsPartialDeviceFilterAttribute(attribute);
                return false;
            }

            isKnownAttribute = true;
            if (operatorIndex < 0)
            {
                return false;
            }

            var conditionText = expression[operatorIndex..];
            // Only "<=" and ">=" are two characters long. Any other text starting with an operator
            // takes just its first character, so "=>5" gives operator "=" and value ">5", which
            // then fails to parse.
            var operatorLength = conditionText.StartsWith("<=", StringComparison.Ordinal) || conditionText.StartsWith(">=", StringComparison.Ordinal) ? 2 : 1;
            var comparisonOperator = conditionText[..operatorLength];
            var valueText = conditionText[operatorLength..];
            if (string.IsNullOrWhiteSpace(valueText))
            {
                return false;
            }

            // Family or type accepts only "=" with an invariant-culture integer. A sign is allowed
            // by NumberStyles.Integer, so "@type=-1" parses.
            if (attribute is "family" or "type")
            {
                if (comparisonOperator != "=" || !int.TryParse(valueText, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsedFamilyCode))
                {
                    return false;
                }

                familyCode = parsedFamilyCode;
                return true;
            }

            // Firmware values must parse as an unsigned integer, so negative values fail and the
            // token is dropped.
            if (!uint.TryParse(valueText, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var version))
            {
                return false;
            }

            firmware = new FirmwareFilterCondition(comparisonOperator, version);
            return true;
        }

        private static bool IsKnownDeviceFilterAttribute(string value)
        {
            return value is "fw" or "firmware" or "family" or "type";
        }

        private static bool IsPartialDeviceFilterAttribute(string value)
        {
            return value.Length > 0 && ("fw".StartsWith(value, StringComparison.OrdinalIgnoreCase) ||
                "firmware".StartsWith(value, StringComparison.OrdinalIgnoreCase) ||
                "family".StartsWith(value, StringComparison.OrdinalIgnoreCase) ||
                "type".StartsWith(value, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Each condition that is present must hold. A filter with neither condition accepts every
        /// device.
        /// </summary>
        private static bool MatchesDeviceAttributes(DeviceSummary device, DeviceFilterCriteria filter)
        {
            if (filter.FamilyCode is { } familyCode && device.FamilyCode != familyCode)
            {
                return false;
            }

            // Firmware is compared against VersionNumber modulo 1000, so a VersionNumber of 12345
            // is compared as 345.
            if (filter.Firmware is { } firmware &&
                !MatchesFirmwareVersion(device.VersionNumber % 1000, firmware))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Compares the firmware number with the condition's value using its operator. Any operator
        /// string outside the five listed ones matches everything.
        /// </summary>
        private static bool MatchesFirmwareVersion(uint firmwareVersion, FirmwareFilterCondition condition)
        {
            return condition.Operator switch
            {
                "<" => firmwareVersion < condition.Value,
                "<=" => firmwareVersion <= condition.Value,
                "=" => firmwareVersion == condition.Value,
                ">" => firmwareVersion > condition.Value,
                ">=" => firmwareVersion >= condition.Value,
                _ => true
            };
        }

        /// <summary>
        /// Depth-first pre-order search returning the first node whose device has the same ordinal
        /// DeviceId and the same ConnectionKind, or null when none does.
        /// </summary>
        private static TreeViewNode? FindNodeByDevice(IList<TreeViewNode> nodes, string deviceId, ConnectionKind connectionKind)
        {
            foreach (var node in nodes)
            {
                if (node.Content is DeviceTreeItem { Device: { } device } &&
                    string.Equals(device.DeviceId, deviceId, StringComparison.Ordinal) &&
                    device.ConnectionKind == connectionKind)
                {
                    return node;
                }

                var match = FindNodeByDevice(node.Children, deviceId, connectionKind);
                if (match != null)
                {
                    return match;
                }
            }

            return null;
        }

        /// <summary>
        /// Centers the window in the work area of its display, falling back to the primary display.
        /// Width is capped by DefaultWindowWidth and height by 600; a 1040-pixel-high work area
        /// gives a top offset of 220.
        /// </summary>
        private void SetInitialWindowBounds()
        {
            var hwnd = WindowNative.GetWindowHandle(this);
            var windowId = Win32Interop.GetWindowIdFromWindow(hwnd);
            var appWindow = AppWindow.GetFromWindowId(windowId);
            var displayArea = DisplayArea.GetFromWindowId(windowId, DisplayAreaFallback.Primary);
            var workArea = displayArea.WorkArea;

            var windowSize = appWindow.Size;
            // A window with no positive size yet is left untouched.
            if (windowSize.Height <= 0 || windowSize.Width <= 0)
            {
                return;
            }

            var width = Math.Min(workArea.Width, DefaultWindowWidth);
            var height = Math.Min(workArea.Height, 600);
            var x = workArea.X + Math.Max(0, (workArea.Width - width) / 2);
            var y = workArea.Y + Math.Max(0, (workArea.Height - height) / 2);

            appWindow.MoveAndResize(new Windows.Graphics.RectInt32(x, y, width, height));
        }

        /// <summary>
        /// Sets fixed opaque colors for the caption buttons. Inactive states reuse the normal
        /// background and foreground. Nothing happens when the AppWindow has no TitleBar.
        /// </summary>
        private void ApplyCustomTitleBarButtonColors()
        {
            var hwnd = WindowNative.GetWindowHandle(this);
            var windowId = Win32Interop.GetWindowIdFromWindow(hwnd);
            var appWindow = AppWindow.GetFromWindowId(windowId);
            var titleBar = appWindow.TitleBar;
            if (titleBar == null)
            {
                return;
            }

            var buttonBackground = Windows.UI.Color.FromArgb(0xFF, 0x30, 0x6F, 0xB0);
            var buttonHoverBackground = Windows.UI.Color.FromArgb(0xFF, 0x42, 0x87, 0xCC);
            var buttonPressedBackground = Windows.UI.Color.FromArgb(0xFF, 0x24, 0x5C, 0x96);
            var buttonForeground = Windows.UI.Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF);

            titleBar.ButtonBackgroundColor = buttonBackground;
            titleBar.ButtonInactiveBackgroundColor = buttonBackground;
            titleBar.ButtonHoverBackgroundColor = buttonHoverBackground;
            titleBar.ButtonPressedBackgroundColor = buttonPressedBackground;
            titleBar.ButtonForegroundColor = buttonForeground;
            titleBar.ButtonInactiveForegroundColor = buttonForeground;
            titleBar.ButtonHoverForegroundColor = buttonForeground;
            titleBar.ButtonPressedForegroundColor = buttonForeground;
        }

        private void ApplyWindowIcon()
        {
            var hwnd = WindowNative.GetWindowHandle(this);
            var windowId = Win32Interop.GetWindowIdFromWindow(hwnd);
            var appWindow = AppWindow.GetFromWindowId(windowId);
            // The icon is set only when the file was found in one of the probed asset locations.
            var iconPath = FindAssetPath("s-icon.ico");
            if (!string.IsNullOrWhiteSpace(iconPath))
            {
                appWindow.SetIcon(iconPath);
            }
        }

        /// <summary>
        /// Hides the header logo when its file cannot be found, so no empty image area is left.
        /// Otherwise it loads the image from the absolute file path.
        /// </summary>
        private void LoadHeaderLogo()
        {
            if (HeaderLogoImage == null)
            {
                return;
            }

            var logoPath = FindAssetPath("ixmebex.png");
            if (string.IsNullOrWhiteSpace(logoPath))
            {
                HeaderLogoImage.Visibility = Visibility.Collapsed;
                return;
            }

            HeaderLogoImage.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(logoPath));
            HeaderLogoImage.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Probes, in order: the Assets folder under the base and current directories, then under
        /// each of their ancestors, then a nested source-tree Assets path under each ancestor. The
        /// first existing file wins, and null is returned when none exists.
        /// </summary>
        private static string? FindAssetPath(string fileName)
        {
            var candidates = new List<string>
            {
                Path.Combine(AppContext.BaseDirectory, "Assets", fileName),
                Path.Combine(Environment.CurrentDirectory, "Assets", fileName)
            };

            candidates.AddRange(EnumerateParentDirectories(AppContext.BaseDirectory)
                .Select(path => Path.Combine(path, "Assets", fileName)));
            candidates.AddRange(EnumerateParentDirectories(Environment.CurrentDirectory)
                .Select(path => Path.Combine(path, "Assets", fileName)));
            candidates.AddRange(EnumerateParentDirectories(AppContext.BaseDirectory)
                .Select(path => Path.Combine(path, "Melmetra-5N", "WinUI", "TorveNia", "Assets", fileName)));
            candidates.AddRange(EnumerateParentDirectories(Environment.CurrentDirectory)
                .Select(path => Path.Combine(path, "Melmetra-5N", "WinUI", "TorveNia", "Assets", fileName)));

            // Distinct keeps the first occurrence and ignores case. This matters because
            // EnumerateParentDirectories also yields the start directory, which repeats the first
            // two candidates.
            return candidates
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(File.Exists);
        }

        /// <summary>
        /// Lazily yields the full path of startPath and then each parent up to the root. A blank
        /// path yields nothing.
        /// </summary>
        private static IEnumerable<string> EnumerateParentDirectories(string startPath)
        {
            if (string.IsNullOrWhiteSpace(startPath))
            {
                yield break;
            }

            var directory = new DirectoryInfo(startPath);
            while (directory != null)
            {
                yield return directory.FullName;
                directory = directory.Parent;
            }
        }

        /// <summary>
        /// Installs WindowSubclassProc on the native window with subclass id 1 and no reference
        /// data; the result is ignored. Native code holds only a function pointer, so the delegate
        /// stored in _windowSubclassProc must stay referenced while the subclass is installed.
        /// </summary>
        private void ApplyMinimumWindowSize()
        {
            _ = SetWindowSubclass(WindowNative.GetWindowHandle(this), _windowSubclassProc, (UIntPtr)1, UIntPtr.Zero);
        }

        private IntPtr WindowSubclassProc(
            IntPtr hwnd,
            uint msg,
            UIntPtr wParam,
            IntPtr lParam,
            UIntPtr uIdSubclass,
            UIntPtr dwRefData)
        {
            // Only the minimum-size query is changed. Every message, including this one, is still
            // passed on to DefSubclassProc.
            if (msg == WmGetMinMaxInfo)
            {
                var minMaxInfo = Marshal.PtrToStructure<MINMAXINFO>(lParam);
                var dpi = GetDpiForWindow(hwnd);
                // If GetDpiForWindow returns 0, DpiDefault is used so the minimum size is not
                // scaled to zero.
                if (dpi == 0)
                {
                    dpi = DpiDefault;
                }

                minMaxInfo.ptMinTrackSize.x = ScaleForDpi(MinWindowWidth, dpi);
                minMaxInfo.ptMinTrackSize.y = ScaleForDpi(600, dpi);
                // The modified structure is written back into the caller's buffer, which is how
                // the new minimum track size reaches the system.
                Marshal.StructureToPtr(minMaxInfo, lParam, fDeleteOld: false);
            }

            return DefSubclassProc(hwnd, msg, wParam, lParam);
        }

        /// <summary>
        /// Scales a size by dpi relative to DpiDefault. At 1.5 times DpiDefault, 600 becomes 900.
        /// The int-by-uint product is computed as long, and Math.Round rounds ties to even.
        /// </summary>
        private static int ScaleForDpi(int value, uint dpi)
        {
            return (int)Math.Round(value * dpi / (double)DpiDefault);
        }

        /// <summary>
        /// Each watched property triggers its own refresh, so a single event is checked against all
        /// three names independently.
        /// </summary>
        private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ViewModels.MainViewModel.SelectedAppTheme))
            {
                ApplyRequestedTheme();
            }
            if (e.PropertyName == nameof(ViewModels.MainViewModel.Progress))
            {
                UpdateProgressBarVisibility();
            }
            if (e.PropertyName == nameof(ViewModels.MainViewModel.DeviceTreeRevision))
            {
                BuildDeviceTree();
            }
        }

        private void ApplyRequestedTheme()
        {
            // The theme is applied to the root element of the window content, so nothing happens
            // until that content is a FrameworkElement.
            if (Content is not FrameworkElement root)
            {
                return;
            }
            // Any string other than "Light" or "Dark" maps to ElementTheme.Default.
            root.RequestedTheme = ViewModel.SelectedAppTheme switch
            {
                "Light" => ElementTheme.Light,
                "Dark" => ElementTheme.Dark,
                _ => ElementTheme.Default
            };
            ViewModel.RefreshConfigurationEntryThemeState();
        }

        /// <summary>
        /// The progress bar shows only while Progress is above zero and the operation banner is not
        /// visible. A missing banner host counts as not visible.
        /// </summary>
        private void UpdateProgressBarVisibility()
        {
            if (ProgressIndicator == null)
            {
                return;
            }

            var isBannerVisible = OperationBannerHost?.Visibility == Visibility.Visible;
            ProgressIndicator.Visibility = !isBannerVisible && ViewModel.Progress > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Builds a comparable snapshot of local connections: the serial port names joined by '|',
        /// then a USB availability flag. Ports COM3 and COM5 with USB present give
        /// "COM3|COM5||USB:1". The wait for USB availability cannot be cancelled.
        /// </summary>
        private static async Task<string> GetLocalDeviceSignatureAsync()
        {
            var portSignature = string.Join('|', MelmetraSerialClient.GetPortNames());
            var usbAvailable = await MelmetraUsbHidClient.IsDeviceAvailableAsync(CancellationToken.None);
            return $"{portSignature}||USB:{(usbAvailable ? "1" : "0")}";
        }

        /// <summary>
        /// Opens the configuration editor in an overlay and returns a task for the chosen value.
        /// While another overlay is busy, or the hosts are absent, it returns null at once without
        /// showing anything.
        /// </summary>
        public Task<string?> ShowConfigurationEditorAsync(
            string parameterName,
            string documentationUrl,
            ConfigurationDialogService.ConfigurationEditorDefinition editor,
            IReadOnlyDictionary<string, IReadOnlyList<ConfigurationDialogService.ConfigurationEditorChoice>> sources,
            string? currentValue)
        {
            if (IsOverlayBusy() || ConfigurationEditorOverlay == null || ConfigurationEditorHost == null)
            {
                return Task.FromResult<string?>(null);
            }

            _activeConfigurationEditor = new Views.ConfigurationEditorDialog(parameterName, documentationUrl, editor, sources, currentValue);
            _activeConfigurationEditor.ApplyRequested += ConfigurationEditor_ApplyRequested;
            _activeConfigurationEditor.CancelRequested += ConfigurationEditor_CancelRequested;
            // A new completion source is created before the overlay is shown. The returned task
            // stays pending until _configurationEditorTaskSource is completed, so callers keep
            // awaiting while the editor is open.
            _configurationEditorTaskSource = new TaskCompletionSource<string?>();

            // The overlay width is reset to the default before the editor is placed in the host
            // and made visible. The opening animation then runs with no completion callback.
            SetConfigurationOverlayWidth(DefaultConfigurationOverlayWidth);
            ConfigurationEditorHost.Content = _activeConfigurationEditor;
            ConfigurationEditorOverlay.Visibility = Visibility.Visible;
            PlayConfigurationEditorAnimation(isOpening: true, onCompleted: null);

            return _configurationEditorTaskSource.Task;
        }
    }
}
