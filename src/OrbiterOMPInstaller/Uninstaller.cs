using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace OrbiterOMPInstaller
{
    // Uninstalls an existing Orbiter OMP installation. The installer writes
    // OMP-Installer\state.txt with one line of four tab-separated fields per
    // file it added to the Orbiter folder, the last field being the file's
    // relative path; those files (plus the installer's own OMP-Installer
    // folder) are removed, the OMP shortcuts and the Apps list entry go too,
    // and the folder itself is removed when no files are left in it. Run
    // twice: the first run copies itself to %TEMP% and re-launches from there
    // (you can't delete the copy you are running from, and the installer
    // folder is part of what gets removed), the second run does the work and
    // cleans up the temp copy.
    internal static class Uninstaller
    {
        private const string Title = "Uninstall Orbiter OMP";

        public static int Run(string dirArg, bool fromTemp)
        {
            string dir;
            // Quotes and a trailing backslash are stripped so that every later "dir + \"\\\""
            // prefix test is exact. A drive root such as "C:\" becomes "C:" and fails the length
            // test in Work.
            try { dir = Path.GetFullPath(dirArg.Trim().Trim('"')).TrimEnd('\\'); }
            catch
            {
                MessageBox.Show("Not a valid folder: " + dirArg, Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 1;
            }
            try { return Work(dir, fromTemp); }
            finally { if (fromTemp) DeleteMeLater(); }  // on every result: never leave a copy behind
        }

        private static int Work(string dir, bool fromTemp)
        {
            string instDir = Path.Combine(dir, "OMP-Installer");
            string statePath = Path.Combine(instDir, "state.txt");
            // Length 3 or less means a drive root, which is always refused. Either marker file
            // counts as an installation; with no state.txt the read below fails and the file list
            // stays empty.
            if (dir.Length <= 3 || !Directory.Exists(dir) ||
                (!File.Exists(statePath) && !File.Exists(Path.Combine(instDir, "installed.txt"))))
            {
                // Clearing the entry here lets a stale Apps entry for a folder already gone be
                // removed.
                RemoveAppsEntry(dir);
                MessageBox.Show("No Orbiter OMP installation was found in\n" + dir +
                    "\n\nNothing was removed (the entry in the Windows Apps list was cleared).",
                    Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 1;
            }

            var self = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
            // Only a copy running inside dir hands over, and fromTemp stops the temp copy from
            // handing over again.
            if (!fromTemp && self.StartsWith(dir + "\\", StringComparison.OrdinalIgnoreCase))
            {
                // The random suffix keeps a new copy from colliding with one still waiting to be
                // deleted.
                string tempExe = Path.Combine(Path.GetTempPath(), "OrbiterOMP-Uninstall-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
                File.Copy(self, tempExe, true);
                // This run ends here with 0; the temp copy asks, deletes and reports.
                Process.Start(tempExe, "/uninstall \"" + dir + "\" /fromtemp");
                return 0;
            }
            if (Engine.OrbiterRunningIn(dir))
            {
                MessageBox.Show("Orbiter is running from\n" + dir + "\n\nClose Orbiter, then uninstall again.",
                    Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 1;
            }

            // What did the installer record? (Entries outside the folder are
            // ignored - only files the installer put there go.)
            var files = new List<string>();
            long total = 0;
            try
            {
                foreach (string line in File.ReadAllLines(statePath, Encoding.UTF8))
                {
                    // A count of 4 keeps any further tabs inside p[3], so a path field is never
                    // cut short.
                    var p = line.Split(new[] { '\t' }, 4);
                    if (p.Length != 4 || !Engine.SafeRel(p[3])) continue;
                    string abs = Path.GetFullPath(Path.Combine(dir, p[3]));
                    // The trailing backslash keeps a sibling such as "C:\Orbiter2" from matching
                    // "C:\Orbiter". GetFullPath has already resolved any ".." segments.
                    if (abs.StartsWith(dir + "\\", StringComparison.OrdinalIgnoreCase) && File.Exists(abs))
                    {
                        files.Add(abs);
                        total += new FileInfo(abs).Length;
                    }
                }
            }
            catch { }

            string msg = "Uninstall Orbiter OMP from\n" + dir + " ?\n\n" +
                "This removes the " + files.Count + " Orbiter OMP files the installer put there (" + Engine.Gb(total) + "), " +
                "the installer's own files, the Orbiter OMP shortcuts on the desktop and in the Start menu, " +
                "and the entry in the Windows Apps list." +
                "\n\nFiles you made yourself in that folder (saved scenarios, screenshots, logs) are NOT removed." +
                "\n\nUninstall now?";
            // "No" is the default, so pressing Enter cancels.
            if (MessageBox.Show(msg, Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return 1;

            // ---- Remove the Orbiter-OMP files (and the parts they put elsewhere)
            int removed = 0;
            long removedBytes = 0;
            var failed = new List<string>();
            foreach (string f in files)
            {
                try
                {
                    // The size is read first and counted only once the delete succeeds.
                    long size = new FileInfo(f).Length;
                    // Clears read-only, which would otherwise make File.Delete throw.
                    File.SetAttributes(f, FileAttributes.Normal);
                    File.Delete(f);
                    removed++;
                    removedBytes += size;
                    Engine.RemoveOtherParts(f, null);
                }
                catch { failed.Add(f.Substring(dir.Length + 1)); }
            }
            try  // the installer's own folder
            {
                if (Directory.Exists(instDir))
                {
                    // A recursive delete fails on read-only files, so every attribute is cleared
                    // first.
                    foreach (string f in Directory.GetFiles(instDir, "*", SearchOption.AllDirectories)) File.SetAttributes(f, FileAttributes.Normal);
                    Directory.Delete(instDir, true);
                }
            }
            catch { failed.Add("OMP-Installer"); }

            // leftover empty folders (deepest first)
            try
            {
                var subs = new List<string>(Directory.GetDirectories(dir, "*", SearchOption.AllDirectories));
                // Longest paths first, so children come before their parents: "a\b\c" is tried
                // before "a\b", and a parent emptied by removing its child is removed in the same
                // pass.
                subs.Sort((x, y) => y.Length.CompareTo(x.Length));
                // Each folder has its own try, so one locked folder doesn't stop the rest.
                foreach (string d in subs) try { if (Directory.GetFileSystemEntries(d).Length == 0) Directory.Delete(d); } catch { }
            }
            catch { }

            // ---- Shortcuts and the Apps entry, then the folder itself if it is empty
            int shortcuts = RemoveShortcuts(dir);
            RemoveAppsEntry(dir);
            int leftover = 0;
            // Only files count; empty folders left behind go with the recursive delete. A folder
            // that can't be listed may hold the user's files, so it is not deleted then.
            try { leftover = Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Length; } catch { leftover = -1; }
            bool folderRemoved = false;
            if (leftover == 0)
            {
                try { Directory.Delete(dir, true); folderRemoved = true; }
                catch { }
            }

            var report = new StringBuilder("Orbiter OMP was uninstalled.\n\n");
            report.Append("Removed: ").Append(removed).Append(" files (").Append(Engine.Gb(removedBytes)).Append("), ")
                  .Append(shortcuts).Append(" shortcut").Append(shortcuts == 1 ? "" : "s").Append(", the Apps list entry.");
            if (folderRemoved)
                report.Append("\n\nThe folder ").Append(dir).Append(" was removed.");
            else if (leftover > 0)
                report.Append("\n\n").Append(leftover).Append(leftover == 1 ? " file you made yourself is" : " files you made yourself are")
                      .Append(" still in\n").Append(dir).Append("\n(delete that folder yourself if you no longer need them).");
            if (failed.Count > 0)
            {
                report.Append("\n\nCould not remove ").Append(failed.Count).Append(failed.Count == 1 ? " item" : " items").Append(" (in use?), for example:");
                for (int i = 0; i < failed.Count && i < 5; i++) report.Append("\n   ").Append(failed[i]);
            }
            MessageBox.Show(report.ToString(), Title, MessageBoxButtons.OK, failed.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            // 0 = done or handed over, 1 = nothing done, 2 = some items left.
            return failed.Count > 0 ? 2 : 0;
        }

        /// <summary>Delete the desktop/Start menu shortcuts that point into dir;
        /// returns how many were removed.</summary>
        private static int RemoveShortcuts(string dir)
        {
            int removed = 0;
            var lnks = new List<string>();
            // On the desktop only "Orbiter OMP" names are looked at; either way a link is removed
            // only if it points into dir.
            try { lnks.AddRange(Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "*Orbiter OMP*.lnk")); } catch { }
            try { if (Directory.Exists(Engine.StartMenuDir)) lnks.AddRange(Directory.GetFiles(Engine.StartMenuDir, "*.lnk")); } catch { }
            foreach (string lnk in lnks)
            {
                string target = Engine.LinkTarget(lnk);
                // A target that is dir itself or lies below it counts. An empty target is never
                // ours.
                bool ours = target.Length > 0 && (string.Equals(target.TrimEnd('\\'), dir, StringComparison.OrdinalIgnoreCase) ||
                                                  target.StartsWith(dir + "\\", StringComparison.OrdinalIgnoreCase));
                if (!ours) continue;
                try { File.Delete(lnk); removed++; } catch { }
            }
            // Removed only when empty; the delete is not recursive.
            try { if (Directory.Exists(Engine.StartMenuDir) && Directory.GetFileSystemEntries(Engine.StartMenuDir).Length == 0) Directory.Delete(Engine.StartMenuDir); } catch { }
            return removed;
        }

        private static void RemoveAppsEntry(string dir)
        {
            // false: a missing key is not an error.
            try { Registry.CurrentUser.DeleteSubKeyTree(Engine.UninstallKey(dir), false); } catch { }
        }

        /// <summary>Launch a detached cmd that deletes this file a few seconds
        /// after we exit (ping pause first, so the exe is no longer locked).</summary>
        private static void DeleteMeLater()
        {
            try
            {
                string selfPath = Assembly.GetExecutingAssembly().Location;
                // About a 3-second pause (4 pings, 1 s apart) so this exe has exited and is
                // unlocked. CreateNoWindow needs UseShellExecute off.
                Process.Start(new ProcessStartInfo("cmd.exe", "/c ping 127.0.0.1 -n 4 >nul & del /f /q \"" + selfPath + "\"")
                { WindowStyle = ProcessWindowStyle.Hidden, CreateNoWindow = true, UseShellExecute = false });
            }
            catch { }
        }
    }
}
