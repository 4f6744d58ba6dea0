/*
 * Checks state persistence and licence handling. Store.Load falls back to the legacy JSON file
 * only while the state file is missing. License normalizes keys and rejects malformed or forged
 * ones, and ActivationForm stays open and shows the reason when a key fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace USExitSwitch.Tests
{
    public class StateTests
    {
        [Fact]
        public void LegacyJsonIsReadWhileStateDatIsMissing()
        {
            using (new TestEnv())
            {
                // The legacy file sets only some fields; the rest load with defaults, such as
                // empty Bookmarks and RouteMode "off".
                File.WriteAllText(Paths.LegacyState, "{\"ActiveUrl\":\"socks5://127.0.0.1:1080\",\"Enabled\":true,\"Proxies\":[{\"Url\":\"socks5://127.0.0.1:1080\",\"Status\":\"ok\"}]}");
                AppState st = Store.Load();
                Assert.Equal("socks5://127.0.0.1:1080", st.ActiveUrl);
                Assert.Single(st.Proxies);
                Assert.Empty(st.Bookmarks);
                Assert.Equal("off", st.RouteMode);

                st.Country = "de";
                Store.Save(st);
                // Saving writes Paths.StateFile, and the text of that file must not contain
                // "socks5".
                Assert.DoesNotContain("socks5", File.ReadAllText(Paths.StateFile));
                // Once the state file exists, the legacy file is ignored, so Country stays "de"
                // and not "fr".
                File.WriteAllText(Paths.LegacyState, "{\"Country\":\"fr\"}");
                Assert.Equal("de", Store.Load().Country);
            }
        }

        [Fact]
        public void LicenseRefusesBadShapesAndForgedKeys()
        {
            DateTime until; string why;
            // Normalize trims the key, upper-cases it, and turns spaces and underscores into
            // hyphens.
            Assert.Equal("ABCD-EFGH-1234-5", License.Normalize(" abcd efgh-1234_5 "));
            // A key with too few groups, and the seven-group key starting ILOU, both fail on shape
            // with a reason naming XXXX-XXXX; the lowercase zzzz key passes the shape check and
            // fails on the check value.
            Assert.False(License.TryValidate("ABCD-1234", out until, out why));
            Assert.Contains("XXXX-XXXX", why);
            Assert.False(License.TryValidate("ILOU-0000-0000-0000-0000-0000-0000", out until, out why));
            Assert.Contains("XXXX-XXXX", why);
            Assert.False(License.TryValidate("zzzz-0000-0000-0000-0000-0000-0000", out until, out why));
            Assert.Contains("check value", why);
            // IsActive is false for a key that fails validation, even when LicenseUntil lies far
            // in the future.
            Assert.False(License.IsActive(new AppState { LicenseKey = "ZZZZ-0000-0000-0000-0000-0000-0000", LicenseUntil = "2999-01-01" }));
        }

        [Fact]
        public void ActivationShowsWhyAndStaysOpenOnABadKey()
        {
            using (new TestEnv())
            using (ActivationForm f = new ActivationForm(new AppState()))
            {
                f.Show();
                TestEnv.All(f).OfType<TextBox>().Single().Text = "ABCD-EFGH-JKMN-PQRS-TVWX-YZ01-2345";
                TestEnv.All(f).OfType<Button>().Single(b => b.Text == "Activate").PerformClick();
                // On a rejected key the form shows the reason, stays visible and saves no key, so
                // Store.Load returns an empty LicenseKey.
                Assert.Contains(TestEnv.All(f).OfType<Label>(), l => l.Text.StartsWith("Invalid: the check value"));
                Assert.True(f.Visible);
                Assert.Equal("", Store.Load().LicenseKey);
            }
        }
    }
}
