/*
 * Applies a consistent colour theme to a whole control tree and hosts a window that lists the
 * current business day's failed and uncertain follow-bet orders. ApplyAssistantTheme walks the
 * tree recursively and hooks ControlAdded on containers, so controls added later are themed as
 * well. The sets themedContainers, themedComboBoxes, referenceGroups, themedGameTabs and
 * referenceHeaderGrids make sure each control gets its event handlers only once, and each entry is
 * removed when its control is disposed. ShowDailyFailuresWindow builds its window once, then
 * starts RefreshDailyFailures, which reads records on a worker thread and drops orders that are
 * still pending in memory. ScheduleDailyFailureRefresh uses a one-shot timer so that bursts of
 * refresh requests produce a single reload.
 */
using PanAssistantDesktop;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Media;
using System.Windows.Forms;

namespace PanAssistantDesktop
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Themes one control, then recurses into its children at the end; the grid branch returns
        /// early, so a grid's child controls and the tool strip and tab steps below are never
        /// reached for grids.
        /// </summary>
        private void ApplyAssistantTheme(Control root) {
            if (root == null || root.IsDisposed) return;
            // Returning here skips the whole subtree, not just this control, because the recursion
            // into children happens only at the end.
            if (root.GetType().Name.IndexOf("WebView", StringComparison.OrdinalIgnoreCase) >= 0) return;
            // HashSet.Add returns false for a container already registered, so repeated theming of
            // the same container never stacks ControlAdded handlers. A container with no children
            // at this moment is not hooked.
            if (root.HasChildren && themedContainers.Add(root)) {
                root.ControlAdded += delegate(object sender, ControlEventArgs e) { ApplyAssistantTheme(e.Control); };
                root.Disposed += delegate { themedContainers.Remove(root); };
            }
            // The member-page check chooses between the member palette and the general UI palette;
            // this choice is captured by the paint handlers attached below.
            bool memberPage = IsMemberPageControl(root);
            Color textColor = memberPage ? MemberText : UiText;
            DataGridView grid = root as DataGridView;
            if (grid != null) { StyleAssistantGrid(grid, memberPage); return; }
            TextBoxBase textBox = root as TextBoxBase;
            Button button = root as Button;
            ComboBox combo = root as ComboBox;
            GroupBox group = root as GroupBox;
            if (textBox != null) {
                textBox.BackColor = Color.White;
                textBox.ForeColor = textColor;
                textBox.BorderStyle = BorderStyle.FixedSingle;
            } else if (button != null) {
                // A flat button with a zero-width border keeps its own flat look, but its default
                // colours are still replaced below.
                bool referenceButton = button.FlatStyle == FlatStyle.Flat && button.FlatAppearance.BorderSize == 0;
                // Only system-default or empty colours are replaced, so any colour set explicitly
                // on a button survives theming.
                if (button.BackColor == SystemColors.Control || button.BackColor.IsEmpty) {
                    button.BackColor = Color.FromArgb(238, 246, 252);
                }
                if (button.ForeColor == SystemColors.ControlText || button.ForeColor.IsEmpty) {
                    button.ForeColor = textColor;
                }
                if (!referenceButton) {
                    button.FlatStyle = FlatStyle.Flat;
                    button.FlatAppearance.BorderSize = 1;
                    button.FlatAppearance.BorderColor = Color.FromArgb(132, 159, 181);
                    button.FlatAppearance.MouseOverBackColor = Color.FromArgb(222, 239, 251);
                    button.FlatAppearance.MouseDownBackColor = Color.FromArgb(204, 226, 244);
                    AssistantButtonRenderer.Apply(button, null);
                }
                button.UseVisualStyleBackColor = false;
            } else if (combo != null) {
                combo.BackColor = Color.White;
                combo.ForeColor = textColor;
                combo.FlatStyle = FlatStyle.Standard;
                // OwnerDrawFixed draws nothing by itself, so the DrawItem handler below is what
                // paints the items; it is attached only once per combo box.
                combo.DrawMode = DrawMode.OwnerDrawFixed;
                if (themedComboBoxes.Add(combo)) {
                    combo.Disposed += delegate { themedComboBoxes.Remove(combo); };
                    combo.DrawItem += delegate(object sender, DrawItemEventArgs e) {
                        using (SolidBrush background = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? MemberSelection : Color.White))
                            e.Graphics.FillRectangle(background, e.Bounds);
                        // Index is -1 when the box draws its edit area with nothing selected, so
                        // the text is skipped but the background is still filled. The text colour
                        // is the one captured when the handler was first attached.
                        if (e.Index >= 0 && e.Index < combo.Items.Count)
                            TextRenderer.DrawText(e.Graphics, combo.GetItemText(combo.Items[e.Index]), combo.Font, e.Bounds, textColor, TextFormatFlags.VerticalCenter);
                    };
                }
            } else if (group != null) {
                group.BackColor = MemberSurface;
                group.ForeColor = textColor;
                group.FlatStyle = FlatStyle.Standard;
                if (referenceGroups.Add(group)) {
                    group.Disposed += delegate { referenceGroups.Remove(group); };
                    group.Paint += delegate(object sender, PaintEventArgs e) {
                        // A box this small cannot fit the 18-pixel caption strip and the frame, so
                        // the default painting is left as it is.
                        if (group.Width < 10 || group.Height < 20) return;
                        using (SolidBrush panelBrush = new SolidBrush(group.BackColor))
                            e.Graphics.FillRectangle(panelBrush, 0, 0, group.Width, 18);
                        using (Pen box = new Pen(Color.FromArgb(139, 146, 153)))
                            e.Graphics.DrawRectangle(box, 1, 8, group.Width - 3, group.Height - 10);
                        Size measured = TextRenderer.MeasureText(group.Text, group.Font);
                        // The caption box is centred with 5 pixels of padding on each side: for a
                        // width of 300 and text 80 pixels wide, x = (300 - 80 - 10) / 2 = 105 and
                        // the box is 90 wide.
                        Rectangle textRow = new Rectangle((group.Width - measured.Width - 10) / 2, 0, measured.Width + 10, 19);
                        using (SolidBrush textBackground = new SolidBrush(group.BackColor))
                            e.Graphics.FillRectangle(textBackground, textRow);
                        using (Pen textBorder = new Pen(Color.FromArgb(150, 156, 162))) e.Graphics.DrawRectangle(textBorder, textRow);
                        TextRenderer.DrawText(e.Graphics, group.Text, group.Font, textRow, group.ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    };
                }
            } else if (root.Name == "settingsBanner") {
                root.BackColor = Color.FromArgb(116, 203, 239);
                root.ForeColor = Color.White;
            } else {
                // Labels and check boxes become transparent so the parent's background shows
                // through; every other control gets the canvas colour.
                root.BackColor = root is Label || root is CheckBox ? Color.Transparent : root is GroupBox ? MemberSurface : MemberCanvas;
                // Success, danger and warning colours are left alone so status text keeps its
                // meaning; muted text stays muted and everything else takes the palette text
                // colour.
                if (root.ForeColor != UiSuccess && root.ForeColor != UiDanger && root.ForeColor != UiWarning)
                    root.ForeColor = root.ForeColor == UiMuted ? UiMuted : textColor;
            }
            // A tool strip has already gone through the general branch above; its items are not
            // controls, so the recursion never reaches them and they are coloured here.
            ToolStrip strip = root as ToolStrip;
            if (strip != null) {
                strip.Renderer = new ToolStripProfessionalRenderer(new AssistantMenuColors());
                foreach (ToolStripItem item in strip.Items) {
                    item.BackColor = MemberCanvas;
                    if (item.ForeColor != UiWarning && item.ForeColor != UiDanger && item.ForeColor != UiSuccess)
                        item.ForeColor = UiText;
                }
            }
            TabControl tabs = root as TabControl;
            // The workspace tab control is excluded, and the set check keeps repeated theming from
            // adding a second DrawItem handler.
            if (tabs != null && tabs != workspace && themedGameTabs.Add(tabs)) {
                tabs.DrawMode = TabDrawMode.OwnerDrawFixed;
                AssistantBlueTabs assistantBlueTabs = tabs as AssistantBlueTabs;
                if (assistantBlueTabs != null && assistantBlueTabs.GameTabCards) {
                    // Card-style tabs also get a header painter, so their headers are drawn
                    // through DrawGameTabCard outside the DrawItem path as well.
                    assistantBlueTabs.HeaderPainter = (graphics, index) => DrawGameTabCard(graphics, tabs.GetTabRect(index), tabs.TabPages[index].Text, index == tabs.SelectedIndex);
                }
                tabs.DrawItem += delegate(object sender, DrawItemEventArgs e) {
                    // DrawItem can fire with an index outside the current tab range, for example
                    // while pages are being removed, so such calls draw nothing.
                    if (e.Index < 0 || e.Index >= tabs.TabCount) return;
                    bool selected = tabs.SelectedIndex == e.Index;
                    AssistantBlueTabs assistantTabs = tabs as AssistantBlueTabs;
                    if (assistantTabs != null && assistantTabs.GameTabCards) {
                        DrawGameTabCard(e.Graphics, tabs.GetTabRect(e.Index), tabs.TabPages[e.Index].Text, selected);
                        return;
                    }
                    Color activeColor = memberPage ? MemberTabActive : Color.White;
                    Color inactiveColor = memberPage ? MemberTabInactive : Color.FromArgb(214, 229, 245);
                    using (SolidBrush background = new SolidBrush(selected ? activeColor : inactiveColor)) e.Graphics.FillRectangle(background, e.Bounds);
                    using (Pen border = new Pen(memberPage ? MemberBorder : borderGray)) e.Graphics.DrawRectangle(border, e.Bounds.X, e.Bounds.Y, e.Bounds.Width - 1, e.Bounds.Height - 1);
                    // The tab text uses the form's Font rather than the tab control's own font.
                    TextRenderer.DrawText(e.Graphics, tabs.TabPages[e.Index].Text, Font, e.Bounds, textColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                };
                tabs.Disposed += delegate { themedGameTabs.Remove(tabs); };
            }
            foreach (Control child in root.Controls) ApplyAssistantTheme(child);
        }
        private void DrawGameTabCard(Graphics graphics, Rectangle bounds, string title, bool selected) {
            AssistantGameTabRenderer.Draw(graphics, Font, bounds, title, selected);
        }
        /// <summary>
        /// Themes a grid with the general, non-member palette.
        /// </summary>
        private static void StyleAssistantGrid(DataGridView grid) { StyleAssistantGrid(grid, false); }
        private static void StyleAssistantGrid(DataGridView grid, bool memberPage)
        {
            grid.EnableHeadersVisualStyles = false;
            if (referenceHeaderGrids.Add(grid)) {
                grid.Disposed += delegate { referenceHeaderGrids.Remove(grid); };
                grid.CellPainting += delegate(object sender, DataGridViewCellPaintingEventArgs e) {
                    // Only column header cells are custom-painted: RowIndex -1 is the header row,
                    // ColumnIndex -1 is the top-left corner cell, and cells under 2 pixels high
                    // are skipped.
                    if (e.RowIndex != -1 || e.ColumnIndex < 0 || e.CellBounds.Height < 2) return;
                    using (LinearGradientBrush brush = new LinearGradientBrush(e.CellBounds, Color.FromArgb(250, 250, 250), Color.FromArgb(182, 185, 188), LinearGradientMode.Vertical))
                        e.Graphics.FillRectangle(brush, e.CellBounds);
                    using (Pen border = new Pen(Color.FromArgb(145, 148, 151)))
                        e.Graphics.DrawRectangle(border, e.CellBounds.X, e.CellBounds.Y, e.CellBounds.Width - 1, e.CellBounds.Height - 1);
                    // PaintContent draws the header text and glyphs on top of the gradient, and
                    // Handled stops the grid from painting the default header over it.
                    e.PaintContent(e.ClipBounds);
                    e.Handled = true;
                };
            }
            // The two branches set the same values except for the text colours, which are
            // MemberText here and UiText below.
            if (memberPage) {
                grid.BackgroundColor = Color.White;
                grid.GridColor = grid.Name == "referenceServerTable" ? Color.FromArgb(207, 216, 232) : MemberBorder;
                grid.BorderStyle = BorderStyle.FixedSingle;
                grid.ColumnHeadersDefaultCellStyle.BackColor = MemberGridHeader;
                grid.ColumnHeadersDefaultCellStyle.ForeColor = MemberText;
                grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = MemberGridHeader;
                grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = MemberText;
                grid.DefaultCellStyle.BackColor = Color.White;
                grid.DefaultCellStyle.ForeColor = MemberText;
                grid.DefaultCellStyle.SelectionBackColor = MemberSelection;
                grid.DefaultCellStyle.SelectionForeColor = MemberText;
                grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(248, 248, 248);
                // RowTemplate affects only rows added afterwards: the server table gets 24-pixel
                // rows and all other grids get 30.
                grid.RowTemplate.Height = grid.Name == "referenceServerTable" ? 24 : 30;
            } else {
                grid.BackgroundColor = Color.White;
                grid.GridColor = grid.Name == "referenceServerTable" ? Color.FromArgb(207, 216, 232) : MemberBorder;
                grid.BorderStyle = BorderStyle.FixedSingle;
                grid.ColumnHeadersDefaultCellStyle.BackColor = MemberGridHeader;
                grid.ColumnHeadersDefaultCellStyle.ForeColor = UiText;
                grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = MemberGridHeader;
                grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = UiText;
                grid.DefaultCellStyle.BackColor = Color.White;
                grid.DefaultCellStyle.ForeColor = UiText;
                grid.DefaultCellStyle.SelectionBackColor = MemberSelection;
                grid.DefaultCellStyle.SelectionForeColor = UiText;
                grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(248, 248, 248);
                grid.RowTemplate.Height = grid.Name == "referenceServerTable" ? 24 : 30;
            }
        }
        /// <summary>
        /// Builds the failures window on first use or after it has been closed and disposed, then
        /// shows it, restores it from minimised, and reloads its data.
        /// </summary>
        private void ShowDailyFailuresWindow() {
            if (dailyFailuresWindow == null || dailyFailuresWindow.IsDisposed) {
                dailyFailuresWindow = new Form {
                    Text = "当日失败跟投查询", Size = new Size(1240, 690), MinimumSize = new Size(1000, 500),
                    StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false, Font = Font, Icon = Icon
                };
                FlowLayoutPanel toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 50, Padding = new Padding(10), WrapContents = false };
                dailyFailuresRefresh = new Button { Text = "刷新查询", Size = new Size(90, 29) };
                // An async handler, so the button stays responsive; RefreshDailyFailures disables
                // it while it loads.
                dailyFailuresRefresh.Click += async delegate { await RefreshDailyFailures(); };
                Button reportButton = new Button { Text = "打开房主打盘报表", Size = new Size(145, 29) };
                reportButton.Click += delegate {
                    try {
                        // UriBuilder keeps the scheme, host and port of the platform address but
                        // replaces its path and query; a malformed address throws and is reported
                        // in the message box.
                        UriBuilder builder = new UriBuilder(platformUrl.Text.Trim()) { Path = "/Agent/index.php", Query = "m=pan-report" };
                        ProcessReport(builder.Uri.AbsoluteUri);
                    } catch (Exception exception) { MessageBox.Show(dailyFailuresWindow, exception.Message, "打开报表"); }
                };
                dailyFailuresSummary = new Label { AutoSize = true, Margin = new Padding(14, 7, 0, 0), Text = "正在查询本机当日记录…" };
                toolbar.Controls.AddRange(new Control[] { dailyFailuresRefresh, reportButton, dailyFailuresSummary });
                dailyFailuresGrid = new QuietOrderGrid { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false,
                    SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                    AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells, MultiSelect = false };
                string[] columns = { "时间", "房间 / 线路", "会员", "彩种 / 期号", "投注内容", "应传金额", "状态", "失败原因" };
                // These are relative fill weights, not pixels; they add up to 665, so the time
                // column gets about 60/665, or roughly 9%, of the grid's width.
                int[] widths = { 60, 75, 55, 90, 130, 55, 45, 155 };
                for (int index = 0; index < columns.Length; index++) {
                    // Columns.Add returns the new column's index, which is then used to set its
                    // weight, wrapping and sort mode.
                    int column = dailyFailuresGrid.Columns.Add("c" + index, columns[index]);
                    dailyFailuresGrid.Columns[column].FillWeight = widths[index];
                    dailyFailuresGrid.Columns[column].DefaultCellStyle.WrapMode = DataGridViewTriState.True;
                    dailyFailuresGrid.Columns[column].SortMode = DataGridViewColumnSortMode.NotSortable;
                }
                dailyFailuresGrid.CellDoubleClick += delegate(object sender, DataGridViewCellEventArgs e) {
                    if (e.RowIndex < 0) return;
                    // The row's Tag holds the entry placed there by RefreshDailyFailures; rows
                    // without one are ignored.
                    AssistantFailureEntry entry = dailyFailuresGrid.Rows[e.RowIndex].Tag as AssistantFailureEntry;
                    if (entry != null) ShowFailureDetail(entry);
                };
                Label note = new Label { Dock = DockStyle.Bottom, Height = 42, Padding = new Padding(12, 6, 12, 5),
                    Text = "查询本机今天的失败及待核实记录，重启后仍可查看；双击查看详细原因。待核实注单请先到盘口核对，避免重复下注。完整记录以房主后台打盘报表为准。" };
                // The Fill grid is added before the top and bottom bars, so it takes only the
                // space those docked bars leave.
                dailyFailuresWindow.Controls.Add(dailyFailuresGrid);
                dailyFailuresWindow.Controls.Add(note);
                dailyFailuresWindow.Controls.Add(toolbar);
                // Theming the new window also hooks ControlAdded on its containers, so controls
                // added to it later are themed too.
                ApplyAssistantTheme(dailyFailuresWindow);
            }
            if (!dailyFailuresWindow.Visible) dailyFailuresWindow.Show(this);
            dailyFailuresWindow.WindowState = FormWindowState.Normal;
            dailyFailuresWindow.BringToFront();
            // The refresh is started without awaiting it; RefreshDailyFailures catches its own
            // exceptions and reports them in the summary and the log.
            RefreshDailyFailures();
        }
        /// <summary>
        /// UseShellExecute lets the system open the address with the default browser instead of
        /// treating it as an executable.
        /// </summary>
        private static void ProcessReport(string url) { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        private async Task RefreshDailyFailures() {
            // A refresh requested while one is already running is dropped, not queued, and nothing
            // happens once the window has been closed.
            if (loadingDailyFailures || dailyFailuresWindow == null || dailyFailuresWindow.IsDisposed) return;
            loadingDailyFailures = true;
            dailyFailuresRefresh.Enabled = false;
            try {
                string currentRoom = agentId == null ? "" : agentId.Text.Trim();
                // The room is read on the UI thread before the file reading moves to the thread
                // pool, and the business day is derived from the current UTC time.
                DailyFailureReadResult result = await Task.Run(() => ReadDailyFailures(DataDirectory, AssistantBusinessDay(DateTimeOffset.UtcNow), currentRoom));
                // The window can be closed while the read is in progress, so its grid must not be
                // touched after that.
                if (dailyFailuresWindow.IsDisposed) return;
                // Orders still pending in memory are matched by route line and order id, ignoring
                // case, and removed so an in-flight order is not listed as a failure.
                HashSet<string> inFlight = new HashSet<string>(assistantRouteOrders.Values.SelectMany(records => records).Where(record => AssistantOrderState(record) == "PENDING").Select(record => record.RouteLine + "|" + record.OrderId), StringComparer.OrdinalIgnoreCase);
                result.Entries.RemoveAll(entry => inFlight.Contains(entry.RouteLine + "|" + entry.OrderId));
                dailyFailuresGrid.Rows.Clear();
                foreach (AssistantFailureEntry entry in result.Entries) {
                    // UNKNOWN and SENDING orders may have reached the platform, so they are shown
                    // as "to verify" in the warning colour instead of as failures.
                    bool uncertain = entry.State == "UNKNOWN" || entry.State == "SENDING";
                    // The amount format drops trailing zeros: 12.50 shows as "12.5" and 10 as
                    // "10". An empty room is shown as the local machine.
                    int row = dailyFailuresGrid.Rows.Add(entry.Time.ToString("HH:mm:ss"), (string.IsNullOrEmpty(entry.Room) ? "本机" : entry.Room) + " / " + entry.RouteName,
                        entry.Account, entry.Game + " / " + entry.Issue, entry.Content, entry.Amount.ToString("0.##"), uncertain ? "待核实" : "失败", AssistantOrderPresentation.Detail(entry.State, entry.Message));
                    dailyFailuresGrid.Rows[row].Tag = entry;
                    // Cell 6 is the status column and cell 7 the reason column; the tooltip keeps
                    // the full raw message next to the formatted detail.
                    dailyFailuresGrid.Rows[row].Cells[6].Style.ForeColor = uncertain ? UiWarning : UiDanger;
                    dailyFailuresGrid.Rows[row].Cells[7].ToolTipText = entry.Message;
                }
                // The failure count is derived from the total: with 5 entries of which 2 are
                // uncertain, the summary shows 3 failed and 2 to verify.
                int uncertainCount = result.Entries.Count(entry => entry.State == "UNKNOWN" || entry.State == "SENDING");
                dailyFailuresSummary.Text = AssistantBusinessDay(DateTimeOffset.UtcNow).ToString("yyyy-MM-dd") + " 07:00 至次日 07:00（北京时间） · 失败 " +
                    (result.Entries.Count - uncertainCount) + " 注 · 待核实 " + uncertainCount + " 注" + (result.Unreadable > 0 ? " · 部分记录读取异常，请查看日志" : "");
            } catch (Exception exception) {
                // The exception text goes only to the log; the window shows a generic retry
                // message.
                dailyFailuresSummary.Text = "查询失败，请查看日志后重试";
                Log("当日失败跟投查询失败：" + exception.Message);
            } finally {
                // The flag and button are restored in finally so a failed load does not block
                // later refreshes; the button may already be disposed along with a closed window.
                loadingDailyFailures = false;
                if (dailyFailuresRefresh != null && !dailyFailuresRefresh.IsDisposed) dailyFailuresRefresh.Enabled = true;
            }
        }
        /// <summary>
        /// Requests a refresh after the timer interval, but only while the window is open and
        /// visible.
        /// </summary>
        private void ScheduleDailyFailureRefresh() {
            if (dailyFailuresWindow == null || dailyFailuresWindow.IsDisposed || !dailyFailuresWindow.Visible)
                return;
            // The Tick handler is attached only once, guarded by this flag, no matter how often a
            // refresh is scheduled.
            if (!dailyFailureRefreshTimerReady) {
                dailyFailureRefreshTimerReady = true;
                dailyFailureRefreshTimer.Tick += async delegate {
                    // Stopping first makes the timer one-shot, so each scheduled refresh runs
                    // once.
                    dailyFailureRefreshTimer.Stop();
                    await RefreshDailyFailures();
                };
            }
            // A running timer is not restarted, so several requests within one interval collapse
            // into a single refresh at the end of that interval.
            if (!dailyFailureRefreshTimer.Enabled)
                dailyFailureRefreshTimer.Start();
        }
        /// <summary>
        /// Reads the day's records for a room, passing false as the last argument to
        /// ReadAssistantRecords.
        /// </summary>
        public static DailyFailureReadResult ReadDailyFailures(string directory, DateTime day, string room) {
            return ReadAssistantRecords(directory, day, room, false);
        }

        /// <summary>
        /// Same as ReadDailyFailures, except that it passes true as the last argument to
        /// ReadAssistantRecords.
        /// </summary>
        public static DailyFailureReadResult ReadAssistantHistory(string directory, DateTime day, string room) {
            return ReadAssistantRecords(directory, day, room, true);
        }
    }

}
