/*
 * Runs one health check of a member page's current server line and fails over to another grid row
 * when that line stays down. Busy flags and the monitoring flag gate each call, and a scheduled
 * daily auto-login can run in place of the probe. The current row is probed off the UI thread and
 * the grid and status labels are updated. Outage state is kept in fields across calls, and a
 * switch starts on the second failure in a row. The switch probes every other row, tries to carry
 * the login session to a reachable candidate, then either keeps the session on the new line or
 * drops it and logs in again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PanAssistantDesktop
{
    public sealed partial class MainForm : Form
    {
        private sealed partial class MemberPageScope
        {
            /// <summary>
            /// async void, so callers cannot await it; overlap with a run that is still in progress
            /// is prevented only by the monitoring flag.
            /// </summary>
            internal async void MonitorRoute()
            {
                // Skips the tick while any other network or login work runs, while a probe is
                // already in flight, or while the page is closed. An empty grid also skips, since
                // row 0 is read below.
                if (monitoring || owner.upstreamSubmissionInProgress || accountRefreshInProgress || authWatchdogInProgress || loginInProgress || speedTesting || captchaLoading || serverGrid.Rows.Count == 0 || page.IsDisposed)
                {
                    return;
                }
                // Automatic login is considered only when logged out, with auto-login or reconnect
                // enabled and both user name and password filled in.
                if (!accountLoggedIn && (autoLogin.Checked || reconnectEnabled) && !string.IsNullOrWhiteSpace(user.Text) && !string.IsNullOrWhiteSpace(password.Text))
                {
                    // Fires once per day: with the time set to 09:00, a tick at 09:05 sets pending
                    // and stamps today into scheduledLoginDay, so later ticks that day do not set
                    // it again.
                    if (!autoReconnectPending && DateTime.Now.TimeOfDay >= autoLoginTime.Value.TimeOfDay && scheduledLoginDay.Date != DateTime.Today)
                    {
                        autoReconnectPending = true;
                        scheduledLoginDay = DateTime.Today;
                    }
                    // While a login is pending, the tick logs in instead of probing.
                    if (autoReconnectPending)
                    {
                        await performLogin(true);
                        return;
                    }
                }
                // Set before the first await, so a tick arriving during the awaits below returns
                // at the guard; the outer finally clears it on every exit.
                monitoring = true;
                try
                {
                    RouteProbe probe = new RouteProbe();
                    probe.Scope = this;
                    // The row of the live session is the current line; logged out, the selected
                    // row, or row 0 when none is selected.
                    int currentIndex = serverGrid.SelectedRows.Count > 0 ? serverGrid.SelectedRows[0].Index : 0;
                    // When logged in, the row whose address matches the session's base URL is
                    // used, and the last matching row wins.
                    if (accountLoggedIn) foreach (DataGridViewRow row in serverGrid.Rows) if (AssistantOrderPresentation.SameServer(Convert.ToString(row.Cells[0].Value), loginBaseUrl)) currentIndex = row.Index;
                    probe.currentServer = Convert.ToString(serverGrid.Rows[currentIndex].Cells[0].Value);
                    probe.probeError = "";
                    // The probe runs on a worker thread. A negative result means failure, with the
                    // reason left in probeError.
                    int latency = await Task.Run<int>(probe.ProbeCurrentServer);
                    // The page may close during the await, and writing to its grid afterwards
                    // would fail.
                    if (page.IsDisposed)
                    {
                        return;
                    }
                    // Column 0 holds the address, column 1 latency or failure text with the reason
                    // as tooltip, and column 2 the status.
                    serverGrid.Rows[currentIndex].Cells[1].Value = latency < 0 ? ProbeFailureText(probe.probeError) : latency + "ms";
                    serverGrid.Rows[currentIndex].Cells[1].ToolTipText = probe.probeError;
                    serverGrid.Rows[currentIndex].Cells[2].Value = latency < 0 ? "离线" : "在线";
                    if (latency >= 0)
                    {
                        // A success closes any open failure window. The event name tells a
                        // confirmed outage from a single failed probe, and switchMs is added only
                        // when a switch had begun.
                        if (routeFailureStartedAt.HasValue)
                        {
                            string eventName = routeOutageConfirmed ? "route-outage-recovered" : "probe-flap-recovered";
                            recordOutage(eventName, "host=" + SafeEndpoint(probe.currentServer)
                                + "; durationMs=" + (long)(DateTime.Now - routeFailureStartedAt.Value).TotalMilliseconds
                                + "; confirmed=" + routeOutageConfirmed
                                + "; failedHost=" + routeFailureHost
                                + "; reason=" + routeFailureReason
                                + (failoverStartedAt.HasValue ? "; switchMs=" + (long)(DateTime.Now - failoverStartedAt.Value).TotalMilliseconds : ""));
                            routeFailureStartedAt = null;
                            failoverStartedAt = null;
                            routeFailureReason = "";
                            routeFailureHost = "";
                            routeOutageConfirmed = false;
                        }
                        // Logs "online" only on a change from unknown or failed, or when a success
                        // still reported error text; the failure count is logged before it is
                        // reset.
                        if (!lastProbeConnected.HasValue || !lastProbeConnected.Value || !string.IsNullOrWhiteSpace(probe.probeError))
                        {
                            recordDiagnostic("health-online", "host=" + SafeEndpoint(probe.currentServer) + "; latencyMs=" + latency + "; response=" + (string.IsNullOrWhiteSpace(probe.probeError) ? "success" : probe.probeError) + "; recoveredAfterFailures=" + consecutiveProbeFailures);
                        }
                        consecutiveProbeFailures = 0;
                        lastProbeConnected = true;
                        owner.SetAssistantRouteConnectionState(routeLine, accountLoggedIn);
                        onlineSignal.Text = "● 在线";
                        onlineSignal.ForeColor = UiSuccess;
                        // Replaces only the status text set by the all-offline branch below.
                        if (accountLoggedIn && accountStatus.Text.StartsWith("线路暂不可达", StringComparison.Ordinal))
                        {
                            accountStatus.Text = "已登录 · 线路恢复";
                            accountStatus.ForeColor = UiSuccess;
                        }
                        // A logged-out page with reconnect enabled logs in on the next tick
                        // through the branch near the top.
                        if (!accountLoggedIn && reconnectEnabled)
                        {
                            autoReconnectPending = true;
                        }
                        return;
                    }

                    // Failure path: each failed probe raises the count until a success resets it.
                    consecutiveProbeFailures++;
                    lastProbeConnected = false;
                    // Only the first failure of a window records its start time, reason and host;
                    // later failures keep them, so durations run from the first failure.
                    if (!routeFailureStartedAt.HasValue)
                    {
                        routeFailureStartedAt = DateTime.Now;
                        routeFailureReason = probe.probeError;
                        routeFailureHost = SafeEndpoint(probe.currentServer);
                        recordOutage("route-probe-failed", "host=" + routeFailureHost + "; reason=" + routeFailureReason + "; confirmed=false");
                    }
                    // Throttles the diagnostic to failures 1, 5, 10, 15 and so on.
                    if (consecutiveProbeFailures == 1 || consecutiveProbeFailures % 5 == 0)
                    {
                        recordDiagnostic("health-failed", "host=" + SafeEndpoint(probe.currentServer) + "; timeoutMs=3000; consecutive=" + consecutiveProbeFailures + "; reason=" + probe.probeError);
                    }
                    // A single failure only marks the line as rechecking, so one lost probe never
                    // triggers a switch; failover starts at two in a row.
                    if (consecutiveProbeFailures < 2)
                    {
                        serverGrid.Rows[currentIndex].Cells[2].Value = "复核中";
                        onlineSignal.Text = "● 复核中";
                        onlineSignal.ForeColor = UiWarning;
                        return;
                    }
                    // Confirmation happens once per window: the sound, the outage events and
                    // failoverStartedAt, which later gives switchMs, are not repeated on later
                    // failures.
                    if (!routeOutageConfirmed)
                    {
                        routeOutageConfirmed = true;
                        failoverStartedAt = DateTime.Now;
                        owner.PlayAssistantSound("掉线提示音.wav", owner.soundOffline);
                        recordOutage("route-outage-start", "host=" + routeFailureHost + "; firstFailureAt=" + routeFailureStartedAt.Value.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "; confirmedAfterFailures=" + consecutiveProbeFailures + "; reason=" + routeFailureReason);
                        recordOutage("route-switch-start", "from=" + routeFailureHost + "; reason=" + routeFailureReason);
                    }
                    onlineSignal.Text = "● 切换中";
                    owner.SetAssistantRouteConnectionState(routeLine, false);
                    onlineSignal.ForeColor = UiWarning;
                    // Candidates are every other row with a non-blank address, and candidateRows
                    // keeps their grid indexes in the same order; with rows 0 to 3 and row 1
                    // current, positions 0, 1, 2 map to rows 0, 2, 3.
                    probe.candidates = new List<string>();
                    List<int> candidateRows = new List<int>();
                    foreach (DataGridViewRow item in serverGrid.Rows)
                    {
                        if (item.Index != currentIndex)
                        {
                            string text = Convert.ToString(item.Cells[0].Value);
                            if (!string.IsNullOrWhiteSpace(text))
                            {
                                probe.candidates.Add(text);
                                candidateRows.Add(item.Index);
                            }
                        }
                    }
                    // ProbeCandidateServers fills candidateErrors. The loop below indexes it in
                    // parallel with latencies and candidates.
                    probe.candidateErrors = null;
                    // The returned latencies line up by position with candidates and
                    // candidateRows.
                    probe.latencies = await Task.Run<int[]>(probe.ProbeCandidateServers);
                    List<string> summary = new List<string>();
                    int best = -1;
                    int bestLatency = int.MaxValue;
                    // Picks the lowest non-negative latency, with ties going to the earlier row
                    // because of the strict comparison; latencies [-1, 120, 80] give best 2 and
                    // bestLatency 80.
                    for (int i = 0; i < probe.latencies.Length; i++)
                    {
                        int rowIndex = candidateRows[i];
                        serverGrid.Rows[rowIndex].Cells[1].Value = probe.latencies[i] < 0 ? ProbeFailureText(probe.candidateErrors[i]) : probe.latencies[i] + "ms";
                        serverGrid.Rows[rowIndex].Cells[1].ToolTipText = probe.candidateErrors[i];
                        serverGrid.Rows[rowIndex].Cells[2].Value = probe.latencies[i] < 0 ? "离线" : "可用";
                        summary.Add(SafeEndpoint(probe.candidates[i]) + "=" + (probe.latencies[i] < 0 ? "fail" : probe.latencies[i].ToString(CultureInfo.InvariantCulture) + "ms"));
                        if (probe.latencies[i] >= 0 && probe.latencies[i] < bestLatency)
                        {
                            bestLatency = probe.latencies[i];
                            best = i;
                        }
                    }
                    // No candidate answered. The diagnostic is written every time, but the outage
                    // event at most once a minute via lastNoRouteEventAt. A logged-in page keeps
                    // its session and clears the pending reconnect.
                    if (best < 0)
                    {
                        recordDiagnostic("failover-no-server", string.Join(",", summary.ToArray()));
                        if (lastNoRouteEventAt == DateTime.MinValue || (DateTime.Now - lastNoRouteEventAt).TotalMinutes >= 1.0)
                        {
                            recordOutage("failover-no-server", "from=" + routeFailureHost + "; outageMs=" + (long)(DateTime.Now - routeFailureStartedAt.Value).TotalMilliseconds + "; reason=" + routeFailureReason + "; candidates=" + string.Join(",", summary.ToArray()));
                            lastNoRouteEventAt = DateTime.Now;
                        }
                        onlineSignal.Text = "● 全部离线";
                        onlineSignal.ForeColor = UiDanger;
                        owner.connectionLabel.Text = platform + " 全部线路离线";
                        if (accountLoggedIn)
                        {
                            autoReconnectPending = false;
                            accountStatus.Text = "线路暂不可达 · 保留登录会话";
                            accountStatus.ForeColor = UiWarning;
                        }
                        owner.SetAssistantRouteConnectionState(routeLine, false);
                        return;
                    }
                    int targetRow = candidateRows[best];
                    string target = probe.candidates[best];
                    recordDiagnostic("failover-selected", "from=" + SafeEndpoint(probe.currentServer) + "; to=" + SafeEndpoint(target) + "; latencyMs=" + bestLatency);
                    SessionReuseResult reuse = null;
                    // Snapshots the current session; after each await the live fields are compared
                    // by reference to these, and the switch is abandoned if a login, logout or
                    // other switch changed them meanwhile.
                    probe.switchFromBase = loginBaseUrl;
                    probe.switchFromCookies = loginCookies;
                    probe.switchAccount = sessionUsername;
                    if (accountLoggedIn && !string.IsNullOrWhiteSpace(sessionUsername))
                    {
                        // Tries reachable candidates fastest first, and the first one that accepts
                        // the existing session replaces the chosen target. If none does, the
                        // lowest-latency choice stays.
                        foreach (int position in Enumerable.Range(0, probe.latencies.Length).Where(probe.IsReachableCandidate).OrderBy(probe.CandidateLatency))
                        {
                            SessionReuseAttempt attempt = new SessionReuseAttempt();
                            attempt.Probe = probe;
                            attempt.position = position;
                            reuse = await Task.Run<SessionReuseResult>(attempt.TryReuseSession);
                            if (page.IsDisposed || !accountLoggedIn || loginBaseUrl != attempt.Probe.switchFromBase || loginCookies != attempt.Probe.switchFromCookies)
                            {
                                return;
                            }
                            if (reuse.Success)
                            {
                                best = attempt.position;
                                targetRow = candidateRows[attempt.position];
                                target = attempt.Probe.candidates[attempt.position];
                                bestLatency = attempt.Probe.latencies[attempt.position];
                                break;
                            }
                        }
                        // Waits up to 10 seconds in 100 ms steps for an upstream submission to
                        // finish. If it is still running, the tick gives up and the open failure
                        // window lets a later tick retry.
                        DateTime waitUntil = DateTime.UtcNow.AddSeconds(10.0);
                        while (owner.upstreamSubmissionInProgress && DateTime.UtcNow < waitUntil && !page.IsDisposed)
                        {
                            await Task.Delay(100);
                        }
                        if (page.IsDisposed || owner.upstreamSubmissionInProgress || !accountLoggedIn || loginBaseUrl != probe.switchFromBase || loginCookies != probe.switchFromCookies)
                        {
                            return;
                        }
                    }
                    if (accountLoggedIn)
                    {
                        recordDiagnostic("session-reuse", "host=" + SafeEndpoint(target) + "; success=" + (reuse != null && reuse.Success));
                    }
                    // On this platform a logged-in page whose session could not be carried over
                    // stays on its line with the session kept, and the outage window stays open
                    // for later ticks.
                    if (Is166Platform(platform) && accountLoggedIn && (reuse == null || !reuse.Success))
                    {
                        accountStatus.Text = "线路暂不可达 · 保留登录会话";
                        accountStatus.ForeColor = UiWarning;
                        onlineSignal.Text = "● 网络复核中";
                        // Throttles this diagnostic to failure counts 2, 5, 10, 15 and so on.
                        if (consecutiveProbeFailures == 2 || consecutiveProbeFailures % 5 == 0)
                        {
                            recordDiagnostic("failover-session-preserved", "host=" + SafeEndpoint(probe.currentServer) + "; candidate=" + SafeEndpoint(target) + "; reason=replacement-session-unconfirmed");
                        }
                        return;
                    }
                    // routeFailureStartedAt always has a value here, because the failure path
                    // above set it in this or an earlier tick.
                    long outageMs = (long)(DateTime.Now - routeFailureStartedAt.Value).TotalMilliseconds;
                    long switchMs = failoverStartedAt.HasValue ? (long)(DateTime.Now - failoverStartedAt.Value).TotalMilliseconds : 0L;
                    recordOutage("route-switch-complete", "from=" + routeFailureHost + "; to=" + SafeEndpoint(target) + "; outageMs=" + outageMs + "; switchMs=" + switchMs + "; latencyMs=" + bestLatency + "; sessionReuse=" + (reuse != null && reuse.Success) + "; reason=" + routeFailureReason);
                    routeFailureStartedAt = null;
                    failoverStartedAt = null;
                    routeFailureReason = "";
                    routeFailureHost = "";
                    routeOutageConfirmed = false;
                    // Resets the once-a-minute throttle, so the next all-offline event is written
                    // at once.
                    lastNoRouteEventAt = DateTime.MinValue;
                    // switchingRoute is raised only while the selection moves to the new row;
                    // finally lowers it even if setting the selection throws.
                    switchingRoute = true;
                    try
                    {
                        serverGrid.ClearSelection();
                        serverGrid.Rows[targetRow].Selected = true;
                        serverGrid.CurrentCell = serverGrid.Rows[targetRow].Cells[0];
                    }
                    finally
                    {
                        switchingRoute = false;
                    }
                    serverGrid.Rows[targetRow].Cells[2].Value = "已切换";
                    onlineSignal.Text = "● 在线";
                    onlineSignal.ForeColor = UiSuccess;
                    owner.connectionLabel.Text = platform + " 已自动切换线路";
                    owner.Log(platform + " 当前线路离线，已自动切换到 " + target);
                    // On reuse, the new cookies and base URL replace the session, the generation
                    // counter and lease are renewed, and account details are refreshed. Game tabs
                    // and the lottery list change only when the snapshot lists entries.
                    if (reuse != null && reuse.Success)
                    {
                        if (sharedSessionBrowser != null && !sharedSessionBrowser.IsDisposed)
                        {
                            sharedSessionBrowser.Close();
                        }
                        loginCookies = reuse.Cookies;
                        loginBaseUrl = reuse.BaseUrl;
                        submissionRefreshGeneration++; accountLease.Reauthorize();
                        accountLoggedIn = true;
                        owner.SetAssistantRouteConnectionState(routeLine, true);
                        AccountSnapshot snapshot = reuse.Snapshot;
                        consecutiveAuthMisses = 0;
                        lastAuthCheckFailed = false;
                        accountUserValue.Text = snapshot.Username;
                        if (snapshot.AvailableGames.Count > 0)
                        {
                            owner.UpdateGameTabs(routeLine, gameTabs, snapshot.AvailableGames, snapshot.CurrentGame);
                            owner.UpdateFollowRulesFromDetectedGames(platform, snapshot.AvailableGames);
                        }
                        if (snapshot.LotteryCodes.Count > 0)
                        {
                            lotteryCatalog = snapshot.LotteryCodes;
                        }
                        accountStatus.Text = "线路已切换 · 登录会话继续有效";
                        accountStatus.ForeColor = UiSuccess;
                        autoReconnectPending = false;
                        owner.SaveMemberProfile(routeLine, sessionUsername, loginBaseUrl, sessionPassword, autoLogin.Checked, autoLoginTime.Value.ToString("HH:mm", CultureInfo.InvariantCulture));
                        owner.Log(platform + " 新线路复用了现有登录会话，无需重新输入验证码");
                        return;
                    }
                    // Without a reusable session, a logged-in page opens an authentication outage
                    // window, marked as confirmed at once, unless one is already open.
                    if (accountLoggedIn && !authFailureStartedAt.HasValue)
                    {
                        authFailureStartedAt = DateTime.Now;
                        authFailureReason = "session-not-reusable-after-route-switch";
                        authOutageConfirmed = true;
                        recordOutage("auth-outage-start", "host=" + SafeEndpoint(target) + "; reason=" + authFailureReason + "; source=route-switch");
                    }
                    // Drops the session. The pending flag turns on if the page was logged in and
                    // otherwise keeps its value.
                    loginBaseUrl = null;
                    loginCookies = new CookieContainer();
                    // A page that was not logged in, or not reconnecting, only moves to the new line.
                    autoReconnectPending = accountLoggedIn || autoReconnectPending;
                    accountLoggedIn = false;
                    owner.SetAssistantRouteConnectionState(routeLine, false);
                    site.Enabled = true;
                    serverGrid.Enabled = true;
                    loginButton.Text = "登录";
                    // The status text depends on whether a stored password allows logging in again
                    // automatically.
                    accountStatus.Text = string.IsNullOrEmpty(sessionPassword) ? "线路已切换 · 请重新登录" : "线路已切换 · 等待恢复登录";
                    if (Is166Platform(platform))
                    {
                        schedule166Reconnect();
                    }
                    accountStatus.ForeColor = UiWarning;
                    // With a stored password the login runs at once, still inside this run, so
                    // other ticks are skipped until it ends.
                    if (!string.IsNullOrEmpty(sessionPassword))
                    {
                        await performLogin(true);
                    }
                }
                finally
                {
                    // Cleared on every exit, including the early returns and any exception, so the
                    // next tick can run.
                    monitoring = false;
                }
            }
        }
    }
}
