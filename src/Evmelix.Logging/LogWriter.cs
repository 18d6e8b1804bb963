/*
 * Base class for log writers. It keeps a LoggerInfo built from the constructor's id and name, and
 * it turns the Error, Warning and Message overloads into calls on abstract sink methods that a
 * subclass implements. Each overload either uses the text as it is or formats it with
 * string.Format, and the conditional forms write only when their flag is true. CloseLogger runs
 * the shutdown in order: footer, closing message, removal from LogWriterManager, then Dispose.
 */
using System;

namespace Evmelix.Logging
{
    public abstract class LogWriter : ILogWriter
    {
        private LoggerInfo m_loggerInfo;

        public abstract void ActivateLogger();
        public abstract void WriteHeader(string msg);
        public abstract void WriteFooter(string msg);
        public abstract void WriteError(string msg);
        public abstract void WriteWarning(string msg);
        public abstract void WriteMessage(string msg);

        public abstract void Dispose();

        /// <summary>
        /// Info is created once here and never replaced, so the getter always returns this same
        /// instance.
        /// </summary>
        public LogWriter(Guid id, string name)
        {
            this.m_loggerInfo = new LoggerInfo(id, name);
        }

        #region Properties
        
        public LoggerInfo Info
        {
            get { return m_loggerInfo; }
        }

        #endregion

        #region ILogWriter Members

        public void CloseLogger(string footer)
        {
            // The order matters. The footer and closing message must reach the writer before it is
            // unregistered and disposed.
            WriteFooter(footer);
            this.Message("Log Closed.");
            LogWriterManager.CloseLogger(this.Info.Name);
            this.Dispose();
        }

        #region Write Methods

        public void Error(string msg)
        {
            // The literal null binds to the params overload with the array itself null. The text
            // is therefore written unformatted, and braces in it are not treated as placeholders.
            this.WriteError(msg, null);
        }
        public void Error(bool condition, string msg)
        {
            this.WriteErrorIf(condition, msg, null);
        }

        public void Error(string msg, params object[] var)
        {
            this.WriteError(msg, var);
        }

        public void Error(bool condition, string msg, params object[] var)
        {
            this.WriteErrorIf(condition, msg, var);
        }

        /// <summary>
        /// When var is null the text is used as is. Otherwise placeholders are filled: "Retry {0}
        /// of {1}" with 2 and 5 becomes "Retry 2 of 5". The one-argument call binds to the abstract
        /// WriteError(string), not back to this method, because a non-params match is preferred.
        /// </summary>
        public void WriteError(string msg, params object[] var)
        {
            this.WriteError(var == null ? msg : string.Format(msg, var));
        }

        public void WriteErrorIf(bool condition, string msg, params object[] var)
        {
            if (condition)
                this.WriteError(var == null ? msg : string.Format(msg, var));
        }

        public void Warning(string msg)
        {
            this.WriteWarning(msg, null);
        }
        public void Warning(bool condition, string msg)
        {
            this.WriteWarningIf(condition, msg, null);
        }

        public void Warning(string msg, params object[] var)
        {
            this.WriteWarning(msg, var);
        }

        public void Warning(bool condition, string msg, params object[] var)
        {
            this.WriteWarningIf(condition, msg, var);
        }

        public void WriteWarning(string msg, params object[] var)
        {
            this.WriteWarning(var == null ? msg : string.Format(msg, var));
        }

        public void WriteWarningIf(bool condition, string msg, params object[] var)
        {
            if (condition)
                this.WriteWarning(var == null ? msg : string.Format(msg, var));
        }

        public void Message(string msg)
        {
            WriteMessage(msg, null);
        }
        public void Message(bool condition, string msg)
        {
            this.WriteMessageIf(condition, msg, null);
        }

        public void Message(string msg, params object[] var)
        {
            this.WriteMessage(msg, var);
        }

        public void Message(bool condition, string msg, params object[] var)
        {
            this.WriteMessageIf(condition, msg, var);
        }

        public void WriteMessage(string msg, params object[] var)
        {
            this.WriteMessage(var == null ? msg : string.Format(msg, var));
        }

        public void WriteMessageIf(bool condition, string msg, params object[] var)
        {
            if (condition)
                this.WriteMessage(var == null ? msg : string.Format(msg, var));
        }

        public void Write(LogLevel level, string msg, params object[] var)
        {
            // Any level other than these three writes nothing.
            switch (level)
            {
                case LogLevel.Error: this.WriteError(msg, var); break;
                case LogLevel.Warning: this.WriteWarning(msg, var); break;
                case LogLevel.Message: this.WriteMessage(msg, var); break;    
            }
        }

        #endregion

        #endregion
    }
}
