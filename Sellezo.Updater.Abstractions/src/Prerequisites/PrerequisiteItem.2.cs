namespace Sellezo.Updater.Prerequisites;

public class PrerequisiteItem
{
	public string Name { get; set; }

	public string ExpectedVersion { get; set; }

	public string AppType { get; set; }

	public string HostingType { get; set; }

	public string DbEngineType { get; set; }

	public string Url { get; set; }
}
