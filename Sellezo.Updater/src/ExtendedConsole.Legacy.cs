using Spectre.Console;

namespace Sellezo.Updater;

/// <summary>
/// Extended console for writing text.
/// </summary>
public static class ExtendedConsole
{
	public enum LogLevel
	{
		Debug,
		Info,
		Warn,
		Error
	}

	public const string ExtendedLogFileName = "UpdateExtendedLog";

	private static readonly string _stamp = DateTime.Now.ToString("yyyyMMddTHHmmss");
	private static readonly string _logFilePath = $"{ExtendedLogFileName}-{_stamp}.txt";

	private static ConsoleConfig _consoleConfig = new ConsoleConfig();

	/// <summary>Configure console settings.</summary>
	public static void Configure(ConsoleConfig consoleConfig) => _consoleConfig = consoleConfig;

	/// <summary>Configuration.</summary>
	public static ConsoleConfig Config => _consoleConfig;

	/// <summary>Current time string using configured format.</summary>
	private static string CurrentTime => DateTime.Now.ToString(_consoleConfig.LogTimeFormat);

	private static string GetColor(LogLevel level) => level switch
	{
		LogLevel.Debug => _consoleConfig.Color.Debug,
		LogLevel.Info => _consoleConfig.Color.Info,
		LogLevel.Warn => _consoleConfig.Color.Warn,
		LogLevel.Error => _consoleConfig.Color.Error,
		_ => "white"
	};

	private static string FormatOutput(string message)
	{
		string time = CurrentTime;
		string text = Markup.Escape(message.Replace("\t", " "));
		return _consoleConfig
			.LogMessageFormat
			.Replace("{time}", time)
			.Replace("{text}", text);
	}

	private static void Write(LogLevel level, string message)
	{
		if (string.IsNullOrWhiteSpace(message))
		{
			ConsoleWriter.WriteLine(string.Empty, GetColor(level));
			FileWriter.AppendLine(_logFilePath, string.Empty);
			return;
		}

		string output = FormatOutput(message);
		ConsoleWriter.WriteLine(output, GetColor(level));
		FileWriter.AppendLine(_logFilePath, output);
	}

	/// <summary>
	/// Write line with progress with spinner.
	/// </summary>
	/// <param name="action">Action.</param>
	public static void WriteLineProgressWithSpinner(Action<IProgressContext> action)
		=> ConsoleWriter.WriteProgress(action);

	/// <summary>
	/// Write line with specific color and level.
	/// </summary>
	/// <param name="text">Text.</param>
	/// <param name="level">Log level.</param>
	public static void WriteLineColor(string text, LogLevel level)
		=> Write(level, text);

	/// <summary>
	/// Write debug line.
	/// </summary>
	/// <param name="text">Text.</param>
	public static void WriteLineDebug(string text)
		=> Write(LogLevel.Debug, text);

	/// <summary>
	/// Write information line.
	/// </summary>
	/// <param name="text">Text.</param>
	public static void WriteLineInfo(string text)
		=> Write(LogLevel.Info, text);

	/// <summary>
	/// Write warning line.
	/// </summary>
	/// <param name="text">Text.</param>
	public static void WriteLineWarning(string text)
		=> Write(LogLevel.Warn, text);

	/// <summary>
	/// Write error line.
	/// </summary>
	/// <param name="text">Text.</param>
	public static void WriteLineError(string text)
		=> Write(LogLevel.Error, text);

	/// <summary>
	/// Write exception line.
	/// </summary>
	/// <param name="ex">Exception.</param>
	public static void WriteLineException(Exception ex)
		=> WriteLineError(ex.Message);

	/// <summary>
	/// Write text to a file.
	/// </summary>
	/// <param name="text">Text.</param>
	/// <param name="filePath">File path.</param>
	public static void WriteFile(string text, string filePath)
	{
		var dirPath = Path.GetDirectoryName(filePath);
		if (!string.IsNullOrEmpty(dirPath))
		{
			ExtendedFile.EnsureDirectoryExists(dirPath);
		}

		FileWriter.AppendLine(filePath, text);
	}

	/// <summary>
	/// Write only log to file.
	/// </summary>
	/// <param name="message">Text.</param>
	public static void WriteAppendLog(string message)
	{
		string output = string.IsNullOrEmpty(message)
			? string.Empty
			: FormatOutput(message);
		FileWriter.AppendLine(_logFilePath, output);
	}

	/// <summary>
	/// Write blank log to file.
	/// </summary>
	public static void WriteAppendLog()
		=> WriteAppendLog(string.Empty);

	/// <summary>
	/// Write maskup text using the specified tag.
	/// </summary>
	/// <param name="tag">Color tag.</param>
	/// <param name="text">Text.</param>
	/// <returns>Formatted text.</returns>
	public static string StyleText(string tag, string text)
		=> $"[{tag}]{Markup.Escape(text ?? string.Empty)}[/]";

	// ---- dependency injection points (Core.Api) ----

	public static IConsoleWriter ConsoleWriter { get; set; } = new SpectreConsoleWriter();
	public static IFileWriter FileWriter { get; set; } = new SystemFileWriter();
}
