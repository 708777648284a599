/*
 * Builds the per-message actions of the chat view and wires the window to its view model, realtime
 * service and voice player. Right-clicking a non-system message bubble builds a fresh context menu
 * from the message's current state: a quick-reaction strip, reply, personal reply in groups,
 * favorite, info, forward, copy and delete. The strip's plus button hands off to the shared emoji
 * popup and stores the target in _reactionPickerMessageId. Clicking a reply preview pages in older
 * history until the quoted message is present, then centers and briefly highlights it. The
 * constructor subscribes to events that the Closed handler unsubscribes, and several preview
 * handlers close the emoji popup when the chat changes or the chat background is clicked.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Messenger.Desktop.Application;
using Messenger.Desktop.ViewModels;

namespace Messenger.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Returns without marking the event handled when the sender has no MessageListItem as
    /// DataContext, the message is a system one, or the window's DataContext is not a
    /// MainViewModel. The menu is rebuilt on every right-click, so enabled states and the favorite
    /// label come from the message at that moment.
    /// </summary>
    private void MessageBubble_RightClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: MessageListItem message } element || message.IsSystem ||
            DataContext is not MainViewModel vm)
        {
            return;
        }

        var menu = new ContextMenu
        {
            PlacementTarget = element,
            Style = (Style)FindResource("GroupMemberContextMenuStyle")
        };
        // Reply needs a non-deleted message and a chat the view model allows sending to.
        var replyItem = new MenuItem
        {
            Header = MessageActionHeader("↩", "Ответить"),
            Style = (Style)FindResource("GroupMemberMenuItemStyle"),
            IsEnabled = !message.IsDeleted && vm.CanSendToSelectedChat
        };
        replyItem.Click += (_, _) => vm.StartReplyCommand.Execute(message);
        MenuItem? personalReplyItem = null;
        MenuItem? personalMessageItem = null;
        // Personal actions appear only in group chats, for other users' non-deleted messages whose
        // sender is found in the participant list. If Participants is null or the sender is
        // missing, both items stay null and are not added.
        if (vm.SelectedChat is { IsGroup: true } group &&
            !message.IsOwn &&
            !message.IsDeleted &&
            group.Chat.Participants?.FirstOrDefault(user => user.Id == message.Message.SenderId) is { } author)
        {
            var quote = message.ReplySelectionPreviewText.Trim();
            // Long quotes are cut to 177 characters plus an ellipsis. A 200-character preview
            // becomes 178 characters.
            if (quote.Length > 180)
            {
                quote = string.Concat(quote.AsSpan(0, 177), "…");
            }

            personalReplyItem = new MenuItem
            {
                Header = MessageActionHeader("↪", "Ответить лично"),
                Style = (Style)FindResource("GroupMemberMenuItemStyle")
            };
            // The personal reply passes the author, the message id, a label of the form "sender ·
            // group title" and the trimmed quote. The plain personal message below passes only the
            // author.
            personalReplyItem.Click += async (_, _) =>
                await vm.OpenPrivateChatAsync(author, message.Id, message.SenderDisplayName + " · " + group.Title, quote);
            personalMessageItem = new MenuItem
            {
                Header = CallActionHeader("message", "Написать", null),
                Style = (Style)FindResource("GroupMemberMenuItemStyle")
            };
            personalMessageItem.Click += async (_, _) =>
                await vm.OpenPrivateChatAsync(author);
        }
        var infoItem = new MenuItem
        {
            Header = MessageActionHeader("ⓘ", "Информация"),
            Style = (Style)FindResource("GroupMemberMenuItemStyle"),
            IsEnabled = !message.IsDeleted
        };
        infoItem.Click += (_, _) => vm.OpenMessageInfoCommand.Execute(message);
        var forwardItem = new MenuItem
        {
            Header = MessageActionHeader("↗", "Переслать"),
            Style = (Style)FindResource("GroupMemberMenuItemStyle"),
            IsEnabled = !message.IsDeleted
        };
        forwardItem.Click += (_, _) => vm.OpenForwardPickerCommand.Execute(message);
        // Copy is enabled only when the text has non-whitespace content and the message is not
        // deleted.
        var copyItem = new MenuItem
        {
            Header = CopyMessageActionHeader(),
            Style = (Style)FindResource("GroupMemberMenuItemStyle"),
            IsEnabled = !string.IsNullOrWhiteSpace(message.Text) && !message.IsDeleted
        };
        copyItem.Click += (_, _) => Clipboard.SetText(message.Text);
        var favoriteItem = new MenuItem
        {
            Header = MessageActionHeader(message.IsFavorite ? "★" : "☆",
                message.IsFavorite ? "Убрать из избранного" : "В избранное"),
            Style = (Style)FindResource("GroupMemberMenuItemStyle"),
            IsEnabled = !message.IsDeleted
        };
        favoriteItem.Click += async (_, _) => await vm.ToggleFavoriteAsync(message);
        // The reaction strip is built only for non-deleted messages.
        if (!message.IsDeleted)
        {
            var reactions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(2, 0, 2, 0)
            };
            // Each quick reaction closes the menu before awaiting the toggle, so the menu is gone
            // while the toggle runs.
            foreach (var emoji in new[] { "👍", "❤️", "😂", "😮", "😢", "🙏" })
            {
                var reactionButton = new Button
                {
                    Content = new TwemojiTextBlock { EmojiText = emoji, FontSize = 10, Foreground = Brushes.Black },
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Padding = new Thickness(5, 2, 5, 2),
                    Cursor = Cursors.Hand,
                    Focusable = false,
                    FocusVisualStyle = null
                };
                reactionButton.Click += async (_, _) =>
                {
                    menu.IsOpen = false;
                    await vm.ToggleReactionAsync(message.Id, emoji);
                };
                reactions.Children.Add(reactionButton);
            }

            reactions.Children.Add(new Border
            {
                Width = 1,
                Height = 22,
                Background = new SolidColorBrush(Color.FromRgb(238, 241, 242)),
                Margin = new Thickness(3, 0, 4, 0)
            });
            // The plus glyph is two thin crossed Borders, 10 by 1.4 and 1.4 by 10, centered in one
            // Grid cell.
            var plusIcon = new Grid();
            plusIcon.Children.Add(new Border
            {
                Width = 10,
                Height = 1.4,
                Background = new SolidColorBrush(Color.FromRgb(84, 101, 111)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            });
            plusIcon.Children.Add(new Border
            {
                Width = 1.4,
                Height = 10,
                Background = new SolidColorBrush(Color.FromRgb(84, 101, 111)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            });
            var expandReaction = new Button
            {
                Content = plusIcon,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand,
                ToolTip = "Другие реакции",
                Focusable = false,
                FocusVisualStyle = null
            };
            // The full picker is queued on the dispatcher instead of being opened inline, so it
            // opens after the current click handling and the menu close have run.
            expandReaction.Click += (_, _) =>
            {
                menu.IsOpen = false;
                Dispatcher.BeginInvoke(() => OpenFullReactionPicker(element, message, vm));
            };
            reactions.Children.Add(new Border
            {
                Width = 26,
                Height = 26,
                CornerRadius = new CornerRadius(13),
                BorderBrush = new SolidColorBrush(Color.FromRgb(220, 225, 228)),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 2, 0),
                Child = expandReaction
            });
            // The strip sits in a non-focusable MenuItem with StaysOpenOnClick, so a click on its
            // padding does not close the menu. Only the buttons inside close it, and they do so
            // explicitly.
            menu.Items.Add(new MenuItem
            {
                Header = new Border
                {
                    Background = Brushes.White,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(238, 241, 242)),
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Padding = new Thickness(5, 4, 5, 4),
                    Child = reactions
                },
                Style = (Style)FindResource("GroupMemberMenuItemStyle"),
                Padding = new Thickness(0),
                Focusable = false,
                StaysOpenOnClick = true
            });
        }

        // The order of these calls is the order shown: reactions, reply, the optional personal
        // pair, favorite, info, forward, copy, then delete.
        menu.Items.Add(replyItem);
        if (personalReplyItem is not null && personalMessageItem is not null)
        {
            menu.Items.Add(personalReplyItem);
            menu.Items.Add(personalMessageItem);
        }
        menu.Items.Add(favoriteItem);
        menu.Items.Add(infoItem);
        menu.Items.Add(forwardItem);
        menu.Items.Add(copyItem);
        // Delete for everyone is offered only on the user's own non-deleted messages and is placed
        // after a separator.
        if (message.IsOwn && !message.IsDeleted)
        {
            var deleteItem = new MenuItem
            {
                Header = DeleteMessageActionHeader(),
                Foreground = Brushes.Crimson,
                Style = (Style)FindResource("GroupMemberMenuItemStyle")
            };
            deleteItem.Click += async (_, _) => await vm.DeleteMessageForEveryoneAsync(message);
            menu.Items.Add(new Separator());
            menu.Items.Add(deleteItem);
        }

        // The menu is attached to the bubble and opened here. Marking the event handled stops the
        // right-click from routing further.
        element.ContextMenu = menu;
        menu.IsOpen = true;
        e.Handled = true;
    }

    /// <summary>
    /// Remembers which message the popup is for, so the chat-change and background-click handlers
    /// below can clear it. The category and search are reset and the filter is reapplied before
    /// display. Focus is deferred so the search box is focused after the popup opens.
    /// </summary>
    private void OpenFullReactionPicker(FrameworkElement target, MessageListItem message, MainViewModel vm)
    {
        _reactionPickerMessageId = message.Id;
        EmojiPopup.PlacementTarget = target;
        EmojiPopup.IsOpen = true;
        _emojiCategory = "Люди";
        EmojiSearch.Text = "";
        ApplyEmojiFilter();
        Dispatcher.BeginInvoke(() => EmojiSearch.Focus());
    }

    /// <summary>
    /// Each reaction chip carries its ReactionListItem in Tag, which supplies both the message id
    /// and the emoji to toggle.
    /// </summary>
    private async void Reaction_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: ReactionListItem reaction } &&
            DataContext is MainViewModel viewModel)
        {
            await viewModel.ToggleReactionAsync(reaction.MessageId, reaction.Emoji);
        }
    }

    /// <summary>
    /// The right-click is marked handled before the await, while it is still routing. Details are
    /// loaded by message id only.
    /// </summary>
    private async void Reaction_RightClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Button { Tag: ReactionListItem reaction } ||
            DataContext is not MainViewModel viewModel)
        {
            return;
        }

        e.Handled = true;
        await viewModel.OpenReactionDetailsAsync(reaction.MessageId);
    }

    private async void ReplyPreview_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: MessageListItem { ReplyToMessageId: { } replyId } } ||
            DataContext is not MainViewModel vm)
        {
            return;
        }

        // Marked handled before the awaits, while the click is still routing, so it does not
        // bubble to parent handlers.
        e.Handled = true;
        // At most 100 iterations, and the loop stops as soon as the target appears in Messages.
        // While a load is in progress it waits 40 ms, which still uses an attempt, so a stuck load
        // ends after about 4 seconds. It stops early when no older history remains. A target three
        // pages back costs three LoadOlderAsync calls.
        for (var attempt = 0;
             attempt < 100 && vm.Messages.All(message => message.Id != replyId);
             attempt++)
        {
            if (vm.IsLoadingMessages)
            {
                await Task.Delay(40);
                continue;
            }
            if (!vm.HasMoreMessages)
            {
                break;
            }
            await vm.LoadOlderAsync();
        }

        // If the target is still absent after paging, a status message is shown and nothing
        // scrolls or highlights.
        var original = vm.Messages.FirstOrDefault(message => message.Id == replyId);
        if (original is null)
        {
            vm.Status = "Исходное сообщение недоступно";
            return;
        }

        // The list may not have generated a container for the item yet. A layout pass is forced
        // first, and if that is not enough, ScrollIntoView realizes the item and the lookup is
        // repeated.
        MessagesList.UpdateLayout();
        var container = MessagesList.ItemContainerGenerator.ContainerFromItem(original) as FrameworkElement;
        if (container is null)
        {
            MessagesList.ScrollIntoView(original);
            MessagesList.UpdateLayout();
            container = MessagesList.ItemContainerGenerator.ContainerFromItem(original) as FrameworkElement;
        }
        if (container is not null)
        {
            _messageScroller ??= FindVisualChild<ScrollViewer>(MessagesList);
            if (_messageScroller is not null)
            {
                // Centers the item. The target offset is current offset + item top − (viewport −
                // item height) / 2. For offset 500, top 300, viewport 600 and height 100, the
                // result is 500 + 300 − 250 = 550, which leaves the item's top 250 px below the
                // viewport top.
                var position = container.TransformToAncestor(MessagesList)
                    .Transform(new Point(0, 0)).Y;
                AnimateMessageScroll(_messageScroller.VerticalOffset + position -
                    (_messageScroller.ViewportHeight - container.ActualHeight) / 2);
            }
        }
        // The highlight is shown for 1.8 seconds even when no container or scroller was found.
        original.IsReplyTargetHighlighted = true;
        await Task.Delay(1800);
        original.IsReplyTargetHighlighted = false;
    }

    private readonly List<(Guid Id, double Offset)> _batchAnchors = [];
    private readonly Dictionary<Guid, ChatViewport> _chatViewports = [];
    public ObservableCollection<EmojiItem> EmojiItems { get; } = [];
    public ObservableCollection<EmojiPickerRow> EmojiRows { get; } = [];
    private string _emojiCategory = "Люди";
    private readonly List<string> _recentEmojis = [];
    /// <summary>
    /// Ticks every 250 ms into RecordingTimer_Tick.
    /// </summary>
    private readonly DispatcherTimer _recordingTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(250)
    };
    /// <summary>
    /// Runs at Render priority every 25 ms and drives VoiceProgressTimer_Tick.
    /// </summary>
    private readonly DispatcherTimer _voiceProgressTimer = new(DispatcherPriority.Render)
    {
        Interval = TimeSpan.FromMilliseconds(25)
    };
    /// <summary>
    /// A single player shared by the voice handlers. Its events are wired in the constructor and it
    /// is closed when the window closes.
    /// </summary>
    private readonly System.Windows.Media.MediaPlayer _voicePlayer = new();
    private double _recordingDurationSeconds = 1;
    private readonly List<double> _liveVoiceSamples = [];
    /// <summary>
    /// Every path stored here is passed to TryDelete when the window closes.
    /// </summary>
    private readonly Dictionary<Guid, string> _voiceFiles = [];

    /// <summary>
    /// InitializeComponent must run first, because the following calls and handlers use named
    /// elements. Each view-model, realtime and collection subscription made here has a matching
    /// unsubscribe in the Closed handler.
    /// </summary>
    public MainWindow(MainViewModel vm, IServiceProvider services)
    {
        InitializeComponent();
        CollectLayoutArrays();
        AttachLayoutHandlers();
        ConnectPasswordInputs(vm);
        DataContext = vm;
        _services = services;
        _realtime = services.GetRequiredService<IRealtimeService>();
        _callAvatars = services.GetRequiredService<IAvatarService>();
        LoadRecentEmojis();
        ApplyEmojiFilter();
        _realtime.EventReceived += Realtime_CallEventReceived;
        vm.PropertyChanged += ViewModel_PropertyChanged;
        vm.Messages.CollectionChanged += MessagesChanged;
        vm.InitialMessagesLoading += InitialMessagesLoading;
        vm.InitialMessagesLoaded += InitialMessagesLoaded;
        vm.MessageBatchStarting += MessageBatchStarting;
        vm.MessageBatchCompleted += MessageBatchCompleted;
        // Runs on the UI thread via Dispatcher.Invoke. A non-empty message is passed to the login
        // view model's status. The application's main window is switched to the login window
        // before this one closes. AllowCloseWithoutTray is set just before Close().
        vm.LoggedOut += message => Dispatcher.Invoke(() =>
        {
            var login = _services.GetRequiredService<LoginWindow>();
            if (!string.IsNullOrWhiteSpace(message) &&
                login.DataContext is Messenger.Desktop.ViewModels.LoginViewModel loginViewModel)
            {
                loginViewModel.Status = message;
            }
            System.Windows.Application.Current.MainWindow = login;
            login.Show();
            AllowCloseWithoutTray = true;
            Close();
        });
        // The scroller can only be found once the visual tree exists. Thumb drag events are
        // attached with AddHandler on the list so scrollbar drags inside the template reach these
        // handlers. If a chat finished loading before Loaded ran, InitialMessagesLoaded is
        // replayed so that state is not missed.
        Loaded += (_, _) =>
        {
            _messageScroller = FindVisualChild<ScrollViewer>(MessagesList);
            MessagesList.AddHandler(Thumb.DragStartedEvent,
                new DragStartedEventHandler(MessageScrollbar_DragStarted));
            MessagesList.AddHandler(Thumb.DragCompletedEvent,
                new DragCompletedEventHandler(MessageScrollbar_DragCompleted));
            _chatView = CollectionViewSource.GetDefaultView(vm.Chats);
            ApplyChatRailFilter();
            if (vm is { SelectedChat: not null, IsOpeningChat: true, IsLoadingMessages: false })
            {
                InitialMessagesLoaded(vm.SelectedChat.Id, vm.ChatHistoryVersion);
            }
        };
        _recordingTimer.Tick += RecordingTimer_Tick;
        _voiceProgressTimer.Tick += VoiceProgressTimer_Tick;
        _voicePlayer.MediaOpened += PreviewVoicePlayer_MediaOpened;
        // After a finished recording's preview ends, the player is rewound to zero and the button
        // offers a replay. In any other case, playback is reset.
        _voicePlayer.MediaEnded += (_, _) =>
        {
            if (_recordingFinished && PauseVoiceGlyph is not null)
            {
                _voiceProgressTimer.Stop();
                _voicePlayer.Stop();
                _voicePlayer.Position = TimeSpan.Zero;
                PauseVoiceGlyph.Text = "▶";
                PauseVoiceButton.ToolTip = "Прослушать заново";
                LiveRecordingWaveform.Position = 0;
                UpdateRecordingPreviewTime(0);
            }
            else
            {
                ResetVoicePlayback();
            }
        };
        // A failed finished-recording preview stops progress and shows the failure in the tooltip.
        // Other failures reset playback.
        _voicePlayer.MediaFailed += (_, _) =>
        {
            if (_recordingFinished && PauseVoiceGlyph is not null)
            {
                _voiceProgressTimer.Stop();
                PauseVoiceGlyph.Text = "▶";
                PauseVoiceButton.ToolTip = "Не удалось воспроизвести";
            }
            else
            {
                ResetVoicePlayback();
            }
        };
        // Increments _messageViewportGeneration first, then unsubscribes everything the
        // constructor hooked. It stops history sync, scrolling and recording, closes the player,
        // and tries to delete each stored voice file.
        Closed += (_, _) =>
        {
            _messageViewportGeneration++;
            _realtime.EventReceived -= Realtime_CallEventReceived;
            vm.PropertyChanged -= ViewModel_PropertyChanged;
            _activeCallWindow?.Close();
            vm.Messages.CollectionChanged -= MessagesChanged;
            vm.InitialMessagesLoading -= InitialMessagesLoading;
            vm.InitialMessagesLoaded -= InitialMessagesLoaded;
            vm.MessageBatchStarting -= MessageBatchStarting;
            vm.MessageBatchCompleted -= MessageBatchCompleted;
            vm.StopHistorySynchronization();
            StopMessageScroll();
            CleanupVoiceRecording(true);
            _voiceProgressTimer.Stop();
            _voicePlayer.Close();
            foreach (var file in _voiceFiles.Values)
            {
                TryDelete(file);
            }
        };
    }

    private void AudioCall_Click(object sender, RoutedEventArgs e) => StartCall(false);

    /// <summary>
    /// Switching chats closes the reaction picker, but only when it is open for a message.
    /// </summary>
    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MainViewModel.SelectedChat) || _reactionPickerMessageId is null)
        {
            return;
        }

        _reactionPickerMessageId = null;
        EmojiPopup.IsOpen = false;
    }

    /// <summary>
    /// While the popup is open, a right-click that lands inside a list item keeps it open, because
    /// the walk up the visual tree finds a ListBoxItem. A right-click on the list background clears
    /// the target and closes it.
    /// </summary>
    private void MessagesList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!EmojiPopup.IsOpen)
        {
            return;
        }

        for (DependencyObject? source = e.OriginalSource as DependencyObject;
             source is not null;
             source = VisualTreeHelper.GetParent(source))
        {
            if (source is ListBoxItem)
            {
                return;
            }
        }

        _reactionPickerMessageId = null;
        EmojiPopup.IsOpen = false;
    }

    private void Window_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e) =>
        CloseEmojiPickerOnChatBackgroundClick(e);

    private void Window_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) =>
        CloseEmojiPickerOnChatBackgroundClick(e);

    /// <summary>
    /// Applies only while the popup is open and the mouse is over the message list. Clicks inside a
    /// message row leave the popup alone, and any other click there dismisses it and forgets the
    /// target message.
    /// </summary>
    private void CloseEmojiPickerOnChatBackgroundClick(MouseButtonEventArgs e)
    {
        if (!EmojiPopup.IsOpen || !MessagesList.IsMouseOver)
        {
            return;
        }

        for (DependencyObject? source = e.OriginalSource as DependencyObject;
             source is not null;
             source = VisualTreeHelper.GetParent(source))
        {
            if (source is ListBoxItem)
            {
                return;
            }
        }

        _reactionPickerMessageId = null;
        EmojiPopup.IsOpen = false;
    }

}
