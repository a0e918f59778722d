/*
 * Exception types for updater setup and configuration failures, each with a fixed message that
 * opens with a header line such as "Install setup error:". Most have a parameterless constructor
 * with the fixed message alone and one that appends a path or detail. The directory and file
 * variants derive from DirectoryNotFoundException and FileNotFoundException, so handlers for those
 * base types also catch them.
 */
namespace Sellezo.Updater.Exceptions
{
	using Configuration;

	using System.IO;

	public class InstallPackagesPathException : DirectoryNotFoundException
	{
		private const string message = "Install setup error:\nInstall packages directory is not exists\n";

		/// <summary>
		/// The fixed message ends with a newline, so the path appears on its own line.
		/// </summary>
		public InstallPackagesPathException(string path) : base(message + path)	{ }

		public InstallPackagesPathException() : base(message) { }
	}

	public class OutdatedUpdaterException : System.Exception
	{
		public OutdatedUpdaterException(string message) : base(message)
		{
		}
	}

	public class InstallPackagesCountException : System.Exception
	{
		private const string message = "Install setup error:\nInstall packages directory is empty\n";

		public InstallPackagesCountException(string path) : base(message + path) { }

		public InstallPackagesCountException() : base(message) { }
	}

	public class InstallPackagesNotAvailableException : System.Exception
	{
		private const string header = "Install setup error:";

		/// <summary>
		/// Here no fixed body follows the header; the given reason appears on the next line
		/// instead.
		/// </summary>
		public InstallPackagesNotAvailableException(string reason) : base($"{header}\n{reason}") { }
	}

	public class InstallConfigFileException : FileNotFoundException
	{
		private const string message = "Install setup error:\nInstall config file is not exists\n";

		public InstallConfigFileException(string path) : base(message + path) { }
		public InstallConfigFileException() : base(message) { }
	}

	public class SiteInfoException : FileNotFoundException
	{
		private const string fileName = "Norlelia.Common.dll";
		private const string message = "Install setup error:\nCannot retrieve site information\n";

		public SiteInfoException(string path) : base(message + path) { }
		/// <summary>
		/// Without a path, the message ends with the file name held in fileName.
		/// </summary>
		public SiteInfoException() : base(message + fileName) { }
	}

	public class ConfigurationPrerequisiteException : System.Exception
	{
		private const string message =
			"Configuration setup error:\nInstalled components/software have an outdated/incorrect version or are in the incorrect state.\nIn order to start the update, please upgrade or fix them.";

		public ConfigurationPrerequisiteException() : base(message) {}
	}

	public class ConnectionStringException : System.Exception
	{
		private const string baseMessage = "Check connection string";

		public ConnectionStringException() : base(baseMessage) { }

		/// <summary>
		/// Appends the detail after a colon, giving messages of the form "Check connection string:
		/// detail".
		/// </summary>
		public ConnectionStringException(string message) : base($"{baseMessage}: {message}")
		{
		}
	}
}
