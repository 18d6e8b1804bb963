/*
 * Reads a database's schema version and minimum compatibility settings from its option table,
 * section "PS", through Data.GetDbOption.
 */
namespace Evmelix.Update
{
    class DatabaseVersion
    {
        public string Database { get; private set; }
        public string DataSource { get; private set; }
        public string SchemaVersion { get; private set; }
        public int MinCompatSchemaVersion { get; private set; }
        public string MinCompatSuiteVersion { get; private set; }

        public DatabaseVersion()
        {
            // The parameterless form opens its own connection and closes it in finally, even when
            // a read fails.
            SQL connMaintenance = new SQL(SQL.Database.Previous, "");
            connMaintenance.CreateConnection();
            try
            {
                RetrieveDetails(connMaintenance);
            }
            finally
            {
                connMaintenance.CloseConnection();
            }
        }

        public DatabaseVersion(SQL conn)
        {
            RetrieveDetails(conn);
        }

        private void RetrieveDetails(SQL conn)
        {
            DataSource = conn.DataSource;
            Database = conn.DatabaseName;
            SchemaVersion = Data.GetDbOption(conn, "PS", "DBVersion");
            int temp = 0;
            // A missing or non-numeric value leaves MinCompatSchemaVersion at 0; SchemaVersion and
            // MinCompatSuiteVersion stay null when absent.
            int.TryParse(Data.GetDbOption(conn, "PS", "MinCompatSchemaVersion"), out temp);
            MinCompatSchemaVersion = temp;           
            MinCompatSuiteVersion = Data.GetDbOption(conn, "PS", "MinCompatSuiteVersion");
        }
    }
}
