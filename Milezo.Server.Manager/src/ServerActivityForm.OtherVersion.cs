/*
 * Shows a live monitor window for one database server: a 500 ms timer calls RefreshData, which
 * reads the server's status file, the user table and the Windows service state into fields. It
 * then invalidates the panels so the Paint handlers redraw from those fields. The window has four
 * drawn areas: a header strip, a month axis with balance-rebuild progress, and a user ×
 * request-type matrix with a fixed header row. In the matrix, a user's most recent request is
 * briefly shown in a fading highlight instead of the count. The buttons start, stop or restart the
 * service and open the log, archive and standby dialogs; after a service command the window
 * refreshes at once.
 */
using System.Drawing;
using System.Windows.Forms;
using Milezo.Core;
using Milezo.Core.Box;

namespace Milezo.Server.Manager;

/// <summary>"Активность сервера": окно Менеджера, которое раз в полсекунды читает
/// сигнал жизни сервера базы и на лету рисует пользователей с их последней функцией (последний запрос раскрашивается)
/// и ось месяцев с прогрессом пересчёта баланса; кнопками дублированы штатный старт и остановка.</summary>
internal sealed class ServerActivityForm : Form
{
    /// <summary>
    /// Indexed from zero by month (0 = January); the rebuild month, which is 1-based, is reduced by
    /// one before lookup.
    /// </summary>
    private static readonly string[] MonthShort = { "Янв", "Фев", "Мар", "Апр", "Май", "Июн", "Июл", "Авг", "Сен", "Окт", "Ноя", "Дек" };
    /// <summary>
    /// Slot 0 is empty so a 1-based month number indexes this array directly.
    /// </summary>
    private static readonly string[] MonthGen = { "", "января", "февраля", "марта", "апреля", "мая", "июня", "июля", "августа", "сентября", "октября", "ноября", "декабря" };

    /// <summary>Колонки матрицы "пользователь × функция": тип запроса сервера и подпись колонки.</summary>
    private static readonly (int Id, string Label)[] Categories =
    {
        (0, "Новая\nоперация"), (1, "Удаление\nоперации"), (3, "Список\nсубсчетов"),
        (4, "Выполнение\nформы"), (2, "Добавление\nсчета"), (6, "Другое"),
    };

    /// <summary>Тип запроса → индекс колонки <see cref="Categories"/> (-1 — запрос не в матрице).</summary>
    private static readonly int[] StatToColumn = BuildStatToColumn();

    private static int[] BuildStatToColumn()
    {
        // Seven slots cover request ids 0..6. Id 5 is not in Categories, so it stays -1 and is
        // ignored. Column order differs from id order: for example, id 2 maps to column 4.
        var t = new int[7];
        Array.Fill(t, -1);
        for (int c = 0; c < Categories.Length; c++) t[Categories[c].Id] = c;
        return t;
    }

    /// <summary>Цвета шкалы месяцев и кнопки гибернации: работа и сон сервера.</summary>
    internal static readonly Color RunColor = Color.LimeGreen, SleepColor = Color.RoyalBlue;
    /// <summary>
    /// A highlight lasts while the request's reported age plus the time since it was seen stays at
    /// or below this many milliseconds.
    /// </summary>
    private const long HighlightMs = 2500;
    /// <summary>
    /// Height of the fixed matrix header. MonthsPanelPaint also uses it as the y position of the
    /// operation-count row.
    /// </summary>
    private const int FaceHeaderH = 42;
    private const int FaceRowH = 22;
    private const int FaceNameW = 120;
    /// <summary>
    /// Source of the data directory, the service name and the standby settings used throughout the
    /// window.
    /// </summary>
    private readonly BaseEntry _entry;

    private readonly Panel _headPanel = new BufferedPanel();
    private readonly Panel _monthsPanel = new BufferedPanel();
    private readonly Panel _faceHeaderPanel = new BufferedPanel();
    private readonly Panel _facePanel = new BufferedPanel();
    private readonly Label _versionLine = new();
    private readonly Label _statusLine = new();
    private readonly Button _btnStart, _btnStop, _btnRestart, _btnLog, _btnArchive, _btnStandby;
    private readonly System.Windows.Forms.Timer _timer = new();
    private readonly ToolTip _toolTip = new();
    private readonly Font _mono = new("Consolas", 9f), _monoBold = new("Consolas", 9f, FontStyle.Bold);

    /// <summary>
    /// These fields are written only by RefreshData and read by the Paint handlers, so a repaint
    /// between ticks shows the last snapshot.
    /// </summary>
    private BaseStatus _status = new();
    private List<(int User, string Name)> _users = new();
    private bool _serviceRunning, _sleeping;
    private string _headLabel = "—", _headStarted = "—", _headUptime = "—", _headMemory = "—";

    /// <summary>Последний запрос пары (пользователь, колонка): давность, текст запроса и время его получения — для подсветки.</summary>
    private readonly Dictionary<(int User, int Category), (long Dttm, string Value, DateTime Seen)> _recent = new();
    /// <summary>Последний открытый журнал запросов — при повторном открытии выводится то же окно.</summary>
    private ServerLogForm? _logForm;
    /// <summary>
    /// _fileLabelRead tells "not read yet" apart from "read, no label", so the label file is opened
    /// at most once per window, even when it is absent.
    /// </summary>
    private string? _fileLabel;
    private bool _fileLabelRead;

    /// <summary>
    /// The archive and standby dialogs are supplied by the caller as callbacks and receive this
    /// window's entry.
    /// </summary>
    public ServerActivityForm(BaseEntry entry, Action<BaseEntry> editArchive, Action<BaseEntry> editStandby)
    {
        _entry = entry;

        Text = "Активность сервера: " + entry.Name;
        ClientSize = new Size(980, 560);  // комфортное открытие по умолчанию, потом тащится и разворачивается
        MinimumSize = new Size(700, 300);
        StartPosition = FormStartPosition.WindowsDefaultLocation;

        _versionLine.Dock = DockStyle.Top;
        _versionLine.Height = 20;
        _versionLine.Font = _mono;
        _versionLine.TextAlign = ContentAlignment.MiddleLeft;
        _versionLine.Padding = new Padding(6, 0, 0, 0);

        // Repainting on resize is needed because the label column width depends on the panel
        // width.
        _headPanel.Dock = DockStyle.Top;  // метка + Запущен + Проработал + ОперПамять — на всю ширину
        _headPanel.Height = 52;
        _headPanel.Paint += HeadPanelPaint;
        _headPanel.Resize += (_, _) => _headPanel.Invalidate();
        _monthsPanel.Dock = DockStyle.Top;
        _monthsPanel.Height = 104;
        _monthsPanel.Paint += MonthsPanelPaint;

        // Each service button passes the entry's service name to the ServiceControl call through
        // ServiceAction.
        _btnStart = MakeCmdButton("Запустить", "Запустить сервер этой базы (службу Windows)", () => ServiceAction(ServiceControl.Start));
        _btnStop = MakeCmdButton("Остановить", "Штатно остановить сервер этой базы (с сохранением данных)", () => ServiceAction(ServiceControl.Stop));
        _btnRestart = MakeCmdButton("Перезапустить", "Остановить и снова запустить сервер этой базы", () => ServiceAction(ServiceControl.Restart));
        _btnLog = MakeCmdButton("ЖурЗапросов", "Открыть журнал запросов сервера за сегодня", () => OpenLogWindow());
        _btnArchive = MakeCmdButton("Архивирование…", "Настройки архивирования базы и запуск архива вручную", () => editArchive(_entry));
        _btnStandby = MakeCmdButton("Гибернация базы…", "Гибернация базы (сон без запросов): включить/выключить режим и задать время до остановки", () => editStandby(_entry));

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

        _faceHeaderPanel.Dock = DockStyle.Top;  // фиксированная шапка матрицы — видна при пролистывании пользователей
        _faceHeaderPanel.Height = FaceHeaderH;
        _faceHeaderPanel.Paint += FaceHeaderPaint;
        _facePanel.Dock = DockStyle.Fill;       // матрица "пользователь × функция" — всё, что осталось
        _facePanel.AutoScroll = true;
        _facePanel.Paint += FacePanelPaint;
        _facePanel.Resize += (_, _) => { _facePanel.Invalidate(); _faceHeaderPanel.Invalidate(); };
        _facePanel.Scroll += (_, _) => _faceHeaderPanel.Invalidate(); // шапка следует за строками при прокрутке вбок

        // WinForms docks the last-added control first. So the status line takes the bottom, the
        // version line the very top, and then come the head panel, the months panel, the buttons
        // and the matrix header. The fill panel, added first, gets whatever space remains.
        Controls.Add(_facePanel);
        Controls.Add(_faceHeaderPanel);
        Controls.Add(buttons);
        Controls.Add(_monthsPanel);
        Controls.Add(_headPanel);
        Controls.Add(_versionLine);
        Controls.Add(_statusLine);

        // The Windows Forms timer ticks on the UI thread, so RefreshData can touch controls
        // directly. The immediate call below fills the fields before the first paint.
        _timer.Interval = 500;
        _timer.Tick += (_, _) => RefreshData();
        _timer.Start();
        RefreshData();
    }

    /// <summary>
    /// Creates an auto-sized button whose click runs the given action and whose tooltip is
    /// registered on the shared ToolTip.
    /// </summary>
    private Button MakeCmdButton(string text, string tooltip, Action onClick)
    {
        var b = new Button { Text = text, AutoSize = true, Margin = new Padding(4), Padding = new Padding(6, 2, 6, 2) };
        b.Click += (_, _) => onClick();
        _toolTip.SetToolTip(b, tooltip);
        return b;
    }

    /// <summary>
    /// Any exception from the service call is shown with its full text rather than thrown.
    /// RefreshData runs afterwards in every case, so the button states follow the new service
    /// state.
    /// </summary>
    private void ServiceAction(Action<string> action)
    {
        try
        {
            Cursor = Cursors.WaitCursor;
            action(_entry.ServiceName);
        }
        catch (Exception ex)
        {
            MessageForm.Show(this, "Ошибка управления службой", ex.ToString());
        }
        finally
        {
            Cursor = Cursors.Default;
        }
        RefreshData();
    }

    /// <summary>Журнал запросов сервера; повторное открытие выводит вперёд уже открытое окно.</summary>
    private void OpenLogWindow()
    {
        // A closed modeless form is disposed. A live one is restored if minimized and brought
        // forward instead of opening a second log window.
        if (_logForm is { IsDisposed: false })
        {
            if (_logForm.WindowState == FormWindowState.Minimized) _logForm.WindowState = FormWindowState.Normal;
            _logForm.Activate();
            return;
        }
        _logForm = new ServerLogForm(_entry);
        // Showing the form with this window as owner keeps it above this window.
        _logForm.Show(this);
    }

    /// <summary>Читает сигнал жизни и список пользователей, обновляет подсветку запросов, шапку, кнопки и строку состояния.</summary>
    private void RefreshData()
    {
        _status = BaseStatus.Read(_entry.DataDir);
        _users = LoadUserNames(_entry.DataDir);
        // Each activity carries a user, a request id, the request's age in milliseconds and the
        // request text. Only ids that map to a matrix column are kept.
        foreach (var (user, cmdId, dttm, value) in _status.LastActivities)
        {
            if (cmdId < 0 || cmdId >= StatToColumn.Length) continue;
            int col = StatToColumn[cmdId];
            if (col < 0) continue;
            // Highlights are keyed by column index, not request id. Example: the stored entry has
            // age 1000 ms and was seen 2 s ago, so its age is now about 3000 ms, past 2500. A new
            // signal with a different age 4000 ms for the same text replaces it. A re-read of the
            // same file, with equal age and text, does not replace it, so its Seen time keeps
            // running.
            var key = (user, col);
            // Запоминается новый текст запроса или более свежий сигнал о том же запросе, а после
            // угасания — любой другой сигнал (тот же — это тот же файл статуса).
            if (!_recent.TryGetValue(key, out var cur) || cur.Value != value || cur.Dttm > dttm
                || cur.Dttm != dttm && cur.Dttm + (DateTime.Now - cur.Seen).TotalMilliseconds > HighlightMs)
                _recent[key] = (dttm, value, DateTime.Now);
        }

        // A missing label or "-" in the status falls back to the first line of the label file. A
        // null result is shown as a dash; any other label is shown in quotes.
        string label = _status.Label;
        if (string.IsNullOrWhiteSpace(label) || label == "-") label = LoadLabelFromFile();
        _headLabel = label is null ? "—" : "\"" + label + "\"";
        _headStarted = _status.StartTime?.ToString("HH:mm dd.MM.yyyy") ?? "—";
        // Example: 90061 seconds formats as "1.01:01:01".
        _headUptime = _status.UptimeSec is long u ? TimeSpan.FromSeconds(u).ToString(@"d\.hh\:mm\:ss") : "—";
        // Down and standby states report "0 МБ" whatever MemoryMb holds.
        _headMemory = _status.State is "down" or "standby" ? "0 МБ" : _status.MemoryMb is long m ? $"{m} МБ" : "—";
        _versionLine.Text = _status.Version ?? "—";

        // If QueryStatus returns null, all three service buttons stay disabled. Otherwise Restart
        // is always enabled, Stop only while the service is running, and Start unless it is
        // running or starting.
        string svc = ServiceControl.QueryStatus(_entry.ServiceName);
        _serviceRunning = svc == "работает";
        _btnStart.Enabled = svc is not null and not "работает" and not "запускается";
        _btnStop.Enabled = svc == "работает";
        _btnRestart.Enabled = svc is not null;
        _sleeping = _entry.Standby is { Enabled: true } && svc == "остановлен";  // гибернация: служба погашена штатно, сервер спит и проснётся по запросу
        // Setting UseVisualStyleBackColor back to true restores the themed button look after the
        // blue sleep colour.
        if (_sleeping) { _btnStandby.BackColor = SleepColor; _btnStandby.ForeColor = Color.White; }
        else { _btnStandby.UseVisualStyleBackColor = true; _btnStandby.ForeColor = SystemColors.ControlText; }

        // The status-line segments are added in a fixed order: rebuild progress or the last
        // rebuild result, saving, idle, stale heartbeat, then standby or down. They are joined
        // with dots.
        var parts = new List<string>();
        if (_status.Rebuilding)
            parts.Add($"Пересчёт баланса: {MonthShort[Math.Clamp(_status.RebuildMonth ?? 1, 1, 12) - 1]} {_status.RebuildPct ?? 0}%");
        if (!_status.Rebuilding && !_status.Saving && _status.LastRebuildTime is DateTime rt)
        {
            int sm = Math.Clamp(_status.LastRebuildStartMonth ?? 1, 1, 12);
            // Example: 12345 ms gives ", за 12.3 с".
            string dur = _status.LastRebuildMs is long ms ? $", за {ms / 1000.0:0.#} с" : "";
            parts.Add($"Пересчёт баланса выполнен в {rt:HH:mm:ss}, с {MonthGen[sm]}{dur}");
        }
        if (_status.Saving) parts.Add("Запись счетов...");
        if (_status.State == "serving" && !_status.Rebuilding && !_status.Saving) parts.Add("Ожидание запросов");
        // Staleness is reported only for active states; a stopped or sleeping server is expected
        // to have an old status file.
        if (_status.State is not (null or "down" or "standby") && !_status.IsFresh) parts.Add("СИГНАЛ ЖИЗНИ УСТАРЕЛ");
        if (_status.State == "standby" || _sleeping) parts.Add("Гибернация: сервер спит — проснётся автоматически по запросу");
        else if (_status.State == "down") parts.Add("Сервер остановлен");
        _statusLine.Text = string.Join("   ·   ", parts);
        // Red marks a stale heartbeat of an active server, matching the warning segment above.
        _statusLine.ForeColor = _status.IsFresh || _status.State is null or "down" or "standby" ? SystemColors.WindowText : Color.Red;

        _headPanel.Invalidate();
        _monthsPanel.Invalidate();
        _facePanel.Invalidate();
    }

    /// <summary>
    /// The label file is read with the CP866 encoding. An empty or whitespace-only first line gives
    /// null. IO and access errors also leave null, and that result is cached like any other.
    /// </summary>
    private string? LoadLabelFromFile()
    {
        if (_fileLabelRead) return _fileLabel;
        _fileLabelRead = true;
        try
        {
            string path = Path.Combine(_entry.DataDir, "FIN.LBL");
            if (File.Exists(path))
            {
                using var sr = new StreamReader(path, MilezoEncoding.Cp866);
                _fileLabel = sr.ReadLine()?.Trim();
                if (_fileLabel is { Length: 0 }) _fileLabel = null;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return _fileLabel;
    }

    /// <summary>
    /// A user's id is their position in the rights table, which indexes UserCounts. The list is
    /// then sorted by name, case-insensitive in the current culture. Other exception types
    /// propagate.
    /// </summary>
    private static List<(int User, string Name)> LoadUserNames(string dataDir)
    {
        try
        {
            var table = RightsTable.Load(Path.Combine(dataDir, "_RIGHTS_.MILEZO"), 12);
            return table.Users.Select((u, i) => (i, u.User)).OrderBy(t => t.Item2, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            return new List<(int, string)>(); // нет таблицы прав — просто без списка пользователей
        }
    }

    /// <summary>
    /// Draws four columns: label, start time, uptime and memory. Each has a grey title over its
    /// value, with silver grid lines.
    /// </summary>
    private void HeadPanelPaint(object? sender, PaintEventArgs e)
    {
        // The column width is the wider of title and value in the monospace font, plus 16 px for
        // the 6 px insets on both sides and some slack.
        int ContentWidth(string title, string value)
            => Math.Max(TextRenderer.MeasureText(title, _mono).Width, TextRenderer.MeasureText(value, _mono).Width) + 16;

        var g = e.Graphics;
        var r = _headPanel.ClientRectangle;
        g.FillRectangle(SystemBrushes.Window, r);
        const int headerY = 4, headerH = 18;
        int headerTextH = headerH;
        int valueY = headerY + headerH + 3;
        // The value row takes the panel height minus the title row, the gaps and a 4 px bottom
        // margin. With a height of 52 this is 23 px.
        int valueTextH = r.Height - 4 - headerY - headerH - 3;
        int leftPad = 8;
        int w0 = r.Width - leftPad;  // всё, что левее правого края (8 пикселей в панели)
        // Ширины колонок: сначала метка занимает всё доступное, остальные — по содержимому;
        // метка ужимается до минимума только когда свободного места не осталось.
        int startedW = ContentWidth("Запущен", _headStarted);
        int uptimeW = ContentWidth("Проработал", _headUptime);
        int memoryW = ContentWidth("ОперПамять", _headMemory);
        // Example: width 980 gives w0 972. With the other columns at 150, 110 and 100, the label
        // gets 972 − 8 − 360 = 604, so the columns end exactly at w0. In a narrow panel the label
        // keeps 140 px and the right-hand columns run past w0.
        int[] colW = { Math.Max(140, w0 - leftPad - startedW - uptimeW - memoryW), startedW, uptimeW, memoryW };
        string[] headers = { "Метка сервера", "Запущен", "Проработал", "ОперПамять" };
        string[] values = { _headLabel, _headStarted, _headUptime, _headMemory };
        using var gridPen = new Pen(Color.Silver);
        int x = leftPad;
        for (int col = 0; col < headers.Length; col++)
        {
            TextRenderer.DrawText(g, headers[col], _mono, new Rectangle(x + 6, headerY, colW[col] - 12, headerTextH), SystemColors.GrayText, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            TextRenderer.DrawText(g, values[col], _mono, new Rectangle(x + 6, valueY, colW[col] - 12, valueTextH), SystemColors.WindowText, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            x += colW[col];
            if (col < headers.Length - 1) g.DrawLine(gridPen, x, headerY, x, valueY + valueTextH);
        }
        // Horizontal rule under the titles, then the right border at w0.
        g.DrawLine(gridPen, leftPad, headerY + headerH + 1, w0, headerY + headerH + 1);
        g.DrawLine(gridPen, w0, headerY, w0, valueY + valueTextH);
        // Нижняя граница панели.
        g.DrawLine(gridPen, 0, r.Height - 1, r.Width, r.Height - 1);
    }

    /// <summary>
    /// Draws month titles, an optional rebuild line, per-month operation counts with a total, marks
    /// for set FactsFlags entries, and a 12-cell bar.
    /// </summary>
    private void MonthsPanelPaint(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        var r = _monthsPanel.ClientRectangle;
        g.FillRectangle(SystemBrushes.Window, r);
        int left = 8;
        int clientW = r.Width - 8;
        const int totalW = 70;
        // Example: width 980 gives clientW 972 and (972 − 8 − 70) / 12 = 74 px per month. Below 30
        // px the months overflow to the right.
        int stepW = Math.Max(30, (clientW - left - totalW) / 12);

        // The month is clamped to 1..12 and the percent to 0..100, so both the array lookup and
        // the bar fraction stay in range.
        int rebuildMonth = Math.Clamp(_status.RebuildMonth ?? 1, 1, 12);
        int rebuildPct = Math.Clamp(_status.RebuildPct ?? 0, 0, 100);

        for (int m = 0; m < 12; m++)
        {
            var rc = new Rectangle(left + m * stepW, 4, stepW, 18);
            TextRenderer.DrawText(g, MonthShort[m], _mono, rc, SystemColors.GrayText, TextFormatFlags.Top | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
        }
        TextRenderer.DrawText(g, "Итого", _monoBold, new Rectangle(left + 12 * stepW, 4, totalW, 18), SystemColors.GrayText, TextFormatFlags.Top | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);

        // Строка о пересчёте баланса или о подготовке к нему.
        string? rbLabel = null;
        var rbColor = SystemColors.GrayText;
        if (_status.Rebuilding)
        {
            rbLabel = $"Пересчёт баланса: {MonthShort[rebuildMonth - 1]} {rebuildPct}%";
            rbColor = Color.SeaGreen;
        }
        else if (_status.RebuildPhase == "prepare")
        {
            rbLabel = "Подготовка к пересчёту баланса (загрузка данных, компиляция дерева видов)...";
            rbColor = Color.DarkOrange;
        }
        if (rbLabel is not null)
            TextRenderer.DrawText(g, rbLabel, _mono, new Rectangle(left, 24, clientW - left, 16), rbColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);

        // Счётчики операций по месяцам и их итог.
        long[]? opsCounts = _status.OpsCounts;
        long opsTotal = 0;
        for (int m = 0; m < 12; m++)
        {
            // A missing or short OpsCounts array counts as zero for the missing months. Zero
            // counts are drawn as blank cells.
            long v = opsCounts is not null && m < opsCounts.Length ? opsCounts[m] : 0;
            opsTotal += v;
            var rc = new Rectangle(left + m * stepW, FaceHeaderH, stepW, 18);
            TextRenderer.DrawText(g, v > 0 ? v.ToString() : "", _mono, rc, SystemColors.WindowText, TextFormatFlags.Top | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
        }
        TextRenderer.DrawText(g, opsTotal > 0 ? opsTotal.ToString() : "", _monoBold, new Rectangle(left + 12 * stepW, FaceHeaderH, totalW, 18), SystemColors.WindowText, TextFormatFlags.Top | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);

        // Отметка "ta" под месяцами, для которых выставлен флаг.
        bool[]? facts = _status.FactsFlags;
        if (facts is not null)
            for (int m = 0; m < 12 && m < facts.Length; m++)
                if (facts[m])
                    TextRenderer.DrawText(g, "ta", _mono, new Rectangle(left + m * stepW, 60, stepW, 16), Color.SeaGreen, TextFormatFlags.Top | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);

        // Шкала месяцев: при пересчёте баланса — полоса прогресса; иначе закрашены месяцы до последнего
        // с операциями, пока сервер работает (зелёным) или спит в гибернации (синим).
        bool sleeping = _sleeping;
        // The cells are filled only while the server is known to be serving with a fresh
        // heartbeat, or while it is rebuilding or asleep. Otherwise only outlines are drawn.
        bool live = _status.Rebuilding || (_serviceRunning && _status.IsFresh && _status.State == "serving") || sleeping;
        int stripeEnd = 0;
        // stripeEnd is one past the last month with operations. Example: counts in January and
        // March only give 3, so February is filled too.
        if (opsCounts is not null)
            for (int m = 0; m < 12 && m < opsCounts.Length; m++)
                if (opsCounts[m] > 0) stripeEnd = m + 1;

        const int barY = 78, barH = 20;
        using var runBrush = new SolidBrush(sleeping ? SleepColor : RunColor);
        using var gridPen = new Pen(Color.Gray);
        if (_status.Rebuilding)
        {
            int barX = left + 2, barW = 12 * stepW - 4;
            // Example: rebuild month 4 at 50% gives (3 + 0.5) / 12 ≈ 0.29. With barW 884 that
            // fills 258 px.
            double frac = ((rebuildMonth - 1) + rebuildPct / 100.0) / 12.0;
            int fillW = (int)Math.Round(barW * frac);
            if (fillW > 0) g.FillRectangle(runBrush, barX, barY, fillW, barH);
            var full = new Rectangle(barX, barY, barW, barH);
            for (int s = 1; s < 12; s++)
            {
                // The dividers are computed from barW rather than stepW so that they split the
                // bar's own width into twelve equal parts.
                int part = barX + barW * s / 12;
                g.DrawLine(gridPen, part, barY, part, barY + barH);
            }
            g.DrawRectangle(gridPen, full);
        }
        else
            for (int m = 1; m <= 12; m++)
            {
                // Each cell is inset 2 px on both sides, so neighbouring cells are separated by a
                // 4 px gap.
                int cellX = left + (m - 1) * stepW + 2, cellW = stepW - 4;
                var cell = new Rectangle(cellX, barY, cellW, barH);
                if (m <= stripeEnd && live) g.FillRectangle(runBrush, cell);
                g.DrawRectangle(gridPen, cell);
            }
    }

    /// <summary>Раскладка матрицы пользователь × функция: ширина содержимого и ширина колонки — имя (120 px) и 6 категорий от остатка ширины (не уже 96 px — иначе горизонтальная прокрутка).</summary>
    private (int Width, int CellW) FaceMetrics()
    {
        int contentW = Math.Max(_facePanel.ClientSize.Width, FaceNameW + Categories.Length * 96);
        // Example: a 900 px panel gives cells of (900 − 120) / 6 = 130 px. Below 696 px the
        // content stays 696 wide with 96 px cells.
        return (contentW, (contentW - FaceNameW) / Categories.Length);
    }

    /// <summary>Шапка матрицы в фиксированной панели: подписи колонок и вертикальная сетка.</summary>
    private void FaceHeaderPaint(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        int cellW = FaceMetrics().CellW;
        var r = _faceHeaderPanel.ClientRectangle;
        // AutoScrollPosition is zero or negative. Offsetting by it shifts the header left by the
        // same amount as the rows, so the columns stay aligned.
        int scrollX = _facePanel.AutoScrollPosition.X;
        using var headBrush = new SolidBrush(Color.AliceBlue);
        using var gridPen = new Pen(Color.Silver);
        g.FillRectangle(headBrush, r);
        g.DrawLine(gridPen, scrollX, 0, scrollX, r.Height);
        for (int i = 0; i <= Categories.Length; i++)
        {
            int x = scrollX + FaceNameW + i * cellW;
            g.DrawLine(gridPen, x, 0, x, r.Height);
        }
        TextRenderer.DrawText(g, "Пользователь", _monoBold, new Rectangle(scrollX + 4, 0, FaceNameW, r.Height), SystemColors.WindowText, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
        for (int c = 0; c < Categories.Length; c++)
        {
            var rc = new Rectangle(scrollX + FaceNameW + c * cellW, 0, cellW, r.Height);
            TextRenderer.DrawText(g, Categories[c].Label, _monoBold, rc, SystemColors.WindowText, TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
        }
        g.DrawLine(gridPen, 0, r.Height - 1, r.Width, r.Height - 1);
    }

    /// <summary>
    /// Paints one row per user in sorted order. A cell shows the fading last request while it is
    /// fresh, otherwise the user's total for that request id.
    /// </summary>
    private void FacePanelPaint(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        var (contentW, cellW) = FaceMetrics();
        int scrollY = _facePanel.AutoScrollPosition.Y;
        int scrollX = _facePanel.AutoScrollPosition.X;
        // One spare row is added to the scroll height so the last user row is not flush with the
        // bottom edge; the width is the least of FaceMetrics, so a narrower panel scrolls sideways.
        _facePanel.AutoScrollMinSize = new Size(FaceNameW + Categories.Length * 96, (_users.Count + 1) * FaceRowH);

        using var lightPen = new Pen(Color.Gainsboro);   // горизонтальные линии строк
        using var darkPen = new Pen(Color.Silver);       // вертикальная сетка
        // The vertical grid stops at the last user row, so the spare scroll row stays blank.
        int gridBottom = scrollY + _users.Count * FaceRowH;
        g.DrawLine(darkPen, scrollX, scrollY, scrollX, gridBottom);
        for (int c = 0; c <= Categories.Length; c++)
        {
            int x = scrollX + FaceNameW + c * cellW;
            g.DrawLine(darkPen, x, scrollY, x, gridBottom);
        }

        // Подсветка последнего запроса бледнеет и гаснет по истечении HighlightMs.
        DateTime now = DateTime.Now;
        for (int u = 0; u < _users.Count; u++)
        {
            var (userId, name) = _users[u];
            int y = scrollY + u * FaceRowH;
            g.DrawLine(lightPen, scrollX, y + FaceRowH, scrollX + contentW, y + FaceRowH);
            TextRenderer.DrawText(g, name, _mono, new Rectangle(scrollX + 4, y, FaceNameW, FaceRowH), SystemColors.WindowText, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

            // userId is the rights-table index from LoadUserNames. A user beyond UserCounts gets
            // no counts.
            long[]? rowCounts = userId < _status.UserCounts.Count ? _status.UserCounts[userId] : null;
            for (int c = 0; c < Categories.Length; c++)
            {
                var rc = new Rectangle(scrollX + FaceNameW + c * cellW + 1, y + 1, cellW - 2, FaceRowH - 2);
                long total = rowCounts is not null && Categories[c].Id < rowCounts.Length ? rowCounts[Categories[c].Id] : 0;
                if (_recent.TryGetValue((userId, c), out var lastValue))
                {
                    // The extrapolated age is the reported age plus the time since RefreshData
                    // stored the entry.
                    long cdwn = lastValue.Dttm + (long)(now - lastValue.Seen).TotalMilliseconds;
                    if (cdwn <= HighlightMs)
                    {
                        // The blue channel goes from 255 at age 0 to 170 at 2500 ms: 255 − 255 ×
                        // 2500 / 7500 = 170. The cell fades from white to pale yellow, and the 170
                        // floor is never crossed inside the window.
                        int grb = (int)(255 - 255 * cdwn / (HighlightMs + 5000));
                        using var fillBrush = new SolidBrush(Color.FromArgb(255, 255, Math.Max(170, grb)));
                        g.FillRectangle(fillBrush, rc);
                        TextRenderer.DrawText(g, lastValue.Value, _mono, rc, Color.Black, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
                        continue;
                    }
                    // Once the highlight has expired the cell falls back to the total count. The
                    // entry stays (one per user and column), so RefreshData knows its stamp.
                }
                if (total > 0)
                    TextRenderer.DrawText(g, total.ToString(), _mono, rc, SystemColors.WindowText, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
            }
        }

        // Shown whenever the user list is empty, whether the rights file failed to load or held no
        // users.
        if (_users.Count == 0)
            TextRenderer.DrawText(g, "(список пользователей недоступен — нет _RIGHTS_.MILEZO)", _mono, new Rectangle(scrollX + 8, scrollY + 8, contentW - 16, 20), SystemColors.GrayText, TextFormatFlags.Left);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timer is stopped first so that no tick runs RefreshData or a repaint against the
            // fonts disposed below.
            _timer.Stop();
            _timer.Dispose();
            _toolTip.Dispose();
            _mono.Dispose();
            _monoBold.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>Панель с двойной буферизацией — без мигания при перерисовке каждые полсекунды.</summary>
    private sealed class BufferedPanel : Panel
    {
        /// <summary>
        /// Double buffering removes the flicker of the full repaint on every timer tick.
        /// </summary>
        public BufferedPanel() => DoubleBuffered = true;
    }
}
