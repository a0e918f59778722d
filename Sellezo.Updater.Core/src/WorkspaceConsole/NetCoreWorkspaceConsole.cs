using System.Diagnostics;
using System.IO;
using Sellezo.Updater.Configuration;

namespace Sellezo.Updater.WorkspaceConsole
{
    public class NetCoreWorkspaceConsole : BaseWorkspaceConsole
    {

        public override string Directory => Path.Combine(WebAppRootDirectory, "WorkspaceConsole");

        public override string FileName => "Norlelia.Tools.WorkspaceConsole.dll";
        

        public override ApplicationType ApplicationType => ApplicationType.NetCore;

        public NetCoreWorkspaceConsole(string webAppRootDirectory) : base(webAppRootDirectory)
        {
        }

        public override ProcessStartInfo GetStartInfo(string arguments)
        {
            return new ProcessStartInfo
            {
                FileName = "dotnet",
                Arguments = "\"" + FilePath + "\" " + arguments,
                UseShellExecute = false,
                RedirectStandardOutput = false
            };
        }

        public override void Prepare()
        {
        }

    }
}
