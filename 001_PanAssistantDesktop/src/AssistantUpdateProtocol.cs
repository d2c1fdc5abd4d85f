/*
 * Defines the update manifest (release) and the ticket handed to the updater, plus static helpers
 * for both. ReadLatest fetches the manifest without cache or redirects and caps it at 16 KiB.
 * ParseRelease and ValidateRelease then require schema 1, an x.y.z version, a fixed package URL, a
 * 64-hex SHA-256 and a bounded size. Download streams to a .partial file and checks it through
 * VerifyInstaller before moving it into place. ReadTicket checks a ticket's age and paths. The
 * process helpers take a separate path under Mono, detected once in OnMono.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace PanAssistantDesktop
{
    /// <summary>
    /// Manifest fields as deserialized from JSON; ValidateRelease sets the rules each must meet.
    /// </summary>
    public sealed class AssistantUpdateRelease
    {
        public int schemaVersion { get; set; }
        public string version { get; set; }
        public string url { get; set; }
        public string sha256 { get; set; }
        public long size { get; set; }
        public string notes { get; set; }
    }

    /// <summary>
    /// Read by ReadTicket. ParentId and ParentStartUtcTicks identify the process the installer
    /// waits for, and InstallerPath must lie directly in the ticket's directory.
    /// </summary>
    public sealed class AssistantUpdateTicket
    {
        public int ParentId { get; set; }
        public long ParentStartUtcTicks { get; set; }
        public string ApplicationPath { get; set; }
        public string InstallerPath { get; set; }
        public string CreatedAtUtc { get; set; }
        public AssistantUpdateRelease Release { get; set; }
        public bool RequiresReadyHandshake { get; set; }
    }

    public static class AssistantUpdateProtocol
    {
        /// <summary>
        /// PAN_ASSISTANT_UPDATE_BASE, when set, replaces the base address of both the manifest and
        /// the packages (e.g. http://127.0.0.1:8765/downloads/pan-assistant/).
        /// </summary>
        static readonly string UpdateBase = (Environment.GetEnvironmentVariable("PAN_ASSISTANT_UPDATE_BASE") ?? "https://updates.example/downloads/pan-assistant").TrimEnd('/') + "/";
        /// <summary>
        /// Manifest and packages share one base, and ValidateRelease requires the package URL to
        /// start with PackagePrefix.
        /// </summary>
        public static readonly string ManifestUrl = UpdateBase + "latest.php";
        public static readonly string PackagePrefix = UpdateBase + "packages/";
        /// <summary>
        /// One GiB, the upper bound on a release's size.
        /// </summary>
        public const long MaximumInstallerBytes = 1024L * 1024L * 1024L;

        public static Version ParseVersion(string value)
        {
            Version version;
            if (!Regex.IsMatch(value ?? "", @"^\d{1,5}\.\d{1,5}\.\d{1,5}$")
                || !Version.TryParse(value, out version)
                || version.Major > ushort.MaxValue
                || version.Minor > ushort.MaxValue
                || version.Build > ushort.MaxValue)
                throw new InvalidDataException("更新版本号无效");
            return new Version(version.Major, version.Minor, version.Build, 0);
        }

        public static bool IsNewer(string available, Version current)
        {
            Version next = ParseVersion(available);
            var normalizedCurrent = new Version(current.Major, current.Minor, Math.Max(0, current.Build), Math.Max(0, current.Revision));
            return next.CompareTo(normalizedCurrent) > 0;
        }

        public static void ValidateRelease(AssistantUpdateRelease release)
        {
            if (release == null || release.schemaVersion != 1)
                throw new InvalidDataException("更新清单格式无效");
            ParseVersion(release.version);
            // Ordinal comparison against the one allowed form binds the URL to the package prefix
            // and to the release's own version.
            string expectedUrl = PackagePrefix + "FlyingPanAssistant-" + release.version + "-Setup.exe";
            if (!string.Equals(release.url, expectedUrl, StringComparison.Ordinal))
                throw new InvalidDataException("更新安装包地址无效");
            // The hash may use either case; VerifyInstaller compares it case-insensitively with
            // FileHash's lowercase output.
            if (!Regex.IsMatch(release.sha256 ?? "", "^[a-fA-F0-9]{64}$") || release.size <= 0 || release.size > MaximumInstallerBytes)
                throw new InvalidDataException("更新安装包校验信息无效");
            if ((release.notes ?? "").Length > 4000)
                throw new InvalidDataException("更新说明过长");
        }

        public static AssistantUpdateRelease ParseRelease(string json)
        {
            if (string.IsNullOrWhiteSpace(json) || json.Length > 16 * 1024)
                throw new InvalidDataException("更新清单为空或过大");
            // The serializer limit matches the length check above.
            var serializer = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 };
            AssistantUpdateRelease release = serializer.Deserialize<AssistantUpdateRelease>(json);
            ValidateRelease(release);
            return release;
        }

        static HttpWebRequest Request(string address, int timeout)
        {
            var request = (HttpWebRequest)WebRequest.Create(address);
            // With redirects off, a 3xx response reaches the StatusCode check in its caller and is
            // rejected.
            request.AllowAutoRedirect = false;
            request.Timeout = timeout;
            request.ReadWriteTimeout = timeout;
            request.UserAgent = "FlyingPanAssistant-Updater/1";
            request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            return request;
        }

        public static AssistantUpdateRelease ReadLatest()
        {
            // The ticks query makes every request address different, so no stored copy matches it.
            string address = ManifestUrl + "?t=" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
            var request = Request(address, 15000);
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                // ContentLength is -1 when the server sends none; that passes here and the read
                // loop enforces the limit.
                if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > 16 * 1024)
                    throw new InvalidDataException("更新服务返回异常");
                using (var stream = response.GetResponseStream())
                using (var reader = new StreamReader(stream, new UTF8Encoding(false, true)))
                {
                    // The buffer is one char past the limit, so filling it proves the body is too
                    // long. A 20000-char body stops at 16385 and throws, while 16384 chars go to
                    // ParseRelease. The decoder throws on invalid UTF-8.
                    char[] buffer = new char[16 * 1024 + 1];
                    int read = 0, count;
                    while (read < buffer.Length && (count = reader.Read(buffer, read, buffer.Length - read)) > 0)
                        read += count;
                    if (read > 16 * 1024)
                        throw new InvalidDataException("更新清单过大");
                    return ParseRelease(new string(buffer, 0, read));
                }
            }
        }

        public static string FileHash(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        public static Process StartExecutable(string path, string arguments)
        {
            path = Path.GetFullPath(path);
            if (!File.Exists(path))
                throw new FileNotFoundException("找不到更新所需程序：" + path, path);
            try
            {
                // Without the shell the file itself is started, with its own folder as working
                // directory.
                var info = new ProcessStartInfo(path, arguments ?? "")
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(path)
                };
                Process process = Process.Start(info);
                if (process == null)
                    throw new InvalidOperationException("程序未成功启动：" + path);
                return process;
            }
            catch (System.ComponentModel.Win32Exception exception)
            {
                // The native error code and full path are kept in the message; the original
                // exception becomes the inner one.
                throw new InvalidOperationException(
                    "无法启动 " + Path.GetFileName(path) + "（Windows 错误码 " + exception.NativeErrorCode + "）：" + exception.Message + "。文件位置：" + path,
                    exception);
            }
        }

        /// <summary>
        /// The Mono.Runtime type exists only under Mono.
        /// </summary>
        static readonly bool OnMono = Type.GetType("Mono.Runtime") != null;
        /// <summary>
        /// Mono derives another process's start time from the system uptime, so two readings of
        /// one process differ by milliseconds; elsewhere the start time must match exactly.
        /// </summary>
        public static readonly long StartTimeTolerance = OnMono ? TimeSpan.TicksPerSecond : 0;

        [DllImport("libc", SetLastError = true)]
        static extern int readlink(string path, byte[] buffer, int size);

        static string ReadLink(string path)
        {
            var buffer = new byte[4096];
            int length = readlink(path, buffer, buffer.Length);
            // readlink returns the byte count without a terminator, or -1 on error; an error or
            // empty link gives "".
            return length > 0 ? Encoding.UTF8.GetString(buffer, 0, length) : "";
        }

        /// <summary>
        /// The program file a process runs. Under Mono the main module of a managed program is the
        /// runtime, so for a process of the same runtime it is the first argument after the
        /// runtime's options, resolved against that process's working directory.
        /// </summary>
        public static string ProgramPath(Process process)
        {
            if (!OnMono)
                return process.MainModule.FileName;
            string proc = "/proc/" + process.Id.ToString(CultureInfo.InvariantCulture) + "/";
            string runtime = ReadLink(proc + "exe");
            // A process whose executable differs from this process's runtime is a native program,
            // and that executable is its program.
            if (runtime != ReadLink("/proc/self/exe"))
                return runtime;
            try
            {
                // cmdline is NUL-separated. Skip(1) drops the runtime, and the first argument not
                // starting with "-" is the program. For "mono\0--debug\0app/PanAssistant.exe" it
                // is app/PanAssistant.exe, joined with the process's cwd.
                foreach (string argument in File.ReadAllText(proc + "cmdline").Split('\0').Skip(1))
                    if (!argument.StartsWith("-", StringComparison.Ordinal))
                        return Path.GetFullPath(Path.Combine(ReadLink(proc + "cwd"), argument));
            }
            catch (IOException)
            {
                // The process exited while its command line was read.
            }
            // "" never equals a rooted application path, so callers treat the process as a
            // different program.
            return "";
        }

        /// <summary>
        /// Process.WaitForExit. Mono returns from it at once for a process it did not start, so
        /// there the exit is polled.
        /// </summary>
        public static bool WaitForExit(Process process, int milliseconds)
        {
            if (!OnMono)
                return process.WaitForExit(milliseconds);
            // Polls HasExited every 100 ms until the deadline; returns false once the deadline
            // passes and true as soon as it exits.
            DateTime until = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!process.HasExited)
            {
                if (DateTime.UtcNow >= until)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }

        /// <summary>
        /// Matches by process name and then by full executable path, so a same-named program in
        /// another folder does not count. Under Mono every managed program is named after the
        /// runtime, so all processes are looked at.
        /// </summary>
        public static bool AnotherApplicationIsRunning(string applicationPath, int ignoredProcessId)
        {
            // GetProcessesByName takes the name without extension, so "PanAssistant.exe" is
            // searched as "PanAssistant".
            string processName = Path.GetFileNameWithoutExtension(applicationPath);
            foreach (Process process in OnMono ? Process.GetProcesses() : Process.GetProcessesByName(processName))
            {
                using (process)
                {
                    if (process.Id == ignoredProcessId)
                        continue;
                    try
                    {
                        // On Windows, reading MainModule of a process without access throws
                        // Win32Exception, which counts as running below.
                        if (!process.HasExited && string.Equals(ProgramPath(process), applicationPath, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                    catch (InvalidOperationException)
                    {
                        // The process exited between the process-name query and
                        // the module-name query. That specific process no longer
                        // belongs to the application being updated.
                    }
                    catch (System.ComponentModel.Win32Exception)
                    {
                        // Conservatively refuse to overwrite unknown processes
                        // with a similar name rather than interrupting them.
                        return true;
                    }
                }
            }
            return false;
        }

        public static void VerifyInstaller(string path, AssistantUpdateRelease release)
        {
            // Passes only if the release is valid, the file exists, and its length, SHA-256 and
            // x.y.z.0 file version all match the release.
            ValidateRelease(release);
            var info = new FileInfo(path);
            if (!info.Exists || info.Length != release.size || !string.Equals(FileHash(path), release.sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("安装包大小或 SHA-256 校验失败，请重新下载");
            FileVersionInfo version = FileVersionInfo.GetVersionInfo(path);
            // Negative parts are clamped so the Version constructor does not throw.
            var actual = new Version(Math.Max(0, version.FileMajorPart), Math.Max(0, version.FileMinorPart), Math.Max(0, version.FileBuildPart), Math.Max(0, version.FilePrivatePart));
            if (actual != ParseVersion(release.version))
                throw new InvalidDataException("安装包内部版本与更新清单不一致");
        }

        public static void Download(AssistantUpdateRelease release, string destination, Action<long, long> progress, CancellationToken cancellation)
        {
            ValidateRelease(release);
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            // Bytes go to a side file and reach the destination name only after VerifyInstaller
            // passes.
            string partial = destination + ".partial";
            var request = Request(release.url, 30000);
            try
            {
                // Cancelling aborts the request, which makes a blocked GetResponse or Read throw;
                // the checks in the loop catch cancellation between reads.
                using (var registration = cancellation.Register(request.Abort))
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    // An unknown length (-1) is allowed here; the running total below still caps
                    // the body at release.size.
                    if (response.StatusCode != HttpStatusCode.OK || (response.ContentLength >= 0 && response.ContentLength != release.size))
                        throw new InvalidDataException("更新下载响应大小不一致");
                    using (var input = response.GetResponseStream())
                    using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        byte[] buffer = new byte[64 * 1024];
                        long total = 0;
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            cancellation.ThrowIfCancellationRequested();
                            total += read;
                            // A body longer than the manifest size stops as soon as the total
                            // passes it, before those bytes are written.
                            if (total > release.size)
                                throw new InvalidDataException("下载内容超过清单大小");
                            output.Write(buffer, 0, read);
                            if (progress != null)
                                progress(total, release.size);
                        }
                    }
                }
                cancellation.ThrowIfCancellationRequested();
                VerifyInstaller(partial, release);
                // File.Move throws if the destination already exists, leaving the checked .partial
                // to be deleted below.
                File.Move(partial, destination);
            }
            finally
            {
                // Runs on success too, but after a successful Move the .partial no longer exists.
                if (File.Exists(partial))
                    File.Delete(partial);
            }
        }

        public static AssistantUpdateTicket ReadTicket(string path)
        {
            var file = new FileInfo(path);
            // Ticket files over 32 KiB are rejected before reading.
            if (!file.Exists || file.Length > 32 * 1024)
                throw new InvalidDataException("更新任务无效");
            string json = File.ReadAllText(path, Encoding.UTF8);
            var ticket = new JavaScriptSerializer().Deserialize<AssistantUpdateTicket>(json);
            if (ticket == null)
                throw new InvalidDataException("更新任务为空");
            ValidateRelease(ticket.Release);
            DateTime created;
            // With RoundtripKind, a "Z" suffix parses as UTC, while a string without offset stays
            // unspecified and ToUniversalTime treats it as local. The time must lie within the
            // last day and at most five minutes ahead.
            if (!DateTime.TryParse(ticket.CreatedAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out created)
                || created.ToUniversalTime() < DateTime.UtcNow.AddDays(-1)
                || created.ToUniversalTime() > DateTime.UtcNow.AddMinutes(5))
                throw new InvalidDataException("更新任务已失效，请重新检查更新");
            // The installer must sit directly in the ticket's folder. The application must be an
            // existing, rooted PanAssistant.exe, and ParentId must be positive.
            string taskDirectory = Path.GetFullPath(Path.GetDirectoryName(path));
            string installerDirectory = Path.GetDirectoryName(Path.GetFullPath(ticket.InstallerPath));
            if (!string.Equals(installerDirectory, taskDirectory, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(Path.GetFileName(ticket.ApplicationPath), "PanAssistant.exe", StringComparison.OrdinalIgnoreCase)
                || !Path.IsPathRooted(ticket.ApplicationPath)
                || !File.Exists(ticket.ApplicationPath)
                || ticket.ParentId <= 0)
                throw new InvalidDataException("更新任务路径无效");
            return ticket;
        }
    }
}
