/*
 * These tests run the built launcher as a child dotnet process, with a chosen directory placed
 * first on PATH so the programs found there are the ones launched. Each test either sets one
 * environment variable to make a program close, or leaves the link helper out, then checks that
 * everything ends within the time limit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

namespace zenbevio.Tests
{
    public class LauncherTests
    {
        /// <summary>
        /// Resolves four directories above the build output directory.
        /// </summary>
        static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));

        // Runs the built launcher as its users do; returns its output once it and both programs have ended.
        static string Launch(string pathDir, string closingVariable = null)
        {
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "zenbevio.dll")) { RedirectStandardOutput = true };
            // The colon separator assumes a Unix-style PATH.
            start.Environment["PATH"] = pathDir + ":" + Environment.GetEnvironmentVariable("PATH");
            if (closingVariable != null) start.Environment[closingVariable] = "1";
            using var launcher = Process.Start(start);
            var output = launcher.StandardOutput.ReadToEndAsync();
            // Reading to the end completes only after every process holding the output pipe has
            // closed it. If that takes more than 15 seconds, the whole process tree is killed and
            // the test fails.
            if (!output.Wait(TimeSpan.FromSeconds(15)))
            {
                launcher.Kill(true);
                Assert.Fail("a program was left running");
            }
            Assert.True(launcher.WaitForExit(5000));
            return output.Result;
        }

        [Fact]
        public void AppClosingEndsLinkHelperAndBothShareTheFirstFreePort()
        {
            // Keeping 59150 busy means a port above it must be chosen, for example 59151.
            var held = new TcpListener(IPAddress.Loopback, 59150);
            held.Start();
            try
            {
                string output = Launch(Stubs, "TORSAVO_SECONDS");
                // If no line matches, the group value is empty and int.Parse throws.
                string app = Regex.Match(output, @"^torsavo\.exe --link\.port=(\d+)$", RegexOptions.Multiline).Groups[1].Value;
                string link = Regex.Match(output, @"^torsavo-link\.exe --link\.port=(\d+)$", RegexOptions.Multiline).Groups[1].Value;
                Assert.Equal(app, link);
                Assert.True(int.Parse(app) > 59150, output);
            }
            finally
            {
                held.Stop();
            }
        }

        [Fact]
        public void LinkHelperClosingEndsApp()
        {
            string output = Launch(Stubs, "TORSAVO_LINK_SECONDS");
            Assert.Contains("torsavo.exe --link.port=", output);
        }

        [Fact]
        public void LinkHelperMissingKillsAppAndReturnsAtOnce()
        {
            // Only the app is linked here, so the test passes if Launch returns in time.
            string onlyApp = Directory.CreateTempSubdirectory().FullName;
            File.CreateSymbolicLink(Path.Combine(onlyApp, "torsavo.exe"), Path.Combine(Stubs, "torsavo.exe"));
            try
            {
                Launch(onlyApp);
            }
            finally
            {
                Directory.Delete(onlyApp, true);
            }
        }
    }
}
