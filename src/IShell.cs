namespace ShareFix
{
    /// <summary>What the pages ask of the main window: elevation and the status bar.</summary>
    internal interface IShell
    {
        /// <summary>
        /// True when the process is elevated. Otherwise offers to restart as administrator with
        /// resumeArguments and returns false.
        /// </summary>
        bool EnsureElevated(string action, string resumeArguments = null);

        void SetBusy(bool busy, string message);

        void SetStatus(string text);

        void SetProgress(int index, int total, string message);
    }
}
