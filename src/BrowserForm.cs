/*
 * Builds a tabbed browser window on WebView2 whose traffic follows the program's proxy settings.
 * All tabs of a window share one CoreWebView2Environment, created lazily when the first tab
 * starts. Its command-line arguments (proxy, optional PAC file, language) are worked out from
 * AppState on a pool thread, so a later change of exit only reaches windows opened afterwards.
 * Each tab owns a WebView2 and a header in the strip, and Start wires the view's events back to
 * ShowState, which repaints the toolbar, star and status line for the current tab. Bookmarks,
 * settings and an exit swap change the shared AppState and save it through Store.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace USExitSwitch
{
    /// <summary>
    /// The built-in browser: tabs of WebView2 views sharing one environment per window, whose browser
    /// arguments carry the active exit. Its data folder is new for each window and is erased once this
    /// process is gone, so nothing of a session is kept.
    /// </summary>
    public class BrowserForm : Form
    {
        /// <summary>Requests to these hosts and their subdomains get a 403 unless ad blocking is off.</summary>
        private static readonly string[] AdHosts =
        {
            "doubleclick.net", "googlesyndication.com", "googleadservices.com", "google-analytics.com",
            "googletagmanager.com", "googletagservices.com", "adservice.google.com", "amazon-adsystem.com",
            "adnxs.com", "adsrvr.org", "criteo.com", "criteo.net", "taboola.com", "outbrain.com",
            "scorecardresearch.com", "quantserve.com", "moatads.com", "pubmatic.com", "rubiconproject.com",
            "openx.net", "casalemedia.com", "hotjar.com", "yieldmo.com", "zedo.com", "advertising.com"
        };

        /// <summary>Key, shown name and query prefix of each search engine; the first is the fallback.</summary>
        private static readonly string[][] Engines =
        {
            new[] { "duckduckgo", "DuckDuckGo", "https://duckduckgo.com/?q=" },
            new[] { "bing", "Bing", "https://www.bing.com/search?q=" },
            new[] { "brave", "Brave", "https://search.brave.com/search?q=" },
            new[] { "google", "Google", "https://www.google.com/search?q=" }
        };

        /// <summary>
        /// Accent does not change with the theme; the other colours stay unset until ApplyTheme
        /// runs, which the constructor does before any tab can exist.
        /// </summary>
        private static readonly Color Accent = Color.FromArgb(46, 204, 113);
        private Color Bg, Card, Card2, Txt, Muted, Line;

        private readonly AppState _state;
        private readonly bool _standalone;
        /// <summary>
        /// A GUID in the temp folder gives each window its own profile folder, so two windows never
        /// share cookies or cache.
        /// </summary>
        internal readonly string DataDir = Path.Combine(Path.GetTempPath(), "MellaVel-browser-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Cached task, so every tab awaits the same environment and it is created at most once per
        /// window.
        /// </summary>
        private Task<CoreWebView2Environment> _env;
        /// <summary>
        /// Shown in the status line; it reads "..." until the environment has been created.
        /// </summary>
        private string _exit = "...";

        /// <summary>
        /// Tabs are kept in strip order; Current is the visible tab and stays null until the first
        /// tab opens.
        /// </summary>
        internal readonly List<BrowserTab> Tabs = new List<BrowserTab>();
        internal BrowserTab Current;
        internal TextBox Address;
        internal Button Back, Forward, ReloadButton, Star, LocationButton, SettingsButton, Plus;
        private FlowLayoutPanel _strip, _marks;
        private Panel _bar, _views;
        private Label _status;
        private readonly ToolTip _tips = new ToolTip();

        public BrowserForm(AppState state, bool standalone)
        {
            _state = state;
            _standalone = standalone;
            Text = "CALNELIA Browser";
            Width = 1180;
            Height = 800;
            MinimumSize = new Size(640, 420);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9f);
            try { Icon icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); if (icon != null) Icon = icon; }
            catch { }

            _views = new Panel { Dock = DockStyle.Fill };
            _status = new Label { Dock = DockStyle.Bottom, Height = 22, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0) };
            _marks = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 30, WrapContents = false, Padding = new Padding(6, 2, 6, 0) };
            _bar = new Panel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(6, 6, 6, 6) };
            _strip = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36, WrapContents = false, Padding = new Padding(6, 0, 6, 0) };
            // Fill is added first and the top bars last, so the tab strip ends up topmost, then
            // the address bar, then the bookmarks row, with the status line at the bottom.
            Controls.Add(_views);
            Controls.Add(_status);
            Controls.Add(_marks);
            Controls.Add(_bar);
            Controls.Add(_strip);

            Plus = ChromeButton("+", "New tab");
            Plus.Margin = new Padding(0, 6, 0, 0);
            // A null url makes the new tab show the home page.
            Plus.Click += delegate { NewTab(null); };
            _strip.Controls.Add(Plus);

            // Docked in reverse: the last added sits outermost, so the bar reads back, forward,
            // reload, the address, the star, My Location and Settings.
            Address = new TextBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10.5f) };
            Address.KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.Enter) return;
                // Keeps the Enter key from also reaching the text box after it has been handled.
                e.SuppressKeyPress = true;
                Go(Address.Text);
            };
            _bar.Controls.Add(Address);
            Star = BarButton("☆", "Bookmark this page", DockStyle.Right, 34);
            Star.Click += delegate { AddBookmark(); };
            LocationButton = BarButton("My Location", "Where sites see you", DockStyle.Right, 92);
            LocationButton.Click += delegate { ShowLocation(); };
            SettingsButton = BarButton("Settings", "Browser settings", DockStyle.Right, 74);
            SettingsButton.Click += delegate { OpenSettings(); };
            ReloadButton = BarButton("⟳", "Reload", DockStyle.Left, 34);
            // OnView drops the click while the current view is still starting.
            ReloadButton.Click += delegate { OnView(c => c.Reload()); };
            Forward = BarButton("→", "Forward", DockStyle.Left, 34);
            Forward.Click += delegate { OnView(c => c.GoForward()); };
            Back = BarButton("←", "Back", DockStyle.Left, 34);
            Back.Click += delegate { OnView(c => c.GoBack()); };

            ApplyTheme();
            RefreshBookmarks();
            // Posted, so that a caller navigating right after Show (Mono raises Shown inside it)
            // has opened its tab by then; otherwise the window starts on the home page.
            Shown += delegate { BeginInvoke(new Action(delegate { if (Tabs.Count == 0) NewTab(null); })); };
            FormClosed += delegate
            {
                // The WebView2 processes hold the folder until this process ends; the watcher
                // erases it then.
                MKBrowser.Watch(Process.GetCurrentProcess().Id, DataDir);
                // In standalone mode this window is the whole program, so closing it ends the
                // message loop.
                if (_standalone) Application.Exit();
            };
        }

        /// <summary>Opens url in a new tab; the tab waits for the view if it is not ready yet.</summary>
        public void NavigateExternal(string url)
        {
            NewTab(url);
        }

        /* ------------------------------------------------------------ environment */

        private Task<CoreWebView2Environment> Env()
        {
            // The first caller starts creation, and later callers get the same task even while it
            // is still running.
            if (_env == null) _env = CreateEnv();
            return _env;
        }

        private async Task<CoreWebView2Environment> CreateEnv()
        {
            string exit = null;
            // The exit check and the relay may wait on the network or the disk, so they run off
            // the UI thread; exit is filled through the closure and read only after the await.
            string args = await Task.Run(delegate
            {
                CheckExit();
                return Arguments(_state, out exit);
            });
            // The continuation runs back on the UI thread, so writing the field that ShowState
            // reads is done there.
            _exit = exit;
            // A null browser folder uses the installed WebView2 runtime; the arguments apply to
            // every view made from this environment.
            return await CoreWebView2Environment.CreateAsync(null, DataDir, new CoreWebView2EnvironmentOptions(args));
        }

        /// <summary>With the exit check on, an exit that Google blocks is swapped for a clean one and saved.</summary>
        private void CheckExit()
        {
            // GoogleBlocked is checked last, so no probe is made while the check is off or the
            // proxy is disabled.
            if (!_state.BrowserExitCheck || !_state.Enabled || !MKBrowser.GoogleBlocked(_state.ActiveUrl)) return;
            ProxyEntry clean = MKBrowser.FindCleanExit(_state);
            if (clean == null) return;
            // The exit is switched, routing re-applied and the state saved before Arguments reads
            // ActiveUrl, so the new exit is the one the browser uses.
            _state.ActiveUrl = clean.Url;
            Routing.Apply(_state);
            Store.Save(_state);
        }

        /// <summary>The browser arguments for the state's exit, routing and country; exit says what is in use.</summary>
        internal static string Arguments(AppState st, out string exit)
        {
            List<string> args = new List<string>();
            // Stays "direct" when the proxy is off or no address is set.
            exit = "direct";
            if (st.Enabled && st.ActiveUrl.Length > 0)
            {
                string proxy = Util.NormalizeForCurl(st.ActiveUrl);
                // An address with credentials goes through the local relay; if the relay gives
                // back null, the original address is passed unchanged.
                if (st.ActiveUrl.IndexOf('@') >= 0)
                {
                    // Chromium will not authenticate to a proxy given on its command line - run
                    // the local relay.
                    string local = LocalRelay.EnsureRunning(st.ActiveUrl);
                    if (local != null) proxy = Util.NormalizeForCurl(local);
                }
                // The value is quoted so that it stays a single argument.
                args.Add("--proxy-server=\"" + proxy + "\"");
                string scheme;
                // The scheme is discarded; only the exit text is kept.
                Util.SplitProxy(st.ActiveUrl, out scheme, out exit);
            }
            // The PAC argument can be added next to the proxy argument. Example: proxy off and
            // RouteMode "skip" leave exit reading "direct, routing skip".
            if (st.RouteMode != "off" && File.Exists(Paths.PacFile))
            {
                args.Add("--proxy-pac-url=\"" + new Uri(Paths.PacFile).AbsoluteUri + "\"");
                exit += ", routing " + st.RouteMode;
            }
            args.Add("--lang=" + Util.LangFor(st.Country));
            return string.Join(" ", args);
        }

        /* ------------------------------------------------------------ tabs */

        private BrowserTab NewTab(string url)
        {
            BrowserTab tab = new BrowserTab();
            tab.View = new WebView2 { Dock = DockStyle.Fill, Visible = false };
            tab.Header = new Panel { Size = new Size(190, 30), Margin = new Padding(0, 6, 4, 0) };
            tab.Title = new Button { Dock = DockStyle.Fill, Text = tab.Text, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, FlatStyle = FlatStyle.Flat };
            tab.Close = new Button { Dock = DockStyle.Right, Width = 28, Text = "×", FlatStyle = FlatStyle.Flat };
            tab.Title.FlatAppearance.BorderSize = 0;
            tab.Close.FlatAppearance.BorderSize = 0;
            tab.Title.Click += delegate { Select(tab); };
            tab.Close.Click += delegate { CloseTab(tab); };
            tab.Header.Controls.Add(tab.Title);
            tab.Header.Controls.Add(tab.Close);
            _strip.Controls.Add(tab.Header);
            // Moves the plus button back to the end, after the header just added.
            _strip.Controls.SetChildIndex(Plus, _strip.Controls.Count - 1);
            _views.Controls.Add(tab.View);
            Tabs.Add(tab);
            Style(tab);
            Select(tab);
            // Start is async and returns at once, so a url given here is navigated only when the
            // view is ready.
            Start(tab, url);
            return tab;
        }

        private async void Start(BrowserTab tab, string url)
        {
            try
            {
                CoreWebView2Environment env = await Env();
                // The tab may have been closed while the environment was being created, and a
                // disposed view must not be initialised.
                if (tab.View.IsDisposed) return;
                await tab.View.EnsureCoreWebView2Async(env);
            }
            catch (Exception ex)
            {
                Paths.Log("browser view failed: " + ex.Message);
                // The window may have closed while the view was starting.
                if (!IsDisposed) _status.Text = "  The page view could not start: " + ex.Message;
                return;
            }
            // Checked again because the tab can be closed during EnsureCoreWebView2Async as well.
            if (tab.View.IsDisposed) return;
            CoreWebView2 core = tab.View.CoreWebView2;
            core.Settings.AreDevToolsEnabled = _state.BrowserDevTools;
            // Every request passes the filter; Refuse checks the setting, so turning ad blocking
            // on or off applies at once.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            // The handler captures its own tab, so blocked requests are counted on the tab that
            // made them.
            core.WebResourceRequested += (s, e) => Refuse(tab, e);
            core.SourceChanged += delegate
            {
                tab.Url = core.Source;
                // A background tab updates its own Url but leaves the address box alone.
                if (tab == Current) Address.Text = Display(tab.Url);
                ShowState();
            };
            core.HistoryChanged += delegate { ShowState(); };
            core.DocumentTitleChanged += delegate
            {
                tab.Text = core.DocumentTitle;
                tab.Title.Text = tab.Text;
                ShowState();
            };
            core.NewWindowRequested += (s, e) =>
            {
                // Marking the request handled stops WebView2 from opening its own popup window;
                // the page opens as a tab here, in the same environment and proxy.
                e.Handled = true;
                NewTab(e.Uri);
            };
            if (url != null) core.Navigate(url);
            else Home(core);
            ShowState();
        }

        private void Select(BrowserTab tab)
        {
            Current = tab;
            foreach (BrowserTab t in Tabs)
            {
                // Hidden views stay in the panel, so background tabs keep loading.
                t.View.Visible = t == tab;
                t.Title.BackColor = t.Close.BackColor = t == tab ? Card2 : Card;
            }
            Address.Text = Display(tab.Url);
            ShowState();
        }

        private void CloseTab(BrowserTab tab)
        {
            // The index is read before removal so that a neighbour can be chosen: closing index 1
            // of four tabs selects the tab that moved into index 1, and closing index 3 of four
            // selects Min(3, 2) = 2.
            int i = Tabs.IndexOf(tab);
            Tabs.Remove(tab);
            _strip.Controls.Remove(tab.Header);
            _views.Controls.Remove(tab.View);
            tab.Header.Dispose();
            tab.View.Dispose();
            // Closing the last tab closes the window, which runs the FormClosed cleanup.
            if (Tabs.Count == 0) Close();
            else if (tab == Current) Select(Tabs[Math.Min(i, Tabs.Count - 1)]);
        }

        /// <summary>Runs act on the current tab's view once it is ready.</summary>
        private void OnView(Action<CoreWebView2> act)
        {
            // CoreWebView2 is null while the view is starting; the action is then dropped, not
            // queued.
            if (Current != null && Current.View.CoreWebView2 != null) act(Current.View.CoreWebView2);
        }

        /* ------------------------------------------------------------ navigation */

        /// <summary>What Enter in the address box does: an address is opened, anything else searched.</summary>
        internal void Go(string text)
        {
            // Null counts as empty, and blank input does nothing.
            string t = (text ?? "").Trim();
            if (t.Length > 0) OnView(c => c.Navigate(ToUrl(t, _state.BrowserSearch)));
        }

        /// <summary>Text with "://", or a word with a dot (or a local host), is an address; the rest is searched.</summary>
        private static string ToUrl(string text, string engine)
        {
            bool scheme = text.Contains("://");
            bool local = text.StartsWith("localhost") || text.StartsWith("127.");
            string url = scheme ? text : (local ? "http://" : "https://") + text;
            Uri u;
            if ((scheme || (text.IndexOf(' ') < 0 && (local || text.Contains(".")))) && Uri.TryCreate(url, UriKind.Absolute, out u)) return url;
            return Engine(engine)[2] + Uri.EscapeDataString(text);
        }

        private static string[] Engine(string key)
        {
            // An unknown or empty key falls back to the first engine.
            return Engines.FirstOrDefault(e => e[0] == key) ?? Engines[0];
        }

        private void Home(CoreWebView2 core)
        {
            // The home setting goes through ToUrl, so a plain word there opens a search.
            if (_state.BrowserHome.Trim().Length > 0) core.Navigate(ToUrl(_state.BrowserHome.Trim(), _state.BrowserSearch));
            else core.NavigateToString(StartPage());
        }

        /// <summary>The built-in start page: a search box for the chosen engine and the bookmarks.</summary>
        private string StartPage()
        {
            string[] engine = Engine(_state.BrowserSearch);
            string action = engine[2].Substring(0, engine[2].IndexOf('?'));
            StringBuilder marks = new StringBuilder();
            foreach (Bookmark b in _state.Bookmarks)
                marks.Append("<a href='" + WebUtility.HtmlEncode(b.Url) + "'>" + WebUtility.HtmlEncode(b.Title) + "</a>");
            return "<!doctype html><html><head><meta charset='utf-8'><title>New tab</title><style>"
                + "body{margin:0;background:" + Html(Bg) + ";color:" + Html(Txt) + ";font-family:'Segoe UI',system-ui,sans-serif}"
                + ".wrap{max-width:620px;margin:18vh auto 0;padding:0 20px;text-align:center}"
                + "h1{font-size:26px;font-weight:600;margin:0 0 22px}"
                + "input{width:100%;box-sizing:border-box;padding:13px 16px;font-size:16px;border-radius:12px;outline:0;"
                + "border:1px solid " + Html(Line) + ";background:" + Html(Card2) + ";color:" + Html(Txt) + "}"
                + "input:focus{border-color:" + Html(Accent) + "}"
                + ".marks{margin-top:26px;display:flex;flex-wrap:wrap;gap:8px;justify-content:center}"
                + "a{padding:7px 12px;border-radius:9px;background:" + Html(Card) + ";color:" + Html(Txt) + ";text-decoration:none;font-size:13px}"
                + "a:hover{color:" + Html(Accent) + "}</style></head><body><div class='wrap'><h1>Search privately</h1>"
                + "<form action='" + action + "' method='get'><input name='q' autofocus placeholder='Search with " + engine[1] + "'></form>"
                + "<div class='marks'>" + marks + "</div></div></body></html>";
        }

        private static string Html(Color c)
        {
            // Example: Accent (46, 204, 113) gives "#2ecc71".
            return "#" + c.R.ToString("x2") + c.G.ToString("x2") + c.B.ToString("x2");
        }

        /// <summary>The start page and My Location are strings, which WebView2 shows as about:blank.</summary>
        private static string Display(string url)
        {
            return url == "about:blank" ? "" : url;
        }

        private void ShowLocation()
        {
            // The page is built for the current theme and replaces the page in the current tab.
            OnView(c => c.NavigateToString(LocationPage.Build(_state.BrowserTheme)));
        }

        /* ------------------------------------------------------------ ad blocking */

        private void Refuse(BrowserTab tab, CoreWebView2WebResourceRequestedEventArgs e)
        {
            // Leaving Response unset lets the request go ahead normally.
            if (_state.BrowserNoAdblock || !IsAdHost(e.Request.Uri)) return;
            // Supplying a response means the request never leaves the browser; the page sees a 403
            // with no body.
            e.Response = tab.View.CoreWebView2.Environment.CreateWebResourceResponse(null, 403, "Blocked", "");
            tab.Blocked++;
            // The status line shows the new count for the current tab.
            ShowState();
        }

        private static bool IsAdHost(string url)
        {
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return false;
            string host = u.Host.ToLowerInvariant();
            // The leading dot limits matches to subdomains: "stats.g.doubleclick.net" is blocked,
            // "notdoubleclick.net" is not.
            return AdHosts.Any(d => host == d || host.EndsWith("." + d));
        }

        /* ------------------------------------------------------------ bookmarks */

        /// <summary>The star saves the current page as a bookmark, once.</summary>
        private void AddBookmark()
        {
            // Only http and https pages can be saved, so the start page and My Location are
            // skipped; duplicates are judged by the exact URL string.
            if (Current == null || !Current.Url.StartsWith("http") || _state.Bookmarks.Any(b => b.Url == Current.Url)) return;
            _state.Bookmarks.Add(new Bookmark(Current.Text, Current.Url));
            Store.Save(_state);
            RefreshBookmarks();
            ShowState();
        }

        private void RefreshBookmarks()
        {
            // The list is copied first, because disposing a control removes it from the collection
            // being walked.
            foreach (Control c in _marks.Controls.Cast<Control>().ToList()) c.Dispose();
            foreach (Bookmark b in _state.Bookmarks)
            {
                string url = b.Url;
                string title = b.Title.Length > 0 ? b.Title : b.Url;
                // Long titles are cut to 28 characters: a 40-character title shows its first 27
                // characters plus "…".
                Button mark = new Button { Text = title.Length > 28 ? title.Substring(0, 27) + "…" : title, AutoSize = true, Height = 24, Margin = new Padding(0, 0, 4, 0), FlatStyle = FlatStyle.Flat, BackColor = Card2, ForeColor = Txt };
                mark.FlatAppearance.BorderSize = 0;
                mark.Click += delegate
                {
                    // If the current view is not ready yet, the bookmark opens in a new tab
                    // instead.
                    if (Current != null && Current.View.CoreWebView2 != null) Current.View.CoreWebView2.Navigate(url);
                    else NewTab(url);
                };
                _marks.Controls.Add(mark);
            }
            // The row is hidden when there are no bookmarks.
            _marks.Visible = _state.Bookmarks.Count > 0;
        }

        /* ------------------------------------------------------------ settings and look */

        private void OpenSettings()
        {
            using (BrowserSettingsForm f = new BrowserSettingsForm(_state))
            {
                // Any result other than OK returns without saving or restyling.
                if (f.ShowDialog(this) != DialogResult.OK) return;
            }
            Store.Save(_state);
            // The theme is applied first so that Style, RefreshBookmarks and Select pick up the
            // new colours.
            ApplyTheme();
            RefreshBookmarks();
            foreach (BrowserTab t in Tabs)
            {
                Style(t);
                // Views that have not started yet get the setting later, in Start.
                if (t.View.CoreWebView2 != null) t.View.CoreWebView2.Settings.AreDevToolsEnabled = _state.BrowserDevTools;
            }
            // Re-selecting repaints the selected tab's highlight in the new colours and refreshes
            // the status line.
            if (Current != null) Select(Current);
        }

        private void ApplyTheme()
        {
            // Any value other than "light" gives the dark palette.
            bool light = _state.BrowserTheme == "light";
            Bg = light ? Color.FromArgb(245, 247, 249) : Color.FromArgb(16, 18, 23);
            Card = light ? Color.FromArgb(233, 236, 240) : Color.FromArgb(23, 27, 36);
            Card2 = light ? Color.White : Color.FromArgb(30, 35, 45);
            Txt = light ? Color.FromArgb(32, 33, 36) : Color.FromArgb(232, 236, 244);
            Muted = light ? Color.FromArgb(95, 99, 104) : Color.FromArgb(148, 158, 176);
            Line = light ? Color.FromArgb(218, 222, 228) : Color.FromArgb(42, 50, 64);
            BackColor = Bg;
            ForeColor = Txt;
            _strip.BackColor = _status.BackColor = Bg;
            _bar.BackColor = _marks.BackColor = Card;
            _status.ForeColor = Muted;
            foreach (Button b in _bar.Controls.OfType<Button>().Concat(new[] { Plus }))
                b.FlatAppearance.BorderColor = Line;
            foreach (Control c in _bar.Controls) { c.BackColor = Card2; c.ForeColor = Txt; }
            Plus.BackColor = Card;
            Plus.ForeColor = Txt;
        }

        /// <summary>Zoom and colours of one tab from the settings.</summary>
        private void Style(BrowserTab tab)
        {
            // The setting is a percentage: 125 gives a factor of 1.25.
            tab.View.ZoomFactor = _state.BrowserZoom / 100.0;
            tab.View.DefaultBackgroundColor = Bg;
            tab.Header.BackColor = Card;
            tab.Title.ForeColor = tab.Close.ForeColor = Txt;
        }

        /// <summary>Buttons, star, window title and status line for the current tab.</summary>
        private void ShowState()
        {
            // Events can arrive after the window is disposed or before the first tab exists.
            if (IsDisposed || Current == null) return;
            CoreWebView2 core = Current.View.CoreWebView2;
            Back.Enabled = core != null && core.CanGoBack;
            Forward.Enabled = core != null && core.CanGoForward;
            Star.Text = _state.Bookmarks.Any(b => b.Url == Current.Url) ? "★" : "☆";
            Text = Current.Text + " - CALNELIA Browser";
            // Example: "  Exit: direct     3 blocked".
            _status.Text = "  Exit: " + _exit + "     " + Current.Blocked + " blocked" + (_state.BrowserNoAdblock ? " (ad blocking off)" : "");
        }

        private Button BarButton(string text, string tip, DockStyle dock, int width)
        {
            Button b = ChromeButton(text, tip);
            b.Dock = dock;
            b.Width = width;
            // Buttons are added in call order, and that order sets where they dock in the bar.
            _bar.Controls.Add(b);
            return b;
        }

        private Button ChromeButton(string text, string tip)
        {
            Button b = new Button { Text = text, Size = new Size(30, 28), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            _tips.SetToolTip(b, tip);
            return b;
        }
    }
}
