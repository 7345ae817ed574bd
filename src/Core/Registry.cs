/*
 * Reads, writes, deletes and restores registry values addressed by a text path with a hive prefix
 * plus a value name. OpenBase splits the hive from the subkey path, and every other operation goes
 * through it. Read captures a value as a RegValueSnapshot holding its kind and a text form of its
 * data. WriteInt and WriteString read first, so they can skip writes that would change nothing and
 * log the old value. Restore turns a snapshot back into a typed value, or deletes a value that had
 * not existed. Failures become false, null or an empty result, with a log line wherever a LogSink
 * is given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Win32;

namespace ShareFix.Core
{
    /// <summary>
    /// A text form of one registry value. Value holds invariant decimal for DWord and QWord,
    /// newline-joined lines for MultiString, Base64 for Binary and the plain text otherwise. Kind
    /// holds a RegistryValueKind name, which Restore parses back.
    /// </summary>
    public sealed class RegValueSnapshot
    {
        public string Path { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public bool Existed { get; set; }
        public string Kind { get; set; } = "DWord"; // DWord / String / MultiString / Binary / ExpandString / QWord
        public string Value { get; set; } = string.Empty;

        public string DisplayValue
        {
            get
            {
                // Example: Kind DWord with Value 27 shows as "27 (0x1B)". A value that did not
                // exist shows the not-present marker, and non-numeric text is returned unchanged.
                if (!Existed) return "(原本不存在)";
                if (string.Equals(Kind, "DWord", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(Kind, "QWord", StringComparison.OrdinalIgnoreCase))
                {
                    long v;
                    if (long.TryParse(Value, NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out v))
                    {
                        return v.ToString(CultureInfo.InvariantCulture) + " (0x" + v.ToString("X", CultureInfo.InvariantCulture) + ")";
                    }
                }
                return Value;
            }
        }
    }

    internal static class Reg
    {
        /// <summary>
        /// Full paths with hive prefixes, in the form OpenBase accepts.
        /// </summary>
        public const string Lsa =
            @"HKLM\SYSTEM\CurrentControlSet\Control\Lsa";
        public const string LsaMsv =
            @"HKLM\SYSTEM\CurrentControlSet\Control\Lsa\MSV1_0";
        public const string LanmanWorkstation =
            @"HKLM\SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters";
        public const string LanmanWorkstationPolicy =
            @"HKLM\SOFTWARE\Policies\Microsoft\Windows\LanmanWorkstation";
        public const string LanmanServer =
            @"HKLM\SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters";
        public const string NetBt =
            @"HKLM\SYSTEM\CurrentControlSet\Services\NetBT\Parameters";
        public const string Browser =
            @"HKLM\SYSTEM\CurrentControlSet\Services\Browser\Parameters";
        public const string PrintControl =
            @"HKLM\SYSTEM\CurrentControlSet\Control\Print";
        public const string PrintPolicies =
            @"HKLM\SOFTWARE\Policies\Microsoft\Windows NT\Printers";
        public const string PointAndPrint =
            @"HKLM\SOFTWARE\Policies\Microsoft\Windows NT\Printers\PointAndPrint";

        public static RegistryKey OpenBase(string path, out string subKeyPath)
        {
            // Returns the predefined hive key for a recognised prefix and hands back the rest of
            // the path through subKeyPath. For null, empty or unknown prefixes it returns null and
            // leaves subKeyPath as the input. The hive keys are shared static RegistryKey objects,
            // and callers here never dispose them.
            subKeyPath = path;
            if (string.IsNullOrEmpty(path)) return null;
            string trimmed = path.Trim();
            string rest;
            // Short and long hive names are both accepted, ignoring case. The prefix must be
            // followed by a backslash, so a bare "HKLM" is not recognised.
            if (StartsWithKey(trimmed, "HKLM", "HKEY_LOCAL_MACHINE", out rest))
            {
                subKeyPath = rest;
                return Registry.LocalMachine;
            }
            if (StartsWithKey(trimmed, "HKCU", "HKEY_CURRENT_USER", out rest))
            {
                subKeyPath = rest;
                return Registry.CurrentUser;
            }
            if (StartsWithKey(trimmed, "HKCR", "HKEY_CLASSES_ROOT", out rest))
            {
                subKeyPath = rest;
                return Registry.ClassesRoot;
            }
            if (StartsWithKey(trimmed, "HKU", "HKEY_USERS", out rest))
            {
                subKeyPath = rest;
                return Registry.Users;
            }
            return null;
        }

        private static bool StartsWithKey(string path, string shortName, string longName, out string sub)
        {
            sub = null;
            // Example: "hklm\SOFTWARE\X" with short name HKLM gives sub "SOFTWARE\X".
            if (path.StartsWith(shortName + "\\", StringComparison.OrdinalIgnoreCase))
            {
                sub = path.Substring(shortName.Length + 1);
                return true;
            }
            if (path.StartsWith(longName + "\\", StringComparison.OrdinalIgnoreCase))
            {
                sub = path.Substring(longName.Length + 1);
                return true;
            }
            return false;
        }

        public static bool KeyExists(string path)
        {
            // Opens the key read-only. An unknown hive, a missing key or any exception, such as
            // denied access, all report false.
            try
            {
                string sub;
                RegistryKey root = OpenBase(path, out sub);
                if (root == null) return false;
                using (RegistryKey key = root.OpenSubKey(sub, false))
                {
                    return key != null;
                }
            }
            catch
            {
                return false;
            }
        }

        public static RegValueSnapshot Read(string path, string name)
        {
            // The snapshot starts with Existed false, and that is what callers get for an unknown
            // hive, a missing key, a missing value or an exception.
            var snapshot = new RegValueSnapshot { Path = path, Name = name, Existed = false };
            try
            {
                string sub;
                RegistryKey root = OpenBase(path, out sub);
                if (root == null) return snapshot;
                using (RegistryKey key = root.OpenSubKey(sub, false))
                {
                    if (key == null) return snapshot;
                    // DoNotExpandEnvironmentNames keeps ExpandString data with its %VAR%
                    // references, so Restore writes back the unexpanded text.
                    object raw = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    if (raw == null) return snapshot;
                    snapshot.Existed = true;
                    RegistryValueKind kind;
                    // If the kind cannot be read, it becomes Unknown and falls to the default text
                    // conversion below.
                    try { kind = key.GetValueKind(name); }
                    catch { kind = RegistryValueKind.Unknown; }
                    snapshot.Kind = kind.ToString();
                    switch (kind)
                    {
                        case RegistryValueKind.DWord:
                        case RegistryValueKind.QWord:
                            // DWord and QWord are stored as invariant decimal, so ReadInt,
                            // WriteInt and Restore can parse them back.
                            snapshot.Value = Convert.ToInt64(raw, CultureInfo.InvariantCulture)
                                .ToString(CultureInfo.InvariantCulture);
                            break;
                        case RegistryValueKind.MultiString:
                            // Lines are joined with \n, and Restore splits on the same character.
                            snapshot.Value = string.Join("\n", (string[])raw);
                            break;
                        case RegistryValueKind.Binary:
                            snapshot.Value = Convert.ToBase64String((byte[])raw);
                            break;
                        default:
                            snapshot.Value = Convert.ToString(raw, CultureInfo.InvariantCulture) ?? string.Empty;
                            break;
                    }
                }
            }
            catch
            {
                return snapshot;
            }
            return snapshot;
        }

        public static int? ReadInt(string path, string name)
        {
            // A String value holding digits also parses here, so text "1" reads as 1, while
            // non-numeric data gives null. The long result is narrowed to int with a cast.
            RegValueSnapshot s = Read(path, name);
            if (!s.Existed) return null;
            long v;
            if (long.TryParse(s.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
                return (int)v;
            return null;
        }

        public static string ReadString(string path, string name)
        {
            RegValueSnapshot s = Read(path, name);
            return s.Existed ? s.Value : null;
        }

        public static bool? ReadBool(string path, string name)
        {
            // Any non-zero integer is true. A missing or non-numeric value gives null.
            int? v = ReadInt(path, name);
            return v.HasValue ? (bool?)(v.Value != 0) : null;
        }

        public static bool WriteInt(string path, string name, int value, string note, LogSink log)
        {
            // The write is skipped only when the value exists, is a DWord and has the same decimal
            // text. For example, an existing QWord 0 is rewritten as DWord 0. Both branches return
            // true, so true means the value now matches, not that a write happened.
            RegValueSnapshot before = Read(path, name);
            if (before.Existed && string.Equals(before.Kind, "DWord", StringComparison.OrdinalIgnoreCase) &&
                before.Value == value.ToString(CultureInfo.InvariantCulture))
            {
                log.Info("已符合要求：" + Shorten(path) + "\\" + name + " = " + value);
                return true;
            }
            if (!TryWrite(path, name, value, RegistryValueKind.DWord, log))
                return false;
            // The change line includes the previous value through DisplayValue, and the note when
            // one is given.
            log.Change("写入 " + Shorten(path) + "\\" + name + " = " + value +
                       "（原值 " + before.DisplayValue + "）" +
                       (string.IsNullOrEmpty(note) ? string.Empty : " · " + note));
            return true;
        }

        public static bool WriteString(string path, string name, string value, string note, LogSink log)
        {
            RegValueSnapshot before = Read(path, name);
            // Only the text is compared, not the kind. An ExpandString or a DWord whose text
            // equals value is treated as already correct.
            if (before.Existed && before.Value == value)
            {
                log.Info("已符合要求：" + Shorten(path) + "\\" + name + " = " + value);
                return true;
            }
            if (!TryWrite(path, name, value, RegistryValueKind.String, log))
                return false;
            log.Change("写入 " + Shorten(path) + "\\" + name + " = " + value +
                       "（原值 " + before.DisplayValue + "）" +
                       (string.IsNullOrEmpty(note) ? string.Empty : " · " + note));
            return true;
        }

        public static bool DeleteValue(string path, string name, LogSink log)
        {
            // A value that is already absent counts as success without a log line.
            RegValueSnapshot before = Read(path, name);
            if (!before.Existed)
                return true;
            try
            {
                string sub;
                RegistryKey root = OpenBase(path, out sub);
                // An unknown hive is an error. A key that is missing when reopened for writing
                // counts as success.
                if (root == null) { log.Error("无法识别的注册表路径：" + path); return false; }
                using (RegistryKey key = root.OpenSubKey(sub, true))
                {
                    if (key == null) return true;
                    // With throwOnMissingValue set to false, a value removed between the read and
                    // this call does not throw.
                    key.DeleteValue(name, false);
                }
                log.Change("删除 " + Shorten(path) + "\\" + name +
                           "（原值 " + before.DisplayValue + "）");
                return true;
            }
            catch (Exception ex)
            {
                log.Error("删除注册表值失败 " + Shorten(path) + "\\" + name + "：" + ex.Message);
                return false;
            }
        }

        private static bool TryWrite(string path, string name, object value,
            RegistryValueKind kind, LogSink log)
        {
            try
            {
                string sub;
                RegistryKey root = OpenBase(path, out sub);
                if (root == null) { log.Error("无法识别的注册表路径：" + path); return false; }
                // CreateSubKey opens the key for writing and creates any missing parts of the
                // path, so writes under keys that do not exist yet still succeed.
                using (RegistryKey key = root.CreateSubKey(sub))
                {
                    if (key == null) { log.Error("无法创建注册表项：" + path); return false; }
                    // The kind is passed explicitly, so a DWord step is stored as REG_DWORD and a
                    // text step as REG_SZ.
                    key.SetValue(name, value, kind);
                    return true;
                }
            }
            catch (Exception ex)
            {
                log.Error("写注册表失败 " + Shorten(path) + "\\" + name + "：" + ex.Message +
                          "（通常是缺少管理员权限）");
                return false;
            }
        }

        public static bool Restore(RegValueSnapshot snapshot, LogSink log)
        {
            // A null snapshot is treated as nothing to restore.
            if (snapshot == null) return true;
            try
            {
                if (!snapshot.Existed)
                {
                    // 原本不存在 → 删除（若之后被改过）
                    if (!Read(snapshot.Path, snapshot.Name).Existed) return true;
                    string sub;
                    RegistryKey root = OpenBase(snapshot.Path, out sub);
                    using (RegistryKey key = root == null ? null : root.OpenSubKey(sub, true))
                    {
                        if (key != null) key.DeleteValue(snapshot.Name, false);
                    }
                    log.Change("还原：删除 " + Shorten(snapshot.Path) + "\\" + snapshot.Name);
                    return true;
                }
                string subPath;
                RegistryKey baseKey = OpenBase(snapshot.Path, out subPath);
                if (baseKey == null) return false;
                // The key is recreated if needed, then Value is converted back by kind. A parse
                // failure, such as non-numeric text for a DWord, throws into the catch and returns
                // false.
                using (RegistryKey key = baseKey.CreateSubKey(subPath))
                {
                    if (key == null) return false;
                    RegistryValueKind kind = ParseKind(snapshot.Kind);
                    object v;
                    switch (kind)
                    {
                        case RegistryValueKind.DWord:
                            // Parsed as long and then cast to int, matching the decimal text Read
                            // produces for DWords.
                            v = (int)long.Parse(snapshot.Value, CultureInfo.InvariantCulture);
                            break;
                        case RegistryValueKind.QWord:
                            v = long.Parse(snapshot.Value, CultureInfo.InvariantCulture);
                            break;
                        case RegistryValueKind.Binary:
                            v = Convert.FromBase64String(snapshot.Value);
                            break;
                        case RegistryValueKind.MultiString:
                            // Empty text becomes an empty array, because splitting an empty string
                            // would give one empty line instead.
                            v = snapshot.Value.Length == 0
                                ? new string[0]
                                : snapshot.Value.Split(new[] { "\n" }, StringSplitOptions.None);
                            break;
                        default:
                            v = snapshot.Value;
                            break;
                    }
                    key.SetValue(snapshot.Name, v, kind);
                }
                log.Change("还原：" + Shorten(snapshot.Path) + "\\" + snapshot.Name +
                           " = " + snapshot.DisplayValue);
                return true;
            }
            catch (Exception ex)
            {
                log.Error("还原注册表值失败 " + Shorten(snapshot.Path) + "\\" + snapshot.Name + "：" + ex.Message);
                return false;
            }
        }

        private static RegistryValueKind ParseKind(string kind)
        {
            // Kind names are matched ignoring case. Empty or unparseable names fall back to
            // String, so the value is written as plain text.
            if (string.IsNullOrEmpty(kind)) return RegistryValueKind.String;
            try
            {
                return (RegistryValueKind)Enum.Parse(typeof(RegistryValueKind), kind, true);
            }
            catch
            {
                return RegistryValueKind.String;
            }
        }

        public static string Shorten(string path)
        {
            if (string.IsNullOrEmpty(path)) return string.Empty;
            // Used for log text. Example: "HKLM\SYSTEM\CurrentControlSet\Services\X" becomes
            // "HKLM\…\Services\X", and other paths are returned unchanged.
            if (path.StartsWith(@"HKLM\SYSTEM\CurrentControlSet\", StringComparison.OrdinalIgnoreCase))
                return @"HKLM\…\" + path.Substring(@"HKLM\SYSTEM\CurrentControlSet\".Length);
            return path;
        }

        public static List<string> GetSubKeyNames(string path)
        {
            // Read-only listing. Any failure yields an empty list, which looks the same as a key
            // with no subkeys.
            var list = new List<string>();
            try
            {
                string sub;
                RegistryKey root = OpenBase(path, out sub);
                if (root == null) return list;
                using (RegistryKey key = root.OpenSubKey(sub, false))
                {
                    if (key == null) return list;
                    list.AddRange(key.GetSubKeyNames());
                }
            }
            catch
            {
                // ignore
            }
            return list;
        }
    }
}
