/*
 * Per-route member page logic that connects a route's login session, its server-address grid and
 * the owner form's shared route registries. Order submission, settlement polling and route
 * snapshots read the scope's login base URL, cookie container and logged-in flag, and refuse to
 * submit without a live login. The server grid is edited through placeholder editors and paste
 * handlers, and each edit writes the full grid back through SaveServerCache. A switchingRoute flag
 * is raised around programmatic grid changes so the selection handler does not reload a captcha.
 * Timers and UI handlers call into the same scope, and PageDisposed unregisters the route from
 * every owner dictionary and clears the session.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PanAssistantDesktop
{
    public sealed partial class MainForm : Form
    {
        private sealed partial class MemberPageScope
        {
            internal void RecordOutage(string eventName, string details)
            {
                // Outages are forwarded to the owner's log only for the two platform kinds tested
                // here; for any other platform the call does nothing.
                if (Is166Platform(platform) || IsSgwinPlatform(platform)) owner.LogMemberOutage(routeLine, eventName, details);
            }

            internal AssistantRoute CurrentRoute()
            {
                // Builds a fresh snapshot on each call. Account is the session username once
                // logged in, otherwise the trimmed text typed in the user box. Connected is asked
                // of the owner rather than taken from local flags.
                return new AssistantRoute { RouteLine = routeLine, Provider = profile.Provider, Note = profile.Note, Account = accountLoggedIn ? sessionUsername : user.Text.Trim(), Connected = owner.IsAssistantRouteConnected(routeLine), Page = page, Tabs = gameTabs, TargetBaseUrl = loginBaseUrl };
            }

            internal UpstreamSubmissionResult Submit138Order(RoomOrder roomOrder)
            {
                // Base URL and cookies are copied to locals first, so the login check and the
                // submit call see the same pair even if the fields change in between.
                string baseUrl = loginBaseUrl; CookieContainer cookies = loginCookies;
                if (!accountLoggedIn || string.IsNullOrWhiteSpace(baseUrl) || cookies == null) throw new InvalidOperationException(profile.Note + " 尚未登录；请先登录SGWIN信用账户");
                // The route comes from the owner's factory registered under this routeLine.
                // PageDisposed removes that entry, so this lookup fails once the page is closed.
                AssistantRoute route = owner.assistantRoutes[routeLine]();
                return upstream138Submitter.Submit(roomOrder, route, baseUrl, cookies, lotteryCatalog);
            }

            internal IDictionary<string, UpstreamSubmissionResult> Submit138Orders(IList<RoomOrder> roomOrders)
            {
                string baseUrl = loginBaseUrl; CookieContainer cookies = loginCookies;
                if (!accountLoggedIn || string.IsNullOrWhiteSpace(baseUrl) || cookies == null) throw new InvalidOperationException(profile.Note + " 尚未登录；请先登录SGWIN信用账户");
                AssistantRoute route = owner.assistantRoutes[routeLine]();
                return upstream138Submitter.SubmitBatch(roomOrders, route, baseUrl, cookies, lotteryCatalog);
            }

            internal UpstreamSubmissionResult Submit166Order(RoomOrder roomOrder)
            {
                // Unlike the 138 variants, this reads the fields directly at check time and again
                // at the call.
                if (!accountLoggedIn || string.IsNullOrWhiteSpace(loginBaseUrl) || loginCookies == null) throw new InvalidOperationException("166账户尚未登录");
                return upstream166Submitter.Submit(roomOrder, owner.assistantRoutes[routeLine](), loginBaseUrl, loginCookies, lotteryCatalog);
            }

            internal IDictionary<string, UpstreamSubmissionResult> Submit166Orders(IList<RoomOrder> roomOrders)
            {
                if (!accountLoggedIn || string.IsNullOrWhiteSpace(loginBaseUrl) || loginCookies == null) throw new InvalidOperationException("166账户尚未登录");
                return upstream166Submitter.SubmitBatch(roomOrders, owner.assistantRoutes[routeLine](), loginBaseUrl, loginCookies, lotteryCatalog);
            }

            internal IList<UpstreamSettlementUpdate> Poll138Settlements()
            {
                // Makes no login check; the submitter receives whatever base URL and cookies the
                // scope holds at the moment of the call.
                return upstream138Submitter.PollSettlements(loginBaseUrl, loginCookies);
            }

            internal string SelectedServer() {
                // Returns the first selected row's URL, falling back to the first row when nothing
                // is selected, and to an empty string for an empty grid.
                return serverGrid.SelectedRows.Count > 0 ? Convert.ToString(serverGrid.SelectedRows[0].Cells[0].Value) : serverGrid.Rows.Count > 0 ? Convert.ToString(serverGrid.Rows[0].Cells[0].Value) : "";
            }
            internal bool CommitServerAddress(int index) {
                // Precedence makes this index < 0 || (index >= Count | refreshingServerEditor), so
                // edits fired while the editor is being refreshed are ignored.
                if (index < 0 || index >= serverAddressEditors.Count | refreshingServerEditor) return false;
                // The URL the current login uses cannot be changed. Placeholder indices past the
                // grid skip this check.
                if (accountLoggedIn && index < serverGrid.Rows.Count && AssistantOrderPresentation.SameServer(Convert.ToString(serverGrid.Rows[index].Cells[0].Value), loginBaseUrl)) { accountStatus.Text = "当前正在使用的网址不能修改，请先切换到其他网址"; accountStatus.ForeColor = UiWarning; return false; }
                // Returns false while a login, captcha load or route switch is running, leaving
                // the editor text unsaved.
                if (loginInProgress | captchaLoading | manualRouteSwitchInProgress | switchingRoute) { accountStatus.Text = "线路正在处理，暂未保存网址，请稍后重试"; accountStatus.ForeColor = UiWarning; return false; }
                string text = serverAddressEditors[index].Text.Trim(); string oldUrl = index < serverGrid.Rows.Count ? Convert.ToString(serverGrid.Rows[index].Cells[0].Value) : "";
                if (string.IsNullOrWhiteSpace(text))
                {
                    // Clearing an existing row's text deletes that row, and the method reports
                    // true whatever clearServerAddress decided.
                    if (index < serverGrid.Rows.Count) { clearServerAddress(index); return true; }
                    // Clearing a placeholder only resets its markers and label.
                    serverAddressDirty[index] = false; serverAddressInvalid[index] = false; serverAddressError[index] = "";
                    serverStateLabels[index].Text = "空"; serverStateLabels[index].ForeColor = Color.Gray;
                    return false; // an empty placeholder must never be treated as a roster edit.
                }
                List<string> candidates;
                // A parse failure marks the editor dirty and invalid and puts the exception
                // message in its tooltip. The grid is left untouched.
                try { candidates = MainForm.ParsePastedServerUrls(text); }
                catch (Exception ex) {
                    serverAddressDirty[index] = true; serverAddressInvalid[index] = true; serverAddressError[index] = "地址无效";
                    serverStateLabels[index].Text = "地址无效"; serverStateLabels[index].ForeColor = UiDanger;
                    serverAddressTips.SetToolTip(serverAddressEditors[index], ex.Message + "\n请检查后按回车保存。");
                    accountStatus.Text = "服务器地址格式无效，请修正后再登录或测速"; accountStatus.ForeColor = UiWarning;
                    return false;
                }
                // Any result other than exactly one URL is handed to the owner as a bulk paste:
                // ImportServerUrls(…, false) while logged in, otherwise ReplaceServerUrls(…,
                // true). switchingRoute stays raised for the duration.
                if (candidates.Count != 1) {
                    try { switchingRoute = true; if (accountLoggedIn) owner.ImportServerUrls(routeLine, serverGrid, text, false); else owner.ReplaceServerUrls(routeLine, serverGrid, text, true); }
                    catch (Exception ex) {
                        serverAddressDirty[index] = true; serverAddressInvalid[index] = true; serverAddressError[index] = "批量粘贴失败";
                        serverStateLabels[index].Text = "批量粘贴失败"; serverStateLabels[index].ForeColor = UiDanger;
                        serverAddressTips.SetToolTip(serverAddressEditors[index], ex.Message);
                        accountStatus.Text = ex.Message; accountStatus.ForeColor = UiWarning;
                        return false;
                    }
                    finally { switchingRoute = false; }
                    // The bulk call can reorder the grid, so all per-editor markers are reset and
                    // the refresh is forced. The flag is lowered in finally even if the refresh
                    // throws.
                    resetServerAddressEditorMarkers();
                    forceRefreshServerEditor = true;
                    try { refreshServerEditor(); }
                    finally { forceRefreshServerEditor = false; }
                    accountStatus.Text = "已将粘贴的网址填入服务器列表"; accountStatus.ForeColor = UiText;
                    return true;
                }
                string newUrl = candidates[0];
                int duplicateIndex = -1;
                // Looks for another row that already holds the new URL. Case is ignored, and the
                // edited row itself is skipped.
                for (int rowIndex = 0; rowIndex < serverGrid.Rows.Count; rowIndex++) if (rowIndex != index && string.Equals(Convert.ToString(serverGrid.Rows[rowIndex].Cells[0].Value), newUrl, StringComparison.OrdinalIgnoreCase)) { duplicateIndex = rowIndex; break; }
                // Re-entering the row's current URL counts as no change: markers are cleared and
                // false is returned without saving.
                if (string.Equals(oldUrl, newUrl, StringComparison.OrdinalIgnoreCase)) { serverAddressDirty[index] = false; serverAddressInvalid[index] = false; serverAddressError[index] = ""; refreshServerEditor(); return false; }
                // New rows are capped at 50. Editing an existing row is still allowed when the
                // grid is full.
                if (index >= serverGrid.Rows.Count && serverGrid.Rows.Count >= 50) { serverAddressDirty[index] = true; serverAddressInvalid[index] = true; serverAddressError[index] = "已满50条"; serverStateLabels[index].Text = "已满50条"; serverStateLabels[index].ForeColor = UiDanger; return false; }
                switchingRoute = true;
                try
                {
                    if (duplicateIndex >= 0)
                    {
                        if (index < serverGrid.Rows.Count) serverGrid.Rows.RemoveAt(index);
                        // Removing the edited row shifts later rows up by one. Example: rows
                        // a,b,c,d, and row 1 is edited to d's URL (duplicate 3). Row 1 is removed,
                        // leaving a,c,d, and the target becomes 2, which is d.
                        int target = duplicateIndex > index && index < serverGrid.Rows.Count ? duplicateIndex - 1 : duplicateIndex;
                        // The target is clamped into the grid and the existing duplicate row is
                        // selected, so the edit merges into it rather than adding a second copy.
                        target = Math.Max(0, Math.Min(target, serverGrid.Rows.Count - 1)); serverGrid.ClearSelection(); serverGrid.Rows[target].Selected = true; serverGrid.CurrentCell = serverGrid.Rows[target].Cells[0];
                    }
                    else
                    {
                        DataGridViewRow row;
                        // An existing row gets the new URL and its status cells reset. A
                        // placeholder index appends a new row instead.
                        if (index < serverGrid.Rows.Count) { row = serverGrid.Rows[index]; row.Cells[0].Value = newUrl; row.Cells[1].Value = "未测试"; row.Cells[2].Value = "手动修改"; }
                        else { int added = serverGrid.Rows.Add(newUrl, "未测试", "手动输入"); row = serverGrid.Rows[added]; }
                        serverGrid.ClearSelection(); row.Selected = true; serverGrid.CurrentCell = row.Cells[0];
                    }
                }
                finally { switchingRoute = false; }
                // The whole grid, in display order, is persisted after every successful single-URL
                // edit.
                owner.SaveServerCache(routeLine, serverGrid.Rows.Cast<DataGridViewRow>().Select(row => Convert.ToString(row.Cells[0].Value)));
                // A merge removes a row and shifts editor indices, so all markers are reset. A
                // plain edit only clears this editor's markers.
                if (duplicateIndex >= 0) resetServerAddressEditorMarkers(); else { serverAddressDirty[index] = false; serverAddressInvalid[index] = false; serverAddressError[index] = ""; }
                refreshServerEditor();
                return true;
            }
            internal void ClearServerAddress(int index)
            {
                // Only real rows can be deleted; placeholder indices return silently.
                if (index < 0 || index >= serverAddressEditors.Count || index >= serverGrid.Rows.Count) return;
                // Deletion is blocked under more conditions than editing, including speed tests
                // and monitoring.
                if (loginInProgress | captchaLoading | speedTesting | monitoring | switchingRoute | manualRouteSwitchInProgress) { accountStatus.Text = "线路正在处理，请稍后删除网址"; accountStatus.ForeColor = UiWarning; return; }
                string removedUrl = Convert.ToString(serverGrid.Rows[index].Cells[0].Value);
                if (accountLoggedIn && AssistantOrderPresentation.SameServer(removedUrl, loginBaseUrl)) { accountStatus.Text = "当前正在使用的网址不能删除，请先切换到其他网址"; accountStatus.ForeColor = UiWarning; return; }
                switchingRoute = true;
                try {
                    serverGrid.Rows.RemoveAt(index);
                    // Selection moves to the row that took the removed row's place, or to the new
                    // last row. Example: deleting index 2 of 3 rows leaves 2 rows, and row 1 is
                    // selected.
                    if (serverGrid.Rows.Count > 0) { int next = Math.Min(index, serverGrid.Rows.Count - 1); serverGrid.ClearSelection(); serverGrid.Rows[next].Selected = true; serverGrid.CurrentCell = serverGrid.Rows[next].Cells[0]; }
                } finally { switchingRoute = false; }
                owner.SaveServerCache(routeLine, serverGrid.Rows.Cast<DataGridViewRow>().Select(row => Convert.ToString(row.Cells[0].Value)));
                resetServerAddressEditorMarkers(); forceRefreshServerEditor = true; try { refreshServerEditor(); } finally { forceRefreshServerEditor = false; }
            }
            /// <summary>
            /// A captcha is loaded only for user-driven selection on a visible page before login;
            /// programmatic grid changes raise switchingRoute to skip this.
            /// </summary>
            internal async void ServerSelectionChanged(object sender, EventArgs e) { if (!switchingRoute && page.Visible && serverGrid.SelectedRows.Count > 0 && !accountLoggedIn) await loadLoginCaptcha(true); }
            internal async void PasteAddressesClick(object sender, EventArgs e) { await pasteServerAddresses(); }
            internal void DeleteAddressClick(object sender, EventArgs e)
            {
                // If a grid named referenceServerTable is among the servers panel controls, its
                // current cell decides the row; otherwise the first selected row of serverGrid
                // does.
                DataGridView visible = servers.Controls.OfType<DataGridView>().FirstOrDefault(grid => grid.Name == "referenceServerTable");
                int index = visible != null ? visible.CurrentCell == null ? -1 : visible.CurrentCell.RowIndex : serverGrid.SelectedRows.Count == 0 ? -1 : serverGrid.SelectedRows[0].Index;
                if (index < 0 || index >= serverGrid.Rows.Count) { accountStatus.Text = "请先选中一条需要删除的网址"; accountStatus.ForeColor = UiWarning; return; }
                // clearServerAddress can refuse, so the success message is shown only when the row
                // count actually dropped.
                int count = serverGrid.Rows.Count; clearServerAddress(index); if (serverGrid.Rows.Count < count) { accountStatus.Text = "已删除所选网址并保存"; accountStatus.ForeColor = UiText; }
            }
            /// <summary>
            /// Ctrl+V and Shift+Insert are both taken over for bulk pasting. The key is suppressed
            /// so the grid does not handle it itself.
            /// </summary>
            internal async void ServerGridPasteKeyDown(object sender, KeyEventArgs e) { if (e.Control && e.KeyCode == Keys.V || e.Shift && e.KeyCode == Keys.Insert) { e.Handled = true; e.SuppressKeyPress = true; await pasteServerAddresses(); } }
            internal void ServerGridMouseDown(object sender, MouseEventArgs e) { if (serverGrid.Enabled) serverGrid.Focus(); }
            internal async void wk(object sender, EventArgs e) { await pasteServerAddresses(); }

            internal void DisposeServerMenu(object sender, EventArgs e) { serverMenu.Dispose(); serverAddressTips.Dispose(); }
            internal void CountSessionLoss()
            {
                // The policy records the loss with a UTC timestamp and decides whether
                // reconnecting is suspended.
                reconnectPolicy.SessionLost(DateTime.UtcNow);
                if (reconnectPolicy.Suspended)
                {
                    // On suspension, pending and enabled auto-reconnect are turned off and
                    // scheduledLoginDay is set to today.
                    autoReconnectPending = false; reconnectEnabled = false; scheduledLoginDay = DateTime.Today;
                    accountStatus.Text = "会话反复失效 · 已暂停自动登录，请检查账户是否在其他设备登录";
                    recordDiagnostic("reconnect-suspended", "reason=repeated-session-loss");
                    return;
                }
                accountStatus.Text = "会话已失效 · 等待冷却后重连";
            }
            internal void Capture138Protocol()
            {
                try
                {
                    // Captures are written under protocol-captures inside the owner's data
                    // directory.
                    UpstreamProtocolCaptureResult capture = UpstreamProtocolInspector.Capture138(loginBaseUrl, loginCookies, Path.Combine(owner.DataDirectory, "protocol-captures"));
                    // Logging is posted to the page's thread with BeginInvoke and skipped once the
                    // page is disposed; the failure path does the same.
                    if (!page.IsDisposed) page.BeginInvoke(new MethodInvoker(delegate { owner.Log("138线上玩法协议已采集：" + capture.Folder); }));
                }
                catch (Exception captureError)
                {
                    if (!page.IsDisposed) page.BeginInvoke(new MethodInvoker(delegate { owner.Log("138线上玩法协议采集失败：" + captureError.Message); }));
                }
            }
            internal void LoginButtonTextChanged(object sender, EventArgs e) { loginButton.ForeColor = loginButton.Text == "登出" ? UiDanger : UiText; }
            /// <summary>
            /// Besides persisting the profile, the in-memory session credentials are replaced with
            /// the typed values. The auto-login time is stored as HH:mm using the invariant
            /// culture.
            /// </summary>
            internal void SaveSettingsClick(object sender, EventArgs e) { owner.SaveMemberProfile(routeLine, user.Text.Trim(), selectedServer(), password.Text, autoLogin.Checked, autoLoginTime.Value.ToString("HH:mm", CultureInfo.InvariantCulture)); sessionUsername = user.Text.Trim(); sessionPassword = password.Text; owner.Log(profile.Note + " 登录设置已保存（密码使用当前 Windows 用户加密）"); MessageBox.Show("设置、账号和加密后的密码已保存到当前 Windows 用户配置。", profile.Note, MessageBoxButtons.OK, MessageBoxIcon.Information); }
            internal void BrowseClick(object sender, EventArgs e) { if (!accountLoggedIn || string.IsNullOrWhiteSpace(loginBaseUrl) || loginInProgress) { MessageBox.Show(owner, "请先在助手登录当前盘口，再点击网页浏览；无需在网页再次登录。", "网页浏览", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                // Only one browser window is kept per scope. An open one is restored from
                // minimized and brought forward instead of creating another.
                if (sharedSessionBrowser != null && !sharedSessionBrowser.IsDisposed) { if (sharedSessionBrowser.WindowState == FormWindowState.Minimized) sharedSessionBrowser.WindowState = FormWindowState.Normal; sharedSessionBrowser.Show(); sharedSessionBrowser.Activate(); return; }
                try {
                    var sessionCookies = loginCookies; var sessionAddress = loginBaseUrl; var browserAccount = sessionUsername;
                    // The closure captures the session as it is at opening. It turns false once
                    // the page is disposed, the account logs out, the cookie container instance is
                    // replaced, or the URL or username changes. PageDisposed swaps in a new
                    // container, so the check fails after close.
                    Func<bool> isCurrentSession = () => !page.IsDisposed && accountLoggedIn && ReferenceEquals(loginCookies, sessionCookies) && String.Equals(loginBaseUrl, sessionAddress, StringComparison.OrdinalIgnoreCase) && String.Equals(sessionUsername, browserAccount, StringComparison.Ordinal);
                    string assemblyPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PanAssistant.Navigation.dll");
                    // The browser type is loaded by reflection from a DLL next to the executable.
                    // GetType with true throws if the type is missing.
                    Type browserType = Assembly.LoadFrom(assemblyPath).GetType("PanAssistantNavigation.SessionBrowser", true);
                    sharedSessionBrowser = (Form)browserType.GetMethod("Open").Invoke(null, new object[] { owner, routeLine, sessionAddress, browserAccount, IsSgwinPlatform(platform), sessionCookies, isCurrentSession });
                    owner.Log(profile.Note + " 网页浏览已复用助手当前登录，没有发起第二次登录");
                } catch (Exception ex) { Exception browserError = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex; MessageBox.Show(owner, "无法打开盘口浏览：" + browserError.Message, "网页浏览", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
            /// <summary>
            /// Skips the tick while any submission, monitoring, refresh, watchdog or login is
            /// running. Otherwise it snapshots the base URL, cookies, route and a case-insensitive
            /// copy of the catalog, so the background task works on fixed values.
            /// </summary>
            internal async void OddsPreparationTick(object sender, EventArgs e) { if (upstream166Submitter == null || owner.upstreamSubmissionInProgress || monitoring || accountRefreshInProgress || authWatchdogInProgress || loginInProgress || !accountLoggedIn || page.IsDisposed) return; string preparedBase = loginBaseUrl; CookieContainer preparedCookies = loginCookies; AssistantRoute preparedRoute = owner.assistantRoutes[routeLine](); Dictionary<string, string> preparedCatalog = new Dictionary<string, string>(lotteryCatalog, StringComparer.OrdinalIgnoreCase); await Task.Run(() => upstream166Submitter.RefreshPreparedOdds(preparedRoute, preparedBase, preparedCookies, preparedCatalog)); }
            internal async void AccountRefreshTick(object sender, EventArgs e) { await refreshAccountStatus(false); }
            /// <summary>
            /// The button is disabled while refreshing and restored in finally, unless it has
            /// already been disposed.
            /// </summary>
            internal async void ManualRefreshClick(object sender, EventArgs e) { if (!accountLoggedIn) { accountStatus.Text = "请先登录，再刷新账户信息"; return; } if (owner.upstreamSubmissionInProgress || monitoring || accountRefreshInProgress || authWatchdogInProgress || loginInProgress || manualRouteSwitchInProgress) { accountStatus.Text = "当前线路正在处理，请稍后刷新"; return; } manualRefreshButton.Enabled = false; manualRefreshButton.Text = "刷新中…"; try { await refreshAccountStatus(true); } finally { if (!manualRefreshButton.IsDisposed) { manualRefreshButton.Text = "手动刷新"; manualRefreshButton.Enabled = true; } } }
            internal void HistoryClick(object sender, EventArgs e) { owner.ShowAssistantHistory(routeLine); }
            internal void PageDisposed(object sender, EventArgs e) {
                // A route outage still open when the page closes is logged with its duration in
                // milliseconds from its start to now; the auth outage below is handled the same
                // way.
                if (routeFailureStartedAt.HasValue) recordOutage("route-outage-still-open", "host=" + (routeFailureHost ?? String.Empty) + "; durationMs=" + ((long)(DateTime.Now - routeFailureStartedAt.Value).TotalMilliseconds).ToString() + "; confirmed=" + routeOutageConfirmed.ToString() + "; reason=" + (routeFailureReason ?? String.Empty) + "; endedBy=page-close");
                if (authFailureStartedAt.HasValue) recordOutage("auth-outage-still-open", "durationMs=" + ((long)(DateTime.Now - authFailureStartedAt.Value).TotalMilliseconds).ToString() + "; confirmed=" + authOutageConfirmed.ToString() + "; reason=" + (authFailureReason ?? String.Empty) + "; endedBy=page-close");
                // Removing every registry entry for this routeLine stops the owner from routing
                // submissions, refreshes and polls to a disposed scope. A presence report is then
                // requested so the change is published.
                owner.assistantRoutes.Remove(routeLine); owner.assistantRouteSubmitters.Remove(routeLine); owner.assistantRouteBatchSubmitters.Remove(routeLine); owner.assistantRouteAccountRefreshers.Remove(routeLine); owner.assistantRouteSettlementPollers.Remove(routeLine); owner.assistantRouteGameTabs.Remove(routeLine); owner.assistantRouteDetectedGames.Remove(routeLine); owner.assistantRouteOrderStatus.Remove(routeLine); owner.assistantRouteConnectionStates.Remove(routeLine); owner.RequestAssistantPresenceReport();
                owner.assistantRouteScopes.Remove(routeLine); owner.assistantRouteBetListings.Remove(routeLine);
                // All four timers are stopped before disposal, so no tick runs against the
                // torn-down scope.
                monitorTimer.Stop(); monitorTimer.Dispose(); accountRefreshTimer.Stop(); accountRefreshTimer.Dispose(); oddsPreparationTimer.Stop(); oddsPreparationTimer.Dispose(); authWatchdogTimer.Stop(); authWatchdogTimer.Dispose(); if (sharedSessionBrowser != null && !sharedSessionBrowser.IsDisposed) sharedSessionBrowser.Close(); accountLease.Dispose();
                // Credentials are cleared and the cookie container replaced, which also makes any
                // open browser's isCurrentSession check return false.
                sessionUsername = ""; sessionPassword = ""; password.Clear(); loginCookies = new CookieContainer();
            }
            internal void PasteShortcut(object sender, EventArgs e) { pasteAddressButton.PerformClick(); }
            /// <summary>
            /// A row is read-only only while logged in and only when it is the server in use.
            /// Placeholder indices beyond the grid are always editable.
            /// </summary>
            internal bool IsServerRowEditable(int index) { return !accountLoggedIn || index >= serverGrid.Rows.Count || !AssistantOrderPresentation.SameServer(Convert.ToString(serverGrid.Rows[index].Cells[0].Value), loginBaseUrl); }
        }
    }
}
