/*
 * Test support. ScanServer runs stubs/scanserver.py with python3 and talks to it over standard
 * input and output. UiTest gives each test empty storage, a WinForms synchronization context and
 * helpers that drive the forms. Until pumps the message loop on the test thread, so awaits in Api
 * and the forms resume only while a test waits in it. Tests run one at a time because they share
 * the stored files and the clipboard.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Kodolvaso.Tests
{
    /// <summary>
    /// The scan server's stand-in from stubs/, with the user anna:titok, as a user starts it.
    /// </summary>
    internal sealed class ScanServer : IDisposable
    {
        public readonly string Url;
        private readonly Process process;

        public ScanServer(int port = 0)
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "scanserver.py"))) dir = Path.GetDirectoryName(dir);
            process = Process.Start(new ProcessStartInfo("python3", "stubs/scanserver.py " + port + " anna:titok")
            {
                WorkingDirectory = dir, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            });
            // Blocks until the script prints its address as its first output line.
            Url = process.StandardOutput.ReadLine();
        }

        /// <summary>One scan from a device; returns once the stand-in has it.</summary>
        public void Feed(string line)
        {
            process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
            // The script answers each scan with one line; waiting for it means the next fetch can
            // already see the scan.
            process.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            process.Kill();
            // Waiting for the exit lets a test start a new script on the same port.
            process.WaitForExit();
        }
    }

    /// <summary>
    /// Every test starts with no saved files; async continuations come back through the forms' message
    /// loop, which Until pumps on the test thread.
    /// </summary>
    public abstract class UiTest
    {
        protected UiTest()
        {
            if (Directory.Exists(Store.DataDir)) Directory.Delete(Store.DataDir, true);
            File.Delete(Store.LogFile);
            // Continuations of awaits started on this thread are posted here and run by
            // Application.DoEvents in Until.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        }

        internal static void Until(Func<bool> done)
        {
            var end = DateTime.Now.AddSeconds(20);
            // Polls every 10 ms, running posted continuations and timer ticks, and fails with
            // TimeoutException after 20 seconds.
            while (!done())
            {
                if (DateTime.Now > end) throw new TimeoutException();
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        internal static Api SignedIn(ScanServer server)
        {
            var api = new Api(server.Url);
            var login = api.Login("anna", "titok");
            Until(() => login.IsCompleted);
            // A null result counts as success; the session is then saved as the sign-in dialog
            // would save it.
            Assert.Null(login.Result);
            Store.SaveSession(new SessionData { Server = api.Base, Username = api.Username, Token = api.Token });
            return api;
        }

        internal static MainForm Open(Api api)
        {
            var form = new MainForm(api);
            form.Show();
            // Show raises Load, which starts Begin; Round is set once the first Fetch has run.
            Until(() => form.Round != null);
            return form;
        }

        /// <summary>Acts once on the sign-in dialog when it opens; disposing stops the watch.</summary>
        internal static IDisposable OnLogin(Action<LoginForm> act)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += delegate
            {
                // The WinForms timer also ticks inside a modal ShowDialog loop. It stops itself
                // before act, so the action runs only once.
                var f = Application.OpenForms.OfType<LoginForm>().FirstOrDefault(x => x.Visible);
                if (f == null) return;
                timer.Stop();
                act(f);
            };
            timer.Start();
            return timer;
        }

        internal static void Login(LoginForm f, string user, string password, string server)
        {
            // Relies on the dialog adding its boxes in the order user, password, server, and on it
            // having a single button.
            var boxes = f.Controls.OfType<TextBox>().ToList();
            boxes[0].Text = user;
            boxes[1].Text = password;
            boxes[2].Text = server;
            f.Controls.OfType<Button>().Single().PerformClick();
        }

        /// <summary>
        /// Takes the last label; in MainForm that is the status line.
        /// </summary>
        internal static string Message(Control f) { return f.Controls.OfType<Label>().Last().Text; }

        internal static void Click(MainForm form, string text)
        {
            form.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => b.Text == text).PerformClick();
        }
    }
}
