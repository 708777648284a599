/*
 * A modal window that asks to confirm deleting a user, showing the display name inside a fixed
 * Russian warning. The delete button sets DialogResult to true, which closes the window.
 */
using System.Windows;

namespace Messenger.Desktop;

public partial class DeleteUserDialog : Window
{
    public DeleteUserDialog(string displayName)
    {
        InitializeComponent();
        MessageText.Text = $"Удалить пользователя «{displayName}»?\n\nПользователь больше не сможет войти. Все его активные сессии будут завершены. История сообщений и файлов сохранится. Отменить эту операцию будет нельзя.";
    }

    private void Delete_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
