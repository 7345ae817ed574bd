/*
 * Wraps Win32 and .NET environment queries about the current process and OS. The token's mandatory
 * integrity level and Administrators group membership are each queried once and cached in static
 * nullable fields. IsAdministrator combines the two: a group member counts as elevated only at
 * High or System integrity. The version helpers compare Environment.OSVersion numbers.
 * StartAsCurrentUser launches a program through the shell and logs failures to AppLog.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace ShareFix.Core {
    /// <summary>Win32 原生接口封装。全部用平台自带的 advapi32/kernel32，不依赖任何第三方组件。</summary>
    internal static class Native {
        /// <summary>
        /// The TOKEN_QUERY access right, which is enough to read token information.
        /// </summary>
        private const uint TokenQuery = 0x0008;
        private const int TokenIntegrityLevel = 25; // TOKEN_INFORMATION_CLASS.TokenIntegrityLevel

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr tokenHandle, int tokenInformationClass,
            IntPtr tokenInformation, int tokenInformationLength, out int returnLength);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetSidSubAuthorityCount(IntPtr sid);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetSidSubAuthority(IntPtr sid, int subAuthorityIndex);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Null means the value has not been queried yet. A failed query is cached as well, as
        /// Unknown or false, and is not retried.
        /// </summary>
        private static bool? _isInAdministratorsGroup;
        private static IntegrityLevel? _integrity;

        public static IntegrityLevel Integrity {
            get {
                if (_integrity.HasValue) return _integrity.Value;
                _integrity = QueryIntegrityLevel();
                return _integrity.Value;
            }
        }

        private static IntegrityLevel QueryIntegrityLevel() {
            IntPtr token = IntPtr.Zero;
            IntPtr buffer = IntPtr.Zero;
            try {
                if (!OpenProcessToken(GetCurrentProcess(), TokenQuery, out token))
                    return IntegrityLevel.Unknown;

                int needed;
                // This first call passes no buffer and serves only to learn the required size in
                // needed; its return value is ignored, as is usual for Win32 size queries.
                GetTokenInformation(token, TokenIntegrityLevel, IntPtr.Zero, 0, out needed);
                if (needed <= 0)
                    return IntegrityLevel.Unknown;

                // Unmanaged memory that must be released; the finally block frees it on every
                // return path, including the early ones.
                buffer = Marshal.AllocHGlobal(needed);
                if (!GetTokenInformation(token, TokenIntegrityLevel, buffer, needed, out needed))
                    return IntegrityLevel.Unknown;

                // TOKEN_MANDATORY_LABEL { SID_AND_ATTRIBUTES Label; } —— label 结构的第一个字段是 PSID 指针
                IntPtr sid = Marshal.ReadIntPtr(buffer);
                if (sid == IntPtr.Zero)
                    return IntegrityLevel.Unknown;

                // GetSidSubAuthorityCount returns a pointer to a one-byte count, which is why
                // ReadByte is used.
                int count = Marshal.ReadByte(GetSidSubAuthorityCount(sid));
                if (count <= 0)
                    return IntegrityLevel.Unknown;

                // The last sub-authority of the label SID is the integrity RID. For example,
                // 0x3000 maps to High. Any value other than the four listed gives Unknown.
                int level = Marshal.ReadInt32(GetSidSubAuthority(sid, count - 1));
                switch (level) {
                    case 0x1000: return IntegrityLevel.Low;
                    case 0x2000: return IntegrityLevel.Medium;
                    case 0x3000: return IntegrityLevel.High;
                    case 0x4000: return IntegrityLevel.System;
                    default: return IntegrityLevel.Unknown;
                }
            } catch {
                return IntegrityLevel.Unknown;
            } finally {
                if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
                // The buffer and the token are each released only if they were obtained, so early
                // returns are safe.
                if (token != IntPtr.Zero) CloseHandle(token);
            }
        }

        public static string IntegrityText {
            get {
                switch (Integrity) {
                    case IntegrityLevel.Low: return "低完整性";
                    case IntegrityLevel.Medium: return "普通权限";
                    case IntegrityLevel.High: return "管理员";
                    case IntegrityLevel.System: return "系统权限";
                    default: return "未知";
                }
            }
        }

        /// <summary>
        /// Exceptions from WindowsIdentity or IsInRole are caught, and the false result is cached
        /// like any other.
        /// </summary>
        public static bool IsInAdministratorsGroup {
            get {
                if (_isInAdministratorsGroup.HasValue) return _isInAdministratorsGroup.Value;
                bool value = false;
                try {
                    using (var identity = WindowsIdentity.GetCurrent()) {
                        var principal = new WindowsPrincipal(identity);
                        value = principal.IsInRole(WindowsBuiltInRole.Administrator);
                    }
                } catch {
                    // 身份查询本身失败就按非管理员处理，绝不因此崩掉检测
                    value = false;
                }
                _isInAdministratorsGroup = value;
                return value;
            }
        }

        /// <summary>在管理员组内且进程跑在高完整性（UAC 提升后）时返回 true；完整性无法判断时只看组成员身份。</summary>
        public static bool IsAdministrator {
            get {
                if (!IsInAdministratorsGroup) return false;
                var level = Integrity;
                if (level == IntegrityLevel.Unknown) return true;
                // A group member running unelevated at Medium integrity gets false here.
                return level == IntegrityLevel.High || level == IntegrityLevel.System;
            }
        }

        public static bool Is64BitOperatingSystem {
            get { return Environment.Is64BitOperatingSystem; }
        }

        public static bool Is64BitProcess {
            get { return Environment.Is64BitProcess; }
        }

        public static Version OsVersion {
            get { return Environment.OSVersion.Version; }
        }

        public static bool IsWindows8OrNewer {
            get {
                var v = OsVersion;
                // Windows 8 is version 6.2. For example, 6.1 gives false, and 6.3 or any 10.x
                // gives true.
                return v.Major > 6 || (v.Major == 6 && v.Minor >= 2);
            }
        }

        public static bool IsWindows10OrNewer {
            get { return OsVersion.Major >= 10; }
        }

        /// <summary>通过 Shell 启动指定程序，失败时记日志并返回 false。</summary>
        public static bool StartAsCurrentUser(string fileName, string arguments) {
            try {
                var startInfo = new ProcessStartInfo();
                startInfo.FileName = fileName;
                startInfo.Arguments = arguments ?? string.Empty;
                startInfo.UseShellExecute = true;
                Process.Start(startInfo);
                return true;
            } catch (Exception ex) {
                AppLog.Write("启动失败 " + fileName + ": " + ex.Message);
                return false;
            }
        }
    }
}
