/*
 * Signals an empty install packages directory, appending the path after the fixed message when one
 * is given.
 */
namespace Sellezo.Updater.Exceptions
{
	using System;

	public class InstallPackagesCountException : Exception
	{
		private const string message = "Install setup error:\n" + "Install packages directory is empty\n";

		public InstallPackagesCountException(string path) : base(message + path) { }

		public InstallPackagesCountException() : base(message) { }

	}
}
