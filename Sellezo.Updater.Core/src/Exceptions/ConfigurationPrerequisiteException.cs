/*
 * Signals outdated or broken installed components, using one fixed message that tells the user to
 * upgrade or fix them before updating.
 */
namespace Sellezo.Updater.Exceptions;

using System;

public class ConfigurationPrerequisiteException : Exception
{
	private const string message = "Configuration setup error:\n" +
		"Installed components/software have an outdated/incorrect version or are in the incorrect state.\n" +
		"In order to start the update, please upgrade or fix them.";

	public ConfigurationPrerequisiteException() : base(message) { }
}
