/*
 * Writes log entries from every logger it creates into one text file per local calendar day, all
 * in a single folder. Each FileLogger passes the formatted message through LogSanitizer and hands
 * it to the provider. The provider timestamps the entry and appends it under a lock shared by all
 * its loggers. Dispose only raises a flag that stops further writes.
 */
using CashMigrator.Application.Configuration;
using Microsoft.Extensions.Logging;

namespace CashMigrator.Application.Logging;

/// <summary>Logs en <see cref="CashMigratorPaths.LogsDirectory"/> (junto al .exe en producción).</summary>
public sealed class AppDataFileLoggerProvider : ILoggerProvider
{
    private readonly string _directory;
    private readonly object _gate = new();
    private bool _disposed;

    public AppDataFileLoggerProvider(string? directory = null)
    {
        _directory = directory ?? CashMigratorPaths.LogsDirectory;
        // The folder is created up front so the first append does not fail on a missing directory.
        Directory.CreateDirectory(_directory);
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(categoryName, this);

    public void Dispose()
    {
        _disposed = true;
    }

    internal void Write(string categoryName, LogLevel logLevel, string message, Exception? exception)
    {
        if (_disposed)
        {
            return;
        }

        // Each line holds the local time with milliseconds, the level, the category and the
        // message; an exception follows on the next lines in its ToString form.
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{logLevel}] {categoryName}: {message}";
        if (exception is not null)
        {
            line += Environment.NewLine + exception;
        }

        // The file name follows the local date, so the first write after midnight starts a new
        // file.
        var path = Path.Combine(_directory, $"cashmigrator-{DateTime.Now:yyyyMMdd}.log");
        // Serializes appends from all loggers of this provider so concurrent lines neither
        // interleave nor collide on the file.
        lock (_gate)
        {
            File.AppendAllText(path, line + Environment.NewLine);
        }
    }

    private sealed class FileLogger : ILogger
    {
        private readonly string _categoryName;
        private readonly AppDataFileLoggerProvider _provider;

        public FileLogger(string categoryName, AppDataFileLoggerProvider provider)
        {
            _categoryName = categoryName;
            _provider = provider;
        }

        /// <summary>
        /// Scopes are not supported; callers always receive null.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }

            _provider.Write(_categoryName, logLevel, LogSanitizer.Sanitize(formatter(state, exception)), exception);
        }
    }
}
