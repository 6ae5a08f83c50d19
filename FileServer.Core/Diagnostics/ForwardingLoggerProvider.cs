/*
 * Turns log entries into single text lines and hands each to a delegate supplied when the provider
 * is built. Every logger the provider creates shares that delegate. Entries in Kestrel server
 * categories pass from Debug upward, and all other categories pass from Warning upward. Scopes are
 * not supported.
 */
using Microsoft.Extensions.Logging;

namespace FileServer.Core.Diagnostics;

internal sealed class ForwardingLoggerProvider : ILoggerProvider
{
    private readonly Action<string> _write;

    public ForwardingLoggerProvider(Action<string> write) => _write = write;

    public ILogger CreateLogger(string categoryName) => new ForwardingLogger(categoryName, _write);
    public void Dispose() { }

    private sealed class ForwardingLogger : ILogger
    {
        private const string KestrelCategory = "Microsoft.AspNetCore.Server.Kestrel";
        private readonly string _category;
        private readonly Action<string> _write;

        public ForwardingLogger(string category, Action<string> write)
        {
            _category = category;
            _write = write;
        }

        public IDisposable? BeginScope<TState>(TState state) => null;
        /// <summary>
        /// The prefix test is ordinal, so "Microsoft.AspNetCore.Server.Kestrel.Connections" passes
        /// a Debug entry, while an Information entry from any non-Kestrel category is dropped.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => _category.StartsWith(KestrelCategory, StringComparison.Ordinal) ? logLevel >= LogLevel.Debug : logLevel >= LogLevel.Warning;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state,
            Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            var message = formatter(state, exception);
            var suffix = exception is null ? "" : " | " + Describe(exception);
            _write($"{logLevel} {_category} [{eventId.Id}]: {message}{suffix}");
        }

        // Surface the inner exception chain so the in-app log says WHY.
        private static string Describe(Exception exception)
        {
            var parts = new List<string>();
            // Walks from the outer exception inward, so a wrapped failure reads like
            // "HttpRequestException: outer -> IOException: inner".
            for (Exception? cur = exception; cur is not null; cur = cur.InnerException)
                parts.Add(cur.GetType().Name + ": " + cur.Message);
            return string.Join(" -> ", parts);
        }
    }
}
