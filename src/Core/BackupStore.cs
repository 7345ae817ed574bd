/*
 * Keeps rollback snapshots as XML files in AppLog.BackupDirectory and replays them. Save names
 * each file from the snapshot's creation time and Mode. Load reads one file and records where it
 * came from. List loads every *.xml file in that directory and sorts them newest first. Restore
 * writes back registry values and service start modes, deletes firewall rules that did not exist
 * before, and handles the SMB1 value and the Guest account. It then restarts the two Lanman
 * services and reports whether every counted step succeeded. Save, Load and List log exceptions
 * instead of throwing; they return null or the entries gathered so far.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace ShareFix.Core
{
    // 回滚：每一次应用修复怕越搞越糟，所以动手前先把关键设置存下来，
    // 用户点"还原"就能回到本次操作之前的状态。备份是可以读出来看的 XML 小文件。
    internal static class BackupStore
    {
        // 写入备份，返回文件路径；失败返回 null。
        public static string Save(BackupFile backup)
        {
            // A null snapshot returns null without touching the disk, the same result as a failed
            // write.
            if (backup == null) return null;
            try
            {
                Directory.CreateDirectory(AppLog.BackupDirectory);
                // The stamp is culture-invariant and has one-second resolution. Two saves in the
                // same second with the same Mode get the same name, and FileMode.Create overwrites
                // the earlier file.
                string stamp = backup.Created.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                string file = Path.Combine(AppLog.BackupDirectory,
                    "sharefix-" + stamp + "-" + Sanitize(backup.Mode) + ".xml");

                var ser = new XmlSerializer(typeof(BackupFile));
                using (var fs = new FileStream(file, FileMode.Create, FileAccess.Write))
                    ser.Serialize(fs, backup);
                // FilePath is assigned only after serialization succeeds, so the caller's object
                // reports where it was written.
                backup.FilePath = file;
                AppLog.Write("已保存备份: " + file);
                return file;
            }
            catch (Exception ex) { AppLog.Write("保存备份失败: " + ex.Message); return null; }
        }

        // 读取所有备份，按时间由新到旧排序。
        public static List<BackupFile> List()
        {
            var result = new List<BackupFile>();
            try
            {
                // A missing directory means no backups have been saved yet, so the result is an
                // empty list rather than an error.
                if (!Directory.Exists(AppLog.BackupDirectory)) return result;
                foreach (string file in Directory.GetFiles(AppLog.BackupDirectory, "*.xml"))
                {
                    // Load returns null for unreadable or malformed files, so one bad file is
                    // skipped instead of hiding the rest.
                    BackupFile b = Load(file);
                    if (b != null) result.Add(b);
                }
            }
            catch (Exception ex) { AppLog.Write("枚举备份失败: " + ex.Message); }
            // Sorting sits outside the try, so entries collected before an enumeration error are
            // still returned in order.
            return result.OrderByDescending(item => item.Created).ToList();
        }

        public static BackupFile Load(string path)
        {
            try
            {
                var ser = new XmlSerializer(typeof(BackupFile));
                // FileShare.ReadWrite：文件被别的进程打开时也能读取。
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var b = (BackupFile)ser.Deserialize(fs);
                    // The actual read location replaces any path stored in the XML.
                    if (b != null) b.FilePath = path;
                    return b;
                }
            }
            catch (Exception ex) { AppLog.Write("读取备份失败 " + path + ": " + ex.Message); return null; }
        }

        // 把备份里的内容逐项写回去。任何一项失败都只记录、不中断，
        // 因为"尽量恢复"比"恢复失败就停住"更有用。
        public static bool Restore(BackupFile backup, LogSink log)
        {
            // The log is used here before anything else, so callers must pass a non-null sink.
            if (backup == null) { log.Error("备份内容为空"); return false; }
            log.Head("开始还原：" + backup.Caption);

            // Each registry, service or firewall step that returns false adds one here, and this
            // count alone decides the return value.
            int failed = 0;
            foreach (RegValueSnapshot v in backup.Values)
            {
                if (!Reg.Restore(v, log)) failed++;
            }
            foreach (ServiceSnapshot s in backup.Services)
            {
                string mode;
                // Codes 1 to 4 are mapped explicitly. Any other stored value is restored as auto.
                switch (s.StartMode)
                {
                    case 1: mode = "system"; break;
                    case 2: mode = "auto"; break;
                    case 3: mode = "manual"; break;
                    case 4: mode = "disabled"; break;
                    default: mode = "auto"; break;
                }
                if (!Services.SetStartMode(s.Name, mode, log)) failed++;
            }
            foreach (FirewallRuleSnapshot r in backup.FirewallRules)
            {
                // 本次操作新建的规则，还原就是删掉它。
                if (!r.Existed && !FirewallManager.DeleteRule(r.Name, log)) failed++;
            }

            // A policy sync failure is only warned about and is not counted in failed.
            try { SecurityPolicy.SyncFromBackup(backup, log); }
            catch (Exception ex) { log.Warn("同步本地安全策略失败：" + ex.Message); }

            // SMB1 以前有没有这个值要分开处理：原本就没有，还原时应该删掉它，
            // 而不是写一个 0。
            if (backup.Smb1ValueExisted && backup.Smb1Value.HasValue)
                Reg.WriteInt("HKLM\\SYSTEM\\CurrentControlSet\\Services\\LanmanServer\\Parameters", "SMB1", backup.Smb1Value.Value, "还原 SMB1 设置", log);
            else if (!backup.Smb1ValueExisted)
                Reg.DeleteValue("HKLM\\SYSTEM\\CurrentControlSet\\Services\\LanmanServer\\Parameters", "SMB1", log);

            // A null flag means the Guest state was not recorded, so the account is left alone.
            // The result of this call is not counted.
            if (backup.GuestWasDisabled.HasValue)
                AccountPolicy.SetUserEnabled("Guest", !backup.GuestWasDisabled.Value, log);

            // 还原之后重启服务，让恢复出来的设置立刻生效。
            Services.RestartService("LanmanServer", log);
            // Both restarts run even after failures, and their results do not affect the return
            // value.
            Services.RestartService("LanmanWorkstation", log);

            if (failed == 0) { log.Success("还原完成，建议重启一次电脑让所有设置完全生效"); return true; }
            log.Warn("还原完成，但有 " + failed + " 项未成功（可能是权限或服务被占用）");
            return false;
        }

        // 备份文件名里不能有 Windows 文件名不支持的字符。
        private static string Sanitize(string text)
        {
            // A null or empty Mode becomes "backup", so the file name always has a suffix.
            if (string.IsNullOrEmpty(text)) return "backup";
            char[] invalid = Path.GetInvalidFileNameChars();
            // Each invalid character is replaced one-for-one with '-'; for example "a/b" becomes
            // "a-b".
            string cleaned = new string(text.Select(c => Array.IndexOf(invalid, c) >= 0 ? '-' : c).ToArray());
            // The result is capped at 24 characters: a 30-character mode keeps only its first 24.
            return cleaned.Length > 24 ? cleaned.Substring(0, 24) : cleaned;
        }
    }
}
