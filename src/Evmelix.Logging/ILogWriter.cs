/*
 * Declares the logging operations every writer offers, and extends IDisposable so callers can
 * release a writer when done. Each severity (Error, Warning, Message) has overloads with and
 * without a bool condition and with and without format arguments, plus a Write-prefixed
 * single-string form.
 */
using System;

namespace Evmelix.Logging
{
    /// <summary>
    /// Loggers are capable of creating a common set log operations.
    /// </summary>
    public interface ILogWriter : IDisposable
    {
        LoggerInfo Info {get;}
        void ActivateLogger();


        void WriteHeader(string msg);
        void WriteFooter(string msg);

        void Error(string msg);
        void Error(bool condition, string msg);
        void Error(string msg, params object[] var);
        void Error(bool condition, string msg, params object[] var);
        void WriteError(string msg);

        void Warning(string msg);
        void Warning(bool condition, string msg);
        void Warning(string msg, params object[] var);
        void Warning(bool condition, string msg, params object[] var);
        void WriteWarning(string msg);

        void Message(string msg);
        void Message(bool condition, string msg);
        void Message(string msg, params object[] var);
        void Message(bool condition, string msg, params object[] var);
        void WriteMessage(string msg);

        /// <summary>
        /// Takes the severity as a LogLevel value (Message, Warning or Error) rather than choosing
        /// it by method name.
        /// </summary>
        void Write(LogLevel level, string msg, params object[] var);

        void CloseLogger(string msg);
    }
}
