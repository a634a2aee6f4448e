/*
 * Starts the desktop app on its main form and appends timestamped start, exit and exception lines
 * to startup.log beside the executable.
 */
namespace DNFLoadout;

internal static class Program
{
    private static readonly string LogPath = Path.Combine(AppContext.BaseDirectory, "startup.log");

    private static void Log(string text)
    {
        try
        {
            File.AppendAllText(LogPath, $"{DateTime.Now:O} {text}\r\n");
        }
        catch
        {
            // logging must never break startup
        }
    }

    [STAThread]
    private static void Main()
    {
        // These handlers are hooked before any setup runs, so exceptions raised while
        // initializing, or on UI and other threads, are also logged.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log("UNHANDLED " + e.ExceptionObject);
        Application.ThreadException += (_, e) => Log("THREAD " + e.Exception);

        Log("start");
        try
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new MainForm());
            Log("exit");
        }
        catch (Exception ex)
        {
            Log("FATAL " + ex);
            throw;
        }
    }
}
