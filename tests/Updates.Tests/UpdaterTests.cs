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

        static string UpdaterExe => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PanAssistant.Updater.exe");

        /// <summary>Reads and downloads the release as the desktop does and copies the updater
        /// beside it; returns the release.</summary>
        static AssistantUpdateRelease Download(UpdateStandIn standIn)
        {
            standIn.PublishRelease("修复若干问题");
            standIn.StartServer();
            AssistantUpdateRelease release = AssistantUpdateProtocol.ReadLatest();
            AssistantUpdateProtocol.Download(release, Path.Combine(standIn.UpdateFolder, "FlyingPanAssistant-" + release.version + "-Setup.exe"), null, CancellationToken.None);
            File.Copy(UpdaterExe, Path.Combine(standIn.UpdateFolder, "PanAssistant.Updater.exe"));
            return release;
        }

        static void WaitFor(Func<bool> condition, int milliseconds, string what)
        {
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
                Process program = standIn.Start(standIn.Application, "120000");
                string started = Path.Combine(Path.GetDirectoryName(standIn.Application), "started.txt");
                WaitFor(() => File.Exists(started), 20000, "the program did not start");
                string ticket = standIn.WriteTicket(release, program, DateTime.UtcNow);

                Process updater = standIn.Start(Path.Combine(standIn.UpdateFolder, "PanAssistant.Updater.exe"), "--ticket \"" + ticket + "\"");
                WaitFor(() => File.Exists(Path.Combine(standIn.UpdateFolder, "updater-ready.txt")) || updater.HasExited, 30000, "the updater was not ready");
                Assert.False(updater.HasExited);
                File.WriteAllText(Path.Combine(standIn.UpdateFolder, "updater-proceed.txt"), "proceed");
                program.Kill();

                Assert.True(updater.WaitForExit(60000), "the updater did not finish");
                Assert.Equal(0, updater.ExitCode);
                Assert.Equal(release.version, UpdateStandIn.FileVersion(standIn.Application));
                WaitFor(() => File.ReadAllText(started) == release.version, 20000, "the new build was not started");
            }
        }

        /// <summary>Runs the updater's Main in this process, answering its message box.</summary>
        static (int exitCode, List<string> messages) RunUpdater(params string[] args)
        {
            int exitCode = -1;
            List<string> messages = MessageBoxes.Answer(DialogResult.OK,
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
                string ticket = standIn.WriteTicket(release, program, fault == "old ticket" ? DateTime.UtcNow.AddDays(-1).AddMinutes(-1) : DateTime.UtcNow);
                File.WriteAllText(Path.Combine(standIn.UpdateFolder, "updater-proceed.txt"), "proceed");
                Thread.Sleep(1000);

                var (exitCode, messages) = fault == "argument form" ? RunUpdater("--ticket=" + ticket) : RunUpdater("--ticket", ticket);

                Assert.Equal(1, exitCode);
                Assert.Equal(new[] { message }, messages);
                Assert.Equal(UpdateStandIn.OldVersion, UpdateStandIn.FileVersion(standIn.Application));
                Assert.False(File.Exists(Path.Combine(standIn.UpdateFolder, "installer.log")));
            }
        }
    }
}
