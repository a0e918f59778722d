namespace Sellezo.Updater.InstallPackages
{
	/// <summary>
	/// Whether the update packages required to update the site are on disk.
	/// </summary>
	public enum InstallPackagesState
	{
		/// Every required package and scenario is present.
		Available = 0,

		/// A required package or scenario is missing.
		Missing = 1,

		/// A package exists, but only of a version older than the installed site version.
		Outdated = 2
	}
}
