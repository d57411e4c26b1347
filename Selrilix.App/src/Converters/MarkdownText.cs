/*
 * Renders a string with a small subset of Markdown into a TextBlock's inlines whenever the
 * attached Markdown property changes on that TextBlock. ParseMarkdown walks the matches of one
 * combined regex and sends each one to a link builder, a monospace run, or ParseStyledText for
 * bold and italic spans. Plain gaps go through AddTextWithEmoji, which splits them into emoji and
 * non-emoji groups that FlushBuffer emits as runs or inline images. URL links open through the
 * shell and path links open in Explorer. A separate value converter turns color strings into
 * brushes.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Selrilix.App.Helpers;

namespace Selrilix.App.Converters;

/// <summary>
/// Attached behavior that renders a subset of Markdown inline content onto a <see cref="TextBlock"/>.
/// Supports ***bold italic***, **bold**, *italic*, `code`, plain URLs and Windows file paths.
/// </summary>
public static partial class MarkdownTextBehavior
{
    // Emoji-capable font for remaining unsupported sequences
    private static readonly FontFamily FallbackEmojiFont =
        new("Segoe UI Emoji");

    /// <summary>
    /// The default is null, so the change callback does the rendering; setting the same value again
    /// does not fire it and does not rebuild the inlines.
    /// </summary>
    public static readonly DependencyProperty MarkdownProperty =
        DependencyProperty.RegisterAttached(
            "Markdown",
            typeof(string),
            typeof(MarkdownTextBehavior),
            new PropertyMetadata(null, OnMarkdownChanged));

    public static string? GetMarkdown(DependencyObject obj)
        => (string?)obj.GetValue(MarkdownProperty);

    public static void SetMarkdown(DependencyObject obj, string? value)
        => obj.SetValue(MarkdownProperty, value);

    private static void OnMarkdownChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // The property can be attached to any element, but only a TextBlock gets rendered; on
        // anything else the value is stored and ignored.
        if (d is not TextBlock textBlock)
            return;

        // Clearing happens before the null/empty check, so setting the property to null or ""
        // wipes what was rendered before.
        textBlock.Inlines.Clear();

        if (e.NewValue is not string raw || string.IsNullOrEmpty(raw))
            return;

        ParseMarkdown(textBlock, raw);
    }

    private static void ParseMarkdown(TextBlock textBlock, string text)
    {
        // Alternation order decides which group wins at a position: url, filepath, code, then ***
        // before ** before *. For "***x***" the bi group matches; for "**a**" the bi branch fails
        // on the third asterisk and the b branch matches "a".
        var regex = MarkdownRegex();
        var matches = regex.Matches(text);
        var lastEnd = 0;

        // Matches do not overlap and arrive left to right; lastEnd marks the end of the last
        // consumed match. For "see **x** now" the match is at index 4 with length 5, so "see " is
        // emitted, lastEnd becomes 9, and " now" is emitted after the loop.
        foreach (Match match in matches)
        {
            // Add plain text before this match
            if (match.Index > lastEnd)
            {
                var plain = text[lastEnd..match.Index];
                AddTextWithEmoji(textBlock, plain);
            }

            if (match.Groups["url"].Success)
            {
                var url = match.Groups["url"].Value;
                var link = CreateStyledHyperlink(textBlock, url);
                // Text that only looks like an address (e.g. a bad port) stays an inert link.
                link.NavigateUri = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri : null;
                // The handler opens the parsed absolute URI through the shell; any launch failure
                // is swallowed so a bad link cannot crash the UI.
                link.RequestNavigate += (_, args) =>
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo(args.Uri.AbsoluteUri) { UseShellExecute = true });
                    }
                    catch
                    {
                        // ignored
                    }
                    // Marked handled outside the try, so the event counts as handled even when the
                    // launch failed.
                    args.Handled = true;
                };
                textBlock.Inlines.Add(link);
            }
            else if (match.Groups["filepath"].Success)
            {
                var path = match.Groups["filepath"].Value;
                var pathLink = CreateStyledHyperlink(textBlock, path);
                // Path links get no NavigateUri; their Click handler does the opening instead.
                AttachFilePathClickHandler(pathLink, path);
                textBlock.Inlines.Add(pathLink);
            }
            else if (match.Groups["code"].Success)
            {
                var content = match.Groups["code"].Value;
                if (UrlInCodeRegex().IsMatch(content))
                {
                    var codeLink = CreateStyledHyperlink(textBlock, content);
                    // WPF reads the comma-separated family list as a fallback chain and tries each
                    // font in order.
                    codeLink.FontFamily = new FontFamily("Cascadia Code, Consolas, Courier New");
                    codeLink.NavigateUri = Uri.TryCreate(content, UriKind.Absolute, out var codeUri) ? codeUri : null;
                    codeLink.RequestNavigate += (_, args) =>
                    {
                        try
                        {
                            Process.Start(new ProcessStartInfo(args.Uri.AbsoluteUri) { UseShellExecute = true });
                        }
                        catch
                        {
                            // ignored
                        }
                        args.Handled = true;
                    };
                    textBlock.Inlines.Add(codeLink);
                }
                else if (FilePathInCodeRegex().IsMatch(content))
                {
                    var codeLink = CreateStyledHyperlink(textBlock, content);
                    codeLink.FontFamily = new FontFamily("Cascadia Code, Consolas, Courier New");
                    AttachFilePathClickHandler(codeLink, content);
                    textBlock.Inlines.Add(codeLink);
                }
                else
                {
                    // This run skips AddTextWithEmoji, so emoji inside code keep the TextBlock's
                    // font instead of images.
                    textBlock.Inlines.Add(new Run(content)
                    {
                        FontFamily = new FontFamily("Cascadia Code, Consolas, Courier New")
                    });
                }
            }
            else if (match.Groups["bi"].Success)
            {
                // Styled spans only detect URLs and paths inside, so backticks or asterisks nested
                // in "**a `b`**" show up as literal characters.
                ParseStyledText(textBlock, match.Groups["bi"].Value, FontWeights.Bold, FontStyles.Italic);
            }
            else if (match.Groups["b"].Success)
            {
                ParseStyledText(textBlock, match.Groups["b"].Value, fontWeight: FontWeights.Bold);
            }
            else if (match.Groups["i"].Success)
            {
                ParseStyledText(textBlock, match.Groups["i"].Value, fontStyle: FontStyles.Italic);
            }

            lastEnd = match.Index + match.Length;
        }

        // Remaining plain text
        if (lastEnd < text.Length)
            AddTextWithEmoji(textBlock, text[lastEnd..]);
    }

    /// Creates a Hyperlink whose foreground is bound to the TextBlock's Foreground.
    private static Hyperlink CreateStyledHyperlink(TextBlock textBlock, string displayText)
    {
        // The link wraps a single Run holding exactly the matched text.
        var hyperlink = new Hyperlink(new Run(displayText))
        {
            Cursor = Cursors.Hand,
        };
        // Binding to the TextBlock's Foreground makes links share the surrounding text color, and
        // they follow it if it changes later.
        hyperlink.SetBinding(
            TextElement.ForegroundProperty,
            new Binding("Foreground") { Source = textBlock });
        return hyperlink;
    }

    /// <summary>
    /// Splits text into grapheme-cluster runs, rendering emoji clusters separately from plain text.
    /// </summary>
    private static void AddTextWithEmoji(
        TextBlock textBlock,
        string text,
        FontWeight? fontWeight = null,
        FontStyle? fontStyle = null)
    {
        // The text-element enumerator yields grapheme clusters, so multi-code-point emoji such as
        // ZWJ sequences or flag pairs are classified as one element.
        var enumerator = StringInfo.GetTextElementEnumerator(text);
        var buffer = new StringBuilder();
        // Stays null until the first element, so empty input never flushes anything.
        bool? bufferIsEmoji = null;

        while (enumerator.MoveNext())
        {
            var element = enumerator.GetTextElement();
            var isEmoji = IsEmojiElement(element);

            // A flush happens only when the class changes. "hi 😀😀 ok" yields the run "hi ", then
            // one emoji group holding both faces, then the run " ok" from the final flush.
            if (bufferIsEmoji.HasValue && isEmoji != bufferIsEmoji.Value)
            {
                FlushBuffer(textBlock, buffer, bufferIsEmoji.Value, fontWeight, fontStyle);
            }

            buffer.Append(element);
            bufferIsEmoji = isEmoji;
        }

        if (buffer.Length > 0 && bufferIsEmoji.HasValue)
        {
            FlushBuffer(textBlock, buffer, bufferIsEmoji.Value, fontWeight, fontStyle);
        }
    }

    /// Flushes the current text buffer as a run, consuming the StringBuilder.
    private static void FlushBuffer(
        TextBlock textBlock,
        StringBuilder buffer,
        bool isEmoji,
        FontWeight? fontWeight,
        FontStyle? fontStyle)
    {
        var text = buffer.ToString();
        // Cleared here so the caller can keep appending to the same builder.
        buffer.Clear();

        if (isEmoji)
        {
            // A non-positive FontSize falls back to 14. Images are 1.25 times the size, so 12
            // gives 15-unit images and 14 gives 17.5.
            var size = textBlock.FontSize > 0 ? textBlock.FontSize : 14.0;
            var imgSize = size * 1.25;

            // The emoji group is split again so every cluster gets its own image or run.
            var emojiEnum = StringInfo.GetTextElementEnumerator(text);
            while (emojiEnum.MoveNext())
            {
                var element = emojiEnum.GetTextElement();
                // 优先用内置图片（跨机器一致）
                var bmp = EmojiImageProvider.Get(element, imgSize);
                // When no bitmap comes back, the cluster falls through to the font-rendered run
                // below.
                if (bmp is not null)
                {
                    var img = new Image
                    {
                        Source = bmp,
                        Width = imgSize,
                        Height = imgSize,
                        Margin = new Thickness(0, 0, 1, 0),
                    };
                    // TextBottom lines the image up with the bottom of the text. Bold and italic
                    // are not applied to images, only to the fallback runs.
                    textBlock.Inlines.Add(new InlineUIContainer(img)
                    {
                        BaselineAlignment = BaselineAlignment.TextBottom,
                    });
                    continue;
                }

                // Fallback：找不到图片时用系统字体渲染
                var run = new Run(element) { FontFamily = FallbackEmojiFont };
                if (fontWeight.HasValue) run.FontWeight = fontWeight.Value;
                if (fontStyle.HasValue) run.FontStyle = fontStyle.Value;
                textBlock.Inlines.Add(run);
            }
        }
        else
        {
            var run = new Run(text);
            if (fontWeight.HasValue) run.FontWeight = fontWeight.Value;
            if (fontStyle.HasValue) run.FontStyle = fontStyle.Value;
            textBlock.Inlines.Add(run);
        }
    }

    // Common emoji codepoint ranges
    private static bool IsEmojiElement(string textElement)
    {
        // Runes give whole scalar values, so surrogate pairs are read as one code point above
        // 0xFFFF. Variation selectors and the zero-width joiner are skipped, and the cluster
        // counts as emoji if any other scalar is in range. "1️⃣" is '1', FE0F, 20E3, and 20E3
        // makes it emoji.
        foreach (var rune in textElement.EnumerateRunes())
        {
            var cp = rune.Value;
            if (cp is 0xFE0F or 0x200D or 0xFE0E)
                continue;
            if (IsEmojiCodepoint(cp))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Single code points such as © (0xA9) count as emoji even without a variation selector, so a
    /// lone © is drawn as an image or in the emoji font.
    /// </summary>
    private static bool IsEmojiCodepoint(int cp)
        => cp is
            >= 0x1F600 and <= 0x1F64F or // Emoticons
            >= 0x1F300 and <= 0x1F5FF or // Misc Symbols and Pictographs
            >= 0x1F680 and <= 0x1F6FF or // Transport and Map
            >= 0x1F900 and <= 0x1F9FF or // Supplemental Symbols
            >= 0x1FA00 and <= 0x1FA6F or // Chess Symbols
            >= 0x1FA70 and <= 0x1FAFF or // Symbols and Pictographs Extended-A
            >= 0x2600  and <= 0x26FF  or // Misc Symbols
            >= 0x2700  and <= 0x27BF  or // Dingbats
            >= 0x2194  and <= 0x21AA  or // Arrows
            >= 0x1F1E6 and <= 0x1F1FF or // Regional Indicator (flags)
            >= 0x2B50  and <= 0x2B55  or // Star and circles
            >= 0x25AA  and <= 0x25AB  or // Small black/white square
            0x25B6 or 0x25C0          or // Play/reverse buttons
            >= 0x25FB  and <= 0x25FE  or // Squares
            >= 0x2300  and <= 0x23FF  or // Misc Technical
            0xA9                      or // ©
            0xAE                      or // ®
            0x203C                    or // !!
            0x2049                    or // !?
            0x20E3                    or // Keycap
            0x2122                    or // ™
            0x2139;                      // Information source

    /// <summary>
    /// Uses the same gap-and-match walk as ParseMarkdown, but only URLs and paths are recognized.
    /// The requested weight and style are applied to every gap run and link.
    /// </summary>
    private static void ParseStyledText(
        TextBlock textBlock,
        string text,
        FontWeight? fontWeight = null,
        FontStyle? fontStyle = null)
    {
        var innerRegex = InlineContentRegex();
        var innerMatches = innerRegex.Matches(text);
        var innerLastEnd = 0;

        foreach (Match innerMatch in innerMatches)
        {
            if (innerMatch.Index > innerLastEnd)
                AddTextWithEmoji(textBlock, text[innerLastEnd..innerMatch.Index], fontWeight, fontStyle);

            if (innerMatch.Groups["url"].Success)
            {
                var url = innerMatch.Groups["url"].Value;
                var link = CreateStyledHyperlink(textBlock, url);
                // No enclosing Span carries the style, so each link must get the weight and style
                // itself to match the text around it.
                if (fontWeight.HasValue) link.FontWeight = fontWeight.Value;
                if (fontStyle.HasValue) link.FontStyle = fontStyle.Value;
                link.NavigateUri = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri : null;
                link.RequestNavigate += (_, args) =>
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo(args.Uri.AbsoluteUri) { UseShellExecute = true });
                    }
                    catch
                    {
                        // ignored
                    }
                    args.Handled = true;
                };
                textBlock.Inlines.Add(link);
            }
            else if (innerMatch.Groups["filepath"].Success)
            {
                var path = innerMatch.Groups["filepath"].Value;
                var pathLink = CreateStyledHyperlink(textBlock, path);
                if (fontWeight.HasValue) pathLink.FontWeight = fontWeight.Value;
                if (fontStyle.HasValue) pathLink.FontStyle = fontStyle.Value;
                AttachFilePathClickHandler(pathLink, path);
                textBlock.Inlines.Add(pathLink);
            }

            // Advances past the match so the next gap, or the final remainder, starts right after
            // it.
            innerLastEnd = innerMatch.Index + innerMatch.Length;
        }

        if (innerLastEnd < text.Length)
            AddTextWithEmoji(textBlock, text[innerLastEnd..], fontWeight, fontStyle);
    }

    /// Attaches a link click handler that opens the path in the file manager.
    private static void AttachFilePathClickHandler(Hyperlink hyperlink, string filePath)
    {
        // Uses Click rather than RequestNavigate because path links have no NavigateUri.
        hyperlink.Click += (_, _) =>
        {
            try
            {
                var target = filePath;
                // An existing file opens Explorer with /select, an existing folder opens directly,
                // and otherwise the code walks up to the nearest existing ancestor. For
                // "C:\a\b\c.txt" with only C:\a present, the loop tries C:\a\b and then opens
                // C:\a. If no ancestor exists, GetDirectoryName ends with null and nothing opens.
                if (File.Exists(target))
                {
                    // The path is quoted so spaces inside it survive as one argument.
                    Process.Start("explorer.exe", "/select,\"" + target + "\"");
                }
                else if (Directory.Exists(target))
                {
                    Process.Start("explorer.exe", "\"" + target + "\"");
                }
                else
                {
                    // Walk up to find an existing directory
                    var dir = Path.GetDirectoryName(target);
                    while (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                        dir = Path.GetDirectoryName(dir);
                    if (!string.IsNullOrEmpty(dir))
                        Process.Start("explorer.exe", "\"" + dir + "\"");
                }
            }
            catch
            {
                // ignored
            }
        };
    }

    /// <summary>
    /// The filepath branch forbids a final . , ; : ! ) or ], so a sentence's punctuation is left
    /// out. "C:\tmp\a.txt." backtracks to "C:\tmp\a.txt". Singleline lets the lazy bold and italic
    /// groups span newlines.
    /// </summary>
    [GeneratedRegex(
        @"(?<url>https?://[^\s<>""')\]]+)"
        + @"|(?<filepath>[A-Za-z]:\\(?:[^\s<>""*?|]+\\)*[^\s<>""*?|]*[^\s<>""*?|.,;:!)\]])"
        + @"|`(?<code>[^`]+)`"
        + @"|\*{3}(?<bi>.+?)\*{3}"
        + @"|\*{2}(?<b>.+?)\*{2}"
        + @"|\*(?<i>.+?)\*",
        RegexOptions.Singleline)]
    private static partial Regex MarkdownRegex();

    /// <summary>
    /// Holds only the url and filepath branches of the main pattern, for use inside styled spans.
    /// </summary>
    [GeneratedRegex(
        @"(?<url>https?://[^\s<>""')\]]+)"
        + @"|(?<filepath>[A-Za-z]:\\(?:[^\s<>""*?|]+\\)*[^\s<>""*?|]*[^\s<>""*?|.,;:!)\]])",
        RegexOptions.Singleline)]
    private static partial Regex InlineContentRegex();

    /// <summary>
    /// Anchored prefix checks only; the rest of the code content is not validated.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z]:\\")]
    private static partial Regex FilePathInCodeRegex();

    [GeneratedRegex(@"^https?://")]
    private static partial Regex UrlInCodeRegex();
}

/// <summary>
/// ValueConverter that converts "#RRGGBB" / "#AARRGGBB" color strings
/// to <see cref="SolidColorBrush"/> for XAML bindings.
/// Returns <see cref="Brushes.Transparent"/> for empty or invalid strings.
/// </summary>
public class StringToBrushConverter : IValueConverter
{
    /// <summary>
    /// Accepts any string the WPF ColorConverter can parse, including named colors. Parse
    /// exceptions are swallowed and the brush falls back to Transparent.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is string hex && !string.IsNullOrWhiteSpace(hex))
        {
            try
            {
                var color = (Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
                return new SolidColorBrush(color);
            }
            catch
            {
                // fall through to default
            }
        }
        return Brushes.Transparent;
    }

    /// <summary>
    /// Color.ToString gives the "#AARRGGBB" form, so opaque red returns "#FFFF0000". Anything that
    /// is not a SolidColorBrush returns an empty string.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is SolidColorBrush scb ? scb.Color.ToString() : string.Empty;
}
