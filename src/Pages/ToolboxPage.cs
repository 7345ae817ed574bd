/*
 * Builds the toolbox page, a scrolling grid of action cards. Each card is wired to a handler that
 * gathers input through dialogs, checks elevation through the shell for most system-changing
 * actions, runs external commands or Core helpers, and reports the result in a dialog and the
 * shell's status line. Slow actions run on a thread-pool task between SetBusy(true) and
 * SetBusy(false). The SetBusy(false) call sits in finally, so the busy state is cleared even if
 * the work throws, and after the await the dialogs run back on the UI thread. Most changing
 * actions collect messages in a CollectingLog and show its plain text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using ShareFix.Controls;
using ShareFix.Core;

namespace ShareFix.Pages
{
    internal sealed class ToolboxPage : UserControl
    {
        /// <summary>
        /// Host shell for busy state, status text and elevation prompts; every handler dereferences
        /// it without a null check.
        /// </summary>
        private readonly IShell _shell;
        private TableLayoutPanel _grid;

        public ToolboxPage(IShell shell)
        {
            _shell = shell;
            BackColor = Theme.Background;
            Padding = new Padding(16, 12, 16, 12);
            BuildUi();
        }

        private void BuildUi()
        {
            // The holder scrolls while the grid is docked to the top at a fixed height, so a short
            // window gets a scrollbar instead of squeezed rows.
            Panel holder = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Background };
            // Height is seven 104-pixel rows plus 12 pixels, i.e. 740, and must stay in step with
            // RowCount and the row-style loop if cards are added.
            _grid = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 104 * 7 + 12,
                BackColor = Theme.Background,
                ColumnCount = 2,
                RowCount = 7,
                AutoSize = false,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            _grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            _grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            // Absolute row styles keep every card row at 104 pixels whatever the grid's height.
            for (int i = 0; i < 7; i++) _grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 104f));

            // Add takes the row first and the column second; each row pairs two related actions.
            Add(0, 0, "测试共享连通性", "输入对方的 IP 或计算机名，依次测试 ICMP、445/139 端口和共享枚举。", TestConnectivity);
            Add(0, 1, "查看本机共享信息", "一次性列出本机共享文件夹、共享打印机和所有 IPv4 地址，方便报给同事。", ShowLocalInfo);

            Add(1, 0, "一键共享本机打印机", "把默认打印机共享出去，自动处理共享名并打开防火墙端口。", ShareDefaultPrinter);
            Add(1, 1, "连接共享打印机", "输入 \\\\对方IP\\共享名 直接连接对方共享的打印机。", ConnectPrinter);

            Add(2, 0, "重启共享服务", "重启 Server / Workstation 服务，让刚改过的设置立刻生效。", RestartSharing);
            Add(2, 1, "清理网络连接与凭据", "断开所有映射的网络驱动器，并列出已保存的 Windows 凭据。", ClearConnections);

            Add(3, 0, "关闭隧道适配器", "关闭 Teredo / ISATAP / 6to4，减少无关的虚拟网卡，避免拖慢网络列表。", DisableTunnels);
            Add(3, 1, "开启隧道适配器", "恢复 Teredo / ISATAP / 6to4 为系统默认状态。", EnableTunnels);

            Add(4, 0, "校准系统时间", "与时间服务器同步。时间偏差过大会导致共享认证失败。", SyncTime);
            Add(4, 1, "清空打印队列", "停掉打印服务并清空卡住的打印任务，用于打印机一直“正在打印”。", ClearPrintQueue);

            Add(5, 0, "重置网络栈", "重置 Winsock 和 TCP/IP 并清理 DNS 缓存，需要重启电脑。", ResetNetworkStack);
            Add(5, 1, "打开网络和共享中心", "打开 Windows 自带的网络和共享中心，方便手动改网络位置。", OpenNetworkCenter);

            Add(6, 0, "打开备份与日志目录", "查看每次修复前的自动备份和运行日志。", OpenDataFolder);
            Add(6, 1, "关于本工具", "版本信息与各项修复对应的注册表位置说明。", ShowAbout);

            holder.Controls.Add(_grid);
            Controls.Add(holder);
        }

        /// <summary>
        /// Each card fills its cell with a 3-pixel margin, and the handler runs when the card
        /// raises Execute.
        /// </summary>
        private void Add(int row, int column, string title, string description, EventHandler handler)
        {
            ToolCard card = new ToolCard
            {
                Title = title,
                Description = description,
                Dock = DockStyle.Fill,
                Margin = new Padding(3)
            };
            card.Execute += handler;
            // TableLayoutPanel.Controls.Add takes the column before the row, the reverse of this
            // method's parameters.
            _grid.Controls.Add(card, column, row);
        }

        private async void TestConnectivity(object sender, EventArgs e)
        {
            string host = Dialogs.Ask(FindForm(), "测试共享连通性", "输入对方的 IP 或计算机名：", "", "例如 192.168.1.10 或 PC-OFFICE01");
            if (string.IsNullOrWhiteSpace(host)) return;
            // Leading backslashes are removed, so input such as \\PC-OFFICE01 becomes PC-OFFICE01
            // before it is placed into commands.
            host = host.Trim().TrimStart('\\');
            // The host is embedded in the ping and net view command lines, so quotes, shell
            // metacharacters, spaces and tabs are refused up front.
            if (host.IndexOfAny(new[] { '"', '&', '|', '<', '>', '^', ' ', '\t' }) >= 0)
            {
                Dialogs.Info(FindForm(), "地址中含有无效字符。", "提示");
                return;
            }
            _shell.SetBusy(true, "正在测试 " + host + "…");
            try
            {
                // The probes can take many seconds, so they run on a thread-pool thread; the
                // report dialog appears after the await, back on the UI thread.
                string report = await System.Threading.Tasks.Task.Run<string>(() => BuildConnectivityReport(host));
                Dialogs.ShowText(FindForm(), "连通性测试 · " + host, report);
                _shell.SetStatus("连通性测试完成：" + host);
            }
            finally
            {
                _shell.SetBusy(false, null);
            }
        }

        /// <summary>
        /// Runs off the UI thread and only returns text, without touching any control.
        /// </summary>
        private static string BuildConnectivityReport(string host)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("目标：" + host);
            sb.AppendLine(new string('-', 60));
            // Two echo requests with a 1000 ms wait each, under a 12-second cap on the process; a
            // failed ping is reported as inconclusive because the host may just block ICMP.
            bool ping = ProcessRunner.RunSystem("ping.exe", "-n 2 -w 1000 \"" + host + "\"", 12000).Success;
            sb.AppendLine("ICMP 回显：" + (ping ? "通" : "不通（也可能只是禁 ping，不影响共享）"));
            bool smb = NetInfo.TestTcp(host, 445, 1500);
            bool nb = NetInfo.TestTcp(host, 139, 1500);
            sb.AppendLine("TCP 445（SMB）：" + (smb ? "通" : "不通"));
            sb.AppendLine("TCP 139（NetBIOS）：" + (nb ? "通" : "不通"));
            sb.AppendLine();
            // Either port answering within 1500 ms is enough to judge SMB reachable; for example,
            // 445 closed but 139 open still takes this branch.
            if (smb || nb)
            {
                sb.AppendLine("判断：对端 SMB 端口是开的，共享服务正常。");
                sb.AppendLine("如果仍然打不开共享，问题多半在账号/策略一侧（来宾未启用、来宾登录被禁止、权限不足）。");
            }
            else
            {
                sb.AppendLine("判断：对端 SMB 端口不通。可能原因：");
                sb.AppendLine("  1. 对方防火墙没有放行文件和打印机共享");
                sb.AppendLine("  2. 对方 Server 服务未启动");
                sb.AppendLine("  3. IP 不对 / 不在同一网段 / 对方关机");
            }
            sb.AppendLine();
            sb.AppendLine(new string('-', 60));
            // net view runs whatever the port results were, and its combined output is shown
            // verbatim, even when it is an error message.
            ProcessOutput view = ProcessRunner.Net("view \\\\" + host, 20000);
            sb.AppendLine("共享列表（net view）：");
            sb.AppendLine(string.IsNullOrWhiteSpace(view.Combined) ? "(无输出)" : view.Combined);
            return sb.ToString();
        }

        private void ShowLocalInfo(object sender, EventArgs e)
        {
            StringBuilder sb = new StringBuilder();
            // Collected synchronously, so the UI thread waits while machine, share and printer
            // data are gathered.
            MachineInfo info = NetInfo.Get(true);
            sb.AppendLine("计算机名：" + info.ComputerName);
            sb.AppendLine("工作组：" + info.Workgroup);
            sb.AppendLine("系统：" + info.OsSummary);
            sb.AppendLine("当前用户：" + info.UserName + (info.IsAdministrator ? "（管理员）" : "（普通权限）"));
            sb.AppendLine("网络位置：" + info.NetworkCategory);
            sb.AppendLine("IPv4：" + string.Join(" / ", info.IPv4Addresses.ToArray()));
            sb.AppendLine();
            sb.AppendLine("【共享文件夹】");
            foreach (ShareEntry share in ShareManager.ListShares()) sb.AppendLine("  " + share.Name + "  [" + share.TypeText + "]  " + share.Path);
            sb.AppendLine();
            sb.AppendLine("【打印机】");
            foreach (PrinterEntry printer in PrinterSupport.ListPrinters()) sb.AppendLine("  " + printer.Name + (printer.Shared ? "  共享名=" + printer.ShareName : "  (未共享)") + (printer.Offline ? "  [脱机]" : string.Empty));
            Dialogs.ShowText(FindForm(), "本机共享信息", sb.ToString());
        }

        private void ShareDefaultPrinter(object sender, EventArgs e)
        {
            // Returns at once when EnsureElevated reports false; nothing is listed or changed
            // before elevation.
            if (!_shell.EnsureElevated("共享打印机")) return;
            List<PrinterEntry> printers = PrinterSupport.ListPrinters();
            if (printers.Count == 0)
            {
                Dialogs.Info(FindForm(), "本机没有安装打印机。", "提示");
                return;
            }
            // The default printer is preferred, and the first listed one is used when none is
            // flagged; printers[0] cannot be out of range because an empty list returned above.
            PrinterEntry target = printers.FirstOrDefault(p => p.IsDefault) ?? printers[0];
            if (target.Shared)
            {
                Dialogs.Info(FindForm(), "打印机「" + target.Name + "」已经共享为：" + target.ShareName, "提示");
                return;
            }
            // SharePage proposes the share name, and the confirmation shows the exact UNC path
            // other machines will use.
            string shareName = SharePage.SuggestShareNameFor(target.Name);
            if (!Dialogs.Confirm(FindForm(), "将共享打印机：\n\n" + target.Name + "\n共享名：" + shareName + "\n\n其它电脑用 \\\\" + Environment.MachineName + "\\" + shareName + " 连接。确定继续吗？", "共享打印机")) return;
            CollectingLog log = new CollectingLog();
            if (PrinterSupport.SharePrinter(target.Name, shareName, log))
            {
                // The spooler check runs only after a successful share and adds its messages to
                // the same log.
                PrinterSupport.EnsureSpooler(log);
                Dialogs.Info(FindForm(), "共享成功。\n\n其它电脑连接地址：\\\\" + Environment.MachineName + "\\" + shareName, "提示");
                _shell.SetStatus("已共享打印机：" + shareName);
            }
            else
            {
                Dialogs.Info(FindForm(), "共享失败：\n\n" + log.ToPlainText(), "提示");
            }
        }

        private void ConnectPrinter(object sender, EventArgs e)
        {
            string path = Dialogs.Ask(FindForm(), "连接共享打印机", "输入共享打印机路径：", "\\\\192.168.1.5\\HP1020", "格式 \\\\对方IP\\共享名");
            if (string.IsNullOrWhiteSpace(path)) return;
            // The path is asked for before elevation, so a cancelled prompt returns without any
            // elevation request.
            if (!_shell.EnsureElevated("连接共享打印机")) return;
            CollectingLog log = new CollectingLog();
            bool ok = PrinterSupport.ConnectNetworkPrinter(path, log);
            Dialogs.Info(FindForm(), (ok ? "连接成功。\n\n" : "连接失败。\n\n") + log.ToPlainText(), "提示");
            _shell.SetStatus(ok ? "已连接 " + path : "连接失败");
        }

        private async void RestartSharing(object sender, EventArgs e)
        {
            if (!_shell.EnsureElevated("重启共享服务")) return;
            _shell.SetBusy(true, "正在重启共享服务…");
            CollectingLog log = new CollectingLog();
            try
            {
                // The three services restart one after another in this order: Server, Workstation,
                // then Spooler.
                await System.Threading.Tasks.Task.Run(() =>
                {
                    Services.RestartService("LanmanServer", log);
                    Services.RestartService("LanmanWorkstation", log);
                    Services.RestartService("Spooler", log);
                });
                Dialogs.Info(FindForm(), "共享服务已重启。\n\n" + log.ToPlainText(), "提示");
                _shell.SetStatus("共享服务已重启");
            }
            finally
            {
                _shell.SetBusy(false, null);
            }
        }

        private void ClearConnections(object sender, EventArgs e)
        {
            StringBuilder sb = new StringBuilder();
            // The current net use list is captured before the confirmation, so the report shows
            // what existed even if the user declines.
            ProcessOutput before = ProcessRunner.Net("use", 15000);
            sb.AppendLine("当前映射的网络连接：");
            sb.AppendLine(string.IsNullOrWhiteSpace(before.Combined) ? "(无)" : before.Combined);
            sb.AppendLine();
            if (Dialogs.Confirm(FindForm(), "将断开本机所有映射的网络驱动器和 IPC 连接（不改动对方任何设置）。\n\n确定继续吗？", "清理网络连接"))
            {
                // The /y switch answers net use's own prompt, so every connection is removed
                // without further questions; the result is not checked.
                ProcessRunner.Net("use * /delete /y", 20000);
                sb.AppendLine("已断开所有网络连接。");
                _shell.SetStatus("已断开网络连接");
            }
            // Saved credentials are only listed here, never deleted.
            ProcessOutput creds = ProcessRunner.RunSystem("cmdkey.exe", "/list", 15000);
            sb.AppendLine();
            sb.AppendLine("已保存的 Windows 凭据（如需删除请到「控制面板 → 凭据管理器」）：");
            sb.AppendLine(string.IsNullOrWhiteSpace(creds.Combined) ? "(无)" : creds.Combined);
            Dialogs.ShowText(FindForm(), "网络连接与凭据", sb.ToString());
        }

        private void DisableTunnels(object sender, EventArgs e)
        {
            if (!_shell.EnsureElevated("关闭隧道适配器")) return;
            CollectingLog log = new CollectingLog();
            ToggleTunnels(false, log);
            Dialogs.Info(FindForm(), log.ToPlainText(), "提示");
            _shell.SetStatus("已关闭隧道适配器");
        }

        private void EnableTunnels(object sender, EventArgs e)
        {
            if (!_shell.EnsureElevated("开启隧道适配器")) return;
            CollectingLog log = new CollectingLog();
            ToggleTunnels(true, log);
            Dialogs.Info(FindForm(), log.ToPlainText(), "提示");
            _shell.SetStatus("已恢复隧道适配器为默认状态");
        }

        private static void ToggleTunnels(bool enable, LogSink log)
        {
            // Each of the three tunnel interfaces gets its own netsh call, so one failure does not
            // stop the others.
            string[] names = { "teredo", "isatap", "6to4" };
            foreach (string name in names)
            {
                // Enabling sets the state to default rather than enabled, which hands each tunnel
                // back to the system's default behaviour.
                string value = enable ? "default" : "disabled";
                ProcessOutput output = ProcessRunner.Netsh("interface " + name + " set state " + value, 15000);
                // A failed command is logged as information, not as an error, because some Windows
                // versions no longer have the interface.
                if (output.Success) log.Change(name + "：" + (enable ? "已恢复默认" : "已关闭"));
                else log.Info(name + "：当前系统不支持或命令无返回（部分版本已移除 " + name + "）");
            }
            // The closing success message is logged even when every netsh call failed.
            if (enable) log.Success("隧道适配器已恢复。若仍显示虚拟网卡，重启电脑后会消失。");
            else log.Success("隧道适配器已关闭，可减少「网络连接」里一堆无关网卡。");
        }

        private async void SyncTime(object sender, EventArgs e)
        {
            if (!_shell.EnsureElevated("校准系统时间")) return;
            _shell.SetBusy(true, "正在同步时间…");
            CollectingLog log = new CollectingLog();
            try
            {
                await System.Threading.Tasks.Task.Run(() =>
                {
                    // The time service is set to automatic start and started before any w32tm
                    // call, since the resync needs it running.
                    Services.SetStartMode("W32Time", "auto", log);
                    Services.StartService("W32Time", log);
                    // A forced resync is tried first; only when it fails is a manual list of three
                    // time servers configured and the resync repeated, and that second result is
                    // not checked.
                    ProcessOutput resync = ProcessRunner.RunSystem("w32tm.exe", "/resync /force", 40000);
                    if (!resync.Success)
                    {
                        log.Info("直接同步失败，正在设置时间服务器…");
                        ProcessRunner.RunSystem("w32tm.exe", "/config /manualpeerlist:\"ntp.aliyun.com,ntp.tencent.com,time.windows.com\" /syncfromflags:manual /reliable:no /update", 40000);
                        ProcessRunner.RunSystem("w32tm.exe", "/resync /force", 40000);
                    }
                    // The status query's combined output is logged only when it produced standard
                    // output.
                    ProcessOutput status = ProcessRunner.RunSystem("w32tm.exe", "/query /status", 20000);
                    log.Info("当前时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    if (!string.IsNullOrWhiteSpace(status.StdOut)) log.Info(status.Combined);
                });
                Dialogs.Info(FindForm(), "时间同步已执行。\n\n" + log.ToPlainText(), "提示");
                _shell.SetStatus("时间同步完成");
            }
            finally
            {
                _shell.SetBusy(false, null);
            }
        }

        private async void ClearPrintQueue(object sender, EventArgs e)
        {
            if (!_shell.EnsureElevated("清空打印队列")) return;
            // Confirmation comes after the elevation check, so a user who declines elevation is
            // never asked.
            if (!Dialogs.Confirm(FindForm(), "将停止打印服务、删除所有未完成的打印任务，然后重新启动服务。\n\n确定继续吗？", "清空打印队列")) return;
            _shell.SetBusy(true, "正在清空打印队列…");
            CollectingLog log = new CollectingLog();
            try
            {
                // PrinterSupport.ClearPrintQueue does the stop, delete and restart work off the UI
                // thread and writes into the shared log.
                await System.Threading.Tasks.Task.Run(() => PrinterSupport.ClearPrintQueue(log));
                Dialogs.Info(FindForm(), log.ToPlainText(), "提示");
                _shell.SetStatus("打印队列已清空");
            }
            finally
            {
                _shell.SetBusy(false, null);
            }
        }

        private async void ResetNetworkStack(object sender, EventArgs e)
        {
            if (!_shell.EnsureElevated("重置网络栈")) return;
            if (!Dialogs.Confirm(FindForm(), "将执行：\n\n· netsh winsock reset\n· netsh int ip reset\n· ipconfig /flushdns\n\n这会清除网络适配器的高级设置，需要重启电脑才生效。确定继续吗？", "重置网络栈")) return;
            _shell.SetBusy(true, "正在重置网络栈…");
            CollectingLog log = new CollectingLog();
            try
            {
                bool ok = await System.Threading.Tasks.Task.Run(() =>
                {
                    log.Change("重置 Winsock…");
                    // Winsock is reset before TCP/IP; the non-short-circuit &= still runs the
                    // second reset when the first fails, and done is true only if both succeed.
                    bool done = ProcessRunner.Netsh("winsock reset", 40000).Success;
                    log.Change("重置 TCP/IP…");
                    done &= ProcessRunner.Netsh("int ip reset", 40000).Success;
                    log.Change("刷新 DNS 缓存…");
                    // The DNS flush result is ignored and does not affect done.
                    ProcessRunner.RunSystem("ipconfig.exe", "/flushdns", 20000);
                    if (done) log.Success("重置完成，请重启电脑。");
                    else log.Error("重置未成功，命令返回了错误。");
                    return done;
                });
                Dialogs.Info(FindForm(), log.ToPlainText(), "提示");
                _shell.SetStatus(ok ? "网络栈已重置，请重启电脑" : "网络栈重置未成功");
            }
            finally
            {
                _shell.SetBusy(false, null);
            }
        }

        private void OpenNetworkCenter(object sender, EventArgs e)
        {
            try
            {
                // Opens the Network and Sharing Center by its canonical Control Panel name; a
                // launch failure is shown in a dialog instead of being thrown.
                System.Diagnostics.Process.Start("control.exe", "/name Microsoft.NetworkAndSharingCenter");
            }
            catch (Exception ex)
            {
                Dialogs.Info(FindForm(), "打开失败：" + ex.Message, "提示");
            }
        }

        private void OpenDataFolder(object sender, EventArgs e)
        {
            // Reading DataDirectory may create and probe folders on first use, and OpenFolder does
            // nothing if the resolved path does not exist.
            AppLog.OpenFolder(AppLog.DataDirectory);
            _shell.SetStatus("数据目录：" + AppLog.DataDirectory);
        }

        private void ShowAbout(object sender, EventArgs e)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("局域网共享修复工具");
            sb.AppendLine("文件共享 · 打印机共享 · 一键检测与修复");
            sb.AppendLine("版权：示例软件工作室");
            sb.AppendLine("Ver 1.0");
            sb.AppendLine();
            sb.AppendLine("本工具把以下几类常见问题合并到一处处理：");
            sb.AppendLine("  · 免密共享 / 账号密码共享 / 安全加固");
            sb.AppendLine("  · 来宾账户、网络登录权限、LAN Manager 认证级别");
            sb.AppendLine("  · SMB1 / SMB2 协议、NetBIOS over TCP/IP");
            sb.AppendLine("  · 防火墙共享端口、网络发现");
            sb.AppendLine("  · 打印机共享（RPC 隐私验证 0x0000011b、驱动安装限制）");
            sb.AppendLine();
            sb.AppendLine("主要注册表位置：");
            sb.AppendLine("  HKLM\\SYSTEM\\CurrentControlSet\\Control\\Lsa");
            sb.AppendLine("  HKLM\\SYSTEM\\CurrentControlSet\\Control\\Lsa\\MSV1_0");
            sb.AppendLine("  HKLM\\SYSTEM\\CurrentControlSet\\Services\\LanmanServer\\Parameters");
            sb.AppendLine("  HKLM\\SYSTEM\\CurrentControlSet\\Services\\LanmanWorkstation\\Parameters");
            sb.AppendLine("  HKLM\\SYSTEM\\CurrentControlSet\\Control\\Print");
            sb.AppendLine("  HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows NT\\Printers\\PointAndPrint");
            sb.AppendLine();
            sb.AppendLine("数据目录：" + AppLog.DataDirectory);
            sb.AppendLine("运行环境：.NET Framework " + Environment.Version);
            sb.AppendLine("权限：" + Native.IntegrityText);
            Dialogs.ShowText(FindForm(), "关于本工具", sb.ToString());
        }
    }
}
