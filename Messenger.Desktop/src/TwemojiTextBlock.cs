/*
 * Displays a string as inlines in which each grapheme cluster with a TwemojiAssets file becomes an
 * image and everything else becomes a Run. Changing EmojiText or EmojiOnlyScale rebuilds all
 * inlines. A text made only of emoji and whitespace draws its images at the larger EmojiOnlyScale
 * size.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Messenger.Desktop;

public sealed class TwemojiTextBlock : TextBlock
{
    public static readonly DependencyProperty EmojiTextProperty =
        DependencyProperty.Register(nameof(EmojiText), typeof(string), typeof(TwemojiTextBlock),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsMeasure, OnTextChanged));

    public static readonly DependencyProperty EmojiOnlyScaleProperty =
        DependencyProperty.Register(nameof(EmojiOnlyScale), typeof(double), typeof(TwemojiTextBlock),
            new FrameworkPropertyMetadata(2.2, FrameworkPropertyMetadataOptions.AffectsMeasure,
                OnEmojiOnlyScaleChanged));

    public string EmojiText
    {
        get => (string)GetValue(EmojiTextProperty);
        set => SetValue(EmojiTextProperty, value);
    }

    public double EmojiOnlyScale
    {
        get => (double)GetValue(EmojiOnlyScaleProperty);
        set => SetValue(EmojiOnlyScaleProperty, value);
    }

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((TwemojiTextBlock)d).Rebuild(e.NewValue as string ?? "");
    }

    private static void OnEmojiOnlyScaleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((TwemojiTextBlock)d).Rebuild(((TwemojiTextBlock)d).EmojiText);
    }

    private void Rebuild(string text)
    {
        Inlines.Clear();
        var elements = new List<(string Text, string Path, bool Exists)>();
        var enumerator = StringInfo.GetTextElementEnumerator(text);
        while (enumerator.MoveNext())
        {
            var element = enumerator.GetTextElement();
            var path = TwemojiAssets.PathFor(element);
            // Whether the asset exists is checked once per element, then reused both for the scale
            // decision and for the output loop.
            elements.Add((element, path, File.Exists(path)));
        }
        // Emoji-only means at least one image and every other element whitespace. With FontSize
        // 14, "😀 😀" uses the default scale 2.2 for 30.8-unit images, while "hi 😀" uses 1.55 for
        // 21.7. Empty text is not emoji-only.
        var emojiOnly = elements.Any(x => x.Exists) &&
                        elements.All(x => x.Exists || string.IsNullOrWhiteSpace(x.Text));
        var size = FontSize * (emojiOnly ? EmojiOnlyScale : 1.55);
        foreach (var element in elements)
        {
            if (!element.Exists)
            {
                Inlines.Add(new Run(element.Text));
                continue;
            }
            Inlines.Add(new InlineUIContainer(TwemojiAssets.CreateImage(element.Text, size))
            {
                BaselineAlignment = System.Windows.BaselineAlignment.Center
            });
        }
    }
}
