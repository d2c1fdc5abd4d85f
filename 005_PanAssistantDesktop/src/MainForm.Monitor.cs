using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PanAssistantDesktop
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// One health pass of a member page: the current server, then the candidates of its list,
        /// each answered within 3 s. Any HTTP answer counts as reachable; an error status is kept
        /// in the error text beside the latency.
        /// </summary>
        private sealed class RouteProbe
        {
            internal MemberPageScope Scope;
            internal string currentServer, probeError, switchFromBase, switchAccount;
            internal CookieContainer switchFromCookies;
            internal List<string> candidates;
            internal string[] candidateErrors;
            internal int[] latencies;

            internal int ProbeCurrentServer()
            {
                string error;
                int latency = Probe(currentServer, out error);
                probeError = error;
                return latency;
            }

            internal int[] ProbeCandidateServers()
            {
                var latencies = new int[candidates.Count];
                var errors = new string[candidates.Count];
                Parallel.For(0, candidates.Count, index => latencies[index] = Probe(candidates[index], out errors[index]));
                candidateErrors = errors;
                return latencies;
            }

            internal bool IsReachableCandidate(int position) { return latencies[position] >= 0; }

            internal int CandidateLatency(int position) { return latencies[position]; }

            private static int Probe(string server, out string error)
            {
                error = "";
                var watch = Stopwatch.StartNew();
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create(server);
                    request.Timeout = 3000; request.ReadWriteTimeout = 3000; request.AllowAutoRedirect = false;
                    using (var response = (HttpWebResponse)request.GetResponse()) return (int)watch.ElapsedMilliseconds;
                }
                catch (WebException ex) when (ex.Response is HttpWebResponse)
                {
                    using (var response = (HttpWebResponse)ex.Response) error = "http-" + ((int)response.StatusCode).ToString();
                    return (int)watch.ElapsedMilliseconds;
                }
                catch (Exception ex)
                {
                    error = DescribeNetworkFailure(ex);
                    return -1;
                }
            }
        }

        /// <summary>Carries the page's login to one reachable candidate of a probe.</summary>
        private sealed class SessionReuseAttempt
        {
            internal RouteProbe Probe;
            internal int position;

            internal SessionReuseResult TryReuseSession()
            {
                return Probe.Scope.owner.TryReuseAuthenticatedSession(Probe.candidates[position], Probe.switchAccount, Probe.switchFromCookies, IsSgwinPlatform(Probe.Scope.platform), Probe.switchFromBase);
            }
        }
    }
}
