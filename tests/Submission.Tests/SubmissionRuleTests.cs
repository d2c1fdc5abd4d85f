/*
 * Tests how an order and route become an upstream submission plan, and how the logged-in 138
 * line's submitter sends orders and records them. PlannerRuleTests calls
 * UpstreamSubmissionPlanner.Create directly: it checks each refusal message, the rounding of the
 * stake, which fields come from the route or the order, and what goes into the idempotency key.
 * SubmitterRuleTests uses the harness to open the desk_138 line, log in and read the page's
 * private submitter, route, cookies and catalog, then posts batches. Each test checks the journal
 * file, the platform's open bets and balance, and the day's history.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using PanAssistantDesktop;
using Room.Tests;
using Upstream.Tests;
using Xunit;

namespace Submission.Tests
{
    public sealed class PlannerRuleTests
    {
        /// <summary>
        /// Shared by every planner test, so a test that needs a different route builds its own
        /// instead of changing this one.
        /// </summary>
        private static readonly AssistantRoute Route = new AssistantRoute { RouteLine = "desk_138", Provider = "SGWIN信用", Note = "主盘", Account = "alpha" };

        private static RoomOrder Order(decimal amount = 10m, string issue = "20261215001")
        {
            // The id is padded with spaces on purpose: the planner reports it as "R-1", so it
            // trims ids. Account and RouteName are the fallbacks that the route's Account and Note
            // are tested against.
            return new RoomOrder { Id = " R-1 ", Game = "极速赛车", Issue = issue, Content = "冠军 1", TransferAmount = amount, Account = "member1", RouteName = "房间线路" };
        }

        [Theory]
        [InlineData("id", "注单缺少订单号")]
        [InlineData("game", "注单缺少彩种")]
        [InlineData("content", "注单缺少玩法内容")]
        [InlineData("amount", "应传金额必须大于0")]
        [InlineData("route", "注单没有匹配到上游线路")]
        [InlineData("provider", "当前线路没有受支持的上游模板")]
        public void AnIncompleteOrderOrRouteIsRefusedWithItsMessage(string missing, string message)
        {
            // Each case blanks exactly one input, so the message shows which check failed. A
            // whitespace id, a null game, an empty content and a zero amount all count as missing.
            RoomOrder order = Order();
            // A fresh route without Account or Note, so that setting Provider in the "provider"
            // case leaves the shared Route unchanged for the other tests.
            AssistantRoute route = new AssistantRoute { RouteLine = Route.RouteLine, Provider = Route.Provider };
            if (missing == "id") order.Id = " ";
            if (missing == "game") order.Game = null;
            if (missing == "content") order.Content = "";
            if (missing == "amount") order.TransferAmount = 0m;
            if (missing == "route") route = null;
            if (missing == "provider") route.Provider = "其他平台";

            // The third argument is true here, so the refusals do not depend on the login state.
            Assert.Equal(message, Assert.Throws<InvalidOperationException>(() => UpstreamSubmissionPlanner.Create(order, route, true)).Message);
        }

        [Fact]
        public void TheKeyNamesTheWagerNotTheSessionAndStakesRoundToCents()
        {
            // 10.005 is a midpoint. The stake comes out as 10.01, so a midpoint rounds up rather
            // than to the even cent.
            UpstreamSubmissionPreview ready = UpstreamSubmissionPlanner.Create(Order(10.005m), Route, true);
            // The last argument false gives WAITING_FOR_LOGIN instead of READY_FOR_TEST_SUBMIT.
            // The empty route Account makes the planner fall back to the order's account.
            UpstreamSubmissionPreview waiting = UpstreamSubmissionPlanner.Create(Order(10.01m), new AssistantRoute { RouteLine = "desk_138", Provider = "138平台", Account = "" }, false);

            Assert.Equal("READY_FOR_TEST_SUBMIT", ready.State);
            Assert.Equal("WAITING_FOR_LOGIN", waiting.State);
            Assert.Equal("R-1", ready.OrderId);
            Assert.Equal(10.01m, ready.Stake);
            // The upstream account comes from the route when it has one ("alpha"). Otherwise it
            // comes from the order ("member1").
            Assert.Equal("alpha", ready.UpstreamAccount);
            Assert.Equal("member1", waiting.UpstreamAccount);
            // RouteName is taken from the route's Note, not from the order's RouteName.
            Assert.Equal("主盘", ready.RouteName);
            Assert.Matches("^[0-9a-f]{64}$", ready.IdempotencyKey);
            // Provider is part of the key, the account and the login state are not.
            Assert.NotEqual(ready.IdempotencyKey, waiting.IdempotencyKey);
            // This uses the same provider but has no account and is not logged in, and the stake
            // 10.01 equals the rounded 10.005. It still gives the same key, so the key is built
            // from the rounded stake.
            Assert.Equal(ready.IdempotencyKey, UpstreamSubmissionPlanner.Create(Order(10.01m), new AssistantRoute { RouteLine = "desk_138", Provider = "SGWIN信用" }, false).IdempotencyKey);
            // Changing only the issue changes the key.
            Assert.NotEqual(ready.IdempotencyKey, UpstreamSubmissionPlanner.Create(Order(10.005m, "20261215002"), Route, true).IdempotencyKey);
            // A blank issue is shown as "-".
            Assert.Equal("-", UpstreamSubmissionPlanner.Create(Order(10m, " "), Route, true).Issue);
        }
    }

    /// <summary>The journal and the platform's answers, through the logged-in 138 line's submitter.</summary>
    [Collection("submission")]
    public sealed class SubmitterRuleTests : SubmissionHarness
    {
        private readonly object page;
        private readonly CookieContainer cookies;
        private readonly Upstream138Submitter submitter;
        private readonly string ledger;

        public SubmitterRuleTests(RoomBackendProcess backend, StandIns platforms) : base(backend, platforms)
        {
            // Every test opens desk_138 and logs in at the first 138 address before it runs. The
            // submitter is the page's own instance, read from its private field, so state it keeps
            // is shared with the page.
            page = OpenLine("desk_138");
            cookies = LogIn(page, platforms.Base138[0]);
            submitter = Get<Upstream138Submitter>(page, "upstream138Submitter");
            // The submitter's journal: one JSON line per package for this route line, in the data
            // directory.
            ledger = Path.Combine(DataDirectory, "upstream-submissions-desk_138.jsonl");
        }

        private static RoomOrder Order(string id, string game = "极速赛车", string content = "冠军 2", decimal amount = 10m, string issue = null)
        {
            // When no issue is given, it defaults to the issue that is open now. The content "冠軍
            // 2" is one the platform accepts.
            return new RoomOrder { Id = id, Game = game, Issue = issue ?? CurrentIssue(), Content = content, TransferAmount = amount, RouteLine = "desk_138" };
        }

        private IDictionary<string, UpstreamSubmissionResult> Send(params RoomOrder[] orders)
        {
            // Passes the same route, base address, cookies and catalog the page would use, all
            // read from the page's private members.
            return submitter.SubmitBatch(orders, (AssistantRoute)Call(page, "CurrentRoute"), Get<string>(page, "loginBaseUrl"), Get<CookieContainer>(page, "loginCookies"), Get<Dictionary<string, string>>(page, "lotteryCatalog"));
        }

        private int OpenBets()
        {
            // Counts the rows on the member bets page whose first cell begins with a 28-digit
            // number. In these tests, each such row is one placed bet.
            return Regex.Matches(Http(Platforms.Base138[0] + "/member/bets", cookies), "<tr><td>[0-9]{28}").Count;
        }

        [Fact]
        public void TheJournalDecidesBeforeAnythingIsSent()
        {
            RoomOrder accepted = Order("J-1");
            // The first send goes to the platform. The second send is answered from the journal.
            UpstreamSubmissionResult first = Send(accepted)["J-1"];
            // An accepted package comes back as a duplicate of the same bet.
            UpstreamSubmissionResult again = Send(accepted)["J-1"];
            Assert.True(again.Success);
            Assert.True(again.Duplicate);
            Assert.Equal(first.UpstreamOrderId, again.UpstreamOrderId);
            // A package whose send got no answer stays unknown.
            RoomOrder lost = Order("J-2");
            // The key is computed exactly as the submitter would compute it for J-2. This way the
            // hand-written SENDING line below matches the package.
            string key = UpstreamSubmissionPlanner.Create(lost, (AssistantRoute)Call(page, "CurrentRoute"), true).IdempotencyKey;
            // A SENDING entry with no later state, timestamped at UTC plus eight hours in the
            // journal's text format.
            File.AppendAllText(ledger, "{\"idempotency_key\":\"" + key + "\",\"state\":\"SENDING\",\"order_id\":\"J-2\",\"route_line\":\"desk_138\",\"bet_at\":\"" + DateTime.UtcNow.AddHours(8).ToString("yyyy-MM-dd HH:mm:ss") + "\"}\n");
            // A new submitter on the same ledger file. It sees the open SENDING entry and reports
            // UNKNOWN instead of sending J-2 again.
            var fresh = new Upstream138Submitter(ledger);
            Assert.Equal("UNKNOWN", fresh.SubmitBatch(new[] { lost }, (AssistantRoute)Call(page, "CurrentRoute"), Get<string>(page, "loginBaseUrl"), cookies, Get<Dictionary<string, string>>(page, "lotteryCatalog"))["J-2"].State);
            // The same room order twice in one batch is one bet.
            Assert.Single(Send(Order("J-3"), Order("J-3")));
            // Refusing a line's orders keeps an accepted one accepted.
            Assert.True(submitter.Refuse(new[] { accepted }, (AssistantRoute)Call(page, "CurrentRoute"), "登录会话已更换")["J-1"].Success);

            // Only J-1 and J-3 reached the platform: two bets of 10 take the balance from 1000 to
            // 980.
            Assert.Equal(2, OpenBets());
            Assert.Equal(980m, Balance138(cookies));
            List<AssistantFailureEntry> failures = DailyFailures();
            // Only the unknown J-2 appears among the day's failures.
            Assert.Equal("UNKNOWN", failures.Single().State);
            Assert.Equal("J-2", failures.Single().OrderId);
        }

        [Fact]
        public void ThePlatformsAnswersDecideEachOrder()
        {
            // The issue just before the open one, which the platform has already closed.
            string closed = (long.Parse(CurrentIssue()) - 1).ToString();

            // P-1 is valid. P-2 has content the platform doesn't know, P-3 uses a closed issue,
            // and P-4 names a game missing from the catalog. All four go in one batch, so each is
            // judged on its own.
            IDictionary<string, UpstreamSubmissionResult> results = Send(Order("P-1"), Order("P-2", content: "冠军 王"), Order("P-3", issue: closed), Order("P-4", game: "没有的彩种"));

            Assert.Equal("SUCCESS", results["P-1"].State);
            Assert.Equal("玩法不存在：冠军 王", results["P-2"].Message);
            Assert.Equal("第" + closed + "期现已关盘", results["P-3"].Message);
            // MainForm sorts the closed-issue rejection into the "closed" category.
            Assert.Equal("closed", Call(typeof(MainForm), "UpstreamFailureCategory", results["P-3"]));
            Assert.StartsWith("上游没有彩种 没有的彩种", results["P-4"].Message);
            Assert.All(new[] { "P-2", "P-3", "P-4" }, id => Assert.Equal("REJECTED", results[id].State));

            // A lost session is found before the bet request: nothing is sent.
            Platforms.Admin(Platforms.Base138[0], "/__admin/sessions/drop?account=" + Account);
            // The admin call dropped the account's session, so reading the open issue fails and
            // P-5 is reported FAILED without a bet request.
            UpstreamSubmissionResult lost = Send(Order("P-5"))["P-5"];
            Assert.Equal("FAILED", lost.State);
            Assert.StartsWith("读取上游开盘信息失败，本单未发送：登录已失效", lost.Message);
            // Sorted by order id, the history lists P-1 to P-5 in order, so the states line up one
            // to one.
            Assert.Equal(new[] { "SUCCESS", "REJECTED", "REJECTED", "REJECTED", "FAILED" }, DailyFailuresAndSuccesses());
        }

        private IEnumerable<string> DailyFailuresAndSuccesses()
        {
            // Reads the history for the date of UtcNow plus one hour, then orders the entries by
            // order id so the result does not depend on the order they were written in.
            return MainForm.ReadAssistantHistory(DataDirectory, DateTime.UtcNow.AddHours(1).Date, "").Entries.OrderBy(entry => entry.OrderId).Select(entry => entry.State);
        }
    }
}
