/*
 * Polls a room bridge for orders, records each one in the order grid and the per-route records,
 * and sends validated orders upstream in groups that share a route, game and issue. The upstream
 * step uses the batch submitter registered for the route line. It reports successes and failures
 * back to the room separately and refreshes the account balance after fresh successes. The
 * testOrderChecking flag keeps poll rounds from overlapping, and upstreamSubmissionInProgress is
 * true only while a submitter runs. A separate local flow never calls upstream: ForwardClick
 * checks a fixed amount, RouteTimerTick steps the order through its states, and ConfirmClick
 * issues a test receipt.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PanAssistantDesktop
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Runs one polling round in four phases: fetch receipts, build one grid row per receipt,
        /// submit the validated groups upstream, then save and display every receipt. Each outcome
        /// is written to the log, the timeline and the sounds.
        /// </summary>
        private async System.Threading.Tasks.Task PollIsolatedTestOrder()
        {
            // Returns early if a restart is pending, a round is still running, the assistant is
            // paused, or the bridge is missing or not ready; the timer keeps running, so a later
            // tick retries.
            if (assistantUpdateRestartPending || testOrderChecking || roomPaused || roomBridge == null || !roomBridge.Ready)
            {
                return;
            }
            // If the URL, agent or key fields no longer match the bridge, the timer is stopped and
            // polling stays off until the connection is tested again.
            if (!roomBridge.Matches(platformUrl.Text.Trim(), agentId.Text.Trim(), apiKey.Text))
            {
                testOrderTimer.Stop();
                roomBridgeStatus.Text = "连接配置已修改，请重新测试连接";
                return;
            }
            // Invalid settings only skip this tick; the timer is not stopped, so polling resumes
            // once the amounts are corrected.
            if (!CaptureSettingsFromUi(false))
            {
                roomBridgeStatus.Text = "跟投参数无效，请检查金额设置";
                return;
            }
            // Holds the bridge and room id in locals, so a bridge swapped in during the awaits
            // below does not change the client or room used in this round.
            RoomBridgeClient client = roomBridge;
            string room = agentId.Text.Trim();
            // Copies the rules into new RoomRule objects, so the worker threads read a fixed list
            // even if the settings change during the round.
            List<RoomRule> rules = appSettings.Rules.Select(rule => new RoomRule
            {
                Game = rule.Game,
                Enabled = rule.Enabled,
                Minimum = rule.Minimum,
                Maximum = rule.Maximum
            }).ToList();
            // Set only after every early return, so the finally block clears a flag that this call
            // actually set.
            testOrderChecking = true;
            var deliveryWatch = Stopwatch.StartNew();
            try
            {
                // Batch-capable bridges are polled every 100 ms and single-order bridges every
                // 1000 ms.
                testOrderTimer.Interval = client.SupportsBatchOrders ? 100 : 1000;
                var works = new List<RoomSubmissionWork>();
                var receipts = new List<RoomReceipt>();
                if (client.SupportsBatchOrders)
                {
                    // A batch bridge returns all pending receipts in one call, which runs on a
                    // thread-pool thread so the UI stays responsive.
                    receipts.AddRange(await System.Threading.Tasks.Task.Run(() => client.ProcessBatch(rules)));
                }
                else
                {
                    // Without batch support, up to 25 receipts are fetched one at a time; a null
                    // receipt or a pause ends the loop early.
                    for (int batch = 0; batch < 25 && !roomPaused; batch++)
                    {
                        RoomReceipt received = await System.Threading.Tasks.Task.Run(() => client.ProcessNext(rules));
                        if (received == null) break;
                        receipts.Add(received);
                    }
                }
                foreach (RoomReceipt receipt in receipts)
                {
                    RoomOrder order = receipt.Order;
                    // Finds an existing row by matching the room in column 1 and the order id in
                    // column 2, so a receipt seen again updates its row instead of adding a new
                    // one.
                    DataGridViewRow existingRow = roomOrderGrid.Rows.Cast<DataGridViewRow>().FirstOrDefault(item =>
                        Convert.ToString(item.Cells[1].Value) == room &&
                        Convert.ToString(item.Cells[2].Value) == order.Id);
                    // Column layout: 0 is the Beijing-time stamp, 10 is the message column that
                    // later steps overwrite, and 11 is the policy actor or "未记录". Example: Amount
                    // 5 gives "5.00", and Ratio 12.5 with scope S gives "12.5% · S".
                    object[] cells = new object[] {
                        AssistantBeijingNow().ToString("yyyy-MM-dd HH:mm:ss"), room, order.Id,
                        order.Account, order.Game + " / " + order.Issue, order.Content,
                        order.Amount.ToString("0.00"), order.Ratio.ToString("0.##") + "% · " + order.RatioScope,
                        order.RouteName + " (" + order.RouteLine + ")", order.TransferAmount.ToString("0.00"),
                        receipt.Message,
                        string.IsNullOrWhiteSpace(order.PolicyActor) ? "未记录" : order.PolicyActor
                    };
                    // The route record is created before any upstream call and uses the same
                    // timestamp text as the grid row.
                    UpsertAssistantRouteOrder(order, receipt, Convert.ToString(cells[0]));
                    works.Add(new RoomSubmissionWork { Receipt = receipt, Order = order, Cells = cells, ExistingRow = existingRow });
                }
                // Covers only receipt fetching and row building; every group's comparison log
                // reuses this one figure.
                long deliveryMs = deliveryWatch.ElapsedMilliseconds;

                // Only receipts with Outcome "validated" go upstream. They are grouped
                // case-insensitively by SubmissionBatchKey, so orders that share route, game and
                // issue are submitted together.
                foreach (IGrouping<string, RoomSubmissionWork> batch in works
                    .Where(item => item.Receipt.Outcome == "validated")
                    .GroupBy(item => SubmissionBatchKey(item.Order), StringComparer.OrdinalIgnoreCase))
                {
                    List<RoomSubmissionWork> groupWorks = batch.ToList();
                    try
                    {
                        // Pause is checked for each group. Throwing sends the group to the catch
                        // below, which marks every order in it as not submitted.
                        if (roomPaused) throw new InvalidOperationException("助手已暂停；本批次未向上游提交");
                        var submitWatch = Stopwatch.StartNew();
                        // The callback runs inside SubmitValidatedRoomOrders after the route
                        // records are updated and before the room is notified, so grid rows show
                        // upstream results as early as possible.
                        IDictionary<string, UpstreamSubmissionResult> upstreamResults = await SubmitValidatedRoomOrders(groupWorks.Select(item => item.Order).ToList(), accepted =>
                        {
                            foreach (RoomSubmissionWork work in groupWorks)
                            {
                                UpstreamSubmissionResult upstream;
                                if (!accepted.TryGetValue(work.Order.Id, out upstream)) continue;
                                work.Result = upstream;
                                work.Cells[10] = work.Receipt.Message + " · " + DescribeUpstreamResult(upstream);
                                // A missing row is inserted at the top and kept on the work item,
                                // so the final pass updates that row instead of inserting a second
                                // copy.
                                if (work.ExistingRow == null) { roomOrderGrid.Rows.Insert(0, work.Cells); work.ExistingRow = roomOrderGrid.Rows[0]; }
                                else work.ExistingRow.SetValues(work.Cells);
                                work.ExistingRow.Cells[10].Style.ForeColor = upstream.Success ? UiSuccess : UiDanger;
                            }
                            // Appends one JSON line per group, UTF-8 without BOM, with both
                            // timings and the upstream states; any write error is ignored so
                            // logging cannot stop submission.
                            try
                            {
                                File.AppendAllText(System.IO.Path.Combine(DataDirectory, "submission-pipeline.comparison.jsonl"),
                                    new JavaScriptSerializer().Serialize(new {
                                        version = 1, finishedAt = DateTime.UtcNow.ToString("o"),
                                        routeLine = groupWorks[0].Order.RouteLine,
                                        orderIds = groupWorks.Select(item => item.Order.Id).ToArray(),
                                        roomBridgeMs = deliveryMs, upstreamMs = submitWatch.ElapsedMilliseconds,
                                        states = accepted.Values.Select(item => item.State).ToArray()
                                    }) + Environment.NewLine, new UTF8Encoding(false));
                            }
                            catch (Exception) { }
                            Log("批量提交耗时：" + groupWorks.Count.ToString() + "项，收单及确认 " +
                                deliveryMs.ToString() + "ms，上游校验及提交 " +
                                submitWatch.ElapsedMilliseconds.ToString() + "ms（本机计时，不含服务器排队）");
                        });
                        // Every order in the group must have a result in the returned dictionary;
                        // a missing id throws, and the catch below then rewrites the message
                        // column of the whole group.
                        foreach (RoomSubmissionWork work in groupWorks)
                        {
                            if (!upstreamResults.TryGetValue(work.Order.Id, out UpstreamSubmissionResult result))
                                throw new InvalidOperationException("上游批量结果缺少房间单号 " + work.Order.Id);
                            work.Result = result;
                            work.Cells[10] = work.Receipt.Message + " · " + DescribeUpstreamResult(result);
                        }
                    }
                    catch (Exception exception)
                    {
                        // On any error in the group, each order's message column shows "上游未提交"
                        // with the exception text, and one log line is written per order.
                        foreach (RoomSubmissionWork work in groupWorks)
                        {
                            work.Cells[10] = work.Receipt.Message + " · 上游未提交：" + exception.Message;
                            Log(work.Order.Id + "：上游提交未执行：" + exception.Message);
                        }
                    }
                }

                // The final pass covers every receipt, rejected ones included: it saves the row,
                // syncs the route record's message and updates the grid.
                foreach (RoomSubmissionWork work in works)
                {
                    SaveRoomReceipt(work.Cells);
                    List<AssistantOrderRecord> records;
                    if (assistantRouteOrders.TryGetValue(work.Order.RouteLine, out records))
                    {
                        AssistantOrderRecord snapshot = records.FirstOrDefault(item => item.OrderId == work.Order.Id);
                        // The route record gets the final message text, replacing the upstream
                        // description that SubmitValidatedRoomOrders appended.
                        if (snapshot != null) snapshot.Message = Convert.ToString(work.Cells[10]);
                        RefreshAssistantRouteOrders(work.Order.RouteLine);
                    }
                    // Grid rows are shown only for receipts whose timestamp falls in the current
                    // business day; the receipt is saved either way.
                    if (IsAssistantBusinessDay(Convert.ToString(work.Cells[0]), assistantBusinessDay))
                    {
                        DataGridViewRow existingRow = work.ExistingRow;
                        // A row that was never created, or was removed from the grid during the
                        // awaits, is inserted again at the top instead of being updated.
                        if (existingRow == null || !ReferenceEquals(existingRow.DataGridView, roomOrderGrid))
                        {
                            roomOrderGrid.Rows.Insert(0, work.Cells);
                            existingRow = roomOrderGrid.Rows[0];
                        }
                        else
                        {
                            existingRow.SetValues(work.Cells);
                        }
                        // Colour rule: an upstream result is shown in success or danger colour; a
                        // validated order with no result, meaning it was not submitted, is shown
                        // in warning colour; a rejected receipt is shown in danger colour.
                        existingRow.Cells[10].Style.ForeColor = work.Result != null ? (work.Result.Success ? UiSuccess : UiDanger) :
                            work.Receipt.Outcome == "validated" ? UiWarning : UiDanger;
                    }
                    roomBridgeStatus.Text = "房间 " + room + " · 回执已确认 " + DateTime.Now.ToString("HH:mm:ss");
                    Log(work.Order.Id + "：" + work.Receipt.Message + "，后台回执已确认");
                    AddTimeline(work.Receipt.Outcome == "validated" ? "ROOM_VALIDATED" : "ROOM_REJECTED",
                        work.Order.Id + " · " + work.Receipt.Message);
                    // The success sound plays only for an upstream success; rejections,
                    // unsubmitted orders and upstream failures all play the failure sound.
                    if (work.Result != null && work.Result.Success) PlaySuccessfulBetSound();
                    else PlayAssistantSound("投注失败.wav", soundFailure);
                }
            }
            catch (Exception exception)
            {
                // Any error from fetching or final processing ends the round. If the client is no
                // longer ready, polling stops and the connection is marked as lost.
                roomBridgeStatus.Text = exception.Message;
                AddTimeline("ROOM_BRIDGE_RETRY", exception.Message);
                if (!client.Ready)
                {
                    testOrderTimer.Stop();
                    platformState.Text = "● 房间连接失效";
                    platformState.ForeColor = UiDanger;
                    UpdateConnectionStatus();
                }
            }
            finally
            {
                testOrderChecking = false;
                // A heartbeat check requested while the round ran is posted once the flag is
                // cleared, and is skipped if the form has been disposed.
                if (platformVerificationPending && !IsDisposed)
                {
                    platformVerificationPending = false;
                    BeginInvoke(new Action(async () => await CheckPlatformHeartbeat(true)));
                }
            }
        }

        /// <summary>
        /// Builds the grouping key from the trimmed route line, game and issue, with nulls treated
        /// as empty. Example: RouteLine " A ", Game "g", Issue "1" gives "batch|A|g|1". A null
        /// order gets a unique GUID key, so it is never grouped with another order.
        /// </summary>
        private static string SubmissionBatchKey(RoomOrder order)
        {
            if (order == null) return "single|" + Guid.NewGuid().ToString("N");
            return string.Join("|", "batch", (order.RouteLine ?? "").Trim(), (order.Game ?? "").Trim(), (order.Issue ?? "").Trim());
        }

        /// <summary>
        /// Submits a single order. The indexer throws if the result dictionary has no entry for the
        /// order id.
        /// </summary>
        private async System.Threading.Tasks.Task<UpstreamSubmissionResult> SubmitValidatedRoomOrder(RoomOrder order)
        {
            return (await SubmitValidatedRoomOrders(new[] { order }))[order.Id];
        }

        /// <summary>
        /// Every order must resolve to the same route line. The method calls that line's batch
        /// submitter (or makes REJECTED results if there is none), updates the route records, runs
        /// onSubmitted, reports successes and failures to the room, and returns the results keyed
        /// by order id.
        /// </summary>
        private async System.Threading.Tasks.Task<IDictionary<string, UpstreamSubmissionResult>> SubmitValidatedRoomOrders(IList<RoomOrder> orders, Action<IDictionary<string, UpstreamSubmissionResult>> onSubmitted = null)
        {
            // A null or empty list throws instead of returning an empty dictionary.
            if (orders == null || orders.Count == 0) throw new InvalidOperationException("没有可提交的房间注单");
            string routeLine = ResolveAssistantRouteLine(orders[0].RouteLine, orders[0].RouteName);
            if (orders.Any(order => ResolveAssistantRouteLine(order.RouteLine, order.RouteName) != routeLine))
                throw new InvalidOperationException("批量注单不能跨上游线路");
            // assistantRoutes holds factories, so the route is built at call time; an unknown or
            // blank line leaves route null.
            AssistantRoute route = !string.IsNullOrWhiteSpace(routeLine) && assistantRoutes.ContainsKey(routeLine) ? assistantRoutes[routeLine]() : null;
            // The expected upstream account comes from the route when one exists, otherwise from
            // the first order.
            string upstreamAccount = route != null ? route.Account : orders[0].Account;
            IDictionary<string, UpstreamSubmissionResult> results;
            Func<IList<RoomOrder>, IDictionary<string, UpstreamSubmissionResult>> submit;
            // Without a submitter for the line, each order gets a REJECTED result carrying the
            // reason and nothing is sent; the keys are case-insensitive order ids.
            if (string.IsNullOrWhiteSpace(routeLine) || !assistantRouteBatchSubmitters.TryGetValue(routeLine, out submit))
            {
                string reason = "目标线路没有可用的上游提交模块；本单未向上游发送";
                results = orders.ToDictionary(order => order.Id, order => new UpstreamSubmissionResult
                {
                    State = "REJECTED",
                    RequestId = order.Id,
                    Message = reason
                }, StringComparer.OrdinalIgnoreCase);
            }
            else
            {
                // The in-progress flag is cleared in finally even if the submitter throws; that
                // exception propagates to the caller.
                upstreamSubmissionInProgress = true;
                try { results = await System.Threading.Tasks.Task.Run(() => submit(orders.ToList())); }
                finally { upstreamSubmissionInProgress = false; }
            }
            List<AssistantOrderRecord> routeRecords;
            if (assistantRouteOrders.TryGetValue(routeLine, out routeRecords))
            {
                foreach (RoomOrder order in orders)
                {
                    UpstreamSubmissionResult upstream;
                    if (!results.TryGetValue(order.Id, out upstream)) continue;
                    AssistantOrderRecord record = routeRecords.FirstOrDefault(item =>
                        string.Equals(item.OrderId, order.Id, StringComparison.OrdinalIgnoreCase));
                    if (record != null)
                    {
                        // The first pass over the records stores the upstream state, upstream
                        // order id and odds before any room reporting.
                        record.UpstreamState = upstream.State;
                        record.UpstreamOrderId = upstream.UpstreamOrderId;
                        record.UpstreamOdds = upstream.Odds;
                    }
                }
                RefreshAssistantRouteOrders(routeLine);
            }

            // Runs the caller's callback after the records are updated and before reporting, so
            // the UI can show the results even if reporting fails.
            if (onSubmitted != null) onSubmitted(results);
            // Successes include Duplicate results, and each is reported to the room.
            List<KeyValuePair<RoomOrder, UpstreamSubmissionResult>> successes = orders
                .Where(order => results.ContainsKey(order.Id) && results[order.Id].Success)
                .Select(order => new KeyValuePair<RoomOrder, UpstreamSubmissionResult>(order, results[order.Id])).ToList();
            bool reported = false;
            if (successes.Count > 0)
            {
                try
                {
                    RoomBridgeClient client = roomBridge;
                    if (client == null) throw new InvalidOperationException("房间回传连接不可用");
                    UpstreamOrderEvent[] events = successes.Select(item => new UpstreamOrderEvent
                    {
                        RequestId = item.Key.Id,
                        RouteLine = routeLine,
                        RouteId = route != null ? route.Id : item.Key.RouteLine,
                        ExpectedUpstreamAccount = upstreamAccount,
                        State = item.Value.State,
                        Stake = item.Value.Stake,
                        Odds = item.Value.Odds,
                        UpstreamOrderId = item.Value.UpstreamOrderId,
                        BetAt = item.Value.BetAt,
                        AccountBalance = item.Value.AccountBalance,
                        AccountBetAmount = item.Value.AccountBetAmount,
                        AccountWinLoss = item.Value.AccountWinLoss,
                        AccountOrderDelta = item.Value.AccountOrderDelta,
                        Message = item.Value.Message
                    }).ToArray();
                    await System.Threading.Tasks.Task.Run(() => client.ReportUpstreamEvents(events));
                    reported = true;
                }
                catch (Exception exception)
                {
                    // If reporting fails, the results are still returned as successes; the failure
                    // is only appended to each message and logged, and no retry happens here.
                    foreach (KeyValuePair<RoomOrder, UpstreamSubmissionResult> item in successes)
                    {
                        item.Value.Message += "；房间回传失败：" + exception.Message + "（幂等账本已阻止重复下注）";
                        Log(item.Key.Id + "：上游已接单，但房间回传失败：" + exception.Message);
                    }
                }
                // Duplicate hits are left out of the account refresh. Example: fresh stakes 10 and
                // 20 plus one duplicate give Stake 30 and AccountOrderDelta 2, with balance fields
                // taken from the last fresh result.
                List<UpstreamSubmissionResult> successful = successes.Select(item => item.Value).Where(item => !item.Duplicate).ToList();
                if (successful.Count > 0)
                {
                    UpstreamSubmissionResult last = successful.Last();
                    UpstreamSubmissionResult aggregate = new UpstreamSubmissionResult
                    {
                        State = "SUCCESS",
                        Stake = successful.Sum(item => item.Stake),
                        BetAt = last.BetAt,
                        AccountBalance = last.AccountBalance,
                        AccountBetAmount = last.AccountBetAmount,
                        AccountWinLoss = last.AccountWinLoss,
                        AccountOrderDelta = successful.Count
                    };
                    Func<UpstreamSubmissionResult, System.Threading.Tasks.Task> refreshAccount;
                    if (assistantRouteAccountRefreshers.TryGetValue(routeLine, out refreshAccount))
                    {
                        // Fire-and-forget: submission does not wait for the account refresh.
                        RefreshAccountAfterSubmission(refreshAccount, aggregate);
                    }
                }
            }

            // Failures are reported with state UNKNOWN kept as is and every other state sent as
            // REJECTED; for example, "FAILED" is reported as "REJECTED".
            List<KeyValuePair<RoomOrder, UpstreamSubmissionResult>> failures = orders
                .Where(order => results.ContainsKey(order.Id) && !results[order.Id].Success)
                .Select(order => new KeyValuePair<RoomOrder, UpstreamSubmissionResult>(order, results[order.Id])).ToList();
            bool failuresReported = false;
            if (failures.Count > 0)
            {
                try
                {
                    RoomBridgeClient client = roomBridge;
                    if (client == null) throw new InvalidOperationException("房间回传连接不可用");
                    UpstreamOrderEvent[] events = failures.Select(item => new UpstreamOrderEvent
                    {
                        RequestId = item.Key.Id,
                        RouteLine = routeLine,
                        RouteId = route != null ? route.Id : item.Key.RouteLine,
                        ExpectedUpstreamAccount = upstreamAccount,
                        State = item.Value.State == "UNKNOWN" ? "UNKNOWN" : "REJECTED",
                        Stake = item.Value.Stake,
                        Odds = item.Value.Odds,
                        UpstreamOrderId = item.Value.UpstreamOrderId,
                        BetAt = item.Value.BetAt,
                        AccountBalance = item.Value.AccountBalance,
                        AccountBetAmount = item.Value.AccountBetAmount,
                        AccountWinLoss = item.Value.AccountWinLoss,
                        AccountOrderDelta = item.Value.AccountOrderDelta,
                        Message = item.Value.Message
                    }).ToArray();
                    await System.Threading.Tasks.Task.Run(() => client.ReportUpstreamEvents(events));
                    failuresReported = true;
                }
                catch (Exception exception)
                {
                    foreach (KeyValuePair<RoomOrder, UpstreamSubmissionResult> item in failures)
                    {
                        item.Value.Message += "；上游失败状态未能回传房间：" + exception.Message;
                    }
                }
            }
            // A second pass appends the upstream description to each record's message now that the
            // reporting notes are in the result messages.
            if (assistantRouteOrders.TryGetValue(routeLine, out routeRecords))
            {
                foreach (RoomOrder order in orders)
                {
                    UpstreamSubmissionResult upstream;
                    if (!results.TryGetValue(order.Id, out upstream)) continue;
                    AssistantOrderRecord record = routeRecords.FirstOrDefault(item =>
                        string.Equals(item.OrderId, order.Id, StringComparison.OrdinalIgnoreCase));
                    if (record != null) record.Message = record.Message + " · " + DescribeUpstreamResult(upstream);
                }
            }
            RefreshAssistantRouteOrders(routeLine);

            foreach (RoomOrder order in orders)
            {
                UpstreamSubmissionResult result;
                if (!results.TryGetValue(order.Id, out result)) continue;
                if (result.Success)
                {
                    Log(order.Id + "：上游已接单 " + result.UpstreamOrderId + "，赔率 " + result.Odds.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture) +
                        (reported ? "，已回传房间" : "，待补回传"));
                    AddTimeline("UPSTREAM_ACCEPTED", order.Id + " · " + result.UpstreamOrderId + (result.Duplicate ? " · 幂等命中" : ""));
                }
                else
                {
                    // The "已回传房间" note is added only when the batch of failure events was sent
                    // without error.
                    if (failuresReported) result.Message += "（已回传房间）";
                    Log(order.Id + "：" + DescribeUpstreamResult(result));
                    // Message text decides the closed case. Event precedence is UNKNOWN, then
                    // closed, then REJECTED, then FAILED, the same order UpstreamFailureCategory
                    // uses.
                    bool closed = result.Message.IndexOf("现已关盘", StringComparison.Ordinal) >= 0 || result.Message.IndexOf("当前尚未开盘", StringComparison.Ordinal) >= 0;
                    string eventName = result.State == "UNKNOWN" ? "UPSTREAM_UNKNOWN" : closed ? "UPSTREAM_CLOSED" : result.State == "REJECTED" ? "UPSTREAM_REJECTED" : "UPSTREAM_FAILED";
                    AddTimeline(eventName, order.Id + " · " + result.Message);
                }
            }
            return results;
        }

        /// <summary>
        /// Declared async void so callers need not await it. Errors are caught here and logged only
        /// while the form exists.
        /// </summary>
        private async void RefreshAccountAfterSubmission(Func<UpstreamSubmissionResult, System.Threading.Tasks.Task> refreshAccount, UpstreamSubmissionResult result)
        {
            try { await refreshAccount(result); }
            catch (Exception exception) { if (!IsDisposed) Log("上游成功，但账户信息刷新失败：" + exception.Message); }
        }

        /// <summary>
        /// Maps a result to "unknown", "closed", "rejected" or "failed", and a null result to
        /// "failed".
        /// </summary>
        private static string UpstreamFailureCategory(UpstreamSubmissionResult result)
        {
            if (result == null) return "failed";
            if (result.State == "UNKNOWN") return "unknown";
            if ((result.Message ?? "").IndexOf("现已关盘", StringComparison.Ordinal) >= 0 ||
                (result.Message ?? "").IndexOf("当前尚未开盘", StringComparison.Ordinal) >= 0)
                return "closed";
            return result.State == "REJECTED" ? "rejected" : "failed";
        }

        /// <summary>
        /// A success shows the upstream id and odds to four places in invariant culture, so 1.95
        /// shows as "1.9500". Its message is appended unless it is exactly "上游已接单".
        /// </summary>
        private static string DescribeUpstreamResult(UpstreamSubmissionResult result)
        {
            if (result == null) return "上游无结果";
            if (result.Success) return "上游成功：" + result.UpstreamOrderId + " @ " +
                result.Odds.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture) +
                (result.Duplicate ? "（幂等命中）" : "") + (result.Message != "上游已接单" ? " · " + result.Message : "");
            if (result.State == "UNKNOWN") return "上游结果未知，已禁止自动重试：" + result.Message;
            return "上游" + result.State + "：" + result.Message;
        }
        /// <summary>
        /// Local rule check only: a fixed amount of 100 is checked against the 极速赛车 rule, and no
        /// upstream call is made. It does nothing when no current order is set or the settings are
        /// invalid.
        /// </summary>
        private void ForwardClick(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(currentOrderId)) return;
            if (!CaptureSettingsFromUi(true)) return;
            BetRule gameRule = appSettings.Rules.FirstOrDefault(item => string.Equals(item.Game, "极速赛车", StringComparison.OrdinalIgnoreCase));
            if (gameRule == null || !gameRule.Enabled)
            {
                SetOrderState("REJECTED", UiDanger);
                AddTimeline("REJECTED", "极速赛车未启用，订单已被跟投规则拒绝");
                Log("订单被拒绝：极速赛车未启用");
                if (soundFailure.Checked) PlayAssistantSound("投注失败.wav", soundFailure);
                return;
            }
            decimal amount = 100m;
            // Both bounds are inclusive. Example: with Minimum 10 and Maximum 50, the amount of
            // 100 is rejected.
            if (amount < gameRule.Minimum || amount > gameRule.Maximum)
            {
                SetOrderState("REJECTED", UiDanger);
                AddTimeline("REJECTED", "订单金额100不在允许范围 " + FormatDecimal(gameRule.Minimum) + " - " + FormatDecimal(gameRule.Maximum));
                Log("订单被拒绝：金额超出极速赛车规则范围");
                if (soundFailure.Checked) PlayAssistantSound("投注失败.wav", soundFailure);
                return;
            }

            // Resets the step counter and delay before the timer starts; both buttons stay
            // disabled until the flow ends.
            routeStep = 0;
            routeDelayRemaining = appSettings.DelayedTransfer ? appSettings.DelaySeconds : 0;
            forwardButton.Enabled = false;
            receiveButton.Enabled = false;
            // The split is only announced, not performed. Example: SplitAmount 30 gives
            // Ceiling(100/30) = 4 parts.
            if (appSettings.SplitOrders && amount > gameRule.SplitAmount)
            {
                int parts = (int)Math.Ceiling(amount / gameRule.SplitAmount);
                AddTimeline("SPLIT_READY", "订单将按每笔不超过 " + FormatDecimal(gameRule.SplitAmount) + " 拆为 " + parts.ToString() + " 笔");
            }
            SetOrderState(routeDelayRemaining > 0 ? "DELAYED" : "VALIDATING", UiWarning);
            AddTimeline(routeDelayRemaining > 0 ? "DELAYED" : "VALIDATING", routeDelayRemaining > 0 ? "按设置延时 " + routeDelayRemaining.ToString() + " 秒后处理" : "金额与彩种规则校验通过");
            routeTimer.Start();
        }
        /// <summary>
        /// Each tick first counts the delay down by one; after that, ticks advance to QUEUED, then
        /// OPENING_UPSTREAM, then stop the timer and enable confirmation. Example: a delay of 2
        /// takes five ticks in total.
        /// </summary>
        private void RouteTimerTick(object sender, EventArgs e)
        {
            if (routeDelayRemaining > 0)
            {
                routeDelayRemaining--;
                SetOrderState("DELAYED " + routeDelayRemaining.ToString() + "s", UiWarning);
                if (routeDelayRemaining == 0) AddTimeline("DELAY_COMPLETE", "延时结束，进入执行队列");
                return;
            }
            routeStep++;
            if (routeStep == 1) { SetOrderState("QUEUED", UiWarning); AddTimeline("QUEUED", "订单进入本地单线程执行队列"); return; }
            if (routeStep == 2) { SetOrderState("OPENING_UPSTREAM", UiWarning); AddTimeline("OPENING_UPSTREAM", "检查 " + upstreamAlias.Text + " 的独立登录会话"); return; }
            if (routeStep >= 3)
            {
                routeTimer.Stop();
                SetOrderState("READY_FOR_CONFIRMATION", UiSuccess);
                AddTimeline("READY_FOR_CONFIRMATION", "本地规则处理完成，等待人工核对；正式提交接口尚未配置");
                confirmButton.Enabled = true;
                Log("订单已到人工确认阶段：" + currentOrderId);
            }
        }
        private void ConfirmClick(object sender, EventArgs e)
        {
            // Nothing changes unless the user answers Yes.
            if (MessageBox.Show("当前只验证连接、线路与风控规则，不会产生真实投注。确认生成测试回执？", "人工确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            confirmButton.Enabled = false;
            SetOrderState("SUBMITTING", UiWarning);
            AddTimeline("SUBMITTING", "生成本地测试回执，不调用上游投注接口");
            // A one-shot 650 ms timer stops and disposes itself on its first tick, then marks the
            // order REPORTED and re-enables receiving.
            Timer timer = new Timer { Interval = 650 };
            timer.Tick += (_, __) => { timer.Stop(); timer.Dispose(); SetOrderState("REPORTED", UiSuccess); AddTimeline("ACCEPTED", "本地规则验证成功，已生成测试回执"); AddTimeline("REPORTED", "测试结果已写入运行日志"); receiveButton.Enabled = true; Log("订单规则验证完成：" + currentOrderId); PlaySuccessfulBetSound(); };
            timer.Start();
        }
        /// <summary>
        /// Adds the newest entry at the top with the local time; it does nothing while timeline is
        /// null.
        /// </summary>
        private void AddTimeline(string state, string description)
        {
            if (timeline == null) return;
            ListViewItem item = new ListViewItem(DateTime.Now.ToString("HH:mm:ss"));
            item.SubItems.Add(state); item.SubItems.Add(description);
            timeline.Items.Insert(0, item);
        }
        private void SetOrderState(string state, Color color)
        {
            orderState.Text = "状态：" + state; orderState.ForeColor = color;
        }
    }
}
