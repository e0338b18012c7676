using System;
using System.Collections.Generic;
using System.Globalization;

namespace OrbiterOMPInstaller
{
    // A hosted game file, described by the server's manifest.
    class Entry
    {
        public string Path, Sha, Src;
        public long Size;
        public Addon Addon;
        public bool Store;
        public bool LowRes;
    }

    class Addon
    {
        public string Id, Name;
        public bool Default;
        public string[] Dirs;
        public long Size;
        public int Count;
        public string Desc = "";
    }

    class InstallPlan
    {
        public long Total, Free;
        public double Speed, StreamSpeed;  // bytes/s
        public TimeSpan Estimate;
        public List<KeyValuePair<string, long>> Items = new List<KeyValuePair<string, long>>();
        public string Drive = "";
    }

    class CfgPatch
    {
        public string AddonId, Path, Key, Value;
        public Addon Addon;
    }

    class BaseFile
    {
        public string AddonId;
        public string Store;
        public string Dest;    // destination relative path
        public Addon Addon;
        public Entry StoreEntry;
        public Entry Hi;
    }

    class Manifest
    {
        public string Version = "", Created = "", InstallerHash = "", InstallerVersion = "";
        public List<Entry> Files = new List<Entry>();
        public List<Addon> Addons = new List<Addon>();
        public List<CfgPatch> Patches = new List<CfgPatch>();
        public List<BaseFile> Bases = new List<BaseFile>();
        /// <summary>
        /// Keyed on Dest without regard to case, as Windows treats paths.
        /// </summary>
        public Dictionary<string, BaseFile> BaseByDest = new Dictionary<string, BaseFile>(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> Keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// NotesSince reads index 0 as version and index 1 as type, so each array needs at least
        /// two items.
        /// </summary>
        public List<string[]> News = new List<string[]>(); // version,type,body

        public Addon FindAddon(string id)
        {
            // First match wins; null when no add-on has the id.
            foreach (var a in Addons) if (string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase)) return a;
            return null;
        }

        // Release notes newer than from, up to the current version.
        public List<string[]> NotesSince(string from)
        {
            var r = new List<string[]>();
            // A missing starting version yields no notes rather than the whole history.
            if (string.IsNullOrEmpty(from)) return r;
            // Ordinal comparison orders ids character by character; the range excludes from and
            // includes the current Version.
            foreach (var n in News) if (n[1] == "note" && string.CompareOrdinal(n[0], from) > 0 && string.CompareOrdinal(n[0], Version) <= 0) r.Add(n);
            return r;
        }

        public static string VersionDate(string v)
        {
            // Version ids end in <yyyyMMdd-HHmm>; surface the date, not the raw string.
            DateTime d;
            int dash = v.LastIndexOf('-');
            // dash >= 8 keeps the start index at 0 or more, so an id that is only the stamp counts too;
            // the eight characters before the last dash plus everything after must match exactly,
            // so trailing text fails.
            if (dash >= 8 && DateTime.TryParseExact(v.Substring(dash - 8), "yyyyMMdd-HHmm",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                return d.ToString("d MMM yyyy, HH:mm", CultureInfo.InvariantCulture);
            // Ids not ending in that pattern are shown unchanged.
            return v;
        }
    }
}
