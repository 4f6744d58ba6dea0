using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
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

        /// <summary>Pumps the UI until done holds; fails after 15 s.</summary>
        public static void Until(Func<bool> done)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!done() && sw.ElapsedMilliseconds < 15000) { Application.DoEvents(); Thread.Sleep(10); }
            Assert.True(done(), "timed out");
        }

        /// <summary>Every control below c.</summary>
        public static IEnumerable<Control> All(Control c)
        {
            foreach (Control k in c.Controls) { yield return k; foreach (Control d in All(k)) yield return d; }
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _old);
            try { Directory.Delete(Root, true); } catch { }
        }
    }

    /// <summary>The vendor stand-in, in-process at the tests' VendorServer address (App.config).</summary>
    public sealed class VendorFixture : IDisposable
    {
        public readonly VendorServer.Server Server = new VendorServer.Server(AppDomain.CurrentDomain.BaseDirectory).Start(18790);
        public void Dispose() { Server.Stop(); }
    }
}
