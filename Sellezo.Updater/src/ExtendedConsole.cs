/*
 * Funnels every level-specific write into Write. Write redacts secrets with LogSanitizer, stamps
 * and escapes the text in the configured format, prints it in the level's color through the
 * swappable ConsoleWriter, and appends the same line to a per-run log file through the swappable
 * FileWriter. The settings live in a static field that Configure replaces; until Configure is
 * called, defaults apply. The append-log methods write only to the file, and StyleText builds
 * escaped markup for table cells. All state is static and shared by every caller in the process.
 */
using System;
using System.IO;
using Spectre.Console;
using Sellezo.Updater.Common;

namespace Sellezo.Updater;

/// <summary>
/// Provides enhanced console output capabilities with support for colored text, progress spinners, and multiple log levels.
/// </summary>
/// <remarks>The ExtendedConsole class extends standard console functionality by integrating with Spectre.Console
/// for rich formatting and styling. Configuration must be set before use by calling the Configure method. All output
/// methods write to the console using the formatting and color settings defined in the configuration.</remarks>
public static class ExtendedConsole
{
    /// <summary>
    /// Represents the available logging verbosity levels for application output.
    /// </summary>
    /// <remarks>Use this enumeration to control the amount and importance of information logged by the
    /// application. Higher values indicate more severe messages, making filtering and analysis of log output more
    /// effective.</remarks>
    public enum LogLevel
    {
        Debug = 0,
        Info = 1,
        Warn = 2,
        Error = 3
    }

    /// <summary>
    /// These defaults are used until Configure replaces them.
    /// </summary>
    private static ConsoleConfig _consoleConfig = new ConsoleConfig();
    public const string ExtendedLogFileName = "UpdateExtendedLog";
    /// <summary>
    /// The stamp is taken once, when the class is first used, so every write in a run goes to the
    /// same file. It has the form year, month, day, "T", hour, minute, second.
    /// </summary>
    private static readonly string _stamp = DateTime.Now.ToString("yyyyMMddTHHmmss");
    /// <summary>
    /// This is a bare file name, so the log lands in the current working directory.
    /// </summary>
    private static readonly string _logFilePath = $"{ExtendedLogFileName}-{_stamp}.txt";

    /// <summary>
    /// Gets or sets the console writer.
    /// </summary>
    public static IConsoleWriter ConsoleWriter { get; set; } = new SpectreConsoleWriter();

    /// <summary>
    /// Gets or sets the file writer abstraction for file operations.
    /// </summary>
    public static IFileWriter FileWriter { get; set; } = new SystemFileWriter();

    /// <summary>
    /// Configures the console settings. Must be invoked before using this class, otherwise default console values will be used
    /// </summary>
    /// <param name="consoleConfig">Console configuration options</param>
    public static void Configure(ConsoleConfig consoleConfig)
    {
        // The whole configuration is replaced, not merged. Output written afterwards picks up the
        // new colors and formats, because each write reads the field again.
        _consoleConfig = consoleConfig;
    }

    /// <summary>
    /// Gets the current configuration settings used for console output and rendering operations.
    /// </summary>
    public static ConsoleConfig Config => _consoleConfig;

    /// <summary>
    /// Retrieves the current time formatted according to the configured log time format.
    /// </summary>
    /// <returns>A string containing the current time formatted for logging purposes.</returns>
    private static string GetCurrentTime()
    {
        // The default pattern "HH:mm:ss:ffff" gives hours, minutes, seconds and four fractional
        // digits, such as 14:03:27:0512.
        return DateTime.Now.ToString(_consoleConfig.LogTimeFormat);
    }

    /// <summary>
    /// Gets the color string associated with the specified log level.
    /// </summary>
    /// <param name="level">The log level for which to retrieve the corresponding color. Determines the color representation for different
    /// severity levels such as Debug, Info, Warn, or Error.</param>
    /// <returns>A string representing the color assigned to the specified log level. Returns "white" if the log level is not
    /// recognized.</returns>
    private static string GetColor(LogLevel level) => level switch
    {
        LogLevel.Debug => _consoleConfig.Color.Debug,
        LogLevel.Info => _consoleConfig.Color.Info,
        LogLevel.Warn => _consoleConfig.Color.Warn,
        LogLevel.Error => _consoleConfig.Color.Error,
        _ => "white"
    };

    /// <summary>
    /// Formats the specified message by replacing placeholders with the current time and a sanitized version of the
    /// message.
    /// </summary>
    /// <remarks>This method removes tab characters from the message before formatting. The format is
    /// determined by the log message format defined in the application's configuration.</remarks>
    /// <param name="message">The message to be formatted. Cannot be null.</param>
    /// <returns>A formatted string containing the current time and the processed message according to the configured log
    /// message format.</returns>
    private static string FormatOutput(string message)
    {
        var currentTime = GetCurrentTime();
        // Tabs become spaces, then Markup.Escape doubles square brackets so that text like "[x]"
        // is not read as a color tag. The escaped form is also what reaches the log file.
        var sanitizedText = Markup.Escape(message.Replace("\t", " "));
        // "{time}" is replaced before "{text}", so a "{time}" inside the message itself stays
        // literal. With the default format, the message "Done" becomes "14:03:27:0512 Done".
        return _consoleConfig.LogMessageFormat
            .Replace("{time}", currentTime)
            .Replace("{text}", sanitizedText);
    }

    /// <summary>
    /// Writes a formatted log message to both the console and log file,
    /// with credentials and tokens redacted.
    /// </summary>
    /// <param name="level">The logging level or severity associated with the message. Determines the color used for console output.</param>
    /// <param name="message">The message to be written to the log file and console output. 
    /// A null value results in an empty message being written; an empty string or whitespace produces a visual blank line.</param>
    private static void Write(LogLevel level, string message)
    {
        // Null counts as whitespace here, so null, empty and blank messages all produce an
        // untimestamped blank line on the console and in the file, and no exception.
        if (string.IsNullOrWhiteSpace(message))
        {
            ConsoleWriter.WriteLine(string.Empty, GetColor(level));
            FileWriter.AppendLine(_logFilePath, string.Empty);
            return;
        }

        // Redaction runs before formatting, so the timestamp is never masked, and the console and
        // the file get the identical line.
        var output = FormatOutput(LogSanitizer.Redact(message));
        ConsoleWriter.WriteLine(output, GetColor(level));

        FileWriter.AppendLine(_logFilePath, output);
    }

    /// <summary>
    /// Internal helper that appends a pre-masked log line (used by
    /// <see cref="SystemInfoTable"/>). Bypasses the <see cref="LogSanitizer"/> re-run.
    /// </summary>
    /// <param name="maskedMessage">A message that has already been passed through
    /// <see cref="LogSanitizer.Redact"/> by the caller.</param>
    internal static void WriteAppendLogMasked(string maskedMessage)
    {
        // Only null or empty gives a blank line; whitespace-only text is still timestamped. No
        // redaction happens here, so callers must pass text they have already masked, as
        // SystemInfoTable and WriteAppendLog do.
        var output = string.IsNullOrEmpty(maskedMessage)
            ? string.Empty
            : FormatOutput(maskedMessage);
        FileWriter.AppendLine(_logFilePath, output);
    }

    /// <summary>
    /// Displays a spinner indicator along with the provided text to indicate an ongoing operation.
    /// </summary>
    /// <param name="action">The action to execute while showing the status.</param>
    public static void WriteLineProgressWithSpinner(Action<IProgressContext> action)
    {
        // Whether nested calls share one spinner is up to the current ConsoleWriter.
        ConsoleWriter.WriteProgress(action);
    }

    /// <summary>
    /// Writes a formatted line of text to the console or log output using the specified log level for styling and color.
    /// </summary>
    /// <param name="text">The text to be displayed. Cannot be null.</param>
    /// <param name="level">The logging level that determines the color or severity of the output.</param>
    public static void WriteLineColor(string text, LogLevel level)
    {
        Write(level, text);
    }

    /// <summary>
    /// Outputs a debug-level message to the logging system.
    /// </summary>
    /// <param name="text">The message text to include in the debug log entry. Cannot be null.</param>
    public static void WriteLineDebug(string text)
    {
        Write(LogLevel.Debug, text);
    }

    /// <summary>
    /// Writes an informational message to the log at the Info level.
    /// </summary>
    /// <param name="text">The text of the message to log. Cannot be null or empty.</param>
    public static void WriteLineInfo(string text)
    {
        Write(LogLevel.Info, text);
    }

    /// <summary>
    /// Writes a warning message to the log output.
    /// </summary>
    /// <param name="text">The warning message to be logged. Cannot be null.</param>
    public static void WriteLineWarning(string text)
    {
        Write(LogLevel.Warn, text);
    }

    /// <summary>
    /// Writes an error message to the log output.
    /// </summary>
    /// <param name="text">The error message to be recorded. Cannot be null.</param>
    public static void WriteLineError(string text)
    {
        Write(LogLevel.Error, text);
    }

    /// <summary>
    /// Logs the message and details of the specified exception as an error.
    /// </summary>
    /// <param name="ex">The exception to be written to the log. Cannot be null.</param>
    public static void WriteLineException(Exception ex)
    {
        // Only the exception message is logged; the stack trace and inner exceptions are not
        // written.
        WriteLineError($"{ex.Message}");
    }

    /// <summary>
    /// Writes the specified text to a file at the given path, redacting
    /// credentials and tokens before writing.
    /// </summary>
    /// <param name="text">The text content to be written to the file. Cannot be null.</param>
    /// <param name="filePath">The full path of the file where the text will be written. The file and its directory will be created if they do not exist.</param>
    public static void WriteFile(string text, string filePath)
    {
        // GetDirectoryName gives an empty string for a bare file name, in which case no directory
        // is created.
        var dir = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        // Unlike Write, this adds no timestamp and no escaping, and prints nothing to the console.
        FileWriter.AppendLine(filePath, LogSanitizer.Redact(text));
    }

    /// <summary>
    /// Writes the specified message to the append log.
    /// </summary>
    /// <param name="message">The message to append to the log.</param>
    public static void WriteAppendLog(string message)
    {
        // The text is masked here once, then formatted and written only to the log file, with no
        // console output.
        WriteAppendLogMasked(LogSanitizer.Redact(message));
    }

    /// <summary>
    /// Writes a blank line to the append log.
    /// </summary>
    public static void WriteAppendLog() => WriteAppendLog(string.Empty);


    /// <summary>
    /// Wraps text in a Spectre.Console color tag pair without double-escaping the content.
    /// </summary>
    /// <param name="tag">Spectre.Console color tag (e.g. "white", "yellow", "aqua").</param>
    /// <param name="text">Text to tag and escape (single pass).</param>
    /// <returns>Markup string ready to pass to a cell or markup renderer.</returns>
    public static string StyleText(string tag, string text)
        => $"[{tag}]{Markup.Escape(text ?? string.Empty)}[/]";
}
