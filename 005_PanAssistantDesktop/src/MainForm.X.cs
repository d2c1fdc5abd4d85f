/*
 * Keeps a logged-in member page's session status current. The status comes from background account
 * checks and, on one platform family, from a session watchdog that probes twice. Both paths
 * capture the base URL and cookie container before awaiting, then discard results if either has
 * changed since. Rejections are counted, so a single bad response only puts the page into review.
 * Confirmed failures switch the page back to login mode and schedule a reconnect. Overlap is
 * prevented by in-progress flags that each path checks and that are cleared in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PanAssistantDesktop {
    public sealed partial class MainForm : Form {
        private sealed partial class MemberPageScope
        {
            /// <summary>
            /// Fetches an account snapshot off the UI thread. Unauthenticated results feed the miss
            /// counter and outage records. Authenticated results clear any failure streak and apply
            /// balances, games and lottery codes. Only non-manual refreshes then run the route's
            /// settlement poller.
            /// </summary>
            internal async Task RefreshLoginAccountAsync(bool manual) {
                // Returns at once if a submission, monitoring, another refresh, the watchdog or a
                // login is running, or if there is no logged-in session with a base URL.
                if(owner.upstreamSubmissionInProgress || monitoring || accountRefreshInProgress || authWatchdogInProgress || loginInProgress || !accountLoggedIn || String.IsNullOrWhiteSpace(loginBaseUrl) || page.IsDisposed) return;
                accountRefreshInProgress = true;
                // Locals pin the session this check belongs to, so the comparison after the await
                // can tell whether a logout or re-login replaced it meanwhile.
                string refreshBaseUrl=loginBaseUrl;
                string refreshUsername=sessionUsername;
                System.Net.CookieContainer refreshCookies=loginCookies;
                try {
                    bool is138Platform=IsSgwinPlatform(platform);
                    bool is166Platform=Is166Platform(platform);
                    AccountSnapshot snapshot=await Task.Run(delegate {
                        return owner.RecognizeAccountInfo(refreshBaseUrl, refreshUsername, "", refreshCookies, is138Platform);
                    });
                    // Cookie containers are compared by reference: a new login that creates a new
                    // container makes this result stale even when the URL is unchanged.
                    if(page.IsDisposed || !accountLoggedIn || !String.Equals(loginBaseUrl, refreshBaseUrl, StringComparison.OrdinalIgnoreCase) || !ReferenceEquals(loginCookies, refreshCookies)) return;
                    if(!snapshot.Authenticated) {
                        if(is166Platform) {
                            // Only explicit rejections count as misses here. The first one in a
                            // streak stamps the start time and reason and records an outage event.
                            if(snapshot.AuthenticationRejected) {
                                lastAuthCheckIndeterminate=false;
                                if(!authFailureStartedAt.HasValue) {
                                    authFailureStartedAt=DateTime.Now;
                                    authFailureReason=String.Join(" | ", snapshot.AuthenticationDiagnostics.ToArray());
                                    authOutageConfirmed=false;
                                    recordOutage("auth-check-failed", "host="+SafeEndpoint(refreshBaseUrl)+"; reason="+authFailureReason);
                                }
                                consecutiveAuthMisses++;
                                recordDiagnostic("auth-check-explicit-reject", "base="+SafeEndpoint(refreshBaseUrl)+"; responses="+snapshot.AuthenticationResponseCount.ToString(CultureInfo.InvariantCulture)+"; consecutive="+consecutiveAuthMisses.ToString(CultureInfo.InvariantCulture)+"; evidence="+String.Join(" | ", snapshot.AuthenticationDiagnostics.ToArray()));
                                // Example: misses 1 and 2 show "（1/3）" and "（2/3）" and keep the
                                // session. The third miss falls through, confirms the outage and
                                // logs the user out.
                                if(consecutiveAuthMisses < 3) {
                                    accountStatus.Text="登录状态复核中（"+consecutiveAuthMisses.ToString(CultureInfo.InvariantCulture)+"/3）";
                                    accountStatus.ForeColor=UiWarning;
                                    return;
                                }
                                authOutageConfirmed=true;
                                recordOutage("auth-outage-confirmed", "host="+SafeEndpoint(refreshBaseUrl)+"; confirmedAfterChecks="+consecutiveAuthMisses.ToString(CultureInfo.InvariantCulture)+"; reason="+authFailureReason);
                            } else {
                                // An ambiguous response is logged once per streak of ambiguous
                                // checks. It resets the miss counter and withdraws an unconfirmed
                                // suspicion, so a later rejection has to restart the count at 1.
                                if(!lastAuthCheckIndeterminate) recordDiagnostic("auth-check-indeterminate", "base="+SafeEndpoint(refreshBaseUrl)+"; responses="+snapshot.AuthenticationResponseCount.ToString(CultureInfo.InvariantCulture)+"; evidence="+String.Join(" | ", snapshot.AuthenticationDiagnostics.ToArray()));
                                lastAuthCheckIndeterminate=true;
                                if(consecutiveAuthMisses>0) recordDiagnostic("auth-check-ambiguous", "base="+SafeEndpoint(refreshBaseUrl)+"; responses="+snapshot.AuthenticationResponseCount.ToString(CultureInfo.InvariantCulture)+"; evidence="+String.Join(" | ", snapshot.AuthenticationDiagnostics.ToArray()));
                                if(authFailureStartedAt.HasValue && !authOutageConfirmed) {
                                    recordOutage("auth-suspect-cleared", "host="+SafeEndpoint(refreshBaseUrl)+"; durationMs="+((long)(DateTime.Now-authFailureStartedAt.Value).TotalMilliseconds).ToString(CultureInfo.InvariantCulture)+"; reason="+authFailureReason+"; clearedBy=ambiguous-response");
                                    authFailureStartedAt=null;
                                    authFailureReason="";
                                }
                                consecutiveAuthMisses=0;
                                // The status text is replaced only if it still shows the review
                                // message. Zero responses read as a network problem; otherwise the
                                // session counts as logged in but unconfirmed.
                                if(accountStatus.Text.StartsWith("登录状态复核中", StringComparison.Ordinal)) {
                                    accountStatus.Text=snapshot.AuthenticationResponseCount==0 ? "网络暂时异常 · 保留登录状态" : "已登录 · 页面状态未确认";
                                    accountStatus.ForeColor=snapshot.AuthenticationResponseCount==0 ? UiWarning : UiSuccess;
                                }
                            }
                        } else {
                            // On other platforms a miss counts only when at least one response
                            // arrived. With zero responses the counter does not move and the login
                            // is kept.
                            if(snapshot.AuthenticationResponseCount>0) consecutiveAuthMisses++;
                            if(snapshot.AuthenticationResponseCount>0 && !authFailureStartedAt.HasValue) {
                                authFailureStartedAt=DateTime.Now; authFailureReason="account-identity-not-matched"; authOutageConfirmed=false;
                                recordOutage("auth-check-failed", "host="+SafeEndpoint(refreshBaseUrl)+"; responses="+snapshot.AuthenticationResponseCount.ToString(CultureInfo.InvariantCulture)+"; loginRedirect="+snapshot.LoginRedirectDetected.ToString()+"; reason="+authFailureReason);
                            }
                            recordDiagnostic("auth-check-miss", "base="+SafeEndpoint(refreshBaseUrl)+"; responses="+snapshot.AuthenticationResponseCount.ToString(CultureInfo.InvariantCulture)+"; loginRedirect="+snapshot.LoginRedirectDetected.ToString()+"; consecutive="+consecutiveAuthMisses.ToString(CultureInfo.InvariantCulture)+"; evidence="+String.Join(" | ", snapshot.AuthenticationDiagnostics.ToArray()));
                            // Example: 0 responses gives the network warning; 2 responses on the
                            // second consecutive miss gives "（2/3）". Either way the method
                            // returns.
                            if(snapshot.AuthenticationResponseCount==0 || consecutiveAuthMisses<3) {
                                accountStatus.Text=snapshot.AuthenticationResponseCount==0 ? "网络暂时异常 · 保留登录状态" : "登录状态复核中（"+consecutiveAuthMisses.ToString(CultureInfo.InvariantCulture)+"/3）";
                                accountStatus.ForeColor=UiWarning;return;
                            }
                            authOutageConfirmed=true;
                            recordOutage("auth-outage-confirmed", "host="+SafeEndpoint(refreshBaseUrl)+"; confirmedAfterChecks="+consecutiveAuthMisses.ToString(CultureInfo.InvariantCulture)+"; reason="+authFailureReason);
                        }
                        // Reached by a 166 ambiguous check, which keeps the session, or by a
                        // confirmed outage, which continues below to log out.
                        if(is166Platform && !snapshot.AuthenticationRejected) return;
                        // A reconnect is queued when auto-login is ticked or reconnect is enabled.
                        // The site and server grid are unlocked so the user can change them before
                        // logging in again.
                        lastAuthCheckFailed=true;accountLoggedIn=false;autoReconnectPending=autoLogin.Checked || reconnectEnabled;
                        site.Enabled=true;serverGrid.Enabled=true;loginButton.Text="登录";onlineSignal.Text="● 登录失效";onlineSignal.ForeColor=UiDanger;
                        accountStatus.Text="登录状态已失效";accountStatus.ForeColor=UiWarning;
                        owner.SetAssistantRouteConnectionState(routeLine,false);
                        if(is166Platform) schedule166Reconnect();
                        owner.Log(platform+" 账户会话已失效，等待恢复策略处理");return;
                    }
                    // Reaching here means the snapshot authenticated, since every unauthenticated
                    // branch above returns.
                    if(lastAuthCheckFailed) {
                        recordDiagnostic("auth-check-recovered", "host="+SafeEndpoint(refreshBaseUrl)+"; accountMatched=true");
                        lastAuthCheckFailed=false;
                    }
                    // Closes an open outage record with its measured duration and whether it had
                    // been confirmed, then clears the streak state.
                    if(snapshot.Authenticated && authFailureStartedAt.HasValue) {
                        recordOutage("auth-recovered", "host="+SafeEndpoint(refreshBaseUrl)+"; durationMs="+((long)(DateTime.Now-authFailureStartedAt.Value).TotalMilliseconds).ToString(CultureInfo.InvariantCulture)+"; confirmed="+authOutageConfirmed.ToString()+"; reason="+authFailureReason+"; recoveredBy=account-check");
                        authFailureStartedAt=null;authFailureReason="";authOutageConfirmed=false;
                    }
                    if(snapshot.Authenticated){onlineSignal.Text="● 在线";onlineSignal.ForeColor=UiSuccess;}
                    if(snapshot.Authenticated) consecutiveAuthMisses=0;
                    if(snapshot.Authenticated) lastAuthCheckIndeterminate=false;
                    // Only warning texts left by earlier checks are replaced; any other status
                    // message is kept.
                    if(snapshot.Authenticated && (accountStatus.Text.StartsWith("网络暂时异常", StringComparison.Ordinal) || accountStatus.Text.StartsWith("登录状态复核中", StringComparison.Ordinal))){accountStatus.Text="已登录 · 账户状态正常";accountStatus.ForeColor=UiSuccess;}
                    if(is166Platform && !snapshot.Authenticated && !snapshot.HasStructuredDetails) return;
                    applyAccountSnapshot(snapshot);
                    owner.UpdateGameTabs(routeLine, gameTabs, snapshot.AvailableGames, snapshot.CurrentGame);
                    // A snapshot without lottery codes keeps the previous catalog rather than
                    // clearing it.
                    lotteryCatalog=snapshot.LotteryCodes ?? lotteryCatalog;
                    Func<Task> settlementPoller;
                    // Manual refreshes skip settlement polling. Poller failures get their own log
                    // line, so they do not show up as an account refresh failure.
                    if(!manual && owner.assistantRouteSettlementPollers.TryGetValue(routeLine,out settlementPoller)) {
                        try {await settlementPoller();} catch(Exception ex) {owner.Log(profile.Note+" 结算轮询失败："+ex.Message);}
                    }
                } catch(Exception ex) {
                    owner.Log(platform+" 账户信息刷新失败："+ex.Message);
                } finally { accountRefreshInProgress=false; }
            }

            /// <summary>
            /// Probes /Home/Index on 166 platforms only. A single rejection is just a suspicion; a
            /// second rejection after a short wait ends the session and may log in again at once.
            /// </summary>
            internal async void PollSessionWatchdog() {
                if(!Is166Platform(platform) || authWatchdogInProgress || accountRefreshInProgress || monitoring || loginInProgress || !accountLoggedIn || String.IsNullOrWhiteSpace(loginBaseUrl) || page.IsDisposed) return;
                authWatchdogInProgress=true;
                string watchdogBaseUrl=loginBaseUrl;
                System.Net.CookieContainer watchdogCookies=loginCookies;
                try {
                    SessionWatchdogResult first=await Task.Run(delegate { return owner.Probe166SessionEndpoint(watchdogBaseUrl,"/Home/Index",watchdogCookies); });
                    if(page.IsDisposed || !accountLoggedIn || !String.Equals(loginBaseUrl,watchdogBaseUrl,StringComparison.OrdinalIgnoreCase) || !ReferenceEquals(loginCookies,watchdogCookies)) return;
                    // An unreachable endpoint never counts against the session. It is logged once
                    // and the network-uncertain flag is raised until a probe gets through.
                    if(!first.Reachable) {
                        if(!authWatchdogNetworkUncertain) recordDiagnostic("auth-watchdog-indeterminate", "host="+SafeEndpoint(watchdogBaseUrl)+"; evidence="+first.Evidence);
                        authWatchdogNetworkUncertain=true;return;
                    }
                    if(authWatchdogNetworkUncertain) {
                        recordDiagnostic("auth-watchdog-network-recovered", "host="+SafeEndpoint(watchdogBaseUrl));
                        authWatchdogNetworkUncertain=false;
                    }
                    // An accepted probe leaves the miss counter and outage fields untouched.
                    if(!first.AuthenticationRejected) return;
                    DateTime suspectedAt=DateTime.Now;
                    recordDiagnostic("auth-watchdog-suspect", "host="+SafeEndpoint(watchdogBaseUrl)+"; evidence="+first.Evidence);
                    // After the 1.5 s wait the session checks are repeated, adding
                    // loginInProgress, because a login started during the delay owns the session
                    // now.
                    await Task.Delay(1500);
                    if(page.IsDisposed || !accountLoggedIn || loginInProgress || !String.Equals(loginBaseUrl,watchdogBaseUrl,StringComparison.OrdinalIgnoreCase) || !ReferenceEquals(loginCookies,watchdogCookies)) return;
                    SessionWatchdogResult second=await Task.Run(delegate { return owner.Probe166SessionEndpoint(watchdogBaseUrl,"/Home/Index",watchdogCookies); });
                    if(page.IsDisposed || !accountLoggedIn || !String.Equals(loginBaseUrl,watchdogBaseUrl,StringComparison.OrdinalIgnoreCase) || !ReferenceEquals(loginCookies,watchdogCookies)) return;
                    // Either an unreachable second probe or an accepted one withdraws the
                    // suspicion, so confirmation needs two reachable rejections in a row.
                    if(!second.Reachable || !second.AuthenticationRejected) {
                        recordDiagnostic("auth-watchdog-suspect-cleared", "host="+SafeEndpoint(watchdogBaseUrl)+"; confirmation="+second.Evidence);
                        return;
                    }
                    // The outage is dated from the first probe, not the second, so its recorded
                    // duration includes the confirmation delay.
                    authFailureStartedAt=suspectedAt;
                    authFailureReason="166-login-page-confirmed-by-watchdog";
                    authOutageConfirmed=true;consecutiveAuthMisses=2;lastAuthCheckFailed=true;
                    recordOutage("auth-outage-confirmed", "host="+SafeEndpoint(watchdogBaseUrl)+"; confirmedAfterChecks=2; confirmDelayMs="+((long)(DateTime.Now-suspectedAt).TotalMilliseconds).ToString(CultureInfo.InvariantCulture)+"; reason="+authFailureReason+"; evidence="+first.Evidence+" | "+second.Evidence);
                    accountLoggedIn=false;autoReconnectPending=autoLogin.Checked || reconnectEnabled;
                    site.Enabled=true;serverGrid.Enabled=true;loginButton.Text="登录";onlineSignal.Text="● 登录失效";onlineSignal.ForeColor=UiDanger;
                    accountStatus.Text="登录状态已失效 · 正在快速恢复";accountStatus.ForeColor=UiWarning;
                    owner.SetAssistantRouteConnectionState(routeLine,false);
                    schedule166Reconnect();
                    owner.Log(platform+" 登录复核确认会话失效，已进入冷却重连；反复失效会停止自动登录");
                    // Tries to log in straight away only when a reconnect is wanted and a stored
                    // username and password exist; otherwise it leaves the scheduled reconnect to
                    // recover the session.
                    if(autoReconnectPending && !String.IsNullOrWhiteSpace(sessionUsername) && !String.IsNullOrEmpty(sessionPassword)) await performLogin(true);
                } catch(Exception ex) {
                    // Exceptions are treated like an unreachable probe: logged once per streak,
                    // and the session state is left as it was.
                    if(!authWatchdogNetworkUncertain) recordDiagnostic("auth-watchdog-error", "host="+SafeEndpoint(watchdogBaseUrl)+"; reason="+DescribeNetworkFailure(ex));
                    authWatchdogNetworkUncertain=true;
                } finally { authWatchdogInProgress=false; }
            }

        }
    }
}
