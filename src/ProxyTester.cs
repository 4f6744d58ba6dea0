using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace USExitSwitch
{
    /// <summary>
    /// A new entry starts as "untested" with Ms -1 and empty strings rather than nulls.
    /// </summary>
    public class ProxyEntry
    {
        public string Url { get; set; }        // full url, may include user:pass@
        public string Country { get; set; }    // e.g. "US"
        public string City { get; set; }
        public string Ip { get; set; }         // exit ip as seen by ipinfo.io over the proxy
        public string Loc { get; set; }        // "lat,lon"
        public int Ms { get; set; }            // round-trip time, -1 if unknown/dead
        public string Status { get; set; }     // "ok" / "dead" / "untested" / "bad" / "unknown"
        public int Checks { get; set; }        // how many times this exit was probed
        public int Oks { get; set; }           // how many of those passed (shown as a %)
        public string LastCheck { get; set; }  // blank = not checked
        public bool Custom { get; set; }       // user-added, not from the catalog
        public long TestedUnix { get; set; }   // last successful probe, 0 = never
        /// <summary>Where the exit came from, e.g. "webshare".</summary>
        public string Source { get; set; }
        /// <summary>True for a private exit; the UI shows its label instead of the url.</summary>
        public bool Managed { get; set; }
        /// <summary>Display name for a private exit.</summary>
        public string Label { get; set; }
        public string Expires { get; set; }
        /// <summary>Name shown in the UI. Other exits show their url; private exits show a label.</summary>
        public string ShowUrl
        {
            get
            {
                if (!Managed) return Url;
                string name = string.IsNullOrEmpty(Label) ? "Private exit" : Label;
                string cc = string.IsNullOrEmpty(Country) ? "" : Country.ToUpperInvariant();
                return cc.Length > 0 ? name + " · " + cc : name;
            }
        }
        /// <summary>Successes as a whole-number percentage, "--" if never checked.</summary>
        public string Health { get { return Checks == 0 ? "--" : ((Oks * 100) / Checks).ToString() + "%"; } }
        public ProxyEntry() { Url = ""; Country = ""; City = ""; Ip = ""; Loc = ""; Ms = -1; Status = "untested"; Checks = 0; Oks = 0; LastCheck = ""; }
    }

    public static class ProxyTester
    {
        public static ProxyEntry Test(string url, int timeoutSec)
        {
            ProxyEntry e = new ProxyEntry();
            e.Url = url;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The stopwatch times the whole curl run, including process start and the ipinfo.io
            // request. Empty output means curl failed or timed out.
            string json = Util.RunCurl(string.Format("-s --max-time {0} --proxy \"{1}\" https://ipinfo.io/json", timeoutSec, Util.NormalizeForCurl(url)));
            sw.Stop();
            if (string.IsNullOrEmpty(json)) { e.Status = "dead"; e.Ms = -1; return e; }
            try
            {
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                var d = ser.Deserialize<Dictionary<string, object>>(json);
                e.Country = Get(d, "country");
                e.City = Get(d, "city");
                e.Ip = Get(d, "ip");
                e.Loc = Get(d, "loc");
                e.Ms = (int)sw.ElapsedMilliseconds;
                // A JSON reply without a country counts as reachable but "unknown".
                e.Status = string.IsNullOrEmpty(e.Country) ? "unknown" : "ok";
            }
            catch { e.Status = "bad"; e.Ms = -1; }
            return e;
        }

        /// <summary>
        /// Does this exit reach the given site? True when the site answers with a
        /// 2xx or 3xx status over the proxy, or when no host is given.
        /// </summary>
        public static bool SiteReachable(string url, string host)
        {
            if (string.IsNullOrEmpty(host)) return true;
            string h = host.Trim().Replace("https://", "").Replace("http://", "").TrimEnd('/');
            // "-o NUL" discards the body on Windows and -w prints only the status code. When no
            // connection is made, curl prints "000", which fails the 2xx/3xx test.
            string code = (Util.RunCurl("-s -o NUL -w \"%{http_code}\" --max-time 12 --proxy \"" + Util.NormalizeForCurl(url) + "\" \"https://" + h + "/\"") ?? "").Trim();
            if (code.Length == 0) return false;
            return code.StartsWith("2") || code.StartsWith("3");
        }
        static string Get(Dictionary<string, object> d, string key)
        {
            object v; return d != null && d.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : "";
        }

        /// <summary>
        /// Results keep the input order. One task is queued per url, but the semaphore lets at most
        /// maxParallel probes run at once. maxParallel must be at least 1: with 0 every Wait blocks
        /// and this never returns.
        /// </summary>
        public static List<ProxyEntry> TestMany(IEnumerable<string> urls, int timeoutSec, int maxParallel)
        {
            var list = urls.ToList();
            var results = new ProxyEntry[list.Count];
            using (SemaphoreSlim sem = new SemaphoreSlim(maxParallel))
            {
                var tasks = new List<Task>();
                for (int i = 0; i < list.Count; i++)
                {
                    int idx = i;
                    tasks.Add(Task.Run(() =>
                    {
                        sem.Wait();
                        try { results[idx] = Test(list[idx], timeoutSec); }
                        finally { sem.Release(); }
                    }));
                }
                Task.WaitAll(tasks.ToArray());
            }
            return results.Where(r => r != null).ToList();
        }
    }
}
