/*
 * Picks one of three modes from the command line: uninstall, silent install, or the interactive
 * window. "/uninstall" hands the next argument to Uninstaller.Run, with a flag for whether a third
 * argument is "/fromtemp". "/auto" builds an Engine from the rest of the arguments, logs to a file
 * in the target folder and maps the outcome to an exit code. Any other arguments are copied onto a
 * MainForm before it runs.
 */
using System;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace OrbiterOMPInstaller
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Allows up to eight simultaneous HTTP connections per host for every request this
            // process makes.
            ServicePointManager.DefaultConnectionLimit = 8;
            if (args.Length >= 2 && args[0].Equals("/uninstall", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                return Uninstaller.Run(args[1], args.Length > 2 && args[2].Equals("/fromtemp", StringComparison.OrdinalIgnoreCase));
            }

            if (args.Length >= 2 && args[0].Equals("/auto", StringComparison.OrdinalIgnoreCase))
            {
                // Silent install: installer /auto [folder] [server] [/addons:...] [/repair]
                var e = new Engine();
                var pos = new System.Collections.Generic.List<string>();
                for (int i = 2; i < args.Length; i++)
                {
                    // Substring(8) strips the eight-character "/addons:" prefix, so "/addons:xyz"
                    // stores "xyz".
                    if (args[i].StartsWith("/addons:", StringComparison.OrdinalIgnoreCase)) e.AddonSpec = args[i].Substring(8);
                    else if (args[i].Equals("/repair", StringComparison.OrdinalIgnoreCase)) e.Repair = true;
                    else pos.Add(args[i]);
                }
                e.Dir = Path.GetFullPath(args[1]);
                // Only the first leftover argument is taken as the server, and later ones are
                // ignored; with none, DefaultServer is used.
                e.Server = Engine.NormalizeServer(pos.Count > 0 ? pos[0] : Engine.DefaultServer);
                string log = Path.Combine(e.Dir, "OMP-Installer");
                Directory.CreateDirectory(log);
                string logFile = Path.Combine(log, "install.log");
                e.Log = delegate(string s) { File.AppendAllText(logFile, DateTime.Now.ToString("HH:mm:ss") + "  " + s + "\r\n"); };
                // Exit code 0 means Run returned true and 1 means false; an exception is logged
                // and gives 2.
                try { return e.Run(false) ? 0 : 1; }
                catch (Exception ex) { e.Log("FAILED: " + ex.Message); return 2; }
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var form = new MainForm();
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                bool hasNext = i + 1 < args.Length;
                // "/updated" with nothing after it records "?". The ++i consumes each value so it
                // is not read again as a flag.
                if (a.Equals("/updated", StringComparison.OrdinalIgnoreCase)) form.UpdatedFrom = hasNext ? args[++i] : "?";
                else if (a.Equals("/dir", StringComparison.OrdinalIgnoreCase) && hasNext) form.StartDir = args[++i];
                else if (a.Equals("/server", StringComparison.OrdinalIgnoreCase) && hasNext) form.StartServer = args[++i];
                else if (a.Equals("/update", StringComparison.OrdinalIgnoreCase)) form.AutoUpdate = true;
            }
            Application.Run(form);
            return 0;
        }
    }
}
