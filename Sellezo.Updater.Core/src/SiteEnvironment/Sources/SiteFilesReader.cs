/*
 * Reads three facts about a deployed site straight from its web root, without running it: the
 * application type, whether web.config declares an aspNetCore element, and the version of the
 * version assembly. Each method returns a SourceValue that is found, missing or unreadable and
 * carries the path it consulted, so a caller can name the file it needed. The methods share no
 * state. ReadVersion takes the application type as input because the bin directory it searches
 * comes from GetBinDirectory for that type.
 */
using Sellezo.Updater.Configuration;
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using static Sellezo.Updater.SiteLayout;

namespace Sellezo.Updater.SiteEnvironment.Sources;

/// <summary>
/// Reads values from the deployed site's static files: whether <c>web.config</c> declares the
/// <c>aspNetCore</c> module, the application type, and the version read from the binaries.
/// </summary>
public static class SiteFilesReader
{
	/// <summary>
	/// Reads the application type from the files in <paramref name="webRootDirectory"/>: the .NET host file
	/// versus the .NET Framework application directory.
	///
	/// <para>When both or neither are present, no type is reported and the reason is returned instead.</para>
	/// </summary>
	/// <param name="webRootDirectory">The resolved web root directory; the caller has already checked it exists.</param>
	/// <returns>.NET or .NET Framework when exactly one application is present, otherwise the reason there is not.</returns>
	public static SourceValue ReadApplicationType(string webRootDirectory)
	{
		// Only existence is tested: the .NET side is a single host file and the .NET Framework
		// side is a directory, so a directory that happens to carry the host file name would not
		// count as .NET.
		string netHostApp = Path.Combine(webRootDirectory, NetHostFileName);
		string netFrameworkApp = Path.Combine(webRootDirectory, NetFrameworkAppDirectoryName);
		bool isNet = File.Exists(netHostApp);
		bool isNetFramework = Directory.Exists(netFrameworkApp);

		// Both markers together are ambiguous, so no type is chosen and the value is reported
		// missing against the web root itself.
		if (isNet && isNetFramework)
		{
			return SourceValue.Missing(webRootDirectory, $"'{webRootDirectory}' contains both " +
				$"'{NetHostFileName}' (.NET) and '{NetFrameworkAppDirectoryName}' (.NET Framework)");
		}

		if (isNet)
		{
			// The source recorded is the host file path, not the web root, so messages point at
			// the file that decided the type.
			return SourceValue.Found("NetCore", netHostApp);
		}

		if (isNetFramework)
		{
			return SourceValue.Found("NetFramework", netFrameworkApp);
		}

		// An empty or unrelated web root ends here, again keyed on the web root path.
		return SourceValue.Missing(webRootDirectory, $"'{webRootDirectory}' contains neither " +
			$"'{NetHostFileName}' (.NET) nor '{NetFrameworkAppDirectoryName}' (.NET Framework)");
	}

	/// <summary>
	/// Determines whether <c>web.config</c> declares an <c>aspNetCore</c> element. A missing <c>web.config</c>
	/// reads as "False".
	///
	/// <para>A <c>web.config</c> that exists but cannot be read as XML is returned as unreadable, naming the file.</para>
	/// </summary>
	/// <param name="webRootDirectory">The resolved web root directory</param>
	/// <returns>"True" or "False" as text, or an unknown naming the offending file</returns>
	public static SourceValue ReadIisModule(string webRootDirectory)
	{
		string webConfigPath = Path.Combine(webRootDirectory, "Web.config");
		if (!File.Exists(webConfigPath))
		{
			// A missing web.config counts as a definite "False" (found), not as missing, so
			// callers need not handle that case separately.
			return SourceValue.Found(bool.FalseString, webConfigPath);
		}

		try
		{
			XmlDocument webConfig = new XmlDocument();
			webConfig.Load(webConfigPath);
			// The XPath "//aspNetCore" matches an element of that exact, case-sensitive name at
			// any depth, not only under a particular section.
			bool hasAspNetCoreModule = webConfig.SelectSingleNode("//aspNetCore") != null;
			return SourceValue.Found(hasAspNetCoreModule ? bool.TrueString : bool.FalseString, webConfigPath);
		}
		catch (Exception ex) when (ex is XmlException || ex is IOException || ex is UnauthorizedAccessException)
		{
			// Only XML parse, I/O and access errors become unreadable values; any other exception
			// propagates to the caller.
			return SourceValue.Unreadable(webConfigPath, webConfigPath, ex);
		}
	}

	/// <summary>
	/// Reads the version of the version assembly in the bin directory of <paramref name="webRootDirectory"/>
	/// for <paramref name="applicationType"/>, using <see cref="AssemblyName.GetAssemblyName"/>, and trims it
	/// to major.minor.build.
	/// </summary>
	/// <param name="webRootDirectory">The resolved web root directory; the caller has already checked it exists.</param>
	/// <param name="applicationType">Which bin directory to read the assembly from.</param>
	/// <param name="assemblyVersion">
	/// The full <see cref="Version"/> read from the assembly when it is readable; otherwise null.
	/// </param>
	/// <returns>
	/// major.minor.build from the assembly when it exists and its manifest is readable, otherwise the reason:
	/// the assembly was not found, has no version, or could not be read.
	/// </returns>
	public static SourceValue ReadVersion(
		string webRootDirectory, ApplicationType applicationType, out Version? assemblyVersion)
	{
		// Set before any early return, so the out value is null on every path that does not reach
		// a readable manifest.
		assemblyVersion = null;
		string applicationDirectory = GetBinDirectory(webRootDirectory, applicationType);
		string assemblyPath = Path.Combine(applicationDirectory, VersionAssemblyFileName);
		if (!File.Exists(assemblyPath))
		{
			return SourceValue.Missing(assemblyPath, $"'{assemblyPath}' was not found");
		}

		try
		{
			// GetAssemblyName reads the manifest without loading the assembly into this process.
			AssemblyName assemblyName = AssemblyName.GetAssemblyName(assemblyPath);
			assemblyVersion = assemblyName.Version;
			if (assemblyVersion == null)
			{
				return SourceValue.Missing(assemblyPath, $"'{assemblyPath}' has no version");
			}

			// For a manifest version 7.18.4.1234 the value is "7.18.4", while the source keeps the
			// full version as "path (7.18.4.1234)".
			return SourceValue.Found(assemblyVersion.ToString(3), $"{assemblyPath} ({assemblyVersion})");
		}
		catch (Exception ex) when (ex is BadImageFormatException || ex is IOException || ex is UnauthorizedAccessException)
		{
			// BadImageFormatException covers a file that exists but is not a managed assembly.
			return SourceValue.Unreadable(assemblyPath, assemblyPath, ex);
		}
	}
}
