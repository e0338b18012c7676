using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using OrbiterOMPInstaller;
using Xunit;

namespace Installer.Tests
{
    public class JobTests
    {
        [Fact]
        public void UninstallRemovesTheInstallersFilesAndEntry()
        {
            string dir = Help.Temp(), meta = Path.Combine(dir, "OMP-Installer");
            Directory.CreateDirectory(meta);
            File.WriteAllText(Path.Combine(dir, "game.txt"), "listed");
            File.WriteAllText(Path.Combine(dir, "mine.txt"), "the user's own");
            File.WriteAllText(Path.Combine(meta, "state.txt"), "AB\t6\t0\tgame.txt\r\n");
            File.WriteAllText(Path.Combine(meta, "installed.txt"), "version\tv1\r\n");
            Registry.CurrentUser.CreateSubKey(Engine.UninstallKey(dir)).Dispose();
            int rc;
            using (Help.Answer(DialogResult.Yes)) rc = Help.Main("/uninstall", dir);
            Assert.Equal(0, rc);
            Assert.False(Directory.Exists(meta));
            Assert.True(File.Exists(Path.Combine(dir, "mine.txt")));
            Assert.Null(Registry.CurrentUser.OpenSubKey(Engine.UninstallKey(dir)));
        }
    }
}
