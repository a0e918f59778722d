namespace Sellezo.Updater.Hosting;

/// <summary>
/// Host type of Sellezo application
/// </summary>
public enum HostingType
{
	/// <summary>
	/// IIS Hosting (On-premise)
	/// </summary>
	IIS,

	/// <summary>
	/// Kestrel Hosting (Docker hosting, .Net Core)
	/// </summary>
	Kestrel,
}
