using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

// Placeholders owned by open issues (shared/PLAN.md): each throws with the title of the issue that
// replaces it with real behaviour.
namespace PanAssistantDesktop
{
    public sealed class UpstreamAccountLease : IDisposable
    {
        public int Generation, AuthorizationGeneration;
        public void Dispose() { }
    }

    public sealed class UpstreamReconnectPolicy
    {
        const string Issue = "Upstream login with the captcha read by the OCR worker; auto-login and reconnect";
        public bool Suspended { get { throw new NotImplementedException(Issue); } }
        public void SessionLost(DateTime utcNow) { throw new NotImplementedException(Issue); }
    }
}

namespace PanAssistantDesktop
{
    internal static class PendingIssues
    {
        internal const string Upstream = "Upstream platforms: sessions, account pages, 166 statistics, and 138/166 stand-ins";
        internal const string Login = "Upstream login with the captcha read by the OCR worker; auto-login and reconnect";
    }

    public sealed partial class MainForm
    {
        private sealed partial class ao
        {
            internal Task<bool> LoadLoginCaptchaAsync(bool manual) { throw new NotImplementedException(PendingIssues.Login); }
            internal Task<bool> ScheduleAccountRefresh(int delay) { throw new NotImplementedException(PendingIssues.Login); }
        }
    }
}
