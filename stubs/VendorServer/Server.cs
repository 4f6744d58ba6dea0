// Stand-in for the vendor's server: shop, top-up invoices and their payment page, wallet codes, the
// licence check (always blocked, as a licence server that refuses every key) and the catalog of exits.
// Everything lives in memory; products, exits and the catalog come from the .txt files beside the exe.
// Only the in-process calls Pay and AddCode pay an invoice or add a code: HTTP cannot.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace VendorServer
{
    public static class Program
    {
        /// <summary>VendorServer.exe PORT: serves http://127.0.0.1:PORT/ until Enter or until killed.</summary>
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8790;
            new Server(AppDomain.CurrentDomain.BaseDirectory).Start(port);
            Console.WriteLine("Vendor stand-in on http://127.0.0.1:" + port + "/");
            if (Console.ReadLine() == null) Thread.Sleep(Timeout.Infinite);
        }
    }

    public class Server
    {
        class Product { public string id, name, country, kind; public int cents, days; }
        class Invoice { public string Id, Account; public int Cents; public bool Paid, Reported; }
        class Refused : Exception { public Refused(string m) : base(m) { } }

        readonly List<Product> _products = new List<Product>();
        readonly Dictionary<string, Queue<string>> _exits = new Dictionary<string, Queue<string>>();
        readonly List<string> _catalog;
        readonly Dictionary<string, int> _balances = new Dictionary<string, int>();
        readonly Dictionary<string, int> _codes = new Dictionary<string, int>();
        readonly Dictionary<string, Invoice> _invoices = new Dictionary<string, Invoice>();
        readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        HttpListener _http;
        int _next = 1000;

        public Server(string dataDir)
        {
            foreach (string line in Lines(dataDir, "products.txt"))
            {
                string[] f = line.Split('|');
                _products.Add(new Product { id = f[0], kind = f[1], country = f[2], cents = int.Parse(f[3]), days = int.Parse(f[4]), name = f[5] });
            }
            foreach (string line in Lines(dataDir, "exits.txt"))
            {
                string[] f = line.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                if (!_exits.ContainsKey(f[0])) _exits[f[0]] = new Queue<string>();
                _exits[f[0]].Enqueue(f[1].Trim());
            }
            _catalog = Lines(dataDir, "catalog.txt");
        }

        static List<string> Lines(string dir, string file)
        {
            return File.ReadAllLines(Path.Combine(dir, file)).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")).ToList();
        }

        public Server Start(int port)
        {
            _http = new HttpListener();
            _http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _http.Start();
            new Thread(Loop) { IsBackground = true }.Start();
            return this;
        }

        public void Stop() { _http.Close(); }

        /// <summary>Test-only: the invoice is paid and its amount credited.</summary>
        public void Pay(string invoiceId)
        {
            lock (this)
            {
                Invoice inv = _invoices[invoiceId];
                if (inv.Paid) return;
                inv.Paid = true;
                _balances[inv.Account] = Balance(inv.Account) + inv.Cents;
            }
        }

        /// <summary>Test-only: a top-up code worth cents, good once.</summary>
        public void AddCode(string code, int cents) { lock (this) _codes[code] = cents; }

        void Loop()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = _http.GetContext(); } catch { return; }
                string type = "application/json", text;
                int status = 200;
                try { lock (this) text = Answer(ctx.Request, ref type); }
                catch (Refused r) { status = 400; text = _json.Serialize(new { error = r.Message }); }
                catch (Exception e) { status = 500; text = _json.Serialize(new { error = "Server error: " + e.Message }); }
                try
                {
                    byte[] data = Encoding.UTF8.GetBytes(text);
                    ctx.Response.StatusCode = status;
                    ctx.Response.ContentType = type + "; charset=utf-8";
                    ctx.Response.ContentLength64 = data.Length;
                    ctx.Response.OutputStream.Write(data, 0, data.Length);
                    ctx.Response.Close();
                }
                catch { }
            }
        }

        int Balance(string account)
        {
            int b;
            return _balances.TryGetValue(account, out b) ? b : 0;
        }

        int Stock(string id)
        {
            Queue<string> q;
            return _exits.TryGetValue(id, out q) ? q.Count : 0;
        }

        static string Money(int cents) { return "$" + (cents / 100.0).ToString("0.00", CultureInfo.InvariantCulture); }

        string Answer(HttpListenerRequest req, ref string type)
        {
            string path = req.Url.AbsolutePath;
            Dictionary<string, object> body = null;
            if (req.HttpMethod == "POST")
                using (StreamReader r = new StreamReader(req.InputStream, Encoding.UTF8))
                    body = _json.Deserialize<Dictionary<string, object>>(r.ReadToEnd());
            body = body ?? new Dictionary<string, object>();
            string account = body.ContainsKey("account") ? Convert.ToString(body["account"]) : "";

            if (path == "/license/check")
                return _json.Serialize(new { blocked = true, reason = "The license server refused this key: it was deactivated." });
            if (path == "/catalog")
            {
                type = "text/plain";
                return string.Join("\n", _catalog) + "\n";
            }
            if (path == "/shop/products")
                return _json.Serialize(new
                {
                    products = _products.Select(p => new { p.id, p.name, p.country, p.kind, p.cents, p.days, in_stock = Stock(p.id) }),
                    balance = Balance(account)
                });
            if (path == "/shop/buy")
            {
                string id = body.ContainsKey("product") ? Convert.ToString(body["product"]) : "";
                Product p = _products.FirstOrDefault(x => x.id == id);
                if (p == null) throw new Refused("There is no product " + id + ".");
                if (Stock(id) == 0) throw new Refused(p.name + " " + p.country + " is sold out.");
                int balance = Balance(account);
                if (balance < p.cents) throw new Refused("Not enough balance: " + Money(p.cents) + " needed, " + Money(balance) + " available. Add funds first.");
                _balances[account] = balance - p.cents;
                string order = (++_next).ToString(CultureInfo.InvariantCulture);
                return _json.Serialize(new
                {
                    order, p.name, p.country, p.cents,
                    label = p.name + " " + p.country + " #" + order,
                    proxy = _exits[id].Dequeue(),
                    expires = DateTime.Today.AddDays(p.days).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    balance = _balances[account]
                });
            }
            if (path == "/shop/topup")
            {
                Invoice inv = new Invoice { Id = (++_next).ToString(CultureInfo.InvariantCulture), Account = account, Cents = Convert.ToInt32(body.ContainsKey("cents") ? body["cents"] : 0) };
                if (inv.Cents <= 0) throw new Refused("The amount must be above zero.");
                _invoices[inv.Id] = inv;
                return _json.Serialize(new { invoice = inv.Id, url = req.Url.GetLeftPart(UriPartial.Authority) + "/pay/" + inv.Id });
            }
            if (path == "/shop/poll")
            {
                bool paid = false;
                foreach (Invoice inv in _invoices.Values)
                    if (inv.Account == account && inv.Paid && !inv.Reported) { inv.Reported = true; paid = true; }
                return _json.Serialize(new { balance = Balance(account), paid });
            }
            if (path == "/wallet/redeem")
            {
                string code = body.ContainsKey("code") ? Convert.ToString(body["code"]) : "";
                int cents;
                if (!_codes.TryGetValue(code, out cents)) throw new Refused("This code is not valid or was already used.");
                _codes.Remove(code);
                _balances[account] = Balance(account) + cents;
                return _json.Serialize(new { credited = cents, balance = _balances[account] });
            }
            Invoice shown;
            if (path.StartsWith("/pay/") && _invoices.TryGetValue(path.Substring(5), out shown))
            {
                type = "text/html";
                return "<!DOCTYPE html><html><head><title>Invoice " + shown.Id + "</title></head>"
                    + "<body style=\"font-family:sans-serif;background:#101217;color:#e8ecf4;padding:24px\">"
                    + "<h1>Top-up " + Money(shown.Cents) + "</h1><p>Invoice " + shown.Id + ": <b>" + (shown.Paid ? "paid" : "unpaid") + "</b></p>"
                    + "<p>Your balance is credited once the payment is confirmed.</p></body></html>";
            }
            throw new Refused("Not found: " + path);
        }
    }
}
