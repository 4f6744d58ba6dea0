/*
 * Launches Chrome or Edge windows for proxy profiles, offers a dialog for the browser fields of
 * AppState, and runs a command-line front end over the saved state. Browsers picks the first
 * installed browser and starts it with its own profile folder, proxy and remote-debugging port. It
 * later finds those processes again by looking for that folder in their WMI command lines. Cli.Run
 * dispatches on the first argument. Most commands load AppState from Store, change some fields,
 * sometimes apply routing, and save it back. Commands that start a browser through a local relay
 * block until that browser exits, because the relay runs inside this process.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Management;

namespace USExitSwitch
{
    public static class Browsers
    {
        /// <summary>
        /// Returns the first of four fixed paths that exists, so 64-bit Chrome wins over 32-bit
        /// Chrome, and Chrome wins over Edge. If none exists it returns an empty string, which
        /// Launch checks by length.
        /// </summary>
        public static string FindChrome()
        {
            foreach (string p in new[] { @"C:\Program Files\Google\Chrome\Application\chrome.exe",
                @"C:\Program Files (x86)\Google\Chrome\Application\chrome.exe",
                @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe",
                @"C:\Program Files\Microsoft\Edge\Application\msedge.exe" })
                if (File.Exists(p)) return p;
            return "";
        }
        /// <summary>
        /// Gives each profile its own user-data folder named after its Id, creating the folder if
        /// needed. Stop and IsRunning call this too, so even a lookup can create the folder.
        /// </summary>
        public static string ProfileDir(ProfileEntry p)
        {
            string d = Path.Combine(Paths.ProfilesDir, p.Id);
            if (!Directory.Exists(d)) Directory.CreateDirectory(d);
            return d;
        }
        /// <summary>
        /// Returns the started process id, or -1 if no browser is installed or Process.Start
        /// returns null. On a successful start, p.Port holds the debugging port that was chosen.
        /// </summary>
        public static int Launch(ProfileEntry p, string lang)
        {
            string chrome = FindChrome();
            if (chrome.Length == 0) return -1;
            // The remainder of the Id hash mod 300 lies in -299..299, so the port always lands in
            // 9300..9599. For example, a remainder of -17 gives port 9317.
            int port = 9300 + Math.Abs(p.Id.GetHashCode() % 300);
            string proxy = Util.NormalizeForCurl(p.ProxyUrl);
            // Only proxy URLs containing '@' (user credentials) go through the relay. If
            // EnsureRunning returns null, the normalized original URL is used unchanged.
            if (!string.IsNullOrEmpty(p.ProxyUrl) && p.ProxyUrl.IndexOf('@') >= 0)
            {
                // Chromium will not authenticate to a SOCKS proxy - run the local relay
                string local = LocalRelay.EnsureRunning(p.ProxyUrl);
                if (local != null) proxy = Util.NormalizeForCurl(local);
            }
            // The profile folder in --user-data-dir is the marker that Stop and IsRunning later
            // search for in process command lines.
            string args = $"--user-data-dir=\"{ProfileDir(p)}\" --proxy-server=\"{proxy}\" --lang={lang} --no-first-run --no-default-browser-check --remote-debugging-port={port} --remote-allow-origins=*";
            Process proc = Process.Start(new ProcessStartInfo(chrome, args) { UseShellExecute = false });
            p.Port = port;
            return proc == null ? -1 : proc.Id;
        }
        /// <summary>
        /// Kills every chrome.exe or msedge.exe process whose command line contains this profile's
        /// folder, ignoring case. Processes that already exited or cannot be killed are skipped
        /// silently.
        /// </summary>
        public static void Stop(ProfileEntry p)
        {
            string dir = ProfileDir(p);
            foreach (KeyValuePair<int, string> pr in ChromeProcesses())
                if (pr.Value.IndexOf(dir, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    try { Process.GetProcessById(pr.Key).Kill(); } catch { }
                }
        }
        /// <summary>
        /// Lists (process id, command line) pairs for all Chrome and Edge processes through WMI.
        /// Entries with a null id or command line are dropped. Any WMI failure leaves the list as
        /// far as it got, possibly empty.
        /// </summary>
        public static List<KeyValuePair<int, string>> ChromeProcesses()
        {
            var list = new List<KeyValuePair<int, string>>();
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name='chrome.exe' OR Name='msedge.exe'"))
                    foreach (ManagementBaseObject o in s.Get())
                    {
                        object pid = o["ProcessId"];
                        object cl = o["CommandLine"];
                        if (pid != null && cl != null) list.Add(new KeyValuePair<int, string>(Convert.ToInt32(pid), cl.ToString()));
                    }
            }
            catch { }
            return list;
        }
        /// <summary>
        /// Uses the same folder-substring match as Stop, so it returns true as soon as any matching
        /// process exists.
        /// </summary>
        public static bool IsRunning(ProfileEntry p)
        {
            string dir = ProfileDir(p);
            foreach (KeyValuePair<int, string> pr in ChromeProcesses())
                if (pr.Value.IndexOf(dir, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }
    }


    /// <summary>
    /// Modal dialog that loads the browser settings from the AppState it is given and writes them
    /// back on Save. Save changes only that in-memory object and does not call Store.Save.
    /// </summary>
    public class BrowserSettingsForm : Form
    {
        private readonly AppState _state;
        private ComboBox _engine;
        private CheckBox _cleanExit;
        private CheckBox _devtools;
        private CheckBox _adblock;
        private NumericUpDown _zoom;
        private TextBox _home;
        private ComboBox _theme;
        public BrowserSettingsForm(AppState st)
        {
            _state = st;
            Text = "CALNELIA Browser settings"; Width = 470; Height = 450;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(18, 20, 26); ForeColor = Color.FromArgb(232, 236, 244);
            Font = new Font("Segoe UI", 9f);

            Label title = new Label { Text = "Browser settings", Font = new Font("Segoe UI Semibold", 12f), AutoSize = true, Location = new Point(18, 16) };
            Controls.Add(title);

            Label engineLabel = new Label { Text = "Search engine", ForeColor = Color.FromArgb(148, 158, 176), AutoSize = true, Location = new Point(20, 60) };
            Controls.Add(engineLabel);
            // The items are display names. The constructor and Save translate between them and the
            // lowercase keys kept in BrowserSearch.
            _engine = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(150, 56), Width = 180, BackColor = Color.FromArgb(28, 32, 41), ForeColor = Color.FromArgb(232, 236, 244), FlatStyle = FlatStyle.Flat };
            _engine.Items.AddRange(new object[] { "DuckDuckGo", "Bing", "Brave", "Google" });
            Controls.Add(_engine);

            Label homeLabel = new Label { Text = "Home page", ForeColor = Color.FromArgb(148, 158, 176), AutoSize = true, Location = new Point(20, 96) };
            Controls.Add(homeLabel);
            _home = new TextBox { Location = new Point(150, 92), Width = 280, BackColor = Color.FromArgb(28, 32, 41), ForeColor = Color.FromArgb(232, 236, 244), BorderStyle = BorderStyle.FixedSingle };
            Controls.Add(_home);
            Label hint = new Label { Text = "(leave empty to use the CALNELIA start page)", ForeColor = Color.FromArgb(120, 130, 146), AutoSize = true, Location = new Point(150, 116) };
            Controls.Add(hint);

            _cleanExit = new CheckBox { Text = "Check the exit before opening (skip exits Google blocks)", AutoSize = true, Location = new Point(20, 150) };
            Controls.Add(_cleanExit);
            _devtools = new CheckBox { Text = "Enable developer tools", AutoSize = true, Location = new Point(20, 178) };
            Controls.Add(_devtools);
            _adblock = new CheckBox { Text = "Block ads and trackers (recommended)", AutoSize = true, Location = new Point(20, 206) };
            Controls.Add(_adblock);

            Label zoomLabel = new Label { Text = "Page zoom %", ForeColor = Color.FromArgb(148, 158, 176), AutoSize = true, Location = new Point(20, 242) };
            Controls.Add(zoomLabel);
            // Zoom is limited to 50..200 in steps of 10. The constructor clamps the stored value
            // before assigning it, because NumericUpDown.Value throws when given a value outside
            // Minimum..Maximum.
            _zoom = new NumericUpDown { Minimum = 50, Maximum = 200, Increment = 10, Location = new Point(150, 238), Width = 70, BackColor = Color.FromArgb(28, 32, 41), ForeColor = Color.FromArgb(232, 236, 244), BorderStyle = BorderStyle.FixedSingle };
            Controls.Add(_zoom);

            Label priv = new Label { Text = "Cookies, history and cache are always discarded when the window closes.", ForeColor = Color.FromArgb(120, 130, 146), AutoSize = false, Size = new Size(410, 34), Location = new Point(20, 316) };
            Controls.Add(priv);
            Label themeLabel = new Label { Text = "Theme", ForeColor = Color.FromArgb(148, 158, 176), AutoSize = true, Location = new Point(20, 282) };
            Controls.Add(themeLabel);
            _theme = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(150, 278), Width = 180, BackColor = Color.FromArgb(28, 32, 41), ForeColor = Color.FromArgb(232, 236, 244), FlatStyle = FlatStyle.Flat };
            _theme.Items.AddRange(new object[] { "Dark (black)", "Light (white)" });
            Controls.Add(_theme);

            Button save = new Button { Text = "Save", Location = new Point(250, 362), Size = new Size(90, 30), FlatStyle = FlatStyle.Flat };
            save.FlatAppearance.BorderSize = 0; save.BackColor = Color.FromArgb(46, 204, 113); save.ForeColor = Color.FromArgb(12, 32, 20);
            save.Click += (s, e) => Save();
            Controls.Add(save);
            Button cancel = new Button { Text = "Cancel", Location = new Point(348, 362), Size = new Size(82, 30), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(28, 32, 41), ForeColor = Color.FromArgb(232, 236, 244) };
            cancel.FlatAppearance.BorderColor = Color.FromArgb(58, 66, 82);
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(cancel);
            AcceptButton = save;

            // Any key other than bing, brave or google, including null, shows DuckDuckGo.
            switch (st.BrowserSearch)
            {
                case "bing": _engine.SelectedItem = "Bing"; break;
                case "brave": _engine.SelectedItem = "Brave"; break;
                case "google": _engine.SelectedItem = "Google"; break;
                default: _engine.SelectedItem = "DuckDuckGo"; break;
            }
            _home.Text = st.BrowserHome ?? "";
            _cleanExit.Checked = st.BrowserExitCheck;
            _devtools.Checked = st.BrowserDevTools;
            // The state stores the opposite flag (BrowserNoAdblock), so the checkbox is inverted
            // here and again in Save.
            _adblock.Checked = !st.BrowserNoAdblock;
            // A stored zoom of 30 shows as 50, and 250 shows as 200.
            _zoom.Value = Math.Max(50, Math.Min(200, st.BrowserZoom));
            // Only the exact key "light" selects the light theme; anything else shows dark.
            _theme.SelectedItem = st.BrowserTheme == "light" ? "Light (white)" : "Dark (black)";
        }
        private void Save()
        {
            string se = Convert.ToString(_engine.SelectedItem);
            // Maps the display name back to its key, and any unmatched selection becomes
            // "duckduckgo". For example, "Brave" is stored as "brave".
            _state.BrowserSearch = se == "Google" ? "google" : (se == "Brave" ? "brave" : (se == "Bing" ? "bing" : "duckduckgo"));
            // The home page is saved trimmed, so a field containing only spaces is stored as an
            // empty string.
            _state.BrowserHome = _home.Text.Trim();
            _state.BrowserExitCheck = _cleanExit.Checked;
            _state.BrowserDevTools = _devtools.Checked;
            _state.BrowserNoAdblock = !_adblock.Checked;
            _state.BrowserZoom = (int)_zoom.Value;
            _state.BrowserTheme = Convert.ToString(_theme.SelectedItem) == "Light (white)" ? "light" : "dark";
            DialogResult = DialogResult.OK; Close();
        }
    }

    /// <summary>
    /// Holds the controls and the last known URL and title of one browser tab. A new tab starts
    /// with an empty Url and the text "New tab".
    /// </summary>
    public class BrowserTab
    {
        public WebView2 View;
        public Panel Header;
        public Button Title;
        public Button Close;
        public int Blocked;
        public string Url = "";
        public string Text = "New tab";
    }

    // ------------------------------------------------------------------ CLI

    internal static class Cli
    {
        /// <summary>
        /// Called with -1 (ATTACH_PARENT_PROCESS) so Console output appears in the terminal that
        /// started the program. The return value is ignored.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int dwProcessId);

        /// <summary>
        /// Loads the state fresh and prints how to activate when no licence is active. Only --on,
        /// --route and --profile call it.
        /// </summary>
        private static bool RequireLicense()
        {
            if (License.IsActive(Store.Load())) return true;
            Console.WriteLine("not licensed - run: USExitSwitch-cli.exe --license <key>");
            return false;
        }

        /// <summary>
        /// A relay's threads live in this process, so when the browser pid goes through one, this
        /// stays until that browser has ended, as --watch waits for it.
        /// </summary>
        private static void StayWhileRelayed(string proxyUrl, int pid)
        {
            // Returns at once when the launch failed (pid -1 or 0) or no relay is running for this
            // URL. Errors while waiting are ignored.
            if (pid <= 0 || !LocalRelay.IsRunning(proxyUrl)) return;
            try { MKBrowser.WaitForExit(pid); }
            catch { }
        }

        /// <summary>
        /// Each cleanup step has its own try block, so one failing step does not stop the ones
        /// after it. Missing registry values or keys are tolerated because of the false throw
        /// flags.
        /// </summary>
        private static void Uninstall()
        {
            SystemProxy.Disable();
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                    if (key != null) key.DeleteValue("MKpanel", false);
            }
            catch { }
            string desk = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            string startmenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\Windows\Start Menu\Programs");
            try { File.Delete(Path.Combine(desk, "MKpanel.lnk")); } catch { }
            try { File.Delete(Path.Combine(desk, "CALNELIA Browser.lnk")); } catch { }
            try { File.Delete(Path.Combine(startmenu, "MKpanel.lnk")); } catch { }
            try { File.Delete(Path.Combine(startmenu, "CALNELIA Browser.lnk")); } catch { }
            Console.WriteLine("Shortcuts removed, proxy disabled. Program folder: " + Paths.AppDir);
            try
            {
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\MKpanel", false);
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\USExitSwitch", false);
            }
            catch { }
            try
            {
                string dir = Paths.AppDir;
                // cmd waits three seconds before deleting the program folder, which gives this
                // process time to exit and release its files. It runs detached and without a
                // window.
                Process.Start(new ProcessStartInfo("cmd.exe", "/c timeout /t 3 /nobreak >nul & rmdir /s /q \"" + dir + "\"") { CreateNoWindow = true, UseShellExecute = false });
                Console.WriteLine("Program folder will be removed in a few seconds.");
            }
            catch { }
        }

        /// <summary>
        /// Expects at least one argument, and the command name is matched case-insensitively. Each
        /// case reloads AppState from Store, so a command sees whatever the last save wrote.
        /// </summary>
        public static void Run(string[] args)
        {
            AttachConsole(-1);
            switch (args[0].ToLowerInvariant())
            {
                case "--status":
                    {
                        AppState st = Store.Load();
                        Console.WriteLine("browser_exit_enabled=" + (st.Enabled ? 1 : 0));
                        Console.WriteLine("browser_exit=" + st.ActiveUrl);
                        Console.WriteLine("system_proxy_enable=" + (SystemProxy.IsEnabled ? 1 : 0) + " (MKpanel does not touch this)");
                        break;
                    }
                // Sets the given URL as the exit and turns routing mode off. Routing is applied
                // before the state is saved.
                case "--on":
                    if (args.Length < 2) { Console.WriteLine("usage: --on socks5://host:port"); break; }
                    if (!RequireLicense()) break;
                    {
                        AppState st = Store.Load();
                        st.ActiveUrl = Util.SanitizeUserInput(args[1]);
                        st.Enabled = true;
                        st.RouteMode = "off";
                        Routing.Apply(st);
                        Store.Save(st);
                        Console.WriteLine("browser exit set to " + st.ActiveUrl);
                        break;
                    }
                // Only clears Enabled and saves; no routing is applied here.
                case "--off":
                    {
                        AppState st = Store.Load();
                        st.Enabled = false;
                        Store.Save(st);
                        Console.WriteLine("browser exit disabled");
                        break;
                    }
                // Arguments after the mode become newline-separated domains. For example, "--route
                // only a.com b.com" stores mode "only" with domains "a.com\nb.com". This command
                // also turns the exit on.
                case "--route":
                    if (args.Length < 2) { Console.WriteLine("usage: --route off|only|skip [domains...]"); break; }
                    if (!RequireLicense()) break;
                    {
                        AppState st = Store.Load();
                        st.RouteMode = args[1].ToLowerInvariant();
                        st.RouteDomains = string.Join("\n", args.Skip(2).ToArray());
                        st.Enabled = true;
                        Routing.Apply(st);
                        Store.Save(st);
                        Console.WriteLine("route=" + st.RouteMode + " pac=" + Paths.PacFile);
                        break;
                    }
                case "--test":
                    if (args.Length < 2) { Console.WriteLine("usage: --test socks5://host:port"); break; }
                    {
                        // Tests the URL without loading or saving state. The 12 is passed straight
                        // to ProxyTester.Test.
                        ProxyEntry r = ProxyTester.Test(Util.SanitizeUserInput(args[1]), 12);
                        Console.WriteLine(r.Url + " status=" + r.Status + " country=" + r.Country + " city=" + r.City + " ip=" + r.Ip + " ms=" + r.Ms);
                        break;
                    }
                case "--find":
                    {
                        string country = args.Length > 1 ? args[1] : "us";
                        // The defaults are country "us", 5 results and no site. A non-numeric
                        // count prints the usage.
                        int count = 5;
                        // For example, "--find de 3" searches country "de" for 3 results with no
                        // site filter.
                        if (args.Length > 2 && !int.TryParse(args[2], out count)) { Console.WriteLine("usage: --find <cc> <n> [site]"); break; }
                        string site = args.Length > 3 ? args[3] : null;
                        var found = Discovery.FindBest(country, count, site, m => Console.WriteLine(m));
                        foreach (ProxyEntry p in found)
                            Console.WriteLine(p.Url + " " + p.City + " " + p.Ms + "ms");
                        if (found.Count == 0) Console.WriteLine("none found");
                        break;
                    }
                // Creates a profile with the given name and proxy, and uses "us" as the country
                // when none is given. The browser is launched before the profile is added and
                // saved, so Port is already filled when the profile is stored and printed. A
                // failed launch still saves the profile, with pid -1.
                case "--profile":
                    if (args.Length < 3) { Console.WriteLine("usage: --profile <name> <proxy> [country]"); break; }
                    if (!RequireLicense()) break;
                    {
                        AppState st = Store.Load();
                        ProfileEntry prof = new ProfileEntry();
                        prof.Name = args[1];
                        prof.ProxyUrl = Util.SanitizeUserInput(args[2]);
                        prof.Country = args.Length > 3 ? args[3].ToLowerInvariant() : "us";
                        int pid = Browsers.Launch(prof, Util.LangFor(prof.Country));
                        st.Profiles.Add(prof);
                        Store.Save(st);
                        Console.WriteLine("profile=" + prof.Name + " pid=" + pid + " port=" + prof.Port + " dir=" + Browsers.ProfileDir(prof));
                        StayWhileRelayed(prof.ProxyUrl, pid);
                        break;
                    }
                case "--license":
                    if (args.Length < 2) { Console.WriteLine("usage: --license XXXX-XXXX-XXXX-XXXX-XXXX-XXXX-XXXX"); break; }
                    {
                        DateTime until; string why;
                        // The key is saved only if TryValidate accepts it. It is stored in
                        // normalized form, with the expiry written as yyyy-MM-dd.
                        if (!License.TryValidate(args[1], out until, out why))
                        {
                            Console.WriteLine("invalid: " + why);
                            break;
                        }
                        AppState st0 = Store.Load();
                        st0.LicenseKey = License.Normalize(args[1]);
                        st0.LicenseUntil = until.ToString("yyyy-MM-dd");
                        Store.Save(st0);
                        Console.WriteLine("licensed until " + st0.LicenseUntil);
                        break;
                    }
                case "--license-status":
                    {
                        AppState st0 = Store.Load();
                        Console.WriteLine(License.IsActive(st0) ? ("licensed until " + st0.LicenseUntil) : "not licensed");
                        break;
                    }
                // Stores the country code in lower case, as given.
                case "--country":
                    if (args.Length < 2) { Console.WriteLine("usage: --country us"); break; }
                    {
                        AppState st = Store.Load();
                        st.Country = args[1].ToLowerInvariant();
                        Store.Save(st);
                        Console.WriteLine("country=" + st.Country);
                        break;
                    }
                // Stores the engine key in lower case, as given. The settings dialog later shows
                // any key it does not recognise as DuckDuckGo.
                case "--search":
                    if (args.Length < 2) { Console.WriteLine("usage: --search duckduckgo|bing|brave|google"); break; }
                    {
                        AppState st = Store.Load();
                        st.BrowserSearch = args[1].ToLowerInvariant();
                        Store.Save(st);
                        Console.WriteLine("browser search=" + st.BrowserSearch);
                        break;
                    }
                case "--check-exit":
                    {
                        AppState st = Store.Load();
                        // Prints whether the active exit is blocked and the clean exit
                        // FindCleanExit returns, or "none" when it returns null. Nothing is saved.
                        bool blocked = MKBrowser.GoogleBlocked(st.ActiveUrl);
                        Console.WriteLine("active=" + st.ActiveUrl);
                        Console.WriteLine("google_blocked=" + blocked);
                        ProxyEntry clean = MKBrowser.FindCleanExit(st);
                        Console.WriteLine("clean_exit=" + (clean != null ? (clean.Url + " " + clean.City + " " + clean.Ms + "ms") : "none"));
                        break;
                    }
                case "--browser":
                    {
                        string cdp;
                        AppState st = Store.Load();
                        int pid = MKBrowser.Launch(st, out cdp);
                        Console.WriteLine(cdp + (pid > 0 ? (" pid=" + pid + " dir=" + MKBrowser.LastDir) : ""));
                        // When the exit is disabled an empty URL is passed, so waiting depends
                        // only on a relay for that value.
                        StayWhileRelayed(st.Enabled ? st.ActiveUrl : "", pid);
                        break;
                    }
                case "--uninstall":
                    Uninstall();
                    break;
                // Any unrecognised first argument prints a short command summary.
                default:
                    Console.WriteLine("commands: --status --on <url> --off --route <mode> [domains] --test <url> --find <cc> <n> [site] --profile <name> <proxy> [cc]");
                    break;
            }
        }
    }
}
