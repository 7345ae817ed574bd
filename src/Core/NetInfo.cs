/*
 * Builds a MachineInfo snapshot of OS, identity, domain or workgroup, IPv4 addresses and network
 * category. It draws on Environment, WMI, NetworkInterface and a PowerShell query. The snapshot is
 * cached in a static field and reused until Get(true) is called; SetNetworkPrivate does that after
 * a successful change. Each source is wrapped so its failure leaves defaults rather than aborting.
 * The file also holds local TCP/UDP listener checks and a timed TCP connect probe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ShareFix.Core {
    internal sealed class MachineInfo {
        public string OsCaption { get; set; } = string.Empty;
        public string OsVersion { get; set; } = string.Empty;
        public string OsArchitecture { get; set; } = string.Empty;
        public string ComputerName { get; set; } = string.Empty;
        public bool PartOfDomain { get; set; }
        public string Workgroup { get; set; } = string.Empty;
        public string UserName { get; set; } = string.Empty;
        public bool IsAdministrator { get; set; }
        public List<string> IPv4Addresses { get; set; } = new List<string>();
        /// <summary>
        /// Stays "未知" until FillNetworkCategory replaces it with a translated label or a reason.
        /// </summary>
        public string NetworkCategory { get; set; } = "未知";
        /// <summary>
        /// Connection profile names, joined with "、" by FillNetworkCategory.
        /// </summary>
        public string NetworkNames { get; set; } = string.Empty;

        public string OsSummary {
            get { return OsCaption + "  " + OsVersion + "  " + OsArchitecture; }
        }

        public string IdentitySummary {
            get {
                // An empty workgroup is shown as "(未知)", giving text such as "PC1  ·  工作组 (未知)".
                string group = string.IsNullOrEmpty(Workgroup) ? "(未知)" : Workgroup;
                return ComputerName + "  ·  " + (PartOfDomain ? "域 " : "工作组 ") + group;
            }
        }
    }

    internal static class NetInfo {
        /// <summary>
        /// Shared process-wide with no lock. Concurrent calls to Get may both build a snapshot, and
        /// the last one assigned wins.
        /// </summary>
        private static MachineInfo _cached;

        public static MachineInfo Get(bool forceRefresh = false) {
            if (_cached != null && !forceRefresh) return _cached;

            var info = new MachineInfo();
            info.ComputerName = Environment.MachineName;
            info.UserName = Environment.UserName;
            info.IsAdministrator = Native.IsAdministrator;

            var version = Environment.OSVersion.Version;
            // For example, version 6.1.7601 gives "Build 7601  (6.1)".
            info.OsVersion = "Build " + version.Build + "  (" + version.Major + "." + version.Minor + ")";

            // 先按运行环境给出系统位数，WMI 能取到 OSArchitecture 时以它为准
            info.OsArchitecture = Native.Is64BitOperatingSystem ? "64 位" : "32 位";

            try {
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT Caption, Version, OSArchitecture, BuildNumber FROM Win32_OperatingSystem")) {
                    // Only the first returned object is read; break ends the loop after it.
                    foreach (ManagementObject obj in searcher.Get()) {
                        info.OsCaption = Convert.ToString(obj["Caption"]);
                        string arch = Convert.ToString(obj["OSArchitecture"]);
                        if (!string.IsNullOrEmpty(arch)) info.OsArchitecture = arch;
                        obj.Dispose();
                        break;
                    }
                }
            } catch {
                // On a WMI failure the caption becomes "Windows", and the architecture keeps the
                // Environment-based value set above.
                info.OsCaption = "Windows";
            }

            try {
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT Domain, PartOfDomain, Workgroup FROM Win32_ComputerSystem")) {
                    foreach (ManagementObject obj in searcher.Get()) {
                        info.PartOfDomain = Convert.ToBoolean(obj["PartOfDomain"]);
                        string domain = Convert.ToString(obj["Domain"]);
                        string wg = obj["Workgroup"] == null ? null : Convert.ToString(obj["Workgroup"]);
                        // The Workgroup property is preferred. When it is null or empty, the
                        // Domain property is used instead.
                        info.Workgroup = !string.IsNullOrEmpty(wg) ? wg : domain;
                        obj.Dispose();
                        break;
                    }
                }
            } catch { }

            info.IPv4Addresses = GetIPv4Addresses();
            FillNetworkCategory(info);

            _cached = info;
            return info;
        }

        /// <summary>
        /// Keeps only IPv4 addresses of interfaces that are up and not loopback. An exception
        /// midway returns whatever was collected so far, with duplicates removed.
        /// </summary>
        public static List<string> GetIPv4Addresses() {
            var result = new List<string>();
            try {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces()) {
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    var ipProps = nic.GetIPProperties();
                    foreach (var addr in ipProps.UnicastAddresses) {
                        if (addr.Address.AddressFamily == AddressFamily.InterNetwork)
                            result.Add(addr.Address.ToString());
                    }
                }
            } catch { }
            return result.Distinct().ToList();
        }

        /// <summary>NetworkCategory（域 / 专用 / 公用）只有 Win8 及以上才有，老系统上留空。</summary>
        private static void FillNetworkCategory(MachineInfo info) {
            if (!Native.IsWindows8OrNewer) {
                info.NetworkCategory = "不适用（Win7 及更早）";
                return;
            }
            // The script prints "name|category" pairs joined by ";". It contains no double quotes,
            // which PowerShellRunner requires.
            var output = PowerShellRunner.Run(
                "(Get-NetConnectionProfile -ErrorAction SilentlyContinue | ForEach-Object { $_.Name + '|' + $_.NetworkCategory }) -join ';'",
                15000);
            if (!output.Success || string.IsNullOrWhiteSpace(output.StdOut)) {
                info.NetworkCategory = "未知";
                return;
            }
            var names = new List<string>();
            var cats = new List<string>();
            // For example, "Home|Private;Guest|Public" yields names "Home、Guest" and categories
            // "专用（可共享）、公用（受限）". Pairs without a "|" are skipped.
            foreach (var line in output.StdOut.Trim().Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) {
                var parts = line.Split('|');
                if (parts.Length >= 2) {
                    names.Add(parts[0].Trim());
                    cats.Add(TranslateCategory(parts[1].Trim()));
                }
            }
            info.NetworkNames = string.Join("、", names);
            // Distinct collapses repeats, so two private networks show a single label.
            info.NetworkCategory = cats.Count == 0 ? "未知" : string.Join("、", cats.Distinct());
        }

        /// <summary>
        /// Matches by substring in the order Private, Public, Domain. An unrecognised value is
        /// returned unchanged.
        /// </summary>
        public static string TranslateCategory(string category) {
            if (string.IsNullOrEmpty(category)) return "未知";
            if (category.IndexOf("Private", StringComparison.OrdinalIgnoreCase) >= 0) return "专用（可共享）";
            if (category.IndexOf("Public", StringComparison.OrdinalIgnoreCase) >= 0) return "公用（受限）";
            if (category.IndexOf("Domain", StringComparison.OrdinalIgnoreCase) >= 0) return "域";
            return category;
        }

        /// <summary>
        /// Depends on the Chinese label produced by TranslateCategory; a mixed value such as
        /// "专用（可共享）、公用（受限）" also counts as public.
        /// </summary>
        public static bool IsPublicNetwork(MachineInfo info) {
            return info != null
                && !string.IsNullOrEmpty(info.NetworkCategory)
                && info.NetworkCategory.IndexOf("公用", StringComparison.Ordinal) >= 0;
        }

        public static bool SetNetworkPrivate(LogSink log) {
            if (!Native.IsWindows8OrNewer) {
                log.Info("Win7 及更早系统没有网络位置概念，跳过");
                return true;
            }
            var output = PowerShellRunner.Run(
                "Get-NetConnectionProfile | Set-NetConnectionProfile -NetworkCategory Private", 30000);
            if (!output.Success) {
                log.Warn("设置网络位置失败：" + Services.FirstLine(output.Combined));
                return false;
            }
            log.Change("网络位置已设为「专用」");
            // Refreshes the cached snapshot so that NetworkCategory reflects the change.
            Get(true);
            return true;
        }

        /// <summary>判断当前是否已有进程在监听指定 TCP 端口。</summary>
        public static bool IsTcpListening(int port) {
            try {
                foreach (var endpoint in IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners()) {
                    // Matches the port on any local address, so a listener bound to a single
                    // interface also counts.
                    if (endpoint.Port == port) return true;
                }
            } catch { }
            return false;
        }

        public static bool IsUdpBound(int port) {
            try {
                foreach (var endpoint in IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners()) {
                    if (endpoint.Port == port) return true;
                }
            } catch { }
            return false;
        }

        /// <summary>在超时内尝试建立 TCP 连接，判断目标端口是否可连。</summary>
        public static bool TestTcp(string host, int port, int timeoutMs) {
            try {
                using (var client = new TcpClient()) {
                    var task = client.BeginConnect(host, port, null, null);
                    // The wait is at least 200 ms; for example, timeoutMs 50 waits 200 ms.
                    bool completed = task.AsyncWaitHandle.WaitOne(Math.Max(200, timeoutMs));
                    bool ok = completed && client.Connected;
                    // EndConnect is called only after a successful connect. On a timeout the using
                    // block disposes the client without it.
                    if (ok) client.EndConnect(task);
                    return ok;
                }
            } catch {
                return false;
            }
        }
    }
}
