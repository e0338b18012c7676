/*
 * A Windows Forms window that drives one Engine. The constructor lays out the controls, and on
 * Load, Start fills the folder and server boxes and runs a first Check of the server's list.
 * Check, Install and UpdateInstaller each hand their slow part to Work, which sets busy, disables
 * the controls, runs the job on a background thread and then posts the result back to the window's
 * thread. Check fills manifest and shown, and Install reads them to build the engine's add-on
 * choice. The Pause button and the speed box act on Engine's static Paused and LimitBps, which
 * every Engine shares.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;

namespace OrbiterOMPInstaller
{
    /// <summary>
    /// The main window: install / update, verify / repair, control of a running download,
    /// the installer's own update and the last update's summary. All the work is the Engine's.
    /// </summary>
    class MainForm : Form
    {
        // set by Program after the constructor, read when the window loads
        public string UpdatedFrom, StartDir, StartServer;
        /// <summary>
        /// Read once, in the completion of a Check: it is cleared there and starts one Install /
        /// Update.
        /// </summary>
        public bool AutoUpdate;

        readonly Engine engine = new Engine();
        Manifest manifest;                                  // the list of the last check (null when none)
        /// <summary>
        /// An item's index in addonList is its index here, which both the selection handler and
        /// Install rely on, so Check clears and refills the two together.
        /// </summary>
        readonly List<Addon> shown = new List<Addon>();     // the add-ons in the order of the checked list
        /// <summary>
        /// busy runs from the start of Work until its completion on the window's thread, and every
        /// action returns early while it is set; newerInstaller only enables the Update Installer
        /// button.
        /// </summary>
        bool busy, newerInstaller;
        /// <summary>
        /// Serialises the appends to install.log, which come from the download threads as well as
        /// from the window.
        /// </summary>
        readonly object logGate = new object();

        readonly TextBox dirBox = new TextBox(), serverBox = new TextBox(), summaryBox = new TextBox(), logBox = new TextBox();
        readonly Label versionLabel = new Label(), statusLabel = new Label(), descLabel = new Label();
        readonly CheckedListBox addonList = new CheckedListBox();
        readonly CheckBox shortcutBox = new CheckBox();
        readonly NumericUpDown limitBox = new NumericUpDown();
        readonly ProgressBar bar = new ProgressBar();
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        Button checkBtn, installBtn, repairBtn, updateInstallerBtn, pauseBtn, cancelBtn;

        public MainForm()
        {
            Text = "Client Installer " + Engine.InstallerVersion;
            ClientSize = new Size(720, 660);
            Add(new Label { Text = "Install folder:" }, 12, 15, 95, 20);
            Add(dirBox, 110, 12, 480, 23);
            Add(MakeButton("Browse...", Browse), 600, 11, 108, 25);
            Add(new Label { Text = "Server:" }, 12, 45, 95, 20);
            Add(serverBox, 110, 42, 480, 23);
            checkBtn = Add(MakeButton("Check", delegate { Check(); }), 600, 41, 108, 25);
            Add(versionLabel, 12, 75, 696, 50);
            Add(new Label { Text = "Optional add-ons:" }, 12, 128, 300, 18);
            Add(addonList, 12, 148, 340, 110);
            Add(descLabel, 362, 148, 346, 110);
            addonList.CheckOnClick = true;
            // SelectedIndex is -1 when nothing is selected, which empties the description.
            addonList.SelectedIndexChanged += delegate { descLabel.Text = addonList.SelectedIndex >= 0 ? shown[addonList.SelectedIndex].Desc : ""; };
            shortcutBox.Text = "Desktop shortcut";
            shortcutBox.Checked = true;
            Add(shortcutBox, 12, 265, 200, 22);
            installBtn = Add(MakeButton("Install / Update", delegate { Install(false); }), 12, 292, 130, 28);
            repairBtn = Add(MakeButton("Verify / Repair", delegate { Install(true); }), 148, 292, 120, 28);
            updateInstallerBtn = Add(MakeButton("Update Installer", UpdateInstaller), 274, 292, 130, 28);
            // Paused is static, so it holds every download at once; Work sets it back to false
            // when a job ends, so the next job never starts paused.
            pauseBtn = Add(MakeButton("Pause", delegate { Engine.Paused = !Engine.Paused; pauseBtn.Text = Engine.Paused ? "Resume" : "Pause"; }), 410, 292, 80, 28);
            cancelBtn = Add(MakeButton("Cancel", delegate { engine.Cancel = true; }), 496, 292, 80, 28);
            Add(new Label { Text = "Limit MB/s (0 = none):" }, 12, 330, 150, 20);
            Add(limitBox, 165, 327, 80, 23);
            limitBox.DecimalPlaces = 1; limitBox.Maximum = 10000;
            // MB/s times 1048576 gives bytes per second, for example 2.5 gives 2621440 and 0 gives
            // 0. Interlocked writes the 64-bit value in one step for the threads that read it.
            limitBox.ValueChanged += delegate { Interlocked.Exchange(ref Engine.LimitBps, (long)(limitBox.Value * 1048576)); };
            Add(bar, 255, 327, 453, 23);
            // A per-mille scale: ShowProgress maps done / total onto 0..1000.
            bar.Maximum = 1000;
            Add(statusLabel, 12, 356, 696, 32);
            Add(new Label { Text = "Last update:" }, 12, 392, 300, 18);
            Add(MakeButton("Full list", FullList), 600, 388, 108, 25);
            Add(summaryBox, 12, 416, 696, 104);
            Add(logBox, 12, 526, 696, 122);
            foreach (TextBox t in new TextBox[] { summaryBox, logBox })
            {
                t.Multiline = true; t.ReadOnly = true; t.ScrollBars = ScrollBars.Vertical;
            }
            // Each edit of the folder refreshes the installed version and summary for that folder.
            // This is skipped while busy, so engine.Dir stays fixed under a running job.
            dirBox.TextChanged += delegate { if (!busy && TakeBoxes()) ShowInstalled(); };
            timer.Interval = 250;
            // The timer only runs while busy, because Buttons starts and stops it.
            timer.Tick += delegate { ShowProgress(); };
            engine.Log = Log;
            // asked on the download threads; the question is shown on the window's thread
            engine.Confirm = delegate (InstallPlan p) { return (bool)Invoke(new Func<bool>(delegate { return AskPlan(p); })); };
            // Start runs on Load, so the fields that Program sets after the constructor are
            // already in place.
            Load += delegate { Start(); };
        }

        /// <summary>
        /// Returns the control with its own type, so a button can be placed and kept in a field in
        /// one statement.
        /// </summary>
        T Add<T>(T c, int x, int y, int w, int h) where T : Control
        {
            c.SetBounds(x, y, w, h);
            Controls.Add(c);
            return c;
        }

        static Button MakeButton(string text, EventHandler click)
        {
            Button b = new Button();
            b.Text = text;
            b.Click += click;
            return b;
        }

        void Start()
        {
            string own = System.Reflection.Assembly.GetExecutingAssembly().Location;
            string ownDir = Path.GetDirectoryName(own);
            // the kept copy in <folder>\OMP-Installer works on its own folder; else the standard
            // folder name of RegisterUninstall at the root of the user's drive
            if (!string.IsNullOrEmpty(StartDir)) dirBox.Text = StartDir;
            else if (string.Equals(Path.GetFileName(ownDir), "OMP-Installer", StringComparison.OrdinalIgnoreCase)) dirBox.Text = Path.GetDirectoryName(ownDir);
            else dirBox.Text = Path.Combine(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)), "Orbiter-OMP-CV1.0");
            // A server from the command line takes precedence over the engine's current one.
            serverBox.Text = Engine.Display(StartServer ?? engine.Server);
            if (UpdatedFrom != null)
            {
                // the previous installer renamed itself to .old and is closing: delete it once it has exited
                Thread t = new Thread(delegate ()
                {
                    // A failed delete waits 500 ms and tries again, at most 20 times, so the old
                    // process gets about ten seconds to exit; a successful delete ends the loop.
                    for (int i = 0; i < 20 && File.Exists(own + ".old"); i++)
                    {
                        try { File.Delete(own + ".old"); } catch { Thread.Sleep(500); }
                    }
                });
                t.IsBackground = true; t.Start();
            }
            Buttons();
            Check();
        }

        bool TakeBoxes()
        {
            try
            {
                // Spaces are trimmed, then quotes, so a pasted "C:\Orbiter" with its quotes works.
                // GetFullPath and NormalizeServer throw on bad input, and the catch turns that
                // into the status text.
                engine.Dir = Path.GetFullPath(dirBox.Text.Trim().Trim('"'));
                engine.Server = Engine.NormalizeServer(serverBox.Text);
                return true;
            }
            catch (Exception ex) { statusLabel.Text = "Please check the folder and the server: " + ex.Message; return false; }
        }

        /// <summary>
        /// Called from the window and from the download threads. The line is written to install.log
        /// only once the OMP-Installer folder exists, and any error in writing it is ignored.
        /// </summary>
        void Log(string s)
        {
            string line = DateTime.Now.ToString("HH:mm:ss") + "  " + s + "\r\n";
            lock (logGate)
            {
                // the same form as /auto writes, once the installer's folder exists
                try
                {
                    string meta = Path.Combine(engine.Dir, "OMP-Installer");
                    if (Directory.Exists(meta)) File.AppendAllText(Path.Combine(meta, "install.log"), line);
                }
                catch { }
            }
            // BeginInvoke lets a background caller go on without waiting. Before the handle
            // exists, the line only reaches the file.
            if (IsHandleCreated) BeginInvoke((MethodInvoker)delegate { logBox.AppendText(line); });
        }

        void ShowInstalled()
        {
            string v = engine.InstalledVersion();
            versionLabel.Text = "Installed: " + (v == null ? "nothing is installed in this folder" : Manifest.VersionDate(v)) +
                "      Latest on the server: " + (manifest == null ? "not checked" : Manifest.VersionDate(manifest.Version)) +
                "\r\nThis installer: version " + Engine.InstallerVersion +
                (UpdatedFrom != null ? "\r\nThe installer was updated from version " + UpdatedFrom + " to " + Engine.InstallerVersion + "." : "");
            // LastSummary gives null when the folder has no summary, which empties the box.
            summaryBox.Text = engine.LastSummary() ?? "";
        }

        void Buttons()
        {
            foreach (Control c in new Control[] { checkBtn, installBtn, repairBtn, dirBox, serverBox, addonList }) c.Enabled = !busy;
            updateInstallerBtn.Enabled = !busy && newerInstaller;
            pauseBtn.Enabled = cancelBtn.Enabled = busy;
            // The progress display is only refreshed while a job runs.
            if (busy) timer.Start(); else timer.Stop();
        }

        void ShowProgress()
        {
            long done = engine.BytesDone, total = engine.BytesTotal;
            // while checking there are no bytes yet: files are counted instead
            if (total <= 0) { done = engine.FilesDone; total = engine.FilesTotal; }
            // For example, 3 of 8 files gives 3 * 1000 / 8 = 375. The result is clamped to
            // 0..1000, and it is 0 while neither bytes nor files are known.
            bar.Value = total > 0 ? (int)Math.Max(0, Math.Min(1000, done * 1000 / total)) : 0;
            statusLabel.Text = engine.Phase + (engine.BytesTotal > 0 ? "  " + Engine.SizeText(engine.BytesDone) + " of " + Engine.SizeText(engine.BytesTotal) : "");
        }

        // runs job on a background thread, then done on the window's thread with the error text (null when it went well)
        void Work(ThreadStart job, Action<string> done)
        {
            // This is set on the window's thread before the thread starts, so a second click
            // already finds busy set and returns.
            busy = true;
            Buttons();
            Thread t = new Thread(delegate ()
            {
                string err = null;
                try { job(); }
                catch (OperationCanceledException) { err = engine.Declined ? "Nothing was downloaded." : "Cancelled."; }
                catch (Exception ex) { err = ex.Message; }
                try
                {
                    // If the window's handle is gone, BeginInvoke throws and the catch below
                    // ignores it, so done never runs.
                    BeginInvoke((MethodInvoker)delegate
                    {
                        busy = false;
                        Engine.Paused = false;
                        pauseBtn.Text = "Pause";
                        Buttons();
                        bar.Value = 0;
                        // An error is written to the log before done shows it in the status line.
                        if (err != null) Log(err);
                        done(err);
                    });
                }
                catch (InvalidOperationException) { }   // the window was closed meanwhile
            });
            t.IsBackground = true; t.Start();
        }

        void Check()
        {
            if (busy || !TakeBoxes()) return;
            // Written by the background job and read in the completion, which Work runs only after
            // the job has ended.
            Manifest m = null;
            Work(delegate { m = engine.FetchManifest(); }, delegate (string err)
            {
                // On an error m is null, so manifest becomes null and a later Install sends no
                // add-on choice.
                manifest = m;
                shown.Clear();
                addonList.Items.Clear();
                descLabel.Text = "";
                if (m != null)
                {
                    Dictionary<string, bool> choice = engine.LoadChoice(m);
                    foreach (Addon a in m.Addons)
                    {
                        bool complete;
                        long have = engine.AddonBytesPresent(m, a, out complete);
                        shown.Add(a);
                        // The tick comes from the saved choice for that add-on id. Files present
                        // are labelled "installed" when complete and "partly installed" when only
                        // some are present.
                        addonList.Items.Add(a.Name + " (" + Engine.Gb(a.Size) + ")" + (have > 0 ? (complete ? " - installed" : " - partly installed") : ""), choice[a.Id]);
                    }
                    // This is only updated when a list arrived; after an error the last value
                    // stays.
                    newerInstaller = Engine.InstallerOutdated(m);
                    Buttons();
                }
                statusLabel.Text = err ?? "The server has version " + Manifest.VersionDate(m.Version) + ".";
                ShowInstalled();
                // One shot: the first Check that completes also starts Install / Update.
                if (AutoUpdate) { AutoUpdate = false; Install(false); }
            });
        }

        void Install(bool repair)
        {
            if (busy || !TakeBoxes()) return;
            // These fields are reset on each run so nothing carries over from the previous run.
            engine.Repair = repair;
            engine.Declined = false;
            engine.Choice = null;
            engine.RemoveIds.Clear();
            // Choice stays null when no list was checked or it had no add-ons.
            if (manifest != null && shown.Count > 0)
            {
                engine.Choice = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                List<string> names = new List<string>(), ids = new List<string>();
                for (int i = 0; i < shown.Count; i++)
                {
                    Addon a = shown[i];
                    bool on = addonList.GetItemChecked(i), complete;
                    engine.Choice[a.Id] = on;
                    // Files present are only counted for unticked add-ons; a ticked one counts as
                    // 0 and is never offered for removal.
                    long have = on ? 0 : engine.AddonBytesPresent(manifest, a, out complete);
                    if (have > 0) { names.Add("  " + a.Name + " (" + Engine.Gb(have) + ")"); ids.Add(a.Id); }
                }
                // Only Yes adds the ids to RemoveIds; No leaves the files in place and the install
                // still runs.
                if (names.Count > 0 && MessageBox.Show(this, "These add-ons are not ticked but have files in the folder:\n\n" + string.Join("\n", names.ToArray()) +
                        "\n\nRemove their files?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    engine.RemoveIds.AddRange(ids);
            }
            // Log writes install.log only when this folder exists, so creating it here makes the
            // run's lines reach the file.
            try { Directory.CreateDirectory(Path.Combine(engine.Dir, "OMP-Installer")); }   // created before Run, as /auto does
            catch (Exception ex) { statusLabel.Text = ex.Message; return; }
            // The checkbox is read here on the window's thread, before the background job starts.
            bool shortcut = shortcutBox.Checked, ok = false;
            Work(delegate { ok = engine.Run(shortcut); }, delegate (string err)
            {
                ShowInstalled();
                if (engine.SummaryText != null) summaryBox.Text = engine.SummaryText;
                // ok false with no error means the run ended but some files are still missing.
                statusLabel.Text = err ?? (ok ? "Done." : "Some files could not be downloaded: click Install / Update again to finish.");
                if (engine.NewerInstallerUrl != null) { newerInstaller = true; Buttons(); }
            });
        }

        /// <summary>
        /// Runs on the window's thread through engine.Confirm. Speed is in bytes per second, so
        /// times 8 / 1e6 gives Mbit/s, for example 2.5e6 gives 20. A speed of 0 shows that it could
        /// not be measured.
        /// </summary>
        bool AskPlan(InstallPlan p)
        {
            string t = "This download is large:\n\n";
            foreach (KeyValuePair<string, long> kv in p.Items) t += "  " + kv.Key + ": " + Engine.SizeText(kv.Value) + "\n";
            t += "\nTotal: " + Engine.SizeText(p.Total) + "\nFree on " + p.Drive + ": " + Engine.SizeText(p.Free) + "\n" +
                 (p.Speed > 0 ? "Speed: about " + (p.Speed * 8 / 1e6).ToString("0") + " Mbit/s, " + Engine.Duration(p.Estimate) : "The download speed could not be measured.") +
                 "\n\nDownload now?";
            return MessageBox.Show(this, t, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        /// <summary>
        /// Uses the checked list, or fetches one when there is none. The bytes are downloaded in
        /// the background, and the file swap runs on the window's thread once the download has
        /// succeeded.
        /// </summary>
        void UpdateInstaller(object sender, EventArgs ev)
        {
            if (busy || !TakeBoxes()) return;
            byte[] data = null;
            Manifest m = manifest;
            Work(delegate { data = engine.DownloadInstaller(m ?? engine.FetchManifest()); }, delegate (string err)
            {
                if (err != null) { statusLabel.Text = err; return; }
                try
                {
                    // a running program file can be renamed, not overwritten
                    string own = System.Reflection.Assembly.GetExecutingAssembly().Location;
                    // File.Move throws when the target exists, so a leftover .old is removed
                    // first.
                    if (File.Exists(own + ".old")) File.Delete(own + ".old");
                    File.Move(own, own + ".old");
                    File.WriteAllBytes(own, data);
                    // InstallerVersion is still this running version, passed on as the version it
                    // updated from. The folder and server carry over, and /update starts Install /
                    // Update in the new process.
                    Process.Start(own, "/updated " + Engine.InstallerVersion + " /dir \"" + engine.Dir + "\" /server \"" + engine.Server + "\" /update");
                    Close();
                }
                catch (Exception ex) { statusLabel.Text = "Could not update the installer: " + ex.Message; Log(statusLabel.Text); }
            });
        }

        void Browse(object sender, EventArgs e)
        {
            using (FolderBrowserDialog d = new FolderBrowserDialog())
            {
                // The dialog opens at the folder currently typed.
                d.SelectedPath = dirBox.Text;
                if (d.ShowDialog(this) == DialogResult.OK) dirBox.Text = d.SelectedPath;
            }
        }

        void FullList(object sender, EventArgs e)
        {
            string text;
            // If the file cannot be read, for example because it is missing, the placeholder text
            // is shown.
            try { text = File.ReadAllText(engine.LastSummaryFile); }
            catch { text = "There is no update summary in this folder yet."; }
            Form f = new Form { Text = "Full list", ClientSize = new Size(700, 500) };
            f.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, Text = text });
            // The window is modeless and owned by the main window, so the installer stays usable.
            f.Show(this);
        }
    }
}
