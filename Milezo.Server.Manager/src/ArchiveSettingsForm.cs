/*
 * A modal dialog that edits one base's archive settings: the include and exclude mask lists, the
 * destination directory, full or incremental type, and a schedule given as a period in days plus a
 * time of day. The constructor fills every control from the entry's existing ArchiveOptions, or
 * from defaults when the entry has none. It places them in a five-row, two-column table. The OK
 * button and the "archive now" button both go through Collect, which checks the destination and
 * the time and only then builds a new Options object; if a check fails, the dialog stays open. The
 * entry itself is never changed here, so callers read Options and RunNowRequested after the dialog
 * closes with OK.
 */
namespace Milezo.Server.Manager;

/// <summary>Параметры архивирования базы: отдельное окно со списками масок.</summary>
public sealed class ArchiveSettingsForm : Form
{
    /// <summary>
    /// Kept as a field so OnLoad can walk the group boxes after the first layout pass.
    /// </summary>
    private TableLayoutPanel _layout;
    /// <summary>
    /// The whole list of bases, used only as the pool for copying lists; CopySetsFromOtherBase
    /// drops the current entry from it by reference.
    /// </summary>
    private readonly IReadOnlyList<BaseEntry> _allEntries;

    /// <summary>
    /// Null until Collect succeeds, then a new object rather than the entry's own Archive;
    /// LastArchiveUtc and LastArchiveInfo in it keep their defaults, because Collect never sets
    /// them.
    /// </summary>
    public ArchiveOptions? Options { get; private set; }
    /// <summary>
    /// Set only by the "archive now" button, and always together with DialogResult.OK.
    /// </summary>
    public bool RunNowRequested { get; private set; }

    private readonly CheckBox _enabled = new();
    private readonly ListBox _includes = new();
    private readonly TextBox _includeInput = new();
    private readonly ListBox _excludes = new();
    private readonly TextBox _excludeInput = new();
    private readonly TextBox _destDir = new();
    private readonly RadioButton _full = new();
    private readonly RadioButton _incremental = new();
    private readonly NumericUpDown _periodDays = new();
    private readonly MaskedTextBox _timeOfDay = new();

    public ArchiveSettingsForm(BaseEntry entry, IReadOnlyList<BaseEntry> allEntries)
    {
        // A base that has never been configured shows the ArchiveOptions defaults: empty lists,
        // period 1, time 03:00, unchecked.
        var opt = entry.Archive ?? new ArchiveOptions();
        _allEntries = allEntries;
        Text = $"Архивирование базы «{entry.Name}»";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(1000, 660);
        AutoScroll = true;

        // Rows: 0 the schedule checkbox, 1 the copy button, 2 the include and exclude groups side
        // by side, 3 the destination row, 4 the type and schedule groups.
        _layout = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2, RowCount = 5, Padding = new Padding(10) };
        _layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        _layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        for (var i = 0; i < 5; i++) _layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        _enabled.AutoSize = true;
        _enabled.Text    = "Архивировать автоматически по расписанию";
        _enabled.Checked = opt.Enabled;
        var enabledLine = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        enabledLine.Controls.Add(_enabled);
        enabledLine.Controls.Add(new Label
        {
            AutoSize = true, ForeColor = Color.Gray,
            Text   = "Если галка снята — архивы создаются только вручную: кнопкой «Архивировать сейчас».",
            Margin = new Padding(18, 0, 0, 0)
        });
        _layout.Controls.Add(enabledLine, 0, 0);
        _layout.SetColumnSpan(enabledLine, 2);

        // шаблоны наборов — не первичный способ настройки, а ускоритель: «скопировать из другой базы»
        var copyLine = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, Margin = new Padding(0, 0, 0, 4) };
        // The lambda captures the entry so the copy source list can leave this base out.
        copyLine.Controls.Add(MakeButton("Скопировать списки из другой базы…", () => CopySetsFromOtherBase(entry)));
        copyLine.Controls.Add(new Label
        {
            AutoSize = true, ForeColor = Color.Gray,
            Text   = "Если такие же списки уже настроены у другой базы — не вводите их заново.",
            Margin = new Padding(6, 6, 0, 0)
        });
        _layout.Controls.Add(copyLine, 0, 1);
        _layout.SetColumnSpan(copyLine, 2);

        // левое окно — что записывать: пусто = весь каталог базы; правое — что исключить
        _layout.Controls.Add(BuildListGroup(
            "Что записывать в архив",
            "Каталог записывается вместе со всем содержимым. Маска *.F3P — «все журналы операций». Имена без пути (*.F3P, DATA) относятся к каталогу базы. Пустой список — весь каталог базы.",
            95, _includes, _includeInput, "маска файла, например *.F3P", "Уже выбрано для архивирования:",
            ("Добавить маску", () => AddTyped(_includeInput, _includes)),
            ("Выбрать каталог…", () =>
            {
                // The picker opens at the base's data directory; null means it was cancelled, and
                // nothing is added.
                var folder = FolderPicker.PickFolder(this, entry.DataDir, "Выберите каталог для архивирования");
                if (folder is not null) AddLine(_includes, folder);
            }),
            ("Выбрать файл…", () =>
            {
                using var dlg = new OpenFileDialog { InitialDirectory = entry.DataDir };
                // The full path of the chosen file becomes one line of the include list.
                if (dlg.ShowDialog(this) == DialogResult.OK) AddLine(_includes, dlg.FileName);
            }),
            ("Убрать выбранную строку", () => RemoveSelected(_includes))), 0, 2);
        // The exclude group takes column 1 of the same row as the include group.
        _layout.Controls.Add(BuildListGroup(
            "Что НЕ записывать в архив (исключения)",
            "Эти файлы в архив не записываются, даже если они выбраны слева. Пустой список — пропускаются только служебные файлы сервера (*.TMP и др.).",
            70, _excludes, _excludeInput, "маска или имя файла, например *.LOG", "Уже исключено:",
            ("Добавить", () => AddTyped(_excludeInput, _excludes)),
            ("Убрать выбранную строку", () => RemoveSelected(_excludes))), 1, 2);

        var destRow = BuildDestRow(entry, opt);
        _layout.Controls.Add(destRow, 0, 3);
        _layout.SetColumnSpan(destRow, 2);
        _layout.Controls.Add(BuildTypeGroup(opt), 0, 4);
        _layout.Controls.Add(BuildScheduleGroup(opt), 1, 4);

        // The strings are added one by one into the ListBox collections, so later edits to the
        // lists leave opt.Includes and opt.Excludes unchanged.
        foreach (var s in opt.Includes) _includes.Items.Add(s);
        foreach (var s in opt.Excludes) _excludes.Items.Add(s);

        // RightToLeft flow puts the first added button, OK, at the right edge, with Cancel and
        // "archive now" to its left.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(0, 6, 10, 6) };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel, AutoSize = true };
        var runNow = new Button { Text = "Архивировать сейчас", AutoSize = true };
        buttons.Controls.Add(ok); buttons.Controls.Add(cancel); buttons.Controls.Add(runNow);
        Controls.Add(_layout); Controls.Add(buttons);
        // Making OK the AcceptButton is why WireEnter has to claim Enter in the two mask inputs.
        AcceptButton = ok; CancelButton = cancel;
        WireEnter(_includeInput, _includes);
        WireEnter(_excludeInput, _excludes);

        // The OK button carries DialogResult.OK, so the form would close after the click; setting
        // it back to None when Collect fails keeps the dialog open.
        ok.Click += (_, _) => { if (!Collect()) DialogResult = DialogResult.None; };
        // This button has no DialogResult of its own, so it sets OK and closes the form itself; on
        // failed validation nothing changes.
        runNow.Click += (_, _) => { if (!Collect()) return; RunNowRequested = true; DialogResult = DialogResult.OK; Close(); };
    }

    /// <summary>После первой раскладки подгоняем минимальную высоту каждой группы под её содержимое.</summary>
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Capping the size at the working area of the current screen lets AutoScroll take over on
        // small screens instead of the window running off them.
        var wa = Screen.FromControl(this).WorkingArea;
        MaximumSize = new Size(wa.Width, wa.Height);
        // BeginInvoke runs the resize after the messages already queued, so the Bottom values read
        // below come from the finished layout.
        BeginInvoke(new Action(() =>
        {
            if (_layout is null) return;
            foreach (Control g in _layout.Controls)
            {
                // Only group boxes with one child are adjusted; every GroupBox built through With
                // has exactly one child, while the FlowLayoutPanel rows are skipped.
                if (g is not GroupBox group || group.Controls.Count != 1) continue;
                // Gives 14 px below the content: content ending at 200 gives a minimum height of
                // 214.
                group.MinimumSize = new Size(0, group.Controls[0].Bottom + 14);
            }
        }));
    }

    /// <summary>Рамка-группа: подпись, краткая подсказка, панель ввода нового значения, список выбранного.</summary>
    private Control BuildListGroup(string title, string hint, int listHeight,
        ListBox list, TextBox input, string inputPlaceholder, string listCaption,
        params (string Text, Action Click)[] buttons)
    {
        // Rows: hint, input line with buttons, list caption, list.
        var layout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, RowCount = 4 };
        for (var r = 0; r < 4; r++) layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(MakeHint(hint), 0, 0);

        // ввод + кнопки добавления; при нехватке ширины переносятся на новую строку
        var inputLine = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = true };
        input.Width = 170;
        input.PlaceholderText = inputPlaceholder;
        inputLine.Controls.Add(input);
        // Each tuple becomes an auto-sized button, in the order passed, placed after the input
        // box.
        foreach (var (text, click) in buttons) inputLine.Controls.Add(MakeButton(text, click));
        layout.Controls.Add(inputLine, 0, 1);

        layout.Controls.Add(MakeCaption(listCaption), 0, 2);
        // With IntegralHeight off the list keeps exactly listHeight (95 for includes, 70 for
        // excludes) instead of snapping to a whole number of items.
        list.Dock = DockStyle.Fill; list.IntegralHeight = false; list.Height = listHeight;
        layout.Controls.Add(list, 0, 3);

        // With switches the frame to AutoSize and puts the table inside it.
        return new GroupBox { Text = title, Dock = DockStyle.Fill, Padding = new Padding(8) }.With(layout);
    }

    /// <summary>Строка «Каталог для записи архивов» с кнопкой выбора.</summary>
    private Control BuildDestRow(BaseEntry entry, ArchiveOptions opt)
    {
        var row = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, Margin = new Padding(0, 8, 0, 4) };
        row.Controls.Add(MakeCaption("Каталог для записи архивов:"));
        _destDir.Width = 300; _destDir.Text = opt.DestDir;
        _destDir.PlaceholderText = "например D:\\Архивы";
        row.Controls.Add(_destDir);
        row.Controls.Add(MakeButton("Выбрать каталог…", () =>
        {
            // The picker starts at the directory already typed if it exists; otherwise it starts
            // at the base's data directory.
            var start = Directory.Exists(_destDir.Text) ? _destDir.Text : entry.DataDir;
            var folder = FolderPicker.PickFolder(this, start, "Выберите каталог для записи архивов");
            if (folder is not null) _destDir.Text = folder;
        }));
        return row;
    }

    private Control BuildTypeGroup(ArchiveOptions opt)
    {
        var group = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        _full.AutoSize = true;        _full.MaximumSize = new Size(430, 0);        _full.Text = "Полный — в архив записываются все выбранные файлы";
        _incremental.AutoSize = true; _incremental.MaximumSize = new Size(430, 0); _incremental.Text = "Инкрементный — только изменившиеся с прошлого архива";
        (opt.Incremental ? _incremental : _full).Checked = true;
        group.Controls.Add(_full); group.Controls.Add(_incremental);
        return new GroupBox { Text = "Тип архива", Dock = DockStyle.Fill, Padding = new Padding(8) }.With(group);
    }

    private Control BuildScheduleGroup(ArchiveOptions opt)
    {
        var group = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        var line = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = true };
        line.Controls.Add(MakeCaption("Создавать архив каждые"));
        // Clamping before assigning Value keeps a stored period outside 1..365 from throwing: 0
        // shows as 1, 400 as 365.
        _periodDays.Minimum = 1; _periodDays.Maximum = 365; _periodDays.Value = Math.Clamp(opt.PeriodDays, 1, 365);
        _periodDays.Width = 55;
        line.Controls.Add(_periodDays);
        line.Controls.Add(MakeCaption("дн. в"));
        // The mask forces two digits, a colon and two digits, but values such as 25:00 still fit
        // the mask; Collect rejects them through TimeSpan.TryParse.
        _timeOfDay.Mask = "00:00"; _timeOfDay.Text = opt.TimeOfDay; _timeOfDay.Width = 50;
        line.Controls.Add(_timeOfDay);
        group.Controls.Add(line);
        var hint = MakeHint("Пример: «каждые 1 дн. в 03:00» — каждую ночь в 3 часа; «каждые 7 дн.» — раз в неделю.");
        hint.Margin = new Padding(0, 4, 0, 0);
        group.Controls.Add(hint);
        return new GroupBox { Text = "Расписание", Dock = DockStyle.Fill, Padding = new Padding(8) }.With(group);
    }

    /// <summary>
    /// An AutoSize label with a maximum width of 430 and height 0 wraps its text at 430 px and
    /// grows downward.
    /// </summary>
    private static Label MakeHint(string text) => new()
    {
        Text = text, AutoSize = true, MaximumSize = new Size(430, 0),
        ForeColor = Color.Gray, Margin = new Padding(0, 0, 0, 6)
    };

    private static Label MakeCaption(string text) => new()
    {
        Text = text, AutoSize = true, TextAlign = ContentAlignment.MiddleLeft,
        Margin = new Padding(0, 6, 0, 2)
    };

    /// <summary>
    /// Turns a plain Action into a Click handler, so the button tuples and the inline lambdas can
    /// be passed as Actions.
    /// </summary>
    private static Button MakeButton(string text, Action onClick)
    {
        var button = new Button { Text = text, AutoSize = true };
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>Enter в поле ввода — то же, что кнопка «Добавить».</summary>
    private static void WireEnter(TextBox input, ListBox list)
    {
        // A single-line TextBox hands Enter to the form's AcceptButton before KeyDown; marking Enter
        // an input key brings it here instead, so adding a mask does not also press OK and close the dialog.
        input.PreviewKeyDown += (_, e) => e.IsInputKey |= e.KeyCode == Keys.Enter;
        // Enter in the input box adds the typed text, the same as the box's add button.
        input.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            AddTyped(input, list);
            // Suppressing the key press stops the single-line box from beeping on Enter.
            e.SuppressKeyPress = true;
        };
    }

    private static void AddLine(ListBox list, string line)
    {
        // Blank or whitespace-only lines are ignored, and others are stored trimmed; duplicates
        // are not checked here.
        if (string.IsNullOrWhiteSpace(line)) return;
        var i = list.Items.Add(line.Trim());
        // Selecting the new line makes it visible and ready for "remove selected line".
        list.SelectedIndex = i;
    }

    private static void AddTyped(TextBox input, ListBox list)
    {
        // Blank input leaves the box as it is; otherwise the box is cleared and refocused for the
        // next mask.
        if (string.IsNullOrWhiteSpace(input.Text)) return;
        AddLine(list, input.Text);
        input.Clear();
        input.Focus();
    }

    private static void RemoveSelected(ListBox list)
    {
        // Does nothing when no line is selected (index -1).
        if (list.SelectedIndex >= 0) list.Items.RemoveAt(list.SelectedIndex);
    }

    /// <summary>Списки архивирования одной базы — готовый шаблон для остальных: выбор источника и копирование.</summary>
    private void CopySetsFromOtherBase(BaseEntry current)
    {
        // Candidates are the other entries whose archive settings have at least one non-empty
        // list; another entry with the same name but a different object still counts.
        var withSets = _allEntries
            .Where(e => !ReferenceEquals(e, current) && e.Archive is { } a && (a.Includes.Count > 0 || a.Excludes.Count > 0))
            .ToList();
        // With no candidates the user gets a note, and the form's lists stay as they are.
        if (withSets.Count == 0)
        {
            MessageBox.Show(this,
                "Пока нет другой базы с заполненными списками архивирования.\r\n" +
                "Настройте списки сначала у одной базы, затем копируйте их остальным.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var dialog = new Form
        {
            Text = "Из какой базы скопировать списки?",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false,
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(460, 300)
        };
        // The list items are added in withSets order, so SelectedIndex indexes withSets directly.
        var list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        foreach (var e in withSets)
        {
            var a = e.Archive!;
            list.Items.Add($"{e.Name}   (выбрано: {a.Includes.Count}, исключено: {a.Excludes.Count})");
        }
        // withSets is non-empty here, so preselecting index 0 lets Enter copy the first base at
        // once.
        list.SelectedIndex = 0;
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft,
                                            AutoSize = true, Padding = new Padding(0, 6, 10, 6) };
        var copy   = new Button { Text = "Копировать", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel, AutoSize = true };
        buttons.Controls.Add(copy);
        buttons.Controls.Add(cancel);
        dialog.Controls.Add(list);
        dialog.Controls.Add(buttons);
        dialog.AcceptButton = copy;
        dialog.CancelButton = cancel;
        // A double-click on a base confirms it, the same as the Copy button.
        list.DoubleClick += (_, _) => dialog.DialogResult = DialogResult.OK;

        // Cancel, or no selection, leaves the lists untouched.
        if (dialog.ShowDialog(this) != DialogResult.OK || list.SelectedIndex < 0) return;
        var source = withSets[list.SelectedIndex].Archive!;

        // The user is asked only when this base already has lines: Yes empties both lists first,
        // No merges into them, Cancel stops.
        if (_includes.Items.Count > 0 || _excludes.Items.Count > 0)
        {
            var choice = MessageBox.Show(this,
                "Списки этой базы уже заполнены.\r\n\r\n" +
                "«Да» — заменить их скопированными;\r\n" +
                "«Нет» — добавить недостающие строки к имеющимся;\r\n" +
                "«Отмена» — ничего не делать.",
                Text, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (choice == DialogResult.Cancel) return;
            if (choice == DialogResult.Yes)
            {
                _includes.Items.Clear();
                _excludes.Items.Clear();
            }
        }

        // Counts only lines actually added; Contains compares exact strings, so "*.f3p" is added
        // even when "*.F3P" is already there.
        var added = 0;
        foreach (string s in source.Includes)
            if (!_includes.Items.Contains(s)) { _includes.Items.Add(s); added++; }
        foreach (string s in source.Excludes)
            if (!_excludes.Items.Contains(s)) { _excludes.Items.Add(s); added++; }
        // Selecting the last include shows where the copied lines ended up.
        if (_includes.Items.Count > 0) _includes.SelectedIndex = _includes.Items.Count - 1;
        // Nothing is saved yet; the copied lines reach Options only through OK and Collect.
        MessageBox.Show(this, $"Скопировано строк: {added}. Проверьте списки и нажмите OK, чтобы сохранить.",
            Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private bool Collect()
    {
        // The destination is required, while the include list may be empty, since empty means the
        // whole base directory.
        if (string.IsNullOrWhiteSpace(_destDir.Text))
        {
            MessageBox.Show(this, "Укажите каталог для записи архивов (третья строка сверху).",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        // The parsed value is thrown away and the text is stored as it is: 03:00 passes, 25:00
        // fails.
        if (!TimeSpan.TryParse(_timeOfDay.Text, out _))
        {
            MessageBox.Show(this, "Время запуска должно быть вида ЧЧ:ММ (например, 03:00).",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        // Each successful call builds a new object with fresh lists copied from the ListBoxes.
        Options = new ArchiveOptions
        {
            Enabled     = _enabled.Checked,
            Includes    = _includes.Items.Cast<string>().ToList(),
            Excludes    = _excludes.Items.Cast<string>().ToList(),
            DestDir     = _destDir.Text.Trim(),
            Incremental = _incremental.Checked,
            PeriodDays  = (int)_periodDays.Value,
            TimeOfDay   = _timeOfDay.Text
        };
        return true;
    }
}

/// <summary>
/// Holds the With helper that the three group builders use to fill their frames.
/// </summary>
internal static class ArchiveSettingsFormExtensions
{
    /// <summary>Сажает содержимое в рамку-группу; рамка подстраивается под размер содержимого.</summary>
    public static GroupBox With(this GroupBox group, Control content)
    {
        // An auto-sized frame grows with its content; OnLoad then pins its minimum height to that
        // content.
        group.AutoSize = true;
        group.Controls.Add(content);
        return group;
    }
}
