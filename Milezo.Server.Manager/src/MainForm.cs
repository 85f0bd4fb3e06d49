/*
 * A Windows Forms window that manages a list of database bases, each served by its own Windows
 * service. The constructor loads the base registry and the server list from files and reconciles
 * them. It then builds the controls and starts four timers: a status refresh every 5 s (500 ms
 * while any base is rebuilding), a 700 ms blink, a once-a-minute archive schedule and access
 * check, and a 3 s hibernation poll. RefreshAll rebuilds every row from the service state and the
 * base's status file, and sorts the bases into buckets that drive the tray icon. Single-base
 * actions pass through Guard, and multi-base start and stop pass through RunServiceBatch, which
 * allows one batch at a time. Registry writes go through SaveRegistry, which will not overwrite an
 * unreadable file without a confirmation, and the window's close box only hides the window to the
 * tray.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Milezo.Core.Diag;

namespace Milezo.Server.Manager;

internal sealed class MainForm : Form
{
    /// <summary>
    /// Normal refresh period. RefreshAll lowers the timer to 500 ms while any base reports a
    /// rebuild and sets it back to this value once none does.
    /// </summary>
    private const int RefreshIntervalMs = 5000;
    /// <summary>
    /// Zero-based index of the server-state column (base, server, service name, service status,
    /// state). Its subitem carries the BaseStatus in Tag for the owner-drawn rebuild scale, so it
    /// must match the column order set in BuildListPanel.
    /// </summary>
    private const int StateColumn = 4;

    /// <summary>
    /// In-memory base list shared by refresh, saving, the hibernation watcher and the archive
    /// schedule. Its order is the row order and also the order of batch results.
    /// </summary>
    private readonly List<BaseEntry> _entries;
    /// <summary>
    /// Set by the constructor on a registry load error. SaveRegistry clears it once the file reads
    /// cleanly again or the user agrees to overwrite it.
    /// </summary>
    private bool _registryBroken;      // файл реестра не прочитан — не сохраняем поверх
    private readonly string _registryPath = BaseRegistry.DefaultPath;
    /// <summary>
    /// Resolved next to the registry file, so both lists live in the same folder.
    /// </summary>
    private readonly string _serversPath;
    private readonly List<ServerInstall> _servers;
    private bool _serversBroken;       // файл серверов не прочитан — не сохраняем поверх
    /// <summary>
    /// Assigned while the second button row is built and stays null until then. RefreshAll checks
    /// it before changing its colours to mark a sleeping base.
    /// </summary>
    private Button _btnStandby = null!;
    /// <summary>
    /// Polled every 3 s with the full base list. Its wake callback restores folder rights before it
    /// starts a service.
    /// </summary>
    private readonly StandbyWatcher _standbyWatcher;
    private readonly ListView _list = new();
    private readonly Font _mono = new("Consolas", 9f);
    /// <summary>
    /// Refresh timer; its interval is rewritten at the end of every RefreshAll.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new();
    /// <summary>
    /// Toggles the blink phase of rows marked as loading.
    /// </summary>
    private readonly System.Windows.Forms.Timer _blinkTimer = new();
    /// <summary>
    /// Minute timer that checks the archive schedule and restores server access rights.
    /// </summary>
    private readonly System.Windows.Forms.Timer _archiveTimer = new();
    private readonly System.Windows.Forms.Timer _standbyTimer = new();
    /// <summary>
    /// Data directories whose archive run is in progress, compared without case. It blocks a second
    /// run for the same base and makes the archive column read as running.
    /// </summary>
    private readonly HashSet<string> _archivingNow = new(StringComparer.OrdinalIgnoreCase);
    private readonly ToolTip _toolTip = new();
    private readonly NotifyIcon _trayIcon = new();
    private readonly ToolStripMenuItem _trayStatusItem = new();
    /// <summary>
    /// The four tray icons are generated once in the constructor from the form icon, tinted per
    /// state, and UpdateTray only switches between them.
    /// </summary>
    private readonly Icon _iconOk;
    private readonly Icon _iconBusy;
    private readonly Icon _iconBad;
    private readonly Icon _iconIdle;
    /// <summary>
    /// Blink phase flipped by BlinkLoadingRows and read by ListDrawSubItem.
    /// </summary>
    private bool _blinkOn;
    private bool _reallyExit;          // «Выход» из меню значка / закрытие с подтверждением
    /// <summary>
    /// One activity window per base, keyed by data directory. The FormClosed handler removes the
    /// key, so the next double click creates a fresh window.
    /// </summary>
    private readonly Dictionary<string, ServerActivityForm> _activityForms = new();
    private readonly HashSet<string> _crashNotified =
        new(StringComparer.OrdinalIgnoreCase); // папки баз с уже показанным сообщением об упавшей службе
    /// <summary>
    /// Filled and cleared only in RefreshAll. An entry lives only while its base meets every
    /// condition of the hang check, so any break in those conditions restarts the clock.
    /// </summary>
    private readonly Dictionary<string, (long Tick, long Since)> _loopStallSince =
        new(StringComparer.OrdinalIgnoreCase); // значение LoopTick и момент (Environment.TickCount64), с которого оно не меняется
    // Сбоев за последние сутки по отображаемым именам служб (журнал System сканируется
    // не чаще раза в минуту — список обновляется каждые 5 секунд).
    private Dictionary<string, int> _crashCounts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// long.MinValue means the log has never been scanned. RefreshCrashCounts tests for it before
    /// subtracting, so the first call always scans.
    /// </summary>
    private long _crashCountsAtMs = long.MinValue;
    private bool _batchRunning;        // идёт запуск/остановка списка серверов
    private bool _trayHintShown;       // подсказка о сворачивании в значок уже была
    private bool _autoFitting;         // защита от вложенных вызовов подгонки колонок

    // Цикл сервера, не сдвигающийся дольше порога при ожидающих запросах, считается зависшим.
    private static readonly TimeSpan LoopStallThreshold = TimeSpan.FromSeconds(20);

    public MainForm()
    {
        // Window title; it is also reused as the caption of message boxes and balloons and as the
        // tray tooltip before the first refresh.
        Text = "ФБП:Сервер — менеджер баз";
        ClientSize = new Size(1150, 720);
        StartPosition = FormStartPosition.CenterScreen;

        // The load result carries the entries and an Error. On error the form keeps going with
        // whatever entries came back, and the broken flag blocks blind overwrites.
        var loaded = BaseRegistry.Load(_registryPath);
        _entries = loaded.Entries;
        if (loaded.Error != null)
        {
            _registryBroken = true;
            MessageBox.Show(this,
                $"Не удалось прочитать реестр баз ({_registryPath}):\n{loaded.Error}\n\n" +
                $"Список баз показан пустым, но файл не потерян — исправьте его вручную.\n" +
                $"Запись поверх повреждённого файла заблокирована, пока он не станет\n" +
                $"корректным (или пока вы явно не подтвердите сброс при сохранении).",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        // The server list sits next to the registry and is loaded independently, so either file
        // can fail alone.
        _serversPath = ServerRegistry.PathNextTo(_registryPath);
        var loadedServers = ServerRegistry.Load(_serversPath);
        _servers = loadedServers.Servers;
        if (loadedServers.Error != null)
        {
            _serversBroken = true;
            MessageBox.Show(this,
                $"Не удалось прочитать список серверов ({_serversPath}):\n{loadedServers.Error}\n\n" +
                $"Базы продолжают работать со своими серверами, но список серверов не изменится,\n" +
                $"пока файл не исправлен вручную (рядом — резервная копия .BAK).",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        else if (!_registryBroken && ServerRegistry.Reconcile(
                     _servers, _entries, AppContext.BaseDirectory, ServiceExeLookup()))
        {
            // Reconcile runs only when both files were read, and it returns true when it changed
            // the lists, so both files are written back. The server list is saved first.
            SaveServers();
            SaveRegistry(); // только после проверки: поверх повреждённого файла реестра не пишем
        }

        // Docking is laid out from the last-added control back. The fill panel, added first,
        // therefore takes whatever space remains, and the row built with second set to false,
        // added last, sits above the other row.
        Controls.Add(BuildListPanel());
        Controls.Add(BuildButtonRow(true));
        Controls.Add(BuildButtonRow(false));

        // The first tick comes 5 s after start; the call to RefreshAll at the end of the
        // constructor fills the list before then.
        _timer.Interval = RefreshIntervalMs;
        _timer.Tick += (_, _) => RefreshAll();
        _timer.Start();

        // A 700 ms phase gives roughly 1.4 s per full yellow on/off cycle of a loading state cell.
        _blinkTimer.Interval = 700;
        _blinkTimer.Tick += (_, _) => BlinkLoadingRows();
        _blinkTimer.Start();

        // Проверка расписания архивирования и прав серверов на папки — раз в минуту.
        _archiveTimer.Interval = 60 * 1000;
        // Each minute the timer starts due archives, then reapplies folder rights, with a balloon
        // if anything changed.
        _archiveTimer.Tick += (_, _) => { CheckArchiveSchedule(); RestoreServerAccess(notify: true); };
        _archiveTimer.Start();
        // Warnings raised through Program.Errors are routed to tray balloons from here on.
        Program.Errors.Notify = (title, text) =>
            _trayIcon.ShowBalloonTip(8000, title, text, ToolTipIcon.Warning);

        // The watcher gets a balloon callback for warnings and a wake callback. The wake callback
        // reapplies folder rights before it starts the named service, because a sleeping server
        // may have lost access in the meantime.
        _standbyWatcher = new StandbyWatcher(
            (title, text) =>
                _trayIcon.ShowBalloonTip(8000, title, text, ToolTipIcon.Warning),
            null, null,
            // Пробуждение: восстановить права серверов на папки и запустить службу.
            name =>
            {
                RestoreServerAccess(notify: false);
                ServiceControl.Start(name);
            },
            null, null);
        // Called once with the loaded list before the poll timer starts.
        _standbyWatcher.RestoreLeftovers(_entries);
        // Остатки архивов, недописанных при прошлом завершении менеджера, убираются.
        ArchiveRunner.CleanupLeftovers(_entries);
        // The hibernation poll is independent of the list refresh and runs every 3 s against the
        // same shared list.
        _standbyTimer.Interval = 3000;
        _standbyTimer.Tick += (_, _) => _standbyWatcher.Poll(_entries);
        _standbyTimer.Start();

        // With OwnerDraw on, headers keep default drawing, the item handler only draws the focus
        // rectangle, and each cell is painted in ListDrawSubItem.
        _list.OwnerDraw = true;
        _list.DrawColumnHeader += (_, e) => e.DrawDefault = true;
        _list.DrawItem += ListDrawItem;
        _list.DrawSubItem += ListDrawSubItem;

        // A fixed footer docked at the bottom in the monospace font.
        var footer = new Label
        {
            Dock = DockStyle.Bottom, Height = 20, Font = _mono,
            Text = "\"Финансы без проблем\" Cs V01.03 Александр Weltaren",
            TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(6, 0, 0, 0),
        };
        Controls.Add(footer);

        // Значки состояний для значка в области уведомлений (32x32) из иконки приложения;
        // генерация из иконки сохраняет её черты (буквы ФБП не тонут в однотонном круге).
        _iconOk = MakeStatusIcon(Color.SeaGreen);
        // Colour chosen for the transitional states, such as starting, loading or rebuilding.
        _iconBusy = MakeStatusIcon(Color.Goldenrod);
        // Colour chosen for anomalies and crashes; it outranks every other state in UpdateTray.
        _iconBad = MakeStatusIcon(Color.Firebrick);
        // Colour chosen when nothing is running or the list is empty; it is also the icon before
        // the first refresh.
        _iconIdle = MakeStatusIcon(Color.Gray);
        // The tray must exist before RestoreServerAccess, whose notification is a tray balloon.
        BuildTray();
        RestoreServerAccess(notify: true); // после BuildTray: сообщение показывается в значке

        // Fills the rows, counts and tray icon at once. The list handle may not exist yet, so
        // column fitting waits for OnShown.
        RefreshAll();
    }

    private void ConfirmExit()
    {
        // No is the default button. When a batch is running an extra paragraph is added, because
        // the remaining queue dies with the process.
        if (MessageBox.Show(this,
                "Полностью завершить работу менеджера?\r\n" +
                "Наблюдение за серверами, расписание архивирования\r\n" +
                "и автопробуждение спящих баз прекратятся." +
                (_batchRunning
                    ? "\r\n\r\nСейчас идёт запуск или остановка серверов: уже отданные команды Windows\r\n" +
                      "выполнит, а до остальных баз очередь не дойдёт, и итога вы не увидите."
                    : ""),
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2)
            == DialogResult.Yes)
            ExitApplication();
    }

    /// <summary>
    /// Builds the tray context menu. The bold "open" item matches the double-click action, and the
    /// disabled status item is only a text line that UpdateTray rewrites.
    /// </summary>
    private void BuildTray()
    {
        var menu = new ContextMenuStrip();
        var open = new ToolStripMenuItem("Открыть менеджер баз", null, (_, _) => ShowFromTray());
        open.Font = new Font(open.Font, FontStyle.Bold); // действие по двойному щелчку
        menu.Items.Add(open);
        _trayStatusItem.Enabled = false; // строка-напоминание о текущем состоянии серверов
        menu.Items.Add(_trayStatusItem);
        menu.Items.Add(new ToolStripSeparator());
        // This item exits directly, without the confirmation that the exit button asks for.
        menu.Items.Add("Выход", null, (_, _) => ExitApplication());

        _trayIcon.ContextMenuStrip = menu;
        _trayIcon.DoubleClick += (_, _) => ShowFromTray();
        // Idle until the first refresh picks the real state icon.
        _trayIcon.Icon = _iconIdle;
        _trayIcon.Text = Text;
        _trayIcon.Visible = true;
    }

    /// <summary>
    /// Значок состояния: иконка приложения, перекрашенная в цвет состояния
    /// с сохранением яркости пикселей.
    /// </summary>
    private Icon MakeStatusIcon(Color color)
    {
        // Works on a 32x32 copy of the form icon, or of the default application icon when the form
        // has none.
        using var bmp = new Bitmap(32, 32);
        using (var gfx = Graphics.FromImage(bmp))
        {
            // Clearing to transparent keeps the area outside the icon shape at alpha 0, so the
            // loop below leaves it alone.
            gfx.Clear(Color.Transparent);
            gfx.DrawIcon(Icon ?? SystemIcons.Application, new Rectangle(0, 0, 32, 32));
        }

        for (int y = 0; y < bmp.Height; y++)
        {
            for (int x = 0; x < bmp.Width; x++)
            {
                // Reads each pixel and skips fully transparent ones, which keeps the icon outline.
                var p = bmp.GetPixel(x, y);
                if (p.A == 0) continue;
                // Окраска всей иконки цветом состояния, а не только ободка: в маленьком
                // значке в области уведомлений рамка из пяти пикселей сливалась с серым
                // фоном и состояние не читалось; темноту иконки сохраняем пропорционально
                // яркости пикселя (буквы «ФБП» и контуры остаются различимыми).
                double luma = (0.299 * p.R + 0.587 * p.G + 0.114 * p.B) / 255.0;
                // Brightness maps into 0.35–1.0 of the state colour. A black pixel with SeaGreen
                // (46,139,87) becomes (16,48,30), a white one keeps the full colour, and alpha is
                // carried over unchanged.
                double shade = 0.35 + 0.65 * luma;
                bmp.SetPixel(x, y, Color.FromArgb(p.A,
                    Math.Min(255, (int)(color.R * shade)),
                    Math.Min(255, (int)(color.G * shade)),
                    Math.Min(255, (int)(color.B * shade))));
            }
        }
        // The icon is built once per state in the constructor and kept for the window's lifetime.
        return Icon.FromHandle(bmp.GetHicon()); // значок в области уведомлений на весь жизненный цикл
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a user close without the exit flag is turned into hiding. Other close reasons, such
        // as a Windows shutdown, and ExitApplication go through normally.
        if (!_reallyExit && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            HideToTray();
            return;
        }
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Hiding the tray icon before disposing it stops a stale icon from staying in the
        // notification area.
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
        // Disposes the monospace font, which the footer label also uses.
        _mono.Dispose();
        base.OnFormClosed(e);
    }

    private void HideToTray()
    {
        Hide();
        // The hint balloon is shown once per run, on the first hide.
        if (!_trayHintShown)
        {
            _trayHintShown = true;
            _trayIcon.ShowBalloonTip(6000, Text,
                "Менеджер продолжает следить за серверами — он свёрнут в область уведомлений. " +
                "Цвет значка показывает состояние серверов. Полный выход — «Выход» в меню значка.",
                ToolTipIcon.Info);
        }
    }

    private void ShowFromTray()
    {
        Show();
        // Restores a minimized window before activating it, so the window really comes to the
        // front.
        WindowState = FormWindowState.Normal;
        Activate();
    }

    private void ExitApplication()
    {
        // Sets the flag before Close, so that OnFormClosing does not cancel the close and hide the
        // window again.
        _reallyExit = true;
        Close();
    }

    private void UpdateTray(int ok, int busy, int bad, int idle, int sleep)
    {
        // Icon priority is bad, then busy, then running, then idle. With 3 running and 1 busy the
        // icon is the busy one, and sleeping bases alone give the idle icon.
        _trayIcon.Icon = bad > 0 ? _iconBad : busy > 0 ? _iconBusy : ok > 0 ? _iconOk : _iconIdle;
        // The tooltip reports only running and problem counts, and reports that there are no bases
        // when all five counts are zero.
        _trayIcon.Text = ok + busy + bad + idle + sleep == 0
            ? "ФБП:Сервер — баз нет"
            : $"ФБП:Сервер — работает: {ok}, проблем: {bad}";
        // The full breakdown of all five buckets goes into the disabled tray menu line.
        _trayStatusItem.Text =
            $"работает: {ok} · запуск/пересчёт: {busy} · проблем: {bad} · спит: {sleep} · остановлено/без службы: {idle}";
    }

    // ==================================================================================
    // Панель кнопок и список баз
    // ==================================================================================

    private Button MakeButton(string text, string tooltip, Action onClick)
    {
        // AutoSize lets the button widen to its caption. The padding and margin only space the
        // buttons in the flow row.
        var button = new Button
        {
            Text = text, AutoSize = true,
            Margin = new Padding(4, 6, 4, 6), Padding = new Padding(6, 2, 6, 2),
        };
        // The click handler ignores its arguments and runs the action given.
        button.Click += (_, _) => onClick();
        _toolTip.SetToolTip(button, tooltip);
        return button;
    }

    /// <summary>
    /// With second set to false, this builds the row of server start and stop buttons. With second
    /// set to true, it builds the management row.
    /// </summary>
    private FlowLayoutPanel BuildButtonRow(bool second)
    {
        // AutoSize with GrowAndShrink plus wrapping lets the row take as many lines as the window
        // width needs.
        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true, Padding = new Padding(4),
        };
        if (!second)
        {
            // Пуск/останов серверов по выбранным базам (несколько — Ctrl/Shift+щелчок по строкам).
            panel.Controls.Add(MakeButton("Запустить сервер", "Запустить серверы выбранных баз (одной или нескольких — Ctrl/Shift+щелчок)", StartSelectedServer));
            panel.Controls.Add(MakeButton("Остановить сервер", "Штатно остановить серверы выбранных баз (с сохранением данных)", StopSelectedServer));
            panel.Controls.Add(MakeButton("Перезапустить сервер", "Остановить и снова запустить серверы выбранных баз", RestartSelectedServer));
            panel.Controls.Add(MakeButton("Запустить все", "Запустить серверы всех баз с установленной службой; упавшие серверы пропускаются — их запускают отдельно, разобравшись в причине", StartAllServers));
            panel.Controls.Add(MakeButton("Остановить все", "Штатно остановить серверы всех баз (с подтверждением)", StopAllServers));
            // A manual refresh runs the same rebuild as the timer does.
            panel.Controls.Add(MakeButton("Обновить список", "Обновить состояния серверов (список обновляется и сам, каждые 5 секунд)", RefreshAll));
        }
        else
        {
            panel.Controls.Add(MakeButton("Добавить базу…", "Добавить базу в список менеджера (и по желанию сразу установить её сервер как службу Windows)", AddBase));
            panel.Controls.Add(MakeButton("Убрать базу из списка", "Убрать базу из списка менеджера (сама база и служба не удаляются)", RemoveBase));
            // Guard passes the action exactly one selected base whose service name is unique in
            // the list.
            panel.Controls.Add(MakeButton("Изменить базу…", "Изменить параметры выбранной базы: каталог базы, каталог обмена, имя, суффикс службы", () => Guard(EditBase)));
            panel.Controls.Add(MakeButton("Установить сервер БД", "Установить сервер выбранной базы как службу Windows (запуск вручную, без перезапуска при сбое; изменить — кнопкой «Запуск службы…»)", () => Guard(InstallService)));
            panel.Controls.Add(MakeButton("Удалить сервер БД", "Остановить и удалить службу Windows выбранной базы (сама база не удаляется)", () => Guard(UninstallService)));
            panel.Controls.Add(MakeButton("Открыть каталог базы", "Открыть каталог данных выбранной базы в Проводнике",
                () => Guard(e => Process.Start("explorer.exe", e.DataDir))));
            panel.Controls.Add(MakeButton("Архивирование…", "Настройки архивирования выбранной базы: что копировать, куда, полный/инкрементный ZIP, расписание; архивировать сейчас", () => Guard(EditArchive)));
            // The reference is kept so that RefreshAll can colour this button when the single
            // selected base is asleep.
            _btnStandby = MakeButton("Гибернация базы…", "Гибернация базы (сон без запросов): включить/выключить режим и задать время работы без запросов до остановки; пробуждение — автоматически по запросу в каталоге обмена", () => Guard(EditStandby));
            panel.Controls.Add(_btnStandby);
            panel.Controls.Add(MakeButton("Запуск службы…", "Запускать ли сервер выбранной базы при загрузке Windows и перезапускать ли при сбое (по умолчанию — нет)", () => Guard(EditServiceStartup)));
            // Works on the whole folder list rather than the selection, so it is not wrapped in
            // Guard.
            panel.Controls.Add(MakeButton("Доступ серверов к данным…", "Папки с базами и выгрузками, доступные серверам ФБП, и учётные записи служб (ограниченные вместо системной)", EditServerAccess));
            panel.Controls.Add(MakeButton("Серверы…", "Список серверов (C#, Rust, разные сборки): у каждого своя папка и свой файл лицензии; базе назначается сервер из этого списка", EditServers));
            panel.Controls.Add(MakeButton("Лицензия…", "Состояние лицензии у каждого сервера списка и код компьютера (нужен поставщику для выдачи лицензии)", ShowLicenseInfo));
            panel.Controls.Add(MakeButton("Установить лицензию…", "Скопировать файл лицензии (MilezoServer.lic) в папки всех серверов списка; действует после перезапуска серверов", InstallLicense));
            panel.Controls.Add(MakeButton("Справка", $"Руководство администратора ({HelpFileName} рядом с менеджером) в браузере; то же — клавиша F1", ShowHelp));
            // Unlike the tray's exit item, this asks for confirmation first.
            panel.Controls.Add(MakeButton("Выход из менеджера", "Полностью завершить работу менеджера; крестик окна лишь сворачивает его в область уведомлений", ConfirmExit));
        }
        return panel;
    }

    // Имя файла руководства администратора, поставляемого в папке менеджера.
    internal const string HelpFileName = "FBPadmin-guide.html";

    /// <summary>
    /// With all set to false, SkipReason applies its rules for an explicit selection rather than
    /// for a whole-list run.
    /// </summary>
    private void StartSelectedServer() => RunServiceBatch(ServiceOp.Start, SelectedEntries, all: false);
    private void StopSelectedServer() => RunServiceBatch(ServiceOp.Stop, SelectedEntries, all: false);
    private void RestartSelectedServer() => RunServiceBatch(ServiceOp.Restart, SelectedEntries, all: false);

    /// <summary>
    /// A copy of the list is taken, so edits to the base list during the async batch do not change
    /// what is processed.
    /// </summary>
    private void StartAllServers()
        => RunServiceBatch(ServiceOp.Start, _entries.ToList(), all: true);

    private void StopAllServers()
    {
        // No is the default button; stopping all servers cuts every base's clients off.
        if (MessageBox.Show(this,
                "Штатно остановить серверы ВСЕХ баз списка?\r\nКлиенты всех баз перестанут получать ответы до запуска серверов.",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        // The same batch path as a selection, but with all set to true and a copy of the full
        // list.
        RunServiceBatch(ServiceOp.Stop, _entries.ToList(), all: true);
    }

    // Запуск/остановка серверов выбранных баз в фоне. На время действия курсор ожидания;
    // одновременно выполняется только одно действие; итог показывается после обновления
    // списка, общий для одной базы и нескольких.
    private async void RunServiceBatch(ServiceOp op, List<BaseEntry> targets, bool all)
    {
        // Reached only with an empty selection, because the whole-list callers pass the full list.
        if (targets.Count == 0)
        {
            MessageBox.Show(this, "Выберите базу (или несколько, Ctrl/Shift+щелчок) в списке.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // One batch at a time. The same flag is shown in the exit confirmation and is passed to
        // the server list dialog as a query.
        if (_batchRunning)
        {
            MessageBox.Show(this, "Предыдущее действие над серверами ещё выполняется — дождитесь его итога.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Duplicate service names are worked out over the whole list, not only the targets, so a
        // selected base that shares its name with an unselected one is still flagged.
        var duplicates = new HashSet<string>(
            _entries.GroupBy(e => e.ServiceName, StringComparer.OrdinalIgnoreCase)
                    .Where(g => g.Count() > 1)
                    .Select(g => g.Key),
            StringComparer.OrdinalIgnoreCase);
        // Results hold both skipped and processed bases, so the summary covers everything that was
        // asked for.
        var results = new List<ServiceBatch.Result>();
        var pending = new List<BaseEntry>();
        foreach (var entry in targets)
        {
            // A null status means no service is installed, and this is passed to SkipReason as
            // "not installed". The crash test uses the same status-file rules as the list.
            string? serviceStatus = ServiceControl.QueryStatus(entry.ServiceName);
            var st = BaseStatus.Read(entry.DataDir);
            var (reason, quiet) = ServiceBatch.SkipReason(
                op, all, serviceStatus != null, duplicates.Contains(entry.ServiceName),
                IsCrashed(serviceStatus, st.State, st.Rebuilding));
            // A reason means the base is left out of the run. A quiet skip leaves no trace, so a
            // whole-list start does not list every base that needs no action.
            if (reason != null)
            {
                if (!quiet) // тихий пропуск в итог не попадает
                    results.Add(new ServiceBatch.Result(entry, null, "пропущена: " + reason));
            }
            else pending.Add(entry);
        }
        // Перед запуском серверов — восстановить их права на папки данных.
        if (pending.Count > 0 && op != ServiceOp.Stop)
            RestoreServerAccess(notify: true);

        // The flag and the wait cursor are set before the first await and cleared in finally, so a
        // failing batch never blocks later batches.
        _batchRunning = true;
        UseWaitCursor = true;
        try
        {
            // Each pending entry is handed to DoServiceOp through ServiceBatch.RunAsync, and the
            // returned results are added after the skipped ones.
            results.AddRange(await ServiceBatch.RunAsync(
                pending, entry => DoServiceOp(op, entry), 3));
        }
        finally
        {
            _batchRunning = false;
            // The window may have been disposed during the await; touching its cursor then would
            // fail.
            if (!IsDisposed)
                UseWaitCursor = false;
        }
        // After an exit or a disposal, no refresh or message is shown.
        if (IsDisposed || _reallyExit)
            return;

        // The table is refreshed before any message, so the result window appears over the new
        // states.
        RefreshAll();
        // Results are sorted by list position, so the summary follows the row order. An entry
        // removed from the list during the batch gets index -1 and sorts first.
        var batch = results.OrderBy(r => _entries.IndexOf(r.Entry)).ToList();

        // Nothing to report means every target was skipped quietly, for example a start of all
        // bases where none has a service installed.
        if (batch.Count == 0)
        {
            MessageBox.Show(this, "Нет баз с установленной службой.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Одиночное действие: без ошибки показывать нечего — достаточно того, что таблица обновилась.
        if (targets.Count == 1 && batch.Count == 1 && op != ServiceOp.Reinstall)
        {
            // A single base that succeeds shows nothing. Only its error opens a window, with the
            // base name in front of the message.
            if (batch[0].Error is { } error)
                MessageForm.Show(this, ServiceBatch.OpName(op) + " сервера: ошибка",
                    batch[0].Entry.Name + ": " + error);
            return;
        }

        (string title, string message) = ServiceBatch.Summary(op, batch);
        // Итог — в отдельном окне: его текст бывает длинным.
        MessageForm.Show(this, title, message);
    }

    // Одна операция над службой базы; возвращает строку для итога. Запуск и останов
    // не повторяются, если служба уже в нужном состоянии.
    internal static string DoServiceOp(ServiceOp op, BaseEntry entry)
    {
        // Status strings are the Russian texts returned by QueryStatus. Start and stop compare
        // against them to avoid repeating an action that is already done.
        string? state = ServiceControl.QueryStatus(entry.ServiceName);
        switch (op)
        {
            case ServiceOp.Start:
                if (state == "работает") return "уже работала";
                ServiceControl.Start(entry.ServiceName);
                return "запущена";
            case ServiceOp.Stop:
                if (state == "остановлен") return "уже была остановлена";
                ServiceControl.Stop(entry.ServiceName);
                return "остановлена";
            // Restart has no shortcut and always goes through ServiceControl.Restart.
            case ServiceOp.Restart:
                ServiceControl.Restart(entry.ServiceName);
                return "перезапущена";
            // Any other operation is treated as a reinstall, and the result text names the server
            // now assigned to the base.
            default:
                ServiceControl.Reinstall(entry.ServiceName, entry, null);
                return "переустановлена на «" + entry.Server + "»";
        }
    }

    // Контекстное меню строки (ПКМ): запуск и остановка серверов выделенных баз
    // без перехода к панели кнопок — удобно при множественном выделении (Ctrl/Shift+щелчок).
    internal static ContextMenuStrip BuildServerContextMenu(Action start, Action stop, Action restart)
    {
        // Static and built from delegates, so the same three batch handlers serve both the buttons
        // and the right-click menu.
        var menu = new ContextMenuStrip();
        menu.Items.Add("Запустить сервер", null, (_, _) => start());
        menu.Items.Add("Остановить сервер", null, (_, _) => stop());
        menu.Items.Add("Перезапустить сервер", null, (_, _) => restart());
        return menu;
    }

    // ==================================================================================
    // Список баз: колонки, цветная раскраска строк, обновление состояний
    // ==================================================================================

    private void BlinkLoadingRows()
    {
        // Flips the phase, then invalidates only rows that RefreshAll named as loading. Each
        // request covers the row and its successor, clamped to the last row.
        _blinkOn = !_blinkOn;
        for (int i = 0; i < _list.Items.Count; i++)
        {
            if (_list.Items[i].Name != "loading") continue;
            // Only invalidates; the repaint goes through ListDrawSubItem, which reads the new
            // phase.
            _list.RedrawItems(i, Math.Min(i + 1, _list.Items.Count - 1), invalidateOnly: true);
        }
    }

    private void ListDrawItem(object? sender, DrawListViewItemEventArgs e)
    {
        // Row backgrounds and text come from the cell handler, so this only adds the focus
        // rectangle on selected rows.
        if (e.Item.Selected) e.DrawFocusRectangle();
    }

    // Прогресс пересчёта: лента всего года (двенадцать месячных делений)
    // и заливка до доли текущего месяца; рядом — процент текущего месяца.
    private void DrawRebuildScale(Graphics g, Rectangle bounds, BaseStatus status)
    {
        // A missing month counts as January and a missing percent as 0, and both are clamped, so a
        // bad status file cannot push the fill outside the band.
        int month = Math.Clamp(status.RebuildMonth ?? 1, 1, 12);
        int pct = Math.Clamp(status.RebuildPct ?? 0, 0, 100);
        g.FillRectangle(SystemBrushes.Window, bounds);

        // A 3 px left inset and 4 px top and bottom insets keep the band inside the cell's grid
        // lines.
        int left = bounds.X + 3, top = bounds.Y + 4, height = bounds.Height - 8;
        // The band leaves about 34 px on the right for the percentage text and is never narrower
        // than 24 px.
        int width = Math.Max(24, bounds.Width - 6 - 34 - 4); // 34 — для числа «XX%»
        var band = new Rectangle(left, top, width, height);
        // Whole months done plus the fraction of the current month, over 12. Month 4 at 50 % gives
        // (3 + 0.5) / 12 ≈ 0.29, which on a 200 px band is a 58 px fill.
        double progress = ((month - 1) + pct / 100.0) / 12.0;

        using var fill = new SolidBrush(ServerActivityForm.RunColor);
        using var pen = new Pen(Color.Gray);
        int fillWidth = (int)Math.Round(width * progress);
        if (fillWidth > 0) g.FillRectangle(fill, left, top, fillWidth, height);
        // Eleven dividers at m/12 of the width split the band into the twelve months.
        for (int m = 1; m < 12; m++)
        {
            int x = left + width * m / 12;
            g.DrawLine(pen, x, top, x, top + height);
        }
        g.DrawRectangle(pen, band);
        // The percentage printed is that of the current month, not of the year, and it sits just
        // right of the band.
        TextRenderer.DrawText(g, pct + "%", _list.Font,
            new Rectangle(left + width + 2, bounds.Y, 40, bounds.Height),
            SystemColors.WindowText,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
    }

    private void ListDrawSubItem(object? sender, DrawListViewSubItemEventArgs e)
    {
        // The status is read from the state cell's Tag, which RefreshAll sets on every row.
        var status = e.Item.SubItems.Count > StateColumn
            ? e.Item.SubItems[StateColumn].Tag as BaseStatus : null;
        // A rebuilding base gets the year scale instead of text in the state cell only; other
        // cells fall through to normal drawing.
        if (e.ColumnIndex == StateColumn && status is { Rebuilding: true })
        {
            DrawRebuildScale(e.Graphics, e.Bounds, status);
            return;
        }
        Color background, foreground;
        // The yellow blink applies only to the state cell of a loading row, and only in the "on"
        // phase, even when the row is selected.
        if (e.Item.Name == "loading" && e.ColumnIndex == StateColumn && _blinkOn)
        {
            background = Color.Yellow;
            foreground = Color.Black;
        }
        else if (e.Item.Selected)
        {
            background = SystemColors.Highlight;
            foreground = SystemColors.HighlightText;
        }
        else
        {
            // Unselected cells use the row's ForeColor, which RefreshAll sets to red, grey or the
            // sleep colour.
            background = _list.BackColor;
            foreground = e.Item.ForeColor;
        }
        using var brush = new SolidBrush(background);
        e.Graphics.FillRectangle(brush, e.Bounds);
        // Word break uses the two-line row height set by the image list, and the ellipsis cuts
        // what is still too long.
        TextRenderer.DrawText(e.Graphics, e.SubItem.Text, _list.Font, e.Bounds, foreground,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
    }

    private Control BuildListPanel()
    {
        // Details view with full-row and multiple selection. The column order below must keep the
        // state column at StateColumn.
        _list.Dock = DockStyle.Fill;
        _list.View = View.Details;
        _list.FullRowSelect = true;
        _list.MultiSelect = true; // несколько баз → одновременный пуск/останов их серверов
        _list.GridLines = true;
        // Starting widths only; AutoFitColumns replaces them by content after every refresh.
        _list.Columns.Add("База", 140);
        _list.Columns.Add("Сервер", 120);
        _list.Columns.Add("Имя службы Windows", 150);
        _list.Columns.Add("Служба Windows", 110);
        _list.Columns.Add("Состояние сервера БД", 150);
        _list.Columns.Add("Гибернация", 110);
        _list.Columns.Add("Время запуска", 160);
        _list.Columns.Add("Время работы", 100);
        _list.Columns.Add("Каталог базы", 260);
        _list.Columns.Add("Запросов", 90);
        _list.Columns.Add("Память, МБ", 100);
        _list.Columns.Add("Лицензия", 110);
        _list.Columns.Add("Архив", 140);
        _list.Columns.Add("Запуск службы", 230);
        // Изображение шириной в пиксель задаёт высоту строки — на две строки текста.
        var rowImages = new ImageList
        {
            ColorDepth = ColorDepth.Depth32Bit,
            ImageSize = new Size(1, 2 * TextRenderer.MeasureText("Ag", _list.Font).Height + 6),
        };
        // A ListView row is as tall as its small images, so this 1-pixel-wide image sized to two
        // text lines plus 6 px is what makes the rows two lines high.
        rowImages.Images.Add(new Bitmap(1, rowImages.ImageSize.Height));
        _list.SmallImageList = rowImages;
        // On resize only the squeeze runs, without measuring the content again.
        _list.Resize += (_, _) => SqueezeColumnsToFit();
        // ItemActivate, for example a double click, opens the activity window for the single
        // selected base.
        _list.ItemActivate += (_, _) => OpenActivityWindow();

        // Same start, stop and restart handlers as the buttons. The menu's Opening event is
        // cancelled while nothing is selected.
        var contextMenu = BuildServerContextMenu(StartSelectedServer, StopSelectedServer, RestartSelectedServer);
        // пункты серверов неприменимы без выделенной строки
        contextMenu.Opening += (_, e) => e.Cancel = _list.SelectedItems.Count == 0;
        _list.ContextMenuStrip = contextMenu;
        // ПКМ по строке выделяет её (если строка ещё не в выделении): пункты меню тогда
        // сразу адресованы той базе, по которой щёлкнули.
        _list.MouseDown += (_, e) =>
        {
            // Selection is fixed before the context menu opens, so the menu acts on the row that
            // was clicked.
            if (e.Button == MouseButtons.Right) SelectItemAt(_list, e.Location);
        };

        // The list is wrapped in a fill panel, which is then docked in the form.
        var panel = new Panel { Dock = DockStyle.Fill };
        panel.Controls.AddRange(new Control[] { _list });
        return panel;
    }

    // ПКМ по уже выделенной строке не сбрасывает множественное выделение (иначе пункты
    // меню относятся к ней одной); ПКМ по другой строке заменяет выделение строкой под
    // курсором, по пустому месту — снимает выделение.
    internal static void SelectItemAt(ListView list, Point clientPoint)
    {
        // HitTest takes client coordinates, as given by the MouseDown event.
        var item = list.HitTest(clientPoint).Item;
        if (item is { Selected: true })
        {
            // A right-click inside the current selection only moves the focus and keeps a multiple
            // selection intact.
            item.Focused = true;
            list.Focus();
            return;
        }
        // Clicking empty space leaves nothing selected, so the context menu's Opening handler then
        // cancels the menu.
        list.SelectedItems.Clear();
        if (item == null) return;
        item.Selected = true;
        item.Focused = true;
        list.Focus();
    }

    /// <summary>
    /// Null both for no selection and for several rows, which is why Guard checks the count again
    /// to choose its message.
    /// </summary>
    private BaseEntry? Selected =>
        _list.SelectedItems.Count == 1 ? _list.SelectedItems[0].Tag as BaseEntry : null;

    // Все выделенные базы (несколько — через Ctrl/Shift+щелчок): пуск/останов их серверов.
    private List<BaseEntry> SelectedEntries =>
        _list.SelectedItems.Cast<ListViewItem>()
             .Select(i => i.Tag)
             .OfType<BaseEntry>()
             .ToList();

    // Каждой базе — своё окно работы; двойной щелчок по уже открытой базе возвращает её окно наверх.
    private void OpenActivityWindow()
    {
        // Needs exactly one selected base; with several selected, nothing opens.
        var entry = Selected;
        if (entry == null) return;
        // A window still open is restored and brought forward. A disposed one left in the map is
        // dropped, and a new window is created.
        if (_activityForms.TryGetValue(entry.DataDir, out var existing))
        {
            if (!existing.IsDisposed)
            {
                if (existing.WindowState == FormWindowState.Minimized)
                    existing.WindowState = FormWindowState.Normal;
                existing.Activate();
                return;
            }
            _activityForms.Remove(entry.DataDir);
        }
        // The window gets callbacks into this form's archive and hibernation dialogs for its own
        // base.
        var form = new ServerActivityForm(entry, e => EditArchive(e), e => EditStandby(e));
        _activityForms[entry.DataDir] = form;
        // Removes the key on close, so the map holds only live windows.
        form.FormClosed += (_, _) => _activityForms.Remove(entry.DataDir);
        form.Show(this);
    }

    protected override void OnActivated(EventArgs e)
    {
        // Only windows in the Normal state are minimized; maximized ones are left as they are.
        base.OnActivated(e);
        // При активации главного окна открытые окна работы баз сворачиваются,
        // чтобы не заслонять список.
        foreach (var form in _activityForms.Values)
            if (!form.IsDisposed && form.WindowState == FormWindowState.Normal)
                form.WindowState = FormWindowState.Minimized;
    }

    // Русское название состояния BaseStatus.State для колонки.
    internal static string StateToRussian(string? state) => state switch
    {
        "loading" => "загрузка базы",
        "serving" => "работает",
        "stopping" => "останавливается",
        "standby" => "спит (ожидание старта)",
        "archive_pause" => "пауза для архива (запросы ждут)",
        "down" => "остановлен",
        null => "—",
        _ => state,
    };

    // Служба не работает, а файл состояния говорит, что сервер работал (или шёл
    // пересчёт), — сервер упал.
    internal static bool IsCrashed(string? serviceStatus, string? state, bool rebuilding) =>
        serviceStatus != null && serviceStatus is not ("работает" or "запускается" or "останавливается")
        && (rebuilding || state is "serving" or "loading" or "stopping" or "archive_pause");

    // База спит: гибернация включена и поддерживается, служба остановлена,
    // сервер записал состояние «standby».
    internal static bool IsSleeping(BaseEntry entry, string? serviceStatus, string? state)
        => entry.Standby is { Enabled: true } && ServiceControl.SupportsStandby(entry)
           && serviceStatus == "остановлен" && state == "standby";

    // Состояние лицензии по файлу состояния сервера.
    private static string LicenseText(BaseStatus status) => status.License switch
    {
        "full" => "полноценная",
        "demo" => (status.IsFresh, status.DemoLeftSec) is (true, { } left)
            ? $"demo, осталось {Math.Max(1, (left + 59) / 60)} мин"
            : "demo",
        _ => "—",
    };

    /// <summary>
    /// Index 0 is empty, so the month number indexes the array directly.
    /// </summary>
    private static readonly string[] MonthNames =
    {
        "", "январь", "февраль", "март", "апрель", "май", "июнь",
        "июль", "август", "сентябрь", "октябрь", "ноябрь", "декабрь",
    };

    /// <summary>
    /// Null or out-of-range months show an ellipsis instead of throwing.
    /// </summary>
    private static string RusMonth(int? month) =>
        month is >= 1 and <= 12 ? MonthNames[month.Value] : "…";

    private void RefreshAll()
    {
        // BeginUpdate suspends drawing while every row is cleared and rebuilt; finally always
        // calls EndUpdate, even if a read throws.
        _list.BeginUpdate();
        try
        {
        // Имена служб, повторяющиеся у нескольких баз списка.
        var duplicates = new HashSet<string>(
            _entries.GroupBy(e => e.ServiceName, StringComparer.OrdinalIgnoreCase)
                    .Where(g => g.Count() > 1)
                    .Select(g => g.Key),
            StringComparer.OrdinalIgnoreCase);
        // Службы Windows и папки баз, на которые они настроены.
        var serviceImages = ServiceBaseMap.ReadImages();
        // Maps each service name to the data directory it is configured for, keeping only services
        // whose directory could be read. It is used to find other services that point at the same
        // base.
        var serviceToBase = serviceImages
            .Where(kv => kv.Value.dataDir != null)
            .ToDictionary(kv => kv.Key, kv => kv.Value.dataDir!, StringComparer.OrdinalIgnoreCase);
        // Throttled to one scan a minute, although the list refreshes every 5 s.
        RefreshCrashCounts();
        // The dictionary maps each conflicting entry to its reasons, which are appended to the
        // service column.
        var conflicts = BaseRules.ListConflicts(_entries);

        // Items are recreated, so the selection is remembered by data directory and set again on
        // the new rows.
        var selectedDirs = new HashSet<string>(
            SelectedEntries.Select(e => e.DataDir), StringComparer.OrdinalIgnoreCase);
        bool sleepingSelection = false; // выделена одна спящая база — подсветить кнопку гибернации
        _list.Items.Clear();
        bool anyRebuilding = false; // идёт пересчёт — список обновляется чаще
        int running = 0, busy = 0, bad = 0, inactive = 0, sleeping = 0;
        foreach (var entry in _entries)
        {
            bool duplicateName = duplicates.Contains(entry.ServiceName);
            string? serviceStatus = ServiceControl.QueryStatus(entry.ServiceName); // null — службы нет
            // The status file supplies the state, rebuild progress, heartbeat freshness and
            // counters for the columns and checks below.
            var status = BaseStatus.Read(entry.DataDir);
            if (status.Rebuilding) anyRebuilding = true;

            bool serviceRunning = serviceStatus == "работает";
            // Example: a service in the stopped state with a status file that says serving counts
            // as crashed. An uninstalled service (null) never counts as crashed.
            bool crashed = IsCrashed(serviceStatus, status.State, status.Rebuilding);
            // A crashed base is never shown as asleep. Below, HashSet.Add returns true only on the
            // first refresh of a crash, and a healthy refresh removes the key, so each new crash
            // gives exactly one balloon.
            bool asleep = IsSleeping(entry, serviceStatus, status.State) && !crashed;
            // Сообщение о падении — один раз на каждое падение.
            if (!crashed)
                _crashNotified.Remove(entry.DataDir);
            else if (_crashNotified.Add(entry.DataDir))
                _trayIcon.ShowBalloonTip(10000, Text,
                    $"Сервер базы «{entry.Name}» упал. Разберитесь в причине (журнал базы), " +
                    $"затем запустите сервер кнопкой «Запустить сервер».", ToolTipIcon.Error);

            // Tag holds the entry itself; Selected, SelectedEntries and Guard read it back from
            // here.
            var item = new ListViewItem(entry.Name) { Tag = entry };
            item.SubItems.Add(entry.Server.Length > 0 ? entry.Server : "—");
            item.SubItems.Add(entry.ServiceName);
            // Other installed services whose configured data directory is this base's. Together
            // with an installed own service, this makes the base "usurped", which counts as a
            // problem.
            var otherServices = ServiceBaseMap.OtherServicesFor(entry.DataDir, entry.ServiceName, serviceToBase);
            bool usurped = otherServices.Count > 0 && serviceStatus != null;
            bool conflict = conflicts.TryGetValue(entry, out var conflictReasons);
            item.SubItems.Add((duplicateName ? "ИМЯ ДУБЛИРУЕТСЯ!" : serviceStatus ?? "не установлен")
                + (otherServices.Count > 0 ? " · НА ЭТУ БАЗУ ЕЩЁ: " + string.Join(", ", otherServices) : "")
                + (conflict ? " · " + string.Join(" · ", conflictReasons!) : ""));
            // State text priority: crash, then rebuild with the month name, then sleep, then the
            // raw state translated.
            item.SubItems.Add(crashed
                ? "УПАЛ — разберитесь в причине"
                : status.Rebuilding ? "пересчёт: " + RusMonth(status.RebuildMonth)
                : asleep
                    ? StateToRussian("standby")
                    : StateToRussian(status.State));
            // Stored for ListDrawSubItem, which draws the rebuild scale from it.
            item.SubItems[StateColumn].Tag = status;
            item.SubItems.Add(StandbyText(entry));
            item.SubItems.Add(status.StartTime?.ToString("yyyy-MM-dd HH:mm:ss") ?? "—");
            // Uptime is shown as days.hh:mm:ss, for example 90061 s gives 1.01:01:01.
            item.SubItems.Add(status.UptimeSec is { } up
                ? TimeSpan.FromSeconds(up).ToString(@"d\.hh\:mm\:ss")
                : "—");
            item.SubItems.Add(entry.DataDir);
            item.SubItems.Add(status.RequestsTotal?.ToString() ?? "—");
            // Memory reads 0 for down or sleeping servers, whatever the status file still holds.
            item.SubItems.Add(status.State is "down" or "standby"
                ? "0" : status.MemoryMb?.ToString() ?? "—");
            item.SubItems.Add(LicenseText(status));
            item.SubItems.Add(ArchiveText(entry));
            item.SubItems.Add(ServiceStartupColumn(entry, serviceStatus, serviceImages));

            // служба работает, а сигнал жизни сервера устарел
            bool staleHeartbeat = serviceRunning && status.State == "serving" && !status.IsFresh;
            // Цикл сервера не сдвигается дольше порога при ожидающих запросах — завис.
            bool stuck = false;
            // The hang check runs only for a fresh serving status with no rebuild or rebuild
            // phase, balances not dirty, a loop tick present and at least one pending request. Any
            // other state drops the stored tick, so the clock restarts.
            if (status.IsFresh && status.State == "serving" && !status.Rebuilding
                && status.RebuildPhase == null && !status.BalanceDirty
                && status.LoopTick is { } tick && status.PendingRequests is > 0L)
            {
                // The same tick as last time means the loop has not moved, so elapsed time is
                // compared with the threshold. A new tick records itself with the current time. A
                // tick stuck at 500 counts as hung on the first refresh at least 20 s after it was
                // first seen.
                if (_loopStallSince.TryGetValue(entry.DataDir, out var since) && since.Tick == tick)
                    stuck = Environment.TickCount64 - since.Since >= LoopStallThreshold.TotalMilliseconds;
                else
                    _loopStallSince[entry.DataDir] = (tick, Environment.TickCount64);
            }
            else
                _loopStallSince.Remove(entry.DataDir);
            // ForeColor priority: duplicate name, stale heartbeat and hang are red with the state
            // text replaced, a stopped service is grey or the sleep colour, and a conflict turns
            // the row red afterwards whatever was chosen.
            if (duplicateName)
                item.ForeColor = Color.Red;
            else if (staleHeartbeat)
            {
                item.ForeColor = Color.Red;
                item.SubItems[StateColumn].Text = "работает, сигнал жизни устарел";
            }
            else if (stuck)
            {
                item.ForeColor = Color.Red;
                item.SubItems[StateColumn].Text = "работает, цикл завис (запросы ждут)";
            }
            else if (!serviceRunning)
                item.ForeColor = asleep ? ServerActivityForm.SleepColor : Color.Gray;
            if (conflict)
                item.ForeColor = Color.Red;

            // Each base lands in exactly one bucket: anomalies go to bad, otherwise the service
            // status decides.
            if (duplicateName || conflict || staleHeartbeat || stuck || usurped) bad++; // аномалии
            else
            switch (serviceStatus)
            {
                // No service installed.
                case null: inactive++; break;                                    // служба не установлена
                case "запускается" or "останавливается": busy++; break;          // переходное состояние
                default:
                    // A stopped service whose status file still says working is the crash
                    // condition again, so crashed bases count as bad. A clean stop is idle unless
                    // the base sleeps.
                    if (!serviceRunning)                                // остановлена или упала
                    {
                        bool stillWorking = status.Rebuilding
                                            || status.State is "serving" or "loading" or "stopping" or "archive_pause";
                        if (stillWorking) bad++;                              // база не закрыта штатно
                        else if (asleep) sleeping++;                          // гибернация: управляемое состояние
                        else inactive++;
                        break;
                    }
                    // пересчёт и загрузка — «запуск/пересчёт», а не «работает»
                    if (status.Rebuilding || status.State != "serving") busy++;
                    else running++;                                              // сервер запущен
                    break;
            }

            // Ячейка состояния загружающейся или запускающейся базы мигает (BlinkLoadingRows).
            if (status.State == "loading" || serviceStatus == "запускается")
            {
                // The name marks the row for BlinkLoadingRows; loading and a starting service both
                // blink.
                item.Name = "loading";
                item.UseItemStyleForSubItems = false;
            }

            _list.Items.Add(item);
            // Reselects rows that were selected before. The sleep highlight needs exactly one
            // selected base that is also asleep.
            if (selectedDirs.Contains(entry.DataDir))
            {
                item.Selected = true;
                sleepingSelection = selectedDirs.Count == 1 && asleep;
            }
        }
        // With the highlight off, UseVisualStyleBackColor restores the themed button background.
        if (_btnStandby != null)
        {
            if (sleepingSelection)
            {
                _btnStandby.BackColor = ServerActivityForm.SleepColor;
                _btnStandby.ForeColor = Color.White;
            }
            else
            {
                _btnStandby.UseVisualStyleBackColor = true;
                _btnStandby.ForeColor = SystemColors.ControlText;
            }
        }

        // Runs after all rows exist, so column widths follow the new text.
        AutoFitColumns();
        UpdateTray(running, busy, bad, inactive, sleeping);
        // Во время пересчёта список обновляется чаще.
        _timer.Interval = anyRebuilding ? 500 : RefreshIntervalMs;
        }
        finally { _list.EndUpdate(); }
    }

    // Ширина столбцов — по заголовку и самому длинному значению, затем ужатие под ширину окна.
    private void AutoFitColumns()
    {
        // Skips work when the handle does not exist yet (during the constructor's refresh), after
        // disposal, during exit, or while a fit is already running. OnShown covers the first fit.
        if (_autoFitting || !_list.IsHandleCreated || _list.IsDisposed || _reallyExit) return;
        _autoFitting = true;
        try
        {
            for (int c = 0; c < _list.Columns.Count; c++)
            {
                var column = _list.Columns[c];
                // Each column starts at its header width plus padding and grows to the widest
                // cell; rows with fewer subitems are skipped.
                int need = TextRenderer.MeasureText(column.Text, _list.Font).Width + 18;
                foreach (ListViewItem item in _list.Items)
                {
                    if (c >= item.SubItems.Count) continue;
                    int w = TextRenderer.MeasureText(item.SubItems[c].Text, _list.Font).Width + 14;
                    if (w > need) need = w;
                }
                column.Width = need;
            }
            // Content widths may exceed the window, so the squeeze runs straight after.
            SqueezeColumnsToFitCore();
        }
        finally { _autoFitting = false; }
    }

    // Вариант без пересчёта ширин по содержимому — при изменении размера списка.
    private void SqueezeColumnsToFit()
    {
        // Same guards as AutoFitColumns. Resizing only squeezes the current widths and does not
        // remeasure.
        if (_autoFitting || !_list.IsHandleCreated || _list.IsDisposed || _reallyExit) return;
        _autoFitting = true;
        try { SqueezeColumnsToFitCore(); }
        finally { _autoFitting = false; }
    }

    // Подогнанные по содержимому ширины могут не влезать в окно: самый широкий столбец
    // ужимается, пока сумма не влезет. Столбец не опускается ниже ширины своего заголовка.
    private void SqueezeColumnsToFitCore()
    {
        // The vertical scrollbar's width is kept back, so a scrollbar appearing does not cause
        // horizontal scrolling.
        int available = _list.ClientSize.Width - SystemInformation.VerticalScrollBarWidth;
        if (available < 100) return; // окно свернуто/сжато до нуля — не бьёмся об заголовки
        int total() => _list.Columns.Cast<ColumnHeader>().Sum(c => c.Width);
        // Example: 1000 px available and 1200 px total, with the widest column at 300 px and a 80
        // px header floor. The shrink is min(220, 200) = 200, giving 100 px and a total of 1000,
        // so the loop ends.
        while (total() > available)
        {
            var widest = _list.Columns.Cast<ColumnHeader>().OrderByDescending(c => c.Width).First();
            // не уже заголовка
            int floor = TextRenderer.MeasureText(widest.Text, _list.Font).Width + 18;
            // When the widest column is already at its header floor the loop stops, even if the
            // total still does not fit; the list then scrolls sideways.
            if (widest.Width <= floor) break;
            int shrink = Math.Min(widest.Width - floor, total() - available);
            widest.Width -= shrink;
        }
    }

    /// <summary>
    /// The first fit happens here, once the handle exists and the real font and scaling are known.
    /// </summary>
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        AutoFitColumns(); // ширины столбцов по текущему шрифту и масштабу экрана
    }

    private void AddBase()
    {
        // Установка службы — по желанию, сразу из окна добавления.
        using var dialog = new AddBaseForm(_entries.ToList(), _servers, EditServers, null);
        // The dialog gets a copy of the list, so it cannot change the real list directly. Cancel
        // or no entry leaves everything untouched.
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Entry == null) return;
        var entry = dialog.Entry;

        // The base is saved before any service work, so it stays in the list even if the
        // installation below fails.
        _entries.Add(entry);
        SaveRegistry();
        // The status file check runs before installation, while no service points at the
        // directory, so a copied status file can be offered for deletion.
        OfferStatusCleanup(entry);

        if (dialog.InstallRequested)
        {
            try
            {
                // Only when requested. A failure is reported without removing the newly added
                // base.
                ServiceControl.Install(entry.ServiceName, entry, null, null);
                OfferAccessForBase(entry);
            }
            catch (Exception ex)
            {
                MessageForm.Show(this, "Служба не установлена",
                    "База добавлена в список, но служба не установлена.\r\n\r\n" + ex.Message);
            }
        }

        RefreshAll();
    }

    private void RemoveBase()
    {
        // Works on a single selected base only; with none or several, nothing happens.
        var entry = Selected;
        if (entry == null) return;

        // An installed service blocks removal; the user must uninstall it first.
        if (ServiceControl.IsInstalled(entry.ServiceName))
        {
            MessageBox.Show(this,
                "Служба " + entry.ServiceName + " ещё установлена — сначала удалите службу.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Removes only the list entry and saves; the base's files and service are not touched.
        _entries.Remove(entry);
        SaveRegistry();
        RefreshAll();
    }

    private void EditBase(BaseEntry entry)
    {
        // Old values are kept to decide afterwards between a reinstall, a display-name update or
        // nothing.
        string oldService = entry.ServiceName;
        string oldDataDir = entry.DataDir;
        string oldBoxDir = entry.BoxDir;
        // Прежний exe службы — фактический из сведений Windows, иначе — назначенный базе.
        string oldServerExe = ServiceBaseMap.ReadImages().TryGetValue(oldService, out var image)
            && image.serverExe != null
                ? image.serverExe
                : ServiceControl.ServerExeFor(entry);
        string oldServerName = entry.Server;
        string oldDisplayName = entry.Name;

        // The list given to the dialog leaves out the base being edited, which is compared by
        // reference.
        using var dialog = new AddBaseForm(_entries.Where(e => !ReferenceEquals(e, entry)).ToList(),
            _servers, EditServers, entry);
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Entry == null) return;

        // Copies the dialog result field by field into the existing object, so the list keeps the
        // same entry instance.
        entry.Name = dialog.Entry.Name;
        entry.DataDir = dialog.Entry.DataDir;
        entry.BoxDir = dialog.Entry.BoxDir;
        entry.ServiceSuffix = dialog.Entry.ServiceSuffix;
        entry.Server = dialog.Entry.Server;
        entry.ServerExe = dialog.Entry.ServerExe;
        // Saved before any service change, so a failed reinstall still leaves the new settings on
        // disk.
        SaveRegistry();

        // Новый каталог базы — проверить, не лежит ли в нём чужой файл состояния сервера.
        if (!ServerRegistry.SamePath(entry.DataDir, oldDataDir))
            OfferStatusCleanup(entry);

        // Example: renaming only the base gives no reinstall but a display update when the service
        // is installed, while a new data directory, exchange directory, service name or server exe
        // needs a reinstall.
        bool needsReinstall =
            !string.Equals(entry.ServiceName, oldService, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(entry.DataDir, oldDataDir, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(entry.BoxDir, oldBoxDir, StringComparison.OrdinalIgnoreCase)
            || !ServerRegistry.SamePath(ServiceControl.ServerExeFor(entry), oldServerExe);
        // Смена имени базы или назначенного сервера меняет только отображаемое имя службы.
        bool needsDisplayUpdate =
            !string.Equals(entry.Server, oldServerName, StringComparison.Ordinal)
            || !string.Equals(entry.Name, oldDisplayName, StringComparison.Ordinal);

        // A display-only change updates the installed service in place, without stopping it.
        if (!needsReinstall && needsDisplayUpdate && ServiceControl.IsInstalled(entry.ServiceName))
            ServiceControl.UpdateDisplay(entry); // прочие изменения — без переустановки и
                                                 // без остановки службы

        if (needsReinstall && ServiceControl.IsInstalled(oldService)
            && MessageBox.Show(this,
                "Служба " + oldService + " установлена со старыми параметрами.\r\n" +
                "Переустановить службу с новыми параметрами сейчас?\r\n" +
                "(сервер будет остановлен и переустановлен; «Нет» — служба продолжит\r\n" +
                "работать со старыми каталогами до переустановки вручную)",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
        {
            // Reinstalls under the old service name with the new entry; when the user answers No,
            // the service keeps its old settings.
            ServiceControl.Reinstall(oldService, entry, null);
            OfferAccessForBase(entry);
        }
    }

    // Настройки архивирования: у выбранной базы (кнопка «Архивирование…»).
    private void EditArchive(BaseEntry entry)
    {
        using var dialog = new ArchiveSettingsForm(entry, _entries);
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Options == null) return;
        // The dialog returns a new options object, so the last run time and result are carried
        // over before it replaces the old one.
        dialog.Options.LastArchiveUtc = entry.Archive?.LastArchiveUtc;
        dialog.Options.LastArchiveInfo = entry.Archive?.LastArchiveInfo ?? "";
        entry.Archive = dialog.Options;
        SaveRegistry();
        // A manual run starts only after the new settings are saved.
        if (dialog.RunNowRequested) RunArchive(entry, manual: true);
    }

    // Проверка расписания архивирования (раз в минуту).
    private void CheckArchiveSchedule()
    {
        // Local time is passed to IsDue.
        var now = DateTime.Now;
        foreach (var entry in _entries)
        {
            if (entry.Archive is not { } options) continue;
            if (!ArchiveRunner.IsDue(options, now)) continue;
            // A base whose archive is still running from an earlier tick is skipped, not queued.
            if (_archivingNow.Contains(entry.DataDir)) continue; // уже идёт
            RunArchive(entry, manual: false);
        }
    }

    // Сбоев служб за сутки — из журнала System, не чаще раза в минуту.
    private void RefreshCrashCounts()
    {
        // TickCount64 is a monotonic millisecond count. With the last scan at 100000, a refresh at
        // 130000 returns early and one at 160000 rescans.
        long now = Environment.TickCount64;
        if (_crashCountsAtMs != long.MinValue && now - _crashCountsAtMs < 60000) return;
        _crashCountsAtMs = now;
        // A failed scan leaves an empty dictionary, so the startup column shows no crash count;
        // the time is still recorded, so the next attempt waits a minute.
        try { _crashCounts = ServiceCrashLog.CountLastDay(); }
        catch (Exception ex) when (ex is EventLogException or UnauthorizedAccessException)
        {
            _crashCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private string ServiceStartupColumn(BaseEntry entry, string? serviceStatus,
        Dictionary<string, (string? serverExe, string? dataDir)> images)
    {
        // An uninstalled service gets a dash and none of the queries below.
        if (serviceStatus == null) return "—";
        bool? startWithWindows = null;
        bool? restartOnFailure = null;
        int crashes = 0;
        // Each query can fail if the service disappears meanwhile. Values that could not be read
        // stay null or 0, which prints as "?" or nothing.
        try
        {
            startWithWindows = ServiceControl.GetStartWithWindows(entry.ServiceName);
            restartOnFailure = ServiceFailureActions.GetRestartOnFailure(entry.ServiceName);
            using var controller = new ServiceController(entry.ServiceName);
            // Crash counts are keyed by display name, so the controller is opened only to read
            // DisplayName.
            crashes = _crashCounts.GetValueOrDefault(controller.DisplayName);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
        }
        // The exe Windows actually starts for this service, compared with the exe assigned to the
        // base.
        string? serviceExe = images.TryGetValue(entry.ServiceName, out var image) ? image.serverExe : null;
        return StartupText(startWithWindows, restartOnFailure, crashes, serviceExe, ServiceControl.ServerExeFor(entry));
    }

    internal static string StartupText(bool? startWithWindows, bool? restartOnFailure, int crashesLastDay,
        string? serviceExe, string assignedExe)
    {
        // Start mode is first, with "?" when unknown. The failure restart, the crash count and the
        // wrong-exe warning are appended only when they apply.
        var parts = new List<string>
        {
            startWithWindows is { } start ? (start ? "при загрузке Windows" : "вручную") : "?",
        };
        if (restartOnFailure == true)
            parts.Add("перезапуск при сбое");
        if (crashesLastDay > 0)
            parts.Add($"СБОЕВ ЗА СУТКИ: {crashesLastDay}");
        // The warning appears only when the registered exe is known and differs from the assigned
        // one according to SamePath.
        if (serviceExe != null && !ServerRegistry.SamePath(serviceExe, assignedExe))
            parts.Add("СЛУЖБА НЕ НА НАЗНАЧЕННОМ СЕРВЕРЕ: " + serviceExe + " — переустановите её («Изменить базу…» → OK)");
        return string.Join(" · ", parts);
    }

    private string ArchiveText(BaseEntry entry)
    {
        // A running archive takes precedence over the saved settings.
        if (_archivingNow.Contains(entry.DataDir)) return "архивируется…";
        var options = entry.Archive;
        if (options == null) return "—";
        string text = (options.Enabled ? "вкл" : "выкл") + (options.Incremental ? ", инкрементный" : ", полный");
        // The last run is stored in UTC and shown in local time.
        if (options.LastArchiveUtc is { } last)
            text += ", " + last.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
        if (!string.IsNullOrEmpty(options.LastArchiveInfo))
            text += " (" + options.LastArchiveInfo + ")";
        return text;
    }

    private static string StandbyText(BaseEntry entry)
    {
        var standby = entry.Standby;
        // Disabled or missing hibernation shows a dash.
        if (standby == null || !standby.Enabled) return "—";
        return $"Сон через {standby.IdleTimeoutMin} мин";
    }

    // Гибернация базы: включение и время без запросов до остановки; при изменении
    // параметров служба переустанавливается (с подтверждением).
    private void EditStandby(BaseEntry entry)
    {
        // The old options are kept to compare with what the dialog returns.
        var old = entry.Standby;
        using var dialog = new StandbySettingsForm(entry);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The dialog's options may be null, which the checks below treat as disabled.
        entry.Standby = dialog.Options;
        SaveRegistry();

        bool wasOn = old?.Enabled ?? false;
        bool isOn = entry.Standby?.Enabled ?? false;
        // Example: 30 min changed to 45 min with hibernation on counts as a change; off to off
        // with any timeout does not.
        bool changed = wasOn != isOn
                       || (wasOn && isOn && old!.IdleTimeoutMin != entry.Standby!.IdleTimeoutMin);
        if (changed && ServiceControl.IsInstalled(entry.ServiceName)
            && MessageBox.Show(this,
                "Служба " + entry.ServiceName + " установлена со старыми параметрами.\r\n" +
                "Переустановить службу с новыми параметрами сейчас?\r\n" +
                "(сервер будет остановлен и переустановлен; «Нет» — служба продолжит\r\n" +
                "работать со старыми параметрами до переустановки вручную)",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
        {
            // The reinstall keeps the service name and takes the new hibernation settings from the
            // entry.
            ServiceControl.Reinstall(entry.ServiceName, entry, null);
        }
    }

    // Архив базы в отдельном потоке (копирование может идти долго).
    private async void RunArchive(BaseEntry entry, bool manual)
    {
        // Add returns false when this base is already archiving. Only a manual request says so; a
        // scheduled one returns silently.
        if (entry.Archive == null || !_archivingNow.Add(entry.DataDir))
        {
            if (manual)
                MessageBox.Show(this, "Архивирование этой базы уже идёт.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Refreshes so the archive column reads as running during the copy.
        RefreshAll();
        // Runs the archive off the UI thread; the await resumes on the UI thread, where the list
        // and the entry are updated.
        var result = await Task.Run(() => ArchiveRunner.Run(entry));
        // The base is released first, then the last run is recorded whether the archive succeeded
        // or not, with the message kept only on failure.
        _archivingNow.Remove(entry.DataDir);
        entry.Archive.LastArchiveUtc = DateTime.UtcNow;
        entry.Archive.LastArchiveInfo = result.Success ? "" : result.Message;
        SaveRegistry();
        RefreshAll();
        // A manual run always opens a result window with the path and any skipped files. A
        // scheduled run reports failures only, as a balloon.
        if (manual)
        {
            string title = result.Success ? "Архивирование завершено" : "Архивирование завершено с ошибками";
            MessageForm.Show(this, title,
                (result.ArchivePath.Length > 0 ? "Архив: " + result.ArchivePath + "\r\n" : "") +
                result.Message +
                (result.Skipped.Count > 0
                    ? "\r\n\r\nПропущены (заняты другими процессами):\r\n" + string.Join("\r\n", result.Skipped)
                    : ""));
        }
        else if (!result.Success)
        {
            _trayIcon.ShowBalloonTip(8000, Text,
                $"Архивирование базы «{entry.Name}»: {result.Message}", ToolTipIcon.Warning);
        }
    }

    // Настройка службы: автозапуск при загрузке Windows и перезапуск при сбое.
    private void EditServiceStartup(BaseEntry entry)
    {
        if (!ServiceControl.IsInstalled(entry.ServiceName))
        {
            MessageBox.Show(this,
                "Служба " + entry.ServiceName + " не установлена.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Current values seed the dialog; only settings that changed are written back.
        bool startWithWindows = ServiceControl.GetStartWithWindows(entry.ServiceName);
        bool restartOnFailure = ServiceFailureActions.GetRestartOnFailure(entry.ServiceName);
        using var dialog = new ServiceStartupForm(entry, startWithWindows, restartOnFailure);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        if (dialog.StartWithWindows != startWithWindows)
            ServiceControl.SetStartWithWindows(entry.ServiceName, dialog.StartWithWindows);
        if (dialog.RestartOnFailure != restartOnFailure)
            ServiceFailureActions.SetRestartOnFailure(entry.ServiceName, dialog.RestartOnFailure);
    }

    private void InstallService(BaseEntry entry)
    {
        // An existing service is not reinstalled here; this only refuses.
        if (ServiceControl.IsInstalled(entry.ServiceName))
        {
            MessageBox.Show(this, "Служба " + entry.ServiceName + " уже установлена.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // After a fresh install, offers folder rights if the service runs under a limited account.
        ServiceControl.Install(entry.ServiceName, entry, null, null);
        OfferAccessForBase(entry);
    }

    // Список папок, доступных серверам ФБП, — рядом с реестром баз.
    private string AccessSettingsPath => Path.Combine(
        Path.GetDirectoryName(_registryPath) ?? AppContext.BaseDirectory,
        ServerAccessSettings.FileName);

    private ServerAccessSettings? LoadAccessSettings()
    {
        // Returns null after showing a message; callers then stop.
        try { return ServerAccessSettings.Load(AccessSettingsPath); }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            MessageForm.Show(this, "Список папок не прочитан",
                $"Файл {AccessSettingsPath} повреждён или недоступен: {ex.Message}\r\n\r\n" +
                $"Исправьте его в текстовом редакторе (рядом — резервная копия .BAK) или " +
                $"удалите — права на папках при этом не пропадут, список можно составить заново.");
            return null;
        }
    }

    // Восстановление прав серверов на папки из списка (при запуске, раз в минуту и перед пуском служб).
    private void RestoreServerAccess(bool notify)
    {
        // Runs from the timer and before service starts, so failures are only logged and never
        // shown.
        List<string> lines;
        try
        {
            var settings = ServerAccessSettings.Load(AccessSettingsPath);
            // With no folders listed there is nothing to restore and nothing is logged.
            if (settings.Folders.Count == 0) return;
            lines = ServerAccess.Restore(settings.Folders, _entries.ToList(),
                ServiceBaseMap.Normalize(AppContext.BaseDirectory), "Серверы ФБП",
                _entries.Select(ServiceControl.ProgramDirFor).ToList());
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException
                                       or Win32Exception or SystemException)
        {
            ManagerLog.Write("Восстановление прав серверов не выполнено: " + ex.Message);
            return;
        }
        // Every line returned by Restore is logged; they become a balloon only when notify is set.
        foreach (var line in lines)
            ManagerLog.Write(line);
        if (notify && lines.Count > 0)
            _trayIcon.ShowBalloonTip(8000, Text, string.Join("\r\n", lines), ToolTipIcon.Info);
    }

    private void EditServerAccess()
    {
        // A broken settings file stops the dialog from opening after LoadAccessSettings has shown
        // its message.
        var settings = LoadAccessSettings();
        if (settings == null) return;
        using var dialog = new ServerAccessForm(_entries, settings, AccessSettingsPath);
        dialog.ShowDialog(this);
        // Refreshes after the dialog, since access changes can affect service states.
        RefreshAll();
    }

    // После установки службы под ограниченной учётной записью — предложить выдать
    // серверам доступ к папкам базы.
    private void OfferAccessForBase(BaseEntry entry)
    {
        // Services under the system account need no folder rights, so nothing is offered.
        if (ServiceAccount.IsSystem(ServiceAccount.Get(entry.ServiceName))) return;
        var settings = LoadAccessSettings();
        if (settings == null) return;
        // Network folders cannot be granted from here; the user is warned and no change is made.
        if (ServerAccessPaths.IsNetwork(entry.DataDir) || ServerAccessPaths.IsNetwork(entry.BoxDir))
        {
            MessageBox.Show(this,
                "Каталог базы или каталог обмена — на другом компьютере (сетевая папка).\r\n" +
                "Права там менеджер выдать не может — см. руководство администратора, п. 9.3.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Only the data and exchange directories not yet covered by listed folders need attention;
        // with none left, nothing is asked.
        var dirs = new[] { entry.DataDir, entry.BoxDir }
            .Where(d => !ServerAccessPaths.IsCovered(d, settings.Folders))
            .ToList();
        if (dirs.Count == 0) return;

        // First takes suggestions built from all bases' directories that contain one of this
        // base's directories. Failing that, it suggests from this base's directories alone.
        var folders = ServerAccessPaths.Suggest(_entries.SelectMany(e => new[] { e.DataDir, e.BoxDir }), null)
            .Where(f => dirs.Any(d => ServerAccessPaths.IsUnder(d, f)))
            .ToList();
        if (folders.Count == 0)
            folders = ServerAccessPaths.Suggest(dirs, null);
        // No suggestion at all means the directory sits where rights cannot be granted, and the
        // user is told to move the base.
        if (folders.Count == 0)
        {
            MessageBox.Show(this,
                "Каталог базы " + entry.DataDir + " лежит в корне диска или в системной папке — " +
                "выдать туда права серверам нельзя. Перенесите базу в отдельную папку.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (MessageBox.Show(this,
                "Сервер работает под ограниченной учётной записью, а папки этой базы ещё не доступны серверам ФБП.\r\n\r\n" +
                "Выдать серверам доступ к папке:\r\n" + string.Join("\r\n", folders) +
                "\r\n\r\n(«Нет» — сервер не откроет базу, пока доступ не выдан; это можно сделать позже кнопкой «Доступ серверов к данным…».)",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        // Folders already listed under a new folder are dropped before it is added, then the list
        // is sorted, so it keeps no nested entries.
        foreach (var folder in folders)
        {
            settings.Folders.RemoveAll(f => ServerAccessPaths.IsUnder(f, folder));
            settings.Folders.Add(folder);
        }
        settings.Folders.Sort(StringComparer.OrdinalIgnoreCase);
        // A failed save is reported but does not stop the rights from being applied.
        try { settings.Save(AccessSettingsPath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "Не удалось сохранить список папок (" + AccessSettingsPath + "): " + ex.Message,
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        ServerAccess.ApplyResult result;
        Cursor = Cursors.WaitCursor;
        try
        {
            // Applies rights for this base's service only, with its exchange directory and program
            // folder.
            result = ServerAccess.Apply(folders, [entry.ServiceName],
                ServiceBaseMap.Normalize(AppContext.BaseDirectory), _ => false, "Серверы ФБП",
                [entry.BoxDir], [ServiceControl.ProgramDirFor(entry)]);
        }
        catch (Exception ex)
        {
            MessageForm.Show(this, "Доступ не выдан",
                $"Служба {entry.ServiceName} установлена, но выдать доступ к папкам не удалось:\r\n{ex.Message}\r\n\r\n" +
                "Повторите в окне «Доступ серверов к данным…».");
            return;
        }
        finally { Cursor = Cursors.Default; }
        // A partial grant shows each result line so the user can see what failed.
        if (result.Errors)
            MessageForm.Show(this, "Доступ выдан не полностью", string.Join("\r\n", result.Lines));
    }

    // Файл состояния сервера, скопированный вместе с базой, дал бы ложное «УПАЛ» —
    // предложить его удалить.
    private void OfferStatusCleanup(BaseEntry entry)
    {
        // The status file name in the base directory.
        string path = Path.Combine(entry.DataDir, "_STATUS_.MILEZO");
        bool exists = File.Exists(path);
        // True only when the file exists and at least one service is reported for this directory.
        bool serviceOnBase = exists && ServiceBaseMap.OtherServicesFor(entry.DataDir, "", null).Count > 0;
        var status = exists ? BaseStatus.Read(entry.DataDir) : new BaseStatus();
        // The decision is left to BaseRules, using whether the file exists, whether a service
        // points here, and whether the status is fresh.
        var action = BaseRules.CheckStatusFile(exists, serviceOnBase, status.IsFresh);
        // A fresh status with no service suggests a server running as a plain program, so only a
        // warning is shown and nothing is deleted.
        if (action == BaseRules.StatusAction.ServerRunningOutside)
        {
            MessageBox.Show(this,
                "В каталоге базы " + entry.DataDir + " файл состояния сервера свежий, а служба на эту базу\r\n" +
                "не установлена: похоже, на ней работает сервер, запущенный не как служба (консольный).\r\n" +
                "Остановите его, прежде чем устанавливать службу: вторая программа на ту же базу не запустится.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Every other decision except the offer to delete ends here silently.
        if (action != BaseRules.StatusAction.OfferDelete) return;

        string written = status.ServerTime?.ToString("dd.MM.yyyy HH:mm") ?? "неизвестно когда";
        if (MessageBox.Show(this,
                $"В каталоге базы лежит файл состояния сервера _STATUS_.MILEZO («{StateToRussian(status.State)}», записан {written}),\r\n" +
                "а служба на эту базу не установлена. Скорее всего, он скопирован вместе с базой —\r\n" +
                "тогда менеджер покажет «УПАЛ» у сервера, который здесь ещё не запускался.\r\n\r\n" +
                "Удалить этот файл? Сервер создаст новый при первом запуске.",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        try
        {
            // Deletion is logged; a locked or protected file is reported instead.
            File.Delete(path);
            ManagerLog.Write($"Удалён чужой {path} (база «{entry.Name}» добавлена без службы на этот каталог)");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "Не удалось удалить " + path + ": " + ex.Message,
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void UninstallService(BaseEntry entry)
    {
        // Confirmation comes first; Guard then refreshes the list afterwards.
        if (MessageBox.Show(this, "Остановить и удалить службу " + entry.ServiceName + "?",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        ServiceControl.Uninstall(entry.ServiceName);
    }

    private void ShowLicenseInfo()
    {
        // Shown as "not determined" when the machine code cannot be obtained.
        string machineCode = ServerLicense.MachineCode() ?? "не определён";
        // One line per server with its folder and licence state, or a hint to add servers when the
        // list is empty.
        string servers = _servers.Count == 0
            ? "серверов в списке нет (кнопка «Серверы…»)"
            : string.Join("\r\n", _servers.Select(s => $"«{s.Name}» ({s.Folder}): {ServerRegistry.LicenseText(s)}"));
        MessageForm.Show(this, "Лицензия ФБП:Сервера",
            "Файл лицензии: MilezoServer.lic — в папке каждого сервера\r\n\r\n" + servers +
            "\r\n\r\nКод компьютера: " + machineCode +
            "\r\n\r\nБез лицензии сервер работает в ознакомительном режиме и останавливается через 30 минут.\r\n" +
            "Чтобы получить лицензию, сообщите код компьютера поставщику.\r\n" +
            "Полученный файл установите кнопкой «Установить лицензию…» (во все папки серверов)\r\n" +
            "или в окне «Серверы…» (в папку одного сервера) и перезапустите серверы.");
    }

    private void InstallLicense()
    {
        // Without servers there is nowhere to copy the licence.
        if (_servers.Count == 0)
        {
            MessageBox.Show(this, "В списке нет ни одного сервера — добавьте его кнопкой «Серверы…».",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var dialog = new OpenFileDialog
        {
            Title = "Выберите файл лицензии",
            Filter = "Файлы лицензий (*.lic)|*.lic|Все файлы (*.*)|*.*",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Copies the file into every server folder; the flag shows whether any copy failed.
        var (lines, failed) = ServerRegistry.CopyLicense(dialog.FileName, _servers);
        MessageForm.Show(this, failed ? "Лицензия установлена не везде" : "Лицензия установлена",
            string.Join("\r\n", lines) + "\r\n\r\nПерезапустите серверы, чтобы лицензия вступила в силу.");
    }

    /// <summary>
    /// The guide is expected next to the manager's executable.
    /// </summary>
    internal static string HelpPath(string managerDir) => Path.Combine(managerDir, HelpFileName);

    private void ShowHelp()
    {
        string path = HelpPath(AppContext.BaseDirectory);
        // A missing guide is reported with its expected path instead of starting a process.
        if (!File.Exists(path))
        {
            MessageBox.Show(this,
                $"Руководство администратора не найдено:\r\n{path}\r\n\r\n" +
                $"Оно поставляется вместе с менеджером: положите файл {HelpFileName} в папку менеджера.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The path is quoted so folders with spaces reach explorer as one argument; explorer opens
        // the HTML file with its default handler.
        Process.Start("explorer.exe", "\"" + path + "\"");
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Handled at form level, so F1 works whatever control has focus, and the key is consumed.
        if (keyData == Keys.F1)
        {
            ShowHelp();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private void EditServers()
    {
        // A broken server file blocks the dialog entirely, since nothing could be saved.
        if (_serversBroken)
        {
            MessageBox.Show(this,
                "Список серверов повреждён (" + _serversPath + ") — исправьте файл вручную и перезапустите менеджер.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Passes callbacks to save both files, to reinstall or rename affected services, and to
        // ask whether a batch is running.
        using var dialog = new ServersForm(_servers, _entries,
            () => { SaveServers(); SaveRegistry(); },
            ReinstallServices, UpdateServicesDisplay, () => _batchRunning);
        dialog.ShowDialog(this);
        // Refreshes because assigned servers or display names may have changed.
        RefreshAll();
    }

    // Службы баз, чей сервер сменил исполняемый файл, — переустановить (с подтверждением).
    private void ReinstallServices(List<BaseEntry> bases)
    {
        // Only bases with an installed service are offered; with none, nothing is asked.
        var installed = bases.Where(e => ServiceControl.IsInstalled(e.ServiceName)).ToList();
        if (installed.Count == 0) return;
        if (MessageBox.Show(this,
                "Службы этих баз установлены с прежним исполняемым файлом сервера:\r\n" +
                string.Join("\r\n", installed.Select(e => $"  {e.Name} ({e.ServiceName})")) +
                "\r\n\r\nПереустановить их сейчас? Работающие серверы будут остановлены и не запустятся сами.\r\n" +
                "(«Нет» — службы продолжат работать со старым exe до переустановки: «Изменить базу…» → OK)",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        // A failure to check the group is only logged; the reinstall goes ahead.
        try { ServerAccess.EnsureGroup("Серверы ФБП"); }
        catch (Exception ex) when (ex is Win32Exception or SystemException)
        {
            ManagerLog.Write("Группа «Серверы ФБП» не проверена: " + ex.Message);
        }
        // A reinstall always ends with the summary window, even for a single base.
        RunServiceBatch(ServiceOp.Reinstall, installed, all: false);
    }

    private void SaveServers()
    {
        // Skipped while the server file could not be read, as the existing comment says, without
        // any message.
        if (_serversBroken) return; // не затираем файл, который не удалось прочитать
        try { ServerRegistry.Save(_serversPath, _servers); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "Не удалось сохранить список серверов (" + _serversPath + "): " + ex.Message,
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void SaveRegistry()
    {
        // After a load failure, saving first reloads the file. If it is now valid, its bases are
        // put before the in-memory list (which started empty, so it holds only this session's
        // bases) and the whole list is written. If it is still broken, writing requires an
        // explicit Yes (default No).
        if (_registryBroken)
        {
            // файл мог быть исправлен вручную без перезапуска менеджера — проверяем, прежде
            // чем признать предупреждение устаревшим
            var retry = BaseRegistry.Load(_registryPath);
            // A now-valid file lifts the block; its bases are merged and shown at once before the
            // write below.
            if (retry.Error == null)
            {
                _registryBroken = false;
                _entries.InsertRange(0, retry.Entries);
                RefreshAll();
            }
            else if (MessageBox.Show(this,
                    $"Файл реестра баз всё ещё повреждён ({_registryPath}):\n{retry.Error}\n\n" +
                    $"Сохранение заменит его текущим списком (повреждённая версия останется\n" +
                    $"в резервной копии .BAK). Сохранить поверх повреждённого файла?",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2)
                != DialogResult.Yes)
                return;
            else _registryBroken = false;
        }
        // Write errors are shown and not thrown, so callers continue as though the save had run.
        try { BaseRegistry.Save(_registryPath, _entries); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "Не удалось сохранить реестр баз (" + _registryPath + "): " + ex.Message,
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // Обновление отображаемых имён установленных служб (без переустановки).
    private void UpdateServicesDisplay(List<BaseEntry> bases)
    {
        foreach (var entry in bases)
        {
            // Uninstalled services are skipped, and a failed rename is only logged, so one bad
            // service does not stop the rest.
            if (!ServiceControl.IsInstalled(entry.ServiceName)) continue;
            try { ServiceControl.UpdateDisplay(entry); }
            catch (InvalidOperationException ex)
            {
                ManagerLog.Write($"Имя службы {entry.ServiceName} не обновлено: {ex.Message}");
            }
        }
    }

    private void Guard(Action<BaseEntry> action)
    {
        // Needs exactly one selection; the message tells "one row only" apart from "nothing
        // selected".
        var entry = Selected;
        if (entry == null)
        {
            MessageBox.Show(this, _list.SelectedItems.Count > 1
                    ? "Это действие — для одной базы: выберите в списке одну строку."
                    : "Выберите базу в списке.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Одно имя службы у нескольких баз: действие попало бы не в ту базу.
        if (_entries.Count(e => string.Equals(e.ServiceName, entry.ServiceName, StringComparison.OrdinalIgnoreCase)) > 1)
        {
            // A name shared with another base would let the action reach the wrong base's service,
            // so it is refused.
            MessageBox.Show(this,
                "Имя службы «" + entry.ServiceName + "» используется несколькими базами в списке —\n" +
                "такие строки показывали бы и останавливали один и тот же сервер.\n" +
                "Уберите лишние базы из списка или добавьте их заново с разными суффиксами имени службы.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        try
        {
            // Exceptions from the action are shown in full with their stack trace, and the cursor
            // is reset in finally.
            Cursor = Cursors.WaitCursor;
            action(entry);
        }
        catch (Exception ex)
        {
            MessageForm.Show(this, "Ошибка", ex.ToString());
        }
        finally { Cursor = Cursors.Default; }
        // The list refreshes after the action whether it succeeded or failed.
        RefreshAll();
    }

    // Путь exe по имени службы — из сведений Windows о службах; если их не прочитать,
    // перенос идёт только по записям баз.
    private static Func<string, string?> ServiceExeLookup()
    {
        // Service images are read once, and the returned lookup uses that snapshot.
        Dictionary<string, (string? serverExe, string? dataDir)> images;
        try { images = ServiceBaseMap.ReadImages(); }
        catch (Exception ex) when (ex is System.Security.SecurityException
                                       or UnauthorizedAccessException or IOException)
        {
            ManagerLog.Write("Пути запуска служб не прочитаны, перенос — по записям баз: " + ex.Message);
            // If the images cannot be read, the lookup always returns null, so Reconcile relies on
            // the base entries alone.
            return _ => null;
        }
        // An unknown service name also returns null.
        return name => images.TryGetValue(name, out var image) ? image.serverExe : null;
    }
}
