using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using brisaRex.Installer;
using brisaRex.Utilities;
using Xunit;

namespace brisaRex.Tests
{
    public class ProcessTests
    {
        [Fact]
        public void ConsoleStartedAsDesktopUser_IsSeenRunning_WaitedFor_AndKilled()
        {
            string dir = Stands.TempDir("console");
            string console = Stands.BuildConsole(dir);
            Environment.SetEnvironmentVariable("PATH", Stands.StubsDir + ":" + Environment.GetEnvironmentVariable("PATH"));

            ProcessHelper.RunAsDesktopUser(console, string.Empty);
            for (int i = 0; i < 50 && !AppInstaller.IsTalneren16Running(); i++)
                Thread.Sleep(100);
            Assert.True(AppInstaller.IsTalneren16Running());
            Assert.Contains("started", File.ReadAllText(Path.Combine(dir, "TorbetraAdminConsole.log")));

            var waiter = Task.Run(() => ProcessKiller.WaitAllProcForExit("TorbetraAdminConsole"));
            Assert.False(waiter.Wait(1000));
            ProcessKiller.KillAllProcessesByName("TorbetraAdminConsole");
            Assert.True(waiter.Wait(10000));
            Assert.False(AppInstaller.IsTalneren16Running());
        }

        [Fact]
        public void WaitProcForExit_WaitsForRunningPid_AndReturnsAtOnceForMissingOne()
        {
            var sleeper = Process.Start("sleep", "1");
            var watch = Stopwatch.StartNew();
            ProcessKiller.WaitProcForExit(sleeper.Id);
            Assert.True(watch.ElapsedMilliseconds >= 800);

            watch.Restart();
            ProcessKiller.WaitProcForExit(sleeper.Id);
            Assert.True(watch.ElapsedMilliseconds < 500);
        }
    }
}
