/*
 * Drives MainForm's window-level behaviour through reflection, each test on a new temp data folder
 * that the constructor names in PAN_ASSISTANT_DATA_DIR before any form is built. The static
 * helpers Call, Field and All reach private methods, private fields and nested controls, and the
 * other test classes in the collection use them too. The tests cover a lines file adding buttons
 * beside the default lines, settings surviving a save and a reload, the seven o'clock business-day
 * cutoff, the ribbon windows and the log export. The collection definition at the end stops these
 * tests from running in parallel, because the environment variable is process-wide and every class
 * in the collection sets it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using PanAssistantDesktop;
using Xunit;

namespace PanAssistant.Tests
{
    /// <summary>The main window's jobs, each on a fresh data folder, through MainForm as the program builds it.</summary>
    [Collection("main window")]
    public sealed class MainWindowTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets its own folder; the
        /// N format gives 32 hex digits with no dashes.
        /// </summary>
        private readonly string dataDirectory = Path.Combine(Path.GetTempPath(), "pan-main-" + Guid.NewGuid().ToString("N"));

        public MainWindowTests()
        {
            // Must be set before the test builds a MainForm. It is process-wide, so this only
            // holds because the collection runs serially.
            Environment.SetEnvironmentVariable("PAN_ASSISTANT_DATA_DIR", dataDirectory);
            Directory.CreateDirectory(dataDirectory);
        }

        public void Dispose()
        {
            // Recursive delete. An IOException, such as one from a file still held open, is
            // swallowed so cleanup never fails a test; the folder then stays behind.
            try { Directory.Delete(dataDirectory, true); } catch (IOException) { }
        }

        /// <summary>
        /// Invokes a method by name regardless of its visibility. The overload used is the first
        /// one whose parameter count matches and whose arguments are each null, an instance of the
        /// parameter type, or passed to a by-ref parameter. With no match, First throws
        /// InvalidOperationException. An exception thrown by the method comes back wrapped in
        /// TargetInvocationException.
        /// </summary>
        internal static object Call(object target, string name, params object[] arguments)
        {
            // A Type as target means a static call on that type; otherwise the object's runtime
            // type is searched.
            Type type = target as Type ?? target.GetType();
            MethodInfo method = type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .First(candidate => candidate.Name == name && candidate.GetParameters().Length == arguments.Length && candidate.GetParameters().Select((p, i) => arguments[i] == null || p.ParameterType.IsInstanceOfType(arguments[i]) || p.ParameterType.IsByRef).All(ok => ok));
            // Static methods get a null instance. The result is boxed, and a void method gives
            // null.
            return method.Invoke(target is Type ? null : target, arguments);
        }

        internal static T Field<T>(object target, string name)
        {
            // Only non-public instance fields declared on the runtime type are found. For an
            // unknown name GetField returns null, and the GetValue call then throws
            // NullReferenceException.
            return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        /// <summary>
        /// A lazy, depth-first walk that yields each child before that child's own descendants and
        /// leaves out the root itself.
        /// </summary>
        internal static IEnumerable<Control> All(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (Control inner in All(child)) yield return inner;
            }
        }

        [Fact]
        public void LinesFileWithCustomLineGivesItsButtonAndKeepsTheDefaults()
        {
            // Two extra lines are written. The assertions need their Ids and also the default
            // desk_138 and desk_166 Ids among the button Tags, so the file adds lines and does not
            // replace the built-in ones.
            File.WriteAllText(Path.Combine(dataDirectory, "assistant-lines.xml"),
                "<AssistantLines><Line Id=\"desk_138_2\" Provider=\"SGWIN信用\" Note=\"备用盘\" /><Line Id=\"desk_166_12\" Provider=\"166平台\" Note=\"第十二线\" /></AssistantLines>");
            using (var form = new MainForm())
            {
                // Convert.ToString turns a null Tag into an empty string, so buttons without a Tag
                // do not fail the query.
                var tags = All(form).OfType<Button>().Select(button => Convert.ToString(button.Tag)).ToList();
                Assert.Contains("desk_138_2", tags);
                Assert.Contains("desk_166_12", tags);
                Assert.Contains("desk_138", tags);
                Assert.Contains("desk_166", tags);
            }
        }

        [Fact]
        public void SettingsSavedThenLoadedGiveBackTheSameValues()
        {
            // Changes two values, saves with SaveSettingsFromUi(false) and disposes the form. The
            // second form is built on the same data folder, so only what was written to disk can
            // reach it.
            using (var form = new MainForm())
            {
                Field<CheckBox>(form, "soundFailure").Checked = false;
                DataGridView rules = Field<DataGridView>(form, "followGrid");
                // The third cell of the first follow-rule row, which the second form reads back as
                // a string.
                rules.Rows[0].Cells[2].Value = "25";
                Call(form, "SaveSettingsFromUi", false);
            }
            using (var form = new MainForm())
            {
                Assert.False(Field<CheckBox>(form, "soundFailure").Checked);
                Assert.Equal("25", Convert.ToString(Field<DataGridView>(form, "followGrid").Rows[0].Cells[2].Value));
            }
        }

        [Fact]
        public void BusinessDayRollsOverAtSevenBeijingTimeNotAtMidnight()
        {
            // AssistantBusinessDay is static and takes a DateTimeOffset. Each case is given as UTC
            // text so it names an exact instant.
            Func<string, DateTime> day = utc => (DateTime)Call(typeof(MainForm), "AssistantBusinessDay", DateTimeOffset.Parse(utc));
            // 22:59 UTC is 06:59 the next day in Beijing: still the previous business day.
            Assert.Equal(new DateTime(2026, 12, 14), day("2026-12-14T22:59:00Z"));
            // One minute later, 23:00 UTC is 07:00 in Beijing (UTC+8), which is the cutoff, so the
            // business date moves forward.
            Assert.Equal(new DateTime(2026, 12, 15), day("2026-12-14T23:00:00Z"));
            // 16:30 UTC is 00:30 in Beijing: midnight does not start a new day.
            Assert.Equal(new DateTime(2026, 12, 15), day("2026-12-15T16:30:00Z"));
            // IsAssistantBusinessDay takes local Beijing-time text and a business day. 06:59:59 on
            // the next calendar date still belongs to the earlier day and 07:00:00 does not. Text
            // that does not parse gives false instead of throwing.
            Assert.True((bool)Call(typeof(MainForm), "IsAssistantBusinessDay", "2026-12-15 06:59:59", new DateTime(2026, 12, 14)));
            Assert.False((bool)Call(typeof(MainForm), "IsAssistantBusinessDay", "2026-12-15 07:00:00", new DateTime(2026, 12, 14)));
            Assert.False((bool)Call(typeof(MainForm), "IsAssistantBusinessDay", "not a time", new DateTime(2026, 12, 14)));
        }

        [Fact]
        public void RibbonWindowsOpenAndTheConnectionLogsWindowReadsTheLineLogs()
        {
            // One diagnostic line for desk_138, stamped with the current local time in the
            // yyyy-MM-dd HH:mm:ss.fff form, with the host text that the later assertion looks for.
            File.WriteAllText(Path.Combine(dataDirectory, "member-diagnostics-desk_138.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [health-failed] host=http://127.0.0.1:7001; reason=timeout" + Environment.NewLine);
            using (var form = new MainForm())
            {
                Call(form, "ShowRoomRecordsWindow");
                Call(form, "ShowDailyFailuresWindow");
                Call(form, "ShowConnectionLogsWindow");
                DataGridView logs = Field<DataGridView>(form, "connectionLogsGrid");
                var watch = System.Diagnostics.Stopwatch.StartNew();
                // The logs grid fills asynchronously. The loop pumps messages for up to 20 seconds
                // until a row appears, and if none does, the Contains assertion below fails.
                while (logs.Rows.Count == 0 && watch.Elapsed < TimeSpan.FromSeconds(20)) { Application.DoEvents(); System.Threading.Thread.Sleep(5); }
                Assert.True(Field<Form>(form, "roomRecordsWindow").Visible);
                Assert.True(Field<Form>(form, "dailyFailuresWindow").Visible);
                Assert.Contains(logs.Rows.Cast<DataGridViewRow>(), row => row.Cells.Cast<DataGridViewCell>().Any(cell => Convert.ToString(cell.Value).Contains("127.0.0.1:7001")));
                // Disposes the connection logs window before the using block disposes the form.
                Field<Form>(form, "connectionLogsWindow").Dispose();
            }
        }

        [Fact]
        public void ExportLogsWritesTheLogBoxToAFile()
        {
            using (var form = new MainForm())
            {
                // Log writes into the form's log box, and ExportLogs writes it to a file under the
                // exports subfolder. Single needs exactly one file there, which holds because the
                // data folder is new for this test.
                Call(form, "Log", "导出测试行");
                Call(form, "ExportLogs");
                string file = Directory.GetFiles(Path.Combine(dataDirectory, "exports")).Single();
                Assert.Contains("导出测试行", File.ReadAllText(file));
            }
        }
    }

    /// <summary>
    /// DisableParallelization keeps this collection from running beside any other, because its
    /// classes share one process-wide environment variable and build WinForms forms.
    /// </summary>
    [CollectionDefinition("main window", DisableParallelization = true)]
    public sealed class MainWindowCollection { }
}
