/*
 * Tests the updater executable and the ticket that hands it a downloaded release. Download
 * publishes a release, downloads the package into UpdateFolder as the desktop does, and copies the
 * updater beside it. WriteTicket then records the release, the program's process and a creation
 * time. One test runs the updater as its own process and uses files to order the steps: it waits
 * for updater-ready.txt, then writes updater-proceed.txt, then kills the program. Other tests call
 * the updater's entry point or AssistantUpdateInstaller directly and check its exit code and
 * messages. They also check that the installed application's version is unchanged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using PanAssistantDesktop;
using Xunit;

namespace PanAssistant.Updates.Tests
{
    public class UpdaterTests
    {
        public UpdaterTests() { UpdateStandIn.Prepare(); }

        /// <summary>
        /// The built updater, expected in the test output directory.
        /// </summary>
        static string UpdaterExe => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PanAssistant.Updater.exe");

        /// <summary>Reads and downloads the release as the desktop does and copies the updater
        /// beside it; returns the release.</summary>
        static AssistantUpdateRelease Download(UpdateStandIn standIn, string carriedVersion = null)
        {
            // carriedVersion, when given, is passed on to PublishRelease as the package's carried
            // version. The version-mismatch test uses it with "0.9.5".
            standIn.PublishRelease("修复若干问题", carriedVersion);
            standIn.StartServer();
            AssistantUpdateRelease release = AssistantUpdateProtocol.ReadLatest();
            // The installer is saved under its versioned name in UpdateFolder, beside the updater
            // copied next.
            AssistantUpdateProtocol.Download(release, Path.Combine(standIn.UpdateFolder, "FlyingPanAssistant-" + release.version + "-Setup.exe"), null, CancellationToken.None);
            File.Copy(UpdaterExe, Path.Combine(standIn.UpdateFolder, "PanAssistant.Updater.exe"));
            return release;
        }

        static void WaitFor(Func<bool> condition, int milliseconds, string what)
        {
            // Polls every 100 ms until the condition holds. It throws a TimeoutException carrying
            // the description once the deadline has passed.
            DateTime until = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.UtcNow > until) throw new TimeoutException(what);
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void UpdaterWaitsForTheProgramToCloseInstallsTheNewBuildAndStartsIt()
        {
            using (var standIn = new UpdateStandIn())
            {
                AssistantUpdateRelease release = Download(standIn);
                // The application writes started.txt once it runs. Waiting for that file ensures
                // the ticket records a live process.
                Process program = standIn.Start(standIn.Application, "120000");
                string started = Path.Combine(Path.GetDirectoryName(standIn.Application), "started.txt");
                WaitFor(() => File.Exists(started), 20000, "the program did not start");
                string ticket = standIn.WriteTicket(release, program, DateTime.UtcNow);

                Process updater = standIn.Start(Path.Combine(standIn.UpdateFolder, "PanAssistant.Updater.exe"), "--ticket \"" + ticket + "\"");
                // Waits until the updater reports ready or has exited. An early exit fails the
                // next assert instead of waiting out the full 30 seconds.
                WaitFor(() => File.Exists(Path.Combine(standIn.UpdateFolder, "updater-ready.txt")) || updater.HasExited, 30000, "the updater was not ready");
                Assert.False(updater.HasExited);
                // The updater goes on only after updater-proceed.txt exists and the program has
                // closed, so the file is written before the kill.
                File.WriteAllText(Path.Combine(standIn.UpdateFolder, "updater-proceed.txt"), "proceed");
                program.Kill();

                Assert.True(updater.WaitForExit(60000), "the updater did not finish");
                Assert.Equal(0, updater.ExitCode);
                Assert.Equal(release.version, UpdateStandIn.FileVersion(standIn.Application));
                // The new build rewrites started.txt with its version, which shows the updater
                // started it after installing.
                WaitFor(() => File.ReadAllText(started) == release.version, 20000, "the new build was not started");
            }
        }

        /// <summary>Runs the updater's Main in this process, answering its message box.</summary>
        static (int exitCode, List<string> messages) RunUpdater(params string[] args)
        {
            int exitCode = -1;
            List<string> messages = MessageBoxes.Answer(text => DialogResult.OK,
                () => exitCode = (int)typeof(AssistantUpdateInstaller).Assembly.EntryPoint.Invoke(null, new object[] { args }));
            return (exitCode, messages);
        }

        [Theory]
        [InlineData("old ticket", "更新任务已失效，请重新检查更新")]
        [InlineData("argument form", "请通过打盘助手的检查更新入口启动")]
        [InlineData("another instance", "还有同目录的打盘助手正在运行，请关闭其他实例后再更新。其他实例不会被强制关闭。")]
        public void UpdaterStopsWithItsMessageAndLeavesTheProgram(string fault, string message)
        {
            using (var standIn = new UpdateStandIn())
            {
                AssistantUpdateRelease release = Download(standIn);
                // The program has already exited; another copy of it may still run.
                Process program = standIn.Start(standIn.Application, "");
                program.WaitForExit();
                if (fault == "another instance")
                    standIn.Start(standIn.Application, "120000");
                // A ticket created one day and one minute ago counts as expired.
                string ticket = standIn.WriteTicket(release, program, fault == "old ticket" ? DateTime.UtcNow.AddDays(-1).AddMinutes(-1) : DateTime.UtcNow);
                File.WriteAllText(Path.Combine(standIn.UpdateFolder, "updater-proceed.txt"), "proceed");
                Thread.Sleep(1000);

                // The "argument form" case passes "--ticket=path" as one argument, which the
                // updater refuses. The other cases pass "--ticket" and the path as two arguments.
                var (exitCode, messages) = fault == "argument form" ? RunUpdater("--ticket=" + ticket) : RunUpdater("--ticket", ticket);

                Assert.Equal(1, exitCode);
                Assert.Equal(new[] { message }, messages);
                Assert.Equal(UpdateStandIn.OldVersion, UpdateStandIn.FileVersion(standIn.Application));
                // No installer.log shows the installer was never run.
                Assert.False(File.Exists(Path.Combine(standIn.UpdateFolder, "installer.log")));
            }
        }
    
        [Theory]
        [InlineData("created in the future", "更新任务已失效，请重新检查更新")]
        [InlineData("installer outside the ticket folder", "更新任务路径无效")]
        [InlineData("another program", "更新任务路径无效")]
        [InlineData("no parent", "更新任务路径无效")]
        public void TicketBreakingARuleIsRefused(string fault, string message)
        {
            using (var standIn = new UpdateStandIn())
            {
                // A hand-built release, so each case breaks only one rule of the ticket.
                var release = new AssistantUpdateRelease { schemaVersion = 1, version = "1.0.0", size = 1, sha256 = new string('a', 64),
                    url = AssistantUpdateProtocol.PackagePrefix + "FlyingPanAssistant-1.0.0-Setup.exe" };
                string other = Path.Combine(standIn.Root, "app", "Other.exe");
                File.Copy(standIn.Application, other);
                var ticket = new AssistantUpdateTicket
                {
                    ParentId = fault == "no parent" ? 0 : 1,
                    ApplicationPath = fault == "another program" ? other : standIn.Application,
                    InstallerPath = Path.Combine(fault == "installer outside the ticket folder" ? standIn.Release : standIn.UpdateFolder, "setup.exe"),
                    Release = release,
                    CreatedAtUtc = DateTime.UtcNow.AddMinutes(fault == "created in the future" ? 10 : 0).ToString("o")
                };
                string path = Path.Combine(standIn.UpdateFolder, "ticket.json");
                // Serialized as UTF-8 without a byte order mark.
                File.WriteAllText(path, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(ticket), new UTF8Encoding(false));

                Assert.Equal(message, Assert.ThrowsAny<InvalidDataException>(() => AssistantUpdateProtocol.ReadTicket(path)).Message);
            }
        }

        [Theory]
        [InlineData("installed is the release", "当前程序版本已更新，请重新打开应用检查版本")]
        [InlineData("installer carries another version", "安装后的程序版本不匹配，请查看日志：")]
        public void UpdaterRefusesAVersionThatDoesNotMatchTheRelease(string fault, string message)
        {
            using (var standIn = new UpdateStandIn())
            {
                // "0.9.5" makes the package install a build whose version differs from the
                // release's.
                AssistantUpdateRelease release = Download(standIn, fault == "installer carries another version" ? "0.9.5" : null);
                if (fault == "installed is the release")
                    UpdateStandIn.BuildApplication(standIn.Application, release.version);
                Process program = standIn.Start(standIn.Application, "");
                program.WaitForExit();
                string ticket = standIn.WriteTicket(release, program, DateTime.UtcNow);
                File.WriteAllText(Path.Combine(standIn.UpdateFolder, "updater-proceed.txt"), "proceed");

                Exception error = Assert.ThrowsAny<Exception>(() => AssistantUpdateInstaller.Apply(ticket));

                // Only the start of the message is compared, because the mismatch message goes on
                // with the log's path.
                Assert.StartsWith(message, error.Message);
            }
        }

        [Theory]
        [InlineData("2.10.0", "2.9.9", true)]
        [InlineData("2.9.9", "2.10.0", false)]
        [InlineData("2.10.0", "2.10.0", false)]
        [InlineData("1.2", "1.0.0", null)]
        [InlineData("1.2.3.4", "1.0.0", null)]
        [InlineData("70000.0.0", "1.0.0", null)]
        [InlineData("1.0.0-beta", "1.0.0", null)]
        public void ReleaseVersionsCompareByNumberAndMalformedOnesAreRefused(string available, string current, bool? newer)
        {
            // 2.10.0 is newer than 2.9.9, so parts compare as numbers. Versions with two or four
            // parts, a 70000 part, or a "-beta" suffix are refused rather than compared.
            if (newer == null)
                Assert.Equal("更新版本号无效", Assert.Throws<InvalidDataException>(() => AssistantUpdateProtocol.IsNewer(available, new Version(current))).Message);
            else
                Assert.Equal(newer.Value, AssistantUpdateProtocol.IsNewer(available, new Version(current)));
        }
    }
}
