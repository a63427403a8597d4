/*
 * Checks start-up, the sign-in dialog and signing out against the python scan script. The dialog
 * appears only when no session is saved, and it shows why a sign-in failed. A successful sign-in
 * saves a session whose token is not written as plain text, and signing out removes the session
 * before the dialog appears.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Kodolvaso.Tests
{
    // Indulás, belépés, kijelentkezés (1–3. feladat).
    public class SignInTests : UiTest
    {
        [Fact]
        public void StartAsksForSignInOnlyWithoutSavedOne()
        {
            LoginForm asked = null;
            // Closing the dialog counts as a cancel, so Start gives null.
            using (OnLogin(f => { asked = f; f.Close(); }))
                Assert.Null(MainForm.Start());
            Assert.NotNull(asked);

            // The saved address is unreachable, which works here because Start uses the session
            // without contacting the server.
            Store.SaveSession(new SessionData { Server = "http://127.0.0.1:9", Username = "anna", Token = "t1" });
            asked = null;
            Api api;
            using (OnLogin(f => { asked = f; f.Close(); }))
                api = MainForm.Start();
            Assert.Null(asked);
            Assert.Equal("http://127.0.0.1:9", api.Base);
            Assert.Equal("t1", api.Token);
        }

        [Fact]
        public void SignInSavesProtectedTokenOrShowsWhy()
        {
            using (var server = new ScanServer())
            using (var f = new LoginForm(Store.DefaultServer, null, null))
            {
                f.Show();
                Login(f, "anna", "rossz", server.Url);
                Until(() => Message(f) != "Belépés…");
                Assert.Equal("Hibás felhasználónév vagy jelszó.", Message(f));

                Login(f, "anna", "titok", "http://127.0.0.1:1");
                Until(() => Message(f) != "Belépés…");
                Assert.Contains("nem érhető el", Message(f));
                Assert.Null(Store.LoadSession());

                // With a trailing slash added, the saved server still equals the address without
                // it.
                Login(f, "anna", "titok", server.Url + "/");
                Until(() => f.Result != null);
                var saved = Store.LoadSession();
                Assert.Equal(server.Url, saved.Server);
                Assert.Equal("anna", saved.Username);
                Assert.Equal(f.Result.Token, saved.Token);
                // The token must not appear as it is in belepes.json.
                Assert.DoesNotContain(saved.Token, File.ReadAllText(Path.Combine(Store.DataDir, "belepes.json")));
            }
        }

        [Fact]
        public void SignOutForgetsTheSignInAndAsksAgain()
        {
            using (var server = new ScanServer())
            {
                var form = Open(SignedIn(server));
                string user = null;
                bool? forgotten = null;
                // The dialog checks that the session was deleted and reads the prefilled user
                // name; closing it disposes the main form.
                using (OnLogin(f => { forgotten = Store.LoadSession() == null; user = f.Controls.OfType<TextBox>().First().Text; f.Close(); }))
                {
                    Click(form, "Kijelentkezés");
                    Until(() => form.IsDisposed);
                }
                Assert.True(forgotten);
                Assert.Equal("anna", user);
            }
        }
    }
}
