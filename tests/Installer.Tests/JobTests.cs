/*
 * End-to-end tests that run the program's entry point with command-line arguments and check
 * install.log, the files in the folder, the Apps registry entry and the exit code. One test starts
 * the window and closes it from the test thread, and the others run to completion through
 * Help.Main, with Help.Answer closing any modal window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using OrbiterOMPInstaller;
using Xunit;

namespace Installer.Tests
{
    public class JobTests
    {
        static string LogOf(string dir)
        {
            // A missing file or folder counts as an empty log, so WaitFor keeps polling.
            try { return File.ReadAllText(Path.Combine(dir, "OMP-Installer", "install.log")); }
            catch (IOException) { return ""; }
        }

        [Fact]
        public void MainWindowInstallRefusesTheUnsignedList()
        {
            Help.StartServer();
            string dir = Help.Temp();
            int rc = -1;
            // Returns at once; the window runs on its own thread while the test watches the log.
            var program = Help.Start(c => rc = c, "/dir", dir, "/server", "127.0.0.1", "/update");
            // the check on load fails, then /update starts Install / Update, and Run fails at the signature
            Help.WaitFor(() => LogOf(dir).Contains("security check (signature)"), "Run's result in install.log");
            string log = LogOf(dir);
            Assert.Contains("Server: http://127.0.0.1", log);
            // The server line is logged before the signature failure.
            Assert.True(log.IndexOf("Server: ") < log.IndexOf("security check (signature)"));
            Assert.False(File.Exists(Path.Combine(dir, "OMP-Installer", "installed.txt")));
            Assert.False(File.Exists(Path.Combine(dir, "Config", "Earth.cfg")));
            // The first open form is taken as the main window and closed on its own thread.
            Form window = Application.OpenForms[0];
            window.BeginInvoke((MethodInvoker)window.Close);
            Assert.True(program.Join(30000));
            // The window's run ends with 0 even though the install failed.
            Assert.Equal(0, rc);
        }

        [Fact]
        public void SilentInstallFailsWithTwoOnARefusedOrUnreachableServer()
        {
            Help.StartServer();
            string dir = Help.Temp();
            // A list that fails the signature check ends /auto with exit code 2.
            Assert.Equal(2, Help.Main("/auto", dir, "127.0.0.1", "/addons:all"));
            string[] lines = LogOf(dir).TrimEnd().Split('\n');
            // The failure is the last line of the log.
            Assert.Contains("FAILED: The file list from the server failed the security check (signature)", lines[lines.Length - 1]);
            Assert.False(File.Exists(Path.Combine(dir, "OMP-Installer", "installed.txt")));
            dir = Help.Temp();
            // Port 1 on the local host is taken as unreachable, which also gives 2.
            Assert.Equal(2, Help.Main("/auto", dir, "127.0.0.1:1"));
            Assert.Contains("Cannot reach", LogOf(dir));
        }

        [Fact]
        public void UninstallRemovesTheInstallersFilesAndEntry()
        {
            string dir = Help.Temp(), meta = Path.Combine(dir, "OMP-Installer");
            Directory.CreateDirectory(meta);
            File.WriteAllText(Path.Combine(dir, "game.txt"), "listed");
            File.WriteAllText(Path.Combine(dir, "mine.txt"), "the user's own");
            // The state lists game.txt but not mine.txt.
            File.WriteAllText(Path.Combine(meta, "state.txt"), "AB\t6\t0\tgame.txt\r\n");
            File.WriteAllText(Path.Combine(meta, "installed.txt"), "version\tv1\r\n");
            Registry.CurrentUser.CreateSubKey(Engine.UninstallKey(dir)).Dispose();
            int rc;
            // Yes answers the question before removing.
            using (Help.Answer(DialogResult.Yes)) rc = Help.Main("/uninstall", dir);
            Assert.Equal(0, rc);
            Assert.False(Directory.Exists(meta));
            // The meta folder is gone, but mine.txt, which the state does not list, stays.
            Assert.True(File.Exists(Path.Combine(dir, "mine.txt")));
            Assert.Null(Registry.CurrentUser.OpenSubKey(Engine.UninstallKey(dir)));

            // the same folder again, with a tree too deep to list: the user's files can't be counted, so the folder stays
            Directory.CreateDirectory(meta);
            File.WriteAllText(Path.Combine(meta, "installed.txt"), "version\tv1\r\n");
            // 17 folder names of 250 characters each, a path of over 4250 characters, made with
            // mkdir -p inside dir.
            string deep = string.Join("/", Enumerable.Repeat(new string('x', 250), 17));
            Process.Start(new ProcessStartInfo("mkdir", "-p " + deep) { WorkingDirectory = dir, UseShellExecute = false }).WaitForExit();
            using (Help.Answer(DialogResult.Yes)) rc = Help.Main("/uninstall", dir);
            Assert.True(File.Exists(Path.Combine(dir, "mine.txt")));

            // no installation here: nothing is done, and a stale Apps entry is cleared all the same
            string empty = Help.Temp();
            Registry.CurrentUser.CreateSubKey(Engine.UninstallKey(empty)).Dispose();
            // OK closes the message, and the exit code here is 1.
            using (Help.Answer(DialogResult.OK)) rc = Help.Main("/uninstall", empty);
            Assert.Equal(1, rc);
            Assert.Null(Registry.CurrentUser.OpenSubKey(Engine.UninstallKey(empty)));
        }
    }
}
