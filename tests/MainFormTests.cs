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
    public class MainFormTests : IDisposable
    {
        const string Dead = "socks5://127.0.0.1:1";
        readonly TestEnv _env = new TestEnv();

        public void Dispose()
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
            Program.StartTab = 0; Program.StartFilter = ""; Program.BrowserOnly = Program.OpenBrowserOnStart = false;
            _env.Dispose();
        }

        static T Get<T>(Control root, string text = null) where T : Control => TestEnv.All(root).OfType<T>().First(c => text == null || c.Text == text);
        /// <summary>Brings the button's tab forward first, as a user would: a hidden button does not click.</summary>
        static void Click(Control root, string text)
        {
            Button b = Get<Button>(root, text);
            for (Control c = b; c != null; c = c.Parent) if (c is TabPage) ((TabControl)c.Parent).SelectedTab = (TabPage)c;
            b.PerformClick();
        }
        static bool Said(Form f, string part) => TestEnv.All(f).OfType<Label>().Any(l => l.Text.Contains(part));
        static bool Open<T>() => Application.OpenForms.OfType<T>().Any();

        static MainForm Show(params string[] urls)
        {
            AppState st = new AppState();
            foreach (string u in urls) st.Proxies.Add(new ProxyEntry { Url = u });
            Store.Save(st);
            MainForm f = new MainForm();
            f.Show();
            Application.DoEvents();
            return f;
        }

        /// <summary>Fills and saves each PromptForm that opens, in turn.</summary>
        static void Answer(params string[] answers)
        {
            Queue<string> q = new Queue<string>(answers);
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 50 };
            t.Tick += delegate
            {
                Form p = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Modal && x.DialogResult == DialogResult.None);
                if (p == null) return;
                Get<TextBox>(p).Text = q.Dequeue();
                if (q.Count == 0) t.Stop();
                Click(p, "Save");
            };
            t.Start();
        }

        [Fact]
        public void StartTabIsClampedAndStartFilterFiltersTheVault()
        {
            Program.StartTab = 9; Program.StartFilter = "0.2:";
            MainForm f = Show("socks5://127.0.0.1:1", "socks5://127.0.0.2:1");
            Assert.Equal("Profiles", Get<TabControl>(f).SelectedTab.Text);
            ListView vault = Get<ListView>(Get<TabPage>(f, "Vault"));
            Assert.Equal("socks5://127.0.0.2:1", vault.Items.Cast<ListViewItem>().Single().Text);
        }

        [Fact]
        public void UseThenOnAndOffSwitchTheSavedExit()
        {
            MainForm f = Show(Dead);
            Click(f, "ON");
            Assert.True(Said(f, "pick one in the Vault"));
            Assert.False(Store.Load().Enabled);
            Get<ListView>(Get<TabPage>(f, "Vault")).Items[0].Selected = true;
            Click(f, "Use");
            Assert.Equal(Dead, Store.Load().ActiveUrl);
            Click(f, "ON");
            Assert.True(Store.Load().Enabled);
            Click(f, "OFF");
            Assert.False(Store.Load().Enabled);
        }

        [Fact]
        public void CountryChoiceIsSaved()
        {
            MainForm f = Show();
            Get<ComboBox>(Get<TabPage>(f, "Switch")).SelectedItem = "jp";
            Assert.Equal("jp", Store.Load().Country);
        }

        [Fact]
        public void RoutingApplyWritesThePacFile()
        {
            MainForm f = Show();
            TabPage page = Get<TabPage>(f, "Routing");
            Get<ComboBox>(page).SelectedItem = "only";
            Get<TextBox>(page).Text = "stripe.com\r\npaypal.com";
            Click(page, "Apply");
            Assert.Equal("only", Store.Load().RouteMode);
            Assert.Equal("stripe.com\npaypal.com", Store.Load().RouteDomains);
            Assert.Contains("\"stripe.com\",\"paypal.com\"", File.ReadAllText(Paths.PacFile));
            Assert.True(Said(f, Paths.PacFile));
            // skip with nothing listed sends every site through the exit, so the PAC file stays.
            Get<ComboBox>(page).SelectedItem = "skip";
            Get<TextBox>(page).Text = "";
            Click(page, "Apply");
            Assert.Contains("var list = [];", File.ReadAllText(Paths.PacFile));
        }

        [Fact]
        public void TestProbesEveryExitAndMergesTheResult()
        {
            MainForm f = Show(Dead);
            Click(f, "Test");
            TestEnv.Until(() => Store.Load().Proxies[0].Checks == 1);
            ProxyEntry e = Store.Load().Proxies[0];
            Assert.Equal("dead", e.Status);
            Assert.Equal(0, e.Oks);
            Assert.NotEqual("", e.LastCheck);
        }

        [Fact]
        public void AddAsksForAUrlAndAddsACustomExit()
        {
            MainForm f = Show();
            Answer(" \"socks5://127.0.0.1:1080\" ");
            Click(f, "Add");
            ProxyEntry e = Store.Load().Proxies.Single();
            Assert.Equal("socks5://127.0.0.1:1080", e.Url);
            Assert.True(e.Custom);
        }

        [Fact]
        public void WebshareKeepsTheKeyShowsTheErrorAndTakesANewKey()
        {
            MainForm f = Show();
            Answer("key-1");
            Click(f, "Webshare");
            Assert.Equal("key-1", Store.Load().WebshareApiKey);
            TestEnv.Until(() => Said(f, "Webshare: "));
            Answer("key-2");
            Click(f, "Webshare");
            Assert.Equal("key-2", Store.Load().WebshareApiKey);
        }

        [Fact]
        public void NewProfileTakesNameProxyAndStateCountry()
        {
            MainForm f = Show();
            Get<ComboBox>(Get<TabPage>(f, "Switch")).SelectedItem = "de";
            Answer("work", Dead);
            Click(f, "New");
            ProfileEntry p = Store.Load().Profiles.Single();
            Assert.Equal(new[] { "work", Dead, "de" }, new[] { p.Name, p.ProxyUrl, p.Country });
            Get<ListView>(Get<TabPage>(f, "Profiles")).Items[0].Selected = true;
            Click(f, "Launch");
            Assert.True(Said(f, "No Chrome or Edge was found."));
        }

        [Fact]
        public void StoreAndBrowserButtonsOpenTheirWindows()
        {
            MainForm f = Show();
            Click(f, "Store");
            Click(f, "Browser");
            Assert.True(Open<StoreForm>() && Open<BrowserForm>());
        }

        [Fact]
        public void SecondLaunchSignalsRestoreTheWindowAndOpenTheBrowser()
        {
            MainForm f = Show();
            // Xvfb has no window manager to minimize with, so the window is hidden as well.
            f.WindowState = FormWindowState.Minimized;
            f.Hide();
            new Thread(f.ShowFromSecondLaunch).Start();
            TestEnv.Until(() => f.Visible && f.WindowState == FormWindowState.Normal);
            new Thread(f.OpenBrowserFromSecondLaunch).Start();
            TestEnv.Until(() => Open<BrowserForm>());
        }

        [Fact]
        public void BrowserOnlyStartKeepsTheMainWindowHiddenUntilTheBrowserCloses()
        {
            Program.BrowserOnly = Program.OpenBrowserOnStart = true;
            MainForm f = Show();
            TestEnv.Until(() => Open<BrowserForm>());
            Assert.False(f.Visible);
            Application.OpenForms.OfType<BrowserForm>().First().Close();
            TestEnv.Until(() => f.IsDisposed);
        }
    }
}
