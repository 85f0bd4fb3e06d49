namespace Milezo.Server.Manager;

/// <summary>
/// Окно сообщения для длинных текстов (итоги действий, ошибки): текст можно прокрутить,
/// выделить и скопировать, в отличие от MessageBox.
/// </summary>
internal sealed class MessageForm : Form
{
    private MessageForm(string title, string text)
    {
        Text = title;
        ClientSize = new Size(640, 360);
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;

        var box = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, WordWrap = true,
            ScrollBars = ScrollBars.Vertical, BackColor = SystemColors.Window,
            Text = text,
        };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Width = 120, Height = 30 };
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 44,
            Padding = new Padding(0, 6, 10, 0),
        };
        buttons.Controls.Add(ok);
        Controls.Add(box);
        Controls.Add(buttons);
        AcceptButton = ok;
        CancelButton = ok;
        // Курсор в начале текста, без выделения всего содержимого.
        Shown += (_, _) => { box.SelectionStart = 0; box.SelectionLength = 0; ok.Focus(); };
    }

    /// <summary>Показывает сообщение модально поверх <paramref name="owner"/>.</summary>
    public static void Show(IWin32Window owner, string title, string text)
    {
        using var form = new MessageForm(title, text);
        form.ShowDialog(owner);
    }
}
