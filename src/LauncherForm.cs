/*
 * Runs a borderless launcher window that installs, updates, repairs and starts a game client found
 * under an install root. On first show it checks whether the configured game exe exists. If it
 * does, it runs a signed-manifest update check; if not, it works out the install size. Long work
 * runs on background threads that build an Updater and post progress and completion back to the UI
 * thread through BeginInvoke, while _busy keeps operations from overlapping. PLAY goes through
 * PlayGame, which may re-check first, restore files, or repair before it launches the client and
 * polls it with a UI timer. A separate background loop drives Discord presence until the form
 * closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Most members run on the UI thread. The exceptions are the worker delegates in BeginCheck and
/// BeginInstallInfo, PresenceLoop, and the dispose thread started in OnFormClosing.
/// </summary>
public class LauncherForm : Form
{
    /// <summary>
    /// The palette is shared by OnPaint (vertical gradient from BgTop to BgBottom), MakeButton
    /// (PanelHover as the hover colour) and the labels.
    /// </summary>
    static readonly Color BgTop = Color.FromArgb(10, 13, 18);
    static readonly Color BgBottom = Color.FromArgb(15, 24, 32);
    static readonly Color Accent = Color.FromArgb(217, 177, 59);
    static readonly Color PanelColor = Color.FromArgb(20, 28, 36);
    static readonly Color PanelHover = Color.FromArgb(28, 42, 53);
    static readonly Color TextColor = Color.FromArgb(220, 230, 242);
    static readonly Color Muted = Color.FromArgb(130, 150, 165);

    // Re-check only if a launch happens this long after the last
    // successful check.
    const int CheckFreshSeconds = 120;

    /// <summary>
    /// The reference is readonly, but the object is changed: BeginInstall and EnsureSelfInRoot
    /// overwrite installDir and save it.
    /// </summary>
    readonly LauncherConfig _cfg;
    /// <summary>
    /// This is the folder passed in at construction. SaveConfig writes launcher.ini here, while
    /// EnsureSelfInRoot writes another launcher.ini under _root.
    /// </summary>
    readonly string _exeRoot;
    /// <summary>
    /// This is the current install root. It starts from ResolveInstallRoot and changes only in
    /// BeginInstall when the player picks a different folder. GameInstalled, each new Updater and
    /// the FOLDER button all read it.
    /// </summary>
    string _root;
    /// <summary>
    /// Holds the latest Updater built by a worker and stays null until one is assigned.
    /// PlayOrPause, ShowProgress, DoRollback, SetButtons and PlayGame all read it.
    /// </summary>
    Updater _updater;
    Process _game;
    Thread _presenceThread;
    DiscordPresence _presence;
    /// <summary>
    /// It is volatile because OnFormClosing sets it on the UI thread while PresenceLoop reads it on
    /// its own thread.
    /// </summary>
    volatile bool _closed;
    /// <summary>
    /// Set when a check or install-size query starts and cleared only in EndCheck or
    /// EndInstallInfo. Most entry points return early while it is set.
    /// </summary>
    bool _busy;
    /// <summary>
    /// True from BeginInstall until EndCheck handles the result. While it is set, success reports
    /// "Install complete" and EnsureSelfInRoot(true) runs once.
    /// </summary>
    bool _installing;
    /// <summary>
    /// Marks a check that PLAY started, so that EndCheck continues into PlayGame. EndCheck reads it
    /// and clears it.
    /// </summary>
    bool _playAfterCheck;
    /// <summary>
    /// Defaults to DateTime.MinValue, so the first stale test in PlayGame sees a huge age.
    /// </summary>
    DateTime _lastCheckUtc;
    /// <summary>
    /// These are totals from BuildPlan(true). A value of zero means the size is not known yet, or
    /// nothing needs downloading, and BeginInstall then queries it again.
    /// </summary>
    long _installBytes;
    int _installFiles;

    Label _status, _versionLabel, _installPath, _badge;
    ProgressBarEx _bar;
    Button _play, _repair, _rollback, _folder, _discord, _facebook, _forum, _site, _min, _close;

    System.Windows.Forms.Timer _gameTimer;        // watches for the downloaded game client exiting
    DateTime _launchTime;    // grace period for client exe re-exec chains
    bool _watchingGame;
    bool _gameSeenRunning;   // L2.bin actually ran

    /// <summary>
    /// The constructor only builds the UI. Real work starts in the Shown handler, after the window
    /// handle exists, because the workers report back through BeginInvoke.
    /// </summary>
    public LauncherForm(LauncherConfig cfg, string root)
    {
        _cfg = cfg;
        _exeRoot = root;
        // The install root can differ from the launcher's own folder, which is why both _root and
        // _exeRoot are kept.
        _root = LauncherConfig.ResolveInstallRoot(cfg, root);

        Text = "SyvaTor Launcher";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(760, 430);
        BackColor = BgTop;
        ForeColor = TextColor;
        DoubleBuffered = true;
        Font = new Font("Segoe UI", 9F);
        // User painting with double buffering lets OnPaint draw the gradient over the whole client
        // area without flicker on resize.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

        // If icon extraction fails, the form keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        BuildControls();

        // A WinForms timer ticks on the UI thread, so PollGame can update controls directly. It is
        // started only by a successful launch in PlayGame.
        _gameTimer = new System.Windows.Forms.Timer();
        _gameTimer.Interval = 1500;
        _gameTimer.Tick += delegate { PollGame(); };

        Shown += delegate
        {
            // Installed: keep a launcher copy in the root (without touching the shortcut) and run
            // a plain check, which may offer a launcher self-update. Not installed: only compute
            // the download size, and leave it to the player to start the install.
            if (GameInstalled())
            {
                EnsureSelfInRoot(false);
                BeginCheck(false);   // self-update scan before you play
            }
            else
                BeginInstallInfo();
            // The presence loop starts in both branches; it only publishes while the game is
            // detected running.
            StartPresenceLoop();
        };
        FormClosing += OnFormClosing;
    }

    // ------------------------------------------------------------------
    // UI construction
    // ------------------------------------------------------------------

    void BuildControls()
    {
        // logo
        PictureBox logo = new PictureBox();
        logo.Location = new Point(40, 52);
        logo.Size = new Size(100, 100);
        logo.SizeMode = PictureBoxSizeMode.Zoom;
        logo.BackColor = Color.Transparent;
        // A missing resource gives a null stream and an empty logo. Decode errors are swallowed in
        // the same way.
        try
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            using (Stream s = asm.GetManifestResourceStream("emblem.png"))
                if (s != null) logo.Image = Image.FromStream(s);
        }
        catch { }
        Controls.Add(logo);

        Label title = new Label();
        title.Text = "SYVATOR";
        title.Font = new Font("Segoe UI", 26F, FontStyle.Bold);
        title.ForeColor = TextColor;
        title.BackColor = Color.Transparent;
        title.AutoSize = true;
        title.Location = new Point(172, 55);
        Controls.Add(title);

        Label tag = new Label();
        tag.Text = "Play at www.syvator.org";
        tag.Font = new Font("Segoe UI", 11F);
        tag.ForeColor = Accent;
        tag.BackColor = Color.Transparent;
        tag.AutoSize = true;
        tag.Location = new Point(176, 102);
        Controls.Add(tag);

        Label desc = new Label();
        desc.Text = "The launcher keeps your client updated and shows your game on Discord.";
        desc.ForeColor = Muted;
        desc.BackColor = Color.Transparent;
        desc.AutoSize = true;
        desc.Location = new Point(176, 128);
        Controls.Add(desc);

        // status + progress
        _status = new Label();
        _status.Text = "Starting...";
        _status.ForeColor = TextColor;
        _status.BackColor = Color.Transparent;
        _status.AutoEllipsis = true;
        _status.Location = new Point(40, 190);
        _status.Size = new Size(680, 20);
        Controls.Add(_status);

        _bar = new ProgressBarEx();
        _bar.Location = new Point(40, 212);
        _bar.Size = new Size(680, 8);
        Controls.Add(_bar);

        // click-to-change folder - only visible when the game is not installed
        _installPath = new Label();
        _installPath.ForeColor = TextColor;
        _installPath.BackColor = Color.Transparent;
        _installPath.Font = new Font("Segoe UI", 8.25F);
        _installPath.AutoEllipsis = true;
        _installPath.Location = new Point(40, 225);
        _installPath.Size = new Size(680, 15);
        _installPath.Visible = false;
        _installPath.Cursor = Cursors.Hand;
        // Clicking the folder label opens the install flow, with its folder dialog, only when idle
        // and when the exe is still missing.
        _installPath.Click += delegate { if (!_busy && !GameInstalled()) BeginInstall(); };
        Controls.Add(_installPath);

        // big buttons
        _play = MakeButton("PLAY", 40, 248, 260, 58, new Font("Segoe UI", 16F, FontStyle.Bold), Accent, Color.FromArgb(18, 15, 8));
        _play.Click += delegate { PlayOrPause(); };
        Controls.Add(_play);
        // Pressing Enter activates PLAY, so it follows the same pause/resume/play logic as a
        // click.
        AcceptButton = _play;

        _repair = MakeButton("REPAIR", 312, 248, 126, 58, new Font("Segoe UI", 9F, FontStyle.Bold), PanelColor, TextColor);
        // REPAIR doubles as INSTALL when the exe is missing. Otherwise it runs a full file check.
        _repair.Click += delegate { if (GameInstalled()) BeginCheck(true); else BeginInstall(); };
        Controls.Add(_repair);

        _rollback = MakeButton("ROLLBACK", 450, 248, 126, 58, new Font("Segoe UI", 9F, FontStyle.Bold), PanelColor, TextColor);
        // Rollback stays disabled until EndCheck or SetButtons finds that the Updater holds a
        // backup.
        _rollback.Enabled = false;
        _rollback.Click += delegate { DoRollback(); };
        Controls.Add(_rollback);

        _folder = MakeButton("FOLDER", 588, 248, 126, 58, new Font("Segoe UI", 9F, FontStyle.Bold), PanelColor, TextColor);
        // A folder path goes through OpenUrl like a link, so Process.Start opens it with the
        // shell.
        _folder.Click += delegate { OpenUrl(_root); };
        Controls.Add(_folder);

        // links row
        _discord = MakeButton("DISCORD", 40, 322, 150, 38, new Font("Segoe UI", 9F, FontStyle.Bold), PanelColor, TextColor);
        _discord.Click += delegate { OpenUrl(_cfg.discordInvite); };
        Controls.Add(_discord);

        _facebook = MakeButton("FACEBOOK", 200, 322, 150, 38, new Font("Segoe UI", 9F, FontStyle.Bold), PanelColor, TextColor);
        _facebook.Click += delegate { OpenUrl(_cfg.facebook); };
        Controls.Add(_facebook);

        _forum = MakeButton("FORUM", 360, 322, 140, 38, new Font("Segoe UI", 9F, FontStyle.Bold), PanelColor, TextColor);
        _forum.Click += delegate { OpenUrl(_cfg.forum); };
        Controls.Add(_forum);

        _site = MakeButton("WWW.SYVATOR.ORG", 510, 322, 210, 38, new Font("Segoe UI", 9F, FontStyle.Bold), PanelColor, TextColor);
        _site.Click += delegate { OpenUrl(_cfg.website); };
        Controls.Add(_site);

        // footer
        _versionLabel = new Label();
        _versionLabel.Text = "version -";
        _versionLabel.ForeColor = Muted;
        _versionLabel.BackColor = Color.Transparent;
        _versionLabel.AutoSize = true;
        _versionLabel.Location = new Point(40, 376);
        Controls.Add(_versionLabel);

        Label game = new Label();
        game.Text = "Game: " + _cfg.gameExe;
        game.ForeColor = Muted;
        game.BackColor = Color.Transparent;
        game.AutoSize = true;
        game.Location = new Point(400, 376);
        Controls.Add(game);

        _badge = new Label();
        _badge.Text = "✔ RSA-verified updates";
        _badge.ForeColor = Accent;
        _badge.BackColor = Color.Transparent;
        _badge.AutoSize = true;
        _badge.Location = new Point(596, 376);
        Controls.Add(_badge);

        // window buttons
        _min = MakeButton("–", 676, 12, 36, 28, new Font("Segoe UI", 10F, FontStyle.Bold), PanelColor, TextColor);
        _min.Click += delegate { WindowState = FormWindowState.Minimized; };
        Controls.Add(_min);

        _close = MakeButton("×", 716, 12, 36, 28, new Font("Segoe UI", 10F, FontStyle.Bold), PanelColor, TextColor);
        _close.Click += delegate { Close(); };
        Controls.Add(_close);

        // drag the window by its empty areas
        MouseDown += DragWindow;
        // Runs after every control is added. Only labels and the logo get the drag handler, so
        // buttons keep their normal click behaviour, and so does the install-folder label.
        foreach (Control c in Controls)
        {
            if (c is Label && c != _installPath) c.MouseDown += DragWindow;
            if (c == logo) c.MouseDown += DragWindow;
        }
    }

    /// <summary>
    /// Builds a flat, borderless button. UseVisualStyleBackColor is set to false so the given
    /// BackColor actually shows, and hover and press colours come from the palette.
    /// </summary>
    static Button MakeButton(string text, int x, int y, int w, int h, Font font, Color back, Color fore)
    {
        Button b = new Button();
        b.Text = text;
        b.Location = new Point(x, y);
        b.Size = new Size(w, h);
        b.Font = font;
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderSize = 0;
        b.FlatAppearance.MouseOverBackColor = PanelHover;
        b.FlatAppearance.MouseDownBackColor = Color.FromArgb(38, 55, 68);
        b.BackColor = back;
        b.ForeColor = fore;
        b.Cursor = Cursors.Hand;
        b.UseVisualStyleBackColor = false;
        return b;
    }

    [DllImport("user32.dll")]
    static extern bool ReleaseCapture();
    [DllImport("user32.dll")]
    static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

    /// <summary>
    /// Releasing mouse capture and posting a caption hit-test click makes Windows run its normal
    /// window-move loop. Without a title bar, this is how the form gets dragged.
    /// </summary>
    void DragWindow(object sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        ReleaseCapture();
        SendMessage(Handle, 0xA1, 0x2, 0); // WM_NCLBUTTONDOWN, HTCAPTION
    }

    /// <summary>
    /// Draws the gradient background, then a 1-pixel frame drawn at width-1/height-1 so its right
    /// and bottom edges fall inside the client area, then the accent line at y=170.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        using (System.Drawing.Drawing2D.LinearGradientBrush b = new System.Drawing.Drawing2D.LinearGradientBrush(
            ClientRectangle, BgTop, BgBottom, System.Drawing.Drawing2D.LinearGradientMode.Vertical))
        {
            e.Graphics.FillRectangle(b, ClientRectangle);
        }
        // frame + accent line under the title
        using (Pen frame = new Pen(Color.FromArgb(30, 44, 54), 1))
            e.Graphics.DrawRectangle(frame, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using (Pen p = new Pen(Accent, 2))
            e.Graphics.DrawLine(p, 40, 170, 120, 170);
    }

    // ------------------------------------------------------------------
    // Async check / install work
    // ------------------------------------------------------------------

    void BeginCheck(bool repair, bool playAfter = false)
    {
        // A second call while any operation is running is dropped without feedback.
        if (_busy) return;
        _busy = true;
        // EndCheck reads this to decide whether to launch the game afterwards.
        _playAfterCheck = playAfter;
        _bar.Value = 0;
        // Disables PLAY, REPAIR, FOLDER and ROLLBACK. ShowProgress later re-enables PLAY alone as
        // PAUSE or RESUME.
        SetButtons(false);
        if (repair) SetStatus("Checking all files...");
        else if (playAfter) SetStatus("Checking for updates before start...");
        else SetStatus("Checking for updates...");
        Logger.Write(repair ? "Repair started" : "Update check started");

        // Each run builds a fresh Updater bound to the current _root. It is stored in _updater
        // before Run, so PlayOrPause can pause or resume it while it downloads.
        Thread worker = new Thread(delegate()
        {
            Updater u = new Updater(_root, _cfg.manifestUrl, _cfg.signatureUrl);
            _updater = u;
            u.Log += Logger.Write;
            // Progress events arrive on the worker thread and are posted to the UI thread. If the
            // form is already gone, the BeginInvoke exception is swallowed.
            u.Progress += delegate(UpdateProgress p) { try { BeginInvoke((MethodInvoker)delegate { ShowProgress(p); }); } catch { } };
            string err;
            // repair=true is the "Checking all files" pass; err is filled when ok is false.
            bool ok = u.Run(repair, out err);
            _updater = u;
            try { BeginInvoke((MethodInvoker)delegate { EndCheck(ok, err); }); } catch { }
        });
        // The worker is a background thread, so it does not keep the process alive after the
        // window closes.
        worker.IsBackground = true;
        worker.Start();
    }

    void ShowProgress(UpdateProgress p)
    {
        Updater upd = _updater;
        // Paused is taken from either the live Updater flag or the flag in the event, so a late
        // event cannot hide a pause.
        bool paused = (upd != null && upd.Paused) || p.Paused;
        if (paused)
        {
            // While paused, PLAY becomes RESUME so the same button restarts the download.
            SetStatus(p.Text.Length > 0 ? "Paused - " + p.Text : "Paused");
            _play.Enabled = true;   // allow PLAY = RESUME while paused
            _play.Text = "RESUME";
        }
        else
        {
            if (p.Text.Length > 0)
            {
                string s = p.Text;
                // Speed appears only above 1 byte/s with a known overall total, and the ETA only
                // when it is positive.
                if (p.Speed > 1.0 && p.OverallTotal > 0)
                {
                    s += "  -  " + FormatSpeed(p.Speed);
                    if (p.EtaSeconds > 0) s += "  -  " + FormatEta(p.EtaSeconds);
                }
                SetStatus(s);
            }
            // any download in progress (after a resume included) -> PLAY pauses it
            if (p.Speed > 1.0)
            {
                _play.Enabled = true;
                if (_play.Text != "PAUSE") _play.Text = "PAUSE";
            }
        }
        // Overall progress is preferred, with per-file progress as a fallback. For example, 300 of
        // 1200 bytes gives a value of 0.25.
        if (p.OverallTotal > 0) _bar.Value = (float)p.OverallDone / p.OverallTotal;
        else if (p.FileTotal > 0) _bar.Value = (float)p.FileDone / p.FileTotal;
        else _bar.Value = 0;
    }

    static string FormatSpeed(double bytesPerSecond)
    {
        // At or above 1 MiB/s the unit is MB/s, so 1,572,864 gives "1.5 MB/s". Below that it is
        // KB/s, so 512,000 gives "500 KB/s".
        if (bytesPerSecond >= 1024.0 * 1024.0)
            return string.Format("{0:0.0} MB/s", bytesPerSecond / (1024.0 * 1024.0));
        return string.Format("{0:0} KB/s", bytesPerSecond / 1024.0);
    }

    static string FormatEta(int seconds)
    {
        // 3725 seconds gives "1:02:05 left" and 125 seconds gives "2:05 left".
        if (seconds >= 3600)
            return string.Format("{0}:{1:00}:{2:00} left", seconds / 3600, (seconds / 60) % 60, seconds % 60);
        return string.Format("{0}:{1:00} left", seconds / 60, seconds % 60);
    }

    void PlayOrPause()
    {
        Updater upd = _updater;
        // PLAY toggles pause only while a check is running and its Updater reports active. In
        // every other case it goes to PlayGame, which itself refuses while busy.
        if (_busy && upd != null && upd.IsActive)
        {
            if (upd.Paused)
            {
                upd.Resume();
                _play.Text = "PAUSE";
                SetStatus("Resuming...");
            }
            else
            {
                upd.Pause();
                _play.Text = "RESUME";
                SetStatus("Paused - press RESUME to continue");
            }
            return;
        }

        PlayGame();
    }

    void EndCheck(bool ok, string error)
    {
        // The flag is captured and cleared first, so a later check started from here begins with a
        // clean flag.
        bool toPlay = _playAfterCheck;
        _playAfterCheck = false;
        // A successful check refreshes the timestamp, and so does a failed one made for PLAY, so
        // the next PLAY starts the game instead of checking again. After a failed plain check the
        // next PLAY still counts as stale.
        if (ok || toPlay) _lastCheckUtc = DateTime.UtcNow;
        // _busy is cleared before the PlayGame call at the end, because PlayGame returns early
        // while busy.
        _busy = false;
        SetButtons(true);
        if (ok)
        {
            // "?" appears when the check succeeded but no manifest object is available.
            string ver = (_updater != null && _updater.Manifest != null) ? _updater.Manifest.version : "?";
            if (GameInstalled())
            {
                _play.Text = "PLAY";
                // WasVersionUpdated also records the version, so it must run once per success. A
                // second call would always report no change.
                bool updated = WasVersionUpdated(ver);
                SetStatus(_installing ? "Install complete - version " + ver :
                          (updated ? "Updated to version " + ver : "Ready - version " + ver));
                _versionLabel.Text = "version " + ver;
                ShowInstallPath(false);
                Logger.Write((updated ? "Updated to version " : "Up to date: ") + ver);
                // Only a completed install copies the launcher into the new root and refreshes the
                // desktop shortcut.
                if (_installing)
                {
                    _installing = false;
                    EnsureSelfInRoot(true);
                    Logger.Write("Install complete");
                }
                // silent self-update only on a plain check
                if (!toPlay && _updater != null && _updater.Manifest != null)
                    BeginLauncherUpdate(_updater.Manifest);
            }
            else
            {
                _installing = false;
                _play.Text = "INSTALL";
                SetStatus("Install did not finish - press INSTALL to retry.");
                ShowInstallPath(true);
            }
        }
        else
        {
            _installing = false;
            _play.Text = GameInstalled() ? "PLAY" : "INSTALL";
            // A failed check on an installed game is not blocking: PLAY stays usable.
            if (GameInstalled())
                SetStatus("Update check failed: " + error + " - you can still play.");
            else
            {
                SetStatus("Install failed: " + error + " - press INSTALL to retry.");
                ShowInstallPath(true);
            }
            Logger.Write("Check failed: " + error);
        }
        // Rollback is enabled only when the latest Updater holds a backup.
        _rollback.Enabled = _updater != null && _updater.HasBackup();
        // A full bar on success, an empty bar on failure.
        _bar.Value = ok ? 1 : 0;

        // the "this check was for starting the game" path continues to PlayGame. A failed check
        // that loaded the manifest stops here, as PlayGame could start the same check again.
        if (toPlay && !_closed && GameInstalled() && (ok || _updater == null || _updater.Manifest == null))
            PlayGame();
    }

    bool GameInstalled()
    {
        // Forward slashes in the configured exe path become backslashes. Any path exception counts
        // as not installed.
        try { return File.Exists(Path.Combine(_root, _cfg.gameExe.Replace('/', '\\'))); }
        catch { return false; }
    }

    // true only when a previous DIFFERENT version was seen before - first
    // install and plain re-runs do not trigger "Updated to version X"
    bool WasVersionUpdated(string version)
    {
        // Example: the file holds "1.2" and the new version is "1.3", giving true with the file
        // rewritten to "1.3". A missing or empty file gives false. If the .l2launcher folder is
        // absent, the write throws and the result is false.
        string seen = Path.Combine(_root, ".l2launcher", "version.seen");
        try
        {
            string prev = File.Exists(seen) ? File.ReadAllText(seen).Trim() : null;
            File.WriteAllText(seen, version);
            return !string.IsNullOrEmpty(prev) && prev != version;
        }
        catch { return false; }
    }

    void BeginInstallInfo()
    {
        // Follows the same busy rule as BeginCheck and disables buttons until EndInstallInfo.
        if (_busy) return;
        _busy = true;
        _bar.Value = 0;
        SetButtons(false);
        _play.Text = "INSTALL";
        SetStatus("Checking install size...");
        ShowInstallPath(true);
        // The root is captured at start, so the worker plans for that folder even if _root changes
        // later.
        string target = _root;
        Thread worker = new Thread(delegate()
        {
            Updater u = null;
            try
            {
                u = new Updater(target, _cfg.manifestUrl, _cfg.signatureUrl);
                u.Log += Logger.Write;
                u.Progress += delegate(UpdateProgress p) { try { BeginInvoke((MethodInvoker)delegate { ShowProgress(p); }); } catch { } };
                string sigErr;
                // Without a valid signed manifest there is nothing to plan. The signature error is
                // reported instead.
                if (!u.LoadSignedManifest(out sigErr))
                {
                    try { BeginInvoke((MethodInvoker)delegate { EndInstallInfo(u, sigErr); }); } catch { }
                    return;
                }
                // Sums the planned file sizes. For a fresh folder this is the full download.
                List<FileEntry> plan = u.BuildPlan(true);
                long bytes = 0;
                foreach (FileEntry f in plan) bytes += f.size;
                // These fields are written on the worker and read in EndInstallInfo, which runs
                // after BeginInvoke posts it.
                _installBytes = bytes;
                _installFiles = plan.Count;
                // _updater is replaced only when planning succeeded.
                _updater = u;
                try { BeginInvoke((MethodInvoker)delegate { EndInstallInfo(u, null); }); } catch { }
            }
            catch (Exception ex)
            {
                // u may still be null here; EndInstallInfo does not touch u when an error is
                // given.
                try { BeginInvoke((MethodInvoker)delegate { EndInstallInfo(u, ex.Message); }); } catch { }
            }
        });
        worker.IsBackground = true;
        worker.Start();
    }

    void EndInstallInfo(Updater u, string error)
    {
        _busy = false;
        _bar.Value = 0;
        SetButtons(true);
        _play.Text = "INSTALL";
        // SetButtons(true) re-enabled everything, but PLAY is switched off again because the
        // manifest is unreachable. REPAIR stays on, and its click leads back to BeginInstall and a
        // retry of the size query.
        if (error != null)
        {
            // manifest not reachable -> this install is impossible right now
            _play.Enabled = false;
            SetStatus("Game not installed - cannot reach update server: " + error);
            Logger.Write("Install info failed: " + error);
        }
        else
        {
            _versionLabel.Text = "version " + u.Manifest.version;
            // An empty plan means the files already match, so PLAY is offered instead of INSTALL.
            if (_installBytes <= 0)
            {
                // nothing to download - the client is most likely already here
                _play.Text = "PLAY";
                SetStatus("Game appears installed - press PLAY.");
                ShowInstallPath(false);
            }
            else
            {
                // Example: 5,368,709,120 bytes across 812 files is shown as "5.0 GB to download
                // (812 files)".
                SetStatus(string.Format("Game not installed - {0:0.0} GB to download ({1} files)",
                    _installBytes / (1024.0 * 1024.0 * 1024.0), _installFiles));
                ShowInstallPath(true);
                Logger.Write("Install plan: " + _installFiles + " file(s), " + _installBytes + " bytes");
            }
        }
    }

    void ShowInstallPath(bool show)
    {
        _installPath.Visible = show;
        if (show) _installPath.Text = "Install folder: " + _root;
    }

    void BeginInstall()
    {
        if (_busy)
        {
            SetStatus("Please wait for the current operation to finish.");
            return;
        }
        // A zero size means it is unknown, or nothing is needed, so the size is queried again
        // instead of opening the dialog.
        if (_installBytes <= 0)
        {
            BeginInstallInfo();   // size not known yet / retry
            return;
        }
        // show requirements + let the player pick the folder
        string folder;
        // The dialog receives the current root and sizes, and returns the folder the player
        // confirmed.
        using (InstallFolderDialog dlg = new InstallFolderDialog(_root, _installBytes, _installFiles))
        {
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            folder = dlg.SelectedFolder;
        }
        string err;
        // A failed check is shown in the status line, the log and a warning box, and the install
        // does not start.
        if (!CheckTarget(folder, out err))
        {
            Logger.Write("Install blocked: " + err);
            SetStatus(err);
            MessageBox.Show(this, err, "SyvaTor Launcher", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Only a genuinely different folder changes _root and is saved to launcher.ini next to the
        // launcher.
        if (!SamePath(folder, _root))
        {
            _root = folder;
            _cfg.installDir = folder;
            SaveConfig();
            Logger.Write("Install folder selected: " + folder);
            ShowInstallPath(true);
        }
        Logger.Write("Install started: " + _installFiles + " file(s), " + _installBytes + " bytes into " + _root);
        _installing = true;
        // The install itself is a full repair pass into the empty root. _installing makes EndCheck
        // report it as an install.
        BeginCheck(true, false);
    }

    bool CheckTarget(string folder, out string error)
    {
        error = null;
        if (string.IsNullOrEmpty(folder)) { error = "Please choose an install folder."; return false; }
        try
        {
            // Creating the folder, then writing and deleting a probe file, shows that the folder
            // can actually be written.
            Directory.CreateDirectory(folder);
            string probe = Path.Combine(folder, ".l2write");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
        }
        catch (Exception ex)
        {
            error = "Cannot write to this folder:\n\n" + folder + "\n\n" + ex.Message;
            return false;
        }
        long free = FreeSpace(folder);
        // Adds 512 MiB of margin. For example, 2 GiB of files need 2.5 GiB free.
        long needed = _installBytes + (512L << 20); // files + ~0.5 GB working room
        // A free-space value of 0 means FreeSpace failed, and it does not block the install.
        if (free > 0 && free < needed)
        {
            error = string.Format("Not enough free disk space on {0}.\n\nNeeded: {1:0.0} GB\nFree: {2:0.0} GB\n\nPick another folder or free some space.",
                Path.GetPathRoot(folder), needed / (1024.0 * 1024.0 * 1024.0), free / (1024.0 * 1024.0 * 1024.0));
            return false;
        }
        return true;
    }

    static long FreeSpace(string folder)
    {
        // Any failure (an odd path, an unavailable drive) returns 0, which CheckTarget treats as
        // unknown.
        try { return new DriveInfo(Path.GetPathRoot(folder)).AvailableFreeSpace; }
        catch { return 0; }
    }

    static bool SamePath(string a, string b)
    {
        try
        {
            // Full paths with trailing separators removed are compared case-insensitively, so
            // "C:\Game\" matches "c:\game". Any exception counts as different.
            string pa = Path.GetFullPath(a).TrimEnd('\\', '/');
            string pb = Path.GetFullPath(b).TrimEnd('\\', '/');
            return string.Equals(pa, pb, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    void SaveConfig()
    {
        // Saves next to the launcher, not under _root. A failure is only logged.
        try { _cfg.Save(Path.Combine(_exeRoot, "launcher.ini")); }
        catch (Exception ex) { Logger.Write("Config save failed: " + ex.Message); }
    }

    // Once the game lives somewhere else, keep the launcher with it: a copy
    // in the install folder (plus updated launcher.ini + shortcut). Every
    // later self-update then lands where the player actually plays.
    void EnsureSelfInRoot(bool updateShortcut)
    {
        try
        {
            string self = Application.ExecutablePath;
            string dir = Path.GetDirectoryName(self);
            // Running from the install root already means there is nothing to copy or save.
            if (SamePath(dir, _root)) return;     // exe is already in the folder
            Directory.CreateDirectory(_root);
            string target = Path.Combine(_root, Path.GetFileName(self));
            // skip the copy when the same version is already there
            bool same = false;
            // Compares file hashes, so an identical copy is not rewritten. A hash failure leaves
            // same false and the copy is attempted.
            try
            {
                if (File.Exists(target))
                    same = string.Equals(Updater.HashFile(target), Updater.HashFile(self),
                                         StringComparison.OrdinalIgnoreCase);
            }
            catch { }
            if (!same)
            {
                try
                {
                    File.Copy(self, target, true);
                    Logger.Write("Launcher copied into install folder: " + target);
                }
                catch (Exception fileEx)
                {
                    Logger.Write("Launcher copy into install folder failed: " + fileEx.Message);
                    // With the copy failed, the shortcut step points at the running exe instead.
                    target = self;   // stay where we are
                }
            }
            _cfg.installDir = _root;
            _cfg.Save(Path.Combine(_root, "launcher.ini"));   // remembered even if the copy failed
            // The shortcut is refreshed only when the caller asks for it and the chosen exe
            // exists.
            if (updateShortcut && File.Exists(target))
                DesktopShortcut.Ensure(_root, target);
        }
        catch (Exception ex)
        {
            Logger.Write("Launcher copy into install folder failed: " + ex.Message);
        }
    }

    void BeginLauncherUpdate(Manifest m)
    {
        // A self-update needs a launcher entry with both a URL and a SHA-256.
        if (m == null || m.launcher == null) return;
        LauncherInfo li = m.launcher;
        if (string.IsNullOrEmpty(li.url) || string.IsNullOrEmpty(li.sha256)) return;

        string self = Application.ExecutablePath;
        try
        {
            // A matching hash means this exe is already current. If hashing fails, the update is
            // skipped without comment.
            if (string.Equals(Updater.HashFile(self), li.sha256, StringComparison.OrdinalIgnoreCase)) return;
        }
        catch { return; }

        // This modal prompt blocks the UI thread until the player answers.
        DialogResult dr = MessageBox.Show(this,
            "A new launcher version is available. Update and restart now?",
            "SyvaTor Launcher", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (dr != DialogResult.Yes) return;

        try
        {
            SetStatus("Downloading launcher update...");
            string tmp = self + ".new";
            // The caller passes _updater.Manifest, so _updater is set here. The download goes to a
            // ".new" file beside the exe.
            _updater.DownloadFile(li.url, tmp);
            string h = Updater.HashFile(tmp);
            // The downloaded file must hash to the manifest value, or it is deleted and the update
            // fails.
            if (!string.Equals(h, li.sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(tmp);
                throw new Exception("Launcher checksum mismatch.");
            }
            // Windows allows renaming a running exe: move the new one into
            // place, start it, and quit.
            string oldFile = self + ".old";
            // A leftover ".old" file is removed first, because File.Move fails when the target
            // exists.
            try { if (File.Exists(oldFile)) File.Delete(oldFile); } catch { }
            // The running exe is renamed aside. If the new file cannot be moved in, the old one is
            // moved back before rethrowing, so the exe path is never left empty.
            File.Move(self, oldFile);
            try
            {
                File.Move(tmp, self);
            }
            catch
            {
                File.Move(oldFile, self);
                throw;
            }
            Logger.Write("Launcher updated, restarting");
            // Starts the replaced exe at the same path and ends this process at once.
            Process.Start(self);
            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            Logger.Write("Launcher update failed: " + ex.Message);
            SetStatus("Launcher update failed: " + ex.Message);
        }
    }

    void DoRollback()
    {
        // Rolls back only when idle and after an Updater has run.
        if (_busy || _updater == null) return;
        if (MessageBox.Show(this, "Restore the files from before the last update?", "Rollback",
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        // n is the number of restored files. Zero means there was nothing to restore.
        int n = _updater.Rollback();
        SetStatus(n > 0 ? "Rollback restored " + n + " file(s). Run REPAIR to re-check." : "Nothing to roll back.");
        // After one rollback the button stays off until a later check finds a new backup.
        _rollback.Enabled = false;
    }

    void PlayGame()
    {
        // Called directly, and also from EndCheck after a play-check has cleared _busy.
        if (_busy)
        {
            SetStatus("Please wait for the update to finish.");
            return;
        }
        // Without the exe, PLAY turns into the install flow, including the folder dialog.
        if (!GameInstalled())
        {
            BeginInstall();   // no game yet - PLAY turns into installing it
            return;
        }

        // Re-check with a fresh signed manifest when the last successful
        // check is older than CheckFreshSeconds.
        bool stale = _updater != null && _updater.Manifest != null &&
                     (DateTime.UtcNow - _lastCheckUtc).TotalSeconds > CheckFreshSeconds;
        if (stale)
        {
            BeginCheck(false, true);
            return;
        }

        {
            string exe = Path.Combine(_root, _cfg.gameExe.Replace('/', '\\'));
            if (!File.Exists(exe))
            {
                SetStatus("Game not found: " + _cfg.gameExe + " - run REPAIR.");
                return;
            }
            // missing client defaults are restored before start
            if (_updater != null && _updater.Manifest != null)
            {
                // Missing defaults trigger a plain play-check, which restores them and then
                // continues into PlayGame.
                string defBad = _updater.CheckMissingDefaults();
                if (defBad != null)
                {
                    Logger.Write("Missing client default: " + defBad + " - restoring before start");
                    SetStatus("Restoring " + defBad + "...");
                    BeginCheck(false, true);
                    return;
                }
                // Failed critical files trigger a full repair without playAfter, so the player
                // presses PLAY again once it is done.
                string bad = _updater.CheckCriticalFiles();
                if (bad != null)
                {
                    Logger.Write("Integrity check failed: " + bad);
                    SetStatus("Integrity check failed: " + bad + " - repairing...");
                    BeginCheck(true);
                    return;
                }
            }
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = exe;
                psi.WorkingDirectory = Path.GetDirectoryName(exe);
                // With shell execute on, the client starts through the shell in its own folder.
                psi.UseShellExecute = true;
                _game = Process.Start(psi);
                if (_game == null) throw new Exception("Process did not start.");
                // Records the launch time for the grace period in PollGame, and resets the
                // seen-running flag for this launch.
                _launchTime = DateTime.UtcNow;
                _watchingGame = true;
                _gameSeenRunning = false;
                _gameTimer.Start();
                SetStatus("Game running - good luck!");
                _play.Enabled = false;
                _play.Text = "RUNNING";
                Logger.Write("Game started, pid " + _game.Id);
                // The launcher minimizes while the game runs. OnGameExit and OnGameFailedToStart
                // restore it.
                WindowState = FormWindowState.Minimized;
            }
            catch (Exception ex)
            {
                Logger.Write("Game start failed: " + ex.Message);
                SetStatus("Cannot start game: " + ex.Message);
            }
        }
    }

    void PollGame()
    {
        // Running is decided by GameLocator scanning for the configured exe under _root, not from
        // the _game handle, so re-executed processes still count.
        bool running = IsGameRunning();
        if (running)
        {
            // The flag turns true once the client binary itself is seen. This separates a real
            // session from an instant exit.
            if (!_gameSeenRunning && GameLocator.IsBinRunning(_root, _cfg.gameExe))
                _gameSeenRunning = true;
        }
        else
        {
            // grace period: the client may re-exec through a setup exe first
            if ((DateTime.UtcNow - _launchTime).TotalSeconds < 25) return;
            // The timer stops once the game has been gone past the grace period. For example, an
            // exit at 10 s keeps polling until 25 s have passed since launch.
            _gameTimer.Stop();
            // _watchingGame makes the exit or failure handler run only once per launch.
            if (_watchingGame)
            {
                _watchingGame = false;
                if (_gameSeenRunning) OnGameExit();
                else OnGameFailedToStart();
            }
        }
    }

    // L2.bin was never seen running: antivirus is the usual cause.
    void OnGameFailedToStart()
    {
        // The log line carries the folder so the player can add it to antivirus exclusions.
        Logger.Write("Game never started (L2.bin did not run) - antivirus is the usual cause; folder: " + _root);
        SetStatus("Client closed at once - antivirus? Add the game folder to exceptions, then press REPAIR.");
        _play.Enabled = true;
        _play.Text = "PLAY";
        // Restores and focuses the window so the message is seen.
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    bool IsGameRunning()
    {
        // Shared by PollGame on the UI thread and PresenceLoop on its own thread.
        return GameLocator.IsRunning(_root, _cfg.gameExe);
    }

    void OnGameExit()
    {
        // Resets PLAY and brings the launcher back after a normal game session.
        Logger.Write("Game exited");
        SetStatus("Game closed.");
        _play.Enabled = true;
        _play.Text = "PLAY";
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    // ------------------------------------------------------------------
    // Discord presence
    // ------------------------------------------------------------------

    void StartPresenceLoop()
    {
        // An empty app id turns presence off and no thread is started.
        if (string.IsNullOrEmpty(_cfg.discordAppId.Trim()))
        {
            Logger.Write("Discord presence disabled (discord_app_id empty in launcher.ini)");
            return;
        }
        // A background thread, so it never blocks process exit.
        _presenceThread = new Thread(PresenceLoop);
        _presenceThread.IsBackground = true;
        _presenceThread.Start();
    }

    void PresenceLoop()
    {
        string appId = _cfg.discordAppId.Trim();
        // _closed is checked once per cycle, so after closing the loop may sleep up to 30 s more
        // before it ends.
        while (!_closed)
        {
            bool running = false;
            try
            {
                running = IsGameRunning();
                if (running)
                {
                    // The presence client is created lazily, the first time the game is seen
                    // running.
                    if (_presence == null) _presence = new DiscordPresence(appId);
                    if (!_presence.IsConnected)
                    {
                        // Connection is retried each cycle while the game runs and presence is not
                        // connected.
                        if (_presence.Connect())
                            Logger.Write("Discord presence connected");
                    }
                    if (_presence.IsConnected)
                        _presence.SetActivity("SyvaTor", "Play www.syvator.org", "Play", _cfg.website, _cfg.discordLargeImage, "SyvaTor");
                }
                else if (_presence != null && _presence.IsConnected)
                {
                    // When the game stops, the activity is cleared but the connection is kept for
                    // the next session.
                    _presence.Clear();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and the loop keeps polling.
                Logger.Write("Presence error: " + ex.Message);
            }
            // poll every 4 s while the game is not running, every 30 s while it is
            Thread.Sleep(running ? 30000 : 4000);
        }
    }

    // ------------------------------------------------------------------
    // Events
    // ------------------------------------------------------------------

    void OnFormClosing(object sender, FormClosingEventArgs e)
    {
        // _closed is set first, so the presence loop stops at its next check.
        _closed = true;
        try { _gameTimer.Stop(); } catch { }
        bool running = false;
        try { running = IsGameRunning(); } catch { }
        if (running)
            Logger.Write("Launcher closed while the game is running - Discord status will stop");
        DiscordPresence p = _presence;
        // The field is cleared before disposing, so the loop does not reuse a disposed client.
        _presence = null;
        if (p != null)
        {
            // Disposal runs on a background thread, so closing the window does not wait for it.
            Thread t = new Thread(delegate() { try { p.Dispose(); } catch { } });
            t.IsBackground = true;
            t.Start();
        }
    }

    void SetStatus(string text)
    {
        // Must run on the UI thread; worker results reach it through BeginInvoke.
        _status.Text = text;
    }

    void SetButtons(bool enabled)
    {
        _play.Enabled = enabled;
        _repair.Enabled = enabled;
        _folder.Enabled = enabled;
        // Enabling the buttons still leaves ROLLBACK off unless the current Updater holds a
        // backup.
        _rollback.Enabled = enabled && _updater != null && _updater.HasBackup();
    }

    void OpenUrl(string url)
    {
        // Handles both links and folder paths through the shell. Failures are only logged.
        try { Process.Start(url); }
        catch (Exception ex) { Logger.Write("Open failed: " + ex.Message); }
    }
}
