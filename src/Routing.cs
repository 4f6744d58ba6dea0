using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace USExitSwitch
{
    public static class Routing
    {
        /// <summary>
        /// Rebuild the PAC file for the current state.
        ///
        /// RouteDomains holds one domain per line. Mode "only" routes exactly those
        /// through the active exit; any other mode routes every site through it and
        /// sends the listed domains DIRECT. Mode "off", or "only" with an empty list, removes the file.
        /// </summary>
        public static void WritePac(AppState st)
        {
            List<string> doms = ParseDomains(st.RouteDomains);
            // Any other mode with an empty list still routes every site through the exit.
            if (st.RouteMode == "off" || (st.RouteMode == "only" && doms.Count == 0))
            {
                try { if (System.IO.File.Exists(Paths.PacFile)) System.IO.File.Delete(Paths.PacFile); }
                catch { }
                return;
            }
            string exit = PacProxyFor(st.ActiveUrl);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("function FindProxyForURL(url, host) {");
            sb.AppendLine("  var list = [" + string.Join(",", doms.Select(d => "\"" + d + "\"").ToArray()) + "];");
            sb.AppendLine("  for (var i = 0; i < list.length; i++) {");
            sb.AppendLine("    var d = list[i];");
            // Matches the host itself or any subdomain: "stripe.com" matches "api.stripe.com" but
            // not "notstripe.com".
            sb.AppendLine("    if (host == d || dnsDomainIs(host, \".\" + d)) {");
            if (st.RouteMode == "only")
                sb.AppendLine("      return \"" + exit + "\";");
            else
                sb.AppendLine("      return \"DIRECT\";");
            sb.AppendLine("    }");
            sb.AppendLine("  }");
            if (st.RouteMode == "only")
                sb.AppendLine("  return \"DIRECT\";");
            else
                sb.AppendLine("  return \"" + exit + "\";");
            sb.AppendLine("}");
            System.IO.File.WriteAllText(Paths.PacFile, sb.ToString());
        }

        public static void Apply(AppState st)
        {
            WritePac(st);
        }

        /// <summary>
        /// One pattern per line -> a clean list. Blank lines and # comments dropped,
        /// whitespace trimmed, a leading "*." or scheme stripped and any path cut off
        /// (the rule matcher uses a dot-boundary on the bare host, so "stripe.com"
        /// already covers "api.stripe.com").
        /// </summary>
        public static List<string> ParseDomains(string text)
        {
            List<string> outList = new List<string>();
            if (string.IsNullOrEmpty(text)) return outList;
            string[] lines = text.Split(new char[] { '\n' });
            foreach (string raw in lines)
            {
                string d = raw.Trim().ToLowerInvariant();
                if (d.Length == 0 || d.StartsWith("#")) continue;
                d = d.Replace("https://", "").Replace("http://", "").Replace("*.", "");
                int slash = d.IndexOf('/');
                if (slash > 0) d = d.Substring(0, slash);
                outList.Add(d);
            }
            return outList.Distinct().ToList();
        }

        /// <summary>PAC proxy token for a proxy url: "SOCKS host:port" for socks4, "SOCKS5 host:port" for other socks schemes, "PROXY host:port" otherwise.</summary>
        public static string PacProxyFor(string url)
        {
            string scheme, hostPort;
            Util.SplitProxy(url, out scheme, out hostPort);
            // socks4 and socks4a exits get PAC's SOCKS (version 4); any other socks scheme becomes SOCKS5.
            if (scheme.StartsWith("socks4")) return "SOCKS " + hostPort;
            if (scheme.StartsWith("socks")) return "SOCKS5 " + hostPort;
            return "PROXY " + hostPort;
        }
    }
}
