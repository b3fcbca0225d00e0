/*
 * Presents one configuration parameter and tracks an editable Value against OriginalValue,
 * together with a deletion mark. The row state picks the value background in priority order:
 * deletion mark, then validation error, then dirty or clean when ExistsOnDevice is set, otherwise
 * the pending-insert colour. Validation applies the printable-ASCII, length, forbidden-character
 * and numeric range rules carried by Validation. Most display properties are computed, so each
 * setter raises notifications for everything derived from it, and RefreshThemeState re-raises the
 * theme-dependent brushes. An optional warning attached through SetConfigurationWarning drives the
 * warning icon, glyph, colour and tooltip.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using TorveNia.Models;
using TorveNia.Services;
using System.Globalization;

namespace TorveNia.ViewModels
{
    public sealed class ConfigurationEntryViewModel : ObservableObject
    {
        /// <summary>
        /// These brushes are shared for the unmarked and clean states. The theme-dependent brushes
        /// are built fresh on each read so they follow the current theme.
        /// </summary>
        private static readonly Brush NormalValueBackgroundBrush = new SolidColorBrush(Colors.Transparent);
        private static readonly Brush NormalDeleteButtonForegroundBrush = new SolidColorBrush(ColorHelper.FromArgb(0xFF, 0x86, 0x8F, 0x9C));

        /// <summary>
        /// Starts empty, so a new entry reports IsDirty until Value is assigned, unless
        /// OriginalValue is also empty.
        /// </summary>
        private string _value = string.Empty;
        private bool _isMarkedForDeletion;
        private ConfigurationWarningViewModel? _configurationWarning;

        public required string Name { get; init; }

        public required string Notes { get; init; }

        public string DocumentationUrl { get; init; } = string.Empty;

        public required ushort Pid { get; init; }

        public required ushort Length { get; init; }

        public required int Codec { get; init; }

        public int EditorId { get; init; }

        public int PidSortOrder { get; init; }

        public int CatalogOrder { get; init; }

        public required byte[] RawData { get; init; }

        public required string OriginalValue { get; init; }

        public bool ExistsOnDevice { get; init; }

        public bool CanEncode { get; init; }

        public bool IsImportant { get; init; }

        public bool IsHidden { get; init; }

        public bool IsPlainString { get; init; }

        public string DefaultValue { get; init; } = string.Empty;

        /// <summary>
        /// The comparison is ordinal, so "0" and "00", or values that differ only in case, count as
        /// different.
        /// </summary>
        public bool IsDefaultValue => string.Equals(Value, DefaultValue, StringComparison.Ordinal);

        public ConfigurationValidationDefinition? Validation { get; init; }

        public Visibility RowVisibility => IsHidden ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// Pid 0x00B9 counts as having an editor even when EditorId is 0.
        /// </summary>
        public bool HasEditor => EditorId > 0 || Pid == 0x00B9;

        /// <summary>
        /// Uses ordinal string inequality, so "1" against "1.0" counts as an edit even though both
        /// are numerically equal.
        /// </summary>
        public bool IsDirty => Value != OriginalValue;

        /// <summary>
        /// Recomputed on every read from EditorId and the current Value. The Value setter announces
        /// it.
        /// </summary>
        public string InlineHint => ConfigurationParameterNameCatalog.ResolveInlineHint(EditorId, Value);

        public Visibility InlineHintVisibility => string.IsNullOrWhiteSpace(InlineHint) ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// Computed on each read. ValidationErrorVisibility and HasValidationError each call it
        /// again, so validation runs once per bound property.
        /// </summary>
        public string ValidationError => GetValidationError();

        public Visibility ValidationErrorVisibility => string.IsNullOrWhiteSpace(ValidationError) ? Visibility.Collapsed : Visibility.Visible;

        public bool HasValidationError => !string.IsNullOrWhiteSpace(ValidationError);

        public Visibility ConfigurationWarningIconVisibility => _configurationWarning is null ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// Error severity gets its own glyph, and every other case falls back to the second glyph.
        /// When no warning is set, the icon is collapsed anyway.
        /// </summary>
        public string ConfigurationWarningIconGlyph => _configurationWarning?.Severity == InfoBarSeverity.Error
            ? "\uEA39"
            : "\uE7BA";

        public Brush ConfigurationWarningIconForegroundBrush => _configurationWarning?.Severity == InfoBarSeverity.Error
            ? GetConfigurationErrorForegroundBrush()
            : GetConfigurationWarningForegroundBrush();

        public string ConfigurationWarningTooltip => _configurationWarning?.Message ?? string.Empty;

        /// <summary>
        /// Marking suppresses validation because GetValidationError returns empty while marked. The
        /// validation properties are therefore re-announced alongside the brushes.
        /// </summary>
        public bool IsMarkedForDeletion
        {
            get => _isMarkedForDeletion;
            set
            {
                if (SetProperty(ref _isMarkedForDeletion, value))
                {
                    OnPropertyChanged(nameof(ValueBackgroundBrush));
                    OnPropertyChanged(nameof(DeleteButtonForegroundBrush));
                    OnPropertyChanged(nameof(ValidationError));
                    OnPropertyChanged(nameof(ValidationErrorVisibility));
                    OnPropertyChanged(nameof(HasValidationError));
                }
            }
        }

        /// <summary>
        /// The order of checks decides the colour. A row marked for deletion shows the deletion
        /// colour even when its value is invalid, and an invalid value hides the dirty or pending
        /// state. Example: an edited, valid value with ExistsOnDevice set gets the dirty brush,
        /// while the same value on an entry not on the device gets the pending-insert brush.
        /// </summary>
        public Brush ValueBackgroundBrush
        {
            get
            {
                if (IsMarkedForDeletion)
                {
                    return GetMarkedForDeletionBackgroundBrush();
                }

                if (HasValidationError)
                {
                    return GetInvalidValueBackgroundBrush();
                }

                if (ExistsOnDevice)
                {
                    return IsDirty ? GetDirtyValueBackgroundBrush() : NormalValueBackgroundBrush;
                }

                return GetPendingInsertBackgroundBrush();
            }
        }

        public Brush DeleteButtonForegroundBrush => IsMarkedForDeletion
            ? GetMarkedForDeletionForegroundBrush()
            : NormalDeleteButtonForegroundBrush;

        public string Value
        {
            get => _value;
            set
            {
                // Runs only on a real change. IsDirty, the inline hint, validation and the
                // background brush all depend on Value, so each is re-announced for bound UI.
                if (SetProperty(ref _value, value))
                {
                    OnPropertyChanged(nameof(IsDirty));
                    OnPropertyChanged(nameof(InlineHint));
                    OnPropertyChanged(nameof(InlineHintVisibility));
                    OnPropertyChanged(nameof(ValidationError));
                    OnPropertyChanged(nameof(ValidationErrorVisibility));
                    OnPropertyChanged(nameof(HasValidationError));
                    OnPropertyChanged(nameof(ValueBackgroundBrush));
                }
            }
        }

        public void ResetValue()
        {
            // Goes through the setter, so IsDirty, validation and the brushes refresh as well.
            Value = OriginalValue;
        }

        public void ToggleDeletionMark()
        {
            IsMarkedForDeletion = !IsMarkedForDeletion;
        }

        /// <summary>
        /// Theme-dependent brushes are created on each read, so re-announcing them makes bindings
        /// fetch instances for the current theme.
        /// </summary>
        public void RefreshThemeState()
        {
            OnPropertyChanged(nameof(ValueBackgroundBrush));
            OnPropertyChanged(nameof(DeleteButtonForegroundBrush));
            OnPropertyChanged(nameof(ConfigurationWarningIconForegroundBrush));
        }

        public void SetConfigurationWarning(ConfigurationWarningViewModel? warning)
        {
            // Only reference identity is checked. A different instance with identical content
            // still replaces the old one and raises the notifications.
            if (ReferenceEquals(_configurationWarning, warning))
            {
                return;
            }

            _configurationWarning = warning;
            OnPropertyChanged(nameof(ConfigurationWarningIconVisibility));
            OnPropertyChanged(nameof(ConfigurationWarningIconGlyph));
            OnPropertyChanged(nameof(ConfigurationWarningIconForegroundBrush));
            OnPropertyChanged(nameof(ConfigurationWarningTooltip));
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure is returned. Entries that cannot be
        /// encoded, or that are marked for deletion, are never reported invalid.
        /// </summary>
        private string GetValidationError()
        {
            if (!CanEncode || IsMarkedForDeletion)
            {
                return string.Empty;
            }

            // Any character outside 0x20 to 0x7E fails this check, for example a tab or an
            // accented letter.
            if (IsPlainString && Value.Any(character => character is < (char)0x20 or > (char)0x7E))
            {
                return "Only printable ASCII characters are allowed (0x20-0x7E).";
            }

            // Length counts UTF-16 chars. Example: with MaxLength 4, the value "abcde" yields the
            // maximum-length message.
            if (Validation?.MaxLength is int maxLength && Value.Length > maxLength)
            {
                return $"Maximum length is {maxLength} characters.";
            }

            // A null ForbidCharacters list is treated as empty. Empty entries are skipped because
            // Contains with an empty string matches every value.
            foreach (var forbiddenCharacter in Validation?.ForbidCharacters ?? [])
            {
                if (!string.IsNullOrEmpty(forbiddenCharacter) && Value.Contains(forbiddenCharacter, StringComparison.Ordinal))
                {
                    return $"Character {FormatCharacter(forbiddenCharacter)} is not allowed.";
                }
            }

            // Range checks apply only when Value parses as a number, so non-numeric text passes
            // both. Example: with Min 10, the value "7" reports "Minimum value is 10."
            if (Validation?.Min is double min
                && TryParseComparableNumber(out var numericMinimum)
                && numericMinimum < min)
            {
                return $"Minimum value is {FormatNumber(min)}.";
            }

            if (Validation?.Max is double max
                && TryParseComparableNumber(out var numericMaximum)
                && numericMaximum > max)
            {
                return $"Maximum value is {FormatNumber(max)}.";
            }

            return string.Empty;
        }

        private bool TryParseComparableNumber(out double number)
        {
            // Uses invariant culture with thousands separators and exponents allowed, so "1,000"
            // and "1e3" both parse to 1000.
            if (double.TryParse(
                Value,
                NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent,
                CultureInfo.InvariantCulture,
                out number))
            {
                return true;
            }

            // Integer codecs may represent values up to UInt32.MaxValue, above
            // Int32.MaxValue. Keep displaying those values as numbers when
            // evaluating min/max metadata.
            if (Codec is 2 or 3 or 4
                && uint.TryParse(Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var unsigned))
            {
                number = unsigned;
                return true;
            }

            // The out parameter must be assigned even on failure. Callers read it only when the
            // method returns true.
            number = 0;
            return false;
        }

        private static string FormatCharacter(string value)
        {
            return value switch
            {
                "\"" => "\"",
                "," => ",",
                _ => value
            };
        }

        private static string FormatNumber(double value)
        {
            // Uses the G format with invariant culture, so 2.5 prints as "2.5" regardless of the
            // user's locale.
            return value.ToString("G", CultureInfo.InvariantCulture);
        }

        private static bool IsDarkThemeActive()
        {
            // Reads the app-wide theme on each call, so every brush helper reflects the theme at
            // the moment it is called.
            return App.GetCurrentRequestedOrActualTheme() == ElementTheme.Dark;
        }

        private static Brush GetPendingInsertBackgroundBrush()
        {
            return new SolidColorBrush(IsDarkThemeActive()
                ? ColorHelper.FromArgb(0xFF, 0x28, 0x70, 0x38)
                : ColorHelper.FromArgb(0xFF, 0xE2, 0xF5, 0xE2));
        }

        private static Brush GetDirtyValueBackgroundBrush()
        {
            return new SolidColorBrush(IsDarkThemeActive()
                ? ColorHelper.FromArgb(0xFF, 0x82, 0x58, 0x1C)
                : ColorHelper.FromArgb(0xFF, 0xFF, 0xF4, 0xE4));
        }

        private static Brush GetMarkedForDeletionBackgroundBrush()
        {
            return new SolidColorBrush(IsDarkThemeActive()
                ? ColorHelper.FromArgb(0xFF, 0x88, 0x28, 0x28)
                : ColorHelper.FromArgb(0xFF, 0xFF, 0xE2, 0xE2));
        }

        private static Brush GetInvalidValueBackgroundBrush()
        {
            return new SolidColorBrush(IsDarkThemeActive()
                ? ColorHelper.FromArgb(0xFF, 0x70, 0x3E, 0x18)
                : ColorHelper.FromArgb(0xFF, 0xFF, 0xEB, 0xD2));
        }

        private static Brush GetMarkedForDeletionForegroundBrush()
        {
            return new SolidColorBrush(IsDarkThemeActive()
                ? ColorHelper.FromArgb(0xFF, 0xFF, 0xC6, 0xC6)
                : ColorHelper.FromArgb(0xFF, 0xB0, 0x24, 0x24));
        }

        private static Brush GetConfigurationWarningForegroundBrush()
        {
            // The warning colour is the same in both themes, unlike the other state brushes.
            return new SolidColorBrush(ColorHelper.FromArgb(0xFF, 0xFF, 0xB9, 0x00));
        }

        private static Brush GetConfigurationErrorForegroundBrush()
        {
            return new SolidColorBrush(IsDarkThemeActive()
                ? ColorHelper.FromArgb(0xFF, 0xFF, 0x80, 0x78)
                : ColorHelper.FromArgb(0xFF, 0xC4, 0x2B, 0x1C));
        }
    }
}
