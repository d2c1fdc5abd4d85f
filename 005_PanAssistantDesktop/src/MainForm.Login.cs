using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using RobotTool.Ocr;
using RobotTool.Ocr.Contracts;

namespace PanAssistantDesktop
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// The one OCR worker client of the program: the worker starts on the first captcha and
        /// reads the captchas of every member page.
        /// </summary>
        private static readonly Lazy<IRemoteTextRecognizer> captchaRecognizer = new Lazy<IRemoteTextRecognizer>(() => new OcrWorkerClient());

        /// <summary>Closing the window ends the worker; a later captcha starts it again.</summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && captchaRecognizer.IsValueCreated) ((IDisposable)captchaRecognizer.Value).Dispose();
            base.Dispose(disposing);
        }

        private sealed partial class MemberPageScope
        {
            /// <summary>Fresh captchas one login may use when the platform refuses the code read from one.</summary>
            private const int CaptchaAttempts = 3;
            /// <summary>The wait before logging in again after a lost session.</summary>
            private const int ReconnectCooldownMilliseconds = 2000;
            internal bool loginRequested;
            internal string captchaBaseUrl;
            internal CookieContainer captchaCookies;
            internal DateTime captchaReadAtUtc;
            internal int lossCountedGeneration;

            /// <summary>
            /// Opens a login session on the selected server and has the OCR worker read its
            /// captcha; the session waits in captchaBaseUrl/captchaCookies/loginCaptchaCode.
            /// </summary>
            internal async Task<bool> LoadLoginCaptchaAsync(bool manual)
            {
                if (captchaLoading || loginInProgress || accountLoggedIn || page.IsDisposed) return false;
                captchaLoading = true;
                try { return await PrepareCaptchaAsync() == null; }
                finally { captchaLoading = false; }
            }

            /// <summary>
            /// The login button, the automatic login and the reconnect. Logged in, the button logs
            /// out. Logged out, a login runs when the button asked for it or a reconnect is pending
            /// (autoReconnectPending); any other call has nothing to do.
            /// </summary>
            internal async Task<bool> ScheduleAccountRefresh(int delay)
            {
                bool requested = loginRequested;
                loginRequested = false;
                if (page.IsDisposed) return false;
                if (accountLoggedIn)
                {
                    if (requested) Logout();
                    return false;
                }
                if (!requested && !autoReconnectPending) return false;
                if (loginInProgress || captchaLoading)
                {
                    // Several paths ask for the same reconnect; only a click that finds a login
                    // running is worth a line in the logs.
                    if (requested) recordDiagnostic("login-duplicate-blocked", "mode=manual; reason=login-in-progress");
                    return false;
                }
                bool automatic = !requested;
                if (automatic)
                {
                    // A lost session counts once, however many paths ask to reconnect it.
                    if (lastAuthCheckFailed && lossCountedGeneration != accountLease.Generation)
                    {
                        lossCountedGeneration = accountLease.Generation;
                        CountSessionLoss();
                        delay = Math.Max(delay, ReconnectCooldownMilliseconds);
                    }
                    if (reconnectPolicy.Suspended) { autoReconnectPending = false; return false; }
                }
                else reconnectPolicy = new UpstreamReconnectPolicy();
                loginInProgress = true;
                loginButton.Enabled = false;
                try
                {
                    if (delay > 0) await Task.Delay(delay);
                    return await LoginAsync(automatic);
                }
                finally
                {
                    loginInProgress = false;
                    if (!loginButton.IsDisposed) loginButton.Enabled = true;
                }
            }

            private async Task<bool> LoginAsync(bool automatic)
            {
                string mode = automatic ? "auto" : "manual";
                string account = user.Text.Trim();
                string secret = password.Text;
                if (account.Length == 0) account = sessionUsername ?? "";
                if (secret.Length == 0) secret = sessionPassword ?? "";
                if (account.Length == 0 || secret.Length == 0)
                {
                    StopReconnecting();
                    ShowLoginFailure(automatic, "请先填写用户名和密码");
                    return false;
                }
                if (!accountLease.TryAcquire(IsSgwinPlatform(platform) ? "138" : "166", account))
                {
                    StopReconnecting();
                    recordDiagnostic("login-duplicate-blocked", "mode=" + mode + "; account=" + account + "; reason=account-owned-by-another-window");
                    ShowLoginFailure(automatic, "账号 " + account + " 已在本机另一助手窗口登录");
                    return false;
                }
                recordDiagnostic("login-start", "mode=" + mode + "; host=" + SafeEndpoint(selectedServer()) + "; account=" + account);
                accountStatus.Text = "正在登录…";
                accountStatus.ForeColor = UiText;
                UpstreamLoginResult result = null;
                string baseUrl = null;
                CookieContainer cookies = null;
                int attempt = 0;
                while (result == null || !result.Success)
                {
                    attempt++;
                    // A captcha read in the last minute on the selected server (loadLoginCaptcha) is used first.
                    bool ready = attempt == 1 && loginCaptchaCode.Length > 0 && DateTime.UtcNow - captchaReadAtUtc < TimeSpan.FromMinutes(1) && AssistantOrderPresentation.SameServer(captchaBaseUrl, selectedServer());
                    string failure = ready ? null : await PrepareCaptchaAsync();
                    if (page.IsDisposed) { accountLease.Release(); return false; }
                    if (failure == "unread" && attempt < CaptchaAttempts) continue;
                    if (failure != null)
                    {
                        // Only an unreachable server is worth the automatic retries of later passes.
                        if (failure != "source") StopReconnecting();
                        accountLease.Release();
                        ShowLoginFailure(automatic, accountStatus.Text);
                        return false;
                    }
                    baseUrl = captchaBaseUrl; cookies = captchaCookies;
                    string code = loginCaptchaCode, mfa = mfaCode.Text.Trim(), server = baseUrl;
                    loginCaptchaCode = "";
                    try { result = await Task.Run(() => owner.LoginUpstream(platform, server, account, secret, code, mfa, cookies)); }
                    catch (Exception ex)
                    {
                        recordDiagnostic("login-error", "mode=" + mode + "; host=" + SafeEndpoint(baseUrl) + "; reason=request-failed; exception=" + DescribeNetworkFailure(ex));
                        accountLease.Release();
                        if (!page.IsDisposed) ShowLoginFailure(automatic, "登录请求失败：" + ProbeFailureText(DescribeNetworkFailure(ex)));
                        return false;
                    }
                    if (page.IsDisposed) { accountLease.Release(); return false; }
                    if (result.Success) break;
                    recordDiagnostic("login-rejected", "mode=" + mode + "; host=" + SafeEndpoint(baseUrl) + "; attempt=" + attempt.ToString(CultureInfo.InvariantCulture) + "; reason=upstream-rejected; message=" + result.Message);
                    // A refused captcha is most likely a misread: the next try has a fresh one.
                    bool captchaRefused = IsCaptchaRefusal(result.Message);
                    if (captchaRefused && attempt < CaptchaAttempts) continue;
                    if (!captchaRefused) StopReconnecting();
                    accountLease.Release();
                    ShowLoginFailure(automatic, result.Message);
                    return false;
                }
                AccountSnapshot snapshot = null;
                string snapshotBase = baseUrl, loginJson = result.RawJson;
                CookieContainer snapshotCookies = cookies;
                try { snapshot = await Task.Run(() => owner.RecognizeAccountInfo(snapshotBase, account, loginJson, snapshotCookies, IsSgwinPlatform(platform))); }
                catch (Exception ex) { recordDiagnostic("login-display-error", "host=" + SafeEndpoint(baseUrl) + "; reason=" + ex.Message); }
                if (page.IsDisposed) { accountLease.Release(); return false; }
                int generation = accountLease.BeginLogin();
                loginCookies = cookies;
                loginBaseUrl = baseUrl;
                accountLoggedIn = true;
                sessionUsername = account;
                sessionPassword = secret;
                autoReconnectPending = false;
                // With the auto-login switch on, this session is logged in again when it is lost.
                reconnectEnabled = autoLogin.Checked;
                consecutiveAuthMisses = 0;
                lastAuthCheckFailed = lastAuthCheckIndeterminate = authWatchdogNetworkUncertain = false;
                if (authFailureStartedAt.HasValue)
                {
                    recordOutage("auth-recovered", "host=" + SafeEndpoint(baseUrl) + "; durationMs=" + ((long)(DateTime.Now - authFailureStartedAt.Value).TotalMilliseconds).ToString(CultureInfo.InvariantCulture) + "; confirmed=" + authOutageConfirmed + "; reason=" + authFailureReason + "; recoveredBy=login");
                    authFailureStartedAt = null; authFailureReason = ""; authOutageConfirmed = false;
                }
                site.Enabled = false;
                loginButton.Text = "登出";
                accountUserValue.Text = snapshot != null && !string.IsNullOrWhiteSpace(snapshot.Username) ? snapshot.Username : account;
                // The session stands even when its account details cannot be shown.
                if (snapshot != null)
                {
                    try
                    {
                        applyAccountSnapshot(snapshot);
                        owner.UpdateGameTabs(routeLine, gameTabs, snapshot.AvailableGames, snapshot.CurrentGame);
                        if (snapshot.AvailableGames.Count > 0) owner.UpdateFollowRulesFromDetectedGames(platform, snapshot.AvailableGames);
                        if (snapshot.LotteryCodes.Count > 0) lotteryCatalog = snapshot.LotteryCodes;
                    }
                    catch (Exception ex) { recordDiagnostic("login-display-error", "host=" + SafeEndpoint(baseUrl) + "; reason=" + ex.Message); }
                }
                accountStatus.Text = "已登录 · 账户状态正常";
                accountStatus.ForeColor = UiSuccess;
                onlineSignal.Text = "● 在线";
                onlineSignal.ForeColor = UiSuccess;
                lastProbeConnected = true;
                owner.SetAssistantRouteConnectionState(routeLine, true);
                recordDiagnostic("login-success", "mode=" + mode + "; host=" + SafeEndpoint(baseUrl) + "; account=" + account + "; attempts=" + attempt.ToString(CultureInfo.InvariantCulture) + "; generation=" + generation.ToString(CultureInfo.InvariantCulture));
                owner.Log(profile.Note + " 登录成功：" + account + " · " + SafeEndpoint(baseUrl));
                // The refresh and the watchdog were started in step with the route monitor, whose
                // pass makes them skip every tick they share with it; restarted here they run off
                // its beat (the watchdog first, so it keeps the ticks it shares with the refresh).
                authWatchdogTimer.Stop(); authWatchdogTimer.Start();
                accountRefreshTimer.Stop(); accountRefreshTimer.Start();
                return true;
            }

            /// <summary>The button's logout: the session is dropped here and no reconnect follows.</summary>
            internal void Logout()
            {
                recordDiagnostic("manual-logout", "host=" + SafeEndpoint(loginBaseUrl) + "; account=" + sessionUsername + "; reason=user-requested-logout");
                accountLoggedIn = false;
                autoReconnectPending = false;
                reconnectEnabled = false;
                if (sharedSessionBrowser != null && !sharedSessionBrowser.IsDisposed) sharedSessionBrowser.Close();
                loginBaseUrl = null;
                loginCookies = new CookieContainer();
                accountLease.Release();
                site.Enabled = true;
                loginButton.Text = "登录";
                accountStatus.Text = "已退出登录";
                accountStatus.ForeColor = UiText;
                onlineSignal.Text = "● 待检测";
                onlineSignal.ForeColor = UiWarning;
                owner.SetAssistantRouteConnectionState(routeLine, false);
                owner.Log(profile.Note + " 已退出登录");
            }

            /// <summary>Null when a captcha was read; else "no-server", "source", "component" or "unread", with accountStatus saying why.</summary>
            private async Task<string> PrepareCaptchaAsync()
            {
                string server = (selectedServer() ?? "").Trim();
                if (server.Length == 0)
                {
                    recordDiagnostic("captcha-no-server", "reason=server-list-empty");
                    SetLoginStatus("请先填写盘口服务器地址");
                    return "no-server";
                }
                var cookies = new CookieContainer();
                string baseUrl;
                byte[] image;
                try
                {
                    baseUrl = await Task.Run(() => owner.InitializeUpstreamLoginSession(server, cookies));
                    image = await Task.Run(() => owner.DownloadUpstreamCaptcha(platform, baseUrl, cookies));
                }
                catch (Exception ex)
                {
                    recordDiagnostic("captcha-source-failed", "host=" + SafeEndpoint(server) + "; reason=" + DescribeNetworkFailure(ex));
                    SetLoginStatus("验证码获取失败：" + ProbeFailureText(DescribeNetworkFailure(ex)));
                    return "source";
                }
                // The platforms draw 4 to 6 digits, so no length is imposed.
                OcrRecognitionReport report = await Task.Run(() => captchaRecognizer.Value.RecognizeWithDiagnostics(image, 0, true));
                if (!string.IsNullOrEmpty(report.ErrorDescription))
                {
                    string reason = report.Diagnostics.Count > 0 ? report.Diagnostics[report.Diagnostics.Count - 1] : report.Stage;
                    recordDiagnostic("captcha-component-failed", "host=" + SafeEndpoint(baseUrl) + "; stage=" + report.Stage + "; reason=" + reason + "; exception=" + report.ErrorDescription);
                    SetLoginStatus("验证码识别组件异常：" + reason);
                    return "component";
                }
                if (string.IsNullOrEmpty(report.Code))
                {
                    recordDiagnostic("captcha-unread", "host=" + SafeEndpoint(baseUrl) + "; reason=" + report.RejectionReason);
                    SetLoginStatus("验证码未能识别：" + report.RejectionReason);
                    return "unread";
                }
                captchaBaseUrl = baseUrl;
                captchaCookies = cookies;
                loginCaptchaCode = report.Code;
                captchaReadAtUtc = DateTime.UtcNow;
                return null;
            }

            /// <summary>A refusal or a local fault: no automatic login retries it until the user or tomorrow's time does.</summary>
            private void StopReconnecting()
            {
                autoReconnectPending = false;
                reconnectEnabled = false;
            }

            private void SetLoginStatus(string text)
            {
                if (page.IsDisposed) return;
                accountStatus.Text = text;
                accountStatus.ForeColor = UiWarning;
            }

            /// <summary>The platform's answer or the local reason; a box only for a click on a shown window.</summary>
            private void ShowLoginFailure(bool automatic, string message)
            {
                SetLoginStatus(message);
                owner.Log(profile.Note + " 登录失败：" + message);
                if (!automatic && owner.Visible) owner.ShowMemberLoginMessage(page, message, profile.Note + " 登录", MessageBoxIcon.Warning);
            }

            /// <summary>
            /// A refusal that names the captcha alone ("验证码错误", "验证码不正确或已经过期"); one that
            /// also names the password or the MFA code is not a misread.
            /// </summary>
            private static bool IsCaptchaRefusal(string message)
            {
                string text = message ?? "";
                return text.Contains("验证码") && !text.Contains("密码") && text.IndexOf("MFA", StringComparison.OrdinalIgnoreCase) < 0;
            }
        }
    }
}
