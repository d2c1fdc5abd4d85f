/*
 * Builds one member page per upstream route and restores saved route orders into the per-route
 * order store. The static helpers fold game aliases into canonical names and resolve a route line
 * from either a profile id or a profile note; RestoreAssistantRouteOrder uses them to turn a saved
 * history row back into an AssistantOrderRecord. BuildMemberPage hands each page to a fresh
 * MemberPageScope, whose fields hold that page's state. The scope builds three parts: the account
 * box, a server-address editor backed by a hidden grid, and a login box. It registers its
 * submitters, refreshers and poller in the owner's dictionaries, keyed by route line, and starts
 * four timers that are stopped when the page is disposed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PanAssistantDesktop
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Strips every whitespace run, not just the ends, and lowercases with the invariant
        /// culture before matching aliases. Null becomes "". Example: " 加拿大28 - 玩法二 " becomes
        /// "加拿大28-玩法二" and maps to "加拿大网盘".
        /// </summary>
        private static string NormalizeAssistantGame(string game)
        {
            string key = Regex.Replace((game ?? "").Trim(), @"\s+", "").ToLowerInvariant();
            // "加拿大2.0", 玩法一 and 玩法三 all collapse to the same canonical game, so callers comparing
            // normalized keys treat them as one game.
            if (key == "加拿大2.0" || key == "加拿大28-玩法一") return "加拿大28";
            if (key == "加拿大28-玩法二") return "加拿大网盘";
            if (key == "加拿大28-玩法三") return "加拿大28";
            // Unknown games come back in their normalized form (no spaces, lowercased), not as the
            // caller passed them.
            return key;
        }
        /// <summary>
        /// Returns the canonical label only for the two known games. Any other input is returned as
        /// the caller's own text, merely trimmed, so inner spaces and case survive. Example: "
        /// Lucky 8 " gives "Lucky 8", while NormalizeAssistantGame would give "lucky8".
        /// </summary>
        private static string AssistantGameLabel(string game)
        {
            string key = NormalizeAssistantGame(game);
            return key == "加拿大28" ? "加拿大28" :
                   key == "加拿大网盘" ? "加拿大网盘" : (game ?? "").Trim();
        }

        /// <summary>
        /// Resolution order: the route line itself if it is a known profile key, then the first
        /// profile whose Note equals routeName ignoring case, then the trimmed route line. Null
        /// input with no match yields "", which callers treat as unresolved.
        /// </summary>
        private string ResolveAssistantRouteLine(string routeLine, string routeName)
        {
            if (!string.IsNullOrWhiteSpace(routeLine)
                && assistantLineProfiles.ContainsKey(routeLine))
                return routeLine;
            if (!string.IsNullOrWhiteSpace(routeName))
            {
                // When several profiles share a note, the enumeration order of the dictionary
                // values decides which id wins.
                var profile = assistantLineProfiles.Values.FirstOrDefault(p =>
                    string.Equals(p.Note, routeName, StringComparison.OrdinalIgnoreCase));
                if (profile != null) return profile.Id;
            }
            return (routeLine ?? "").Trim();
        }

        /// <summary>
        /// Expects a saved row of at least 11 cells: 0 received time, 1 room, 2 order id, 3
        /// account, 4 "game / issue", 5 content, 6 amount, 8 "route name (line)", 9 transfer
        /// amount, 10 result message. Cell 7 is not read. Shorter or null rows are ignored.
        /// </summary>
        private void RestoreAssistantRouteOrder(string[] cells)
        {
            if (cells == null || cells.Length < 11) return;
            // Captures the last parenthesised text at the end of the cell, which must contain no
            // nested parentheses. Example: "主线 (alpha)" gives line "alpha" and name "主线". Without
            // a match the whole cell is treated as the name and the line starts as "".
            var routeMatch = Regex.Match(cells[8] ?? "", @"\(([^()]+)\)\s*$");
            string routeLine = ResolveAssistantRouteLine(
                routeMatch.Success ? routeMatch.Groups[1].Value : "",
                routeMatch.Success ? (cells[8] ?? "").Substring(0, routeMatch.Index).Trim() : cells[8]);
            // Rows whose route cannot be resolved to any line are dropped without a record.
            if (string.IsNullOrWhiteSpace(routeLine)) return;
            string total = cells[4] ?? "";
            // The last " / " separates game from issue, so a game name that itself contains " / "
            // keeps all of its earlier parts. Example: "加拿大28 / 3012345" gives Game "加拿大28" and
            // Issue "3012345". Without a separator, Issue becomes "-".
            int split = total.LastIndexOf(" / ", StringComparison.Ordinal);
            decimal amount;
            // A failed parse, including a null cell, leaves the amount at 0. The invariant culture
            // with NumberStyles.Number accepts "1,234.5" as 1234.5.
            decimal.TryParse(cells[6], NumberStyles.Number, CultureInfo.InvariantCulture, out amount);
            decimal transferAmount;
            decimal.TryParse(cells[9], NumberStyles.Number, CultureInfo.InvariantCulture, out transferAmount);
            // Outcome is "validated" only when the message contains 通过 but not 未通过. Any other
            // text, including empty, counts as rejected. The upstream state, id and odds are all
            // re-extracted from that same message cell.
            UpsertAssistantRouteOrder(new AssistantOrderRecord
            {
                Room = cells[1],
                ReceivedAt = cells[0],
                OrderId = cells[2],
                Account = cells[3],
                Game = split >= 0 ? total.Substring(0, split) : total,
                Issue = split >= 0 ? total.Substring(split + 3) : "-",
                Content = cells[5],
                RouteLine = routeLine,
                RouteName = routeMatch.Success ? (cells[8] ?? "").Substring(0, routeMatch.Index).Trim() : cells[8],
                Amount = amount,
                TransferAmount = transferAmount,
                Outcome = (cells[10] ?? "").Contains("通过") && !(cells[10] ?? "").Contains("未通过") ? "validated" : "rejected",
                Message = cells[10],
                UpstreamState = ExtractRestoredUpstreamState(cells[10]),
                UpstreamOrderId = ExtractRestoredUpstreamId(cells[10]),
                UpstreamOdds = ExtractRestoredUpstreamOdds(cells[10]),
            }, false);
        }

        /// <summary>
        /// A new scope per page keeps each route's login, server and timer state separate from
        /// other routes' pages.
        /// </summary>
        private void BuildMemberPage(TabPage page, AssistantLineProfile profile)
        {
            new MemberPageScope { owner = this, page = page, profile = profile }.BuildMemberPage();
        }

        private sealed partial class MemberPageScope
        {
        /// <summary>
        /// Reads the saved profile, builds the top strip (account, servers, login) above the game
        /// tabs, wires the delegate fields, and registers this route in the owner's lookup tables.
        /// The timers are started last, after every handler they call has been assigned.
        /// </summary>
        internal void BuildMemberPage()
        {
            routeLine = profile.Id;
            platform = profile.Provider;
            accountLoggedIn = false;
            loginBaseUrl = null;
            loadLoginCaptcha = null;
            string savedAccount, savedPassword, savedAutoLoginTime;
            bool autoLoginEnabled;
            // Besides the locals, this fills the preferredServer field, which later orders and
            // selects the server rows.
            owner.LoadMemberProfile(
                routeLine, out savedAccount, out preferredServer, out savedPassword,
                out autoLoginEnabled, out savedAutoLoginTime);

            Panel container = new Panel { Dock = DockStyle.Fill, BackColor = owner.chrome };
            page.Controls.Add(container);

            // A 210-pixel strip split 27% / 36.5% / 36.5% for the account, server and login
            // groups.
            TableLayoutPanel top = new TableLayoutPanel
            {
                Dock = DockStyle.Top, Height = 210, ColumnCount = 3, RowCount = 1,
                BackColor = owner.chrome
            };
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 27));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 36.5F));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 36.5F));
            container.Controls.Add(top);

            GroupBox account = owner.Group("账号信息");
            top.Controls.Add(account, 0, 0);
            accountUserValue = owner.AddInfoPair(account, "用户名：", "", 14, 30);
            Label accountTurnoverValue = owner.AddInfoPair(account, "流　水：", "0", 14, 58);
            Label accountBalanceValue = owner.AddInfoPair(account, "余　额：", "", 14, 86);
            // On 166 platforms this label shows the unsettled amount instead of the bet amount.
            Label accountBetValue = owner.AddInfoPair(account, Is166Platform(platform) ? "未结金额：" : "下注金额：", "0", 165, 30);
            Label accountWinValue = owner.AddInfoPair(account, "输赢金额：", "0", 165, 58);
            Label accountCountValue = owner.AddInfoPair(account, "注单笔数：", "0", 165, 86);
            // On 166 platforms the four report values show "-" until the first account snapshot
            // arrives. The tooltips say that they come from the upstream account's daily report,
            // not from room batches.
            if (Is166Platform(platform))
            {
                accountTurnoverValue.Text = accountBetValue.Text = accountWinValue.Text
                    = accountCountValue.Text = "-";
                owner.settingsCapabilityTips.SetToolTip(accountTurnoverValue,
                    "今日投注总金额，读取上游账户报表；包含该账户所有彩种");
                owner.settingsCapabilityTips.SetToolTip(accountBetValue,
                    "当前未结算投注金额，结算后减少或归零");
                owner.settingsCapabilityTips.SetToolTip(accountWinValue,
                    "上游账户今日已结算输赢");
                owner.settingsCapabilityTips.SetToolTip(accountCountValue,
                    "上游账户报表今日注单总笔数，不是房间接收批次数");
            }
            // Hidden at first. The handler below makes it visible on its first text change and
            // never hides it again.
            accountStatus = new Label
            {
                Text = "未登录", AutoSize = true, Location = new Point(14, 120),
                ForeColor = UiWarning, Visible = false
            };
            account.Controls.Add(accountStatus);
            accountStatus.TextChanged += (s, e) => accountStatus.Visible = true;
            // Hidden holders for the current game and issue. They take no part in the layout.
            Label currentGameValue = new Label { Visible = false };
            Label currentIssueValue = new Label { Visible = false };
            account.Controls.Add(currentGameValue);
            account.Controls.Add(currentIssueValue);
            // Optimistic values, captured by applyAccountSnapshot, that can hold a field against a
            // snapshot until optimisticAccountUntil passes.
            var optimisticAccountUntil = DateTime.MinValue;
            decimal optimisticBalance = 0, optimisticBetAmount = 0, optimisticTurnover = 0;
            int optimisticOrderCount = 0;
            bool hasOptimisticBalance = false;
            // The parsers remove commas and parse with NumberStyles.Any in the invariant culture.
            // They return null on failure, so a bad field leaves its label unchanged. Example:
            // "1,234.50" parses to 1234.50.
            Func<string, decimal?> parseAccountDecimal = value => decimal.TryParse(
                (value ?? "").Replace(",", ""), NumberStyles.Any,
                CultureInfo.InvariantCulture, out decimal result) ? (decimal?)result : null;
            Func<string, int?> parseAccountCount = value => int.TryParse(
                (value ?? "").Replace(",", ""), NumberStyles.Any,
                CultureInfo.InvariantCulture, out int result) ? (int?)result : null;
            // Formats with at most four decimals and drops trailing zeros. Example: 12.5000 gives
            // "12.5".
            Func<decimal, string> formatAccountDecimal = value => value.ToString(
                "0.####", CultureInfo.InvariantCulture);
            // Applies an account snapshot to the labels. A null snapshot changes nothing.
            applyAccountSnapshot = snapshot =>
            {
                if (snapshot == null) return;
                // Every field is overwritten when the snapshot is authoritative or the optimistic
                // window has ended. Otherwise each field is guarded on its own, and updates only
                // if no optimistic value is pending for it.
                var force = snapshot.BalanceIsAuthoritative
                    || DateTime.Now >= optimisticAccountUntil;
                var balance = force || !hasOptimisticBalance
                    ? parseAccountDecimal(snapshot.Balance) : null;
                var current = force || optimisticBetAmount <= 0
                    ? parseAccountDecimal(snapshot.BetAmount) : null;
                var turnover = force || optimisticTurnover <= 0
                    ? parseAccountDecimal(snapshot.TodayTurnover) : null;
                var count = force || optimisticOrderCount <= 0
                    ? parseAccountCount(snapshot.OrderCount) : null;
                // The displayed values use "0.####", so 1234.50 shows as "1234.5". Fields that
                // were withheld or failed to parse keep their previous text.
                if (balance.HasValue) accountBalanceValue.Text = balance.Value.ToString("0.####");
                if (current.HasValue)
                {
                    accountBetValue.Text = current.Value.ToString("0.####");
                }
                if (turnover.HasValue)
                {
                    accountTurnoverValue.Text = turnover.Value.ToString("0.####");
                }
                if (count.HasValue)
                {
                    accountCountValue.Text = count.Value.ToString("0");
                }
            };
            // Hidden room-order status line. Its vertical position is moved by the accountStatus
            // and onlineSignal handlers below.
            Label orderStatus = new Label
            {
                Text = "房间注单：等待对应线路订单 · " +
                    "SGWIN信用支持自动提交与结果回传",
                AutoSize = true, Location = new Point(14, 174), ForeColor = UiWarning,
                Visible = false
            };
            account.Controls.Add(orderStatus);
            // Registered by route line, so rebuilding a page for the same route replaces the
            // earlier label.
            owner.assistantRouteOrderStatus[routeLine] = orderStatus;

            // The game tabs fill the rest of the page. BringToFront makes them dock last, so they
            // take only the space left below the top strip.
            gameTabs = new AssistantBlueTabs
            {
                Dock = DockStyle.Fill, Appearance = TabAppearance.Normal,
                Padding = new Point(22, 5),
                EmptyAreaBackColor = Color.FromArgb(240, 240, 240),
                GameTabCards = true
            };
            container.Controls.Add(gameTabs);
            gameTabs.BringToFront();
            owner.assistantRouteGameTabs[routeLine] = gameTabs;

            servers = owner.Group("盘口服务器地址 · 未登录");
            // Puts the order status at y=150 when the account status is showing, and at y=120
            // otherwise.
            accountStatus.TextChanged += (s, e) => orderStatus.Location = new Point(
                14, accountStatus.Visible ? 150 : 120);
            top.Controls.Add(servers, 1, 0);
            // The hidden grid is high enough to hold a row: Mono's grid, made current on a row it
            // cannot show, fails on any row but the first and the last.
            serverGrid = new DataGridView
            {
                Visible = false, Size = new Size(1, 100), AllowUserToAddRows = false,
                RowHeadersVisible = false, ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
            };
            serverGrid.Columns.Add("server", "服务器");
            serverGrid.Columns.Add("response", "响应");
            serverGrid.Columns.Add("status", "状态");
            // Starts from the cached servers. If the cache is empty, the preferred server alone is
            // used.
            List<string> serverRows = LoadServerCache(routeLine);
            if (serverRows.Count == 0 && !string.IsNullOrWhiteSpace(preferredServer))
                serverRows.Add(preferredServer);
            // Moves the preferred server, matched ignoring case, to the front, so it becomes grid
            // row 0.
            if (!string.IsNullOrWhiteSpace(preferredServer))
            {
                var match = serverRows.FirstOrDefault(server => string.Equals(
                    server, preferredServer, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrWhiteSpace(match))
                {
                    serverRows.Remove(match);
                    serverRows.Insert(0, match);
                }
            }
            // At most 50 cached addresses enter the grid, each marked untested and cached.
            foreach (string server in serverRows.Take(50))
                serverGrid.Rows.Add(server, "未测试", "缓存");
            if (!string.IsNullOrWhiteSpace(preferredServer))
            {
                // Selects the preferred row and makes it current, so the selection-based lookups
                // start on it.
                foreach (DataGridViewRow row in serverGrid.Rows)
                {
                    if (string.Equals(Convert.ToString(row.Cells[0].Value),
                        preferredServer, StringComparison.OrdinalIgnoreCase))
                    {
                        row.Selected = true;
                        serverGrid.CurrentCell = row.Cells[0];
                        break;
                    }
                }
            }
            servers.Controls.Add(serverGrid);
            Panel serverPanel = new Panel
            {
                Dock = DockStyle.Fill, AutoScroll = true, BackColor = owner.panelGray
            };
            // 51 slot rows in three columns: the address box fills, the state label is 95 px, and
            // the switch button is 62 px.
            TableLayoutPanel serverEditor = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                ColumnCount = 3, RowCount = 51,
                Padding = new Padding(5, 1, 5, 0), BackColor = owner.panelGray,
                Height = 142
            };
            serverEditor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            serverEditor.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 95));
            serverEditor.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 62));
            // The slot lists and the three per-slot arrays are all indexed by slot, and the arrays
            // are sized to the 51 slots built below.
            serverAddressEditors = new List<TextBox>();
            serverStateLabels = new List<Label>();
            var serverSwitchButtons = new List<Button>();
            switchServerAddress = null;
            manualRouteSwitchInProgress = false;
            serverAddressDirty = new bool[51];
            serverAddressInvalid = new bool[51];
            serverAddressError = new string[51];
            refreshingServerEditor = false;
            forceRefreshServerEditor = false;
            serverAddressTips = new ToolTip
            {
                AutoPopDelay = 12000,
                InitialDelay = 350,
                ReshowDelay = 100
            };
            clearServerAddress = null;
            commitServerAddress = null;
            pasteServerAddresses = null;
            switchingRoute = false;
            Action refreshServerTable = null;
            accountRefreshInProgress = false;
            selectedServer = null;
            speedButton = null; pasteAddressButton = null;
            // Rebuilds every slot from the hidden grid through AssistantAccessPresentation.
            // refreshingServerEditor stays set while it runs, so text changes made here do not
            // call it again.
            refreshServerEditor = () =>
            {
                refreshingServerEditor = true;
                try
                {
                    // Only the "guangya" route uses the login-page layout: the group title and
                    // colour come from the presentation, and the switch buttons are shown. Other
                    // routes get a fixed title, row spans, and speed and paste buttons that can be
                    // enabled or disabled.
                    var loginPage = routeLine == "guangya";
                    AssistantAccessPresentation.ServerEditorState presentation;
                    try
                    {
                        var savedAddresses = GetRouteServerAddresses(routeLine);
                        var rows = new List<AssistantAccessPresentation.ServerTableRow>();
                        for (int row = 0; row < serverGrid.Rows.Count; row++)
                        {
                            // Blank grid rows are skipped, so a presentation row index can differ
                            // from its grid row index.
                            var server = Convert.ToString(serverGrid.Rows[row].Cells[0].Value ?? "");
                            if (string.IsNullOrWhiteSpace(server)) continue;
                            // A row may be deleted when its status is "缓存" or when its address,
                            // ignoring case, is among the route's saved addresses.
                            rows.Add(new AssistantAccessPresentation.ServerTableRow
                            {
                                Address = server,
                                Response = Convert.ToString(serverGrid.Rows[row].Cells[1].Value ?? "未测试"),
                                Status = Convert.ToString(serverGrid.Rows[row].Cells[2].Value ?? ""),
                                Selected = serverGrid.SelectedRows.Contains(serverGrid.Rows[row]),
                                AllowDelete = string.Equals(
                                    Convert.ToString(serverGrid.Rows[row].Cells[2].Value ?? ""), "缓存",
                                    StringComparison.OrdinalIgnoreCase)
                                    || savedAddresses.Any(saved => string.Equals(
                                        saved, server, StringComparison.OrdinalIgnoreCase))
                            });
                        }
                        // Passes the editors' current text and dirty flags along with the route
                        // failure start time, replay permission, any manual switch in progress,
                        // and the current clock.
                        presentation = AssistantAccessPresentation.BuildServerEditorState(
                            serverAddressEditors.Count, loginPage,
                            new AssistantAccessPresentation.EditingSnapshot
                            {
                                Addresses = serverAddressEditors.Select(editor => editor.Text).ToArray(),
                                Dirty = serverAddressDirty,
                                Initialized = true,
                            },
                            rows, savedAddresses,
                            preferredServer, RouteFailureStartedAt(),
                            AllowSameAddressReplay(), manualRouteSwitchInProgress,
                            DateTime.Now);
                    }
                    catch (Exception ex)
                    {
                        // Any failure building the state still yields a full slot layout carrying
                        // the error message, so the loop below always runs.
                        presentation = AssistantAccessPresentation.BuildUnavailableServerState(
                            serverAddressEditors.Count,
                            loginPage && accountRefreshInProgress, ex.Message);
                    }
                    if (loginPage)
                    {
                        servers.Text = presentation.GroupText;
                        servers.ForeColor = presentation.GroupForeColor;
                    }
                    else
                    {
                        servers.Text = "盘口服务器地址";
                        servers.ForeColor = Color.Black;
                        // These buttons must already exist on the first call at the end of the
                        // server setup. They are created in the toolbar code just above it.
                        speedButton.Enabled = presentation.SpeedEnabled;
                        pasteAddressButton.Enabled = presentation.PasteEnabled;
                    }
                    // AddressSlots must hold at least as many entries as there are editors, 51
                    // here.
                    for (int i = 0; i < serverAddressEditors.Count; i++)
                    {
                        var view = presentation.AddressSlots[i];
                        var editor = serverAddressEditors[i];
                        // Text is written only when it differs. forceRefreshServerEditor stops the
                        // nested refresh, but the TextChanged handler still marks the slot dirty
                        // and clears its error.
                        if (editor.Text != view.Text)
                        {
                            forceRefreshServerEditor = true;
                            editor.Text = view.Text;
                            forceRefreshServerEditor = false;
                        }
                        editor.BackColor = view.BackColor;
                        editor.ForeColor = view.ForeColor;
                        editor.BorderStyle = view.BorderStyle;
                        editor.Enabled = view.Enabled;
                        editor.ReadOnly = view.ReadOnly;
                        if (!loginPage)
                        {
                            // Written after the text because the text change above clears these
                            // flags. In the reverse order the validation result would be wiped.
                            serverAddressInvalid[i] = view.Invalid;
                            serverAddressError[i] = view.Error;
                        }
                        var label = serverStateLabels[i];
                        label.Text = view.Text;
                        label.ForeColor = view.ForeColor;
                        label.Visible = view.StateVisible;
                        if (loginPage)
                        {
                            serverSwitchButtons[i].Text = view.ActionText;
                            serverSwitchButtons[i].ForeColor = view.ForeColor;
                            serverSwitchButtons[i].Enabled = view.ActionEnabled;
                            serverSwitchButtons[i].Visible = view.ActionVisible;
                        }
                        else
                        {
                            // The editor and the label share column 0 of the same row, and
                            // visibility decides which one shows. This overlaps the label's own
                            // column-1 placement.
                            serverEditor.SetCellPosition(editor, new TableLayoutPanelCellPosition(0, i));
                            serverEditor.SetCellPosition(label, new TableLayoutPanelCellPosition(0, i));
                            serverEditor.SetRowSpan(editor, view.RowSpan);
                            editor.Visible = view.AddressVisible;
                            label.Visible = view.StateVisible;
                        }
                        // Rows beyond VisibleRows get zero height, which hides their controls
                        // without removing them.
                        serverEditor.RowStyles[i] = new RowStyle(SizeType.Absolute, i < presentation.VisibleRows ? 28 : 0);
                    }
                }
                finally
                {
                    // Always cleared, even when applying the state throws, so later edits can
                    // trigger refreshes again.
                    refreshingServerEditor = false;
                }
            };
            resetServerAddressEditorMarkers = null;
            // Creates all 51 slots up front. Only the first five rows are 28 px high until the
            // first refresh sizes them.
            for (int index = 0; index < 51; index++)
            {
                // Each closure below needs its own copy of the index. The loop variable would
                // leave them all seeing 51.
                int slotIndex = index;
                serverEditor.RowStyles.Add(new RowStyle(
                    SizeType.Absolute, slotIndex < 5 ? 28 : 0));
                TextBox addressBox = new TextBox
                {
                    Dock = DockStyle.Fill, Margin = new Padding(1, 2, 3, 2),
                    Font = new Font(owner.Font.FontFamily, 8.5F), BorderStyle = BorderStyle.FixedSingle,
                    ShortcutsEnabled = true, Tag = slotIndex
                };
                Label stateLabel = new Label
                {
                    Dock = DockStyle.Fill, Margin = new Padding(0, 2, 1, 2),
                    TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true,
                    Font = new Font(owner.Font.FontFamily, 8F)
                };
                // The Tag carries a 0-based slot id, and the accessible name is 1-based, for
                // example "切换服务器 1" for slot 0.
                Button switchButton = new Button
                {
                    Text = "切换", Dock = DockStyle.Fill,
                    Margin = new Padding(1, 1, 1, 1), FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(227, 240, 252), ForeColor = UiText,
                    Font = new Font(owner.Font.FontFamily, 8F),
                    Tag = "server-switch-" + slotIndex,
                    AccessibleName = "切换服务器 " + (slotIndex + 1)
                };
                switchButton.FlatAppearance.BorderColor = Color.FromArgb(171, 203, 229);
                // switchServerAddress is assigned later in construction, so a click before then
                // does nothing. A failed switch task is logged under "开线".
                switchButton.Click += (s, e) =>
                {
                    if (switchServerAddress != null)
                        switchServerAddress(slotIndex).ContinueWithLogged(
                            diagnostics, "开线");
                };
                serverAddressEditors.Add(addressBox);
                serverStateLabels.Add(stateLabel);
                serverSwitchButtons.Add(switchButton);
                addressBox.TextChanged += (senderAddress, argsAddress) =>
                {
                    // Any text change, typed or programmatic, marks the slot dirty and clears its
                    // validation state.
                    serverAddressDirty[slotIndex] = true;
                    serverAddressInvalid[slotIndex] = false;
                    serverAddressError[slotIndex] = "";
                    if (!refreshingServerEditor && !forceRefreshServerEditor
                        && refreshServerEditor != null)
                        refreshServerEditor();
                    // Invalidate is only called once the grid has a window handle.
                    if (serverGrid.IsHandleCreated) serverGrid.Invalidate();
                };
                addressBox.KeyDown += (sender, e) =>
                {
                    // Enter, alone or with Shift, commits the slot and suppresses the key.
                    // Ctrl+Enter and Alt+Enter pass through.
                    if (e.KeyCode == Keys.Enter && !e.Control && !e.Alt)
                    {
                        e.SuppressKeyPress = true;
                        if (commitServerAddress != null) commitServerAddress(slotIndex);
                    }
                };
                // Leaving the box also commits, so an address is committed even without pressing
                // Enter.
                addressBox.Leave += (sender, e) =>
                {
                    if (commitServerAddress != null)
                        commitServerAddress(slotIndex);
                };
                serverEditor.Controls.Add(addressBox, 0, slotIndex);
                serverEditor.Controls.Add(stateLabel, 1, slotIndex);
                serverEditor.Controls.Add(switchButton, 2, slotIndex);
            }
            serverPanel.Controls.Add(serverEditor);
            servers.Controls.Add(serverPanel);

            // All five grid events forward to refreshServerTable. It stays null until the
            // reference table is built at the end of construction, so events raised before then
            // are ignored.
            serverGrid.RowsAdded += (senderServer, eServer) => { if (refreshServerTable != null) refreshServerTable(); };
            serverGrid.RowsRemoved += (senderServer, eServer) => { if (refreshServerTable != null) refreshServerTable(); };
            serverGrid.CellValueChanged += (senderServer, eServer) => { if (refreshServerTable != null) refreshServerTable(); };
            serverGrid.SelectionChanged += (senderServer, eServer) => { if (refreshServerTable != null) refreshServerTable(); };
            serverGrid.EnabledChanged += (senderServer, eServer) => { if (refreshServerTable != null) refreshServerTable(); };

            Panel serverTableToolbar = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 31,
                BackColor = owner.panelGray
            };
            // Toolbar buttons placed left to right: 测速, 获取网址, 粘贴网址 and 删除, followed by the online
            // signal.
            speedButton = new Button { Text = "测速", Size = new Size(50, 26), Location = new Point(5, 2) };
            Button refreshServerButton = new Button { Text = "获取网址", Size = new Size(82, 26), Location = new Point(60, 2) };
            pasteAddressButton = new Button
            {
                Text = "粘贴网址", Size = new Size(78, 26),
                Location = new Point(147, 2)
            };
            Button deleteAddressButton = new Button
            {
                Name = "deleteServerAddress",
                Text = "删除", ForeColor = UiDanger,
                Size = new Size(50, 26), Location = new Point(230, 2)
            };
            onlineSignal = new Label
            {
                Name = "routeOnlineSignal", Text = "● 待检测", AutoSize = true,
                Location = new Point(287, 8), ForeColor = UiWarning,
                Font = new Font(owner.Font, FontStyle.Bold)
            };
            monitoring = false; loginInProgress = false; captchaLoading = false;
                 speedTesting = false;
            serverTableToolbar.Controls.Add(speedButton);
            serverTableToolbar.Controls.Add(refreshServerButton);
            serverTableToolbar.Controls.Add(pasteAddressButton);
            serverTableToolbar.Controls.Add(deleteAddressButton);
            serverTableToolbar.Controls.Add(onlineSignal);
            servers.Controls.Add(serverTableToolbar);
            accountStatus.TextChanged += (s, e) => orderStatus.Location = new Point(
                14, accountStatus.Visible ? 150 : 120);
            onlineSignal.TextChanged += (s, e) => orderStatus.Location = new Point(
                14, accountStatus.Visible ? 150 : 120);
            // Per-route clock handler where one shared timer drives all accounts.
            string lastActiveServerKey = "";
            // Runs on every owner clock tick but does work only when ActiveBaseUrl changes. The
            // signal is hidden and amber with no address, and green showing the address otherwise.
            EventHandler refreshActiveServer = (sender, e) =>
            {
                var active = ActiveBaseUrl;
                if (active == lastActiveServerKey) return;
                lastActiveServerKey = active;
                onlineSignal.Visible = !string.IsNullOrWhiteSpace(active);
                onlineSignal.Text = string.IsNullOrWhiteSpace(active)
                    ? "● 待检测" : "● " + active;
                onlineSignal.ForeColor = string.IsNullOrWhiteSpace(active)
                    ? UiWarning : Color.FromArgb(15, 157, 88);
                if (refreshServerEditor != null) refreshServerEditor();
            };
            // The owner's shared clock outlives this page, so the handler is removed when the page
            // is disposed.
            owner.clockTimer.Tick += refreshActiveServer;
            page.Disposed += (sender, e) =>
            {
                owner.clockTimer.Tick -= refreshActiveServer;
            };
            // The first full refresh, run only after all 51 slots and both toolbar buttons exist.
            refreshServerEditor();

            GroupBox login = owner.Group("登录");
            top.Controls.Add(login, 2, 0);
            login.Controls.Add(owner.FieldLabel("站点选择：", 12, 28));
            site = new ComboBox
            {
                Location = new Point(82, 24), Width = 190,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            // Four fixed site choices, with the first selected by default.
            site.Items.AddRange(new object[] { "站点1", "站点2", "站点3", "站点4" });
            site.SelectedIndex = 0;
            login.Controls.Add(site);
            // BeginInvoke postpones the site observation until the click handler has returned.
            login.Controls.Add(owner.SmallButton("导航识别", 280, 23,
                (s, e) => owner.BeginInvoke((Action)(() =>
                    StartSiteObservation(site.SelectedIndex, false)))));
            // For a valid site index, picks an address in order: the active base URL, then the
            // selected grid server, then the route's stored active URL. Route access is refreshed
            // with it, and site access is refreshed only when none of the three is set.
            refreshServerButton.Click += (sender, e) =>
            {
                int pickIndex = site.SelectedIndex;
                if (pickIndex >= 0 && pickIndex < 4)
                {
                    var activeUrl = ActiveBaseUrl;
                    if (string.IsNullOrWhiteSpace(activeUrl))
                        activeUrl = selectedServer();
                    if (string.IsNullOrWhiteSpace(activeUrl))
                        activeUrl = GetRouteActiveBaseUrl(routeLine);
                    if (!string.IsNullOrWhiteSpace(activeUrl))
                        RefreshRouteAccess(routeLine, activeUrl, speedButton,
                            refreshServerButton, pickIndex,
                            serverGrid, refreshServerTable);
                    else
                        RefreshSiteAccess(pickIndex);
                }
            };
            // Disables the button during the test and restores its label and state in finally,
            // even when the test throws.
            speedButton.Click += async (senderSpeed, eSpeed) =>
            {
                speedButton.Enabled = false; speedButton.Text = "测速中";
                try
                {
                    await CacheAndTestCurrentServer();
                    refreshServerTable();
                }
                finally
                {
                    speedButton.Text = "测速"; speedButton.Enabled = true;
                }
            };
            login.Controls.Add(owner.FieldLabel("用 户 名：", 12, 57));
            // With nothing saved, 166 platforms pre-fill "member01" and other platforms leave the
            // field empty.
            user = owner.TextField(string.IsNullOrWhiteSpace(savedAccount)
                ? (Is166Platform(platform) ? "member01" : "") : savedAccount, 82, 53, 275, false); login.Controls.Add(user);
            login.Controls.Add(owner.FieldLabel("密　　码：", 12, 86));
            // With no saved password, the value of PAN_ASSISTANT_ONCE_PASSWORD is used. The
            // variable is cleared right after, so only the first page built in the process can
            // take it.
            password = owner.TextField(string.IsNullOrEmpty(savedPassword)
                ? (Environment.GetEnvironmentVariable("PAN_ASSISTANT_ONCE_PASSWORD") ?? "")
                : savedPassword, 82, 82, 275, true);
            Environment.SetEnvironmentVariable("PAN_ASSISTANT_ONCE_PASSWORD", null);
            login.Controls.Add(password);
            login.Controls.Add(owner.FieldLabel("自动登录：", 12, 116));
            autoLogin = new CheckBox
            { Text = "启用", AutoSize = true, Location = new Point(82, 117), Checked = autoLoginEnabled };
            login.Controls.Add(autoLogin);
            // The saved auto-login time is parsed with 07:00 as the fallback and shown as HH:mm on
            // today's date.
            autoLoginTime = new DateTimePicker
            {
                Format = DateTimePickerFormat.Custom,
                CustomFormat = "HH:mm", ShowUpDown = true,
                Width = 68, Location = new Point(139, 114),
                Value = DateTime.Today.Add(ParseTimeOfDay(
                    savedAutoLoginTime, new TimeSpan(7, 0, 0)))
            };
            login.Controls.Add(autoLoginTime);
            login.Controls.Add(owner.FieldLabel("二次码：", 12, 154));
            mfaCode = owner.TextField("", 82, 150, 86, false); login.Controls.Add(mfaCode);
            DateTime lastCredentialEditUtc = DateTime.MinValue;
            monitorTimer = null;
            // Records the edit time and restarts the monitor timer when no account refresh is
            // running and an active base URL exists. The timer is created later in construction,
            // and edits can only happen after construction ends.
            EventHandler markCredentialEdited = (s, e) =>
            {
                lastCredentialEditUtc = DateTime.UtcNow;
                if (!accountRefreshInProgress && !string.IsNullOrWhiteSpace(ActiveBaseUrl))
                    monitorTimer.Start();
            };
            user.TextChanged += markCredentialEdited;
            password.TextChanged += markCredentialEdited;
            mfaCode.TextChanged += markCredentialEdited;
            // Every page gets its own cookie jar and session fields, so logins on different routes
            // do not share cookies.
            loginCookies = new CookieContainer();
            sharedSessionBrowser = null;
            loginCaptchaCode = "";
            sessionUsername = "";
            sessionPassword = savedPassword;
            authWatchdogInProgress = false;
                 authWatchdogNetworkUncertain = false; autoReconnectPending = false;
                 reconnectEnabled = false;
            accountLease = new UpstreamAccountLease();
            reconnectPolicy = new UpstreamReconnectPolicy();
            scheduledLoginDay = DateTime.MinValue;
            submissionRefreshGeneration = 0;
            consecutiveProbeFailures = 0; consecutiveAuthMisses = 0;
            lastProbeConnected = null;
            lastAuthCheckFailed = false;
            lastAuthCheckIndeterminate = false;
            routeFailureStartedAt = null;
            failoverStartedAt = null;
            lastNoRouteEventAt = DateTime.MinValue;
            routeFailureReason = ""; routeFailureHost = "";
            routeOutageConfirmed = false;
            authFailureStartedAt = null;
            authFailureReason = "";
            authOutageConfirmed = false;
            diagnostics = new Diagnostics(owner.DataDirectory, routeLine);
            // Creates the data directory first and swallows every error, so writing a diagnostic
            // can never break the caller.
            recordDiagnostic = (eventType, detail) =>
            {
                try
                {
                    Directory.CreateDirectory(owner.DataDirectory);
                    Diagnostics.Record(owner.DataDirectory,
                        eventType, routeLine, detail);
                }
                catch { }
            };
            recordOutage = RecordOutage;
            // Logs only whether a password was saved, never the password itself, along with the
            // auto-login flag and the server row count.
            recordDiagnostic("page-start",
                "savedPassword=" + (!string.IsNullOrEmpty(savedPassword)) +
                "; autoLogin=" + autoLoginEnabled +
                "; serverCount=" + serverGrid.Rows.Count);
            // Catalog keys are compared ignoring case.
            lotteryCatalog = new Dictionary<string, string>(
                StringComparer.OrdinalIgnoreCase);
            // SGWIN and 166 each own an independent ledger. No 166
            // order ever reaches the 138 account and no 138 order reaches 166.
            upstream138Submitter = IsSgwinProvider(profile.Provider)
                ? new Upstream138Submitter(Path.Combine(
                    owner.DataDirectory, "upstream-submissions-" +
                    Regex.Replace(routeLine, "[^A-Za-z0-9._-]", "_") + ".jsonl"))
                : null;
            // Non-alphanumeric characters other than "._-" become "_" in the ledger file name.
            // Example: route "a/b c" gives "upstream-166-submissions-a_b_c.jsonl".
            upstream166Submitter = Is166Platform(profile.Provider)
                ? new Upstream166Submitter(Path.Combine(
                    owner.DataDirectory, "upstream-166-submissions-" +
                    Regex.Replace(routeLine, "[^A-Za-z0-9._-]", "_") + ".jsonl"))
                : null;
            // The route starts disconnected and is registered with its scope so owner-level code
            // can reach it.
            owner.SetAssistantRouteConnectionState(routeLine, false);
            owner.assistantRoutes[routeLine] = CurrentRoute;
            owner.assistantRouteScopes[routeLine] = this;
            // Single 138 submissions carry the larger of the lease generation and the
            // authorization generation, while batch submissions carry only the lease generation.
            if (upstream138Submitter != null)
                owner.assistantRouteSubmitters[routeLine] = order =>
                    SubmitRoomOrderUpstream(order, Math.Max(
                        accountLease.Generation, accountLease.AuthorizationGeneration));
            if (upstream138Submitter != null)
                owner.assistantRouteBatchSubmitters[routeLine] = orders =>
                    SubmitRoomOrdersUpstreamBatch(orders,
                        accountLease.Generation);
            // These write the same keys as the 138 entries above, so when both submitters exist
            // the 166 ones win.
            if (upstream166Submitter != null)
            {
                owner.assistantRouteSubmitters[routeLine] = order =>
                    SubmitRoomOrder166Upstream(order, accountLease.Generation);
                owner.assistantRouteBatchSubmitters[routeLine] = orders =>
                    SubmitRoomOrders166UpstreamBatch(orders, accountLease.Generation);
            }
            // Settlement polling is registered only for routes with a 138 submitter.
            if (upstream138Submitter != null)
                owner.assistantRouteSettlementPollers[routeLine] = () =>
                    PollAssistantUpstreamSettlementsAsync(routeLine, accountLease.Generation);
            // The account is refreshed only after a successful result. Any other result returns
            // an already completed task, so callers can always await it.
            if (upstream138Submitter != null || upstream166Submitter != null)
                owner.assistantRouteAccountRefreshers[routeLine] = result =>
                    result != null && result.Success
                        ? RefreshAccountAfterSubmission(
                            accountLease.Generation, accountLease.AuthorizationGeneration)
                        : Task.CompletedTask;

            // Points the delegate fields at their methods. Handlers built earlier check these
            // fields for null, so they only act from here on.
            selectedServer = SelectedServer;
            loadLoginCaptcha = LoadLoginCaptchaAsync;
            commitServerAddress = CommitServerAddress;
            clearServerAddress = ClearServerAddress;
            resetServerAddressEditorMarkers = ResetServerAddressEditorMarkers;
            // Handlers run in subscription order: ServerSelectionChanged first, then the editor
            // refresh.
            serverGrid.SelectionChanged += ServerSelectionChanged;
            serverGrid.SelectionChanged += (sender, e) =>
            {
                if (refreshServerEditor != null) refreshServerEditor();
            };
            pasteServerAddresses = PasteServerAddressesAsync;
            pasteAddressButton.Click += async (sender, e) =>
            {
                if (pasteServerAddresses != null) await pasteServerAddresses();
            };
            deleteAddressButton.Click += DeleteAddressClick;
            // Ctrl+V starts a paste without awaiting it, Ctrl+C is swallowed, and Delete removes
            // the selected cached row.
            serverGrid.KeyDown += (sender, e) =>
            {
                if (e.Control && e.KeyCode == Keys.V)
                {
                    e.Handled = true;
                    if (pasteServerAddresses != null) pasteServerAddresses();
                    return;
                }
                if (e.Control && e.KeyCode == Keys.C) { e.Handled = true; return; }
                if (e.KeyCode == Keys.Delete)
                {
                    e.Handled = true;
                    // The helper receives each row's status and a selection test, and -1 means no
                    // selected cached row, so nothing is deleted.
                    int index = AssistantAccessCatalog.SelectedCachedServerAddressIndex(
                        serverGrid.Rows.Cast<DataGridViewRow>().Select(row =>
                            Convert.ToString(row.Cells[2].Value ?? "")),
                        row => serverGrid.Rows[row].Selected);
                    if (index >= 0)
                    {
                        string removed = Convert.ToString(
                            serverGrid.Rows[index].Cells[0].Value ?? "");
                        // After the row is deleted, the cache is reloaded from storage and saved
                        // back before the table refreshes.
                        DeleteCachedServer(index);
                        SaveServerCache(LoadServerCache(routeLine));
                        refreshServerTable();
                    }
                }
            };
            // A right-click on a row selects only that row and makes it current before the context
            // menu opens, so menu actions act on it.
            serverGrid.MouseDown += (sender, e) =>
            {
                if (e.Button == MouseButtons.Right)
                {
                    var row = serverGrid.HitTest(e.X, e.Y).RowIndex;
                    if (row >= 0)
                    {
                        foreach (DataGridViewRow item in serverGrid.SelectedRows) item.Selected = false;
                        serverGrid.Rows[row].Selected = true;
                        serverGrid.CurrentCell = serverGrid.Rows[row].Cells[0];
                    }
                }
            };
            serverMenu = new ContextMenuStrip();
            serverMenu.Items.Add("粘贴网址（Ctrl+V）", null, (s, e) => { if (pasteServerAddresses != null) pasteServerAddresses(); });
            // The capture item appears only on 166 routes when PAN_ASSISTANT_CAPTURE_166 is
            // exactly "1". The menu is disabled while the capture runs, and the result is recorded
            // and shown.
            if (Is166Platform(profile.Provider) && Environment.GetEnvironmentVariable("PAN_ASSISTANT_CAPTURE_166") == "1")
                serverMenu.Items.Add("采集166接口（只读）", null, async (sender, e) =>
                {
                    serverMenu.Enabled = false;
                    try
                    {
                        var result = await Capture166Async();
                        diagnostics.Record("166-capture", result.Message);
                        MessageBox.Show(result.Message,
                            result.Succeeded ? "采集完成" : "采集失败",
                            MessageBoxButtons.OK,
                            result.Succeeded ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                    }
                    finally { serverMenu.Enabled = true; }
                });
            serverGrid.ContextMenuStrip = serverMenu;
            page.Disposed += (sender, e) => serverAddressTips.Dispose();
            loginButton = null;
            // Reconnects, logins and the login button all just schedule an immediate account
            // refresh. The button additionally sets loginRequested.
            schedule166Reconnect = () => ScheduleAccountRefresh(0);
            performLogin = _ => ScheduleAccountRefresh(0);
            loginButton = owner.SmallButton("登录", 12, 174, (s, e) => { loginRequested = true; ScheduleAccountRefresh(0); });
            // Each time the button text changes back to "登录", another refresh is queued through
            // the owner's message loop, but only once the owner has a handle.
            loginButton.TextChanged += (s, e) =>
            {
                if (loginButton.Text == "登录" && owner.IsHandleCreated)
                    owner.BeginInvoke((Action)(() => ScheduleAccountRefresh(0)));
            };
            login.Controls.Add(loginButton);
            loginButton.TextChanged += LoginButtonTextChanged;
            login.Controls.Add(owner.SmallButton("保存设置", 94, 174, SaveSettingsClick));
            login.Controls.Add(owner.SmallButton("网页浏览", 176, 174, BrowseClick));
            switchServerAddress = SwitchServerRowAsync;
            // Intervals: monitor 5 s, odds preparation 1 s, account refresh 5 s and, below, auth
            // watchdog 15 s. All four start only at the end of construction.
            monitorTimer =
                new System.Windows.Forms.Timer { Interval = 5000 };
            oddsPreparationTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            accountRefreshTimer = new System.Windows.Forms.Timer { Interval = 5000 };
            refreshAccountStatus = RefreshLoginAccountAsync;
            monitorTimer.Tick += (sender, e) => MonitorRoute();
            oddsPreparationTimer.Tick += OddsPreparationTick;
            // Each tick starts a non-forced refresh and logs a failure under "账户刷新" instead of
            // throwing.
            accountRefreshTimer.Tick += (sender, e) =>
            {
                if (refreshAccountStatus != null)
                    refreshAccountStatus(false)
                        .ContinueWithLogged(diagnostics, "账户刷新");
            };
            manualRefreshButton = new Button
            {
                Name = "manualAccountRefresh",
                Text = "手动刷新", Size = new Size(82, 27),
                Location = new Point(12, 147),
                AccessibleName = "手动刷新当前线路账户信息"
            };
            manualRefreshButton.Click += ManualRefreshClick;
            account.Controls.Add(manualRefreshButton);
            Button assistantHistoryButton = new Button
            {
                Name = "viewAssistantHistory", Text = "查看历史",
                Size = new Size(82, 27), Location = new Point(104, 147),
                AccessibleName = "按统计日期查看本机传输报表和明细"
            };
            assistantHistoryButton.Click += HistoryClick;
            account.Controls.Add(assistantHistoryButton);
            // A static note giving the local statistics day: 07:00 Beijing time to 07:00 the next
            // day.
            account.Controls.Add(new Label
            {
                Name = "assistantBusinessDayRule", AutoSize = false,
                Size = new Size(300, 22), Location = new Point(12, 117),
                Text = "本机统计：北京时间 07:00 至次日 07:00",
                ForeColor = Color.FromArgb(70, 90, 110)
            });
            authWatchdogTimer =
                new System.Windows.Forms.Timer { Interval = 15000 };
            authWatchdogTimer.Tick += (sender, e) => PollSessionWatchdog();
            page.Disposed += PageDisposed;
            page.Disposed += DisposeServerMenu;
            // Stops all four timers and removes the clock handler, so a disposed page no longer
            // polls or touches its controls.
            page.Disposed += (sender, e) =>
            {
                owner.clockTimer.Tick -= refreshActiveServer;
                if (monitorTimer != null) monitorTimer.Stop();
                if (accountRefreshTimer != null) accountRefreshTimer.Stop();
                oddsPreparationTimer.Stop();
                if (authWatchdogTimer != null) authWatchdogTimer.Stop();
            };
            monitorTimer.Start();
            accountRefreshTimer.Start();
            oddsPreparationTimer.Start();
            authWatchdogTimer.Start();
            // Importing routes reuses the paste action.
            Button importRouteButton = owner.SmallButton("导入线路", 202, 116,
                (s, e) => { if (pasteServerAddresses != null) pasteServerAddresses(); });
            importRouteButton.Size = new Size(80, 27);
            login.Controls.Add(importRouteButton);
            // Re-lays out the login controls created above on the owner's reference layout.
            owner.LayoutReferenceLogin(login, user, password, site, autoLogin, autoLoginTime, mfaCode);
            // Builds the visible server table and returns its refresh action. From here on, grid
            // events, speed tests and deletions reach it. The clear callback always reports
            // success.
            refreshServerTable = owner.AddReferenceServerTable(
                servers, serverPanel, serverGrid, serverAddressEditors,
                serverStateLabels, serverSwitchButtons, commitServerAddress,
                switchServerAddress, pasteServerAddresses,
                slot =>
                {
                    if (clearServerAddress != null) clearServerAddress(slot);
                    return true;
                });
            // Refreshes again now that the reference table exists.
            refreshServerEditor();
            // Game tabs start with no games and the issue "-".
            owner.UpdateGameTabs(routeLine, gameTabs, new List<string>(), "-");
        }
        }
    }
}
