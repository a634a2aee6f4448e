/*
 * Presses real keys through xdotool, with Ctrl+F1 held for 600 ms, and checks that only the
 * Ctrl+F1 scheme fires, exactly once. The plain F1 scheme, which shares the key, must not fire.
 */
using System.Diagnostics;
using Xunit;

namespace DNFLoadout.Tests;

public class HotkeyTests
{
    static void Xdotool(string args) => Process.Start("xdotool", args)!.WaitForExit();

    [Fact]
    public void HeldCtrlF1FiresItsSchemeOnceAndNotPlainF1()
    {
        Ui.Run(() =>
        {
            var config = new Config();
            var ctrlF1 = new Scheme { Name = "ctrl", Modifiers = 2, KeyCode = (int)Keys.F1 };
            config.CurrentPage.Schemes.AddRange(new[] { ctrlF1, new Scheme { Name = "plain", KeyCode = (int)Keys.F1 } });
            using var hotkeys = new HotkeyManager(config);
            var fired = new List<Scheme>();
            hotkeys.Triggered += fired.Add;
            Xdotool("keydown ctrl keydown F1");
            try
            {
                // WaitFor pumps messages while the keys stay down, so the hotkey timer keeps
                // running; the finally releases the keys even on failure, so later tests see no
                // stuck Ctrl.
                var end = DateTime.UtcNow.AddMilliseconds(600);
                Ui.WaitFor(() => DateTime.UtcNow > end);
            }
            finally
            {
                Xdotool("keyup F1 keyup ctrl");
            }
            Assert.Equal(new[] { ctrlF1 }, fired);
        });
    }
}
