/*
 * Static helpers for the database update. They cache lookups of the schema header, the database
 * version and an install-manager path, and read single options from the cm_option table. They also
 * build drop scripts for constraints and indexes from embedded SQL resources, split a schema
 * script into batches at GO lines, and list the configurations to update. PrepareScript turns one
 * ScriptItem into several; each batch carries the source item's identity, schema range, tag and
 * events, with a progress message built by BuildProgressMessage. GetConfigurations reads the
 * registry through Configuration and keeps only servers on this machine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Text;
using Evmelix.Update;
using System.Diagnostics;
using System.IO;

namespace Evmelix.Update
{
    internal class Data
    {
        /// <summary>
        /// True only when a debugger was attached at type load; PrepareScript then also gathers
        /// every batch's text.
        /// </summary>
        private static bool m_debugging = Debugger.IsAttached;
        private static string m_HcninstmngrPath = null;

        private static SchemaHeader m_schemaHeader;
        private static DatabaseVersion m_databaseVersion;

        public static SchemaHeader SchemaHeader
        {
            get
            {
                // Created on first read and kept for the life of the process.
                if (m_schemaHeader == null)
                {
                    m_schemaHeader = new SchemaHeader();
                }
                return m_schemaHeader;
            }
        }

        // Lazy instantiated singleton of DatabaseVersion
        public static DatabaseVersion GetDatabaseVersion(SQL conn)
        {
            return GetDatabaseVersion(conn, false);
        }
        public static DatabaseVersion GetDatabaseVersion(SQL conn, bool refresh)
        {
            // Once cached, the same object comes back for any connection, even one to another
            // database, until refresh is true.
            if(m_databaseVersion == null || refresh)
            {
                m_databaseVersion = new DatabaseVersion(conn);
            }
            return m_databaseVersion;
        }

        public static string RegistryGetHcninstmngrPath()
        {
            // Read once; a failed registry read is cached as empty text, so it is not retried.
            if (m_HcninstmngrPath == null)
            {
                try
                {
                    m_HcninstmngrPath = Registry.GetHcninstmngrPath();
                }
                catch
                {
                    m_HcninstmngrPath = "";
                }
            }
            return m_HcninstmngrPath;
        }

        public static string GetDbOption(SQL conn, string section, string option)
        {
            string sql = @"select top 1 option_value from cm_option
                where section_name = '{0}' and option_name = '{1}'";
            // Quotes in section and option are doubled first, so O'Brien becomes O''Brien inside
            // the literal.
            sql = string.Format(sql, EscapeSqlLiteral(section), EscapeSqlLiteral(option));

            object value = conn.ExecuteScalar(sql);
            // No value gives null; any other result is turned into text.
            if (value != null) return value.ToString();
            else return null;
        }

        // Doubles single quotes so a value can be placed inside a SQL string literal
        private static string EscapeSqlLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        // Type used by GetScriptDropConstraintType
        public enum ConstraintType
        {
            Check = 0,
            Default,
            ForeignKey,
            PrimaryKey,
            Unique
        }

        // Type codes and descriptions used by GetScriptDropConstraintType
        private static List<string[]> ConstraintTypeValue = new List<string[]>() {
            new string[] {"C", "check"},
            new string[] {"D", "default"}, 
            new string[] {"F", "foreign key"}, 
            new string[] {"PK", "primary key"}, 
            new string[] {"UQ", "unique"}
        };

        /// <summary>
        /// Get a script that drops the constraints of a type.
        /// </summary>
        /// <param name="type">The constraint type.</param>
        /// <returns>The generated script to drop the constraints.</returns>
        public static ScriptItem GetDropConstraintScript(Data.ConstraintType type)
        {
            string script = EmbeddedData.ResourceRead("Scripts.DropConstraintType.sql", true);

            // The list is indexed by the enum's number, so its order must match the enum:
            // ForeignKey is 2, giving code "F" and the text "foreign key". The code fills the
            // resource's {0} placeholder.
            script = string.Format(script, ConstraintTypeValue[(int)type][0]);

            return new ScriptItem("DropConstraintType",
                "Dropping " + ConstraintTypeValue[(int)type][1] + " constraints...",
                script);
        }

        public static ScriptItem[] GetAllDropConstraintScripts()
        {
            // The scripts come in the enum's order: check, default, foreign key, primary key, then
            // unique.
            return new List<ScriptItem>() {
                Data.GetDropConstraintScript(Data.ConstraintType.Check),
                Data.GetDropConstraintScript(Data.ConstraintType.Default),
                Data.GetDropConstraintScript(Data.ConstraintType.ForeignKey),
                Data.GetDropConstraintScript(Data.ConstraintType.PrimaryKey),
                Data.GetDropConstraintScript(Data.ConstraintType.Unique)
            }.ToArray();
        }

        public static ScriptItem GetDropAllIndexesScript()
        {
            return new ScriptItem("DropAllIndexes",
                "Dropping indexes...",
                EmbeddedData.ResourceRead("Evmelix.Update.Scripts.DropAllIndexes.sql", false));
        }

        /// <summary>
        /// Remove the batches from a SQL schema script and return them as list.
        /// Also removes the 'PRINT' commands and uses them in the batch descriptions,
        /// if present.
        /// </summary>
        /// <param name="scriptItem">The batch name this script belongs to.</param>
        /// <param name="progressDescription">A progress description to appear on the progress window.</param>
        /// <returns>Array of ScriptItems, each containing a batch.</returns>
        public static ScriptItem[] PrepareScript(ScriptItem scriptItem, string progressDescription)
        {
            StringBuilder stringBuilder = new StringBuilder();
            List<ScriptItem> scripts = new List<ScriptItem>();

            // The script goes through UTF-8, which keeps every character, so Unicode literals and
            // names reach the batches unchanged.
            using (StreamReader streamReader = new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(scriptItem.Script))))
            {
                StringBuilder stringDebugging = new StringBuilder();
                string batchDescription = "";

                bool firstLine = true;
                int partNumber = 1;

                while (!streamReader.EndOfStream)
                {
                    // Lines are trimmed, so indentation is lost. A blank line adds nothing to the
                    // batch and leaves firstLine as it is.
                    string batchLine = streamReader.ReadLine().Trim();
                    string batchLineUpper = batchLine.ToUpper();

                    // Is this the end of the batch?
                    if (batchLineUpper == "GO")
                    {
                        // A GO with nothing collected adds no batch and keeps batchDescription, so
                        // a PRINT line directly before it names the next batch.
                        if (stringBuilder.Length > 0)
                        {
                            if (m_debugging) stringDebugging.AppendLine(stringBuilder.ToString());

                            // An unnamed batch is numbered by its position among the added
                            // batches: the third becomes "Part 3".
                            if (batchDescription.Length == 0) batchDescription = "Part " + partNumber.ToString();
                            scripts.Add(new ScriptItem(scriptItem.Id, scriptItem.Name,
                                BuildProgressMessage(progressDescription, batchDescription),
                                stringBuilder.ToString(), scriptItem.ScriptZip, scriptItem.SchemaMin, scriptItem.SchemaMax, scriptItem.Tag)
                            {
                                PreEvent = scriptItem.PreEvent,
                                PostEvent = scriptItem.PostEvent
                            });

                            stringBuilder = new System.Text.StringBuilder();
                            batchDescription = "";
                            partNumber++;
                        }

                        firstLine = true;
                        batchLine = "";
                    }
                    else if (firstLine && (batchLineUpper.StartsWith("PRINT") && batchLineUpper.EndsWith("'")))
                    {
                        // Keeps the text between the first and last quotes: PRINT 'Adding tables'
                        // gives "Adding tables".
                        batchDescription = batchLine
                            .Remove(batchLine.LastIndexOf("'"))
                            .Remove(0, batchLine.IndexOf("'") + 1);

                        batchLine = "";
                    }

                    // If a batch line is ready, add it to the collected batch
                    if (batchLine != "")
                    {
                        stringBuilder.AppendLine(batchLine);
                        firstLine = false;
                    }
                }

                if (m_debugging)
                {
                    stringDebugging.AppendLine(stringBuilder.ToString());
                    string temp = stringDebugging.ToString();
                }

                // Is there a residual batch left after the last 'GO'?
                if (stringBuilder.Length > 0)
                {
                    // A script with no GO keeps an empty description, so its message is just the
                    // progress description; a trailing batch after earlier ones is numbered as
                    // usual.
                    if (batchDescription.Length == 0 && partNumber > 1)
                    {
                        batchDescription = "Part " + partNumber.ToString();
                    }
                    scripts.Add(new ScriptItem(scriptItem.Id, scriptItem.Name, 
                        BuildProgressMessage(progressDescription, batchDescription),
                        stringBuilder.ToString(), scriptItem.ScriptZip, scriptItem.SchemaMin, scriptItem.SchemaMax, scriptItem.Tag)
                    {
                        PreEvent = scriptItem.PreEvent,
                        PostEvent = scriptItem.PostEvent
                    });
                }
            }

            return scripts.ToArray();
        }

        public static string BuildProgressMessage(string description, string message)
        {
            // The newline goes in only when both parts have text: "Updating" and "Part 2" give
            // "Updating", a newline, then "Part 2...". An existing trailing "..." is not doubled,
            // and two empty parts give just "...".
            string buffer = description + ((description.Length > 0 && message.Length > 0) ? Environment.NewLine : "") + message;
            buffer += (buffer.EndsWith("...")) ? "" : "...";
            return buffer;
        }

        public static List<Configuration> GetConfigurations()
        {
            List<Configuration> items = new List<Configuration>();
            string compName = Environment.MachineName;

            foreach (string configNo in Registry.GetConfigurationIDs())
            {
                var configItem = new Configuration(configNo);
                // Keeps a configuration only when its server machine is "localhost" or this
                // computer's name, ignoring case; one with no server is dropped because its
                // machine name is empty.
                if (string.Compare(configItem.ServerMachineName, "localhost", true) != 0 &&
                    string.Compare(configItem.ServerMachineName, compName, true) != 0)
                    continue;

                items.Add(configItem);
            }
            return items;
        }

        public static List<Configuration> GetConfigurations(string server, string clinicalDatabase, string dmsDatabase)
        {
            // Without a server, falls back to the registry list; otherwise one configuration with
            // an empty id is built from the given names.
            if (string.IsNullOrEmpty(server)) return GetConfigurations();

            return new List<Configuration>() { new Configuration(string.Empty, server, clinicalDatabase, dmsDatabase) };
        }
    }
}
