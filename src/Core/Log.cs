using System.Text;

namespace MIDICoda.Core;

/// <summary>
/// A plain-text log that can actually be shared later. Failures in MIDI networking are opaque
/// from the UI, and the useful ones (which service, which code, which first step went wrong)
/// only come out in a log someone can attach to a question.
///
/// Written through a process-wide gate with a shared-read file handle, because some calls come
/// from background continuations and another process may be writing the same file.
/// Logging must never be able to throw into the caller.
/// </summary>
public static class Log
{
    private static readonly object Gate = new();

    public static string FilePath => System.IO.Path.Combine(Config.Folder, "midicoda.log");

    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                // Done on every write, so a removed folder is recreated.
                System.IO.Directory.CreateDirectory(Config.Folder);
                // Keep it small. A runaway log in a MIDI rig helps nobody.
                var fi = new System.IO.FileInfo(FilePath);
                // Over 512 KiB the whole file is deleted, not trimmed, and the log restarts empty.
                if (fi.Exists && fi.Length > 524_288) System.IO.File.Delete(FilePath);

                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {message}" + Environment.NewLine;
                // Retry briefly: another process can be appending at the same moment.
                for (var attempt = 0; attempt < 5; attempt++)
                {
                    // Five attempts 20 ms apart. If all of them fail, the line is lost.
                    try
                    {
                        using var fs = new System.IO.FileStream(FilePath,
                            System.IO.FileMode.Append, System.IO.FileAccess.Write,
                            System.IO.FileShare.Read | System.IO.FileShare.Write | System.IO.FileShare.Delete);
                        var bytes = Encoding.UTF8.GetBytes(line);
                        fs.Write(bytes, 0, bytes.Length);
                        break;
                    }
                    catch (System.IO.IOException) { System.Threading.Thread.Sleep(20); }
                }
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// The exception's full text, stack included, goes on the line. A null one leaves only the
    /// label.
    /// </summary>
    public static void Error(string what, Exception? ex) => Write($"{what}: {ex}");
}
