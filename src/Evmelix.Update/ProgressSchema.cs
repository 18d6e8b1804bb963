/*
 * Runs one database maintenance job, chosen at construction, inside a progress form built on
 * ProgressBase: a schema update of clinical and/or DMS databases, index defragmentation, object
 * cleanup, or a reset of the What's New flags. DoWork reads target versions from the embedded
 * Schema.Schema.xml and compiles five embedded script zips. It then visits every Configuration
 * returned by Data.GetConfigurations and opens a new SQL connection for each database it touches.
 * For an update it first fixes the collation, then forces the compatibility level, then runs
 * version-gated scripts in a transaction. Counters shared across the loop feed the summary built
 * by WorkCompleted.
 */
using System;
using System.Data;
using System.Drawing;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;

namespace Evmelix.Update
{
    /// <summary>
    /// Progress form whose DoWork is run by ProgressBase and whose WorkCompleted reports the
    /// outcome. It relies on base members such as m_result, m_debugging, UpdateProgress and
    /// SetProgressSteps.
    /// </summary>
    class ProgressSchema : ProgressBase
    {
        /// <summary>
        /// Selects the job. None makes DoWork throw, so the run ends as a failure. For
        /// ClinicalAndDms, the DMS database of each configuration is updated before its clinical
        /// database.
        /// </summary>
        public enum UpdateSchema
        {
            None,
            ClinicalAndDms,
            Clinical,
            Dms,
            EvmelixDbCleanup,
            EvmelixDbDefragIndexes,
            ResetWhatsNewWindow
        }

        /// <summary>
        /// The values are SQL Server compatibility level numbers. SetSqlCompatibilityMode sorts a
        /// level read from the server into these buckets, so any level of 130 or more becomes
        /// Post_SQL_2014.
        /// </summary>
        enum DbCompatibilityLevel
        {
            Pre_SQL_2000 = 70,
            SQL_2000 = 80,
            SQL_2005 = 90,
            SQL_2008 = 100,
            SQL_2012 = 110,
            SQL_2014 = 120,
            Post_SQL_2014 = 130
        }

        // Overridable
        private UpdateSchema _updateSchema;
        /// <summary>
        /// Passed as they are to Data.GetConfigurations. The constructors that take only an
        /// UpdateSchema leave all three null.
        /// </summary>
        private string _server;
        private string _clinicalDatabase;
        private string _dmsDatabase;
        /// <summary>
        /// Holds "BOTH", "MD", "PS", or any other upper-cased value. "AUTO" makes DoWork take the
        /// reset thresholds from the XML settings, or derive them from _resetWhatsNewSchema, for
        /// each configuration.
        /// </summary>
        private string _resetWhatsNewProduct;
        /// <summary>
        /// Schema override used only in AUTO mode. A value of 0 means the XML thresholds are used
        /// unchanged.
        /// </summary>
        private int _resetWhatsNewSchema;
        /// <summary>
        /// Per-product reset thresholds passed to ResetWhatsNew. A product is reset when its
        /// threshold is non-zero and the database schema version is below it. A value of 0 means no
        /// request, and int.MaxValue forces a reset at any version.
        /// </summary>
        private int _resetWhatsNewSchemaMD;
        private int _resetWhatsNewSchemaPS;
        /// <summary>
        /// Target collation. It is passed to the collation-check and generator scripts, and to
        /// SetDatabaseCollation once the constraints have been dropped.
        /// </summary>
        private string _collationEnforced = "SQL_Latin1_General_CP1_CI_AS";

        // Message tracking
        private int _schemasNewer;
        /// <summary>
        /// Per-database outcome counters, incremented by UpdateClinical and UpdateDms. They are
        /// never reset, so they accumulate over every configuration in the run and are read once by
        /// WorkCompleted.
        /// </summary>
        private int _schemasTooOld;
        private int _schemasUpdated;
        private int _dmssNewer;
        private int _dmssTooOld;
        private int _dmssUpdated;

        /// <summary>
        /// Every public constructor chains here, so the log name is set and the form is built
        /// before any job field is assigned.
        /// </summary>
        protected ProgressSchema(bool silent)
            : base(silent)
        {
            LogName = "EvmelixDatabaseUpdate";
            
            InitializeComponent(); // Generated
        }

        /// <summary>
        /// Only the reset job gets settings here: both products get int.MaxValue, so both are reset
        /// whatever the schema version. Server and database names stay null.
        /// </summary>
        public ProgressSchema(bool silent, UpdateSchema updateSchema)
            : this(silent)
        {
            _updateSchema = updateSchema;

            if (_updateSchema == UpdateSchema.ResetWhatsNewWindow)
            {
                _resetWhatsNewProduct = "BOTH";
                _resetWhatsNewSchemaMD = int.MaxValue;
                _resetWhatsNewSchemaPS = int.MaxValue;
            }
        }

        /// <summary>
        /// The product is upper-cased before it is compared, so "md" asks for MD. A product that is
        /// not named keeps threshold 0, meaning no reset request for it.
        /// </summary>
        public ProgressSchema(bool silent, UpdateSchema updateSchema, string resetWhatsNewProduct)
            : this(silent)
        {
            _updateSchema = updateSchema;

            if (_updateSchema == UpdateSchema.ResetWhatsNewWindow)
            {
                // The product must not be null for the reset job, because ToUpper is called on it.
                // Passing "auto" gives "AUTO", which matches neither product test, so both
                // thresholds stay 0. DoWork then takes them from the XML, because
                // _resetWhatsNewSchema is also 0 here.
                _resetWhatsNewProduct = resetWhatsNewProduct.ToUpper();
            
                if (_resetWhatsNewProduct == "MD" || _resetWhatsNewProduct == "BOTH")
                {
                    _resetWhatsNewSchemaMD = int.MaxValue;
                }

                if (_resetWhatsNewProduct == "PS" || _resetWhatsNewProduct == "BOTH")
                {
                    _resetWhatsNewSchemaPS = int.MaxValue;
                }
            }

        }

        /// <summary>
        /// Always selects the reset job in AUTO mode. A non-zero resetWhatsNewSchema is later
        /// compared with each XML threshold to decide, per product, whether a reset is requested.
        /// </summary>
        public ProgressSchema(bool silent, string server, string clinicalDatabase, string dmsDatabase, int resetWhatsNewSchema)
            : this(silent)
        {
            _server = server;
            _clinicalDatabase = clinicalDatabase;
            _dmsDatabase = dmsDatabase;
            _updateSchema = UpdateSchema.ResetWhatsNewWindow; 
            _resetWhatsNewProduct = "AUTO";
            _resetWhatsNewSchema = resetWhatsNewSchema;
        }

        // Given a single overridable setting, give it to clinical else dms else none
        public ProgressSchema(bool silent, string server, string clinicalDatabase, string dmsDatabase)
            : this(silent)
        {
            _server = server;
            _clinicalDatabase = clinicalDatabase;
            _dmsDatabase = dmsDatabase;

            // Null and empty count alike as absent. For example, clinical "Main" with dms "" gives
            // Clinical, and both empty give None, which DoWork rejects.
            if (String.IsNullOrEmpty(clinicalDatabase))
            {
                if (String.IsNullOrEmpty(dmsDatabase))
                {
                    _updateSchema = UpdateSchema.None;
                }
                else
                {
                    _updateSchema = UpdateSchema.Dms;
                }
            }
            else
            {
                if (String.IsNullOrEmpty(dmsDatabase))
                {
                    _updateSchema = UpdateSchema.Clinical;
                }
                else
                {
                    _updateSchema = UpdateSchema.ClinicalAndDms;
                }
            }
        }

        /// <summary>
        /// Designer-style form setup: it fixes the client size and caption and loads the icon from
        /// the class's resources.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ProgressSchema));
            this.SuspendLayout();
            // 
            // ProgressSchema
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.ClientSize = new System.Drawing.Size(394, 154);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "ProgressSchema";
            this.Text = "EVMELIX Database Update";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        
        /// <summary>
        /// Any exception ends the run with m_result 1. Only the connection held in conn at that
        /// moment is rolled back. Because conn is reassigned for each database, that is the last
        /// connection opened.
        /// </summary>
        protected override void DoWork()
        {
            SQL conn = null;
            
            try
            {
                // Thrown inside the try, so None is reported through ErrorAndLog and WorkCompleted
                // like any other failure.
                if (_updateSchema == UpdateSchema.None)
                { 
                    throw new Exception("Nothing to update, \"UpdateSchema.None\"."); 
                }

                Func.Trace(_updateSchema.ToString());
                Func.Trace(_server + ", " + _clinicalDatabase + ", " + _dmsDatabase);
                // For the cleanup and defragmentation jobs all three flags are false, so the loop
                // runs only the branch that tests _updateSchema directly.
                bool resetWhatsNew = _updateSchema == UpdateSchema.ResetWhatsNewWindow;
                bool updateClinical = _updateSchema == UpdateSchema.ClinicalAndDms || _updateSchema == UpdateSchema.Clinical;//update clinical database?
                bool updateDms = _updateSchema == UpdateSchema.ClinicalAndDms || _updateSchema == UpdateSchema.Dms;//update dms database?

                int totalSteps = 0;
                // Read for every job, including those that never use it. A missing node or
                // attribute throws here and fails the run before any database is touched.
                SchemaSettings schemaSettings = GetSchemaSettingsFromXml();

                string initiateUpdateMesg = "";
                // The message grows by job. Clinical writes the schema line, and its suite clause
                // is left out when SchemaSuiteTo is empty. ClinicalAndDms appends the DMS line,
                // and Dms alone writes only the DMS line.
                if (updateClinical)
                { 
                    initiateUpdateMesg = Environment.NewLine 
                        + "Beginning database update to schema " 
                        + schemaSettings.SchemaVersionTo 
                        + (schemaSettings.SchemaSuiteTo == String.Empty ? String.Empty : " and suite " + schemaSettings.SchemaSuiteTo) 
                        + ".";
                }
                
                if (updateDms)
                { 
                    if (updateClinical)
                    {
                        initiateUpdateMesg += Environment.NewLine 
                            + "Beginning DMS database update to version " 
                            + schemaSettings.DmsTo + ".";
                    }
                    else
                    {
                        initiateUpdateMesg = Environment.NewLine 
                            + "Beginning DMS database update to version " 
                            + schemaSettings.DmsTo + ".";
                    }
                }

                if (_updateSchema == UpdateSchema.EvmelixDbDefragIndexes)
                {
                    initiateUpdateMesg += Environment.NewLine + "Beginning defragmentation of EVMELIX database indexes.";
                }

                if (resetWhatsNew)
                {
                    initiateUpdateMesg += Environment.NewLine + "Beginning reset What's New product window.";
                }

                StringBuilder systemDetails = new StringBuilder();
                systemDetails.Append(Func.LogSystemDetailsText());
                systemDetails.Append(initiateUpdateMesg);

                Func.LogWrite(systemDetails.ToString(), true, LogName);
                Func.LogWriteRaw("", LogName);

                UpdateCurrentTask("Preparing update...");
                // Each Configuration supplies a Server, a clinical Database and a DmsDatabase, and
                // each is processed in full before the next.
                List<Configuration> configurationList = Data.GetConfigurations(_server, _clinicalDatabase, _dmsDatabase);

                // All five zips are compiled even when the job will not run them, so a broken zip
                // fails every job.
                ScriptItem[] preFixScripts = CompileScripts("Schema.PreFix.zip");
                ScriptItem[] schemaScripts = CompileScripts("Schema.Schema.zip");
                ScriptItem[] dataScripts = CompileScripts("Schema.Data.zip");
                ScriptItem[] postFixScripts = CompileScripts("Schema.PostFix.zip");
                ScriptItem[] dmsScripts = CompileScripts("Schema.MngEzy.zip");

                int scriptClinicalCount = (preFixScripts.Length + schemaScripts.Length + dataScripts.Length + postFixScripts.Length);
                int scriptDmsCount = (dmsScripts.Length);

                // Example: 30 pre-fix, schema, data and post-fix scripts plus 8 DMS scripts, job
                // ClinicalAndDms, 3 configurations gives (30 + 8) * 3 = 114 steps. Other jobs
                // start from 0, and the cleanup and collation code add steps later through
                // SetProgressStepsAddAdditional.
                totalSteps = (updateClinical ? scriptClinicalCount : 0) + (updateDms ? scriptDmsCount : 0);
                totalSteps = totalSteps * configurationList.Count;

                SetProgressSteps(totalSteps);

                foreach (Configuration c in configurationList)
                {
                    // Defragments both databases of the configuration in the same order: free
                    // resources, single-user mode, rebuild, multi-user mode, free resources,
                    // close. Single-user mode is held only around the rebuild.
                    if (_updateSchema == UpdateSchema.EvmelixDbDefragIndexes)
                    {
                        UpdateCurrentTaskHeading(c.Server+"."+c.Database);

                        Func.LogWriteRaw("  Defragmenting indexes on " + c.Server + "." + c.Database, LogName);
                        conn = new SQL(c.Server, c.Database, LogName);
                        conn.CreateConnection();

                        FreeupConnectionResources(conn);

                        conn.SetSingleUserMode(true);

                        UpdateCurrentTask("Defragmenting database indexes...");
                        conn.RebuildDatabaseIndexes();

                        conn.SetMultiUserMode();
                        FreeupConnectionResources(conn);

                        conn.CloseConnection();
                        Func.LogWriteRaw("  Defragmenting indexes - COMPLETED", LogName);
                        Func.LogWriteRaw("", LogName);


                        // Same sequence for the DMS database, on a new connection that replaces
                        // the clinical one in conn.
                        UpdateCurrentTaskHeading(c.Server + "." + c.DmsDatabase);

                        Func.LogWriteRaw("  Defragmenting indexes on " + c.Server + "." + c.DmsDatabase, LogName);
                        conn = new SQL(c.Server, c.DmsDatabase, LogName);
                        conn.CreateConnection();

                        FreeupConnectionResources(conn);

                        conn.SetSingleUserMode(true);
                        UpdateCurrentTask("Defragmenting database indexes...");
                        conn.RebuildDatabaseIndexes();

                        conn.SetMultiUserMode();
                        FreeupConnectionResources(conn);

                        conn.CloseConnection();
                        Func.LogWriteRaw("  Defragmenting indexes - COMPLETED", LogName);
                        Func.LogWriteRaw("", LogName);
                    }

                    // EvmelixSchemaCleanup manages its own single-user mode and transaction.
                    // Calling SetMultiUserMode afterwards also covers the early return taken when
                    // the schema file is missing.
                    if (_updateSchema == UpdateSchema.EvmelixDbCleanup)
                    {
                        UpdateCurrentTaskHeading(c.Server + "." + c.Database);

                        Func.LogWriteRaw("Cleaning " + c.Server + "." + c.Database, LogName);
                        conn = new SQL(c.Server, c.Database, LogName);
                        conn.CreateConnection();

                        EvmelixSchemaCleanup(conn);

                        conn.SetMultiUserMode();
                        conn.CloseConnection();
                    }

                    // DMS first. The collation scripts are generated with clinicalDatabase false,
                    // so no object cleanup runs against the DMS database.
                    if (updateDms)
                    {
                        UpdateCurrentTaskHeading(c.Server + "." + c.DmsDatabase);

                        Func.LogWriteRaw("Updating " + c.Server + "." + c.DmsDatabase, LogName);
                        conn = new SQL(c.Server, c.DmsDatabase, LogName);
                        conn.CreateConnection();

                        Dictionary<string, ScriptItem[]> collateScriptsDms = this.CollationFix_GenerateCodeFromSqlScripts(conn, c.DmsDatabase, false);
                        this.UpdateDms(conn, schemaSettings, collateScriptsDms, dmsScripts);

                        conn.SetMultiUserMode();
                        conn.CloseConnection();
                    }

                    // With clinicalDatabase true, the generator runs EvmelixSchemaCleanup before
                    // building the collation scripts, but only when a collation fix is needed.
                    if (updateClinical)
                    {
                        UpdateCurrentTaskHeading(c.Server + "." + c.Database);

                        Func.LogWriteRaw("Updating " + c.Server + "." + c.Database, LogName);
                        conn = new SQL(c.Server, c.Database, LogName);
                        conn.CreateConnection();

                        Dictionary<string, ScriptItem[]> collateScriptsClinical = this.CollationFix_GenerateCodeFromSqlScripts(conn, c.Database, true);
                        this.UpdateClinical(conn, schemaSettings, collateScriptsClinical, preFixScripts, schemaScripts, dataScripts, postFixScripts);

                        conn.SetMultiUserMode();
                        conn.CloseConnection();
                    }

                    if (resetWhatsNew)
                    {
                        UpdateCurrentTaskHeading(c.Server + "." + c.Database);

                        Func.LogWriteRaw("Resetting What's New on " + c.Server + "." + c.Database, LogName);

                        // AUTO thresholds are recomputed for each configuration from the same
                        // schemaSettings, so every configuration gets the same values. Other modes
                        // keep the values set by the constructor.
                        if (!String.IsNullOrEmpty(_resetWhatsNewProduct) && _resetWhatsNewProduct == "AUTO")
                        {
                            if (_resetWhatsNewSchema == 0)
                            {
                                _resetWhatsNewSchemaMD = schemaSettings.ResetWhatsNewSchemaMD;
                                _resetWhatsNewSchemaPS = schemaSettings.ResetWhatsNewSchemaPS;
                            }
                            else
                            {
                                Func.LogWriteRaw(String.Format("  Schema override value: {0}", _resetWhatsNewSchema), LogName);
                                // Example: override 500 against XML thresholds MD 510 and PS 480.
                                // MD becomes int.MaxValue, a forced reset, and PS becomes 0, no
                                // request.
                                _resetWhatsNewSchemaMD = _resetWhatsNewSchema < schemaSettings.ResetWhatsNewSchemaMD ? int.MaxValue : 0;
                                _resetWhatsNewSchemaPS = _resetWhatsNewSchema < schemaSettings.ResetWhatsNewSchemaPS ? int.MaxValue : 0;
                            }
                        }

                        conn = new SQL(c.Server, c.Database, LogName);
                        conn.CreateConnection();

                        // ResetWhatsNew does not open a transaction itself, so the reset job wraps
                        // it here. The progress title passed is the clinical-update one.
                        conn.BeginTransaction();
                        this.ResetWhatsNew(conn, _resetWhatsNewSchemaMD, _resetWhatsNewSchemaPS, "Updating Clinical database...\r\n");

                        // In debug mode the reset is run and then rolled back, so nothing
                        // persists.
                        if (m_debugging)
                        {
                            UpdateCurrentTask("Planned rollback for testing...");
                            Func.LogWriteRaw("", LogName);
                            Func.LogWrite("Planned rollback for testing.", false, LogName);
                            conn.RollbackTransaction();
                        }
                        else
                        {
                            conn.CommitTransaction();
                        }

                        conn.CloseConnection();
                    }

                    // The heading is cleared only after update jobs; the other jobs leave the last
                    // database name shown.
                    if (updateClinical || updateDms) 
                    {
                        UpdateCurrentTaskHeading("");
                    }
                }

                // Reached only if every configuration finished without throwing. WorkCompleted
                // reads m_result to pick the success or failure wording.
                m_result = 0;
                UpdateCurrentTask("Database update successful.");
            }
            catch (Exception ex)
            {
                // A rollback failure is kept in rbEx rather than thrown, so ErrorAndLog still
                // records the original exception.
                TimerEnabled(false);
                m_result = 1;
                Exception rbEx = null;

                // A failure while rolling back is held in rbEx, so the original error is logged
                // first and the rollback error after it.
                try
                {
                    if (conn != null)
                    {
                        conn.RollbackTransaction();
                    }
                }
                catch (Exception f)
                {
                    rbEx = f;
                }
                
                ErrorAndLog(ex, LogName);

                if (rbEx != null)
                {
                    ErrorAndLog(rbEx, LogName);
                }
            }
            finally
            {
                // Runs on success and failure alike. Multi-user mode is restored on the last
                // connection, so a failure during a single-user step does not leave that database
                // locked to one user.
                TimerEnabled(false);
                if (conn != null)
                {
                    conn.SetMultiUserMode();
                    conn.CloseConnection();
                }

                Func.LogWriteRaw("", LogName);
            }
        }

        /// <summary>
        /// Order matters: collation and compatibility level are fixed first, each committing on its
        /// own. The version-gated scripts, the What's New reset and the version options then share
        /// one transaction. The post-update procedure and index rebuild run only after the commit.
        /// </summary>
        private void UpdateClinical(SQL conn, SchemaSettings settings, Dictionary<string, ScriptItem[]> collateScripts, ScriptItem[] preFixScripts, ScriptItem[] schemaScripts, ScriptItem[] dataScripts, ScriptItem[] postFixScripts)
        {
            FreeupConnectionResources(conn);

            this.UpdateCollation(conn, collateScripts);
            this.SetSqlCompatibilityMode(conn);

            string progressTitle = "Updating Clinical database...\r\n"; 
            
            Func.LogWriteRaw("  Updating Clinical Database", LogName);
            Func.LogWriteRaw(Func.LogDatabaseDetailsText(conn, true, false, 2), LogName);

            int clinicalSchemaVersion = Data.GetDatabaseVersion(conn).MinCompatSchemaVersion;
            // Example with From 500 and To 505: versions 500 to 504 are updated, 505 and above
            // count as newer, and 499 and below are too old. When From equals To, only that exact
            // version qualifies. From 0 never qualifies.
            bool compatibleSchemaUpdate = settings.SchemaVersionFrom == 0
                ? false
                : ((clinicalSchemaVersion == settings.SchemaVersionFrom && clinicalSchemaVersion == settings.SchemaVersionTo)
                    || (clinicalSchemaVersion >= settings.SchemaVersionFrom && clinicalSchemaVersion < settings.SchemaVersionTo) // only increment upwards
                  );

            if (!compatibleSchemaUpdate)
            {
                // if From is 0, it means there is no incremental update
                if (settings.SchemaVersionFrom == 0)
                {
                    Func.LogWriteRaw("  No Schema update in package.", LogName);
                }
                else
                {
                    // Example: From 500 and To 501 asks for "schema 500"; From 500 and To 505 asks
                    // for "between 500 and 504 inclusive".
                    Func.LogWriteRaw("  Schema version is not compatible for update. Requires schema "
                        + (settings.SchemaVersionFrom + 1 == settings.SchemaVersionTo
                            ? settings.SchemaVersionFrom.ToString()
                            : "between " + settings.SchemaVersionFrom + " and " + (settings.SchemaVersionTo - 1) + " inclusive") +
                        ".", LogName);
                }

                // With From 0, any version of 0 or more lands in _schemasNewer.
                if (clinicalSchemaVersion < settings.SchemaVersionFrom)
                { _schemasTooOld++; }
                else
                { _schemasNewer++; }

                // do not execute scripts - still need to increment progress bar
                UpdateProgress(preFixScripts.Length + schemaScripts.Length + dataScripts.Length + postFixScripts.Length);
                Func.LogWriteRaw("  Updating Clinical Database - COMPLETED", LogName);
            }
            else
            {
                // The database is switched to single-user and straight back to multi-user before
                // the transaction starts, so the scripts themselves run in multi-user mode.
                conn.SetSingleUserMode(true);
                conn.SetMultiUserMode();

                conn.BeginTransaction();

                Func.LogWriteRaw("  Pre-fix Scripts", LogName);
                // All four groups receive the version read before any script ran. It is not
                // re-read between groups, so a script's gating does not see changes made by
                // earlier groups.
                ExecuteScripts(conn, preFixScripts, clinicalSchemaVersion, progressTitle);

                Func.LogWriteRaw("  Schema Scripts", LogName);
                ExecuteScripts(conn, schemaScripts, clinicalSchemaVersion, progressTitle);

                Func.LogWriteRaw("  Data Scripts", LogName);
                ExecuteScripts(conn, dataScripts, clinicalSchemaVersion, progressTitle);

                Func.LogWriteRaw("  Post-fix Scripts", LogName);
                ExecuteScripts(conn, postFixScripts, clinicalSchemaVersion, progressTitle);

                // Runs inside the update transaction and before MinCompatSchemaVersion is raised
                // below. It therefore compares the thresholds with the version as it stood before
                // this update, unless a script changed that option itself.
                this.ResetWhatsNew(conn, settings.ResetWhatsNewSchemaMD, settings.ResetWhatsNewSchemaPS, progressTitle);

                // The version options are written last, inside the transaction, so a rollback
                // leaves them with the rest of the update. An empty SchemaSuiteTo leaves the suite
                // option untouched.
                if (settings.SchemaVersionTo > 0)
                {
                    conn.SetDbOption(
                        "PS",
                        "MinCompatSchemaVersion",
                        settings.SchemaVersionTo.ToString(),
                        0);
                }

                if (settings.SchemaSuiteTo != String.Empty)
                {
                    conn.SetDbOption(
                        "PS",
                        "MinCompatSuiteVersion",
                        settings.SchemaSuiteTo.ToString(),
                        0);
                }

                // Counted before the debug check, so a planned rollback still reports the schema
                // as updated.
                _schemasUpdated += 1;

                if (m_debugging)
                {
                    UpdateCurrentTask("Planned rollback for testing...");
                    Func.LogWriteRaw("", LogName);
                    Func.LogWrite("Planned rollback for testing.", false, LogName);
                    conn.RollbackTransaction();
                }
                else
                {
                    // The procedure call and the index rebuild run after the commit. Their
                    // exceptions are only logged, so the update still counts as successful, and
                    // the COMPLETED line is then not written.
                    conn.CommitTransaction();

                    try
                    {
                        Func.LogWriteRaw("  Perform miscellaneous post schema 'cleanup'", LogName);
                        conn.ExecuteNonQuery("EXECUTE usp_PerformMiscellaneousSetUp;");

                        UpdateCurrentTask("Defragmenting database indexes...");
                        conn.RebuildDatabaseIndexes();

                        Func.LogWriteRaw("  Updating Clinical Database - COMPLETED", LogName);
                    }
                    catch(Exception ex)
                    {
                        Func.LogWriteRaw(ex.ToString(), LogName);
                    }
                }

                Func.LogWriteRaw(Func.LogDatabaseDetailsText(conn, true, false, 2), LogName);
                conn.SetMultiUserMode();
            }

            FreeupConnectionResources(conn);
            Func.LogWriteRaw("", LogName);
        }

        /// <summary>
        /// A product is reset only when its threshold is non-zero and the current schema version is
        /// below it. Example: threshold 510 resets a database at 505, but at 510 it logs "Requires
        /// schema earlier than 510". int.MaxValue resets at any version. It runs in the caller's
        /// transaction.
        /// </summary>
        private void ResetWhatsNew(SQL conn, int resetMDtoSchema, int resetPStoSchema, string progressTitle)
        {
            Func.LogWriteRaw("  Reset What's New window(s)", LogName);

            // Read again rather than passed in, so it reflects whatever the caller's transaction
            // has already changed.
            int clinicalSchemaVersion = Data.GetDatabaseVersion(conn).MinCompatSchemaVersion;

            if (resetMDtoSchema == 0 || clinicalSchemaVersion >= resetMDtoSchema)
            {
                if (resetMDtoSchema == 0)
                {
                    Func.LogWriteRaw("    Medical Director - No request to reset", LogName);
                }
                else
                {
                    Func.LogWriteRaw("    Medical Director - Requires schema earlier than " + resetMDtoSchema, LogName);
                }
            }
            else
            {
                UpdateCurrentTask(progressTitle + "Reset What's New for Medical Director");
                Func.LogWriteRaw("    Medical Director - Resetting", LogName);
                conn.ExecuteNonQuery("EXECUTE usp_CM_Reset_DoNotShowWhatsNewSplash_Option 'MD';");
            }

            if (resetPStoSchema == 0 || clinicalSchemaVersion >= resetPStoSchema)
            {
                if (resetPStoSchema == 0)
                {
                    Func.LogWriteRaw("    PracSoft         - No request to reset", LogName);
                }
                else
                {
                    Func.LogWriteRaw("    PracSoft         - Requires schema earlier than " + resetPStoSchema, LogName);
                }
            }
            else
            {
                UpdateCurrentTask(progressTitle + "Reset What's New for PracSoft");
                Func.LogWriteRaw("    PracSoft         - Resetting", LogName);
                conn.ExecuteNonQuery("EXECUTE usp_CM_Reset_DoNotShowWhatsNewSplash_Option 'PS';");
            }

            // Restores the caller's title so the task line no longer names a product.
            UpdateCurrentTask(progressTitle);
            Func.LogWriteRaw("", LogName);
        }

        /// <summary>
        /// Mirrors UpdateClinical for the DMS database, but its version comes from GetDmsVersion.
        /// Single-user mode is held across the whole script transaction, and there is no What's New
        /// reset or post-update procedure.
        /// </summary>
        private void UpdateDms(SQL conn, SchemaSettings settings, Dictionary<string, ScriptItem[]> collateScripts, ScriptItem[] dmsScripts)
        {
            FreeupConnectionResources(conn);

            this.UpdateCollation(conn, collateScripts);
            this.SetSqlCompatibilityMode(conn);

            string progressTitle = "Updating DMS database...\r\n";

            Func.LogWriteRaw("  Updating DMS Database", LogName);
            int dmsSchemaVersion = Convert.ToInt32(conn.GetDmsVersion());
            Func.LogWriteRaw("  DMS database version: " + dmsSchemaVersion, LogName);

            // Skips unless the version equals both From and To, or lies in From up to To minus 1.
            // Example with From 30 and To 32: 30 and 31 are updated, 32 counts as newer, 29 as too
            // old. Unlike the clinical check, From 0 gets no special case.
            if ((dmsSchemaVersion != settings.DmsFrom || dmsSchemaVersion != settings.DmsTo)
                && (dmsSchemaVersion < settings.DmsFrom || dmsSchemaVersion >= settings.DmsTo))
            {
                Func.LogWriteRaw("  DMS version is not compatible for update. Requires DMS version "
                    + (settings.DmsFrom + 1 == settings.DmsTo
                        ? settings.DmsFrom.ToString()
                        : "between " + settings.DmsFrom + " and " + (settings.DmsTo - 1) + " inclusive") +
                    ".", LogName);

                if (dmsSchemaVersion < settings.DmsFrom)
                { _dmssTooOld++; }
                else
                { _dmssNewer++; }

                // do not execute scripts - still need to increment progress bar
                UpdateProgress(dmsScripts.Length);

                Func.LogWriteRaw("  Updating DMS Database - COMPLETED", LogName);
            }
            else
            {
                conn.SetSingleUserMode(true);
                conn.BeginTransaction();
                ExecuteScripts(conn, dmsScripts, dmsSchemaVersion, progressTitle);

                // The new version is written after the scripts and before commit or rollback, on
                // the same connection.
                conn.SetDmsVersion(settings.DmsTo);

                _dmssUpdated += 1;

                if (m_debugging)
                {
                    UpdateCurrentTask("Planned rollback for testing...");
                    Func.LogWriteRaw("", LogName);
                    Func.LogWrite("Planned rollback for testing.", false, LogName);
                    conn.RollbackTransaction();
                }
                else
                {
                    // Unlike the clinical path, the rebuild is not wrapped here. A failure
                    // propagates to DoWork and fails the run, although _dmssUpdated has already
                    // been incremented.
                    conn.CommitTransaction();

                    UpdateCurrentTask("Defragmenting database indexes...");
                    conn.RebuildDatabaseIndexes();

                    Func.LogWriteRaw("  Updating DMS Database - COMPLETED", LogName);
                }

                Func.LogWriteRaw("  DMS version: " + Convert.ToInt32(conn.GetDmsVersion()), LogName);
                conn.SetMultiUserMode();
            }

            FreeupConnectionResources(conn);
            Func.LogWriteRaw("", LogName);
        }

        /// <summary>
        /// Forces the database to compatibility level 90 whenever its current level falls outside
        /// the 90 to 99 bucket, whether that level is higher or lower. Example: 110 maps to
        /// SQL_2012 and is set to 90, while 90 is left alone.
        /// </summary>
        private void SetSqlCompatibilityMode(SQL conn)
        {
            try
            {
                DbCompatibilityLevel compatLevelForced = DbCompatibilityLevel.SQL_2005;

                Func.LogWriteRaw("  Correcting Database Compatibility Mode", LogName);

                string databaseName = conn.DatabaseName ?? String.Empty;
                // The name is embedded as a string literal, so single quotes are doubled to keep
                // it inside the literal.
                string scriptCompatLevel = String.Format("SELECT Compatibility_Level FROM sys.databases WHERE NAME = '{0}'", databaseName.Replace("'", "''"));

                int compatLevelCurrentNum = 0;
                // If the scalar cannot be parsed, the level stays 0, maps to Pre_SQL_2000, and the
                // level is then changed.
                int.TryParse(conn.ExecuteScalar(scriptCompatLevel).ToString(), out compatLevelCurrentNum);

                DbCompatibilityLevel compatLevelCurrent;

                if (compatLevelCurrentNum < (int)DbCompatibilityLevel.SQL_2000)
                    compatLevelCurrent = DbCompatibilityLevel.Pre_SQL_2000;
                else if (compatLevelCurrentNum < (int)DbCompatibilityLevel.SQL_2005)
                    compatLevelCurrent = DbCompatibilityLevel.SQL_2000;
                else if (compatLevelCurrentNum < (int)DbCompatibilityLevel.SQL_2008)
                    compatLevelCurrent = DbCompatibilityLevel.SQL_2005;
                else if (compatLevelCurrentNum < (int)DbCompatibilityLevel.SQL_2012)
                    compatLevelCurrent = DbCompatibilityLevel.SQL_2008;
                else if (compatLevelCurrentNum < (int)DbCompatibilityLevel.SQL_2014)
                    compatLevelCurrent = DbCompatibilityLevel.SQL_2012;
                else if (compatLevelCurrentNum < (int)DbCompatibilityLevel.Post_SQL_2014)
                    compatLevelCurrent = DbCompatibilityLevel.SQL_2014;
                else
                    compatLevelCurrent = DbCompatibilityLevel.Post_SQL_2014;

                if (compatLevelCurrent == compatLevelForced)
                {
                    Func.LogWriteRaw(String.Format("    Current Database Compatibility Mode = {0} ({1}) - OK", compatLevelCurrent.ToString().Replace("_", " "), compatLevelCurrentNum), LogName);
                    Func.LogWriteRaw("  Correcting Database Compatibility Mode - COMPLETED", LogName);
                }
                else
                {
                    // Single-user mode is held only around the change. The finally block restores
                    // multi-user mode even when the change throws.
                    conn.SetSingleUserMode(true);

                    Func.LogWriteRaw(String.Format("    Current Database Compatibility Mode = {0} ({1}) - Setting to {2} ({3})"
                        , compatLevelCurrent.ToString().Replace("_", " "), compatLevelCurrentNum, compatLevelForced.ToString().Replace("_", " "), (int)compatLevelForced), LogName);

                    scriptCompatLevel = "SELECT SERVERPROPERTY('ProductVersion') AS [Version]";
                    Version sqlVersion = new Version((string)conn.ExecuteScalar(scriptCompatLevel));

                    // Servers whose ProductVersion has a major part below 10 use sp_dbcmptlevel;
                    // later ones use ALTER DATABASE. The name is bracket-quoted in ALTER DATABASE,
                    // so ] is doubled there instead of the quote.
                    if (sqlVersion.Major < 10)
                        scriptCompatLevel = String.Format("EXEC sp_dbcmptlevel N'{0}', {1}", databaseName.Replace("'", "''"), (int)compatLevelForced);
                    else
                        scriptCompatLevel = String.Format("ALTER DATABASE [{0}]" +
                                                          "    SET COMPATIBILITY_LEVEL = {1}", databaseName.Replace("]", "]]"), (int)compatLevelForced);

                    conn.ExecuteNonQuery(scriptCompatLevel);

                    conn.SetMultiUserMode();

                    Func.LogWriteRaw("  Correcting Database Compatibility Mode - COMPLETED", LogName);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                conn.SetMultiUserMode();
            }

            Func.LogWriteRaw("", LogName);
        }

        /// <summary>
        /// Changes the collation in stages. SETUP and DROP CONSTRAINTS commit, then the database
        /// collation is set. ALTER TABLES, CREATE CONSTRAINTS and FINISH commit together. If a
        /// stage fails, the RESET scripts, built with the collation read before the fix, restore
        /// the constraints and, where needed, the database collation.
        /// </summary>
        private void UpdateCollation(SQL conn, Dictionary<string, ScriptItem[]> collateScripts)
        {
            const string progressTitle = "Correcting Database Collation...\r\n";

            Func.LogWriteRaw("  Correcting Database Collation", LogName);

            // An empty dictionary means the check found no fix needed, so nothing runs and no
            // progress steps are added.
            if (collateScripts.Count < 1)
            {
                Func.LogWriteRaw("    No scripts to execute", LogName);
                Func.LogWriteRaw("  Correcting Database Collation - COMPLETED", LogName);
                Func.LogWriteRaw("", LogName);

                return;
            }

            ScriptItem[] _scripts = new ScriptItem[0];

            // Each lookup only tests presence; _scripts is overwritten by every lookup.
            // CollationFix_GenerateCodeFromSqlScripts adds all seven keys together, so a non-empty
            // dictionary normally passes every check.
            if (!collateScripts.TryGetValue("SETUP", out _scripts))
            {
                throw new Exception("Collation SETUP are unavailable");
            }

            if (!collateScripts.TryGetValue("DROP CONSTRAINTS", out _scripts))
            {
                throw new Exception("Collation DROP CONSTRAINTS scripts are unavailable");
            }

            if (!collateScripts.TryGetValue("ALTER TABLES", out _scripts))
            {
                throw new Exception("Collation ALTER TABLE scripts are unavailable");
            }

            if (!collateScripts.TryGetValue("CREATE CONSTRAINTS", out _scripts))
            {
                throw new Exception("Collation CREATE CONSTRAINTS scripts are unavailable");
            }

            if (!collateScripts.TryGetValue("FINISH", out _scripts))
            {
                throw new Exception("Collation FINISH scripts are unavailable");
            }

            if (!collateScripts.TryGetValue("RESET DATABASE", out _scripts))
            {
                throw new Exception("Collation RESET DATABASE scripts are unavailable");
            }

            if (!collateScripts.TryGetValue("RESET CONSTRAINTS", out _scripts))
            {
                throw new Exception("Collation RESET CONSTRAINTS scripts are unavailable");
            }

            try
            {
                // Steps are added for every stage, then the two RESET stages are taken off again
                // because they run only on failure. Example: stages of 2, 10, 30, 10 and 1 scripts
                // plus RESET sets of 1 and 10 add 64 steps and then remove 11, leaving 53.
                foreach (KeyValuePair<string, ScriptItem[]> _fixItem in collateScripts)
                {
                    base.SetProgressStepsAddAdditional(_fixItem.Value.Length);
                }

                collateScripts.TryGetValue("RESET CONSTRAINTS", out _scripts);
                base.SetProgressStepsAddAdditional(_scripts.Length * (-1));
                collateScripts.TryGetValue("RESET DATABASE", out _scripts);
                base.SetProgressStepsAddAdditional(_scripts.Length * (-1));

                conn.SetSingleUserMode(true);
                conn.BeginTransaction();

                collateScripts.TryGetValue("SETUP", out _scripts);
                this.ExecuteScripts(conn, _scripts, 0, progressTitle);

                collateScripts.TryGetValue("DROP CONSTRAINTS", out _scripts);
                this.ExecuteScripts(conn, _scripts, 0, progressTitle);

                try
                {
                    // The commit makes the dropped constraints permanent before
                    // SetDatabaseCollation runs, which happens outside any transaction on this
                    // connection.
                    conn.CommitTransaction();
                    conn.SetDatabaseCollation(this._collationEnforced);
                }
                catch (Exception ex)
                {
                    // If the commit or the collation change fails, the constraints dropped by the
                    // committed DROP step are recreated under the unchanged collation and FINISH
                    // runs, in a fresh transaction, before the error is rethrown.
                    conn.BeginTransaction();
                    collateScripts.TryGetValue("RESET CONSTRAINTS", out _scripts);
                    this.ExecuteScripts(conn, _scripts, 0, progressTitle);
                    collateScripts.TryGetValue("FINISH", out _scripts);
                    this.ExecuteScripts(conn, _scripts, 0, progressTitle);
                    conn.CommitTransaction();

                    throw ex;
                }

                try
                {
                    // This transaction is left open into the next try block, so the table changes,
                    // the new constraints and FINISH commit together.
                    conn.BeginTransaction();
                    collateScripts.TryGetValue("ALTER TABLES", out _scripts);
                    this.ExecuteScripts(conn, _scripts, 0, progressTitle);
                }
                catch (Exception ex)
                {
                    // The table changes are rolled back first. RESET DATABASE then runs in
                    // multi-user mode, outside a transaction, to put the old collation back before
                    // the constraints are recreated under it.
                    conn.RollbackTransaction();
                    conn.SetMultiUserMode();
                    collateScripts.TryGetValue("RESET DATABASE", out _scripts);
                    this.ExecuteScripts(conn, _scripts, 0, progressTitle);
                    conn.BeginTransaction();
                    collateScripts.TryGetValue("RESET CONSTRAINTS", out _scripts);
                    this.ExecuteScripts(conn, _scripts, 0, progressTitle);
                    collateScripts.TryGetValue("FINISH", out _scripts);
                    this.ExecuteScripts(conn, _scripts, 0, progressTitle);
                    conn.CommitTransaction();

                    throw ex;
                }

                try
                {
                    // CREATE CONSTRAINTS and RESET CONSTRAINTS come from the same Collate_Y_
                    // resources. They differ only in the collation formatted into them: the
                    // enforced one here, the original one on reset.
                    collateScripts.TryGetValue("CREATE CONSTRAINTS", out _scripts);
                    this.ExecuteScripts(conn, _scripts, 0, progressTitle);
                    collateScripts.TryGetValue("FINISH", out _scripts);
                    this.ExecuteScripts(conn, _scripts, 0, progressTitle);
                    conn.CommitTransaction();
                    Func.LogWriteRaw("  Correcting Database Collation - COMPLETED", LogName);
                }
                catch (Exception ex)
                {
                    // On failure here the tables' changes are rolled back, the database collation
                    // is reset, and the constraints are recreated under it before FINISH runs, as
                    // when altering the tables fails.
                    conn.RollbackTransaction();
                    conn.SetMultiUserMode();
                    collateScripts.TryGetValue("RESET DATABASE", out _scripts);
                    this.ExecuteScripts(conn, _scripts, 0, progressTitle);
                    conn.BeginTransaction();
                    collateScripts.TryGetValue("RESET CONSTRAINTS", out _scripts);
                    this.ExecuteScripts(conn, _scripts, 0, progressTitle);
                    collateScripts.TryGetValue("FINISH", out _scripts);
                    this.ExecuteScripts(conn, _scripts, 0, progressTitle);
                    conn.CommitTransaction();

                    throw ex;
                }
            }
            catch (Exception ex)
            {
                // Also reached after a compensating path has rethrown, so the connection is left
                // without an open transaction and is returned to multi-user mode before the error
                // propagates.
                conn.RollbackTransaction();
                throw ex;
            }
            finally
            {
                conn.SetMultiUserMode();
            }

            Func.LogWriteRaw("", LogName);
        }

        /// <summary>
        /// Asks the Collation_FixRequired script whether this database needs its collation changed.
        /// If the result is above zero it builds all seven stage script sets for UpdateCollation;
        /// otherwise it returns an empty dictionary. The current collation is read first so the
        /// RESET sets can restore it.
        /// </summary>
        private Dictionary<string, ScriptItem[]> CollationFix_GenerateCodeFromSqlScripts(SQL conn, string database, bool clinicalDatabase)
        {
            Dictionary<string, ScriptItem[]> dictCollation = new Dictionary<string, ScriptItem[]>();
            List<ScriptItem> outputScripts = new List<ScriptItem>();
            
            // These five values fill format slots {0} to {4} of the check script and of every
            // generator script, always in the same order: database, collation, this flag,
            // int.MinValue and 0.
            int clearDownIndexesAndConstraints = 0;

            string scriptGetCurrentCollate = EmbeddedData.ResourceRead("Scripts.Collation_GetCurrent.sql", true);
            string scriptCheck = String.Format(EmbeddedData.ResourceRead("Scripts.Collation_FixRequired.sql", true),
                database,
                this._collationEnforced,
                clearDownIndexesAndConstraints,
                int.MinValue,
                0);

            string collateCurrent = (string)conn.ExecuteScalar(scriptGetCurrentCollate);
            // The direct cast requires the check script to return an Int32 scalar; any other type
            // throws here.
            int _fixCollation = (int) conn.ExecuteScalar(scriptCheck);

            if (_fixCollation > 0)
            {
                // For clinical databases, unrecognised objects are backed up and removed before
                // the scripts are generated, so the generated scripts do not include those
                // objects.
                if (clinicalDatabase)
                {
                    this.EvmelixSchemaCleanup(conn);
                }

                dictCollation.Add("SETUP", this.CollationFix_RetrieveSqlScripts(conn, "Scripts.Collate_A_", database, this._collationEnforced, clearDownIndexesAndConstraints, int.MinValue, 0));
                dictCollation.Add("DROP CONSTRAINTS", this.CollationFix_RetrieveSqlScripts(conn, "Scripts.Collate_B_", database, this._collationEnforced, clearDownIndexesAndConstraints, int.MinValue, 0));
                dictCollation.Add("ALTER TABLES", this.CollationFix_RetrieveSqlScripts(conn, "Scripts.Collate_T_", database, this._collationEnforced, clearDownIndexesAndConstraints, int.MinValue, 0));
                dictCollation.Add("CREATE CONSTRAINTS", this.CollationFix_RetrieveSqlScripts(conn, "Scripts.Collate_Y_", database, this._collationEnforced, clearDownIndexesAndConstraints, int.MinValue, 0));
                dictCollation.Add("FINISH", this.CollationFix_RetrieveSqlScripts(conn, "Scripts.Collate_Z_", database, this._collationEnforced, clearDownIndexesAndConstraints, int.MinValue, 0));

                // Only these two sets are built with the collation read at the start, so they can
                // recreate the pre-fix state.
                dictCollation.Add("RESET DATABASE", this.CollationFix_RetrieveSqlScripts(conn, "Scripts.Collate_D_", database, collateCurrent, clearDownIndexesAndConstraints, int.MinValue, 0));
                dictCollation.Add("RESET CONSTRAINTS", this.CollationFix_RetrieveSqlScripts(conn, "Scripts.Collate_Y_", database, collateCurrent, clearDownIndexesAndConstraints, int.MinValue, 0));
            }

            return dictCollation;
        }

        /// <summary>
        /// Runs every embedded generator script whose name starts with the prefix. The generators
        /// write rows into a temp table, and the rows are read back as titled ScriptItems through
        /// Data.PrepareScript. The generated SQL is therefore only returned here, never executed.
        /// </summary>
        private ScriptItem[] CollationFix_RetrieveSqlScripts(SQL conn, string scriptNamePrefix, string database, string collationForced, int dropAllIndexesAndConstraints, int language, int singleUserMode)
        {
            string scriptVersion = "SELECT SERVERPROPERTY('ProductVersion') AS [Version]";
            // The server's major version decides which version-specific generator resources are
            // kept.
            Version sqlVersion = new Version((string)conn.ExecuteScalar(scriptVersion));

            List<ScriptItem> scripts = new List<ScriptItem>();
            List<string> _sqlUpgradeScripts = EmbeddedData.ResourceListNamesPrefixed(scriptNamePrefix, true);
            string[] _resourceNames = _sqlUpgradeScripts.ToArray();
            string _version;

            foreach (string _name in _resourceNames)
            {
                // Takes the five characters before a four-character extension. Example:
                // "Scripts.Collate_A_01.2005.sql" gives ".2005". A name shorter than nine
                // characters would make Substring throw.
                _version = _name.Substring(_name.Length - (".2005".Length + 4), ".2005".Length);

                // ".2000" resources are dropped on major version 9 and above, ".2005" ones on 8
                // and below, and any other suffix is always kept. Removal works because the loop
                // walks the array copy, not the list.
                if (_version == ".2000" && sqlVersion.Major >= 9)
                {
                    _sqlUpgradeScripts.Remove(_name);
                }
                else if (_version == ".2005" && sqlVersion.Major <= 8)
                {
                    _sqlUpgradeScripts.Remove(_name);
                }
            }

            // Sorting with the default string comparer fixes execution order, so resource names
            // have to sort in the order the generators must run.
            _sqlUpgradeScripts.Sort();

            // The temp table is created on every call before the generators run, and each call
            // reads back only the rows produced during that call.
            string scriptSetUpTempTable = EmbeddedData.ResourceRead("Scripts.Collation_CreateTempTable.sql", true);
            conn.ExecuteNonQuery(scriptSetUpTempTable);

            foreach (string _name in _sqlUpgradeScripts)
            {               
                var script = EmbeddedData.ResourceRead(_name, false);
                script = string.Format(script, 
                        database,
                        collationForced,
                        dropAllIndexesAndConstraints,
                        language,
                        singleUserMode);

                conn.ExecuteNonQuery(script);
            }

            string scriptReadTempTable = EmbeddedData.ResourceRead("Scripts.Collation_ReadTempTable.sql", true);
            string scriptTitle;
            DataTable _scriptData = conn.GetDataTable(scriptReadTempTable);
            foreach (DataRow _dataRow in _scriptData.Rows)
            {
                scriptTitle = _dataRow["title"].ToString().Trim();
                // Each row supplies a title and SQL text. PrepareScript may return several items
                // per row, all of which are kept in order.
                scripts.AddRange(Data.PrepareScript(new ScriptItem("", _dataRow["sql"].ToString()), scriptTitle));
            }

            return scripts.ToArray();
        }

        /// <summary>
        /// Compares every object listed in the database with the schema file found through the
        /// registry path. Objects with no matching CREATE in the file are deleted inside one
        /// single-user transaction, and non-tables are first saved through the backup script. When
        /// the file is missing nothing is changed.
        /// </summary>
        private void EvmelixSchemaCleanup(SQL conn)
        {
            const string progressTitle = "Performing EVMELIX Schema Cleanup...\r\n";
            UpdateCurrentTask(progressTitle);

            Func.LogWriteRaw("  Performing EVMELIX Schema Cleanup", LogName);

            string schemaDirectory = Registry.GetHcninstmngrPath();
            // Ensures a trailing backslash so the file name can simply be appended.
            if (!schemaDirectory.EndsWith("\\"))
            {
                schemaDirectory += "\\";
            }

            string filename = schemaDirectory + @"EVMELIXInstMngr.SQL";

            Func.LogWriteRaw(String.Format("    Loading EVMELIX Schema File: {0}", filename), LogName);
            if (!Directory.Exists(schemaDirectory) || !File.Exists(filename))
            {
                Func.LogWriteRaw(String.Format("        Cannot locate EVMELIX schema file. Database Schema Cleanup cannot be performed.", filename), LogName);
                Func.LogWriteRaw("  Performing EVMELIX Schema Cleanup - COMPLETED", LogName);
                Func.LogWriteRaw("", LogName);
                return;
            }

            StreamReader sr = new StreamReader(filename);
            string schemaText = sr.ReadToEnd();
            sr.Close();

            int clinicalSchemaVersion = Data.GetDatabaseVersion(conn).MinCompatSchemaVersion;
            string scriptSaveBackup = EmbeddedData.ResourceRead("Scripts.EvmelixSchemaCleanupSaveObject.sql", true);
            string scriptRemove = EmbeddedData.ResourceRead("Scripts.EvmelixSchemaCleanupDeleteObject.sql", true);
            string commitToExecute = "";
            Func.LogWriteRaw("    Retrieving list of database objects", LogName);
            DataTable tblObjects = conn.GetDataTable(EmbeddedData.ResourceRead("Scripts.EvmelixSchemaCleanupGetObjectList.sql", true));
            // The second query serves only to give spare the same columns as tblObjects. Its rows
            // are cleared, and it then collects the unmatched objects through ImportRow.
            DataTable spare = conn.GetDataTable(EmbeddedData.ResourceRead("Scripts.EvmelixSchemaCleanupGetObjectList.sql", true));

            spare.Rows.Clear();
            Func.LogWriteRaw("    Comparing database objects against EVMELIX Schema File", LogName);

            string objType = "";
            Regex rx;
            // An object counts as recognised if the schema file contains a CREATE for it in any of
            // five forms: name, schema.name, [name], schema.[name] or [schema].[name]. The match
            // ignores case. Names are escaped, so $ or ( in a name matches itself, and a name ends
            // where no word character follows, also after such a character.
            string regexScripts = @"\bCREATE([\s]*){0}([\s]*){1}(?!\w)";
            string regexScriptsWithSchema = @"\bCREATE([\s]*){0}([\s]*){1}([\s]*).([\s]*){2}(?!\w)";
            string regexScriptsWithParen = @"\bCREATE([\s]*){0}([\s]*)[\[]{1}[\]]";
            string regexScriptsWithSchemaParen = @"\bCREATE([\s]*){0}([\s]*){1}([\s]*).([\s]*)[\[]{2}[\]]";
            string regexScriptsParenWithSchemaParen = @"\bCREATE([\s]*){0}([\s]*)[\[]{1}[\]]([\s]*).([\s]*)[\[]{2}[\]]";

            foreach (DataRow _row in tblObjects.Rows)
            {
                // Function kinds all map to FUNCTION. Any unlisted type becomes UNKNOWN, which
                // matches only "CREATE UNKNOWN" text, so such objects nearly always end up in
                // spare.
                switch (_row["objectType"].ToString())
                {
                    case "IsTableFunction":
                        objType = "FUNCTION";
                        break;
                    case "IsInlineFunction":
                        objType = "FUNCTION";
                        break;
                    case "IsScalarFunction":
                        objType = "FUNCTION";
                        break;
                    case "IsProcedure":
                        objType = "PROCEDURE";
                        break;
                    case "IsUserTable":
                        objType = "TABLE";
                        break;
                    case "IsView":
                        objType = "VIEW";
                        break;
                    default:
                        objType = "UNKNOWN";
                        break;
                }

                // The five forms are tried in order and the first match stops the search. Example:
                // a procedure dbo.usp_X written as "CREATE PROCEDURE dbo.usp_X" fails the first
                // form and matches the second.
                rx = new Regex(String.Format(regexScripts, objType, Regex.Escape(_row["name"].ToString())), RegexOptions.IgnoreCase);
                if (!rx.IsMatch(schemaText))
                {
                    rx = new Regex(String.Format(regexScriptsWithSchema, objType, Regex.Escape(_row["schema"].ToString()), Regex.Escape(_row["name"].ToString())), RegexOptions.IgnoreCase);
                    if (!rx.IsMatch(schemaText))
                    {
                        rx = new Regex(String.Format(regexScriptsWithParen, objType, Regex.Escape(_row["name"].ToString())), RegexOptions.IgnoreCase);
                        if (!rx.IsMatch(schemaText))
                        {
                            rx = new Regex(String.Format(regexScriptsWithSchemaParen, objType, Regex.Escape(_row["schema"].ToString()), Regex.Escape(_row["name"].ToString())), RegexOptions.IgnoreCase);
                            if (!rx.IsMatch(schemaText))
                            {
                                rx = new Regex(String.Format(regexScriptsParenWithSchemaParen, objType, Regex.Escape(_row["schema"].ToString()), Regex.Escape(_row["name"].ToString())), RegexOptions.IgnoreCase);
                                if (!rx.IsMatch(schemaText))
                                {
                                    spare.ImportRow(_row);
                                }
                            }
                        }
                    }
                }
            }

            if (spare.Rows.Count < 1)
            {
                Func.LogWriteRaw("    No unrecognised objects identified", LogName);
            }
            else
            {
                // One step is added for each unmatched object, and one is consumed per row below.
                base.SetProgressStepsAddAdditional(spare.Rows.Count);

                Func.LogWriteRaw("    Process unrecognised objects in EVMELIX database", LogName);

                conn.SetSingleUserMode(true);
                conn.BeginTransaction();

                foreach (DataRow _row in spare.Rows)
                {
                    UpdateProgress();

                    // Tables are deleted without a backup. Other objects are saved first, with the
                    // schema version read earlier, their type, schema and name filled into the
                    // backup script.
                    if (_row["objectType"].ToString() != "IsUserTable")
                    {
                        Func.LogWriteRaw(String.Format("      Backup {0}.{1} - {2}", _row["schema"].ToString(), _row["name"].ToString(), _row["objectType"].ToString()), LogName);
                        commitToExecute = String.Format(scriptSaveBackup, clinicalSchemaVersion, _row["objectType"].ToString(), _row["schema"].ToString(), _row["name"].ToString());
                        conn.ExecuteNonQuery(commitToExecute);
                    }

                    Func.LogWriteRaw(String.Format("      Delete {0}.{1}", _row["schema"].ToString(), _row["name"].ToString()), LogName);
                    commitToExecute = String.Format(scriptRemove, _row["objectType"].ToString(), _row["schema"].ToString(), _row["name"].ToString());
                    conn.ExecuteNonQuery(commitToExecute);
                }

                // The backups and deletions commit together, so a failure before this point leaves
                // every object in place.
                conn.CommitTransaction();
                conn.SetMultiUserMode();
            }

            Func.LogWriteRaw("  Performing EVMELIX Schema Cleanup - COMPLETED", LogName);
            Func.LogWriteRaw("", LogName);
        }

        /// <summary>
        /// Builds the end-of-run message. The wording depends on the job, and the detail lists only
        /// the non-zero counters. Example: 2 updated and 1 newer gives "2 schema(s) updated." and
        /// "1 schema(s) the same or newer.". The reset job falls to the default wording.
        /// </summary>
        protected override void WorkCompleted()
        {
            string result;
            string detail = String.Empty;
            string resultSuccess = String.Empty;
            string resultFailure = String.Empty;

            switch (_updateSchema)
            {
                case UpdateSchema.EvmelixDbCleanup:
                    resultSuccess = "Database cleanup completed after " + TimeElapsed + ".";
                    resultFailure = "Database cleanup failed after " + TimeElapsed + ".";
                    break;
                case UpdateSchema.EvmelixDbDefragIndexes:
                    resultSuccess = "Defragmentation completed after " + TimeElapsed + ".";
                    resultFailure = "Defragmentation failed after " + TimeElapsed + ".";
                    break;
                case UpdateSchema.Clinical:
                case UpdateSchema.ClinicalAndDms:
                case UpdateSchema.Dms:
                    // An update run can succeed without changing anything, for example when every
                    // database is too old or already current; it then says no databases were
                    // updated.
                    resultSuccess = _schemasUpdated + _dmssUpdated > 0
                        ? "Database update successful after " + TimeElapsed + "."
                        : "No databases were updated after " + TimeElapsed + ".";
                    resultFailure = "Database update failed after " + TimeElapsed + ".";
                    break;
                default:
                    resultSuccess = "Processing completed after " + TimeElapsed + ".";
                    resultFailure = "Processing failed after " + TimeElapsed + ".";
                    break;
            }

            if (_schemasUpdated > 0)
            {
                detail += _schemasUpdated + " schema(s) updated." + Environment.NewLine;
            }
            if (_schemasNewer > 0)
            {
                detail += _schemasNewer + " schema(s) the same or newer." + Environment.NewLine;
            }
            if (_schemasTooOld > 0)
            {
                detail += _schemasTooOld + " schema(s) too old to apply update." + Environment.NewLine;
            }

            if (_dmssUpdated > 0)
            {
                detail += _dmssUpdated + " DMS schema(s) updated." + Environment.NewLine;
            }
            if (_dmssNewer > 0)
            {
                detail += _dmssNewer + " DMS schema(s) the same or newer." + Environment.NewLine;
            }
            if (_dmssTooOld > 0)
            {
                detail += _dmssTooOld + " DMS schema(s) too old to apply update." + Environment.NewLine;
            }

            // The trailing newline of the last detail line is trimmed. Success text is shown in an
            // information box and failure text in a warning box.
            result = ((m_result == 0) ? resultSuccess : resultFailure) +
                Environment.NewLine + Environment.NewLine + detail.Trim();

            Func.LogWrite(result, false, LogName);

            if (m_result == 0)
                InfoBox(result);
            else
                WarningBox(result);
        }

        /// <summary>
        /// Every attribute of Schema/UpdateSchema must exist, and all but updateSuiteTo must parse
        /// as integers; otherwise this throws. The values are passed positionally to
        /// SchemaSettings.
        /// </summary>
        private SchemaSettings GetSchemaSettingsFromXml()
        {
            XmlDocument schemaUpdate = new XmlDocument();
            schemaUpdate.Load(EmbeddedData.ResourceOpen("Schema.Schema.xml", true));
            XmlNode settings = schemaUpdate.SelectSingleNode("Schema/UpdateSchema");

            return new SchemaSettings(
                Convert.ToInt32(settings.Attributes["from"].Value),
                Convert.ToInt32(settings.Attributes["to"].Value),
                settings.Attributes["updateSuiteTo"].Value,
                Convert.ToInt32(settings.Attributes["updateDmsFrom"].Value),
                Convert.ToInt32(settings.Attributes["updateDmsTo"].Value),
                Convert.ToInt32(settings.Attributes["resetWhatsNewSchemaMD"].Value),
                Convert.ToInt32(settings.Attributes["resetWhatsNewSchemaPS"].Value));
        }

        /// <summary>
        /// Finds the ExecuteScriptOn element for this script and zip and returns a ScriptItem that
        /// carries only the schema range. It returns null when no element matches. An empty
        /// schemaMin or schemaMax becomes 0, while a missing attribute throws.
        /// </summary>
        protected override ScriptItem GetScriptSettingsFromXml(string scriptName, string scriptZip)
        {
            int schemaMin = 0;
            int schemaMax = 0;

            XmlDocument schemaUpdate = new XmlDocument();
            schemaUpdate.Load(EmbeddedData.ResourceOpen("Schema.Schema.xml", true));
            // The names are placed inside single-quoted XPath literals, so the script and zip
            // names have to match the attribute values exactly.
            XmlNode settings = schemaUpdate.SelectSingleNode(String.Format("Schema/ExecuteScriptOn[@script='{0}' and @scriptZip='{1}']", scriptName, scriptZip));

            if (settings == null)
            {
                return null;
            }

            schemaMin = settings.Attributes["schemaMin"].Value == "" ? 0 : Convert.ToInt32( settings.Attributes["schemaMin"].Value);
            schemaMax = settings.Attributes["schemaMax"].Value == "" ? 0 : Convert.ToInt32( settings.Attributes["schemaMax"].Value);

            return new ScriptItem(scriptName, "", scriptZip, schemaMin, schemaMax);
        }
    }
}
