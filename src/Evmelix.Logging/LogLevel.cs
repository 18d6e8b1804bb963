namespace Evmelix.Logging
{
    /// <summary>
    /// Enumeration of log levels that can be written by an Evmelix.Logging.Logger class instance.
    /// </summary>
    public enum LogLevel : int
    {
        /// <summary>
        /// Normal operation messages may be included.
        /// </summary>
        Message = 0,
        /// <summary>
        /// The log contains messages about minor problems.
        /// </summary>
        Warning = 1,
        /// <summary>
        /// The log contains messages regarding critical problems.
        /// </summary>
        Error = 2
    }
}
