/*
 * Runs the configured prerequisite checks for a site. CheckPrerequisites takes the items from the
 * GetConfiguredPrerequisites delegate, keeps those whose application, hosting and engine filters
 * match the site, creates each prerequisite by reflection from its name, and logs one line per
 * item. It throws ConfigurationPrerequisiteException if any item failed, while the feature flag or
 * an empty filtered list ends the run early without throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Sellezo.Updater;
using Sellezo.Updater.Configuration;
using Sellezo.Updater.Exceptions;

namespace Sellezo.Updater.Prerequisites
{
	public static class SoftwareCheck
	{
		public static IUpdaterLogger Logger { get; set; } = new NoOpLogger();
		public static IFeatureProvider FeatureProvider { get; set; } = new NoOpFeatureProvider();
		public static Func<PrerequisiteItem[]> GetConfiguredPrerequisites { get; set; } = () => Array.Empty<PrerequisiteItem>();


		public static BasePrerequisite GetPrerequisite(string name, string version, ISiteInfo siteInfo)
		{
			var nameSpace = typeof(BasePrerequisite).Namespace;
			var assemblies = new[] { typeof(SoftwareCheck).Assembly, typeof(BasePrerequisite).Assembly }.Distinct();
			// Finds a type named like the item, ignoring case, in the Prerequisites namespace of
			// this assembly or of the one holding BasePrerequisite; e.g. 'sqlserver' resolves to
			// SqlServer.
			var type = assemblies
				.Select(assembly => assembly.GetTypes()
					.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase) && string.Equals(t.Namespace, nameSpace, StringComparison.OrdinalIgnoreCase)))
				.FirstOrDefault(t => t != null)
				?? throw new Exception($"Prerequisite '{name}' is not supported.");

			// The type needs a public constructor taking (string version, ISiteInfo siteInfo);
			// most of the prerequisites shown read their actual versions in that constructor, so
			// their failures arise during this call.
			return (Activator.CreateInstance(type, new object[] { version, siteInfo }) as BasePrerequisite) 
				?? throw new Exception($"Can't load prerequisite: name='{name}'; version='{version}'.");
		}


		private static List<PrerequisiteItem> GetPrerequisites(ISiteInfo siteInfo)
		{
			var args = GetConfiguredPrerequisites();
			return args.Where(item =>
			{
				// A blank filter field matches any site; otherwise the value must equal the site's
				// value, ignoring case.
				var isAppTypeMatch = string.IsNullOrWhiteSpace(item.AppType) || string.Equals(siteInfo.ApplicationType.ToString(), item.AppType, StringComparison.OrdinalIgnoreCase);
				var isHostingTypeMatch = string.IsNullOrWhiteSpace(item.HostingType) || string.Equals(siteInfo.HostingType.ToString(), item.HostingType, StringComparison.OrdinalIgnoreCase);
				var isDbEngineTypeMatch = string.IsNullOrWhiteSpace(item.DbEngineType) || string.Equals(siteInfo.DbEngineType, item.DbEngineType, StringComparison.OrdinalIgnoreCase);
				return isAppTypeMatch && isHostingTypeMatch && isDbEngineTypeMatch;
			}).ToList();
		}

		private static bool CheckPrerequisite(PrerequisiteItem item, ISiteInfo siteInfo)
		{
			var ok = false;
			try
			{
				var p = GetPrerequisite(item.Name, item.ExpectedVersion, siteInfo);
				ok = p.Check();

				var msg = $"\t{p}";
				if (ok)
				{
					Logger.WriteLineInfo(msg);
				}
				else
				{
					Logger.WriteLineError(msg);
				}

				if (!ok && !string.IsNullOrWhiteSpace(item.Url))
				{
					Logger.WriteLineError($"\t{item.Url}");
				}
			}
			catch (Exception ex)
			{
				// Activator wraps constructor exceptions in TargetInvocationException, so the
				// inner message is the useful one.
				var msg = ex.InnerException?.Message ?? ex.Message;
				Logger.WriteLineError($"\t{item.Name} exception: {msg}");
			}

			// Any exception counts as a failed item without stopping the others.
			return ok;
		}

		public static void CheckPrerequisites(ISiteInfo siteInfo)
		{
			if (FeatureProvider.GetFeature("SkipCheckPrerequisites"))
			{
				Logger.WriteLineDebug($"Checking prerequisites: skipped by feature\n");
				return;
			}

			var prerequisiteList = GetPrerequisites(siteInfo);
			if (prerequisiteList.Count == 0)
			{
				Logger.WriteLineWarning($"Checking prerequisites: skipped, no prerequisites found\n");
				return;
			}

			Logger.WriteLineInfo("Checking prerequisites:");
			var result = true;
			// The non-short-circuit &= still calls CheckPrerequisite for every item, so all
			// results are logged even after a failure.
			prerequisiteList.ForEach(p => result &= CheckPrerequisite(p, siteInfo));
			if (!result)
			{
				throw new ConfigurationPrerequisiteException();
			}

			Logger.WriteLineInfo("Checking prerequisites: successful\n");
		}
	}
}
