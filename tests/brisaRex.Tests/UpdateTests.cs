using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using brisaRex.Installer;
using brisaRex.Updater;
using brisaRex.Utilities;
using updaterTalnerenNTLM;
using Xunit;

namespace brisaRex.Tests
{
    /// <summary>
    /// The update wizard against the update server stand-in, reached as the built-in
    /// talneren-http URLs through the saved proxy, which points at the stand-in.
    /// </summary>
    public class UpdateTests : IDisposable
    {
        const string Base = "talneren-http://updates.talneren.example/update/";
        readonly string app = Stands.TempDir("app");
        readonly string stage = Stands.TempDir("stage");
        readonly string root;
        readonly int port = Stands.FreePort();

        public UpdateTests()
        {
            root = Path.Combine(Stands.TempDir("srv"), "update");
            Directory.CreateDirectory(root);
            WebRequest.RegisterPrefix("talneren-http", new TalnerenWebRequestCreator());
            RegistryEditor.RegisterBrisaRex(app + "/");
            CLIParser.ParseCLI(new string[0]);
            AppUpdater.CreateLogger(true);
            Settings settings = UpdaterConfiguration.settings;
            settings.UseProxy = true;
            settings.ProxyUrl = "127.0.0.1";
            settings.ProxyPort = port.ToString();
            settings.UseProxyAuth = false;
        }

        public void Dispose()
        {
            RegistryEditor.UnregisterBrisaRex();
            CLIParser.ParseCLI(new string[0]);
        }

        string AppFile(string name)
        {
            return Path.Combine(app, name);
        }

        /// <summary>talneren16 holds the console and data.txt, updater16 holds readme.txt.</summary>
        void Publish(string talnerenVersion, string updaterVersion, string channel = "_current")
        {
            string console = Stands.BuildConsole(stage);
            File.WriteAllText(Path.Combine(stage, "data.txt"), "data " + talnerenVersion);
            File.WriteAllText(Path.Combine(stage, "readme.txt"), "readme " + updaterVersion);
            Stands.BuildModule(root, "talneren16", talnerenVersion, Base + "talneren16/" + talnerenVersion + "/", channel,
                console, Path.Combine(stage, "data.txt") + "=docs/data.txt");
            Stands.BuildModule(root, "updater16", updaterVersion, Base + "updater16/" + updaterVersion + "/", channel,
                Path.Combine(stage, "readme.txt"));
        }

        internal static bool RunWizard(params string[] args)
        {
            return RunWizard(new Queue<Func<string>>(), args);
        }

        /// <summary>
        /// Update as Program.PerformUpdate runs it: Next, then Done or Exit. Each error box is
        /// answered by the next of answers, which returns the box's click handler.
        /// </summary>
        static bool RunWizard(Queue<Func<string>> answers, params string[] args)
        {
            CLIParser.ParseCLI(args);
            bool result = false;
            Form answered = null;
            Stands.Drive<DlgUpdate>(() => result = AppUpdater.Update(args), dlg =>
            {
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
                if (box != null && box != answered)
                {
                    string handler = answers.Dequeue()();
                    box.BeginInvoke((Action)(() => Stands.Click(box, handler)));
                    answered = box;
                }
                string page = ((TabControl)Stands.Get(dlg, "spUpdatePages")).SelectedTab.Name;
                if (page == "tabPageBegin")
                    Stands.Click(dlg, "btnBeginNext_Click");
                else if (page == "tabPageComplete")
                    Stands.Click(dlg, "pbtnCompleteDone_Click");
                else if (page == "tabPageError")
                    Stands.Click(dlg, "pbtnExitError_Click");
                else
                    return false;
                return page != "tabPageBegin";
            });
            return result;
        }

        [Fact]
        public void Update_AppliesModulesAndPreinstall_ThenFindsNothingNewer()
        {
            Publish("1.0.0.1", "1.0.0.2");
            Directory.CreateDirectory(AppFile("docs"));
            File.WriteAllText(AppFile("docs/data.txt"), "data 1.0.0.1");
            File.SetLastWriteTime(AppFile("docs/data.txt"), new DateTime(2001, 1, 1));
            File.WriteAllText(AppFile("talneren16.version.txt"), "1.0.0.0");
            File.WriteAllText(AppFile("obsolete.txt"), "old");
            File.WriteAllText(Path.Combine(root, "preinstall.xml"), string.Format(
                "<preinstall><removefile module=\"talneren16\" before=\"1.0.0.5\" name=\"{0}\"/></preinstall>", AppFile("obsolete.txt")));

            var server = Stands.Serve(Path.GetDirectoryName(root), port);
            try
            {
                Assert.True(RunWizard());

                Assert.True(FileHasher.VerifyMd5Hash(AppFile("TorbetraAdminConsole.exe"), Md5(Path.Combine(stage, "TorbetraAdminConsole.exe"))));
                Assert.Equal(new DateTime(2001, 1, 1), File.GetLastWriteTime(AppFile("docs/data.txt")));
                Assert.Equal("readme 1.0.0.2", File.ReadAllText(AppFile("readme.txt")));
                Assert.Equal("1.0.0.1", File.ReadAllText(AppFile("talneren16.version.txt")));
                Assert.Equal("1.0.0.2", File.ReadAllText(AppFile("updater16.version.txt")));
                Assert.False(File.Exists(AppFile("obsolete.txt")));
                Assert.Contains(File.ReadAllLines(UninstallList.Filename), l => l.EndsWith("TorbetraAdminConsole.exe"));

                using (var module = new ModuleUpdater("talneren16", Base, false))
                    Assert.False(module.HasNewerVersion());

                // Nothing newer: a missing file stays missing, unless /repair
                File.Delete(AppFile("readme.txt"));
                Assert.True(RunWizard());
                Assert.False(File.Exists(AppFile("readme.txt")));
                Assert.True(RunWizard("/repair"));
                Assert.True(File.Exists(AppFile("readme.txt")));
            }
            finally
            {
                Stands.Stop(server);
            }
        }

        [Fact]
        public void Update_ReadsTestingChannel_AndEndsOnErrorPageForBrokenServer()
        {
            Publish("1.0.0.1", "1.0.0.1");
            Publish("1.0.0.3", "1.0.0.3", "_testing");
            File.Delete(Path.Combine(root, "updater16/_testing/updater16.version.txt"));
            var server = Stands.Serve(Path.GetDirectoryName(root), port);
            try
            {
                Assert.True(RunWizard("/testing"));
                Assert.Equal("1.0.0.3", File.ReadAllText(AppFile("talneren16.version.txt")));
                Assert.Equal("1.0.0.1", File.ReadAllText(AppFile("updater16.version.txt")));

                // A corrupt package
                Publish("1.0.0.4", "1.0.0.3");
                File.WriteAllText(Path.Combine(root, "talneren16/1.0.0.4/talneren16_1.0.0.4.zip"), "not a zip");
                Assert.False(RunWizard());
                Assert.Equal("1.0.0.3", File.ReadAllText(AppFile("talneren16.version.txt")));

                // A package that opens but fails the archive test (a local header differs)
                Publish("1.0.0.5", "1.0.0.3");
                string package = Path.Combine(root, "talneren16/1.0.0.5/talneren16_1.0.0.5.zip");
                byte[] bytes = File.ReadAllBytes(package);
                bytes[30] ^= 1;
                File.WriteAllBytes(package, bytes);
                Assert.False(RunWizard());
                Assert.Equal("1.0.0.3", File.ReadAllText(AppFile("talneren16.version.txt")));

                // A missing version file, with nothing else to update
                Publish("1.0.0.3", "1.0.0.3");
                File.Delete(Path.Combine(root, "updater16/_current/updater16.version.txt"));
                Assert.False(RunWizard());

                // A preinstall rule that can't be read: the error page, and the error in the log
                Publish("1.0.0.6", "1.0.0.3");
                File.WriteAllText(Path.Combine(root, "preinstall.xml"),
                    "<preinstall><removefile module=\"talneren16\" before=\"x\" name=\"y\"/></preinstall>");
                Assert.False(RunWizard());
                Assert.Contains("Exception raised while updating: ", File.ReadAllText("brisaRex.log"));
            }
            finally
            {
                Stands.Stop(server);
            }
        }

        [Fact]
        public void ExtractionError_RetryWritesTheWholeFile_AndIgnoreSkipsIt()
        {
            Publish("1.0.0.1", "1.0.0.1");
            Directory.CreateDirectory(AppFile("uninstall.lst"));    // the console can't be recorded
            Directory.CreateDirectory(AppFile("docs/data.txt"));    // data.txt can't be written
            var answers = new Queue<Func<string>>(new Func<string>[]
            {
                () => { Directory.Delete(AppFile("uninstall.lst")); return "RetryClick"; },
                () => "IgnoreClick"
            });
            var server = Stands.Serve(Path.GetDirectoryName(root), port);
            try
            {
                Assert.True(RunWizard(answers));
                Assert.Empty(answers);
                Assert.True(FileHasher.VerifyMd5Hash(AppFile("TorbetraAdminConsole.exe"), Md5(Path.Combine(stage, "TorbetraAdminConsole.exe"))));
                Assert.True(Directory.Exists(AppFile("docs/data.txt")));
                Assert.Equal("1.0.0.1", File.ReadAllText(AppFile("talneren16.version.txt")));
            }
            finally
            {
                Stands.Stop(server);
            }
        }

        [Fact]
        public void ConnectionError_BackLeadsToProxySettings_ThatTheNextUpdateUses()
        {
            Publish("1.0.0.1", "1.0.0.1");
            UpdaterConfiguration.settings.UseProxy = false;
            string file = ProxySettingsProvider.FileName;
            string backup = File.Exists(file) ? File.ReadAllText(file) : null;
            string savedPort = new Settings().ProxyPort, portAfterWrongTry = null;
            int tries = 0;
            var server = Stands.Serve(Path.GetDirectoryName(root), port);
            try
            {
                using (var dlg = new DlgUpdate())
                {
                    Stands.Drive<DlgUpdate>(() => dlg.ShowConnectionError(null), form =>
                    {
                        if (((TabControl)Stands.Get(form, "spUpdatePages")).SelectedTab.Name == "tabPageError")
                        {
                            if (tries == 1)
                                portAfterWrongTry = new Settings().ProxyPort;
                            Stands.Click(form, "PageError_BackButton_Click");
                            return false;
                        }
                        object page = Stands.Get(form, "PageConnectionControl");
                        ((CheckBox)Stands.Get(page, "chkUseProxy")).Checked = true;
                        ((TextBox)Stands.Get(page, "txtProxyUrl")).Text = "127.0.0.1";
                        ((TextBox)Stands.Get(page, "txtProxyPort")).Text = tries++ == 0 ? "8o8o" : port.ToString();
                        Stands.Click(page, "pbtnConnectionNext_Click");
                        return tries == 2;
                    });
                    Assert.Equal(DialogResult.OK, dlg.DialogResult);
                }
                Assert.Equal(savedPort, portAfterWrongTry);
                Assert.Equal(port.ToString(), new Settings().ProxyPort);
                Assert.True(RunWizard());
                Assert.Equal("1.0.0.1", File.ReadAllText(AppFile("talneren16.version.txt")));
            }
            finally
            {
                Stands.Stop(server);
                if (backup == null)
                    File.Delete(file);
                else
                    File.WriteAllText(file, backup);
            }
        }

        [Fact]
        public void Preinstall_RemovesByModuleAndVersionRules()
        {
            Directory.CreateDirectory(AppFile("full/sub"));
            File.WriteAllText(AppFile("full/sub/f.txt"), "x");
            Directory.CreateDirectory(AppFile("notempty"));
            File.WriteAllText(AppFile("notempty/f.txt"), "x");
            foreach (var name in new[] { "this.txt", "before.txt", "after.txt", "othermodule.txt" })
                File.WriteAllText(AppFile(name), name);
            File.WriteAllText(Path.Combine(root, "preinstall.xml"), string.Format(
                "<preinstall>" +
                "<removefile module=\"talneren16\" thisversion=\"1.0.0.5\" name=\"{0}/this.txt\"/>" +
                "<removefile module=\"talneren16\" before=\"1.0.0.5\" name=\"{0}/before.txt\"/>" +
                "<removefile module=\"talneren16\" after=\"1.0.0.4\" name=\"{0}/after.txt\"/>" +
                "<removefile module=\"updater16\" after=\"0.0.0.1\" name=\"{0}/othermodule.txt\"/>" +
                "<removedir module=\"talneren16\" after=\"1.0\" recursive=\"true\" name=\"{0}/full\"/>" +
                "<removedir module=\"talneren16\" after=\"1.0\" name=\"{0}/notempty\"/>" +
                "</preinstall>", app));
            var server = Stands.Serve(Path.GetDirectoryName(root), port);
            try
            {
                NetworkTester.ResetGlobalProxyToSavedSettings();
                AppUpdater.ProcessPreinstallAction(new Dictionary<string, Version> { { "talneren16", new Version("1.0.0.5") } });
            }
            finally
            {
                Stands.Stop(server);
            }
            Assert.False(File.Exists(AppFile("this.txt")));
            Assert.True(File.Exists(AppFile("before.txt")));
            Assert.False(File.Exists(AppFile("after.txt")));
            Assert.True(File.Exists(AppFile("othermodule.txt")));
            Assert.False(Directory.Exists(AppFile("full")));
            Assert.True(Directory.Exists(AppFile("notempty")));
        }

        [Fact]
        public void UpdaterPackageHoldingTheExe_IsExtractedAsNewExeForSelfUpdate()
        {
            File.WriteAllText(Path.Combine(stage, "brisaRex.exe"), "new exe");
            File.WriteAllText(AppFile("brisaRex.exe"), "old exe");
            File.WriteAllText(AppFile("updater16.version.txt"), "1.0.0.0");
            File.WriteAllText(AppFile("talneren16.version.txt"), "1.0.0.1");
            Stands.BuildModule(root, "talneren16", "1.0.0.1", Base + "talneren16/1.0.0.1/", "_current", Path.Combine(stage, "brisaRex.exe") + "=x.txt");
            Stands.BuildModule(root, "updater16", "1.0.0.9", Base + "updater16/1.0.0.9/", "_current", Path.Combine(stage, "brisaRex.exe"));
            var server = Stands.Serve(Path.GetDirectoryName(root), port);
            try
            {
                Assert.True(RunWizard());
            }
            finally
            {
                Stands.Stop(server);
            }
            Assert.True(AppUpdater.selfupdate_trigger);
            AppUpdater.selfupdate_trigger = false;
            Assert.Equal("old exe", File.ReadAllText(AppFile("brisaRex.exe")));
            Assert.Equal("new exe", File.ReadAllText(AppFile("brisaRex.exe_new.exe")));
            Assert.True(File.Exists(AppFile("brisaRex.exe_new.exe.config")));
            Assert.Equal(new[] { "1.0.0.9", "updater16.version.txt" }, File.ReadAllLines(AppFile("brisaRex.exe_new.version.txt")));
            Assert.Equal("1.0.0.0", File.ReadAllText(AppFile("updater16.version.txt")));
        }

        [Fact]
        public void LocalUpdatePackage_BuiltFromServer_IsAppliedByLocalUpdateWithoutServer()
        {
            Publish("1.0.0.1", "1.0.0.1");
            string zip = Path.Combine(stage, "local.zip");
            var modules = new List<ModuleUpdater>();
            var server = Stands.Serve(Path.GetDirectoryName(root), port);
            try
            {
                NetworkTester.ResetGlobalProxyToSavedSettings();
                foreach (string name in AppUpdater.GetModulesNames())
                {
                    var module = new ModuleUpdater(name, Base, false);
                    modules.Add(module);
                    Assert.True(module.HasNewerVersion());
                    module.CreateDownloadList();
                    module.DownloadEntireModule(bytes => { }, new PausableBackgroundWorker());
                }
                AppUpdater.BuildLocalUpdateZipFile(zip);
            }
            finally
            {
                modules.ForEach(m => m.Dispose());
                Stands.Stop(server);
            }

            string local = Stands.TempDir("local");
            new ICSharpCode.SharpZipLib.Zip.FastZip().ExtractZip(zip, local, null);
            UpdaterConfiguration.settings.LocalUpdatePath = local + "/";
            Assert.True(RunWizard("/localupdate"));
            Assert.Equal("1.0.0.1", File.ReadAllText(AppFile("talneren16.version.txt")));
            Assert.Equal("readme 1.0.0.1", File.ReadAllText(AppFile("readme.txt")));
            Assert.True(File.Exists(AppFile("TorbetraAdminConsole.exe")));
        }

        internal static string Md5(string file)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            using (var stream = File.OpenRead(file))
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "");
        }
    }
}
