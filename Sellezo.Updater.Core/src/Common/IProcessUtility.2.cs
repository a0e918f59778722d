namespace Sellezo.Updater.Common
{
    using System.Collections.Generic;
    using System.Diagnostics;
    
    public interface IProcessUtility
    {
        ProcessResult StartProcess(ProcessStartInfo processInfo);

        void KillProcessList(IEnumerable<int> processIdList);

        void KillProcessList(IEnumerable<Process> processList);
    }
}
