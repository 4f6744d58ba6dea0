using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace USExitSwitch.Tests
{
    /// <summary>The browser window on the renderer stand-in (stubs/WebView2), behind the licence.</summary>
    public class BrowserFormTests : IDisposable
    {
        readonly List<BrowserForm> _forms = new List<BrowserForm>();

        public void Dispose()
        {
            foreach (BrowserForm f in _forms)
            {
                f.Dispose();
                try { Directory.Delete(f.DataDir, true); } catch { }
            }
        }

        BrowserForm Show(AppState st)
        {
            // The window's awaits come back through this context, as under Application.Run.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            BrowserForm f = new BrowserForm(st, false);
            _forms.Add(f);
            f.Show();
            return f;
        }

        BrowserForm Open(AppState st)
        {
            BrowserForm f = Show(st);
            TestEnv.Until(() => f.Current != null && f.Current.Url != "");
            return f;
        }

        [Fact]
        public void OpensOnTheStartPage()
        {
            using (new TestEnv())
            using (BrowserForm f = Open(new AppState()))
            {
                TestEnv.Until(() => f.Current.Text == "New tab");
                Assert.Equal("", f.Address.Text);
            }
        }

        [Fact]
        public void AddressBoxSearchesWordsAndOpensAddresses()
        {
            using (new TestEnv())
            using (BrowserForm f = Open(new AppState()))
            {
                f.Go("weather");
                TestEnv.Until(() => f.Current.Url == "https://duckduckgo.com/?q=weather");
                f.Go("example.com/a");
                TestEnv.Until(() => f.Address.Text == "https://example.com/a");
                f.Back.PerformClick();
                TestEnv.Until(() => f.Current.Url == "https://duckduckgo.com/?q=weather");
            }
        }

        [Fact]
        public void TabsOpenAndClose()
        {
            using (new TestEnv())
            using (BrowserForm f = Open(new AppState()))
            {
                BrowserTab first = f.Current;
                f.Plus.PerformClick();
                BrowserTab second = f.Current;
                Assert.Equal(2, f.Tabs.Count);
                TestEnv.Until(() => second.Text == "New tab");
                second.Close.PerformClick();
                Assert.Same(first, f.Current);
                Assert.Single(f.Tabs);
                Assert.True(second.View.IsDisposed);
            }
        }

        [Fact]
        public void StarSavesABookmark()
        {
            using (new TestEnv())
            using (BrowserForm f = Open(new AppState()))
            {
                f.Go("example.com");
                TestEnv.Until(() => f.Current.Url == "https://example.com/");
                f.Star.PerformClick();
                Assert.Equal("https://example.com/", Store.Load().Bookmarks.Single().Url);
            }
        }

        [Fact]
        public void MyLocationShows()
        {
            using (new TestEnv())
            using (BrowserForm f = Open(new AppState()))
            {
                f.LocationButton.PerformClick();
                TestEnv.Until(() => f.Current.Text == "My Location");
            }
        }

        [Fact]
        public void SettingsChangeEngineAndZoom()
        {
            using (new TestEnv())
            using (BrowserForm f = Open(new AppState()))
            using (System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 50 })
            {
                t.Tick += delegate
                {
                    BrowserSettingsForm s = Application.OpenForms.OfType<BrowserSettingsForm>().FirstOrDefault();
                    if (s == null) return;
                    t.Stop();
                    s.Controls.OfType<ComboBox>().First().SelectedItem = "Bing";
                    s.Controls.OfType<NumericUpDown>().First().Value = 150;
                    s.Controls.OfType<Button>().First(b => b.Text == "Save").PerformClick();
                };
                t.Start();
                f.SettingsButton.PerformClick();
                Assert.Equal("bing", Store.Load().BrowserSearch);
                Assert.Equal(1.5, f.Current.View.ZoomFactor);
                f.Go("weather");
                TestEnv.Until(() => f.Current.Url == "https://www.bing.com/search?q=weather");
            }
        }

        [Fact]
        public void AdHostIsRefusedAndCounted()
        {
            using (new TestEnv())
            {
                AppState st = new AppState();
                using (BrowserForm f = Open(st))
                {
                    f.Go("https://ad.doubleclick.net/x");
                    TestEnv.Until(() => f.Current.Url == "https://ad.doubleclick.net/x");
                    Assert.Equal(1, f.Current.Blocked);
                    f.Go("example.com");
                    TestEnv.Until(() => f.Current.Url == "https://example.com/");
                    st.BrowserNoAdblock = true;
                    f.Go("https://ad.doubleclick.net/y");
                    TestEnv.Until(() => f.Current.Url == "https://ad.doubleclick.net/y");
                    Assert.Equal(1, f.Current.Blocked);
                }
            }
        }

        [Fact]
        public void NavigateExternalRightAfterShowLandsThere()
        {
            using (new TestEnv())
            using (BrowserForm f = Show(new AppState()))
            {
                f.NavigateExternal("http://127.0.0.1:9/pay");
                TestEnv.Until(() => f.Current.Url == "http://127.0.0.1:9/pay");
                Assert.Single(f.Tabs);
            }
        }

        [Fact]
        public void ArgumentsCarryTheExitRoutingAndLanguage()
        {
            using (new TestEnv())
            {
                AppState st = new AppState { Enabled = true, ActiveUrl = "socks5://127.0.0.1:1080", Country = "de" };
                string exit;
                string args = BrowserForm.Arguments(st, out exit);
                Assert.Equal("--proxy-server=\"socks5://127.0.0.1:1080\" --lang=de-DE", args);
                Assert.Equal("127.0.0.1:1080", exit);
                st.Enabled = false;
                st.RouteMode = "only";
                st.RouteDomains = "example.com";
                Routing.Apply(st);
                Assert.StartsWith("--proxy-pac-url=\"file:///", BrowserForm.Arguments(st, out exit));
            }
        }
    }
}
