/*
 * Records the bet orders that arrive from a room under the target route line they name, and shows
 * them in a tab control for each route, with one tab and one grid per game. Upstream details are
 * read out of receipt text with regular expressions. Raw records are kept per route, newest
 * insertions first, and merged into one display row per room, route, account, game, issue and
 * receipt time. Each refresh rebuilds the game tabs, then changes the grids in place so that the
 * selection and scroll position survive. Pasted login URLs are checked, deduplicated and merged
 * into a route's server grid and cache file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using RobotTool.Ocr;
namespace PanAssistantDesktop
{
    public sealed partial class MainForm : Form
    {
        private static string ExtractRestoredUpstreamId(string message)
        {
            Match match = Regex.Match(message ?? "", @"上游成功[：:]\s*([^\s@（]+)");
            if (!match.Success)
            {
                return "";
            }
            return match.Groups[1].Value;
        }

        /// <summary>
        /// The literal phrases are tested first, so a message that holds both "上游成功" and "上游结果未知"
        /// reports SUCCESS. Otherwise one of five English state words straight after "上游" is
        /// matched in any case and upper-cased, so "上游rejected：x" gives "REJECTED". Returns an
        /// empty string when nothing matches.
        /// </summary>
        private static string ExtractRestoredUpstreamState(string message)
        {
            if ((message ?? "").IndexOf("上游成功", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "SUCCESS";
            }
            if ((message ?? "").IndexOf("上游结果未知", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "UNKNOWN";
            }
            Match match = Regex.Match(message ?? "", @"上游(SUCCESS|REJECTED|FAILED|UNKNOWN|CLOSED)(?:[：:]|\b)", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                return "";
            }
            return match.Groups[1].Value.ToUpperInvariant();
        }

        /// <summary>
        /// Cuts everything from an optional '·', '/' or '-' separator through a ROOM- tag to the
        /// end of the text, then trims the result and closes up spaces around slashes. For example,
        /// "大 / 单 · ROOM-7 abc" becomes "大/单".
        /// </summary>
        private static string CleanAssistantOrderContent(string content)
        {
            string value = Regex.Replace(content ?? "", @"(?:\s*[·/\-]\s*)?ROOM-[A-Za-z0-9\-]+.*$", "", RegexOptions.IgnoreCase);
            return Regex.Replace(value.Trim(), @"\s*/\s*", "/");
        }

        /// <summary>
        /// Joins six fields with the U+001F unit separator, so text in one field cannot run into
        /// the next and match a different split. The game is normalized so that different labels
        /// for the same game still group together.
        /// </summary>
        private static string AssistantOrderGroupKey(AssistantOrderRecord record)
        {
            return string.Join("\u001f", new string[]
            {
                (record.Room ?? "").Trim(),
                (record.RouteLine ?? "").Trim(),
                (record.Account ?? "").Trim(),
                NormalizeAssistantGame(record.Game),
                (record.Issue ?? "").Trim(),
                (record.ReceivedAt ?? "").Trim()
            });
        }

        /// <summary>
        /// Collapses raw records into one display record per group key, compared
        /// case-insensitively. A group of one keeps its own OrderId. Larger groups get "GROUP|"
        /// plus the key, and RefreshOrderGrid and the double-click lookup use that value as the row
        /// identity. Amounts and transfer amounts are summed, and ItemCount holds the number of
        /// merged records.
        /// </summary>
        private static List<AssistantOrderRecord> ProjectAssistantOrderGroups(IEnumerable<AssistantOrderRecord> source)
        {
            if (source == null)
            {
                return new List<AssistantOrderRecord>();
            }
            return source
                .GroupBy(AssistantOrderGroupKey, StringComparer.OrdinalIgnoreCase)
                .Select(group =>
                {
                    List<AssistantOrderRecord> list = group.ToList();
                    AssistantOrderRecord first = list[0];
                    // UpsertAssistantRouteOrder puts new records at the front of the list, so
                    // reversing the group joins the content of earlier-inserted records first.
                    // Empty and repeated cleaned contents are dropped.
                    List<AssistantOrderRecord> chronological = list.Count > 1 ? list.AsEnumerable().Reverse().ToList() : list;
                    string content = string.Join("; ", chronological
                        .Select(item => CleanAssistantOrderContent(item.Content))
                        .Where(value => value.Length > 0)
                        .Distinct(StringComparer.OrdinalIgnoreCase));
                    // The all-success test reads the stored UpstreamState directly, so a record
                    // with a blank state stops the group from counting as successful.
                    bool allSuccess = list.All(item => string.Equals(item.UpstreamState, "SUCCESS", StringComparison.OrdinalIgnoreCase));
                    // Chooses the record that speaks for a mixed group: the first UNKNOWN record,
                    // else the first PENDING one, else the first that is not SUCCESS. For example,
                    // a group of SUCCESS, validated-with-no-state and REJECTED records takes the
                    // middle record and shows PENDING.
                    AssistantOrderRecord important = list.FirstOrDefault(item => AssistantOrderState(item) == "UNKNOWN") ?? list.FirstOrDefault(item => AssistantOrderState(item) == "PENDING") ?? list.FirstOrDefault(item => !string.Equals(item.UpstreamState, "SUCCESS", StringComparison.OrdinalIgnoreCase));
                    // Upstream order ids and odds are filled in only when the whole group
                    // succeeded. In that case the ids are the distinct non-blank ids joined by
                    // commas, and the odds are the first positive value. Otherwise they are blank
                    // and 0.
                    return new AssistantOrderRecord
                    {
                        Room = first.Room,
                        ReceivedAt = first.ReceivedAt,
                        OrderId = list.Count == 1 ? first.OrderId : "GROUP|" + group.Key,
                        Account = first.Account,
                        Game = first.Game,
                        Issue = first.Issue,
                        Content = content,
                        RouteLine = first.RouteLine,
                        RouteName = first.RouteName,
                        Outcome = allSuccess ? "validated" : (important == null ? first.Outcome : important.Outcome),
                        Message = allSuccess ? first.Message : (important == null ? first.Message : important.Message),
                        UpstreamState = allSuccess ? "SUCCESS" : AssistantOrderState(important ?? first),
                        UpstreamOrderId = allSuccess ? string.Join(",", list.Select(item => item.UpstreamOrderId).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase)) : "",
                        UpstreamOdds = allSuccess ? list.Select(item => item.UpstreamOdds).FirstOrDefault(value => value > 0m) : 0m,
                        Amount = list.Sum(item => item.Amount),
                        TransferAmount = list.Sum(item => item.TransferAmount),
                        ItemCount = list.Count
                    };
                })
                .ToList();
        }

        /// <summary>
        /// Reads the first number after '@', allowing spaces between them, using the invariant
        /// culture. For example, "上游成功：A1 @ 1.95" gives 1.95. Returns 0 when there is no number or
        /// it cannot be parsed.
        /// </summary>
        private static decimal ExtractRestoredUpstreamOdds(string message)
        {
            Match match = Regex.Match(message ?? "", @"@\s*([0-9]+(?:\.[0-9]+)?)");
            decimal value;
            if (!match.Success || !decimal.TryParse(match.Groups[1].Value, NumberStyles.Any, CultureInfo.InvariantCulture, out value))
            {
                return 0m;
            }
            return value;
        }

        /// <summary>
        /// A stored UpstreamState always wins and is upper-cased. Without one, a message containing
        /// "上游未提交" means FAILED. Otherwise an Outcome of "validated" means PENDING, and any other
        /// outcome means REJECTED.
        /// </summary>
        private static string AssistantOrderState(AssistantOrderRecord record)
        {
            if (!string.IsNullOrWhiteSpace(record.UpstreamState))
            {
                return record.UpstreamState.ToUpperInvariant();
            }
            if ((record.Message ?? "").Contains("上游未提交"))
            {
                return "FAILED";
            }
            return record.Outcome == "validated" ? "PENDING" : "REJECTED";
        }

        /// <summary>
        /// Turns a room order and its receipt into a route record stamped with the current room id,
        /// which is empty when the agentId control is null. The route line is resolved from the
        /// order's line and name. If none can be resolved, the order is only logged and never
        /// reaches a route list or grid.
        /// </summary>
        private void UpsertAssistantRouteOrder(RoomOrder order, RoomReceipt receipt, string receivedAt)
        {
            string routeLine = ResolveAssistantRouteLine(order.RouteLine, order.RouteName);
            if (string.IsNullOrWhiteSpace(routeLine))
            {
                Log(order.Id + "：未提供可识别的目标线路，保留在房间接收记录");
                return;
            }
            AssistantOrderRecord record = new AssistantOrderRecord
            {
                Room = agentId == null ? "" : agentId.Text.Trim(),
                ReceivedAt = receivedAt,
                OrderId = order.Id,
                Account = order.Account,
                Game = order.Game,
                Issue = order.Issue,
                Content = order.Content,
                RouteLine = routeLine,
                RouteName = order.RouteName,
                Amount = order.Amount,
                TransferAmount = order.TransferAmount,
                Outcome = receipt.Outcome,
                Message = receipt.Message
            };
            UpsertAssistantRouteOrder(record, true);
        }

        /// <summary>
        /// Route lists are created on first use. A record with the same OrderId and Room, compared
        /// case-insensitively, is replaced in place and keeps its position. A new record goes to
        /// the front. Passing refresh as false lets a caller add many records and redraw once
        /// afterwards.
        /// </summary>
        private void UpsertAssistantRouteOrder(AssistantOrderRecord record, bool refresh)
        {
            List<AssistantOrderRecord> records;
            if (!assistantRouteOrders.TryGetValue(record.RouteLine, out records))
            {
                records = new List<AssistantOrderRecord>();
                assistantRouteOrders[record.RouteLine] = records;
            }
            int existing = records.FindIndex(item => string.Equals(item.OrderId, record.OrderId, StringComparison.OrdinalIgnoreCase) && string.Equals(item.Room ?? "", record.Room ?? "", StringComparison.OrdinalIgnoreCase));
            if (existing >= 0)
            {
                records[existing] = record;
            }
            else
            {
                records.Insert(0, record);
            }
            if (refresh)
            {
                RefreshAssistantRouteOrders(record.RouteLine);
            }
        }

        /// <summary>
        /// Does nothing when no game tab control is registered for the route or it has been
        /// disposed. It passes "-" as the current game, which addGame ignores, so only the games
        /// already detected and the games found in records produce tabs.
        /// </summary>
        private void RefreshAssistantRouteOrders(string routeLine)
        {
            TabControl gameTabs;
            if (!assistantRouteGameTabs.TryGetValue(routeLine, out gameTabs) || gameTabs.IsDisposed)
            {
                return;
            }
            HashSet<string> detectedGames;
            List<string> games = assistantRouteDetectedGames.TryGetValue(routeLine, out detectedGames) ? detectedGames.ToList() : new List<string>();
            UpdateGameTabs(routeLine, gameTabs, games, "-");
        }

        /// <summary>
        /// Brings the route's game tabs into line with the detected games and the games of current
        /// records. It removes stale tabs, creates missing tabs with their grids, refreshes every
        /// grid, and updates the route's status label.
        /// </summary>
        private void UpdateGameTabs(string routeLine, TabControl gameTabs, List<string> availableGames, string currentGame)
        {
            List<string> games = new List<string>();
            // Adds the display label of a game unless it is blank, "-" or already present under
            // the same normalized key. The first label seen for a key is the one kept.
            Action<string> addGame = delegate (string game)
            {
                if (string.IsNullOrWhiteSpace(game) || game == "-")
                {
                    return;
                }
                string label = AssistantGameLabel(game);
                if (!games.Any(existing => string.Equals(NormalizeAssistantGame(existing), NormalizeAssistantGame(label), StringComparison.OrdinalIgnoreCase)))
                {
                    games.Add(label);
                }
            };
            addGame(currentGame);
            if (availableGames != null)
            {
                foreach (string game in availableGames)
                {
                    addGame(game);
                }
            }
            // The detected set is saved before the record games are added, so a tab that exists
            // only because of records is passed to RefreshOrderGrid as not recognized. Saving it
            // also replaces the route's stored set, which RefreshAssistantRouteOrders feeds back
            // in later.
            HashSet<string> detectedGameKeys = new HashSet<string>(games.Select(NormalizeAssistantGame).Where(game => game.Length > 0), StringComparer.OrdinalIgnoreCase);
            assistantRouteDetectedGames[routeLine] = detectedGameKeys;
            List<AssistantOrderRecord> records;
            if (assistantRouteOrders.TryGetValue(routeLine, out records))
            {
                // Only records that pass IsCurrentAssistantRecord are shown. The same filtered
                // list feeds the status count below. When the route has no list at all, records
                // stays null, and ProjectAssistantOrderGroups turns that into an empty list.
                records = records.Where(IsCurrentAssistantRecord).ToList();
                foreach (AssistantOrderRecord assigned in records)
                {
                    addGame(assigned.Game);
                }
            }
            HashSet<string> wanted = new HashSet<string>(games.Select(NormalizeAssistantGame), StringComparer.OrdinalIgnoreCase);
            // The pages are copied into an array before any removal, so the tab collection is not
            // changed while it is being enumerated. Each removed page is disposed together with
            // its grid.
            foreach (TabPage stale in gameTabs.TabPages.Cast<TabPage>().Where(page => !wanted.Contains(NormalizeAssistantGame(Convert.ToString(page.Tag)))).ToArray())
            {
                gameTabs.TabPages.Remove(stale);
                stale.Dispose();
            }
            foreach (string game in games)
            {
                string key = NormalizeAssistantGame(game);
                // Pages are matched by their Tag, which holds the label they were created with,
                // normalized the same way as the wanted keys.
                TabPage gamePage = gameTabs.TabPages.Cast<TabPage>().FirstOrDefault(page => NormalizeAssistantGame(Convert.ToString(page.Tag)) == key);
                DataGridView orders;
                if (gamePage == null)
                {
                    gamePage = new TabPage(game) { BackColor = Color.White, Tag = game };
                    orders = new QuietOrderGrid
                    {
                        Dock = DockStyle.Fill,
                        BackgroundColor = Color.White,
                        BorderStyle = BorderStyle.None,
                        AllowUserToAddRows = false,
                        RowHeadersVisible = false,
                        ReadOnly = true,
                        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
                    };
                    orders.EnableHeadersVisualStyles = false;
                    orders.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(220, 234, 247);
                    orders.GridColor = Color.FromArgb(188, 211, 232);
                    orders.Columns.Add("round", "期号");
                    orders.Columns.Add("time", "接收时间");
                    orders.Columns.Add("detail", "会员 / 注单详情");
                    orders.Columns.Add("amount", "原金额");
                    orders.Columns.Add("count", "应传金额");
                    orders.Columns.Add("state", "注单状态");
                    orders.Columns.Add("description", "状态详情");
                    // Fill weights are relative, so the detail column gets about 88 of the 222
                    // total width units. The status-detail column wraps, and rows grow to fit it.
                    orders.Columns[0].FillWeight = 14F;
                    orders.Columns[1].FillWeight = 24F;
                    orders.Columns[2].FillWeight = 88F;
                    orders.Columns[3].FillWeight = 14F;
                    orders.Columns[4].FillWeight = 14F;
                    orders.Columns[5].FillWeight = 18F;
                    orders.Columns[6].FillWeight = 50F;
                    orders.Columns[6].DefaultCellStyle.WrapMode = DataGridViewTriState.True;
                    orders.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
                    StyleAssistantGrid(orders);
                    gamePage.Controls.Add(orders);
                    gameTabs.TabPages.Add(gamePage);
                    ApplyAssistantTheme(gamePage);
                    // Double-clicking a status-detail cell projects the route's current records
                    // for this game again at the moment of the click, so the details are up to
                    // date. The row Tag is matched against OrderId, which is a group key for
                    // merged rows. The transfer amount is passed on as the amount.
                    orders.CellDoubleClick += delegate (object sender, DataGridViewCellEventArgs e)
                    {
                        if (e.RowIndex < 0 || e.ColumnIndex != 6)
                        {
                            return;
                        }
                        List<AssistantOrderRecord> source;
                        if (!assistantRouteOrders.TryGetValue(routeLine, out source))
                        {
                            return;
                        }
                        AssistantOrderRecord item = ProjectAssistantOrderGroups(source.Where(record => IsCurrentAssistantRecord(record) && NormalizeAssistantGame(record.Game) == key)).FirstOrDefault(record => record.OrderId == Convert.ToString(orders.Rows[e.RowIndex].Tag));
                        if (item == null)
                        {
                            return;
                        }
                        ShowFailureDetail(new AssistantFailureEntry
                        {
                            Room = agentId.Text,
                            OrderId = item.OrderId,
                            RouteLine = item.RouteLine,
                            RouteName = item.RouteName,
                            Account = item.Account,
                            Game = item.Game,
                            Issue = item.Issue,
                            Content = item.Content,
                            Amount = item.TransferAmount,
                            State = AssistantOrderState(item),
                            Message = item.Message
                        });
                    };
                }
                else
                {
                    // The grid is expected to be the only control on a page created above.
                    orders = (DataGridView)gamePage.Controls[0];
                }
                // Each game's grid gets only the groups for its own normalized game key.
                List<AssistantOrderRecord> displayed = ProjectAssistantOrderGroups(records == null ? null : records.Where(item => NormalizeAssistantGame(item.Game) == key));
                RefreshOrderGrid(orders, displayed, detectedGameKeys.Contains(key));
            }
            // The status counts projected groups, not raw records. The success count compares with
            // the exact "SUCCESS" string, which the projection writes for groups that fully
            // succeeded.
            Label status;
            if (assistantRouteOrderStatus.TryGetValue(routeLine, out status))
            {
                List<AssistantOrderRecord> displayed = ProjectAssistantOrderGroups(records);
                int count = displayed.Count;
                int success = displayed.Count(item => item.UpstreamState == "SUCCESS");
                status.Text = count == 0 ? "房间注单：等待对应线路订单 · SGWIN信用支持自动提交与结果回传" : "房间注单：已接收 " + count + " 笔 · 上游成功 " + success + " 笔";
                status.ForeColor = count == 0 ? UiWarning : UiSuccess;
            }
        }

        /// <summary>
        /// Syncs the grid with the records by row identity, which is the Tag holding OrderId. It
        /// removes, inserts or moves rows only where needed and rewrites only cells whose value has
        /// changed. The current cell, selection and scroll position are recorded first so they can
        /// be put back afterwards.
        /// </summary>
        private static void RefreshOrderGrid(DataGridView orders, IList<AssistantOrderRecord> records, bool recognized)
        {
            HashSet<string> desired = new HashSet<string>(records.Select(record => record.OrderId), StringComparer.OrdinalIgnoreCase);
            DataGridViewRow currentRow = orders.CurrentRow;
            int currentColumn = orders.CurrentCell == null ? 0 : orders.CurrentCell.ColumnIndex;
            DataGridViewRow[] selectedRows = orders.SelectedRows.Cast<DataGridViewRow>().ToArray();
            int firstDisplayed = orders.FirstDisplayedScrollingRowIndex;
            // Mono reports 0 for an empty grid, so the index is checked against the rows too.
            DataGridViewRow firstDisplayedRow = firstDisplayed >= 0 && firstDisplayed < orders.Rows.Count ? orders.Rows[firstDisplayed] : null;
            int horizontalOffset = orders.HorizontalScrollingOffset;
            bool membershipChanged = false;
            // Only a real row add/remove/reorder invalidates the user's current context.
            // In-place status updates must not move the viewport.
            orders.SuspendLayout();
            try
            {
                // Rows whose record is gone are removed before the lookup below is built, so that
                // lookup holds only rows that will stay.
                foreach (DataGridViewRow row in orders.Rows.Cast<DataGridViewRow>().Where(row => !desired.Contains(Convert.ToString(row.Tag))).ToArray())
                {
                    orders.Rows.Remove(row);
                    membershipChanged = true;
                }
                Dictionary<string, DataGridViewRow> existingRows = orders.Rows.Cast<DataGridViewRow>().ToDictionary(row => Convert.ToString(row.Tag), StringComparer.OrdinalIgnoreCase);
                for (int index = 0; index < records.Count; index++)
                {
                    AssistantOrderRecord record = records[index];
                    DataGridViewRow row;
                    // A missing record gets a blank row at its target index. A row at the wrong
                    // index is taken out and put back at that index. After the loop, the row order
                    // matches the order of the records.
                    if (!existingRows.TryGetValue(record.OrderId, out row))
                    {
                        orders.Rows.Insert(index, 1);
                        row = orders.Rows[index];
                        row.Tag = record.OrderId;
                        membershipChanged = true;
                    }
                    else if (row.Index != index)
                    {
                        orders.Rows.Remove(row);
                        orders.Rows.Insert(index, row);
                        membershipChanged = true;
                    }
                    // SUCCESS is read from the raw UpstreamState. Other rows show their derived
                    // state: UNKNOWN and PENDING each have their own text, and everything else
                    // shows as failed.
                    bool success = string.Equals(record.UpstreamState, "SUCCESS", StringComparison.OrdinalIgnoreCase);
                    string state = AssistantOrderState(record);
                    string stateText = success ? "成功" : state == "UNKNOWN" ? "待核实" : state == "PENDING" ? "处理中" : "失败";
                    string detail = AssistantOrderPresentation.Detail(state, record.Message);
                    object[] values = new object[]
                    {
                        record.Issue, record.ReceivedAt, (record.Account ?? "-") + " · " + CleanAssistantOrderContent(record.Content),
                        record.Amount.ToString("0.00"), record.TransferAmount.ToString("0.00"), stateText, detail
                    };
                    // Cells are written only when the value differs, so a refresh that changes
                    // nothing does not touch the cells. Amounts are formatted with the current
                    // culture.
                    for (int valueIndex = 0; valueIndex < values.Length; valueIndex++)
                    {
                        if (!object.Equals(row.Cells[valueIndex].Value, values[valueIndex]))
                        {
                            row.Cells[valueIndex].Value = values[valueIndex];
                        }
                    }
                    // Green marks success, the warning color marks UNKNOWN and PENDING, and the
                    // danger color marks the rest. Only the two state columns are colored.
                    Color rowColor = success ? UiSuccess : state == "UNKNOWN" || state == "PENDING" ? UiWarning : UiDanger;
                    if (row.Cells[5].Style.ForeColor != rowColor)
                    {
                        row.Cells[5].Style.ForeColor = rowColor;
                    }
                    if (row.Cells[6].Style.ForeColor != rowColor)
                    {
                        row.Cells[6].Style.ForeColor = rowColor;
                    }
                    // The tooltip counts at least one item. For example, ItemCount 3 and
                    // TransferAmount 150.50 give "3注 · 合计 150.5" followed by the full message, or
                    // the detail text when there is no message.
                    row.Cells[6].ToolTipText = (record.ItemCount <= 0 ? 1 : record.ItemCount) + "注 · 合计 " + record.TransferAmount.ToString("0.##", CultureInfo.InvariantCulture) + Environment.NewLine + (record.Message ?? detail);
                }
                // The cursor and selection are put back only when rows were added, removed or
                // moved. Rows that have since left the grid are skipped.
                if (membershipChanged && currentRow != null && currentRow.DataGridView == orders)
                {
                    if (orders.CurrentCell != currentRow.Cells[currentColumn])
                    {
                        orders.CurrentCell = currentRow.Cells[currentColumn];
                    }
                    orders.ClearSelection();
                    foreach (DataGridViewRow row in selectedRows)
                    {
                        if (row.DataGridView == orders)
                        {
                            row.Selected = true;
                        }
                    }
                }
                // If the grid had scrolled past row 0 and that row is still in it, its new index
                // is used. For example, a row shown first at index 5 that has moved to index 7
                // brings back 7. Otherwise the target is row 0.
                int restoreIndex = firstDisplayed > 0 && firstDisplayedRow != null && firstDisplayedRow.DataGridView == orders ? firstDisplayedRow.Index : 0;
                // DataGridView can reject programmatic scrolling in a hidden tab
                // until its handle and display area exist.
                if (orders.IsHandleCreated && orders.Visible && orders.DisplayedRowCount(false) > 0)
                {
                    // Frozen rows cannot become the first scrolling row, so they are skipped. The
                    // scroll position is set only when it differs, to avoid extra scrolling.
                    if (orders.Rows.Count > 0 && orders.Rows[restoreIndex].Visible && !orders.Rows[restoreIndex].Frozen && orders.FirstDisplayedScrollingRowIndex != restoreIndex)
                    {
                        orders.FirstDisplayedScrollingRowIndex = restoreIndex;
                    }
                    if (orders.HorizontalScrollingOffset != horizontalOffset)
                    {
                        orders.HorizontalScrollingOffset = horizontalOffset;
                    }
                }
            }
            finally
            {
                // ResumeLayout(false) ends the suspension without forcing a layout pass right
                // away.
                orders.ResumeLayout(false);
            }
        }

        /// <summary>
        /// Adds a caption label and a bold value label 73 pixels to its right, and returns the
        /// value label so that the caller can update its text later.
        /// </summary>
        private Label AddInfoPair(Control parent, string label, string value, int x, int y)
        {
            parent.Controls.Add(new Label { Text = label, AutoSize = true, Location = new Point(x, y), ForeColor = UiText });
            Label result = new Label
            {
                Text = value,
                AutoSize = true,
                Location = new Point(x + 73, y),
                ForeColor = UiText,
                Font = new Font(Font, FontStyle.Bold)
            };
            parent.Controls.Add(result);
            return result;
        }

        /// <summary>
        /// Pulls http and https URLs out of free text and returns them in the order found, each one
        /// without its fragment or trailing slash and with duplicates removed. It throws with a
        /// user-facing message when the text is empty, longer than 65536 characters, yields more
        /// than 50 URLs or yields none.
        /// </summary>
        private static List<string> ParsePastedServerUrls(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                throw new InvalidOperationException("剪贴板中没有网址，请先复制登录网址。");
            }
            if (text.Length > 65536)
            {
                throw new InvalidOperationException("粘贴内容太长，请只复制需要的登录网址。");
            }
            List<string> urls = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            text = Regex.Replace(text, @"(?<=\S)(?=https?://)", "\n", RegexOptions.IgnoreCase);
            // Splits on whitespace, angle brackets, quotes, commas, semicolons and brackets, in
            // both ASCII and full-width forms.
            string[] tokens = Regex.Split(text, @"[\s<>""'，；,;（）()【】\[\]{}]+");
            for (int index = 0; index < tokens.Length; index++)
            {
                string candidate = tokens[index].Trim().TrimEnd('。');
                if (candidate.Length == 0 || candidate.Length > 2048 || candidate.Contains("\\"))
                {
                    continue;
                }
                if (candidate.StartsWith("//", StringComparison.Ordinal))
                {
                    candidate = "https:" + candidate;
                }
                else if (candidate.IndexOf("://", StringComparison.Ordinal) < 0)
                {
                    if (candidate.IndexOf('.') < 1 || candidate.Contains("@"))
                    {
                        continue;
                    }
                    candidate = "https://" + candidate;
                }
                Uri uri;
                // Rejects anything that is not http or https, has no host, carries user info, or
                // has a host type that cannot be recognized.
                if (!Uri.TryCreate(candidate, UriKind.Absolute, out uri) ||
                    (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) ||
                    string.IsNullOrEmpty(uri.Host) || !string.IsNullOrEmpty(uri.UserInfo) ||
                    uri.HostNameType == UriHostNameType.Unknown)
                {
                    continue;
                }
                string normalized = new UriBuilder(uri) { Fragment = "" }.Uri.AbsoluteUri.TrimEnd('/');
                if (seen.Add(normalized))
                {
                    urls.Add(normalized);
                }
                // The check runs after each new URL is added, so the error is raised at the 51st
                // distinct URL.
                if (urls.Count > 50)
                {
                    throw new InvalidOperationException("一次最多粘贴 50 个登录网址。");
                }
            }
            if (urls.Count == 0)
            {
                throw new InvalidOperationException("没有识别到有效网址，请复制 http://、https:// 开头的网址或完整域名。");
            }
            return urls;
        }

        /// <summary>
        /// Merges pasted URLs into a route's server grid and writes the server cache file. Parsing
        /// errors and the limit of 50 are raised before the file or grid changes. Returns how many
        /// pasted URLs were new.
        /// </summary>
        private int ImportServerUrls(string routeLine, DataGridView grid, string text, bool selectFirst)
        {
            List<string> urls = ParsePastedServerUrls(text);
            Dictionary<string, DataGridViewRow> existingRows = new Dictionary<string, DataGridViewRow>(StringComparer.Ordinal);
            List<string> saved = new List<string>();
            foreach (DataGridViewRow row in grid.Rows)
            {
                string url = Convert.ToString(row.Cells[0].Value).TrimEnd('/');
                Uri parsed;
                // Existing grid URLs are normalized the same way as the parsed ones so that both
                // can be matched. The saved list keeps each existing URL with its trailing slash
                // trimmed, in grid order, and skips duplicates.
                string normalized = Uri.TryCreate(url, UriKind.Absolute, out parsed)
                    ? new UriBuilder(parsed) { Fragment = "" }.Uri.AbsoluteUri.TrimEnd('/')
                    : url;
                if (!existingRows.ContainsKey(normalized))
                {
                    existingRows.Add(normalized, row);
                    saved.Add(url);
                }
            }
            int changed = urls.Count(url => !existingRows.ContainsKey(url));
            foreach (string url in urls)
            {
                if (!existingRows.ContainsKey(url))
                {
                    saved.Add(url);
                }
            }
            if (saved.Count > 50)
            {
                throw new InvalidOperationException("服务器地址最多保存 50 条，请删减后再粘贴。");
            }
            // Only the file order puts the first pasted URL first. New grid rows are appended at
            // the end.
            if (selectFirst)
            {
                saved.RemoveAll(value => string.Equals(value, urls[0], StringComparison.Ordinal));
                saved.Insert(0, urls[0]);
            }
            File.WriteAllLines(GetServerCachePath(routeLine), saved.Distinct().ToArray(), Encoding.UTF8);
            foreach (string url in urls)
            {
                if (!existingRows.ContainsKey(url))
                {
                    // New rows start with an untested status and a paste-import source. They are
                    // added to the lookup so the selection below can find them.
                    existingRows.Add(url, grid.Rows[grid.Rows.Add(url, "未测试", "粘贴导入")]);
                }
            }
            // Makes the first pasted URL's row, new or existing, the current and only selected
            // row.
            if (selectFirst)
            {
                grid.ClearSelection();
                grid.CurrentCell = existingRows[urls[0]].Cells[0];
                existingRows[urls[0]].Selected = true;
            }
            return changed;
        }
    }
}
