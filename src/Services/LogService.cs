/*
 * Appends timestamped lines to one log file a day under AppPaths.LogsFolder. Lines below the
 * minimum level are dropped. Writes from several threads are serialized, and a failed write is
 * ignored so logging never breaks the work being logged.
 */
using System.IO;

namespace AudioFinish.Services;

public sealed class LogService
{
    /// <summary>The level names the settings window offers, from the most to the least severe.</summary>
    private static readonly string[] Levels = ["Error", "Information", "Debug"];
    private static readonly object WriteGate = new();

    /// <summary>An unknown name counts as Information.</summary>
    public string MinimumLevel { get; set; } = "Information";

    public void Info(string message) => Write("Information", message);

    public void Error(string message, Exception? exception = null) =>
        Write("Error", exception is null ? message : message + Environment.NewLine + exception);

    private void Write(string level, string message)
    {
        if (Rank(level) > Rank(MinimumLevel)) return;
        try
        {
            lock (WriteGate)
            {
                Directory.CreateDirectory(AppPaths.LogsFolder);
                File.AppendAllText(
                    Path.Combine(AppPaths.LogsFolder, $"AudioFinish-{DateTime.Now:yyyyMMdd}.log"),
                    $"{DateTimeOffset.Now:O} [{level}] {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // A full disk or a locked file must not stop the work being logged.
        }
    }

    private static int Rank(string? level)
    {
        var index = Array.FindIndex(Levels, x => x.Equals(level, StringComparison.OrdinalIgnoreCase));
        return index >= 0 ? index : 1;
    }
}
