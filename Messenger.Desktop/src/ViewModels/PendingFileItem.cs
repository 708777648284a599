namespace Messenger.Desktop.ViewModels;

/// <summary>A file waiting in the composer; a temporary one (a pasted screenshot) is deleted once sent or removed.</summary>
public sealed class PendingFileItem(string path, bool isTemporary)
{
    public string Path { get; } = path;
    public string FileName => System.IO.Path.GetFileName(Path);
    public bool IsTemporary { get; } = isTemporary;
}
