/*
 * Builds the routing, room-records and log parts of the main window and keeps the app's local
 * files in the data directory: settings.xml, daily history and the room-receipts.jsonl receipt
 * log. LoadSettings fills appSettings from defaults plus whatever the XML holds. It then calls
 * ApplySettingsToUi, which copies those values into the controls and finishes with
 * UpdateSettingsCapabilities, so which settings can be edited always follows the current room/demo
 * mode. LoadRoomHistory rebuilds the records grid from history and updates matching entries in
 * assistantRouteOrders. SaveRoomReceipt appends one JSON row per receipt and schedules a refresh.
 */
namespace PanAssistantDesktop;

using RobotTool.Ocr;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml;

public sealed partial class MainForm : Form
{
    #region 本机记录
    /// <summary>
    /// Locks or unlocks settings controls by mode. The second argument to SetSettingsAvailability
    /// is true only outside room receive mode, and some controls get false in both modes. The last
    /// argument is the reason text shown with the control.
    /// </summary>
    private void UpdateSettingsCapabilities()
    {
        bool room = IsRoomReceiveMode;
        settingsCapabilityState.Text = room
            ? "房间接收模式：支持138及166已适配玩法，按已登录线路提交并回传上游单号。\n结果未知时禁止自动重试；未适配的彩种和玩法不会提交。"
            : "本地演示模式：尚未验证房间收单或上游提交。";
        string roomReason = "房间校验通过后立即进入各线路单线程提交队列；当前不使用历史实时/延时开关。";
        string demoReason = "仅用于本地演示，不控制真实房间接收或上游提交。";
        string reason = room ? roomReason : demoReason;
        SetSettingsAvailability(realtimeTransfer, !room, reason);
        SetSettingsAvailability(delayedTransfer, !room, reason);
        // The delay field needs two conditions: demo mode and a ticked delayed-transfer box. For
        // example, demo mode with delayed transfer unticked passes false here.
        SetSettingsAvailability(delaySeconds, !room && delayedTransfer.Checked, reason);
        // Conflict rejection and reverse betting are passed false in both modes, so their saved
        // check values stay visible but cannot be edited.
        SetSettingsAvailability(rejectConflicts, false, "未实现冲突拒绝；保存的勾选值不代表生效。");
        SetSettingsAvailability(reverseSides, false, "未实现反向投注；保存的勾选值不代表生效。");
        SetSettingsAvailability(splitOrders, !room, room ? "房间收单不拆分金额；原设置保留。" : "仅显示本地演示拆单数量，不产生拆分投注。");
        splitOrders.Text = room ? "拆单(未启用)" : "拆单(仅演示)";
        SetSettingsAvailability(retryFailures, false, "房间回执补发是固定机制，不受这个历史开关控制；不是投注失败重试。");
        // All five alert and stop controls are locked in both modes; their stored values are kept
        // as they are.
        foreach (Control c in new Control[] { alertLoss, alertWin, alertEmail, stopLoss, stopWin })
            SetSettingsAvailability(c, false, "未接入盈亏告警或自动停止；原配置保留但不执行。");
        // In room mode the split column becomes read-only and gray, and its header and tooltip
        // change to match, so old split amounts stay visible but cannot be edited.
        followGrid.Columns["split"].ReadOnly = room;
        followGrid.Columns["split"].HeaderText = room ? "分投金额(未启用)" : "分投金额(演示)";
        followGrid.Columns["split"].DefaultCellStyle.BackColor = room ? Color.Gainsboro : Color.White;
        followGrid.Columns["split"].ToolTipText = room ? "当前房间接收不拆单，此列仅保留历史配置。" : "仅用于本地演示拆单提示。";
    }

    /// <summary>
    /// Lays out a 2x2 table: the top row is fixed at 245 px and holds the platform and upstream
    /// groups side by side, and the bottom row fills the rest with the test group spanning both
    /// columns. The platformUrl, agentId, apiKey, state-label, button and timeline fields set here
    /// are read by the paste, report and settings code further down.
    /// </summary>
    private void BuildRoutingTab()
    {
        TableLayoutPanel routingLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(12), ColumnCount = 2, RowCount = 2
        };
        routingLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        routingLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        routingLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 245F));
        routingLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        routingTab.Controls.Add(routingLayout);
        GroupBox gbPlatform = Group("A 平台 API 接入");
        routingLayout.Controls.Add(gbPlatform, 0, 0);
        platformUrl = AddLabeledInput(gbPlatform, "平台 API 地址", "", 24);
        agentId = AddLabeledInput(gbPlatform, "房间（自动识别）", "", 72);
        // The room is never typed in; it is filled from pasted room config or from loaded
        // settings.
        agentId.ReadOnly = true;
        // When ServerAuthenticity.Required is set the address is read-only, which matches
        // LoadSettings forcing the default address in that case.
        platformUrl.ReadOnly = ServerAuthenticity.Required;
        // The trailing true is passed only for the two secret fields, the room key here and the
        // upstream password below.
        apiKey = AddLabeledInput(gbPlatform, "打盘密码", "", 120, true);
        platformState = new Label
        {
            Text = "● 未连接", ForeColor = UiDanger, AutoSize = true,
            Location = new Point(18, 180)
        };
        gbPlatform.Controls.Add(platformState);
        platformTestButton = new Button { Text = "测试 API 连接", Size = new Size(130, 32), Location = new Point(330, 172) };
        platformTestButton.Click += PlatformTestClick;
        gbPlatform.Controls.Add(platformTestButton);

        GroupBox gbUpstream = Group("上游网站会话");
        routingLayout.Controls.Add(gbUpstream, 1, 0);
        upstreamUrl = AddLabeledInput(gbUpstream, "上游网址", "", 24);
        upstreamAlias = AddLabeledInput(gbUpstream, "账户别名", "上游账户 01", 72);
        upstreamUser = AddLabeledInput(gbUpstream, "登录账号", "", 120);
        upstreamPassword = AddLabeledInput(gbUpstream, "登录密码", "", 168, true);
        upstreamState = new Label
        {
            Text = "● 未登录", ForeColor = UiWarning, AutoSize = true,
            Location = new Point(18, 216)
        };
        gbUpstream.Controls.Add(upstreamState);
        Button btnLogin = new Button { Text = "测试网站访问", Size = new Size(130, 32), Location = new Point(330, 207) };
        btnLogin.Click += UpstreamTestClick;
        gbUpstream.Controls.Add(btnLogin);

        GroupBox gbTest = Group("订单转发与风控验证");
        routingLayout.SetColumnSpan(gbTest, 2);
        routingLayout.Controls.Add(gbTest, 0, 1);
        Label pipeline = new Label
        {
            Text = "A 平台  →  本地验签  →  风控队列  →  上游会话  →  人工确认  →  结果回传",
            AutoSize = false, Height = 42, Dock = DockStyle.Top, TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Color.FromArgb(224, 240, 249), Font = new Font(Font.FontFamily, 11F, FontStyle.Bold),
            ForeColor = Color.FromArgb(30, 77, 112)
        };
        gbTest.Controls.Add(pipeline);
        orderId = new Label
        {
            Text = "订单号：等待 A 平台下发", AutoSize = true, Location = new Point(18, 66),
            Font = new Font(Font, FontStyle.Bold)
        };
        orderState = new Label
        {
            Text = "状态：WAITING", AutoSize = true, Location = new Point(18, 93), ForeColor = UiMuted
        };
        gbTest.Controls.Add(orderId);
        gbTest.Controls.Add(orderState);

        // All three test buttons are created disabled.
        receiveButton = new Button { Text = "生成测试订单", Size = new Size(150, 34), Location = new Point(18, 128), Enabled = false };
        forwardButton = new Button { Text = "执行规则校验", Size = new Size(115, 34), Location = new Point(178, 128), Enabled = false };
        confirmButton = new Button
        {
            Text = "确认测试提交", Size = new Size(135, 34), Location = new Point(303, 128),
            Enabled = false, BackColor = Color.FromArgb(255, 226, 220)
        };
        receiveButton.Click += ReceiveClick;
        forwardButton.Click += ForwardClick;
        confirmButton.Click += ConfirmClick;
        gbTest.Controls.Add(receiveButton);
        gbTest.Controls.Add(forwardButton);
        gbTest.Controls.Add(confirmButton);

        // Anchored on all four sides, so the list grows and shrinks with the test group after its
        // initial 1110x250 size.
        timeline = new ListView
        {
            View = View.Details, FullRowSelect = true, GridLines = true,
            Location = new Point(18, 178), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
        };
        timeline.Columns.Add("时间", 85);
        timeline.Columns.Add("状态", 175);
        timeline.Columns.Add("说明", 650);
        timeline.Size = new Size(1110, 250);
        gbTest.Controls.Add(timeline);
        // Seeds the timeline so it is not empty before any connection attempt.
        AddTimeline("IDLE", "等待平台连接和上游登录");
    }

    /// <summary>
    /// Builds a separate tool window rather than a tab page. It holds a button bar docked on top
    /// and a read-only 12-column grid of room receipts.
    /// </summary>
    private void BuildRoomOrdersTab()
    {
        roomRecordsWindow = new Form
        {
            Text = "房间接收记录", Size = new Size(1280, 700), MinimumSize = new Size(1050, 520),
            StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false,
            Font = Font, Icon = Icon, BackColor = Color.White
        };
        // 记录小窗只能隐藏，不能意外关闭。
        roomRecordsWindow.FormClosing += delegate(object sender, FormClosingEventArgs e)
        {
            // Only a user close is cancelled and turned into Hide, so the grid and its rows
            // survive. Other close reasons, such as the owner closing, go through.
            if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; roomRecordsWindow.Hide(); }
        };
        Panel recordsPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        roomRecordsWindow.Controls.Add(recordsPanel);
        FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 48, Padding = new Padding(8), WrapContents = false };
        Button bind = new Button { Text = "粘贴房间配置", Width = 128, Height = 30 };
        // The paste handler refuses to run while a test or platform check is active. Any
        // exception, including a parse failure, ends as a warning box.
        bind.Click += async delegate
        {
            try
            {
                if (testOrderChecking || platformChecking) throw new InvalidOperationException("正在处理连接，请稍后粘贴");
                // Parse runs before any field is touched, so bad clipboard text throws before the
                // timer is stopped or the fields are overwritten.
                RoomConnection connection = RoomConnection.Parse(Clipboard.GetText()); testOrderTimer.Stop();
                // Address and key are written to both the routing fields and the settings fields
                // so the two tabs agree. roomBridge is cleared and the pause is reset before the
                // heartbeat check runs with true.
                roomBridge = null; platformUrl.Text = settingsProxyAddress.Text = connection.Address; agentId.Text = connection.Room;
                apiKey.Text = settingsApiKey.Text = connection.Key; roomPaused = false; roomPauseButton.Text = "暂停接收";
                await CheckPlatformHeartbeat(true);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "房间连接", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        };
        roomPauseButton = new Button { Text = "暂停接收", Width = 100, Height = 30 };
        roomPauseButton.Click += async delegate
        {
            // Toggles pause and relabels the button, then runs the heartbeat check with false,
            // unlike the true passed after a paste.
            roomPaused = !roomPaused;
            roomPauseButton.Text = roomPaused ? "恢复接收" : "暂停接收";
            roomBridgeStatus.Text = roomPaused ? "已暂停，正在处理的回执仍会完成" : "正在恢复连接";
            await CheckPlatformHeartbeat(false);
        };
        Button report = new Button { Text = "打开房间报表", Width = 120, Height = 30 };
        report.Click += delegate
        {
            try { RoomConnection connection = new RoomConnection { Address = platformUrl.Text.Trim(), Room = agentId.Text.Trim(), Key = apiKey.Text }; connection.Validate();
                // UseShellExecute is set so the URL opens with the shell's default handler instead
                // of being started as an executable.
                ProcessStartInfo startInfo = new ProcessStartInfo(new UriBuilder(connection.Address) { Path = "/Agent/index.php", Query = "m=pan-report" }.Uri.AbsoluteUri); startInfo.UseShellExecute = true;
                Process.Start(startInfo);
            } catch (Exception ex) { MessageBox.Show(ex.Message, "房间连接"); }
        };
        roomBridgeStatus = new Label { Text = "未连接房间", AutoSize = true, Margin = new Padding(12, 7, 0, 0) };
        bar.Controls.AddRange(new Control[] { bind, roomPauseButton, report, roomBridgeStatus });
        roomOrderGrid = new DataGridView
        {
            Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, BackgroundColor = Color.White,
            BorderStyle = BorderStyle.None, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect
        };
        // Column names come from the count before each Add, giving c0 to c11. The code below uses
        // indexes 0 (time), 2 (order id), 4 (game/issue), 8 (route) and 10 (receipt).
        foreach (string h in new[] { "时间", "房间", "单号", "账户", "游戏 / 期号", "内容", "原金额", "比例 / 规则", "目标线路 / 上游", "应传金额", "校验回执(非投注结果)", "规则操作人" })
            roomOrderGrid.Columns.Add("c" + roomOrderGrid.Columns.Count, h);
        roomOrderGrid.Columns[0].FillWeight = 160F; roomOrderGrid.Columns[2].FillWeight = 170F;
        roomOrderGrid.Columns[4].FillWeight = 180F; roomOrderGrid.Columns[8].FillWeight = 175F;
        roomOrderGrid.Columns[10].FillWeight = 190F;
        roomOrderGrid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
        // Only the receipt column is reformatted. It uses a restored upstream state if one is
        // found; otherwise it falls back to keywords. "未通过" is tested before "通过" because it
        // contains it: "校验未通过" becomes FAILED, "校验通过" becomes PENDING, and anything else becomes
        // FAILED. The raw text is kept as the tooltip.
        roomOrderGrid.CellFormatting += delegate(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex != 10 || e.Value == null) return;
            string value = Convert.ToString(e.Value);
            string state = ExtractRestoredUpstreamState(value);
            if (string.IsNullOrEmpty(state))
                state = value.Contains("未提交") || value.Contains("未通过") ? "FAILED" : value.Contains("通过") ? "PENDING" : "FAILED";
            e.Value = AssistantOrderPresentation.Detail(state, value);
            e.FormattingApplied = true;
            roomOrderGrid.Rows[e.RowIndex].Cells[e.ColumnIndex].ToolTipText = value;
        };
        foreach (int index in new[] { 0, 2, 4, 8, 10 })
            roomOrderGrid.Columns[index].DefaultCellStyle.WrapMode = DataGridViewTriState.True;
        recordsPanel.Controls.Add(roomOrderGrid); recordsPanel.Controls.Add(bar);
    }

    /// <summary>
    /// Reapplies the theme on every show and shows the window owned by the main form. It also
    /// restores a minimized window and then brings it forward and activates it.
    /// </summary>
    private void ShowRoomRecordsWindow()
    {
        ApplyAssistantTheme(roomRecordsWindow);
        if (!roomRecordsWindow.Visible) roomRecordsWindow.Show(this);
        if (roomRecordsWindow.WindowState == FormWindowState.Minimized) roomRecordsWindow.WindowState = FormWindowState.Normal;
        roomRecordsWindow.BringToFront(); roomRecordsWindow.Activate();
    }

    /// <summary>
    /// Builds a 45 px button bar and a dark, monospaced, no-wrap read-only text box for log output.
    /// </summary>
    private void BuildLogsTab()
    {
        Panel bar = new Panel { Dock = DockStyle.Top, Height = 45, BackColor = panelGray };
        Button export = new Button { Text = "导出日志", Size = new Size(90, 28), Location = new Point(12, 8) };
        export.Click += delegate { ExportLogs(); };
        Button clear = new Button { Text = "清空", Size = new Size(70, 28), Location = new Point(110, 8) };
        // Clearing empties only the on-screen box; no file is touched here.
        clear.Click += delegate { logBox.Clear(); };
        bar.Controls.Add(export);
        bar.Controls.Add(clear);
        logsTab.Controls.Add(bar);
        logBox = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both,
            BackColor = Color.FromArgb(20, 28, 35), ForeColor = Color.FromArgb(176, 229, 205),
            Font = new Font("Consolas", 10F), WordWrap = false
        };
        logsTab.Controls.Add(logBox);
        // The fill-docked box is brought to the front so it docks last and takes only the space
        // left below the top bar.
        logBox.BringToFront();
    }

    /// <summary>
    /// settings.xml always sits in DataDirectory, next to room-receipts.jsonl.
    /// </summary>
    private string SettingsPath { get { return Path.Combine(DataDirectory, "settings.xml"); } }
    private string DataDirectory
    {
        get
        {
            // The PAN_ASSISTANT_DATA_DIR environment variable overrides the default folder, which
            // is PanAssistant under local application data.
            return Environment.GetEnvironmentVariable("PAN_ASSISTANT_DATA_DIR") ??
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PanAssistant");
        }
    }

    /// <summary>
    /// Reads one business day of history for the current room and rebuilds the grid. Entries are
    /// walked oldest first and each is inserted at row 0, so the newest ends up on top. Any
    /// exception is logged, and the grid may then be left partly filled.
    /// </summary>
    private void LoadRoomHistory()
    {
        try
        {
            // agentId is null if this runs before the routing tab exists; the room is then "".
            string room = agentId == null ? "" : agentId.Text.Trim();
            DailyFailureReadResult result = ReadAssistantHistory(DataDirectory, assistantBusinessDay, room);
            roomOrderGrid.Rows.Clear();
            foreach (AssistantFailureEntry entry in result.Entries.OrderBy(item => item.Time))
            {
                // Uses the stored receipt row when there is one; otherwise it builds the same 12
                // cells from entry fields, with an empty rule cell and "历史记录" as the operator.
                string[] cells = entry.ReceiptCells ?? new[]
                {
                    entry.Time.ToString("yyyy-MM-dd HH:mm:ss"), entry.Room, entry.OrderId, entry.Account,
                    entry.Game + " / " + entry.Issue, entry.Content,
                    entry.OriginalAmount.ToString("0.00", CultureInfo.InvariantCulture), "",
                    entry.RouteName + " (" + entry.RouteLine + ")",
                    entry.Amount.ToString("0.00", CultureInfo.InvariantCulture),
                    "上游" + entry.State + ": " + entry.Message, "历史记录"
                };
                // Cloned so that overwriting column 10 does not change the entry's own
                // ReceiptCells array.
                cells = (string[])cells.Clone();
                // The receipt column always shows the upstream outcome: SUCCESS becomes "上游成功："
                // plus the message, and any other state becomes "上游" plus the state, a colon and
                // the message. It is colored green or red to match.
                cells[10] = entry.State == "SUCCESS" ? "上游成功：" + entry.Message : "上游" + entry.State + ": " + entry.Message;
                roomOrderGrid.Rows.Insert(0, cells.Cast<object>().ToArray());
                roomOrderGrid.Rows[0].Cells[10].Style.ForeColor = entry.State == "SUCCESS" ? UiSuccess : UiDanger;
                RestoreAssistantRouteOrder(cells);
                List<AssistantOrderRecord> orders;
                // Finds the in-memory order for this route by order id and room, with a null room
                // treated as "", and copies over the upstream state and message.
                if (assistantRouteOrders.TryGetValue(entry.RouteLine, out orders))
                {
                    AssistantOrderRecord record = orders.FirstOrDefault(item =>
                        item.OrderId == entry.OrderId && (item.Room ?? "") == (entry.Room ?? ""));
                    if (record != null) { record.UpstreamState = entry.State; record.Message = entry.Message; }
                }
            }
            // Keys are copied to an array first. Each route is refreshed once, after all entries
            // are applied.
            foreach (string route in assistantRouteOrders.Keys.ToArray())
                RefreshAssistantRouteOrders(route);
            // Unreadable entries are only counted and logged; the source file is not changed.
            if (result.Unreadable > 0) Log("历史记录中有 " + result.Unreadable + " 条无法读取，原文件已保留");
        }
        catch (Exception ex)
        {
            Log("历史记录读取失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Appends one receipt as a JSON string array, one line per receipt, to room-receipts.jsonl as
    /// UTF-8 without a BOM. Null cells become empty strings through Convert.ToString. File errors
    /// are not caught here and reach the caller.
    /// </summary>
    private void SaveRoomReceipt(object[] cells)
    {
        // Creates the data folder when it is missing; this does nothing if it already exists.
        Directory.CreateDirectory(DataDirectory);
        string row = new JavaScriptSerializer().Serialize(cells.Select(value => Convert.ToString(value)).ToArray());
        File.AppendAllText(Path.Combine(DataDirectory, "room-receipts.jsonl"), row + Environment.NewLine,
            new UTF8Encoding(false));
        ScheduleDailyFailureRefresh();
    }

    /// <summary>
    /// Starts from defaults and overrides each value found in the XML; missing elements keep the
    /// fallback passed to each Read call. Any exception resets everything to defaults. The controls
    /// are filled in both cases, and the file is saved again only when rules were repaired or
    /// upgraded.
    /// </summary>
    private void LoadSettings()
    {
        appSettings = AppSettings.CreateDefault();
        bool saveAfterLoad = false;
        try
        {
            if (File.Exists(SettingsPath))
            {
                XmlDocument document = new XmlDocument();
                // With no resolver, the load does not fetch external DTDs or entities referenced
                // by the file.
                document.XmlResolver = null;
                document.Load(SettingsPath);
                XmlElement root = document.DocumentElement;
                if (root != null)
                {
                    int settingsVersion;
                    // A missing or non-numeric version attribute counts as version 1, which
                    // triggers the rule upgrade below.
                    if (!int.TryParse(root.GetAttribute("version"), out settingsVersion)) settingsVersion = 1;
                    // With ServerAuthenticity.Required, the stored address and room are ignored in
                    // favor of the default address and an empty room.
                    appSettings.PlatformUrl = ServerAuthenticity.Required ? RoomConnection.DefaultAddress :
                        ReadElement(root, "PlatformUrl", RoomConnection.DefaultAddress);
                    // 房间号只能从房间地址/打盘密码中识别，本地配置不能作为身份来源。
                    appSettings.AgentId = ServerAuthenticity.Required ? "" : ReadElement(root, "AgentId", "");
                    // The room must be 1 to 10 digits with no leading zero. For example, "12345"
                    // is kept while "0123" and "abc" become "".
                    if (!Regex.IsMatch(appSettings.AgentId, @"^[1-9]\d{0,9}$")) appSettings.AgentId = "";
                    string apiKeyProtected = ReadElement(root, "ApiKey", "");
                    appSettings.ApiKey = Unprotect(apiKeyProtected);
                    // Flags a key that is stored but unprotects to an empty string, as distinct
                    // from no key being stored at all.
                    roomCredentialUnavailable = !string.IsNullOrWhiteSpace(apiKeyProtected) &&
                        string.IsNullOrEmpty(appSettings.ApiKey);
                    appSettings.SoundEnabled = ReadBool(root, "SoundEnabled", true);
                    appSettings.SoundSuccess = ReadBool(root, "SoundSuccess", true);
                    appSettings.SoundFailure = ReadBool(root, "SoundFailure", true);
                    appSettings.SoundOffline = ReadBool(root, "SoundOffline", true);
                    appSettings.RealtimeTransfer = ReadBool(root, "RealtimeTransfer", false);
                    appSettings.DelayedTransfer = ReadBool(root, "DelayedTransfer", true);
                    appSettings.DelaySeconds = ReadInt(root, "DelaySeconds", 30);
                    appSettings.RejectConflicts = ReadBool(root, "RejectConflicts", true);
                    appSettings.ReverseSides = ReadBool(root, "ReverseSides", false);
                    appSettings.SplitOrders = ReadBool(root, "SplitOrders", true);
                    appSettings.RetryFailures = ReadBool(root, "RetryFailures", true);
                    appSettings.AlertLoss = ReadDecimal(root, "AlertLoss", 0);
                    appSettings.AlertWin = ReadDecimal(root, "AlertWin", 0);
                    appSettings.AlertEmail = ReadElement(root, "AlertEmail", "");
                    appSettings.StopLoss = ReadDecimal(root, "StopLoss", 0);
                    appSettings.StopWin = ReadDecimal(root, "StopWin", 0);
                    // The default rules are dropped first so the file's rules replace them. Rules
                    // with a blank game are skipped, and missing attributes default to enabled,
                    // minimum 1, maximum 100000 and split 20000.
                    appSettings.Rules.Clear();
                    XmlNodeList ruleNodes = root.SelectNodes("Rules/Rule");
                    if (ruleNodes != null)
                    {
                        foreach (XmlNode item in ruleNodes)
                        {
                            XmlElement element = item as XmlElement;
                            if (element == null) continue;
                            string code = element.GetAttribute("game").Trim();
                            if (!string.IsNullOrWhiteSpace(code))
                                appSettings.Rules.Add(new BetRule
                                {
                                    Enabled = ParseBool(element.GetAttribute("enabled"), true),
                                    Game = code, Minimum = ParseDecimal(element.GetAttribute("minimum"), 1M),
                                    Maximum = ParseDecimal(element.GetAttribute("maximum"), 100000M),
                                    SplitAmount = ParseDecimal(element.GetAttribute("split"), 20000M)
                                });
                        }
                    }
                    // Any built-in game missing from the file is added back. Games are compared
                    // after NormalizeAssistantGame and case-insensitively, and each addition marks
                    // the settings for saving.
                    List<BetRule> defaultRules = AppSettings.CreateDefault().Rules;
                    int addedDefaults = 0;
                    foreach (BetRule defaultRule in defaultRules)
                        if (!appSettings.Rules.Any(rule => string.Equals(
                            NormalizeAssistantGame(rule.Game), NormalizeAssistantGame(defaultRule.Game),
                            StringComparison.OrdinalIgnoreCase)))
                        { appSettings.Rules.Add(defaultRule); addedDefaults++; saveAfterLoad = true; }
                    if (addedDefaults > 0) Log("本地游戏规则不完整，已恢复 " + addedDefaults + " 个内置彩种规则；请在打盘设置中确认启用状态并保存");
                    // For files older than version 2, every rule is enabled and a save is
                    // scheduled.
                    if (settingsVersion < 2)
                    {
                        foreach (BetRule rule in appSettings.Rules) rule.Enabled = true;
                        saveAfterLoad = true;
                        Log("游戏规则已升级：现有及内置彩种默认全部启用");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log("读取配置失败，已使用默认值：" + ex.Message);
            appSettings = AppSettings.CreateDefault();
        }
        // The controls are filled before saving, so the save runs after the repaired rules are
        // already shown in the UI.
        ApplySettingsToUi();
        if (saveAfterLoad) SaveSettingsFromUi(false);
    }

    /// <summary>
    /// Pushes appSettings into every control that exists; the null checks let this run before some
    /// tabs are built. applyingSettingsToUi stays true for the whole copy and is reset in finally,
    /// even on an exception.
    /// </summary>
    private void ApplySettingsToUi()
    {
        applyingSettingsToUi = true;
        try
        {
            if (settingsProxyAddress != null) settingsProxyAddress.Text = appSettings.PlatformUrl;
            if (settingsApiKey != null) settingsApiKey.Text = appSettings.ApiKey;
            if (soundEnabled != null) soundEnabled.Checked = appSettings.SoundEnabled;
            if (soundSuccess != null) soundSuccess.Checked = appSettings.SoundSuccess;
            if (soundFailure != null) soundFailure.Checked = appSettings.SoundFailure;
            if (soundOffline != null) soundOffline.Checked = appSettings.SoundOffline;
            if (realtimeTransfer != null) realtimeTransfer.Checked = appSettings.RealtimeTransfer;
            if (delayedTransfer != null) delayedTransfer.Checked = appSettings.DelayedTransfer;
            if (delaySeconds != null) delaySeconds.Text = appSettings.DelaySeconds.ToString(CultureInfo.InvariantCulture);
            if (rejectConflicts != null) rejectConflicts.Checked = appSettings.RejectConflicts;
            if (reverseSides != null) reverseSides.Checked = appSettings.ReverseSides;
            if (splitOrders != null) splitOrders.Checked = appSettings.SplitOrders;
            if (retryFailures != null) retryFailures.Checked = appSettings.RetryFailures;
            if (alertLoss != null) alertLoss.Text = FormatDecimal(appSettings.AlertLoss);
            if (alertWin != null) alertWin.Text = FormatDecimal(appSettings.AlertWin);
            if (alertEmail != null) alertEmail.Text = appSettings.AlertEmail;
            if (stopLoss != null) stopLoss.Text = FormatDecimal(appSettings.StopLoss);
            if (stopWin != null) stopWin.Text = FormatDecimal(appSettings.StopWin);
            if (followGrid != null)
            {
                // Rebuilds the rules grid in the column order enabled, game, minimum, maximum,
                // split.
                followGrid.Rows.Clear();
                foreach (BetRule rule in appSettings.Rules)
                    followGrid.Rows.Add(rule.Enabled, rule.Game, FormatDecimal(rule.Minimum), FormatDecimal(rule.Maximum), FormatDecimal(rule.SplitAmount));
            }
            // The routing fields are overwritten too, so a room loaded as "" under
            // ServerAuthenticity.Required clears agentId.
            if (platformUrl != null) platformUrl.Text = appSettings.PlatformUrl;
            if (agentId != null) agentId.Text = appSettings.AgentId;
            if (apiKey != null) apiKey.Text = appSettings.ApiKey;
            // Runs last so the editable state reflects the just-loaded delayed-transfer value.
            UpdateSettingsCapabilities();
        }
        finally
        {
            applyingSettingsToUi = false;
        }
    }

    #endregion
}
