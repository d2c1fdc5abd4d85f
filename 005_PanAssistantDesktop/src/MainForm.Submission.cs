using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PanAssistantDesktop
{
    public sealed partial class MainForm : Form
    {
        private sealed class Capture166Result { public bool Succeeded; public string Message; }

        private sealed partial class MemberPageScope
        {
            internal UpstreamSubmissionResult SubmitRoomOrderUpstream(RoomOrder order, int generation)
            {
                return SubmitThroughLine(new[] { order }, generation, upstream138Submitter, orders => new Dictionary<string, UpstreamSubmissionResult> { { order.Id ?? "", Submit138Order(order) } }).Values.First();
            }

            internal IDictionary<string, UpstreamSubmissionResult> SubmitRoomOrdersUpstreamBatch(IList<RoomOrder> orders, int generation)
            {
                return SubmitThroughLine(orders, generation, upstream138Submitter, Submit138Orders);
            }

            internal UpstreamSubmissionResult SubmitRoomOrder166Upstream(RoomOrder order, int generation)
            {
                return SubmitThroughLine(new[] { order }, generation, upstream166Submitter, orders => new Dictionary<string, UpstreamSubmissionResult> { { order.Id ?? "", Submit166Order(order) } }).Values.First();
            }

            internal IDictionary<string, UpstreamSubmissionResult> SubmitRoomOrders166UpstreamBatch(IList<RoomOrder> orders, int generation)
            {
                return SubmitThroughLine(orders, generation, upstream166Submitter, Submit166Orders);
            }

            /// <summary>
            /// Submits through the line's session only while the account lease the caller read is
            /// still the current one. A stale lease or a line that is not logged in sends nothing:
            /// every order is journalled as refused with the reason, so it reaches the daily
            /// failures and the room like any other failure.
            /// </summary>
            private IDictionary<string, UpstreamSubmissionResult> SubmitThroughLine(IList<RoomOrder> orders, int generation, UpstreamSubmitterBase submitter, Func<IList<RoomOrder>, IDictionary<string, UpstreamSubmissionResult>> submit)
            {
                string refusal = generation == accountLease.Generation || generation == accountLease.AuthorizationGeneration
                    ? null : profile.Note + " 登录会话已更换，本单未向上游发送";
                if (refusal == null)
                {
                    try { return submit(orders); }
                    catch (InvalidOperationException exception) { refusal = exception.Message; }
                }
                recordDiagnostic("submission-refused", "orders=" + orders.Count.ToString() + "; reason=" + refusal);
                return submitter.Refuse(orders, CurrentRoute(), refusal);
            }

            /// <summary>
            /// Reads the line's settled bets (138), which the submitter journals, and reports each
            /// settlement once to the room as an upstream event.
            /// </summary>
            internal async Task PollAssistantUpstreamSettlementsAsync(string settledLine, int generation)
            {
                if (upstream138Submitter == null || !accountLoggedIn || generation != accountLease.Generation || page.IsDisposed) return;
                IList<UpstreamSettlementUpdate> updates = await Task.Run(() => Poll138Settlements());
                if (updates.Count == 0) return;
                AssistantRoute route = CurrentRoute();
                UpstreamOrderEvent[] events = updates.Select(update => new UpstreamOrderEvent
                {
                    RequestId = update.OrderId, OrderKey = update.IdempotencyKey, RouteLine = settledLine,
                    RouteId = string.IsNullOrEmpty(route.Id) ? settledLine : route.Id,
                    Account = update.UpstreamAccount, ExpectedUpstreamAccount = update.UpstreamAccount,
                    UpstreamOrderId = update.UpstreamOrderId, Status = update.Status, Stake = update.Stake,
                    Payout = update.Payout, Refund = update.Refund, NetProfit = update.NetProfit,
                    BetAt = update.BetAt, SettledAt = update.SettledAt, Revision = update.Revision,
                    Message = "上游已结算"
                }).ToArray();
                foreach (UpstreamSettlementUpdate update in updates)
                {
                    owner.Log(update.OrderId + "：上游注单 " + update.UpstreamOrderId + " 已结算 " + update.Status + "，派彩 " + (update.Payout ?? 0m).ToString("0.##"));
                    owner.AddTimeline("UPSTREAM_SETTLED", update.OrderId + " · " + update.Status);
                }
                RoomBridgeClient client = owner.roomBridge;
                if (client == null) { owner.Log(profile.Note + " 结算未能回传房间：房间未连接"); return; }
                try { await Task.Run(() => client.ReportUpstreamEvents(events)); }
                catch (Exception exception) { owner.Log(profile.Note + " 结算回传房间失败：" + exception.Message); }
            }

            /// <summary>
            /// Refreshes the account box after accepted bets, once for a burst of batches, and only
            /// while the session that placed them is still the line's session.
            /// </summary>
            internal async Task RefreshAccountAfterSubmission(int generation, int authorizationGeneration)
            {
                int ticket = ++submissionRefreshGeneration;
                await Task.Delay(300);
                if (ticket != submissionRefreshGeneration || page.IsDisposed || !accountLoggedIn || refreshAccountStatus == null
                    || generation != accountLease.Generation || authorizationGeneration != accountLease.AuthorizationGeneration) return;
                await refreshAccountStatus(true);
            }

            /// <summary>A read-only capture of the 166 pages and lottery calls of this session.</summary>
            internal Task<Capture166Result> Capture166Async()
            {
                if (!accountLoggedIn || string.IsNullOrWhiteSpace(loginBaseUrl) || loginCookies == null)
                    return Task.FromResult(new Capture166Result { Succeeded = false, Message = profile.Note + " 尚未登录，无法采集166接口" });
                string captureBase = loginBaseUrl;
                CookieContainer captureCookies = loginCookies;
                List<string> codes = lotteryCatalog.Values.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                string folder = Path.Combine(owner.DataDirectory, "protocol-captures");
                return Task.Run(() =>
                {
                    try { return new Capture166Result { Succeeded = true, Message = "166接口已采集（只读）：" + UpstreamProtocolInspector.Capture166(captureBase, captureCookies, codes, folder).Folder }; }
                    catch (Exception exception) { return new Capture166Result { Succeeded = false, Message = "166接口采集失败：" + exception.Message }; }
                });
            }
        }
    }
}
