/*
 * Renders a chat message as read-only inlines. "@name" occurrences for the supplied mentions
 * become links that raise MentionClicked, and http/https URLs become links that open through the
 * shell. Every other text element becomes a Run, or an inline emoji image when TwemojiAssets has a
 * file for it. A change to either property clears and rebuilds all inlines, scanning left to
 * right. A mention at the current position wins over a URL, and the text up to the next mention or
 * URL goes to AddTextWithEmoji.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Messenger.Desktop.Contracts;

namespace Messenger.Desktop;

public sealed class MentionClickedEventArgs : EventArgs
{
    public MentionClickedEventArgs(MentionDto mention) => Mention = mention;
    public MentionDto Mention { get; }
}

public sealed class MentionTextBlock : TextBlock
{
    public static readonly DependencyProperty MessageTextProperty =
        DependencyProperty.Register(nameof(MessageText), typeof(string), typeof(MentionTextBlock),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsMeasure, OnContentChanged));

    public static readonly DependencyProperty MentionsProperty =
        DependencyProperty.Register(nameof(Mentions), typeof(IReadOnlyList<MentionDto>), typeof(MentionTextBlock),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsMeasure, OnContentChanged));

    private static readonly Regex UrlPattern = new(@"https?://[^\s<>()]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public string MessageText { get => (string)GetValue(MessageTextProperty); set => SetValue(MessageTextProperty, value); }
    public IReadOnlyList<MentionDto> Mentions { get => (IReadOnlyList<MentionDto>)GetValue(MentionsProperty); set => SetValue(MentionsProperty, value); }
    public event EventHandler<MentionClickedEventArgs>? MentionClicked;

    private static void OnContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs _) => ((MentionTextBlock)d).Rebuild();

    private void Rebuild()
    {
        Inlines.Clear();
        var text = MessageText ?? "";
        // Longest names are tried first, so with names "ab" and "abc" the text "@abcd" links
        // "@abc" rather than "@ab". A null Mentions or MessageText acts as empty.
        var mentions = (Mentions ?? []).OrderByDescending(x => x.DisplayName.Length).ToList();
        var index = 0;
        while (index < text.Length)
        {
            // Matching ignores case, but the link shows DisplayName as stored. The advance below
            // is DisplayName.Length plus one for the '@', which equals the matched length under
            // ordinal comparison.
            var mention = mentions.FirstOrDefault(x => text.AsSpan(index).StartsWith("@" + x.DisplayName, StringComparison.OrdinalIgnoreCase));
            if (mention != null)
            {
                var link = new Hyperlink(new Run("@" + mention.DisplayName))
                {
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#167A3E")),
                    FontWeight = FontWeights.SemiBold,
                    TextDecorations = null,
                    Cursor = Cursors.Hand,
                    ToolTip = "Открыть профиль"
                };
                link.Click += (_, _) => MentionClicked?.Invoke(this, new MentionClickedEventArgs(mention));
                Inlines.Add(link);
                index += mention.DisplayName.Length + 1;
                continue;
            }
            // Match searches from index onward, so a hit further along is not linked yet but still
            // caps the plain segment computed below.
            var urlMatch = UrlPattern.Match(text, index);
            if (urlMatch.Success && urlMatch.Index == index)
            {
                // Trailing punctuation stays as text: a match ending in "page." yields "page" in
                // the link. Index advances by the trimmed length, so the '.' starts the next
                // segment.
                var raw = urlMatch.Value.TrimEnd('.', ',', ';', ':', '!', '?', ')', ']');
                if (Uri.TryCreate(raw, UriKind.Absolute, out var uri))
                {
                    var link = new Hyperlink(new Run(raw))
                    {
                        Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#027EB5")),
                        TextDecorations = System.Windows.TextDecorations.Underline,
                        Cursor = Cursors.Hand,
                        ToolTip = raw
                    };
                    link.Click += (_, _) =>
                    {
                        try
                        {
                            // Any launch failure is swallowed, so a click that cannot open the URL
                            // does nothing.
                            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
                        }
                        catch
                        {
                        }
                    };
                    Inlines.Add(link);
                    index += raw.Length;
                    continue;
                }
            }
            var next = mentions.Select(x => text.IndexOf("@" + x.DisplayName, index, StringComparison.OrdinalIgnoreCase))
                              .Where(x => x >= 0)
                              .DefaultIfEmpty(text.Length)
                              .Min();
            var urlIndex = urlMatch.Success ? urlMatch.Index : text.Length;
            // The lower bound of index + 1 keeps the loop moving when a URL match sits exactly at
            // index but failed Uri.TryCreate. In that case urlIndex equals index, and the segment
            // is forced to one character.
            var segmentEnd = Math.Max(Math.Min(next, urlIndex), index + 1);
            AddTextWithEmoji(text[index..segmentEnd]);
            index = segmentEnd;
        }
    }

    private void AddTextWithEmoji(string value)
    {
        var enumerator = StringInfo.GetTextElementEnumerator(value);
        while (enumerator.MoveNext())
        {
            var element = enumerator.GetTextElement();
            // Each grapheme cluster, not each char, is looked up, so a multi-code-point emoji gets
            // one image. An element without an asset file is shown as text.
            if (!File.Exists(TwemojiAssets.PathFor(element)))
            {
                Inlines.Add(new Run(element));
                continue;
            }
            Inlines.Add(new InlineUIContainer(TwemojiAssets.CreateImage(element, FontSize * 1.55))
            {
                BaselineAlignment = BaselineAlignment.Center
            });
        }
    }
}
