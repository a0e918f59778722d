// Stand-in for the product's Norlelia.Common.dll: an assembly whose version is the site's version.
namespace Norlelia.Common;

public static class SiteVersion
{
	public static Version Current => typeof(SiteVersion).Assembly.GetName().Version!;
}
