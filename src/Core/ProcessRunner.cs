/*
 * Runs external console programs without a window, captures stdout and stderr decoded with the
 * current culture's OEM code page, and returns the outcome as a ProcessOutput. Run does the work.
 * RunSystem prefers the copy in the Windows system directory, and the Netsh, Sc, Net and Reg
 * helpers only fix the executable name and default timeout. PrinterSupport, for example, checks
 * Success and logs the first line of Combined.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace ShareFix.Core
{
    /// <summary>
    /// Holds one run's outcome. ExitCode is -1 both when the process could not start and when it
    /// timed out, so Result, not ExitCode, tells those cases apart.
    /// </summary>
    internal sealed class ProcessOutput
    {
        public RunResult Result { get; set; }
        public int ExitCode { get; set; }
        public string StdOut { get; set; } = string.Empty;
        public string StdErr { get; set; } = string.Empty;

        public string Combined
        {
            // Joins stdout then stderr with a newline and trims the result, so output where only
            // one stream has text carries no stray blank line.
            get { return (StdOut + Environment.NewLine + StdErr).Trim(); }
        }

        /// <summary>
        /// Only RunResult.Ok counts as success; Failed, Timeout and NotFound are all false.
        /// </summary>
        public bool Success { get { return Result == RunResult.Ok; } }

        public override string ToString()
        {
            return "exit=" + ExitCode + " result=" + Result + " out=" + Combined;
        }
    }

    internal static class ProcessRunner
    {
        /// <summary>
        /// Filled on the first read of ConsoleEncoding and never reset afterwards.
        /// </summary>
        private static Encoding _consoleEncoding;

        public static Encoding ConsoleEncoding
        {
            get
            {
                if (_consoleEncoding != null) return _consoleEncoding;
                try
                {
                    // Output is decoded with the OEM code page of the current culture. If that
                    // code page cannot be loaded, Encoding.Default is cached instead.
                    int cp = CultureInfo.CurrentCulture.TextInfo.OEMCodePage;
                    _consoleEncoding = Encoding.GetEncoding(cp);
                }
                catch
                {
                    _consoleEncoding = Encoding.Default;
                }
                return _consoleEncoding;
            }
        }

        public static ProcessOutput Run(string fileName, string arguments, int timeoutMs = 20000)
        {
            var result = new ProcessOutput();
            // Shell execution is turned off because stream redirection needs it. The working
            // directory is the temp folder, and a null argument string becomes empty.
            var psi = new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments ?? string.Empty,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = ConsoleEncoding,
                StandardErrorEncoding = ConsoleEncoding,
                WorkingDirectory = Path.GetTempPath()
            };

            Process proc;
            try
            {
                // Any start failure, such as a missing file or denied access, becomes NotFound
                // with the exception text in StdErr rather than an exception for the caller.
                proc = Process.Start(psi);
            }
            catch (Exception ex)
            {
                result.Result = RunResult.NotFound;
                result.ExitCode = -1;
                result.StdErr = ex.Message;
                return result;
            }

            if (proc == null)
            {
                result.Result = RunResult.NotFound;
                result.ExitCode = -1;
                return result;
            }

            using (proc)
            {
                var stdout = new StringBuilder();
                var stderr = new StringBuilder();
                // Output is read through events so that a full stdout or stderr pipe cannot stall
                // the child while WaitForExit waits. Each received line is appended with a line
                // break.
                proc.OutputDataReceived += delegate(object s, DataReceivedEventArgs e)
                {
                    if (e.Data != null) stdout.AppendLine(e.Data);
                };
                proc.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e)
                {
                    if (e.Data != null) stderr.AppendLine(e.Data);
                };
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();

                // The timeout is raised to at least 1000 ms, so 500 becomes 1000. On timeout the
                // process is killed, with errors ignored, and whatever output arrived so far is
                // returned.
                if (!proc.WaitForExit(Math.Max(1000, timeoutMs)))
                {
                    try { proc.Kill(); } catch { }
                    result.Result = RunResult.Timeout;
                    result.ExitCode = -1;
                    result.StdOut = stdout.ToString();
                    result.StdErr = stderr.ToString();
                    return result;
                }
                // A second, bounded wait before the buffers are read gives late output events a
                // chance to be appended. Exceptions from it are ignored.
                try { proc.WaitForExit(2000); } catch { }
                result.ExitCode = proc.ExitCode;
                result.StdOut = stdout.ToString();
                result.StdErr = stderr.ToString();
                // Exit code 0 gives Ok; any other code gives Failed.
                result.Result = result.ExitCode == 0 ? RunResult.Ok : RunResult.Failed;
                return result;
            }
        }

        public static ProcessOutput RunSystem(string fileName, string arguments, int timeoutMs = 20000)
        {
            string system = Environment.GetFolderPath(Environment.SpecialFolder.System);
            string candidate = Path.Combine(system, fileName);
            // Example: RunSystem("reg.exe", ...) runs reg.exe from the system directory when it
            // exists there. Otherwise the bare name is passed on for the normal search-path
            // lookup.
            return Run(File.Exists(candidate) ? candidate : fileName, arguments, timeoutMs);
        }

        /// <summary>
        /// Thin wrappers fixing the executable. Net defaults to 30 seconds; Netsh, Sc and Reg
        /// default to 20.
        /// </summary>
        public static ProcessOutput Netsh(string arguments, int timeoutMs = 20000)
        {
            return RunSystem("netsh.exe", arguments, timeoutMs);
        }

        public static ProcessOutput Sc(string arguments, int timeoutMs = 20000)
        {
            return RunSystem("sc.exe", arguments, timeoutMs);
        }

        public static ProcessOutput Net(string arguments, int timeoutMs = 30000)
        {
            return RunSystem("net.exe", arguments, timeoutMs);
        }

        public static ProcessOutput Reg(string arguments, int timeoutMs = 20000)
        {
            return RunSystem("reg.exe", arguments, timeoutMs);
        }
    }
}
