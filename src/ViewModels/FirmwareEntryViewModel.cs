/*
 * Presents one firmware entry for display. Integer versions are shown with space digit grouping,
 * and a localized badge appears when HasChanged is set.
 */
using Microsoft.UI.Xaml;
using TorveNia.Services;
using System.Globalization;

namespace TorveNia.ViewModels
{
    public sealed class FirmwareEntryViewModel : ObservableObject
    {
        /// <summary>
        /// Built once at type load. It is a clone of the invariant number format with a space as
        /// the group separator.
        /// </summary>
        private static readonly NumberFormatInfo IntegerDisplayFormat = CreateIntegerDisplayFormat();

        public required string Name { get; init; }

        public required string Version { get; init; }

        public string DisplayVersion => FormatVersion(Version);

        public required string BuildDate { get; init; }

        public required string Description { get; init; }

        public required string Status { get; init; }

        public ushort Pid { get; init; }

        public ushort Length { get; init; }

        public byte[] RawData { get; init; } = [];

        public bool HasChanged { get; init; }

        public string PreviousVersion { get; init; } = string.Empty;

        public string ChangeTooltip { get; init; } = string.Empty;

        /// <summary>
        /// Read from the language service on every access, so it follows the current UI language.
        /// No change notification is raised for it.
        /// </summary>
        public string ChangeBadgeText => UiLanguageService.Instance.Texts.FirmwareChangedBadge;

        public Visibility ChangeBadgeVisibility => HasChanged ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Example: "1234567" becomes "1 234 567". Text that does not parse as a long, such as
        /// "1.2.3", is returned unchanged.
        /// </summary>
        private static string FormatVersion(string value)
        {
            if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedVersion))
            {
                return parsedVersion.ToString("N0", IntegerDisplayFormat);
            }

            return value;
        }

        private static NumberFormatInfo CreateIntegerDisplayFormat()
        {
            // The invariant NumberFormat is read-only, so it is cloned before the separator is
            // changed.
            var format = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
            format.NumberGroupSeparator = " ";
            return format;
        }
    }
}
