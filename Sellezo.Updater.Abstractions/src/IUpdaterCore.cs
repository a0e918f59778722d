using Sellezo.Updater.Common;

namespace Sellezo.Updater;

public interface IUpdaterCore : IUpdateOrchestrator, IDisposable
{
}
