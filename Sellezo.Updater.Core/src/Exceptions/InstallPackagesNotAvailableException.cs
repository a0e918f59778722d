/*
 * Signals that no usable install packages were obtained, placing the reason on the line after a
 * fixed header.
 */
namespace Sellezo.Updater.Exceptions;

using System;

/// <summary>
/// Thrown when no usable install packages could be obtained for the current site.
/// </summary>
public class InstallPackagesNotAvailableException : Exception
{
	private const string header = "Install setup error:";

	public InstallPackagesNotAvailableException(string reason)
		: base($"{header}\n{reason}")
	{
	}
}
