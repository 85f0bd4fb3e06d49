/*
 * Manages a caller-owned list of server installs shown in a ListView, changing the shared lists in
 * place instead of working on copies. Add, edit and remove each check first that no batch start or
 * stop is running, then change `_servers`, call `_save`, and rebuild every row with `FillList`.
 * Editing a server also updates the bases assigned to it through `ServerRegistry`, then calls
 * either the reinstall or the display-update callback. The add/edit dialog stays open until
 * `ServerRegistry.Validate` accepts the name and file.
 */
namespace Milezo.Server.Manager;

/// <summary>
/// Список серверов (кнопка «Серверы…»): добавить, изменить, удалить сервер — у каждого своя папка,
/// свой исполняемый файл и свой файл лицензии.
/// </summary>
internal sealed class ServersForm : Form
{
    /// <summary>
    /// Both lists belong to the caller and are changed in place. Nothing is persisted until `_save`
    /// runs.
    /// </summary>
    private readonly List<ServerInstall> _servers;
    private readonly List<BaseEntry> _entries;
    private readonly Action _save;
    private readonly Action<List<BaseEntry>> _reinstall;
    private readonly Action<List<BaseEntry>> _updateDisplay;
    /// <summary>
    /// Polled by `Busy` before every change.
    /// </summary>
    private readonly Func<bool> _batchRunning;
    private readonly ListView _list = new();

    public ServersForm(List<ServerInstall> servers, List<BaseEntry> entries, Action save,
        Action<List<BaseEntry>> reinstall, Action<List<BaseEntry>> updateDisplay, Func<bool> batchRunning)
    {
        _servers = servers;
        _entries = entries;
        _save = save;
        _reinstall = reinstall;
        _updateDisplay = updateDisplay;
        _batchRunning = batchRunning;
        Text = "Серверы";
        ClientSize = new Size(900, 360);
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;

        _list.Dock = DockStyle.Fill;
        _list.View = View.Details;
        _list.FullRowSelect = true;
        _list.MultiSelect = false;
        _list.HideSelection = false;
        _list.Columns.Add("Сервер", 140);
        _list.Columns.Add("Исполняемый файл", 330);
        _list.Columns.Add("Лицензия", 250);
        _list.Columns.Add("Базы", 160);
        // Activating a row, by double-click or Enter, opens the edit dialog for it.
        _list.ItemActivate += (_, _) => EditServer();

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(4) };
        buttons.Controls.Add(MakeButton("Добавить…", AddServer));
        buttons.Controls.Add(MakeButton("Изменить…", EditServer));
        buttons.Controls.Add(MakeButton("Удалить", RemoveServer));
        var close = MakeButton("Закрыть", Close);
        buttons.Controls.Add(close);
        // Makes Escape close the window.
        CancelButton = close;

        Controls.Add(_list);
        Controls.Add(buttons);
        FillList();
    }

    private static Button MakeButton(string text, Action onClick)
    {
        var button = new Button { Text = text, AutoSize = true, Margin = new Padding(4), Padding = new Padding(6, 2, 6, 2) };
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// Returns null unless exactly one row is selected. With MultiSelect off, that means the single
    /// selected row. The Tag holds the same `ServerInstall` object stored in `_servers`, so edits
    /// change the list entry directly.
    /// </summary>
    private ServerInstall? Selected => _list.SelectedItems.Count == 1 ? _list.SelectedItems[0].Tag as ServerInstall : null;

    private void FillList()
    {
        // Rebuilds every row from scratch and is called after each change, so rows never go stale.
        // Each row shows the name, the exe, then either the licence text or a warning about a
        // shared folder, and finally the assigned base names joined by commas.
        _list.Items.Clear();
        foreach (var server in _servers)
        {
            var item = new ListViewItem(server.Name) { Tag = server };
            item.SubItems.Add(server.Exe);
            // Серверы в одной папке делили бы один файл лицензии.
            var clashes = ServerRegistry.FolderClashes(_servers, server);
            item.SubItems.Add(clashes.Count > 0
                ? "ПАПКА ОБЩАЯ С «" + string.Join("», «", clashes.Select(s => s.Name)) + "»"
                : ServerRegistry.LicenseText(server));
            item.SubItems.Add(string.Join(", ", ServerRegistry.BasesOf(_entries, server).Select(e => e.Name)));
            // Red text marks servers whose folder clashes with another server's.
            if (clashes.Count > 0) item.ForeColor = Color.Red;
            _list.Items.Add(item);
        }
    }

    /// <summary>
    /// Returns true, after telling the user to wait, while a batch is running. Callers then return
    /// without changing anything.
    /// </summary>
    private bool Busy()
    {
        if (!_batchRunning()) return false;
        MessageBox.Show(this, "Идёт запуск или остановка серверов — дождитесь итога.",
            Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        return true;
    }

    private void AddServer()
    {
        if (Busy()) return;
        var edited = AskServer(null);
        if (edited == null) return;
        // The name is already trimmed by `AskServer`. The exe path is normalised before it is
        // stored.
        _servers.Add(new ServerInstall { Name = edited.Value.Name, Exe = ServiceBaseMap.Normalize(edited.Value.Exe) });
        _save();
        FillList();
    }

    private void EditServer()
    {
        var server = Selected;
        // Selection is checked first, so with nothing selected no busy message appears.
        if (server == null || Busy()) return;
        var edited = AskServer(server);
        if (edited == null) return;
        // Ordinal comparison means a change of case alone, such as "a" to "A", counts as a rename.
        // Moves are detected with `SamePath`, not by plain string equality.
        bool renamed = !string.Equals(server.Name, edited.Value.Name, StringComparison.Ordinal);
        bool moved = !ServerRegistry.SamePath(server.Exe, edited.Value.Exe);
        if (renamed) ServerRegistry.Rename(server, _entries, edited.Value.Name);
        server.Exe = ServiceBaseMap.Normalize(edited.Value.Exe);
        // Bases are collected only after the rename and the new Exe are applied, so the lookup
        // uses the updated server.
        var bases = ServerRegistry.BasesOf(_entries, server);
        // Базы сервера следуют за его исполняемым файлом.
        foreach (var entry in bases) ServerRegistry.Assign(entry, server);
        _save();
        FillList();
        // Новый exe — службам баз нужна переустановка; новое имя — только отображаемое имя служб.
        if (moved) _reinstall(bases);
        else if (renamed) _updateDisplay(bases);
    }

    private void RemoveServer()
    {
        var server = Selected;
        if (server == null || Busy()) return;
        // A server cannot be removed while any base uses it.
        var bases = ServerRegistry.BasesOf(_entries, server);
        if (bases.Count > 0)
        {
            MessageBox.Show(this,
                $"Сервер «{server.Name}» назначен базам: {string.Join(", ", bases.Select(e => e.Name))}.\r\n" +
                "Сначала назначьте им другой сервер («Изменить базу…»).",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Any answer other than Yes leaves the list unchanged.
        if (MessageBox.Show(this, $"Убрать сервер «{server.Name}» из списка? Файлы сервера не удаляются.",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        // Removes by reference, the same object taken from the row's Tag.
        _servers.Remove(server);
        _save();
        FillList();
    }

    /// <summary>Окно имени и исполняемого файла сервера; null — отмена.</summary>
    private (string Name, string Exe)? AskServer(ServerInstall? editing)
    {
        // The dialog is disposed when the method returns. The text boxes are read before that,
        // once `ShowDialog` has returned.
        using var dialog = new Form
        {
            Text = editing == null ? "Добавить сервер" : "Изменить сервер",
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
            StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(620, 130), ShowInTaskbar = false,
        };
        var name = new TextBox { Text = editing?.Name ?? "" };
        var exe = new TextBox { Text = editing?.Exe ?? "" };
        var browse = new Button { Text = "…", Width = 30 };
        browse.Click += (_, _) =>
        {
            using var open = new OpenFileDialog { Title = "Исполняемый файл сервера", Filter = "Программы (*.exe)|*.exe|Все файлы (*.*)|*.*" };
            // A chosen file replaces whatever was typed in the exe box.
            if (open.ShowDialog(dialog) == DialogResult.OK) exe.Text = open.FileName;
        };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 2, Padding = new Padding(10) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 40));
        AddBaseForm.AddRow(layout, 0, "Имя сервера:", name, null);
        AddBaseForm.AddRow(layout, 1, "Исполняемый файл:", exe, browse);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 44, Padding = new Padding(0, 6, 10, 0) };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Width = 120, Height = 30 };
        var cancel = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel, Width = 120, Height = 30 };
        buttons.Controls.Add(ok);
        buttons.Controls.Add(cancel);
        dialog.Controls.Add(layout);
        dialog.Controls.Add(buttons);
        dialog.AcceptButton = ok;
        dialog.CancelButton = cancel;
        // Because OK has `DialogResult.OK`, clicking it closes the dialog unless this handler
        // resets the result to None first. `editing` is passed so validation knows which server is
        // being changed; for a new server it is null.
        ok.Click += (_, _) =>
        {
            // Неподходящие имя или файл оставляют окно открытым с объяснением.
            if (ServerRegistry.Validate(_servers, name.Text, exe.Text, editing) is { } problem)
            {
                MessageBox.Show(dialog, problem, dialog.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                dialog.DialogResult = DialogResult.None;
            }
        };
        // Returns both values trimmed, so "  Main  " becomes "Main". Cancel or closing the window
        // gives null.
        return dialog.ShowDialog(this) == DialogResult.OK ? (name.Text.Trim(), exe.Text.Trim()) : null;
    }
}
