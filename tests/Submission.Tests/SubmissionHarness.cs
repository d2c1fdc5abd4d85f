using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using PanAssistantDesktop;
using Room.Tests;
using Upstream.Tests;
using Xunit;

namespace Submission.Tests
{
    [CollectionDefinition("submission", DisableParallelization = true)]
    public sealed class SubmissionCollection : ICollectionFixture<RoomBackendProcess>, ICollectionFixture<StandIns> { }

    /// <summary>
    /// A main window on a fresh data folder with a room client built on the room stand-in's
    /// loopback address (behind the heartbeat gate) and member pages logged in to the platform
    /// stand-ins through the form's own login calls.
    /// </summary>
    public abstract class SubmissionHarness : IDisposable
    {
        protected readonly RoomBackendProcess Backend;
        protected readonly StandIns Platforms;
        /// <summary>
        /// Each test instance gets a new folder, so ledgers and failure files never carry over
        /// between tests.
        /// </summary>
        protected readonly string DataDirectory = Path.Combine(Path.GetTempPath(), "submission-" + Guid.NewGuid().ToString("N"));
        protected readonly MainForm Form;
        protected readonly string Room;
        protected readonly RoomBridgeClient Client;
        protected readonly string Account = "acct" + Guid.NewGuid().ToString("N").Substring(0, 8);

        protected SubmissionHarness(RoomBackendProcess backend, StandIns platforms)
        {
            Backend = backend;
            Platforms = platforms;
            // This is set before MainForm is created, so the form's files land in DataDirectory.
            Environment.SetEnvironmentVariable("PAN_ASSISTANT_DATA_DIR", DataDirectory);
            // With a Windows Forms synchronization context, continuations in form code post back
            // to this thread, where Pump runs them.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Form = new MainForm();
            Dictionary<string, object> created = backend.CreateRoom();
            Room = (string)created["room_id"];
            Client = new RoomBridgeClient(new RoomConnection { Address = backend.ApiAddress, Room = Room, Key = (string)created["room_key"] });
            // The private roomBridge field is swapped for a client on this test's room, so the
            // form reports to the backend the test reads.
            typeof(MainForm).GetField("roomBridge", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Form, Client);
            foreach (string baseUrl in new[] { platforms.Base138[0], platforms.Base166[0] })
                platforms.Admin(baseUrl, "/__admin/accounts?spec=" + Account + ":pw:1000");
        }

        public void Dispose()
        {
            Form.Dispose();
            // A folder that cannot be deleted is left behind rather than failing the test.
            try { Directory.Delete(DataDirectory, true); } catch (IOException) { }
        }

        internal static object Call(object target, string name, params object[] arguments)
        {
            // A Type target selects static members of that type; otherwise the object's runtime
            // type is searched.
            Type type = target as Type ?? target.GetType();
            // The first method matching the name and the argument count, whose parameters accept
            // each argument, is taken. A null argument matches any parameter.
            MethodInfo method = type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .First(candidate => candidate.Name == name && candidate.GetParameters().Length == arguments.Length && candidate.GetParameters().Select((p, i) => arguments[i] == null || p.ParameterType.IsInstanceOfType(arguments[i])).All(ok => ok));
            try { return method.Invoke(target is Type ? null : target, arguments); }
            catch (TargetInvocationException exception) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception.InnerException).Throw(); throw; }
        }

        internal static T Get<T>(object target, string name)
        {
            // Only non-public instance fields are looked up, on the object's runtime type.
            return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        internal static void Set(object target, string name, object value)
        {
            target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
        }

        protected static void Pump(Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Runs pending Windows messages every 5 ms until done returns true or 30 seconds pass.
            // It returns quietly on timeout, so callers assert afterwards.
            while (!done() && watch.Elapsed < TimeSpan.FromSeconds(30)) { Application.DoEvents(); Thread.Sleep(5); }
        }

        protected static T Await<T>(object task)
        {
            // The object must be a Task. GetResult rethrows its failure, and Result is then looked
            // up on the runtime type; if there is none, default(T) is returned.
            Task typed = (Task)task;
            Pump(() => typed.IsCompleted);
            typed.GetAwaiter().GetResult();
            PropertyInfo result = typed.GetType().GetProperty("Result");
            return result == null ? default(T) : (T)result.GetValue(typed);
        }

        /// <summary>The open draw of the stand-ins: one every five minutes of Beijing time.</summary>
        protected static string CurrentIssue()
        {
            // Close to the next draw the order would reach a closed market: wait for that draw.
            double left = 300 - DateTime.UtcNow.TimeOfDay.TotalSeconds % 300;
            // With 5 seconds left before the next five-minute mark, this sleeps 5.5 seconds into
            // the next draw.
            if (left < 10) Thread.Sleep(TimeSpan.FromSeconds(left + 0.5));
            DateTime beijing = DateTime.UtcNow.AddHours(8);
            // The issue is the Beijing date plus the 1-based five-minute slot of the day, in three
            // digits: at 09:07 the minute is 547, 547 / 5 = 109, so the issue ends in 110.
            return beijing.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ((int)(beijing.TimeOfDay.TotalMinutes / 5) + 1).ToString("D3", CultureInfo.InvariantCulture);
        }

        /// <summary>Opens the line's member page; its timers are stopped so only the test drives it.</summary>
        protected object OpenLine(string routeLine)
        {
            Call(Form, "OpenMemberTab", routeLine);
            // The route map holds a delegate per line whose Target is the page object, which is
            // how the page is reached.
            object page = ((Delegate)Get<IDictionary>(Form, "assistantRoutes")[routeLine]).Target;
            // Stopping these four timers keeps periodic refreshes and odds preparation from
            // changing state mid-test.
            foreach (string timer in new[] { "monitorTimer", "oddsPreparationTimer", "accountRefreshTimer", "authWatchdogTimer" })
                Get<System.Windows.Forms.Timer>(page, timer).Stop();
            return page;
        }

        /// <summary>
        /// Logs the page in the way the login will: the form's bootstrap, captcha and login calls,
        /// the captcha read through the stand-in's admin endpoint; then the page's logged-in state
        /// is set and its account refreshed.
        /// </summary>
        protected CookieContainer LogIn(object page, string server)
        {
            // The line name selects the platform label that the form's login calls take.
            bool is138 = Get<string>(page, "routeLine").StartsWith("desk_138", StringComparison.Ordinal);
            string platform = is138 ? "SGWIN信用" : "166平台";
            var cookies = new CookieContainer();
            string baseUrl = (string)Call(Form, "InitializeUpstreamLoginSession", server, cookies);
            Call(Form, "DownloadUpstreamCaptcha", platform, baseUrl, cookies);
            string code = Http(baseUrl + "/__admin/captcha", cookies);
            object login = Call(Form, "LoginUpstream", platform, baseUrl, Account, "pw", code, "", cookies);
            // Success and Message are read by reflection, and Message becomes the failure text.
            Assert.True((bool)login.GetType().GetProperty("Success").GetValue(login), (string)login.GetType().GetProperty("Message").GetValue(login));
            Set(page, "accountLoggedIn", true);
            Set(page, "loginBaseUrl", baseUrl);
            Set(page, "loginCookies", cookies);
            Set(page, "sessionUsername", Account);
            // refreshAccountStatus is a private delegate field; invoking it with true and pumping
            // until it completes fills the page's lottery catalog.
            Await<object>(Get<Func<bool, Task>>(page, "refreshAccountStatus")(true));
            // An empty catalog fails the test, with the form's log as the message.
            Assert.True(Get<Dictionary<string, string>>(page, "lotteryCatalog").Count > 0, Get<TextBox>(Form, "logBox").Text);
            return cookies;
        }

        protected static string Http(string url, CookieContainer cookies)
        {
            // A plain GET that shares the given cookies; an error status throws WebException.
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.CookieContainer = cookies;
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) return reader.ReadToEnd();
        }

        /// <summary>Queues the orders in the room stand-in and takes them through the room client.</summary>
        protected List<RoomOrder> Receive(params Dictionary<string, object>[] orders)
        {
            Backend.AddOrders(Room, orders);
            // Each distinct game gets an enabled rule for stakes from 1 to 100000, so every queued
            // order should validate.
            var rules = orders.Select(order => (string)order["game"]).Distinct().Select(game => new RoomRule { Game = game, Enabled = true, Minimum = 1m, Maximum = 100000m }).ToList();
            List<RoomReceipt> receipts = Client.ProcessBatch(rules);
            foreach (RoomReceipt receipt in receipts)
                Call(Form, "UpsertAssistantRouteOrder", receipt.Order, receipt, DateTime.UtcNow.AddHours(8).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            Assert.All(receipts, receipt => Assert.Equal("validated", receipt.Outcome));
            return receipts.Select(receipt => receipt.Order).ToList();
        }

        protected static Dictionary<string, object> Order(string routeLine, string game, string content, decimal amount, string issue = null)
        {
            // The issue defaults to the currently open draw from CurrentIssue.
            return new Dictionary<string, object> { { "game", game }, { "issue", issue ?? CurrentIssue() }, { "content", content }, { "amount", amount }, { "route_line", routeLine }, { "account", "member1" } };
        }

        protected IDictionary<string, UpstreamSubmissionResult> Submit(IList<RoomOrder> orders)
        {
            // null goes in as the second argument, and the task's result maps each order id to its
            // submission result.
            return Await<IDictionary<string, UpstreamSubmissionResult>>(Call(Form, "SubmitValidatedRoomOrders", orders, null));
        }

        protected List<Dictionary<string, object>> RoomList(string name)
        {
            // Backend.State returns the room's lists; each item is a JSON object held as a
            // dictionary.
            return ((IEnumerable)Backend.State(Room)[name]).Cast<Dictionary<string, object>>().ToList();
        }

        protected List<Dictionary<string, object>> LedgerLines(string file)
        {
            var json = new JavaScriptSerializer();
            // Blank lines are skipped, and every other line is parsed as one JSON object.
            return File.ReadAllLines(Path.Combine(DataDirectory, file)).Where(line => line.Length > 0).Select(line => json.Deserialize<Dictionary<string, object>>(line)).ToList();
        }

        protected decimal Balance138(CookieContainer cookies)
        {
            var accounts = (object[])new JavaScriptSerializer().DeserializeObject(Http(Platforms.Base138[0] + "/member/accounts", cookies));
            // Only the first account's balance is read, parsed with the invariant culture.
            return Convert.ToDecimal(((Dictionary<string, object>)accounts[0])["balance"], CultureInfo.InvariantCulture);
        }

        protected List<AssistantFailureEntry> DailyFailures()
        {
            return MainForm.ReadDailyFailures(DataDirectory, DateTime.UtcNow.AddHours(1).Date, "").Entries;
        }
    }
}
