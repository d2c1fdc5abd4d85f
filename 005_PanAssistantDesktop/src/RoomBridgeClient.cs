using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace PanAssistantDesktop
{
    /// <summary>
    /// Talks to the room backend's assistant API. Every call is a POST of one JSON object to the
    /// room address, with "action" naming the call, "room_id" the room and the key sent as
    /// "Authorization: Bearer". Every answer is a JSON object with "ok"; a refused call answers
    /// "ok": false and "error" with a non-2xx status.
    /// </summary>
    public sealed class RoomBridgeClient
    {
        private const int BatchLimit = 25;
        private readonly RoomConnection connection;
        private volatile bool ready;

        public RoomBridgeClient(RoomConnection connection)
        {
            if (connection == null) throw new ArgumentNullException("connection");
            // A copy is kept, so later edits of the caller's object cannot change the client.
            this.connection = new RoomConnection { Address = connection.Address, Room = connection.Room, Key = connection.Key };
        }

        /// <summary>
        /// True only after a heartbeat whose answer carried a verified server signature. A refused
        /// key (401/403) on any later call makes it false again.
        /// </summary>
        public bool Ready { get { return ready; } }
        public string VerifiedRoomId { get; private set; }
        public string VerifiedRoomCode { get; private set; }
        public string VerifiedRoomAdmin { get; private set; }
        public string VerifiedRoomName { get; private set; }
        public string ProtocolVersion { get; private set; }
        public bool SupportsUpstreamFailures { get; private set; }
        public bool SupportsBatchOrders { get; private set; }

        private string RoomId { get { return string.IsNullOrEmpty(VerifiedRoomId) ? connection.Room ?? "" : VerifiedRoomId; } }

        /// <summary>
        /// The room may be the one the client was built with or the one the heartbeat verified,
        /// since a blank room is filled in from the server's answer.
        /// </summary>
        public bool Matches(string address, string room, string key)
        {
            return string.Equals(connection.Address, address, StringComparison.Ordinal)
                && string.Equals(connection.Key, key, StringComparison.Ordinal)
                && (string.Equals(connection.Room ?? "", room ?? "", StringComparison.Ordinal)
                    || (!string.IsNullOrEmpty(VerifiedRoomId) && string.Equals(VerifiedRoomId, room, StringComparison.Ordinal)));
        }

        /// <summary>
        /// Validates the connection, sends a fresh challenge and accepts the answer only when its
        /// signature verifies. Any failure leaves the client not ready and is thrown to the caller.
        /// </summary>
        public void Heartbeat()
        {
            Dictionary<string, object> data;
            string room;
            try
            {
                connection.Validate();
                string challenge = ServerAuthenticity.CreateChallenge();
                data = Call("heartbeat", new Dictionary<string, object> { { "challenge", challenge } });
                room = RoomConnection.Read(data, "room_id");
                ServerAuthenticity.VerifyHeartbeat(data, connection.Address, room, challenge);
            }
            catch (Exception)
            {
                ready = false;
                throw;
            }
            List<string> capabilities = Items(data, "capabilities").Select(item => Convert.ToString(item, CultureInfo.InvariantCulture)).ToList();
            VerifiedRoomId = room;
            VerifiedRoomCode = RoomConnection.Read(data, "room_code");
            VerifiedRoomAdmin = RoomConnection.Read(data, "room_admin");
            VerifiedRoomName = RoomConnection.Read(data, "room_name");
            ProtocolVersion = RoomConnection.Read(data, "protocol_version");
            SupportsBatchOrders = capabilities.Contains("batch_orders");
            SupportsUpstreamFailures = capabilities.Contains("upstream_failures");
            ready = true;
        }

        /// <summary>
        /// Leases up to BatchLimit orders, checks each against the follow rules and has the room
        /// confirm the receipts. An empty queue gives an empty list.
        /// </summary>
        public List<RoomReceipt> ProcessBatch(List<RoomRule> rules)
        {
            List<RoomReceipt> receipts = Lease(BatchLimit).Select(order => Check(order, rules)).ToList();
            if (receipts.Count > 0) Confirm(receipts);
            return receipts;
        }

        /// <summary>
        /// Like ProcessBatch for a single order; null when the room has no order waiting.
        /// </summary>
        public RoomReceipt ProcessNext(List<RoomRule> rules)
        {
            RoomOrder order = Lease(1).FirstOrDefault();
            if (order == null) return null;
            RoomReceipt receipt = Check(order, rules);
            Confirm(new List<RoomReceipt> { receipt });
            return receipt;
        }

        /// <summary>
        /// Upstream results go back to the room: events whose State is set and is not SUCCESS are
        /// failures and are sent as UpstreamFailureEvent items; all others (successes and
        /// settlement updates) are sent whole.
        /// </summary>
        public void ReportUpstreamEvents(IList<UpstreamOrderEvent> events)
        {
            if (events == null || events.Count == 0) return;
            List<UpstreamOrderEvent> failed = events.Where(item => !string.IsNullOrEmpty(item.State) && !string.Equals(item.State, "SUCCESS", StringComparison.OrdinalIgnoreCase)).ToList();
            List<UpstreamOrderEvent> reported = events.Where(item => !failed.Contains(item)).ToList();
            if (reported.Count > 0)
                Call("upstream_events", new Dictionary<string, object> { { "events", reported.Select(EventData).ToArray() } });
            if (failed.Count > 0)
            {
                UpstreamFailureEvent[] failures = failed.Select(item => new UpstreamFailureEvent
                {
                    OrderKey = string.IsNullOrEmpty(item.RequestId) ? item.OrderKey : item.RequestId,
                    RouteLine = item.RouteLine,
                    Account = string.IsNullOrEmpty(item.ExpectedUpstreamAccount) ? item.Account : item.ExpectedUpstreamAccount,
                    State = item.State,
                    Message = item.Message
                }).ToArray();
                Call("upstream_failures", new Dictionary<string, object> { { "failures", failures.Select(item => new Dictionary<string, object> {
                    { "order_key", item.OrderKey }, { "route_line", item.RouteLine }, { "account", item.Account }, { "state", item.State }, { "message", item.Message }
                }).ToArray() } });
            }
        }

        /// <summary>
        /// Tells the room which upstream lines this assistant has and whether each is logged in.
        /// </summary>
        public void ReportPresence(IList<AssistantRoute> routes)
        {
            Call("presence", new Dictionary<string, object> { { "routes", (routes ?? new AssistantRoute[0]).Select(route => new Dictionary<string, object> {
                { "id", string.IsNullOrEmpty(route.Id) ? route.RouteLine : route.Id }, { "route_line", route.RouteLine }, { "provider", route.Provider },
                { "note", route.Note }, { "account", route.Account }, { "connected", route.Connected }
            }).ToArray() } });
        }

        /// <summary>
        /// The follow rule of the order's game decides: no rule or a disabled rule rejects, and the
        /// amount to transfer must lie within the rule's minimum and maximum, both inclusive.
        /// </summary>
        private static RoomReceipt Check(RoomOrder order, List<RoomRule> rules)
        {
            string game = (order.Game ?? "").Trim();
            RoomRule rule = (rules ?? new List<RoomRule>()).FirstOrDefault(item => string.Equals((item.Game ?? "").Trim(), game, StringComparison.OrdinalIgnoreCase));
            string code = null, reason = null;
            if (rule == null || !rule.Enabled) { code = "game_disabled"; reason = game + " 未启用跟投"; }
            else if (order.TransferAmount < rule.Minimum) { code = "below_minimum"; reason = "应传金额 " + Money(order.TransferAmount) + " 低于最低金额 " + Money(rule.Minimum); }
            else if (order.TransferAmount > rule.Maximum) { code = "above_maximum"; reason = "应传金额 " + Money(order.TransferAmount) + " 高于最高金额 " + Money(rule.Maximum); }
            if (code == null) return new RoomReceipt { Order = order, Outcome = "validated", ReasonCode = "", Message = "助手校验通过" };
            return new RoomReceipt { Order = order, Outcome = "rejected", ReasonCode = code, Message = "助手校验未通过：" + reason };
        }

        /// <summary>
        /// A validated receipt the room did not confirm is turned into a rejection, so an order the
        /// room does not expect is never sent upstream.
        /// </summary>
        private void Confirm(List<RoomReceipt> receipts)
        {
            Dictionary<string, object> data = Call("receipts", new Dictionary<string, object> { { "receipts", receipts.Select(item => new Dictionary<string, object> {
                { "order_id", item.Order.Id }, { "lease_token", item.Order.LeaseToken }, { "outcome", item.Outcome }, { "reason_code", item.ReasonCode }, { "message", item.Message }
            }).ToArray() } });
            HashSet<string> confirmed = new HashSet<string>(Items(data, "confirmed").Select(item => Convert.ToString(item, CultureInfo.InvariantCulture)), StringComparer.Ordinal);
            foreach (RoomReceipt receipt in receipts)
            {
                receipt.Confirmed = confirmed.Contains(receipt.Order.Id);
                if (receipt.Confirmed || receipt.Outcome != "validated") continue;
                receipt.Outcome = "rejected";
                receipt.ReasonCode = "receipt_unconfirmed";
                receipt.Message = "助手校验未通过：房间后台未确认回执，本单未向上游提交";
            }
        }

        private List<RoomOrder> Lease(int limit)
        {
            Dictionary<string, object> data = Call("lease", new Dictionary<string, object> { { "limit", limit } });
            List<RoomOrder> orders = new List<RoomOrder>();
            foreach (Dictionary<string, object> item in Items(data, "orders").OfType<Dictionary<string, object>>())
            {
                orders.Add(new RoomOrder
                {
                    Id = RoomConnection.Read(item, "id"), LeaseToken = RoomConnection.Read(item, "lease_token"),
                    Account = RoomConnection.Read(item, "account"), UserId = RoomConnection.Read(item, "user_id"),
                    PlayKey = RoomConnection.Read(item, "play_key"), Game = RoomConnection.Read(item, "game"),
                    Issue = RoomConnection.Read(item, "issue"), Content = RoomConnection.Read(item, "content"),
                    RouteLine = RoomConnection.Read(item, "route_line"), RouteName = RoomConnection.Read(item, "route_name"),
                    RatioScope = RoomConnection.Read(item, "ratio_scope"), PolicyActor = RoomConnection.Read(item, "policy_actor"),
                    DisplayGame = (int)Number(item, "display_game"),
                    Numbers = Items(item, "numbers").Select(value => Convert.ToInt32(value, CultureInfo.InvariantCulture)).ToArray(),
                    Amount = Number(item, "amount"), Ratio = Number(item, "ratio"), TransferAmount = Number(item, "transfer_amount")
                });
            }
            return orders;
        }

        private static Dictionary<string, object> EventData(UpstreamOrderEvent item)
        {
            Dictionary<string, object> data = new Dictionary<string, object>
            {
                { "request_id", item.RequestId }, { "order_key", item.OrderKey }, { "route_line", item.RouteLine }, { "route_id", item.RouteId },
                { "account", item.Account }, { "expected_upstream_account", item.ExpectedUpstreamAccount }, { "upstream_order_id", item.UpstreamOrderId },
                { "state", item.State }, { "status", item.Status }, { "stake", item.Stake }, { "odds", item.Odds },
                { "payout", item.Payout }, { "refund", item.Refund }, { "net_profit", item.NetProfit }, { "rebate", item.Rebate }, { "commission", item.Commission },
                { "bet_at", item.BetAt == default(DateTime) ? null : item.BetAt.ToString("o", CultureInfo.InvariantCulture) },
                { "settled_at", item.SettledAt.HasValue ? item.SettledAt.Value.ToString("o", CultureInfo.InvariantCulture) : null },
                { "revision", item.Revision }, { "account_balance", item.AccountBalance }, { "account_bet_amount", item.AccountBetAmount },
                { "account_win_loss", item.AccountWinLoss }, { "account_order_delta", item.AccountOrderDelta }, { "message", item.Message }
            };
            foreach (string key in data.Where(pair => pair.Value == null).Select(pair => pair.Key).ToList()) data.Remove(key);
            return data;
        }

        private Dictionary<string, object> Call(string action, Dictionary<string, object> payload)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            payload["action"] = action;
            payload["room_id"] = RoomId;
            byte[] body = Encoding.UTF8.GetBytes(serializer.Serialize(payload));
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(connection.Address);
            request.Method = "POST";
            request.ContentType = "application/json; charset=utf-8";
            request.Accept = "application/json";
            request.Timeout = 12000;
            request.ReadWriteTimeout = 12000;
            request.UserAgent = "PanAssistant/1.0";
            request.Headers["Authorization"] = "Bearer " + connection.Key;
            int status;
            string text;
            try
            {
                using (Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) { status = (int)response.StatusCode; text = ReadBody(response); }
            }
            catch (WebException exception)
            {
                HttpWebResponse response = exception.Response as HttpWebResponse;
                if (response == null) throw new RoomBridgeException(0, "房间后台连接失败：" + exception.Message);
                using (response) { status = (int)response.StatusCode; text = ReadBody(response); }
            }
            Dictionary<string, object> data;
            try { data = serializer.Deserialize<Dictionary<string, object>>(text); }
            catch (Exception) { data = null; }
            // A refused key takes the client offline, whichever call found it out.
            if (status == 401 || status == 403) ready = false;
            object ok = null;
            if (data == null || !data.TryGetValue("ok", out ok) || !true.Equals(ok) || status < 200 || status >= 300)
            {
                string error = data == null ? "" : RoomConnection.Read(data, "error");
                throw new RoomBridgeException(status, error.Length > 0 ? error : "房间后台返回HTTP " + status.ToString(CultureInfo.InvariantCulture));
            }
            return data;
        }

        private static string ReadBody(HttpWebResponse response)
        {
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) return reader.ReadToEnd();
        }

        private static IEnumerable<object> Items(Dictionary<string, object> data, string name)
        {
            object value;
            return data.TryGetValue(name, out value) && value is IEnumerable && !(value is string) ? ((IEnumerable)value).Cast<object>() : Enumerable.Empty<object>();
        }

        private static decimal Number(Dictionary<string, object> data, string name)
        {
            object value;
            return data.TryGetValue(name, out value) && value != null ? Convert.ToDecimal(value, CultureInfo.InvariantCulture) : 0m;
        }

        private static string Money(decimal value) { return value.ToString("0.00", CultureInfo.InvariantCulture); }
    }
}
