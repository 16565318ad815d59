/*
 * The start: the licence gate first, then the sign-in, then the main window. Each step ends the
 * program unless its window closes with OK.
 */
using System;
using System.Windows.Forms;

namespace CapNhatBC2
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            // Removes the current folder from the DLL search path; kernel32 is absent under Mono,
            // where the call fails and is ignored.
            try { NativeMethods.SetDllDirectory(""); } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Updater.Cleanup();
            if (!License.IsValidNow)
                using (var a = new ActivationForm())
                    if (a.ShowDialog() != DialogResult.OK) return;
            using (var l = new LoginForm())
                if (l.ShowDialog() != DialogResult.OK) return;
            Application.Run(new MainForm());
        }
    }
}
