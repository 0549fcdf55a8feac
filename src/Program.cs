/*
 * Starts the app. With --selftest and an output path it runs the self-test and returns its exit
 * code; otherwise it opens MainWindow, passing on --demo and --scenario.
 */
using System;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.NoBattery {
    internal static class Program {
        [STAThread]
        private static int Main(string[] args) {
            AppInfo.Init("LanmeLio No Battery Detected Fixer", "nobattery", "1.0");
            string outPath = KitProgram.Option(args, "--selftest");
            if (outPath != null) return SelfTest.Run(outPath);
            return KitProgram.Run(args, delegate(string[] a) {
                return new MainWindow(KitProgram.HasFlag(a, "--demo"), KitProgram.Option(a, "--scenario"));
            });
        }
    }
}
