using System;
using System.Collections.Generic;

namespace PanAssistantDesktop
{
    /// <summary>
    /// A member page's hold on its upstream account. One page of the program holds an account
    /// (platform and name, ignoring case) at a time; a second page asking for it is refused.
    /// Generation counts the page's logins and AuthorizationGeneration its re-authorizations of a
    /// live session, so work started under an older session can tell it is stale.
    /// </summary>
    public sealed class UpstreamAccountLease : IDisposable
    {
        private static readonly Dictionary<string, UpstreamAccountLease> Holders = new Dictionary<string, UpstreamAccountLease>(StringComparer.OrdinalIgnoreCase);
        private string key;

        public int Generation { get; private set; }
        public int AuthorizationGeneration { get; private set; }

        /// <summary>Takes the account for this lease, giving up any other it held; false when another lease holds it.</summary>
        public bool TryAcquire(string platform, string account)
        {
            string wanted = (platform ?? "") + "|" + (account ?? "").Trim();
            lock (Holders)
            {
                UpstreamAccountLease holder;
                if (Holders.TryGetValue(wanted, out holder) && !ReferenceEquals(holder, this)) return false;
                Release();
                Holders[wanted] = this;
                key = wanted;
                return true;
            }
        }

        /// <summary>A new login on the held account; both generations move past every earlier one.</summary>
        public int BeginLogin()
        {
            Generation = AuthorizationGeneration = Math.Max(Generation, AuthorizationGeneration) + 1;
            return Generation;
        }

        /// <summary>The live session was authorized again (carried to another address) without a new login.</summary>
        public int Reauthorize()
        {
            AuthorizationGeneration = Math.Max(Generation, AuthorizationGeneration) + 1;
            return AuthorizationGeneration;
        }

        public void Release()
        {
            lock (Holders)
            {
                UpstreamAccountLease holder;
                if (key != null && Holders.TryGetValue(key, out holder) && ReferenceEquals(holder, this)) Holders.Remove(key);
                key = null;
            }
        }

        public void Dispose() { Release(); }
    }

    /// <summary>
    /// When a member page stops reconnecting by itself: a session lost three times within ten
    /// minutes suspends automatic login until the user logs in again (a new policy).
    /// </summary>
    public sealed class UpstreamReconnectPolicy
    {
        internal const int MaxLosses = 3;
        internal static readonly TimeSpan Window = TimeSpan.FromMinutes(10);
        private readonly List<DateTime> losses = new List<DateTime>();

        public bool Suspended { get; private set; }

        public void SessionLost(DateTime utcNow)
        {
            losses.Add(utcNow);
            losses.RemoveAll(at => utcNow - at > Window);
            if (losses.Count >= MaxLosses) Suspended = true;
        }
    }
}
