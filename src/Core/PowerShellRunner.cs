/*
 * Runs a single-line PowerShell script through powershell.exe and returns the ProcessOutput from
 * ProcessRunner.Run. Empty scripts and scripts containing double quotes are rejected with a failed
 * result before any process starts.
 */
using System;
using System.IO;

namespace ShareFix.Core {
    internal static class PowerShellRunner {
        public static ProcessOutput Run(string script, int timeoutMs) {
            if (string.IsNullOrEmpty(script)) return new ProcessOutput { Result = RunResult.Failed, ExitCode = -1, StdErr = "空脚本" };
            if (script.IndexOf('"') >= 0) {
                // 调用方保证不含（都是固定脚本）；显式拒绝，避免引号被剥掉后静默执行残缺命令
                return new ProcessOutput { Result = RunResult.Failed, ExitCode = -1, StdErr = "PowerShellRunner 不接受双引号脚本" };
            }
            string powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                @"WindowsPowerShell\v1.0\powershell.exe");
            // Falls back to a bare name, which is resolved through the search path, if the
            // system-folder copy is missing.
            if (!File.Exists(powershell)) powershell = "powershell.exe";
            // The whole script is passed as one double-quoted -Command argument. Line breaks
            // become spaces to keep it on one line; for example, "a\r\nb" becomes "a  b".
            string args = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" + script.Replace("\r", " ").Replace("\n", " ") + "\"";
            return ProcessRunner.Run(powershell, args, timeoutMs);
        }
    }
}
