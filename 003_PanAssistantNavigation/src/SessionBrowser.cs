/*
 * Opens a modeless SessionBrowserWindow for a route, base URL and account, passes the cookie
 * container and the sessionIsCurrent callback through, and returns the shown form to the caller.
 */
using System;
using System.Net;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PanAssistantNavigation {
    public static class SessionBrowser {
        public static Form Open(IWin32Window owner, string route, string baseUrl, string account, bool is138, CookieContainer cookies, Func<bool> sessionIsCurrent) {
            SessionBrowserWindow window = new SessionBrowserWindow(route, baseUrl, account, is138, cookies, sessionIsCurrent, true);
            window.Show(owner);
            return window;
        }
    }
}
