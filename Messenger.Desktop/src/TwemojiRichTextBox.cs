/*
 * Edits a message as a FlowDocument while exposing it as a plain string through PlainText, which
 * binds two-way by default. On every TextChanged, ReadPlainText reads the document back:
 * paragraphs and line breaks become '\n', and emoji images give back their Tag string. The result
 * is pushed to PlainText. An outside change to PlainText or MentionNames goes the other way
 * through Rebuild, which recreates one paragraph with highlighted "@name" runs, LineBreaks and
 * emoji images. The _synchronizing flag stops each direction from retriggering the other.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Messenger.Desktop;

public sealed class TwemojiRichTextBox : RichTextBox
{
    public static readonly DependencyProperty PlainTextProperty =
        DependencyProperty.Register(nameof(PlainText), typeof(string), typeof(TwemojiRichTextBox),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnPlainTextChanged));

    public static readonly DependencyProperty MentionNamesProperty =
        DependencyProperty.Register(nameof(MentionNames), typeof(IReadOnlyList<string>), typeof(TwemojiRichTextBox),
            new FrameworkPropertyMetadata(null, OnMentionNamesChanged));

    /// <summary>
    /// Set while this control itself writes PlainText or rebuilds the document. The property
    /// callbacks and SynchronizePlainText return early while it is set.
    /// </summary>
    private bool _synchronizing;

    public string PlainText
    {
        get => (string)GetValue(PlainTextProperty);
        set => SetValue(PlainTextProperty, value);
    }

    public IReadOnlyList<string> MentionNames
    {
        get => (IReadOnlyList<string>)GetValue(MentionNamesProperty);
        set => SetValue(MentionNamesProperty, value);
    }

    public TwemojiRichTextBox()
    {
        // Zero margin and page padding, with automatic line height (NaN), keep the text flush with
        // the box edges.
        Document = new FlowDocument(new Paragraph { Margin = new Thickness(0) })
        {
            PagePadding = new Thickness(0),
            LineHeight = double.NaN
        };
        TextChanged += (_, _) => SynchronizePlainText();
    }

    public void InsertEmoji(string emoji)
    {
        if (!File.Exists(TwemojiAssets.PathFor(emoji))) return;
        // One change block: TextChanged, which may rebuild the document, is raised only once the
        // caret is past the image.
        using (DeclareChangeBlock())
        {
            // Replaces any selected content first, so inserting over a selection swaps it for the
            // image.
            Selection.Text = "";
            var image = new InlineUIContainer(TwemojiAssets.CreateImage(emoji, FontSize * 1.55), CaretPosition)
            {
                BaselineAlignment = BaselineAlignment.Center
            };
            CaretPosition = image.ElementEnd;
        }
        SynchronizePlainText();
        Focus();
    }

    public void PasteText(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        // Line endings are normalized to '\n' before insertion. The reread and Rebuild then turn
        // the pasted content into one paragraph with LineBreaks and emoji images, leaving the
        // caret at the end of the document.
        Selection.Text = text.Replace("\r\n", "\n", StringComparison.Ordinal);
        var value = ReadPlainText();
        Rebuild(value);
        SynchronizePlainText();
        Focus();
    }

    public bool TryCopyEmojiOnlyText()
    {
        var value = ReadPlainText();
        // Empty or whitespace-only content is never copied. Otherwise the text is copied only when
        // every text element has an emoji asset file.
        if (string.IsNullOrWhiteSpace(value)) return false;
        var elements = new List<string>();
        var enumerator = StringInfo.GetTextElementEnumerator(value);
        while (enumerator.MoveNext())
            elements.Add(enumerator.GetTextElement());
        if (elements.Count == 0 || elements.Any(element => !File.Exists(TwemojiAssets.PathFor(element))))
            return false;
        Clipboard.SetText(value);
        return true;
    }

    private static void OnPlainTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var editor = (TwemojiRichTextBox)d;
        // Ignores the echo of SetCurrentValue from SynchronizePlainText. It also skips the rebuild
        // when the document already reads as the new value, since Rebuild would move the caret to
        // the end.
        if (editor._synchronizing) return;
        var value = e.NewValue as string ?? "";
        if (string.Equals(editor.ReadPlainText(), value, StringComparison.Ordinal)) return;
        editor.Rebuild(value);
    }

    private static void OnMentionNamesChanged(DependencyObject d, DependencyPropertyChangedEventArgs _)
    {
        var editor = (TwemojiRichTextBox)d;
        if (!editor._synchronizing) editor.Rebuild(editor.PlainText);
    }

    private void SynchronizePlainText()
    {
        if (_synchronizing) return;
        var value = "";
        _synchronizing = true;
        try
        {
            value = ReadPlainText();
            // SetCurrentValue changes the value without replacing a binding set on PlainText, so
            // the two-way binding carries it out.
            SetCurrentValue(PlainTextProperty, value);
        }
        finally
        {
            _synchronizing = false;
        }

        // Rebuilds only when the text holds "@name". The rebuild puts the caret at the end, so it
        // is then moved back to the same place in the text.
        if ((MentionNames ?? []).Any(name => value.Contains("@" + name, StringComparison.OrdinalIgnoreCase)))
        {
            // Example: PlainText "hi @abc x" with the caret after "x" gives 9. After Rebuild, the
            // walk meets the first paragraph start (0), then run "hi " (3, remaining 6), then
            // "@abc" (4, remaining 2). At " x", 2 <= 2 places the caret 2 chars into that run. If
            // the walk ends without a hit, the caret stays at the end where Rebuild left it.
            var remaining = PlainTextOffset(CaretPosition);
            Rebuild(value);
            var paragraphs = 0;
            for (var pointer = Document.ContentStart; pointer is not null; pointer = pointer.GetNextContextPosition(LogicalDirection.Forward))
            {
                var length = PlainTextLength(pointer, ref paragraphs);
                if (remaining == 0 || pointer.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text && remaining <= length)
                {
                    CaretPosition = pointer.GetPositionAtOffset(remaining)!.GetInsertionPosition(LogicalDirection.Forward);
                    break;
                }
                remaining -= length;
            }
        }
    }

    /// <summary>
    /// Counts the PlainText characters before the position, the way ReadPlainText reads them.
    /// </summary>
    private int PlainTextOffset(TextPointer position)
    {
        var count = 0;
        var paragraphs = 0;
        // Sums pointers strictly before the position. The counter makes the first paragraph start
        // count 0 and each later one count 1, matching the '\n' that ReadPlainText puts between
        // paragraphs.
        for (var pointer = Document.ContentStart; pointer is not null && pointer.CompareTo(position) < 0;
             pointer = pointer.GetNextContextPosition(LogicalDirection.Forward))
        {
            // A text run may hold the position, so only its part before the position counts.
            count += pointer.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text
                ? Math.Min(pointer.GetTextRunLength(LogicalDirection.Forward), pointer.GetOffsetToPosition(position))
                : PlainTextLength(pointer, ref paragraphs);
        }
        return count;
    }

    /// <summary>
    /// The PlainText characters of what follows the pointer: a text run, a line break, an emoji
    /// image, or the '\n' that joins a paragraph to the one before it.
    /// </summary>
    private static int PlainTextLength(TextPointer pointer, ref int paragraphs) =>
        pointer.GetPointerContext(LogicalDirection.Forward) switch
        {
            TextPointerContext.Text => pointer.GetTextRunLength(LogicalDirection.Forward),
            TextPointerContext.ElementStart => pointer.GetAdjacentElement(LogicalDirection.Forward) switch
            {
                LineBreak => 1,
                Paragraph => paragraphs++ > 0 ? 1 : 0,
                InlineUIContainer { Child: Image { Tag: string emoji } } => emoji.Length,
                _ => 0
            },
            _ => 0
        };

    /// <summary>
    /// Paragraphs are joined with '\n', so two paragraphs holding "a" and "b" read as "a\nb", the
    /// same string Rebuild would show as one paragraph with a LineBreak.
    /// </summary>
    private string ReadPlainText()
    {
        var result = new StringBuilder();
        var first = true;
        foreach (var paragraph in Document.Blocks.OfType<Paragraph>())
        {
            if (!first) result.Append('\n');
            first = false;
            AppendInlines(paragraph.Inlines, result);
        }
        return result.ToString();
    }

    private static void AppendInlines(InlineCollection inlines, StringBuilder result)
    {
        foreach (var inline in inlines)
        {
            // Emoji images read back as the string stored in their Tag. Span subclasses are read
            // recursively, and any other inline type adds nothing.
            if (inline is Run run) result.Append(run.Text);
            else if (inline is LineBreak) result.Append('\n');
            else if (inline is InlineUIContainer { Child: Image { Tag: string emoji } }) result.Append(emoji);
            else if (inline is Span span) AppendInlines(span.Inlines, result);
        }
    }

    private void Rebuild(string text)
    {
        _synchronizing = true;
        try
        {
            var paragraph = new Paragraph { Margin = new Thickness(0) };
            // Longest names come first, so "@abcd" with names "ab" and "abc" highlights "@abc".
            // The highlighted Run reads back as plain text but shows the name's casing from
            // MentionNames, so a typed "@ABC" reads as "@abc" after a rebuild.
            var names = (MentionNames ?? []).OrderByDescending(x => x.Length).ToList();
            var index = 0;
            while (index < text.Length)
            {
                var match = names.FirstOrDefault(x => text.AsSpan(index).StartsWith("@" + x, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                {
                    paragraph.Inlines.Add(new Run("@" + match)
                    {
                        Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#167A3E")),
                        FontWeight = FontWeights.SemiBold
                    });
                    index += match.Length + 1;
                    continue;
                }
                // Plain text runs up to the nearest occurrence of any name, or to the end. That
                // occurrence is then matched at the top of the loop on the next pass.
                var next = names.Select(x => text.IndexOf("@" + x, index, StringComparison.OrdinalIgnoreCase))
                               .Where(x => x >= 0)
                               .DefaultIfEmpty(text.Length)
                               .Min();
                AddPlainText(paragraph, text[index..next]);
                index = next;
            }
            // Replaces all blocks with the single new paragraph, so content typed as several
            // paragraphs becomes one paragraph with LineBreaks, and the caret moves to its end.
            Document.Blocks.Clear();
            Document.Blocks.Add(paragraph);
            CaretPosition = paragraph.ContentEnd;
        }
        finally
        {
            _synchronizing = false;
        }
    }

    private void AddPlainText(Paragraph paragraph, string value)
    {
        var enumerator = StringInfo.GetTextElementEnumerator(value);
        while (enumerator.MoveNext())
        {
            var element = enumerator.GetTextElement();
            // Stray '\r' characters are dropped; a CRLF is one text element and gives one line
            // break.
            if (element == "\r")
                continue;
            if (element is "\n" or "\r\n")
            {
                paragraph.Inlines.Add(new LineBreak());
                continue;
            }
            // An element with an asset file becomes an image 1.55 times the font size; any other
            // element stays a Run.
            if (!File.Exists(TwemojiAssets.PathFor(element)))
            {
                paragraph.Inlines.Add(new Run(element));
                continue;
            }
            paragraph.Inlines.Add(new InlineUIContainer(TwemojiAssets.CreateImage(element, FontSize * 1.55))
            {
                BaselineAlignment = BaselineAlignment.Center
            });
        }
    }
}
