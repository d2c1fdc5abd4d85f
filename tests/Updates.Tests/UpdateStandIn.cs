using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using PanAssistantDesktop;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PanAssistant.Updates.Tests
{
    /// <summary>
    /// One test's update stand-in: a folder with the installed program (app/PanAssistant.exe,
    /// version 0.9.0), a release folder served by stubs/UpdateServer on the loopback port that
    /// PAN_ASSISTANT_UPDATE_BASE names, and an update folder for the updater.
    /// </summary>
    sealed class UpdateStandIn : IDisposable
    {
        public static readonly int Port = FreePort();
        public static readonly string Base = "http://127.0.0.1:" + Port + "/downloads/pan-assistant/";
        public static readonly string OldVersion = "0.9.0";
        public readonly string Root = Path.Combine(Path.GetTempPath(), "pan-updates-" + Guid.NewGuid().ToString("N"));
        public string Application => Path.Combine(Root, "app", "PanAssistant.exe");
        public string Release => Path.Combine(Root, "release");
        public string UpdateFolder => Path.Combine(Root, "update");
        readonly List<Process> processes = new List<Process>();

        // Set before any test reads AssistantUpdateProtocol, whose addresses are read once. The
        // runtime may initialize that class when it compiles a test method, so each test class
        // calls Prepare in its constructor.
        static UpdateStandIn() { Environment.SetEnvironmentVariable("PAN_ASSISTANT_UPDATE_BASE", Base); }

        public static void Prepare() { }

        public UpdateStandIn()
        {
            Directory.CreateDirectory(Release);
            Directory.CreateDirectory(UpdateFolder);
            BuildApplication(Application, OldVersion);
        }

        static int FreePort()
        {
            var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static string Here(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);

        /// <summary>A stand-in PanAssistant.exe of that file version: it writes started.txt beside
        /// itself with its version, then sleeps for the milliseconds given as its argument.</summary>
        public static void BuildApplication(string path, string version)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var result = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { GenerateExecutable = true, OutputAssembly = path },
                "[assembly: System.Reflection.AssemblyFileVersion(\"" + version + ".0\")] class P { static void Main(string[] a) { " +
                "System.IO.File.WriteAllText(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(P).Assembly.Location), \"started.txt\"), \"" + version + "\"); " +
                "if (a.Length > 0) System.Threading.Thread.Sleep(int.Parse(a[0])); } }");
            Assert(result.Errors.Count == 0, string.Join("\n", result.Errors.Cast<CompilerError>()));
        }

        /// <summary>Puts FlyingPanAssistant-V-Setup.exe (the installer stand-in, of the version it
        /// was built with, carrying a new PanAssistant.exe of that version unless another is given)
        /// and notes.txt into the release folder; returns V.</summary>
        public string PublishRelease(string notes, string carriedVersion = null)
        {
            string installer = Here("PanAssistantSetupStandIn.exe");
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(installer);
            string version = info.FileMajorPart + "." + info.FileMinorPart + "." + info.FileBuildPart;
            string build = Path.Combine(Root, "new", "PanAssistant.exe");
            BuildApplication(build, carriedVersion ?? version);
            using (Process pack = Process.Start(new ProcessStartInfo(installer, "--pack \"" + build + "\" \"" + PackagePath(version) + "\"") { UseShellExecute = false }))
                pack.WaitForExit();
            File.WriteAllText(Path.Combine(Release, "notes.txt"), notes, new UTF8Encoding(false));
            return version;
        }

        public string PackagePath(string version) => Path.Combine(Release, "FlyingPanAssistant-" + version + "-Setup.exe");

        /// <summary>Starts stubs/UpdateServer on Port, announcing packages under baseAddress.</summary>
        public void StartServer(string baseAddress = null)
        {
            string dll = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "UpdateServer", "bin",
                new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net10.0", "UpdateServer.dll"));
            var start = new ProcessStartInfo("dotnet", "\"" + dll + "\" " + Port + " \"" + Release + "\"" + (baseAddress == null ? "" : " " + baseAddress))
            { UseShellExecute = false, RedirectStandardOutput = true };
            processes.Add(Process.Start(start));
            DateTime until = DateTime.UtcNow.AddSeconds(30);
            while (true)
            {
                try { using (new TcpClient("127.0.0.1", Port)) return; }
                catch (SocketException) when (DateTime.UtcNow < until) { Thread.Sleep(100); }
            }
        }

        /// <summary>Starts a program under this runtime and stops it with the stand-in.</summary>
        public Process Start(string path, string arguments)
        {
            Process process = Process.Start(new ProcessStartInfo(path, arguments) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(path) });
            processes.Add(process);
            return process;
        }

        /// <summary>Writes the ticket the desktop writes before it starts the updater.</summary>
        public string WriteTicket(AssistantUpdateRelease release, Process parent, DateTime created)
        {
            var ticket = new AssistantUpdateTicket
            {
                ParentId = parent.Id,
                ParentStartUtcTicks = parent.HasExited ? 0 : parent.StartTime.ToUniversalTime().Ticks,
                ApplicationPath = Application,
                InstallerPath = Path.Combine(UpdateFolder, "FlyingPanAssistant-" + release.version + "-Setup.exe"),
                Release = release,
                RequiresReadyHandshake = true,
                CreatedAtUtc = created.ToString("o")
            };
            string path = Path.Combine(UpdateFolder, "ticket.json");
            File.WriteAllText(path, new JavaScriptSerializer().Serialize(ticket), new UTF8Encoding(false));
            return path;
        }

        public static string FileVersion(string path)
        {
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
            return info.FileMajorPart + "." + info.FileMinorPart + "." + info.FileBuildPart;
        }

        static void Assert(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }

        public void Dispose()
        {
            foreach (Process process in processes)
            {
                try { if (!process.HasExited) { process.Kill(); process.WaitForExit(5000); } } catch (InvalidOperationException) { }
                process.Dispose();
            }
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Runs code that shows message boxes on the tests' UI thread and answers each box with what
    /// answer returns for its text, recording the texts. It reads Mono's message box window (the
    /// tests run under Mono and Xvfb).
    /// </summary>
    static class MessageBoxes
    {
        // Mono's Windows Forms posts async continuations to the first thread that ran a message
        // loop, so all the tests' windows live on one UI thread.
        static readonly Control Invoker = StartUiThread();

        static Control StartUiThread()
        {
            Control invoker = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                invoker = new Control();
                IntPtr handle = invoker.Handle;
                ready.Set();
                System.Windows.Forms.Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return invoker;
        }

        public static List<string> Answer(Func<string, DialogResult> answer, Action action, int timeoutMilliseconds = 60000)
        {
            var texts = new List<string>();
            Exception failure = null;
            var done = new ManualResetEventSlim();
            Invoker.BeginInvoke(new Action(() =>
            {
                try { action(); }
                catch (Exception exception) { failure = exception; }
                finally { done.Set(); }
            }));
            var answered = new HashSet<Form>();
            DateTime until = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
            while (!done.Wait(50))
            {
                if (DateTime.UtcNow > until) throw new TimeoutException("no answer after " + timeoutMilliseconds + " ms; boxes: " + string.Join(" | ", texts));
                Form[] forms;
                try { forms = System.Windows.Forms.Application.OpenForms.Cast<Form>().ToArray(); }
                catch (InvalidOperationException) { continue; }
                foreach (Form box in forms.Where(form => form.GetType().Name == "MessageBoxForm" && form.IsHandleCreated && !answered.Contains(form)))
                {
                    answered.Add(box);
                    string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);
                    texts.Add(text);
                    DialogResult result = answer(text);
                    box.BeginInvoke(new Action(() => { box.DialogResult = result; box.Close(); }));
                }
            }
            if (failure != null) throw new TargetInvocationException(failure);
            return texts;
        }
    }
}
