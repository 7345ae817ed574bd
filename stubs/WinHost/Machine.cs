// Stand-in for the Windows host (not Windows itself): one machine's state for ShareFix under Mono.
// What Windows keeps in the registry stays in Mono's registry (MONO_REGISTRY_PATH); the rest lives
// in plain text files under WINHOST_DIR, one row a line, fields split by '|'.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace WinHost
{
    /// <summary>
    /// Keeps one machine's state as rows of '|'-separated fields that Rows reads whole, Save
    /// rewrites whole and Record appends to. Registry DWORD reads and writes match value names
    /// without regard to case. Service calls combine the Start value with the running.txt list.
    /// Seed lays out the registry values, policy INF and state files that the other members read.
    /// </summary>
    public static class Machine
    {
        public const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";
        public const string FirewallKey = @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\";
        public static readonly string[] FirewallProfiles = { "DomainProfile", "StandardProfile", "PublicProfile" };
        public const string SpoolFolder = @"System32\spool\PRINTERS";
        public const string Smb1Driver = @"System32\drivers\mrxsmb10.sys";

        public static readonly Encoding Utf8 = new UTF8Encoding(false);

        public static string Dir
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("WINHOST_DIR");
                if (string.IsNullOrEmpty(dir)) throw new InvalidOperationException("WINHOST_DIR is not set (run through stubs/winhost)");
                return dir;
            }
        }

        public static string PathOf(string name)
        {
            return Path.Combine(Dir, name);
        }

        public static List<string[]> Rows(string file)
        {
            string path = PathOf(file);
            if (!File.Exists(path)) return new List<string[]>();
            return File.ReadAllLines(path, Utf8).Where(l => l.Length > 0).Select(l => l.Split('|')).ToList();
        }

        public static void Save(string file, IEnumerable<string[]> rows)
        {
            File.WriteAllLines(PathOf(file), rows.Select(r => string.Join("|", r)), Utf8);
        }

        public static string Setting(string key, string fallback = null)
        {
            string[] row = Rows("settings.txt").FirstOrDefault(r => r[0] == key);
            return row == null ? fallback : row[1];
        }

        public static void SetSetting(string key, string value)
        {
            List<string[]> rows = Rows("settings.txt").Where(r => r[0] != key).ToList();
            rows.Add(new[] { key, value });
            Save("settings.txt", rows);
        }

        public static void Record(string file, string line)
        {
            File.AppendAllText(PathOf(file), line + Environment.NewLine, Utf8);
        }

        public static bool IsThisMachine(string host)
        {
            return string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
                || host.StartsWith("127.", StringComparison.Ordinal);
        }

        // -- registry --

        /// <summary>HKLM\path; Mono keeps key names without regard to case, as Windows does.</summary>
        public static RegistryKey OpenKey(string path, bool create)
        {
            return create ? Registry.LocalMachine.CreateSubKey(path) : Registry.LocalMachine.OpenSubKey(path, true);
        }

        /// <summary>Value names are matched without regard to case, as Windows does (Mono does not).</summary>
        public static int? ReadDword(string path, string name)
        {
            using (RegistryKey key = OpenKey(path, false))
            {
                string actual = key == null ? null : key.GetValueNames().FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
                if (actual == null) return null;
                return Convert.ToInt32(key.GetValue(actual));
            }
        }

        public static void WriteDword(string path, string name, int value)
        {
            using (RegistryKey key = OpenKey(path, true))
            {
                string actual = key.GetValueNames().FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)) ?? name;
                key.SetValue(actual, value, RegistryValueKind.DWord);
            }
        }

        // -- services --

        public static int? StartType(string service)
        {
            return ReadDword(ServicesKey + service, "Start");
        }

        public static bool IsRunning(string service)
        {
            return Rows("running.txt").Any(r => string.Equals(r[0], service, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Windows' error codes: 1060 not installed, 1058 disabled, 1056 already running.</summary>
        public static int StartService(string service)
        {
            int? start = StartType(service);
            if (!start.HasValue) return 1060;
            if (start.Value == 4) return 1058;
            if (IsRunning(service)) return 1056;
            // Windows would also start the services this one depends on, or fail when one of them
            // cannot start; this stub only appends the name to running.txt.
            Record("running.txt", service);
            return 0;
        }

        /// <summary>1060 not installed, 1062 not started.</summary>
        public static int StopService(string service)
        {
            if (!StartType(service).HasValue) return 1060;
            if (!IsRunning(service)) return 1062;
            // Windows refuses to stop a service while services that depend on it are still
            // running; this stub removes the row regardless.
            Save("running.txt", Rows("running.txt").Where(r => !string.Equals(r[0], service, StringComparison.OrdinalIgnoreCase)));
            return 0;
        }

        // -- security policy database: an INF with [Registry Values] and [Privilege Rights] --

        public static Dictionary<string, Dictionary<string, string>> ReadInf(string path, Encoding encoding)
        {
            var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> current = null;
            foreach (string raw in File.ReadAllLines(path, encoding))
            {
                string line = raw.Trim();
                if (line.StartsWith("[", StringComparison.Ordinal))
                {
                    string name = line.Trim('[', ']');
                    if (!sections.TryGetValue(name, out current))
                    {
                        current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        sections[name] = current;
                    }
                    continue;
                }
                int eq = line.IndexOf('=');
                if (current != null && eq > 0) current[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return sections;
        }

        public static void WriteInf(string path, Dictionary<string, Dictionary<string, string>> sections, Encoding encoding)
        {
            var sb = new StringBuilder();
            foreach (var section in sections)
            {
                sb.AppendLine("[" + section.Key + "]");
                foreach (var entry in section.Value) sb.AppendLine(entry.Key + " = " + entry.Value);
            }
            File.WriteAllText(path, sb.ToString(), encoding);
        }

        public static string PolicyDatabase { get { return PathOf("secedit.inf"); } }

        // -- the seed: a plain new Windows 10 PC --

        /// <summary>Lays the machine anew in WINHOST_DIR, dropping the registry and state of an earlier run.</summary>
        public static void Seed()
        {
            Directory.CreateDirectory(Dir);
            string registry = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH");
            // The hive folders stay: a running process keeps its root keys open on them.
            if (!string.IsNullOrEmpty(registry) && Path.GetFullPath(registry).StartsWith(Path.GetFullPath(Dir), StringComparison.Ordinal) && Directory.Exists(registry))
            {
                foreach (string key in Directory.GetDirectories(registry).SelectMany(Directory.GetDirectories)) Directory.Delete(key, true);
            }
            foreach (string leftover in new[] { "opened.txt", "acl.txt" }) File.Delete(PathOf(leftover));
            if (Directory.Exists(PathOf(SpoolFolder))) Directory.Delete(PathOf(SpoolFolder), true);
            string[][] services =
            {
                new[] { "LanmanServer", "2" }, new[] { "LanmanWorkstation", "2" }, new[] { "Spooler", "2" },
                new[] { "FDResPub", "3" }, new[] { "SSDPSRV", "3" }, new[] { "upnphost", "3" }, new[] { "W32Time", "3" },
                new[] { "RemoteRegistry", "3" }, new[] { "Netprofm", "3" }, new[] { "lmhosts", "3" },
                new[] { "NetBT", "1" }, new[] { "mrxsmb10", "4" },
            };
            foreach (string[] service in services) WriteDword(ServicesKey + service[0], "Start", int.Parse(service[1]));
            Save("running.txt", new[] { "LanmanServer", "LanmanWorkstation", "Spooler", "Netprofm", "lmhosts" }.Select(s => new[] { s }));
            foreach (string profile in FirewallProfiles) WriteDword(FirewallKey + profile, "EnableFirewall", 1);

            var policy = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string[][] lsa =
            {
                new[] { @"Control\Lsa", "forceguest", "0" }, new[] { @"Control\Lsa", "limitblankpassworduse", "1" },
                new[] { @"Control\Lsa", "restrictanonymous", "0" }, new[] { @"Control\Lsa", "restrictanonymoussam", "1" },
                new[] { @"Control\Lsa", "everyoneincludesanonymous", "0" }, new[] { @"Control\Lsa", "NoLmHash", "1" },
                new[] { @"Control\Lsa\MSV1_0", "NtlmMinClientSec", "536870912" }, new[] { @"Control\Lsa\MSV1_0", "NtlmMinServerSec", "536870912" },
            };
            foreach (string[] value in lsa)
            {
                WriteDword(@"SYSTEM\CurrentControlSet\" + value[0], value[1], int.Parse(value[2]));
                policy[@"MACHINE\System\CurrentControlSet\" + value[0] + "\\" + value[1]] = "4," + value[2];
            }
            var rights = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "SeDenyNetworkLogonRight", "Guest" } };
            WriteInf(PolicyDatabase, new Dictionary<string, Dictionary<string, string>> { { "Registry Values", policy }, { "Privilege Rights", rights } }, Utf8);

            Save("users.txt", new[] { new[] { "Administrator", "0", "1", "" }, new[] { "Guest", "1", "0", "" } });
            Save("shares.txt", new[]
            {
                new[] { "ADMIN$", @"C:\Windows", "2147483648", "远程管理" },
                new[] { "C$", @"C:\", "2147483648", "默认共享" },
                new[] { "IPC$", "", "2147483651", "远程 IPC" },
            });
            Save("printers.txt", new[]
            {
                new[] { "Microsoft Print to PDF", "PORTPROMPT:", "Microsoft Print To PDF", "1", "" },
                new[] { "Microsoft XPS Document Writer", "PORTPROMPT:", "Microsoft XPS Document Writer v4", "0", "" },
            });
            Save("firewall.txt", new[]
            {
                Commands.Rule("File and Printer Sharing (SMB-In)", "File and Printer Sharing", "No", "TCP", "445"),
                Commands.Rule("File and Printer Sharing (NB-Session-In)", "File and Printer Sharing", "No", "TCP", "139"),
                Commands.Rule("Network Discovery (NB-Name-In)", "Network Discovery", "No", "UDP", "137"),
                Commands.Rule("Network Discovery (SSDP-In)", "Network Discovery", "No", "UDP", "1900"),
            });
            Save("profiles.txt", new[] { new[] { "Network", "Public" } });
            Save("credentials.txt", new string[0][]);
            Save("connections.txt", new string[0][]);
            Save("settings.txt", new string[0][]);
            Directory.CreateDirectory(PathOf(SpoolFolder));
            File.WriteAllText(Path.Combine(PathOf(SpoolFolder), "00001.SHD"), "job 1");
            File.WriteAllText(Path.Combine(PathOf(SpoolFolder), "00001.SPL"), "%PDF-1.4");
            File.Delete(PathOf(Smb1Driver));
        }
    }
}
