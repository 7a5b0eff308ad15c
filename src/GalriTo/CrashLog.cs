/*
 * Appends timestamped messages, each optionally followed by an exception's text, to a crash.log
 * file under the user's local application data folder, creating the folder on demand.
 */
using System.IO;

namespace GalriTo;

internal static class CrashLog
{
    public static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ElreVex",
        "crash.log");

    public static void Write(string message, Exception? ex = null)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // The "o" round-trip format gives a sortable local timestamp, and a blank line
            // separates entries.
            var line = $"[{DateTime.Now:o}] {message}{(ex is null ? "" : Environment.NewLine + ex)}{Environment.NewLine}{Environment.NewLine}";
            File.AppendAllText(FilePath, line);
        }
        catch
        {
        }
    }
}
