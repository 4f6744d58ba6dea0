using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace USExitSwitch
{
    /// <summary>
    /// The vendor's shop, reached through Remote. The account is the stored licence key. Every call
    /// returns false with a message for the user in error; a balance the server did not report is -1.
    /// </summary>
    public static class Shop
    {
        /// <summary>A product as the server sends it; cents is the price, in_stock -1 when unknown.</summary>
        public class Product
        {
            public string id, name, country, kind;
            public int cents, days, in_stock;
        }

        /// <summary>The products of the last successful Refresh; null before one.</summary>
        public static List<Product> Catalog;

        public static bool Refresh(AppState st, out int balance, out string error)
        {
            Dictionary<string, object> d = Remote.Call("/shop/products", new { account = st.LicenseKey }, out error);
            balance = Balance(d);
            if (d == null) return false;
            object list;
            Catalog = d.TryGetValue("products", out list) && list != null
                ? new JavaScriptSerializer().ConvertToType<List<Product>>(list) : new List<Product>();
            return true;
        }

        /// <summary>Buys one product from the balance; the order goes into st.Orders, the exit comes back in proxy.</summary>
        public static bool Buy(AppState st, string id, out string proxy, out string country, out string label, out string expires, out int balance, out string error)
        {
            Dictionary<string, object> d = Remote.Call("/shop/buy", new { account = st.LicenseKey, product = id }, out error);
            balance = Balance(d);
            proxy = Text(d, "proxy"); country = Text(d, "country"); label = Text(d, "label"); expires = Text(d, "expires");
            if (d == null) return false;
            StoreOrder o = new StoreOrder();
            o.Id = Text(d, "order");
            o.Product = Text(d, "name");
            o.Country = country;
            o.Cents = Convert.ToInt32(d.ContainsKey("cents") ? d["cents"] : 0);
            o.Date = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            o.Status = "active";
            st.Orders.Add(o);
            return true;
        }

        /// <summary>An unpaid invoice for cents; url is its payment page.</summary>
        public static bool CreateTopUp(AppState st, int cents, out string url, out string error)
        {
            Dictionary<string, object> d = Remote.Call("/shop/topup", new { account = st.LicenseKey, cents = cents }, out error);
            url = Text(d, "url");
            return d != null;
        }

        /// <summary>The balance, and whether an invoice was paid since the last poll.</summary>
        public static bool Poll(AppState st, out int balance, out bool paid, out string error)
        {
            Dictionary<string, object> d = Remote.Call("/shop/poll", new { account = st.LicenseKey }, out error);
            balance = Balance(d);
            paid = d != null && d.ContainsKey("paid") && Convert.ToBoolean(d["paid"]);
            return d != null;
        }

        internal static int Balance(Dictionary<string, object> d)
        {
            object v;
            return d != null && d.TryGetValue("balance", out v) && v != null ? Convert.ToInt32(v) : -1;
        }

        internal static string Text(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : "";
        }
    }

    /// <summary>Top-up codes, redeemed on the vendor's server into the shared balance.</summary>
    public static class Wallet
    {
        /// <summary>True when the code was credited; message is what to show either way.</summary>
        public static bool Redeem(AppState st, string code, out string message)
        {
            string c = Util.SanitizeUserInput(code);
            if (c.Length == 0) { message = "Enter a top-up code first."; return false; }
            Dictionary<string, object> d = Remote.Call("/wallet/redeem", new { account = st.LicenseKey, code = c }, out message);
            if (d == null) return false;
            int credited = Convert.ToInt32(d.ContainsKey("credited") ? d["credited"] : 0);
            int balance = Shop.Balance(d);
            if (balance >= 0) st.WalletCents = balance;
            WalletTx tx = new WalletTx();
            tx.Date = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            tx.Label = "Code " + c;
            tx.Cents = credited;
            st.WalletHistory.Add(tx);
            Store.Save(st);
            message = "Credited $" + (credited / 100.0).ToString("0.00") + ". Balance $" + (st.WalletCents / 100.0).ToString("0.00") + ".";
            return true;
        }
    }
}
