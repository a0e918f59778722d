namespace Sellezo.Updater.Hosting;

public interface IHosting
{
	void Start();

	void Stop();
}
