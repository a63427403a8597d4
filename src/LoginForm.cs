/*
 * Shows a dialog that asks for a username, a password and a server address. Clicking the button
 * builds a fresh Api and logs in. On success it saves the session, exposes the Api through Result
 * and closes with OK. On failure it shows the message and keeps the dialog open with the password
 * selected.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Kodolvaso
{
    // Belépési képernyő – felhasználónév + jelszó, és a szerver címe.
    internal class LoginForm : Form
    {
        /// <summary>
        /// Stays null unless a login succeeded.
        /// </summary>
        public Api Result;

        private readonly TextBox server, user, pass;
        private readonly Label error;
        private readonly Button ok;

        public LoginForm(string serverUrl, string username, string message)
        {
            Text = "Kódolvasó – bejelentkezés";
            Font = new Font("Segoe UI", 11f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(400, 300);

            int y = 12;
            // Stacks a label and its box, moving y down by 62 each time. The three fields start at
            // y 12, 74 and 136, and the error label and button at 198.
            Control add(string label, Control box)
            {
                Controls.Add(new Label { Text = label, Location = new Point(20, y), AutoSize = true });
                box.Location = new Point(20, y + 24);
                box.Width = 360;
                Controls.Add(box);
                y += 62;
                return box;
            }

            // The order of these calls sets the vertical order of the fields.
            user = (TextBox)add("Felhasználónév", new TextBox());
            pass = (TextBox)add("Jelszó", new TextBox());
            server = (TextBox)add("Szerver", new TextBox());
            pass.UseSystemPasswordChar = true;
            server.Text = serverUrl;
            user.Text = username ?? string.Empty;

            error = new Label { Location = new Point(20, y), Size = new Size(240, 60), ForeColor = Color.Firebrick, Text = message ?? string.Empty };
            ok = new Button { Text = "Belépés", Location = new Point(270, y + 10), Size = new Size(110, 36) };
            Controls.Add(error);
            Controls.Add(ok);
            AcceptButton = ok;

            ok.Click += async delegate
            {
                // The button stays disabled while the request runs so a second login cannot start,
                // and it is re-enabled on either outcome.
                ok.Enabled = false;
                error.Text = "Belépés…";
                // A new Api for each attempt means a failed attempt leaves no token behind.
                var api = new Api(server.Text.Trim());
                string msg = await api.Login(user.Text.Trim(), pass.Text);
                ok.Enabled = true;
                if (msg != null)
                {
                    error.Text = msg;
                    pass.SelectAll();
                    pass.Focus();
                }
                else
                {
                    // api.Base is the trimmed address, so the saved server matches what later
                    // requests use.
                    Store.SaveSession(new SessionData { Server = api.Base, Username = api.Username, Token = api.Token });
                    Result = api;
                    DialogResult = DialogResult.OK;
                }
            };

            // Puts focus on the password when a username is already filled in, otherwise on the
            // username.
            Shown += delegate { if (user.Text.Length > 0) pass.Focus(); else user.Focus(); };
        }
    }
}
