/*
 * Reads and changes Windows service configuration. A service counts as present only when its
 * registry key under Services has a Start value. The start type is changed through sc.exe config,
 * while start and restart go through ServiceController, with sc.exe start as a fallback for
 * starting. Outcomes are written to a LogSink, and some failures, such as a missing service or
 * access denied, are logged as information while still returning true.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;

namespace ShareFix.Core
{
    /// <summary>
    /// Snapshot of one service: StartMode is the raw registry Start value, and Running comes from
    /// ServiceController.
    /// </summary>
    internal sealed class ServiceInfo
    {
        public string Name { get; set; } = string.Empty;
        public int? StartMode { get; set; }
        public bool Running { get; set; }
        public bool Exists { get; set; }

        /// <summary>
        /// Maps Start values 0 to 4 to labels; a missing value or any other number gives "不存在".
        /// </summary>
        public string StartModeText
        {
            get
            {
                if (StartMode.HasValue)
                {
                    switch (StartMode.Value)
                    {
                        case 0: return "引导启动";
                        case 1: return "系统启动";
                        case 2: return "自动";
                        case 3: return "手动";
                        case 4: return "已禁用";
                    }
                }
                return "不存在";
            }
        }

        public string StatusText
        {
            get
            {
                // Checked first, so a missing service reads "未安装" whatever Running holds.
                if (!Exists)
                {
                    return "未安装";
                }
                if (!Running)
                {
                    return "已停止";
                }
                return "运行中";
            }
        }
    }

    internal static class Services
    {
        private const string ServicesRoot = @"HKLM\SYSTEM\CurrentControlSet\Services";

        /// <summary>
        /// Reads the Start value under Services\&lt;name&gt;; null when the key or value is absent.
        /// </summary>
        public static int? GetStartMode(string name)
        {
            return Reg.ReadInt(ServicesRoot + @"\" + name, "Start");
        }

        /// <summary>
        /// Presence is judged from the registry alone, without asking the service control manager.
        /// </summary>
        public static bool Exists(string name)
        {
            return GetStartMode(name).HasValue;
        }

        public static ServiceInfo Get(string name)
        {
            var info = new ServiceInfo { Name = name };
            info.StartMode = GetStartMode(name);
            info.Exists = info.StartMode.HasValue;
            if (!info.Exists)
            {
                return info;
            }
            try
            {
                using (var sc = new ServiceController(name))
                {
                    // StartPending counts as running, so StartService won't start a service that
                    // is already coming up.
                    info.Running = sc.Status == ServiceControllerStatus.Running
                        || sc.Status == ServiceControllerStatus.StartPending;
                }
            }
            catch
            {
                // Any error from querying the controller is treated as not running.
                info.Running = false;
            }
            return info;
        }

        // sc.exe 的写法："system" / "auto" / "delayed-auto" / "demand" / "disabled"。
        // "manual" 映射为 sc 认可的 "demand"。
        public static string ToScStart(string mode)
        {
            if (string.Equals(mode, "system", StringComparison.OrdinalIgnoreCase))
            {
                return "system";
            }
            if (string.Equals(mode, "auto", StringComparison.OrdinalIgnoreCase))
            {
                return "auto";
            }
            if (string.Equals(mode, "delayed-auto", StringComparison.OrdinalIgnoreCase))
            {
                return "delayed-auto";
            }
            if (string.Equals(mode, "manual", StringComparison.OrdinalIgnoreCase)
                || string.Equals(mode, "demand", StringComparison.OrdinalIgnoreCase))
            {
                return "demand";
            }
            // Any unrecognized mode, including null, falls through to "disabled".
            return "disabled";
        }

        public static bool SetStartMode(string name, string mode, LogSink log)
        {
            if (!Exists(name))
            {
                // 旧系统可能没有这个服务，不算失败
                log.Info("服务 " + name + " 不存在，跳过（旧系统可能没有该服务）");
                return true;
            }
            string sc = ToScStart(mode);
            // sc needs the space after "start=", and the call has a 15-second timeout. Example:
            // name "X" with mode "manual" runs "config X start= demand".
            ProcessOutput r = ProcessRunner.Sc("config " + name + " start= " + sc, 15000);
            if (!r.Success)
            {
                // 拒绝访问时视为受系统保护的服务，降为提示而不是失败。
                if (IsAccessDenied(r.Combined))
                {
                    log.Info("服务 " + name + " 受系统保护，无法修改启动类型，跳过（不影响共享）");
                    return true;
                }
                // Failures other than access denied return false and log sc's first output line.
                log.Error("设置服务 " + name + " 启动类型失败（" + sc + "）：" + FirstLine(r.Combined));
                return false;
            }
            log.Change("服务 " + name + " 启动类型设为 " + sc);
            return true;
        }

        /// <summary>
        /// Matches access-denied wording in Chinese or English sc output; the Chinese phrases are
        /// compared exactly and the English one ignoring case.
        /// </summary>
        private static bool IsAccessDenied(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            return text.IndexOf("失败 5", StringComparison.Ordinal) >= 0
                || text.IndexOf("拒绝访问", StringComparison.Ordinal) >= 0
                || text.IndexOf("Access is denied", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool StartService(string name, LogSink log)
        {
            if (!Exists(name))
            {
                // Like SetStartMode, a missing service counts as success.
                return true;
            }
            if (Get(name).Running)
            {
                return true;
            }
            try
            {
                using (var sc = new ServiceController(name))
                {
                    sc.Start();
                    // WaitForStatus throws if the service isn't running after 8 seconds, and that
                    // timeout, like a failed Start, drops into the sc fallback.
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(8));
                }
                log.Change("启动服务 " + name);
                return true;
            }
            catch (Exception e)
            {
                // Fallback with a 20-second timeout. If it fails, the warning reports the
                // ServiceController exception, not sc's output.
                ProcessOutput r = ProcessRunner.Sc("start " + name, 20000);
                if (r.Success)
                {
                    log.Change("启动服务 " + name + "（sc 方式）");
                    return true;
                }
                log.Warn("启动服务 " + name + " 未成功：" + e.Message);
                return false;
            }
        }

        public static bool RestartService(string name, LogSink log)
        {
            if (!Exists(name))
            {
                return true;
            }
            try
            {
                using (var sc = new ServiceController(name))
                {
                    // Stop is skipped for a stopped service, so a restart also starts one that was
                    // down; each wait allows 10 seconds.
                    if (sc.Status != ServiceControllerStatus.Stopped)
                    {
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                    }
                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                }
                log.Change("重启服务 " + name);
                return true;
            }
            catch (Exception e)
            {
                // 重启失败不算致命：配置已写入，重启电脑后生效。
                log.Warn("重启服务 " + name + " 未成功：" + e.Message + "（配置已写入，重启电脑后生效）");
                return false;
            }
        }

        /// <summary>
        /// Only services with a Start value are included, keys ignore case, and a duplicate name
        /// keeps its last reading.
        /// </summary>
        public static Dictionary<string, int> CaptureStartModes(IEnumerable<string> names)
        {
            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in names)
            {
                int? mode = GetStartMode(name);
                if (mode.HasValue)
                {
                    map[name] = mode.Value;
                }
            }
            return map;
        }

        /// <summary>
        /// Trims the text, then cuts it at the first CR or LF. Example: "  [SC] failed\r\ndetail"
        /// gives "[SC] failed", and null or empty input gives "".
        /// </summary>
        public static string FirstLine(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            string t = text.Trim();
            int nl = t.IndexOfAny(new[] { '\r', '\n' });
            if (nl >= 0)
            {
                return t.Substring(0, nl);
            }
            return t;
        }
    }
}
