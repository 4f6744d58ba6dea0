using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace USExitSwitch
{
    /// <summary>
    /// A local unauthenticated SOCKS5 proxy on 127.0.0.1 that carries each connection through an
    /// upstream exit with its credentials (socks5: RFC 1929; http: CONNECT with Basic auth).
    /// </summary>
    public static class LocalRelay
    {
        static readonly Dictionary<string, string> Running = new Dictionary<string, string>();

        /// <summary>"socks5://127.0.0.1:PORT" of the relay for this url, started once per process; null when it cannot listen.</summary>
        public static string EnsureRunning(string proxyUrl)
        {
            lock (Running)
            {
                string local;
                if (Running.TryGetValue(proxyUrl, out local)) return local;
                try
                {
                    Uri up = new Uri(Util.NormalizeForCurl(proxyUrl));
                    TcpListener l = new TcpListener(IPAddress.Loopback, 0);
                    l.Start();
                    local = "socks5://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port;
                    new Thread(() => Accept(l, up)) { IsBackground = true }.Start();
                }
                catch (Exception ex) { Paths.Log("relay: " + ex.Message); return null; }
                Running[proxyUrl] = local;
                return local;
            }
        }

        /// <summary>True when this process runs a relay for this url.</summary>
        public static bool IsRunning(string proxyUrl)
        {
            lock (Running) return !string.IsNullOrEmpty(proxyUrl) && Running.ContainsKey(proxyUrl);
        }

        static void Accept(TcpListener l, Uri up)
        {
            try
            {
                while (true)
                {
                    TcpClient c = l.AcceptTcpClient();
                    new Thread(() => Serve(c, up)) { IsBackground = true }.Start();
                }
            }
            catch (Exception ex) { Paths.Log("relay stopped: " + ex.Message); }
        }

        static void Serve(TcpClient client, Uri up)
        {
            using (client)
            using (TcpClient server = new TcpClient())
            {
                try
                {
                    NetworkStream c = client.GetStream();
                    BinaryReader rc = new BinaryReader(c);
                    // Greeting: VER NMETHODS METHODS; answer "no authentication".
                    rc.ReadBytes(rc.ReadBytes(2)[1]);
                    c.Write(new byte[] { 5, 0 }, 0, 2);
                    // Request: VER CMD RSV ATYP DST.ADDR DST.PORT
                    byte[] h = rc.ReadBytes(4);
                    string host = h[3] == 3 ? Encoding.ASCII.GetString(rc.ReadBytes(rc.ReadByte()))
                        : new IPAddress(rc.ReadBytes(h[3] == 4 ? 16 : 4)).ToString();
                    byte[] p = rc.ReadBytes(2);
                    int port = p[0] * 256 + p[1];
                    bool ok = false;
                    if (h[1] == 1)
                    {
                        server.Connect(up.Host, up.Port);
                        ok = up.Scheme.StartsWith("socks") ? ViaSocks(server.GetStream(), up, host, port) : ViaHttp(server.GetStream(), up, host, port);
                    }
                    c.Write(new byte[] { 5, (byte)(ok ? 0 : 1), 0, 1, 0, 0, 0, 0, 0, 0 }, 0, 10);
                    if (!ok) return;
                    Thread back = new Thread(() => Pipe(server.GetStream(), c, client.Client)) { IsBackground = true };
                    back.Start();
                    Pipe(c, server.GetStream(), server.Client);
                    back.Join();
                }
                catch { }
            }
        }

        static void Pipe(Stream from, Stream to, Socket toSocket)
        {
            try { from.CopyTo(to); toSocket.Shutdown(SocketShutdown.Send); }
            catch { toSocket.Close(); }
        }

        static void Credentials(Uri up, out string user, out string pass)
        {
            string info = up.UserInfo;
            int colon = info.IndexOf(':');
            user = Uri.UnescapeDataString(colon < 0 ? info : info.Substring(0, colon));
            pass = colon < 0 ? "" : Uri.UnescapeDataString(info.Substring(colon + 1));
        }

        static bool ViaSocks(NetworkStream s, Uri up, string host, int port)
        {
            BinaryReader r = new BinaryReader(s);
            string user, pass;
            Credentials(up, out user, out pass);
            s.Write(new byte[] { 5, 1, 2 }, 0, 3);
            if (r.ReadBytes(2)[1] != 2) return false;
            byte[] u = Encoding.UTF8.GetBytes(user), pw = Encoding.UTF8.GetBytes(pass);
            byte[] auth = new byte[] { 1, (byte)u.Length }.Concat(u).Concat(new[] { (byte)pw.Length }).Concat(pw).ToArray();
            s.Write(auth, 0, auth.Length);
            if (r.ReadBytes(2)[1] != 0) return false;
            byte[] hb = Encoding.ASCII.GetBytes(host);
            byte[] req = new byte[] { 5, 1, 0, 3, (byte)hb.Length }.Concat(hb).Concat(new[] { (byte)(port >> 8), (byte)port }).ToArray();
            s.Write(req, 0, req.Length);
            byte[] rep = r.ReadBytes(4);
            // Skip the bound address and port of the reply.
            r.ReadBytes((rep[3] == 3 ? r.ReadByte() : rep[3] == 4 ? 16 : 4) + 2);
            return rep[1] == 0;
        }

        static bool ViaHttp(NetworkStream s, Uri up, string host, int port)
        {
            string user, pass;
            Credentials(up, out user, out pass);
            string target = (host.Contains(":") ? "[" + host + "]" : host) + ":" + port;
            byte[] req = Encoding.ASCII.GetBytes("CONNECT " + target + " HTTP/1.1\r\nHost: " + target + "\r\nProxy-Authorization: Basic "
                + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + pass)) + "\r\n\r\n");
            s.Write(req, 0, req.Length);
            StringBuilder head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                int b = s.ReadByte();
                if (b < 0) return false;
                head.Append((char)b);
            }
            string[] status = head.ToString().Split(' ');
            return status.Length > 1 && status[1] == "200";
        }
    }

    public static class Discovery
    {
        /// <summary>Working exits of the vendor's catalog in that country (reaching site when given), fastest first.</summary>
        public static List<ProxyEntry> FindBest(string country, int count, string site, Action<string> log)
        {
            string error;
            string text = Remote.Request("/catalog", null, out error);
            if (text == null) { log("no catalog: " + error); return new List<ProxyEntry>(); }
            List<string> urls = text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")).ToList();
            log(urls.Count + " candidates read from the catalog");
            if (urls.Count == 0) return new List<ProxyEntry>();
            List<ProxyEntry> answered = ProxyTester.TestMany(urls, 10, 16).Where(e => e.Status == "ok").ToList();
            log(answered.Count + " answered");
            List<ProxyEntry> kept = answered.Where(e => string.Equals(e.Country, country, StringComparison.OrdinalIgnoreCase))
                .Where(e => ProxyTester.SiteReachable(e.Url, site)).OrderBy(e => e.Ms).Take(count).ToList();
            log(kept.Count + " kept (country " + country + (string.IsNullOrEmpty(site) ? "" : ", reaching " + site) + ")");
            return kept;
        }
    }

    /// <summary>Throwaway browser windows whose profile folder is erased when they end.</summary>
    public static class MKBrowser
    {
        public static string LastDir;

        /// <summary>Starts this exe with --watch, which erases dir once process pid has ended.</summary>
        public static void Watch(int pid, string dir)
        {
            // Mono too runs a managed .exe handed to Process.Start.
            Process.Start(new ProcessStartInfo(typeof(Program).Assembly.Location, "--watch " + pid + " \"" + dir + "\"") { UseShellExecute = false, CreateNoWindow = true });
        }

        /// <summary>Pid of a new browser through the active exit, or -1 when no Chrome or Edge is found.</summary>
        public static int Launch(AppState st, out string cdp)
        {
            ProfileEntry p = new ProfileEntry { Name = "Browser", ProxyUrl = st.Enabled ? st.ActiveUrl : "", Country = st.Country };
            int pid = Browsers.Launch(p, Util.LangFor(st.Country));
            if (pid <= 0) { cdp = "no Chrome or Edge found"; return -1; }
            LastDir = Browsers.ProfileDir(p);
            Watch(pid, LastDir);
            cdp = "cdp=http://127.0.0.1:" + p.Port;
            return pid;
        }

        /// <summary>
        /// Returns once process pid has ended; throws when there is no such process. Polled: under
        /// Mono WaitForExit returns at once for a process that is not our child.
        /// </summary>
        public static void WaitForExit(int pid)
        {
            Process watched = Process.GetProcessById(pid);
            while (!watched.HasExited) Thread.Sleep(500);
        }

        /// <summary>Deletes dir and all in it, retrying while files are still held; a missing folder is no error.</summary>
        public static void CleanupDirectory(string dir)
        {
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    if (Directory.Exists(dir)) Directory.Delete(dir, true);
                    return;
                }
                catch (Exception ex)
                {
                    if (i == 9) Paths.Log("cleanup " + dir + ": " + ex.Message);
                    else Thread.Sleep(500);
                }
            }
        }

        /// <summary>True when Google answers a search through this exit with 429 or its "/sorry/" page.</summary>
        public static bool GoogleBlocked(string url)
        {
            if (string.IsNullOrEmpty(url)) return false;
            string[] r = (Util.RunCurl("-s -o NUL -w \"%{http_code} %{redirect_url}\" --max-time 12 --proxy \"" + Util.NormalizeForCurl(url)
                + "\" \"https://www.google.com/search?q=test\"") ?? "").Trim().Split(' ');
            return r[0] == "429" || (r.Length > 1 && r[1].Contains("/sorry/"));
        }

        /// <summary>The fastest working exit that Google does not block, or null.</summary>
        public static ProxyEntry FindCleanExit(AppState st)
        {
            return st.Proxies.Where(e => e.Status == "ok").OrderBy(e => e.Ms).FirstOrDefault(e => !GoogleBlocked(e.Url));
        }
    }
}
