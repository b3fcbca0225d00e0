/*
 * Wraps a ConfigurationDefinition as a row in an add-option list and exposes its fields read-only.
 * Rows whose IsAvailable flag is off are dimmed.
 */
using TorveNia.Models;

namespace TorveNia.ViewModels
{
    public sealed class ConfigurationAddOptionViewModel : ObservableObject
    {
        private bool _isAvailable;

        public ConfigurationDefinition Definition { get; set; } = new();

        public bool IsAvailable
        {
            get => _isAvailable;
            set
            {
                // RowOpacity and StatusText are computed from IsAvailable. They are re-announced
                // only when SetProperty reports an actual change.
                if (SetProperty(ref _isAvailable, value))
                {
                    OnPropertyChanged(nameof(RowOpacity));
                    OnPropertyChanged(nameof(StatusText));
                }
            }
        }

        public string Name => Definition.Name;

        public string Description => Definition.Description;

        /// <summary>
        /// Example: Name "A" with a blank Description yields "A", and with Description "B" it
        /// yields "A B".
        /// </summary>
        public string SearchText => string.IsNullOrWhiteSpace(Description) ? Name : $"{Name} {Description}";

        public string DefaultValue => Definition.DefaultValue;

        public string Notes => Definition.Notes;

        public int CatalogOrder => Definition.CatalogOrder;

        public double RowOpacity => IsAvailable ? 1.0 : 0.42;

        public string StatusText => IsAvailable ? string.Empty : "Already present";
    }
}
