/*
 * Holds what was read about network logon denials from an exported policy: whether the export
 * worked, whether guest is denied, and the denied entries.
 */
using System.Collections.Generic;

namespace ShareFix.Core
{
    internal sealed class NetworkLogonPolicy
    {
        public bool Exported { get; set; }
        public bool GuestDenied { get; set; }
        public List<string> DenyEntries { get; set; } = new List<string>();
        public string RawLine { get; set; } = string.Empty;

        /// <summary>
        /// Exported is checked first, so a failed read reports failure even if entries exist;
        /// entries "A" and "B" give "A, B".
        /// </summary>
        public string Summary
        {
            get
            {
                if (!Exported) return "读取失败";
                if (DenyEntries.Count == 0) return "未限制任何账户";
                return string.Join(", ", DenyEntries.ToArray());
            }
        }
    }
}
