/*
 * Runs the launcher window: it checks and applies game updates, shows live side panels, and starts
 * the game client. The constructor wires a stage control to the form's state through delegates, so
 * the stage reads fresh values every time it asks. OnShown starts the background panel loading and
 * runs the updater on a worker thread; the updater's progress comes back to the UI thread through
 * BeginInvoke, and Finish turns the outcome into a status message and enables Play. Launch
 * prepares settings, music and an optional full-screen helper, starts the client, hides the window
 * and polls until the client exits before closing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace GardaLin.Launcher
{
    // All UI runs on one thread: the updater reports progress through
    // BeginInvoke and never touches a control.
    sealed class LauncherForm : Form
    {
        /// <summary>
        /// Shared palette: Back and Fore are the window's background and text colours, and Gold is
        /// the accent colour used for button borders.
        /// </summary>
        internal static readonly Color Back = Color.FromArgb(24, 20, 16);
        internal static readonly Color Gold = Color.FromArgb(230, 190, 100);
        internal static readonly Color Fore = Color.FromArgb(225, 220, 210);

        readonly Label status = new Label();
        readonly ProgressBar bar = new ProgressBar();
        readonly Button play = new Button();
        /// <summary>
        /// These are fixed for the form's lifetime; clientDir is the base for every game path and
        /// for both process working directories.
        /// </summary>
        readonly string clientDir, selfExe, updateUrl;
        /// <summary>
        /// When true, the updater is not allowed to replace the launcher executable, so a
        /// relaunched copy cannot restart itself in a loop.
        /// </summary>
        readonly bool restarted;
        readonly string[] args;
        /// <summary>
        /// These stay null until their background fetch finishes. The stage reads them through
        /// delegates on each query, so the panels appear once the data arrives.
        /// </summary>
        VoteProgress vote;
        LoginStreak streak;
        DoubleExpEvent doubleExp;
        Image announceImage;
        string announceUrl;
        /// <summary>
        /// Starts from defaults so the contest panel has data before the fetch finishes, and for
        /// guest installs, which never fetch.
        /// </summary>
        ContestInfo contest = ContestInfo.Defaults();
        /// <summary>
        /// Set once the client starts. A non-null gameWatch marks that a launch has already
        /// happened.
        /// </summary>
        Process game;
        Timer gameWatch;
        readonly Button playFull = new Button();
        /// <summary>
        /// Read from the game's setup file in the constructor and written back by SaveFullScreen
        /// just before launch.
        /// </summary>
        bool fullScreen = true;

        /// <summary>
        /// Return values are ignored, so an attribute the system does not support fails silently.
        /// </summary>
        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        /// <summary>
        /// These read and write one key in the game's INI file. They are only called inside try
        /// blocks.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        static extern int GetPrivateProfileInt(string section, string key, int def, string file);
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        static extern bool WritePrivateProfileString(string section, string key, string value, string file);

        public LauncherForm(string clientDir, string selfExe, string updateUrl,
                            bool restarted, string[] args)
        {
            this.clientDir = clientDir;
            this.selfExe = selfExe;
            this.updateUrl = updateUrl;
            this.restarted = restarted;
            this.args = args;
            Text = "RalmeNia";
            // If the icon cannot be extracted, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(selfExe); } catch { }
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            // Sizes below are in 96-DPI units and are scaled up on denser screens; for example,
            // 600x548 becomes 900x822 at 144 DPI.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            ClientSize = new Size(600, 548);
            BackColor = Back;
            Font = new Font("Segoe UI", 9f);

            status.Text = "Starting…";
            bar.Style = ProgressBarStyle.Marquee;
            play.Click += (s, e) => Launch();
            playFull.Click += (s, e) => Launch();
            // The launcher window mirrors the game's first-run choice.
            fullScreen = ReadFullScreen();

            // The stage fills the form and draws the whole interface. It asks for state through
            // the delegates below and raises click events back to the form.
            LauncherStage stage = new LauncherStage { Dock = DockStyle.Fill };
            // While a double-EXP event runs, the stage's status line shows the
            // boost for 5 seconds out of every 10.
            stage.StatusText = delegate
            {
                // Worked case: at second 37, 37/5 is 7 and 7%2 is 1, so the boost shows; at second
                // 12, 12/5 is 2, so the status text shows. The boost never replaces status while
                // Play is disabled.
                string boost = doubleExp != null ? doubleExp.Notice : null;
                return (!play.Enabled || string.IsNullOrEmpty(boost)
                        || DateTime.Now.Second / 5 % 2 != 1)
                    ? status.Text : boost;
            };
            // -1 tells the stage the bar is in marquee mode and has no percentage to draw.
            stage.Percent = () => bar.Style == ProgressBarStyle.Marquee ? -1 : bar.Value;
            stage.PlayEnabled = () => play.Enabled;
            stage.PlayClicked += () => Launch();
            stage.FullScreen = () => fullScreen;
            stage.FullScreenToggled += () => { fullScreen = !fullScreen; };
            stage.Announce = () => announceImage;
            // Optional rail picture: --announce-test <file>, else the image the
            // website advertises
            for (int i = 0; i + 1 < args.Length; i++)
            {
                // The loop stops one short of the end, so the flag always has a following value;
                // if the flag repeats, the last readable file wins.
                if (args[i] == "--announce-test")
                {
                    try
                    {
                        // Copying into a new Bitmap lets the file-backed image be disposed and
                        // release the file.
                        using (Image t = Image.FromFile(args[i + 1]))
                            announceImage = new Bitmap(t);
                    }
                    catch { }
                }
            }
            // announceUrl is set only together with a downloaded image, so otherwise the click
            // falls back to the main site.
            stage.AnnounceClicked += delegate { OpenSite(announceUrl ?? "https://game-site.example/"); };
            stage.VoteClicked += () => OpenSite("https://game-site.example/vote.html");
            stage.ReferClicked += () => OpenSite("https://game-site.example/refer.html");
            stage.Vote = () => vote;
            stage.Streak = () => streak;
            stage.DoubleExp = () => doubleExp;
            stage.AuctionClicked += () => OpenSite("https://game-site.example/auction.html");
            stage.StreakClicked += () => OpenSite("https://game-site.example/faq.html#daily-rewards");
            stage.Contest = () => contest;
            stage.ContestClicked += () => OpenSite("https://game-site.example/contest.html");
            Controls.Add(stage);
            // Dark title bar to match the launcher body
            // (Windows 11+; silently ignored elsewhere).
            HandleCreated += delegate { ApplyTitleBar(); };
            // Enter = Play
            KeyPreview = true;
            // Visible stops Enter from launching once the window is hidden during play.
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return && play.Enabled && Visible)
                    Launch();
            };
            // Play stays off until Finish reports the update result.
            SetPlayEnabled(false);
        }

        /// <summary>
        /// Gives a button the flat dark look with a gold border and matching accessibility
        /// metadata.
        /// </summary>
        static void StyleButton(Button b, string text, Rectangle r)
        {
            b.Text = text;
            b.Bounds = r;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = Gold;
            b.BackColor = Color.FromArgb(60, 45, 25);
            b.ForeColor = Color.White;
            b.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
            b.UseVisualStyleBackColor = false;
            // screen readers announce the button text
            b.AccessibleName = text;
            b.AccessibleRole = AccessibleRole.PushButton;
        }

        /// <summary>
        /// Keeps both play buttons in step. The stage and the Enter key both read play.Enabled.
        /// </summary>
        void SetPlayEnabled(bool on)
        {
            play.Enabled = on;
            playFull.Enabled = on;
        }

        /// <summary>
        /// The catch also covers systems where the DWM library or entry point cannot be loaded.
        /// </summary>
        void ApplyTitleBar()
        {
            try
            {
                int dark = 1;
                DwmSetWindowAttribute(Handle, 20, ref dark, 4);      // immersive dark mode
                int capBg = 0x2C1408;                                 // caption background (0x00BBGGRR)
                int capFg = 0xFFDC8F;                                 // caption text
                int border = 0xFFD06F;                                // window border
                DwmSetWindowAttribute(Handle, 35, ref capBg, 4);
                DwmSetWindowAttribute(Handle, 36, ref capFg, 4);
                DwmSetWindowAttribute(Handle, 34, ref border, 4);
            }
            catch { }
        }

        /// <summary>
        /// Shell execution hands the address to the default browser; any failure is only reported
        /// to the user.
        /// </summary>
        void OpenSite(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception e)
            {
                MessageBox.Show(this, "Couldn't open " + url + ": " + e.Message,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// async void is used so the form can await the update without blocking; continuations
        /// resume on the UI thread.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // events, contest, vote progress and streak load in the background
            LoadVoteProgress();
            // r is always assigned by one of three paths: a rejected address, the updater's
            // result, or an exception from the updater.
            UpdateResult r;
            Uri check;
            if (!Uri.TryCreate(updateUrl, UriKind.Absolute, out check) || !Updater.IsAllowedUrl(check))
            {
                r = UpdateResult.Of(UpdateOutcome.Failed,
                    "update address must be https (or http on localhost): " + updateUrl);
            }
            else
            {
                Updater updater = new Updater(clientDir, updateUrl, selfExe,
                                              !restarted /*a relaunched copy doesn't replace itself again*/);
                // This runs on the worker thread, so it never touches controls directly.
                // BeginInvoke throws InvalidOperationException if the handle is gone during close,
                // and that is swallowed.
                updater.Progress = (text, pct) =>
                {
                    try
                    {
                        if (!IsDisposed)
                            BeginInvoke(new Action(() => ShowProgress(text, pct)));
                    }
                    catch (InvalidOperationException) { }
                };
                try
                {
                    // A crash inside updater.Run is turned into a Failed result so Finish still
                    // enables Play.
                    r = await System.Threading.Tasks.Task.Run(() => updater.Run());
                }
                catch (Exception ex)
                {
                    r = UpdateResult.Of(UpdateOutcome.Failed, ex.Message);
                }
            }
            // The form can be closed while the update runs; Finish is skipped then.
            if (!IsDisposed) Finish(r);
        }

        /// <summary>
        /// Downloads a picture with 8-second timeouts and returns null on any failure.
        /// </summary>
        static Image DownloadImage(string url)
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Timeout = 8000;
                req.ReadWriteTimeout = 8000;
                req.UserAgent = "GardaLinLauncher";
                using (WebResponse resp = req.GetResponse())
                using (Stream s = resp.GetResponseStream())
                using (MemoryStream ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    // The limit is 4096*1024 = 4,194,304 bytes; an empty body is also rejected.
                    if (ms.Length == 0 || ms.Length > 4096 * 1024) return null;
                    ms.Position = 0;
                    using (Image tmp = Image.FromStream(ms))
                        return new Bitmap(tmp);   // detach from the stream
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Runs the panel fetches one after another. Each awaited task does its network work off
        /// the UI thread, and each result is stored back on the UI thread.
        /// </summary>
        async void LoadVoteProgress()
        {
            DoubleExpEvent ev = await System.Threading.Tasks.Task.Run(() => DoubleExpEvent.Fetch());
            if (!IsDisposed) doubleExp = ev;

            // An image supplied with --announce-test takes precedence, so the download happens
            // only when none was given.
            if (ev != null && ev.AnnounceImage != null && announceImage == null)
            {
                Image fetched = await System.Threading.Tasks.Task.Run(() => DownloadImage(ev.AnnounceImage));
                if (!IsDisposed && fetched != null)
                {
                    announceImage = fetched;
                    announceUrl = ev.AnnounceUrl;
                }
            }

            // Without an account only the event and picture load; the contest, vote and streak
            // panels keep their initial values.
            string account = VoteProgress.ReadAccount(clientDir);
            if (account == null) return;   // guest install
            ContestInfo c = await System.Threading.Tasks.Task.Run(() => ContestInfo.Fetch());
            if (!IsDisposed && c != null) contest = c;
            VoteProgress p = await System.Threading.Tasks.Task.Run(() => VoteProgress.Fetch(account));
            if (!IsDisposed) vote = p;
            LoginStreak s = await System.Threading.Tasks.Task.Run(() => LoginStreak.Fetch(account));
            if (!IsDisposed) streak = s;
        }

        /// <summary>
        /// Called on the UI thread through BeginInvoke from the updater's progress callback.
        /// </summary>
        void ShowProgress(string text, int pct)
        {
            status.Text = text;
            if (pct < 0)
            {
                bar.Style = ProgressBarStyle.Marquee;
            }
            else
            {
                bar.Style = ProgressBarStyle.Continuous;
                // Out-of-range values are clamped, so 130 shows as 100; negative values never
                // reach here because they select marquee mode.
                bar.Value = Math.Max(0, Math.Min(100, pct));
            }
        }

        /// <summary>
        /// Starts with a full bar; outcomes that mean nothing was applied reset it to 0.
        /// </summary>
        void Finish(UpdateResult r)
        {
            bar.Style = ProgressBarStyle.Continuous;
            bar.Value = 100;
            switch (r.Outcome)
            {
                case UpdateOutcome.RestartForSelfUpdate:
                    status.Text = "Launcher updated, restarting…";
                    // relaunch with the same arguments and --updated added once
                    IEnumerable<string> reArgs = args.Where(a => a != "--updated")
                                                     .Concat(new[] { "--updated" });
                    try
                    {
                        // Example: arguments "--x" and "--updated" restart as "--x --updated", so
                        // the flag appears exactly once however many restarts occur.
                        Process.Start(new ProcessStartInfo(selfExe,
                                      string.Join(" ", reArgs.Select(Quote)))
                              { WorkingDirectory = clientDir, UseShellExecute = false });
                        // Play stays disabled because this path returns before SetPlayEnabled and
                        // the form closes.
                        Close();
                    }
                    catch (Exception e)
                    {
                        status.Text = "Couldn't restart the launcher (" + e.Message +
                                      "). You can still play.";
                        SetPlayEnabled(true);
                        play.Focus();
                    }
                    // Returns early so Play is enabled only by the catch path above.
                    return;
                case UpdateOutcome.UpToDate:
                    status.Text = "Your game is up to date.";
                    break;
                case UpdateOutcome.Updated:
                    // patches pulled in: show exactly what got fetched
                    status.Text = "Update complete: " + r.FilesUpdated + (r.FilesUpdated == 1 ? " file" : " files")
                                + " updated." + (r.FilesFailed > 0
                                    ? " " + r.FilesFailed + (r.FilesFailed == 1 ? " file" : " files")
                                      + " couldn't be downloaded right now - the launcher tries again next time. "
                                      + "You can still play." : "");
                    break;
                case UpdateOutcome.Offline:
                    bar.Value = 0;
                    status.Text = "Couldn't reach the update server, so updates were skipped. " +
                                  "You can still play.";
                    break;
                case UpdateOutcome.NotWritable:
                    bar.Value = 0;
                    status.Text = "Can't update: this game folder can't be written to. " +
                                  "Move the game folder out of Program Files (for example to " +
                                  "C:\\Games) to get updates. You can still play.";
                    break;
                case UpdateOutcome.GameRunning:
                    status.Text = "The game is already running, so updates were skipped.";
                    break;
                // Without the client there is nothing to launch, so this case returns with Play
                // still disabled.
                case UpdateOutcome.NoGame:
                    bar.Value = 0;
                    status.Text = "Conquer.exe was not found. Put RalmeNia.exe in " +
                                  "the game folder, next to Conquer.exe.";
                    return;
                default:
                    bar.Value = 0;
                    status.Text = "Update failed (" + r.Message + "). You can still play.";
                    break;
            }
            // Every outcome that breaks out of the switch leaves the game playable.
            SetPlayEnabled(true);
            play.Focus();
        }

        /// <summary>
        /// Quotes an argument that is empty or contains a space, tab or double quote, and escapes
        /// inner quotes with a backslash; for example, C:\My Games becomes "C:\My Games".
        /// </summary>
        static string Quote(string a)
        {
            return a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0
                ? a : "\"" + a.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Paths are rebuilt from clientDir on every call.
        /// </summary>
        string SetupIni { get { return Path.Combine(clientDir, "ini", "GameSetup.Ini"); } }

        bool ReadFullScreen()
        {
            // A missing key returns -1, so only a stored 2 means windowed; any other value means
            // full screen.
            try { return GetPrivateProfileInt("ScreenMode", "ScreenModeRecord", -1, SetupIni) != 2; }
            catch { return true; }   // default matches the client: fullscreen
        }

        void SaveFullScreen()
        {
            // Writes 3 for full screen and 2 for windowed, the same values ReadFullScreen
            // interprets.
            try { WritePrivateProfileString("ScreenMode", "ScreenModeRecord", fullScreen ? "3" : "2", SetupIni); }
            catch { }
        }

        // Random login song: copies one of sound/login/*.mp3 over sound/music.mp3.
        // Skips the file already installed so a quick quit-and-relaunch still
        // picks a different song.
        void PickLoginMusic()
        {
            try
            {
                string dir = Path.Combine(clientDir, "sound", "login");
                string target = Path.Combine(clientDir, "sound", "music.mp3");
                if (!Directory.Exists(dir)) return;
                string[] songs = Directory.GetFiles(dir, "*.mp3");
                if (songs.Length == 0) return;
                // Songs are compared by file size only; -1 means no installed song, so every file
                // qualifies.
                long current = File.Exists(target) ? new FileInfo(target).Length : -1;
                // Example: with music.mp3 at 5,000,000 bytes and songs of 5,000,000 and 4,200,000
                // bytes, only the 4,200,000-byte song can be chosen.
                string[] fresh = songs.Where(s => new FileInfo(s).Length != current).ToArray();
                if (fresh.Length == 0) fresh = songs;   // a lone song gets replayed
                File.Copy(fresh[new Random().Next(fresh.Length)], target, true);
            }
            catch { }                                   // keep whatever music.mp3 is there
        }

        void Launch()
        {
            // never start a second game
            if (gameWatch != null)
                return;

            // The order matters: the old helper is stopped, settings and music are written, and
            // the helper is started, all before the client reads its files.
            string exe = Path.Combine(clientDir, "Conquer.exe");
            try
            {
                // a Magpie left running from an earlier session goes first
                StopMagpie();
                // Saved first so the client starts in the mode the toggle shows.
                SaveFullScreen();
                PickLoginMusic();
                // The helper runs only in full-screen mode and only if its executable is present.
                if (fullScreen) StartMagpie(exe);
                // With shell execution, Process.Start can return null; WaitForGame then falls back
                // to looking for the process by name.
                Process p = Process.Start(new ProcessStartInfo(exe, "cou_launcher")
                {
                    WorkingDirectory = clientDir,
                    UseShellExecute = true
                });
                WaitForGame(p);
            }
            catch (Exception e)
            {
                MessageBox.Show(this, "Couldn't start the game: " + e.Message,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // Stay hidden until the client exits, then close. Without a process
        // handle, any running Conquer process counts as the game.
        void WaitForGame(Process p)
        {
            // game keeps the handle so OnFormClosed can dispose it.
            game = p;
            Hide();     // never leave the launcher in front of the game
            // This is a Windows Forms timer, so Tick runs on the UI thread and may close the form
            // directly.
            gameWatch = new Timer();
            gameWatch.Interval = 1000;
            // Polls once a second; closing the form ends the launcher after the client exits.
            gameWatch.Tick += (s, e) =>
            {
                if (GameStillRunning())
                    return;
                // Stopping first keeps Tick from firing again while the form closes.
                gameWatch.Stop();
                // restore the display mode only once no client is left running
                if (!AnyConquerRunning()) DisplayMode.RestoreIfChanged();
                // Closing from Tick is the only path that ends the launcher after a launch.
                Close();
            };
            gameWatch.Start();
        }

        /// <summary>
        /// The process handle is preferred; the name search covers a null handle and a HasExited
        /// call that throws.
        /// </summary>
        bool GameStillRunning()
        {
            if (game == null)
                return AnyConquerRunning();
            // HasExited can throw when the process cannot be queried, so the name search is the
            // fallback.
            try { return !game.HasExited; }
            catch (Exception) { return AnyConquerRunning(); }
        }

        /// <summary>
        /// Each handle is disposed at once; only the count is needed.
        /// </summary>
        static bool AnyConquerRunning()
        {
            Process[] client = Process.GetProcessesByName("Conquer");
            foreach (Process c in client) c.Dispose();
            return client.Length > 0;
        }

        // Release the timer and the client handle when the form goes away.
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The timer and process handle are released here because the form owns them.
            if (gameWatch != null) gameWatch.Dispose();
            if (game != null) game.Dispose();
            base.OnFormClosed(e);
        }

        // Kills a running Magpie, but only the copy this install placed in
        // <client>\Magpie.
        void StopMagpie()
        {
            // Both paths are normalised with GetFullPath and compared case-insensitively, so
            // differing spellings of the same path still match.
            string mp = Path.GetFullPath(Path.Combine(clientDir, @"Magpie\Magpie.exe"));
            foreach (Process m in Process.GetProcessesByName("Magpie"))
            {
                try
                {
                    // MainModule can throw for processes the launcher cannot inspect; those are
                    // skipped.
                    if (string.Equals(Path.GetFullPath(m.MainModule.FileName), mp,
                                      StringComparison.OrdinalIgnoreCase))
                    {
                        m.Kill();
                        // Waiting up to 3 seconds gives the killed process time to release
                        // config.json before StartMagpie rewrites it.
                        m.WaitForExit(3000);
                    }
                }
                catch (Exception)
                {
                    // process exited, or no rights over it
                }
                finally
                {
                    m.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns false only when the helper executable is missing. A missing template just keeps
        /// the existing config.
        /// </summary>
        bool StartMagpie(string gameExe)
        {
            string dir = Path.Combine(clientDir, "Magpie");
            string exe = Path.Combine(dir, "Magpie.exe");
            string tpl = Path.Combine(dir, @"config\config.template.json");
            if (!File.Exists(exe))
                return false;
            if (File.Exists(tpl))
            {
                try
                {
                    // fill __GAME_PATH__ with this install's exe (JSON-escaped) and
                    // write config.json
                    string cfg = File.ReadAllText(tpl);
                    // Serialize yields a quoted, escaped string literal; for example,
                    // C:\Games\Conquer.exe becomes "C:\\Games\\Conquer.exe".
                    string gp = new JavaScriptSerializer().Serialize(Path.GetFullPath(gameExe));
                    // The replaced token includes its surrounding quotes, so the serialized
                    // literal replaces the whole placeholder value.
                    cfg = cfg.Replace("\"__GAME_PATH__\"", gp);
                    // UTF8Encoding(false) writes the file without a byte-order mark.
                    File.WriteAllText(Path.Combine(dir, @"config\config.json"), cfg,
                                      new System.Text.UTF8Encoding(false));
                }
                catch (IOException) { /* locked by a running Magpie: keep the last config */ }
                catch (UnauthorizedAccessException) { /* ditto */ }
            }
            // leave a Magpie alone if it's already up
            if (Process.GetProcessesByName("Magpie").Length == 0)
                Process.Start(new ProcessStartInfo(exe, "-t")
                              { WorkingDirectory = clientDir, UseShellExecute = true });
            // true is returned even when an already-running helper with the same process name is
            // left in place.
            return true;
        }
    }
}
