/*
 * Runs a headless self-check and writes a plain-text report. The report covers environment and
 * token details, the full Diagnostics report and dry runs of the three repair modes. With --policy
 * it adds a policy round trip, and for non-administrators a live repair call that must change
 * nothing. Each stage returns 0 or 2, and these are OR-ed into one code that only decides whether
 * the report ends with SELFTEST OK or SELFTEST FAILED. The report goes to the --out: path, or else
 * to a fixed file in the temp folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace ShareFix.Core
{
    /// <summary>
    /// 无界面自检（参数：[--out:路径] [--policy]）。
    /// 所有探测都只读；加 --policy 时会做一次“策略库写入”往返测试：
    /// 把策略库里现有的值原样重新写进本地安全策略库（secedit /configure），
    /// 再回读比对，以此验证“同步到策略库”这条链路确实有效。
    /// </summary>
    internal static class SelfTest
    {
        public static void Run(string[] args)
        {
            // Resolved before anything else so the report has a destination even if a later stage
            // throws.
            string outPath = ResolveOutputPath(args);
            var sb = new StringBuilder();
            var sw = Stopwatch.StartNew();
            // Stages return only 0 or 2, so OR-ing keeps code at 0 until a stage fails and at 2
            // after that.
            int code = 0;
            try
            {
                sb.AppendLine("=== 局域网共享修复工具 自检 ===");
                sb.AppendLine("时间: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.AppendLine("管理员: " + Native.IsAdministrator + "（" + Native.IntegrityText + "）");
                sb.AppendLine("64 位系统: " + Native.Is64BitOperatingSystem + " / 进程: " + Native.Is64BitProcess);
                AppendTokenProbe(sb);
                sb.AppendLine("数据目录: " + AppLog.DataDirectory);

                sb.AppendLine();
                sb.AppendLine("--- 检测 ---");
                // The progress callback is empty because the report is read only after
                // Diagnostics.Run returns.
                CheckReport report = Diagnostics.Run(delegate(CheckProgress progress) { });
                sb.AppendLine("主机: " + report.Machine.OsSummary);
                sb.AppendLine("标识: " + report.Machine.IdentitySummary);
                sb.AppendLine("网络: " + string.Join(", ", report.Machine.IPv4Addresses.ToArray()));
                sb.AppendLine("位置: " + report.Machine.NetworkCategory);
                sb.AppendLine("汇总: 正常 " + report.OkCount + " / 提醒 " + report.WarnCount + " / 异常 " + report.FailCount + " / 信息 " + report.InfoCount);
                sb.AppendLine("结论: " + report.OverallText);
                sb.AppendLine();
                foreach (CheckItem item in report.Items)
                {
                    sb.AppendLine(string.Format(
                        "[{0}] {1} | {2} | 当前: {3} | 建议: {4}",
                        item.OutcomeText, item.Category, item.Name, item.Current, item.Advice));
                }

                sb.AppendLine();
                sb.AppendLine("--- 预演：免密共享 ---");
                code |= RunDryRun(RepairMode.GuestFree, sb);
                sb.AppendLine();
                sb.AppendLine("--- 预演：账号密码共享 ---");
                code |= RunDryRun(RepairMode.AccountClassic, sb);
                sb.AppendLine();
                sb.AppendLine("--- 预演：安全加固 ---");
                code |= RunDryRun(RepairMode.Harden, sb);

                // Only a standalone --policy argument enables the round trip, because that stage
                // runs secedit /configure on the live policy database.
                if (HasArg(args, "--policy"))
                {
                    sb.AppendLine();
                    code |= RunPolicyWriteTest(sb);
                }

                sb.AppendLine();
                sb.AppendLine();
                sw.Stop();
                sb.AppendLine();
                // Without admin rights the real repair path runs with DryRun false, and any
                // Changed count above zero fails the self-test with code 2.
                if (!Native.IsAdministrator)
                {
                    // 非管理员场景：确认真实修复路径不会做任何修改
                    var liveOpts = new RepairOptions { Mode = RepairMode.GuestFree, DryRun = false };
                    RepairResult live = RepairEngine.Run(liveOpts, null, null);
                    sb.AppendLine("权限保护测试：changed=" + live.Changed + " failed=" + live.Failed + " success=" + live.Success);
                    if (live.Changed > 0)
                    {
                        sb.AppendLine("!! 非管理员下不应该有任何修改");
                        code = 2;
                    }
                }
                sb.AppendLine("耗时: " + sw.ElapsedMilliseconds + " ms");
                sb.AppendLine(code == 0 ? "SELFTEST OK" : "SELFTEST FAILED");
            }
            catch (Exception e)
            {
                // e.ToString() includes the exception type and stack trace; the report is still
                // written below.
                sb.AppendLine("SELFTEST EXCEPTION: " + e);
                code = 2;
            }

            try
            {
                // Written as UTF-8 without a BOM. If this fails, for example on a bad path, the
                // report goes to the temp-folder default instead, and if that also fails the
                // report is silently lost.
                File.WriteAllText(outPath, sb.ToString(), new UTF8Encoding(false));
            }
            catch
            {
                try
                {
                    File.WriteAllText(Path.Combine(Path.GetTempPath(), "LanShareFix-selftest.txt"), sb.ToString(), new UTF8Encoding(false));
                }
                catch
                {
                }
            }
        }

        private static void AppendTokenProbe(StringBuilder builder)
        {
            // 用 whoami /groups 看令牌里的完整性标签，诊断“管理员但实际是 Medium”这一类问题
            try
            {
                // whoami /groups runs with a 15-second timeout. Only the first output line
                // containing "S-1-16" is copied, and nothing is added if no line matches.
                ProcessOutput groups = ProcessRunner.RunSystem("whoami.exe", "/groups", 15000);
                foreach (string line in groups.StdOut.Split('\n'))
                {
                    if (line.IndexOf("S-1-16", StringComparison.Ordinal) >= 0)
                    {
                        builder.AppendLine("系统报告的令牌标签: " + line.Trim());
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                builder.AppendLine("令牌探测失败: " + e.Message);
            }
        }

        /// <summary>
        /// A whole argument must match, ignoring case; "--policy=yes" would not count.
        /// </summary>
        private static bool HasArg(string[] args, string value)
        {
            if (args == null)
            {
                return false;
            }
            foreach (string a in args)
            {
                if (string.Equals(a, value, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 把策略库里现有的 LSA 值原样写回本地安全策略库，再回读比对。
        /// 回写的是“当前值本身”，所以不会改变任何实际行为，只验证链路确实写得进去。
        /// </summary>
        private static int RunPolicyWriteTest(StringBuilder builder)
        {
            builder.AppendLine("--- 本地安全策略写入测试（同值回写，不改变行为）---");
            // A skip returns 0, so a non-admin run with --policy can still end OK.
            if (!Native.IsAdministrator)
            {
                builder.AppendLine("跳过：需要管理员权限");
                return 0;
            }

            // This export supplies both the printed policy column and the values written back;
            // Compare below performs its own separate export.
            var before = SecurityPolicy.ReadCurrentValues();
            if (before == null)
            {
                builder.AppendLine("!! 无法导出本地安全策略");
                return 2;
            }
            builder.AppendLine("策略库中读取到 " + before.Count + " 个注册表值");
            PolicyComparison comparison = SecurityPolicy.Compare();
            builder.AppendLine("--- 注册表 vs 策略库 ---");
            foreach (LsaValueSpec spec in SecurityPolicy.LsaValues)
            {
                int policyValue;
                // A value absent from the registry or from the policy prints as "(无)".
                bool hasPolicy = before.TryGetValue(spec.InfKey, out policyValue);
                int? reg = Reg.ReadInt(spec.RegPath, spec.Name);
                builder.AppendLine("   " + spec.Name + "：注册表="
                    + (reg.HasValue ? reg.Value.ToString() : "(无)") + "，策略="
                    + (hasPolicy ? policyValue.ToString() : "(无)"));
            }
            builder.AppendLine("比对结论：导出=" + comparison.Exported + "，比对 " + comparison.Compared
                + " 项，不一致 " + comparison.Mismatches.Count + " 项");
            foreach (string s in comparison.Mismatches)
            {
                builder.AppendLine("   !! " + s);
            }
            var snapshot = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Only table settings present in the export are written back, so the write never adds
            // a setting the database lacked.
            foreach (LsaValueSpec spec in SecurityPolicy.LsaValues)
            {
                int value;
                if (before.TryGetValue(spec.InfKey, out value))
                {
                    snapshot[spec.InfKey] = value;
                }
            }
            builder.AppendLine("本次回写 " + snapshot.Count + " 项（共享相关的 LSA 设置）");
            // With nothing to write the chain can't be exercised, so this counts as a failure.
            if (snapshot.Count == 0)
            {
                builder.AppendLine("!! 策略库里没有可回写的项，无法验证");
                return 2;
            }

            var log = new CollectingLog();
            // Writes the same values it read and makes no guest-rights change. Apply logs into the
            // collecting sink, and only its Error and Warn entries are copied into the report.
            bool ok = SecurityPolicy.Apply(snapshot, false, log);
            builder.AppendLine("secedit 写入：" + (ok ? "成功" : "失败"));
            foreach (LogEntry e in log.Entries)
            {
                if (e.Level == LogLevel.Error || e.Level == LogLevel.Warn)
                {
                    builder.AppendLine("   " + e.Text);
                }
            }

            // A fresh export after the write; every written key must still be present with the
            // same value.
            var after = SecurityPolicy.ReadCurrentValues();
            if (after == null)
            {
                builder.AppendLine("!! 写入后无法回读");
                return 2;
            }
            int diff = 0;
            foreach (var kv in snapshot)
            {
                int value;
                // Example: nine keys written and one missing afterwards gives diff 1 and a return
                // of 2. A failed Apply also returns 2 even when diff is 0.
                if (!after.TryGetValue(kv.Key, out value) || value != kv.Value)
                {
                    diff++;
                    builder.AppendLine("   !! 值发生变化：" + kv.Key);
                }
            }
            builder.AppendLine("回读差异：" + diff + " 项");
            builder.AppendLine(diff == 0 && ok ? "策略写入链路正常" : "策略写入链路异常");
            return (diff == 0 && ok) ? 0 : 2;
        }

        private static int RunDryRun(RepairMode mode, StringBuilder builder)
        {
            // SMB1 is requested only for GuestFree, and dry runs never change the network
            // category.
            var opts = new RepairOptions
            {
                Mode = mode,
                DryRun = true,
                EnableSmb1 = (mode == RepairMode.GuestFree),
                SetNetworkPrivate = false
            };
            // BuildPlan is called only to print the action count; Run is then called separately
            // with the same options.
            var plan = RepairEngine.BuildPlan(opts);
            builder.AppendLine("计划动作数: " + plan.Count);
            RepairResult result = RepairEngine.Run(opts, null, null);
            // Only Info and Error entries are echoed here; entries at other levels stay out of the
            // report.
            foreach (LogEntry e in result.Log)
            {
                if (e.Level == LogLevel.Info)
                {
                    builder.AppendLine("  " + e.Text);
                }
                else if (e.Level == LogLevel.Error)
                {
                    builder.AppendLine("    !! " + e.Text);
                }
            }
            builder.AppendLine("执行结果: changed=" + result.Changed + " failed=" + result.Failed + " success=" + result.Success);

            // 预演中出现任何错误即视为失败
            int bad = 0;
            // Errors are printed a second time with a prefix and counted, and a single error is
            // enough for code 2.
            foreach (LogEntry e in result.Log)
            {
                if (e.Level == LogLevel.Error)
                {
                    builder.AppendLine("  错误: " + e.Text);
                    bad++;
                }
            }
            return bad == 0 ? 0 : 2;
        }

        /// <summary>
        /// Takes the first --out: argument whose path isn't blank, falling back to the temp file
        /// otherwise. Example: --out:"D:\r\st.txt" gives D:\r\st.txt once the quotes are trimmed,
        /// and D:\r is created.
        /// </summary>
        private static string ResolveOutputPath(string[] args)
        {
            if (args != null)
            {
                foreach (string a in args)
                {
                    if (a != null && a.StartsWith("--out:", StringComparison.OrdinalIgnoreCase))
                    {
                        string path = a.Substring("--out:".Length).Trim('"');
                        if (!string.IsNullOrWhiteSpace(path))
                        {
                            try
                            {
                                string dir = Path.GetDirectoryName(path);
                                if (!string.IsNullOrEmpty(dir))
                                {
                                    // Creation errors are ignored here; the later write then fails
                                    // and Run falls back to the temp-folder file.
                                    Directory.CreateDirectory(dir);
                                }
                            }
                            catch
                            {
                            }
                            return path;
                        }
                    }
                }
            }
            // Same file name as Run's fallback, so a failed custom path and a missing argument
            // both end up at this file.
            return Path.Combine(Path.GetTempPath(), "LanShareFix-selftest.txt");
        }
    }
}
