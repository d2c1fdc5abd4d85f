using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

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

namespace PanAssistantDesktop
{
    internal static class PendingIssues
    {
        internal const string Upstream = "Upstream platforms: sessions, account pages, 166 statistics, and 138/166 stand-ins";
        internal const string Login = "Upstream login with the captcha read by the OCR worker; auto-login and reconnect";
        internal const string Submission = "Upstream submission: 138 and 166 submitters, ledgers, settlement polling, odds preparation";
    }

    public sealed class UpstreamProtocolCaptureResult { public string Folder; }

    public static class UpstreamProtocolInspector
    {
        public static UpstreamProtocolCaptureResult Capture138(string baseUrl, CookieContainer cookies, string folder) { throw new NotImplementedException(PendingIssues.Submission); }
    }

    public sealed partial class MainForm
    {
        private sealed partial class ao
        {
            internal Task<bool> LoadLoginCaptchaAsync(bool manual) { throw new NotImplementedException(PendingIssues.Login); }
            internal Task<bool> ScheduleAccountRefresh(int delay) { throw new NotImplementedException(PendingIssues.Login); }
            internal UpstreamSubmissionResult SubmitRoomOrderUpstream(RoomOrder order, int generation) { throw new NotImplementedException(PendingIssues.Submission); }
            internal IDictionary<string, UpstreamSubmissionResult> SubmitRoomOrdersUpstreamBatch(IList<RoomOrder> orders, int generation) { throw new NotImplementedException(PendingIssues.Submission); }
            internal UpstreamSubmissionResult SubmitRoomOrder166Upstream(RoomOrder order, int generation) { throw new NotImplementedException(PendingIssues.Submission); }
            internal IDictionary<string, UpstreamSubmissionResult> SubmitRoomOrders166UpstreamBatch(IList<RoomOrder> orders, int generation) { throw new NotImplementedException(PendingIssues.Submission); }
            internal Task PollAssistantUpstreamSettlementsAsync(string routeLine, int generation) { throw new NotImplementedException(PendingIssues.Submission); }
            internal Task RefreshAccountAfterSubmission(int generation, int authorizationGeneration) { throw new NotImplementedException(PendingIssues.Submission); }
            internal Task<Capture166Result> Capture166Async() { throw new NotImplementedException(PendingIssues.Submission); }
        }

        private sealed class Capture166Result { public bool Succeeded; public string Message; }
    }
}
