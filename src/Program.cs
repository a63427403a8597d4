using System;
using System.Windows.Forms;

namespace Kodolvaso
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            // Mentett belépéssel rögtön a főablak, különben a belépési ablak; Mégse: vége.
            var api = MainForm.Start();
            if (api != null) Application.Run(new MainForm(api));
        }
    }
}
