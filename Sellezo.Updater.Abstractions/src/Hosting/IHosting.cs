/*
 * Starts and stops hosting of a site's application.
 */
using Sellezo.Updater.DbRepositories;

namespace Sellezo.Updater.Hosting;

public interface IHosting
{
	void Start();
	void Stop();
}
