/*
 * Shows the view model's favorite messages as cards and plays their audio attachments through one
 * shared MediaPlayer. RenderItems builds every card when the window loads and rebuilds them
 * through the dispatcher whenever FavoriteMessages changes. Each rebuild first stops playback and
 * unhooks the PropertyChanged handlers the previous cards attached. ToggleVoiceAsync downloads a
 * recording to a temp file once per attachment Id, opens it and starts a timer that copies the
 * player position into the item, which drives the waveform and time labels. Seeks wait in
 * _pendingSeekSeconds until the next render pass or MediaOpened, and closing the window
 * unsubscribes, stops the player and deletes the temp files.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Messenger.Desktop.ViewModels;

namespace Messenger.Desktop;

public sealed class FavoritesWindow : Window
{
    private static readonly Brush Canvas = new SolidColorBrush(Color.FromRgb(17, 19, 21));
    private static readonly Brush Card = new SolidColorBrush(Color.FromRgb(30, 36, 32));
    private static readonly Brush Subtle = new SolidColorBrush(Color.FromRgb(140, 154, 145));
    private static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(22, 135, 71));
    private readonly MainViewModel _viewModel;
    private readonly StackPanel _itemsPanel = new StackPanel();
    /// <summary>
    /// One player serves every card, so starting a recording first ends whatever was playing
    /// through ResetVoicePlayback.
    /// </summary>
    private readonly MediaPlayer _voicePlayer = new MediaPlayer();
    /// <summary>
    /// A 35 ms interval gives about 28 position updates a second, so the waveform marker moves
    /// smoothly while a recording plays.
    /// </summary>
    private readonly DispatcherTimer _voiceProgressTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(35) };
    /// <summary>
    /// Maps an attachment Id to the temp file written for it, so replaying a recording skips the
    /// download; entries stay until the window closes, when the files are deleted.
    /// </summary>
    private readonly Dictionary<Guid, string> _voiceFiles = new Dictionary<Guid, string>();
    /// <summary>Handlers the cards put on long-lived items, removed when the cards go.</summary>
    private readonly List<(AttachmentListItem Item, PropertyChangedEventHandler Handler)> _itemHandlers = new();
    /// <summary>
    /// Set together in ToggleVoiceAsync and cleared together in ResetVoicePlayback; comparing
    /// _playingAttachmentId with a clicked item tells a pause or resume click from a request for a
    /// new recording.
    /// </summary>
    private AttachmentListItem? _playingItem;
    private Button? _playingButton;
    private Guid? _playingAttachmentId;
    /// <summary>
    /// Holds a seek still to be applied, or null; _resumeAfterSeek records whether playback was
    /// running when it was requested, so ApplyPendingSeek knows whether to restart it.
    /// </summary>
    private double? _pendingSeekSeconds;
    private bool _resumeAfterSeek;

    public FavoritesWindow(MainViewModel viewModel)
    {
        _viewModel = viewModel;
        Title = "Избранные сообщения";
        Width = 560;
        Height = 660;
        MinWidth = 460;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Canvas;
        Content = BuildContent();
        _voiceProgressTimer.Tick += VoiceProgressTimer_Tick;
        _voicePlayer.MediaOpened += VoicePlayer_MediaOpened;
        // Both the end of a recording and a failure reset playback, so the button shows play again
        // and the item's position returns to zero.
        _voicePlayer.MediaEnded += (_, _) => ResetVoicePlayback();
        _voicePlayer.MediaFailed += (_, _) => ResetVoicePlayback();
        Loaded += (_, _) => RenderItems();
        // Unsubscribing from the view model's collection matters because it outlives this window;
        // without it, a closed window would stay reachable and keep rebuilding its cards on every
        // change.
        Closed += (_, _) =>
        {
            _viewModel.FavoriteMessages.CollectionChanged -= FavoriteMessages_CollectionChanged;
            RemoveItemHandlers();
            ResetVoicePlayback();
            _voicePlayer.Close();
            // TryDelete ignores failures, so a file that cannot be removed does not stop the
            // others from being deleted.
            foreach (var file in _voiceFiles.Values)
            {
                TryDelete(file);
            }
        };
        _viewModel.FavoriteMessages.CollectionChanged += FavoriteMessages_CollectionChanged;
    }

    /// <summary>
    /// The header row sizes to its text and the second row takes the rest; horizontal scrolling is
    /// disabled so cards are held to the viewer's width and their text wraps.
    /// </summary>
    private UIElement BuildContent()
    {
        var grid = new Grid { Margin = new Thickness(24) };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition());
        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 18) };
        header.Children.Add(new TextBlock
        {
            Text = "Избранные сообщения",
            Foreground = Brushes.White,
            FontSize = 24,
            FontWeight = FontWeights.SemiBold
        });
        header.Children.Add(new TextBlock
        {
            Text = "Сохранённые сообщения видны только вам. Дважды щёлкните по карточке, чтобы открыть чат.",
            Foreground = Subtle,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 5, 0, 0)
        });
        grid.Children.Add(header);
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Background = new SolidColorBrush(Color.FromRgb(243, 247, 244)),
            Padding = new Thickness(12),
            Content = _itemsPanel
        };
        Grid.SetRow(scroll, 1);
        grid.Children.Add(scroll);
        return grid;
    }

    private void FavoriteMessages_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Queues the rebuild on the window's dispatcher instead of running it inside the event, so
        // it runs on the UI thread after the handler returns; several changes in a row each queue
        // a full rebuild.
        Dispatcher.InvokeAsync(RenderItems);
    }

    private void RenderItems()
    {
        // Playback is reset before the handlers are removed, so the playing item gets
        // IsAudioPlaying false and position 0 and its button shows play before the old cards are
        // dropped.
        ResetVoicePlayback();
        RemoveItemHandlers();
        _itemsPanel.Children.Clear();
        // An empty collection shows a placeholder line instead of cards.
        if (_viewModel.FavoriteMessages.Count == 0)
        {
            _itemsPanel.Children.Add(new TextBlock
            {
                Text = "Сохранённых сообщений пока нет",
                Foreground = Subtle,
                FontSize = 14,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 48, 0, 0)
            });
            return;
        }
        foreach (var message in _viewModel.FavoriteMessages)
        {
            _itemsPanel.Children.Add(BuildMessageCard(message));
        }
    }

    /// <summary>
    /// Own messages sit on the right with a green tint; others sit on the left on white with the
    /// sender's name. Audio attachments come first as players, other attachments follow as one-line
    /// summaries, and the time goes last.
    /// </summary>
    private Border BuildMessageCard(MessageListItem message)
    {
        var card = new Border
        {
            Background = message.IsOwn ? new SolidColorBrush(Color.FromRgb(221, 247, 230)) : Brushes.White,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 7, 10, 7),
            Margin = new Thickness(6, 3, 6, 3),
            MaxWidth = 650,
            HorizontalAlignment = message.IsOwn ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Cursor = Cursors.Hand,
            Effect = new DropShadowEffect { ShadowDepth = 1, BlurRadius = 2, Opacity = 0.16, Color = Colors.Black }
        };
        card.MouseLeftButtonDown += async (_, e) =>
        {
            // A first click is ignored; only the second click of a double click opens the chat.
            if (e.ClickCount != 2)
            {
                return;
            }

            await _viewModel.OpenFavoriteMessageAsync(message);
            // Runs after the chat has been opened; setting DialogResult closes the window when it
            // was shown with ShowDialog.
            DialogResult = true;
        };
        var panel = new StackPanel();
        if (!message.IsOwn)
        {
            panel.Children.Add(new TextBlock
            {
                Text = message.SenderDisplayName ?? "Неизвестный отправитель",
                Foreground = new SolidColorBrush(Color.FromRgb(0, 128, 105)),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold
            });
        }
        if (!string.IsNullOrWhiteSpace(message.Text))
        {
            panel.Children.Add(new TextBlock
            {
                Text = message.Text,
                Foreground = new SolidColorBrush(Color.FromRgb(17, 27, 33)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 5, 0, 3)
            });
        }
        foreach (var attachment in message.Attachments.Where(x => x.IsAudio))
        {
            panel.Children.Add(BuildVoicePlayer(attachment));
        }
        foreach (var attachment in message.Attachments.Where(x => !x.IsAudio))
        {
            panel.Children.Add(BuildAttachmentSummary(attachment));
        }
        // "HH:mm" prints a 24-hour time without the date, such as 14:05, taken from CreatedAt as
        // it is stored.
        panel.Children.Add(new TextBlock
        {
            Text = message.CreatedAt.ToString("HH:mm"),
            Foreground = new SolidColorBrush(Color.FromRgb(102, 119, 129)),
            FontSize = 10,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 5, 0, 0)
        });
        card.Child = panel;
        return card;
    }

    private UIElement BuildVoicePlayer(AttachmentListItem item)
    {
        // The first column holds the 42 px round button; the 215 px second column stacks the
        // waveform above the elapsed and total time labels.
        var grid = new Grid { Margin = new Thickness(0, 4, 0, 0), MinWidth = 275 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(215) });
        var play = new Button
        {
            Width = 42,
            Height = 42,
            BorderThickness = new Thickness(0),
            Background = Accent,
            Foreground = Brushes.White,
            FontSize = 15,
            Content = "▶",
            Cursor = Cursors.Hand,
            ToolTip = "Воспроизвести голосовое сообщение",
            Template = RoundButtonTemplate(21)
        };
        play.Click += async (_, e) =>
        {
            // Marking Click handled keeps the routed event from bubbling to the card's ancestors.
            e.Handled = true;
            await ToggleVoiceAsync(item, play);
        };
        grid.Children.Add(play);
        var right = new Grid { Margin = new Thickness(0), VerticalAlignment = VerticalAlignment.Center };
        right.RowDefinitions.Add(new RowDefinition { Height = new GridLength(29) });
        right.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var waveform = new VoiceWaveformControl
        {
            Height = 29,
            Samples = item.WaveformSamples,
            Duration = item.AudioDurationSeconds,
            Position = item.AudioPosition,
            Cursor = Cursors.Hand,
            Tag = item
        };
        // Passes the waveform's Position when the event fires; SeekVoice ignores it unless this
        // item is the one loaded in the player.
        waveform.SeekRequested += (_, _) => SeekVoice(item, waveform.Position);
        // These handlers are removed when the cards are rebuilt or the window closes, so old
        // controls stop receiving updates.
        AddItemHandler(item, (_, args) =>
        {
            // Any one of the three properties changing refreshes all three, which keeps the
            // waveform consistent whichever one the item raises.
            if (args.PropertyName is nameof(AttachmentListItem.AudioPosition) or nameof(AttachmentListItem.AudioDurationSeconds) or nameof(AttachmentListItem.WaveformSamples))
            {
                waveform.Position = item.AudioPosition;
                waveform.Duration = item.AudioDurationSeconds;
                waveform.Samples = item.WaveformSamples;
            }
        });
        right.Children.Add(waveform);
        var times = new Grid { Margin = new Thickness(0, 1, 0, 0) };
        var elapsed = new TextBlock { Foreground = Subtle, FontSize = 10 };
        var duration = new TextBlock { Foreground = Subtle, FontSize = 10, HorizontalAlignment = HorizontalAlignment.Right };
        AddItemHandler(item, (_, args) =>
        {
            if (args.PropertyName is nameof(AttachmentListItem.AudioPosition) or nameof(AttachmentListItem.AudioDurationSeconds))
            {
                elapsed.Text = item.AudioPositionText;
                duration.Text = item.AudioDurationText;
            }
        });
        // The handler only reacts to later changes, so the labels are filled once here with the
        // current values.
        elapsed.Text = item.AudioPositionText;
        duration.Text = item.AudioDurationText;
        times.Children.Add(elapsed);
        times.Children.Add(duration);
        Grid.SetRow(times, 1);
        right.Children.Add(times);
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);
        return grid;
    }

    /// <summary>
    /// Every subscription is recorded with its item so RemoveItemHandlers can undo exactly the
    /// handlers these cards added.
    /// </summary>
    private void AddItemHandler(AttachmentListItem item, PropertyChangedEventHandler handler)
    {
        item.PropertyChanged += handler;
        _itemHandlers.Add((item, handler));
    }

    private void RemoveItemHandlers()
    {
        foreach (var (item, handler) in _itemHandlers)
        {
            item.PropertyChanged -= handler;
        }
        _itemHandlers.Clear();
    }

    /// <summary>
    /// Shows an image or document label with the file name, cut short with an ellipsis when the
    /// card is too narrow.
    /// </summary>
    private static UIElement BuildAttachmentSummary(AttachmentListItem item)
    {
        var title = item.IsImage ? "▣  Изображение" : "▤  Документ";
        var border = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(241, 245, 246)),
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(10, 7, 10, 7),
            Margin = new Thickness(0, 8, 0, 0)
        };
        border.Child = new TextBlock
        {
            Text = title + ": " + item.FileName,
            Foreground = new SolidColorBrush(Color.FromRgb(17, 27, 33)),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        return border;
    }

    private async Task ToggleVoiceAsync(AttachmentListItem item, Button playButton)
    {
        // Clicking the recording that is already loaded only pauses or resumes it, keeping its
        // position without reopening the file.
        if (_playingAttachmentId == item.Id)
        {
            if (item.IsAudioPlaying)
            {
                _voicePlayer.Pause();
                item.IsAudioPlaying = false;
                playButton.Content = "▶";
                _voiceProgressTimer.Stop();
            }
            else
            {
                _voicePlayer.Play();
                item.IsAudioPlaying = true;
                playButton.Content = "❚❚";
                _voiceProgressTimer.Start();
            }
            return;
        }
        // The button waits out its download, so a second click cannot start another one.
        playButton.IsEnabled = false;
        try
        {
            ResetVoicePlayback();
            // A cached file is reused only while it still exists on disk; otherwise the bytes are
            // downloaded again.
            if (!_voiceFiles.TryGetValue(item.Id, out var file) || !File.Exists(file))
            {
                var directory = Path.Combine(Path.GetTempPath(), "Tortuyl", "favorites-playback");
                Directory.CreateDirectory(directory);
                var extension = Path.GetExtension(item.FileName);
                // The name is the Id in "N" format (32 hex digits, no hyphens) plus the
                // attachment's extension, so "voice.ogg" gives an .ogg file, and a name with no
                // extension gets ".wav".
                file = Path.Combine(directory, item.Id.ToString("N") + (string.IsNullOrWhiteSpace(extension) ? ".wav" : extension));
                var bytes = await _viewModel.GetAttachmentBytesAsync(item.Id);
                await File.WriteAllBytesAsync(file, bytes);
                // The cache entry is added only after the write succeeds, so a failed download
                // leaves nothing to reuse.
                _voiceFiles[item.Id] = file;
            }
            _playingAttachmentId = item.Id;
            _playingItem = item;
            _playingButton = playButton;
            // The duration becomes known later, in VoicePlayer_MediaOpened, once the player has
            // loaded the file.
            _voicePlayer.Open(new Uri(file));
            _voicePlayer.Play();
            item.IsAudioPlaying = true;
            playButton.Content = "❚❚";
            _voiceProgressTimer.Start();
        }
        catch (Exception ex)
        {
            // A failure while downloading, writing or opening leaves no half-set playback state,
            // and the warning shows the exception's message.
            ResetVoicePlayback();
            WhatsAppDialog.Warn(this, "Избранные сообщения", "Не удалось воспроизвести запись: " + ex.Message);
        }
        finally
        {
            playButton.IsEnabled = true;
        }
    }

    private void SeekVoice(AttachmentListItem item, double requested)
    {
        // Seeks on a card whose recording is not loaded are ignored.
        if (_playingAttachmentId != item.Id || _voicePlayer.Source == null)
        {
            return;
        }
        // Clamps to 0 through 0.02 s before the end: with a 10 s duration a request for 12 becomes
        // 9.98, and a duration of 0 clamps everything to 0.
        _pendingSeekSeconds = Math.Clamp(requested, 0, Math.Max(0, item.AudioDurationSeconds - 0.02));
        _resumeAfterSeek = item.IsAudioPlaying;
        // The item's position moves at once, so the waveform and labels jump before the player
        // itself does.
        item.AudioPosition = _pendingSeekSeconds.Value;
        if (_resumeAfterSeek)
        {
            _voicePlayer.Pause();
        }
        // ApplyPendingSeek runs at Render priority, after the player has been paused.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(ApplyPendingSeek));
    }

    private void VoicePlayer_MediaOpened(object? sender, EventArgs e)
    {
        // Without a known duration nothing is updated, and any pending seek waits for a later
        // ApplyPendingSeek call.
        if (_playingItem == null || !_voicePlayer.NaturalDuration.HasTimeSpan)
        {
            return;
        }
        // The duration has a floor of one second: a 0.4 s clip reports 1.
        _playingItem.AudioDurationSeconds = Math.Max(1, _voicePlayer.NaturalDuration.TimeSpan.TotalSeconds);
        // Applies a seek requested before the media finished opening.
        ApplyPendingSeek();
    }

    private void ApplyPendingSeek()
    {
        // Called both from the dispatcher and from MediaOpened; whichever runs first with a loaded
        // source uses the seek, and clearing it below makes the other call a no-op.
        if (!_pendingSeekSeconds.HasValue || _playingItem == null || _voicePlayer.Source == null)
        {
            return;
        }
        var seconds = _pendingSeekSeconds.Value;
        _voicePlayer.Position = TimeSpan.FromSeconds(seconds);
        _playingItem.AudioPosition = seconds;
        _pendingSeekSeconds = null;
        if (_resumeAfterSeek)
        {
            _voicePlayer.Play();
            _voiceProgressTimer.Start();
        }
        _resumeAfterSeek = false;
    }

    private void VoiceProgressTimer_Tick(object? sender, EventArgs e)
    {
        if (_playingItem == null || _voicePlayer.Source == null)
        {
            return;
        }
        // Capping at the item's duration keeps the waveform marker from running past its end.
        _playingItem.AudioPosition = Math.Min(_playingItem.AudioDurationSeconds, _voicePlayer.Position.TotalSeconds);
    }

    /// <summary>
    /// Can run when nothing is loaded, since the null checks skip the item and button; it is used
    /// before each new recording, on every rebuild, at media end or failure, and when the window
    /// closes.
    /// </summary>
    private void ResetVoicePlayback()
    {
        _voiceProgressTimer.Stop();
        _voicePlayer.Stop();
        _voicePlayer.Close();
        if (_playingItem != null)
        {
            _playingItem.IsAudioPlaying = false;
            _playingItem.AudioPosition = 0;
        }
        if (_playingButton != null)
        {
            _playingButton.Content = "▶";
        }
        _playingItem = null;
        _playingButton = null;
        _playingAttachmentId = null;
        _pendingSeekSeconds = null;
        _resumeAfterSeek = false;
    }

    /// <summary>
    /// Replaces the default button chrome with a Border whose background follows the button's
    /// Background; with radius 21 on a 42 px button the result is a circle, and the template has no
    /// hover or pressed visuals.
    /// </summary>
    private static ControlTemplate RoundButtonTemplate(double radius)
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);
        return new ControlTemplate(typeof(Button)) { VisualTree = border };
    }

    private static void TryDelete(string path)
    {
        // Any exception is swallowed, for example when a file is still in use, so cleanup
        // continues with the remaining files.
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }
}
