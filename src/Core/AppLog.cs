/*
 * Provides file logging and the location of the application's data folder. DataDirectory picks the
 * first writable folder from a fixed candidate list and caches it, and the backup, log and daily
 * log-file paths are all built from it. Write and WriteCrash append timestamped text, serialize
 * their log-folder appends with one lock, and swallow every exception so that logging never throws
 * into callers. Diagnostic and WriteCrash also write straight to the temp folder.
 */
using System;
using System.IO;
using System.Text;

namespace ShareFix.Core
{
    internal static class AppLog
    {
        /// <summary>
        /// Serializes appends from different threads in this process; shared by Write and the first
        /// WriteCrash target.
        /// </summary>
        private static readonly object Sync = new object();
        private static string _dataDirectory;

        public static string DataDirectory
        {
            get
            {
                // The chosen folder is resolved once and reused for the rest of the process.
                if (_dataDirectory != null) return _dataDirectory;
                string[] candidates =
                {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LanShareFix"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanShareFix"),
                    Path.Combine(Path.GetTempPath(), "LanShareFix"),
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LanShareFix")
                };
                foreach (string candidate in candidates)
                {
                    try
                    {
                        // A candidate is accepted only after a probe file can be created and
                        // deleted, so a folder that exists but is read-only is skipped and the
                        // next candidate is tried.
                        Directory.CreateDirectory(candidate);
                        string probe = Path.Combine(candidate, ".write-test");
                        File.WriteAllText(probe, "1");
                        File.Delete(probe);
                        _dataDirectory = candidate;
                        return _dataDirectory;
                    }
                    catch
                    {
                    }
                }
                // If no candidate is writable, the bare temp path is cached, so the logs and
                // backups folders end up directly under it.
                _dataDirectory = Path.GetTempPath();
                return _dataDirectory;
            }
        }

        public static string BackupDirectory
        {
            get { return Path.Combine(DataDirectory, "backups"); }
        }

        public static string LogDirectory
        {
            get { return Path.Combine(DataDirectory, "logs"); }
        }

        public static string CurrentLogFile
        {
            // The date is evaluated on every call, so writes after midnight go to a new file named
            // for that day.
            get { return Path.Combine(LogDirectory, "sharefix-" + DateTime.Now.ToString("yyyyMMdd") + ".log"); }
        }

        public static void Write(string message)
        {
            try
            {
                // The log folder is recreated on each write, which covers a folder deleted while
                // the program runs.
                Directory.CreateDirectory(LogDirectory);
                string line = "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + message + Environment.NewLine;
                lock (Sync)
                {
                    File.AppendAllText(CurrentLogFile, line, Encoding.UTF8);
                }
            }
            catch
            {
            }
        }

        public static void WriteCrash(Exception exception)
        {
            if (exception == null) return;
            string line = "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] 局域网共享修复工具Ver 1.0 - By：示例软件工作室" + Environment.NewLine + exception.ToString() + Environment.NewLine + Environment.NewLine;
            try
            {
                Directory.CreateDirectory(LogDirectory);
                lock (Sync)
                {
                    File.AppendAllText(Path.Combine(LogDirectory, "error.log"), line, Encoding.UTF8);
                }
            }
            catch
            {
            }
            // The temp copy sits in its own try, so it is still attempted when the data-folder
            // write fails.
            try
            {
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "LanShareFix-error.log"), line, Encoding.UTF8);
            }
            catch
            {
            }
        }

        /// <summary>
        /// 诊断开关：环境变量 LANSHAREFIX_DIAG=1 时，在临时目录写一份诊断日志。
        /// </summary>
        public static void Diagnostic(string message)
        {
            // This method never touches DataDirectory, so diagnostics still work before or without
            // a writable data folder.
            if (!string.Equals(Environment.GetEnvironmentVariable("LANSHAREFIX_DIAG"), "1", StringComparison.Ordinal)) return;
            try
            {
                File.AppendAllText(
                    Path.Combine(Path.GetTempPath(), "LanShareFix-diag.log"),
                    DateTime.Now.ToString("HH:mm:ss.fff") + " " + message + Environment.NewLine,
                    Encoding.UTF8);
            }
            catch
            {
            }
        }

        public static void OpenFolder(string path)
        {
            try
            {
                // A nonexistent folder is ignored without a message; the path is quoted so
                // Explorer receives a folder with spaces as one argument.
                if (Directory.Exists(path)) System.Diagnostics.Process.Start("explorer.exe", "\"" + path + "\"");
            }
            catch (Exception ex)
            {
                Write("打开目录失败: " + path + " / " + ex.Message);
            }
        }
    }
}
