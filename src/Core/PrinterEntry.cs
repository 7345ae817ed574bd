/*
 * Holds one printer's name, sharing state, port, driver and status. It also provides a display
 * string that shows the share name only for shared printers.
 */
namespace ShareFix.Core {
    internal sealed class PrinterEntry {
        public string Name { get; set; } = string.Empty;
        public bool IsDefault { get; set; }
        public bool Shared { get; set; }
        public string ShareName { get; set; } = string.Empty;
        public string PortName { get; set; } = string.Empty;
        public string DriverName { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public bool Offline { get; set; }

        public string DisplayText {
            get {
                // The share name appears only when Shared is true and ShareName is non-empty. A
                // printer marked shared but with an empty name still shows "(未共享)".
                string share = Shared && !string.IsNullOrEmpty(ShareName) ? "  共享名: " + ShareName : "  (未共享)";
                return Name + share;
            }
        }
    }
}
