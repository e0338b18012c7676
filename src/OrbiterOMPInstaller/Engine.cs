/*
 * Installs and updates an Orbiter OMP folder from a download server. Run first fetches a signed
 * file list and checks its signature (FetchManifest, Verify). It then parses the list into files,
 * add-ons, low-resolution copies and settings patches (Parse), and compares each wanted file with
 * the disk, reusing hashes cached in state.txt when size and write time still match. Files still
 * needed are downloaded by four worker threads with resume, retries, pause and a shared speed
 * limit (DownloadOne, Throttle); cfg patches, metadata, shortcuts, the uninstall entry and a
 * summary follow. Server and Dir must be set before Run, and the UI reads progress from BytesDone,
 * FilesDone and Phase while setting Cancel and Paused.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Drawing;

namespace OrbiterOMPInstaller
{
    /// <summary>
    /// All the work of the installer/updater. Talks HTTP/1.1 with the download server
    /// (4 parallel downloads, resume after interruption).
    /// </summary>
    class Engine
    {
        public const string DefaultServer = "http://install-server.example";
        /// <summary>
        /// Port that NormalizeServer adds when the address gives none; Display leaves it out again,
        /// so users never see it.
        /// </summary>
        public const int DefaultPort = 1517;
        /// <summary>
        /// Base64 modulus and exponent of the RSA public key that Verify imports; any change here
        /// makes every manifest signature from the server fail the check.
        /// </summary>
        const string PubModulus = "2p573naLlK2s0Dey6VEYR+Lg25j8Q+dZaxRu9Hem5c5VhRlacYkEFxlOP23J5j6w6raaJBkRSs8FTyIm+Dh3ccq2NO3xL5KzI8/YPKgs4uee9z14Q6rUiVPEUzekTHJsRLt9m+MVfrD1P+ST5nIjUpHQq/UDju1cnLLxc5pMSJg5cueL6XXht9pQN3qS4FSvjmv1EcxiQpff17QiQQt+2rWGsVY+7DbXYlyCiAk4rQY8juHVPHIB6zTEG6yKTWf97MJ6vp8D16CwpNxdIVIJ2Vf31P/zrN61H02WrJT5vrmfJN+XWSaVj/8voKIR+3nFunr++Aw2oThLvc3NmoJKRV8eSI0bkXYK2KlMaAps+jotWD88AvU4midirdZTnCvdmZkQR7kISwBrgliWl5Y/SCofQHumU7VSPZHRX1OkeVobyxYsdEofYNmC+uA23q5ZUmkYEmgYoZgWstZlCRpDQxHC+Tf92QTubXc2VCYOh5k+1fUZDnpP5+BwNhdHvY0R";
        const string PubExponent = "AQAB";
        /// <summary>
        /// Number of download worker threads Run starts, and the number of files EstimateTime lets
        /// run at once; MeasureSpeed uses its own literal 4.
        /// </summary>
        const int Threads = 4;
        /// <summary>
        /// Attempts per file in Run's worker loop; after each failed attempt, the last one
        /// included, the thread sleeps attempt × 2 s (2, 4, 6, 8, 10 s), and a pause does not use
        /// up an attempt.
        /// </summary>
        const int Tries = 5;
        public const string SummaryFile = "last_update.txt";
        public const string HistoryFile = "update_history.txt";
        public const string FullListHeader = "Full list of changed files:";
        /// <summary>
        /// 500 MiB (500 × 1048576): Run shows the confirmation and measures speed only when one
        /// add-on, or the low-resolution set, still needs at least this many bytes.
        /// </summary>
        public const long LargeAddon = 524288000L;
        public const string InstallerVersion = "1.18";
        public const string InstallerFile = "Orbiter-SFS-OMP-Client Installer.exe";
        /// <summary>
        /// Returned by DownloadOne instead of an error text; the leading control character keeps it
        /// distinct from any message built from real errors.
        /// </summary>
        public const string PausedMark = "\u0001paused";
        /// <summary>
        /// PathFits and PartPath accept a full path of at most 259 characters whose folder part is
        /// at most 247 characters.
        /// </summary>
        public const int MaxFullPath = 259;
        public const int MaxDirPath = 247;
        public const string StartMenuFolder = "Orbiter OMP";

        /// <summary>
        /// Normalized once here, so every URL built by appending a file name to Server starts from
        /// a string ending in a slash.
        /// </summary>
        public string Server = NormalizeServer(DefaultServer);
        public string Dir = "";
        /// <summary>
        /// The default does nothing, so callers never test for null; Log is called from the main
        /// thread and, for one message, from download threads under lock(this).
        /// </summary>
        public Action<string> Log = delegate (string s) { };
        public List<string> RemoveIds = new List<string>();   // optional add-ons to uninstall first

        // add-on choice for this run: id -> install it? (null = use saved / defaults)
        public Dictionary<string, bool> Choice;
        // command-line add-on choice: all | none | default | saved | id,id,...
        public string AddonSpec;
        // called before downloading with the plan (sizes); return false to stop without downloading
        public Func<InstallPlan, bool> Confirm;
        /// <summary>
        /// Set only when Confirm returns false; Run does not reset it at the start.
        /// </summary>
        public bool Declined;     // user said no at the confirmation
        // repair mode: every file is checked against the signed list, even ones that look unchanged
        public bool Repair;
        // report of the work just done (null when Cancel'ed)
        public string SummaryText;
        /// <summary>
        /// Collects finished files for BuildSummary; download threads add to it under the sync
        /// lock, ApplyPatches adds settings files, and Run clears it first.
        /// </summary>
        private List<Change> changes = new List<Change>();
        /// <summary>
        /// Text lines for each add-on RemoveAddon actually deleted files from, shown in the summary
        /// and full list.
        /// </summary>
        private List<string> removedAddons = new List<string>();

        public string LastSummaryFile { get { return Path.Combine(MetaDir, SummaryFile); } }

        /// <summary>
        /// Polled by the check loop, by every download thread between reads, and by MeasureSpeed; a
        /// set flag ends Run with OperationCanceledException.
        /// </summary>
        public volatile bool Cancel;
        public volatile string Phase = "";
        // pause: downloads stop between chunks and wait here until Paused is false again
        public static volatile bool Paused;
        // maximum download speed in bytes/second, shared by all download threads together (0 = no limit)
        public static long LimitBps;
        static readonly object throttleGate = new object();
        static readonly Stopwatch throttleClock = Stopwatch.StartNew();
        /// <summary>
        /// Guarded by throttleGate; every chunk moves it forward by its byte count divided by the
        /// limit, across all threads.
        /// </summary>
        static double throttleNext;     // the time (seconds) the last download chunk is allowed to arrive
        /// <summary>
        /// Updated with Interlocked from several threads; DownloadOne adds resumed and received
        /// bytes and subtracts them again when an attempt fails, so a retry does not count them
        /// twice.
        /// </summary>
        public long BytesDone, BytesTotal;
        public int FilesDone, FilesTotal;
        /// <summary>
        /// Filled by Run's check passes and cleared at its start; ReportTooLong and BuildSummary
        /// list its contents.
        /// </summary>
        public readonly List<string> TooLong = new List<string>();    // files whose path is too long at this folder depth
        // set after a successful install when the server has an installer newer than the running one
        public string NewerInstallerUrl;

        /// <summary>True when the server's manifest names an installer (signed) that is not the one running.</summary>
        public static bool InstallerOutdated(Manifest m)
        {
            // A hash of 64 characters is a SHA-256 in hex; Parse upper-cases it and Hex produces
            // upper case, so plain inequality works, and any failure to read the running file
            // counts as not outdated.
            try
            {
                return m.InstallerHash.Length == 64 && HashFile(System.Reflection.Assembly.GetExecutingAssembly().Location) != m.InstallerHash;
            }
            catch { return false; }
        }

        /// <summary>Download the newest installer from the server and check its SHA-256 against the signed list.</summary>
        public byte[] DownloadInstaller(Manifest m)
        {
            // Without a listed hash there is nothing to verify the download against, so nothing is
            // fetched.
            if (m.InstallerHash.Length != 64) throw new IOException("The server does not list an installer.");
            Phase = "Downloading the newest installer...";
            // The response is cut off at 33554432 bytes (32 MiB); GetBytes throws once the data
            // grows past that.
            byte[] data = GetBytes(Server + Uri.EscapeDataString(InstallerFile), 33554432);
            string got;
            // The whole file is in memory, so it is hashed in one call; the caller gets the bytes
            // only after they match the signed hash.
            using (SHA256 sha = SHA256.Create()) got = Hex(sha.ComputeHash(data));
            if (got != m.InstallerHash)
                throw new IOException("The downloaded installer failed the security check (SHA-256). Nothing was changed; please try again.");
            return data;
        }

        // Shared speed limit: every download thread waits after each received chunk so that,
        // over time, all threads together stay under LimitBps bytes per second.
        static void Throttle(int n)
        {
            // A limit of zero or below turns throttling off without touching the shared clock.
            long lim = Interlocked.Read(ref LimitBps);
            if (lim <= 0) return;
            double wait;
            lock (throttleGate)
            {
                double now = throttleClock.Elapsed.TotalSeconds;
                // bytes a thread is credited for become available up to one second earlier;
                // after an idle second (e.g. a pause) the bucket is full again, so that
                // raising the limit after a low one does not throttle until the old debt is repaid
                if (throttleNext < now - 1.0) throttleNext = now - 1.0;
                // Example: a limit of 65536 B/s and 65536-byte chunks moves throttleNext by 1.0 s
                // per chunk, so a second chunk arriving right after the first waits about one
                // second.
                throttleNext += n / (double)lim;              // the moment this chunk has "paid" for itself
                wait = throttleNext - now;
            }
            // A single sleep lasts at most 5 s; any larger debt stays in throttleNext and is slept
            // off by later chunks.
            if (wait > 0) Thread.Sleep((int)Math.Min(5000, wait * 1000));
        }

        public static string NormalizeServer(string s)
        {
            // Null or blank input falls back to the default server.
            s = (s ?? "").Trim();
            if (s.Length == 0) s = DefaultServer;
            bool hasPort = false;
            if (!s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !s.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) s = "http://" + s;
            Uri u = new Uri(s);
            // hasPort check on the raw string (Uri cannot tell if default port was given)
            string hostPart = s.Substring(s.IndexOf("//", StringComparison.Ordinal) + 2).Split('/')[0];
            hasPort = hostPart.Contains(":");
            UriBuilder b = new UriBuilder(u);
            if (!hasPort) b.Port = DefaultPort;
            // GetLeftPart with UriPartial.Path drops any query or fragment, and the added slash
            // lets callers append "manifest.txt" or "files/..." directly.
            string path = b.Uri.GetLeftPart(UriPartial.Path);
            if (!path.EndsWith("/")) path += "/";
            return path;
        }

        public static string Display(string server)
        {
            try
            {
                Uri u = new Uri(NormalizeServer(server));
                // The port is shown only when it is neither DefaultPort nor the scheme's own
                // default; if parsing fails the input is returned unchanged, so this never throws.
                return u.Scheme + "://" + u.Host + ((u.Port == DefaultPort || u.IsDefaultPort) ? "" : ":" + u.Port) +
                       u.AbsolutePath.TrimEnd('/');
            }
            catch { return server; }
        }

        // ----------------------------------------------------------------
        //  Networking: plain HTTP/1.1 (keep-alive helps the 4 parallel connections)
        // ----------------------------------------------------------------
        HttpWebRequest Request(string url)
        {
            // All server traffic goes through this one request setup: 30 s to get a response, 60 s
            // per read or write, keep-alive so the parallel connections can be reused, and no
            // following of redirects.
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            r.UserAgent = "Orbiter-SFS-OMP-Client-Installer/1.0";
            r.Timeout = 30000;
            r.ReadWriteTimeout = 60000;
            r.KeepAlive = true;
            r.AllowAutoRedirect = false;
            return r;
        }

        static string ErrorText(WebException ex)
        {
            // Without an HTTP response (timeouts, DNS errors) only the exception text is
            // available.
            HttpWebResponse resp = ex.Response as HttpWebResponse;
            if (resp == null) return ex.Message;
            try
            {
                using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
                {
                    string body = sr.ReadToEnd().Trim();
                    // The status code is always shown; the reply body is added only when it is
                    // between 1 and 299 characters, so a long error page never floods the log.
                    return "server says " + (int)resp.StatusCode + (body.Length > 0 && body.Length < 300 ? ": " + body : "");
                }
            }
            catch { return "server says " + (int)resp.StatusCode; }
        }

        byte[] GetBytes(string url, int max)
        {
            try
            {
                using (HttpWebResponse resp = (HttpWebResponse)Request(url).GetResponse())
                using (Stream s = resp.GetResponseStream())
                using (MemoryStream ms = new MemoryStream())
                {
                    // Reads in 64 KiB blocks and checks the size after each one, so no more than
                    // one block beyond max is ever buffered.
                    byte[] buf = new byte[65536];
                    int n;
                    while ((n = s.Read(buf, 0, buf.Length)) > 0)
                    {
                        ms.Write(buf, 0, n);
                        if (ms.Length > max) throw new IOException("answer from the server is too large");
                    }
                    return ms.ToArray();
                }
            }
            catch (WebException ex)
            {
                // Only WebException is turned into a message that names the server; the size
                // limit's IOException passes through unchanged.
                throw new IOException("Cannot reach the Orbiter OMP server at " + Server + " (" + ErrorText(ex) + ").");
            }
        }

        // ----------------------------------------------------------------
        //  Signature verification against the built-in public key
        // ----------------------------------------------------------------
        static bool Verify(byte[] data, byte[] sig)
        {
            // The key is rebuilt from the constants on each call; the signature must be RSA PKCS#1
            // v1.5 over the SHA-256 of exactly the bytes downloaded.
            using (RSACng rsa = new RSACng())
            {
                RSAParameters p = new RSAParameters();
                p.Modulus = Convert.FromBase64String(PubModulus);
                p.Exponent = Convert.FromBase64String(PubExponent);
                rsa.ImportParameters(p);
                return rsa.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }

        // ----------------------------------------------------------------
        //  Manifest parsing and safety checks
        // ----------------------------------------------------------------
        // relative path from the server: no absolute paths, no .. parts, Windows-safe characters only
        internal static bool SafeRel(string p)
        {
            // Every path from the manifest passes here before it is joined to Dir; examples:
            // "Config\\Earth.cfg" passes, while "\\x" (empty first part), "a\\..\\b", "C:x" and
            // "a/b" fail.
            if (string.IsNullOrEmpty(p) || p.Length > 200) return false;
            if (p.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || p.IndexOf(':') >= 0 || p.IndexOf('/') >= 0) return false;
            // Each part between backslashes must be non-empty, not "." or "..", and not only
            // spaces, so a path cannot climb out of the installation folder.
            foreach (string part in p.Split('\\'))
                if (part.Length == 0 || part == "." || part == ".." || part.Trim().Length == 0) return false;
            return true;
        }

        public Manifest FetchManifest()
        {
            // At most two rounds: a bad signature the first time waits 3 s and downloads both
            // files again, since the server may be replacing them; the second failure throws.
            for (int attempt = 0; ; attempt++)
            {
                Phase = "Contacting the server...";
                // The list may be up to 16 MiB and the signature up to 64 KiB; both come from the
                // same server root.
                byte[] mb = GetBytes(Server + "manifest.txt", 16 * 1024 * 1024);
                byte[] sigData = GetBytes(Server + "manifest.sig", 64 * 1024);
                string sigB64 = Encoding.ASCII.GetString(sigData).Trim();
                bool ok = false;
                // A signature that is not valid Base64 is handled like a wrong signature, not as a
                // crash.
                try { ok = Verify(mb, Convert.FromBase64String(sigB64)); } catch { ok = false; }
                if (ok) return Parse(mb);
                // the two files may be being replaced; wait briefly and look once more
                if (attempt >= 1) throw new IOException("The file list from the server failed the security check (signature). Nothing was installed. If this keeps happening, tell the server admin.");
                Thread.Sleep(3000);
            }
        }

        static Manifest Parse(byte[] mb)
        {
            string text = Encoding.UTF8.GetString(mb);
            // A UTF-8 byte order mark would otherwise make the header comparison fail.
            if (text.Length > 0 && text[0] == '\uFEFF') text = text.Substring(1);
            string[] rows = text.Replace("\r", "").Split('\n');
            // The first row must be exactly the format header; any other text means the rest
            // cannot be trusted to mean the same thing.
            if (rows.Length == 0 || rows[0].Trim() != "OMP-MANIFEST 1")
                throw new IOException("Unknown file list format; a newer installer is probably needed.");
            Manifest m = new Manifest();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < rows.Length; i++)
            {
                // Split into at most four fields so the last one (a file path or news text) keeps
                // any further tabs; unknown row types fall through the switch and are ignored.
                string[] f = rows[i].Split(new char[] { '\t' }, 4);
                switch (f[0])
                {
                    case "version": if (f.Length > 1) m.Version = f[1]; break;
                    case "created": if (f.Length > 1) m.Created = f[1]; break;
                    case "installer": if (f.Length > 1) m.InstallerHash = f[1].ToUpperInvariant(); break;
                    case "installer-version": if (f.Length > 1 && f[1].Length <= 16) m.InstallerVersion = f[1].Trim(); break;
                    case "keep": if (f.Length > 1 && SafeRel(f[1])) m.Keep.Add(f[1]); break;
                    case "news":
                        // News rows need a version of 1 to 40 characters, a kind of "note" or
                        // "change" and non-blank text; at most 500 are kept and each text is cut
                        // to 400 characters.
                        if (f.Length != 4 || f[1].Length <= 0 || f[1].Length > 40) break;
                        if (f[2] != "note" && f[2] != "change") break;
                        if (f[3].Trim().Length <= 0 || m.News.Count >= 500) break;
                        m.News.Add(new string[] { f[1], f[2], f[3].Length > 400 ? f[3].Substring(0, 400) : f[3] });
                        break;
                    case "addon":
                    {
                        // Fields: id, default flag ("1" means on), folders joined by "|", display
                        // name, optional description; a second row with a known id is skipped.
                        string[] a = rows[i].Split('\t');     // name and description keep their spaces
                        if (a.Length < 5 || !IdOk(a[1]) || m.FindAddon(a[1]) != null) break;
                        List<string> dl = new List<string>();
                        foreach (string d in a[3].Split('|'))
                            if (d.EndsWith("\\") && SafeRel(d.TrimEnd('\\'))) dl.Add(d);
                        // An add-on with no usable folder could never own a file, so it is dropped
                        // here.
                        if (dl.Count == 0) break;
                        Addon g = new Addon();
                        g.Id = a[1].ToLowerInvariant();
                        g.Default = a[2] == "1";
                        g.Dirs = dl.ToArray();
                        g.Name = a[4].Trim().Length > 0 ? a[4].Trim() : g.Id;
                        g.Desc = a.Length > 5 ? a[5].Trim() : "";
                        m.Addons.Add(g);
                        break;
                    }
                    case "cfg":
                    {
                        string[] c = rows[i].Split('\t');
                        // Fields: add-on id, cfg path, key, value; only files under Config\ ending
                        // in .cfg may be patched, and key and value must pass KeyOk and ValueOk.
                        if (c.Length != 5 || !IdOk(c[1]) || !SafeRel(c[2])) break;
                        if (!c[2].StartsWith("Config\\", StringComparison.OrdinalIgnoreCase) || !c[2].EndsWith(".cfg", StringComparison.OrdinalIgnoreCase)) break;
                        if (!KeyOk(c[3]) || !ValueOk(c[4])) break;
                        CfgPatch p = new CfgPatch();
                        p.AddonId = c[1].ToLowerInvariant();
                        p.Path = c[2];
                        p.Key = c[3];
                        p.Value = c[4].Trim();
                        m.Patches.Add(p);
                        break;
                    }
                    case "base":
                    {
                        string[] c = rows[i].Split('\t');
                        // Fields: add-on id, stored source path on the server, destination path
                        // inside the add-on's folders.
                        if (c.Length != 4 || !IdOk(c[1]) || !SafeRel(c[2]) || !SafeRel(c[3])) break;
                        BaseFile bf = new BaseFile();
                        bf.AddonId = c[1].ToLowerInvariant();
                        bf.Store = c[2];
                        bf.Dest = c[3];
                        m.Bases.Add(bf);
                        break;
                    }
                    case "file":
                        long sz;
                        // Unlike other rows, a bad file row stops the whole parse: wrong field
                        // count, unsafe path, a hash that is not 64 characters, a negative or
                        // unreadable size, or a path already seen, compared case-insensitively.
                        if (f.Length != 4 || !SafeRel(f[3]) || f[1].Length != 64 || !long.TryParse(f[2], out sz) || sz < 0 || !seen.Add(f[3]))
                            throw new IOException("Bad entry in the file list (line " + (i + 1) + ").");
                        Entry e = new Entry();
                        e.Sha = f[1].ToUpperInvariant();
                        e.Size = sz;
                        e.Path = f[3];
                        m.Files.Add(e);
                        break;
                }
            }
            // At least one file must be listed; an empty list would otherwise let Run finish with
            // nothing to do.
            if (m.Files.Count == 0) throw new IOException("The file list from the server is empty.");
            // group files by add-on (the first add-on with a matching folder wins)
            foreach (Entry e in m.Files)
            {
                foreach (Addon a in m.Addons)
                {
                    bool match = false;
                    foreach (string d in a.Dirs)
                        if (e.Path.StartsWith(d, StringComparison.OrdinalIgnoreCase)) { match = true; break; }
                    if (match) { e.Addon = a; a.Size += e.Size; a.Count++; break; }
                }
            }
            // Add-ons that own no file are dropped before the low-resolution links are made.
            m.Addons.RemoveAll(delegate (Addon a) { return a.Count == 0; });
            // link each low-resolution destination to the stored file it is copied from
            Dictionary<string, Entry> bySrc = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
            foreach (Entry e in m.Files) bySrc[e.Path] = e;
            foreach (BaseFile bf in m.Bases)
            {
                Entry store;
                // Skipped when the source is not listed, is already the source of another link, or
                // the destination is already linked; a later row for the same destination never
                // replaces the first.
                if (!bySrc.TryGetValue(bf.Store, out store) || store.Store || m.BaseByDest.ContainsKey(bf.Dest)) continue;
                if (bySrc.ContainsKey(bf.Dest) && bySrc[bf.Dest].Store) continue;        // dest is itself a stored file
                bf.Addon = m.FindAddon(bf.AddonId);
                // The add-on must exist and the source must not itself belong to that add-on, or
                // unticking the add-on would also hide its own low-resolution source.
                if (bf.Addon == null || store.Addon == bf.Addon) continue;
                bool inOpt = false;
                foreach (string d in bf.Addon.Dirs)
                    if (bf.Dest.StartsWith(d, StringComparison.OrdinalIgnoreCase)) { inOpt = true; break; }
                if (!inOpt) continue;                                                    // dest must lie in one of the add-on's folders
                // Marked so Run's main pass skips it: a stored file is never installed at its own
                // path, only copied to destinations.
                store.Store = true;                                                      // only installed as a low-resolution copy
                bf.StoreEntry = store;
                // Hi is the high-resolution entry listed at the destination, or null when none is
                // listed.
                bySrc.TryGetValue(bf.Dest, out bf.Hi);
                m.BaseByDest[bf.Dest] = bf;
            }
            // Rows that failed a condition above keep StoreEntry null and are discarded here.
            m.Bases.RemoveAll(delegate (BaseFile b) { return b.StoreEntry == null; });
            foreach (Addon a in m.Addons)
            {
                bool onlyBase = true;
                // An add-on whose files are all stored sources has nothing of its own to install,
                // so its files are moved back to the base game.
                foreach (Entry e in m.Files) if (e.Addon == a && !e.Store) { onlyBase = false; break; }
                if (onlyBase) foreach (Entry e in m.Files) if (e.Addon == a) e.Addon = null;   // kept as one of the base files
            }
            // Add-ons left without any file after that move are removed, so every remaining add-on
            // owns at least one file.
            m.Addons.RemoveAll(delegate (Addon a) { foreach (Entry e in m.Files) if (e.Addon == a) return false; return true; });
            // settings changes only apply to small base files (not in an add-on, not stored copies)
            HashSet<string> baseFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Patches may target only base files of at most 1 MiB; ApplyPatches downloads the
            // original with the same 1 MiB cap.
            foreach (Entry e in m.Files) if (e.Addon == null && !e.Store && e.Size <= 1024 * 1024) baseFiles.Add(e.Path);
            // Sets each patch's Addon as a side effect; a patch whose add-on is gone or whose file
            // is not in baseFiles is removed.
            m.Patches.RemoveAll(delegate (CfgPatch c) { c.Addon = m.FindAddon(c.AddonId); return c.Addon == null || !baseFiles.Contains(c.Path); });
            return m;
        }

        static bool KeyOk(string k)
        {
            // Keys start with a letter and use only ASCII letters, digits and underscore, at most
            // 40 characters, so a key cannot carry "=" or ";" into the cfg file.
            if (string.IsNullOrEmpty(k) || k.Length > 40 || !char.IsLetter(k[0])) return false;
            foreach (char c in k) if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_')) return false;
            return true;
        }
        static bool ValueOk(string v)
        {
            // Values must be non-blank, at most 64 characters, and use only ASCII letters, digits,
            // space and ". + - _".
            if (v == null || v.Trim().Length == 0 || v.Length > 64) return false;
            foreach (char c in v) if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || " .+-_".IndexOf(c) >= 0)) return false;
            return true;
        }

        // the first line with the key is replaced, later ones are commented out; a missing key is appended
        static byte[] PatchCfg(byte[] original, List<CfgPatch> ps)
        {
            // Code page 28591 (ISO-8859-1) maps each byte to one character and back, so bytes
            // outside ASCII survive the round trip unchanged.
            Encoding en = Encoding.GetEncoding(28591);   // keep every byte exactly as it was
            string text = en.GetString(original);
            List<string> lines = new List<string>(text.Replace("\r\n", "\n").Split('\n'));
            // Splitting text that ends with a newline leaves an empty last element; removing it
            // keeps the output from gaining a blank line each time.
            if (lines.Count > 0 && lines[lines.Count - 1].Length == 0) lines.RemoveAt(lines.Count - 1);
            foreach (CfgPatch p in ps)
            {
                string nl = p.Key + " = " + p.Value + "   ; set by the installer: " + p.Addon.Name;
                bool done = false;
                for (int r = 0; r < lines.Count; r++)
                {
                    string t = lines[r].TrimStart();
                    // A line matches when, after leading spaces, it starts with the key
                    // (case-insensitive) and the next non-space character is "="; so "FooBar = 1"
                    // does not match key "Foo", and a line already starting with ";" never does.
                    if (t.StartsWith(p.Key, StringComparison.OrdinalIgnoreCase) &&
                        t.Substring(p.Key.Length).TrimStart().StartsWith("="))
                    {
                        // Example: lines "Foo = 1" and "  foo=2" with patch Foo=3 become "Foo = 3
                        // ; set by the installer: <add-on name>" and ";  foo=2"; with no match the
                        // new line is appended.
                        lines[r] = done ? ";" + lines[r] : nl;
                        done = true;
                    }
                }
                if (!done) lines.Add(nl);
            }
            // Lines are joined with CRLF and end with one, whatever line endings the original
            // used.
            return en.GetBytes(string.Join("\r\n", lines.ToArray()) + "\r\n");
        }

        void ApplyPatches(Entry e, List<CfgPatch> ps, Dictionary<string, Known> st)
        {
            string full = Path.Combine(Dir, e.Path);
            // The untouched original is fetched from the server on every run, so patches always
            // start from the signed content, not from a file the player may have edited.
            byte[] original = GetBytes(FileUrl(e), 1048576);
            byte[] newData;
            string sha;
            using (SHA256 sh = SHA256.Create())
            {
                // The original must match the signed hash before it is changed; the patched result
                // has no signed hash of its own.
                if (Hex(sh.ComputeHash(original)) != e.Sha)
                    throw new IOException(e.Path + ": the original file from the server failed the SHA-256 check.");
                newData = PatchCfg(original, ps);
            }
            using (SHA256 sh = SHA256.Create()) sha = Hex(sh.ComputeHash(newData));
            FileInfo fi = new FileInfo(full);
            // The file is rewritten only when missing or different in length or hash, so an
            // already patched file keeps its write time.
            if (!fi.Exists || fi.Length != newData.Length || !HashFile(full).Equals(sha, StringComparison.OrdinalIgnoreCase))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(full));
                bool existed = fi.Exists;
                // Clearing attributes first lets a read-only file be overwritten.
                if (fi.Exists) File.SetAttributes(full, FileAttributes.Normal);
                File.WriteAllBytes(full, newData);
                changes.Add(new Change { Path = e.Path, Size = newData.Length, Existed = existed, Settings = true });
                List<string> names = new List<string>();
                foreach (CfgPatch p in ps) names.Add(p.Key + " = " + p.Value);
                Log(e.Path + ": add-on settings applied (" + string.Join(", ", names.ToArray()) + ").");
            }
            // Refresh picks up the new length and write time; the state records the patched hash,
            // not the server's one.
            fi.Refresh();
            Known k = new Known(); k.Size = fi.Length; k.Ticks = fi.LastWriteTimeUtc.Ticks; k.Sha = sha;
            st[e.Path] = k;
        }

        static bool IdOk(string id)
        {
            if (string.IsNullOrEmpty(id) || id.Length > 32) return false;
            foreach (char c in id) if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-')) return false;
            return true;
        }

        public static string HashFile(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536))
            {
                return Hex(sha.ComputeHash(fs));
            }
        }

        static string Hex(byte[] b)
        {
            StringBuilder sb = new StringBuilder(b.Length * 2);
            // Upper-case hex; every hash comparison in this class either uses upper case on both
            // sides or ignores case.
            foreach (byte x in b) sb.Append(x.ToString("X2"));
            return sb.ToString();
        }

        string MetaDir { get { return Path.Combine(Dir, "OMP-Installer"); } }

        // true when the whole path fits in Windows' 260-character limit for classic programs
        public bool PathFits(string rel)
        {
            // Example: Dir "C:\\Orbiter" (10 characters) plus "\\" plus a 248-character relative
            // path gives 259 characters and just fits, one character more does not.
            string full = Path.Combine(Dir, rel);
            int slash = full.LastIndexOf('\\');
            // The folder part counts up to the last backslash; it must stay at or below 247
            // characters even when the whole path fits.
            return full.Length <= MaxFullPath && !(slash > MaxDirPath);
        }

        string PartPath(string full, Entry e)
        {
            // resume only while the file on the server has not changed: name the
            // partial file after the announced SHA-256
            string part = full + "." + e.Sha.Substring(0, 16) + ".omp-part";
            if (part.Length <= MaxFullPath && Path.GetDirectoryName(part).Length <= MaxDirPath) return part;
            // the name is too long: keep the partial file elsewhere, named by a hash of its path
            string h;
            // The fallback name uses 8 hex characters of the SHA-256 of the lower-cased relative
            // path, so the same file maps to the same part file on every run.
            using (SHA256 sha = SHA256.Create()) h = Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(e.Path.ToLowerInvariant()))).Substring(0, 8);
            return Path.Combine(Path.Combine(MetaDir, "parts"), e.Sha.Substring(0, 16) + "-" + h + ".omp-part");
        }

        void ReportTooLong()
        {
            if (TooLong.Count == 0) return;
            // One summary line plus up to 10 paths; the rest are only counted.
            Log(TooLong.Count + (TooLong.Count == 1 ? " file was" : " files were") +
                " left out: the full path in this folder (" + Dir.Length + " characters) would be longer than Windows allows (259 characters), so Orbiter could not open " +
                (TooLong.Count == 1 ? "it" : "them") + " either. To get " + (TooLong.Count == 1 ? "it" : "them") + ", install Orbiter OMP in a folder with a shorter path, for example C:\\Orbiter OMP.");
            for (int i = 0; i < TooLong.Count && i < 10; i++) Log("  left out (path too long): " + TooLong[i]);
            if (TooLong.Count > 10) Log("  ... and " + (TooLong.Count - 10) + " more");
        }

        public string InstalledVersion()
        {
            try
            {
                // installed.txt is written only after a complete run, so a failed or first run
                // returns null here.
                foreach (string l in File.ReadAllLines(Path.Combine(MetaDir, "installed.txt")))
                    if (l.StartsWith("version\t")) return l.Substring(8);
            }
            catch { }
            return null;
        }

        // bytes of one add-on that are already on disk
        public long AddonBytesPresent(Manifest m, Addon a, out bool complete)
        {
            // complete starts true and turns false for any missing or wrongly sized file; got sums
            // the sizes of files that are present.
            long got = 0; complete = true;
            foreach (Entry e in m.Files)
            {
                if (e.Addon != a) continue;
                BaseFile bf; bool low = m.BaseByDest.TryGetValue(e.Path, out bf);
                // When the low-resolution copy has the same hash or size as this file, the file on
                // disk cannot show which of the two it is, so it is neither counted nor marks the
                // add-on incomplete.
                if (low && (bf.StoreEntry.Sha == e.Sha || bf.StoreEntry.Size == e.Size)) continue;   // cannot be told apart from the low-resolution copy
                // Files too long for this folder are never installed, so they do not count against
                // completeness.
                if (!PathFits(e.Path)) continue;
                FileInfo fi = new FileInfo(Path.Combine(Dir, e.Path));
                if (!fi.Exists) { complete = false; continue; }
                // A file with the low-resolution size and not the full size is the low-resolution
                // copy, so the add-on itself is not fully there.
                if (low && fi.Length == bf.StoreEntry.Size && fi.Length != e.Size) { complete = false; continue; }   // the low-resolution copy is in place
                got += fi.Length;
                if (fi.Length != e.Size) complete = false;
            }
            return got;
        }

        public Dictionary<string, bool> LoadChoice(Manifest m)
        {
            Dictionary<string, bool> d = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (string l in File.ReadAllLines(Path.Combine(MetaDir, "addons.txt")))
                {
                    int i = l.IndexOf('=');
                    // Lines without "=" after the first character are skipped; the "#" header
                    // contains "=" but has spaces in its key, and ids can have no spaces, so it
                    // never matches an add-on.
                    if (i > 0) d[l.Substring(0, i).Trim()] = l.Substring(i + 1).Trim() == "1";
                }
            }
            catch { }
            Dictionary<string, bool> c = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (Addon a in m.Addons)
            {
                bool v;
                // A saved answer wins; otherwise an add-on counts as chosen when any of its bytes
                // are already on disk or it is on by default.
                if (d.TryGetValue(a.Id, out v)) c[a.Id] = v;
                else { bool ok; c[a.Id] = AddonBytesPresent(m, a, out ok) > 0 || a.Default; }
            }
            return c;
        }

        // checkbox choice for this run from all | none | default | saved | comma list; null = use the saved one
        Dictionary<string, bool> ChoiceFromSpec(Manifest m, string spec)
        {
            if (string.IsNullOrEmpty(spec)) return null;
            spec = spec.Trim().ToLowerInvariant();
            // Empty text or "saved" gives null, so Run falls back to LoadChoice.
            if (spec == "saved") return null;
            Dictionary<string, bool> c = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            List<string> ids = new List<string>(spec.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries));
            foreach (Addon a in m.Addons)
                c[a.Id] = spec == "all" || (spec != "none" && (spec == "default" ? a.Default : ids.Contains(a.Id)));
            return c;
        }

        void SaveChoice(Dictionary<string, bool> d)
        {
            try
            {
                StringBuilder sb = new StringBuilder("# Optional add-ons chosen in the Orbiter Space Flight Simulator - Client Installer (1 = installed)\r\n");
                foreach (KeyValuePair<string, bool> kv in d) sb.Append(kv.Key).Append('=').Append(kv.Value ? "1" : "0").Append("\r\n");
                // Written on each run that gets past the confirmation; a failure to write is
                // ignored.
                File.WriteAllText(Path.Combine(MetaDir, "addons.txt"), sb.ToString());
            }
            catch { }
        }

        long RemoveAddon(Manifest m, Addon a)
        {
            long freed = 0; int n = 0;
            foreach (Entry e in m.Files)
            {
                if (e.Addon != a) continue;
                // A path too long for this folder was left out at install time, so there is
                // nothing to delete.
                if (!PathFits(e.Path)) continue;        // too long for this folder; it was never installed
                string full = Path.Combine(Dir, e.Path);
                BaseFile bf;
                if (m.BaseByDest.TryGetValue(e.Path, out bf))
                {
                    // the same place also holds a low-resolution copy: keep the file when that copy is in place
                    if (bf.StoreEntry.Sha == e.Sha) continue;
                    FileInfo f = new FileInfo(full);
                    if (f.Exists && f.Length == bf.StoreEntry.Size && f.Length != e.Size) continue;
                    try { if (f.Exists && f.Length == bf.StoreEntry.Size && HashFile(full) == bf.StoreEntry.Sha) continue; }
                    catch { }
                }
                try
                {
                    // Attributes are cleared so read-only files can be deleted; freed and n count
                    // only files that really existed.
                    if (File.Exists(full)) { long len = new FileInfo(full).Length; File.SetAttributes(full, FileAttributes.Normal); File.Delete(full); freed += len; n++; }
                    // Part files left beside the file are removed too; null keeps none of them.
                    if (Directory.Exists(Path.GetDirectoryName(full))) RemoveOtherParts(full, null);
                }
                catch (Exception ex) { Log("Could not remove " + e.Path + ": " + ex.Message); }
            }
            foreach (string d in a.Dirs)
            {
                try
                {
                    string p = Path.Combine(Dir, d.TrimEnd('\\'));
                    if (!Directory.Exists(p)) continue;
                    List<string> sub = new List<string>(Directory.GetDirectories(p, "*", SearchOption.AllDirectories));
                    // Sorting by path length, longest first, puts child folders before their
                    // parents, and the add-on folder itself is added last, so each emptied folder
                    // can be removed in one pass; folders still holding files stay.
                    sub.Sort(delegate(string x, string y) { return y.Length.CompareTo(x.Length); });
                    sub.Add(p);
                    foreach (string s in sub) if (Directory.GetFileSystemEntries(s).Length == 0) Directory.Delete(s);
                }
                catch { }
            }
            Log("Removed " + a.Name + ": " + n + " files, " + Gb(freed) + " freed.");
            if (n > 0) removedAddons.Add(a.Name + " - " + n + " file" + (n == 1 ? "" : "s") + " removed, " + Gb(freed) + " freed");
            return freed;
        }

        public static string Gb(long bytes)
        {
            // Below 1 GiB the value is shown in MB with one decimal, e.g. 536870912 → "512.0 MB";
            // from 1 GiB on in GB with two.
            if (bytes < 1024 * 1024 * 1024) return (bytes / 1024.0 / 1024.0).ToString("0.0") + " MB";
            return (bytes / 1024.0 / 1024.0 / 1024.0).ToString("0.00") + " GB";
        }

        public static string Duration(TimeSpan t)
        {
            if (t.TotalMinutes < 1) return "less than a minute";
            // Under one hour minutes are rounded up: 59.5 minutes shows "about 60 minutes".
            if (t.TotalHours < 1) return "about " + Math.Ceiling(t.TotalMinutes) + " minutes";
            int h = (int)t.TotalHours, mi = (int)Math.Round(t.TotalMinutes - h * 60);
            // Rounding can reach 60 minutes: 119.7 minutes gives h = 1, mi = 60, which is turned
            // into "about 2 hours".
            if (mi == 60) { h++; mi = 0; }
            return "about " + h + (h == 1 ? " hour" : " hours") + (mi > 0 ? " " + mi + " minutes" : "");
        }

        string FileUrl(Entry e)
        {
            StringBuilder sb = new StringBuilder(Server).Append("files/");
            // Each backslash part is escaped on its own and joined with "/", so spaces and other
            // characters in names cannot break the URL.
            string[] parts = (e.Src ?? e.Path).Split('\\');       // low-resolution copies are fetched from their stored file on the server
            for (int i = 0; i < parts.Length; i++)
            {
                if (i > 0) sb.Append('/');
                sb.Append(Uri.EscapeDataString(parts[i]));
            }
            return sb.ToString();
        }

        // download parts of the biggest file with 4 parallel range requests for up to 6 s;
        // returns bytes/second of all streams together (measured from the first second on
        // when possible), plus the fastest single stream in perStream
        double MeasureSpeed(Entry big, out double perStream)
        {
            // Four threads each read their own range of the biggest file: chunk is a quarter of
            // its size, at most 64 MiB, at least 1 byte; example: a 100 MiB file gives four 25 MiB
            // ranges.
            perStream = 0;
            long[] got = new long[4];
            long chunk = Math.Max(1L, Math.Min(64L * 1024 * 1024, big.Size / 4));
            Stopwatch sw = Stopwatch.StartNew();
            long got1 = -1; double t1 = 0;
            long[] g1 = new long[4];
            List<Thread> ts = new List<Thread>();
            for (int i = 0; i < 4; i++)
            {
                int idx = i;
                Thread t = new Thread(delegate ()
                {
                    try
                    {
                        HttpWebRequest r = Request(FileUrl(big));
                        // For files smaller than four bytes the start is clamped to the last byte,
                        // so every range stays inside the file.
                        long start = Math.Min(big.Size - 1, idx * chunk);
                        r.AddRange(start, Math.Min(big.Size - 1, start + chunk - 1));
                        using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
                        using (Stream s = resp.GetResponseStream())
                        {
                            byte[] buf = new byte[65536]; int n;
                            // A thread stops after 6 s, on Cancel, or at the end of its range;
                            // got[idx] is updated with Interlocked because the main loop reads it.
                            while (sw.ElapsedMilliseconds < 6000 && !Cancel && (n = s.Read(buf, 0, buf.Length)) > 0)
                                Interlocked.Add(ref got[idx], n);
                            // Aborting drops the rest of the range instead of reading it to the
                            // end.
                            r.Abort();
                        }
                    }
                    catch { }
                });
                t.IsBackground = true; t.Start(); ts.Add(t);
            }
            while (sw.ElapsedMilliseconds < 6000)
            {
                Thread.Sleep(100);
                long tot = 0;
                for (int i = 0; i < 4; i++) tot += Interlocked.Read(ref got[i]);
                // A snapshot at the first check after one second lets the rate exclude connection
                // setup and slow start.
                if (got1 < 0 && sw.ElapsedMilliseconds >= 1000)
                {
                    got1 = tot; t1 = sw.Elapsed.TotalSeconds;
                    for (int i = 0; i < 4; i++) g1[i] = Interlocked.Read(ref got[i]);
                }
                bool any = false;
                foreach (Thread t in ts) if (t.IsAlive) any = true;
                // Stops early once every thread has finished, e.g. for a small file.
                if (!any) break;
            }
            double el = sw.Elapsed.TotalSeconds;
            long gotN = 0;
            long[] gn = new long[4];
            for (int i = 0; i < 4; i++) { gn[i] = Interlocked.Read(ref got[i]); gotN += gn[i]; }
            foreach (Thread t in ts) t.Join(2000);        // give the threads time to stop
            double whole;
            // The rate after the first-second snapshot is used only when over 0.5 s of measuring
            // followed it and bytes arrived; example: 40 MB between 1.0 s and 6.0 s gives 8 MB/s.
            if (got1 >= 0 && el - t1 > 0.5 && gotN - got1 > 0)
            {
                whole = (gotN - got1) / (el - t1);
                for (int i = 0; i < 4; i++) perStream = Math.Max(perStream, (gn[i] - g1[i]) / (el - t1));
            }
            else
            {
                // Otherwise the whole period is used, and a period of 0.2 s or less gives 0, which
                // makes the caller report that no speed could be measured.
                whole = el > 0.2 && gotN > 0 ? gotN / el : 0;
                for (int i = 0; i < 4; i++) perStream = Math.Max(perStream, el > 0.2 ? gn[i] / el : 0);
            }
            // A single stream can never be faster than all streams together.
            if (perStream <= 0 || perStream > whole) perStream = whole;
            return whole;
        }

        // download time: up to 4 files at once share the measured speed, each at most at the
        // speed of a single stream; every file counts about 20 kB extra for its request
        static TimeSpan EstimateTime(List<Entry> need, double speed, double perStream)
        {
            // Without a measured speed the estimate is zero.
            if (speed <= 0) return TimeSpan.Zero;
            if (perStream <= 0 || perStream > speed) perStream = speed;
            List<double> act = new List<double>();
            int i = 0; double total = 0;
            while (i < need.Count || act.Count > 0)
            {
                while (i < need.Count && act.Count < Threads) act.Add(need[i++].Size + 20000);
                // Every active file gets the same rate, at most perStream; example: speed 10 MB/s,
                // perStream 4 MB/s and two files gives 4 MB/s each.
                double rate = Math.Min(perStream, speed / act.Count);
                double min = double.MaxValue;
                foreach (double a in act) if (a < min) min = a;
                // The step lasts until the smallest remaining file finishes; example: files of
                // 8,020,000 and 2,020,000 bytes at 4 MB/s take 0.505 s, then the larger one's
                // 6,000,000 bytes take 1.5 s alone, 2.005 s in all.
                double dt = min / rate;
                total += dt;
                // Remainders of 0.5 bytes or less count as finished, so rounding cannot leave a
                // file that never ends.
                for (int k = act.Count - 1; k >= 0; k--) { act[k] -= min; if (act[k] <= 0.5) act.RemoveAt(k); }
                while (i < need.Count && act.Count < Threads) act.Add(need[i++].Size + 20000);
            }
            return TimeSpan.FromSeconds(total);
        }

        Dictionary<string, Known> LoadState()
        {
            Dictionary<string, Known> d = new Dictionary<string, Known>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (string l in File.ReadAllLines(Path.Combine(MetaDir, "state.txt"), Encoding.UTF8))
                {
                    // Each line holds hash, size, write-time ticks and path, separated by tabs;
                    // unreadable lines are skipped, and a missing file gives an empty table.
                    string[] f = l.Split(new char[] { '\t' }, 4);
                    Known k = new Known(); long sz, ti;
                    if (f.Length == 4 && long.TryParse(f[1], out sz) && long.TryParse(f[2], out ti))
                    { k.Sha = f[0]; k.Size = sz; k.Ticks = ti; d[f[3]] = k; }
                }
            }
            catch { }
            return d;
        }

        void SaveState(Dictionary<string, Known> d)
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, Known> kv in d)
                sb.Append(kv.Value.Sha).Append('\t').Append(kv.Value.Size).Append('\t').Append(kv.Value.Ticks).Append('\t').Append(kv.Key).Append("\r\n");
            // Unlike the choice file, a failure to write here throws to the caller.
            File.WriteAllText(Path.Combine(MetaDir, "state.txt"), sb.ToString(), Encoding.UTF8);
        }

        public static bool OrbiterRunningIn(string dir)
        {
            // The trailing backslash makes "C:\\Orbiter2\\orbiter.exe" not count as inside
            // "C:\\Orbiter".
            string fp = Path.GetFullPath(dir).TrimEnd('\\') + "\\";
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    string n = p.ProcessName.ToLowerInvariant();
                    if (n != "orbiter" && n != "orbiter_ng") continue;
                    // Reading MainModule of another user's or elevated process can throw; that
                    // process is skipped.
                    if (p.MainModule.FileName.StartsWith(fp, StringComparison.OrdinalIgnoreCase)) return true;
                }
                catch { }
            }
            return false;
        }

        // ----------------------------------------------------------------
        //  The main job: install / update
        // ----------------------------------------------------------------
        class Known { public long Size, Ticks; public string Sha; }

        // one finished file for the installation report
        class Change { public string Path; public long Size; public bool Existed, LowRes, Settings; }
        /// <summary>
        /// One report line: an area label with counts of new and updated files, their bytes and
        /// file names.
        /// </summary>
        class Group { public string Name; public int New, Updated; public long Bytes; public List<string> Files = new List<string>(); }
        /// <summary>
        /// Thrown inside DownloadOne when Paused is set mid-transfer, and turned into PausedMark by
        /// its catch.
        /// </summary>
        class PausedException : Exception { }

        /// <summary>
        /// Returns true when everything was installed and false when some downloads failed after
        /// all tries; a cancel or a declined confirmation throws OperationCanceledException, and a
        /// bad list, a running Orbiter or too little disk space throw IOException.
        /// </summary>
        public bool Run(bool desktopShortcut)
        {
            Cancel = false;
            BytesDone = 0; BytesTotal = 0; FilesDone = 0; FilesTotal = 0;
            NewerInstallerUrl = null;
            SummaryText = null;
            changes.Clear();
            removedAddons.Clear();
            TooLong.Clear();
            // Read before anything writes installed.txt, so the summary can say which version was
            // updated from.
            string previous = InstalledVersion();                // null on the first run
            Log("Server: " + Display(Server));
            Manifest m = FetchManifest();
            Log("Latest version on the server: " + m.Version + " (" + m.Files.Count + " files, signature OK)");
            Directory.CreateDirectory(Dir);
            Directory.CreateDirectory(MetaDir);
            // Checked before any file is touched, since Orbiter may hold files open that would be
            // replaced.
            if (OrbiterRunningIn(Dir))
                throw new IOException("Orbiter is running from this folder. Close Orbiter and try again.");

            // Order of precedence: Choice set by the caller, then AddonSpec, then saved choices
            // and what is on disk.
            Dictionary<string, bool> choice = Choice ?? ChoiceFromSpec(m, AddonSpec) ?? LoadChoice(m);
            foreach (Addon a in m.Addons)
                if (!choice.ContainsKey(a.Id)) choice[a.Id] = a.Default;
            if (m.Addons.Count > 0)
            {
                List<string> items = new List<string>();
                foreach (Addon a in m.Addons) items.Add(a.Name + " (" + Gb(a.Size) + ")" + (choice[a.Id] ? " - selected" : " - not selected"));
                Log("Optional add-ons: " + string.Join("; ", items.ToArray()));
            }
            foreach (string id in RemoveIds)
            {
                Addon a = m.FindAddon(id);
                // An id is removed only when the add-on is not ticked in this run's choice.
                if (a != null && !choice[a.Id]) RemoveAddon(m, a);
            }

            Dictionary<string, Known> oldState = LoadState();
            // Only files seen in this run go into newState, so records for files no longer listed
            // drop out when it is saved.
            Dictionary<string, Known> newState = new Dictionary<string, Known>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, List<CfgPatch>> patchesByFile = new Dictionary<string, List<CfgPatch>>(StringComparer.OrdinalIgnoreCase);
            // After Parse every patch has a non-null Addon, so the lookup is safe; only patches of
            // ticked add-ons are grouped by file.
            foreach (CfgPatch p in m.Patches)
                if (choice[p.Addon.Id])
                {
                    List<CfgPatch> cl;
                    if (!patchesByFile.TryGetValue(p.Path, out cl)) patchesByFile[p.Path] = cl = new List<CfgPatch>();
                    cl.Add(p);
                }
            // settings files of selected add-ons are written after the downloads
            List<Entry> patcherQueue = new List<Entry>();
            List<Entry> need = new List<Entry>();
            HashSet<string> existed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);   // files that already existed before this update (for the report)

            long bytesNeed = 0;
            int skippedDefault = 0;
            int alreadyOk = 0;
            int keptOwn = 0;
            FilesTotal = m.Files.Count;
            if (Repair) Log("Verify / Repair: every file is checked against the signed file list (this can take several minutes).");
            Phase = "Checking the files you already have...";
            for (int i = 0; i < m.Files.Count; i++)
            {
                if (Cancel) throw new OperationCanceledException();
                Entry e = m.Files[i];
                FilesDone = i;
                if (e.Store) continue;                           // only installed as a low-resolution copy
                // Files with patches are not compared here; ApplyPatches handles them after the
                // downloads.
                if (patchesByFile.ContainsKey(e.Path))
                {
                    if (PathFits(e.Path)) patcherQueue.Add(e); else TooLong.Add(e.Path);
                    continue;
                }
                if (e.Addon != null && !choice[e.Addon.Id])
                {
                    // addon not wanted: leave its files out; keep current state record if it exists
                    Known k;
                    // The old record is carried over so the cached hash is still there if the
                    // add-on is ticked later.
                    if (oldState.TryGetValue(e.Path, out k)) newState[e.Path] = k;
                    skippedDefault++;
                    continue;
                }
                if (!PathFits(e.Path)) { TooLong.Add(e.Path); continue; }   // too long for Windows/Orbiter at this folder depth
                string full = Path.Combine(Dir, e.Path);
                FileInfo fi = new FileInfo(full);
                if (fi.Exists)
                {
                    // a file listed as "keep" (the player's own settings): left as it is, nothing downloaded
                    if (m.Keep.Contains(e.Path)) { keptOwn++; continue; }
                    // A file of the wrong size cannot match the hash, so it is not hashed and goes
                    // straight to the download list.
                    if (fi.Length == e.Size)
                    {
                        Known k;
                        string sha;
                        // The cached hash is trusted only outside repair mode and when size and
                        // write time match exactly; otherwise the file is read and hashed.
                        if (!Repair && oldState.TryGetValue(e.Path, out k) && k.Size == fi.Length && k.Ticks == fi.LastWriteTimeUtc.Ticks)
                            sha = k.Sha;
                        else
                        {
                            sha = HashFile(fi.FullName);
                        }
                        Known nk = new Known(); nk.Size = fi.Length; nk.Ticks = fi.LastWriteTimeUtc.Ticks; nk.Sha = sha;
                        newState[e.Path] = nk;
                        if (sha.Equals(e.Sha, StringComparison.OrdinalIgnoreCase)) { alreadyOk++; continue; }
                    }
                    // exists but differs -> counted as an update when done
                    existed.Add(e.Path);
                }
                // Reached by missing files and by files whose size or hash differs.
                need.Add(e); bytesNeed += e.Size;
            }
            int lowRes = 0, lowResDone = 0, keepHigh = 0, lowResNeed = 0;        // low-resolution files only appear with an add-on that is not selected
            foreach (BaseFile bf in m.Bases)
            {
                if (choice[bf.Addon.Id]) continue;
                if (Cancel) throw new OperationCanceledException();
                lowRes++;
                Entry low = new Entry();
                // The low-resolution entry uses the stored file's hash and size but its own
                // destination; Src makes FileUrl fetch the stored file.
                low.Path = bf.Dest; low.Sha = bf.StoreEntry.Sha; low.Size = bf.StoreEntry.Size; low.Src = bf.StoreEntry.Path; low.LowRes = true;
                if (!PathFits(low.Path)) { TooLong.Add(low.Path); continue; }
                FileInfo fi = new FileInfo(Path.Combine(Dir, low.Path));
                if (fi.Exists)
                {
                    // A file with the high-resolution size, not the low one, is taken as the
                    // player's own high-resolution copy and left unhashed.
                    if (bf.Hi != null && bf.Hi.Sha != low.Sha && fi.Length == bf.Hi.Size && fi.Length != low.Size)
                    {
                        keepHigh++;                          // the player's own high-resolution files, left as they are
                        continue;
                    }
                    if (fi.Length == low.Size)
                    {
                        Known k;
                        string sha;
                        if (!Repair && oldState.TryGetValue(low.Path, out k) && k.Size == fi.Length && k.Ticks == fi.LastWriteTimeUtc.Ticks)
                            sha = k.Sha;
                        else
                            sha = HashFile(fi.FullName);
                        Known nk = new Known(); nk.Size = fi.Length; nk.Ticks = fi.LastWriteTimeUtc.Ticks; nk.Sha = sha;
                        newState[low.Path] = nk;
                        if (sha.Equals(low.Sha, StringComparison.OrdinalIgnoreCase)) { lowResDone++; continue; }
                        // A file whose hash equals the listed high-resolution file is also kept as
                        // it is.
                        if (bf.Hi != null && sha.Equals(bf.Hi.Sha, StringComparison.OrdinalIgnoreCase)) { keepHigh++; continue; }
                    }
                    existed.Add(low.Path);
                }
                need.Add(low); bytesNeed += low.Size; lowResNeed++;
            }
            if (lowRes > 0) Log("Low-resolution textures for add-ons you did not select: " + lowRes + " files - " + lowResDone + " up to date, " + lowResNeed + " to download" + (keepHigh > 0 ? ", " + keepHigh + " high-resolution files you kept left as they are" : "") + ".");
            // Missing files are need.Count minus the files that existed but differed.
            if (Repair) Log("Verify / Repair: " + (alreadyOk + lowResDone) + " files are correct, " + existed.Count + (existed.Count == 1 ? " file is" : " files are") + " damaged or changed and will be downloaded again, " + (need.Count - existed.Count) + " missing.");
            Log(alreadyOk + " files already up to date, " + keptOwn + " of your own settings files kept, " + (skippedDefault > 0 ? skippedDefault + " files of add-ons you did not select left out, " : "") + need.Count + " to download (" + (bytesNeed / 1048576.0).ToString("0.0") + " MB).");

            // Asked only when something is to be downloaded and, below, only when one item reaches
            // LargeAddon; base game files alone never trigger it.
            if (Confirm != null && need.Count > 0)
            {
                InstallPlan plan = new InstallPlan();
                long rest = 0, low = 0;
                Dictionary<Addon, long> per = new Dictionary<Addon, long>();
                Entry biggest = null;
                foreach (Entry e in need)
                {
                    if (e.LowRes) low += e.Size;
                    else if (e.Addon == null) rest += e.Size;
                    else { long c; per.TryGetValue(e.Addon, out c); per[e.Addon] = c + e.Size; }
                    if (biggest == null || e.Size > biggest.Size) biggest = e;
                }
                bool big = false;
                foreach (Addon a in m.Addons)
                {
                    long c;
                    // Add-ons are listed in manifest order, each with the bytes still needed for
                    // it.
                    if (per.TryGetValue(a, out c)) { plan.Items.Add(new KeyValuePair<string, long>(a.Name, c)); if (c >= LargeAddon) big = true; }
                }
                if (low > 0) { plan.Items.Add(new KeyValuePair<string, long>("Low-resolution planet textures (for add-ons you did not tick)", low)); if (low >= LargeAddon) big = true; }
                if (big)
                {
                    if (rest > 0) plan.Items.Insert(0, new KeyValuePair<string, long>("Orbiter OMP game files", rest));
                    plan.Total = bytesNeed;
                    try
                    {
                        DriveInfo di = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(Dir)));
                        // If the drive cannot be queried the plan has no free-space figure.
                        plan.Free = di.AvailableFreeSpace; plan.Drive = di.Name;
                    }
                    catch { }
                    Phase = "Measuring your download speed (a few seconds)...";
                    // The test downloads parts of the largest needed file.
                    plan.Speed = MeasureSpeed(biggest, out plan.StreamSpeed);
                    plan.Estimate = EstimateTime(need, plan.Speed, plan.StreamSpeed);
                    Log(plan.Speed > 0 ? "Download speed from the server: about " +
                        (plan.Speed * 8 / 1e6).ToString("0") + " Mbit/s; estimated time " + Duration(plan.Estimate) + "." :
                        "The download speed could not be measured.");
                    if (!Confirm(plan))
                    {
                        // Hashes computed in this run are kept even though nothing is downloaded.
                        SaveState(newState);                 // nothing was downloaded, but keep the bookkeeping
                        Declined = true;
                        throw new OperationCanceledException();
                    }
                }
            }
            SaveChoice(choice);

            if (need.Count > 0)
            {
                DriveInfo di = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(Dir)));
                // Keeps 200 MiB beyond the bytes to download, so the disk is not filled to the
                // last byte.
                if (di.AvailableFreeSpace < bytesNeed + 200L * 1048576L)
                    throw new IOException("Not enough free disk space: " + (bytesNeed / 1073741824.0).ToString("0.00") + " GB needed.");

                FilesDone = 0; FilesTotal = need.Count;
                BytesDone = 0; BytesTotal = bytesNeed;
                Phase = "Downloading...";
                // Starting at −1 makes the first Interlocked.Increment return 0, so each index is
                // claimed by exactly one thread.
                int next = -1;
                List<string> errors = new List<string>();
                object sync = new object();
                List<Thread> ts = new List<Thread>();
                ThreadStart work = delegate ()
                {
                    while (!Cancel)
                    {
                        int i = Interlocked.Increment(ref next);
                        if (i >= need.Count) return;
                        Entry e = need[i];
                        // A cancel before the first try leaves this text, so the file is not recorded.
                        string err = "cancelled";
                        for (int attempt = 1; attempt <= Tries && !Cancel; attempt++)
                        {
                            while (Paused && !Cancel) Thread.Sleep(200);
                            if (Cancel) break;
                            err = DownloadOne(e);
                            if (err == null) break;
                            // Undoing the increment keeps a pause from using up one of the Tries.
                            if (err == PausedMark) { attempt--; continue; }      // wait in the loop above, this does not count as an error
                            Thread.Sleep(attempt * 2000);
                        }
                        // errors, newState and changes are plain collections shared by four
                        // threads, so they are only touched under this lock.
                        lock (sync)
                        {
                            if (err != null) errors.Add(e.Path + ": " + err);
                            else
                            {
                                FileInfo fi = new FileInfo(Path.Combine(Dir, e.Path));
                                // The file's own hash is stored without hashing it again, since
                                // DownloadOne only moves a part file into place after it matched.
                                Known k = new Known(); k.Size = fi.Length; k.Ticks = fi.LastWriteTimeUtc.Ticks; k.Sha = e.Sha;
                                newState[e.Path] = k;
                                changes.Add(new Change { Path = e.Path, Size = e.Size, Existed = existed.Contains(e.Path), LowRes = e.LowRes });
                            }
                        }
                        // Counts failed files too, so FilesDone reaches FilesTotal when all
                        // workers are done.
                        Interlocked.Increment(ref FilesDone);
                    }
                };
                for (int t = 0; t < Threads; t++)
                {
                    Thread th = new Thread(work);
                    th.IsBackground = true; th.Start(); ts.Add(th);
                }
                foreach (Thread t in ts) t.Join();
                // Saved before the cancel check, so files finished before a cancel are not checked
                // from scratch next time.
                SaveState(newState);
                if (Cancel) throw new OperationCanceledException();
                // With failures the run stops here: no patches, no installed.txt and no shortcuts,
                // so the next run starts with the version still unknown.
                if (errors.Count > 0)
                {
                    Log(errors.Count + " file(s) could not be downloaded:");
                    for (int i = 0; i < errors.Count && i < 10; i++) Log("  " + errors[i]);
                    Log("Run Install / Update again to finish; files already downloaded are kept and partly downloaded files continue where they stopped.");
                    ReportTooLong();
                    BuildSummary(m, previous, errors.Count);
                    return false;
                }
            }
            else SaveState(newState);

            if (patcherQueue.Count > 0)
            {
                Phase = "Applying add-on settings...";
                // Settings are written after all downloads, from the server's originals.
                foreach (Entry e in patcherQueue) ApplyPatches(e, patchesByFile[e.Path], newState);
                SaveState(newState);
            }
            ReportTooLong();

            // no partly downloaded files should be left behind for finished files
            try { string pd = Path.Combine(MetaDir, "parts"); if (Directory.Exists(pd)) Directory.Delete(pd, true); }
            catch { }

            File.WriteAllText(Path.Combine(MetaDir, "installed.txt"),
                "version\t" + m.Version + "\r\n" + "server\t" + Server + "\r\n" +
                "date\t" + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "\r\n");

            string desk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Orbiter OMP.lnk");
            string fullDir = Path.GetFullPath(Dir).TrimEnd('\\');
            // Shows whether an existing desktop shortcut points into this folder; the Start menu
            // is then kept up to date even without a new desktop shortcut.
            bool fromThisFolder = File.Exists(desk) && LinkTarget(desk).StartsWith(fullDir + "\\", StringComparison.OrdinalIgnoreCase);
            KeepInstallerCopy(desktopShortcut);
            // the Start menu folder is also kept up to date when the desktop shortcut points into this folder
            if (desktopShortcut) CreateShortcut("Orbiter OMP", Path.Combine(Dir, "Orbiter.exe"), "", Dir, "Orbiter OMP (GarriTia)");
            if (desktopShortcut || fromThisFolder) CreateStartMenu();
            // The size in the uninstall entry is the sum of sizes in newState.
            RegisterUninstall(m.Version, newState);
            try
            {
                string own = System.Reflection.Assembly.GetExecutingAssembly().Location;
                // The same test as InstallerOutdated; the URL is kept so the UI can offer the
                // newer installer.
                if (m.InstallerHash.Length == 64 && HashFile(own) != m.InstallerHash)
                {
                    NewerInstallerUrl = Server + Uri.EscapeDataString(InstallerFile);
                    Log("A newer Orbiter Space Flight Simulator - Client Installer" +
                        (m.InstallerVersion.Length > 0 ? " (version " + m.InstallerVersion + ")" : "") +
                        " is available - click Update Installer.");
                }
            }
            catch { }
            BuildSummary(m, previous, 0);
            Phase = "Done";
            Log("Orbiter OMP " + m.Version + " is installed in " + Dir);
            return true;
        }

        void BuildSummary(Manifest m, string from, int failed)
        {
            // News is shown only on an update from a known, different version; NotesSince gets the
            // previous version.
            List<string[]> notes = from != null && from != m.Version ? m.NotesSince(from) : new List<string[]>();
            // nothing changed and nothing to tell: no summary
            if (changes.Count == 0 && removedAddons.Count == 0 && notes.Count == 0 && TooLong.Count == 0)
            {
                // Returns without a summary; the message is logged only when nothing failed.
                if (failed == 0) Log("Nothing new to install: everything was already up to date.");
                return;
            }
            Dictionary<string, Group> groups = new Dictionary<string, Group>(StringComparer.OrdinalIgnoreCase);
            long bytes = 0;
            int n = 0;
            foreach (Change c in changes)
            {
                // Files are grouped by the label from Area; low-resolution copies get their own
                // label.
                string area = Area(c.Path, c.LowRes);
                Group g;
                if (!groups.TryGetValue(area, out g)) { g = new Group(); g.Name = area; groups[area] = g; }
                if (c.Existed) g.Updated++; else g.New++;
                g.Bytes += c.Size;
                bytes += c.Size; n++;
                g.Files.Add(Path.GetFileName(c.Path));
            }
            List<Group> ordered = new List<Group>(groups.Values);
            // Groups are listed alphabetically by label.
            ordered.Sort(delegate (Group x, Group y) { return string.Compare(x.Name, y.Name, StringComparison.OrdinalIgnoreCase); });
            // more than 15 areas: keep the 14 largest and fold the rest into one "other" line
            if (ordered.Count > 15)
            {
                List<Group> byBytes = new List<Group>(ordered);
                byBytes.Sort(delegate (Group x, Group y) { return y.Bytes.CompareTo(x.Bytes); });
                List<Group> top = byBytes.GetRange(0, 14);
                top.Sort(delegate (Group x, Group y) { return string.Compare(x.Name, y.Name, StringComparison.OrdinalIgnoreCase); });
                Group other = new Group(); other.Name = "Other files (" + (ordered.Count - top.Count) + " more areas - see the full list)";
                for (int j = 14; j < byBytes.Count; j++) { other.New += byBytes[j].New; other.Updated += byBytes[j].Updated; other.Bytes += byBytes[j].Bytes; }
                top.Add(other);
                ordered = top;
            }
            StringBuilder sb = new StringBuilder();
            // The title depends on whether this was a first install, a version change, a run with
            // nothing to do, or a repair at the same version.
            if (from == null) sb.Append("Orbiter OMP " + m.Version + " installed");
            else if (from != m.Version) sb.Append("Orbiter OMP updated from " + from + " to " + m.Version);
            else if (changes.Count == 0 && removedAddons.Count == 0) sb.Append("Orbiter OMP " + m.Version + " is up to date");
            else sb.Append("Orbiter OMP " + m.Version + ": files added or repaired");
            sb.Append("\r\n" + DateTime.Now.ToString("d MMMM yyyy, HH:mm"));
            if (n > 0) sb.Append(" - " + n + (n == 1 ? " file, " : " files, ") + SizeText(bytes));
            sb.Append("\r\n\r\n");
            if (notes.Count > 0)
            {
                sb.Append("News from the GarriTia:\r\n");
                foreach (string[] note in notes) sb.Append("  • " + Manifest.VersionDate(note[0]) + " - " + note[2] + "\r\n");
                sb.Append("\r\n" + (ordered.Count > 0 || removedAddons.Count > 0 ? "What changed in your installation:\r\n" : "No files needed updating in your installation.\r\n"));
            }
            foreach (Group g in ordered)
            {
                sb.Append("  • " + g.Name + " - ");
                List<string> part = new List<string>();
                if (g.New > 0) part.Add(g.New + " new file" + (g.New == 1 ? "" : "s"));
                if (g.Updated > 0) part.Add(g.Updated + " updated file" + (g.Updated == 1 ? "" : "s"));
                sb.Append(string.Join(", ", part.ToArray()) + " (" + SizeText(g.Bytes) + ")");
                // File names are listed only for groups of one to three files.
                if (g.Files.Count > 0 && g.Files.Count <= 3) sb.Append(": " + string.Join(", ", g.Files.ToArray()));
                sb.Append("\r\n");
            }
            foreach (string r in removedAddons)
                sb.Append("  • Removed: " + r + "\r\n");
            if (failed > 0)
                sb.Append("\r\n" + failed + (failed == 1 ? " file" : " files") + " could not be downloaded yet - click Install / Update again to finish.\r\n");
            if (TooLong.Count > 0)
            {
                sb.Append("\r\n" + TooLong.Count + (TooLong.Count == 1 ? " file was" : " files were") +
                    (TooLong.Count == 1 ? " left out because its" : " left out because their") + " full path in this folder would be longer than Windows allows (259 characters). " +
                    "To get " + (TooLong.Count == 1 ? "it" : "them") + ", install Orbiter OMP in a folder with a shorter path, for example C:\\Orbiter OMP. Left out:\r\n");
                for (int j = 0; j < TooLong.Count && j < 5; j++) sb.Append("  • " + TooLong[j] + "\r\n");
                if (TooLong.Count > 5) sb.Append("  • ... and " + (TooLong.Count - 5) + " more (see install.log)\r\n");
            }
            SummaryText = sb.ToString().TrimEnd();
            foreach (string line in SummaryText.Split(new string[] { "\r\n" }, StringSplitOptions.None))
                if (line.Trim().Length > 0) Log(line.Trim().Replace("• ", "- "));
            try
            {
                // save the full list as well, so the user can see exactly what was downloaded
                string fullList = SummaryText + "\r\n\r\n" + FullListHeader + "\r\n";
                List<Change> sortedChanges = new List<Change>(changes);
                sortedChanges.Sort(delegate (Change x, Change y) { return string.Compare(x.Path, y.Path, StringComparison.OrdinalIgnoreCase); });
                foreach (Change c in sortedChanges)
                    fullList = fullList + "  " + (c.Settings ? "settings" : c.LowRes ? (c.Existed ? "low-res updated" : "low-res new") : (c.Existed ? "updated" : "new")).PadRight(16) + c.Path + "  (" + SizeText(c.Size) + ")\r\n";
                foreach (string r in removedAddons)
                    fullList = fullList + "  " + "removed".PadRight(16) + r + "\r\n";
                File.WriteAllText(Path.Combine(MetaDir, SummaryFile), fullList, Encoding.UTF8);
                File.AppendAllText(Path.Combine(MetaDir, HistoryFile), SummaryText + "\r\n" + new string('-', 60) + "\r\n", Encoding.UTF8);
            }
            catch (Exception ex) { Log("Note: could not save the update summary: " + ex.Message); }
        }

        public string LastSummary()
        {
            try
            {
                string t = File.ReadAllText(Path.Combine(MetaDir, SummaryFile));
                // Only the part above the full file list is returned; a missing file gives null.
                int i = t.IndexOf(FullListHeader, StringComparison.Ordinal);
                return (i >= 0 ? t.Substring(0, i) : t).TrimEnd();
            }
            catch { return null; }
        }

        public static string SizeText(long b)
        {
            if (b >= 1024L * 1048576L) return (b / 1073741824.0).ToString("0.00") + " GB";
            if (b >= 1048576L) return (b / 1048576.0).ToString("0.0") + " MB";
            // Below 1 MiB sizes are rounded up to whole KB and never show 0: 1500 bytes → 2 KB, 0
            // bytes → 1 KB.
            return Math.Max(1L, (b + 1023) / 1024) + " KB";
        }

        static string Cap(string s) { return s.Length == 0 ? s : Char.ToUpperInvariant(s[0]) + s.Substring(1); }

        // a name that has its own Config\<name>.cfg (a planet or moon)
        bool IsBody(string name)
        {
            try
            {
                // A name counts only when it is a valid file name and Config\<name>.cfg exists in
                // Dir, so labels follow what is installed.
                return name.Length > 0 && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
                       File.Exists(Path.Combine(Dir, "Config\\" + name + ".cfg"));
            }
            catch { return false; }
        }

        // short area label for the installation report, e.g. "Earth textures (low resolution)"
        string Area(string path, bool lowRes)
        {
            string[] p = path.Split('\\');
            string top = p[0].ToLowerInvariant();
            string file = p[p.Length - 1];
            string stem = Path.GetFileNameWithoutExtension(file);
            // Files directly in Dir are program files, except the installer itself.
            if (p.Length == 1)
                return file.Equals(InstallerFile, StringComparison.OrdinalIgnoreCase) ? "Client Installer" : "Orbiter program files";
            switch (top)
            {
                case "textures": case "textures2":
                    {
                        // Examples: "Textures\\Mars\\a.dds" gives "Mars textures";
                        // "Textures\\Moon.dds" gives "Moon textures" when Config\Moon.cfg exists,
                        // otherwise "Other textures".
                        string body = p.Length < 3 ? stem : p[1];
                        if (p.Length == 2 && !IsBody(body)) return "Other textures";
                        return Cap(body) + " textures" + (lowRes ? " (low resolution)" : "");
                    }
                case "meshes":
                    return p.Length == 2 ? (IsBody(stem) ? Cap(stem) + " 3D model" : "3D models") : Cap(p[1]) + " 3D models";
                case "config":
                    return p.Length == 2 ? (IsBody(stem) ? Cap(stem) + " settings" : "Orbiter settings") :
                           p[1].Equals("Vessels", StringComparison.OrdinalIgnoreCase) ? "Spacecraft settings" : IsBody(p[1]) ? Cap(p[1]) + " settings" : Cap(p[1]) + " settings";
                case "omp-document": return "Player guides";
                // Any module path containing "OMP", in any case, is labelled as the multiplayer
                // client.
                case "modules": return path.IndexOf("OMP", StringComparison.OrdinalIgnoreCase) >= 0 ? "OMP multiplayer client" : "Orbiter program modules";
                case "scenarios": return "Scenarios";
                case "doc": return "Orbiter documentation";
                case "html": return "Orbiter help pages";
                default: return Cap(p[0]) + " files";
            }
        }

        // ----------------------------------------------------------------
        //  One file: resume with a range request, verify
        // ----------------------------------------------------------------
        string DownloadOne(Entry e)
        {
            // Returns null on success, PausedMark on pause, or an error text; the target file is
            // replaced only after the full content matched the listed hash.
            string full = Path.Combine(Dir, e.Path);
            string part = PartPath(full, e);
            long pos = 0;
            bool bad = false;
            try
            {
                string url = FileUrl(e);
                Directory.CreateDirectory(Path.GetDirectoryName(full));
                Directory.CreateDirectory(Path.GetDirectoryName(part));
                // Part files for the same target with another hash are removed, keeping only the
                // one for this hash.
                RemoveOtherParts(full, part);
                using (SHA256 sha = SHA256.Create())
                using (FileStream fs = new FileStream(part, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 65536))
                {
                    byte[] buf = new byte[65536];
                    long have = fs.Length;
                    // A part file longer than the listed size cannot be a prefix of it.
                    if (have > e.Size) { fs.SetLength(0); have = 0; }     // larger than the file: start over
                    // hash what is already there, so the check covers the whole file
                    if (have > 0)
                    {
                        long left = have;
                        while (left > 0)
                        {
                            int n, want = (int)Math.Min(buf.Length, left);
                            if ((n = fs.Read(buf, 0, want)) <= 0) throw new IOException("could not read the partly downloaded file");
                            if (Cancel) throw new OperationCanceledException();
                            sha.TransformBlock(buf, 0, n, null, 0);
                            left -= n;
                            pos += n;
                            // The resumed bytes count as progress now. The catch block subtracts
                            // pos again so the next attempt does not count them twice.
                            Interlocked.Add(ref BytesDone, n);
                        }
                    }
                    if (pos < e.Size)
                    {
                        HttpWebRequest req = Request(url);
                        // An open range from pos asks for the rest of the file.
                        if (pos > 0) req.AddRange(pos);
                        using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                        using (Stream s = resp.GetResponseStream())
                        {
                            // A resume is accepted only as a 206 whose Content-Range starts at
                            // exactly pos. Any other answer is the full file and overwrites the
                            // part from byte 0.
                            bool resumed = pos > 0 && resp.StatusCode == HttpStatusCode.PartialContent &&
                                           (resp.Headers["Content-Range"] ?? "").StartsWith("bytes " + pos + "-", StringComparison.Ordinal);
                            if (pos > 0 && !resumed)
                            {
                                // server ignored the range: count the partial data out and start over
                                Interlocked.Add(ref BytesDone, -pos); pos = 0;
                                // Initialize restarts the incremental hash, matching the emptied
                                // part file.
                                fs.SetLength(0); sha.Initialize();
                            }
                            else if (resumed && e.Size >= 64L * 1048576)
                            {
                                // Only resumes of files of 64 MiB or more are logged; the lock
                                // keeps log calls from different threads apart.
                                try { lock (this) Log("Continuing " + e.Path + " from " + (pos / 1048576.0).ToString("0") + " MB"); }
                                catch { }
                            }
                            fs.Seek(pos, SeekOrigin.Begin);
                            int n;
                            while (true)
                            {
                                // Checked before each read: the request is aborted and the part
                                // file is kept, so the next attempt resumes from pos.
                                if (Paused) { req.Abort(); throw new PausedException(); }
                                if ((n = s.Read(buf, 0, buf.Length)) <= 0) break;
                                if (Cancel) throw new OperationCanceledException();
                                // More data than listed means the file or the server reply does
                                // not match the list, so the part is deleted instead of resumed.
                                if (pos + n > e.Size) { bad = true; throw new IOException("file is larger than expected"); }
                                sha.TransformBlock(buf, 0, n, null, 0);
                                fs.Write(buf, 0, n);
                                pos += n;
                                Interlocked.Add(ref BytesDone, n);
                                Throttle(n);
                            }
                        }
                    }
                    // Finishing with zero bytes completes the hash of everything passed through
                    // TransformBlock.
                    sha.TransformFinalBlock(buf, 0, 0);
                    string got = Hex(sha.Hash);
                    // A short transfer keeps the part file (bad stays false), so the next attempt
                    // continues from pos.
                    if (pos != e.Size)
                        throw new IOException("the connection ended early (" + (pos / 1048576.0).ToString("0") + " of " + (e.Size / 1048576.0).ToString("0") +
                                              " MB); it will continue from there");
                    if (got != e.Sha) { bad = true; throw new IOException("file check failed (download damaged)"); }
                }
                // An existing file, even a read-only one, is removed first, since File.Move does
                // not overwrite.
                if (File.Exists(full)) { File.SetAttributes(full, FileAttributes.Normal); File.Delete(full); }
                File.Move(part, full);     // part already has the SHA-256 hash checked
                return null;
            }
            catch (Exception ex)
            {
                // All bytes counted in this attempt, resumed ones included, are taken out of the
                // progress again.
                Interlocked.Add(ref BytesDone, -pos);
                if (ex is PausedException) return PausedMark;     // not an error: the scheduler waits and retries without counting the attempt
                WebException wex = ex as WebException;
                HttpWebResponse resp = wex != null ? wex.Response as HttpWebResponse : null;
                // A 416 reply means the range could not be served, so the part is deleted and the
                // next attempt starts from byte 0.
                if (resp != null && resp.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable) bad = true;
                if (bad) { try { if (File.Exists(part)) File.Delete(part); } catch { } }
                return wex != null ? ErrorText(wex) : ex.Message;
            }
        }

        internal static void RemoveOtherParts(string full, string keep)
        {
            try
            {
                string dir = Path.GetDirectoryName(full), name = Path.GetFileName(full);
                // Matches the target name followed by a dot and anything ending in "omp-part".
                foreach (string f in Directory.GetFiles(dir, name + ".*omp-part"))
                {
                    if (keep != null && string.Equals(f, keep, StringComparison.OrdinalIgnoreCase)) continue;
                    string rest = Path.GetFileName(f).Substring(name.Length);   // ".omp-part" (old style) or ".hash.omp-part"
                    // Only two shapes are deleted: ".omp-part" right after the name, or 26
                    // characters as made by PartPath ("." + 16 hex + ".omp-part"); so
                    // "a.dds.bak.omp-part" (13 characters after the name) stays.
                    if (rest == ".omp-part" || (rest.Length == 26 && rest.EndsWith(".omp-part", StringComparison.Ordinal)))
                        File.Delete(f);
                }
            }
            catch { }
        }

        void KeepInstallerCopy(bool shortcut)
        {
            try
            {
                string own = System.Reflection.Assembly.GetExecutingAssembly().Location;
                string copy = Path.Combine(MetaDir, InstallerFile);
                // When the running file already is the copy, no copy is made, since it cannot
                // overwrite itself.
                if (!string.Equals(Path.GetFullPath(own), Path.GetFullPath(copy), StringComparison.OrdinalIgnoreCase))
                    File.Copy(own, copy, true);
                // The update shortcut points at the copy in MetaDir, so it keeps working wherever
                // the first installer was run from.
                if (shortcut) CreateShortcut("Update Orbiter OMP", copy, "", MetaDir, "Install the latest Orbiter OMP version");
            }
            catch (Exception ex) { Log("Note: could not keep a copy of the installer: " + ex.Message); }
        }

        void CreateShortcut(string name, string target, string args, string workDir, string description)
        {
            CreateShortcutIn(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                             name, target, args, workDir, description, "Desktop shortcut: ");
        }

        // target path of an existing shortcut, empty if it cannot be read
        public static string LinkTarget(string lnk)
        {
            try
            {
                // Uses the WScript.Shell COM object by late binding; any failure gives an empty
                // string, which no folder prefix matches.
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                object o = Activator.CreateInstance(t);
                object sc = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, o, new object[] { lnk });
                return ((string)sc.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.GetProperty, null, sc, null)) ?? "";
            }
            catch { return ""; }
        }

        public static string StartMenuDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), StartMenuFolder); }
        }

        string CopyExe { get { return Path.Combine(MetaDir, InstallerFile); } }

        void CreateStartMenu()
        {
            try
            {
                Directory.CreateDirectory(StartMenuDir);
                // Start menu shortcuts to Orbiter, to the installer copy and, when that folder
                // exists, to the guides.
                CreateShortcutIn(StartMenuDir, "Orbiter OMP", Path.Combine(Dir, "Orbiter.exe"), "", Dir,
                                 "Orbiter OMP (GarriTia)", "Start menu: ");
                CreateShortcutIn(StartMenuDir, "Update Orbiter OMP", CopyExe, "", MetaDir,
                                 "Install the latest Orbiter OMP version", "Start menu: ");
                string doc = Path.Combine(Dir, "OMP-Document");
                if (Directory.Exists(doc))
                    CreateShortcutIn(StartMenuDir, "Orbiter OMP guides", doc, "", doc,
                                     "How to Install and How to Connect", "Start menu: ");
                // The uninstall shortcut passes the quoted folder after /uninstall, the same
                // command as the registry's UninstallString.
                CreateShortcutIn(StartMenuDir, "Uninstall Orbiter OMP", CopyExe, "/uninstall \"" + Dir + "\"", MetaDir,
                                 "Remove Orbiter OMP from " + Dir, "Start menu: ");
            }
            catch (Exception ex) { Log("Note: could not create the Start menu folder: " + ex.Message); }
        }

        // one Windows uninstall entry (for the current user) per installation folder,
        // named after a hash of the folder path
        public static string UninstallKey(string dir)
        {
            // The path is made full, stripped of its trailing backslash and lower-cased, so the
            // same folder always gives the same key.
            string fp = Path.GetFullPath(dir).TrimEnd('\\').ToLowerInvariant();
            using (SHA256 h = SHA256.Create())
                return "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\OrbiterOMP-" + Hex(h.ComputeHash(Encoding.UTF8.GetBytes(fp))).Substring(0, 12);
        }

        void RegisterUninstall(string version, Dictionary<string, Known> st)
        {
            try
            {
                long size = 0;
                foreach (Known k in st.Values) size += k.Size;
                string fp = Path.GetFullPath(Dir).TrimEnd('\\');
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(UninstallKey(fp)))
                {
                    // The display name includes the folder path unless the folder has the name in
                    // the comparison, so several installations can be told apart.
                    k.SetValue("DisplayName", "Orbiter OMP" +
                        (String.Equals(Path.GetFileName(fp), "Orbiter-OMP-CV1.0", StringComparison.OrdinalIgnoreCase) ? "" : " (" + fp + ")"));
                    k.SetValue("DisplayVersion", version);
                    k.SetValue("Publisher", "GarriTia");
                    k.SetValue("InstallLocation", fp);
                    k.SetValue("DisplayIcon", Path.Combine(fp, "Orbiter.exe"));
                    k.SetValue("UninstallString", "\"" + CopyExe + "\" /uninstall \"" + fp + "\"");
                    k.SetValue("URLInfoAbout", "http://install-server.example:1517");
                    k.SetValue("Comments", "Orbiter Space Flight Simulator with the OMP multiplayer client");
                    k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                    // EstimatedSize is in KB as a DWORD, clamped to int.MaxValue so a huge total
                    // cannot overflow.
                    k.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, size / 1024), Microsoft.Win32.RegistryValueKind.DWord);
                    k.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord);
                    k.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
                }
            }
            catch (Exception ex) { Log("Note: could not add Orbiter OMP to the Windows Apps list: " + ex.Message); }
        }

        void CreateShortcutIn(string folder, string name, string target, string args, string workDir, string description, string logPrefix)
        {
            try
            {
                // An existing shortcut with the same name is overwritten when Save is called.
                string link = Path.Combine(folder, name + ".lnk");
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                object o = Activator.CreateInstance(t);
                object sc = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, o, new object[] { link });
                Type sct = sc.GetType();
                sct.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { target });
                sct.InvokeMember("Arguments", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { args });
                sct.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { workDir });
                sct.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { description });
                // targets that are not programs (such as folders) get Orbiter's icon
                sct.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, sc,
                                 new object[] { (target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? target : Path.Combine(Dir, "Orbiter.exe")) + ",0" });
                sct.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, sc, null);
                Log(logPrefix + name);
            }
            catch (Exception ex) { Log("Note: could not create the shortcut \"" + name + "\": " + ex.Message); }
        }
    }
}
