/*
 * Exercises the shop against the local vendor server held by VendorFixture. The tests cover
 * loading the store form, a refused purchase, polling a top-up until it is paid, a purchase that
 * fills the orders and proxy list, the payment browser window, and code redemption. Each test runs
 * inside a TestEnv and builds its AppState through NewUser, so its account starts at a zero
 * balance. One server serves every test in the class, so per-test keys and codes stop the tests
 * from seeing each other's balances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace USExitSwitch.Tests
{
    /// <summary>
    /// IClassFixture gives every test in this class the same VendorFixture, so they all share one
    /// server.
    /// </summary>
    public class ShopTests : IClassFixture<VendorFixture>
    {
        /// <summary>
        /// Tests call Pay and AddCode on this server directly, and lock it to hold back its
        /// replies.
        /// </summary>
        readonly VendorServer.Server _vendor;
        public ShopTests(VendorFixture f) { _vendor = f.Server; }

        /// <summary>A new user behind the licence: the stand-in's account is the stored key, fresh per test.</summary>
        static AppState NewUser()
        {
            AppState st = new AppState();
            // Format "N" gives 32 hex digits with no hyphens, so each call yields a key the server
            // has not seen before.
            st.LicenseKey = "TEST-" + Guid.NewGuid().ToString("N");
            return st;
        }

        /// <summary>
        /// Collects the Text of every control that TestEnv.All returns under c, so tests can check
        /// what the form displays.
        /// </summary>
        static List<string> Texts(Control c) { return TestEnv.All(c).Select(k => k.Text).ToList(); }

        [Fact]
        public void StoreFormShowsTheServersProductsAndBalance()
        {
            using (new TestEnv())
            {
                AppState st = NewUser();
                st.WalletCents = 999;
                using (StoreForm f = new StoreForm(st, 0))
                {
                    f.Show();
                    // The built-in fallback cards all read "Instant delivery"; stock counts come only from the server.
                    TestEnv.Until(() => Texts(f).Any(t => t.EndsWith(" in stock")));
                    Assert.Contains("Sold out", Texts(f));
                    // The local 999 cents is replaced by the server's balance for this new
                    // account, which is zero, and the form then shows $0.00.
                    Assert.Equal(0, st.WalletCents);
                    Assert.Contains("$0.00", Texts(f));
                }
            }
        }

        [Fact]
        public void BuyWithNoBalanceGivesTheServersRefusal()
        {
            using (new TestEnv())
            {
                AppState st = NewUser();
                string proxy, country, label, expires, error;
                int balance;
                // With a zero balance, Buy returns false and puts the server's message in error;
                // the message shows that "sr-us" needs 600 cents.
                Assert.False(Shop.Buy(st, "sr-us", out proxy, out country, out label, out expires, out balance, out error));
                Assert.Equal("Not enough balance: $6.00 needed, $0.00 available. Add funds first.", error);
                // After a refused purchase, balance comes back as -1 and no order is recorded.
                Assert.Equal(-1, balance);
                Assert.Empty(st.Orders);
            }
        }

        [Fact]
        public void PaidTopUpIsPolledThenBuyFillsOrdersAndVault()
        {
            using (new TestEnv())
            {
                AppState st = NewUser();
                string url, error, proxy, country, label, expires;
                int balance;
                bool paid;
                // A top-up of 1000 cents is $10.00; the returned url ends in the payment id.
                Assert.True(Shop.CreateTopUp(st, 1000, out url, out error), error);
                Assert.StartsWith("http://127.0.0.1:18790/pay/", url);
                // Before payment, Poll still succeeds but reports paid as false.
                Assert.True(Shop.Poll(st, out balance, out paid, out error));
                Assert.False(paid);

                // The last path segment of the url is the id passed to Pay, so the next Poll sees
                // paid as true with a balance of 1000.
                _vendor.Pay(url.Substring(url.LastIndexOf('/') + 1));
                Assert.True(Shop.Poll(st, out balance, out paid, out error));
                Assert.True(paid);
                Assert.Equal(1000, balance);

                Assert.True(Shop.Buy(st, "dc-us", out proxy, out country, out label, out expires, out balance, out error), error);
                // "dc-us" costs 250 cents: 1000 - 250 = 750, which matches order.Cents, and the
                // exit expires 30 days from today in yyyy-MM-dd form.
                Assert.Equal(750, balance);
                Assert.Equal(DateTime.Today.AddDays(30).ToString("yyyy-MM-dd"), expires);
                StoreOrder order = Assert.Single(st.Orders);
                Assert.Equal("Dedicated SOCKS5", order.Product);
                Assert.Equal(250, order.Cents);

                using (StoreForm f = new StoreForm(st, 0))
                {
                    // The form's Buy asks in a MessageBox first; what it does after the purchase is called directly.
                    typeof(StoreForm).GetMethod("AddManagedExit", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(f, new object[] { proxy, country, label, expires });
                    // AddManagedExit must add exactly one managed socks5 proxy that carries the
                    // purchase's expiry.
                    ProxyEntry exit = Assert.Single(st.Proxies);
                    Assert.True(exit.Managed);
                    Assert.StartsWith("socks5://", exit.Url);
                    Assert.Equal(expires, exit.Expires);

                    f.Show();
                    // Index 2 is the Orders tab; its only ListView row shows the order id, the
                    // product and the country.
                    TestEnv.All(f).OfType<TabControl>().Single().SelectedIndex = 2;
                    ListViewItem row = TestEnv.All(f).OfType<ListView>().Single().Items.Cast<ListViewItem>().Single();
                    Assert.Equal(order.Id, row.Text);
                    Assert.Equal("Dedicated SOCKS5", row.SubItems[1].Text);
                    Assert.Equal("US", row.SubItems[2].Text);
                }
                // Opened on the Orders tab, the list is filled without a tab change.
                using (StoreForm f = new StoreForm(st, 2))
                {
                    f.Show();
                    Assert.Single(TestEnv.All(f).OfType<ListView>().Single().Items);
                }

                // A purchase still running when the window closes keeps its exit and balance.
                StoreForm g = new StoreForm(st, 0);
                g.Show();
                TestEnv.Until(() => Texts(g).Any(t => t.EndsWith(" in stock")));
                // A WinForms Timer ticks on the UI thread's message loop, so it can answer Yes to
                // the "Confirm purchase" window while that window is open.
                System.Windows.Forms.Timer yes = new System.Windows.Forms.Timer { Interval = 50 };
                yes.Tick += delegate { foreach (Form m in Application.OpenForms.Cast<Form>().Where(m => m.Text == "Confirm purchase").ToList()) m.DialogResult = DialogResult.Yes; };
                yes.Start();
                // The stand-in answers under this lock, so the purchase is still waiting when the window closes.
                lock (_vendor)
                {
                    // Clicking Buy opens the confirmation; the timer answers it, and the purchase
                    // then waits on the server, which this lock is holding.
                    TestEnv.All(g).OfType<Button>().First(b => b.Text == "Buy" && b.Enabled).PerformClick();
                    yes.Dispose();
                    // The window closes while the server is still blocked, so the purchase can
                    // only finish after the window is gone.
                    g.Close();
                }
                // After the lock is released, the state read from disk must gain a second proxy
                // and a balance below 750; it is read through Store.Load, not from st.
                TestEnv.Until(() => Store.Load().Proxies.Count == 2);
                Assert.True(Store.Load().WalletCents < 750);
            }
        }

        [Fact]
        public void AddFundsOpensThePaymentPageInTheBrowserWindow()
        {
            using (new TestEnv())
            using (StoreForm f = new StoreForm(NewUser(), 1))
            {
                // Installs a WinForms synchronization context so that work continuing after the
                // Add click resumes on this UI thread.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                f.Show();
                TestEnv.All(f).OfType<Button>().First(b => b.Text == "Add").PerformClick();
                // Tab 1 holds the Add button; the test waits until some BrowserForm's Current page
                // is the server's /pay/ url.
                TestEnv.Until(() => Application.OpenForms.OfType<BrowserForm>().Any(b => b.Current != null && b.Current.Url.StartsWith("http://127.0.0.1:18790/pay/")));
                foreach (BrowserForm b in Application.OpenForms.OfType<BrowserForm>().ToList())
                {
                    // Each browser window is disposed before its DataDir is deleted recursively,
                    // so the folder is removed only after the window is closed.
                    b.Dispose();
                    Directory.Delete(b.DataDir, true);
                }
            }
        }

        [Fact]
        public void RedeemAsksForACodeRefusesUnknownAndCreditsAnAddedOne()
        {
            using (new TestEnv())
            {
                AppState st = NewUser();
                string code = "GIFT-" + Guid.NewGuid().ToString("N");
                // The code is registered on the server for 500 cents; its Guid suffix makes sure
                // no other test uses it.
                _vendor.AddCode(code, 500);
                using (StoreForm f = new StoreForm(st, 1))
                {
                    f.Show();
                    TextBox box = TestEnv.All(f).OfType<TextBox>().Single();
                    Button redeem = TestEnv.All(f).OfType<Button>().Single(b => b.Text == "Redeem");

                    redeem.PerformClick();
                    // An empty box gives a prompt rather than a server refusal.
                    Assert.Contains("Enter a top-up code first.", Texts(f));

                    box.Text = "NO-SUCH-CODE";
                    redeem.PerformClick();
                    Assert.Contains("This code is not valid or was already used.", Texts(f));
                    // After a refusal, the typed code stays in the box so it can be corrected.
                    Assert.Equal("NO-SUCH-CODE", box.Text);

                    box.Text = code;
                    redeem.PerformClick();
                    // 500 cents shows as $5.00, and the credit appears in st, as one WalletHistory
                    // entry, and in the saved state.
                    Assert.Contains("Credited $5.00. Balance $5.00.", Texts(f));
                    Assert.Equal(500, st.WalletCents);
                    Assert.Equal(500, Assert.Single(st.WalletHistory).Cents);
                    Assert.Equal(500, Store.Load().WalletCents);
                }
            }
        }
    }
}
