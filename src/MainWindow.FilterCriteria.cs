using System.Net.Http;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using TorveNia.Models;
using TorveNia.Services;
using TorveNia.ViewModels;
using Windows.ApplicationModel.DataTransfer;
using Windows.Devices.Enumeration;
using Windows.Devices.SerialCommunication;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI.Popups;
using WinRT.Interop;

namespace TorveNia;

public partial class MainWindow : Window
{
    /// <summary>
    /// As a record, two criteria with equal text, firmware condition and family code compare equal
    /// by value.
    /// </summary>
    private sealed record DeviceFilterCriteria(
        string Text,
        FirmwareFilterCondition? Firmware,
        int? FamilyCode)
    {
        public bool HasFilter => !string.IsNullOrWhiteSpace(Text) || Firmware is not null || FamilyCode is not null;

        /// <summary>
        /// One shared instance; its positional properties are init-only, so callers cannot modify
        /// it.
        /// </summary>
        public static DeviceFilterCriteria Empty { get; } = new(
            string.Empty,
            null,
            null);
    }

    /// <summary>
    /// Value is unsigned, so a firmware number here is never negative.
    /// </summary>
    private sealed record FirmwareFilterCondition(
        string Operator,
        uint Value);
}
