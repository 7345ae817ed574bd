// Stand-in for the Windows commands ShareFix runs (sc, net, netsh, secedit, rundll32 printui,
// icacls, dism, powershell, whoami, ping, cmdkey, w32tm, ipconfig, control, explorer). Each works
// on the stand-in machine (Machine.cs) and answers with Windows' kind of output and exit code.
// stubs/bin/NAME.exe runs "WinHost.exe NAME ARGS"; "WinHost.exe seed" lays a new machine.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace WinHost
{
    public static class Commands
    {
        private const string Done = "The command completed successfully.";
        private const string NoRules = "No rules match the specified criteria.";
        private const string Time32Stopped = "The following error occurred: The service has not been started. (0x80070426)";

        public static int Main(string[] args)
        {
            Encoding oem;
            try { oem = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage); }
            catch { oem = Encoding.Default; }
            if (oem.CodePage == 65001) oem = new UTF8Encoding(false);
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), oem) { AutoFlush = true });

            string[] a = args.Skip(1).ToArray();
            switch (args.Length == 0 ? string.Empty : args[0].ToLowerInvariant())
            {
                case "seed": Machine.Seed(); return 0;
                case "sc": return Sc(a);
                case "net": return Net(a);
                case "netsh": return Netsh(a);
                case "secedit": return Secedit(a);
                case "rundll32": return Rundll32(a);
                case "icacls": return Icacls(a);
                case "dism": return Dism(a);
                case "powershell": return PowerShell(a);
                case "whoami": return Whoami(a);
                case "ping": return Ping(a);
                case "cmdkey": return Cmdkey(a);
                case "w32tm": return W32tm(a);
                case "ipconfig": return Ipconfig(a);
                case "control":
                case "explorer":
                    Machine.Record("opened.txt", args[0].ToLowerInvariant() + " " + string.Join(" ", a));
                    return 0;
                default:
                    Console.Error.WriteLine("usage: WinHost seed | COMMAND [ARGS]");
                    return 1;
            }
        }

        // -- helpers --

        private static bool Is(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static bool Has(string[] a, string word)
        {
            return a.Any(x => Is(x, word));
        }

        /// <summary>The word after <paramref name="name"/>, or the rest of a word that starts with it ("/featurename:X").</summary>
        private static string Option(string[] a, string name)
        {
            for (int i = 0; i < a.Length; i++)
            {
                if (Is(a[i], name)) return i + 1 < a.Length ? a[i + 1] : null;
                if (name.EndsWith(":", StringComparison.Ordinal) && a[i].StartsWith(name, StringComparison.OrdinalIgnoreCase)) return a[i].Substring(name.Length);
            }
            return null;
        }

        private static bool Starts(string[] a, params string[] words)
        {
            return a.Length >= words.Length && words.Select((w, i) => Is(a[i], w)).All(x => x);
        }

        /// <summary>netsh's key=value words, keys in lower case.</summary>
        private static Dictionary<string, string> Pairs(string[] a)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string word in a.Where(w => w.IndexOf('=') > 0)) map[word.Substring(0, word.IndexOf('='))] = word.Substring(word.IndexOf('=') + 1);
            return map;
        }

        private static int Print(string text, int code)
        {
            Console.WriteLine(text);
            return code;
        }

        private static int NetError(int message, string text)
        {
            return Print(text + Environment.NewLine + Environment.NewLine + "More help is available by typing NET HELPMSG " + message + ".", 2);
        }

        // -- sc --

        private static readonly Dictionary<string, int> StartCodes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "boot", 0 }, { "system", 1 }, { "auto", 2 }, { "delayed-auto", 2 }, { "demand", 3 }, { "disabled", 4 },
        };

        private static int Sc(string[] a)
        {
            string name = a.Length > 1 ? a[1] : string.Empty;
            if (Starts(a, "config"))
            {
                int start;
                if (!StartCodes.TryGetValue(Option(a, "start=") ?? string.Empty, out start))
                    return Print("DESCRIPTION:\n        Modifies a service entry in the registry and Service Database.\nUSAGE:\n        sc <server> config [service name] <option1> <option2>...", 1639);
                if (!Machine.StartType(name).HasValue)
                    return Print("[SC] OpenService FAILED 1060:\n\nThe specified service does not exist as an installed service.", 1060);
                Machine.WriteDword(Machine.ServicesKey + name, "Start", start);
                Machine.WriteDword(Machine.ServicesKey + name, "DelayedAutostart", Is(Option(a, "start="), "delayed-auto") ? 1 : 0);
                return Print("[SC] ChangeServiceConfig SUCCESS", 0);
            }
            if (Starts(a, "start"))
            {
                switch (Machine.StartService(name))
                {
                    case 0: return Print("\nSERVICE_NAME: " + name + "\n        STATE              : 4  RUNNING", 0);
                    case 1060: return Print("[SC] OpenService FAILED 1060:\n\nThe specified service does not exist as an installed service.", 1060);
                    case 1058: return Print("[SC] StartService FAILED 1058:\n\nThe service cannot be started, either because it is disabled or because it has no enabled devices associated with it.", 1058);
                    default: return Print("[SC] StartService FAILED 1056:\n\nAn instance of the service is already running.", 1056);
                }
            }
            return Print("ERROR:  Unrecognized command", 1);
        }

        // -- net --

        private static int Net(string[] a)
        {
            if (Starts(a, "user") && a.Length >= 3)
            {
                List<string[]> users = Machine.Rows("users.txt");
                string[] user = users.FirstOrDefault(u => Is(u[0], a[1]));
                if (user == null) return NetError(2221, "The user name could not be found.");
                string active = Option(a, "/active:");
                if (active != null) user[1] = Is(active, "no") ? "1" : "0";
                else user[3] = a[2];
                Machine.Save("users.txt", users);
                return Print(Done, 0);
            }
            if (Starts(a, "share") && a.Length >= 2)
            {
                List<string[]> shares = Machine.Rows("shares.txt");
                int eq = a[1].IndexOf('=');
                string name = eq > 0 ? a[1].Substring(0, eq) : a[1];
                string[] existing = shares.FirstOrDefault(s => Is(s[0], name));
                if (Has(a, "/delete"))
                {
                    if (existing == null) return NetError(2310, "This shared resource does not exist.");
                    shares.Remove(existing);
                    Machine.Save("shares.txt", shares);
                    return Print(name + " was deleted successfully.", 0);
                }
                if (eq > 0)
                {
                    string path = a[1].Substring(eq + 1);
                    if (existing != null) return NetError(2118, "The name has already been shared.");
                    if (!Directory.Exists(path)) return NetError(2116, "The device or directory does not exist.");
                    shares.Add(new[] { name, path, "0", string.Empty, Option(a, "/grant:") ?? "Everyone,READ" });
                    Machine.Save("shares.txt", shares);
                    return Print(name + " was shared successfully.", 0);
                }
            }
            if (Starts(a, "use"))
            {
                List<string[]> connections = Machine.Rows("connections.txt");
                if (connections.Count == 0) return Print((a.Length == 1 ? "New connections will be remembered.\n\n" : string.Empty) + "There are no entries in the list.", 0);
                var table = new StringBuilder("Status       Local     Remote                    Network\n\n" + new string('-', 79) + "\n");
                foreach (string[] c in connections) table.AppendLine(("OK").PadRight(13) + c[0].PadRight(10) + c[1].PadRight(26) + "Microsoft Windows Network");
                if (Has(a, "/delete"))
                {
                    Machine.Save("connections.txt", new string[0][]);
                    return Print("You have these remote connections:\n\n" + table + "Continuing will cancel the connections.\n\n" + Done, 0);
                }
                return Print("New connections will be remembered.\n\n\n" + table + Done, 0);
            }
            if (Starts(a, "config", "server"))
            {
                string hidden = Option(a, "/hidden:");
                if (hidden != null) Machine.SetSetting("server.hidden", hidden.ToLowerInvariant());
                return Print(Done, 0);
            }
            if (Starts(a, "view") && a.Length >= 2)
            {
                string host = a[1].TrimStart('\\');
                if (!Machine.IsThisMachine(host)) return Print("System error 53 has occurred.\n\nThe network path was not found.\n", 2);
                if (!Machine.IsRunning("LanmanServer")) return Print("System error 2114 has occurred.\n\nThe Server service is not started.\n", 2);
                var list = new StringBuilder("Shared resources at \\\\" + host + "\n\n\n\nShare name  Type   Used as  Comment\n\n" + new string('-', 79) + "\n");
                foreach (string[] s in Machine.Rows("shares.txt").Where(s => !s[0].EndsWith("$", StringComparison.Ordinal)))
                    list.AppendLine(s[0].PadRight(12) + "Disk".PadRight(16) + s[3]);
                foreach (string[] p in Machine.Rows("printers.txt").Where(p => p[4].Length > 0))
                    list.AppendLine(p[4].PadRight(12) + "Print".PadRight(16) + p[0]);
                return Print(list + Done, 0);
            }
            return Print("The syntax of this command is:\n\nNET\n    [ ACCOUNTS | COMPUTER | CONFIG | CONTINUE | FILE | GROUP | HELP |\n      HELPMSG | LOCALGROUP | PAUSE | SESSION | SHARE | START |\n      STATISTICS | STOP | TIME | USE | USER | VIEW ]", 1);
        }

        // -- netsh --

        /// <summary>A firewall rule row: name, group, enabled, dir, action, protocol, localport, remoteip, profile, description.</summary>
        public static string[] Rule(string name, string group, string enabled, string protocol, string port)
        {
            return new[] { name, group, enabled, "In", "Allow", protocol, port, "LocalSubnet", "Domain,Private,Public", string.Empty };
        }

        private static int Netsh(string[] a)
        {
            Dictionary<string, string> p = Pairs(a);
            Func<string, string, string> get = (key, fallback) => { string v; return p.TryGetValue(key, out v) ? v : fallback; };
            string name = get("name", null);
            List<string[]> rules = Machine.Rows("firewall.txt");
            if (Starts(a, "advfirewall", "set", "allprofiles", "state") && a.Length > 4)
            {
                foreach (string profile in Machine.FirewallProfiles) Machine.WriteDword(Machine.FirewallKey + profile, "EnableFirewall", Is(a[4], "on") ? 1 : 0);
                return Print("Ok.", 0);
            }
            if (Starts(a, "advfirewall", "firewall", "show", "rule"))
            {
                List<string[]> found = rules.Where(r => Is(r[0], name) || Is(name, "all")).ToList();
                if (found.Count == 0) return Print(NoRules, 1);
                var text = new StringBuilder();
                string[] labels = { "Rule Name", "Grouping", "Enabled", "Direction", "Action", "Protocol", "LocalPort", "RemoteIP", "Profiles" };
                foreach (string[] r in found)
                {
                    text.AppendLine();
                    for (int i = 0; i < labels.Length; i++)
                    {
                        text.AppendLine((labels[i] + ":").PadRight(38) + r[i]);
                        if (i == 0) text.AppendLine(new string('-', 70));
                    }
                }
                return Print(text + "Ok.", 0);
            }
            if (Starts(a, "advfirewall", "firewall", "add", "rule"))
            {
                if (name == null || !p.ContainsKey("dir") || !p.ContainsKey("action")) return Print("A specified value is not valid.", 1);
                string[] rule = Rule(name, string.Empty, Is(get("enable", "yes"), "no") ? "No" : "Yes", get("protocol", "Any"), get("localport", "Any"));
                rule[3] = Is(p["dir"], "out") ? "Out" : "In";
                rule[4] = Is(p["action"], "block") ? "Block" : "Allow";
                rule[7] = get("remoteip", "Any");
                rule[9] = get("description", string.Empty);
                rules.Add(rule);
                Machine.Save("firewall.txt", rules);
                return Print("Ok.", 0);
            }
            if (Starts(a, "advfirewall", "firewall", "delete", "rule"))
            {
                int removed = rules.RemoveAll(r => Is(r[0], name));
                if (removed == 0) return Print(NoRules, 1);
                Machine.Save("firewall.txt", rules);
                return Print("\nDeleted " + removed + " rule(s).\nOk.", 0);
            }
            if (Starts(a, "advfirewall", "firewall", "set", "rule") && p.ContainsKey("group") && p.ContainsKey("enable"))
            {
                List<string[]> group = rules.Where(r => Is(r[1], p["group"])).ToList();
                if (group.Count == 0) return Print(NoRules, 1);
                foreach (string[] r in group) r[2] = Is(p["enable"], "yes") ? "Yes" : "No";
                Machine.Save("firewall.txt", rules);
                return Print("\nUpdated " + group.Count + " rule(s).\nOk.", 0);
            }
            if (a.Length == 5 && Is(a[0], "interface") && new[] { "teredo", "isatap", "6to4" }.Contains(a[1].ToLowerInvariant()) && Starts(a.Skip(2).ToArray(), "set", "state"))
            {
                if (!new[] { "default", "disabled", "enabled", "client", "automatic" }.Contains(a[4].ToLowerInvariant())) return Print("The parameter is incorrect.", 1);
                Machine.SetSetting("interface." + a[1].ToLowerInvariant(), a[4].ToLowerInvariant());
                return Print("Ok.", 0);
            }
            if (Starts(a, "winsock", "reset"))
            {
                Machine.SetSetting("winsock", "reset pending restart");
                return Print("\nSuccessfully reset the Winsock Catalog.\nYou must restart the computer in order to complete the reset.\n", 0);
            }
            if (Starts(a, "int", "ip", "reset"))
            {
                Machine.SetSetting("tcpip", "reset pending restart");
                return Print("Resetting Global, OK!\nResetting Interface, OK!\nResetting Unicast Address, OK!\nRestart the computer to complete this action.", 0);
            }
            return Print("The following command was not found: " + string.Join(" ", a) + ".", 1);
        }

        // -- secedit: the policy database is Machine.PolicyDatabase --

        private static int Secedit(string[] a)
        {
            string cfg = Option(a, "/cfg");
            int at = Array.FindIndex(a, x => Is(x, "/areas"));
            List<string> areas = at < 0 ? new List<string> { "SECURITYPOLICY", "USER_RIGHTS" } : a.Skip(at + 1).TakeWhile(x => !x.StartsWith("/", StringComparison.Ordinal)).ToList();
            bool policy = areas.Any(x => Is(x, "SECURITYPOLICY"));
            bool rights = areas.Any(x => Is(x, "USER_RIGHTS"));
            var db = Machine.ReadInf(Machine.PolicyDatabase, Machine.Utf8);
            if (Has(a, "/export") && cfg != null)
            {
                var export = new Dictionary<string, Dictionary<string, string>>
                {
                    { "Unicode", new Dictionary<string, string> { { "Unicode", "yes" } } },
                };
                if (policy) export["Registry Values"] = db["Registry Values"];
                if (rights) export["Privilege Rights"] = db["Privilege Rights"];
                export["Version"] = new Dictionary<string, string> { { "signature", "\"$CHICAGO$\"" }, { "Revision", "1" } };
                Machine.WriteInf(cfg, export, Encoding.Unicode);
                return Print("The task has completed successfully.\nSee log %windir%\\security\\logs\\scesrv.log for detail info.", 0);
            }
            if (Has(a, "/configure") && cfg != null)
            {
                if (!File.Exists(cfg)) return Print("An extended error has occurred. Failed to configure the system.\nThe system cannot find the file specified.", 1);
                var inf = Machine.ReadInf(cfg, Encoding.Unicode);
                if (policy && inf.ContainsKey("Registry Values"))
                {
                    foreach (var value in inf["Registry Values"])
                    {
                        string[] typed = value.Value.Split(new[] { ',' }, 2);
                        int number;
                        if (!value.Key.StartsWith(@"MACHINE\", StringComparison.OrdinalIgnoreCase) || typed.Length != 2 || typed[0] != "4" || !int.TryParse(typed[1], out number))
                            return Print("Task is completed. Some values in the configuration are not valid.", 1);
                        int slash = value.Key.LastIndexOf('\\');
                        Machine.WriteDword(value.Key.Substring("MACHINE\\".Length, slash - "MACHINE\\".Length), value.Key.Substring(slash + 1), number);
                        db["Registry Values"][value.Key] = value.Value;
                    }
                }
                if (rights && inf.ContainsKey("Privilege Rights"))
                {
                    foreach (var right in inf["Privilege Rights"]) db["Privilege Rights"][right.Key] = right.Value;
                }
                Machine.WriteInf(Machine.PolicyDatabase, db, Machine.Utf8);
                return Print("The task has completed successfully.\nSee log %windir%\\security\\logs\\scesrv.log for detail info.", 0);
            }
            return Print("The parameter is incorrect.", 87);
        }

        // -- rundll32 printui.dll,PrintUIEntry --

        private static int Rundll32(string[] a)
        {
            const string invalid = "Operation could not be completed (error 0x00000709). Double check the printer name and make sure that the printer is connected to the network.";
            if (a.Length == 0 || !Is(a[0], "printui.dll,PrintUIEntry")) return Print("Error in " + (a.Length > 0 ? a[0] : string.Empty) + "\nMissing entry.", 1);
            List<string[]> printers = Machine.Rows("printers.txt");
            string name = Option(a, "/n") ?? string.Empty;
            if (Has(a, "/Xs"))
            {
                string[] printer = printers.FirstOrDefault(p => Is(p[0], name));
                if (printer == null) return Print(invalid, 1);
                if (Has(a, "+shared")) printer[4] = Option(a, "sharename") ?? printer[4];
                if (Has(a, "-shared")) printer[4] = string.Empty;
                Machine.Save("printers.txt", printers);
                return 0;
            }
            if (Has(a, "/in"))
            {
                string[] unc = name.TrimStart('\\').Split(new[] { '\\' }, 2);
                string[] shared = unc.Length == 2 && Machine.IsThisMachine(unc[0]) && Machine.IsRunning("LanmanServer")
                    ? printers.FirstOrDefault(p => p[4].Length > 0 && Is(p[4], unc[1])) : null;
                if (shared == null) return Print(invalid, 1);
                string connection = "\\\\" + unc[0] + "\\" + unc[1];
                if (!printers.Any(p => Is(p[0], connection))) printers.Add(new[] { connection, connection, shared[2], "0", string.Empty });
                Machine.Save("printers.txt", printers);
                return 0;
            }
            return Print(invalid, 1);
        }

        // -- icacls, dism --

        private static int Icacls(string[] a)
        {
            string path = a.Length > 0 ? a[0] : string.Empty;
            if (!Directory.Exists(path) && !File.Exists(path))
                return Print(path + ": The system cannot find the file specified.\nSuccessfully processed 0 files; Failed processing 1 files", 2);
            var items = new List<string> { path };
            if (Has(a, "/T") && Directory.Exists(path)) items.AddRange(Directory.GetFileSystemEntries(path, "*", SearchOption.AllDirectories));
            string grant = Option(a, "/grant");
            if (grant != null) Machine.Record("acl.txt", path + "|" + grant);
            foreach (string item in items) Console.WriteLine("processed file: " + item);
            return Print("Successfully processed " + items.Count + " files; Failed processing 0 files", 0);
        }

        private static int Dism(string[] a)
        {
            Console.WriteLine("\nDeployment Image Servicing and Management tool\nVersion: 10.0.19041.844\n\nImage Version: 10.0.19045.3803\n");
            string feature = Option(a, "/featurename:");
            bool enable = Has(a, "/enable-feature");
            if (!Has(a, "/online") || (!enable && !Has(a, "/disable-feature"))) return Print("Error: 87\n\nThe option is unknown.", 87);
            if (!Is(feature, "SMB1Protocol")) return Print("Error: 0x800f080c\n\nFeature name " + feature + " is unknown.", 1);
            Console.WriteLine(enable ? "Enabling feature(s)" : "Disabling feature(s)");
            if (enable) File.WriteAllText(Machine.PathOf(Machine.Smb1Driver), "mrxsmb10");
            else File.Delete(Machine.PathOf(Machine.Smb1Driver));
            return Print("[==========================100.0%==========================]\nThe operation completed successfully.", 0);
        }

        // -- powershell: the two NetConnectionProfile scripts --

        private static int PowerShell(string[] a)
        {
            int at = Array.FindIndex(a, x => Is(x, "-Command"));
            string script = at < 0 ? string.Empty : string.Join(" ", a.Skip(at + 1));
            List<string[]> profiles = Machine.Rows("profiles.txt");
            Match set = Regex.Match(script, @"^\s*Get-NetConnectionProfile\s*\|\s*Set-NetConnectionProfile\s+-NetworkCategory\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            if (set.Success)
            {
                string category = new[] { "Private", "Public" }.FirstOrDefault(c => Is(c, set.Groups[1].Value));
                if (category == null) return Print("Set-NetConnectionProfile : Cannot process argument transformation on parameter 'NetworkCategory'.", 1);
                foreach (string[] profile in profiles) profile[1] = category;
                Machine.Save("profiles.txt", profiles);
                return 0;
            }
            if (script.Contains("Get-NetConnectionProfile") && script.Contains("$_.Name + '|' + $_.NetworkCategory") && script.Contains("-join ';'"))
                return Print(string.Join(";", profiles.Select(r => r[0] + "|" + r[1])), 0);
            return Print("The term '" + script.Split(' ').FirstOrDefault() + "' is not recognized as the name of a cmdlet, function, script file, or operable program.", 1);
        }

        // -- whoami, ping, cmdkey, w32tm, ipconfig --

        private static int Whoami(string[] a)
        {
            if (!Has(a, "/groups")) return Print(Environment.MachineName.ToLowerInvariant() + "\\" + Environment.UserName, 0);
            bool root = Environment.UserName == "root";
            return Print("\nGROUP INFORMATION\n-----------------\n\n"
                + "Group Name                             Type             SID          Attributes\n"
                + "====================================== ================ ============ ==================================================\n"
                + "Everyone                               Well-known group S-1-1-0      Mandatory group, Enabled by default, Enabled group\n"
                + (root ? "BUILTIN\\Administrators                 Alias            S-1-5-32-544 Mandatory group, Enabled by default, Enabled group, Group owner\n"
                        : "BUILTIN\\Users                          Alias            S-1-5-32-545 Mandatory group, Enabled by default, Enabled group\n")
                + (root ? "Mandatory Label\\High Mandatory Level   Label            S-1-16-12288\n"
                        : "Mandatory Label\\Medium Mandatory Level Label            S-1-16-8192\n"), 0);
        }

        /// <summary>Hands on to the machine's ping: -n count, -w timeout in ms.</summary>
        private static int Ping(string[] a)
        {
            string count = Option(a, "-n") ?? "4";
            string wait = Option(a, "-w") ?? "4000";
            string host = a.LastOrDefault() ?? string.Empty;
            int ms;
            int seconds = int.TryParse(wait, out ms) ? Math.Max(1, (ms + 999) / 1000) : 4;
            var psi = new ProcessStartInfo("ping", "-c " + count + " -W " + seconds + " " + host) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            try
            {
                using (Process ping = Process.Start(psi))
                {
                    Console.Write(ping.StandardOutput.ReadToEnd() + ping.StandardError.ReadToEnd());
                    ping.WaitForExit();
                    return ping.ExitCode;
                }
            }
            catch (Exception ex)
            {
                return Print("Ping request could not find host " + host + ". " + ex.Message, 1);
            }
        }

        private static int Cmdkey(string[] a)
        {
            if (!Has(a, "/list")) return Print("The command line parameters are incorrect.", 1);
            var text = new StringBuilder("\nCurrently stored credentials:\n\n");
            List<string[]> credentials = Machine.Rows("credentials.txt");
            if (credentials.Count == 0) text.AppendLine("* NONE *");
            foreach (string[] c in credentials) text.AppendLine("    Target: " + c[0] + "\n    Type: " + c[1] + "\n    User: " + c[2] + "\n");
            return Print(text.ToString(), 0);
        }

        private static int W32tm(string[] a)
        {
            bool running = Machine.IsRunning("W32Time");
            if (Has(a, "/config"))
            {
                if (Has(a, "/update") && !running) return Print(Time32Stopped, 1);
                string peers = Option(a, "/manualpeerlist:");
                if (peers != null) Machine.SetSetting("w32tm.peers", peers);
                return Print(Done, 0);
            }
            if (!running) return Print(Time32Stopped, 1);
            string source = (Machine.Setting("w32tm.peers") ?? "time.windows.com").Split(',')[0];
            if (Has(a, "/resync"))
            {
                Machine.SetSetting("w32tm.lastsync", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                return Print("Sending resync command to local computer\n" + Done, 0);
            }
            if (Has(a, "/query") && Has(a, "/status"))
            {
                string last = Machine.Setting("w32tm.lastsync");
                return Print("Leap Indicator: " + (last == null ? "3(not synchronized)" : "0(no warning)") + "\nStratum: " + (last == null ? "0 (unspecified)" : "3 (secondary reference - syncd by (S)NTP)")
                    + "\nPrecision: -23 (119.209ns per tick)\nLast Successful Sync Time: " + (last ?? "unspecified")
                    + "\nSource: " + (last == null ? "Local CMOS Clock" : source) + "\nPoll Interval: 10 (1024s)", 0);
            }
            return Print("The following error occurred: The parameter is incorrect. (0x80070057)", 1);
        }

        private static int Ipconfig(string[] a)
        {
            if (Has(a, "/flushdns")) return Print("\nWindows IP Configuration\n\nSuccessfully flushed the DNS Resolver Cache.", 0);
            return Print("\nWindows IP Configuration\n", 0);
        }
    }
}
