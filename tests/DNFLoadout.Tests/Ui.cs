using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;
using DNFLoadout;
using Xunit;

// Every UI test shares config.json beside the exe and one X display.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DNFLoadout.Tests;

/// <summary>
/// Drives WinForms code on one STA thread for the whole run (Mono's WinForms posts async
/// continuations to the first thread that made a WindowsFormsSynchronizationContext), pumping
/// messages so async handlers resume there, and answers the modal dialogs that the code opens.
/// </summary>
static class Ui
{
    static readonly BlockingCollection<Action> Work = new();

    static Ui()
    {
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (var work in Work.GetConsumingEnumerable()) work();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public static void Run(Action body)
    {
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            try { body(); } catch (Exception e) { error = e; }
            done.Set();
        });
        done.Wait();
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    /// <summary>Writes config.json beside the exe, then shows a MainForm that loads it.</summary>
    public static void WithForm(string configJson, Action<MainForm> body) => Run(() =>
    {
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "config.json"), configJson);
        using var form = new MainForm();
        form.Show();
        try { body(form); }
        // The program ends with its form; here the form's hotkey timer must stop with it.
        finally { Field<HotkeyManager>(form, "_hotkeys").Dispose(); }
    });

    public static void WaitFor(Func<bool> done, int milliseconds = 10000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    /// <summary>Answers each modal dialog opened from now on with the next answer.</summary>
    public static void Answer(params Action<Form>[] answers)
    {
        var queue = new Queue<Action<Form>>(answers);
        var answered = new HashSet<Form>();
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            var dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible && !answered.Contains(f));
            if (dialog == null) return;
            answered.Add(dialog);
            queue.Dequeue()(dialog);
            if (queue.Count == 0) timer.Dispose();
        };
        timer.Start();
    }

    public static Action<Form> Type(string text) => dialog =>
    {
        Find<TextBox>(dialog).Single().Text = text;
        dialog.DialogResult = DialogResult.OK;
    };

    /// <summary>Raises KeyDown on the dialog's box for each key combination, then presses OK.</summary>
    public static Action<Form> Press(params Keys[] keys) => dialog =>
    {
        var box = Find<TextBox>(dialog).Single();
        var onKeyDown = typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)!;
        foreach (var key in keys) onKeyDown.Invoke(box, new object[] { new KeyEventArgs(key) });
        dialog.DialogResult = DialogResult.OK;
    };

    public static readonly Action<Form> Yes = dialog => dialog.DialogResult = DialogResult.Yes;

    public static void Click(Form form, string text) => Find<Button>(form).Single(b => b.Text == text).PerformClick();

    public static T Field<T>(MainForm form, string name) =>
        (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form);

    public static string Status(MainForm form) => Field<Label>(form, "_status").Text;

    public static string[] Items(MainForm form) => Field<ListBox>(form, "_schemes").Items.Cast<string>().ToArray();

    static IEnumerable<T> Find<T>(Control parent) => parent.Controls.Cast<Control>()
        .SelectMany(c => (c is T t ? new[] { t } : Array.Empty<T>()).Concat(Find<T>(c)));
}
