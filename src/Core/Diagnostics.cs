/*
 * Runs an ordered list of checks over the local machine's file and printer sharing setup and
 * collects one CheckItem per check into a CheckReport. Run builds the step list and reports
 * progress before each step. It calls each step's delegate with a single CheckContext shared by
 * all steps and keeps every non-null result. An exception from one step becomes an Info item, so
 * the remaining steps still run. Each check reads the shared context or queries services, registry
 * values or ports directly, then maps what it finds onto Ok, Info, Warning or Fail with a
 * current-value text, advice and an optional fix hint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;

namespace ShareFix.Core
{
    /// <summary>
    /// End-to-end health check for the LAN file/printer sharing chain.
    /// </summary>
    internal static class Diagnostics
    {
        /// <summary>
        /// Category labels written into CheckItem.Category so the report can group items; CatShare
        /// is also reused as the item name in CheckShares.
        /// </summary>
        public const string CatSystem = "系统与网络";
        public const string CatService = "共享服务";
        public const string CatAccount = "账号与策略";
        public const string CatSmb = "SMB 协议";
        public const string CatFirewall = "防火墙";
        public const string CatPrinter = "打印共享";
        public const string CatShare = "共享目录";

        /// <summary>
        /// Progress may be null, in which case nothing is reported. Indexes are 1-based: with the
        /// 33 steps from BuildSteps the callback sees 1/33 through 33/33 before each step, then one
        /// more 33/33 with the completion message after the loop.
        /// </summary>
        public static CheckReport Run(Action<CheckProgress> progress)
        {
            // One context is passed to every step, so values it exposes are read by several
            // checks: ServerService by two, Printers by two, Firewall by two and Smb by three.
            var context = new CheckContext();
            var steps = BuildSteps();
            var report = new CheckReport();
            for (var i = 0; i < steps.Count; i++)
            {
                var step = steps[i];
                if (progress != null)
                {
                    progress(new CheckProgress { Index = i + 1, Total = steps.Count, Message = step.Message });
                }
                CheckItem item;
                try
                {
                    // This is the step's delegate, one of the Check methods below, not this Run
                    // method.
                    item = step.Run(context);
                }
                catch (Exception ex)
                {
                    // A throwing check is turned into an Info item with the "other" category, the
                    // step's progress message as its name and the exception message as advice, so
                    // one broken probe does not abort the whole report.
                    item = new CheckItem
                    {
                        Category = "其它", Name = step.Message, Outcome = CheckOutcome.Info,
                        Current = "检测失败", Advice = ex.Message,
                    };
                }
                // A null result is dropped instead of being added to the report.
                if (item != null)
                {
                    report.Items.Add(item);
                }
            }
            // The machine summary is copied from the context only after all steps have run.
            report.Machine = context.Machine;
            if (progress != null)
            {
                progress(new CheckProgress { Index = steps.Count, Total = steps.Count, Message = "检测完成" });
            }
            return report;
        }

        /// <summary>
        /// Pairs the progress text shown for a step with the function that produces its report
        /// item.
        /// </summary>
        private sealed class Step
        {
            public string Message { get; set; }
            public Func<CheckContext, CheckItem> Run { get; set; }
        }

        /// <summary>
        /// The list order is the order in which progress is reported and in which items appear in
        /// the report. A new list is built on every call to Run.
        /// </summary>
        private static List<Step> BuildSteps()
        {
            return new List<Step>
            {
                new Step { Message = "读取系统信息…",                Run = CheckOs },
                new Step { Message = "读取计算机名与工作组…",         Run = CheckIdentity },
                new Step { Message = "读取本机 IP 地址…",            Run = CheckIpAddress },
                new Step { Message = "读取网络位置…",                Run = CheckNetworkCategory },
                new Step { Message = "检查 445 端口监听…",           Run = CheckPort445 },
                new Step { Message = "检查 139/137 端口…",          Run = CheckNetBiosPorts },
                new Step { Message = "检查网络发现服务…",            Run = CheckDiscoveryServices },
                new Step { Message = "检查 Server 服务启动类型…",     Run = CheckServerStart },
                new Step { Message = "检查 Server 服务运行状态…",    Run = CheckServerRunning },
                new Step { Message = "检查 Workstation 服务…",      Run = CheckWorkstation },
                new Step { Message = "检查 Computer Browser 服务…",  Run = CheckBrowser },
                new Step { Message = "枚举共享目录…",                Run = CheckShares },
                new Step { Message = "检查来宾账户…",                Run = CheckGuestAccount },
                new Step { Message = "检查共享访问模式…",             Run = CheckForceGuest },
                new Step { Message = "检查空密码限制…",               Run = CheckBlankPassword },
                new Step { Message = "检查匿名枚举策略…",             Run = CheckAnonymousEnum },
                new Step { Message = "检查 SAM 匿名枚举…",           Run = CheckAnonymousSam },
                new Step { Message = "检查 everyoneincludesanonymous…", Run = CheckEveryoneIncludesAnonymous },
                new Step { Message = "检查 LAN Manager 身份验证级别…", Run = CheckLmCompatibility },
                new Step { Message = "检查 NTLM 最低安全级别…",       Run = CheckNtlmMinSec },
                new Step { Message = "检查 Guest 网络登录权限…",       Run = CheckGuestNetworkLogon },
                new Step { Message = "检查不安全的来宾登录…",          Run = CheckInsecureGuestAuth },
                new Step { Message = "检查空会话访问…",               Run = CheckRestrictNullSession },
                new Step { Message = "检查 SMB1 服务端…",           Run = CheckSmb1Server },
                new Step { Message = "检查 SMB1 客户端…",           Run = CheckSmb1Client },
                new Step { Message = "检查 SMB2 服务端…",           Run = CheckSmb2Server },
                new Step { Message = "检查 NetBIOS 接口设置…",       Run = CheckNetBiosInterfaces },
                new Step { Message = "检查防火墙配置文件状态…",        Run = CheckFirewallProfiles },
                new Step { Message = "检查防火墙共享端口规则…",        Run = CheckFirewallRules },
                new Step { Message = "检查打印服务 Spooler…",         Run = CheckSpooler },
                new Step { Message = "检查打印 RPC 隐私验证…",        Run = CheckPrintRpcPrivacy },
                new Step { Message = "检查打印驱动安装限制…",          Run = CheckPrintDriverRestriction },
                new Step { Message = "枚举打印机…",                  Run = CheckPrinters },
            };
        }

        /// <summary>
        /// Builds every report item. A null fixHint is stored as an empty string, so checks pass
        /// null to mean no fix is offered. The other fields are stored as given.
        /// </summary>
        private static CheckItem Item(string category, string name, CheckOutcome outcome,
                                      string current, string advice, string fixHint)
        {
            return new CheckItem
            {
                Category = category,
                Name = name,
                Outcome = outcome,
                Current = current,
                Advice = advice,
                FixHint = fixHint ?? string.Empty,
            };
        }

        /// <summary>
        /// Always Info, showing the OS summary from the context.
        /// </summary>
        private static CheckItem CheckOs(CheckContext context)
        {
            var m = context.Machine;
            return Item(CatSystem, "操作系统", CheckOutcome.Info, m.OsSummary,
                "64 位系统可以同时共享给 32 位和 64 位客户端。", null);
        }

        private static CheckItem CheckIdentity(CheckContext context)
        {
            var m = context.Machine;
            // An empty or null workgroup is the only case that raises a Warning; otherwise the
            // identity is shown as Info with advice about matching workgroups.
            var outcome = string.IsNullOrEmpty(m.Workgroup) ? CheckOutcome.Warning : CheckOutcome.Info;
            var advice = outcome == CheckOutcome.Warning
                ? "未读取到工作组名，请确认“TCP/IP NetBIOS Helper”等基础服务正常。"
                : "同一工作组内的电脑才能在“网络”里互相看到。若不在同一工作组，请手动改成一致。";
            return Item(CatSystem, "计算机名 / 工作组", outcome, m.IdentitySummary, advice, null);
        }

        private static CheckItem CheckIpAddress(CheckContext context)
        {
            var ips = context.Machine.IPv4Addresses;
            // A null list and an empty list are both treated as no address and reported as Fail.
            // Otherwise every address is joined with " / ", for example two addresses give "a  /
            // b".
            if (ips == null || ips.Count == 0)
            {
                return Item(CatSystem, "本机 IPv4 地址", CheckOutcome.Fail, "未获取到",
                    "本机没有可用的 IPv4 地址，请先检查网线、Wi-Fi 和 DHCP。", null);
            }
            return Item(CatSystem, "本机 IPv4 地址", CheckOutcome.Info, string.Join("  /  ", ips),
                "对方可以用 \\\\IP 或 \\\\计算机名 访问本机。", null);
        }

        private static CheckItem CheckNetworkCategory(CheckContext context)
        {
            var m = context.Machine;
            // NetInfo decides whether the current network is public. If it is, the result is a
            // Warning that carries a fix hint; any other category is reported as Info.
            if (NetInfo.IsPublicNetwork(m))
            {
                return Item(CatSystem, "网络位置", CheckOutcome.Warning, m.NetworkCategory,
                    "当前网络被识别为「公用」，Windows 会默认关闭发现和共享。建议改为「专用」。",
                    "把网络位置设为专用");
            }
            return Item(CatSystem, "网络位置", CheckOutcome.Info, m.NetworkCategory,
                "专用网络允许网络发现和文件共享。", null);
        }

        private static CheckItem CheckPort445(CheckContext context)
        {
            // Only whether TCP 445 is listening matters here; not listening is a Fail whose fix
            // hint points at starting the sharing service.
            var listening = NetInfo.IsTcpListening(445);
            if (!listening)
            {
                return Item(CatSystem, "445 端口（SMB）", CheckOutcome.Fail, "未监听",
                    "445 没有监听说明 Server 服务没起来，或端口被安全软件拦截。其它电脑会提示“无法访问网络资源”。",
                    "启动共享服务");
            }
            return Item(CatSystem, "445 端口（SMB）", CheckOutcome.Ok, "正在监听", "SMB 服务已就绪。", null);
        }

        private static CheckItem CheckNetBiosPorts(CheckContext context)
        {
            var tcp139 = NetInfo.IsTcpListening(139);
            var udp137 = NetInfo.IsUdpBound(137);
            var udp138 = NetInfo.IsUdpBound(138);
            var current = "139:" + (tcp139 ? "监听" : "未监听")
                        + "  137:" + (udp137 ? "监听" : "未监听")
                        + "  138:" + (udp138 ? "监听" : "未监听");
            // All three ports must be present for Ok, and a single missing one gives a Warning.
            // Example: 139 listening, 137 bound, 138 not bound gives "139:监听  137:监听  138:未监听" and
            // a Warning, even though the step's progress text names only 139 and 137.
            if (tcp139 && udp137 && udp138)
            {
                return Item(CatSystem, "NetBIOS 端口", CheckOutcome.Ok, current, "老系统按名字访问会用到这些端口。", null);
            }
            return Item(CatSystem, "NetBIOS 端口", CheckOutcome.Warning, current,
                "NetBIOS 端口不完整，Win7/XP 机器可能无法用 \\\\计算机名 访问，只能改用 \\\\IP。",
                "修复 NetBIOS 设置");
        }

        private static CheckItem CheckDiscoveryServices(CheckContext context)
        {
            var fd = Services.Get("FDResPub");
            var ssdp = Services.Get("SSDPSRV");
            // If FDResPub is absent, SSDPSRV is never looked at and the result is Info, because
            // direct access by IP still works.
            if (!fd.Exists)
            {
                return Item(CatSystem, "网络发现服务", CheckOutcome.Info, "系统无 FDResPub 服务",
                    "当前系统没有网络发现服务，不影响直接用 \\\\IP 访问。", null);
            }
            // Either service running is enough for Ok. The current text still shows the start mode
            // and status of both.
            var running = fd.Running || ssdp.Running;
            var current = "FDResPub:" + fd.StartModeText + "/" + fd.StatusText
                        + "  SSDPSRV:" + ssdp.StartModeText + "/" + ssdp.StatusText;
            if (running)
            {
                return Item(CatSystem, "网络发现服务", CheckOutcome.Ok, current, "“网络”里可以正常列出本机。", null);
            }
            return Item(CatSystem, "网络发现服务", CheckOutcome.Warning, current,
                "网络发现服务没有运行，别人在“网络”里可能看不到本机（直接用 \\\\IP 访问不受影响）。",
                "开启网络发现");
        }

        private static CheckItem CheckServerStart(CheckContext context)
        {
            var s = context.ServerService;
            // A missing LanmanServer is a Fail here and is reported again by CheckServerRunning,
            // because each step stands on its own.
            if (!s.Exists)
            {
                return Item(CatService, "Server 服务启动类型", CheckOutcome.Fail, "服务不存在",
                    "系统缺少 LanmanServer 服务，SMB 共享无法工作。", "启动共享服务");
            }
            // The start mode is compared as an int against ServiceStartMode.Automatic. Any other
            // mode, such as Manual or Disabled, is reported as Fail because sharing would not come
            // back after a restart.
            if (s.StartMode == (int)ServiceStartMode.Automatic)
            {
                return Item(CatService, "Server 服务启动类型", CheckOutcome.Ok, s.StartModeText, "开机自动启动，正常。", null);
            }
            return Item(CatService, "Server 服务启动类型", CheckOutcome.Fail, s.StartModeText,
                "Server 服务不是“自动”，重启后共享就会失效。", "启动共享服务");
        }

        private static CheckItem CheckServerRunning(CheckContext context)
        {
            var s = context.ServerService;
            // Existence is checked again because this step reads the same context service and must
            // not touch status on a missing service.
            if (!s.Exists)
            {
                return Item(CatService, "Server 服务运行状态", CheckOutcome.Fail, "服务不存在", "系统缺少 LanmanServer 服务。", "启动共享服务");
            }
            if (s.Running)
            {
                return Item(CatService, "Server 服务运行状态", CheckOutcome.Ok, s.StatusText, "共享服务运行中。", null);
            }
            return Item(CatService, "Server 服务运行状态", CheckOutcome.Fail, s.StatusText,
                "Server 服务已停止，任何共享都访问不了。", "启动共享服务");
        }

        private static CheckItem CheckWorkstation(CheckContext context)
        {
            var ws = Services.Get("LanmanWorkstation");
            if (!ws.Exists)
            {
                return Item(CatService, "Workstation 服务", CheckOutcome.Fail, "服务不存在",
                    "缺少 LanmanWorkstation 服务，本机无法访问别人的共享。", "启动共享服务");
            }
            // The Workstation service needs both an Automatic start mode and a running state.
            // Either one failing gives Fail, and the current text shows both as "mode / status".
            var healthy = ws.StartMode == (int)ServiceStartMode.Automatic && ws.Running;
            var current = ws.StartModeText + " / " + ws.StatusText;
            if (healthy)
            {
                return Item(CatService, "Workstation 服务", CheckOutcome.Ok, current, "本机可以访问别人的共享。", null);
            }
            return Item(CatService, "Workstation 服务", CheckOutcome.Fail, current,
                "Workstation 服务异常，本机打不开 \\\\对方IP 的共享。", "启动共享服务");
        }

        private static CheckItem CheckBrowser(CheckContext context)
        {
            var b = Services.Get("Browser");
            // Both branches are Info. A missing Browser service is reported as expected, and a
            // present one only has its state shown.
            if (!b.Exists)
            {
                return Item(CatService, "Computer Browser 服务", CheckOutcome.Info, "系统未安装",
                    "Win10 1809 之后微软已移除该服务，属于正常现象，不影响共享。", null);
            }
            var current = b.StartModeText + " / " + b.StatusText;
            return Item(CatService, "Computer Browser 服务", CheckOutcome.Info, current,
                "该服务只影响“网络邻居”自动列表，不影响直接访问共享。", null);
        }

        private static CheckItem CheckShares(CheckContext context)
        {
            var shares = context.Shares;
            // User shares are those with Type 0 that are not system shares. Shared printers are
            // counted from the context's printer list, not from the share list.
            var user = shares.Where(s => s.Type == 0u && !s.IsSystemShare).ToList();
            var printers = context.Printers.Where(p => p.Shared).ToList();
            if (user.Count == 0 && printers.Count == 0)
            {
                return Item(CatShare, CatShare, CheckOutcome.Warning,
                    "本机没有共享任何文件夹或打印机",
                    "没有共享内容，别人自然什么都看不到。可以在“共享管理”里添加共享文件夹或共享打印机。",
                    "添加共享");
            }
            // With printers shared but no folder shares the result is still Ok. Warning only comes
            // when both counts are zero.
            if (user.Count == 0)
            {
                return Item(CatShare, CatShare, CheckOutcome.Ok,
                    "无文件夹共享，但有 " + printers.Count + " 台共享打印机", "当前只共享了打印机。", null);
            }
            // Advice lists every user share as "name → path". The current text counts all shares,
            // system ones included. Example: three shares, two of them system shares, give "共 3
            // 个（用户共享 1 个）".
            var names = string.Join("、", user.Select(s => s.Name + " → " + s.Path));
            return Item(CatShare, CatShare, CheckOutcome.Ok,
                "共 " + shares.Count + " 个（用户共享 " + user.Count + " 个）", names, null);
        }

        private static CheckItem CheckGuestAccount(CheckContext context)
        {
            var g = context.Guest;
            // A Guest account that is missing or disabled is a Fail with the same fix hint. Only
            // an existing, enabled account is Ok.
            if (!g.Exists)
            {
                return Item(CatAccount, "Guest 来宾账户", CheckOutcome.Fail, "不存在",
                    "本机没有 Guest 账户，免密共享无法使用，请改用账号密码方式。", "启用 Guest");
            }
            if (g.Disabled)
            {
                return Item(CatAccount, "Guest 来宾账户", CheckOutcome.Fail, "已禁用",
                    "免密共享必需启用 Guest。若只想用账号密码访问，这一项可以忽略。", "启用 Guest");
            }
            return Item(CatAccount, "Guest 来宾账户", CheckOutcome.Ok, "已启用", "其它电脑可以以来宾身份免密访问。", null);
        }

        private static CheckItem CheckForceGuest(CheckContext context)
        {
            // ReadInt returns a nullable int, so an absent value is distinguishable from zero.
            // Absent gives Warning, 1 gives Ok, and any other value is treated as the classic mode
            // and gives Warning.
            var value = Reg.ReadInt("HKLM\\SYSTEM\\CurrentControlSet\\Control\\Lsa", "forceguest");
            if (!value.HasValue)
            {
                return Item(CatAccount, "共享访问模式", CheckOutcome.Warning, "未设置（默认）",
                    "默认按本机策略决定。免密共享建议显式设为“仅来宾”。", "设为仅来宾访问");
            }
            if (value.Value == 1)
            {
                return Item(CatAccount, "共享访问模式", CheckOutcome.Ok, "仅来宾（免密）", "对方不需要输入用户名密码即可访问共享。", null);
            }
            return Item(CatAccount, "共享访问模式", CheckOutcome.Warning, "经典（需账号密码）",
                "当前要求输入本机账号密码。如果对方一直弹登录框，把它改成“仅来宾”即可免密。", "设为仅来宾访问");
        }

        private static CheckItem CheckBlankPassword(CheckContext context)
        {
            var value = Reg.ReadInt("HKLM\\SYSTEM\\CurrentControlSet\\Control\\Lsa", "limitblankpassworduse");
            // An absent value is treated like 1, meaning blank passwords are blocked. Only an
            // explicit value other than 1, such as 0, is Ok.
            if (!value.HasValue || value.Value == 1)
            {
                return Item(CatAccount, "空密码限制", CheckOutcome.Warning,
                    value.HasValue ? "已启用（禁止空密码远程登录）" : "默认启用",
                    "本机账号没有密码时，对方会收到“用户账户限制”错误。免密共享需要把它设为停用。",
                    "允许空密码远程登录");
            }
            return Item(CatAccount, "空密码限制", CheckOutcome.Ok, "已停用", "空密码账户也能被远程访问。", null);
        }

        private static CheckItem CheckAnonymousEnum(CheckContext context)
        {
            var value = Reg.ReadInt("HKLM\\SYSTEM\\CurrentControlSet\\Control\\Lsa", "restrictanonymous");
            // An absent value or 0 is Ok. Any nonzero value is reported as restricted with a
            // Warning.
            if (!value.HasValue || value.Value == 0)
            {
                return Item(CatAccount, "匿名枚举共享", CheckOutcome.Ok, "允许", "来宾模式可以正常枚举共享。", null);
            }
            return Item(CatAccount, "匿名枚举共享", CheckOutcome.Warning, "已限制",
                "限制匿名枚举后，对方可能看到共享列表为空或直接拒绝访问。", "允许匿名枚举");
        }

        private static CheckItem CheckAnonymousSam(CheckContext context)
        {
            // Same rule as restrictanonymous: absent or 0 is Ok, any other value gives a Warning
            // with the same fix hint.
            var value = Reg.ReadInt("HKLM\\SYSTEM\\CurrentControlSet\\Control\\Lsa", "restrictanonymoussam");
            if (!value.HasValue || value.Value == 0)
            {
                return Item(CatAccount, "匿名枚举 SAM 账户", CheckOutcome.Ok, "允许", "正常。", null);
            }
            return Item(CatAccount, "匿名枚举 SAM 账户", CheckOutcome.Warning, "已限制",
                "会阻止匿名获取本机账户列表，某些老客户端因此连不上。", "允许匿名枚举");
        }

        private static CheckItem CheckEveryoneIncludesAnonymous(CheckContext context)
        {
            var value = Reg.ReadInt("HKLM\\SYSTEM\\CurrentControlSet\\Control\\Lsa", "everyoneincludesanonymous");
            // Only an explicit 1 is Ok. Both an absent value and any other number are shown as "否"
            // with a Warning.
            if (value.HasValue && value.Value == 1)
            {
                return Item(CatAccount, "Everyone 包含匿名用户", CheckOutcome.Ok, "是",
                    "匿名用户按 Everyone 权限访问共享文件夹。", null);
            }
            return Item(CatAccount, "Everyone 包含匿名用户", CheckOutcome.Warning, "否",
                "会拒绝匿名访问 Everyone 权限的目录，来宾模式常因此“没有权限”。", "允许匿名访问 Everyone");
        }

        private static CheckItem CheckLmCompatibility(CheckContext context)
        {
            var value = Reg.ReadInt("HKLM\\SYSTEM\\CurrentControlSet\\Control\\Lsa\\MSV1_0", "LmCompatibilityLevel");
            // Any value above 2 is a Warning; for example 3 shows "级别 3".
            if (value.HasValue && value.Value > 2)
            {
                return Item(CatAccount, "LAN Manager 身份验证级别", CheckOutcome.Warning, "级别 " + value.Value,
                    "级别 3 以上会拒绝老设备（XP、老 NAS、老打印机）使用的 LM/NTLM 认证，表现为一直弹密码框。",
                    "允许 LM/NTLM 认证");
            }
            // Reached for an absent value or an explicit value of 2 or below. An explicit value is
            // Ok, while an absent one is a Warning whose text assumes level 3. The fix hint is
            // attached only when the outcome is not Ok.
            var current = value.HasValue ? "级别 " + value.Value : "未设置（默认级别 3）";
            var outcome = value.HasValue ? CheckOutcome.Ok : CheckOutcome.Warning;
            var adv = value.HasValue ? "老设备也能通过认证。"
                : "系统默认级别 3 会拒绝老设备的 LM 认证，建议显式设为 1。";
            return Item(CatAccount, "LAN Manager 身份验证级别", outcome, current, adv,
                outcome == CheckOutcome.Ok ? null : "允许 LM/NTLM 认证");
        }

        private static CheckItem CheckNtlmMinSec(CheckContext context)
        {
            var client = Reg.ReadInt("HKLM\\SYSTEM\\CurrentControlSet\\Control\\Lsa\\MSV1_0", "NtlmMinClientSec");
            var server = Reg.ReadInt("HKLM\\SYSTEM\\CurrentControlSet\\Control\\Lsa\\MSV1_0", "NtlmMinServerSec");
            // Absent values count as 0. The result is Ok only when both client and server are 0 or
            // absent. Example: client 0x20080000 with server absent gives a Warning, with the
            // server described as no requirement.
            var noRequirement = client.GetValueOrDefault() == 0 && server.GetValueOrDefault() == 0;
            var current = "客户端:" + DescribeNtlmFlags(client.GetValueOrDefault())
                        + "  服务端:" + DescribeNtlmFlags(server.GetValueOrDefault());
            if (noRequirement)
            {
                return Item(CatAccount, "NTLM 最低安全级别", CheckOutcome.Ok, current, "正常。", null);
            }
            return Item(CatAccount, "NTLM 最低安全级别", CheckOutcome.Warning, current,
                "强制要求了加密强度，老设备（XP、老 NAS、老打印机）会被直接拒绝，表现为一直弹密码框。",
                "降低 NTLM 要求");
        }

        /// <summary>
        /// Turns an NTLM minimum-security mask into readable text. Zero returns the no-requirement
        /// text with no hex. Otherwise each recognised bit adds its label and the mask is always
        /// appended as 8-digit hex. Example: 0x20080000 gives "要求 NTLMv2 会话安全、要求 128
        /// 位加密(0x20080000)".
        /// </summary>
        private static string DescribeNtlmFlags(int value)
        {
            if (value == 0)
            {
                return "无要求";
            }
            // Reinterpreting the int as uint lets the top bit, which a negative registry value
            // carries, be tested and printed as unsigned hex.
            var flags = (uint)value;
            var parts = new List<string>();
            if ((flags & 0x00000010) != 0)
            {
                parts.Add("要求完整性");
            }
            if ((flags & 0x00000020) != 0)
            {
                parts.Add("要求机密性");
            }
            if ((flags & 0x00080000) != 0)
            {
                parts.Add("要求 NTLMv2 会话安全");
            }
            if ((flags & 0x20000000) != 0)
            {
                parts.Add("要求 128 位加密");
            }
            if ((flags & 0x80000000) != 0)
            {
                parts.Add("要求 56 位加密");
            }
            // A nonzero mask with none of the listed bits yields the unknown-requirement label
            // followed by the hex.
            return (parts.Count == 0 ? "未知要求" : string.Join("、", parts)) + "(0x" + flags.ToString("X8") + ")";
        }

        private static CheckItem CheckGuestNetworkLogon(CheckContext context)
        {
            var p = context.DenyNetworkLogon;
            // If the local security policy could not be exported, the state is unknown and the
            // result is Info. A denied Guest is a Fail, and only then is a fix hint offered.
            if (!p.Exported)
            {
                return Item(CatAccount, "Guest 网络登录权限", CheckOutcome.Info, "无法读取",
                    "读取本地安全策略失败，可手动在 gpedit.msc 里检查“拒绝从网络访问这台计算机”。", null);
            }
            if (p.GuestDenied)
            {
                return Item(CatAccount, "Guest 网络登录权限", CheckOutcome.Fail, "被拒绝",
                    "“拒绝从网络访问这台计算机”里含 Guest/Guests，这是免密共享最常见的拦路虎。",
                    "解除 Guest 网络登录限制");
            }
            return Item(CatAccount, "Guest 网络登录权限", CheckOutcome.Ok, p.Summary, "Guest 没有被网络登录策略拦住。", null);
        }

        private static CheckItem CheckInsecureGuestAuth(CheckContext context)
        {
            var local = Reg.ReadInt("HKLM\\SYSTEM\\CurrentControlSet\\Services\\LanmanWorkstation\\Parameters", "AllowInsecureGuestAuth");
            var policy = Reg.ReadInt("HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\LanmanWorkstation", "AllowInsecureGuestAuth");

            // The policy value takes precedence. An explicit 0 there is a Fail regardless of the
            // local setting. A policy of 1 or an absent policy falls through to the local value.
            if (policy.HasValue && policy.Value == 0)
            {
                return Item(CatAccount, "不安全的来宾登录", CheckOutcome.Fail, "被策略禁止",
                    "Win10/11 的“组织安全策略阻止未经身份验证的来宾访问”就是它，必须放行。",
                    "允许不安全的来宾登录");
            }
            // A local value that is absent or 0 is a Fail, labelled as not enabled or disabled
            // respectively. Only a nonzero local value reaches Ok, so a policy of 1 with no local
            // value still fails.
            if (!local.HasValue || local.Value == 0)
            {
                return Item(CatAccount, "不安全的来宾登录", CheckOutcome.Fail, local.HasValue ? "已禁用" : "未启用",
                    "Win10 1709 之后默认禁止来宾访问，访问家庭 NAS/共享打印机时会报“你不能访问此共享文件夹”。",
                    "允许不安全的来宾登录");
            }
            return Item(CatAccount, "不安全的来宾登录", CheckOutcome.Ok, "已允许", "可以访问来宾共享。", null);
        }

        private static CheckItem CheckRestrictNullSession(CheckContext context)
        {
            var value = Reg.ReadInt("HKLM\\SYSTEM\\CurrentControlSet\\Services\\LanmanServer\\Parameters", "restrictnullsessaccess");
            // An absent value or 0 is Ok. Any nonzero value is reported as forbidden with a
            // Warning.
            if (!value.HasValue || value.Value == 0)
            {
                return Item(CatAccount, "空会话访问共享", CheckOutcome.Ok, "允许", "匿名空会话可以枚举共享。", null);
            }
            return Item(CatAccount, "空会话访问共享", CheckOutcome.Warning, "已禁止",
                "禁止空会话后，部分客户端看不到共享列表。", "允许空会话访问");
        }

        private static CheckItem CheckSmb1Server(CheckContext context)
        {
            var smb = context.Smb;
            // Uses the effective SMB1 server state and its display text as computed in the
            // context. When SMB1 is not effective the result is a Warning, not a Fail.
            if (smb.ServerSmb1Effective)
            {
                return Item(CatSmb, "SMB1 服务端", CheckOutcome.Ok, smb.ServerSmb1Text,
                    "老设备（XP、老 NAS、老式共享打印机）可以连上。", null);
            }
            return Item(CatSmb, "SMB1 服务端", CheckOutcome.Warning, smb.ServerSmb1Text,
                "Win10 1809 之后默认移除 SMB1，老设备访问本机会失败。确认没有老设备时不必开启。",
                "启用 SMB1");
        }

        private static CheckItem CheckSmb1Client(CheckContext context)
        {
            var smb = context.Smb;
            // Same pattern as the server side, using the client-side SMB1 state and text from the
            // context.
            if (smb.ClientSmb1Effective)
            {
                return Item(CatSmb, "SMB1 客户端", CheckOutcome.Ok, smb.ClientSmb1Text, "本机可以连老设备的共享。", null);
            }
            return Item(CatSmb, "SMB1 客户端", CheckOutcome.Warning, smb.ClientSmb1Text,
                "客户端 SMB1 不可用，本机打不开老 NAS/老打印机的共享。", "启用 SMB1");
        }

        private static CheckItem CheckSmb2Server(CheckContext context)
        {
            // SMB2 off is a Fail, unlike the SMB1 checks, because modern clients depend on it.
            if (context.Smb.ServerSmb2Effective)
            {
                return Item(CatSmb, "SMB2 服务端", CheckOutcome.Ok, "已启用", "现代系统之间用 SMB2/3 传输，速度更快。", null);
            }
            return Item(CatSmb, "SMB2 服务端", CheckOutcome.Fail, "已禁用",
                "SMB2 被手动关闭，Win8 以上客户端会连不上或极慢。", "恢复 SMB2");
        }

        private static CheckItem CheckNetBiosInterfaces(CheckContext context)
        {
            // Counts interfaces under NetBT. Only subkeys whose names start with "Tcpip_"
            // (case-insensitive) are considered, and interfaces without a NetbiosOptions value are
            // left out of the total. A value of 2 is counted as disabled.
            var keys = Reg.GetSubKeyNames("HKLM\\SYSTEM\\CurrentControlSet\\Services\\NetBT\\Parameters\\Interfaces");
            var disabled = 0;
            var total = 0;
            foreach (var key in keys)
            {
                if (!key.StartsWith("Tcpip_", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var option = Reg.ReadInt("HKLM\\SYSTEM\\CurrentControlSet\\Services\\NetBT\\Parameters\\Interfaces\\" + key, "NetbiosOptions");
                if (!option.HasValue)
                {
                    continue;
                }
                total++;
                if (option.Value == 2)
                {
                    disabled++;
                }
            }
            // Example: three Tcpip_ interfaces with values 2, 0 and absent give total 2 and
            // disabled 1, which shows "1 / 2 个网卡被禁用" as a Warning. With no counted interface the
            // result is Info.
            if (total == 0)
            {
                return Item(CatSmb, "NetBIOS over TCP/IP", CheckOutcome.Info, "未配置（按 DHCP 决定）", "系统按默认策略启用。", null);
            }
            if (disabled == 0)
            {
                return Item(CatSmb, "NetBIOS over TCP/IP", CheckOutcome.Ok,
                    "全部启用（" + total + " 个网卡）", "可以用 \\\\计算机名 访问。", null);
            }
            return Item(CatSmb, "NetBIOS over TCP/IP", CheckOutcome.Warning,
                disabled + " / " + total + " 个网卡被禁用",
                "禁用 NetBIOS 后，用 \\\\计算机名 访问会失败，只能用 \\\\IP。", "修复 NetBIOS 设置");
        }

        private static CheckItem CheckFirewallProfiles(CheckContext context)
        {
            var fw = context.Firewall;
            // Each profile state is a nullable bool. All three null means the state could not be
            // read, which gives Info.
            if (fw.Domain == null && fw.Private == null && fw.Public == null)
            {
                return Item(CatFirewall, "防火墙配置文件", CheckOutcome.Info, "无法读取", "可能被第三方安全软件接管。", null);
            }
            // Only all three explicitly false counts as fully off. A mix of false and null, or any
            // profile on, falls through to Ok.
            var allOff = fw.Domain == false && fw.Private == false && fw.Public == false;
            if (allOff)
            {
                return Item(CatFirewall, "防火墙配置文件", CheckOutcome.Warning, fw.Summary,
                    "防火墙整体关闭。共享能通，但安全性下降，建议开启后放行共享端口。", null);
            }
            return Item(CatFirewall, "防火墙配置文件", CheckOutcome.Ok, fw.Summary,
                "防火墙开启时，下面那项端口规则才是关键。", null);
        }

        private static CheckItem CheckFirewallRules(CheckContext context)
        {
            // The number of share rules found is compared with the length of the expected rule
            // list. Reaching or exceeding it is Ok.
            var covered = FirewallManager.CountShareRules();
            var total = FirewallManager.ShareRules().Count;
            // Only an explicit true counts as on, so a null firewall state is treated as off. With
            // rules missing, off gives a Warning and on gives a Fail. Example: 2 of 4 rules with
            // the firewall on gives "缺失 2 条" and Fail.
            var firewallOn = context.Firewall.AnyEnabled == true;
            if (covered >= total)
            {
                return Item(CatFirewall, "共享端口规则", CheckOutcome.Ok, covered + " / " + total + " 条已放行",
                    "防火墙不会挡住共享。", null);
            }
            if (!firewallOn)
            {
                return Item(CatFirewall, "共享端口规则", CheckOutcome.Warning,
                    "缺失 " + (total - covered) + " 条（防火墙当前关闭）",
                    "防火墙关闭时暂时不受影响，但一旦开启就会断掉共享。", "放行共享端口");
            }
            return Item(CatFirewall, "共享端口规则", CheckOutcome.Fail,
                "缺失 " + (total - covered) + " 条",
                "防火墙开着又没放行 445/139，对方会被直接挡在门外。", "放行共享端口");
        }

        private static CheckItem CheckSpooler(CheckContext context)
        {
            // Like Workstation, Spooler must be both Automatic and running. A missing service or
            // either condition failing is a Fail with the printer fix hint.
            var s = Services.Get("Spooler");
            if (!s.Exists)
            {
                return Item(CatPrinter, "打印服务 Spooler", CheckOutcome.Fail, "服务不存在",
                    "系统没有打印服务，无法共享打印机。", "修复打印共享");
            }
            var healthy = s.StartMode == (int)ServiceStartMode.Automatic && s.Running;
            var current = s.StartModeText + " / " + s.StatusText;
            if (healthy)
            {
                return Item(CatPrinter, "打印服务 Spooler", CheckOutcome.Ok, current, "打印服务就绪。", null);
            }
            return Item(CatPrinter, "打印服务 Spooler", CheckOutcome.Fail, current,
                "Spooler 没运行，打印机共享、添加打印机都会失败。", "修复打印共享");
        }

        private static CheckItem CheckPrintRpcPrivacy(CheckContext context)
        {
            var value = Reg.ReadInt("HKLM\\SYSTEM\\CurrentControlSet\\Control\\Print", "RpcAuthnLevelPrivacyEnabled");
            // Only an explicit 1 is a Fail. An absent value is Ok and labelled as the default, and
            // any other value is Ok and labelled as off.
            if (value.HasValue && value.Value == 1)
            {
                return Item(CatPrinter, "打印 RPC 隐私验证", CheckOutcome.Fail, "已启用",
                    "这是 2021 年 9 月补丁引入的，会让客户端连共享打印机时报 0x0000011b。",
                    "修复打印共享");
            }
            return Item(CatPrinter, "打印 RPC 隐私验证", CheckOutcome.Ok, value.HasValue ? "已关闭" : "未设置（默认）",
                "客户端连接共享打印机不会被这个策略挡住。", null);
        }

        private static CheckItem CheckPrintDriverRestriction(CheckContext context)
        {
            var value = Reg.ReadInt("HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows NT\\Printers\\PointAndPrint", "RestrictDriverInstallationToAdministrators");
            // Only an explicit 1 is a Warning. An absent value or any other value is Ok, with the
            // label telling the two cases apart.
            if (value.HasValue && value.Value == 1)
            {
                return Item(CatPrinter, "打印驱动安装限制", CheckOutcome.Warning, "仅管理员可装驱动",
                    "普通用户连接共享打印机时无法自动安装驱动，会提示需要管理员权限或 0x00000bcb。",
                    "修复打印共享");
            }
            return Item(CatPrinter, "打印驱动安装限制", CheckOutcome.Ok,
                value.HasValue ? "不限制" : "未设置（默认）", "连接共享打印机时可以自动装驱动。", null);
        }

        private static CheckItem CheckPrinters(CheckContext context)
        {
            var printers = context.Printers;
            // No printers at all is a Warning. Otherwise the item is always Info. Its advice lists
            // the share names of shared printers, or suggests sharing one when none is shared.
            if (printers.Count == 0)
            {
                return Item(CatPrinter, "本机打印机", CheckOutcome.Warning, "未安装打印机", "本机没有打印机，无法提供打印共享。", null);
            }
            var shared = printers.Where(p => p.Shared).ToList();
            var current = "共 " + printers.Count + " 台，已共享 " + shared.Count + " 台";
            var advice = shared.Count == 0
                ? "还没有共享任何打印机，可在“共享管理”里一键共享。"
                : "共享中：" + string.Join("、", shared.Select(p => p.ShareName));
            return Item(CatPrinter, "本机打印机", CheckOutcome.Info, current, advice, null);
        }
    }
}
