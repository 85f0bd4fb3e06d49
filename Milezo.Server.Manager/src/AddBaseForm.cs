/*
 * A modal dialog that gathers a database entry (name, data folder, exchange folder, service-name
 * suffix and server), either for a new entry or to edit an existing one. Typing a data folder
 * drives suggestions for the exchange folder, the name and the suffix. The suffix drives a live
 * preview of the Windows service name, which turns red when another listed entry already uses that
 * name. On OK, OnOk runs its checks in order and keeps the dialog open on the first failure; only
 * when every check passes does it fill Entry and InstallRequested for the caller to read.
 */
namespace Milezo.Server.Manager;

sealed class AddBaseForm : Form
{
    readonly TextBox _name = new(), _dataDir = new(), _boxDir = new(), _suffix = new();
    readonly ComboBox _server = new();
    /// <summary>
    /// Only OnOk sets this, once every check has passed; until then it holds null despite its
    /// non-nullable type.
    /// </summary>
    public BaseEntry Entry { get; private set; } = null!;
    public bool InstallRequested { get; private set; }
    readonly Label _servicePreview = new();
    readonly CheckBox _installNow = new();
    /// <summary>
    /// Kept as the caller's own list object, so FillServers can rebuild the combo from it after the
    /// edit-servers action has run.
    /// </summary>
    readonly List<ServerInstall> _servers;
    readonly Action _editServers;
    readonly IReadOnlyList<BaseEntry> _others;
    /// <summary>
    /// A snapshot taken once in the constructor; UpdateServicePreview and OnOk both check the
    /// current suffix against it.
    /// </summary>
    readonly IReadOnlyCollection<string> _usedServiceNames;
    readonly bool _editMode;
    /// <summary>
    /// True once the suffix has changed for any reason other than the data-folder suggestion; while
    /// it is true, data-folder edits no longer overwrite the suffix.
    /// </summary>
    bool _suffixTouched;
    string _autoName = "", _autoBox = ""; // the last suggested name and exchange folder

    public AddBaseForm(IReadOnlyList<BaseEntry> others, List<ServerInstall> servers, Action editServers,
                       BaseEntry? editEntry = null)
    {
        _others = others;
        _usedServiceNames = others.Select(e => e.ServiceName).ToList();
        _servers = servers; _editServers = editServers;
        _editMode = editEntry is not null;
        Text = _editMode ? "Изменить базу" : "Добавить базу";
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(600, 285);

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 7, Padding = new Padding(10) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 40));

        // The dialog opens at the field's current text. Writing the chosen path into the field
        // raises its TextChanged, so browsing for the data folder also runs the suggestion handler
        // below.
        static Button BrowseFor(TextBox target, Form owner)
        {
            var b = new Button { Text = "…", Width = 30 };
            b.Click += (_, _) => { using var dlg = new FolderBrowserDialog { SelectedPath = target.Text }; if (dlg.ShowDialog(owner) == DialogResult.OK) target.Text = dlg.SelectedPath; };
            return b;
        }

        // Runs on every change to the data folder, including each keystroke, so all three
        // suggestions follow the text as it is typed.
        _dataDir.TextChanged += (_, _) =>
        {
            // The exchange folder is only filled in while it is empty or still holds the previous
            // suggestion. For example, "C:\Data\Base1" gives "C:\Data\Base1\BOX_\".
            if ((string.IsNullOrWhiteSpace(_boxDir.Text) || _boxDir.Text == _autoBox) && !string.IsNullOrWhiteSpace(_dataDir.Text))
                _boxDir.Text = _autoBox = Path.Combine(_dataDir.Text.Trim(), "BOX_") + Path.DirectorySeparatorChar;
            // Имя базы подставляется автоматически из последнего каталога данных, но только
            // пока поле имени пусто или хранит прежнюю подстановку — ручной ввод не перезаписывается.
            if ((string.IsNullOrWhiteSpace(_name.Text) || _name.Text == _autoName) && !string.IsNullOrWhiteSpace(_dataDir.Text))
                _name.Text = _autoName = new DirectoryInfo(_dataDir.Text.Trim().TrimEnd('\\')).Name;
            // Автоматическая подстановка имени службы: если пользователь ещё не трогал
            // поле суффикса — берём имя последнего каталога из каталога данных, оставляя
            // только латинские буквы и цифры.
            if (!_suffixTouched && !string.IsNullOrWhiteSpace(_dataDir.Text))
            {
                string last = new DirectoryInfo(_dataDir.Text.Trim().TrimEnd('\\')).Name;
                // Only ASCII letters and digits are kept, so "Buh_2024" becomes "Buh2024". A name
                // made only of Cyrillic letters gives an empty suffix and the plain name
                // "MilezoServer".
                _suffix.Text = new string(last.Where(c => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')).ToArray());
                _suffixTouched = false; // the suggestion itself is no edit by the user
            }
        };
        // Programmatic assignments count as well, which is why the data-folder handler has to
        // reset the flag after its own suggestion.
        _suffix.TextChanged += (_, _) => { _suffixTouched = true; UpdateServicePreview(); };
        _installNow.Text = "Установить службу Windows сразу"; _installNow.Checked = true;
        // In edit mode the box is hidden, and OnOk ignores it there anyway.
        _installNow.Visible = !_editMode;

        (string label, Control control, Control? browse)[] rows =
        [
            ("Имя базы:", _name, null), ("Каталог базы:", _dataDir, BrowseFor(_dataDir, this)),
            ("Каталог обмена:", _boxDir, BrowseFor(_boxDir, this)), ("Суффикс имени службы:", _suffix, null),
        ];
        int row = 0;
        // The four rows fill rows 0 to 3; the server row, the preview and the checkbox take rows 4
        // to 6, matching RowCount = 7.
        foreach (var (label, control, browse) in rows) AddRow(layout, row++, label, control, browse);
        _server.DropDownStyle = ComboBoxStyle.DropDownList; _server.DisplayMember = "Name";
        static Button EditServersButton(ComboBox combo, Action editServers, AddBaseForm owner)
        {
            var b = new Button { Text = "…", Width = 30 };
            new ToolTip().SetToolTip(b, "Серверы: добавить, изменить, установить лицензию");
            b.Click += (_, _) =>
            {
                // The selection is remembered by name, because FillServers clears the combo and
                // the server objects may have been replaced.
                string? selected = (combo.SelectedItem as ServerInstall)?.Name;
                editServers();
                owner.FillServers(selected ?? "");
            };
            return b;
        }
        AddRow(layout, 4, "Сервер:", _server, EditServersButton(_server, _editServers, this));

        _servicePreview.Dock = DockStyle.Fill; _servicePreview.ForeColor = Color.Gray;
        layout.Controls.Add(_servicePreview, 1, 5);
        layout.Controls.Add(_installNow, 1, 6);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 46, Padding = new Padding(0, 6, 10, 0) };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Width = 120, Height = 30 };
        var cancel = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel, Width = 120, Height = 30 };
        buttons.Controls.Add(ok); buttons.Controls.Add(cancel);
        Controls.Add(layout); Controls.Add(buttons);
        AcceptButton = ok; CancelButton = cancel;
        ok.Click += (_, _) => OnOk();
        // Order matters here: the suffix flag is set before the data folder is assigned, so the
        // data-folder handler leaves the suffix alone. The stored exchange folder then overwrites
        // the suggestion that handler just made. If the stored name is empty, the handler fills it
        // from the folder name.
        if (editEntry is not null)
        {
            // В режиме изменения автопредложения имени службы и каталога обмена отключаются и поля
            // заполняются значениями выбранной записи; имя базы, каталоги и суффикс могут меняться.
            _suffixTouched = true;
            _name.Text = editEntry.Name; _dataDir.Text = editEntry.DataDir; _boxDir.Text = editEntry.BoxDir;
            _suffix.Text = editEntry.ServiceSuffix;
            // With _autoBox cleared, later data-folder edits no longer count the stored exchange
            // folder as a suggestion, so they leave it unchanged.
            _autoBox = "";
        }
        // A new entry passes an empty name, so the choice falls to FillServers' single-server
        // fallback unless Find matches it.
        FillServers(editEntry?.Server ?? "");
        UpdateServicePreview();
    }

    void FillServers(string select)
    {
        _server.Items.Clear();
        foreach (var s in _servers) _server.Items.Add(s);
        // When Find returns null, a list with exactly one server selects that server; with none,
        // or with two or more, nothing is selected and OnOk asks for a choice.
        _server.SelectedItem = ServerRegistry.Find(_servers, select) ?? (_servers.Count == 1 ? _servers[0] : null);
    }

    /// <summary>
    /// An empty suffix gives "MilezoServer", and "Buh" gives "MilezoServer-Buh".
    /// </summary>
    string ServiceNameOf(string suffix) => string.IsNullOrEmpty(suffix) ? "MilezoServer" : "MilezoServer-" + suffix;

    /// <summary>
    /// Called once from the constructor and again on every suffix change, so the preview always
    /// reflects the trimmed suffix.
    /// </summary>
    void UpdateServicePreview()
    {
        string svc = ServiceNameOf(_suffix.Text.Trim());
        // The comparison ignores case, since Windows service names are case-insensitive.
        // "milezoserver-a" clashes with "MilezoServer-A".
        bool clash = _usedServiceNames.Contains(svc, StringComparer.OrdinalIgnoreCase);
        _servicePreview.ForeColor = clash ? Color.Red : Color.Gray;
        _servicePreview.Text = clash ? "Служба «" + svc + "» уже используется другой базой в списке!" : "Служба Windows будет называться: " + svc;
    }

    /// <summary>
    /// Because the OK button has DialogResult.OK, the form would close after this handler. Each
    /// failed check sets DialogResult back to None so the dialog stays open. The checks run in a
    /// fixed order: data folder given, data folder exists, service name unused, folder rules from
    /// BaseRules.CheckDirs, server chosen, and finally server executable present.
    /// </summary>
    void OnOk()
    {
        if (string.IsNullOrWhiteSpace(_dataDir.Text)) { MessageBox.Show(this, "Укажите каталог базы.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); DialogResult = DialogResult.None; return; }
        if (!Directory.Exists(_dataDir.Text.Trim())) { MessageBox.Show(this, "Каталог базы не существует:\n" + _dataDir.Text, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); DialogResult = DialogResult.None; return; }
        string svc = ServiceNameOf(_suffix.Text.Trim());
        if (_usedServiceNames.Contains(svc, StringComparer.OrdinalIgnoreCase))
        {
            MessageBox.Show(this, "Служба «" + svc + "» уже используется другой базой в списке.\n" +
                "Каждая база обязана иметь своё имя службы — задайте суффикс (например, имя базы).", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            DialogResult = DialogResult.None; return;
        }
        string data = _dataDir.Text.Trim();
        // An emptied exchange field falls back to the same "BOX_" subfolder the data-folder
        // handler suggests.
        string box = string.IsNullOrWhiteSpace(_boxDir.Text) ? Path.Combine(data, "BOX_") + Path.DirectorySeparatorChar : _boxDir.Text.Trim();
        if (BaseRules.CheckDirs(_others, data, box) is { } problem) { MessageBox.Show(this, problem, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); DialogResult = DialogResult.None; return; }
        if (_server.SelectedItem is not ServerInstall srv)
        {
            MessageBox.Show(this, _servers.Count == 0 ? "В списке нет ни одного сервера. Добавьте сервер кнопкой «…» рядом с полем «Сервер»." : "Выберите сервер базы.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            DialogResult = DialogResult.None; return;
        }
        if (!File.Exists(srv.Exe))
        {
            MessageBox.Show(this, "Исполняемый файл сервера «" + srv.Name + "» не найден:\n" + srv.Exe, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            DialogResult = DialogResult.None; return;
        }
        Entry = new BaseEntry
        {
            Name = string.IsNullOrWhiteSpace(_name.Text) ? data : _name.Text.Trim(),
            DataDir = data, BoxDir = box, ServiceSuffix = _suffix.Text.Trim(),
        };
        // The server link is set through ServerRegistry.Assign, not inside the object initializer.
        ServerRegistry.Assign(Entry, srv);
        // Set only on success, so a cancelled dialog leaves this false.
        InstallRequested = !_editMode && _installNow.Checked; // при изменении установка не выполняется
    }

    /// <summary>
    /// Column 0 gets the label, column 1 the stretched control, and column 2 the optional button;
    /// rows given no button leave column 2 empty.
    /// </summary>
    internal static void AddRow(TableLayoutPanel layout, int row, string label, Control control, Control? browse)
    {
        layout.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, row);
        control.Dock = DockStyle.Fill;
        layout.Controls.Add(control, 1, row);
        if (browse is not null) layout.Controls.Add(browse, 2, row);
    }
}
