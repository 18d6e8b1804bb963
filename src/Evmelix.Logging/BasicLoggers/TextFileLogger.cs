/*
 * Writes log entries as plain text lines to a file in the configured log directory. ActivateLogger
 * opens the shared writer and must run before any Write method or Dispose. Each write flushes at
 * once, so every entry reaches the file as soon as it is logged.
 */
using System;
using System.IO;

namespace Evmelix.Logging.BasicLoggers
{
    internal class TextFileLogger : LogWriter
    {
        public TextFileLogger(Guid id, string name)
            : base(id, name)
        {
        }

        public override void ActivateLogger()
        {
            string dir = Info.LogDirectory;

            // Creates the directory when it is missing, so the file can then be opened inside it.
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            string file = Path.Combine(dir, Info.LogFile);

            FileInfo info = new FileInfo(file);

            // An existing file is appended to, which keeps its earlier entries; otherwise a new
            // file is created.
            if (info.Exists)
            {
                m_writer = info.AppendText();
            }
            else
            {
                m_writer = info.CreateText();
            }
        }

        public override void WriteHeader(string msg)
        {
            // Frames the message between two separator lines: separator, newline, message,
            // newline, separator.
            m_writer.WriteLine(String.Format("{0}{1}{2}{1}{0}", 
                m_demarcation, Environment.NewLine, msg));

            m_writer.Flush();
        }

        public override void WriteFooter(string msg)
        {
            m_writer.WriteLine(String.Format("{0}{1}{2}{1}{0}", 
                m_demarcation, Environment.NewLine, msg));

            m_writer.Flush();
        }

        public override void WriteError(string msg)
        {
            m_writer.WriteLine(String.Format("ERROR: {0}", msg));

            m_writer.Flush();
        }

        public override void WriteWarning(string msg)
        {
            m_writer.WriteLine(String.Format("WARNING: {0}", msg));

            m_writer.Flush();
        }

        public override void WriteMessage(string msg)
        {
            m_writer.WriteLine(String.Format("MESSAGE: {0}", msg));

            m_writer.Flush();
        }

        public override void Dispose()
        {
            m_writer.Flush();
            m_writer.Dispose();
        }

        /// <summary>
        /// Stays null until ActivateLogger assigns it.
        /// </summary>
        private StreamWriter m_writer;
        private static string m_demarcation = "================================================================================";
    }
}
