/*
 * Plain data records for bookmarks, wallet entries, store orders and products. Their public
 * get/set properties are what a JavaScriptSerializer reads and writes. The parameterless
 * constructors start string fields as empty rather than null.
 */
using System.Web.Script.Serialization;

namespace USExitSwitch
{
    public class Bookmark
    {
        public string Title { get; set; } public string Url { get; set; }
        public Bookmark() { Title = ""; Url = ""; }
        /// <summary>
        /// Takes the values as given, with no null replacement.
        /// </summary>
        public Bookmark(string title, string url) { Title = title; Url = url; }
    }
    public class WalletTx
    {
        public string Date { get; set; } public string Label { get; set; } public int Cents { get; set; }
        public WalletTx() { Date = ""; Label = ""; }
    }
    public class StoreOrder
    {
        public string Id { get; set; }
        public string Code { get; set; }
        public string Product { get; set; }
        public string Country { get; set; }
        public int Cents { get; set; }
        public string Date { get; set; }
        public string Status { get; set; }
        public StoreOrder() { Id = ""; Code = ""; Product = ""; Country = ""; Date = ""; Status = ""; }
    }
    public class StoreProduct
    {
        public string Name { get; set; } public string Country { get; set; }
        public int Cents { get; set; } public bool Available { get; set; } public string Note { get; set; }
        public int Days { get; set; } public string Supplier { get; set; }
        /// <summary>
        /// The five-argument form sets Days to 30 and Supplier to an empty string. The
        /// seven-argument form takes both from the caller.
        /// </summary>
        public StoreProduct(string name, string country, int cents, bool available, string note)
        {
            Name = name; Country = country; Cents = cents; Available = available; Note = note; Days = 30; Supplier = "";
        }
        public StoreProduct(string name, string country, int cents, bool available, string note, int days, string supplier)
        {
            Name = name; Country = country; Cents = cents; Available = available; Note = note; Days = days; Supplier = supplier;
        }
    }
}
