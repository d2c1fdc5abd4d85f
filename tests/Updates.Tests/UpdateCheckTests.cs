using System;
using System.IO;
using System.Linq;
using System.Threading;
using PanAssistantDesktop;
using Xunit;

namespace PanAssistant.Updates.Tests
{
    public class UpdateCheckTests
    {
        public UpdateCheckTests() { UpdateStandIn.Prepare(); }

        [Fact]
        public void NewerReleaseIsReadWithItsNotesAndTheSameVersionIsCurrent()
        {
            using (var standIn = new UpdateStandIn())
            {
                string version = standIn.PublishRelease("修复若干问题");
                standIn.StartServer();

                AssistantUpdateRelease release = AssistantUpdateProtocol.ReadLatest();

                Assert.Equal(version, release.version);
                Assert.Equal("修复若干问题", release.notes);
                // Newer than UpdateStandIn.OldVersion, and not newer than itself.
                Assert.True(AssistantUpdateProtocol.IsNewer(release.version, AssistantUpdateProtocol.ParseVersion(UpdateStandIn.OldVersion)));
                Assert.False(AssistantUpdateProtocol.IsNewer(release.version, AssistantUpdateProtocol.ParseVersion(version)));
            }
        }

        [Theory]
        [InlineData("address", "更新安装包地址无效")]
        [InlineData("sha256", "安装包大小或 SHA-256 校验失败，请重新下载")]
        [InlineData("size", "更新下载响应大小不一致")]
        [InlineData("version", "安装包内部版本与更新清单不一致")]
        public void PackageNotMatchingTheManifestIsRefused(string fault, string message)
        {
            using (var standIn = new UpdateStandIn())
            {
                string version = standIn.PublishRelease("notes");
                // Renaming the package file makes the name it is published under differ from the
                // version built into it, which the download refuses.
                if (fault == "version")
                    File.Move(standIn.PackagePath(version), standIn.PackagePath("99.0.0"));
                // Another announced base gives a package address outside PackagePrefix.
                standIn.StartServer(fault == "address" ? "http://127.0.0.1:" + UpdateStandIn.Port + "/mirror/" : null);
                // Download must not leave this file behind after any of the failures.
                string destination = Path.Combine(standIn.UpdateFolder, "setup.exe");

                Exception error = Assert.ThrowsAny<Exception>(() =>
                {
                    AssistantUpdateRelease release = AssistantUpdateProtocol.ReadLatest();
                    // The package changes after the manifest was read: one byte flipped or added.
                    byte[] package = File.ReadAllBytes(standIn.PackagePath(release.version));
                    // Flips the last byte, keeping the size but breaking the SHA-256. The "size"
                    // case appends one byte instead.
                    if (fault == "sha256") package[package.Length - 1] ^= 0xFF;
                    if (fault == "size") package = package.Concat(new byte[1]).ToArray();
                    File.WriteAllBytes(standIn.PackagePath(release.version), package);
                    AssistantUpdateProtocol.Download(release, destination, null, CancellationToken.None);
                });

                // All four faults are raised by ReadLatest or Download, since Assert.ThrowsAny
                // wraps both.
                Assert.Equal(message, error.Message);
                Assert.False(File.Exists(destination));
            }
        }

        [Theory]
        [InlineData("{\"schemaVersion\":2,\"version\":\"1.0.0\",\"url\":\"{prefix}FlyingPanAssistant-1.0.0-Setup.exe\",\"sha256\":\"{sha}\",\"size\":1}", "更新清单格式无效")]
        [InlineData("{\"schemaVersion\":1,\"version\":\"1.0\",\"url\":\"{prefix}FlyingPanAssistant-1.0-Setup.exe\",\"sha256\":\"{sha}\",\"size\":1}", "更新版本号无效")]
        [InlineData("{\"schemaVersion\":1,\"version\":\"1.0.0\",\"url\":\"{prefix}FlyingPanAssistant-1.0.1-Setup.exe\",\"sha256\":\"{sha}\",\"size\":1}", "更新安装包地址无效")]
        [InlineData("{\"schemaVersion\":1,\"version\":\"1.0.0\",\"url\":\"{prefix}FlyingPanAssistant-1.0.0-Setup.exe\",\"sha256\":\"abc\",\"size\":1}", "更新安装包校验信息无效")]
        [InlineData("{\"schemaVersion\":1,\"version\":\"1.0.0\",\"url\":\"{prefix}FlyingPanAssistant-1.0.0-Setup.exe\",\"sha256\":\"{sha}\",\"size\":0}", "更新安装包校验信息无效")]
        [InlineData("{\"schemaVersion\":1,\"version\":\"1.0.0\",\"url\":\"{prefix}FlyingPanAssistant-1.0.0-Setup.exe\",\"sha256\":\"{sha}\",\"size\":1073741825}", "更新安装包校验信息无效")]
        public void ManifestBreakingARuleIsRefused(string json, string message)
        {
            using (new UpdateStandIn())
            {
                // Fills in the accepted package prefix and a 64-character hash, so that each case
                // breaks just one rule. The rules are: schema version 2, a two-part version, a URL
                // naming another version, a short hash, a size of 0, and a size of 1073741825.
                json = json.Replace("{prefix}", AssistantUpdateProtocol.PackagePrefix).Replace("{sha}", new string('a', 64));
                Assert.Equal(message, Assert.ThrowsAny<InvalidDataException>(() => AssistantUpdateProtocol.ParseRelease(json)).Message);
            }
        }
    }
}
