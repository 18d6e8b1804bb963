using System;
using System.IO;
using Evmelix.Logging;

using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Repository;
using log4net.Layout;
using log4net.Config;
using System.Windows.Forms;

namespace Evmelix.Logging.Log4Net
{
    /// <summary>
    /// Base class for all log4net implementations, they are fairly similar except for some patterns.
    /// </summary>
    public abstract class Log4NetLogger : LogWriter
    {
        private ILog m_log = null;
        private string m_logstyle = "";
        
        public Log4NetLogger(Guid id, string name) : base(id, name) { }

        /// <summary>
        /// Allows a concrete class to provide log4net style patterns.
        /// </summary>
        protected string LOGSTYLE { get { return m_logstyle; } set { m_logstyle = value; } }

        /// <summary>
        /// The actual log4net ILog object
        /// </summary>
        protected ILog Log { get { return m_log; } }

        /// <summary>
        /// Activate the log4net logger using the pattern provided by the concrete class.
        /// Sets loudness with log4net level enumerator.
        /// </summary>
        public override void ActivateLogger()
        {
            //create the directory if it doesn't exist
            string logpath = Info.LogDirectory;

            if (!Directory.Exists(logpath))
            {
                Directory.CreateDirectory(logpath);
            }

            //create the full filename
            string filename = Path.Combine(logpath, Info.LogFile);
            ILoggerRepository logrepo = GetRepository(Info.Name);
            // A reused repository still holds the appender of an earlier writer of this name.
            logrepo.ResetConfiguration();

            //specify a threshold for logging
            Level level = GetLevel(Info.Level);
            // The threshold is set on both the repository and the appender; the stricter of the
            // two decides which messages reach the file.
            logrepo.Threshold = level;

            //instantiate a FileAppender with the specified layout.
            if (Info.RollLogFile)
            {
                RollingFileAppender appender = new RollingFileAppender();
                // The pattern is read here, so LOGSTYLE must be set in the subclass constructor
                // before activation; an empty pattern writes nothing useful per entry.
                appender.Layout = new PatternLayout(m_logstyle);
                appender.RollingStyle = RollingFileAppender.RollingMode.Size;
                appender.File = filename; //log file
                appender.AppendToFile = true;
                // This counts the backup files kept (log.1, log.2, ...), not a size; with 0 the
                // file is truncated on rollover instead of being backed up.
                appender.MaxSizeRollBackups = Info.MaxRollSize;
                // MaxFileSize is passed as text, which log4net parses; a bare number such as
                // 10485760 is taken as bytes, so rollover happens at about 10 MB.
                appender.MaximumFileSize = Info.MaxFileSize.ToString();
                appender.Threshold = level;
                appender.ImmediateFlush = true;
                // MinimalLock opens the file only for each write, so other processes or viewers
                // can read the log between writes, at the cost of reopening the file every time.
                appender.LockingModel = new RollingFileAppender.MinimalLock();
                appender.ActivateOptions();

                // The repository gets this appender as its only root appender.
                BasicConfigurator.Configure(logrepo, appender);
            }
            else
            {
                FileAppender appender = new FileAppender();
                appender.Layout = new PatternLayout(m_logstyle);
                appender.File = filename;
                appender.AppendToFile = true;
                appender.Threshold = level;
                appender.ImmediateFlush = true;
                appender.LockingModel = new FileAppender.MinimalLock();
                appender.ActivateOptions();

                BasicConfigurator.Configure(logrepo, appender);
            }

            //get a logger named after the logfile from the repository named after the logger.
            //if such a logger exists it will be used instead of a new one.
            m_log = LogManager.GetLogger(Info.Name, Info.LogFile);

        }

        public override void WriteError(string msg)
        {
            // ActivateLogger must run before any write; until then, and after Dispose, the log is
            // null and writing throws NullReferenceException.
            m_log.Error(msg);
        }

        public override void WriteWarning(string msg)
        {
            m_log.Warn(msg);
        }

        public override void WriteMessage(string msg)
        {
            m_log.Info(msg);
        }

        public override void Dispose()
        {
            // Only the reference is dropped; the repository and its appender stay configured until
            // a later ActivateLogger with the same name resets the repository and configures it
            // again.
            m_log = null;
        }

        #region private members

        /// <summary>
        /// always safe as a repo will either get created or the repo that exists is returned.
        /// </summary>
        /// <param name="name">the name of the logger</param>
        /// <returns>ILoggerRepository</returns>
        private ILoggerRepository GetRepository(string name)
        {
            try
            {
                // GetRepository throws LogException when no repository of that name exists yet,
                // which is the cue to create it; a repository that already exists is reused.
                return LogManager.GetRepository(name);
            }
            catch (LogException)
            {
                return LogManager.CreateRepository(name);
            }
        }

        private Level GetLevel(LogLevelThreshold numericlevel)
        {
            switch (numericlevel)
            {
                case LogLevelThreshold.Error:
                    return Level.Error;
                case LogLevelThreshold.Message:
                    return Level.Info;
                case LogLevelThreshold.Warning:
                    return Level.Warn;
                case LogLevelThreshold.None:
                    return Level.Off;
                case LogLevelThreshold.All:
                    // All maps to log4net's All, so every level, including any below Debug, passes the
                    // threshold.
                    return Level.All;
                // Any unlisted threshold value falls back to logging errors only.
                default:
                    return Level.Error;
            }
        }

        #endregion
    }

    /// <summary>
    /// Writes basic text output based upon simple patterns.
    /// </summary>
    public class BasicTextFileLogger : Log4NetLogger
    {
        public BasicTextFileLogger(Guid id, string name) : base(id, name)
        {
            LOGSTYLE = "%m%n"; //style is just message and line break
        }

        public override void WriteHeader(string msg)
        {
            Log.Info(msg);
        }

        public override void WriteFooter(string msg)
        {
            Log.Info(msg);
        }

    }
    /// <summary>
    /// Text file logger with more specific patterns that include the log level.
    /// </summary>
    public class TextFileLogger : Log4NetLogger
    {
        public TextFileLogger(Guid id, string name) : base(id, name) 
        {
            LOGSTYLE = "%level: %m%n"; //style is log level, message and line break
        }

        public override void WriteHeader(string msg)
        {
            Log.Info(msg);
        }

        public override void WriteFooter(string msg)
        {
            Log.Info(msg);
        }
    }

    /// <summary>
    /// Writes a more verbose log that has XML tags around the output, note that this creates what is commonly called a 
    /// grab-bag, or an XML file that is not well formed. In order to create a proper XML log file, each begin and end
    /// tag must be wrapped around the file.
    /// </summary>
    public class XmlFileLogger : Log4NetLogger
    {
        public XmlFileLogger(Guid id, string name) : base(id, name) 
        {
            // Each entry is a separate element with no enclosing root, so the file as a whole is
            // not a single XML document.
            LOGSTYLE = "<LOGMESSAGE datetime='%d' identity='%w' level='%level' appdomain='%a'>%m</LOGMESSAGE>%n";
        }

        public override void WriteHeader(string msg)
        {
            Log.Info(msg);
        }

        public override void WriteFooter(string msg)
        {
            Log.Info(msg);
        }
    }



    /// <summary>
    /// Just opens the plain old text file and dumps it contents into a RichTextBox.
    /// </summary>
    public class TextFileViewer : LogViewer
    {
        public TextFileViewer(LoggerInfo info) : base(info) { }

        protected override System.Windows.Forms.Control SetupViewer(string filename)
        {
            string text;
            try
            {
                text = File.ReadAllText(filename);
            }
            catch (IOException)
            {
                // A missing file, a locked file or a denied read shows a notice in the viewer
                // instead of throwing.
                text = GetUnreadableText(filename);
            }
            catch (UnauthorizedAccessException)
            {
                text = GetUnreadableText(filename);
            }

            RichTextBox richtext = new RichTextBox();
            richtext.Text = text;
            richtext.ReadOnly = true;
            richtext.ScrollBars = RichTextBoxScrollBars.ForcedVertical;
            return richtext;
        }

        private static string GetUnreadableText(string filename)
        {
            // Only the part after the last backslash is shown, e.g. "C:\logs\app.log" becomes
            // "app.log"; with no backslash, LastIndexOf returns -1 and the whole name is kept.
            return "The contents of the log file:\r\n    " +
                filename.Substring(filename.LastIndexOf("\\") + 1) +
                "\r\ncould not be accessed.\r\n \r\nThe file may not exist, or you may not have permission to read it.";
        }

    }

}
