using System.IO;
using FileServer.Core.Configuration;

namespace FileServer.App;

/// <summary>
/// Timestamped notes on start-up and on failures, appended to startup.log beside settings.json so
/// they can be read when the window never appears. Writing never throws, since it reports failures.
/// </summary>
public static class StartupLog
{
    private static readonly object Gate = new();

    public static string FilePath { get; } = Path.Combine(SettingsStore.DataDirectory, "startup.log");

    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(SettingsStore.DataDirectory);
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {message}{Environment.NewLine}");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Nowhere is left to report a log that cannot be written.
        }
    }

    /// <summary>The full exception, stack trace included, under the operation that failed.</summary>
    public static void WriteException(string context, Exception exception) =>
        Write($"Failure in {context}: {exception}");
}
