/*
 * Holds logger definitions in one LogProduct table whose sixteen columns are typed in the
 * constructor. GetLogProduct scans that table row by row and wraps the first match in a
 * LogProductRow. Each property of that wrapper unboxes its column to the type the constructor gave
 * it, so a column's type and its property's cast must change together.
 */
using System;
using System.Data;

namespace Evmelix.Logging
{
    /// <summary>
    /// Logger definitions read from XML: one LogProduct row a logger, with typed columns.
    /// </summary>
    public class LogConfigDS : DataSet
    {
        private const string LOG_PRODUCT = "LogProduct";

        public LogConfigDS()
        {
            this.DataSetName = "LogConfigDS";
            DataTable table = this.Tables.Add(LOG_PRODUCT);
            table.Columns.Add("Id", typeof(Guid));
            table.Columns.Add("Name", typeof(string));
            table.Columns.Add("Description", typeof(string));
            table.Columns.Add("RelativePath", typeof(string));
            table.Columns.Add("DaysOld", typeof(int));
            table.Columns.Add("Archive", typeof(bool));
            table.Columns.Add("Delete", typeof(bool));
            table.Columns.Add("Level", typeof(int));
            table.Columns.Add("RollLogFile", typeof(bool));
            table.Columns.Add("MaxRollSize", typeof(int));
            // MaxFileSize is the only long column, and its property casts to long; unboxing an int
            // there would throw InvalidCastException.
            table.Columns.Add("MaxFileSize", typeof(long));
            table.Columns.Add("ViewerOnly", typeof(bool));
            table.Columns.Add("DefaultAccess", typeof(bool));
            table.Columns.Add("DateSpawn", typeof(int));
            table.Columns.Add("LogAssembly", typeof(string));
            table.Columns.Add("LogType", typeof(string));
        }

        /// <summary>
        /// The first row with that name; null when there is none.
        /// </summary>
        public LogProductRow GetLogProduct(string name)
        {
            foreach (DataRow row in this.Tables[LOG_PRODUCT].Rows)
            {
                // string.Equals(object) matches only a string with the same characters,
                // case-sensitively, so a row whose Name is DBNull never matches. A null name
                // throws NullReferenceException on the first row, while an empty table returns
                // null without calling it.
                if (name.Equals(row["Name"]))
                    return new LogProductRow(row);
            }
            return null;
        }

        public class LogProductRow
        {
            /// <summary>
            /// The wrapper keeps the row itself, so each property reads the row's current value. A
            /// column holding DBNull makes its property throw InvalidCastException.
            /// </summary>
            private DataRow m_row;

            internal LogProductRow(DataRow row)
            {
                m_row = row;
            }

            public Guid Id { get { return (Guid)m_row["Id"]; } }
            public string Name { get { return (string)m_row["Name"]; } }
            public string Description { get { return (string)m_row["Description"]; } }
            public string RelativePath { get { return (string)m_row["RelativePath"]; } }
            public int DaysOld { get { return (int)m_row["DaysOld"]; } }
            public bool Archive { get { return (bool)m_row["Archive"]; } }
            public bool Delete { get { return (bool)m_row["Delete"]; } }
            public int Level { get { return (int)m_row["Level"]; } }
            public bool RollLogFile { get { return (bool)m_row["RollLogFile"]; } }
            public int MaxRollSize { get { return (int)m_row["MaxRollSize"]; } }
            public long MaxFileSize { get { return (long)m_row["MaxFileSize"]; } }
            public bool ViewerOnly { get { return (bool)m_row["ViewerOnly"]; } }
            public bool DefaultAccess { get { return (bool)m_row["DefaultAccess"]; } }
            public int DateSpawn { get { return (int)m_row["DateSpawn"]; } }
            public string LogAssembly { get { return (string)m_row["LogAssembly"]; } }
            public string LogType { get { return (string)m_row["LogType"]; } }
        }
    }
}
