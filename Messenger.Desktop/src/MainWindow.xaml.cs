/*
 * Keeps the message list's scroll position steady when the user switches chats and when a batch of
 * messages is applied. Each chat's viewport is saved as a visible message's identifier plus its
 * top offset, with the raw offset as a fallback, and is later restored by scrolling that message
 * back to the same height. A batch must open with MessageBatchStarting and close with
 * MessageBatchCompleted. The shared flags and the generation snapshot let the second call skip its
 * restore if the chat or viewport changed in between. The file also places the chat-actions menu,
 * handles mention picking and link previews, and builds icon-and-label headers for menu items.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Messenger.Desktop.Application;
using Messenger.Desktop.Contracts;
using Messenger.Desktop.ViewModels;
using NAudio.Wave;

namespace Messenger.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set only by MessageBatchStarting once all its checks pass; MessageBatchCompleted does
    /// nothing unless it is set, and clears it in its finally block.
    /// </summary>
    private bool _applyingMessageBatch;
    /// <summary>
    /// Raised while a batch's scroll correction runs; it is lowered later, at Background dispatcher
    /// priority, and only if no new viewport generation has begun.
    /// </summary>
    private bool _restoringHistoryViewport;
    /// <summary>
    /// True when the batch should finish at the bottom, because following was forced or the list
    /// was within 2 px of its end when the batch began.
    /// </summary>
    private bool _batchFollowTail;
    /// <summary>
    /// Copy of _messageViewportGeneration taken when the batch starts; a mismatch at completion
    /// cancels the restore.
    /// </summary>
    private long _batchGeneration;
    /// <summary>
    /// The chat whose history is shown; RememberChatViewport saves a position only for this chat.
    /// </summary>
    private Guid? _displayedHistoryChat;

    private void RememberChatViewport()
    {
        if (_displayedHistoryChat is not { } chatId || _isInitializingMessageViewport) return;
        _messageScroller ??= FindVisualChild<ScrollViewer>(MessagesList);
        // Saves only while the list still holds this chat's messages, so a list that has already
        // switched chats cannot overwrite the saved position with another chat's offsets.
        if (_messageScroller is null || !MessagesList.Items.OfType<MessageListItem>().Any(m => m.ChatId == chatId)) return;
        var anchor = GetFirstVisibleMessageAnchor();
        // AtTail uses a 2 px tolerance: with ScrollableHeight 1200 and VerticalOffset 1199 the gap
        // is 1, so the chat counts as scrolled to the bottom. Anchor is null when no message is
        // visible, and the raw offset serves as the fallback.
        _chatViewports[chatId] = new ChatViewport(
            _messageScroller.ScrollableHeight - _messageScroller.VerticalOffset <= 2,
            (anchor?.Item as MessageListItem)?.Id,
            anchor?.Top ?? 0,
            _messageScroller.VerticalOffset);
    }

    private void RestoreChatViewport(ChatViewport saved)
    {
        // Layout is forced first so that ScrollableHeight and the item visuals reflect the items
        // now in the list.
        MessagesList.UpdateLayout();
        _messageScroller ??= FindVisualChild<ScrollViewer>(MessagesList);
        if (_messageScroller is null) return;
        if (saved.AtTail)
        {
            // The last item is brought into view and measured before ScrollToEnd, so the end
            // reflects its real height; a final layout pass settles the result.
            if (MessagesList.Items.Count > 0) MessagesList.ScrollIntoView(MessagesList.Items[^1]);
            MessagesList.UpdateLayout();
            _messageScroller.ScrollToEnd();
            MessagesList.UpdateLayout();
            return;
        }
        var anchorMessage = MessagesList.Items.OfType<MessageListItem>().FirstOrDefault(m => m.Id == saved.Anchor);
        // The anchor message is gone from the list, so the position falls back to the raw saved
        // offset.
        if (anchorMessage is null)
        {
            _messageScroller.ScrollToVerticalOffset(saved.Offset);
            MessagesList.UpdateLayout();
            return;
        }
        MessagesList.ScrollIntoView(anchorMessage);
        MessagesList.UpdateLayout();
        // Up to four passes move the offset by the gap between the anchor's current top and its
        // saved top. For example, saved 40 and current 130 scrolls down by 90. A pass repeats
        // because scrolling and layout can shift the anchor again; it stops within half a pixel or
        // when the anchor has no visual.
        for (var pass = 0; pass < 4; pass++)
        {
            var visual = GetMessageAnchorVisual(anchorMessage);
            if (visual is null) break;
            var current = visual.TransformToAncestor(_messageScroller).Transform(new Point()).Y;
            var correction = current - saved.Top;
            if (Math.Abs(correction) < 0.5) break;
            // The offset is clamped at 0 so a correction above the top cannot go negative.
            _messageScroller.ScrollToVerticalOffset(Math.Max(0, _messageScroller.VerticalOffset + correction));
            MessagesList.UpdateLayout();
        }
    }

    private void MessageBatchStarting(Guid chatId, bool forceFollow)
    {
        // Only batches for the selected chat, applied outside chat opening and viewport
        // initialization, are captured; otherwise the flag stays false and MessageBatchCompleted
        // does nothing.
        if (DataContext is not MainViewModel vm || vm.SelectedChat?.Id != chatId || vm.IsOpeningChat || _isInitializingMessageViewport) return;
        _messageScroller ??= FindVisualChild<ScrollViewer>(MessagesList);
        if (_messageScroller is null) return;
        _applyingMessageBatch = true;
        _batchGeneration = _messageViewportGeneration;
        StopMessageScroll();
        // Forced following wins; otherwise the same 2 px bottom tolerance used for saved viewports
        // applies.
        _batchFollowTail = forceFollow || _messageScroller.ScrollableHeight - _messageScroller.VerticalOffset <= 2;
        _batchAnchors.Clear();
        // When following the tail, the position needs no anchors.
        if (_batchFollowTail) return;
        foreach (var message in MessagesList.Items.OfType<MessageListItem>())
        {
            var visual = GetMessageAnchorVisual(message);
            if (visual is null) continue;
            var top = visual.TransformToAncestor(_messageScroller).Transform(new Point()).Y;
            // Keeps each message whose visual overlaps the viewport. In a 600 px viewport, an item
            // at top −30 with height 50 (bottom 20) is kept, and an item at top 600 is not.
            // Anchors are added in list order.
            if (top + visual.ActualHeight >= 0 && top < _messageScroller.ActualHeight)
                _batchAnchors.Add((message.Id, top));
        }
    }

    private void MessageBatchCompleted(Guid chatId)
    {
        if (!_applyingMessageBatch) return;
        try
        {
            // A newer viewport generation, a different selected chat or a missing scroller cancels
            // the restore; the finally block still clears the flags.
            if (_batchGeneration != _messageViewportGeneration ||
                DataContext is not MainViewModel vm ||
                vm.SelectedChat?.Id != chatId ||
                _messageScroller is null)
                return;
            _restoringHistoryViewport = true;
            MessagesList.UpdateLayout();
            if (_batchFollowTail)
            {
                // ScrollToEnd runs twice with layout in between, so the second call sees the
                // extent as it stands after the new items are measured.
                _messageScroller.ScrollToEnd();
                MessagesList.UpdateLayout();
                _messageScroller.ScrollToEnd();
                MessagesList.UpdateLayout();
                return;
            }
            // The first saved anchor still present in the view model decides the result. Missing
            // anchors are skipped, and after the first match the method returns whether or not the
            // correction converged.
            foreach (var saved in _batchAnchors)
            {
                var message = vm.Messages.FirstOrDefault(m => m.Id == saved.Id);
                if (message is null) continue;
                MessagesList.ScrollIntoView(message);
                MessagesList.UpdateLayout();
                // Three correction passes match the anchor's current top to the top it had before
                // the batch. The tuple's Offset holds that top, not a scroll offset.
                for (var pass = 0; pass < 3; pass++)
                {
                    var visual = GetMessageAnchorVisual(message);
                    // A return inside the loop ends the whole restore, not just this anchor.
                    if (visual is null) return;
                    var current = visual.TransformToAncestor(_messageScroller).Transform(new Point()).Y;
                    var correction = current - saved.Offset;
                    if (Math.Abs(correction) < 0.5) return;
                    _messageScroller.ScrollToVerticalOffset(Math.Max(0, _messageScroller.VerticalOffset + correction));
                    MessagesList.UpdateLayout();
                }
                return;
            }
        }
        finally
        {
            _applyingMessageBatch = false;
            // The generation is captured so that the deferred reset below cannot clear the flag on
            // behalf of a newer viewport.
            var generation = _messageViewportGeneration;
            // The deferred reset runs at Background priority, below layout and input, so the flag
            // stays up while the corrected scroll settles.
            Dispatcher.BeginInvoke(() =>
            {
                if (generation == _messageViewportGeneration)
                    _restoringHistoryViewport = false;
            }, System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    private readonly IServiceProvider _services;
    private readonly IRealtimeService _realtime;
    private readonly IAvatarService _callAvatars;
    private CallWindow? _activeCallWindow;
    private ConferenceWindow? _activeConferenceWindow;
    private ScrollViewer? _messageScroller;
    private double _scrollTarget;
    private DateTime _scrollFrameAt = DateTime.UtcNow;
    private bool _scrollAnimating;
    private bool _isInitializingMessageViewport, _messageFollowQueued, _loadingOlderFromScroll, _isDraggingMessageScrollbar, _loadOlderAfterScrollbarDrag;
    /// <summary>
    /// Compared with the snapshot taken in MessageBatchStarting and in the deferred reset in
    /// MessageBatchCompleted to detect a viewport that was reset in between.
    /// </summary>
    private long _messageViewportGeneration;
    private Guid? _reactionPickerMessageId;
    public bool AllowCloseWithoutTray { get; set; }
    private ICollectionView? _chatView;
    private bool _groupsOnly;
    private WaveInEvent? _voiceCapture;
    private WaveFileWriter? _voiceWriter;
    private string? _recordingPath;
    private DateTime _recordingStartedAt;
    private bool _recordingFinished;
    private bool _voiceRecordingPaused;
    private DateTime? _voicePauseStartedAt;
    private TimeSpan _voicePausedDuration;
    private bool _sendVoiceWhenStopped;
    private double? _pendingPreviewSeekSeconds;
    private bool _resumePreviewAfterOpen;
    private Guid? _playingAttachmentId;
    private AttachmentListItem? _playingVoiceItem;
    private double? _pendingAttachmentSeekSeconds;
    private bool _resumeAttachmentAfterSeek;

    private void ChatActions_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.ContextMenu is { } menu)
        {
            // The menu opens downwards only: otherwise the chat list, moving under the cursor,
            // could come up over the item and close the menu through MouseLeave.
            menu.PlacementTarget = button;
            menu.Placement = PlacementMode.Custom;
            // Aligns the menu's right edge with the button's right edge, 4 px below it. For
            // example, a 30 px button and a 200 px menu give x = −170.
            menu.CustomPopupPlacementCallback = (popup, target, _) =>
                [new CustomPopupPlacement(new Point(target.Width - popup.Width, target.Height + 4), PopupPrimaryAxis.Horizontal)];
            menu.IsOpen = true;
        }
        // The click is marked handled even when the button has no menu, so it does not bubble
        // further.
        e.Handled = true;
    }
    /// <summary>
    /// Every time the picker loads, it shows the candidates from the top.
    /// </summary>
    private void MentionPickerScroll_Loaded(object sender, RoutedEventArgs e) =>
        ((ScrollViewer)sender).ScrollToTop();

    private void MentionPickerList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not ListBox list || list.SelectedItem is not MentionCandidateItem m ||
            DataContext is not MainViewModel vm) return;
        vm.SelectMentionCommand.Execute(m);
        // After the command runs, the composer's mention names are copied into the input. Clearing
        // the selection lets the same candidate be picked again.
        MessageInput.MentionNames = vm.ComposerMentionNames;
        list.SelectedItem = null;
    }

    // Clicking an @mention opens the user's profile, not a chat with them.
    private void MentionText_MentionClicked(object sender, MentionClickedEventArgs e)
    {
        // The command runs only when CanExecute accepts the mention.
        if (DataContext is MainViewModel vm && vm.OpenMentionProfileCommand.CanExecute(e.Mention))
            vm.OpenMentionProfileCommand.Execute(e.Mention);
    }

    // Opens the preview's link in the default browser.
    private void LinkPreview_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element || element.Tag is not LinkPreviewDto preview) return;
        // Only absolute http or https URLs are opened; any other scheme is silently ignored.
        if (!Uri.TryCreate(preview.Url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return;
        try
        {
            // UseShellExecute hands the URL to the system's default handler.
            Process.Start(new ProcessStartInfo(preview.Url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // A launch failure is reported in the status line instead of propagating.
            if (DataContext is MainViewModel vm) vm.Status = $"Не удалось открыть ссылку: {ex.Message}";
        }
    }

    private void About_Click(object sender, RoutedEventArgs e) =>
        new AboutWindow { Owner = this }.ShowDialog();

    // Opens the favourites window.
    private async void Favorites_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        // Favourites finish loading before the modal window opens, so it starts with data.
        await vm.LoadFavoritesAsync();
        new FavoritesWindow(vm) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// The icon is a text glyph drawn in Segoe UI Symbol in a fixed 23 px column plus an 8 px gap,
    /// so labels line up across menu items.
    /// </summary>
    private static StackPanel MessageActionHeader(string icon, string label)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(new TextBlock
        {
            Text = icon,
            Width = 23,
            Margin = new Thickness(0, -1, 8, 0),
            FontFamily = new FontFamily("Segoe UI Symbol"),
            FontSize = 16,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
        panel.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
        return panel;
    }

    private static StackPanel CallActionHeader(
        string action,
        string label,
        Brush? brush = null)
    {
        // With no brush given, a fixed grey-blue colour is used.
        brush ??= new SolidColorBrush(Color.FromRgb(84, 101, 111));
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        var icon = new Grid
        {
            Width = 23,
            Height = 20,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // "audio" draws a filled shape and the other known actions draw stroked outlines; any
        // unknown action string falls through to the last outline.
        System.Windows.Shapes.Path path = action switch
        {
            "audio" => new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M22,16.92 V19.92 A2,2 0 0 1 19.82,21.92 A19.79,19.79 0 0 1 2.08,4.18 A2,2 0 0 1 4.07,2 H7.07 A2,2 0 0 1 9.07,3.72 C9.2,4.62 9.42,5.5 9.74,6.34 A2,2 0 0 1 9.29,8.45 L8.02,9.72 A16,16 0 0 0 14.28,15.98 L15.55,14.71 A2,2 0 0 1 17.66,14.26 C18.5,14.58 19.38,14.8 20.28,14.93 A2,2 0 0 1 22,16.92 Z"),
                Fill = brush,
                Stretch = Stretch.Uniform
            },
            "video" => new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M3,6 H15 C16.1,6 17,6.9 17,8 V16 C17,17.1 16.1,18 15,18 H3 C1.9,18 1,17.1 1,16 V8 C1,6.9 1.9,6 3,6 Z M17,10 L22,7.5 V16.5 L17,14"),
                Stroke = brush,
                StrokeThickness = 1.8,
                Fill = Brushes.Transparent,
                StrokeLineJoin = PenLineJoin.Round,
                Stretch = Stretch.Uniform
            },
            "message" => new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M4,4.5 H20 C21.1,4.5 22,5.4 22,6.5 V15.5 C22,16.6 21.1,17.5 20,17.5 H10 L5,21 V17.5 H4 C2.9,17.5 2,16.6 2,15.5 V6.5 C2,5.4 2.9,4.5 4,4.5 Z M6,9 H18 M6,13 H15"),
                Stroke = brush,
                StrokeThickness = 1.7,
                Fill = Brushes.Transparent,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                Stretch = Stretch.Uniform
            },
            "profile" => new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M12,3 A9,9 0 1 1 12,21 A9,9 0 1 1 12,3 M12,8 V8.2 M12,11.3 V16"),
                Stroke = brush,
                StrokeThickness = 1.6,
                Fill = Brushes.Transparent,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Stretch = Stretch.Uniform
            },
            _ => new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M5,7 H19 M9,7 V4 H15 V7 M7,7 V20 H17 V7 M10,10 V17 M14,10 V17"),
                Stroke = brush,
                StrokeThickness = 1.7,
                Fill = Brushes.Transparent,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Stretch = Stretch.Uniform
            }
        };
        icon.Children.Add(path);
        panel.Children.Add(icon);
        panel.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
        return panel;
    }

    private static StackPanel DeleteMessageActionHeader()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        // The 17 px Viewbox scales the path to fit, and its margins of 3 and 11 make a 31 px
        // column, matching the 23 + 8 px of the other headers.
        var icon = new Viewbox
        {
            Width = 17,
            Height = 17,
            Margin = new Thickness(3, 0, 11, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M5,6 H19 M9,6 V4 H15 V6 M7,6 L8,20 H16 L17,6 M10,10 V17 M14,10 V17"),
                Stroke = Brushes.Crimson,
                StrokeThickness = 1.8,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round
            }
        };
        panel.Children.Add(icon);
        panel.Children.Add(new TextBlock { Text = "Удалить у всех", VerticalAlignment = VerticalAlignment.Center });
        return panel;
    }

    private static StackPanel CopyMessageActionHeader()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        // Same 3 + 17 + 11 px column as the delete header, so the copy label lines up with the
        // others.
        var icon = new Viewbox
        {
            Width = 17,
            Height = 17,
            Margin = new Thickness(3, 0, 11, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M8,4 H19 V16 H17 M16,8 H5 V20 H16 Z"),
                Stroke = Brushes.SlateGray,
                StrokeThickness = 1.7,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round
            }
        };
        panel.Children.Add(icon);
        panel.Children.Add(new TextBlock { Text = "Копировать", VerticalAlignment = VerticalAlignment.Center });
        return panel;
    }

}
