/*
 * Checks an install package and returns a true or false verdict.
 */
namespace Sellezo.Updater.InstallPackages.Validator;

public interface IInstallPackageValidator
{
	bool Execute(IInstallPackage installPackage);
}
