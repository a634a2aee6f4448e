/*
 * Watches the keyboard system-wide by polling key states on a WinForms timer and raises Triggered
 * with a scheme when its combination becomes pressed. Only schemes on the config's current page
 * are checked, so switching pages switches which hotkeys respond. Capture turns WinForms key data
 * into the same modifier mask and key code that Poll compares against.
 */
using System.Runtime.InteropServices;

namespace DNFLoadout;

sealed class HotkeyManager : IDisposable
{
    /// <summary>
    /// Bit values stored in Scheme.Modifiers; Capture writes them and Poll reads them.
    /// </summary>
    internal const int AltBit = 1, CtrlBit = 2, ShiftBit = 4;
    Config _config;
    readonly System.Windows.Forms.Timer _timer;
    readonly HashSet<int> _down = new();           // vkCode|modifiers of keys currently held (trigger once per press)

    [DllImport("user32.dll")]
    static extern short GetAsyncKeyState(int vKey);

    public event Action<Scheme>? Triggered;

    public HotkeyManager(Config config)
    {
        _config = config;
        _timer = new System.Windows.Forms.Timer { Interval = 50 };  // poll ~20Hz; switching is user-driven
        _timer.Tick += (_, _) => Poll();
        _timer.Start();
    }

    public void UpdateConfig(Config config) => _config = config;

    /// <summary>
    /// The high bit of GetAsyncKeyState is set while the key is physically down, whichever window
    /// has focus.
    /// </summary>
    static bool Down(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;
    static bool ModCtrl => Down((int)System.Windows.Forms.Keys.ControlKey);
    static bool ModAlt => Down((int)System.Windows.Forms.Keys.Menu);
    static bool ModShift => Down((int)System.Windows.Forms.Keys.ShiftKey);

    void Poll()
    {
        foreach (var s in _config.CurrentPage.Schemes)
        {
            if (s.KeyCode == 0) continue;
            var wantCtrl = (s.Modifiers & CtrlBit) != 0;
            var wantAlt = (s.Modifiers & AltBit) != 0;
            var wantShift = (s.Modifiers & ShiftBit) != 0;
            // Modifiers must match exactly: a Ctrl+F1 scheme does not fire while Ctrl+Shift+F1 is
            // held.
            var modOk = wantCtrl == ModCtrl && wantAlt == ModAlt && wantShift == ModShift;
            var keyDown = Down(s.KeyCode);
            // Packs key and mask into one id, e.g. Ctrl+F1 is 112 | (2 << 16) = 131184; schemes
            // with the same combination share this id, so only the first one in list order fires.
            var held = s.KeyCode | (s.Modifiers << 16);
            if (keyDown && modOk && !_down.Contains(held))
            {
                _down.Add(held);
                Triggered?.Invoke(s);
            }
            else if (!keyDown || !modOk)
            {
                // Forgetting the id once the key or modifiers no longer match re-arms the scheme
                // for the next press.
                _down.Remove(held);
            }
        }
    }

    /// <summary>Convert form key data to (modifiers bit mask, virtual key code). A modifier key pressed on its own yields key code 0.</summary>
    public static (int Modifiers, int KeyCode) Capture(System.Windows.Forms.Keys keyData)
    {
        var mod = 0;
        if ((keyData & System.Windows.Forms.Keys.Control) != 0) mod |= CtrlBit;
        if ((keyData & System.Windows.Forms.Keys.Alt) != 0) mod |= AltBit;
        if ((keyData & System.Windows.Forms.Keys.Shift) != 0) mod |= ShiftBit;
        var code = (int)(keyData & System.Windows.Forms.Keys.KeyCode);
        if (code is (int)System.Windows.Forms.Keys.ControlKey or (int)System.Windows.Forms.Keys.ShiftKey
            or (int)System.Windows.Forms.Keys.Menu or (int)System.Windows.Forms.Keys.LControlKey
            or (int)System.Windows.Forms.Keys.RControlKey or (int)System.Windows.Forms.Keys.LShiftKey
            or (int)System.Windows.Forms.Keys.RShiftKey or (int)System.Windows.Forms.Keys.LMenu
            or (int)System.Windows.Forms.Keys.RMenu)
            return (mod, 0); // modifiers alone aren't a hotkey
        return (mod, code);
    }

    public void Dispose() { _timer.Stop(); _timer.Dispose(); }
}
