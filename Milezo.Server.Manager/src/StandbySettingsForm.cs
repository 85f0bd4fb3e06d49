/*
 * Edits a base's standby setting: a check box that allows stopping the server when idle, and a
 * minute count for the idle timeout. The form is filled from entry.Standby. The OK click turns the
 * controls into Options: a new StandbyOptions when the box is checked, or null when it is not.
 * Options also stays null if the dialog is cancelled, so a caller has to use the dialog result to
 * tell Cancel apart from turning standby off.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Milezo.Server.Manager;

// Настройки гибернации базы: разрешить остановку по простою и таймаут.
internal sealed class StandbySettingsForm : Form
{
    public StandbyOptions? Options { get; private set; }

    private readonly CheckBox _enabled = new();
    private readonly NumericUpDown _minutes = new();

    public StandbySettingsForm(BaseEntry entry)
    {
        Text = "Гибернация базы: " + entry.Name;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(590, 190);

        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(12)
        };
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        _enabled.Text = "Разрешить гибернацию: сервер останавливается без запросов";
        _enabled.AutoSize = true;
        // The minute box is usable only while standby is allowed. This handler is attached before
        // the preset below, so checking the box there also enables the minutes.
        _enabled.CheckedChanged += (_, _) => _minutes.Enabled = _enabled.Checked;
        panel.Controls.Add(_enabled, 0, 0);

        // The range is 1 to 1440 minutes, a full day. The value 30 is what shows when the base has
        // no enabled standby.
        _minutes.Minimum = 1;
        _minutes.Maximum = 1440;
        _minutes.Value = 30;
        _minutes.Width = 60;
        _minutes.Enabled = false;
        var row = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = true,
            Margin = new Padding(24, 6, 0, 0),
            Padding = new Padding(0)
        };
        var minutesLabel = new Label { Text = "Останавливать через", AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
        var afterLabel = new Label { Text = "мин без запросов", AutoSize = true, Padding = new Padding(6, 6, 0, 0) };
        row.Controls.Add(minutesLabel);
        row.Controls.Add(_minutes);
        row.Controls.Add(afterLabel);
        panel.Controls.Add(row, 0, 1);

        var note = new Label
        {
            Text =
                "Спящий сервер не занимает оперативную память. Менеджер следит за каталогом\r\n" +
                "обмена и запускает сервер при поступлении запроса; будящий запрос сохраняется\r\n" +
                "и выполняется после подъёма. Менеджер должен быть запущен (достаточно трея).",
            Dock = DockStyle.Fill,
            ForeColor = Color.Gray
        };
        panel.Controls.Add(note, 0, 2);

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Height = 46,
            Padding = new Padding(0, 6, 10, 0)
        };
        var okButton = new Button { Text = "OK", DialogResult = DialogResult.OK, Width = 120, Height = 30 };
        var cancelButton = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel, Width = 120, Height = 30 };
        buttons.Controls.Add(okButton);
        buttons.Controls.Add(cancelButton);

        Controls.Add(panel);
        Controls.Add(buttons);
        AcceptButton = okButton;
        CancelButton = cancelButton;

        var standby = entry.Standby;
        if (standby is { Enabled: true })
        {
            _enabled.Checked = true;
            // Clamped because NumericUpDown throws when Value is set outside Minimum..Maximum. For
            // example, a stored 0 shows as 1 and a stored 2000 shows as 1440.
            _minutes.Value = Math.Clamp(standby.IdleTimeoutMin, (int)_minutes.Minimum, (int)_minutes.Maximum);
        }

        okButton.Click += (_, _) =>
        {
            // A disabled standby comes back as null, not as options with Enabled false, and the
            // minutes are dropped in that case.
            Options = _enabled.Checked
                ? new StandbyOptions { Enabled = true, IdleTimeoutMin = (int)_minutes.Value }
                : null;
        };
    }
}
