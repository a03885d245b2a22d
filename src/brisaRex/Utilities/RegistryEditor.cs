/*
 * Reads and writes Windows registry entries. It writes an uninstall entry for the updater under
 * the current user, registers a talneren link protocol under the classes root that launches
 * Redirection.exe, and checks another product's install entry. The register methods add a trailing
 * backslash to the target folder if it lacks one, then write their values. BrisaRexInstallLocation
 * reads the uninstall entry back, and IsUpdaterInstalled uses that folder to look for the
 * executable on disk. UnregisterBrisaRex removes both groups of keys through TryDeleteSubKeyTree,
 * which logs failures instead of throwing.
 */
using Microsoft.Win32;
using System;
using System.IO;
using brisaRex.Properties;
using brisaRex.Updater;

namespace brisaRex.Utilities
{
    public static class RegistryEditor
    {
        /// <summary>
        /// Uninstall entry written by RegisterBrisaRex, read by BrisaRexInstallLocation and removed
        /// by UnregisterBrisaRex, all under the current user hive.
        /// </summary>
        static string RegKeyName = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Torbetra Updater";
        static string keyNameTalneren15 = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Информационно-аналитическая система Talneren.2010_is1";

        /// <summary>
        /// Returns true only when the other product's uninstall entry exists and its
        /// InstallLocation folder holds TorbetraAdminConsole.exe. A missing key leaves rk null, and
        /// the exception this causes is caught and returned as false.
        /// </summary>
        public static bool IsTorbetraAdminConsoleInstalled()
        {
            try
            {
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(keyNameTalneren15))
                {
                    if (File.Exists(rk.GetValue("InstallLocation") + "TorbetraAdminConsole.exe")) //префиксом используется - полный путь к папке.
                    {
                        return true;
                    }
                }
                return false;
            }
            catch { return false; }
        }
        /// <summary>
        /// Key paths under the classes root for the talneren link protocol; each path nests inside
        /// the one before it.
        /// </summary>
        const string RegKeyRoot = "talneren";
        const string RegKeyDefIcon = @"talneren\DefaultIcon";
        const string RegKeyShell = @"talneren\shell";
        const string RegKeyOpen = @"talneren\shell\open";
        const string RegKeyCommand = @"talneren\shell\open\command";


        /// <summary>
        /// The &amp;&amp; chain stops at the first missing key, so the keys after it are neither
        /// opened nor logged.
        /// </summary>
        public static bool KeysExist()
        {
            return IsKeyExist(RegKeyRoot, Registry.ClassesRoot) &&
                IsKeyExist(RegKeyDefIcon, Registry.ClassesRoot) &&
                IsKeyExist(RegKeyShell, Registry.ClassesRoot) &&
                IsKeyExist(RegKeyOpen, Registry.ClassesRoot) &&
                IsKeyExist(RegKeyCommand, Registry.ClassesRoot);
        }

        public static string GetTorbetraAdminConsoleInstallPath()
        {
            using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(keyNameTalneren15))
            {
                return rk.GetValue("InstallLocation") + "";
            }
        }

        public static void RegisterBrisaRex(string dest)
        {
            // The trailing backslash lets the values below append file names directly: C:\App
            // becomes C:\App\, and the uninstall string becomes C:\App\torbetraUninstall.exe.
            if (!dest.EndsWith(@"\"))
            {
                dest = dest + @"\";
            }


            using (var key = Registry.CurrentUser.CreateSubKey(RegKeyName))
            {
                key.SetValue("DisplayName", Resources.ApplicationName.Replace(" 1.6", " "), RegistryValueKind.String);
                key.SetValue("DisplayIcon", dest + Resources.ExeName, RegistryValueKind.String);
                key.SetValue("DisplayVersion", "1.6", RegistryValueKind.String);
                key.SetValue("Publisher", Resources.Copyright, RegistryValueKind.String);
                // The date text uses the current culture's short date format.
                key.SetValue("InstallDate", DateTime.Today.ToShortDateString(), RegistryValueKind.String);
                key.SetValue("InstallLocation", dest, RegistryValueKind.String);
                key.SetValue("Contact", "8-800-000-00-00", RegistryValueKind.String);
                key.SetValue("UninstallString", string.Format(@"{0}torbetraUninstall.exe", dest), RegistryValueKind.String);
            }
        }

        public static void RegisterLinkHandler(string dest)
        {
            if (!dest.EndsWith(@"\"))
            {
                dest = dest + @"\";
            }

            string exe = dest + "Redirection.exe";

            // CreateSubKey also creates any missing parent keys, so the full talneren\shell\open
            // chain exists before values are written.
            Registry.ClassesRoot.CreateSubKey(RegKeyOpen).Close();
            Registry.ClassesRoot.CreateSubKey(RegKeyShell).Close();
            using (var key = Registry.ClassesRoot.CreateSubKey(RegKeyRoot))
            {
                key.SetValue("", "Talneren 1.7");
                // An empty "URL Protocol" value marks the talneren key as a link protocol, so
                // talneren: links run the command below.
                key.SetValue("URL Protocol", string.Empty);
            }
            using (var key = Registry.ClassesRoot.CreateSubKey(RegKeyDefIcon))
            {
                key.SetValue("", exe);
            }
            using (var key = Registry.ClassesRoot.CreateSubKey(RegKeyCommand))
            {
                // Windows replaces %1 with the clicked link, so Redirection.exe receives the whole
                // talneren: address as its first argument.
                key.SetValue("", exe + " %1");
            }
        }

        public static void UnregisterBrisaRex()
        {
            TryDeleteSubKeyTree(RegKeyName, Registry.CurrentUser);
            TryDeleteSubKeyTree(RegKeyRoot, Registry.ClassesRoot);
            TryDeleteSubKeyTree(RegKeyDefIcon, Registry.ClassesRoot);
            TryDeleteSubKeyTree(RegKeyShell, Registry.ClassesRoot);
            TryDeleteSubKeyTree(RegKeyOpen, Registry.ClassesRoot);
            TryDeleteSubKeyTree(RegKeyCommand, Registry.ClassesRoot);
        }

        /// <summary>
        /// Returns the stored folder with a trailing backslash. If the key is missing, the null key
        /// throws before ret changes, and an empty string is returned. If only the value is
        /// missing, the result is a lone backslash.
        /// </summary>
        public static string BrisaRexInstallLocation()
        {
            var ret = "";
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegKeyName))
                {
                    ret += key.GetValue("InstallLocation");
                    if (!ret.EndsWith(@"\"))
                        ret += @"\";
                    return ret;
                }
            }
            catch { }
            return ret;
        }

        public static bool IsUpdaterInstalled()
        {
            try
            {
                var installDir = BrisaRexInstallLocation();

                // An empty location means no uninstall entry was read, so the file check is
                // skipped.
                if (!string.IsNullOrEmpty(installDir))
                {
                    if (File.Exists(System.IO.Path.Combine(installDir, ProgramInfo.ExecutableName())))
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Failures are logged rather than thrown, for example when the key does not exist, so
        /// removal goes on with the remaining keys.
        /// </summary>
        private static void TryDeleteSubKeyTree(string name, RegistryKey root)
        {
            try
            {
                root.DeleteSubKeyTree(name);
            }
            catch (Exception e)
            {
                AppUpdater.LogError("Delete sub key tree error:" + e.Message);
            }
        }

        /// <summary>
        /// Logs the full path before opening the key. Returns false both when the key is absent and
        /// when opening it throws, for example when access is denied.
        /// </summary>
        public static bool IsKeyExist(string subKeyName, RegistryKey root)
        {
            try
            {
                var path = root.Name + "\\" + subKeyName;
                AppUpdater.LogDebug("Check reg key:" + path);
                using (var key = root.OpenSubKey(subKeyName))
                {
                    if (key == null)
                    {
                        AppUpdater.LogDebug("Check reg key:" + path + ": DOES NOT EXIST");
                        return false;
                    }
                    AppUpdater.LogDebug("Check reg key:" + key.Name + ": EXIST");
                }
                return true;
            }
            catch (Exception e)
            {
                AppUpdater.LogError("Key existing error:" + e.Message);
                return false;
            }
        }
    }
}
