/*
 * Lists local printers through a WMI query and wraps spooler, registry and printui operations for
 * sharing, unsharing and connecting printers. ListPrinters is the single source of printer state.
 * ListSharedPrinters, ShareName and the share, unshare and connect checks all re-run it, so each
 * check is a fresh query rather than a cached view. The share, unshare and connect methods run
 * rundll32 with printui arguments, but they judge success by reading the printer list back
 * afterwards, not by the process exit code. Spooler and registry changes go through Services and
 * Reg, which report to the LogSink passed in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;

namespace ShareFix.Core
{
    internal static class PrinterSupport
    {
        /// <summary>
        /// Builds one PrinterEntry per Win32_Printer row, with null WMI properties becoming empty
        /// strings or false. If the query throws, the failure goes to AppLog and the rows already
        /// read are still sorted and returned. An empty list can therefore mean either no printers
        /// or a failed query.
        /// </summary>
        public static List<PrinterEntry> ListPrinters()
        {
            var list = new List<PrinterEntry>();
            try
            {
                using (var searcher = new System.Management.ManagementObjectSearcher(
                    "SELECT Name, ShareName, PortName, DriverName, Default, WorkOffline, PrinterStatus FROM Win32_Printer"))
                {
                    foreach (System.Management.ManagementObject mo in searcher.Get())
                    {
                        var p = new PrinterEntry
                        {
                            Name = Convert.ToString(mo["Name"]) ?? string.Empty,
                            ShareName = Convert.ToString(mo["ShareName"]) ?? string.Empty,
                            PortName = Convert.ToString(mo["PortName"]) ?? string.Empty,
                            DriverName = Convert.ToString(mo["DriverName"]) ?? string.Empty,
                            IsDefault = mo["Default"] != null && Convert.ToBoolean(mo["Default"]),
                            Offline = mo["WorkOffline"] != null && Convert.ToBoolean(mo["WorkOffline"]),
                            Status = Convert.ToString(mo["PrinterStatus"]) ?? string.Empty
                        };
                        // Shared comes only from a non-empty share name, not from any other WMI
                        // flag. SharePrinter and UnsharePrinter rely on the same share-name test
                        // when they read the result back.
                        p.Shared = !string.IsNullOrEmpty(p.ShareName);
                        list.Add(p);
                        // Each row is disposed as soon as its fields have been copied into the
                        // entry.
                        mo.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                AppLog.Write("枚举打印机失败: " + ex.Message);
            }
            // The default printer comes first, then the rest by name ignoring case. For example,
            // "a", "c" (default) and "B" sort to "c", "a", "B".
            list.Sort(delegate(PrinterEntry a, PrinterEntry b)
            {
                return a.IsDefault == b.IsDefault
                    ? string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase)
                    : (a.IsDefault ? -1 : 1);
            });
            return list;
        }

        /// <summary>
        /// Filters a fresh full enumeration, since nothing is cached between calls, so the result
        /// reflects the spooler at call time.
        /// </summary>
        public static List<PrinterEntry> ListSharedPrinters()
        {
            var all = ListPrinters();
            var shared = new List<PrinterEntry>();
            foreach (PrinterEntry p in all)
            {
                if (p.Shared)
                    shared.Add(p);
            }
            return shared;
        }

        /// <summary>
        /// Returns the share name of the first printer whose name matches ignoring case. An empty
        /// result covers three cases alike: the printer is not shared, it is not in the list, or
        /// enumeration failed.
        /// </summary>
        public static string ShareName(string printerName)
        {
            foreach (PrinterEntry p in ListPrinters())
            {
                if (string.Equals(p.Name, printerName, StringComparison.OrdinalIgnoreCase))
                    return p.ShareName;
            }
            return string.Empty;
        }

        public static bool EnsureSpooler(LogSink log)
        {
            // The non-short-circuit & makes sure the service is started even if setting its start
            // mode to auto failed. The result is true only when both calls succeed.
            return Services.SetStartMode("Spooler", "auto", log) &
                   Services.StartService("Spooler", log);
        }

        public static bool RestartSpooler(LogSink log)
        {
            return Services.RestartService("Spooler", log);
        }

        public static bool DisableRpcPrivacyCheck(LogSink log)
        {
            // A single DWord write of 0 through Reg.WriteInt, which skips the write and still
            // returns true when the value already matches.
            return Reg.WriteInt(
                @"HKLM\SYSTEM\CurrentControlSet\Control\Print",
                "RpcAuthnLevelPrivacyEnabled",
                0,
                "关闭打印 RPC 隐私验证（修复 0x0000011b）",
                log);
        }

        public static bool AllowDriverInstall(LogSink log)
        {
            // Here & again runs all three PointAndPrint writes whatever the earlier ones returned,
            // and any single failure makes the result false.
            return
                Reg.WriteInt(@"HKLM\SOFTWARE\Policies\Microsoft\Windows NT\Printers\PointAndPrint",
                    "RestrictDriverInstallationToAdministrators", 0, "允许普通用户安装共享打印机驱动", log) &
                Reg.WriteInt(@"HKLM\SOFTWARE\Policies\Microsoft\Windows NT\Printers\PointAndPrint",
                    "Restricted", 0, "允许 Point and Print 安装", log) &
                Reg.WriteInt(@"HKLM\SOFTWARE\Policies\Microsoft\Windows NT\Printers\PointAndPrint",
                    "TrustedServers", 0, "不限制受信任打印服务器", log);
        }

        public static bool ClearPrintQueue(LogSink log)
        {
            // The queue folder is built from the Windows folder plus System32\spool\PRINTERS.
            string queuePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                @"System32\spool\PRINTERS");
            try
            {
                if (!Directory.Exists(queuePath))
                {
                    log.Warn("打印队列目录不存在：" + queuePath);
                    return false;
                }
                // The spooler is stopped first so that the queued job files can be deleted. The
                // wait allows up to 10 seconds. A wait that runs out throws into the outer catch,
                // which starts the spooler again and returns false.
                using (var sc = new ServiceController("Spooler"))
                {
                    if (sc.Status != ServiceControllerStatus.Stopped)
                    {
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                    }
                }
                int count = 0;
                // Only files directly in the queue folder are deleted, not subfolders. A file that
                // cannot be deleted is logged and skipped, and count includes only the files
                // actually removed.
                foreach (string file in Directory.GetFiles(queuePath))
                {
                    try
                    {
                        File.Delete(file);
                        count++;
                    }
                    catch (Exception ex)
                    {
                        log.Warn("删除队列文件失败 " + Path.GetFileName(file) + "：" + ex.Message);
                    }
                }
                // The restart result is not checked. The method reports true once the deletion
                // loop finishes, even if the spooler did not start again.
                Services.StartService("Spooler", log);
                log.Change("已清空打印队列（删除 " + count + " 个文件）");
                return true;
            }
            catch (Exception ex)
            {
                log.Error("清空打印队列失败：" + ex.Message);
                Services.StartService("Spooler", log);
                return false;
            }
        }

        public static bool SharePrinter(string printerName, string shareName, LogSink log)
        {
            // Input is checked before the command line is built. Both names must be non-blank. The
            // printer name is wrapped in double quotes, so it may not contain one. The share name
            // rejects the listed path and wildcard characters.
            if (string.IsNullOrWhiteSpace(printerName) || string.IsNullOrWhiteSpace(shareName))
            {
                log.Error("打印机名和共享名不能为空");
                return false;
            }
            if (printerName.IndexOf('"') >= 0)
            {
                log.Error("打印机名不能包含引号");
                return false;
            }
            if (shareName.IndexOfAny(new[] {'\\','/',':','*','?','"','<','>','|'}) >= 0)
            {
                log.Error("共享名不能包含 \\ / : * ? \" < > | 等字符");
                return false;
            }
            // Example: printer HP with share P1 gives printui.dll,PrintUIEntry /Xs /n "HP"
            // attributes +shared sharename "P1".
            string args = "printui.dll,PrintUIEntry /Xs /n \"" + printerName + "\" " +
                          "attributes +shared sharename \"" + shareName + "\"";
            ProcessOutput o = ProcessRunner.RunSystem("rundll32.exe", args, 30000);
            // A failed rundll32 run is only a warning, because the decisive test is the read-back
            // below.
            if (!o.Success)
                log.Warn("设置共享属性返回：" + Services.FirstLine(o.Combined));
            // Success means the re-read share name equals the requested one ignoring case. The
            // change line then shows the UNC path built from the machine name and the share name.
            string shared = ShareName(printerName);
            if (string.Equals(shared, shareName, StringComparison.OrdinalIgnoreCase))
            {
                log.Change("打印机「" + printerName + "」已共享为 \\\\" +
                           Environment.MachineName + "\\" + shareName);
                return true;
            }
            log.Error("打印机「" + printerName + "」共享未生效，请确认已安装打印机驱动并以管理员身份运行");
            return false;
        }

        public static bool UnsharePrinter(string printerName, LogSink log)
        {
            // Only the quote check applies here, and there is no blank-name check as there is in
            // SharePrinter.
            if (!string.IsNullOrEmpty(printerName) && printerName.IndexOf('"') >= 0)
            {
                log.Error("打印机名不能包含引号");
                return false;
            }
            string args = "printui.dll,PrintUIEntry /Xs /n \"" + printerName + "\" attributes -shared";
            // As with sharing, the outcome is decided by reading the share name back.
            ProcessOutput o = ProcessRunner.RunSystem("rundll32.exe", args, 30000);
            // ShareName also returns empty for a printer that is not in the list, so such a name
            // counts as unshared. The rundll32 output is shown only when a share name is still
            // present.
            if (ShareName(printerName).Length > 0)
            {
                log.Error("取消打印机共享失败：" + Services.FirstLine(o.Combined));
                return false;
            }
            log.Change("已取消打印机共享：" + printerName);
            return true;
        }

        public static bool ConnectNetworkPrinter(string unc, LogSink log)
        {
            // The path must begin with two backslashes, and the sample path in the message is only
            // guidance text.
            if (string.IsNullOrWhiteSpace(unc) || !unc.StartsWith("\\\\", StringComparison.Ordinal))
            {
                log.Error("请填写完整路径，例如 \\\\192.168.1.5\\HP1020");
                return false;
            }
            if (unc.IndexOf('"') >= 0)
            {
                log.Error("路径不能包含引号");
                return false;
            }
            // The /in switch asks printui to add a connection to the given path, with a 60 second
            // limit.
            string args = "printui.dll,PrintUIEntry /in /n \"" + unc + "\"";
            ProcessOutput o = ProcessRunner.RunSystem("rundll32.exe", args, 60000);
            if (!o.Success)
                log.Warn("连接返回：" + Services.FirstLine(o.Combined));
            string tail = unc.Substring(unc.LastIndexOf('\\') + 1);
            // Only a connection counts: the path itself, or a name on the same host that holds the
            // share name. A local printer whose name holds it is no connection.
            string host = unc.Substring(0, unc.Length - tail.Length);
            foreach (PrinterEntry p in ListPrinters())
            {
                // Searching from host.Length means the tail must appear in the part of the name
                // after the host prefix, not inside the prefix.
                if (string.Equals(p.Name, unc, StringComparison.OrdinalIgnoreCase) ||
                    (tail.Length > 0 && p.Name.StartsWith(host, StringComparison.OrdinalIgnoreCase) &&
                     p.Name.IndexOf(tail, host.Length, StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    log.Change("已连接共享打印机 " + unc + "（本机名称：" + p.Name + "）");
                    return true;
                }
            }
            log.Error("连接共享打印机失败，常见原因：目标未共享、Guest 未启用、" +
                      "RPC 隐私验证未关闭（0x0000011b）");
            return false;
        }

        public static bool OpenPrintersFolder(LogSink log)
        {
            try
            {
                // "control.exe printers" opens the printers folder. A start failure is logged as a
                // warning instead of being thrown.
                System.Diagnostics.Process.Start("control.exe", "printers");
                return true;
            }
            catch (Exception ex)
            {
                log.Warn("打开打印机面板失败：" + ex.Message);
                return false;
            }
        }
    }
}
