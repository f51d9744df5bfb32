using System.Threading.Tasks;

namespace CalviNix.App;

/// <summary>Appends unhandled and reported exceptions to crash.log in the data folder.</summary>
public static class CrashLog
{
    private static readonly object Gate = new();

    public static string FilePath => Path.Combine(AppServices.DefaultDataDir, "crash.log");

    /// <summary>Logs every unhandled exception of the process and every unobserved task exception.</summary>
    public static void Install()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) Write("Unhandled", ex);
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Write("UnobservedTask", e.Exception);
            e.SetObserved();
        };
    }

    /// <summary>Never throws: a log that cannot be written is skipped.</summary>
    public static void Write(string context, Exception ex)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath, $"{DateTimeOffset.Now:O} [{context}] {ex}{Environment.NewLine}");
            }
        }
        catch (Exception)
        {
            // Nowhere left to report to.
        }
    }
}
