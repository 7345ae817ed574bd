/*
 * Manages the Windows Firewall for LAN file sharing. It reads each profile's on/off flag from the
 * policy registry keys and switches all profiles through netsh. It also adds and removes a fixed
 * set of "LSF-" inbound allow rules limited to the local subnet, and toggles the built-in sharing
 * rule groups. Every rule operation starts a separate netsh process with its own timeout. AddRule
 * and DeleteRule call RuleExists first, so repeating them on a rule that is already present or
 * already gone does nothing and reports success.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ShareFix.Core {
    /// <summary>一条入站端口放行规则的描述。</summary>
    internal sealed class FirewallRuleSpec {
        public bool ForPrinter { get; set; }
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Appended verbatim after "protocol=" in the netsh command, so it must be a value netsh
        /// accepts; the shipped rules use only TCP and UDP.
        /// </summary>
        public string Protocol { get; set; } = "TCP";
        /// <summary>
        /// Appended verbatim after "localport=", unquoted, so it must not contain spaces;
        /// ShareRules sets a single port per rule.
        /// </summary>
        public string LocalPorts { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
    }

    /// <summary>每个网络配置文件（域/专用/公用）的防火墙开关。</summary>
    internal sealed class FirewallProfileState {
        public bool? Domain { get; set; }
        public bool? Private { get; set; }
        public bool? Public { get; set; }

        /// <summary>
        /// True if any profile is on. False only when none is on and at least one is known to be
        /// off. Null when all three are unknown. For example, Domain null, Private false and Public
        /// null gives false.
        /// </summary>
        public bool? AnyEnabled {
            get {
                if (Domain == true || Private == true || Public == true) return true;
                if (Domain == false || Private == false || Public == false) return false;
                return null;
            }
        }

        /// <summary>
        /// Produces text such as "域:开  专用:关  公用:未知", with two spaces between parts and each null
        /// flag shown as unknown.
        /// </summary>
        public string Summary {
            get {
                var parts = new List<string>();
                parts.Add("域:" + Format(Domain));
                parts.Add("专用:" + Format(Private));
                parts.Add("公用:" + Format(Public));
                return string.Join("  ", parts);
            }
        }

        private static string Format(bool? value) {
            if (!value.HasValue) return "未知";
            return value.Value ? "开" : "关";
        }
    }

    internal static class FirewallManager {
        /// <summary>
        /// GetState reads EnableFirewall from three subkeys of this path. The StandardProfile
        /// subkey is the one that feeds the Private property.
        /// </summary>
        private const string PolicyRoot =
            @"HKLM\SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy";

        /// <summary>程序使用的入站规则前缀，便于整体识别/清理。</summary>
        public const string ShareRulePrefix = "LSF-";

        /// <summary>局域网文件共享所需的入站端口规则。</summary>
        public static IList<FirewallRuleSpec> ShareRules() {
            // A new list is built on every call, so callers may change it freely. There are nine
            // rules: two SMB/NetBIOS session TCP ports, two NetBIOS UDP ports and five
            // network-discovery ports.
            return new List<FirewallRuleSpec> {
                new FirewallRuleSpec { Name = ShareRulePrefix + "SMB-445-TCP", Protocol = "TCP", LocalPorts = "445", Description = "SMB 文件共享 445" },
                new FirewallRuleSpec { Name = ShareRulePrefix + "SMB-139-TCP", Protocol = "TCP", LocalPorts = "139", Description = "NetBIOS 会话 139" },
                new FirewallRuleSpec { Name = ShareRulePrefix + "NETBIOS-137-UDP", Protocol = "UDP", LocalPorts = "137", Description = "NetBIOS 名称 137" },
                new FirewallRuleSpec { Name = ShareRulePrefix + "NETBIOS-138-UDP", Protocol = "UDP", LocalPorts = "138", Description = "NetBIOS 浏览 138" },
                new FirewallRuleSpec { Name = ShareRulePrefix + "DISC-LLMNR-5355-UDP", Protocol = "UDP", LocalPorts = "5355", Description = "网络发现 LLMNR" },
                new FirewallRuleSpec { Name = ShareRulePrefix + "DISC-SSDP-1900-UDP", Protocol = "UDP", LocalPorts = "1900", Description = "网络发现 SSDP" },
                new FirewallRuleSpec { Name = ShareRulePrefix + "DISC-WSD-3702-UDP", Protocol = "UDP", LocalPorts = "3702", Description = "网络发现 WSD" },
                new FirewallRuleSpec { Name = ShareRulePrefix + "DISC-WSD-5357-TCP", Protocol = "TCP", LocalPorts = "5357", Description = "网络发现 WSD 5357" },
                new FirewallRuleSpec { Name = ShareRulePrefix + "DISC-WSD-5358-TCP", Protocol = "TCP", LocalPorts = "5358", Description = "网络发现 WSD 5358" },
            };
        }

        /// <summary>
        /// The nullable results of Reg.ReadBool pass straight through, which is what lets
        /// FirewallProfileState report a profile as unknown.
        /// </summary>
        public static FirewallProfileState GetState() {
            var state = new FirewallProfileState();
            state.Domain = Reg.ReadBool(PolicyRoot + @"\DomainProfile", "EnableFirewall");
            state.Private = Reg.ReadBool(PolicyRoot + @"\StandardProfile", "EnableFirewall");
            state.Public = Reg.ReadBool(PolicyRoot + @"\PublicProfile", "EnableFirewall");
            return state;
        }

        public static bool SetEnabled(bool enable, LogSink log) {
            // One netsh call covers all profiles at once, with a 30 s timeout; there is no
            // per-profile switching.
            var output = ProcessRunner.Netsh("advfirewall set allprofiles state " + (enable ? "on" : "off"), 30000);
            if (!output.Success) {
                log.Error("设置防火墙状态失败：" + Services.FirstLine(output.Combined));
                return false;
            }
            log.Change("防火墙已" + (enable ? "开启" : "关闭") + "（所有配置文件）");
            return true;
        }

        /// <summary>
        /// Returns true if the combined netsh output mentions the rule name, matched
        /// case-insensitively. Otherwise it falls back to whether netsh reported success.
        /// </summary>
        public static bool RuleExists(string name) {
            var output = ProcessRunner.Netsh("advfirewall firewall show rule name=\"" + name + "\"", 15000);
            if (!string.IsNullOrEmpty(output.Combined)
                && output.Combined.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return output.Success;
        }

        public static bool AddRule(FirewallRuleSpec spec, LogSink log) {
            // An existing rule is left as it is, even if its ports or protocol differ from spec;
            // only the name is compared.
            if (RuleExists(spec.Name)) {
                log.Info("防火墙规则已存在：" + spec.Name + "（" + spec.Description + "）");
                return true;
            }

            var args = new StringBuilder();
            args.Append("advfirewall firewall add rule ");
            args.Append("name=\"").Append(spec.Name).Append("\" ");
            args.Append("dir=in action=allow ");
            args.Append("protocol=").Append(spec.Protocol).Append(" ");
            args.Append("localport=").Append(spec.LocalPorts).Append(" ");
            // 仅放行来自本机所在子网的访问
            args.Append("remoteip=LocalSubnet ");
            // profile=any makes the rule apply in the domain, private and public profiles alike;
            // the remoteip limit above is the only scope restriction.
            args.Append("profile=any enable=yes ");
            // Name and description are quoted because they can contain spaces; protocol and ports
            // are not.
            args.Append("description=\"").Append(spec.Description).Append("\"");
            var output = ProcessRunner.Netsh(args.ToString(), 20000);
            if (!output.Success) {
                log.Error("添加防火墙规则失败 " + spec.Name + "：" + Services.FirstLine(output.Combined));
                return false;
            }
            log.Change("放行入站端口 " + spec.Protocol + " " + spec.LocalPorts + "（仅限本地子网）");
            return true;
        }

        /// <summary>
        /// A rule that is already absent counts as success. A failed delete is logged as a warning,
        /// whereas a failed add is logged as an error.
        /// </summary>
        public static bool DeleteRule(string name, LogSink log) {
            if (!RuleExists(name)) return true;
            var output = ProcessRunner.Netsh("advfirewall firewall delete rule name=\"" + name + "\"", 15000);
            if (!output.Success) {
                log.Warn("删除防火墙规则失败 " + name + "：" + Services.FirstLine(output.Combined));
                return false;
            }
            log.Change("删除防火墙规则 " + name);
            return true;
        }

        /// <summary>启用或停用系统内置的「文件和打印机共享」「网络发现」入站规则组。</summary>
        public static void EnableBuiltinGroups(bool enable, LogSink log) {
            // Each group is tried under both its Chinese and its English name. Count tallies the
            // successful netsh calls, so it can range from 0 to 4.
            string[] groups = {
                "文件和打印机共享", "File and Printer Sharing",
                "网络发现", "Network Discovery",
            };
            string v = enable ? "Yes" : "No";
            int count = 0;
            foreach (var group in groups) {
                var output = ProcessRunner.Netsh(
                    "advfirewall firewall set rule group=\"" + group + "\" new enable=" + v, 20000);
                if (output.Success) count++;
            }
            // Zero successful calls is not treated as a failure; it is logged only at Info level.
            if (count > 0) log.Change("系统内置共享规则组已" + (enable ? "启用" : "停用") + "（" + count + " 组）");
            else log.Info("未能匹配到系统内置共享规则组，已用自定义端口规则代替");
        }

        public static bool AnyShareRuleExists() {
            // Stops at the first match, so it runs between one and nine netsh processes.
            foreach (var spec in ShareRules()) if (RuleExists(spec.Name)) return true;
            return false;
        }

        public static int CountShareRules() {
            int count = 0;
            // Always checks all nine rules, so the result is between 0 and 9 and costs nine netsh
            // runs.
            foreach (var spec in ShareRules()) if (RuleExists(spec.Name)) count++;
            return count;
        }
    }
}
