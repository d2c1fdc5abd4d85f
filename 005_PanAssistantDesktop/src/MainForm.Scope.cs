using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PanAssistantDesktop
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// The state of one line's member page, built by BuildMemberPage and shared by its
        /// handlers, timers and address slots.
        /// </summary>
        private sealed partial class MemberPageScope
        {
            internal MainForm owner;
            internal TabPage page;
            internal AssistantLineProfile profile;
            internal string routeLine, platform, loginBaseUrl, preferredServer, loginCaptchaCode, sessionUsername, sessionPassword;
            internal bool accountLoggedIn, manualRouteSwitchInProgress, refreshingServerEditor, forceRefreshServerEditor, switchingRoute, accountRefreshInProgress;
            internal bool monitoring, loginInProgress, captchaLoading, speedTesting;
            internal bool authWatchdogInProgress, authWatchdogNetworkUncertain, autoReconnectPending, reconnectEnabled;
            internal bool lastAuthCheckFailed, lastAuthCheckIndeterminate, routeOutageConfirmed, authOutageConfirmed;
            internal bool? lastProbeConnected;
            internal Func<bool, Task<bool>> loadLoginCaptcha, performLogin;
            internal Label accountUserValue, accountStatus, onlineSignal;
            internal Action<AccountSnapshot> applyAccountSnapshot;
            internal AssistantBlueTabs gameTabs;
            internal GroupBox servers;
            internal DataGridView serverGrid;
            internal List<TextBox> serverAddressEditors;
            internal List<Label> serverStateLabels;
            internal Func<int, Task> switchServerAddress;
            internal bool[] serverAddressDirty, serverAddressInvalid;
            internal string[] serverAddressError;
            internal ToolTip serverAddressTips;
            internal Action<int> clearServerAddress;
            internal Func<int, bool> commitServerAddress;
            internal Func<Task> pasteServerAddresses;
            internal Func<string> selectedServer;
            internal Button speedButton, pasteAddressButton, loginButton, manualRefreshButton;
            internal Action refreshServerEditor, resetServerAddressEditorMarkers, schedule166Reconnect;
            internal ComboBox site;
            internal TextBox user, password, mfaCode;
            internal CheckBox autoLogin;
            internal DateTimePicker autoLoginTime;
            internal System.Windows.Forms.Timer monitorTimer, oddsPreparationTimer, accountRefreshTimer, authWatchdogTimer;
            internal CookieContainer loginCookies;
            internal Form sharedSessionBrowser;
            internal UpstreamAccountLease accountLease;
            internal UpstreamReconnectPolicy reconnectPolicy;
            internal DateTime scheduledLoginDay, lastNoRouteEventAt;
            internal int submissionRefreshGeneration, consecutiveProbeFailures, consecutiveAuthMisses;
            internal DateTime? routeFailureStartedAt, failoverStartedAt, authFailureStartedAt;
            internal string routeFailureReason, routeFailureHost, authFailureReason;
            internal Action<string, string> recordDiagnostic, recordOutage;
            internal Dictionary<string, string> lotteryCatalog;
            internal Upstream138Submitter upstream138Submitter;
            internal Upstream166Submitter upstream166Submitter;
            internal ContextMenuStrip serverMenu;
            internal Func<bool, Task> refreshAccountStatus;
        }
    }
}
