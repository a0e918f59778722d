/*
 * Reuses NetCore unchanged, passing both constructor arguments through; only the readable result
 * line differs.
 */
namespace Sellezo.Updater.Prerequisites
{
    public class Net : NetCore
    {
        public Net(string expectedVersion, ISiteInfo siteInfo) : base(expectedVersion, siteInfo)
        {
        }

        public override string ToString()
        {
            // ExpectedVersion and ActualVersion are inherited from NetCore.
            return $".NET (x64) version: expected '{ExpectedVersion}', actual '{ActualVersion}'";
        }
    }
}
