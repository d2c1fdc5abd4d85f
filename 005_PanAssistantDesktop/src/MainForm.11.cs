/*
 * Declares the nested data carriers the main form uses, plus its shared styling values. Most are
 * plain property bags holding lookup, login, session, heartbeat and account figures; none of them
 * runs logic beyond constructor defaults and one derived flag. AppSettings.CreateDefault builds a
 * complete starting configuration with one bet rule per game. The static colours, lock and grid
 * set belong to the class rather than to any one form, so every MainForm instance shares them.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.Drawing;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace PanAssistantDesktop
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// NeedVCode is an int rather than a bool, so any reading of it as a yes/no flag has to
        /// compare it numerically.
        /// </summary>
        private sealed class NavigationApiResponse
        {
            public int Status { get; set; }
            public string Msg { get; set; }
            public string SiteToken { get; set; }
            public int NeedVCode { get; set; }
        }

        private sealed class NavigationLookupResult
        {
            public bool Success { get; set; }
            public bool NeedCaptcha { get; set; }
            public string Message { get; set; }
            public List<string> Servers { get; set; }

            /// <summary>
            /// Servers starts as an empty list, so a new result can be appended to and enumerated
            /// without a null check. Its setter is public, so a caller can still replace it,
            /// including with null.
            /// </summary>
            public NavigationLookupResult()
            {
                Servers = new List<string>();
            }
        }
        /// <summary>
        /// RawJson holds the reply text alongside the parsed Success, State and RequiresMfa values.
        /// </summary>
        private sealed class UpstreamLoginResult
        {
            public bool Success { get; set; }
            public int State { get; set; }
            public bool RequiresMfa { get; set; }
            public string Message { get; set; }
            public string RawJson { get; set; }
        }
        /// <summary>
        /// All money and count figures are strings, so nothing here parses or rounds them.
        /// AvailableGames, LotteryCodes and AuthenticationDiagnostics have no initializer and stay
        /// null until assigned.
        /// </summary>
        private sealed class AccountSnapshot
        {
            public string Username { get; set; }
            public string DisplayName { get; set; }
            public string Turnover { get; set; }
            public string Balance { get; set; }
            public string BetAmount { get; set; }
            public string WinLoss { get; set; }
            public string OrderCount { get; set; }
            public string StatisticsStatus { get; set; }
            public bool StatisticsFresh { get; set; }
            public bool HasStructuredDetails { get; set; }
            public string CurrentGame { get; set; }
            public string CurrentIssue { get; set; }
            public List<string> AvailableGames { get; set; }
            public Dictionary<string, string> LotteryCodes { get; set; }
            public List<string> AuthenticationDiagnostics { get; set; }
            public int AuthenticationResponseCount { get; set; }
            public bool LoginRedirectDetected { get; set; }
            public bool AuthenticationRejected { get; set; }
            public bool Authenticated { get; set; }
            /// <summary>
            /// True when the balance was read live from the platform's own account data on this
            /// refresh: the 138 account endpoint, or 166 statistics read fresh.
            /// </summary>
            public bool BalanceIsAuthoritative { get { return balanceIsAuthoritative || StatisticsFresh; } set { balanceIsAuthoritative = value; } }
            /// <summary>
            /// This field feeds the BalanceIsAuthoritative getter, which ORs it with
            /// StatisticsFresh. Setting the property to false therefore still reads back true while
            /// StatisticsFresh is true; only when both are false does it read false.
            /// </summary>
            private bool balanceIsAuthoritative;
            /// <summary>Today's total stakes, shown as the turnover (流水) of the account box.</summary>
            public string TodayTurnover { get { return Turnover; } }
        }
        /// <summary>
        /// Bundles the cookie container with the base URL and snapshot, so a caller receives them
        /// together. Reason carries the explanation text beside the Success flag.
        /// </summary>
        private sealed class SessionReuseResult
        {
            public bool Success { get; set; }
            public string BaseUrl { get; set; }
            public AccountSnapshot Snapshot { get; set; }
            public System.Net.CookieContainer Cookies { get; set; }
            public string Reason { get; set; }
        }
        /// <summary>
        /// Reachable and AuthenticationRejected are separate flags, so a reply can be reachable yet
        /// rejected. Evidence holds the supporting text.
        /// </summary>
        private sealed class SessionWatchdogResult
        {
            public bool Reachable { get; set; }
            public bool AuthenticationRejected { get; set; }
            public string Evidence { get; set; }
        }
        /// <summary>
        /// ElapsedMilliseconds is a long. The room and protocol fields are strings filled from the
        /// reply when available.
        /// </summary>
        private sealed class HeartbeatResult
        {
            public bool Success { get; set; }
            public string Endpoint { get; set; }
            public long ElapsedMilliseconds { get; set; }
            public string Message { get; set; }
            public string ResponsePreview { get; set; }
            public string RoomId { get; set; }
            public string RoomCode { get; set; }
            public string RoomAdmin { get; set; }
            public string RoomName { get; set; }
            public string ProtocolVersion { get; set; }
        }
        /// <summary>
        /// Nothing here checks that Minimum is not above Maximum or that SplitAmount is positive.
        /// </summary>
        private sealed class BetRule
        {
            public bool Enabled { get; set; }
            public string Game { get; set; }
            public decimal Minimum { get; set; }
            public decimal Maximum { get; set; }
            public decimal SplitAmount { get; set; }
        }
        /// <summary>
        /// Rules has a private setter, so the list instance is fixed from construction onward.
        /// Callers change its contents, not the reference.
        /// </summary>
        private sealed class AppSettings
        {
            public string PlatformUrl { get; set; }
            public string AgentId { get; set; }
            public string ApiKey { get; set; }
            public bool SoundEnabled { get; set; }
            public bool SoundSuccess { get; set; }
            public bool SoundFailure { get; set; }
            public bool SoundOffline { get; set; }
            public bool RealtimeTransfer { get; set; }
            public bool DelayedTransfer { get; set; }
            public int DelaySeconds { get; set; }
            public bool RejectConflicts { get; set; }
            public bool ReverseSides { get; set; }
            public bool SplitOrders { get; set; }
            public bool RetryFailures { get; set; }
            public decimal AlertLoss { get; set; }
            public decimal AlertWin { get; set; }
            public string AlertEmail { get; set; }
            public decimal StopLoss { get; set; }
            public decimal StopWin { get; set; }
            public List<BetRule> Rules { get; private set; }

            public AppSettings()
            {
                Rules = new List<BetRule>();
            }

            /// <summary>
            /// Realtime transfer starts off and delayed transfer starts on, with DelaySeconds set
            /// to 30. Every alert and stop threshold starts at 0m, and the agent, key and email
            /// strings start empty.
            /// </summary>
            public static AppSettings CreateDefault()
            {
                var settings = new AppSettings
                {
                    PlatformUrl = RoomConnection.DefaultAddress,
                    AgentId = "",
                    ApiKey = "",
                    SoundEnabled = true, SoundSuccess = true, SoundFailure = true, SoundOffline = true,
                    RealtimeTransfer = false, DelayedTransfer = true, DelaySeconds = 30,
                    RejectConflicts = true, ReverseSides = false, SplitOrders = true, RetryFailures = true,
                    AlertLoss = 0m, AlertWin = 0m, AlertEmail = "", StopLoss = 0m, StopWin = 0m
                };
                // The array order becomes the order of Rules, so the fourteen games appear in this
                // sequence.
                foreach (string game in new[] { "幸运飞艇", "极速赛车", "极速时时彩", "澳洲幸运5", "澳洲幸运10", "极速飞艇", "SG飞艇", "幸运时时彩", "PC蛋蛋", "加拿大28", "加拿大网盘", "极速快3", "宾果赛车(A)", "宾果时时彩(一)" })
                {
                    // Every default rule differs only by Game. Each is enabled, accepts 1m to
                    // 100000m, and has SplitAmount 20000m.
                    settings.Rules.Add(new BetRule { Enabled = true, Game = game, Minimum = 1m, Maximum = 100000m, SplitAmount = 20000m });
                }
                return settings;
            }
        }
        /// <summary>
        /// The three image-margin gradient stops return the same colour, so the margin renders flat
        /// rather than shaded.
        /// </summary>
        private sealed class AssistantMenuColors : ProfessionalColorTable
        {
            public override Color MenuItemSelected { get { return Color.FromArgb(208, 230, 250); } }
            public override Color MenuItemBorder { get { return Color.FromArgb(130, 166, 202); } }
            public override Color ToolStripDropDownBackground { get { return Color.FromArgb(244, 249, 254); } }
            public override Color ImageMarginGradientBegin { get { return Color.FromArgb(224, 236, 248); } }
            public override Color ImageMarginGradientMiddle { get { return Color.FromArgb(224, 236, 248); } }
            public override Color ImageMarginGradientEnd { get { return Color.FromArgb(224, 236, 248); } }
        }
        /// <summary>
        /// Being static, one lock object serves every MainForm instance.
        /// </summary>
        private static readonly object memberDiagnosticLock = new object();
        private static readonly Color UiText = Color.FromArgb(45, 45, 45), UiMuted = Color.DimGray;
        private static readonly Color UiSuccess = Color.ForestGreen, UiDanger = Color.Firebrick, UiWarning = Color.DarkOrange;
        /// <summary>
        /// The Member* colours form a grey palette of canvas, surface, border, tabs, grid header
        /// and selection shades.
        /// </summary>
        private static readonly Color MemberCanvas = Color.FromArgb(240, 240, 240);
        private static readonly Color MemberSurface = Color.FromArgb(247, 247, 247);
        private static readonly Color MemberBorder = Color.FromArgb(153, 153, 153);
        private static readonly Color MemberText = Color.FromArgb(45, 45, 45);
        private static readonly Color MemberTabInactive = Color.FromArgb(226, 226, 226);
        private static readonly Color MemberTabActive = Color.FromArgb(250, 250, 250);
        private static readonly Color MemberGridHeader = Color.FromArgb(220, 220, 220);
        private static readonly Color MemberSelection = Color.FromArgb(224, 232, 238);
        /// <summary>
        /// Static and shared by all form instances, so every grid added stays referenced until it
        /// is removed. HashSet itself does no locking.
        /// </summary>
        private static readonly HashSet<DataGridView> referenceHeaderGrids = new HashSet<DataGridView>();

#region Daily failure read result

        /// <summary>
        /// Entries starts as an empty list and Unreadable defaults to 0. Both are public fields
        /// rather than properties.
        /// </summary>
        public sealed class DailyFailureReadResult { public List<AssistantFailureEntry> Entries = new List<AssistantFailureEntry>(); public int Unreadable; }
#endregion
    }
}
