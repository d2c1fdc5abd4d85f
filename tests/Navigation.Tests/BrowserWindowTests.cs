using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using PanAssistantNavigation;
using Xunit;

namespace Navigation.Tests
{
    // WebView2 has no runtime here (Mono on Linux): every window takes its runtime-failure path.
    public class BrowserWindowTests
    {
        private const string FailurePrefix = "浏览器初始化失败";

        [Fact]
        public void NavigationShowReportsTheRuntimeFailureAndReturnsNoAddresses()
        {
            string status = null; string[] result = null;
            OnUiThread(delegate
            {
                var timer = new System.Windows.Forms.Timer { Interval = 50 };
                timer.Tick += delegate
                {
                    Form window = Application.OpenForms.OfType<NavigationWindow>().FirstOrDefault();
                    if (window == null || !Labels(window).Any(text => text.StartsWith(FailurePrefix))) return;
                    timer.Stop(); status = Labels(window).First(text => text.StartsWith(FailurePrefix)); window.Close();
                };
                timer.Start();
                result = NavigationBrowser.Show(null, TempDirectory(), "desk_1", "http://127.0.0.1:9/");
                timer.Dispose();
            });
            Assert.Contains("可点安装/修复组件后重试", status);
            Assert.Empty(result);
        }

        [Fact]
        public void SessionBrowserOpensAnOwnedWindowThatShowsTheRuntimeFailure()
        {
            OnUiThread(delegate
            {
                using (var owner = new Form())
                {
                    owner.Show();
                    Form window = SessionBrowser.Open(owner, "desk_1", "http://127.0.0.1:9", "member01", true, Cookies(), () => true);
                    Assert.True(PumpUntil(() => Labels(window).Any(text => text.StartsWith(FailurePrefix))));
                    Assert.IsType<SessionBrowserWindow>(window);
                    Assert.Same(owner, window.Owner);
                    Assert.True(window.Visible);
                    window.Close();
                }
            });
        }

        [Fact]
        public void SavedEntryAddressIsReadForItsOwnRouteOnly()
        {
            string directory = TempDirectory();
            File.WriteAllText(Path.Combine(directory, "navigation-desk_a_1.txt"), "https://nav.example/entry\n");
            OnUiThread(delegate
            {
                using (var saved = new NavigationWindow(directory, "desk a/1", "https://default.example/"))
                using (var other = new NavigationWindow(directory, "desk_b", "https://default.example/"))
                {
                    Assert.Equal("https://nav.example/entry", saved.Controls.Cast<Control>().SelectMany(All).OfType<TextBox>().First().Text);
                    Assert.Equal("https://default.example/", other.Controls.Cast<Control>().SelectMany(All).OfType<TextBox>().First().Text);
                }
            });
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SessionWindowStopsWhenTheSessionIsNoLongerCurrent(bool closeWhenStale)
        {
            OnUiThread(delegate
            {
                bool current = true, closed = false;
                var window = new SessionBrowserWindow("desk_1", "http://127.0.0.1:9", "member01", false, Cookies(), () => current, closeWhenStale);
                window.FormClosed += delegate { closed = true; };
                window.Show();
                Assert.True(PumpUntil(() => Labels(window).Any(text => text.StartsWith(FailurePrefix))));
                current = false;
                if (closeWhenStale) Assert.True(PumpUntil(() => closed));
                else
                {
                    Assert.True(PumpUntil(() => Labels(window).Any(text => text.StartsWith("助手登录已变化"))));
                    Assert.True(window.Visible);
                    window.Close();
                }
            });
        }

        private static CookieContainer Cookies()
        {
            var cookies = new CookieContainer();
            cookies.Add(new Uri("http://127.0.0.1:9/"), new Cookie("sid", "abc"));
            return cookies;
        }

        private static string TempDirectory()
        {
            string directory = Path.Combine(Path.GetTempPath(), "navigation-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            return directory;
        }

        private static IEnumerable<Control> All(Control control)
        {
            yield return control;
            foreach (Control child in control.Controls) foreach (Control inner in All(child)) yield return inner;
        }

        private static IEnumerable<string> Labels(Form form)
        {
            return All(form).OfType<Label>().Select(label => label.Text);
        }

        private static bool PumpUntil(Func<bool> done)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(10);
            while (!done() && DateTime.UtcNow < until) { Application.DoEvents(); Thread.Sleep(20); }
            return done();
        }

        // Mono's Windows Forms serves one GUI thread well, so every test runs on the same one.
        private static readonly BlockingCollection<Action> UiWork = StartUiThread();

        private static BlockingCollection<Action> StartUiThread()
        {
            var work = new BlockingCollection<Action>();
            var thread = new Thread(() => { foreach (Action action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        private static void OnUiThread(Action body)
        {
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                UiWork.Add(() => { try { body(); } catch (Exception exception) { error = exception; } finally { done.Set(); } });
                done.Wait();
            }
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }
    }
}
