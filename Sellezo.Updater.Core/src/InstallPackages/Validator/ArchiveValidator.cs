/*
 * Unpacks a package's binaries archive into its web root. First it confirms the zip exists and can
 * be opened. It then deletes any previous web root and extracts the archive afresh. Every failure
 * is logged and turned into false rather than thrown to the caller.
 */
namespace Sellezo.Updater.InstallPackages.Validator;

using System;
using System.IO;
using System.IO.Compression;

public class ArchiveValidator : IInstallPackageValidator
{
	public static IUpdaterLogger Logger { get; set; } = new NoOpLogger();

	/// <summary>
	/// Throws when the package has no zip path. The error is logged and rethrown when the archive
	/// cannot be opened or its entry list cannot be read.
	/// </summary>
	private static string GetInstallPackageFilePath(IPkgInfo pkgInfo)
	{
		var zipPath = pkgInfo.ZipPath;
		if (string.IsNullOrWhiteSpace(zipPath))
		{
			throw new FileNotFoundException("No one *.zip found");
		}

		Logger.WriteLineDebug($"\t\tzip was found at '{zipPath}'");

		Logger.WriteLineDebug("\t\tChecking zip for validity:");
		try
		{
			using (var zip = ZipFile.OpenRead(zipPath))
			{
				// Reading the entry list forces the archive's directory to be parsed, which
				// exposes a damaged archive before extraction starts.
				_ = zip.Entries;
				Logger.WriteLineInfo("\t\tChecking zip for validity: valid");
			}
		}
		catch
		{
			Logger.WriteLineError("\t\tChecking zip for validity: broken");
			throw;
		}
		
		return zipPath;
	}

	private static void PrepareAppDirectory(IPkgInfo pkgInfo, string zip)
	{
		var dir = pkgInfo.WebRootDirectory;
		Logger.WriteLineDebug($"\t\tUnpacking app to '{dir}'");

		var directoryInfo = new DirectoryInfo(dir);
		if (directoryInfo.Exists)
		{
			Logger.WriteLineWarning("\t\tUnpacking app: directory already exists, deleting first");
			// The old web root is removed recursively so that extraction starts from an empty
			// folder; files from the previous version cannot remain.
			directoryInfo.Delete(true);
		}
			
		ZipFile.ExtractToDirectory(zip, dir);
		Logger.WriteLineInfo("\t\tUnpacking app: success");
	}

	public bool Execute(IInstallPackage installPackage)
	{
		var result = false;
		try
		{
			Logger.WriteLineDebug("\tUnpacking:");

			var pkgInfo = installPackage.PkgInfo;
			var installationPackageFilePath = GetInstallPackageFilePath(pkgInfo);
			// Extraction runs only after the archive has passed the open check.
			PrepareAppDirectory(pkgInfo, installationPackageFilePath);

			Logger.WriteLineInfo("\tUnpacking: successful");
			result = true;
		}
		catch (Exception exception)
		{
			Logger.WriteLineError($"\tUnpacking: {exception.Message}");
		}
		
		return result;
	}
}
