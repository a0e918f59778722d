/*
 * Maps a hosting type to its package validator: IIS gets an IisValidator, and any other type gets
 * null.
 */
namespace Sellezo.Updater.InstallPackages.Validator;

using Hosting;

public abstract class BaseHostingValidator : IInstallPackageValidator
{
	public static IInstallPackageValidator? Create(HostingType hostingType)
	{
		return hostingType switch
		{
			HostingType.IIS => new IisValidator(),
			_ => null
		};
	}


	public abstract bool Execute(IInstallPackage installPackage);
}
