using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanmeLio.NoBattery.Tests
{
    public class SelfTestJobTest
    {
        /// <summary>
        /// Runs the program as a user does, NoBattery.exe --selftest FILE. Every group before Live
        /// passes; Live, the last group, reads this PC through Windows APIs, so without Windows it
        /// must be the one and only failure.
        /// </summary>
        [Fact]
        public void Selftest_passes_every_group_and_only_Live_fails_without_Windows()
        {
            string file = Path.Combine(Path.GetTempPath(), "nobattery-selftest-" + Guid.NewGuid().ToString("N") + ".txt");
            var psi = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NoBattery.exe"),
                "--selftest \"" + file + "\"") { UseShellExecute = false };
            int exit;
            using (Process p = Process.Start(psi))
            {
                Assert.True(p.WaitForExit(120000), "the self test did not finish in two minutes");
                exit = p.ExitCode;
            }
            string[] lines = File.ReadAllLines(file).Where(l => l.Length > 0).ToArray();
            File.Delete(file);
            bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            // The exception that ends Live is a failure but not a check.
            int passed = lines.Count(l => l.StartsWith("PASS "));

            Assert.Equal(windows ? "ALL PASSED: " + passed + " checks" : "FAILED: 1 of " + passed + " checks", lines.Last());
            Assert.Equal(windows ? 0 : 1, exit);
            string[] fails = lines.Where(l => l.StartsWith("FAIL ")).ToArray();
            if (!windows)
            {
                // The one failure comes after every check: Live stopped on a missing Windows API.
                Assert.Single(fails);
                Assert.True(Array.IndexOf(lines, fails[0]) > Array.FindLastIndex(lines, l => l.StartsWith("PASS ")));
                Assert.Matches("^FAIL unexpected exception: System\\.(EntryPointNotFound|DllNotFound|TypeLoad|NotImplemented)Exception", fails[0]);
            }
            Assert.Contains(lines, l => l.StartsWith("PASS demo '"));
        }
    }
}
