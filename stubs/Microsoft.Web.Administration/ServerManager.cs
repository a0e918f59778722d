// Stands in for the IIS administration client library (Microsoft.Web.Administration), which is not
// served here. IIS does not run on this machine, so the server manager opens with no sites and no
// application pools; only the members the updater calls exist.
namespace Microsoft.Web.Administration;

public enum ObjectState { Starting, Started, Stopping, Stopped, Unknown }

/// <summary>A list whose string indexer finds an item by name and gives null when it is absent.</summary>
public class NamedCollection<T> : List<T>
{
	private readonly Func<T, string> _name;

	internal NamedCollection(Func<T, string> name) => _name = name;

	public T this[string name] => this.FirstOrDefault(x => string.Equals(_name(x), name, StringComparison.OrdinalIgnoreCase));
}

public class ServerManager : IDisposable
{
	public NamedCollection<Site> Sites { get; } = new(s => s.Name);

	public NamedCollection<ApplicationPool> ApplicationPools { get; } = new(p => p.Name);

	public void Dispose() { }
}

public class Site
{
	public string Name { get; set; }
	public ObjectState State { get; set; } = ObjectState.Stopped;
	public List<Binding> Bindings { get; } = new();
	public List<Application> Applications { get; } = new();

	public ObjectState Start() => State = ObjectState.Started;
	public ObjectState Stop() => State = ObjectState.Stopped;
}

public class Binding
{
	public string Protocol { get; set; }
}

public class Application
{
	public string Path { get; set; }
	public string ApplicationPoolName { get; set; }
	public NamedCollection<VirtualDirectory> VirtualDirectories { get; } = new(d => d.Path);
}

public class VirtualDirectory
{
	public string Path { get; set; }
	public string PhysicalPath { get; set; }
}

public class ApplicationPool
{
	public string Name { get; set; }
	public ObjectState State { get; set; } = ObjectState.Stopped;
	public bool Enable32BitAppOnWin64 { get; set; }
	public string ManagedRuntimeVersion { get; set; }

	public ObjectState Start() => State = ObjectState.Started;
	public ObjectState Stop() => State = ObjectState.Stopped;
}
