/*
 * Describes one security option that lives both in the registry and in the local security policy
 * database, with its registry path, three integer values and the key that finds it in secedit
 * export text.
 */
namespace ShareFix.Core
{
    /// <summary>
    /// 共享/远程相关安全选项：同一项被写在注册表里，也被写在本地安全策略库（secedit）里。
    /// </summary>
    internal sealed class LsaValueSpec
    {
        public string Name { get; set; } = string.Empty;
        public string RegPath { get; set; } = string.Empty;
        /// <summary>
        /// The three values are plain ints that default to zero; nothing here checks their range.
        /// </summary>
        public int GuestValue { get; set; }
        public int ClassicValue { get; set; }
        public int HardenValue { get; set; }
        /// <summary>secedit 导出文本里用来定位这一项的键名。</summary>
        public string InfKey { get; set; } = string.Empty;
        /// <summary>控制台里实际显示的名称（对应 secpol.msc 的条目）。</summary>
        public string Display { get; set; } = string.Empty;
    }
}
