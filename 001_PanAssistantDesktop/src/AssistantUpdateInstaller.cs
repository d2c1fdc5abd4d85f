/*
 * Installs a downloaded update that a ticket file describes, then restarts the application. Apply
 * reads the ticket, checks the installer and that its version is newer, and confirms the waiting
 * process by id, start time and program path. It then signals readiness by a file and waits for
 * that process to exit. Next it requires the proceed file if the ticket asks for one, checks the
 * installer again, refuses while another copy from the same path runs, and runs the installer
 * silently. On installer failure it reopens the old program and throws; on success it checks the
 * installed version and starts the program. Each step appends to update.log in the ticket's
 * directory.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace PanAssistantDesktop
{
    public static class AssistantUpdateInstaller
    {
        public static int Apply(string ticketPath)
        {
            AssistantUpdateTicket ticket = AssistantUpdateProtocol.ReadTicket(ticketPath);
            string log = Path.Combine(Path.GetDirectoryName(ticketPath), "update.log");
            // Each entry is a round-trip UTC timestamp, a space and the message, appended as UTF-8
            // without a byte order mark.
            Action<string> write = message => File.AppendAllText(log, DateTime.UtcNow.ToString("o") + " " + message + Environment.NewLine, new UTF8Encoding(false));

            write("Waiting for application exit");
            AssistantUpdateProtocol.VerifyInstaller(ticket.InstallerPath, ticket.Release);
            FileVersionInfo currentVersion = FileVersionInfo.GetVersionInfo(ticket.ApplicationPath);
            var installedVersion = new Version(
                currentVersion.FileMajorPart,
                currentVersion.FileMinorPart,
                currentVersion.FileBuildPart,
                currentVersion.FilePrivatePart);
            if (!AssistantUpdateProtocol.IsNewer(ticket.Release.version, installedVersion))
                throw new InvalidOperationException("当前程序版本已更新，请重新打开应用检查版本");
            Process parent = null;
            // GetProcessById throws ArgumentException when no process has that id, so parent stays
            // null and the wait is skipped.
            try { parent = Process.GetProcessById(ticket.ParentId); }
            catch (ArgumentException) { }
            if (parent != null)
            {
                using (parent)
                {
                    DateTime startUtc = parent.StartTime.ToUniversalTime();
                    // A later process that reuses the id has a different start time or program
                    // path and is rejected. StartTimeTolerance is zero except under Mono.
                    if (Math.Abs(startUtc.Ticks - ticket.ParentStartUtcTicks) > AssistantUpdateProtocol.StartTimeTolerance
                        || !string.Equals(AssistantUpdateProtocol.ProgramPath(parent), ticket.ApplicationPath, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("原应用进程不匹配，更新已停止");
                    // Tells the running application the ticket and its process passed and it may
                    // now exit: it is read above while the application still runs.
                    File.WriteAllText(Path.Combine(Path.GetDirectoryName(ticketPath), "updater-ready.txt"), "ready", new UTF8Encoding(false));
                    // 120000 ms is two minutes; the using block disposes the handle whether the
                    // wait succeeds or throws.
                    if (!AssistantUpdateProtocol.WaitForExit(parent, 120000))
                        throw new InvalidOperationException("应用尚未退出，更新已停止。请关闭应用后重试。");
                }
            }

            // The proceed file is looked for only after the parent has exited or was not found, so
            // the application must have written it before exiting.
            if (ticket.RequiresReadyHandshake)
            {
                string proceed = Path.Combine(Path.GetDirectoryName(ticketPath), "updater-proceed.txt");
                if (!File.Exists(proceed))
                    throw new InvalidOperationException("原应用未确认更新交接，安装已取消。");
            }

            // The installer is hashed again after the wait, so the checked bytes are the ones
            // launched next.
            AssistantUpdateProtocol.VerifyInstaller(ticket.InstallerPath, ticket.Release);
            // Passing 0 as the ignored id excludes no process from the check.
            if (AssistantUpdateProtocol.AnotherApplicationIsRunning(ticket.ApplicationPath, 0))
                throw new InvalidOperationException("还有同目录的打盘助手正在运行，请关闭其他实例后再更新。其他实例不会被强制关闭。");

            string applicationDirectory = Path.GetDirectoryName(ticket.ApplicationPath);
            string installerLog = Path.Combine(Path.GetDirectoryName(ticketPath), "installer.log");
            // The installer targets the folder of the current program and writes its own log
            // beside the ticket. Both paths are quoted so spaces in them stay in one argument.
            string arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /NOCLOSEAPPLICATIONS /SP- /DIR=\""
                + applicationDirectory + "\" /LOG=\"" + installerLog + "\"";
            write("Installing " + ticket.Release.version);
            int exitCode;
            try
            {
                using (Process installer = AssistantUpdateProtocol.StartExecutable(ticket.InstallerPath, arguments))
                {
                    // The wait has no timeout and blocks until the installer ends.
                    installer.WaitForExit();
                    exitCode = installer.ExitCode;
                }
            }
            catch (Exception exception)
            {
                // A failed launch or wait reopens the old program if its file still exists, then
                // rethrows the original exception.
                write("Installer launch failed: " + exception.Message);
                if (File.Exists(ticket.ApplicationPath))
                    AssistantUpdateProtocol.StartExecutable(ticket.ApplicationPath, "");
                throw;
            }
            if (exitCode != 0)
            {
                // A nonzero exit code also reopens the old program, and the message points to the
                // installer log.
                write("Installer failed: " + exitCode.ToString(CultureInfo.InvariantCulture));
                if (File.Exists(ticket.ApplicationPath))
                    AssistantUpdateProtocol.StartExecutable(ticket.ApplicationPath, "");
                throw new InvalidOperationException("更新安装未完成（代码 " + exitCode + "），已尝试重新打开原应用。日志：" + installerLog);
            }

            FileVersionInfo version = FileVersionInfo.GetVersionInfo(ticket.ApplicationPath);
            var actual = new Version(version.FileMajorPart, version.FileMinorPart, version.FileBuildPart, version.FilePrivatePart);
            // The installed file version must equal the release exactly: release "2.1.0" needs
            // file version 2.1.0.0.
            if (actual != AssistantUpdateProtocol.ParseVersion(ticket.Release.version))
                throw new InvalidDataException("安装后的程序版本不匹配，请查看日志：" + installerLog);
            AssistantUpdateProtocol.StartExecutable(ticket.ApplicationPath, "");
            write("Updated and restarted successfully");
            // Main returns this 0 as the process exit code.
            return 0;
        }
    }
}
