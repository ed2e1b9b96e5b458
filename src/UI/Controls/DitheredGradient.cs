/*
 * Paints a linear gradient from From to To with random dithering. It renders a premultiplied BGRA
 * bitmap at the element's device-pixel size and draws it stretched over the element, clipped to
 * rounded corners when CornerRadius is positive. Each instance holds its current bitmap in _bitmap
 * and drops it when a gradient property changes, the render size changes or the element is hidden,
 * so the next OnRender fetches a new one. Bitmaps come from a static cache keyed by pixel size,
 * colours and points, so elements with matching settings reuse one frozen bitmap while any of them
 * keeps it alive.
 */
#nullable disable
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace QuataTo.UI.Controls;

public sealed class DitheredGradient : FrameworkElement
{
    public static readonly DependencyProperty FromProperty =
        DependencyProperty.Register(nameof(From), typeof(Color), typeof(DitheredGradient),
            Meta(Colors.Black));
    public static readonly DependencyProperty ToProperty =
        DependencyProperty.Register(nameof(To), typeof(Color), typeof(DitheredGradient),
            Meta(Colors.Black));
    public static readonly DependencyProperty StartPointProperty =
        DependencyProperty.Register(nameof(StartPoint), typeof(Point), typeof(DitheredGradient),
            Meta(new Point(0, 0)));
    public static readonly DependencyProperty EndPointProperty =
        DependencyProperty.Register(nameof(EndPoint), typeof(Point), typeof(DitheredGradient),
            Meta(new Point(1, 1)));
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(nameof(CornerRadius), typeof(double), typeof(DitheredGradient),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    private BitmapSource _bitmap;

    /// <summary>
    /// Shared metadata for the gradient inputs: besides forcing a re-render, the callback clears
    /// the cached bitmap, because OnRender only rebuilds it when the pixel size differs.
    /// </summary>
    private static FrameworkPropertyMetadata Meta(object def) => new(def,
        FrameworkPropertyMetadataOptions.AffectsRender,
        (d, _) => ((DitheredGradient)d)._bitmap = null);

    public Color  From        { get => (Color)GetValue(FromProperty);        set => SetValue(FromProperty, value); }
    public Color  To          { get => (Color)GetValue(ToProperty);          set => SetValue(ToProperty, value); }
    public Point  StartPoint  { get => (Point)GetValue(StartPointProperty);  set => SetValue(StartPointProperty, value); }
    public Point  EndPoint    { get => (Point)GetValue(EndPointProperty);    set => SetValue(EndPointProperty, value); }
    public double CornerRadius { get => (double)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }

    public DitheredGradient()
    {
        // Releasing the bitmap when hidden lets the weak cache entry be collected unless another
        // element still holds it.
        IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is bool b && !b) _bitmap = null;
        };
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo info)
    {
        base.OnRenderSizeChanged(info);
        _bitmap = null;
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth;
        double h = ActualHeight;
        if (w < 1 || h < 1) return;

        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        // Device-pixel size, rounded up so the bitmap covers the element: 100.5 wide at scale 1.25
        // gives ceil(125.625) = 126.
        int pw = System.Math.Max(1, (int)System.Math.Ceiling(w * dpi.DpiScaleX));
        int ph = System.Math.Max(1, (int)System.Math.Ceiling(h * dpi.DpiScaleY));
        if (_bitmap is null || _bitmap.PixelWidth != pw || _bitmap.PixelHeight != ph)
            _bitmap = Get(new Key(pw, ph, From, To, StartPoint, EndPoint), dpi);

        double cr = CornerRadius;
        if (cr > 0)
            dc.PushClip(new RectangleGeometry(new Rect(0, 0, w, h), cr, cr));
        dc.DrawImage(_bitmap, new Rect(0, 0, w, h));
        if (cr > 0) dc.Pop();
    }

    /// <summary>
    /// Cache identity; DPI is not part of it, so the bitmap's DPI comes from whichever element
    /// built it first.
    /// </summary>
    private readonly record struct Key(int W, int H, Color From, Color To, Point Start, Point End);

    private static readonly Dictionary<Key, System.WeakReference<BitmapSource>> Cache = new();

    private static BitmapSource Get(Key key, DpiScale dpi)
    {
        if (Cache.TryGetValue(key, out System.WeakReference<BitmapSource> wr) && wr.TryGetTarget(out BitmapSource hit))
            return hit;

        BitmapSource bmp = Build(key, dpi.PixelsPerInchX, dpi.PixelsPerInchY);
        Cache[key] = new System.WeakReference<BitmapSource>(bmp);

        // Once the cache passes 64 entries, keys whose bitmaps were collected are removed; live
        // entries stay, so the count can remain above 64.
        if (Cache.Count > 64)
            foreach (Key stale in new List<Key>(Cache.Keys))
                if (!Cache[stale].TryGetTarget(out _))
                    Cache.Remove(stale);
        return bmp;
    }

    private static BitmapSource Build(Key k, double dpiX, double dpiY)
    {
        int w = k.W, h = k.H;
        var buf = new byte[w * h * 4];

        float aFrom = k.From.A, rFrom = k.From.R, gFrom = k.From.G, bFrom = k.From.B;
        float dA = k.To.A - aFrom,  dR = k.To.R - rFrom,  dG = k.To.G - gFrom,  dB = k.To.B - bFrom;

        // Points use 0..1 coordinates relative to the element, like tx and ty below; start and end
        // at the same point fall back to len2 = 1.
        float sx = (float)k.Start.X, sy = (float)k.Start.Y;
        float ex = (float)k.End.X - sx, ey = (float)k.End.Y - sy;
        float len2 = ex * ex + ey * ey;
        if (len2 < 1e-6f) len2 = 1f;

        uint seed = 0x9E3779B9u;
        int o = 0;
        for (int y = 0; y < h; y++)
        {
            float ty = h > 1 ? y / (float)(h - 1) : 0f;
            for (int x = 0; x < w; x++)
            {
                float tx = w > 1 ? x / (float)(w - 1) : 0f;
                // Projects the pixel onto the start-to-end vector: with (0,0) to (1,1), len2 = 2,
                // and the pixel at (0.5,0.5) gives t = (0.5+0.5)/2 = 0.5.
                float t = System.Math.Clamp(((tx - sx) * ex + (ty - sy) * ey) / len2, 0f, 1f);

                float fa = aFrom + dA * t;
                // Colour channels are scaled by alpha/255 and capped at the dithered alpha, as the
                // premultiplied Pbgra32 format needs.
                float invA = fa / 255f;

                byte a = Dither(fa,            ref seed, 255);
                byte b = Dither((bFrom + dB * t) * invA, ref seed, a);
                byte g = Dither((gFrom + dG * t) * invA, ref seed, a);
                byte r = Dither((rFrom + dR * t) * invA, ref seed, a);

                // Bytes go in memory order B, G, R, A to match Pbgra32.
                buf[o++] = b;
                buf[o++] = g;
                buf[o++] = r;
                buf[o++] = a;
            }
        }

        var bmp = BitmapSource.Create(w, h, dpiX, dpiY, PixelFormats.Pbgra32, null, buf, w * 4);
        // Freezing makes the bitmap read-only, so it can be shared through the cache.
        bmp.Freeze();
        return bmp;
    }

    private static byte Dither(float value, ref uint seed, byte max)
    {
        // The difference of two uniform values in [0,1) gives triangular noise in (-1,1), added
        // before rounding to break up colour banding.
        float r = Next(ref seed) - Next(ref seed);
        return (byte)System.Math.Clamp((int)System.MathF.Floor(value + 0.5f + r), 0, max);
    }

    /// <summary>
    /// Xorshift step on the shared seed; the low 24 bits scaled by 2^24 give a float in [0,1).
    /// </summary>
    private static float Next(ref uint s)
    {
        s ^= s << 13;
        s ^= s >> 17;
        s ^= s << 5;
        return (s & 0xFFFFFFu) / (float)0x1000000;
    }
}
