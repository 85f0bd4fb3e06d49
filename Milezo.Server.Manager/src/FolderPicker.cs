namespace Milezo.Server.Manager;

/// <summary>Выбор каталога в стандартном окне; null — пользователь отказался.</summary>
internal static class FolderPicker
{
    public static string? PickFolder(IWin32Window owner, string startDir, string description)
    {
        using var dialog = new FolderBrowserDialog { Description = description, ShowNewFolderButton = true };
        // Окно открывается на начальном каталоге, только если он существует.
        if (!string.IsNullOrWhiteSpace(startDir) && Directory.Exists(startDir))
            dialog.SelectedPath = startDir;
        return dialog.ShowDialog(owner) == DialogResult.OK && dialog.SelectedPath.Length > 0
            ? dialog.SelectedPath
            : null;
    }
}
