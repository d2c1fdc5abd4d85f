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
        internal const string History = "History window of a line: AssistantHistoryForm, business calendar, bet listing and retransfer";
    }

    public sealed class AssistantBusinessCalendar
    {
        public static AssistantBusinessCalendar Default() { throw new NotImplementedException(PendingIssues.History); }
    }

    public sealed class AssistantHistoryForm : Form
    {
        public AssistantHistoryForm(string dataDirectory, string accountKey, string lineId, string provider, Func<string, string, Task<string>> transfer, Func<int, int, Task<string>> listing, Func<int, Task<string>> listingPage, Func<string, Task<string>> orderMessage) { throw new NotImplementedException(PendingIssues.History); }
        public static string AccountKeyFor(AssistantBusinessCalendar calendar, string dataDirectory, AssistantLineProfile profile) { throw new NotImplementedException(PendingIssues.History); }
        public Task LoadCurrentDayAsync() { throw new NotImplementedException(PendingIssues.History); }
    }

    public sealed partial class MainForm
    {
        private void ShowAssistantHistory(string routeLine) { throw new NotImplementedException(PendingIssues.History); }
        private Task<string> PerformLineTransfer(string routeLine, string orderId, string ticket, bool manual) { throw new NotImplementedException(PendingIssues.History); }
        private Task<string> FetchLineBetListing(string routeLine, int pageIndex, int pageSize) { throw new NotImplementedException(PendingIssues.History); }
        private Task<string> GetLineBetListingPage(string routeLine, int pageIndex, int count) { throw new NotImplementedException(PendingIssues.History); }
        private Task<string> GetLineBetOrderMessage(string routeLine, string localId) { throw new NotImplementedException(PendingIssues.History); }

        private sealed partial class ao
        {
            internal Task<bool> LoadLoginCaptchaAsync(bool manual) { throw new NotImplementedException(PendingIssues.Login); }
            internal Task<bool> ScheduleAccountRefresh(int delay) { throw new NotImplementedException(PendingIssues.Login); }
        }
    }
}
