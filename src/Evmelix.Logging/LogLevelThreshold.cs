namespace Evmelix.Logging
{
    /// <summary>
    /// Enumeration of log levels that can be tracked by the Evmelix.Logging.Logger class.
    /// </summary>
    /// <remarks>Threshold (this item) = AboveThis + this</remarks>
    public enum LogLevelThreshold : int
    {
        /// <summary>All log message levels.</summary>
        All = 0,

        /// <summary>Above Message (Warning and above)</summary>
        Message = 1,

        /// <summary>Above Warning (Error only)</summary>
        Warning = 2,

        /// <summary>No message levels.</summary>
        Error = 3,

        /// <summary>No message from Logger</summary>
        None = 4,
    }
}
