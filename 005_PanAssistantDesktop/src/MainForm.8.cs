/*
 * Lays out the login group box and provides a viewer for connection logs: login, drop and
 * reconnect events. The viewer reads dated diagnostics and outage log files from the data
 * directory and turns known events into titled, categorised entries with readable reasons.
 * ShowConnectionLogsWindow builds the window once and reuses it. RefreshConnectionLogs runs
 * ReadConnectionLogs on a worker thread, stores the result in currentConnectionLogs and rebuilds
 * the route list, then RenderConnectionLogs fills the grid through FilteredConnectionLogs.
 * SaveConnectionLogs exports the same filtered set. The window, the loadingConnectionLogs flag and
 * a shared timer tie these calls together.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using RobotTool.Ocr;

namespace PanAssistantDesktop
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Labels are matched by their exact current text, so a label whose text differs even by
        /// spacing is left untouched. Buttons are placed by caption. The size-dependent part sits
        /// in a delegate that runs now and again on every resize of the group box.
        /// </summary>
        private void LayoutReferenceLogin(GroupBox login, TextBox user, TextBox password, ComboBox site, CheckBox autoLogin, DateTimePicker time, TextBox mfa)
        {
            foreach (Label label in login.Controls.OfType<Label>())
            {
                if (label.Text == "用 户 名：") { label.Text = "登录账号："; label.Location = new Point(12, 28); }
                else if (label.Text == "密\u3000\u3000码：") { label.Text = "登录密码："; label.Location = new Point(12, 59); }
                else if (label.Text == "站点选择：") { label.Text = "账号配置："; label.Location = new Point(12, 90); }
                else if (label.Text == "二次码：") label.Location = new Point(12, 122);
                else if (label.Text == "自动登录：") { label.Text = "定时开始："; label.Location = new Point(12, 169); }
            }
            var buttons = login.Controls.OfType<Button>().ToArray();
            // This array runs parallel to buttons. A row of -1 marks a button with an unknown
            // caption, which the layout leaves where it is.
            var buttonRows = buttons.Select(button => button.Text == "网页浏览" ? 23 : button.Text == "登录" ? 54 : button.Text == "保存设置" ? 85 : button.Text == "导入线路" ? 116 : button.Text == "导航识别" ? 147 : -1).ToArray();
            Action layout = delegate
            {
                // Buttons sit 92 px from the right edge but never left of x=205, and the text
                // boxes fill the space between x=82 and the buttons. For example, a client width
                // of 400 gives buttonLeft 308 and boxWidth 216, so the boxes end at 298, 10 px
                // before the buttons. A width of 250 gives buttonLeft 205 and boxWidth 113.
                int buttonLeft = Math.Max(205, login.ClientSize.Width - 92);
                int boxWidth = buttonLeft - 92;
                user.SetBounds(82, 24, boxWidth, user.Height); password.SetBounds(82, 55, boxWidth, password.Height); site.SetBounds(82, 86, boxWidth, site.Height); mfa.SetBounds(82, 118, boxWidth, mfa.Height);
                for (int i = 0; i < buttons.Length; i++) if (buttonRows[i] >= 0) buttons[i].SetBounds(buttonLeft, buttonRows[i], 80, 27);
            };
            // The checkbox has its caption cleared and is shrunk to the box alone. The relabelled
            // "定时开始" label serves as its caption, and the time picker sits just to its right.
            autoLogin.Location = new Point(82, 166); autoLogin.Text = ""; autoLogin.AutoSize = false; autoLogin.Size = new Size(18, 20);
            time.Location = new Point(102, 166); time.Width = 95;
            login.Resize += delegate { layout(); };
            layout();
        }

        /// <summary>
        /// The window and its controls are rebuilt only when the window was never created or has
        /// been disposed by closing. Otherwise the existing window is shown and raised, and the
        /// timer restarts.
        /// </summary>
        private void ShowConnectionLogsWindow()
        {
            if (connectionLogsWindow == null || connectionLogsWindow.IsDisposed)
            {
                connectionLogsWindow = new Form { Text = "查看日志 · 登录 / 掉线 / 重连", Size = new Size(1260, 740), MinimumSize = new Size(1000, 540), StartPosition = FormStartPosition.CenterParent, Font = this.Font, Icon = this.Icon };
                var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 46, Padding = new Padding(8), WrapContents = false };
                connectionLogsDate = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Width = 120, Value = DateTime.Today };
                connectionLogsRoute = new ComboBox { Width = 170, DropDownStyle = ComboBoxStyle.DropDownList }; connectionLogsRoute.Items.Add("全部线路"); connectionLogsRoute.SelectedIndex = 0;
                connectionLogsRefresh = new Button { Text = "刷新", Width = 65, Height = 28 };
                var today = new Button { Text = "今天", Width = 65, Height = 28 };
                var save = new Button { Text = "保存日志", Width = 85, Height = 28 };
                connectionLogsSummary = new Label { AutoSize = true, Margin = new Padding(10, 6, 0, 0) };
                toolbar.Controls.AddRange(new Control[] { connectionLogsDate, connectionLogsRoute, connectionLogsRefresh, today, save, connectionLogsSummary });
                var note = new Label { Dock = DockStyle.Bottom, Height = 36, Padding = new Padding(10, 7, 0, 0), Text = "精确到毫秒 · 每5秒自动刷新 · 双击查看完整原因 · 日志保存在本机，重启后保留，可按日期查询" };
                connectionLogsGrid = new QuietOrderGrid { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false };
                foreach (string column in new[] { "具体时间", "线路", "事件", "盘口地址", "具体原因" }) connectionLogsGrid.Columns.Add(column, column);
                // These are relative fill weights. They take effect once the grid switches to Fill
                // mode below, and the time column is also kept at least 170 px wide.
                int[] widths = { 20, 16, 19, 27, 65 };
                for (int i = 0; i < widths.Length; i++) { connectionLogsGrid.Columns[i].FillWeight = widths[i]; connectionLogsGrid.Columns[i].SortMode = DataGridViewColumnSortMode.NotSortable; }
                connectionLogsGrid.Columns[0].MinimumWidth = 170;
                connectionLogsGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
                connectionLogsGrid.Columns[4].DefaultCellStyle.WrapMode = DataGridViewTriState.True; connectionLogsGrid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
                connectionLogsWindow.Controls.Add(connectionLogsGrid); connectionLogsWindow.Controls.Add(note); connectionLogsWindow.Controls.Add(toolbar);
                connectionLogsRefresh.Click += async delegate { await RefreshConnectionLogs(); };
                // The old day's rows are cleared at once, so they are not shown under the new date
                // while the read is in progress.
                connectionLogsDate.ValueChanged += async delegate { currentConnectionLogs.Clear(); connectionLogsGrid.Rows.Clear(); connectionLogsSummary.Text = "正在读取日志…"; await RefreshConnectionLogs(); };
                // Changing the route only re-filters entries already in memory; no files are read.
                connectionLogsRoute.SelectedIndexChanged += delegate { RenderConnectionLogs(); };
                today.Click += async delegate { connectionLogsDate.Value = DateTime.Today; await RefreshConnectionLogs(); };
                save.Click += delegate { SaveConnectionLogs(); };
                // Each row's Tag holds its entry, set in RenderConnectionLogs. A header
                // double-click has row index -1 and is ignored.
                connectionLogsGrid.CellDoubleClick += delegate(object sender, DataGridViewCellEventArgs e)
                {
                    if (e.RowIndex < 0) return;
                    var entry = connectionLogsGrid.Rows[e.RowIndex].Tag as AssistantConnectionLogEntry;
                    if (entry == null) return;
                    using (var detail = new Form { Text = entry.Title + " · 完整日志", Size = new Size(880, 460), StartPosition = FormStartPosition.CenterParent, Font = this.Font, Icon = this.Icon })
                    {
                        detail.Controls.Add(new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Text = entry.Time.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\r\n线路：" + ConnectionRouteName(entry.Route) + "\r\n事件：" + entry.Title + "\r\n地址：" + entry.Host + "\r\n原因：" + entry.Reason + "\r\n\r\n原始事件：" + entry.Event + "\r\n" + entry.Detail + "\r\n\r\n文件：" + entry.Source });
                        ApplyAssistantTheme(detail); detail.ShowDialog(connectionLogsWindow);
                    }
                };
                // The timer is a field that outlives the window, so this flag attaches its Tick
                // handler only once. Without it, each rebuilt window would add another handler and
                // refresh several times per tick.
                if (!connectionLogsTimerReady)
                {
                    connectionLogsTimerReady = true;
                    connectionLogsTimer.Tick += async delegate { if (connectionLogsWindow != null && !connectionLogsWindow.IsDisposed && connectionLogsWindow.Visible) await RefreshConnectionLogs(); };
                }
                // Closing the window stops the timer; the Start call below runs it again on the
                // next show.
                connectionLogsWindow.FormClosed += delegate { connectionLogsTimer.Stop(); };
                ApplyAssistantTheme(connectionLogsWindow);
            }
            if (!connectionLogsWindow.Visible) connectionLogsWindow.Show(this);
            connectionLogsWindow.WindowState = FormWindowState.Normal; connectionLogsWindow.BringToFront();
            connectionLogsTimer.Start();
            // The call is not awaited. If a read is already in progress, RefreshConnectionLogs
            // returns immediately.
            RefreshConnectionLogs();
        }

        private string ConnectionRouteName(string route)
        {
            AssistantLineProfile profile;
            // When a profile is known, the route shows as "note (route)", for example "主线 (A1)".
            // Otherwise the raw route text is shown.
            return assistantLineProfiles.TryGetValue(route, out profile) ? profile.Note + " (" + route + ")" : route;
        }

        private async Task RefreshConnectionLogs()
        {
            // The loading flag stops the timer, the button and the date picker from starting
            // overlapping reads.
            if (loadingConnectionLogs || connectionLogsWindow == null || connectionLogsWindow.IsDisposed) return;
            // The day is captured before the await so the result can be matched to the date that
            // was requested.
            loadingConnectionLogs = true; connectionLogsRefresh.Enabled = false; DateTime day = connectionLogsDate.Value.Date;
            try
            {
                // File reading runs off the UI thread. After the await, execution continues on the
                // UI thread, where the controls are touched.
                var result = await Task.Run(() => ReadConnectionLogs(DataDirectory, day));
                if (connectionLogsWindow.IsDisposed) return;
                // If the user picked another date during the read, this result is dropped. The
                // finally block then sees the mismatch and starts a fresh read for the new date.
                if (day != connectionLogsDate.Value.Date) return;
                currentConnectionLogs.Clear(); currentConnectionLogs.AddRange(result.Entries);
                string oldRoute = Convert.ToString(connectionLogsRoute.SelectedItem);
                // The route list is "全部线路" followed by the distinct routes of the day, sorted. The
                // items are only replaced when the list differs, and the previous choice is kept
                // if it still exists.
                var routes = new[] { "全部线路" }.Concat(currentConnectionLogs.Select(entry => entry.Route).Distinct().OrderBy(value => value)).ToArray();
                if (!connectionLogsRoute.Items.Cast<string>().SequenceEqual(routes)) { connectionLogsRoute.Items.Clear(); connectionLogsRoute.Items.AddRange(routes); connectionLogsRoute.SelectedItem = routes.Contains(oldRoute) ? oldRoute : "全部线路"; }
                // The warning is appended after rendering because RenderConnectionLogs overwrites
                // the summary text.
                RenderConnectionLogs(); if (result.Unreadable > 0) connectionLogsSummary.Text += " · 部分文件读取异常";
            }
            catch (Exception ex) { if (!connectionLogsWindow.IsDisposed) connectionLogsSummary.Text = "读取失败：" + ex.Message; }
            finally { loadingConnectionLogs = false; if (!connectionLogsRefresh.IsDisposed) connectionLogsRefresh.Enabled = true; if (!connectionLogsWindow.IsDisposed && day != connectionLogsDate.Value.Date) RefreshConnectionLogs(); }
        }

        private IEnumerable<AssistantConnectionLogEntry> FilteredConnectionLogs()
        {
            string route = Convert.ToString(connectionLogsRoute.SelectedItem);
            // Filtering is deferred, so each enumeration re-reads the current route selection. An
            // empty selection or "全部线路" yields every entry.
            return currentConnectionLogs.Where(entry => string.IsNullOrEmpty(route) || route == "全部线路" || entry.Route == route);
        }

        private void RenderConnectionLogs()
        {
            if (connectionLogsGrid == null || connectionLogsGrid.IsDisposed) return;
            // The scroll position and the current row are captured before the grid is cleared. The
            // row is keyed by its time, route and title cell texts joined with "|".
            int scroll = connectionLogsGrid.FirstDisplayedScrollingRowIndex;
            string currentKey = connectionLogsGrid.CurrentRow == null ? "" : Convert.ToString(connectionLogsGrid.CurrentRow.Cells[0].Value) + "|" + Convert.ToString(connectionLogsGrid.CurrentRow.Cells[1].Value) + "|" + Convert.ToString(connectionLogsGrid.CurrentRow.Cells[2].Value);
            connectionLogsGrid.Rows.Clear(); var filtered = FilteredConnectionLogs().ToList();
            // Entries are kept newest first, so this cap shows the newest 5000. The summary still
            // reports the full filtered count.
            foreach (var entry in filtered.Take(5000))
            {
                int row = connectionLogsGrid.Rows.Add(entry.Time.ToString("yyyy-MM-dd HH:mm:ss.fff"), ConnectionRouteName(entry.Route), entry.Title, entry.Host, entry.Reason);
                var view = connectionLogsGrid.Rows[row]; view.Tag = entry; view.Cells[4].ToolTipText = entry.Detail;
                // Green marks recovery and login-success, red marks drops and failures, and
                // everything else uses the normal text colour.
                view.Cells[2].Style.ForeColor = entry.Category == "恢复" || entry.Event == "login-success" ? UiSuccess : entry.Category == "掉线" || entry.Category == "失败" ? UiDanger : UiText;
                // Every row whose key matches becomes current in turn, so with duplicate keys the
                // last one wins.
                if (currentKey == Convert.ToString(view.Cells[0].Value) + "|" + Convert.ToString(view.Cells[1].Value) + "|" + Convert.ToString(view.Cells[2].Value)) connectionLogsGrid.CurrentCell = view.Cells[0];
            }
            // The scroll position is restored only while it still falls inside the new row count,
            // for example after switching to a route with fewer rows.
            if (scroll >= 0 && scroll < connectionLogsGrid.Rows.Count) connectionLogsGrid.FirstDisplayedScrollingRowIndex = scroll;
            connectionLogsSummary.Text = filtered.Count == 0 ? "当日暂无连接日志" : "共 " + filtered.Count + " 条" + (filtered.Count > 5000 ? "（显示最新5000条，保存可导出全部）" : "");
        }

        private void SaveConnectionLogs()
        {
            // The export covers every filtered entry, not just the 5000 shown in the grid. Each
            // entry is written as two lines: a summary line, then the raw event and detail.
            using (var dialog = new SaveFileDialog { Title = "保存所选日期的连接日志", Filter = "文本日志 (*.log)|*.log", FileName = "登录掉线重连-" + connectionLogsDate.Value.ToString("yyyyMMdd") + ".log" })
            {
                if (dialog.ShowDialog(connectionLogsWindow) != DialogResult.OK) return;
                try
                {
                    var text = new StringBuilder(); foreach (var entry in FilteredConnectionLogs()) text.AppendLine(entry.Time.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + ConnectionRouteName(entry.Route) + "] " + entry.Title + " · " + entry.Host + " · " + entry.Reason + "\r\n  " + entry.Event + ": " + entry.Detail);
                    // The file is written as UTF-8 with a byte order mark. The count re-enumerates
                    // the deferred filter.
                    File.WriteAllText(dialog.FileName, text.ToString(), new UTF8Encoding(true)); connectionLogsSummary.Text = "已保存 " + FilteredConnectionLogs().Count() + " 条日志";
                }
                catch (Exception ex) { MessageBox.Show(connectionLogsWindow, "保存失败：" + ex.Message); }
            }
        }

        /// <summary>
        /// This method is static and touches no controls, which lets it run inside Task.Run.
        /// Per-file IO or permission errors raise the unreadable count, and the other files are
        /// still read.
        /// </summary>
        public static AssistantConnectionLogResult ReadConnectionLogs(string directory, DateTime day)
        {
            var result = new AssistantConnectionLogResult();
            if (!Directory.Exists(directory)) return result;
            var seen = new HashSet<string>(StringComparer.Ordinal); string dayText = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            foreach (var file in Directory.GetFiles(directory, "member-*.log").Where(file => Path.GetFileName(file).StartsWith("member-diagnostics-", StringComparison.Ordinal) || Path.GetFileName(file).StartsWith("member-outages-", StringComparison.Ordinal)))
            {
                // The route is the file name with its prefix removed. For example,
                // "member-outages-A1.log" yields route "A1", the same route as
                // "member-diagnostics-A1.log".
                string route = Regex.Replace(Path.GetFileNameWithoutExtension(file), "^member-(?:diagnostics|outages)-", "");
                try
                {
                    foreach (string line in ReadSharedLines(file))
                    {
                        // A cheap prefix test on the invariant-culture date keeps only the
                        // selected day's lines before the regex runs.
                        if (!line.StartsWith(dayText, StringComparison.Ordinal)) continue;
                        // A line has the form "date time[.fraction] [event] detail", with up to
                        // seven fraction digits. A line from the right day that fails this match
                        // or the date parse counts as unreadable.
                        var match = Regex.Match(line, @"^(\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}(?:\.\d{1,7})?) \[([^\]]+)\] (.*)$");
                        DateTime time;
                        if (!match.Success || !DateTime.TryParse(match.Groups[1].Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out time)) { result.Unreadable++; continue; }
                        // The detail is redacted before anything else, so host, reason, stored
                        // detail and the export never carry raw secrets.
                        string name = match.Groups[2].Value; string detail = RedactConnectionLog(match.Groups[3].Value); string title; string category;
                        // Unknown event names are skipped silently and are not counted as
                        // unreadable.
                        if (!DescribeConnectionEvent(name, detail, out title, out category)) continue;
                        // The key combines ticks, route, event and detail. An identical line
                        // present in both the diagnostics and the outages file of one route
                        // therefore appears once.
                        string id = time.Ticks + "|" + route + "|" + name + "|" + detail; if (!seen.Add(id)) continue;
                        result.Entries.Add(new AssistantConnectionLogEntry { Time = time, Route = route, Event = name, Title = title, Category = category, Host = LogValue(detail, "host", "base", "from"), Reason = ExplainConnectionReason(name, detail), Detail = detail, Source = Path.GetFileName(file) });
                    }
                }
                catch (IOException) { result.Unreadable++; }
                catch (UnauthorizedAccessException) { result.Unreadable++; }
            }
            // The list is sorted newest first, which the grid cap and the export order both rely
            // on.
            result.Entries.Sort((first, second) => second.Time.CompareTo(first.Time));
            return result;
        }

        /// <summary>
        /// A sensitive key followed by ":" or "=" has its value, up to ";", whitespace or "&amp;",
        /// replaced case-insensitively. For example, "Token: abc;x=1" becomes "Token=[已隐藏];x=1".
        /// Null input becomes "".
        /// </summary>
        private static string RedactConnectionLog(string text) { return Regex.Replace(text ?? "", @"(?i)\b(password|passwd|pwd|api[_-]?key|token|authorization|cookie|mfaCode)\s*[:=]\s*([^;\s&]+)", "$1=[已隐藏]"); }
        /// <summary>
        /// Details are read as "key=value; key=value" pairs, and a key only matches at the start or
        /// right after a ";".
        /// </summary>
        private static string LogValue(string text, params string[] keys)
        {
            // Keys are tried in the order given, and the first one with a non-blank value wins.
            // For example, "host=; base=a.com" with keys host and base returns "a.com". If no key
            // matches, the result is "".
            foreach (string key in keys) { var match = Regex.Match(text ?? "", @"(?:^|;\s*)" + Regex.Escape(key) + @"=([^;]*)", RegexOptions.IgnoreCase); if (match.Success && !string.IsNullOrWhiteSpace(match.Groups[1].Value)) return match.Groups[1].Value.Trim(); }
            return "";
        }
        /// <summary>
        /// The category defaults to "检查" for events whose case does not set one. A false result
        /// tells the reader to drop the line.
        /// </summary>
        private static bool DescribeConnectionEvent(string name, string detail, out string title, out string category)
        {
            title = ""; category = "检查";
            switch (name)
            {
                case "login-start": title = LogValue(detail, "mode") == "auto" ? "自动登录 / 重连开始" : "手动登录开始"; category = "登录"; break;
                case "login-success": title = LogValue(detail, "mode") == "auto" ? "自动登录 / 重连成功" : "登录成功"; category = "恢复"; break;
                case "login-rejected": title = "盘口拒绝登录"; category = "失败"; break;
                case "login-error": case "login-exception": title = "登录请求异常"; category = "失败"; break;
                case "login-display-error": title = "登录成功，信息显示异常"; break;
                case "login-duplicate-blocked": title = "阻止重复登录"; category = "失败"; break;
                case "manual-logout": title = "手动退出登录"; category = "退出"; break;
                case "reconnect-suspended": title = "自动重连已暂停"; category = "失败"; break;
                case "health-failed": case "route-probe-failed": title = "线路检测失败（待复核）"; break;
                case "route-outage-start": title = "线路掉线（已确认）"; category = "掉线"; break;
                case "auth-outage-start": case "auth-outage-confirmed": title = name == "auth-outage-start" ? "登录会话异常" : "登录失效（已确认）"; category = "掉线"; break;
                case "health-online": case "route-outage-recovered": case "auth-watchdog-network-recovered": title = "线路恢复在线"; category = "恢复"; break;
                case "auth-recovered": case "auth-check-recovered": title = "登录会话已恢复"; category = "恢复"; break;
                case "route-switch-start": title = "开始切换备用线路"; category = "重连"; break;
                case "manual-route-switch-start": title = "手动验证备用网址"; category = "重连"; break;
                case "manual-route-switch-complete": title = "手动切换成功，沿用当前登录"; category = "恢复"; break;
                case "manual-route-switch-failed": title = "备用网址验证失败，保留原线路"; category = "失败"; break;
                case "manual-route-switch-error": title = "手动切换未完成"; category = "失败"; break;
                case "route-switch-complete": title = "线路切换完成"; category = "恢复"; break;
                case "failover-selected": title = "已选择备用线路"; category = "重连"; break;
                case "failover-no-server": title = "没有可用备用线路"; category = "失败"; break;
                case "failover-session-preserved": title = "保留当前登录，未强制换线"; break;
                // Only the exact values "True" and "true" count as success.
                case "session-reuse": title = LogValue(detail, "success") == "True" || LogValue(detail, "success") == "true" ? "备用线路复用登录成功" : "备用线路未确认登录"; category = "重连"; break;
                case "auth-check-failed": case "auth-watchdog-suspect": case "auth-check-explicit-reject": title = "登录状态异常，正在复核"; break;
                case "auth-watchdog-error": case "auth-check-ambiguous": case "auth-check-indeterminate": case "auth-watchdog-indeterminate": title = "登录复核暂未确定"; break;
                case "auth-suspect-cleared": case "probe-flap-recovered": case "auth-watchdog-suspect-cleared": title = "复核恢复，未确认掉线"; category = "恢复"; break;
                case "route-outage-still-open": case "auth-outage-still-open": title = "关闭线路时异常尚未恢复"; category = "掉线"; break;
                case "captcha-no-server": case "captcha-source-failed": case "captcha-component-failed": title = "登录准备失败"; category = "失败"; break;
                default: return false;
            }
            return true;
        }
        private static string ExplainConnectionReason(string name, string detail)
        {
            // The first non-blank value among these keys becomes the reason. Failing that, a
            // per-event default is used, and for any other event the whole redacted detail.
            string reason = LogValue(detail, "reason", "message", "evidence", "confirmation", "exception");
            if (reason.Length == 0)
            {
                if (name == "login-start") reason = LogValue(detail, "mode") == "auto" ? "按自动登录策略恢复连接；没有再次提交旧注单" : "用户点击登录";
                else if (name == "login-success") reason = "盘口已接受登录，助手已建立会话";
                else if (name == "health-online") reason = "线路检测可达，响应 " + LogValue(detail, "latencyMs") + "ms";
                else if (name == "route-switch-complete") reason = "备用线路已接管；" + (string.Equals(LogValue(detail, "sessionReuse"), "true", StringComparison.OrdinalIgnoreCase) ? "已复用原登录" : "需继续恢复登录");
                else if (name == "session-reuse") reason = "已核对备用线路是否接受当前登录，会话确认结果：" + LogValue(detail, "success");
                else reason = detail;
            }
            // These are plain substring replacements, so a known code is translated even when it
            // is embedded in longer text.
            foreach (var item in new Dictionary<string, string> { { "account-identity-not-matched", "保护页面未匹配当前账号，需复核登录是否有效" }, { "166-login-page-confirmed-by-watchdog", "两次访问保护页面均返回登录页，已确认当前会话失效" }, { "repeated-session-loss", "短时间反复丢失会话，按重连策略暂停；需核对是否有其他设备登录" }, { "account-owned-by-another-window", "同一账号已被本机另一助手窗口占用" }, { "user-requested-logout", "用户主动点击登出" }, { "replacement-session-unconfirmed", "备用线路未确认当前登录有效，保留原线路及会话" }, { "upstream-rejected", "盘口返回拒绝登录，具体返回请双击查看同时间日志" }, { "request-failed", "登录请求发生异常，具体错误请双击查看同时间日志" }, { "Timeout", "请求超时" }, { "NameResolutionFailure", "域名解析失败" }, { "ConnectFailure", "无法建立网络连接" }, { "TrustFailure", "HTTPS证书校验失败" }, { "SecureChannelFailure", "HTTPS安全连接失败" }, { "ConnectionClosed", "远端连接已断开" } }) reason = reason.Replace(item.Key, item.Value);
            reason = reason.Replace("/WebException", "");
            if (name == "auth-recovered") reason = "已重新确认登录有效；此前异常：" + reason;
            long duration;
            // The duration is taken from durationMs first, then outageMs, and converted from
            // milliseconds to seconds with up to three decimals. For example, 12500 gives "；持续
            // 12.5 秒".
            if (long.TryParse(LogValue(detail, "durationMs", "outageMs"), out duration)) reason += "；持续 " + (duration / 1000m).ToString("0.###", CultureInfo.InvariantCulture) + " 秒";
            string to = LogValue(detail, "to"); if (to.Length > 0) reason += "；目标 " + to;
            return reason;
        }
        private static bool IsMemberPageControl(Control control)
        {
            // The method walks up the parent chain and returns true as soon as any ancestor
            // TabPage has a string Tag starting with "member:".
            for (Control item = control; item != null; item = item.Parent) { TabPage page = item as TabPage; if (page != null && page.Tag is string && ((string)page.Tag).StartsWith("member:", StringComparison.Ordinal)) return true; }
            return false;
        }
    }
}
