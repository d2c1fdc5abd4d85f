/*
 * Keeps the desk's list of assistant lines (profiles keyed by id) and mirrors it in an XML file, a
 * row of panel buttons and one member tab per opened line. Loading parses and filters the XML,
 * adds the two default lines and writes the result straight back. Add, edit and delete all change
 * the assistantLineProfiles dictionary first, then save it, rebuild the buttons and request a
 * presence report, in that order. memberTabs and assistantRoutes are keyed by the same line id, so
 * deleting a line removes it from every one of these maps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml;

namespace PanAssistantDesktop
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Rebuilds the in-memory list from disk; clearing first means a reload never keeps
        /// profiles that are no longer in the file.
        /// </summary>
        private void LoadAssistantLineProfiles()
        {
            assistantLineProfiles.Clear();
            try
            {
                string path = GetAssistantLinesPath();
                if (File.Exists(path))
                {
                    XmlDocument document = new XmlDocument();
                    document.Load(path);
                    XmlNodeList lines = document.SelectNodes("/AssistantLines/Line");
                    foreach (XmlNode node in lines)
                    {
                        XmlElement element = node as XmlElement;
                        if (element == null)
                            continue;
                        string id = element.GetAttribute("Id");
                        string provider = element.GetAttribute("Provider");
                        string note = element.GetAttribute("Note");
                        // Accepts only the two base ids or a numbered suffix from 2 to 99, e.g.
                        // "desk_166_12" passes, while "desk_138_1" and "desk_138_100" are skipped;
                        // this is the same range NextAssistantLineId hands out.
                        bool validId = Regex.IsMatch(id, "^desk_(138|166)(_([2-9]|[1-9][0-9]))?$");
                        bool validProvider = IsSgwinProvider(provider) || Is166Platform(provider);
                        if (!validId || !validProvider)
                            continue;
                        string canonical = CanonicalProvider(provider);
                        // A blank note, or one equal to Legacy138Provider in any letter case, is
                        // shown as the canonical provider name instead.
                        string label = string.IsNullOrWhiteSpace(note) || string.Equals(note.Trim(), Legacy138Provider, StringComparison.OrdinalIgnoreCase) ? canonical : note.Trim();
                        // Duplicate ids in the file do not fail: the later Line element overwrites
                        // the earlier one.
                        assistantLineProfiles[id] = new AssistantLineProfile { Id = id, Provider = canonical, Note = label };
                    }
                }
            }
            catch (Exception ex)
            {
                Log("线路列表读取失败：" + ex.Message);
            }

            // The two default lines always exist after loading, and the save then rewrites the
            // file in normalized form.
            EnsureDefaultAssistantLine("desk_138", SgwinProvider);
            EnsureDefaultAssistantLine("desk_166", Provider166);
            SaveAssistantLineProfiles();
        }

        /// <summary>
        /// Only fills in a missing id, so a saved note or provider for a default line is kept.
        /// </summary>
        private void EnsureDefaultAssistantLine(string id, string provider)
        {
            if (!assistantLineProfiles.ContainsKey(id))
                assistantLineProfiles[id] = new AssistantLineProfile { Id = id, Provider = provider, Note = provider };
        }

        private void SaveAssistantLineProfiles()
        {
            try
            {
                XmlDocument document = new XmlDocument();
                XmlElement root = document.CreateElement("AssistantLines");
                document.AppendChild(root);
                // Writing in provider-then-id order keeps the file in the same order as the
                // buttons built by RebuildAssistantLineButtons.
                foreach (AssistantLineProfile profile in assistantLineProfiles.Values.OrderBy(line => line.Provider).ThenBy(line => line.Id))
                {
                    XmlElement item = document.CreateElement("Line");
                    item.SetAttribute("Id", profile.Id);
                    // Normalizes the stored profile itself, not just the XML attribute, so later
                    // reads of Provider see the canonical name.
                    profile.Provider = CanonicalProvider(profile.Provider);
                    item.SetAttribute("Provider", profile.Provider);
                    item.SetAttribute("Note", profile.Note ?? profile.Provider);
                    root.AppendChild(item);
                }
                document.Save(GetAssistantLinesPath());
            }
            catch (Exception ex)
            {
                Log("线路列表保存失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Picks the lowest free id for the provider's family; any provider that is not the 166
        /// platform falls into the desk_138 family. With desk_166 and desk_166_2 taken, it returns
        /// desk_166_3, and a number freed by a delete is reused.
        /// </summary>
        private string NextAssistantLineId(string provider)
        {
            string prefix = Is166Platform(provider) ? "desk_166" : "desk_138";
            if (!assistantLineProfiles.ContainsKey(prefix))
                return prefix;
            for (int number = 2; number <= 99; number++)
            {
                string id = prefix + "_" + number.ToString();
                if (!assistantLineProfiles.ContainsKey(id))
                    return id;
            }
            // Reached only once the base id and all suffixes 2 to 99 are taken.
            throw new InvalidOperationException(provider + "线路数量已达到上限");
        }

        private void RebuildAssistantLineButtons()
        {
            if (assistantLinePanel == null)
                return;
            // Layout is suspended while every button is recreated, so the panel is laid out once
            // at ResumeLayout.
            assistantLinePanel.SuspendLayout();
            assistantLinePanel.Controls.Clear();
            foreach (AssistantLineProfile profile in assistantLineProfiles.Values.OrderBy(line => line.Provider).ThenBy(line => line.Id))
            {
                // Tag holds the line id, which MemberClick reads to know which line to open.
                Button button = new Button { Text = "♟ " + profile.Note, Tag = profile.Id, Size = new Size(128, 27), Margin = new Padding(2), FlatStyle = FlatStyle.Flat, BackColor = chrome, TextAlign = ContentAlignment.MiddleLeft };
                button.FlatAppearance.BorderSize = 0;
                // With the flat border set to zero, this handler draws a one-pixel black outline
                // inside the client area.
                button.Paint += delegate(object sender, PaintEventArgs e)
                {
                    Button source = (Button)sender;
                    using (Pen pen = new Pen(Color.Black)) e.Graphics.DrawRectangle(pen, 0, 0, source.ClientSize.Width - 1, source.ClientSize.Height - 1);
                };
                button.Click += MemberClick;
                ContextMenuStrip menu = new ContextMenuStrip();
                // The lambdas capture profile from this loop iteration, so each menu acts on its
                // own line.
                menu.Items.Add("修改备注", null, delegate { EditAssistantLineNote(profile.Id); });
                // The two default lines get no delete entry; DeleteAssistantLine also refuses
                // them.
                if (profile.Id != "desk_138" && profile.Id != "desk_166")
                    menu.Items.Add("删除线路", null, delegate { DeleteAssistantLine(profile.Id); });
                button.ContextMenuStrip = menu;
                assistantLinePanel.Controls.Add(button);
            }
            Button add = new Button { Text = "+ 新增线路", Size = new Size(104, 27), Margin = new Padding(2), FlatStyle = FlatStyle.Flat, BackColor = Color.White };
            add.Click += delegate { AddAssistantLine(); };
            assistantLinePanel.Controls.Add(add);
            assistantLinePanel.ResumeLayout();
            ApplyAssistantTheme(assistantLinePanel);
        }

        /// <summary>
        /// Returns false on cancel and then echoes the given provider and note back through the out
        /// parameters. When allowProvider is false the provider combo is disabled, so only the note
        /// can change.
        /// </summary>
        private bool EditAssistantLineDialog(string title, string provider, string note, bool allowProvider, out string selectedProvider, out string selectedNote)
        {
            using (Form form = new Form())
            {
                form.Text = title;
                form.Width = 390;
                form.Height = 210;
                form.StartPosition = FormStartPosition.CenterParent;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                form.ShowInTaskbar = false;
                Label providerLabel = new Label { Text = "上游模板", AutoSize = true, Location = new Point(20, 24) };
                ComboBox providerBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(105, 20), Width = 230, Enabled = allowProvider };
                providerBox.Items.AddRange(new object[] { SgwinProvider, Provider166 });
                // Any provider that is not the 166 platform is shown as SgwinProvider, since the
                // combo offers only those two items.
                providerBox.SelectedItem = Is166Platform(provider) ? Provider166 : SgwinProvider;
                Label noteLabel = new Label { Text = "线路备注", AutoSize = true, Location = new Point(20, 65) };
                TextBox noteBox = new TextBox { Text = note ?? "", Location = new Point(105, 61), Width = 230, MaxLength = 40 };
                Button ok = new Button { Text = "确定", DialogResult = DialogResult.OK, Location = new Point(178, 112), Width = 74 };
                Button cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Location = new Point(261, 112), Width = 74 };
                form.Controls.AddRange(new Control[] { providerLabel, providerBox, noteLabel, noteBox, ok, cancel });
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                ApplyAssistantTheme(form);
                if (form.ShowDialog(this) != DialogResult.OK)
                {
                    selectedProvider = provider;
                    selectedNote = note;
                    return false;
                }
                selectedProvider = Convert.ToString(providerBox.SelectedItem);
                selectedNote = noteBox.Text.Trim();
                // An empty note falls back to the chosen provider name, so a button label is never
                // blank.
                if (string.IsNullOrWhiteSpace(selectedNote))
                    selectedNote = selectedProvider;
                return true;
            }
        }

        private void AddAssistantLine()
        {
            string provider;
            string note;
            if (!EditAssistantLineDialog("新增线路", SgwinProvider, "SGWIN线路2", true, out provider, out note))
                return;
            // Throws InvalidOperationException when the family already has 99 numbered lines.
            string routeLine = NextAssistantLineId(provider);
            try
            {
                // An id can be reused after a delete, so any login config left under it is cleared
                // first; if that fails, no line is added.
                ClearMemberProfile(routeLine);
            }
            catch (Exception ex)
            {
                MessageBox.Show("无法清除该线路编号的旧登录配置，请关闭占用文件的程序后重试。\n\n" + ex.Message, "新增线路", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // The profile is stored before the save and rebuild so that both include the new line.
            assistantLineProfiles[routeLine] = new AssistantLineProfile { Id = routeLine, Provider = provider, Note = note };
            SaveAssistantLineProfiles();
            RebuildAssistantLineButtons();
            RequestAssistantPresenceReport();
            Log("已新增线路：" + note + "（" + provider + " / " + routeLine + "）");
            OpenMemberTab(routeLine);
        }

        private void EditAssistantLineNote(string routeLine)
        {
            AssistantLineProfile profile;
            if (!assistantLineProfiles.TryGetValue(routeLine, out profile))
                return;
            string provider;
            string note;
            // allowProvider is false here, so the returned provider is the existing one and only
            // the note is applied.
            if (!EditAssistantLineDialog("修改线路备注", profile.Provider, profile.Note, false, out provider, out note))
                return;
            profile.Note = note;
            SaveAssistantLineProfiles();
            RebuildAssistantLineButtons();
            RequestAssistantPresenceReport();
            TabPage page;
            if (memberTabs.TryGetValue(routeLine, out page))
                page.Text = profile.Note + "会员";
            Log("已修改线路备注：" + routeLine + " -> " + profile.Note);
        }

        private void DeleteAssistantLine(string routeLine)
        {
            AssistantLineProfile profile;
            // Unknown ids and the two default lines are ignored without a prompt.
            if (!assistantLineProfiles.TryGetValue(routeLine, out profile) || routeLine == "desk_138" || routeLine == "desk_166")
                return;
            if (MessageBox.Show("删除线路“" + profile.Note + "”？该线路保存的用户名、密码和自动登录设置也会删除。", "删除线路", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
                return;
            try
            {
                // The login config is removed before anything else; on failure the method returns
                // and the line, tab and route are all left as they were.
                ClearMemberProfile(routeLine);
            }
            catch (Exception ex)
            {
                MessageBox.Show("登录配置删除失败，线路未删除。\n\n" + ex.Message, "删除线路", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            TabPage page;
            if (memberTabs.TryGetValue(routeLine, out page))
            {
                // The tab is taken out of memberTabs and the workspace before it is disposed, so
                // neither keeps a disposed page.
                memberTabs.Remove(routeLine);
                workspace.TabPages.Remove(page);
                page.Dispose();
            }
            assistantRoutes.Remove(routeLine);
            assistantLineProfiles.Remove(routeLine);
            SaveAssistantLineProfiles();
            RebuildAssistantLineButtons();
            RequestAssistantPresenceReport();
            Log("已删除线路及其登录配置：" + profile.Note + "（" + routeLine + "）");
        }

        private void MemberClick(object sender, EventArgs e)
        {
            Button clicked = (Button)sender;
            // Resets every button in the same panel to chrome, then highlights only the clicked
            // one in activeYellow.
            foreach (Control control in clicked.Parent.Controls)
            {
                Button item = control as Button;
                if (item != null)
                    item.BackColor = chrome;
            }
            clicked.BackColor = activeYellow;
            string routeLine = clicked.Tag.ToString();
            OpenMemberTab(routeLine);
            Log("已打开会员线路：" + assistantLineProfiles[routeLine].Note);
        }

        /// <summary>
        /// A line that already has a tab just brings that tab forward; an id with no profile does
        /// nothing.
        /// </summary>
        private void OpenMemberTab(string routeLine)
        {
            TabPage existing;
            if (memberTabs.TryGetValue(routeLine, out existing))
            {
                ShowWorkspacePage(existing);
                return;
            }
            AssistantLineProfile profile;
            if (!assistantLineProfiles.TryGetValue(routeLine, out profile))
                return;
            // Tag marks the page as a member page for this line, in the form "member:desk_138".
            TabPage member = new TabPage(profile.Note + "会员") { BackColor = chrome, Tag = "member:" + routeLine };
            BuildMemberPage(member, profile);
            ApplyAssistantTheme(member);
            // The tooltip records whether the route was connected at the moment the tab was
            // created.
            member.ToolTipText = IsAssistantRouteConnected(routeLine) ? "已登录 · 在线" : "未登录或线路掉线";
            memberTabs[routeLine] = member;
            workspace.TabPages.Add(member);
            ShowWorkspacePage(member);
        }
    }
}
