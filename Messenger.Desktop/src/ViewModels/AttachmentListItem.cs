using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Messenger.Desktop.Contracts;

namespace Messenger.Desktop.ViewModels;

/// <summary>One attachment of a shown message: its image preview and, for audio, the playback state.</summary>
public sealed partial class AttachmentListItem(AttachmentDto attachment) : ObservableObject
{
    public AttachmentDto Attachment { get; } = attachment;
    public Guid Id => Attachment.Id;
    public string FileName => Attachment.FileName;
    public bool IsImage => Attachment.IsImage;
    public bool IsAudio => Attachment.IsAudio;

    [ObservableProperty] private BitmapImage? preview;
    [ObservableProperty] private bool hasPreviewError;
    [ObservableProperty] private IReadOnlyList<double> waveformSamples = [];
    [ObservableProperty] private bool isAudioPlaying;

    /// <summary>Starts at 1 second, the floor the voice loader uses, until the real length is known.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AudioDurationText))] private double audioDurationSeconds = 1;

    /// <summary>Playback position in seconds.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AudioPositionText))] private double audioPosition;

    public string AudioPositionText => FormatSeconds(AudioPosition);
    public string AudioDurationText => FormatSeconds(AudioDurationSeconds);

    private static string FormatSeconds(double seconds) => TimeSpan.FromSeconds(Math.Max(0, Math.Round(seconds))).ToString(@"m\:ss");
}
