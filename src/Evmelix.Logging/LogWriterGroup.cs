/*
 * Groups log writers by their Info.Name and acts as one writer. Each write, header, footer,
 * activation, close and dispose call is forwarded to every stored writer in turn, in the
 * dictionary's enumeration order. The formatting overloads build the final text once and hand the
 * same string to all writers, while Write passes level, text and arguments through so each writer
 * formats for itself. Lookup by name throws LoggerNotFoundException rather than returning null.
 */
using System;
using System.Collections.Generic;

namespace Evmelix.Logging
{
    class LogWriterGroup : ILogWriterGroup
    {
        private Dictionary<string, ILogWriter> m_logWriters = new Dictionary<string, ILogWriter>();

        #region ILogWriterGroup Members

        public void Add(ILogWriter writer)
        {
            // A writer whose name is already present is ignored, which keeps the first
            // registration.
            if (!m_logWriters.ContainsKey(writer.Info.Name))
                m_logWriters.Add(writer.Info.Name, writer);
        }

        public ILogWriter this[string writer]
        {
            get
            {
                ILogWriter obj;
                // Unlike the viewer group, a missing name here is an exception, not a null result.
                if (!m_logWriters.TryGetValue(writer, out obj))
                    throw new LoggerNotFoundException(writer);
                return obj;
            }
        }

        public ILogWriter[] GetLoggers()
        {
            // The array is a snapshot, so writers added later do not appear in it. An empty group
            // gives an empty array.
            ILogWriter[] writer = new ILogWriter[m_logWriters.Count];
            m_logWriters.Values.CopyTo(writer,0);
            return writer;
        }

        public bool Contains(string writer)
        {
            return m_logWriters.ContainsKey(writer);
        }

        /// <summary>
        /// Same as CloseLogger with an empty footer.
        /// </summary>
        public void Close()
        {
            foreach (ILogWriter logger in m_logWriters.Values)
                logger.CloseLogger("");            
        }

        #endregion

        #region ILogWriter Members

        /// <summary>
        /// The group has no LoggerInfo of its own, so this returns null.
        /// </summary>
        public LoggerInfo Info
        {
            get { return null; }
        }

        #endregion

        #region ILogWriter Members

        public void ActivateLogger()
        {
            foreach (ILogWriter writer in m_logWriters.Values)
                writer.ActivateLogger();
        }

        public void WriteHeader(string msg)
        {
            foreach (ILogWriter writer in m_logWriters.Values)
                writer.WriteHeader(msg);
        }

        public void WriteFooter(string msg)
        {
            foreach (ILogWriter writer in m_logWriters.Values)
                writer.WriteFooter(msg);
        }

        public void Error(string msg)
        {
            WriteError(msg);
        }

        /// <summary>
        /// The condition is checked once here, so when it is false no writer is called at all.
        /// </summary>
        public void Error(bool condition, string msg)
        {
            if(condition)
                this.WriteError(msg);
        }

        /// <summary>
        /// The text is formatted once, and every writer receives the finished string through its
        /// WriteError(string), not through its own formatting overloads.
        /// </summary>
        public void Error(string msg, params object[] var)
        {
            this.WriteError(string.Format(msg, var));
        }

        public void Error(bool condition, string msg, params object[] var)
        {
            if (condition)
                this.WriteError(string.Format(msg, var));
        }

        public void WriteError(string msg)
        {
            foreach (ILogWriter writer in m_logWriters.Values)
                writer.WriteError(msg);
        }

        public void Warning(string msg)
        {
            WriteWarning(msg);
        }

        public void Warning(bool condition, string msg)
        {
            if(condition)
                this.WriteWarning(msg);
        }

        public void Warning(string msg, params object[] var)
        {
            this.WriteWarning(string.Format(msg, var));
        }

        public void Warning(bool condition, string msg, params object[] var)
        {
            if (condition)
                this.WriteWarning(string.Format(msg, var));
        }

        public void WriteWarning(string msg)
        {
            foreach (ILogWriter writer in m_logWriters.Values)
                writer.WriteWarning(msg);
        }

        public void Message(string msg)
        {
            WriteMessage(msg);
        }

        public void Message(bool condition, string msg)
        {
            if(condition)
                this.WriteMessage(msg);
        }

        public void Message(string msg, params object[] var)
        {
            this.WriteMessage(string.Format(msg, var));
        }

        public void Message(bool condition, string msg, params object[] var)
        {
            if (condition)
                this.WriteMessage(string.Format(msg, var));
        }

        public void WriteMessage(string msg)
        {
            foreach (ILogWriter writer in m_logWriters.Values)
                writer.WriteMessage(msg);
        }

        public void Write(LogLevel level, string msg, params object[] var)
        {
            // Level and raw arguments pass through unformatted. Each writer's Write formats them
            // and routes by level itself.
            foreach (ILogWriter writer in m_logWriters.Values)
                writer.Write(level, msg, var);
        }

        public void CloseLogger(string msg)
        {
            foreach (ILogWriter writer in m_logWriters.Values)
                writer.CloseLogger(msg);
        }

        public void Close(string msg)
        {
            this.CloseLogger(msg);
        }
        #endregion

        #region IDisposable Members

        /// <summary>
        /// Disposes each writer directly, without the footer or closing message that CloseLogger
        /// writes.
        /// </summary>
        public void Dispose()
        {
            foreach (ILogWriter writer in m_logWriters.Values)
                writer.Dispose();
        }

        #endregion
    }
}
