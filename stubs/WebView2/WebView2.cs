// STAND-IN for the page renderer behind the Microsoft.Web.WebView2 package: the Edge WebView2 runtime,
// reached through WebView2Loader.dll, which exists only on Windows. The build off Windows
// (WebView2Stub=true, see USExitSwitch.csproj) compiles this file instead of the package, so that
// BrowserForm's own code runs there. It holds only the members BrowserForm uses, with the package's
// names and signatures.
// What it does: CreateAsync creates the user data folder; a navigation raises, asynchronously on the
// UI thread, WebResourceRequested for the document (when a filter matches; a response set there is
// the page), SourceChanged, HistoryChanged and DocumentTitleChanged in the runtime's order; it keeps a
// back/forward history; the title of a string is its <title>, of an http(s) page its address (or the
// response's <title>); the control paints the address, the title and a refused status.
// What it does not: it fetches nothing from the network, runs no script, lays out no HTML, follows no
// link and opens no new window (NewWindowRequested is never raised), ignores the browser arguments.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext
    {
        All, Document, Stylesheet, Image, Media, Font, Script, XmlHttpRequest, Fetch, TextTrack,
        EventSource, Websocket, Manifest, SignedExchange, Ping, CspViolationReport, Other
    }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null, string language = null, string targetCompatibleBrowserVersion = null, bool allowSingleSignOnUsingOSPrimaryAccount = false)
        {
            AdditionalBrowserArguments = additionalBrowserArguments;
        }

        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        internal CoreWebView2Environment(string userDataFolder) { UserDataFolder = userDataFolder; }

        public string UserDataFolder { get; private set; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            string dir = userDataFolder ?? Application.ExecutablePath + ".WebView2";
            return Task.Run(delegate
            {
                Directory.CreateDirectory(dir);
                return new CoreWebView2Environment(dir);
            });
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers)
        {
            return new CoreWebView2WebResourceResponse { Content = Content, StatusCode = StatusCode, ReasonPhrase = ReasonPhrase };
        }
    }

    public class CoreWebView2WebResourceResponse
    {
        internal CoreWebView2WebResourceResponse() { }
        public Stream Content { get; set; }
        public int StatusCode { get; set; }
        public string ReasonPhrase { get; set; }
    }

    public class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest() { }
        public string Uri { get; set; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2WebResourceRequestedEventArgs(string uri, CoreWebView2WebResourceContext context)
        {
            Request = new CoreWebView2WebResourceRequest { Uri = uri };
            ResourceContext = context;
        }

        public CoreWebView2WebResourceRequest Request { get; private set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
        public CoreWebView2WebResourceContext ResourceContext { get; private set; }
    }

    public class CoreWebView2SourceChangedEventArgs : EventArgs
    {
        internal CoreWebView2SourceChangedEventArgs(bool isNewDocument) { IsNewDocument = isNewDocument; }
        public bool IsNewDocument { get; private set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs() { }
        public string Uri { get; private set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2Settings
    {
        internal CoreWebView2Settings() { AreDevToolsEnabled = true; }
        public bool AreDevToolsEnabled { get; set; }
    }

    public class CoreWebView2
    {
        /// <summary>One history entry: an address and, for a string or a response, its HTML.</summary>
        private class Page
        {
            public string Uri, Html;
            public int Status = 200;
            public string Reason = "";
        }

        private readonly WebView2.WinForms.WebView2 _view;
        private readonly List<Page> _history = new List<Page>();
        private readonly List<KeyValuePair<Regex, CoreWebView2WebResourceContext>> _filters = new List<KeyValuePair<Regex, CoreWebView2WebResourceContext>>();
        private int _index = -1;

        internal CoreWebView2(CoreWebView2Environment environment, WebView2.WinForms.WebView2 view)
        {
            Environment = environment;
            Settings = new CoreWebView2Settings();
            DocumentTitle = "";
            _view = view;
        }

        public CoreWebView2Environment Environment { get; private set; }
        public CoreWebView2Settings Settings { get; private set; }
        public string DocumentTitle { get; private set; }
        public string Source { get { return _index < 0 ? "about:blank" : _history[_index].Uri; } }
        public bool CanGoBack { get { return _index > 0; } }
        public bool CanGoForward { get { return _index < _history.Count - 1; } }

        public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
        public event EventHandler<object> HistoryChanged;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
#pragma warning disable 67 // no page script runs here, so nothing asks for a new window
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
#pragma warning restore 67

        /// <summary>Shown status and reason of the current page (for the control's painting).</summary>
        internal string Refusal
        {
            get { return _index < 0 || _history[_index].Status < 400 ? "" : "HTTP " + _history[_index].Status + " " + _history[_index].Reason; }
        }

        public void Navigate(string uri)
        {
            Uri u;
            if (uri == null || !System.Uri.TryCreate(uri, UriKind.Absolute, out u)) throw new ArgumentException("The value is not an absolute URI.", "uri");
            Load(new Page { Uri = u.AbsoluteUri }, -1);
        }

        public void NavigateToString(string htmlContent)
        {
            Load(new Page { Uri = "about:blank", Html = htmlContent ?? "" }, -1);
        }

        public void GoBack() { if (CanGoBack) Load(_history[_index - 1], _index - 1); }
        public void GoForward() { if (CanGoForward) Load(_history[_index + 1], _index + 1); }
        public void Reload() { if (_index >= 0) Load(_history[_index], _index); }

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext)
        {
            Regex pattern = new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase);
            _filters.Add(new KeyValuePair<Regex, CoreWebView2WebResourceContext>(pattern, ResourceContext));
        }

        /// <summary>
        /// Runs one navigation later on the UI thread, as the runtime does. at -1 adds the page
        /// after the current entry and drops the forward entries; otherwise it moves to entry at.
        /// </summary>
        private void Load(Page page, int at)
        {
            _view.BeginInvoke(new Action(delegate
            {
                if (_view.IsDisposed) return;
                if (page.Uri.StartsWith("http", StringComparison.OrdinalIgnoreCase)) Request(page);
                if (at < 0)
                {
                    _history.RemoveRange(_index + 1, _history.Count - _index - 1);
                    _history.Add(page);
                    at = _history.Count - 1;
                }
                _index = at;
                if (SourceChanged != null) SourceChanged(this, new CoreWebView2SourceChangedEventArgs(true));
                if (HistoryChanged != null) HistoryChanged(this, null);
                string title = TitleOf(page.Html) ?? page.Uri;
                if (title != DocumentTitle)
                {
                    DocumentTitle = title;
                    if (DocumentTitleChanged != null) DocumentTitleChanged(this, null);
                }
                _view.Invalidate();
            }));
        }

        /// <summary>The document request: a matching filter lets the host answer it, else it is "200" with nothing fetched.</summary>
        private void Request(Page page)
        {
            page.Status = 200; page.Reason = ""; page.Html = null;
            if (WebResourceRequested == null || !_filters.Exists(f => f.Key.IsMatch(page.Uri) && (f.Value == CoreWebView2WebResourceContext.All || f.Value == CoreWebView2WebResourceContext.Document))) return;
            CoreWebView2WebResourceRequestedEventArgs e = new CoreWebView2WebResourceRequestedEventArgs(page.Uri, CoreWebView2WebResourceContext.Document);
            WebResourceRequested(this, e);
            if (e.Response == null) return;
            page.Status = e.Response.StatusCode;
            page.Reason = e.Response.ReasonPhrase ?? "";
            if (e.Response.Content != null) using (StreamReader r = new StreamReader(e.Response.Content)) page.Html = r.ReadToEnd();
        }

        private static string TitleOf(string html)
        {
            if (html == null) return null;
            Match m = Regex.Match(html, "<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return m.Success ? System.Net.WebUtility.HtmlDecode(m.Groups[1].Value.Trim()) : "about:blank";
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        private double _zoom = 1.0;
        private Color _background = Color.White;

        public WebView2()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public double ZoomFactor { get { return _zoom; } set { _zoom = value; Invalidate(); } }

        public Color DefaultBackgroundColor { get { return _background; } set { _background = value; Invalidate(); } }

        /// <summary>Completes later on the UI thread, as the runtime's start does.</summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (!IsHandleCreated) CreateHandle();
            TaskCompletionSource<object> done = new TaskCompletionSource<object>();
            BeginInvoke(new Action(delegate
            {
                if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(environment, this);
                done.SetResult(null);
            }));
            return done.Task;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(_background);
            if (CoreWebView2 == null) return;
            Color ink = _background.GetBrightness() > 0.5f ? Color.FromArgb(32, 33, 36) : Color.FromArgb(232, 236, 244);
            using (Font small = new Font(Font.FontFamily, 9f * (float)_zoom))
            using (Font big = new Font(Font.FontFamily, 18f * (float)_zoom, FontStyle.Bold))
            using (Brush b = new SolidBrush(ink))
            using (Brush red = new SolidBrush(Color.FromArgb(231, 76, 60)))
            {
                RectangleF r = new RectangleF(24, 20, Math.Max(1, Width - 48), Math.Max(1, Height - 40));
                e.Graphics.DrawString(CoreWebView2.Source, small, b, r);
                r.Y += small.GetHeight(e.Graphics) * 2;
                e.Graphics.DrawString(CoreWebView2.DocumentTitle, big, b, r);
                r.Y += big.GetHeight(e.Graphics) * 2;
                e.Graphics.DrawString(CoreWebView2.Refusal, big, red, r);
            }
        }
    }
}
