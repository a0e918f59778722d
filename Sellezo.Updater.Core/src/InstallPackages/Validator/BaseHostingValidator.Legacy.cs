/*
 * Maps a hosting type to its validator: IIS gets an IisValidator and every other type gets null,
 * which callers must handle.
 */
using Sellezo.Updater.Hosting;

namespace Sellezo.Updater.InstallPackages.Validator;

public abstract class BaseHostingValidator : IInstallPackageValidator
{
    public abstract bool Execute(IInstallPackage installPackage);

    public static IInstallPackageValidator Create(HostingType hostingType)
    {
        return hostingType switch
        {
            HostingType.IIS => new IisValidator(),
            _ => null,
        };
    }
}
