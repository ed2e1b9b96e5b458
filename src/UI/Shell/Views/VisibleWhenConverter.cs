using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace QuataTo.UI.Shell;

/// <summary>
/// Visible when the value is "present": true, a non-empty string, a non-zero number,
/// a non-empty list, any other non-null object. ConverterParameter="Not" inverts it.
/// </summary>
public sealed class VisibleWhenConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        bool present = value switch
        {
            null => false,
            bool b => b,
            string s => s.Length > 0,
            int i => i != 0,
            double d => d != 0,
            ICollection c => c.Count > 0,
            IEnumerable e => e.GetEnumerator().MoveNext(),
            _ => true,
        };
        if (string.Equals(parameter as string, "Not", StringComparison.OrdinalIgnoreCase))
            present = !present;
        return present ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}
