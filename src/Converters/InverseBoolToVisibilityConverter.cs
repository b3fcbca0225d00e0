/*
 * Inverts the boolean-to-visibility mapping so that a true binding hides the element.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace TorveNia.Converters;

public sealed class InverseBoolToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Null or non-bool values are not true, so the element stays Visible.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, string language) =>
        value is true ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, string language) =>
        value is Visibility visibility && visibility != Visibility.Visible;
}
