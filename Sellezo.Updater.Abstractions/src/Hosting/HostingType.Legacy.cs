/*
 * Tells whether the web application is hosted under IIS or Kestrel.
 */
namespace Sellezo.Updater.Hosting;

public enum HostingType
{
	IIS,
	Kestrel
}
