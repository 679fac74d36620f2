/*
 * Masks secrets and personal data in log text with a fixed chain of regex replacements.
 * SanitizingLogger wraps any ILogger so that its formatted messages pass through the same chain.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace CashMigrator.Application.Logging;

public static partial class LogSanitizer
{
    /// <summary>
    /// Matches a key, in any case, followed by = or : and a value that runs up to whitespace, a
    /// comma or a semicolon. For example, "Password: abc" becomes "Password=***", with the key kept
    /// as written.
    /// </summary>
    private static readonly Regex SecretRegex = new(@"(?i)(api[_-]?key|password|secret|connectionstring)\s*[=:]\s*[^\s,;]+", RegexOptions.Compiled);
    private static Regex SecretPattern() => SecretRegex;

    /// <summary>
    /// Eight digits followed by an uppercase letter, forming one word; a lowercase letter does not
    /// match.
    /// </summary>
    private static readonly Regex NifRegex = new(@"\b\d{8}[A-Z]\b", RegexOptions.Compiled);
    private static Regex NifPattern() => NifRegex;

    private static readonly Regex PhoneRegex = new(@"\b\d{9}\b", RegexOptions.Compiled);
    private static Regex PhonePattern() => PhoneRegex;

    private static readonly Regex EmailRegex = new(@"\b[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,}\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static Regex EmailPattern() => EmailRegex;

    private static readonly Regex CardRegex = new(@"\b\d{13,19}\b", RegexOptions.Compiled);
    private static Regex CardPattern() => CardRegex;

    public static string Sanitize(string? message)
    {
        if (string.IsNullOrEmpty(message))
        {
            return string.Empty;
        }

        // Order matters here. The NIF rule runs before the nine-digit phone rule, and a nine-digit
        // run is masked as a phone before the 13–19 digit card rule can see it. Digits inside an
        // already masked secret value are gone by the time the later rules run.
        var sanitized = SecretPattern().Replace(message, "$1=***");
        sanitized = NifPattern().Replace(sanitized, "***NIF***");
        sanitized = PhonePattern().Replace(sanitized, "***PHONE***");
        sanitized = EmailPattern().Replace(sanitized, "***EMAIL***");
        sanitized = CardPattern().Replace(sanitized, "***CARD***");
        return sanitized;
    }
}

public sealed class SanitizingLogger<T> : ILogger<T>
{
    private readonly ILogger<T> _inner;

    public SanitizingLogger(ILogger<T> inner)
    {
        _inner = inner;
    }

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => _inner.BeginScope(state);

    public bool IsEnabled(LogLevel logLevel) => _inner.IsEnabled(logLevel);

    public void Log<TState>(
        LogLevel logLevel,
        EventId eventId,
        TState state,
        Exception? exception,
        Func<TState, Exception?, string> formatter)
    {
        // The sanitizing formatter wraps the caller's formatter, so the inner logger sees the
        // masked text while state and exception pass through unchanged.
        _inner.Log(logLevel, eventId, state, exception, (s, e) => LogSanitizer.Sanitize(formatter(s, e)));
    }
}
