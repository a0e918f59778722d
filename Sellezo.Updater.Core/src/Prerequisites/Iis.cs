/*
 * IIS prerequisite: the installed version is read once at construction, and Check passes when it
 * is equal to or higher than the expected version.
 */
namespace Sellezo.Updater.Prerequisites;

public class Iis : BasePrerequisite
{
    public IisVersion ActualVersion { get; set; }
    public IisVersion ExpectedVersion { get; set; }

    public Iis(string expectedVersion, ISiteInfo siteInfo)
        : base(expectedVersion, siteInfo)
    {
        ActualVersion = IisVersion.GetActualVersion();
        ExpectedVersion = new IisVersion(expectedVersion);
    }

    public override bool Check()
    {
        return ActualVersion.CompareTo(ExpectedVersion) >= 0;
    }

    public override string ToString()
    {
        return $"IIS version: expected '{ExpectedVersion}', actual '{ActualVersion}'";
    }
}
