/*
 * Builds a three-tab window for a prepaid balance: a store of proxy exits grouped by kind, an
 * add-funds page with crypto top-ups and code redemption, and a list of past orders. Calls to Shop
 * run on pool threads through Task.Run and hand their results back with BeginInvoke, so _state,
 * its saved copy and the labels are changed on the UI thread. A five-second timer and the Shown
 * event poll the balance. The catalog is loaded on Shown and again after each purchase, and each
 * load rebuilds the store tab's cards from scratch. Buy and StartTopUp share the _busy flag, so
 * only one of them runs at a time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace USExitSwitch
{
    public class StoreForm : Form
    {
        /// <summary>
        /// Shared application state: wallet cents, proxies and orders are read from it and written
        /// back through Store.Save.
        /// </summary>
        private readonly AppState _state;
        /// <summary>
        /// Kept so FillStoreTab can rebuild the store page in place after each catalog load.
        /// </summary>
        private TabPage _storePage;
        private TabControl _tabs;
        /// <summary>
        /// _lblBalance lives on the store tab and is replaced each time that tab is rebuilt; the
        /// other two labels are on the funds tab.
        /// </summary>
        private Label _lblBalance, _lblShopStatus, _lblRedeem;
        private TextBox _txtCode;
        private ListView _lstOrders;
        private Timer _poll;
        /// <summary>
        /// Set by Buy and StartTopUp while a request is in flight and cleared inside their
        /// BeginInvoke callbacks; until then, further clicks of either kind are ignored.
        /// </summary>
        private bool _busy;

        /// <summary>
        /// Dark palette shared by every tab and by RoundPanel's defaults.
        /// </summary>
        private static readonly Color Bg = Color.FromArgb(16, 18, 23);
        private static readonly Color Card = Color.FromArgb(23, 27, 36);
        private static readonly Color Card2 = Color.FromArgb(30, 35, 45);
        private static readonly Color Txt = Color.FromArgb(232, 236, 244);
        private static readonly Color Muted = Color.FromArgb(148, 158, 176);
        private static readonly Color Accent = Color.FromArgb(46, 204, 113);
        private static readonly Color Line = Color.FromArgb(42, 50, 64);

        public StoreForm(AppState state, int startTab)
        {
            _state = state;
            Text = "MellaVel Store";
            Width = 880;
            Height = 660;
            MinimumSize = new Size(820, 600);
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Bg;
            ForeColor = Txt;
            Font = new Font("Segoe UI", 9f);
            // The window takes the executable's own icon when one can be read; any failure leaves
            // the default icon.
            try { Icon icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); if (icon != null) Icon = icon; }
            catch { }

            _tabs = new TabControl();
            _tabs.Dock = DockStyle.Fill;
            _tabs.Font = new Font("Segoe UI", 9.5f);
            _tabs.TabPages.Add(BuildStoreTab());
            _tabs.TabPages.Add(BuildFundsTab());
            _tabs.TabPages.Add(BuildOrdersTab());
            // Tabs were added as store, funds, orders, and startTab is clamped into that range: 5
            // opens Orders (2) and -1 opens Store (0).
            _tabs.SelectedIndex = Math.Max(0, Math.Min(2, startTab));
            // Orders are re-read from _state each time the Orders tab is picked, so purchases made
            // in the meantime appear.
            _tabs.SelectedIndexChanged += delegate
            {
                if (_tabs.SelectedIndex == 2) LoadOrders();
            };
            // The start tab was chosen before the handler existed, so the Orders tab is filled here.
            if (_tabs.SelectedIndex == 2) LoadOrders();
            Controls.Add(_tabs);

            // This is a WinForms timer, so Tick runs on the UI thread; each tick only starts a
            // silent background poll and does not wait for it.
            _poll = new Timer();
            _poll.Interval = 5000;
            _poll.Tick += delegate { SyncBalance(true); };
            _poll.Start();

            // On first show the stored balance is displayed at once, then refreshed from the shop,
            // and the catalog is fetched so the cards can be rebuilt with current prices and
            // stock.
            Shown += delegate { RefreshBalance(); SyncBalance(true); LoadCatalog(); };
            // Stopping the timer on close keeps new polls from starting against a closed window.
            FormClosed += delegate { if (_poll != null) _poll.Stop(); };
        }

        /* ------------------------------------------------------------ store */

        private TabPage BuildStoreTab()
        {
            // The page object is created once; FillStoreTab only swaps its child controls.
            _storePage = new TabPage("Store");
            _storePage.UseVisualStyleBackColor = false;
            FillStoreTab();
            return _storePage;
        }

        /// <summary>
        /// Rebuilds the whole store page from Catalog(): a header with the title and balance chip,
        /// then one section per kind, then a note. Because _lblBalance is recreated here showing
        /// $0.00, callers follow this with RefreshBalance to show the real amount.
        /// </summary>
        private void FillStoreTab()
        {
            TabPage page = _storePage;
            // The old cards are disposed as well as removed, so their window handles are freed.
            Control[] old = page.Controls.Cast<Control>().ToArray();
            page.Controls.Clear();
            foreach (Control c in old) c.Dispose();
            page.BackColor = Bg;
            page.ForeColor = Txt;
            page.Padding = new Padding(18, 12, 18, 8);

            Panel head = new Panel();
            head.Dock = DockStyle.Top;
            head.Height = 78;
            head.BackColor = Bg;

            Label title = new Label();
            title.Text = "Store";
            title.Font = new Font("Segoe UI Semibold", 19f);
            title.ForeColor = Txt;
            title.AutoSize = true;
            title.Location = new Point(2, 4);
            head.Controls.Add(title);

            Label lead = new Label();
            lead.Text = "Private exits, paid from your balance. Delivered straight to your Vault.";
            lead.ForeColor = Muted;
            lead.AutoSize = true;
            lead.Location = new Point(4, 44);
            head.Controls.Add(lead);

            RoundPanel chip = new RoundPanel();
            chip.Size = new Size(168, 56);
            chip.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            chip.Location = new Point(640, 8);
            chip.Fill = Card;
            chip.Border = Line;
            head.Controls.Add(chip);

            Label capB = new Label();
            capB.Text = "BALANCE";
            capB.ForeColor = Muted;
            capB.Font = new Font("Segoe UI", 7.5f);
            capB.AutoSize = true;
            capB.Location = new Point(14, 9);
            chip.Controls.Add(capB);

            _lblBalance = new Label();
            _lblBalance.Text = "$0.00";
            _lblBalance.ForeColor = Accent;
            _lblBalance.Font = new Font("Segoe UI Semibold", 14f);
            _lblBalance.AutoSize = true;
            _lblBalance.Location = new Point(13, 24);
            chip.Controls.Add(_lblBalance);

            // Keeps the chip 6 px from the header's right edge as the window resizes, overriding
            // its fixed start position of 640.
            head.Resize += delegate { chip.Left = head.Width - chip.Width - 6; };
            page.Controls.Add(head);

            Panel scroll = new Panel();
            scroll.Dock = DockStyle.Fill;
            scroll.AutoScroll = true;
            scroll.BackColor = Bg;
            page.Controls.Add(scroll);
            // Docking is laid out from the back of the z-order, so bringing the Fill panel to the
            // front makes it take only the space left below the Top header.
            scroll.BringToFront();

            // y is the running top offset inside the scroll panel; each AddSection call returns
            // where the next block starts.
            int y = 6;
            y = AddSection(scroll, y, "STATIC RESIDENTIAL", "Residential IPs. The only class that works with Netflix, banks and strict sites.", "residential");
            y = AddSection(scroll, y, "DEDICATED SOCKS5", "Fast datacenter exits for browsing, scraping and everyday work.", "datacenter");

            Label note = new Label();
            note.Text = "Prices and stock come from the shop. Your balance is shared across your PCs.";
            note.ForeColor = Color.FromArgb(110, 120, 138);
            note.AutoSize = true;
            note.Location = new Point(6, y + 8);
            scroll.Controls.Add(note);

            // The extra 40 px below the note lets it be scrolled fully into view.
            scroll.AutoScrollMinSize = new Size(0, y + 40);
        }

        /// <summary>
        /// Lays out a caption, a blurb and a wrapping row of product cards starting at y, and
        /// returns the y at which the next block should start.
        /// </summary>
        private int AddSection(Panel scroll, int y, string caption, string blurb, string kind)
        {
            Label cap = new Label();
            cap.Text = caption;
            cap.ForeColor = Color.FromArgb(126, 138, 158);
            cap.Font = new Font("Segoe UI Semibold", 8.5f);
            cap.AutoSize = true;
            cap.Location = new Point(6, y);
            scroll.Controls.Add(cap);

            Label desc = new Label();
            desc.Text = blurb;
            desc.ForeColor = Muted;
            desc.AutoSize = true;
            desc.Location = new Point(6, y + 20);
            scroll.Controls.Add(desc);

            FlowLayoutPanel row = new FlowLayoutPanel();
            row.WrapContents = true;
            row.FlowDirection = FlowDirection.LeftToRight;
            row.BackColor = Bg;
            row.AutoScroll = false;
            row.Location = new Point(2, y + 46);
            row.Size = new Size(784, 1);

            int count = 0;
            foreach (Shop.Product p in ProductsOf(kind))
            {
                row.Controls.Add(ProductCard(p));
                count++;
            }
            // Cards are 384 wide plus a 4 px margin on each side, so two fit in the 784 px row.
            // Three products give (3+1)/2 = 2 rows and a height of 2 * 108 + 6 = 222 px; with y =
            // 6 the method returns 6 + 46 + 222 + 22 = 296. A kind with no products still reserves
            // one row.
            int rows = Math.Max(1, (count + 1) / 2);
            row.Size = new Size(784, rows * 108 + 6);
            scroll.Controls.Add(row);

            return y + 46 + row.Height + 22;
        }

        /// <summary>
        /// Filters the catalog by kind, ignoring case and skipping null entries; an unknown kind
        /// yields an empty list.
        /// </summary>
        private static List<Shop.Product> ProductsOf(string kind)
        {
            List<Shop.Product> list = new List<Shop.Product>();
            foreach (Shop.Product p in Catalog())
                if (p != null && string.Equals(p.kind, kind, StringComparison.OrdinalIgnoreCase))
                    list.Add(p);
            return list;
        }

        /// <summary>
        /// Returns the shop's own list when it holds anything, otherwise a built-in set of fixed
        /// products, so the page has cards before the shop answers.
        /// </summary>
        private static List<Shop.Product> Catalog()
        {
            if (Shop.Catalog != null && Shop.Catalog.Count > 0) return Shop.Catalog;
            string[][] seed = new string[][]
            {
                new string[] { "sr-us", "Static Residential", "US", "600", "30", "residential" },
                new string[] { "sr-gb", "Static Residential", "GB", "600", "30", "residential" },
                new string[] { "sr-de", "Static Residential", "DE", "600", "30", "residential" },
                new string[] { "dc-us", "Dedicated SOCKS5", "US", "250", "30", "datacenter" },
                new string[] { "dc-gb", "Dedicated SOCKS5", "GB", "250", "30", "datacenter" },
                new string[] { "dc-de", "Dedicated SOCKS5", "DE", "250", "30", "datacenter" },
                new string[] { "dc-jp", "Dedicated SOCKS5", "JP", "250", "30", "datacenter" }
            };
            List<Shop.Product> list = new List<Shop.Product>();
            foreach (string[] e in seed)
            {
                Shop.Product p = new Shop.Product();
                p.id = e[0];
                p.name = e[1];
                p.country = e[2];
                p.cents = int.Parse(e[3]);
                p.days = int.Parse(e[4]);
                p.kind = e[5];
                // Stock -1 marks an unknown count; the card shows it as Instant delivery and
                // leaves the Buy button enabled.
                p.in_stock = -1;
                list.Add(p);
            }
            return list;
        }

        /// <summary>
        /// Maps a few two-letter codes to country names. Any other code comes back upper-cased as
        /// it is, so "nl" gives "NL" and null gives an empty string.
        /// </summary>
        private static string CountryName(string cc)
        {
            switch ((cc ?? "").ToUpperInvariant())
            {
                case "US": return "United States";
                case "GB": return "United Kingdom";
                case "DE": return "Germany";
                case "CA": return "Canada";
                case "FR": return "France";
                case "JP": return "Japan";
                default: return (cc ?? "").ToUpperInvariant();
            }
        }

        /// <summary>
        /// Builds one 384x100 card. The Buy handler closes over p and the button itself, so a click
        /// knows which product to buy and which button to restore.
        /// </summary>
        private Panel ProductCard(Shop.Product p)
        {
            RoundPanel box = new RoundPanel();
            box.Size = new Size(384, 100);
            box.Margin = new Padding(4, 4, 4, 4);
            box.Fill = Card;
            box.Border = Line;

            Label name = new Label();
            name.Text = p.name;
            name.Font = new Font("Segoe UI Semibold", 11f);
            name.ForeColor = Txt;
            name.AutoSize = true;
            name.Location = new Point(16, 12);
            box.Controls.Add(name);

            Label meta = new Label();
            meta.Text = CountryName(p.country) + "   ·   " + p.days + " days";
            meta.ForeColor = Muted;
            meta.AutoSize = true;
            meta.Location = new Point(16, 36);
            box.Controls.Add(meta);

            Label stock = new Label();
            stock.AutoSize = true;
            stock.Location = new Point(16, 62);
            // Negative stock is shown as instant delivery, zero as sold out, and a positive count
            // as that number in stock.
            if (p.in_stock < 0)
            {
                stock.Text = "Instant delivery";
                stock.ForeColor = Color.FromArgb(110, 120, 138);
            }
            else if (p.in_stock == 0)
            {
                stock.Text = "Sold out";
                stock.ForeColor = Color.FromArgb(224, 122, 95);
            }
            else
            {
                stock.Text = p.in_stock + " in stock";
                stock.ForeColor = Color.FromArgb(110, 160, 130);
            }
            box.Controls.Add(stock);

            Label price = new Label();
            // Prices are whole cents, so 600 is shown as $6.00.
            price.Text = "$" + (p.cents / 100.0).ToString("0.00");
            price.Font = new Font("Segoe UI Semibold", 15f);
            price.ForeColor = Txt;
            price.AutoSize = true;
            price.Location = new Point(248, 18);
            box.Controls.Add(price);

            Button buy = new Button();
            buy.Text = "Buy";
            buy.Size = new Size(120, 32);
            buy.Location = new Point(248, 52);
            buy.FlatStyle = FlatStyle.Flat;
            buy.FlatAppearance.BorderSize = 0;
            buy.BackColor = Accent;
            buy.ForeColor = Color.FromArgb(8, 40, 22);
            buy.Font = new Font("Segoe UI Semibold", 9.5f);
            buy.Cursor = Cursors.Hand;
            // Only a count of exactly zero disables buying; -1 and positive counts keep the button
            // active.
            if (p.in_stock == 0)
            {
                buy.Enabled = false;
                buy.BackColor = Card2;
                buy.ForeColor = Muted;
                buy.Text = "Sold out";
            }
            buy.Click += delegate { Buy(p, buy); };
            box.Controls.Add(buy);
            return box;
        }

        /* --------------------------------------------------------- add funds */

        private TabPage BuildFundsTab()
        {
            TabPage page = new TabPage("Add funds");
            page.BackColor = Bg;
            page.ForeColor = Txt;
            page.Padding = new Padding(20, 16, 20, 12);

            Label title = new Label();
            title.Text = "Add funds";
            title.Font = new Font("Segoe UI Semibold", 17f);
            title.ForeColor = Txt;
            title.AutoSize = true;
            title.Location = new Point(2, 4);
            page.Controls.Add(title);

            Label lead = new Label();
            lead.Text = "Paid in crypto, credited to your balance automatically. No code to wait for.";
            lead.ForeColor = Muted;
            lead.AutoSize = true;
            lead.Location = new Point(4, 40);
            page.Controls.Add(lead);

            // Four fixed tiles of $10, $25, $50 and $100; turning WrapContents off keeps them on
            // one line.
            FlowLayoutPanel amounts = new FlowLayoutPanel();
            amounts.Location = new Point(2, 76);
            amounts.Size = new Size(806, 116);
            amounts.BackColor = Bg;
            amounts.WrapContents = false;
            int[] cents = new int[] { 1000, 2500, 5000, 10000 };
            foreach (int c in cents) amounts.Controls.Add(AmountTile(c));
            page.Controls.Add(amounts);

            Label pay = new Label();
            pay.Text = "You pay USDT (TRC20), Bitcoin, Litecoin or Ethereum to the vendor's wallet.\nThe payment page opens inside MK Browser and shows the exact amount and address.";
            pay.ForeColor = Muted;
            pay.AutoSize = false;
            pay.SetBounds(4, 208, 560, 44);
            page.Controls.Add(pay);

            Button refresh = new Button();
            refresh.Text = "Refresh balance";
            refresh.SetBounds(4, 262, 140, 32);
            refresh.FlatStyle = FlatStyle.Flat;
            refresh.FlatAppearance.BorderColor = Line;
            refresh.BackColor = Card2;
            refresh.ForeColor = Txt;
            refresh.Cursor = Cursors.Hand;
            // Unlike the timer's poll, this one is not silent, so a shop error is written to
            // _lblShopStatus.
            refresh.Click += delegate { SyncBalance(false); };
            page.Controls.Add(refresh);

            _lblShopStatus = new Label();
            _lblShopStatus.Text = "";
            _lblShopStatus.ForeColor = Muted;
            _lblShopStatus.AutoSize = true;
            _lblShopStatus.Location = new Point(154, 270);
            page.Controls.Add(_lblShopStatus);

            Label codeCap = new Label();
            codeCap.Text = "Have a top-up code?";
            codeCap.ForeColor = Txt;
            codeCap.AutoSize = true;
            codeCap.Location = new Point(4, 322);
            page.Controls.Add(codeCap);

            _txtCode = new TextBox();
            _txtCode.Location = new Point(4, 346);
            _txtCode.Width = 420;
            _txtCode.Font = new Font("Consolas", 10f);
            _txtCode.BackColor = Card;
            _txtCode.ForeColor = Txt;
            _txtCode.BorderStyle = BorderStyle.FixedSingle;
            page.Controls.Add(_txtCode);

            Button redeem = new Button();
            redeem.Text = "Redeem";
            redeem.SetBounds(434, 344, 110, 30);
            redeem.FlatStyle = FlatStyle.Flat;
            redeem.FlatAppearance.BorderColor = Accent;
            redeem.BackColor = Color.FromArgb(22, 44, 32);
            redeem.ForeColor = Txt;
            redeem.Cursor = Cursors.Hand;
            redeem.Click += delegate { DoRedeem(); };
            page.Controls.Add(redeem);

            _lblRedeem = new Label();
            _lblRedeem.Text = "";
            _lblRedeem.ForeColor = Accent;
            _lblRedeem.AutoSize = true;
            _lblRedeem.Location = new Point(4, 384);
            page.Controls.Add(_lblRedeem);

            Label fineprint = new Label();
            fineprint.Text = "Minimum top-up $10. Crypto network fees are paid by the sender.";
            fineprint.ForeColor = Color.FromArgb(110, 120, 138);
            fineprint.AutoSize = true;
            fineprint.Location = new Point(4, 424);
            page.Controls.Add(fineprint);

            return page;
        }

        /// <summary>
        /// The label uses integer division, so 2500 cents shows as $25 with no decimals; the Add
        /// button passes the exact cents to StartTopUp.
        /// </summary>
        private Panel AmountTile(int cents)
        {
            RoundPanel box = new RoundPanel();
            box.Size = new Size(190, 100);
            box.Margin = new Padding(4);
            box.Fill = Card;
            box.Border = Line;

            Label amt = new Label();
            amt.Text = "$" + (cents / 100);
            amt.Font = new Font("Segoe UI Semibold", 20f);
            amt.ForeColor = Txt;
            amt.AutoSize = true;
            amt.Location = new Point(16, 14);
            box.Controls.Add(amt);

            Button add = new Button();
            add.Text = "Add";
            add.Size = new Size(120, 30);
            add.Location = new Point(16, 60);
            add.FlatStyle = FlatStyle.Flat;
            add.FlatAppearance.BorderColor = Accent;
            add.BackColor = Color.FromArgb(20, 42, 30);
            add.ForeColor = Accent;
            add.Font = new Font("Segoe UI Semibold", 9f);
            add.Cursor = Cursors.Hand;
            add.Click += delegate { StartTopUp(cents, add); };
            box.Controls.Add(add);
            return box;
        }

        /* ------------------------------------------------------------ orders */

        private TabPage BuildOrdersTab()
        {
            TabPage page = new TabPage("Orders");
            page.BackColor = Bg;
            page.ForeColor = Txt;
            page.Padding = new Padding(18, 12, 18, 12);

            Label title = new Label();
            title.Text = "Your orders";
            title.Font = new Font("Segoe UI Semibold", 12f);
            title.AutoSize = false;
            title.Dock = DockStyle.Top;
            title.Height = 34;
            title.TextAlign = ContentAlignment.MiddleLeft;
            title.Padding = new Padding(4, 0, 0, 0);

            _lstOrders = MakeList();
            _lstOrders.Dock = DockStyle.Fill;
            _lstOrders.Columns.Add("Order", 92);
            _lstOrders.Columns.Add("Product", 210);
            _lstOrders.Columns.Add("Country", 130);
            _lstOrders.Columns.Add("Paid", 80);
            _lstOrders.Columns.Add("Ends", 100);
            _lstOrders.Columns.Add("Status", 120);
            // The list is added first and the title last. Docking works from the back of the
            // z-order, so the title and note claim the top and bottom strips and the Fill list
            // gets what remains.
            page.Controls.Add(_lstOrders);

            Label note = new Label();
            note.Text = "Connection details are private and never shown. Exits live in your Vault.";
            note.ForeColor = Muted;
            note.Dock = DockStyle.Bottom;
            note.Height = 26;
            page.Controls.Add(note);
            page.Controls.Add(title);
            return page;
        }

        /// <summary>
        /// With HideSelection off, the selected row stays highlighted when the list loses focus.
        /// </summary>
        private static ListView MakeList()
        {
            return new ListView
            {
                View = View.Details,
                FullRowSelect = true,
                GridLines = false,
                BackColor = Card,
                ForeColor = Txt,
                BorderStyle = BorderStyle.None,
                HideSelection = false
            };
        }

        /* ----------------------------------------------------------- actions */

        private void Buy(Shop.Product p, Button button)
        {
            // Returns quietly while another purchase or top-up request is still running.
            if (_busy) return;
            // The confirmation shows the raw country code and the price in dollars, for example
            // 250 cents as $2.50.
            string ask = "Buy " + p.name + " · " + p.country + " for $" + (p.cents / 100.0).ToString("0.00") + "?\n\nIt is added to your Vault straight away. Address, port and login stay private.";
            if (MessageBox.Show(this, ask, "Confirm purchase", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            // _busy and the disabled button block repeat clicks until the callback below restores
            // them; previous holds the label to put back.
            _busy = true;
            button.Enabled = false;
            string previous = button.Text;
            button.Text = "...";

            Task.Run(delegate
            {
                string error;
                string proxy;
                string country;
                string label;
                string expires;
                int balance;
                // Shop.Buy runs on a pool thread. Every change to controls and to _state happens
                // inside BeginInvoke, on the UI thread, unless the window is already gone.
                bool ok = Shop.Buy(_state, p.id, out proxy, out country, out label, out expires, out balance, out error);
                void KeepPurchase()
                {
                    AddManagedExit(proxy, country, label, expires);
                    // A negative balance from Shop.Buy is taken as no value and leaves WalletCents
                    // unchanged.
                    if (balance >= 0) _state.WalletCents = balance;
                    Store.Save(_state);
                }
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        _busy = false;
                        // The button may already be disposed if FillStoreTab rebuilt the cards
                        // meanwhile, for example when the catalog load started on Shown finishes
                        // during the purchase.
                        if (button != null && !button.IsDisposed) { button.Enabled = true; button.Text = previous; }
                        if (!ok)
                        {
                            MessageBox.Show(this, error, "Not completed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                        // KeepPurchase runs first so the new balance is saved before it is shown.
                        // RefreshStock then reloads the catalog so the cards show stock after the
                        // sale.
                        KeepPurchase();
                        RefreshBalance();
                        RefreshStock();
                        MessageBox.Show(this, label + " added to your Vault. Open the Switch tab and press ON to use it.", "Done", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }));
                }
                catch (InvalidOperationException)
                {
                    // The window closed while the purchase ran, so BeginInvoke has no handle to
                    // run on: the paid exit and the new balance are still kept, here.
                    if (ok) KeepPurchase();
                }
            });
        }

        /// <summary>
        /// Entries are matched by URL, ignoring case. A known URL is marked managed and gets the
        /// new label and expiry, while its country, source and status are kept. Otherwise a new
        /// managed entry is added with source shop and status untested, so buying an exit already
        /// in the list does not add a second entry.
        /// </summary>
        private void AddManagedExit(string proxy, string country, string label, string expires)
        {
            foreach (ProxyEntry e in _state.Proxies)
            {
                if (string.Equals(e.Url, proxy, StringComparison.OrdinalIgnoreCase))
                {
                    e.Managed = true;
                    e.Label = label;
                    e.Expires = expires;
                    return;
                }
            }
            ProxyEntry entry = new ProxyEntry();
            entry.Url = proxy;
            entry.Country = (country ?? "").ToUpperInvariant();
            entry.Label = label;
            entry.Expires = expires;
            entry.Managed = true;
            entry.Source = "shop";
            entry.Status = "untested";
            _state.Proxies.Add(entry);
        }

        /// <summary>
        /// Asks the shop for a payment page for the chosen amount and opens it in a BrowserForm
        /// owned by this window. The balance is not changed here; it changes only when a later
        /// SyncBalance or LoadCatalog reads a new value.
        /// </summary>
        private void StartTopUp(int cents, Button button)
        {
            if (_busy) return;
            _busy = true;
            button.Enabled = false;
            Task.Run(delegate
            {
                string error;
                string url;
                bool ok = Shop.CreateTopUp(_state, cents, out url, out error);
                BeginInvoke(new Action(delegate
                {
                    _busy = false;
                    button.Enabled = true;
                    if (!ok)
                    {
                        MessageBox.Show(this, error, "Not available", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    try
                    {
                        BrowserForm b = new BrowserForm(_state, false);
                        b.Show(this);
                        // The window is shown before navigating. A failure while creating or
                        // showing it is only logged, and the user sees no message.
                        b.NavigateExternal(url);
                    }
                    catch (Exception e)
                    {
                        Paths.Log("pay page failed: " + e.Message);
                    }
                }));
            });
        }

        /// <summary>
        /// Polls the shop off the UI thread and applies the result on it. With silent true, used by
        /// the timer and Shown, errors are hidden; the Refresh button passes false so the error
        /// text appears.
        /// </summary>
        private void SyncBalance(bool silent)
        {
            Task.Run(delegate
            {
                string error;
                int balance;
                bool paid;
                bool ok = Shop.Poll(_state, out balance, out paid, out error);
                // The form is checked here and again inside the callback, because it can close
                // between the poll and the queued callback; a BeginInvoke that still fails is
                // swallowed.
                if (IsDisposed) return;
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        if (IsDisposed) return;
                        if (!ok)
                        {
                            if (!silent && _lblShopStatus != null) _lblShopStatus.Text = error;
                            return;
                        }
                        // Only a non-negative balance that differs from the stored one is saved
                        // and shown, so unchanged polls every five seconds do not rewrite the
                        // saved state.
                        if (balance >= 0 && balance != _state.WalletCents)
                        {
                            _state.WalletCents = balance;
                            Store.Save(_state);
                            RefreshBalance();
                        }
                        if (_lblShopStatus != null)
                        {
                            // After any successful poll, the status line reports either a received
                            // payment or an up-to-date balance.
                            _lblShopStatus.Text = paid ? "Payment received — balance updated." : "Balance is up to date.";
                            _lblShopStatus.ForeColor = paid ? Accent : Muted;
                        }
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Reloading the catalog is how the stock counts on the cards are refreshed after a
        /// purchase.
        /// </summary>
        private void RefreshStock()
        {
            LoadCatalog();
        }

        /// <summary>
        /// Fetches the catalog and balance in the background. On failure nothing changes and the
        /// current cards stay. On success the store tab is rebuilt, which disposes every old card
        /// and button, and the balance label is refilled.
        /// </summary>
        private void LoadCatalog()
        {
            Task.Run(delegate
            {
                int balance;
                string error;
                if (!Shop.Refresh(_state, out balance, out error)) return;
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        if (IsDisposed) return;
                        // Same rule as SyncBalance: only a non-negative balance that differs from
                        // the stored one is stored and saved.
                        if (balance >= 0 && balance != _state.WalletCents) { _state.WalletCents = balance; Store.Save(_state); }
                        FillStoreTab();
                        RefreshBalance();
                    }));
                }
                catch { }
            });
        }

        private void RefreshBalance()
        {
            // Formats the stored cents, so 12345 becomes $123.45; the label is skipped while the
            // store tab has not yet created it.
            string text = "$" + (_state.WalletCents / 100.0).ToString("0.00");
            if (_lblBalance != null) _lblBalance.Text = text;
        }

        /// <summary>
        /// Rebuilds the list from _state.Orders, last entry first, so the final entry in Orders
        /// appears at the top. The first column shows the order code, or the id when there is no
        /// code, and the Ends column is left blank.
        /// </summary>
        private void LoadOrders()
        {
            if (_lstOrders == null) return;
            _lstOrders.Items.Clear();
            for (int i = _state.Orders.Count - 1; i >= 0; i--)
            {
                StoreOrder o = _state.Orders[i];
                ListViewItem item = new ListViewItem(string.IsNullOrEmpty(o.Code) ? o.Id : o.Code);
                item.SubItems.Add(o.Product);
                item.SubItems.Add(o.Country);
                item.SubItems.Add("$" + (o.Cents / 100.0).ToString("0.00"));
                item.SubItems.Add("");
                item.SubItems.Add(o.Status);
                _lstOrders.Items.Add(item);
            }
        }

        /// <summary>
        /// Redeems synchronously on the UI thread. On success the code box is cleared and the
        /// balance redrawn. The message colour comes from its text: green when it begins with
        /// Credit or $, red-orange otherwise, whatever ok was.
        /// </summary>
        private void DoRedeem()
        {
            string message;
            bool ok = Wallet.Redeem(_state, _txtCode.Text, out message);
            if (ok) { _txtCode.Text = ""; RefreshBalance(); }
            if (_lblRedeem != null)
            {
                _lblRedeem.Text = message;
                _lblRedeem.ForeColor = message.StartsWith("Credit") || message.StartsWith("$") ? Accent : Color.FromArgb(224, 122, 95);
            }
        }

        /* ----------------------------------------------------- rounded panel */

        private class RoundPanel : Panel
        {
            public Color Fill = Card;
            public Color Border = Line;
            private readonly int _radius = 12;

            /// <summary>
            /// RoundPanel paints its own rounded rectangle with a 12 px corner radius, filled with
            /// Fill and outlined with Border. Its BackColor matches the page so the cut-off corners
            /// blend in.
            /// </summary>
            public RoundPanel()
            {
                // UserPaint with double buffering avoids flicker, and ResizeRedraw repaints the
                // outline whenever the size changes.
                SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
                BackColor = Bg;
            }

            private System.Drawing.Drawing2D.GraphicsPath Path()
            {
                System.Drawing.Drawing2D.GraphicsPath p = new System.Drawing.Drawing2D.GraphicsPath();
                // Each corner is a quarter arc in a 24 px square. The right and bottom arcs sit
                // one pixel inside the edge so the 1 px pen stays visible; for a card 384 px wide,
                // the right arcs start at x = 359.
                int d = _radius * 2;
                p.AddArc(0, 0, d, d, 180, 90);
                p.AddArc(Width - d - 1, 0, d, d, 270, 90);
                p.AddArc(Width - d - 1, Height - d - 1, d, d, 0, 90);
                p.AddArc(0, Height - d - 1, d, d, 90, 90);
                p.CloseFigure();
                return p;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (System.Drawing.Drawing2D.GraphicsPath p = Path())
                {
                    // The fill is painted before the outline so the border is drawn on top of it.
                    using (SolidBrush brush = new SolidBrush(Fill)) e.Graphics.FillPath(brush, p);
                    using (Pen pen = new Pen(Border)) e.Graphics.DrawPath(pen, p);
                }
            }
        }
    }
}
