using System;
using System.Diagnostics;
using System.Threading;

namespace brisaRex.Utilities
{
    public static class ProcessKiller
    {
        /// <summary>
        /// Kills every process of that name except this one.
        /// </summary>
        public static void KillAllProcessesByName(string name)
        {
            int currentId = Process.GetCurrentProcess().Id;
            foreach (Process process in Process.GetProcessesByName(name))
            {
                if (process.Id == currentId)
                    continue;
                process.Kill();
                WaitForExit(process);
            }
        }

        public static void WaitAllProcForExit(string name)
        {
            foreach (Process process in Process.GetProcessesByName(name))
            {
                WaitForExit(process);
            }
        }

        /// <summary>
        /// Returns at once when there is no process with that id.
        /// </summary>
        public static void WaitProcForExit(int pid)
        {
            Process process;
            try
            {
                process = Process.GetProcessById(pid);
            }
            catch (ArgumentException)
            {
                return;
            }
            WaitForExit(process);
        }

        /// <summary>
        /// Polls HasExited: under Mono, WaitForExit returns at once for a process that isn't a
        /// child of this one.
        /// </summary>
        private static void WaitForExit(Process process)
        {
            while (!process.HasExited)
                Thread.Sleep(200);
        }
    }
}
