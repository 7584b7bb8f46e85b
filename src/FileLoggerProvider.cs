using Microsoft.Extensions.Logging;

namespace SignageWatchdog;

/// <summary>
/// Minimal file-based <see cref="ILoggerProvider"/>: keeps only the most recent <see cref="MaxLogLines"/> log
/// lines in one plain-text file and rewrites that file each time a line is logged. Failed writes are dropped.
/// </summary>
internal sealed class FileLoggerProvider : ILoggerProvider
{
    private const int MaxLogLines = 100;

    private readonly string _logFilePath;
    private readonly Queue<string> _lines;
    private readonly object _writeLock = new();

    public FileLoggerProvider(string logFilePath)
    {
        _logFilePath = logFilePath;
        // The `!` assumes the path has a directory part. Creating it here means every later write
        // lands in an existing folder.
        Directory.CreateDirectory(Path.GetDirectoryName(logFilePath)!);
        // Seeding from the existing file lets a restart continue the previous tail instead of
        // truncating it on the first write.
        _lines = new Queue<string>(LoadExistingLines(logFilePath));
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(categoryName, this);

    public void Dispose()
    {
        // Every line is written to disk as soon as it is logged, so there is nothing to release here.
    }

    private static IEnumerable<string> LoadExistingLines(string path)
    {
        try
        {
            if (!File.Exists(path)) return Array.Empty<string>();
            var all = File.ReadAllLines(path);
            // Seed from at most MaxLogLines trailing lines -- the same bound enforced on every write below.
            return all.Length <= MaxLogLines ? all : all[^MaxLogLines..];
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    internal void WriteLine(string line)
    {
        // Every logger shares this provider, so the lock keeps queue trimming and file rewrites
        // from interleaving across threads.
        lock (_writeLock)
        {
            try
            {
                _lines.Enqueue(line);
                while (_lines.Count > MaxLogLines) _lines.Dequeue();
                File.WriteAllLines(_logFilePath, _lines);
            }
            catch
            {
                // Logging must never take down the thing it's logging for -- a failed log write is just
                // silently dropped.
            }
        }
    }

    private sealed class FileLogger(string categoryName, FileLoggerProvider provider) : ILogger
    {
        /// <summary>
        /// Scopes are not supported, so scope state never appears in the file.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;

            var message = $"{DateTime.UtcNow:O} [{logLevel}] {categoryName}: {formatter(state, exception)}";
            if (exception is not null)
            {
                // Flattening keeps one entry per file line. A multi-line stack trace would
                // otherwise be counted as several lines when reloaded, and it would push out more
                // history.
                message += " | " + exception.ToString().Replace(Environment.NewLine, " | ");
            }

            provider.WriteLine(message);
        }
    }
}
