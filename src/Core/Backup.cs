/*
 * Defines the backup record: snapshots of registry values, service start modes and firewall rules,
 * plus SMB1 and guest-account state. The XmlRoot attribute and public settable properties let
 * XmlSerializer write and read it. The property initializers give new instances their defaults,
 * including the creation time and machine name, and a loaded file replaces these with its stored
 * values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Serialization;

namespace ShareFix.Core
{
    public sealed class ServiceSnapshot
    {
        public string Name { get; set; } = string.Empty;
        public int StartMode { get; set; }
    }

    public sealed class FirewallRuleSnapshot
    {
        public string Name { get; set; } = string.Empty;
        public bool Existed { get; set; }
    }

    [XmlRoot("ShareFixBackup")]
    public sealed class BackupFile
    {
        public int Schema { get; set; } = 1;
        public string Product { get; set; } = "局域网共享修复工具Ver 1.0";
        public DateTime Created { get; set; } = DateTime.Now;
        public string Machine { get; set; } = Environment.MachineName;
        public string Mode { get; set; } = string.Empty;
        public string Note { get; set; } = string.Empty;

        public List<RegValueSnapshot> Values { get; set; } = new List<RegValueSnapshot>();
        public List<ServiceSnapshot> Services { get; set; } = new List<ServiceSnapshot>();
        public List<FirewallRuleSnapshot> FirewallRules { get; set; } = new List<FirewallRuleSnapshot>();

        /// <summary>
        /// The value is nullable, and Smb1ValueExisted records separately whether it was present.
        /// </summary>
        public int? Smb1Value { get; set; }
        public bool Smb1ValueExisted { get; set; }

        /// <summary>
        /// 来宾账户原始启用状态。
        /// </summary>
        public bool? GuestWasDisabled { get; set; }

        /// <summary>
        /// Excluded from serialization, so the file's own location is never stored inside the
        /// backup.
        /// </summary>
        [XmlIgnore]
        public string FilePath { get; set; } = string.Empty;

        public string Caption
        {
            get
            {
                // Invariant culture keeps the timestamp format the same under any system locale;
                // two spaces separate it from the mode text.
                return Created.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  " + Mode;
            }
        }

        public string Summary
        {
            get
            {
                // Counts only the three lists; SMB1 and guest-account state are not reflected in
                // the summary.
                return Values.Count.ToString() + " 个注册表值 · " + Services.Count.ToString() + " 个服务 · " + FirewallRules.Count.ToString() + " 条防火墙规则";
            }
        }
    }
}
