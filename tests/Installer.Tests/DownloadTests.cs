using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using OrbiterOMPInstaller;
using Xunit;

namespace Installer.Tests
{
    // Behind the signature check: the installer update, one file's download, and the plan of a large download.
    public class DownloadTests
    {
        static byte[] data;

        // a 128 kB file that the test puts on the stand-in server (stubs/data/files/Scratch, ignored by git)
        static Entry Big()
        {
            Help.StartServer();
            if (data == null)
            {
                data = new byte[131072];
                new Random(7).NextBytes(data);
                Help.Put(Path.Combine(Help.Root, "stubs", "data", "files"), "Scratch\\big.bin", data);
            }
            // fetched from Src; a Path without a folder keeps the part's name free of '\\', which Linux doesn't take as a separator
            return new Entry { Path = "big.bin", Src = "Scratch\\big.bin", Size = data.Length, Sha = Engine.HashFile(Path.Combine(Help.Root, "stubs", "data", "files", "Scratch", "big.bin")) };
        }

        static string Down(Engine e, Entry big) { return (string)Help.Call(e, "DownloadOne", big); }

        static string Part(Engine e, Entry big, int length, bool zeros = false)
        {
            string part = (string)Help.Call(e, "PartPath", Path.Combine(e.Dir, big.Path), big);
            Directory.CreateDirectory(Path.GetDirectoryName(part));
            File.WriteAllBytes(part, zeros ? new byte[length] : data.Take(length).ToArray());
            return part;
        }

        [Fact]
        public void InstallerUpdateIsCheckedAgainstTheListedHash()
        {
            Help.StartServer();
            Manifest m = Help.StandIn();
            Engine e = new Engine { Server = Help.Server };
            Assert.Equal(File.ReadAllBytes(Path.Combine(Help.Root, "stubs", "data", Engine.InstallerFile)), e.DownloadInstaller(m));
            Assert.True(Engine.InstallerOutdated(m));
            m.InstallerHash = new string('A', 64);
            Assert.Contains("security check (SHA-256)", Assert.Throws<IOException>(() => e.DownloadInstaller(m)).Message);
            m.InstallerHash = "";
            Assert.False(Engine.InstallerOutdated(m));
            Assert.Throws<IOException>(() => e.DownloadInstaller(m));
        }

        [Fact]
        public void SettingsArePatchedFromTheServersOriginal()
        {
            Help.StartServer();
            Manifest m = Help.StandIn();
            Engine e = new Engine { Server = Help.Server, Dir = Help.Temp() };
            Entry cfg = m.Files.First(f => f.Path == "Config\\Earth.cfg");
            Type known = typeof(Engine).GetNestedType("Known", System.Reflection.BindingFlags.NonPublic);
            var state = (System.Collections.IDictionary)Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(typeof(string), known));
            Help.Put(e.Dir, "Config\\Earth.cfg", System.Text.Encoding.ASCII.GetBytes("edited by hand"));
            Help.Call(e, "ApplyPatches", cfg, m.Patches, state);
            Assert.Equal("; Stand-in settings file (sample data)\r\nName = Earth\r\nTextureLevel = 12   ; set by the installer: Earth in high resolution\r\n",
                File.ReadAllText(Path.Combine(e.Dir, "Config\\Earth.cfg")));
            Assert.True(state.Contains(cfg.Path));
            cfg.Sha = new string('0', 64);
            Assert.Contains("failed the SHA-256 check", Assert.Throws<IOException>(() => Help.Call(e, "ApplyPatches", cfg, m.Patches, state)).Message);
        }

        [Fact]
        public void DownloadOneResumesChecksAndPauses()
        {
            Entry big = Big();
            Engine e = new Engine { Server = Help.Server, Dir = Help.Temp() };
            string full = Path.Combine(e.Dir, big.Path);
            // a new file arrives whole, checked, and without its part
            Assert.Null(Down(e, big));
            Assert.Equal(data, File.ReadAllBytes(full));
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(full), "*.omp-part"));
            // a part is resumed: the range brings the rest, so a damaged start fails the check and the part goes
            string part = Part(e, big, 50000);
            Assert.Null(Down(e, big));
            Assert.Equal(data, File.ReadAllBytes(full));
            Part(e, big, 50000, true);
            Assert.Contains("file check failed", Down(e, big));
            Assert.False(File.Exists(part));
            // a part longer than the file starts over
            Part(e, big, data.Length + 10);
            Assert.Null(Down(e, big));
            Assert.Equal(data, File.ReadAllBytes(full));
            // paused: the part is kept, and the next call completes it
            Part(e, big, 50000);
            Engine.Paused = true;
            try { Assert.Equal(Engine.PausedMark, Down(e, big)); }
            finally { Engine.Paused = false; }
            Assert.Equal(50000, new FileInfo(part).Length);
            Assert.Null(Down(e, big));
            Assert.Equal(data, File.ReadAllBytes(full));
            // a part as long as the server's file while the list announces more: 416, the part goes
            Entry longer = new Entry { Path = big.Path, Src = big.Src, Size = data.Length + 100, Sha = new string('B', 64) };
            part = (string)Help.Call(e, "PartPath", full, longer);
            File.WriteAllBytes(part, data);
            Assert.Contains("416", Down(e, longer));
            Assert.False(File.Exists(part));
        }

        [Fact]
        public void SpeedLimitHoldsADownloadToItsRate()
        {
            Entry big = Big();
            Engine e = new Engine { Server = Help.Server, Dir = Help.Temp() };
            Engine.LimitBps = 32768;
            Stopwatch sw = Stopwatch.StartNew();
            try { Assert.Null(Down(e, big)); }
            finally { Engine.LimitBps = 0; }
            // 4 s at the limit, less the one second that the limit lends up front
            Assert.True(sw.Elapsed.TotalSeconds >= 2.5, "took " + sw.Elapsed);
        }

        static double Estimate(double speed, double perStream, params long[] sizes)
        {
            List<Entry> need = sizes.Select(s => new Entry { Size = s }).ToList();
            return ((TimeSpan)Help.Call(typeof(Engine), "EstimateTime", need, speed, perStream)).TotalSeconds;
        }

        [Fact]
        public void PlanSharesTheSpeedAndMeasuresIt()
        {
            Assert.Equal(0, Estimate(0, 0, 1000));
            // every file counts 20 kB more: four files of 250 kB share 1 MB/s
            Assert.Equal(1.0, Estimate(1e6, 1e6, 230000, 230000, 230000, 230000), 3);
            // a fifth waits for a place, then has the whole speed
            Assert.Equal(1.25, Estimate(1e6, 1e6, 230000, 230000, 230000, 230000, 230000), 3);
            // one file is held to one stream's speed; a stream faster than all counts as all
            Assert.Equal(4.0, Estimate(1e6, 250000, 980000), 3);
            Assert.Equal(1.0, Estimate(1e6, 5e6, 980000), 3);

            Entry big = Big();
            Engine e = new Engine { Server = Help.Server + "slow/" };
            object[] args = { big, 0.0 };
            double whole = (double)Help.Call(e, "MeasureSpeed", args);
            Assert.True(whole > 0);
            Assert.InRange((double)args[1], 1, whole);
        }
    }
}
