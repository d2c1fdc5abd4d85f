/*
 * Builds the day's list of follow-bet results and drives the self-update flow for the main form.
 * ReadAssistantRecords merges two sources into one list: the room receipt ledger, read through
 * ReadSharedLines, and the upstream submission journals, each line parsed by
 * ReadSubmissionJournalEntry. ShowFailureDetail displays one entry from that list. The update path
 * starts with a 5-second timer that calls CheckAssistantUpdates. That leads to
 * OfferAssistantUpdate and then DownloadAndInstallAssistantUpdate, which hands off to an updater
 * process through files and closes the form. The update methods coordinate through shared flags
 * (checking, downloading, notified version, restart pending) and wait on
 * CanRestartForAssistantUpdate before any restart.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PanAssistantDesktop
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Works in two passes. Receipt lines are deduplicated per room, route and order, then cut
        /// to the business day. Each journal file is then collapsed to the latest line per
        /// idempotency key and grouped per route and order. Each group either overwrites the state
        /// and message of matching receipts or adds a ledger-only entry. Unless includeAll is set,
        /// only entries in a non-empty state other than SUCCESS, PENDING or QUEUED are returned,
        /// newest first.
        /// </summary>
        private static DailyFailureReadResult ReadAssistantRecords(string directory, DateTime day, string room,
                                                                    bool includeAll)
        {
            var readResult = new DailyFailureReadResult();
            var entries = new Dictionary<string, AssistantFailureEntry>(StringComparer.OrdinalIgnoreCase);
            // Holds every route|order pair seen in the receipt file, before the room and day
            // filters. A journal group already present in the ledger is therefore never re-added
            // as a ledger-only entry just because its receipt was filtered out.
            var ledgerRoutes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var json = new JavaScriptSerializer();
            string receiptPath = Path.Combine(directory, "room-receipts.jsonl");
            if (File.Exists(receiptPath)) foreach (string line in ReadSharedLines(receiptPath))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                try
                {
                    string[] fields = json.Deserialize<string[]>(line);
                    if (fields == null) continue;
                    // A 10-field row has no route column at index 8. An empty string is inserted
                    // there so that the old fields 8 and 9 move to 9 and 10, where amount and
                    // message are read below.
                    if (fields.Length == 10) fields = new[] { fields[0], fields[1], fields[2], fields[3], fields[4],
                        fields[5], fields[6], fields[7], "", fields[8], fields[9] };
                    // An 11-field row gets a fixed twelfth value appended so that all accepted
                    // rows have 12 cells. Index 11 is not read in this method.
                    if (fields.Length == 11) fields = fields.Concat(new[] { "历史记录" }).ToArray();
                    if (fields.Length != 12) { readResult.Unreadable++; continue; }
                    DateTime time;
                    if (!DateTime.TryParseExact(fields[0], "yyyy-MM-dd HH:mm:ss",
                                                CultureInfo.InvariantCulture, DateTimeStyles.None, out time))
                    {
                        readResult.Unreadable++;
                        continue;
                    }
                    // The route line is the trailing parenthesised text of fields[8]. For example,
                    // "Main (L2)" gives RouteLine "L2" and RouteName "Main". Without parentheses,
                    // RouteLine is empty and RouteName is the whole field.
                    var routeMatch = Regex.Match(fields[8] ?? "", @"\(([^()]+)\)\s*$");
                    // Recorded before the room filter so journal groups from filtered-out rooms
                    // are still recognised as known to the ledger.
                    ledgerRoutes.Add((routeMatch.Success ? routeMatch.Groups[1].Value : "") + "|" + fields[2]);
                    if (!string.IsNullOrEmpty(room) && fields[1] != room) continue;
                    string play = fields[4] ?? "";
                    // Splits the play text on its last " / " into game and issue. "X / 1234" gives
                    // Game "X" and Issue "1234". Text without the divider gives Issue "-".
                    int divider = play.LastIndexOf(" / ", StringComparison.Ordinal);
                    // When the message carries no restored upstream state, the text decides. It
                    // becomes PENDING if it contains "通过" but neither "未通过" nor "未提交", and FAILED
                    // otherwise. The "未通过" check is needed because that text itself contains "通过".
                    string state = ExtractRestoredUpstreamState(fields[10]);
                    if (string.IsNullOrEmpty(state)) state = (fields[10] ?? "").Contains("通过") && !(fields[10] ?? "").Contains("未通过")
                        && !(fields[10] ?? "").Contains("未提交") ? "PENDING" : "FAILED";
                    decimal amount, original;
                    // A failed TryParse leaves the amount at 0 rather than skipping the row.
                    decimal.TryParse(fields[9], NumberStyles.Number, CultureInfo.InvariantCulture, out amount);
                    decimal.TryParse(fields[6], NumberStyles.Number, CultureInfo.InvariantCulture, out original);
                    var entry = new AssistantFailureEntry {
                        Time = time, Room = fields[1], OrderId = fields[2], Account = fields[3],
                        RouteLine = routeMatch.Success ? routeMatch.Groups[1].Value : "",
                        RouteName = routeMatch.Success ? fields[8].Substring(0, routeMatch.Index).Trim() : fields[8],
                        Game = divider < 0 ? play : play.Substring(0, divider),
                        Issue = divider < 0 ? "-" : play.Substring(divider + 3),
                        Content = CleanAssistantOrderContent(fields[5]), Amount = amount, OriginalAmount = original,
                        State = state, Message = fields[10], ReceiptCells = fields
                    };
                    // Later lines with the same room|route|order key replace earlier ones, so the
                    // entry keeps the latest content.
                    string key = fields[1] + "|" + entry.RouteLine + "|" + fields[2];
                    AssistantFailureEntry existing;
                    // The entry keeps the earliest time seen for its key. Receipts at 10:00 then
                    // 10:05 store the 10:05 content with time 10:00. The first receipt cell is
                    // rewritten to match.
                    if (entries.TryGetValue(key, out existing) && existing.Time < entry.Time) {
                        entry.Time = existing.Time; entry.ReceiptCells[0] = existing.Time.ToString("yyyy-MM-dd HH:mm:ss");
                    }
                    entries[key] = entry;
                }
                catch (ArgumentException) { readResult.Unreadable++; }
                catch (InvalidOperationException) { readResult.Unreadable++; }
            }
            // The day filter runs after deduplication, so the earliest time of each key decides
            // which business day it belongs to.
            entries = entries.Where(pair => IsAssistantBusinessDay(pair.Value.Time, day))
                .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
            if (Directory.Exists(directory)) foreach (string file in Directory.EnumerateFiles(
                directory, "upstream-*submissions-*.jsonl"))
            {
                string name = Path.GetFileName(file);
                // The glob also matches side files with these suffixes. They are skipped because
                // they are not submission journals.
                if (name.EndsWith(".timings.jsonl") || name.EndsWith(".receipts.jsonl")
                    || name.EndsWith(".comparison.jsonl")) continue;
                // Built per file. A later line with the same idempotency key supersedes the
                // earlier one, so each submission contributes only its latest state.
                var latestByKey = new Dictionary<string, UpstreamSubmissionResult>(StringComparer.OrdinalIgnoreCase);
                foreach (string line in ReadSharedLines(file))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    try
                    {
                        UpstreamSubmissionResult result = ReadSubmissionJournalEntry(json, line);
                        // A line with no idempotency key cannot be deduplicated, so it is counted
                        // as unreadable.
                        if (result == null || string.IsNullOrEmpty(result.IdempotencyKey))
                        {
                            readResult.Unreadable++;
                            continue;
                        }
                        latestByKey[result.IdempotencyKey] = result;
                    }
                    catch (ArgumentException) { readResult.Unreadable++; }
                    catch (InvalidOperationException) { readResult.Unreadable++; }
                }
                // Submissions without an order id are dropped. The rest are grouped per route and
                // order, because one order can span several submissions.
                foreach (var group in latestByKey.Values.Where(item => !string.IsNullOrEmpty(item.OrderId))
                    .GroupBy(item => item.RouteLine + "|" + item.OrderId, StringComparer.OrdinalIgnoreCase))
                {
                    var items = group.ToList();
                    UpstreamSubmissionResult first = items[0];
                    // Sets the group's state by precedence: all SUCCESS gives SUCCESS; any SENDING
                    // or UNKNOWN gives UNKNOWN; any PENDING or QUEUED gives PENDING; otherwise the
                    // first non-success state. SUCCESS plus FAILED gives FAILED. SUCCESS, QUEUED
                    // and FAILED gives PENDING.
                    string state = items.All(item => item.State == "SUCCESS") ? "SUCCESS"
                        : items.Any(item => item.State == "SENDING" || item.State == "UNKNOWN") ? "UNKNOWN"
                        : items.Any(item => item.State == "PENDING" || item.State == "QUEUED") ? "PENDING"
                        : items.First(item => item.State != "SUCCESS").State;
                    // Joins the distinct non-empty messages of the group.
                    string message = string.Join("；", items.Select(item => item.Message).Where(item =>
                        !string.IsNullOrEmpty(item)).Distinct());
                    // Matches receipts by order and route in any room. Every match takes the
                    // journal state and message, which replace the state derived from the receipt
                    // text.
                    AssistantFailureEntry[] receipts = entries.Values.Where(entry =>
                        entry.OrderId == first.OrderId && entry.RouteLine == first.RouteLine).ToArray();
                    if (receipts.Length > 0) foreach (AssistantFailureEntry entry in receipts) {
                        entry.State = state;
                        entry.Message = message;
                    }
                    else if (IsAssistantBusinessDay(first.BetAt, day) && (!includeAll || string.IsNullOrEmpty(room))
                             && !ledgerRoutes.Contains(first.RouteLine + "|" + first.OrderId))
                        entries["ledger|" + first.RouteLine + "|" + first.OrderId] = new AssistantFailureEntry {
                            Time = items.Min(item => item.BetAt),
                            Room = "", OrderId = first.OrderId, RouteLine = first.RouteLine, RouteName = first.RouteLine,
                            Account = first.UpstreamAccount, Game = first.Lottery, Issue = first.DrawNumber,
                            Content = string.Join("; ", items.Select(item => item.PlayKey)),
                            Amount = items.Sum(item => item.Stake), OriginalAmount = items.Sum(item => item.Stake),
                            State = state, Message = message
                        };
                }
            }
            // Without includeAll, failed, unknown and any other unfinished states remain. Entries
            // with an empty state are dropped too.
            readResult.Entries = entries.Values
                .Where(entry => includeAll || (!string.IsNullOrEmpty(entry.State) &&
                    entry.State != "SUCCESS" && entry.State != "PENDING" && entry.State != "QUEUED"))
                .OrderByDescending(entry => entry.Time).ToList();
            return readResult;
        }

        /// <summary>
        /// Reads two line formats. A line without "idempotency_key" is deserialized straight into
        /// the result type; if its BetAt comes back as UTC, it is shifted by BeijingOffset and
        /// marked Unspecified so it compares with the ledger's wall-clock times. A keyed line is
        /// read field by field: missing keys become empty strings, an unparsable bet_at stays
        /// DateTime.MinValue, and stake stays 0. Deserialization exceptions reach the caller, which
        /// counts them.
        /// </summary>
        private static UpstreamSubmissionResult ReadSubmissionJournalEntry(JavaScriptSerializer json,
                                                                               string line)
        {
            var data = json.Deserialize<Dictionary<string, object>>(line);
            if (data == null) return null;
            if (!data.ContainsKey("idempotency_key"))
            {
                UpstreamSubmissionResult legacy = json.Deserialize<UpstreamSubmissionResult>(line);
                if (legacy != null && legacy.BetAt.Kind == DateTimeKind.Utc)
                    legacy.BetAt = DateTime.SpecifyKind(legacy.BetAt.Add(BeijingOffset), DateTimeKind.Unspecified);
                return legacy;
            }
            Func<string, string> at = key => data.ContainsKey(key)
                ? Convert.ToString(data[key], CultureInfo.InvariantCulture) : "";
            DateTime betAt;
            DateTime.TryParseExact(at("bet_at"), "yyyy-MM-dd HH:mm:ss",
                                   CultureInfo.InvariantCulture, DateTimeStyles.None, out betAt);
            decimal stake;
            decimal.TryParse(at("stake"), NumberStyles.Number, CultureInfo.InvariantCulture, out stake);
            // State is upper-cased so that lower-case journal values match the SUCCESS, PENDING
            // and similar comparisons made by the caller.
            return new UpstreamSubmissionResult {
                IdempotencyKey = at("idempotency_key"), State = at("state").ToUpperInvariant(),
                Message = at("message"), Lottery = at("lottery"), DrawNumber = at("draw_number"),
                PlayKey = at("play_key"), OrderId = at("order_id"), RouteLine = at("route_line"),
                UpstreamAccount = at("upstream_account"), Stake = stake, BetAt = betAt
            };
        }

        /// <summary>
        /// Lazy iterator. The file is opened only when enumeration starts and is closed when
        /// enumeration ends or the enumerator is disposed. FileShare.ReadWrite lets it read a file
        /// that another writer still holds open.
        /// </summary>
        private static IEnumerable<string> ReadSharedLines(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                                                FileShare.ReadWrite))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                string line;
                while ((line = reader.ReadLine()) != null) yield return line;
            }
        }

        /// <summary>
        /// Opens a modal read-only dialog. It shows the entry's message twice: once interpreted by
        /// AssistantOrderPresentation.Detail and once raw. The owner is the visible history window,
        /// else the visible daily failures window, else the main form, so the dialog centres over
        /// whichever window is showing.
        /// </summary>
        private void ShowFailureDetail(AssistantFailureEntry entry)
        {
            using (var dialog = new Form { Text = "跟投结果详情", Size = new Size(760, 410),
                StartPosition = FormStartPosition.CenterParent, Font = Font, Icon = Icon })
            {
                var box = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
                                        ScrollBars = ScrollBars.Vertical,
                                        Text = "房间：" + entry.Room + "    线路：" + entry.RouteName +
                                            "\r\n注单：" + entry.OrderId + "\r\n会员：" + entry.Account +
                                            "\r\n彩种 / 期号：" + entry.Game + " / " + entry.Issue +
                                            "\r\n内容：" + entry.Content + "\r\n应传金额：" +
                                            entry.Amount.ToString("0.##") + "\r\n\r\n" +
                                            AssistantOrderPresentation.Detail(entry.State, entry.Message) +
                                            "\r\n\r\n原始回执：\r\n" + entry.Message };
                dialog.Controls.Add(box);
                ApplyAssistantTheme(dialog);
                dialog.ShowDialog(assistantHistoryWindow != null && !assistantHistoryWindow.IsDisposed && assistantHistoryWindow.Visible
                    ? assistantHistoryWindow
                    : (dailyFailuresWindow != null && !dailyFailuresWindow.IsDisposed && dailyFailuresWindow.Visible
                        ? dailyFailuresWindow : this));
            }
        }

        /// <summary>
        /// A restart is allowed only when no test-order check, upstream submission or platform
        /// check is running. Update offers and the updater handoff both wait on this.
        /// </summary>
        private bool CanRestartForAssistantUpdate()
        {
            return !testOrderChecking && !upstreamSubmissionInProgress && !platformChecking;
        }

        /// <summary>
        /// Every 5-second tick first skips while a check or download is running. It then offers an
        /// already-found update that has not been offered yet, once the app is idle. Otherwise it
        /// checks for updates when the next-check time has passed. The timer starts only when
        /// neither environment variable is set, and it is disposed together with the form.
        /// </summary>
        private void InitializeAssistantUpdates()
        {
            assistantUpdateTimer.Interval = 5000;
            assistantUpdateTimer.Tick += async delegate
            {
                if (assistantUpdateChecking || assistantUpdateDownloading || IsDisposed) return;
                if (assistantAvailableUpdate != null && assistantUpdateNotifiedVersion != assistantAvailableUpdate.version
                    && CanRestartForAssistantUpdate())
                {
                    await OfferAssistantUpdate(assistantAvailableUpdate);
                    return;
                }
                if (DateTime.UtcNow >= assistantNextUpdateCheck) await CheckAssistantUpdates(false);
            };
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PAN_ASSISTANT_DATA_DIR"))
                && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PAN_ASSISTANT_PREVIEW_TITLE")))
                assistantUpdateTimer.Start();
            Disposed += delegate { assistantUpdateTimer.Dispose(); };
        }

        /// <summary>
        /// A manual check reports every outcome in a message box. An automatic check only logs
        /// failures.
        /// </summary>
        private async Task CheckAssistantUpdates(bool manual)
        {
            if (assistantUpdateChecking || assistantUpdateDownloading)
            {
                if (manual) MessageBox.Show(this, "正在检查或下载更新，请稍候。", "检查更新");
                return;
            }
            assistantUpdateChecking = true;
            // The next automatic check is scheduled before the request, so a failed check also
            // waits a minute before retrying.
            assistantNextUpdateCheck = DateTime.UtcNow.AddMinutes(1);
            if (assistantUpdateButton != null) assistantUpdateButton.Enabled = false;
            try
            {
                // The release query runs on the thread pool. The await resumes on the UI thread,
                // so the form fields below are updated there.
                AssistantUpdateRelease release = await Task.Run(() => AssistantUpdateProtocol.ReadLatest());
                // The form may have closed while the query ran.
                if (IsDisposed) return;
                if (!AssistantUpdateProtocol.IsNewer(release.version, Assembly.GetExecutingAssembly().GetName().Version))
                {
                    // Clearing the stored release stops the timer from offering a version that is
                    // no longer newer.
                    assistantAvailableUpdate = null;
                    if (assistantUpdateButton != null)
                        assistantUpdateButton.ForeColor = Color.FromArgb(24, 60, 94);
                    if (manual) MessageBox.Show(this, "当前已是最新版本（" +
                        Assembly.GetExecutingAssembly().GetName().Version.ToString(3) + "）。", "检查更新");
                    return;
                }
                assistantAvailableUpdate = release;
                if (assistantUpdateButton != null)
                {
                    assistantUpdateButton.ForeColor = UiSuccess;
                    assistantUpdateButton.AccessibleDescription = "发现新版本 " + release.version + "，点击更新";
                }
                // While busy, the release stays stored and the timer offers it once
                // CanRestartForAssistantUpdate allows.
                if (!CanRestartForAssistantUpdate())
                {
                    if (manual) MessageBox.Show(this, "发现新版本 " + release.version +
                        "。当前数据正在处理，完成后将提示更新。", "检查更新");
                    return;
                }
                // Automatic checks offer each version only once. A manual check offers it again
                // even if it was declined before.
                if (manual || assistantUpdateNotifiedVersion != release.version) await OfferAssistantUpdate(release);
            }
            catch (Exception exception)
            {
                Log("检查更新失败：" + exception.Message);
                if (manual && !IsDisposed)
                    MessageBox.Show(this, "暂时无法检查更新，请稍后重试。\r\n" + exception.Message, "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // The finally block clears the flag and re-enables the button on every path,
                // including early returns and failures.
                assistantUpdateChecking = false;
                if (assistantUpdateButton != null && !assistantUpdateButton.IsDisposed) assistantUpdateButton.Enabled = true;
            }
        }

        /// <summary>
        /// Marks the version as notified before asking. Declining therefore stops further automatic
        /// prompts for it. Notes fall back to a fixed text when missing.
        /// </summary>
        private async Task OfferAssistantUpdate(AssistantUpdateRelease release)
        {
            assistantUpdateNotifiedVersion = release.version;
            string message = "发现新版本 " + release.version + "（当前 " +
                Assembly.GetExecutingAssembly().GetName().Version.ToString(3) + "）\r\n\r\n" +
                (release.notes ?? "功能优化和问题修复") + "\r\n\r\n是否立即下载并重启应用更新？\r\n正在处理的数据会先完成，设置与历史记录会保留。";
            if (MessageBox.Show(this, message, "打盘助手版本更新", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes) return;
            await DownloadAndInstallAssistantUpdate(release);
        }

        /// <summary>
        /// Downloads into a fresh folder named with a GUID, so earlier attempts cannot collide with
        /// this one. A modal progress dialog runs the steps from its Shown event: download, wait
        /// until idle, copy the updater, write the ticket, start the updater, then a file
        /// handshake. The main form closes only when launch is set, after the proceed file is
        /// written.
        /// </summary>
        private async Task DownloadAndInstallAssistantUpdate(AssistantUpdateRelease release)
        {
            if (assistantUpdateDownloading) return;
            assistantUpdateDownloading = true;
            string folder = Path.Combine(DataDirectory, "updates", release.version + "-" + Guid.NewGuid().ToString("N"));
            string installer = Path.Combine(folder, "FlyingPanAssistant-" + release.version + "-Setup.exe");
            bool launch = false;
            using (var cancellation = new System.Threading.CancellationTokenSource())
            using (var dialog = new Form { Text = "更新至 " + release.version, Size = new Size(470, 180), StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, Font = Font })
            {
                var status = new Label { Text = "正在下载更新安装包…", AutoSize = false, Location = new Point(18, 16), Size = new Size(420, 34) };
                var progress = new ProgressBar { Location = new Point(18, 54), Size = new Size(420, 22), Minimum = 0, Maximum = 100 };
                var cancel = new Button { Text = "取消更新", Location = new Point(340, 90), Size = new Size(98, 28) };
                dialog.Controls.AddRange(new Control[] { status, progress, cancel });
                ApplyAssistantTheme(dialog);
                cancel.Click += delegate
                {
                    cancellation.Cancel();
                    cancel.Enabled = false;
                    status.Text = "正在取消…";
                };
                bool finished = false;
                // Closing the dialog before the work finishes becomes a cancel request. The close
                // is blocked until the async handler sets finished and closes the dialog itself.
                dialog.FormClosing += (sender, e) =>
                {
                    if (finished) return;
                    e.Cancel = true;
                    cancellation.Cancel();
                    cancel.Enabled = false;
                    status.Text = "正在取消…";
                };
                dialog.Shown += async delegate
                {
                    try
                    {
                        long lastProgress = 0;
                        await Task.Run(() => AssistantUpdateProtocol.Download(release, installer, (done, total) =>
                        {
                            // Integer percentage: 512 of 2048 bytes gives 25. The UI is posted to
                            // only when the percent changes, which avoids one BeginInvoke per
                            // chunk.
                            long percent = done * 100 / total;
                            if (percent == lastProgress) return;
                            lastProgress = percent;
                            // The callback runs off the UI thread, so updates are marshalled with
                            // BeginInvoke. An InvalidOperationException is ignored because the
                            // handle can go away between the check and the call.
                            if (!dialog.IsDisposed && dialog.IsHandleCreated) try
                            {
                                dialog.BeginInvoke(new Action(() =>
                                {
                                    if (dialog.IsDisposed) return;
                                    progress.Value = (int)Math.Min(100, percent);
                                    status.Text = "下载更新 " + percent + "%";
                                }));
                            }
                            catch (InvalidOperationException) { }
                        }, cancellation.Token));
                        // A cancel that arrives just as the download completes still aborts before
                        // any restart step.
                        cancellation.Token.ThrowIfCancellationRequested();
                        // Set while waiting for idle and handing off. It is cleared after the
                        // dialog closes if no launch happened.
                        assistantUpdateRestartPending = true;
                        status.Text = "安装包校验通过，等待当前任务完成后重启…";
                        // Polls every 200 ms until no busy work remains, and still honours cancel
                        // while waiting.
                        while (!CanRestartForAssistantUpdate())
                        {
                            cancellation.Token.ThrowIfCancellationRequested();
                            await Task.Delay(200);
                        }
                        cancellation.Token.ThrowIfCancellationRequested();
                        string template = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PanAssistant.Updater.exe");
                        if (!File.Exists(template)) throw new FileNotFoundException("缺少更新组件，请重新安装最新完整安装包");
                        string updaterPath = Path.Combine(folder, "PanAssistant.Updater.exe");
                        // The updater runs from a copy in the update folder rather than from the
                        // application directory.
                        File.Copy(template, updaterPath, false);
                        using (Process current = Process.GetCurrentProcess())
                        {
                            // The parent id and start time together identify this exact process
                            // instance for the updater.
                            var ticket = new AssistantUpdateTicket { ParentId = current.Id,
                                ParentStartUtcTicks = current.StartTime.ToUniversalTime().Ticks,
                                ApplicationPath = Application.ExecutablePath, InstallerPath = installer,
                                Release = release, RequiresReadyHandshake = true,
                                CreatedAtUtc = DateTime.UtcNow.ToString("o") };
                            string ticketPath = Path.Combine(folder, "ticket.json");
                            File.WriteAllText(ticketPath, new JavaScriptSerializer().Serialize(ticket), new UTF8Encoding(false));
                            // The result is not used. Any exception thrown while reading the
                            // written ticket aborts the update before the updater starts.
                            AssistantUpdateProtocol.ReadTicket(ticketPath);
                            using (Process updater = AssistantUpdateProtocol.StartExecutable(updaterPath, "--ticket \"" + ticketPath + "\""))
                            {
                                status.Text = "正在确认更新组件已就绪…";
                                string ready = Path.Combine(folder, "updater-ready.txt");
                                // The updater must create the ready file within 15 seconds. An
                                // early exit or a timeout throws, and the application keeps
                                // running.
                                DateTime until = DateTime.UtcNow.AddSeconds(15);
                                while (!File.Exists(ready))
                                {
                                    cancellation.Token.ThrowIfCancellationRequested();
                                    if (updater.HasExited)
                                        throw new InvalidOperationException("更新组件启动后退出（代码 " +
                                            updater.ExitCode + "），原应用保持运行。日志目录：" + folder);
                                    if (DateTime.UtcNow >= until)
                                        throw new TimeoutException("更新组件未在规定时间内就绪，原应用保持运行。日志目录：" + folder);
                                    await Task.Delay(100);
                                }
                                cancellation.Token.ThrowIfCancellationRequested();
                                // The proceed file is written only after the ready file appears,
                                // completing the two-way handshake.
                                File.WriteAllText(Path.Combine(folder, "updater-proceed.txt"), "proceed",
                                    new UTF8Encoding(false));
                            }
                        }
                        launch = true;
                        finished = true;
                        dialog.Close();
                    }
                    catch (Exception exception)
                    {
                        // A cancelled run closes silently. Other failures are logged and shown,
                        // owned by the progress dialog.
                        if (!cancellation.IsCancellationRequested)
                        {
                            Log("下载更新失败：" + exception.Message);
                            if (!dialog.IsDisposed)
                                MessageBox.Show(dialog, "更新未执行，原应用继续运行。\r\n" + exception.Message, "更新未完成", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                        // Setting finished lets FormClosing allow this close.
                        finished = true;
                        if (!dialog.IsDisposed) dialog.Close();
                    }
                };
                // Blocks until the dialog closes. The async Shown handler runs inside this modal
                // loop.
                dialog.ShowDialog(this);
            }
            assistantUpdateDownloading = false;
            // Both timers are stopped before closing, so no new check or test order starts while
            // the updater takes over.
            if (launch)
            {
                testOrderTimer.Stop();
                assistantUpdateTimer.Stop();
                Close();
            }
            else assistantUpdateRestartPending = false;
        }
    }
}
