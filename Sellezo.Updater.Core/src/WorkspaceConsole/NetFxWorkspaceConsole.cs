using System;
using System.Diagnostics;
using System.IO;
using Sellezo.Updater.Configuration;

namespace Sellezo.Updater.WorkspaceConsole
{
    /// <summary>
    /// Represents base class for work with Workspace Console of net framework.
    /// </summary>
    public class NetFxWorkspaceConsole : BaseWorkspaceConsole
    {
        public override string Directory => Path.Combine(WebAppRootDirectory, "DesktopBin", @"WorkspaceConsole\");

        public override string FileName => "Norlelia.Tools.WorkspaceConsole.exe";

        public override ApplicationType ApplicationType => ApplicationType.NetFramework;

        /// <summary>
        /// Initializes a new instance of the <see cref="NetFxWorkspaceConsole"> NetFxWorkspaceConsole</see> class.
        /// </summary>
        /// <param name="webAppRootDirectory">Path to web application root directory.</param>
        public NetFxWorkspaceConsole(string webAppRootDirectory) : base(webAppRootDirectory)
        {
        }

        /// <summary>
        /// Gets the system bits as a string.
        /// </summary>
        private static string GetSystemBitsString()
        {
            if (Environment.Is64BitOperatingSystem)
            {
                return "x64";
            }
            else
            {
                return "x86";
            }
        }

        /// <summary>
        /// Create Bin folder and move content from Roslyn.
        /// </summary>
        private void CreateBinAndMoveRoslyn()
        {
            string roslynDir = Path.Combine(Directory, "Roslyn\\");
            string binDir = Path.Combine(Directory, "Bin\\");
            System.IO.Directory.Move(roslynDir, binDir);
        }

        private void CopyWorkspaceConsoleFiles()
        {
            string systemBitsString = GetSystemBitsString();
            File.Copy(Path.Combine(Directory, systemBitsString + "\\" + FileName), FilePath, true);
        }

        private void CopyLibrariesFiles()
        {
            ExtendedFile.CopyFiles(Path.Combine(WebAppRootDirectory, "bin\\"), Directory, "*", false);
        }

        /// <summary>
        /// Open the command line and runs batch-file that prepare by Workspace Console.
        /// </summary>
        private void RunBatch()
        {
            string systemBitsString = GetSystemBitsString();
            string batchFileName = $"PrepareWorkspaceConsole.{systemBitsString}.bat";
            string batchFile = Path.Combine(Directory, batchFileName);
            if (!File.Exists(batchFile))
            {
                throw new FileNotFoundException($"Can't find prepare workspace console file for {systemBitsString}", batchFileName);
            }

            using (var process = new Process
            {
                StartInfo = {
                    FileName = batchFile,
                    WorkingDirectory = Directory,
                    Arguments = "< nul",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = false
                }
            })
            {
                process.Start();
                process.WaitForExit();
            }
        }

        public override ProcessStartInfo GetStartInfo(string arguments)
        {
            return new ProcessStartInfo
            {
                FileName = FilePath,
                Arguments = arguments,
                UseShellExecute = false,
                RedirectStandardOutput = false
            };
        }

        public override void Prepare()
        {
            if (FeatureProvider.GetFeature("SkipBatchPrepareWorkspaceConsole")) {
                CopyLibrariesFiles();
                CopyWorkspaceConsoleFiles();
                CreateBinAndMoveRoslyn();
                return;
            }

            RunBatch();
        }
    }
}
