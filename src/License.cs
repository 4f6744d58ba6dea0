/*
 * Checks licence keys offline, talks to the vendor server over JSON, and offers a dialog for
 * entering a key. TryValidate keeps only characters from a fixed alphabet, recomputes the
 * HMAC-SHA256 check characters over the first twelve with the built-in key bytes, and reads the
 * expiry from the first four. ActivationForm stores a valid key and its expiry date in AppState
 * and saves them, and IsActive later re-validates both. Remote makes single GET or POST calls and
 * turns every failure into a null result with a readable message.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace USExitSwitch
{
    /// <summary>
    /// A key is 28 characters of the alphabet below in seven groups of four: four give the expiry
    /// (days since 2020-01-01), eight a serial, and sixteen the vendor's check value over those twelve.
    /// </summary>
    public static class License
    {
        /// <summary>
        /// Thirty-two symbols, so each character carries five bits; the letters I, L, O and U are
        /// absent.
        /// </summary>
        const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        static readonly DateTime Epoch = new DateTime(2020, 1, 1);
        static readonly byte[] Vendor = { 0x6e, 0x70, 0xe0, 0xe3, 0xdd, 0x79, 0x3a, 0xa4, 0x42, 0x04, 0x8d, 0x05, 0x3d, 0xa2, 0x24, 0xfa,
            0x86, 0xac, 0xb5, 0xcf, 0x7b, 0x31, 0x0b, 0xcb, 0xfd, 0x6d, 0xd2, 0xe1, 0x2c, 0x18, 0x80, 0x53 };

        /// <summary>Upper case, letters and digits only, in groups of four joined by '-'.</summary>
        public static string Normalize(string key)
        {
            // Everything but letters and digits, dashes included, is dropped, so "abcd efgh"
            // becomes "ABCD-EFGH", and a six-character input ends in a short group, "ABCD-EF".
            string s = new string((key ?? "").ToUpperInvariant().Where(c => (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')).ToArray());
            List<string> groups = new List<string>();
            for (int i = 0; i < s.Length; i += 4) groups.Add(s.Substring(i, Math.Min(4, s.Length - i)));
            return string.Join("-", groups.ToArray());
        }

        public static bool TryValidate(string key, out DateTime until, out string why)
        {
            until = DateTime.MinValue;
            // Characters outside the alphabet, such as 'I' or 'O', fail the check below.
            string s = Normalize(key).Replace("-", "");
            if (s.Length != 28 || s.Any(c => Alphabet.IndexOf(c) < 0))
            {
                why = "the key must look like XXXX-XXXX-XXXX-XXXX-XXXX-XXXX-XXXX";
                return false;
            }
            // The sixteen characters after the first twelve must match the recomputed check
            // exactly.
            if (Check(s.Substring(0, 12)) != s.Substring(12))
            {
                why = "the check value does not match; check the key for typing errors";
                return false;
            }
            long days = 0;
            // The first four characters are read as a base-32 number, most significant first:
            // "0012" gives 1*32 + 2 = 34 days, which is 2020-02-04.
            for (int i = 0; i < 4; i++) days = days * 32 + Alphabet.IndexOf(s[i]);
            until = Epoch.AddDays(days);
            // The expiry day itself still passes, because Today is midnight and equal dates are
            // not rejected.
            if (until < DateTime.Today)
            {
                why = "expired on " + until.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                return false;
            }
            why = "";
            return true;
        }

        /// <summary>The stored key validates and its stored expiry has not passed.</summary>
        public static bool IsActive(AppState st)
        {
            DateTime until; string why;
            // Both the key's own expiry and the separately stored date must pass; a stored date
            // that does not parse as yyyy-MM-dd makes the licence inactive.
            if (st == null || !TryValidate(st.LicenseKey, out until, out why)) return false;
            DateTime stored;
            return DateTime.TryParseExact(st.LicenseUntil, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out stored)
                && stored >= DateTime.Today;
        }

        static string Check(string body)
        {
            byte[] mac;
            using (HMACSHA256 h = new HMACSHA256(Vendor)) mac = h.ComputeHash(Encoding.ASCII.GetBytes(body));
            StringBuilder sb = new StringBuilder();
            // Each of the first sixteen MAC bytes keeps its low five bits to pick a character;
            // byte 0x47 gives 7, which is '7'.
            for (int i = 0; i < 16; i++) sb.Append(Alphabet[mac[i] & 31]);
            return sb.ToString();
        }
    }

    /// <summary>The vendor's server: shop, licence check and exit catalog. Its base address is the VendorServer setting.</summary>
    public static class Remote
    {
        public static string BaseUrl
        {
            // A missing setting gives an empty string, and the trailing slash is trimmed so that
            // paths starting with '/' join without a double slash.
            get { return (ConfigurationManager.AppSettings["VendorServer"] ?? "").Trim().TrimEnd('/'); }
        }

        /// <summary>GET when body is null, else a POST of body as JSON. The reply text, or null with the reason in error.</summary>
        public static string Request(string path, object body, out string error)
        {
            error = "";
            if (BaseUrl.Length == 0) { error = "No vendor server address is set (VendorServer in USExitSwitch.exe.config)."; return null; }
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(BaseUrl + path);
                req.Method = body == null ? "GET" : "POST";
                req.UserAgent = "MellaVel/1.1.0";
                // Fifteen seconds for the response, and the same for each stream read.
                req.Timeout = 15000;
                req.ReadWriteTimeout = 15000;
                req.Accept = "application/json";
                if (body != null)
                {
                    byte[] data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
                    req.ContentType = "application/json";
                    using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                }
                using (WebResponse resp = req.GetResponse())
                using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return r.ReadToEnd();
            }
            catch (WebException wex)
            {
                // A WebException that carries a response is an HTTP error status, and the body may
                // explain it; without a response the server was not reached at all.
                HttpWebResponse hr = wex.Response as HttpWebResponse;
                if (hr != null)
                {
                    string text;
                    using (StreamReader r = new StreamReader(hr.GetResponseStream(), Encoding.UTF8)) text = r.ReadToEnd();
                    Dictionary<string, object> d = Json(text);
                    // Example: a 500 reply whose body is not JSON gives "Server error 500.".
                    error = d != null && d.ContainsKey("error") ? Convert.ToString(d["error"]) : "Server error " + (int)hr.StatusCode + ".";
                }
                else error = "Could not reach the server: " + wex.Message;
                Paths.Log("vendor " + path + ": " + error);
                return null;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                Paths.Log("vendor " + path + ": " + error);
                return null;
            }
        }

        /// <summary>Request with the reply read as a JSON object; null with the reason in error.</summary>
        public static Dictionary<string, object> Call(string path, object body, out string error)
        {
            string text = Request(path, body, out error);
            // Request has already filled in error.
            if (text == null) return null;
            Dictionary<string, object> d = Json(text);
            // Covers a reply that Json cannot read as an object.
            if (d == null) error = "The server sent a reply that could not be read.";
            return d;
        }

        public static Dictionary<string, object> Json(string text)
        {
            // Null text is parsed as empty, and any parse failure gives null.
            try { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text ?? ""); }
            catch { return null; }
        }

        /// <summary>True only when the server answers that the stored licence is deactivated; the reason is in why.</summary>
        public static bool Check(out string why)
        {
            why = "";
            string error;
            // The key is read afresh from disk, not from an AppState in memory.
            Dictionary<string, object> d = Call("/license/check?key=" + Uri.EscapeDataString(Store.Load().LicenseKey), null, out error);
            object blocked;
            // A network failure, a missing field or false all return false, so an unreachable
            // server never deactivates a licence.
            if (d == null || !d.TryGetValue("blocked", out blocked) || !Convert.ToBoolean(blocked)) return false;
            why = d.ContainsKey("reason") ? Convert.ToString(d["reason"]) : "This license was deactivated.";
            return true;
        }
    }

    /// <summary>Asks for a licence key; stores and saves a valid one and closes with OK.</summary>
    public class ActivationForm : Form
    {
        private readonly AppState _state;
        private readonly TextBox _key;
        private readonly Label _why;

        public ActivationForm(AppState st)
        {
            _state = st;
            Text = "Activate MellaVel";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false; MaximizeBox = false;
            ClientSize = new Size(520, 180);
            BackColor = Color.FromArgb(16, 18, 23);
            ForeColor = Color.FromArgb(232, 236, 244);
            Font = new Font("Segoe UI", 9.5f);

            Label lb = new Label();
            lb.Text = "Enter your license key (XXXX-XXXX-XXXX-XXXX-XXXX-XXXX-XXXX).";
            lb.SetBounds(16, 16, 488, 40);
            lb.ForeColor = Color.FromArgb(180, 190, 205);
            Controls.Add(lb);

            _key = new TextBox();
            _key.SetBounds(16, 60, 488, 26);
            _key.BackColor = Color.FromArgb(26, 30, 38);
            _key.ForeColor = Color.FromArgb(232, 236, 244);
            _key.BorderStyle = BorderStyle.FixedSingle;
            Controls.Add(_key);

            _why = new Label();
            _why.SetBounds(16, 94, 488, 40);
            _why.ForeColor = Color.FromArgb(224, 122, 95);
            Controls.Add(_why);

            Button ok = new Button();
            ok.Text = "Activate";
            ok.SetBounds(328, 138, 84, 30);
            ok.FlatStyle = FlatStyle.Flat;
            ok.BackColor = Color.FromArgb(46, 204, 113);
            ok.ForeColor = Color.FromArgb(12, 32, 20);
            ok.FlatAppearance.BorderSize = 0;
            ok.Click += delegate { Activate(); };
            Controls.Add(ok);

            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.SetBounds(420, 138, 84, 30);
            // Cancel closes the dialog with no change to the state.
            cancel.DialogResult = DialogResult.Cancel;
            cancel.FlatStyle = FlatStyle.Flat;
            cancel.BackColor = Color.FromArgb(30, 35, 45);
            cancel.ForeColor = Color.FromArgb(232, 236, 244);
            cancel.FlatAppearance.BorderColor = Color.FromArgb(48, 56, 70);
            Controls.Add(cancel);

            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// new hides Form.Activate inside this class, so the button's handler calls this method.
        /// </summary>
        private new void Activate()
        {
            DateTime until; string why;
            // An invalid key keeps the dialog open with the reason shown.
            if (!License.TryValidate(_key.Text, out until, out why)) { _why.Text = "Invalid: " + why; return; }
            // The normalized form is stored: upper case, in dash-joined groups.
            _state.LicenseKey = License.Normalize(_key.Text);
            // The invariant yyyy-MM-dd format is the one IsActive's TryParseExact expects.
            _state.LicenseUntil = until.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            Store.Save(_state);
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
