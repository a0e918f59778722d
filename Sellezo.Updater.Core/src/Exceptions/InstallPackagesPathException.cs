/*
 * Signals a missing install packages directory, appending the path after the fixed message when
 * one is given.
 */
namespace Sellezo.Updater.Exceptions
{
	using System.IO;

	public class InstallPackagesPathException : DirectoryNotFoundException
	{
		private const string message = "Install setup error:\n" + "Install packages directory is not exists\n";

		public InstallPackagesPathException(string path) : base(message + path) { }

		public InstallPackagesPathException() : base(message) { }

	}
}
