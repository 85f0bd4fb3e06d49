using System.Drawing;
using System.Runtime.InteropServices;

namespace Milezo.Server.Manager;

/// <summary>
/// Окно журнала запросов базы: показывает хвост сегодняшнего журнала и
/// обновляет его по таймеру. Поиск по тексту журнала: Enter ищет следующее вхождение.
/// </summary>
internal sealed class ServerLogForm : Form
{
    private const int RefreshIntervalMs = 2000;

    /// Сообщения поля ввода для номера первой видимой строки и прокрутки на строки.
    private const int EM_GETFIRSTVISIBLELINE = 0xCE;
    private const int EM_LINESCROLL = 0xB6;

    [DllImport("user32.dll", EntryPoint = "SendMessage")]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

    private readonly BaseEntry _entry;
    private readonly TextBox _log = new();
    private readonly TextBox _searchBox = new();
    private readonly Label _caption = new();
    private readonly System.Windows.Forms.Timer _timer = new();

    /// <summary>Конструирует окно, сразу обновляет журнал и запускает обновление.</summary>
    public ServerLogForm(BaseEntry entry)
    {
        _entry = entry;
        Text = "Журнал запросов: " + entry.Name;
        ClientSize = new Size(950, 520);
        StartPosition = FormStartPosition.WindowsDefaultLocation;

        _caption.Dock = DockStyle.Top;
        _caption.Height = 22;
        _caption.TextAlign = ContentAlignment.MiddleLeft;
        _caption.Padding = new Padding(6, 0, 0, 0);

        // Строка поиска над журналом.
        var labelSearch = new Label { Text = "Поиск", AutoSize = true, TextAlign = ContentAlignment.MiddleLeft,
            Margin = new Padding(4, 6, 0, 3) };
        _searchBox.Width = 320;
        _searchBox.Margin = new Padding(4, 3, 4, 3);
        _searchBox.TabIndex = 0;
        var clear = new Button { Text = "Очистить", AutoSize = true, TabIndex = 1 };
        var find = new Button { Text = "Найти", AutoSize = true, TabIndex = 2 };

        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            Padding = new Padding(2),
        };
        bar.Controls.Add(labelSearch);
        bar.Controls.Add(_searchBox);
        bar.Controls.Add(clear);
        bar.Controls.Add(find);

        find.Click += (_, _) => FindNext();
        clear.Click += (_, _) =>
        {
            _searchBox.Clear();
            _searchBox.BackColor = SystemColors.Window;
            _searchBox.Focus();
        };
        _searchBox.KeyDown += (_, e) =>
        {
            // SuppressKeyPress stops the Enter key from reaching the single-line box, so it does
            // not beep.
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; FindNext(); }
        };
        _searchBox.TextChanged += (_, _) =>
        {
            _searchBox.BackColor = SystemColors.Window;
            // Ввели запрос — сразу искать, не дожидаясь Enter.
            if (_searchBox.Text.Length > 0) FindFrom(_log.SelectionStart);
        };

        _log.Dock = DockStyle.Fill;
        _log.Multiline = true;
        _log.ReadOnly = true;
        _log.ScrollBars = ScrollBars.Both;
        _log.WordWrap = false;
        _log.Font = new Font("Consolas", 9F);
        _log.BackColor = Color.White;
        // Keeps the found match highlighted while focus stays in the search box.
        _log.HideSelection = false;
        _log.TabIndex = 3;

        // WinForms docks in reverse order of adding: the caption takes the very top, the search
        // bar goes under it, and the log fills what is left.
        Controls.Add(_log);
        Controls.Add(bar);
        Controls.Add(_caption);

        _timer.Interval = RefreshIntervalMs;
        _timer.Tick += (_, _) => RefreshLog();
        _timer.Start();

        RefreshLog();
    }

    /// <summary>Открывает окно с прокруткой в конец текущего журнала.</summary>
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // The scroll done in the constructor runs before the window exists, so it is repeated once
        // the form is shown.
        ScrollToEnd();
        // Фокус — на журнале.
        ActiveControl = _log;
    }

    /// <summary>Перечитывает хвост файла и подставляет изменившийся текст.</summary>
    private void RefreshLog()
    {
        var path = BaseStatus.LogPathForToday(_entry.DataDir);
        _caption.Text = "Журнал: " + path;

        var text = BaseStatus.ReadLogTail(path, 300);
        // Reassigning the same text every two seconds would reset the selection and the scroll
        // position, so nothing is touched when the tail has not changed.
        if (text == _log.Text) return;

        // Both values must be read before Text is replaced, because the replacement itself moves
        // the view.
        var autoScroll = IsScrolledToEnd();
        var firstLine = FirstVisibleLine;
        _log.Text = text;
        if (autoScroll)
        {
            ScrollToEnd();
            return;
        }

        // Пользователь читает середину — держим читаемую строку на прежнем месте.
        var scrollBy = firstLine - FirstVisibleLine;
        if (scrollBy != 0) SendMessage(_log.Handle, EM_LINESCROLL, 0, scrollBy);
    }

    /// <summary>Ищет следующее вхождение запроса после текущего выделения.</summary>
    private void FindNext()
        => FindFrom(Math.Min(_log.SelectionStart + _log.SelectionLength, _log.TextLength));

    /// <summary>
    /// Ищет запрос без учёта регистра начиная со <paramref name="start"/>, а не найдя —
    /// с начала журнала; найденное выделяется и прокручивается к середине окна.
    /// Нет вхождения — поле поиска краснеет.
    /// </summary>
    private bool FindFrom(int start)
    {
        var query = _searchBox.Text;
        if (query.Length == 0 || _log.TextLength == 0) return false;
        start = Math.Clamp(start, 0, _log.TextLength);

        var index = _log.Text.IndexOf(query, start, StringComparison.OrdinalIgnoreCase);
        // Wrap to the start only if the first search did not already begin there.
        if (index < 0 && start > 0) index = _log.Text.IndexOf(query, StringComparison.OrdinalIgnoreCase);
        if (index < 0)
        {
            _searchBox.BackColor = Color.MistyRose;
            return false;
        }

        _searchBox.BackColor = SystemColors.Window;
        _log.Select(index, query.Length);
        _log.ScrollToCaret();
        // Строку с найденным — к середине видимой области.
        var line = _log.GetLineFromCharIndex(index);
        // At least 1, so a client area shorter than one text line still gives a usable count.
        var visibleLines = Math.Max(1, _log.ClientSize.Height / _log.Font.Height);
        SendMessage(_log.Handle, EM_LINESCROLL, 0, line - FirstVisibleLine - visibleLines / 2);
        return true;
    }

    /// <summary>Номер первой видимой строки.</summary>
    private int FirstVisibleLine
        => _log.IsHandleCreated ? (int)SendMessage(_log.Handle, EM_GETFIRSTVISIBLELINE, 0, 0) : 0;

    /// <summary>Видна ли последняя строка журнала.</summary>
    private bool IsScrolledToEnd()
    {
        // With no handle or no text, this counts as "at the end", so the first fill scrolls to the
        // bottom.
        if (!_log.IsHandleCreated || _log.TextLength == 0) return true;
        var bottomLine = _log.GetLineFromCharIndex(
            _log.GetCharIndexFromPosition(new Point(1, _log.ClientSize.Height - 1)));
        var lastLine = _log.GetLineFromCharIndex(_log.TextLength);
        return bottomLine >= lastLine;
    }

    /// <summary>Прокручивает журнал к последней записи.</summary>
    private void ScrollToEnd()
    {
        _log.SelectionStart = _log.TextLength;
        _log.SelectionLength = 0;
        _log.ScrollToCaret();
    }

    /// <summary>Освобождает шрифт и таймер.</summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Stop first so no Tick reaches a form that is being torn down.
            _timer.Stop();
            _timer.Dispose();
            // The form created this font in the constructor and owns it.
            _log.Font.Dispose();
        }
        base.Dispose(disposing);
    }
}
