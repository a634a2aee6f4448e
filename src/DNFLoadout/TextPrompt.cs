/*
 * Modal single-line input dialog: Enter accepts through AcceptButton and Escape cancels through
 * CancelButton, and callers read Value only after an OK result.
 */
namespace DNFLoadout;

sealed class TextPrompt : Form
{
    readonly TextBox _text = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Trimmed, so whitespace-only input reads as empty, which every caller in MainForm treats as a
    /// cancel.
    /// </summary>
    public string Value => _text.Text.Trim();

    public TextPrompt(string title, string label, string initial = "")
    {
        Text = title; Width = 360; Height = 150; StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;

        // Three fixed-height rows: label, text box, then the button strip.
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(10), RowCount = 3 };
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        panel.Controls.Add(new Label { Text = label + "（按回车确认）", Dock = DockStyle.Fill }, 0, 0);
        // The initial value prefills the box, e.g. the suggested name when adding or the current
        // name when renaming.
        _text.Text = initial; panel.Controls.Add(_text, 0, 1);
        var ok = new Button { Text = "确定", DialogResult = DialogResult.OK, Dock = DockStyle.Right, Width = 90 };
        var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Dock = DockStyle.Right, Width = 90 };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        buttons.Controls.Add(ok); buttons.Controls.Add(cancel);
        panel.Controls.Add(buttons, 0, 2);

        Controls.Add(panel);
        AcceptButton = ok; CancelButton = cancel;
    }
}
