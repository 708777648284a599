using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using Messenger.Desktop.Infrastructure;
using Messenger.Desktop.ViewModels;

namespace Messenger.Desktop;

public partial class MainWindow
{
    private const int EmojisPerRow = 8;
    private const int RecentEmojiLimit = 24;
    private static readonly string RecentEmojisPath = Path.Combine(AppPaths.Root, "recent-emojis.txt");
    private string? _resolvedGroupSenderKey;

    /// <summary>The groups of like controls the handlers are attached to, taken from the layout.</summary>
    private void CollectLayoutArrays()
    {
        EmojiCategoryButtons = [.. EmojiCategoryPanel.Children.OfType<Button>()];
        QuickEmojiButtons = [.. QuickEmojiPanel.Children.OfType<Button>()];
        GroupCandidatesLists = [GroupCreatorCandidatesList, AddMembersCandidatesList];
        SettingsScrollViewers = [ProfileSettingsScroll, AdminEditorScroll];
        SettingsPasswordRevealButtons = [SettingsCurrentRevealButton, SettingsNewRevealButton, SettingsConfirmRevealButton];
        AdminResetRevealButtons = [AdminResetRevealButton, AdminResetConfirmRevealButton];
        CloseVoiceDeviceErrorButtons = [VoiceDeviceErrorCloseButton, VoiceDeviceErrorOkButton];
    }

    /// <summary>
    /// A PasswordBox does not bind: each one writes its view-model property in code, and takes
    /// the property back when it changes elsewhere (the visible twin box, a reset after saving).
    /// </summary>
    private void ConnectPasswordInputs(MainViewModel vm)
    {
        var inputs = new (PasswordBox Box, string Property, Func<string> Get, Action<string> Set)[]
        {
            (SettingsCurrentPasswordInput, nameof(vm.SettingsCurrentPassword), () => vm.SettingsCurrentPassword, value => vm.SettingsCurrentPassword = value),
            (SettingsNewPasswordInput, nameof(vm.SettingsNewPassword), () => vm.SettingsNewPassword, value => vm.SettingsNewPassword = value),
            (SettingsConfirmPasswordInput, nameof(vm.SettingsConfirmPassword), () => vm.SettingsConfirmPassword, value => vm.SettingsConfirmPassword = value),
            (AdminEditorPasswordInput, nameof(vm.AdminTemporaryPassword), () => vm.AdminTemporaryPassword, value => vm.AdminTemporaryPassword = value),
            (AdminEditorConfirmPasswordInput, nameof(vm.AdminConfirmPassword), () => vm.AdminConfirmPassword, value => vm.AdminConfirmPassword = value),
            (AdminResetPasswordInput, nameof(vm.AdminTemporaryPassword), () => vm.AdminTemporaryPassword, value => vm.AdminTemporaryPassword = value),
            (AdminResetConfirmPasswordInput, nameof(vm.AdminConfirmPassword), () => vm.AdminConfirmPassword, value => vm.AdminConfirmPassword = value),
        };
        foreach (var input in inputs)
            input.Box.PasswordChanged += (_, _) => { if (input.Get() != input.Box.Password) input.Set(input.Box.Password); };
        vm.PropertyChanged += (_, e) =>
        {
            foreach (var input in inputs.Where(input => input.Property == e.PropertyName && input.Box.Password != input.Get()))
                input.Box.Password = input.Get();
        };
    }

    private void EmojiButton_Click(object sender, RoutedEventArgs e)
    {
        // The composer's picker inserts; it is never a reaction picker.
        _reactionPickerMessageId = null;
        EmojiPopup.PlacementTarget = EmojiButton;
        EmojiPopup.IsOpen = !EmojiPopup.IsOpen;
        if (!EmojiPopup.IsOpen) return;
        EmojiSearch.Text = "";
        ApplyEmojiFilter();
        Dispatcher.BeginInvoke(() => EmojiSearch.Focus(), DispatcherPriority.Input);
    }

    private void EmojiCategory_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string category }) return;
        _emojiCategory = category;
        EmojiSearch.Text = "";
        ApplyEmojiFilter();
    }

    private void EmojiSearch_TextChanged(object sender, TextChangedEventArgs e) => ApplyEmojiFilter();

    /// <summary>
    /// While the picker was opened for a message, the emoji reacts to it; otherwise it goes into
    /// the composer. Either way it becomes a recent one.
    /// </summary>
    private async void Emoji_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string glyph } || DataContext is not MainViewModel vm) return;
        RememberRecentEmoji(glyph);
        if (_reactionPickerMessageId is { } messageId)
        {
            _reactionPickerMessageId = null;
            EmojiPopup.IsOpen = false;
            await vm.ToggleReactionAsync(messageId, glyph);
            return;
        }
        MessageInput.InsertEmoji(glyph);
        MessageInput.Focus();
    }

    /// <summary>
    /// Fills the picker: the search text across the whole catalog, else the chosen category
    /// ("Недавние" are the recently used ones), laid out in rows.
    /// </summary>
    private void ApplyEmojiFilter()
    {
        var query = EmojiSearch.Text.Trim();
        var items = query.Length > 0
            ? EmojiCatalog.All.Where(item => item.Search.Contains(query, StringComparison.CurrentCultureIgnoreCase))
            : _emojiCategory == "Недавние"
                ? _recentEmojis.Select(glyph => EmojiCatalog.All.FirstOrDefault(item => item.Glyph == glyph) ?? new EmojiItem(glyph, "Недавние", glyph))
                : EmojiCatalog.All.Where(item => item.Category == _emojiCategory);
        EmojiItems.Clear();
        foreach (var item in items) EmojiItems.Add(item);
        EmojiRows.Clear();
        foreach (var row in EmojiItems.Chunk(EmojisPerRow)) EmojiRows.Add(new EmojiPickerRow(row));
    }

    private void LoadRecentEmojis()
    {
        _recentEmojis.Clear();
        try
        {
            if (File.Exists(RecentEmojisPath))
                _recentEmojis.AddRange(File.ReadAllLines(RecentEmojisPath).Where(line => line.Length > 0).Take(RecentEmojiLimit));
        }
        catch (IOException) { }
        // With nothing used yet the picker opens on the people category instead of an empty page.
        if (_recentEmojis.Count > 0) _emojiCategory = "Недавние";
    }

    private void RememberRecentEmoji(string glyph)
    {
        _recentEmojis.Remove(glyph);
        _recentEmojis.Insert(0, glyph);
        if (_recentEmojis.Count > RecentEmojiLimit) _recentEmojis.RemoveRange(RecentEmojiLimit, _recentEmojis.Count - RecentEmojiLimit);
        try
        {
            Directory.CreateDirectory(AppPaths.Root);
            File.WriteAllLines(RecentEmojisPath, _recentEmojis);
        }
        catch (IOException) { }
    }

    private MenuItem CreateCallHistoryMenuItem(string action, string label, Brush? brush) => new()
    {
        Header = CallActionHeader(action, label, brush),
        Style = (Style)FindResource("GroupMemberMenuItemStyle"),
    };

    private static StackPanel GroupMemberMenuHeader(string icon, string label, Brush? brush = null)
    {
        var header = MessageActionHeader(icon, label);
        if (brush is not null)
            foreach (var text in header.Children.OfType<TextBlock>()) text.Foreground = brush;
        return header;
    }

    /// <summary>
    /// In a group the first message of each run of one sender is labelled with the sender's name;
    /// messages that arrive while the view follows the tail get that label too. The key (chat,
    /// count and last message) skips the pass while nothing changed.
    /// </summary>
    private void ResolveGroupSenders(MainViewModel vm)
    {
        if (vm.SelectedChat is not { IsGroup: true } chat || vm.Messages.Count == 0) return;
        var key = $"{chat.Id}:{vm.Messages.Count}:{vm.Messages[^1].Id}";
        if (key == _resolvedGroupSenderKey) return;
        _resolvedGroupSenderKey = key;
        MessageListItem? previous = null;
        foreach (var message in vm.Messages)
        {
            if (!message.IsOwn && !message.IsSystem &&
                (previous is null || previous.IsSystem || previous.Message.SenderId != message.Message.SenderId))
                message.ShowSenderName = true;
            previous = message;
        }
    }

    private void ScrollMessagesToBottom(ScrollViewer? scroller, MainViewModel vm, bool realizeLast = false)
    {
        scroller ??= _messageScroller ??= FindVisualChild<ScrollViewer>(MessagesList);
        if (scroller is null) return;
        // Bringing the last message into view realizes it, so the end is measured with its real
        // height rather than an estimate.
        if (realizeLast && vm.Messages.Count > 0)
        {
            MessagesList.ScrollIntoView(vm.Messages[^1]);
            MessagesList.UpdateLayout();
        }
        scroller.ScrollToEnd();
    }

    /// <summary>Completes once the dispatcher has worked down to the given priority.</summary>
    private Task WaitForLayoutAsync(DispatcherPriority priority) =>
        Dispatcher.InvokeAsync(() => { }, priority).Task;

    /// <summary>
    /// Lays the freshly loaded messages out; true when the list has its scroller and still shows
    /// the chat being opened, so the open can be completed.
    /// </summary>
    private async Task<bool> PrepareMessageViewportAsync(MainViewModel vm)
    {
        var chatId = vm.SelectedChat?.Id;
        MessagesList.UpdateLayout();
        _messageScroller ??= FindVisualChild<ScrollViewer>(MessagesList);
        await WaitForLayoutAsync(DispatcherPriority.Loaded);
        return _messageScroller is not null && chatId is not null && vm.SelectedChat?.Id == chatId;
    }

    /// <summary>Loads again the image previews of the messages on screen whose first load failed.</summary>
    private async Task PrefetchVisibleMessageMediaAsync(Guid chatId, MainViewModel vm)
    {
        if (_messageScroller is null) return;
        var visible = MessagesList.Items.OfType<MessageListItem>()
            .Where(message => GetMessageAnchorVisual(message) is { } visual &&
                visual.TransformToAncestor(_messageScroller).Transform(new Point()).Y is var top &&
                top + visual.ActualHeight >= 0 && top <= _messageScroller.ViewportHeight)
            .SelectMany(message => message.Attachments.Where(attachment => attachment.HasPreviewError))
            .Select(attachment => attachment.Id)
            .ToList();
        foreach (var attachmentId in visible)
        {
            if (vm.SelectedChat?.Id != chatId) return;
            await vm.RetryAttachmentPreviewAsync(attachmentId);
        }
    }

    /// <summary>Shows only the messages whose text holds what is typed in the chat's search box.</summary>
    private void MessageSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var query = MessageSearchBox.Text.Trim();
        CollectionViewSource.GetDefaultView(MessagesList.ItemsSource).Filter = query.Length == 0
            ? null
            : item => item is MessageListItem message && message.Text.Contains(query, StringComparison.CurrentCultureIgnoreCase);
    }
}
