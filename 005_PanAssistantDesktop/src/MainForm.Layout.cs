/*
 * Wires one server address text box to its page scope's per-slot state. Edits clear the slot's
 * error flags and redraw the editor. Enter or leaving the box commits the slot. A paste holding
 * more than one server URL replaces the whole server grid. After a successful commit or a bulk
 * paste, a fresh login captcha is requested, but only while the account is logged out and the page
 * is visible.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace PanAssistantDesktop {
    public sealed partial class MainForm : Form {
        /// <summary>
        /// One editable server address row. It reports edits, commits and bulk pastes to its page's
        /// scope, using the slot's index.
        /// </summary>
        private sealed class ServerAddressSlot {
            /// <summary>
            /// Position of this row in the scope's parallel per-slot arrays (serverAddressDirty,
            /// serverAddressInvalid, serverAddressError), and the value passed to the scope's
            /// switch and commit delegates.
            /// </summary>
            public int slotIndex;
            public TextBox addressBox;
            public MemberPageScope scope;

            /// <summary>
            /// Does nothing when the scope has no switchServerAddress delegate attached.
            /// </summary>
            internal async void switchServerAddressClicked(object sender,EventArgs e) {
                if(scope.switchServerAddress != null) await scope.switchServerAddress(slotIndex);
            }

            internal void markServerAddressDirty(object sender,EventArgs e) {
                // Text changes made while refreshServerEditor is itself rewriting the boxes are
                // ignored, so redrawing the editor does not mark slots dirty and loop back into
                // another refresh.
                if(scope.refreshingServerEditor) return;
                scope.serverAddressDirty[slotIndex]=true;
                scope.serverAddressInvalid[slotIndex]=false;
                scope.serverAddressError[slotIndex]="";
                scope.refreshServerEditor();
            }

            /// <summary>
            /// Handles two keys: Enter commits the slot, and Ctrl+V or Shift+Insert with multi-URL
            /// clipboard text replaces the grid. Any other key passes through untouched.
            /// </summary>
            internal async void paste166ServerUrlsIntoEditor(object sender,KeyEventArgs e) {
                if(addressBox.ReadOnly) return;
                if(e.KeyCode==Keys.Return) {
                    e.Handled=true;e.SuppressKeyPress=true;
                    // Suppressing the key keeps Enter out of the text box. The captcha reload runs
                    // only when the delegate exists and reports a successful commit.
                    if(scope.commitServerAddress!=null && scope.commitServerAddress(slotIndex) && !scope.accountLoggedIn && scope.page.Visible) await scope.loadLoginCaptcha(true);
                    return;
                }
                bool pasteShortcut=(e.Control && e.KeyCode==Keys.V) || (e.Shift && e.KeyCode==Keys.Insert);
                if(!pasteShortcut || !Clipboard.ContainsText()) return;
                try {
                    string clipboardText=Clipboard.GetText();
                    // A clipboard with zero or one parsed URL returns before Handled is set, so
                    // the text box performs its normal single-value paste.
                    if(ParsePastedServerUrls(clipboardText).Count<=1) return;
                    e.Handled=true;e.SuppressKeyPress=true;
                    // switchingRoute stays raised only while the grid is replaced, and the finally
                    // block lowers it even if ReplaceServerUrls throws.
                    scope.switchingRoute=true;
                    try { scope.owner.ReplaceServerUrls(scope.routeLine,scope.serverGrid,clipboardText,!scope.accountLoggedIn); }
                    finally { scope.switchingRoute=false; }
                    scope.resetServerAddressEditorMarkers();
                    // forceRefreshServerEditor makes this one refresh redraw all slots after the
                    // markers were reset, then is cleared even on failure.
                    scope.forceRefreshServerEditor=true;
                    try { scope.refreshServerEditor(); }
                    finally { scope.forceRefreshServerEditor=false; }
                    scope.accountStatus.Text="已批量粘贴并填入服务器地址";scope.accountStatus.ForeColor=UiText;
                    scope.owner.Log(scope.platform+" 批量粘贴服务器网址：已填入 "+scope.serverGrid.Rows.Count.ToString(CultureInfo.InvariantCulture)+" 条");
                    if(!scope.accountLoggedIn && scope.page.Visible) await scope.loadLoginCaptcha(true);
                } catch(Exception ex) { e.Handled=true;e.SuppressKeyPress=true;scope.owner.ShowMemberLoginMessage(scope.page,ex.Message,"粘贴服务器网址",MessageBoxIcon.Warning); }
            }

            internal async void commitServerAddressOnLeave(object sender,EventArgs e) {
                // Same commit-then-captcha rule as Enter, triggered when focus leaves the box.
                if(scope.commitServerAddress!=null && scope.commitServerAddress(slotIndex) && !scope.accountLoggedIn && scope.page.Visible) await scope.loadLoginCaptcha(true);
            }
        }

    }
}
