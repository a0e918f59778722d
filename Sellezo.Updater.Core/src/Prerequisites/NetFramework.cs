/*
 * Checks the .NET Framework 4.x install on Windows by reading the Release value from the 32-bit
 * registry view and comparing it with the lowest release number listed for the expected version
 * name. The table is used both ways: actual release to display name, and expected name to minimum
 * release.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace Sellezo.Updater.Prerequisites
{
	public class NetFramework : BasePrerequisite
	{
		private const string regPath = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\";

		public string ActualRelease { get; private set; }
		public string ExpectedRelease { get; private set; }

		private readonly Dictionary<string, string> versions = new Dictionary<string, string>
		{
			{"528049", "4.8"}, {"528040", "4.8"},
			{"461814", "4.7.2"}, {"461808", "4.7.2"},
			{"461310", "4.7.1"}, {"461308", "4.7.1"},
			{"460805", "4.7"}, {"460798", "4.7"},
			{"394806", "4.6.2"}, {"394802", "4.6.2"},
			{"394757", "4.6.2 Preview"}, {"394748", "4.6.2 Preview"}, {"394747", "4.6.2 Preview"},
			{"394271", "4.6.1"}, {"394254", "4.6.1"},
			{"393297", "4.6"}, {"393295", "4.6"}, {"393292", "4.6 RC2"}, {"393273", "4.6 RC1"}, {"381029", "4.6 Preview"},
			{"379893", "4.5.2"},
			{"378675", "4.5.1"},
			{"378389", "4.5"}
		};

		public NetFramework(string expectedVersion, ISiteInfo siteInfo) : base(expectedVersion, siteInfo)
		{
			this.ActualRelease = GetActualRelease();
			this.ActualVersion = GetVersionFromRelease(ActualRelease);

			// The smallest release of the expected version, so every build of it passes.
			this.ExpectedRelease = versions.Where(v => v.Value.Equals(base.ExpectedVersion)).Select(v => v.Key)
				.OrderBy(int.Parse).FirstOrDefault() ?? "0";
		}

		private static string GetActualRelease()
		{
			if (!OperatingSystem.IsWindows())
			{
				// The registry exists only on Windows, so on other platforms this item fails.
				throw new PlatformNotSupportedException();
			}

			using (var parentKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
			using (var netFramework = parentKey.OpenSubKey(regPath))
			{
				return netFramework?.GetValue("Release").ToString();
			}
		}

		private string GetVersionFromRelease(string release)
		{
			versions.TryGetValue(release, out var result);
			if (string.IsNullOrEmpty(result))
			{
				// An unknown release above the largest listed key, compared as strings, shows as
				// that key's name plus '+', e.g. '533320' gives '4.8+'; otherwise the result stays
				// null.
				var maxver = versions.Keys.Max(int.Parse).ToString();
				if (string.Compare(release, maxver, StringComparison.InvariantCultureIgnoreCase) > 0)
				{
					result = versions[maxver] + "+";
				}
			}

			return result;
		}

		public override bool Check()
		{
			var expectedRelease = int.Parse(ExpectedRelease);
			// An expected name absent from the table leaves ExpectedRelease at '0', which always
			// fails; e.g. expected '4.7.2' needs at least 461808.
			return int.Parse(ActualRelease) >= expectedRelease && expectedRelease != 0;
		}

		public override string ToString()
		{
			return $".NET Framework version: expected '{base.ExpectedVersion}', actual '{ActualVersion}'";
		}
	}
}
