using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;

namespace PanAssistantDesktop
{
    /// <summary>
    /// The statistics day: it starts at DayStart local time in the zone at Offset and is named by
    /// its first date. The default is 07:00 Beijing time (UTC+8) to 07:00 the next day.
    /// </summary>
    public sealed class AssistantBusinessCalendar
    {
        public TimeSpan Offset { get; private set; }
        public TimeSpan DayStart { get; private set; }

        public static AssistantBusinessCalendar Default()
        {
            return new AssistantBusinessCalendar { Offset = TimeSpan.FromHours(8), DayStart = TimeSpan.FromHours(7) };
        }

        public DateTime DayOf(DateTimeOffset moment)
        {
            return moment.ToOffset(Offset).DateTime.Subtract(DayStart).Date;
        }

        /// <summary>A wall-clock time of the calendar's zone belongs to the day that began at DayStart of its date, or of the day before when earlier.</summary>
        public bool Contains(DateTime localTime, DateTime day)
        {
            return localTime.Subtract(DayStart).Date == day.Date;
        }

        public string Describe(DateTime day)
        {
            string start = DayStart.ToString(@"hh\:mm", CultureInfo.InvariantCulture);
            return day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " " + start + " 至次日 " + start + "（北京时间）";
        }
    }

    /// <summary>One page of a line's bets on its platform, cut from the whole list read last.</summary>
    public sealed class LineBetListing
    {
        public int PageIndex, PageSize, PageCount, Total;
        public decimal TotalAmount;
        public List<LineBet> Bets = new List<LineBet>();
    }

    /// <summary>A bet as the platform lists it; 166's open-bet report gives only its day and amount.</summary>
    public sealed class LineBet
    {
        public string OrderNo, Game, Issue, Content, Day, Result;
        public decimal Amount;
    }

    /// <summary>
    /// A line's history by statistics day: its transfers (from the receipts and the line's ledger,
    /// read as the daily failures window reads them), the platform's bets page by page, one order's
    /// message, and the retransfer of a failed order.
    /// </summary>
    public sealed class AssistantHistoryForm : Form
    {
        private readonly string dataDirectory, accountKey, lineId, provider;
        private readonly Func<string, string, Task<UpstreamSubmissionResult>> transfer;
        private readonly Func<int, int, Task<LineBetListing>> listing;
        private readonly Func<int, Task<LineBetListing>> listingPage;
        private readonly Func<string, Task<string>> orderMessage;
        private readonly AssistantBusinessCalendar calendar = AssistantBusinessCalendar.Default();
        private readonly DateTimePicker dayPicker;
        private readonly Label summary, betsSummary;
        private readonly QuietOrderGrid transfersGrid, betsGrid;
        private readonly TextBox detail;
        private readonly Button retransferButton;
        private readonly NumericUpDown pageSize;
        private DateTime shownDay;
        private int betsPage = 1, betsPageCount = 1;
        private bool betsRead;

        public AssistantHistoryForm(string dataDirectory, string accountKey, string lineId, string provider,
            Func<string, string, Task<UpstreamSubmissionResult>> transfer, Func<int, int, Task<LineBetListing>> listing,
            Func<int, Task<LineBetListing>> listingPage, Func<string, Task<string>> orderMessage)
        {
            this.dataDirectory = dataDirectory; this.accountKey = accountKey ?? ""; this.lineId = lineId; this.provider = provider;
            this.transfer = transfer; this.listing = listing; this.listingPage = listingPage; this.orderMessage = orderMessage;
            Text = "查看历史 · " + lineId + (this.accountKey.Length > 0 ? " · " + this.accountKey : "") + " · " + provider;
            Size = new Size(1100, 640); MinimumSize = new Size(860, 460);
            StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false;

            FlowLayoutPanel toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 46, Padding = new Padding(8), WrapContents = false };
            shownDay = calendar.DayOf(DateTimeOffset.UtcNow);
            dayPicker = new DateTimePicker { Name = "historyDay", Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Width = 120, Value = shownDay };
            Button query = new Button { Name = "historyQuery", Text = "查询", Size = new Size(70, 27) };
            query.Click += async (sender, e) => await LoadDayAsync(dayPicker.Value.Date);
            summary = new Label { Name = "historySummary", AutoSize = true, Margin = new Padding(12, 7, 0, 0) };
            toolbar.Controls.AddRange(new Control[] { new Label { Text = "统计日", AutoSize = true, Margin = new Padding(0, 7, 4, 0) }, dayPicker, query, summary });

            TabControl tabs = new TabControl { Dock = DockStyle.Fill };
            TabPage transfersTab = new TabPage("本机传输"), betsTab = new TabPage("盘口注单");
            transfersGrid = Grid("historyTransfers", new[] { "时间", "房间", "注单", "会员", "彩种 / 期号", "投注内容", "应传金额", "状态", "结果" });
            transfersGrid.SelectionChanged += (sender, e) => retransferButton.Enabled = SelectedEntry() != null && CanRetransfer(SelectedEntry().State);
            FlowLayoutPanel transferActions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 38, WrapContents = false };
            Button messageButton = new Button { Name = "historyMessage", Text = "查看消息", Size = new Size(86, 27) };
            messageButton.Click += async (sender, e) => { if (SelectedEntry() != null) await ShowOrderMessageAsync(SelectedEntry().OrderId); };
            retransferButton = new Button { Name = "historyRetransfer", Text = "重新传输", Size = new Size(86, 27), Enabled = false };
            retransferButton.Click += async (sender, e) => { if (SelectedEntry() != null) await RetransferAsync(SelectedEntry().OrderId); };
            transferActions.Controls.AddRange(new Control[] { messageButton, retransferButton });
            detail = new TextBox { Name = "historyDetail", Dock = DockStyle.Bottom, Height = 70, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
            transfersTab.Controls.Add(transfersGrid); transfersTab.Controls.Add(detail); transfersTab.Controls.Add(transferActions);

            betsGrid = Grid("historyBets", new[] { "注单号", "彩种", "期号", "内容", "日期", "金额", "结果" });
            FlowLayoutPanel betActions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 38, WrapContents = false };
            Button previous = new Button { Text = "上一页", Size = new Size(70, 27) }, next = new Button { Text = "下一页", Size = new Size(70, 27) };
            Button refresh = new Button { Name = "historyBetsRefresh", Text = "读取盘口", Size = new Size(86, 27) };
            previous.Click += async (sender, e) => { if (betsPage > 1) await ShowBetsPageAsync(betsPage - 1); };
            next.Click += async (sender, e) => { if (betsPage < betsPageCount) await ShowBetsPageAsync(betsPage + 1); };
            refresh.Click += async (sender, e) => await ShowBetsPageAsync(1);
            pageSize = new NumericUpDown { Name = "historyPageSize", Minimum = 5, Maximum = 200, Value = 20, Width = 60, Margin = new Padding(12, 5, 0, 0) };
            // A new page size re-cuts the list already read, from its first page; before the first
            // read there is nothing to cut.
            pageSize.ValueChanged += async (sender, e) => { if (betsRead) await ShowListing(() => listingPage((int)pageSize.Value)); };
            betsSummary = new Label { Name = "historyBetsSummary", AutoSize = true, Margin = new Padding(12, 8, 0, 0), Text = "点击“读取盘口”查看盘口注单" };
            betActions.Controls.AddRange(new Control[] { refresh, previous, next, new Label { Text = "每页", AutoSize = true, Margin = new Padding(12, 8, 0, 0) }, pageSize, betsSummary });
            betsTab.Controls.Add(betsGrid); betsTab.Controls.Add(betActions);

            tabs.TabPages.Add(transfersTab); tabs.TabPages.Add(betsTab);
            Controls.Add(tabs);
            Controls.Add(toolbar);
        }

        private static QuietOrderGrid Grid(string name, string[] columns)
        {
            var grid = new QuietOrderGrid { Name = name, Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
            foreach (string column in columns) grid.Columns[grid.Columns.Add("c" + grid.Columns.Count, column)].SortMode = DataGridViewColumnSortMode.NotSortable;
            return grid;
        }

        /// <summary>
        /// The key of the line's account: the upstream account its ledger used last on the
        /// calendar's current day, else the account saved for the line, else nothing.
        /// </summary>
        public static string AccountKeyFor(AssistantBusinessCalendar calendar, string dataDirectory, AssistantLineProfile profile)
        {
            DateTime today = calendar.DayOf(DateTimeOffset.UtcNow);
            UpstreamSubmissionResult last = MainForm.ReadLineLedger(dataDirectory, profile.Id)
                .Where(item => calendar.Contains(item.BetAt, today) && !string.IsNullOrEmpty(item.UpstreamAccount))
                .OrderBy(item => item.BetAt).LastOrDefault();
            if (last != null) return last.UpstreamAccount;
            string path = Path.Combine(dataDirectory, "member-" + MainForm.SafeRouteFileName(profile.Id) + ".xml");
            if (!File.Exists(path)) return "";
            try
            {
                var document = new XmlDocument();
                document.Load(path);
                XmlElement account = document.DocumentElement["Account"];
                return account == null ? "" : account.InnerText;
            }
            catch (XmlException) { return ""; }
        }

        public Task LoadCurrentDayAsync()
        {
            return LoadDayAsync(calendar.DayOf(DateTimeOffset.UtcNow));
        }

        /// <summary>
        /// Shows the line's transfers of one day: the same entries the history reader gives the
        /// main window (a failed one is the one the daily failures window lists), with totals. A day
        /// without data is an empty report.
        /// </summary>
        public async Task LoadDayAsync(DateTime day)
        {
            shownDay = day.Date;
            if (dayPicker.Value.Date != shownDay) dayPicker.Value = shownDay;
            summary.Text = "正在读取 " + calendar.Describe(shownDay) + " …";
            try
            {
                List<AssistantFailureEntry> entries = await Task.Run(() => MainForm.ReadAssistantHistory(dataDirectory, shownDay, "").Entries
                    .Where(entry => string.Equals(entry.RouteLine, lineId, StringComparison.OrdinalIgnoreCase)).ToList());
                if (IsDisposed) return;
                transfersGrid.Rows.Clear();
                foreach (AssistantFailureEntry entry in entries)
                {
                    int row = transfersGrid.Rows.Add(entry.Time.ToString("HH:mm:ss", CultureInfo.InvariantCulture), string.IsNullOrEmpty(entry.Room) ? "本机" : entry.Room,
                        entry.OrderId, entry.Account, entry.Game + " / " + entry.Issue, entry.Content, entry.Amount.ToString("0.##", CultureInfo.InvariantCulture),
                        StateText(entry.State), AssistantOrderPresentation.Detail(entry.State, entry.Message));
                    transfersGrid.Rows[row].Tag = entry;
                    transfersGrid.Rows[row].Cells[7].Style.ForeColor = entry.State == "SUCCESS" ? Color.FromArgb(30, 130, 60) : CanRetransfer(entry.State) ? Color.FromArgb(190, 40, 40) : Color.FromArgb(180, 120, 0);
                }
                List<AssistantFailureEntry> succeeded = entries.Where(entry => entry.State == "SUCCESS").ToList();
                summary.Text = calendar.Describe(shownDay) + " · 传输 " + entries.Count + " 注 · 应传 " + entries.Sum(entry => entry.Amount).ToString("0.##", CultureInfo.InvariantCulture) +
                    " · 成功 " + succeeded.Count + " 注 " + succeeded.Sum(entry => entry.Amount).ToString("0.##", CultureInfo.InvariantCulture) +
                    " · 失败 " + entries.Count(entry => CanRetransfer(entry.State)) + " 注 · 处理中/待核实 " + entries.Count(entry => entry.State != "SUCCESS" && !CanRetransfer(entry.State)) + " 注";
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                summary.Text = "读取本机记录失败：" + exception.Message;
            }
        }

        public async Task ShowBetsPageAsync(int pageIndex)
        {
            await ShowListing(() => listing(pageIndex, (int)pageSize.Value));
        }

        private async Task ShowListing(Func<Task<LineBetListing>> read)
        {
            betsSummary.Text = "正在读取盘口注单…";
            try
            {
                LineBetListing page = await read();
                if (IsDisposed) return;
                betsGrid.Rows.Clear();
                foreach (LineBet bet in page.Bets)
                    betsGrid.Rows.Add(bet.OrderNo, bet.Game, bet.Issue, bet.Content, bet.Day, bet.Amount.ToString("0.##", CultureInfo.InvariantCulture), bet.Result);
                betsPage = page.PageIndex; betsPageCount = page.PageCount; betsRead = true;
                betsSummary.Text = "第 " + page.PageIndex + " / " + page.PageCount + " 页 · 共 " + page.Total + " 笔 · 金额 " + page.TotalAmount.ToString("0.##", CultureInfo.InvariantCulture);
            }
            catch (Exception exception)
            {
                if (!IsDisposed) betsSummary.Text = "读取盘口注单失败：" + exception.Message;
            }
        }

        public async Task ShowOrderMessageAsync(string orderId)
        {
            try { detail.Text = await orderMessage(orderId); }
            catch (Exception exception) { detail.Text = "读取注单消息失败：" + exception.Message; }
        }

        /// <summary>
        /// Sends a failed order again through the line's submitter with the idempotency key of its
        /// failed ledger line (none when it never reached the ledger), then reloads the day.
        /// </summary>
        public async Task<UpstreamSubmissionResult> RetransferAsync(string orderId)
        {
            UpstreamSubmissionResult failed = MainForm.ReadLineLedger(dataDirectory, lineId)
                .Where(item => item.OrderId == orderId && CanRetransfer(item.State)).OrderBy(item => item.BetAt).FirstOrDefault();
            retransferButton.Enabled = false;
            UpstreamSubmissionResult result;
            try { result = await transfer(orderId, failed == null ? "" : failed.IdempotencyKey); }
            catch (Exception exception) { result = new UpstreamSubmissionResult { OrderId = orderId, State = "FAILED", Message = exception.Message }; }
            detail.Text = orderId + "：" + (result.Duplicate ? "已拒绝重复传输" : result.Success ? "重新传输成功" : "重新传输未成功") + (string.IsNullOrEmpty(result.Message) ? "" : " · " + result.Message);
            await LoadDayAsync(shownDay);
            return result;
        }

        private AssistantFailureEntry SelectedEntry()
        {
            return transfersGrid.SelectedRows.Count > 0 ? transfersGrid.SelectedRows[0].Tag as AssistantFailureEntry : null;
        }

        /// <summary>Only a failed order may go again: success, in-flight and uncertain ones (which may have reached the platform) may not.</summary>
        internal static bool CanRetransfer(string state)
        {
            return !string.IsNullOrEmpty(state) && !new[] { "SUCCESS", "PENDING", "QUEUED", "SENDING", "UNKNOWN", "VALIDATING" }.Contains(state.ToUpperInvariant());
        }

        private static string StateText(string state)
        {
            return state == "SUCCESS" ? "成功" : state == "UNKNOWN" || state == "SENDING" ? "待核实" : CanRetransfer(state) ? "失败" : "处理中";
        }
    }
}
