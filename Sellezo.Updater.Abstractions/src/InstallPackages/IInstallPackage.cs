/*
 * Describes installing one package on one site: it pairs site and package data and offers print,
 * validate, run-scenario and print-result steps.
 */
namespace Sellezo.Updater.InstallPackages
{
    public interface IInstallPackage
    {
        public ISiteInfo SiteInfo { get; set; } // сайт, для которого пакет устанавливается
        public IPkgInfo PkgInfo { get; set; } // информация о пакете для доставки на сайт.
        void PrintInfo();
        void Validate();
        bool ExecuteScenario();
        void PrintResult(bool result);
    }
}
