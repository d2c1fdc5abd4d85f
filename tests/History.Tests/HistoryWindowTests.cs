/*
 * Tests the history window that the main window builds for one route line, each test on a fresh
 * temporary data folder named through PAN_ASSISTANT_DATA_DIR before the main window is created.
 * Each test writes receipt lines to room-receipts.jsonl and ledger lines to the line's
 * upstream-submissions file, then opens the window by invoking MainForm's private
 * CreateAssistantHistory through reflection. Results are checked by reading the window's grids,
 * labels and text boxes by control name. Some tests put entries into the main window's private
 * per-line dictionaries to supply a route, a batch submitter or a logged-in member page scope. The
 * collection runs these tests one at a time, because both the environment variable and WinForms
 * context auto-install are process-wide.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using PanAssistantDesktop;
using Upstream.Tests;
using Xunit;

namespace History.Tests
{
    /// <summary>The history window of a line, built by the main window as the member page's button builds it, on a fresh data folder.</summary>
    [Collection("history window")]
    public sealed class HistoryWindowTests : IDisposable
    {
        /// <summary>
        /// The route line used by every order, route and default ledger file name, and the line
        /// Open builds the window for.
        /// </summary>
        private const string Line = "desk_138";
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets its own folder,
        /// which Dispose deletes.
        /// </summary>
        private readonly string dataDirectory = Path.Combine(Path.GetTempPath(), "pan-history-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The business day of the current instant. Receipts and ledger lines are stamped at noon
        /// of this day (today + 12 h), so they fall inside the day that LoadCurrentDayAsync shows
        /// and outside yesterday.
        /// </summary>
        private readonly DateTime today = AssistantBusinessCalendar.Default().DayOf(DateTimeOffset.UtcNow);
        private readonly MainForm main;

        public HistoryWindowTests()
        {
            // This must come before MainForm is constructed on the next lines, or the window could
            // read from a data folder other than this test's empty one.
            Environment.SetEnvironmentVariable("PAN_ASSISTANT_DATA_DIR", dataDirectory);
            Directory.CreateDirectory(dataDirectory);
            // No message loop runs here: awaits must not be posted to a WinForms context.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            main = new MainForm();
        }

        public void Dispose()
        {
            main.Dispose();
            // An IOException on delete is ignored so that a file still held open does not fail an
            // otherwise passing test.
            try { Directory.Delete(dataDirectory, true); } catch (IOException) { }
        }

        private static RoomOrder Order(string id)
        {
            // Orders differ only in their id, unless a test changes RouteLine afterwards.
            // Order("A1") gives amount and transfer "10.00" in the files.
            return new RoomOrder { Id = id, Account = "m1", Game = "极速赛车", Issue = "20261215001", Content = "冠军 大", Amount = 10m, TransferAmount = 10m, RouteLine = Line, RouteName = "SGWIN信用" };
        }

        private static AssistantRoute Route()
        {
            return new AssistantRoute { RouteLine = Line, Provider = "SGWIN信用", Account = "alpha" };
        }

        private static string Key(RoomOrder order)
        {
            // Ledger lines carry the planner's idempotency key for the order and this route, which
            // is the same key the app computes for that order.
            return UpstreamSubmissionPlanner.Create(order, Route(), true).IdempotencyKey;
        }

        private void Receipt(RoomOrder order, string message)
        {
            // Twelve cells in the order of the receipt log: time at noon today, "R1", id, account,
            // "game / issue", content, amount, ratio text, "route name (line)", transfer amount,
            // message and "未记录". For A1 the route cell is "SGWIN信用 (desk_138)".
            string[] cells = { today.AddHours(12).ToString("yyyy-MM-dd HH:mm:ss"), "R1", order.Id, order.Account, order.Game + " / " + order.Issue, order.Content,
                order.Amount.ToString("0.00"), "100% · 全部", order.RouteName + " (" + order.RouteLine + ")", order.TransferAmount.ToString("0.00"), message, "未记录" };
            // One JSON array per line, appended, so repeated calls add rows rather than replace
            // the file.
            File.AppendAllText(Path.Combine(dataDirectory, "room-receipts.jsonl"), new JavaScriptSerializer().Serialize(cells) + "\n");
        }

        /// <summary>
        /// The default file is desk_138's ledger. A test for another line passes that line's own
        /// file name, as the failure test does for desk_166.
        /// </summary>
        private void Ledger(RoomOrder order, string state, string message, string ledger = "upstream-submissions-desk_138.jsonl")
        {
            var line = new Dictionary<string, object>
            {
                ["idempotency_key"] = Key(order), ["state"] = state, ["message"] = message, ["lottery"] = order.Game, ["draw_number"] = order.Issue,
                ["play_key"] = order.Content, ["order_id"] = order.Id, ["route_line"] = order.RouteLine, ["upstream_account"] = "alpha",
                ["stake"] = order.TransferAmount.ToString("0.00"), ["bet_at"] = today.AddHours(12).ToString("yyyy-MM-dd HH:mm:ss")
            };
            File.AppendAllText(Path.Combine(dataDirectory, ledger), new JavaScriptSerializer().Serialize(line) + "\n", Encoding.UTF8);
        }

        private AssistantHistoryForm Open()
        {
            // The method is private, so a rename surfaces only at run time: GetMethod returns null
            // and Invoke then throws.
            MethodInfo create = typeof(MainForm).GetMethod("CreateAssistantHistory", BindingFlags.Instance | BindingFlags.NonPublic);
            return (AssistantHistoryForm)create.Invoke(main, new object[] { Line });
        }

        private IDictionary Registry(string name)
        {
            // This returns the main window's live dictionary, so what a test stores in it is what
            // the window later finds for the line.
            return (IDictionary)typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(main);
        }

        private static T Find<T>(Form form, string name) where T : Control
        {
            // Find searches nested controls as well, and Single throws if the name is missing or
            // used twice.
            return (T)form.Controls.Find(name, true).Single();
        }

        private static List<string> Column(Form form, string grid, int column)
        {
            // Convert.ToString turns a null cell value into an empty string, so empty cells
            // compare as "".
            return Find<DataGridView>(form, grid).Rows.Cast<DataGridViewRow>().Select(row => Convert.ToString(row.Cells[column].Value)).ToList();
        }

        /// <summary>
        /// Column 2 of historyTransfers is the order id and column 7 is the state shown. Yesterday
        /// has no lines, so the grid is empty and the summary reads "传输 0 注".
        /// </summary>
        [Fact]
        public async Task TodayShowsTheLineTransfersAndYesterdayAnEmptyReport()
        {
            Receipt(Order("A1"), "助手校验通过");
            Ledger(Order("A1"), "success", "138+41 已受理");
            using (AssistantHistoryForm form = Open())
            {
                await form.LoadCurrentDayAsync();
                Assert.Equal(new[] { "A1" }, Column(form, "historyTransfers", 2));
                Assert.Equal(new[] { "成功" }, Column(form, "historyTransfers", 7));
                await form.LoadDayAsync(today.AddDays(-1));
                Assert.Empty(Column(form, "historyTransfers", 2));
                Assert.Contains("传输 0 注", Find<Label>(form, "historySummary").Text);
            }
        }

        [Fact]
        public async Task FailedRowsAreTheDailyFailuresOfTheLine()
        {
            Receipt(Order("A1"), "助手校验通过");
            Ledger(Order("A1"), "failed", "余额不足");
            Ledger(Order("B2"), "rejected", "赔率已变化");
            Ledger(Order("C3"), "success", "138+41 已受理");
            RoomOrder other = Order("D4");
            other.RouteLine = "desk_166";
            Ledger(other, "failed", "余额不足", "upstream-166-submissions-desk_166.jsonl");
            using (AssistantHistoryForm form = Open())
            {
                await form.LoadCurrentDayAsync();
                List<string> ids = Column(form, "historyTransfers", 2), states = Column(form, "historyTransfers", 7);
                // The row index pairs each id with the state in the same row.
                var failed = ids.Where((id, row) => states[row] == "失败").OrderBy(id => id);
                // The window's failed rows must equal ReadDailyFailures for today, restricted to
                // this line, compared as sorted id lists.
                var daily = MainForm.ReadDailyFailures(dataDirectory, today, "").Entries.Where(entry => entry.RouteLine == Line).Select(entry => entry.OrderId).OrderBy(id => id);
                Assert.Equal(new[] { "A1", "B2" }, failed);
                Assert.Equal(daily, failed);
            }
        }

        [Fact]
        public async Task BetListingPagesThroughThePlatformBets()
        {
            using (var standIns = new StandIns())
            {
                string baseUrl = standIns.Base138[0];
                var cookies = standIns.Login(true, baseUrl);
                // Six bets with a page size of 5 give 2 pages: 5 rows on page 1 and 1 row on page
                // 2.
                for (int bet = 0; bet < 6; bet++) standIns.Admin(baseUrl, "/__admin/bet?account=alpha&lottery=JSSC&amount=10");
                // MemberPageScope is a private nested type, so it is created and filled by
                // reflection to look like a logged-in member page. It is then registered under the
                // line so that the window can page through bets with its cookies.
                Type scopeType = typeof(MainForm).GetNestedType("MemberPageScope", BindingFlags.NonPublic);
                object scope = Activator.CreateInstance(scopeType, true);
                foreach (var field in new Dictionary<string, object> { ["owner"] = main, ["routeLine"] = Line, ["platform"] = "SGWIN信用", ["loginBaseUrl"] = baseUrl, ["loginCookies"] = cookies, ["accountLoggedIn"] = true })
                    scopeType.GetField(field.Key, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(scope, field.Value);
                Registry("assistantRouteScopes")[Line] = scope;
                using (AssistantHistoryForm form = Open())
                {
                    // The page size is set before the first ShowBetsPageAsync, because the page
                    // counts asserted below depend on it.
                    Find<NumericUpDown>(form, "historyPageSize").Value = 5;
                    await form.ShowBetsPageAsync(1);
                    Assert.Equal(5, Column(form, "historyBets", 0).Count);
                    Assert.Contains("第 1 / 2 页 · 共 6 笔", Find<Label>(form, "historyBetsSummary").Text);
                    await form.ShowBetsPageAsync(2);
                    Assert.Equal(1, Column(form, "historyBets", 0).Count);
                    // Bets placed with lottery=JSSC must be listed under the game name 极速赛车.
                    Assert.All(Column(form, "historyBets", 1), game => Assert.Equal("极速赛车", game));
                }
            }
        }

        [Fact]
        public async Task OrderMessageShowsItsReceiptAndLedgerLines()
        {
            Receipt(Order("A1"), "助手校验通过");
            Ledger(Order("A1"), "failed", "余额不足，请充值");
            using (AssistantHistoryForm form = Open())
            {
                // The detail text must combine the order content from the receipt with the message
                // from the ledger line.
                await form.ShowOrderMessageAsync("A1");
                string text = Find<TextBox>(form, "historyDetail").Text;
                Assert.Contains("冠军 大", text);
                Assert.Contains("余额不足，请充值", text);
            }
        }

        [Theory]
        [InlineData("sending")]
        [InlineData("unknown")]
        public async Task RetransferIsRefusedWhileTheOrderMayHaveReachedThePlatform(string state)
        {
            // The ledger's last state for A1 is sending or unknown, with an empty message.
            Receipt(Order("A1"), "助手校验通过");
            Ledger(Order("A1"), state, "");
            int calls = 0;
            Registry("assistantRoutes")[Line] = (Func<AssistantRoute>)Route;
            // A route and a submitter that would answer SUCCESS are registered, and calls counts
            // every use of the submitter. The test needs the retransfer to fail with calls still
            // at zero.
            Registry("assistantRouteBatchSubmitters")[Line] = (Func<IList<RoomOrder>, IDictionary<string, UpstreamSubmissionResult>>)(orders => { calls++; return orders.ToDictionary(order => order.Id, order => new UpstreamSubmissionResult { State = "SUCCESS" }); });
            using (AssistantHistoryForm form = Open())
            {
                Assert.False((await form.RetransferAsync("A1")).Success);
                Assert.Equal(0, calls);
            }
        }
    }

    /// <summary>
    /// No parallel runs: tests in this collection share the process-wide data folder variable and
    /// WinForms context setting.
    /// </summary>
    [CollectionDefinition("history window", DisableParallelization = true)]
    public sealed class HistoryWindowCollection { }
}
