/*
 * Builds the main window's layout: a header, a ribbon with the account-line area, a hand-painted
 * sound toggle and action buttons, a page host where a tabbed workspace and a hidden routing panel
 * take turns on top, and a status strip. ShowRoutingPage and ShowWorkspacePage switch between
 * those two panels by visibility and z-order. BuildSettingsTab fills the settings tab created in
 * BuildShell, so it depends on BuildShell having run first, and it resizes its content to the
 * window width. Preference checkboxes write settings only while settingsUiReady is set and
 * applyingSettingsToUi is clear, so filling the controls from code does not save them back.
 */
using System;
using System.Drawing;
using System.Media;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using RobotTool.Ocr;

namespace PanAssistantDesktop
{
    public sealed partial class MainForm : Form
    {
        private void BuildShell()
        {
            // Layout is suspended while the whole control tree is built and resumed with a forced
            // layout at the end, so docking is computed once rather than on every add.
            SuspendLayout();
            var menu = new MenuStrip { BackColor = Color.FromArgb(235, 244, 252) };
            menu.Items.Add("帮助");
            MainMenuStrip = menu;

            var header = new Panel { Dock = DockStyle.Top, Height = 28, BackColor = Color.FromArgb(193, 216, 239) };
            var title = new Label { AutoSize = true, Text = "蓝鲸打盘助手  版本：1.2.60", ForeColor = Color.FromArgb(22, 62, 96), Location = new Point(10, 6) };
            runtimeLabel = new Label { AutoSize = true, Text = "运行时间：00:00:00", ForeColor = UiSuccess, Location = new Point(190, 6) };
            onlineIdentityLabel = new Label { AutoEllipsis = true, Text = "线上身份：未验证", ForeColor = UiMuted, Location = new Point(340, 5), Size = new Size(820, 19), TextAlign = ContentAlignment.MiddleLeft };
            header.Controls.Add(title); header.Controls.Add(runtimeLabel); header.Controls.Add(onlineIdentityLabel);

            var ribbon = new Panel { Dock = DockStyle.Top, Height = 102, BackColor = chrome, Padding = new Padding(8, 4, 8, 4) };
            ribbon.Paint += (sender, evt) => { using (var pen = new Pen(borderGray)) evt.Graphics.DrawLine(pen, 0, ribbon.Height - 1, ribbon.Width, ribbon.Height - 1); };
            var lineGroup = new GroupBox { Text = "线路账户", Dock = DockStyle.Fill, ForeColor = UiText };
            assistantLinePanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, AutoScroll = true, Padding = new Padding(6, 2, 4, 2) };
            lineGroup.Controls.Add(assistantLinePanel);
            RebuildAssistantLineButtons();
            // The actions strip has a fixed 710 px width on the right. It is added to the ribbon
            // after lineGroup, so it docks first and the line group fills what is left.
            var actions = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 710, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(8, 8, 0, 0), BackColor = chrome };
            ribbon.Controls.Add(lineGroup); ribbon.Controls.Add(actions);
            // The checkbox text is empty and its flat style is transparent because the Paint
            // handler below draws the entire 150x52 card itself.
            soundEnabled = new CheckBox { Text = "", AutoSize = false, Size = new Size(150, 52), Margin = new Padding(4, 10, 4, 0), Appearance = Appearance.Normal, TextAlign = ContentAlignment.MiddleCenter, FlatStyle = FlatStyle.Flat, Checked = true, BackColor = Color.Transparent, ForeColor = UiText, Font = new Font(Font, FontStyle.Bold), Cursor = Cursors.Hand, Padding = new Padding(0), AccessibleName = "声音已开启", AccessibleDescription = "切换助手声音提示" };
            soundEnabled.FlatAppearance.BorderSize = 0; soundEnabled.FlatAppearance.CheckedBackColor = Color.Transparent; soundEnabled.FlatAppearance.MouseDownBackColor = Color.Transparent; soundEnabled.FlatAppearance.MouseOverBackColor = Color.Transparent;
            soundEnabled.Paint += (sender, evt) =>
            {
                var check = (CheckBox)sender;
                // The whole client area is painted by hand, so it is first cleared to the parent's
                // back colour, or to white when there is no parent yet.
                evt.Graphics.Clear(check.Parent == null ? Color.White : check.Parent.BackColor);
                evt.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // The card is inset 1 px and shrunk by 3, so on the 150x52 box it spans 1..147 by
                // 1..49 and its 1 px border stays inside the client area.
                var card = new Rectangle(1, 1, check.Width - 3, check.Height - 3);
                // Hover is worked out from the live cursor position at paint time. The MouseEnter
                // and MouseLeave handlers only invalidate, which forces this check to run again.
                bool hover = check.ClientRectangle.Contains(check.PointToClient(Cursor.Position));
                Color cardFill = check.Checked ? Color.FromArgb(246, 251, 247) : Color.FromArgb(249, 250, 252);
                Color cardBorder = check.Checked ? Color.FromArgb(213, 232, 219) : Color.FromArgb(223, 229, 235);
                if (hover) cardFill = check.Checked ? Color.FromArgb(239, 248, 242) : Color.FromArgb(242, 247, 251);
                using (var fillBrush = new SolidBrush(cardFill)) evt.Graphics.FillRoundedRectangle(fillBrush, card, 11);
                using (var borderPen = new Pen(cardBorder)) evt.Graphics.DrawRoundedRectangle(borderPen, card, 11);
                using (var titleFont = new Font(check.Font.FontFamily, 9.0f, FontStyle.Bold)) TextRenderer.DrawText(evt.Graphics, "声音提示", titleFont, new Rectangle(12, 7, 72, 18), UiText, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                Color statusColor = check.Checked ? UiSuccess : UiMuted;
                using (var statusBrush = new SolidBrush(statusColor)) evt.Graphics.FillEllipse(statusBrush, new Rectangle(13, 31, 7, 7));
                using (var statusFont = new Font(check.Font.FontFamily, 8.0f, FontStyle.Regular)) TextRenderer.DrawText(evt.Graphics, check.Checked ? "已开启" : "已关闭", statusFont, new Rectangle(25, 25, 58, 18), statusColor, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                Color track = check.Checked ? Color.FromArgb(55, 169, 105) : Color.FromArgb(177, 187, 197);
                // The switch track covers x 96..140. The 16 px thumb sits at x 100 when off (4 px
                // from the left end) and at x 122 when on (ending at 138).
                var sw = new Rectangle(96, 14, 44, 24);
                using (var trackBrush = new SolidBrush(track)) evt.Graphics.FillRoundedRectangle(trackBrush, sw, 12);
                int thumbX = check.Checked ? 122 : 100;
                // The dark ellipse is drawn one pixel right and down before the white thumb, so it
                // shows as a drop shadow.
                using (var shadowBrush = new SolidBrush(Color.FromArgb(28, 52, 68))) evt.Graphics.FillEllipse(shadowBrush, new Rectangle(thumbX + 1, 19, 16, 16));
                using (var thumbBrush = new SolidBrush(Color.White)) evt.Graphics.FillEllipse(thumbBrush, new Rectangle(thumbX, 18, 16, 16));
                // The focus ring is drawn 3 px inside the card only while the checkbox has focus,
                // so keyboard users can see which control is active.
                if (check.Focused) using (var focusPen = new Pen(Color.FromArgb(92, 154, 207), 1f)) evt.Graphics.DrawRoundedRectangle(focusPen, new Rectangle(3, 3, check.Width - 7, check.Height - 7), 9);
            };
            soundEnabled.MouseEnter += (sender, evt) => soundEnabled.Invalidate();
            soundEnabled.MouseLeave += (sender, evt) => soundEnabled.Invalidate();
            // Turning sound off also clears any pending queued sounds. The accessible name follows
            // the checked state. The preference is saved only after the settings UI is ready and
            // not while settings are being applied to it.
            soundEnabled.CheckedChanged += (sender, evt) => { soundEnabled.AccessibleName = soundEnabled.Checked ? "声音已开启" : "声音已关闭"; soundEnabled.AccessibleDescription = "切换助手声音提示"; soundEnabled.Invalidate(); if (!soundEnabled.Checked) AssistantSoundQueue.ClearPending(); if (settingsUiReady && !applyingSettingsToUi) PersistSoundPreferences(); };
            actions.Controls.Add(soundEnabled);
            // ShowWorkspacePage also hides the routing panel, so this button works from either
            // page.
            actions.Controls.Add(RibbonButton("⚙", "打盘设置", Color.FromArgb(58, 138, 207), (sender, evt) => ShowWorkspacePage(settingsTab)));
            var roomRecordButton = RibbonButton("收", "房间接收记录", Color.FromArgb(43, 170, 218), (sender, evt) => ShowRoomRecordsWindow());
            roomRecordButton.Width = 100; actions.Controls.Add(roomRecordButton);
            dailyFailuresButton = RibbonButton("!", "当日失败跟投", Color.FromArgb(191, 83, 80), (sender, evt) => ShowDailyFailuresWindow());
            dailyFailuresButton.Width = 104;
            actions.Controls.Add(dailyFailuresButton);
            // The handler is async, so the click returns at once while the update check runs. The
            // button is kept in a field so other code can reach it.
            assistantUpdateButton = RibbonButton("↥", "检查更新", Color.FromArgb(199, 142, 82), async (sender, evt) => await CheckAssistantUpdates(true));
            assistantUpdateButton.Name = "checkAssistantUpdates";
            assistantUpdateButton.AccessibleName = "检查更新";
            actions.Controls.Add(assistantUpdateButton);
            actions.Controls.Add(RibbonButton("≡", "查看日志", Color.FromArgb(78, 135, 176), (sender, evt) => ShowConnectionLogsWindow()));
            actions.Controls.Add(RibbonButton("✓", "线路自检", Color.FromArgb(43, 151, 106), (sender, evt) => SelfCheck()));

            workspace = new AssistantBlueTabs { Dock = DockStyle.Fill, Padding = new Point(32, 5), Appearance = TabAppearance.Normal, DrawMode = TabDrawMode.OwnerDrawFixed, ShowToolTips = true };
            // Both the standard DrawItem event and the tab control's HeaderPainter callback go
            // through WorkspaceDrawItem. The callback builds its own event args from the form
            // font, the tab rectangle for that index and an empty draw state.
            workspace.DrawItem += WorkspaceDrawItem;
            ((AssistantBlueTabs)workspace).HeaderPainter = (graphics, index) => WorkspaceDrawItem(workspace, new DrawItemEventArgs(graphics, Font, workspace.GetTabRect(index), index, DrawItemState.None));
            workspace.MouseDown += WorkspaceMouseDown;
            settingsTab = new TabPage("打盘设置") { BackColor = Color.White };
            // routingTab is a plain Panel, not a tab page. It starts hidden and shares pageHost
            // with the workspace, and both fill the host.
            routingTab = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Visible = false };
            logsTab = new TabPage("") { BackColor = Color.White };
            workspace.TabPages.Add(settingsTab);
            pageHost = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            pageHost.Controls.Add(workspace);
            pageHost.Controls.Add(routingTab);
            // The workspace is brought to the front so it is the page seen at startup.
            workspace.BringToFront();
            var status = new StatusStrip { BackColor = Color.FromArgb(213, 230, 246) };
            modeLabel = new ToolStripStatusLabel("模式：本地校验 · 未提交上游") { ForeColor = UiWarning };
            // Spring makes the connection label take all status-strip width left over after the
            // mode label.
            connectionLabel = new ToolStripStatusLabel("平台未连接 | 上游未登录") { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
            status.Items.Add(modeLabel); status.Items.Add(connectionLabel);

            // Docking follows reverse add order: the status strip docks at the bottom, then menu,
            // header and ribbon stack from the top in that order, and pageHost fills the rest.
            Controls.Add(pageHost); Controls.Add(ribbon); Controls.Add(header); Controls.Add(menu); Controls.Add(status);
            ResumeLayout(true);
        }

        /// <summary>
        /// Both panels fill pageHost, so hiding one, showing the other and raising it decides which
        /// one appears.
        /// </summary>
        private void ShowRoutingPage()
        {
            workspace.Visible = false;
            routingTab.Visible = true;
            routingTab.BringToFront();
        }

        /// <summary>
        /// This undoes ShowRoutingPage and also selects the given tab, so a caller lands on a
        /// particular page in one call.
        /// </summary>
        private void ShowWorkspacePage(TabPage page)
        {
            routingTab.Visible = false;
            workspace.Visible = true;
            workspace.SelectedTab = page;
            workspace.BringToFront();
        }

        /// <summary>
        /// The button holds icon and label in Text, but the label is painted by the
        /// AssistantButtonRenderer callback and the icon by the Paint handler. The rest of the
        /// method sets a 77x72 default size that callers may widen.
        /// </summary>
        private Button RibbonButton(string icon, string text, Color color, EventHandler handler)
        {
            var button = new Button();
            button.Size = new Size(77, 72); button.Margin = new Padding(2, 2, 2, 2); button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderSize = 0;
            button.BackColor = chrome; button.Text = icon + Environment.NewLine + text;
            button.Font = new Font(Font.FontFamily, 9f, FontStyle.Regular); button.ForeColor = Color.FromArgb(24, 60, 94); button.Click += handler;
            AssistantButtonRenderer.Apply(button, (graphics, bounds, pressed) =>
            {
                // The label band runs from y 43 to 67 and is 6 px narrower than the client. For
                // the default 77 px width that is 71 px; on the 104 px failures button it is 98
                // px.
                var labelRect = new Rectangle(3, 43, button.ClientSize.Width - 6, 24);
                // When the renderer reports a pressed state, the label moves down and right by one
                // pixel to look pushed.
                if (pressed) labelRect.Offset(1, 1);
                TextRenderer.DrawText(graphics, text, button.Font, labelRect, button.Enabled ? button.ForeColor : SystemColors.GrayText, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            });
            button.Paint += (sender, evt) =>
            {
                // The 30 px icon tile is centred horizontally: left is (77 - 30) / 2 = 23 on a
                // default button and 35 on the 100 px room-record button.
                int left = (button.ClientSize.Width - 30) / 2;
                using (var brush = new SolidBrush(color)) evt.Graphics.FillRoundedRectangle(brush, new Rectangle(left, 9, 30, 30), 5);
                // The glyph is drawn centred in a 30x22 box starting 4 px below the tile's top
                // edge.
                using (var glyph = new Font(Font.FontFamily, 12f, FontStyle.Bold))
                using (var brush = new SolidBrush(Color.White)) evt.Graphics.DrawString(icon, glyph, brush, new RectangleF(left, 13, 30, 22), new StringFormat { Alignment = StringAlignment.Center });
            };
            return button;
        }

        /// <summary>
        /// The settings page nests a scrolling host, a content panel docked to the top whose height
        /// is set explicitly, a banner, and a top-down flow of sections.
        /// </summary>
        private void BuildSettingsTab()
        {
            var host = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = chrome };
            settingsTab.Controls.Add(host);
            // The height of 910 is only a starting value; layoutSettings replaces it with the
            // measured total.
            var content = new Panel { Name = "settingsContent", Dock = DockStyle.Top, Height = 910, BackColor = panelGray };
            host.Controls.Add(content);
            var banner = new Label { Name = "settingsBanner", Text = "平台接入与打盘参数设置", Height = 56, Dock = DockStyle.Top, TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.FromArgb(116, 203, 239), ForeColor = Color.White, Font = new Font(Font.FontFamily, 17f, FontStyle.Bold) };
            var body = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = false, Padding = new Padding(0, 8, 0, 0), Font = new Font(Font.FontFamily, 10f) };
            content.Controls.Add(body);
            // The banner is added after the body, so it docks to the top first and the body fills
            // the space beneath it.
            content.Controls.Add(banner);

            var capability = Section("当前能力状态", 76);
            settingsCapabilityState = new Label { Dock = DockStyle.Fill, Padding = new Padding(10, 4, 10, 4), ForeColor = UiDanger, TextAlign = ContentAlignment.MiddleLeft };
            capability.Controls.Add(settingsCapabilityState);
            body.Controls.Add(capability);

            var connection = Section("房间连接 · 输入打盘密码即可", 88);
            connection.Controls.Add(FieldLabel("打盘密码：", 10, 28));
            settingsApiKey = TextField("", 90, 24, 340, true);
            settingsApiKey.TextChanged += (sender, evt) =>
            {
                // When automatic verification is off, editing the password changes nothing here;
                // checking then relies on the Verify button.
                if (!automaticVerificationEnabled) return;
                // The pending verification is stopped before the early return. Typing back the
                // already-verified password (compared after trimming, case-sensitive) cancels any
                // queued check and leaves the current connection state alone, unless an earlier edit
                // paused the heartbeat, in which case verification is queued again to resume it.
                passwordVerificationTimer.Stop(); if (apiKey != null && string.Equals(apiKey.Text, settingsApiKey.Text.Trim(), StringComparison.Ordinal)) { if (!platformHeartbeatTimer.Enabled) passwordVerificationTimer.Start(); return; }
                // A real change stops the test-order and heartbeat timers and puts the status into
                // a warning state. A blank field shows the enter-password prompt.
                testOrderTimer.Stop(); platformHeartbeatTimer.Stop(); settingsConnectionState.Text = string.IsNullOrWhiteSpace(settingsApiKey.Text) ? "请输入打盘密码" : "等待自动验证..."; settingsConnectionState.ForeColor = UiWarning;
                // Whitespace-only input never queues verification, so the state stays at the
                // prompt until real text is entered.
                if (!string.IsNullOrWhiteSpace(settingsApiKey.Text)) passwordVerificationTimer.Start();
            };
            connection.Controls.Add(settingsApiKey);
            // The settings connection is synced to the routing side before the heartbeat check, so
            // the check uses the values just typed.
            connection.Controls.Add(SmallButton("验证", 440, 23, async (sender, evt) => { SyncSettingsConnectionToRouting(); await CheckPlatformHeartbeat(true); }));
            // The address field starts at the default room address, is hidden, and is read-only
            // when server authenticity is required. Its text still drives IsRoomReceiveMode and
            // the capability refresh.
            settingsProxyAddress = TextField(RoomConnection.DefaultAddress, 90, 54, 340, false);
            settingsProxyAddress.ReadOnly = ServerAuthenticity.Required;
            settingsProxyAddress.Visible = false;
            connection.Controls.Add(settingsProxyAddress);
            settingsConnectionState = RedLabel("未验证", 520, 28);
            connection.Controls.Add(settingsConnectionState);
            settingsRoomIdentity = new Label { Text = "验证后显示所属房间和管理账号", AutoSize = true, Location = new Point(12, 59), ForeColor = UiMuted };
            connection.Controls.Add(settingsRoomIdentity);
            body.Controls.Add(connection);

            var sound = Section("声音提示", 58);
            soundSuccess = Check("投注成功提示", 12, 28, true);
            soundFailure = Check("投注失败提示", 177, 28, true);
            soundOffline = Check("掉线提示音", 342, 28, true);
            sound.Controls.Add(soundSuccess); sound.Controls.Add(soundFailure); sound.Controls.Add(soundOffline);
            // All three alert checkboxes use the same guard as the ribbon toggle, so loading
            // settings into them does not save anything.
            soundSuccess.CheckedChanged += (sender, evt) => { if (settingsUiReady && !applyingSettingsToUi) PersistSoundPreferences(); };
            soundFailure.CheckedChanged += (sender, evt) => { if (settingsUiReady && !applyingSettingsToUi) PersistSoundPreferences(); };
            soundOffline.CheckedChanged += (sender, evt) => { if (settingsUiReady && !applyingSettingsToUi) PersistSoundPreferences(); };
            body.Controls.Add(sound);

            var fly = Section("飞单模式", 58);
            realtimeTransfer = Check("实时转发", 12, 28, false);
            delayedTransfer = Check("延时转发", 175, 28, true);
            delaySeconds = TextField("30", 265, 25, 38, false);
            // The two forwarding modes act as a radio pair only when one is checked. Unchecking
            // one does not check the other, so both can be off. Checking realtime unchecks
            // delayed, which runs the delayed handler and disables the seconds field.
            realtimeTransfer.CheckedChanged += (sender, evt) => { if (realtimeTransfer.Checked) delayedTransfer.Checked = false; };
            // The delay field is editable only in delayed mode and only when the address is not a
            // room-receive endpoint.
            delayedTransfer.CheckedChanged += (sender, evt) => { if (delayedTransfer.Checked) realtimeTransfer.Checked = false; delaySeconds.Enabled = delayedTransfer.Checked && !IsRoomReceiveMode; };
            fly.Controls.Add(realtimeTransfer); fly.Controls.Add(delayedTransfer); fly.Controls.Add(delaySeconds); fly.Controls.Add(FieldLabel("秒(仅本地演示，不控制房间接收)", 310, 28));
            // This section and the order, alert and stop sections are hidden, and layoutSettings
            // leaves them out of the height total.
            fly.Visible = false;
            body.Controls.Add(fly);

            var order = Section("订单处理", 58);
            rejectConflicts = Check("冲突拒绝(未启用)", 12, 28, true); reverseSides = Check("两面反投(未启用)", 175, 28, false); splitOrders = Check("拆单(仅演示)", 340, 28, true); retryFailures = Check("重试开关(未启用)", 510, 28, true);
            order.Controls.Add(rejectConflicts); order.Controls.Add(reverseSides); order.Controls.Add(splitOrders); order.Controls.Add(retryFailures);
            order.Visible = false;
            body.Controls.Add(order);

            var alert = Section("盈亏告警(未启用)", 88);
            alert.Controls.Add(FieldLabel("盘内输：", 12, 31)); alertLoss = TextField("0", 70, 27, 62, false); alert.Controls.Add(alertLoss);
            alert.Controls.Add(FieldLabel("盘内赢：", 145, 31)); alertWin = TextField("0", 205, 27, 62, false); alert.Controls.Add(alertWin);
            alert.Controls.Add(FieldLabel("Email：", 280, 31)); alertEmail = TextField("", 335, 27, 180, false); alert.Controls.Add(alertEmail);
            alert.Controls.Add(FieldLabel("告警方式：", 12, 61)); alert.Controls.Add(new Label { Text = "盈亏告警未接入；Email不会发送", AutoSize = true, Location = new Point(82, 64), ForeColor = UiText });
            alert.Visible = false;
            body.Controls.Add(alert);

            var stop = Section("止盈止损(未启用)", 58);
            stop.Controls.Add(FieldLabel("盘内输：", 60, 30)); stopLoss = TextField("0", 120, 26, 60, false); stop.Controls.Add(stopLoss); stop.Controls.Add(FieldLabel("时停止", 188, 30));
            stop.Controls.Add(FieldLabel("盘内赢：", 310, 30)); stopWin = TextField("0", 370, 26, 60, false); stop.Controls.Add(stopWin); stop.Controls.Add(FieldLabel("时停止", 438, 30));
            stop.Visible = false;
            body.Controls.Add(stop);

            var followSection = Section("跟投设置", 440);
            followGrid = new DataGridView { Dock = DockStyle.Fill, BackgroundColor = Color.White, BorderStyle = BorderStyle.None, AllowUserToAddRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
            followGrid.EnableHeadersVisualStyles = false;
            followGrid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(220, 234, 247);
            followGrid.ColumnHeadersDefaultCellStyle.ForeColor = UiText;
            followGrid.GridColor = Color.FromArgb(188, 211, 232);
            followGrid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "enabled", HeaderText = "是否启用", FillWeight = 30, MinimumWidth = 80 });
            followGrid.Columns.Add("type", "赛事类型"); followGrid.Columns.Add("min", "最低金额"); followGrid.Columns.Add("max", "最高金额"); followGrid.Columns.Add("split", "分投金额");
            // Fourteen game types are seeded, each enabled, with minimum 1, maximum 100000 and
            // split 20000 stored as text in plain text columns.
            foreach (var name in new[] { "幸运飞艇", "极速赛车", "极速时时彩", "澳洲幸运5", "澳洲幸运10", "极速飞艇", "SG飞艇", "幸运时时彩", "PC蛋蛋", "加拿大28", "加拿大网盘", "极速快3", "宾果赛车(A)", "宾果时时彩(一)" }) followGrid.Rows.Add(true, name, "1", "100000", "20000");
            followSection.Controls.Add(followGrid);
            followSection.Visible = true;
            body.Controls.Add(followSection);

            var logs = Section("配置操作", 58);
            logs.Controls.Add(SmallButton("保存配置", 12, 23, (sender, evt) => SaveSettingsFromUi(true)));
            // Restoring defaults replaces the in-memory settings and refills the controls but
            // writes nothing to disk until the user saves.
            logs.Controls.Add(SmallButton("恢复默认", 100, 23, (sender, evt) => { appSettings = AppSettings.CreateDefault(); ApplySettingsToUi(); Log("打盘参数已恢复为默认值，尚未保存"); }));
            logs.Controls.Add(new Label { Text = "API密钥使用Windows当前用户加密；上游密码不写入磁盘", AutoSize = true, Location = new Point(205, 29), ForeColor = UiMuted });
            body.Controls.Add(logs);

            // Example: a 1000 px host gives pageWidth max(760, min(1200, 920)) = 920 and side
            // padding 40. A 700 px host clamps to 760 with padding 10, so the page is wider than
            // the host and scrolls sideways. A 2000 px host caps at 1200 with padding 400.
            Action layoutSettings = () =>
            {
                int viewport = Math.Max(0, host.ClientSize.Width);
                int pageWidth = Math.Max(760, Math.Min(1200, (int)(viewport * 0.92)));
                int hostHorizontalPadding = Math.Max(10, (viewport - pageWidth) / 2);
                host.Padding = new Padding(hostHorizontalPadding, 16, hostHorizontalPadding, 16);
                // Layout is forced here so content.ClientSize already reflects the new padding
                // before it is read.
                host.PerformLayout();
                int usableWidth = content.ClientSize.Width;
                int bodyHeight = body.Padding.Vertical;
                // Each section is stretched to the usable width less its margins and the body
                // padding, with a 100 px floor. The four hidden sections are skipped by identity,
                // not by their Visible flag.
                foreach (Control control in body.Controls) { control.Width = Math.Max(100, usableWidth - control.Margin.Horizontal - body.Padding.Horizontal); if (control != fly && control != order && control != alert && control != stop) bodyHeight += control.Height + control.Margin.Vertical; }
                // The 12 px added below the sections keeps the last one clear of the bottom edge.
                // The resulting height is what lets the auto-scrolling host scroll vertically.
                content.Height = banner.Height + bodyHeight + 12;
            };
            // Layout runs on every host resize and once now, so the first display is already
            // sized.
            host.Resize += (sender, evt) => layoutSettings();
            layoutSettings();
            settingsProxyAddress.TextChanged += (sender, evt) => UpdateSettingsCapabilities();
            // Capabilities are refreshed whenever the hidden address changes and once here to set
            // the initial state.
            UpdateSettingsCapabilities();
        }

        /// <summary>
        /// This is true only when the trimmed address parses as an absolute URI whose path exactly
        /// matches one of the two endpoint paths, compared case-sensitively. A query string does
        /// not affect the match, a bare path fails the absolute parse, and a null field gives
        /// false.
        /// </summary>
        private bool IsRoomReceiveMode { get { Uri parsedProxy; return settingsProxyAddress != null && Uri.TryCreate(settingsProxyAddress.Text.Trim(), UriKind.Absolute, out parsedProxy) && (parsedProxy.AbsolutePath == "/Agent/pan-room-api.php" || parsedProxy.AbsolutePath == "/Agent/pan-test-api.php"); } }

        /// <summary>
        /// One description string serves as both the accessible description and the tooltip, so
        /// screen readers and hover text explain why a control is disabled.
        /// </summary>
        private void SetSettingsAvailability(Control control, bool available, string description) { control.Enabled = available; control.AccessibleDescription = description; settingsCapabilityTips.SetToolTip(control, description); }
    }
}
