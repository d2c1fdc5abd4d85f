using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;

namespace PanAssistantDesktop
{
    public sealed partial class MainForm : Form
    {
        private List<string> LoadServerCache(string routeLine)
        {
            string path = GetServerCachePath(routeLine);
            return File.Exists(path) ? File.ReadAllLines(path, Encoding.UTF8).Select(line => line.Trim()).Where(line => line.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList() : new List<string>();
        }

        private void SaveServerCache(string routeLine, IEnumerable<string> servers)
        {
            File.WriteAllLines(GetServerCachePath(routeLine), servers.Where(server => !string.IsNullOrWhiteSpace(server)).Distinct(StringComparer.OrdinalIgnoreCase).Take(50).ToArray(), Encoding.UTF8);
        }

        /// <summary>Replaces the whole address list with the pasted one (the grid and the cache).</summary>
        private int ReplaceServerUrls(string routeLine, DataGridView grid, string text, bool selectFirst)
        {
            List<string> urls = ParsePastedServerUrls(text);
            SaveServerCache(routeLine, urls);
            grid.Rows.Clear();
            foreach (string url in urls) grid.Rows.Add(url, "未测试", "粘贴导入");
            if (selectFirst && grid.Rows.Count > 0) { grid.ClearSelection(); grid.Rows[0].Selected = true; grid.CurrentCell = grid.Rows[0].Cells[0]; }
            return urls.Count;
        }

        private void LoadMemberProfile(string routeLine, out string account, out string server, out string password, out bool autoLogin, out string autoLoginTime)
        {
            account = server = password = autoLoginTime = ""; autoLogin = false;
            string path = GetMemberProfilePath(routeLine);
            if (!File.Exists(path)) return;
            var document = new XmlDocument();
            document.Load(path);
            Func<string, string> read = name => document.DocumentElement[name] == null ? "" : document.DocumentElement[name].InnerText;
            account = read("Account"); server = read("Server"); password = Unprotect(read("Password"));
            autoLogin = read("AutoLogin") == "true"; autoLoginTime = read("AutoLoginTime");
        }

        /// <summary>Saves a line's login; the password is encrypted for the current Windows user.</summary>
        private void SaveMemberProfile(string routeLine, string account, string server, string password, bool autoLogin, string autoLoginTime)
        {
            Directory.CreateDirectory(DataDirectory);
            var document = new XmlDocument();
            XmlElement root = document.CreateElement("MemberProfile");
            document.AppendChild(root);
            AppendElement(document, root, "Account", account);
            AppendElement(document, root, "Server", server);
            AppendElement(document, root, "Password", Protect(password));
            AppendElement(document, root, "AutoLogin", autoLogin ? "true" : "false");
            AppendElement(document, root, "AutoLoginTime", autoLoginTime);
            document.Save(GetMemberProfilePath(routeLine));
        }

        private static TimeSpan ParseTimeOfDay(string text, TimeSpan fallback)
        {
            DateTime parsed;
            return DateTime.TryParseExact(text ?? "", "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed) ? parsed.TimeOfDay : fallback;
        }

        private void ShowMemberLoginMessage(TabPage page, string text, string caption, MessageBoxIcon icon)
        {
            MessageBox.Show(page.FindForm() ?? this, text, caption, MessageBoxButtons.OK, icon);
        }

        private void LogMemberOutage(string routeLine, string eventName, string details)
        {
            Diagnostics.Write(Path.Combine(DataDirectory, "member-outages-" + SafeRouteFileName(routeLine) + ".log"), eventName, details);
        }

        /// <summary>
        /// The visible address table of a member page: it shows the hidden server grid's rows,
        /// edits a row through its slot, and forwards paste, delete and switch to the page.
        /// </summary>
        private Action AddReferenceServerTable(GroupBox servers, Panel serverPanel, DataGridView serverGrid, List<TextBox> editors, List<Label> states, List<Button> switches, Func<int, bool> commit, Func<int, Task> switchServer, Func<Task> paste, Func<int, bool> clear)
        {
            var table = new QuietOrderGrid
            {
                Name = "referenceServerTable", Dock = DockStyle.Fill, AllowUserToAddRows = true, AllowUserToDeleteRows = false,
                RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Color.White
            };
            table.Columns.Add("address", "网址");
            table.Columns.Add("response", "响应");
            table.Columns.Add("status", "状态");
            table.Columns[0].FillWeight = 200; table.Columns[1].ReadOnly = true; table.Columns[2].ReadOnly = true;
            foreach (DataGridViewColumn column in table.Columns) column.SortMode = DataGridViewColumnSortMode.NotSortable;
            bool refreshing = false;
            // A cell being edited (and the new row its edit started) is left alone: the edit's end
            // catches the table up. A current blank row stays current, unless it is the only row
            // (then no one chose it).
            Action refresh = () =>
            {
                if (table.IsDisposed || table.IsCurrentCellInEditMode || refreshing) return;
                bool blankRowCurrent = table.CurrentRow != null && table.CurrentRow.IsNewRow && table.Rows.Count > 1;
                refreshing = true;
                try
                {
                    table.Rows.Clear();
                    foreach (DataGridViewRow row in serverGrid.Rows)
                    {
                        int index = table.Rows.Add(row.Cells[0].Value, row.Cells[1].Value, row.Cells[2].Value);
                        if (row.Selected && !blankRowCurrent) { table.ClearSelection(); table.Rows[index].Selected = true; table.CurrentCell = table.Rows[index].Cells[0]; }
                    }
                    if (blankRowCurrent) table.CurrentCell = table.Rows[table.NewRowIndex].Cells[0];
                }
                finally { refreshing = false; }
            };
            // The row made current, by mouse or keys, is the page's selected address; the table
            // already shows it, so the selection change does not rebuild the table.
            Action choose = () =>
            {
                if (refreshing || table.CurrentCell == null || table.CurrentCell.RowIndex >= serverGrid.Rows.Count) return;
                refreshing = true;
                try { serverGrid.ClearSelection(); serverGrid.Rows[table.CurrentCell.RowIndex].Selected = true; }
                finally { refreshing = false; }
            };
            table.CurrentCellChanged += (sender, e) => choose();
            table.CellEndEdit += (sender, e) =>
            {
                if (refreshing || e.ColumnIndex != 0 || e.RowIndex >= editors.Count) return;
                // The edit goes through the slot's commit once the cell holds the typed text (Mono
                // stores a new row's text after this event); the table is rebuilt after. The move
                // that ended the edit (Return moves down a row) is chosen only if nothing was
                // committed, so the row's choice does not hold up the commit.
                refreshing = true;
                table.BeginInvoke((Action)(() =>
                {
                    refreshing = false;
                    if (e.RowIndex >= table.Rows.Count) return;
                    string text = Convert.ToString(table.Rows[e.RowIndex].Cells[0].Value ?? "");
                    // An edit that changed nothing commits nothing (the row in use would refuse it).
                    if (e.RowIndex >= serverGrid.Rows.Count || text != Convert.ToString(serverGrid.Rows[e.RowIndex].Cells[0].Value))
                    {
                        editors[e.RowIndex].Text = text;
                        // A committed address leaves the blank row and no row is chosen: the refresh
                        // shows the row the page selected.
                        if (commit(e.RowIndex)) table.CurrentCell = null;
                    }
                    choose();
                    refresh();
                }));
            };
            table.KeyDown += async (sender, e) =>
            {
                if (table.IsCurrentCellInEditMode) return;
                if (e.KeyCode == Keys.Delete && table.CurrentCell != null) { e.Handled = true; clear(table.CurrentCell.RowIndex); refresh(); }
                else if (e.Control && e.KeyCode == Keys.V) { e.Handled = true; await paste(); refresh(); }
            };
            var menu = new ContextMenuStrip();
            menu.Items.Add("粘贴网址（Ctrl+V）", null, async (sender, e) => { await paste(); refresh(); });
            menu.Items.Add("切换到此网址", null, async (sender, e) => { if (table.CurrentCell != null) await switchServer(table.CurrentCell.RowIndex); refresh(); });
            menu.Items.Add("删除", null, (sender, e) => { if (table.CurrentCell != null) { clear(table.CurrentCell.RowIndex); refresh(); } });
            table.ContextMenuStrip = menu;
            table.Disposed += (sender, e) => menu.Dispose();
            serverPanel.Visible = false;
            servers.Controls.Add(table);
            table.BringToFront();
            refresh();
            return refresh;
        }

        private sealed partial class MemberPageScope
        {
            internal Diagnostics diagnostics;
            internal string ActiveBaseUrl { get { return accountLoggedIn ? loginBaseUrl : null; } }
            internal DateTime? RouteFailureStartedAt() { return routeFailureStartedAt; }
            internal bool AllowSameAddressReplay() { return !accountLoggedIn; }
            internal void DeleteCachedServer(int index) { clearServerAddress(index); }
            internal List<string> GetRouteServerAddresses(string route) { return owner.LoadServerCache(route); }
            internal string GetRouteActiveBaseUrl(string route) { return ActiveBaseUrl ?? preferredServer; }
            internal List<string> LoadServerCache(string route) { return owner.LoadServerCache(route); }
            internal void SaveServerCache(IEnumerable<string> servers) { owner.SaveServerCache(routeLine, servers); }
            internal void RefreshSiteAccess(int siteIndex) { StartSiteObservation(siteIndex, true); }

            internal void ResetServerAddressEditorMarkers()
            {
                Array.Clear(serverAddressDirty, 0, serverAddressDirty.Length);
                Array.Clear(serverAddressInvalid, 0, serverAddressInvalid.Length);
                for (int index = 0; index < serverAddressError.Length; index++) serverAddressError[index] = "";
            }

            /// <summary>Adds the clipboard's addresses: beside the current list when logged in, in place of it when not.</summary>
            internal async Task PasteServerAddressesAsync()
            {
                try
                {
                    string text = Clipboard.ContainsText() ? Clipboard.GetText() : "";
                    switchingRoute = true;
                    int count;
                    try { count = accountLoggedIn ? owner.ImportServerUrls(routeLine, serverGrid, text, false) : owner.ReplaceServerUrls(routeLine, serverGrid, text, true); }
                    finally { switchingRoute = false; }
                    resetServerAddressEditorMarkers();
                    forceRefreshServerEditor = true;
                    try { refreshServerEditor(); } finally { forceRefreshServerEditor = false; }
                    accountStatus.Text = "已粘贴服务器网址 " + count.ToString(CultureInfo.InvariantCulture) + " 条"; accountStatus.ForeColor = UiText;
                    owner.Log(profile.Note + " 粘贴服务器网址：" + count.ToString(CultureInfo.InvariantCulture) + " 条");
                    if (!accountLoggedIn && page.Visible && loadLoginCaptcha != null) await loadLoginCaptcha(true);
                }
                catch (Exception ex) { owner.ShowMemberLoginMessage(page, ex.Message, "粘贴服务器网址", MessageBoxIcon.Warning); }
            }

            /// <summary>Measures each address of the list (time to the first answer), shows it in the table and keeps the list cached.</summary>
            internal async Task CacheAndTestCurrentServer()
            {
                if (speedTesting) return;
                speedTesting = true;
                try
                {
                    foreach (DataGridViewRow row in serverGrid.Rows.Cast<DataGridViewRow>().ToList())
                    {
                        string server = Convert.ToString(row.Cells[0].Value);
                        long latency = await Task.Run(() => MeasureServer(server));
                        if (page.IsDisposed) return;
                        row.Cells[1].Value = latency >= 0 ? latency.ToString(CultureInfo.InvariantCulture) + "ms" : "超时";
                        row.Cells[2].Value = latency >= 0 ? "可用" : "不可用";
                        recordDiagnostic("speed-test", "host=" + SafeEndpoint(server) + "; latencyMs=" + latency.ToString(CultureInfo.InvariantCulture));
                    }
                    owner.SaveServerCache(routeLine, serverGrid.Rows.Cast<DataGridViewRow>().Select(row => Convert.ToString(row.Cells[0].Value)));
                }
                finally { speedTesting = false; }
            }

            private static long MeasureServer(string server)
            {
                var watch = System.Diagnostics.Stopwatch.StartNew();
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create(server);
                    request.Timeout = 5000; request.AllowAutoRedirect = false;
                    try { using (request.GetResponse()) { } }
                    catch (WebException ex) when (ex.Response != null) { ex.Response.Dispose(); }
                    return watch.ElapsedMilliseconds;
                }
                catch (Exception) { return -1; }
            }
        }
    }

    /// <summary>Writes a line's connection events where the connection logs window reads them.</summary>
    internal sealed class Diagnostics
    {
        private static readonly object Gate = new object();
        private readonly string directory, routeLine;

        public Diagnostics(string directory, string routeLine) { this.directory = directory; this.routeLine = routeLine; }

        public void Record(string eventType, string detail) { Record(directory, eventType, routeLine, detail); }

        public static void Record(string directory, string eventType, string routeLine, string detail)
        {
            Write(Path.Combine(directory, "member-diagnostics-" + MainForm.SafeRouteFileName(routeLine) + ".log"), eventType, detail);
        }

        /// <summary>One line: "yyyy-MM-dd HH:mm:ss.fff [event] detail", with line breaks folded.</summary>
        internal static void Write(string path, string eventType, string detail)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " [" + eventType + "] " + (detail ?? "").Replace("\r", " ").Replace("\n", " ");
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.AppendAllText(path, line + Environment.NewLine, Encoding.UTF8);
            }
        }
    }

    internal static class TaskLoggingExtensions
    {
        /// <summary>Records a faulted background task of the page instead of leaving it unobserved.</summary>
        public static Task ContinueWithLogged(this Task task, Diagnostics diagnostics, string operation)
        {
            return task.ContinueWith(done =>
            {
                if (done.IsFaulted && diagnostics != null)
                    diagnostics.Record("task-failed", "operation=" + operation + "; error=" + done.Exception.GetBaseException().Message);
            });
        }
    }

    /// <summary>How the address slots of a member page look, from the grid rows and the slots' edits.</summary>
    internal static class AssistantAccessPresentation
    {
        internal sealed class ServerTableRow { public string Address, Response, Status; public bool Selected, AllowDelete; }
        internal sealed class EditingSnapshot { public string[] Addresses; public bool[] Dirty; public bool Initialized; }
        internal sealed class SlotView
        {
            public string Text = "", Error = "", ActionText = "切换";
            public Color BackColor = Color.White, ForeColor = Color.Black;
            public BorderStyle BorderStyle = BorderStyle.FixedSingle;
            public bool Enabled = true, ReadOnly, Invalid, StateVisible, ActionEnabled, ActionVisible, AddressVisible = true;
            public int RowSpan = 1;
        }
        internal sealed class ServerEditorState
        {
            public string GroupText = "盘口服务器地址"; public Color GroupForeColor = Color.Black;
            public bool SpeedEnabled, PasteEnabled = true; public int VisibleRows; public SlotView[] AddressSlots;
        }

        /// <summary>
        /// A slot shows its row's address unless the user is editing it; one empty slot follows the
        /// list for a new address (at least five rows show, 51 at most).
        /// </summary>
        internal static ServerEditorState BuildServerEditorState(int slotCount, bool loginPage, EditingSnapshot editing, List<ServerTableRow> rows, List<string> savedAddresses, string preferredServer, DateTime? routeFailureStartedAt, bool allowSameAddressReplay, bool manualSwitchInProgress, DateTime now)
        {
            var state = new ServerEditorState { AddressSlots = new SlotView[slotCount], SpeedEnabled = rows.Count > 0 && !manualSwitchInProgress, PasteEnabled = !manualSwitchInProgress };
            state.VisibleRows = Math.Min(slotCount, Math.Max(5, rows.Count + 1));
            if (routeFailureStartedAt.HasValue) { state.GroupText = "盘口服务器地址 · 线路异常 " + ((int)(now - routeFailureStartedAt.Value).TotalSeconds).ToString(CultureInfo.InvariantCulture) + " 秒"; state.GroupForeColor = Color.Firebrick; }
            for (int index = 0; index < slotCount; index++)
            {
                var view = new SlotView();
                bool dirty = editing.Initialized && index < editing.Dirty.Length && editing.Dirty[index];
                view.Text = dirty ? editing.Addresses[index] : index < rows.Count ? rows[index].Address : "";
                if (index < rows.Count)
                {
                    view.ForeColor = rows[index].Selected ? Color.FromArgb(15, 157, 88) : Color.Black;
                    view.ActionVisible = loginPage; view.ActionEnabled = !rows[index].Selected && !manualSwitchInProgress;
                    view.ActionText = rows[index].Selected ? "当前" : "切换";
                }
                view.AddressVisible = index < state.VisibleRows;
                state.AddressSlots[index] = view;
            }
            return state;
        }

        internal static ServerEditorState BuildUnavailableServerState(int slotCount, bool busy, string message)
        {
            var state = new ServerEditorState { AddressSlots = new SlotView[slotCount], VisibleRows = Math.Min(slotCount, 5), GroupText = "盘口服务器地址 · " + (busy ? "刷新中" : "暂不可用：" + message), GroupForeColor = Color.DarkOrange };
            for (int index = 0; index < slotCount; index++) state.AddressSlots[index] = new SlotView { Enabled = false, AddressVisible = index < state.VisibleRows };
            return state;
        }
    }

    internal static class AssistantAccessCatalog
    {
        /// <summary>The selected row when it is an address of the cache (status "缓存"), else -1.</summary>
        internal static int SelectedCachedServerAddressIndex(IEnumerable<string> statuses, Func<int, bool> isSelected)
        {
            int index = 0;
            foreach (string status in statuses)
            {
                if (isSelected(index) && string.Equals(status, "缓存", StringComparison.OrdinalIgnoreCase)) return index;
                index++;
            }
            return -1;
        }
    }
}
