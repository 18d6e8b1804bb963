/*
 * Checks each configuration returned by Data.GetConfigurations for rows that still lack a
 * subfolder, then runs the subfolder migration procedure on each database that has some, one after
 * another, on a worker thread. A form timer meanwhile polls the remaining count to move the
 * progress bar. DoWork's first pass keeps only databases at DMS version 1 or higher with a count
 * above zero and adds their counts into the progress total. In the second pass _currentServer
 * names the database being migrated, and the timer tick reads it and writes fresh counts into
 * _serverCounts under a lock that DoWork also takes. WorkCompleted reports the outcome from
 * m_result.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;

namespace Evmelix.Update
{
	public class ProgressMigration : ProgressBase
	{
		#region Class Variables

		private string _server;
		private string _clinicalDatabase;
		private string _dmsDatabase;
		private Configuration _currentServer;

		/// <summary>
		/// Counts md rows joined to mafile whose subfolder is null or empty; the same query serves
		/// the first count and every timer poll, so the number falls as the procedure fills
		/// subfolders in.
		/// </summary>
		private string _sqlUspDmsMigrateSubfoldersCount = "select count(maf.itemid) from md m inner join mafile maf on m.itemid = maf.itemid\r\n\t\t            where isnull(maf.subfolder, '') = ''";

		/// <summary>
		/// Sum of the first-pass counts; it stays fixed afterwards and is the total the progress
		/// position is measured against.
		/// </summary>
		private int _totalRecordCount;
		private List<Configuration> _uspDmsMigrateSubfoldersServers = new List<Configuration>();
		/// <summary>
		/// Remaining rows per database being migrated; the timer tick also writes it, so after the
		/// first pass it is read and written only under a lock on this dictionary.
		/// </summary>
		private Dictionary<Configuration, int> _serverCounts = new Dictionary<Configuration, int>();
		private bool _minimised = true;
		#endregion
		#region Constructors

		public ProgressMigration(bool silent, bool minimise)
			: base(silent)
		{
			InitializeComponent();
			LogName = @"EvmelixDatabasePostUpdate";
			_minimised = minimise;
		}

		public ProgressMigration(bool silent, bool minimise, string server, string clinicalDatabase, string dmsDatabase)
			: this(silent, minimise)
		{
			_server = server;
			_clinicalDatabase = clinicalDatabase;
			_dmsDatabase = dmsDatabase;
		}
		#endregion
		/// <summary>
		/// Performs the task of the thread.
		/// </summary>
		/// <remarks>
		/// Set the thread's start position to this function and call thread.start.
		/// </remarks>
		protected override void DoWork()
		{
			SQL sqlDms = null;

			try
			{
				StringBuilder sb = new StringBuilder();
				sb.Append(Func.LogSystemDetailsText());
				sb.Append(Environment.NewLine);
				sb.Append("Beginning database update.");
				Func.LogWrite(sb.ToString(), true, LogName);
				Func.LogWriteRaw("", LogName);

				UpdateCurrentTask("Preparing update...");
				List<Configuration> servers = Data.GetConfigurations(_server, _clinicalDatabase, _dmsDatabase);
				// The form belongs to the UI thread, so it is minimised there.
				if (_minimised)
					this.Invoke(new delegateVoid(delegate { WindowState = FormWindowState.Minimized; }));

				foreach (Configuration config in servers)
				{
					UpdateCurrentTaskHeading(config.Server + "." + config.DmsDatabase);
					Func.LogWriteRaw(@"Checking " + config.Server + "." + config.DmsDatabase, LogName);
					sqlDms = new SQL(config.Server, config.DmsDatabase, LogName);
					sqlDms.CreateConnection();
					int dmsVersion = Convert.ToInt32((sqlDms.GetDmsVersion()));
					// Databases below version 1 are logged and skipped, so they never enter the
					// migration list or the progress total.
					if (dmsVersion >= 1)
					{
						int count = Convert.ToInt32(sqlDms.ExecuteScalar(_sqlUspDmsMigrateSubfoldersCount));
						if (count > 0)
						{
							Func.LogWriteRaw(string.Format(@"  {0} records to process.", count), LogName);
							_uspDmsMigrateSubfoldersServers.Add(config);
							_serverCounts.Add(config, count);
							_totalRecordCount += count;
						}
						else
							Func.LogWriteRaw(@"  No records to process.", LogName);
					}
					else
						Func.LogWriteRaw(@"  DMS version is not compatible for update. Requires DMS 1 or higher.", LogName);
					sqlDms.CloseConnection();
				}

				// With counts of 600 and 400 from two databases, 1000 is passed here, and the tick
				// later reports positions against it.
				SetProgressSteps(_totalRecordCount);

				// Started through Invoke, since a Windows Forms timer belongs to the form's thread
				// and raises Tick there.
				if (this.InvokeRequired)
					this.Invoke(new delegateVoid(progressTimer.Start));

				bool isError = false;
				foreach (Configuration db in _uspDmsMigrateSubfoldersServers)
				{
					UpdateCurrentTaskHeading(db.Server + "." + db.DmsDatabase);
					UpdateCurrentTask("Restructuring correspondence storage into subfolders...\r\n\r\nYou may use Medical Director / PracSoft whilst this is happening.");
					Func.LogWriteRaw(@"Updating " + db.Server + "." + db.DmsDatabase + "\r\nRestructuring correspondence storage into subfolders...", LogName);

					// Set before the procedure runs so the tick polls this database; it is cleared
					// again only together with zeroing its count.
					_currentServer = db;
					sqlDms = new SQL(db.Server, db.DmsDatabase, LogName);
					sqlDms.CreateConnection();
					FreeupConnectionResources(sqlDms);

					try
					{
						// A scalar result above zero marks the run as failed. An exception is
						// logged and marks it failed too, and the loop moves on, so the remaining
						// databases are still migrated.
						isError |= Convert.ToInt32(sqlDms.ExecuteScalar(@"exec usp_DMS_MigrateSubfolders")) > 0;
					}
					catch (Exception ex)
					{
						isError = true;
						Func.LogWriteRaw(Func.LogGetErrorText(@"Failed processing " + db.Server + "." + db.DmsDatabase, ex), LogName);
					}
					// Zeroing the count gives this database its full share of progress, even if
					// the last poll came before the procedure finished. The lock keeps a late
					// poll from writing over it.
					lock (_serverCounts)
					{
						_serverCounts[db] = 0;
						_currentServer = null;
					}

					FreeupConnectionResources(sqlDms);
					sqlDms.CloseConnection();
				}
				// Turning the collected flag into an exception routes it through the outer catch,
				// which sets m_result to 1 and logs the message.
				if (isError)
					throw new Exception(@"An error occurred while migrating the DMS. Please see the log for more information.");

				m_result = 0;
				UpdateCurrentTask("Database update successful.");
			}
			catch (Exception ex)
			{
				_currentServer = null;
				progressTimer.Enabled = false;
				TimerEnabled(false);
				m_result = 1;
				ErrorAndLog(ex, LogName);
			}
			finally
			{
				// Clearing _currentServer and disabling the timer here stops further polls whether
				// the run ended normally or by exception.
				_currentServer = null;
				progressTimer.Enabled = false;
				TimerEnabled(false);
				if (sqlDms != null)
					sqlDms.CloseConnection();
				Func.LogWriteRaw("", LogName);
			}
		}

		/// <summary>
		/// Called when the thread has completed the task it was started for.
		/// </summary>
		protected override void WorkCompleted()
		{
			string completedText;
			string failedText = "Database update failed after " + TimeElapsed + ".";
			// The number counts the databases that had rows to migrate, not all databases checked.
			string successText = _uspDmsMigrateSubfoldersServers.Count + " database(s) updated successfully after " + TimeElapsed + ".";
			completedText = m_result == 0 ? successText : failedText;
			Func.LogWrite(completedText, false, LogName);

			if (m_result == 0)
				InfoBox(completedText);
			else
				WarningBox(completedText);
		}

		/// <summary>
		/// Runs every 2000 ms on the form's thread while the timer is enabled. With a total of
		/// 1000, A at 600 and B at 400, a poll during A that returns 250 leaves 250 + 400 = 650
		/// remaining, so the position becomes 350.
		/// </summary>
		private void progressTimer_Tick(object sender, EventArgs e)
		{
			SQL sql = null;
			try
			{
				// Read once into a local so the null check and the later comparison see the same
				// value even if DoWork clears the field in between.
				Configuration current = _currentServer;
				if (current != null)
				{
					sql = new SQL(SQL.Database.Previous, LogName);
					sql.CreateConnection();

					int count = Convert.ToInt32(sql.ExecuteScalar(_sqlUspDmsMigrateSubfoldersCount));

					// Stored only while that database is still being migrated.
					List<int> counts;
					lock (_serverCounts)
					{
						if (_currentServer == current)
							_serverCounts[current] = count;
						counts = new List<int>(_serverCounts.Values);
					}

					int remainingCount = 0;
					counts.ForEach(delegate(int x) { remainingCount += x; });

					UpdateProgressPosition(_totalRecordCount - remainingCount);
				}
			}
			catch
			{ }
			finally
			{
				if (sql != null)
					sql.CloseConnection();
			}
		}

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
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ProgressMigration));
			this.progressTimer = new System.Windows.Forms.Timer(this.components);
			this.SuspendLayout();
			// 
			// progressTimer
			// 
			this.progressTimer.Interval = 2000;
			this.progressTimer.Tick += new System.EventHandler(this.progressTimer_Tick);
			// 
			// ProgressMigration
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.ClientSize = new System.Drawing.Size(394, 154);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "ProgressMigration";
			this.Text = "EVMELIX Database Post Update";
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
		private System.ComponentModel.IContainer components;
		private Timer progressTimer;
		#endregion
	}
}
