using System;
using System.IO;
using Xunit;

namespace USExitSwitch.Tests
{
    public class CliTests
    {
        [Fact]
        public void StatusPrintsItsThreeLines()
        {
            using (new TestEnv())
            {
                string[] lines = TestEnv.Cli("--status").Trim().Split('\n');
                Assert.Equal(3, lines.Length);
                Assert.Equal("browser_exit_enabled=0", lines[0].Trim());
                Assert.StartsWith("system_proxy_enable=0", lines[2]);
            }
        }

        [Fact]
        public void CountryAndSearchAreKeptAcrossRuns()
        {
            using (new TestEnv())
            {
                Assert.Equal("country=gb", TestEnv.Cli("--country", "GB").Trim());
                Assert.Equal("browser search=bing", TestEnv.Cli("--search", "bing").Trim());
                AppState st = Store.Load();
                Assert.Equal("gb", st.Country);
                Assert.Equal("bing", st.BrowserSearch);
            }
        }

        [Fact]
        public void OffClearsEnabled()
        {
            using (new TestEnv())
            {
                AppState st = new AppState { Enabled = true, ActiveUrl = "socks5://127.0.0.1:1" };
                Store.Save(st);
                Assert.Equal("browser exit disabled", TestEnv.Cli("--off").Trim());
                Assert.False(Store.Load().Enabled);
                Assert.Contains("browser_exit=socks5://127.0.0.1:1", TestEnv.Cli("--status"));
            }
        }

        [Fact]
        public void LicensedCommandsRefuseWithoutAValidKey()
        {
            using (new TestEnv())
            {
                Assert.StartsWith("invalid: ", TestEnv.Cli("--license", "ABCD-EFGH-JKMN-PQRS-TVWX-YZ01-2345"));
                Assert.Equal("not licensed", TestEnv.Cli("--license-status").Trim());
                Assert.StartsWith("not licensed - run:", TestEnv.Cli("--on", "socks5://127.0.0.1:1"));
                Assert.StartsWith("not licensed - run:", TestEnv.Cli("--route", "only", "example.com"));
                Assert.Equal("", Store.Load().ActiveUrl);
            }
        }

        [Fact]
        public void TestOfADeadExitSaysDead()
        {
            using (new TestEnv())
                Assert.Contains("socks5://127.0.0.1:1 status=dead", TestEnv.Cli("--test", " \"socks5://127.0.0.1:1\"\r\n"));
        }

        [Fact]
        public void UninstallAndUnknownFlags()
        {
            using (new TestEnv())
            {
                Assert.StartsWith("Shortcuts removed, proxy disabled.", TestEnv.Cli("--uninstall"));
                Assert.StartsWith("commands: --status", TestEnv.Cli("--nonsense"));
            }
        }
    }
}
