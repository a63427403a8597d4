/*
 * Runs the main form against the python scan script and checks the batch behaviour end to end.
 * Scans made before a batch are left out, and fetched codes are saved and logged once. A restart
 * resumes only the same server's batch, and copying marks a code durably. The sort setting
 * persists, and fetch errors show in the status line or lead to a new sign-in.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Kodolvaso.Tests
{
    // A főablak: kör, lekérés, napló, másolás, rendezés, hibák (4–8. feladat).
    public class MainFormTests : UiTest
    {
        private static string[] Codes(MainForm form)
        {
            // First-column texts, in the order the list shows them.
            return form.CodeList.Items.Cast<ListViewItem>().Select(i => i.Text).ToArray();
        }

        [Fact]
        public void NewRoundLeavesEarlierScansOutAndFetchLogsEachOnce()
        {
            using (var server = new ScanServer())
            {
                // Fed before opening, so the new batch starts at LastId 1 and this code is never
                // listed.
                server.Feed("n1;anna;RÉGI");
                var form = Open(SignedIn(server));
                Assert.Equal(1, form.Round.LastId);
                // A code with a semicolon and a quote checks how the log escapes fields.
                server.Feed("n2;béla;a;b\"c");
                Until(() => form.CodeList.Items.Count == 1);
                server.Feed("n2;béla;MÁSIK");
                Until(() => form.CodeList.Items.Count == 2);

                var saved = Store.LoadRound(server.Url);
                // Two more scans moved LastId from 1 to 3.
                Assert.Equal(3, saved.LastId);
                Assert.Equal(new[] { "a;b\"c", "MÁSIK" }, saved.Items.Select(i => i.Code));
                var log = File.ReadAllLines(Store.LogFile);
                // Three lines, with the first fetched code at index 1. Its quote is doubled inside
                // the quoted field, so a;b"c is written as "a;b""c".
                Assert.Equal(3, log.Length);
                Assert.EndsWith(";\"béla\";\"n2\";\"a;b\"\"c\"", log[1]);

                Click(form, "Új kör");
                Until(() => form.Round != null && form.Round.Items.Count == 0 && form.CodeList.Items.Count == 0);
                // The new batch starts at the server's latest id, still 3, with no codes.
                Assert.Equal(3, Store.LoadRound(server.Url).LastId);
                form.Close();
            }
        }

        [Fact]
        public void RestartGoesOnWithTheSavedRoundOfThatServerOnly()
        {
            using (var server = new ScanServer())
            {
                var api = SignedIn(server);
                server.Feed("n1;anna;ÚJ");
                // The saved batch leaves LastId at its default, so the first fetch also brings ÚJ
                // and moves LastId to 1.
                Store.SaveRound(new RoundData { Server = api.Base, Items = new[] { new CodeItem { Id = 0, Code = "MENTETT" } }.ToList() });
                var form = Open(api);
                Until(() => form.CodeList.Items.Count == 2);
                Assert.Equal(1, Store.LoadRound(api.Base).LastId);
                form.Close();

                // A batch saved for another address is not resumed; a new one starts empty at the
                // server's latest id, 1.
                Store.SaveRound(new RoundData { Server = "http://127.0.0.1:9", Items = new[] { new CodeItem { Code = "MÁSHOL" } }.ToList() });
                form = Open(api);
                Assert.Equal(api.Base, form.Round.Server);
                Assert.Equal(1, form.Round.LastId);
                Assert.Empty(form.Round.Items);
                form.Close();
            }
        }

        [Fact]
        public void CopyPutsTheCodeOnTheClipboardAndKeepsTheMark()
        {
            using (var server = new ScanServer())
            {
                var form = Open(SignedIn(server));
                server.Feed("n1;anna;KÓD-1");
                Until(() => form.CodeList.Items.Count == 1);
                form.CodeList.Items[0].Selected = true;
                // OnDoubleClick is protected, so reflection is used to raise the DoubleClick event
                // that copies the selected row.
                typeof(Control).GetMethod("OnDoubleClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .Invoke(form.CodeList, new object[] { EventArgs.Empty });
                Assert.Equal("KÓD-1", Clipboard.GetText());
                Assert.True(Store.LoadRound(server.Url).Items.Single().Copied);
                form.Close();
            }
        }

        [Fact]
        public void SortFollowsTheSettingAndKeepsIt()
        {
            using (var server = new ScanServer())
            {
                var api = SignedIn(server);
                var form = Open(api);
                server.Feed("n1;anna;B");
                server.Feed("n1;anna;A");
                Until(() => form.CodeList.Items.Count == 2);
                Assert.Equal(new[] { "A", "B" }, Codes(form));
                // Checking the box saves the setting and resorts the list by time.
                form.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<CheckBox>().Single().Checked = true;
                Assert.Equal(new[] { "B", "A" }, Codes(form));
                form.Close();

                Assert.True(Store.LoadSettings().SortByTime);
                // A new form reads the saved setting and keeps the time order.
                form = Open(api);
                Assert.Equal(new[] { "B", "A" }, Codes(form));
                form.Close();
            }
        }

        [Fact]
        public void FetchErrorsAreShownAndAnExpiredSignInAsksAgain()
        {
            // Not in a using block, because the script is killed mid-test and restarted on the
            // same port.
            var server = new ScanServer();
            var form = Open(SignedIn(server));
            var port = new Uri(server.Url).Port;
            server.Dispose();
            // With the script gone, the next tick shows the unreachable error in the status line.
            Until(() => Message(form).Contains("nem érhető el"));

            using (server = new ScanServer(port))
            {
                string why = null;
                bool? forgotten = null;
                // The restarted script rejects the earlier token, so the dialog opens with the
                // expiry message after the session was deleted. Signing in again then clears the
                // error.
                using (OnLogin(f => { why = Message(f); forgotten = Store.LoadSession() == null; Login(f, "anna", "titok", server.Url); }))
                    Until(() => why != null && !Message(form).Contains("nem érhető el"));
                Assert.Contains("lejárt", why);
                Assert.True(forgotten);
                Assert.NotNull(Store.LoadSession());
                form.Close();
            }
        }
    }
}
