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
    }
}
