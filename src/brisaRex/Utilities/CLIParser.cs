/*
 * Turns the argument array into static flags that the rest of the program reads after ParseCLI
 * runs. Each call resets every flag first, so they reflect only the latest array. LogArgs writes
 * the array kept by the last ParseCLI call, and ShowHelp lists the switches in a message box.
 */
using System;
using System.Windows.Forms;
using brisaRex.Updater;

namespace brisaRex.Utilities
{
    /// <summary>
    /// Ключи командной строки. Switch names are compared case-insensitively; unknown ones are
    /// ignored.
    /// </summary>
    public static class CLIParser
    {
        public static bool Help;
        public static bool EndUpdateSession;
        public static string WaitPidForExit;
        public static bool WaitTalnerenForExit;
        public static bool KillTalneren;
        public static bool UninstallMode;
        public static bool uninstall_confirmed;
        public static bool SelfUpdateEnabled;
        public static bool dev_mode;
        public static bool TestingModeEnabled;
        public static bool RepairModeEnabled;
        public static bool localupdate_mode;

        /// <summary>
        /// Empty until ParseCLI runs, so LogArgs before it logs the prefix with nothing after.
        /// </summary>
        private static string[] arguments = new string[0];

        public static void ParseCLI(string[] args)
        {
            arguments = args;
            // Resetting keeps a second ParseCLI call independent of the first: a flag is true only
            // when its switch appears in the new array.
            Help = EndUpdateSession = WaitTalnerenForExit = KillTalneren = UninstallMode = uninstall_confirmed = false;
            SelfUpdateEnabled = dev_mode = TestingModeEnabled = RepairModeEnabled = localupdate_mode = false;
            WaitPidForExit = null;

            // Repeated switches just set the same flag again. Two switches consume the following
            // argument, which is why i is also advanced inside the loop.
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i].ToLower())
                {
                    case "/help": Help = true; break;
                    case "/endsession": EndUpdateSession = true; break;
                    case "/waittalneren": WaitTalnerenForExit = true; break;
                    case "/killtalneren": KillTalneren = true; break;
                    case "/selfupdate": SelfUpdateEnabled = true; break;
                    case "/dev": dev_mode = true; break;
                    case "/testing": TestingModeEnabled = true; break;
                    case "/repair": RepairModeEnabled = true; break;
                    case "/localupdate": localupdate_mode = true; break;
                    // For "/waitforpid 1234" WaitPidForExit becomes the string "1234" and that
                    // argument is skipped. When the switch comes last, the value stays null. The
                    // value is not checked to be a number here.
                    case "/waitforpid":
                        // The PID is the next argument.
                        if (i + 1 < args.Length)
                            WaitPidForExit = args[++i];
                        break;
                    case "/uninstall":
                        UninstallMode = true;
                        // "/uninstall 1" comes from the uninstall script and skips the question.
                        if (i + 1 < args.Length && args[i + 1] == "1")
                        {
                            uninstall_confirmed = true;
                            i++;
                        }
                        break;
                }
            }
        }

        public static void LogArgs()
        {
            // Joined with single spaces, so an argument that itself contains spaces looks like
            // several.
            AppUpdater.LogInfo("Command line: " + String.Join(" ", arguments));
        }

        public static void ShowHelp()
        {
            MessageBox.Show(
                "/help - эта справка\n" +
                "/uninstall [1] - удаление программы (1 - без подтверждения)\n" +
                "/waitforpid <pid> - дождаться завершения процесса\n" +
                "/waittalneren - дождаться завершения " + Properties.Resources.ApplicationName + "\n" +
                "/killtalneren - завершить " + Properties.Resources.ApplicationName + "\n" +
                "/testing - тестовый канал обновлений\n" +
                "/dev - канал разработки\n" +
                "/repair - переустановить текущую версию\n" +
                "/localupdate - обновление из локальной папки\n" +
                "/selfupdate, /endsession - служебные ключи самообновления",
                Properties.Resources.InfoMsg_ProgramName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
