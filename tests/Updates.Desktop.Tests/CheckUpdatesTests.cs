/*
 * Drives the main window's manual update check against a local update server. Each test publishes
 * a release into a fresh UpdateStandIn and starts its server. It then runs
 * CheckAssistantUpdates(true) on a real MainForm and checks the texts of the message boxes it
 * raised. To cause a failure, the package is changed between the check reading the manifest and
 * the download, or the server is pointed at another base.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using PanAssistantDesktop;
using Xunit;

namespace PanAssistant.Updates.Tests
{
    /// <summary>The ribbon's "检查更新" (CheckAssistantUpdates(true)) against the update
    /// stand-in.</summary>
    public class CheckUpdatesTests
    {
        public CheckUpdatesTests() { UpdateStandIn.Prepare(); }

        /// <summary>
        /// Taken from the assembly's version, so the expected texts follow whatever version the
        /// build carries.
        /// </summary>
        static readonly Version Current = typeof(MainForm).Assembly.GetName().Version;

        /// <summary>Opens the main window, runs a manual check and closes the window, answering
        /// the message boxes; returns their texts.</summary>
        static List<string> CheckManually(UpdateStandIn standIn, Func<string, DialogResult> answer)
        {
            Environment.SetEnvironmentVariable("PAN_ASSISTANT_DATA_DIR", Directory.CreateDirectory(Path.Combine(standIn.Root, "data")).FullName);
            return MessageBoxes.Answer(answer, () =>
            {
                var form = new MainForm();
                // The check runs once the window is shown, and the window closes when the check
                // finishes. ShowDialog therefore returns only after every message box of the check
                // has been answered.
                form.Shown += async delegate
                {
                    // CheckAssistantUpdates is non-public, so it is invoked by reflection. The
                    // returned Task is awaited so that Close waits for the whole check.
                    await (Task)typeof(MainForm).GetMethod("CheckAssistantUpdates", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { true });
                    form.Close();
                };
                form.ShowDialog();
            });
        }

        /// <summary>A release of that version whose package is any file: the check reads only
        /// the manifest.</summary>
        static string Publish(UpdateStandIn standIn, Version version)
        {
            // Releases are named by three version parts, so 2.0.0 is used rather than 2.0.0.0.
            string name = version.ToString(3);
            File.WriteAllBytes(standIn.PackagePath(name), new byte[] { 1, 2, 3 });
            File.WriteAllText(Path.Combine(standIn.Release, "notes.txt"), "修复若干问题");
            return name;
        }

        [Fact]
        public void NoNewerVersionIsReportedAsCurrent()
        {
            using (var standIn = new UpdateStandIn())
            {
                Publish(standIn, Current);
                standIn.StartServer();

                // With the same version published, the only box says the app is up to date, naming
                // the current version.
                Assert.Equal(new[] { "当前已是最新版本（" + Current.ToString(3) + "）。" }, CheckManually(standIn, text => DialogResult.OK));
            }
        }

        [Fact]
        public void NewerVersionIsOfferedWithItsNotes()
        {
            using (var standIn = new UpdateStandIn())
            {
                string version = Publish(standIn, new Version(Current.Major + 1, 0, 0));
                standIn.StartServer();

                // Answering No declines the offer, so the only box is the offer itself.
                string offer = CheckManually(standIn, text => DialogResult.No).Single();

                Assert.StartsWith("发现新版本 " + version + "（当前 " + Current.ToString(3) + "）\r\n\r\n修复若干问题\r\n\r\n是否立即下载并重启应用更新？", offer);
            }
        }

        [Theory]
        [InlineData("address", "暂时无法检查更新，请稍后重试。\r\n更新安装包地址无效")]
        [InlineData("sha256", "更新未执行，原应用继续运行。\r\n安装包大小或 SHA-256 校验失败，请重新下载")]
        [InlineData("size", "更新未执行，原应用继续运行。\r\n更新下载响应大小不一致")]
        public void ManifestNotMatchingItsPackageIsRefused(string fault, string message)
        {
            using (var standIn = new UpdateStandIn())
            {
                string version = Publish(standIn, new Version(Current.Major + 1, 0, 0));
                // The "address" case announces a mirror base, which puts the package address
                // outside the accepted prefix. The check fails before any offer, and every box is
                // answered OK.
                standIn.StartServer(fault == "address" ? "http://127.0.0.1:" + UpdateStandIn.Port + "/mirror/" : null);

                // The offer is accepted after the package changed under the manifest read by the
                // check: one byte flipped or added.
                List<string> texts = CheckManually(standIn, text =>
                {
                    if (!text.StartsWith("发现新版本", StringComparison.Ordinal)) return DialogResult.OK;
                    byte[] package = File.ReadAllBytes(standIn.PackagePath(version));
                    // The offer is the last moment before the download. Flipping the first byte
                    // keeps the size but breaks the hash; appending one byte breaks the size.
                    if (fault == "sha256") package[0] ^= 0xFF;
                    if (fault == "size") package = package.Concat(new byte[1]).ToArray();
                    File.WriteAllBytes(standIn.PackagePath(version), package);
                    return DialogResult.Yes;
                });

                Assert.Equal(message, texts.Last());
                // A failed update leaves no downloaded installer anywhere under the data
                // directory.
                Assert.Empty(Directory.GetFiles(Path.Combine(standIn.Root, "data"), "*Setup.exe", SearchOption.AllDirectories));
            }
        }
    }
}
