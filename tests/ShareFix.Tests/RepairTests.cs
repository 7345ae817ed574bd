using System.Collections.Generic;
using System.IO;
using System.Linq;
using ShareFix.Core;
using Xunit;

namespace ShareFix.Tests
{
    /// <summary>Health check, the repair in each mode, dry run, restore and the policy rules they rest on.</summary>
    public class RepairTests : OnFreshMachine
    {
        private static RepairResult Repair(RepairOptions options)
        {
            RepairResult result = RepairEngine.Run(options, null);
            // On failure the message carries the whole repair log.
            Assert.True(result.Success, string.Join("\n", result.Log.Select(e => e.Text)));
            // Every repair that is not a dry run must leave a backup file.
            Assert.True(File.Exists(result.BackupPath));
            return result;
        }

        private static int? PolicyValue(string name)
        {
            int value;
            // Looks the setting up by name to get its key in the exported policy. Null means the
            // export lacks that key. Single throws for a name not in LsaValues.
            return SecurityPolicy.ReadCurrentValues().TryGetValue(SecurityPolicy.LsaValues.Single(s => s.Name == name).InfKey, out value) ? value : (int?)null;
        }

        [Fact]
        public void HealthCheckFindsGuestAndFirewallFaultsThatGuestFreeRepairClears()
        {
            CheckReport before = Diagnostics.Run(null);
            // On a freshly seeded machine these three checks fail and the network is public, which
            // gives the repair something to clear.
            Assert.Equal(CheckOutcome.Fail, Check(before, "Guest 来宾账户").Outcome);
            Assert.Equal(CheckOutcome.Fail, Check(before, "共享端口规则").Outcome);
            Assert.Equal(CheckOutcome.Fail, Check(before, "Guest 网络登录权限").Outcome);
            Assert.Equal(CheckOutcome.Ok, Check(before, "Server 服务运行状态").Outcome);
            Assert.Equal("公用（受限）", before.Machine.NetworkCategory);

            Repair(new RepairOptions { Mode = RepairMode.GuestFree, SetNetworkPrivate = true });

            CheckReport after = Diagnostics.Run(null);
            foreach (string name in new[] { "Guest 来宾账户", "共享端口规则", "Guest 网络登录权限", "不安全的来宾登录", "共享访问模式", "网络发现服务" })
                Assert.Equal(CheckOutcome.Ok, Check(after, name).Outcome);
            Assert.Equal("专用（可共享）", after.Machine.NetworkCategory);
        }

        [Fact]
        public void GuestFreeRepairOpensGuestAccessEverywhereItIsKept()
        {
            Repair(new RepairOptions { Mode = RepairMode.GuestFree, ClearGuestPassword = true });

            Assert.Equal(1, Reg.ReadInt(Reg.Lsa, "forceguest"));
            // The value is checked in both the registry and the policy database, since the repair
            // is meant to write both.
            Assert.Equal(1, PolicyValue("forceguest"));
            Assert.Equal(1, PolicyValue("LmCompatibilityLevel"));
            Assert.False(AccountPolicy.GetUser("Guest").Disabled);
            Assert.False(SecurityPolicy.GetDenyNetworkLogon().GuestDenied);
            // Start modes follow ServiceStartMode: 1 system, 2 automatic, 3 manual, 4 disabled.
            Assert.Equal(2, Services.GetStartMode("FDResPub"));
            Assert.True(Running("FDResPub"));
            // NetBT is a kernel driver: it keeps its "system" start.
            Assert.Equal(1, Services.GetStartMode("NetBT"));
            Assert.Equal(9, FirewallManager.CountShareRules());
            Assert.Equal("Yes", Row("firewall.txt", "File and Printer Sharing (SMB-In)")[2]);
            // A hidden server would keep the machine out of others' browse lists, so the repair
            // must leave it "no".
            Assert.Equal("no", WinHost.Machine.Setting("server.hidden"));
        }

        [Fact]
        public void AccountClassicRepairKeepsGuestOutAndAsksForPasswords()
        {
            // Left by an earlier guest-free repair.
            Reg.WriteInt(Reg.LanmanWorkstationPolicy, "AllowInsecureGuestAuth", 1, null, new CollectingLog());
            Repair(new RepairOptions { Mode = RepairMode.AccountClassic, RemoveGuestNetworkDeny = true });

            Assert.Equal(0, Reg.ReadInt(Reg.Lsa, "forceguest"));
            Assert.Equal(3, Reg.ReadInt(Reg.LsaMsv, "LmCompatibilityLevel"));
            Assert.Equal(3, PolicyValue("LmCompatibilityLevel"));
            // Both the direct value and the policy value are cleared, since the policy one alone
            // would still allow guest logons.
            Assert.Equal(0, Reg.ReadInt(Reg.LanmanWorkstation, "AllowInsecureGuestAuth"));
            Assert.Equal(0, Reg.ReadInt(Reg.LanmanWorkstationPolicy, "AllowInsecureGuestAuth"));
            Assert.True(AccountPolicy.GetUser("Guest").Disabled);
            // Only the guest-free mode lifts the network logon deny.
            Assert.True(SecurityPolicy.GetDenyNetworkLogon().GuestDenied);
            Assert.Equal(9, FirewallManager.CountShareRules());
        }

        [Fact]
        public void HardenRepairClosesGuestAdminSharesSmb1AndRemoteRegistry()
        {
            // A guest-free repair with SMB1 runs first, so the hardening has SMB1 and a
            // manual-start mrxsmb10 to turn off.
            Repair(new RepairOptions { Mode = RepairMode.GuestFree, EnableSmb1 = true });
            Assert.True(SmbSettings.Read().ServerSmb1Effective);
            Assert.Equal(3, Services.GetStartMode("mrxsmb10"));

            Repair(new RepairOptions { Mode = RepairMode.Harden });

            Assert.True(AccountPolicy.GetUser("Guest").Disabled);
            Assert.Equal(1, Reg.ReadInt(Reg.Lsa, "restrictanonymous"));
            Assert.Equal(1, PolicyValue("restrictanonymous"));
            Assert.Equal(0, Reg.ReadInt(Reg.LanmanServer, "AutoShareWks"));
            Assert.Equal(0, Reg.ReadInt(Reg.LanmanServer, "SMB1"));
            Assert.False(SmbSettings.Read().ServerSmb1Effective);
            Assert.Equal(4, Services.GetStartMode("RemoteRegistry"));
            Assert.Equal(9, FirewallManager.CountShareRules());
        }

        [Fact]
        public void DryRunListsThePlanAndChangesNothing()
        {
            string[] files = { "running.txt", "users.txt", "firewall.txt", "secedit.inf", "profiles.txt", "settings.txt" };
            Dictionary<string, string> before = files.ToDictionary(f => f, f => File.ReadAllText(f));
            var options = new RepairOptions { Mode = RepairMode.GuestFree, DryRun = true, EnableSmb1 = true, SetNetworkPrivate = true };

            RepairResult result = RepairEngine.Run(options, null);

            Assert.True(result.Success);
            // A dry run counts every planned step as changed, without applying any of them.
            Assert.Equal(RepairEngine.BuildPlan(options).Count, result.Changed);
            Assert.Null(result.BackupPath);
            Assert.Contains(result.Log, e => e.Text.StartsWith("[预演] 将写入 HKLM\\…\\Control\\Lsa\\forceguest = 1"));
            foreach (string file in files) Assert.Equal(before[file], File.ReadAllText(file));
            // Absent, not 0: nothing was written.
            Assert.Null(Reg.ReadInt(Reg.LsaMsv, "LmCompatibilityLevel"));
            Assert.Equal(0, Reg.ReadInt(Reg.Lsa, "forceguest"));
            Assert.Equal(3, Services.GetStartMode("FDResPub"));
            // EnableSmb1 was set, yet the driver stays absent.
            Assert.False(SmbSettings.Read().Smb1DriverPresent);
        }

        [Fact]
        public void RestorePutsValuesStartTypesRulesAndGuestBack()
        {
            RepairResult result = Repair(new RepairOptions { Mode = RepairMode.GuestFree });
            BackupFile backup = BackupStore.List().Single(b => b.FilePath == result.BackupPath);
            // The backup is labelled with the guest-free mode's name.
            Assert.Equal("免密共享", backup.Mode);

            var log = new CollectingLog();
            Assert.True(BackupStore.Restore(backup, log), string.Join("\n", log.Entries.Select(e => e.Text)));

            Assert.Equal(0, Reg.ReadInt(Reg.Lsa, "forceguest"));
            Assert.Null(Reg.ReadInt(Reg.LsaMsv, "LmCompatibilityLevel"));
            // The seeded value comes back unchanged.
            Assert.Equal(536870912, Reg.ReadInt(Reg.LsaMsv, "NtlmMinClientSec"));
            Assert.Equal(0, PolicyValue("forceguest"));
            Assert.Equal(3, Services.GetStartMode("FDResPub"));
            Assert.Equal(1, Services.GetStartMode("NetBT"));
            // The nine share rules the repair added are removed, not merely disabled.
            Assert.Equal(0, FirewallManager.CountShareRules());
            Assert.True(AccountPolicy.GetUser("Guest").Disabled);
            // The value was absent before the repair, so restore deletes it rather than writing 0.
            Assert.Null(Reg.ReadInt(Reg.LanmanServer, "SMB1"));
        }

        [Fact]
        public void ServiceStepsSkipMissingServicesAndReportOneThatWillNotStart()
        {
            // Start type 4 is disabled. With the service also stopped, StartService must fail and
            // warn.
            WinHost.Machine.WriteDword(WinHost.Machine.ServicesKey + "Spooler", "Start", 4);
            WinHost.Machine.StopService("Spooler");
            var log = new CollectingLog();

            Assert.True(Services.SetStartMode("Browser", "auto", log));
            Assert.False(Services.StartService("Spooler", log));
            Assert.Contains(log.Entries, e => e.Level == LogLevel.Warn && e.Text.StartsWith("启动服务 Spooler 未成功"));
            Assert.True(Services.SetStartMode("NetBT", "system", log));
            Assert.Equal(1, Services.GetStartMode("NetBT"));
            // sc calls the manual start "demand". Null falls back to "disabled".
            Assert.Equal("demand", Services.ToScStart("manual"));
            Assert.Equal("disabled", Services.ToScStart(null));
        }

        [Fact]
        public void PolicyExportIsReadOnlyFromRegistryValuesAndComparedWithTheRegistry()
        {
            // The stand-in's policy database gains a line that is not a number and a section
            // that is not [Registry Values]; neither may count.
            File.AppendAllText(WinHost.Machine.PolicyDatabase, "[Registry Values]\nMACHINE\\System\\CurrentControlSet\\Control\\Lsa\\Odd = 4,abc\n[System Access]\nMinimumPasswordAge = 0\n");
            Dictionary<string, int> values = SecurityPolicy.ReadCurrentValues();
            Assert.Equal(8, values.Count);
            Assert.Equal(536870912, values[@"MACHINE\System\CurrentControlSet\Control\Lsa\MSV1_0\NTLMMinClientSec"]);

            PolicyComparison agreed = SecurityPolicy.Compare();
            Assert.True(agreed.Exported);
            Assert.Equal(8, agreed.Compared);
            Assert.Empty(agreed.Mismatches);

            var log = new CollectingLog();
            Reg.WriteInt(Reg.Lsa, "forceguest", 1, null, log);
            Reg.DeleteValue(Reg.Lsa, "restrictanonymous", log);
            PolicyComparison drifted = SecurityPolicy.Compare();
            // A value in both places that differs is a mismatch. A value deleted from the registry
            // is listed as missing, not as a mismatch.
            Assert.Equal(new[] { "网络访问：本地账户的共享和安全模型：注册表=1，策略=0" }, drifted.Mismatches);
            Assert.Equal(new[] { "网络访问：不允许 SAM 帐户和共享的匿名枚举" }, drifted.MissingInRegistry);
        }

        [Fact]
        public void GuestEntriesAreTheGuestAccountTheGuestsGroupAndTheirSids()
        {
            NetworkLogonPolicy policy = SecurityPolicy.GetDenyNetworkLogon();
            Assert.True(policy.Exported);
            Assert.Equal(new[] { "Guest" }, policy.DenyEntries);

            // Names match ignoring case and surrounding spaces. A SID counts only with the leading
            // "*" that secedit exports use.
            foreach (string entry in new[] { "Guest", " guests ", "*S-1-5-21-100-200-300-501", "*S-1-5-32-546" })
                Assert.True(SecurityPolicy.IsGuestEntry(entry), entry);
            // A bare SID without "*", the Administrators SID, an empty entry and null are all
            // rejected.
            foreach (string entry in new[] { "Administrator", "S-1-5-21-100-200-300-501", "*S-1-5-32-544", "", null })
                Assert.False(SecurityPolicy.IsGuestEntry(entry), entry);
        }
    }
}
