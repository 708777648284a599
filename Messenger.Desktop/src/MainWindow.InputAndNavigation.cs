/*
 * Handles the main window's input and navigation events: showing or masking password fields with
 * Caps Lock warnings, smooth scrolling of the message list, the group member menu, the navigation
 * rail and its filter, the admin user grid, and the message composer's keys, paste and file drops.
 * The rail filter flag `_groupsOnly` is shared by the chats tab, the groups button and tab
 * selection, and each of them ends in `ApplyChatRailFilter`. Scroll state is shared by
 * `AnimateMessageScroll`, the per-frame handler and `StopMessageScroll`. Several handlers defer
 * work through the Dispatcher so focus or layout has settled before they read it.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Messenger.Desktop.Contracts;
using Messenger.Desktop.ViewModels;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DataFormats = System.Windows.DataFormats;
using DataGridRow = System.Windows.Controls.DataGridRow;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MenuItem = System.Windows.Controls.MenuItem;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Point = System.Windows.Point;
using ScrollViewer = System.Windows.Controls.ScrollViewer;
using Separator = System.Windows.Controls.Separator;
using TabItem = System.Windows.Controls.TabItem;
namespace Messenger.Desktop;

public partial class MainWindow
{
    // Password reveal/hide is purely visual: the same controls and bindings remain in the tree.
    private void SettingsPasswordPanel_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Only a change to hidden goes on to re-mask the fields, so reopening the panel always
        // starts masked. A non-bool value also falls through and masks them.
        if (e.NewValue is bool newValue && newValue)
            return;
        HideSettingsPasswords();
    }

    /// <summary>
    /// Restores the default state: each masked box is shown, each plain-text twin and eye-slash
    /// icon is collapsed, and the Caps Lock popup is closed.
    /// </summary>
    private void HideSettingsPasswords()
    {
        SettingsCurrentPasswordInput.Visibility = Visibility.Visible;
        SettingsVisibleCurrentPasswordInput.Visibility = Visibility.Collapsed;
        SettingsNewPasswordInput.Visibility = Visibility.Visible;
        SettingsVisibleNewPasswordInput.Visibility = Visibility.Collapsed;
        SettingsConfirmPasswordInput.Visibility = Visibility.Visible;
        SettingsVisibleConfirmPasswordInput.Visibility = Visibility.Collapsed;
        SettingsCurrentEyeSlash.Visibility = Visibility.Collapsed;
        SettingsNewEyeSlash.Visibility = Visibility.Collapsed;
        SettingsConfirmEyeSlash.Visibility = Visibility.Collapsed;
        SettingsCapsLockPopup.IsOpen = false;
    }

    private void UpdateSettingsCapsLockWarning()
    {
        // The warning opens only when Caps Lock is toggled on and focus is inside one of the six
        // settings fields, masked or visible.
        SettingsCapsLockPopup.IsOpen = Keyboard.IsKeyToggled(Key.CapsLock) &&
            (SettingsCurrentPasswordInput.IsKeyboardFocusWithin ||
             SettingsVisibleCurrentPasswordInput.IsKeyboardFocusWithin ||
             SettingsNewPasswordInput.IsKeyboardFocusWithin ||
             SettingsVisibleNewPasswordInput.IsKeyboardFocusWithin ||
             SettingsConfirmPasswordInput.IsKeyboardFocusWithin ||
             SettingsVisibleConfirmPasswordInput.IsKeyboardFocusWithin);
    }

    private void AdminResetReveal_Click(object sender, RoutedEventArgs e)
    {
        // A sender tagged "confirm" drives the confirmation pair. Any other sender drives the main
        // password pair.
        var isConfirm = sender is FrameworkElement { Tag: "confirm" };
        var password = isConfirm ? AdminResetConfirmPasswordInput : AdminResetPasswordInput;
        var visible = isConfirm ? AdminResetVisibleConfirmPasswordInput : AdminResetVisiblePasswordInput;
        var eyeSlash = isConfirm ? AdminResetConfirmEyeSlash : AdminResetPasswordEyeSlash;
        // `isHidden` is true while the masked box is the one on screen, so this click reveals the
        // text; otherwise it masks it again.
        var isHidden = password.Visibility == Visibility.Visible;
        password.Visibility = isHidden ? Visibility.Collapsed : Visibility.Visible;
        visible.Visibility = isHidden ? Visibility.Visible : Visibility.Collapsed;
        eyeSlash.Visibility = isHidden ? Visibility.Visible : Visibility.Collapsed;
        if (sender is Button button) button.ToolTip = isHidden ? "Скрыть пароль" : "Показать пароль";

        // Focus moves to whichever box became visible, so typing continues without a click. The
        // revealed box puts its caret at the end, and the masked box selects all its text.
        if (isHidden)
        {
            visible.Focus();
            visible.CaretIndex = visible.Text.Length;
        }
        else
        {
            password.Focus();
            password.SelectAll();
        }

        // Focus just moved between the two boxes, so the Caps Lock warning is checked again.
        UpdateAdminCapsLockWarning();
    }

    private void AdminPassword_KeyboardStateChanged(object sender, RoutedEventArgs e)
    {
        // The popup is anchored to the field that raised the event, so it appears next to the
        // field being typed in.
        if (sender is UIElement element)
            AdminResetCapsLockPopup.PlacementTarget = element;
        // Other key or focus events can read the toggle state right away; only a Caps Lock press
        // is deferred by the comment below.
        if (e is not KeyEventArgs { Key: Key.CapsLock })
        {
            UpdateAdminCapsLockWarning();
            return;
        }

        // Defer until WPF has applied the managed modifier state.
        Dispatcher.BeginInvoke(UpdateAdminCapsLockWarning);
    }

    private void AdminPassword_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // The check waits until Input priority so focus has landed on its new element. Moving
        // between the masked and visible boxes of this form then keeps the popup open, and it
        // closes only when focus leaves all four fields.
        Dispatcher.BeginInvoke(() =>
        {
            if (!AdminResetPasswordInput.IsKeyboardFocusWithin &&
                !AdminResetVisiblePasswordInput.IsKeyboardFocusWithin &&
                !AdminResetConfirmPasswordInput.IsKeyboardFocusWithin &&
                !AdminResetVisibleConfirmPasswordInput.IsKeyboardFocusWithin)
                AdminResetCapsLockPopup.IsOpen = false;
        }, DispatcherPriority.Input);
    }

    private void UpdateAdminCapsLockWarning()
    {
        AdminResetCapsLockPopup.IsOpen = Keyboard.IsKeyToggled(Key.CapsLock) &&
            (AdminResetPasswordInput.IsKeyboardFocusWithin ||
             AdminResetVisiblePasswordInput.IsKeyboardFocusWithin ||
             AdminResetConfirmPasswordInput.IsKeyboardFocusWithin ||
             AdminResetVisibleConfirmPasswordInput.IsKeyboardFocusWithin);
    }

    /// <summary>
    /// Follows the same pattern as the admin reset handlers, but for the editor's two password
    /// fields and their own popup.
    /// </summary>
    private void AdminEditorPassword_KeyboardStateChanged(object sender, RoutedEventArgs e)
    {
        if (sender is UIElement element)
            AdminEditorCapsLockPopup.PlacementTarget = element;

        if (e is not KeyEventArgs { Key: Key.CapsLock })
        {
            UpdateAdminEditorCapsLockPopup();
            return;
        }

        // A Caps Lock press is deferred, as in the admin reset handler, so the toggle state has
        // been updated before it is read.
        Dispatcher.BeginInvoke(UpdateAdminEditorCapsLockPopup);
    }

    private void AdminEditorPassword_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Deferred for the same reason as the admin reset version: the popup closes only once
        // focus has left both editor fields.
        Dispatcher.BeginInvoke(() =>
        {
            if (!AdminEditorPasswordInput.IsKeyboardFocusWithin &&
                !AdminEditorConfirmPasswordInput.IsKeyboardFocusWithin)
                AdminEditorCapsLockPopup.IsOpen = false;
        }, DispatcherPriority.Input);
    }

    private void UpdateAdminEditorCapsLockPopup()
    {
        AdminEditorCapsLockPopup.IsOpen = Keyboard.IsKeyToggled(Key.CapsLock) &&
            (AdminEditorPasswordInput.IsKeyboardFocusWithin ||
             AdminEditorConfirmPasswordInput.IsKeyboardFocusWithin);
    }

    // Discord-style wheels can arrive as a burst. Keep the current scroll velocity and
    // advance toward one accumulated target on the display frame loop instead of issuing
    // independent ScrollToVerticalOffset calls that restart the animation at the old position.
    private void AnimateMessageScroll(double target)
    {
        if (_messageScroller == null)
            return;

        // The target is clamped to 0..ScrollableHeight. A call made while the animation runs only
        // moves the target, and the running frame loop keeps its current progress.
        _scrollTarget = Math.Clamp(target, 0, _messageScroller.ScrollableHeight);
        if (_scrollAnimating)
            return;

        _scrollAnimating = true;
        // The frame clock is reset here so the first frame measures time from the start of the
        // animation, not from an older stop.
        _scrollFrameAt = DateTime.UtcNow;
        CompositionTarget.Rendering += MessageScrollFrame;
    }

    private void MessageScrollFrame(object? sender, EventArgs e)
    {
        if (_messageScroller == null)
        {
            StopMessageScroll();
            return;
        }

        var now = DateTime.UtcNow;
        // Elapsed time is clamped to 1..50 ms, so a stalled frame cannot jump the whole distance
        // and a zero interval still makes progress.
        var elapsed = Math.Clamp((now - _scrollFrameAt).TotalMilliseconds, 1, 50);
        _scrollFrameAt = now;
        // The target is clamped again on each frame because ScrollableHeight can shrink while the
        // animation runs.
        _scrollTarget = Math.Clamp(_scrollTarget, 0, _messageScroller.ScrollableHeight);

        var offset = _messageScroller.VerticalOffset;
        // Each frame closes a time-based fraction of the remaining gap. At 16 ms the fraction is 1
        // - e^(-16/62) ≈ 0.227, so from offset 0 toward 100 the next offset is about 22.7. At the
        // 50 ms cap the fraction is about 0.554.
        var next = offset + (_scrollTarget - offset) * (1 - Math.Exp(-elapsed / 62));
        // Within 0.35 of the target, the offset snaps to the exact value and the frame
        // subscription ends. Otherwise the exponential approach would never finish.
        if (Math.Abs(_scrollTarget - next) < .35)
        {
            _messageScroller.ScrollToVerticalOffset(_scrollTarget);
            StopMessageScroll();
        }
        else
        {
            _messageScroller.ScrollToVerticalOffset(next);
        }
    }

    private void StopMessageScroll()
    {
        // The flag keeps start and stop paired, so the frame handler is removed only once per
        // animation.
        if (!_scrollAnimating)
            return;
        _scrollAnimating = false;
        CompositionTarget.Rendering -= MessageScrollFrame;
    }

    /// <summary>
    /// Depth-first search that returns the first descendant of type T, checking each child and then
    /// its subtree before the next sibling. The parent itself is not tested, and null is returned
    /// when nothing matches.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T typed)
                return typed;
            var nested = FindVisualChild<T>(child);
            if (nested != null)
                return nested;
        }
        return null;
    }

    private void ChatHeader_Click(object sender, MouseButtonEventArgs e)
    {
        // Clicking the chat header opens chat info only when the command allows it.
        if (DataContext is MainViewModel viewModel && viewModel.OpenChatInfoCommand.CanExecute(null))
            viewModel.OpenChatInfoCommand.Execute(null);
    }

    private void SettingsScroll_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is not ScrollViewer scroll || !scroll.IsVisible)
            return;

        // The scroll is deferred to Loaded priority so the newly shown content has been laid out
        // before the view jumps to the top.
        Dispatcher.BeginInvoke(() => scroll.ScrollToTop(), DispatcherPriority.Loaded);
    }

    private void GroupMemberMenu_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the member the menu acts on.
        if (sender is not Button { Tag: GroupMemberItem member } ||
            DataContext is not MainViewModel viewModel)
            return;

        var itemStyle = (Style)FindResource("GroupMemberMenuItemStyle");
        // A new menu is built on each click, so its items reflect the member's current admin and
        // posting flags.
        var menu = new ContextMenu
        {
            PlacementTarget = (UIElement)sender,
            Style = (Style)FindResource("GroupMemberContextMenuStyle")
        };
        var hasDirectAction = false;

        // The current user never gets a direct message entry.
        if (!member.IsCurrentUser)
        {
            menu.Items.Add(new MenuItem
            {
                Style = itemStyle,
                Header = GroupMemberMenuHeader("💬", "Написать сообщение"),
                Command = viewModel.MessageGroupMemberCommand,
                CommandParameter = member
            });
            hasDirectAction = true;
        }

        // Management entries need rights over the selected group and a member who is not the
        // current user. For the current user both blocks are skipped, the menu stays empty, and
        // the click is left unhandled.
        if (viewModel.CanManageSelectedGroup && !member.IsCurrentUser)
        {
            // The separator is added only when the direct message entry sits above it.
            if (hasDirectAction)
                menu.Items.Add(new Separator
                {
                    Margin = new Thickness(8, 3, 8, 3),
                    Background = new SolidColorBrush(Color.FromRgb(233, 237, 239))
                });

            menu.Items.Add(new MenuItem
            {
                Style = itemStyle,
                Header = GroupMemberMenuHeader("♛", member.IsAdmin ? "Снять права администратора" : "Назначить администратором"),
                Command = viewModel.ToggleGroupAdministratorCommand,
                CommandParameter = member
            });
            // The posting toggle is offered only for non-admin members.
            if (!member.IsAdmin)
                menu.Items.Add(new MenuItem
                {
                    Style = itemStyle,
                    Header = GroupMemberMenuHeader(member.CanSendMessages ? "⊘" : "✓",
                        member.CanSendMessages ? "Запретить отправку сообщений" : "Разрешить отправку сообщений"),
                    Command = viewModel.ToggleGroupMemberPostingCommand,
                    CommandParameter = member
                });

            // The remove entry is shown only when the command accepts this member, and it is drawn
            // in the danger colour.
            if (viewModel.RemoveGroupMemberCommand.CanExecute(member))
            {
                var dangerBrush = new SolidColorBrush(Color.FromRgb(220, 38, 38));
                menu.Items.Add(new Separator
                {
                    Margin = new Thickness(8, 3, 8, 3),
                    Background = new SolidColorBrush(Color.FromRgb(233, 237, 239))
                });
                menu.Items.Add(new MenuItem
                {
                    Style = itemStyle,
                    Header = GroupMemberMenuHeader("×", "Удалить из группы", dangerBrush),
                    Foreground = dangerBrush,
                    Command = viewModel.RemoveGroupMemberCommand,
                    CommandParameter = member
                });
            }
        }

        // An empty menu is never opened.
        if (menu.Items.Count == 0)
            return;

        ((Button)sender).ContextMenu = menu;
        menu.IsOpen = true;
        e.Handled = true;
    }

    /// <summary>
    /// Clicking the chats tab always clears the groups-only filter.
    /// </summary>
    private void ChatsTab_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { _groupsOnly = false; ApplyChatRailFilter(); }

    private void GroupsRailButton_Click(object sender, RoutedEventArgs e)
    {
        // The groups button toggles the filter and forces the chats tab (index 0), so the filtered
        // list is the one on screen.
        _groupsOnly = !_groupsOnly;
        NavigationTabs.SelectedIndex = 0;
        ApplyChatRailFilter();
    }

    private void ApplyChatRailFilter()
    {
        if (_chatView == null)
            return;
        // With the filter off every item passes. With it on, only chat items marked as groups
        // remain.
        _chatView.Filter = item => !_groupsOnly || item is ChatListItem { IsGroup: true };
        _chatView.Refresh();
        if (GroupsRailButton != null)
        {
            GroupsRailButton.Background = _groupsOnly ? new SolidColorBrush(Color.FromRgb(36, 62, 44)) : Brushes.Transparent;
            GroupsRailButton.Foreground = _groupsOnly ? new SolidColorBrush(Color.FromRgb(37, 211, 102)) : new SolidColorBrush(Color.FromRgb(174, 186, 193));
        }
        if (GroupsRailIndicator != null) GroupsRailIndicator.Visibility = _groupsOnly ? Visibility.Visible : Visibility.Collapsed;
        // While the groups filter is on, the chats tab carries the "SuppressSelection" tag;
        // otherwise the tag is cleared.
        if (ChatsTab != null) ChatsTab.Tag = _groupsOnly ? "SuppressSelection" : null;
        // The indicator moves after layout at Loaded priority, once the tab containers have their
        // final positions.
        Dispatcher.BeginInvoke(UpdateStandardRailIndicator, DispatcherPriority.Loaded);
    }

    private void NavigationTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from selectors nested inside the tabs. Only changes on the
        // navigation tabs themselves are handled.
        if (!ReferenceEquals(e.Source, NavigationTabs))
            return;
        UpdateProfileRailState();
        Dispatcher.BeginInvoke(UpdateStandardRailIndicator, DispatcherPriority.Loaded);
        // Switching to tab index 1 starts loading calls.
        if (NavigationTabs.SelectedIndex == 1 && DataContext is MainViewModel viewModel && viewModel.LoadCallsCommand.CanExecute(null))
        {
            viewModel.LoadCallsCommand.ExecuteAsync(null);
        }

        // Leaving the chats tab while the groups filter is on turns the filter off.
        if (NavigationTabs.SelectedIndex == 0 || !_groupsOnly)
            return;
        _groupsOnly = false;
        ApplyChatRailFilter();
    }

    private void OwnProfileRail_Click(object sender, MouseButtonEventArgs e)
    {
        NavigationTabs.SelectedIndex = 2;
        UpdateProfileRailState();
    }

    private void UpdateProfileRailState()
    {
        // If NavigationTabs is still null, `selected` is false and the profile button shows as
        // unselected.
        var selected = NavigationTabs?.SelectedIndex == 2;
        if (OwnProfileRailButton != null)
        {
            OwnProfileRailButton.Background = selected ? new SolidColorBrush(Color.FromRgb(36, 62, 44)) : Brushes.Transparent;
            OwnProfileRailButton.BorderBrush = selected ? new SolidColorBrush(Color.FromRgb(37, 211, 102)) : Brushes.Transparent;
        }
        if (OwnProfileRailIndicator != null)
            OwnProfileRailIndicator.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateStandardRailIndicator()
    {
        if (StandardRailIndicator == null || NavigationTabs == null || RootLayout == null) return;
        // The container can be null when it has not been generated yet. The indicator is then
        // hidden.
        var selected = NavigationTabs.ItemContainerGenerator.ContainerFromIndex(NavigationTabs.SelectedIndex) as TabItem;
        // The standard indicator is hidden for the profile tab (index 2) and while the groups
        // filter is on.
        var standardSelected = selected != null && NavigationTabs.SelectedIndex != 2 && !_groupsOnly;
        if (!standardSelected)
        {
            StandardRailIndicator.Visibility = Visibility.Collapsed;
            return;
        }
        // The indicator is centred on the tab and its position is translated into RootLayout
        // coordinates. For a 48-high tab and a 20-high indicator the offset is (48 - 20) / 2 = 14
        // below the tab's top. A negative offset becomes 0.
        var itemTop = selected!.TranslatePoint(new Point(0, Math.Max(0, (selected.ActualHeight - StandardRailIndicator.Height) / 2)), RootLayout).Y;
        StandardRailIndicator.Margin = new Thickness(0, Math.Round(itemTop), 0, 0);
        StandardRailIndicator.Visibility = Visibility.Visible;
    }

    private void AdminUsers_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Right click targets visible row rather than making user select first.
        var source = e.OriginalSource as DependencyObject;
        // Walks up the visual tree to the enclosing row. A right-click outside any row finds none
        // and leaves the selection as it was.
        while (source != null && !(source is DataGridRow))
            source = VisualTreeHelper.GetParent(source);
        if (source is DataGridRow row)
        {
            row.IsSelected = true;
            row.Focus();
        }
    }

    private void ClearAdminSearch_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel viewModel)
            viewModel.AdminSearch = "";
    }

    private void AdminUserMenu_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the user row it belongs to.
        if (sender is not Button { Tag: UserDto user } || AdminUsersGrid == null)
            return;

        // The row is selected and scrolled into view before the grid's own context menu opens at
        // the mouse pointer, the same menu a right-click shows.
        AdminUsersGrid.SelectedItem = user;
        AdminUsersGrid.ScrollIntoView(user);
        if (AdminUsersGrid.ContextMenu is ContextMenu menu)
        {
            menu.PlacementTarget = AdminUsersGrid;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            menu.IsOpen = true;
        }
        e.Handled = true;
    }

    private void AdminUsers_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click runs the edit command with no parameter, and only if the command allows
        // it.
        if (DataContext is MainViewModel viewModel && viewModel.EditAdminUserCommand.CanExecute(null))
            viewModel.EditAdminUserCommand.Execute(null);
    }

    private void AdminUsers_ScrollChanged(object sender, ScrollChangedEventArgs e) { }

    private async void MessageInput_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is MainViewModel viewModel && viewModel.IsMentionPickerOpen)
        {
            if (e.Key == Key.Down || e.Key == Key.Up)
            {
                // With nothing selected, Down picks the first candidate and Up the last. Otherwise
                // the index steps by one and is clamped without wrapping: with 3 items, Down from
                // index 2 gives 3, which is clamped back to 2.
                var delta = e.Key == Key.Down ? 1 : -1;
                var next = MentionPickerList.SelectedIndex + delta; if (MentionPickerList.SelectedIndex < 0) next = e.Key == Key.Down ? 0 : MentionPickerList.Items.Count - 1;
                MentionPickerList.SelectedIndex = Math.Clamp(next, 0, Math.Max(0, MentionPickerList.Items.Count - 1)); if (MentionPickerList.SelectedItem != null) MentionPickerList.ScrollIntoView(MentionPickerList.SelectedItem);
                e.Handled = true;
                return;
            }
            // Enter picks a candidate only when one is selected. Otherwise Enter falls through to
            // the send logic below.
            if (e.Key == Key.Enter && MentionPickerList.SelectedItem is MentionCandidateItem selectedMention)
            {
                viewModel.SelectMentionCommand.Execute(selectedMention);
                // After selection the view model's mention names are copied into the input, and
                // the list selection is cleared for the next picker session.
                MessageInput.MentionNames = viewModel.ComposerMentionNames;
                MentionPickerList.SelectedItem = null;
                e.Handled = true;
                return;
            }
        }
        // Ctrl+C is taken over only when the input reports that it copied emoji-only text;
        // otherwise the default copy runs.
        if (e.Key == Key.C && Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && MessageInput.IsKeyboardFocusWithin && MessageInput.TryCopyEmojiOnlyText())
        {
            e.Handled = true;
            return;
        }

        if (e.Key == Key.V && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            // Clipboard text takes priority over an attachment and goes through the input's own
            // paste method, not the default one.
            if (Clipboard.ContainsText())
            {
                MessageInput.PasteText(Clipboard.GetText());
                e.Handled = true;
                return;
            }
            // Handled must be set while the key is still routing, before the await. Every false
            // answer comes before the paste's first await, so one still running will be true.
            var pasting = TryPasteAttachmentAsync();
            if (!pasting.IsCompleted || pasting.Result)
            {
                e.Handled = true;
                await pasting;
                return;
            }
        }

        // Shift+Enter and every other key are left to the input. A Ctrl+V whose attachment paste
        // returned false also ends here.
        if (e.Key != Key.Enter || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            return;

        // Plain Enter is marked handled even when sending is skipped because the view model is
        // busy or the command refuses.
        e.Handled = true;
        if (DataContext is MainViewModel { IsBusy: false } sendingViewModel && sendingViewModel.SendCommand.CanExecute(null))
            await sendingViewModel.SendCommand.ExecuteAsync(null);
    }

    private void AttachFile_Click(object sender, RoutedEventArgs e)
    {
        // The dialog allows several files at once, and files are queued only when the dialog
        // returns true.
        var dialog = new OpenFileDialog
        {
            Title = "Отправить файл",
            Multiselect = true,
            Filter = "Все файлы (*.*)|*.*"
        };
        if (dialog.ShowDialog(this) == true && DataContext is MainViewModel viewModel)
            viewModel.AddPendingFiles(dialog.FileNames, false);
    }

    private void Chat_DragOver(object sender, DragEventArgs e)
    {
        // A drop is accepted as Copy only when a chat is selected, no upload is running and the
        // data holds dropped files. Handled stops the default drag handling.
        e.Effects = DataContext is MainViewModel { SelectedChat: not null, IsUploading: false } && e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void Chat_Drop(object sender, DragEventArgs e)
    {
        if (DataContext is not MainViewModel viewModel || e.Data.GetData(DataFormats.FileDrop) is not string[] paths)
            return;

        // Only paths that name existing files are queued. File.Exists returns false for folders,
        // so dropped folders are dropped from the list.
        viewModel.AddPendingFiles(paths.Where(File.Exists), false);
    }
}
