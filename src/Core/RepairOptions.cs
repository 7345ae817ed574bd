/*
 * Carries the user's repair choices into RepairEngine, along with the step and result records it
 * builds and returns. Most switches default to on, while SMB1, the network-private change,
 * clearing the Guest password and dry run default to off. The mode token helpers convert a
 * RepairMode to and from a short text form used in a resume command line.
 */
using System;
using System.Collections.Generic;

namespace ShareFix.Core
{
    internal sealed class RepairOptions
    {
        public RepairMode Mode { get; set; }

        public bool FixFileSharing { get; set; } = true;
        public bool FixPrinterSharing { get; set; } = true;
        public bool ConfigureFirewall { get; set; } = true;
        public bool EnableSmb1 { get; set; }
        public bool DisableSmb1 { get; set; }
        public bool AllowInsecureGuest { get; set; } = true;
        public bool RemoveGuestNetworkDeny { get; set; } = true;
        public bool EnableAdminShares { get; set; } = true;
        public bool SetNetworkPrivate { get; set; }
        public bool RestartSpooler { get; set; } = true;
        public bool ClearGuestPassword { get; set; }
        public bool ResetNetUse { get; set; } = true;
        public bool DryRun { get; set; }

        public string ModeText
        {
            get
            {
                // Any mode other than the two sharing modes shows the hardening label, matching
                // BuildPlan's default branch.
                switch (Mode)
                {
                    case RepairMode.GuestFree: return "免密共享";
                    case RepairMode.AccountClassic: return "账号密码共享";
                    default: return "安全加固";
                }
            }
        }

        public static string ModeToken(RepairMode mode)
        {
            // ModeToken and ParseModeToken round-trip the three modes. Any other mode value gives
            // "guest".
            switch (mode)
            {
                case RepairMode.AccountClassic: return "classic";
                case RepairMode.Harden: return "harden";
                default: return "guest";
            }
        }

        public static RepairMode ParseModeToken(string token)
        {
            // Tokens match ignoring case. A null or unrecognised token parses as GuestFree.
            if (string.Equals(token, "classic", StringComparison.OrdinalIgnoreCase))
                return RepairMode.AccountClassic;
            if (string.Equals(token, "harden", StringComparison.OrdinalIgnoreCase))
                return RepairMode.Harden;
            return RepairMode.GuestFree;
        }

        public static string BuildResumeArguments(RepairMode mode, string optionsToken)
        {
            // Example: Harden with a null options token gives "--resume:repair --mode:harden
            // --opts:" with nothing after the last colon.
            return "--resume:repair --mode:" + ModeToken(mode) + " --opts:" + (optionsToken ?? string.Empty);
        }
    }

    /// <summary>
    /// The fields used depend on Kind. Registry steps use Path, Name, and IntValue or TextValue
    /// with IsText. Service steps use ServiceName, ServiceStart and StartService. Firewall steps
    /// use Rule, and custom steps use Action. Note feeds the log lines and step descriptions.
    /// </summary>
    internal sealed class RepairStep
    {
        public StepKind Kind { get; set; }
        public string Group { get; set; } = string.Empty;
        public string Path { get; set; }
        public string Name { get; set; }
        public int IntValue { get; set; }
        public string TextValue { get; set; }
        public bool IsText { get; set; }
        public bool DeleteValue { get; set; }
        public string ServiceName { get; set; }
        public string ServiceStart { get; set; }
        public bool StartService { get; set; }
        public string Note { get; set; } = string.Empty;
        public FirewallRuleSpec Rule { get; set; }
        public Func<LogSink, bool> Action { get; set; }
    }

    /// <summary>
    /// Changed and Failed count the steps run by RepairEngine.Run. BackupPath is not set in a dry
    /// run or when the rights check stops the run.
    /// </summary>
    internal sealed class RepairResult
    {
        public bool Success { get; set; }
        public int Changed { get; set; }
        public int Failed { get; set; }
        public int Skipped { get; set; }
        public string BackupPath { get; set; }
        public bool NeedsReboot { get; set; }
        public List<LogEntry> Log { get; set; } = new List<LogEntry>();
    }
}
