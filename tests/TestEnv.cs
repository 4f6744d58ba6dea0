using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace USExitSwitch.Tests
{
    /// <summary>A fresh data folder for one test: Mono reads XDG_CONFIG_HOME on each call.</summary>
    public sealed class TestEnv : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "usx-test-" + Guid.NewGuid().ToString("N"));
        readonly string _old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public TestEnv()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
        }

        /// <summary>Runs the command line as the exe does and returns what it printed.</summary>
        public static string Cli(params string[] args)
        {
            TextWriter old = Console.Out;
            StringWriter sw = new StringWriter();
            Console.SetOut(sw);
            try { USExitSwitch.Cli.Run(args); }
            finally { Console.SetOut(old); }
            return sw.ToString();
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _old);
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
