/*
 * Implements the application's confirmation prompts as modal WPF dialogs. Each answer is wrapped
 * in an already-completed task, because showing the dialog blocks the calling UI thread until the
 * user answers. Most prompts go through the private Confirm helper, which picks an owner window
 * and passes a title, a Russian message and a confirm-button label to the shared dialog helper.
 * User deletion opens its own DeleteUserDialog window instead. Cancellation is checked only before
 * a dialog opens.
 */
namespace Messenger.Desktop;

public sealed class ConfirmationService : Application.IConfirmationService
{
    public Task<bool> ConfirmLogoutAsync(CancellationToken cancellationToken = default)
    {
        // The method is not async, so a cancelled token throws synchronously here, before any
        // window is touched, rather than returning a faulted task.
        cancellationToken.ThrowIfCancellationRequested();
        // The owner is the active MainWindow if there is one, otherwise the application's main
        // window.
        var owner = System.Windows.Application.Current.Windows.OfType<MainWindow>().FirstOrDefault(x => x.IsActive) ?? System.Windows.Application.Current.MainWindow;
        // The yes/no dialog counts only an explicit confirmation; closing or cancelling it is a no.
        var result = WhatsAppDialog.Confirm(owner, "Выход", "Выйти из учётной записи на этом компьютере?", "Выйти");
        return Task.FromResult(result);
    }

    public Task<bool> ConfirmUserDeletionAsync(string displayName, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Unlike the other prompts, this one has no fallback to the application's main window:
        // with no active MainWindow the dialog opens without an owner.
        var owner = System.Windows.Application.Current.Windows.OfType<MainWindow>().FirstOrDefault(x => x.IsActive);
        var dialog = new DeleteUserDialog(displayName) { Owner = owner };
        // ShowDialog returns a nullable bool. Only true, set by the delete button, counts as
        // consent; closing the window any other way maps to false.
        var result = dialog.ShowDialog() == true;
        return Task.FromResult(result);
    }

    public Task<bool> ConfirmLeaveGroupAsync(string groupName, CancellationToken cancellationToken = default)
        => Confirm("Покинуть группу", $"Покинуть группу «{groupName}»? Вы перестанете получать новые сообщения.", cancellationToken);

    public Task<bool> ConfirmRemoveGroupMemberAsync(string displayName, CancellationToken cancellationToken = default)
        => Confirm("Удалить участника", $"Удалить {displayName} из группы?", cancellationToken);

    public Task<bool> ConfirmTransferGroupOwnershipAsync(string displayName, CancellationToken cancellationToken = default)
        => Confirm("Передать управление", $"Передать управление группой пользователю {displayName}?", cancellationToken);

    public Task<bool> ConfirmClearChatAsync(string chatName, CancellationToken cancellationToken = default)
        => Confirm("Очистить чат", $"Удалить сообщения из чата «{chatName}» только у вас? У собеседников переписка сохранится.", cancellationToken);

    public Task<bool> ConfirmCloseChatAsync(string chatName, CancellationToken cancellationToken = default)
        => Confirm("Закрыть чат", $"Убрать чат «{chatName}» из списка? Переписка сохранится и чат появится вновь после нового сообщения.", cancellationToken);

    private static Task<bool> Confirm(string title, string message, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var owner = System.Windows.Application.Current.Windows.OfType<MainWindow>().FirstOrDefault(x => x.IsActive) ?? System.Windows.Application.Current.MainWindow;
        return Task.FromResult(WhatsAppDialog.Confirm(owner, title, message, "Подтвердить"));
    }
}
