/*
 * Drives the main window's room settings and pause button through reflection on its private fields
 * and methods. Each test gets its own temporary data folder, named in an environment variable
 * before the form is built, and a room key from the shared backend fixture. Verify installs a
 * Windows Forms synchronization context and then starts the form's heartbeat check. Await pumps
 * the message loop until that check finishes. Click raises a button's click handlers directly and
 * then pumps pending messages. Dispose disposes the form and then deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PanAssistantDesktop;
using Xunit;

namespace Room.Tests
{
    /// <summary>
    /// The room jobs of the main window, with its data in a fresh folder. The heartbeat goes to the
    /// built-in address, which the collection sends to the stand-in.
    /// </summary>
    [Collection("room backend")]
    public sealed class RoomFormTests : IDisposable
    {
        private readonly RoomBackendProcess backend;
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so every test instance gets a
        /// distinct folder under the temp path.
        /// </summary>
        private readonly string dataDirectory = Path.Combine(Path.GetTempPath(), "room-form-" + Guid.NewGuid().ToString("N"));
        private readonly MainForm form;

        public RoomFormTests(RoomBackendProcess backend)
        {
            this.backend = backend;
            // This is set before MainForm is constructed, so anything the form reads at
            // construction already sees the fresh folder. The variable is process-wide, and xUnit
            // runs the tests of one collection one at a time.
            Environment.SetEnvironmentVariable("PAN_ASSISTANT_DATA_DIR", dataDirectory);
            form = new MainForm();
        }

        public void Dispose()
        {
            form.Dispose();
            // Only IOException is swallowed, so a file still held open cannot fail teardown. Any
            // other exception from the delete still propagates.
            try { Directory.Delete(dataDirectory, true); } catch (IOException) { }
        }

        private T Field<T>(string name)
        {
            // This reads a private instance field by name. A wrong name makes GetField return
            // null, and the call then throws NullReferenceException.
            return (T)typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        private void Await(Task task)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The loop polls for up to 30 seconds, pumping messages every 5 ms so that
            // continuations posted to the Windows Forms context can run on this same thread.
            while (!task.IsCompleted && watch.Elapsed < TimeSpan.FromSeconds(30)) { Application.DoEvents(); Thread.Sleep(5); }
            // GetResult rethrows the task's own exception rather than wrapping it in an
            // AggregateException.
            task.GetAwaiter().GetResult();
        }

        private void Verify()
        {
            // The check resumes after its await on this thread's message loop, which Await pumps.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // The reflected call returns the method's Task as object, so it is cast before being
            // awaited.
            Await((Task)typeof(MainForm).GetMethod("CheckPlatformHeartbeat", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { false }));
        }

        private static void Click(Button button)
        {
            // Calling the protected OnClick runs the Click handlers without showing the window or
            // going through PerformClick.
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(button, new object[] { EventArgs.Empty });
            // Pumping here lets any work the click handler posted run before the test asserts.
            Application.DoEvents();
        }

        [Fact]
        public void VerifyWithAGoodKeyRunsTheHeartbeatWhichTheGateRefuses()
        {
            // The key comes from a room the backend fixture creates, so it is one the backend
            // knows.
            Field<TextBox>("settingsApiKey").Text = (string)backend.CreateRoom()["room_key"];

            Verify();

            Assert.Equal(RoomConnection.DefaultAddress, Field<TextBox>("platformUrl").Text);
            Assert.Equal("连接失败", Field<Label>("settingsConnectionState").Text);
            Assert.Equal("身份未确认：后台未提供助手安全签名，请更新线上后台", Field<Label>("settingsRoomIdentity").Text);
            // The bridge stays not ready because the heartbeat was refused, even though the key
            // itself was valid.
            Assert.False(Field<RoomBridgeClient>("roomBridge").Ready);
        }

        [Fact]
        public void TypingBackTheVerifiedKeyAfterAnEditQueuesTheVerificationAgain()
        {
            string key = (string)backend.CreateRoom()["room_key"];
            TextBox box = Field<TextBox>("settingsApiKey");
            box.Text = key;
            Verify();
            // Automatic verification is switched on only after the first explicit check, so that
            // check queues no timers of its own.
            typeof(MainForm).GetField("automaticVerificationEnabled", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, true);

            box.Text = key + "x";
            // Editing the text away from the verified key must stop the heartbeat timer.
            Assert.False(Field<System.Windows.Forms.Timer>("platformHeartbeatTimer").Enabled);
            box.Text = key;

            // Restoring the exact verified key starts the password verification timer again
            // instead of reusing the earlier result.
            Assert.True(Field<System.Windows.Forms.Timer>("passwordVerificationTimer").Enabled);
        }

        [Fact]
        public void VerifyWithAKeyWithoutItsPrefixShowsTheKeyMessage()
        {
            // Substring(3) drops the first three characters of a valid key, which is the prefix
            // the test name refers to.
            Field<TextBox>("settingsApiKey").Text = ((string)backend.CreateRoom()["room_key"]).Substring(3);

            Verify();

            Assert.StartsWith("身份未确认：打盘密码格式无效", Field<Label>("settingsRoomIdentity").Text);
        }

        [Fact]
        public void PauseStopsReceivingUntilResumed()
        {
            Button pause = Field<Button>("roomPauseButton");

            // The first click pauses and the second resumes, so the button's text toggles between
            // the two labels.
            Click(pause);
            Assert.True(Field<bool>("roomPaused"));
            Assert.Equal("恢复接收", pause.Text);
            Assert.Equal("已暂停，正在处理的回执仍会完成", Field<Label>("roomBridgeStatus").Text);

            Click(pause);
            Assert.False(Field<bool>("roomPaused"));
            Assert.Equal("暂停接收", pause.Text);
        }
    }
}
