using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ShareFix.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShareFix.Tests
{
    /// <summary>
    /// Each test starts on a newly seeded stand-in machine (stubs/WinHost), as the program does
    /// under stubs/winhost: that folder is the working directory.
    /// </summary>
    public abstract class OnFreshMachine
    {
        protected OnFreshMachine()
        {
            WinHost.Machine.Seed();
            // The tests open files such as "running.txt" by relative name, so this folder must be
            // the working directory before any test body runs.
            Directory.SetCurrentDirectory(WinHost.Machine.Dir);
        }

        internal static CheckItem Check(CheckReport report, string name)
        {
            // Single throws when no item, or more than one, has the name, so a renamed or
            // duplicated check fails the test.
            return report.Items.Single(item => item.Name == name);
        }

        internal static string[] Row(string file, string first)
        {
            // Matches the first column ignoring case; null when no row matches.
            return WinHost.Machine.Rows(file).FirstOrDefault(r => string.Equals(r[0], first, StringComparison.OrdinalIgnoreCase));
        }

        internal static bool Running(string service)
        {
            return WinHost.Machine.IsRunning(service);
        }

        internal static string NewFolder()
        {
            string folder = Path.Combine(WinHost.Machine.Dir, "folder-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Runs ShareFix.exe as a user would, under Mono.</summary>
        internal static int RunProgram(string arguments)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ShareFix.exe");
            using (Process process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false }))
            {
                // Two minutes at most, so a hung program fails the test instead of stalling the
                // run.
                Assert.True(process.WaitForExit(120000));
                return process.ExitCode;
            }
        }
    }
}
