using System;
using System.Net;
using System.Windows.Forms;

namespace PanAssistantNavigation {
    public sealed class SessionBrowserWindow : Form {
        public SessionBrowserWindow(string route, string baseUrl, string account, bool is138, CookieContainer cookies, Func<bool> sessionIsCurrent, bool ownsCookies) {
            throw new NotImplementedException("Browser windows (003): SessionBrowserWindow, RuntimeDownloadClient, and joining them to the member page");
        }
    }
}
