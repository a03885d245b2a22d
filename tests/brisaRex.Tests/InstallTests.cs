using System;
using System.IO;
using System.Windows.Forms;
using brisaRex.Installer;
using brisaRex.Updater;
using brisaRex.Utilities;
using Xunit;

namespace brisaRex.Tests
{
    public class InstallTests : IDisposable
    {
        public InstallTests()
        {
            RegistryEditor.UnregisterBrisaRex();
            CLIParser.ParseCLI(new[] { "/uninstall" });
            AppUpdater.CreateLogger(true);
        }

        public void Dispose()
        {
            RegistryEditor.UnregisterBrisaRex();
            CLIParser.ParseCLI(new string[0]);
        }

        /// <summary>Goes through DlgInstall's pages: the folder, then Done or Exit.</summary>
        static void Wizard(Action show, string folder)
        {
            Stands.Drive<DlgInstall>(show, dlg =>
            {
                string page = ((TabControl)Stands.Get(dlg, "spInstallPages")).SelectedTab.Name;
                if (page == "tabPageBegin")
                {
                    ((TextBox)Stands.Get(dlg, "tbFolder")).Text = folder;
                    Stands.Click(dlg, "btnBeginNext_Click");
                    return false;
                }
                if (page == "tabPageComplete")
                    Stands.Click(dlg, "pbtnCompleteDone_Click");
                else if (page == "tabPageError")
                    Stands.Click(dlg, "pbtnExitError_Click");
                return page != "tabPageProgress";
            });
        }

        /// <summary>AppInstaller.Uninstall, answering its question box.</summary>
        static void Uninstall(bool yes, bool tick)
        {
            Stands.Drive<Form>(AppInstaller.Uninstall, form =>
            {
                if (form is UpdaterMsgBox)
                {
                    ((CheckBox)Stands.Get(form, "cbConfirm")).Checked = tick;
                    ((Button)Stands.Get(form, yes ? "btnYes" : "btnNo")).PerformClick();
                    return !yes;
                }
                if (form is DlgInstall && ((TabControl)Stands.Get(form, "spInstallPages")).SelectedTab.Name == "tabPageComplete")
                {
                    Stands.Click(form, "pbtnCompleteDone_Click");
                    return true;
                }
                return false;
            });
        }

        [Fact]
        public void Install_RegistersAndRecordsFiles_ThenUninstallRemovesThem()
        {
            string folder = Path.Combine(Stands.TempDir("inst"), "Talneren");
            AppInstaller.IsInstalledSuccessful = false;
            using (var dlg = new DlgInstall())
                Wizard(() => dlg.ShowDialog(), folder);

            Assert.True(AppInstaller.IsInstalledSuccessful);
            Assert.True(AppInstaller.IsAppStartRequested);
            Assert.True(RegistryEditor.IsUpdaterInstalled());
            Assert.Equal(folder + Path.DirectorySeparatorChar, UpdaterConfiguration.AppPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
            Assert.True(File.Exists(Path.Combine(folder, "ICSharpCode.SharpZipLib.dll")));
            Assert.Contains(Path.Combine(folder, "brisaRex.exe"), File.ReadAllLines(Path.Combine(folder, "uninstall.lst")));

            // No changes nothing
            Uninstall(false, true);
            Assert.True(RegistryEditor.IsUpdaterInstalled());

            // Yes with the tick removes settings and logs too
            string log = Path.Combine(folder, "brisaRex.log");
            File.WriteAllText(log, "");
            string settings = ProxySettingsProvider.FileName;
            string backup = File.Exists(settings) ? File.ReadAllText(settings) : null;
            Directory.CreateDirectory(Path.GetDirectoryName(settings));
            File.WriteAllText(settings, "<settings/>");
            try
            {
                Uninstall(true, true);
                Assert.False(File.Exists(settings));
            }
            finally
            {
                if (backup != null)
                    File.WriteAllText(settings, backup);
            }
            Assert.False(Directory.Exists(folder));
            Assert.False(RegistryEditor.IsUpdaterInstalled());
        }

        [Fact]
        public void FolderThatCannotBeWritten_IsRefusedOnTheErrorPage()
        {
            Assert.False(AppInstaller.IsPathWritable("/proc"));
            Assert.True(AppInstaller.IsPathWritable(Stands.TempDir("writable")));

            string shown = null;
            using (var dlg = new DlgInstall())
            {
                Stands.Drive<DlgInstall>(() => dlg.ShowDialog(), form =>
                {
                    var pages = (TabControl)Stands.Get(form, "spInstallPages");
                    if (pages.SelectedTab.Name == "tabPageBegin")
                    {
                        ((TextBox)Stands.Get(form, "tbFolder")).Text = "/proc";
                        Stands.Click(form, "btnBeginNext_Click");
                        return false;
                    }
                    shown = pages.SelectedTab.Name;
                    Stands.Click(form, "pbtnExitError_Click");
                    return true;
                });
                Assert.Equal(DialogResult.Abort, dlg.DialogResult);
            }
            Assert.Equal("tabPageError", shown);
            Assert.False(RegistryEditor.IsUpdaterInstalled());
        }
    }
}
