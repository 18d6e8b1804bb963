/*
 * Runs the pre- and post-upgrade database preparation for a configuration by launching
 * Evmelix.DataReplication.Manager.exe with an /UPGRADE command line. PreUpgrade and PostUpgrade
 * read the configuration's Server and Database values from its registry subkey and pass them, with
 * a PrepareDatabaseType step, to GenerateMobilityScripts. That method finds the executable under
 * the install directory, runs it only when the server is on this machine, and checks its exit
 * code. Failures reach the caller as exceptions whose messages start with ERROR, and outcomes go
 * to the log through WriteLog, which masks the sa password.
 */
using Microsoft.Win32;
using System;
using System.IO;
using Evmelix.Logging;

namespace Evmelix.Update
{
    /// <summary>
    /// Helper class for the SchemaUpgrade.exe project
    /// </summary>
    internal static class SchemaUpgrade_Helpers
    {
        #region CONSTANTS
        /// <summary>
        /// The trailing backslash is trimmed so that the @"{0}\Configurations\{1}" paths and
        /// ReadRegistryKey(_evmelixKey) get a path without a doubled separator.
        /// </summary>
        private static readonly string _evmelixKey = Registry.KeyEvmelix.TrimEnd('\\');
        /// <summary>
        /// The setting SQLBase connects with. WriteLog replaces this value with SAPASSWORD before
        /// anything is logged.
        /// </summary>
        private static readonly string _saPassword = System.Configuration.ConfigurationManager.AppSettings["SaPassword"];
        //Evmelix.DataReplication.Manager.exe [HCNDB] [SERVER] [USER] [PWD] [CONFIG] [PREPTYPE]
        private const string parameterList = "/UPGRADE /HCNDB=\"{0}\" /SERVER=\"{1}\" /USER=sa /PWD=\"{2}\" /CONFIG={3} /PREPTYPE={4}";
        #endregion CONSTANTS


        #region API
        /// <summary>
        /// Update process - PreUpgrade
        /// </summary>
        /// <param name="config">Numerical configuration value</param>
        internal static bool PreUpgrade(
            string config, string logName)
        {
            bool returnVal = false;
            // The configuration id becomes a subkey name, so config "7" reads
            // Configurations\7 under Registry.KeyEvmelix.
            using RegistryKey reg =
                ReadRegistryKey(string.Format(@"{0}\Configurations\{1}", _evmelixKey, config));
            if (reg != null)
            {
                string name = (string)reg.GetValue("Description");
                string svr = (string)reg.GetValue("Server");
                string db = (string)reg.GetValue("Database");

                // A mobility configuration gets two manager runs, PrepareForUpgrade (PREPTYPE 3)
                // and then PreUpgradeSchema (PREPTYPE 1); any other configuration gets only the
                // second run.
                if (config == Registry.MobilityConfiguration)
                {
                    returnVal = GenerateMobilityScripts(config, name, svr, db,
                        PrepareDatabaseType.PrepareForUpgrade, logName);
                }
                else
                {
                    // Other configurations have no preparation run, so true lets the schema run go
                    // ahead.
                    returnVal = true;
                }
                // GenerateMobilityScripts throws on failure and returns false only when the server
                // is not local. So for a remote mobility server the schema run is skipped and
                // PreUpgrade returns false.
                if (returnVal)
                {
                    returnVal = GenerateMobilityScripts(config, name, svr, db,
                        PrepareDatabaseType.PreUpgradeSchema, logName);
                }
            }
            else
                throw new Exception(
                    string.Format("ERROR: Pre-Upgrade failed for configuration: " +
                    "{0}    - Unable to locate in registry", config));
            return returnVal;
        }

        /// <summary>
        /// Update process - PostUpgrade
        /// </summary>
        /// <param name="config">Numerical configuration value</param>
        internal static bool PostUpgrade(string config, string logName)
        {
            bool returnVal = false;
            using RegistryKey reg =
                ReadRegistryKey(string.Format(@"{0}\Configurations\{1}", _evmelixKey, config));
            if (reg != null)
            {
                string name = (string)reg.GetValue("Description");
                string svr = (string)reg.GetValue("Server");
                string db = (string)reg.GetValue("Database");

                // Post-upgrade is a single run with PREPTYPE 2; a false result again means the
                // server was not local.
                returnVal = GenerateMobilityScripts(config, name,
                    svr, db, PrepareDatabaseType.GenerateScripts, logName);
            }
            else
                throw new Exception(
                    string.Format("ERROR: Pre-Upgrade failed for configuration: " +
                    "{0}    - Unable to locate in registry", config));
            return returnVal;
        }
        #endregion API


        #region IMPLEMENTATION
        /// <summary>
        /// Generates mobility SQL Schema Scripts
        /// </summary>
        /// <param name="config">Configuration Id</param>
        /// <param name="configName">Configuration Descriptive Name</param>
        /// <param name="evmelixServer">Remote EVMELIX Server</param>
        /// <param name="evmelixDB">Remote EVMELIX Database</param>
        private static bool GenerateMobilityScripts(string config,
            string configName, string evmelixServer, string evmelixDB,
            PrepareDatabaseType type, string logName)
        {
            bool returnVal = false;
            string section = "";
            string reportFile = "";
            string exeFilename = "";
            string machineName = Environment.MachineName;
            using RegistryKey reg = ReadRegistryKey(_evmelixKey);

            if (reg != null)
            {
                // If InstallDir is missing, Path.Combine throws and the catch leaves an empty
                // path, which File.Exists rejects; both cases end in the same "Unable to locate"
                // exception.
                try
                {
                    exeFilename = Path.Combine(
                        (string)reg.GetValue("InstallDir"),
                        @"Common\Evmelix.DataReplication.Manager.exe");
                }
                catch
                {
                    exeFilename = "";
                }

                if (!File.Exists(exeFilename))
                {
                    throw new Exception(
                    "ERROR: Unable to locate Evmelix.DataReplication.Manager.exe");
                }
            }
            else
            {
                throw new Exception(
                    "ERROR: Unable to locate product installation path in the registry");
            }

            // This check sits before the try, so its message reaches the caller without the
            // section wrapping added by the catch below.
            if (String.IsNullOrEmpty(evmelixServer))
            {
                throw new Exception("ERROR: No EVMELIX Server supplied");
            }

            try
            {
                // Replace is case-sensitive, so only upper-case LOCALHOST and (LOCAL) are swapped
                // for the machine name. InstanceIsLocal upper-cases anyway and accepts both
                // literals. The substituted name is used only for that test; the manager still
                // receives evmelixServer unchanged.
                string serverName = evmelixServer.Replace("LOCALHOST", machineName).Replace("(LOCAL)", machineName);

                // The step name goes into every log line and error message, for example "Database
                // Preparation - PreUpgradeSchema".
                section = 
                    string.Format("Database Preparation - {0}", type);

                if (InstanceIsLocal(serverName))
                {
                    // Example: database EVM, server SRV01\SQL, config 7 and type PreUpgradeSchema
                    // give /UPGRADE /HCNDB="EVM" /SERVER="SRV01\SQL" /USER=sa /PWD="..." /CONFIG=7
                    // /PREPTYPE=1.
                    System.Diagnostics.Process p =
                        System.Diagnostics.Process.Start(exeFilename,
                        String.Format(parameterList, evmelixDB, evmelixServer, _saPassword, config, (int)type));
                    // ExitCode is read next, and that requires the started process to have exited.
                    Func.ProcessWaitToComplete(p, true);
                    // Any nonzero exit code counts as failure: it is logged first, then thrown
                    // together with the path of the schema log file built below.
                    if (p.ExitCode != 0)
                    {
                        WriteLog(String.Format("{0} - Failed with exit code: {1}",
                            section, p.ExitCode), logName);
                        //Evmelix Public Documents folder hardcoded
                        string PublicDocumentsDir = Environment.GetEnvironmentVariable("PUBLIC");
                        // PUBLIC may be unset or empty, so ALLUSERSPROFILE is the fallback root.
                        // With PUBLIC=C:\Users\Public the report is
                        // C:\Users\Public\Documents\EVMELIX\MOBILITY\SCHEMA_LOG.LOG.
                        if(PublicDocumentsDir == null || PublicDocumentsDir == "")
                            PublicDocumentsDir = Environment.GetEnvironmentVariable("ALLUSERSPROFILE");

                        reportFile = Path.Combine(
                            Path.Combine(
                            Path.Combine(PublicDocumentsDir, @"Documents"), @"EVMELIX\MOBILITY"),
                            "SCHEMA_LOG.LOG");

                        // The catch at the end of this method catches this exception and wraps it
                        // again. The caller therefore sees "ERROR: section", then "Exception:",
                        // followed by this whole message.
                        throw new Exception(
                            string.Format("ERROR: {0}\r\nCheck: {1}", section, reportFile));
                    }
                    else
                    {
                        returnVal = true;
                        WriteLog(string.Format("{0} - Successful",
                            section), logName);
                    }
                }
                else
                {
                    // A remote server is not an error: the step is only logged, and the method
                    // returns false.
                    WriteLog(string.Format("{0} - Not a local SQL instance",
                        section), logName);
                }
            }
            catch (Exception ex)
            {
                // Every failure inside the try is rethrown here with the section name, including
                // Process.Start being unable to launch the file. Only the message text is carried
                // over, because the original exception is not attached as the inner exception.
                throw new Exception(
                    string.Format("ERROR: {0}\r\nException:{1}",
                    section, ex.Message));
            }

            return returnVal;
        }

        /// <summary>
        /// Reads the specified registry key.
        /// </summary>
        /// <param name="key">Key to read.</param>
        /// <returns>The specified registry key.</returns>
        private static RegistryKey ReadRegistryKey(string key)
        {
            RegistryKey reg;
            // This method never returns null: a failed open and a missing key both throw, and each
            // message names the key path.
            try
            {
                // Registry is this program's class: true opens the key in the local machine's
                // hive, read-only.
                reg = Registry.OpenSubKey(key, true);
            }
            catch (Exception ex)
            {
                throw new Exception(
                    string.Format("ERROR: Unable to open registry key: {0}\r\n" +
                    "Exception: {1}",
                    key, ex.Message));
            }

            // A null result means the key was not found, and it is turned into an exception here.
            if (reg == null)
            {
                throw new Exception(
                    string.Format("ERROR: Unable to open registry key: {0}", key));
            }

            return reg;
        }

        /// <summary>
        /// Determine if the given instance is local.
        /// </summary>
        /// <param name="sqlInstanceName">Server.</param>
        /// <returns>TRUE if local</returns>
        private static bool InstanceIsLocal(string sqlInstanceName)
        {
            // Upper-casing makes the match case-insensitive. Only the machine part before a
            // backslash is compared, so "SRV01\SQLEXPRESS" matches machine SRV01 but "SRV01"
            // does not match machine SRV.
            sqlInstanceName = sqlInstanceName.ToUpper().Trim().Split('\\')[0];
            // The machine name and the two local aliases are the only names accepted. An IP
            // address or "." does not match any of them and is treated as remote.
            return sqlInstanceName == Environment.MachineName.ToUpper() ||
                sqlInstanceName == @"(LOCAL)" ||
                sqlInstanceName == @"LOCALHOST";

        }
        
        /// <summary>
        /// Writes to the SchemaUpgrade log.
        /// </summary>
        /// <param name="output">Log Text.</param>
        private static void WriteLog(string output, string logName)
        {
            // Any failure while masking or writing is swallowed, so logging never interrupts an
            // upgrade step or changes its result.
            try
            {
                // Each entry is indented by four spaces, and a null message is logged as just the
                // indent.
                string logText = String.Format("    {0}", output == null ? "" : output.Replace(_saPassword, "SAPASSWORD"));
                // With no log name, the overload of Func.LogWriteRaw without a log name is used.
                if (String.IsNullOrEmpty(logName))
                {
                    Func.LogWriteRaw(logText);
                }
                else
                {
                    Func.LogWriteRaw(logText, logName);
                }
            }
            catch { }
        }
        #endregion IMPLEMENTATION
        /// <summary>
        /// Members travel as integers in /PREPTYPE, so renumbering a member changes the value sent
        /// to the manager.
        /// </summary>
        private enum PrepareDatabaseType
        {
            PreUpgradeSchemaAndGenerateScripts = 0,
            PreUpgradeSchema = 1,
            GenerateScripts = 2,
            PrepareForUpgrade = 3
        }
    }
}
