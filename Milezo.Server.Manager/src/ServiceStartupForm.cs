/*
 * Shows a modal dialog with two check boxes for how a base's service starts: with Windows, and
 * restart after a failure. The constructor fills both boxes and both public properties from its
 * arguments. Only a click on OK copies the boxes back into the properties, whether by mouse or by
 * Enter through AcceptButton. After Cancel or closing the window, the properties still hold the
 * values passed in. The grey note only explains the choices, and nothing in this form applies them
 * to the service.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Milezo.Server.Manager;

// Параметры запуска службы базы.
internal sealed class ServiceStartupForm : Form
{
    /// <summary>
    /// The caller reads these after the dialog closes. They change only in the OK click handler
    /// below.
    /// </summary>
    public bool StartWithWindows { get; private set; }
    public bool RestartOnFailure { get; private set; }

    private readonly CheckBox _startWithWindows = new();
    private readonly CheckBox _restartOnFailure = new();

    public ServiceStartupForm(BaseEntry entry, bool startWithWindows, bool restartOnFailure)
    {
        Text = $"Запуск службы: {entry.Name} ({entry.ServiceName})";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(640, 300);

        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(12)
        };
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // The first two rows size to their check boxes and the last row takes the rest of the
        // height, so the multi-line note fills the space above the buttons.
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        _startWithWindows.Text = "Запускать сервер при загрузке Windows";
        _startWithWindows.AutoSize = true;
        _startWithWindows.Checked = startWithWindows;
        panel.Controls.Add(_startWithWindows, 0, 0);

        _restartOnFailure.Text = "Перезапускать сервер при сбое (не более двух попыток: через 5 с и через 1 мин)";
        _restartOnFailure.AutoSize = true;
        _restartOnFailure.Checked = restartOnFailure;
        _restartOnFailure.Margin = new Padding(3, 8, 3, 3);
        panel.Controls.Add(_restartOnFailure, 0, 1);

        var note = new Label
        {
            Text =
                "Выключено (по умолчанию) — сервер запускает администратор кнопкой «Запустить сервер»;\r\n" +
                "после перезагрузки или отключения питания база остаётся остановленной.\r\n" +
                "Включено — Windows запускает сервер при каждой загрузке, даже если никто не вошёл в систему.\r\n" +
                "Гибернация работает при любом выборе: спящий сервер будит менеджер.\r\n\r\n" +
                "Перезапуск при сбое выключен (по умолчанию) — упавший сервер остаётся остановленным,\r\n" +
                "менеджер показывает «УПАЛ»: разберитесь в причине (журнал базы), затем запустите сами.\r\n" +
                "Падение сервера — авария для базы данных; запускать снова, не разобравшись, опасно.",
            Dock = DockStyle.Fill,
            ForeColor = Color.Gray,
            Margin = new Padding(0, 10, 0, 0)
        };
        panel.Controls.Add(note, 0, 2);

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Height = 46,
            Padding = new Padding(0, 6, 10, 0)
        };
        // Each button's DialogResult closes the form when clicked. With RightToLeft flow the first
        // button added, OK, sits at the right edge and Отмена sits to its left.
        var okButton = new Button { Text = "OK", DialogResult = DialogResult.OK, Width = 120, Height = 30 };
        var cancelButton = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel, Width = 120, Height = 30 };
        buttons.Controls.Add(okButton);
        buttons.Controls.Add(cancelButton);

        Controls.Add(panel);
        Controls.Add(buttons);
        AcceptButton = okButton;
        CancelButton = cancelButton;

        // Set here so that Cancel returns the original values instead of the property defaults of
        // false.
        StartWithWindows = startWithWindows;
        RestartOnFailure = restartOnFailure;
        okButton.Click += (_, _) =>
        {
            StartWithWindows = _startWithWindows.Checked;
            RestartOnFailure = _restartOnFailure.Checked;
        };
    }
}
