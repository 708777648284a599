/*
 * Picks one icon-font code point to show for a bound attachment. It checks the type flags first,
 * then the MIME content type, then the file extension. A value that is not an attachment, or that
 * matches no rule, gets the same fallback code point that ends the method.
 */
using Messenger.Desktop.Contracts;
using System.Globalization;
using System.Windows.Data;

namespace Messenger.Desktop;

public sealed class AttachmentGlyphConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not AttachmentDto attachment)
            return "\uE8A5";
        // Null content type and file name become empty strings, so the prefix, substring and
        // suffix checks below simply fail instead of throwing.
        var type = attachment.ContentType ?? "";
        var name = attachment.FileName ?? "";
        // Rule order decides ties: an attachment flagged as an image gets the image glyph even if
        // its name ends in .csv.
        if (attachment.IsImage || type.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            return "\uE91B";
        if (attachment.IsAudio || type.StartsWith("audio/", StringComparison.OrdinalIgnoreCase))
            return "\uE720";
        if (type.StartsWith("video/", StringComparison.OrdinalIgnoreCase))
            return "\uE714";
        if (type.Contains("spreadsheet", StringComparison.OrdinalIgnoreCase) ||
            name.EndsWith(".xls", StringComparison.OrdinalIgnoreCase) ||
            name.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) ||
            name.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
            return "\uEDE5";
        return "\uE8A5";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new System.NotSupportedException();
}
