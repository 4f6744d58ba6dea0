/*
 * Pulls the proxy list from the Webshare API and merges it into the app's exit list. FetchWebshare
 * asks for pages through HttpGet and turns each page into WsProxy rows with ParseList. The caller
 * then passes those rows to ApplyWebshare, which changes AppState (Proxies, ActiveUrl, Enabled,
 * LastPoolSync) and returns a SyncResult with counts. Failures come back as error strings instead
 * of exceptions, and are logged through Paths.Log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

namespace USExitSwitch
{
    public static class ProviderSync
    {
        public const string WebshareKey = "webshare";
        /// <summary>
        /// {0} is the page number, starting at 1. With 100 rows per page and at most 20 pages, one
        /// sync can collect up to 2000 rows.
        /// </summary>
        const string WebshareListUrl = "https://proxy.webshare.io/api/v2/proxy/list/?mode=direct&page={0}&page_size=100";

        /// <summary>Download every proxy on the Webshare account, up to 20 pages. Null on failure, with the reason in error.</summary>
        public static List<WsProxy> FetchWebshare(string apiKey, out int reported, out string error)
        {
            reported = 0;
            error = "";
            List<WsProxy> all = new List<WsProxy>();
            // With no key, null is returned before any request is sent.
            if (string.IsNullOrEmpty(apiKey)) { error = "No Webshare API key saved."; return null; }
            try
            {
                for (int page = 1; page <= 20; page++)
                {
                    string json = HttpGet(string.Format(WebshareListUrl, page), apiKey, out error);
                    // One failed page throws away every row fetched so far. HttpGet has already
                    // filled in error.
                    if (json == null) return null;
                    int count;
                    List<WsProxy> rows = ParseList(json, out count);
                    // reported keeps the last positive count. A page that has no count leaves the
                    // earlier value.
                    if (count > 0) reported = count;
                    if (rows.Count == 0) break;
                    all.AddRange(rows);
                    // Example: a count of 250 gives pages of 100, 100 and 50, and after page 3 the
                    // total of 250 ends the loop. If the count is absent, reported stays 0, so the
                    // loop stops after the first non-empty page.
                    if (all.Count >= reported) break;
                }
                return all;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
        }

        static string HttpGet(string url, string token, out string error)
        {
            error = "";
            try
            {
                // This ORs TLS 1.2 into the process-wide setting. Protocols that are already on
                // stay on, and the change applies to every later connection in the process.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                // The key is trimmed so that pasted whitespace does not end up in the header,
                // which uses the "Token <key>" form.
                req.Headers.Add("Authorization", "Token " + token.Trim());
                req.UserAgent = "MellaVel/1.1.0";
                // Timeout limits the wait for the response. ReadWriteTimeout limits each read of
                // the body. Both are 15 seconds.
                req.Timeout = 15000;
                req.ReadWriteTimeout = 15000;
                req.Accept = "application/json";
                using (WebResponse resp = req.GetResponse())
                using (Stream s = resp.GetResponseStream())
                using (StreamReader r = new StreamReader(s, Encoding.UTF8))
                {
                    return r.ReadToEnd();
                }
            }
            catch (WebException wex)
            {
                // A WebException that carries an HTTP response means the server answered with an
                // error status. A null response means the server was never reached, for example a
                // DNS failure or a timeout.
                HttpWebResponse hr = wex.Response as HttpWebResponse;
                if (hr != null)
                {
                    int code = (int)hr.StatusCode;
                    // The error response is closed so that its connection is released. The 403
                    // status also gets the 401 message.
                    hr.Close();
                    if (code == 401 || code == 403)
                        error = "The API key was rejected (401). Copy it again from Webshare > Settings > API.";
                    else if (code == 429)
                        error = "Webshare rate limit hit (429). Try again in a minute.";
                    else
                        error = "Webshare API error " + code.ToString() + ".";
                }
                else
                {
                    error = "Could not reach Webshare: " + wex.Message;
                }
                Paths.Log("webshare sync failed: " + error);
                return null;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                Paths.Log("webshare sync failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>One page of the Webshare proxy list. Rows without host/port or with unsafe credentials are skipped.</summary>
        public static List<WsProxy> ParseList(string json, out int count)
        {
            count = 0;
            List<WsProxy> list = new List<WsProxy>();
            // Malformed JSON throws here and is not caught in this method. Inside FetchWebshare,
            // the catch turns it into the error string. If count is absent or not a number, it
            // stays 0.
            Dictionary<string, object> root = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            if (root == null) return list;
            if (root.ContainsKey("count")) int.TryParse(Convert.ToString(root["count"]), out count);
            object results;
            if (!root.TryGetValue("results", out results) || results == null) return list;
            // A string is also IEnumerable. If results were a string, each character would fail
            // the dictionary cast below and be skipped.
            IEnumerable items = results as IEnumerable;
            if (items == null) return list;
            foreach (object item in items)
            {
                Dictionary<string, object> row = item as Dictionary<string, object>;
                if (row == null) continue;
                WsProxy p = new WsProxy();
                p.User = Str(row, "username");
                p.Pass = Str(row, "password");
                p.Host = Str(row, "proxy_address");
                p.Port = Int(row, "port");
                p.Valid = Bool(row, "valid");
                p.Country = Str(row, "country_code");
                p.City = Str(row, "city_name");
                // Rows with no address, or with a port that is missing, zero or not a number, are
                // dropped.
                if (p.Host.Length == 0 || p.Port <= 0) continue;
                if (p.HasBadChars)
                {
                    Paths.Log("webshare row skipped (credentials contain ':' '@' or '/')");
                    continue;
                }
                list.Add(p);
            }
            return list;
        }

        static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            // A missing key and a JSON null both become "".
            return d.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : "";
        }

        static int Int(Dictionary<string, object> d, string key)
        {
            int n;
            // The parse uses the invariant culture. Anything that is not a plain integer, such as
            // "8080.0", gives 0, and ParseList then skips the row.
            return int.TryParse(Str(d, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : 0;
        }

        static bool Bool(Dictionary<string, object> d, string key)
        {
            bool b;
            // A boxed bool converts to "True" or "False", and bool.TryParse reads both. A missing
            // or unreadable value counts as false.
            return bool.TryParse(Str(d, key), out b) ? b : false;
        }

        /// <summary>
        /// Merge a fresh Webshare list into the state: add new exits, refresh known ones,
        /// drop Webshare exits that are gone. If the active exit disappears, switching is turned off.
        /// </summary>
        public static SyncResult ApplyWebshare(AppState st, List<WsProxy> rows)
        {
            SyncResult res = new SyncResult();
            // On null input, Ok stays false and the state is not changed.
            if (st == null || rows == null) { res.Error = "Nothing to apply."; return res; }
            // Reported is the number of parsed rows passed in, not the count the API gave.
            res.Reported = rows.Count;
            try
            {
                // Rows are deduplicated by url without regard to case, and the first row with a
                // given url wins.
                Dictionary<string, WsProxy> byUrl = new Dictionary<string, WsProxy>(StringComparer.OrdinalIgnoreCase);
                foreach (WsProxy row in rows)
                {
                    string url = row.Url;
                    if (!byUrl.ContainsKey(url)) byUrl[url] = row;
                }

                // The matching entries are copied first because removing items from st.Proxies
                // while looping over it would throw. Only entries whose Source is Webshare can
                // ever be removed here.
                List<ProxyEntry> ours = new List<ProxyEntry>();
                foreach (ProxyEntry e in st.Proxies)
                    if (string.Equals(e.Source, WebshareKey, StringComparison.OrdinalIgnoreCase)) ours.Add(e);

                foreach (ProxyEntry e in ours)
                {
                    if (byUrl.ContainsKey(e.Url)) continue;
                    // If the entry being removed is the active exit, switching is turned off and
                    // ActiveUrl is cleared, so the app is not left pointing at a deleted exit.
                    if (string.Equals(st.ActiveUrl, e.Url, StringComparison.OrdinalIgnoreCase))
                    {
                        st.ActiveUrl = "";
                        st.Enabled = false;
                        Paths.Log("webshare: active exit disappeared, switching off");
                    }
                    st.Proxies.Remove(e);
                    res.Removed++;
                }

                foreach (KeyValuePair<string, WsProxy> kv in byUrl)
                {
                    WsProxy p = kv.Value;
                    ProxyEntry existing = null;
                    // This linear scan looks through every proxy, including ones not from
                    // Webshare, so the cost grows with rows × proxies.
                    foreach (ProxyEntry e in st.Proxies)
                    {
                        if (string.Equals(e.Url, kv.Key, StringComparison.OrdinalIgnoreCase)) { existing = e; break; }
                    }
                    if (existing == null)
                    {
                        ProxyEntry n = new ProxyEntry();
                        n.Url = kv.Key;
                        n.Source = WebshareKey;
                        n.Country = p.Country;
                        n.City = p.City;
                        // A row marked valid is stored as "ok" with the current time as its test
                        // time. Ms stays -1 because no latency was measured.
                        n.Status = p.Valid ? "ok" : "untested";
                        n.Ms = -1;
                        n.TestedUnix = p.Valid ? DateTimeOffset.UtcNow.ToUnixTimeSeconds() : 0L;
                        st.Proxies.Add(n);
                        res.Touched.Add(n);
                        res.Added++;
                    }
                    else if (string.Equals(existing.Source, WebshareKey, StringComparison.OrdinalIgnoreCase))
                    {
                        existing.Country = p.Country;
                        existing.City = p.City;
                        existing.Status = p.Valid ? "ok" : "untested";
                        res.Touched.Add(existing);
                        res.Updated++;
                    }
                }

                // LastPoolSync is set only when the whole merge finishes.
                st.LastPoolSync = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                res.Ok = true;
                Paths.Log(string.Format("webshare sync: {0} listed, {1} new, {2} refreshed, {3} gone", res.Reported, res.Added, res.Updated, res.Removed));
                return res;
            }
            catch (Exception ex)
            {
                // Changes made before the exception, such as removals, stay in the state. Ok stays
                // false.
                res.Error = ex.Message;
                Paths.Log("webshare apply failed: " + ex.Message);
                return res;
            }
        }

        /// <summary>
        /// One row of the Webshare list. Its fields start as empty strings, so the checks on Length
        /// and IndexOf never see null.
        /// </summary>
        public sealed class WsProxy
        {
            public string User = "";
            public string Pass = "";
            public string Host = "";
            public int Port;
            public bool Valid;
            public string Country = "";
            public string City = "";

            /// <summary>True when user or password holds a character that would break the url.</summary>
            public bool HasBadChars
            {
                get
                {
                    return User.IndexOf(':') >= 0 || User.IndexOf('@') >= 0 || User.IndexOf('/') >= 0
                        || Pass.IndexOf(':') >= 0 || Pass.IndexOf('@') >= 0 || Pass.IndexOf('/') >= 0;
                }
            }

            public string Url
            {
                get
                {
                    // With no username, the url has no credentials and Pass is ignored.
                    if (string.IsNullOrEmpty(User)) return "socks5://" + Host + ":" + Port.ToString();
                    return "socks5://" + User + ":" + Pass + "@" + Host + ":" + Port.ToString();
                }
            }
        }

        /// <summary>
        /// Touched holds the entries that were added or refreshed, not the ones removed.
        /// </summary>
        public sealed class SyncResult
        {
            public bool Ok;
            public int Reported;
            public int Added;
            public int Updated;
            public int Removed;
            public string Error = "";
            public List<ProxyEntry> Touched = new List<ProxyEntry>();
        }
    }
}
