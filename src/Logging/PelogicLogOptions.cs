namespace Pelogic.Logging
{
    public sealed class PelogicLogOptions
    {
        /// <summary>
        /// Used as the category of the System.Diagnostics.Trace lines.
        /// </summary>
        public string ApplicationName { get; set; }

        /// <summary>
        /// The file the log lines are appended to. Its folder is created when the manager starts.
        /// </summary>
        public string LogFilePath { get; set; }

        public PelogicLogLevel FileOutputLevel { get; set; }

        public bool WriteToSystemTrace { get; set; }
    }
}
