/*
 * Connects the main window's navigation, chat, voice, call-history, settings and admin controls to
 * their event handlers in one pass. AttachLayoutHandlers first makes the window its own RootWindow
 * and subscribes to window-level preview events, then subscribes each control. The array fields
 * group repeated controls so that every member of a group shares one handler. Nothing here
 * unsubscribes, so each call adds a second full set of subscriptions and every handler then runs
 * twice per event.
 */
using System.Windows;
using System.Windows.Controls;

namespace Messenger.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// These arrays must be assigned before AttachLayoutHandlers runs, because a foreach over a
    /// null array throws NullReferenceException. An empty array simply attaches nothing.
    /// </summary>
    internal Button[] EmojiCategoryButtons;
    internal Button[] QuickEmojiButtons;
    internal ListBox[] GroupCandidatesLists;
    internal ScrollViewer[] SettingsScrollViewers;
    internal Button[] SettingsPasswordRevealButtons;
    internal Button[] AdminResetRevealButtons;
    internal Button[] CloseVoiceDeviceErrorButtons;

    /// <summary>
    /// Runs top to bottom with no checks. Any named control that is still null when this runs makes
    /// the subscription on it throw.
    /// </summary>
    private void AttachLayoutHandlers()
    {
        RootWindow = this;
        // Preview events tunnel from the window down to the element that was hit. The window
        // therefore sees wheel, key and mouse-button input before any child control can handle it.
        RootWindow.PreviewMouseWheel += Window_PreviewMouseWheel;
        RootWindow.PreviewKeyDown += Window_PreviewKeyDown;
        RootWindow.PreviewMouseRightButtonDown += Window_PreviewMouseRightButtonDown;
        RootWindow.PreviewMouseLeftButtonDown += Window_PreviewMouseLeftButtonDown;

        NavigationTabs.SelectionChanged += NavigationTabs_SelectionChanged;
        ChatsTabHeader.MouseLeftButtonDown += ChatsTab_MouseLeftButtonDown;
        ChatDropArea.DragOver += Chat_DragOver;
        ChatDropArea.Drop += Chat_Drop;
        ChatHeader.MouseLeftButtonUp += ChatHeader_Click;
        AudioCallButton.Click += AudioCall_Click;
        VideoCallButton.Click += VideoCall_Click;
        GroupConferenceButton.Click += GroupConference_Click;
        ChatActionsButton.Click += ChatActions_Click;

        // ListBox has no ScrollChanged CLR event, so this catches the routed event as it bubbles
        // up from the list's inner ScrollViewer. Events already marked handled are not delivered
        // here.
        MessagesList.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(MessagesList_ScrollChanged));
        MessagesList.PreviewMouseRightButtonDown += MessagesList_PreviewMouseRightButtonDown;

        AttachFileButton.Click += AttachFile_Click;
        EmojiButton.Click += EmojiButton_Click;
        foreach (var categoryButton in EmojiCategoryButtons)
            categoryButton.Click += EmojiCategory_Click;
        EmojiSearch.TextChanged += EmojiSearch_TextChanged;
        foreach (var emojiButton in QuickEmojiButtons)
            emojiButton.Click += Emoji_Click;

        MentionPickerList.MouseLeftButtonUp += MentionPickerList_MouseLeftButtonUp;
        RecordVoiceButton.Click += RecordVoice_Click;
        CancelVoiceButton.Click += CancelVoice_Click;
        PauseVoiceButton.Click += PauseVoice_Click;
        SendVoiceButton.Click += SendVoice_Click;

        // Every candidates list reports scrolling through the same handler, so that handler must
        // work out which list raised the event from its arguments.
        foreach (var candidatesList in GroupCandidatesLists)
            candidatesList.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(GroupCandidates_ScrollChanged));

        CallHistoryList.MouseLeftButtonUp += CallHistoryItem_Click;
        CallHistoryList.MouseRightButtonUp += CallHistoryItem_RightClick;
        CallHistoryCallButton.Click += CallHistoryCall_Click;

        foreach (var settingsScroll in SettingsScrollViewers)
            settingsScroll.IsVisibleChanged += SettingsScroll_IsVisibleChanged;
        FavoritesButton.Click += Favorites_Click;
        SettingsPasswordPanel.IsVisibleChanged += SettingsPasswordPanel_IsVisibleChanged;

        // Each password field appears twice, once masked and once visible. Both copies get the
        // same handlers, so the keyboard state updates whichever copy is currently shown.
        foreach (var passwordInput in new UIElement[]
                 {
                     SettingsCurrentPasswordInput, SettingsVisibleCurrentPasswordInput,
                     SettingsNewPasswordInput, SettingsVisibleNewPasswordInput,
                     SettingsConfirmPasswordInput, SettingsVisibleConfirmPasswordInput
                 })
        {
            // Gaining focus and releasing a key share one handler. Either event re-evaluates the
            // state while the user is typing.
            passwordInput.GotKeyboardFocus += SettingsPassword_KeyboardStateChanged;
            passwordInput.LostKeyboardFocus += SettingsPassword_LostKeyboardFocus;
            passwordInput.KeyUp += SettingsPassword_KeyboardStateChanged;
        }

        foreach (var revealButton in SettingsPasswordRevealButtons)
            revealButton.Click += SettingsPasswordReveal_Click;

        AboutButton.Click += About_Click;
        ClearAdminSearchButton.Click += ClearAdminSearch_Click;

        AdminUsersGrid.PreviewMouseRightButtonDown += AdminUsers_PreviewMouseRightButtonDown;
        AdminUsersGrid.MouseDoubleClick += AdminUsers_MouseDoubleClick;

        // The admin editor has only masked password inputs, with no visible twins.
        foreach (var editorPasswordInput in new UIElement[] { AdminEditorPasswordInput, AdminEditorConfirmPasswordInput })
        {
            editorPasswordInput.GotKeyboardFocus += AdminEditorPassword_KeyboardStateChanged;
            editorPasswordInput.KeyUp += AdminEditorPassword_KeyboardStateChanged;
            editorPasswordInput.LostKeyboardFocus += AdminEditorPassword_LostKeyboardFocus;
        }

        AdminPasswordResetOverlay.IsVisibleChanged += AdminPasswordReset_IsVisibleChanged;

        // These are the masked and visible pairs of the password-reset overlay. They follow the
        // same pattern as the settings password fields but use separate admin handlers.
        foreach (var resetPasswordInput in new UIElement[]
                 {
                     AdminResetPasswordInput, AdminResetVisiblePasswordInput,
                     AdminResetConfirmPasswordInput, AdminResetVisibleConfirmPasswordInput
                 })
        {
            resetPasswordInput.GotKeyboardFocus += AdminPassword_KeyboardStateChanged;
            resetPasswordInput.KeyUp += AdminPassword_KeyboardStateChanged;
            resetPasswordInput.LostKeyboardFocus += AdminPassword_LostKeyboardFocus;
        }

        foreach (var revealButton in AdminResetRevealButtons)
            revealButton.Click += AdminResetReveal_Click;

        GroupsRailButton.Click += GroupsRailButton_Click;
        OwnProfileRailButton.MouseLeftButtonUp += OwnProfileRail_Click;

        // All close buttons for the voice-device error share one handler.
        foreach (var closeButton in CloseVoiceDeviceErrorButtons)
            closeButton.Click += CloseVoiceDeviceError_Click;
    }
}
