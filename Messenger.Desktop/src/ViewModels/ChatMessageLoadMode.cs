namespace Messenger.Desktop.ViewModels;

/// <summary>How the shown messages of a chat are being loaded.</summary>
public enum ChatMessageLoadMode
{
    Incremental,
    LatestWindow
}
