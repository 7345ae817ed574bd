/*
 * Runs each toolbox action on a fresh machine from the base class, either calling the page's
 * private static helpers through reflection or making the same Core calls the page makes. Each
 * test first sets up the state it needs, for example by stopping a service or saving connection
 * rows. It then checks service state, machine settings, files and the entries in its own
 * CollectingLog.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using ShareFix.Core;
using ShareFix.Pages;
using Xunit;

namespace ShareFix.Tests
{
    /// <summary>工具箱: each card's work, through the code the page runs.</summary>
    public class ToolboxTests : OnFreshMachine
    {
        /// <summary>
        /// Finds a non-public static ToolboxPage method by name and invokes it with args, returning
        /// the boxed result; a wrong name makes GetMethod return null and the call throw.
        /// </summary>
        private static object Page(string method, params object[] args)
        {
            return typeof(ToolboxPage).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        [Fact]
        public void ConnectivityReportFor127ShowsPingPortsAndTheShareList()
        {
            var log = new CollectingLog();
            ShareManager.AddFolderShare("Docs", NewFolder(), true, log);
            // A listener on loopback port 445 gives the port probe something to reach, so the SMB
            // line reads as open; stopping it in finally frees the port for later tests.
            var smb = new TcpListener(IPAddress.Loopback, 445);
            smb.Start();
            try
            {
                string report = (string)Page("BuildConnectivityReport", "127.0.0.1");
                Assert.Contains("ICMP 回显：通", report);
                Assert.Contains("TCP 445（SMB）：通", report);
                Assert.Contains("判断：对端 SMB 端口是开的", report);
                Assert.Contains("Docs", report);
                Assert.DoesNotContain("IPC$", report);
            }
            finally
            {
                smb.Stop();
            }
            // Once the listener is stopped, a non-loopback host is expected to produce the network
            // path error text.
            Assert.Contains("The network path was not found", (string)Page("BuildConnectivityReport", "otherpc"));
        }

        [Fact]
        public void DefaultPrinterIsSharedAndSpoolerMadeAutomatic()
        {
            var log = new CollectingLog();
            // Setting Spooler to manual and stopping it gives EnsureSpooler both a start mode and
            // a running state to change.
            Services.SetStartMode("Spooler", "manual", log);
            WinHost.Machine.StopService("Spooler");

            PrinterEntry target = PrinterSupport.ListPrinters().First(p => p.IsDefault);
            string shareName = SharePage.SuggestShareNameFor(target.Name);
            Assert.True(PrinterSupport.SharePrinter(target.Name, shareName, log));
            Assert.True(PrinterSupport.EnsureSpooler(log));

            Assert.Equal("Microsoft Print to PDF", target.Name);
            // The expected value is the first 20 characters of the printer name, with spaces
            // turned into underscores.
            Assert.Equal("Microsoft_Print_to_P", PrinterSupport.ShareName(target.Name));
            Assert.Equal(2, Services.GetStartMode("Spooler"));
            Assert.True(Running("Spooler"));
        }

        [Fact]
        public void SharingServicesRestartAndADisabledOneIsReported()
        {
            var log = new CollectingLog();
            // Workstation is stopped first, so its restart has to succeed from a stopped state.
            WinHost.Machine.StopService("LanmanWorkstation");
            Assert.True(Services.RestartService("LanmanServer", log));
            Assert.True(Services.RestartService("LanmanWorkstation", log));
            Assert.True(Running("LanmanServer") && Running("LanmanWorkstation"));

            Services.SetStartMode("Spooler", "disabled", log);
            // A disabled service is expected to make RestartService return false and log a warning
            // rather than throw.
            Assert.False(Services.RestartService("Spooler", log));
            Assert.Contains(log.Entries, e => e.Level == LogLevel.Warn && e.Text.StartsWith("重启服务 Spooler 未成功"));
        }

        [Fact]
        public void TunnelAdaptersGoOffAndBackToDefault()
        {
            var log = new CollectingLog();
            Page("ToggleTunnels", false, log);
            Assert.Equal("disabled", WinHost.Machine.Setting("interface.isatap"));
            Page("ToggleTunnels", true, log);
            Assert.Equal(new[] { "default", "default", "default" }, new[] { "teredo", "isatap", "6to4" }.Select(n => WinHost.Machine.Setting("interface." + n)));
            // Six Change entries are expected across both toggles, which matches three tunnel
            // names per call.
            Assert.Equal(6, log.Entries.Count(e => e.Level == LogLevel.Change));
        }

        [Fact]
        public void TimeSyncStartsTheStoppedTimeServiceFirst()
        {
            var log = new CollectingLog();
            // W32Time starts out stopped, so its start mode and start have to come before the
            // forced resync.
            Assert.False(Running("W32Time"));

            Services.SetStartMode("W32Time", "auto", log);
            Services.StartService("W32Time", log);
            Assert.True(ProcessRunner.RunSystem("w32tm.exe", "/resync /force", 40000).Success);
            ProcessOutput status = ProcessRunner.RunSystem("w32tm.exe", "/query /status", 20000);
            Assert.DoesNotContain("Last Successful Sync Time: unspecified", status.StdOut);
            Assert.Equal(2, Services.GetStartMode("W32Time"));
        }

        [Fact]
        public void PrintQueueIsEmptiedAndSpoolerRunsAgain()
        {
            var log = new CollectingLog();
            Assert.True(PrinterSupport.ClearPrintQueue(log));
            Assert.Empty(Directory.GetFiles(WinHost.Machine.PathOf(WinHost.Machine.SpoolFolder)));
            // The fresh spool folder holds two files, which is why the log text carries the count
            // 2.
            Assert.Contains(log.Entries, e => e.Text == "已清空打印队列（删除 2 个文件）");
            Assert.True(Running("Spooler"));

            // With the spool folder gone, ClearPrintQueue is expected to return false.
            Directory.Delete(WinHost.Machine.PathOf(WinHost.Machine.SpoolFolder));
            Assert.False(PrinterSupport.ClearPrintQueue(log));
        }

        [Fact]
        public void NetworkStackResetRunsItsThreeCommands()
        {
            Assert.True(ProcessRunner.Netsh("winsock reset", 40000).Success);
            Assert.True(ProcessRunner.Netsh("int ip reset", 40000).Success);
            Assert.True(ProcessRunner.RunSystem("ipconfig.exe", "/flushdns", 20000).Success);
            Assert.NotNull(WinHost.Machine.Setting("winsock"));
        }

        [Fact]
        public void ConnectionsAreClearedAndCredentialsListed()
        {
            // The saved rows add one mapped drive and one stored credential. DropConnections
            // should empty the net use list while cmdkey still shows the credential.
            WinHost.Machine.Save("connections.txt", new[] { new[] { "Z:", @"\\otherpc\share" } });
            WinHost.Machine.Save("credentials.txt", new[] { new[] { "Domain:target=otherpc", "Domain Password", "otherpc\\user" } });

            Assert.Contains(@"\\otherpc\share", ProcessRunner.Net("use", 15000).Combined);
            Assert.True(ShareManager.DropConnections(new CollectingLog()));
            Assert.Contains("There are no entries in the list.", ProcessRunner.Net("use", 15000).Combined);
            Assert.Contains("Target: Domain:target=otherpc", ProcessRunner.RunSystem("cmdkey.exe", "/list", 15000).Combined);
        }

        [Fact]
        public void DataFolderAndNetworkCenterOpen()
        {
            AppLog.OpenFolder(AppLog.DataDirectory);
            System.Diagnostics.Process.Start("control.exe", "/name Microsoft.NetworkAndSharingCenter").WaitForExit();
            string opened = WinHost.Machine.PathOf("opened.txt");
            // Polls up to 100 times at 100 ms intervals, about ten seconds, until opened.txt has
            // at least two lines, because both opens may be recorded after the calls return.
            for (int i = 0; i < 100 && (!File.Exists(opened) || File.ReadAllLines(opened).Length < 2); i++) Thread.Sleep(100);
            Assert.Contains("explorer " + AppLog.DataDirectory, File.ReadAllLines(opened));
            Assert.Contains("control /name Microsoft.NetworkAndSharingCenter", File.ReadAllLines(opened));
        }
    }
}
