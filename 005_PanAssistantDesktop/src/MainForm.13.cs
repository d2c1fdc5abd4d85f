/*
 * Switches a member page to the server row at a given grid index, reusing the current login when
 * it can. With no account logged in, it only selects the row and reloads the login captcha.
 * Otherwise the owner form checks, off the UI thread, whether the current cookies still
 * authenticate against the target URL. The method refuses to start while any of the page's other
 * busy flags is set, and it holds manualRouteSwitchInProgress and monitoring itself until it ends.
 * On success it swaps in the new cookies and base URL, resets the route and auth failure tracking,
 * and saves the member profile.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PanAssistantDesktop
{
    public sealed partial class MainForm : Form
    {
        private sealed partial class MemberPageScope
        {
        private async Task SwitchServerRowAsync(int index)
        {
            // An out-of-range index or a disposed page ends the call silently, with no status text
            // change.
            if (index < 0 || index >= serverGrid.Rows.Count || page.IsDisposed) return;
            // Any other check or login in flight would work on the same session fields, so the
            // request is rejected with a status message instead of being queued.
            if (manualRouteSwitchInProgress || monitoring || accountRefreshInProgress || authWatchdogInProgress || loginInProgress || captchaLoading || speedTesting)
            {
                accountStatus.Text = "正在检查线路，请稍后再切换";
                return;
            }
            // Cell 0 holds the server address; Convert.ToString turns a null cell value into an
            // empty string.
            var target = Convert.ToString(serverGrid.Rows[index].Cells[0].Value);
            if (!accountLoggedIn)
            {
                try
                {
                    // switchingRoute is raised only around the programmatic selection change, and
                    // the finally block resets it even if setting CurrentCell throws.
                    switchingRoute = true;
                    serverGrid.ClearSelection();
                    serverGrid.CurrentCell = serverGrid.Rows[index].Cells[0];
                    serverGrid.Rows[index].Selected = true;
                }
                finally { switchingRoute = false; }
                refreshServerEditor();
                await loadLoginCaptcha(true);
                return;
            }
            // Picking the row that is already the active server does nothing.
            if (AssistantOrderPresentation.SameServer(target, loginBaseUrl)) return;
            // These captured values feed the staleness check after the await; the cookies are
            // compared by reference, not by content.
            var originalBase = loginBaseUrl;
            var originalAccount = sessionUsername;
            var originalCookies = loginCookies;
            manualRouteSwitchInProgress = true;
            // Both flags stay set until the finally block, so the guard above rejects a second
            // switch while this one runs.
            monitoring = true;
            refreshServerEditor();
            recordDiagnostic("manual-route-switch-start", "from=" + SafeEndpoint(originalBase) + "; to=" + SafeEndpoint(target));
            try
            {
                accountStatus.Text = "正在验证备用网址 · 当前线路继续工作";
                // Task.Run keeps the network check off the UI thread, and the await resumes on the
                // UI thread before any control is touched.
                var result = await Task.Run(() => owner.TryReuseAuthenticatedSession(target, originalAccount, originalCookies, IsSgwinPlatform(platform), originalBase));
                // Wait for a pending submission to settle before switching (10s upper bound).
                var drainDeadline = DateTime.UtcNow.AddSeconds(10);
                // Polls every 100 ms, so at most about 100 checks run before the 10 s deadline
                // passes.
                while (result.Success && owner.upstreamSubmissionInProgress &&
                    DateTime.UtcNow < drainDeadline && !page.IsDisposed)
                    await Task.Delay(100);
                // Discard the result if the session changed while the check was running.
                if (page.IsDisposed || !accountLoggedIn || !ReferenceEquals(loginCookies, originalCookies) ||
                    loginBaseUrl != originalBase || sessionUsername != originalAccount) return;
                // A submission still running after the wait counts as a failure, and its message
                // replaces result.Reason.
                if (!result.Success || owner.upstreamSubmissionInProgress)
                {
                    var reason = owner.upstreamSubmissionInProgress
                        ? "注单正在提交，请稍后再试"
                        : result.Reason;
                    serverGrid.Rows[index].Cells[2].Value = "未切换";
                    serverGrid.Rows[index].Cells[2].ToolTipText = reason;
                    accountStatus.Text = "未切换 · " + reason + "；保留原线路";
                    accountStatus.ForeColor = UiWarning;
                    recordDiagnostic("manual-route-switch-failed",
                        "from=" + SafeEndpoint(originalBase) + "; to=" + SafeEndpoint(target) + "; reason=" + reason);
                    return;
                }
                if (sharedSessionBrowser != null && !sharedSessionBrowser.IsDisposed)
                    sharedSessionBrowser.Close();
                loginCookies = result.Cookies;
                loginBaseUrl = result.BaseUrl;
                submissionRefreshGeneration++; accountLease.Reauthorize();
                try
                {
                    switchingRoute = true;
                    serverGrid.ClearSelection();
                    serverGrid.CurrentCell = serverGrid.Rows[index].Cells[0];
                    serverGrid.Rows[index].Selected = true;
                }
                finally { switchingRoute = false; }
                serverGrid.Rows[index].Cells[2].Value = "已切换";
                // The new route has just been proven to work, so the old route's miss counters,
                // timestamps and outage flags are cleared rather than carried over.
                consecutiveAuthMisses = consecutiveProbeFailures = 0;
                lastAuthCheckFailed = authWatchdogNetworkUncertain = lastAuthCheckIndeterminate = false;
                autoReconnectPending = false;
                lastProbeConnected = true;
                failoverStartedAt = routeFailureStartedAt = authFailureStartedAt = null;
                routeFailureReason = routeFailureHost = authFailureReason = "";
                authOutageConfirmed = routeOutageConfirmed = false;
                owner.SetAssistantRouteConnectionState(routeLine, true);
                onlineSignal.Text = "● 在线";
                onlineSignal.ForeColor = UiSuccess;
                accountStatus.Text = "已切换 · 当前登录继续有效";
                accountStatus.ForeColor = UiSuccess;
                owner.connectionLabel.Text = platform + " 已手动切换线路";
                recordDiagnostic("manual-route-switch-complete",
                    "from=" + SafeEndpoint(originalBase) + "; to=" + SafeEndpoint(loginBaseUrl) + "; sessionReuse=true");
                // The saved profile keeps the same user and password with the new base URL, and
                // stores the auto-login time as HH:mm in invariant culture.
                owner.SaveMemberProfile(routeLine, sessionUsername, loginBaseUrl, sessionPassword,
                    autoLogin.Checked, autoLoginTime.Value.ToString("HH:mm", CultureInfo.InvariantCulture));
                owner.Log(platform + " 已切换到 " + SafeEndpoint(loginBaseUrl) + "，沿用原登录，无需再次登录");
            }
            catch (Exception exception)
            {
                // The page may have closed during the await, so controls are updated only while it
                // still exists; the diagnostic is recorded either way.
                if (!page.IsDisposed)
                {
                    accountStatus.Text = "切换未完成 · " + exception.Message;
                    accountStatus.ForeColor = UiWarning;
                }
                recordDiagnostic("manual-route-switch-error", "to=" + SafeEndpoint(target) + "; reason=" + exception.Message);
            }
            finally
            {
                manualRouteSwitchInProgress = false;
                monitoring = false;
                if (!page.IsDisposed) refreshServerEditor();
            }
            }
        }
    }
}
