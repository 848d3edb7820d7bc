/*
 * Writes log entries as plain text to a StreamWriter, each starting with a short level tag, the
 * category and the event id, followed by the message and any exception indented on the lines
 * below. Each entry is written under a lock on the writer and flushed at once, and entries written
 * after the writer is closed are silently dropped.
 */
using System;
using System.IO;
using Microsoft.Extensions.Logging;

namespace JamCast.Runtime.Logging;

internal class FileLogger : ILogger
{
    private readonly StreamWriter _writer;
    private readonly string _logCategory;

    public FileLogger(StreamWriter writer, string logCategory)
    {
        _writer = writer;
        _logCategory = logCategory;
    }

    public IDisposable? BeginScope<TState>(TState state)
    {
        return null;
    }

    /// <summary>
    /// Trace, Debug and None count as disabled, but Log does not check this, so an entry passed
    /// straight to Log at such a level is still written, tagged "????".
    /// </summary>
    public bool IsEnabled(LogLevel logLevel)
    {
        return logLevel == LogLevel.Information || logLevel == LogLevel.Warning || logLevel == LogLevel.Error || logLevel == LogLevel.Critical;
    }

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        var logLevelString = "????";
        switch (logLevel)
        {
            case LogLevel.Information:
                logLevelString = "info";
                break;
            case LogLevel.Warning:
                logLevelString = "warn";
                break;
            case LogLevel.Error:
                logLevelString = "fail";
                break;
            case LogLevel.Critical:
                logLevelString = "crit";
                break;
        }

        string prefix = string.Format("{0}: {1}[{2}]", logLevelString, _logCategory, eventId);
        // Every line of the message is indented by six spaces, e.g. "a\nb" becomes "\n      a\n
        // b".
        string message = "\n      " + formatter(state, exception).Replace("\n", "\n      ");
        string exceptionMessage = string.Empty;
        if (exception != null)
        {
            exceptionMessage = "\n      " + exception.ToString().Replace("\n", "\n      ");
        }

        try
        {
            // Every logger from the provider shares this writer.
            lock (_writer)
            {
                // TrimEnd drops trailing whitespace, such as a final newline at the end of the
                // message or exception text.
                _writer.WriteLine((prefix + message + exceptionMessage).TrimEnd());
                _writer.Flush();
            }
        }
        catch (ObjectDisposedException)
        {
            // ignore
        }
    }
}
