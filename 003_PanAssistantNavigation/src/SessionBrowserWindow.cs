/*
 * Opens the platform member page in a WebView2 browser using the desktop's existing login session.
 * OpenAsync first makes sure the browser runtime is present. It then builds the browser once per
 * window, using a profile folder keyed by route under the data directory. Each open wipes that
 * profile's cookies, copies in the ones the CookieContainer holds for the base address, and
 * navigates. A one-second timer and every navigation entry point call SessionStillCurrent, which
 * latches the stopped flag the first time the callback reports a different session; the window
 * then closes or discards its browser. Because the window or browser can change during each await
 * in OpenAsync, every await is followed by a recheck.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PanAssistantNavigation {
    /// <summary>
    /// Shows the platform's member page in the line's logged-in session: the session's cookies
    /// are copied into a per-route browser profile, so the page opens without a second login.
    /// </summary>
    public sealed class SessionBrowserWindow : Form {
        private readonly string route;
        private readonly Uri baseUri;
        private readonly string memberPath;
        private readonly CookieContainer cookies;
        /// <summary>
        /// Polled every second and before each navigation; once it returns false it is never called
        /// again for this window.
        /// </summary>
        private readonly Func<bool> sessionIsCurrent;
        /// <summary>
        /// True closes the window when the session changes; false keeps it open with the browser
        /// removed and a message shown.
        /// </summary>
        private readonly bool closeWhenStale;
        private readonly Label status = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
        private readonly Panel browserPanel = new Panel { Dock = DockStyle.Fill };
        private readonly Timer sessionTimer = new Timer { Interval = 1000 };
        private WebView2 browser;
        /// <summary>
        /// Set for the whole of OpenAsync, so clicks that arrive while an open is awaiting return
        /// at once instead of starting a second open.
        /// </summary>
        private bool opening;
        private bool closing;
        /// <summary>
        /// Latched by SessionStillCurrent and never cleared, so a stale window cannot navigate
        /// again.
        /// </summary>
        private bool stopped;

        public SessionBrowserWindow(string route, string baseUrl, string account, bool is138, CookieContainer cookies, Func<bool> sessionIsCurrent, bool closeWhenStale) {
            // Same folder-safe route name as the navigation window.
            this.route = Regex.Replace(route ?? "default", @"[^A-Za-z0-9_-]", "_");
            // May be null; OpenAsync then only reports the invalid address and never reaches the
            // cookie copy or navigation that use it.
            baseUri = NavigationWindow.NormalizeUrl(baseUrl);
            // The member page the desktop itself reads after login on each platform.
            memberPath = is138 ? "/member/index" : "/Home/Index";
            this.cookies = cookies;
            this.sessionIsCurrent = sessionIsCurrent;
            this.closeWhenStale = closeWhenStale;
            Text = "网页浏览 · " + account; StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1180, 800); MinimumSize = new Size(800, 600);
            Font = new Font("Microsoft YaHei UI", 9);

            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(8) };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Controls.Add(root);
            FlowLayoutPanel top = new FlowLayoutPanel { Dock = DockStyle.Fill };
            Button back = new Button { Text = "后退", AutoSize = true };
            Button refresh = new Button { Text = "刷新", AutoSize = true };
            Button home = new Button { Text = "会员首页", AutoSize = true };
            Button repair = new Button { Text = "安装/修复浏览器组件", AutoSize = true };
            top.Controls.Add(back); top.Controls.Add(refresh); top.Controls.Add(home); top.Controls.Add(repair);
            root.Controls.Add(top, 0, 0);
            root.Controls.Add(status, 0, 1);
            root.Controls.Add(browserPanel, 0, 2);

            status.Text = "正在准备助手内浏览器…";
            back.Click += delegate { if (browser != null && browser.CoreWebView2 != null && browser.CanGoBack) browser.GoBack(); };
            // Without a ready browser, refresh and the member page button retry the whole open.
            refresh.Click += async delegate { if (browser != null && browser.CoreWebView2 != null) browser.Reload(); else await OpenAsync(); };
            home.Click += async delegate { await OpenAsync(); };
            repair.Click += async delegate {
                // Ignored while an open is running; the button stays disabled during the install
                // and is re-enabled only if it still exists.
                if (opening) return; repair.Enabled = false;
                try { await BrowserRuntime.InstallAsync(this, Report); }
                finally { if (!repair.IsDisposed) repair.Enabled = true; }
            };
            sessionTimer.Tick += delegate { SessionStillCurrent(); };
            // The session check runs from the first moment, so a window whose browser never
            // started still goes away with the session.
            Shown += async delegate { sessionTimer.Start(); await OpenAsync(); };
            // Set before the form is gone, so Report and pending OpenAsync continuations stop
            // touching controls from here on.
            FormClosing += delegate { closing = true; sessionTimer.Stop(); };
            FormClosed += delegate { sessionTimer.Dispose(); if (browser != null) browser.Dispose(); };
            AssistantNativeTheme.Apply(this);
        }

        private void Report(string message) {
            // Async continuations can finish after closing has begun, so late messages are dropped
            // rather than written to a closing form.
            if (!closing && !IsDisposed) status.Text = message;
        }

        /// <summary>
        /// Once the desktop's session is no longer the one this window was opened with, the window
        /// closes (or, when it was asked to stay, drops its browser) and never navigates again.
        /// </summary>
        private bool SessionStillCurrent() {
            // Once stopped, the answer stays false without calling the callback again.
            if (stopped) return false;
            if (sessionIsCurrent()) return true;
            stopped = true; sessionTimer.Stop();
            // Close is skipped when a close is already under way, such as a check that runs during
            // FormClosing.
            if (closeWhenStale) { if (!closing) Close(); return false; }
            DropBrowser();
            Report("助手登录已变化，网页浏览已停止；请在助手重新点击网页浏览。");
            return false;
        }

        private void DropBrowser() {
            // Called on a session change or a failed open; afterwards browser is null, so the next
            // OpenAsync builds a fresh control.
            if (browser == null) return;
            browserPanel.Controls.Remove(browser);
            browser.Dispose();
            browser = null;
        }

        private async System.Threading.Tasks.Task OpenAsync() {
            // The session check comes last in this test, so an overlapping or closing call returns
            // without polling the callback.
            if (opening || closing || !SessionStillCurrent()) return;
            if (baseUri == null) { status.Text = "盘口地址无效，无法打开网页浏览。"; return; }
            opening = true;
            try {
                if (!await BrowserRuntime.EnsureAsync(this, Report)) {
                    Report("未安装浏览器组件；点击刷新可重试。官方下载：" + BrowserRuntime.HelpUrl);
                    return;
                }
                // EnsureAsync may await for a long time, so the closing and session checks are
                // repeated before any browser is built.
                if (closing || !SessionStillCurrent()) return;
                // The browser is reused across refreshes; a new one is built only on the first
                // open or after DropBrowser cleared it.
                if (browser == null) {
                    browser = new WebView2 { Dock = DockStyle.Fill };
                    browserPanel.Controls.Add(browser);
                    // Captures this instance; if DropBrowser runs during an await, browser no
                    // longer matches and the open stops instead of setting up a disposed control.
                    WebView2 activeBrowser = browser;
                    // The profile folder survives across windows for the same route.
                    string profile = Path.Combine(DataDirectory(), "session-browser", route);
                    // A null executable folder makes WebView2 use the installed runtime with this
                    // profile as its user data folder.
                    CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, profile, null);
                    if (closing || stopped || !ReferenceEquals(activeBrowser, browser) || activeBrowser.IsDisposed) return;
                    await activeBrowser.EnsureCoreWebView2Async(environment);
                    if (closing || stopped || !ReferenceEquals(activeBrowser, browser) || activeBrowser.IsDisposed) return;
                    // Autofill and password saving are off, so the shared profile does not keep
                    // entered credentials.
                    activeBrowser.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
                    activeBrowser.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
                    activeBrowser.CoreWebView2.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs e) {
                        // Pop-ups are marked handled and opened in this same view, and only when
                        // the address normalizes and the session is still current.
                        e.Handled = true; Uri popup = NavigationWindow.NormalizeUrl(e.Uri);
                        if (popup != null && !closing && SessionStillCurrent()) activeBrowser.CoreWebView2.Navigate(popup.AbsoluteUri);
                    };
                    activeBrowser.CoreWebView2.NavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs e) {
                        // Any address NormalizeUrl rejects is cancelled, and so is every
                        // navigation after the session has changed.
                        if (NavigationWindow.NormalizeUrl(e.Uri) == null || !SessionStillCurrent()) e.Cancel = true;
                    };
                    activeBrowser.CoreWebView2.NavigationCompleted += delegate(object sender, CoreWebView2NavigationCompletedEventArgs e) {
                        // Skipped once stopped, so the session-changed message is not overwritten
                        // by a late load result.
                        if (!stopped) Report(e.IsSuccess ? "已使用助手当前登录打开盘口页面。" : "页面加载未完成：" + e.WebErrorStatus + "；可点击刷新重试。");
                    };
                    // Downloads are always cancelled and every permission request is denied.
                    activeBrowser.CoreWebView2.DownloadStarting += delegate(object sender, CoreWebView2DownloadStartingEventArgs e) { e.Cancel = true; };
                    activeBrowser.CoreWebView2.PermissionRequested += delegate(object sender, CoreWebView2PermissionRequestedEventArgs e) { e.State = CoreWebView2PermissionState.Deny; };
                }
                // The profile outlives the window, so cookies of an earlier session are dropped
                // before the current session's cookies for this address are copied in.
                CoreWebView2CookieManager manager = browser.CoreWebView2.CookieManager;
                manager.DeleteAllCookies();
                // GetCookies returns only the cookies the container would send to baseUri, so
                // other sites' cookies are not copied.
                if (cookies != null) foreach (Cookie cookie in cookies.GetCookies(baseUri)) {
                    // A cookie with no domain is bound to the base host, and one with no path to
                    // "/".
                    CoreWebView2Cookie copy = manager.CreateCookie(cookie.Name, cookie.Value, String.IsNullOrEmpty(cookie.Domain) ? baseUri.Host : cookie.Domain, String.IsNullOrEmpty(cookie.Path) ? "/" : cookie.Path);
                    copy.IsSecure = cookie.Secure; copy.IsHttpOnly = cookie.HttpOnly;
                    // CookieContainer uses DateTime.MinValue for no expiry; such cookies keep the
                    // copy's default and stay session cookies.
                    if (cookie.Expires != DateTime.MinValue) copy.Expires = cookie.Expires;
                    manager.AddOrUpdateCookie(copy);
                }
                Report("正在打开会员页，请稍候…");
                // The trailing slash is trimmed so that a base ending in "/" plus "/Home/Index"
                // does not produce a double slash.
                browser.CoreWebView2.Navigate(baseUri.AbsoluteUri.TrimEnd('/') + memberPath);
            } catch (Exception exception) {
                // A half-initialised browser is dropped so the next try builds a new one.
                DropBrowser();
                // Failure turns the exception into the status text; the next refresh or
                // member-page click starts from a clean state.
                Report(BrowserRuntime.Failure(exception));
            }
            finally { opening = false; }
        }

        /// <summary>The desktop's data folder: PAN_ASSISTANT_DATA_DIR, else PanAssistant under local application data.</summary>
        private static string DataDirectory() {
            return Environment.GetEnvironmentVariable("PAN_ASSISTANT_DATA_DIR") ??
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PanAssistant");
        }
    }
}
