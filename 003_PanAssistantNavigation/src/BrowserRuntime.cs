/*
 * Makes sure the WebView2 browser runtime is present, and if the user agrees, downloads,
 * signature-checks and silently installs it. EnsureAsync asks for consent only when no runtime
 * version is detected, then hands off to InstallAsync. InstallAsync reports each step through the
 * caller's status callback and shows failures in a message box that offers the help page. The
 * static installing flag is shared between calls and blocks a second install while one is running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace PanAssistantNavigation
{
    public static class BrowserRuntime
    {
        public const string HelpUrl = "https://developer.microsoft.com/microsoft-edge/webview2/";
        public const string DownloadUrl = "https://go.microsoft.com/fwlink/?linkid=2099617";
        /// <summary>
        /// Set for the whole of InstallAsync and cleared in its finally block, so a second caller
        /// gets a status message instead of starting another download.
        /// </summary>
        private static bool installing;

        /// <summary>
        /// An empty string stands for "no runtime", because the not-found exception is turned into
        /// "". Callers test for that with IsNullOrEmpty.
        /// </summary>
        public static string DetectedVersion()
        {
            try { return CoreWebView2Environment.GetAvailableBrowserVersionString(null, null); }
            catch (WebView2RuntimeNotFoundException) { return ""; }
        }

        public static async Task<bool> EnsureAsync(IWin32Window owner, Action<string> status)
        {
            // Detection runs on a worker thread so the owner window stays responsive; a non-empty
            // version returns true at once without any prompt.
            if (!String.IsNullOrEmpty(await Task.Run(delegate { return DetectedVersion(); }))) return true;
            if (MessageBox.Show(owner,
                "此电脑未检测到 WebView2 浏览器运行库。是否从 Microsoft 官方下载并安装？\n安装期间请保持网络连接；完成后会自动复检。",
                "准备内置浏览器", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes) return false;
            return await InstallAsync(owner, status);
        }

        public static async Task<bool> InstallAsync(IWin32Window owner, Action<string> status)
        {
            if (installing) { status("另一窗口正在安装浏览器组件，请稍后重试。"); return false; }
            installing = true;
            // A GUID in the folder name gives each attempt its own directory, which the finally
            // block deletes recursively.
            string directory = Path.Combine(Path.GetTempPath(), "PanAssistant-WebView2-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(directory);
                var path = Path.Combine(directory, "MicrosoftEdgeWebView2RuntimeInstallerX86.exe");
                status("正在从 Microsoft 下载 WebView2，请稍候…");
                // The OR adds TLS 1.2 to the protocols already enabled rather than replacing them.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (var client = new WebClient())
                {
                    client.DownloadProgressChanged += delegate(object sender, DownloadProgressChangedEventArgs e)
                    { status("正在下载浏览器组件：" + e.ProgressPercentage + "%"); };
                    await client.DownloadFileTaskAsync(new Uri(DownloadUrl), path);
                }
                // Doubling single quotes keeps the path valid inside a PowerShell single-quoted
                // literal, so a folder named a'b becomes 'a''b'.
                var escaped = path.Replace("'", "''");
                // The script exits 0 only when the signature status is Valid and the signer
                // subject contains O=Microsoft Corporation as a whole component, at the start or
                // after a comma.
                var verifyScript = "$s=Get-AuthenticodeSignature -LiteralPath '" + escaped + "'; " +
                    "if($s.Status -eq 'Valid' -and $s.SignerCertificate.Subject -match '(?:^|,\\s*)O=Microsoft Corporation(?:,|$)'){exit 0};exit 1";
                // -EncodedCommand expects Base64 of UTF-16LE text, which is why Encoding.Unicode
                // is used.
                var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(verifyScript));
                var powerShell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe");
                var check = new ProcessStartInfo(powerShell, "-NoProfile -NonInteractive -EncodedCommand " + encoded) { UseShellExecute = false, CreateNoWindow = true };
                status("正在验证 Microsoft 数字签名…");
                var checkCode = await Task.Run(delegate
                {
                    using (var process = Process.Start(check))
                    {
                        // After 120000 ms (two minutes) the check process is killed and the
                        // TimeoutException goes to the catch block.
                        if (!process.WaitForExit(120000)) { process.Kill(); throw new TimeoutException("签名验证超时"); }
                        return process.ExitCode;
                    }
                });
                if (checkCode != 0) throw new InvalidOperationException("组件数字签名验证失败，已阻止运行。请使用官方下载页面。");
                status("正在安装浏览器组件，请等待安装完成…");
                var start = new ProcessStartInfo(path, "/silent /install") { UseShellExecute = false, CreateNoWindow = true };
                var code = await Task.Run(delegate
                {
                    using (var process = Process.Start(start)) { process.WaitForExit(); return process.ExitCode; }
                });
                // Runs 20 polls 500 ms apart, about ten seconds in all, because the runtime may
                // not be detectable as soon as the installer exits.
                for (int i = 0; i < 20; i++)
                {
                    if (!String.IsNullOrEmpty(DetectedVersion()))
                    { status("浏览器组件已就绪，请重试打开页面。"); return true; }
                    await Task.Delay(500);
                }
                // An installer exit code of 3010 adds a restart hint; any other code asks the user
                // to check the system, network and permissions.
                throw new InvalidOperationException("安装后仍未检测到运行库，安装代码 " + code + (code == 3010 ? "，请重启 Windows 后重试。" : "。请核对系统版本、网络及安装权限。"));
            }
            catch (Exception ex)
            {
                status("浏览器组件安装未完成：" + ex.Message);
                if (MessageBox.Show(owner, ex.Message + "\n是否打开 Microsoft 官方下载页面？", "浏览器组件", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                { try { Process.Start(new ProcessStartInfo(HelpUrl) { UseShellExecute = true }); } catch { status("请手动访问官方下载：" + HelpUrl); } }
                return false;
            }
            finally { installing = false; try { Directory.Delete(directory, true); } catch {} }
        }

        /// <summary>
        /// X8 prints the HResult as eight hex digits, so -2147024894 is shown as 0x80070002.
        /// </summary>
        public static string Failure(Exception ex)
        {
            return "浏览器初始化失败（0x" + ex.HResult.ToString("X8") + "）：" + ex.Message + "；可点安装/修复组件后重试。";
        }
    }
}
