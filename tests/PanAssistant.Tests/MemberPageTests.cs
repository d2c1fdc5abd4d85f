/*
 * Tests a line's member page, opening it as a line button would through MainForm.OpenMemberTab,
 * each test on a new data folder. The page keeps its state on the object that MainForm's route
 * delegate for the line is bound to, so OpenPage returns that delegate's Target and Get reads its
 * non-public fields by name. The tests cover pasting, editing and deleting server addresses and
 * their cache file, and keyboard edits in the visible table while monitor-style writes land on
 * other rows. They also cover a refused delete, a speed test against a local HttpListener, saved
 * member profiles, and diagnostics plus route removal when the page's tab is disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PanAssistantDesktop;
using Xunit;

namespace PanAssistant.Tests
{
    /// <summary>A line's member page, opened as a line button opens it, on a fresh data folder.</summary>
    [Collection("main window")]
    public sealed class MemberPageTests : IDisposable
    {
        private readonly string dataDirectory = Path.Combine(Path.GetTempPath(), "pan-member-" + Guid.NewGuid().ToString("N"));

        public MemberPageTests()
        {
            Environment.SetEnvironmentVariable("PAN_ASSISTANT_DATA_DIR", dataDirectory);
            Directory.CreateDirectory(dataDirectory);
        }

        public void Dispose()
        {
            try { Directory.Delete(dataDirectory, true); } catch (IOException) { }
        }

        /// <summary>Opens the line's page and returns its scope (the target of its route entry).</summary>
        private static object OpenPage(MainForm form, string routeLine)
        {
            // Opening the tab registers the line in assistantRoutes. Before that, the non-generic
            // indexer gives null, and reading Target would throw NullReferenceException.
            MainWindowTests.Call(form, "OpenMemberTab", routeLine);
            var routes = MainWindowTests.Field<System.Collections.IDictionary>(form, "assistantRoutes");
            // The delegate's Target holds the page's grids, editors, timers and handler delegates,
            // which the tests read and call by field name.
            return ((Delegate)routes[routeLine]).Target;
        }

        private static T Get<T>(object scope, string name)
        {
            return (T)scope.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(scope);
        }

        private static List<string> Addresses(object scope)
        {
            // The first column of serverGrid holds each address; an empty cell reads as an empty
            // string.
            return Get<DataGridView>(scope, "serverGrid").Rows.Cast<DataGridViewRow>().Select(row => Convert.ToString(row.Cells[0].Value)).ToList();
        }

        /// <summary>The visible address table the page shows the server grid in.</summary>
        private static DataGridView Table(object scope)
        {
            // Single finds the grid named referenceServerTable inside the servers group, and fails
            // unless there is exactly one.
            return MainWindowTests.All(Get<GroupBox>(scope, "servers")).OfType<DataGridView>().Single(grid => grid.Name == "referenceServerTable");
        }

        private static void Commit(object scope, int slot, string text)
        {
            // Puts the text into one slot's editor and then runs the page's own commit handler for
            // that slot, as a user's edit would; the bool it returns is not used here.
            Get<List<TextBox>>(scope, "serverAddressEditors")[slot].Text = text;
            Get<Func<int, bool>>(scope, "commitServerAddress")(slot);
        }

        private static void Await(Task task)
        {
            var watch = Stopwatch.StartNew();
            // Pumps messages while waiting so work posted back to the UI thread can run. GetResult
            // then rethrows the task's exception, unwrapped, if it failed.
            while (!task.IsCompleted && watch.Elapsed < TimeSpan.FromSeconds(30)) { Application.DoEvents(); Thread.Sleep(5); }
            task.GetAwaiter().GetResult();
        }

        [Fact]
        public void PastedAddressesShowInTheTableAndSurviveARestart()
        {
            using (var form = new MainForm())
            {
                object scope = OpenPage(form, "desk_138");
                Commit(scope, 0, "http://127.0.0.1:7001\n127.0.0.2:7002 备用\nnot-an-address");
                Assert.Equal(new[] { "http://127.0.0.1:7001", "https://127.0.0.2:7002" }, Addresses(scope));
                var table = Table(scope);
                Assert.Equal("http://127.0.0.1:7001", Convert.ToString(table.Rows[0].Cells[0].Value));
            }
            // A new form on the same data folder reads both addresses back, so the commit also
            // wrote them to disk.
            using (var form = new MainForm())
                Assert.Equal(new[] { "http://127.0.0.1:7001", "https://127.0.0.2:7002" }, Addresses(OpenPage(form, "desk_138")));
        }

        [Fact]
        public void AnEditedSlotReplacesItsAddressAndADeletedOneLeavesTheCache()
        {
            using (var form = new MainForm())
            {
                object scope = OpenPage(form, "desk_166");
                // Two addresses pasted into slot 0 fill two rows. Committing slot 1 then replaces
                // the second one with 7003, so the list stays at two entries.
                Commit(scope, 0, "http://127.0.0.1:7001 http://127.0.0.1:7002");
                Commit(scope, 1, "http://127.0.0.1:7003");
                Assert.Equal(new[] { "http://127.0.0.1:7001", "http://127.0.0.1:7003" }, Addresses(scope));
                // Clearing slot 0 removes 7001. The cache file, read after the form is gone, then
                // holds only 7003.
                Get<Action<int>>(scope, "clearServerAddress")(0);
                Assert.Equal(new[] { "http://127.0.0.1:7003" }, Addresses(scope));
            }
            // The cache is servers-<line>.txt in the data folder, with one address per line.
            Assert.Equal(new[] { "http://127.0.0.1:7003" }, File.ReadAllLines(Path.Combine(dataDirectory, "servers-desk_166.txt")));
        }

        /// <summary>The page shown in its window, its timers stopped so only the test drives it.</summary>
        private static object ShowPage(MainForm form, string routeLine)
        {
            // Shown so the table can take focus and open editors. The four page timers are then
            // stopped so that none of their ticks run during the test.
            form.Show();
            object scope = OpenPage(form, routeLine);
            foreach (string timer in new[] { "monitorTimer", "oddsPreparationTimer", "accountRefreshTimer", "authWatchdogTimer" })
                Get<System.Windows.Forms.Timer>(scope, timer).Stop();
            return scope;
        }

        [Fact]
        public void AnAddressTypedIntoTheBlankRowIsSavedWhileTheMonitorWritesItsCells()
        {
            string cache = Path.Combine(dataDirectory, "servers-desk_138.txt");
            using (var form = new MainForm())
            {
                object scope = ShowPage(form, "desk_138");
                // Three addresses fill rows 0 to 2 of serverGrid, which the visible table mirrors.
                Commit(scope, 0, "http://127.0.0.1:7001 http://127.0.0.1:7003 http://127.0.0.1:7004");
                var table = Table(scope);
                // The route monitor's passes write the response and state of the row in use. Down
                // chooses the row below it, which such a write leaves current, so F2 edits it once
                // its captcha has loaded (an edit is refused meanwhile).
                DataGridViewRow monitored = Get<DataGridView>(scope, "serverGrid").Rows[0];
                // ProcessDataGridViewKey is protected on DataGridView, hence the reflective call;
                // Down moves the current row from 0 to 1.
                MainWindowTests.Call(table, "ProcessDataGridViewKey", new KeyEventArgs(Keys.Down));
                // A monitor-style write to row 0 while row 1 is current.
                monitored.Cells[1].Value = "10ms";
                var watch = Stopwatch.StartNew();
                // Waits up to 10 seconds for captchaLoading to clear, because an edit started
                // while it is set is refused.
                while (Get<bool>(scope, "captchaLoading") && watch.Elapsed < TimeSpan.FromSeconds(10)) { Application.DoEvents(); Thread.Sleep(5); }
                MainWindowTests.Call(table, "ProcessDataGridViewKey", new KeyEventArgs(Keys.F2));
                // Replaces row 1's address, 7003, in the open editor; Enter commits it.
                table.EditingControl.Text = "http://127.0.0.1:7000";
                MainWindowTests.Call(table, "ProcessDataGridViewKey", new KeyEventArgs(Keys.Enter));
                watch.Restart();
                // The commit is applied asynchronously, so this waits for serverGrid's second
                // address to change. The cache then has 7000 in place of 7003, with the other two
                // addresses where they were.
                while (Addresses(scope)[1] != "http://127.0.0.1:7000" && watch.Elapsed < TimeSpan.FromSeconds(10)) { Application.DoEvents(); Thread.Sleep(5); }
                Assert.Equal(new[] { "http://127.0.0.1:7001", "http://127.0.0.1:7000", "http://127.0.0.1:7004" }, File.ReadAllLines(cache));
                // Writes before and during the edit of the blank row leave it to the edit.
                table.CurrentCell = table.Rows[table.NewRowIndex].Cells[0];
                monitored.Cells[1].Value = "15ms";
                // BeginEdit(true) opens the editor with its text selected.
                table.BeginEdit(true);
                table.EditingControl.Text = "http://127.0.0.1:7002";
                monitored.Cells[1].Value = "12ms"; monitored.Cells[2].Value = "在线";
                // Ending the edit adds the typed address as a fourth entry, after the existing
                // three.
                table.EndEdit();
                watch.Restart();
                while (Addresses(scope).Count < 4 && watch.Elapsed < TimeSpan.FromSeconds(10)) { Application.DoEvents(); Thread.Sleep(5); }
                Assert.Equal(new[] { "http://127.0.0.1:7001", "http://127.0.0.1:7000", "http://127.0.0.1:7004", "http://127.0.0.1:7002" }, Addresses(scope));
                // The last write, 12ms, is still in row 0 of the visible table after the new row
                // was added.
                Assert.Equal("12ms", Convert.ToString(table.Rows[0].Cells[1].Value));
                // The added address is the current row.
                Assert.Equal(3, table.CurrentCell.RowIndex);
            }
            // After the form is disposed, the cache lists all four addresses in table order.
            Assert.Equal(new[] { "http://127.0.0.1:7001", "http://127.0.0.1:7000", "http://127.0.0.1:7004", "http://127.0.0.1:7002" }, File.ReadAllLines(cache));
        }

        [Fact]
        public void ARefusedDeleteOfTheAddressInUseShowsItsMessageOnThePage()
        {
            using (var form = new MainForm())
            {
                object scope = ShowPage(form, "desk_138");
                Commit(scope, 0, "http://127.0.0.1:7001 http://127.0.0.1:7002");
                // Sets the page's own login fields so that the account counts as logged in on 7001
                // without any real login, which makes the first address the one in use.
                scope.GetType().GetField("accountLoggedIn", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(scope, true);
                scope.GetType().GetField("loginBaseUrl", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(scope, "http://127.0.0.1:7001");
                Label status = Get<Label>(scope, "accountStatus");
                // A click on the current row opens its editor; the click on 删除 closes it unchanged.
                var table = Table(scope);
                table.CurrentCell = table.Rows[0].Cells[0];
                table.BeginEdit(true);
                table.EndEdit();
                // Buttons are found by Name inside the servers group, and PerformClick runs the
                // delete handler. The loop below pumps messages for about 100 ms so any posted
                // follow-up reaches the status label.
                MainWindowTests.All(Get<GroupBox>(scope, "servers")).OfType<Button>().Single(button => button.Name == "deleteServerAddress").PerformClick();
                for (int pass = 0; pass < 20; pass++) { Application.DoEvents(); Thread.Sleep(5); }
                Assert.Equal("当前正在使用的网址不能删除，请先切换到其他网址", status.Text);
                Assert.True(status.Visible);
                // Both addresses remain, so the refused delete changed nothing.
                Assert.Equal(2, Addresses(scope).Count);
            }
        }

        [Fact]
        public void SpeedTestMeasuresAnAnsweringAddressAndMarksASilentOneUnavailable()
        {
            var listener = new HttpListener();
            int port = FreePort();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            // Answers every request with 404. The test expects this address to be marked
            // available, so any HTTP answer counts, even an error status. Once the listener is
            // closed, GetContext throws, the catch swallows it, and the loop ends when IsListening
            // turns false.
            Task.Run(() => { while (listener.IsListening) { try { var context = listener.GetContext(); context.Response.StatusCode = 404; context.Response.Close(); } catch (Exception) { } } });
            try
            {
                using (var form = new MainForm())
                {
                    object scope = OpenPage(form, "desk_138");
                    // The second address uses a port that FreePort has just released, so nothing
                    // answers on it.
                    Commit(scope, 0, "http://127.0.0.1:" + port + " http://127.0.0.1:" + FreePort());
                    // CacheAndTestCurrentServer is non-public and returns a Task, which Await
                    // pumps messages for.
                    Await((Task)scope.GetType().GetMethod("CacheAndTestCurrentServer", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(scope, null));
                    var rows = Get<DataGridView>(scope, "serverGrid").Rows;
                    // The answering row gets a latency ending in ms and the available state; the
                    // silent row only gets the unavailable state.
                    Assert.EndsWith("ms", Convert.ToString(rows[0].Cells[1].Value));
                    Assert.Equal("可用", rows[0].Cells[2].Value);
                    Assert.Equal("不可用", rows[1].Cells[2].Value);
                }
            }
            finally { listener.Close(); }
        }

        [Fact]
        public void SavedProfileComesBackWhenThePageOpensAgain()
        {
            using (var form = new MainForm())
            {
                // The profile is saved before the page opens: line, account, address, password,
                // auto-login flag and time as HH:mm text. Everything the page shows below
                // therefore comes from the saved profile.
                MainWindowTests.Call(form, "SaveMemberProfile", "desk_138", "member07", "http://127.0.0.1:7001", "secret-pass", true, "08:30");
                object scope = OpenPage(form, "desk_138");
                Assert.Equal("member07", Get<TextBox>(scope, "user").Text);
                Assert.Equal("secret-pass", Get<TextBox>(scope, "password").Text);
                Assert.True(Get<CheckBox>(scope, "autoLogin").Checked);
                Assert.Equal(new TimeSpan(8, 30, 0), Get<DateTimePicker>(scope, "autoLoginTime").Value.TimeOfDay);
                Assert.Equal(new[] { "http://127.0.0.1:7001" }, Addresses(scope));
            }
            // The profile file is member-<line>.xml. The page shows the password, yet the typed
            // text must not appear anywhere in the file.
            Assert.DoesNotContain("secret-pass", File.ReadAllText(Path.Combine(dataDirectory, "member-desk_138.xml")));
        }

        [Fact]
        public void DiagnosticsAndOutagesShowInTheConnectionLogsAndClosingThePageDropsItsRoute()
        {
            using (var form = new MainForm())
            {
                object scope = OpenPage(form, "desk_166");
                // Both delegates take an event name and a detail text.
                Get<Action<string, string>>(scope, "recordDiagnostic")("health-failed", "host=http://127.0.0.1:7001; reason=timeout");
                Get<Action<string, string>>(scope, "recordOutage")("route-outage-start", "host=http://127.0.0.1:7001");
                // ReadConnectionLogs is static and reads the data folder for the given day. The
                // names are sorted before comparing, because the order of the entries is not part
                // of the check.
                var logs = (AssistantConnectionLogResult)MainWindowTests.Call(typeof(MainForm), "ReadConnectionLogs", dataDirectory, DateTime.Today);
                Assert.Equal(new[] { "health-failed", "route-outage-start" }, logs.Entries.Select(entry => entry.Event).OrderBy(name => name).ToArray());
                Assert.All(logs.Entries, entry => Assert.Equal("desk_166", entry.Route));

                // Disposing only the tab page must remove its route from assistantRoutes and stop
                // the monitor timer.
                Get<TabPage>(scope, "page").Dispose();
                Assert.False(MainWindowTests.Field<System.Collections.IDictionary>(form, "assistantRoutes").Contains("desk_166"));
                Assert.False(Get<System.Windows.Forms.Timer>(scope, "monitorTimer").Enabled);
            }
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port; the listener is stopped again
            // before the port is returned.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            int port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return port;
        }
    }
}
