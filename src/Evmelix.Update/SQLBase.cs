/*
 * Wraps one SQL Server connection: InitialiseConfiguration builds and tests an sa connection
 * string, then CreateConnection opens the shared connection and records its SPID. The general
 * command helpers attach that connection and the top of a per-instance transaction stack, and hand
 * failures to CheckForPermittedRetry, which either sleeps ten seconds for another attempt, up to
 * 120, or throws an exception from FormatErrorMessage after logging a full report. Maintenance
 * methods toggle single and multi user mode, rebuild indexes, change collation and shrink,
 * checking server state over separate master connections. Other helpers read dBase files over OLE
 * DB, manage option rows and render .NET values as SQL literals.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Data.OleDb;
using System.Security.Cryptography;

namespace Evmelix.Update
{
    /// <summary>
    /// Each instance owns its own connection, transaction stack, single-user flag, SPID and log
    /// name. The machine id cache in _machineId is static, so all instances and derived classes
    /// share it. A caller must initialise the configuration and then call CreateConnection before
    /// any command method, because those methods use the connection field directly.
    /// </summary>
    public abstract class SQLBase
    {
        #region Members

        /// <summary>
        /// The one connection every command helper runs on. It stays null until CreateConnection
        /// succeeds, and CloseConnection sets it back to null only when it was Open or Broken.
        /// </summary>
        internal SqlConnection connection { get; private set; }
        /// <summary>
        /// Records only this instance's own mode changes, not the server's state. SetSingleUserMode
        /// sets it after its ALTER succeeds, while SetMultiUserMode and a successful
        /// InitialiseConfiguration clear it. CheckForPermittedRetry reads it to decide whether
        /// ordinary commands may be retried at all.
        /// </summary>
        private Boolean InSingleUserMode { get; set; }
        /// <summary>
        /// Server process id of the main connection, filled by GetSqlSPID. CurrentlyConnected looks
        /// for this id in SysProcesses; it stays 0 when the lookup failed or no connection has been
        /// made.
        /// </summary>
        private int SqlSPID { get; set; }
        /// <summary>
        /// When null or empty, WriteToLog sends messages to Trace instead of a named log.
        /// </summary>
        private string LogName { get; set; }
        //
        protected virtual string ConnectionString { get; set; }
        /// <summary>
        /// Replaced only after a test connection has succeeded. Its Id, ConnectedServer and
        /// ConnectedDatabase are what InitialiseConfiguration compares to decide whether anything
        /// must be rebuilt.
        /// </summary>
        public virtual Configuration SqlConfiguration { get; protected set; }
        //
        public enum MachineRole
        {
            /// <summary>
            /// GetMachineRole maps the upper-cased registry text onto these members. Any text it
            /// does not list, including an empty one, becomes Standalone.
            /// </summary>
            Server,
            Workstation,
            Standalone,
            Mobility,
            ServerWithMobility
        }

        /// <summary>
        /// Used as a stack: BeginTransaction pushes, while CommitTransaction and
        /// RollbackTransaction pop the last entry. GetCurrentTransaction hands that last entry to
        /// every general command, so commands issued after a Begin run inside the innermost open
        /// transaction.
        /// </summary>
        private List<SqlTransaction> _transactions = new List<SqlTransaction>();
        private static bool _debugging = Debugger.IsAttached;
        //
        private const long CODE_PAGE_FLAG_OFFSET = 29L;
        /// <summary>
        /// Byte offsets into a dBase file header, together with CODE_PAGE_FLAG_OFFSET above.
        /// SetFlag reads and overwrites them; QueryAzdex and QueryDbf zero both bytes before
        /// opening the file and write the saved values back afterwards.
        /// </summary>
        private const long FILE_INFO_FLAG_OFFSET = 28L;
        /// <summary>
        /// Thrown when TestConnection returns false. Callers wrap it through FormatErrorMessage, so
        /// it reaches the user as the ERROR part of a "Failed connection" message.
        /// </summary>
        private const string _connectionError = "Failed connecting to the server. Please check your network connection.";
        //
        private const Int32 maxCommandAttempts = 120; // 120 x 10 seconds = 20 Mins
        /// <summary>
        /// Caps how many lines of command text and exception message go into each logged error
        /// report through Func.StringGetNthLines.
        /// </summary>
        private const Int32 sqlCommandTextLimitLines = 20; // Handy for viewing errors!
        //
        protected static Int32? _machineId;


        #endregion

        #region Constructors

        /// <summary>
        /// Each public constructor chains here first, so these defaults already hold if
        /// InitialiseConfiguration then throws.
        /// </summary>
        protected SQLBase()
        {
            this.connection = null;
            InSingleUserMode = false;
            LogName = null;
        }

        /// <summary>
        /// The server and database are looked up in the registry under configId. The log name is
        /// empty, so all logging from this instance goes to Trace.
        /// </summary>
        public SQLBase(string configId)
            : this()
        {
            InitialiseConfiguration(configId, "");
        }

        /// <summary>
        /// Same registry lookup as the one-argument form, but progress and error reports go to the
        /// named log.
        /// </summary>
        public SQLBase(string configId, string logName)
            : this()
        {
            InitialiseConfiguration(configId, logName);
        }

        /// <summary>
        /// Connects to an explicit server and database; the resulting Configuration gets an empty
        /// id.
        /// </summary>
        public SQLBase(string server, string database, string logName)
            : this()
        {
            InitialiseConfiguration(server, database, logName);
        }

        #endregion


        #region Configuration Initialisation

        /// <summary>
        /// If the registry gives an empty server or database, the four-argument overload does
        /// nothing. ConnectionString then stays unset, and a later CreateConnection fails its test.
        /// </summary>
        protected virtual void InitialiseConfiguration(string configId, string logName)
        {
            string server = Registry.GetServer(configId);
            string database = Registry.GetDatabase(configId);
            InitialiseConfiguration(configId, server, database, logName);
        }

        /// <summary>
        /// Routes to the core overload with an empty configuration id.
        /// </summary>
        protected virtual void InitialiseConfiguration(string server, string database, string logName)
        {
            InitialiseConfiguration("", server, database, logName);
        }

        /// <summary>
        /// The connection string is rebuilt only when the id, server or database differs from the
        /// current configuration, compared case-insensitively. For example, a second call with
        /// "SERVER1" after "server1", with the same id and database, does nothing, and even the log
        /// name is left as it was. The main connection field is never touched here, so a caller
        /// must run CreateConnection afterwards to use the new target.
        /// </summary>
        protected virtual void InitialiseConfiguration(string configId, string server, string database, string logName)
        {
            Trace.TraceInformation("Evmelix.Update.SQLBase.InitialiseConfiguration()"
                + " configId, server, database, logName: " + configId + ", " + server + ", " + database + ", " + logName);

            // An empty server or database silently skips all work without raising an error.
            if (!String.IsNullOrEmpty(server) && !String.IsNullOrEmpty(database))
            {
                // We only need to update if it's not the same id, server and database

                if (SqlConfiguration == null
                    || string.Compare(SqlConfiguration.Id, configId, true) != 0
                    || string.Compare(SqlConfiguration.ConnectedServer, server, true) != 0
                    || string.Compare(SqlConfiguration.ConnectedDatabase, database, true) != 0)
                {
                    // ConnectionString is assigned before the test runs. If the test fails, the
                    // new string stays in place while SqlConfiguration still describes the
                    // previous target.
                    try
                    {
                        SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();

                        builder.DataSource = server;
                        builder.InitialCatalog = database;
                        // Uses SQL Server authentication as sa rather than Windows authentication.
                        builder.UserID = "sa";
                        // The administrator password is a setting of the program's config file.
                        builder.Password = System.Configuration.ConfigurationManager.AppSettings["SaPassword"];
                        // With pooling off, closing a SqlConnection ends its server session
                        // instead of parking it in a pool. Without this, a closed connection could
                        // still count as a user of a database that is meant to be in single user
                        // mode.
                        builder.Pooling = false; // PTS 48166
                        // A ConnectTimeout of 0 lets the main connection wait without limit when
                        // opening. TestConnection and the master side connections override this
                        // with 60 seconds.
                        builder.ConnectTimeout = 0;

                        ConnectionString = builder.ToString();

                        // The test uses a separate connection that is closed again, so no session
                        // is left open on success.
                        if (!TestConnection())
                            throw new Exception(_connectionError);

                        // A new Configuration is built only after the test has passed.
                        SqlConfiguration = new Configuration(configId);
                        SqlConfiguration.ConnectedServer = server;
                        SqlConfiguration.ConnectedDatabase = database;
                        // Clears the static machine id cache, so the next GetMachineId queries the
                        // newly configured database. Because the cache is static, this also
                        // affects every other instance.
                        MachineIdReset();
                        this.InSingleUserMode = false;
                        LogName = logName;
                    }
                    catch (Exception exc)
                    {
                        Trace.TraceInformation("Evmelix.Update.SQLBase.InitialiseConfiguration() ERROR: " + Func.LogGetErrorText(exc));
                        // FormatErrorMessage writes the detailed report to the log and returns a
                        // short exception, which is thrown from here.
                        throw FormatErrorMessage("initialising configuration", exc, "");
                    }
                }
            }
        }

        /// <summary>
        /// Clearing SqlConfiguration forces the comparison in InitialiseConfiguration to fail, so
        /// the same id, server and database are rebuilt and tested again. This needs a
        /// configuration to exist first, because a null SqlConfiguration makes the first line
        /// throw. If the re-test fails, SqlConfiguration is left null.
        /// </summary>
        public void RefreshConfiguration()
        {
            string configId = SqlConfiguration.Id;
            string server = SqlConfiguration.ConnectedServer;
            string database = SqlConfiguration.ConnectedDatabase;
            SqlConfiguration = null;
            InitialiseConfiguration(configId, server, database, LogName);
        }

        /// <summary>
        /// Returns one Configuration per registry subkey under KeyConfigurations, in the order the
        /// subkeys are returned; no subkeys gives an empty array.
        /// </summary>
        public static Configuration[] GetConfigurations()
        {
            string[] subKeys = Registry.GetSubKeyNames(Registry.KeyConfigurations, true);
            List<Configuration> list = new List<Configuration>();
            foreach (string subKey in subKeys)
            {
                list.Add(new Configuration(subKey));
            }
            return list.ToArray();
        }

        public static MachineRole GetMachineRole()
        {
            // ToUpper makes the match case-insensitive. For example "Server With Mobility" gives
            // ServerWithMobility, and "mobile" gives Mobility.
            string role = Registry.GetRegistryString(Registry.KeyEvmelix + "Setup", "Role", "SERVER", true).ToUpper();
            switch (role)
            {
                case "MOBILE":
                    return MachineRole.Mobility;
                case "SERVER":
                    return MachineRole.Server;
                case "WORKSTATION":
                    return MachineRole.Workstation;
                case "SERVER WITH MOBILITY":
                    return MachineRole.ServerWithMobility;
                default:
                    return MachineRole.Standalone;
            }
        }

        #endregion

        #region Connection Methods

        /// <summary>
        /// Connection access.
        /// </summary>
        public string DataSource
        {
            // Gives an empty string unless the connection exists and is Open.
            get
            {
                return (this.connection != null
                    && this.connection.State == ConnectionState.Open)
                    ? this.connection.DataSource : String.Empty;
            }
        }

        /// <summary>
        /// Connection access.
        /// </summary>
        public string DatabaseName
        {
            // Reports the connection's current database, which changes after a USE statement such
            // as the one SetMultiUserMode runs. Error messages from FormatErrorMessage use this
            // value, so they show an empty name once the connection is closed.
            get
            {
                return (this.connection != null
                    && this.connection.State == ConnectionState.Open)
                    ? this.connection.Database : String.Empty;
            }
        }

        public ConnectionState State
        {
            get
            {
                // Reports Closed when no connection object exists yet.
                return this.connection != null ? connection.State : ConnectionState.Closed;
            }
        }

        /// <summary>
        /// Test a connection ignore any errors.
        /// </summary>
        public Boolean TestConnection()
        {
            // Opens a throwaway connection with a 60 second timeout, whatever ConnectTimeout the
            // main string has. Any exception, including one raised while parsing ConnectionString,
            // is traced and turned into false.
            bool result = false;
            try
            {
                SqlConnectionStringBuilder builder = 
                    new SqlConnectionStringBuilder(ConnectionString) { ConnectTimeout = 60 };
                // This local connection hides the field, so the main connection is not affected by
                // the test.
                SqlConnection connection = new SqlConnection(builder.ToString());
                connection.Open();
                result = (connection.State == ConnectionState.Open);
                // The test connection is closed only when it actually opened; with pooling off,
                // its server session ends here.
                if (result) connection.Close();
            }
            catch (Exception exc)
            {
                Trace.TraceInformation("Evmelix.Update.SQLBase.TestConnection()" + Func.LogGetErrorText(exc));
            }
            return result;
        }

        /// <summary>
        /// Get SQL SPID for this connection
        /// </summary>
        private void GetSqlSPID()
        {
            // Stays 0 when the scalar text cannot be parsed as an integer.
            Int32 spid = 0;
            SqlCommand comm = new SqlCommand();

            try
            {
                string sql = "SELECT   @@SPID;";

                // Runs on the main connection without a transaction. CreateConnection calls this
                // straight after opening, before any transaction can exist.
                comm = new SqlCommand(sql, this.connection);
                comm.CommandTimeout = 0;

                Int32.TryParse(comm.ExecuteScalar().ToString(), out spid);
            }
            catch (Exception exc)
            {
                throw FormatErrorMessage("get SQL SPID", exc, comm.CommandText);
            }
            finally
            {
                // Runs in finally, so a failed query still overwrites SqlSPID, leaving it at 0.
                SqlSPID = spid;
            }
        }

        /// <summary>
        /// Try to open a connection.
        /// </summary>
        public void CreateConnection()
        {
            // The 60 second test runs first so that an unreachable server fails within a bounded
            // time, because the real connection below uses timeout 0. The new connection is then
            // assigned over any connection already held in the field, and its SPID is read.
            try
            {
                if (!TestConnection())
                    throw new Exception(_connectionError);

                // Create the connection
                this.connection = new SqlConnection(this.ConnectionString);
                this.connection.Open();

                // CurrentlyConnected relies on this SPID to find the session on the server.
                GetSqlSPID();
            }
            catch (Exception exc)
            {
                Trace.TraceInformation("Evmelix.Update.SQLBase.CreateConnection()" + Func.LogGetErrorText(exc));
                throw FormatErrorMessage("connection", exc, "");
            }
        }

        /// <summary>
        /// Close a connection if there is nothing bad about it.
        /// </summary>
        public void CloseConnection()
        {
            try
            {
                // Spins while the connection reports a busy state. Application.DoEvents keeps the
                // Windows message loop running meanwhile. The loop has no timeout.
                while (this.connection != null
                    && (this.connection.State == ConnectionState.Connecting
                        || this.connection.State == ConnectionState.Executing
                        || this.connection.State == ConnectionState.Fetching))
                {
                    Trace.TraceInformation("Evmelix.Update.SQLBase.CloseConnection() wait for connection state " + this.connection.State.ToString());
                    Application.DoEvents();
                }
                if (this.connection != null)
                {
                    // Only an Open or Broken connection is closed and cleared. A connection
                    // already in the Closed state stays in the field, and the transaction stack is
                    // not emptied by this method.
                    if (this.connection.State == ConnectionState.Open || this.connection.State == ConnectionState.Broken)
                    {
                        this.connection.Close();
                        this.connection = null;
                    }
                }
            }
            catch (Exception exc)
            {
                // Errors on close are only traced and never reach the caller.
                Trace.TraceInformation("Evmelix.Update.SQLBase.CloseConnection() " + Func.LogGetErrorText(exc));
            }
        }

        #endregion

        #region Transaction Methods

        /// <summary>
        /// Begin a new transaction.
        /// </summary>
        public void BeginTransaction()
        {
            // The new transaction is started on the shared connection and pushed onto the stack.
            // From then on it is the one GetCurrentTransaction attaches to every general command.
            // Calling this before CreateConnection fails inside the try and is reported as "Failed
            // beginning transaction".
            WriteToLog(" ");
            try
            {
                WriteToLog("  Beginning Transaction");
                SqlTransaction tran = this.connection.BeginTransaction();
                _transactions.Add(tran);
            }
            catch (Exception exc)
            {
                throw FormatErrorMessage("beginning transaction", exc, "");
            }
        }

        public void CommitTransaction()
        {
            try
            {
                // With an empty stack nothing is committed and no error is raised; only the
                // trailing blank log line is written.
                int top = _transactions.Count - 1;
                if (top >= 0)
                {
                    WriteToLog("  Committing Transaction");
                    // The commit runs before the entry is removed. If it throws, the transaction
                    // stays on top of the stack, and GetCurrentTransaction keeps returning it, or
                    // throws once its Connection is null.
                    _transactions[top].Commit();
                    _transactions.RemoveAt(top);
                }
            }
            catch (Exception exc)
            {
                throw FormatErrorMessage("committing transaction", exc, "");
            }
            WriteToLog(" ");
        }

        public void RollbackTransaction()
        {
            WriteToLog("  ****");
            try
            {
                // This mirrors CommitTransaction: it acts on the innermost transaction only, and
                // does nothing on an empty stack.
                int top = _transactions.Count - 1;
                if (top >= 0)
                {
                    WriteToLog("  Rolling Back Transaction");
                    _transactions[top].Rollback();
                    _transactions.RemoveAt(top);
                }
            }
            catch (Exception exc)
            {
                throw FormatErrorMessage("rolling back transaction", exc, "");
            }
            WriteToLog("  ****");
            WriteToLog("  ");
        }

        #endregion

        #region Maintenance Methods

        /// <summary>
        /// Test whether SQL database is currently Single User or not
        /// </summary>
        /// <returns>Is Database in Single User mode or not?</returns>
        public Boolean TestSingleUser(string database)
        {
            // Checks bit 4096 of the database's status row in master..sysdatabases. For example, a
            // status of 4120 (4096 + 24) gives 4096 & 4120 = 4096 and returns true. A name with no
            // row makes the subquery NULL, so the CASE yields 0 and the result is false. Any error
            // is logged and rethrown as a wrapped exception rather than returned as false.
            bool isSingleUser = false; // default in case of error

            SqlCommand comm = new SqlCommand();

            try
            {
                // Test connect to to master database.
                SqlConnectionStringBuilder builder = 
                    new SqlConnectionStringBuilder(ConnectionString) { InitialCatalog = "master", ConnectTimeout = 60 };
                // Connecting to master rather than the target database lets the check run even
                // while the target admits only one user.
                string cs = builder.ToString();
                // Disposed on leaving the try, so a failed query closes the master connection too.
                using SqlConnection connection = new SqlConnection(cs);
                connection.Open();

                // Test whether the application has exclusive use of the database.
                string sql = @"-- We need to AND the STATUS to identify if the SQL database is in SINGLE USER mode or not
                               -- as the STATUS is a BIT flag for various items.
                               SELECT CASE WHEN 4096 = (4096 & (SELECT TOP 1 status from master..sysdatabases where name = '{0}')) 
                                           THEN 1 
                                           ELSE 0
                                      END;";

                // The database name is placed inside quotes, so embedded quotes are doubled by
                // SqlEscapeLiteral.
                comm = new SqlCommand(string.Format(sql, SqlEscapeLiteral(database)), connection);
                comm.CommandTimeout = 60; // 1 mins

                // Is in SINGLE USER?
                isSingleUser = ((int)comm.ExecuteScalar() == 1);

                // Close connection to the master database.
                connection.Close();
            }
            catch (Exception exc)
            {
                Trace.TraceInformation("Evmelix.Update.SQLBase.TestSingleUser()" + Func.LogGetErrorText(exc));
                throw FormatErrorMessage("testing database single user mode", exc, comm.CommandText);
            }

            return isSingleUser;
        }

        /// <summary>
        /// Test whether this connection still exists on the given database or not
        /// </summary>
        /// <returns>Is connection still active i.e. database Not in Single User mode or not?</returns>
        public Boolean CurrentlyConnected(string database)
        {
            // Returns true when SysProcesses has a row for both this database and the SPID saved
            // by GetSqlSPID. An unknown database name makes DB_ID return NULL, so nothing matches
            // and the result is false. If the row exists but the main connection is not Open,
            // Executing or Fetching, an exception is thrown instead of returning true.
            bool connectionExists = false;
            SqlCommand comm = new SqlCommand();

            try
            {
                // Test connect to to master database.
                SqlConnectionStringBuilder builder = 
                    new SqlConnectionStringBuilder(ConnectionString) { InitialCatalog = "master", ConnectTimeout = 60 };
                string cs = builder.ToString();
                // Disposed on leaving the try, so a failed query closes the master connection too.
                using SqlConnection connection = new SqlConnection(cs);
                connection.Open();

                // Test whether the connection still exists on the given database.
                string sql = @"SELECT CASE WHEN EXISTS (SELECT * FROM MASTER..SysProcesses WHERE DBId = DB_ID('{0}') AND SPid = {1})
                                           THEN 1
                                           ELSE 0
                                      END";

                // SqlSPID goes in as a bare integer. If GetSqlSPID failed, the value is 0 and the
                // query looks for session 0.
                comm.CommandText = string.Format(sql, SqlEscapeLiteral(database), SqlSPID);
                comm.Connection = connection;

                // Is connection active?
                connectionExists = ((int)comm.ExecuteScalar() == 1);

                // Catch the situation where connection string indicates the database no longer exists
                if (connectionExists
                    && this.connection.State != ConnectionState.Executing
                    && this.connection.State != ConnectionState.Fetching
                    && this.connection.State != ConnectionState.Open)
                {
                    throw new Exception(string.Format("Connection has been lost. Current state is {0}", this.connection.State.ToString()));
                }

                // Close connection to the master database.
                connection.Close();
            }
            catch (Exception exc)
            {
                Trace.TraceInformation("Evmelix.Update.SQLBase.TestSingleUser()" + Func.LogGetErrorText(exc));
                throw FormatErrorMessage("testing currently connected", exc, comm.CommandText);
            }

            return connectionExists;
        }

        /// <summary>
        /// Set DB to Single user mode with rollback.
        /// </summary>
        public void SetSingleUserMode(bool force)
        {
            // Does nothing for the four system databases, or when this instance already set single
            // user mode. The database is the main connection's current one, compared in lower
            // case. The SQL itself also skips the ALTER when status bit 4096 is already set on the
            // server.
            if (this.connection.Database.ToLower() != "master"
                && this.connection.Database.ToLower() != "model"
                && this.connection.Database.ToLower() != "msdb"
                && this.connection.Database.ToLower() != "tempdb"
                && !this.InSingleUserMode)
            {
                // The batch first kills the other user sessions on the database: SPIDs above 50,
                // excluding its own. It then spins while any session there waits on
                // SLEEP_BPOOL_FLUSH, and finally alters the database.
                WriteToLog(string.Format("  Setting SINGLE user mode on {0}", this.connection.Database));

                string sql = @"-- SET DATABASE SINGLE USER MODE, if not already set
                        -- We need to AND the STATUS to identify if the SQL database is in SINGLE USER mode or not
                        -- as the STATUS is a BIT flag for various items.
                        IF 4096 <> (4096 & (SELECT TOP 1 status from master..sysdatabases where name = '{0}')) 
                        BEGIN
                            -- Clear active SPIDs to facilitate the setting to Single User mode
                            DECLARE @SQL varchar(4000)
                            DECLARE @dummy int;
                            SELECT @SQL = COALESCE(@SQL,'') + 'Kill ' + Convert(varchar, SPId) + '; '
                            FROM MASTER..SysProcesses
                            WHERE DBId = DB_ID('{0}') 
                                AND DBId NOT IN (1,2,3,4)      -- NOT Master, Tempdb, Model, MSDB (Just in case someone tries this)
                                AND SPId > 50                  -- Only USER processes
                                AND SPId <> @@SPId;            -- NOT self
                            EXEC(@SQL);
                            -- Wait for CHECKPOINT processing (flushing modified database pages to disk) to finish
                            -- Failure to wait can cause the ALTER DATABASE command to timeout
                            -- SQL WAITFOR DELAY 'hh:mm:ss' is completely unreliable within a WHILE LOOP - can wait indefinitely
                            WHILE EXISTS (SELECT SPId FROM MASTER..SysProcesses where DBId = DB_ID('{0}') AND LASTWAITTYPE = 'SLEEP_BPOOL_FLUSH')
                                SET @dummy = 0;
                            -- Now attempt to set to Single User mode
                            ALTER DATABASE [{2}] SET SINGLE_USER {1};
                        END";

                // Each placeholder is escaped for its own context. {0} is a quoted literal, {1}
                // the optional rollback clause, and {2} a bracketed identifier. For a database
                // named O'Brien]x, {0} becomes O''Brien]x and {2} becomes O'Brien]]x. With force
                // true, the ALTER ends with SET SINGLE_USER  WITH ROLLBACK IMMEDIATE.
                sql = string.Format(sql, SqlEscapeLiteral(this.connection.Database), (force ? " WITH ROLLBACK IMMEDIATE" : ""), SqlEscapeIdentifier(this.connection.Database));

                // The command is run directly on the connection with no transaction attached, so
                // it bypasses the general helpers and their transaction handling.
                SqlCommand comm = new SqlCommand(sql);
                comm.CommandTimeout = 0;
                comm.CommandText = sql;
                comm.Connection = this.connection;

                // In this loop CheckForPermittedRetry either sleeps ten seconds and returns, or
                // throws. It throws at the latest on attempt 120, so the loop ends only with a
                // successful ALTER or an exception; at most 120 × 10 s is spent waiting.
                Int32 i = 0;
                while (i < maxCommandAttempts)
                {
                    i++;
                    try
                    {
                        comm.ExecuteNonQuery();
                        // The flag is set only after the batch has completed without error.
                        this.InSingleUserMode = true;
                        break;
                    }
                    catch (Exception exc)
                    {
                        // With alterDatabase true, SQL errors 5061 and 1205, which the log calls a
                        // failed lock or deadlock, are retried. Error 924 is retried as long as
                        // the database is still single user and this session is still attached to
                        // it.
                        CheckForPermittedRetry("setting single user mode", exc, i, comm.Connection.Database, comm.CommandText, true);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the main connection's current database.
        /// </summary>
        public void SetMultiUserMode()
        {
            SetMultiUserMode(this.connection.Database);
        }

        /// <summary>
        /// Set DB to Multi user mode.
        /// </summary>
        public void SetMultiUserMode(string database)
        {
            // Unlike SetSingleUserMode, this consults the server through TestSingleUser instead of
            // the instance flag, so it also reverts single user mode that another session set.
            // System databases and databases already in multi user mode are left alone.
            if (database.ToLower() != "master"
                && database.ToLower() != "model"
                && database.ToLower() != "msdb"
                && database.ToLower() != "tempdb"
                && TestSingleUser(database) /* Not already in MULTI User mode */)
            {
                // The batch kills the other user sessions in the same way as the single user
                // batch, waits for SLEEP_BPOOL_FLUSH to clear, and then sets MULTI_USER.
                WriteToLog(string.Format("  Setting MULTIPLE user mode on {0}", database));

                string sql = @"-- We need to AND the STATUS to identify if the SQL database is in SINGLE USER mode or not
                            -- as the STATUS is a BIT flag for various items.
                            IF 4096 = (4096 & (SELECT TOP 1 status from master..sysdatabases where name = '{0}')) 
                            BEGIN
                                -- Clear active SPIDs to facilitate the setting to Multi User mode
                                DECLARE @SQL varchar(4000);
                                DECLARE @dummy int;
                                SELECT @SQL = COALESCE(@SQL,'') + 'Kill ' + Convert(varchar, SPId) + '; '
                                FROM MASTER..SysProcesses
                                WHERE DBId = DB_ID('{0}') 
                                    AND DBId NOT IN (1,2,3,4)      -- NOT Master, Tempdb, Model, MSDB (Just in case someone tries this)
                                    AND SPId > 50                  -- Only USER processes
                                    AND SPId <> @@SPId;            -- NOT self
                                EXEC(@SQL);
                                -- Wait for CHECKPOINT processing (flushing modified database pages to disk) to finish
                                -- Failure to wait can cause the ALTER DATABASE command to timeout
                                -- SQL WAITFOR DELAY 'hh:mm:ss' is completely unreliable within a WHILE LOOP - can wait indefinitely
                                WHILE EXISTS (SELECT SPId FROM MASTER..SysProcesses where DBId = DB_ID('{0}') AND LASTWAITTYPE = 'SLEEP_BPOOL_FLUSH')
                                    SET @dummy = 0;
                                -- Now attempt to set to Multi User mode
                                ALTER DATABASE [{1}] SET MULTI_USER;
                            END";

                // {0} is the escaped quoted literal and {1} the escaped bracketed identifier, as
                // in SetSingleUserMode.
                sql = string.Format(sql, SqlEscapeLiteral(database), SqlEscapeIdentifier(database));

                // This also runs without a transaction, directly on the main connection.
                SqlCommand comm = new SqlCommand(sql);
                comm.CommandTimeout = 0;
                comm.CommandText = sql;
                comm.Connection = this.connection;

                Int32 i = 0;
                while (i < maxCommandAttempts)
                {
                    i++;
                    try
                    {
                        // The USE goes through this.ExecuteNonQuery, which attaches the current
                        // transaction and has its own retry loop. That loop can retry error 924
                        // because InSingleUserMode is still true at this point. If the USE finally
                        // fails, its already wrapped exception is not a SqlException, so the outer
                        // CheckForPermittedRetry rethrows it and this loop stops.
                        comm.ExecuteNonQuery();
                        // Leave the database in MULTIP USER mode
                        this.ExecuteNonQuery(string.Format("USE [{0}];", SqlEscapeIdentifier(database)));
                        // The flag is cleared only after both the ALTER and the USE have
                        // succeeded.
                        this.InSingleUserMode = false;
                        break;
                    }
                    catch (Exception exc)
                    {
                        CheckForPermittedRetry("setting multi user mode", exc, i, comm.Connection.Database, comm.CommandText, true);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuild database indexes.
        /// </summary>
        public void RebuildDatabaseIndexes()
        {
            // Rebuilds indexes of the main connection's current database.
            RebuildDatabaseIndexes(this.connection.Database);
        }
        
        public void RebuildDatabaseIndexes(string database)
        {
            // A system database, or one that TestSingleUser reports as multi user, is only traced.
            // The method then returns without raising an error, so callers cannot tell from the
            // call alone whether anything ran.
            if (database.ToLower() != "master"
                && database.ToLower() != "model"
                && database.ToLower() != "msdb"
                && database.ToLower() != "tempdb")
            {
                if (TestSingleUser(database))
                {
                    // The " on <database>" suffix is logged only when the target differs from the
                    // connection's current database.
                    WriteToLog(string.Format("  Rebuild indexes{0}", (this.connection.Database == database) ? "" : " on " + database));

                    string sql = string.Empty;

                    // ServerVersion requires an open connection. Below 9.0 the DBCC SHOWCONTIG and
                    // DBREINDEX script is used; later versions use sys.dm_db_index_physical_stats
                    // and ALTER INDEX. Both scripts act on the database given, through the
                    // @database parameter. An index is rebuilt at 30% fragmentation or more with
                    // over 1000 pages, reorganised from 15 to 29% with over 1000 pages, and
                    // otherwise only has its statistics updated. For example, 40% on 2000 pages rebuilds, while
                    // 20% on 500 pages only updates statistics.
                    if (new Version(connection.ServerVersion) < new Version("9.0.0.0"))
                    {
                        // This script reads DBCC SHOWCONTIG rows into #tempfrag, takes schemas
                        // from INFORMATION_SCHEMA.TABLES by table name, and walks the ids from the
                        // lowest to the highest. Because the middle band is BETWEEN 15 AND 29, a
                        // fragmentation of 29.5 on 2000 pages is neither rebuilt nor reorganised,
                        // and only its statistics are updated.
                        sql = @"
                        SET NOCOUNT ON

                        DECLARE
                        @db_name SYSNAME,
                        @tab_name SYSNAME,
                        @ind_name VARCHAR(500),
                        @ind_id INT,
                        @schema_name SYSNAME,
                        @frag FLOAT,
                        @pages INT,
                        @min_id INT,
                        @max_id INT,
                        @fillfactor as VARCHAR(3), 
                        @dbid as INT,
                        @msg as VARCHAR(255);

                        SET @db_name = @database;
                        PRINT '** Start rebuilding indexes for SQL 2000 database ' + @db_name;

                        SET @fillfactor = '100';

                        -- Obtain the ID for the database to process, as function fails within dm_db_index_physical_stats
                        SET @dbid = DB_ID(@db_name);

                        --------------------------------------------------------------------------------------------------------------------------------------
                        --inserting the Fragmentation details
                        --------------------------------------------------------------------------------------------------------------------------------------

                        CREATE TABLE #tempfrag
                        (
                           id INT identity,
                           ObjectName char(255),
                           ObjectId INT,
                           IndexName varchar(1000),
                           IndexId INT,
                           Lvl INT,
                           CountPages INT,
                           CountRows INT,
                           MinRecSize INT,
                           MaxRecSize INT,
                           AvgRecSize INT,
                           ForRecCount INT,
                           Extents INT,
                           ExtentSwitches INT,
                           AvgFreeBytes INT,
                           AvgPageDensity INT,
                           ScanDensity DECIMAL,
                           BestCount INT,
                           ActualCount INT,
                           LogicalFrag DECIMAL,
                           ExtentFrag DECIMAL);

                        INSERT INTO #tempfrag
                        EXEC ('use [' + @db_name + '];    DBCC SHOWCONTIG WITH FAST, TABLERESULTS, ALL_INDEXES, NO_INFOMSGS');

                        CREATE TABLE #tempschema
                        (
	                        obj SYSNAME,
	                        ind SYSNAME,
	                        TABLE_schema SYSNAME,
	                        frag FLOAT,
	                        page INT
                        );

                        INSERT INTO #tempschema
                        EXEC('
	                        SELECT	 D.objectname,
		                             D.indexname,
		                             I.table_schema,
		                             D.logicalfrag,
		                             D.countpages
	                        FROM	 #tempfrag D 
		                             JOIN [' + @db_name + '].INFORMATION_SCHEMA.TABLES I
				                        ON  D.objectname COLLATE DATABASE_DEFAULT = I.table_name COLLATE DATABASE_DEFAULT
                        ');

                        SELECT @min_id = MIN(ID) FROM #tempfrag;
                        SELECT @max_id = MAX(ID) FROM #tempfrag;

                        WHILE (@min_id <= @max_id) BEGIN

	                        SELECT  @tab_name = LTRIM(RTRIM(D.objectname)),
			                        @ind_name = LTRIM(RTRIM(D.indexname)),
			                        @ind_id = D.indexid,
			                        @schema_name = LTRIM(RTRIM(T.table_schema)),
			                        @frag = D.logicalfrag,
			                        @pages = D.countpages
	                        FROM	#tempfrag D 
			                        JOIN #tempschema T 
				                        ON  D.objectname = T.obj
	                        WHERE	id = @min_id
				              AND   D.indexid <> 255;

	                        IF (ISNULL(@ind_name, '') <> '' ) BEGIN
		                        --------------------------------------------------------------------------------------------------------------------------------------
		                        -- Check the fragmentation greater than 30% and pages greater than 1000 then rebuild
		                        --------------------------------------------------------------------------------------------------------------------------------------
		                        IF (@frag >= 30 AND @pages > 1000) BEGIN
			                        PRINT 'Rebuild Index ' + @tab_name + ' (' + @ind_name + ') ';
			                        EXEC ('USE [' + @db_name + '];    SET QUOTED_IDENTIFIER OFF;    DBCC DBREINDEX([' + @tab_name + '],[' + @ind_name + '], ' + @fillfactor + ' ) WITH NO_INFOMSGS');
		                        END
		                        --------------------------------------------------------------------------------------------------------------------------------------
		                        --Check the fragmentation between 15% to 29% and pages greater than 1000 then reorganize
		                        --------------------------------------------------------------------------------------------------------------------------------------
		                        ELSE IF((@frag BETWEEN 15 AND 29) AND @pages > 1000 ) BEGIN
                                    PRINT 'Reorganise Index ' + @tab_name + ' (' + @ind_name + ')';
			                        EXEC ('USE [' + @db_name + '];    SET QUOTED_IDENTIFIER OFF;    DBCC INDEXDEFRAG( [' + @db_name + '],[' + @tab_name + '], [' + @ind_name + '] ) WITH NO_INFOMSGS');
                                    PRINT 'Update Index Statistics ' + @tab_name + ' (' + @ind_name + ') ';
					                    EXEC ('USE [' + @db_name + '];    SET QUOTED_IDENTIFIER OFF;    UPDATE STATISTICS [' + @schema_name + '].[' + @tab_name + '] ([' + @ind_name + ']) ' );
		                        END
		                        --------------------------------------------------------------------------------------------------------------------------------------
		                        -- Update the statistics for the index if the first two conditions are false
		                        --------------------------------------------------------------------------------------------------------------------------------------
		                        ELSE BEGIN
			                        PRINT 'Update Index Statistics ' + @tab_name + ' (' + @ind_name + ') ';
					                    EXEC ('USE [' + @db_name + '];    SET QUOTED_IDENTIFIER OFF;    UPDATE STATISTICS [' + @schema_name + '].[' + @tab_name + '] ([' + @ind_name + ']) ' );
		                        END 
	                        END
	                        --------------------------------------------------------------------------------------------------------------------------------------
		                    -- Update the statistics for table if no index name
	                        --------------------------------------------------------------------------------------------------------------------------------------
	                        ELSE BEGIN
							                    IF (ISNULL(@tab_name, '') <> '' ) BEGIN
								                    PRINT 'Update Table Statistics ' + @tab_name;
					                    EXEC ('USE [' + @db_name + '];    SET QUOTED_IDENTIFIER OFF;    UPDATE STATISTICS [' + @schema_name + '].[' + @tab_name + '] ' );
		                        END
	                        END

	                        SET @min_id = @min_id + 1;
                        END
                        DROP TABLE #tempfrag;
                        DROP TABLE #tempschema;
                        PRINT '** Finish rebuilding indexes for SQL 2000 database ' + @db_name;";
                    }
                    else
                    {
                        // This script takes fragmentation from sys.dm_db_index_physical_stats. A
                        // row with a NULL index name updates table statistics, but only once per
                        // table, tracked by @tab_name_done. In the reorganise branch, error 2552
                        // falls back to a rebuild, while any other error there is caught and the
                        // loop goes on.
                        sql = @"
                        SET NOCOUNT ON

                        DECLARE
                        @db_name SYSNAME,
                        @tab_name SYSNAME,
                        @tab_name_done SYSNAME,
                        @ind_name VARCHAR(500),
                        @schema_name SYSNAME,
                        @frag FLOAT,
                        @pages INT,
                        @min_id INT,
                        @max_id INT,
                        @fillfactor as VARCHAR(3), 
                        @dbid as INT,
                        @msg as VARCHAR(255);

                        SET @db_name = @database;
                        PRINT '** Start rebuilding indexes for database ' + @db_name;

                        SET @fillfactor = '100';

                        -- Obtain the ID for the database to process, as function fails within dm_db_index_physical_stats
                        SET @dbid = DB_ID(@db_name);

                        --------------------------------------------------------------------------------------------------------------------------------------
                        -- Retrieve details for determining Fragmentation
                        --------------------------------------------------------------------------------------------------------------------------------------
                        CREATE TABLE #tempfrag
                        (
	                        id INT IDENTITY,
	                        table_name SYSNAME,
	                        index_name VARCHAR(500),
	                        frag FLOAT,
	                        pages INT,
	                        schema_name SYSNAME
                        );

                        EXEC ('USE ['+@db_name+'];
	                        INSERT	INTO #tempfrag (table_name, index_name, frag, pages, schema_name)
	                        SELECT	OBJECT_NAME(F.object_id) obj,
			                        I.name ind,
			                        F.avg_fragmentation_in_percent,
			                        F.page_count,
			                        table_schema
	                        FROM	SYS.DM_DB_INDEX_PHYSICAL_STATS (' + @dbid + ', NULL, NULL, NULL, NULL) F
			                        JOIN SYS.INDEXES I
				                        ON  F.object_id = I.object_id
				                        AND I.index_id = F.index_id
			                        JOIN INFORMATION_SCHEMA.TABLES S
				                        ON  S.table_name = OBJECT_NAME(F.object_id)
	                        WHERE F.database_id = DB_ID()
	                        AND OBJECTPROPERTY(I.object_id,''ISSYSTEMTABLE'') = 0'
                        );

                        SELECT @min_id = MIN(ID) FROM #tempfrag;
                        SELECT @max_id = MAX(ID) FROM #tempfrag;

                        WHILE (@min_id <= @max_id) BEGIN

	                        SELECT  @tab_name = table_name,
	                                @schema_name = schema_name,
	                                @ind_name = index_name,
	                                @frag = frag,
	                                @pages = pages
	                        FROM    #tempfrag 
                            WHERE   id = @min_id;

	                        IF (@ind_name IS NOT NULL) BEGIN
	                            --------------------------------------------------------------------------------------------------------------------------------------
	                            -- Check the fragmentation greater than 30% and pages greater than 1000 then rebuild
	                            --------------------------------------------------------------------------------------------------------------------------------------
		                        IF (@frag >= 30 AND @pages > 1000) BEGIN
			                        PRINT 'Rebuild Index ' + @tab_name + ' (' + @ind_name + ') ';
			                        EXEC ('USE [' + @db_name + '];    ALTER INDEX [' + @ind_name + '] ON [' + @schema_name + '].[' + @tab_name + '] REBUILD WITH (FILLFACTOR = ' + @fillfactor + ')' );
		                        END
		                        --------------------------------------------------------------------------------------------------------------------------------------
		                        -- Check the fragmentation between 15% to 29% and pages greater than 1000 then reorganize
		                        --------------------------------------------------------------------------------------------------------------------------------------
		                        ELSE IF((@frag BETWEEN 15 AND 29) AND @pages > 1000 ) BEGIN
			                        BEGIN TRY
				                        PRINT 'Reorganise Index ' + @tab_name + ' (' + @ind_name + ')';
				                        EXEC ('USE [' + @db_name + '];    ALTER INDEX [' + @ind_name + '] ON [' + @schema_name + '].[' + @tab_name + '] REORGANIZE ');
				                        PRINT 'Update Index Statistics ' + @tab_name + ' (' + @ind_name + ') ';
				                        EXEC ('USE [' + @db_name + '];    UPDATE STATISTICS [' + @schema_name + '].[' + @tab_name + '] ([' + @ind_name + ']) ' );
			                        END TRY
			                        BEGIN CATCH
				                        --------------------------------------------------------------------------------------------------------------------------------------
				                        -- Reorganise FAILED 
				                        -- However, if Page level lock disabled, attempt rebuild
				                        --------------------------------------------------------------------------------------------------------------------------------------
				                        IF ERROR_NUMBER() = 2552 BEGIN
					                        PRINT 'Reorganise Index ' + @tab_name + ' (' + @ind_name + ') - FAILED';
					                        PRINT 'Rebuild Index ' + @tab_name + ' (' + @ind_name + ') ';
					                        EXEC ('USE [' + @db_name + '];    ALTER INDEX [' + @ind_name+'] ON [' + @schema_name + '].[' + @tab_name + '] REBUILD WITH (FILLFACTOR = ' + @fillfactor + ')' );
				                        END
			                        END CATCH
		                        END
		                        --------------------------------------------------------------------------------------------------------------------------------------
		                        -- Update the statistics for the index if the first three conditions is false
		                        --------------------------------------------------------------------------------------------------------------------------------------
		                        ELSE BEGIN
			                        PRINT 'Update Index Statistics ' + @tab_name + ' (' + @ind_name + ') ';
			                        EXEC ('USE [' + @db_name + '];    UPDATE STATISTICS [' + @schema_name + '].[' + @tab_name + '] ([' + @ind_name + ']) '  );
		                        END 
	                        END
	                        ELSE
	                        BEGIN
		                        --------------------------------------------------------------------------------------------------------------------------------------
		                        -- Update the statistics for table if the first three conditions are false
		                        --------------------------------------------------------------------------------------------------------------------------------------
								IF ISNULL(@tab_name_done, '') <> @tab_name BEGIN
									SET @tab_name_done = @tab_name;
		                            PRINT 'Update Table Statistics ' + @tab_name;
		                            EXEC ('USE [' + @db_name + '];    UPDATE STATISTICS [' + @schema_name + '].[' + @tab_name + ']');
	                            END
	                        END

	                        SET @min_id = @min_id + 1;
                        END
                        DROP TABLE #tempfrag;
                        PRINT '** Finish rebuilding indexes for database ' + @db_name;";
                    }

                    // The database name is bound as the @database parameter, which both scripts
                    // copy into @db_name, so it is passed as data rather than spliced into the C#
                    // text.
                    SqlCommand comm = new SqlCommand(sql);
                    comm.Parameters.AddWithValue("@database", database);
                    // With timeout 0 the script may run as long as needed. It runs once, with no
                    // retry loop and no transaction attached.
                    comm.CommandTimeout = 0;
                    comm.CommandText = sql;
                    comm.Connection = this.connection;

                    try
                    {
                        // Messages from the scripts' PRINT statements are not collected here.
                        comm.ExecuteNonQuery();
                    }
                    catch (Exception exc)
                    {
                        Trace.TraceInformation("Evmelix.Update.SQLBase.RebuildDatabaseIndexes()" + Func.LogGetErrorText(exc));
                        throw FormatErrorMessage("rebuild database indexes", exc, comm.CommandText);
                    }
                }
                else
                {
                    Trace.TraceInformation("Evmelix.Update.SQLBase.RebuildDatabaseIndexes()" + Func.LogGetErrorText("Database is not in Single User Mode"));
                }
            }
            else
            {
                Trace.TraceInformation("Evmelix.Update.SQLBase.RebuildDatabaseIndexes()" + Func.LogGetErrorText("Not permitted to re-index a system database"));
            }
        }

        /// <summary>
        /// Test whether database collation needs to be changed or not (current colation different to desired collation)
        /// </summary>
        /// <returns>Is DB collation different</returns>
        public Boolean TestDatabaseCollation(string database, string collation)
        {
            // Returns true when DATABASEPROPERTYEX reports exactly the given collation, and false
            // when it differs. A database that does not exist gives NULL, so the CASE yields 0 and
            // the result is false. Both values are escaped as quoted literals.
            bool collationOk = false;  // default in case of error

            SqlCommand comm = new SqlCommand();
            try
            {
                // Test connect to to master database.
                SqlConnectionStringBuilder builder = 
                    new SqlConnectionStringBuilder(ConnectionString) { InitialCatalog = "master", ConnectTimeout = 60 };
                string cs = builder.ToString();
                // Disposed on leaving the try, so a failed query closes the master connection too.
                using SqlConnection connection = new SqlConnection(cs);
                connection.Open();

                // Runs on its own master connection, the same way as TestSingleUser.
                string sql = @"SELECT   CASE WHEN DATABASEPROPERTYEX('{0}','collation') = '{1}'
                                             THEN 1 
                                             ELSE 0
                                        END;";

                comm = new SqlCommand(string.Format(sql, SqlEscapeLiteral(database), SqlEscapeLiteral(collation)), connection);
                comm.CommandTimeout = 0;

                // Is collation OK then?
                collationOk = ((int)comm.ExecuteScalar() == 1);

                // Close connection to the master database.
                connection.Close();
            }
            catch (Exception exc)
            {
                Trace.TraceInformation("Evmelix.Update.SQLBase.TestDatabaseCollation()" + Func.LogGetErrorText(exc));
                throw FormatErrorMessage("test database collation", exc, comm.CommandText);
            }

            return collationOk;
        }

        /// <summary>
        /// Set DB collation.
        /// </summary>
        public void SetDatabaseCollation(string collation)
        {
            // System databases always throw. When the collation already matches, nothing happens
            // only if this instance's single-user flag is set; with the flag clear, the
            // single-user exception is thrown whether or not a change is needed.
            if (this.connection.Database.ToLower() != "master"
                && this.connection.Database.ToLower() != "model"
                && this.connection.Database.ToLower() != "msdb"
                && this.connection.Database.ToLower() != "tempdb")
            {
                if (!TestDatabaseCollation(this.connection.Database, collation)
                    && this.InSingleUserMode)
                {
                    WriteToLog(string.Format("  Setting collation to {1} on {0}", this.connection.Database, collation));

                    // The IF inside the batch compares against DB_NAME(), meaning the main
                    // connection's own database, so the batch does nothing if the connection has
                    // since moved to another database.
                    string sql = @"If DATABASEPROPERTYEX(DB_NAME(),'collation') <> '{1}'
                                    BEGIN
                                        --USE [master];
                                        -- Wait for CHECKPOINT processing (flushing modified database pages to disk) to finish
                                        -- Failure to wait can cause the ALTER DATABASE command to timeout
                                        -- SQL WAITFOR DELAY 'hh:mm:ss' is completely unreliable within a WHILE LOOP - can wait indefinitely
                                        DECLARE @dummy int;
                                        WHILE EXISTS (SELECT SPId FROM MASTER..SysProcesses where DBId = DB_ID('{0}') AND LASTWAITTYPE = 'SLEEP_BPOOL_FLUSH')
                                            SET @dummy = 0;
                                        ALTER DATABASE [{2}] COLLATE {3};
                                        --USE [{0}];
                                    END";

                    // {0} and {1} are escaped literals for the name and the collation. {2} is the
                    // bracketed identifier, and {3} is the collation name written straight into
                    // the COLLATE clause.
                    sql = string.Format(sql, SqlEscapeLiteral(this.connection.Database), SqlEscapeLiteral(collation), SqlEscapeIdentifier(this.connection.Database), collation);

                    SqlCommand comm = new SqlCommand(sql);
                    comm.CommandTimeout = 0;
                    comm.CommandText = sql;
                    comm.Connection = this.connection;

                    // This loop works like the one in SetSingleUserMode: it ends with success or
                    // with the exception from CheckForPermittedRetry, after at most 120 attempts.
                    Int32 i = 0;
                    while (i < maxCommandAttempts)
                    {
                        i++;
                        try
                        {
                            comm.ExecuteNonQuery();
                            break;
                        }
                        catch (Exception exc)
                        {
                            CheckForPermittedRetry("changing collation", exc, i, comm.Connection.Database, comm.CommandText, true);
                        }
                    }

                    // The result is checked again over master. A batch that completed but left the
                    // collation unchanged, for instance because its IF did not match, ends in this
                    // exception.
                    if (!TestDatabaseCollation(this.connection.Database, collation))
                        throw new Exception("Unknown reason why failed to set Database collation.");
                }
                else if (!InSingleUserMode)
                {
                    throw new Exception("Database must be in Single User mode before collation can be modified.");
                }
            }
            else
            {
                throw new Exception("Not permitted to set the collation of System databases.");
            }
        }

        /// <summary>
        /// Shrink a database.
        /// </summary>
        public void ShrinkDatabase(string db)
        {
            // The target percent goes inside the parentheses, and the name is a bracketed identifier.
            string sql = string.Format("DBCC SHRINKDATABASE ([{0}], 1)", SqlEscapeIdentifier(db));

            // With target 1, DBCC SHRINKDATABASE tries to leave 1 percent free space.
            // ExecuteNonQuery(IDbCommand) keeps the hour-long timeout, and it adds the current
            // transaction and the single-user retry rules.
            SqlCommand cmd = new SqlCommand(sql);
            cmd.CommandTimeout = 3600; // 1 hour 
            this.ExecuteNonQuery(cmd);
        }


        /// <summary>
        /// Get the results from a SELECT command.
        /// </summary>
        public DataTable GetDataTable(string sql)
        {
            // Timeout 0 lets the query run without limit.
            SqlCommand cmd = new SqlCommand(sql, this.connection);
            cmd.CommandTimeout = 0;
            return GetDataTable(cmd);
        }

        /// <summary>
        /// Get the results from a SELECT command.
        /// </summary>
        public DataTable GetDataTable(IDbCommand cmd)
        {
            // The command is cast to SqlCommand for the adapter, so any other IDbCommand throws
            // InvalidCastException outside the retry loop. The connection and current transaction
            // are written onto the passed command, replacing what it carried before.
            DataTable dt = new DataTable();
            cmd.Connection = this.connection;
            cmd.Transaction = GetCurrentTransaction();

            SqlDataAdapter adap = new SqlDataAdapter((SqlCommand)cmd);

            // Fill is retried only under CheckForPermittedRetry's rules for ordinary commands.
            // That means error 924 while this instance holds single user mode and the session is
            // still attached; every other failure ends the loop at once.
            Int32 i = 0;
            while (i < maxCommandAttempts)
            {
                i++;
                try
                {
                    adap.Fill(dt);
                    break;
                }
                catch (Exception exc)
                {
                    try
                    {
                        CheckForSingleUserExceptionRetry("data table retrieval", exc, i, cmd.Connection.Database, cmd.CommandText);
                    }
                    catch
                    {
                        // Drops the rows gathered so far before the exception propagates.
                        dt.Clear();
                        throw;
                    }
                }
            }

            return dt;
        }

        /// <summary>
        /// Get the results from a SELECT command.
        /// </summary>
        public DataTable GetDataTable(string sql, string[] inListParams, DbType type)
        {
            // Builds a comma-separated list and substitutes it for {0} in sql. With DbType.String
            // each trimmed value is quoted and has its quotes doubled, so ["a", " O'Neil "]
            // becomes 'a', 'O''Neil'. Other types are only trimmed, so [" 1", "2"] becomes 1, 2.
            // Because sql goes through string.Format, any literal brace in it must be doubled.
            int i = 0;
            string inParams = "";
            try
            {
                // Is there a provided IN list?
                foreach (string val in inListParams)
                {
                    if (type == DbType.String)
                        inParams += "'" + val.Trim().Replace("'", "''") + "'";
                    else
                        inParams += val.Trim();

                    // i counts the items already handled, so a separator follows every item except
                    // the last.
                    if (i < inListParams.Length - 1)  // at least 1 param?
                        inParams += ", ";  // the IN list needs to be separated by commas
                    i++;
                }

                return GetDataTable(string.Format(sql, inParams));
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Get the results from a SELECT command.
        /// </summary>
        public DataSet GetDataSet(string sql, string tableName)
        {
            // The returned DataSet holds a single table with the given name.
            DataSet dataSet = new DataSet();
            GetIntoDataSet(dataSet, tableName, sql);
            return dataSet;
        }

        /// <summary>
        /// Get the results from a SELECT command.
        /// </summary>
        public void GetIntoDataSet(DataSet ds, string tableName, string sql)
        {
            // Runs with the current transaction and no time limit, under the same retry rules as
            // GetDataTable.
            SqlCommand cmd = new SqlCommand(sql, this.connection);
            cmd.Transaction = GetCurrentTransaction();
            cmd.CommandTimeout = 0;
            SqlDataAdapter adap = new SqlDataAdapter(cmd);

            Int32 i = 0;
            while (i < maxCommandAttempts)
            {
                i++;
                try
                {
                    adap.Fill(ds, tableName);
                    break;
                }
                catch (Exception exc)
                {
                    try
                    {
                        CheckForSingleUserExceptionRetry("dataset retrieval", exc, i, cmd.Connection.Database, cmd.CommandText);
                    }
                    catch
                    {
                        // On final failure the table with that name is removed, including one the
                        // DataSet held before this call.
                        if (ds.Tables.IndexOf(tableName) >= 0)
                            ds.Tables.Remove(tableName);

                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Execute a non-returning SQL command.
        /// </summary>
        /// <param name="sql">SQL command text.</param>
        /// <returns>Number of rows affected.</returns>
        public int ExecuteNonQuery(string sql)
        {
            // Timeout 0 lets the command run without limit.
            SqlCommand cmd = new SqlCommand(sql);
            cmd.CommandTimeout = 0;
            return ExecuteNonQuery(cmd);
        }

        /// <summary>
        /// Execute a non-returning SQL command.
        /// </summary>
        /// <param name="cmd">SQL command.</param>
        /// <returns>Number of rows affected.</returns>
        public int ExecuteNonQuery(IDbCommand cmd)
        {
            Int32 result = 0;

            // Any connection or transaction already on the passed command is replaced by the
            // shared connection and the current top of the stack.
            cmd.Connection = this.connection;
            cmd.Transaction = GetCurrentTransaction();

            Int32 i = 0;
            while (i < maxCommandAttempts)
            {
                i++;
                try
                {
                    // Only a successful attempt sets result, so the rows-affected count returned
                    // always comes from the run that worked.
                    result = cmd.ExecuteNonQuery();
                    break;
                }
                catch (Exception exc)
                {
                    // Returns only to allow another attempt after a ten second sleep; otherwise it
                    // throws the wrapped error out of this method.
                    CheckForSingleUserExceptionRetry("executing non-query", exc, i, cmd.Connection.Database, cmd.CommandText);
                }
            }

            return result;
        }


        /// <summary>
        /// Execute a SQL command returning a result.
        /// </summary>
        /// <param name="sql">SQL command text.</param>
        /// <returns>Command result.</returns>
        public Object ExecuteScalar(string sql)
        {
            // ExecuteScalar gives the first column of the first row, null when there are no rows,
            // and DBNull when that value is NULL. Callers that call ToString therefore see an
            // empty string for a NULL value.
            object obj = null;

            SqlCommand comm = new SqlCommand(sql, this.connection);
            comm.Transaction = GetCurrentTransaction();
            comm.CommandTimeout = 0;

            Int32 i = 0;
            while (i < maxCommandAttempts)
            {
                i++;
                try
                {
                    // This uses the same attempt rules as ExecuteNonQuery, with at most 120
                    // attempts ten seconds apart.
                    obj = comm.ExecuteScalar();
                    break;
                }
                catch (Exception exc)
                {
                    CheckForSingleUserExceptionRetry("executing scalar", exc, i, comm.Connection.Database, comm.CommandText);
                }
            }

            return obj;
        }


        /// <summary>
        /// Execute a SQL script, using a string parameter (max 4000 chars).
        /// </summary>
        /// <param name="sql">SQL command text.</param>
        /// <returns>Number of rows affected.</returns>
        public int ExecuteScript(string sql)
        {
            // Runs the stored procedure ExecScript, passing the whole script as its one parameter,
            // named Script.
            SqlCommand cmd = new SqlCommand();
            cmd.CommandText = "ExecScript";
            cmd.CommandType = CommandType.StoredProcedure;
            // The parameter is typed Char and given no size here.
            cmd.Parameters.Add(new SqlParameter("Script", SqlDbType.Char));
            cmd.Parameters[0].Value = sql;
            cmd.Transaction = GetCurrentTransaction();
            cmd.CommandTimeout = 0;

            // ExecuteNonQuery assigns the shared connection and sets the transaction again, then
            // applies its retry rules.
            return ExecuteNonQuery(cmd);
        }

        /// <summary>
        /// Update a SQL data base with a data table.
        /// </summary>
        /// <param dt="dt">The Data Table to write to the real database.</param>
        /// <param insert="insert">The insert command to use.</param>
        /// <param update="update">The update command to use.</param>
        public int UpdateWithDataTable(DataTable dt, SqlCommand insert, SqlCommand update, SqlCommand delete, SqlRowUpdatedEventHandler updateEvent)
        {
            // The insert, update and delete commands must all be non-null, because each gets the
            // shared connection and current transaction assigned here. The optional handler is
            // raised for each row the adapter processes. The result is the adapter's count of rows
            // updated.
            Int32 result = 0;

            SqlDataAdapter adap = new SqlDataAdapter();

            SqlTransaction tran = GetCurrentTransaction();

            adap.InsertCommand = insert;
            adap.InsertCommand.Connection = this.connection;
            adap.InsertCommand.Transaction = tran;

            adap.UpdateCommand = update;
            adap.UpdateCommand.Connection = this.connection;
            adap.UpdateCommand.Transaction = tran;

            adap.DeleteCommand = delete;
            adap.DeleteCommand.Connection = this.connection;
            adap.DeleteCommand.Transaction = tran;

            // The handler is attached to this adapter only, so it does not outlive the call.
            if (updateEvent != null)
                adap.RowUpdated += new SqlRowUpdatedEventHandler(updateEvent);

            Int32 j = 0;
            while (j < maxCommandAttempts)
            {
                j++;
                try
                {
                    // Update is retried under the ordinary single-user rules, like the other
                    // general commands.
                    result = adap.Update(dt);
                    break;
                }
                catch (Exception exc)
                {
                    // This adapter never gets a SelectCommand, so the Select Command line of the
                    // report is always empty.
                    CheckForSingleUserExceptionRetry("data table update", exc, j, adap.InsertCommand.Connection.Database,
                        string.Format("Select Command: {0}\r\nInsert Command: {1}\r\nUpdate Command: {2}\r\nDelete Command: {3}",
                        adap.SelectCommand != null ? adap.SelectCommand.CommandText : String.Empty, adap.InsertCommand.CommandText, adap.UpdateCommand.CommandText, 
                        adap.DeleteCommand.CommandText));
                }
            }

            return result;
        }

        /// <summary>
        /// The ordinary-command variant: lock or deadlock errors are not retried, and only error
        /// 924 can be.
        /// </summary>
        private void CheckForSingleUserExceptionRetry(string messageForError, Exception caughtException, Int32 currentAttempt, string database, string commandText)
        {
            CheckForPermittedRetry(messageForError, caughtException, currentAttempt, database, commandText, false);
        }

        /// <summary>
        /// Returning normally means "sleep done, try again", while any throw means give up. Every
        /// throw passes through FormatErrorMessage, which logs the full report. For example, if an
        /// ordinary query fails with 924 on attempt 3 while this instance holds single user mode
        /// and its session is still attached, this logs, sleeps ten seconds, and the caller runs
        /// attempt 4. On attempt 120 it throws "SQL command exceeded 120 retries."
        /// </summary>
        private void CheckForPermittedRetry(string messageForError, Exception caughtException, Int32 currentAttempt, string database, string commandText, bool alterDatabase)
        {
            try
            {
                // Anything that is not a SqlException, including exceptions already wrapped by
                // this class, is final and rethrown at once.
                SqlException sqlExp = caughtException as SqlException;

                if (sqlExp == null || caughtException.GetType() != typeof(SqlException))
                    throw caughtException;

                bool retry = false;

                if (alterDatabase)
                {
                    // These two numbers are the ones the log line below calls a failed lock or
                    // deadlock. Only the ALTER DATABASE callers pass alterDatabase true to reach
                    // this branch.
                    if (sqlExp.Number == 5061 || sqlExp.Number == 1205)
                    {
                        if (currentAttempt >= maxCommandAttempts)
                            throw new Exception(string.Format("SQL command exceeded {0} retries.", maxCommandAttempts), caughtException);
                        else
                        {
                            retry = true;
                            WriteToLog("      Failed Lock or Deadlock, trying again");
                        }
                    }
                }
                else
                {
                    // Without single user mode held by this instance, every SQL error from an
                    // ordinary command is final.
                    if (!InSingleUserMode)
                        throw caughtException;
                }

                if (!retry)
                {
                    // Error 924 is the only other error that may be retried, whichever path led
                    // here.
                    if (sqlExp.Number == 924) /* Database is already open and can only have one user at a time */
                    {
                        // Test the connections state
                        try
                        {
                            // TestSingleUser and CurrentlyConnected each open their own master
                            // connection. If either one fails, or reports the session gone,
                            // retrying stops. The 924 message is kept as the top message and the
                            // cause goes inside as the inner exception.
                            if (!TestSingleUser(database) || !CurrentlyConnected(database))  // Connection not OK - no point retrying
                                throw new Exception(caughtException.Message, new Exception(string.Format("Connection no longer exists on database {0}.", database)));
                        }
                        catch (Exception testExc)
                        {
                            throw new Exception(caughtException.Message, testExc);
                        }
                        
                        if (currentAttempt >= maxCommandAttempts)
                            throw new Exception(string.Format("SQL command exceeded {0} retries.", maxCommandAttempts), caughtException);
                        else
                        {
                            WriteToLog("      Database in use by system process, trying again");
                            WriteToLog(Func.LogGetErrorText(sqlExp));
                        }
                    }
                    else
                        throw caughtException;
                }

                // This blocks the calling thread for ten seconds; on a UI thread the window stops
                // responding for that time.
                Thread.Sleep(10000);
            }
            catch (Exception exc)
            {
                // The thrown exception carries only the top message, such as the retry limit text.
                // The original SQL error details appear only in the logged report.
                throw FormatErrorMessage(messageForError, exc, commandText);
            }
        }

        #endregion

        #region Specific SQL Methods

        /// <summary>
        /// Runs usp_get_db_version when a procedure of that name exists in dbo, and otherwise
        /// returns "0". Null comes back only when the procedure returns no row.
        /// </summary>
        public string GetDmsVersion()
        {
            string sql = @"IF  EXISTS (SELECT * FROM dbo.sysobjects WHERE id = OBJECT_ID(N'[dbo].[usp_Get_DB_Version]') AND OBJECTPROPERTY(id, N'IsProcedure') = 1) BEGIN
                    exec usp_get_db_version
                END ELSE BEGIN
                    select 0
                END";

            object obj = ExecuteScalar(sql);
            if (obj != null)
                return obj.ToString();
            else
                return null;
        }

        public Boolean SetDmsVersion(Int32 version)
        {
            // The version is written as a quoted value, for example 42 becomes exec
            // usp_set_db_version '42'.
            string sql = string.Format("exec usp_set_db_version '{0}'", version);
            // ExecuteNonQuery returns -1 when the procedure reports no row counts, so in that case
            // the result is false even if the call worked.
            return ExecuteNonQuery(sql) > 0;
        }

        public static string MD3ExecutablePath()
        {
            // This is also the folder QueryAzdex, QueryDbf and SetEvmelixContentAzdexDate read
            // their dBase files from.
            return Registry.ExecutablePath;
        }

        /// <summary>
        /// Get a DB option. If the section and name exists more than once only the first instance will be returned.
        /// If the value is not found then null will be returned.
        /// </summary>
        /// <param name="section">The section of the option e.g. medispan</param>
        /// <param name="option">The option name e.g. drug database type</param>
        public string GetDbOption(string section, string option)
        {
            // Reads only practice-wide rows, those with resource_id NULL, and leaves the per-user
            // rows alone. TOP 1 has no ORDER BY, so when several rows match, the server decides
            // which one is returned.
            string sql = @"select top 1 option_value from cm_option
                where section_name = '{0}' and option_name = '{1}' and resource_id is null";

            // Section and option names are escaped as quoted literals.
            sql = string.Format(sql, SqlEscapeLiteral(section), SqlEscapeLiteral(option));

            object obj = ExecuteScalar(sql);
            if (obj != null)
                return obj.ToString();
            else
                return null;
        }

        /// <summary>
        /// Set a DB option. If the option does not exist a new option will be created.
        /// </summary>
        /// <param name="section">The section of the option e.g. medispan</param>
        /// <param name="option">The option name e.g. drug database type</param>
        public Boolean SetDbOption(string section, string option, string value, Int32 userId)
        {
            // resource_id IS NULL keeps to the practice-wide row that GetDbOption reads, leaving
            // the per-user rows of SetUserOption alone.
            string sql = @"if exists (select 1 from cm_option where section_name = '{0}' and option_name = '{1}' and resource_id is null)
                                update cm_option set option_value = '{2}', stamp_action_code = 'U'
                                where section_name = '{0}' and option_name = '{1}' and resource_id is null
                            else
                                insert into cm_option (section_name, option_name, option_value, stamp_user_id)
                                values ('{0}', '{1}', '{2}', {3})";

            // userId is written only when a new row is inserted, as stamp_user_id; an update marks
            // the row with action code U instead.
            sql = string.Format(sql, SqlEscapeLiteral(section), SqlEscapeLiteral(option), SqlEscapeLiteral(value), userId);

            // The EXISTS test adds nothing to the count, so an update of one row gives 1 and true.
            // If duplicate rows match, the update changes all of them.
            return ExecuteNonQuery(sql) > 0;
        }

        /// <summary>
        /// Get a user option. If the section and name exists more than once only the first instance will be returned.
        /// If the value is not found then null will be returned.
        /// </summary>
        /// <param name="section">The section of the option e.g. medispan</param>
        /// <param name="option">The option name e.g. drug database type</param>
        public string GetUserOption(Int32 resourceId, string section, string option)
        {
            // Unlike GetDbOption, this matches a specific resource id rather than NULL.
            string sql = @"select top 1 option_value from cm_option
                where section_name = '{0}' and option_name = '{1}' and resource_id = {2}";

            // resourceId is inserted as a bare integer, with no quotes.
            sql = string.Format(sql, SqlEscapeLiteral(section), SqlEscapeLiteral(option), resourceId);

            object obj = ExecuteScalar(sql);
            if (obj != null)
                return obj.ToString();
            else
                return null;
        }

        /// <summary>
        /// Set a user option. If the option does not exist a new option will be created.
        /// </summary>
        /// <param name="section">The section of the option e.g. medispan</param>
        /// <param name="option">The option name e.g. drug database type</param>
        public Boolean SetUserOption(Int32 resourceId, string section, string option, string value)
        {
            // Placeholder {3} serves as both the resource_id and the stamp_user_id of an inserted
            // row.
            string sql = @"if exists (select 1 from cm_option where section_name = '{0}' and option_name = '{1}' and resource_id = {3})
                                update cm_option set option_value = '{2}', stamp_action_code = 'U'
                                where section_name = '{0}' and option_name = '{1}' and resource_id = {3}
                            else
                                insert into cm_option (resource_id, section_name, option_name, option_value, stamp_user_id)
                                values ({3}, '{0}', '{1}', '{2}', {3})";

            sql = string.Format(sql, SqlEscapeLiteral(section), SqlEscapeLiteral(option), SqlEscapeLiteral(value), resourceId);

            return ExecuteNonQuery(sql) > 0;

        }

        /// <summary>
        /// Get the resource id based on a name type combination.
        /// </summary>
        public Int32 GetResourceId(string name, char type, Int32 userId)
        {
            // The type character is matched against resource_code, and the name against the
            // bracketed name column.
            string sql = "select resource_id from cm_resource where resource_code = '{0}' and [name] = '{1}'";

            sql = string.Format(sql, SqlEscapeLiteral(type.ToString()), SqlEscapeLiteral(name));

            // Convert.ToInt32 turns a null scalar, meaning no row, into 0.
            Int32 id = Convert.ToInt32(ExecuteScalar(sql));

            // An id of 0 triggers an insert. SCOPE_IDENTITY then returns the new key from the same
            // batch, and Convert.ToInt32 turns it into an integer.
            if (id == 0)
            {
                // insert the resource so this can be used
                sql = @"insert into cm_resource (resource_code, user_name, [name], stamp_user_id)
                        values ('{0}', NULL, '{1}', {2})
                        select scope_identity()";

                sql = string.Format(sql, SqlEscapeLiteral(type.ToString()), SqlEscapeLiteral(name), userId);

                id = Convert.ToInt32(this.ExecuteScalar(sql));
            }

            return id;
        }

        /// <summary>
        /// Get the pratice id of the active database. 
        /// </summary>
        public string GetPracticeId()
        {
            // Reads the PracticeID option without filtering on resource_id.
            string sql = @"select option_value from cm_option
                where section_name = 'Practice'
                and option_name = 'PracticeID'";

            // If no row exists, ExecuteScalar returns null and ToString throws a
            // NullReferenceException, so the option row must exist.
            return this.ExecuteScalar(sql).ToString();
        }

        /// <summary>
        /// Get the machine id. Once set this will stay the same throughout this
        /// instance of the class
        /// </summary>
        public Int32 GetMachineId()
        {
            // Set the _machineId if it is currently null
            _machineId = (_machineId != null) ? _machineId : GetResourceId(Environment.MachineName, 'C', 0);
            // The first call looks up, or creates, a resource of type 'C' named after
            // Environment.MachineName, with stamp user 0, and caches the id. Because _machineId is
            // static, that value is returned for every instance until a successful
            // InitialiseConfiguration in any instance clears it through MachineIdReset.
            return (Int32)_machineId;
        }

        /// <summary>
        /// Set the _machineId to null so that it will be requeried when needed.
        /// </summary>
        private static void MachineIdReset()
        {
            // Clearing the cache makes the next GetMachineId query the database again.
            _machineId = null;
        }

        #region DBASE

        /// <summary>
        /// Static, so it needs no connection; it opens its own OLE DB connection to azdex.dbf in
        /// the executable folder. The two header bytes are zeroed first, and the finally block
        /// writes back the values read, after the OLE DB connection has been closed.
        /// </summary>
        public static DataTable QueryAzdex(OleDbCommand cmd)
        {
            // Clear the code page and file info flags for the OleDb driver, then restore them afterwards
            string azDexPath = Path.Combine(Registry.ExecutablePath, "azdex.dbf");
            byte currentCodePage = SetCodePageFlag(azDexPath, 0);
            byte currentFileInfo = SetFileInfoFlag(azDexPath, 0);

            // The Data Source is the full path of the file.
            string cs = "Provider=vfpoledb.1;Mode=ReadWrite;Collating Sequence=MACHINE;Data Source=" + azDexPath;

            OleDbConnection conn = null;
            DataTable dt = null;

            try
            {
                conn = new OleDbConnection(cs);
                conn.Open();
                cmd.Connection = conn;
                OleDbDataAdapter adap = new OleDbDataAdapter(cmd);
                dt = new DataTable();
                adap.Fill(dt);
            }
            catch (Exception ex)
            {
                // Unlike QueryDbf, this shows the error in a box through Func.ErrorBox before
                // rethrowing, and writes no log report.
                Func.ErrorBox("DBF Error", ex.Message);
                throw ex;
            }
            finally
            {
                if (conn != null)
                {
                    conn.Close();
                    conn.Dispose();
                }
                // Runs once the driver connection is closed, whether or not the query succeeded.
                SetCodePageFlag(azDexPath, currentCodePage);
                SetFileInfoFlag(azDexPath, currentFileInfo);
            }

            return dt;
        }

        /// <summary>
        /// Wraps each *, %, [ and ] in brackets and doubles single quotes. For example a*b[1]
        /// becomes a[*]b[[]1[]], and it's becomes it''s. A null argument throws when its Length is
        /// read.
        /// </summary>
        public static string EscapeLikeValue(string valueWithoutWildcards)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < valueWithoutWildcards.Length; i++)
            {
                char c = valueWithoutWildcards[i];
                if (c == '*' || c == '%' || c == '[' || c == ']')
                    sb.Append("[").Append(c).Append("]");
                else if (c == '\'')
                    sb.Append("''");
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the byte found at CODE_PAGE_FLAG_OFFSET before newValue was written.
        /// </summary>
        private static byte SetCodePageFlag(string filePath, byte newValue)
        {
            return SetFlag(filePath, CODE_PAGE_FLAG_OFFSET, newValue);
        }

        /// <summary>
        /// Returns the byte found at FILE_INFO_FLAG_OFFSET before newValue was written.
        /// </summary>
        private static byte SetFileInfoFlag(string filePath, byte newValue)
        {
            return SetFlag(filePath, FILE_INFO_FLAG_OFFSET, newValue);
        }

        /// <summary>
        /// FileShare.ReadWrite lets the file be opened here even if another handle already has it
        /// open.
        /// </summary>
        private static byte SetFlag(string filePath, long offset, byte newValue)
        {
            FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            fs.Seek(offset, SeekOrigin.Begin);
            // ReadByte returns -1 when the file is shorter than offset + 1 bytes, and the cast
            // turns that into 255.
            byte current = (byte)fs.ReadByte();
            // The file is written only when the stored byte differs, so restoring an unchanged
            // value does not touch it.
            if (current != newValue)
            {
                fs.Seek(offset, SeekOrigin.Begin);
                fs.WriteByte(newValue);
            }
            fs.Close();
            return current;
        }

        #endregion DBASE

        #endregion Specific SQL Methods

        #region Other Helper Methods

        /// <summary>
        /// Takes a connection and returns the current transaction
        /// </summary>
        internal SqlTransaction GetCurrentTransaction()
        {
            // Returns null when no transaction is open, so commands then run outside a
            // transaction. The top entry is refused once its Connection is null, which is how a
            // SqlTransaction reports that it has been committed or rolled back, including by the
            // server.
            SqlTransaction trans = null;
            int top = _transactions.Count - 1;
            if (top >= 0)
            {
                trans = _transactions[top];
                if (trans.Connection == null)
                    throw new Exception("Current SQL transaction is no longer valid.");
            }
            return trans;
        }

        /// <summary>
        /// Escapes a value for use inside a quoted SQL string literal.
        /// </summary>
        private static string SqlEscapeLiteral(string value)
        {
            // For example O'Neil becomes O''Neil. Null passes through as null, and string.Format
            // renders it as empty text inside the quotes.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Escapes a value for use inside a bracketed SQL identifier.
        /// </summary>
        private static string SqlEscapeIdentifier(string value)
        {
            // For example a]b becomes a]]b, so it stays a single name inside square brackets.
            return value == null ? null : value.Replace("]", "]]");
        }

        /// <summary>
        /// FormatErrorMessage() function overload to prevent duplication.
        /// </summary>
        private Exception FormatErrorMessage(string function, string errorMessage)
        {
            // Builds the short message without writing anything to the log.
            return new Exception(string.Format("Failed {0} on database {1}\r\n\r\nERROR:\r\n{2}", function, DatabaseName, errorMessage));
        }

        /// <summary>
        /// FormatErrorMessage() function overload to prevent duplication.
        /// </summary>
        private Exception FormatErrorMessage(string function, Exception caughtException, string commandText)
        {
            // The full report goes to the log first, through the timestamp flag path of
            // WriteToLog.
            WriteToLog(FormatErrorMessage(caughtException, commandText), true);
            // Only the operation, the current database name, which is empty once the connection is
            // closed, and the top message reach the caller. For example it might read "Failed
            // connection on database ..." followed by ERROR: and the message.
            return new Exception(string.Format("Failed {0} on database {1}\r\n\r\nERROR:\r\n{2}", function, DatabaseName, caughtException.Message));
        }

        /// <summary>
        /// FormatErrorMessage() function, will obtain and format the details of an SQL exception and target SQL operation
        /// </summary>
        private string FormatErrorMessage(Exception caughtException, string commandText)
        {
            // commandText must not be null, because its Length is read. Callers pass an empty
            // string when there is no command.
            StringBuilder returnValue = new StringBuilder();
            // Always line returns so if HTML error it formats suitably.
            returnValue.AppendLine(" ");
            returnValue.AppendLine(" ");
            // The 21 asterisks match the 21 characters of "**** ERROR BEGIN ****". The 19 further
            // down match "**** ERROR END ****".
            returnValue.AppendLine(new string('*', 21));
            returnValue.AppendLine(@"**** ERROR BEGIN ****");
            returnValue.AppendLine(new string('*', 21));
            if (caughtException != null)
            {
                returnValue.AppendLine(@"****");
                returnValue.AppendLine(@"**** EXCEPTION:");
                returnValue.AppendLine(ExtractExceptionDetails(caughtException));
            }
            else
            {
                returnValue.AppendLine(@"**** UNKNOWN EXCEPTION OCCURRED");
            }
            if (commandText.Length > 0)
            {
                returnValue.AppendLine(@"****");
                returnValue.AppendLine(@"**** SQL COMMAND:");
                // Only the first sqlCommandTextLimitLines lines, 20, of the command are logged.
                returnValue.AppendLine(Func.StringGetNthLines(commandText, sqlCommandTextLimitLines));
            }
            returnValue.AppendLine(new string('*', 19));
            returnValue.AppendLine(@"**** ERROR END ****");
            returnValue.AppendLine(new string('*', 19));
            returnValue.AppendLine(" ");
            returnValue.AppendLine(" ");

            return returnValue.ToString();
        }

        /// <summary>
        /// Walks the InnerException chain recursively, adding each level under an INNER EXCEPTION
        /// heading. A SqlException adds its number, state, procedure, error code and line. A
        /// failure while formatting becomes a line of text instead of being thrown.
        /// </summary>
        private string ExtractExceptionDetails(Exception caughtException)
        {
            StringBuilder returnValue = new StringBuilder();
            try
            {
                if (caughtException != null)
                {
                    SqlException sqlExp = null;

                    // Uses an exact type comparison, so a type derived from the exception's class
                    // would be reported as a plain exception.
                    if (caughtException.GetType() == typeof(SqlException))
                        sqlExp = caughtException as SqlException;

                    if (sqlExp != null)
                    {
                        returnValue.AppendLine("Error Number . : " + sqlExp.Number);
                        returnValue.AppendLine("Error State. . : " + sqlExp.State);
                        returnValue.AppendLine("Error Procedure: " + sqlExp.Procedure);
                        returnValue.AppendLine("Error Code . . : " + sqlExp.ErrorCode);
                        returnValue.AppendLine("Error Line . . : " + sqlExp.LineNumber);
                        returnValue.AppendLine("Error Message. : " + Func.StringGetNthLines(sqlExp.Message, sqlCommandTextLimitLines));
                    }
                    else
                    {
                        returnValue.AppendLine("Error Message. : " + Func.StringGetNthLines(caughtException.Message, sqlCommandTextLimitLines));
                    }
                    if (caughtException.InnerException != null)
                    {
                        returnValue.AppendLine(@"****");
                        returnValue.AppendLine(@"**** INNER EXCEPTION:");
                        returnValue.AppendLine(ExtractExceptionDetails(caughtException.InnerException));
                    }
                }
                else
                {
                    returnValue.AppendLine(@"**** UNKNOWN EXCEPTION OCCURRED");
                }
            }
            catch (Exception exc)
            {
                returnValue.AppendLine(string.Format(@"Exception Extraction Failed - {0}", exc.ToString()));
            }
            return returnValue.ToString();
        }


        #endregion Other Helper Methods

        #region Evmelix Content START

        /// <summary>
        /// This form writes through the raw logging path, with no timestamp.
        /// </summary>
        private void WriteToLog(string message)
        {
            WriteToLog(message, false);
        }

        /// <summary>
        /// Add the message to the log in the class view. Prefix the message with a log timestamp if required.
        /// For some logging it's necessary to write without timestamp e.g. error tracing.
        /// For all messages we want to be in the main log file e.g. progress tracking.
        /// </summary>
        private void WriteToLog(string message, bool timeStamp)
        {
            try
            {
                // An empty LogName sends the message to Trace. An exception from the Func logging
                // calls also falls back to Trace, so a logging problem does not interrupt a
                // database operation.
                if (!String.IsNullOrEmpty(LogName))
                {
                    if (timeStamp)
                        Func.LogWrite(message, false, Func.LoggingLevel.Info, LogName);
                    else
                        Func.LogWriteRaw(message, Func.LoggingLevel.Info, LogName);
                }
                else
                    Trace.TraceInformation("Evmelix.Update: " + message);
            }
            catch 
            { 
                Trace.TraceInformation("Evmelix.Update: " + message); 
            }

        }

        /// <summary>
        /// The stamp text is quoted into the SQL as produced by GetAzdexDateStamp, in the form
        /// day/month/year. The result is true when the update or insert touched at least one row.
        /// </summary>
        public Boolean SetEvmelixContentAzdexDate(string azdexFileNameAndExtension)
        {
            string sql = @"IF EXISTS(SELECT 1 FROM EVMELIX_CONTENT..CM_EVMELIX_CONTENT_OPTIONS WHERE OPTION_NAME = 'CreationDate' )
	                UPDATE EVMELIX_CONTENT..CM_EVMELIX_CONTENT_OPTIONS SET OPTION_VALUE = '{0}', STAMP_DATETIME = GETDATE()
		                WHERE OPTION_NAME = 'CreationDate'
                ELSE
	                INSERT INTO EVMELIX_CONTENT..CM_EVMELIX_CONTENT_OPTIONS (RESOURCE_ID, SECTION_NAME, OPTION_NAME, OPTION_VALUE, STAMP_CREATED_DATETIME, STAMP_USER_ID,
			                STAMP_ACTION_CODE, STAMP_DATETIME)
		                VALUES (NULL, 'MD', 'CreationDate', '{0}', GETDATE(), 0, 'A', GETDATE())";

            // The stamp is read from the named file in the executable folder. The option row is
            // written to the EVMELIX_CONTENT database whatever the connection's current database
            // is.
            sql = string.Format(sql, GetAzdexDateStamp(Path.Combine(Registry.ExecutablePath, azdexFileNameAndExtension)));

            return (ExecuteNonQuery(sql) > 0);
        }

        /// <summary>
        /// Reads four bytes at position 12 of the file, converts them to an Int32 with
        /// BitConverter, subtracts the fixed constant, and treats the difference as an OLE
        /// Automation day count.
        /// </summary>
        private static string GetAzdexDateStamp(string file)
        {
            byte[] buffer = new byte[4];
            FileStream fs = new FileStream(file, FileMode.Open);
            BinaryReader reader = new BinaryReader(fs);
            fs.Position = 12;
            reader.Read(buffer, 0, 4);
            reader.Close();
            fs.Close();
            int i = System.BitConverter.ToInt32(buffer, 0);
            DateTime value = DateTime.FromOADate(i - 2415019);
            // The parts are joined with no zero padding, giving d/m/yyyy, independent of the
            // current culture.
            return value.Day + "/" + value.Month + "/" + value.Year;
        }

        /// <summary>
        /// This is the instance counterpart of QueryAzdex for any named dBase file in the
        /// executable folder. Failures are traced and logged through FormatErrorMessage, not shown
        /// in a box, and the header bytes are restored in finally.
        /// </summary>
        public DataTable QueryDbf(OleDbCommand cmd, string dbfFileNameAndExt)
        {
            // Clear the code page and file info flags for the OleDb driver, then restore them afterwards
            string dbfPath = Path.Combine(Registry.ExecutablePath, dbfFileNameAndExt);
            byte currentCodePage = SetCodePageFlag(dbfPath, 0);
            byte currentFileInfo = SetFileInfoFlag(dbfPath, 0);

            string cs = "Provider=vfpoledb.1;Mode=ReadWrite;Collating Sequence=MACHINE;Data Source=" + dbfPath;

            OleDbConnection conn = null;
            DataTable dt = null;

            try
            {
                conn = new OleDbConnection(cs);
                conn.Open();
                cmd.Connection = conn;
                OleDbDataAdapter adap = new OleDbDataAdapter(cmd);
                dt = new DataTable();
                adap.Fill(dt);
            }
            catch (Exception exc)
            {
                dt = null; // Don't return this table
                Trace.TraceInformation("Evmelix.Update.SQLBase.QueryDbf()" + Func.LogGetErrorText(exc));
                // The command text goes into the logged report, which helps identify which query
                // failed against which file.
                throw FormatErrorMessage("Query DBF file", exc, cmd.CommandText);
            }
            finally
            {
                if (conn != null)
                {
                    conn.Close();
                    conn.Dispose();
                }
                // Runs once the driver connection is closed, whether or not the query succeeded.
                SetCodePageFlag(dbfPath, currentCodePage);
                SetFileInfoFlag(dbfPath, currentFileInfo);
            }

            return dt;
        }

        #region Encryption

        /// <summary>
        /// The decrypted text is trimmed of surrounding whitespace before it is returned.
        /// </summary>
        public static string MDDecryptString(string str)
        {
            return MDEncryptedString.Decrypt(str).Trim();
        }

        #endregion

        #region SQL String Conversions

        /// <summary>
        /// Returns value correctly formatted for SQL.
        /// </summary>
        /// <param name="value">Value to be formatted for SQL.</param>
        /// <param name="dotNetType">.NET datatype of variant value.</param>
        /// <param name="allowNull">Return 'NULL' string if value has no contents.</param>
        public static string ToSqlString(object value, string dotNetType, bool allowNull)
        {
            // Chooses a formatter by the exact, case-sensitive type name. Any name not listed is
            // treated as text, using ToString with trailing whitespace trimmed. For example ("5",
            // "int", true) gives 5, while (0, "int", true) gives NULL. The bool case ignores
            // allowNull, and a null value throws on the default path.
            switch (dotNetType)
            {
                case "int":
                    {
                        return ToSqlString(Convert.ToInt32(value), allowNull);
                    }
                case "bool":
                    {
                        return ToSqlString(Convert.ToBoolean(value));
                    }
                case "datetime":
                    {
                        return ToSqlString(Convert.ToDateTime(value), allowNull);
                    }
                case "byte[]":
                    {
                        // The value must already be a string; it is encoded with Encoding.Default
                        // and written as hex. For example "AB" becomes 0x4142.
                        byte[] contents = System.Text.Encoding.Default.GetBytes((string)value);
                        StringBuilder hex = new StringBuilder("0x");
                        for (int i = 0; i < contents.Length; i++)
                        {
                            hex.Append(contents[i].ToString("X2"));
                        }
                        return hex.ToString();
                    }
                case "float":
                    {
                        // A parse failure leaves 0. So "abc" gives NULL when allowNull is true,
                        // and 0 when it is false.
                        float val = 0;
                        float.TryParse(value.ToString(), out val);
                        return ToSqlString(val, allowNull);

                    }
                case "decimal":
                    {
                        decimal val = new decimal(0);
                        decimal.TryParse(value.ToString(), out val);
                        return ToSqlString(val, allowNull);
                    }
                default:
                    {
                        // Trailing whitespace is trimmed here before quoting, and
                        // ToSqlString(string) trims again after doubling quotes.
                        return ToSqlString(value.ToString().TrimEnd(null), allowNull);
                    }
            } // switch
        }

        /// <summary>
        /// Gives NULL only when allowNull is set and the value is null or empty. Otherwise the
        /// value is quoted with its quotes doubled and trailing whitespace removed, so "O'Neil  "
        /// becomes 'O''Neil'. A null value with allowNull false throws.
        /// </summary>
        public static string ToSqlString(string value, bool allowNull)
        {
            if (allowNull && string.IsNullOrEmpty(value))
            {
                return "NULL";
            }
            else
            {
                return "'" + value.Replace("'", "''").TrimEnd(null) + "'";
            }
        }

        /// <summary>
        /// With allowNull, 0 always becomes NULL, so a real zero cannot be written in that mode.
        /// </summary>
        public static string ToSqlString(int value, bool allowNull)
        {
            if (allowNull && value == 0)
            {
                return "NULL";
            }
            else
            {
                return value.ToString();
            }
        }

        /// <summary>
        /// Zero follows the same rule as the int overload.
        /// </summary>
        public static string ToSqlString(float value, bool allowNull)
        {
            if (allowNull && value == 0)
            {
                return "NULL";
            }
            else
            {
                // A dot whatever the user's culture, as SQL reads it.
                return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// With allowNull, both DateTime.MinValue and the winday value built on the next line give
        /// NULL. Any other value becomes a quoted date and time to the second, with fractional
        /// seconds dropped.
        /// </summary>
        public static string ToSqlString(DateTime value, bool allowNull)
        {
            DateTime winday = new DateTime(1899, 12, 30, 0, 0, 0);
            if (allowNull && ((value == DateTime.MinValue) || (value == winday)))
            {
                return "NULL";
            }
            else
            {
                return string.Format("'{0} {1}'", value.ToString("yyyy-MM-dd"), value.ToString("HH:mm:ss"));
            }
        }

        /// <summary>
        /// Always 0 or 1; there is no NULL form for bool.
        /// </summary>
        public static string ToSqlString(bool value)
        {
            if (value == false)
            {
                return "0";
            }
            else
            {
                return "1";
            }
        }

        /// <summary>
        /// Zero becomes NULL only with allowNull. Decimal output keeps its scale, so 12.50m becomes
        /// 12.50 rather than 12.5.
        /// </summary>
        public static string ToSqlString(decimal value, bool allowNull)
        {
            if (allowNull && value == new decimal(0))
            {
                return "NULL";
            }
            else
            {
                return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        #endregion SQL String Conversions

        #endregion Evmelix.Content END
    }
}
