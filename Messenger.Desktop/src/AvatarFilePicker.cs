using System.IO;

namespace Messenger.Desktop;

/// <summary>
/// The image open-file dialog for choosing an avatar. It hands back a temporary copy of the chosen
/// image, because the view model deletes the path it gets once the upload is done.
/// </summary>
public sealed class AvatarFilePicker : Application.IAvatarFilePicker
{
    public string? PickAvatar()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Выберите изображение",
            Filter = "Изображения (*.jpg, *.jpeg, *.png, *.webp)|*.jpg;*.jpeg;*.png;*.webp",
        };
        if (dialog.ShowDialog() != true)
        {
            return null;
        }
        var copy = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + Path.GetExtension(dialog.FileName));
        File.Copy(dialog.FileName, copy);
        return copy;
    }
}
