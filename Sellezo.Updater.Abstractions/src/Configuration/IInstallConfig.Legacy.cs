/*
 * Exposes install settings through a string-keyed indexer, plus replaceable parameter and
 * backup-parameter dictionaries and the application and hosting types.
 */
using System.Collections.Generic;
using Sellezo.Updater.Hosting;

namespace Sellezo.Updater.Configuration;

public interface IInstallConfig
{
	string this[string key] { get; }

	Dictionary<string, string> Params { get; set; }

	Dictionary<string, string> BackupParams { get; set; }

	ApplicationType ApplicationType { get; }

	HostingType HostingType { get; }
}
