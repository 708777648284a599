/*
 * Validates user input before it is sent: it trims and length-checks message text, and it screens
 * local files by existence, size and extension, opening archives to look for encrypted entries. It
 * also provides a role check for admin access.
 */
using Messenger.Desktop.Contracts;
using SharpCompress.Archives;
using SharpCompress.Readers;

namespace Messenger.Desktop.Application;

public static class InputValidation
{
    /// <summary>
    /// Equals 104,857,600 bytes. A file of exactly this size passes because the check uses a strict
    /// greater-than.
    /// </summary>
    public const long MaxFileSize = 100L * 1024 * 1024;
    private static readonly HashSet<string> BlockedExtensions = new(StringComparer.OrdinalIgnoreCase) { ".exe", ".com", ".bat", ".cmd", ".ps1", ".vbs", ".vbe", ".js", ".jse", ".scr", ".msi", ".msp", ".cpl", ".reg", ".lnk" };
    private static readonly HashSet<string> ArchiveExtensions = new(StringComparer.OrdinalIgnoreCase) { ".zip", ".rar", ".7z" };
    public static string ValidateMessage(string text) {
        // A null text becomes empty and is rejected. For example, "  hi  " returns "hi", and the
        // 4000 limit counts characters after trimming.
        var value = text?.Trim() ?? "";
        if (value.Length == 0) throw new ArgumentException("Введите текст сообщения.");
        if (value.Length > 4000) throw new ArgumentException("Сообщение не должно превышать 4000 символов.");
        return value;
    }
    public static void ValidateFile(string path) {
        var info = new FileInfo(path);
        if (!info.Exists) throw new FileNotFoundException("Файл не найден.", path);
        if (info.Length > MaxFileSize) throw new ArgumentException("Размер файла превышает 100 МБ.");
        // Extension holds only the last suffix including its dot and is compared without regard to
        // case, so "a.EXE" is blocked but "a.exe.txt" is not.
        if (BlockedExtensions.Contains(info.Extension)) throw new ArgumentException("Файлы этого типа запрещены.");
        if (ArchiveExtensions.Contains(info.Extension)) ValidateArchiveWithoutPassword(path);
    }
    private static void ValidateArchiveWithoutPassword(string path)
    {
        try
        {
            using var archive = ArchiveFactory.OpenArchive(path, new ReaderOptions());
            if (archive.Entries.Any(entry => entry.IsEncrypted))
                throw new ArgumentException("Архивы, защищённые паролем, запрещены.");
        }
        catch (ArgumentException)
        {
            // Rethrows the encrypted-entry error unchanged, so the catch-all below does not wrap
            // it.
            throw;
        }
        catch (Exception ex)
        {
            throw new ArgumentException("Не удалось проверить архив. Архивы с паролем запрещены.", ex);
        }
    }
    /// <summary>
    /// Returns false for a null user or role, and matches the role regardless of case.
    /// </summary>
    public static bool CanAdmin(UserDto user) => string.Equals(user?.Role, "Administrator", StringComparison.OrdinalIgnoreCase);
}
