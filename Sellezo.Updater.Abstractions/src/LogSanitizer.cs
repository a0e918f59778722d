using System;
using System.Text.RegularExpressions;

namespace Sellezo.Updater;

/// <summary>
/// Redacts credentials from logger traffic.
/// </summary>
public static partial class LogSanitizer
{
	private const string Mask = "****";
	private const string TimeoutPlaceholder = "[log text withheld: credential redaction timed out]";
	private const string KeyValuePattern =
		@"(?<key>(?<![^\s;\[(,'""])(?:[^=;,\s'""\[(]*?(?:Password|Pwd|Psw)|User\s*ID|User\s*Name|Uid|User)\s*=[ \t]*)(?:""(?:[^""]|"""")*""|'(?:[^']|'')*'|\{(?:[^}]|\}\})*\}|[^;\r\n]*)";

	private const string DriverUserPattern =
		@"(?<key>\bfor\s+user\s+')[^'\r\n]*|(?<key>\bfor\s+user\s+"")[^""\r\n]*";

	/// <summary>
	/// Masks credential values while keeping the connection-string key text.
	/// A regex timeout is itself treated as "unredactable" and the whole
	/// text is replaced.
	/// </summary>
	public static string Redact(string? text)
	{
		if (string.IsNullOrWhiteSpace(text))
		{
			return text!;
		}

		try
		{
			return CredentialRegex().Replace(text, "${key}" + Mask);
		}
		catch (RegexMatchTimeoutException)
		{
			return TimeoutPlaceholder;
		}
	}

	/// <summary>
	/// Connection-string and driver-user credential scanner.
	/// </summary>
	[GeneratedRegex(
		KeyValuePattern + "|" + DriverUserPattern,
		RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
		matchTimeoutMilliseconds: 1000)]
	private static partial Regex CredentialRegex();
}
