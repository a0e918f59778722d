/*
 * Drives Redis through the redis-cli and redis-server executables instead of a socket. Each
 * operation builds quoted connection arguments from the site info and runs the tool through one
 * lazily created, shared ProcessUtility with redirected output. A process that cannot be started
 * is logged as a warning and turned into a ProcessResult, not an exception. Callers therefore get
 * false, an empty string or no output rather than a throw.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using Sellezo.Updater.Common;

namespace Sellezo.Updater;

public class RedisProcessClient : IRedisClient
{
	/// <summary>Structured logger; defaults to a no-op logger.</summary>
	public static IUpdaterLogger Logger { get; set; } = new NoOpLogger();
	public RedisProcessClient(ISiteInfo siteInfo)
	{
		_siteInfo = siteInfo;
	}

	private ISiteInfo _siteInfo;

	private const string ServerCommand = "redis-server";
	private const string ClientCommand = "redis-cli";
	private static IProcessUtility _processUtility;

	static IProcessUtility ProcessUtility =>
		_processUtility ?? (_processUtility = new ProcessUtility());

	private static ProcessResult ExecuteCommand(string command, string arguments, IProcessUtility processUtility,
		string password = null)
	{
		try
		{
			var processInfo = new System.Diagnostics.ProcessStartInfo
			{
				FileName = command,
				Arguments = arguments,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				UseShellExecute = false,
				CreateNoWindow = true
			};
			// redis-cli reads the password from REDISCLI_AUTH, so it stays out of the process list.
			if (!string.IsNullOrEmpty(password))
			{
				processInfo.Environment["REDISCLI_AUTH"] = password;
			}
			return processUtility.StartProcess(processInfo);
		}
		catch (Exception ex)
		{
			// The exception's HResult becomes the exit code and its message the error output.
			Logger.WriteLineWarning(
				$"Can't run the Redis command: '{command}': {ex.Message}. Please run command manually.\n");
			return new ProcessResult(ex.HResult, string.Empty, ex.Message);
		}
	}

	/// <summary>
	/// Clear redis cache
	/// </summary>
	/// <exception cref="Exception"></exception>
	public bool ClearRedisCache()
	{
		// Success depends only on ProcessResult.Success; the text that redis-cli prints is not
		// inspected.
		string flushDbArgs = GetConnectionArguments() + " flushdb";
		var flushDbResult = ExecuteCommand(ClientCommand, flushDbArgs, ProcessUtility, _siteInfo.RedisConnection.Password);
		if (flushDbResult.Success)
		{
			Logger.WriteLineInfo("Redis cache was cleared successfully.");
		}
		else
		{
			Logger.WriteLineWarning("Redis cache was not cleared. Please run the command manually.");
		}

		return flushDbResult.Success;
	}

	/// <summary>
	/// Get version
	/// </summary>
	/// <returns></returns>
	public string GetVersionString()
	{
		const string versionCommand = ServerCommand;
		const string versionArgs = "-v";
		var output = ExecuteCommand(versionCommand, versionArgs, ProcessUtility)?.StandardOutput ?? string.Empty;
		// Searches the redis-server -v banner for v= followed by digits and dots. When no such
		// token exists, including when the process could not start, the result is an empty string.
		Match match = Regex.Match(output, @"\bv=(?<version>[\d.]+)");
		if (!match.Success)
		{
			return string.Empty;
		}

		return match.Groups["version"].Value;
	}

	public void Dispose() { }

	/// <summary>
	/// Ping redis server. If command fails, returns empty string.
	/// </summary>
	/// <returns></returns>
	public string Ping()
	{
		string pingArgs = GetConnectionArguments() + " ping";
		// Returns redis-cli's raw standard output unchanged; it is not compared with PONG.
		return ExecuteCommand(ClientCommand, pingArgs, ProcessUtility, _siteInfo.RedisConnection.Password)?.StandardOutput;
	}

	public string Info()
	{
		string infoArgs = GetConnectionArguments() + " info";
		return ExecuteCommand(ClientCommand, infoArgs, ProcessUtility, _siteInfo.RedisConnection.Password)?.StandardOutput;
	}

	private string GetConnectionArguments()
	{
		//“Warning: Using a password with '-a' or '-u' option on the command line
		//interface may not be safe.”
		//https://unix.stackexchange.com/a/595265
		// The password goes to ExecuteCommand, which hands it on through the environment.
		RedisConnectionSettings redis = _siteInfo.RedisConnection;
		return $"-h {QuoteArgument(redis.Host)} -p {QuoteArgument(redis.Port)} -n {QuoteArgument(redis.Database)}";
	}

	/// <summary>
	/// Quotes by the usual Windows argument rules. Backslashes stay literal except before a quote
	/// or the closing quote, where they are doubled, and an embedded quote gets one more. Examples:
	/// a\"b becomes "a\\\"b" and C:\dir\ becomes "C:\dir\\". Null or empty gives "".
	/// </summary>
	private static string QuoteArgument(string value)
	{
		if (string.IsNullOrEmpty(value))
		{
			return "\"\"";
		}

		var sb = new StringBuilder("\"");
		int backslashes = 0;
		foreach (char c in value)
		{
			if (c == '\\')
			{
				backslashes++;
				continue;
			}

			sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
			backslashes = 0;
			sb.Append(c);
		}

		sb.Append('\\', backslashes * 2);
		sb.Append('"');
		return sb.ToString();
	}
}
