using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Messenger.Desktop.Contracts;

namespace Messenger.Desktop.ViewModels;

/// <summary>One entry of a group's media library: a shared file or a link found in its messages.</summary>
public sealed partial class GroupMediaCatalogItem : ObservableObject
{
    private GroupMediaCatalogItem(AttachmentDto? attachment, string? url, string kind, string title)
    {
        Attachment = attachment;
        Url = url;
        Kind = kind;
        Title = title;
    }

    public AttachmentDto? Attachment { get; }
    public string? Url { get; }
    public bool IsLink => Url is not null;
    /// <summary>"Медиа", "Документы", "Аудио" or "Ссылки": the values GroupMediaFilter takes.</summary>
    public string Kind { get; }
    public string Title { get; }
    public bool IsImage => Attachment?.IsImage == true;

    [ObservableProperty] private BitmapImage? preview;

    public static GroupMediaCatalogItem FromAttachment(AttachmentDto attachment) =>
        new(attachment, null, attachment.IsImage ? "Медиа" : attachment.IsAudio ? "Аудио" : "Документы", attachment.FileName);

    public static GroupMediaCatalogItem FromLink(string url) =>
        new(null, url, "Ссылки", url);
}
