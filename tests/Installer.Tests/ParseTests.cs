/*
 * Tests of Engine.Parse on text lists built in code and of Engine.PatchCfg on byte strings. F
 * builds one file row, "file", a 64-character hash, the size and the path, separated by tabs, and
 * List puts the format header first. The tests check which lines are rejected, which are skipped
 * and what each field becomes.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using OrbiterOMPInstaller;
using Xunit;

namespace Installer.Tests
{
    // Engine.Parse reads the file list behind the signature check; PatchCfg writes the add-on settings.
    public class ParseTests
    {
        static string F(string path, long size = 10, char hash = 'a') { return "file\t" + new string(hash, 64) + "\t" + size + "\t" + path; }

        static Manifest List(params string[] rows) { return Help.Parse("OMP-MANIFEST 1\n" + string.Join("\n", rows) + "\n"); }

        /// <summary>
        /// Returns the message of the IOException, so the tests can check which line it names.
        /// </summary>
        static string Rejects(params string[] rows) { return Assert.Throws<IOException>(() => List(rows)).Message; }

        [Fact]
        public void ParseRejectsBadListsAndSkipsOtherBadLines()
        {
            Assert.Contains("Unknown file list format", Assert.Throws<IOException>(() => Help.Parse("OMP-MANIFEST 2\n" + F("a"))).Message);
            Assert.Contains("line 3", Rejects(F("a"), "file\t" + new string('a', 64) + "\tten\tb"));
            Assert.Contains("line 4", Rejects("version\tv", F("Dir\\a.txt"), F("dir\\A.TXT")));
            // A list with a version line and no files.
            Assert.Contains("empty", Rejects("version\tv"));
            // A leading BOM and CRLF endings are accepted, and the bad addon, keep, cfg, base and
            // unknown lines are skipped rather than rejected.
            Manifest m = Help.Parse("\uFEFFOMP-MANIFEST 1\r\nversion\tv1\r\ninstaller\t" + new string('c', 64) + "\r\ninstaller-version\t 1.2 \r\n" +
                "addon\tbad id!\t1\tA\\\tName\r\nkeep\t..\\x\r\ncfg\tx\r\nbase\tx\r\nunknown\tline\r\n" + F("a") + "\r\n");
            Assert.Equal("v1", m.Version);
            // The hash is stored in upper case, and the version below without its surrounding
            // spaces.
            Assert.Equal(new string('C', 64), m.InstallerHash);
            Assert.Equal("1.2", m.InstallerVersion);
            Assert.Single(m.Files);
            Assert.Empty(m.Addons);
            Assert.Empty(m.Keep);
            Assert.Empty(m.Patches);
            Assert.Empty(m.Bases);
        }

        [Fact]
        public void ParseGivesFilesToAddonsAndKeepsOnlySoundBaseLines()
        {
            Manifest m = List("addon\tA\t1\tX\\\tFirst", "addon\tb\t0\tX\\Y\\\tSecond", "addon\tc\t0\tZ\\\tEmpty", "addon\td\t0\tNoSlash\tBad folder",
                "addon\th\t0\tH\\\tHigh", "addon\ts\t0\tS\\\tStore",
                "base\th\tS\\low\tOther\\hi", "base\ts\tS\\low\tS\\x", "base\th\tS\\low\tH\\hi", "base\th\tS\\low\tH\\hi2",
                F("X\\Y\\f"), F("S\\low", 1, 'b'), F("H\\hi", 2, 'c'));
            Addon a = m.FindAddon("a");
            // Only a and h remain, and the id "A" comes back as "a"; the file under X\Y\ is
            // counted to a, and b is not among the add-ons.
            Assert.Equal(new[] { "a", "h" }, m.Addons.Select(x => x.Id));
            Assert.Same(a, m.Files[0].Addon);
            Assert.Equal(1, a.Count);
            Assert.True(a.Default);
            // the store's add-on holds only stored copies: not offered, its file is a base file
            Entry low = m.Files[1];
            Assert.True(low.Store);
            Assert.Null(low.Addon);
            // only the line whose destination lies in its add-on and whose store is another add-on's stays
            BaseFile bf = Assert.Single(m.Bases);
            Assert.Equal("H\\hi", bf.Dest);
            Assert.Same(low, bf.StoreEntry);
            Assert.Same(m.Files[2], bf.Hi);
            // The lookup by destination ignores case.
            Assert.Same(bf, m.BaseByDest["h\\HI"]);
        }

        [Fact]
        public void ParseKeepsOnlyValidCfgPatchesAndNews()
        {
            // Next to the kept row on a.cfg, each cfg row differs in one point: a file over 1 MiB,
            // another folder, a .txt file, a key starting with a digit, a value with ';', or an
            // unknown add-on.
            var rows = new List<string> { "addon\th\t0\tH\\\tHigh", F("H\\f"), F("Config\\a.cfg"), F("Config\\big.cfg", 1048577), F("Other\\c.cfg"), F("Config\\b.txt"),
                "cfg\th\tConfig\\a.cfg\tKey_1\t 5 ", "cfg\th\tConfig\\big.cfg\tKey\t1", "cfg\th\tOther\\c.cfg\tKey\t1", "cfg\th\tConfig\\b.txt\tKey\t1",
                "cfg\th\tConfig\\a.cfg\t1Key\t1", "cfg\th\tConfig\\a.cfg\tKey\t1;x", "cfg\tnone\tConfig\\a.cfg\tKey\t1",
                "news\tv1\tchange\t" + new string('x', 500), "news\tv1\tother\tbody", "news\t" + new string('v', 41) + "\tnote\tbody", "news\tv1\tnote\t " };
            for (int i = 0; i < 501; i++) rows.Add("news\tv2\tnote\tn" + i);
            Manifest m = List(rows.ToArray());
            CfgPatch p = Assert.Single(m.Patches);
            Assert.Equal("5", p.Value);
            Assert.Same(m.FindAddon("h"), p.Addon);
            // v1 change is kept, v1 other, the 41-character version and the blank body are not,
            // and 499 of the 501 v2 notes follow, 1 + 499 = 500. The 500-character body is cut to
            // 400, and the last kept note is n498.
            Assert.Equal(500, m.News.Count);
            Assert.Equal(400, m.News[0][2].Length);
            Assert.Equal("n498", m.News[499][2]);
        }

        static string Patch(string original, params CfgPatch[] ps)
        {
            // Code page 28591 maps each byte to one character and back, so the comparison is byte
            // for byte.
            byte[] bytes = Encoding.GetEncoding(28591).GetBytes(original);
            return Encoding.GetEncoding(28591).GetString((byte[])Help.Call(typeof(Engine), "PatchCfg", bytes, ps.ToList()));
        }

        [Fact]
        public void PatchCfgReplacesTheFirstKeyAndKeepsEveryOtherByte()
        {
            Addon a = new Addon { Name = "Add-on" };
            string got = Patch("; head\r\nfoo = 1\r\n;Key = 9\r\nKeyX = 2\n  key= 3\r\nKEY =4\r\n\u00e9\u00ff caf\u00e9",
                new CfgPatch { Key = "Key", Value = "5", Addon = a }, new CfgPatch { Key = "Missing", Value = "7", Addon = a });
            // The first uncommented line whose key is Key in any case, "  key= 3", is replaced;
            // the later KEY line is commented out. ";Key = 9" and KeyX stay, LF becomes CRLF, and
            // Missing is appended at the end.
            Assert.Equal("; head\r\nfoo = 1\r\n;Key = 9\r\nKeyX = 2\r\nKey = 5   ; set by the installer: Add-on\r\n;KEY =4\r\n\u00e9\u00ff caf\u00e9\r\n" +
                "Missing = 7   ; set by the installer: Add-on\r\n", got);
            // With no patches, only the line endings change: LF becomes CRLF.
            Assert.Equal("a\r\nb\r\n", Patch("a\r\nb\n"));
        }
    }
}
