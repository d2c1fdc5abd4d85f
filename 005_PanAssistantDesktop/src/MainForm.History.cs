using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using PanAssistant.Services;

namespace PanAssistantDesktop
{
    public sealed partial class MainForm : Form
    {
        /// <summary>The member page of each open line, for the reads its history window makes through the page's login.</summary>
        private readonly Dictionary<string, MemberPageScope> assistantRouteScopes = new Dictionary<string, MemberPageScope>(StringComparer.OrdinalIgnoreCase);
        /// <summary>The platform's bets of each line as read last, cut into pages on request.</summary>
        private readonly Dictionary<string, List<LineBet>> assistantRouteBetListings = new Dictionary<string, List<LineBet>>(StringComparer.OrdinalIgnoreCase);

        private AssistantHistoryForm CreateAssistantHistory(string routeLine)
        {
            AssistantLineProfile profile;
            if (!assistantLineProfiles.TryGetValue(routeLine, out profile))
                profile = new AssistantLineProfile { Id = routeLine, Provider = "", Note = routeLine };
            var form = new AssistantHistoryForm(
                DataDirectory, AssistantHistoryForm.AccountKeyFor(
                    AssistantBusinessCalendar.Default(), DataDirectory, profile),
                profile.Id, profile.Provider,
                async (orderId, ticket) =>
                    await PerformLineTransfer(routeLine, orderId, ticket, true).ConfigureAwait(true),
                async (pageIndex, pageSize) =>
                    await FetchLineBetListing(routeLine, pageIndex, pageSize).ConfigureAwait(true),
                async count =>
                    await GetLineBetListingPage(routeLine, 1, count).ConfigureAwait(true),
                async localId =>
                    await GetLineBetOrderMessage(routeLine, localId).ConfigureAwait(true)) { Font = Font, Icon = Icon };
            ApplyAssistantTheme(form);
            return form;
        }

        /// <summary>Opens the history window of a line; one history window is open at a time.</summary>
        private async void ShowAssistantHistory(string routeLine)
        {
            AssistantHistoryForm form = CreateAssistantHistory(routeLine);
            if (assistantHistoryWindow != null && !assistantHistoryWindow.IsDisposed) assistantHistoryWindow.Close();
            assistantHistoryWindow = form;
            // In design mode, or before the form handle exists, the history window opens
            // modally and loads once shown. Otherwise, loading starts before Show so the first
            // day's data is requested while the window appears.
            if ((Site != null && Site.DesignMode) || !IsHandleCreated)
            {
                form.Shown += async (sender, e) => await form.LoadCurrentDayAsync();
                using (form) form.ShowDialog();
                return;
            }
            var task = form.LoadCurrentDayAsync();
            form.Show(this);
            await task.ConfigureAwait(true);
        }

        /// <summary>
        /// The line's two ledgers (SGWIN and 166), read as the daily failures window reads them:
        /// in each file the last line of an idempotency key wins; unreadable lines are skipped.
        /// </summary>
        internal static List<UpstreamSubmissionResult> ReadLineLedger(string directory, string routeLine)
        {
            var json = new JavaScriptSerializer();
            var items = new List<UpstreamSubmissionResult>();
            foreach (string name in new[] { "upstream-submissions-", "upstream-166-submissions-" })
            {
                string path = Path.Combine(directory, name + SafeRouteFileName(routeLine) + ".jsonl");
                if (!File.Exists(path)) continue;
                var latestByKey = new Dictionary<string, UpstreamSubmissionResult>(StringComparer.OrdinalIgnoreCase);
                foreach (string line in ReadSharedLines(path))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    try
                    {
                        UpstreamSubmissionResult result = ReadSubmissionJournalEntry(json, line);
                        if (result != null && !string.IsNullOrEmpty(result.IdempotencyKey)) latestByKey[result.IdempotencyKey] = result;
                    }
                    catch (ArgumentException) { }
                    catch (InvalidOperationException) { }
                }
                items.AddRange(latestByKey.Values);
            }
            return items;
        }

        /// <summary>The last room receipt of an order on the line, as the order it was sent from, and its message; null when there is none.</summary>
        private static RoomOrder ReadReceiptOrder(string directory, string routeLine, string orderId, out string message)
        {
            message = "";
            string path = Path.Combine(directory, "room-receipts.jsonl");
            if (!File.Exists(path)) return null;
            var json = new JavaScriptSerializer();
            RoomOrder found = null;
            foreach (string line in ReadSharedLines(path))
            {
                string[] cells;
                try { cells = string.IsNullOrWhiteSpace(line) ? null : json.Deserialize<string[]>(line); }
                catch (ArgumentException) { continue; }
                catch (InvalidOperationException) { continue; }
                // Ten-field lines carry no route, so they cannot be matched to a line.
                if (cells == null || cells.Length < 11 || cells[2] != orderId) continue;
                Match route = Regex.Match(cells[8] ?? "", @"\(([^()]+)\)\s*$");
                if (!route.Success || !string.Equals(route.Groups[1].Value, routeLine, StringComparison.OrdinalIgnoreCase)) continue;
                string play = cells[4] ?? "";
                int divider = play.LastIndexOf(" / ", StringComparison.Ordinal);
                decimal amount, transfer;
                decimal.TryParse(cells[6], NumberStyles.Number, CultureInfo.InvariantCulture, out amount);
                decimal.TryParse(cells[9], NumberStyles.Number, CultureInfo.InvariantCulture, out transfer);
                message = cells[10];
                found = new RoomOrder
                {
                    Id = cells[2], Account = cells[3], Content = cells[5], Amount = amount, TransferAmount = transfer,
                    Game = divider < 0 ? play : play.Substring(0, divider), Issue = divider < 0 ? "" : play.Substring(divider + 3),
                    RouteLine = route.Groups[1].Value, RouteName = cells[8].Substring(0, route.Index).Trim()
                };
            }
            return found;
        }

        /// <summary>
        /// Sends a failed order of the line again the way a validated room order goes: through the
        /// line's batch submitter, into the main window's order row and reported to the room. The
        /// order is rebuilt from its receipt (else from its ledger line) so it keeps the
        /// idempotency key it was first sent with (the ticket, when given). An order whose key is
        /// in the ledger with a success, in-flight or uncertain state is refused as a duplicate, and
        /// one whose receipt was not validated is refused with the receipt's reason.
        /// </summary>
        private async Task<UpstreamSubmissionResult> PerformLineTransfer(string routeLine, string orderId, string ticket, bool manual)
        {
            Func<string, UpstreamSubmissionResult> refuse = message => new UpstreamSubmissionResult
            {
                OrderId = orderId, RouteLine = routeLine, IdempotencyKey = ticket, State = "REJECTED", Message = message
            };
            List<UpstreamSubmissionResult> ledger = await Task.Run(() => ReadLineLedger(DataDirectory, routeLine));
            UpstreamSubmissionResult sent = string.IsNullOrEmpty(ticket) ? null : ledger.FirstOrDefault(item => item.IdempotencyKey == ticket);
            if (!string.IsNullOrEmpty(ticket) && (sent == null || sent.OrderId != orderId)) return refuse("本线路账本中没有这笔提交");
            string receiptMessage = "";
            RoomOrder order = await Task.Run(() => ReadReceiptOrder(DataDirectory, routeLine, orderId, out receiptMessage));
            if (order != null && receiptMessage.StartsWith("助手校验未通过", StringComparison.Ordinal)) return refuse(receiptMessage);
            if (order == null && sent != null)
                order = new RoomOrder { Id = sent.OrderId, Account = sent.UpstreamAccount, Game = sent.Lottery, Issue = sent.DrawNumber,
                    Content = sent.PlayKey, Amount = sent.Stake, TransferAmount = sent.Stake, RouteLine = routeLine, RouteName = routeLine };
            if (order == null) return refuse("本机没有这笔注单的记录");
            if (sent != null) order.PlayKey = sent.PlayKey;
            if (!assistantRoutes.ContainsKey(routeLine) || !assistantRouteBatchSubmitters.ContainsKey(routeLine))
                return refuse("线路未打开或没有可用的上游提交模块；本单未重新传输");
            string key;
            try { key = UpstreamSubmissionPlanner.Create(order, assistantRoutes[routeLine](), true).IdempotencyKey; }
            catch (InvalidOperationException exception) { return refuse(exception.Message); }
            if (!string.IsNullOrEmpty(ticket) && key != ticket) return refuse("注单内容与原提交不一致，未重新传输");
            UpstreamSubmissionResult previous = ledger.FirstOrDefault(item => item.IdempotencyKey == key);
            if (previous != null && !AssistantHistoryForm.CanRetransfer(previous.State))
            {
                UpstreamSubmissionResult duplicate = previous.Copy(true);
                duplicate.Message = "账本中本单为 " + previous.State + "，拒绝重复传输";
                return duplicate;
            }
            if (upstreamSubmissionInProgress) return refuse("上游正在提交，请稍后重试");
            UpstreamSubmissionResult result;
            try { result = await SubmitValidatedRoomOrder(order); }
            catch (Exception exception) { result = refuse(exception.Message); result.State = "FAILED"; }
            Log(orderId + "：" + (manual ? "手动" : "") + "重新传输 " + (result.Duplicate ? "重复，已拒绝" : result.Success ? "成功" : "未成功") +
                (string.IsNullOrEmpty(result.Message) ? "" : " · " + result.Message));
            ScheduleDailyFailureRefresh();
            return result;
        }

        /// <summary>Reads the line's bets from its platform through the page's login and returns one page of them.</summary>
        private async Task<LineBetListing> FetchLineBetListing(string routeLine, int pageIndex, int pageSize)
        {
            MemberPageScope scope;
            if (!assistantRouteScopes.TryGetValue(routeLine, out scope) || !scope.accountLoggedIn
                || string.IsNullOrWhiteSpace(scope.loginBaseUrl) || scope.loginCookies == null)
                throw new InvalidOperationException("线路尚未登录，无法读取盘口注单");
            string baseUrl = scope.loginBaseUrl;
            CookieContainer cookies = scope.loginCookies;
            bool is138 = IsSgwinPlatform(scope.platform);
            List<LineBet> bets = await Task.Run(() => is138 ? Read138Bets(baseUrl, cookies) : Read166Bets(baseUrl, cookies));
            assistantRouteBetListings[routeLine] = bets;
            return PageOfBets(bets, pageIndex, pageSize);
        }

        /// <summary>A page of the bets read last; they are read first when none are.</summary>
        private async Task<LineBetListing> GetLineBetListingPage(string routeLine, int pageIndex, int count)
        {
            List<LineBet> bets;
            return assistantRouteBetListings.TryGetValue(routeLine, out bets) ? PageOfBets(bets, pageIndex, count)
                : await FetchLineBetListing(routeLine, pageIndex, count);
        }

        private static LineBetListing PageOfBets(List<LineBet> bets, int pageIndex, int pageSize)
        {
            pageSize = Math.Max(1, pageSize);
            int pageCount = Math.Max(1, (bets.Count + pageSize - 1) / pageSize);
            int index = Math.Min(Math.Max(1, pageIndex), pageCount);
            return new LineBetListing
            {
                PageIndex = index, PageSize = pageSize, PageCount = pageCount, Total = bets.Count, TotalAmount = bets.Sum(bet => bet.Amount),
                Bets = bets.Skip((index - 1) * pageSize).Take(pageSize).ToList()
            };
        }

        /// <summary>The open then the settled bet list of a SGWIN account; a row is one whose first cell is a 28-digit order number.</summary>
        private static List<LineBet> Read138Bets(string baseUrl, CookieContainer cookies)
        {
            var bets = new List<LineBet>();
            foreach (string path in new[] { "/member/bets", "/member/bets?settled=true" })
            {
                string finalUrl;
                string html = HttpGetText(baseUrl.TrimEnd('/') + path, cookies, out finalUrl);
                Uri final;
                if (Uri.TryCreate(finalUrl, UriKind.Absolute, out final) && final.AbsolutePath.IndexOf("login", StringComparison.OrdinalIgnoreCase) >= 0)
                    throw new InvalidOperationException("登录已失效，请重新登录后再读取盘口注单");
                // Columns are found by their headers, so a list with more or fewer columns still reads.
                List<string> headers = Regex.Matches(html ?? "", @"<th[^>]*>([\s\S]*?)</th>", RegexOptions.IgnoreCase)
                    .Cast<Match>().Select(cell => PageText(cell.Groups[1].Value)).ToList();
                foreach (Match row in Regex.Matches(html ?? "", @"<tr[^>]*>([\s\S]*?)</tr>", RegexOptions.IgnoreCase))
                {
                    List<string> cells = Regex.Matches(row.Groups[1].Value, @"<td[^>]*>([\s\S]*?)</td>", RegexOptions.IgnoreCase)
                        .Cast<Match>().Select(cell => PageText(cell.Groups[1].Value)).ToList();
                    if (cells.Count == 0 || !Regex.IsMatch(cells[0], "^[0-9]{28}$") || bets.Any(bet => bet.OrderNo == cells[0])) continue;
                    Func<string, string> column = header => headers.IndexOf(header) >= 0 && headers.IndexOf(header) < cells.Count ? cells[headers.IndexOf(header)] : "";
                    decimal amount;
                    decimal.TryParse(column("金额").Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out amount);
                    bets.Add(new LineBet { OrderNo = cells[0], Game = column("彩种"), Issue = column("期号"), Content = column("内容"), Day = "", Amount = amount, Result = column("结果") });
                }
            }
            return bets;
        }

        /// <summary>Every page of a 166 account's open-bet report (at most 50); the report gives each bet's day and amount.</summary>
        private static List<LineBet> Read166Bets(string baseUrl, CookieContainer cookies)
        {
            var bets = new List<LineBet>();
            Upstream166PendingPage page = null;
            for (int index = 1; index <= 50 && (page == null || index <= page.Pages); index++)
            {
                page = Upstream166Protocol.ReadPendingReport(baseUrl, cookies, index);
                bets.AddRange(page.DayAmounts.Select(bet => new LineBet { OrderNo = "", Game = "", Issue = "", Content = "", Day = bet.Key, Amount = bet.Value, Result = "未结算" }));
            }
            return bets;
        }

        /// <summary>The room receipt and every ledger line of one order of the line, as text.</summary>
        private async Task<string> GetLineBetOrderMessage(string routeLine, string localId)
        {
            string directory = DataDirectory;
            return await Task.Run(() =>
            {
                var lines = new List<string>();
                string receipt;
                RoomOrder order = ReadReceiptOrder(directory, routeLine, localId, out receipt);
                if (order != null)
                    lines.Add("注单：" + order.Id + "    会员：" + order.Account + "\r\n彩种 / 期号：" + order.Game + " / " + order.Issue +
                        "    内容：" + order.Content + "    应传金额：" + order.TransferAmount.ToString("0.##", CultureInfo.InvariantCulture) +
                        "\r\n房间回执：" + receipt);
                foreach (UpstreamSubmissionResult item in ReadLineLedger(directory, routeLine).Where(item => item.OrderId == localId).OrderBy(item => item.BetAt))
                    lines.Add(item.BetAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  上游 " + item.State + "：" +
                        AssistantOrderPresentation.Detail(item.State, item.Message) + (string.IsNullOrEmpty(item.Message) ? "" : "\r\n原始回执：" + item.Message) +
                        (string.IsNullOrEmpty(item.UpstreamOrderId) ? "" : "\r\n盘口单号：" + item.UpstreamOrderId));
                return lines.Count == 0 ? "本机没有注单 " + localId + " 的记录" : string.Join("\r\n\r\n", lines);
            });
        }
    }
}
