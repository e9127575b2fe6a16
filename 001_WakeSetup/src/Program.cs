/*
 * Reads the command line into an uninstall flag and an optional game folder, then shows the
 * installer window. An uninstall started from inside the mod's own plugin folder is first handed
 * off to an elevated copy in the temp folder, with the game folder as its argument, and this
 * process ends. If that handoff fails, the window opens here instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace WakeSetup
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            bool uninstallMode = false;
            string dir = null;
            foreach (string a in args)
            {
                // The switch is matched case-insensitively; any other argument naming an existing
                // directory becomes the folder, the last one winning, and the rest are ignored.
                if (a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase)) uninstallMode = true;
                else if (Directory.Exists(a)) dir = a;
            }

            // Lancé depuis BepInEx\plugins\WAKE\ : on se copie en temp et on se relance
            // pour désinstaller (sinon on se supprime nous-mêmes).
            string self = Assembly.GetExecutingAssembly().Location;
            if (uninstallMode && self.IndexOf("\\BepInEx\\plugins\\WAKE\\", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                try
                {
                    string copy = Path.Combine(Path.GetTempPath(), "WAKE-Setup-desinstall.exe");
                    File.Copy(self, copy, true);
                    // Three levels up from plugins\WAKE is the game folder; the trailing backslash
                    // is trimmed because a path ending in a backslash before the closing quote
                    // would make that quote read as a literal character.
                    string d = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(self), "..\\..\\.."));
                    // Verb runas asks for elevation, which needs UseShellExecute; if copying or
                    // starting fails, a declined prompt included, the catch falls through and this
                    // process runs the uninstall itself.
                    Process.Start(new ProcessStartInfo(copy, "/uninstall \"" + d.TrimEnd('\\') + "\"") { UseShellExecute = true, Verb = "runas" });
                    return;
                }
                catch { /* on tente quand même ici */ }
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(uninstallMode, dir));
        }
    }
}
