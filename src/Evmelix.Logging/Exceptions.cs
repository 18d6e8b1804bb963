/*
 * Defines the exception types the logging library raises, each with a fixed message. The two
 * name-based types put a logger name into that message, and every type has a second constructor
 * that keeps an inner exception as the cause.
 */
using System;

namespace Evmelix.Logging
{
    public class LoggerInstanceNotSetExceptions : Exception
    {
        private static readonly string MSG = "A logger instance has not been set";
        public LoggerInstanceNotSetExceptions() : base(MSG) { }
        public LoggerInstanceNotSetExceptions(Exception inner) : base(MSG, inner) { }
    }

    public class InvalidLoggerConfigurationExceptions : Exception
    {
        private static readonly string MSG = "The configuration file provided is invalid";
        public InvalidLoggerConfigurationExceptions() : base(MSG) { }
        public InvalidLoggerConfigurationExceptions(Exception inner) : base(MSG, inner) { }
    }

    public class LoggerNotFoundException : Exception
    {
        /// <summary>
        /// The logger name replaces {0} through string.Format. LogWriterGroup's indexer throws this
        /// when no writer is stored under the requested name.
        /// </summary>
        private static readonly string MSG = "The logger '{0}' could not be found in the app.config file";
        public LoggerNotFoundException(string name) : base(string.Format(MSG, name)) { }
        public LoggerNotFoundException(string name, Exception inner) : base(string.Format(MSG, name), inner) { }
    }

    public class LoggerNotLoadedException : Exception
    {
        private static readonly string MSG = "The logger '{0}' has not been loaded, please load the logger first";
        public LoggerNotLoadedException(string name) : base(string.Format(MSG, name)) { }
        public LoggerNotLoadedException(string name, Exception inner) : base(string.Format(MSG, name), inner) { }
    }
}
