/*
 * Immutable filter criteria holding free text, an optional firmware comparison and an optional
 * family code, plus a shared instance with nothing set.
 */
using System.Net.Http;
using Microsoft.UI.Xaml;

namespace TorveNia;

public partial class MainWindow : Window
{
    private sealed record DeviceFilterCriteria(
        string Text,
        FirmwareFilterCondition? Firmware,
        int? FamilyCode)
    {
        /// <summary>
        /// True when any criterion is set; whitespace-only text counts as unset, so Empty reports
        /// false.
        /// </summary>
        public bool HasFilter => !string.IsNullOrWhiteSpace(Text) || Firmware is not null || FamilyCode is not null;

        public static DeviceFilterCriteria Empty { get; } = new(
            string.Empty,
            null,
            null);
    }

    private sealed record FirmwareFilterCondition(
        string Operator,
        uint Value);
}
