/*
 * Runs a borderless launcher window for the game. On first start it asks for an install folder and
 * saves that folder under local app data. On every start it fetches a tab-separated manifest, then
 * checks each listed file's size and SHA-256 hash against the disk on a worker thread. Files that
 * don't match are downloaded to temporary files, and each one replaces the original only after its
 * hash matches; then the game executable starts. Background work reaches the controls only by
 * queueing delegates onto the form's thread. Failures pass through Explain to a two-button prompt
 * whose retry reruns the whole check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ShopTownInstaller
{
    // Launcher: checks the CDN manifest and verifies every file on disk against it by hash,
    // downloads only what's missing/changed, then launches the game.
    internal class MainForm : Form
    {
        // light palette
        static readonly Color BgColor = Color.FromArgb(219, 238, 251);
        static readonly Color BorderColor = Color.FromArgb(125, 176, 214);
        /// <summary>
        /// Internal rather than private, so code outside this class can reuse these colours; the
        /// others stay private to the form.
        /// </summary>
        internal static readonly Color TrackColor = Color.FromArgb(188, 219, 242);
        internal static readonly Color AccentA = Color.FromArgb(250, 204, 21);   // bright yellow, readable dark text
        internal static readonly Color AccentB = Color.FromArgb(253, 224, 71);
        static readonly Color AccentText = Color.FromArgb(146, 94, 4);  // dark amber accent on light
        static readonly Color TextBright = Color.FromArgb(20, 36, 56);
        static readonly Color TextDim = Color.FromArgb(62, 92, 122);

        /// <summary>
        /// siteRoot is the host the manifest is read from; cdnRoot is the host build files are
        /// downloaded from, with no trailing slash in either.
        /// </summary>
        string siteRoot;
        string cdnRoot;
        /// <summary>
        /// Set when --cdn was given, so a later --site cannot overwrite the file host.
        /// </summary>
        bool cdnPinned = false;
        bool noLaunch;

        Label titleLabel, statusLabel, detailLabel, closeLabel;
        ProgressStrip progress;

        // install-location setup panel (first run only)
        Panel setupPanel;
        TextBox pathBox;
        Button browseBtn, installBtn;

        // error-recovery buttons
        Button btnPrimary, btnSecondary;
        /// <summary>
        /// The handler currently attached to each prompt button, remembered so RewireClick can
        /// detach it before attaching a new one.
        /// </summary>
        EventHandler primaryHandler, secondaryHandler;

        [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int val, int size);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool ReleaseCapture();
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        // the test copy overrides these via --site/--cdn; production defaults are the domains
        string ManifestUrl { get { return siteRoot + "/build_manifest.txt"; } }
        /// <summary>
        /// Ends in a slash because FileUrl appends the escaped relative path directly.
        /// </summary>
        string BuildBaseUrl { get { return cdnRoot + "/build/"; } }

        /// <summary>
        /// Per-user location, so each Windows account keeps its own saved install folder.
        /// </summary>
        static string ConfigDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ShopTown"); } }
        static string ConfigFile { get { return Path.Combine(ConfigDir, "install_path.txt"); } }

        public MainForm(string[] args)
        {
            siteRoot = "https://shoptown.example";
            cdnRoot = "https://cdn-shoptown.example";
            // --cdn is read in a separate first pass so argument order doesn't matter: "--site A
            // --cdn B" and "--cdn B --site A" both give site A and files from B, while "--site A"
            // alone uses A for both.
            for (int i = 0; i < args.Length; i++) {
                if (args[i] == "--cdn" && i + 1 < args.Length) { cdnRoot = args[i + 1].TrimEnd('/'); cdnPinned = true; }
            }
            for (int i = 0; i < args.Length; i++) {
                // Trailing slashes are trimmed so ManifestUrl and BuildBaseUrl don't produce a
                // double slash.
                if (args[i] == "--site" && i + 1 < args.Length) { siteRoot = args[i + 1].TrimEnd('/'); if (!cdnPinned) cdnRoot = siteRoot; }
                if (args[i] == "--no-launch") noLaunch = true;
            }
            Text = "ShopTown";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(480, 240);
            BackColor = BgColor;
            DoubleBuffered = true;
            Font = new Font("Segoe UI", 9F);
            BuildUi();
            // The check starts only once the form is on screen, so the window is visible while the
            // manifest is fetched.
            Shown += delegate { RunFlow(); };
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The return code is ignored and any exception swallowed, so this styling call can
            // never stop the form from opening.
            try { int v = 2; DwmSetWindowAttribute(Handle, 33, ref v, 4); } catch { } // round corners on Win11
        }

        void BuildUi()
        {
            titleLabel = new Label() { Text = "SHOP TOWN", Font = new Font("Segoe UI Semibold", 17F, FontStyle.Bold), ForeColor = TextBright, AutoSize = true, Location = new Point(28, 26) };
            Controls.Add(titleLabel);
            var brand = new Label() { Text = "SYVITRA STUDIO", Font = new Font("Segoe UI", 10F, FontStyle.Bold), ForeColor = AccentText, AutoSize = true, Location = new Point(32, 62) };
            Controls.Add(brand);
            // Placed 32 pixels from the right edge of the client area, which is why ClientSize is
            // set before BuildUi runs.
            closeLabel = new Label() { Text = "✕", Font = new Font("Segoe UI", 10F), ForeColor = TextDim, AutoSize = true, Location = new Point(ClientSize.Width - 32, 12), Cursor = Cursors.Hand };
            closeLabel.Click += delegate { Close(); };
            closeLabel.MouseEnter += delegate { closeLabel.ForeColor = TextBright; };
            closeLabel.MouseLeave += delegate { closeLabel.ForeColor = TextDim; };
            Controls.Add(closeLabel);
            statusLabel = new Label() { Text = "Checking for updates", Font = new Font("Segoe UI", 10.5F), ForeColor = TextBright, AutoSize = true, Location = new Point(30, 122) };
            Controls.Add(statusLabel);
            // Fixed, right-aligned bounds beside the status line; ShowPrompt moves it and
            // HidePrompt puts it back to exactly these values.
            detailLabel = new Label() { Text = "", Font = new Font("Segoe UI", 8.5F), ForeColor = TextDim, AutoSize = false, TextAlign = ContentAlignment.MiddleRight, Bounds = new Rectangle(230, 124, 220, 18) };
            Controls.Add(detailLabel);
            progress = new ProgressStrip { Bounds = new Rectangle(30, 155, 420, 8) };
            Controls.Add(progress);

            // first-run install location picker — sits on top of the progress area, replaced when the launcher starts working
            setupPanel = new Panel { Bounds = new Rectangle(0, 100, ClientSize.Width, 140), BackColor = BgColor, Visible = false };
            var setupLabel = new Label() { Text = "Choose where to install ShopTown:", Font = new Font("Segoe UI", 9.5F), ForeColor = TextBright, AutoSize = true, Location = new Point(30, 4) };
            setupPanel.Controls.Add(setupLabel);
            pathBox = new TextBox() { Bounds = new Rectangle(30, 30, 330, 26), BackColor = TrackColor, ForeColor = TextBright, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 9.5F) };
            pathBox.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Games", "ShopTown");
            setupPanel.Controls.Add(pathBox);
            browseBtn = MakeButton("Browse…", false);
            browseBtn.Bounds = new Rectangle(368, 29, 82, 27);
            browseBtn.Click += delegate {
                using (var fb = new FolderBrowserDialog { Description = "Choose the folder ShopTown will be installed into." })
                {
                    // An unusable typed path can make this assignment throw; the dialog then just
                    // opens at its default folder.
                    try { fb.SelectedPath = pathBox.Text; } catch { }
                    // A subfolder is appended, so choosing a parent such as Documents installs
                    // into a dedicated folder inside it.
                    if (fb.ShowDialog(this) == DialogResult.OK) pathBox.Text = Path.Combine(fb.SelectedPath, "ShopTown");
                }
            };
            setupPanel.Controls.Add(browseBtn);
            installBtn = MakeButton("Install", true);
            installBtn.Bounds = new Rectangle(30, 72, 420, 34);
            installBtn.Click += delegate { BeginInstallFromSetup(); };
            setupPanel.Controls.Add(installBtn);
            Controls.Add(setupPanel);

            // Created with no text or handler; ShowPrompt fills both each time an error needs a
            // choice.
            btnPrimary = MakeButton("", true);
            btnPrimary.Bounds = new Rectangle(30, 185, 205, 32);
            btnPrimary.Visible = false;
            Controls.Add(btnPrimary);
            btnSecondary = MakeButton("", false);
            btnSecondary.Bounds = new Rectangle(245, 185, 205, 32);
            btnSecondary.Visible = false;
            Controls.Add(btnSecondary);

            // The form background and the three labels all start a window drag, since there is no
            // title bar to grab.
            MouseDown += DragWindow;
            titleLabel.MouseDown += DragWindow;
            brand.MouseDown += DragWindow;
            statusLabel.MouseDown += DragWindow;
        }

        Button MakeButton(string text, bool accent)
        {
            var b = new Button();
            b.Text = text;
            b.FlatStyle = FlatStyle.Flat;
            // Accent buttons are filled yellow with a matching border; plain ones use the track
            // colour with the blue border.
            b.FlatAppearance.BorderColor = accent ? AccentA : BorderColor;
            b.FlatAppearance.BorderSize = 1;
            b.BackColor = accent ? AccentA : TrackColor;
            b.ForeColor = TextBright;
            b.Font = new Font("Segoe UI Semibold", 9.5F, FontStyle.Bold);
            b.Cursor = Cursors.Hand;
            b.FlatAppearance.MouseOverBackColor = accent ? AccentB : BorderColor;
            return b;
        }

        void DragWindow(object sender, MouseEventArgs e)
        {
            // Only the left button drags; mouse capture is released first, then the message is
            // sent to this form's own handle.
            if (e.Button == MouseButtons.Left) { ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Width and height minus one keep the right and bottom edges of the 1-pixel frame
            // inside the client area.
            using (var p = new Pen(BorderColor)) e.Graphics.DrawRectangle(p, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }

        // ---------------------------------------------------------------- top-level flow

        async void RunFlow()
        {
            var saved = LoadConfig();
            // A missing, unreadable or blank config file counts as first run.
            if (saved == null) { ShowSetup(); return; } // first run — wait for the player to pick a install location
            await CheckAndLaunch(saved);
        }

        void ShowSetup()
        {
            statusLabel.Visible = false;
            detailLabel.Visible = false;
            progress.Visible = false;
            setupPanel.Visible = true;
        }

        async void BeginInstallFromSetup()
        {
            var path = pathBox.Text.Trim();
            // A blank box ignores the click and leaves the setup panel open.
            if (path.Length == 0) return;
            // GetFullPath turns a relative entry into an absolute one; if it can't be resolved or
            // created, a warning appears and setup stays open.
            try { path = Path.GetFullPath(path); Directory.CreateDirectory(path); }
            catch (Exception ex) { MessageBox.Show(this, "Can't use that folder:\r\n" + ex.Message, "ShopTown", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // Saved before any download, so the next start skips setup even if this install fails.
            SaveConfig(path);
            setupPanel.Visible = false;
            statusLabel.Visible = true;
            detailLabel.Visible = true;
            progress.Visible = true;
            await CheckAndLaunch(path);
        }

        async Task CheckAndLaunch(string installPath)
        {
            // Also the Retry entry point: each call starts over from the manifest, and files
            // already downloaded now pass verification and are skipped.
            SetStatus("Checking for updates", "");
            progress.Indeterminate = true;

            string manifestText;
            List<ManifestEntry> manifest;
            try
            {
                // The tick count makes each request URL unique, alongside the no-cache header that
                // FetchStringAsync sets.
                manifestText = await FetchStringAsync(ManifestUrl + "?t=" + DateTime.UtcNow.Ticks);
                manifest = ParseManifest(manifestText);
                // An empty manifest is treated as a failure; otherwise an empty list would mean
                // zero needed files and launch as up to date.
                if (manifest.Count == 0) throw new InvalidDataException("The update manifest is empty.");
            }
            catch (Exception ex)
            {
                OnManifestFailed(installPath, ex);
                return;
            }

            SetStatus("Verifying installation", "");
            var total = manifest.Count;
            // hashing every file on disk takes a few seconds — keep the UI able to move meanwhile
            var needed = await Task.Run(delegate
            {
                // Runs on a thread-pool thread, so controls are touched only through UI, which
                // queues each update onto the form's thread.
                var todo = new List<ManifestEntry>();
                int i = 0;
                foreach (var entry in manifest)
                {
                    // An entry whose path is rejected gets null and is counted as needed; the
                    // download loop then throws for it.
                    var local = SafeLocalPath(installPath, entry.RelPath);
                    bool ok = false;
                    if (local != null && File.Exists(local))
                    {
                        var fi = new FileInfo(local);
                        // The cheap size check comes first, so only files with the right length
                        // are hashed.
                        if (fi.Length == entry.Size)
                            ok = string.Equals(HashFile(local), entry.Hash, StringComparison.OrdinalIgnoreCase);
                    }
                    if (!ok) todo.Add(entry);
                    i++;
                    // A per-iteration copy, because the queued delegate runs later, when i may
                    // already have advanced.
                    int d = i;
                    UI(delegate { detailLabel.Text = string.Format("{0} / {1} files", d, total); });
                }
                return todo;
            });

            if (needed.Count == 0)
            {
                Launch(installPath, "Up to date");
                return;
            }

            // Sum of manifest sizes of the needed files only, used as the denominator of the
            // progress bar.
            long totalBytes = needed.Sum(x => x.Size);
            // Counts as an install only when every entry failed verification, for example an empty
            // folder; otherwise it is an update.
            bool isInstall = (needed.Count == manifest.Count);
            SetStatus(isInstall ? "Installing ShopTown" : "Updating ShopTown", "");
            progress.Indeterminate = false;
            progress.Value = 0;

            try
            {
                await Task.Run(delegate
                {
                    long done = 0;
                    for (int i = 0; i < needed.Count; i++)
                    {
                        var entry = needed[i];
                        var local = SafeLocalPath(installPath, entry.RelPath);
                        if (local == null) throw new InvalidDataException("Unsafe path in manifest: " + entry.RelPath);
                        Directory.CreateDirectory(Path.GetDirectoryName(local));
                        // idx and baseBytes freeze this file's position and starting byte count
                        // for the callbacks, which run while the loop variables keep changing.
                        int idx = i;
                        long baseBytes = done;
                        UI(delegate
                        {
                            statusLabel.Text = string.Format("Downloading  {0} / {1}", idx + 1, needed.Count);
                            detailLabel.Text = FileNameOf(entry.RelPath);
                        });
                        DownloadWithVerify(entry, local, delegate(long got)
                        {
                            // Bytes of finished files plus this file's progress: with 10 MB done,
                            // 2 MB of the current file received and 40 MB in total, the bar shows
                            // 0.3.
                            long cur = baseBytes + got;
                            UI(delegate { progress.Value = (double)cur / totalBytes; detailLabel.Text = string.Format("{0}  —  {1} / {2}", FileNameOf(entry.RelPath), Mb(cur), Mb(totalBytes)); });
                        });
                        // Advances by the manifest size, not the bytes received; a file whose hash
                        // didn't match has already thrown by this point.
                        done += entry.Size;
                    }
                });
            }
            catch (Exception ex)
            {
                progress.Indeterminate = false;
                SetStatus(Explain(ex, "Download failed", out string detail), "");
                // Retry reruns the full check rather than resuming, so files that completed before
                // the failure are kept and skipped.
                ShowPrompt("Retry", async delegate { HidePrompt(); await CheckAndLaunch(installPath); }, "Exit", delegate { Close(); });
                // Set after ShowPrompt has moved the label, because SetStatus just emptied it.
                detailLabel.Text = detail;
                return;
            }

            progress.Value = 1;
            Launch(installPath, isInstall ? "Installed" : "Updated");
        }

        // ---------------------------------------------------------------- error recovery

        void OnManifestFailed(string installPath, Exception ex)
        {
            // Entered when the manifest can't be fetched, can't be parsed or is empty.
            progress.Indeterminate = false;
            SetStatus(Explain(ex, "Couldn't check for updates", out string detail), "");
            // can't reach the CDN: if the game is already installed, offer to play anyway; otherwise the game can't start at all
            string exe = Path.Combine(installPath, "ShopTown.exe");
            // Only the executable's presence is checked here; its other files are not verified
            // before playing offline.
            if (File.Exists(exe))
                ShowPrompt("Play anyway", delegate { HidePrompt(); Launch(installPath, "Playing offline"); }, "Exit", delegate { Close(); });
            else
                ShowPrompt("Retry", async delegate { HidePrompt(); await CheckAndLaunch(installPath); }, "Exit", delegate { Close(); });
            detailLabel.Text = detail;
        }

        /// <summary>Maps whatever broke this launch to one plain line for the player, plus the raw cause as a second line.</summary>
        static string Explain(Exception ex, string fallback, out string detail)
        {
            // Default second line: the exception message on one line, cut to 70 characters; the
            // branches below can replace it.
            detail = Shorten(ex.Message, 70);

            // Find walks the InnerException chain, so a WebException wrapped in another exception
            // is still recognised.
            var wex = Find<WebException>(ex);
            if (wex != null)
            {
                // When the server did answer, the HTTP status code decides the message and the
                // transport status is not consulted.
                if (wex.Response is HttpWebResponse hr)
                {
                    int code = (int)hr.StatusCode;
                    detail = string.Format("Server returned {0} ({1})", code, hr.StatusDescription);
                    if (code == 404) return "Update not published yet — try again in a minute";
                    if (code >= 500) return "Update server is having trouble — try again soon";
                    return "Update server refused the request";
                }
                switch (wex.Status)
                {
                    case WebExceptionStatus.NameResolutionFailure: return "No internet connection";
                    case WebExceptionStatus.ConnectFailure: return "Can't reach the update server";
                    case WebExceptionStatus.Timeout: return "Connection timed out — check your internet";
                    case WebExceptionStatus.TrustFailure:
                    case WebExceptionStatus.SecureChannelFailure:
                        detail = "This is usually a wrong date/time on this PC"; return "Secure connection failed";
                    case WebExceptionStatus.ProxyNameResolutionFailure: return "Proxy error — check your network settings";
                    default: return "Connection lost — check your internet and retry";
                }
            }
            // Socket errors without a WebException around them get the same message as a lost
            // connection.
            if (Find<SocketException>(ex) != null) return "Connection lost — check your internet and retry";
            if (ex is VerifyException) return "A file arrived damaged — press Retry";
            // Covers the empty-manifest case and a size column that long.Parse rejects.
            if (ex is InvalidDataException || ex is FormatException) return "Update info from the server is broken";
            if (ex is UnauthorizedAccessException) { detail = "Close the game if it's running, then retry"; return "Can't write to the install folder"; }
            if (ex is DirectoryNotFoundException || ex is DriveNotFoundException) return "Install folder not found — is the drive connected?";
            if (ex is IOException)
            {
                // The low 16 bits of HResult hold the Windows error code; only the listed codes
                // get specific messages, and other IO errors fall through.
                int code = ex.HResult & 0xFFFF;
                if (code == 112 || code == 39) { detail = "Free up space on the install drive, then retry"; return "Not enough disk space"; }
                if (code == 32 || code == 33) { detail = "Close the game if it's running, then retry"; return "A game file is in use"; }
            }
            if (ex is System.ComponentModel.Win32Exception we)
            {
                // Reached from Process.Start in Launch, which reports launch errors as
                // Win32Exception with a native code.
                if (we.NativeErrorCode == 2) return "Game file missing — press Retry to repair";
                if (we.NativeErrorCode == 5 || we.NativeErrorCode == 225) { detail = "Your antivirus may have quarantined it — allow it, then retry"; return "Windows blocked the game from starting"; }
            }
            return fallback;
        }

        static T Find<T>(Exception ex) where T : Exception
        {
            // Checks the exception itself first, then each inner exception in turn, returning the
            // first of type T or null.
            for (var e = ex; e != null; e = e.InnerException) if (e is T t) return t;
            return null;
        }

        void ShowPrompt(string primary, EventHandler onPrimary, string secondary, EventHandler onSecondary)
        {
            // Swaps the progress bar for the two buttons and widens the detail label to a
            // left-aligned full-width line just above them.
            btnPrimary.Text = primary;
            btnSecondary.Text = secondary;
            RewireClick(btnPrimary, onPrimary);
            RewireClick(btnSecondary, onSecondary);
            btnPrimary.Visible = true;
            btnSecondary.Visible = true;
            progress.Visible = false;
            detailLabel.TextAlign = ContentAlignment.MiddleLeft;
            detailLabel.Bounds = new Rectangle(30, 148, 420, 20); // one line, above the buttons
        }

        void HidePrompt()
        {
            btnPrimary.Visible = false;
            btnSecondary.Visible = false;
            // Restores the progress layout so a retried check can show progress again.
            progress.Visible = true;
            detailLabel.TextAlign = ContentAlignment.MiddleRight;
            detailLabel.Bounds = new Rectangle(230, 124, 220, 18); // empty by default, like when the UI was built
        }

        void RewireClick(Button b, EventHandler h)
        {
            // The button is identified by reference; any button other than btnPrimary uses the
            // secondary slot.
            if (b == btnPrimary)
            {
                // Detaching the previous handler first keeps one handler per button, so a second
                // error prompt doesn't also run the first prompt's action.
                if (primaryHandler != null) b.Click -= primaryHandler;
                primaryHandler = h;
            }
            else
            {
                if (secondaryHandler != null) b.Click -= secondaryHandler;
                secondaryHandler = h;
            }
            b.Click += h;
        }

        // ---------------------------------------------------------------- launch + close

        async void Launch(string installPath, string message)
        {
            // Also used for the "Play anyway" path, where no download ran, so the bar is filled
            // here explicitly.
            progress.Indeterminate = false;
            progress.Value = 1;
            SetStatus(message + " — launching ShopTown", "");
            var exe = Path.Combine(installPath, "ShopTown.exe");
            // With --no-launch the status is still shown and the window still closes, but no
            // process is started.
            if (!noLaunch)
            {
                try
                {
                    // The working directory is set to the install folder, so the game starts from
                    // its own folder.
                    Process.Start(new ProcessStartInfo { FileName = exe, WorkingDirectory = installPath });
                }
                catch (Exception ex)
                {
                    SetStatus(Explain(ex, "Couldn't start the game", out string detail), "");
                    detailLabel.Text = detail;
                    // Retry goes through the full check, so a missing or damaged executable is
                    // downloaded again before the next launch.
                    ShowPrompt("Retry", async delegate { HidePrompt(); await CheckAndLaunch(installPath); }, "Exit", delegate { Close(); });
                    return;
                }
            }
            // A short pause so the final status line is visible before the window closes.
            await Task.Delay(900);
            Close();
        }

        // ---------------------------------------------------------------- small helpers

        void UI(Action a) { if (IsHandleCreated && !IsDisposed) { try { BeginInvoke(a); } catch { } } }

        void SetStatus(string status, string detail)
        {
            // Both labels are always written, so passing "" clears whatever detail was left from
            // an earlier step.
            statusLabel.Text = status;
            detailLabel.Text = detail;
        }

        static string FileNameOf(string relPath)
        {
            // Manifest paths use forward slashes: "data/maps/a.pak" gives "a.pak", and a path
            // without a slash is returned unchanged.
            int i = relPath.LastIndexOf('/');
            return i < 0 ? relPath : relPath.Substring(i + 1);
        }

        /// <summary>
        /// Divides by 1024 × 1024 and keeps one decimal: 5,242,880 bytes gives "5.0 MB".
        /// </summary>
        static string Mb(long bytes) { return (bytes / 1048576.0).ToString("0.0") + " MB"; }
        /// <summary>
        /// Line breaks become spaces; a 100-character message is cut to its first 69 characters
        /// plus an ellipsis, 70 in all.
        /// </summary>
        static string Shorten(string s, int max) { s = s.Replace("\r", " ").Replace("\n", " "); return s.Length <= max ? s : s.Substring(0, max - 1) + "…"; }

        static string LoadConfig()
        {
            // Any read error is swallowed and returns null, which sends the flow back to the setup
            // panel.
            try { if (File.Exists(ConfigFile)) { var p = File.ReadAllText(ConfigFile, Encoding.UTF8).Trim(); if (p.Length > 0) return p; } } catch { }
            return null;
        }

        static void SaveConfig(string installPath)
        {
            // Unlike LoadConfig this does not catch, so a write failure escapes to the caller.
            Directory.CreateDirectory(ConfigDir);
            File.WriteAllText(ConfigFile, installPath, Encoding.UTF8);
        }

        static List<ManifestEntry> ParseManifest(string text)
        {
            var list = new List<ManifestEntry>();
            // Each line is hash, size and relative path separated by tabs; Trim removes the \r of
            // CRLF line endings, blank and # lines are skipped, and lines without exactly three
            // fields are ignored.
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var parts = line.Split('\t');
                if (parts.Length != 3) continue;
                var e = new ManifestEntry();
                // Lowercased to match the lowercase hex from HashFile, although the comparisons
                // are case-insensitive anyway.
                e.Hash = parts[0].Trim().ToLowerInvariant();
                // A size that isn't a whole number throws FormatException, which fails the whole
                // manifest rather than skipping the line.
                e.Size = long.Parse(parts[1].Trim());
                e.RelPath = parts[2].Trim();
                list.Add(e);
            }
            return list;
        }

        // Defense against a corrupt/hostile manifest writing outside the install folder.
        static string SafeLocalPath(string installPath, string relPath)
        {
            // Rejects parent references, rooted paths and drive or stream colons before resolving
            // the path at all.
            if (relPath.Contains("..") || relPath.StartsWith("/") || relPath.Contains(":")) return null;
            var full = Path.GetFullPath(Path.Combine(installPath, relPath.Replace('/', Path.DirectorySeparatorChar)));
            // The trailing separator makes "C:\Game\x" pass but stops "C:\GameX\x" from matching
            // the prefix "C:\Game".
            var prefix = Path.GetFullPath(installPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;
            return full;
        }

        static string HashFile(string path)
        {
            using (var sha = SHA256.Create())
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024))
            {
                // The hash is streamed through a 1 MB buffer, so large files are never loaded
                // whole; the result is 64 lowercase hex characters.
                byte[] h = sha.ComputeHash(fs);
                var sb = new StringBuilder(64);
                foreach (var b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        static Task<string> FetchStringAsync(string url)
        {
            // Returns the unfinished task; errors surface when CheckAndLaunch awaits it, where
            // they are caught.
            var wc = new WebClient();
            wc.Headers[HttpRequestHeader.CacheControl] = "no-cache";
            return wc.DownloadStringTaskAsync(new Uri(url));
        }

        string FileUrl(ManifestEntry e)
        {
            // the hash in the query string busts the CDN's edge cache when a file changes
            var parts = e.RelPath.Split('/');
            // Each segment is escaped on its own so the slashes stay separators: "my maps/a b.pak"
            // becomes "my%20maps/a%20b.pak".
            for (int i = 0; i < parts.Length; i++) parts[i] = Uri.EscapeDataString(parts[i]);
            // Uses the first 12 characters of the hash; a manifest hash shorter than that makes
            // Substring throw, and that file counts as a failed download.
            return BuildBaseUrl + string.Join("/", parts) + "?v=" + e.Hash.Substring(0, 12);
        }

        void DownloadWithVerify(ManifestEntry entry, string localPath, Action<long> onProgress)
        {
            // Writes to a side file so an existing good copy is replaced only after the new bytes
            // verify.
            string tmp = localPath + ".sttmp";
            var req = (HttpWebRequest)WebRequest.Create(FileUrl(entry));
            req.AllowAutoRedirect = true;
            // Timeouts are in milliseconds: 30 s to get a response, 60 s for any single read or
            // write.
            req.Timeout = 30000;
            req.ReadWriteTimeout = 60000;
            using (var resp = req.GetResponse())
            using (var rs = resp.GetResponseStream())
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024))
            {
                var buf = new byte[65536];
                long got = 0, lastReport = 0;
                int n;
                while ((n = rs.Read(buf, 0, buf.Length)) > 0)
                {
                    fs.Write(buf, 0, n);
                    got += n;
                    // Reports after more than 256 KiB since the last report, or on reaching the
                    // expected size; with 64 KiB reads that is every fifth read, which keeps UI
                    // updates infrequent.
                    if (got - lastReport > 256 * 1024 || got == entry.Size) { lastReport = got; onProgress(got); }
                }
            }
            // Hashed after the streams close, so every written byte is on disk and no handle is
            // still open on the file.
            string actual = HashFile(tmp);
            if (!string.Equals(actual, entry.Hash, StringComparison.OrdinalIgnoreCase))
            {
                // The bad temporary file is removed before throwing, so Explain reports the
                // damaged download and Retry fetches it again.
                try { File.Delete(tmp); } catch { }
                throw new VerifyException("Verification failed for " + entry.RelPath + " (bad hash).");
            }
            // The old file is deleted first because File.Move fails when the destination already
            // exists.
            if (File.Exists(localPath)) File.Delete(localPath);
            File.Move(tmp, localPath);
        }
    }
}
