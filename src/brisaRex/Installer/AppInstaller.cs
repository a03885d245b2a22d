/*
 * Removes an installed copy of the application. Uninstall refuses to run while a matching process
 * exists, can ask whether to also delete settings, logs and the local database, and then picks one
 * of two paths. If the registered install location is the folder this process started from,
 * InitUninstall copies the executable and its config to the temp folder and starts a batch file
 * that runs the uninstall from there. Otherwise ProcessUninstall shows the uninstall dialog and
 * unregisters directly. Helpers test whether a folder is writable and whether the executable is
 * running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using brisaRex.Utilities;
using brisaRex.Properties;
using System.Resources;

namespace brisaRex.Installer
{
    static class AppInstaller
    {
        public static bool IsAppStartRequested{
            get;
            set;
        }
        public static bool IsInstalledSuccessful
        {
            get;
            set;
        }

        public static void Uninstall()
        {
            // Any process whose name matches the executable name stops the uninstall here, before
            // any dialog or deletion.
            if (IsTalneren16Running())
            {
                MessageBox.Show(
                String.Format ("Запущен {0}\nЗавершите приложение и повторите попытку", Resources.ApplicationName),
                String.Format ("Удаление {0}", Resources.ApplicationName));
                return;
            }
            // When the command line already carries the confirmation, this dialog is skipped and
            // no user data is deleted; control goes straight to choosing the uninstall path.
            if (CLIParser.uninstall_confirmed == false)
            {
                using (UpdaterMsgBox mb = new UpdaterMsgBox("Удаление " + Resources.ApplicationName, "Полное удаление системы " + Resources.ApplicationName,
                    "", "Удалить все файлы программы", false))
                {
                    
                    // Any result other than Yes cancels the whole uninstall. IsConfirmed only
                    // decides whether user data is removed as well.
                    if (mb.ShowDialog() != DialogResult.Yes)
                    {
                        return;
                    }
                    if (mb.IsConfirmed == true)
                    {
                        try
                        {
                            // Removes user.config from
                            // LocalApplicationData\TORBETRA\<ApplicationName>. Any exception is
                            // ignored so the uninstall continues.
                            System.IO.File.Delete(Path.Combine(
                                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                String.Format("TORBETRA\\{0}\\", Resources.ApplicationName)), "user.config"));
                        }
                        catch (Exception)
                        {
                        }
                        // A missing settings folder must not keep the logs and the database.
                        try
                        {
                            // These three deletes share one try, so an exception from one, such as
                            // a locked file, skips the deletes after it.
                            System.IO.File.Delete(Path.Combine(UpdaterConfiguration.AppPath,
                                System.Reflection.Assembly.GetExecutingAssembly().GetName().Name + ".log"));
                            System.IO.File.Delete(Path.Combine(UpdaterConfiguration.AppPath,
                                System.Reflection.Assembly.GetExecutingAssembly().GetName().Name + ".error.log"));
                            System.IO.File.Delete(Path.Combine(UpdaterConfiguration.AppPath, "LocalDB.db"));
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }

            // The comparison adds a trailing backslash, so it matches only when the registered
            // location ends with one. A match hands the work to a copy in the temp folder;
            // otherwise an empty argument makes ProcessUninstall use the registered location.
            if (RegistryEditor.BrisaRexInstallLocation() == Application.StartupPath + "\\")
            {
                InitUninstall();
            }
            else
            {
                ProcessUninstall("");               
            }
        }

        public static void InitUninstall()
        {
            string tmp_dir = Path.GetTempPath();

            string installDir = RegistryEditor.BrisaRexInstallLocation();
            string newFile = String.Format("{0}\\{1}", tmp_dir, ProgramInfo.ExecutableName());
            // installDir is joined to the file name with no separator, which relies on the same
            // trailing backslash as the check in Uninstall. Both copies overwrite older ones.
            System.IO.File.Copy(installDir + ProgramInfo.ExecutableName(), newFile, true);
            System.IO.File.Copy(String.Format("{0}{1}.config", installDir, ProgramInfo.ExecutableName()), newFile + ".config", true);
            string batFile = tmp_dir + "\\brisaRexUninstall.bat";
            // If the old batch file cannot be deleted it still exists, and the else branch below
            // starts the temp copy directly with /uninstall instead.
            if (System.IO.File.Exists(batFile))
            {
                try
                {
                    System.IO.File.Delete(batFile);
                }
                catch { }
            }
            if (!System.IO.File.Exists(batFile))
            {
                System.IO.StreamWriter sw = System.IO.File.CreateText(batFile);
                using (sw)
                {
                    sw.WriteLine("@echo off");
                    sw.WriteLine("echo uninstalling Talneren");
                    // The command passes /uninstall 1 and this process's id to the copy. The
                    // working directory is the temp folder.
                    sw.WriteLine("brisaRex /uninstall 1 /waitforpid " + System.Diagnostics.Process.GetCurrentProcess().Id);                    
                    // choice with default Y and a two-second timeout serves as a short pause
                    // before the copies are deleted.
                    sw.WriteLine("choice /C Y /N /D Y /T 2");
                    sw.WriteLine (String.Format ("del \"{0}\" /F /Q",
                        ProgramInfo.ExecutableName()));
                    sw.WriteLine(String.Format("del \"{0}.config\" /F /Q",
                        ProgramInfo.ExecutableName()));
                    // The batch file deletes itself last, after removing the temp executable and
                    // its config.
                    sw.WriteLine(String.Format("del \"{0}\" /F /Q", batFile));
                }

                System.Diagnostics.Process process = new System.Diagnostics.Process();
                process.StartInfo.FileName = batFile;
                // Running without shell execute and with CreateNoWindow starts the batch without a
                // console window. The temp working directory makes the relative names in the del
                // lines point at the temp copies.
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WorkingDirectory = tmp_dir;
                process.Start();                
            }
            else
            {
                System.Diagnostics.Process process = new System.Diagnostics.Process();
                process.StartInfo.FileName = newFile;
                process.StartInfo.Arguments = "/uninstall";
                process.StartInfo.WorkingDirectory = tmp_dir;
                process.Start();                
            }
        }

        /// <summary>
        /// installLocation overrides the registered location; an empty value, or an empty registered
        /// location, ends the method after showing the dialog without unregistering.
        /// </summary>
        public static void ProcessUninstall(string installLocation)
        {
            DlgInstall dlg = new DlgInstall();
            dlg.ShowUninstall();

            string appPath;
            if (String.IsNullOrEmpty(installLocation))
            {
                appPath = RegistryEditor.BrisaRexInstallLocation();
            }
            else
            {
                appPath = installLocation;
            }

            if (String.IsNullOrEmpty(appPath))
            {
                return;
            }
            try
            {
                // No files are deleted in this method. An exception from unregistering is shown in
                // an error box and ends the method.
                RegistryEditor.UnregisterBrisaRex();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Произошла ошибка во время удаления\n" + ex.Message,
                    Resources.InfoMsg_ProgramName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
        }

        /// <summary>
        /// If the executable already exists in destDir, success means it can be opened for read and
        /// write. Otherwise the running executable is copied there, opened, then deleted. Any
        /// exception gives false.
        /// </summary>
        public static bool IsPathWritable(String destDir)
        {
            String sourceExeFile = ProgramInfo.ProcessFileName();
            String destExeFile = String.Format ("{0}\\{1}", destDir, Path.GetFileName(sourceExeFile));
            try
            {
                if (File.Exists(destExeFile) == true)
                {
                    FileStream fs = File.Open(destExeFile, FileMode.Open, FileAccess.ReadWrite);
                    fs.Close();
                }
                else
                {
                    File.Copy(sourceExeFile, destExeFile);
                    FileStream fs = File.Open(destExeFile, FileMode.Open, FileAccess.ReadWrite);
                    fs.Close();
                    File.Delete(destExeFile);                    
                }
                return true;
            }
            catch
            { }
            return false;
        }

        public static bool IsTalneren16Running()
        {
            // Process names have no extension, so ".exe" is removed before the lookup. The loop
            // returns on the first match, so it only tests whether at least one process exists.
            foreach (Process clsProcess in Process.GetProcessesByName (Resources.ExeName.Replace (".exe", "")))
            {
                return true;
            }
            return false;
        }
    }
}
