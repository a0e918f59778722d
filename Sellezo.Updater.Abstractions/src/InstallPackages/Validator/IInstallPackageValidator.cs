/*
 * Checks an install package and reports pass or fail.
 */
namespace Sellezo.Updater.InstallPackages.Validator
{
    public interface IInstallPackageValidator
    {
        bool Execute(IInstallPackage installPackage);
    }
}
