using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PanAssistantDesktop;
using Upstream.Tests;
using Xunit;

namespace Login.Tests
{
    [CollectionDefinition("login")]
    public sealed class LoginCollection : ICollectionFixture<StandIns> { }

    /// <summary>
    /// A line's member page logging in to the stand-in platforms with the captcha read by the OCR
    /// worker (copied beside the tests as beside the desktop), on a fresh data folder.
    /// </summary>
    [Collection("login")]
    public sealed class LoginTests : IDisposable
    {
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
        private readonly StandIns standIns;
        private readonly string dataDirectory = Path.Combine(Path.GetTempPath(), "pan-login-" + Guid.NewGuid().ToString("N"));
        private readonly MainForm form;

        public LoginTests(StandIns standIns)
        {
            this.standIns = standIns;
            Environment.SetEnvironmentVariable("PAN_ASSISTANT_DATA_DIR", dataDirectory);
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            form = new MainForm();
            // With its handle the window runs the page's BeginInvoke calls, as when it is shown.
            IntPtr handle = form.Handle;
        }

        public void Dispose()
        {
            form.Dispose();
            try { Directory.Delete(dataDirectory, true); } catch (IOException) { }
        }

        private static object Get(object target, string name)
        {
            Type type = target.GetType();
            FieldInfo field = type.GetField(name, Any);
            return field != null ? field.GetValue(target) : type.GetProperty(name, Any).GetValue(target);
        }

        private static object Call(object target, string name, params object[] arguments)
        {
            return target.GetType().GetMethods(Any).First(m => m.Name == name && m.GetParameters().Length == arguments.Length).Invoke(target, arguments);
        }

        private static void Pump(Func<bool> done, int seconds = 60)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done() && watch.Elapsed < TimeSpan.FromSeconds(seconds)) { Application.DoEvents(); Thread.Sleep(5); }
        }

        private static void Await(Task task) { Pump(() => task.IsCompleted); task.GetAwaiter().GetResult(); }

        /// <summary>Opens the line's page with the given addresses and the stand-in's account; returns the page's scope.</summary>
        private object OpenPage(string routeLine, params string[] servers) { return OpenPage(form, routeLine, servers); }

        private static object OpenPage(MainForm window, string routeLine, params string[] servers)
        {
            Call(window, "OpenMemberTab", routeLine);
            object scope = ((Delegate)((IDictionary)Get(window, "assistantRoutes"))[routeLine]).Target;
            Call(window, "ReplaceServerUrls", routeLine, Get(scope, "serverGrid"), string.Join("\n", servers), true);
            ((TextBox)Get(scope, "user")).Text = "alpha";
            ((TextBox)Get(scope, "password")).Text = "secret";
            return scope;
        }

        private static void ClickLogin(object scope)
        {
            typeof(Control).GetMethod("OnClick", Any).Invoke(Get(scope, "loginButton"), new object[] { EventArgs.Empty });
            Pump(() => !(bool)Get(scope, "loginInProgress"));
        }

        private static bool LoggedIn(object scope) { return (bool)Get(scope, "accountLoggedIn"); }

        private static string Status(object scope) { return ((Label)Get(scope, "accountStatus")).Text; }

        private string ConnectionLog(string routeLine)
        {
            string path = Path.Combine(dataDirectory, "member-diagnostics-" + routeLine + ".log");
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        /// <summary>The events of the line that the connection logs window shows for today.</summary>
        private List<string> ConnectionEvents(string routeLine)
        {
            object logs = MainForm.ReadConnectionLogs(dataDirectory, DateTime.Today);
            return ((IEnumerable)Get(logs, "Entries")).Cast<object>().Where(entry => (string)Get(entry, "Route") == routeLine).Select(entry => (string)Get(entry, "Event")).ToList();
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>One more 138 stand-in of its own, sharing no session with the fixture's.</summary>
        private static Process StartLone138(int port)
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs", "Upstream138"))) root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            string dll = Directory.GetFiles(Path.Combine(root, "stubs", "Upstream138", "bin"), "Upstream138.dll", SearchOption.AllDirectories).OrderByDescending(File.GetLastWriteTimeUtc).First();
            Process process = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" " + port + " --account alpha:secret:1000") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            for (int attempt = 0; ; attempt++)
            {
                try { using (new TcpClient("127.0.0.1", port)) return process; }
                catch (SocketException) when (attempt < 100) { Thread.Sleep(200); }
            }
        }

        private static int Port(string baseUrl) { return new Uri(baseUrl).Port; }

        /// <summary>Runs one health pass of the page's monitor, as its timer does; the timer itself is stopped so only these passes count.</summary>
        private static void MonitorPass(object scope)
        {
            ((System.Windows.Forms.Timer)Get(scope, "monitorTimer")).Stop();
            Pump(() => !(bool)Get(scope, "monitoring"));
            Call(scope, "MonitorRoute");
            Pump(() => !(bool)Get(scope, "monitoring") && !(bool)Get(scope, "loginInProgress"));
        }

        [Theory]
        [InlineData("desk_138", true)]
        [InlineData("desk_166", false)]
        public void PageLogsInReadingTheStandInsCaptcha(string routeLine, bool is138)
        {
            string server = is138 ? standIns.Base138[0] : standIns.Base166[0];
            object scope = OpenPage(routeLine, server);

            ClickLogin(scope);

            Assert.True(LoggedIn(scope), Status(scope) + " | " + ConnectionLog(routeLine));
            Assert.Equal("alpha", ((Label)Get(scope, "accountUserValue")).Text);
            Assert.Equal("登出", ((Button)Get(scope, "loginButton")).Text);
            Assert.Equal(server, (string)Get(scope, "loginBaseUrl"));
            Assert.True((bool)Call(form, "IsAssistantRouteConnected", routeLine), ConnectionLog(routeLine));
            Assert.Contains("[login-success] mode=manual", ConnectionLog(routeLine));
            Assert.Contains("login-start", ConnectionEvents(routeLine));

            typeof(Control).GetMethod("OnClick", Any).Invoke(Get(scope, "loginButton"), new object[] { EventArgs.Empty });
            Assert.False(LoggedIn(scope));
            Assert.Contains("[manual-logout]", ConnectionLog(routeLine));
        }

        [Fact]
        public void CaptchaOfTheSelectedServerIsReadByTheWorkerAndUsedByTheLogin()
        {
            string server = standIns.Base138[0];
            object scope = OpenPage("desk_138", server);

            Task<bool> load = ((Func<bool, Task<bool>>)Get(scope, "loadLoginCaptcha"))(true);
            Await(load);
            Assert.True(load.Result, Status(scope));
            string session = ((CookieContainer)Get(scope, "captchaCookies")).GetCookies(new Uri(server))["ssid1"].Value;
            using (var web = new WebClient()) Assert.Equal(web.DownloadString(server + "/__admin/captcha?session=" + session), (string)Get(scope, "loginCaptchaCode"));

            ClickLogin(scope);
            Assert.True(LoggedIn(scope), Status(scope));
            Assert.Contains("attempts=1", ConnectionLog("desk_138"));
        }

        [Fact]
        public void PageLogsInAgainByItselfAfterTheSessionIsDropped()
        {
            object scope = OpenPage("desk_138", standIns.Base138[0]);
            ((CheckBox)Get(scope, "autoLogin")).Checked = true;
            ClickLogin(scope);
            Assert.True(LoggedIn(scope), Status(scope));
            object lease = Get(scope, "accountLease");

            standIns.Admin(standIns.Base138[0], "/__admin/sessions/drop?account=alpha");
            // The page's own timers: three account checks 5 s apart miss, then it logs in again.
            Pump(() => (int)Get(lease, "Generation") == 2 && !(bool)Get(scope, "loginInProgress"), 40);

            Assert.True(LoggedIn(scope), Status(scope) + " | " + ConnectionLog("desk_138"));
            Assert.Equal(2, (int)Get(lease, "Generation"));
            Assert.Contains("[auth-outage-confirmed]", File.ReadAllText(Path.Combine(dataDirectory, "member-outages-desk_138.log")));
            Assert.True(ConnectionLog("desk_138").Contains("[login-success] mode=auto"), ConnectionLog("desk_138"));
        }

        [Fact]
        public void AutoLoginLogsInOnTheMonitorsFirstPassAfterItsTime()
        {
            object scope = OpenPage("desk_166", standIns.Base166[0]);
            ((CheckBox)Get(scope, "autoLogin")).Checked = true;
            ((DateTimePicker)Get(scope, "autoLoginTime")).Value = DateTime.Today;

            MonitorPass(scope);

            Assert.True(LoggedIn(scope), Status(scope));
            Assert.Equal(DateTime.Today, (DateTime)Get(scope, "scheduledLoginDay"));
            Assert.Contains("[login-success] mode=auto", ConnectionLog("desk_166"));
        }

        [Fact]
        public void SecondWindowCannotLogInAnAccountTheFirstHolds()
        {
            object scope = OpenPage("desk_138", standIns.Base138[0]);
            ClickLogin(scope);
            Assert.True(LoggedIn(scope), Status(scope));

            using (var other = new MainForm())
            {
                object second = OpenPage(other, "desk_138", standIns.Base138[1]);
                ClickLogin(second);

                Assert.False(LoggedIn(second));
                Assert.Equal("账号 alpha 已在本机另一助手窗口登录", Status(second));
                Assert.Contains("reason=account-owned-by-another-window", ConnectionLog("desk_138"));
            }
        }

        [Fact]
        public void Page166LogsInAgainAfterItsWatchdogConfirmsTheLoss()
        {
            object scope = OpenPage("desk_166", standIns.Base166[0]);
            ((CheckBox)Get(scope, "autoLogin")).Checked = true;
            ClickLogin(scope);
            Assert.True(LoggedIn(scope), Status(scope));

            standIns.Admin(standIns.Base166[0], "/__admin/sessions/drop?account=alpha");
            Pump(() => !(bool)Get(scope, "authWatchdogInProgress") && !(bool)Get(scope, "accountRefreshInProgress"));
            Call(scope, "PollSessionWatchdog");
            Pump(() => (int)Get(Get(scope, "accountLease"), "Generation") == 2 && !(bool)Get(scope, "loginInProgress"));

            Assert.True(LoggedIn(scope), Status(scope) + " | " + ConnectionLog("desk_166"));
            Assert.Contains("reason=166-login-page-confirmed-by-watchdog", File.ReadAllText(Path.Combine(dataDirectory, "member-outages-desk_166.log")));
            Assert.Contains("[login-success] mode=auto", ConnectionLog("desk_166"));
        }

        [Fact]
        public void ReconnectPolicySuspendsAfterThreeLossesWithinTenMinutes()
        {
            var policy = new UpstreamReconnectPolicy();
            DateTime start = new DateTime(2026, 12, 15, 0, 0, 0, DateTimeKind.Utc);
            policy.SessionLost(start);
            policy.SessionLost(start.AddMinutes(11));
            policy.SessionLost(start.AddMinutes(12));
            Assert.False(policy.Suspended);

            policy.SessionLost(start.AddMinutes(13));
            Assert.True(policy.Suspended);
        }

        [Fact]
        public void WrongPasswordShowsThePlatformsMessage()
        {
            object scope = OpenPage("desk_166", standIns.Base166[0]);
            ((TextBox)Get(scope, "password")).Text = "wrong";

            ClickLogin(scope);

            Assert.False(LoggedIn(scope));
            Assert.Equal("账号或密码错误", Status(scope));
            Assert.Contains("[login-rejected]", ConnectionLog("desk_166"));
            Assert.Equal("登录", ((Button)Get(scope, "loginButton")).Text);
        }

        [Fact]
        public void MfaAccountAsksForItsCodeAndLogsInWithIt()
        {
            string server = standIns.Base166[0];
            standIns.Admin(server, "/__admin/accounts?spec=mfa1:pw1:100:SEED");
            object scope = OpenPage("desk_166", server);
            ((TextBox)Get(scope, "user")).Text = "mfa1";
            ((TextBox)Get(scope, "password")).Text = "pw1";

            ClickLogin(scope);
            Assert.False(LoggedIn(scope));
            Assert.Equal("请输入MFA动态验证码", Status(scope));

            // The stand-in's time-based code: HMAC-SHA1 of the 30-second step under the secret.
            long step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
            using (var hmac = new HMACSHA1(Encoding.UTF8.GetBytes("SEED")))
                ((TextBox)Get(scope, "mfaCode")).Text = (BitConverter.ToUInt32(hmac.ComputeHash(BitConverter.GetBytes(step)), 0) % 1000000).ToString("D6");
            ClickLogin(scope);
            Assert.True(LoggedIn(scope), Status(scope));
        }

        [Fact]
        public void StoppedWorkerShowsTheComponentFailure()
        {
            object scope = OpenPage("desk_138", standIns.Base138[0]);
            var client = ((Lazy<RobotTool.Ocr.Contracts.IRemoteTextRecognizer>)typeof(MainForm).GetField("captchaRecognizer", Any).GetValue(null)).Value;
            client.Recognize(new byte[0], 0, true);
            Process worker = (Process)Get(client, "worker");
            worker.Kill();
            worker.WaitForExit(5000);

            ClickLogin(scope);

            Assert.False(LoggedIn(scope));
            Assert.StartsWith("验证码识别组件异常", Status(scope));
            Assert.Contains("captcha-component-failed", ConnectionEvents("desk_138"));
        }

        [Fact]
        public void HealthMonitorShowsLatencyAndReviewsAFailureBeforeSwitching()
        {
            string first = standIns.Base138[0], second = standIns.Base138[1];
            object scope = OpenPage("desk_138", first, second);
            ClickLogin(scope);
            DataGridView grid = (DataGridView)Get(scope, "serverGrid");

            MonitorPass(scope);
            Assert.EndsWith("ms", Convert.ToString(grid.Rows[0].Cells[1].Value));
            Assert.Equal("在线", Convert.ToString(grid.Rows[0].Cells[2].Value));

            standIns.Admin(second, "/__admin/ports/close?port=" + Port(first));
            try
            {
                MonitorPass(scope);
                Assert.Equal("复核中", Convert.ToString(grid.Rows[0].Cells[2].Value));
                Assert.Equal(first, (string)Get(scope, "loginBaseUrl"));
                Assert.Contains("[health-failed]", ConnectionLog("desk_138"));
            }
            finally { standIns.Admin(second, "/__admin/ports/open?port=" + Port(first)); }
        }

        [Fact]
        public void FailoverMovesToTheOtherPortKeepingTheSession()
        {
            string first = standIns.Base138[0], second = standIns.Base138[1];
            object scope = OpenPage("desk_138", first, second);
            ClickLogin(scope);
            Assert.True(LoggedIn(scope), Status(scope));

            standIns.Admin(second, "/__admin/ports/close?port=" + Port(first));
            try
            {
                for (int pass = 0; pass < 3 && (string)Get(scope, "loginBaseUrl") == first; pass++) MonitorPass(scope);
            }
            finally { standIns.Admin(second, "/__admin/ports/open?port=" + Port(first)); }

            Assert.True(LoggedIn(scope), Status(scope));
            Assert.Equal(second, (string)Get(scope, "loginBaseUrl"));
            Assert.Equal(1, (int)Get(Get(scope, "accountLease"), "Generation"));
            Assert.Equal(2, (int)Get(Get(scope, "accountLease"), "AuthorizationGeneration"));
            Assert.True("线路已切换 · 登录会话继续有效" == Status(scope), Status(scope) + " | " + ConnectionLog("desk_138"));
            string log = ConnectionLog("desk_138");
            Assert.Contains("; success=True", log.Substring(log.IndexOf("[session-reuse]", StringComparison.Ordinal)));
            List<string> events = ConnectionEvents("desk_138");
            foreach (string name in new[] { "health-failed", "route-outage-start", "route-switch-start", "failover-selected", "session-reuse", "route-switch-complete" })
                Assert.Contains(name, events);
        }

        [Fact]
        public void FailoverToAnAddressWithoutTheSessionLogsInAgain()
        {
            int port = FreePort();
            string first = standIns.Base138[0], lone = "http://127.0.0.1:" + port;
            using (Process other = StartLone138(port))
            {
                try
                {
                    object scope = OpenPage("desk_138", first, lone);
                    ClickLogin(scope);
                    Assert.True(LoggedIn(scope), Status(scope));

                    standIns.Admin(standIns.Base138[1], "/__admin/ports/close?port=" + Port(first));
                    try
                    {
                        for (int pass = 0; pass < 3 && (string)Get(scope, "loginBaseUrl") != lone; pass++) MonitorPass(scope);
                    }
                    finally { standIns.Admin(standIns.Base138[1], "/__admin/ports/open?port=" + Port(first)); }

                    Assert.True(LoggedIn(scope), Status(scope) + " | " + ConnectionLog("desk_138"));
                    Assert.Equal(lone, (string)Get(scope, "loginBaseUrl"));
                    Assert.Equal(2, (int)Get(Get(scope, "accountLease"), "Generation"));
                    Assert.Contains("sessionReuse=False", File.ReadAllText(Path.Combine(dataDirectory, "member-outages-desk_138.log")));
                    Assert.Contains("[login-success] mode=auto", ConnectionLog("desk_138"));
                }
                finally { other.Kill(); other.WaitForExit(5000); }
            }
        }

        [Fact]
        public void ManualSwitchToADeadAddressKeepsTheRoute()
        {
            string first = standIns.Base138[0], dead = "http://127.0.0.1:" + FreePort();
            object scope = OpenPage("desk_138", first, dead);
            ClickLogin(scope);
            Assert.True(LoggedIn(scope), Status(scope));

            Await(((Func<int, Task>)Get(scope, "switchServerAddress"))(1));

            Assert.True(LoggedIn(scope));
            Assert.Equal(first, (string)Get(scope, "loginBaseUrl"));
            Assert.StartsWith("未切换", Status(scope));
            Assert.Contains("[manual-route-switch-failed]", ConnectionLog("desk_138"));
        }
    }
}
