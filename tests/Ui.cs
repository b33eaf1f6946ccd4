using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValriTro.Tests
{
    /// <summary>Runs MainForm as the program does, on its own data folders, answering its dialogs.</summary>
    internal static class Ui
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "valritro-tests-" + Guid.NewGuid().ToString("N"));

        // Paths reads these once, and Mono may read them as soon as a method that names Paths is compiled:
        // they are set here, before Clear() is first called. No test class's constructor names Paths.
        public static void Reset(string mode = null)
        {
            string bin = Path.Combine(Stubs, "bin");
            if (!Environment.GetEnvironmentVariable("PATH").StartsWith(bin))
                Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("TRIPLE_USER_DATA", Path.Combine(Root, "user"));
            Environment.SetEnvironmentVariable("TRIPLE_LOCAL_DIR", Path.Combine(Root, "local"));
            Clear(mode);
        }

        private static void Clear(string mode)
        {
            foreach (string dir in new[] { Paths.UserData, Paths.Local })
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            // The automatic update check of a closed window must not ask anything in a later test.
            Json.Save(Paths.Settings, new Dictionary<string, object> { { "lastUpdateCheck", DateTime.UtcNow.Ticks.ToString() } });
            if (mode != null) Json.Save(Paths.Config, new Dictionary<string, object> { { "mode", mode } });
        }

        /// <summary>Starts a MainForm, runs body once it is shown, then closes it. Each modal dialog on
        /// the way is answered in turn (Cancel when none is left), a file dialog with a path; returns what the
        /// dialogs said.</summary>
        public static List<string> Run(Func<MainForm, Task> body, params object[] answers)
        {
            List<string> said = new List<string>();
            Exception error = null;
            Job(() =>
            {
                MainForm form = new MainForm();
                Queue<object> queue = new Queue<object>(answers);
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += (s, e) =>
                {
                    Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form && f.Modal);
                    if (dialog == null) return;
                    FieldInfo text = dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    said.Add(text != null ? (string)text.GetValue(dialog) : dialog.Text);
                    object answer = queue.Count > 0 ? queue.Dequeue() : DialogResult.Cancel;
                    if (answer is string)
                    {
                        FileDialog files = (FileDialog)dialog.GetType().GetField("owner", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog);
                        ((ComboBox)typeof(FileDialog).GetField("fileNameComboBox", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(files)).Text = (string)answer;
                        ((Button)typeof(FileDialog).GetField("openSaveButton", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(files)).PerformClick();
                    }
                    else dialog.DialogResult = (DialogResult)answer;
                };
                timer.Start();
                form.Shown += async (s, e) =>
                {
                    try { await body(form); }
                    catch (Exception ex) { error = ex; }
                    form.Close();
                };
                Application.Run(form);
                timer.Dispose();
            });
            if (error != null) throw new Exception("In the window: " + error.Message, error);
            return said;
        }

        // Mono posts async continuations only to the first thread that ran a message loop:
        // every window of the tests runs on that one thread, in turn.
        private static readonly BlockingCollection<Action> jobs = new BlockingCollection<Action>();
        private static readonly Thread ui = StartUi();

        private static Thread StartUi()
        {
            Thread t = new Thread(() => { foreach (Action job in jobs.GetConsumingEnumerable()) job(); }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            return t;
        }

        private static void Job(Action job)
        {
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                jobs.Add(() => { try { job(); } finally { done.Set(); } });
                done.Wait();
            }
        }

        public static async Task Until(Func<bool> condition, int seconds = 20)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) throw new TimeoutException("Waited " + seconds + " s in vain.");
                await Task.Delay(50);
            }
        }

        public static T Get<T>(object o, string field)
        {
            return (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        public static object Call(object o, string method, params object[] args)
        {
            MethodInfo m = (o as Type ?? o.GetType()).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            return m.Invoke(m.IsStatic ? null : o, args);
        }

        public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));
        public static readonly string EngineZip = Path.Combine(Stubs, "server", "run", "engine.zip");

        /// <summary>Has the valritro.example stand-in up with these versions, as .ci/run starts it.</summary>
        public static void Server(string shell = "2.0.1", string engine = "1.0.0")
        {
            ProcessStartInfo psi = new ProcessStartInfo("bash", "\"" + Path.Combine(Stubs, "server", "setup.sh") + "\"") { UseShellExecute = false };
            psi.EnvironmentVariables["VALRITRO_SHELL_VERSION"] = shell;
            psi.EnvironmentVariables["VALRITRO_ENGINE_VERSION"] = engine;
            using (Process p = Process.Start(psi))
            {
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
        }

        public static void StopServer()
        {
            using (Process p = Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(Stubs, "server", "run", "server.pid")).Trim())))
            {
                p.Kill();
                p.WaitForExit();
            }
        }

        public static Task CallAsync(object o, string method, params object[] args)
        {
            return (Task)Call(o, method, args);
        }

        public static WebView2 Web(MainForm form)
        {
            return Get<WebView2>(form, "web");
        }

        /// <summary>The text of the page the view shows now (an address it was sent to stands alone).</summary>
        public static string Page(MainForm form)
        {
            Label text = Controls(Web(form)).OfType<Label>().FirstOrDefault();
            return text == null ? null : text.Text;
        }

        public static Task Choice(MainForm form)
        {
            return Until(() => (Page(form) ?? "").Contains("How do you want"));
        }

        public static Task Engine(MainForm form)
        {
            return Until(() => (Page(form) ?? "").StartsWith("http://localhost:"));
        }

        /// <summary>Clicks the page's button whose text starts with text, as a user would.</summary>
        public static void Click(MainForm form, string text)
        {
            Button b = Controls(Web(form)).OfType<Button>().First(c => c.Text.StartsWith(text));
            b.PerformClick();
        }

        /// <summary>Clicks the menu entry whose text starts with text.</summary>
        public static void Menu(MainForm form, string text)
        {
            foreach (ToolStripMenuItem top in form.MainMenuStrip.Items)
                foreach (ToolStripItem item in top.DropDownItems)
                    if (item.Text.Replace("&", "").StartsWith(text)) { item.PerformClick(); return; }
            throw new ArgumentException("No menu entry " + text);
        }

        public static string Sh(string command)
        {
            using (Process p = Process.Start(new ProcessStartInfo("sh", "-c '" + command + "'") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        private static IEnumerable<Control> Controls(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (Control d in Controls(c)) yield return d;
            }
        }
    }
}
