/*
 * Sends commands to Redis in its own wire protocol (RESP) over a TCP socket, wrapped in TLS when
 * the RedisClientUseTls feature is on. The constructor copies the settings from the site info and
 * connects at once, authenticating first when a password is set. Every public command goes through
 * SendCommand, which writes one request and blocks until ResponseReader has parsed exactly one
 * reply from the shared stream. Calls must therefore not overlap, and a Redis error reply comes
 * back as an exception.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

using Sellezo.Updater.Configuration;

namespace Sellezo.Updater;

public sealed class RedisClient : IDisposable, IRedisClient
{
	private readonly ConnectionString _connectionString;
	private TcpClient _tcpClient;
	private Stream _stream;
	private ResponseReader _reader;

	/// <summary>Provides read-only access to Sellezo feature toggles.</summary>
	public static IFeatureProvider FeatureProvider { get; set; } = new NoOpFeatureProvider();
	/// <summary>
	///		ctr
	/// </summary>
	/// <param name="siteInfo"></param>
	public RedisClient(ISiteInfo siteInfo)
	{
		// The feature is read only here, so a later change to FeatureProvider affects only clients
		// built after it.
		_connectionString = new ConnectionString
		{
			Host = siteInfo.RedisServer,
			Port = Convert.ToInt32(siteInfo.RedisPort),
			Database = siteInfo.RedisDB,
			Password = siteInfo.RedisPassword,
			UseTls = FeatureProvider.GetFeature("RedisClientUseTls")
		};

		Connect();
	}

	private object SendCommand(params string[] args)
	{
		var sb = new StringBuilder();

		// Example: SendCommand("SELECT", "2") writes *2\r\n$6\r\nSELECT\r\n$1\r\n2\r\n. Lengths
		// count UTF-8 bytes, not characters, so non-ASCII arguments are framed correctly.
		sb.Append('*').Append(args.Length).Append("\r\n");
		foreach (var arg in args)
		{
			var len = Encoding.UTF8.GetByteCount(arg);
			sb.Append('$').Append(len).Append("\r\n");
			sb.Append(arg).Append("\r\n");
		}

		var b = Encoding.UTF8.GetBytes(sb.ToString());
		_stream.Write(b, 0, b.Length);

		return _reader.ReadResponse();
	}

	/// <summary>
	///		Connect
	/// </summary>
	public void Connect()
	{
		_tcpClient = new TcpClient(_connectionString.Host, _connectionString.Port);
		var networkStream = _tcpClient.GetStream();
		if (_connectionString.UseTls)
		{
			// The callback accepts the server certificate only when validation reported no policy
			// errors. The name is checked against Host.
			var sslStream = new SslStream(networkStream, false,
				new RemoteCertificateValidationCallback(
					(object _, X509Certificate _, X509Chain _, SslPolicyErrors errors) => errors == SslPolicyErrors.None
				));

			sslStream.AuthenticateAsClient(_connectionString.Host);
			_stream = sslStream;
		}
		else
		{
			_stream = networkStream;
		}

		_reader = new ResponseReader(_stream);

		// AUTH must go out before any other command. A rejected password arrives as an error reply
		// and throws out of Connect.
		if (!string.IsNullOrEmpty(_connectionString.Password))
			SendCommand("AUTH", _connectionString.Password);
	}

	/// <summary>
	///		Ping
	/// </summary>
	public string Ping()
	{
		if (SendCommand("PING") is not string response || response != "PONG")
			throw new Exception("Redis PING failed");

		return response;
	}

	/// <summary>
	///		Info
	/// </summary>
	/// <returns></returns>
	public string Info()
	{
		return SendCommand("INFO") is not string response
			? throw new Exception("Redis INFO failed")
			: response;
	}

	/// <summary>
	///		Get version
	/// </summary>
	public string GetVersionString()
	{
		// Splits the INFO SERVER text into lines and returns what follows the first colon of the
		// line starting with redis_version:.
		return ((string)SendCommand("INFO", "SERVER"))
			.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
			.First(l => l.StartsWith("redis_version:"))
			.Split(':')[1];
	}

	/// <summary>
	///		Clear redis cache
	/// </summary>
	public bool ClearRedisCache()
	{
		// SELECT must come first because FLUSHDB empties only the selected database. The result is
		// true whenever both replies arrive, since an error reply throws instead.
		SendCommand("SELECT", _connectionString.Database);
		SendCommand("FLUSHDB");
		return true;
	}

	/// <summary>
	///		Dispose
	/// </summary>
	public void Dispose()
	{
		// Each step is guarded on its own, so a failure disposing the stream still lets the socket
		// close.
		try
		{
			_stream?.Dispose();
		}
		catch
		{
		}
		try
		{
			_tcpClient?.Close();
		}
		catch
		{
		}
	}

	private class ConnectionString
	{
		public string Host { get; init; }
		public int Port { get; init; }
		public string Database { get; init; }
		public string Password { get; init; }
		public bool UseTls { get; init; }
	}

	private class ResponseReader
	{
		Stream stream;

		public ResponseReader(Stream stream)
		{
			this.stream = stream;
		}

		string ReadLine()
		{
			var sb = new StringBuilder();
			while (true)
			{
				int b = stream.ReadByte();
				if (b == -1)
					throw new EndOfStreamException();

				if (b == '\r') // end-of-line
				{
					stream.ReadByte();
					break;
				}

				sb.Append((char)b);
			}
			return sb.ToString();
		}

		string ReadBulkString()
		{
			// A length of -1 is the RESP null bulk string and becomes null. Otherwise exactly that
			// many bytes are read, then the trailing CRLF is skipped.
			int length = int.Parse(ReadLine());
			if (length == -1)
				return null;

			var buf = ReadBytes(length);
			ReadBytes(2); // skip \r\n

			return Encoding.UTF8.GetString(buf);
		}

		object[] ReadArray()
		{
			int length = int.Parse(ReadLine());
			if (length == -1)
				return null;

			var array = new object[length];
			for (int i = 0; i < length; i++)
				array[i] = ReadResponse();

			return array;
		}

		byte[] ReadBytes(int count)
		{
			var buffer = new byte[count];
			int offset = 0;
			// Stream.Read may return fewer bytes than asked for, so the loop runs until count
			// bytes arrive or the stream ends.
			while (offset < count)
			{
				int read = stream.Read(buffer, offset, count - offset);
				if (read <= 0)
					throw new EndOfStreamException();

				offset += read;
			}
			return buffer;
		}

		public object ReadResponse()
		{
			int prefix = stream.ReadByte();
			if (prefix == -1)
				throw new EndOfStreamException();

			char type = (char)prefix;
			// An error reply (prefix -) becomes an exception carrying the server's message. This
			// is how a failed AUTH, SELECT or other command reaches the caller.
			if (type == '-')
				throw new Exception(ReadLine());

			return type switch
			{
				'+' => ReadLine(),                    // simple string
				':' => long.Parse(ReadLine()),        // integer
				'$' => ReadBulkString(),              // bulk string
				'*' => ReadArray(),                   // array
				_ => throw new Exception($"Unknown RESP prefix: {type}")
			};
		}
	}
}
