/*
 * Writes text lines to one log file at a time, with a single lock so Start, Write and Stop from
 * different threads never interleave on the writer. Start closes any open file, resolves the path
 * (using DefaultPath for blank input), picks a name that leaves any existing file in place, and
 * opens it with autoflush so each line reaches the file as it is written. A failure in Start or
 * Write stores the message in Error and closes the writer, after which Write does nothing until
 * Start succeeds again.
 */
using System.IO;
using System.Text;

namespace MivoVio;

public sealed class FileLogger : IDisposable
{
    private readonly object gate = new();
    private StreamWriter? writer;

    public static string DefaultPath => Path.Combine(AppSettings.Folder, "logs", "mivovio.log");
    public string? CurrentPath { get; private set; }
    public string? Error { get; private set; }

    public bool Start(string requestedPath)
    {
        lock (gate)
        {
            CloseLocked();
            Error = null;
            try
            {
                var full = Path.GetFullPath(string.IsNullOrWhiteSpace(requestedPath) ? DefaultPath : requestedPath.Trim());
                Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                // Example: if mivovio.log exists, mivovio_1.log is tried, then _2 and so
                // on.
                full = UniquePath(full);
                // CreateNew throws if the file appears between UniquePath's check and this call,
                // which lands in the catch so Start returns false; FileShare.Read lets other
                // programs read the log while it is open.
                var stream = new FileStream(full, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
                // UTF8Encoding(false) writes no byte-order mark at the start of the file.
                writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
                CurrentPath = full;
                writer.WriteLine($"# MivoVio log started {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                return true;
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                CloseLocked();
                return false;
            }
        }
    }

    public void Stop() { lock (gate) CloseLocked(); }

    public void Write(string line)
    {
        lock (gate)
        {
            if (writer is null) return;
            try
            {
                writer.WriteLine(line);
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                CloseLocked();
            }
        }
    }

    /// <summary>Keep an existing log instead of replacing it.</summary>
    public static string UniquePath(string path)
    {
        if (!File.Exists(path)) return path;
        var dir = Path.GetDirectoryName(path)!;
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        // The loop has no upper bound and returns the first numbered name that does not exist.
        for (var n = 1; ; n++)
        {
            var candidate = Path.Combine(dir, $"{stem}_{n}{ext}");
            if (!File.Exists(candidate)) return candidate;
        }
    }

    private void CloseLocked()
    {
        // Disposing the writer flushes and closes the stream; an IOException is swallowed so
        // writer and CurrentPath are still cleared.
        try { writer?.Dispose(); }
        catch (IOException) { /* destination already gone */ }
        writer = null;
        CurrentPath = null;
    }

    public void Dispose() => Stop();
}
