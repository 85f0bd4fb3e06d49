/*
 * A Windows Forms dialog edits the list of folders the restricted server service accounts may
 * modify, and shows for each base its service, that service's account and whether its data and
 * exchange directories are reachable. Edits to the list change the shared _settings.Folders, save
 * it to disk and rebuild both views through RefreshView. Apply and RevertToSystem hand
 * ServerAccess operations to RunBusy, which runs them on a background task with the action buttons
 * disabled. Report then shows the result lines and can restart the services that need it. The
 * static ServerAccessPaths helpers check whether a path lies inside a folder, detect network
 * drives and file systems without permission lists, and suggest shared parent folders while
 * avoiding forbidden ones.
 */
using System.Security.AccessControl;
using System.Security.Principal;

namespace Milezo.Server.Manager;

/// <summary>Права серверов ФБП на каталоги с данными: список папок и текущие учётные записи служб.</summary>
internal sealed class ServerAccessForm : Form
{
    /// <summary>
    /// RefreshView fills this box in the same order as _settings.Folders, sometimes adding a note
    /// after the path, so a selected index maps straight to an entry in the settings list.
    /// </summary>
    private readonly ListBox _folders = new() { Dock = DockStyle.Fill, IntegralHeight = false };
    private readonly ListView _status = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.Nonclickable };
    private readonly IReadOnlyList<BaseEntry> _bases;
    private readonly ServerAccessSettings _settings;
    private readonly string _settingsPath;
    /// <summary>
    /// Every button made through MakeButton is collected here so that RunBusy can disable them
    /// during background work; the Close button is built directly and stays usable.
    /// </summary>
    private readonly List<Button> _actionButtons = new();

    public ServerAccessForm(IReadOnlyList<BaseEntry> bases, ServerAccessSettings settings, string settingsPath)
    {
        _bases = bases;
        _settings = settings;
        _settingsPath = settingsPath;

        Text = "Доступ серверов к данным";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(980, 640);
        MinimumSize = new Size(760, 520);
        MinimizeBox = false;

        // The six rows hold the intro text, a heading, the folder list (40% of the free height),
        // the folder buttons, a second heading and the base status view (60%).
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, Padding = new Padding(10) };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 60));

        layout.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(940, 0),
            Text =
                "Серверы ФБП работают под ограниченными учётными записями служб: им доступны только папки из этого " +
                "списка (с вложенными папками — годы и базы внутри подхватываются сами) и папка программы. Внесите " +
                "общие папки с базами и папки, куда формы выгружают данные, и нажмите «Применить». Формы одной базы " +
                "видят все папки списка — выгрузки из других баз работают.",
        }, 0, 0);

        layout.Controls.Add(new Label
        {
            AutoSize = true, Text = "Папки с базами и выгрузками (права на изменение):",
            Font = new Font(Font, FontStyle.Bold), Margin = new Padding(3, 10, 3, 3),
        }, 0, 1);
        layout.Controls.Add(_folders, 0, 2);

        var folderButtons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
        folderButtons.Controls.Add(MakeButton("Добавить папку…", AddFolder));
        folderButtons.Controls.Add(MakeButton("Предложить по списку баз", SuggestFolders));
        folderButtons.Controls.Add(MakeButton("Убрать из списка…", RemoveFolder));
        layout.Controls.Add(folderButtons, 0, 3);

        layout.Controls.Add(new Label
        {
            AutoSize = true, Text = "Базы и службы:", Font = new Font(Font, FontStyle.Bold),
            Margin = new Padding(3, 10, 3, 3),
        }, 0, 4);
        _status.Columns.Add("База", 170);
        _status.Columns.Add("Служба", 170);
        _status.Columns.Add("Учётная запись службы", 300);
        _status.Columns.Add("Папки базы", 300);
        layout.Controls.Add(_status, 0, 5);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new Padding(6) };
        var close = new Button { Text = "Закрыть", DialogResult = DialogResult.Cancel, AutoSize = true, Padding = new Padding(8, 2, 8, 2) };
        buttons.Controls.Add(close);
        buttons.Controls.Add(MakeButton("Вернуть системную запись…", RevertToSystem));
        buttons.Controls.Add(MakeButton("Применить", Apply));
        CancelButton = close;

        Controls.Add(layout);
        Controls.Add(buttons);

        // Both views are filled before the form is first shown.
        RefreshView();
    }

    private Button MakeButton(string text, Action onClick)
    {
        var b = new Button { Text = text, AutoSize = true, Padding = new Padding(8, 2, 8, 2), Margin = new Padding(4) };
        b.Click += (_, _) => onClick();
        _actionButtons.Add(b);
        return b;
    }

    /// <summary>
    /// The service names are the keys of ServiceBaseMap.ReadImages(), copied into a list before
    /// they are passed to the background work in Apply and RevertToSystem.
    /// </summary>
    private static IReadOnlyCollection<string> InstalledServices() => ServiceBaseMap.ReadImages().Keys.ToList();
    /// <summary>
    /// A service counts as running when QueryStatus returns a status string other than the stopped
    /// text; a null status counts as not running.
    /// </summary>
    private static bool IsRunning(string service) => ServiceControl.QueryStatus(service) is { } s && s != "остановлен";

    /// <summary>
    /// The normalized directory of the running program is passed to ServerAccess.Apply as the
    /// program folder.
    /// </summary>
    private static string ProgramDir => ServiceBaseMap.Normalize(AppContext.BaseDirectory);

    private void RefreshView()
    {
        _folders.Items.Clear();
        foreach (var folder in _settings.Folders)
        {
            // A folder is marked as an exchange area when some base keeps its BoxDir inside it but
            // its DataDir elsewhere, e.g. folder D:\Exchange with BoxDir D:\Exchange\B1 and
            // DataDir D:\Data\B1.
            var exchangeArea = _bases.Any(b =>
                ServerAccessPaths.IsUnder(b.BoxDir, folder) && !ServerAccessPaths.IsUnder(b.DataDir, folder));
            // Only the first matching note is used: network first, then a file system without
            // permission lists, then exchange area. IsAclFileSystem treats a null format as
            // supporting permissions, so the second note appears only when an actual format name
            // was read.
            var note = ServerAccessPaths.IsNetwork(folder) ? "сетевая папка — см. руководство, п. 9.3"
                : !ServerAccessPaths.SupportsAcl(folder) ? $"диск {ServerAccessPaths.FileSystemOf(folder)} без прав доступа — доступ есть у всех"
                : exchangeArea ? "каталог обмена" : "";
            _folders.Items.Add(note.Length > 0 ? $"{folder}   ({note})" : folder);
        }

        // If the group cannot be resolved, sid stays null and DescribeFolders reports every
        // directory on a permission-capable drive as lacking access.
        SecurityIdentifier? sid = null;
        try { sid = ServerAccess.GroupSid("Серверы ФБП"); }
        catch (IdentityNotMappedException) { /* группы сервера нет: права не выданы ни одной папке */ }

        _status.Items.Clear();
        foreach (var b in _bases)
        {
            var account = ServiceAccount.Get(b.ServiceName);
            var item = new ListViewItem(b.Name);
            item.SubItems.Add(b.ServiceName);
            // "Not installed" is shown only when no account was read and the service is also not
            // installed; otherwise Describe formats the account.
            item.SubItems.Add(account is null && !ServiceControl.IsInstalled(b.ServiceName)
                ? "служба не установлена" : ServiceAccount.Describe(account, b.ServiceName));
            item.SubItems.Add(DescribeFolders(b, sid));
            // The orange highlight applies only to installed services that run under the system
            // account.
            if (ServiceAccount.IsSystem(account) && ServiceControl.IsInstalled(b.ServiceName))
            {
                item.ForeColor = Color.DarkOrange; // у системной записи полные права на компьютер — лишнее для сервера
            }
            _status.Items.Add(item);
        }
    }

    private string DescribeFolders(BaseEntry b, SecurityIdentifier? groupSid)
    {
        // A directory on a drive without permission lists counts as accessible. Otherwise the
        // group SID must exist and HasAccess must confirm Modify rights for it.
        bool DirOk(string dir) => !ServerAccessPaths.SupportsAcl(dir)
            || (groupSid is not null && ServerAccess.HasAccess(dir, groupSid, FileSystemRights.Modify));

        // For network paths this check runs first and returns early, so neither permissions nor
        // list coverage are checked for them.
        if (ServerAccessPaths.IsNetwork(b.DataDir) || ServerAccessPaths.IsNetwork(b.BoxDir))
        {
            return "сетевая папка — права выдаются на том компьютере";
        }
        // A base is covered only when both its DataDir and its BoxDir lie under list folders.
        // Together with the access check this gives four outcomes: access and covered, access but
        // not listed, listed but Apply still needed, and neither.
        var covered = ServerAccessPaths.IsCovered(b.DataDir, _settings.Folders) &&
                      ServerAccessPaths.IsCovered(b.BoxDir, _settings.Folders);
        if (DirOk(b.DataDir) && DirOk(b.BoxDir))
        {
            return covered ? "доступ есть" : "доступ есть (папка не в списке)";
        }
        return covered ? "в списке — нажмите «Применить»" : "ВНЕ СПИСКА — добавьте папку";
    }

    private void AddFolder()
    {
        // The picker starts at the last folder in the list; a null result ends the action without
        // changes.
        var dir = FolderPicker.PickFolder(this, _settings.Folders.LastOrDefault() ?? "",
            "Папка с базами или выгрузками, доступная серверам ФБП");
        if (dir is null)
        {
            return;
        }
        AddToList([dir]);
    }

    private void SuggestFolders()
    {
        // Candidates come from the data and exchange directories of every base, and any candidate
        // already inside a listed folder is dropped.
        var candidates = ServerAccessPaths.Suggest(_bases.SelectMany(b => new[] { b.DataDir, b.BoxDir }))
            .Where(f => !ServerAccessPaths.IsCovered(f, _settings.Folders)).ToList();
        if (candidates.Count == 0)
        {
            MessageBox.Show(this, "Все базы списка уже входят в папки списка.", Text,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (MessageBox.Show(this,
                "Добавить в список общие папки баз:\r\n\r\n" + string.Join("\r\n", candidates) +
                "\r\n\r\nПрава будут выданы после «Применить».",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
        {
            AddToList(candidates);
        }
    }

    private void AddToList(IEnumerable<string> folders)
    {
        foreach (var raw in folders)
        {
            // The list keeps the rule that no entry lies inside another. A folder already covered,
            // including an exact duplicate since IsUnder accepts equality, is skipped. A new wider
            // folder replaces narrower entries: adding D:\Bases removes D:\Bases\2023, while
            // adding D:\Bases\2024 when D:\Bases is present does nothing.
            var folder = ServiceBaseMap.Normalize(raw);
            if (ServerAccessPaths.IsCovered(folder, _settings.Folders))
            {
                continue;
            }
            _settings.Folders.RemoveAll(f => ServerAccessPaths.IsUnder(f, folder));
            _settings.Folders.Add(folder);
        }
        // Sorting happens before RefreshView, so the list box order still matches the settings
        // list.
        _settings.Folders.Sort(StringComparer.OrdinalIgnoreCase);
        // Saving and refreshing happen even when every folder was skipped.
        Save();
        RefreshView();
    }

    private void RemoveFolder()
    {
        // SelectedIndex is -1 when nothing is selected.
        if (_folders.SelectedIndex < 0)
        {
            MessageBox.Show(this, "Выберите папку в списке.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The list box index is used directly on the settings list because RefreshView built both
        // in the same order.
        var folder = _settings.Folders[_folders.SelectedIndex];
        // The warning lists only bases whose data directory lies under the folder.
        var affected = _bases.Where(b => ServerAccessPaths.IsUnder(b.DataDir, folder)).Select(b => b.Name).ToList();
        var choice = MessageBox.Show(this,
            $"Убрать папку {folder} из списка и снять с неё права серверов ФБП?" +
            (affected.Count > 0 ? $"\r\n\r\nВ ней базы: {string.Join(", ", affected)} — их серверы перестанут открывать данные." : ""),
            Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
        if (choice != DialogResult.Yes)
        {
            return;
        }
        try
        {
            // Permissions are revoked only for an existing local folder; a missing or network
            // folder is simply removed from the list.
            if (Directory.Exists(folder) && !ServerAccessPaths.IsNetwork(folder))
            {
                // GroupSid throws IdentityNotMappedException when the group does not exist; the
                // handler below catches it.
                ServerAccess.Revoke(folder, ServerAccess.GroupSid("Серверы ФБП"));
            }
        }
        catch (Exception ex) when (ex is IdentityNotMappedException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            MessageForm.Show(this, "Права не сняты", $"{folder}: {ex.Message}");
            return; // папка остаётся в списке, чтобы не потерять, какие права уже выданы
        }
        // The same index is still valid here because nothing has rebuilt either list since the
        // folder was read.
        _settings.Folders.RemoveAt(_folders.SelectedIndex);
        Save();
        RefreshView();
    }

    /// <summary>
    /// A failed save only shows a warning. The in-memory list keeps the change, so the file can
    /// differ from the view until the next successful save.
    /// </summary>
    private void Save()
    {
        try
        {
            _settings.Save(_settingsPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, $"Не удалось сохранить список папок ({_settingsPath}): {ex.Message}",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private async void Apply()
    {
        // The folder list is copied so the background task works on a fixed snapshot, and the
        // uncovered-base check below uses the same snapshot.
        var folders = _settings.Folders.ToList();
        var services = InstalledServices();
        var boxDirs = _bases.Select(b => b.BoxDir).ToList();
        var result = await RunBusy(() => ServerAccess.Apply(folders, services, ProgramDir, IsRunning, "Серверы ФБП", boxDirs));
        // A null result means RunBusy already caught and showed an exception.
        if (result is null)
        {
            return;
        }
        // Bases whose data or exchange directory is outside the listed folders are added as an
        // extra line to the report, formatted as name and data directory.
        var outside = ServerAccessPaths.Uncovered(_bases, folders).Select(b => $"{b.Name} ({b.DataDir})").ToList();
        if (outside.Count > 0)
        {
            result.Lines.Add($"\r\nБазы вне папок списка (их серверы не откроют данные):\r\n  {string.Join("\r\n  ", outside)}");
        }
        Report(result, "Доступ применён");
    }

    private async void RevertToSystem()
    {
        // The confirmation defaults to No.
        var choice = MessageBox.Show(this,
            "Вернуть всем службам ФБП системную учётную запись?\r\n\r\nПод системной записью у сервера (и у форм базы) полные " +
            "права на компьютер. Возвращайте её, только если сервер не может работать под ограниченной записью (например, база в " +
            "сетевой папке, на которую не удаётся выдать права), и сообщите о причине поставщику.",
            Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
        if (choice != DialogResult.Yes)
        {
            return;
        }
        var services = InstalledServices();
        var result = await RunBusy(() => ServerAccess.RevertToSystem(services, IsRunning));
        if (result is not null)
        {
            Report(result, "Системная запись возвращена");
        }
    }

    /// <summary>
    /// The action buttons are disabled and the wait cursor is set before the work goes to the
    /// thread pool. Any exception is shown in full and turned into a null result. Because the await
    /// resumes on the UI context, the finally block restores the cursor, enables the buttons again
    /// and refreshes the view on the UI thread, whether the work succeeded or failed.
    /// </summary>
    private async Task<ServerAccess.ApplyResult?> RunBusy(Func<ServerAccess.ApplyResult> action)
    {
        foreach (var b in _actionButtons)
        {
            b.Enabled = false;
        }
        Cursor = Cursors.WaitCursor;
        try
        {
            return await Task.Run(action);
        }
        catch (Exception ex)
        {
            MessageForm.Show(this, "Ошибка", ex.ToString());
            return null;
        }
        finally
        {
            Cursor = Cursors.Default;
            foreach (var b in _actionButtons)
            {
                b.Enabled = true;
            }
            RefreshView();
        }
    }

    private void Report(ServerAccess.ApplyResult result, string title)
    {
        // The title gets an "with errors" suffix when result.Errors is set; the result lines are
        // joined one per line.
        MessageForm.Show(this, result.Errors ? $"{title} с ошибками" : title, string.Join("\r\n", result.Lines));
        if (result.RestartNeeded.Count == 0)
        {
            return;
        }
        // The restart prompt defaults to No; declining leaves the services running under their old
        // account until their next start.
        if (MessageBox.Show(this,
                "Новая учётная запись начинает действовать после перезапуска сервера. Сейчас работают:\r\n\r\n" +
                string.Join("\r\n", result.RestartNeeded) +
                "\r\n\r\nПерезапустить их сейчас? («Нет» — при следующем запуске; до него серверы работают как раньше.)",
                Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return;
        }
        var errors = new List<string>();
        Cursor = Cursors.WaitCursor;
        // Services are restarted one at a time on the UI thread. Failures of the three listed
        // exception kinds are collected and reported together after the loop; other exceptions are
        // not caught here.
        foreach (var service in result.RestartNeeded)
        {
            try { ServiceControl.Restart(service); }
            catch (Exception ex) when (ex is InvalidOperationException or System.ServiceProcess.TimeoutException
                or System.ComponentModel.Win32Exception) { errors.Add($"{service}: {ex.Message}"); }
        }
        Cursor = Cursors.Default;
        if (errors.Count > 0)
        {
            MessageForm.Show(this, "Перезапуск не удался", string.Join("\r\n", errors)
                + "\r\n\r\nСмотрите журнал базы (MilezoServer-ГГГГ-ММ-ДД.log).");
        }
        // The view is rebuilt so it shows the accounts and status after the restarts.
        RefreshView();
    }
}

/// <summary>Папки списка: проверки и подбор по структуре баз.</summary>
internal static class ServerAccessPaths
{
    /// <summary>Папка <paramref name="path"/> — она сама или внутри папки <paramref name="folder"/>.</summary>
    public static bool IsUnder(string path, string folder)
    {
        // Both paths are normalized and compared without regard to case. An equal path counts as
        // inside the folder. Otherwise the path must start with the folder plus a separator, so
        // D:\Bases\2024 is inside D:\Bases but D:\BasesOld is not. A root such as D:\ already ends
        // with a separator and does not get a second one.
        var p = ServiceBaseMap.Normalize(path);
        var f = ServiceBaseMap.Normalize(folder);
        if (p.Equals(f, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        var prefix = f.EndsWith(Path.DirectorySeparatorChar) ? f : f + Path.DirectorySeparatorChar;
        return p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The path counts as covered if it lies inside any listed folder; an empty list covers
    /// nothing.
    /// </summary>
    public static bool IsCovered(string path, IEnumerable<string> folders) => folders.Any(f => IsUnder(path, f));

    /// Базы, чей каталог данных или каталог выгрузок вне папок списка.
    public static List<BaseEntry> Uncovered(IEnumerable<BaseEntry> bases, IReadOnlyCollection<string> folders)
        => bases.Where(b => !IsCovered(b.DataDir, folders) || !IsCovered(b.BoxDir, folders)).ToList();

    /// <summary>Папка лежит на сетевом диске (отображённом или UNC).</summary>
    public static bool IsNetwork(string path)
    {
        // A UNC path is detected from its prefix without touching the drive. A mapped drive letter
        // is detected through its DriveType, and a path that cannot be parsed counts as local.
        if (path.StartsWith(@"\\", StringComparison.Ordinal))
        {
            return true;
        }
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            return root is not null && new DriveInfo(root).DriveType == DriveType.Network;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>Буква сетевого диска без имени компьютера: такие пути у служб недоступны, см. п. 9.3.</summary>
    public static bool IsMappedDrive(string path) => !path.StartsWith(@"\\", StringComparison.Ordinal) && IsNetwork(path);

    /// <summary>Файловая система допускает списки прав (NTFS и подобные).</summary>
    public static bool IsAclFileSystem(string? format)
        => format is null
            || format.Equals("NTFS", StringComparison.OrdinalIgnoreCase)
            || format.Equals("ReFS", StringComparison.OrdinalIgnoreCase)
            || !format.Contains("FAT", StringComparison.OrdinalIgnoreCase);

    /// <summary>Файловая система диска папки (<c>NTFS</c>, <c>FAT32</c>, <c>exFAT</c>...) или <c>null</c>.</summary>
    public static string? FileSystemOf(string path)
    {
        try
        {
            // A null return means the format is unknown, and IsAclFileSystem then treats the drive
            // as supporting permissions. For example "NTFS" supports them, while "FAT32" and
            // "exFAT" do not because they contain "FAT".
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            // UNC-«диск» — весь сетевой ресурс целиком, его формат не интересует (проверка диска на него обвалилась бы)
            if (root is null || root.StartsWith(@"\\", StringComparison.Ordinal))
            {
                return null;
            }
            var info = new DriveInfo(root);
            // A drive that is not ready yields null instead of a format.
            return info.IsReady ? info.DriveFormat : null;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>На диске папки есть списки прав, и их можно выдать.</summary>
    public static bool SupportsAcl(string path) => IsAclFileSystem(FileSystemOf(path));

    /// <summary>Корень диска папки есть.</summary>
    public static bool DriveExists(string path)
    {
        try
        {
            // The drive root is resolved from the full path; invalid or unsupported paths return
            // false.
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            return root is not null && Directory.Exists(root);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Подбор общих папок баз. Запрещённые каталоги (корни дисков, системные папки, папки пользователей)
    /// общими не считаются: иначе серверы получили бы доступ ко всему диску или профилю. В таких каталогах
    /// общая папка подбирается отдельно по каждой вложенной папке.
    /// </summary>
    public static List<string> Suggest(IEnumerable<string> dirs, ISet<string>? forbidden = null)
    {
        // Callers can pass their own forbidden set; otherwise the system and user folders are
        // used.
        forbidden ??= ForbiddenFolders();
        // Blank entries are dropped, and the rest are normalized and deduplicated
        // case-insensitively.
        var all = dirs.Where(d => !string.IsNullOrWhiteSpace(d)).Select(ServiceBaseMap.Normalize)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var result = new List<string>();
        // общую папку ищут по каждому диску отдельно
        foreach (var byRoot in all.GroupBy(d => Path.GetPathRoot(d) ?? d, StringComparer.OrdinalIgnoreCase))
        {
            // If GetPathRoot returns null, the directory itself becomes the group key.
            SuggestInto(byRoot.ToList(), forbidden, result);
        }
        // папка внутри другой папки списка лишняя: сервер получает доступ ко всем вложенным
        return result.Where(f => !result.Any(o => !o.Equals(f, StringComparison.OrdinalIgnoreCase) && IsUnder(f, o)))
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// This recursion finds the shared folder of a group and accepts it if it is allowed. Otherwise
    /// it regroups the directories by their first subfolder under that shared folder and recurses
    /// into each group. A group whose key equals the shared folder holds directories equal to that
    /// forbidden folder, so it is dropped, which ends the recursion. Example: D:\A\x and D:\B\y
    /// share only the root D:\, so each is handled alone and D:\A\x and D:\B\y are added.
    /// </summary>
    private static void SuggestInto(List<string> dirs, ISet<string> forbidden, List<string> result)
    {
        var common = CommonFolder(dirs);
        if (!IsForbidden(common, forbidden))
        {
            result.Add(common);
            return;
        }
        foreach (var byNextLevel in dirs.GroupBy(d => NextLevel(common, d), StringComparer.OrdinalIgnoreCase).ToList())
        {
            if (!byNextLevel.Key.Equals(common, StringComparison.OrdinalIgnoreCase))
            {
                SuggestInto(byNextLevel.ToList(), forbidden, result);
            }
        }
    }

    /// <summary>Самая глубокая общая папка списка.</summary>
    public static string CommonFolder(IReadOnlyList<string> dirs)
    {
        // At least one directory is needed. The candidate climbs to its parent until each further
        // directory lies inside it, e.g. D:\Bases\A\2024 and D:\Bases\B give D:\Bases. When there
        // is no parent left (a root, or directories on other drives), the climb stops at the
        // current value.
        var common = dirs[0];
        foreach (var d in dirs.Skip(1))
        {
            while (!IsUnder(d, common))
            {
                var parent = Path.GetDirectoryName(common);
                if (parent is null)
                {
                    break; // другой диск/UNC
                }
                common = ServiceBaseMap.Normalize(parent);
            }
        }
        return common;
    }

    /// <summary>Первый каталог <paramref name="path"/> внутри <paramref name="folder"/>.</summary>
    private static string NextLevel(string folder, string path)
    {
        // This assumes the path lies inside the folder. A path no longer than the folder is
        // returned unchanged; otherwise the first name after the folder is taken, so folder
        // D:\Bases and path D:\Bases\A\2024 give D:\Bases\A. A root folder already ends with a
        // separator, so no extra character is skipped.
        var f = ServiceBaseMap.Normalize(folder);
        var p = ServiceBaseMap.Normalize(path);
        if (p.Length <= f.Length)
        {
            return p;
        }
        var sub = p[(f.EndsWith(Path.DirectorySeparatorChar) ? f.Length : f.Length + 1)..];
        var separator = sub.IndexOf(Path.DirectorySeparatorChar);
        return Path.Combine(f, separator < 0 ? sub : sub[..separator]);
    }

    /// <summary>
    /// Общая папка, которую нельзя предлагать: корень диска, папка из запрещённых
    /// и папка внутри каталога, отмеченного маской <c>каталог\*</c>.
    /// </summary>
    private static bool IsForbidden(string folder, ISet<string> forbidden)
    {
        // A folder is forbidden if it is a drive root, an exact entry of the set, or its immediate
        // parent has a mask entry. For example C:\Users\X is forbidden through C:\Users\*; the
        // mask is checked against the immediate parent only.
        var f = ServiceBaseMap.Normalize(folder);
        var root = Path.GetPathRoot(f);
        if (root is not null && ServiceBaseMap.Normalize(root).Equals(f, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        if (forbidden.Contains(f))
        {
            return true;
        }
        var parent = Path.GetDirectoryName(f);
        return parent is not null && forbidden.Contains(ServiceBaseMap.Normalize(parent) + @"\*");
    }

    /// Папки, которые нельзя брать общими: системные, каталог пользователей и (маской <c>каталог\*</c>) папки внутри него.
    public static ISet<string> ForbiddenFolders()
    {
        // The set compares without regard to case, and Add ignores null or empty paths.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Add(string? p)
        {
            if (!string.IsNullOrEmpty(p))
            {
                set.Add(ServiceBaseMap.Normalize(p));
            }
        }
        Add(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
        Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
        Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
        Add(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
        // The users directory is taken as the parent of the current user's profile. The mask is
        // built from the normalized path so it matches the form IsForbidden looks up.
        var usersRoot = Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        if (usersRoot is not null) // каталог пользователей и маска для каждой папки пользователя в нём
        {
            Add(usersRoot);
            set.Add(ServiceBaseMap.Normalize(usersRoot) + @"\*");
        }
        return set;
    }
}
