/*
 * Launches one-to-one calls and group video conferences, answers incoming call invites, and drives
 * the call-history context menu. Most of the code keeps the message list's scroll position
 * coherent: it follows new messages, sets up or restores the viewport when a chat opens, and loads
 * older history near the top without moving the visible messages. `_activeCallWindow` and
 * `_activeConferenceWindow` allow one window of each kind at a time. `_messageViewportGeneration`
 * is captured before deferred or awaited work and compared afterwards; `InitialMessagesLoading`
 * increments it, so work queued for a previous chat aborts. Flags such as
 * `_isInitializingMessageViewport`, `_applyingMessageBatch` and `_restoringHistoryViewport` mute
 * the scroll and collection handlers while the code moves the viewport itself.
 */
using System.Collections.Specialized;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Messenger.Desktop.Application;
using Messenger.Desktop.Contracts;
using Messenger.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace Messenger.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Goes through StartCall, so the deleted-peer check and the single-call-window rule apply here
    /// too.
    /// </summary>
    private void VideoCall_Click(object sender, RoutedEventArgs e) => StartCall(true);

    private async void GroupConference_Click(object sender, RoutedEventArgs e)
    {
        // Conferences are only for group chats; with any other selection the click does nothing.
        if (DataContext is not MainViewModel { SelectedChat: { IsGroup: true } chat })
        {
            return;
        }

        // At most one conference window exists; a visible one is brought forward instead of
        // joining a second time.
        if (_activeConferenceWindow is { IsVisible: true })
        {
            _activeConferenceWindow.Activate();
            return;
        }

        try
        {
            // Joining comes first because its result says whether this user is a moderator and is
            // handed to the window.
            var join = await _services.GetRequiredService<IMessengerApi>()
                .JoinVideoConferenceAsync(chat.Id);
            if (join.IsModerator)
            {
                await _services.GetRequiredService<IMessengerApi>()
                    .StartVideoConferenceAsync(chat.Id);
            }

            var window = new ConferenceWindow(join, chat.Title, _realtime, chat.Id)
            {
                Owner = this,
            };
            _activeConferenceWindow = window;
            // The field is cleared only if it still holds this window, so closing an older window
            // cannot wipe the reference to a newer one.
            window.Closed += (_, _) =>
            {
                if (ReferenceEquals(_activeConferenceWindow, window))
                {
                    _activeConferenceWindow = null;
                }
            };
            window.Show();
        }
        catch (Exception ex)
        {
            // Any failure from joining, starting or creating the window is shown as a warning, so
            // no exception escapes this async void handler.
            MessageBox.Show(ex.Message, "Видеоконференция", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void JoinConferenceFromMessage_Click(object sender, RoutedEventArgs e)
    {
        // Acts only when the clicked message belongs to the group chat that is currently selected.
        if (sender is not FrameworkElement { DataContext: MessageListItem message }
            || DataContext is not MainViewModel { SelectedChat.IsGroup: true, SelectedChat.Id: var chatId })
        {
            return;
        }

        if (chatId != message.ChatId)
        {
            return;
        }

        // Reuses the conference handler, which reads the chat from the view model rather than from
        // the message.
        GroupConference_Click(sender, e);
    }

    private void CallHistoryCall_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: CallHistoryItem call })
        {
            return;
        }

        // Repeats the call with the same media type the history entry recorded.
        StartCallFromHistory(call, call.IsVideo);
    }

    private void StartCallFromHistory(CallHistoryItem call, bool isVideo)
    {
        // A visible call window takes focus instead, so a second call cannot start alongside it.
        if (_activeCallWindow is { IsVisible: true })
        {
            _activeCallWindow.Activate();
            return;
        }

        // Each outgoing call gets a fresh call id, and the final false marks it as outgoing.
        OpenCallWindow(call.OtherUserId, Guid.NewGuid(), call.OtherDisplayName, isVideo, false);
    }

    private void CallHistoryItem_Click(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not MainViewModel vm)
        {
            return;
        }

        // Walks up from the clicked visual to the first element bound to a CallHistoryItem; clicks
        // outside any entry change nothing.
        for (var source = e.OriginalSource as DependencyObject; source is not null; source = VisualTreeHelper.GetParent(source))
        {
            if (source is FrameworkElement { DataContext: CallHistoryItem call })
            {
                vm.SelectedCall = call;
                return;
            }
        }
    }

    private void CallHistoryItem_RightClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not MainViewModel vm)
        {
            return;
        }

        var source = e.OriginalSource as DependencyObject;
        FrameworkElement? item = null;
        CallHistoryItem? call = null;
        // Same upward walk as the left-click handler, but it also keeps the element so the menu
        // can be placed on it.
        while (source is not null)
        {
            if (source is FrameworkElement { DataContext: CallHistoryItem historyItem } element)
            {
                item = element;
                call = historyItem;
                break;
            }

            source = VisualTreeHelper.GetParent(source);
        }

        if (item is null || call is null)
        {
            return;
        }

        // The right-clicked entry becomes the selected call before its menu appears.
        vm.SelectedCall = call;
        // FindResource throws if either style key is absent from the resources in scope.
        var itemStyle = (Style)FindResource("GroupMemberMenuItemStyle");
        var menu = new ContextMenu
        {
            PlacementTarget = item,
            Placement = PlacementMode.MousePoint,
            Style = (Style)FindResource("GroupMemberContextMenuStyle"),
        };

        // Every handler closes over the same call, so each action targets the entry that was
        // right-clicked even if the selection changes later.
        var audio = CreateCallHistoryMenuItem("audio", "Аудиовызов", null);
        audio.Click += (_, _) => StartCallFromHistory(call, false);
        var video = CreateCallHistoryMenuItem("video", "Видеовызов", null);
        video.Click += (_, _) => StartCallFromHistory(call, true);
        var message = CreateCallHistoryMenuItem("message", "Написать", null);
        message.Click += async (_, _) =>
        {
            // The chat with the call's peer opens on the chats tab.
            NavigationTabs.SelectedIndex = 0;
            await vm.OpenCallChatAsync(call);
        };
        var profile = CreateCallHistoryMenuItem("profile", "Просмотреть профиль", null);
        profile.Click += (_, _) => vm.OpenCallProfile(call);
        var delete = CreateCallHistoryMenuItem("delete", "Удалить запись", Brushes.Crimson);
        delete.Foreground = Brushes.Crimson;
        delete.Click += async (_, _) => await vm.DeleteCallAsync(call);

        menu.Items.Add(audio);
        menu.Items.Add(video);
        menu.Items.Add(new Separator());
        menu.Items.Add(message);
        menu.Items.Add(profile);
        menu.Items.Add(new Separator());
        menu.Items.Add(delete);
        // A new menu is built and opened on each right-click; marking the event handled stops it
        // from travelling further.
        item.ContextMenu = menu;
        menu.IsOpen = true;
        e.Handled = true;
    }

    private void StartCall(bool isVideo)
    {
        // Needs a selected peer that is not deleted; otherwise no call starts.
        if (DataContext is not MainViewModel { SelectedPeer: { IsDeleted: false } peer })
        {
            return;
        }

        if (_activeCallWindow is { IsVisible: true })
        {
            _activeCallWindow.Activate();
            return;
        }

        OpenCallWindow(peer.Id, Guid.NewGuid(), peer.DisplayName, isVideo, false);
    }

    private void Realtime_CallEventReceived(object? sender, object? value)
    {
        // Conference presence only updates a participant count; it is posted to the dispatcher so
        // the view model is touched on the UI thread.
        if (value is ConferencePresenceEvent presence)
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (DataContext is MainViewModel vm)
                    vm.ApplyConferenceParticipantCount(presence.ChatId, presence.Count);
            });
            return;
        }
        if (value is not CallInviteEvent invite) return;

        // Invites are handled on the UI thread because they create windows.
        Dispatcher.BeginInvoke(async () =>
        {
            if (_activeCallWindow is { IsVisible: true })
            {
                // While a call window is visible, the invite is rejected with the reason "busy"
                // and no second window opens.
                await _realtime.RejectCallAsync(invite.CallerId, invite.CallId, "busy");
                return;
            }

            // The true flag opens the window in incoming mode; the system sound plays after the
            // window is shown.
            OpenCallWindow(invite.CallerId, invite.CallId, invite.CallerDisplayName, invite.IsVideo, true);
            SystemSounds.Asterisk.Play();
        });
    }

    private void OpenCallWindow(Guid peerId, Guid callId, string peerName, bool isVideo, bool incoming)
    {
        var window = new CallWindow(_realtime, _callAvatars, peerId, callId, peerName, isVideo, incoming)
        {
            Owner = this,
        };
        // Replaces the tracked window unconditionally; callers check for a visible one before
        // calling.
        _activeCallWindow = window;
        window.CallClosed += (_, _) =>
        {
            if (ReferenceEquals(_activeCallWindow, window))
            {
                _activeCallWindow = null;
            }
        };
        window.Show();
    }

    private void MessagesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Auto-follow reacts only to Add changes made outside batch loads, viewport restores, chat
        // opening and initial setup, since those paths position the list themselves.
        if (_applyingMessageBatch ||
            _restoringHistoryViewport ||
            DataContext is not MainViewModel vm ||
            vm.IsOpeningChat ||
            vm.IsLoadingMessages || _isInitializingMessageViewport || e.Action != NotifyCollectionChangedAction.Add || e.NewItems is null)
        {
            return;
        }

        _messageScroller ??= FindVisualChild<ScrollViewer>(MessagesList);
        if (_messageScroller is null)
        {
            return;
        }

        // Near bottom means less than 180 px below the view: with ScrollableHeight 2000 and
        // VerticalOffset 1850 the gap is 150, so the list follows.
        var wasNearBottom = _messageScroller.ScrollableHeight - _messageScroller.VerticalOffset < 180;
        var receivedOwnMessage = e.NewItems.Cast<object>().OfType<MessageListItem>().Any(x => x.IsOwn);
        // Because && binds tighter than ||, this returns when the view is neither near the bottom
        // nor showing an own message, or when a follow is already queued.
        if (!wasNearBottom && !receivedOwnMessage || _messageFollowQueued)
        {
            return;
        }

        // The flag merges a burst of Add events into one scheduled scroll.
        _messageFollowQueued = true;
        // Generation and chat id are captured so the deferred work can tell whether the chat
        // changed or a new load began in the meantime.
        var generation = _messageViewportGeneration;
        var chatId = vm.SelectedChat?.Id;
        Dispatcher.BeginInvoke(() =>
        {
            // The burst ends here, so the next message queues a scroll of its own.
            _messageFollowQueued = false;
            // Stale work is dropped, and nothing scrolls while the view model is in LatestWindow
            // mode.
            if (generation != _messageViewportGeneration || vm.SelectedChat?.Id != chatId ||
                vm.MessageLoadMode == ChatMessageLoadMode.LatestWindow)
            {
                return;
            }

            ResolveGroupSenders(vm);
            _resolvedGroupSenderKey = null;
            _messageScroller.ScrollToEnd();
            // A second pass at Loaded priority repeats the bottom scroll after layout has settled,
            // with the same staleness checks.
            Dispatcher.BeginInvoke(() =>
            {
                if (generation == _messageViewportGeneration &&
                    vm.SelectedChat?.Id == chatId &&
                    _messageScroller is not null &&
                    vm.MessageLoadMode != ChatMessageLoadMode.LatestWindow)
                {
                    ScrollMessagesToBottom(_messageScroller, vm, true);
                }
            }, DispatcherPriority.Loaded);
        }, DispatcherPriority.Background);
    }

    private void InitialMessagesLoading(Guid? chatId, long version)
    {
        // The outgoing chat's viewport is saved before the generation bump makes its pending work
        // stale.
        RememberChatViewport();
        _messageViewportGeneration++;
        _applyingMessageBatch = false;
        _restoringHistoryViewport = false;
        // Initialisation stays on only when a chat is being opened; a null id leaves it off.
        _isInitializingMessageViewport = chatId.HasValue;
        _messageFollowQueued = false;
        _loadingOlderFromScroll = false;
        _isDraggingMessageScrollbar = false;
        _loadOlderAfterScrollbarDrag = false;
        // Any smooth-scroll animation from the previous chat is stopped so it cannot carry over.
        StopMessageScroll();
    }

    private void InitialMessagesLoaded(Guid chatId, long version)
    {
        if (DataContext is not MainViewModel vm)
        {
            return;
        }

        var generation = _messageViewportGeneration;
        _isInitializingMessageViewport = true;
        _displayedHistoryChat = chatId;
        // A saved viewport is restored at once and the chat open is completed without the deferred
        // layout passes.
        if (_chatViewports.TryGetValue(chatId, out var viewport))
        {
            vm.CompleteChatOpen(chatId, version);
            RestoreChatViewport(viewport);
            _isInitializingMessageViewport = false;
            return;
        }

        Dispatcher.BeginInvoke(async () =>
        {
            // The generation is rechecked after every await, because another chat may have started
            // loading during it.
            await WaitForLayoutAsync(DispatcherPriority.ContextIdle);
            if (generation != _messageViewportGeneration) return;
            var prepared = await PrepareMessageViewportAsync(vm);
            if (generation != _messageViewportGeneration) return;

            // Bottom scrolling is skipped while the message search box has text, except when no
            // scroller has been found yet.
            if (_messageScroller is null || string.IsNullOrWhiteSpace(MessageSearchBox?.Text))
                ScrollMessagesToBottom(_messageScroller, vm);
            await WaitForLayoutAsync(DispatcherPriority.ContextIdle);
            if (generation != _messageViewportGeneration) return;
            // The chat open is completed only when preparing the viewport reported success.
            if (prepared) vm.CompleteChatOpen(chatId, version);
            if (_messageScroller is null || string.IsNullOrWhiteSpace(MessageSearchBox?.Text))
                ScrollMessagesToBottom(_messageScroller, vm);
            _isInitializingMessageViewport = false;
            _displayedHistoryChat = chatId;
            // Media prefetch runs last, once the viewport is final and the initialisation flag is
            // off.
            await PrefetchVisibleMessageMediaAsync(chatId, vm);
        }, DispatcherPriority.Loaded);
    }

    private async void MessagesList_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (_applyingMessageBatch ||
            _restoringHistoryViewport ||
            _isInitializingMessageViewport ||
            DataContext is not MainViewModel vm ||
            vm.IsOpeningChat ||
            !MessagesList.IsVisible)
            return;
        if (_isDraggingMessageScrollbar)
        {
            // While the scrollbar is dragged, the code only records whether the drag came within
            // 80 px of the top; loading waits for DragCompleted.
            _loadOlderAfterScrollbarDrag |= e.VerticalOffset <= 80;
            return;
        }

        if (e.ExtentHeightChange != 0 || e.ViewportHeightChange != 0)
        {
            // Distance from the bottom before this change: extent 1100 (+100), viewport 500,
            // offset 500 gives 1000 - 500 - 500 = 0, so the view was at the bottom.
            var bottomInset = e.ExtentHeight - e.ExtentHeightChange -
                (e.ViewportHeight - e.ViewportHeightChange) -
                (e.VerticalOffset - e.VerticalChange);

            // Growth that happened while the view sat within 2 px of the bottom keeps it pinned
            // there, unless older history is being loaded.
            if (!_loadingOlderFromScroll &&
                DataContext is MainViewModel { IsLoadingMessages: false } &&
                e.ExtentHeightChange > 0 &&
                e.VerticalChange >= 0 &&
                bottomInset <= 2)
            {
                StopMessageScroll();
                _messageScroller ??= FindVisualChild<ScrollViewer>(MessagesList);
                _messageScroller?.ScrollToEnd();
            }

            // A resize, or an extent change that did not scroll upward, ends here; only upward
            // movement goes on to loading.
            if (e.ViewportHeightChange != 0 || e.VerticalChange >= 0)
                return;
        }

        if (e.VerticalChange >= 0)
            return;

        // LoadOlderFromScrollAsync checks the 80 px top threshold and the view model's own guards.
        await LoadOlderFromScrollAsync();
    }

    private void MessageScrollbar_DragStarted(object sender, DragStartedEventArgs e)
    {
        _isDraggingMessageScrollbar = true;
        // A new drag discards any load request left from an earlier drag.
        _loadOlderAfterScrollbarDrag = false;
        StopMessageScroll();
    }

    private async void MessageScrollbar_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        _isDraggingMessageScrollbar = false;
        // Loads at most once per drag, and only if the drag reached the top region.
        if (!_loadOlderAfterScrollbarDrag)
            return;
        _loadOlderAfterScrollbarDrag = false;
        await LoadOlderFromScrollAsync();
    }

    private async Task LoadOlderFromScrollAsync()
    {
        if (_isInitializingMessageViewport ||
            _isDraggingMessageScrollbar ||
            _loadingOlderFromScroll ||
            !MessagesList.IsVisible ||
            DataContext is not MainViewModel vm ||
            vm.IsOpeningChat ||
            vm.IsLoadingMessages ||
            !vm.HasMoreMessages ||
            !vm.LoadOlderCommand.CanExecute(null))
            return;

        _messageScroller ??= FindVisualChild<ScrollViewer>(MessagesList);
        // Loading starts only within 80 px of the top.
        if (_messageScroller is null || _messageScroller.VerticalOffset > 80)
            return;

        _loadingOlderFromScroll = true;
        var generation = _messageViewportGeneration;
        StopMessageScroll();
        // The first visible message and its on-screen top are recorded so they can be kept in
        // place after older items are inserted above.
        var anchor = GetFirstVisibleMessageAnchor();
        var previousExtent = _messageScroller.ExtentHeight;
        var previousOffset = _messageScroller.VerticalOffset;
        try
        {
            await vm.LoadOlderCommand.ExecuteAsync(null);
            // If the chat changed during the load, the viewport is left alone.
            if (generation != _messageViewportGeneration)
            {
                return;
            }
            MessagesList.UpdateLayout();
            if (anchor is { } stable)
            {
                MessagesList.ScrollIntoView(stable.Item);
                MessagesList.UpdateLayout();
                // Up to three correction passes, since each scroll can re-measure items and move
                // the anchor again; within 0.5 px counts as aligned.
                for (var attempt = 0; attempt < 3; attempt++)
                {
                    var element = GetMessageAnchorVisual(stable.Item);
                    if (element is null)
                    {
                        // Without a realised anchor visual, the loop breaks to the extent-based
                        // fallback below.
                        break;
                    }

                    var position = element.TransformToAncestor(_messageScroller).Transform(new Point(0, 0));
                    var delta = position.Y - stable.Top;
                    if (Math.Abs(delta) < 0.5)
                    {
                        return;
                    }

                    _messageScroller.ScrollToVerticalOffset(Math.Max(0, _messageScroller.VerticalOffset + delta));
                    MessagesList.UpdateLayout();
                    // After the third pass it returns as is and does not fall back.
                    if (attempt == 2)
                    {
                        return;
                    }
                }
            }

            var heightChange = _messageScroller.ExtentHeight - previousExtent;
            // Fallback shifts the offset by the growth in extent: old extent 3000, offset 40 and
            // new extent 4200 give offset 1240.
            _messageScroller.ScrollToVerticalOffset(Math.Max(0, previousOffset + heightChange));
        }
        finally
        {
            // Cleared only within the same generation, because a newer load resets the flag itself
            // and may set it again.
            if (generation == _messageViewportGeneration)
                _loadingOlderFromScroll = false;
        }
    }

    private async void GroupCandidates_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Loads more candidates within 120 px of the bottom: extent 1000, viewport 400 and offset
        // 500 give 900 ≥ 880, so it loads.
        if (e.ExtentHeight <= 0 || e.VerticalOffset + e.ViewportHeight < e.ExtentHeight - 120 ||
            DataContext is not MainViewModel { IsLoadingGroupCandidates: false } vm ||
            !vm.LoadMoreGroupCandidatesCommand.CanExecute(null))
            return;

        await vm.LoadMoreGroupCandidatesCommand.ExecuteAsync(null);
    }

    private (object Item, double Top)? GetFirstVisibleMessageAnchor()
    {
        if (_messageScroller is null)
            return null;

        foreach (object item in MessagesList.Items)
        {
            // Items with no realised container are skipped because they have no position to
            // measure.
            if (MessagesList.ItemContainerGenerator.ContainerFromItem(item) is not FrameworkElement container)
                continue;

            var bounds = container.TransformToAncestor(_messageScroller).Transform(new Point(0, 0));
            // Containers that lie completely above the viewport are passed over; the first one
            // reaching into view is the anchor.
            if (bounds.Y + container.ActualHeight < 0)
                continue;

            if (GetMessageAnchorVisual(item) is { } anchor)
            {
                var position = anchor.TransformToAncestor(_messageScroller).Transform(new Point(0, 0));
                // The top is relative to the scroller and is negative when the message is partly
                // scrolled off.
                return (item, position.Y);
            }
        }
        return null;
    }

    private FrameworkElement? GetMessageAnchorVisual(object item)
    {
        if (MessagesList.ItemContainerGenerator.ContainerFromItem(item) is not FrameworkElement container)
            return null;

        // Prefers the element named BubbleContainer in the item template and falls back to the
        // whole container.
        if (FindVisualChild<ContentPresenter>(container) is { ContentTemplate: not null } contentPresenter &&
            contentPresenter.ContentTemplate.FindName("BubbleContainer", contentPresenter) is FrameworkElement bubble)
            return bubble;

        return container;
    }

    private void Window_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (!MessagesList.IsMouseOver) return;
        // The wheel is swallowed during chat opening and initial setup so it cannot disturb the
        // viewport being positioned.
        if (_isInitializingMessageViewport || DataContext is MainViewModel { IsOpeningChat: true })
        {
            e.Handled = true;
            return;
        }
        if (_loadingOlderFromScroll) { e.Handled = true; return; }
        _messageScroller ??= FindVisualChild<ScrollViewer>(MessagesList);
        if (_messageScroller is null)
            return;

        // During an animation, new input builds on the pending target, so quick wheel notches add
        // up instead of restarting from the current offset.
        var baseTarget = _scrollAnimating ? _scrollTarget : _messageScroller.VerticalOffset;
        // Half the wheel delta is scrolled: one 120 notch up moves the target 60 px up.
        AnimateMessageScroll(baseTarget - e.Delta * 0.5);
        e.Handled = true;
        // Scrolling up within 80 px of the top also starts loading older messages, without
        // awaiting it.
        if (e.Delta > 0 && _messageScroller.VerticalOffset <= 80)
            _ = LoadOlderFromScrollAsync();
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape closes only the topmost open overlay per press, checked in this fixed order.
        if (e.Key != Key.Escape || DataContext is not MainViewModel vm) return;
        if (EmojiPopup.IsOpen)
        {
            EmojiPopup.IsOpen = false;
            MessageInput.Focus();
            e.Handled = true;
            return;
        }
        if (vm.IsMentionPickerOpen)
        {
            vm.IsMentionPickerOpen = false;
            vm.MentionCandidates.Clear();
            e.Handled = true;
            return;
        }
        if (vm.IsAvatarPreviewOpen)
        {
            vm.IsAvatarPreviewOpen = false;
            e.Handled = true;
            return;
        }
        if (vm.IsGroupInfoOpen)
        {
            vm.IsGroupInfoOpen = false;
            e.Handled = true;
            return;
        }
        if (vm.IsProfileInfoOpen)
        {
            vm.IsProfileInfoOpen = false;
            e.Handled = true;
            return;
        }
        if (vm.IsGroupCreatorOpen)
        {
            vm.IsGroupCreatorOpen = false;
            e.Handled = true;
            return;
        }
        // With no overlay open, Escape clears focus and all selections, which leaves the current
        // chat.
        Keyboard.ClearFocus();
        vm.SelectedSearchChat = null;
        vm.SelectedSearchUser = null;
        vm.SelectedChat = null;
        e.Handled = true;
    }

    private void AdminPasswordReset_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is not true) return;
        // Each time the panel appears, both fields go back to hidden mode with the eye-slash
        // indicators off.
        AdminResetPasswordInput.Visibility = Visibility.Visible;
        AdminResetVisiblePasswordInput.Visibility = Visibility.Collapsed;
        AdminResetConfirmPasswordInput.Visibility = Visibility.Visible;
        AdminResetVisibleConfirmPasswordInput.Visibility = Visibility.Collapsed;
        AdminResetPasswordEyeSlash.Visibility = Visibility.Collapsed;
        AdminResetConfirmEyeSlash.Visibility = Visibility.Collapsed;
        UpdateAdminCapsLockWarning();
        // Focus is deferred to Input priority so it runs after the visibility change has been
        // processed.
        Dispatcher.BeginInvoke(() => AdminResetPasswordInput.Focus(), DispatcherPriority.Input);
    }

    private void SettingsPasswordReveal_Click(object sender, RoutedEventArgs e)
    {
        // A missing or unknown Tag falls through to the new-password trio.
        var target = sender is FrameworkElement { Tag: { } targetTag } ? targetTag.ToString() : null;
        var (hiddenBox, visibleBox, indicator) = target switch
        {
            "current" => (SettingsCurrentPasswordInput, SettingsVisibleCurrentPasswordInput, SettingsCurrentEyeSlash),
            "confirm" => (SettingsConfirmPasswordInput, SettingsVisibleConfirmPasswordInput, SettingsConfirmEyeSlash),
            _ => (SettingsNewPasswordInput, SettingsVisibleNewPasswordInput, SettingsNewEyeSlash)
        };
        // Visibility of the masked box decides the direction: if it is showing, the password is
        // revealed.
        var shouldShow = hiddenBox.Visibility == Visibility.Visible;
        hiddenBox.Visibility = shouldShow ? Visibility.Collapsed : Visibility.Visible;
        visibleBox.Visibility = shouldShow ? Visibility.Visible : Visibility.Collapsed;
        indicator.Visibility = shouldShow ? Visibility.Visible : Visibility.Collapsed;
        if (sender is Button button)
            button.ToolTip = shouldShow ? "Скрыть пароль" : "Показать пароль";
        if (shouldShow)
        {
            visibleBox.Padding = new Thickness(13, 0, 48, 0);
            visibleBox.Focus();
            // The caret goes to the end of the revealed text so typing continues where it left
            // off.
            visibleBox.CaretIndex = visibleBox.Text.Length;
        }
        else
        {
            hiddenBox.Focus();
            hiddenBox.SelectAll();
        }
        UpdateSettingsCapsLockWarning();
    }

    private void SettingsPassword_KeyboardStateChanged(object sender, RoutedEventArgs e)
    {
        if (sender is UIElement element)
            SettingsCapsLockPopup.PlacementTarget = element;
        // On the Caps Lock key itself, the check is deferred until the key event has been
        // processed.
        if (e is KeyEventArgs { Key: Key.CapsLock })
            Dispatcher.BeginInvoke(UpdateSettingsCapsLockWarning);
        else
            UpdateSettingsCapsLockWarning();
    }

    private void SettingsPassword_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Deferred so keyboard focus has reached its new target before the six fields are checked.
        Dispatcher.BeginInvoke(() =>
        {
            UpdateSettingsCapsLockWarning();
            if (SettingsCurrentPasswordInput.IsKeyboardFocusWithin ||
                SettingsVisibleCurrentPasswordInput.IsKeyboardFocusWithin ||
                SettingsNewPasswordInput.IsKeyboardFocusWithin ||
                SettingsVisibleNewPasswordInput.IsKeyboardFocusWithin ||
                SettingsConfirmPasswordInput.IsKeyboardFocusWithin ||
                SettingsVisibleConfirmPasswordInput.IsKeyboardFocusWithin)
            {
                return;
            }

            // Passwords are hidden again only once focus has left every password field, masked or
            // revealed.
            HideSettingsPasswords();
        });
    }
}
