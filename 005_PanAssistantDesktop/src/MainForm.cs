/*
 * MainForm is the desktop assistant's main window. This part holds the provider-name helpers, the
 * control and state fields, the per-route delegate and state tables, and the constructor that
 * assembles everything. The constructor sets process-wide HTTP options, builds the tabs, loads
 * settings, sets the current business day and loads room history before it wires the timers and
 * the window events. Shared flags such as platformChecking and testOrderChecking coordinate the
 * timer handlers, so a new verification does not start while another check is running. The first
 * platform check happens once the window is shown, and the Disposed handler releases several
 * timers and any secondary windows that are open.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Media;
using System.Security.Cryptography;

namespace PanAssistantDesktop
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Provider names are matched case-insensitively. Legacy138Provider is only ever treated as
        /// an alias that resolves to SgwinProvider.
        /// </summary>
        private const string SgwinProvider = "SGWIN信用";
        private const string Legacy138Provider = "138平台";
        private const string Provider166 = "166平台";

        private Label runtimeLabel;
        private Label onlineIdentityLabel;
        private ToolStripStatusLabel connectionLabel;
        private ToolStripStatusLabel modeLabel;
        private TabControl workspace;
        private Panel pageHost;
        private TabPage settingsTab;
        private Panel routingTab;
        private TabPage logsTab;
        private TextBox logBox;
        private TextBox platformUrl;
        private TextBox agentId;
        private TextBox apiKey;
        private Label platformState;
        private TextBox upstreamUrl;
        private TextBox upstreamAlias;
        private TextBox upstreamUser;
        private TextBox upstreamPassword;
        private Label upstreamState;
        private Label orderId;
        private Label orderState;
        private ListView timeline;
        private Button receiveButton;
        private Button forwardButton;
        private Button confirmButton;
        private TextBox settingsApiKey;
        private TextBox settingsProxyAddress;
        private Label settingsConnectionState;
        private Label settingsCapabilityState;
        private CheckBox soundEnabled;
        private CheckBox soundSuccess;
        private CheckBox soundFailure;
        private CheckBox soundOffline;
        private bool applyingSettingsToUi;
        private bool settingsUiReady;
        private CheckBox realtimeTransfer;
        private CheckBox delayedTransfer;
        private TextBox delaySeconds;
        private CheckBox rejectConflicts;
        private CheckBox reverseSides;
        private CheckBox splitOrders;
        private CheckBox retryFailures;
        private TextBox alertLoss;
        private TextBox alertWin;
        private TextBox alertEmail;
        private TextBox stopLoss;
        private TextBox stopWin;
        private DataGridView followGrid;
        private Button platformTestButton;
        private bool platformChecking;
        private bool platformOfflineAnnounced;
        private bool automaticVerificationEnabled;
        private bool platformVerificationPending;
        private bool testOrderChecking;
        private bool upstreamSubmissionInProgress;
        private RoomBridgeClient roomBridge;
        private bool roomPaused;
        private DataGridView roomOrderGrid;
        private Form? roomRecordsWindow;
        private Label roomBridgeStatus;
        private Label settingsRoomIdentity;
        private bool roomCredentialUnavailable;
        private Button roomPauseButton;
        private int routeDelayRemaining;
        private int routeStep;
        private string currentOrderId;

        /// <summary>
        /// This is an exact match against either SGWIN name, ignoring case. A null provider gives
        /// false because string.Equals accepts null.
        /// </summary>
        private static bool IsSgwinProvider(string? provider)
        {
            return string.Equals(provider, SgwinProvider, StringComparison.OrdinalIgnoreCase)
                || string.Equals(provider, Legacy138Provider, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// This check is looser than IsSgwinProvider because any text starting with "138" also
        /// counts. For example, "138平台-备用" matches here but not there. A null platform is treated
        /// as "" and gives false.
        /// </summary>
        private static bool IsSgwinPlatform(string? platform)
        {
            return IsSgwinProvider(platform)
                || (platform ?? "").StartsWith("138", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// This matches the exact 166 name or any text beginning with "166". A null platform gives
        /// false.
        /// </summary>
        private static bool Is166Platform(string? platform)
        {
            return string.Equals(platform, Provider166, StringComparison.OrdinalIgnoreCase)
                || (platform ?? "").StartsWith("166", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Anything that is not an exact SGWIN name maps to Provider166, including null and unknown
        /// names. Because this uses IsSgwinProvider rather than IsSgwinPlatform, "138abc" becomes
        /// Provider166, while "138平台" becomes SgwinProvider.
        /// </summary>
        private static string CanonicalProvider(string? provider)
        {
            return IsSgwinProvider(provider) ? SgwinProvider : Provider166;
        }

        private readonly Color chrome = Color.FromArgb(237, 237, 237);
        private readonly Color chromeDark = Color.FromArgb(198, 198, 198);
        private readonly Color panelGray = Color.FromArgb(240, 240, 240);
        private readonly Color borderGray = Color.FromArgb(153, 153, 153);
        private readonly Color activeYellow = Color.FromArgb(255, 241, 164);
        /// <summary>
        /// The stopwatch starts during field initialization, so the runtime shown by the clock
        /// counts from when the form was constructed.
        /// </summary>
        private readonly Stopwatch runtime = Stopwatch.StartNew();
        private readonly System.Windows.Forms.Timer clockTimer = new System.Windows.Forms.Timer();
        private readonly System.Windows.Forms.Timer routeTimer = new System.Windows.Forms.Timer();
        private readonly System.Windows.Forms.Timer platformHeartbeatTimer = new System.Windows.Forms.Timer();
        private readonly System.Windows.Forms.Timer assistantPresenceTimer = new System.Windows.Forms.Timer();
        private readonly System.Windows.Forms.Timer assistantPresenceKeepaliveTimer = new System.Windows.Forms.Timer();
        private readonly System.Windows.Forms.Timer testOrderTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Capability tips stay visible for 15 s, appear after 400 ms and reappear 100 ms after
        /// moving between controls.
        /// </summary>
        private readonly ToolTip settingsCapabilityTips = new System.Windows.Forms.ToolTip
        {
            AutoPopDelay = 15000,
            InitialDelay = 400,
            ReshowDelay = 100
        };
        /// <summary>
        /// The 900 ms interval also sets the retry spacing while a check is busy, because the Tick
        /// handler returns before stopping the timer in that case.
        /// </summary>
        private readonly System.Windows.Forms.Timer passwordVerificationTimer = new System.Windows.Forms.Timer
        {
            Interval = 900
        };
        /// <summary>
        /// The defaults apply only until LoadSettings runs in the constructor.
        /// </summary>
        private AppSettings appSettings = AppSettings.CreateDefault();

        private readonly Dictionary<string, TabPage> memberTabs = new Dictionary<string, TabPage>();

        /// <summary>
        /// Unlike the submitter, refresher and poller tables below, this table and
        /// assistantLineProfiles use the default case-sensitive comparer. A route key must
        /// therefore match in case here, even where it matches case-insensitively there.
        /// </summary>
        private readonly Dictionary<string, Func<AssistantRoute>> assistantRoutes = new Dictionary<string, Func<AssistantRoute>>();
        private readonly Dictionary<string, Func<RoomOrder, UpstreamSubmissionResult>> assistantRouteSubmitters = new Dictionary<string, Func<RoomOrder, UpstreamSubmissionResult>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Func<IList<RoomOrder>, IDictionary<string, UpstreamSubmissionResult>>> assistantRouteBatchSubmitters = new Dictionary<string, Func<IList<RoomOrder>, IDictionary<string, UpstreamSubmissionResult>>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Func<UpstreamSubmissionResult, Task>> assistantRouteAccountRefreshers = new Dictionary<string, Func<UpstreamSubmissionResult, Task>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Func<Task>> assistantRouteSettlementPollers = new Dictionary<string, Func<Task>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, AssistantLineProfile> assistantLineProfiles = new Dictionary<string, AssistantLineProfile>();
        private FlowLayoutPanel? assistantLinePanel;
        /// <summary>
        /// Order records are kept per route, keyed case-insensitively like the other route tables.
        /// </summary>
        private readonly Dictionary<string, List<AssistantOrderRecord>> assistantRouteOrders =
            new Dictionary<string, List<AssistantOrderRecord>>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<GroupBox> referenceGroups = new HashSet<GroupBox>();
        private readonly HashSet<TabControl> themedGameTabs = new HashSet<TabControl>();
        private readonly HashSet<ComboBox> themedComboBoxes = new HashSet<ComboBox>();
        private readonly HashSet<Control> themedContainers = new HashSet<Control>();
        private readonly Dictionary<string, TabControl> assistantRouteGameTabs =
            new Dictionary<string, TabControl>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, HashSet<string>> assistantRouteDetectedGames =
            new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Label> assistantRouteOrderStatus =
            new Dictionary<string, Label>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, bool> assistantRouteConnectionStates =
            new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        bool assistantPresenceReporting;
        bool assistantPresencePending;
        /// <summary>
        /// MinValue marks the field as not set. The constructor replaces it before room history is
        /// loaded.
        /// </summary>
        DateTime assistantBusinessDay = DateTime.MinValue;
        Form? assistantHistoryWindow;
        Form? connectionLogsWindow;
        DataGridView? connectionLogsGrid;
        DateTimePicker? connectionLogsDate;
        Label? connectionLogsSummary;
        ComboBox? connectionLogsRoute;
        Button? connectionLogsRefresh;
        /// <summary>
        /// Connection logs refresh every 5 s and daily failures every 1500 ms. Both timers are
        /// disposed with the form.
        /// </summary>
        readonly System.Windows.Forms.Timer connectionLogsTimer = new System.Windows.Forms.Timer { Interval = 5000 };
        readonly List<AssistantConnectionLogEntry> currentConnectionLogs = new List<AssistantConnectionLogEntry>();
        bool loadingConnectionLogs;
        bool connectionLogsTimerReady;
        Button? dailyFailuresButton;
        Form? dailyFailuresWindow;
        DataGridView? dailyFailuresGrid;
        Label? dailyFailuresSummary;
        Button? dailyFailuresRefresh;
        readonly System.Windows.Forms.Timer dailyFailureRefreshTimer = new System.Windows.Forms.Timer { Interval = 1500 };
        bool loadingDailyFailures;
        bool dailyFailureRefreshTimerReady;
        bool assistantUpdateChecking;
        bool assistantUpdateDownloading;
        bool assistantUpdateRestartPending;
        AssistantUpdateRelease? assistantAvailableUpdate;
        Button? assistantUpdateButton;
        string assistantUpdateNotifiedVersion = "";
        readonly System.Windows.Forms.Timer assistantUpdateTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// The first update check is scheduled for no earlier than 10 s after field initialization,
        /// measured in UTC.
        /// </summary>
        DateTime assistantNextUpdateCheck = DateTime.UtcNow.AddSeconds(10);
        public MainForm()
        {
            // ServicePointManager settings are process-wide, so every ServicePointManager-based
            // request in the process may negotiate TLS 1.0, 1.1 or 1.2.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls |
                                                              System.Net.SecurityProtocolType.Tls11 |
                                                              System.Net.SecurityProtocolType.Tls12;
            // With Expect100Continue turned off, request bodies are sent straight away instead of
            // waiting for a 100-Continue reply.
            System.Net.ServicePointManager.Expect100Continue = false;
            // The environment variable replaces the default title only when it is set.
            Text = Environment.GetEnvironmentVariable("PAN_ASSISTANT_PREVIEW_TITLE") ?? "远航娱乐打盘助手";
            Width = 1280;
            Height = 830;
            MinimumSize = new Size(1050, 700);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = chrome;
            Font = new Font("Microsoft YaHei UI", 9F);
            // The window uses the executable's own icon and falls back to the generic application
            // icon when none is returned.
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
            LoadAssistantLineProfiles();
            BuildShell();
            BuildSettingsTab();
            BuildRoutingTab();
            BuildRoomOrdersTab();
            BuildLogsTab();
            // LoadSettings runs after every Build call, so any control fields those calls create
            // already exist when settings are applied.
            LoadSettings();
            settingsUiReady = true;
            // The business day is derived from the current UTC time before LoadRoomHistory runs.
            assistantBusinessDay = AssistantBusinessDay(DateTimeOffset.UtcNow);
            LoadRoomHistory();
            // The handler is attached after LoadSettings, and it reloads history on each agent ID
            // edit only while settingsUiReady is true.
            agentId.TextChanged += (sender, e) =>
            {
                if (settingsUiReady)
                {
                    LoadRoomHistory();
                }
            };
            // Theming runs after all tabs are built, so it starts from the form root and reaches
            // every control those Build calls added.
            ApplyAssistantTheme(this);
            InitializeAssistantUpdates();

            clockTimer.Interval = 1000;
            // Each second the handler updates the runtime label and passes the freshly computed
            // business day to RefreshAssistantBusinessDay.
            clockTimer.Tick += (sender, e) =>
            {
                runtimeLabel.Text = "运行时间：" + FormatRuntime(runtime.Elapsed);
                RefreshAssistantBusinessDay(AssistantBusinessDay(DateTimeOffset.UtcNow));
            };
            clockTimer.Start();

            routeTimer.Interval = 1000;
            routeTimer.Tick += RouteTimerTick;
            platformHeartbeatTimer.Interval = 15000;
            // The heartbeat runs every 15 s once the timer is started. Only clockTimer and the
            // keepalive timer are started in this constructor.
            platformHeartbeatTimer.Tick += async (sender, e) => await CheckPlatformHeartbeat(false);
            // This timer acts as a one-shot delay. It stops itself before awaiting the report, so
            // each Start produces one report about 150 ms later.
            assistantPresenceTimer.Interval = 150;
            assistantPresenceTimer.Tick += async (sender, e) =>
            {
                assistantPresenceTimer.Stop();
                await ReportAssistantPresenceNow();
            };
            assistantPresenceKeepaliveTimer.Interval = 5000;
            // Every 5 s the keepalive asks for a presence report through
            // RequestAssistantPresenceReport instead of reporting directly.
            assistantPresenceKeepaliveTimer.Tick += (sender, e) => RequestAssistantPresenceReport();
            assistantPresenceKeepaliveTimer.Start();
            testOrderTimer.Interval = 1000;
            // Once started, the isolated test order is polled every second.
            testOrderTimer.Tick += async (sender, e) => await PollIsolatedTestOrder();
            passwordVerificationTimer.Tick += async (sender, e) =>
            {
                // While either check is running, the handler returns without stopping the timer,
                // so it tries again 900 ms later. When both flags are clear it stops and verifies,
                // but only if the settings key box holds non-whitespace text.
                if (platformChecking || testOrderChecking) return;
                passwordVerificationTimer.Stop();
                if (!string.IsNullOrWhiteSpace(settingsApiKey.Text)) await CheckPlatformHeartbeat(false);
            };
            Shown += async (sender, e) =>
            {
                // Automatic verification is enabled only once the window is visible, not during
                // construction.
                automaticVerificationEnabled = true;
                // The modal message box blocks this handler, so the saved-key heartbeat below runs
                // only after the user dismisses the warning.
                if (roomCredentialUnavailable)
                {
                    SetOnlineIdentityStatus("线上身份：请重新输入打盘密码", UiDanger);
                    MessageBox.Show(
                        "旧配置中的密码无法在当前 Windows 账户解密。\n\n请在打盘设置中重新粘贴房间后台的打盘密码，程序会自动验证。上游线路的登录密码也需要重新输入。",
                        "迁移电脑后的连接设置",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
                // This check reads the stored appSettings.ApiKey, while the password timer reads
                // the settings text box.
                if (!string.IsNullOrWhiteSpace(appSettings.ApiKey)) await CheckPlatformHeartbeat(false);
            };
            // Only the timers and windows listed here are released in this handler.
            Disposed += (sender, e) =>
            {
                passwordVerificationTimer.Dispose();
                assistantPresenceTimer.Dispose();
                assistantPresenceKeepaliveTimer.Dispose();
                settingsCapabilityTips.Dispose();
                dailyFailureRefreshTimer.Dispose();
                connectionLogsTimer.Dispose();
                if (assistantHistoryWindow != null)
                    assistantHistoryWindow.Dispose();
                if (roomRecordsWindow != null)
                    roomRecordsWindow.Dispose();
                if (dailyFailuresWindow != null)
                    dailyFailuresWindow.Dispose();
                if (connectionLogsWindow != null)
                    connectionLogsWindow.Dispose();
            };
            // The second message records that a room acknowledgement is not the same as a
            // successful upstream bet.
            Log("程序启动：本地配置与接收校验模块已加载");
            Log("房间接收回执不等同于上游投注成功");
        }
    }
}
