/*
 * Modal dialog that records one key combination: key presses in a read-only box go through
 * HotkeyManager.Capture, and the caller reads Modifiers and KeyCode after an OK result. Until a
 * full combination is pressed, the values passed in are returned unchanged.
 */
namespace DNFLoadout;

sealed class HotkeyDialog : Form
{
    readonly TextBox _display;
    int _modifiers, _keyCode;
    public int Modifiers => _modifiers;
    public int KeyCode => _keyCode;

    public HotkeyDialog(int modifiers, int keyCode)
    {
        _display = new TextBox { ReadOnly = true, Dock = DockStyle.Top, Height = 28 };
        Text = "设置快捷键"; Width = 360; Height = 190; StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
        _modifiers = modifiers; _keyCode = keyCode;
        _display.Text = Scheme.HotkeyTextOf(_modifiers, _keyCode);
        _display.KeyDown += (_, e) =>
        {
            var (mod, code) = HotkeyManager.Capture(e.KeyData);
            // A modifier pressed alone yields code 0, so the previous combination and its text
            // stay as they were.
            if (code == 0) return;
            _modifiers = mod; _keyCode = code;
            _display.Text = Scheme.HotkeyTextOf(_modifiers, _keyCode);
            // Keeps the press from reaching the box as typed input.
            e.SuppressKeyPress = true;
        };

        var hint = new Label { Text = "点击下面的输入框，然后按下想要的组合键。\n支持 F1~F12、字母、数字，可组合 Ctrl/Alt/Shift。", Dock = DockStyle.Fill, Padding = new Padding(8) };
        var ok = new Button { Text = "确定", DialogResult = DialogResult.OK, Dock = DockStyle.Right, Width = 90 };
        var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Dock = DockStyle.Right, Width = 90 };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft };
        buttons.Controls.Add(ok); buttons.Controls.Add(cancel);

        Controls.Add(hint); Controls.Add(_display); Controls.Add(buttons);
        AcceptButton = ok; CancelButton = cancel;
    }
}
