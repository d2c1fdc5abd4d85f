using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Text;
using RobotTool.Ocr;
using Xunit;

// The kill test tells its worker from the others by the processes that appear during its call.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OcrWorker.Tests
{
    public sealed class WorkerFixture : IDisposable
    {
        public OcrWorkerClient Client { get; } = new OcrWorkerClient();
        public void Dispose() => Client.Dispose();
    }

    public class OcrWorkerClientTests : IClassFixture<WorkerFixture>
    {
        private readonly OcrWorkerClient client;

        public OcrWorkerClientTests(WorkerFixture fixture) => client = fixture.Client;

        /// <summary>Draws dark text on a light background, as a captcha does, and encodes it as PNG.</summary>
        internal static byte[] Draw(string text)
        {
            using (var bitmap = new Bitmap(28 + 24 * text.Length, 56))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var font = new Font(FontFamily.GenericSansSerif, 26, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var stream = new MemoryStream())
            {
                graphics.Clear(Color.FromArgb(236, 240, 230));
                graphics.TextRenderingHint = TextRenderingHint.AntiAlias;
                graphics.DrawString(text, font, Brushes.DarkBlue, 12, 12);
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        [Theory]
        [InlineData("4827")]
        [InlineData("905136")]
        public void ReadsCaptchaDigits(string code)
        {
            var report = client.RecognizeWithDiagnostics(Draw(code), code.Length, true);

            Assert.True(report.Code == code, string.Join(" | ", report.Diagnostics));
            Assert.Equal("ACCEPTED", report.Stage);
        }

        [Fact]
        public void DigitsOnlyDropsLetters()
        {
            Assert.Equal("739", client.Recognize(Draw("A7K3X9"), 3, true));
        }

        [Fact]
        public void WrongLengthIsRejectedWithItsReason()
        {
            var report = client.RecognizeWithDiagnostics(Draw("4827"), 5, true);

            Assert.Null(report.Code);
            Assert.Equal("REJECTED", report.Stage);
            Assert.Contains("expected 5 characters, read 4", report.RejectionReason);
        }

        [Fact]
        public void CorruptImageReportsItsError()
        {
            var report = client.RecognizeWithDiagnostics(Encoding.ASCII.GetBytes("not an image"), 4, true);

            Assert.Null(report.Code);
            Assert.Equal("FAILED", report.Stage);
            Assert.False(string.IsNullOrEmpty(report.ErrorDescription));
        }
    }

    public class OcrWorkerLifetimeTests
    {
        [Fact]
        public void MissingWorkerGivesTheClientsError()
        {
            using (var client = new OcrWorkerClient(Path.Combine(Path.GetTempPath(), "no-such-dir", "RobotTool.Ocr.Worker.dll"), 5000))
            {
                var report = client.RecognizeWithDiagnostics(OcrWorkerClientTests.Draw("4827"), 4, true);

                Assert.Null(report.Code);
                Assert.Contains("FileNotFoundException", report.ErrorDescription);
            }
        }

        [Fact]
        public void KilledWorkerFailsOnceThenIsStartedAgain()
        {
            byte[] image = OcrWorkerClientTests.Draw("4827");
            using (var client = new OcrWorkerClient())
            {
                var before = WorkerProcesses();
                Assert.Equal("4827", client.Recognize(image, 4, true));
                foreach (int pid in WorkerProcesses().Except(before))
                    using (var worker = System.Diagnostics.Process.GetProcessById(pid)) { worker.Kill(); worker.WaitForExit(); }

                var failed = client.RecognizeWithDiagnostics(image, 4, true);
                Assert.Null(failed.Code);
                Assert.Contains("IOException", failed.ErrorDescription);

                Assert.Equal("4827", client.Recognize(image, 4, true));
            }
        }

        [Fact]
        public void WorkerThatDoesNotAnswerInTimeIsAbandoned()
        {
            using (var client = new OcrWorkerClient(null, 1))
            {
                var report = client.RecognizeWithDiagnostics(OcrWorkerClientTests.Draw("4827"), 4, true);

                Assert.Contains("TimeoutException", report.ErrorDescription);
            }
        }

        /// <summary>Process ids whose command line runs the worker's dll.</summary>
        private static HashSet<int> WorkerProcesses()
        {
            var found = new HashSet<int>();
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(dir), out pid)) continue;
                try
                {
                    if (File.ReadAllText(Path.Combine(dir, "cmdline")).Contains("RobotTool.Ocr.Worker.dll")) found.Add(pid);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return found;
        }
    }
}
