using System.Windows;
using System.Windows.Controls;

namespace QuataTo.UI.Controls;

public class HtmlView : ContentControl
{
    public static readonly DependencyProperty HtmlProperty =
        DependencyProperty.Register(nameof(Html), typeof(string), typeof(HtmlView),
            new PropertyMetadata(null, OnHtmlChanged));

    /// <summary>Content markup. Empty markup yields no visual element at all.</summary>
    public string? Html
    {
        get => (string?)GetValue(HtmlProperty);
        set => SetValue(HtmlProperty, value);
    }

    static HtmlView()
    {
        // Display only: opt out of keyboard focus so the view never traps Tab navigation.
        UIElement.FocusableProperty.OverrideMetadata(typeof(HtmlView), new FrameworkPropertyMetadata(false));
    }

    private static void OnHtmlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var view = (HtmlView)d;
        // The whole tree is rebuilt on every change. Null or empty markup yields no content at
        // all, while whitespace-only markup still builds.
        view.Content = string.IsNullOrEmpty(view.Html) ? null : HtmlRenderer.Build(view.Html);
    }
}
