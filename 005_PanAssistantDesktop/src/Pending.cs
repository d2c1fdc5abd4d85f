using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using PanAssistant.Services;

// Placeholders owned by open issues (shared/PLAN.md): each throws with the title of the issue that
// replaces it with real behaviour.
namespace PanAssistantDesktop
{
    public sealed class Upstream138Submitter
    {
        const string Issue = "Upstream submission: 138 and 166 submitters, ledgers, settlement polling, odds preparation";
        private readonly string ledgerPath;
        public Upstream138Submitter(string ledgerPath) { this.ledgerPath = ledgerPath; }
        public UpstreamSubmissionResult Submit(RoomOrder order, AssistantRoute route, string baseUrl, CookieContainer cookies, Dictionary<string, string> catalog) { throw new NotImplementedException(Issue); }
        public IDictionary<string, UpstreamSubmissionResult> SubmitBatch(IList<RoomOrder> orders, AssistantRoute route, string baseUrl, CookieContainer cookies, Dictionary<string, string> catalog) { throw new NotImplementedException(Issue); }
        public IList<UpstreamSettlementUpdate> PollSettlements(string baseUrl, CookieContainer cookies) { throw new NotImplementedException(Issue); }
    }

    public sealed class Upstream166Submitter
    {
        const string Issue = "Upstream submission: 138 and 166 submitters, ledgers, settlement polling, odds preparation";
        private readonly string ledgerPath;
        public Upstream166Submitter(string ledgerPath) { this.ledgerPath = ledgerPath; }
        public UpstreamSubmissionResult Submit(RoomOrder order, AssistantRoute route, string baseUrl, CookieContainer cookies, Dictionary<string, string> catalog) { throw new NotImplementedException(Issue); }
        public IDictionary<string, UpstreamSubmissionResult> SubmitBatch(IList<RoomOrder> orders, AssistantRoute route, string baseUrl, CookieContainer cookies, Dictionary<string, string> catalog) { throw new NotImplementedException(Issue); }
        public void RefreshPreparedOdds(AssistantRoute route, string baseUrl, CookieContainer cookies, Dictionary<string, string> catalog) { throw new NotImplementedException(Issue); }
    }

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

namespace PanAssistant.Services
{
    public sealed class Account166Totals { public decimal? Balance, Unsettled, Profit, Turnover; public int? Count; public bool Fresh; public DateTime ReportAt; }

    public static class Account166Statistics
    {
        public static Account166Totals Refresh(string dataDirectory, string baseUrl, string user, string day, DateTime utcNow, Func<string> query, Func<string> accountReport, Func<string, string> pendingReport) { throw new NotImplementedException(PanAssistantDesktop.PendingIssues.Upstream); }
    }

    public static class Upstream166Protocol
    {
        public static string ReadQuery(string baseUrl, CookieContainer cookies, string lottery, string action, Dictionary<string, string> fields, string key) { throw new NotImplementedException(PanAssistantDesktop.PendingIssues.Upstream); }
        public static string ReadAccountReport(string baseUrl, CookieContainer cookies, string day) { throw new NotImplementedException(PanAssistantDesktop.PendingIssues.Upstream); }
        public static string ReadPendingReport(string baseUrl, CookieContainer cookies, string start) { throw new NotImplementedException(PanAssistantDesktop.PendingIssues.Upstream); }
    }

    public static class UpstreamRouteSession
    {
        public static Uri Origin(string server) { throw new NotImplementedException(PanAssistantDesktop.PendingIssues.Upstream); }
        public static CookieContainer CopyForCandidate(string sourceBaseUrl, string candidate, CookieContainer cookies) { throw new NotImplementedException(PanAssistantDesktop.PendingIssues.Upstream); }
        public static string ReadProtectedPage(string baseUrl, string path, CookieContainer cookies) { throw new NotImplementedException(PanAssistantDesktop.PendingIssues.Upstream); }
    }
}

namespace PanAssistantDesktop
{
    internal static class PendingIssues
    {
        internal const string Upstream = "Upstream platforms: sessions, account pages, 166 statistics, and 138/166 stand-ins";
        internal const string Login = "Upstream login with the captcha read by the OCR worker; auto-login and reconnect";
        internal const string Monitor = "Member page: route health monitor, failover, switching to a backup address, session reuse";
        internal const string Submission = "Upstream submission: 138 and 166 submitters, ledgers, settlement polling, odds preparation";
        internal const string History = "History window of a line: AssistantHistoryForm, business calendar, bet listing and retransfer";
        internal const string Browser = "Browser windows (003): SessionBrowserWindow, RuntimeDownloadClient, and joining them to the member page";
    }

    public sealed class UpstreamProtocolCaptureResult { public string Folder; }

    public static class UpstreamProtocolInspector
    {
        public static UpstreamProtocolCaptureResult Capture138(string baseUrl, CookieContainer cookies, string folder) { throw new NotImplementedException(PendingIssues.Submission); }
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
        private static string SafeEndpoint(string url) { throw new NotImplementedException(PendingIssues.Upstream); }
        private static string DescribeNetworkFailure(Exception error) { throw new NotImplementedException(PendingIssues.Upstream); }
        private static string ProbeFailureText(string error) { throw new NotImplementedException(PendingIssues.Upstream); }
        private static void ConfigureRequest(HttpWebRequest request, CookieContainer cookies) { throw new NotImplementedException(PendingIssues.Upstream); }
        private static string HttpGetText(string url, CookieContainer cookies, out string finalUrl) { throw new NotImplementedException(PendingIssues.Upstream); }
        private static int ExtractJsonInt(string json, string name, int fallback) { throw new NotImplementedException(PendingIssues.Upstream); }
        private static string ExtractJsonString(string json, string name) { throw new NotImplementedException(PendingIssues.Upstream); }
        private static string FirstJsonValue(string json, string[] names, string fallback) { throw new NotImplementedException(PendingIssues.Upstream); }
        private static string NormalizeNumber(string value) { throw new NotImplementedException(PendingIssues.Upstream); }
        private static void Apply138AccountEndpoint(AccountSnapshot snapshot, string html) { throw new NotImplementedException(PendingIssues.Upstream); }
        private static decimal? ExtractBetReportTotal(string html) { throw new NotImplementedException(PendingIssues.Upstream); }
        private static string ExactLabeledValue(string text, string[] labels, string pattern) { throw new NotImplementedException(PendingIssues.Upstream); }
        private static string ExactGameName(string text) { throw new NotImplementedException(PendingIssues.Upstream); }
        private static List<string> Extract138AvailableGames(string html) { throw new NotImplementedException(PendingIssues.Upstream); }
        private static List<string> ExtractAvailableGames(string text) { throw new NotImplementedException(PendingIssues.Upstream); }
        private static Dictionary<string, string> Extract138LotteryCatalog(string html) { throw new NotImplementedException(PendingIssues.Upstream); }
        private void ShowAssistantHistory(string routeLine) { throw new NotImplementedException(PendingIssues.History); }
        private Task<string> PerformLineTransfer(string routeLine, string orderId, string ticket, bool manual) { throw new NotImplementedException(PendingIssues.History); }
        private Task<string> FetchLineBetListing(string routeLine, int pageIndex, int pageSize) { throw new NotImplementedException(PendingIssues.History); }
        private Task<string> GetLineBetListingPage(string routeLine, int pageIndex, int count) { throw new NotImplementedException(PendingIssues.History); }
        private Task<string> GetLineBetOrderMessage(string routeLine, string localId) { throw new NotImplementedException(PendingIssues.History); }
        private void StartSiteObservation(int siteIndex, bool refresh) { throw new NotImplementedException(PendingIssues.Browser); }
        private void RefreshRouteAccess(string routeLine, string activeUrl, Button speedButton, Button refreshButton, int siteIndex, DataGridView serverGrid, Action refreshServerTable) { throw new NotImplementedException(PendingIssues.Browser); }

        private sealed partial class ao
        {
            internal Task<bool> LoadLoginCaptchaAsync(bool manual) { throw new NotImplementedException(PendingIssues.Login); }
            internal Task<bool> ScheduleAccountRefresh(int delay) { throw new NotImplementedException(PendingIssues.Login); }
            internal AccountSnapshot GetSg138AccountSnapshot(string baseUrl, string username, CookieContainer cookies) { throw new NotImplementedException(PendingIssues.Upstream); }
            internal AccountSnapshot GetAccountSnapshot(string baseUrl, string username, CookieContainer cookies) { throw new NotImplementedException(PendingIssues.Upstream); }
            internal SessionWatchdogResult ProbeSessionWatchdog(string baseUrl, CookieContainer cookies) { throw new NotImplementedException(PendingIssues.Upstream); }
            internal SessionReuseResult TryReuseCookiesOnce(string target) { throw new NotImplementedException(PendingIssues.Monitor); }
            internal UpstreamSubmissionResult SubmitRoomOrderUpstream(RoomOrder order, int generation) { throw new NotImplementedException(PendingIssues.Submission); }
            internal IDictionary<string, UpstreamSubmissionResult> SubmitRoomOrdersUpstreamBatch(IList<RoomOrder> orders, int generation) { throw new NotImplementedException(PendingIssues.Submission); }
            internal UpstreamSubmissionResult SubmitRoomOrder166Upstream(RoomOrder order, int generation) { throw new NotImplementedException(PendingIssues.Submission); }
            internal IDictionary<string, UpstreamSubmissionResult> SubmitRoomOrders166UpstreamBatch(IList<RoomOrder> orders, int generation) { throw new NotImplementedException(PendingIssues.Submission); }
            internal Task PollAssistantUpstreamSettlementsAsync(string routeLine, int generation) { throw new NotImplementedException(PendingIssues.Submission); }
            internal Task RefreshAccountAfterSubmission(int generation, int authorizationGeneration) { throw new NotImplementedException(PendingIssues.Submission); }
            internal Task<Capture166Result> Capture166Async() { throw new NotImplementedException(PendingIssues.Submission); }
        }

        private sealed class Capture166Result { public bool Succeeded; public string Message; }

        private sealed class RouteProbe
        {
            internal ao Scope;
            internal string currentServer, probeError, switchFromBase, switchAccount;
            internal CookieContainer switchFromCookies;
            internal List<string> candidates;
            internal string[] candidateErrors;
            internal int[] speeds;
            internal int ProbeCurrentServer() { throw new NotImplementedException(PendingIssues.Monitor); }
            internal int[] ProbeCandidateServers() { throw new NotImplementedException(PendingIssues.Monitor); }
            internal bool IsReachableCandidate(int position) { throw new NotImplementedException(PendingIssues.Monitor); }
            internal int CandidateLatency(int position) { throw new NotImplementedException(PendingIssues.Monitor); }
        }

        private sealed class SessionReuseAttempt
        {
            internal RouteProbe Probe;
            internal int position;
            internal SessionReuseResult TryReuseSession() { throw new NotImplementedException(PendingIssues.Monitor); }
        }
    }
}
