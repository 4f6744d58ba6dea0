/*
 * Keeps the program's settings and lists in AppState and moves them between memory and disk
 * through Store. Load prefers the user-protected file, falls back to the plain JSON file, and
 * returns fresh defaults when neither exists or reading fails. Save always writes only the
 * protected form, so after the first save the plain file is never read again. Both directions go
 * through JavaScriptSerializer over the public properties, so a new public property is stored with
 * no further code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace USExitSwitch
{
    /// <summary>Everything the program keeps between runs. Strings start non-null and lists empty.</summary>
    public class AppState
    {
        /// <summary>
        /// The proxy address in use; an empty string means none, and the browser ignores it unless
        /// Enabled is also true.
        /// </summary>
        public string ActiveUrl { get; set; }
        public bool Enabled { get; set; }
        /// <summary>"off", "only" or "skip".</summary>
        public string RouteMode { get; set; }
        /// <summary>One domain per line.</summary>
        public string RouteDomains { get; set; }
        public string Country { get; set; }
        public List<ProxyEntry> Proxies { get; set; }
        public List<ProfileEntry> Profiles { get; set; }
        public List<StoreOrder> Orders { get; set; }
        public List<Bookmark> Bookmarks { get; set; }
        public List<WalletTx> WalletHistory { get; set; }
        public string LicenseKey { get; set; }
        /// <summary>yyyy-MM-dd.</summary>
        public string LicenseUntil { get; set; }
        public long LastPoolSync { get; set; }
        public int WalletCents { get; set; }
        public string WebshareApiKey { get; set; }
        public string BrowserSearch { get; set; }
        public string BrowserHome { get; set; }
        public bool BrowserExitCheck { get; set; }
        public bool BrowserDevTools { get; set; }
        public bool BrowserNoAdblock { get; set; }
        public int BrowserZoom { get; set; }
        public string BrowserTheme { get; set; }

        /// <summary>
        /// These defaults also matter when loading: the serializer builds the object through this
        /// constructor first, so a property missing from the saved JSON keeps the value set here
        /// instead of becoming null.
        /// </summary>
        public AppState()
        {
            ActiveUrl = ""; RouteMode = "off"; RouteDomains = ""; Country = "us";
            Proxies = new List<ProxyEntry>(); Profiles = new List<ProfileEntry>(); Orders = new List<StoreOrder>();
            Bookmarks = new List<Bookmark>(); WalletHistory = new List<WalletTx>();
            LicenseKey = ""; LicenseUntil = ""; WebshareApiKey = "";
            // BrowserSearch is one of the browser's engine keys, and BrowserZoom is a percentage,
            // so 100 means a zoom factor of 1.0.
            BrowserSearch = "duckduckgo"; BrowserHome = ""; BrowserZoom = 100; BrowserTheme = "dark";
        }
    }

    /// <summary>
    /// state.dat holds the state as JSON, protected for the current user. state.json is the older
    /// plain form, read only while state.dat does not exist.
    /// </summary>
    public static class Store
    {
        public static AppState Load()
        {
            try
            {
                // Whenever the protected file exists it wins, even if the plain file is also
                // present.
                if (File.Exists(Paths.StateFile))
                {
                    // With CurrentUser scope, unprotecting works only for the Windows user who
                    // saved the file; another user's copy or a damaged file throws and lands in
                    // the catch below.
                    byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(Paths.StateFile), null, DataProtectionScope.CurrentUser);
                    return Parse(Encoding.UTF8.GetString(plain));
                }
                if (File.Exists(Paths.LegacyState)) return Parse(File.ReadAllText(Paths.LegacyState));
            }
            catch (Exception ex) { Paths.Log("state load failed: " + ex.Message); }
            // Reached when neither file exists or reading failed; the next Save then overwrites
            // whatever could not be read.
            return new AppState();
        }

        public static void Save(AppState st)
        {
            // MaxJsonLength is raised so that long lists do not hit the serializer's default
            // length limit.
            byte[] plain = Encoding.UTF8.GetBytes(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(st));
            // Unlike Load, failures here are not caught and reach the caller.
            File.WriteAllBytes(Paths.StateFile, ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser));
        }

        static AppState Parse(string json)
        {
            // JSON that is the literal null deserializes to null, so the fallback still hands back
            // a usable object.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<AppState>(json) ?? new AppState();
        }
    }
}
