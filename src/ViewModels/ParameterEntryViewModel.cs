using Microsoft.UI.Xaml;

namespace TorveNia.ViewModels
{
    /// <summary>
    /// One live parameter read from a device, as the Parameters tab lists it: the value on the right,
    /// the name with its unit below it on the left.
    /// </summary>
    public sealed class ParameterEntryViewModel : ObservableObject
    {
        public required string Name { get; init; }

        public required string Value { get; init; }

        public string Unit { get; init; } = string.Empty;

        public ushort Pid { get; init; }

        public ushort Length { get; init; }

        public byte[] RawData { get; init; } = [];

        public string DisplayName => Name;

        public string InlineHint => Unit;

        public Visibility InlineHintVisibility => string.IsNullOrWhiteSpace(InlineHint) ? Visibility.Collapsed : Visibility.Visible;
    }
}
