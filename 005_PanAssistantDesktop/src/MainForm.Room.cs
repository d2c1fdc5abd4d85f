using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PanAssistantDesktop
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Starts the 150 ms debounce timer unless it is already running, so requests made close
        /// together become one report.
        /// </summary>
        private void RequestAssistantPresenceReport()
        {
            if (IsDisposed) return;
            if (InvokeRequired) { BeginInvoke(new Action(RequestAssistantPresenceReport)); return; }
            if (!assistantPresenceTimer.Enabled) assistantPresenceTimer.Start();
        }

        /// <summary>
        /// Sends the routes of assistantRoutes to the room while the bridge is ready. A request made
        /// while a report is running is remembered and sent once that report ends.
        /// </summary>
        private async Task ReportAssistantPresenceNow()
        {
            RoomBridgeClient client = roomBridge;
            if (client == null || !client.Ready) return;
            if (assistantPresenceReporting) { assistantPresencePending = true; return; }
            assistantPresenceReporting = true;
            try
            {
                do
                {
                    assistantPresencePending = false;
                    // Routes are read on the UI thread, since their builders read the member pages.
                    List<AssistantRoute> routes = assistantRoutes.Values.Select(route => route()).Where(route => route != null).ToList();
                    foreach (AssistantRoute route in routes)
                    {
                        AssistantLineProfile profile;
                        if (route.RouteLine == null || !assistantLineProfiles.TryGetValue(route.RouteLine, out profile)) continue;
                        if (string.IsNullOrEmpty(route.Provider)) route.Provider = profile.Provider;
                        if (string.IsNullOrEmpty(route.Note)) route.Note = profile.Note;
                    }
                    await Task.Run(() => client.ReportPresence(routes));
                }
                while (assistantPresencePending && client.Ready && ReferenceEquals(client, roomBridge));
            }
            catch (Exception exception)
            {
                Log("在线状态上报失败：" + exception.Message);
                if (!client.Ready && !IsDisposed) roomBridgeStatus.Text = "房间连接失效：" + exception.Message;
            }
            finally
            {
                assistantPresenceReporting = false;
            }
        }
    }
}
