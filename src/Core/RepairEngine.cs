/*
 * Turns RepairOptions into an ordered list of RepairStep records and then carries them out.
 * BuildPlan and its Build helpers only describe actions. Registry and service steps carry data,
 * firewall steps carry a rule, and custom steps carry a delegate that runs later. Run checks
 * administrator rights and saves a backup of everything the plan touches through CreateBackup and
 * BackupStore. It then executes each step through Execute, counting successes and failures, and
 * finally writes the log file. In a dry run the rights check, the backup and the log file are
 * skipped, and Execute only logs what would happen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ShareFix.Core
{
    internal static class RepairEngine
    {
        /// <summary>只生成“要做什么”，不动系统。方便预演和做界面清单。</summary>
        public static List<RepairStep> BuildPlan(RepairOptions options)
        {
            // Null options give an empty plan. Group labels are display text only, and step order
            // comes from the calls below. In the sharing modes, the policy-sync group (7) is
            // therefore planned before the finishing group (6).
            var steps = new List<RepairStep>();
            if (options == null) return steps;

            // Any mode other than the two sharing modes, including unknown values, builds the
            // hardening plan. That plan ignores the file-sharing, printer and firewall switches.
            switch (options.Mode)
            {
                case RepairMode.GuestFree:
                    BuildServices(steps, "1 · 共享相关服务", options);
                    // With file sharing off, only the services, printer and finishing steps are
                    // planned.
                    if (options.FixFileSharing)
                    {
                        BuildGuestAccount(steps, options);
                        BuildServerSettings(steps, options, true);
                        BuildFirewall(steps, options);
                    }
                    BuildPrinter(steps, options);
                    if (options.FixFileSharing) BuildPolicySync(steps, options);
                    BuildFinish(steps, options);
                    break;

                case RepairMode.AccountClassic:
                    BuildServices(steps, "1 · 共享相关服务", options);
                    if (options.FixFileSharing)
                    {
                        BuildClassicAccount(steps, options);
                        BuildServerSettings(steps, options, false);
                        BuildFirewall(steps, options);
                    }
                    BuildPrinter(steps, options);
                    if (options.FixFileSharing) BuildPolicySync(steps, options);
                    BuildFinish(steps, options);
                    break;

                default:
                    BuildHarden(steps, options);
                    break;
            }

            return steps;
        }

        /// <summary>核心共享服务。服务没起来，UNC 路径会报错，和权限无关。</summary>
        private static void BuildServices(List<RepairStep> steps, string group, RepairOptions options)
        {
            // The last argument says whether Execute also starts the service after setting its
            // start type. Netprofm and lmhosts only get their start type.
            AddService(steps, group, "LanmanServer", "auto", true);
            AddService(steps, group, "LanmanWorkstation", "auto", true);
            AddService(steps, group, "FDResPub", "auto", true);
            AddService(steps, group, "SSDPSRV", "manual", true);
            AddService(steps, group, "upnphost", "manual", true);
            AddService(steps, group, "Netprofm", "auto", false);
            AddService(steps, group, "lmhosts", "auto", false);
            // NetBT 是内核驱动，只设启动类型，不启动。
            AddService(steps, group, "NetBT", "system", false);

            // Spooler joins this group only when printer sharing is being fixed.
            if (options.FixPrinterSharing)
                AddService(steps, group, "Spooler", "auto", true);
        }

        /// <summary>来宾模式：最宽松，直接能进共享。</summary>
        private static void BuildGuestAccount(List<RepairStep> steps, RepairOptions options)
        {
            // Enabling Guest is a custom step, so the registry backup does not cover it.
            // CreateBackup records the Guest disabled state separately.
            steps.Add(new RepairStep
            {
                Group = "2 · 来宾账户与访问策略",
                Kind = StepKind.Custom,
                Note = "启用 Guest",
                Action = log => AccountPolicy.SetUserEnabled("Guest", true, log),
            });

            const string lsa = @"HKLM\SYSTEM\CurrentControlSet\Control\Lsa";
            // Each AddReg becomes one Registry step, which is backed up and then written through
            // Reg.WriteInt.
            AddReg(steps, "2 · 来宾账户与访问策略", lsa, "forceguest", 1, "网络访问：本地账户的共享和安全模型 = 仅来宾");
            AddReg(steps, "2 · 来宾账户与访问策略", lsa, "limitblankpassworduse", 0, "允许空密码账户远程访问");
            AddReg(steps, "2 · 来宾账户与访问策略", lsa, "restrictanonymous", 0, "允许匿名枚举共享");
            AddReg(steps, "2 · 来宾账户与访问策略", lsa, "restrictanonymoussam", 0, "允许匿名枚举 SAM 账户");
            AddReg(steps, "2 · 来宾账户与访问策略", lsa, "everyoneincludesanonymous", 1, "Everyone 包含匿名用户");
            AddReg(steps, "2 · 来宾账户与访问策略", lsa, "NoLmHash", 0, "允许 LM 哈希（兼容老设备）");

            const string msv = lsa + @"\MSV1_0";
            AddReg(steps, "2 · 来宾账户与访问策略", msv, "LmCompatibilityLevel", 1, "发送 LM 和 NTLM，兼容老设备");
            AddReg(steps, "2 · 来宾账户与访问策略", msv, "NtlmMinClientSec", 0, "取消 NTLM 客户端最低加密要求");
            AddReg(steps, "2 · 来宾账户与访问策略", msv, "NtlmMinServerSec", 0, "取消 NTLM 服务端最低加密要求");

            // The insecure-guest value is written both under the workstation service parameters
            // and under the policy key.
            if (options.AllowInsecureGuest)
            {
                const string lanman = @"HKLM\SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters";
                AddReg(steps, "2 · 来宾账户与访问策略", lanman, "AllowInsecureGuestAuth", 1,
                    "允许不安全的来宾登录（修复“组织安全策略阻止未经身份验证的来宾访问”）");

                const string policy = @"HKLM\SOFTWARE\Policies\Microsoft\Windows\LanmanWorkstation";
                AddReg(steps, "2 · 来宾账户与访问策略", policy, "AllowInsecureGuestAuth", 1, "策略层同样放行来宾登录");
            }

            // Clearing the Guest password is off by default and comes last in this group.
            if (options.ClearGuestPassword)
            {
                steps.Add(new RepairStep
                {
                    Group = "2 · 来宾账户与访问策略",
                    Kind = StepKind.Custom,
                    Note = "清空 Guest 密码",
                    Action = log => AccountPolicy.ClearGuestPassword(log),
                });
            }
        }

        /// <summary>账号密码模式：保留登录能力，但每个人用自己的账号。</summary>
        private static void BuildClassicAccount(List<RepairStep> steps, RepairOptions options)
        {
            const string lsa = @"HKLM\SYSTEM\CurrentControlSet\Control\Lsa";
            // This uses the restrictive settings, except restrictanonymous, which stays 0.
            // restrictanonymoussam and the NTLM minimum-security values are not planned in this
            // mode.
            AddReg(steps, "2 · 账号与访问策略（账号密码模式）", lsa, "forceguest", 0, "网络访问：本地账户的共享和安全模型 = 经典");
            AddReg(steps, "2 · 账号与访问策略（账号密码模式）", lsa, "limitblankpassworduse", 1, "禁止空密码账户远程访问（更安全）");
            AddReg(steps, "2 · 账号与访问策略（账号密码模式）", lsa, "restrictanonymous", 0, "允许枚举共享");
            AddReg(steps, "2 · 账号与访问策略（账号密码模式）", lsa, "everyoneincludesanonymous", 0, "Everyone 不包含匿名用户");

            const string msv = lsa + @"\MSV1_0";
            AddReg(steps, "2 · 账号与访问策略（账号密码模式）", msv, "LmCompatibilityLevel", 3, "仅发送 NTLMv2 响应");

            const string lanman = @"HKLM\SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters";
            AddReg(steps, "2 · 账号与访问策略（账号密码模式）", lanman, "AllowInsecureGuestAuth", 0, "禁止不安全的来宾登录");
            AddReg(steps, "2 · 账号与访问策略（账号密码模式）",
                @"HKLM\SOFTWARE\Policies\Microsoft\Windows\LanmanWorkstation", "AllowInsecureGuestAuth", 0, "策略层禁止来宾登录");
        }

        /// <summary>服务端侧的共享设置，和账户模式无关。</summary>
        private static void BuildServerSettings(List<RepairStep> steps, RepairOptions options, bool guestMode)
        {
            const string server = @"HKLM\SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters";
            AddReg(steps, "3 · 共享服务端设置", server, "restrictnullsessaccess", 0, "允许空会话枚举共享");
            // MaintainServerList and IsDomainMaster go through the string overload of AddReg, so
            // they are written as REG_SZ.
            AddReg(steps, "3 · 共享服务端设置", @"HKLM\SYSTEM\CurrentControlSet\Services\Browser\Parameters",
                "MaintainServerList", "Auto", "参与工作组浏览列表");
            AddReg(steps, "3 · 共享服务端设置", @"HKLM\SYSTEM\CurrentControlSet\Services\Browser\Parameters",
                "IsDomainMaster", "FALSE", "不争当主浏览器");
            AddReg(steps, "3 · 共享服务端设置", @"HKLM\SYSTEM\CurrentControlSet\Services\NetBT\Parameters",
                "EnableLMHOSTS", 1, "启用 LMHOSTS 查询");

            if (options.EnableAdminShares)
            {
                AddReg(steps, "3 · 共享服务端设置", server, "AutoShareWks", 1, "恢复 C$ / ADMIN$ 管理共享");
                AddReg(steps, "3 · 共享服务端设置", server, "AutoShareServer", 1, "恢复数据盘管理共享");
            }

            // The NetBIOS step is always planned when server settings are built.
            steps.Add(new RepairStep
            {
                Group = "3 · 共享服务端设置",
                Kind = StepKind.Custom,
                Note = "恢复网卡的 NetBIOS 设置",
                Action = log => RepairNetBios(log),
            });

            if (options.EnableSmb1)
            {
                steps.Add(new RepairStep
                {
                    Group = "3 · 共享服务端设置",
                    Kind = StepKind.Custom,
                    Note = "启用 SMB1 协议",
                    Action = log =>
                    {
                        // Only the SMB1 result decides the step outcome. The SMB2 call runs too,
                        // but its return value is dropped.
                        bool done = SmbSettings.EnableSmb1(log);
                        SmbSettings.EnsureSmb2Enabled(log);
                        return done;
                    },
                });
            }
            else
            {
                steps.Add(new RepairStep
                {
                    Group = "3 · 共享服务端设置",
                    Kind = StepKind.Custom,
                    Note = "确保 SMB2 启用",
                    Action = log => SmbSettings.EnsureSmb2Enabled(log),
                });
            }

            if (options.SetNetworkPrivate)
            {
                steps.Add(new RepairStep
                {
                    Group = "3 · 共享服务端设置",
                    Kind = StepKind.Custom,
                    Note = "把网络位置设为专用",
                    Action = log => NetInfo.SetNetworkPrivate(log),
                });
            }
        }

        private static void BuildFirewall(List<RepairStep> steps, RepairOptions options)
        {
            // In the sharing modes every firewall step depends on ConfigureFirewall.
            if (!options.ConfigureFirewall) return;

            // Each rule becomes its own FirewallRule step, so each is backed up by name and
            // counted separately.
            foreach (FirewallRuleSpec rule in FirewallManager.ShareRules())
            {
                steps.Add(new RepairStep
                {
                    Group = "4 · 防火墙放行",
                    Kind = StepKind.FirewallRule,
                    Rule = rule,
                });
            }

            steps.Add(new RepairStep
            {
                Group = "4 · 防火墙放行",
                Kind = StepKind.Custom,
                Note = "启用系统内置共享规则组",
                Action = log =>
                {
                    // This step always reports success, whatever EnableBuiltinGroups does.
                    FirewallManager.EnableBuiltinGroups(true, log);
                    return true;
                },
            });
        }

        private static void BuildPrinter(List<RepairStep> steps, RepairOptions options)
        {
            if (!options.FixPrinterSharing) return;

            const string print = @"HKLM\SYSTEM\CurrentControlSet\Control\Print";
            // These are the values PrinterSupport.DisableRpcPrivacyCheck and AllowDriverInstall
            // write, planned here as separate registry steps so each one is backed up and counted.
            // InForest is set only here.
            AddReg(steps, "5 · 打印机共享", print, "RpcAuthnLevelPrivacyEnabled", 0, "关闭打印 RPC 隐私验证（修复 0x0000011b）");

            const string pap = @"HKLM\SOFTWARE\Policies\Microsoft\Windows NT\Printers\PointAndPrint";
            AddReg(steps, "5 · 打印机共享", pap, "RestrictDriverInstallationToAdministrators", 0, "允许普通用户安装共享打印机驱动");
            AddReg(steps, "5 · 打印机共享", pap, "Restricted", 0, "解除 Point and Print 限制");
            AddReg(steps, "5 · 打印机共享", pap, "TrustedServers", 0, "不限制受信任打印服务器");
            AddReg(steps, "5 · 打印机共享", pap, "InForest", 0, "允许跨林打印服务器");

            // The spooler restart is planned after the printer registry values.
            if (options.RestartSpooler)
            {
                steps.Add(new RepairStep
                {
                    Group = "5 · 打印机共享",
                    Kind = StepKind.Custom,
                    Note = "重启打印服务",
                    Action = log => PrinterSupport.RestartSpooler(log),
                });
            }
        }

        /// <summary>
        /// 持久化：把关键项写进“本地安全策略”数据库（secedit 应用）。
        /// </summary>
        private static void BuildPolicySync(List<RepairStep> steps, RepairOptions options)
        {
            // Mode and removeDeny are copied into locals, so the delegate uses the values from
            // planning time. SecurityPolicy.BuildValues itself runs only when the step executes.
            // Removing the Guest network deny is possible only in GuestFree mode.
            RepairMode mode = options.Mode;
            bool removeDeny = mode == RepairMode.GuestFree && options.RemoveGuestNetworkDeny;
            steps.Add(new RepairStep
            {
                Group = "7 · 持久化（本地安全策略）",
                Kind = StepKind.Custom,
                Note = "同步本地安全策略库",
                Action = log => SecurityPolicy.Apply(SecurityPolicy.BuildValues(mode), removeDeny, log),
            });
        }

        private static void BuildFinish(List<RepairStep> steps, RepairOptions options)
        {
            // Dropping mapped network connections is optional and on by default.
            if (options.ResetNetUse)
            {
                steps.Add(new RepairStep
                {
                    Group = "6 · 收尾",
                    Kind = StepKind.Custom,
                    Note = "断开本机挂载的网络连接",
                    Action = log => ShareManager.DropConnections(log),
                });
            }

            steps.Add(new RepairStep
            {
                Group = "6 · 收尾",
                Kind = StepKind.Custom,
                Note = "取消服务器隐藏",
                Action = log =>
                {
                    // The net.exe result is ignored. The change line is logged and the step
                    // succeeds whatever the exit code.
                    ProcessRunner.Net("config server /hidden:no", 15000);
                    log.Change("已设置本机在网络中可见");
                    return true;
                },
            });

            // 让服务重读配置。
            steps.Add(new RepairStep
            {
                Group = "6 · 收尾",
                Kind = StepKind.Custom,
                Note = "重启共享服务让设置生效",
                Action = log =>
                {
                    // Both restarts run, and the step reports success regardless of their results.
                    Services.RestartService("LanmanServer", log);
                    Services.RestartService("LanmanWorkstation", log);
                    return true;
                },
            });
        }

        /// <summary>“仅账号密码”：收紧一切不必要的入口，只保留登录能力。</summary>
        private static void BuildHarden(List<RepairStep> steps, RepairOptions options)
        {
            // Disabling Guest comes first, and as in the guest plan the account change is a custom
            // step.
            steps.Add(new RepairStep
            {
                Group = "1 · 收紧共享入口",
                Kind = StepKind.Custom,
                Note = "禁用 Guest 来宾账户",
                Action = log => AccountPolicy.SetUserEnabled("Guest", false, log),
            });

            const string lsa = @"HKLM\SYSTEM\CurrentControlSet\Control\Lsa";
            // These are the same Lsa values as the guest plan, each with its restrictive setting.
            AddReg(steps, "1 · 收紧共享入口", lsa, "forceguest", 0, "只允许账号密码访问");
            AddReg(steps, "1 · 收紧共享入口", lsa, "limitblankpassworduse", 1, "禁止空密码远程登录");
            AddReg(steps, "1 · 收紧共享入口", lsa, "restrictanonymous", 1, "禁止匿名枚举共享");
            AddReg(steps, "1 · 收紧共享入口", lsa, "restrictanonymoussam", 1, "禁止匿名枚举 SAM");
            AddReg(steps, "1 · 收紧共享入口", lsa, "everyoneincludesanonymous", 0, "Everyone 不包含匿名用户");
            AddReg(steps, "1 · 收紧共享入口", lsa + @"\MSV1_0", "LmCompatibilityLevel", 3, "仅允许 NTLMv2");

            const string lanman = @"HKLM\SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters";
            AddReg(steps, "1 · 收紧共享入口", lanman, "AllowInsecureGuestAuth", 0, "禁止不安全的来宾登录");
            AddReg(steps, "1 · 收紧共享入口",
                @"HKLM\SOFTWARE\Policies\Microsoft\Windows\LanmanWorkstation", "AllowInsecureGuestAuth", 0, "策略层禁止来宾登录");

            const string server = @"HKLM\SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters";
            AddReg(steps, "1 · 收紧共享入口", server, "restrictnullsessaccess", 1, "禁止空会话访问共享");
            // Admin shares are turned off here. The sharing modes turn them on only when
            // EnableAdminShares is set.
            AddReg(steps, "1 · 收紧共享入口", server, "AutoShareWks", 0, "关闭 C$ / ADMIN$ 管理共享");
            AddReg(steps, "1 · 收紧共享入口", server, "AutoShareServer", 0, "关闭数据盘管理共享");

            steps.Add(new RepairStep
            {
                Group = "2 · 关闭高风险入口",
                Kind = StepKind.Custom,
                Note = "关闭 SMB1",
                Action = log => SmbSettings.DisableSmb1(log),
            });

            // RemoteRegistry gets start type "disabled" and is not started.
            AddService(steps, "2 · 关闭高风险入口", "RemoteRegistry", "disabled", false);
            steps.Add(new RepairStep
            {
                Group = "2 · 关闭高风险入口",
                Kind = StepKind.Custom,
                Note = "关闭远程协助",
                Action = log =>
                {
                    // The write result is ignored, and the step always counts as changed.
                    Reg.WriteInt(@"HKLM\SYSTEM\CurrentControlSet\Control\Remote Assistance", "fAllowToGetHelp", 0,
                        "关闭远程协助", log);
                    return true;
                },
            });

            // Share firewall rules are added in this mode without checking ConfigureFirewall,
            // matching the group label.
            foreach (FirewallRuleSpec rule in FirewallManager.ShareRules())
            {
                steps.Add(new RepairStep
                {
                    Group = "3 · 保持共享可用（仅账号密码）",
                    Kind = StepKind.FirewallRule,
                    Rule = rule,
                });
            }

            AddService(steps, "3 · 保持共享可用（仅账号密码）", "LanmanServer", "auto", true);
            AddService(steps, "3 · 保持共享可用（仅账号密码）", "LanmanWorkstation", "auto", true);
            // The policy-sync step carries its own group 7 between the group-3 steps. Run
            // therefore prints the group-3 header a second time for the service restart that
            // follows.
            BuildPolicySync(steps, options);
            steps.Add(new RepairStep
            {
                Group = "3 · 保持共享可用（仅账号密码）",
                Kind = StepKind.Custom,
                Note = "重启共享服务",
                Action = log =>
                {
                    Services.RestartService("LanmanServer", log);
                    Services.RestartService("LanmanWorkstation", log);
                    return true;
                },
            });
        }

        /// <summary>
        /// start is the start-type text passed to Services.SetStartMode, and startNow decides
        /// whether Execute also starts the service.
        /// </summary>
        private static void AddService(List<RepairStep> steps, string group, string name, string start, bool startNow)
        {
            steps.Add(new RepairStep
            {
                Group = group,
                Kind = StepKind.Service,
                ServiceName = name,
                ServiceStart = start,
                StartService = startNow,
            });
        }

        /// <summary>
        /// The int overload leaves IsText false, so Execute writes a DWord through Reg.WriteInt.
        /// </summary>
        private static void AddReg(List<RepairStep> steps, string group, string path, string name, int value, string note)
        {
            steps.Add(new RepairStep
            {
                Group = group,
                Kind = StepKind.Registry,
                Path = path,
                Name = name,
                IntValue = value,
                Note = note,
            });
        }

        /// <summary>
        /// The string overload sets IsText, so Execute writes through Reg.WriteString.
        /// </summary>
        private static void AddReg(List<RepairStep> steps, string group, string path, string name, string value, string note)
        {
            steps.Add(new RepairStep
            {
                Group = group,
                Kind = StepKind.Registry,
                Path = path,
                Name = name,
                TextValue = value,
                IsText = true,
                Note = note,
            });
        }

        /// <summary>真正执行。dryRun 时只列出动作，一个字节都不写。</summary>
        public static RepairResult Run(RepairOptions options, Action<int, int, string> progress, LogSink mirror = null)
        {
            // CollectingLog keeps every entry for the result and forwards each one to mirror when
            // given. The plan is built first so the opening lines can state the step count.
            var log = new CollectingLog { Mirror = mirror };
            var result = new RepairResult();
            List<RepairStep> plan = BuildPlan(options);

            log.Head("开始" + options.ModeText + (options.DryRun ? "（预演，不会真正修改系统）" : string.Empty));
            log.Info("计划动作 " + plan.Count + " 项");

            // Dry runs skip the rights check because they change nothing. Without rights, the run
            // stops with one failure and the log is still written to disk.
            if (!Native.IsAdministrator && !options.DryRun)
            {
                log.Error("需要管理员权限才能修改共享设置，请用“以管理员身份运行”。");
                result.Failed = 1;
                PersistLog(log, result, options);
                result.Log = log.Entries.ToList();
                return result;
            }

            if (!options.DryRun)
            {
                // The backup is made from the plan before any step runs. If saving returns no
                // path, the run stops with nothing changed.
                BackupFile snapshot = CreateBackup(plan, options);
                result.BackupPath = BackupStore.Save(snapshot);
                if (string.IsNullOrEmpty(result.BackupPath))
                {
                    log.Warn("备份失败，已中止修复（没有备份就不改系统）");
                    result.Failed = 1;
                    PersistLog(log, result, options);
                    result.Log = log.Entries.ToList();
                    return result;
                }
                log.Success("已备份当前设置：" + result.BackupPath);
            }

            string lastGroup = null;
            int index = 0;
            foreach (RepairStep step in plan)
            {
                index++;
                // A header is logged whenever the group differs from the previous step's group. A
                // group interrupted by another group therefore gets a second header.
                if (!string.IsNullOrEmpty(step.Group) && !string.Equals(step.Group, lastGroup, StringComparison.Ordinal))
                {
                    lastGroup = step.Group;
                    log.Head(lastGroup);
                }
                // progress receives the 1-based step number, the total and a short description
                // before the step runs.
                if (progress != null) progress(index, plan.Count, Describe(step));
                bool ok;
                try
                {
                    // An exception from a step is logged and counted as a failure, and the
                    // remaining steps still run.
                    ok = Execute(step, options.DryRun, log);
                }
                catch (Exception ex)
                {
                    log.Error("执行失败 " + Describe(step) + "：" + ex.Message);
                    ok = false;
                }
                // In a dry run every step returns true, so Changed equals the plan size.
                if (ok) result.Changed++;
                else result.Failed++;
            }

            // Success requires zero failures.
            result.Success = result.Failed == 0;
            // Only the sharing modes with file sharing on plan the SMB1 step.
            bool smb1 = options.EnableSmb1 && options.FixFileSharing && options.Mode != RepairMode.Harden;
            if (result.Success)
            {
                if (smb1)
                    log.Success("修复完成，设置已写入。启用了 SMB1，这一项需要重启一次才完全生效。");
                else
                    log.Success("修复完成，服务已重启、防火墙规则已生效，不需要重启电脑。");
            }
            else
            {
                log.Warn("修复完成，但有 " + result.Failed + " 项未成功，请看上面的错误行。");
            }
            // A reboot is flagged only for a real run that enabled SMB1.
            result.NeedsReboot = !options.DryRun && smb1;
            // PersistLog runs before the entries are copied, so its saved-file or write-failure
            // line is part of result.Log.
            PersistLog(log, result, options);
            result.Log = log.Entries.ToList();
            return result;
        }

        /// <summary>
        /// 把这一次修复的完整记录落到日志目录。
        /// 预演（dryRun）不会动系统，也不落盘。
        /// 写失败不影响修复本身；失败原因只进内存日志，绝不弹窗打断。
        /// </summary>
        private static void PersistLog(CollectingLog log, RepairResult result, RepairOptions options)
        {
            // Writes a header block with host, user, rights, OS, mode, counts and backup path,
            // followed by the plain-text log.
            if (options != null && options.DryRun) return;
            try
            {
                Directory.CreateDirectory(AppLog.LogDirectory);
                var sb = new StringBuilder();
                sb.AppendLine("=== 局域网共享修复工具 · 修复日志 ===");
                sb.AppendLine("时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.AppendLine("主机：" + Environment.MachineName + "    用户：" + Environment.UserName);
                sb.AppendLine("版权：四川莱盛科技有限公司");
                sb.AppendLine("权限：" + Native.IntegrityText + "（管理员=" + Native.IsAdministrator + "）");
                sb.AppendLine("系统：" + Environment.OSVersion.VersionString);
                sb.AppendLine("方案：" + options.ModeText + (options.DryRun ? "（预演）" : string.Empty));
                sb.AppendLine("结果：changed=" + result.Changed + " failed=" + result.Failed
                    + " success=" + result.Success);
                sb.AppendLine("备份：" + (string.IsNullOrEmpty(result.BackupPath) ? "(未生成)" : result.BackupPath));
                sb.AppendLine(new string('-', 64));
                sb.Append(log.ToPlainText());

                string content = sb.ToString();
                // The timestamp has second resolution and uses the yyyyMMdd-HHmmss pattern in the
                // file name.
                string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                string file = Path.Combine(AppLog.LogDirectory, "repair-" + stamp + ".log");
                // Both files are written as UTF-8 without a byte order mark.
                File.WriteAllText(file, content, new UTF8Encoding(false));
                // latest-repair.log 永远指向最近一次，现场让用户直接找这个文件就行。
                File.WriteAllText(Path.Combine(AppLog.LogDirectory, "latest-repair.log"),
                    content, new UTF8Encoding(false));
                log.Info("完整日志已保存：" + file);
            }
            catch (Exception ex)
            {
                log.Warn("日志写入失败：" + ex.Message);
            }
        }

        private static string Describe(RepairStep step)
        {
            // Short labels for progress and error lines. Custom steps use their note, or a generic
            // label when it is empty.
            switch (step.Kind)
            {
                case StepKind.Registry:
                    return "注册表 " + step.Name;
                case StepKind.Service:
                    return "服务 " + step.ServiceName;
                case StepKind.FirewallRule:
                    return "防火墙 " + step.Rule.Name;
                default:
                    return string.IsNullOrEmpty(step.Note) ? "自定义操作" : step.Note;
            }
        }

        private static bool Execute(RepairStep step, bool dryRun, LogSink log)
        {
            // Each kind has a dry-run branch that only logs and returns true, followed by the real
            // action.
            switch (step.Kind)
            {
                case StepKind.Registry:
                    if (dryRun)
                    {
                        log.Info("[预演] 将写入 " + Reg.Shorten(step.Path) + "\\" + step.Name + " = "
                            + (step.IsText ? step.TextValue : step.IntValue.ToString())
                            + (string.IsNullOrEmpty(step.Note) ? string.Empty : "（" + step.Note + "）"));
                        return true;
                    }
                    // IsText selects the string writer; otherwise IntValue is written as a DWord.
                    return step.IsText
                        ? Reg.WriteString(step.Path, step.Name, step.TextValue, step.Note, log)
                        : Reg.WriteInt(step.Path, step.Name, step.IntValue, step.Note, log);

                case StepKind.Service:
                    if (dryRun)
                    {
                        log.Info("[预演] 将把服务 " + step.ServiceName + " 设为 " + step.ServiceStart
                            + (step.StartService ? " 并启动" : string.Empty));
                        return true;
                    }
                    bool ok = Services.SetStartMode(step.ServiceName, step.ServiceStart, log);
                    // &= still calls StartService when setting the start type failed, and the step
                    // succeeds only if both succeed.
                    if (step.StartService) ok &= Services.StartService(step.ServiceName, log);
                    return ok;

                case StepKind.FirewallRule:
                    if (dryRun)
                    {
                        log.Info("[预演] 将放行 " + step.Rule.Protocol + " " + step.Rule.LocalPorts
                            + "（" + step.Rule.Description + "）");
                        return true;
                    }
                    return FirewallManager.AddRule(step.Rule, log);

                default:
                    if (dryRun)
                    {
                        log.Info("[预演] 将执行：" + step.Note);
                        return true;
                    }
                    // A custom step without an Action counts as success.
                    return step.Action == null || step.Action(log);
            }
        }

        private static BackupFile CreateBackup(List<RepairStep> plan, RepairOptions options)
        {
            // Snapshots the current state of every registry value, service start type and firewall
            // rule that the plan touches, once each.
            var backup = new BackupFile { Mode = options.ModeText, Note = "修复前自动备份" };

            var seenReg = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var seenService = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var seenRule = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Custom steps are not snapshotted by this switch. The SMB1 value and the Guest
            // account state are recorded separately below.
            foreach (RepairStep step in plan)
            {
                switch (step.Kind)
                {
                    case StepKind.Registry:
                        // The key is "path|name" compared ignoring case, so a value planned twice
                        // is snapshotted once, before any change.
                        string key = step.Path + "|" + step.Name;
                        if (seenReg.Add(key)) backup.Values.Add(Reg.Read(step.Path, step.Name));
                        break;
                    case StepKind.Service:
                        if (seenService.Add(step.ServiceName))
                        {
                            // A service whose start type cannot be read is left out of the backup.
                            int? start = Services.GetStartMode(step.ServiceName);
                            if (start.HasValue)
                                backup.Services.Add(new ServiceSnapshot { Name = step.ServiceName, StartMode = start.Value });
                        }
                        break;
                    case StepKind.FirewallRule:
                        // Only whether the rule already existed is recorded.
                        if (seenRule.Add(step.Rule.Name))
                            backup.FirewallRules.Add(new FirewallRuleSnapshot
                            {
                                Name = step.Rule.Name,
                                Existed = FirewallManager.RuleExists(step.Rule.Name),
                            });
                        break;
                }
            }

            // 单独备份注册表里的 SMB1 值。
            RegValueSnapshot smb1 = Reg.Read(@"HKLM\SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "SMB1");
            backup.Smb1ValueExisted = smb1.Existed;
            // SMB1 text that is not an integer leaves Smb1Value unset while Smb1ValueExisted stays
            // true.
            if (smb1.Existed && int.TryParse(smb1.Value, out int smb1Value)) backup.Smb1Value = smb1Value;

            LocalUserInfo guest = AccountPolicy.GetUser("Guest");
            // Guest's disabled state is recorded only if the account exists.
            if (guest.Exists) backup.GuestWasDisabled = guest.Disabled;

            return backup;
        }

        private static bool RepairNetBios(LogSink log)
        {
            // NetbiosOptions = 2 表示禁用了 NetBIOS，
            // 旧式 \\计算机名\共享 会直接找不到。
            List<string> keys = Reg.GetSubKeyNames(@"HKLM\SYSTEM\CurrentControlSet\Services\NetBT\Parameters\Interfaces");
            int fixedCount = 0;
            const string iface = @"HKLM\SYSTEM\CurrentControlSet\Services\NetBT\Parameters\Interfaces\";
            foreach (string key in keys)
            {
                // Only interface subkeys starting with Tcpip_ are checked. A value of 2 is set to
                // 0 and other values are left alone. Write results are not checked, the count
                // rises even if a write failed, and the step always returns true.
                if (!key.StartsWith("Tcpip_", StringComparison.OrdinalIgnoreCase)) continue;
                int? options = Reg.ReadInt(iface + key, "NetbiosOptions");
                if (options.HasValue && options.Value == 2)
                {
                    Reg.WriteInt(iface + key, "NetbiosOptions", 0, "恢复 NetBIOS over TCP/IP", log);
                    fixedCount++;
                }
            }
            if (fixedCount == 0) log.Info("未发现被禁用的 NetBIOS 网卡");
            return true;
        }
    }
}
