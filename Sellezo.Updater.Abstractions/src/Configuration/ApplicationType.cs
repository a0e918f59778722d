/*
 * Lists the application kinds the updater tells apart. NetFx is documented as equal to
 * NetFramework but is a separate value, so comparisons must check both.
 */
namespace Sellezo.Updater.Configuration;

public enum ApplicationType
{
	/// <summary>
	/// ASP.NET Application
	/// </summary>
	NetFramework,

	/// <summary>
	/// Same as <see cref="NetFramework"/>
	/// </summary>
	NetFx,

	/// <summary>
	/// ASP.NET Core Application
	/// </summary>
	NetCore,

	/// <summary>
	/// .NET 6.0 Application
	/// </summary>
	Net6,

	/// <summary>
	/// .NET Application
	/// </summary>
	Net
}
