/*
 * Runs a content update inside a progress form. It first merges entries from embedded zip
 * resources into the CMI, PI and PI images archives on disk. Then, for each server from
 * GetConfigurationServers, it opens the EVMELIX_CONTENT database and, inside one transaction,
 * applies schema and data scripts, DBF-to-SQL imports, letter and PDF templates, PatEd categories
 * and leaflets, and postcodes. DoWork reads every list from the embedded XML and zips up front,
 * sums them into a step count for SetProgressSteps, and each unit of work later calls
 * UpdateProgress once per counted item. DoWork leaves its outcome in m_result, which WorkCompleted
 * turns into the final log line and message box.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;
using System.Xml;
using System.IO;
using System.Data.OleDb;
using System.Data;
using System.Data.SqlClient;
using Evmelix.CSVFile;
using Ionic.Zip;

namespace Evmelix.Update
{
    class ProgressContent : ProgressBase
    {
        /// <summary>
        /// The verbatim literal holds two backslash characters, so a PatEd path such as A\\B splits
        /// into A and B, while a single backslash stays part of a name. Splits use
        /// RemoveEmptyEntries, so leading or doubled separators add no empty levels.
        /// </summary>
        const string m_patEdSeparator = @"\\";

        /// <summary>
        /// Passes the silent flag to ProgressBase and sets LogName before the form is built; every
        /// log call in the class writes under that name.
        /// </summary>
        public ProgressContent(Boolean silent)
            : base(silent)
        {
            this.LogName = "EvmelixContentUpdate";

            InitializeComponent();
        }

        /// <summary>
        /// Designer-style setup: fixed client size, the icon from the class's resource file, and
        /// the window title.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ProgressContent));
            this.SuspendLayout();
            // 
            // ProgressContent
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.ClientSize = new System.Drawing.Size(394, 154);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "ProgressContent";
            this.Text = "EVMELIX Content Update";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Runs the whole update in this order: log system details, gather every item list, set the
        /// total step count, update the three zip archives, then do the database work per server.
        /// Any exception stops the run, rolls back the open transaction of the server being
        /// processed and sets m_result to 1. Servers whose transaction was already committed stay
        /// committed.
        /// </summary>
        protected override void DoWork()
        {
            // Declared outside the try so the catch can roll back and the finally can close
            // whichever connection was opened last.
            SQL conn = null;

            try
            {
                Int32 totalSteps = 0;
                // The three archive paths are fixed subfolders of the path from
                // SQLBase.MD3ExecutablePath; the same path is logged below.
                String path = SQLBase.MD3ExecutablePath();
                String phPiSource = Path.Combine(path, @"PI\PhPi.zip");
                String phPiImagesSource = Path.Combine(path, @"PI\PhPiImages.zip");
                String phCmiSource = Path.Combine(path, @"CMI\PhCmi.zip");
                Int32 contentSteps = 3; // 1 step each for saving the CMI, PI and PI images archives
                StringBuilder msg = new StringBuilder();

                msg.Append(Func.LogSystemDetailsText());
                msg.AppendLine("Path:              " + path);
                msg.Append(Environment.NewLine);
                msg.Append("Beginning Content update.");
                Func.LogWrite(msg.ToString(), true, LogName);

                Func.LogWriteRaw("", LogName);
                UpdateCurrentTask("Preparing update...");


                List<String> serverList = GetConfigurationServers();
                // Each entry listed in an embedded archive becomes one replace step in UpdateZip,
                // so these lengths feed totalSteps directly.
                String[] pathedContentItems = Zipping.ListMem("Content.PhCmi.zip");
                String[] patEdPathedPiItems = Zipping.ListMem("Content.PhPi.zip");
                String[] patEdPathedPiImagesItems = Zipping.ListMem("Content.PhPiImages.zip");
                // Each delete list is read separately from Content.xml by element name; every
                // entry is one removal step in UpdateZip.
                String[] cmiDeleteList = GetItemsFromContentXml(ContentXmlNode.DeleteCmi);
                String[] piDeleteList = GetItemsFromContentXml(ContentXmlNode.DeletePi);
                String[] piImageDeleteList = GetItemsFromContentXml(ContentXmlNode.DeletePiImage);

                // This is the file-level part of the count, done once whatever the number of
                // servers. Example: 5 CMI entries, 10 PI entries, 2 PI images, one delete of each
                // kind and the 3 save steps give 5 + 10 + 2 + 1 + 1 + 1 + 3 = 23 steps.
                totalSteps = 
                    patEdPathedPiItems.Length +
                    patEdPathedPiImagesItems.Length +
                    pathedContentItems.Length +
                    piDeleteList.Length +
                    piImageDeleteList.Length +
                    cmiDeleteList.Length +
                    contentSteps;

                // These stay null when no server is configured; every later use is inside a
                // serverList.Count check, so no Length is read from a null array.
                LetterTemplateItem[] letterTemplateUpdateList = null;
                LetterTemplateItem[] letterTemplateDeleteList = null;
                PdfTemplateItem[] pdfTemplateUpdateList = null;
                PdfTemplateItem[] pdfTemplateDeleteList = null;
                PatEdCategory[] patEdCategoryUpdateList = null;
                PatEdCategory[] patEdCategoryDeleteList = null;
                PatEdLeaflet[] patEdLeafletUpdateList = null;
                PatEdLeaflet[] patEdLeafletDeleteList = null;
                DbfToSqlItem[] dbfToSqlItems = null;
                ScriptItem[] updateScriptSchemaItems = null;
                ScriptItem[] updateScriptDataItems = null;
                ScriptItem[] updateInitialiseItems = null;
                String updateText = "Updating EVMELIX Content Data...\r\n";

                // All database inputs are read here once and reused for every server, so an error
                // while reading them stops the run before any archive or database is changed.
                if (serverList.Count > 0)
                {
                    // Get scripts to run

                    updateScriptSchemaItems = CompileScripts("Content.Schema.zip");
                    updateScriptDataItems = CompileScripts("Content.Data.zip");
                    dbfToSqlItems = GetItemsFromDbfToSqlXml();

                    List<ScriptItem> preparedTasks = new List<ScriptItem>();
                    // The embedded Initialise script goes through Data.PrepareScript, which
                    // returns a collection of script items; each one counts as a step per server
                    // and runs only after the commit.
                    preparedTasks.AddRange(Data.PrepareScript(
                        new ScriptItem("Initialise", EmbeddedData.ResourceRead("Content.Initialise.sql", true)), ""));
                    updateInitialiseItems = preparedTasks.ToArray();

                    // Templates

                    letterTemplateUpdateList = GetItemsFromLetterTemplatesXml(LetterTemplatesXmlNode.UpdateTemplate);
                    letterTemplateDeleteList = GetItemsFromLetterTemplatesXml(LetterTemplatesXmlNode.DeleteTemplate);
                    pdfTemplateUpdateList = GetItemsFromPdfTemplatesXml(PdfTemplatesXmlNode.UpdateTemplate);
                    pdfTemplateDeleteList = GetItemsFromPdfTemplatesXml(PdfTemplatesXmlNode.DeleteTemplate);

                    // Patient Education

                    patEdCategoryUpdateList = GetItemsFromPatEdCategoryXml(PatEdXmlNode.UpdateCategory);
                    patEdCategoryDeleteList = GetItemsFromPatEdCategoryXml(PatEdXmlNode.DeleteCategory);
                    patEdLeafletUpdateList = GetItemsFromPatEdLeafletXml(PatEdXmlNode.UpdateLeaflet);
                    patEdLeafletDeleteList = GetItemsFromPatEdLeafletXml(PatEdXmlNode.DeleteLeaflet);
                }

                // Example of the per-server part: with 20 template, PatEd, script and DBF items
                // and two servers, (20 + 4) × 2 = 48 steps are added.
                if (serverList.Count > 0)
                {
                    // Add to totalSteps
                    // * Templates
                    // * Patient Education
                    // * Content Scripts
                    // * Postcodes
                    totalSteps +=
                          (letterTemplateDeleteList.Length + 
                           letterTemplateUpdateList.Length + 
                           pdfTemplateDeleteList.Length +
                           pdfTemplateUpdateList.Length + 
                           patEdCategoryDeleteList.Length + 
                           patEdCategoryUpdateList.Length + 
                           patEdLeafletDeleteList.Length + 
                           patEdLeafletUpdateList.Length + 
                           updateScriptSchemaItems.Length + 
                           updateScriptDataItems.Length + 
                           dbfToSqlItems.Length + 
                           updateInitialiseItems.Length + 4) * serverList.Count; //4 for the postcode steps
                }

                // Must come before the first UpdateProgress call, which happens in the zip updates
                // below.
                this.SetProgressSteps(totalSteps);

                // The archives are updated once, before and apart from the database work; a later
                // database failure does not undo these saved archives.
                UpdateZip("Content.PhCmi.zip", phCmiSource, "ZIP_PASSWORD_CMI", pathedContentItems, cmiDeleteList, "CMI documents");
                UpdateZip("Content.PhPi.zip", phPiSource, "ZIP_PASSWORD_PI", patEdPathedPiItems, piDeleteList, "PI documents");
                UpdateZip("Content.PhPiImages.zip", phPiImagesSource, "ZIP_PASSWORD_PI", patEdPathedPiImagesItems, piImageDeleteList, "PI images");

                if (serverList.Count > 0)
                {
                    foreach (String server in serverList)
                    {
                        UpdateCurrentTask(String.Format("Updating Content Database on {0}...", server));
                        Func.LogWriteRaw(String.Format("Updating Content Database on {0}:", server), LogName);
                        // A fresh connection object per server replaces conn, so only the current
                        // server's transaction is visible to the catch block.
                        conn = new SQL(server, "EVMELIX_CONTENT", LogName);
                        conn.CreateConnection();
                        this.FreeupConnectionResources(conn);
                        // Everything from the schema scripts through the postcodes runs after this
                        // point on the same connection, so the catch block can roll all of it back
                        // together.
                        conn.BeginTransaction();

                        // Update the schema.
                        Func.LogWriteRaw("  Schema Scripts", LogName);
                        ExecuteScripts(conn, updateScriptSchemaItems, 0, updateText);

                        Func.LogWriteRaw("  Data Scripts", LogName);
                        ExecuteScripts(conn, updateScriptDataItems, 0, updateText);
                        // The DBF imports run after the data scripts, on the same connection and
                        // transaction.
                        DbfToSql(conn, dbfToSqlItems);

                        // Templates
                        UpdateTemplates(conn, letterTemplateUpdateList, letterTemplateDeleteList);
                        UpdatePdfTemplates(conn, pdfTemplateUpdateList, pdfTemplateDeleteList);

                        // Patient Education
                        UpdatePatEd(conn, patEdCategoryUpdateList, patEdCategoryDeleteList, patEdLeafletUpdateList, patEdLeafletDeleteList);

                        // Postcodes
                        UpdatePostCodes(conn);

                        // With m_debugging set, every change for this server is rolled back and
                        // the Initialise scripts are skipped, while progress and logging still run
                        // as normal.
                        if (m_debugging)
                        {
                            UpdateCurrentTask("Planned rollback for testing...");
                            Func.LogWriteRaw("", LogName);
                            Func.LogWrite("Planned rollback for testing.", false, LogName);
                            conn.RollbackTransaction();
                        }
                        else
                        {
                            // The Initialise scripts run only after the commit, so a failure in
                            // them reaches the catch with this server's content already committed.
                            conn.CommitTransaction();

                            Func.LogWriteRaw("", LogName);
                            Func.LogWriteRaw("  Miscellaneous Setup Scripts", LogName);
                            ExecuteScripts(conn, updateInitialiseItems, 0, updateText);
                        }

                        // Each server's connection is released before the next server's connection
                        // is created.
                        FreeupConnectionResources(conn);
                        conn.CloseConnection();
                    }
                }

                // Reached only when every archive update and every server pass has finished
                // without an exception.
                m_result = 0;
                UpdateCurrentTask("Content update successful.");
            }
            catch (Exception e)
            {
                // The timer is stopped before the error dialogs appear; the finally stops it again
                // for the success path.
                TimerEnabled(false);
                m_result = 1;
                // The rollback is attempted inside its own try, so a rollback failure is logged
                // after the original error rather than in place of it.
                Exception rbEx = null;

                try
                {
                    // conn is null when the failure happened before the first server was reached,
                    // so there is then nothing to roll back.
                    if (conn != null)
                    {
                        conn.RollbackTransaction();
                    }
                }
                catch (Exception f)
                {
                    rbEx = f;
                }

                // The original exception is reported first, then any rollback failure, both under
                // the same log name.
                ErrorAndLog(e, "EvmelixContentUpdate");

                if (rbEx != null)
                {
                    ErrorAndLog(rbEx, "EvmelixContentUpdate");
                }
            }
            finally
            {
                TimerEnabled(false);

                // Closes the connection that an exception left open; on the success path the last
                // connection was already closed inside the loop.
                if (conn != null)
                {
                    conn.CloseConnection();
                }

                Func.LogWriteRaw("", LogName); // It's a wrap, put a blank line in the log
            }
        }

        /// <summary>
        /// Runs after DoWork and reads m_result. A value of 0 shows an information box and anything
        /// else a warning box, both with the elapsed time, and the same text goes to the log.
        /// </summary>
        protected override void WorkCompleted()
        {
            String msg = m_result == 0 ? "Content update successful after " + this.TimeElapsed + "." : "Content update failed after " + this.TimeElapsed + ".";
            
            Func.LogWrite(msg, false, LogName);

            if (m_result == 0)
            {
                InfoBox(msg);
            }
            else
            {
                WarningBox(msg);
            }
        }

        /// <summary>
        /// Applies one embedded archive to one archive on disk. It first removes the names in
        /// deleteList, then extracts each name in fileList from the embedded zip and writes it into
        /// the target with destinationPassword, then saves once. Progress advances once per
        /// removal, once per file and once for the save, which is how DoWork counted them. When the
        /// target archive does not exist, nothing is done and no step is reported.
        /// </summary>
        private void UpdateZip(String sourceResource, String destinationZip, String destinationPassword, String[] fileList, String[] deleteList, String task)
        {
            if (File.Exists(destinationZip))
            {
                String update;

                using (ZipFile sourceZipFile = Zipping.OpenMem(sourceResource))
                {
                    using (ZipFile destinationZipFile = Zipping.Open(destinationZip))
                    {
                        Func.LogWriteRaw(task + " (" + (fileList.Length + deleteList.Length) + "):", LogName);

                        foreach (String fileItem in deleteList)
                        {
                            update = "Updating " + task + "..." + Environment.NewLine + fileItem;
                            UpdateCurrentTask(update);
                            Func.LogWriteRaw("  (Remove)    " + fileItem, LogName);
                            Zipping.Delete(destinationZipFile, fileItem);
                            UpdateProgress();
                        }

                        foreach (String fileItem in fileList)
                        {
                            update = "Updating " + task + "..." + Environment.NewLine + fileItem;
                            UpdateCurrentTask(update);
                            // Entries are read from the embedded archive with an empty password
                            // and written again with the target archive's password.
                            MemoryStream file = Zipping.ExtractMem(sourceZipFile, fileItem, "");
                            Func.LogWriteRaw("  " + fileItem, LogName);
                            Zipping.Update(destinationZipFile, fileItem, file, destinationPassword);
                            UpdateProgress();
                        }

                        Func.LogWriteRaw("", LogName);
                        update = "Updating " + task + "..." + Environment.NewLine + "Saving...";
                        UpdateCurrentTask(update);
                        // With Ionic.Zip, removals and updates are held in memory until Save
                        // writes the archive, so a failure before this line leaves the file on
                        // disk as it was.
                        destinationZipFile.Save();
                        UpdateProgress();
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the whole CM_LOCATION table with the rows of the first CSV file found in the
        /// embedded postcode archive. Progress advances four times, matching the 4 postcode steps
        /// per server in DoWork, but only when a CSV file is found. When none is found, the table
        /// is left untouched and no step is reported.
        /// </summary>
        private void UpdatePostCodes(SQL conn)
        {
            UpdateCurrentTask("Updating Postcodes...");
            Func.LogWriteRaw("  Updating Postcodes", LogName);

            Func.LogWriteRaw("    CSV file save", LogName);
            String tempPath = "";
            // Extracts the .CSV entries to files and returns their paths; only the first one is
            // imported and deleted afterwards.
            String[] postCodeCSVFile = ExtractFilesByExtension("Content.PostCode.zip", ".CSV");
            String sql = "";

            try
            {
                if (postCodeCSVFile.Length > 0)
                {
                    tempPath = postCodeCSVFile[0];

                    Func.LogWriteRaw("    Import the CSV file into a DataTable", LogName);
                    // The file is read as comma-separated with double-quote qualifiers. The
                    // resulting DataTable must have columns named PCode, Locality, State and
                    // Comments for the column mappings below.
                    EvmelixCSVFileReader reader = new EvmelixCSVFileReader(tempPath, ',', '"', 0, true);
                    DataTable dt = reader.ParseAllRows();
                    UpdateProgress();

                    Func.LogWriteRaw("    Create temporary table in SQL to receive the CSV file data", LogName);
                    // A # table exists only for this connection's session, which is why the bulk
                    // copy below uses the same connection and transaction.
                    sql =   @"CREATE TABLE #tmpPC
                            (
                                [PCode] CHAR(4) NOT NULL,
                                [Locality] VARCHAR(200) NOT NULL,
                                [State] VARCHAR(10) NOT NULL,
                                [Comments] VARCHAR(200),
                            );";
                    conn.ExecuteNonQuery(sql);
                    UpdateProgress();

                    Func.LogWriteRaw("    Import the CSV file data into the temporary table in SQL", LogName);
                    using SqlBulkCopy bulkCopy = new SqlBulkCopy(conn.connection, SqlBulkCopyOptions.Default, conn.GetCurrentTransaction());
                    bulkCopy.DestinationTableName = "#tmpPC";
                    bulkCopy.ColumnMappings.Add("PCode", "PCode");
                    bulkCopy.ColumnMappings.Add("Locality", "Locality");
                    bulkCopy.ColumnMappings.Add("State", "State");
                    bulkCopy.ColumnMappings.Add("Comments", "Comments");
                    bulkCopy.WriteToServer(dt);
                    bulkCopy.Close();
                    UpdateProgress();

                    Func.LogWriteRaw("    Update the PostCodes in the database", LogName);
                    // Truncates and reloads the table in one batch on the server transaction.
                    // States are matched to CM_LOCATION_STATE by abbreviation under the database
                    // collation, and the LEFT JOIN keeps a row whose state has no match, with a
                    // null state id. Values are trimmed and cut to 50, 4 and 125 characters; a
                    // 60-character locality, for example, keeps only its first 50.
                    sql =
                        @"TRUNCATE TABLE CM_LOCATION;

                            INSERT INTO     CM_LOCATION
                                           (Location_State_ID, 
	                                        Locality, 
	                                        Postcode, 
	                                        Comment,
	                                        Stamp_Action_Code,
	                                        Stamp_DateTime)
                                   SELECT   st.Location_State_ID, 
	                                        SUBSTRING(LTRIM(RTRIM(Locality)), 1, 50), 
			                                SUBSTRING(LTRIM(RTRIM(PCode)), 1, 4), 
		  	                                SUBSTRING(LTRIM(RTRIM(Comments)), 1, 125),
		  	                                'A',
		  	                                GETDATE() 
	                               FROM     #tmpPC
                                            LEFT OUTER JOIN CM_LOCATION_STATE st 
			                                  ON #tmpPC.State COLLATE DATABASE_DEFAULT = st.Abbreviation COLLATE DATABASE_DEFAULT
                                   ORDER BY st.Location_State_ID, PCode;
                            DROP TABLE #tmpPC;";

                    conn.ExecuteNonQuery(sql);
                    UpdateProgress();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Runs on success and on failure. When no CSV was found, tempPath is empty and
                // File.Exists returns false, so nothing is deleted.
                Func.LogWriteRaw("    CSV file delete", LogName);
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
        }

        /// <summary>
        /// Deletes PDF template packages by id, one statement per item, then runs the
        /// UpdatePdfTemplate script once per listed package with its id, description and bytes.
        /// Each deletion and each update is one step. A package missing from the archive throws,
        /// which ends the whole run and rolls back the server's transaction.
        /// </summary>
        private void UpdatePdfTemplates(SQL conn, PdfTemplateItem[] update, PdfTemplateItem[] delete)
        {
            String sqlUpdateStatement = EmbeddedData.ResourceRead("Scripts.UpdatePdfTemplate.sql", true);
            String sqlDeleteStatement = "delete from md_pdf_templates where packageid = {0}";

            UpdateCurrentTask("Updating PDF Templates...");
            Func.LogWriteRaw("  Updating PDF Templates (" + (update.Length + delete.Length) + ")", LogName);

            foreach (PdfTemplateItem item in delete)
            {
                // PackageId was parsed with Convert.ToInt32 when the list was read, so only a
                // number is formatted into this statement.
                conn.ExecuteNonQuery(String.Format(sqlDeleteStatement, item.PackageId));
                Func.LogWriteRaw("    (Remove)    " + item.Description, LogName);
                UpdateProgress();
            }

            // One command is reused for all packages; only the three parameter values change per
            // item.
            SqlCommand command = new SqlCommand(sqlUpdateStatement);
            command.Parameters.Add("@PackageId", SqlDbType.Int);
            command.Parameters.Add("@PackageDescription", SqlDbType.VarChar, 250);
            command.Parameters.Add("@PackageData", SqlDbType.VarBinary);
            MemoryStream file;
            byte[] fileBytes;

            using (ZipFile zipFile = Zipping.OpenMem("Content.PdfTemplateZipPackages.zip"))
            {
                foreach (PdfTemplateItem item in update)
                {
                    file = Zipping.ExtractMem(zipFile, item.FileName, "");
                    if (file == null)
                    {
                        throw new Exception(String.Format("Update package is corrupt.\r\n\r\nPDF Template \"{0}\" is missing.", item.FileName));
                    }

                    file.Seek(0, SeekOrigin.Begin);

                    fileBytes = file.ToArray();
                    file.Close();

                    command.Parameters["@PackageId"].Value = item.PackageId;
                    command.Parameters["@PackageDescription"].Value = item.Description;
                    command.Parameters["@PackageData"].Value = fileBytes;

                    Func.LogWriteRaw("    " + item.Description, LogName);
                    conn.ExecuteNonQuery(command);
                    UpdateProgress();
                }
            }
        }

        /// <summary>
        /// Removes and then writes letter templates. Deletions of type "S" are gathered into one
        /// statement with an IN list; other types are deleted one statement each as they come.
        /// Example: deletes S:A, X:C, S:B first run the statement for C, then one statement for
        /// 'A','B', advancing progress by 1 and then by 2. Each update runs the UpdateTemplate
        /// script with type, name, settings and file content.
        /// </summary>
        private void UpdateTemplates(SQL conn, LetterTemplateItem[] update, LetterTemplateItem[] delete)
        {
            String sqlUpdateStatement = EmbeddedData.ResourceRead("Scripts.UpdateTemplate.sql", true);
            // {1} receives a comma-separated list of quoted names: a single name for other types,
            // all batched names for type "S".
            String sqlDeleteStatement = "delete from md_letter_template where type_code = '{0}' and doc_name in ({1})";

            UpdateCurrentTask("Updating Letter Templates...");
            Func.LogWriteRaw("  Updating Letter Templates (" + (update.Length + delete.Length) + ")", LogName);

            String strRemoveStandard = String.Empty;
            StringBuilder strLogRemoveStandard = new StringBuilder();
            Int32 removeStandardCount = 0;

            foreach (LetterTemplateItem item in delete)
            {
                if (item.Type == "S")
                {
                    // Single quotes are doubled before the name goes into the literal; the
                    // trailing comma is trimmed when the list is used.
                    strRemoveStandard += "'" + item.Name.Replace("'", "''") + "',";
                    removeStandardCount++;
                    strLogRemoveStandard.AppendLine("    (Remove)    " + item.Name);
                    continue;
                }

                conn.ExecuteNonQuery(String.Format(sqlDeleteStatement, item.Type.Replace("'", "''"), "'" + item.Name.Replace("'", "''") + "'"));
                Func.LogWriteRaw("    (Remove)    " + item.Name, LogName);
                UpdateProgress();
            }

            if (removeStandardCount > 0)
            {
                Func.LogWriteRaw(strLogRemoveStandard.ToString().TrimEnd(Environment.NewLine.ToCharArray()), LogName);
                conn.ExecuteNonQuery(String.Format(sqlDeleteStatement, "S", strRemoveStandard.TrimEnd(new char[] { ',' })));
                // Advances by the number of batched names, so the total still equals one step per
                // deleted template.
                UpdateProgress(removeStandardCount);
            }

            SqlCommand command = new SqlCommand(sqlUpdateStatement);
            command.Parameters.Add("@typecode", SqlDbType.Char, 1);
            command.Parameters.Add("@docname", SqlDbType.VarChar, 50);
            command.Parameters.Add("@settings", SqlDbType.VarChar, 50);
            command.Parameters.Add("@item", SqlDbType.Text);
            MemoryStream file;
            StreamReader reader;

            using (ZipFile zipFile = Zipping.OpenMem("Content.LetterTemplates.zip"))
            {
                foreach (LetterTemplateItem item in update)
                {
                    command.Parameters["@typecode"].Value = item.Type;
                    command.Parameters["@docname"].Value = item.Name;
                    command.Parameters["@settings"].Value = item.Settings;

                    file = Zipping.ExtractMem(zipFile, item.Filename, "");
                    if (file == null)
                    {
                        throw new Exception(String.Format("Update package is corrupt.\r\n\r\nLetter Template \"{0}\" is missing.", item.Filename));
                    }

                    // Type "B" content is stored as Base64 text of the raw bytes; other types are
                    // read as text with the StreamReader's default encoding detection.
                    if (item.Type == "B")
                    {
                        command.Parameters["@item"].Value = Convert.ToBase64String(file.ToArray());
                    }
                    else
                    {
                        file.Seek(0, SeekOrigin.Begin);

                        reader = new StreamReader(file);
                        command.Parameters["@item"].Value = reader.ReadToEnd();
                        reader.Close();
                    }
                    file.Close();

                    Func.LogWriteRaw("    " + item.Name, LogName);
                    conn.ExecuteNonQuery(command);
                    UpdateProgress();
                }
            }
        }

        /// <summary>
        /// For each mapping from DbfToSql.xml, reads rows from a DBF file under
        /// Registry.ExecutablePath, using a select script from the embedded archive, and builds and
        /// executes one SQL script per row from the mapped columns. A mapping whose DBF file or
        /// script is missing is logged as skipped and still counts its single step. After its rows,
        /// the AZDEX mapping also calls SetEvmelixContentAzdexDate with its DBF file name.
        /// </summary>
        private void DbfToSql(SQL conn, DbfToSqlItem[] dbfToSqlItems)
        {
            UpdateCurrentTask("DBF to SQL processing...");
            Func.LogWriteRaw("  DBF to SQL processing tables (" + dbfToSqlItems.Length + ")", LogName);

            if (dbfToSqlItems.Length > 0)
            {
                using (ZipFile zipFile = Zipping.OpenMem("Content.DbfToSql.zip"))
                {
                    OleDbCommand command;
                    DataTable dbfData;
                    DbfToSqlScriptBuilder script;

                    foreach (DbfToSqlItem dbfToSqlItem in dbfToSqlItems)
                    {
                        if (!File.Exists(Path.Combine(Registry.ExecutablePath, dbfToSqlItem.DbfFileName)))
                        {
                            Func.LogWriteRaw(String.Format("    {0} (skipped, dbf file '{1}' not found)", dbfToSqlItem.Name, dbfToSqlItem.DbfFileName), LogName);
                            UpdateProgress();
                            continue;
                        }

                        if (!zipFile.ContainsEntry(dbfToSqlItem.DbfSelectScript))
                        {
                            Func.LogWriteRaw(String.Format("    {0} (skipped, sql script '{1}' not found)", dbfToSqlItem.Name, dbfToSqlItem.DbfSelectScript), LogName);
                            UpdateProgress();
                            continue;
                        }

                        Func.LogWriteRaw("    " + dbfToSqlItem.Name, LogName);

                        using (MemoryStream file = Zipping.ExtractMem(zipFile, dbfToSqlItem.DbfSelectScript, ""))
                        {
                            file.Seek(0, SeekOrigin.Begin);
                            using (StreamReader reader = new StreamReader(file))
                            {
                                command = new OleDbCommand(reader.ReadToEnd());
                                dbfData = conn.QueryDbf(command, dbfToSqlItem.DbfFileName);
                                foreach (DataRow row in dbfData.Rows)
                                {
                                    script = new DbfToSqlScriptBuilder(dbfToSqlItem.SqlTableName);

                                    foreach (DbfToSqlColumnItem dbfToSqlColumn in dbfToSqlItem.Columns)
                                    {
                                        // Columns flagged for special processing are left out here
                                        // and can only be added by the special processing method.
                                        if (!dbfToSqlColumn.SpecialProcessingRequired)
                                        {
                                            script.AddColumn(dbfToSqlColumn, row);
                                        }
                                    }

                                    DbfToSqlScriptBuilder[] specialScripts = null;
                                    // Type.GetMethod(string) finds public methods only. A special
                                    // processing method must therefore be public, as ProcessAzdex
                                    // is, take (SQL, DataRow, DbfToSqlItem, DbfToSqlScriptBuilder)
                                    // and return DbfToSqlScriptBuilder[]. When no such method is
                                    // found, the row's own builder is the only script.
                                    MethodInfo mi = typeof(ProgressContent).GetMethod(dbfToSqlItem.SpecialProcessingMethod);
                                    if (mi != null)
                                    {
                                        specialScripts = mi.Invoke(this, new Object[] { conn, row, dbfToSqlItem, script }) as DbfToSqlScriptBuilder[];
                                    }
                                    else
                                    {
                                        specialScripts = new DbfToSqlScriptBuilder[1] { script };
                                    }

                                    foreach (DbfToSqlScriptBuilder specialScript in specialScripts)
                                    {
                                        String scriptSql = specialScript.ToString();
                                        // A builder whose text is empty is not executed.
                                        if (!String.IsNullOrEmpty(scriptSql))
                                        {
                                            conn.ExecuteNonQuery(scriptSql);
                                        }
                                    }
                                }
                            }
                        }

                        if (dbfToSqlItem.Name == "AZDEX")
                        {
                            conn.SetEvmelixContentAzdexDate(dbfToSqlItem.DbfFileName);
                        }

                        UpdateProgress();
                    }
                }
            }
        }

        /// <summary>
        /// Special processing for the AZDEX mapping, reached by name through reflection. It always
        /// returns the row's normal script. It adds a second builder for MD_AZDEX_STEROIDS holding
        /// DRUG_NO when the decrypted GEN_CODE has "STR" in any of its first three 3-character
        /// slots. Example: "ABCSTR" pads to "ABCSTR   ", its second slot is "STR", so two builders
        /// come back; "NILSTR" returns only one.
        /// </summary>
        public DbfToSqlScriptBuilder[] ProcessAzdex(SQL conn, DataRow row, DbfToSqlItem item, DbfToSqlScriptBuilder script)
        {
            DbfToSqlScriptBuilder azdexScript = new DbfToSqlScriptBuilder("MD_AZDEX_STEROIDS");
            List<DbfToSqlColumnItem> items = new List<DbfToSqlColumnItem>(item.Columns);

            // Both columns are looked up by DBF name in the mapping's column list, so the mapping
            // must contain GEN_CODE and DRUG_NO.
            DbfToSqlColumnItem genCode = items.Find(delegate(DbfToSqlColumnItem i) { return i.DbfColumn == "GEN_CODE"; });
            DbfToSqlColumnItem drugNo = items.Find(delegate(DbfToSqlColumnItem i) { return i.DbfColumn == "DRUG_NO"; });
            // PadRight(9) makes short values long enough for the three Substring calls; longer
            // values are not cut, and only their first nine characters are checked.
            String dosageFormSteroidValue = SQLBase.MDDecryptString(row[genCode.DbfColumn].ToString()).PadRight(9);
            if (!dosageFormSteroidValue.StartsWith("NIL"))
            {
                if (dosageFormSteroidValue.Substring(0, 3) == "STR" || dosageFormSteroidValue.Substring(3, 3) == "STR" || dosageFormSteroidValue.Substring(6, 3) == "STR")
                {
                    azdexScript.AddColumn(drugNo, row);
                    return new DbfToSqlScriptBuilder[] { script, azdexScript };
                }
            }
            
            return new DbfToSqlScriptBuilder[] { script };
        }

        /// <summary>
        /// Reloads Content.xml on each call and returns the "item" attribute of every element under
        /// Content named after the enum member; no matching element gives an empty array.
        /// </summary>
        private String[] GetItemsFromContentXml(ContentXmlNode node)
        {
            List<String> items = new List<string>();
            XmlDocument xml = new XmlDocument();
            xml.Load(EmbeddedData.ResourceOpen("Content.Content.xml", true));
            XmlNodeList patDocuments = xml.SelectNodes("Content/" + node.ToString());

            foreach (XmlNode item in patDocuments)
            {
                items.Add(item.Attributes["item"].Value);
            }

            return items.ToArray();
        }

        /// <summary>
        /// Delete entries need only name and type; update entries also need settings and filename.
        /// A missing attribute makes .Value throw a NullReferenceException.
        /// </summary>
        private LetterTemplateItem[] GetItemsFromLetterTemplatesXml(LetterTemplatesXmlNode node)
        {
            List<LetterTemplateItem> items = new List<LetterTemplateItem>();
            XmlDocument xml = new XmlDocument();
            xml.Load(EmbeddedData.ResourceOpen("Content.LetterTemplates.xml", true));
            XmlNodeList templateItems = xml.SelectNodes("LetterTemplates/" + node.ToString());

            foreach (XmlNode item in templateItems)
            {
                if (node == LetterTemplatesXmlNode.DeleteTemplate)
                {
                    items.Add(new LetterTemplateItem(item.Attributes["name"].Value, item.Attributes["type"].Value));
                }
                else
                {
                    items.Add(new LetterTemplateItem(item.Attributes["name"].Value, item.Attributes["type"].Value, item.Attributes["settings"].Value, item.Attributes["filename"].Value));
                }
            }

            return items.ToArray();
        }

        /// <summary>
        /// packageid goes through Convert.ToInt32, so a non-numeric value throws a FormatException
        /// and stops the run before any archive or database is changed.
        /// </summary>
        private PdfTemplateItem[] GetItemsFromPdfTemplatesXml(PdfTemplatesXmlNode node)
        {
            List<PdfTemplateItem> items = new List<PdfTemplateItem>();
            XmlDocument xml = new XmlDocument();
            xml.Load(EmbeddedData.ResourceOpen("Content.PdfTemplates.xml", true));
            XmlNodeList templateItems = xml.SelectNodes("PdfTemplates/" + node.ToString());

            foreach (XmlNode item in templateItems)
            {
                if (node == PdfTemplatesXmlNode.DeleteTemplate)
                {
                    items.Add(new PdfTemplateItem(Convert.ToInt32(item.Attributes["packageid"].Value)));
                }
                else if (node == PdfTemplatesXmlNode.UpdateTemplate)
                {
                    items.Add(new PdfTemplateItem(Convert.ToInt32(item.Attributes["packageid"].Value), item.Attributes["packagedescription"].Value, item.Attributes["filename"].Value));
                }
            }

            return items.ToArray();
        }

        /// <summary>
        /// Reads every Table under Mappings together with its Column children. All listed
        /// attributes are required, and the flag attributes count as true only when exactly "1".
        /// The specialProcessingMethod value is later passed to Type.GetMethod.
        /// </summary>
        private DbfToSqlItem[] GetItemsFromDbfToSqlXml()
        {
            List<DbfToSqlItem> items = new List<DbfToSqlItem>();

            XmlDocument xml = new XmlDocument();
            xml.Load(EmbeddedData.ResourceOpen("Content.DbfToSql.xml", true));
            XmlNodeList xmlTables = xml.SelectNodes("Mappings/Table");

            foreach (XmlNode xmlTable in xmlTables)
            {
                DbfToSqlItem item = new DbfToSqlItem(
                    xmlTable.Attributes["name"].Value,
                    xmlTable.Attributes["dbfFileName"].Value,
                    xmlTable.Attributes["dbfSelectScript"].Value,
                    xmlTable.Attributes["sqlTable"].Value,
                    xmlTable.Attributes["specialProcessingMethod"].Value);

                XmlNodeList xmlColumns = xmlTable.SelectNodes("Column");
                foreach (XmlNode xmlColumn in xmlColumns)
                {
                    item.AddColumn(
                        new DbfToSqlColumnItem(
                            xmlColumn.Attributes["dbf"].Value,
                            xmlColumn.Attributes["encrypted"].Value == "1",
                            xmlColumn.Attributes["sql"].Value,
                            xmlColumn.Attributes["encrypt"].Value == "1",
                            xmlColumn.Attributes["allowNull"].Value == "1",
                            xmlColumn.Attributes["dotNetType"].Value,
                            xmlColumn.Attributes["specialProcessing"].Value == "1"
                            ));
                }

                items.Add(item);
            }

            return items.ToArray();
        }

        /// <summary>
        /// Applies PatEd changes in a fixed order: category deletions, category creations and
        /// renames, leaflet deletions, then leaflet writes. The statement templates leave their
        /// subqueries open; BuildSqlCategoryPath fills in the name, nests the parent chain and
        /// appends the closing brackets given by its second argument. Each category or leaflet item
        /// advances progress once, whether or not SQL ran.
        /// </summary>
        private void UpdatePatEd(SQL conn, PatEdCategory[] categoryUpdate, PatEdCategory[] categoryDelete, PatEdLeaflet[] leafletUpdate, PatEdLeaflet[] leafletDelete)
        {
            // Only a category that is no other category's parent is deleted, which is why
            // DeleteCategory removes the descendants first.
            String sqlDeleteCategory = "delete from md_pated_category where category_name = '{0}' and category_id not in (select parent_id from md_pated_category)";
            String sqlDeleteCategoryLeaflets = "delete from md_pated_leaflet where category_id = (select top 1 category_id from md_pated_category where category_id not in (select parent_id from md_pated_category) and category_name = '{0}'";
            String sqlSelectSubcategories = "select category_name from md_pated_category where parent_id = (select top 1 category_id from md_pated_category where category_name = '{0}'";
            String sqlDeleteLeaflet = "delete from md_pated_leaflet where leaflet_name = '{1}' and category_id = (select top 1 category_id from md_pated_category where category_name = '{0}'";
            String sqlSelectCategory = "select top 1 category_id from md_pated_category where category_id not in (select parent_id from md_pated_category) and category_name = '{0}'";
            String sqlSelectLeaflet = "select top 1 pated_leaflet_id from md_pated_leaflet where leaflet_name = '{1}' and category_id = (select top 1 category_id from md_pated_category where category_name = '{0}'";
            String sqlUpdateLeaflet = EmbeddedData.ResourceRead("Scripts.UpdateLeaflet.sql", true);

            UpdateCurrentTask("Updating Patient Education...");
            Func.LogWriteRaw("  Updating Patient Education Categories (" + (categoryUpdate.Length + categoryDelete.Length) + ")", LogName);

            foreach (PatEdCategory item in categoryDelete)
            {
                // Removes every descendant of the category, deepest first, before the category
                // itself is handled below.
                DeleteCategory(conn, sqlDeleteCategory, sqlDeleteCategoryLeaflets, sqlSelectSubcategories, item.Path);

                String deleteSql = this.BuildSqlCategoryPath(sqlDeleteCategory, "", item.Path);
                String deleteMoreSql = this.BuildSqlCategoryPath(sqlDeleteCategoryLeaflets, ")", item.Path);

                // The leaflet delete runs before the category delete because its subquery finds
                // the category row by name and position; once that row is gone, the subquery
                // matches nothing.
                if (deleteMoreSql.Length > 0)
                {
                    conn.ExecuteNonQuery(deleteMoreSql);
                }

                if (deleteSql.Length > 0)
                {
                    Func.LogWriteRaw("    (Remove)    " + item.Path + "    (including leaflets)", LogName);
                    conn.ExecuteNonQuery(deleteSql);
                }

                UpdateProgress();
            }

            String[] seps = new String[] { m_patEdSeparator };
            String pathFrom;
            String pathTo;
            String[] fromPaths;
            String[] toPaths;

            // A path with no new path is moved to the target side, so UpdateCategory builds it
            // top-down. A rename runs only when the old path is not deeper than the new one;
            // otherwise it is logged as not performed and still counts as a step.
            foreach (PatEdCategory update in categoryUpdate)
            {
                pathFrom = update.Path;
                pathTo = update.NewPath;
                if (pathFrom.Length > 0 && pathTo.Length == 0)
                {
                    pathTo = pathFrom;
                    pathFrom = String.Empty;
                }

                fromPaths = pathFrom.Split(seps, StringSplitOptions.RemoveEmptyEntries);
                toPaths = pathTo.Split(seps, StringSplitOptions.RemoveEmptyEntries);

                if (fromPaths.Length == 0 && toPaths.Length > 0)
                {
                    Func.LogWriteRaw("    " + pathTo, LogName);
                    this.UpdateCategory(conn, pathFrom, pathTo);
                }
                else if (fromPaths.Length > 0 && toPaths.Length > 0 && fromPaths.Length <= toPaths.Length)
                {
                    Func.LogWriteRaw("    (Rename)    " + pathTo + "    (From: " + pathFrom + ")", LogName);
                    this.UpdateCategory(conn, pathFrom, pathTo);
                }
                else
                {
                    Func.LogWriteRaw("    (Rename)### " + pathTo + "    (From: " + pathFrom + "      ### Not Performed: Original Path contains more sub-categories)", LogName);
                }

                UpdateProgress();
            }

            Func.LogWriteRaw("  Updating Patient Education Leaflets (" + (leafletUpdate.Length + leafletDelete.Length) + ")", LogName);

            foreach (PatEdLeaflet item in leafletDelete)
            {
                String removeSql = this.BuildSqlCategoryPath(sqlDeleteLeaflet, ")", item.Path, item.Name);
                if (removeSql.Length > 10)
                {
                    Func.LogWriteRaw("    (Remove)    " + item.Path + m_patEdSeparator + item.Name, LogName);
                    conn.ExecuteNonQuery(removeSql);
                }

                UpdateProgress();
            }

            // The parameter name must match the one used in the UpdateLeaflet script, which
            // receives the category lookup as {0} and the leaflet lookup as {1}.
            SqlCommand command = new SqlCommand();
            command.Parameters.Add("@lealfetName", SqlDbType.VarChar, 60);
            command.Parameters.Add("@item", SqlDbType.Image);
            MemoryStream content;

            using (ZipFile zip = Zipping.OpenMem("Content.PatEd.zip"))
            {
                foreach (PatEdLeaflet item in leafletUpdate)
                {
                    // Called with an empty old path, which UpdateCategory handles node by node
                    // top-down, so each category on the leaflet's path goes through the
                    // UpdateCategory script before the leaflet is written.
                    UpdateCategory(conn, "", item.Path);

                    String sqlCategory = this.BuildSqlCategoryPath(sqlSelectCategory, "", item.Path, item.Name);
                    String sqlLeaflet = this.BuildSqlCategoryPath(sqlSelectLeaflet, ")", item.Path, item.Name);
                    String sqlLeafletUpdate = String.Format(sqlUpdateLeaflet, sqlCategory, sqlLeaflet);

                    if (sqlLeafletUpdate.Length > 10)
                    {
                        command.CommandText = sqlLeafletUpdate;

                        content = Zipping.ExtractMem(zip, item.Filename, "");
                        if (content == null)
                        {
                            throw new Exception(String.Format("Update package is corrupt.\r\n\r\nPatient Education leaflet \"{0}\" is missing.", item.Filename));
                        }

                        content.Seek(0, SeekOrigin.Begin);
                        command.Parameters["@lealfetName"].Value = item.Name;
                        command.Parameters["@item"].Value = content.ToArray();
                        content.Close();

                        Func.LogWriteRaw("    " + item.Path + m_patEdSeparator + item.Name, LogName);
                        conn.ExecuteNonQuery(command);
                    }

                    UpdateProgress();
                }
            }
        }

        /// <summary>
        /// Walks the tree below categoryPath. It queries the direct children by name and recurses
        /// into each child, then deletes that child's leaflets and the child row. The category at
        /// categoryPath itself is left for the caller. Recursion ends at a category whose child
        /// query returns no rows.
        /// </summary>
        private void DeleteCategory(SQL conn, String sqlDeleteCategory, String sqlDeleteCategoryLeaflets, String sqlSelectSubcategories, String categoryPath)
        {
            String deleteSql = "";
            String deleteMoreSql = "";

            String sql = BuildSqlCategoryPath(sqlSelectSubcategories, ")", categoryPath);
            // The first column of each row is the child's category_name, which is appended with
            // the separator to form the child's path.
            DataSet ds = conn.GetDataSet(sql, "SubCategories");

            foreach (DataRow row in ds.Tables[0].Rows)
            {
                DeleteCategory(conn, sqlDeleteCategory, sqlDeleteCategoryLeaflets, sqlSelectSubcategories, categoryPath + m_patEdSeparator + row[0]);

                deleteSql = BuildSqlCategoryPath(sqlDeleteCategory, "", categoryPath + m_patEdSeparator + row[0]);
                deleteMoreSql = BuildSqlCategoryPath(sqlDeleteCategoryLeaflets, ")", categoryPath + m_patEdSeparator + row[0]);
                if (deleteMoreSql.Length > 0)
                {
                    conn.ExecuteNonQuery(deleteMoreSql);
                }

                if (deleteSql.Length > 0)
                {
                    Func.LogWriteRaw("    " + categoryPath + m_patEdSeparator + row[0] + "    (Removing, including leaflets)", LogName);
                    conn.ExecuteNonQuery(deleteSql);
                }
            }
        }

        private void UpdateCategory(SQL conn, String oldPath, String newPath)
        {
            String[] seps = new String[] { m_patEdSeparator };
            String sqlCheckOldPath = "select top 1 pated_category_id from md_pated_category where category_name = '{0}'";
            String sqlCheckNewPath = "select top 1 category_id from md_pated_category where category_name = '{0}'";
            String sqlUpdateCategory = EmbeddedData.ResourceRead("Scripts.UpdateCategory.sql", true);
            Int32 i = 0;
            String sql = "";
            String sqlPathOld = "";
            String sqlPathNew = "";
            String sqlParentPath = "";
            String sqlPatedCategoryId = "";

            if (oldPath.Length > 0 && newPath.Length == 0)
            {
                newPath = oldPath;
                oldPath = String.Empty;
            }

            String[] fromPaths = oldPath.Split(seps, StringSplitOptions.RemoveEmptyEntries);
            String[] toPaths = newPath.Split(seps, StringSplitOptions.RemoveEmptyEntries);

            if (fromPaths.Length == 0 && toPaths.Length > 0)
            {
                // No previous path, separate new path into it's entries and insert all from top-down.
                SqlCommand cmd = new SqlCommand();
                cmd.Parameters.Add("@categoryName", SqlDbType.VarChar, 60);

                sqlParentPath = "";
                foreach (String nodeName in toPaths)
                {
                    sqlPathOld = this.BuildSqlCategoryPath(sqlCheckNewPath, "", sqlParentPath);
                    sqlParentPath += m_patEdSeparator + nodeName;
                    sqlPathNew = this.BuildSqlCategoryPath(sqlCheckNewPath, "", sqlParentPath);
                    sqlPatedCategoryId = this.BuildSqlCategoryPath(sqlCheckOldPath, "", sqlParentPath);

                    sql = String.Format(sqlUpdateCategory, sqlPathOld, sqlPathNew, sqlPatedCategoryId);
                    cmd.CommandText = sql;
                    cmd.Parameters["@categoryName"].Value = nodeName;
                    conn.ExecuteNonQuery(cmd);
                }
            }
            else if (fromPaths.Length > 0 && toPaths.Length > 0 && fromPaths.Length <= toPaths.Length)
            {
                // We have both an old path and a new path. We only want to update last next path node
                // because this is called from the tree and the tree only does one node at a time and
                // we have a situation where the tree may rename to a new name then put in a second rename
                // to put it onto a new path altogether.
                // Make sure every sub-node from the new path exists in the old path.
                SqlCommand cmd = new SqlCommand();
                cmd.Parameters.Add("@categoryName", SqlDbType.VarChar, 60);

                sqlParentPath = "";
                i = 0;
                foreach (String nodeName in toPaths)
                {
                    sqlPathOld = this.BuildSqlCategoryPath(sqlCheckNewPath, "", sqlParentPath);
                    // While the old path still has a node at this depth, the existing node is
                    // looked up by its old name; past the end of the old path, by the new name.
                    // Example: for old A\\B and new A\\C\\D, depth 0 finds A and names it A, depth
                    // 1 finds \\A\\B and names it C, and depth 2 looks for \\A\\C\\D under the
                    // renamed parent and names it D.
                    sqlPathNew = this.BuildSqlCategoryPath(sqlCheckNewPath, "", sqlParentPath + m_patEdSeparator + ((i >= fromPaths.Length) ? nodeName : fromPaths.GetValue(i)));
                    sqlPatedCategoryId = this.BuildSqlCategoryPath(sqlCheckOldPath, "", sqlParentPath + m_patEdSeparator + ((i >= fromPaths.Length) ? nodeName : fromPaths.GetValue(i)));

                    sql = String.Format(sqlUpdateCategory, sqlPathOld, sqlPathNew, sqlPatedCategoryId);
                    cmd.CommandText = sql;
                    cmd.Parameters["@categoryName"].Value = nodeName;
                    conn.ExecuteNonQuery(cmd);

                    // The parent path is built from the new names, so each node's rename must
                    // already be in the database before the next depth looks up its parent.
                    sqlParentPath += m_patEdSeparator + nodeName;
                    i++;
                }
            }
        }

        /// <summary>
        /// Same as the four-argument form with an empty leaflet name, so a {1} in the statement
        /// becomes ''.
        /// </summary>
        private String BuildSqlCategoryPath(String sqlStatement, String extraClosingBrackets, String categoryPath)
        {
            return BuildSqlCategoryPath(sqlStatement, extraClosingBrackets, categoryPath, "");
        }

        /// <summary>
        /// Fills {0} with the last path node and {1} with the leaflet name. It then wraps each
        /// ancestor, from nearest to root, into a nested "parent_id in (select ... category_name =
        /// ..." condition and ends with "and parent_id = 0" for the root. Finally it closes one
        /// bracket per ancestor plus extraClosingBrackets. Example for A\\B\\C: ... category_name =
        /// 'C' and parent_id in (select ... = 'B' and parent_id in (select ... = 'A' and parent_id
        /// = 0)) followed by the extras. Quotes in names are doubled.
        /// </summary>
        private String BuildSqlCategoryPath(String sqlStatement, String extraClosingBrackets, String categoryPath, String leafletName)
        {
            String[] seps = new String[] { m_patEdSeparator };
            String sql = "";
            // A parent_id of 0 marks a root category, so every lookup is anchored at the top of
            // the tree.
            String extraCondition = " and parent_id = 0";
            String extraConditionInnerMost = " and parent_id in (select category_id from md_pated_category where category_name = '{0}'";
            String[] paths = categoryPath.Split(seps, StringSplitOptions.RemoveEmptyEntries);
            String closingBrackets = extraClosingBrackets;

            if (paths.Length == 1)
            {
                sql = String.Format(sqlStatement, paths[0].Replace("'", "''"), leafletName.Replace("'", "''"));
            }
            else if (paths.Length > 1)
            {
                for (Int32 i = paths.Length; i > 0; i--)
                {
                    if (i == paths.Length)
                    {
                        sql = String.Format(sqlStatement, paths[i - 1].Replace("'", "''"), leafletName.Replace("'", "''"));
                    }
                    else
                    {
                        sql += String.Format(extraConditionInnerMost, paths[i - 1].Replace("'", "''"));
                        closingBrackets += ")";
                    }
                }
            }
            else
            {
                // An empty path still yields a statement, matching category_name = '' at the root;
                // UpdateCategory uses this as the parent lookup for a top-level node.
                sql = String.Format(sqlStatement, "", leafletName.Replace("'", "''"));
            }

            sql += extraCondition;
            sql += closingBrackets;

            return sql;
        }

        /// <summary>
        /// Delete elements need a path; update elements need a path and may carry newpath, which is
        /// read only when the attribute is present.
        /// </summary>
        private PatEdCategory[] GetItemsFromPatEdCategoryXml(PatEdXmlNode node)
        {
            List<PatEdCategory> items = new List<PatEdCategory>();
            XmlDocument xml = new XmlDocument();
            xml.Load(EmbeddedData.ResourceOpen("Content.PatEd.xml", true));
            XmlNodeList xmlCategories = xml.SelectNodes("PatEd/" + node.ToString());

            foreach (XmlNode item in xmlCategories)
            {
                if (node == PatEdXmlNode.DeleteCategory)
                {
                    items.Add(new PatEdCategory(item.Attributes["path"].Value));
                }
                else if (node == PatEdXmlNode.UpdateCategory)
                {
                    if (item.Attributes["newpath"] == null)
                    {
                        items.Add(new PatEdCategory(item.Attributes["path"].Value));
                    }
                    else
                    {
                        items.Add(new PatEdCategory(item.Attributes["path"].Value, item.Attributes["newpath"].Value));
                    }
                }
            }

            return items.ToArray();
        }

        /// <summary>
        /// Delete elements need path and name; update elements also need filename, the entry name
        /// in the embedded PatEd archive.
        /// </summary>
        private PatEdLeaflet[] GetItemsFromPatEdLeafletXml(PatEdXmlNode node)
        {
            List<PatEdLeaflet> items = new List<PatEdLeaflet>();
            XmlDocument xml = new XmlDocument();
            xml.Load(EmbeddedData.ResourceOpen("Content.PatEd.xml", true));
            XmlNodeList xmlLeaflets = xml.SelectNodes("PatEd/" + node.ToString());

            foreach (XmlNode item in xmlLeaflets)
            {
                if (node == PatEdXmlNode.DeleteLeaflet)
                {
                    items.Add(new PatEdLeaflet(
                        item.Attributes["path"].Value,
                        item.Attributes["name"].Value));
                }
                else if (node == PatEdXmlNode.UpdateLeaflet)
                {
                    items.Add(new PatEdLeaflet(
                        item.Attributes["path"].Value,
                        item.Attributes["name"].Value,
                        item.Attributes["filename"].Value));
                }
            }

            return items.ToArray();
        }

        /// <summary>
        /// Member names are used as XML element names through ToString, so renaming a member
        /// changes which elements under Content are read.
        /// </summary>
        private enum ContentXmlNode
        {
            DeleteCmi,
            DeletePi,
            DeletePiImage,
        }

        /// <summary>
        /// Member names select elements under LetterTemplates; a delete element is read with fewer
        /// attributes than an update element.
        /// </summary>
        private enum LetterTemplatesXmlNode
        {
            UpdateTemplate,
            DeleteTemplate,
        }

        /// <summary>
        /// Member names select elements under PatEd; the category reader uses the first two and the
        /// leaflet reader the last two.
        /// </summary>
        private enum PatEdXmlNode
        {
            DeleteCategory,
            UpdateCategory,
            DeleteLeaflet,
            UpdateLeaflet,
        }

        /// <summary>
        /// Member names select elements under PdfTemplates; a delete element needs only packageid.
        /// </summary>
        private enum PdfTemplatesXmlNode
        {
            UpdateTemplate,
            DeleteTemplate,
        }
    }
}
