using System.Windows;
using System.Windows.Controls;

namespace QuataTo.UI.Controls;

/// Вертикальный стек с отступом Spacing между видимыми детьми и OuterSpacing сверху и снизу.
public class SpacedStack : Panel
{
    public double Spacing { get; set; }
    public double OuterSpacing { get; set; }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Unbounded height lets each child report its natural height, while width stays
        // constrained.
        var childSize = new Size(availableSize.Width, double.PositiveInfinity);
        double width = 0, height = 0;
        int visible = 0;
        foreach (UIElement child in InternalChildren)
        {
            // Collapsed children are still measured but are left out of the totals.
            child.Measure(childSize);
            if (child.Visibility == Visibility.Collapsed) continue;
            width = Math.Max(width, child.DesiredSize.Width);
            height += child.DesiredSize.Height;
            visible++;
        }
        // Example: three visible children of 20 each, Spacing 8, OuterSpacing 4 gives 60 + 16 + 8
        // = 84. With no visible child the height is 0, with no outer spacing.
        if (visible > 0) height += Spacing * (visible - 1) + OuterSpacing * 2;
        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // Every child is stretched to the full final width. The Spacing added after the last child
        // is never used.
        double y = OuterSpacing;
        foreach (UIElement child in InternalChildren)
        {
            if (child.Visibility == Visibility.Collapsed) continue;
            child.Arrange(new Rect(0, y, finalSize.Width, child.DesiredSize.Height));
            y += child.DesiredSize.Height + Spacing;
        }
        return finalSize;
    }
}
