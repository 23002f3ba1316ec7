/*
 * Appends timestamped, level-tagged lines to a log file in the user's application data folder,
 * with one lock so only one writer runs at a time. Before each append, the current file size plus
 * the new entry's UTF-8 byte count is checked against a 1 MiB cap. When the cap would be passed,
 * the file is moved to a single previous-log slot, replacing any older one. Any failure while
 * logging is swallowed, so logging never throws to callers.
 */
using System.Diagnostics;
using System.IO;
using System.Text;

namespace zensaRix.Services;

public static class AppLog
{
    private const long MaxLogBytes = 1_048_576;
    private static readonly Lock Gate = new();
    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "zensaRix",
        "zensaRix.log");
    private static readonly string PreviousLogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "zensaRix",
        "zensaRix.previous.log");

    public static void Info(string message) => Write("INFO", message);

    public static void Error(Exception exception, string message) =>
        Write("ERROR", $"{message}{Environment.NewLine}{exception}");

    /// <summary>
    /// The Conditional attribute removes calls to this method from callers compiled without DEBUG,
    /// along with the evaluation of their arguments.
    /// </summary>
    [Conditional("DEBUG")]
    public static void Debug(string message) => Write("DEBUG", message);

    /// <summary>
    /// Exposes the rotation rule so tests can check thresholds without touching the file system.
    /// </summary>
    internal static bool ShouldRotateForTesting(long currentBytes, int entryBytes) =>
        ShouldRotate(currentBytes, entryBytes);

    private static void Write(string level, string message)
    {
        try
        {
            lock (Gate)
            {
                var entry = $"{DateTimeOffset.Now:u} [{level}] {message}{Environment.NewLine}";
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                // Rotation runs before the append, so the new entry starts the fresh file rather
                // than pushing the old file past the cap.
                RotateIfNeeded(Encoding.UTF8.GetByteCount(entry));
                File.AppendAllText(LogPath, entry);
            }
        }
        catch
        {
        }
    }

    private static void RotateIfNeeded(int entryBytes)
    {
        if (!File.Exists(LogPath))
        {
            return;
        }

        var currentBytes = new FileInfo(LogPath).Length;
        if (!ShouldRotate(currentBytes, entryBytes))
        {
            return;
        }

        // File.Move throws if the destination exists, so the older previous log is deleted first;
        // only one generation is kept.
        if (File.Exists(PreviousLogPath))
        {
            File.Delete(PreviousLogPath);
        }

        File.Move(LogPath, PreviousLogPath);
    }

    /// <summary>
    /// An empty file never rotates, so a single entry larger than the cap is still written.
    /// Example: 1,048,500 bytes plus a 100-byte entry gives 1,048,600, which is more than
    /// 1,048,576, so the file rotates.
    /// </summary>
    private static bool ShouldRotate(long currentBytes, int entryBytes) =>
        currentBytes > 0 && currentBytes + entryBytes > MaxLogBytes;
}
