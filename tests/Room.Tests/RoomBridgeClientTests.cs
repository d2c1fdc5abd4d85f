/*
 * Runs RoomBridgeClient and RoomConnection against the shared room backend process. Most tests
 * first create a new room through the admin API, so each test's orders, receipts and counters stay
 * apart even though the process is shared. The backend's state endpoint then shows what the client
 * actually sent. The tests cover pasted configs and their refusals, a key check made before any
 * request, leasing orders in a batch or one by one against follow rules, reporting upstream
 * results and route presence, and the refusal of an unknown key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PanAssistantDesktop;
using Xunit;

namespace Room.Tests
{
    [Collection("room backend")]
    public sealed class RoomBridgeClientTests
    {
        private readonly RoomBackendProcess backend;
        /// <summary>
        /// xUnit passes in the collection fixture through the constructor.
        /// </summary>
        public RoomBridgeClientTests(RoomBackendProcess backend) { this.backend = backend; }

        /// <summary>
        /// One enabled game with a range of 10 to 1000, and one disabled game. The batch test shows
        /// that a game not in the list is rejected as disabled too.
        /// </summary>
        private static readonly List<RoomRule> Rules = new List<RoomRule>
        {
            new RoomRule { Game = "幸运飞艇", Enabled = true, Minimum = 10m, Maximum = 1000m },
            new RoomRule { Game = "极速赛车", Enabled = false, Minimum = 1m, Maximum = 100000m }
        };

        private static Dictionary<string, object> Order(string game, decimal amount, decimal ratio)
        {
            // Only game, amount and ratio vary, so orders differ only where the rules look.
            return new Dictionary<string, object> { { "game", game }, { "issue", "20260101001" }, { "content", "冠军 1" }, { "amount", amount }, { "ratio", ratio }, { "route_line", "desk_138" }, { "account", "member1" } };
        }

        private RoomBridgeClient BehindTheGate(out string room)
        {
            Dictionary<string, object> created = backend.CreateRoom();
            room = (string)created["room_id"];
            // Built directly rather than through Parse, which refuses every address but the
            // built-in one, so the client sends to ApiAddress.
            return new RoomBridgeClient(new RoomConnection { Address = backend.ApiAddress, Room = room, Key = (string)created["room_key"] });
        }

        private static List<Dictionary<string, object>> List(Dictionary<string, object> state, string name)
        {
            // Each list entry must be a JSON object; the cast fails otherwise.
            return ((IEnumerable)state[name]).Cast<Dictionary<string, object>>().ToList();
        }

        [Fact]
        public void PastedConfigRunsTheHeartbeatWhichTheGateRefuses()
        {
            Dictionary<string, object> created = backend.CreateRoom();
            string room = (string)created["room_id"];
            // Parse accepts a version 3 config with the built-in address. That address is
            // redirected to the backend, which counts the heartbeat, but the client refuses the
            // answer, so Heartbeat throws and the client is left not ready.
            RoomConnection connection = RoomConnection.Parse("{\"type\":\"pan-room-bridge\",\"version\":\"3\",\"api_url\":\"" + RoomConnection.DefaultAddress
                + "\",\"room_id\":\"" + room + "\",\"api_key\":\"" + created["room_key"] + "\"}");
            var client = new RoomBridgeClient(connection);

            InvalidOperationException refused = Assert.Throws<InvalidOperationException>(() => client.Heartbeat());

            Assert.Equal("后台未提供助手安全签名，请更新线上后台", refused.Message);
            Assert.False(client.Ready);
            Assert.Null(client.VerifiedRoomId);
            // One heartbeat reached the backend, so this refusal happens after the request and not
            // before.
            Assert.Equal(1, backend.State(room)["heartbeats"]);
        }

        [Fact]
        public void SettingsKeyWithoutItsPrefixIsRefusedBeforeAnythingIsSent()
        {
            Dictionary<string, object> created = backend.CreateRoom();
            string room = (string)created["room_id"];
            // Substring(3) drops the three-character prefix. The client rejects the key format
            // locally, and the heartbeat count staying at 0 shows that nothing was sent.
            string key = ((string)created["room_key"]).Substring(3);
            var client = new RoomBridgeClient(new RoomConnection { Address = RoomConnection.DefaultAddress, Room = room, Key = key });

            InvalidOperationException refused = Assert.Throws<InvalidOperationException>(() => client.Heartbeat());

            Assert.StartsWith("打盘密码格式无效", refused.Message);
            Assert.Equal(0, backend.State(room)["heartbeats"]);
        }

        /// <summary>
        /// Four refused configs: text that is not JSON, a version 2 config, a version 3 config
        /// whose api_url is not the built-in address, and a room_id with a leading zero.
        /// </summary>
        [Theory]
        [InlineData("房间配置", "连接配置格式无效，请重新从房间后台复制")]
        [InlineData("{\"type\":\"pan-room-bridge\",\"version\":\"2\",\"api_url\":\"https://rooms.example/Agent/pan-room-api.php\",\"room_id\":\"1\",\"api_key\":\"pr_\"}", "请复制房间后台生成的助手连接配置")]
        [InlineData("{\"type\":\"pan-room-bridge\",\"version\":\"3\",\"api_url\":\"http://127.0.0.1:1/Agent/pan-room-api.php\",\"room_id\":\"1\",\"api_key\":\"pr_\"}", "正式安装版只连接内置的平台地址，请勿使用其他网站的连接配置")]
        [InlineData("{\"type\":\"pan-room-bridge\",\"version\":\"3\",\"api_url\":\"https://rooms.example/Agent/pan-room-api.php\",\"room_id\":\"01\",\"api_key\":\"pr_\"}", "房间连接编号无效，请重新验证打盘密码")]
        public void BadPastedConfigGivesItsMessage(string text, string message)
        {
            Assert.Equal(message, Assert.Throws<InvalidOperationException>(() => RoomConnection.Parse(text)).Message);
        }

        [Fact]
        public void LeasedOrdersAreCheckedAgainstTheFollowRulesAndTheRoomConfirmsTheReceipts()
        {
            string room;
            RoomBridgeClient client = BehindTheGate(out room);
            // The transfer amount is amount times ratio over 100. 200 at 50 gives 100, inside 10
            // to 1000, so it is validated. The disabled game and the unlisted game are rejected as
            // game_disabled. 100 at 5 gives 5, below 10. 2000 at 100 gives 2000, above 1000. 1000
            // at 100 equals the maximum and is validated, so both bounds are inclusive.
            List<string> ids = backend.AddOrders(room,
                Order("幸运飞艇", 200m, 50m), Order("极速赛车", 100m, 100m), Order("加拿大28", 100m, 100m),
                Order("幸运飞艇", 100m, 5m), Order("幸运飞艇", 2000m, 100m), Order("幸运飞艇", 1000m, 100m));

            // One call leases all pending orders, checks each one against the rules and reports
            // the receipts back; the receipts keep the order of the ids.
            List<RoomReceipt> receipts = client.ProcessBatch(Rules);

            Assert.Equal(ids, receipts.Select(item => item.Order.Id));
            Assert.Equal(new[] { "validated", "rejected", "rejected", "rejected", "rejected", "validated" }, receipts.Select(item => item.Outcome));
            Assert.Equal(new[] { "", "game_disabled", "game_disabled", "below_minimum", "above_maximum", "" }, receipts.Select(item => item.ReasonCode));
            Assert.All(receipts, item => Assert.True(item.Confirmed));
            Assert.Equal(100m, receipts[0].Order.TransferAmount);
            // The rejection message gives both amounts with two decimals.
            Assert.Equal("助手校验未通过：应传金额 5.00 低于最低金额 10.00", receipts[3].Message);
            // The records grid shows a rejection as a settings problem and a validated order as in progress.
            Assert.Equal("跟投设置或金额不符合要求，请检查设置", AssistantOrderPresentation.Detail("FAILED", receipts[1].Message));
            Assert.Equal("正在处理", AssistantOrderPresentation.Detail("PENDING", receipts[0].Message));

            Dictionary<string, object> state = backend.State(room);
            // The backend stored the same outcomes as receipts and moved each order into the
            // matching state.
            Assert.Equal(receipts.Select(item => item.Outcome), List(state, "receipts").Select(item => (string)item["outcome"]));
            Assert.Equal(receipts.Select(item => item.Outcome), List(state, "orders").Select(item => (string)item["state"]));
            // Each order is leased once.
            Assert.Empty(client.ProcessBatch(Rules));
        }

        [Fact]
        public void WithoutBatchesOrdersAreTakenOneAtATime()
        {
            string room;
            RoomBridgeClient client = BehindTheGate(out room);
            List<string> ids = backend.AddOrders(room, Order("幸运飞艇", 100m, 100m), Order("幸运飞艇", 300m, 100m));

            // Each call leases one order, oldest first, and returns its receipt; it returns null
            // once none are left.
            RoomReceipt first = client.ProcessNext(Rules);
            RoomReceipt second = client.ProcessNext(Rules);

            Assert.Equal(ids, new[] { first.Order.Id, second.Order.Id });
            Assert.True(first.Confirmed && second.Confirmed);
            Assert.Null(client.ProcessNext(Rules));
        }

        [Fact]
        public void UpstreamResultsAndFailuresAreReportedToTheRoom()
        {
            string room;
            RoomBridgeClient client = BehindTheGate(out room);
            backend.AddOrders(room, Order("幸运飞艇", 100m, 100m), Order("幸运飞艇", 50m, 100m));
            List<RoomReceipt> receipts = client.ProcessBatch(Rules);

            // The first event is a success with full upstream details. The second is a rejection
            // carrying only a stake and a message, and no RouteId.
            client.ReportUpstreamEvents(new[]
            {
                new UpstreamOrderEvent { RequestId = receipts[0].Order.Id, RouteLine = "desk_138", RouteId = "desk_138", ExpectedUpstreamAccount = "up1", State = "SUCCESS", Stake = 100m, Odds = 9.91m, UpstreamOrderId = "U1", BetAt = new DateTime(2026, 1, 1, 12, 0, 0), AccountBalance = "900.00", AccountOrderDelta = 1, Message = "上游已接单" },
                new UpstreamOrderEvent { RequestId = receipts[1].Order.Id, RouteLine = "desk_138", ExpectedUpstreamAccount = "up1", State = "REJECTED", Stake = 50m, Message = "现已关盘" }
            });

            Dictionary<string, object> state = backend.State(room);
            // Only the success is stored as an upstream event, and it is marked known. The
            // rejection is stored separately as a failure, keyed by the order id and carrying the
            // expected upstream account.
            Dictionary<string, object> success = Assert.Single(List(state, "upstream_events"));
            Assert.Equal(receipts[0].Order.Id, success["request_id"]);
            Assert.Equal("U1", success["upstream_order_id"]);
            Assert.Equal(9.91m, Convert.ToDecimal(success["odds"]));
            Assert.Equal(true, success["known"]);
            Dictionary<string, object> failure = Assert.Single(List(state, "upstream_failures"));
            Assert.Equal(new object[] { receipts[1].Order.Id, "up1", "REJECTED", "现已关盘" }, new[] { failure["order_key"], failure["account"], failure["state"], failure["message"] });
        }

        [Fact]
        public void PresenceSendsTheRoutes()
        {
            string room;
            RoomBridgeClient client = BehindTheGate(out room);

            // The second route leaves Account unset and Connected at its default of false, which
            // the backend records as not connected.
            client.ReportPresence(new[]
            {
                new AssistantRoute { RouteLine = "desk_138", Provider = "SGWIN信用", Note = "SGWIN线路1", Account = "up1", Connected = true },
                new AssistantRoute { RouteLine = "desk_166", Provider = "166平台", Note = "166线路1" }
            });

            List<Dictionary<string, object>> routes = List(backend.State(room), "presence");
            // Routes arrive in the order they were given, with RouteLine sent as id.
            Assert.Equal(new object[] { "desk_138", "desk_166" }, routes.Select(item => item["id"]));
            Assert.Equal(new object[] { true, false }, routes.Select(item => item["connected"]));
        }

        [Fact]
        public void UnknownKeyIsRefusedWithTheRoomsMessage()
        {
            // A key in the accepted format that no room issued, with an empty room id. The backend
            // answers 401, and the client raises RoomBridgeException carrying that status and the
            // backend's message.
            var client = new RoomBridgeClient(new RoomConnection { Address = backend.ApiAddress, Room = "", Key = "pr_" + new string('0', 64) });

            RoomBridgeException refused = Assert.Throws<RoomBridgeException>(() => client.ProcessNext(Rules));

            Assert.Equal(401, refused.Status);
            Assert.Equal("打盘密码无效或已停用", refused.Message);
            // The refusal leaves the client not ready.
            Assert.False(client.Ready);
        }
    }
}
