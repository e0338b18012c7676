/*
 * Unit tests for the installer's smaller rules: how the add-on choice is resolved, what removing
 * an add-on deletes, which news notes count as new, and how server addresses, relative paths,
 * part-file names, summaries, sizes and durations are checked or printed. Each test builds its own
 * Engine over a directory from Help.Temp or a plain path string, and places files there with
 * Help.Put. Results are checked directly, or for non-public members through Help.Call by member
 * name. Help.StandIn supplies the manifest with the add-ons hires and sounds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OrbiterOMPInstaller;
using Xunit;

namespace Installer.Tests
{
    // The add-on choice and the smaller rules that the jobs rest on.
    public class RuleTests
    {
        /// <summary>
        /// Path of the full-resolution stub texture; only its exact bytes make AddonBytesPresent
        /// report the hires add-on as complete.
        /// </summary>
        static string Hi { get { return Path.Combine(Help.Root, "stubs", "data", "files", "Textures", "Earth", "Surf.dds"); } }

        [Fact]
        public void AddonChoiceComesFromTheSpecTheSavedFileOrTheDisk()
        {
            Manifest m = Help.StandIn();
            Engine e = new Engine { Dir = Help.Temp() };
            // Joins the enabled names from ChoiceFromSpec into a comma list, or gives null when
            // the spec yields no choice, so each spec is checked with one string comparison.
            Func<string, string> spec = s =>
            {
                var c = (Dictionary<string, bool>)Help.Call(e, "ChoiceFromSpec", m, s);
                return c == null ? null : string.Join(",", c.Where(kv => kv.Value).Select(kv => kv.Key));
            };
            Assert.Equal("hires,sounds", spec("all"));
            Assert.Equal("", spec("none"));
            Assert.Equal("sounds", spec("Default"));
            // Names match regardless of case and unknown names are ignored; "saved" and the empty
            // spec give null, so those choices are not taken from the spec.
            Assert.Equal("hires", spec("HIRES;other"));
            Assert.Null(spec("saved"));
            Assert.Null(spec(""));

            Addon hires = m.FindAddon("hires");
            bool complete;
            // With no saved file and no add-on files on disk, hires starts off and sounds starts
            // on.
            Assert.False(e.LoadChoice(m)["hires"]);
            Assert.True(e.LoadChoice(m)["sounds"]);
            // the low-resolution copy in the add-on's place is not the add-on
            Help.Put(e.Dir, "Textures\\Earth\\Surf.dds", new byte[46]);
            Assert.Equal(0, e.AddonBytesPresent(m, hires, out complete));
            Assert.False(complete);
            // Any other content counts its length as present, but it does not complete the add-on.
            Help.Put(e.Dir, "Textures\\Earth\\Surf.dds", new byte[100]);
            Assert.Equal(100, e.AddonBytesPresent(m, hires, out complete));
            Assert.False(complete);
            Help.Put(e.Dir, "Textures\\Earth\\Surf.dds", File.ReadAllBytes(Hi));
            Assert.Equal(1880, e.AddonBytesPresent(m, hires, out complete));
            Assert.True(complete);
            // Once the add-on is complete on disk, the choice turns hires on.
            Assert.True(e.LoadChoice(m)["hires"]);
            // the saved choice comes first
            Help.Put(e.Dir, "OMP-Installer\\addons.txt", System.Text.Encoding.ASCII.GetBytes("# saved\r\nhires=0\r\nsounds = 0\r\n"));
            // Lines starting with # are skipped and spaces around '=' are allowed, so both add-ons
            // read as off even though hires is complete on disk.
            Assert.Equal(new[] { false, false }, e.LoadChoice(m).Values.ToArray());
        }

        [Fact]
        public void RemoveAddonDeletesItsFilesButNotTheLowResolutionCopyOrTheUsersOwn()
        {
            Manifest m = Help.StandIn();
            Engine e = new Engine { Dir = Help.Temp() };
            Help.Put(e.Dir, "Sound\\Extra\\Hello.txt", new byte[59]);
            Help.Put(e.Dir, "Sound\\Extra\\mine.txt", new byte[3]);
            // The result is the number of bytes deleted; only the add-on's own file goes, so the
            // user's file in the same folder stays.
            Assert.Equal(59L, Help.Call(e, "RemoveAddon", m, m.FindAddon("sounds")));
            Assert.False(File.Exists(Path.Combine(e.Dir, "Sound\\Extra\\Hello.txt")));
            Assert.True(File.Exists(Path.Combine(e.Dir, "Sound\\Extra\\mine.txt")));
            Help.Put(e.Dir, "Textures\\Earth\\Surf.dds", new byte[46]);
            // A path holding only the low-resolution copy is left alone, so zero bytes are
            // reported.
            Assert.Equal(0L, Help.Call(e, "RemoveAddon", m, m.FindAddon("hires")));
            Assert.True(File.Exists(Path.Combine(e.Dir, "Textures\\Earth\\Surf.dds")));
        }

        [Fact]
        public void NewsAndVersionDates()
        {
            Manifest m = Help.StandIn();
            // Adds a later row of another kind, which NotesSince must skip even though its version
            // falls inside the range asked for.
            m.News.Add(new[] { "omp-20261115-0000", "change", "not a note" });
            Assert.Empty(m.NotesSince(null));
            Assert.Equal(new[] { "omp-20261201-1200" }, m.NotesSince("omp-20261101-0900").Select(n => n[0]));
            Assert.Empty(m.NotesSince(m.Version));
            // A bare prefix sorts before full versions, so this returns two notes; null and the
            // current version return none.
            Assert.Equal(2, m.NotesSince("omp-2026").Count);
            // The date and time are read with or without the prefix; longer or unparsable text
            // comes back unchanged.
            Assert.Equal("1 Dec 2026, 12:00", Manifest.VersionDate(m.Version));
            Assert.Equal("1 Dec 2026, 12:00", Manifest.VersionDate("20261201-1200"));
            Assert.Equal("omp-20261201-1200x", Manifest.VersionDate("omp-20261201-1200x"));
            Assert.Equal("v1", Manifest.VersionDate("v1"));
        }

        [Fact]
        public void ServerAddresses()
        {
            Assert.Equal("http://127.0.0.1:1517/", Engine.NormalizeServer(" 127.0.0.1 "));
            Assert.Equal("https://host:8080/base/", Engine.NormalizeServer("https://host:8080/base"));
            Assert.Equal(Engine.NormalizeServer(Engine.DefaultServer), Engine.NormalizeServer(""));
            Assert.Equal("http://127.0.0.1", Engine.Display("http://127.0.0.1:1517/"));
            Assert.Equal("http://host:8080/x", Engine.Display("host:8080/x/"));
            Assert.Equal("http://host", Engine.Display("http://host:80/"));
            Assert.Equal("http://[", Engine.Display("http://["));
        }

        [Fact]
        public void PathRules()
        {
            // SafeRel accepts only relative backslash paths with no rooted, drive, dot or empty
            // segments, no forward slash, no leading space, and at most 200 characters.
            Func<string, bool> safe = p => (bool)Help.Call(typeof(Engine), "SafeRel", p);
            Assert.True(safe("Dir\\a b.txt"));
            foreach (string bad in new[] { null, "", "..\\a", "a\\.\\b", "C:\\a", "a/b", "\\a", "a\\\\b", " \\a", new string('a', 201) })
                Assert.False(safe(bad), bad);

            // With a 16-character Dir, exactly 242 characters fit as the relative path. A
            // 237-character path with a long folder part still fails, so folders have a tighter
            // limit.
            Engine e = new Engine { Dir = new string('d', 16) };
            Assert.True(e.PathFits(new string('x', 242)));
            Assert.False(e.PathFits(new string('x', 243)));
            Assert.False(e.PathFits(new string('x', 231) + "\\f.txt"));
            Entry a = new Entry { Path = "A\\B.dds", Sha = "0123456789ABCDEF" + new string('0', 48) };
            // Normally the part file sits beside the target, named by the path plus the first 16
            // hash characters.
            Assert.Equal("x.dds.0123456789ABCDEF.omp-part", Help.Call(e, "PartPath", "x.dds", a));
            // too long: under OMP-Installer\parts, named by the hash and the path whatever its case
            string far = (string)Help.Call(e, "PartPath", new string('x', 240), a);
            Assert.Equal(Path.Combine(e.Dir, "OMP-Installer", "parts"), Path.GetDirectoryName(far));
            Assert.Matches("^0123456789ABCDEF-[0-9A-F]{8}\\.omp-part$", Path.GetFileName(far));
            Assert.Equal(far, Help.Call(e, "PartPath", new string('x', 240), new Entry { Path = "a\\b.DDS", Sha = a.Sha }));

            string dir = Help.Temp(), full = Path.Combine(dir, "f.dds");
            string[] gone = { ".omp-part", ".0123456789ABCDEF.omp-part" }, kept = { ".FEDCBA9876543210.omp-part", ".backup.omp-part", "" };
            foreach (string s in gone.Concat(kept)) File.WriteAllText(full + s, "");
            // Deletes the bare part file and the hex-hash part files beside the target, except the
            // one passed in; a part with a non-hash middle and the target itself stay.
            Engine.RemoveOtherParts(full, full + kept[0]);
            foreach (string s in gone) Assert.False(File.Exists(full + s), s);
            foreach (string s in kept) Assert.True(File.Exists(full + s), s);

            // (a trailing '\\' is trimmed too, on Windows: Linux turns it into '/')
            Assert.Equal(Engine.UninstallKey("/tmp/Game"), Engine.UninstallKey("/tmp/game"));
            Assert.NotEqual(Engine.UninstallKey("/tmp/game"), Engine.UninstallKey("/tmp/game2"));
        }

        [Fact]
        public void SummaryAndSizes()
        {
            Engine e = new Engine { Dir = Help.Temp() };
            // With no summary file the result is null; otherwise it is the text before the blank
            // line and the full-list header.
            Assert.Null(e.LastSummary());
            Help.Put(e.Dir, "OMP-Installer\\" + Engine.SummaryFile, System.Text.Encoding.UTF8.GetBytes("Installed\r\n\r\n" + Engine.FullListHeader + "\r\n  new  a.txt\r\n"));
            Assert.Equal("Installed", e.LastSummary());

            // Under one megabyte, sizes round up to whole kilobytes with a minimum of 1 KB, so
            // 1500 becomes 2 KB and 1048575 becomes 1024 KB. MB shows one decimal and GB shows
            // two.
            Assert.Equal("1 KB", Engine.SizeText(0));
            Assert.Equal("2 KB", Engine.SizeText(1500));
            Assert.Equal("1024 KB", Engine.SizeText(1048575));
            Assert.Equal("1.0 MB", Engine.SizeText(1048576));
            Assert.Equal("1.00 GB", Engine.SizeText(1073741824));
            // Gb switches to GB only at a full gigabyte, so one byte less prints as 1024.0 MB.
            Assert.Equal("1024.0 MB", Engine.Gb(1073741823));
            Assert.Equal("1.00 GB", Engine.Gb(1073741824));
            // Under 60 seconds the text is "less than a minute". Up to an hour it rounds to
            // minutes, so 3590 s gives about 60 minutes; after that it gives hours plus leftover
            // minutes, so 1:59:40 gives about 2 hours.
            Assert.Equal("less than a minute", Engine.Duration(TimeSpan.FromSeconds(59)));
            Assert.Equal("about 60 minutes", Engine.Duration(TimeSpan.FromSeconds(3590)));
            Assert.Equal("about 1 hour", Engine.Duration(TimeSpan.FromHours(1)));
            Assert.Equal("about 2 hours", Engine.Duration(new TimeSpan(1, 59, 40)));
            Assert.Equal("about 2 hours 30 minutes", Engine.Duration(new TimeSpan(2, 30, 0)));
        }
    }
}
