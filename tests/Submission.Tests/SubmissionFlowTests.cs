using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using PanAssistantDesktop;
using Room.Tests;
using Upstream.Tests;
using Xunit;

namespace Submission.Tests
{
    /// <summary>Room orders behind the room gate, through SubmitValidatedRoomOrders to the logged-in lines.</summary>
    [Collection("submission")]
    public sealed class SubmissionFlowTests : SubmissionHarness
    {
        public SubmissionFlowTests(RoomBackendProcess backend, StandIns platforms) : base(backend, platforms) { }

        [Fact]
        public void OrdersOfOneDrawGoToTheirLineInOneBatch()
        {
            object page = OpenLine("desk_138");
            CookieContainer cookies = LogIn(page, Platforms.Base138[0]);
            // Both orders use the same game and the current issue, so they share one draw; the
            // stakes are 10 and 20.
            List<RoomOrder> orders = Receive(Order("desk_138", "极速赛车", "冠军 3", 10m), Order("desk_138", "极速赛车", "亚军 大", 20m));

            IDictionary<string, UpstreamSubmissionResult> results = Submit(orders);

            Assert.All(results.Values, result => Assert.Equal("SUCCESS", result.State));
            Assert.Matches("^[0-9]{28}$", results[orders[0].Id].UpstreamOrderId);
            // Each result carries the odds quoted for its own content, so two orders in one batch
            // can differ (9.9 and 1.98).
            Assert.Equal(9.9m, results[orders[0].Id].Odds);
            Assert.Equal(1.98m, results[orders[1].Id].Odds);
            List<Dictionary<string, object>> ledger = LedgerLines("upstream-submissions-desk_138.jsonl");
            foreach (RoomOrder order in orders)
            {
                // One order can have several ledger lines (the 166 test filters out SENDING ones),
                // so the last line for each id is taken.
                Dictionary<string, object> last = ledger.Last(line => (string)line["order_id"] == order.Id);
                Assert.Equal("SUCCESS", last["state"]);
                Assert.Equal(results[order.Id].UpstreamOrderId, last["upstream_order_id"]);
                // assistantRouteOrders is the form's private map from line to order records, read
                // by reflection.
                AssistantOrderRecord record = Get<Dictionary<string, List<AssistantOrderRecord>>>(Form, "assistantRouteOrders")["desk_138"].Single(item => item.OrderId == order.Id);
                Assert.Equal("SUCCESS", record.UpstreamState);
                Assert.Equal(results[order.Id].UpstreamOrderId, record.UpstreamOrderId);
                Assert.Equal(results[order.Id].Odds, record.UpstreamOdds);
            }
            // The grid is the first control of the tab whose Tag is the game name, and row 0 shows
            // the displayed state.
            var grid = (DataGridView)MainWindowControls(page).OfType<TabPage>().Single(tab => tab.Tag as string == "极速赛车").Controls[0];
            Assert.Equal("成功", grid.Rows[0].Cells["state"].Value);
            // One bet request for the draw, one comparison line for the batch.
            string batch = File.ReadAllLines(Path.Combine(DataDirectory, "upstream-submissions-desk_138.jsonl.comparison.jsonl")).Single();
            Assert.Single(Regex.Matches(batch, "\"phase\":\"bet\"").Cast<Match>());
            // The harness opens the account with 1000, so 1000 - 10 - 20 = 970 shows both bets
            // were placed.
            Assert.Equal(970m, Balance138(cookies));
            string bets = Http(Platforms.Base138[0] + "/member/bets", cookies);
            Assert.Contains(results[orders[1].Id].UpstreamOrderId, bets);
            Assert.Contains("亚军 大", bets);
            List<Dictionary<string, object>> events = RoomList("upstream_events");
            // The room gets one upstream event per order, in submission order, each marked known
            // and carrying the upstream id.
            Assert.Equal(orders.Select(order => order.Id), events.Select(item => (string)item["request_id"]));
            Assert.All(events, item => Assert.True((bool)item["known"]));
            Assert.Equal(results[orders[0].Id].UpstreamOrderId, events[0]["upstream_order_id"]);
        }

        [Fact]
        public void TheAccountBoxRefreshesAfterASuccess()
        {
            object page = OpenLine("desk_138");
            LogIn(page, Platforms.Base138[0]);
            Label balance = BalanceLabel(page);
            Assert.Equal("1000", balance.Text);

            Submit(Receive(Order("desk_138", "幸运飞艇", "冠军 5", 25m)));

            // The balance refresh happens after the success, outside Submit, so Pump runs the
            // message loop until the label reads 975 (1000 - 25) or 30 seconds pass.
            Pump(() => balance.Text == "975");
            Assert.Equal("975", balance.Text);
        }

        [Fact]
        public void AnOrderForALineNotLoggedInFailsWithItsReason()
        {
            // The tab is opened but never logged in, so the submission must be rejected with the
            // line's not-logged-in reason.
            OpenLine("desk_166");
            List<RoomOrder> orders = Receive(Order("desk_166", "加拿大28", "大", 10m));

            UpstreamSubmissionResult result = Submit(orders)[orders[0].Id];

            Assert.Equal("REJECTED", result.State);
            AssertFailedEverywhere(orders[0].Id, "166账户尚未登录");
        }

        [Fact]
        public void AnOrderThePlatformRefusesFailsWithItsReason()
        {
            object page = OpenLine("desk_138");
            CookieContainer cookies = LogIn(page, Platforms.Base138[0]);
            // A stake of 5000 exceeds the 1000 balance, so the platform refuses it and the balance
            // stays unchanged.
            List<RoomOrder> orders = Receive(Order("desk_138", "极速赛车", "冠军 1", 5000m));

            Submit(orders);

            AssertFailedEverywhere(orders[0].Id, "余额不足或金额无效");
            Assert.Equal(1000m, Balance138(cookies));
        }

        [Fact]
        public void ARetransferThePlatformAcceptsReachesTheRoomAndTheMainWindowOnce()
        {
            object page = OpenLine("desk_138");
            LogIn(page, Platforms.Base138[0]);
            List<RoomOrder> orders = Receive(Order("desk_138", "极速赛车", "冠军 1", 5000m));
            Assert.Equal("REJECTED", Submit(orders)[orders[0].Id].State);
            Platforms.Admin(Platforms.Base138[0], "/__admin/balance?account=" + Account + "&balance=10000");
            // CreateAssistantHistory is private, so Call invokes it by reflection to get the
            // line's history form.
            var history = (AssistantHistoryForm)Call(Form, "CreateAssistantHistory", "desk_138");

            UpstreamSubmissionResult result = Await<UpstreamSubmissionResult>(history.RetransferAsync(orders[0].Id));

            Assert.Equal("SUCCESS", result.State);
            Assert.Equal(result.UpstreamOrderId, RoomList("upstream_events").Single(item => (string)item["request_id"] == orders[0].Id)["upstream_order_id"]);
            Assert.Equal("SUCCESS", Get<Dictionary<string, List<AssistantOrderRecord>>>(Form, "assistantRouteOrders")["desk_138"].Single(item => item.OrderId == orders[0].Id).UpstreamState);
            history.Dispose();
            // Sending again with the success's idempotency key must come back flagged as a
            // duplicate.
            Assert.True(Await<UpstreamSubmissionResult>(Call(Form, "PerformLineTransfer", "desk_138", orders[0].Id, result.IdempotencyKey, true)).Duplicate);
        }

        [Fact]
        public void ARetransferOfAnOrderTheFollowRulesRejectedIsRefusedWithItsReason()
        {
            object page = OpenLine("desk_138");
            CookieContainer cookies = LogIn(page, Platforms.Base138[0]);
            Backend.AddOrders(Room, new[] { Order("desk_138", "幸运飞艇", "冠军 5", 10m) });
            // The rule disables the order's game, so the batch returns a rejecting receipt;
            // Receive is bypassed because it asserts that every receipt is validated.
            RoomReceipt receipt = Client.ProcessBatch(new List<RoomRule> { new RoomRule { Game = "幸运飞艇", Enabled = false, Minimum = 1m, Maximum = 1000m } }).Single();
            RoomOrder order = receipt.Order;
            // The receipt's cells as the room poll saves them.
            Call(Form, "SaveRoomReceipt", (object)new object[] { "", Room, order.Id, order.Account, order.Game + " / " + order.Issue, order.Content,
                order.Amount.ToString("0.00"), "", order.RouteName + " (" + order.RouteLine + ")", order.TransferAmount.ToString("0.00"), receipt.Message, "" });
            var history = (AssistantHistoryForm)Call(Form, "CreateAssistantHistory", "desk_138");

            // The retransfer applies the follow rules to the saved receipt and refuses before any
            // upstream call, so no event reaches the room and no bet reaches the platform.
            UpstreamSubmissionResult result = Await<UpstreamSubmissionResult>(history.RetransferAsync(order.Id));

            history.Dispose();
            Assert.Equal("REJECTED", result.State);
            Assert.Equal("助手校验未通过：幸运飞艇 未启用跟投", result.Message);
            Assert.Empty(RoomList("upstream_events"));
            Assert.DoesNotContain("冠军 5", Http(Platforms.Base138[0] + "/member/bets", cookies));
        }

        [Fact]
        public void ARoomOrderSentAgainWithOtherContentFailsAsADuplicate()
        {
            object page = OpenLine("desk_138");
            CookieContainer cookies = LogIn(page, Platforms.Base138[0]);
            List<RoomOrder> orders = Receive(Order("desk_138", "极速赛车", "冠军 1", 10m));
            Submit(orders);
            // Changing TransferAmount after a successful submit makes the same room order id carry
            // different content.
            orders[0].TransferAmount = 12m;

            UpstreamSubmissionResult again = Submit(orders)[orders[0].Id];

            Assert.Equal("REJECTED", again.State);
            AssertFailedEverywhere(orders[0].Id, "已按其他内容提交过上游");
            // Only the first stake went through: 1000 - 10 = 990.
            Assert.Equal(990m, Balance138(cookies));
        }

        [Fact]
        public void SettlementsPolledFromThe138LineReachTheLedgerAndTheRoom()
        {
            object page = OpenLine("desk_138");
            CookieContainer cookies = LogIn(page, Platforms.Base138[0]);
            List<RoomOrder> orders = Receive(Order("desk_138", "澳洲幸运5", "第一球 大", 10m), Order("desk_138", "澳洲幸运5", "第一球 小", 10m));
            Submit(orders);
            // The admin endpoint settles the draw with 第一球 大 as the winner, so the first order
            // wins and the second loses.
            Platforms.Admin(Platforms.Base138[0], "/__admin/draw?lottery=AZXY5&winners=" + Uri.EscapeDataString("第一球 大"));

            // The settlement poll is a private async method; Call invokes it, and Await pumps
            // messages until it finishes.
            Await<object>(Call(page, "PollAssistantUpstreamSettlementsAsync", "desk_138", 0));

            List<Dictionary<string, object>> ledger = LedgerLines("upstream-submissions-desk_138.jsonl");
            Assert.Equal("WON", ledger.Last(line => (string)line["order_id"] == orders[0].Id)["settlement_state"]);
            // A payout of 19.8 on a 10 stake gives a net profit of 9.8, and the balance becomes
            // 1000 - 20 + 19.8 = 999.8.
            Assert.Equal("19.8", ledger.Last(line => (string)line["order_id"] == orders[0].Id)["payout"]);
            Assert.Equal("LOST", ledger.Last(line => (string)line["order_id"] == orders[1].Id)["settlement_state"]);
            List<Dictionary<string, object>> settled = RoomList("upstream_events").Where(item => item.ContainsKey("status")).ToList();
            Assert.Equal(new[] { "WON", "LOST" }, settled.Select(item => (string)item["status"]));
            Assert.Equal(orders[0].Id, settled[0]["request_id"]);
            Assert.Equal(9.8m, Convert.ToDecimal(settled[0]["net_profit"]));
            Assert.Equal(999.8m, Balance138(cookies));

            // A settlement is reported once.
            Await<object>(Call(page, "PollAssistantUpstreamSettlementsAsync", "desk_138", 0));
            Assert.Equal(2, RoomList("upstream_events").Count(item => item.ContainsKey("status")));
        }

        [Fact]
        public void Orders166GoToTheirLineAndLaterOnesUseThePreparedDraw()
        {
            object page = OpenLine("desk_166");
            LogIn(page, Platforms.Base166[0]);
            List<RoomOrder> first = Receive(Order("desk_166", "加拿大28", "大", 10m));
            // The first order on desk_166 fetches odds itself, which the comparison file's first
            // line records as an odds phase.
            Assert.True(Submit(first)[first[0].Id].Success);
            // The page's odds timer calls this every second.
            Call(Get<Upstream166Submitter>(page, "upstream166Submitter"), "RefreshPreparedOdds", Call(page, "CurrentRoute"), Get<string>(page, "loginBaseUrl"), Get<CookieContainer>(page, "loginCookies"), Get<Dictionary<string, string>>(page, "lotteryCatalog"));
            // After RefreshPreparedOdds, the second order uses the prepared draw, so its
            // comparison line shows prepared-odds and no odds fetch of its own.
            List<RoomOrder> second = Receive(Order("desk_166", "加拿大28", "13", 20m));

            UpstreamSubmissionResult result = Submit(second)[second[0].Id];

            Assert.Equal("SUCCESS", result.State);
            Assert.Equal(9.9m, result.Odds);
            // 970 is 1000 - 10 - 20, after both orders.
            Assert.Equal("970", result.AccountBalance);
            string[] comparison = File.ReadAllLines(Path.Combine(DataDirectory, "upstream-166-submissions-desk_166.jsonl.comparison.jsonl"));
            Assert.Contains("\"phase\":\"odds\"", comparison[0]);
            Assert.Contains("\"phase\":\"prepared-odds\"", comparison[1]);
            Assert.DoesNotContain("\"phase\":\"odds\"", comparison[1]);
            // The 166 ledger also writes SENDING lines; filtering them out leaves one final
            // SUCCESS per order.
            Assert.Equal(new[] { "SUCCESS", "SUCCESS" }, LedgerLines("upstream-166-submissions-desk_166.jsonl").Where(line => (string)line["state"] != "SENDING").Select(line => (string)line["state"]));
            Assert.Equal(new[] { first[0].Id, second[0].Id }, RoomList("upstream_events").Select(item => (string)item["request_id"]));
        }

        [Fact]
        public void CapturesWriteTheLoggedInPagesWithoutCookies()
        {
            object page138 = OpenLine("desk_138");
            CookieContainer cookies = LogIn(page138, Platforms.Base138[0]);
            object page166 = OpenLine("desk_166");
            LogIn(page166, Platforms.Base166[0]);

            // The 138 capture is a static call given the cookies, while the 166 capture runs
            // through the page and its result is read by reflection.
            string folder138 = UpstreamProtocolInspector.Capture138(Platforms.Base138[0], cookies, Path.Combine(DataDirectory, "protocol-captures")).Folder;
            object capture166 = Await<object>(Call(page166, "Capture166Async"));

            Assert.Contains(Account, File.ReadAllText(Path.Combine(folder138, "01-member_index.txt")));
            Assert.Contains(Directory.GetFiles(folder138), file => file.EndsWith("member_odds.txt") && File.ReadAllText(file).Contains("drawNumber"));
            Assert.True((bool)capture166.GetType().GetField("Succeeded").GetValue(capture166));
            string folder166 = Directory.GetDirectories(Path.Combine(DataDirectory, "protocol-captures"), "166-*").Single();
            Assert.Contains(Directory.GetFiles(folder166), file => file.EndsWith("GetOdds.txt") && File.ReadAllText(file).Contains("DrawNumber"));
            string session = cookies.GetCookies(new Uri(Platforms.Base138[0]))["ssid1"].Value;
            Assert.DoesNotContain(Directory.GetFiles(folder138), file => File.ReadAllText(file).Contains(session));
        }

        /// <summary>
        /// Checks a rejection in both places it is recorded: the daily failure entries read through
        /// the form and the room's upstream_failures list. The reason is matched as a substring in
        /// each.
        /// </summary>
        private void AssertFailedEverywhere(string orderId, string reason)
        {
            AssistantFailureEntry failure = DailyFailures().Single(entry => entry.OrderId == orderId);
            Assert.Equal("REJECTED", failure.State);
            Assert.Contains(reason, failure.Message);
            Dictionary<string, object> reported = RoomList("upstream_failures").Single(item => (string)item["order_key"] == orderId);
            Assert.Equal("REJECTED", reported["state"]);
            Assert.Contains(reason, (string)reported["message"]);
        }

        /// <summary>
        /// Walks the line tab's control tree depth-first with an explicit stack and yields every
        /// control, including the tab itself. Children come out in reverse order because they are
        /// pushed.
        /// </summary>
        private static IEnumerable<Control> MainWindowControls(object page)
        {
            var stack = new Stack<Control>(new[] { Get<TabPage>(page, "page") });
            while (stack.Count > 0)
            {
                Control control = stack.Pop();
                yield return control;
                foreach (Control child in control.Controls) stack.Push(child);
            }
        }

        private static Label BalanceLabel(object page)
        {
            // Finds the caption by its text, which contains a full-width space, and returns the
            // next label after it among its siblings, which holds the balance value.
            Label caption = MainWindowControls(page).OfType<Label>().Single(label => label.Text == "余　额：");
            return caption.Parent.Controls.OfType<Label>().SkipWhile(label => label != caption).Skip(1).First();
        }
    }
}
