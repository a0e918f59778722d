namespace Sellezo.Updater.Configuration;

public enum ApplicationType
{
	NetFramework,
	NetFx,
	NetCore,
	Net6,
	Net
}
