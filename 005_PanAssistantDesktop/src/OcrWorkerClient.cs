using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using RobotTool.Ocr.Contracts;

namespace RobotTool.Ocr
{
    /// <summary>
    /// The desktop's side of the OCR worker: starts <c>dotnet RobotTool.Ocr.Worker.dll</c> once,
    /// writes one JSON request per line to its standard input and reads one report per line from
    /// its standard output. A worker that died or did not answer in time is stopped and the call
    /// reports the error; the next call starts a new worker.
    /// </summary>
    public sealed class OcrWorkerClient : IRemoteTextRecognizer, IDisposable
    {
        /// <summary>Overrides the worker's path; by default it is ocr-worker/ beside the program.</summary>
        public const string WorkerPathVariable = "PAN_ASSISTANT_OCR_WORKER";

        private readonly object gate = new object();
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly string workerPath;
        private readonly int timeoutMilliseconds;
        private Process worker;
        private Stream input;
        private StreamReader output;
        private volatile string lastError;

        public OcrWorkerClient() : this(null, 30000) { }

        /// <param name="workerPath">The worker's dll; null takes <see cref="DefaultWorkerPath"/>.</param>
        /// <param name="timeoutMilliseconds">How long one answer may take, the first one including
        /// the worker's start and model load.</param>
        public OcrWorkerClient(string workerPath, int timeoutMilliseconds)
        {
            this.workerPath = workerPath ?? DefaultWorkerPath();
            this.timeoutMilliseconds = timeoutMilliseconds;
        }

        public static string DefaultWorkerPath()
        {
            string configured = Environment.GetEnvironmentVariable(WorkerPathVariable);
            if (!string.IsNullOrWhiteSpace(configured)) return configured.Trim();
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ocr-worker", "RobotTool.Ocr.Worker.dll");
        }

        /// <summary>The accepted text, or null when it was rejected or the worker failed.</summary>
        public string Recognize(byte[] image, int expectedLength, bool digitsOnly)
        {
            return RecognizeWithDiagnostics(image, expectedLength, digitsOnly).Code;
        }

        /// <summary>Never throws: a failure of the worker itself comes back as a report whose
        /// ErrorDescription describes the client's exception.</summary>
        public OcrRecognitionReport RecognizeWithDiagnostics(byte[] image, int expectedLength, bool digitsOnly)
        {
            lock (gate)
            {
                try
                {
                    if (worker != null && worker.HasExited)
                        throw new IOException("The OCR worker exited with code " + worker.ExitCode + LastError());
                    if (worker == null) Start();
                    string request = serializer.Serialize(new Dictionary<string, object>
                    {
                        { "image", Convert.ToBase64String(image ?? new byte[0]) },
                        { "expectedLength", expectedLength },
                        { "digitsOnly", digitsOnly },
                    });
                    byte[] line = Encoding.UTF8.GetBytes(request + "\n");
                    input.Write(line, 0, line.Length);
                    input.Flush();
                    Task<string> answer = output.ReadLineAsync();
                    if (!answer.Wait(timeoutMilliseconds))
                        throw new TimeoutException("The OCR worker did not answer within " + timeoutMilliseconds + " ms.");
                    if (answer.Result == null)
                        throw new IOException("The OCR worker closed its output" + LastError());
                    return Parse(answer.Result);
                }
                catch (Exception error)
                {
                    Stop();
                    var report = new OcrRecognitionReport();
                    report.Record("WORKER_CLIENT", error.GetType().Name + ": " + error.Message);
                    report.ErrorDescription = OcrExceptionDiagnostics.Describe(error);
                    return report;
                }
            }
        }

        private void Start()
        {
            if (!File.Exists(workerPath)) throw new FileNotFoundException("The OCR worker is missing.", workerPath);
            var info = new ProcessStartInfo(FindDotnet(), "\"" + workerPath + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(workerPath)),
            };
            lastError = null;
            var process = new Process { StartInfo = info };
            // Standard error is drained so the worker never blocks on it; its last line explains an exit.
            process.ErrorDataReceived += (sender, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) lastError = e.Data; };
            process.Start();
            process.BeginErrorReadLine();
            worker = process;
            // Requests are ASCII JSON written straight to the pipe, so no byte-order mark precedes them.
            input = process.StandardInput.BaseStream;
            output = process.StandardOutput;
        }

        private string LastError()
        {
            string text = lastError;
            return string.IsNullOrEmpty(text) ? "." : ": " + text;
        }

        private OcrRecognitionReport Parse(string line)
        {
            var values = serializer.Deserialize<Dictionary<string, object>>(line);
            var report = new OcrRecognitionReport();
            report.Stage = Text(values, "stage") ?? report.Stage;
            report.Code = Text(values, "code");
            report.RejectionReason = Text(values, "rejectionReason");
            report.ErrorDescription = Text(values, "errorDescription");
            object diagnostics;
            if (values.TryGetValue("diagnostics", out diagnostics) && diagnostics is IEnumerable entries)
                foreach (object entry in entries) report.Diagnostics.Add(Convert.ToString(entry));
            return report;
        }

        private static string Text(Dictionary<string, object> values, string name)
        {
            object value;
            return values.TryGetValue(name, out value) ? value as string : null;
        }

        /// <summary>DOTNET_ROOT first, then PATH; plain "dotnet" if neither has it.</summary>
        private static string FindDotnet()
        {
            string name = Path.DirectorySeparatorChar == '\\' ? "dotnet.exe" : "dotnet";
            var folders = new List<string> { Environment.GetEnvironmentVariable("DOTNET_ROOT") };
            folders.AddRange((Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator));
            foreach (string folder in folders)
            {
                if (string.IsNullOrWhiteSpace(folder)) continue;
                try
                {
                    string candidate = Path.Combine(folder.Trim(), name);
                    if (File.Exists(candidate)) return candidate;
                }
                catch (ArgumentException) { }
            }
            return name;
        }

        private void Stop()
        {
            Process process = worker;
            worker = null;
            input = null;
            output = null;
            if (process == null) return;
            try { if (!process.HasExited) process.Kill(); } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { }
            process.Dispose();
        }

        /// <summary>Closes the worker's standard input, which ends it, and kills it if it lingers.</summary>
        public void Dispose()
        {
            lock (gate)
            {
                if (worker == null) return;
                try
                {
                    input.Close();
                    worker.WaitForExit(2000);
                }
                catch (IOException) { }
                Stop();
            }
        }
    }
}
