using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PanAssistantDesktop
{
    public sealed partial class MainForm : Form
    {
        private sealed partial class MemberPageScope
        {
            /// <summary>
            /// "导航识别": opens the navigation window for the chosen site choice; the login
            /// addresses picked there go into this line's server list. An automatic start opens
            /// nothing over another line's page.
            /// </summary>
            internal async void StartSiteObservation(int siteIndex, bool automatic)
            {
                if (automatic && !page.Visible) return;
                await ObserveNavigationAsync(siteIndex, "");
            }

            /// <summary>
            /// "获取网址": the same navigation window, first showing the line's active address
            /// unless the site choice already has a saved navigation page. The toolbar buttons
            /// stay disabled while it is open and return to their earlier state.
            /// </summary>
            internal async void RefreshRouteAccess(string routeLine, string activeUrl, Button speedButton, Button refreshButton, int siteIndex, DataGridView serverGrid, Action refreshServerTable)
            {
                bool speedEnabled = speedButton.Enabled;
                speedButton.Enabled = false; refreshButton.Enabled = false;
                try { await ObserveNavigationAsync(siteIndex, activeUrl); }
                finally
                {
                    if (!speedButton.IsDisposed) speedButton.Enabled = speedEnabled;
                    if (!refreshButton.IsDisposed) refreshButton.Enabled = true;
                }
                if (!page.IsDisposed) refreshServerTable();
            }

            private async Task ObserveNavigationAsync(int siteIndex, string defaultUrl)
            {
                if (loginInProgress | captchaLoading | manualRouteSwitchInProgress | switchingRoute) { accountStatus.Text = "线路正在处理，请稍后再识别网址"; accountStatus.ForeColor = UiWarning; return; }
                string[] urls;
                try
                {
                    // Loaded by reflection from the application folder, as the session browser
                    // is; one saved navigation page per line and site choice.
                    string assemblyPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PanAssistant.Navigation.dll");
                    Type browserType = Assembly.LoadFrom(assemblyPath).GetType("PanAssistantNavigation.NavigationBrowser", true);
                    urls = (string[])browserType.GetMethod("Show").Invoke(null, new object[] { owner, owner.DataDirectory, routeLine + "_site" + (siteIndex + 1), defaultUrl ?? "" });
                }
                catch (Exception ex) { Exception browserError = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex; MessageBox.Show(owner, "无法打开导航识别：" + browserError.Message, "导航识别", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
                if (urls.Length == 0 || page.IsDisposed) return;
                // The chosen address comes first; a paste takes at most 50 addresses.
                string text = string.Join("\n", urls.Take(50));
                // Filled in as a bulk paste is: added beside the active server while logged in,
                // otherwise the list is replaced and the chosen address selected.
                try { switchingRoute = true; if (accountLoggedIn) owner.ImportServerUrls(routeLine, serverGrid, text, false); else owner.ReplaceServerUrls(routeLine, serverGrid, text, true); }
                catch (Exception ex) { accountStatus.Text = ex.Message; accountStatus.ForeColor = UiWarning; return; }
                finally { switchingRoute = false; }
                resetServerAddressEditorMarkers();
                forceRefreshServerEditor = true;
                try { refreshServerEditor(); }
                finally { forceRefreshServerEditor = false; }
                accountStatus.Text = "已将导航识别的网址填入服务器列表"; accountStatus.ForeColor = UiText;
                owner.Log(profile.Note + " 导航识别：已填入 " + Math.Min(urls.Length, 50) + " 条登录网址");
                if (!accountLoggedIn && page.Visible) await loadLoginCaptcha(true);
            }
        }
    }
}
