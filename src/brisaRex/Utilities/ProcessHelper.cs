using System.Diagnostics;

namespace brisaRex.Utilities
{
    public static class ProcessHelper
    {
        /// <summary>
        /// Starts the file through the desktop shell, explorer.exe, which runs as the logged-on
        /// user, so the started program doesn't get the updater's elevated rights. The shell
        /// passes no arguments on, so args are not used.
        /// </summary>
        public static void RunAsDesktopUser(string fileName, string args)
        {
            Process.Start("explorer.exe", "\"" + fileName + "\"");
        }
    }
}
