/*
 * Hosts a modal WebView2 dialog where the user opens a navigation page, completes any verification
 * on it, and picks one of the login URLs the dialog collects from that page.
 * NavigationBrowser.Show runs the window and returns the chosen URL first, followed by the other
 * candidates, or an empty array. OpenEntryAsync normalizes the typed address, creates one browser
 * per origin with its own profile folder, and wires its navigation events. After each navigation
 * and on a one-second timer, ScanAsync runs an injected script; its results, like popup targets
 * and cross-host clicks, pass through AddCandidate into the list.
 */
using System;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PanAssistantNavigation {
    /// <summary>
    /// Applies a fixed light palette recursively to a control tree. Containers with children are
    /// kept in WatchedContainers so their ControlAdded handler is attached once and later-added
    /// controls are themed too; the Disposed handler removes the entry again.
    /// </summary>
    internal static class AssistantNativeTheme {
        private static readonly Color Canvas = Color.FromArgb(240, 240, 240);
        private static readonly Color Surface = Color.FromArgb(247, 247, 247);
        private static readonly Color Text = Color.FromArgb(36, 36, 36);
        private static readonly Color ButtonSurface = Color.FromArgb(236, 236, 236);
        private static readonly System.Collections.Generic.HashSet<Control> WatchedContainers =
            new System.Collections.Generic.HashSet<Control>();

        public static void Apply(Control root) {
            // A control whose type name contains WebView, in any case, is skipped together with
            // all its children, because the recursion below is never reached for it.
            if (root == null || root.IsDisposed || root.GetType().Name.IndexOf("WebView", StringComparison.OrdinalIgnoreCase) >= 0) return;
            // HashSet.Add returns false for a container that is already watched, so repeated Apply
            // calls do not stack duplicate ControlAdded handlers. Containers that have no children
            // at this point are not watched.
            if (root.HasChildren && WatchedContainers.Add(root)) {
                root.ControlAdded += delegate(object sender, ControlEventArgs e) { Apply(e.Control); };
                root.Disposed += delegate { WatchedContainers.Remove(root); };
            }
            Button button = root as Button;
            if (button != null) {
                button.BackColor = ButtonSurface;
                button.ForeColor = Text;
                button.FlatStyle = FlatStyle.Standard;
                button.UseVisualStyleBackColor = false;
            } else if (root is TextBoxBase) {
                root.BackColor = Color.White; root.ForeColor = Text;
                ((TextBoxBase)root).BorderStyle = BorderStyle.FixedSingle;
            } else if (root is ComboBox) {
                root.BackColor = Color.White; root.ForeColor = Text;
                ((ComboBox)root).FlatStyle = FlatStyle.Standard;
            } else if (root is GroupBox) {
                root.BackColor = Surface; root.ForeColor = Text;
                ((GroupBox)root).FlatStyle = FlatStyle.Standard;
            } else if (root is Form || root is Panel || root is FlowLayoutPanel || root is TableLayoutPanel) {
                // A form keeps its inherited ForeColor; panels and layout panels also get the text
                // color.
                root.BackColor = Canvas; if (!(root is Form)) root.ForeColor = Text;
            }
            // Each existing child goes through the same WebView exclusion and type checks.
            foreach (Control child in root.Controls) Apply(child);
        }
    }

    public static class NavigationBrowser {
        /// <summary>
        /// Returns SelectedUrls only when the dialog ends with OK, which ConfirmSelection sets; the
        /// close button, Escape or any other result yields an empty array. The using block disposes
        /// the window once the dialog returns.
        /// </summary>
        public static string[] Show(IWin32Window owner, string dataDirectory, string route, string defaultUrl) {
            using (NavigationWindow window = new NavigationWindow(dataDirectory, route, defaultUrl)) {
                return window.ShowDialog(owner) == DialogResult.OK ? window.SelectedUrls : new string[0];
            }
        }
    }

    public sealed class NavigationWindow : Form {
        private readonly string dataDirectory;
        private readonly string route;
        private readonly string entryFile;
        private readonly TextBox address = new TextBox { Dock = DockStyle.Fill };
        private readonly Button open = new Button { Text = "打开安全码页", AutoSize = true };
        private readonly Label status = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
        private readonly ListBox servers = new ListBox { Dock = DockStyle.Fill, HorizontalScrollbar = true };
        private readonly Panel browserPanel = new Panel { Dock = DockStyle.Fill };
        /// <summary>
        /// Rescans the page every second so links that appear only after verification are still
        /// picked up. OpenEntryAsync starts it after navigating and stops it before a new open;
        /// FormClosing stops it too.
        /// </summary>
        private readonly Timer scanTimer = new Timer { Interval = 1000 };
        private WebView2 browser;
        private Uri entryUri;
        /// <summary>
        /// Scheme, host and port that the current browser's profile was created for. An empty
        /// string forces a new browser on the next open.
        /// </summary>
        private string profileOrigin = "";
        /// <summary>
        /// opening, scanning and closing guard against re-entry, because each await lets clicks,
        /// timer ticks and navigation events run in between.
        /// </summary>
        private bool opening;
        private bool scanning;
        private bool closing;
        /// <summary>
        /// Incremented on every open, so a scan that started before a new entry page cannot add its
        /// results to the freshly cleared list.
        /// </summary>
        private int entryGeneration;
        public string[] SelectedUrls { get; private set; }
        /// <summary>
        /// Page script that returns at most 200 unique http(s) URLs, with fragments and user info
        /// excluded. It reads accesskey, data-url, data-href and href from visible elements, URLs
        /// in the body text, and readable iframes recursively. It drops static-asset paths and
        /// skips elements whose label has an exclusion word without a login or route word. A plain
        /// href also needs a login or route hint in its label, table row or path, or a label that
        /// is itself a URL.
        /// </summary>
        private const string ExtractScript = @"(() => {
          const results = [], seen = new Set();
          function add(value) {
            try {
              const u = new URL(value, location.href);
              if (!/^https?:$/.test(u.protocol) || u.username || u.password) return;
              if (/\.(?:js|css|png|jpe?g|gif|svg|ico|zip|apk|exe|pdf|woff2?)(?:$|\?)/i.test(u.pathname)) return;
              u.hash = ''; if (!seen.has(u.href)) { seen.add(u.href); results.push(u.href); }
            } catch (_) {}
          }
          function scan(doc) {
            for (const el of doc.querySelectorAll('[accesskey],a[href],[data-url],[data-href]')) {
              if (!el.getClientRects().length) continue;
              const label = (el.innerText || el.textContent || '').trim();
              if (/客服|下载|充值|推广|广告|联系我们|帮助|备用网址发布/.test(label) && !/登录|登陆|线路|进入游戏/.test(label)) continue;
              for (const attr of ['accesskey','data-url','data-href','href']) {
                const raw = el.getAttribute(attr);
                if (!raw || /^(?:javascript|data|mailto|tel|#):?/i.test(raw)) continue;
                if (attr !== 'href' && !/^(?:https?:\/\/|\/\/)/i.test(raw)) continue;
                try {
                  const u = new URL(raw, doc.baseURI);
                  // Navigation pages can contain bank/ad links. A normal anchor needs a login/route hint.
                  const context = label + ' ' + (el.closest('tr') ? el.closest('tr').innerText : '') + ' ' + u.pathname;
                  if (attr === 'href' && !/登录|登陆|线路|进入|会员|入口|站点|测速|login|server/i.test(context) && !/^https?:\/\//i.test(label)) continue;
                  add(u.href);
                } catch (_) {}
              }
            }
            const text = doc.body ? doc.body.innerText : '';
            for (const raw of (text.match(/https?:\/\/[^\s<>""'，。；、（）]+/gi) || [])) add(raw);
            for (const frame of doc.querySelectorAll('iframe')) { try { if (frame.contentDocument) scan(frame.contentDocument); } catch (_) {} }
          }
          scan(document); return results.slice(0, 200);
        })()";

        public NavigationWindow(string dataDirectory, string route, string defaultUrl) {
            this.dataDirectory = dataDirectory;
            // Every character other than letters, digits, underscore and hyphen becomes an
            // underscore, so "a/b c" turns into "a_b_c". This matters because the route becomes
            // part of a file name and a profile path; a null route becomes "default".
            this.route = Regex.Replace(route ?? "default", @"[^A-Za-z0-9_-]", "_");
            Directory.CreateDirectory(dataDirectory);
            // Stores the last entry URL opened for this route.
            entryFile = Path.Combine(dataDirectory, "navigation-" + this.route + ".txt");
            Text = "导航识别 · 助手内打开"; StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1080, 760); MinimumSize = new Size(800, 600);
            Font = new Font("Microsoft YaHei UI", 9);
            SelectedUrls = new string[0];

            // Five rows: the address bar, the status line, the browser area that takes the
            // remaining height, the candidate list, and the button strip.
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(8) };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 112));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            Controls.Add(root);

            TableLayoutPanel top = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4 };
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 122));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 65));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 65));
            Button back = new Button { Text = "后退", Dock = DockStyle.Fill };
            Button refresh = new Button { Text = "刷新", Dock = DockStyle.Fill };
            top.Controls.Add(address, 0, 0); top.Controls.Add(open, 1, 0); top.Controls.Add(back, 2, 0); top.Controls.Add(refresh, 3, 0);
            root.Controls.Add(top, 0, 0);
            root.Controls.Add(status, 0, 1);
            root.Controls.Add(browserPanel, 0, 2);
            GroupBox serverGroup = new GroupBox { Text = "本页登录网址（选择一项后应用到当前线路）", Dock = DockStyle.Fill };
            serverGroup.Controls.Add(servers); root.Controls.Add(serverGroup, 0, 3);
            // Right-to-left flow places the first-added close button at the right edge.
            FlowLayoutPanel bottom = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            Button cancel = new Button { Text = "关闭", AutoSize = true, DialogResult = DialogResult.Cancel };
            Button ok = new Button { Text = "使用选中网址", AutoSize = true };
            Button rescan = new Button { Text = "重新识别本页", AutoSize = true };
            Button repair = new Button { Text = "安装/修复浏览器组件", AutoSize = true };
            // Does nothing while an open is in progress. The button stays disabled during
            // installation and is re-enabled even if the install throws.
            repair.Click += async delegate {
                if (opening) return; repair.Enabled = false;
                // Progress messages are dropped once the form is closing or disposed.
                try { await BrowserRuntime.InstallAsync(this, delegate(string message) { if (!closing && !IsDisposed) status.Text = message; }); }
                finally { if (!repair.IsDisposed) repair.Enabled = true; }
            };
            bottom.Controls.Add(cancel); bottom.Controls.Add(ok); bottom.Controls.Add(rescan); bottom.Controls.Add(repair);
            root.Controls.Add(bottom, 0, 4);
            CancelButton = cancel;

            address.Text = defaultUrl;
            // A saved entry for this route replaces defaultUrl; any read failure keeps defaultUrl.
            try { if (File.Exists(entryFile)) address.Text = File.ReadAllText(entryFile, Encoding.UTF8).Trim(); } catch { }
            status.Text = "在下面原网页中填写安全码或完成验证，登录网址会显示在下方。";
            open.Click += async delegate { await OpenEntryAsync(); };
            address.KeyDown += async delegate(object sender, KeyEventArgs e) {
                if (e.KeyCode != Keys.Return) return; e.SuppressKeyPress = true; await OpenEntryAsync();
            };
            back.Click += delegate { if (browser != null && browser.CoreWebView2 != null && browser.CanGoBack) browser.GoBack(); };
            refresh.Click += delegate { if (browser != null && browser.CoreWebView2 != null) browser.Reload(); };
            rescan.Click += async delegate { await ScanAsync(); };
            ok.Click += delegate { ConfirmSelection(); };
            servers.DoubleClick += delegate { ConfirmSelection(); };
            scanTimer.Tick += async delegate { await ScanAsync(); };
            // A valid address opens automatically when the window first appears; otherwise the
            // address box gets focus.
            Shown += async delegate { if (NormalizeUrl(address.Text) != null) await OpenEntryAsync(); else address.Focus(); };
            // closing is set before FormClosed so that async work resuming after an await sees it
            // and stops touching the form.
            FormClosing += delegate { closing = true; scanTimer.Stop(); };
            FormClosed += delegate { scanTimer.Dispose(); if (browser != null) browser.Dispose(); };
            AssistantNativeTheme.Apply(this);
        }

        public static Uri NormalizeUrl(string value) {
            value = (value ?? "").Trim();
            if (value.Length == 0) return null;
            if (!value.Contains("://")) value = "https://" + value;
            Uri result;
            if (!Uri.TryCreate(value, UriKind.Absolute, out result) || (result.Scheme != "http" && result.Scheme != "https") || string.IsNullOrEmpty(result.Host) || !string.IsNullOrEmpty(result.UserInfo)) return null;
            return result;
        }

        /// <summary>
        /// Hashes the lower-cased scheme, host and port with SHA-256 and keeps the first 24 hex
        /// characters. This gives a fixed-length folder name per origin that contains no URL
        /// characters.
        /// </summary>
        private static string OriginKey(Uri uri) {
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(uri.GetLeftPart(UriPartial.Authority).ToLowerInvariant()))).Replace("-", "").Substring(0, 24);
        }

        private async System.Threading.Tasks.Task OpenEntryAsync() {
            if (opening || closing) return;
            Uri uri = NormalizeUrl(address.Text);
            if (uri == null) { status.Text = "请填写有效的 http 或 https 导航网址。"; return; }
            // Stopping the timer and bumping entryGeneration invalidate any running scan before
            // the browser may be replaced.
            opening = true; open.Enabled = false; scanTimer.Stop(); entryGeneration++;
            try {
                // A false result means the browser runtime is not available; the user can retry
                // with the open button.
                if (!await BrowserRuntime.EnsureAsync(this, delegate(string message) { if (!closing && !IsDisposed) status.Text = message; })) {
                    if (!closing) status.Text = "未安装浏览器组件；再次点击打开可重试。官方下载：" + BrowserRuntime.HelpUrl;
                    return;
                }
                if (closing || IsDisposed) return;
                string origin = uri.GetLeftPart(UriPartial.Authority);
                entryUri = uri; servers.Items.Clear();
                // The browser is reused only when the new URL has the same origin as the current
                // profile. Otherwise the old browser is disposed and the new one gets its own user
                // data folder under the route and origin key, which keeps cookies of different
                // origins apart.
                if (browser == null || !string.Equals(profileOrigin, origin, StringComparison.OrdinalIgnoreCase)) {
                    if (browser != null) {
                        browserPanel.Controls.Remove(browser);
                        browser.Dispose();
                    }
                    browser = new WebView2 { Dock = DockStyle.Fill };
                    browserPanel.Controls.Add(browser);
                    WebView2 activeBrowser = browser;
                    string profile = Path.Combine(dataDirectory, "navigation-browser", route, OriginKey(uri));
                    CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, profile, null);
                    // After each await, the open is abandoned if the form is closing or a newer
                    // browser has replaced this one.
                    if (closing || !ReferenceEquals(activeBrowser, browser) || activeBrowser.IsDisposed) return;
                    await activeBrowser.EnsureCoreWebView2Async(environment);
                    if (closing || !ReferenceEquals(activeBrowser, browser) || activeBrowser.IsDisposed) return;
                    // Recorded only after the core has finished initializing.
                    profileOrigin = origin;
                    activeBrowser.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
                    activeBrowser.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
                    // Popups never open a window: a valid target is added as a candidate and then
                    // loaded in this same browser.
                    activeBrowser.CoreWebView2.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs e) {
                        e.Handled = true; Uri popup = NormalizeUrl(e.Uri);
                        if (popup == null || closing) return; AddCandidate(popup.AbsoluteUri); activeBrowser.CoreWebView2.Navigate(popup.AbsoluteUri);
                    };
                    activeBrowser.CoreWebView2.NavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs e) {
                        // Cancels navigation to anything NormalizeUrl rejects, such as non-http
                        // schemes. User-initiated, non-redirected navigations to a host other than
                        // the entry page's are offered as candidates.
                        Uri next = NormalizeUrl(e.Uri); if (next == null) { e.Cancel = true; return; }
                        if (e.IsUserInitiated && !e.IsRedirected && entryUri != null && next.Host != entryUri.Host) AddCandidate(next.AbsoluteUri);
                    };
                    activeBrowser.CoreWebView2.NavigationCompleted += async delegate(object sender, CoreWebView2NavigationCompletedEventArgs e) {
                        if (closing) return;
                        status.Text = e.IsSuccess ? "页面已打开：请在原网页完成验证，选择下方登录网址。" : "页面加载未完成：" + e.WebErrorStatus + "；可点击刷新重试。";
                        // Each completed navigation, successful or not, triggers an immediate scan
                        // in addition to the timer.
                        await ScanAsync();
                    };
                    // Downloads are cancelled here, and the next handler denies every permission
                    // request.
                    activeBrowser.CoreWebView2.DownloadStarting += delegate(object sender, CoreWebView2DownloadStartingEventArgs e) { e.Cancel = true; };
                    activeBrowser.CoreWebView2.PermissionRequested += delegate(object sender, CoreWebView2PermissionRequestedEventArgs e) { e.State = CoreWebView2PermissionState.Deny; };
                }
                if (closing) return;
                // Saving the normalized entry makes the next window for this route start with it.
                address.Text = uri.AbsoluteUri; File.WriteAllText(entryFile, uri.AbsoluteUri, Encoding.UTF8);
                status.Text = "正在助手内打开导航页，请稍候…";
                browser.CoreWebView2.Navigate(uri.AbsoluteUri); scanTimer.Start();
            } catch (Exception exception) {
                profileOrigin = "";
                if (browser != null) {
                    browserPanel.Controls.Remove(browser);
                    browser.Dispose();
                    browser = null;
                }
                if (!closing) status.Text = BrowserRuntime.Failure(exception);
            }
            finally { opening = false; if (!closing) open.Enabled = true; }
        }

        private async System.Threading.Tasks.Task ScanAsync() {
            // Skipped while an open is in progress, while another scan runs, or when no
            // initialized browser exists, so timer ticks and navigation completions never overlap.
            if (opening || scanning || closing || browser == null || browser.CoreWebView2 == null) return;
            scanning = true;
            WebView2 activeBrowser = browser;
            int generation = entryGeneration;
            try {
                string rawResult = await activeBrowser.ExecuteScriptAsync(ExtractScript);
                // Results are discarded if the browser was replaced or a new entry was opened
                // while the script ran.
                if (closing || !ReferenceEquals(activeBrowser, browser) || activeBrowser.IsDisposed || generation != entryGeneration) return;
                // ExecuteScriptAsync returns the script's value as JSON, here an array of strings.
                string[] urls = new JavaScriptSerializer().Deserialize<string[]>(rawResult);
                if (urls != null) foreach (string url in urls) AddCandidate(url);
            } catch { } finally { scanning = false; }
        }

        /// <summary>
        /// Rejects invalid URLs, the entry page itself, and static-asset paths. The entry
        /// comparison ignores the query and a trailing slash, so a link to the entry page with only
        /// a query added is skipped. The fragment is dropped, and duplicates are matched
        /// case-insensitively. The first item added becomes selected, so the list always has a
        /// selection once it is non-empty.
        /// </summary>
        private void AddCandidate(string value) {
            Uri url = NormalizeUrl(value);
            if (url == null || entryUri == null || url.GetLeftPart(UriPartial.Path).TrimEnd('/') == entryUri.GetLeftPart(UriPartial.Path).TrimEnd('/')) return;
            if (Regex.IsMatch(url.AbsolutePath, @"\.(js|css|png|jpe?g|gif|svg|ico|apk|exe|zip|pdf)$", RegexOptions.IgnoreCase)) return;
            string candidate = url.GetLeftPart(UriPartial.Path) + url.Query;
            if (servers.Items.Cast<object>().Any(delegate(object item) { return string.Equals(item.ToString(), candidate, StringComparison.OrdinalIgnoreCase); })) return;
            servers.Items.Add(candidate); if (servers.SelectedIndex < 0) servers.SelectedIndex = 0;
        }

        /// <summary>
        /// Puts the selected item first and every other listed URL after it in list order. It then
        /// closes with OK, which NavigationBrowser.Show turns into its return value.
        /// </summary>
        private void ConfirmSelection() {
            if (servers.SelectedItem == null) { status.Text = "尚未选择登录网址，请先在页面完成验证或点击登录线路。"; return; }
            string selected = servers.SelectedItem.ToString();
            SelectedUrls = new[] { selected }.Concat(servers.Items.Cast<object>().Where(delegate(object item) { return item.ToString() != selected; }).Select(delegate(object item) { return item.ToString(); })).ToArray();
            DialogResult = DialogResult.OK; Close();
        }
    }
}
