/*
 * Checks a RoomOrder and its matched AssistantRoute, then builds a trimmed, normalized
 * UpstreamSubmissionPreview. The preview gets a SHA-256 idempotency key over the fields that
 * identify the bet. Its state depends on whether the route's session is connected. The remaining
 * types only carry data: submission results, which can be cloned with a new duplicate flag, and
 * settlement updates.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace PanAssistantDesktop
{
    public static class UpstreamSubmissionPlanner
    {
        /// <summary>
        /// Compares against two fixed provider names, ignoring case; Create accepts one more
        /// provider name on top of these.
        /// </summary>
        private static bool IsSgwinProvider(string provider)
        {
            return string.Equals(provider, "SGWIN信用", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(provider, "138平台", StringComparison.OrdinalIgnoreCase);
        }

        public static UpstreamSubmissionPreview Create(RoomOrder order, AssistantRoute route, bool routeConnected)
        {
            // Checks run in order and throw before anything is built, so an order with several
            // faults reports only the first one.
            if (order == null) throw new ArgumentNullException("order");
            if (string.IsNullOrWhiteSpace(order.Id)) throw new InvalidOperationException("注单缺少订单号");
            if (string.IsNullOrWhiteSpace(order.Game)) throw new InvalidOperationException("注单缺少彩种");
            if (string.IsNullOrWhiteSpace(order.Content)) throw new InvalidOperationException("注单缺少玩法内容");
            // Zero and negative amounts are both rejected.
            if (order.TransferAmount <= 0m) throw new InvalidOperationException("应传金额必须大于0");
            if (route == null || string.IsNullOrWhiteSpace(route.RouteLine)) throw new InvalidOperationException("注单没有匹配到上游线路");
            // A provider outside the three accepted names is rejected even when the route line is
            // present.
            if (!IsSgwinProvider(route.Provider) && !string.Equals(route.Provider, "166平台", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("当前线路没有受支持的上游模板");

            // A non-blank route account overrides the order's account; if both are null the
            // preview stores an empty string.
            string account = string.IsNullOrWhiteSpace(route.Account) ? order.Account : route.Account;
            // The stake is rounded to two places away from zero, so 1.005 becomes 1.01. A blank
            // issue becomes "-", and CreatedAt uses local time.
            var preview = new UpstreamSubmissionPreview
            {
                CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                OrderId = order.Id.Trim(),
                RouteLine = route.RouteLine.Trim(),
                RouteName = string.IsNullOrWhiteSpace(route.Note) ? order.RouteName : route.Note,
                Provider = route.Provider,
                UpstreamAccount = account ?? "",
                Game = order.Game.Trim(),
                Issue = string.IsNullOrWhiteSpace(order.Issue) ? "-" : order.Issue.Trim(),
                Selection = order.Content.Trim(),
                Stake = decimal.Round(order.TransferAmount, 2, MidpointRounding.AwayFromZero),
                State = routeConnected ? "READY_FOR_TEST_SUBMIT" : "WAITING_FOR_LOGIN",
                Message = routeConnected ? "已匹配登录线路，等待测试站协议提交" : "目标线路未登录，保留提交包等待会话恢复"
            };
            // The key joins the trimmed fields with "|" and formats the stake with exactly two
            // decimals, so 5 and 5.00 produce the same key. Creation time, account, route name and
            // state are left out, so re-planning the same order after login yields an identical
            // key.
            preview.IdempotencyKey = Hash(string.Join("|", new string[]
            {
                preview.OrderId, preview.RouteLine, preview.Provider, preview.Game, preview.Issue,
                preview.Selection, preview.Stake.ToString("0.00", CultureInfo.InvariantCulture)
            }));
            return preview;
        }

        private static string Hash(string value)
        {
            using (var sha = SHA256.Create())
            {
                // Produces 64 lowercase hex characters; a null input is hashed as an empty string.
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? "")).Select(item => item.ToString("x2", CultureInfo.InvariantCulture)));
            }
        }
    }

    public sealed class UpstreamSubmissionPreview
    {
        public string CreatedAt, OrderId, RouteLine, RouteName, Provider, UpstreamAccount, Game, Issue, Selection, State, Message, IdempotencyKey;
        public decimal Stake;
    }

    public sealed class UpstreamSubmissionResult
    {
        public string RequestId;
        public string IdempotencyKey;
        public string State;
        public string Message;
        public string Lottery;
        public string DrawNumber;
        public string PlayKey;
        public string UpstreamOrderId;
        public decimal Stake;
        public decimal Odds;
        public DateTime BetAt;
        public bool Duplicate;
        public string AccountBalance;
        public string AccountBetAmount;
        public string AccountWinLoss;
        /// <summary>
        /// Defaults to one when the result does not set it.
        /// </summary>
        public int AccountOrderDelta = 1;
        public string OrderId;
        public string RouteLine;
        public string UpstreamAccount;
        public string SettlementState;

        /// <summary>
        /// Case-insensitive, so "success" also counts; a null State gives false.
        /// </summary>
        public bool Success { get { return string.Equals(State, "SUCCESS", StringComparison.OrdinalIgnoreCase); } }

        /// <summary>
        /// Copies every field as it is and replaces only Duplicate.
        /// </summary>
        public UpstreamSubmissionResult Copy(bool duplicate)
        {
            return new UpstreamSubmissionResult
            {
                RequestId = RequestId,
                IdempotencyKey = IdempotencyKey,
                State = State,
                Message = Message,
                Lottery = Lottery,
                DrawNumber = DrawNumber,
                PlayKey = PlayKey,
                UpstreamOrderId = UpstreamOrderId,
                Stake = Stake,
                Odds = Odds,
                BetAt = BetAt,
                Duplicate = duplicate,
                AccountBalance = AccountBalance,
                AccountBetAmount = AccountBetAmount,
                AccountWinLoss = AccountWinLoss,
                AccountOrderDelta = AccountOrderDelta,
                OrderId = OrderId,
                RouteLine = RouteLine,
                UpstreamAccount = UpstreamAccount,
                SettlementState = SettlementState
            };
        }
    }

    public sealed class UpstreamSettlementUpdate
    {
        public string IdempotencyKey;
        public string OrderId;
        public string RouteLine;
        public string UpstreamAccount;
        public string UpstreamOrderId;
        public string Status;
        public decimal Stake;
        public decimal? Payout;
        public decimal? Refund;
        public decimal? NetProfit;
        public DateTime BetAt;
        public DateTime SettledAt;
        public long Revision;
    }
}
