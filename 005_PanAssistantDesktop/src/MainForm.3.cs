/*
 * Collects the settings form into an AppSettings object, checks it, and saves it as XML. The API
 * key in that file is encrypted with DPAPI for the current user. Checks the upstream platform with
 * a heartbeat that runs on a worker thread, then updates the connection labels, timers and room
 * identity on the UI thread. The heartbeat goes through a RoomBridgeClient when the room protocol
 * applies, or through a plain HTTP GET otherwise. Shared state includes appSettings, roomBridge
 * and the platformChecking and testOrderChecking flags. Parsing, XML read and write helpers, and
 * control factories support both paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;

namespace PanAssistantDesktop
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Builds a fresh AppSettings and assigns it to appSettings only after every check passes,
        /// so a failed check leaves the previous settings in place. It stops at the first invalid
        /// field, shows a message only when asked, and moves focus to that field.
        /// </summary>
        private bool CaptureSettingsFromUi(bool showValidationMessage)
        {
            AppSettings settings = new AppSettings();
            // A missing control yields an empty string rather than throwing, and the same holds
            // for the next two fields.
            settings.PlatformUrl = settingsProxyAddress == null ? "" : settingsProxyAddress.Text.Trim();
            settings.AgentId = agentId == null ? "" : agentId.Text.Trim();
            settings.ApiKey = settingsApiKey == null ? "" : settingsApiKey.Text.Trim();
            // apiKey is the routing-side copy of the key. When the key typed in settings differs
            // from it, the stored room identity belonged to the old key, so AgentId is blanked and
            // the room must be verified again.
            if (apiKey != null && !string.Equals(apiKey.Text, settings.ApiKey, StringComparison.Ordinal))
            {
                settings.AgentId = "";
            }
            // A missing master sound checkbox counts as sound enabled.
            settings.SoundEnabled = soundEnabled == null || soundEnabled.Checked;
            settings.SoundSuccess = soundSuccess.Checked;
            settings.SoundFailure = soundFailure.Checked;
            settings.SoundOffline = soundOffline.Checked;
            settings.RealtimeTransfer = realtimeTransfer.Checked;
            settings.DelayedTransfer = delayedTransfer.Checked;
            settings.RejectConflicts = rejectConflicts.Checked;
            settings.ReverseSides = reverseSides.Checked;
            settings.SplitOrders = splitOrders.Checked;
            settings.RetryFailures = retryFailures.Checked;
            settings.AlertEmail = alertEmail.Text.Trim();

            int delay;
            // Accepts whole numbers from 0 to 3600 inclusive. For example, "30" passes, while
            // "-1", "3601" and "1.5" fail.
            if (!int.TryParse(delaySeconds.Text.Trim(), out delay) || delay < 0 || delay > 3600)
            {
                return SettingsValidationFailed("延时转发秒数必须是0到3600之间的整数。", delaySeconds, showValidationMessage);
            }
            decimal lossAlert;
            // TryParseNonNegative strips commas first, so "1,000" is read as 1000, and any
            // negative value fails.
            if (!TryParseNonNegative(alertLoss.Text, out lossAlert))
            {
                return SettingsValidationFailed("盘内输告警值必须是非负数字。", alertLoss, showValidationMessage);
            }
            decimal winAlert;
            if (!TryParseNonNegative(alertWin.Text, out winAlert))
            {
                return SettingsValidationFailed("盘内赢告警值必须是非负数字。", alertWin, showValidationMessage);
            }
            decimal lossStop;
            if (!TryParseNonNegative(stopLoss.Text, out lossStop))
            {
                return SettingsValidationFailed("止损值必须是非负数字。", stopLoss, showValidationMessage);
            }
            decimal winStop;
            if (!TryParseNonNegative(stopWin.Text, out winStop))
            {
                return SettingsValidationFailed("止盈值必须是非负数字。", stopWin, showValidationMessage);
            }
            // An empty email is allowed. Otherwise the check is loose: "a@b" passes, while "@b"
            // and "a@" fail.
            if (!string.IsNullOrWhiteSpace(settings.AlertEmail))
            {
                string email = settings.AlertEmail;
                if (!email.Contains("@") || email.StartsWith("@") || email.EndsWith("@"))
                {
                    return SettingsValidationFailed("Email格式不正确。", alertEmail, showValidationMessage);
                }
            }
            // Numeric values are copied into settings only once all of them have parsed.
            settings.DelaySeconds = delay;
            settings.AlertLoss = lossAlert;
            settings.AlertWin = winAlert;
            settings.StopLoss = lossStop;
            settings.StopWin = winStop;

            // Rows with a blank game type are skipped. This includes the grid's empty new-row,
            // because Convert.ToString of a null cell value gives an empty string.
            foreach (DataGridViewRow row in followGrid.Rows)
            {
                string game = Convert.ToString(row.Cells["type"].Value).Trim();
                if (string.IsNullOrWhiteSpace(game))
                {
                    continue;
                }
                // maximum and split get initial values because the short-circuiting && below may
                // never call their TryParse, and the compiler would otherwise treat them as
                // unassigned.
                decimal minimum, maximum = decimal.Zero, split = decimal.Zero;
                // A row is valid only if min > 0, max >= min and split > 0. For example, min 10
                // with max 5 fails, and min 0 fails even though it is non-negative.
                bool valid = TryParseNonNegative(Convert.ToString(row.Cells["min"].Value), out minimum)
                    && TryParseNonNegative(Convert.ToString(row.Cells["max"].Value), out maximum)
                    && TryParseNonNegative(Convert.ToString(row.Cells["split"].Value), out split)
                    && minimum > decimal.Zero
                    && maximum >= minimum
                    && split > decimal.Zero;
                if (!valid)
                {
                    // Selects the bad row's min cell so that, once focus moves to the grid, the
                    // user lands on the offending row.
                    followGrid.CurrentCell = row.Cells["min"];
                    return SettingsValidationFailed(game + " 的最低、最高或分投金额不正确。", followGrid, showValidationMessage);
                }
                // An unset enabled cell is read as false.
                settings.Rules.Add(new BetRule
                {
                    Enabled = Convert.ToBoolean(row.Cells["enabled"].Value ?? false),
                    Game = game,
                    Minimum = minimum,
                    Maximum = maximum,
                    SplitAmount = split
                });
            }
            appSettings = settings;
            return true;
        }

        /// <summary>
        /// Always returns false, so callers can return its result directly as the outcome of
        /// validation.
        /// </summary>
        private bool SettingsValidationFailed(string message, Control control, bool showMessage)
        {
            if (showMessage)
            {
                MessageBox.Show(message, "配置校验", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
            if (control != null)
            {
                control.Focus();
            }
            return false;
        }

        /// <summary>
        /// Writes the whole settings file from appSettings without reading the existing file, so
        /// elements not listed here are dropped. A failed validation returns before anything is
        /// written.
        /// </summary>
        private void SaveSettingsFromUi(bool showMessage)
        {
            if (!CaptureSettingsFromUi(showMessage))
            {
                return;
            }
            try
            {
                XmlDocument document = new XmlDocument();
                XmlElement root = document.CreateElement("PanAssistantSettings");
                root.SetAttribute("version", "2");
                document.AppendChild(root);

                AppendElement(document, root, "PlatformUrl", appSettings.PlatformUrl);
                AppendElement(document, root, "AgentId", appSettings.AgentId);
                // The key is stored DPAPI-encrypted for the current Windows user. Under another
                // account, Unprotect fails and yields an empty key.
                AppendElement(document, root, "ApiKey", Protect(appSettings.ApiKey));
                AppendElement(document, root, "SoundEnabled", appSettings.SoundEnabled.ToString());
                AppendElement(document, root, "SoundSuccess", appSettings.SoundSuccess.ToString());
                AppendElement(document, root, "SoundFailure", appSettings.SoundFailure.ToString());
                AppendElement(document, root, "SoundOffline", appSettings.SoundOffline.ToString());
                AppendElement(document, root, "RealtimeTransfer", appSettings.RealtimeTransfer.ToString());
                AppendElement(document, root, "DelayedTransfer", appSettings.DelayedTransfer.ToString());
                // Invariant culture keeps the saved number readable on any locale. Booleans are
                // written as "True" or "False", which bool.TryParse reads back.
                AppendElement(document, root, "DelaySeconds", appSettings.DelaySeconds.ToString(CultureInfo.InvariantCulture));
                AppendElement(document, root, "RejectConflicts", appSettings.RejectConflicts.ToString());
                AppendElement(document, root, "ReverseSides", appSettings.ReverseSides.ToString());
                AppendElement(document, root, "SplitOrders", appSettings.SplitOrders.ToString());
                AppendElement(document, root, "RetryFailures", appSettings.RetryFailures.ToString());
                AppendElement(document, root, "AlertLoss", FormatDecimal(appSettings.AlertLoss));
                AppendElement(document, root, "AlertWin", FormatDecimal(appSettings.AlertWin));
                AppendElement(document, root, "AlertEmail", appSettings.AlertEmail);
                AppendElement(document, root, "StopLoss", FormatDecimal(appSettings.StopLoss));
                AppendElement(document, root, "StopWin", FormatDecimal(appSettings.StopWin));

                // Each follow rule becomes one Rule element whose values are held in attributes
                // rather than child elements.
                XmlElement rules = document.CreateElement("Rules");
                root.AppendChild(rules);
                foreach (BetRule rule in appSettings.Rules)
                {
                    XmlElement ruleElement = document.CreateElement("Rule");
                    ruleElement.SetAttribute("enabled", rule.Enabled.ToString());
                    ruleElement.SetAttribute("game", rule.Game);
                    ruleElement.SetAttribute("minimum", FormatDecimal(rule.Minimum));
                    ruleElement.SetAttribute("maximum", FormatDecimal(rule.Maximum));
                    ruleElement.SetAttribute("split", FormatDecimal(rule.SplitAmount));
                    rules.AppendChild(ruleElement);
                }

                // Creates the settings folder first, because Save throws when the directory is
                // missing.
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
                document.Save(SettingsPath);
                // Runs only after a successful write, pushing the saved address and key to the
                // routing controls. This can clear agentId and ask for re-verification when the
                // key changed.
                SyncSettingsConnectionToRouting();
                Log("打盘参数已保存到本机；API密钥已加密，上游密码未保存");
                if (showMessage)
                {
                    PlayAssistantSound("保存设置.wav", null);
                    MessageBox.Show("配置已保存。标为未启用的项目不会执行。", "打盘设置", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
            }
            catch (Exception ex)
            {
                // On a write failure, appSettings has already been replaced in memory even though
                // the file was not updated. The error is logged every time and shown only for
                // interactive saves.
                if (showMessage)
                {
                    MessageBox.Show("保存配置失败：\n" + ex.Message, "打盘设置", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
                Log("保存配置失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Rewrites only the four sound elements, leaving every other element in the file
        /// untouched, so sound toggles persist without validating the rest of the form. It does
        /// nothing before appSettings exists.
        /// </summary>
        private void PersistSoundPreferences()
        {
            if (appSettings == null || soundEnabled == null)
            {
                return;
            }
            appSettings.SoundEnabled = soundEnabled.Checked;
            if (soundSuccess != null)
            {
                appSettings.SoundSuccess = soundSuccess.Checked;
            }
            if (soundFailure != null)
            {
                appSettings.SoundFailure = soundFailure.Checked;
            }
            if (soundOffline != null)
            {
                appSettings.SoundOffline = soundOffline.Checked;
            }
            try
            {
                XmlDocument document = new XmlDocument();
                // Clearing the resolver stops Load from fetching external DTDs or entities named
                // in the file.
                document.XmlResolver = null;
                XmlElement root;
                // A missing file gets a minimal root with the same element name and version as a
                // full save, so a later load sees the expected shape.
                if (File.Exists(SettingsPath))
                {
                    document.Load(SettingsPath);
                    root = document.DocumentElement;
                    if (root == null)
                    {
                        // The throw is caught below and only logged, leaving the file unchanged.
                        throw new InvalidOperationException("本地配置文件没有根节点");
                    }
                }
                else
                {
                    root = document.CreateElement("PanAssistantSettings");
                    root.SetAttribute("version", "2");
                    document.AppendChild(root);
                }
                SetXmlElementValue(document, root, "SoundEnabled", appSettings.SoundEnabled.ToString());
                SetXmlElementValue(document, root, "SoundSuccess", appSettings.SoundSuccess.ToString());
                SetXmlElementValue(document, root, "SoundFailure", appSettings.SoundFailure.ToString());
                SetXmlElementValue(document, root, "SoundOffline", appSettings.SoundOffline.ToString());
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
                document.Save(SettingsPath);
            }
            catch (Exception ex)
            {
                Log("保存声音设置失败：" + ex.Message);
            }
        }

        private static void SetXmlElementValue(XmlDocument document, XmlElement root, string name, string value)
        {
            // The name is evaluated as an XPath relative to root, so it matches the first child
            // element with that name. If there is none, one is created at the end.
            XmlNode node = root.SelectSingleNode(name);
            if (node == null)
            {
                XmlElement created = document.CreateElement(name);
                root.AppendChild(created);
                node = created;
            }
            node.InnerText = value ?? "";
        }

        /// <summary>
        /// The master switch must be on. When a category checkbox is given, it must also be
        /// checked; a null category depends only on the master switch. Playback is queued rather
        /// than run here, using the named file under the application's sound folder.
        /// </summary>
        private void PlayAssistantSound(string fileName, CheckBox category = null)
        {
            if (soundEnabled == null || !soundEnabled.Checked)
            {
                return;
            }
            if (category != null && !category.Checked)
            {
                return;
            }
            AssistantSoundQueue.Enqueue(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "声音", fileName));
        }

        private void PlaySuccessfulBetSound()
        {
            PlayAssistantSound("叮咚.wav", soundSuccess);
        }

        /// <summary>
        /// When ServerAuthenticity.Required is set, the address field is overwritten with
        /// RoomConnection.DefaultAddress, so a typed address is replaced. The trimmed address and
        /// key are then copied to the routing fields. A changed key clears the verified room id.
        /// </summary>
        private void SyncSettingsConnectionToRouting()
        {
            if (ServerAuthenticity.Required)
            {
                settingsProxyAddress.Text = RoomConnection.DefaultAddress;
            }
            if (platformUrl != null)
            {
                platformUrl.Text = settingsProxyAddress.Text.Trim();
            }
            if (apiKey != null)
            {
                string enteredKey = settingsApiKey.Text.Trim();
                if (!string.Equals(apiKey.Text, enteredKey, StringComparison.Ordinal))
                {
                    agentId.Text = "";
                    settingsRoomIdentity.Text = "密码已更改，请重新验证房间身份";
                }
                apiKey.Text = enteredKey;
            }
        }

        /// <summary>
        /// Only one check runs at a time. A second call while platformChecking is set only
        /// refreshes the status for interactive callers. During a test order, an interactive call
        /// sets platformVerificationPending instead of probing, while background calls return
        /// silently.
        /// </summary>
        private async Task CheckPlatformHeartbeat(bool interactive)
        {
            if (platformChecking)
            {
                if (interactive)
                {
                    SetOnlineIdentityStatus("线上身份：正在验证...", UiWarning);
                    settingsConnectionState.Text = "正在验证...";
                    settingsConnectionState.ForeColor = UiWarning;
                }
                return;
            }
            if (testOrderChecking)
            {
                if (interactive)
                {
                    platformVerificationPending = true;
                    SetOnlineIdentityStatus("线上身份：已排队，当前订单完成后自动验证", UiWarning);
                    settingsConnectionState.Text = "验证已排队";
                    settingsConnectionState.ForeColor = UiWarning;
                }
                return;
            }

            // Syncing first means the probe uses the address and key currently typed in settings.
            SyncSettingsConnectionToRouting();
            passwordVerificationTimer.Stop();
            string address = platformUrl.Text.Trim();
            string agent = agentId.Text.Trim();
            // The key is not trimmed here because SyncSettingsConnectionToRouting has already
            // stored the trimmed value in apiKey.
            string key = apiKey.Text;

            Uri uri;
            // Only absolute http or https URLs pass. An address without a scheme is not absolute
            // and fails.
            bool addressValid = Uri.TryCreate(address, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
            if (!addressValid || string.IsNullOrWhiteSpace(key))
            {
                platformState.Text = "● 配置不完整";
                platformState.ForeColor = UiDanger;
                settingsConnectionState.Text = "配置不完整";
                settingsConnectionState.ForeColor = UiDanger;
                SetOnlineIdentityStatus("线上身份：配置不完整", UiDanger);
                if (interactive)
                {
                    MessageBox.Show("请粘贴房间后台的打盘密码，平台地址和房间身份会自动识别。", "API验证", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
                return;
            }

            // The flag is set before the first await, and the finally block clears it on every
            // exit, including early returns. testOrderTimer stays stopped unless the success path
            // restarts it.
            platformChecking = true;
            testOrderTimer.Stop();
            platformHeartbeatTimer.Start();
            platformTestButton.Enabled = false;
            settingsConnectionState.Text = "验证中...";
            settingsConnectionState.ForeColor = UiWarning;
            SetOnlineIdentityStatus("线上身份：正在验证...", UiWarning);
            try
            {
                // The probe can block for up to twelve seconds, so it runs on the thread pool. The
                // continuation resumes on the UI thread through the form's synchronization
                // context.
                HeartbeatResult result = await Task.Run(() => ProbePlatform(address, agent, key));
                // If the form closed, or the settings key was edited while the probe ran, the
                // result belongs to stale input. It is dropped without touching the labels.
                if (IsDisposed || !string.Equals(key, settingsApiKey.Text.Trim(), StringComparison.Ordinal))
                {
                    return;
                }

                string elapsed = result.ElapsedMilliseconds.ToString();
                if (result.Success)
                {
                    platformState.Text = "● 已连接 " + elapsed + "ms";
                    platformState.ForeColor = UiSuccess;
                    settingsConnectionState.Text = (IsRoomReceiveMode ? "心跳正常 " : "接口可达 ") + elapsed + "ms";
                    settingsConnectionState.ForeColor = UiSuccess;

                    // Falls back to the typed agent id when the server returned no room id. The
                    // display name prefers RoomCode over the verified id.
                    string verifiedRoom = string.IsNullOrWhiteSpace(result.RoomId) ? agent : result.RoomId;
                    agentId.Text = verifiedRoom;
                    string displayRoom = string.IsNullOrWhiteSpace(result.RoomCode) ? verifiedRoom : result.RoomCode;
                    roomCredentialUnavailable = false;
                    settingsRoomIdentity.Text = "房间 " + displayRoom + " · " + result.RoomName + " · 管理账号 " + result.RoomAdmin;

                    string identity = IsRoomReceiveMode ? "线上身份：房间 " + displayRoom : "线上接口：已连接";
                    if (!string.IsNullOrWhiteSpace(result.RoomAdmin))
                    {
                        identity += "  ·  管理账号 " + result.RoomAdmin;
                    }
                    if (!string.IsNullOrWhiteSpace(result.RoomName))
                    {
                        identity += "  ·  " + result.RoomName;
                    }
                    SetOnlineIdentityStatus(identity, UiSuccess);
                    receiveButton.Enabled = true;
                    platformHeartbeatTimer.Start();

                    // Presence reporting may drop the bridge's ready state, so Ready is checked
                    // again. Returning here skips logging and saving, though the finally block
                    // still re-enables the button.
                    if (roomBridge != null && roomBridge.Ready)
                    {
                        await ReportAssistantPresenceNow();
                        if (!roomBridge.Ready)
                        {
                            return;
                        }
                    }
                    // Test-order polling resumes only with a ready bridge. Plain HTTP probes set
                    // roomBridge to null, so this block is skipped for them.
                    if (roomBridge != null && roomBridge.Ready)
                    {
                        testOrderTimer.Start();
                        if (roomPaused)
                        {
                            roomBridgeStatus.Text = "已暂停接收";
                        }
                        else
                        {
                            roomBridgeStatus.Text = "房间 " + displayRoom + (roomBridge.SupportsUpstreamFailures ? " 已连接" : " 已连接 · 上游失败回传待后台更新");
                        }
                        await PollIsolatedTestOrder();
                    }

                    AddTimeline("PLATFORM_ONLINE", "房间 " + verifiedRoom + " 身份验证成功，响应 " + elapsed + "ms");
                    Log("A平台心跳验证成功：房间 " + verifiedRoom
                        + (string.IsNullOrWhiteSpace(result.RoomAdmin) ? "" : "，管理账号 " + result.RoomAdmin)
                        + "，响应 " + elapsed + "ms");
                    // Clearing the flag lets the next failure play the offline sound once. For
                    // example, three failures in a row produce one sound, on the first failure.
                    platformOfflineAnnounced = false;
                    // Saves silently so the verified agent id persists. If another field fails
                    // validation, nothing is saved, but focus still moves to that field.
                    SaveSettingsFromUi(false);
                    if (interactive)
                    {
                        PlayAssistantSound("叮咚.wav", null);
                        string summary = "线上身份验证成功\n\n房间号：" + displayRoom
                            + "\n管理账号：" + (string.IsNullOrWhiteSpace(result.RoomAdmin) ? "线上接口未返回" : result.RoomAdmin)
                            + "\n房间名称：" + (string.IsNullOrWhiteSpace(result.RoomName) ? "未设置" : result.RoomName)
                            + "\n协议版本：" + (string.IsNullOrWhiteSpace(result.ProtocolVersion) ? "通用接口" : result.ProtocolVersion)
                            + "\n响应时间：" + elapsed + "ms";
                        MessageBox.Show(summary, "API验证", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    }
                }
                else
                {
                    // On failure, receiving is disabled and test-order polling is stopped until a
                    // later heartbeat succeeds.
                    testOrderTimer.Stop();
                    receiveButton.Enabled = false;
                    roomBridgeStatus.Text = "连接失败，正在等待重连";
                    platformState.Text = "● 连接失败";
                    platformState.ForeColor = UiDanger;
                    settingsConnectionState.Text = "连接失败";
                    settingsConnectionState.ForeColor = UiDanger;
                    SetOnlineIdentityStatus("线上身份：验证失败", UiDanger);
                    settingsRoomIdentity.Text = "身份未确认：" + result.Message;
                    AddTimeline("PLATFORM_OFFLINE", result.Message);
                    Log("A平台心跳验证失败：" + result.Message);
                    if (!platformOfflineAnnounced)
                    {
                        PlayAssistantSound("掉线提示音.wav", soundOffline);
                    }
                    platformOfflineAnnounced = true;
                    if (interactive)
                    {
                        MessageBox.Show(result.Message, "API验证失败", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    }
                }
                // Runs for both success and failure, but not for a discarded stale result.
                UpdateConnectionStatus();
            }
            finally
            {
                platformChecking = false;
                platformTestButton.Enabled = true;
            }
        }

        private void SetOnlineIdentityStatus(string text, Color color)
        {
            if (onlineIdentityLabel == null)
            {
                return;
            }
            onlineIdentityLabel.Text = text;
            onlineIdentityLabel.ForeColor = color;
        }

        private HeartbeatResult ProbePlatform(string address, string agent, string key)
        {
            Uri uri = new Uri(address);
            bool bareHost = uri.AbsolutePath == "/" || string.IsNullOrWhiteSpace(uri.AbsolutePath);
            string endpoint = bareHost ? address.TrimEnd('/') + "/biz/checkHeart" : address;
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                // The room protocol is chosen by the authenticity requirement, either of two known
                // paths, or a key prefixed "pt_" or "pr_". Anything else falls through to the
                // generic HTTP probe.
                bool roomProtocol = ServerAuthenticity.Required
                    || uri.AbsolutePath == "/Agent/pan-test-api.php"
                    || uri.AbsolutePath == "/Agent/pan-room-api.php"
                    || key.StartsWith("pt_")
                    || key.StartsWith("pr_");
                if (roomProtocol)
                {
                    // An existing bridge is reused when it matches the same address, room and key.
                    // Otherwise a new client replaces it, so verified room data always comes from
                    // the current credentials.
                    if (roomBridge == null || !roomBridge.Matches(address, agent, key))
                    {
                        roomBridge = new RoomBridgeClient(new RoomConnection { Address = address, Room = agent, Key = key });
                    }
                    // If Heartbeat throws, the general catch below reports its message as a
                    // failure.
                    roomBridge.Heartbeat();
                    watch.Stop();
                    return new HeartbeatResult
                    {
                        Success = true,
                        Endpoint = address,
                        ElapsedMilliseconds = watch.ElapsedMilliseconds,
                        Message = "房间联调连接正常",
                        RoomId = roomBridge.VerifiedRoomId,
                        RoomCode = roomBridge.VerifiedRoomCode,
                        RoomAdmin = roomBridge.VerifiedRoomAdmin,
                        RoomName = roomBridge.VerifiedRoomName,
                        ProtocolVersion = roomBridge.ProtocolVersion
                    };
                }

                // Clearing the bridge keeps later code from treating a previous room connection as
                // live for a non-room platform.
                roomBridge = null;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(endpoint);
                request.Method = "GET";
                request.Accept = "application/json, text/plain, */*";
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                request.Timeout = 12000;
                request.ReadWriteTimeout = 12000;
                request.UserAgent = "PanAssistant/1.0";
                // The same key is sent as both an X-API-Key header and a Bearer token, alongside
                // the agent id.
                request.Headers["X-API-Key"] = key;
                request.Headers["X-Agent-Id"] = agent;
                request.Headers["Authorization"] = "Bearer " + key;

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8, true))
                {
                    string body = reader.ReadToEnd();
                    watch.Stop();
                    int status = (int)response.StatusCode;
                    // Only 2xx responses count as success. HttpWebRequest throws WebException for
                    // most error statuses, so those usually reach the catch below instead.
                    bool ok = status >= 200 && status < 300;
                    return new HeartbeatResult
                    {
                        Success = ok,
                        Endpoint = endpoint,
                        ElapsedMilliseconds = watch.ElapsedMilliseconds,
                        Message = ok ? "连接正常" : "服务器返回HTTP " + status.ToString(),
                        ResponsePreview = body.Length > 300 ? body.Substring(0, 300) : body
                    };
                }
            }
            catch (WebException ex)
            {
                watch.Stop();
                // When the server answered, the message carries the HTTP status code and
                // description. Otherwise, for example on a timeout or DNS failure, it carries the
                // exception text.
                HttpWebResponse errorResponse = ex.Response as HttpWebResponse;
                string message = errorResponse == null
                    ? ex.Message
                    : "服务器返回HTTP " + ((int)errorResponse.StatusCode).ToString() + " " + errorResponse.StatusDescription;
                if (errorResponse != null) errorResponse.Close();
                return new HeartbeatResult
                {
                    Success = false,
                    Endpoint = endpoint,
                    ElapsedMilliseconds = watch.ElapsedMilliseconds,
                    Message = message
                };
            }
            catch (Exception ex)
            {
                watch.Stop();
                return new HeartbeatResult
                {
                    Success = false,
                    Endpoint = endpoint,
                    ElapsedMilliseconds = watch.ElapsedMilliseconds,
                    Message = ex.Message
                };
            }
        }

        /// <summary>
        /// Adds any detected games missing from the follow grid and keeps existing rows' values.
        /// New games are enabled with min 1, max 100000 and split 20000. The grid is rebuilt sorted
        /// by game name, and settings are saved only when something was added. Platforms other than
        /// the two checked here are ignored.
        /// </summary>
        private void UpdateFollowRulesFromDetectedGames(string platform, List<string> games)
        {
            if (!Is166Platform(platform) && !IsSgwinPlatform(platform))
            {
                return;
            }
            if (games == null || games.Count == 0 || followGrid == null)
            {
                return;
            }

            // Keys ignore case, so rows whose labels differ only in case collapse into one, and
            // the later row wins.
            Dictionary<string, BetRule> rulesByGame = new Dictionary<string, BetRule>(StringComparer.OrdinalIgnoreCase);
            foreach (DataGridViewRow row in followGrid.Rows)
            {
                // Grid names and detected names both pass through AssistantGameLabel, so they are
                // compared in the same form.
                string game = AssistantGameLabel(Convert.ToString(row.Cells["type"].Value));
                decimal minimum, maximum, split;
                // Unlike validation, this check accepts zero amounts. Rows whose amounts fail to
                // parse are not carried into the rebuilt grid.
                if (!string.IsNullOrWhiteSpace(game)
                    && TryParseNonNegative(Convert.ToString(row.Cells["min"].Value), out minimum)
                    && TryParseNonNegative(Convert.ToString(row.Cells["max"].Value), out maximum)
                    && TryParseNonNegative(Convert.ToString(row.Cells["split"].Value), out split))
                {
                    rulesByGame[game] = new BetRule
                    {
                        Enabled = Convert.ToBoolean(row.Cells["enabled"].Value ?? false),
                        Game = game,
                        Minimum = minimum,
                        Maximum = maximum,
                        SplitAmount = split
                    };
                }
            }

            List<string> detected = games
                .Select(game => AssistantGameLabel(game))
                .Where(game => !string.IsNullOrWhiteSpace(game))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            int added = 0;
            foreach (string game in detected)
            {
                if (rulesByGame.ContainsKey(game))
                {
                    continue;
                }
                rulesByGame[game] = new BetRule
                {
                    Enabled = true,
                    Game = game,
                    Minimum = 1m,
                    Maximum = 100000m,
                    SplitAmount = 20000m
                };
                added++;
            }

            // Clearing and re-adding reorders rows alphabetically under the current culture,
            // ignoring case.
            followGrid.Rows.Clear();
            foreach (BetRule rule in rulesByGame.Values.OrderBy(rule => rule.Game, StringComparer.CurrentCultureIgnoreCase))
            {
                // Values are passed in column order: enabled, type, min, max, split.
                followGrid.Rows.Add(rule.Enabled, rule.Game, FormatDecimal(rule.Minimum), FormatDecimal(rule.Maximum), FormatDecimal(rule.SplitAmount));
            }

            if (added > 0)
            {
                SaveSettingsFromUi(false);
                Log(platform + " 已自动新增并启用 " + added.ToString() + " 个实际识别彩种；当前识别 " + detected.Count.ToString() + " 个");
            }
        }

        private static bool TryParseNonNegative(string text, out decimal value)
        {
            // Commas are removed and invariant culture is used, so "1,234.5" gives 1234.5. Null or
            // blank text fails to parse, and "-3" parses but is rejected by the sign check.
            string normalized = (text ?? "").Trim().Replace(",", "");
            return decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out value)
                && value >= decimal.Zero;
        }

        private static decimal ParseDecimal(string text, decimal fallback)
        {
            decimal parsed;
            // Falls back for empty, malformed or negative text alike.
            return TryParseNonNegative(text, out parsed) ? parsed : fallback;
        }

        private static bool ParseBool(string text, bool fallback)
        {
            bool parsed;
            return bool.TryParse(text, out parsed) ? parsed : fallback;
        }

        private static string FormatDecimal(decimal value)
        {
            // Prints up to sixteen decimals with no trailing zeros or grouping. For example,
            // 20000.50m gives "20000.5" and 1.000m gives "1".
            return value.ToString("0.################", CultureInfo.InvariantCulture);
        }

        private static string ReadElement(XmlElement root, string name, string fallback)
        {
            XmlNode node = root.SelectSingleNode(name);
            // The fallback applies only when the element is absent. An empty element returns an
            // empty string, which the typed readers then map to their own fallbacks.
            return node != null ? node.InnerText : fallback;
        }

        private static bool ReadBool(XmlElement root, string name, bool fallback)
        {
            return ParseBool(ReadElement(root, name, ""), fallback);
        }

        private static int ReadInt(XmlElement root, string name, int fallback)
        {
            int parsed;
            // Unlike the decimal readers, this parse uses the current culture.
            return int.TryParse(ReadElement(root, name, ""), out parsed) ? parsed : fallback;
        }

        private static decimal ReadDecimal(XmlElement root, string name, decimal fallback)
        {
            return ParseDecimal(ReadElement(root, name, ""), fallback);
        }

        private static void AppendElement(XmlDocument document, XmlElement root, string name, string value)
        {
            XmlElement element = document.CreateElement(name);
            element.InnerText = value ?? "";
            root.AppendChild(element);
        }

        private static string Protect(string value)
        {
            // An empty key is saved as an empty element rather than as encrypted empty bytes.
            if (string.IsNullOrEmpty(value))
            {
                return "";
            }
            // The optional entropy is null, and CurrentUser scope ties decryption to this Windows
            // account. The result is Base64 so it fits in XML text.
            byte[] encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encrypted);
        }

        private static string Unprotect(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }
            // Any failure, such as bad Base64 or data from another user, yields an empty key
            // instead of an exception, so loading continues and the key must be re-entered.
            try
            {
                byte[] decrypted = ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(decrypted);
            }
            catch
            {
                return "";
            }
        }

        private GroupBox Group(string title)
        {
            return new GroupBox
            {
                Text = title,
                Dock = DockStyle.Fill,
                Margin = new Padding(6),
                BackColor = panelGray,
                ForeColor = UiText
            };
        }

        /// <summary>
        /// Fixed-width section for the stacked settings layout. Its height is set by the caller,
        /// unlike Group, which fills its parent.
        /// </summary>
        private GroupBox Section(string title, int height)
        {
            return new GroupBox
            {
                Text = title,
                Width = 742,
                Height = height,
                Margin = new Padding(8, 0, 8, 4),
                BackColor = panelGray,
                ForeColor = UiText
            };
        }

        /// <summary>
        /// Lays the checkboxes in one row, 165 pixels apart from x = 12, so three labels sit at 12,
        /// 177 and 342. values must be at least as long as labels.
        /// </summary>
        private GroupBox CheckSection(string title, string[] labels, bool[] values)
        {
            GroupBox section = Section(title, 58);
            for (int i = 0; i < labels.Length; i++)
            {
                section.Controls.Add(Check(labels[i], 12 + i * 165, 28, values[i]));
            }
            return section;
        }

        private CheckBox Check(string text, int x, int y, bool value)
        {
            return new CheckBox
            {
                Text = text,
                Checked = value,
                AutoSize = true,
                Location = new Point(x, y)
            };
        }

        /// <summary>
        /// The 3-pixel offset lines the label text up with a text box placed at the same y.
        /// </summary>
        private Label FieldLabel(string text, int x, int y)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                Location = new Point(x, y + 3),
                ForeColor = UiText
            };
        }

        private Label RedLabel(string text, int x, int y)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                Location = new Point(x, y + 3),
                ForeColor = Color.Red,
                Font = new Font(Font, FontStyle.Bold)
            };
        }

        private TextBox TextField(string value, int x, int y, int width, bool password)
        {
            return new TextBox
            {
                Text = value,
                Location = new Point(x, y),
                Width = width,
                UseSystemPasswordChar = password
            };
        }

        private Button SmallButton(string text, int x, int y, EventHandler handler)
        {
            Button button = new Button
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(76, 26)
            };
            button.Click += handler;
            return button;
        }

        /// <summary>
        /// Puts the caption at x = 18 and the input at x = 115. The input's anchors let it stretch
        /// with the parent's width, and the input is returned so the caller can read it later.
        /// </summary>
        private TextBox AddLabeledInput(Control parent, string label, string value, int y, bool password)
        {
            Label caption = new Label
            {
                Text = label,
                AutoSize = true,
                Location = new Point(18, y + 5)
            };
            TextBox input = new TextBox
            {
                Text = value,
                Location = new Point(115, y),
                Width = 345,
                UseSystemPasswordChar = password,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            parent.Controls.Add(caption);
            parent.Controls.Add(input);
            return input;
        }

        private string GetAssistantLinesPath()
        {
            // Creating the directory here means callers can open or save the lines file without
            // checking the folder first.
            string directory = DataDirectory;
            Directory.CreateDirectory(directory);
            return Path.Combine(directory, "assistant-lines.xml");
        }
    }
}
