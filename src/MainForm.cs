/*
 * Shows the codes of one scanning batch, polls the server every three seconds and copies a chosen
 * code to the clipboard. Start returns an Api built from the saved session or from the sign-in
 * dialog. Begin then loads that server's saved batch, fills the list and starts the timer. Fetch
 * either opens a batch at the server's latest id, or appends the codes after the batch's LastId,
 * logging and saving them. The timer, the buttons and sign-in all share the Round and busy fields.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Kodolvaso
{
    // Főablak – a beérkező kódok listája, másolás a vágólapra.
    internal class MainForm : Form
    {
        private Api api;
        /// <summary>
        /// The current batch; null until one could be started, then each fetch tries again.
        /// </summary>
        public RoundData Round;
        /// <summary>
        /// Set for the whole of a Fetch, so a timer tick or button press during an await returns at
        /// once instead of fetching twice; cleared in the finally.
        /// </summary>
        private bool busy;

        private readonly SettingsData settings = Store.LoadSettings();
        private readonly Label who, status;
        private readonly CheckBox byTime;
        public readonly ListView CodeList;
        private readonly Timer timer = new Timer { Interval = 3000 };

        /// <summary>
        /// The signed-in Api at start: the saved sign-in without a dialog, else LoginForm; null when
        /// it is cancelled.
        /// </summary>
        public static Api Start()
        {
            var s = Store.LoadSession();
            if (s == null) return SignIn(Store.DefaultServer, null, null);
            // The saved token is used without checking it; if it has expired, the first Fetch gets
            // an UnauthorizedException and asks for a new sign-in.
            return new Api(s.Server) { Token = s.Token, Username = s.Username };
        }

        private static Api SignIn(string server, string username, string message)
        {
            // The dialog's Result is read before the using block disposes the dialog; any answer
            // but OK gives null.
            using (var f = new LoginForm(server, username, message))
                return f.ShowDialog() == DialogResult.OK ? f.Result : null;
        }

        public MainForm(Api signedIn)
        {
            Text = "Kódolvasó";
            Font = new Font("Segoe UI", 11f);
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(760, 480);

            who = new Label { Dock = DockStyle.Top, Height = 30, Padding = new Padding(8, 6, 0, 0) };
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 46 };
            var newRound = new Button { Text = "Új kör", AutoSize = true };
            var signOut = new Button { Text = "Kijelentkezés", AutoSize = true };
            byTime = new CheckBox { Text = "Időrendben", AutoSize = true, Checked = settings.SortByTime, Margin = new Padding(12, 8, 0, 0) };
            bar.Controls.AddRange(new Control[] { newRound, signOut, byTime });
            CodeList = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false };
            CodeList.Columns.Add("Kód", 260);
            CodeList.Columns.Add("Beolvasó", 150);
            CodeList.Columns.Add("NODEID", 120);
            CodeList.Columns.Add("Idő", 200);
            status = new Label { Dock = DockStyle.Bottom, Height = 28, Padding = new Padding(8, 4, 0, 0) };
            Controls.AddRange(new Control[] { CodeList, bar, who, status });

            timer.Tick += async delegate { await Fetch(); };
            FormClosed += delegate { timer.Stop(); };
            newRound.Click += async delegate
            {
                // Az új kör a szerver legutóbbi sorszámánál kezdődik, a korábbi kódok kimaradnak.
                Round = null;
                // Fill empties the list at once. If a fetch is already running, the Fetch below
                // returns immediately, and the running fetch or a later tick starts the batch.
                Fill();
                await Fetch();
            };
            signOut.Click += async delegate { await SignInAgain(null); };
            byTime.CheckedChanged += delegate
            {
                settings.SortByTime = byTime.Checked;
                Store.SaveSettings(settings);
                Fill();
            };
            CodeList.DoubleClick += delegate { Copy(); };
            CodeList.KeyDown += delegate (object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Enter) Copy(); };
            // Begin runs on Load, so the first fetch and its awaits continue on the form's UI
            // thread.
            Load += async delegate { await Begin(signedIn); };
        }

        /// <summary>
        /// After every sign-in: the saved batch of that server goes on, else a new one starts.
        /// </summary>
        private async Task Begin(Api signedIn)
        {
            api = signedIn;
            who.Text = "Bejelentkezve: " + api.Username + " – " + api.Base;
            // Null when nothing is saved for this address; the list then stays empty until Fetch
            // starts a batch.
            Round = Store.LoadRound(api.Base);
            Fill();
            timer.Start();
            await Fetch();
        }

        // Kijelentkezés vagy lejárt belépés: új belépés, Mégse esetén vége.
        private async Task SignInAgain(string message)
        {
            // The timer is stopped first because the modal dialog keeps pumping messages, so ticks
            // would still fetch with the old token. Deleting the session means a cancel leaves
            // nothing to reuse at the next start.
            timer.Stop();
            Store.DeleteSession();
            var next = SignIn(api.Base, api.Username, message);
            // Closing the main form ends Application.Run, and with it the program.
            if (next == null) Close();
            else await Begin(next);
        }

        private async Task Fetch()
        {
            // Egyszerre csak egy lekérés fut.
            if (busy) return;
            busy = true;
            // The error is kept and handled after the finally. That way busy is already false when
            // SignInAgain reaches Begin, whose Fetch would otherwise return at once.
            Exception error = null;
            try
            {
                // A local copy lets the code tell, after the await, whether Round was replaced
                // meanwhile.
                var r = Round;
                if (r == null)
                {
                    // A new batch starts at the server's latest id, so scans already there are
                    // skipped: with one earlier scan, LastId is 1.
                    r = new RoundData { Server = api.Base, LastId = await api.LastId(), Items = new List<CodeItem>() };
                    // Checked again after the await, so a batch set meanwhile (for example by
                    // Begin) is not overwritten.
                    if (Round == null) Store.SaveRound(Round = r);
                }
                else
                {
                    var res = await api.Codes(r.LastId);
                    // Közben új kör indult: ez a válasz már a régié.
                    if (r != Round) return;
                    // Each new code is added and logged once. LastId moves to the returned id only
                    // afterwards, and the save lets a restart continue from it, e.g. from 1 to 3
                    // after two scans.
                    foreach (var i in res.Item2)
                    {
                        r.Items.Add(i);
                        Store.Log(i);
                    }
                    r.LastId = res.Item1;
                    Store.SaveRound(r);
                    // The list is redrawn only when codes arrived.
                    if (res.Item2.Count > 0) Fill();
                }
                status.Text = r.Items.Count + " kód ebben a körben, frissítve " + DateTime.Now.ToString("HH:mm:ss");
            }
            catch (Exception e) { error = e; }
            finally { busy = false; }
            // An expired sign-in asks again with a reason. Any other error only shows in the
            // status line, and the next tick retries from the same LastId.
            if (error is UnauthorizedException)
                await SignInAgain("A bejelentkezés lejárt, lépj be újra.");
            else if (error != null)
                status.Text = Api.ErrorText(error);
        }

        // A lista a beállított rendben: idő vagy kód szerint, egyezésnél sorszám szerint.
        private void Fill()
        {
            // The selection is restored through the CodeItem object in Tag, so it survives
            // resorting but not a new batch.
            var selected = CodeList.SelectedItems.Count > 0 ? CodeList.SelectedItems[0].Tag : null;
            CodeList.BeginUpdate();
            CodeList.Items.Clear();
            var items = Round == null ? new List<CodeItem>() : Round.Items;
            // Ts and Code are both compared as strings, and equal keys fall back to Id order. For
            // example, codes B then A show as A, B by code and as B, A by time.
            foreach (var i in items.OrderBy(i => byTime.Checked ? i.Ts : i.Code).ThenBy(i => i.Id))
                CodeList.Items.Add(new ListViewItem(new[] { i.Code, i.User, i.NodeId, i.Ts })
                {
                    Tag = i, Selected = i == selected, ForeColor = i.Copied ? Color.Gray : CodeList.ForeColor
                });
            CodeList.EndUpdate();
        }

        // A kijelölt sor kódja a vágólapra; a másolt sor szürke marad a mentett körben is.
        private void Copy()
        {
            // Does nothing without a selected row, e.g. after a double-click on empty space.
            if (CodeList.SelectedItems.Count == 0) return;
            var row = CodeList.SelectedItems[0];
            var item = (CodeItem)row.Tag;
            Clipboard.SetText(item.Code);
            item.Copied = true;
            // The row is recoloured directly, so the list order and selection stay as they are.
            row.ForeColor = Color.Gray;
            Store.SaveRound(Round);
        }
    }
}
