using System.Globalization;

namespace Sellezo.Updater;

/// <summary>
/// Host:port endpoint.
/// </summary>
public class RedisEndPoint(string host, int port)
{
	/// <summary>
	/// Port used when an endpoint spec omits the ":port" suffix.
	/// </summary>
	public static int DefaultPort => 6379;

	/// <summary>
	/// Host name or address.
	/// </summary>
	public string Host { get; } = host;

	/// <summary>
	/// TCP port.
	/// </summary>
	public int Port { get; } = port;

	/// <summary>
	/// Parses "host:port" (split on the last colon);
	/// an omitted or unparsable port falls back to
	/// <paramref name="defaultPort"/>, then <see cref="DefaultPort"/>.
	/// Returns null for null or whitespace input.
	/// </summary>
	public static RedisEndPoint? Parse(string? value, int? defaultPort = null)
	{
		if (string.IsNullOrWhiteSpace(value))
		{
			return null;
		}

		string spec = value.Trim();
		int colon = spec.LastIndexOf(':');
		if (colon < 0)
		{
			return new RedisEndPoint(spec, defaultPort ?? DefaultPort);
		}

		string host = spec.Substring(0, colon).Trim();
		int port = int.TryParse(
			spec.Substring(colon + 1).Trim(),
			NumberStyles.Integer,
			CultureInfo.InvariantCulture,
			out int parsed)
			? parsed
			: (defaultPort ?? DefaultPort);
		return host.Length == 0 ? null : new RedisEndPoint(host, port);
	}

	/// <summary>
	/// Formats the endpoint as "host:port" using Invariant culture.
	/// </summary>
	public override string ToString() =>
		Host + ":" + Port.ToString(CultureInfo.InvariantCulture);
}
