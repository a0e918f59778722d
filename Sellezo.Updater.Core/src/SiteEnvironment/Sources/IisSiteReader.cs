/*
 * Looks up the local IIS applications that serve a site folder and wraps the outcome in IisLookup.
 * IisLookup keeps three cases apart: a machine without IIS, a lookup that failed, and one that
 * finished. The IIS check runs first and decides whether the server manager is called at all. Both
 * are injected so they can be replaced, and the parameterless constructor passes the real ones.
 */
namespace Sellezo.Updater.SiteEnvironment.Sources;

using System.IO;
using Sellezo.Updater.Hosting;

/// <summary>
/// Reads the applications of the local IIS server which serve a site.
/// </summary>
public sealed class IisSiteReader
{
    /// <summary>
    /// Every lookup is made against this local server name.
    /// </summary>
    private const string LocalWebServer = "localhost";

    private readonly IServerManagerWrapper _serverManager;
    private readonly Func<bool> _isIisInstalled;

    public IisSiteReader()
        : this(new ServerManagerWrapper(), IsIisInstalledOnThisMachine)
    {
    }

    public IisSiteReader(IServerManagerWrapper serverManager, Func<bool> isIisInstalled)
    {
        _serverManager = serverManager ?? throw new ArgumentNullException(nameof(serverManager));
        _isIisInstalled = isIisInstalled ?? throw new ArgumentNullException(nameof(isIisInstalled));
    }

    /// <summary>
    /// Whether IIS is installed on this machine: its
    /// <c>applicationHost.config</c> lies in the system directory.
    /// </summary>
    public static bool IsIisInstalledOnThisMachine() =>
        OperatingSystem.IsWindows() && File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "inetsrv", "config", "applicationHost.config"));

    public IisLookup Find(string webRootDirectory)
    {
        // Without IIS the server manager is never called, so such a machine yields no error.
        if (_isIisInstalled.Invoke() is false)
        {
            return IisLookup.NotInstalled();
        }

        try
        {
            return IisLookup.Found(_serverManager.FindApplications(LocalWebServer, webRootDirectory));
        }
        catch (Exception exception)
        {
            // Any exception from the lookup becomes a Failed result that keeps only its message,
            // so Find never throws from the lookup itself.
            return IisLookup.Failed(exception.Message);
        }
    }
}

/// <summary>
/// The outcome of looking up a site among the local IIS applications.
/// The two empty results must not be mixed up: a machine without IIS is
/// not the same as one whose installation was damaged.
/// </summary>
public sealed class IisLookup
{
    /// <summary>
    /// Whether IIS is installed on this machine.
    /// </summary>
    public bool IsInstalled { get; private init; }

    /// <summary>
    /// The applications of the server which serve the site: empty, when
    /// the lookup did not finish, see <see cref="Error"/>.
    /// </summary>
    public IReadOnlyCollection<IisApplicationInfo> Applications { get; private init; } = Array.Empty<IisApplicationInfo>();

    /// <summary>
    /// Why the applications are unknown, because the lookup did not finish.
    /// </summary>
    public string? Error { get; private init; }

    /// <summary>
    /// Leaves IsInstalled false, Applications empty and Error null.
    /// </summary>
    public static IisLookup NotInstalled() => new();

    /// <summary>
    /// Failed and Found both mark IIS as installed. Only Failed sets Error, which tells an
    /// unfinished lookup from one that found no applications.
    /// </summary>
    public static IisLookup Failed(string error) => new() { IsInstalled = true, Error = error };

    /// <summary>
    /// A null collection becomes empty, so Applications is never null.
    /// </summary>
    public static IisLookup Found(IReadOnlyCollection<IisApplicationInfo> applications) =>
        new() { IsInstalled = true, Applications = applications ?? Array.Empty<IisApplicationInfo>() };
}
