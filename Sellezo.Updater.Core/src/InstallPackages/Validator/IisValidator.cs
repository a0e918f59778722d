/*
 * Grants full-control allow rules to the current Windows user and the IIS_IUSRS group on the conf
 * and Norlelia.Configuration/Pkg folders under the package's web app root. It creates those
 * folders first if they are absent. It works only on Windows; elsewhere every entry point throws
 * PlatformNotSupportedException. Execute turns any failure into a logged error and a false result.
 */
namespace Sellezo.Updater.InstallPackages.Validator;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

public class IisValidator : IInstallPackageValidator
{
	public static IUpdaterLogger Logger { get; set; } = new NoOpLogger();

	private static IEnumerable<string> GetPaths(string webAppRootDirectory)
	{
		return new[] { "conf", "Norlelia.Configuration/Pkg" }
			.Select(dir => Path.Combine(webAppRootDirectory, dir));
	}

	private static IEnumerable<string> GetUsers()
	{
		if (!OperatingSystem.IsWindows())
		{
			throw new PlatformNotSupportedException();
		}

		var currentUser = WindowsIdentity.GetCurrent().Name;
		var iis = "IIS_IUSRS";

		return new[] { currentUser, iis };
	}
	
	/// <summary>
	/// The new rule is added to the folder's existing ACL and written back, so rules already
	/// present are kept; the files and subfolders inside inherit it.
	/// </summary>
	private static void AddAccessRule(string path, string userName, FileSystemRights rights, AccessControlType type)
	{
		if (!OperatingSystem.IsWindows())
		{
			throw new PlatformNotSupportedException();
		}

		var dirInfo = new DirectoryInfo(path);

		var dirAcl = dirInfo.GetAccessControl();
		var accessRule = new FileSystemAccessRule(userName, rights,
			InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, type);

		dirAcl.AddAccessRule(accessRule);
		dirInfo.SetAccessControl(dirAcl);
	}

	public bool Execute(IInstallPackage installPackage)
	{
		if (!OperatingSystem.IsWindows())
		{
			throw new PlatformNotSupportedException();
		}

		var result = false;
		// Rules applied before a failing pair stay in place; nothing is rolled back.
		try
		{
			var paths = GetPaths(installPackage.PkgInfo.WebAppRootDirectory);
			var users = GetUsers();

			// Every folder is paired with every user: 2 folders × 2 users gives 4 rules.
			var combinations = paths.SelectMany(path => users, (path, user) => (path, user));

			foreach (var (path, user) in combinations)
			{
				// The folder must exist before its ACL can be read and changed.
				path.EnsureDirectoryExists();
				AddAccessRule(
					path: path, 
					userName: user, 
					rights: FileSystemRights.FullControl, 
					type: AccessControlType.Allow);
			}

			Logger.WriteLineInfo("\tAccess for folders: successful");
			result = true;
		}
		catch (Exception exception)
		{
			Logger.WriteLineError($"\tAccess for folders: {exception.Message}");
		}
		
		return result;
	}
}
