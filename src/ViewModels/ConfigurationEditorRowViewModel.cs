/*
 * Holds one label/value row of an editor. A non-empty Choices collection makes it a choice row,
 * and ChoiceSource and RawChoice are carried as given.
 */
using System.Collections.ObjectModel;

namespace TorveNia.ViewModels
{
    public sealed class ConfigurationEditorRowViewModel : ObservableObject
    {
        private string _value = string.Empty;

        public required string Label { get; init; }

        public bool IsChoice => Choices.Count > 0;

        public bool RawChoice { get; init; }

        public string Value
        {
            get => _value;
            set => SetProperty(ref _value, value);
        }

        public string ChoiceSource { get; init; } = string.Empty;

        public ObservableCollection<string> Choices { get; } = [];
    }
}
