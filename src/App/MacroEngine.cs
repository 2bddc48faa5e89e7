namespace BelsaTra.App
{
    /// <summary>
    /// Set by Program.Main from the command line and read by the main window at start.
    /// </summary>
    public static class MacroEngine
    {
        public static bool IsActive { get; set; }

        /// <summary>
        /// The process file to open and run at start.
        /// </summary>
        public static string AutoExec { get; set; }
    }
}
