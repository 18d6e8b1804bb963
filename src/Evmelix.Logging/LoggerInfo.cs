using System;
using System.IO;
using System.Security.Permissions;
using Microsoft.Win32;
using System.Security.Principal;

namespace Evmelix.Logging
{
    /// <summary>
    /// Per-logger settings plus the rules that turn them into a directory and file name under the
    /// public documents folder.
    /// </summary>
    public class LoggerInfo
    {
        private const string VISTA_LOG_DIRECTORY = "%PUBLIC%";
        private const string XP_LOG_DIRECTORY = "%ALLUSERSPROFILE%";
        
        private Guid m_id = Guid.Empty;
        private string m_name;
        private string m_desc;
        /// <summary>
        /// -1 until configuration sets it.
        /// </summary>
        private int m_daysold = -1;
        private LogLevelThreshold m_level = LogLevelThreshold.None;
        private bool m_archive;
        private bool m_delete;
        private bool m_defaultaccess = true;
        private bool m_rolllogfile;
        private int m_maxrollsize;
        private long m_maxfilesize;
        private bool m_vieweronly;
        private bool m_istermserv;
        private DateSpawnType m_datespawn;

        private string m_relativepath;
        private string m_termservname = "";


        public LoggerInfo(Guid id, string name)
        {
            m_id = id;
            m_name = name;
            // Captures whether this runs in a remote session and the client name once, at
            // construction; later path calls reuse that value.
            m_istermserv = WindowsTermServ.TSClientName(out m_termservname);
        }

        /// <summary>
        /// Get the logger id
        /// </summary>
        public Guid Id
        {
            get { return this.m_id; }
        }

        /// <summary>
        /// Get the logger name
        /// </summary>
        public string Name
        {
            get { return m_name; }
        }

        /// <summary>
        /// Get/Set the logger description
        /// </summary>
        public string Description
        {
            get { return m_desc; }
            set { m_desc = value; }
        }

        /// <summary>
        /// Get/Set the number of days the logger will keep log files when archiving
        /// </summary>
        public int DaysOld
        {
            get { return m_daysold; }
            set { m_daysold = value; }
        }

        /// <summary>
        /// Get/Set the flag to turn on file archiving
        /// </summary>
        public bool Archive
        {
            get { return m_archive; }
            set { m_archive = value; }
        }

        /// <summary>
        /// Get/Set the flag to turn on file deletion
        /// </summary>
        public bool Delete
        {
            get { return m_delete; }
            set { m_delete = value; }
        }

        /// <summary>
        /// Get/Set the info level used to log information
        /// </summary>
        public LogLevelThreshold Level
        {
            get { return m_level; }
            set { m_level = value; }
        }

        /// <summary>
        /// Get/Set whether to roll the log file.
        /// </summary>
        public bool RollLogFile
        {
            get { return this.m_rolllogfile; }
            set { this.m_rolllogfile = value; }
        }

        /// <summary>
        /// Get/Set the number of log files to keep.
        /// </summary>
        public int MaxRollSize
        {
            get { return this.m_maxrollsize; }
            set { this.m_maxrollsize = value; }
        }

        /// <summary>
        /// Get/Set the size of the log file before it's rolled 
        /// over to a new log file.
        /// </summary>
        public long MaxFileSize
        {
            get { return this.m_maxfilesize; }
            set { this.m_maxfilesize = value; }
        }

        /// <summary>
        /// Get/Set the path to the log file based on relative path
        /// appened to the data folder.
        /// </summary>
        /// <remarks>
        /// Logs should be saved under these directories based on o/s version.
        /// Windows 7 - C:\Users\Public\Documents\EVMELIX\{{User Provided Directory}}
        /// Windows XP - C:\Documents and Settings\All Users\Documents\EVMELIX\{{User Provided Directory}}
        /// </remarks>
        public string RelativePath
        {
            get { return this.m_relativepath; }
            set { this.m_relativepath = value; }
        }

        /// <summary>
        /// Get/Set the logger vieweronly flag
        /// </summary>
        public bool ViewerOnly
        {
            get { return this.m_vieweronly; }
            set { this.m_vieweronly = value; }
        }

        /// <summary>
        /// Get/Set the default access flag
        /// </summary>
        public bool DefaultAccess 
        {
            get { return m_defaultaccess; }
            set { m_defaultaccess = value; }
        }

        /// <summary>
        /// Get/Set the date spawn type
        /// </summary>
        public DateSpawnType DateSpawn
        {
            get { return m_datespawn; }
            set { m_datespawn = value; }
        }

        /// <summary>
        /// Get the log file name.
        /// </summary>
        /// <remarks>
        /// The date on the log file name can be calculated based on the date spawn 
        /// option.
        /// </remarks>
        public string LogFile 
        {
            // Recomputed on every read, so the name follows the current date when DateSpawn is
            // File.
            get { return this.GetLogFile(DateTime.Today); }
        }

        /// <summary>
        /// Get the log file directory.
        /// </summary>
        /// <remarks>
        /// Depending on the date spawn option the date is placed either in the
        /// file name or in the directory name.
        /// 
        /// ie.
        /// LogFile.2012-01-17.Log
        /// 
        /// ie.
        /// 2012-01-17/LogFile.Log
        /// </remarks>
        public string LogDirectory
        {
            get
            {
                // Read again each time, so with DateSpawn Directory it follows the date and the
                // current settings, as LogPath and LogFile do.
                return this.GetLogDirectory(DateTime.Today);
            }
        }

        /// <summary>
        /// Get the log file path.
        /// </summary>
        public string LogPath
        {
            get { return Path.Combine(this.GetLogDirectory(DateTime.Today), this.GetLogFile(DateTime.Today)); }
        }

        /// <summary>
        /// Get the log file name for the specified date.
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        public string GetLogFile(DateTime date)
        {
            // With File, the date goes into the name, e.g. name "App" on 17 Jan 2012 gives
            // "App.2012-01-17.LOG"; otherwise it is always "App.LOG".
            if (DateSpawn == DateSpawnType.File)
                return String.Format("{0}.{1}.LOG", Name, date.ToString("yyyy-MM-dd"));

            return String.Format("{0}.LOG", Name);
        }

        /// <summary>
        /// Get the log file directory for the specified date.
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        public string GetLogDirectory(DateTime date)
        {
            string dir = this.GetLogDirectoryWithoutDate();
            // With Directory the date becomes a subfolder, e.g. ...\App\2012-01-17\App.LOG.
            if (DateSpawn == DateSpawnType.Directory)
                dir = Path.Combine(dir, date.ToString("yyyy-MM-dd"));

            return dir;
        }

        /// <summary>
        /// Get the log file path for the specified date.
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        public string GetLogPath(DateTime date)
        {
            return Path.Combine(this.GetLogDirectory(date), this.GetLogFile(date));
        }

        /// <summary>
        /// Matches files starting with that day's log name, which also picks up rolled copies such
        /// as "App.LOG.1", in name order. Any I/O error, including a missing folder, yields an
        /// empty array.
        /// </summary>
        public string[] GetOldLogFiles(DateTime date)
        {
            try
            {
                string[] files = Directory.GetFiles(this.GetLogDirectory(date), String.Format("{0}*", GetLogFile(date)));
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                return files;
            }
            catch
            {
                return new string[0];
            }
        }

        /// <summary>
        /// Looks in the base folder without the date part and, with DateSpawn Directory, in its
        /// dated subfolders, in name order; errors give an empty array.
        /// </summary>
        public string[] GetOldLogFiles()
        {
            try
            {
                string[] files = Directory.GetFiles(this.GetLogDirectoryWithoutDate(), "*.LOG",
                    DateSpawn == DateSpawnType.Directory ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                return files;
            }
            catch
            {
                return new string[0];
            }
        }
        
        private string GetLogDirectoryWithoutDate()
        {
            //  NOTE: Register O/S specific exceptions and their specific paths here.
            string logDir = (Directory.Exists(Environment.ExpandEnvironmentVariables(VISTA_LOG_DIRECTORY))) 
                ? Environment.ExpandEnvironmentVariables(VISTA_LOG_DIRECTORY) 
                : Environment.ExpandEnvironmentVariables(XP_LOG_DIRECTORY);

            // The trailing backslash lets later Path.Combine calls append below EVMELIX.
            logDir = Path.Combine(logDir, @"Documents\EVMELIX\");
            // Separates remote-session logs by client name, except when running as the SYSTEM
            // account, which keeps the shared folder.
            if (m_istermserv && !WindowsIdentity.GetCurrent().IsSystem)
                logDir = Path.Combine(logDir, m_termservname);
            
            // If RelativePath is rooted, Path.Combine discards everything before it, and the
            // public folder and session name are lost.
            logDir = Path.Combine(logDir, RelativePath);

            return logDir;            
        }
    }
}
