// Stand-in for System.Management (Mono throws NotImplementedException there): WQL over the
// stand-in machine (see Machine.cs) for the classes ShareFix asks for.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using WinHost;

namespace System.Management
{
    public class ManagementObject : IDisposable
    {
        private readonly Dictionary<string, object> _properties;

        public ManagementObject(Dictionary<string, object> properties)
        {
            _properties = properties;
        }

        public object this[string propertyName]
        {
            get
            {
                object value;
                if (!_properties.TryGetValue(propertyName, out value)) throw new ManagementException("Not found");
                return value;
            }
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _items;

        public ManagementObjectCollection(List<ManagementObject> items)
        {
            _items = items;
        }

        public IEnumerator GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex Query = new Regex(@"^\s*SELECT\s+.+?\s+FROM\s+(\w+)(?:\s+WHERE\s+(.+))?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        /// <summary>
        /// Only Property = value tests joined by AND are read, with single-quoted or bare values.
        /// Real WQL also accepts OR, NOT, &lt;&gt;, LIKE and double-quoted strings, but here they
        /// make Get() throw.
        /// </summary>
        private static readonly Regex Condition = new Regex(@"\G\s*(\w+)\s*=\s*('(?:[^'\\]|\\.)*'|\w+)\s*(?:AND\s+|$)", RegexOptions.IgnoreCase);
        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            Match match = Query.Match(_query);
            if (!match.Success) throw new ManagementException("Invalid query");
            IEnumerable<Dictionary<string, object>> rows = Instances(match.Groups[1].Value);
            if (match.Groups[2].Success)
            {
                string where = match.Groups[2].Value;
                int at = 0;
                for (Match c = Condition.Match(where); c.Success && c.Index == at; c = Condition.Match(where, at))
                {
                    string property = c.Groups[1].Value;
                    string literal = Literal(c.Groups[2].Value);
                    rows = rows.Where(r => r.ContainsKey(property) && string.Equals(Convert.ToString(r[property]), literal, StringComparison.OrdinalIgnoreCase)).ToList();
                    at = c.Index + c.Length;
                }
                if (at != where.Length) throw new ManagementException("Invalid query");
            }
            return new ManagementObjectCollection(rows.Select(r => new ManagementObject(r)).ToList());
        }

        public void Dispose()
        {
        }

        /// <summary>'a\'b' gives a'b; a bare word (True, 5) stands for itself.</summary>
        private static string Literal(string text)
        {
            if (!text.StartsWith("'", StringComparison.Ordinal)) return text;
            var sb = new StringBuilder();
            for (int i = 1; i < text.Length - 1; i++)
            {
                if (text[i] == '\\') i++;
                sb.Append(text[i]);
            }
            return sb.ToString();
        }

        private static IEnumerable<Dictionary<string, object>> Instances(string wmiClass)
        {
            switch (wmiClass.ToLowerInvariant())
            {
                // These two classes give fixed values rather than the running system's, unlike
                // WMI.
                case "win32_operatingsystem":
                    return new[] { Props("Caption", "Microsoft Windows 10 专业版", "Version", "10.0.19045", "OSArchitecture", "64 位", "BuildNumber", "19045") };
                case "win32_computersystem":
                    return new[] { Props("Domain", "WORKGROUP", "PartOfDomain", false, "Workgroup", "WORKGROUP") };
                case "win32_useraccount":
                    return Machine.Rows("users.txt").Select(u => Props("Name", u[0], "Disabled", u[1] == "1", "PasswordRequired", u[2] == "1", "Lockout", false, "LocalAccount", true));
                case "win32_share":
                    return Machine.Rows("shares.txt").Select(s => Props("Name", s[0], "Path", s[1], "Type", uint.Parse(s[2]), "Description", s[3]))
                        .Concat(Machine.Rows("printers.txt").Where(p => p[4].Length > 0).Select(p => Props("Name", p[4], "Path", p[0] + "," + p[1], "Type", 1u, "Description", p[0])));
                case "win32_printer":
                    return Machine.Rows("printers.txt").Select(p => Props("Name", p[0], "PortName", p[1], "DriverName", p[2], "Default", p[3] == "1",
                        "ShareName", p[4].Length > 0 ? p[4] : null, "WorkOffline", false, "PrinterStatus", (ushort)3));
                default:
                    throw new ManagementException("Invalid class");
            }
        }

        private static Dictionary<string, object> Props(params object[] pairs)
        {
            var map = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < pairs.Length; i += 2) map[(string)pairs[i]] = pairs[i + 1];
            return map;
        }
    }
}
