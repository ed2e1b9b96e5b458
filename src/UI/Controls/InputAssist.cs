/*
 * Adds attached properties for input controls: a placeholder string for styles to read, a bindable
 * two-way Password for PasswordBox, and focusing an element when it becomes visible. For Password,
 * the first value change on a box hooks its PasswordChanged event once, tracked by the hidden
 * Hooked flag. Each direction writes only when the values differ, which stops updates from echoing
 * back and forth.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace QuataTo.UI.Controls;

public static class InputAssist
{
    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.RegisterAttached("Placeholder", typeof(string), typeof(InputAssist),
            new FrameworkPropertyMetadata(""));

    public static string GetPlaceholder(DependencyObject d) => (string)d.GetValue(PlaceholderProperty);
    public static void SetPlaceholder(DependencyObject d, string v) => d.SetValue(PlaceholderProperty, v);

    public static readonly DependencyProperty PasswordProperty =
        DependencyProperty.RegisterAttached("Password", typeof(string), typeof(InputAssist),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnPasswordChanged));

    public static string GetPassword(DependencyObject d) => (string?)d.GetValue(PasswordProperty) ?? "";
    public static void SetPassword(DependencyObject d, string v) => d.SetValue(PasswordProperty, v);

    private static readonly DependencyProperty HookedProperty =
        DependencyProperty.RegisterAttached("Hooked", typeof(bool), typeof(InputAssist), new PropertyMetadata(false));

    private static void OnPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not PasswordBox box)
            return;
        // The handler is attached only after the attached value first changes on a given box, and
        // the flag keeps later changes from adding it again.
        if (!(bool)box.GetValue(HookedProperty))
        {
            box.SetValue(HookedProperty, true);
            box.PasswordChanged += (_, _) =>
            {
                if (GetPassword(box) != box.Password)
                    SetPassword(box, box.Password);
            };
        }
        // Null becomes "", and the box is written only when it differs.
        var value = (string?)e.NewValue ?? "";
        if (box.Password != value)
            box.Password = value;
    }

    public static readonly DependencyProperty FocusWhenVisibleProperty =
        DependencyProperty.RegisterAttached("FocusWhenVisible", typeof(bool), typeof(InputAssist),
            new PropertyMetadata(false, OnFocusWhenVisibleChanged));

    public static bool GetFocusWhenVisible(DependencyObject d) => (bool)d.GetValue(FocusWhenVisibleProperty);
    public static void SetFocusWhenVisible(DependencyObject d, bool v) => d.SetValue(FocusWhenVisibleProperty, v);

    private static void OnFocusWhenVisibleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element || e.NewValue is not true)
            return;
        // Each change to true adds a handler, and setting false removes none. Focus moves only
        // when the element's window is active, and the call is queued on the dispatcher rather
        // than made inside the event.
        element.IsVisibleChanged += (_, args) =>
        {
            if (args.NewValue is true && Window.GetWindow(element)?.IsActive == true)
                element.Dispatcher.BeginInvoke(() => element.Focus());
        };
    }
}
