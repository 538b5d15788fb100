/*
 * Appends timestamped lines to thirai.log in the settings folder, one writer at a time. Once the
 * file passes 1,000,000 bytes it becomes thirai.old.log, replacing any earlier one, so at most two
 * files exist. Every failure is swallowed.
 */
using System.IO;

namespace Thirai.Services;

///A small rolling text log for diagnosing an installed machine.
public static class Log
{
    static readonly object Gate = new();
    static string FilePath => Path.Combine(SettingsStore.Folder, "thirai.log");

    public static void Info(string message) => Write("INFO ", message);
    public static void Error(string message, Exception? ex = null) =>
        Write("ERROR", ex is null ? message : $"{message}: {ex}");

    static void Write(string level, string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(SettingsStore.Folder);
                var info = new FileInfo(FilePath);
                // The size check runs before appending, so the current file can exceed the limit
                // by one message.
                if (info.Exists && info.Length > 1_000_000)
                    File.Move(FilePath, Path.Combine(SettingsStore.Folder, "thirai.old.log"), overwrite: true);
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {message}{Environment.NewLine}");
            }
        }
        catch { /*Logging must never be the thing that breaks grandma's television*/ }
    }
}
