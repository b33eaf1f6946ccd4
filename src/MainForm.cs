/*
 * Main window that hosts the app's pages in an embedded WebView2 browser and runs in one of two
 * modes: "cloud", which opens the hosted site, or "local", which downloads, installs and
 * supervises a bundled node.exe engine and then shows the localhost page that engine reports.
 * Start settles the mode from saved config, and the built-in choice, status and error pages send
 * short string messages back through OnPageMessage. Engine state lives in the engine, engineReady,
 * engineFailed and stoppingOnPurpose fields, which StartLocal, RunEngine, OnEngineExit and
 * StopEngine keep consistent. Backup, restore, engine updates and closing all stop the engine
 * first and restart it afterwards, because the data folder may only be touched while it is down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ValriTro
{
    /// <summary>
    /// The window's size and state persist in the settings dictionary. The chosen mode persists
    /// separately in the config file so the next launch skips the choice page.
    /// </summary>
    internal class MainForm : Form
    {
        private readonly WebView2 web = new WebView2();
        private readonly MenuStrip menu = new MenuStrip();
        /// <summary>
        /// Kept as fields so UpdateMenu can enable, disable and relabel them each time the menu
        /// opens.
        /// </summary>
        private ToolStripMenuItem miBackup, miRestore, miSwitch;
        /// <summary>
        /// The running engine process, or null when none is running. OnEngineExit compares against
        /// it to ignore exits from processes that have already been replaced or stopped.
        /// </summary>
        private Process engine;
        /// <summary>
        /// Set once the engine prints a localhost URL. Before that, status lines update the
        /// progress page; afterwards an exit is reported as an unexpected stop rather than a failed
        /// start.
        /// </summary>
        private bool engineReady;
        /// <summary>
        /// Set only by OnClosing during the deferred shutdown, so the engine's exit does not show
        /// an error page on a window that is going away.
        /// </summary>
        private bool closing;
        /// <summary>
        /// Loaded once in the constructor and rewritten whole by SaveBounds, CheckUpdates and the
        /// old-app prompt, so every save also carries the other keys.
        /// </summary>
        private Dictionary<string, object> settings;
        /// <summary>
        /// Either "cloud", "local" or null. It stays null until the user chooses, which keeps the
        /// Switch menu item disabled.
        /// </summary>
        private string mode;
        /// <summary>
        /// Raised only for the duration of StopEngine, so an exit handled while the stop is in
        /// progress stays silent.
        /// </summary>
        private bool stoppingOnPurpose;
        /// <summary>
        /// Set when the engine reports an error line, so the generic "could not start" page does
        /// not replace the engine's own message when the process then exits.
        /// </summary>
        private bool engineFailed;

        public MainForm()
        {
            Text = "ValriTro";
            // Failure to pull the icon from the executable is ignored, and the window keeps the
            // default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            MinimumSize = new Size(900, 600);
            // Manual placement makes the form use the Bounds set by LoadBounds instead of a
            // position chosen by Windows.
            StartPosition = FormStartPosition.Manual;
            // Settings must be loaded before LoadBounds, which reads the saved "window" entry from
            // them.
            settings = Json.Load(Paths.Settings);
            LoadBounds();
            BuildMenu();
            web.Dock = DockStyle.Fill;
            Controls.Add(web);
            // WinForms docks the controls added later first, so the menu takes the top edge before
            // the browser fills the rest.
            Controls.Add(menu);
            MainMenuStrip = menu;
            // Start runs on Load rather than in the constructor, so the window exists and can own
            // the dialogs that Start may show.
            Load += async (s, e) => await Start();
            FormClosing += OnClosing;
        }

        // ---------------------------------------------------------------
        // Window bounds + menu
        // ---------------------------------------------------------------

        private void LoadBounds()
        {
            // A missing "window" entry leaves the default 1280×820 rectangle at the origin, which
            // the screen check below then moves.
            Dictionary<string, object> w = Json.Obj(settings, "window");
            Rectangle r = new Rectangle(0, 0, 1280, 820);
            if (w != null)
            {
                // Any missing key or unconvertible value keeps the default rectangle instead of
                // failing the constructor.
                try { r = new Rectangle(Convert.ToInt32(w["x"]), Convert.ToInt32(w["y"]), Convert.ToInt32(w["w"]), Convert.ToInt32(w["h"])); } catch { }
            }
            // Keep the window on a screen that still exists (a monitor may have been disconnected).
            Rectangle area = Screen.FromRectangle(r).WorkingArea;
            // Rectangles smaller than 600×400 are also rejected. On a primary working area of
            // 1920×1040, the fallback is (40, 30) with size min(1280, 1840) × min(820, 980) =
            // 1280×820; on a 1024×728 area it becomes 944×668.
            if (!area.IntersectsWith(r) || r.Width < 600 || r.Height < 400)
            {
                area = Screen.PrimaryScreen.WorkingArea;
                r = new Rectangle(area.X + 40, area.Y + 30, Math.Min(1280, area.Width - 80), Math.Min(820, area.Height - 60));
            }
            Bounds = r;
            // The flag is stored as the text "True" or "False" by SaveBounds, so a string
            // comparison is enough here.
            if (w != null && Convert.ToString(w.ContainsKey("max") ? w["max"] : "") == "True")
            {
                WindowState = FormWindowState.Maximized;
            }
        }

        private void SaveBounds()
        {
            // When the window is maximized or minimized, RestoreBounds gives the normal-state
            // rectangle, so the next launch restores a sensible size under the maximized state.
            Rectangle r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            settings["window"] = new Dictionary<string, object> { { "x", r.X }, { "y", r.Y }, { "w", r.Width }, { "h", r.Height }, { "max", (WindowState == FormWindowState.Maximized).ToString() } };
            // A failed write only loses the window placement and does not block closing.
            try { Json.Save(Paths.Settings, settings); } catch { }
        }

        /// <summary>
        /// Builds the File, View and Help menus. Handlers that await async work are wrapped in
        /// async lambdas so the menu stays responsive.
        /// </summary>
        private void BuildMenu()
        {
            ToolStripMenuItem file = new ToolStripMenuItem("&File");
            miBackup = new ToolStripMenuItem("&Back up data on this computer…", null, async (s, e) => await Backup());
            miRestore = new ToolStripMenuItem("&Restore from a backup…", null, async (s, e) => await Restore());
            ToolStripMenuItem miOpenBackups = new ToolStripMenuItem("Open backups &folder", null, (s, e) => OpenFolder(Paths.Backups));
            miSwitch = new ToolStripMenuItem("Switch…", null, async (s, e) => await SwitchMode());
            file.DropDownItems.AddRange(new ToolStripItem[]
            {
                miBackup, miRestore, miOpenBackups, new ToolStripSeparator(),
                miSwitch, new ToolStripSeparator(),
                new ToolStripMenuItem("E&xit", null, (s, e) => Close()),
            });

            ToolStripMenuItem view = new ToolStripMenuItem("&View");
            // Reload acts only after Start has created the browser core. Before that, the item
            // does nothing.
            view.DropDownItems.Add(new ToolStripMenuItem("&Reload", null, (s, e) => { if (web.CoreWebView2 != null) web.CoreWebView2.Reload(); }) { ShortcutKeys = Keys.F5 });
            // The Ctrl shortcuts are only displayed here; the zoom keys themselves are handled by
            // the browser control.
            view.DropDownItems.Add(new ToolStripMenuItem("Zoom &in", null, (s, e) => Zoom(0.1)) { ShortcutKeyDisplayString = "Ctrl++" });
            view.DropDownItems.Add(new ToolStripMenuItem("Zoom &out", null, (s, e) => Zoom(-0.1)) { ShortcutKeyDisplayString = "Ctrl+-" });
            view.DropDownItems.Add(new ToolStripMenuItem("&Actual size", null, (s, e) => { web.ZoomFactor = 1.0; }) { ShortcutKeyDisplayString = "Ctrl+0" });

            ToolStripMenuItem help = new ToolStripMenuItem("&Help");
            help.DropDownItems.Add(new ToolStripMenuItem("Check for &updates", null, async (s, e) => await CheckUpdates(true)));
            help.DropDownItems.Add(new ToolStripMenuItem("Help centre", null, (s, e) => OpenExternal("https://valritro.example/resources/help-center")));
            help.DropDownItems.Add(new ToolStripMenuItem("Open &log folder", null, (s, e) => OpenFolder(Paths.Logs)));
            help.DropDownItems.Add(new ToolStripSeparator());
            help.DropDownItems.Add(new ToolStripMenuItem("&About ValriTro", null, (s, e) =>
            {
                MessageBox.Show(this,
                    "ValriTro for Windows " + Program.Version + "\n" + (mode == "local" ? "Data on this computer (" + Paths.PgData + ")" : "Online: https://valritro.example") + "\n\n© 2026 Northwind Labs",
                    "About ValriTro", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }));

            menu.Items.AddRange(new ToolStripItem[] { file, view, help });
            // Enabled states are recomputed each time the menu opens, because the mode and the
            // engine change over time without the menu being told.
            menu.MenuActivate += (s, e) => UpdateMenu();
        }

        private void UpdateMenu()
        {
            bool local = mode == "local";
            // Backup needs a running engine, because Backup stops it and later starts it again.
            // Restore only needs local mode, since it calls StartLocal at the end.
            miBackup.Enabled = local && engine != null;
            miRestore.Enabled = local;
            miSwitch.Text = local ? "Switch to ValriTro &online…" : "Keep data on this &computer instead…";
            miSwitch.Enabled = mode != null;
        }

        private void Zoom(double step)
        {
            // The zoom is clamped to 0.5–2.5. For example, 2.45 + 0.1 gives 2.55, which is stored
            // as 2.5, and 0.55 − 0.1 gives 0.45, which is stored as 0.5.
            web.ZoomFactor = Math.Max(0.5, Math.Min(2.5, web.ZoomFactor + step));
        }

        private static void OpenFolder(string dir)
        {
            // The folder is created first so Explorer opens it even before any log or backup
            // exists. All failures are ignored.
            try { Directory.CreateDirectory(dir); Process.Start("explorer.exe", "\"" + dir + "\""); } catch { }
        }

        private static void OpenExternal(string url)
        {
            // Only http, https and mailto targets are passed to the shell. Anything else,
            // including null, is dropped without a message.
            if (url == null || !(url.StartsWith("https://") || url.StartsWith("http://") || url.StartsWith("mailto:"))) return;
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }

        // ---------------------------------------------------------------
        // Startup
        // ---------------------------------------------------------------

        private async Task Start()
        {
            // This call throws when no WebView2 runtime is installed, so it serves as a presence
            // check before any browser object is created.
            try
            {
                CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
            }
            catch (Exception)
            {
                DialogResult r = MessageBox.Show(this,
                    "ValriTro needs Microsoft Edge WebView2, which is part of Windows 10 and 11 but is missing on this computer.\n\nOpen Microsoft's download page now?",
                    "ValriTro", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (r == DialogResult.Yes)
                    OpenExternal("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
                // Closing here ends the app, because the window cannot work without the browser
                // runtime.
                Close();
                return;
            }
            Directory.CreateDirectory(Paths.WebData);
            // Browser profile data such as cookies and autofill lives under the app's own WebData
            // folder, which is created on the line above so the environment can use it.
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, Paths.WebData, null);
            await web.EnsureCoreWebView2Async(environment);
            CoreWebView2 core = web.CoreWebView2;
            // Developer tools are turned on only when the TRIPLE_DEBUG environment variable is
            // exactly "1".
            core.Settings.AreDevToolsEnabled = Environment.GetEnvironmentVariable("TRIPLE_DEBUG") == "1";
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = true;
            core.Settings.IsPasswordAutosaveEnabled = true;
            core.WebMessageReceived += OnPageMessage;
            core.NewWindowRequested += OnNewWindow;
            core.DocumentTitleChanged += (s, e) =>
            {
                string t = core.DocumentTitle;
                // Empty titles, and titles that are just a URL (as on pages without a title), fall
                // back to the app name.
                Text = string.IsNullOrEmpty(t) || t.StartsWith("http") ? "ValriTro" : t;
            };
            // Check for updates once, shortly after the window is up.
            Timer updateCheck = new Timer();
            // This is a WinForms timer, so the tick runs on the UI thread. It stops itself before
            // checking, so the automatic check runs only once per launch.
            updateCheck.Interval = 20000;
            updateCheck.Tick += async (s, e) =>
            {
                updateCheck.Stop();
                await CheckUpdates(false);
            };
            updateCheck.Start();

            Dictionary<string, object> config = Json.Load(Paths.Config);
            // A saved "cloud" or "local" choice wins. Any other value counts as no choice.
            string saved = Json.Str(config, "mode");
            if (saved == "cloud" || saved == "local")
                mode = saved;
            else if (Directory.Exists(Paths.PgData))
                mode = "local"; // Existing local data but no recorded choice.

            // Only local mode offers to remove the older app, because only local mode shares its
            // data.
            if (mode == "local") await OfferOldAppRemoval();

            if (mode == "cloud")
            {
                OpenCloud();
            }
            else if (mode == "local")
            {
                await StartLocal();
            }
            else
            {
                // With no choice and no local data, the choice page is shown and the page's
                // "online" or "local" message continues the flow in OnPageMessage.
                Show(Pages.Choose());
            }
        }

        // An older app that uses the same data must not run alongside this one; offer once to uninstall it.
        private async Task OfferOldAppRemoval()
        {
            OldApp.Entry old;
            // A failure while looking for the older app skips the offer instead of blocking
            // startup.
            try { old = OldApp.Find(); } catch { return; }
            if (old == null) return;
            // A refusal is remembered by the older app's name, so the prompt returns only if an
            // app with a different name is found.
            if (Json.Str(settings, "oldAppDeclined") == old.Name) return;

            DialogResult r = MessageBox.Show(this,
                "The older " + old.Name + " app is still installed on this computer.\n\n"
                + "It uses the same data as ValriTro. If it is opened while ValriTro is open, it stops ValriTro's "
                + "database and nobody can sign in.\n\nRemove the older app now? Your bills, customers, items and backups are kept.",
                "ValriTro", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r != DialogResult.Yes)
            {
                settings["oldAppDeclined"] = old.Name;
                Json.Save(Paths.Settings, settings);
                return;
            }
            // The uninstaller is not started while the older app is running. The user is asked to
            // quit it and reopen this app, which will ask again.
            if (OldApp.Running())
            {
                MessageBox.Show(this, "The older Triple app is open. Close it (File → Quit, or right-click its icon near the clock → Quit), then open ValriTro again to remove it.",
                    "ValriTro", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            Show(Pages.Status("Removing the older Triple app…"));
            bool ok;
            try
            {
                Process u = new Process();
                u.StartInfo = new ProcessStartInfo(old.Exe, old.Args) { UseShellExecute = false, CreateNoWindow = true };
                u.Start();
                // The wait of up to 180 seconds runs off the UI thread. Removal counts as
                // successful only if the uninstaller exits in time and a new search finds nothing.
                ok = await Task.Run(() => u.WaitForExit(180000)) && OldApp.Find() == null;
            }
            catch { ok = false; }
            if (ok)
                MessageBox.Show(this, "The older Triple app was removed. Your data is unchanged.", "ValriTro", MessageBoxButtons.OK, MessageBoxIcon.Information);
            else
                MessageBox.Show(this, "The older Triple app could not be removed automatically. Remove \"" + old.Name + "\" from Windows Settings → Apps → Installed apps.",
                    "ValriTro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Shows one of the app's generated pages as an in-memory document. It does nothing until
        /// the browser core exists.
        /// </summary>
        private void Show(string html)
        {
            if (web.CoreWebView2 != null) web.CoreWebView2.NavigateToString(html);
        }

        /// <summary>
        /// Calls functions such as progress and stage on the current generated page. The returned
        /// task is not awaited, so script errors are not reported here.
        /// </summary>
        private void Script(string js)
        {
            if (web.CoreWebView2 != null) web.CoreWebView2.ExecuteScriptAsync(js);
        }

        /// <summary>
        /// The rest of the config file is loaded and written back, so other keys survive. A
        /// cloudUrl is added only when none is stored.
        /// </summary>
        private void SaveMode(string m)
        {
            mode = m;
            Dictionary<string, object> config = Json.Load(Paths.Config);
            config["mode"] = m;
            if (!config.ContainsKey("cloudUrl")) config["cloudUrl"] = "https://valritro.example";
            Json.Save(Paths.Config, config);
        }

        private void OpenCloud()
        {
            Dictionary<string, object> config = Json.Load(Paths.Config);
            string url = Json.Str(config, "cloudUrl");
            // Only https addresses from the config are used; anything else falls back to the
            // built-in address.
            if (string.IsNullOrEmpty(url) || !url.StartsWith("https://")) url = "https://valritro.example"; // never follow a poisoned config
            web.CoreWebView2.Navigate(url.TrimEnd('/') + "/dashboard");
        }

        private async void OnPageMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Messages only ever come from pages this app generates itself (the choice and status pages).
            string src = e.Source ?? "";
            // Pages loaded from the engine or the cloud site have http(s) sources and are ignored
            // here, so only the generated pages can switch modes or start the engine.
            if (src != "about:blank" && !src.StartsWith("data:")) return;
            string msg;
            // A message that is not a plain string, such as a JSON object, throws here and is
            // ignored.
            try { msg = e.TryGetWebMessageAsString(); } catch { return; }
            if (msg == "online")
            {
                SaveMode("cloud");
                OpenCloud();
            }
            else if (msg == "local")
            {
                SaveMode("local");
                await StartLocal();
            }
            else if (msg == "retry")
            {
                // The retry button on error pages repeats whichever mode is active. With mode
                // still null, it falls through to OpenCloud.
                if (mode == "local") await StartLocal(); else OpenCloud();
            }
            else if (msg == "logs")
            {
                OpenFolder(Paths.Logs);
            }
            else if (msg == "choose")
            {
                Show(Pages.Choose());
            }
        }

        /// <summary>
        /// Popups for the app's own hosts and for the Google and Firebase sign-in hosts are left to
        /// the browser's default popup window, so sign-in flows can return to the opener.
        /// Everything else is blocked and sent to the system browser through OpenExternal's scheme
        /// check.
        /// </summary>
        private void OnNewWindow(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            Uri u;
            // Unparseable URLs are swallowed without opening anything.
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out u)) { e.Handled = true; return; }
            string h = u.Host.ToLowerInvariant();
            bool ours = h == "localhost" || h == "127.0.0.1" || h == "valritro.example" || h.EndsWith(".valritro.example");
            bool auth = h == "accounts.google.com" || h.EndsWith(".firebaseapp.com") || h.EndsWith(".google.com") || h.EndsWith(".gstatic.com");
            if (ours || auth) return;
            e.Handled = true;
            OpenExternal(e.Uri);
        }

        // ---------------------------------------------------------------
        // Engine: install on first run, start, monitor, stop
        // ---------------------------------------------------------------

        private static string InstalledEngineDir()
        {
            // The file current.txt names the active version folder under EngineRoot. It is written
            // last during install, so a half-finished install is never picked up.
            string cur = Path.Combine(Paths.EngineRoot, "current.txt");
            if (!File.Exists(cur)) return null;
            string dir = Path.Combine(Paths.EngineRoot, File.ReadAllText(cur).Trim());
            // Both the node runtime and the engine script must be present; otherwise the install
            // counts as missing and StartLocal downloads it again.
            if (!File.Exists(Path.Combine(dir, "node.exe")) || !File.Exists(Path.Combine(dir, "engine", "engine.js"))) return null;
            return dir;
        }

        private static string InstalledEngineVersion()
        {
            string cur = Path.Combine(Paths.EngineRoot, "current.txt");
            // Returns the same folder name as InstalledEngineDir, or null under the same
            // conditions, and serves as the comparison value for engine updates and cleanup.
            if (!File.Exists(cur) || InstalledEngineDir() == null) return null;
            return File.ReadAllText(cur).Trim();
        }

        private async Task<Dictionary<string, object>> FetchManifest()
        {
            using (WebClient wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.UserAgent] = "ValriTro-Windows/" + Program.Version;
                wc.Encoding = Encoding.UTF8;
                // The tick count in the query string makes every request unique, so a cached copy
                // of the manifest is never used.
                string json = await wc.DownloadStringTaskAsync("https://valritro.example/downloads/windows/valritro-windows.json?t=" + DateTime.UtcNow.Ticks);
                return Json.Parse(json);
            }
        }

        private async Task<bool> InstallEngine(Dictionary<string, object> eng)
        {
            string version = Json.Str(eng, "version");
            string url = Json.Str(eng, "url");
            string sha = (Json.Str(eng, "sha256") ?? "").ToLowerInvariant();
            long size = 0;
            long.TryParse(Json.Str(eng, "size"), out size);
            // The manifest must give a version, an https URL under the app's own download path,
            // and a 64-character SHA-256 hex string; otherwise nothing is downloaded.
            if (version == null || url == null || !url.StartsWith("https://valritro.example/") || sha.Length != 64)
                throw new Exception("The offline engine download is not available right now.");
            // The version becomes a folder name under EngineRoot, so path characters and ".." are
            // rejected to keep the folder inside that root.
            if (version.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || version.Contains(".."))
                throw new Exception("Bad engine version.");
            Directory.CreateDirectory(Paths.EngineRoot);
            string part = Path.Combine(Paths.EngineRoot, "download-" + version + ".zip.part");
            Show(Pages.Download(size));
            using (WebClient wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.UserAgent] = "ValriTro-Windows/" + Program.Version;
                wc.DownloadProgressChanged += (s, e) =>
                    Script("progress(" + e.BytesReceived + "," + (e.TotalBytesToReceive > 0 ? e.TotalBytesToReceive : size) + ")");
                await wc.DownloadFileTaskAsync(url, part);
            }
            Script("stage('Checking the download…')");
            string actual = await Task.Run(delegate
            {
                using (FileStream fs = File.OpenRead(part))
                using (System.Security.Cryptography.SHA256 h = System.Security.Cryptography.SHA256.Create())
                    return BitConverter.ToString(h.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            });
            if (actual != sha)
            {
                // A mismatched download is deleted so the next attempt starts clean.
                File.Delete(part);
                throw new Exception("The download was damaged (checksum mismatch). Please try again.");
            }
            Script("stage('Installing…')");
            string target = Path.Combine(Paths.EngineRoot, version);
            string tmp = target + ".installing";
            await Task.Run(delegate
            {
                // Extraction goes into a ".installing" folder, and a leftover from an interrupted
                // run is cleared first, because ExtractToDirectory fails on existing files.
                if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
                System.IO.Compression.ZipFile.ExtractToDirectory(part, tmp);
                if (!File.Exists(Path.Combine(tmp, "node.exe")) || !File.Exists(Path.Combine(tmp, "engine", "engine.js")))
                    throw new Exception("The offline engine package is incomplete.");
                // The finished folder replaces any older folder with the same version, and only
                // then is current.txt updated, so the engine in use is either the old one or the
                // new complete one.
                if (Directory.Exists(target)) Directory.Delete(target, true);
                Directory.Move(tmp, target);
                File.WriteAllText(Path.Combine(Paths.EngineRoot, "current.txt"), version);
                File.Delete(part);
            });
            // The result is always true on success; every failure leaves as an exception.
            return true;
        }

        private async Task StartLocal()
        {
            // Any running engine is stopped first, so retry and restore never leave two engines on
            // the same data.
            if (engine != null) await StopEngine();
            stoppingOnPurpose = false; engineReady = false;
            try
            {
                string dir = InstalledEngineDir();
                if (dir == null)
                {
                    Show(Pages.Status("Getting the offline engine ready…"));
                    Dictionary<string, object> manifest = await FetchManifest();
                    // The manifest fetch and the install run only when no complete engine is
                    // installed. After that first download, local mode starts without network
                    // access.
                    await InstallEngine(Json.Obj(manifest, "engine"));
                }
                // Remove older engines once the current one is in place.
                RemoveOldEngines();
                RunEngine();
            }
            catch (Exception ex)
            {
                // Every failure becomes an error page with a retry button, which leads back here
                // through OnPageMessage.
                Show(Pages.Error(Friendly(ex), true));
            }
        }

        private static string Friendly(Exception ex)
        {
            // Network failures get a message about the connection. Every other error shows its own
            // message, including the checks thrown by InstallEngine.
            if (ex is WebException) return "Could not download the offline engine from valritro.example. Check the internet connection and try again — after this one download, ValriTro works without internet.";
            return ex.Message;
        }

        private void RemoveOldEngines()
        {
            try
            {
                string cur = InstalledEngineVersion();
                foreach (string d in Directory.GetDirectories(Paths.EngineRoot))
                {
                    string name = Path.GetFileName(d);
                    // Folders are deleted only while no engine runs, because a running engine
                    // keeps its files in use. The engine field is null at both call sites.
                    if (name != cur && engine == null)
                    {
                        // A folder that cannot be deleted is skipped and tried again on the next
                        // cleanup.
                        try { Directory.Delete(d, true); } catch { }
                    }
                }
            }
            catch { }
        }

        private void RunEngine()
        {
            string dir = InstalledEngineDir();
            engineFailed = false;
            Show(Pages.Status("Starting ValriTro…"));
            ProcessStartInfo psi = new ProcessStartInfo(
                Path.Combine(dir, "node.exe"),
                "\"" + Path.Combine(dir, "engine", "engine.js") + "\" --user-data \"" + Paths.UserData + "\"");
            psi.UseShellExecute = false;
            // Standard input stays open so StopEngine can send "stop"; standard output carries the
            // engine's JSON status lines.
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.CreateNoWindow = true;
            psi.WorkingDirectory = dir;
            psi.StandardOutputEncoding = Encoding.UTF8;
            psi.StandardErrorEncoding = Encoding.UTF8;
            // These variables are removed so that a user's Node settings cannot change how the
            // bundled runtime loads modules.
            psi.EnvironmentVariables.Remove("NODE_OPTIONS");
            psi.EnvironmentVariables.Remove("NODE_PATH");
            Process p = new Process();
            p.StartInfo = psi;
            p.EnableRaisingEvents = true;
            // Output arrives on a worker thread, so each line is marshalled to the UI thread
            // before it touches the browser or the fields.
            p.OutputDataReceived += (s, e) => { if (e.Data != null) BeginInvoke(new Action<string>(OnEngineLine), e.Data); };
            // Standard error is read only to drain it, so a full pipe never stalls the engine; the
            // text is discarded.
            p.ErrorDataReceived += (s, e) => { };
            // BeginInvoke throws once the window handle is gone, for example after the form has
            // closed, so an exit at that point is ignored.
            p.Exited += (s, e) => { try { BeginInvoke(new Action<Process>(OnEngineExit), p); } catch { } };
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            engine = p;
        }

        /// <summary>
        /// Each line from the engine is parsed as a JSON object with optional status, url and error
        /// keys, and one line may carry several of them.
        /// </summary>
        private void OnEngineLine(string line)
        {
            Dictionary<string, object> msg = Json.Parse(line);
            string status = Json.Str(msg, "status");
            string url = Json.Str(msg, "url");
            string error = Json.Str(msg, "error");
            // Status text reaches the progress page only before the engine is ready, so it never
            // runs on the app page.
            if (status != null && !engineReady) Script("stage(" + Json.Js(status) + ")");
            if (error != null) { engineFailed = true; Show(Pages.Error(error, true)); }
            // Only a localhost http URL counts as the engine being ready, and that is the page the
            // browser then navigates to.
            if (url != null && url.StartsWith("http://localhost:"))
            {
                engineReady = true;
                web.CoreWebView2.Navigate(url);
            }
        }

        private void OnEngineExit(Process p)
        {
            // An exit from a process that StopEngine or a restart has already replaced is ignored
            // here.
            if (p != engine) return;
            engine = null;
            // Exits during closing or a deliberate stop only clear the field. StopEngine's own
            // cleanup may run before or after this handler, and both orders leave the same state.
            if (closing || stoppingOnPurpose) return;
            if (engineReady) Show(Pages.Error("The offline engine stopped unexpectedly.", true));
            else if (!engineFailed) Show(Pages.Error("The offline engine could not start.", true));
            engineReady = false;
        }

        private async Task StopEngine()
        {
            Process p = engine;
            if (p == null) return;
            stoppingOnPurpose = true;
            try
            {
                // The engine is asked to stop through a "stop" line, and standard input is then
                // closed. If it has not exited after 25 seconds, the wait, done off the UI thread,
                // ends in Kill.
                try { p.StandardInput.WriteLine("stop"); p.StandardInput.Close(); } catch { }
                bool exited = await Task.Run(delegate { return p.WaitForExit(25000); });
                if (!exited) { try { p.Kill(); } catch { } }
            }
            finally
            {
                // These fields are reset in finally, so even a failed wait or kill leaves the form
                // believing no engine runs.
                engine = null;
                engineReady = false;
                stoppingOnPurpose = false;
            }
        }

        // ---------------------------------------------------------------
        // Backup and restore — the same data folder, one zip file
        // ---------------------------------------------------------------

        private static string Tar()
        {
            // Uses the tar.exe shipped in the Windows System folder, not one found on PATH.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "tar.exe");
        }

        private static Task<int> RunTar(string args)
        {
            return Task.Run(delegate
            {
                Process p = Process.Start(new ProcessStartInfo(Tar(), args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true });
                // Both output streams are read to the end before the wait, so tar does not block
                // writing to a full pipe. Only the exit code is returned.
                p.StandardOutput.ReadToEnd();
                p.StandardError.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            });
        }

        private async Task Backup()
        {
            if (mode != "local" || !Directory.Exists(Paths.PgData)) return;
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Filter = "ValriTro backup (*.zip)|*.zip";
                // The default name carries a timestamp to the minute, for example
                // "ValriTro-backup-2024-05-01-0930.zip".
                dlg.FileName = "ValriTro-backup-" + DateTime.Now.ToString("yyyy-MM-dd-HHmm") + ".zip";
                dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                Show(Pages.Status("Backing up your data…"));
                // The data is copied only while the engine is stopped.
                await StopEngine();
                try
                {
                    // Any existing file is removed so tar writes a new archive instead of failing
                    // on the existing one.
                    if (File.Exists(dlg.FileName)) File.Delete(dlg.FileName);
                    // "-a" lets tar choose zip format from the file suffix, and "-C" makes the
                    // entries start with "pgdata/", which is the entry Restore looks for.
                    int code = await RunTar("-a -cf \"" + dlg.FileName + "\" -C \"" + Paths.UserData + "\" pgdata");
                    if (code != 0) throw new Exception("tar exit code " + code);
                    MessageBox.Show(this, "Backup saved:\n" + dlg.FileName, "ValriTro", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "The backup failed: " + ex.Message, "ValriTro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                // The engine is started again whether the backup succeeded or not. RunEngine is
                // used because the engine was already installed.
                RunEngine();
            }
        }

        private async Task Restore()
        {
            if (mode != "local") return;
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Filter = "ValriTro backup (*.zip)|*.zip";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                if (MessageBox.Show(this, "Restore this backup? Everything entered after it was taken will be replaced.",
                    "ValriTro", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                Show(Pages.Status("Restoring your data…"));
                await StopEngine();
                // The current data is kept beside the original under a timestamped name until the
                // extracted copy has replaced it.
                string keep = Paths.PgData + ".before-restore-" + DateTime.Now.ToString("yyyyMMddHHmmss");
                try
                {
                    // Peek at the zip before replacing anything.
                    Process p = Process.Start(new ProcessStartInfo(Tar(), "-tf \"" + dlg.FileName + "\"") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true });
                    string listing = await Task.Run(delegate { string s = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return s; });
                    string[] names = listing.Replace("\r", "").Split('\n');
                    // The archive is accepted only if its listing contains "pgdata/PG_VERSION",
                    // which is also checked before any existing data is moved.
                    if (!Array.Exists(names, delegate (string l) { return l == "pgdata/PG_VERSION"; }))
                        throw new Exception("That file is not a ValriTro backup.");
                    if (Directory.Exists(Paths.PgData)) Directory.Move(Paths.PgData, keep);
                    int code = await RunTar("-xf \"" + dlg.FileName + "\" -C \"" + Paths.UserData + "\"");
                    if (code != 0) throw new Exception("tar exit code " + code);
                    // The kept copy is deleted only after tar has reported success.
                    if (Directory.Exists(keep)) Directory.Delete(keep, true);
                    MessageBox.Show(this, "Backup restored.", "ValriTro", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    // On failure, any partly extracted folder is removed and the kept copy is
                    // moved back into place.
                    if (Directory.Exists(keep))
                    {
                        if (Directory.Exists(Paths.PgData)) Directory.Delete(Paths.PgData, true);
                        Directory.Move(keep, Paths.PgData);
                    }
                    MessageBox.Show(this, "The restore failed: " + ex.Message + "\nYour data was left as it was.", "ValriTro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                // StartLocal rather than RunEngine is used so that a missing engine install is
                // also handled.
                await StartLocal();
            }
        }

        private async Task SwitchMode()
        {
            if (mode == "local")
            {
                if (MessageBox.Show(this, "Switch to ValriTro online?\n\nYour data on this computer stays here and comes back when you switch again. Online, you sign in with your ValriTro account.",
                    "ValriTro", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                // The engine is stopped before switching so local data is left closed. The data
                // folder itself is not touched and is used again when switching back.
                await StopEngine();
                SaveMode("cloud");
                OpenCloud();
            }
            else
            {
                if (MessageBox.Show(this, "Keep data on this computer instead?\n\nValriTro downloads its offline engine once (about 250 MB), then works without internet. Data you entered online stays online.",
                    "ValriTro", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                SaveMode("local");
                // Switching to local may start the one-time engine download inside StartLocal.
                await StartLocal();
            }
        }

        // ---------------------------------------------------------------
        // Updates
        // ---------------------------------------------------------------

        private async Task CheckUpdates(bool interactive)
        {
            // Automatic checks are skipped when the last successful check was less than 20 hours
            // ago. A missing or unparseable stamp allows the check.
            if (!interactive)
            {
                string last = Json.Str(settings, "lastUpdateCheck");
                long stamp;
                if (long.TryParse(last, out stamp) && DateTime.UtcNow.Ticks - stamp < TimeSpan.FromHours(20).Ticks) return;
            }
            Dictionary<string, object> manifest;
            try { manifest = await FetchManifest(); }
            catch
            {
                if (interactive) MessageBox.Show(this, "Could not reach valritro.example to check for updates.", "ValriTro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The stamp is saved only after the manifest is fetched, so a failed check is retried
            // on the next launch.
            settings["lastUpdateCheck"] = DateTime.UtcNow.Ticks.ToString();
            try { Json.Save(Paths.Settings, settings); } catch { }

            Dictionary<string, object> shell = Json.Obj(manifest, "shell");
            string shellVersion = Json.Str(shell, "version");
            string shellUrl = Json.Str(shell, "url");
            // A newer app version is only offered as a download in the system browser, and only
            // from the app's own download path. When one is offered, the engine check is skipped
            // for this round.
            if (Newer(shellVersion, Program.Version) && shellUrl != null && shellUrl.StartsWith("https://valritro.example/"))
            {
                if (MessageBox.Show(this, "ValriTro " + shellVersion + " is available (you have " + Program.Version + ").\n\nDownload the update now?",
                    "Update available", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    OpenExternal(shellUrl);
                return;
            }
            Dictionary<string, object> eng = Json.Obj(manifest, "engine");
            string engineVersion = Json.Str(eng, "version");
            string installed = InstalledEngineVersion();
            // Engine updates are offered only in local mode and only when an engine is already
            // installed. A first install still goes through StartLocal.
            if (mode == "local" && installed != null && Newer(engineVersion, installed))
            {
                if (MessageBox.Show(this, "An update for working offline is ready (" + engineVersion + ").\n\nInstall it now? ValriTro restarts for a moment; your data is kept.",
                    "Update available", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes) return;
                try
                {
                    // The stop, install, cleanup and restart run in this order: the old engine
                    // must release its folder before cleanup deletes it.
                    await StopEngine();
                    await InstallEngine(eng);
                    RemoveOldEngines();
                    RunEngine();
                }
                catch (Exception ex)
                {
                    Show(Pages.Error(ex.Message, true));
                }
            }
            else if (interactive)
            {
                MessageBox.Show(this, "You have the latest version (" + Program.Version + (installed != null ? ", offline engine " + installed : "") + ").", "ValriTro", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// The versions are compared as numbers, not text, so "1.2.10" is newer than "1.2.9". Null
        /// or unparseable values on either side give false.
        /// </summary>
        private static bool Newer(string candidate, string current)
        {
            Version a, b;
            return candidate != null && current != null && Version.TryParse(candidate, out a) && Version.TryParse(current, out b) && a > b;
        }

        // ---------------------------------------------------------------
        // Closing
        // ---------------------------------------------------------------

        private async void OnClosing(object sender, FormClosingEventArgs e)
        {
            SaveBounds();
            // The first close while an engine runs is cancelled and the window hidden. Once
            // StopEngine has finished, Close runs again, and since engine is then null this second
            // close completes normally.
            if (engine != null && !closing)
            {
                e.Cancel = true;
                closing = true;
                Hide();
                await StopEngine();
                Close();
            }
        }
    }
}
