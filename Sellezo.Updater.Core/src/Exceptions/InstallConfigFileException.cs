/*
 * Signals a missing install config file; BaseInstallConfig throws it with the path appended before
 * reading any settings.
 */
namespace Sellezo.Updater.Exceptions
{
	using System.IO;

	public class InstallConfigFileException : FileNotFoundException
	{
		private const string message = "Install setup error:\n" + "Install config file is not exists\n";


		public InstallConfigFileException(string path) : base(message + path) { }

		public InstallConfigFileException() : base(message) { }

	}
}
