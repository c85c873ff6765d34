// Stand-in for the maker's own Lib.Log library: appends each line to Logs/<logType> beside the program.
namespace Lib.Log;

public static class Logger
{
    private static readonly object _lock = new();

    public static void Info(string logType, string message)
    {
        Write(logType, "INFO", message);
    }

    public static void Error(string logType, string message, Exception ex = null)
    {
        Write(logType, "ERROR", ex == null ? message : message + Environment.NewLine + ex);
    }

    private static void Write(string logType, string level, string message)
    {
        var folder = Path.Combine(AppContext.BaseDirectory, "Logs");
        lock (_lock)
        {
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, logType), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
        }
    }
}
