/*
 * Shows a half-transparent snapshot of a dragged element, with a soft offset shadow, over the
 * adorned element. The constructor renders the source into a frozen bitmap once, so later changes
 * to the source do not show in the ghost. MoveTo stores the pointer position and re-renders,
 * drawing the snapshot so that the grab point stays under the pointer. Hit testing is off so the
 * ghost does not block the elements under the pointer.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace QuataTo.UI.Controls;

public sealed class DragGhostAdorner : Adorner
{
    private readonly Brush _brush;
    private readonly Size  _size;
    private readonly Point _grab;
    private          Point _pos;

    public DragGhostAdorner(UIElement adorned, FrameworkElement source, Point grab) : base(adorned)
    {
        _size = new Size(source.ActualWidth, source.ActualHeight);
        DpiScale dpi = VisualTreeHelper.GetDpi(source);
        // Sized in device pixels, rounded up, so the snapshot stays sharp at high DPI.
        var rtb = new RenderTargetBitmap((int)System.Math.Ceiling(_size.Width  * dpi.DpiScaleX),
                                         (int)System.Math.Ceiling(_size.Height * dpi.DpiScaleY),
                                         dpi.PixelsPerInchX, dpi.PixelsPerInchY,
                                         PixelFormats.Pbgra32);
        var visual = new DrawingVisual();
        using (DrawingContext dc = visual.RenderOpen())
            dc.DrawRectangle(new VisualBrush(source), null, new Rect(_size));
        rtb.Render(visual);
        rtb.Freeze();
        _brush = new ImageBrush(rtb) { Opacity = 0.8 };
        _grab = grab;
        IsHitTestVisible = false;
    }

    public void MoveTo(Point p)
    {
        _pos = p;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Grab 20,10 with the pointer at 150,80 puts the ghost's top-left corner at 130,70.
        var rect = new Rect(new Point(_pos.X - _grab.X, _pos.Y - _grab.Y), _size);
        // Shadow is a translucent black rounded rectangle shifted 3 right and 5 down, drawn first
        // so the snapshot covers it.
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(85, 0, 0, 0)), null,
            new Rect(rect.X + 3, rect.Y + 5, rect.Width, rect.Height), 6, 6);
        dc.DrawRectangle(_brush, null, rect);
    }
}
