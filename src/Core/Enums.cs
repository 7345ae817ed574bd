namespace ShareFix.Core
{
    internal enum CheckOutcome { Ok, Warning, Fail, Info }

    internal enum RepairMode { GuestFree, AccountClassic, Harden }

    internal enum StepKind { Registry, Service, FirewallRule, Custom }

    internal enum LogLevel { Head, Info, Change, Success, Warn, Error }

    internal enum RunResult { Ok, Failed, NotFound, Timeout }

    internal enum IntegrityLevel { Unknown, Low, Medium, High, System }
}
