/*
 * Shows a live status window for one server database. A WinForms timer calls RefreshData every 500
 * ms; it reads BaseStatus and the user list from the database's data directory, queries the
 * Windows service state, sets button states, the version and status lines and the cached head
 * strings, then invalidates the painted panels. Four double-buffered panels draw from that shared
 * state: the head strip, the months strip, and a scrollable user-by-category grid with a
 * separately painted header that follows its horizontal scroll. Recent per-user activity is kept
 * in _recent between refreshes so its highlight fades on the local clock.
 */
using Milezo.Core.Box;

namespace Milezo.Server.Manager;

/// <summary>
/// Форма "Активности сервера" для конкретной серверной базы: метка/время запуска/память сервера,
/// счётчики и ход пересчёта баланса по месяцам, таблица активности пользователей по категориям операций.
/// Данные берутся из этой базы; обновляются дважды в секунду.
/// </summary>
internal sealed class ServerActivityForm : Form
{
    /// <summary>
    /// DoubleBuffered is a protected property, so a subclass is the way to turn it on; without it
    /// the repaints every 500 ms would flicker.
    /// </summary>
    sealed class BufferedPanel : Panel { public BufferedPanel() { DoubleBuffered = true; } }

    // === Месяца и категории статистики ===

    // Краткие/родительские формы месяцев (для шапки и строки прогресса соответственно).
    static readonly string[] MonthShort =
        { "Янв", "Фев", "Мар", "Апр", "Май", "Июн", "Июл", "Авг", "Сен", "Окт", "Ноя", "Дек" };
    /// <summary>
    /// Index 0 is an empty placeholder so a month number 1..12 indexes this array directly, while
    /// MonthShort is zero-based and is indexed with month − 1.
    /// </summary>
    static readonly string[] MonthGen =
        { "", "января", "февраля", "марта", "апреля", "мая", "июня",
          "июля", "августа", "сентября", "октября", "ноября", "декабря" };

    // Столбцы таблицы пользователей: { код операции, заголовок }.
    static readonly (int Stat, string Header)[] Categories =
    {
        (0, "Новая\nоперация"),
        (1, "Удаление\nоперации"),
        (3, "Список\nсубсчетов"),
        (4, "Выполнение\nформы"),
        (2, "Добавление\nсчета"),
        (6, "Другое"),
    };

    // Быстрый поиск: код операции (0..6) → столбец в таблице активности (−1 — нет столбца).
    static int[] BuildStatToColumn()
    {
        // Seven slots cover operation codes 0..6; every Stat in Categories must fall in that range
        // or the static initializer throws.
        var map = new int[7];
        Array.Fill(map, -1);
        // With the current Categories this gives map[0]=0, map[1]=1, map[3]=2, map[4]=3, map[2]=4,
        // map[6]=5, and code 5 stays −1, so its activity gets no column.
        for (int i = 0; i < Categories.Length; i++)
            map[Categories[i].Stat] = i;
        return map;
    }

    /// <summary>
    /// Static field initializers run in textual order, so this must stay below Categories; placed
    /// above, it would read a null array.
    /// </summary>
    static readonly int[] StatToColumn = BuildStatToColumn();

    // Цвет индикаторов сервера (прямоугольники по месяцам): ЗЕЛЁНЫЙ — сервер запущен
    // и сигнал свежий (и/или идёт пересчёт), СИНИЙ — гибернация (сервер спит).
    internal static readonly Color RunColor = Color.LimeGreen;
    /// <summary>
    /// Also used to paint the standby button and, while hibernating, the month indicators.
    /// </summary>
    internal static readonly Color SleepColor = Color.RoyalBlue;   // гибернация: сервер спит
    const int FaceHeaderH = 42;   // высота шапки таблицы активности
    /// <summary>
    /// Height of one user row in the activity grid; rows are stacked with no gap.
    /// </summary>
    const int FaceRowH = 22;
    const int FaceNameW = 120;    // ширина колонки с именем пользователя
    /// <summary>
    /// Used both when RefreshData decides whether to restart a highlight and when FacePanelPaint
    /// draws the fade.
    /// </summary>
    const long HighlightMs = 2500;    // сколько мс подсвечивается недавняя активность

    // === Конструктор и разметка ===

    readonly BaseEntry _entry;
    readonly Panel _headPanel = new BufferedPanel();
    readonly Panel _monthsPanel = new BufferedPanel();
    readonly Panel _faceHeaderPanel = new BufferedPanel();
    readonly Panel _facePanel = new BufferedPanel();
    readonly Button _btnStart, _btnStop, _btnRestart, _btnLog, _btnArchive, _btnStandby;
    readonly Label _versionLine = new();
    readonly Label _statusLine = new();
    /// <summary>
    /// Interval 500 ms is the refresh period for all data on the form; each tick rereads the status
    /// and the user list from disk.
    /// </summary>
    readonly System.Windows.Forms.Timer _timer = new() { Interval = 500 };
    readonly ToolTip _toolTip = new();
    readonly Font _mono = new("Consolas", 9f);
    readonly Font _monoBold = new("Consolas", 9f, FontStyle.Bold);
    /// <summary>
    /// Set by RefreshData from the service query; MonthsPanelPaint needs it for the green
    /// indicator.
    /// </summary>
    bool _serviceRunning;
    bool _sleeping;                    // гибернация: сервер спит — кнопка подсвечивается
    /// <summary>
    /// Kept so OpenLogWindow can bring an existing log window forward instead of opening a second
    /// one.
    /// </summary>
    ServerLogForm? _logForm;

    public ServerActivityForm(BaseEntry entry, Action<BaseEntry> editArchive, Action<BaseEntry> editStandby)
    {
        _entry = entry;
        Text = $"Активность сервера: {entry.Name}";
        ClientSize = new Size(980, 560);
        MinimumSize = new Size(700, 300);
        StartPosition = FormStartPosition.WindowsDefaultLocation;

        _versionLine.Dock = DockStyle.Top;
        _versionLine.Height = 20;
        _versionLine.Font = _mono;
        _versionLine.TextAlign = ContentAlignment.MiddleLeft;
        _versionLine.Padding = new Padding(6, 0, 0, 0);

        // The Dock.Fill panel must be added to the form first (WinForms docks controls in reverse
        // z-order), so it gets only the space the other panels leave.
        _headPanel.Dock = DockStyle.Top;
        // Fixed 52 px: a title row of 18 px, a separator, and the value row below it as
        // HeadPanelPaint lays them out.
        _headPanel.Height = 52;
        _headPanel.Paint += HeadPanelPaint;
        // The head columns are measured from the panel width, so a resize has to repaint them.
        _headPanel.Resize += (_, _) => _headPanel.Invalidate();

        _monthsPanel.Dock = DockStyle.Top;
        // Holds the month names at y 4, the progress text at 24, counts at 42, flags at 60 and
        // indicator rectangles at 78 to 98.
        _monthsPanel.Height = 104;
        _monthsPanel.Paint += MonthsPanelPaint;

        _btnStart = MakeCmdButton("Запустить", "Запустить сервер этой базы (службу Windows)", () => ServiceAction(ServiceControl.Start));
        _btnStop = MakeCmdButton("Остановить", "Штатно остановить сервер этой базы (с сохранением данных)", () => ServiceAction(ServiceControl.Stop));
        _btnRestart = MakeCmdButton("Перезапустить", "Остановить и снова запустить сервер этой базы", () => ServiceAction(ServiceControl.Restart));
        _btnLog = MakeCmdButton("ЖурЗапросов", "Открыть журнал запросов сервера за сегодня", OpenLogWindow);
        // The archive and standby dialogs are supplied by the caller, which receives this form's
        // BaseEntry.
        _btnArchive = MakeCmdButton("Архивирование…", "Настройки архивирования базы и запуск архива вручную",
            () => editArchive(_entry));
        _btnStandby = MakeCmdButton("Гибернация базы…", "Гибернация базы (сон без запросов): включить/выключить режим и задать время до остановки",
            () => editStandby(_entry));

        // AutoSize with wrapping lets the button row grow to two lines on a narrow window instead
        // of clipping buttons.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, Padding = new Padding(4, 2, 4, 2) };
        buttons.Controls.Add(_btnStart);
        buttons.Controls.Add(_btnStop);
        buttons.Controls.Add(_btnRestart);
        buttons.Controls.Add(_btnLog);
        buttons.Controls.Add(_btnArchive);
        buttons.Controls.Add(_btnStandby);

        _statusLine.Dock = DockStyle.Bottom;
        _statusLine.Height = 24;
        _statusLine.Font = _mono;
        _statusLine.TextAlign = ContentAlignment.MiddleLeft;
        _statusLine.Padding = new Padding(6, 0, 0, 0);

        _faceHeaderPanel.Dock = DockStyle.Top;
        _faceHeaderPanel.Height = FaceHeaderH;
        _faceHeaderPanel.Paint += FaceHeaderPaint;

        _facePanel.Dock = DockStyle.Fill;
        // AutoScroll works with the AutoScrollMinSize that FacePanelPaint sets on each paint.
        _facePanel.AutoScroll = true;
        _facePanel.Paint += FacePanelPaint;
        _facePanel.Resize += (_, _) => { _facePanel.Invalidate(); _faceHeaderPanel.Invalidate(); };
        // Scrolled sideways, the header follows the rows.
        _facePanel.Scroll += (_, _) => _faceHeaderPanel.Invalidate();

        // Docking is applied from the last-added control back: the status line takes the bottom,
        // then the version line, head panel, months panel, buttons and grid header stack from the
        // top, and the grid fills what remains.
        Controls.Add(_facePanel);
        Controls.Add(_faceHeaderPanel);
        Controls.Add(buttons);
        Controls.Add(_monthsPanel);
        Controls.Add(_headPanel);
        Controls.Add(_versionLine);
        Controls.Add(_statusLine);

        // RefreshData is called once right away so the form shows data before the first 500 ms
        // tick.
        _timer.Tick += (_, _) => RefreshData();
        _timer.Start();
        RefreshData();
    }

    /// <summary>Кнопка управления со всплывающей подсказкой.</summary>
    Button MakeCmdButton(string text, string tooltip, Action onClick)
    {
        var btn = new Button
        {
            Text = text,
            AutoSize = true,
            Margin = new Padding(4, 4, 4, 4),
            Padding = new Padding(6, 2, 6, 2),
        };
        // The button only forwards to the supplied delegate; all service and dialog work lives in
        // the callers.
        btn.Click += (_, _) => onClick();
        _toolTip.SetToolTip(btn, tooltip);
        return btn;
    }

    void ServiceAction(Action<string> action)
    {
        // The action receives the Windows service name of this database; the wait cursor is
        // restored in finally even when the call throws.
        try { Cursor = Cursors.WaitCursor; action(_entry.ServiceName); }
        catch (Exception ex) { MessageForm.Show(this, "Ошибка управления службой", ex.ToString()); }
        finally { Cursor = Cursors.Default; }
        // Refreshes at once so button states and status text reflect the new service state without
        // waiting for the timer.
        RefreshData();
    }

    /// <summary>Открыть окно "ЖурЗапросов": если уже открыто — просто на передний план, без дубля.</summary>
    void OpenLogWindow()
    {
        // The property pattern is also false when _logForm is null, so the first call falls
        // through and creates the window.
        if (_logForm is { IsDisposed: false })
        {
            if (_logForm.WindowState == FormWindowState.Minimized)
                _logForm.WindowState = FormWindowState.Normal;
            _logForm.Activate();
            return;
        }
        _logForm = new ServerLogForm(_entry);
        // Shown with this form as owner, so it stays above the activity window.
        _logForm.Show(this);
    }

    // === Обновление данных ===

    BaseStatus _status = new();
    /// <summary>
    /// Pairs of record number in the rights table and user name, already sorted by name; rebuilt on
    /// every refresh.
    /// </summary>
    List<(int User, string Name)> _users = new();
    /// <summary>
    /// Formatted strings for the head strip; "—" stands in until a value is known.
    /// </summary>
    string _headLabel = "—", _headStarted = "—", _headUptime = "—", _headMemory = "—";
    /// <summary>
    /// Keyed by (user record number, grid column); holds the server-reported age at capture, the
    /// shown text and the local time it was captured.
    /// </summary>
    readonly Dictionary<(int User, int Col), (long AgeMs, string Text, DateTime Shown)> _recent = new();

    /// <summary>
    /// Runs on the UI thread from the timer, from the constructor and after each service action; it
    /// only updates state and invalidates panels, and the painting happens later in the Paint
    /// handlers.
    /// </summary>
    void RefreshData()
    {
        _status = BaseStatus.Read(_entry.DataDir);
        _users = LoadUserNames(_entry.DataDir);

        foreach (var (user, op, ageMs, text) in _status.LastActivities)
        {
            // Codes outside 0..6 are skipped before indexing StatToColumn, and codes mapped to −1
            // have no column.
            if (op < 0 || op >= StatToColumn.Length) continue;
            int col = StatToColumn[op];
            if (col < 0) continue;
            var key = (user, col);
            // The original Shown is kept while the text is unchanged and the age does not drop,
            // so the fade runs on the local clock. New text or a smaller age restarts the
            // highlight, and so does any other age once it has expired: the same age again is
            // the same status file.
            if (!_recent.TryGetValue(key, out var prev) || prev.Text != text || prev.AgeMs > ageMs
                || prev.AgeMs != ageMs && prev.AgeMs + (DateTime.Now - prev.Shown).TotalMilliseconds > HighlightMs)
                _recent[key] = (ageMs, text, DateTime.Now);
        }

        // Метка — из сигнала сервера; если её нет — из FIN.LBL
        string? label = _status.Label;
        // A missing, blank or "-" label from the status falls back to the label file.
        if (string.IsNullOrWhiteSpace(label) || label == "-") label = LoadLabelFromFile();
        _headLabel = label is null ? "—" : $"\"{label}\"";
        // Example of the format: 14:05 03.02.2024 style, hours and minutes first, then
        // day.month.year.
        _headStarted = _status.StartTime is { } st ? st.ToString("HH:mm dd.MM.yyyy") : "—";
        // For example 90061 seconds becomes "1.01:01:01" (one day, one hour, one minute, one
        // second).
        _headUptime = _status.UptimeSec is { } up ? TimeSpan.FromSeconds(up).ToString(@"d\.hh\:mm\:ss") : "—";
        // A stopped or hibernating server reports "0 МБ" regardless of any stale MemoryMb value.
        _headMemory = _status.State is "down" or "standby" ? "0 МБ" : _status.MemoryMb is { } mem ? $"{mem} МБ" : "—";

        _versionLine.Text = _status.Version ?? "—";
        // The status is compared to fixed Russian state strings; null means the service state
        // could not be read, and then Start, Stop and Restart are all disabled.
        string? svc = ServiceControl.QueryStatus(_entry.ServiceName);
        _serviceRunning = svc == "работает";
        // Start is offered only when the service is known and neither running nor already
        // starting.
        _btnStart.Enabled = svc is not null and not "работает" and not "запускается";
        _btnStop.Enabled = svc == "работает";
        _btnRestart.Enabled = svc is not null;

        // Гибернация: включена в настройках базы и служба остановлена
        _sleeping = _entry.Standby is { Enabled: true } && svc == "остановлен";
        if (_sleeping)
        {
            _btnStandby.BackColor = SleepColor;
            _btnStandby.ForeColor = Color.White;
        }
        else
        {
            // Returning to the visual-style background undoes the blue fill set while hibernating.
            _btnStandby.UseVisualStyleBackColor = true;
            _btnStandby.ForeColor = SystemColors.ControlText;
        }

        var lines = new List<string>();
        if (_status.Rebuilding)
            lines.Add($"Пересчёт баланса: {MonthShort[Math.Clamp(_status.RebuildMonth ?? 1, 1, 12) - 1]} {_status.RebuildPct ?? 0}%");
        // The last-rebuild summary is shown only when nothing is being rebuilt or saved, so it
        // does not sit next to the live progress.
        if (!_status.Rebuilding && !_status.Saving && _status.LastRebuildTime is { } rb)
        {
            int m = Math.Clamp(_status.LastRebuildStartMonth ?? 1, 1, 12);
            // For example LastRebuildMs 12345 gives ", за 12.3 с"; with no duration the suffix is
            // empty.
            string dur = _status.LastRebuildMs is { } ms ? $", за {ms / 1000.0:0.#} с" : "";
            lines.Add($"Пересчёт баланса выполнен в {rb:HH:mm:ss}, с {MonthGen[m]}{dur}");
        }
        if (_status.Saving) lines.Add("Запись счетов...");
        if (_status.State == "serving" && !_status.Rebuilding && !_status.Saving) lines.Add("Ожидание запросов");
        // A stale heartbeat is reported only for states in which the server should be alive; null,
        // down and standby are excluded.
        if (_status.State is not (null or "down" or "standby") && !_status.IsFresh) lines.Add("СИГНАЛ ЖИЗНИ УСТАРЕЛ");

        // гибернация: сервер спит («проснётся» по запросу) — инфо, не ошибка
        if (_status.State == "standby" || _sleeping) lines.Add("Гибернация: сервер спит — проснётся автоматически по запросу");
        else if (_status.State == "down") lines.Add("Сервер остановлен");
        _statusLine.Text = string.Join("   ·   ", lines);
        // Red uses the same condition as the stale-heartbeat message above.
        _statusLine.ForeColor = !_status.IsFresh && _status.State is not (null or "down" or "standby") ? Color.Red : SystemColors.WindowText;

        _headPanel.Invalidate();
        _monthsPanel.Invalidate();
        _facePanel.Invalidate();
    }

    /// <summary>
    /// Cached label from FIN.LBL; _fileLabelRead makes the file be read at most once per form, even
    /// when the read failed or found nothing.
    /// </summary>
    string? _fileLabel;
    bool _fileLabelRead;

    /// <summary>Метка сервера из FIN.LBL напрямую — на случай, если сервер её не прислал.</summary>
    string? LoadLabelFromFile()
    {
        if (_fileLabelRead) return _fileLabel;
        _fileLabelRead = true;
        try
        {
            string path = Path.Combine(_entry.DataDir, "FIN.LBL");
            if (!File.Exists(path)) return null;
            // The file is decoded with the Cp866 encoding from MilezoEncoding, and only its first
            // line is used.
            using var r = new StreamReader(path, Milezo.Core.MilezoEncoding.Cp866);
            _fileLabel = r.ReadLine()?.Trim();
            // A blank first line becomes null so the head shows "—" rather than empty quotes.
            if (_fileLabel?.Length == 0) _fileLabel = null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return _fileLabel;
    }

    /// <summary>Номера записей _RIGHTS_.MILEZO с именами пользователей, по алфавиту (для таблицы активности).</summary>
    static List<(int User, string Name)> LoadUserNames(string dataDir)
    {
        // Any IO, format or access error yields an empty list, which FacePanelPaint shows as the
        // unavailable-users message.
        try
        {
            var rights = RightsTable.Load(Path.Combine(dataDir, "_RIGHTS_.MILEZO"), 12);
            // The index i is the record number in _RIGHTS_.MILEZO and serves as the user key for
            // UserCounts and _recent. It is taken before sorting, so alphabetical order does not
            // change it.
            return rights.Users
                .Select((u, i) => (i, u.User))
                .OrderBy(t => t.User, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // Returning an empty list instead of throwing keeps the timer tick running when the
            // rights file is missing or unreadable.
            return new List<(int, string)>();
        }
    }

    // === Отрисовка: шапка состояния, месяцы, таблица активности ===

    void HeadPanelPaint(object? sender, PaintEventArgs e)
    {
        // Draws four columns, each with a grey title row and a value row, separated by silver
        // lines.
        var g = e.Graphics;
        var r = _headPanel.ClientRectangle;
        g.FillRectangle(SystemBrushes.Window, r);

        const int left = 8, top = 4;
        // Bottom and right keep a 4 px and 8 px margin from the panel edges.
        int bottom = r.Height - 4, right = r.Width - 8;

        // ширина столбца — по заголовку или значению, что длиннее; остаток — метке сервера
        int ContentWidth(string title, string value) =>
            Math.Max(TextRenderer.MeasureText(title, _mono).Width, TextRenderer.MeasureText(value, _mono).Width) + 16;
        int wStarted = ContentWidth("Запущен", _headStarted);
        int wUptime = ContentWidth("Проработал", _headUptime);
        int wMem = ContentWidth("ОперПамять", _headMemory);
        // The label column gets whatever the three measured columns leave, but at least 140 px;
        // for example with 956 px between margins and columns of 120, 110 and 100 px the label
        // gets 626 px.
        int[] widths = { Math.Max(140, right - left - wStarted - wUptime - wMem), wStarted, wUptime, wMem };
        string[] titles = { "Метка сервера", "Запущен", "Проработал", "ОперПамять" };
        string[] values = { _headLabel, _headStarted, _headUptime, _headMemory };

        using var pen = new Pen(Color.Silver);
        int x = left;
        for (int i = 0; i < titles.Length; i++)
        {
            // Text is inset 6 px on each side of its column and cut with an ellipsis when it does
            // not fit.
            TextRenderer.DrawText(g, titles[i], _mono, new Rectangle(x + 6, top, widths[i] - 12, 18),
                SystemColors.GrayText, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            // The value row starts 3 px below the 18 px title row; with the 52 px panel height it
            // is 23 px tall.
            TextRenderer.DrawText(g, values[i], _mono, new Rectangle(x + 6, top + 18 + 3, widths[i] - 12, bottom - top - 18 - 3),
                SystemColors.WindowText, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            x += widths[i];
            if (i < titles.Length - 1) g.DrawLine(pen, x, top, x, bottom);
        }
        // Horizontal separator between the title row and the value row, across all columns.
        g.DrawLine(pen, left, top + 18 + 1, right, top + 18 + 1);
        g.DrawLine(pen, right, top, right, bottom);
        // Bottom border separates the head strip from the months strip below.
        g.DrawLine(pen, 0, r.Height - 1, r.Width, r.Height - 1);
    }

    void MonthsPanelPaint(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        Rectangle r = _monthsPanel.ClientRectangle;
        g.FillRectangle(SystemBrushes.Window, r);

        const int left = 8, totalColW = 70;
        // Twelve month columns share the width left after the 70 px total column, at least 30 px
        // each; a 980 px client gives (972 − 8 − 70) / 12 = 74 px.
        int right = r.Width - 8, colW = Math.Max(30, (right - left - totalColW) / 12);
        int x0 = left;
        // Server values are clamped here so the array index and the progress fraction stay in
        // range whatever the status file holds.
        int rebuildMonth = Math.Clamp(_status.RebuildMonth ?? 1, 1, 12), rebuildPct = Math.Clamp(_status.RebuildPct ?? 0, 0, 100);

        for (int m = 0; m < 12; m++)
        {
            var cell = new Rectangle(x0 + m * colW, 4, colW, 18);
            TextRenderer.DrawText(g, MonthShort[m], _mono, cell, SystemColors.GrayText,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
        }
        TextRenderer.DrawText(g, "Итого", _monoBold, new Rectangle(x0 + 12 * colW, 4, totalColW, 18),
            SystemColors.GrayText, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);

        string? progress = null;
        Color progressColor = SystemColors.GrayText;
        // Live rebuild progress takes priority over the prepare phase; when neither applies, the
        // progress row is left blank.
        if (_status.Rebuilding)
        {
            progress = $"Пересчёт баланса: {MonthShort[rebuildMonth - 1]} {rebuildPct}%";
            progressColor = Color.SeaGreen;
        }
        else if (_status.RebuildPhase == "prepare")
        {
            progress = "Подготовка к пересчёту баланса (загрузка данных, компиляция дерева видов)...";
            progressColor = Color.DarkOrange;
        }
        if (progress is not null)
            TextRenderer.DrawText(g, progress, _mono, new Rectangle(left, 24, right - left, 16),
                progressColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);

        // Счётчики по месяцам — по данным сервера
        long[]? counts = _status.OpsCounts;
        // Missing or short count arrays count as zero for the missing months, and zero counts draw
        // as empty cells.
        long total = 0;
        for (int m = 0; m < 12; m++)
        {
            long cnt = counts is not null && m < counts.Length ? counts[m] : 0;
            total += cnt;
            var cell = new Rectangle(x0 + m * colW, FaceHeaderH, colW, 18);
            TextRenderer.DrawText(g, cnt > 0 ? cnt.ToString() : "", _mono, cell, SystemColors.WindowText,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
        }
        // The total is the sum of the twelve drawn month counts, shown bold in the extra column.
        TextRenderer.DrawText(g, total > 0 ? total.ToString() : "", _monoBold, new Rectangle(x0 + 12 * colW, FaceHeaderH, totalColW, 18),
            SystemColors.WindowText, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);

        // Факты — по флагам сервера
        bool[]? facts = _status.FactsFlags;
        // Only months whose flag is set get the green mark; a null or short array marks nothing
        // for the missing months.
        if (facts is not null)
            for (int m = 0; m < 12 && m < facts.Length; m++)
                if (facts[m])
                    TextRenderer.DrawText(g, "ta", _mono, new Rectangle(x0 + m * colW, 60, colW, 16),
                        Color.SeaGreen, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);

        // Индикаторы сервера (прямоугольники + полоска прогресса) — ЗЕЛЁНЫЙ: запущен и сигнал свежий
        // (и/или идёт пересчёт).
        bool serving = _serviceRunning && _status.IsFresh && _status.State == "serving";
        // гибернация: сервер спит — индикатор синий
        bool sleeping = _sleeping;
        // Lit covers any of: a rebuild in progress, a running service with a fresh heartbeat in
        // state serving, or hibernation.
        bool lit = _status.Rebuilding || serving || sleeping;

        // Прямоугольники по месяцам: закрашены до последнего месяца с записями
        int curMon = 0;   // текущий месяц — последний с записями
        // curMon is the 1-based last month with a non-zero count, not the calendar month; counts
        // in January and March only give 3.
        if (counts is not null)
            for (int m = 0; m < 12 && m < counts.Length; m++)
                if (counts[m] > 0) curMon = m + 1;
        int top = 78, rectH = 20;
        // The fill is blue while hibernating and green otherwise, matching RunColor and
        // SleepColor.
        using var litBrush = new SolidBrush(sleeping ? SleepColor : RunColor);
        using var gridPen = new Pen(Color.Gray);

        if (_status.Rebuilding)
        {
            // Пересчёт — полоса прогресса от января до месяца пересчёта
            int gx = x0 + 2, gw = 12 * colW - 4;
            // Progress runs over the whole year; month 4 at 50% gives (3 + 0.5) / 12 ≈ 0.29, so
            // with colW 74 the 884 px track fills about 258 px.
            double frac = ((rebuildMonth - 1) + rebuildPct / 100.0) / 12.0;
            int fillW = (int)Math.Round(gw * frac);
            if (fillW > 0) g.FillRectangle(litBrush, gx, top, fillW, rectH);
            var track = new Rectangle(gx, top, gw, rectH);
            for (int m = 1; m < 12; m++)
            {
                // Grid lines split the track into twelve equal parts so the fill can be read
                // against the months.
                int x = gx + gw * m / 12;
                g.DrawLine(gridPen, x, top, x, top + rectH);
            }
            g.DrawRectangle(gridPen, track);
        }
        else
        {
            // Without a rebuild each month gets its own rectangle, filled from January through
            // curMon only while lit.
            for (int m = 1; m <= 12; m++)
            {
                int gx = x0 + (m - 1) * colW + 2;
                var rect = new Rectangle(gx, top, colW - 4, rectH);
                if (m <= curMon && lit) g.FillRectangle(litBrush, rect);
                g.DrawRectangle(gridPen, rect);
            }
        }
    }

    /// <summary>Метрики таблицы активности: общая ширина и ширина колонки категории (и в заголовке, и в строках).</summary>
    (int TotalWidth, int CategoryW) FaceMetrics()
    {
        // The table is never narrower than FaceMinWidth; below that the panel scrolls sideways
        // instead of shrinking the columns.
        int total = Math.Max(_facePanel.ClientSize.Width, FaceMinWidth);
        // For a 980 px wide panel this gives (980 − 120) / 6 = 143 px per category; header and
        // rows both use it so their lines match.
        return (total, (total - FaceNameW) / Categories.Length);
    }

    /// <summary>Наименьшая ширина таблицы: колонка имени и по 96 px на категорию.</summary>
    static int FaceMinWidth => FaceNameW + Categories.Length * 96;

    void FaceHeaderPaint(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        int categoryW = FaceMetrics().CategoryW;
        Rectangle r = _faceHeaderPanel.ClientRectangle;
        // AutoScrollPosition.X is zero or negative, so adding it shifts the header left by the
        // grid's horizontal scroll.
        int offX = _facePanel.AutoScrollPosition.X;

        using var fill = new SolidBrush(Color.AliceBlue);
        using var border = new Pen(Color.Silver);
        g.FillRectangle(fill, r);
        g.DrawLine(border, offX, 0, offX, r.Height);
        // Lines are drawn at both edges of every category column, one more line than there are
        // categories.
        for (int i = 0; i <= Categories.Length; i++)
        {
            int x = offX + FaceNameW + i * categoryW;
            g.DrawLine(border, x, 0, x, r.Height);
        }

        TextRenderer.DrawText(g, "Пользователь", _monoBold, new Rectangle(offX + 4, 0, FaceNameW, r.Height),
            SystemColors.WindowText, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
        for (int i = 0; i < Categories.Length; i++)
        {
            var cell = new Rectangle(offX + FaceNameW + i * categoryW, 0, categoryW, r.Height);
            // Headers contain "\n", so each category title is drawn on two centred lines within
            // the 42 px header.
            TextRenderer.DrawText(g, Categories[i].Header, _monoBold, cell, SystemColors.WindowText,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
        g.DrawLine(border, 0, r.Height - 1, r.Width, r.Height - 1);
    }

    void FacePanelPaint(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        var (totalWidth, categoryW) = FaceMetrics();
        int rowH = FaceRowH;
        // Both offsets come from the scroll position, so everything drawn below is in content
        // coordinates shifted by the scroll.
        int offY = _facePanel.AutoScrollPosition.Y, offX = _facePanel.AutoScrollPosition.X;

        using var grid = new Pen(Color.Gainsboro);
        using var border = new Pen(Color.Silver);

        // This reserves one spare row of height below the last user, and the 696 px of FaceMetrics
        // across, so a narrower panel scrolls sideways.
        _facePanel.AutoScrollMinSize = new Size(FaceMinWidth, (_users.Count + 1) * rowH);
        // Vertical lines stop at the last user row rather than the panel bottom.
        int bodyBottom = offY + _users.Count * rowH;
        g.DrawLine(border, offX, offY, offX, bodyBottom);
        for (int i = 0; i <= Categories.Length; i++)
        {
            int x = offX + FaceNameW + i * categoryW;
            g.DrawLine(border, x, offY, x, bodyBottom);
        }

        var now = DateTime.Now;
        for (int u = 0; u < _users.Count; u++)
        {
            var (user, name) = _users[u];
            int y = offY + u * rowH;
            // Each row's bottom line runs the full table width, including the part scrolled out of
            // view.
            g.DrawLine(grid, offX, y + rowH, offX + totalWidth, y + rowH);
            TextRenderer.DrawText(g, name, _mono, new Rectangle(offX + 4, y, FaceNameW, rowH),
                SystemColors.WindowText, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

            // The user key is the record number from LoadUserNames; users with no entry in
            // UserCounts show no counts.
            long[]? counts = user < _status.UserCounts.Count ? _status.UserCounts[user] : null;
            for (int col = 0; col < Categories.Length; col++)
            {
                // The cell is inset by 1 px on every side so the fill never covers the grid lines.
                var cell = new Rectangle(offX + FaceNameW + col * categoryW + 1, y + 1, categoryW - 2, rowH - 2);
                // The count is looked up by operation code, not by column, because Categories
                // lists the codes out of numeric order.
                long cnt = counts is not null && Categories[col].Stat < counts.Length ? counts[Categories[col].Stat] : 0;

                // недавняя активность пользователя: яркий фон с затуханием за HighlightMs
                bool recentDrawn = false;
                if (_recent.TryGetValue((user, col), out var rec))
                {
                    // Age counts from the server-reported AgeMs plus the local time since the
                    // entry was first shown. For example, AgeMs 800 shown 1000 ms ago gives an age
                    // of 1800, which is still highlighted because it is at most 2500.
                    long age = rec.AgeMs + (long)(now - rec.Shown).TotalMilliseconds;
                    if (age <= HighlightMs)
                    {
                        // Fade goes from 255 at age 0 to 170 at age 2500 (255 − 255 × 2500 /
                        // 7500), so the fill moves from white to pale yellow and the Math.Max
                        // floor keeps it there.
                        int fade = (int)(255 - 255 * age / (HighlightMs * 3));
                        using var hl = new SolidBrush(Color.FromArgb(255, 255, Math.Max(170, fade)));
                        g.FillRectangle(hl, cell);
                        TextRenderer.DrawText(g, rec.Text, _mono, cell, Color.Black,
                            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
                        recentDrawn = true;
                    }
                    // An expired entry stays (one per user and column), so RefreshData knows its age.
                }
                // A live highlight shows the activity text instead of the count; otherwise the
                // count is shown, and zero leaves the cell empty.
                if (!recentDrawn && cnt > 0)
                    TextRenderer.DrawText(g, cnt.ToString(), _mono, cell, SystemColors.WindowText,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }

        // With no users the grid has no rows, so this message is drawn at the top of the body
        // instead.
        if (_users.Count == 0)
            TextRenderer.DrawText(g, "(список пользователей недоступен — нет _RIGHTS_.MILEZO)", _mono,
                new Rectangle(offX + 8, offY + 8, totalWidth - 16, 20), SystemColors.GrayText, TextFormatFlags.Left);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timer is stopped before disposal so no tick calls RefreshData on a form being
            // torn down.
            _timer.Stop();
            _timer.Dispose();
            _toolTip.Dispose();
            _mono.Dispose();
            _monoBold.Dispose();
        }
        // Child controls, including the panels, buttons and labels, are disposed by the base Form
        // along with the form.
        base.Dispose(disposing);
    }
}
