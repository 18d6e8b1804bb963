/*
 * Turns the command-line switches into a case-insensitive table and picks one job from it. A
 * pre-upgrade or post-upgrade runs directly and returns its own code. Otherwise the first of
 * SCHEMA, CONTENT, MIGRATE and SUPPORT that is present chooses a progress window. Application.Run
 * shows that window until it closes itself, and the window's m_result becomes the exit code.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Evmelix.Update
{
    static class Program
    {
        /// <summary>
        /// Evmelix.Update.exe /SCHEMA[=mode] [/PRODUCT=MD|PS|BOTH] [/RESETSCHEMA=n] | /CONTENT |
        /// /MIGRATE [/MINIMISE] | /SUPPORT=id | /PREUPGRADE=id | /POSTUPGRADE=id, with
        /// [/SERVER=name] [/DATABASE=name] [/DMSDATABASE=name] [/SILENT]. The exit code is the
        /// job's result: 0 when it succeeded.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            Dictionary<string, string> switches = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string arg in args)
            {
                // Leading slashes or dashes are dropped and only the first '=' splits, so
                // "/SERVER=a=b" gives SERVER = "a=b". A switch without '=' gets "", and a repeated
                // switch keeps its last value.
                string[] parts = arg.TrimStart('/', '-').Split(new char[] { '=' }, 2);
                switches[parts[0]] = parts.Length > 1 ? parts[1] : "";
            }
            // Null means absent and "" means given without a value, so the tests below check
            // presence with != null.
            Func<string, string> value = name => switches.ContainsKey(name) ? switches[name] : null;
            bool silent = switches.ContainsKey("SILENT");
            string server = value("SERVER"), database = value("DATABASE"), dmsDatabase = value("DMSDATABASE");

            Application.EnableVisualStyles();
            // The upgrade switches take priority over every job switch, and when both are present
            // PREUPGRADE runs.
            if (value("PREUPGRADE") != null || value("POSTUPGRADE") != null)
                return Upgrade(value("PREUPGRADE"), value("POSTUPGRADE"), silent);

            ProgressBase form;
            if (value("SCHEMA") != null)
            {
                // A reset ignores PRODUCT and the mode. A non-numeric count throws FormatException
                // here, before any window shows.
                if (value("RESETSCHEMA") != null)
                    form = new ProgressSchema(silent, server, database, dmsDatabase, int.Parse(value("RESETSCHEMA")));
                else if (server != null)
                    form = new ProgressSchema(silent, server, database, dmsDatabase);
                else
                {
                    // A bare /SCHEMA means ClinicalAndDms. Otherwise the name is matched
                    // case-insensitively, and an unknown name throws ArgumentException.
                    ProgressSchema.UpdateSchema mode = value("SCHEMA") == "" ? ProgressSchema.UpdateSchema.ClinicalAndDms
                        : (ProgressSchema.UpdateSchema)Enum.Parse(typeof(ProgressSchema.UpdateSchema), value("SCHEMA"), true);
                    form = value("PRODUCT") != null ? new ProgressSchema(silent, mode, value("PRODUCT")) : new ProgressSchema(silent, mode);
                }
            }
            else if (value("CONTENT") != null)
                form = new ProgressContent(silent);
            else if (value("MIGRATE") != null)
                form = server != null ? new ProgressMigration(silent, value("MINIMISE") != null, server, database, dmsDatabase)
                    : new ProgressMigration(silent, value("MINIMISE") != null);
            else if (value("SUPPORT") != null)
                form = server != null ? new ProgressSupportScript(int.Parse(value("SUPPORT")), server, database)
                    : new ProgressSupportScript(int.Parse(value("SUPPORT")));
            else
            {
                string usage = "Usage: Evmelix.Update.exe /SCHEMA[=mode] [/PRODUCT=MD|PS|BOTH] [/RESETSCHEMA=n] | /CONTENT | /MIGRATE [/MINIMISE] | "
                    + "/SUPPORT=id | /PREUPGRADE=id | /POSTUPGRADE=id [/SERVER=name] [/DATABASE=name] [/DMSDATABASE=name] [/SILENT]";
                // A silent run has nobody to click a box away: the usage goes to the log.
                if (silent)
                    Func.LogWrite(usage, true);
                else
                    Func.ErrorBox(usage);
                return 1;
            }

            // Blocks until the window closes, which ProgressBase does itself after WorkCompleted,
            // so m_result is final when it is read below.
            Application.Run(form);
            return form.m_result;
        }

        /// <summary>
        /// Pre-upgrade or post-upgrade preparation of a configuration, logged to the database
        /// update log.
        /// </summary>
        private static int Upgrade(string preUpgrade, string postUpgrade, bool silent)
        {
            const string logName = "EvmelixDatabaseUpdate";
            string pass = preUpgrade != null ? "Pre-upgrade" : "Post-upgrade";
            try
            {
                Func.LogWrite(pass + " of configuration " + (preUpgrade ?? postUpgrade), true, Func.LoggingLevel.Info, logName);
                // done is false when the helper did not run the pass; the message below reads that
                // as a server that is not local.
                bool done = preUpgrade != null
                    ? SchemaUpgrade_Helpers.PreUpgrade(preUpgrade, logName)
                    : SchemaUpgrade_Helpers.PostUpgrade(postUpgrade, logName);
                string result = pass + (done ? " completed." : " did not run: the configuration's server is not local.");
                Func.LogWrite(result, false, Func.LoggingLevel.Info, logName);
                if (!silent)
                    Func.InfoBox("", result);
                // The exit code is 0 only when the pass ran; a pass that did not run and a pass
                // that threw both give 1.
                return done ? 0 : 1;
            }
            catch (Exception ex)
            {
                // A silent run writes the error text to the log only. Otherwise the error goes
                // through Func.ErrorAndLog with the same log name.
                if (silent)
                    Func.LogWrite(Func.LogGetErrorText(pass + " failed.", ex), true, Func.LoggingLevel.Error, logName);
                else
                    Func.ErrorAndLog("", pass + " failed.", ex, true, logName);
                return 1;
            }
        }
    }
}
