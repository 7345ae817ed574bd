/*
 * Keeps a table of nine LSA registry settings, each with one target value per repair mode, and
 * moves them between the registry and the local security policy database through secedit.exe. To
 * read, it exports an area to a temporary INF and parses it into a map keyed by INF path. To
 * write, it builds an INF and runs secedit /configure against a throwaway database. BuildValues
 * and SyncFromBackup produce the InfKey-to-int maps that Apply consumes, and Compare checks the
 * policy side against Reg.ReadInt. Temporary files sit in a LanShareFix folder under the temp
 * directory and are deleted in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ShareFix.Core
{
    /// <summary>
    /// 本地安全策略（LSA/SAM）的统一读写。
    ///
    /// 只改注册表是不够的：重启后注册表可能被本地安全策略库里的旧值回滚。
    /// 因此必须走 secedit /configure 把策略库也同步过去。
    /// </summary>
    internal static class SecurityPolicy
    {
        /// <summary>
        /// Prefix for the INF-style keys. ParseRegistryValues returns exported keys in this same
        /// form, so lookups by InfKey in Compare and the self test find the exported lines, and the
        /// maps' comparer ignores case.
        /// </summary>
        private const string InfLsa = @"MACHINE\System\CurrentControlSet\Control\Lsa";
        private const string InfMsv = @"MACHINE\System\CurrentControlSet\Control\Lsa\MSV1_0";

        /// <summary>
        /// Each entry links a registry value (RegPath plus Name, read via Reg.ReadInt) to its INF
        /// key and a display label. It also carries the value each mode wants: GuestValue for
        /// GuestFree, ClassicValue for AccountClassic and HardenValue for every other mode. List
        /// order sets the order of Compare results and of self-test output.
        /// </summary>
        public static readonly List<LsaValueSpec> LsaValues = new List<LsaValueSpec>
        {
            new LsaValueSpec {
                // Name differs in case from the INF key's last segment. SyncFromBackup matches
                // snapshots against Name and RegPath ignoring case, so the spellings only need to
                // agree case-insensitively.
                Name = "forceguest",
                RegPath = @"HKLM\SYSTEM\CurrentControlSet\Control\Lsa",
                InfKey = InfLsa + @"\ForceGuest",
                Display = "网络访问：本地账户的共享和安全模型",
                GuestValue = 1, ClassicValue = 0, HardenValue = 0 },
            new LsaValueSpec {
                Name = "limitblankpassworduse",
                RegPath = @"HKLM\SYSTEM\CurrentControlSet\Control\Lsa",
                InfKey = InfLsa + @"\LimitBlankPasswordUse",
                Display = "账户：使用空白密码的本地账户只允许进行控制台登录",
                GuestValue = 0, ClassicValue = 1, HardenValue = 1 },
            new LsaValueSpec {
                Name = "restrictanonymous",
                RegPath = @"HKLM\SYSTEM\CurrentControlSet\Control\Lsa",
                InfKey = InfLsa + @"\RestrictAnonymous",
                Display = "网络访问：不允许 SAM 帐户和共享的匿名枚举",
                GuestValue = 0, ClassicValue = 0, HardenValue = 1 },
            new LsaValueSpec {
                Name = "restrictanonymoussam",
                RegPath = @"HKLM\SYSTEM\CurrentControlSet\Control\Lsa",
                InfKey = InfLsa + @"\RestrictAnonymousSAM",
                Display = "网络访问：不允许匿名枚举 SAM 帐户",
                GuestValue = 0, ClassicValue = 1, HardenValue = 1 },
            new LsaValueSpec {
                Name = "everyoneincludesanonymous",
                RegPath = @"HKLM\SYSTEM\CurrentControlSet\Control\Lsa",
                InfKey = InfLsa + @"\EveryoneIncludesAnonymous",
                Display = "网络访问：Everyone 权限应用于匿名用户",
                GuestValue = 1, ClassicValue = 0, HardenValue = 0 },
            new LsaValueSpec {
                Name = "NoLmHash",
                RegPath = @"HKLM\SYSTEM\CurrentControlSet\Control\Lsa",
                InfKey = InfLsa + @"\NoLMHash",
                Display = "网络安全性：不存储 LAN Manager 哈希值",
                GuestValue = 0, ClassicValue = 1, HardenValue = 1 },
            new LsaValueSpec {
                Name = "LmCompatibilityLevel",
                RegPath = @"HKLM\SYSTEM\CurrentControlSet\Control\Lsa\MSV1_0",
                InfKey = InfMsv + @"\LmCompatibilityLevel",
                Display = "网络安全：LAN Manager 身份验证级别",
                GuestValue = 1, ClassicValue = 3, HardenValue = 3 },
            new LsaValueSpec {
                Name = "NtlmMinClientSec",
                RegPath = @"HKLM\SYSTEM\CurrentControlSet\Control\Lsa\MSV1_0",
                InfKey = InfMsv + @"\NTLMMinClientSec",
                Display = "网络安全：NTLM 客户端最低安全级别",
                GuestValue = 0, ClassicValue = 0, HardenValue = 0 },
            new LsaValueSpec {
                Name = "NtlmMinServerSec",
                RegPath = @"HKLM\SYSTEM\CurrentControlSet\Control\Lsa\MSV1_0",
                InfKey = InfMsv + @"\NTLMMinServerSec",
                Display = "网络安全：NTLM 服务端最低安全级别",
                GuestValue = 0, ClassicValue = 0, HardenValue = 0 },
        };

        /// <summary>
        /// Maps each table entry's InfKey to the value for the chosen mode. Example:
        /// RestrictAnonymous gives 0 for GuestFree and AccountClassic and 1 for Harden;
        /// LmCompatibilityLevel gives 1 for GuestFree and 3 otherwise.
        /// </summary>
        public static Dictionary<string, int> BuildValues(RepairMode mode)
        {
            // Case-insensitive, like the maps built by the parser and by backup sync, so lookups
            // across them agree whatever the key spelling.
            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var spec in LsaValues)
            {
                // Any mode that is neither GuestFree nor AccountClassic falls through to
                // HardenValue.
                int value = mode == RepairMode.GuestFree
                    ? spec.GuestValue
                    : (mode == RepairMode.AccountClassic ? spec.ClassicValue : spec.HardenValue);
                map[spec.InfKey] = value;
            }
            return map;
        }

        /// <summary>从本地安全策略库导出当前真正生效的 LSA 值。</summary>
        public static Dictionary<string, int> ReadCurrentValues()
        {
            // The name is unique per call, so separate reads never share a file.
            string tmp = TempFile("pol");
            try
            {
                // Export fails when secedit reports failure or leaves no file. Null then tells
                // callers the policy could not be read, which is distinct from an empty map.
                if (!Export(tmp, "SECURITYPOLICY"))
                {
                    return null;
                }
                return ParseRegistryValues(tmp);
            }
            finally
            {
                // Runs even when parsing throws, so the exported file never outlives the call; the
                // exception itself still reaches the caller.
                TryDelete(tmp);
            }
        }

        /// <summary>
        /// 对比注册表与本地安全策略库里这 9 项 LSA 设置。
        /// 只要不一致就说明策略没落盘，重启后可能被回滚。
        /// </summary>
        public static PolicyComparison Compare()
        {
            var result = new PolicyComparison();
            var policy = ReadCurrentValues();
            if (policy == null)
            {
                // Compared and the lists stay at their initial state, so callers must check
                // Exported before trusting an empty mismatch list.
                result.Exported = false;
                return result;
            }
            result.Exported = true;
            result.PolicyValueCount = policy.Count;
            foreach (var spec in LsaValues)
            {
                int target;
                // Settings the policy database doesn't define are skipped without being counted,
                // so Compared can be below nine.
                if (!policy.TryGetValue(spec.InfKey, out target))
                {
                    // 策略库里没有这一项，跳过
                    continue;
                }
                // Counted before the registry read. An entry absent from the registry still counts
                // as compared, but it lands in MissingInRegistry rather than Mismatches.
                result.Compared++;
                int? reg = Reg.ReadInt(spec.RegPath, spec.Name);
                if (!reg.HasValue)
                {
                    result.MissingInRegistry.Add(spec.Display);
                    continue;
                }
                if (reg.Value != target)
                {
                    // Example: registry ForceGuest 0 against policy 1 yields the display label
                    // followed by "：注册表=0，策略=1".
                    result.Mismatches.Add(spec.Display + "：注册表=" + reg.Value + "，策略=" + target);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns only the mismatch list, so through this method an export failure looks the same
        /// as full agreement.
        /// </summary>
        public static List<string> FindMismatches()
        {
            return Compare().Mismatches;
        }

        /// <summary>
        /// 读取本地安全策略里的“拒绝从网络访问这台计算机”（SeDenyNetworkLogonRight）。
        /// 其中包含 Guest（或用户组 Guests）时，来宾会被拦在网络登录之外。
        /// </summary>
        public static NetworkLogonPolicy GetDenyNetworkLogon()
        {
            // Returned unchanged on export failure, or part-filled on an exception; Exported shows
            // whether the export step succeeded.
            var result = new NetworkLogonPolicy();
            string tmp = TempFile("rights");
            try
            {
                if (!Export(tmp, "USER_RIGHTS"))
                {
                    return result;
                }
                result.Exported = true;
                // Read as UTF-16, the same encoding Apply uses for its INF.
                foreach (string rawLine in File.ReadAllLines(tmp, Encoding.Unicode))
                {
                    string line = rawLine.TrimStart();
                    // Only the first line that starts with this right name is used; the loop
                    // breaks after it.
                    if (!line.StartsWith("SeDenyNetworkLogonRight", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    result.RawLine = line.Trim();
                    int eq = line.IndexOf('=');
                    // Everything after the first '=' is the comma-separated list, and a line
                    // without '=' yields no entries. Example: "SeDenyNetworkLogonRight =
                    // Guest,*S-1-5-32-546" gives the entries "Guest" and "*S-1-5-32-546".
                    string tail = eq < 0 ? string.Empty : line.Substring(eq + 1);
                    foreach (string part in tail.Split(','))
                    {
                        string item = part.Trim();
                        if (item.Length > 0)
                        {
                            result.DenyEntries.Add(item);
                        }
                    }
                    break;
                }
                // GuestDenied becomes true if any single entry passes IsGuestEntry, whether it is
                // a name or a starred SID.
                foreach (string entry in result.DenyEntries)
                {
                    if (IsGuestEntry(entry))
                    {
                        result.GuestDenied = true;
                        break;
                    }
                }
                return result;
            }
            catch (Exception e)
            {
                // Exceptions, such as a failed file read, are logged and swallowed; Exported may
                // already be true at this point.
                AppLog.Write("导出网络登录权限失败: " + e.Message);
                return result;
            }
            finally
            {
                TryDelete(tmp);
            }
        }

        /// <summary>
        /// 把给定的 LSA 值写进注册表，并同步进本地安全策略库（secedit /configure）。
        /// removeGuestNetworkDeny = true 时，顺带把 Guest 从“拒绝从网络访问”里解除。
        /// </summary>
        public static bool Apply(IDictionary<string, int> values, bool removeGuestNetworkDeny, LogSink log)
        {
            // With no values and no guest removal there is nothing to configure, so success is
            // reported without running secedit.
            if ((values == null || values.Count == 0) && !removeGuestNetworkDeny)
            {
                return true;
            }

            // The .sdb database and .log file reuse the same unique base name with a different
            // extension. All three files therefore share one GUID and are removed together in
            // finally.
            string baseName = TempFile("apply");
            string sdb = Path.ChangeExtension(baseName, ".sdb");
            string slog = Path.ChangeExtension(baseName, ".log");
            try
            {
                var sb = new StringBuilder();
                // These header lines declare a Unicode security template carrying the $CHICAGO$
                // signature that secedit templates start with.
                sb.AppendLine("[Unicode]");
                sb.AppendLine("Unicode=yes");
                sb.AppendLine("[Version]");
                sb.AppendLine("signature=\"$CHICAGO$\"");
                sb.AppendLine("Revision=1");

                // The section is left out when values is null or empty, for example when only
                // guest removal was requested.
                if (values != null && values.Count > 0)
                {
                    sb.AppendLine("[Registry Values]");
                    // 类型 4 = REG_DWORD
                    foreach (var kv in values)
                    {
                        // Example: key "MACHINE\System\CurrentControlSet\Control\Lsa\ForceGuest"
                        // with value 1 becomes the line
                        // "MACHINE\System\CurrentControlSet\Control\Lsa\ForceGuest=4,1".
                        sb.AppendLine(kv.Key + "=4," + kv.Value);
                    }
                }

                var removedGuest = new List<string>();
                if (removeGuestNetworkDeny)
                {
                    // Runs its own USER_RIGHTS export, so the rewritten list starts from the
                    // right's current content.
                    NetworkLogonPolicy current = GetDenyNetworkLogon();
                    // If that export fails, no [Privilege Rights] section is written, the right is
                    // left as it was, and removedGuest stays empty.
                    if (current.Exported)
                    {
                        var kept = new List<string>();
                        foreach (string entry in current.DenyEntries)
                        {
                            if (IsGuestEntry(entry))
                            {
                                removedGuest.Add(entry);
                            }
                            else
                            {
                                kept.Add(entry);
                            }
                        }
                        sb.AppendLine("[Privilege Rights]");
                        // The whole right is rewritten, keeping only the non-guest entries.
                        // Example: "Guest,*S-1-5-32-546,SomeUser" becomes "SomeUser", and a list
                        // holding only guest entries becomes an empty value.
                        sb.AppendLine("SeDenyNetworkLogonRight = " + string.Join(",", kept.ToArray()));
                    }
                }

                // Written as UTF-16 to match the [Unicode] Unicode=yes header.
                File.WriteAllText(baseName, sb.ToString(), Encoding.Unicode);
                // Applies both the security policy and user rights areas from the INF through a
                // fresh temporary database, with a 180000 ms (three-minute) timeout.
                ProcessOutput cfg = ProcessRunner.RunSystem(
                    "secedit.exe",
                    "/configure /db \"" + sdb + "\" /cfg \"" + baseName + "\" /areas SECURITYPOLICY USER_RIGHTS /quiet /log \"" + slog + "\"",
                    180000);
                if (!cfg.Success)
                {
                    // Only the first line of secedit's combined output goes into the log.
                    log.Error("同步本地安全策略失败：" + Services.FirstLine(cfg.Combined) + "（注册表已改，但重启后可能被策略回滚）");
                    return false;
                }
                log.Change("已同步本地安全策略库，重启后不会被回滚");
                // Logged only after secedit succeeded, and only when the export found guest
                // entries to drop.
                if (removedGuest.Count > 0)
                {
                    log.Change("已解除“拒绝从网络访问这台计算机”中的 " + string.Join(",", removedGuest.ToArray()));
                }
                return true;
            }
            catch (Exception e)
            {
                // Any exception while building, writing or running becomes false with a logged
                // error.
                log.Error("同步本地安全策略异常：" + e.Message);
                return false;
            }
            finally
            {
                // Best-effort cleanup of the INF, database and log; TryDelete ignores files that
                // are missing or can't be removed.
                TryDelete(baseName);
                TryDelete(sdb);
                TryDelete(slog);
            }
        }

        /// <summary>撤销/修复时用：把备份里的 LSA 值重新同步进策略库。</summary>
        public static bool SyncFromBackup(BackupFile backup, LogSink log)
        {
            // A null backup has nothing to restore and counts as success.
            if (backup == null)
            {
                return true;
            }
            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (RegValueSnapshot snap in backup.Values)
            {
                // Values that did not exist when the backup was taken are skipped, so their policy
                // entries are left untouched rather than removed.
                if (!snap.Existed)
                {
                    continue;
                }
                // A snapshot is mapped back to a table entry by registry path and value name, both
                // compared ignoring case. Snapshots of unrelated registry values match nothing and
                // are dropped.
                LsaValueSpec matched = LsaValues.Find(delegate(LsaValueSpec s)
                {
                    return string.Equals(s.RegPath, snap.Path, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(s.Name, snap.Name, StringComparison.OrdinalIgnoreCase);
                });
                int value;
                // Snapshot values are text, and any that don't parse as int are skipped. Example:
                // a snapshot of Lsa\forceguest with Value "1" yields 1 under the ForceGuest
                // InfKey.
                if (matched != null && int.TryParse(snap.Value, out value))
                {
                    map[matched.InfKey] = value;
                }
            }
            // If the backup holds none of the nine LSA values, secedit is never run.
            if (map.Count == 0)
            {
                return true;
            }
            log.Info("正在把备份里的 LSA 设置同步回本地安全策略库…");
            // Guest removal is off, so a restore never touches the network-logon deny right.
            return Apply(map, false, log);
        }

        /// <summary>
        /// Matches "Guest" or "Guests" by name, or a starred entry that ends with "-501" or equals
        /// "*S-1-5-32-546" ignoring case. Both tests run after trimming, and null or empty input
        /// returns false.
        /// </summary>
        public static bool IsGuestEntry(string entry)
        {
            if (string.IsNullOrEmpty(entry))
            {
                return false;
            }
            string e = entry.Trim();
            // && binds tighter than ||, so the star requirement applies only to the two SID tests.
            // Example: "*S-1-5-21-1-2-3-501" matches, while "Guest2" and an unstarred
            // "S-1-5-32-546" do not.
            return string.Equals(e, "Guest", StringComparison.OrdinalIgnoreCase)
                || string.Equals(e, "Guests", StringComparison.OrdinalIgnoreCase)
                || e.StartsWith("*", StringComparison.Ordinal)
                   && (e.EndsWith("-501", StringComparison.Ordinal)
                       || string.Equals(e.Substring(1), "S-1-5-32-546", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Exports one secedit area ("SECURITYPOLICY" or "USER_RIGHTS" in this file) to path with a
        /// two-minute timeout. Success needs both a successful process result and the file on disk.
        /// </summary>
        private static bool Export(string path, string area)
        {
            ProcessOutput r = ProcessRunner.RunSystem(
                "secedit.exe",
                "/export /cfg \"" + path + "\" /areas " + area + " /quiet",
                120000);
            return r.Success && File.Exists(path);
        }

        /// <summary>
        /// Collects only lines inside the [Registry Values] section. Any other section header ends
        /// it, and blank lines and ';' comments are skipped everywhere.
        /// </summary>
        private static Dictionary<string, int> ParseRegistryValues(string infPath)
        {
            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            bool inSection = false;
            foreach (string rawLine in File.ReadAllLines(infPath, Encoding.Unicode))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith(";", StringComparison.Ordinal))
                {
                    continue;
                }
                if (line.StartsWith("[", StringComparison.Ordinal))
                {
                    inSection = string.Equals(line, "[Registry Values]", StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                if (!inSection)
                {
                    continue;
                }
                int eq = line.IndexOf('=');
                // eq <= 0 also drops lines that begin with '=' and therefore have no key.
                if (eq <= 0)
                {
                    continue;
                }
                string key = line.Substring(0, eq).Trim();
                string rest = line.Substring(eq + 1).Trim();
                // Values have the form type,data, and the number after the first comma is the
                // data. Example: "...\NoLMHash=4,1" gives key "...\NoLMHash" and value 1. Data
                // that contains more commas or text fails TryParse and is left out.
                int comma = rest.IndexOf(',');
                if (comma < 0)
                {
                    continue;
                }
                int value;
                if (int.TryParse(rest.Substring(comma + 1).Trim(), out value))
                {
                    // A repeated key keeps its last value.
                    map[key] = value;
                }
            }
            return map;
        }

        private static string TempFile(string tag)
        {
            // Example result: <temp>\LanShareFix\lsf-pol-<32 hex digits>.inf; the "N" format
            // writes the GUID without dashes.
            return Path.Combine(TempDirectory(), "lsf-" + tag + "-" + Guid.NewGuid().ToString("N") + ".inf");
        }

        private static string TempDirectory()
        {
            string dir = Path.Combine(Path.GetTempPath(), "LanShareFix");
            // CreateDirectory does nothing when the folder already exists, so calling it on every
            // use is harmless.
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static void TryDelete(string path)
        {
            // Failures are swallowed so cleanup inside finally blocks never replaces the real
            // result with an exception.
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }
    }
}
