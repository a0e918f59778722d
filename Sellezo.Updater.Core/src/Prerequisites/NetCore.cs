/*
 * Checks the installed .NET SDK: NetCoreVersion runs 'dotnet --list-sdks', takes the highest
 * listed SDK version and compares it with the expected one. NetCore builds both versions in its
 * constructor, so the process runs when the item is created. Check passes when the actual version
 * is equal or newer, and only then sets machine-level CLI environment variables.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Linq;
using Sellezo.Updater;

namespace Sellezo.Updater.Prerequisites
{
	public class NetCoreVersion : IComparable
	{
		private readonly Version version;

		public NetCoreVersion(string versionString)
		{
			// Blank input becomes 0.0, which ToString shows as the not-available marker.
			version = string.IsNullOrWhiteSpace(versionString) ? new Version() : new Version(versionString);
		}

		private static string GetVersionString()
		{
			var processStartInfo = new ProcessStartInfo
			{
				FileName = "dotnet",
				Arguments = "--list-sdks",
				RedirectStandardOutput = true
			};

			using (var process = new Process { StartInfo = processStartInfo })
			{
				try
				{
					process.Start();
					process.WaitForExit();
					var output = process.StandardOutput.ReadToEnd();
					process.Close();

					var rows = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

					// Matches a version number followed by a bracketed install path, e.g. '8.0.204
					// [C:\Program Files\dotnet\sdk]' yields '8.0.204'; rows that do not match
					// contribute an empty string that does not parse.
					var regex = new Regex("(?<version>[0-9.]+)(\\s)+(?<path>\\[[\\w:\\s\\/\\\\\\.\\-]+\\])");
					return rows.Select(row => regex.Match(row))
						.Select(m => m.Groups["version"].Value)
						.MaxBy(v => Version.TryParse(v, out var parsed) ? parsed : null);
				}
				catch
				{
					// Any failure, including a missing dotnet executable, surfaces with this
					// single message.
					throw new Exception("Exception while executing 'dotnet --list-sdks'");
				}
			}
		}

		public override string ToString()
			=> version != new Version() ? version.ToString() : BasePrerequisite.notAvailableVersion;

		public int CompareTo(object obj)
		{
			if (!(obj is NetCoreVersion other))
			{
				// Anything that is not a NetCoreVersion sorts below this one.
				return 1;
			}

			return version.CompareTo(other.version);
		}

		public static NetCoreVersion GetActualVersion()
		{
			var versionString = GetVersionString();
			return new NetCoreVersion(versionString);
		}
	}

	public class NetCore : BasePrerequisite
	{
		/// <summary>
		/// These shadow the inherited string properties, so code holding a BasePrerequisite
		/// reference sees the strings instead.
		/// </summary>
		public NetCoreVersion ActualVersion { get; set; }
		public NetCoreVersion ExpectedVersion { get; set; }

		public NetCore(string expectedVersion, ISiteInfo siteInfo) : base(expectedVersion, siteInfo)
		{
			this.ActualVersion = NetCoreVersion.GetActualVersion();
			this.ExpectedVersion = new NetCoreVersion(expectedVersion);
		}

		private static void DisableTelemetry()
		{
			try
			{
				Environment.SetEnvironmentVariable("DOTNET_CLI_TELEMETRY_OPTOUT", "1", EnvironmentVariableTarget.Machine);
				Environment.SetEnvironmentVariable("DOTNET_SKIP_FIRST_TIME_EXPERIENCE", "1", EnvironmentVariableTarget.Machine);
			}
			catch (Exception e)
			{
				Logger.WriteLineException(e);
			}
		}

		public override bool Check()
		{
			var checkResult = this.ActualVersion.CompareTo(this.ExpectedVersion) >= 0;
			if (checkResult)
			{
				DisableTelemetry();
			}

			return checkResult;
		}

		public override string ToString()
		{
			return $".NET Core (x64) version: expected '{ExpectedVersion}', actual '{ActualVersion}'";
		}
	}
}
