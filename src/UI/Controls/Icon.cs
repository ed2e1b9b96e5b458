/*
 * Declares a control that shows a Geometry given through Data, with its look set by a default
 * style keyed on the Icon type.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuataTo.UI.Controls;

public class Icon : Control
{
    public static readonly DependencyProperty DataProperty =
        DependencyProperty.Register(nameof(Data), typeof(Geometry), typeof(Icon),
            new FrameworkPropertyMetadata((PropertyChangedCallback?)null));

    public Geometry? Data
    {
        get => (Geometry?)GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    static Icon()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(Icon), new FrameworkPropertyMetadata(typeof(Icon)));
        // Taken out of focus and Tab order, so an icon placed inside a button or list never takes
        // a keyboard stop.
        UIElement.FocusableProperty.OverrideMetadata(typeof(Icon), new FrameworkPropertyMetadata(false));
        IsTabStopProperty.OverrideMetadata(typeof(Icon), new FrameworkPropertyMetadata(false));
    }
}
