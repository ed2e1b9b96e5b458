/*
 * Turns an HTML string into a tree of WPF panels and text blocks in a single left-to-right scan.
 * Build creates a Builder, and its Run method reads text, comments and tags, handing each tag to
 * OpenTag or CloseTag. Opening a tag pushes a scope that saves the current inline style and block
 * format, and closing it restores them. List and blockquote tags also push a child panel for later
 * blocks. Text collects as Runs in one pending TextBlock until FlushBlock appends it to the
 * innermost panel. Only http and https links and images are followed.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace QuataTo.UI.Controls;

/// <summary>
/// Renders a small subset of HTML into WPF elements: paragraphs, headings,
/// lists, images, links and the common inline styles. Anything else is
/// ignored with its text kept.
/// </summary>
public static class HtmlRenderer
{
    /// <summary>
    /// Prefix that OpenUrl and AddImage put in front of URLs starting with a slash.
    /// </summary>
    private const string SiteRoot = "https://site.example";

    /// <summary>True when the markup carries no visible content (empty editor output like "&lt;p&gt;&lt;br&gt;&lt;/p&gt;").</summary>
    public static bool IsVisuallyEmpty(string html)
    {
        if (string.IsNullOrEmpty(html))
            return true;
        // Strips every tag, then turns &nbsp; into a space, so "<p>&nbsp;</p>" reduces to " " and
        // counts as empty; no other entity is decoded, so "&amp;" counts as content.
        var content = Regex.Replace(html, "<[^>]+>", "").Replace("&nbsp;", " ", StringComparison.OrdinalIgnoreCase);
        return string.IsNullOrWhiteSpace(content);
    }

    /// <summary>
    /// Never throws on markup: an exception during the scan is logged and the panels built so far
    /// are returned, while text still pending in the current block is dropped. Null renders as an
    /// empty root, and fontSize sets body text and h4 to h6.
    /// </summary>
    public static FrameworkElement Build(string? html, double fontSize = 14)
    {
        var builder = new Builder(fontSize);
        try
        {
            builder.Run(html ?? "");
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[Html] render failed: {ex.Message}");
        }
        return builder.Root;
    }

    /// <summary>
    /// Throws on an invalid color string, so it is used only for the fixed brushes below; freezing
    /// lets one brush be shared by every rendered element.
    /// </summary>
    private static Brush Frozen(string color)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)!);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Character formatting in force at the current point of the scan. Being a struct, it is copied
    /// by value onto the scope stack, so closing a tag restores the exact earlier flags. A non-null
    /// Href turns text into a hyperlink.
    /// </summary>
    private struct InlineStyle
    {
        public bool Bold, Italic, Underline, Strike, Code;
        public Brush? Color;
        public Brush? Background;
        public string? Href;
    }

    /// <summary>
    /// Formatting for text blocks. It is read only when EnsureBlock creates a block and when
    /// FlushBlock wraps one, so a change applies from the next block.
    /// </summary>
    private struct BlockFormat
    {
        public double FontSize;
        public bool Heading, Pre;
    }

    private static readonly Brush TextBrush = Frozen("#c8cdd4");
    private static readonly Brush HeadingBrush = Frozen("#e6e9ee");
    private static readonly Brush LinkBrush = Frozen("#9eb1ca");
    private static readonly Brush CodeBrush = Frozen("#B30F131B");
    private static readonly Brush RuleBrush = Frozen("#353c47");
    private static readonly FontFamily Mono = new("Consolas, Courier New");

    /// <summary>
    /// Captures three integer channels and an optional alpha written as a fraction.
    /// </summary>
    private static readonly Regex RgbRegex = new(@"rgba?\(\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)\s*(?:,\s*([\d.]+)\s*)?\)", RegexOptions.Compiled);
    /// <summary>
    /// Captures name=value pairs, with the value in group 2 (double-quoted), 3 (single-quoted) or 4
    /// (unquoted); attributes without '=' are not matched.
    /// </summary>
    private static readonly Regex AttrRegex = new(@"([a-zA-Z][a-zA-Z0-9-]*)\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))", RegexOptions.Compiled);
    private static readonly Regex SpaceRegex = new(@"[ \t\r\n\f]+", RegexOptions.Compiled);

    /// <summary>
    /// Returns null instead of throwing for any value it cannot read, so ApplyCss keeps the earlier
    /// color. A channel above 255 makes byte.Parse throw and also yields null.
    /// </summary>
    private static Brush? ParseColor(string value)
    {
        value = value.Trim();
        try
        {
            var m = RgbRegex.Match(value);
            Color color;
            if (m.Success)
            {
                // Alpha is clamped to 0..1 and scaled: 0.5 gives Math.Round(127.5), which is 128
                // under banker's rounding.
                var a = m.Groups[4].Success
                    ? (byte)Math.Round(Math.Clamp(double.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture), 0, 1) * 255)
                    : (byte)255;
                color = Color.FromArgb(a, byte.Parse(m.Groups[1].Value), byte.Parse(m.Groups[2].Value), byte.Parse(m.Groups[3].Value));
            }
            else
            {
                // Named colors and hex forms go through ColorConverter, which throws on unknown
                // values; the catch below turns that into null.
                color = (Color)ColorConverter.ConvertFromString(value)!;
            }
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Resolves root-relative paths, then accepts only http and https, so schemes like mailto: or
    /// file: do nothing. UseShellExecute hands the URL to the system's default handler, and
    /// failures are only logged.
    /// </summary>
    private static void OpenUrl(string url)
    {
        if (string.IsNullOrEmpty(url))
            return;
        if (url.StartsWith('/'))
            url = SiteRoot + url;
        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return;
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[Html] open url failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Holds all state for one scan; Build makes a new instance per call.
    /// </summary>
    private sealed class Builder
    {
        private readonly double _fontSize;
        /// <summary>
        /// Panels that new blocks go into, innermost on top. The "#root" entry at the bottom is
        /// never popped, thanks to the Count &gt; 1 check in CloseTag.
        /// </summary>
        private readonly Stack<(string Tag, Panel Panel)> _containers = new();
        /// <summary>
        /// One entry per open tag that has no self-closing form, holding the style and format in
        /// force before the tag opened.
        /// </summary>
        private readonly Stack<(string Tag, InlineStyle Style, BlockFormat Format)> _scopes = new();
        private InlineStyle _style = new();
        private BlockFormat _format;
        /// <summary>
        /// The block being filled; it joins a panel only when FlushBlock runs, and is null between
        /// blocks.
        /// </summary>
        private TextBlock? _current;
        /// <summary>
        /// These flags let Text drop a leading space at the start of a line or after text that
        /// already ends in a space.
        /// </summary>
        private bool _atLineStart = true;
        private bool _endsWithSpace;

        public Panel Root { get; }

        public Builder(double fontSize)
        {
            _fontSize = fontSize;
            _format = new BlockFormat { FontSize = fontSize };
            Root = new SpacedStack { Spacing = 4, OuterSpacing = 4 };
            _containers.Push(("#root", Root));
        }

        public void Run(string html)
        {
            int i = 0;
            while (i < html.Length)
            {
                // Plain text up to the next '<', or to the end of input, goes to Text as one
                // chunk.
                if (html[i] != '<')
                {
                    var next = html.IndexOf('<', i);
                    if (next < 0)
                        next = html.Length;
                    Text(html[i..next]);
                    i = next;
                    continue;
                }
                // An HTML comment is skipped through its "-->"; an unterminated one swallows the
                // rest of the input.
                if (string.CompareOrdinal(html, i, "<!--", 0, 4) == 0)
                {
                    var end = html.IndexOf("-->", i + 4, StringComparison.Ordinal);
                    i = end < 0 ? html.Length : end + 3;
                    continue;
                }
                var close = html.IndexOf('>', i);
                // A '<' with no later '>' is shown as text together with everything after it.
                if (close < 0)
                {
                    Text(html[i..]);
                    break;
                }
                var content = html[(i + 1)..close].Trim();
                i = close + 1;
                if (content.Length == 0)
                    continue;

                var isClosing = content[0] == '/';
                if (isClosing)
                    content = content[1..];
                var nameEnd = 0;
                // The tag name is the leading letters and digits, so "<!DOCTYPE html>" and "<?xml
                // ...?>" give an empty name and are dropped, while "<br/>" gives "br".
                while (nameEnd < content.Length && char.IsLetterOrDigit(content[nameEnd]))
                    nameEnd++;
                if (nameEnd == 0)
                    continue;
                var tag = content[..nameEnd].ToLowerInvariant();

                if (isClosing)
                {
                    CloseTag(tag);
                    continue;
                }

                // The bodies of script and style are skipped up to the matching closing tag;
                // without one, the rest of the input is dropped.
                if (tag is "script" or "style")
                {
                    var end = html.IndexOf("</" + tag, i, StringComparison.OrdinalIgnoreCase);
                    if (end < 0)
                        break;
                    var gt = html.IndexOf('>', end);
                    i = gt < 0 ? html.Length : gt + 1;
                    continue;
                }

                var attrs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Attributes are read from after the name. A repeated name keeps its last value,
                // and values are entity-decoded.
                foreach (Match m in AttrRegex.Matches(content, nameEnd))
                {
                    var value = m.Groups[2].Success ? m.Groups[2].Value
                        : m.Groups[3].Success ? m.Groups[3].Value
                        : m.Groups[4].Value;
                    attrs[m.Groups[1].Value] = WebUtility.HtmlDecode(value);
                }
                OpenTag(tag, attrs);
            }
            // Emits text left open at the end of input, such as a final paragraph with no closing
            // tag.
            FlushBlock();
        }

        /// <summary>
        /// Tags that end the current text block when opened or closed. td and th are absent, so the
        /// cells of one row share a block.
        /// </summary>
        private static bool IsBlock(string tag)
        {
            switch (tag)
            {
                case "p":
                case "div":
                case "pre":
                case "h1":
                case "h2":
                case "h3":
                case "h4":
                case "h5":
                case "h6":
                case "ul":
                case "ol":
                case "li":
                case "tr":
                case "blockquote":
                case "section":
                case "article":
                case "figure":
                case "table":
                    return true;
            }
            return false;
        }

        /// <summary>
        /// br, img and hr are handled first and push no scope, since they never get a closing tag.
        /// Every other tag, known or not, pushes a scope so that its closing tag can unwind it.
        /// </summary>
        private void OpenTag(string tag, Dictionary<string, string> attrs)
        {
            switch (tag)
            {
                case "br":
                    // Creates a block if none is open, so a leading <br> still produces a line.
                    // Resetting the flags makes the next leading space drop.
                    EnsureBlock().Inlines.Add(new LineBreak());
                    _atLineStart = true;
                    _endsWithSpace = false;
                    return;
                case "img":
                    AddImage(attrs);
                    return;
                case "hr":
                    FlushBlock();
                    Container.Children.Add(new Border { Height = 1, Background = RuleBrush, Margin = new Thickness(0, 4, 0, 4) });
                    return;
            }

            // Flushing here keeps text before a block tag out of the new block.
            if (IsBlock(tag))
                FlushBlock();

            // Minimal HTML lets you leave a <li> open until the next one.
            if (tag == "li" && _containers.Peek().Tag == "li")
                CloseTag("li");

            // The state saved here is the state before this tag changes it, which CloseTag
            // restores.
            _scopes.Push((tag, _style, _format));

            switch (tag)
            {
                case "strong":
                case "b":
                    _style.Bold = true;
                    break;
                case "em":
                case "i":
                    _style.Italic = true;
                    break;
                case "ins":
                case "u":
                    _style.Underline = true;
                    break;
                case "strike":
                case "del":
                case "s":
                    _style.Strike = true;
                    break;
                case "code":
                    _style.Code = true;
                    break;
                case "a":
                    if (attrs.TryGetValue("href", out var href))
                        _style.Href = href;
                    break;
                case "h1":
                    // Each heading replaces the whole format with a fixed size. Text directly
                    // inside a heading therefore loses Pre even when the heading sits inside pre.
                    _format = new BlockFormat { FontSize = 18, Heading = true };
                    break;
                case "h2":
                    _format = new BlockFormat { FontSize = 16, Heading = true };
                    break;
                case "h3":
                    _format = new BlockFormat { FontSize = 15, Heading = true };
                    break;
                case "h4":
                case "h5":
                case "h6":
                    _format = new BlockFormat { FontSize = _fontSize, Heading = true };
                    break;
                case "pre":
                    _format = new BlockFormat { FontSize = 13, Pre = true };
                    break;
                case "ul":
                case "ol":
                case "li":
                    // Each list and each item gets its own StackPanel, pushed as the container for
                    // its content; no bullet or number is drawn.
                    var list = new StackPanel();
                    Container.Children.Add(list);
                    _containers.Push((tag, list));
                    break;
                case "blockquote":
                    var quote = new SpacedStack { Spacing = 4 };
                    Container.Children.Add(quote);
                    _containers.Push(("blockquote", quote));
                    break;
            }

            // The style attribute is applied after the tag's own defaults on any tag. It changes
            // only inline style, so on a block tag it colors the text inside but not the block.
            if (attrs.TryGetValue("style", out var css))
                ApplyCss(css);
        }

        /// <summary>
        /// Splits declarations on ';' and reads only the listed properties. Values only set flags:
        /// "font-weight: normal" does not clear bold inherited from an outer tag. Keyword checks
        /// are case-sensitive.
        /// </summary>
        private void ApplyCss(string css)
        {
            foreach (var decl in css.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var colon = decl.IndexOf(':');
                if (colon <= 0)
                    continue;
                var prop = decl[..colon].Trim().ToLowerInvariant();
                var value = decl[(colon + 1)..].Trim();
                switch (prop)
                {
                    case "color":
                        _style.Color = ParseColor(value) ?? _style.Color;
                        break;
                    case "background-color":
                    case "background":
                        _style.Background = ParseColor(value) ?? _style.Background;
                        break;
                    case "font-weight":
                        // Numeric weights count from 600 up, so "700" is bold and "500" is not.
                        if (value == "bold" || value == "bolder" || (int.TryParse(value, out var weight) && weight >= 600))
                            _style.Bold = true;
                        break;
                    case "font-style":
                        if (value == "italic")
                            _style.Italic = true;
                        break;
                    case "text-decoration":
                    case "text-decoration-line":
                        if (value.Contains("underline"))
                            _style.Underline = true;
                        if (value.Contains("line-through"))
                            _style.Strike = true;
                        break;
                }
            }
        }

        /// <summary>
        /// A closing tag with no open scope of that name, such as a stray &lt;/p&gt;, is ignored.
        /// Otherwise scopes are popped down to the nearest match and each saved state is restored,
        /// so "&lt;b&gt;&lt;i&gt;x&lt;/b&gt;" also ends the italic.
        /// </summary>
        private void CloseTag(string tag)
        {
            if (tag is "br" or "img" or "hr")
                return;
            var found = false;
            // A Stack enumerates from top to bottom, so this finds the innermost open tag of that
            // name.
            foreach (var scope in _scopes)
            {
                if (scope.Tag == tag)
                {
                    found = true;
                    break;
                }
            }
            if (!found)
                return;

            // The flush must come before the pops below: FlushBlock reads _format.Pre to wrap
            // preformatted text, and the pops restore the outer format.
            if (IsBlock(tag))
                FlushBlock();

            while (_scopes.Count > 0)
            {
                var scope = _scopes.Pop();
                _style = scope.Style;
                _format = scope.Format;
                // Closing a list, item or quote flushes its text into its own panel before that
                // panel is popped. It is popped only if it is the top entry.
                if (scope.Tag is "ul" or "ol" or "li" or "blockquote")
                {
                    FlushBlock();
                    if (_containers.Count > 1 && _containers.Peek().Tag == scope.Tag)
                        _containers.Pop();
                }
                if (scope.Tag == tag)
                    break;
            }
        }

        private Panel Container => _containers.Peek().Panel;

        /// <summary>
        /// Creates the block lazily, using the format in force at that moment. Line height is 1.55
        /// times the font size, for example 21.7 for 14.
        /// </summary>
        private TextBlock EnsureBlock()
        {
            if (_current != null)
                return _current;
            _current = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = _format.FontSize,
                FontWeight = _format.Heading ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = _format.Heading ? HeadingBrush : TextBrush,
                LineHeight = _format.FontSize * 1.55,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            };
            if (_format.Pre)
                _current.FontFamily = Mono;
            _atLineStart = true;
            _endsWithSpace = false;
            return _current;
        }

        private void Text(string raw)
        {
            var text = WebUtility.HtmlDecode(raw);
            if (!_format.Pre)
            {
                text = SpaceRegex.Replace(text, " ");
                // Outside pre, a leading space is dropped at block start, after a br, or after
                // text ending in a space. In "a <b> b</b>", the second chunk " b" becomes "b".
                if (text.StartsWith(' ') && (_current == null || _atLineStart || _endsWithSpace))
                    text = text[1..];
            }
            // Whitespace-only text between tags ends up empty here and creates no block.
            if (text.Length == 0)
                return;

            var block = EnsureBlock();
            var run = new Run(text);
            if (_style.Bold) run.FontWeight = FontWeights.Bold;
            if (_style.Italic) run.FontStyle = FontStyles.Italic;
            if (_style.Color != null) run.Foreground = _style.Color;
            if (_style.Background != null) run.Background = _style.Background;
            if (_style.Code)
            {
                run.FontFamily = Mono;
                run.FontSize = 13;
                // Inline code gets a background only when no CSS background was set.
                run.Background ??= CodeBrush;
            }
            if (_style.Underline || _style.Strike)
            {
                var decorations = new TextDecorationCollection();
                if (_style.Underline) decorations.Add(TextDecorations.Underline);
                if (_style.Strike) decorations.Add(TextDecorations.Strikethrough);
                run.TextDecorations = decorations;
            }

            if (_style.Href != null)
            {
                // Copying to a local makes each lambda keep this link's own target.
                var href = _style.Href;
                var link = new Hyperlink(run)
                {
                    Foreground = LinkBrush,
                    TextDecorations = null,
                    Focusable = false,
                    ToolTip = href,
                };
                // The link is underlined only while hovered; the tooltip shows the href as
                // written.
                link.MouseEnter += (_, _) => link.TextDecorations = TextDecorations.Underline;
                link.MouseLeave += (_, _) => link.TextDecorations = null;
                link.Click += (_, _) => OpenUrl(href);
                block.Inlines.Add(link);
            }
            else
            {
                block.Inlines.Add(run);
            }

            _atLineStart = false;
            _endsWithSpace = text.EndsWith(' ');
        }

        /// <summary>
        /// Clears _current first, so the next text always starts a new block.
        /// </summary>
        private void FlushBlock()
        {
            var tb = _current;
            _current = null;
            if (tb == null)
                return;
            // Drop a trailing <br>.
            if (tb.Inlines.LastInline is LineBreak lineBreak)
                tb.Inlines.Remove(lineBreak);

            FrameworkElement element = tb;
            // A block left with no inlines, as from "<p><br></p>", becomes a blank spacer one line
            // high, which keeps the vertical gap.
            if (tb.Inlines.Count == 0)
            {
                element = new Border { Height = tb.LineHeight };
            }
            else if (_format.Pre)
            {
                element = new Border
                {
                    Background = CodeBrush,
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(12, 10, 12, 10),
                    Child = tb,
                };
            }
            Container.Children.Add(element);
        }

        private void AddImage(Dictionary<string, string> attrs)
        {
            if (!attrs.TryGetValue("src", out var src) || string.IsNullOrWhiteSpace(src))
                return;
            // Protocol-relative "//host/x" becomes https, and "/x" is put under the site root.
            if (src.StartsWith("//"))
                src = "https:" + src;
            else if (src.StartsWith('/'))
                src = SiteRoot + src;
            // Anything that is not an absolute http or https URI is skipped.
            if (!Uri.TryCreate(src, UriKind.Absolute, out var uri) ||
                (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
                return;

            // Flushing first places the image below the text that came before it.
            FlushBlock();
            var image = new Image
            {
                Stretch = Stretch.Uniform,
                StretchDirection = StretchDirection.DownOnly,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new Thickness(0, 4, 0, 4),
            };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            // A numeric width attribute caps the width; "50%", zero or garbage fail the check and
            // are ignored.
            if (attrs.TryGetValue("width", out var w) &&
                double.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out var width) && width > 0)
                image.MaxWidth = width;

            // A failed load collapses the image instead of leaving an empty gap.
            image.ImageFailed += (_, _) => image.Visibility = Visibility.Collapsed;
            // The clip follows every size change, so the rounded corners match the rendered size.
            image.SizeChanged += (_, e) =>
                image.Clip = new System.Windows.Media.RectangleGeometry(new Rect(e.NewSize), 4, 4);

            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = uri;
                bmp.EndInit();
                bmp.DownloadFailed += (_, _) => image.Visibility = Visibility.Collapsed;
                image.Source = bmp;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[Html] image failed ({src}): {ex.Message}");
                return;
            }

            // The image is added only when bitmap setup did not throw.
            Container.Children.Add(image);
        }
    }
}
