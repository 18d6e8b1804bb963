/*
 * Builds one SQL INSERT statement for a table by collecting column names and literal values in
 * pairs, then filling the template when ToString is called. Each value is turned into SQL text by
 * SQLBase.ToSqlString, using the column item's .NET type and null flag.
 */
namespace Evmelix.Update
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    internal class DbfToSqlScriptBuilder
    {
        private string _script = "INSERT INTO {0}({1}) VALUES({2})";
        private List<string> _columns = new List<string>();
        private List<string> _values = new List<string>();
        private string _sqlTable = null;

        public override string ToString()
        {
            // With columns A,B and values 1,'x', the result is "INSERT INTO T(A,B) VALUES(1,'x')".
            // It returns null if nothing was added or if the two counts differ.
            if (this._columns.Count > 0 && this._columns.Count == this._values.Count)
            {
                return string.Format(this._script, 
                    this._sqlTable, 
                    string.Join(",", this._columns.ToArray()), 
                    string.Join(",", this._values.ToArray()));
            }

            return null;
        }

        public DbfToSqlScriptBuilder(string sqlTable)
        {
            this._sqlTable = sqlTable;
        }

        public void AddColumn(DbfToSqlColumnItem col, object value)
        {
            this._columns.Add(col.SqlColumn);
            // The column name is added before ToSqlString runs, so an exception here leaves the
            // lists one entry apart.
            this._values.Add(SQLBase.ToSqlString(value, col.DotNetType, col.AllowNull));
        }

        public void AddColumn(DbfToSqlColumnItem col, System.Data.DataRow row)
        {
            // Reads the cell by the DBF column name and stores it under the SQL column name.
            this.AddColumn(col, row[col.DbfColumn]);
        }
    }
}
