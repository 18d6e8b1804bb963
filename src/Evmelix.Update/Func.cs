/*
 * Gathers static helpers for a Windows Forms update program: message boxes, logging, folder and
 * process handling, path checks, one database insert, tracing and string trimming. The first use
 * of the class fills m_logWriterGroup, once, from a config file that LoadLoggers writes out of
 * embedded data. All logging methods share that group. Calls that name a log group write to that
 * logger, and any other call, or a group name not found, goes to the group's first logger. The
 * ErrorAndLog and InfoAndLog methods write the log entry first and then show the matching message
 * box, so the entry exists even while the modal box is still open.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Mail;
using System.Windows.Forms;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Net.Sockets;
using System.Globalization;
using System.Linq;

using System.IO;
using System.Xml.XPath;

namespace Evmelix.Update
{
    class Func
    {
        /// <summary>
        /// Shared by every logging method; the type initializer fills it before any member of Func
        /// is first used, so no explicit setup call is needed.
        /// </summary>
        static Evmelix.Logging.ILogWriterGroup m_logWriterGroup = LoadLoggers();

        /// <summary>
        /// Writes the embedded App.config text to a uniquely named temp file, loads the logger
        /// group from that file, then deletes it and returns the group.
        /// </summary>
        private static Evmelix.Logging.ILogWriterGroup LoadLoggers()
        {
            // A new Guid in the file name keeps two running instances from writing the same temp
            // file.
            string configFile = Path.Combine(System.Environment.ExpandEnvironmentVariables("%TEMP%"), Guid.NewGuid() + ".config");
            // If writing the file fails, the error is swallowed and loading still runs against
            // that path.
            try 
            {
                using (StreamWriter configWriter = new StreamWriter(configFile))
                {
                    configWriter.Write(EmbeddedData.ResourceRead("App.config", true));
                }
            }
            catch 
            {
                // do nothing
            }

            Evmelix.Logging.ILogWriterGroup loggers = Evmelix.Logging.LogWriterManager.LoadLoggers(configFile);
            try
            {
                // The file is only needed while LoadLogWriterManager reads it; a failed delete
                // leaves it in %TEMP% and does not stop startup.
                File.Delete(configFile);
            }
            catch
            {
                // do nothing
            }
            return loggers;
        }

        public static void OpenLogFile(string logGroupName)
        {
            // Process.Start with a file path opens the log in whatever application the shell
            // associates with its extension.
            Process.Start(m_logWriterGroup[logGroupName].Info.LogPath);
        }
        #region Message Boxes and callout with Logging

        /// <summary>
        /// Every box below replaces a null or empty caption with the executing assembly's simple
        /// name, so a blank title never appears.
        /// </summary>
        public static void ErrorBox(IWin32Window owner, string caption, string msg)
        {
            FlexibleMessageBox.Show(owner, msg, string.IsNullOrEmpty(caption) ? Assembly.GetExecutingAssembly().GetName().Name : caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static void ErrorBox(string caption, string msg)
        {
            FlexibleMessageBox.Show(msg, string.IsNullOrEmpty(caption) ? Assembly.GetExecutingAssembly().GetName().Name : caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        /// <summary>
        /// The two short overloads pass the fixed caption "Error", so the assembly-name fallback
        /// does not apply to them.
        /// </summary>
        public static void ErrorBox(IWin32Window owner, string msg)
        {
            Func.ErrorBox(owner, "Error", msg);
        }

        public static void ErrorBox(string msg)
        {
            Func.ErrorBox("Error", msg);
        }
        public static void InfoBox(string caption, string msg)
        {
            FlexibleMessageBox.Show(msg, string.IsNullOrEmpty(caption) ? Assembly.GetExecutingAssembly().GetName().Name : caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public static void InfoBox(IWin32Window owner,string caption, string msg)
        {
            FlexibleMessageBox.Show(owner, msg, string.IsNullOrEmpty(caption) ? Assembly.GetExecutingAssembly().GetName().Name : caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public static void WarningBox(string caption, string msg)
        {
            FlexibleMessageBox.Show(msg, string.IsNullOrEmpty(caption) ? Assembly.GetExecutingAssembly().GetName().Name : caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        public static void WarningBox(IWin32Window owner, string caption, string msg)
        {
            FlexibleMessageBox.Show(owner, msg, string.IsNullOrEmpty(caption) ? Assembly.GetExecutingAssembly().GetName().Name : caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        /// <summary>
        /// Unlike the void overloads, this returns the button the user pressed, so callers can
        /// offer choices such as Yes/No with a warning icon.
        /// </summary>
        public static DialogResult WarningBox(string caption, string msg, MessageBoxButtons btns)
        {
            return FlexibleMessageBox.Show(msg, string.IsNullOrEmpty(caption)? System.Reflection.Assembly.GetExecutingAssembly().GetName().Name : caption, btns, MessageBoxIcon.Warning);
        }

        public static DialogResult WarningBox(IWin32Window owner, string caption, string msg, MessageBoxButtons btns)
        {
            return FlexibleMessageBox.Show(owner, msg, string.IsNullOrEmpty(caption) ? Assembly.GetExecutingAssembly().GetName().Name : caption, btns, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Defaults to Yes/No buttons; the caption fallback is applied here and then again in the
        /// overload it calls.
        /// </summary>
        public static DialogResult QuestionBox(string caption, string msg)
        {
            return Func.QuestionBox(string.IsNullOrEmpty(caption) ? Assembly.GetExecutingAssembly().GetName().Name : caption, msg, MessageBoxButtons.YesNo);
        }
        public static DialogResult QuestionBox(IWin32Window owner, string caption, string msg)
        {
            return Func.QuestionBox(owner, string.IsNullOrEmpty(caption) ? Assembly.GetExecutingAssembly().GetName().Name : caption, msg, MessageBoxButtons.YesNo);
        }

        public static DialogResult QuestionBox(string caption, string msg, MessageBoxButtons btns)
        {
            return FlexibleMessageBox.Show(msg, string.IsNullOrEmpty(caption) ? Assembly.GetExecutingAssembly().GetName().Name : caption, btns, MessageBoxIcon.Question);
        }

        public static DialogResult QuestionBox(IWin32Window owner, string caption, string msg, MessageBoxButtons btns)
        {
            return FlexibleMessageBox.Show(owner, msg, string.IsNullOrEmpty(caption) ? Assembly.GetExecutingAssembly().GetName().Name : caption, btns, MessageBoxIcon.Question);
        }

        /// <summary>
        /// Defaults: a divider line before the entry and no log group, which sends the entry to the
        /// first logger.
        /// </summary>
        public static void ErrorAndLog(string caption, string msg, Exception e)
        {
            Func.ErrorAndLog(caption, msg, e, true, "");
        }
        /// <summary>
        /// Only an exactly empty logGroup takes the default-logger path; a named group that does
        /// not exist still ends at the first logger through LogWrite's fallback.
        /// </summary>
        public static void ErrorAndLog(string caption, string msg, Exception e, bool divider, string logGroup)
        {
            if (logGroup == String.Empty) 
            {
                Func.LogWrite(Func.LogGetErrorText(msg, e), divider, LoggingLevel.Error);
            }
            else
            {
                Func.LogWrite(Func.LogGetErrorText(msg, e), divider, LoggingLevel.Error, logGroup);
            }
            // The box shows only msg; the exception details go to the log alone.
            Func.ErrorBox(caption, msg);
        }

        public static void ErrorAndLog(IWin32Window owner, string caption, string msg, Exception e)
        {
            Func.ErrorAndLog(owner, caption, msg, e, true, "");
        }

        public static void ErrorAndLog(IWin32Window owner, string caption, string msg, Exception e, bool divider)
        {
            Func.ErrorAndLog(owner, caption, msg, e, divider, "");
        }

        public static void ErrorAndLog(IWin32Window owner, string caption, string msg, Exception e, bool divider, string logGroup)
        {
            if (logGroup == String.Empty)
            {
                Func.LogWrite(Func.LogGetErrorText(msg, e), divider, LoggingLevel.Error);
            }
            else
            {
                Func.LogWrite(Func.LogGetErrorText(msg, e), divider, LoggingLevel.Error, logGroup);
            }
            Func.ErrorBox(owner, caption, msg);
        }

        /// <summary>
        /// Gives the same layout as the two-argument form but with no leading error-message block.
        /// </summary>
        public static string LogGetErrorText(Exception e)
        {
            return Func.LogGetErrorText("", e);
        }
        /// <summary>
        /// Returns an empty string for an empty message, so LogGetErrorText(msg, e) then starts
        /// straight with the exception lines.
        /// </summary>
        public static string LogGetErrorText(string msg)
        {
            if (msg != String.Empty)
            {
                return System.Environment.NewLine + "Error message:     " + System.Environment.NewLine +msg;
            }
            return string.Empty;
        }
        /// <summary>
        /// Expects a non-null exception. The layout is: optional error-message block, a blank line,
        /// the exception class, the message chain from GetExceptionStack, a blank line, then a
        /// "Stack Trace:" header and the outermost exception's stack trace.
        /// </summary>
        public static string LogGetErrorText(string msg, Exception e)
        {
            StringBuilder errMsg = new StringBuilder();

            errMsg.Append(LogGetErrorText(msg));

            errMsg.AppendLine();
            errMsg.AppendLine("Exception class:   " + e.GetType());
            errMsg.AppendLine("Exception message: " + System.Environment.NewLine + GetExceptionStack(e));
            errMsg.AppendLine();

            errMsg.AppendLine();
            errMsg.AppendLine("Stack Trace:");
            errMsg.Append(e.StackTrace);

            errMsg.AppendLine();

            return errMsg.ToString();
        }

        /// <summary>
        /// Walks the InnerException chain from outer to inner and puts each message on its own
        /// line; for an exception wrapping one inner exception the result is two lines, outer
        /// message first.
        /// </summary>
        private static string GetExceptionStack(Exception e)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(e.Message);
            while (e.InnerException != null) 
            {
                e = e.InnerException;
                sb.AppendLine();
                sb.Append(e.Message);
            }
            return sb.ToString();
        }

        public static void InfoAndLog(IWin32Window owner, string caption, string msg)
        {
            Func.InfoAndLog(owner,caption,msg,"");
        }
        /// <summary>
        /// Info entries always get a divider; the box is shown after the log write, with the same
        /// text.
        /// </summary>
        public static void InfoAndLog(IWin32Window owner, string caption, string msg, string logGroup)
        {
            if (logGroup == String.Empty)
            {
                Func.WriteInfoLog(msg);
            }
            else
            {
                Func.WriteInfoLog(msg,logGroup);
            }
            Func.InfoBox(owner,caption, msg);
        }

        private static void WriteInfoLog(string msg)
        {
            Func.LogWrite(msg, true, LoggingLevel.Info);
        }
        private static void WriteInfoLog(string msg, string logGroup)
        {
            Func.LogWrite(msg, true, LoggingLevel.Info, logGroup);
        }
        #endregion

        #region LogWriter

        /// <summary>
        /// LogWrite maps Info to WriteMessage and Warning to WriteWarning; Error and any other
        /// value, including an undefined cast, go to WriteError.
        /// </summary>
        public enum LoggingLevel
        {
            Info = 1,
            Warning = 2,
            Error = 3
        }

        /// <summary>
        /// Even this plain overload logs at Error level, with no divider.
        /// </summary>
        public static void LogWrite(string msg)
        {
            Func.LogWrite(msg, false);
        }
        public static void LogWrite(string msg, bool divider)
        {
            Func.LogWrite(msg, divider,LoggingLevel.Error);
        }
        /// <summary>
        /// Uses only the first logger of the group; if the group holds none, the message is dropped
        /// without an error.
        /// </summary>
        public static void LogWrite(string msg, bool divider, LoggingLevel lvl)
        {
            Logging.ILogWriter[] loggers = m_logWriterGroup.GetLoggers();

            if (loggers.Length > 0)
            {
                Logging.ILogWriter l = loggers[0];
                // Adds the optional divider and timestamp before the level decides which writer
                // method receives it.
                string MessageToLog = LogWrapMessage(msg, divider);

                switch (lvl)
                {
                    default:
                        l.WriteError(MessageToLog);
                        break;
                    case LoggingLevel.Info:
                        l.WriteMessage(MessageToLog);
                        break;
                    case LoggingLevel.Warning:
                        l.WriteWarning(MessageToLog);
                        break;
                }
            }
        }

        public static void LogWrite(string msg, bool divider, string logGroup)
        {
            Func.LogWrite(msg, divider, LoggingLevel.Error, logGroup);
        }
        /// <summary>
        /// A group name that the group does not contain falls back to the default overload, which
        /// writes to the first logger instead of failing.
        /// </summary>
        public static void LogWrite(string msg, bool divider, LoggingLevel lvl, string logGroup)
        {
            if(m_logWriterGroup.Contains(logGroup))
            {
                Logging.ILogWriter l = m_logWriterGroup[logGroup];
                string MessageToLog = LogWrapMessage(msg, divider);

                switch (lvl)
                {
                    default:
                        l.WriteError(MessageToLog);
                        break;
                    case LoggingLevel.Info:
                        l.WriteMessage(MessageToLog);
                        break;
                    case LoggingLevel.Warning:
                        l.WriteWarning(MessageToLog);
                        break;
                }
            }
            else
            {
                Func.LogWrite(msg, divider, lvl);
            }
        }
        #region Raw

        /// <summary>
        /// The Raw overloads skip LogWrapMessage, so no timestamp or divider is added and trailing
        /// whitespace is kept.
        /// </summary>
        public static void LogWriteRaw(string msg)
        {
            Func.LogWriteRaw(msg, LoggingLevel.Error);
        }

        public static void LogWriteRaw(string msg, LoggingLevel lvl)
        {
            Logging.ILogWriter[] loggers = m_logWriterGroup.GetLoggers();

            if (loggers.Length > 0)
            {
                Logging.ILogWriter l = loggers[0];

                switch (lvl)
                {
                    default:
                        l.WriteError(msg);
                        break;
                    case LoggingLevel.Info:
                        l.WriteMessage(msg);
                        break;
                    case LoggingLevel.Warning:
                        l.WriteWarning(msg);
                        break;
                }
            }
        }
        /// <summary>
        /// Same fallback as LogWrite: an unknown group name goes to the first logger.
        /// </summary>
        public static void LogWriteRaw(string msg, LoggingLevel lvl, string logGroup)
        {
            if(m_logWriterGroup.Contains(logGroup))
            {
                Logging.ILogWriter l = m_logWriterGroup[logGroup];

                switch (lvl)
                {
                    default:
                        l.WriteError(msg);
                        break;
                    case LoggingLevel.Info:
                        l.WriteMessage(msg);
                        break;
                    case LoggingLevel.Warning:
                        l.WriteWarning(msg);
                        break;
                }
            }
            else
            {
                LogWriteRaw(msg, lvl);
            }
        }
        public static void LogWriteRaw(string msg, string logGroup)
        {
            Func.LogWriteRaw(msg, LoggingLevel.Error, logGroup);
        }
        #endregion

        /// <summary>
        /// With divider set, the result is two blank lines, 80 dashes and a line break, then the
        /// entry. The entry is the local time in yyyy/MM/dd HH:mm:ss format, four spaces, then the
        /// message with trailing whitespace trimmed.
        /// </summary>
        private static string LogWrapMessage(string msg, bool divider)
        {
            StringBuilder logmsg = new StringBuilder();
            //linebreak for next item
            if (divider)
            {
                logmsg.AppendLine("\r\n\r\n" + new string('-', 80));
            }

            // In a .NET custom format the "/" and ":" become the current culture's date and time
            // separators, so the timestamp's separators can differ by locale.
            logmsg.Append(string.Format("{0}    {1}", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"), msg.TrimEnd()));
            return logmsg.ToString();
        }
        /// <summary>
        /// Builds a fixed-width block of machine details, one value per line with a trailing
        /// newline, for adding to log entries.
        /// </summary>
        public static string LogSystemDetailsText()
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("Computer name:     " + SystemInformation.ComputerName + System.Environment.NewLine);
            sb.Append("User name:         " + SystemInformation.UserName + System.Environment.NewLine);
            sb.Append("OS:                " + System.Environment.OSVersion + System.Environment.NewLine);
            sb.Append("Culture:           " + System.Globalization.CultureInfo.CurrentCulture.Name + System.Environment.NewLine);
            sb.Append("Resolution:        " + SystemInformation.PrimaryMonitorSize + System.Environment.NewLine);

            // The up-time line uses the start time of the first process named "System".
            Process[] systemRunningTime = Process.GetProcessesByName("System");

            // The up-time line is only written when the OS major version is below 6 and such a
            // process was found; otherwise the line is left out.
            if (System.Environment.OSVersion.Version.Major < 6 && systemRunningTime.Length > 0)
            {
                sb.Append("System up time:    " + (DateTime.Now - systemRunningTime[0].StartTime) + Environment.NewLine);
            }

            // Subtracting two DateTime values gives a TimeSpan, so this prints in the TimeSpan's
            // default days.hours:minutes:seconds form.
            sb.Append("App up time:       " + (DateTime.Now - Process.GetCurrentProcess().StartTime) + System.Environment.NewLine);

            return sb.ToString();
        }
        /// <summary>
        /// Starts with the database lines, unindented and without refreshing, then adds three
        /// version lines read from Data.SchemaHeader.
        /// </summary>
        public static string LogSchemaDetailsText(SQL conn)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(LogDatabaseDetailsText(conn, false, true, 0));
            sb.AppendLine("Schema version:    " + Data.SchemaHeader.CompatSchemaVersion.ToString());
            sb.AppendLine("Delta version:     " + Data.SchemaHeader.DeltaUpgradeVersion.ToString());
            sb.AppendLine("Suite version:     " + Data.SchemaHeader.CompatSuiteVersion);


            return sb.ToString();
        }
        /// <summary>
        /// Calls Data.GetDatabaseVersion with the refresh flag first and discards the result; the
        /// later lines read fields through the one-argument overload. indentSpaceCount is the
        /// number of spaces put in front of each line, so 4 gives four leading spaces.
        /// </summary>
        public static string LogDatabaseDetailsText(SQL conn, bool refresh, bool includeDatabase, short indentSpaceCount)
        {
            StringBuilder sb = new StringBuilder();

            string indent = new string(' ', indentSpaceCount);
            Data.GetDatabaseVersion(conn, refresh);

            if(includeDatabase)
            {
                // The database line reads "DataSource.Database", with the two parts joined by a
                // dot.
                sb.AppendLine(indent + "Database:          " + Data.GetDatabaseVersion(conn).DataSource + "." + Data.GetDatabaseVersion(conn).Database);
            }
            sb.AppendLine(indent + "Min compat schema: " + Data.GetDatabaseVersion(conn).MinCompatSchemaVersion.ToString());
            // The last line uses Append rather than AppendLine, so the text has no trailing
            // newline; LogSchemaDetailsText supplies one with its own AppendLine.
            sb.Append(indent + "Min compat suite:  " + Data.GetDatabaseVersion(conn).MinCompatSuiteVersion);

            return sb.ToString();
        }

        #endregion

        /// <summary>
        /// Inserts one md_usage row and returns true when the reported affected-row count is above
        /// zero.
        /// </summary>
        public static bool SaveMdUsage(SQL conn, string item, object userId, object patientId, DateTime startTime, DateTime endTime)
        {
            String sql;
            string computer = Environment.MachineName;
            // "set nocount off" makes SQL Server report the inserted row count, which the final
            // comparison depends on.
            sql = "set nocount off;\r\n" +
                "            insert into md_usage (resource_id, patient_id, item, computer, time_start, time_end, ad_code, button, stamp_user_id)\r\n" +
                "            values (@resource_id, @patient_id, @item, @computer, @time_start, @time_end, @ad_code, @button, @stamp_user_id)";

            System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(sql);
            command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@resource_id", userId));
            command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@patient_id", patientId));
            command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@item", item));
            command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@computer", computer));
            command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@time_start", startTime));
            // DateTime.MinValue stands for "no end time" and is stored as NULL.
            command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@time_end", endTime == DateTime.MinValue ? DBNull.Value : (object)endTime));
            // ad_code and button are always written as NULL, and userId fills both resource_id and
            // stamp_user_id.
            command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ad_code", DBNull.Value));
            command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@button", DBNull.Value));
            command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@stamp_user_id", userId));

            return conn.ExecuteNonQuery(command) > 0;
        }

        /// <summary>
        /// Reports reachability as whether a TCP connection to a fixed host on port 80 can be
        /// opened; any exception, including DNS failure or refusal, returns false.
        /// </summary>
        public static bool InternetAvailable()
        {
            try
            {
                TcpClient client = new TcpClient("www.vendor-site.example", 80);
                client.Close();
                return true;
            }
            catch
            {
                return false;
            }
        }
        #region FileHelper

        /// <summary>
        /// Falls back to the assembly's full display name when no AssemblyTitleAttribute is
        /// present.
        /// </summary>
        public static string GetAssemblyTitle()
        {
            string title = Assembly.GetExecutingAssembly().ToString();

            object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
            if (attributes.Length > 0)
            {
                title = ((AssemblyTitleAttribute)attributes[0]).Title;
            }
            return title;
        }

        /// <summary>
        /// Returns true both when the folder was removed and when it did not exist. Any failure is
        /// rethrown as a plain Exception that keeps only the original message text.
        /// </summary>
        public static bool DeleteFolder(string folder)
        {
            try
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
                return true;
            }
            catch (Exception e)
            {
                throw new Exception("Failed removing folder \"" + folder + "\"." + System.Environment.NewLine + e.Message);  
            }
        }

        /// <summary>
        /// Best effort: each file and each subfolder is deleted on its own, failures are skipped,
        /// and the folder itself stays.
        /// </summary>
        public static void DeleteFolderContents(string folder)
        {

            if (Directory.Exists(folder))
            {
                System.IO.DirectoryInfo directoryInfo = new System.IO.DirectoryInfo(folder);

                foreach (FileInfo file in directoryInfo.GetFiles())
                {
                    try
                    {
                        file.Delete();
                    }
                    catch
                    {
                        // do nothing
                    }
                }

                foreach (System.IO.DirectoryInfo subDirectory in directoryInfo.GetDirectories())
                {
                    try
                    {
                        subDirectory.Delete(true);
                    }
                    catch
                    {
                        // do nothing
                    }
                }
            }
        }

        /// <summary>
        /// Any existing folder is deleted with all its contents first, so the caller always gets an
        /// empty folder. If that delete throws, the folder is not created.
        /// </summary>
        public static bool CreateFolder(string folder)
        {
            Func.DeleteFolder(folder);
            Directory.CreateDirectory(folder);
            return true;
        }

        /// <summary>
        /// Only picks a name; nothing is created. With "&lt;AssemblyName&gt;.Temp0" and "...Temp1"
        /// already in %TEMP%, it returns the path ending in Temp2.
        /// </summary>
        public static string SetUniqueTempFolder()
        {
            string tempFolderstruct = System.IO.Path.Combine(System.Environment.ExpandEnvironmentVariables("%TEMP%"), Assembly.GetExecutingAssembly().GetName().Name + ".Temp");


            int tempCounter = 0;
            while (Directory.Exists(tempFolderstruct + tempCounter.ToString()))
            {
                tempCounter++;
            }

            return tempFolderstruct + tempCounter.ToString();
        }
        #endregion

        #region ProcessHelper
        /// <summary>
        /// Expects a full executable path. It matches on both process name and main module path,
        /// ignoring case, and returns the first match or null.
        /// </summary>
        public static Process ProcessGetByName(string waitApplicationName)
        {
            string processname = Path.GetFileNameWithoutExtension(waitApplicationName).ToLower();
            string processpath = waitApplicationName.ToLower();

            foreach (Process p in Process.GetProcesses())
            {
                // The name test runs first, so MainModule is only read for processes whose name
                // already matches. A process this one cannot inspect (elevated, another user's,
                // other bitness) is skipped.
                try
                {
                    if (p.ProcessName.ToLower() == processname && p.MainModule.FileName.ToLower() == processpath)
                    {
                        return p;
                    }
                }
                catch (System.ComponentModel.Win32Exception)
                {
                }
            }
            return null;
        }
        /// <summary>
        /// A null process returns true at once. The method waits in 5-minute steps. After a step, a
        /// process that is still running and not responding triggers a Yes/No prompt, and any
        /// answer other than Yes kills it and returns false.
        /// </summary>
        public static bool ProcessWaitToComplete(Process process, bool silentrunning)
        {
            bool success = true;
            int timeout = 5 * 60 * 1000;  // wait up to 5 minutes, then ask to continue waiting

            if (process != null)
            {
                while (!process.HasExited)
                {
                    // Responding is only checked after a full timeout, so a process that is busy
                    // but responding is waited on without any prompt.
                    process.WaitForExit(timeout);

                    if (!process.HasExited)
                    {
                        if (process.Responding == false)
                        {
                            // In silent mode no prompt is shown, so the loop keeps waiting until
                            // the process exits.
                            if (silentrunning == false)
                            {
                                if (Func.QuestionBox("", string.Format("The application {0} does not appear to be responding.\r\n\r\nDo you wish to continue waiting?", process.ProcessName), MessageBoxButtons.YesNo) != DialogResult.Yes)
                                {
                                    success = false;
                                    process.Kill();
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            return success;
        }
        #endregion

        #region File utility
        /// <summary>
        /// A path passes four checks in order: no invalid path characters in the directory part, no
        /// invalid file-name characters in the last part, the pattern below, and a drive root among
        /// the writable logical drives.
        /// </summary>
        public static bool PathIsValid(string path)
        {
            bool isValid = false;

            // A root such as C:\ has no directory name, which counts as no invalid characters.
            if ((Path.GetDirectoryName(path) ?? "").IndexOfAny(Path.GetInvalidPathChars()) < 0)
            {
                if (Path.GetFileName(path).IndexOfAny(Path.GetInvalidFileNameChars()) < 0)
                {
                    // The path must start with a drive letter and colon, or with a backslash.
                    // After that comes either a single backslash alone, or segments that each
                    // begin with a backslash followed by a non-backslash character. "C:\" and
                    // "C:\Temp" match; "C:Temp" and "C:\\x" do not.
                    Regex reg = new Regex(@"^(([a-zA-Z]\:)|(\\))(\\{1}|((\\{1})[^\\]([^/:*?<>""|]*))+)$");

                    if (reg.IsMatch(path))
                    {
                        List<string> writeableVolumes = new List<string>();

                        foreach (string drive in Directory.GetLogicalDrives())
                        {
                            DirectoryInfo DI = new DirectoryInfo(drive);
                            // A drive counts as writable when its attribute text does not contain
                            // "ReadOnly"; one with no media, whose attributes cannot be read, is
                            // left out.
                            try
                            {
                                if (DI.Attributes.ToString().IndexOf("ReadOnly") < 0)
                                {
                                    writeableVolumes.Add(drive.ToLower());  // get only writeable volumes
                                }
                            }
                            catch (IOException)
                            {
                            }
                        }
                        // Drive roots from GetLogicalDrives look like "C:\", the same form
                        // GetDirectoryRoot returns, and both sides are lowercased before the
                        // lookup.
                        if (writeableVolumes.IndexOf(Directory.GetDirectoryRoot(path).ToLower()) > -1)
                        {
                            isValid = true;
                        }

                    }
                }
            }

            return isValid;

        }
        #endregion
        #region Shared functions
        /// <summary>
        /// The same reference, or two nulls, counts as equal; exactly one null does not. Otherwise
        /// lengths must match and bytes are compared in order, stopping at the first difference.
        /// </summary>
        public static bool ByteArraysEqual(byte[] b1, byte[] b2)
        {
            if (b1 == b2) return true;
            if (b1 == null || b2 == null) return false;
            if (b1.Length != b2.Length) return false;
            for (int i = 0; i < b1.Length; i++)
            {
                if (b1[i] != b2[i]) return false;
            }
            return true;
        }
        #endregion
        #region Tracing
        // None of the three is inlined, so the frames counted below stay as written.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Trace(string msg)
        {
            _Trace(msg);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Trace()
        {
            _Trace("");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void _Trace(string msg)
        {
            // Frame 1 is the public Trace overload, so frame 2 is the method that called it.
            StackFrame frame = new StackFrame(2);
            MethodBase method = frame.GetMethod();
            Type type = method.DeclaringType;
            string name = method.Name;

            // The output reads "Namespace.Type.Method: msg", and the colon part is omitted when
            // msg is null or empty.
            System.Diagnostics.Trace.TraceInformation(string.Format("{0}.{1}{2}", type, name, (string.IsNullOrEmpty(msg) ? "" : ": " + msg)));
        }
        #endregion

        #region Helper functions
        /// <summary>
        /// Cuts the text just before the nth line break and adds "..."; text with fewer than nth
        /// breaks is returned unchanged. For "a\r\nb\r\nc" and nth 2 the result is "a\r\nb...".
        /// </summary>
        public static string StringGetNthLines(string source, int nth)
        {
            int ix = GetNthIndex(source, Environment.NewLine, nth);

            return ix < 0 ? source : source.Substring(0, ix) + "...";
        }

        /// <summary>
        /// nth counts from 1, and the pattern repeats "lazy text, then value" nth times. Group 2
        /// records each occurrence of value, so Captures[nth - 1] is the nth one. In the example
        /// above, the second "\r\n" starts at index 4.
        /// </summary>
        public static int GetNthIndex(string source, string value, int nth)
        {
            // value is inserted into the pattern as is, so any regex metacharacters in it act as
            // pattern syntax, not literal text.
            Match m = Regex.Match(source, "((" + value + ").*?){" + nth + "}");
            if (m.Success)
            {
                return m.Groups[2].Captures[nth - 1].Index;
            }
            return -1;
        }
        #endregion
    }
}
