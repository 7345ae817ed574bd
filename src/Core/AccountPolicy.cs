/*
 * Reads and changes local Windows account state and the administrative-share switches. GetUser
 * queries WMI for one local account and returns a LocalUserInfo snapshot. SetUserEnabled reads
 * that snapshot first and runs net user only when the current state differs from the requested
 * one. ClearGuestPassword and EnableAdminShares act directly, pass the given LogSink along or
 * write to it, and return whether the step succeeded.
 */
using System;
using System.Management;

namespace ShareFix.Core
{
    internal sealed class LocalUserInfo
    {
        public string Name { get; set; } = string.Empty;
        public bool Exists { get; set; }
        public bool Disabled { get; set; }
        public bool PasswordRequired { get; set; }
        public bool Locked { get; set; }

        /// <summary>
        /// An absent account reports the not-found text before Disabled is looked at, so a default
        /// instance never reads as enabled or disabled.
        /// </summary>
        public string StatusText
        {
            get
            {
                if (!Exists) return "不存在";
                return Disabled ? "已禁用" : "已启用";
            }
        }
    }

    internal static class AccountPolicy
    {
        public const string GuestName = "Guest";

        public static LocalUserInfo GetUser(string name)
        {
            LocalUserInfo info = new LocalUserInfo { Name = name };
            try
            {
                // Backslashes are doubled before quotes are escaped, which keeps the name a single
                // WQL string literal; reversing the order would double the backslash added for
                // each quote.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Name, Disabled, PasswordRequired, Lockout FROM Win32_UserAccount WHERE LocalAccount=True AND Name='" + name.Replace("\\", "\\\\").Replace("'", "\\'") + "'"))
                foreach (ManagementObject node in searcher.Get())
                {
                    info.Exists = true;
                    info.Disabled = Convert.ToBoolean(node["Disabled"]);
                    info.PasswordRequired = Convert.ToBoolean(node["PasswordRequired"]);
                    info.Locked = Convert.ToBoolean(node["Lockout"]);
                    node.Dispose();
                    break;
                }
            }
            catch (Exception ex)
            {
                AppLog.Write("读取用户 " + name + " 失败: " + ex.Message);
            }
            return info;
        }

        public static bool SetUserEnabled(string name, bool enabled, LogSink log)
        {
            LocalUserInfo current = GetUser(name);
            if (!current.Exists)
            {
                log.Warn("本机没有 " + name + " 账户，跳过");
                return false;
            }
            // Disabled equal to !enabled means the account already matches; for example, enabling
            // an account whose Disabled is false skips net user and still returns true.
            if (current.Disabled != enabled)
            {
                log.Info(name + " 账户状态已符合要求（" + current.StatusText + "）");
                return true;
            }
            ProcessOutput output = ProcessRunner.Net("user " + name + " /active:" + (enabled ? "yes" : "no"), 15000);
            if (output.Success)
            {
                log.Change((enabled ? "启用" : "禁用") + " " + name + " 来宾账户");
                return true;
            }
            log.Error((enabled ? "启用" : "禁用") + name + " 账户失败：" + Services.FirstLine(output.Combined));
            return false;
        }

        public static bool ClearGuestPassword(LogSink log)
        {
            // The empty quoted argument makes net user set the Guest password to an empty string.
            ProcessOutput output = ProcessRunner.Net("user Guest \"\"", 15000);
            if (output.Success)
            {
                log.Change("已将 Guest 密码清空");
                return true;
            }
            log.Error("清空 Guest 密码失败：" + Services.FirstLine(output.Combined));
            return false;
        }

        public static bool EnableAdminShares(bool enable, LogSink log)
        {
            int value = enable ? 1 : 0;
            bool success = Reg.WriteInt("HKLM\\SYSTEM\\CurrentControlSet\\Services\\LanmanServer\\Parameters", "AutoShareWks", value, enable ? "开启系统盘管理共享" : "关闭管理共享", log);
            // The non-short-circuit &= writes the server value even when the workstation write
            // failed, and the result is true only if both succeeded.
            success &= Reg.WriteInt("HKLM\\SYSTEM\\CurrentControlSet\\Services\\LanmanServer\\Parameters", "AutoShareServer", value, enable ? "开启数据盘管理共享" : "关闭管理共享", log);
            return success;
        }
    }
}
