using System.Reflection;

namespace brisaRex.Utilities
{
    public static class ProgramInfo
    {
        public static string Version()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// Full path of the running exe. The entry assembly's location is used because under Mono
        /// the process's main module is the mono binary.
        /// </summary>
        public static string ProcessFileName()
        {
            return (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location;
        }

        /// <summary>
        /// "brisaRex.exe", from the assembly name, also while running as brisaRex.exe_new.exe.
        /// </summary>
        public static string ExecutableName()
        {
            return Assembly.GetExecutingAssembly().GetName().Name + ".exe";
        }
    }
}
