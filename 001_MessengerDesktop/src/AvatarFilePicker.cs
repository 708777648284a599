namespace Messenger.Desktop;

/// <summary>The image open-file dialog for choosing an avatar.</summary>
public sealed class AvatarFilePicker : Application.IAvatarFilePicker
{
    public string? PickAvatar()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Выберите изображение",
            Filter = "Изображения (*.jpg, *.jpeg, *.png, *.webp)|*.jpg;*.jpeg;*.png;*.webp",
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }
}
