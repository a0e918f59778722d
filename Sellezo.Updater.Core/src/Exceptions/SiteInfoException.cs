/*
 * Signals that site information could not be read; without an argument the message names a fixed
 * file, otherwise the given path.
 */
namespace Sellezo.Updater.Exceptions
{
	using System.IO;

	public class SiteInfoException : FileNotFoundException
	{
		private const string fileName = "Terrasoft.Common.dll";

		private const string message = "Install setup error:\n"
			+ "Cannot retrieve site information\n";


		public SiteInfoException(string path) : base(message + path) { }

		public SiteInfoException() : base(message + fileName) { }

	}
}
