/*
 * Runs each utility helper against real temporary files or against its static state, and checks
 * the results with xUnit facts. Several helpers keep state for the whole process: CLIParser's
 * switches, UninstallList's filename and instance, and the proxy settings file. Each test
 * therefore resets or restores that state before it ends, so later tests start from known values.
 */
using System;
using System.IO;
using brisaRex.Utilities;
using Xunit;

namespace brisaRex.Tests
{
    public class UtilitiesTests
    {
        [Fact]
        public void ParseCLI_ReadsSwitchesInAnyCase()
        {
            // The switch names come in mixed case to show that matching ignores case. "1" and "42"
            // are read as the values of the switches just before them.
            CLIParser.ParseCLI(new[] { "/UNINSTALL", "1", "/WaitForPid", "42", "/testing", "/Repair", "/localupdate", "/selfupdate", "/endsession", "/killtalneren", "/waittalneren", "/dev", "/help" });
            Assert.True(CLIParser.UninstallMode && CLIParser.uninstall_confirmed);
            Assert.Equal("42", CLIParser.WaitPidForExit);
            Assert.True(CLIParser.TestingModeEnabled && CLIParser.RepairModeEnabled && CLIParser.localupdate_mode && CLIParser.SelfUpdateEnabled);
            Assert.True(CLIParser.EndUpdateSession && CLIParser.KillTalneren && CLIParser.WaitTalnerenForExit && CLIParser.dev_mode && CLIParser.Help);

            // A bare /uninstall asks; a new parse forgets the old switches
            CLIParser.ParseCLI(new[] { "/uninstall", "/waitforpid" });
            Assert.True(CLIParser.UninstallMode);
            // Without the "1" after it, the uninstall is not confirmed. A trailing /waitforpid
            // with no value leaves WaitPidForExit null.
            Assert.False(CLIParser.uninstall_confirmed);
            Assert.Null(CLIParser.WaitPidForExit);
            Assert.False(CLIParser.TestingModeEnabled);
            // An empty argument list clears the static switches, so later tests in the same
            // process start from defaults.
            CLIParser.ParseCLI(new string[0]);
        }

        [Fact]
        public void VerifyMd5Hash_MatchesHexInEitherCase()
        {
            string file = Path.Combine(Stands.TempDir("md5"), "f.txt");
            File.WriteAllText(file, "abc");
            // The same digest matches whether its hex is lowercase or uppercase.
            Assert.True(FileHasher.VerifyMd5Hash(file, "900150983cd24fb0d6963f7d28e17f72"));
            Assert.True(FileHasher.VerifyMd5Hash(file, "900150983CD24FB0D6963F7D28E17F72"));
            Assert.False(FileHasher.VerifyMd5Hash(file, "00000000000000000000000000000000"));
        }

        [Fact]
        public void SavedProxySettings_AreReadBackByTheNextRun()
        {
            string file = ProxySettingsProvider.FileName;
            // The real program uses the same settings file, so the test saves its old text and
            // puts it back in finally. A null backup means there was no file, so the file is
            // deleted instead.
            string backup = File.Exists(file) ? File.ReadAllText(file) : null;
            try
            {
                var first = new Settings();
                first.UseProxy = true;
                first.ProxyUrl = "proxy.example";
                first.ProxyPort = "3128";
                first.Save();

                // A fresh Settings reads back what first saved. Fields that were never set come
                // back as Basic auth type and no proxy auth.
                var next = new Settings();
                Assert.True(next.UseProxy);
                Assert.Equal("proxy.example", next.ProxyUrl);
                Assert.Equal("3128", next.ProxyPort);
                Assert.False(next.UseProxyAuth);
                Assert.Equal("Basic", next.ProxyAuthType);
            }
            finally
            {
                if (backup == null)
                    File.Delete(file);
                else
                    File.WriteAllText(file, backup);
            }
        }

        [Fact]
        public void FileLogger_ClearsOnlyWhenAsked()
        {
            string file = Path.Combine(Stands.TempDir("log"), "x.log");
            // Passing true clears the file before writing and false appends. After "first" and
            // "second" the file has two lines, and the second is tagged ERROR; "third" with true
            // leaves a single line.
            new FileLogger(file, true).Log(LogType.INFO, "first");
            new FileLogger(file, false).Log(LogType.ERROR, "second");
            Assert.Equal(2, File.ReadAllLines(file).Length);
            Assert.Contains("ERROR", File.ReadAllLines(file)[1]);
            new FileLogger(file, true).Log(LogType.INFO, "third");
            Assert.Single(File.ReadAllLines(file));
        }

        [Fact]
        public void UninstallList_KeepsEachPathOnce_AndReadsItsFile()
        {
            UninstallList.Filename = Path.Combine(Stands.TempDir("ul"), "uninstall.lst");
            UninstallList.Instance.AddItem("/a");
            UninstallList.Instance.AddItem("/b");
            // The repeated /a is not written again, and each AddItem goes straight to the file, so
            // the file holds /a then /b.
            UninstallList.Instance.AddItem("/a");
            Assert.Equal(new[] { "/a", "/b" }, File.ReadAllLines(UninstallList.Filename));

            string other = UninstallList.Filename;
            // With Filename pointing at a missing file, Instance shows no items. Setting it back
            // shows both paths again, so Items follows whatever file Filename names.
            UninstallList.Filename = other + "2";
            Assert.Empty(UninstallList.Instance.Items);
            UninstallList.Filename = other;
            Assert.Equal(new[] { "/a", "/b" }, UninstallList.Instance.Items);
        }
    }
}
