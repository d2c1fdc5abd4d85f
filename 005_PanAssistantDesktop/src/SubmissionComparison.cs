/*
 * Times the named phases of one submission against a single stopwatch started when the object is
 * built, then appends one JSON line that summarizes them. Measure runs a phase inline, and Run
 * first queues it on the thread pool, so the gap between scheduling and starting becomes the
 * phase's queue time. Phase rows are added and read under one lock because pool phases can finish
 * on other threads. Save copies the rows, builds the payload and appends it to a sidecar file.
 * Save swallows any exception, so a failed write never reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Text;
using System.Web.Script.Serialization;

namespace PanAssistantDesktop
{
    /// <summary>Captures and persists per-phase submission latency for comparisons.</summary>
    public sealed class SubmissionComparison
    {
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly object sync = new object();
        private readonly List<object> phases = new List<object>();
        /// <summary>
        /// Set by callers and written to the row unchanged; nothing in this class assigns it.
        /// </summary>
        public long QueueMilliseconds;
        private readonly string started = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);

        /// <summary>Measures a synchronous phase within this submission plan.</summary>
        public T Measure<T>(string phase, Func<T> action)
        {
            // Passing the current time as the scheduled time makes queueMs about zero for inline
            // phases.
            return Measure(phase, action, clock.ElapsedMilliseconds);
        }

        private T Measure<T>(string phase, Func<T> action, long scheduled)
        {
            long phaseStarted = clock.ElapsedMilliseconds;
            string error = "";
            // On failure the exception's type name is kept and the exception is rethrown with its
            // stack intact, and the finally block still records the row.
            try { return action(); }
            catch (Exception exception) { error = exception.GetType().Name; throw; }
            finally
            {
                long ended = clock.ElapsedMilliseconds;
                // Locked because phases started through Run may finish at the same time on
                // different pool threads.
                lock (sync) phases.Add(new
                {
                    phase,
                    scheduledMs = scheduled,
                    startedMs = phaseStarted,
                    endedMs = ended,
                    queueMs = phaseStarted - scheduled,
                    durationMs = ended - phaseStarted,
                    error
                });
            }
        }

        /// <summary>Starts a phase on the task scheduler and preserves its queue delay.</summary>
        public Task<T> Run<T>(string phase, Func<T> action)
        {
            // Captured on the calling thread before queuing: if scheduled is 100 ms and a pool
            // thread starts at 130 ms, queueMs is 30.
            long scheduled = clock.ElapsedMilliseconds;
            return Task.Run(() => Measure(phase, action, scheduled));
        }

        /// <summary>Appends a diagnostic row without exposing credentials or mutating the saved ledger.</summary>
        public void Save(string ledger, string provider, IList<RoomOrder> orders, IEnumerable<UpstreamSubmissionResult> results, string errorType)
        {
            // Lets the row show when saving began on the same clock as the phases.
            long persistStarted = clock.ElapsedMilliseconds;
            try
            {
                // Copied under the lock so a phase that finishes late cannot change the list while
                // it is being serialized.
                object[] snapshot; lock (sync) snapshot = phases.ToArray();
                // Null order or result lists count as empty and null entries are skipped; games
                // and issues are deduplicated, while order ids keep duplicates and order.
                var payload = new
                {
                    version = 1,
                    started,
                    provider,
                    desktopVersion = typeof(SubmissionComparison).Assembly.GetName().Version.ToString(),
                    orderIds = (orders ?? new RoomOrder[0]).Where(o => o != null).Select(o => o.Id).ToArray(),
                    games = (orders ?? new RoomOrder[0]).Where(o => o != null).Select(o => o.Game).Distinct().ToArray(),
                    issues = (orders ?? new RoomOrder[0]).Where(o => o != null).Select(o => o.Issue).Distinct().ToArray(),
                    results = (results ?? new UpstreamSubmissionResult[0]).Where(r => r != null).Select(r => new { r.OrderId, r.State, r.Duplicate }).ToArray(),
                    QueueMilliseconds,
                    persistStartedMs = persistStarted,
                    phases = snapshot,
                    errorType
                };
                // Writes one JSON object per line to a file named after the ledger plus
                // ".comparison.jsonl", UTF-8 without a byte-order mark; the ledger file itself is
                // not opened.
                File.AppendAllText(ledger + ".comparison.jsonl", new JavaScriptSerializer().Serialize(payload) + Environment.NewLine, new UTF8Encoding(false));
            }
            catch (Exception) { }
        }
    }
}
