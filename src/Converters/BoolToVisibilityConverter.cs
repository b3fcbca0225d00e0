/*
 * Maps a bound boolean to XAML visibility and back, for two-way bindings.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace TorveNia.Converters;

public sealed class BoolToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed true gives Visible; false, null or any non-bool value collapses the element.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, string language) =>
        value is true ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, string language) =>
        value is Visibility visibility && visibility == Visibility.Visible;
}
