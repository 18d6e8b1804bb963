/*
 * Runs one numbered support script, looked up by id in an embedded XML list, against a clinical
 * database and reports its output to the user. DoWork loads that entry and the embedded core
 * scripts. An entry with no SQL only fires event classes. Otherwise DoWork opens a connection and
 * runs the core scripts, any pre-event scripts, the support script and any post-event scripts in
 * that order. Server messages on that connection go through connection_InfoMessage into two
 * buffers, one for the log and one filtered for the user. The finally block runs cleanup scripts
 * on any opened connection, optionally empties the temp folders and flushes the log buffer before
 * WorkCompleted builds the final message.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace Evmelix.Update
{
	public class ProgressSupportScript : ProgressBase
	{
		#region Class Variables

		private System.ComponentModel.IContainer components;
		private StringBuilder _connectionOutput = new StringBuilder();
		/// <summary>
		/// Same text as _connectionOutput minus lines starting with four asterisks; this is what
		/// the final message box shows.
		/// </summary>
		private StringBuilder _connectionOutputToUser = new StringBuilder();

		private int _totalRecordCount;

		private string _server;
		private string _clinicalDatabase;
		private int _supportScript;
		private string _supportScriptName;

		#endregion

		#region Constructors

		public ProgressSupportScript(int supportScript)
			: base(false)
		{
			InitializeComponent();

			LogName = "EvmelixSupportScript";

			_supportScript = supportScript;
		}

		public ProgressSupportScript(int supportScript, string server, string clinicalDatabase)
			: this(supportScript)
		{
			_server = server;
			_clinicalDatabase = clinicalDatabase;
		}

		#endregion

		#region Overrides

		#region DoWork

		/// <summary>
		/// Performs the task of the thread.
		/// </summary>
		/// <remarks>
		/// Set the thread's start position to this function and call thread.start.
		/// </remarks>
		protected override void DoWork()
		{
			Configuration config = null;
			SQL sql = null;

			// Prepared before the try block so the finally block has the cleanup ready for any
			// opened connection, even when compiling the other scripts fails.
			ScriptItem[] cleanUpScripts = Data.PrepareScript(new ScriptItem("CleanupCoreScripts", EmbeddedData.ResourceRead("Support.CleanupCoreScripts.sql", true)), "CleanupCoreScripts");

			bool clearTempFolder = false;

			// Passed to every event class fired. It always holds LogName, but "config" is added
			// only on the database branch, so events fired for an entry without SQL never get it.
			Hashtable additionalParameters = new Hashtable();
			additionalParameters.Add("LogName", LogName);

			try
			{
				Func.Trace(string.Format("Support Script: {0}, Server: {1}, Clinical Database: {2}", _supportScript, _server, _clinicalDatabase));

				ScriptItem[] supportScripts = CompileScripts("Support.SupportScripts.zip", _supportScript);

				if (supportScripts == null || supportScripts.Length < 1)
					throw new Exception(string.Format("Invalid support script \"{0}\" specified.", _supportScript));

				ScriptItem[] coreScripts = CompileScripts("Support.CoreScripts.zip");

				// Tag holds the clearTempFolder attribute as an int, so only 1 enables clearing.
				// It is read before the id-0 check, so even id 0 can empty the temp folders in the
				// finally block.
				clearTempFolder = supportScripts[0].Tag.ToString() == "1";

				if (_supportScript == 0)
				{
					m_result = 0;
				}
				else
				{
					_supportScriptName = supportScripts[0].Name;

					string currentTaskHeading = string.Format("Applying Support Script \"{0}\"...", _supportScriptName);

					StringBuilder sb = new StringBuilder();
					sb.Append(Func.LogSystemDetailsText());
					sb.Append(Environment.NewLine);
					sb.Append(string.Format("Executing Support Script {0} \"{1}\"", _supportScript, _supportScriptName));
					Func.LogWrite(sb.ToString(), true, LogName);
					Func.LogWriteRaw("", LogName);

					UpdateCurrentTask("Preparing update...");

					// An entry without SQL fires only its pre-event and then its post-event class,
					// and no connection is opened.
					if (string.IsNullOrEmpty(supportScripts[0].Script))
					{
						UpdateCurrentTaskHeading(string.Format("Process {0}", _supportScriptName));

						Func.LogWriteRaw(string.Format("Process {0}", _supportScriptName), LogName);

						if (!string.IsNullOrEmpty(supportScripts[0].PreEvent))
						{
							UpdateCurrentTask("  Processing...");
							Func.LogWriteRaw(string.Format("  Processing event: {0}", supportScripts[0].PreEvent), LogName);

							// The name is resolved as a class in this namespace in the executing
							// assembly. An unknown name makes CreateInstance return null, so Fire
							// throws and the outer catch records the failure.
							ISupportScriptEvent supportScriptEvent = (ISupportScriptEvent)Assembly.GetExecutingAssembly().CreateInstance(MethodBase.GetCurrentMethod().DeclaringType.Namespace + "." + supportScripts[0].PreEvent);
							ConnectionOutputAppend(supportScriptEvent.Fire(additionalParameters));
						}
						if (!string.IsNullOrEmpty(supportScripts[0].PostEvent))
						{
							UpdateCurrentTask("  Processing...");
							Func.LogWriteRaw(string.Format("  Processing event: {0}", supportScripts[0].PostEvent), LogName);

							ISupportScriptEvent supportScriptEvent = (ISupportScriptEvent)Assembly.GetExecutingAssembly().CreateInstance(MethodBase.GetCurrentMethod().DeclaringType.Namespace + "." + supportScripts[0].PostEvent);
							ConnectionOutputAppend(supportScriptEvent.Fire(additionalParameters));
						}
						m_result = 0;
					}
					else
					{
						// Without a server from the caller, the user picks one in a dialog;
						// leaving it without a choice gives a null config.
						if (string.IsNullOrEmpty(_server))
						{
							SelectConfiguration selectConfiguration = new SelectConfiguration();
							selectConfiguration.ShowDialog(this);
							config = selectConfiguration.SelectedConfiguration;
						}
						else
							config = new Configuration("", _server, _clinicalDatabase, "");

						if (config == null)
						{
							Func.LogWriteRaw(@"No configuration selected.");
							return;
						}

						additionalParameters.Add("config", config);

						// With five core scripts, for example, 7 is passed as the step count.
						_totalRecordCount = coreScripts.Length + 2;
						SetProgressSteps(_totalRecordCount);
						UpdateCurrentTaskHeading(config.Server + "." + config.Database);
						UpdateCurrentTask(@"Applying core support scripts...");
						Func.LogWriteRaw(string.Format(@"  Applying core support scripts on {0}.{1}", config.Server, config.Database), LogName);

						ScriptItem[] preEventScripts = null;

						if (!string.IsNullOrEmpty(supportScripts[0].PreEvent))
						{
							// A pre-event ending in .sql (case ignored) names SQL run on the
							// connection after the core scripts. Any other value names an event
							// class fired right away, before the connection opens.
							if (supportScripts[0].PreEvent.EndsWith(".sql", true, CultureInfo.CurrentCulture))
							{
								preEventScripts = CompileScripts("Support.SupportScriptEventScripts.zip", _supportScript, ScriptNameType.PreEventName);

								if (preEventScripts == null || preEventScripts.Length < 1)
									throw new Exception(string.Format("Invalid support pre-event script \"{0}\" specified.", _supportScript));
							}
							else
							{
								UpdateCurrentTask("  Processing...");
								Func.LogWriteRaw(string.Format("  Processing event: {0}", supportScripts[0].PreEvent), LogName);

								ISupportScriptEvent supportScriptEvent = (ISupportScriptEvent)Assembly.GetExecutingAssembly().CreateInstance(MethodBase.GetCurrentMethod().DeclaringType.Namespace + "." + supportScripts[0].PreEvent);
								ConnectionOutputAppend(supportScriptEvent.Fire(additionalParameters));
							}
						}
						ScriptItem[] postEventScripts = null;
						// Only .sql post-events are compiled here; a class post-event leaves
						// postEventScripts null and is fired after all scripts have run.
						if (!string.IsNullOrEmpty(supportScripts[0].PostEvent) && supportScripts[0].PostEvent.EndsWith(".sql", true, CultureInfo.CurrentCulture))
						{
							postEventScripts = CompileScripts("Support.SupportScriptEventScripts.zip", _supportScript, ScriptNameType.PostEventName);

							if (postEventScripts == null || postEventScripts.Length < 1)
								throw new Exception(string.Format("Invalid support post-event script \"{0}\" specified.", _supportScript));
						}

						sql = new SQL(config.Server, config.Database, LogName);
						sql.CreateConnection();
						// Subscribed before any script runs so informational messages, such as
						// PRINT output, from every script reach the output buffers.
						sql.connection.InfoMessage += new SqlInfoMessageEventHandler(connection_InfoMessage);
						FreeupConnectionResources(sql);

						ExecuteScripts(sql, coreScripts, currentTaskHeading);

						if (preEventScripts != null)
							ExecuteScripts(sql, preEventScripts, currentTaskHeading);

						ExecuteScripts(sql, supportScripts, currentTaskHeading);

						if (postEventScripts != null)
							ExecuteScripts(sql, postEventScripts, currentTaskHeading);

						if (!string.IsNullOrEmpty(supportScripts[0].PostEvent) && postEventScripts == null)
						{
							UpdateCurrentTask("  Processing...");
							Func.LogWriteRaw(string.Format("  Processing event: {0}", supportScripts[0].PostEvent), LogName);

							ISupportScriptEvent supportScriptEvent = (ISupportScriptEvent)Assembly.GetExecutingAssembly().CreateInstance(MethodBase.GetCurrentMethod().DeclaringType.Namespace + "." + supportScripts[0].PostEvent);
							ConnectionOutputAppend(supportScriptEvent.Fire(additionalParameters));
						}

						FreeupConnectionResources(sql);
						m_result = 0;
					}
				}
			}
			catch (Exception ex)
			{
				Func.Trace(Func.LogGetErrorText(ex));
				TimerEnabled(false);
				m_result = 1;
				ErrorAndLog(ex, LogName);
			}
			finally
			{
				TimerEnabled(false);

				// sql is set only once a connection exists, so cleanup runs whenever scripts may
				// have been applied, on success and failure alike, and config is then not null.
				if (sql != null)
				{
					UpdateCurrentTask(@"Cleaning up core support scripts...");
					Func.LogWriteRaw(string.Format("{0}  Cleanup core support scripts on {1}.{2}", Environment.NewLine, config.Server, config.Database), LogName);
					ExecuteScripts(sql, cleanUpScripts, "Cleanup core support scripts...");

					sql.CloseConnection();
				}

				// Each folder is cleared in its own try, so a failure on the user's folder still
				// lets the machine-wide one be cleared; errors join the output shown to the user.
				if (clearTempFolder)
				{
					UpdateCurrentTask("Clearing Windows temporary file folder...");

					try
					{
						string currentUserTemp = Path.GetTempPath();
						ConnectionOutputAppend(@"Clearing this user's Windows temporary file folder """ + currentUserTemp + @""".");
						Func.DeleteFolderContents(currentUserTemp);
					}
					catch (Exception ex)
					{
						ConnectionOutputAppend(Func.LogGetErrorText(ex));
					}

					try
					{
						// Reads the machine-level "temp" variable, which may differ from the
						// per-user path above; a missing or empty value skips this step.
						string systemTemp = Environment.GetEnvironmentVariable("temp", EnvironmentVariableTarget.Machine);

						if (!string.IsNullOrEmpty(systemTemp))
						{
							ConnectionOutputAppend(@"Clearing this system's Windows temporary file folder """ + systemTemp + @""".");
							Func.DeleteFolderContents(systemTemp);
						}
					}
					catch (Exception ex)
					{
						ConnectionOutputAppend(ex.Message);
					}
				}

				ConnectionOutputToLog();
				Func.LogWriteRaw("", LogName);

				// After a failure the error stays shown.
				if (m_result == 0)
					UpdateCurrentTask(@"Support Script application successful.");

				config = null;
			}
		}

		/// <summary>
		/// Removes the fixed DBCC closing sentence from each message and collapses the blank lines
		/// this leaves before buffering it.
		/// </summary>
		private void connection_InfoMessage(object sender, SqlInfoMessageEventArgs e)
		{
			string dbccCleanup = @"DBCC execution completed. If DBCC printed error messages, contact your system administrator.";
			string output = e.Message.Replace(dbccCleanup, "");

			// Repeated because one Replace pass only shortens runs: three line breaks become two
			// after one pass and one after the next.
			while (output.Contains(Environment.NewLine + Environment.NewLine))
				output = output.Replace(Environment.NewLine + Environment.NewLine, Environment.NewLine);

			ConnectionOutputAppend(output);
		}

		/// <summary>
		/// Output connection text to log.
		/// </summary>
		private void ConnectionOutputToLog()
		{
			if (_connectionOutput.Length > 0)
			{
				Func.LogWriteRaw(Environment.NewLine, LogName);
				Func.LogWriteRaw(@"SQL OUTPUT:", LogName);
				Func.LogWriteRaw(@"===========", LogName);
				Func.LogWriteRaw(_connectionOutput.ToString().Trim(), LogName);
			}
		}

		/// <summary>
		/// Every call adds the whole text to the log buffer but only lines not starting with "****"
		/// to the user buffer, so such lines reach the log alone.
		/// </summary>
		private void ConnectionOutputAppend(string outputText)
		{
			_connectionOutput.AppendLine(outputText);

			using (StringReader sr = new StringReader(outputText))
			{
				string line;
				while ((line = sr.ReadLine()) != null)
				{
					if (!line.StartsWith(@"****"))
					{
						_connectionOutputToUser.AppendLine(line);
					}
				}
			}
		}

		/// <summary>
		/// Called when the thread has completed the task it was started for.
		/// </summary>
		protected override void WorkCompleted()
		{
			// The prefix is empty when no script name was set, as for id 0 or a failure before the
			// entry was read.
			string completedText = string.IsNullOrEmpty(_supportScriptName) ? "" : @"Script: " + _supportScript + @" - " + _supportScriptName + Environment.NewLine;
			string failedText = @"Update failed after " + TimeElapsed + @".";
			string successText = @"Update successful after " + TimeElapsed + @".";
			string info = @"Execution time was " + TimeElapsed + @".";

			if (m_result == 0)
			{
				// On success with no output, the plain success text is used. With output, the
				// elapsed time is added unless the output begins with "Database updated
				// successfully", which then carries the message itself.
				if (_connectionOutput.Length < 1)
					completedText += successText;
				else if (!_connectionOutput.ToString().StartsWith(@"Database updated successfully"))
					completedText += info;
			}
			else
				completedText += failedText;

			// Logged before the user output is appended, since ConnectionOutputToLog has already
			// logged that output.
			Func.LogWrite(completedText, false, LogName);

			if (_connectionOutputToUser.Length > 0)
				completedText += Environment.NewLine + Environment.NewLine + _connectionOutputToUser.ToString().Trim();

			if (m_result == 0)
				InfoBox(completedText, @" - Completed");
			else
				WarningBox(completedText, @" - Completed");
		}

		#endregion
		#region GetScriptSettingsFromXml

		protected override ScriptItem GetScriptSettingsFromXml(int supportScript, string scriptZip)
		{
			XmlDocument xmlDoc = new XmlDocument();
			// With no resolver, external references in the embedded XML are not fetched while
			// loading.
			xmlDoc.XmlResolver = null;
			xmlDoc.Load(EmbeddedData.ResourceOpen("Support.SupportScripts.xml", true));
			XmlNode node = xmlDoc.SelectSingleNode(string.Format("SupportScripts/SupportScript[@id='{0}']", supportScript));

			if (node == null)
				return null;

			// Name, script, id, clearTempFolder, preEvent and postEvent must all be present on the
			// element, because a missing attribute indexes to null and its Value access throws.
			return new ScriptItem(node.Attributes["name"].Value, node.Attributes["script"].Value)
			{
				Id = Convert.ToInt32(node.Attributes[@"id"].Value),
				Tag = Convert.ToInt32(node.Attributes[@"clearTempFolder"].Value),
				PreEvent = node.Attributes[@"preEvent"].Value,
				PostEvent = node.Attributes[@"postEvent"].Value
			};
		}

		#endregion

		#endregion

		#region Designer

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ProgressSupportScript));
			this.SuspendLayout();
			// 
			// ProgressSupportScript
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.ClientSize = new System.Drawing.Size(394, 154);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "ProgressSupportScript";
			this.Text = "EVMELIX Support Script";
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion

		#endregion
    }
}
